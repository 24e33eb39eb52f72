/*
 * Runs the Jarl legendary powers for the local player through Harmony postfixes: a per-frame
 * player tick, a damage hook for the returning throw and a hook on area effects. Summoned
 * creatures go into one shared list with an end time. They are dismissed by an unsummon RPC when
 * they time out, exceed the cap or their summoner dies. The tick and the damage hook share a
 * flight flag and counter, so each separate throw gets one number for its hits.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

[HarmonyPatch]
internal static class JarlPowersFormula
{
    /// <summary>
    /// Live summons, oldest first: Summon trims from the front and Expire walks from the back.
    /// </summary>
    private static readonly List<Pup> Hunt = new List<Pup>();
    /// <summary>
    /// Set while a throw counts as airborne, and cleared by Tick once nothing is flying.
    /// </summary>
    private static bool _out;
    /// <summary>
    /// Goes up once each time _out turns from false to true, and is passed to the horn as the id of
    /// the current throw.
    /// </summary>
    private static int _flight;

    internal const float WetDepth = 0.6f;
    internal const float MostDrop = 6f;

    /// <summary>
    /// False when any component is NaN or infinite, so a bad position or direction never reaches
    /// Instantiate or LookRotation.
    /// </summary>
    internal static bool Finite(Vector3 v)
    {
        if (float.IsNaN(v.x) || float.IsNaN(v.y) || float.IsNaN(v.z)) return false;
        if (float.IsInfinity(v.x) || float.IsInfinity(v.y) || float.IsInfinity(v.z)) return false;
        return true;
    }

    /// <summary>
    /// Spawns the prefab at the given point, facing the flattened direction, and tracks it for life
    /// seconds. A clone without a Character is destroyed and the call returns false. The clone is
    /// made non-persistent, so it is not saved with the world.
    /// </summary>
    internal static bool Summon(GameObject prefab, Player player, Vector3 at, Vector3 facing, float life, int most)
    {
        if (prefab == null || player == null) return false;
        if (!Finite(at) || !Finite(facing)) return false;
        GameObject go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.LookRotation(JarlPowers.Flat(facing, player.transform.forward)));
        if (go == null) return false;
        Character body = go.GetComponent<Character>();
        if (body == null)
        {
            UnityEngine.Object.Destroy(go);
            return false;
        }
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.IsValid()) view.GetZDO().Persistent = false;
        Tameable tame = go.GetComponent<Tameable>();
        if (tame != null) tame.Command(player, false);
        Hunt.Add(new Pup { Body = body, Until = Time.time + life });
        // Dead entries are pruned first so they don't count toward the cap. For example, most 0
        // keeps only the newest, and most 3 with four live dismisses Hunt[0].
        Prune();
        while (Hunt.Count > Mathf.Max(1, most))
        {
            Dismiss(Hunt[0].Body);
            Hunt.RemoveAt(0);
        }
        return true;
    }

    private static void Prune()
    {
        for (int i = Hunt.Count - 1; i >= 0; i--)
        {
            Character body = Hunt[i].Body;
            if (body == null || body.IsDead()) Hunt.RemoveAt(i);
        }
    }

    /// <summary>
    /// Asks every peer to run the unsummon RPC on a living body. The caller removes the list entry
    /// itself.
    /// </summary>
    private static void Dismiss(Character body)
    {
        if (body == null || body.IsDead()) return;
        ZNetView view = body.GetComponent<ZNetView>();
        if (view != null && view.IsValid()) view.InvokeRPC(ZNetView.Everybody, "RPC_UnSummon", Array.Empty<object>());
    }

    /// <summary>
    /// Walks backwards so RemoveAt keeps the unvisited indexes valid. With all set, every live
    /// summon is dismissed. Otherwise only those past Until are dismissed.
    /// </summary>
    private static void Expire(bool all)
    {
        if (Hunt.Count == 0) return;
        for (int i = Hunt.Count - 1; i >= 0; i--)
        {
            Pup pup = Hunt[i];
            if (pup.Body == null || pup.Body.IsDead()) Hunt.RemoveAt(i);
            else if (all || Time.time > pup.Until)
            {
                Dismiss(pup.Body);
                Hunt.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// A null or empty effect name does nothing.
    /// </summary>
    internal static void Show(string look, Vector3 at, float scale)
    {
        if (string.IsNullOrEmpty(look)) return;
        LegendFx.Show(look, at, Quaternion.identity, scale, 0f, FxNear.Push);
    }

    /// <summary>
    /// A null legend or one with no casts never matches.
    /// </summary>
    private static bool Chains(Legend legend, string prefab)
    {
        if (legend == null || legend.Casts.Count == 0) return false;
        foreach (LegendCast rite in legend.Casts)
            if (rite.Prefab == prefab) return true;
        return false;
    }

    [HarmonyPatch(typeof(Player), "Update"), HarmonyPostfix]
    private static void Tick(Player __instance)
    {
        if (__instance == null || __instance != Player.m_localPlayer) return;
        try
        {
            bool flying = ReturningThrow.Flying(__instance) != null;
            if (flying && !_out)
            {
                _out = true;
                _flight++;
            }
            else if (!flying) _out = false;
            if (__instance.IsDead())
            {
                Expire(true);
                return;
            }
            Expire(false);
            if (__instance.InIntro()) return;
            ItemDrop.ItemData weapon = __instance.GetCurrentWeapon();
            Legend curse = weapon == null ? null : SupporterLegendaries.Of(weapon);
            if (curse != null && curse.Classes.Count > 0)
            {
                LegendLibrary.StateOf<WildHunt>(curse, "wild_hunt")?.Tick(__instance, weapon, curse);
                LegendLibrary.StateOf<RavenScatter>(curse, "raven_scatter")?.Tick(__instance, weapon, curse);
            }
            ItemDrop.ItemData shield = LegendCasts.Shield(__instance);
            Legend guard = shield == null ? null : SupporterLegendaries.Of(shield);
            if (guard != null && guard != curse && guard.Classes.Count > 0)
                LegendLibrary.StateOf<WildHunt>(guard, "wild_hunt")?.Tick(__instance, shield, guard);
        }
        catch (Exception ex) { Plugin.Detail("Supporter legendaries: a Jarl weapon could not keep up (" + ex.Message + ")."); }
    }

    [HarmonyPatch(typeof(Character), "Damage"), HarmonyPostfix]
    private static void Bitten(Character __instance, HitData hit)
    {
        // Only hits the local player makes on a non-player while the throw is striking reach the
        // horn.
        if (!ReturningThrow.Striking || __instance == null || hit == null || __instance.IsPlayer()) return;
        Player player = Player.m_localPlayer;
        if (player == null || !GameAccess.ByLocal(hit, player)) return;
        Legend curse = LegendThrow.Holding(player);
        HallHorn horn = LegendLibrary.StateOf<HallHorn>(curse, "hall_horn");
        if (horn == null) return;
        try
        {
            // If Tick has not yet seen the throw airborne, the counter advances here so the hit
            // still gets a fresh id.
            if (!_out)
            {
                _out = true;
                _flight++;
            }
            // Uses the thrown item if one is flying, else the item in hand.
            ItemDrop.ItemData weapon = ReturningThrow.Flying(player) ?? player.GetCurrentWeapon();
            horn.Bit(player, weapon, curse, __instance, _flight);
        }
        catch (Exception ex) { Plugin.Detail("Supporter legendaries: " + curse.Prefab + " could not sound the horn (" + ex.Message + ")."); }
    }

    [HarmonyPatch(typeof(Aoe), "Setup"), HarmonyPostfix]
    private static void Thunder(Aoe __instance, Character owner, HitData hitData)
    {
        if (__instance == null || hitData == null || owner == null) return;
        if (owner != Player.m_localPlayer) return;
        ItemDrop.ItemData weapon = ((Player)owner).GetCurrentWeapon();
        Legend curse = weapon == null ? null : SupporterLegendaries.Of(weapon);
        if (!Chains(curse, Utils.GetPrefabName(__instance.gameObject))) return;
        __instance.m_damage = hitData.m_damage;
        __instance.m_attackForce = hitData.m_pushForce;
        __instance.m_hitOwner = false;
        __instance.m_hitFriendly = false;
    }

    /// <summary>
    /// One tracked summon: its body and the Time.time after which Expire dismisses it.
    /// </summary>
    private sealed class Pup
    {
        internal Character Body;
        internal float Until;
    }
}
