/*
 * Trims and orders the effect list before Hud.UpdateStatusEffects builds its rows, then reshapes
 * those rows after it. Hidden names come from the config, parsed only when its text changes, and
 * each effect's verdict is cached for a while. In compact mode Shape measures every row first,
 * then gives all rows the widest width and stacks them upward from the parent's height. Measure
 * styles each new row once and caches its layout inputs in Parts. Shape pairs rects[i] with
 * statusEffects[i], so it relies on the game building its rows from the list Choose left. When
 * compact mode goes off, rows shaped earlier are destroyed for the game to rebuild, and Roomy only
 * widens name boxes.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace CysaRa.Content
{
    /// <summary>
    /// Sizing and ordering for the status list: the pass that filters and
    /// sorts, the room made for names when the compact layout is off, and the
    /// compact layout itself.
    /// </summary>
    internal static partial class StatusList
    {
        /// <summary>
        /// Filled only by ReadHidden; the case-insensitive comparer lets "rested" hide "Rested".
        /// </summary>
        private static readonly HashSet<string> HiddenNames = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        // Cached per effect; the cache is dumped every ten seconds or once it
        // holds more than 256 entries.
        private static readonly Dictionary<StatusEffect, bool> HiddenSeen = new Dictionary<StatusEffect, bool>();
        /// <summary>
        /// Expiry time of the HiddenSeen cache, on the realtimeSinceStartup clock.
        /// </summary>
        private static float _hiddenSeenAt;
        /// <summary>
        /// Kept as a field so each RemoveAll reuses one delegate instead of making a new one from
        /// the method group.
        /// </summary>
        private static readonly Predicate<StatusEffect> Hides = Unwanted;

        private static bool Unwanted(StatusEffect effect)
        {
            if (effect == null || HiddenNames.Count == 0) return false;

            float now = Time.realtimeSinceStartup;
            // Example: the first call sees an expiry of 0, so at now = 5 the cache is cleared and
            // the expiry becomes 15. It then holds until now reaches 15. The last test also clears
            // it if the expiry is more than ten seconds ahead of the clock.
            if (HiddenSeen.Count > 256 || now >= _hiddenSeenAt || _hiddenSeenAt - now > 10f)
            {
                HiddenSeen.Clear();
                _hiddenSeenAt = now + 10f;
            }

            bool hidden;
            if (!HiddenSeen.TryGetValue(effect, out hidden))
            {
                // Only a cache miss pays for the string work and the localization lookup in
                // IsHidden.
                hidden = IsHidden(effect);
                HiddenSeen[effect] = hidden;
            }

            return hidden;
        }

        private static bool IsHidden(StatusEffect effect)
        {
            if (effect == null || HiddenNames.Count == 0) return false;

            // Four forms are tried: the object name, the same name without its "(Clone)" suffix
            // ("Rested(Clone)" becomes "Rested"), the m_name token, and that token localized.
            return HiddenNames.Contains(effect.name)
                || HiddenNames.Contains(effect.name.Replace("(Clone)", "").Trim())
                || HiddenNames.Contains(effect.m_name)
                // The player-facing label matches too.
                || HiddenNames.Contains(Localization.instance != null ? Localization.instance.Localize(effect.m_name) : effect.m_name);
        }

        // One copy per source material, with an outline, a thicker face and an
        // underlay where the shader has them.
        private static Material Outlined(Material from)
        {
            if (from == null) return null;

            Material outlined;
            // The null test also catches a copy Unity has destroyed, which is then rebuilt and
            // stored again.
            if (Outlines.TryGetValue(from, out outlined) && outlined != null) return outlined;

            // Our own copies are never keys — without this one would be
            // copied again when asked for the asset it was copied from.
            if (Outlines.ContainsValue(from)) return from;

            // The copy carries the source's shader and properties, so only the effect settings
            // below differ.
            outlined = new Material(from) { name = from.name + " CysaRa status" };

            // Each block runs only where the shader has the property, so other shaders get a plain
            // copy.
            if (outlined.HasProperty("_OutlineWidth"))
            {
                outlined.EnableKeyword("OUTLINE_ON");
                outlined.SetFloat("_OutlineWidth", 0.3f);
                outlined.SetColor("_OutlineColor", new Color(0f, 0f, 0f, 0.95f));
            }

            if (outlined.HasProperty("_FaceDilate")) outlined.SetFloat("_FaceDilate", 0.25f);

            if (outlined.HasProperty("_UnderlayColor"))
            {
                outlined.EnableKeyword("UNDERLAY_ON");
                outlined.SetColor("_UnderlayColor", new Color(0f, 0f, 0f, 0.6f));
                outlined.SetFloat("_UnderlayOffsetX", 0.6f);
                outlined.SetFloat("_UnderlayOffsetY", -0.6f);
                outlined.SetFloat("_UnderlayDilate", 0.3f);
                outlined.SetFloat("_UnderlaySoftness", 0.35f);
            }

            // Keyed by the source material, so texts sharing one font material also share one
            // copy.
            Outlines[from] = outlined;

            return outlined;
        }

        private static void ReadHidden()
        {
            // A missing entry or a null value counts as empty, and the ordinal compare with the
            // last text skips parsing when nothing changed.
            string text = Hidden == null ? "" : Hidden.Value ?? "";
            if (string.Equals(text, _hiddenFrom, StringComparison.Ordinal)) return;

            _hiddenFrom = text;
            HiddenNames.Clear();
            // Old verdicts belong to the old name set, so the cache is cleared with it.
            HiddenSeen.Clear();
            // Example: " Rested ; ,Wet" yields "Rested" and "Wet"; entries that are blank after
            // trimming are dropped.
            foreach (string raw in text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string name = raw.Trim();
                if (name.Length != 0) HiddenNames.Add(name);
            }
        }

        /// <summary>
        /// Trims and orders the list before the game builds its rows.
        ///
        /// Hidden names are always removed; with the compact layout, hidden
        /// effects go too and the rest is sorted by time left.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Hud), "UpdateStatusEffects")]
        private static void Choose(List<StatusEffect> statusEffects)
        {
            if (statusEffects == null) return;

            ReadHidden();
            // This runs whether or not the compact layout is on.
            if (HiddenNames.Count != 0) statusEffects.RemoveAll(Hides);

            if (!CompactOn) return;

            // Null entries and effects flagged m_hidden are removed only for the compact layout.
            statusEffects.RemoveAll(x => x == null || x.m_hidden);

            // Descending; effects without a timer count as the longest.
            statusEffects.Sort((a, b) =>
            {
                // Example: remaining times of 12 and 5 plus one untimed effect sort as untimed,
                // 12, 5, because b is compared with a.
                float ta = a.m_ttl > 0f ? a.GetRemaningTime() : float.MaxValue;
                float tb = b.m_ttl > 0f ? b.GetRemaningTime() : float.MaxValue;
                return tb.CompareTo(ta);
            });
        }

        // Without the compact layout the game's rows keep their place; the
        // name only gets a wrapped, autosized box as wide as the spacing.
        private static void Roomy(Hud hud, List<RectTransform> rects)
        {
            // Example: a spacing of 100 gives a width of 96; a spacing of 20 gives the floor of
            // 30.
            float wrap = Mathf.Max(Icon, hud.m_statusEffectSpacing - 4f);

            foreach (RectTransform rect in rects)
            {
                if (rect == null) continue;

                TMP_Text text = FirstText(rect);
                if (text == null) continue;
                // A time text that is not a direct child of the row is left alone.
                if (text.transform.parent != rect && text.gameObject.name == "TimeText") continue;

                // A box already wrapping at this width is skipped, so settled rows are not
                // rewritten every frame.
                if (text.textWrappingMode == TextWrappingModes.Normal && Mathf.Approximately(text.rectTransform.sizeDelta.x, wrap)) continue;

                text.textWrappingMode = TextWrappingModes.Normal;
                text.overflowMode = TextOverflowModes.Overflow;
                text.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, wrap);

                // Autosizing is enabled only once. Example: a font size of 20 keeps 20 as the
                // maximum with a minimum of 14; a size of 10 gets the floor of 8.
                if (!text.enableAutoSizing)
                {
                    text.fontSizeMax = text.fontSize;
                    text.fontSizeMin = Mathf.Max(8f, text.fontSize * 0.7f);
                    text.enableAutoSizing = true;
                }
            }
        }

        // Runs after Hud.UpdateStatusEffects, so it has the final word on the
        // rows' scale, size and place.
        [HarmonyPostfix, HarmonyPatch(typeof(Hud), "UpdateStatusEffects")]
        private static void Shape(Hud __instance, List<StatusEffect> statusEffects)
        {
            // Shown is null when the m_statusEffects field could not be reached.
            if (Shown == null || __instance == null) return;

            List<RectTransform> rects = Shown(__instance);
            if (rects == null) return;

            if (!CompactOn)
            {
                // _shaped is set only by a compact frame. The rows are destroyed and the list
                // cleared so the game builds fresh ones, and Styled is cleared so they are styled
                // again if compact returns.
                if (_shaped)
                {
                    _shaped = false;
                    foreach (RectTransform rect in rects)
                    {
                        if (rect != null) UnityEngine.Object.Destroy(rect.gameObject);
                    }

                    rects.Clear();
                    Styled.Clear();
                }

                Roomy(__instance, rects);

                return;
            }

            _shaped = true;

            if (statusEffects == null) return;
            float size = Size;
            bool bare = Bare;

            // Taking the smaller count keeps both lists in range when their lengths differ.
            int count = Mathf.Min(rects.Count, statusEffects.Count);
            float widest = 0f;

            for (int i = 0; i < count; i++)
            {
                RectTransform rect = rects[i];
                if (rect == null || statusEffects[i] == null) continue;

                // A first pass over all rows finds the widest one, so every row shares that width.
                widest = Mathf.Max(widest, Measure(rect));
            }

            RectTransform parent = RowsParent(rects) as RectTransform;
            // With no row parent the height is 0, and rows are placed below the origin.
            float height = parent != null ? parent.rect.height : 0f;

            for (int i = 0; i < count; i++)
            {
                RectTransform rect = rects[i];
                StatusEffect effect = statusEffects[i];
                if (rect == null || effect == null) continue;

                Vector3 scale = Vector3.one * size;
                // Written only when different, so an unchanged row is left as it is each frame.
                if (rect.localScale != scale) rect.localScale = scale;

                Vector2 shape = new Vector2(widest, Row);
                if (rect.sizeDelta != shape) rect.sizeDelta = shape;

                // Example: a parent height of 600 and a size of 0.75 put row 0 at y 570 and row 1
                // at y 540. Each scaled row is 30 tall.
                Vector2 place = new Vector2(-4f, height - (i + 1) * Row * size);
                if (rect.anchoredPosition != place) rect.anchoredPosition = place;

                Plain(rect, effect, bare);

                // Only icon rows of timed effects without m_flashIcon get the icon flash here.
                if (bare || effect.m_ttl <= 0f || effect.m_flashIcon) continue;

                float remaining = effect.GetRemaningTime();
                // The flash window is strictly between 0 and FlashSeconds.
                if (remaining <= 0f || remaining >= FlashSeconds) continue;

                Parts parts = PartsFor(rect);
                if (parts.Icon == null)
                {
                    Transform icon = rect.Find("Icon");
                    parts.Icon = icon != null ? icon.GetComponent<Image>() : null;
                }

                Image image = parts.Icon;
                if (image != null)
                {
                    // The sine of Time.time × 8 changes sign about every 0.39 s, swapping
                    // orange-red and white.
                    image.color = Mathf.Sin(Time.time * 8f) > 0f
                        ? new Color(1f, 0.55f, 0.4f, 1f)
                        : Color.white;
                }
            }

            // Past 64 entries the set is emptied, so the next Measure restyles each row and drops
            // its cached measure.
            if (Styled.Count > 64) Styled.Clear();
        }

        /// <summary>
        /// Hides the icon and cooldown in text-only rows, and there flashes
        /// the name when the effect is about to run out.
        /// </summary>
        private static void Plain(RectTransform rect, StatusEffect effect, bool bare)
        {
            Parts parts = PartsFor(rect);
            if (parts.Icon == null)
            {
                Transform icon = rect.Find("Icon");
                parts.Icon = icon != null ? icon.GetComponent<Image>() : null;
            }

            // The icon is toggled only when its state disagrees with the mode.
            if (parts.Icon != null && parts.Icon.enabled == bare) parts.Icon.enabled = !bare;

            if (!bare)
            {
                // Paints a name left flashing by the text-only mode back white.
                if (parts.Bare && parts.Name != null) parts.Name.color = Color.white;
                parts.Bare = false;
                return;
            }

            parts.Bare = true;

            Transform badge = rect.Find("Cooldown");
            if (badge != null && badge.gameObject.activeSelf) badge.gameObject.SetActive(false);

            if (parts.Name != null)
            {
                // An untimed effect counts as 0 left, so only m_flashIcon can make its name flash.
                float remaining = effect.m_ttl > 0f ? effect.GetRemaningTime() : 0f;
                bool flash = effect.m_flashIcon ||
                    effect.m_ttl > 0f && remaining > 0f && remaining < FlashSeconds;

                parts.Name.color = flash && Mathf.Sin(Time.time * 8f) > 0f
                    ? new Color(1f, 0.55f, 0.4f, 1f)
                    : Color.white;
            }
        }

        /// <summary>
        /// The first live row's parent stands for all rows; with no live row the result is null.
        /// </summary>
        private static Transform RowsParent(List<RectTransform> rects)
        {
            foreach (RectTransform rect in rects)
            {
                if (rect != null) return rect.parent;
            }

            return null;
        }

        private static float Measure(RectTransform rect)
        {
            Parts parts = PartsFor(rect);
            // The lookup is repeated while both texts are missing, so children that appear later
            // are still found.
            if (!parts.Looked || (parts.Name == null && parts.Time == null))
            {
                parts.Looked = true;
                parts.Measured = false;

                Transform timeChild = rect.Find("TimeText");
                parts.Time = timeChild != null ? timeChild.GetComponent<TMP_Text>() : null;

                // Looked up by name, with the first text child as a fallback.
                Transform nameChild = rect.Find("Name");
                parts.Name = nameChild != null ? nameChild.GetComponent<TMP_Text>() : null;
                // The fallback can be the time text itself, which is why Style checks that time is
                // not name.
                if (parts.Name == null) parts.Name = rect.GetComponentInChildren<TMP_Text>();
            }

            TMP_Text time = parts.Time;
            TMP_Text name = parts.Name;

            // Add succeeds only the first time a row is seen or after Styled was cleared, so
            // styling runs once and forces a fresh measure.
            if (Styled.Add(rect))
            {
                Style(rect, name, time);
                parts.Measured = false;
            }

            // The layout is redone only when something it depends on changed.
            string nameText = name != null ? name.text : null;
            bool timeOn = time != null && time.gameObject.activeSelf;
            string timeText = time != null ? time.text : null;
            bool bare = Bare;

            // Unchanged mode, time visibility and texts return the cached width without touching
            // the boxes.
            if (parts.Measured && bare == parts.Bare && timeOn == parts.TimeOn
                && string.Equals(nameText, parts.NameText, System.StringComparison.Ordinal)
                && string.Equals(timeText, parts.TimeText, System.StringComparison.Ordinal))
            {
                return parts.X;
            }

            // In icon mode the name starts at 37, which is the 30 px icon plus the 7 px gap.
            float x = bare ? 0f : Icon + Gap;

            if (name != null)
            {
                // Example: a preferred width of 120 gives a 122 box at x 37, and x becomes 159;
                // wider names stop at 340.
                float width = Mathf.Min(name.preferredWidth + 2f, NameMost);

                RectTransform box = name.rectTransform;
                box.sizeDelta = new Vector2(width, Row);
                box.anchoredPosition = new Vector2(x, 0f);
                x += width;
            }

            if (time != null && time.gameObject.activeSelf && !string.IsNullOrEmpty(time.text))
            {
                float width = time.preferredWidth + 2f;

                RectTransform box = time.rectTransform;
                box.sizeDelta = new Vector2(width, Row);
                // Example: continuing from x 159, a time with a preferred width of 40 sits at 167,
                // and the row width becomes 209.
                box.anchoredPosition = new Vector2(x + TimeGap, 0f);
                x += TimeGap + width;
            }

            parts.Measured = true;
            parts.NameText = nameText;
            parts.TimeText = timeText;
            parts.TimeOn = timeOn;
            parts.X = x;

            return x;
        }

        private static void Style(RectTransform rect, TMP_Text name, TMP_Text time)
        {
            // The bottom-right pivot matches Shape, which places rows by their bottom edge and
            // right side.
            rect.pivot = new Vector2(1f, 0f);

            // The icons move to the row's left end, about their own centre.
            foreach (string child in new[] { "Icon", "Cooldown" })
            {
                RectTransform box = rect.Find(child) as RectTransform;
                if (box == null) continue;

                box.anchorMin = new Vector2(0f, 0.5f);
                box.anchorMax = new Vector2(0f, 0.5f);
                box.pivot = new Vector2(0.5f, 0.5f);
                box.sizeDelta = new Vector2(Icon, Icon);
                // Anchored at the middle-left, centred 15 px in, a 30 px icon spans 0 to 30, so a
                // name at 37 leaves the 7 px gap.
                box.anchoredPosition = new Vector2(Icon / 2f, 0f);
            }

            // The game's time bar is not used by this layout.
            Transform timeBar = rect.Find("TimeBar");
            if (timeBar != null) timeBar.gameObject.SetActive(false);

            if (name != null) Line(name, NameFont, Color.white);
            // A time text that is the name's fallback keeps the name styling.
            if (time != null && time != name) Line(time, TimeFont, TimeColor);
        }

        // One left-aligned, bold, unwrapped line with an outlined material.
        private static void Line(TMP_Text text, float fontSize, Color color)
        {
            RectTransform box = text.rectTransform;
            box.anchorMin = new Vector2(0f, 0.5f);
            box.anchorMax = new Vector2(0f, 0.5f);
            // With the left-middle pivot, the anchoredPosition x set by Measure is the text's left
            // edge.
            box.pivot = new Vector2(0f, 0.5f);

            // Autosizing is turned off because Roomy may have enabled it while compact was off.
            text.enableAutoSizing = false;
            text.fontSize = fontSize;

            // The OR adds bold and keeps any styles the text already had.
            text.fontStyle |= FontStyles.Bold;

            text.alignment = TextAlignmentOptions.Left;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            // Unwrapped text that is wider than its box, such as a name capped at 340, is cut with
            // an ellipsis.
            text.overflowMode = TextOverflowModes.Ellipsis;
            text.richText = true;
            text.color = color;

            // Each text gets the shared outlined copy of its material.
            Material outlined = Outlined(text.fontSharedMaterial);
            if (outlined != null) text.fontSharedMaterial = outlined;
        }
    }
}
