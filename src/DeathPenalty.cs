using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The parts of dying that the player can set: how long skills are safe from loss after a death, how long the corpse run lasts, and a floor that a death does not push skills below.
    /// <para>The game's own times are read once, before anything here changes them, and are put back when the setting asks for the game's own time.</para>
    /// </summary>
    [HarmonyPatch]
    internal static class DeathPenalty
    {
        /// <summary>The game's cooldown on losing skills after dying, in seconds.</summary>
        internal const float GameNoSkillLoss = 600f;
        /// <summary>The game's corpse run, how long the boost from recovering your tombstone lasts, in seconds.</summary>
        internal const float GameCorpseRun = 50f;

        /// <summary>The cooldown on losing skills after dying, in seconds. Zero lets the next death take skills almost at once.</summary>
        internal static Synced<float> NoSkillLossSeconds;
        /// <summary>How long the corpse run boost lasts, in seconds. Zero means no corpse run is given at all.</summary>
        internal static Synced<float> CorpseRunSeconds;
        /// <summary>The skill level a death does not push a skill below. Zero turns it off.</summary>
        internal static Synced<int> SkillFloor;

        // The game's own cooldown, kept the first time it is read so it can be put back.
        private static float _gameCooldown = -1f;
        // The hash of the corpse run effect, recorded the first time it turns up.
        private static int _corpseRunHash;
        private static bool _corpseLogged;
        /// <summary>
        /// Makes sure the settings-change handler is added only once.
        /// </summary>
        private static bool _watching;

        // The game's own table of a player's skills.
        private static readonly AccessTools.FieldRef<Skills, Dictionary<Skills.SkillType, Skills.Skill>> SkillData = SafeAccess.FieldRef<Skills, Dictionary<Skills.SkillType, Skills.Skill>>("m_skillData");

        // Whether a setting asks for something other than what the game gives.
        internal static bool Changed(Synced<float> setting, float game)
        {
            // A missing setting counts as unchanged. Approximately stops float noise from counting
            // as a change.
            return setting != null && !Mathf.Approximately(setting.Value, game);
        }

        /// <summary>The skill floor, from 0 to 100. Zero when it is off.</summary>
        internal static int Floor
        {
            get { return SkillFloor == null ? 0 : Mathf.Clamp(SkillFloor.Value, 0, 100); }
        }

        /// <summary>True when any of the settings here differs from the game's own behaviour.</summary>
        internal static bool AnyChanged
        {
            get { return Changed(NoSkillLossSeconds, GameNoSkillLoss) || Changed(CorpseRunSeconds, GameCorpseRun) || Floor > 0; }
        }

        /// <summary>
        /// Every player that spawns gets the chosen cooldown.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "Awake")]
        private static void CooldownOnSpawn(Player __instance) { ApplyCooldown(__instance); }

        /// <summary>
        /// A prefix, so the cooldown is set before the game's own death handling runs.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "OnDeath")]
        private static void CooldownOnDeath(Player __instance) { ApplyCooldown(__instance); }

        // Sets the player's cooldown to the chosen time, up to an hour, or back to the game's own time. Applied again whenever the synced settings change.
        private static void ApplyCooldown(Player player)
        {
            // The handler uses the local player, which can be null. ApplyCooldown then returns
            // before touching anything.
            if (!_watching)
            {
                _watching = true;
                ConfigSync.Changed += () => ApplyCooldown(Player.m_localPlayer);
            }
            if (player == null) return;
            // -1 means not read yet. The first player seen supplies the game's value before it is
            // overwritten, and later players get that remembered value back.
            if (_gameCooldown < 0f)
            {
                _gameCooldown = player.m_hardDeathCooldown;
                Plugin.Log.LogInfo("No skill loss after death lasts " + _gameCooldown + " s in this game.");
            }
            // A setting of 7200 gives 3600, and a setting of 600 puts the game's own value back.
            player.m_hardDeathCooldown = Changed(NoSkillLossSeconds, GameNoSkillLoss) ? Mathf.Clamp(NoSkillLossSeconds.Value, 0f, 3600f) : _gameCooldown;
        }

        // The tombstone hands out the corpse run as its loot status effect. With the corpse run set to zero, the boost is not given at all.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(TombStone), "GiveBoost")]
        private static bool CorpseRun(TombStone __instance)
        {
            // A tombstone without a loot effect is left to the game.
            if (__instance == null || __instance.m_lootStatusEffect == null) return true;
            // Durations needs this hash to recognise the corpse run. Until a tombstone has given
            // its boost it stays 0, and the corpse run time is left alone.
            _corpseRunHash = __instance.m_lootStatusEffect.NameHash();
            if (!_corpseLogged) { _corpseLogged = true; Plugin.Log.LogInfo("Corpse run lasts " + __instance.m_lootStatusEffect.m_ttl + " s in this game."); }
            // Only a setting of zero or below skips the boost. Any other change is applied to the
            // duration in Durations.
            if (Changed(CorpseRunSeconds, GameCorpseRun) && CorpseRunSeconds.Value <= 0f) return false;
            return true;
        }

        // Both effects are added through SEMan.AddStatusEffect, which returns the player's own copy, so changing m_ttl here changes only that one status.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(SEMan), "AddStatusEffect", typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short))]
        private static void Durations(StatusEffect __result)
        {
            if (__result == null) return;
            int hash = __result.NameHash();
            // A setting of 0 still gives the soft-death status 1 s.
            if (hash == SEMan.s_statusEffectSoftDeath && Changed(NoSkillLossSeconds, GameNoSkillLoss)) __result.m_ttl = Mathf.Max(1f, Mathf.Clamp(NoSkillLossSeconds.Value, 0f, 3600f));
            else if (_corpseRunHash != 0 && hash == _corpseRunHash && Changed(CorpseRunSeconds, GameCorpseRun) && CorpseRunSeconds.Value > 0f) __result.m_ttl = Mathf.Clamp(CorpseRunSeconds.Value, 1f, 3600f);
        }

        // Notes each skill's level before a death lowers it, when the floor is on.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Skills), "OnDeath")]
        private static void RememberLevels(Skills __instance, out Dictionary<Skills.SkillType, float> __state)
        {
            // A null state makes KeepFloor do nothing, so the floor costs nothing while it is off.
            __state = null;
            if (Floor <= 0 || __instance == null) return;
            Dictionary<Skills.SkillType, Skills.Skill> data = SkillData != null ? SkillData(__instance) : null;
            if (data == null) return;
            __state = new Dictionary<Skills.SkillType, float>(data.Count);
            // The levels are copied as plain floats, so the game lowering them does not change
            // this record.
            foreach (KeyValuePair<Skills.SkillType, Skills.Skill> entry in data) if (entry.Value != null) __state[entry.Key] = entry.Value.m_level;
        }

        // Raises any skill the death pushed below the floor back up to the floor, or to where it was before if that was lower.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Skills), "OnDeath")]
        private static void KeepFloor(Skills __instance, Dictionary<Skills.SkillType, float> __state)
        {
            if (__state == null || __instance == null) return;
            Dictionary<Skills.SkillType, Skills.Skill> data = SkillData != null ? SkillData(__instance) : null;
            if (data == null) return;
            int floor = Floor;
            int kept = 0;
            foreach (KeyValuePair<Skills.SkillType, Skills.Skill> entry in data)
            {
                float before;
                // Skills that were not in the record taken before death are left alone.
                if (entry.Value == null || !__state.TryGetValue(entry.Key, out before)) continue;
                // With a floor of 20: a skill going from 35 to 15 is raised to 20, one going from
                // 35 to 30 is untouched, and one going from 12 to 9 goes back to 12.
                float least = Mathf.Min(before, floor);
                if (entry.Value.m_level < least)
                {
                    entry.Value.m_level = least;
                    kept++;
                }
            }
            if (kept > 0) Plugin.Log.LogInfo("Skill level floor on death kept " + kept + " skills at " + floor + " or where they were.");
        }
    }
}
