using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content;

// A running death count on the in-game HUD.
//
// The count is read from the player profile's stats twice a second. The label uses the game's
// own font and text colour (GUIManager) with a black outline, and is left aligned.
internal static class DeathCounter
{
    private static GameObject _label;
    private static Text _text;
    private static int _shown = -1;

    // When the count is next read.
    private static float _next;

    internal static void Tick()
    {
        if (Plugin.DeathCounterEnabled == null || !Plugin.DeathCounterEnabled.Value ||
            Player.m_localPlayer == null || Hud.instance == null ||
            Game.instance == null || GUIManager.IsHeadless())
        {
            // Hides rather than destroys, so the label comes back without rebuilding when the
            // conditions return.
            if (_label != null && _label.activeSelf) _label.SetActive(false);
            return;
        }

        if (_label == null || _text == null)
        {
            Create();
            if (_label == null || _text == null) return;
        }

        if (!_label.activeSelf) _label.SetActive(true);
        // Placed every frame, before the half-second throttle, so the column follows screen size
        // changes.
        TopLeftStack.Place(_rect, new Vector2(Left, TopLeftStack.Centre("deaths", Top)), ref _wrote, ref _screenWas);

        if (Time.time < _next) return;
        _next = Time.time + 0.5f;

        int deaths = Deaths();
        // Only a changed count rewrites the text; _shown is -1 after Create so the first read
        // always writes.
        if (deaths == _shown) return;
        _shown = deaths;

        _text.text = Loc.T("rest_deaths", deaths);
    }

    /// <summary>How many times this character has died, as the profile counts them.</summary>
    internal static int Deaths()
    {
        PlayerProfile profile = Game.instance.GetPlayerProfile();
        // A profile with no stats reads as zero deaths.
        if (profile == null || profile.m_playerStats == null || profile.m_playerStats.Length == 0 || profile.m_playerStats[0] == null)
        {
            return 0;
        }

        // Stats are floats; the count is rounded to the nearest whole death.
        return profile.m_playerStats[0].m_stats.TryGetValue(PlayerStatType.Deaths, out float deaths) ? Mathf.RoundToInt(deaths) : 0;
    }

    /// <summary>Whether the label is up.</summary>
    internal static bool Showing => _label != null && _label.activeSelf;

    /// <summary>The label's own rectangle, for the column below it to push down by.</summary>
    internal static RectTransform LayoutRect => _label == null ? null : _rect;

    private static void Create()
    {
        GUIManager gui = GUIManager.Instance;
        // Create may give up; Tick then tries again on the next call.
        if (gui == null || Hud.instance.m_rootObject == null) return;

        // Anchored at the top left of the screen.
        Vector2 topLeft = new Vector2(0f, 1f);
        _label = gui.CreateText(
            text: "",
            parent: Hud.instance.m_rootObject.transform,
            anchorMin: topLeft,
            anchorMax: topLeft,
            position: new Vector2(Left, Top),
            font: gui.AveriaSerif,
            fontSize: FontSize,
            color: gui.ValheimBeige,
            outline: true,
            outlineColor: Color.black,
            width: TextWidth,
            height: TextHeight,
            addContentSizeFitter: false);

        _text = _label != null ? _label.GetComponent<Text>() : null;
        _rect = _label != null ? _label.GetComponent<RectTransform>() : null;

        // Fresh instance, fresh place: whatever it wrote last was set on one that is gone now.
        _wrote = new Vector2(float.NaN, float.NaN);
        _screenWas = 0;
        if (_text != null) _text.alignment = TextAnchor.MiddleLeft;
        _shown = -1;
        _next = 0f;
    }

    private const float Left = 120f;
    private const float Top = -26f;
    private const float TextWidth = 220f;
    private const float TextHeight = 30f;

    private const int FontSize = 18;

    private static Vector2 _wrote;
    private static int _screenWas;
    private static RectTransform _rect;
}
