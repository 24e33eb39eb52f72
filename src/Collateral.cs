using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// When a troll or a boss strikes, the blow also hits the player-built
/// pieces and standing trees within a radius in front of it. Anything
/// inside an active ward is left alone.
/// </summary>
[HarmonyPatch]
internal static class Collateral
{
    internal static Synced<bool> Enabled;
    internal static Synced<float> Share;

    private const float TrollRadius = 3;
    private const float BossRadius = 5;
    private const float Fallback = 60;

    private static int _mask;

    /// <summary>
    /// The layers scanned around the blow: terrain, the solid builds, the
    /// small builds and the build pieces.
    /// </summary>
    private static int Mask
    {
        get
        {
            // Zero means not yet looked up, so the mask is built on first use and kept; a layer
            // name that does not exist adds no bit.
            if (_mask == 0)
            {
                _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
            }
            return _mask;
        }
    }
    private static bool _failed;

    /// <summary>
    /// Off until the synced setting has been created.
    /// </summary>
    internal static bool On => Enabled != null && Enabled.Value;
    /// <summary>
    /// The share defaults to one half before the setting exists and is held between 0.1 and 2, so a
    /// blow can deal between a tenth and twice the weapon's damage.
    /// </summary>
    private static float Part => Share == null ? 0.5f : Mathf.Clamp(Share.Value, 0.1f, 2f);

    private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackOwner =
        SafeAccess.FieldRef<Attack, Humanoid>("m_character");
    private static readonly AccessTools.FieldRef<List<PrivateArea>> AllWards =
        SafeAccess.StaticFieldRef<List<PrivateArea>>(typeof(PrivateArea), "m_allAreas");
    /// <summary>
    /// Shared scratch buffer so scans do not allocate; at most 128 colliders are seen per blow, and
    /// any beyond that are skipped.
    /// </summary>
    private static readonly Collider[] Near = new Collider[128];
    private static readonly HashSet<int> Struck = new HashSet<int>();

