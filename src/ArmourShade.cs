namespace CysaRa.Content;

using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

/// <summary>
/// The daylight half of the legendary armour look. While the local player stands in sunlight, the
/// artwork of legendary pieces is withdrawn: materials with a <c>_Color</c> have that colour scaled
/// down, other artworks get a darkened copy, and body textures of every player are swapped between the
/// shared artwork and its darkened copy. Each copy is cut to what the artwork shows at its brightest,
/// clamped to 40 per cent. Glossy cloth can also be made matt and restored.
/// </summary>
internal static class ArmourShade
{
    /// <summary>
    /// Least is the lowest share any artwork is cut to. Top is the default brightness rank, as a
    /// fraction of sorted pixels, that a share is measured against.
    /// </summary>
    internal const float Least = 0.40f, Top = 0.90f, ClothGloss = 0.15f;

    private const int Probe = 64;
    private const int MostTexture = 1024;

    internal static int Shaded;

    internal const float Every = 0.1f, OpenEvery = 0.5f;
    internal const float Faint = 0.3f, Strong = 1.2f;

    // The level eases in with the angle between sun and camera rather than cutting at a hard edge.
    internal const float FaceFrom = 0.1f, FaceFull = 0.7f;

    // A tree is taken to stand this tall, with a crown this wide around its trunk.
    internal const float TreeTall = 25f, Crown = 8f;

    // What a canopy leaves of the sun.
    internal const float CanopyLeft = 0.25f;

    // The body copies switch on above BodyOn and off again below BodyOff.
    internal const float BodyOn = 0.6f, BodyOff = 0.4f;

    /// <summary>
    /// The smoothed sun level, 0 to 1, that Show works from.
    /// </summary>
    internal static float Sun;

    internal static bool Plain = false;

    internal static bool Held;

    private static float _tickAt;
    private static bool _bodyDark;

    /// <summary>
    /// What decided the open-sun level last, so a shade that holds or lets go where it shouldn't can be
    /// traced to one caster.
    /// </summary>
    internal static string Why = "";

    /// <summary>
    /// The last result of Open. Light reuses it between casts.
    /// </summary>
    private static float _open = 1f;

    /// <summary>
    /// Starts far in the past so the first call to Light casts at once.
    /// </summary>
    private static float _openAt = -10f;

    private static readonly string[] Keys = { "_MainTex", "_ChestTex", "_LegsTex" };

    // Shares are cached per artwork, level and bright; darkened copies per artwork and share.
    private static readonly Dictionary<long, float> Shares = new();
    private static readonly Dictionary<long, Texture2D> Made = new();

    private static readonly HashSet<int> Ours = new();

    private static readonly System.Collections.Generic.List<Renderer> Found = new(16);

    // The body copies and the artworks they were made from.
    private static readonly Dictionary<UnityEngine.Texture, UnityEngine.Texture> BodyShade = new();
    internal static readonly Dictionary<int, UnityEngine.Texture> Origins = new();
    internal static readonly Dictionary<UnityEngine.Material, Sheen> Sheens = new();

    private static readonly int ColorId = Shader.PropertyToID("_Color");

    private static readonly string[] BodyKeys = { "_ChestTex", "_LegsTex" };

    // Materials whose `_Color` follows the sun: their original colour, their share and the last value set.
    private static readonly Dictionary<UnityEngine.Material, Daylit> Lit = new();
    private static readonly List<UnityEngine.Material> Gone = new();

    private static readonly System.Collections.Generic.List<Player> Wearers = new();
    private static readonly RaycastHit[] Hits = new RaycastHit[128];

    private static int _blockers;
    private static UnityEngine.Camera _cam;
    private static GameCamera _camOf;

    private static bool _failed;

    /// <summary>
    /// How many of these materials are followed by this shade: ones whose colour it sets, and ones whose
    /// body artwork is a darkened copy or has one.
    /// </summary>
    internal static int Following(List<Material> mats)
    {
        int n = 0;
        foreach (Material m in mats)
        {
            if (m == null)
                continue;
            if (Lit.ContainsKey(m))
                n++;
            foreach (string key in BodyKeys)
            {
                Texture t = m.HasProperty(key) ? m.GetTexture(key) : null;
                if (t == null)
                    continue;
                {
                    // A body artwork counts when it is an original that has a darkened copy, or
                    // when it is a copy whose original still has an entry in BodyShade.
                    if (BodyShade.ContainsKey(t) || Origins.TryGetValue(t.GetInstanceID(), out Texture o) && BodyShade.ContainsKey(o))
                        n++;
                }
            }
        }
        return n;
    }

