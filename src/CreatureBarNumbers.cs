using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Writes a creature's health as numbers or a percent on its hud bar.
    /// It is only a view: nothing goes over the wire. Every read is guarded
    /// by the setting first, so with it off nothing is drawn.
    /// </summary>
    [HarmonyPatch]
    internal static class CreatureBarNumbers
    {
        internal const string SettingKey = "1 - Quality of Life/Health on creature bars";
        private const string LabelName = "CysaRaHealthNumbers";

        internal static ConfigEntry<string> Mode;

        private static readonly FieldInfo Huds = AccessTools.Field(typeof(EnemyHud), "m_huds");
        private static AccessTools.FieldRef<object, GameObject> _gui;
        private static AccessTools.FieldRef<object, TextMeshProUGUI> _name;
        private static AccessTools.FieldRef<object, bool> _mount;
        private static AccessTools.FieldRef<object, Character> _character;
        private static bool _looked;
        private static bool _made;
        private static float _nextPrune;
        private static bool _told;

        private static readonly Dictionary<object, Bar> Bars = new Dictionary<object, Bar>();
        private static readonly List<object> Gone = new List<object>();

        private sealed class Bar
        {
            public GameObject Gui;
            public Transform Health;
            public TMP_Text Label;
            public bool Mount;
            public bool Looked;
            /// <summary>
            /// A Mode that is never -1, 1 or 2 makes the first Show always write.
            /// </summary>
            public int Mode = -1; // -1 until the first write, 1 numbers, 2 percent
            /// <summary>
            /// MinValue is never a ceiling of a clamped health, so the first compare in Show always
            /// fails.
            /// </summary>
            public int A = int.MinValue;
            public int B = int.MinValue;
        }

        // Anything that is not a known word reads as off rather than guessing.
        private static int Wanted
        {
            get
            {
                if (Mode == null || StepAside.IsAside(SettingKey)) return 0;
                switch (Mode.Value)
                {
                    case "Numbers": return 1;
                    case "Percent": return 2;
                    default:        return 0;
                }
            }
        }

        // EnemyHud's bars are purely a view, so this writes after the game has
        // drawn and never touches ZNet.
        [HarmonyPostfix, HarmonyPriority(Priority.Low), HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
        private static void Write(EnemyHud __instance)
        {
            int mode = Wanted;
            // A label already made has to be hidden when the setting goes off, so the loop still
            // runs after _made is set.
            if (mode == 0 && !_made) return;   // turned off before a label was ever made,
            if (Huds == null || __instance == null) return; // which restores exactly as it was

            try
            {
                var map = Huds.GetValue(__instance) as IDictionary;
                if (map == null) return;
                Prune();

                foreach (object entry in map.Values)
                {
                    if (entry == null) continue;
                    // Fields are looked up once from the first entry's type, taking every entry to
                    // be of that type.
                    if (!_looked)
                    {
                        _looked = true;
                        Type t = entry.GetType();
                        _gui = Ref<GameObject>(t, "m_gui");
                        _name = Ref<TextMeshProUGUI>(t, "m_name");
                        _mount = Ref<bool>(t, "m_isMount");
                        _character = Ref<Character>(t, "m_character");
                    }
                    // With no gui or character field nothing can be drawn, so the whole pass
                    // stops, not just this entry.
                    if (_gui == null || _character == null) return; // the game's fields are gone

                    Character c = _character(entry);
                    if (c == null) continue;

                    GameObject gui = _gui(entry);
                    if (gui == null || !gui.activeSelf) continue; // off screen or hidden

                    Bar bar;
                    // A new gui for the same entry means the old label went with the old object,
                    // so the cache for it starts over.
                    if (!Bars.TryGetValue(entry, out bar) || bar.Gui != gui)
                    {
                        bar = new Bar { Gui = gui, Mount = _mount != null && _mount(entry) };
                        Bars[entry] = bar;
                    }
                    // A mount's bar gets nothing here.
                    if (bar.Mount) continue;

                    if (bar.Health == null)
                    {
                        bar.Health = gui.transform.Find("Health");
                        if (bar.Health == null) continue; // vanilla has it; retried next draw if not
                        // The health transform is new, so the search for an existing label below
                        // must run again.
                        bar.Looked = false;
                    }
                    if (!bar.Looked)
                    {
                        bar.Looked = true;
                        // A label left from earlier under this name is reused, not made twice.
                        Transform old = bar.Health.Find(LabelName);
                        bar.Label = old != null ? old.GetComponent<TMP_Text>() : null;
                    }

                    if (mode == 0)
                    {
                        if (bar.Label != null && bar.Label.gameObject.activeSelf)
                            bar.Label.gameObject.SetActive(false);
                        continue;
                    }

                    if (bar.Label == null)
                    {
                        // A boss bar gets a larger largest font size.
                        bar.Label = Make(bar.Health, _name != null ? _name(entry) : null, c.IsBoss());
                        bar.Mode = -1; // let the first write below set a real number
                        if (bar.Label == null) continue;
                    }
                    TMP_Text text = bar.Label;
                    if (!text.gameObject.activeSelf) text.gameObject.SetActive(true);
                    Show(bar, c, mode);
                }
            }
            catch (Exception e)
            {
                // Once, not in the log every frame.
                if (!_told)
                {
                    _told = true;
                    Plugin.Log.LogWarning($"Health on creature bars could not write on a bar: {e.Message}");
                }
            }
        }

        private static AccessTools.FieldRef<object, T> Ref<T>(Type type, string field)
        {
            try { return AccessTools.Field(type, field) != null
                ? (AccessTools.FieldRef<object, T>)AccessTools.FieldRefAccess<T>(type, field) : null; }
            catch (Exception) { return null; } // one field gone: that field off, the rest still on
        }

        private static void Prune()
        {
            float now = Time.unscaledTime;
            if (now < _nextPrune) return;
            // Dead bars are swept at most every 5 real seconds, not every frame.
            _nextPrune = now + 5f;
            Gone.Clear();
            foreach (KeyValuePair<object, Bar> pair in Bars)
                if (pair.Value.Gui == null) Gone.Add(pair.Key);
            foreach (object k in Gone) Bars.Remove(k);
            Gone.Clear();
        }

        private static void Show(Bar bar, Character c, int mode)
        {
            // A floor of 1 keeps the percent from dividing by zero when the maximum reads 0.
            float max = Mathf.Max(1f, c.GetMaxHealth());
            float hp = Mathf.Clamp(c.GetHealth(), 0f, max);
            int a, b;
            // Rounds up, so 0.4 of 100 shows 1% and a creature still alive never shows 0.
            if (mode == 2) { a = Mathf.CeilToInt(hp / max * 100f); b = 0; }
            else { a = Mathf.CeilToInt(hp); b = Mathf.CeilToInt(max); }

            // The text only changes when the rounded numbers do, sparing a rebuild of the mesh
            // every frame.
            if (bar.Mode == mode && bar.A == a && bar.B == b) return;
            bar.Mode = mode; bar.A = a; bar.B = b;

            string text = mode == 2 ? a + "%" : a + " / " + b;
            if (bar.Label.text != text) bar.Label.text = text;
        }

        // Own rect over the whole bar, drawn last so it sits on top.
        private static TMP_Text Make(Transform health, TMP_Text name, bool boss)
        {
            var go = new GameObject(LabelName, typeof(RectTransform));
            go.transform.SetParent(health, false);
            go.transform.SetAsLastSibling();
            var rect = (RectTransform)go.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            // 6 units above and below the bar, so the text can stand taller than the thin bar.
            rect.offsetMin = new Vector2(0f, -6f);
            rect.offsetMax = new Vector2(0f, 6f);
            // Off while the text is added and set up.
            go.SetActive(false);

            var label = go.AddComponent<TextMeshProUGUI>();
            if (name != null)
            {
                label.font = name.font;
                label.fontSharedMaterial = name.fontSharedMaterial;
            }
            label.raycastTarget = false;
            label.alignment = TextAlignmentOptions.Center; // centered on the bar
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Overflow;
            label.enableAutoSizing = true;
            label.fontSizeMin = 6f;
            // The size can shrink down to 6 to fit the rect; 20 for bosses and 14 for the rest is
            // the largest.
            label.fontSizeMax = boss ? 20f : 14f;
            label.color = new Color(1f, 0.97f, 0.9f);
            go.SetActive(true);
            _made = true;
            return label;
        }
    }
}
