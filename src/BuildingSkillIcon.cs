using UnityEngine;
using Jotunn.Managers;

namespace CysaRa.Content;

/// <summary>
/// Building's skill icon, made at runtime rather than shipped: the wood wall piece's icon with the hammer's icon laid over it, on a transparent
/// background. The source sprites are copied through a render texture, because their textures need not be readable.
/// </summary>
internal static class BuildingSkillIcon
{
    private const int Side = 128;

    private static Sprite? _made;
    private static bool _tried;

    /// <summary>
    /// Makes the icon once. Returns null on a headless server, when drawing failed, or while the source icons are not available yet.
    /// </summary>
    internal static Sprite? Get()
    {
        // _tried stops repeated attempts after a failure or a headless check. A missing source
        // icon does not set it, so later calls retry.
        if (_made != null || _tried)
        {
            return _made;
        }

        // There is no renderer on a headless server.
        if (GUIManager.IsHeadless())
        {
            _tried = true;
            return null;
        }

        Sprite? face = MidgardSkills.ItemIcon("Hammer");
        Sprite? wall = PieceIcon("woodwall") ?? MidgardSkills.ItemIcon("Wood");
        if (face == null || wall == null)
        {
            return null;
        }

        // This is set before drawing, so a throw inside the try is not retried on every call.
        _tried = true;
        try
        {
            // Index = y × 128 + x, so row 0 is the bottom, matching SetPixels.
            Color[] canvas = new Color[Side * Side]; // Every pixel starts transparent, which is what the ground is.

            // The wall first, tinted slightly warm.
            Draw(canvas, wall, 4f, 2f, 92f, new Color(0.92f, 0.88f, 0.82f, 1f));

            // And the hammer after it, on top.
            Draw(canvas, face, 30f, 26f, 98f, Color.white);

            Texture2D made = new(Side, Side, TextureFormat.RGBA32, false);
            made.SetPixels(canvas);
            // Making it unreadable frees the CPU copy; the pixels are not needed again.
            made.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            made.name = "MP_SkillBuilding";
            made.hideFlags = HideFlags.HideAndDontSave;
            _made = Sprite.Create(made, new(0f, 0f, Side, Side), new(0.5f, 0.5f), 100f);
            _made.name = made.name;
            _made.hideFlags = HideFlags.HideAndDontSave;
        }
        catch (System.Exception exception)
        {
            // The skill keeps its previous icon.
            Plugin.Log.LogDebug($"Could not draw the Building skill icon, so it keeps the hammer: {exception.Message}");
            _made = null;
        }

        return _made;
    }

    /// <summary>
    /// The icon of the named piece prefab, looked up in the prefab cache and then in the scene, or null.
    /// </summary>
    private static Sprite? PieceIcon(string name)
    {
        GameObject? prefab = null;
        try
        {
            // Cache lookups can throw before prefabs are registered, so a failure falls through to
            // the scene.
            prefab = PrefabManager.Cache.GetPrefab<GameObject>(name);
        }
        catch (System.Exception)
        {
            prefab = null;
        }

        if (prefab == null && ZNetScene.instance != null)
        {
            prefab = ZNetScene.instance.GetPrefab(name);
        }

        Piece? piece = prefab != null ? prefab.GetComponent<Piece>() : null;
        return piece != null ? piece.m_icon : null;
    }

    /// <summary>
    /// Reads back the pixels of the region a sprite shows by blitting it into a temporary render texture, which works whether or not the source texture
    /// is readable. Regions larger than 1024 on a side are refused.
    /// </summary>
    private static Color[]? Read(Sprite sprite, out int width, out int height)
    {
        width = 0;
        height = 0;
        if (sprite == null || sprite.texture == null)
        {
            return null;
        }

        Texture2D source = sprite.texture;
        Rect region = sprite.textureRect;
        width = Mathf.RoundToInt(region.width);
        height = Mathf.RoundToInt(region.height);
        // The 1024 cap bounds the temporary texture and the per-pixel arrays.
        if (width <= 0 || height <= 0 || width > 1024 || height > 1024)
        {
            return null;
        }

        // The active render texture is restored in finally, so other rendering is not left
        // pointing at the temporary one.
        RenderTexture? previous = RenderTexture.active;
        RenderTexture target = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        try
        {
            // The part of the source to take, as a scale and an offset in uv space, measured from the bottom left.
            Graphics.Blit(source, target, new Vector2(region.width / source.width, region.height / source.height),
                new Vector2(region.x / source.width, region.y / source.height));
            RenderTexture.active = target;
            Texture2D converted = new(width, height, TextureFormat.RGBA32, mipChain: false);
            // ReadPixels copies from RenderTexture.active, which is why target is made active
            // first.
            converted.ReadPixels(new(0f, 0f, width, height), 0, 0);
            Color[] pixels = converted.GetPixels();
            Object.Destroy(converted);
            return pixels;
        }
        finally
        {
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(target);
        }
    }

    /// <summary>
    /// Draws one sprite onto the canvas with its bottom left corner at the given pixel, scaled to span the given number of pixels on both sides, sampled
    /// bilinearly and multiplied by the given tint.
    /// </summary>
    private static void Draw(Color[] canvas, Sprite sprite, float left, float bottom, float size, Color tint)
    {
        Color[]? pixels = Read(sprite, out int width, out int height);
        if (pixels == null)
        {
            return;
        }

        for (int y = 0; y < Side; y++)
        {
            // Pixel centres are mapped into 0..1 over the sprite's span. With bottom 26 and size
            // 98, row 26 maps to 0.5/98 and row 124 is the last one inside.
            float destination = (y + 0.5f - bottom) / size;
            if (destination < 0f || destination >= 1f)
            {
                continue;
            }

            for (int x = 0; x < Side; x++)
            {
                float sourceX = (x + 0.5f - left) / size;
                if (sourceX < 0f || sourceX >= 1f)
                {
                    continue;
                }

                Color placed = Sample(pixels, width, height, sourceX, destination) * tint;
                if (placed.a <= 0.001f)
                {
                    continue;
                }

                // Source-over, which stacks the two sprites on the transparent ground.
                int slot = (y * Side) + x;
                Color beneath = canvas[slot];
                float outAlpha = placed.a + (beneath.a * (1f - placed.a));
                // Colour is premultiplied and then divided back by the output alpha. The 0.0001
                // floor keeps a fully transparent result from dividing by zero.
                Color stacked = ((placed * placed.a) + (beneath * beneath.a * (1f - placed.a))) / Mathf.Max(outAlpha, 0.0001f);
                stacked.a = outAlpha;
                canvas[slot] = stacked;
            }
        }
    }

    private static Color Sample(Color[] pixels, int width, int height, float u, float v)
    {
        // The -0.5 aligns with texel centres, and clamping repeats the edge texels instead of
        // reading outside the array.
        float sourceX = Mathf.Clamp(u * width - 0.5f, 0f, width - 1);
        float sourceY = Mathf.Clamp(v * height - 0.5f, 0f, height - 1);
        int left = (int)sourceX;
        int bottom = (int)sourceY;
        // At the last column or row, right and top collapse onto left and bottom, so no neighbour
        // beyond the edge is read.
        int right = Mathf.Min(left + 1, width - 1);
        int top = Mathf.Min(bottom + 1, height - 1);
        float fx = sourceX - left;
        float fy = sourceY - bottom;
        Color low = Color.Lerp(pixels[(bottom * width) + left], pixels[(bottom * width) + right], fx);
        Color high = Color.Lerp(pixels[(top * width) + left], pixels[(top * width) + right], fx);
        return Color.Lerp(low, high, fy);
    }
}
