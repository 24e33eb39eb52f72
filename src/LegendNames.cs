/*
 * Lets a legend replace the name shown in a power line with its own label. Note records a label
 * key for a power, or for the newest cast. Shown prefers localised text when an English entry
 * exists for the key, and Swap replaces the text before the first colon of the first line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using JetBrains.Annotations;

namespace CysaRa.Content;


internal static class LegendNames
{
    internal const string Prefix = "legendname_";

    internal static string KeyOf(string id, int index)
    {
        // KeyOf("x", 2) gives "legendname_x_2".
        return Prefix + id + "_" + index.ToString(CultureInfo.InvariantCulture);
    }

    internal static void Note(Legend legend, string power, Dictionary<string, object> p, int index, int castsBefore)
    {
        var label = LegendDefinitions.Str(p, "label", "").Trim();
        if (legend == null || label.Length == 0 || string.IsNullOrEmpty(power)) return;
        var key = KeyOf(legend.Id, index);
        if (power == "cast" || power == "effect")
        {

            // The label goes on the newest cast only if one was added after castsBefore was
            // counted.
            if (legend.Casts.Count > castsBefore) { var cast = legend.Casts[legend.Casts.Count - 1]; cast.LabelKey = key; cast.Label = label; }
            return;
        }
        // The first label noted for a power wins; later ones are ignored.
        if (!legend.Labels.ContainsKey(power)) legend.Labels[power] = new KeyValuePair<string, string>(key, label);
    }

    internal static string Shown(string key, string label)
    {
        return Loc.Has("English", key) ? Loc.T(key) : label;
    }

    internal static string Relabel(Legend legend, string power, string line)
    {
        if (legend == null || string.IsNullOrEmpty(line) || string.IsNullOrEmpty(power)) return line;
        if (!legend.Labels.TryGetValue(power, out var named)) return line;
        return Swap(line, Shown(named.Key, named.Value));
    }

    internal static string Relabel(LegendCast cast, string line)
    {
        if (cast == null || string.IsNullOrEmpty(line) || string.IsNullOrEmpty(cast.LabelKey)) return line;
        return Swap(line, Shown(cast.LabelKey, cast.Label));
    }

    internal static string Swap(string line, string label)
    {
        if (string.IsNullOrEmpty(line) || string.IsNullOrEmpty(label)) return line;
        var newline = line.IndexOf('\n');
        var head = newline >= 0 ? line.Substring(0, newline) : line;
        var colon = head.IndexOf(':');
        // A colon at index 0 or no colon at all leaves the line as it is.
        if (colon <= 0) return line;
        var name = head.Substring(0, colon);
        var bracket = name.IndexOf(" (", StringComparison.Ordinal);
        var scope = bracket > 0 ? name.Substring(bracket) : "";
        // Keeps a " (...)" scope. "Storm (off-hand): 10 lightning\nmore" with label "Tempest"
        // becomes "Tempest (off-hand): 10 lightning\nmore".
        return label + scope + line.Substring(colon);
    }
}
