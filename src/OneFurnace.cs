using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// One furnace: the blast furnace works everything the smelter works, the smelter stops.
/// </summary>
internal static class OneFurnace
{
    internal static Synced<bool> Enabled;

    /// <summary>
    /// The blast furnace's speed on its own, on top of what the smelter speed gives both
    /// smelters: 1 is the normal smelter rate, 2 twice that, no cap.
    /// </summary>
    internal static Synced<float> BlastFurnaceSpeed;

    private const string Furnace = "blastfurnace";
    private const string Smelter = "smelter";

    private static bool _done;

    // The ore the game gives the blast furnace, read once, so that what this mod added
    // can be told apart from it.
    private static System.Collections.Generic.HashSet<string> _gameOre;

    internal static bool On => Enabled is { Value: true };

    internal static void Init()
    {
        // A change held from the host arrives while the client is already running.
        ConfigSync.Changed += Follow;
    }

    internal static void Forget() => _done = false;

    /// <summary>
    /// Whether this smelter is the blast furnace itself.
    /// </summary>
    /// <remarks>
    /// Matched by the prefab name the building carries, and remembered per scene object,
    /// so the name check runs once per furnace instead of on every conversion.
    /// </remarks>
    private static bool IsFurnace(Smelter smelter)
    {
        if (smelter == null) return false;

        int id = smelter.GetInstanceID();
        if (!Furnaces.TryGetValue(id, out bool known))
        {
            known = Utils.GetPrefabName(smelter.gameObject) == Furnace;
            // Instance IDs are only valid within the scene, so once 4096 are held the whole cache
            // is cleared and filled again.
            if (Furnaces.Count >= 4096) Furnaces.Clear(); // scene churn only, never a save file
            Furnaces[id] = known;
        }

        return known;
    }

    /// <summary>
    /// The multiplier this smelter's conversion time is divided by.
    /// </summary>
    internal static float SpeedFor(Smelter smelter)
    {
        // Anything other than the blast furnace keeps the normal rate of 1.
        if (BlastFurnaceSpeed == null || smelter == null || !IsFurnace(smelter)) return 1f;

        // Held at 0.01 or more, since conversion time is divided by this; 0 or a negative setting
        // would otherwise break the division.
        float speed = Mathf.Max(0.01f, BlastFurnaceSpeed.Value);
        // Logged the first time only, or every time when detailed logging is on.
        if (speed != 1f && (!_toldSpeed || (Plugin.DetailedLog != null && Plugin.DetailedLog.Value)))
        {
            _toldSpeed = true;
            Plugin.Detail(
                $"Blast furnace speed multiplier is {speed:0.00}, on top of the smelter speed multiplier, " +
                "so the blast furnace runs that much faster than the other smelters.");
        }

        return speed;
    }

    private static void Follow() => Follow(ZNetScene.instance);

    /// <summary>
    /// Gives or takes the ore away to match the current setting.
    /// </summary>
    /// <remarks>
    /// Follows the setting rather than teaching once because the setting can be
    /// turned off and back on in a world that is already running: a switch that only
    /// worked at connect time would leave the blast furnace with ore the game never
    /// gave it until the next restart.
    /// </remarks>
    internal static void Follow(ZNetScene scene)
    {
        if (scene == null) return;

        if (On)
        {
            Teach(scene);
            return;
        }

        // Taking away what was given is what makes this a swap rather than a second
        // list, and the same path as never having taught anything at all.
        Unteach(scene);
    }

    internal static void Teach(ZNetScene scene)
    {
        // _done stops a second Teach in the same scene from adding the smelter's ore again.
        if (!On || _done || scene == null) return;

        GameObject furnacePrefab = scene.GetPrefab(Furnace);
        GameObject smelterPrefab = scene.GetPrefab(Smelter);
        // Either prefab missing, as on a very early scene, leaves everything as it was.
        if (furnacePrefab == null || smelterPrefab == null) return;

        Smelter furnace = furnacePrefab.GetComponent<Smelter>();
        Smelter smelter = smelterPrefab.GetComponent<Smelter>();
        if (furnace == null || smelter == null) return;
        if (furnace.m_conversion == null || smelter.m_conversion == null) return;

        // The game's list, read before anything of this mod's turns up in it, since
        // TeachOne below is what would make every name part of it.
        if (_gameOre == null) _gameOre = Names(furnace);

        _done = true;
        // Only the prefab's count feeds the log; copies already in the scene give their changes
        // without being counted.
        int news = TeachOne(furnace, smelter);

        // A running world's furnaces are not rebuilt by a switch taken inside it, so
        // each one already in the scene is corrected as well.
        foreach (Smelter s in StationRegistry.Smelters())
        {
            if (IsFurnace(s)) TeachOne(s, smelter);
        }

        if (news > 0)
        {
            Plugin.Log.LogInfo(
                $"The blast furnace now takes {news} more kind(s) of ore, the ones only the smelter " +
                "took. It still gives what the smelter would give, so nothing is worth more for going " +
                "in the bigger building.");
        }
    }

