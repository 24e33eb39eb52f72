using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

[HarmonyPatch]
internal static class JarlPowersFormula
{
    /// <summary>A spawned Hunt pup and when its hunt is over.</summary>
    private sealed class Pup
    {
        internal Character Body = null!;
        internal float Until;
    }

    /// <summary>The summoned hunt, oldest first.</summary>
    private static readonly List<Pup> Hunt = new List<Pup>();

    /// <summary>True while the thrown weapon is still out (edges a new throw).</summary>
    private static bool _out;

    /// <summary>Which throw a bite belongs to.</summary>
    private static int _flight;

    /// <summary>Standing water this deep lets the horn sound.</summary>
    internal const float WetDepth = 0.6f;

    /// <summary>The most a send may fall to reach ground outright.</summary>
    internal const float MostDrop = 6f;

    /// <summary>True while none of the floats in <paramref name="v"/> is NaN or infinite.</summary>
    internal static bool Finite(Vector3 v)
    {
        return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z)
            && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
    }

    /// <summary>
    ///   Instantiates the prefab as a tame pup for this player and dismisses the oldest
    ///   pups while more than the allowed number remain.
    /// </summary>
    internal static bool Summon(GameObject prefab, Player player, Vector3 at, Vector3 facing, float life, int most)
    {
        // A NaN or infinite position or facing is rejected before Instantiate and LookRotation can
        // use it.
        if (prefab == null || player == null || !Finite(at) || !Finite(facing))
        {
            return false;
        }

        GameObject spawn = UnityEngine.Object.Instantiate(
            prefab, at, Quaternion.LookRotation(JarlPowers.Flat(facing, player.transform.forward)));
        if (spawn == null)
        {
            return false;
        }
        // A spawn without a Character cannot be tracked or dismissed, so it is destroyed at once
        // and nothing is added to Hunt.
        if (!(spawn.GetComponent<Character>() is { } body))
        {
            UnityEngine.Object.Destroy(spawn);
            return false;
        }
        if (spawn.GetComponent<ZNetView>() is { } view && view.IsValid())
        {
            // Marking the ZDO non-persistent keeps summoned pups out of the saved world.
            view.GetZDO().Persistent = false;
        }
        if (spawn.GetComponent<Tameable>() is { } tame)
        {
            tame.Command(player, false);
        }

        // The new pup goes last, so Hunt stays oldest first and the trimming loop below always
        // dismisses the longest-standing pup.
        Hunt.Add(new Pup { Body = body, Until = Time.time + life });
        // Pruning first clears dead or destroyed pups, so they do not count toward the limit and a
        // living pup is not dismissed in their place.
        Prune();
        // Mathf.Max(1, most) means a zero or negative limit still keeps the pup just summoned. For
        // example, with most = 3 and four living pups, only Hunt[0] is dismissed.
        while (Hunt.Count > Mathf.Max(1, most))
        {
            Dismiss(Hunt[0].Body);
            Hunt.RemoveAt(0);
        }

        return true;
    }

    /// <summary>Drops pups that have been destroyed out from under the list.</summary>
    private static void Prune()
    {
        for (int i = Hunt.Count - 1; i >= 0; i--)
        {
            Character body = Hunt[i].Body;
            if (body == null || body.IsDead())
            {
                Hunt.RemoveAt(i);
            }
        }
    }

    /// <summary>
    ///   Takes a living pup from the world through the unsummon network call.
    /// </summary>
    private static void Dismiss(Character body)
    {
        if (body == null || body.IsDead())
        {
            return;
        }
        if (body.GetComponent<ZNetView>() is { } view && view.IsValid())
        {
            // The RPC goes to every peer, so the pup leaves on all clients and not only this one.
            view.InvokeRPC(ZNetView.Everybody, "RPC_UnSummon");
        }
    }

    /// <summary>Takes all of this thrower's pups (or only the timed out ones) off the world.</summary>
    private static void Expire(bool all)
    {
        if (Hunt.Count == 0)
        {
            return;
        }
        // The loop walks backwards so RemoveAt does not shift an entry that has not been checked
        // yet.
        for (int i = Hunt.Count - 1; i >= 0; i--)
        {
            Pup pup = Hunt[i];
            if (pup.Body == null || pup.Body.IsDead())
            {
                Hunt.RemoveAt(i);
            }
            else if (all || Time.time > pup.Until)
            {
                Dismiss(pup.Body);
                Hunt.RemoveAt(i);
            }
        }
    }

    /// <summary>One burst of the named look at the given spot.</summary>
    internal static void Show(string look, Vector3 at, float scale)
    {
        if (string.IsNullOrEmpty(look))
        {
            return;
        }
        // An empty look name shows nothing and returns early.
        LegendFx.Show(look, at, Quaternion.identity, scale, 0f, FxNear.Push);
    }

    /// <summary>True while the weapon's own burst lists <paramref name="prefab"/>.</summary>
    private static bool Chains(Legend? legend, string prefab)
    {
        if (legend == null || legend.Casts.Count == 0)
        {
            return false;
        }
        foreach (LegendCast cast in legend.Casts)
        {
            if (cast.Prefab == prefab)
            {
                return true;
            }
        }
        return false;
    }

    // Holding a legendary weapon ticks its hunt and ravens; a legendary shield ticks its hunt.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    private static void Tick(Player __instance)
    {
        // Hunt, _out and _flight belong to the local player alone, so other players' updates must
        // not touch them.
        if (__instance == null || __instance != Player.m_localPlayer)
        {
            return;
        }
        try
        {
            // _flight only goes up on the step where a throw first appears, so every bite from one
            // throw shares the same number.
            bool flying = ReturningThrow.Flying(__instance) != null;
            if (flying && !_out)
            {
                _out = true;
                _flight++;
            }
            else if (!flying)
            {
                _out = false;
            }

            // On death every pup is sent away, even during the intro. While alive, only the pups
            // past their time leave.
            if (__instance.IsDead())
            {
                Expire(all: true);
                return;
            }
            Expire(all: false);
            if (__instance.InIntro())
            {
                return;
            }

            ItemDrop.ItemData? weapon = __instance.GetCurrentWeapon();
            Legend? legend = weapon == null ? null : SupporterLegendaries.Of(weapon);
            if (legend != null && legend.Classes.Count > 0)
            {
                LegendLibrary.StateOf<WildHunt>(legend, "wild_hunt")?.Tick(__instance, weapon!, legend);
                LegendLibrary.StateOf<RavenScatter>(legend, "raven_scatter")?.Tick(__instance, weapon!, legend);
            }

            ItemDrop.ItemData? shield = LegendCasts.Shield(__instance);
            Legend? guard = shield == null ? null : SupporterLegendaries.Of(shield);
            // When the shield and the weapon resolve to the same legend, this check stops its hunt
            // from ticking twice in one frame.
            if (guard != null && !ReferenceEquals(guard, legend) && guard.Classes.Count > 0)
            {
                LegendLibrary.StateOf<WildHunt>(guard, "wild_hunt")?.Tick(__instance, shield!, guard);
            }
        }
        catch (Exception ex)
        {
            Plugin.Detail(
                "Supporter legendaries: a Jarl weapon could not keep up (" + ex.Message + ").");
        }
    }

    // The horn: a hit from the local player's thrown weapon lets the held legend's horn answer,
    // counted against the throw the hit belongs to.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    private static void Bitten(Character __instance, HitData hit)
    {
        // Players are never bitten, so hits on players never sound the horn.
        if (!ReturningThrow.Striking || __instance == null || hit == null || __instance.IsPlayer())
        {
            return;
        }
        Player? player = Player.m_localPlayer;
        if (player == null || !GameAccess.ByLocal(hit, player))
        {
            return;
        }
        Legend? legend = LegendThrow.Holding(player);
        var horn = LegendLibrary.StateOf<HallHorn>(legend, "hall_horn");
        if (horn == null)
        {
            return;
        }
        try
        {
            // A hit can land before Tick has seen the weapon in flight. Opening the flight here
            // means Tick will not count the same throw a second time.
            if (!_out)
            {
                _out = true;
                _flight++;
            }
            ItemDrop.ItemData? weapon = ReturningThrow.Flying(player) ?? player.GetCurrentWeapon();
            horn.Bit(player, weapon, legend!, __instance, _flight);
        }
        catch (Exception ex)
        {
            Plugin.Detail(
                "Supporter legendaries: " + legend!.Prefab + " could not sound the horn (" + ex.Message + ").");
        }
    }

    // The thunder: a burst chained from the weapon's legend takes the hit's damage and push,
    // and spares its owner and friends.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Aoe), nameof(Aoe.Setup))]
    private static void Thunder(Aoe __instance, Character owner, HitData hitData)
    {
        if (__instance == null || hitData == null || owner == null || owner != Player.m_localPlayer)
        {
            return;
        }
        // This cast always succeeds here, because owner has just been matched against
        // Player.m_localPlayer.
        ItemDrop.ItemData? weapon = ((Humanoid)owner).GetCurrentWeapon();
        Legend? legend = weapon == null ? null : SupporterLegendaries.Of(weapon);
        if (legend == null || !Chains(legend, Utils.GetPrefabName(__instance.gameObject)))
        {
            return;
        }
        // The burst takes the hit's damage and push force in place of its prefab values.
        __instance.m_damage = hitData.m_damage;
        __instance.m_attackForce = hitData.m_pushForce;
        // Turning off owner and friendly hits keeps the thrower and allies out of the burst.
        __instance.m_hitOwner = false;
        __instance.m_hitFriendly = false;
    }
}
