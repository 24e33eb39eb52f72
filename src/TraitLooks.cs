using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content;

// The sparkle about a rare creature and the words under its health bar (MP-OPEN — here the count is modest and known:
// twenty names). The words say what each trait DOES — "Drains — steals strength with every hit", never a made-up name
// for it. The text is written once per creature, into a Text that is reused: the HUD is refreshed every frame, and a
// fresh string each time is the garbage that collection spends its life cleaning up.
[HarmonyPatch]
internal static class TraitLooks
{
    internal const string MotesName = "MP_TraitMotes";
    private const int MostParticles = 16;

    /// <summary>
    /// Field accessors into the game's per-creature health-bar object, looked up once by name from
    /// the first bar seen; null if the field is not there, in which case no line is written.
    /// </summary>
    private static AccessTools.FieldRef<object, GameObject> _gui;
    private static AccessTools.FieldRef<object, TextMeshProUGUI> _name;
    private static bool _looked;

    /// <summary>
    /// The dictionary of bars is read once per EnemyHud instance and read again only when a
    /// different instance calls in.
    /// </summary>
    private static EnemyHud _hudOwner;
    private static IDictionary _huds;
    private static readonly FieldInfo Huds = AccessTools.Field(typeof(EnemyHud), "m_huds");

    // How many creatures may carry a sparkle at once, and how much of it there is — a handful even at its most splendid
    // (MP-OPEN — tuned by seeing them).
    private static readonly int[] MostMotes = { 6, 12, 18 };
    private static readonly float[] Rates = { 2.5f, 4f, 5.5f };
    internal static int Lit => _lit;
    private static int _lit;
    private static Material _mote;

    // From a distance there is no sparkle: a creature on the far side of the meadow is only on the far side of the
    // meadow. Up close it shows at once, and it is taken back as the creature goes a little farther than it arrived.
    private const float SeeReach = 30f;
    /// <summary>
    /// Kept above SeeReach so a creature standing near the edge does not gain and lose its sparkle
    /// every frame: shown within 30, taken down only past 38.
    /// </summary>
    private const float DropReach = 38f;

    private static Material Mote()
    {
        if ((UnityEngine.Object)_mote != (UnityEngine.Object)null) return _mote;
        Shader shader = Shader.Find("Sprites/Default");
        if ((UnityEngine.Object)shader == (UnityEngine.Object)null) return null;
        _mote = new Material(shader);
        _mote.name = "MP_TraitMote";
        _mote.mainTexture = UnderwaterAmbience.Disc;
        _mote.renderQueue = 3100;
        return _mote;
    }
    internal static void Tend()
    {
        if (LegendFx.Blind) return;
        Transform camera = GameCamera.instance != null ? GameCamera.instance.transform : null;
        if (camera == null) return;
        Vector3 from = camera.position;
        // The level is clamped to 0..2 so it always indexes MostMotes and Rates; anything above
        // the top tier reads as the top tier.
        int tier = Mathf.Clamp((int)LegendFx.Level, 0, 2);
        int most = MostMotes[tier];
        List<TraitBody> all = TraitWatch.All;
        // Counted again from scratch each call, so a sparkle destroyed elsewhere, or a body
        // dropped from the list, cannot leave the count wrong for long.
        _lit = 0;
        for (int i = 0; i < all.Count; i++) if (all[i].Motes != null) _lit++;
        for (int i = 0; i < all.Count; i++)
        {
            TraitBody body = all[i];
            Character who = body.Who;
            if (who == null) continue;
            // An echo shows even with no traits and no boss charge; the dead never show.
            bool shown = (body.Mask != 0 || body.Boss != 0 || body.Kin == KinKind.Echo) && !who.IsDead();
            float distanceSq = (who.transform.position - from).sqrMagnitude;
            float reach = body.Motes != null ? DropReach : SeeReach;
            if (!shown || distanceSq > reach * reach)
            {
                if (body.Motes != null)
                {
                    Release(body);
                    _lit--;
                }
                continue;
            }
            if (body.Motes == null)
            {
                // A world with a great many rare creatures in it cannot carry a sparkle on every one: the ones met first
                // take theirs, up to the tier's count.
                if (_lit >= most) continue;
                body.Motes = Make(who, ToneOf(body));
                // -1 never equals a real rate, so the rate check below always writes this new
                // sparkle's rate on its first pass.
                body.MotesRate = -1f;
                // A failed Make leaves Motes null and is tried again next call; it is not counted.
                if (body.Motes == null) continue;
                _lit++;
            }
            // One rate for the whole sparkle: faster while the creature rages, and faster still while a Skjaldborg ward
            // stands about it (MP spec 31).
            float rate = Rates[tier];
            if (body.Raging) rate *= 2f;
            // Only for as long as it stands in the ward: a ward that falls with its caster stops making the difference.
            if (BossAffixes.Has(body.Boss, BossAffix.Skjaldborg) && BossAffixes.Warded(who, out _)) rate *= 3f;
            // The emission module is written only when the rate changes, not every call. With tier
            // 1 at 4, a raging creature in a Skjaldborg ward runs at 4 × 2 × 3 = 24 per second.
            if (!Mathf.Approximately(rate, body.MotesRate))
            {
                body.MotesRate = rate;
                ParticleSystem.EmissionModule emission = body.Motes.emission;
                emission.rateOverTime = rate;
            }
        }
    }

