using System;
using System.Text;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Log = Jotunn.Logger;
using Object = UnityEngine.Object;

namespace CysaRa.Content;

/// <summary>
///     The small hint card kept at the top-right of the HUD: one action to do next, the key,
///     and why. Pure view: it only shows the text it is given.
/// </summary>
internal static class ZeldaTracker
{
    /// <summary>
    /// Right edge inset, first top offset and card width, in canvas units from the HUD's top-right
    /// corner. Top is also the highest the card may sit once it is placed under the quest card.
    /// </summary>
    private const float Right = -24f;
    private const float Top = -300f;
    private const float Wide = 360f;

    private static readonly Color Panel = new Color(0f, 0f, 0f, 0.52f);
    private static readonly Color Edge = new Color32(217, 164, 65, 90);
    private static readonly Color Dim = new Color(0.604f, 0.561f, 0.478f, 1f);

    private static GameObject _root;
    private static RectTransform _rect;
    private static Text _text;
    /// <summary>
    /// Starts empty so the first Show always differs and writes its text into the label.
    /// </summary>
    private static string _shown = "";
    /// <summary>
    /// Time.time of the next allowed Place; zero lets the first Show place the card at once.
    /// </summary>
    private static float _nextPlace;

    /// <summary>The text currently on the card, for tests and traces.</summary>
    internal static string Shown => _shown;

    /// <summary>True while the card is on screen.</summary>
    internal static bool Visible => _root != null && _root.activeSelf;

    internal static void Hide()
    {
        // Clearing _shown makes the next Show rewrite the label even when the text is the same as
        // before.
        if (_root != null && _root.activeSelf) _root.SetActive(false);
        _shown = "";
    }

    /// <summary>
    /// Only title is always written; step, key, why and skip each add a line only when non-empty,
    /// so a null title still yields a card with just the colour tags.
    /// </summary>
    internal static void Show(string title, string step, string key, string why, string skip)
    {
        StringBuilder text = new StringBuilder(256);
        text.Append("<color=#D9A441><b>").Append(title).Append("</b></color>");
        if (!string.IsNullOrEmpty(step)) text.Append('\n').Append(step);
        if (!string.IsNullOrEmpty(key)) text.Append("\n<color=yellow>").Append(key).Append("</color>");
        if (!string.IsNullOrEmpty(why)) text.Append("\n<color=#9A8F7A>").Append(why).Append("</color>");
        if (!string.IsNullOrEmpty(skip)) text.Append("\n<size=12><color=#9A8F7A>").Append(skip).Append("</color></size>");
        string body = text.ToString();

        // No HUD to put it on (a dedicated server, or mid-frame before one exists). Keep the
        // words where tests can read them.
        if (GUIManager.IsHeadless() || Hud.instance == null || Hud.instance.m_rootObject == null)
        {
            _shown = body;
            return;
        }

        if (_root == null) Build();
        // Build returns early without a GUIManager, so _root can still be null here; the text is
        // kept but nothing is drawn.
        if (_root == null)
        {
            _shown = body;
            return;
        }
        if (!_root.activeSelf) _root.SetActive(true);
        // The label is written only when the text changes, so calling this every frame with the
        // same words does no layout work.
        if (body != _shown)
        {
            _shown = body;
            _text.text = body;
        }
        // The quest card is looked up at most once a second, since finding it by name each frame
        // would cost a search for a position that seldom moves.
        if (Time.time >= _nextPlace)
        {
            _nextPlace = Time.time + 1f;
            Place();
        }
    }

    // ---------------------------------------------------------------- layout

    private static void Build()
    {
        GUIManager gui = GUIManager.Instance;
        if (gui == null) return;
        // Anchors and pivot at the top-right corner mean anchoredPosition is measured from that
        // corner, so Right pulls the card left and a negative y moves it down.
        _root = new GameObject("CysaRa_RuneHandTutorial", typeof(RectTransform), typeof(Image),
            typeof(Outline), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
        _rect = (RectTransform)_root.transform;
        _rect.SetParent(Hud.instance.m_rootObject.transform, false);
        _rect.anchorMin = new Vector2(1f, 1f);
        _rect.anchorMax = new Vector2(1f, 1f);
        _rect.pivot = new Vector2(1f, 1f);
        _rect.sizeDelta = new Vector2(Wide, 80f);
        _rect.anchoredPosition = new Vector2(Right, Top);
        // Off the ray so it never swallows a click on what it is describing.
        Image image = _root.GetComponent<Image>();
        image.color = Panel;
        image.raycastTarget = false;
        Outline edge = _root.GetComponent<Outline>();
        edge.effectColor = Edge;
        edge.effectDistance = new Vector2(1f, -1f);
        VerticalLayoutGroup layout = _root.GetComponent<VerticalLayoutGroup>();
        // Padding is 12 left and right, and the label width is Wide - 24 so the text fills the
        // card inside those margins.
        layout.padding = new RectOffset(12, 12, 8, 10);
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;
        ContentSizeFitter fit = _root.GetComponent<ContentSizeFitter>();
        // Height follows the text's preferred height while the width stays at Wide, so long
        // reasons wrap and grow the card downward.
        fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        fit.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
        _text = gui.CreateText("", _rect, new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero,
            gui.AveriaSerif, 15, Color.white, true, Color.black, Wide - 24f, 40f, false).GetComponent<Text>();
        _text.alignment = TextAnchor.UpperLeft;
        _text.horizontalOverflow = HorizontalWrapMode.Wrap;
        _text.verticalOverflow = VerticalWrapMode.Overflow;
        _text.supportRichText = true;
        _text.raycastTarget = false;
        // Built hidden; Show turns it on in the same call that writes its first text.
        _root.SetActive(false);
        _shown = "";
    }

    /// <summary>
    ///     Sit under the quest tracker along the same right edge so the two read as one stack,
    ///     and so the tutorial never covers an objective already on screen.
    /// </summary>
    private static void Place()
    {
        if (_rect == null) return;
        float top = Top;
        Transform parent = _rect.parent;
        Transform quest = parent != null ? parent.Find("MPL_QuestTracker") : null;
        // An inactive quest card is ignored, so the hint returns to Top instead of leaving a gap.
        RectTransform above = quest != null && quest.gameObject.activeInHierarchy ? quest as RectTransform : null;
        if (above != null)
        {
            // The quest card hangs down by its own height; start a clear gap beneath it.
            top = Mathf.Min(Top, above.anchoredPosition.y - above.rect.height - 8f);
        }
        // The half-unit threshold skips rewriting the same position each second.
        if (Mathf.Abs(_rect.anchoredPosition.y - top) > 0.5f)
        {
            _rect.anchoredPosition = new Vector2(Right, top);
        }
    }
}
