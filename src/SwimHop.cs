using System;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// The jump key is ignored while you are swimming, so a dock or a hull could only be reached by swimming
/// to it and climbing what is wet. This turns the key into a short leap onto the nearest ledge within your
/// reach, provided there is headroom to land in. It reads the player's own jump input and levels on the
/// player's own swim skill.
/// </summary>
[HarmonyPatch]
internal static class SwimHop
{
  /// <summary>
  /// Null until the setting is bound; On then reads as off, and a leap already under way still
  /// finishes.
  /// </summary>
  internal static Synced<bool> Enabled;

  /// <summary>
  /// Swim skill factor 0 to 1 lerps reach from 1.6 to 2.4 and stamina cost from 8 to 4; at factor
  /// 0.5 that is reach 2.0 and cost 6.
  /// </summary>
  private const float ReachAtZero = 1.6f;
  private const float ReachAtMax  = 2.4f;
  private const float CostAtZero  = 8f;
  private const float CostAtMax   = 4f;
  /// <summary>
  /// Seconds from leaving the water to landing. FindLedge also adds it to the height its rays start
  /// from.
  /// </summary>
  private const float Duration    = 0.4f;

  /// <summary>
  /// Distances ahead, nearest first, so the closest usable ledge always wins.
  /// </summary>
  private static readonly float[] Probes = new[] { 0.55f, 0.8f, 1.05f, 1.3f };
  private static readonly AccessTools.FieldRef<Character, Rigidbody>  Body  = SafeAccess.FieldRef<Character, Rigidbody>("m_body");
  private static readonly AccessTools.FieldRef<Character, CapsuleCollider> Capsule =
    SafeAccess.FieldRef<Character, CapsuleCollider>("m_collider");
  private static readonly AccessTools.FieldRef<Character, float> LastGroundTouch =
    SafeAccess.FieldRef<Character, float>("m_lastGroundTouch");

  private static int     _mask;
  private static bool    _hopping;
  private static float   _started;
  private static Vector3 _from;
  private static Vector3 _to;
  private static Vector3 _forward;
  private static bool    _failed;

  internal static bool On => Enabled != null && Enabled.Value;

  /// <summary>
  /// Computed lazily and cached; zero means not yet computed.
  /// </summary>
  private static int Mask => _mask == 0
    ? _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle")
    : _mask;

  private static readonly int TickTiming = Timing.Part("Hop out of water after Player.Update");

