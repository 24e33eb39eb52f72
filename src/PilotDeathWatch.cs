using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// While the pilot runs, this watches the tester. Every heavy blow and every real death is logged
/// with where it happened and what caused it. Each tombstone the tester's deaths put down is
/// stamped, so the inspection can tell which graves are the suite's.
/// </summary>
[HarmonyPatch]
internal static class PilotDeathWatch
{
    /// <summary>Stamped on each tombstone the tester's deaths put down, so the inspection can say which one is its.</summary>
    internal const string GraveKey = "MPTestGrave";

    /// <summary>
    /// Counts only the tester's deaths since launch, with each one's line also kept in Told.
    /// </summary>
    internal static int Deaths;
    internal static string LastDeath = "";
    internal static readonly List<string> Told = new();
    internal static readonly List<string> Graves = new();
    /// <summary>
    /// Twelve hex digits of a fresh GUID, so graves stamped in one launch cannot be mixed up with
    /// graves from an earlier one.
    /// </summary>
    private static readonly string Launch = Guid.NewGuid().ToString("N").Substring(0, 12);
    private static bool _burying;
    /// <summary>
    /// Real time, not game time, so a paused or slowed game does not stretch the quiet window.
    /// </summary>
    private static float _quietUntil;

    /// <summary>
    /// Logs every blow on the tester that means harm, with what was on it. A killing blow always
    /// counts, and so does a hit of at least a quarter of their health. Chip damage does not, and
    /// for two seconds after a logged blow only killing blows are told.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
    private static void Hurt(Character __instance, HitData hit)
    {
        if (TestPilot.Instance == null || hit == null || __instance == null || __instance != Player.m_localPlayer)
        {
            return;
        }
        float damage = hit.GetTotalDamage();
        float health = __instance.GetHealth();
        // A hit below 1 is never told. A hit that leaves the tester alive has to reach a quarter
        // of max health; with 100 max health, 24 is skipped and 25 is told.
        if (damage < 1f || (damage < health && damage < __instance.GetMaxHealth() * 0.25f))
        {
            return;
        }
        // The quiet window only mutes blows that would not kill, so a death right after a heavy
        // hit is still logged.
        if (Time.realtimeSinceStartup < _quietUntil && damage < health)
        {
            return;
        }
        _quietUntil = Time.realtimeSinceStartup + 2f;
        // God mode is noted because the game can survive a killing blow then, and the line says
        // so.
        bool god = __instance is Player p && p.InGodMode();
        TestPilot.Log("the tester took " + damage.ToString("0", CultureInfo.InvariantCulture) + " damage from " + Describe(hit) +
                      " at " + __instance.transform.position.ToString("F0") + " with " + health.ToString("0", CultureInfo.InvariantCulture) +
                      " health, god mode " + (god ? "on" : "off") + (damage >= health ? (god ? ", a blow that would have killed" : ", a killing blow") : ""));
    }

    /// <summary>
    /// Records each death of the tester: where it happened, the last hit, and how many stacks
    /// go into the tombstone.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
    private static void Died(Player __instance)
    {
        if (TestPilot.Instance == null || __instance == null || __instance != Player.m_localPlayer)
        {
            return;
        }
        // m_lastHit is private, so it is read through reflection and may be null.
        HitData last = Traverse.Create(__instance).Field("m_lastHit").GetValue<HitData>();
        Deaths++;
        LastDeath = "the tester died at " + __instance.transform.position.ToString("F0") + ", last hit " +
                    (last != null ? Describe(last) : "unknown") + ", " + __instance.GetInventory().NrOfItems() +
                    " item stack(s) in the bag go into a tombstone";
        // The line is kept in Told as well as logged, so it can still be read after the log has
        // moved on.
        Told.Add(LastDeath);
        TestPilot.Log(LastDeath);
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Player), "CreateTombStone")]
    private static void Burying(Player __instance)
    {
        // Set only for the tester, so a grave Setup call from any other player's death is never
        // stamped.
        _burying = TestPilot.Instance != null && __instance != null && __instance == Player.m_localPlayer;
    }

    /// <summary>It clears the flag even when the game throws partway through the grave it makes.</summary>
    [HarmonyFinalizer]
    [HarmonyPatch(typeof(Player), "CreateTombStone")]
    private static Exception Buried(Exception __exception)
    {
        // A finalizer runs whether or not the game throws. Passing the exception back lets it go
        // on unchanged.
        _burying = false;
        return __exception;
    }

    /// <summary>
    /// Stamps the tombstone the tester's death puts down with this launch and the grave's number,
    /// unless it is an item safe chest, and logs how many stacks it holds.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(TombStone), nameof(TombStone.Setup))]
    private static void Stamp(TombStone __instance)
    {
        // Setup also runs for graves made outside CreateTombStone, and those are left alone.
        if (!_burying || __instance == null)
        {
            return;
        }
        ZNetView netView = __instance.GetComponent<ZNetView>();
        if (netView == null || !netView.IsValid() || netView.GetZDO().GetBool("MP_ItemSafeChest", false))
        {
            return;
        }
        // The number is counted from one within this launch, for example the second grave gets
        // "<launch>-2".
        string grave = Launch + "-" + (Graves.Count + 1).ToString(CultureInfo.InvariantCulture);
        netView.GetZDO().Set(GraveKey, grave);
        Graves.Add(grave);
        Container container = __instance.GetComponent<Container>();
        int stacks = container != null && container.GetInventory() != null ? container.GetInventory().NrOfItems() : 0;
        TestPilot.Log("the tester's tombstone " + grave + " at " + __instance.transform.position.ToString("F0") +
                      " holds " + stacks + " item stack(s)");
    }

    /// <summary>
    /// What made the hit and what it was made of, by damage type rather than a total.
    /// </summary>
    internal static string Describe(HitData hit)
    {
        Character attacker = hit.GetAttacker();
        string by = attacker != null ? Utils.GetPrefabName(attacker.gameObject) : "no creature";
        HitData.DamageTypes d = hit.m_damage;
        return by + " (" + hit.m_hitType + ", blunt " + F(d.m_blunt) + " slash " + F(d.m_slash) + " pierce " + F(d.m_pierce) +
               " fire " + F(d.m_fire) + " frost " + F(d.m_frost) + " lightning " + F(d.m_lightning) + " poison " +
               F(d.m_poison) + " spirit " + F(d.m_spirit) + ")";
    }

    private static string F(float v) => v.ToString("0", CultureInfo.InvariantCulture);
}
