using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // A column of light over each legendary cache: a core line and a wider
    // glow, with a lamp near the foot, all under one root keyed on the cache
    // id. Sprites/Default, one colour top to bottom, dimmed by day.
    internal static class LegendBeams
    {
        // How tall the column stands.
        private const float Height = 320f;

        // The lamp's range and its night strength.
        internal const float LampRange = 8f;
        internal const float LampNight = 2.2f;

        // The daytime strength of the column and the lamp.
        internal const float DayDim = 0.45f;

        private static Material _material;
        private static bool _failed;

        // One root per cache, two lines and a lamp under it, so destroying the
        // root removes the lot.
        private sealed class Beam
        {
            internal GameObject Root;
            internal LineRenderer Core;
            internal LineRenderer Glow;
            internal Light Lamp;
            internal Vector3 At;
            internal Color Colour;
            internal float Dim;
        }

        // By cache id.
        private static readonly Dictionary<string, Beam> Beams =
            new Dictionary<string, Beam>(StringComparer.Ordinal);

        private static readonly List<string> Gone = new List<string>();

        // The beam's colour for a legend, off its element.
        internal static Color ColourOf(Legend legend)
        {
            // A null legend maps to 31, which matches no case and falls through to the default
            // gold.
            switch (legend != null ? (int)legend.Element : 31)
            {
                case (int)HitData.DamageType.Fire:
                    return new Color(1f, DayDim, 0.1f);
                case (int)HitData.DamageType.Frost:
                    return new Color(DayDim, 0.85f, 1f);
                case (int)HitData.DamageType.Lightning:
                    return new Color(0.7f, 0.55f, 1f);
                case (int)HitData.DamageType.Poison:
                    return new Color(DayDim, 1f, 0.3f);
                case (int)HitData.DamageType.Spirit:
                    return new Color(1f, 0.95f, 0.75f);
            }
            return new Color(1f, 0.78f, 0.3f);
        }

        // True when a beam is up for this cache.
        internal static bool Place(string id, Vector3 at, Color colour)
        {
            if (string.IsNullOrEmpty(id) || _failed) return false;
            try
            {
                Beam beam;
                // A cached entry whose root was destroyed elsewhere is rebuilt under the same id.
                if (!Beams.TryGetValue(id, out beam) || beam.Root == null)
                {
                    beam = Make(id, colour);
                    if (beam == null) return false;
                    Beams[id] = beam;
                }
                float dim = Dim();
                // Parts are repainted only when the beam moved more than 0.1 m (squared distance
                // 0.01), or its colour or dim changed.
                if ((beam.At - at).sqrMagnitude > 0.01f || beam.Colour != colour
                    || !Mathf.Approximately(beam.Dim, dim))
                    Set(beam, at, colour, dim);
                return true;
            }
            catch (Exception e)
            {
                // Half a finished column is as bad as none: say so once and
                // take every beam down.
                _failed = true;
                Plugin.Log.LogWarning("Legendary caches: the beam of light over a "
                    + "cache could not be drawn, so caches go without it this "
                    + "session. " + e.Message);
                Clear();
                return false;
            }
        }

        // Dimmed by day.
        internal static float Dim() =>
            EnvMan.instance != null && EnvMan.IsDay() ? DayDim : 1f;

        // The lamp's Light while its beam is up, else null.
        internal static Light LampOf(string id)
        {
            Beam beam;
            if (string.IsNullOrEmpty(id) || !Beams.TryGetValue(id, out beam)
                || beam.Root == null) return null;
            return beam.Lamp;
        }

        // Drops every beam not asked for, or whose root is gone.
        internal static void Keep(HashSet<string> wanted)
        {
            if (Beams.Count == 0) return;
            Gone.Clear();
            // A null set counts as wanting nothing, so every beam is dropped.
            foreach (KeyValuePair<string, Beam> pair in Beams)
                if (wanted == null || !wanted.Contains(pair.Key)
                    || pair.Value.Root == null) Gone.Add(pair.Key);
            // Keys are collected first and dropped afterwards, because removing from Beams during
            // its own enumeration throws.
            foreach (string stale in Gone) Drop(stale);
            Gone.Clear();
        }

        internal static void Clear()
        {
            Gone.Clear();
            // Keys are copied first for the same reason as in Keep.
            Gone.AddRange(Beams.Keys);
            foreach (string id in Gone) Drop(id);
            Gone.Clear();
        }

        private static void Drop(string id)
        {
            Beam beam;
            if (Beams.TryGetValue(id, out beam))
            {
                // Destroying the root removes both lines and the lamp with it.
                if (beam.Root != null) UnityEngine.Object.Destroy(beam.Root);
                Beams.Remove(id);
            }
        }

        private static Beam Make(string id, Color colour)
        {
            Material material = Material();
            if (material == null) return null;
            GameObject root = new GameObject("CysaRa_LegendBeam_" + id);
            // Kept across scene loads.
            UnityEngine.Object.DontDestroyOnLoad(root);
            Beam beam = new Beam
            {
                Root = root,
                Core = Line(root, "Core", material, 0.7f),
                Glow = Line(root, "Glow", material, 4.6f)
            };
            // The lamp: a point light 2.5m above the foot, without shadows.
            GameObject lampHost = new GameObject("Lamp");
            lampHost.transform.SetParent(root.transform, false);
            lampHost.transform.localPosition = new Vector3(0f, 2.5f, 0f);
            beam.Lamp = FxCalm.Calm(lampHost.AddComponent<Light>());
            beam.Lamp.type = LightType.Point;
            beam.Lamp.range = LampRange;
            beam.Lamp.intensity = LampNight;
            beam.Lamp.shadows = LightShadows.None;
            // The -1 sentinels make the first Place after Make always run Set.
            beam.Colour = new Color(-1f, -1f, -1f);
            beam.Dim = -1f;
            return beam;
        }

        private static LineRenderer Line(GameObject root, string name, Material material,
            float width)
        {
            GameObject host = new GameObject(name);
            host.transform.SetParent(root.transform, false);
            LineRenderer line = host.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = 2;
            line.widthMultiplier = width;
            line.numCapVertices = 0;
            line.alignment = LineAlignment.View;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.sharedMaterial = material;
            return line;
        }

        private static void Set(Beam beam, Vector3 at, Color colour, float dim)
        {
            beam.At = at;
            beam.Colour = colour;
            beam.Dim = dim;
            beam.Root.transform.position = at;
            // The core is tinted 30% toward white. Its alpha runs from 0.75 at the foot to 0.1 at
            // the top at night; by day these are 0.3375 and 0.045.
            Paint(beam.Core, at, Color.Lerp(colour, Color.white, 0.3f), 0.75f * dim,
                0.10f * dim);
            // The glow reaches zero alpha at the top, so only the core's faint tip is seen up
            // high.
            Paint(beam.Glow, at, colour, 0.28f * dim, 0f);
            if (beam.Lamp != null)
            {
                beam.Lamp.color = colour;
                // The lamp's night strength of 2.2 drops to 0.99 by day.
                beam.Lamp.intensity = LampNight * dim;
            }
        }

        // The near end sits 0.2 above the cache; the alpha fades to the top.
        private static void Paint(LineRenderer line, Vector3 at, Color colour,
            float bottom, float top)
        {
            if (line == null) return;
            line.SetPosition(0, at + Vector3.up * 0.2f);
            line.SetPosition(1, at + Vector3.up * Height);
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(colour, 0f), new GradientColorKey(colour, 1f) },
                new[] { new GradientAlphaKey(bottom, 0f),
                    new GradientAlphaKey(bottom * 0.8f, 0.5f),
                    new GradientAlphaKey(top, 1f) });
            line.colorGradient = gradient;
        }

        // A Sprites/Default material, made once and shared by every beam.
        private static Material Material()
        {
            if (_material != null) return _material;
            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null)
            {
                // Setting _failed makes every later Place return false straight away, so the
                // missing shader is reported once.
                _failed = true;
                Plugin.Log.LogWarning("Legendary caches: the beam shader could "
                    + "not be found, so caches go without their beam of "
                    + "light.");
                return null;
            }
            _material = new Material(shader)
            {
                name = "CysaRa_LegendBeam",
                renderQueue = 3100
            };
            return _material;
        }
    }
}
