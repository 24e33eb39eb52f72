using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// A tool does no more than its wielder's skill allows.
    /// 
    /// Below the level a thing needs, Gentle lets the blow land for a quarter
    /// of its damage and Strict refuses it; Strict also refuses planting.
    /// 
    /// The gated actions, by what they need:
    ///   Pickaxes    - every ore rock
    ///   Woodcutting - every tree and log
    ///   Farming     - every seed you may plant
    /// </summary>
    [HarmonyPatch]
    internal static class SkillGates
    {
        /// <summary>
        /// Unset, the gates are off.
        /// </summary>
        internal static Synced<string> Mode;

        internal const string Off = "Off";
        internal const string Gentle = "Gentle";
        internal const string Strict = "Strict";

        /// <summary>
        /// A quarter: a blow of 40 lands for 10 in Gentle mode.
        /// </summary>
        private const float GentleShare = 0.25f;

        /// <summary>
        /// Any other text, a mis-cased one too, counts as Off.
        /// </summary>
        private static string Current => Mode != null ? Mode.Value : Off;
        internal static bool On => Current == Gentle || Current == Strict;

        // What the tree's own drop table hands back furthest: its sub logs can
        // need more skill than the trunk, and the chop that puts a 20 log on
        // the ground is the one that matters.
        private static readonly Dictionary<string, int> Wood = new Dictionary<string, int>(System.StringComparer.Ordinal)
        {
            { "RoundLog", 10 }, { "FineWood", 15 }, { "ElderBark", 30 }, { "YggdrasilWood", 40 }, { "Blackwood", 50 },
        };

        private static readonly Dictionary<string, int> Ore = new Dictionary<string, int>(System.StringComparer.Ordinal)
        {
            { "TinOre", 5 }, { "CopperOre", 10 }, { "IronScrap", 20 }, { "Obsidian", 25 }, { "SilverOre", 30 }, { "BlackMarble", 35 }, { "FlametalOreNew", 50 },
        };

        private static readonly Dictionary<string, int> Seeds = new Dictionary<string, int>(System.StringComparer.Ordinal)
        {
            { "Barley", 20 }, { "Flax", 20 }, { "MushroomJotunPuffs", 35 }, { "MushroomMagecap", 35 }, { "VineberrySeeds", 50 }, { "Fiddleheadfern", 50 },
        };

        // The need of each prefab, worked out once.
        private static readonly Dictionary<string, int> Known = new Dictionary<string, int>(System.StringComparer.Ordinal);

        /// <summary>
        /// The highest level of any listed drop, never less than the need given; unlisted items add
        /// nothing.
        /// </summary>
        private static int Need(DropTable table, Dictionary<string, int> levels, int need)
        {
            if (table == null || table.m_drops == null) return need;
            foreach (var drop in table.m_drops)
                if (drop.m_item != null && levels.TryGetValue(drop.m_item.name, out int value))
                    need = Mathf.Max(need, value);
            return need;
        }

        private static int TreeNeed(TreeBase tree)
        {
            // Cached by prefab name, so all copies share the first result.
            string key = Utils.GetPrefabName(tree.gameObject);
            if (Known.TryGetValue(key, out int cached)) return cached;
            int need = Need(tree.m_dropWhenDestroyed, Wood, 0);
            TreeLog log = tree.m_logPrefab != null ? tree.m_logPrefab.GetComponent<TreeLog>() : null;
            // At most four logs down the chain, which also stops a chain that loops back.
            for (int i = 0; log != null && i < 4; i++)
            {
                need = Need(log.m_dropWhenDestroyed, Wood, need);
                log = log.m_subLogPrefab != null ? log.m_subLogPrefab.GetComponent<TreeLog>() : null;
            }
            Known[key] = need;
            return need;
        }

        private static int LogNeed(TreeLog tree)
        {
            string key = Utils.GetPrefabName(tree.gameObject);
            if (Known.TryGetValue(key, out int cached)) return cached;
            // The full chain, so a big sub log is gated by its own number.
            int need = 0;
            TreeLog log = tree;
            for (int i = 0; log != null && i < 4; i++)
            {
                need = Need(log.m_dropWhenDestroyed, Wood, need);
                log = log.m_subLogPrefab != null ? log.m_subLogPrefab.GetComponent<TreeLog>() : null;
            }
            Known[key] = need;
            return need;
        }

        private static int RockNeed(GameObject rock, DropTable drops)
        {
            string key = Utils.GetPrefabName(rock);
            if (Known.TryGetValue(key, out int cached)) return cached;
            int need = Need(drops, Ore, 0);
            Known[key] = need;
            return need;
        }

        private static float _lastTold;

        /// <summary>True when the blow may count; otherwise the attacker needs more skill.</summary>
        private static bool Gate(HitData hit, int need, Skills.SkillType skill, string word)
        {
            // A need of zero means nothing listed drops here, so the blow is never gated.
            if (!On || need <= 0 || hit == null) return true;
            Player who = hit.GetAttacker() as Player;
            // Blows from creatures and other players pass untouched.
            if (who == null || who != Player.m_localPlayer) return true;

            float level = who.GetSkillLevel(skill);
            if (level >= need) return true;

            Tell(who, Loc.T("i56_gate_" + word, need, Mathf.FloorToInt(level)));
            // False skips the whole damage call, so a Strict refusal does nothing at all.
            if (Current == Strict) return false;

            // gentle: the stroke still lands, for a fraction.
            hit.m_damage.Modify(GentleShare);
            return true;
        }

        private static void Tell(Player player, string text)
        {
            // One notice at most every three seconds, whatever the gate.
            if (Time.time - _lastTold < 3f) return;
            _lastTold = Time.time;
            player.Message(MessageHud.MessageType.Center, text);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(TreeBase), nameof(TreeBase.Damage))]
        private static bool TreeGate(TreeBase __instance, HitData hit)
        {
            // Off lets every blow pass before any need is worked out or cached.
            return !On || __instance == null || Gate(hit, TreeNeed(__instance), Skills.SkillType.WoodCutting, "wood");
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(TreeLog), nameof(TreeLog.Damage))]
        private static bool LogGate(TreeLog __instance, HitData hit)
        {
            return !On || __instance == null || Gate(hit, LogNeed(__instance), Skills.SkillType.WoodCutting, "wood");
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(MineRock), nameof(MineRock.Damage))]
        private static bool RockGate(MineRock __instance, HitData hit)
        {
            return !On || __instance == null || Gate(hit, RockNeed(__instance.gameObject, __instance.m_dropItems), Skills.SkillType.Pickaxes, "ore");
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(MineRock5), nameof(MineRock5.Damage))]
        private static bool BigRockGate(MineRock5 __instance, HitData hit)
        {
            return !On || __instance == null || Gate(hit, RockNeed(__instance.gameObject, __instance.m_dropItems), Skills.SkillType.Pickaxes, "ore");
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
        private static bool SeedGate(Player __instance, Piece piece)
        {
            // Only Strict gates planting; Gentle and Off plant freely.
            if (Current != Strict || __instance == null || __instance != Player.m_localPlayer || piece == null || piece.m_resources == null) return true;
            // Only plants, and only the seeds.
            if (piece.GetComponent<Plant>() == null) return true;

            int need = 0;
            foreach (Piece.Requirement requirement in piece.m_resources)
                if (requirement?.m_resItem != null && Seeds.TryGetValue(requirement.m_resItem.gameObject.name, out int value))
                    need = Mathf.Max(need, value);
            if (need <= 0) return true;

            // The game's own farming skill.
            float level = __instance.GetSkillLevel(Skills.SkillType.Farming);
            if (level >= need) return true;

            Tell(__instance, Loc.T("i56_gate_seed", need, Mathf.FloorToInt(level)));
            // False skips the placement, so nothing is planted and nothing is spent.
            return false;
        }
    }
}