  [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.Update))]
  private static void Listen(Player __instance)
  {
    // A leap under way keeps this running even after the feature is switched off.
    if (__instance != Player.m_localPlayer || (!On && !_hopping)) return;

    var measured = Timing.Begin();
    try
    {
      if (!_hopping && On && (Keys.ButtonDown("Jump") || Keys.ButtonDown("JoyJump")))
        TryHop(__instance);
    }
    catch (Exception error)
    {
      // A failure cancels any leap, so Carry stops moving the body.
      _hopping = false;
      if (!_failed)
      {
        _failed = true;
        Plugin.Log.LogWarning("Hop out of water tripped up, so you swim as normal. This is only logged once. " + error);
      }
    }
    finally { Timing.Add(TickTiming, measured); }
  }

  private static void TryHop(Player player)
  {
    if (Body == null || Capsule == null || player.IsDead() || player.IsTeleporting() || player.IsAttached() ||
        player.InAttack() || player.InDodge() || player.IsEncumbered() || player.IsKnockedBack()) return;
    if (!player.IsSwimming() || player.IsOnGround() || Ui.Busy() || KeyActions.Typing()) return;

    var water = player.GetLiquidLevel();
    var position = player.transform.position;
    // More than 0.6 below the usual swim depth the player is diving, and no leap starts.
    if (position.y < water - player.m_swimDepth - 0.6f) return;

    var forward = player.GetLookDir();
    forward.y = 0f;
    // Looking nearly straight up or down leaves almost no flat direction, so the body's facing is
    // used instead.
    if (forward.sqrMagnitude < 0.01f) { forward = player.transform.forward; forward.y = 0f; }
    forward.Normalize();

    var collider = Capsule(player);
    // Fallback sizes used when the collider cannot be read.
    var radius = collider != null ? collider.radius : 0.4f;
    var height = collider != null ? collider.height  : 1.85f;

    var skilled = Mathf.Clamp01(player.GetSkills()?.GetSkillFactor(Skills.SkillType.Swim) ?? 0f);
    var reach   = Mathf.Lerp(ReachAtZero, ReachAtMax, skilled);
    // Nothing is spent when no ledge is found, so a jump press away from land is free.
    if (!FindLedge(position, forward, water, reach, radius, height, out var top, out var distance)) return;

    var cost = Mathf.Lerp(CostAtZero, CostAtMax, skilled);
    if (!player.HaveStamina(cost))
    {
      if (Hud.instance != null) Hud.instance.StaminaBarEmptyFlash();
      return;
    }
    // Stamina and skill are taken when the leap starts, not when it lands.
    player.UseStamina(cost);
    player.RaiseSkill(Skills.SkillType.Swim, 0.5f);

    _from    = position;
    // The landing point is pushed past the edge by a quarter of the probe distance, at most 0.25,
    // and lifted 0.05 to clear the surface; a probe 0.8 ahead gives 0.2.
    _to      = top + forward * Mathf.Min(0.25f, distance * 0.25f) + Vector3.up * 0.05f;
    _forward = forward;
    _started = Time.time;
    _hopping = true;

    if (player.m_jumpEffects != null)
      player.m_jumpEffects.Create(position, player.transform.rotation, player.transform, 1f);
  }

  /// <summary>
  /// Probes downward at growing distances ahead. The first surface that rises far enough above the water,
  /// stays within reach, is flat enough and leaves room to stand ends the search.
  /// </summary>
  private static bool FindLedge(Vector3 position, Vector3 forward, float water, float reach,
                                float radius, float height, out Vector3 top, out float distance)
  {
    top = Vector3.zero;
    distance = 0f;

    // Rays start above the highest ledge in reach, so a reachable top is never missed by starting
    // inside it.
    var start = water + reach + Duration;
    foreach (var offset in Probes)
    {
      var origin = new Vector3(position.x, start, position.z) + forward * offset;
      // Ray length reach + 1 reaches down to 1 above the water once the Duration is taken off the
      // start; lower hits are then rejected by the rise check.
      if (!Physics.Raycast(origin, Vector3.down, out var hit, reach + 1f, Mask, QueryTriggerInteraction.Ignore))
        continue;

      var rise = hit.point.y - water;
      // Rejects tops under 0.2 above the water, tops higher than reach, and slopes steeper than
      // roughly 53 degrees.
      if (rise < 0.2f || rise > reach || hit.normal.y < 0.6f) continue;

      // There must be room above the landing and at the ledge in front, so it ends on top of the dock
      // rather than behind a wall or under an awning.
      var bottom = hit.point + Vector3.up * (radius + 0.08f);
      // The apex is kept above the bottom sphere even for a short capsule.
      var apex   = hit.point + Vector3.up * Mathf.Max(radius + 0.1f, height - radius);
      if (Physics.CheckCapsule(bottom, apex, radius * 0.85f, Mask, QueryTriggerInteraction.Ignore)) continue;

      var ahead = new Vector3(position.x, hit.point.y + 0.35f, position.z);
      // A wall between the player and the probe point at knee height rules this ledge out.
      if (Physics.Raycast(ahead, forward, offset, Mask, QueryTriggerInteraction.Ignore)) continue;

      // Head height, capped at 1.2 above the ledge, checks for a low roof in the way.
      var overhead = new Vector3(position.x, hit.point.y + Mathf.Min(1.2f, height - 0.3f), position.z);
      if (Physics.Raycast(overhead, forward, offset, Mask, QueryTriggerInteraction.Ignore)) continue;

      // Checks the straight rise above the player, up to 0.35 over the ledge, so a hull or pier
      // overhead blocks the leap.
      if (Physics.Raycast(new Vector3(position.x, position.y + 0.5f, position.z), Vector3.up,
                          hit.point.y + 0.35f - position.y, Mask, QueryTriggerInteraction.Ignore)) continue;

      top = hit.point;
      distance = offset;
      return true;
    }
    return false;
  }

  /// <summary>
  /// The rigidbody drives the character, and <see cref="Character.CustomFixedUpdate"/> writes it back
  /// every physics step, so the leap is set on the body after each step over the Duration that follows
  /// rather than once. The progress is clamped, so it cannot run past Duration however wide the step.
  /// </summary>
  [HarmonyPostfix, HarmonyPatch(typeof(Character), nameof(Character.CustomFixedUpdate))]
  private static void Carry(Character __instance)
  {
    // Only the local player leaps, and at most one leap at a time because the state is static.
    if (!_hopping || __instance != Player.m_localPlayer) return;

    var body = Body != null ? Body(__instance) : null;
    // Death, teleport or sitting down cancels the leap where the player is.
    if (body == null || __instance.IsDead() || __instance.IsTeleporting() || __instance.IsAttached())
    { _hopping = false; return; }

    // Wall-clock time, so a long step jumps to later in the arc instead of slowing it.
    var t = Mathf.Clamp01((Time.time - _started) / Duration);

    // Most of the rise happens early, so it arrives while the player is still coming out of the water.
    var apex = new Vector3(_from.x, _to.y + 0.3f, _from.z);
    // The first 55% of the time rises to 0.3 over the landing; the rest moves forward and sinks
    // from 0.25 above the landing to it.
    var arc = t < 0.55f
      ? Vector3.Lerp(_from, apex, Mathf.SmoothStep(0f, 1f, t / 0.55f))
      : Vector3.Lerp(apex, _to + Vector3.up * 0.25f * (1f - Mathf.SmoothStep(0f, 1f, (t - 0.55f) / 0.45f)),
                     Mathf.SmoothStep(0f, 1f, (t - 0.55f) / 0.45f));

    body.position = arc;
    // Zeroed so the game's own physics adds no motion during the arc.
    body.linearVelocity = Vector3.zero;

    if (t >= 1f)
    {
      _hopping = false;

      // A little forward speed carries the player onto the ledge, and the last ground touch is reset.
      body.linearVelocity = _forward * 1.5f;
      // Zero here makes the landing count as not having just touched ground.
      if (LastGroundTouch != null) LastGroundTouch(__instance) = 0f;
    }
  }
}
