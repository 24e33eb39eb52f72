/*
 * Runs one test that spawns, gives and equips four armour pieces, then reads how much body armour
 * they add at growth 0 and at full growth against fixed targets. After that, four rounds of blows
 * are traded with a troll dummy while the armour is worn. Wear does everything in sequence on the
 * player, emptying the bag before and after.
 */
using System.Collections;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Claim: state "armour".
    // Plays: spawns the 4 MP_Legend_AllarixUlfhednar* pieces, gives and equips each one,
    //        and reads about 34.5 armour at growth 0 and about 138 at full growth;
    //        then trades a few blows with a Troll dummy with the armour on.
    internal static class PilotArmour
    {
        internal static void Register()
        {
            TestPilot.Suites[S] = Suite;
        }

        const string S = "armour";

        static readonly string[] Pieces =
        {
            "MP_Legend_AllarixUlfhednarHelm", "MP_Legend_AllarixUlfhednarChest",
            "MP_Legend_AllarixUlfhednarLegs", "MP_Legend_AllarixUlfhednarCape",
        };

        static IEnumerator Suite(TestPilot t)
        {
            yield return t.Run(S, "Ulfhednar spawn, equip and grow", c => Wear(c), timeout: 90);
        }

        static IEnumerator Wear(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            PilotKit.ClearBag();
            yield return null;

            // Armour is read as the change from this bare value, so only what the pieces add is
            // compared with 34.5 and 138.
            float bare = p.GetBodyArmor();
            var items = new System.Collections.Generic.List<ItemDrop.ItemData>();
            foreach (string name in Pieces)
            {
                GameObject prefab = PilotKit.Prefab(name);
                // A missing prefab fails and skips that piece, so fewer than four items can reach
                // the count check below.
                if (!c.Expect(prefab != null && ObjectDB.instance.GetItemPrefab(name) != null, "no prefab " + name)) continue;
                // the piece is made once in the world, left for a few frames, then taken away
                GameObject dropped = Object.Instantiate(prefab, PilotKit.Ahead(2f, 0f), Quaternion.identity);
                yield return PilotKit.Frames(3);
                PilotKit.Remove(dropped);
                ItemDrop.ItemData item = PilotKit.Give(name, 1, 1);
                if (c.Expect(item != null, "could not give " + name))
                {
                    PilotKit.Tooltip(item);
                    items.Add(item);
                }
            }

            foreach (ItemDrop.ItemData item in items)
            {
                // Growth is set to 0 before equipping, so the first reading is the low end.
                LegendGrowth.Set(item, 0f);
                c.Expect(p.EquipItem(item, true), "could not equip " + item.m_dropPrefab?.name);
            }
            yield return new WaitForSeconds(1f);
            float low = p.GetBodyArmor() - bare;

            // the pieces are taken off and put on again so the new growth is read
            foreach (ItemDrop.ItemData item in items)
            {
                LegendGrowth.Set(item, 1f);
                p.UnequipItem(item, true);
            }
            // One frame passes between taking the pieces off and putting them on again.
            yield return null;
            foreach (ItemDrop.ItemData item in items)
                p.EquipItem(item, true);
            yield return new WaitForSeconds(1f);
            float full = p.GetBodyArmor() - bare;

            c.Put("pieces", items.Count);
            c.Put(S + "_grow_0", low);
            c.Put(S + "_grow_max", full);
            c.Put("equipped", string.Join(",", items.Where(i => p.IsItemEquiped(i)).Select(i => i.m_dropPrefab.name).ToArray()));

            c.Expect(items.Count == 4, "only " + items.Count + " of 4 pieces");
            // Each target allows about a tenth either way: 3.5 around 34.5, and 14 around 138.
            c.Expect(Mathf.Abs(low - 34.5f) < 3.5f, $"armour at growth 0 is {low}, want about 34.5");
            c.Expect(Mathf.Abs(full - 138f) < 14f, $"armour at full growth is {full}, want about 138");

            Character troll = PilotLoot.Dummy("Troll", 3f);
            yield return PilotKit.Frames(5);
            // God mode is off only for the four rounds, with the player healed just before and
            // just after.
            p.SetGodMode(false);
            PilotKit.Heal(p);
            // Four rounds half a second apart, each one a hit on the player from the troll and a
            // hit on the troll from the player.
            for (int i = 0; i < 4; i++)
            {
                p.Damage(PilotKit.Hit(troll, 0f, 20f, HitData.HitType.EnemyHit));
                troll.Damage(PilotKit.Hit(p, 20f, 0f, HitData.HitType.PlayerHit));
                yield return new WaitForSeconds(0.5f);
            }
            p.SetGodMode(true);
            PilotKit.Heal(p);
            PilotKit.Remove(troll.gameObject);

            yield return new WaitForSeconds(2f);
            // The armour is taken off and the bag emptied, so the player ends bare.
            p.UnequipAllItems();
            PilotKit.ClearBag();
        }
    }
}
