using System;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// A short fade around a move: the screen darkens, the move runs in the middle of it, and the screen clears again.
/// A plain texture drawn over everything else; the depth keeps it above the game's own overlays.
/// </summary>
internal sealed class UltrahandFade : MonoBehaviour
{
    /// <summary>
    /// One shared fader for the whole game, kept across scene loads.
    /// </summary>
    private static UltrahandFade _one;
    private static Texture2D _plain;

    private float _t = -1f;
    private Action _middle;
    private bool _done;

    internal static void Run(Action middle)
    {
        // With no screen there is nothing to fade, so the move runs straight away.
        if (Jotunn.Managers.GUIManager.IsHeadless())
        {
            middle?.Invoke();

            return;
        }

        if (_one == null)
        {
            GameObject go = new GameObject("MP_UltrahandFade");
            DontDestroyOnLoad(go);
            _one = go.AddComponent<UltrahandFade>();
        }

        // A second trigger while one is running finishes the first before starting the new one.
        if (_one._middle != null && !_one._done)
        {
            // _done is set before the call, so Update never runs the same move a second time.
            _one._done = true;
            _one._middle.Invoke();
        }

        _one._t = 0f;
        _one._middle = middle;
        _one._done = false;
    }

    private void Update()
    {
        if (_t < 0f)
        {
            return;
        }

        // Unscaled time, so the fade still runs while the game's time scale is zero.
        _t += Time.unscaledDeltaTime;

        // The move runs at 0.3 s, when the screen is darkest, and the fade ends at 0.6 s.
        if (!_done && _t >= 0.3f)
        {
            _done = true;
            try { _middle?.Invoke(); }
            catch (Exception ex) { Plugin.Log.LogWarning($"Rune Ascend could not move you: {ex.Message}"); }
        }

        if (_t >= 0.6f)
        {
            _t = -1f;
            _middle = null;
        }
    }

    private void OnGUI()
    {
        float a = UltrahandMath.FadeAlpha(_t);

        // Nothing is drawn once the alpha is zero or less.
        if (a <= 0f)
        {
            return;
        }

        if (_plain == null)
        {
            _plain = new Texture2D(1, 1);
            _plain.SetPixel(0, 0, Color.white);
            _plain.Apply();
        }

        Color was = GUI.color;
        // Lower depth draws on top, so -1000 keeps the overlay above other GUI.
        GUI.depth = -1000;
        GUI.color = new Color(0.03f, 0.07f, 0.14f, a);
        GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), _plain);
        // The colour is put back so later GUI drawing is not tinted.
        GUI.color = was;
    }
}
