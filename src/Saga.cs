/*
 * Holds fixed lore data and the text built from it: the shrine and red cloak constants, sixteen
 * companions, voice-line key arrays and five saga stones with their localisation keys. Register
 * clones the game's linen cape into the cloak item through Jotunn. The text methods look names up
 * and pass them to Loc.T. Find maps a stored name to a companion by its first word, and
 * OriginalStoneText and StoneSupporterLine map stone labels of the form MP_Saga_<prefab>_<index>
 * back to a stone. The ledger and hall texts merge MeadGivers with Supporters.Names, and Keys
 * fills the numbered key arrays when the type initialises.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class Saga
    {
        // The resting place.
        internal const string ShrinePrefab = "MP_RedShrine";
        internal const string ShrineName = "The Red One's Rest";
        internal const string ShrineTopic = "The Red One's Rest";
        internal const string ShrineText =
            "Here the Red One sat and took off his cloak and did not put it back on. "
            + "Two fires. One stone. One chest, and in it the colour he wore. Wear it and he knows you. "
            + "If the tale served you, pour the skald a mead. He drinks at ko-fi.com/skaldexample, "
            + "and he answers when it breaks.";

        // The red cloak in its chest.
        internal const string CloakPrefab = "MP_CapeRed";
        internal const string CloakName = "Cloak of the Red One";
        internal const string CloakDescription = "The colour he wore when he hid what he was. It is only a cloak. He will know you in it anyway.";
        /// <summary>
        /// The game prefab the cloak is cloned from.
        /// </summary>
        private const string CloakBase = "CapeLinen";

        /// <summary>
        /// The red cloak, made on the game's linen cape. Nothing crafts it: it lies in the chest at
        /// the Red One's Rest, and the Wanderer's Eye asks for it.
        /// </summary>
        internal static void Register()
        {
            // The clone takes the name CloakPrefab; if the base is missing or has no ItemDrop,
            // nothing is registered.
            GameObject cape = PrefabManager.Instance.CreateClonedPrefab(CloakPrefab, CloakBase);
            if (cape == null || cape.GetComponent<ItemDrop>() == null)
            {
                Plugin.Log.LogWarning("Could not copy the game's CapeLinen, so the Red One's cloak is left out and the Wanderer's Eye cannot be made.");
                return;
            }
            // The false argument is CustomItem's fixReference flag, left off; AddItem reports
            // failure by returning false.
            if (!ItemManager.Instance.AddItem(new CustomItem(cape, false, new ItemConfig { Name = CloakName, Description = CloakDescription })))
            {
                Plugin.Log.LogWarning("Could not add the Red One's cloak.");
            }
        }

        // Lookup keys prefix_0 up to prefix_(count - 1).
        private static string[] Keys(string prefix, int count)
        {
            // Example: Keys("rest_voice_night", 5) gives rest_voice_night_0 up to
            // rest_voice_night_4, and a count of 0 gives an empty array.
            string[] keys = new string[count];
            for (int i = 0; i < count; i++)
            {
                keys[i] = prefix + "_" + i;
            }
            return keys;
        }

        internal static Companion? Find(string storedName)
        {
            if (string.IsNullOrEmpty(storedName))
            {
                return null;
            }
            // Only the first word is compared, so "Sigrid Ironhand" and a bare "Sigrid" find the
            // same companion; the match is case-sensitive, and the first in Companions order wins.
            string first = storedName.Split(' ')[0];
            foreach (Companion c in Companions)
            {
                if (c.Name == first)
                {
                    return c;
                }
            }
            return null;
        }

        internal static string OriginalStoneText(string label)
        {
            // Labels without the MP_Saga_ prefix are turned away before any scan.
            if (string.IsNullOrEmpty(label) || !label.StartsWith("MP_Saga_", StringComparison.Ordinal))
            {
                return null;
            }
            for (int s = 0; s < Stones.Length; s++)
            {
                for (int i = 0; i < Stones[s].Texts.Length; i++)
                {
                    // Example: "MP_Saga_MP_SagaStone_Swamp_2" matches the Swamp stone's third text
                    // key, whose localised text is returned.
                    if (label == "MP_Saga_" + Stones[s].Prefab + "_" + i)
                    {
                        return Loc.T(Stones[s].Texts[i]);
                    }
                }
            }
            return null;
        }

        // The supporter named on a stone, one per stone in turn.
        internal static string StoneSupporterLine(string label)
        {
            // An empty supporter list or empty label yields an empty string, not a localised line.
            List<string> names = Supporters.Names;
            if (names.Count == 0 || string.IsNullOrEmpty(label))
            {
                return "";
            }
            int stone = 0;
            for (int i = 0; i < Stones.Length; i++)
            {
                // The last stone whose prefix matches wins, and a label that matches none stays at
                // stone 0.
                if (label.StartsWith("MP_Saga_" + Stones[i].Prefab + "_", StringComparison.Ordinal))
                {
                    stone = i;
                }
            }
            // The stone index wraps over the names: with two supporters, stones 0, 2 and 4 name
            // the first and stones 1 and 3 the second.
            return Loc.T("rest_stone_supporter", names[stone % names.Count]);
        }

        // The shrine's text, naming the mead givers and supporters.
        internal static string ShrineTextWithLedger()
        {
            // Mead givers come first, then each supporter not already in the list, compared
            // exactly and case-sensitively, so a supporter who also gave mead is named once.
            List<string> names = new List<string>(MeadGivers);
            foreach (string name in Supporters.Names)
            {
                if (!names.Contains(name))
                {
                    names.Add(name);
                }
            }
            if (names.Count == 0)
            {
                return Loc.T("rest_shrine_text_empty");
            }
            return Loc.T("rest_shrine_text_names", string.Join(", ", names));
        }

        // The hall of mead: mead givers and supporters as one list.
        internal static string HallOfMeadText()
        {
            // Same merge as the shrine text, with the heading placed before both the empty and the
            // named form.
            List<string> all = new List<string>(MeadGivers);
            foreach (string mead in Supporters.Names)
            {
                if (!all.Contains(mead))
                {
                    all.Add(mead);
                }
            }
            string head = Loc.T("rest_hall_head");
            if (all.Count == 0)
            {
                return head + Loc.T("rest_hall_empty");
            }
            return head + Loc.T("rest_hall_names", string.Join(", ", all));
        }

        // Those who reported bugs, with what they reported.
        internal static string BugSmashersText()
        {
            List<Contributors.Contributor> all = Contributors.All;
            string head = Loc.T("rest_bugs_head");
            if (all.Count == 0)
            {
                return head + Loc.T("rest_bugs_empty");
            }
            // The most recent thirty, newest first.
            int shown = Math.Min(30, all.Count);
            List<string> lines = new List<string>();
            for (int i = all.Count - 1; i >= all.Count - shown; i--)
            {
                Contributors.Contributor c = all[i];
                // An entry with an empty For shows the bare name without the localised wording.
                lines.Add(c.For.Length > 0 ? Loc.T("rest_bugs_who", c.Name, c.For) : c.Name);
            }
            string text = head + Loc.T("rest_bugs_skal") + "\n" + string.Join("\n", lines);
            if (all.Count > shown)
            {
                text += "\n" + Loc.T("rest_bugs_more", all.Count - shown);
            }
            return text;
        }

        internal static string MeadLine(string version)
        {
            return Loc.T("rest_mead_line", version);
        }

        internal readonly struct Companion
        {
            public readonly string Name;
            public readonly string Epithet;
            public readonly string Line;
            /// <summary>
            /// For example, "Bjorn Oakhand"; Find compares only the Name part.
            /// </summary>
            public string FullName => Name + " " + Epithet;

            public Companion(string name, string epithet, string line)
            {
                Name = name;
                Epithet = epithet;
                Line = line;
            }
        }

        // Sixteen companions.
        internal static readonly Companion[] Companions = new Companion[]
        {
            new Companion("Bjorn", "Oakhand", "rest_companion_bjorn"),
            new Companion("Sigrid", "Ironhand", "rest_companion_sigrid"),
            new Companion("Halvar", "the Quiet", "rest_companion_halvar"),
            new Companion("Astrid", "Ravenbraid", "rest_companion_astrid"),
            new Companion("Ragnar", "Halfbeard", "rest_companion_ragnar"),
            new Companion("Solveig", "Sunward", "rest_companion_solveig"),
            new Companion("Torvald", "Stonefoot", "rest_companion_torvald"),
            new Companion("Ingrid", "Emberwise", "rest_companion_ingrid"),
            new Companion("Leif", "Longstride", "rest_companion_leif"),
            new Companion("Runa", "Deepwell", "rest_companion_runa"),
            new Companion("Hakon", "Greycloak", "rest_companion_hakon"),
            new Companion("Freydis", "Wolfmother", "rest_companion_freydis"),
            new Companion("Sten", "Anvilborn", "rest_companion_sten"),
            new Companion("Yrsa", "Frostsinger", "rest_companion_yrsa"),
            new Companion("Ulf", "Nightwatch", "rest_companion_ulf"),
            new Companion("Dagny", "Hearthkeeper", "rest_companion_dagny")
        };

        /// <summary>
        /// Each array holds numbered localisation keys, so WarriorIdle runs from
        /// rest_voice_warrior_0 to rest_voice_warrior_7.
        /// </summary>
        internal static readonly string[] WarriorIdle = Keys("rest_voice_warrior", 8);
        internal static readonly string[] BattleCry = Keys("rest_voice_battle", 8);
        internal static readonly string[] GathererIdle = Keys("rest_voice_gatherer", 8);
        internal static readonly string[] BuilderIdle = Keys("rest_voice_builder", 8);
        internal static readonly string[] GardenerIdle = Keys("rest_voice_gardener", 8);
        internal static readonly string[] HealerIdle = Keys("rest_voice_healer", 8);
        internal static readonly string[] Night = Keys("rest_voice_night", 5);
        internal static readonly string[] Rain = Keys("rest_voice_rain", 3);
        internal static readonly string[] Raid = Keys("rest_voice_raid", 4);
        internal static readonly string[] CompanionHurt = Keys("rest_voice_hurt", 4);
        internal static readonly string[] PlayerHurt = Keys("rest_voice_player_hurt", 4);
        internal static readonly string[] PlayerReturned = Keys("rest_voice_returned", 4);
        internal static readonly string[] BagFull = Keys("rest_voice_bag_full", 3);
        internal static readonly string[] StayingHome = Keys("rest_voice_home", 3);
        /// <summary>
        /// Biome lines keyed by Heightmap.Biome; biomes left out of this table have no entry.
        /// </summary>
        internal static readonly Dictionary<Heightmap.Biome, string[]> ByBiome = new Dictionary<Heightmap.Biome, string[]>
        {
            { Heightmap.Biome.Meadows, Keys("rest_voice_meadows", 3) },
            { Heightmap.Biome.BlackForest, Keys("rest_voice_blackforest", 3) },
            { Heightmap.Biome.Swamp, Keys("rest_voice_swamp", 3) },
            { Heightmap.Biome.Mountain, Keys("rest_voice_mountain", 3) },
            { Heightmap.Biome.Plains, Keys("rest_voice_plains", 3) },
            { Heightmap.Biome.Mistlands, Keys("rest_voice_mistlands", 3) },
            { Heightmap.Biome.AshLands, Keys("rest_voice_ashlands", 3) },
            { Heightmap.Biome.DeepNorth, Keys("rest_voice_deepnorth", 2) },
            { Heightmap.Biome.Ocean, Keys("rest_voice_ocean", 2) }
        };

        // Five saga stones, one per biome.
        internal static readonly Stone[] Stones = new Stone[]
        {
            new Stone
            {
                // Prefab also forms the labels read by OriginalStoneText and StoneSupporterLine.
                // Each stone has as many Topics as Texts, and a label's trailing number indexes
                // Texts.
                Prefab = "MP_SagaStone_Meadows",
                BaseLocation = "Runestone_Meadows",
                Biome = Heightmap.Biome.Meadows,
                Quantity = 60,
                Topics = Keys("rest_saga_meadows_topic", 3),
                Texts = Keys("rest_saga_meadows_text", 3)
            },
            new Stone
            {
                Prefab = "MP_SagaStone_BlackForest",
                BaseLocation = "Runestone_Greydwarfs",
                Biome = Heightmap.Biome.BlackForest,
                Quantity = 50,
                Topics = Keys("rest_saga_blackforest_topic", 2),
                Texts = Keys("rest_saga_blackforest_text", 2)
            },
            new Stone
            {
                Prefab = "MP_SagaStone_Swamp",
                BaseLocation = "Runestone_Draugr",
                Biome = Heightmap.Biome.Swamp,
                Quantity = 40,
                Topics = Keys("rest_saga_swamp_topic", 4),
                Texts = Keys("rest_saga_swamp_text", 4)
            },
            new Stone
            {
                Prefab = "MP_SagaStone_Mountain",
                BaseLocation = "Runestone_Mountains",
                Biome = Heightmap.Biome.Mountain,
                Quantity = 30,
                Topics = Keys("rest_saga_mountain_topic", 4),
                Texts = Keys("rest_saga_mountain_text", 4)
            },
            new Stone
            {
                Prefab = "MP_SagaStone_Plains",
                BaseLocation = "Runestone_Plains",
                Biome = Heightmap.Biome.Plains,
                Quantity = 30,
                Topics = Keys("rest_saga_plains_topic", 3),
                Texts = Keys("rest_saga_plains_text", 3)
            }
        };

        /// <summary>
        /// Plain data holder with public fields, filled by the object initialisers in Stones.
        /// </summary>
        internal sealed class Stone
        {
            public string Prefab;
            public string BaseLocation;
            public Heightmap.Biome Biome;
            public int Quantity;
            public string[] Topics;
            public string[] Texts;
        }

        /// <summary>
        /// Empty, so the shrine and hall lists hold supporters alone.
        /// </summary>
        internal static readonly string[] MeadGivers = new string[0];
    }
}
