using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// The game's own values are kept per player and put back when the feature is switched off.
/// </summary>
internal static class Swimming
{
  internal static Synced<bool>  Enabled;
  internal static Synced<float> SpeedAtMaxSkill;
  internal static Synced<float> StaminaAtMaxSkill;
  internal static Synced<float> RegenAtMaxSkill;

  internal static bool On => Enabled != null && Enabled.Value;

  /// <summary>The fields the game set for each player, so switching the feature off puts them back.</summary>
  private sealed class Untouched
  {
    public float SwimSpeed;
    public float DrainMinSkill;
    public float DrainMaxSkill;
  }

  /// <summary>
  /// Weak keys let a destroyed player and its remembered values be collected.
  /// </summary>
  private static readonly ConditionalWeakTable<Player, Untouched> Originals = new();
  private static readonly AccessTools.FieldRef<Player, float> RegenTimer = SafeAccess.FieldRef<Player, float>("m_staminaRegenTimer");

  /// <summary>
  /// How much the swim skill counts for, 0 at the state it starts at and 1 at the top.
  /// </summary>
  private static float Skill(Player player)
  {
    var skills = player.GetSkills();
    return skills == null ? 0f : Mathf.Clamp01(skills.GetSkillFactor(Skills.SkillType.Swim));
  }

  /// <summary>
  /// One of this feature's own numbers as the player has left it, clamped to its range. A setting that is
  /// missing reads the given fallback.
  /// </summary>
  private static float Setting(Synced<float> setting, float fallback, float low, float high)
    => setting == null ? fallback : Mathf.Clamp(setting.Value, low, high);

  /// <summary>
  /// Values are captured only on the first call per player, before any change, so repeated calls
  /// never compound the scaling.
  /// </summary>
  private static Untouched Remember(Player player) => Originals.GetValue(player, p => new Untouched
  {
    SwimSpeed    = p.m_swimSpeed,
    DrainMinSkill = p.m_swimStaminaDrainMinSkill,
    DrainMaxSkill = p.m_swimStaminaDrainMaxSkill
  });

  /// <summary>
  /// Speed and the stamina drain of swimming move towards the player's settings as the swim skill grows
  /// and change nothing at the state the skill starts at. Only the local player is changed, and the
  /// game's own values are remembered first.
  /// </summary>
  internal static void Raise(Character character)
  {
    if (!On || character == null || character != Player.m_localPlayer) return;
    if (character is not Player player) return;

    var original = Remember(player);
    var skilled = Skill(player);

    // The setting is clamped to 1 to 3 and the skill blends from 1; skill 0.5 with setting 2 gives
    // 1.5 times the remembered speed.
    player.m_swimSpeed = original.SwimSpeed * Mathf.Lerp(1f, Setting(SpeedAtMaxSkill, 1f, 1f, 3f), skilled);

    // Drain is clamped to 0.1 to 1, so it only shrinks; skill 0.5 with setting 0.4 gives 0.7.
    var drain = Mathf.Lerp(1f, Setting(StaminaAtMaxSkill, 1f, 0.1f, 1f), skilled);
    player.m_swimStaminaDrainMinSkill = original.DrainMinSkill * drain;
    player.m_swimStaminaDrainMaxSkill = original.DrainMaxSkill * drain;
  }

  /// <summary>
  /// Works on any player with remembered values, even when the feature is off, so switching off can
  /// restore them.
  /// </summary>
  internal static void Lower(Character character)
  {
    if (character is not Player player || !Originals.TryGetValue(player, out var original)) return;

    player.m_swimSpeed = original.SwimSpeed;
    player.m_swimStaminaDrainMinSkill = original.DrainMinSkill;
    player.m_swimStaminaDrainMaxSkill = original.DrainMaxSkill;
  }

  /// <summary>
  /// Treading water only earns back stamina in the game's own terms: the timer has to run down, the
  /// player must not be attacking, dodging or encumbered, and no status effect may have cut the
  /// regeneration to nothing. The amount is the game's own regeneration, scaled by the skill and setting.
  /// </summary>
  internal static void TreadWater(Player player, float dt)
  {
    if (!On || RegenTimer == null || player == null || player != Player.m_localPlayer || dt <= 0f) return;
    if (player.IsDead() || player.IsTeleporting() || !player.IsSwimming() || player.IsOnGround()) return;
    if (player.InAttack() || player.InDodge() || player.IsEncumbered()) return;
    if (RegenTimer(player) > 0f) return;

    // Missing or zero setting, or zero skill, adds nothing.
    var bonus = Mathf.Lerp(0f, Setting(RegenAtMaxSkill, 0f, 0f, 1f), Skill(player));
    if (bonus <= 0f) return;

    var max = player.GetMaxStamina();
    var current = player.GetStamina();
    if (max <= 0f || current >= max) return;

    // More is regained the emptier the bar; at half stamina the base is regen × (1 + 0.5 × time
    // multiplier).
    var regen = (player.m_staminaRegen + (1f - current / max) * player.m_staminaRegen * player.m_staminaRegenTimeMultiplier) * bonus;
    var modifier = 1f;
    var statuses = player.GetSEMan();
    // Starts at 1 so status effects scale it; a result of zero or less gives nothing.
    if (statuses != null) statuses.ModifyStaminaRegen(ref modifier);

    regen *= modifier;
    if (regen <= 0f) return;

    // Scaled by the frame time and the game's global rate, so it matches the game's regeneration
    // per second.
    player.AddStamina(regen * dt * Game.m_staminaRegenRate);
  }
}
