/*
 * Keeps a family record on each tame in fields of its network object, and writes it only on the
 * peer that owns that object, since Owned returns null elsewhere. A taming, and a level being set
 * while an egg is hatching, are caught by the patches below. Conceived parks the mate's name and
 * id on the mother until WasBorn reads them back for the young, bumps the mother's count of young
 * and then the father's, either in place or through the KidCall routed call. GrewUp copies the
 * whole record from a baby onto the adult that replaces it.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
/// <summary>
/// Keeps a record on each tame of who tamed it, on what day, how it came to be
/// (tamed, born or hatched), its parents and how many young it has had.
/// </summary>
internal static class TameFamily
{
    internal const string OwnerKey = "MP_TW_Owner";
    internal const string OwnerIdKey = "MP_TW_OwnerId";
    internal const string DayKey = "MP_TW_Day";
    internal const string HowKey = "MP_TW_How";
    internal const string MotherKey = "MP_TW_Mother";
    internal const string FatherKey = "MP_TW_Father";
    internal const string KidsKey = "MP_TW_Kids";
    // Set while EggGrow.GrowUpdate runs.
    internal static EggGrow Egg;

    private const float OwnerReach = 30f;
    internal const string MateNameKey = "MP_TW_MateName";
    internal const string MateIdKey = "MP_TW_MateId";
    internal const string KidCall = "MP_TameKid";

    internal const int Tamed = 1;
    internal const int Born = 2;
    internal const int Hatched = 3;

    internal sealed class Record
    {
        internal string Owner = "";
        internal int Day;
        internal int How;
        internal string Mother = "";
        internal string Father = "";
        internal int Kids;
    }

    /// <summary>
    /// Zero when there is no environment manager, so the stored day below is then one.
    /// </summary>
    internal static int Today()
        => EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;

    internal static Record Read(Character character)
    {
        // Null only when the character has no network object; keys never written read back as
        // empty strings and zeros, and How of zero means the animal has no record.
        var zdo = TameSkills.Zdo(character);
        if (zdo == null) return null;
        return new Record
        {
            Owner = zdo.GetString(OwnerKey, ""),
            Day = zdo.GetInt(DayKey),
            How = zdo.GetInt(HowKey),
            Mother = zdo.GetString(MotherKey, ""),
            Father = zdo.GetString(FatherKey, ""),
            Kids = zdo.GetInt(KidsKey),
        };
    }

    // Only ever written by whoever owns the animal.
    private static ZDO Owned(Component component)
    {
        var view = component != null ? component.GetComponent<ZNetView>() : null;
        return view == null || !view.IsValid() || !view.IsOwner() ? null : view.GetZDO();
    }

    internal static void WasTamed(MonsterAI ai)
    {
        if (!TameSkills.On || ai == null) return;
        var character = ai.GetComponent<Character>();
        var zdo = Owned(ai);
        // An animal already marked as tamed, born or hatched keeps its first record, so taming a
        // born animal leaves its parents in place.
        if (character == null || zdo == null || zdo.GetInt(HowKey) != 0) return;
        // The nearest player within 30 metres counts as the tamer; with nobody that close, the
        // owner fields stay unset.
        var owner = Player.GetClosestPlayer(ai.transform.position, OwnerReach);
        zdo.Set(HowKey, Tamed);
        // Days are stored as the game's day number plus one.
        zdo.Set(DayKey, Today() + 1);
        if (owner != null)
        {
            zdo.Set(OwnerKey, owner.GetPlayerName());
            zdo.Set(OwnerIdKey, owner.GetPlayerID());
        }
    }

    internal static void Conceived(Procreation procreation, Character mate)
    {
        var zdo = Owned(procreation);
        if (zdo == null) return;
        var mateZdo = TameSkills.Zdo(mate);
        zdo.Set(MateNameKey, mate != null ? TameSkills.NameOf(mate) : "");
        // Left on the mother until the birth, where WasBorn reads both fields and then clears
        // them.
        zdo.Set(MateIdKey, mateZdo != null ? mateZdo.m_uid : ZDOID.None);
    }

    internal static void WasBorn(Character mother, Procreation breeding, Character child)
    {
        if (!TameSkills.On || mother == null || child == null) return;
        var zdo = TameSkills.Zdo(mother);
        var childZdo = Owned(child);
        if (zdo == null || childZdo == null) return;
        var father = zdo.GetString(MateNameKey, "");
        var fatherId = zdo.GetZDOID(MateIdKey);
        // No mate recorded at conception: look for the pairing directly.
        if (string.IsNullOrEmpty(father) && breeding != null)
        {
            var mate = TameSkills.FindMate(breeding, mother);
            if (mate != null)
            {
                father = TameSkills.NameOf(mate);
                var mateZdo = TameSkills.Zdo(mate);
                fatherId = mateZdo != null ? mateZdo.m_uid : ZDOID.None;
            }
        }
        childZdo.Set(HowKey, Born);
        childZdo.Set(DayKey, Today() + 1);
        childZdo.Set(MotherKey, TameSkills.NameOf(mother));
        childZdo.Set(FatherKey, father);
        // The young take the mother's owner, not whoever is standing nearby.
        childZdo.Set(OwnerKey, zdo.GetString(OwnerKey, ""));
        childZdo.Set(OwnerIdKey, zdo.GetLong(OwnerIdKey));
        AddKid(zdo);
        // Skips a missing father and a recorded mate that is the mother herself, so she is never
        // counted twice.
        if (!fatherId.IsNone() && fatherId != zdo.m_uid)
        {
            var dad = ZDOMan.instance.GetZDO(fatherId);
            // A father owned here is counted at once; otherwise every peer hears the call and only
            // the one owning that object counts it in HeardKid.
            if (dad != null && dad.IsOwner()) AddKid(dad);
            else if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, KidCall, fatherId);
        }
        // Cleared so the next pregnancy does not inherit this father.
        zdo.Set(MateNameKey, "");
        zdo.Set(MateIdKey, ZDOID.None);
    }

    internal static void WasHatched(Character chick)
    {
        if (!TameSkills.On || chick == null) return;
        var zdo = Owned(chick);
        if (zdo == null || zdo.GetInt(HowKey) != 0) return;
        zdo.Set(HowKey, Hatched);
        zdo.Set(DayKey, Today() + 1);
    }

    internal static void GrewUp(Character baby, Character adult)
    {
        var fromZdo = TameSkills.Zdo(baby);
        var intoZdo = Owned(adult);
        // Nothing is copied from a baby with no record, nor onto an adult this peer does not own.
        if (fromZdo == null || intoZdo == null || fromZdo.GetInt(HowKey) == 0) return;
        intoZdo.Set(HowKey, fromZdo.GetInt(HowKey));
        intoZdo.Set(DayKey, fromZdo.GetInt(DayKey));
        intoZdo.Set(OwnerKey, fromZdo.GetString(OwnerKey, ""));
        intoZdo.Set(OwnerIdKey, fromZdo.GetLong(OwnerIdKey));
        intoZdo.Set(MotherKey, fromZdo.GetString(MotherKey, ""));
        intoZdo.Set(FatherKey, fromZdo.GetString(FatherKey, ""));
        intoZdo.Set(KidsKey, fromZdo.GetInt(KidsKey));
    }

    private static void AddKid(ZDO zdo)
        => zdo.Set(KidsKey, zdo.GetInt(KidsKey) + 1);

    private static void HeardKid(long sender, ZDOID id)
    {
        var zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
        if (zdo != null && zdo.IsOwner()) AddKid(zdo);
    }

    internal static void Register()
    {
        if (ZRoutedRpc.instance == null) return;
        // If registering throws, the warning is logged and fathers owned on other peers no longer
        // get their count raised.
        try { ZRoutedRpc.instance.Register<ZDOID>(KidCall, HeardKid); }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Tame family records could not reach other players this session: "
                + e.Message);
        }
    }
}

[HarmonyPatch]
internal static class TameFamilyPatches
{
    [HarmonyPostfix, HarmonyPatch(typeof(Game), nameof(Game.Start))]
    private static void RegisterRpc() => TameFamily.Register();

    [HarmonyPostfix, HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.MakeTame))]
    private static void MadeTame(MonsterAI __instance)
    {
        try { TameFamily.WasTamed(__instance); }
        catch (Exception e) { Plugin.Log.LogDebug("Tame family tamed: " + e.Message); }
    }

    [HarmonyPrefix, HarmonyPatch(typeof(EggGrow), nameof(EggGrow.GrowUpdate))]
    private static void BeforeHatch(EggGrow __instance) => TameFamily.Egg = __instance;

    /// <summary>
    /// A finalizer runs even when GrowUpdate throws, so Egg never stays set into later SetLevel
    /// calls.
    /// </summary>
    [HarmonyFinalizer, HarmonyPatch(typeof(EggGrow), nameof(EggGrow.GrowUpdate))]
    private static void AfterHatch() => TameFamily.Egg = null;

    // The chick's level is set while its egg hatches.
    [HarmonyPostfix, HarmonyPatch(typeof(Character), nameof(Character.SetLevel))]
    private static void Hatched(Character __instance)
    {
        // Levels set at any other time, such as at an ordinary spawn, record nothing.
        if (TameFamily.Egg != null) TameFamily.WasHatched(__instance);
    }
}
}
