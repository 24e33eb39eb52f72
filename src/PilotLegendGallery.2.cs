/*
 * Registers three test suites with TestPilot, each of which equips items on the local player and
 * records pictures and values. The gallery suite fires each cast of a legendary weapon straight at
 * spawned Greydwarfs and photographs it. The legendreal suite drives the real combo, secondary,
 * kill and held-key special through the player's controls. The hammer suite checks that no hammer
 * renders on a player in legendary gear. Every per-weapon coroutine follows one order: land, god
 * mode, clear the bag and the area, give, wake, set growth to 1, equip, act, take pictures through
 * PilotSoak.Vista, then tear down. PilotLegendControls is the Harmony prefix the real path uses to
 * hold attack or block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;

namespace CysaRa.Content
{
    /// Pictures of every legendary weapon: held, each of its casts fired at a foe, and
    /// its full-bar special.
    /// legendreal runs the real attacks, and the special on its own key, for real.
    internal static class PilotLegendGallery
    {
        /// <summary>
        /// Used both as the key in TestPilot.Suites and as the group label of every Run in the
        /// gallery suite.
        /// </summary>
        private const string S = "legendgallery";

        /// <summary>
        /// Assigning by index replaces any suite already stored under the same key instead of
        /// throwing.
        /// </summary>
        internal static void Register()
        {
            TestPilot.Suites[S] = Suite;
            TestPilot.Suites["legendreal"] = Real;
        }

        /// The legendary weapons, or only those named in MP_GALLERY_ONLY (comma separated).
        private static List<string> Weapons()
        {
            // When the variable is unset or empty, pick stays null and every legend passes.
            string only = Environment.GetEnvironmentVariable("MP_GALLERY_ONLY");
            // The value is split on commas with no trimming, so "a, b" yields " b", which matches
            // only an Id that starts with a space.
            HashSet<string> pick = string.IsNullOrEmpty(only) ? null : new HashSet<string>(only.Split(','));
            // Legends are filtered and matched by Id, but their Prefab names are returned;
            // Distinct collapses legends that share a prefab into one entry.
            return SupporterLegendaries.All.Where(l =>
                l != null && !l.Worn && !string.IsNullOrEmpty(l.Prefab) && !l.Id.EndsWith("_test")
                && (pick == null || pick.Contains(l.Id))).Select(l => l.Prefab).Distinct().ToList();
        }

        /// <summary>
        /// Records the weapon count first, then runs one Run per prefab with 200 passed as its
        /// limit, and empties the bag after the last one.
        /// </summary>
        private static IEnumerator Suite(TestPilot t)
        {
            PilotDev5.Day();
            List<string> all = Weapons();
            yield return t.Run(S, "weapons found", c => { c.Put("count", all.Count); });

            // The foreach variable is fresh on each pass, so each lambda captures its own prefab.
            foreach (string prefab in all)
                yield return t.Run(S, prefab + " gallery", c => One(c, prefab), 200f);

            PilotKit.ClearBag();
        }

        /// <summary>
        /// Names the picture "gal_&lt;id&gt;_&lt;what&gt;" and frames it on the player's transform
        /// with the caller's distance and height.
        /// </summary>
        private static IEnumerator Shoot(TestPilot.Check c, Player p, string id, string what, float far, float up)
        {
            yield return PilotSoak.Vista("gal_" + id + "_" + what, Vector3.zero, 70f, far, up, c, p.transform);
        }

        /// <summary>
        /// One weapon's gallery: held picture, then each supported trigger fired by
        /// LegendCasts.Fire at a spawned foe, then the full-bar special.
        /// </summary>
        private static IEnumerator One(TestPilot.Check c, string prefab)
        {
            yield return PilotDev5.OnLand(c);
            Player p = PilotKit.Me;
            // God mode keeps the player alive through the foes and any cast spill-over; the last
            // step turns it back off.
            p.SetGodMode(true);
            PilotKit.ClearBag(); PilotDev5.ClearAround(p.transform.position, 30f, p);
            PilotDev5.ClearGrowth(p.transform.position, 20f);

            ItemDrop.ItemData it = PilotKit.Give(prefab, 1, 1);
            // Expect returns its condition, so a failed give ends this weapon's check at once.
            if (!c.Expect(it != null, "could not give " + prefab)) yield break;
            // The item is woken and its growth set to 1 before it is equipped.
            LegendWaking.Wake(p, it);
            LegendGrowth.Set(it, 1f);
            p.EquipItem(it, true);

            // A null result means the prefab is not known as a legend.
            Legend legend = SupporterLegendaries.Of(it);
            if (!c.Expect(legend != null, prefab + " is not a legend")) yield break;
            string id = legend.Id;
            c.Put("legend", id); c.Put("casts", legend.Casts.Count);
            // Records each distinct trigger once, joined with commas.
            c.Put("triggers", string.Join(",", legend.Casts.Select(k => k.Trigger).Distinct().ToArray()));

            PilotKit.Aim(Vector3.forward);
            yield return new WaitForSeconds(1.2f);
            // Taken after a 1.2 s settle, with a closer, lower frame than the cast pictures.
            yield return PilotSoak.Vista("gal_" + id + "_held", Vector3.zero, 25f, 2.4f, 0.2f, c, p.transform, 1.2f);

            // Bows get "hit" where other weapons get "secondary"; the array order is the order of
            // the pictures.
            string[] parts = LegendEnergy.IsBow(it.m_shared)
                ? new[] { "swing", "hit", "block", "every_nth", "kill" }
                : new[] { "swing", "secondary", "block", "every_nth", "kill" };

            foreach (string part in parts)
            {
                // Parts the legend has no cast for are skipped, so a legend with only "swing" and
                // "kill" gets two rounds of foes.
                if (!LegendCasts.Has(legend, part)) continue;

                // One foe to cast at, and a second beside it for whatever spills over.
                Character stand = PilotDev5.Foe("Greydwarf", 6f, 0f);
                // Both foes are removed at the end of each part, so every part starts with fresh
                // Greydwarfs.
                Character extra = PilotDev5.Foe("Greydwarf", 8f, 2.5f);
                yield return new WaitForSeconds(0.7f);
                // Without the main foe, there is nothing to aim at, so the part is skipped.
                if (stand == null) continue;

                ((Character)p).SetLookDir((stand.GetCenterPoint() - ((Character)p).GetCenterPoint()).normalized);
                // "every_nth" gets three calls 0.12 s apart and the others get one; a foe that
                // dies stops further calls.
                int shots = part == "every_nth" ? 3 : 1;
                for (int shot = 0; shot < shots; shot++)
                {
                    if (stand != null && !stand.IsDead()) LegendCasts.Fire(p, it, legend, part, stand, stand.GetCenterPoint());
                    yield return new WaitForSeconds(0.12f);
                }
                yield return new WaitForSeconds(0.25f);
                // Two pictures per part: one 0.25 s after the last call and a "_late" one 0.5 s
                // after that.
                yield return Shoot(c, p, id, part, 10f, 3f);
                yield return new WaitForSeconds(0.5f);
                yield return Shoot(c, p, id, part + "_late", 10f, 3f);
                yield return new WaitForSeconds(1.5f);

                // Remove is passed null when a foe never spawned.
                PilotKit.Remove(stand != null ? stand.gameObject : null);
                PilotKit.Remove(extra != null ? extra.gameObject : null);
            }

            // The full-bar special, with a foe to either side.
            Character target = PilotDev5.Foe("Greydwarf", 6f, -2.5f);
            Character second = PilotDev5.Foe("Greydwarf", 7f, 2.5f);
            yield return new WaitForSeconds(0.7f);
            // With no target, the cast aims at a point 6 ahead of the player instead.
            LegendCasts.Fire(p, it, legend, "full_bar", target, target != null ? target.GetCenterPoint() : PilotKit.Ahead(6f, 0f));
            yield return new WaitForSeconds(0.3f);
            yield return Shoot(c, p, id, "special", 13f, 5f);
            yield return new WaitForSeconds(0.6f);
            yield return Shoot(c, p, id, "special_late", 13f, 5f);
            yield return new WaitForSeconds(2f);

            // The charge is spent once the special has had its pictures, before the foes and the
            // weapon are cleared.
            LegendCharge.Spend();
            PilotKit.Remove(target != null ? target.gameObject : null);
            PilotKit.Remove(second != null ? second.gameObject : null);
            p.UnequipItem(it, true);
            PilotKit.ClearBag();
            p.SetGodMode(false);
        }

        /// Every legend's real attacks: a combo, the secondary, a kill, and the special
        /// on its own key.
        private static IEnumerator Real(TestPilot t)
        {
            // The real-attack suite: detailed logging and WorthyLift.TestWorthy stay on for every
            // weapon, and TestWorthy is turned off after the last one.
            PilotDev5.Day();
            List<string> all = Weapons();
            if (Plugin.DetailedLog != null) Plugin.DetailedLog.Value = true;
            WorthyLift.TestWorthy = true;
            Player me0 = PilotKit.Me;
            if (me0 != null)
            {
                // The food is cleared, then the three foods are eaten fresh; any food that Make
                // cannot build is skipped.
                me0.ClearFood();
                foreach (string f in new[] { "SerpentStew", "LoxPie", "YggdrasilPorridge" })
                {
                    ItemDrop.ItemData d = PilotKit.Make(f, 1);
                    if (d != null) me0.EatFood(d);
                }
            }

            // Each weapon is its own Run under "legendreal", with 200 passed as its limit.
            foreach (string prefab in all)
                yield return t.Run("legendreal", prefab + " real attacks", c => RealOne(c, prefab), 200f);

            PilotKit.ClearBag();
            WorthyLift.TestWorthy = false;
        }

        /// <summary>
        /// All real-suite pictures share one frame; only the name "real_&lt;id&gt;_&lt;what&gt;"
        /// changes.
        /// </summary>
        private static IEnumerator Snap(TestPilot.Check c, Player p, string id, string what)
        {
            yield return PilotSoak.Vista("real_" + id + "_" + what, Vector3.zero, 55f, 10f, 3.2f, c, p.transform);
        }

        /// Tries the legend's other releases in turn — a block, a draw, a held attack, a
        /// held block, the throw or the secondary, and a finish key — until one of them
        /// looses a cast.
        private static IEnumerator OtherRelease(TestPilot.Check c, Player p, ItemDrop.ItemData it, Legend legend,
            Character foe, string id)
        {
            // LegendHold.LoosedCount is the success signal: any change from this value means a
            // cast was loosed.
            int before = LegendHold.LoosedCount;
            List<string> ways = new List<string>();
            // && binds tighter than ||, so "block" is added when the bar releases on the next
            // block, or whenever the legend has a Shield.
            if (legend.Bar != null && legend.Bar.Release == "next_block" || legend.Shield != null)
                ways.Add("block");
            if (LegendEnergy.IsBow(it.m_shared)) ways.Add("draw");
            ways.Add("hold_attack");
            ways.Add("hold_block");
            // Both names lead to the same secondary StartAttack below.
            ways.Add(legend.Throw != null ? "throw" : "secondary");
            // Tried only when the finish key is configured and the legend has the
            // "big_shiny_finish" class.
            if (MelbelioSassbreaker.FinishKey != null && legend.Classes.ContainsKey("big_shiny_finish"))
                ways.Add("finish_key");

            foreach (string way in ways)
            {
                // Stops once a release has worked or the foe is gone.
                if (foe == null || LegendHold.LoosedCount != before) break;
                c.Put("release_tried", way);
                // Refills are made before every try, so resources spent on a failed try do not
                // block the next one.
                LegendCharge.Fill(p, legend, 999);
                StormwingPowers.FillForTest(legend);
                p.AddStamina(999f);
                p.AddEitr(999f);
                yield return new WaitForSeconds(0.4f);
                ((Character)p).SetLookDir((foe.GetCenterPoint() - p.GetCenterPoint()).normalized);

                switch (way)
                {
                    case "throw":
                    case "secondary":
                        p.StartAttack(foe, true);
                        yield return new WaitForSeconds(0.5f);
                        break;

                    // The block is held for 0.5 s, then the player is hit for 5 blunt from the
                    // foe's side, with the hit marked blockable so it can land on a raised guard.
                    case "block":
                        PilotLegendControls.BlockHold = true;
                        yield return new WaitForSeconds(0.5f);
                        HitData hit = new HitData();
                        hit.m_damage.m_blunt = 5f;
                        hit.m_blockable = true;
                        hit.m_dodgeable = true;
                        hit.m_hitType = HitData.HitType.EnemyHit;
                        // Records whether the guard is up before the hit lands.
                        c.Put("blocking", p.IsBlocking());
                        hit.m_point = p.GetCenterPoint();
                        hit.m_dir = (p.GetCenterPoint() - foe.GetCenterPoint()).normalized;
                        hit.SetAttacker(foe);
                        p.Damage(hit);
                        yield return new WaitForSeconds(0.4f);
                        PilotLegendControls.BlockHold = false;
                        break;

                    case "draw":
                    case "hold_attack":
                        // The attack is held both through the SetControls prefix and through
                        // Keys.TestButton; a draw is held for 5.5 s and the other holds for 2.6 s.
                        PilotLegendControls.AttackHold = true;
                        Keys.TestButton = "Attack";
                        yield return new WaitForSeconds(way == "draw" ? 5.5f : 2.6f);
                        // The windup picture is taken while the button is still down, before
                        // release.
                        yield return Snap(c, p, id, "special_windup");
                        PilotLegendControls.AttackHold = false;
                        Keys.TestButton = null;
                        yield return new WaitForSeconds(0.3f);
                        break;

                    case "hold_block":
                        PilotLegendControls.BlockHold = true;
                        Keys.TestButton = "Block";
                        yield return new WaitForSeconds(2.6f);
                        PilotLegendControls.BlockHold = false;
                        Keys.TestButton = null;
                        yield return new WaitForSeconds(0.3f);
                        break;

                    case "finish_key":
                        // The finish key reads as pressed for 0.6 s, then it is cleared to None.
                        Shortcuts.TestDown = MelbelioSassbreaker.FinishKey.Value.MainKey;
                        yield return new WaitForSeconds(0.6f);
                        Shortcuts.TestDown = KeyCode.None;
                        break;
                }

                // On success, the working way is recorded, two pictures are taken and the rest of
                // the list is skipped; otherwise 1.2 s pass before the next way.
                if (LegendHold.LoosedCount != before)
                {
                    c.Put("release_by", way);
                    yield return Snap(c, p, id, "special");
                    yield return new WaitForSeconds(0.6f);
                    yield return Snap(c, p, id, "special_late");
                    yield return new WaitForSeconds(2f);
                    yield break;
                }
                yield return new WaitForSeconds(1.2f);
            }
        }

        /// <summary>
        /// Setup matches the gallery's One, then the combo, secondary, kill and held special run in
        /// turn against one training foe.
        /// </summary>
        private static IEnumerator RealOne(TestPilot.Check c, string prefab)
        {
            yield return PilotDev5.OnLand(c);
            Player p = PilotKit.Me;
            p.SetGodMode(true);
            PilotKit.ClearBag();
            PilotDev5.ClearAround(p.transform.position, 30f, p);
            PilotDev5.ClearGrowth(p.transform.position, 20f);
            ItemDrop.ItemData it = PilotKit.Give(prefab, 1, 1);
            if (!c.Expect(it != null, "could not give " + prefab)) yield break;
            LegendWaking.Wake(p, it);
            LegendGrowth.Set(it, 1f);
            p.EquipItem(it, true);

            Legend legend = SupporterLegendaries.Of(it);
            if (!c.Expect(legend != null, prefab + " is not a legend")) yield break;
            string id = legend.Id;
            c.Put("legend", id);
            // The tier is recorded by name next to the legend id.
            c.Put("tier", LegendHeirloom.TierName(LegendHeirloom.Tier(it)));

            yield return new WaitForSeconds(1.5f);
            // Aura picture taken 1.5 s after equipping, close to the player.
            yield return PilotSoak.Vista("real_" + id + "_aura", Vector3.zero, 35f, 3.2f, 0.4f, c, p.transform, 1.2f);

            // ── normal attack: a three-hit combo on a foe that cannot die ────────────
            Character foe = PilotDev5.Foe("Greydwarf_Elite", 3.5f, 0f);
            c.Expect(foe != null, "the training foe Greydwarf_Elite did not spawn");
            // Health of 1,000,000 keeps the foe standing through the combo and the secondary.
            if (foe != null) { foe.SetMaxHealth(1000000f); foe.SetHealth(1000000f); }
            // This second foe is the one killed in the kill step.
            Character extra = PilotDev5.Foe("Greydwarf", 6f, 2.5f);
            yield return new WaitForSeconds(0.8f);
            // The waits are 0.9, 0.9 and 0.45 s, so the combo picture comes 2.25 s after the first
            // swing.
            for (int i = 0; i < 3 && foe != null; i++)
            {
                ((Character)p).SetLookDir((foe.GetCenterPoint() - p.GetCenterPoint()).normalized);
                p.StartAttack(foe, false);
                yield return new WaitForSeconds(i == 2 ? 0.45f : 0.9f);
            }
            yield return Snap(c, p, id, "combo");

            // ── secondary ────────────────────────────────────────────────────────────
            yield return new WaitForSeconds(1.2f);
            if (foe != null)
            {
                ((Character)p).SetLookDir((foe.GetCenterPoint() - p.GetCenterPoint()).normalized);
                // StartAttack with true starts the secondary attack; the false call above starts
                // the primary.
                p.StartAttack(foe, true);
                yield return new WaitForSeconds(0.55f);
                yield return Snap(c, p, id, "secondary");
                yield return new WaitForSeconds(1.5f);
            }
            // The weapon is in neither hand, so the secondary has taken it away.
            if (p.GetCurrentWeapon() != it && p.LeftItem != it)
            {
                // The secondary threw the weapon away, so a fresh copy is held.
                c.Put("rearmed", "the secondary left the hand empty (a thrown spear), so a fresh copy is held");
                // The new copy replaces it, so the later unequip acts on this copy.
                it = PilotKit.Give(prefab, 1, 1);
                if (it != null)
                {
                    LegendWaking.Wake(p, it);
                    LegendGrowth.Set(it, 1f);
                    p.EquipItem(it, true);
                }
                yield return new WaitForSeconds(0.8f);
            }

            // ── kill ─────────────────────────────────────────────────────────────────
            if (foe == null || foe.IsDead())
            {
                c.Put("foe_again", true);
                foe = PilotDev5.Foe("Greydwarf_Elite", 3.5f, 0f);
                if (foe != null) { foe.SetMaxHealth(1000000f); foe.SetHealth(1000000f); }
                yield return new WaitForSeconds(0.8f);
            }
            if (extra != null)
            {
                // The second foe is killed with the player passed in, and the kill picture is
                // taken only when that foe spawned.
                PilotDev5.Kill(extra, p);
                yield return new WaitForSeconds(0.4f);
                yield return Snap(c, p, id, "kill");
            }
            yield return new WaitForSeconds(0.8f);

            // ── the special, held on the legend key ──────────────────────────────────
            LegendCharge.Fill(p, legend, 999);
            p.AddStamina(999f);
            p.AddEitr(999f);
            c.Put("eitr", p.GetMaxEitr());
            // FillHeld before the special; "bar_after" records it again afterwards.
            c.Put("bar", LegendCharge.FillHeld());
            int loosedBefore = LegendHold.LoosedCount;
            yield return new WaitForSeconds(0.3f);
            if (foe != null)
            {
                ((Character)p).SetLookDir((foe.GetCenterPoint() - p.GetCenterPoint()).normalized);
                // The key is held as the TurnKey's main key, or as Mouse2 when that key is not
                // configured; it is held for 1.7 s, then released.
                Shortcuts.TestHeld = LegendForms.TurnKey == null ? KeyCode.Mouse2 : LegendForms.TurnKey.Value.MainKey;
                yield return new WaitForSeconds(1.7f);
                yield return Snap(c, p, id, "special_windup");
                Shortcuts.TestHeld = KeyCode.None;
                yield return new WaitForSeconds(0.35f);
                yield return Snap(c, p, id, "special");
                yield return new WaitForSeconds(0.6f);
                yield return Snap(c, p, id, "special_late");
                yield return new WaitForSeconds(2f);

                // ── the other releases, when the key loosed nothing ──────────────────
                if (LegendHold.LoosedCount == loosedBefore)
                    yield return OtherRelease(c, p, it, legend, foe, id);
            }

            c.Put("bar_after", LegendCharge.FillHeld());
            // Zero means no release, key or otherwise, loosed the special.
            c.Put("special_loosed", LegendHold.LoosedCount - loosedBefore);
            yield return new WaitForSeconds(1.5f);
            LegendCharge.Spend();
            PilotKit.Remove(foe != null ? foe.gameObject : null);
            PilotKit.Remove(extra != null ? extra.gameObject : null);
            p.UnequipItem(it, true);
            PilotKit.ClearBag();
            p.SetGodMode(false);
        }
    }

    /// Forces the attack and block keys down for the test's own player.
    [HarmonyPatch]
    internal static class PilotLegendControls
    {
        /// <summary>
        /// Set and cleared by OtherRelease; read on every SetControls call.
        /// </summary>
        internal static bool AttackHold;
        internal static bool BlockHold;
        /// <summary>
        /// The value of AttackHold seen on the previous call, used to make a single press edge.
        /// </summary>
        private static bool _was;

        /// <summary>
        /// Priority.Last places this prefix after the other prefixes on SetControls, so its forced
        /// values are the ones passed on.
        /// </summary>
        [HarmonyPatch(typeof(Player), "SetControls")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        private static void Force(Player __instance, ref bool attack, ref bool attackHold, ref bool block, ref bool blockHold)
        {
            // The prefix acts only while a TestPilot exists, and only for the local player.
            if (TestPilot.Instance == null || (UnityEngine.Object)__instance != Player.m_localPlayer) return;
            if (AttackHold)
            {
                // One rising edge, then held.
                attack = attack || !_was;
                attackHold = true;
            }
            _was = AttackHold;
            // Block has no edge: both flags are forced true for as long as BlockHold is set.
            if (BlockHold) { block = true; blockHold = true; }
        }
    }

    /// No hammer shows on a player wearing legendary gear and a ring.
    internal static class PilotLegendHammer
    {
        private const string S = "legendhammer";

        internal static void Register()
        {
            TestPilot.Suites[S] = Suite;
        }

        /// <summary>
        /// Screenshots are taken before and after the check, which is given a limit of 90.
        /// </summary>
        private static IEnumerator Suite(TestPilot t)
        {
            PilotDev5.Day();
            yield return t.Run(S, "screenshot before", c => PilotDev5.Shot("legend_hammer_before", c), 30f);
            yield return t.Run(S, "no hammer shown with legendary gear and a ring", Wear, 90f);
            yield return t.Run(S, "screenshot after", c => PilotDev5.Shot("legend_hammer_after", c), 30f);
        }

        private static IEnumerator Wear(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            PilotKit.ClearBag();
            // Waits one frame after emptying the bag.
            yield return null;

            // The hammer is equipped for 2 s and put away, so the gear goes onto a player who has
            // just held a hammer.
            ItemDrop.ItemData hammer = PilotKit.Give("Hammer", 1, 1);
            p.EquipItem(hammer, true);
            yield return new WaitForSeconds(2f);
            p.UnequipItem(hammer, true);
            yield return new WaitForSeconds(0.5f);

            foreach (string prefab in new[] { "MP_Legend_OdinsRavens", "MP_Legend_AllarixUlfhednarChest", "MP_LanternRing_Green" })
            {
                ItemDrop.ItemData it = PilotKit.Give(prefab, 1, 1);
                // Equipping is checked only when the give worked.
                if (c.Expect(it != null, "could not give " + prefab))
                    c.Expect(p.EquipItem(it, true), "could not equip " + prefab);
                yield return new WaitForSeconds(0.5f);
            }
            yield return new WaitForSeconds(3f);

            // When the hammer is still equipped or parked in a DualWield hidden slot, visible
            // hammer renderers are allowed.
            bool held = hammer.m_equipped
                || ReferenceEquals(DualWield.HiddenRightItem(p), hammer)
                || ReferenceEquals(DualWield.HiddenLeftItem(p), hammer);

            List<string> shown = new List<string>();
            // Only active children are searched; a match is "hammer" anywhere in the mesh or
            // texture name of an enabled renderer.
            foreach (Renderer r in p.GetComponentsInChildren<Renderer>(false))
            {
                string mesh = MeshName(r) + Texture(r);
                if (mesh.ToLowerInvariant().Contains("hammer") && r.enabled)
                    shown.Add(Path(r.transform, null) + " [" + mesh + "]");
            }
            // Search the scene near the player too, in case a moved copy is left around.
            Vector3 me = p.transform.position;
            foreach (Renderer r in UnityEngine.Object.FindObjectsOfType<Renderer>())
            {
                if (r == null || !r.enabled || r.transform.IsChildOf(p.transform)) continue;
                // A square distance of 9 keeps renderers within 3 m of the player.
                if ((r.transform.position - me).sqrMagnitude > 9f) continue;
                string s = MeshName(r) + Texture(r);
                // Paths containing "repair" are also counted as shown, along with hammer meshes
                // and textures.
                if (s.ToLowerInvariant().Contains("hammer") || Path(r.transform, null).ToLowerInvariant().Contains("repair"))
                    shown.Add("near: " + Path(r.transform, null) + " [" + s + "]");
            }

            // Particles drawn as meshes on the player, and what the worn wisp draws: it
            // has to draw sparks only.
            List<string> glitter = new List<string>();
            // Mesh-mode particle renderers are recorded for the log only; nothing is expected of
            // them.
            foreach (Renderer r in p.GetComponentsInChildren<Renderer>(false))
            {
                ParticleSystemRenderer psr = r as ParticleSystemRenderer;
                if (psr != null && psr.renderMode == ParticleSystemRenderMode.Mesh)
                    glitter.Add(Path(r.transform, p.transform) + " [" + MeshName(r) + Texture(r) + "]");
            }

            // Transform.Find with a plain name looks only at direct children of the player.
            Transform wisp = p.transform.Find("MP_RarityWornWisp");
            List<string> born = new List<string>();
            if (wisp != null)
            {
                // Inactive renderers are included, so a hidden non-spark renderer still fails the
                // check.
                foreach (Renderer r in wisp.GetComponentsInChildren<Renderer>(true))
                {
                    ParticleSystemRenderer psr = r as ParticleSystemRenderer;
                    born.Add(Path(r.transform, p.transform) + " [" + (psr != null ? psr.renderMode.ToString() : r.GetType().Name) + " " + MeshName(r) + Texture(r) + "]");
                    // Every wisp renderer must be a ParticleSystemRenderer in Billboard mode.
                    c.Expect(psr != null && psr.renderMode == ParticleSystemRenderMode.Billboard,
                        "the legendary wisp draws more than sparks: " + Path(r.transform, p.transform));
                }
            }
            c.Put("wisp", wisp != null ? string.Join(" | ", born.ToArray()) : "none");
            GameObject template = RarityGlow.Runes();
            c.Put("wisp_source", template != null ? Path(template.transform, null) : "none");
            c.Put("mesh_particles", string.Join(" | ", glitter.ToArray()));
            c.Put("hammer_held", held);
            c.Put("hammer_renderers", string.Join(" | ", shown.ToArray()));
            // Passes when the hammer counts as held or no hammer renderer showed.
            c.Expect(held || shown.Count == 0, "a hammer shows on the player: " + string.Join(" | ", shown.ToArray()));
        }

        /// <summary>
        /// Skinned meshes, particle meshes and MeshFilter meshes are checked in that order; the
        /// result is "" when there is none.
        /// </summary>
        private static string MeshName(Renderer r)
        {
            SkinnedMeshRenderer sk = r as SkinnedMeshRenderer;
            if (sk != null) return sk.sharedMesh != null ? sk.sharedMesh.name : "";
            ParticleSystemRenderer psr = r as ParticleSystemRenderer;
            if (psr != null) return psr.mesh != null ? psr.mesh.name : "";
            MeshFilter mf = r.GetComponent<MeshFilter>();
            return mf != null && mf.sharedMesh != null ? mf.sharedMesh.name : "";
        }

        private static string Texture(Renderer r)
        {
            Material m = r.sharedMaterial;
            // The leading space separates the texture from the mesh name when the two are joined;
            // the result is "" without a _MainTex texture.
            return m != null && m.HasProperty("_MainTex") && m.mainTexture != null ? " " + m.mainTexture.name : "";
        }

        private static string Path(Transform t, Transform stop)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(t.name);
            // Parent names are prepended until stop or the root. For example, Spark under Wisp
            // under Player, with Player as stop, gives "Wisp/Spark"; a null stop gives the full
            // path.
            for (Transform up = t.parent; up != null && up != stop; up = up.parent) sb.Insert(0, up.name + "/");
            return sb.ToString();
        }
    }
}