    /// <summary>
    /// The per-frame sync, on its own clock. Nothing runs while no material is followed.
    /// </summary>
    internal static void Tick()
    {
        if (Lit.Count == 0 && BodyShade.Count == 0)
            return;
        // Runs at most every Every seconds, 0.1 s.
        if (Held || Time.time < _tickAt || GUIManager.IsHeadless())
            return;
        _tickAt = Time.time + Every;
        try
        {
            float now = Plain ? 0f : Light(false);
            // Sun moves at most 0.25 per tick, so a full change from 0 to 1 takes four ticks,
            // about 0.4 s.
            Sun = Mathf.MoveTowards(Sun, now, CanopyLeft);
            Show();
        }
        catch (Exception ex)
        {
            if (!_failed)
            {
                _failed = true;
                Plugin.Log.LogWarning("Daylight shade could not follow the sun, so legendary armour keeps its last look. This is only logged once. " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Catches the shade up at once.
    /// </summary>
    internal static void Refresh()
    {
        if (Lit.Count == 0 && BodyShade.Count == 0)
            return;
        Sun = Plain ? 0f : Light(true);
        Show();
    }

    /// <summary>
    /// How much sun reaches the local player as seen from the camera: the sun's strength, the angle
    /// between sun and camera, and whether terrain or a tree stands between the player and the sun.
    /// </summary>
    internal static float Light(bool now)
    {
        EnvMan env = EnvMan.instance;
        UnityEngine.Light sun = env ? env.m_dirLight : null;
        Player wearer = Player.m_localPlayer;
        if (sun == null || !sun.enabled || !sun.gameObject.activeInHierarchy || wearer == null)
        {
            Why = "no sun";
            return 0f;
        }
        Vector3 toSun = -sun.transform.forward;
        if (toSun.y <= 0.01f)
        {
            Why = "the sun is down";
            return 0f;
        }
        // For example, intensity 1 with a colour grayscale of 0.75 gives 0.75. InverseLerp between
        // 0.3 and 1.2 maps that to 0.5.
        float weather = Mathf.InverseLerp(Faint, Strong, sun.intensity * sun.color.grayscale);
        if (weather <= 0f)
        {
            Why = "the sun is faint";
            return 0f;
        }
        Vector3 eye = wearer.transform.position + Vector3.up * Strong;
        Camera cam = Eye();
        Vector3 toCam = cam != null ? cam.transform.position - eye : -wearer.transform.forward;
        if (toCam.sqrMagnitude < 0.01f)
            toCam = -wearer.transform.forward;
        // For example, a dot product of 0.4 gives (0.4 − 0.1) / 0.6 = 0.5. At 0.1 or below the
        // level is 0, and at 0.7 or above it is 1.
        float level = Mathf.Clamp01((Vector3.Dot(toSun, toCam.normalized) - FaceFrom) / (FaceFull - FaceFrom));

        // The casts in Open run at most every 0.5 s, unless the caller asks for a level now.
        if (now || Time.time >= _openAt)
        {
            _openAt = Time.time + OpenEvery;
            _open = Open(wearer.transform.position, toSun);
        }
        return weather * level * _open;
    }

    private static UnityEngine.Camera Eye()
    {
        GameCamera rig = GameCamera.instance;
        if (rig == null)
            return Camera.main;
        if (_camOf != rig || _cam == null)
        {
            _camOf = rig;
            _cam = rig.GetComponent<Camera>();
        }
        return _cam;
    }

    /// <summary>
    /// Returns how directly the wearer stands in the sun: 0 behind terrain or a building, 1 in the open,
    /// <see cref="CanopyLeft"/> under a tree crown toward the sun.
    /// </summary>
    private static float Open(Vector3 feet, Vector3 toSun)
    {
        // The mask is built once. 0 stands for not built yet.
        if (_blockers == 0)
            _blockers = LayerMask.GetMask("terrain", "static_solid", "piece", "vehicle");
        Vector3 ray = feet + Vector3.up * Strong;
        if (Physics.Raycast(ray, toSun, out RaycastHit hit, 500f, _blockers, QueryTriggerInteraction.Ignore))
        {
            Why = "the sun is behind " + hit.collider.name;
            return 0f;
        }
        Vector3 flat = new(toSun.x, 0f, toSun.z);
        float across = flat.magnitude;
        if (across < 0.05f)
        {
            Why = "the sun stands overhead";
            return 1f;
        }
        flat /= across;
        float rise = toSun.y / across;
        // A steep sun needs only a short sweep. For example, rise 0.5 gives 35 / 0.5 = 70 m, and a
        // low sun is capped at 120 m.
        float reach = Mathf.Min(120f, 35f / Mathf.Max(0.05f, rise));

        // The sweep uses a crown-wide capsule reaching from 10 m below to 30 m above the feet,
        // moved along the flat sun direction on all layers.
        int n = Physics.CapsuleCastNonAlloc(feet - Vector3.up * 10f, feet + Vector3.up * 30f, Crown, flat, Hits, reach, -1, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n; i++)
        {
            TreeBase tree = Hits[i].collider != null ? Hits[i].collider.GetComponentInParent<TreeBase>() : null;
            if (tree == null)
                continue;
            Vector3 away = tree.transform.position - feet;
            float over = tree.transform.position.y + TreeTall - ray.y;
            away.y = 0f;
            float along = Vector3.Dot(away, flat);
            float off = (away - flat * along).magnitude;

            // A tree shades only if its crown top, the trunk base plus 25 m, rises above the sun
            // ray at that distance. A trunk up to 3 m behind the player still counts.
            if (along > -3f && off < Crown && over >= along * rise)
            {
                Why = "a tree crown (" + tree.name + ") " + along.ToString("F0") + " m toward the sun";
                return CanopyLeft;
            }
        }
        // A full hit buffer means further hits may have been left out.
        Why = n >= Hits.Length ? "crowded, taken as under trees" : "open sun";

        // Ran out of samples to judge with: take it for trees.
        return n < Hits.Length ? 1f : CanopyLeft;
    }

    private static void Show()
    {
        // The level is brought to gamma. For example, Sun 0.25 gives about 0.53. With Full 0.5,
        // shown is then min(1, 0.5 / 0.53) ≈ 0.94. At Sun 1, shown equals Full, and in darkness it
        // is 1.
        float level = Mathf.Pow(Mathf.Max(Sun, 0.0001f), 1f / 2.2f);
        // Destroyed materials are collected first and removed after the loop, because a dictionary
        // cannot change while it is enumerated.
        Gone.Clear();
        foreach (KeyValuePair<UnityEngine.Material, Daylit> entry in Lit)
        {
            Daylit lit = entry.Value;
            if (lit.Mat == null)
            {
                Gone.Add(entry.Key);
                continue;
            }
            float shown = Mathf.Min(1f, lit.Full / level);
            // Changes under 0.003 are skipped, so a steady sun sets no colours.
            if (Mathf.Abs(shown - lit.Shown) < 0.003f)
                continue;
            lit.Shown = shown;
            lit.Mat.SetColor(ColorId, new UnityEngine.Color(lit.Base.r * shown, lit.Base.g * shown, lit.Base.b * shown, lit.Base.a));
        }
        foreach (UnityEngine.Material gone in Gone)
            Lit.Remove(gone);
        if (BodyShade.Count == 0)
            return;
        // Hysteresis keeps the body copies from flickering when Sun hovers near one threshold.
        // They switch on above 0.6 and off below 0.4.
        _bodyDark = _bodyDark ? Sun > BodyOff : Sun > BodyOn;
        Wearers.Clear();
        // Players are copied into a reused list before the loop.
        Wearers.AddRange(Player.GetAllPlayers());
        foreach (Player wearer in Wearers)
        {
            VisEquipment eq = wearer ? wearer.GetVisEquipment() : null;
            SkinnedMeshRenderer body = eq != null ? eq.m_bodyModel : null;
            if (body == null)
                continue;
            foreach (UnityEngine.Material mats in body.sharedMaterials)
            {
                if (mats == null)
                    continue;
                foreach (string key in BodyKeys)
                {
                    Texture shade = mats.HasProperty(key) ? mats.GetTexture(key) : null;
                    if (shade == null)
                        continue;
                    Texture o = shade;
                    // In sun an original is swapped for its copy. Out of sun a copy goes back to
                    // its original.
                    if (_bodyDark && BodyShade.TryGetValue(shade, out Texture dark))
                        o = dark;
                    else if (!_bodyDark && Origins.TryGetValue(shade.GetInstanceID(), out Texture solid) && BodyShade.ContainsKey(solid))
                        o = solid;
                    if (ReferenceEquals(o, shade))
                        continue;
                    mats.SetTexture(key, o);
                }
            }
        }
    }

    /// <summary>
    /// Calms one prefab's artworks at the given brightness. Returns how many artworks it answered for.
    /// </summary>
    /// <remarks>
    /// Particle, trail and line renderers are skipped, as is the rarity shell.
    /// </remarks>
    internal static int Calm(UnityEngine.GameObject prefab, float bright)
    {
        return Calm(prefab, bright, Top);
    }

    internal static int Calm(UnityEngine.GameObject prefab, float bright, float top)
    {
        if (prefab == null || LegendFx.Blind)
            return 0;
        int n = 0;
        // Found is a shared buffer, filled here and cleared at the end, so these calls must not
        // run inside one another.
        prefab.GetComponentsInChildren(true, Found);
        for (int i = 0; i < Found.Count; i++)
        {
            Renderer r = Found[i];
            if (r == null || r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer || r.gameObject.name.StartsWith("MP_RarityShell", StringComparison.Ordinal))
                continue;
            foreach (UnityEngine.Material m in r.sharedMaterials)
                n += Follow(m, bright, top);
        }
        Found.Clear();
        return n;
    }

    /// <summary>
    /// One material: one with a `_Color` and a `_MainTex` has its colour follow the sun; any other has
    /// its artworks darkened.
    /// </summary>
    private static int Follow(UnityEngine.Material mat, float bright, float top)
    {
        // A brightness of 1 or more needs no cutting.
        if (mat == null || bright >= 1f)
            return 0;
        if (!mat.HasProperty(ColorId) || !mat.HasProperty("_MainTex"))
            return Calm(mat, bright, top);
        Texture tex = mat.GetTexture("_MainTex");
        // A material already followed is counted only once.
        if (tex == null || Lit.ContainsKey(mat))
            return 0;
        float share = Share(tex, bright, top);
        // Shares of 0.99 or more change too little to follow.
        if (share >= 0.99f)
            return 0;

        Lit[mat] = new Daylit
        {
            Mat = mat,
            Base = mat.GetColor(ColorId),
            Full = share
        };
        Shaded++;
        return 1;
    }

    /// <summary>
    /// Darkens every artwork a material carries. Returns how many artworks it answered for.
    /// </summary>
    internal static int Calm(UnityEngine.Material mat, float bright)
    {
        return Calm(mat, bright, Top);
    }

    internal static int Calm(UnityEngine.Material mat, float bright, float top)
    {
        if (mat == null || bright >= 1f)
            return 0;
        int done = 0;
        for (int k = 0; k < Keys.Length; k++)
        {
            if (!mat.HasProperty(Keys[k]))
                continue;
            Texture tex = mat.GetTexture(Keys[k]);
            // Our own copies are skipped, so a copy is never darkened a second time.
            if (tex == null || Ours.Contains(tex.GetInstanceID()))
                continue;
            float share = Share(tex, bright, top);
            if (share >= 0.99f)
                continue;
            Texture2D dark = Darker(tex, share);
            if (dark == null)
                continue;
            // Body artworks are swapped per frame by Show; the others are set once.
            if (Array.IndexOf(BodyKeys, Keys[k]) >= 0)
                BodyShade[tex] = dark;
            else
                mat.SetTexture(Keys[k], dark);
            done++;
            Shaded++;
        }
        return done;
    }

    /// <summary>
    /// The share an artwork is cut to so that its brightest part, taken at the given level, does not
    /// rise above the brightness asked for.
    /// </summary>
    internal static float Share(Texture tex, float bright)
    {
        return Share(tex, bright, Top);
    }

    internal static float Share(Texture tex, float bright, float near)
    {
        // The cache key packs the instance id, near × 1000 and bright × 1000. For example, near
        // 0.9 and bright 0.5 put 900 and 500 into separate bit ranges.
        long kv = (long)tex.GetInstanceID() << 24 ^ (long)Mathf.RoundToInt(near * 1000f) << 12 ^ Mathf.RoundToInt(bright * 1000f);
        if (Shares.TryGetValue(kv, out float got))
            return got;
        float share = 1f;
        Color32[] all = Read(tex, Probe, Probe);
        if (all != null && all.Length > 0)
        {
            List<float> seen = new(all.Length);
            for (int i = 0; i < all.Length; i++)
            {
                // Pixels with alpha under 16 are nearly invisible and do not count toward
                // brightness.
                if (all[i].a < 16)
                    continue;
                seen.Add((all[i].r * Faint + all[i].g * 0.59f + all[i].b * 0.11f) / 255f);
            }
            if (seen.Count > 0)
            {
                seen.Sort();
                // Picks the sorted brightness at rank near, clamped to 0.5–1 and capped at the
                // last index. For example, 1000 samples at 0.9 give index 900.
                float high = seen[Mathf.Min(seen.Count - 1, (int)(seen.Count * Mathf.Clamp(near, 0.5f, 1f)))];
                if (high > bright)
                    share = Mathf.Max(Least, bright / high);
            }
        }
        Shares[kv] = share;
        return share;
    }

    /// <summary>
    /// The artwork at that share, at most 1024 on a side and compressed, kept from then on.
    /// </summary>
    private static Texture2D Darker(Texture tex, float share)
    {
        long kv = (long)tex.GetInstanceID() << 12 ^ Mathf.RoundToInt(share * 1000f);
        if (Made.TryGetValue(kv, out Texture2D got) && got != null)
            return got;
        int width = tex.width, height = tex.height;
        // Halving both sides keeps the aspect ratio. For example, 4096×2048 becomes 1024×512.
        while (width > MostTexture || height > MostTexture)
        {
            width = Mathf.Max(1, width / 2);
            height = Mathf.Max(1, height / 2);
        }
        Color32[] all = Read(tex, width, height);
        if (all == null)
            return null;
        for (int i = 0; i < all.Length; i++)
        {
            Color32 p = all[i];
            all[i] = new Color32((byte)Mathf.RoundToInt(p.r * share), (byte)Mathf.RoundToInt(p.g * share), (byte)Mathf.RoundToInt(p.b * share), p.a);
        }
        Texture2D made = new(width, height, TextureFormat.RGBA32, mipChain: true)
        {
            name = tex.name + "_Shade",
            wrapMode = tex.wrapMode,
            filterMode = tex.filterMode,
            anisoLevel = tex.anisoLevel
        };
        made.SetPixels32(all);
        // The copy stays readable here because Compress needs its pixels. The second Apply then
        // drops the CPU-side copy.
        made.Apply(updateMipmaps: true, makeNoLongerReadable: false);
        try
        {
            made.Compress(true);
        }
        catch (Exception ex)
        {
            // Leaving it uncompressed is only a little more texture memory.
            Plugin.Detail("Armour shade keeps " + made.name + " uncompressed: " + ex.Message);
        }
        made.Apply(updateMipmaps: false, makeNoLongerReadable: true);
        Made[kv] = made;
        Ours.Add(made.GetInstanceID());
        // Origins lets Show and Following map a copy back to its artwork.
        Origins[made.GetInstanceID()] = tex;
        return made;
    }

    /// <summary>
    /// The artwork's own pixels at the given size, read through a render target. Null if the read fails.
    /// </summary>
    private static Color32[] Read(Texture tex, int width, int height)
    {
        // The active render target is restored in finally, even when the read throws.
        RenderTexture before = RenderTexture.active;
        RenderTexture target = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        try
        {
            Graphics.Blit(tex, target);
            RenderTexture.active = target;
            Texture2D grab = new(width, height, TextureFormat.RGBA32, mipChain: false);
            grab.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
            Color32[] all = grab.GetPixels32();
            UnityEngine.Object.DestroyImmediate(grab);
            return all;
        }
        catch (Exception ex)
        {
            Plugin.Detail("Armour shade could not read " + tex.name + ": " + ex.Message);
            return null;
        }
        finally
        {
            RenderTexture.active = before;
            RenderTexture.ReleaseTemporary(target);
        }
    }

    private static readonly string[] Glosses = { "_Glossiness", "_MetalGloss", "_GlossMapScale" };

    // What a material carried before it was made matt, so Shine can put it back.
    internal sealed class Sheen
    {
        internal Texture Map;
        internal bool HadMap;
        /// <summary>
        /// A value of −1 marks a property that was not changed, so Shine leaves it alone.
        /// </summary>
        internal float Metallic = -1f;
        internal readonly float[] Gloss = { -1f, -1f, -1f };
    }

    private sealed class Daylit
    {
        internal UnityEngine.Material Mat;
        internal UnityEngine.Color Base;
        internal float Full;
        internal float Shown = 1f;
    }

    /// <summary>
    /// Makes every material of a prefab matt. Returns how many materials it changed.
    /// </summary>
    internal static int Cloth(UnityEngine.GameObject prefab)
    {
        if (prefab == null || LegendFx.Blind)
            return 0;
        int n = 0;
        prefab.GetComponentsInChildren(true, Found);
        for (int i = 0; i < Found.Count; i++)
        {
            Renderer r = Found[i];
            if (r == null || r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer || r.gameObject.name.StartsWith("MP_RarityShell", StringComparison.Ordinal))
                continue;
            foreach (UnityEngine.Material m in r.sharedMaterials)
                n += Cloth(m);
        }
        Found.Clear();
        return n;
    }

    internal static int Cloth(UnityEngine.Material mat)
    {
        // A material already recorded is skipped, so its matt values are never stored as
        // originals.
        if (mat == null || Sheens.ContainsKey(mat) || !mat.HasProperty("_MainTex") || mat.GetTexture("_MainTex") == null)
            return 0;
        Sheen tap = new();
        bool hit = false;
        if (mat.HasProperty("_Metallic") && mat.GetFloat("_Metallic") > 0f)
        {
            tap.Metallic = mat.GetFloat("_Metallic");
            mat.SetFloat("_Metallic", 0f);
            hit = true;
        }
        if (mat.HasProperty("_MetallicGlossMap") && mat.GetTexture("_MetallicGlossMap") != null)
        {
            tap.HadMap = true;
            tap.Map = mat.GetTexture("_MetallicGlossMap");
            mat.SetTexture("_MetallicGlossMap", SupporterLegendaries.MetalPlain);
            hit = true;
        }
        for (int k=0; k< Glosses.Length; k++)
        {
            // Only gloss above ClothGloss is lowered. Lower values stay as they are and are not
            // recorded.
            if (mat.HasProperty(Glosses[k]) && mat.GetFloat(Glosses[k]) > ClothGloss)
            {
                tap.Gloss[k] = mat.GetFloat(Glosses[k]);
                mat.SetFloat(Glosses[k], ClothGloss);
                hit = true;
            }
        }
        if (!hit)
            return 0;
        // Materials destroyed since they were recorded are dropped once the table grows large.
        if (Sheens.Count >= 256)
        {
            List<UnityEngine.Material> dead = new();
            foreach (UnityEngine.Material key in Sheens.Keys)
            {
                if (key == null)
                    dead.Add(key);
            }
            foreach (UnityEngine.Material key in dead)
                Sheens.Remove(key);
        }
        Sheens[mat] = tap;
        return 1;
    }

    internal static void Shine(UnityEngine.Material mat, bool on)
    {
        // on restores the recorded values, and off applies the matt values again. Only properties
        // recorded by Cloth are touched.
        if (mat == null || !Sheens.TryGetValue(mat, out Sheen tap))
            return;
        if (tap.Metallic >= 0f)
            mat.SetFloat("_Metallic", on ? tap.Metallic : 0f);
        if (tap.HadMap)
            mat.SetTexture("_MetallicGlossMap", on ? tap.Map : SupporterLegendaries.MetalPlain);
        for (int k = 0; k < Glosses.Length; k++)
        {
            if (tap.Gloss[k] >= 0f)
                mat.SetFloat(Glosses[k], on ? tap.Gloss[k] : ClothGloss);
        }
    }
}
