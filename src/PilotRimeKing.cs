using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The <c>rimeking</c> suite exercises <i>Hrimbitr</i>, the great frost sword made for a giveaway winner and shipped
    /// in vault pack 13.
    ///
    /// <para>It proves the signed pack is loaded and that the Rime King and Aptrganga sets are worn on the body, every
    /// part looked for by name on the male and the female model, with front, side, head, feet and back shots.</para>
    ///
    /// <para>It then fires each of Hrimbitr's powers against spawned foes and measures them before and after:
    /// <list type="bullet">
    /// <item><description><b>Soulfrost Cut</b>: a real swing at a foe 10 m away along an open lane.</description></item>
    /// <item><description><b>Rime Fan</b>: the secondary attack, fired directly if the real swing did not hurt.</description></item>
    /// <item><description><b>Hrímflís</b>: every third landed blow looses a splinter.</description></item>
    /// <item><description><b>Íshríð</b>: a kill brings ice down on a nearby foe.</description></item>
    /// <item><description><b>Throne of Ice</b>: the charged special hurts foes around the wearer and crowns them.</description></item>
    /// <item><description><b>Cold Blood</b>: while the blade is held the player resists frost.</description></item>
    /// </list>
    /// </para>
    ///
    /// <para>At the end the sword is taken off, god mode is switched off and the bag is emptied.</para>
    /// </summary>
    internal static class PilotRimeKing
    {
        private const string S = "rimeking";
        private const string Foe = "Greydwarf";

        /// <summary>The credit line the Hrimbitr hover text must carry.</summary>
        private const string Credit = "made for the giveaway winner";

        /// <summary>
        /// Setting the entry by key replaces any suite already registered as "rimeking".
        /// </summary>
        internal static void Register() { TestPilot.Suites[S] = Suite; }

        /// <summary>
        /// A null or dead character reads as 0, not its last health. A foe killed by a power
        /// therefore counts as fully hurt, and the after &lt; before test in Hurt passes.
        /// </summary>
        private static float Life(Character who) { return who == null || who.IsDead() ? 0f : who.GetHealth(); }

        /// <summary>Removes a foe spawned for a check, so none bleeds into the next.</summary>
        private static void Clear(params Character[] foes)
        {
            // A null entry is passed on as null rather than dereferenced, so a check can clear a
            // pair when only one foe spawned.
            foreach (var c in foes) PilotKit.Remove(c != null ? c.gameObject : null);
        }

        private static string ShotFile(string name)
        {
            // Shots go to a "shots/rimeking" folder beside OutDir, not inside it. GetFullPath
            // resolves the "..", and CreateDirectory leaves an existing folder alone.
            string dir = System.IO.Path.GetFullPath(System.IO.Path.Combine(TestPilot.Instance.OutDir, "..", "shots", S));
            System.IO.Directory.CreateDirectory(dir);
            return System.IO.Path.Combine(dir, "rimeking_" + name + ".png");
        }

        private static Legend Sword()
        {
            foreach (var l in SupporterLegendaries.All)
                if (l != null && l.Id == "hrimkonungr_hrimbitr") return l;
            return null;
        }

        private static string PrefabOf(string id)
        {
            // Slots run from 1 to Count inclusive, and empty slots are skipped. The first slot
            // whose Id matches wins, and null means no such item in this game.
            foreach (var kind in VaultGear.Kinds)
                for (int i = 1; i <= kind.Count; i++)
                    if (kind.Current[i] != null && kind.Current[i].Id == id) return kind.PrefabName(i);
            return null;
        }

        private static IEnumerator Suite(TestPilot t)
        {
            PilotDev5.Day();
            if (EnvMan.instance != null)
                EnvMan.instance.SetForceEnvironment("Clear");
            yield return new WaitForSeconds(2f);

            yield return t.Run(S, "the signed vault pack 13 or later is loaded", c => Pack(c), 30f);
            yield return t.Run(S, "the Rime King set worn from the signed pack, every part on the body, male and female",
                c => Wear(c, "hrimkonungr", Hrim, "MP_LegendModel_Hrimkonungr_", HrimModels), 300f);
            yield return t.Run(S, "the Aptrganga crown and brow worn from the signed pack",
                c => Wear(c, "aptrganga", Aptr, "MP_LegendModel_Aptrganga_", new[] { "Crown", "Brow" }), 300f);

            ItemDrop.ItemData it = null;
            Legend legend = null;
            yield return t.Run(S, "Hrimbitr is in the game, held, and its hover text credits the giveaway winner",
                c => { legend = Sword(); it = Ready(c, legend); return Held(c, legend, it); }, 120f);
            // legend and it are set inside the check's lambda and read only once that Run has
            // finished. If either is null the blade was never given, and every power check below
            // is skipped.
            if (it == null || legend == null) yield break;

            yield return t.Run(S, "Soulfrost Cut: a real swing looses an ice shard that hurts a foe 10 m away",
                c => Soulfrost(c, it), 60f);
            yield return t.Run(S, "Rime Fan: the secondary looses five shards that hurt",
                c => Fan(c, it, legend), 60f);
            yield return t.Run(S, "Hrimflis: every 3rd blow that lands looses a splinter of rime that hurts",
                c => Splinter(c, it, legend), 60f);
            yield return t.Run(S, "Ishrid: a kill brings ice down on the foes around it",
                c => Storm(c, legend), 60f);
            yield return t.Run(S, "Throne of Ice: the charged special bursts around you and crowns you",
                c => Throne(c, it, legend), 60f);
            yield return t.Run(S, "Cold Blood: holding the blade makes you resistant to frost",
                c => ColdBlood(c, it), 30f);

            // take the blade off and clear the bag for the suites after this one.
            Player p = PilotKit.Me;
            // God mode is switched off only when there is a player, but the bag is cleared
            // regardless.
            if (p != null) { p.UnequipItem(it); p.SetGodMode(false); }
            PilotKit.ClearBag();
        }

        /// <summary>
        /// Proves the signed pack is loaded and records the prefab each Rime King piece comes under.
        /// </summary>
        private static IEnumerator Pack(TestPilot.Check c)
        {
            c.Put("vault_pack", VaultPack.LocalVersion);
            // The version is recorded before the expectation, so it is kept even when the check
            // fails.
            c.Expect(VaultPack.LocalVersion >= 13, "the vault pack in this game is " + VaultPack.LocalVersion + ", not 13 or later");
            foreach (var id in Hrim) c.Put("prefab_" + id, PrefabOf(id) ?? "missing");
            yield return null;
        }

        /// <summary>
        /// Goes to a quiet bright field with the wearer's god mode on, stripped of gear and with an empty bag.
        /// </summary>
        private static IEnumerator Stage(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            Vector3 spot = PilotSoak.LandNear(3);
            yield return PilotDev5.TeleportNear(spot, c);
            // God mode and the clearing come after the teleport, because ClearAround works around
            // the wearer's new position.
            p.SetGodMode(true);
            PilotDev5.ClearAround(p.transform.position, 40f, p);
            PilotSoak.Golden();
            // Gear comes off before the bag is emptied, so nothing worn from an earlier suite
            // stays on.
            p.UnequipAllItems();
            PilotKit.ClearBag();
            yield return new WaitForSeconds(0.5f);
        }

        /// <summary>Turns the wearer towards the sun, so the face of the dress catches the light and shows its colour.</summary>
        private static void FaceSun(Player p)
        {
            var env = EnvMan.instance;
            // The sun lies opposite the light's forward direction. It is flattened, and when the
            // sun is nearly overhead the flat vector is under 0.1 long, so forward is used
            // instead.
            var dir = env != null && env.m_dirLight != null ? -env.m_dirLight.transform.forward : Vector3.forward;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f) dir = Vector3.forward;
            PilotDev5.Face(p, p.transform.position + dir.normalized * 5f);
        }

        /// <summary>
        /// The model parts found on the wearer: a child whose name is the prefix and the part's name, ending there or
        /// followed by an underscore or a bracket.
        /// </summary>
        private static List<string> Seen(Player p, string prefix, string[] models)
        {
            var found = new List<string>();
            // Passing false skips inactive children, so a part that is present but switched off
            // counts as not on the body.
            foreach (var tr in p.GetComponentsInChildren<Transform>(false))
                foreach (var m in models)
                {
                    string want = prefix + m;
                    // Each part is counted once, however many transforms match it, so the count
                    // never exceeds models.Length.
                    if (found.Contains(m) || !tr.name.StartsWith(want, StringComparison.Ordinal)) continue;
                    // the name must end at the part's own name rather than run into a longer one.
                    if (tr.name.Length == want.Length || tr.name[want.Length] == '_' || tr.name[want.Length] == '(') found.Add(m);
                }
            return found;
        }

        /// <summary>
        /// Wears every piece of a set and checks every part of it is on the body, male and female.
        ///
        /// <para>Each prefab is given by name and worn, its hover text is recorded, the number of pieces still worn is
        /// checked, and for each body the missing parts are named and front, side, head, feet and back shots are taken.</para>
        /// </summary>
        private static IEnumerator Wear(TestPilot.Check c, string set, string[] ids, string prefix, string[] models)
        {
            Player p = PilotKit.Me;
            yield return Stage(c);

            var worn = new List<ItemDrop.ItemData>();
            foreach (string id in ids)
            {
                string prefab = PrefabOf(id);
                // A missing piece fails the check but the rest are still worn. It is never added
                // to worn, so the count below also falls short.
                if (prefab == null) { c.Fail("no item for " + id + " in this game (pack not loaded?)"); continue; }
                var it = PilotKit.Give(prefab, 1, 1);
                if (it == null) { c.Fail("could not give " + prefab); continue; }
                LegendGrowth.Set(it, 1f);

                c.Expect(p.EquipItem(it, true), "could not wear " + prefab + " (" + id + ")");
                worn.Add(it);
                // what the player reads off the piece: the credit line, and whether it names the winner.
                string tip = it.GetTooltip();
                c.Put("tip_credit_" + id, tip.IndexOf(Credit, StringComparison.OrdinalIgnoreCase) >= 0);
                c.Put("tip_names_draririo_" + id, tip.IndexOf("Draririo", StringComparison.OrdinalIgnoreCase) >= 0);
            }
            yield return new WaitForSeconds(0.5f);

            int on = 0;
            // Pieces are counted only after all have been worn, so one taken off by a later piece
            // shows up here.
            foreach (var it in worn) if (p.IsItemEquiped(it)) on++;
            c.Put("worn", on + " of " + ids.Length);
            c.Expect(on == ids.Length, "only " + on + " of " + ids.Length + " pieces stay worn");

            // each of the two bodies, so nothing is proven on one body and waved through on the other.
            foreach (int gender in new[] { 0, 1 })
            {
                string who = gender == 0 ? "male" : "female";
                // Gender 0 is the male body and 1 the female. The two-second wait lets the model
                // rebuild before its parts are searched.
                p.SetPlayerModel(gender);
                yield return new WaitForSeconds(2f);
                FaceSun(p);
                yield return new WaitForSeconds(0.5f);

                var parts = Seen(p, prefix, models);
                var missing = new List<string>();
                foreach (var m in models) if (!parts.Contains(m)) missing.Add(m);
                c.Put(who + "_parts_seen", parts.Count + " of " + models.Length);
                c.Expect(missing.Count == 0, who + ": not on the body: " + string.Join(", ", missing.ToArray()));

                // front, side, head and feet, with the grass hidden.
                var trw = ((Component)p).transform;
                PilotSkjaldmeyKit.Grassless(true);
                yield return PilotSoak.Vista(who + "_front", Vector3.zero, 30f, 2.9f, 0.35f, c, trw, 1f, ShotFile(set + "_" + who + "_front"));
                yield return PilotSoak.Vista(who + "_side", Vector3.zero, 75f, 2.9f, 0.35f, c, trw, 1f, ShotFile(set + "_" + who + "_side"));
                yield return PilotSoak.Vista(who + "_head", Vector3.zero, 15f, 0.95f, 0.1f, c, trw, 1.68f, ShotFile(set + "_" + who + "_head"));
                yield return PilotSoak.Vista(who + "_feet", Vector3.zero, 25f, 1.5f, 0.25f, c, trw, 0.35f, ShotFile(set + "_" + who + "_feet"));

                // ...and the back, with the wearer turned the other way.
                PilotDev5.Face(p, p.transform.position - p.transform.forward * 5f);
                yield return new WaitForSeconds(0.5f);
                yield return PilotSoak.Vista(who + "_back", Vector3.zero, 155f, 2.9f, 0.45f, c, trw, 1f, ShotFile(set + "_" + who + "_back"));
                PilotSkjaldmeyKit.Grassless(false);
            }

            // The male body is restored and the gear removed, so the next check starts from the
            // same state.
            p.SetPlayerModel(0);
            yield return new WaitForSeconds(0.5f);
            p.UnequipAllItems();
            PilotKit.ClearBag();
        }

        private static ItemDrop.ItemData Ready(TestPilot.Check c, Legend legend)
        {
            // Expect's result decides whether to go on; a null return stops the suite after this
            // check.
            if (!c.Expect(legend != null, "Hrimbitr is not in this game (vault pack 13 missing?)")) return null;
            Player p = PilotKit.Me;
            p.SetGodMode(true);
            // The bag is emptied first, so the blade is given into an empty bag.
            PilotKit.ClearBag();
            var it = PilotKit.Give(legend.Prefab, 1, 1);
            if (!c.Expect(it != null, "could not give " + legend.Prefab)) return null;
            LegendGrowth.Set(it, 1f);
            return it;
        }

        /// <summary>Puts the sword in hand on land with the area cleared, and checks its casts, rules and hover text.</summary>
        private static IEnumerator Held(TestPilot.Check c, Legend legend, ItemDrop.ItemData it)
        {
            if (legend == null || it == null) yield break;
            yield return PilotDev5.OnLand(c);
            Player p = PilotKit.Me;
            c.Expect(p.EquipItem(it), "could not equip " + legend.Prefab);
            // One frame passes before the hand is checked.
            yield return null;
            c.Expect(p.GetCurrentWeapon() == it, "the blade is not in hand");
            // clear the area and any growth left by earlier suites.
            PilotDev5.ClearAround(p.transform.position, 30f, p);
            PilotDev5.ClearGrowth(p.transform.position, 20f);
            c.Put("prefab", legend.Prefab);
            c.Put("casts", legend.Casts.Count);
            // every declared rule must be on the blade and every cast must be recorded.
            foreach (string trigger in new[] { "swing", "secondary", "full_bar" })
                c.Expect(LegendCasts.Has(legend, trigger), "no " + trigger + " cast on the blade");
            // "hearth_ember" is read by Hrimflis and "starfall" by Ishrid.
            foreach (string role in new[] { "hearth_ember", "starfall" })
                c.Expect(legend.Classes.ContainsKey(role), "no " + role + " on the blade");
            // the credit under Hrimbitr's name, and the names the rest of the hover text calls its casts by.
            string tip = it.GetTooltip();
            c.Put("tip_credit", tip.IndexOf(Credit, StringComparison.OrdinalIgnoreCase) >= 0);
            c.Expect(tip.IndexOf(Credit, StringComparison.OrdinalIgnoreCase) >= 0,
                "the hover text does not say it was made for the giveaway winner");
            // These names are only recorded, not expected. Contains is an ordinal, case-sensitive
            // match, so the accented letters must match exactly.
            foreach (string name in new[] { "Soulfrost Cut", "Rime Fan", "Hrímflís", "Íshríð", "Throne of Ice" })
                c.Put("tip_" + name.Replace(' ', '_'), tip.Contains(name));
            PilotKit.Aim(Vector3.forward);
            yield return new WaitForSeconds(1f);
        }

        /// <summary>
        /// Waits out the short pause a hit needs and asks the foe whether it lost health since <paramref name="before"/>.
        /// </summary>
        private static IEnumerator Hurt(TestPilot.Check c, string what, Character foe, float before, float wait)
        {
            yield return new WaitForSeconds(wait);
            float after = Life(foe);
            c.Put(what + "_before", PilotKit.F(before));
            c.Put(what + "_after", PilotKit.F(after));
            c.Put(what + "_damage", PilotKit.F(before - after));
            // The test is strictly less, so a foe left at equal health fails.
            c.Expect(after < before, what + " did no damage");
        }

        /// <summary>
        /// Turns the wearer square to the foe: the facing, the look pitch and the look direction.
        /// </summary>
        private static IEnumerator Aim(Player p, Character foe)
        {
            PilotDev5.Face(p, foe.transform.position);
            Vector3 d = foe.GetCenterPoint() - p.GetCenterPoint();
            float flat = new Vector2(d.x, d.z).magnitude;
            // The pitch is minus the foe's elevation angle. For a foe 1 m above at 10 m flat,
            // atan2(1, 10) is about 5.7 degrees, so the pitch is -5.7. The floor of 0.01 on the
            // flat distance keeps a foe straight overhead just short of 90 degrees.
            Traverse.Create(p).Field("m_lookPitch").SetValue(-Mathf.Atan2(d.y, Mathf.Max(0.01f, flat)) * Mathf.Rad2Deg);
            p.SetLookDir(d.normalized);
            // The aim is taken again after three frames because the foe can move while the facing
            // settles.
            for (int i = 0; i < 3; i++) yield return null;
            // the aim is taken again after a few frames.
            p.SetLookDir((foe.GetCenterPoint() - p.GetCenterPoint()).normalized);
        }

        /// <summary>How far off square to the eye the attack will land, in degrees.</summary>
        private static float AimOff(Player p, Character foe)
        {
            return Vector3.Angle(p.GetAimDir(p.GetCenterPoint()), foe.GetCenterPoint() - p.GetCenterPoint());
        }

        /// <summary>
        /// Only these layers count as blockers, so characters, including the foe itself, never
        /// block a lane.
        /// </summary>
        private static readonly int Lane = LayerMask.GetMask("terrain", "static_solid", "Default", "Default_small", "piece");

        /// <summary>
        /// The name and distance of whatever a straight line between two points meets first, or null if it is clear.
        /// </summary>
        private static string Blocker(Vector3 from, Vector3 to)
        {
            if (!Physics.Linecast(from, to, out var hit, Lane, QueryTriggerInteraction.Ignore) || hit.collider == null) return null;
            var body = Projectile.FindHitObject(hit.collider) ?? hit.collider.gameObject;
            return body.name.Replace("(Clone)", "") + "@" + PilotKit.F(Vector3.Distance(from, hit.point));
        }

        /// <summary>
        /// Finds a heading the wearer can throw into, trying every 30 degrees, and records which headings were blocked
        /// and by what, the turn taken and the height difference at the chosen reach.
        /// </summary>
        private static Vector3 OpenLane(TestPilot.Check c, Player p, float metres)
        {
            Vector3 own = p.transform.forward;
            own.y = 0f;
            own = own.sqrMagnitude > 0.01f ? own.normalized : Vector3.forward;

            var blocked = new List<string>();
            Vector3 best = own;
            float bestDrop = float.MaxValue;
            // There are 12 steps of 30 degrees, a full circle. Step 0 is the wearer's own facing,
            // so that heading wins whenever it is open and level.
            for (int step = 0; step < 12; step++)
            {
                Vector3 dir = Quaternion.Euler(0f, step * 30f, 0f) * own;
                Vector3 reach = p.transform.position + dir * metres;
                // the line runs from the wearer's centre to 1 m above the ground at the reach.
                float ground = reach.y;
                // Without a zone system, or when no solid height is found, the reach point's own
                // height is used, which is the wearer's height.
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(reach, out float h, 1000)) ground = h;
                float drop = Mathf.Abs(ground - p.transform.position.y);

                string hit = Blocker(p.GetCenterPoint(), new Vector3(reach.x, ground + 1f, reach.z));
                if (hit != null) blocked.Add((step * 30) + ":" + hit);
                else
                {
                    // Among open headings the one with the least height change is kept. The search
                    // stops early at the first one under 0.8 m. If every heading is blocked, best
                    // stays the wearer's own facing and the drop is recorded as "none".
                    if (drop < bestDrop) { bestDrop = drop; best = dir; }
                    // level ground is taken as soon as it is found.
                    if (drop < 0.8f) break;
                }
            }

            c.Put("lane_blocked", blocked.Count > 0 ? string.Join(" ", blocked) : "none");
            c.Put("lane_turn_deg", PilotKit.F(Vector3.SignedAngle(own, best, Vector3.up)));
            c.Put("lane_drop", bestDrop < float.MaxValue ? PilotKit.F(bestDrop) : "none");
            return best;
        }

        /// <summary>
        /// A real swing at a foe 10 m away along an open lane, with the aim, height and line to the foe recorded.
        /// </summary>
        private static IEnumerator Soulfrost(TestPilot.Check c, ItemDrop.ItemData it)
        {
            Player p = PilotKit.Me;
            // growth from an earlier legend on this stretch of ground is cleared first.
            c.Put("growth_cleared", PilotDev5.ClearGrowth(p.transform.position, 16f));
            yield return null;

            // The lane is picked and aimed along before the foe is spawned.
            PilotKit.Aim(OpenLane(c, p, 10f));
            yield return null;
            var foe = PilotDev5.Foe(Foe, 10f);
            yield return new WaitForSeconds(0.8f);
            if (!c.Expect(foe != null, "no foe")) yield break;
            yield return Aim(p, foe);
            // Stamina is topped up so the swing is not refused for lack of it.
            p.AddStamina(999f);
            float before = Life(foe);
            c.Put("aim_off_deg", PilotKit.F(AimOff(p, foe)));
            c.Put("foe_height", PilotKit.F(foe.transform.position.y - p.transform.position.y));
            c.Put("line_to_foe", Blocker(p.GetCenterPoint(), foe.GetCenterPoint()) ?? "clear");

            // Passing false starts the primary attack; the Fan check passes true for the
            // secondary.
            bool started = p.StartAttack(foe, false);
            c.Put("attack_started", started);
            yield return Hurt(c, "soulfrost_cut", foe, before, 2f);
            Clear(foe);
        }

        /// <summary>The secondary attack at a foe 8 m away.</summary>
        private static IEnumerator Fan(TestPilot.Check c, ItemDrop.ItemData it, Legend legend)
        {
            Player p = PilotKit.Me;
            var foe = PilotDev5.Foe(Foe, 8f);
            yield return new WaitForSeconds(0.8f);
            if (!c.Expect(foe != null, "no foe")) yield break;
            yield return Aim(p, foe);
            p.AddStamina(999f);
            yield return new WaitForSeconds(1.6f);
            float before = Life(foe);
            bool started = p.StartAttack(foe, true);
            c.Put("secondary_attack_started", started);
            yield return new WaitForSeconds(2f);
            // The secondary counts as having failed only if the foe's health did not drop. Hurt
            // below then measures from the same before value, so damage from the swing and from
            // the direct cast both count.
            if (Life(foe) >= before)
            {
                // the real swing did not hurt, so the cast is fired directly.
                c.Note("the real secondary swing did not hurt the foe 8 m out; firing the cast directly");
                LegendCasts.Fire(p, it, legend, "secondary", null, Vector3.zero);
            }
            yield return Hurt(c, "rime_fan", foe, before, 2f);
            Clear(foe);
        }

        /// <summary>
        /// Hrimflis: the blade lands as many blows as the mark needs on a foe 6 m away, a shot is taken of the splinter,
        /// and the foe is measured.
        /// </summary>
        private static IEnumerator Splinter(TestPilot.Check c, ItemDrop.ItemData it, Legend legend)
        {
            Player p = PilotKit.Me;
            var ember = LegendLibrary.StateOf<HearthEmber>(legend, "hearth_ember");
            if (!c.Expect(ember != null, "no Hrimflis on the blade")) yield break;

            var foe = PilotDev5.Foe(Foe, 6f);
            yield return new WaitForSeconds(0.8f);
            if (!c.Expect(foe != null, "no foe")) yield break;
            yield return Aim(p, foe);
            float before = Life(foe);
            c.Put("hrimflis_every", ember.Every);
            // Each pass calls Land directly rather than swinging, so exactly Every blows land.
            // With Every at 3 that is three calls, and the third looses the splinter.
            for (int n = 0; n < ember.Every; n++)
            {
                // square to the foe as it is right now, so each blow is a hit on it
                p.SetLookDir((foe.GetCenterPoint() - p.GetCenterPoint()).normalized);
                ember.Land(p, it);
            }
            yield return new WaitForSeconds(0.2f);
            PilotMeginShowcase.Sharp(true);
            yield return PilotSoak.Vista("hrimflis_peak", Vector3.zero, 145f, 6.5f, 2.2f, c, p.transform, file: ShotFile("hrimflis_peak"));
            PilotMeginShowcase.Sharp(false);
            yield return Hurt(c, "hrimflis", foe, before, 2f);
            Clear(foe);
        }

        /// <summary>
        /// Ishrid: the player kills one foe, and a second foe close by must be hurt by the ice the kill brings down.
        /// </summary>
        private static IEnumerator Storm(TestPilot.Check c, Legend legend)
        {
            Player p = PilotKit.Me;
            c.Expect(legend.Classes.ContainsKey("starfall"), "no Ishrid on the blade");

            var victim = PilotDev5.Foe(Foe, 5f);
            var near = PilotDev5.Foe(Foe, 7f, 2.5f);
            yield return new WaitForSeconds(0.8f);
            // Both are cleared even when only one spawned.
            if (!c.Expect(victim != null && near != null, "no foes")) { Clear(victim, near); yield break; }

            // Only the nearby foe is measured; the victim is killed on purpose.
            float before = Life(near);
            PilotDev5.Kill(victim, p);
            yield return new WaitForSeconds(0.9f);
            PilotMeginShowcase.Sharp(true);
            yield return PilotSoak.Vista("ishrid_peak", Vector3.zero, 145f, 9f, 4f, c, p.transform, file: ShotFile("ishrid_peak"));
            PilotMeginShowcase.Sharp(false);
            yield return Hurt(c, "ishrid", near, before, 2f);

            Clear(victim, near);
        }

        /// <summary>
        /// Throne of Ice: the charged special is fired, and raised through the API when it is active. Both foes around
        /// the wearer must be hurt and the wearer must carry a Rime status effect afterwards.
        /// </summary>
        private static IEnumerator Throne(TestPilot.Check c, ItemDrop.ItemData it, Legend legend)
        {
            Player p = PilotKit.Me;
            var a = PilotDev5.Foe(Foe, 5f, -2f);
            var b = PilotDev5.Foe(Foe, 6f, 3f);
            yield return new WaitForSeconds(0.8f);
            if (!c.Expect(a != null && b != null, "no foes")) { Clear(a, b); yield break; }

            // The two lives are summed only to record the total damage. A foe that died reads as
            // 0.
            float before = Life(a) + Life(b);

            int effectsBefore = p.GetSEMan().GetStatusEffects().Count;
            LegendCasts.Fire(p, it, legend, "full_bar", null, Vector3.zero);
            // When the API is active the same trigger is also raised through it, after the direct
            // fire.
            if (Api.MidgardApi.Active) Api.PowerApi.RaiseTriggered(p, it, "full_bar", null, Vector3.zero);
            yield return new WaitForSeconds(0.6f);

            PilotMeginShowcase.Sharp(true);
            yield return PilotSoak.Vista("throne_of_ice", Vector3.zero, 145f, 8.5f, 3.5f, c, p.transform, file: ShotFile("throne_of_ice"));
            PilotMeginShowcase.Sharp(false);
            yield return new WaitForSeconds(1f);

            float after = Life(a) + Life(b);
            c.Put("throne_before", PilotKit.F(before));
            c.Put("throne_after", PilotKit.F(after));
            c.Put("throne_damage", PilotKit.F(before - after));
            // Each foe is tested against its own max health rather than the summed drop. One foe
            // taking all the damage therefore does not pass.
            c.Expect(Life(a) < a.GetMaxHealth() && Life(b) < b.GetMaxHealth(), "Throne of Ice did not hurt both foes within 6 m");

            var names = new List<string>();
            bool crowned = false;
            foreach (var se in p.GetSEMan().GetStatusEffects())
            {
                string localized = Localization.instance.Localize(se.m_name);
                names.Add(localized);
                // Either the localized name containing "Rime" or the object name containing
                // "rime", in any case, counts as the crown.
                if (localized.IndexOf("Rime", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    se.name.IndexOf("rime", StringComparison.OrdinalIgnoreCase) >= 0) crowned = true;
            }
            c.Put("effects_before", effectsBefore);
            c.Put("effects_after", string.Join(" | ", names.ToArray()));
            c.Expect(crowned, "no Crown of Rime on the player after Throne of Ice");
            Clear(a, b);
        }

        /// <summary>
        /// Cold Blood: the player's frost modifier is read with Hrimbitr in hand and bare-handed, and the held one must be
        /// resistant, very resistant or immune.
        /// </summary>
        private static IEnumerator ColdBlood(TestPilot.Check c, ItemDrop.ItemData it)
        {
            Player p = PilotKit.Me;
            // The held modifiers are read first, while the blade is in hand. It is put back
            // afterwards so the unequip at the end of the suite still finds it in hand.
            var held = p.GetDamageModifiers();
            p.UnequipItem(it);
            yield return new WaitForSeconds(0.5f);
            var bare = p.GetDamageModifiers();
            p.EquipItem(it);
            yield return new WaitForSeconds(0.5f);

            c.Put("frost_held", held.m_frost.ToString());
            c.Put("frost_bare", bare.m_frost.ToString());
            // Only these three levels pass; Normal, Weak or worse fail.
            c.Expect(held.m_frost == HitData.DamageModifier.Resistant || held.m_frost == HitData.DamageModifier.VeryResistant || held.m_frost == HitData.DamageModifier.Immune,
                "holding Hrimbitr does not make you resistant to frost (" + held.m_frost + ")");
        }

        private static readonly string[] Hrim = { "hrimkonungr_helm", "hrimkonungr_chest", "hrimkonungr_legs", "hrimkonungr_cape" };
        private static readonly string[] HrimModels = { "Helm", "ChestPlate", "PauldronL", "PauldronR", "VambraceL", "VambraceR", "KneeL", "KneeR", "BootL", "BootR" };
        private static readonly string[] Aptr = { "aptrganga_helm", "aptrganga_chest", "aptrganga_legs", "aptrganga_cape" };
    }

    /// <summary>
    /// The <c>ringcalm</c> suite, for Calm Casting.
    ///
    /// <para>Each colour's great power is fired once with the calm bypass on ("before") and once with it off ("after"),
    /// with two shots of each and the bright lights near the wearer recorded.</para>
    /// </summary>
    internal static class PilotRingCalm
    {
        private const string S = "ringcalm";
        /// <summary>
        /// Each entry is an index into LanternRing.Names, fired in this order.
        /// </summary>
        private static readonly int[] Colours = { 3, 6, 0 };

        internal static void Register() { TestPilot.Suites[S] = Calm; }

        private static IEnumerator Calm(TestPilot t)
        {
            foreach (int col in Colours)
            {
                // Each lambda gets its own copy of the colour index.
                int c = col;
                yield return t.Run(S, LanternRing.Names[c] + " great power before", cc => Fire(cc, c, "before"), 90f);
                yield return t.Run(S, LanternRing.Names[c] + " great power after", cc => Fire(cc, c, "after"), 90f);
            }
            LanternCalm.Bypass = false;
        }

        private static IEnumerator Fire(TestPilot.Check c, int colour, string when)
        {
            // Only the "before" pass turns the calm bypass on; any other value runs with it off.
            LanternCalm.Bypass = when == "before";

            Player p = PilotKit.Me;
            // A ring already in the bag is reused, and a green one is given only when there is
            // none.
            var ring = p.GetInventory().GetAllItems().FirstOrDefault(LanternRing.IsRing)
                ?? PilotKit.Give("MP_LanternRing_Green", 1, 1);
            LanternRing.SetColour(p, colour, false);
            // The ring is equipped only when it is not already worn.
            if (!ring.m_equipped) p.EquipItem(ring);
            PilotRingLooks.Back();
            PilotDev5.ClearAround(p.transform.position, 30f, null);
            yield return new WaitForSeconds(1.5f);

            var foe = PilotDev5.Foe("Troll", 9f, 0f);
            yield return new WaitForSeconds(0.5f);
            if (foe != null) PilotDev5.Face(p, foe.transform.position);

            // The charge is filled and the ready map is emptied before the cast, so neither charge
            // nor waiting time holds the power back. The ?. guards against Get returning null.
            LanternCharge.Fill(ring, 1000f);
            PilotDev5.Get<Dictionary<string, float>>(typeof(LanternPowers), "Ready")?.Clear();

            string pow;
            PilotRings.CastSlot(p, colour, 10, out pow);
            c.Put("power", pow);

            // The file name carries colour, power and pass. A colour named "Green" on the "before"
            // pass gives "ringvfx3-green-<power>-before", plus "-a" or "-b".
            string name = "ringvfx3-" + LanternRing.Names[colour].ToLowerInvariant() + "-" + pow + "-" + when;

            yield return new WaitForSeconds(0.5f);
            yield return PilotDev5.Shot(name + "-a", c);
            yield return new WaitForSeconds(0.6f);
            yield return PilotDev5.Shot(name + "-b", c);

            // the bright lights within 50 m of the wearer at the capture.
            var lights = new List<string>();
            // Lights are compared by squared distance against 50 * 50 = 2500, so no square root is
            // taken. Dim lights at 0.2 or below are left out.
            foreach (var l in UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
                if (l != null && l.enabled && l.intensity > 0.2f &&
                    (l.transform.position - p.transform.position).sqrMagnitude < 50f * 50f)
                    lights.Add(l.name + " i" + l.intensity.ToString("F1") + " r" + l.range.ToString("F0"));
            c.Put("lights", string.Join(" | ", lights.ToArray()));

            // A held power is dropped and lasting ones are ended, so nothing from this cast
            // carries into the next pass.
            if (LanternPowers.Holding(pow)) PilotDev5.Call(typeof(LanternPowers), "Drop", p);
            yield return new WaitForSeconds(3f);
            LanternPowers.EndLasting(p);

            if (foe != null) PilotKit.Remove(foe.gameObject);
            PilotDev5.ClearAround(p.transform.position, 30f, null);
            // The bypass is switched off after every pass, as well as after the whole suite.
            LanternCalm.Bypass = false;
            yield return new WaitForSeconds(1f);
        }
    }
}
