using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content;

internal static partial class AdminPanel
{
    /// <summary>
    /// The corner grip, plus the right and bottom edges, which resize the panel.
    /// </summary>
    private static void AddGrip(RectTransform panel)
    {
        RectTransform holder = NewRect("Resize", panel);
        holder.anchorMin = new Vector2(1, 0);
        holder.anchorMax = new Vector2(1, 0);
        holder.pivot = new Vector2(1, 0);
        holder.anchoredPosition = Vector2.zero;
        holder.sizeDelta = new Vector2(30, 30);
        // a clear image, so the whole corner takes the pointer rather than only the mark
        holder.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0);

        // the visible mark in the corner
        RectTransform mark = NewRect("Mark", holder);
        mark.anchorMin = new Vector2(1, 0);
        mark.anchorMax = new Vector2(1, 0);
        mark.pivot = new Vector2(1, 0);
        mark.anchoredPosition = new Vector2(-4, 4);
        mark.sizeDelta = new Vector2(18, 18);
        Image grip = mark.gameObject.AddComponent<Image>();
        grip.raycastTarget = false;
        grip.sprite = GripSprite;
        grip.type = Image.Type.Simple;
        grip.color = new Color(Gold.r, Gold.g, Gold.b, 0.30f);

        Resize resize = holder.gameObject.AddComponent<Resize>();
        resize.Target = panel;
        resize.Grip = grip;
        resize.Rest = grip.color;
        resize.Lit = new Color(Gold.r, Gold.g, Gold.b, 0.80f);

