using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace CysaRa.Content;

// Every legendary, fired against a real attack. Shots are taken with a foe standing in front of
// the player, so every effect has something in its path.
// One weapon at a time, because frame after frame of twelve effects side by side is what burns
// the test computer out.
internal static class PilotLegendGallery
{
    private const string S = "legendgallery";

    internal static void Register()
    {
        TestPilot.Suites[S] = Suite;
        TestPilot.Suites["legendreal"] = Real;
    }

    private static List<string> Weapons()
    {
        // The ids are split on commas and matched exactly, so a space after a comma becomes part
        // of the id.
        var only = Environment.GetEnvironmentVariable("MP_GALLERY_ONLY");
        var pick = string.IsNullOrEmpty(only) ? null : new HashSet<string>(only.Split(','));
        // Worn legendaries, ones with no prefab and ids ending in "_test" are left out. Several
        // legends may share one prefab, so each prefab is run only once.
        return SupporterLegendaries.All
            .Where(l => l != null && !l.Worn && !string.IsNullOrEmpty(l.Prefab)
                        && !l.Id.EndsWith("_test") && (pick == null || pick.Contains(l.Id)))
            .Select(l => l.Prefab)
            .Distinct()
            .ToList();
    }

    private static IEnumerator Suite(TestPilot t)
    {
        PilotDev5.Day();
        var all = Weapons();
        // The count is recorded first, so a run that finds no weapons still shows a result.
        yield return t.Run(S, "weapons found", c => c.Put("count", all.Count));
        foreach (var name in all)
        {
            yield return t.Run(S, name + " gallery", c => One(c, name), 200f);
        }
        PilotKit.ClearBag();
    }

    // One weapon, one trigger at a time, a real target sitting where the spell will reach.
    private static IEnumerator Shoot(TestPilot.Check c, Player p, string id, string what, float far, float up)
    {
        yield return PilotSoak.Vista("gal_" + id + "_" + what, Vector3.zero, 70f, far, up, c, p.transform);
    }

