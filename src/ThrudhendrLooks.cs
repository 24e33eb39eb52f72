using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Shared dressing for Thrudhendr and the Thymludr slug: borrowed lightning
/// effects, jagged arcs, and the bolt-tone motes and light both legendaries
/// carry.
/// </summary>
internal static class ThrudhendrLooks
{
    /// <summary>
    /// Bolt is the mid tone, Hot the near-white core and Deep the dark blue the glows fade toward;
    /// arcs, pillars and the cloak all mix these three.
    /// </summary>
    internal static readonly Color Bolt = new Color(0.52f, 0.84f, 1f, 1f);
    internal static readonly Color Hot = new Color(0.9f, 0.97f, 1f, 1f);
    internal static readonly Color Deep = new Color(0.16f, 0.36f, 0.95f, 1f);

    /// <summary>
    /// Tried in this order; the first prefab with a usable particle material wins and the rest are
    /// never looked at.
    /// </summary>
    private static readonly string[] Motes =
    {
        "fx_lightningstaff_charge",
        "vfx_lightningstaff_fire",
        "fx_chainlightning_spread",
        "fx_goblinking_nova"
    };
    private static readonly string[] Tones = { "_Color", "_TintColor", "_EmissionColor", "_AddColor" };

    private static Material _mote;
    private static bool _looked;

    /// <summary>
    /// Reused buffers for GetComponentsInChildren; they must be cleared after each use or the next
    /// Show would tame stale components.
    /// </summary>
    private static readonly List<Aoe> Areas = new List<Aoe>(4);
    private static readonly List<Projectile> Shots = new List<Projectile>(4);
    /// <summary>
    /// One jag buffer per point count, so arcs of equal length share an array and Jag allocates
    /// only for a count it has not seen.
    /// </summary>
    private static readonly Dictionary<int, Vector3[]> Scratch = new Dictionary<int, Vector3[]>();

    /// <summary>
    /// A borrowed effect at a point: the named prefab, shown with whatever in
    /// it would hurt made harmless, and tinted to the bolt colour unless the
    /// look is one LegendFx already recolours.
    /// </summary>
    internal static void Show(string look, Vector3 at, float scale = 1f)
    {
        // Three seconds of life, pushed per FxNear.Push.
        Show(look, at, scale, 3f, FxNear.Push);
    }

    internal static void Show(string look, Vector3 at, float scale, float life, FxNear near)
    {
        if (string.IsNullOrEmpty(look))
        {
            return;
        }

        GameObject made = LegendFx.Show(look, at, Quaternion.identity, scale, life, near);
        if (made == null)
        {
            return;
        }
        // Includes inactive children, so an area that turns on later is also harmless.
        made.GetComponentsInChildren(true, Areas);
        foreach (Aoe area in Areas)
        {
            // Besides taming, every area is told to hit nothing, so a borrowed blast shows but
            // never damages characters, props or terrain.
            OdinsTwinBlades.Tame(area);
            area.m_hitCharacters = false;
            area.m_hitProps = false;
            area.m_hitTerrain = false;
        }
        Areas.Clear();
        made.GetComponentsInChildren(true, Shots);
        foreach (Projectile shot in Shots)
        {
            OdinsTwinBlades.Tame(shot);
        }
        Shots.Clear();
        // Looks LegendFx already recolours are left alone, so they are not tinted twice.
        if (!LegendFx.Heard(look))
        {
            VegtamrLooks.Tone(made, Bolt);
        }
    }

    /// <summary>
    /// The spark mote: a copy of a borrowed lightning particle material,
    /// tinted bright blue-white. Where nothing borrowable was found, a plain
    /// energy material in the bolt colour is used instead.
    /// </summary>
    internal static Material Mote()
    {
        // The search runs once; after a miss the fallback is cached and no further lookups happen.
        if (_looked)
        {
            return _mote;
        }

        _looked = true;
        for (int i = 0; i < Motes.Length && _mote == null; i++)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(Motes[i]);
            if (prefab == null)
            {
                continue;
            }

            ParticleSystemRenderer[] renderers = prefab.GetComponentsInChildren<ParticleSystemRenderer>(true);
            foreach (ParticleSystemRenderer renderer in renderers)
            {
                if (renderer == null || renderer.sharedMaterial == null)
                {
                    continue;
                }

                // A copy, so the tint never changes the borrowed prefab's own material.
                _mote = new Material(renderer.sharedMaterial);
                _mote.name = "MP_ThrudhendrMote";
                foreach (string tone in Tones)
                {
                    if (_mote.HasProperty(tone))
                    {
                        // Times 1.8 lifts the colour above 1 for an emissive glow; alpha is reset
                        // to 1 after scaling.
                        _mote.SetColor(tone, new Color(Bolt.r, Bolt.g, Bolt.b, 1f) * 1.8f);
                    }
                }
                break;
            }
        }

        if (_mote == null)
        {
            _mote = LegendKit.Energy(Bolt);
            Plugin.Detail("Supporter legendaries: Thrudhendr found no lightning mote to borrow, so its sparks are plain.");
        }

        return _mote;
    }

    /// <summary>
    /// One straight run made jagged: the segments between the ends pushed off
    /// the line sideways and in height, a little each, biggest in the middle.
    /// The buffer belongs to the caller until the next call.
    /// </summary>
    internal static Vector3[] Jag(Vector3 from, Vector3 to, int points, float jag)
    {
        // Fewer than two points is raised to two, the bare ends.
        int count = Mathf.Max(2, points);
        if (!Scratch.TryGetValue(count, out Vector3[] buffer))
        {
            buffer = new Vector3[count];
            Scratch[count] = buffer;
        }

        Vector3 along = to - from;
        // A vertical run has no sideways direction to cross with up; right is used instead.
        Vector3 across = Vector3.Cross(along.normalized, Vector3.up);
        if (across.sqrMagnitude < 0.01f)
        {
            across = Vector3.right;
        }
        across.Normalize();
        Vector3 height = Vector3.Cross(across, along.normalized).normalized;

        for (int i = 0; i < buffer.Length; i++)
        {
            // Runs 0 to 1 over the points; with 5 points that is 0, 0.25, 0.5, 0.75, 1.
            float along01 = i / (float)(buffer.Length - 1);
            Vector3 point = from + along * along01;
            // The ends stay fixed so bolts meet exactly where they were aimed.
            if (i > 0 && i < buffer.Length - 1)
            {
                // Sine of the position: 0 at the ends, 1 at the middle, about 0.71 at a quarter.
                float swell = Mathf.Sin(along01 * Mathf.PI);
                point += across * (Random.Range(-jag, jag) * swell)
                    + height * (Random.Range(-jag, jag) * swell);
            }
            buffer[i] = point;
        }

        return buffer;
    }

    /// <summary>
    /// A bolt-tone point light without shadows on the given GameObject.
    /// </summary>
    internal static Light Lamp(GameObject on, Color tone, float range, float intensity)
    {
        // Passed through FxCalm before set up.
        Light lamp = FxCalm.Calm(on.AddComponent<Light>());
        lamp.type = LightType.Point;
        lamp.color = tone;
        lamp.range = range;
        lamp.intensity = intensity;
        lamp.shadows = LightShadows.None;
        return lamp;
    }
}
