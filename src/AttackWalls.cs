using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
  // Creature attacks stop at pieces between the attacker and the target. Melee swings collect
  // their hits in AddHitPoint; area attacks collect theirs in the game's checkHits.
  [HarmonyPatch]
  internal static class AttackWalls
  {
    internal static Synced<bool> Enabled;
    internal static int Checked, Dropped;
    // The outcome for each target within the current attack, so every target is tested once.
    private static readonly Dictionary<Character, bool> Seen = new Dictionary<Character, bool>();
    private static readonly AccessTools.FieldRef<Attack, Humanoid> Attacker =
      SafeAccess.FieldRef<Attack, Humanoid>("m_character");
    private static readonly FieldInfo HitsField = AccessTools.Field(typeof(Attack), "s_hits");
    private static Collider[] _hits;
    private static int _pieceMask, _characterMask;
    private static int _told;
    internal static string LastBlock = "";

    internal static bool On => Enabled != null && Enabled.Value;

    private static Humanoid Creature(Attack attack)
    {
      if (!On || attack == null || Attacker == null) return null;
      Humanoid attacker = Attacker(attack);
      // Player attacks are never filtered; only non-player attackers are tested.
      return attacker == null || attacker.IsPlayer() ? null : attacker;
    }

    // True when a piece lies on the line between the attacker and the target.
    private static bool Blocked(Character by, Character target)
    {
      // No target, or an attacker hitting itself, is never treated as blocked.
      if (target == null || target == by) return false;
      // A target already tested in this attack returns its stored outcome without being counted in
      // Checked again.
      if (Seen.TryGetValue(target, out bool counted)) return counted;
      if (_pieceMask == 0) _pieceMask = LayerMask.GetMask("piece");
      Checked++;
      bool blocked = false;
      if (Physics.Linecast(by.GetCenterPoint(), target.GetCenterPoint(), out RaycastHit hit, _pieceMask,
            QueryTriggerInteraction.Ignore) && hit.collider != null)
      {
        Piece piece = hit.collider.GetComponentInParent<Piece>();
        if (piece != null)
        {
          blocked = true;
          Dropped++;
          LastBlock = Utils.GetPrefabName(piece.gameObject);
          // Only the first three blocks are logged, so the log does not fill up during a long
          // siege.
          if (_told < 3)
          {
            _told++;
            Plugin.Log.LogInfo($"Attacks stop at walls: {Utils.GetPrefabName(by.gameObject)} " +
              $"could not reach {Utils.GetPrefabName(target.gameObject)} through {LastBlock}.");
          }
        }
      }
      Seen[target] = blocked;
      return blocked;
    }

    [HarmonyPrefix, HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
    private static void MeleeStarts() => Seen.Clear();

    [HarmonyPrefix, HarmonyPatch(typeof(Attack), "DoAreaAttack")]
    private static void AreaStarts() => Seen.Clear();

    // Only attacks that hit through walls are tested; a hit on a shielded target is skipped.
    [HarmonyPrefix, HarmonyPatch(typeof(Attack), "AddHitPoint")]
    private static bool MeleeHit(Attack __instance, GameObject go)
    {
      // Returning true lets the game add the hit point as usual.
      if (go == null || !__instance.m_hitThroughWalls) return true;
      Humanoid attacker = Creature(__instance);
      if (attacker == null) return true;
      return !Blocked(attacker, go.GetComponent<Character>());
    }

    // checkHits reads the game's shared hit buffer; the hit count it receives is filtered first.
    [HarmonyPatch]
    private static class AreaHits
    {
      private static MethodBase Target()
      {
        return AccessTools.GetDeclaredMethods(typeof(Attack))
          .FirstOrDefault(m => m.Name.StartsWith("<DoAreaAttack>g__checkHits", StringComparison.Ordinal) &&
                               m.GetParameters().Length > 0 &&
                               m.GetParameters()[0].ParameterType == typeof(int));
      }

      private static bool Prepare()
      {
        // With no matching method the patch class is skipped, and melee filtering still works.
        if (Target() != null) return true;
        Plugin.Log.LogWarning("Attacks stop at walls could not find the game's area attack check, so " +
          "slams and other area attacks still reach through walls. Swings still stop.");
        return false;
      }

      private static MethodBase TargetMethod() => Target();

      private static void Prefix(Attack __instance, ref int __0) => AttackWalls.AreaFilter(__instance, ref __0);
    }

    // Compresses the hit buffer in place and lowers the count to the hits kept.
    private static void AreaFilter(Attack attack, ref int count)
    {
      Humanoid attacker = Creature(attack);
      if (attacker == null || count <= 0) return;
      if (_hits == null)
      {
        // The buffer and the mask are looked up once on first use; if the field is absent, area
        // attacks go unfiltered.
        _hits = HitsField?.GetValue(null) as Collider[];
        _characterMask = LayerMask.GetMask("character", "character_net", "character_ghost", "hitbox",
          "character_noenv");
        if (_hits == null) return;
      }
      // The count can exceed the shared buffer's length, so the scan stops at whichever is smaller
      // to stay in bounds.
      int kept = 0, scan = Mathf.Min(count, _hits.Length);
      for (int i = 0; i < scan; i++)
      {
        Collider collider = _hits[i];
        // Colliders that are not on character layers are kept untouched, so area hits on pieces,
        // terrain and other objects still land.
        if (collider == null || (1 << collider.gameObject.layer & _characterMask) == 0)
        {
          // Kept colliders are moved down over dropped ones; since kept never passes i, no unread
          // entry is overwritten.
          _hits[kept++] = collider;
          continue;
        }
        Character target = collider.GetComponentInParent<Character>();
        if (!Blocked(attacker, target)) _hits[kept++] = collider;
      }
      // checkHits then reads only the first kept entries; for example 5 hits with 2 blocked leaves
      // 3.
      count = kept;
    }
  }
}