    /// <summary>
    /// Each weapon starts from the same state: on land, in god mode, with an empty bag and a clear
    /// 30 m around the player.
    /// </summary>
    private static IEnumerator One(TestPilot.Check c, string prefab)
    {
        yield return PilotDev5.OnLand(c);
        var p = PilotKit.Me;
        p.SetGodMode(true);
        PilotKit.ClearBag();
        PilotDev5.ClearAround(p.transform.position, 30f, p);
        PilotDev5.ClearGrowth(p.transform.position, 20f);
        var it = PilotKit.Give(prefab, stack: 1, quality: 1);
        if (!c.Expect(it != null, "could not give " + prefab)) yield break;
        // The item is woken and set full-grown before it is equipped, so it is equipped in its
        // full state.
        LegendWaking.Wake(p, it);
        LegendGrowth.Set(it, 1f);
        p.EquipItem(it);
        var legend = SupporterLegendaries.Of(it);
        // The legend is looked up from the item after equipping; a prefab that gives an item but
        // no legend ends this weapon's check.
        if (!c.Expect(legend != null, prefab + " is not a legend")) yield break;
        var id = legend.Id;
        c.Put("legend", id);
        c.Put("casts", legend.Casts.Count);
        c.Put("triggers", string.Join(",", legend.Casts.Select(k => k.Trigger).Distinct().ToArray()));
        PilotKit.Aim(Vector3.forward);
        yield return new WaitForSeconds(1.2f);
        yield return PilotSoak.Vista("gal_" + id + "_held", Vector3.zero, 25f, 2.4f, 0.2f, c, p.transform, 1.2f);

        // Bows get "hit" in the place of "secondary"; the other four triggers are the same for
        // every weapon.
        var triggers = LegendEnergy.IsBow(it.m_shared)
            ? new[] { "swing", "hit", "block", "every_nth", "kill" }
            : new[] { "swing", "secondary", "block", "every_nth", "kill" };
        foreach (var trigger in triggers)
        {
            // A trigger with no cast on this legend is skipped before any foe is spawned for it.
            if (!LegendCasts.Has(legend, trigger)) continue;
            // A foe for this one and one to kill, both on the spot.
            var foe = PilotDev5.Foe("Greydwarf", 6f);
            var extra = PilotDev5.Foe("Greydwarf", 8f, 2.5f);
            yield return new WaitForSeconds(0.7f);
            if (foe != null)
            {
                p.SetLookDir((foe.GetCenterPoint() - p.GetCenterPoint()).normalized);
                // "every_nth" is fired three times, 0.12 s apart, so a counting trigger gets more
                // than one press.
                var shots = trigger == "every_nth" ? 3 : 1;
                for (var i = 0; i < shots; i++)
                {
                    // The foe is checked again on every shot because an earlier shot may already
                    // have killed it.
                    if (foe != null && !foe.IsDead()) LegendCasts.Fire(p, it, legend, trigger, foe, foe.GetCenterPoint());
                    yield return new WaitForSeconds(0.12f);
                }
                yield return new WaitForSeconds(0.25f);
                // Two shots, 0.5 s apart, catch the effect as it lands and what is left of it
                // afterwards.
                yield return Shoot(c, p, id, trigger, 10f, 3f);
                yield return new WaitForSeconds(0.5f);
                yield return Shoot(c, p, id, trigger + "_late", 10f, 3f);
                yield return new WaitForSeconds(1.5f);
                // Both foes are removed before the next trigger, so each trigger gets a fresh
                // pair.
                PilotKit.Remove(foe != null ? foe.gameObject : null);
                PilotKit.Remove(extra != null ? extra.gameObject : null);
            }
        }

        // The bar, and then the charged strike, full-grown.
        var target = PilotDev5.Foe("Greydwarf", 6f, -2.5f);
        var extra2 = PilotDev5.Foe("Greydwarf", 7f, 2.5f);
        yield return new WaitForSeconds(0.7f);
        // With no target, the strike is aimed at a point 6 m ahead, so the special is fired either
        // way.
        LegendCasts.Fire(p, it, legend, "full_bar", target, target != null ? target.GetCenterPoint() : PilotKit.Ahead(6f));
        yield return new WaitForSeconds(0.3f);
        yield return Shoot(c, p, id, "special", 13f, 5f);
        yield return new WaitForSeconds(0.6f);
        yield return Shoot(c, p, id, "special_late", 13f, 5f);
        yield return new WaitForSeconds(2f);
        // The bar is emptied, so the next weapon does not start with this one's charge.
        LegendCharge.Spend();
        PilotKit.Remove(target != null ? target.gameObject : null);
        PilotKit.Remove(extra2 != null ? extra2.gameObject : null);
        p.UnequipItem(it);
        PilotKit.ClearBag();
        p.SetGodMode(false);
    }

    // A legendary on the hands of someone who keeps fighting, watched by the person. The gallery
    // fires one cast at a time, which is what finds a weapon that does nothing; it does not find the
    // one that fires every fourth swing while swinging. A fight, a special that stands where the
    // foe does, and the wisps that are the point of a legendary all being made.
    private static IEnumerator Real(TestPilot t)
    {
        PilotDev5.Day();
        var run = Weapons();
        // The detailed log is turned on only when that setting exists, and it is left on after the
        // run.
        if (Plugin.DetailedLog != null) Plugin.DetailedLog.Value = true;
        WorthyLift.TestWorthy = true;
        var p = PilotKit.Me;
        if (p != null)
        {
            // Old food is cleared and three foods are eaten once for the whole run, not once per
            // weapon; a food that cannot be made is skipped.
            p.ClearFood();
            foreach (var food in new[] { "SerpentStew", "LoxPie", "YggdrasilPorridge" })
            {
                var f = PilotKit.Make(food);
                if (f != null) p.EatFood(f);
            }
        }
        foreach (var prefab in run)
        {
            yield return t.Run("legendreal", prefab + " real attacks", c => RealOne(c, prefab), 200f);
        }
        PilotKit.ClearBag();
        WorthyLift.TestWorthy = false;
    }

