using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Standing checks: a boss killed by the player leaves its
    /// trophy under a lowered boss loot multiplier, a dormant legendary set
    /// wakes on the first kill, and raiseskill still raises the skill.
    /// Drive with midgardpilot run fix1207.
    /// </summary>
    internal static class PilotFix1207
    {
        private const string S = "fix1207";
        private const string Combat = "4 - Combat";

        private static readonly List<ItemDrop.ItemData> Worn = new List<ItemDrop.ItemData>();
        private const string BossLoot = "Boss loot multiplier";

        internal static void Register()
        {
            TestPilot.Suites[S] = Suite;
        }

        private static IEnumerator Suite(TestPilot t)
        {
            // The current values are read before they are overridden so they can be put back at
            // the end. Each restore has a fallback in case the read returns null.
            object lootWas = PilotKit.CfgGet(Combat, BossLoot);
            object trophiesWas = PilotKit.CfgGet("6 - World", "Boss trophies");
            object chestWas = PilotKit.CfgGet("6 - World", "Boss loot in a chest");
            // This value must match the 0.2 named in the trophy expectation in Kill.
            PilotKit.Cfg(Combat, BossLoot, 0.2f);
            PilotKit.Cfg("6 - World", "Boss trophies", false);
            PilotKit.Cfg("6 - World", "Boss loot in a chest", false);
            yield return PilotKit.Settle(60f);
            // Clearing the area first means loot left nearby from before is not counted as a drop
            // from this fight.
            yield return PilotLegend.ClearArea(60f);

            yield return t.Run(S, "dormant legendary set worn", Dress);
            // Only the first kill checks that the set wakes. The second kill checks only the
            // trophy.
            yield return t.Run(S, "first Eikthyr leaves its trophy", c => Kill(c, true), 150f);
            yield return PilotLegend.ClearArea(60f);
            yield return t.Run(S, "second Eikthyr leaves its trophy", c => Kill(c, false), 150f);
            yield return PilotLegend.ClearArea(60f);
            yield return t.Run(S, "raiseskill raises the skill", c => Raise(c), 30f);

            PilotKit.Cfg(Combat, BossLoot, lootWas ?? 1f);
            PilotKit.Cfg("6 - World", "Boss trophies", trophiesWas ?? false);
            PilotKit.Cfg("6 - World", "Boss loot in a chest", chestWas ?? false);
            PilotKit.ClearBag();
        }

        /// Put the whole set on at once and record how much of it is still
        /// dormant before the fight.
        private static void Dress(TestPilot.Check c)
        {
            Player me = PilotKit.Me;
            PilotKit.ClearBag();
            // Worn is static and read again by Kill, so it is emptied here so that pieces from an
            // earlier run are not checked for waking.
            Worn.Clear();
            c.Put("dormant_on", LegendWaking.On);
            c.Put("boss_loot", PilotKit.CfgGet(Combat, BossLoot));

            // One whole set: at least two worn pieces with growth.
            var sets = SupporterLegendaries.All
                .Where(l => l != null && l.Worn && l.Grow != null && !string.IsNullOrEmpty(l.Set))
                .GroupBy(l => l.Set);
            Legend[] pieces = null;
            foreach (var grp in sets)
            {
                Legend[] s = grp.ToArray();
                // The first set with at least two candidate pieces is used. Sets with a single
                // piece are skipped.
                if (s.Length >= 2) { pieces = s; break; }
            }
            if (!c.Expect(pieces != null, "no worn legendary set with growth")) return;
            c.Put("set", pieces[0].Set);

            foreach (Legend l in pieces)
            {
                var it = PilotKit.Give(l.Prefab, 1, 1);
                if (it != null)
                {
                    me.EquipItem(it, false);
                    // Only pieces that really ended up equipped are recorded, since equipping can
                    // fail or be refused.
                    if (me.IsItemEquiped(it)) Worn.Add(it);
                }
            }
            c.Put("worn", string.Join(",", Worn.Select(i => i.m_dropPrefab != null
                ? i.m_dropPrefab.name : i.m_shared.m_name).ToArray()));
            c.Put("dormant", Worn.Count(i => !LegendWaking.Awake(i)));
            c.Expect(Worn.Count >= 2, "fewer than two set pieces could be worn");
            // When waking is switched off, the set need not be dormant, so the check passes.
            c.Expect(!LegendWaking.On || Worn.All(i => !LegendWaking.Awake(i)),
                "the set was not dormant before the fight");
        }

        /// The player kills Eikthyr. Hits it through the usual damage path,
        /// then looks for the trophy and the hard antler where it died.
        private static IEnumerator Kill(TestPilot.Check c, bool first)
        {
            Player p = PilotKit.Me;
            PilotKit.Heal(p);
            GameObject prefab = PilotKit.Prefab("Eikthyr");
            if (!c.Expect(prefab != null, "Eikthyr is not in the game")) yield break;

            BossOrigin.Raise(prefab, PilotKit.Ahead(14f, 0f), Quaternion.identity);
            Character eik = null;
            float wait = 0f;
            while (wait < 25f && eik == null)
            {
                yield return new WaitForSeconds(0.5f);
                eik = PilotLegend.FindNear("Eikthyr", p.transform.position, 120f);
                wait += 0.5f;
            }
            if (!c.Expect(eik != null, "Eikthyr never appeared")) yield break;

            Vector3 died = eik.transform.position;
            // The loop is capped at 160 hits half a second apart, about 80 seconds, which stays
            // inside the 150 second limit given to the run. The death point is updated before each
            // hit, so it holds the boss's last living position even if the object is gone.
            for (int i = 0; i < 160 && eik != null && !eik.IsDead(); i++)
            {
                died = eik.transform.position;
                eik.Damage(PilotKit.Hit(p, 2000f, 0f, HitData.HitType.PlayerHit));
                yield return new WaitForSeconds(0.5f);
            }
            c.Expect(eik == null || eik.IsDead(), "Eikthyr would not die");

            // Look for a while near where it died.
            int trophies = 0, antlers = 0;
            wait = 0f;
            // The search stops at the first trophy. A second count follows after a second so drops
            // that land late are still included.
            while (wait < 20f && trophies == 0)
            {
                yield return new WaitForSeconds(0.5f);
                trophies = Count("TrophyEikthyr", died);
                antlers = Count("HardAntler", died);
                wait += 0.5f;
            }
            // Count once more after a second.
            yield return new WaitForSeconds(1f);
            trophies = Count("TrophyEikthyr", died);
            antlers = Count("HardAntler", died);
            c.Put("trophies", trophies);
            c.Put("antlers", antlers);
            c.Put("awake", Worn.Count(LegendWaking.Awake) + " of " + Worn.Count);
            // Boss loot multiplier at 0.2, chest off: at least one trophy.
            c.Expect(trophies >= 1, "Eikthyr left no trophy with Boss loot multiplier at 0.2");
            if (first)
            {
                c.Expect(!LegendWaking.On || Worn.Count(LegendWaking.Awake) > 0,
                    "the dormant set did not wake on the first kill");
            }
            // Every drop near the death point is removed so the second kill cannot pass by
            // counting the first kill's trophy.
            foreach (ItemDrop d in PilotKit.Near<ItemDrop>(died, 40f))
                PilotKit.Remove(d.gameObject);
        }

        private static int Count(string prefab, Vector3 at)
        {
            int n = 0;
            foreach (ItemDrop d in PilotKit.Near<ItemDrop>(at, 40f))
            {
                if (d != null && d.m_itemData != null
                    && Utils.GetPrefabName(d.gameObject) == prefab)
                    n += Mathf.Max(1, d.m_itemData.m_stack);
            }
            return n;
        }

        private static IEnumerator Raise(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            c.Put("guard_looked", ConsoleGuard.LookedAt);
            c.Put("guard_removed", ConsoleGuard.Removed);
            // The guard has to have run, otherwise the check would prove nothing.
            c.Expect(ConsoleGuard.LookedAt > 0, "the console guard never looked at the console hooks");

            // raiseskill is a cheat command, so cheats are switched on first.
            if (!Terminal.m_cheat)
            {
                // This is only sent when cheats are off, because the command toggles cheats and
                // would switch them off if they were already on.
                Console.instance.TryRunCommand("devcommands", false, false);
                yield return PilotKit.Frames(3);
            }
            c.Put("cheats", Terminal.m_cheat);

            float before = p.GetSkills().GetSkillLevel(Skills.SkillType.Swords);
            Console.instance.TryRunCommand("raiseskill Swords 10", false, false);
            // The command is given a few frames to apply before the skill level is read again.
            yield return PilotKit.Frames(3);
            float after = p.GetSkills().GetSkillLevel(Skills.SkillType.Swords);
            c.Put("swords", before.ToString("F1") + " to " + after.ToString("F1"));
            c.Expect(after > before, "raiseskill did not raise Swords");

            // Put it back so the pilot game is left as it was found.
            p.GetSkills().CheatResetSkill("Swords");
        }
    }
}
