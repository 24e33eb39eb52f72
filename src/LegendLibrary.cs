/*
 * Finds every concrete subclass of LegendPowerClass in its own assembly by reflection, makes one
 * instance of each and registers it under its Name in a dictionary built on first use. The other
 * methods take a legend, walk the power names it holds in legend.Classes, look up the registered
 * instance for each and call it with the state that legend keeps for that power. Each power call
 * sits in its own try/catch, so a power that throws is logged or recorded and the rest still run.
 * Attach is what fills a legend's held state; Describe, Forge, Dress, Waits, Forget and StateOf
 * all read it back later.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace CysaRa.Content;

internal static class LegendLibrary
{
    /// <summary>
    /// Null until Classes is first read; after that it is filled once and never rebuilt.
    /// </summary>
    private static Dictionary<string, LegendPowerClass> _classes;

    internal static Dictionary<string, LegendPowerClass> Classes
    {
        get
        {
            if (_classes != null) return _classes;
            _classes = new Dictionary<string, LegendPowerClass>(StringComparer.Ordinal);
            foreach (var type in PowerTypes())
            {
                try
                {
                    // Passing true lets a power class with a non-public parameterless constructor
                    // still be made.
                    var power = (LegendPowerClass)Activator.CreateInstance(type, true);
                    // A power is kept only if its name passes ValidId, is not one of the
                    // LegendDefinitions.Library names and is not already registered, so when two
                    // classes share a name the one GetTypes lists first wins.
                    if (power != null && LegendDefinitions.ValidId(power.Name) && Array.IndexOf(LegendDefinitions.Library, power.Name) < 0 && !_classes.ContainsKey(power.Name))
                        _classes[power.Name] = power;
                    else
                        Plugin.Log.LogWarning("Supporter legendaries: the power class " + type.Name + " has a name that is taken or not allowed, so it is left out.");
                }
                catch (Exception e)
                {
                    // A constructor that throws only drops that one class; the loop goes on with
                    // the rest.
                    Plugin.Log.LogWarning("Supporter legendaries: the power class " + type.Name + " could not be made: " + e.Message);
                }
            }
            return _classes;
        }
    }

    /// <summary>
    /// The registered power names, in dictionary order; reading this builds Classes if it is not
    /// built yet.
    /// </summary>
    internal static IEnumerable<string> Names => Classes.Keys;

    private static List<Type> PowerTypes()
    {
        Type[] all;
        // On a partial load failure the types that did load are kept; the nulls the exception
        // leaves in their place are skipped below.
        try { all = typeof(LegendPowerClass).Assembly.GetTypes(); }
        catch (ReflectionTypeLoadException e) { all = e.Types ?? new Type[0]; }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Supporter legendaries could not list their power classes, so supporter powers are off this session: " + e.Message);
            all = new Type[0];
        }

        var list = new List<Type>();
        foreach (var type in all)
        {
            if (type == null) continue;
            // Descends starts at the base type, so LegendPowerClass itself is never listed, while
            // subclasses at any depth are.
            try { if (!type.IsAbstract && Descends(type)) list.Add(type); }
            catch (Exception) { }
        }
        return list;
    }

    private static bool Descends(Type type)
    {
        for (var at = type.BaseType; at != null; at = at.BaseType) if (at == typeof(LegendPowerClass)) return true;
        return false;
    }



    /// <summary>
    /// Returns false only when the name is not a registered power, so callers can tell an unknown
    /// name from a known power that failed; a throwing setup still returns true and adds a line to
    /// problems.
    /// </summary>
    internal static bool Attach(Legend legend, string name, Dictionary<string, object> parameters, List<string> problems)
    {
        if (!Classes.TryGetValue(name, out var power)) return false;
        try
        {
            var held = power.Attach(legend, parameters, problems);
            // State is stored only when the power returns some; a power that returns null holds
            // nothing on this legend and is skipped by every later call.
            if (held != null) legend.Classes[name] = held;
        }
        catch (Exception e)
        {
            problems.Add("legend " + legend.Id + " power " + name + " could not be set up: " + e.Message);
        }
        return true;
    }

    internal static string Describe(ItemDrop.ItemData item, Legend legend) => Describe(item, legend, out _);

    /// <summary>
    /// Sorts each power's line into live or gated by power.Gates. For example, with two powers
    /// where only the second gates, the first power's line is returned and the second's goes out
    /// through gated.
    /// </summary>
    internal static string Describe(ItemDrop.ItemData item, Legend legend, out string gated)
    {
        gated = "";
        if (legend == null || legend.Classes.Count == 0) return "";
        var live = new List<string>();
        var off  = new List<string>();
        foreach (var kv in legend.Classes)
        {
            // Names in legend.Classes with no registered power are skipped silently.
            if (!Classes.TryGetValue(kv.Key, out var power)) continue;
            try
            {
                var line = LegendNames.Relabel(legend, kv.Key, power.Describe(item, legend, kv.Value));
                if (string.IsNullOrEmpty(line)) continue;
                // The label swap runs before LegendWaking.Mark, so the mark is applied to the
                // relabelled line.
                line = LegendWaking.Mark(line, item, LegendWaking.RoleOf(kv.Key));
                if (power.Gates(legend, kv.Value)) off.Add(line); else live.Add(line);
            }
            catch (Exception e) { Plugin.Detail("Supporter legendaries: " + kv.Key + " could not describe itself: " + e.Message); }
        }
        gated = string.Join("\n", off.ToArray());
        return string.Join("\n", live.ToArray());
    }

    /// <summary>
    /// Joins each power's returned text with no separator, in the order legend.Classes yields them.
    /// </summary>
    internal static string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend)
    {
        if (legend == null || legend.Classes.Count == 0) return "";
        var extra = "";
        foreach (var kv in legend.Classes)
        {
            if (!Classes.TryGetValue(kv.Key, out var power)) continue;
            try { extra += power.Forge(prefab, shared, legend, kv.Value); }
            catch (Exception e) { Plugin.Log.LogWarning("Supporter legendaries: " + legend.Prefab + " could not set up " + kv.Key + ": " + e.Message); }
        }
        return extra;
    }

    /// <summary>
    /// Dresses the piece with each power's looks, in the order the legend holds its powers; the text
    /// each adds is joined as Forge joins it.
    /// </summary>
    internal static string Dress(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend)
    {
        if (legend == null || legend.Classes.Count == 0) return "";
        var extra = "";
        foreach (var kv in legend.Classes)
        {
            if (!Classes.TryGetValue(kv.Key, out var power)) continue;
            try { extra += power.Dress(prefab, shared, legend, kv.Value); }
            catch (Exception e) { Plugin.Log.LogWarning("Supporter legendaries: " + legend.Prefab + " could not dress " + kv.Key + ": " + e.Message); }
        }
        return extra;
    }

    /// <summary>
    /// Whether the legend's looks may wait until the piece is first seen: only when every power it holds lets them.
    /// </summary>
    internal static bool Waits(Legend legend)
    {
        // A null legend counts as waiting, and an unknown power name does not block it, but a
        // power that throws counts as not waiting.
        if (legend == null) return true;
        foreach (var kv in legend.Classes)
        {
            if (!Classes.TryGetValue(kv.Key, out var power)) continue;
            try { if (!power.Waits(legend, kv.Value)) return false; }
            catch (Exception e) { Plugin.Detail("Supporter legendaries: " + kv.Key + " could not say whether its looks wait: " + e.Message); return false; }
        }
        return true;
    }

    internal static void Forget(Legend legend)
    {
        if (legend == null || legend.Classes.Count == 0) return;
        foreach (var kv in legend.Classes)
        {
            if (!Classes.TryGetValue(kv.Key, out var power)) continue;
            try { power.Forget(legend, kv.Value); }
            catch (Exception e) { Plugin.Detail("Supporter legendaries: " + kv.Key + " could not let go: " + e.Message); }
        }
    }

    /// <summary>
    /// Null when the legend holds nothing under that name, when LegendWaking.Lets refuses it, or
    /// when the held state is not a T.
    /// </summary>
    internal static T StateOf<T>(Legend legend, string name) where T : class
    {
        if (legend == null || !legend.Classes.TryGetValue(name, out var held)) return null;
        return LegendWaking.Lets(legend, name) ? held as T : null;
    }
}
