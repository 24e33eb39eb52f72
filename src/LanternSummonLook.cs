/*
 * Gives summoned creatures the colour of the ring that summoned them, hides the enemy HUD's alert
 * marks above them, and adds a console command that sets the level of the local player's worn
 * ring. Each summon's LanternSummonLook puts its Character into the shared Shown list in Awake and
 * takes it out in OnDestroy. Calm matches that list against the HUD's private entry map through
 * reflection. Paint runs once in Start and reads the tone from the networked ZDO. The command is
 * registered in a Harmony postfix on Terminal.InitTerminal, so it is added each time a terminal
 * initialises.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using UnityEngine;

namespace CysaRa.Content;

internal sealed class LanternSummonLook : MonoBehaviour
{
    /// <summary>
    /// Stays -1 unless Paint finds a valid tone in the ZDO.
    /// </summary>
    internal int Colour = -1;

    /// <summary>
    /// Shared by every instance; Calm walks it backwards so that RemoveAt on destroyed entries does
    /// not skip the next one.
    /// </summary>
    internal static readonly List<Character> Shown = new List<Character>();
    private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");
    private static readonly int ColorId = Shader.PropertyToID("_Color");
    private static readonly int ModeId = Shader.PropertyToID("_Mode");
    /// <summary>
    /// These three fields are looked up lazily in Calm and cached; a lookup that fails is tried
    /// again on the next call.
    /// </summary>
    private static FieldInfo _huds;
    private static FieldInfo _alerted;
    private static FieldInfo _aware;
    /// <summary>
    /// One block is reused for all renderers; GetPropertyBlock reloads it from each renderer before
    /// the edits.
    /// </summary>
    private static MaterialPropertyBlock _block;
    private Character _who;

    private void Awake()
    {
        _who = GetComponent<Character>();
        if (_who != null) Shown.Add(_who);
    }

    private void Start()
    {
        // A failure is only reported through Plugin.Detail, and the summon keeps its default look.
        try
        {
            Paint();
        }
        catch (Exception caught)
        {
            Plugin.Detail("A Lantern Ring summon could not take the ring colour: " + caught.Message);
        }
    }

    private void OnDestroy()
    {
        if (_who != null) Shown.Remove(_who);
    }

    private void Paint()
    {
        ZNetView view = GetComponent<ZNetView>();
        // Without a valid view there is no ZDO to read the tone from.
        if (view == null || !view.IsValid()) return;
        int tone = view.GetZDO().GetInt(LanternKit.SummonToneHash, -1);
        if (!LanternRing.Valid(tone)) return;
        Colour = tone;

        Color ring = LanternRing.Tone(tone);
        foreach (Light light in GetComponentsInChildren<Light>(true))
        {
            light.color = LanternLooks.Warm(ring);
            light.shadows = LightShadows.None;
            // The check stops a second LanternLamp being added to the same light.
            if (light.GetComponent<LanternLamp>() == null) light.gameObject.AddComponent<LanternLamp>();
        }
        foreach (ParticleSystem part in GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.MainModule main = part.main;
            Color was = main.startColor.color;
            // The original alpha is kept so that particle transparency does not change.
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(ring.r, ring.g, ring.b, was.a));
        }

        _block ??= new MaterialPropertyBlock();
        foreach (Renderer rend in GetComponentsInChildren<Renderer>(true))
        {
            // Particle, trail and line renderers are skipped here; particles were already
            // recoloured above.
            if (rend is ParticleSystemRenderer || rend is TrailRenderer || rend is LineRenderer) continue;
            Material mat = rend.sharedMaterial;
            if (mat == null || !mat.HasProperty(EmissionId)) continue;
            Color emission = mat.GetColor(EmissionId);
            // Strength is the brightest emission channel: (0.2, 0.8, 0.4) gives 0.8, so the ring
            // colour is scaled by 0.8. Anything under 0.05 counts as not glowing and is left
            // alone.
            float strength = Mathf.Max(emission.r, Mathf.Max(emission.g, emission.b));
            if (strength < 0.05f) continue;
            rend.GetPropertyBlock(_block);
            _block.SetColor(EmissionId, new Color(ring.r, ring.g, ring.b) * strength);
            if (mat.HasProperty(ColorId) && SeeThrough(mat))
            {
                Color was = mat.GetColor(ColorId);
                // The tint lies halfway between the material colour and the ring colour, with the
                // material's alpha kept.
                Color tint = Color.Lerp(was, ring, 0.5f);
                tint.a = was.a;
                _block.SetColor(ColorId, tint);
            }
            rend.SetPropertyBlock(_block);
        }
    }

    private static bool SeeThrough(Material mat)
    {
        // A material counts as see-through if it renders at or after GeometryLast, or if its _Mode
        // is at least 2.5, so 2 fails and 3 passes.
        return mat.renderQueue >= (int)UnityEngine.Rendering.RenderQueue.GeometryLast
               || mat.HasProperty(ModeId) && mat.GetFloat(ModeId) >= 2.5f;
    }

    internal static void Calm(EnemyHud hud)
    {
        if (_huds == null) _huds = AccessTools.Field(typeof(EnemyHud), "m_huds");
        System.Collections.IDictionary map = _huds != null ? _huds.GetValue(hud) as System.Collections.IDictionary : null;
        if (map == null || map.Count == 0) return;

        for (int i = Shown.Count - 1; i >= 0; i--)
        {
            Character who = Shown[i];
            if (who == null)
            {
                Shown.RemoveAt(i);
                continue;
            }
            // A summon with no HUD entry gives null here and is skipped.
            object entry = map[who];
            if (entry == null) continue;
            if (_alerted == null)
            {
                // Both fields are resolved from the first entry's runtime type and reused for
                // every later entry.
                _alerted = AccessTools.Field(entry.GetType(), "m_alerted");
                _aware = AccessTools.Field(entry.GetType(), "m_aware");
            }
            Hide(_alerted != null ? _alerted.GetValue(entry) as RectTransform : null);
            Hide(_aware != null ? _aware.GetValue(entry) as RectTransform : null);
        }
    }

    private static void Hide(RectTransform mark)
    {
        if (mark != null && mark.gameObject.activeSelf) mark.gameObject.SetActive(false);
    }
}

[HarmonyPatch]
internal static class LanternLevelCommand
{
    internal const string Name = "mp_ring";
    internal const string Max = "max";

    private static void Run(Terminal.ConsoleEventArgs args)
    {
        Terminal terminal = args?.Context;
        // The checks run in a fixed order: admin rights, ring feature enabled, then an argument
        // present.
        if (!AdminPanel.AdminAvailable) { terminal?.AddString(Loc.T("admin_not_admin")); return; }
        if (!LanternRing.On) { terminal?.AddString(Loc.T("ringtut_ring_off")); return; }
        if (args.Length < 2) { terminal?.AddString(Loc.T("ringlevel_usage")); return; }
        Player player = Player.m_localPlayer;

        string word = args[1].Trim().ToLowerInvariant();
        bool top = word == LanternLevelCommand.Max;
        // With "max", any further words must be "me" or the local player's name, compared without
        // case; any other name is refused.
        if (top && args.Length > 2)
        {
            string named = string.Join(" ", args.Args, 2, args.Length - 2).Trim();
            if (named.Length > 0 && !string.Equals(named, "me", StringComparison.OrdinalIgnoreCase)
                && (player == null || !string.Equals(named, player.GetPlayerName(), StringComparison.OrdinalIgnoreCase)))
            { terminal?.AddString(Loc.T("ringlevel_self_only", named)); return; }
        }
        // 10 is the level used for "max". A numeric word must parse to a value from 1 to 10, so
        // "11" or "abc" prints the usage text.
        int wanted = 10;
        if (!top && (!int.TryParse(word, NumberStyles.Integer, CultureInfo.InvariantCulture, out wanted)
                     || wanted < 1 || wanted > 10))
        { terminal?.AddString(Loc.T("ringlevel_usage")); return; }
        if (!LanternGrowth.On) { terminal?.AddString(Loc.T("ringlevel_off")); return; }

        ItemDrop.ItemData ring = player != null ? LanternRing.WornRing(player) : null;
        if (ring == null) { terminal?.AddString(Loc.T("ringlevel_no_ring")); return; }
        // Only "max" requires the ring to have a valid colour.
        if (top && !LanternRing.Valid(LanternRing.ColourOf(ring)))
        { terminal?.AddString(Loc.T("ringlevel_asleep")); return; }

        // SetLevel returns the level actually reached. For example, asking for 8 and getting 5
        // prints both the done and the held message.
        int set = LanternGrowth.SetLevel(ring, wanted);
        if (top)
        {
            // "max" also fills the ring's charge to its full value.
            LanternCharge.Fill(ring, LanternCharge.FullOf(ring));
            terminal?.AddString(Loc.T("ringlevel_max_done", set.ToString(CultureInfo.InvariantCulture)));
            return;
        }
        terminal?.AddString(Loc.T("ringlevel_done", set.ToString(CultureInfo.InvariantCulture)));
        if (set < wanted)
            terminal?.AddString(Loc.T("ringlevel_held", set.ToString(CultureInfo.InvariantCulture)));
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
    private static void AddCommand()
    {
        try
        {
            // The options fetcher supplies completion suggestions. A failure to register is logged
            // as a warning and does not stop terminal setup.
            _ = new Terminal.ConsoleCommand(Name, Loc.T("ringlevel_help"), Run, isCheat: false,
                optionsFetcher: () => new List<string> { LanternLevelCommand.Max, "1", "5", "10" });
        }
        catch (Exception invalid)
        {
            Plugin.Log.LogWarning("The " + Name + " command could not be added: " + invalid.Message);
        }
    }
}