    // Taken down: met again, it is shown afresh.
    internal static void Release(TraitBody body)
    {
        if (body == null) return;
        // Destroying the game object also removes the particle system on it. MotesRate goes back
        // to -1 so a later sparkle is given its rate afresh.
        if (body.Motes != null) UnityEngine.Object.Destroy(body.Motes.gameObject);
        body.Motes = null;
        body.MotesRate = -1f;
    }

    // The colour of a creature's sparkle: an echo's is the pale one of its company, a boss's the gold of his strength,
    // and a rare's the colour of its first trait (MP spec 15).
    internal static Color ToneOf(TraitBody body)
    {
        if (body.Kin == KinKind.Echo) return Echoed;
        if (body.Boss != 0) return BossAffixes.Gold;
        return TraitPool.Tone(TraitPool.First(body.Mask));
    }

    // A soft motion of light up from the creature's middle rather than a crash on it, sized to the creature so a blob is
    // aglow and a deer is hung with it — and told apart by the colour of the light, which no name can be (MP-OPEN — sized
    // as the count is, by seeing them).
    private static ParticleSystem Make(Character who, Color tone)
    {
        Material mote = Mote();
        if (mote == null) return null;
        try
        {
            // A tiny creature's sparkle still has some spread and a huge one's stays near it: the
            // radius is held to 0.35..2.5.
            float radius = Mathf.Clamp(who.GetRadius(), 0.35f, 2.5f);
            GameObject go = new(TraitLooks.MotesName);
            go.transform.SetParent(who.transform, false);
            // At the creature's middle, and parented to it so it follows.
            go.transform.position = who.GetCenterPoint();
            // Built while inactive so playOnAwake cannot start it before it is set up; it is
            // turned on and played only at the end.
            go.SetActive(false);
            ParticleSystem system = go.AddComponent<ParticleSystem>();
            // Clears whatever the new system may have emitted before the settings below are in
            // place.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = system.main;
            main.loop = true;
            main.playOnAwake = true;
            // A long life on a slow start, so a spark drifts up and away and a handful is always in flight — the read is
            // "this one carries a light", never a split-second puff that is gone before it is seen. Its own world: the
            // creature moves about, its light rises in place.
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 1.9f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.2f);
            // Size follows the body only between 0.5 and 1.6. At radius 1 the sparks start 0.06 to
            // 0.13 across.
            float size = Mathf.Clamp(radius, 0.5f, 1.6f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.06f * size, 0.13f * size);
            main.startColor = new Color(tone.r, tone.g, tone.b, 0.55f);
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Shape;
            // A faint drift up, which is what makes it a light rising rather than sand in the air.
            main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.02f);
            main.maxParticles = MostParticles;
            ParticleSystem.EmissionModule emission = system.emission;
            // Starts at the middle tier's rate; Tend sets the real rate on its next pass.
            emission.rateOverTime = Rates[1];
            ParticleSystem.ShapeModule shape = system.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = radius;
            // Each spark eases in and out, so the light looks like light rather than confetti: it comes up through the
            // first quarter of its life and fades over the rest.
            ParticleSystem.ColorOverLifetimeModule colour = system.colorOverLifetime;
            colour.enabled = true;
            Gradient fade = new();
            fade.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.25f), new GradientAlphaKey(0f, 1f) });
            colour.color = new ParticleSystem.MinMaxGradient(fade);
            ParticleSystemRenderer look = go.GetComponent<ParticleSystemRenderer>();
            look.sharedMaterial = mote;
            look.renderMode = ParticleSystemRenderMode.Billboard;
            look.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            look.receiveShadows = false;
            // The renderer's own cap is a fraction of the screen, so sparks never grow large on
            // screen however close the camera comes.
            look.maxParticleSize = 0.05f;
            go.SetActive(true);
            FxCalm.Calm(go);
            system.Play();
            return system;
        }
        catch (Exception exception)
        {
            // Warned once only, so a failure on every creature does not flood the log.
            if (!_toldMotes)
            {
                _toldMotes = true;
                Plugin.Log.LogWarning($"Creature traits could not show their motes, so traits only show by name: {exception.Message}");
            }
            return null;
        }
    }
    private static bool _toldMotes;

    // Placed under the health bar, below it and centred on the figure, wide enough to hold a boss's whole charge. The
    // text is BUILT once when a watched creature's set of effects changes (TraitLooks.Build): a bar is written every
    // frame it is shown, and a fresh string each time is the garbage the collector has to come and clean up. A rare's
    // bar wears each trait in its colour and the words say what each does; a kin bar and a named boss's bar say what
    // the companion is and what charges him.
    [HarmonyPostfix]
    // After the game's own settle of every health bar that frame, so there is something to go under.
    [HarmonyPriority(Priority.Low)]
    [HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
    private static void Lines(EnemyHud __instance)
    {
        var near = TraitWatch.Near;
        // The other checks are cheap and come first; if there is nothing near, the bars are never
        // touched.
        if (near.Count == 0 || __instance == null || Huds == null || !TraitWatch.Active) return;
        try
        {
            if (_hudOwner != __instance)
            {
                _hudOwner = __instance;
                _huds = Huds.GetValue(__instance) as IDictionary;
            }
            if (_huds == null) return;
            for (int i = 0; i < near.Count; i++)
            {
                TraitBody body = near[i];
                Character who = body.Who;
                if (who == null) continue;
                // A watched creature with no bar this frame is skipped.
                if (_huds[who] is not object hud) continue;
                if (!_looked)
                {
                    _looked = true;
                    Type type = hud.GetType();
                    _gui = Ref<GameObject>(type, "m_gui");
                    _name = Ref<TextMeshProUGUI>(type, "m_name");
                }
                // Without the gui field no bar can be found, so the whole pass stops rather than
                // failing the same way for each creature.
                if (_gui == null) return;
                GameObject gui = _gui(hud);
                if (gui == null || !gui.activeSelf) continue;
                // The game may make a new bar object for the same creature, so the line is rebuilt
                // when the gui changes. Shown is cleared so the text is written into the new line.
                if (body.Gui != gui || body.Line == null)
                {
                    body.Gui = gui;
                    body.Line = Make(gui, _name != null ? _name(hud) : null, who.IsBoss());
                    body.Shown = null;
                    if (body.Line == null) continue;
                }
                string text = TextOf(body);
                // TextOf hands back the same cached string while nothing has changed, so a
                // reference check is enough; the TMP text is set only when the string changes.
                if (!ReferenceEquals(text, body.Shown)) { body.Shown = text; body.Line.text = text; }
            }
        }
        catch (Exception exception)
        {
            if (!_toldHud)
            {
                _toldHud = true;
                Plugin.Log.LogWarning($"Creature traits could not write their meaning under a health bar: {exception.Message}");
            }
        }
    }
    private static bool _toldHud;

    private static AccessTools.FieldRef<object, T> Ref<T>(Type type, string field)
    {
        // A missing field, or a failure building the accessor, gives null rather than throwing.
        try { return AccessTools.Field(type, field) != null ? AccessTools.FieldRefAccess<T>(type, field) : null; }
        catch (Exception) { return null; }
    }

    // The line under the bar's health row, where the boss's title sits.
    internal const string LineName = "MP_TraitLine";

    private static TMP_Text Make(GameObject gui, TMP_Text name, bool boss)
    {
        // The figure's own piece of the row: raised with it, so the two stay a matched pair at any altitude.
        Transform health = gui.transform.Find("Health");
        Transform row = health != null ? health : gui.transform;
        GameObject go = new(LineName, typeof(RectTransform));
        go.transform.SetParent(row, false);
        // Drawn after the row's other children, so it sits on top of them.
        go.transform.SetAsLastSibling();
        RectTransform rect = (RectTransform)go.transform;
        // Anchored at the row's bottom centre with the pivot at the top, so the text hangs down
        // from under the bar. A boss's line is set lower and made wider and taller.
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0f);
        rect.pivot = new Vector2(0.5f, 1f);
        rect.anchoredPosition = new Vector2(0f, boss ? -6f : -3f);
        rect.sizeDelta = new Vector2(boss ? 760f : 420f, boss ? 90f : 70f);
        go.SetActive(false);
        TextMeshProUGUI line = go.AddComponent<TextMeshProUGUI>();
        // Borrows the bar's own name font when there is one, so the line matches it.
        if (name != null) { line.font = name.font; line.fontSharedMaterial = name.fontSharedMaterial; }
        line.raycastTarget = false;
        line.richText = true;
        line.alignment = TextAlignmentOptions.Top;
        // No wrap plus overflow: each trait stays on one line and may run wider than the rect
        // rather than being cut off.
        line.textWrappingMode = TextWrappingModes.NoWrap;
        line.overflowMode = TextOverflowModes.Overflow;
        line.enableAutoSizing = false;
        line.fontSize = boss ? 16f : 12f;
        line.color = Color.white;
        go.SetActive(true);
        return line;
    }

    private static readonly StringBuilder Words = new(256);

    // The line of words under a creature's health bar — built once per creature per set of effects, into a String that
    // is kept: the line rides the bar, which is written every frame it is on screen, so a string made each time would be
    // the garbage the collector comes back to clean up. What the words DO is their whole point: "Thorned" says nothing,
    // "Deals a burst of physical back at you when it is struck" says the rule.
    internal static string TextOf(TraitBody body)
    {
        // Built again when the language changes, so a player who switches is not left reading the old one (MP spec 33).
        string language = Loc.Current();
        // The cache holds only while mask, boss charge, kind and language all match what it was
        // built with; any change rebuilds it.
        if (body.Text != null
            && body.TextMask == body.Mask && body.TextBoss == body.Boss && body.TextKin == body.Kin
            && string.Equals(language, body.TextLanguage, StringComparison.Ordinal)) return body.Text;
        body.TextMask = body.Mask; body.TextBoss = body.Boss; body.TextKin = body.Kin; body.TextLanguage = language;
        body.Text = Build(body.Mask, body.Boss, body.Kin);
        return body.Text;
    }

    // The words themselves, for a trait's mask, its boss charge and its kind — one line each, leading with the word and
    // its colour and tailing with what it does. A kin companion's line leads with what it is; a creature with nothing
    // gets an empty line (MP spec 43).
    internal static string Build(int mask, int boss, KinKind kin)
    {
        // Both hexes are filled together, so checking one is enough.
        if (_meaningHex == null)
        {
            _meaningHex = ColorUtility.ToHtmlStringRGB(Meaning);
            _goldHex = ColorUtility.ToHtmlStringRGB(BossAffixes.Gold);
        }
        // The one shared builder is emptied and reused. Build is not re-entrant, and its result
        // has to be turned into a string before the next call.
        Words.Length = 0;
        if (kin != KinKind.None)
            Words.Append("<color=#").Append(ColorUtility.ToHtmlStringRGB(Echoed)).Append('>').Append(TraitKin.MeaningOf(kin)).Append("</color>");
        // Trait bits 1..20, lowest first; bit 0 (none) is never shown. The kin line, if there is
        // one, comes first.
        for (int i = 1; i < 21; i++)
        {
            if ((mask & (1 << i)) == 0) continue;
            Affix affix = (Affix)i;
            if (Words.Length > 0) Words.Append('\n');
            Words.Append("<color=#").Append(TraitPool.Hex(affix)).Append('>').Append(Affixes.NameOf(affix))
                 .Append("</color>: <color=#").Append(_meaningHex).Append('>').Append(Affixes.MeaningOf(affix)).Append("</color>");
        }
        // Boss charges take bits 0..9, gold, each with its gloss in brackets.
        for (int i = 0; i < 10; i++)
        {
            if ((boss & (1 << i)) == 0) continue;
            BossAffix affix = (BossAffix)i;
            if (Words.Length > 0) Words.Append('\n');
            Words.Append("<color=#").Append(_goldHex).Append('>').Append(BossAffixes.NameOf(affix)).Append("</color> (")
                 .Append(BossAffixes.GlossOf(affix)).Append("): <color=#").Append(_meaningHex).Append('>').Append(BossAffixes.MeaningOf(affix)).Append("</color>");
        }
        return Words.ToString();
    }

    // The words' own colours, their hexes cached once.
    private static string _meaningHex, _goldHex;
    private static readonly Color Echoed = new(0.82f, 0.8f, 1f, 1f);
    private static readonly Color Meaning = new(0.9f, 0.88f, 0.82f, 1f);
}