    private static IEnumerator Snap(TestPilot.Check c, Player p, string id, string what)
    {
        yield return PilotSoak.Vista("real_" + id + "_" + what, Vector3.zero, 55f, 10f, 3.2f, c, p.transform);
    }

    // Some releases never show on the watch, because they need the game's own stamina, and this
    // test does not spend anything. So each one that was not watched is tried on its own, in the
    // conditions that turn it: a block under a real blow, a raised bow, a cast turned and released.
    private static IEnumerator OtherRelease(TestPilot.Check c, Player p, ItemDrop.ItemData it, Legend legend, Character foe, string id)
    {
        // A release counts only if LoosedCount moves past this value; the first way that moves it
        // ends the search.
        var before = LegendHold.LoosedCount;
        var ways = new List<string>();
        // Blocking is tried first, and only for a bar that releases on the next block or for a
        // legend with a shield.
        if ((legend.Bar != null && legend.Bar.Release == "next_block") || legend.Shield != null) ways.Add("block");
        if (LegendEnergy.IsBow(it.m_shared)) ways.Add("draw");
        ways.Add("hold_attack");
        ways.Add("hold_block");
        ways.Add(legend.Throw != null ? "throw" : "secondary");
        // The finish key is tried only when it has been configured and the legend has the
        // "big_shiny_finish" class.
        if (MelbelioSassbreaker.FinishKey != null && legend.Classes.ContainsKey("big_shiny_finish")) ways.Add("finish_key");
        foreach (var way in ways)
        {
            if (foe == null || LegendHold.LoosedCount != before) break;
            c.Put("release_tried", way);
            // Everything is refilled before each way, so a failed earlier attempt cannot leave the
            // next one short.
            LegendCharge.Fill(p, legend, 999);
            StormwingPowers.FillForTest(legend);
            p.AddStamina(999f);
            p.AddEitr(999f);
            yield return new WaitForSeconds(0.4f);
            p.SetLookDir((foe.GetCenterPoint() - p.GetCenterPoint()).normalized);
            switch (way)
            {
                case "throw":
                // A throwing weapon and any other weapon both use the second attack; only the
                // label differs.
                case "secondary":
                    p.StartAttack(foe, true);
                    yield return new WaitForSeconds(0.5f);
                    break;
                case "block":
                    PilotLegendControls.BlockHold = true;
                    // The block is held for 0.5 s first, so it is raised before the blow arrives.
                    yield return new WaitForSeconds(0.5f);
                    var blow = new HitData();
                    blow.m_damage.m_blunt = 5f;
                    blow.m_blockable = true;
                    blow.m_dodgeable = true;
                    blow.m_hitType = HitData.HitType.EnemyHit;
                    // Whether the player is blocking is recorded before the hit, so a release that
                    // did not happen can be told apart from a block that was never raised.
                    c.Put("blocking", p.IsBlocking());
                    blow.m_point = p.GetCenterPoint();
                    // The blow comes from the foe towards the player, so it meets the raised
                    // shield.
                    blow.m_dir = (p.GetCenterPoint() - foe.GetCenterPoint()).normalized;
                    blow.SetAttacker(foe);
                    p.Damage(blow);
                    yield return new WaitForSeconds(0.4f);
                    PilotLegendControls.BlockHold = false;
                    break;
                case "draw":
                case "hold_attack":
                    PilotLegendControls.AttackHold = true;
                    Keys.TestButton = "Attack";
                    // A bow is held for 5.5 s so a full draw is reached; other weapons are held
                    // for 2.6 s.
                    yield return new WaitForSeconds(way == "draw" ? 5.5f : 2.6f);
                    yield return Snap(c, p, id, "special_windup");
                    PilotLegendControls.AttackHold = false;
                    // The held button is cleared together with the hold flag, so it does not leak
                    // into the next way.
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
                    Shortcuts.TestDown = MelbelioSassbreaker.FinishKey.Value.MainKey;
                    yield return new WaitForSeconds(0.6f);
                    // The key counts as pressed for 0.6 s only.
                    Shortcuts.TestDown = KeyCode.None;
                    break;
            }
            if (LegendHold.LoosedCount != before)
            {
                c.Put("release_by", way);
                yield return Snap(c, p, id, "special");
                yield return new WaitForSeconds(0.6f);
                yield return Snap(c, p, id, "special_late");
                yield return new WaitForSeconds(2f);
            }
            else yield return new WaitForSeconds(1.2f);
        }
    }

