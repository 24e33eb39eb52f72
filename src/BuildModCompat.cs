using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Perfect Placement, or ValheimPlus's free rotation, keeps its own rotation for the piece being placed and reads it back every frame, so a rotation
/// copied with the hammer would be put straight back. Instead of depending on either mod, this finds their state by reflection and writes the copied
/// rotation where they read it from.
///
/// If the fields cannot be found or written, this simply stops doing anything.
/// </summary>
internal static class BuildModCompat
{
    /// <summary>
    /// The player's option for handing the copied rotation over.
    /// </summary>
    internal static PlayerOption<bool> Enabled = null!;

    /// <summary>
    /// The plugin count at the last scan; the scan is redone whenever it changes.
    /// </summary>
    private static int _lookedAt = -1;
    private static readonly List<FieldInfo> Busy = new();
    private static readonly List<string> Names = new();
    private static FieldInfo? _players;
    private static System.Type? _dataType;
    private static FieldInfo? _rotation;
    private static bool _broken;

    /// <summary>
    /// On while the option is set and nothing has gone wrong writing the rotation.
    /// </summary>
    internal static bool On => Enabled != null && Enabled.Value && !_broken;

    /// <summary>
    /// The names of the plugins placement state was found in, separated by commas.
    /// </summary>
    internal static string Found
    {
        get
        {
            Look();
            return string.Join(", ", Names.ToArray());
        }
    }

    /// <summary>
    /// Scans every other loaded plugin's assembly once for their edit-mode flags and per-player rotation store. An assembly that throws while being
    /// scanned is logged and skipped.
    /// </summary>
    private static void Look()
    {
        int count = BepInEx.Bootstrap.Chainloader.PluginInfos.Count;
        // The plugin count is used as a cheap change signal. A plugin swapped for another while
        // the count stays the same is not rescanned.
        if (count == _lookedAt)
        {
            return;
        }

        // This is stored before scanning, so a throw in one assembly still counts as a finished
        // scan.
        _lookedAt = count;
        _players = null;
        _dataType = null;
        _rotation = null;
        Busy.Clear();
        Names.Clear();

        HashSet<Assembly> seen = new();
        Assembly own = typeof(BuildModCompat).Assembly;
        foreach (BepInEx.PluginInfo plugin in BepInEx.Bootstrap.Chainloader.PluginInfos.Values)
        {
            if (plugin?.Instance == null)
            {
                continue;
            }

            Assembly assembly = plugin.Instance.GetType().Assembly;
            // An assembly can host several plugins, so each is scanned only once.
            if (assembly == own || !seen.Add(assembly))
            {
                continue;
            }

            bool found = false;
            try
            {
                found = Scan(assembly);
            }
            catch (System.Exception exception)
            {
                Plugin.Log.LogWarning($"Could not look inside {plugin.Metadata?.Name} for its placement state: {exception.Message}");
                // A failed scan adds no name, and anything it found before throwing stays in Busy.
                continue;
            }

            if (found && plugin.Metadata != null)
            {
                Names.Add(plugin.Metadata.Name);
            }
        }

        if (Names.Count > 0)
        {
            Plugin.Log.LogInfo($"Copy piece with the hammer found placement state in: {string.Join(", ", Names.ToArray())}.");
        }
    }

    private static readonly string[] Holders = { "PerfectPlacement.PerfectPlacementPlugin", "ValheimPlus.FreePlacementRotation" };
    private static readonly string[] Modes =
    {
        "PerfectPlacement.Patches.ABM", "PerfectPlacement.Patches.AEM", "ValheimPlus.ABM", "ValheimPlus.AEM",
    };

    private static bool Scan(Assembly assembly)
    {
        bool busy = false;
        foreach (string name in Modes)
        {
            System.Type? type = assembly.GetType(name, false);
            FieldInfo? field = type?.GetField("isActive", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            if (field != null && field.FieldType == typeof(bool))
            {
                Busy.Add(field);
                busy = true;
            }
        }

        // Once a rotation store is found, later assemblies add only their mode flags; the first
        // store found wins.
        if (_players != null)
        {
            return busy;
        }

        foreach (string name in Holders)
        {
            System.Type? holder = assembly.GetType(name, false);
            FieldInfo? field = holder?.GetField("PlayersData", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            // The value type is read from the generic arguments, so the dictionary must be a
            // constructed generic with Player as its key.
            if (field == null || !typeof(System.Collections.IDictionary).IsAssignableFrom(field.FieldType) || !field.FieldType.IsGenericType)
            {
                continue;
            }

            System.Type[] arguments = field.FieldType.GetGenericArguments();
            if (arguments.Length != 2 || arguments[0] != typeof(Player))
            {
                continue;
            }

            FieldInfo? value = arguments[1].GetField("PlaceRotation", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (value == null || value.FieldType != typeof(Vector3))
            {
                continue;
            }

            _players = field;
            _dataType = arguments[1];
            _rotation = value;
            return true;
        }

        return busy;
    }

    /// <summary>True while one of those mods reports one of its edit modes as active.</summary>
    internal static bool Editing()
    {
        if (!On)
        {
            return false;
        }

        Look();
        foreach (FieldInfo field in Busy)
        {
            try
            {
                // The fields are static, hence the null target.
                if ((bool)field.GetValue(null))
                {
                    return true;
                }
            }
            catch (System.Exception)
            {
                // One field going unreadable is no reason to give up on somebody else's.
            }
        }

        return false;
    }

    /// <summary>
    /// Writes the copied rotation into the found mod's per-player data, creating the player's entry if it has none. A failure is logged and switches
    /// this off until the game restarts.
    /// </summary>
    internal static void Adopt(Player player, Quaternion rotation)
    {
        if (!On || player == null)
        {
            return;
        }

        Look();
        if (_players == null)
        {
            return;
        }

        try
        {
            // Reached through IDictionary, since the value type is only known at runtime.
            if (_players.GetValue(null) is not System.Collections.IDictionary players)
            {
                return;
            }

            // Contains is checked first because a missing key must be created rather than read as
            // null.
            object? data = players.Contains(player) ? players[player] : null;
            if (data == null)
            {
                // No entry for this player yet, so one is made.
                data = System.Activator.CreateInstance(_dataType!, true);
                players[player] = data;
            }

            // The rotation is stored as Euler angles because the found field is a Vector3.
            _rotation!.SetValue(data, rotation.eulerAngles);
        }
        catch (System.Exception exception)
        {
            // This sets the flag that On reads, so every entry point stops until the process
            // restarts; a rescan does not clear it.
            _broken = true;
            Plugin.Log.LogWarning($"Could not hand the copied turn to {Found}, so copy piece leaves it alone until the game restarts. {exception.Message}");
        }
    }
}
