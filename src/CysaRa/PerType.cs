using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using UnityEngine;

namespace CysaRa
{
    // A change to a time: multiplied by Scale, then Add seconds added.
    internal readonly struct Shift
    {
        internal readonly float Scale;
        internal readonly float Add;

        internal Shift(float scale, float add)
        {
            Scale = scale;
            Add = add;
        }

        internal static readonly Shift None = new Shift(1f, 0f);

        /// <summary>
        /// The comparison is approximate, so a parsed 1.0000001x still counts as no change.
        /// </summary>
        internal bool Plain => Mathf.Approximately(Scale, 1f) && Mathf.Approximately(Add, 0f);

        // Never less than one second.
        internal float Seconds(float baseSeconds, float global = 1f) =>
            Mathf.Max(1f, baseSeconds * global * Scale + Add);

        /// <summary>
        /// This gives the ratio the effective time bears to the base. For example, base 100 with
        /// Scale 0.5 and Add +10 gives 60 seconds, a factor of 0.6. A base of zero or less cannot
        /// be divided, so only the multipliers are returned and Add is ignored.
        /// </summary>
        internal float Factor(float baseSeconds, float global = 1f)
        {
            if (baseSeconds <= 0f) return global * Scale;
            return Seconds(baseSeconds, global) / baseSeconds;
        }
    }

    // A per-type setting's grammar, in one place so that every such setting
    // reads the same way: "Name=amount" pairs separated by commas, semicolons
    // or new lines. A plain number (or one ending in "x") is a multiplier; a
    // number after "+" (optionally ending in "s") is seconds added.
    //
    // A name that is not listed reads back as Shift.None, so it changes nothing.
    internal static class PerType
    {
        /// <summary>
        /// Tables are keyed by setting name, so each setting keeps one parsed table, which is
        /// replaced whenever its text changes.
        /// </summary>
        static readonly Dictionary<string, Table> Tables = new Dictionary<string, Table>(StringComparer.Ordinal);
        /// <summary>
        /// Everything but letters and decimal digits is removed, so "Carrot Seeds" and
        /// "carrot_seeds" both squash to "carrotseeds".
        /// </summary>
        static readonly Regex NotLetters = new Regex(@"[^\p{L}\p{Nd}]");

        sealed class Table
        {
            public string Raw;
            public Dictionary<string, Shift> Values;
            // Answers remembered by prefab name, filled only once localisation
            // is available.
            public Dictionary<string, Shift> Cache;
        }

        // The empty setting is the everyday case and returns before touching
        // any names.
        internal static bool IsEmpty(Synced<string> setting)
        {
            return setting == null || string.IsNullOrWhiteSpace(setting.Value);
        }

        internal static Shift For(Synced<string> setting, string settingName, params string[] names)
        {
            if (IsEmpty(setting)) return Shift.None;
            return Lookup(TableFor(setting.Value, settingName), names);
        }

        // The same grammar for a value read straight off a config entry rather
        // than a synced setting.
        internal static Shift Read(string raw, string settingName, params string[] names)
        {
            if (string.IsNullOrWhiteSpace(raw)) return Shift.None;
            return Lookup(TableFor(raw, settingName), names);
        }

        // Remembers the answer per prefab name.
        internal static Shift Cached<T>(Synced<string> setting, string settingName,
            GameObject gameObject, T source, Func<GameObject, T, string, string[]> aliases)
        {
            if (IsEmpty(setting)) return Shift.None;
            var table = TableFor(setting.Value, settingName);
            var prefab = PrefabName(gameObject);
            if (table.Cache.TryGetValue(prefab, out var cached)) return cached;
            var shift = Lookup(table, aliases(gameObject, source, prefab));
            // Before localisation exists, the aliases may lack their translated names, so the
            // answer is not stored. Storing it then would fix a miss for good.
            if (Localization.instance != null) table.Cache[prefab] = shift;
            return shift;
        }

        static Table TableFor(string raw, string settingName)
        {
            // The cache lives inside the table, so a changed setting text throws away remembered
            // answers along with the old values.
            if (!Tables.TryGetValue(settingName, out var table) || table.Raw != raw)
            {
                table = new Table { Raw = raw, Values = Parse(raw, settingName), Cache = new Dictionary<string, Shift>(StringComparer.Ordinal) };
                Tables[settingName] = table;
            }
            return table;
        }