    /// <summary>
    /// Whether a character's blows spill over: any untamed boss, or any
    /// untamed creature whose prefab name starts with Troll. Players never do.
    /// </summary>
    internal static bool Smasher(Character character, out float radius)
    {
        radius = 0;
        // Tamed creatures are checked before bosses, so a tamed boss never smashes either.
        if (character == null || character.IsPlayer() || character.IsTamed())
        {
            return false;
        }

        if (character.IsBoss())
        {
            radius = BossRadius;
            return true;
        }

        // Checked by prefab name, so every variant whose name begins with Troll counts, in any
        // letter case.
        if (Utils.GetPrefabName(character.gameObject).StartsWith("Troll", StringComparison.OrdinalIgnoreCase))
        {
            radius = TrollRadius;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Runs when an attack triggers. A smasher's horizontal, vertical or
    /// area blow also hits what stands around it.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
    private static void Smash(Attack __instance)
    {
        if (!On || __instance == null || AttackOwner == null) { return; }
        // Other attack types, such as projectiles, never spill over.
        if (__instance.m_attackType != Attack.AttackType.Horizontal
            && __instance.m_attackType != Attack.AttackType.Vertical
            && __instance.m_attackType != Attack.AttackType.Area) { return; }

        var attacker = AttackOwner(__instance);
        if (attacker == null || attacker.IsDead() || !Smasher(attacker, out var radius))
        {
            return;
        }

        // Only on the machine that owns the attacker, so the blow is not
        // repeated by every client.
        var view = attacker.GetComponent<ZNetView>();
        if (view == null || !view.IsValid() || !view.IsOwner()) { return; }

        // A failure here is swallowed so the original attack still goes through.
        try
        {
            Strike(attacker, __instance, radius);
        }
        catch (Exception error)
        {
            // Only the first failure is logged, so a repeating error does not flood the log.
            if (!_failed)
            {
                _failed = true;
                Plugin.Log.LogWarning("Collateral damage tripped up, so the blow only hits what it "
                    + "touched. This is only logged once. " + error);
            }
        }
    }

    /// <summary>
    /// Finds the pieces and trees within the radius of a point in front of
    /// the attacker and hits each one once. The damage is the configured
    /// share of the weapon's total damage.
    /// </summary>
    private static void Strike(Humanoid attacker, Attack attack, float radius)
    {
        var body = attacker.transform;
        // The reach is held between 1 and 6 and then scaled down: a range of 4 gives 2.8, so the
        // sphere sits 2.8 metres ahead and half a metre up.
        var reach = Mathf.Clamp(attack.m_attackRange, 1, 6) * 0.7f;
        var centre = body.position + body.forward * reach + Vector3.up * 0.5f;

        var weapon = attacker.GetCurrentWeapon();
        // With no weapon data, or a weapon dealing nothing, the fallback of 60 is used; at the
        // default share of one half that hits for 30.
        var hit = weapon?.m_shared != null ? weapon.GetDamage().GetTotalDamage() : Fallback;
        if (hit <= 0)
        {
            hit = Fallback;
        }

        var amount = hit * Part;

        int found = Physics.OverlapSphereNonAlloc(centre, radius, Near, Mask,
            QueryTriggerInteraction.Ignore);
        // Cleared on every blow, because the set is shared across calls.
        Struck.Clear();

        int loose = 0;
        int felled = 0;

        for (int i = 0; i < found; i++)
        {
            var collider = Near[i];
            if (collider == null)
            {
                continue;
            }

            var piece = collider.GetComponentInParent<WearNTear>();
            if (piece != null)
            {
                // Several colliders can belong to one piece, so the same
                // piece is hit only once.
                if (!Struck.Add(piece.GetInstanceID()))
                {
                    continue;
                }

                if (Hit(piece, attacker, centre, amount))
                {
                    loose++;
                }
            }
            else
            {
                var tree = collider.GetComponentInParent<TreeBase>();
                // Only colliders without a piece above them are tried as trees, and each tree is
                // hit once.
                if (tree != null && Struck.Add(tree.GetInstanceID()) && Fell(tree, attacker, centre, amount))
                {
                    felled++;
                }
            }
        }

        if (loose > 0 || felled > 0)
        {
            Plugin.Detail("Collateral damage: " + attacker.m_name + " hit " + loose + " building piece(s) and " + felled
                + " tree(s) around its blow for " + Mathf.RoundToInt(amount) + " each.");
        }
    }

    /// <summary>
    /// Hits a player-built piece outside any ward with blunt and chop
    /// damage.
    /// </summary>
    private static bool Hit(WearNTear wear, Character attacker, Vector3 centre, float amount)
    {
        var piece = wear.GetComponent<Piece>();
        // Pieces not placed by a player, such as world structures, are never hit.
        if (piece == null || !piece.IsPlacedByPlayer() || InWard(wear.transform.position))
        {
            return false;
        }

        var view = wear.GetComponent<ZNetView>();
        // Objects not yet or no longer on the network are skipped.
        if (view == null || !view.IsValid())
        {
            return false;
        }

        var blow = new HitData();
        // Split 60/40 between blunt and chop: a 30 point blow gives 18 blunt and 12 chop.
        blow.m_damage.m_blunt = amount * 0.6f;
        blow.m_damage.m_chop = amount * 0.4f;
        // Tier 2 is the level the hit is treated as having.
        blow.m_toolTier = 2;
        blow.m_point = wear.transform.position;
        blow.m_dir = (wear.transform.position - centre).normalized;
        blow.m_hitType = HitData.HitType.EnemyHit;
        blow.SetAttacker(attacker);

        wear.Damage(blow);
        return true;
    }

    /// <summary>
    /// Hits a standing tree outside any ward with chop damage, at a tool
    /// tier high enough to hurt it.
    /// </summary>
    private static bool Fell(TreeBase tree, Character attacker, Vector3 centre, float amount)
    {
        if (InWard(tree.transform.position))
        {
            return false;
        }

        var view = tree.GetComponent<ZNetView>();
        if (view == null || !view.IsValid())
        {
            return false;
        }

        var blow = new HitData();
        blow.m_damage.m_chop = amount;
        // Never lower than the tree's own minimum tier, so a blow always counts on any tree.
        blow.m_toolTier = (short)Mathf.Max(tree.m_minToolTier, 2);
        blow.m_point = tree.transform.position + Vector3.up;
        blow.m_dir = (tree.transform.position - centre).normalized;
        blow.m_hitType = HitData.HitType.EnemyHit;
        blow.SetAttacker(attacker);

        tree.Damage(blow);
        return true;
    }

    /// <summary>
    /// Any ward that is switched on covering the spot.
    /// </summary>
    private static bool InWard(Vector3 at)
    {
        // An empty or unreadable ward list counts as no ward.
        var all = AllWards != null ? AllWards() : null;
        if (all == null)
        {
            return false;
        }

        foreach (var ward in all)
        {
            // Distance is measured on the ground plane only, so height does not matter; a point
            // exactly on the edge is outside.
            if (ward == null || Utils.DistanceXZ(ward.transform.position, at) >= ward.m_radius) { continue; }
            var view = ward.GetComponent<ZNetView>();
            var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            // A ward counts only when its synced state reads enabled; a ward with no state counts
            // as off.
            if (zdo != null && zdo.GetBool(ZDOVars.s_enabled, false)) { return true; }
        }

        return false;
    }
}