        // the edges as well as the corner; the edges stop short of the corner so the corner holds the diagonal
        AddEdge(panel, new Vector2(1, 0), new Vector2(1, 1), new Vector2(-7, 36), new Vector2(0, -62), new Vector2(1, 0));
        AddEdge(panel, new Vector2(0, 0), new Vector2(1, 0), new Vector2(12, 0), new Vector2(-36, 7), new Vector2(0, 1));
    }

    /// <summary>
    /// One edge of the panel, resizing along the given axis only.
    /// </summary>
    private static void AddEdge(RectTransform panel, Vector2 min, Vector2 max, Vector2 offsetMin, Vector2 offsetMax, Vector2 axis)
    {
        RectTransform holder = NewRect("ResizeEdge", panel);
        holder.anchorMin = min;
        holder.anchorMax = max;
        holder.offsetMin = offsetMin;
        holder.offsetMax = offsetMax;
        // clear until lit
        Image grip = holder.gameObject.AddComponent<Image>();
        grip.color = new Color(Gold.r, Gold.g, Gold.b, 0f);
        Resize resize = holder.gameObject.AddComponent<Resize>();
        resize.Target = panel;
        resize.Grip = grip;
        resize.Axis = axis;
        resize.Rest = grip.color;
        resize.Lit = new Color(Gold.r, Gold.g, Gold.b, 0.45f);
    }

    /// <summary>Gives a component a minimum width, adding a layout element when it has none.</summary>
    private static void Squeeze(Component component, float min)
    {
        LayoutElement element = component.GetComponent<LayoutElement>();
        if (element == null)
        {
            element = component.gameObject.AddComponent<LayoutElement>();
        }
        element.minWidth = min;
    }

    /// <summary>
    /// Three diagonal lines toward the corner. HideAndDontSave keeps the generated texture and sprite
    /// out of the scene.
    /// </summary>
    private static Sprite MakeGrip()
    {
        const int Size = 32;
        Texture2D texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Bilinear;
        texture.hideFlags = HideFlags.HideAndDontSave;
        Color32[] pixels = new Color32[Size * Size];
        for (int y = 0; y < Size; y++)
        {
            for (int x = 0; x < Size; x++)
            {
                // Distance along the anti-diagonal from the top-right pixel row: x = 31, y = 0
                // gives 0, x = 0, y = 31 gives 62, so the lines at 6, 14 and 22 sit nearest that
                // corner.
                int along = (Size - 1 - x) + y;
                // each line fades over a pixel or so either side of its diagonal
                float light = 0f;
                foreach (int position in new[] { 6, 14, 22 })
                {
                    float distance = Mathf.Abs(along - position);
                    // Full strength within 0.6 of a line, fading to nothing at 1.6; a pixel at
                    // distance 1 gets 0.6, about 153 in alpha.
                    light = Mathf.Max(light, Mathf.Clamp01(1.6f - distance));
                }
                // Everything past 24 is cleared, so nothing beyond the third line's fade reaches
                // the middle of the texture.
                if (along > 24)
                {
                    light = 0f;
                }
                pixels[y * Size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(light * 255f));
            }
        }
        texture.SetPixels32(pixels);
        // The second argument frees the CPU copy of the pixels once uploaded; the texture cannot
        // be read or written from script afterwards.
        texture.Apply(false, true);
        Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, Size, Size), new Vector2(0.5f, 0.5f), 100f);
        sprite.hideFlags = HideFlags.HideAndDontSave;
        return sprite;
    }

    // the unqualified tail of a full key, for where only that is known
    private static string ShortKey(string key)
    {
        // A key with no slash is returned whole; null reads as empty. Only the first slash splits,
        // so "a/b/c" gives "b/c".
        int slash = (key ?? "").IndexOf('/');
        return slash >= 0 ? key.Substring(slash + 1) : (key ?? "");
    }

    // the section a full key belongs to
    private static string SectionOf(string key)
    {
        // A key with no slash has no section and gives empty; "a/b/c" gives "a".
        int slash = (key ?? "").IndexOf('/');
        return slash >= 0 ? key.Substring(0, slash) : "";
    }

    /// <summary>
    /// How a value is shown: hidden when the setting is secret, a placeholder when it is empty.
    /// </summary>
    private static string ShownValue(string key, string value)
    {
        string name = ShortKey(key);
        // Secret by the plugin's own list for the section, or by what the value looks like; either
        // one hides it.
        bool secret = Plugin.IsSecret(SectionOf(key), name) || HiddenValues.IsSecret(name, null, value);
        if (secret)
        {
            return Loc.T("panel_hidden_value");
        }
        // An empty value gets a placeholder so the line never shows a blank.
        return string.IsNullOrEmpty(value) ? Loc.T("panel_value_empty") : value;
    }

    /// <summary>What the server is enforcing, sorted by key.</summary>
    private static List<string> OverriddenNow()
    {
        if (!ConfigSync.RemoteSession)
        {
            return new List<string>();
        }
        // Ignore-case ordering, so the list order matches the case-insensitive key lookups used
        // elsewhere.
        return ConfigSync.OverriddenKeys.OrderBy(key => key, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>The settings yielded to another mod, still yielded.</summary>
    private static List<StepAside.Hit> AsideNow()
    {
        // Hits the player chose to keep are left out; only settings still yielded are listed.
        return StepAside.Current.Where(hit => !hit.Kept).ToList();
    }

    /// <summary>Whether there is anything for the server notes section at all.</summary>
    private static bool AnyServerNotes()
    {
        return OverriddenNow().Count > 0 || AsideNow().Count > 0;
    }

    /// <summary>
    /// The line on a setting's detail that says the server is deciding the value here in place of the
    /// one on screen, or that the player keeps a personal choice.
    /// </summary>
    private static string OverrideAbout(string key)
    {
        // A personal choice wins over an override note: the player keeps their own value for this
        // option even when the server's differs.
        if (ConfigSync.IsOption(key) && ConfigSync.OptionsFollowServer && PersonalChoice.IsPersonal(key))
        {
            return "\n<color=#7fbf7f>" + Loc.T("panel_about_personal") + "</color>";
        }
        if (!ConfigSync.IsOverridden(key))
        {
            // an option we follow: the value on screen is the player's, the server runs the game off its own
            string option = ConfigSync.OptionFollowsServer(key) ? ConfigSync.OptionEffectiveValue(key) : null;
            // Only a section/key with a non-empty section can be looked up in the local config;
            // anything else leaves the note out.
            string local = option != null && Plugin.Settings != null && key.IndexOf('/') > 0
                ? Plugin.Settings[new ConfigDefinition(key.Substring(0, key.IndexOf('/')), key.Substring(key.IndexOf('/') + 1))].GetSerializedValue()
                : null;
            // No note when either value is missing or both read the same, ignoring case.
            if (option == null || local == null || String.Equals(option, local, StringComparison.OrdinalIgnoreCase))
            {
                return "";
            }
            return "\n<color=#d9a441>" + Loc.T("panel_about_overridden", ShownValue(key, option), ShownValue(key, local)) + "</color>";
        }
        return "\n<color=#d9a441>" + Loc.T("panel_about_overridden", ShownValue(key, ConfigSync.EffectiveValue(key)),
            ShownValue(key, ConfigSync.OwnValue(key))) + "</color>";
    }

    /// <summary>
    /// The notes listing what the server is deciding and what is left to another mod, one line a setting.
    /// Only drawn when there is something to list.
    /// </summary>
    private static void ServerNotesCard(Transform parent)
    {
        List<string> overridden = OverriddenNow();
        List<StepAside.Hit> aside = AsideNow();
        if (overridden.Count == 0 && aside.Count == 0)
        {
            return;
        }

        Header(parent, Loc.T("panel_server_decides"));

        if (overridden.Count > 0)
        {
            Note(parent, Loc.Plural("panel_server_decides_note", overridden.Count));
            // At most ServerNotesShown lines are drawn; the count note below says how many were
            // left out.
            foreach (string key in overridden.Take(ServerNotesShown))
            {
                LabelCell(CardRow(parent, AreaListReach), ShortKey(key) + "\n<size=13><color=#a99bb0>"
                    + Loc.T("panel_server_says", ShownValue(key, ConfigSync.EffectiveValue(key))) + "   ·   "
                    + Loc.T("panel_yours_says", ShownValue(key, ConfigSync.OwnValue(key))) + "</color></size>");
            }
            if (overridden.Count > ServerNotesShown)
            {
                Note(parent, Loc.T("panel_showing_of", ServerNotesShown, overridden.Count));
            }
        }

        if (aside.Count > 0)
        {
            Note(parent, Loc.Plural("panel_aside_note", aside.Count));
            foreach (StepAside.Hit hit in aside)
            {
                LabelCell(CardRow(parent, AreaListReach), StepAside.FeatureName(hit) + "\n<size=13><color=#a99bb0>"
                    + Loc.T("panel_aside_for", hit.Mod) + "</color></size>");
            }
        }
    }

    /// <summary>
    /// Which top-level group each row belongs to, by its key. Built from SettingFeatures and MoreFeatures
    /// on first use; a key sits in one group only, the first group listing it taking it.
    /// </summary>
    private static Dictionary<string, int> FeatureOfKey
    {
        get
        {
            if (_featureOfKey != null)
            {
                return _featureOfKey;
            }
            Dictionary<string, int> built = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Built-in groups come first, then the mods' own, so the index a key maps to agrees
            // with FeatureAt.
            for (int feature = 0; feature < SettingFeatures.Length + MoreFeatures.Count; feature++)
            {
                string[] names = FeatureAt(feature);
                // The first two entries of each group are its id and its section, not keys.
                for (int i = 2; i < names.Length; i++)
                {
                    // The first group listing a key keeps it; a later group naming it again is
                    // ignored for that key.
                    if (!built.ContainsKey(names[i]))
                    {
                        built[names[i]] = feature;
                    }
                }
            }
            _featureOfKey = built;
            return built;
        }
    }

    /// <summary>
    /// Puts another mod's own settings under a group of their own, after the built-in ones.
    ///
    /// <para>The title goes through Loc when given. Keys may be written as section/key or as the bare
    /// key; only the key is kept. A key already listed by an earlier group stays there. Calling this
    /// again with the same group id replaces the earlier group.</para>
    /// </summary>
    internal static void AddGroup(string id, string titleKey, IEnumerable<string> keys)
    {
        if (string.IsNullOrEmpty(id) || keys == null)
        {
            return;
        }
        // Same shape as the built-in entries: id, an empty section, then keys from index 2 on.
        List<string> definition = new List<string> { id, "" };
        foreach (string key in keys)
        {
            // kept as the bare key, since FeatureOfKey matches by key rather than section/key
            if (!string.IsNullOrEmpty(key))
            {
                int slash = key.IndexOf('/');
                definition.Add(slash >= 0 ? key.Substring(slash + 1) : key);
            }
        }
        // A group with no usable key is not added, and an earlier group with this id is left as it
        // was.
        if (definition.Count < 3)
        {
            return;
        }
        // Walked from the end so removals do not shift indices still to be checked; titles are
        // removed alongside to keep the two lists paired.
        for (int i = MoreFeatures.Count - 1; i >= 0; i--)
        {
            if (String.Equals(MoreFeatures[i][0], id, StringComparison.Ordinal))
            {
                MoreFeatures.RemoveAt(i);
                MoreTitles.RemoveAt(i);
            }
        }
        MoreFeatures.Add(definition.ToArray());
        MoreTitles.Add(titleKey ?? "");
        // Cleared so the key-to-group map is rebuilt with the new group on next use.
        _featureOfKey = null;
    }

    // the entry as the feature catalogue reads it followed by the mods' own, so indices here mean the
    // same thing everywhere this is asked
    private static string[] FeatureAt(int feature)
    {
        return feature < SettingFeatures.Length
            ? SettingFeatures[feature]
            : MoreFeatures[feature - SettingFeatures.Length];
    }

    private static string FeatureTitle(int feature)
    {
        if (feature < SettingFeatures.Length)
        {
            // A built-in group's title token is its id with dashes turned to underscores, after
            // "fgrp_".
            return Loc.T("fgrp_" + SettingFeatures[feature][0].Replace('-', '_'));
        }
        // a group a mod asked for reads its own title, falling back to the group id when none was given
        string titleKey = MoreTitles[feature - SettingFeatures.Length];
        return string.IsNullOrEmpty(titleKey) ? MoreFeatures[feature - SettingFeatures.Length][0] : Loc.T(titleKey);
    }

    // the top-level group a row belongs to, or -1
    private static int FeatureOf(SettingRow row)
    {
        if (row.Mod.Ours)
        {
            // a home entry that names a feature decides; otherwise the key's listing does
            if (HomeOfKey.TryGetValue(row.Definition.Key ?? "", out int[] home) && home[0] >= 0)
            {
                return home[0];
            }
            // Key settings are never placed in a group, and our rows never land in a group another
            // mod added.
            return IsKeySetting(row) || !FeatureOfKey.TryGetValue(row.Definition.Key ?? "", out int feature) || feature >= SettingFeatures.Length
                ? -1 : feature;
        }
        // someone else's mod, only in a group of their own; a key nobody listed stays where their mod put it
        if (MoreFeatures.Count == 0 || IsKeySetting(row))
        {
            return -1;
        }
        if (!FeatureOfKey.TryGetValue(row.Definition.Key ?? "", out int theirs))
        {
            return -1;
        }
        // a group of their own only counts once that mod is known
        return theirs >= SettingFeatures.Length && CysaRa.Api.MidgardApi.Knows(row.Mod.Guid) ? theirs : -1;
    }

    /// <summary>The index of each subgroup in SettingSubgroups, by its name.</summary>
    private static Dictionary<string, int> SubgroupIndex
    {
        get
        {
            if (_subgroupIndex != null)
            {
                return _subgroupIndex;
            }
            Dictionary<string, int> built = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < SettingSubgroups.Length; i++)
            {
                built[SettingSubgroups[i][0]] = i;
            }
            _subgroupIndex = built;
            return built;
        }
    }

    /// <summary>
    /// Where each setting named in SettingHomes belongs, by key: its feature (or -1 when the entry names
    /// none we know), its subgroup and its place in the table. Entries naming an unknown subgroup are left out.
    /// </summary>
    private static Dictionary<string, int[]> HomeOfKey
    {
        get
        {
            if (_homeOfKey != null)
            {
                return _homeOfKey;
            }
            Dictionary<string, int> features = new Dictionary<string, int>(StringComparer.Ordinal);
            // Walked backwards so that when two entries share an id, the earliest index is the one
            // kept.
            for (int i = SettingFeatures.Length - 1; i >= 0; i--)
            {
                features[SettingFeatures[i][0]] = i;
            }
            Dictionary<string, int[]> built = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);
            for (int order = 0; order < SettingHomes.Length; order++)
            {
                string[] entry = SettingHomes[order];
                // An entry whose subgroup is unknown is skipped entirely, so its key falls back to
                // the feature and section rules.
                if (!SubgroupIndex.TryGetValue(entry[2], out int sub))
                {
                    continue;
                }
                // Index 0 is the feature or -1, 1 the subgroup, 2 the entry's place in
                // SettingHomes, which HomeRank sorts by.
                built[entry[0]] = new[] { features.TryGetValue(entry[1], out int yes) ? yes : -1, sub, order };
            }
            _homeOfKey = built;
            return built;
        }
    }

    // the subgroup a setting was named for by its key, else the one its feature was, else the one its
    // section was, else none
    private static int SubgroupOf(SettingRow row)
    {
        if (!row.Mod.Ours)
        {
            return -1;
        }
        if (HomeOfKey.TryGetValue(row.Definition.Key ?? "", out int[] home))
        {
            return home[1];
        }
        int feature = FeatureOf(row);
        if (feature >= 0 && feature < SettingFeatures.Length
            && SubgroupOfFeature.TryGetValue(SettingFeatures[feature][0], out string named)
            && SubgroupIndex.TryGetValue(named, out int byFeature))
        {
            return byFeature;
        }
        return SubgroupOfSection.TryGetValue(row.Definition.Section ?? "", out string subName)
            && SubgroupIndex.TryGetValue(subName, out int bySection) ? bySection : -1;
    }

    // where a setting sits in the home table; settings it does not name go behind the named ones
    private static int HomeRank(SettingRow row)
    {
        return row.Mod.Ours && HomeOfKey.TryGetValue(row.Definition.Key ?? "", out int[] home)
            ? home[2] : int.MaxValue;
    }

    // the title of the subgroup a setting sits under, or empty
    private static string SubgroupTitle(SettingRow row)
    {
        int subgroup = SubgroupOf(row);
        return subgroup < 0 ? "" : Loc.T(SettingSubgroups[subgroup][0]);
    }

    // the token of a subgroup's line: the subgroup token with an "l" put before its first underscore
    private static string LineToken(string token)
    {
        int at = token.IndexOf('_');
        // A token with no underscore, or one starting with it, is returned unchanged; "abc_x"
        // gives "abcl_x".
        return at <= 0 ? token : token.Substring(0, at) + "l" + token.Substring(at);
    }

    // where a row's key sits in its feature's entry, or past the end when the entry does not list it
    private static int KeyRank(int feature, SettingRow row)
    {
        string[] names = FeatureAt(feature);
        for (int i = 2; i < names.Length; i++)
        {
            if (string.Equals(names[i], row.Definition.Key, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }
        // Past every listed key, so unlisted rows sort last in their group.
        return names.Length;
    }

    /// <summary>
    /// The setting a group is built around, the first key its entry lists, among our rows; null when
    /// there is none.
    /// </summary>
    private static SettingRow MainOf(int feature)
    {
        // Index 2 is the first key, so every entry reaching here has at least one key.
        if (feature < 0 || _ourRows == null || !_ourRows.TryGetValue(FeatureAt(feature)[2], out SettingRow row))
        {
            return null;
        }
        return row;
    }

    private static bool IsBool(SettingRow row)
    {
        return row.Entry.SettingType == typeof(bool);
    }

    /// <summary>
    /// Whether a setting is switched on, by what it shows, its fallback and whether it is an option.
    /// </summary>
    private static bool IsOn(SettingRow row)
    {
        // With no fallback yet, Changed is run first so OnValue has one to compare against.
        if (row.Fallback == null)
        {
            Changed(row);
        }
        return OnValue(row.Shown, row.Fallback, IsBool(row), ConfigSync.IsOption(Full(row.Definition)));
    }

    /// <summary>
    /// Whether a switch reads as on. A bool is on when it is true. Otherwise a value is off when it is an
    /// off word or zero; on when it differs from the fallback; and when it equals the fallback, on only
    /// for an option whose fallback is not itself off.
    /// </summary>
    internal static bool OnValue(string shown, string vanilla, bool isBool, bool option)
    {
        string text = (shown ?? "").Trim();
        if (isBool)
        {
            return string.Equals(text, "true", StringComparison.OrdinalIgnoreCase);
        }
        if (OffWord(text))
        {
            return false;
        }
        // && binds tighter than ||: a value differing from the fallback is on; an equal one is on
        // only for an option whose fallback is not off.
        return !Same(text, vanilla) || option && !OffWord(vanilla);
    }

    // whether a value reads as off: one of the off words, or a number that is zero; parsed with the
    // invariant culture so the result does not depend on the player's locale
    private static bool OffWord(string value)
    {
        string text = (value ?? "").Trim();
        foreach (string word in OffWords)
        {
            if (string.Equals(text, word, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        // Anything within a millionth of zero counts as zero, so "0.0" and "-0" read as off.
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number)
            && Math.Abs(number) < 0.000001;
    }

    // whether a row belongs to the new skills group
    private static bool InSkillSet(SettingRow row)
    {
        int feature = FeatureOf(row);
        return feature >= 0 && feature < SettingFeatures.Length && SettingFeatures[feature][0] == SkillSet;
    }

    // the nearest skill switch listed at or before the row's place in its feature's entry
    private static SettingRow SkillSwitchOf(int feature, SettingRow row)
    {
        string[] names = FeatureAt(feature);
        // Starts at the row's own place, clamped to the last key when the row is unlisted, so an
        // unlisted row takes the last skill switch.
        for (int i = Mathf.Min(KeyRank(feature, row), names.Length - 1); i >= 2; i--)
        {
            // The switch must also be among our rows; a listed switch with no row is passed over.
            if (SkillSwitches.Contains(names[i]) && _ourRows != null && _ourRows.TryGetValue(names[i], out SettingRow skill))
            {
                return skill;
            }
        }
        return null;
    }

    /// <summary>
    /// Whether a row's group is switched on: in the skills group the row's own skill switch; otherwise
    /// the group's main setting, else its main switch read from the config, else the row itself.
    /// </summary>
    private static bool SwitchedOn(SettingRow row)
    {
        int feature = FeatureOf(row);
        if (InSkillSet(row))
        {
            // With no skill switch above it, the row is its own switch.
            return IsOn(SkillSwitchOf(feature, row) ?? row);
        }
        SettingRow main = MainOf(feature);
        if (main != null)
        {
            return IsOn(main);
        }
        // A group with no main row in view still reads its switch straight from the config.
        if (feature >= 0 && MainSwitch(feature, out bool onSwitch))
        {
            return onSwitch;
        }
        return IsOn(row);
    }

    /// <summary>
    /// The switch a group's own entry names, when it is a bool setting of ours: the server's value when
    /// there is one, else the config's.
    /// </summary>
    private static bool MainSwitch(int feature, out bool on)
    {
        on = false;
        string[] names = FeatureAt(feature);
        // An entry needs a section and a first key to name a switch.
        if (names.Length < 3 || Plugin.Settings == null)
        {
            return false;
        }
        ConfigDefinition definition = new ConfigDefinition(names[1], names[2]);
        if (!Plugin.Settings.ContainsKey(definition) || Plugin.Settings[definition].SettingType != typeof(bool))
        {
            return false;
        }
        // The server's value wins when it gives one; the local config is the fallback, then empty,
        // which reads as off.
        string serialized = ConfigSync.EffectiveValue(names[1] + "/" + names[2])
            ?? Plugin.Settings[definition].BoxedValue?.ToString() ?? "";
        on = string.Equals(serialized.Trim(), "true", StringComparison.OrdinalIgnoreCase);
        return true;
    }

    /// <summary>
    /// Indexes our own mod's rows by key, once per rebuild rather than once for each group.
    /// </summary>
    private static void KnowOurRows(IEnumerable<ModConfig> mods, Dictionary<ModConfig, List<SettingRow>> rows)
    {
        _ourRows = new Dictionary<string, SettingRow>(StringComparer.OrdinalIgnoreCase);
        foreach (ModConfig mod in mods)
        {
            if (!mod.Ours)
            {
                continue;
            }
            foreach (SettingRow row in rows[mod])
            {
                // A later row with the same key, ignoring case, replaces the earlier one.
                _ourRows[row.Definition.Key ?? ""] = row;
            }
        }
    }

    private static string PlayerKey(string prefix)
    {
        // the saved layout belongs to the character playing, so two characters do not pick each other's
        // panel back up
        string player = "any";
        try
        {
            PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            // An id of zero is treated as no character.
            if (profile != null && profile.GetPlayerID() != 0)
            {
                player = profile.GetPlayerID().ToString(CultureInfo.InvariantCulture);
            }
        }
        catch (Exception)
        {
            player = "any";
        }
        return prefix + player;
    }

    // the open groups are read once per character; later calls for the same character keep what is
    // in memory
    private static void LoadFolds()
    {
        string owner = PlayerKey(FoldsPrefix);
        // Already read for this character: what is in memory is kept, including unsaved changes.
        if (owner == _foldsOwner)
        {
            return;
        }
        _foldsOwner = owner;
        Folds.Clear();
        // Reset before reading, so a missing or unreadable key leaves the default-open behaviour
        // in place.
        _foldsSaved = false;
        try
        {
            if (PlayerPrefs.HasKey(owner))
            {
                _foldsSaved = true;
                // An empty saved string still counts as saved, meaning no group is open.
                foreach (string item in PlayerPrefs.GetString(owner, "").Split(new[] { '\n' }))
                {
                    if (item.Length > 0)
                    {
                        Folds.Add(item);
                    }
                }
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogDebug("Could not read the admin panel groups: " + e.Message);
        }
    }

    private static void SaveFolds()
    {
        try
        {
            string owner = PlayerKey(FoldsPrefix);
            _foldsOwner = owner;
            // marked saved even when no group is left open, so the next read takes the saved answer
            _foldsSaved = true;
            PlayerPrefs.SetString(owner, string.Join("\n", Folds.ToArray()));
            PlayerPrefs.Save();
        }
        catch (Exception e)
        {
            Plugin.Log.LogDebug("Could not save the admin panel groups: " + e.Message);
        }
    }

    // whether a group is open: until the player has saved any folds, the first group on a page starts
    // open (feature and subgroup folds excepted); after that only what they opened is open
    private static bool FoldOpen(string id, bool first)
    {
        LoadFolds();
        // Feature folds start with "f|" and subgroup folds with "s|"; neither is ever opened by
        // default.
        if (!_foldsSaved && first && !id.StartsWith("f|", StringComparison.Ordinal) && !id.StartsWith("s|", StringComparison.Ordinal))
        {
            return true;
        }
        return Folds.Contains(id);
    }

    /// <summary>
    /// Whether a group shows in the redraw in progress: while expanding, every group not shut; otherwise
    /// what the player has open.
    /// </summary>
    private static bool Shown(string id, bool first)
    {
        if (!_expanding)
        {
            return FoldOpen(id, first);
        }
        return !Shut.Contains(id);
    }

    private static void Expanding(bool expand, string why)
    {
        _expanding = expand;
        // the shut groups belong to one reason for expanding, so they lapse when it ends or changes
        if (!expand || why != _shutFor)
        {
            Shut.Clear();
            _shutFor = why;
        }
    }

    /// <summary>
    /// Opens or shuts one group and redraws, scrolled where it was, with the focus put back on the
    /// group's header.
    /// </summary>
    private static void Toggle(string id, bool open)
    {
        LoadFolds();

        // while expanding the choice is kept only for this expansion rather than saved
        if (_expanding)
        {
            if (open)
            {
                Shut.Remove(id);
            }
            else
            {
                Shut.Add(id);
            }
        }
        else if (!_foldsSaved)
        {
            // the first click: what is open on screen is taken up as it stands
            Folds.Clear();
            foreach (KeyValuePair<string, GameObject> button in FoldButtons)
            {
                // Headers destroyed since their last draw are skipped.
                if (button.Value != null && button.Value.GetComponent<FoldMark>() != null && button.Value.GetComponent<FoldMark>().Open)
                {
                    Folds.Add(button.Key);
                }
            }
        }

        if (!_expanding)
        {
            if (open)
            {
                Folds.Add(id);
            }
            else
            {
                Folds.Remove(id);
            }
            SaveFolds();
        }

        if (_entryList == null)
        {
            return;
        }
        // Taken before the redraw, which rebuilds the list and would lose the scroll.
        Vector2 position = _entryList.anchoredPosition;
        FillSettings(GUIManager.Instance);
        // The layout must be settled now so the list's height is right for the clamp below.
        LayoutRebuilder.ForceRebuildLayoutImmediate(_entryList);
        // back to where it was, clamped, because a shut group can have taken the scroll past its end
        RectTransform viewport = _entryScroll != null ? _entryScroll.viewport : null;
        // With no viewport the position is kept as it was.
        float limit = viewport != null ? Mathf.Max(0, _entryList.rect.height - viewport.rect.height) : position.y;
        _entryList.anchoredPosition = new Vector2(position.x, Mathf.Clamp(position.y, 0, limit));

        // the redraw destroyed the clicked button, so the focus goes to the rebuilt header
        if (FoldButtons.TryGetValue(id, out GameObject header) && header != null && _panel != null)
        {
            ControllerUi.Focus(_panel, header);
        }
    }

    /// <summary>
    /// A group's header: a button with its open mark, name and row count, and a switch when it has one.
    /// </summary>
    private static void Fold(Transform parent, string id, string title, int count, string extra, bool open, bool sub, string lever = null)
    {
        RectTransform panel = NewRect("Fold", parent);
        Image image = panel.gameObject.AddComponent<Image>();
        image.sprite = Round;
        image.type = Image.Type.Sliced;
        image.color = Color.white;
        Button button = panel.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        // clear at rest, lit on hover and selection
        ColorBlock palette = button.colors;
        palette.normalColor = new Color(Card.r, Card.g, Card.b, 0f);
        palette.highlightedColor = Card;
        palette.pressedColor = CardLit;
        palette.selectedColor = Card;
        palette.colorMultiplier = 1f;
        palette.fadeDuration = 0.08f;
        button.colors = palette;
        string marker = open ? "-" : "+";
        // The count is written with the invariant culture so digits do not change with the
        // player's locale.
        string line = marker + "   " + title + "   <color=#a99bb0>" + count.ToString(CultureInfo.InvariantCulture) + "</color>" + extra;
        Text text = Label(panel, line, sub ? 14 : 15, sub ? TextColor : Gold, TextAnchor.MiddleLeft, false);
        text.fontStyle = sub ? FontStyle.Normal : FontStyle.Bold;
        // kept within the header, shrinking to fit rather than spilling out
        text.verticalOverflow = VerticalWrapMode.Truncate;
        text.horizontalOverflow = HorizontalWrapMode.Wrap;
        text.resizeTextForBestFit = true;
        text.resizeTextMinSize = 10;
        text.resizeTextMaxSize = sub ? 14 : 15;
        Stretch(text.rectTransform, sub ? 24f : 6f, 0f, 8f, 0f);
        Sized(panel, -1f, sub ? 26f : 30f, 1f);
        if (lever != null)
        {
            LeverOn(panel, text, lever, title);
        }

        // lets a later first click read back which groups are open
        panel.gameObject.AddComponent<FoldMark>().Open = open;

        string target = id;
        // Captured by value so the listener toggles the state as drawn, not whatever the locals
        // later hold.
        bool wanted = !open;
        // Focus is dropped before the toggle.
        button.onClick.AddListener(Unfocus);
        button.onClick.AddListener(() => Toggle(target, wanted));
        // A later header with the same id replaces the earlier entry.
        FoldButtons[id] = panel.gameObject;
    }

    // whether another setting may still be built in this redraw, counting it when so
    private static bool Budget()
    {
        // At most _settingShown settings are built per redraw.
        if (_built >= _settingShown)
        {
            return false;
        }
        _built++;
        return true;
    }

    /// <summary>
    /// Draws one setting into the list, or counts it as left over once the budget is spent.
    /// </summary>
    private static void Build(SettingRow row, bool client, bool admin)
    {
        if (!Budget())
        {
            // A setting over budget is counted, not drawn, so the panel can say how many were held
            // back.
            _left++;
            return;
        }

        try
        {
            SettingEntry(_entryList, row, client, admin);
        }
        catch (Exception e)
        {
            // A setting that fails to draw is reported and skipped, so one bad setting does not
            // stop the rest.
            Skip(row.Mod.Guid + " " + row.Definition.Section + "/" + row.Definition.Key, e.Message);
        }
    }

    /// <summary>A group's header id, from the mod and the group key or section.</summary>
    private static string TopId(SettingRow row)
    {
        // A row's group key wins over its section; with neither the id ends in an empty part.
        return "g|" + row.Mod.Guid + "|" + (GroupKeyOf(row) ?? row.Definition.Section ?? "");
    }

    /// <summary>
    /// A mod's settings, grouped and in order: each group is a header, and an open group draws its
    /// subgroups or parts below it. Once the budget is spent, open groups only add to the left over count.
    /// </summary>
    private static void Sections(List<SettingRow> list, bool client, bool admin)
    {
        bool first = true;
        foreach (IGrouping<string, SettingRow> section in list
            .OrderBy(GroupRank).ThenBy(HomeRank).ThenBy(row => row.Definition.Section, StringComparer.Ordinal).ThenBy(row => row.Definition.Key, StringComparer.Ordinal)
            .GroupBy(TopId))
        {
            List<SettingRow> rows = section.ToList();
            bool open = Shown(section.Key, first);
            // Only the first group of a mod's list can start open by default.
            first = false;

            // Once the budget is spent, no more headers are drawn; open groups still add their
            // rows to the left over count, shut ones add nothing.
            if (_left > 0)
            {
                if (open)
                {
                    _left += rows.Count;
                }
                continue;
            }

            string extra = ChangedNote(rows);
            // a group in a subgroup of ours carries its switch on the header
            bool inSubgroup = rows[0].Mod.Ours && SubgroupOf(rows[0]) >= 0;
            string lever = inSubgroup ? GroupKeyOf(rows[0]) : null;
            Fold(_entryList, section.Key, GroupName(rows[0]), rows.Count, extra, open, false, lever);
            if (!open)
            {
                continue;
            }
            if (rows[0].Mod.Ours && SubgroupOf(rows[0]) >= 0)
            {
                string named = GroupKeyOf(rows[0]);
                // the group's descriptive line under its header, except while expanding
                if (!_expanding && named != null)
                {
                    // 22 is passed to FoldLine as given.
                    FoldLine(Loc.T(LineToken(named)), 22);
                }
                Subgroups(section.Key, rows, client, admin);
            }
            else
            {
                Parts(section.Key, rows, client, admin);
            }
        }
    }
}
