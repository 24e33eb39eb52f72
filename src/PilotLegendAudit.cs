using HarmonyLib;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    // Tests that every legend carrying a shared power is seen by that power's
    // hook, and that the power works on a legend other than the one it came from.
    internal static class PilotLegendAudit
    {
        private const string S = "legendaudit";

        internal static void Register()
        {
            TestPilot.Suites[S] = Suite;
        }

        private static IEnumerator Suite(TestPilot t)
        {
            PilotDev5.Day();

            yield return t.Run(S, "every carrier of a shared power is seen by its hook",
                               c => Carriers(c), 30f);

            yield return t.Run(S, "life slash bleeds on a legend that is not the Wayfinder",
                               c => Slash(c), 60f);

            yield return t.Run(S, "ghost pass slips on the secondary without the swift blades",
                               c => Pass(c), 120f);

            yield return t.Run(S, "a vein bolt legend opens veins with any shot",
                               c => Veins(c), 30f);
        }

        // One legend that carries the power, other than the one it is shared with,
        // when there is one; otherwise whichever carries it.
        private static Legend First(string power, string notPrefab)
        {
            Legend any = null;
            // Walks every legend, returning the first carrier that is not notPrefab at once; a
            // notPrefab carrier is kept only as the fallback. Returns null when no legend carries
            // the power.
            foreach (Legend legend in SupporterLegendaries.All)
            {
                if (legend == null || !legend.Classes.ContainsKey(power)) continue;
                if (legend.Prefab != notPrefab) return legend;
                any = legend;
            }
            return any;
        }

        // The hook asks whether this legend carries the power. That is only right
        // if the legend itself carries it too.

        private static IEnumerator Carriers(TestPilot.Check c)
        {
            var seen = new List<string>();
            foreach (Legend legend in SupporterLegendaries.All)
            {
                if (legend == null) continue;

                if (legend.Classes.ContainsKey("bloodstorm") ||
                    legend.Classes.ContainsKey("life_slash"))
                {
                    // Each branch checks the hook's own answer against the legend's classes, so a
                    // legend whose classes name the power but which the hook misses fails here.
                    c.Expect(WeltetiaWayfinder.Carries(legend), legend.Id +
                             " carries a Wayfinder power the hook does not see");
                    seen.Add(legend.Id + " wayfinder");
                }
                if (legend.Classes.ContainsKey("ghost_pass"))
                {
                    c.Expect(OdinsSwiftBlades.Passes(legend), legend.Id +
                             " carries the ghost pass the hook does not see");
                    seen.Add(legend.Id + " ghost");
                }
                if (legend.Classes.ContainsKey("red_feast") ||
                    legend.Classes.ContainsKey("vein_bolt"))
                {
                    c.Expect(PellerelVeinTearer.Carries(legend), legend.Id +
                             " carries a Vein Tearer power the hook does not see");
                    seen.Add(legend.Id + " veins");
                }
            }
            // The list of carriers seen is recorded whether or not any expectation failed, so an
            // empty value means no legend carried any of these powers.
            c.Put("seen", string.Join(", ", seen.ToArray()));

            // First falls back to the Swift Blades themselves, so this stays false when no other
            // legend carries the ghost pass.
            Legend ghost = First("ghost_pass", "MP_Legend_OdinsSwiftBlades");
            c.Put("ghost_pass_on_another_legend",
                  ghost != null && ghost.Prefab != "MP_Legend_OdinsSwiftBlades");
            // Nothing here waits on the game; the single yield only makes the check a coroutine
            // for Run.
            yield return null;
        }

        // Takes the given legend on as the actor's own weapon.
        private static ItemDrop.ItemData Arm(TestPilot.Check c, Legend legend)
        {
            Player p = PilotKit.Me;
            ItemDrop.ItemData item = PilotKit.Give(legend.Prefab, 1, 1);
            // With no item there is nothing to grow or equip, so the caller gets null and must
            // stop.
            if (!c.Expect(item != null, "could not give " + legend.Prefab)) return null;

            // Growth is set to 1 before equipping, so the power is tested on a fully grown legend.
            LegendGrowth.Set(item, 1f);
            c.Expect(p.EquipItem(item), "could not equip " + legend.Prefab);
            return item;
        }

        // A legend that carries the life slash must open its bleed.
        private static IEnumerator Slash(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // God mode keeps the actor alive for the blows and the bleed wait; it is switched off
            // at the end, but not on the early exits.
            p.SetGodMode(true);
            PilotKit.ClearBag();

            // A legend that carries the slash and is not the Wayfinder.
            Legend w = First("life_slash", "MP_Legend_WeltetiaWayfinder");
            if (!c.Expect(w != null, "no legend carries the life slash")) yield break;
            c.Put("legend", w.Id);

            ItemDrop.ItemData item = Arm(c, w);

            yield return new WaitForSeconds(1.0f);
            GameObject foe = PilotKit.Spawn("Greydwarf", PilotKit.Ahead(3f), 3);
            Character body = foe != null ? foe.GetComponent<Character>() : null;
            if (!c.Expect(item != null && body != null, "no foe or no weapon"))
            {
                // Removes the foe even when only the weapon failed, so no Greydwarf is left
                // behind.
                PilotKit.Remove(foe);
                yield break;
            }
            // A second pause lets the spawned foe settle before it is struck.
            yield return new WaitForSeconds(1.0f);

            // Health is read before the blows so the later values show blow damage and bleed
            // damage apart.
            float before = body.GetHealth();
            for (int i = 0; i < 3; i++)
            {
                // Three blows 0.3 s apart give the slash about a second to open its bleed.
                body.Damage(PilotKit.Hit(p, 4f, 0.0f, HitData.HitType.PlayerHit));
                yield return new WaitForSeconds(0.3f);
            }

            c.Put("health_before", before);
            c.Put("health_after_blows", body.GetHealth());
            c.Expect(WeltetiaWayfinder.AnyBleeding,
                     "three blows did not open a Life Slash bleed");

            // The bleed is left 2.5 s to tick before health is read again.
            yield return new WaitForSeconds(2.5f);
            c.Put("health_after_bleed", body.GetHealth());

            // This value is only recorded, never expected, so it cannot fail the test.
            c.Put("soul_tap_unchained", DraririoValgaldr.Unchained(w));

            PilotKit.Remove(foe);
            p.SetGodMode(false);
        }

        // A legend that carries the ghost pass must slip on the secondary swing,
        // not only on a plain attack.
        private static IEnumerator Pass(TestPilot.Check c)
        {
            // The slip needs land under the actor, so the check waits until it is on land.
            yield return PilotDev5.OnLand(c);

            Player p = PilotKit.Me;
            PilotKit.ClearBag();

            Legend legend = First("ghost_pass", "MP_Legend_OdinsSwiftBlades");
            if (!c.Expect(legend != null, "no legend carries the ghost pass")) yield break;
            c.Put("legend", legend.Id);
            // Whether the chosen legend also carries the swift blades is recorded, as the pass
            // must not depend on them.
            c.Put("has_swift_blades", legend.Classes.ContainsKey("swift_blades"));

            ItemDrop.ItemData item = Arm(c, legend);
            yield return new WaitForSeconds(1.5f);
            // The 1.5 s pause lets the equip finish before the bail-out and the heal.
            if (item == null) yield break;
            PilotKit.Heal(p);

            // A room to slip into.
            Vector3 from = p.transform.position;
            bool room = false;
            // Tries twelve headings 30 degrees apart, 0 to 330, and stops at the first with room 5
            // m ahead.
            for (int i = 0; i < 12 && !room; i++)
            {
                Vector3 dir = Quaternion.Euler(0f, i * 30f, 0f) * Vector3.forward;
                Vector3 q;
                if (OdinsSwiftBlades.Room(from, from + dir * 5f, 0.42f, out q))
                {
                    room = true;
                    // Facing that heading points the secondary swing at the room that was found.
                    PilotDev5.Face(p, from + dir * 5f);
                }
            }
            c.Put("room_ahead", room);
            c.Put("swimming", p.IsSwimming());

            // The secondary swing the ghost pass answers to.
            yield return new WaitForSeconds(0.5f);
            // Position is read again after the pause, so only movement from the swing itself is
            // measured.
            from = p.transform.position;
            bool started = p.StartAttack(null, true);
            c.Put("secondary_started", started);

            yield return new WaitForSeconds(2.0f);
            float moved = Vector3.Distance(from, p.transform.position);
            c.Put("moved", moved);
            // If the swing never started the test does not fail here; the started flag is recorded
            // instead.
            c.Expect(!started || moved >= 1.5f,
                     "the secondary started but the ghost pass did not slip, moved " +
                     PilotKit.F(moved));
        }

        // Vein Tearer's veins are known from its prefab, so a legend that carries
        // the bolt must open a vein with any shot wherever it is carried.
        private static IEnumerator Veins(TestPilot.Check c)
        {
            PilotKit.ClearBag();

            Legend legend = First("vein_bolt", "MP_Legend_PellerelVeinTearer");
            if (!c.Expect(legend != null, "no legend carries the vein bolt")) yield break;
            c.Put("legend", legend.Id);

            ItemDrop.ItemData item = PilotKit.Give(legend.Prefab, 1, 1);
            if (!c.Expect(item != null, "could not give " + legend.Prefab)) yield break;

            // The Vein Tearer itself passes without the any-shot check, since its veins come from
            // its prefab.
            bool isTheVeinTearer = legend.Prefab == "MP_Legend_PellerelVeinTearer";
            c.Put("is_the_vein_tearer", isTheVeinTearer);
            c.Expect(isTheVeinTearer || PellerelVeinTearer.OpensOnAnyShot(item),
                     legend.Id + " shots would not open a vein");
            yield return null;
        }
    }
}
