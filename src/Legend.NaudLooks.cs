using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content;

// the look of the chain weapon's four modes: each mode has its own tone, and
// its chains are drawn in a silver taken from the weapon's own model
internal static class NaudLooks
{
    internal const int Bind = 1;
    internal const int Mend = 2;
    internal const int Seal = 3;
    internal const int Judge = 4;

    internal static readonly Color BindTone = new(0.45f, 0.72f, 1f, 1f);
    internal static readonly Color MendTone = new(0.55f, 1f, 0.82f, 1f);
    internal static readonly Color SealTone = new(0.62f, 0.55f, 1f, 1f);
    internal static readonly Color JudgeTone = new(0.88f, 0.94f, 1f, 1f);
    internal static readonly Color WeakTone = new(0.52f, 0.8f, 1f, 1f);

    internal static Color Tone(int kind) => kind switch
    {
        Mend => MendTone,
        Seal => SealTone,
        Judge => JudgeTone,
        _ => BindTone
    };

    // the glowing material in the given tone
    internal static Material Energy(Color tone) => LegendKit.Energy(tone);

    private static Material _metal;
    private static bool _lookedMetal;

    // the chain silver, looked up once
    internal static Material Metal()
    {
        if (_lookedMetal) return _metal;
        // The flag is set before the lookup, so a failed or empty search is not repeated and later
        // calls return null.
        _lookedMetal = true;
        try
        {
            // Unknown modes fall back to the bind tone.
            Legend? owner = null;
            foreach (Legend item in SupporterLegendaries.All)
                if (item != null && item.Prefab == "MP_Legend_Naudfjotrar")
                {
                    owner = item;
                    break;
                }
            var body = owner != null && !string.IsNullOrEmpty(owner.Model)
                ? SupporterLegendaries.ModelOf(owner.ModelBundle, owner.Model)
                : null;
            var link = body != null ? body.GetComponentInChildren<MeshRenderer>(true) : null;
            if (link != null && link.sharedMaterial != null)
            {
                // a copy, so the model's shared material is never recoloured
                _metal = new Material(link.sharedMaterial);
                _metal.name = "MP_NaudChainMetal";
                if (_metal.HasProperty("_EmissionColor"))
                {
                    _metal.EnableKeyword("_EMISSION");
                    // Emission channels above 1 make the silver glow blue-white rather than only
                    // reflect.
                    _metal.SetColor("_EmissionColor", new Color(0.90f, 1.30f, 2.20f, 1f));
                }
            }
        }
        catch (Exception problem)
        {
            LegendKit.Warn("the chains found no silver to be made of", problem);
            _metal = null;
        }
        return _metal;
    }

    // one chain for a mode, its tone, width and twist set by the mode
    internal static NaudChain Draw(Character? from, Character? to, Vector3 toAt,
        int kind, float life)
    {
        var reading = Tone(kind);
        // Judge chains are the widest at 1.7 and seal chains the narrowest at 0.8; the other modes
        // use 1.
        var width = kind == Judge ? 1.7f : (kind == Seal ? 0.8f : 1f);
        // Mend twists the most at 0.35, bind and judge barely at 0.04, and seal sits between at
        // 0.15.
        var wring = kind == Mend ? 0.35f : (kind == Bind || kind == Judge ? 0.04f : 0.15f);
        // Without a caster the chain starts at its own end point.
        var from2 = from != null ? from.GetCenterPoint() : toAt;
        var chain = NaudChain.Make(from, from2, to, toAt, life, reading, Metal(),
            width, wring);
        // a mend cast on oneself hangs from the wrist
        if (kind == Mend && from != null && from == to)
        {
            chain.Wrist = true;
            chain.Sag = 0.18f;
        }
        return chain;
    }

