using System;
using System.Collections.Generic;
using Jotunn.Managers;
using CysaRa.Api;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content;

/// <summary>
/// The API's progress bars, drawn on the stock hud: each registered bar gets its own small
/// canvas parented into the hud root, stacked upward from a fixed place, and is listed as a
/// spot in the HUD layout.
/// </summary>
internal static class ApiBars
{
    private sealed class Bar
    {
        internal BarSpec Spec;
        internal GameObject Root;
        internal RectTransform Rect;
        internal Image Fill;
        internal Text Word;
        /// <summary>
        /// The -1 and NaN start values never equal a real reading, so the first paint sets
        /// everything.
        /// </summary>
        internal float Share = -1f;
        internal string Said;
        internal float Value = float.NaN;
        internal float Max = float.NaN;
        internal bool Broken;
        internal float WordAt;
    }

    private static int _frame = -1;
    private static readonly List<Bar> Bars = new();

    /// <summary>
    /// At most how often, in seconds, an unchanged bar's word is read again.
    /// </summary>
    private const float WordEvery = 0.1f;

    /// <summary>
    /// An addon bar's spot prefix in the HUD layout (the full id is this plus the bar's own id).
    /// </summary>
    private const string SpotPrefix = "addon_";

    /// <summary>A bar's width and the height of its backing.</summary>
    private const float BarWide = 190f;
    private const float BarTall = 12f;

    /// <summary>
    /// The lowest bar's place above the hud root's bottom line, and the step per further bar.
    /// </summary>
    private const float Lowest = 208f;
    private const float Step = 32f;

    /// <summary>
    /// The localization key of a bar's caption token: the token without its <c>$mp_</c> or
    /// <c>$</c> prefix, or empty for an unnamed bar.
    /// </summary>
    internal static string KeyOf(string token)
    {
        if (string.IsNullOrEmpty(token))
        {
            return "";
        }
        const string prefix = "$mp_";
        if (token.StartsWith(prefix, StringComparison.Ordinal))
        {
            return token.Substring(prefix.Length);
        }
        // This indexes token[0] safely, because an empty token returned above.
        return token[0] == '$' ? token.Substring(1) : token;
    }

    /// <summary>
    /// Registers a bar, replacing any bar of the same id, and adds its spot to the HUD layout.
    /// </summary>
    internal static void Add(BarSpec spec)
    {
        if (spec == null || string.IsNullOrEmpty(spec.Id))
        {
            return;
        }
        // Removing first keeps ids unique, so a bar added again replaces the old one along with
        // its spot.
        Remove(spec.Id);
        Bars.Add(new Bar { Spec = spec });
        var id = spec.Id;
        // The id is copied into a local, so the lambda looks the bar up by id and never holds a
        // removed Bar.
        HudLayout.Add(new HudLayout.Spot { Id = SpotPrefix + id, NameKey = KeyOf(spec.LabelToken), Find = () => RectOf(id) });
    }

    /// <summary>Retires a bar (repeat calls are harmless), dropping its HUD spot.</summary>
    internal static void Remove(string id)
    {
        // Walks backward so RemoveAt does not skip entries.
        for (var i = Bars.Count - 1; i >= 0; i--)
        {
            if (string.Equals(Bars[i].Spec.Id, id, StringComparison.Ordinal))
            {
                if (Bars[i].Root != null)
                {
                    UnityEngine.Object.Destroy(Bars[i].Root);
                }
                Bars.RemoveAt(i);
                HudLayout.Drop(SpotPrefix + id);
            }
        }
    }

    /// <summary>
    /// The bar's live rect, or null while it has not been built.
    /// </summary>
    internal static RectTransform RectOf(string id)
    {
        foreach (var bar in Bars)
        {
            if (!string.Equals(bar.Spec.Id, id, StringComparison.Ordinal))
            {
                continue;
            }
            return bar.Root != null ? bar.Rect : null;
        }
        return null;
    }

    /// <summary>
    /// Clears every bar's widgets for a fresh hud; the next paint builds them again.
    /// </summary>
    internal static void Reset()
    {
        foreach (var bar in Bars)
        {
            if (bar.Root != null)
            {
                UnityEngine.Object.Destroy(bar.Root);
            }
            // Clears Root even if Destroy is deferred, so the next paint rebuilds the widgets.
            bar.Root = null;
            bar.Share = -1f;
            bar.Said = null;
        }
    }

    /// <summary>
    /// One paint of every bar, once per frame. A bar is up while the player is alive and out
    /// of the intro, the hud is shown, the build menu is shut, and its own condition is met.
    /// </summary>
    internal static void Tick()
    {
        if (Bars.Count == 0)
        {
            return;
        }
        var frame = Time.frameCount;
        // Tick can be called more than once a frame, but it paints only once.
        if (frame == _frame)
        {
            return;
        }
        _frame = frame;
        var player = Player.m_localPlayer;
        var shown = player != null && !player.IsDead() && !player.InIntro()
            && Hud.instance != null && !GUIManager.IsHeadless()
            && !Hud.IsUserHidden() && !Hud.IsPieceSelectionVisible();
        for (var i = 0; i < Bars.Count; i++)
        {
            var bar = Bars[i];
            // A broken bar stays skipped until it is added again, because Add makes a fresh Bar.
            if (bar.Broken)
            {
                continue;
            }
            try
            {
                Paint(bar, i, shown);
            }
            catch (Exception error)
            {
                // A failing bar stops painting and is hidden; the rest carry on.
                bar.Broken = true;
                if (bar.Root != null)
                {
                    bar.Root.SetActive(false);
                }
                // Only this bar is disabled; the loop carries on with the rest.
                MidgardApi.Tripped($"its {bar.Spec.Id} bar", error);
            }
        }
    }