        static Shift Lookup(Table table, string[] names)
        {
            foreach (var name in names)
            {
                var key = Squash(name);
                // Names are tried in the order given and the first listed one wins. A name that
                // squashes to empty is skipped.
                if (key.Length > 0 && table.Values.TryGetValue(key, out var shift)) return shift;
            }
            return Shift.None;
        }

        // One amount: "1.5" or "1.5x" is a multiplier, clamped to 0.01..100;
        // "+600" or "+600s" is seconds added, at most MostAdded. Negative
        // numbers, infinities and NaN are refused.
        internal const float MostAdded = 1e6f;

        internal static bool TryAmount(string text, out Shift shift)
        {
            shift = Shift.None;
            var rest = (text ?? "").Trim();
            var additive = rest.StartsWith("+", StringComparison.Ordinal);
            if (additive)
            {
                // The "s" is trimmed only after the "+" is removed, so "+600s" reads as 600. Any
                // run of trailing s letters is dropped.
                rest = rest.Substring(1).Trim().TrimEnd('s', 'S');
            }
            else
            {
                rest = rest.TrimEnd('x', 'X');
            }
            // A second sign after the suffix is removed is refused, as in "++5" or "+-5". This
            // keeps negatives out before parsing.
            if (rest.Length == 0 || rest.StartsWith("+", StringComparison.Ordinal) || rest.StartsWith("-", StringComparison.Ordinal)) return false;
            if (!float.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) return false;
            if (float.IsNaN(value) || float.IsInfinity(value) || value < 0f) return false;
            // An additive amount keeps Scale at 1. A multiplier such as 0 becomes 0.01, and 500
            // becomes 100.
            shift = additive ? new Shift(1f, Mathf.Min(value, MostAdded)) : new Shift(Mathf.Clamp(value, 0.01f, 100f), 0f);
            return true;
        }

        // The squashed text with a word taken out.
        internal static string Without(string text, string word) =>
            Squash(text).Replace(word, "");

        static Dictionary<string, Shift> Parse(string raw, string settingName)
        {
            var result = new Dictionary<string, Shift>(StringComparer.Ordinal);
            // Separators are split with no removal of empties, so blank parts are skipped below. A
            // decimal comma would split the number and be reported as unreadable.
            foreach (var pair in raw.Split(new[] { ',', ';', '\n' }))
            {
                var item = pair.Trim();
                if (item.Length == 0) continue;
                // The first '=' or ':' ends the name. A cut at 0 means there is no name at all.
                var cut = item.IndexOfAny(new[] { '=', ':' });
                if (cut <= 0 || !TryAmount(item.Substring(cut + 1), out var shift))
                {
                    Plugin.Log.LogWarning(settingName + ": couldn't read \"" + item + "\". Write it like Carrot=0.5 to multiply or Carrot=+600 to add seconds, with a dot for decimals.");
                    continue;
                }
                var name = Squash(item.Substring(0, cut));
                // When a squashed name repeats, the later pair replaces the earlier one.
                if (name.Length > 0) result[name] = shift;
                else Plugin.Log.LogWarning(settingName + ": couldn't read \"" + item + "\". Put a name before the =, like Carrot=0.5.");
            }
            return result;
        }

        internal static string Squash(string text) =>
            NotLetters.Replace((text ?? "").Replace("(Clone)", ""), "").ToLowerInvariant();

        // Spawned prefabs are named "Carrot(Clone)", so the name is cut back to
        // the one the admin has written.
        internal static string PrefabName(GameObject gameObject) =>
            gameObject == null ? "" : Utils.GetPrefabName(gameObject);

        // In the language the person is playing in.
        internal static string Localized(string token)
        {
            if (string.IsNullOrEmpty(token)) return "";
            // If localising fails, the raw token is returned instead of throwing into the caller.
            try { return Localization.instance != null ? Localization.instance.Localize(token) : token; }
            catch (Exception) { return token; }
        }
    }
}