    private static IEnumerator RealOne(TestPilot.Check c, string prefab)
    {
        yield return PilotDev5.OnLand(c);
        var p = PilotKit.Me;
        p.SetGodMode(true);
        PilotKit.ClearBag();
        PilotDev5.ClearAround(p.transform.position, 30f, p);
        PilotDev5.ClearGrowth(p.transform.position, 20f);
        var it = PilotKit.Give(prefab, stack: 1, quality: 1);
        if (!c.Expect(it != null, "could not give " + prefab)) yield break;
        LegendWaking.Wake(p, it);
        LegendGrowth.Set(it, 1f);
        p.EquipItem(it);
        var legend = SupporterLegendaries.Of(it);
        if (!c.Expect(legend != null, prefab + " is not a legend")) yield break;
        var id = legend.Id;
        c.Put("legend", id);
        c.Put("tier", LegendHeirloom.TierName(LegendHeirloom.Tier(it)));
        yield return new WaitForSeconds(1.5f);
        yield return PilotSoak.Vista("real_" + id + "_aura", Vector3.zero, 35f, 3.2f, 0.4f, c, p.transform, 1.2f);

        // A foe it can strike that does not die, and one of the ordinary kind to cut down.
        var foe = PilotDev5.Foe("Greydwarf_Elite", 3.5f);
        c.Expect(foe != null, "the training foe Greydwarf_Elite did not spawn");
        if (foe != null)
        {
            // Health of 1,000,000 keeps the foe alive through every swing, cast and special that
            // follows.
            foe.SetMaxHealth(1000000f);
            foe.SetHealth(1000000f);
        }
        var extra = PilotDev5.Foe("Greydwarf", 6f, 2.5f);
        yield return new WaitForSeconds(0.8f);

        // A real exchange of blows, the attack animation running on every swing.
        for (var i = 0; i < 3 && foe != null; i++)
        {
            p.SetLookDir((foe.GetCenterPoint() - p.GetCenterPoint()).normalized);
            p.StartAttack(foe, false);
            // The third swing waits only 0.45 s, so the "combo" shot is taken while that swing is
            // still playing.
            yield return new WaitForSeconds(i == 2 ? 0.45f : 0.9f);
        }
        yield return Snap(c, p, id, "combo");

        // What a press of the second attack button does to the legendary, while the foe is there.
        // Every weapon that names it must do something different from its swing, and the bow that
        // loosens what it has drawn gets what it asked for. A vista alone shows the charged strike
        // left over from the charge a few seconds ago; this is the press itself.
        yield return new WaitForSeconds(1.2f);
        if (foe != null)
        {
            p.SetLookDir((foe.GetCenterPoint() - p.GetCenterPoint()).normalized);
            p.StartAttack(foe, true);
            yield return new WaitForSeconds(0.55f);
            yield return Snap(c, p, id, "secondary");
            yield return new WaitForSeconds(1.5f);
        }

        // A weapon that is thrown leaves the hand empty when the secondary throws it, so a fresh
        // one takes the place of the one that was let go, the same way the game would give one
        // back. What the throw leaves behind is shown before that, and counted.
        if (p.GetCurrentWeapon() != it && p.LeftItem != it)
        {
            c.Put("rearmed", "the secondary left the hand empty (a thrown spear), so a fresh copy is held");
            it = PilotKit.Give(prefab, stack: 1, quality: 1);
            if (it != null)
            {
                LegendWaking.Wake(p, it);
                LegendGrowth.Set(it, 1f);
                p.EquipItem(it);
            }
            yield return new WaitForSeconds(0.8f);
        }

        // The secondary may have spent the foe (a decapitation seen at last), so one still standing.
        if (foe == null || foe.IsDead())
        {
            c.Put("foe_again", true);
            foe = PilotDev5.Foe("Greydwarf_Elite", 3.5f);
            if (foe != null)
            {
                foe.SetMaxHealth(1000000f);
                foe.SetHealth(1000000f);
            }
            yield return new WaitForSeconds(0.8f);
        }
        if (extra != null)
        {
            // The ordinary foe is killed here, so the kill effects fire once the strikes are over.
            PilotDev5.Kill(extra, p);
            yield return new WaitForSeconds(0.4f);
            yield return Snap(c, p, id, "kill");
        }
        yield return new WaitForSeconds(0.8f);

        // The bar, full, then the special attack on the same button: held, then let go.
        LegendCharge.Fill(p, legend, 999);
        p.AddStamina(999f);
        p.AddEitr(999f);
        c.Put("eitr", p.GetMaxEitr());
        c.Put("bar", LegendCharge.FillHeld());
        // The count is taken after the bar is filled and before the key is held, so only this
        // special is counted.
        var loosedBefore = LegendHold.LoosedCount;
        yield return new WaitForSeconds(0.3f);
        if (foe != null)
        {
            p.SetLookDir((foe.GetCenterPoint() - p.GetCenterPoint()).normalized);
            // The key is read from the same settings the game keeps; when nothing has been read
            // in yet, it is the middle mouse button.
            Shortcuts.TestHeld = LegendForms.TurnKey != null ? LegendForms.TurnKey.Value.MainKey : KeyCode.Mouse2;
            yield return new WaitForSeconds(1.7f);
            yield return Snap(c, p, id, "special_windup");
            // Letting go of the key after 1.7 s of holding is what looses the special.
            Shortcuts.TestHeld = KeyCode.None;
            yield return new WaitForSeconds(0.35f);
            yield return Snap(c, p, id, "special");
            yield return new WaitForSeconds(0.6f);
            yield return Snap(c, p, id, "special_late");
            yield return new WaitForSeconds(2f);
            // The other ways are tried only when the key hold loosed nothing.
            if (LegendHold.LoosedCount == loosedBefore) yield return OtherRelease(c, p, it, legend, foe, id);
        }
        c.Put("bar_after", LegendCharge.FillHeld());
        // 0 means no way loosed the special; 1 means one way did.
        c.Put("special_loosed", LegendHold.LoosedCount - loosedBefore);
        yield return new WaitForSeconds(1.5f);
        LegendCharge.Spend();
        PilotKit.Remove(foe != null ? foe.gameObject : null);
        PilotKit.Remove(extra != null ? extra.gameObject : null);
        p.UnequipItem(it);
        PilotKit.ClearBag();
        p.SetGodMode(false);
    }
}

// The attack and block buttons held down for the test, so a hold of the game's own buttons is
// possible without touching the keyboard.
[HarmonyPatch]
internal static class PilotLegendControls
{
    internal static bool AttackHold;
    internal static bool BlockHold;

    /// <summary>
    /// Running last among the prefixes means the forced buttons override what other prefixes set.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(Priority.Last)]
    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    private static void Force(Player __instance, ref bool attack, ref bool attackHold, ref bool block, ref bool blockHold)
    {
        // Only the local player is changed, and only while a test pilot exists.
        if (TestPilot.Instance == null || __instance != Player.m_localPlayer) return;
        if (AttackHold)
        {
            // On the first call of a hold, _was is false, so attack is pressed once; after that
            // only attackHold stays true.
            attack = attack || !_was;
            attackHold = true;
        }
        // _was is updated on every call, so the next hold starts with a fresh press again.
        _was = AttackHold;
        if (BlockHold)
        {
            block = true;
            blockHold = true;
        }
    }

    private static bool _was;
}