    private static void Paint(Bar bar, int row, bool shown)
    {
        var spec = bar.Spec;
        // A hidden bar still keeps its widgets, so showing it again is cheap.
        if (!shown || spec.Visible != null && !spec.Visible())
        {
            if (bar.Root != null && bar.Root.activeSelf)
            {
                bar.Root.SetActive(false);
            }
            return;
        }
        if (bar.Root == null)
        {
            // Row is the bar's index in the list, so removing a bar does not shift built ones
            // until the next Reset.
            Build(bar, row);
            if (bar.Root == null)
            {
                return;
            }
        }
        if (!bar.Root.activeSelf)
        {
            bar.Root.SetActive(true);
        }
        var max = spec.Max != null ? spec.Max() : 1f;
        var value = spec.Value != null ? spec.Value() : 0f;
        // A maximum of zero or below shows an empty bar, which avoids dividing by zero.
        var share = max > 0f ? Mathf.Clamp01(value / max) : 0f;
        if (!Mathf.Approximately(share, bar.Share))
        {
            bar.Share = share;
            var rect = bar.Fill.rectTransform;
            // Fill spans the backing less its 2-pixel margins, so at share 0.5 it is 93 px wide.
            rect.sizeDelta = new Vector2((BarWide - 4f) * share, rect.sizeDelta.y);
        }
        if (bar.Fill.color != spec.Fill)
        {
            bar.Fill.color = spec.Fill;
        }
        var now = Time.unscaledTime;
        // An unchanged value is re-read at most every WordEvery seconds. The second clock check
        // forces a read if WordAt lies oddly far ahead.
        if (bar.Said != null && value == bar.Value && max == bar.Max && now < bar.WordAt && bar.WordAt - now <= WordEvery)
        {
            return;
        }
        bar.Value = value;
        bar.Max = max;
        bar.WordAt = now + WordEvery;
        var word = spec.Word != null ? spec.Word() : null;
        if (word == null)
        {
            // With no word callback, the caption is the localized label, or empty for an unnamed
            // bar.
            word = string.IsNullOrEmpty(spec.LabelToken) ? "" : Loc.T(KeyOf(spec.LabelToken));
        }
        if (bar.Word != null && word != bar.Said)
        {
            bar.Said = word;
            bar.Word.text = word;
        }
    }

    private static void Build(Bar bar, int row)
    {
        var gui = GUIManager.Instance;
        if (gui == null || Hud.instance == null || Hud.instance.m_rootObject == null)
        {
            return;
        }
        bar.Share = -1f;
        bar.Said = null;
        bar.Root = new GameObject("MP_AddonBar_" + bar.Spec.Id, typeof(RectTransform));
        bar.Root.transform.SetParent(Hud.instance.m_rootObject.transform, false);
        bar.Rect = bar.Root.GetComponent<RectTransform>();
        bar.Rect.anchorMin = new Vector2(0.5f, 0f);
        bar.Rect.anchorMax = new Vector2(0.5f, 0f);
        bar.Rect.pivot = new Vector2(0.5f, 0f);
        // Bars stack upward in 32-px steps; row 2 sits 272 px above the bottom.
        bar.Rect.anchoredPosition = new Vector2(0f, Lowest + Step * row);
        bar.Rect.sizeDelta = new Vector2(BarWide, 28f);
        var back = new GameObject("back", typeof(RectTransform), typeof(Image));
        back.transform.SetParent(bar.Root.transform, false);
        var backRect = back.GetComponent<RectTransform>();
        backRect.anchorMin = new Vector2(0f, 0f);
        backRect.anchorMax = new Vector2(1f, 0f);
        backRect.pivot = new Vector2(0.5f, 0f);
        backRect.offsetMin = new Vector2(0f, 0f);
        backRect.offsetMax = new Vector2(0f, BarTall);
        back.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.55f);
        var fill = new GameObject("fill", typeof(RectTransform), typeof(Image));
        fill.transform.SetParent(back.transform, false);
        var fillRect = fill.GetComponent<RectTransform>();
        fillRect.anchorMin = new Vector2(0f, 0f);
        fillRect.anchorMax = new Vector2(0f, 1f);
        fillRect.pivot = new Vector2(0f, 0.5f);
        fillRect.offsetMin = new Vector2(2f, 2f);
        // A 2-pixel inset on the bottom and top; the width is set by Paint.
        fillRect.offsetMax = new Vector2(2f, -2f);
        bar.Fill = fill.GetComponent<Image>();
        bar.Fill.color = bar.Spec.Fill;
        var wordGui = gui.CreateText("", bar.Root.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 14f), gui.AveriaSerifBold, 13, gui.ValheimBeige, true, Color.black, BarWide, 16f, false);
        bar.Word = wordGui.GetComponent<Text>();
    }
}
