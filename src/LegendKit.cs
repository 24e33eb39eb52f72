using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using HarmonyLib;
using Jotunn;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using CysaRa;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Things many supporter legendaries need, written once. Everything here is small and obvious on its own.
/// </summary>
internal static class LegendKit
{
    /// <summary>The highest a custom stream's colour is kept at when it is turned to a tone.</summary>
    internal const float CustomMost = 2f;

    /// <summary>A 0xRRGGBB number for a tone. Rounding rather than truncating keeps 0.29 from reading back 0.28.</summary>
    internal static int Rgb(Color tone)
    {
        // Clamping keeps HDR channels above 1 from spilling into the next byte. For example, (1,
        // 0.29, 0) gives 255, 74, 0, which is 0xFF4A00.
        int r = Mathf.Clamp(Mathf.RoundToInt(tone.r * 255f), 0, 255);
        int g = Mathf.Clamp(Mathf.RoundToInt(tone.g * 255f), 0, 255);
        int b = Mathf.Clamp(Mathf.RoundToInt(tone.b * 255f), 0, 255);
        return (r << 16) | (g << 8) | b;
    }

    /// <summary>
    /// The strength rating of a piece of gear, as OdinsTwinBlades rates it.
    /// </summary>
    internal static float Might(ItemDrop.ItemData item)
    {
        return OdinsTwinBlades.Might(item);
    }

    /// <summary>Might that counts on the battle: a build that is strong on paper sometimes lands hollow, and one more modest hits harder than it reads.</summary>
    internal static float Roll(Player player, ItemDrop.ItemData item, float share)
    {
        return OdinsTwinBlades.Roll(player, item, share);
    }

