using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// The price of dying, in time and in skill.
///
/// How long after a death no skill is lost, how long the corpse run lasts,
/// and a floor that skills are not dropped below by a death. A corpse run
/// set to zero is not given at all.
/// </summary>
[HarmonyPatch]
internal static class DeathPenalty
{
    private static readonly AccessTools.FieldRef<Skills, Dictionary<Skills.SkillType, Skills.Skill>> SkillData =
        SafeAccess.FieldRef<Skills, Dictionary<Skills.SkillType, Skills.Skill>>("m_skillData");

    // The cooldown the player had before any change, remembered.
    private static float _gameCooldown = -1f;

    /// <summary>The game's no skill loss after death, seconds.</summary>
    internal const float GameNoSkillLoss = 600f;

    /// <summary>The game's corpse run, seconds.</summary>
    internal const float GameCorpseRun = 50f;

    internal static Synced<float> NoSkillLossSeconds;
    internal static Synced<float> CorpseRunSeconds;
    internal static Synced<int> SkillFloor;

    /// <summary>The corpse run effect's name hash, learned from a tombstone's boost.</summary>
    private static int _corpseRunHash;
    private static bool _corpseLogged;

    /// <summary>Whether the config change hook is in, done once on first use.</summary>
    private static bool _watching;

    internal static bool Changed(Synced<float> setting, float game)
    {
        return setting != null && !Mathf.Approximately(setting.Value, game);
    }

    internal static int Floor => SkillFloor == null ? 0 : Mathf.Clamp(SkillFloor.Value, 0, 100);

    internal static bool AnyChanged =>
        Changed(NoSkillLossSeconds, GameNoSkillLoss) || Changed(CorpseRunSeconds, GameCorpseRun) || Floor > 0;

    // Player.Awake runs when the player object is made, so the setting is
    // applied then; a config change applies it again to the local player.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), "Awake")]
    private static void CooldownOnSpawn(Player __instance)
    {
        ApplyCooldown(__instance);
    }

    // And again at the death itself, so a setting changed since still counts.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Player), "OnDeath")]
    private static void CooldownOnDeath(Player __instance)
    {
        ApplyCooldown(__instance);
    }

    private static void ApplyCooldown(Player player)
    {
        if (!_watching)
        {
            _watching = true;
            // Hooked once; from then on every config change reapplies to the local player, who may
            // be null.
            ConfigSync.Changed += () => ApplyCooldown(Player.m_localPlayer);
        }

        if (player == null)
        {
            return;
        }

        // Only the first player seen sets the remembered game value, before any change is written
        // to it; every later apply goes back to it when the setting is at the game's value.
        if (_gameCooldown < 0f)
        {
            _gameCooldown = player.m_hardDeathCooldown;
            Plugin.Log.LogInfo($"No skill loss after death lasts {_gameCooldown} s in this game.");
        }

        // The setting is held to 0–3600 seconds.
        player.m_hardDeathCooldown = Changed(NoSkillLossSeconds, GameNoSkillLoss)
            ? Mathf.Clamp(NoSkillLossSeconds.Value, 0f, 3600f)
            : _gameCooldown;
    }

    // At the tombstone's boost: a corpse run set to zero skips the boost.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(TombStone), "GiveBoost")]
    private static bool CorpseRun(TombStone __instance)
    {
        if (__instance == null || __instance.m_lootStatusEffect == null)
        {
            return true;
        }

        // The hash is learned here because the corpse run effect is known only through a
        // tombstone; until one gives a boost, durations cannot match it.
        _corpseRunHash = __instance.m_lootStatusEffect.NameHash();
        if (!_corpseLogged)
        {
            _corpseLogged = true;
            Plugin.Log.LogInfo($"Corpse run lasts {__instance.m_lootStatusEffect.m_ttl} s in this game.");
        }

        if (Changed(CorpseRunSeconds, GameCorpseRun) && CorpseRunSeconds.Value <= 0f)
        {
            // Skipping the original gives no corpse run at all.
            return false;
        }

        return true;
    }

    // Both durations, set on the effect once it has been added.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect), typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short))]
    private static void Durations(StatusEffect __result)
    {
        if (__result == null)
        {
            return;
        }

        int name = __result.NameHash();

        if (name == SEMan.s_statusEffectSoftDeath && Changed(NoSkillLossSeconds, GameNoSkillLoss))
        {
            // Zero seconds becomes 1, so a zero setting still gives the effect but ends it at
            // once.
            __result.m_ttl = Mathf.Max(1f, Mathf.Clamp(NoSkillLossSeconds.Value, 0f, 3600f));
            return;
        }

        // Zero or less is handled by skipping the boost, so only positive lengths are set here;
        // 0.5 becomes 1.
        if (_corpseRunHash != 0 && name == _corpseRunHash && Changed(CorpseRunSeconds, GameCorpseRun) && CorpseRunSeconds.Value > 0f)
        {
            __result.m_ttl = Mathf.Clamp(CorpseRunSeconds.Value, 1f, 3600f);
        }
    }

    // The skill floor: the levels before the death's loss are remembered here
    // and put back up to the floor after it.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Skills), nameof(Skills.OnDeath))]
    private static void RememberLevels(Skills __instance, out Dictionary<Skills.SkillType, float> __state)
    {
        // Null state tells the postfix there is nothing to restore.
        __state = null;
        if (Floor <= 0 || __instance == null)
        {
            return;
        }

        Dictionary<Skills.SkillType, Skills.Skill> skills = SkillData == null ? null : SkillData(__instance);
        if (skills == null)
        {
            return;
        }

        // Levels are copied before the game's loss; the postfix compares against them.
        __state = new Dictionary<Skills.SkillType, float>(skills.Count);
        foreach (KeyValuePair<Skills.SkillType, Skills.Skill> pair in skills)
        {
            if (pair.Value != null)
            {
                __state[pair.Key] = pair.Value.m_level;
            }
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Skills), nameof(Skills.OnDeath))]
    private static void KeepFloor(Skills __instance, Dictionary<Skills.SkillType, float> __state)
    {
        if (__state == null || __instance == null)
        {
            return;
        }

        Dictionary<Skills.SkillType, Skills.Skill> skills = SkillData == null ? null : SkillData(__instance);
        if (skills == null)
        {
            return;
        }

        int floor = Floor;
        int kept = 0;

        foreach (KeyValuePair<Skills.SkillType, Skills.Skill> pair in skills)
        {
            if (pair.Value == null || !__state.TryGetValue(pair.Key, out float before))
            {
                continue;
            }

            // Never above what it was: this is a floor, and a mod or a save that
            // put a skill below the setting is not raised to it by a death.
            float keep = Mathf.Min(before, floor);
            if (pair.Value.m_level < keep)
            {
                pair.Value.m_level = keep;
                kept++;
            }
        }

        if (kept > 0)
        {
            Plugin.Log.LogInfo($"Skill level floor on death kept {kept} skills at {floor} or where they were.");
        }
    }
}
