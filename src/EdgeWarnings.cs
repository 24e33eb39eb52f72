using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content;

/// <summary>The screen edges turn red and pulse when health gets low, flash yellow when
/// stamina runs out, and glow pale blue while freezing. Can be set aside through
/// <see cref="StepAside.IsAside"/> under its setting key.</summary>
internal static class EdgeWarnings
{
    internal const string SettingKey = "1 - Quality of Life/Screen edge warnings";

    // One full-screen image on the HUD's root, tinted to the colour and strength of the
    // warning shown; the art is a texture generated once.
    internal static ConfigEntry<bool> Enabled;

    private static readonly Color Hurt = new Color(0.75f, 0.05f, 0.04f, 1f);
    private static readonly Color Frost = new Color(0.45f, 0.75f, 1f, 1f);
    private static readonly Color Winded = new Color(1f, 0.9f, 0.45f, 1f);
    private const float LowHealth = 0.3f;
    private const float FlashSeconds = 0.6f;

    private static GameObject _go;
    private static RawImage _image;
    private static Texture2D _texture;
    private static Transform _parent;
    private static float _flashUntil;
    private static bool _hadStamina = true;

    internal static void Tick()
    {
        // A dead player gets no warning.
        Player player = Player.m_localPlayer;
        Hud hud = Hud.instance;
        if (Enabled == null || !Enabled.Value || StepAside.IsAside(SettingKey)
            || player == null || hud == null || hud.m_rootObject == null)
        {
            Hide();
            return;
        }
        // The overlay is rebuilt when the HUD root changes, for example after a new HUD is made.
        if (_go == null || _parent != hud.m_rootObject.transform)
        {
            Build(hud.m_rootObject.transform);
            if (_go == null)
            {
                return;
            }
        }

        float extent = 0f;
        Color color = Hurt;
        if (!player.IsDead())
        {
            // Falling below 1 stamina counts as running out; the flash starts only on that drop,
            // not while it stays empty.
            bool hasBreath = player.GetStamina() >= 1f;
            if (_hadStamina && !hasBreath)
            {
                _flashUntil = Time.time + FlashSeconds;
            }
            _hadStamina = hasBreath;
            // Low health goes before the stamina flash, and the flash goes before freezing; only
            // one shows at a time.
            if (player.GetHealthPercentage() < LowHealth)
            {
                // At 15% health, danger is 0.5, so the pulse runs at 6 per second and its strength
                // is scaled from about 0.43.
                float danger = Mathf.Clamp01((LowHealth - player.GetHealthPercentage()) / LowHealth);
                float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * Mathf.Lerp(3f, 9f, danger));
                // FlashSeconds (0.6) is used here as a plain number, so the pulse strength swings
                // between 60% and 100% of its base.
                extent = Mathf.Lerp(0.25f, FlashSeconds, danger) * Mathf.Lerp(FlashSeconds, 1f, pulse);
                color = Hurt;
            }
            else if (Time.time < _flashUntil)
            {
                // The yellow flash fades straight from 0.45 to 0 over 0.6 seconds.
                extent = 0.45f * ((_flashUntil - Time.time) / FlashSeconds);
                color = Winded;
            }
            else if (player.GetSEMan() != null && player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectFreezing))
            {
                // LowHealth (0.3) is used here as a plain strength value for the steady frost
                // glow.
                extent = LowHealth;
                color = Frost;
            }
        }

        if (extent <= 0.01f)
        {
            if (_go.activeSelf)
            {
                _go.SetActive(false);
            }
            _shown = 0f;
            return;
        }
        if (!_go.activeSelf)
        {
            _go.SetActive(true);
        }
        color.a = extent;
        // The colour is pushed only when the strength moves more than 0.005 or the red value shows
        // a new colour, so the image isn't updated every frame for nothing.
        if (Mathf.Abs(extent - _shown) > 0.005f || _image.color.r != color.r)
        {
            _image.color = color;
            _shown = extent;
        }
    }

    /// <summary>
    /// Starts at -1 so the first warning always sets the colour.
    /// </summary>
    private static float _shown = -1f;

    private static void Hide()
    {
        if (_go != null && _go.activeSelf)
        {
            _go.SetActive(false);
        }
        // While hidden, stamina counts as there.
        _hadStamina = true;
    }

    // Built as the first child of the HUD root, so the rest of the HUD draws over it.
    private static void Build(Transform parent)
    {
        if (_go != null)
        {
            Object.Destroy(_go);
        }
        _parent = parent;
        _go = new GameObject("CysaRaEdgeWarnings", typeof(RectTransform));
        _go.transform.SetParent(parent, false);
        _go.transform.SetAsFirstSibling();
        RectTransform rect = (RectTransform)_go.transform;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
        _image = _go.AddComponent<RawImage>();
        _image.raycastTarget = false;
        _image.texture = Edge();
        // The tint is the whole picture; it starts clear.
        _image.color = new Color(1f, 1f, 1f, 0f);
        _go.SetActive(false);
        _shown = -1f;
    }

    // Pure white, clear in the middle and rising to full alpha at the screen edges.
    private static Texture2D Edge()
    {
        if (_texture != null)
        {
            return _texture;
        }
        const int Size = 128;
        _texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
        _texture.wrapMode = TextureWrapMode.Clamp;
        _texture.filterMode = FilterMode.Bilinear;
        Color32[] raw = new Color32[Size * Size];
        for (int y = 0; y < Size; y++)
        {
            for (int x = 0; x < Size; x++)
            {
                // Distance from the centre on each axis, from 0 in the middle to 1 at the edge,
                // taken at pixel centres.
                float dx = Mathf.Abs((x + 0.5f) / Size * 2f - 1f);
                float dy = Mathf.Abs((y + 0.5f) / Size * 2f - 1f);
                float square = Mathf.Max(dx, dy);
                // Divided by the square root of 2, so the corners reach 1.
                float round = Mathf.Sqrt(dx * dx + dy * dy) / 1.41421356f;
                // The larger of a square and a round falloff, so the edges and the corners
                // both fill.
                float reach = Mathf.Max(Mathf.InverseLerp(0.7f, 1f, square), Mathf.InverseLerp(0.75f, 1f, round));
                byte alpha = (byte)Mathf.RoundToInt(Mathf.SmoothStep(0f, 1f, reach) * 255f);
                raw[y * Size + x] = new Color32(255, 255, 255, alpha);
            }
        }
        _texture.SetPixels32(raw);
        // Marked no longer readable, so the CPU copy of the pixels is let go once it is uploaded.
        _texture.Apply(false, true);
        return _texture;
    }
}