    // mode 4 pins the target with chains from ground points around it
    internal static void Anchors(Character? to, int many, float life)
    {
        // No target or no anchor count draws nothing, which also keeps the angle division from
        // dividing by zero.
        if (to == null || many <= 0) return;
        // Anchors sit at least 2.2 units out, or 2.6 target radii for large targets; a radius of
        // 1.5 gives 3.9.
        var reach = Mathf.Max(2.2f, to.GetRadius() * 2.6f);
        Vector3 middle = to.transform.position;
        for (int index = 0; index < many; index++)
        {
            // Angles step evenly round the circle with a fixed 0.4 radian offset; for 4 anchors
            // they fall at 0.4, 1.97, 3.54 and 5.11 radians, so no anchor lies on the x axis.
            var around = (6.2831855f * index) / many + 0.4f;
            var ground = LegendKit.Ground(middle + new Vector3(Mathf.Cos(around), 0f,
                Mathf.Sin(around)) * reach);
            NaudChain.Make(null, ground, to, to.GetCenterPoint(), life, JudgeTone,
                    Metal(), 1.25f, 0f)
                .Reach = 0.30f + 0.05f * index;
        }
    }

    /// <summary>
    /// Cloned effects keep only their look: syncing, network views, area damage and projectile
    /// parts are removed, so a copy neither joins networking nor deals damage.
    /// </summary>
    private static void Strip(GameObject made)
    {
        foreach (var position in made.GetComponentsInChildren<ZSyncTransform>(true))
            UnityEngine.Object.DestroyImmediate(position);
        foreach (var reach in made.GetComponentsInChildren<Aoe>(true))
            UnityEngine.Object.DestroyImmediate(reach);
        foreach (var shot in made.GetComponentsInChildren<Projectile>(true))
            UnityEngine.Object.DestroyImmediate(shot);
        // Network views go last, after the parts that sit alongside them.
        foreach (var network in made.GetComponentsInChildren<ZNetView>(true))
            UnityEngine.Object.DestroyImmediate(network);
    }

    // one tinted copy per source and tone, made once
    private static readonly Dictionary<LookKey, GameObject> Looks = new();

    private static readonly Func<string, Color, GameObject> Build = Tinted;

    internal static GameObject? Tinted(string? source, Color tone)
    {
        if (string.IsNullOrEmpty(source))
            return null;
        // sources LegendFx already knows are used as they are
        if (LegendFx.Heard(source))
            return PrefabManager.Instance.GetPrefab(source);
        // The cache key holds both source and tone, so one source in two tones gives two copies.
        LookKey key = new(source, tone);
        if (Looks.TryGetValue(key, out var made))
            return made;
        // The tone's hex code is part of the name, so each tone gets its own registered copy.
        string name = "MP_Legend_Naudfjotrar_Fx_" + source + "_" +
                      ColorUtility.ToHtmlStringRGB(tone);
        // a copy registered earlier is reused instead of cloned again
        made = PrefabManager.Instance.GetPrefab(name);
        if (made == null)
        {
            var original = PrefabManager.Instance.GetPrefab(source);
            if (original != null)
            {
                made = PrefabManager.Instance.CreateClonedPrefab(name, original);
                if (made != null)
                {
                    Strip(made);
                    LegendKit.Paint(made, tone, 2.4f, 0f);
                }
            }
        }

        // A missing source is cached as null too, so it is not looked up again for that tone.
        return Looks[key] = made;
    }

    // everything the four modes show, built now instead of on the first cast
    internal static void Warm(Legend legend)
    {
        // States not listed map to null.
        LegendWarm.Looks(legend, state => state switch
        {
            Herfjoturr => BindTone,
            EirsChain => MendTone,
            DulledEdges => SealTone,
            VolvasWeight => WeakTone,
            ForsetisJudgment => JudgeTone,
            _ => null
        }, Build);
    }

    // a tinted effect at a point
    internal static void Show(string? look, Vector3 at, float scale, Color tone)
    {
        var fx = Tinted(look, tone);
        if (fx != null) LegendFx.Show(fx, at, Quaternion.identity, scale, 6f, FxNear.Push);
    }

    // a tinted effect set on the ground
    internal static void Ground(string? look, Vector3 at, float scale, Color tone)
    {
        var fx = Tinted(look, tone);
        if (fx != null) LegendFx.Show(fx, LegendKit.Ground(at), Quaternion.identity, scale, 5f, FxNear.Ground);
    }

    // a short tinted effect at a hand
    internal static void Hand(string? look, Vector3 at, Color tone)
    {
        var fx = Tinted(look, tone);
        if (fx != null) LegendFx.Show(fx, at, Quaternion.identity, 1f, 1.5f, FxNear.Hand);
    }
}