    /// <summary>
    /// Takes back what Teach gave, so that switching the setting off cannot leave a list
    /// that merely grew: without this a swap is one way only, and the smelter keeps a kind
    /// of ore it is meant to have given up.
    /// </summary>
    /// <remarks>
    /// Runs against the data-source prefab and every running furnace, through Given,
    /// removing only what this mod added rather than putting a whole list back in place.
    /// </remarks>
    private static void Unteach(ZNetScene scene)
    {
        if (scene == null) return;

        // Cleared even when nothing was given, so turning the setting back on always teaches
        // again.
        _done = false; // Teach may run again if the setting comes back on

        // Nothing was added, so nothing is removed, including the game's own ore.
        if (Given.Count == 0) return;

        GameObject furnacePrefab = scene.GetPrefab(Furnace);
        int removed = UnteachOne(furnacePrefab != null ? furnacePrefab.GetComponent<Smelter>() : null);
        foreach (Smelter s in StationRegistry.Smelters())
        {
            if (IsFurnace(s)) UnteachOne(s);
        }

        // Cleared only after the prefab and every running furnace have been stripped, since each
        // removal looks the names up here.
        Given.Clear(); // once for everywhere, rather than once per furnace

        if (removed > 0)
        {
            Plugin.Log.LogInfo(
                $"The blast furnace is back to the ore the game gives it, and the {removed} kind(s) " +
                "only the smelter takes go in the smelter again.");
        }
    }

    /// <summary>
    /// Gives one furnace everything the source smelter takes that it does not.
    /// </summary>
    private static int TeachOne(Smelter furnace, Smelter source)
    {
        if (furnace == null || source == null) return 0;
        if (furnace.m_conversion == null || source.m_conversion == null) return 0;

        System.Collections.Generic.HashSet<string> mine = Names(furnace);

        int added = 0;
        foreach (Smelter.ItemConversion theirs in source.m_conversion)
        {
            if (theirs?.m_from?.m_itemData?.m_shared == null || theirs.m_to == null) continue;

            string name = theirs.m_from.m_itemData.m_shared.m_name;

            // Remembered before the `mine.Add` decides whether this furnace still needs
            // it, because a furnace already running while the setting is switched on
            // already takes this ore and gets nothing added, yet it is not the game's and
            // switching off has to take it away.
            if (_gameOre != null && !_gameOre.Contains(name)) Given.Add(name);

            // Add returns false for ore this furnace already takes, so no conversion is added
            // twice.
            if (!mine.Add(name)) continue;

            furnace.m_conversion.Add(
                new Smelter.ItemConversion { m_from = theirs.m_from, m_to = theirs.m_to });
            Given.Add(theirs.m_from.m_itemData.m_shared.m_name);
            added++;
        }

        return added;
    }

    private static System.Collections.Generic.HashSet<string> Names(Smelter furnace)
    {
        System.Collections.Generic.HashSet<string> names = new();
        foreach (Smelter.ItemConversion c in furnace.m_conversion)
        {
            if (c?.m_from?.m_itemData?.m_shared != null) names.Add(c.m_from.m_itemData.m_shared.m_name);
        }

        return names;
    }

    /// <summary>
    /// What Teach gave to this furnace, taken back by the names recorded in Given.
    /// </summary>
    private static int UnteachOne(Smelter furnace)
    {
        if (furnace == null || furnace.m_conversion == null) return 0;

        return furnace.m_conversion.RemoveAll(had =>
            had?.m_from?.m_itemData?.m_shared != null && Given.Contains(had.m_from.m_itemData.m_shared.m_name));
    }

    private static readonly System.Collections.Generic.HashSet<string> Given = new();

    private static readonly System.Collections.Generic.Dictionary<int, bool> Furnaces = new();

    private static bool _toldSpeed;
}

[HarmonyPatch]
internal static class OneFurnacePatches
{
    [HarmonyPostfix]
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    private static void TeachTheFurnace(ZNetScene __instance)
    {
        // Each new scene brings fresh prefabs, so _done is cleared before the setting is applied
        // to them.
        OneFurnace.Forget();
        OneFurnace.Follow(__instance);
    }
}