    /// <summary>Finds anything by its internal name: the game's own scene first, then the cloned prefabs.</summary>
    internal static GameObject Prefab(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }
        GameObject made = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
        // A name the scene lacks, or one asked for before ZNetScene exists, falls through to the
        // prefabs Jötunn holds.
        return made != null ? made : PrefabManager.Instance.GetPrefab(name);
    }

    /// <summary>
    /// Damage of one kind.
    /// </summary>
    internal static HitData.DamageTypes Bite(HitData.DamageType kind, float amount)
    {
        return JarlPowers.Of(kind, amount);
    }

    /// <summary>
    /// Plasma that glows without a shadow: the first of the unlit particle shaders the game has, so
    /// the effect is the colour rather than a lit sphere. Standard is only the fallback.
    /// </summary>
    internal static Material Energy(Color tone)
    {
        Shader shader = null;
        for (int i = 0; i < Shaders.Length && shader == null; i++)
        {
            shader = Shader.Find(Shaders[i]);
        }
        // If none of the listed shaders is found, Standard is used; it is lit, so the material
        // shades instead of glowing flat.
        Material made = new Material(shader != null ? shader : Shader.Find("Standard"))
        {
            name = "MP_LegendKitEnergy",
        };
        Tint(made, tone, 2.5f);
        // A queue of 3100 draws in the transparent range, after opaque geometry.
        made.renderQueue = 3100;
        return made;
    }

    /// <summary>
    /// Sets one material to a tone, for both the shaders the game uses: a tint property where it has
    /// one, the emission colour where it does not.
    /// </summary>
    internal static void Tint(Material mat, Color tone, float glow)
    {
        // Only glows above 1 pass through FxCalm.Glow, and only when FxCalm.Ring() is false; a
        // glow of 1 or less is applied as given.
        if (glow > 1f && !FxCalm.Ring())
        {
            glow = FxCalm.Glow(glow);
        }
        Tinted(mat, tone, glow);
    }

    private static void Tinted(Material mat, Color tone, float glow, bool quad = false)
    {
        if (mat == null)
        {
            return;
        }
        // A quad without its own emission map keeps its lit level as a ceiling, and one whose
        // emission keyword is off has none to give.
        for (int i = 0; i < Tints.Length; i++)
        {
            if (!mat.HasProperty(Tints[i]))
            {
                continue;
            }
            if (Tints[i] == "_EmissionColor")
            {
                // A camera-facing quad whose material has no emission map of its own only gets its
                // existing emission rescaled. The glow is capped at the brightness it already had,
                // and nothing is done when the emission keyword is off.
                if (quad && !FxCalm.Mapped(mat))
                {
                    if (mat.IsKeywordEnabled("_EMISSION"))
                    {
                        Color curr = mat.GetColor(Tints[i]);
                        float level = curr.maxColorComponent;
                        // For example, a current emission peaking at 1.2 with glow 2.5 gives the
                        // tone times 1.2.
                        mat.SetColor(Tints[i], tone * Mathf.Min(glow, level));
                    }
                }
                else
                {
                    mat.EnableKeyword("_EMISSION");
                    mat.SetColor(Tints[i], tone * glow);
                }
            }
            else
            {
                Color was = mat.GetColor(Tints[i]);
                // Alpha is kept from the material but raised to at least 0.35, so a recoloured,
                // nearly clear material still shows.
                mat.SetColor(Tints[i], new Color(tone.r, tone.g, tone.b, Mathf.Max(0.35f, was.a)));
            }
        }
    }

    /// <summary>
    /// Results are keyed by source material and then by tone, glow, quad and grey, so two renderers
    /// sharing one source with the same settings get the very same material.
    /// </summary>
    private static Material Shared(Material from, Color tone, float glow, bool quad, bool grey = false)
    {
        // One tone on one texture always reads the same, so it is made once and reused: every
        // projectile fired borrows this instead of building its own. A few glows are kept per
        // source material.
        List<Painted> had;
        if (!PaintedFrom.TryGetValue(from, out had))
        {
            had = new List<Painted>(2);
            PaintedFrom[from] = had;
        }
        Painted near = null;
        float gap = float.MaxValue;
        for (int i = 0; i < had.Count; i++)
        {
            Painted one = had[i];
            // A destroyed material compares equal to null in Unity, so entries whose material is
            // gone are skipped here and swept out below before the new one is added.
            if (one.Made == null || one.Tone != tone || one.Quad != quad || one.Grey != grey)
            {
                continue;
            }
            // Glow is matched exactly; a glow differing only by float rounding is a miss and goes
            // on to the nearest-glow search.
            if (one.Glow == glow)
            {
                return one.Made;
            }
            float apart = Mathf.Abs(one.Glow - glow);
            if (apart < gap)
            {
                gap = apart;
                near = one;
            }
        }
        // A near glow stands in at its own level once too many have been seen, rather than queuing
        // another duplicate to leak.
        const int MostPainted = 64;
        // With 64 or more entries for one source, the closest glow in the same tone and kind is
        // reused rather than a new material made. With no such match, a new one is still added and
        // the list keeps growing.
        if (near != null && had.Count >= MostPainted)
        {
            return near.Made;
        }
        Material made = new Material(from);
        made.name = from.name + "_Legend";
        Tinted(made, tone, glow, quad);
        if (grey)
        {
            TextureGrey.Apply(made);
        }
        // Dead entries are dropped only when a new material is made, so the count checked above
        // can include destroyed ones.
        had.RemoveAll(one => one.Made == null);
        had.Add(new Painted { Tone = tone, Glow = glow, Quad = quad, Grey = grey, Made = made });
        return made;
    }

    /// <summary>
    /// Recolours a prefab in place, for one fired in an even stream of build tones: a projectile
    /// catches its power's tint when it is made, but a shot keeps flying through a swing whose
    /// build changes weapon, and the tone it holds should run with that swing rather than with the
    /// one that made it. Not Paint, which can build a lamp and makes materials of its own.
    /// </summary>
    internal static void Repaint(GameObject made, Color tone, float glow)
    {
        Dress(made, tone, glow, 0f, shared: true);
    }

    /// <summary>
    /// Raises a tone so its brightest channel is at least 0.85, keeping its hue. A legendary's
    /// colour is chosen for its name alone, so a near-black one reads as nothing on screen.
    /// Applied from Drench, so every power that drenches a tone inherits it.
    /// </summary>
    internal static Color Lift(Color tone)
    {
        const float floor = 0.85f;
        float peak = tone.maxColorComponent;
        if (peak <= 0.001f || peak >= floor)
        {
            return tone;
        }
        // For example, a tone of (0.2, 0.1, 0) has peak 0.2, scale 4.25, and becomes (0.85, 0.425,
        // 0). A tone at or below 0.001 is treated as black and returned unchanged, so it is never
        // divided by near zero.
        float scale = floor / peak;
        return new Color(tone.r * scale, tone.g * scale, tone.b * scale, tone.a);
    }

    /// <summary>
    /// True for debris a swing throws up rather than the power's own effect: a particle renderer
    /// with a surface shader, or a mesh one queued below the debris line. Tinting either with a
    /// legendary's hue is what turns a swing's debris all the colour of the weapon (0.7.1).
    /// </summary>
    private static bool Debris(Renderer shown)
    {
        ParticleSystemRenderer rend = shown as ParticleSystemRenderer;
        if (rend == null)
        {
            return false;
        }
        Material mat = rend.sharedMaterial;
        if (mat == null)
        {
            return false;
        }
        const int DebrisQueue = 2450;
        // Any particle renderer whose shader name contains "Surface" counts as debris, whatever
        // its render mode.
        if (mat.shader != null && mat.shader.name.IndexOf("Surface", StringComparison.Ordinal) >= 0)
        {
            return true;
        }
        // Only mesh particles are checked against the queue. Billboard particles below 2450 still
        // count as effect and are tinted.
        return rend.renderMode == ParticleSystemRenderMode.Mesh && mat.renderQueue < DebrisQueue;
    }

    /// <summary>What one puff has to do with recolouring: see Debris(Renderer).</summary>
    private static bool Debris(ParticleSystem puff)
    {
        ParticleSystemRenderer rend = puff.GetComponent<ParticleSystemRenderer>();
        return rend != null && Debris(rend);
    }

    /// <summary>
    /// Repaints a prefab through and through: every particle splash goes down to the tone, every
    /// trail becomes a fade of it, and paired hits shade a touch deeper. colorBySpeed is switched
    /// off, so a hue is what is drawn whatever a behaviour would paint over it.
    ///
    /// The whole attack tints, not just the core: a swing's splashes read as part of its own colour.
    /// With <paramref name="grey"/> the grey sprites take the hue and their custom colour streams are
    /// turned to it too; debris puffs keep their own colour, and non-mesh ones are stopped (0.7.1).
    ///
    /// The tone's brightest channel is raised to at least 0.85 first (Lift), because a legendary's
    /// colour is chosen for its name alone and a near-black tone leaves a dark prefab reading as nothing.
    /// </summary>
    internal static void Drench(GameObject made, Color tone, float glow, bool grey = false)
    {
        if (made == null)
        {
            return;
        }
        tone = Lift(tone);
        // Dress sets a single start colour first; the loop below replaces it with the two-colour
        // range.
        Dress(made, tone, glow, 0f, shared: true, grey: grey);
        // 0.55 of the tone is the darker end of every start-colour range and fade. For example, a
        // tone of (1, 0.5, 0) gives (0.55, 0.275, 0).
        Color deep = new Color(tone.r * 0.55f, tone.g * 0.55f, tone.b * 0.55f, 1f);
        foreach (ParticleSystem puff in made.GetComponentsInChildren<ParticleSystem>(true))
        {
            if (Debris(puff))
            {
                ParticleSystemRenderer drawn = puff.GetComponent<ParticleSystemRenderer>();
                // Debris that draws as billboards is stopped and cleared outright. Mesh debris
                // keeps emitting in its own colours.
                if (drawn != null && drawn.renderMode != ParticleSystemRenderMode.Mesh)
                {
                    var emit = puff.emission;
                    emit.enabled = false;
                    puff.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
                continue;
            }
            ParticleSystem.MainModule main = puff.main;
            // Reading .color takes the constant colour; in a gradient or two-colour mode the alpha
            // kept below comes from that value, not from the prefab's range.
            Color was = main.startColor.color;
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(tone.r, tone.g, tone.b, Mathf.Max(0.4f, was.a)),
                new Color(deep.r, deep.g, deep.b, Mathf.Max(0.4f, was.a)));
            ParticleSystem.ColorOverLifetimeModule fade = puff.colorOverLifetime;
            if (fade.enabled)
            {
                // Only the colours change; the existing alpha keys are reused, so the fade's
                // timing stays as it was.
                fade.color = new ParticleSystem.MinMaxGradient(Fade(tone, deep, Alphas(fade.color)));
            }
            ParticleSystem.ColorBySpeedModule sped = puff.colorBySpeed;
            if (sped.enabled)
            {
                // A colour-by-speed map of the prefab's own tints: off, so a splash stays the hue.
                sped.enabled = false;
            }
            // Grey sprites set a draw colour per particle through a custom stream (0.6.10).
            ParticleSystem.CustomDataModule data = puff.customData;
            // Custom streams are recoloured only for grey sprites, whose draw colour comes from
            // the stream rather than from the start colour.
            if (grey && data.enabled)
            {
                Recolour(data, ParticleSystemCustomData.Custom1, tone);
                Recolour(data, ParticleSystemCustomData.Custom2, tone);
            }
            ParticleSystem.TrailModule trail = puff.trails;
            if (trail.enabled)
            {
                trail.colorOverLifetime = new ParticleSystem.MinMaxGradient(tone);
                trail.colorOverTrail = new ParticleSystem.MinMaxGradient(Fade(tone, deep, null));
            }
        }
        foreach (TrailRenderer streak in made.GetComponentsInChildren<TrailRenderer>(true))
        {
            streak.colorGradient = Fade(tone, deep, null);
        }
    }

    /// <summary>
    /// Reads, scales and writes back one stream's colour, whichever way it is held: a constant, two
    /// endpoints, one map or a map whose endpoints are ramps. The result goes back in the shape it
    /// arrived in.
    /// </summary>
    private static void Recolour(ParticleSystem.CustomDataModule data, ParticleSystemCustomData stream, Color tone)
    {
        // Only a colour stream is painted.
        if (data.GetMode(stream) != ParticleSystemCustomDataMode.Color)
        {
            return;
        }
        ParticleSystem.MinMaxGradient was = data.GetColor(stream);
        switch (was.mode)
        {
            case ParticleSystemGradientMode.Color:
                data.SetColor(stream, new ParticleSystem.MinMaxGradient(Hue(was.color, tone)));
                break;
            case ParticleSystemGradientMode.TwoColors:
                data.SetColor(stream, new ParticleSystem.MinMaxGradient(Hue(was.colorMin, tone), Hue(was.colorMax, tone)));
                break;
            case ParticleSystemGradientMode.Gradient:
            case ParticleSystemGradientMode.RandomColor:
                ParticleSystem.MinMaxGradient bar = new ParticleSystem.MinMaxGradient(Hue(was.gradient, tone));
                // The constructor that takes one gradient sets Gradient mode, so a RandomColor
                // stream is set back to its own mode by hand.
                bar.mode = was.mode;
                data.SetColor(stream, bar);
                break;
            case ParticleSystemGradientMode.TwoGradients:
                data.SetColor(stream, new ParticleSystem.MinMaxGradient(Hue(was.gradientMin, tone), Hue(was.gradientMax, tone)));
                break;
        }
    }

    /// <summary>The colour <paramref name="was"/> was drawn as, turned to <paramref name="tone"/>, kept as bright as it was made (capped at CustomMost to stay fine as a HDR colour).</summary>
    internal static Color Hue(Color was, Color tone)
    {
        // Brightness is taken from the old colour and the hue from the tone. For example, was (3,
        // 1, 0) caps at 2; a tone of (0.5, 0.25, 0) is scaled by 4 to give (2, 1, 0).
        float bright = Mathf.Min(was.maxColorComponent, CustomMost);
        // The 0.001 floor keeps a black tone from dividing by zero; such a tone gives black at the
        // old colour's alpha.
        float made = Mathf.Max(0.001f, tone.maxColorComponent);
        float scale = bright / made;
        return new Color(tone.r * scale, tone.g * scale, tone.b * scale, was.a);
    }

    private static Gradient Hue(Gradient was, Color tone)
    {
        if (was == null)
        {
            return null;
        }
        GradientColorKey[] keys = was.colorKeys;
        for (int i = 0; i < keys.Length; i++)
        {
            keys[i].color = Hue(keys[i].color, tone);
        }
        // colorKeys returns a copy, so the edited keys go onto a new gradient; the source gradient
        // is never changed.
        Gradient made = new Gradient { mode = was.mode };
        made.SetKeys(keys, was.alphaKeys);
        return made;
    }

    /// <summary>
    /// The alpha keys a bar fades by, whichever map it reads them from, so that changing its
    /// colour does not change how it fades. Null when there is no map, and Fade's own
    /// fade-out is used instead.
    /// </summary>
    private static GradientAlphaKey[] Alphas(ParticleSystem.MinMaxGradient from)
    {
        Gradient bar = from.mode == ParticleSystemGradientMode.Gradient || from.mode == ParticleSystemGradientMode.RandomColor
            ? from.gradient
            : from.mode == ParticleSystemGradientMode.TwoGradients ? from.gradientMax : null;
        return bar != null && bar.alphaKeys != null && bar.alphaKeys.Length > 0 ? bar.alphaKeys : null;
    }

    private static Gradient Fade(Color tone, Color deep, GradientAlphaKey[] alphas)
    {
        Gradient fade = new Gradient();
        fade.SetKeys(
            new[] { new GradientColorKey(tone, 0f), new GradientColorKey(deep, 1f) },
            alphas ?? new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
        return fade;
    }

    /// <summary>
    /// Colours a prefab however it is made: every renderer in it, every particle splash, and any
    /// light it carries. Games tint materials every which way (a colour property or emission), so
    /// this repaints the material and leaves the shape and motion alone.
    /// If the prefab has no light and <paramref name="lamp"/> is above zero, one is added at that
    /// range so the power reads against bright sky.
    /// </summary>
    internal static void Paint(GameObject made, Color tone, float glow, float lamp)
    {
        Dress(made, tone, glow, lamp);
    }

    private static void Dress(GameObject made, Color tone, float glow, float lamp, bool shared = false, bool grey = false)
    {
        if (made == null)
        {
            return;
        }
        bool ring = FxCalm.Ring();
        if (!ring)
        {
            glow = FxCalm.Glow(glow);
        }
        foreach (Renderer rend in made.GetComponentsInChildren<Renderer>(true))
        {
            if (rend == null || Debris(rend))
            {
                continue;
            }
            Material[] mats = rend.sharedMaterials;
            Material[] tinted = new Material[mats.Length];
            // Particle renderers that draw billboards rather than meshes count as quads, and
            // Tinted treats their emission differently.
            bool quad = rend is ParticleSystemRenderer psr && psr.renderMode != ParticleSystemRenderMode.Mesh;
            for (int j = 0; j < mats.Length; j++)
            {
                if (mats[j] == null)
                {
                    continue;
                }
                if (shared)
                {
                    // Grey treatment is asked for only on non-quad renderers; quads get the hue
                    // through the particle colour streams in Drench instead.
                    tinted[j] = Shared(mats[j], tone, glow, quad, grey && !quad);
                }
                else
                {
                    tinted[j] = new Material(mats[j]);
                    tinted[j].name = mats[j].name + "_Legend";
                    Tinted(tinted[j], tone, glow, quad);
                }
            }
            // The array is written back whole and null slots stay null, keeping the renderer's
            // material slots where they were.
            rend.sharedMaterials = tinted;
            // A trail and a line carry their own colours, which a material tint does not reach,
            // so one taken unchanged reads as the prefab it was cloned from rather than the tone
            // it was dressed to. A trail fades to clear at its end.
            if (rend is TrailRenderer streak)
            {
                streak.startColor = tone;
                streak.endColor = new Color(tone.r, tone.g, tone.b, 0f);
            }
            else if (rend is LineRenderer line)
            {
                line.startColor = tone;
                line.endColor = tone;
            }
        }
        foreach (ParticleSystem puff in made.GetComponentsInChildren<ParticleSystem>(true))
        {
            if (Debris(puff))
            {
                continue;
            }
            ParticleSystem.MainModule main = puff.main;
            Color was = main.startColor.color;
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(tone.r, tone.g, tone.b, Mathf.Max(0.4f, was.a)));
        }
        bool lit = false;
        foreach (Light lightBulb in made.GetComponentsInChildren<Light>(true))
        {
            lightBulb.color = tone;
            lit = true;
        }
        // A light is added only when the prefab has none at all; an existing light is only
        // recoloured, and its range is left as it was.
        if (!lit && lamp > 0f)
        {
            Light bulb = made.AddComponent<Light>();
            bulb.type = LightType.Point;
            bulb.color = tone;
            bulb.range = lamp;
            bulb.intensity = 1.8f;
            bulb.shadows = LightShadows.None;
            if (!ring)
            {
                FxCalm.Calm(bulb);
            }
        }
    }

    /// <summary>
    /// Returns the prefab of that internal name if it was made already, or clones a projectile from
    /// <paramref name="source"/> and colours it, so every power spawns the same clone rather than a
    /// new one each time. Colours may be glowing (values above one) for effects that should read
    /// against bright sky. Returns null if <paramref name="source"/> is missing or not a projectile.
    /// </summary>
    internal static GameObject Clone(string name, string source, Color tone, float glow, float lamp = 0f)
    {
        // A clone already registered under this name is returned as it stands: tone, glow and lamp
        // from this call are ignored, and the first call's colours stick.
        GameObject made = PrefabManager.Instance.GetPrefab(name);
        if (made != null)
        {
            return made;
        }
        GameObject prefab = Prefab(source);
        if (prefab == null || prefab.GetComponent<Projectile>() == null)
        {
            Plugin.Log.LogWarning("Supporter legendaries: the game has no " + source + " to make "
                + name + " from, so that power flies without it. Everything else is unaffected.");
            return null;
        }
        made = PrefabManager.Instance.CreateClonedPrefab(name, prefab);
        if (made == null)
        {
            return null;
        }
        // OdinsTwinBlades tames the projectile; each of these drops what is specific to one attack
        // type: a spawn on hit, a status effect, or a bounce.
        Projectile shot = made.GetComponent<Projectile>();
        OdinsTwinBlades.Tame(shot);
        shot.m_spawnOnHit = null;
        shot.m_randomSpawnOnHit = new List<GameObject>();
        shot.m_spawnOnTtl = false;
        shot.m_bounce = false;
        shot.m_aoeSkipWearNTear = true;
        shot.m_dodgeable = true;
        shot.m_blockable = true;
        shot.m_statusEffect = "";
        // With both glow and lamp at zero, the clone keeps the source prefab's colours.
        if (glow > 0f || lamp > 0f)
        {
            Paint(made, tone, glow, lamp);
        }
        // Registered with Jötunn under the new name, so later calls find it above and no second
        // clone is made.
        PrefabManager.Instance.AddPrefab(new CustomPrefab(made, false));
        return made;
    }

    /// <summary>
    /// Clones an Aoe prefab, tamed the same way. The caller positions it and sets damage, force and
    /// radius itself, since those are what tell one power's burst from another's.
    /// </summary>
    internal static GameObject CloneArea(string name, string source)
    {
        GameObject made = PrefabManager.Instance.GetPrefab(name);
        if (made != null)
        {
            return made;
        }
        GameObject prefab = Prefab(source);
        // The Aoe may sit on any child, inactive ones included, and every one found is tamed
        // below.
        if (prefab == null || prefab.GetComponentInChildren<Aoe>(true) == null)
        {
            Plugin.Log.LogWarning("Supporter legendaries: the game has no " + source + " to make "
                + name + " from, so that power strikes unseen. Everything else is unaffected.");
            return null;
        }
        made = PrefabManager.Instance.CreateClonedPrefab(name, prefab);
        if (made == null)
        {
            return null;
        }
        foreach (Aoe area in made.GetComponentsInChildren<Aoe>(true))
        {
            OdinsTwinBlades.Tame(area, name);
        }
        PrefabManager.Instance.AddPrefab(new CustomPrefab(made, false));
        return made;
    }

    /// <summary>
    /// Fires one attack from a prefab. The projectile harms neither its owner nor friends. Returns
    /// null when anything is missing, so a caller can skip the follow-on cleanly.
    /// </summary>
    internal static Projectile Shoot(GameObject prefab, Player player, ItemDrop.ItemData item, Vector3 from,
        Vector3 dir, float speed, HitData.DamageTypes bite, float push, float life)
    {
        if (prefab == null || player == null || item == null)
        {
            return null;
        }
        // A near-zero direction would give LookRotation nothing to face, so the player's facing is
        // used.
        if (dir.sqrMagnitude < 0.0001f)
        {
            dir = player.transform.forward;
        }
        dir.Normalize();
        GameObject go = UnityEngine.Object.Instantiate(prefab, from, Quaternion.LookRotation(dir));
        if (go == null)
        {
            return null;
        }
        if (!go.activeSelf)
        {
            // A prefab whose root is switched off keeps its whole tree asleep until something turns
            // the root back on (0.6.8).
            go.SetActive(true);
        }
        Projectile shot = go.GetComponent<Projectile>();
        if (shot == null)
        {
            UnityEngine.Object.Destroy(go);
            return null;
        }
        // The prefab was cloned from the game's own projectile, so the item it leaves, its burst on
        // landing and its chance of a fresh projectile where it lands are switched off here; a power
        // that wants any back puts it back itself.
        shot.m_respawnItemOnHit = false;
        shot.m_spawnItem = null;
        shot.m_spawnOnHit = null;
        if (shot.m_randomSpawnOnHit != null && shot.m_randomSpawnOnHit.Count > 0)
        {
            // Replaced by a new empty list rather than cleared, so the list object shared with the
            // prefab is left untouched.
            shot.m_randomSpawnOnHit = new List<GameObject>();
        }
        shot.m_hitOwner = false;
        shot.m_hitFriendly = false;
        shot.m_noDamageFriendly = true;
        shot.m_doOwnerRaytest = false;
        HitData hit = new HitData();
        hit.m_damage = bite;
        hit.m_pushForce = push;
        hit.m_blockable = true;
        hit.m_dodgeable = true;
        hit.m_backstabBonus = 1f;
        hit.m_skill = item.m_shared.m_skillType;
        hit.m_skillRaiseAmount = 0.05f;
        hit.m_hitType = HitData.HitType.PlayerHit;
        hit.SetAttacker(player);
        // Speed is floored at 1, so a zero or negative speed still sends the shot forward.
        shot.Setup(player, dir * Mathf.Max(1f, speed), -1f, hit, item, null);
        LegendShots.Own(shot);
        if (!LegendFx.Mine(player, item))
        {
            LegendFx.Dim(go);
        }
        // Cleared once more after Setup, which may set them from the item again.
        shot.m_respawnItemOnHit = false;
        shot.m_spawnItem = null;
        // A life of zero or less keeps the prefab's own time to live.
        if (life > 0f)
        {
            shot.m_ttl = life;
        }
        return shot;
    }

    /// <summary>The creature a projectile struck, or null for the ground or nothing it recognises.</summary>
    internal static Character Struck(Collider hit)
    {
        if (hit == null)
        {
            return null;
        }
        GameObject who = Projectile.FindHitObject(hit);
        return who != null ? who.GetComponent<Character>() : null;
    }

    /// <summary>
    /// Spreads projectiles evenly around a point at a level, since every prefab in scope flies
    /// straight, so an orbit or a burst is faked by choosing the directions. Sets nothing up first:
    /// <paramref name="prefab"/> is Shoot's to dress. <paramref name="made"/>, when given, is handed each shot made.
    /// </summary>
    internal static int Radial(GameObject prefab, Player player, ItemDrop.ItemData item, Vector3 center,
        int many, float speed, HitData.DamageTypes bite, float push, float life, float lift, float turn = 0f,
        Action<Projectile> made = null)
    {
        int shot = 0;
        // At least one shot goes out even when zero or fewer are asked for. The shot count
        // returned is the number Shoot made, which can be fewer when it fails.
        many = Mathf.Max(1, many);
        for (int i = 0; i < many; i++)
        {
            // For example, 4 shots with a turn of 10 fly at 10, 100, 190 and 280 degrees.
            float around = turn + 360f * i / many;
            Vector3 dir = Quaternion.Euler(0f, around, 0f) * Vector3.forward;
            // lift is set on a unit horizontal vector, so a lift of 1 climbs at 45 degrees.
            dir.y = lift;
            // Starting 0.6 along the direction spreads the shots out from the centre instead of
            // stacking them at one point.
            Projectile one = Shoot(prefab, player, item, center + dir.normalized * 0.6f, dir, speed, bite, push, life);
            if (one != null)
            {
                made?.Invoke(one);
                shot++;
            }
        }
        return shot;
    }

    /// <summary>
    /// Places an Aoe prefab (a strike, a burst, or a field) with the attack's damage, force and size.
    /// The callback writes <paramref name="bite"/>, <paramref name="push"/> and any radius onto the
    /// area it is given, then hands it to <paramref name="more"/> when that is given.
    /// </summary>
    internal static void Area(GameObject prefab, Player player, ItemDrop.ItemData item, Vector3 at,
        HitData.DamageTypes bite, float radius, float push, Action<Aoe> more = null)
    {
        if (prefab == null)
        {
            return;
        }
        OdinsTwinBlades.Area(prefab, player, item, at, delegate(Aoe area)
        {
            area.m_damage = bite;
            area.m_attackForce = push;
            // A radius of zero or less leaves the prefab's own radius.
            if (radius > 0f)
            {
                area.m_radius = radius;
            }
            more?.Invoke(area);
        });
    }

    /// <summary>The ground under a point, for spawning a strike on the surface rather than in the air.</summary>
    internal static Vector3 Ground(Vector3 at)
    {
        // Solid height, which counts things built or placed, is tried first; bare terrain height
        // is the fallback.
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out float solid, 2))
        {
            at.y = solid;
        }
        else if (ZoneSystem.instance != null)
        {
            at.y = ZoneSystem.instance.GetGroundHeight(at);
        }
        return at;
    }

    /// <summary>
    /// Where a power should aim: the creature or point the player is looking at, within a reach,
    /// and who it is when that was a creature. The sphere cast is for a near miss; a direct ray
    /// after, so it is the world under the crosshair rather than a point angled across to it. The
    /// ground at full reach rather than none at all.
    /// </summary>
    internal static Vector3 Aimed(Player player, float range, out Character foe)
    {
        foe = null;
        Transform eye = player.m_eye != null ? player.m_eye : player.transform;
        Vector3 from = eye.position, at = eye.forward;
        if (Physics.SphereCast(from, 0.4f, at, out RaycastHit near, range, OdinsTwinBlades.Mask, QueryTriggerInteraction.Collide))
        {
            Character who = near.collider != null ? near.collider.GetComponentInParent<Character>() : null;
            // A sphere hit counts only for a living foe other than the caster; anything else falls
            // through to the direct ray.
            if (who != null && who != player && !who.IsDead() && LegendPowers.Foe(player, who))
            {
                foe = who;
                return who.transform.position;
            }
        }
        // A wall between the caster and the creature is the world rather than the mob, so the point
        // is the face of it the power should land at (0.6.8).
        if (Physics.Raycast(from, at, out RaycastHit wall, range, OdinsRavens.Solid, QueryTriggerInteraction.Ignore))
        {
            return wall.point;
        }
        // Nothing hit within reach, so the point on the ground straight below full reach is used.
        return Ground(from + at * range);
    }

    /// <summary>A creature near a point that is not in a given set, for carrying a power from one to another.</summary>
    internal static Character Nearest(Player player, Vector3 at, float radius, ICollection<Character> skip)
    {
        List<Character> all = new List<Character>(16);
        OdinsTwinBlades.Around(player, at, radius, all);
        Character best = null;
        float bestMy = float.MaxValue;
        foreach (Character mine in all)
        {
            // Creatures in skip are passed over, so a chained power does not return to a target
            // already struck.
            if (skip != null && skip.Contains(mine))
            {
                continue;
            }
            float my = (mine.transform.position - at).sqrMagnitude;
            if (my < bestMy)
            {
                bestMy = my;
                best = mine;
            }
        }
        return best;
    }

    /// <summary>
    /// Drops a strike onto a ground point from high above, the shape of a called-down bolt.
    /// </summary>
    internal static void SkyBolt(GameObject bolt, Player player, ItemDrop.ItemData item, Vector3 ground,
        HitData.DamageTypes bite, float push, float height)
    {
        if (bolt == null)
        {
            return;
        }
        // Starting high enough that a bolt flying straight down is on the screen the whole way:
        // one started closer in appeared midway and seemed to teleport. A sideways jitter keeps
        // near misses varying rather than landing in one cross pattern.
        Vector3 top = ground + Vector3.up * height
            + new Vector3(UnityEngine.Random.Range(-1.5f, 1.5f), 0f, UnityEngine.Random.Range(-1.5f, 1.5f));
        // At 70 per second the fall lasts height/70 seconds. The life is height/60 plus 0.6, which
        // leaves room for the jitter and a ground a little lower; at height 30 that is 1.1 seconds
        // against a 0.43-second fall.
        Shoot(bolt, player, item, top, (ground - top).normalized, 70f, bite, push, height / 60f + 0.6f);
    }

    /// <summary>
    /// Darkens the world for a few seconds with a stock environment, for a power whose name is a
    /// sky. Only for the local player out of doors, and only when nothing else has forced one:
    /// what is there is kept.
    /// </summary>
    internal static void Darken(Player player, string env, float life)
    {
        // Only the local player outdoors may change the sky. The check also stops here when the
        // forced-environment field could not be read.
        if (player == null || player != Player.m_localPlayer || EnvMan.instance == null || ForcedEnv == null
            || string.IsNullOrEmpty(env) || player.InInterior())
        {
            return;
        }
        string held = ForcedEnv(EnvMan.instance) ?? "";
        // Another forced environment is kept. Only an empty sky or one this class set itself may
        // be overwritten, so back-to-back calls can extend or replace their own night.
        if (held.Length > 0 && held != _ourEnv)
        {
            return;
        }
        _ourEnv = env;
        // A later call moves the deadline for every pending Brighten, so only the newest timer's
        // wake-up clears the sky.
        _envUntil = Time.time + life;
        EnvMan.instance.SetForceEnvironment(env);
        Supporters.Run(Brighten(life));
    }

    /// <summary>Clears the night once its time is up, unless something else has taken the sky since.</summary>
    private static IEnumerator Brighten(float life)
    {
        // The extra tenth of a second puts the wake-up after _envUntil, so a timer that is still
        // the latest one passes the check below instead of bailing out by a hair.
        yield return new WaitForSeconds(life + 0.1f);
        // Another darkening may have begun meanwhile and taken the sky's clock with it: leave this
        // one to its own timer. Without this a long call running alongside a short one lifted its
        // night seconds early.
        if (Time.time < _envUntil || EnvMan.instance == null || ForcedEnv == null)
        {
            yield break;
        }
        string now = ForcedEnv(EnvMan.instance) ?? "";
        // The sky is cleared only if it still holds the environment set here; if something else
        // forced its own since, that one stays. _ourEnv is emptied either way so a later Darken is
        // not refused.
        if (now == _ourEnv)
        {
            EnvMan.instance.SetForceEnvironment("");
        }
        _ourEnv = "";
    }

    /// <summary>Lifts the night at once, for when the player's own power goes down.</summary>
    internal static void Lighten()
    {
        if (_ourEnv.Length == 0 || EnvMan.instance == null || ForcedEnv == null)
        {
            // Only a sky this class forced is cleared; one another caller forced since is left
            // standing.
            return;
        }
        if ((ForcedEnv(EnvMan.instance) ?? "") == _ourEnv)
        {
            EnvMan.instance.SetForceEnvironment("");
        }
        _ourEnv = "";
        _envUntil = 0f;
    }

    private static string _ourEnv = "";
    private static float _envUntil;
    internal static readonly AccessTools.FieldRef<Projectile, Vector3> Velocity =
        SafeAccess.FieldRef<Projectile, Vector3>("m_vel");
    private static readonly AccessTools.FieldRef<EnvMan, string> ForcedEnv =
        SafeAccess.FieldRef<EnvMan, string>("m_forceEnv");
    private static readonly string[] Tints = { "_Color", "_TintColor", "_EmissionColor", "_AddColor" };
    private static readonly string[] Shaders =
        { "Particles/Standard Unlit", "Legacy Shaders/Particles/Additive", "Sprites/Default", "Unlit/Color" };
    private static readonly Dictionary<Material, List<Painted>> PaintedFrom = new Dictionary<Material, List<Painted>>();

    /// <summary>One material made from a source for a tone, a glow and a kind of renderer.</summary>
    private sealed class Painted
    {
        internal Color Tone;
        internal float Glow;
        internal bool Quad;
        internal bool Grey;
        internal Material Made;
    }

    /// <summary>
    /// Writes a line of a power's own to the caster in the corner of the screen, under the
    /// legendary's name where it has one.
    /// </summary>
    internal static void Say(Player player, string key, params object[] args)
    {
        if (player != null && player == Player.m_localPlayer)
        {
            player.Message(MessageHud.MessageType.TopLeft, Loc.T(Spoken(player, key), args));
        }
    }

    /// <summary>
    /// Writes a line of a power's own to the caster in the middle of the screen.
    /// </summary>
    internal static void Shout(Player player, string key, params object[] args)
    {
        if (player != null && player == Player.m_localPlayer)
        {
            player.Message(MessageHud.MessageType.Center, Loc.T(Spoken(player, key), args));
        }
    }

    /// <summary>The line to speak for a power, under the name of whichever legendary the caster is carrying.</summary>
    internal static string Spoken(Player player, string key)
    {
        // Keys without the legend_ prefix are passed through unchanged.
        if (player == null || string.IsNullOrEmpty(key) || !key.StartsWith("legend_", StringComparison.Ordinal))
        {
            return key;
        }
        ItemDrop.ItemData held = player.GetCurrentWeapon();
        Legend mine = held != null ? SupporterLegendaries.Of(held) : null;
        if (mine == null || string.IsNullOrEmpty(mine.Id))
        {
            return key;
        }
        // For example, key legend_strike under legendary id x becomes legend_x_say_strike. It is
        // used only if English has it, otherwise the plain key is used.
        string named = "legend_" + mine.Id + "_say_" + key.Substring("legend_".Length);
        return Loc.Has("English", named) ? named : key;
    }

    /// <summary>Whether the player is occupying the ability keys with something else.</summary>
    internal static bool Busy(Player player)
    {
        // A missing player counts as busy, so callers can skip their power without a null check of
        // their own.
        return player == null || player.IsDead() || player.InIntro() || player.IsTeleporting() || Ui.Busy()
            || Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus());
    }

    /// <summary>
    /// A swallowed failure in a legendary power, named for the power rather than waved through, so
    /// a stale part of the scene or a missing prefab leaves a word behind. The caller names what it
    /// was trying to do; the exception's message goes with it.
    /// </summary>
    internal static void Warn(string what, Exception ex)
    {
        // Only the exception's message is logged, not its stack trace; ex must not be null.
        Plugin.Detail("Supporter legendaries: " + what + " (" + ex.Message + ").");
    }
}
