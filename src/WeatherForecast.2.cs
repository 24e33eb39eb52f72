using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    // Weather awareness: a small box that names the current weather and wind,
    // and what the weather turns to next and when.
    //
    // The forecast reads the same weighted table the game itself uses, seeded
    // with the period number, so the coming weather is shown rather than
    // estimated.
    internal static class WeatherForecast
    {
        internal static PlayerOption<bool> Enabled;

        // The picker, found by name once; a missing target disables the
        // feature rather than failing at load.
        static readonly MethodInfo Pick =
            AccessTools.Method(typeof(EnvMan), "SelectWeightedEnvironment");
        // A compiled delegate for `Pick`, or null when it cannot be made.
        static readonly Func<EnvMan, List<EnvEntry>, EnvSetup> PickFast = MakePick();
        static Func<EnvMan, List<EnvEntry>, EnvSetup> MakePick()
        {
            try
            {
                // A picker with a different return type is left unused rather than bound to the
                // wrong signature.
                return Pick != null && Pick.ReturnType == typeof(EnvSetup)
                    ? AccessTools.MethodDelegate<Func<EnvMan, List<EnvEntry>, EnvSetup>>(Pick)
                    : null;
            }
            catch { return null; }
        }
        static readonly AccessTools.FieldRef<EnvMan, BiomeSector> Biome =
            SafeAccess.FieldRef<EnvMan, BiomeSector>("m_currentBiome");

        // How many weather periods ahead are searched for a change.
        const int LookAhead = 40;
        const float WarnBefore = 120f;

        static GameObject _label;
        static Text _text;
        static RectTransform _rect;
        static float _next;
        static Vector2 _wrote;
        static int _screenWas;
        static long _warnedPeriod = -1;

        internal static bool Showing => _label != null && _label.activeSelf;
        internal const float BoxTall = 48f;
        internal static float Tall => 22f * _lines + 4f;
        static int _lines = 2;
        internal static RectTransform LayoutRect => _label != null ? _rect : null;
        internal const string AsideKey = "1 - Quality of Life/Weather forecast";

        static readonly string[] Points =
            { "n", "ne", "e", "se", "s", "sw", "w", "nw" };

        // The argument array for the reflective call is made once;
        // SelectWeightedEnvironment only reads the list.
        static readonly object[] PickArgs = new object[1];

        static bool On => Enabled != null && Enabled.Value
            && !StepAside.IsAside(AsideKey);

        internal static void Tick()
        {
            if (!On || Player.m_localPlayer == null || Hud.instance == null
                || EnvMan.instance == null || ZNet.instance == null
                || GUIManager.IsHeadless() || Pick == null || Biome == null)
            {
                if (_label != null && _label.activeSelf)
                {
                    _label.SetActive(false);
                }
                return;
            }

            if (_label == null)
            {
                Create();
                // Creation can fail while the HUD root or GUI manager is missing; it is tried
                // again on the next tick.
                if (_label == null) return;
            }

            if (!_label.activeSelf)
            {
                _label.SetActive(true);
            }

            // This corner is shared with other boxes — see TopLeftStack.
            TopLeftStack.Place(_rect, new Vector2(140f, TopLeftStack.Centre("forecast", -52f)),
                ref _wrote, ref _screenWas);

            // The forecast is rebuilt at most once a second, while the placement above still runs
            // every frame.
            if (Time.time < _next) return;
            _next = Time.time + 1f;

            string t = Line();
            // Re-measured on every update, because the forecast decides
            // how many lines there are.
            _lines = 1;
            foreach (char ch in t)
            {
                if (ch == '\n') _lines++;
            }

            _text.text = t;
        }

        /// <summary>Sorts an environment into one of the forecast's weather
        /// kinds by its name and wetness.</summary>
        internal static string Kind(EnvSetup env)
        {
            if (env == null) return "clear";
            string n = (env.m_name ?? "").ToLowerInvariant();
            // Order matters: "snowstorm" must be tested before "snow", and names are checked
            // before wetness so snow is not reported as rain.
            if (n.Contains("thunder")) return "storm";
            if (n.Contains("snowstorm")) return "blizzard";
            if (n.Contains("snow")) return "snow";
            if (n.Contains("ash")) return "ash";
            if (n.Contains("mist") || n.Contains("fog")) return "mist";
            if (env.m_isWet || n.Contains("rain")) return "rain";
            return "clear";
        }

        /// <summary>What the game rolls for a given period, in this biome,
        /// right now, seeded with the period's own number.</summary>
        static EnvSetup At(EnvMan env, BiomeSector biome, long period)
        {
            // The game picks with the shared random number generator, so its
            // state is saved and restored around the roll.
            var save = UnityEngine.Random.state;
            try
            {
                // The cast keeps only the low 32 bits of the period number, so each period still
                // seeds the same roll every time it is asked for.
                UnityEngine.Random.InitState((int)period);
                var candidates = env.GetAvailableEnvironments(biome);
                if (candidates == null || candidates.Count == 0) return null;
                // Compiled where possible, invoked by reflection otherwise.
                if (PickFast != null) return PickFast(env, candidates);
                PickArgs[0] = candidates;
                try { return Pick.Invoke(env, PickArgs) as EnvSetup; }
                finally { PickArgs[0] = null; }
            }
            finally { UnityEngine.Random.state = save; }
        }

        static string Line()
        {
            var env = EnvMan.instance;
            string now = Kind(env.GetCurrentEnvironment());
            string line = Loc.T("qol_weather_now",
                Loc.T("qol_weather_" + now), Wind(env));

            // Clamped to at least one second so a zero or negative duration cannot divide by zero.
            long period = Math.Max(1, env.m_environmentDuration);
            double t = ZNet.instance.GetTimeSeconds();
            // Periods are counted from time zero in whole durations; with a duration of 666 s and
            // a time of 2000 s the current period is 3 and period 4 begins 664 s from now.
            long current = (long)(t / period);

            var biome = Biome(env);
            // The debug weather and an empty biome are the two cases the
            // picker has nothing honest to say about, so only the current
            // weather and wind are shown.
            if (biome == null || !string.IsNullOrEmpty(env.m_debugEnv)) return line;

            for (long p = current + 1; p <= current + LookAhead; p++)
            {
                string next = Kind(At(env, biome, p));
                // Only a change of kind counts, so two different environments of the same kind are
                // treated as no change.
                if (next == now) continue;

                // Time until the start of the changing period, not until its roll; always positive
                // because p is past the current period.
                double when = p * period - t;
                line += "\n" + Loc.T("qol_weather_next",
                    Loc.T("qol_weather_" + next),
                    CysaRa.Patches.FermenterTimerPatches.Spell(when));

                // Remembering the period number rather than a flag lets a later storm warn again
                // while repeated updates for the same storm stay silent.
                if ((next == "storm" || next == "blizzard")
                    && when <= WarnBefore && _warnedPeriod != p)
                {
                    // Once per storm, and only once the time is short enough
                    // to matter — the line is here for anyone who wants the
                    // longer view.
                    _warnedPeriod = p;
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                        Loc.T("qol_weather_warn", Loc.T("qol_weather_" + next),
                            CysaRa.Patches.FermenterTimerPatches.Spell(when)));
                }
                return line;
            }

            // No change was found within the look-ahead, so the weather is reported as settled.
            return line + "\n" + Loc.T("qol_weather_steady");
        }

        /// <summary>Meteorology names the direction the wind is coming FROM,
        /// not where it is going, so the wind vector is turned back by
        /// 180° before it is named.</summary>
        static string Wind(EnvMan env)
        {
            var v = env.GetWindDir();
            // The vector is negated to name the source side; atan2(x, z) gives 0° for north along
            // +z, and Repeat folds negatives into 0–360.
            float from = Mathf.Repeat(
                Mathf.Atan2(-v.x, -v.z) * Mathf.Rad2Deg, 360f);
            // Dividing by 45 and rounding picks the nearest of eight points; 350° rounds to 8,
            // which the modulo turns back to north.
            string point = Loc.T("qol_wind_" + Points[Mathf.RoundToInt(from / 45f) % 8]);
            float power = env.GetWindIntensity();
            // Intensity below 0.3 is light, below 0.7 fresh, and anything higher strong.
            string word = power < 0.3f ? Loc.T("qol_wind_light")
                : power < 0.7f ? Loc.T("qol_wind_fresh") : Loc.T("qol_wind_strong");
            return Loc.T("qol_wind_line", word, point);
        }

        static void Create()
        {
            var gm = GUIManager.Instance;
            if (gm == null || Hud.instance.m_rootObject == null) return;
            var pivot = new Vector2(0f, 1f);
            // Anchored at the top left; the text overflows downward.
            _label = gm.CreateText("", Hud.instance.m_rootObject.transform,
                pivot, pivot, new Vector2(140f, -52f),
                gm.AveriaSerif, 18, gm.ValheimBeige, true,
                Color.black, 260f, BoxTall, false);
            _text = _label != null ? _label.GetComponent<Text>() : null;
            _rect = _label != null ? _label.GetComponent<RectTransform>() : null;
            if (_text != null)
            {
                _text.alignment = TextAnchor.UpperLeft;
                _text.horizontalOverflow = HorizontalWrapMode.Overflow;
                _text.verticalOverflow = VerticalWrapMode.Overflow;
            }
            _next = 0f;
            // NaN never equals a real position, so the first placement after creation always
            // writes.
            _wrote = new Vector2(float.NaN, float.NaN);
            _screenWas = 0;
        }
    }
}
