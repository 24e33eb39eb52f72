namespace CysaRa.Content
{
    using HarmonyLib;
    using Jotunn.Managers;
    using CysaRa;
    using CysaRa.Patches;
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using UnityEngine;
    using UnityEngine.UI;

    // The weather box.
    //
    // The game rolls the environment for each block of time from a random state seeded by the block
    // number, so running its own roll for the blocks ahead gives the weather it will pick, not a guess.
    // This looks ahead until the kind of weather changes and says when, with a warning when a storm or a
    // blizzard is close. The random state is put back after each roll, and nothing is said about what
    // comes while an environment is forced.
    internal static class WeatherForecast
    {
        // The player's setting.
        internal static PlayerOption<bool> Enabled;

        // The furthest number of blocks looked ahead for a change.
        private const int LookAhead = 40;

        // The box is placed every frame; its text is worked out once a second.
        private static GameObject _label;
        /// <summary>
        /// Null when Create could not make the box.
        /// </summary>
        private static Text _text;
        private static RectTransform _rect;
        /// <summary>
        /// The next time the text is worked out; 0 from Create makes the first Tick work it out at
        /// once.
        /// </summary>
        private static float _next;

        // Last frame's anchor and screen size, so the box is only moved when either changed.
        private static Vector2 _wrote;
        /// <summary>
        /// Reset in Create, so a new box is placed on its first frame.
        /// </summary>
        private static int _screenWas;

        // The height of the box, and how close a storm is before it is warned of.
        internal const float BoxTall = 48f;
        private const float WarnBefore = 120f;

        internal const string AsideKey = "1 - Quality of Life/Weather forecast";

        // The game's own weighted pick of an environment, and the biome it is picking for.
        private static readonly MethodInfo Pick = AccessTools.Method(typeof(EnvMan), "SelectWeightedEnvironment");
        private static readonly AccessTools.FieldRef<EnvMan, BiomeSector> Biome = SafeAccess.FieldRef<EnvMan, BiomeSector>("m_currentBiome");

        // A direct delegate to the pick when it can be made; otherwise it is invoked by reflection.
        private static readonly Func<EnvMan, List<EnvEntry>, EnvSetup> PickFast = MakePick();
        /// <summary>
        /// One reused argument array, cleared after each call so it does not keep the list alive.
        /// </summary>
        private static readonly object[] PickArgs = new object[1];

        private static Func<EnvMan, List<EnvEntry>, EnvSetup> MakePick()
        {
            try
            {
                // The delegate is made only when the return type matches, so a changed game method
                // falls back to reflection.
                return Pick != null && Pick.ReturnType == typeof(EnvSetup)
                    ? AccessTools.MethodDelegate<Func<EnvMan, List<EnvEntry>, EnvSetup>>(Pick)
                    : null;
            }
            catch { return null; }
        }

        // The eight points the wind direction is folded to, north first and clockwise.
        private static readonly string[] Points = { "n", "ne", "e", "se", "s", "sw", "w", "nw" };

        // The wind: how strong it is and where it comes from.
        private static string Wind(EnvMan env)
        {
            // The vector the wind blows toward; it is negated below to give where it comes from.
            Vector3 dir = env.GetWindDir();
            float strength = env.GetWindIntensity();

            // The direction the wind comes from, as compass degrees.
            float heading = Mathf.Repeat(Mathf.Atan2(-dir.x, -dir.z) * Mathf.Rad2Deg, 360f);
            // Rounded to the nearest 45 degrees: 350 gives 7.8, rounds to 8, and % 8 folds it back
            // to 0, "n".
            string point = Loc.T("qol_wind_" + Points[Mathf.RoundToInt(heading / 45f) % 8]);
            string words = strength < 0.3f ? Loc.T("qol_wind_light") : strength < 0.7f ? Loc.T("qol_wind_fresh") : Loc.T("qol_wind_strong");
            return Loc.T("qol_wind_line", words, point);
        }

        // Whether the box is shown, and how tall its text is.
        internal static bool Showing => _label != null && _label.activeSelf;
        /// <summary>
        /// One 22-pixel row for each line plus 4 of margin: two lines give 48, the same as BoxTall.
        /// </summary>
        internal static float Tall => 22f * _lines + 4f;

        // The box's rect, for the layout that stacks the boxes.
        internal static RectTransform LayoutRect => _label != null ? _rect : null;

        private static bool On => Enabled != null && Enabled.Value && !StepAside.IsAside(AsideKey);

        internal static void Tick()
        {
            // The box is hidden whenever anything it reads is missing, such as on a headless
            // server or before the player spawns.
            if (!On || Player.m_localPlayer == null || Hud.instance == null || EnvMan.instance == null || ZNet.instance == null || GUIManager.IsHeadless() || Pick == null || Biome == null)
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
                // Creation can fail when the HUD root is missing; it is tried again on the next
                // Tick.
                if (_label == null)
                {
                    return;
                }
            }

            if (!_label.activeSelf)
            {
                _label.SetActive(true);
            }

            // Placed every frame so the box follows the stack while other boxes appear or go.
            TopLeftStack.Place(_rect, new Vector2(140f, TopLeftStack.Centre("forecast", -52f)), ref _wrote, ref _screenWas);

            if (Time.time < _next)
            {
                return;
            }

            _next = Time.time + 1f;
            string line = Line();
            // The count of lines sets Tall for the stacking layout.
            _lines = 1;
            foreach (char c in line)
            {
                if (c == '\n')
                {
                    _lines++;
                }
            }

            _text.text = line;
        }

        // The kind of weather an environment is, as the word the lines are built from. Snow outranks rain
        // because snow is marked wet too, and anything unknown reads as clear.
        internal static string Kind(EnvSetup env)
        {
            if (env == null)
            {
                return "clear";
            }

            string name = (env.m_name ?? "").ToLowerInvariant();
            // Checked in this order: "thunder" before "snow" and "snowstorm" before "snow", so the
            // stronger kind wins when a name has both.
            if (name.Contains("thunder"))
            {
                return "storm";
            }

            if (name.Contains("snowstorm"))
            {
                return "blizzard";
            }

            if (name.Contains("snow"))
            {
                return "snow";
            }

            if (name.Contains("ash"))
            {
                return "ash";
            }

            if (name.Contains("mist") || name.Contains("fog"))
            {
                return "mist";
            }

            // Checked last because snowy environments are wet too.
            if (env.m_isWet || name.Contains("rain"))
            {
                return "rain";
            }

            return "clear";
        }

        // The environment the game rolls for a block in the given biome, with the random state seeded by
        // the block number and put back afterwards. Null when the biome offers nothing.
        private static EnvSetup At(EnvMan env, BiomeSector biome, long period)
        {
            // Saved before seeding so the game's own random sequence is not thrown off by the
            // look-ahead.
            UnityEngine.Random.State was = UnityEngine.Random.state;
            try
            {
                // Cast to int as the seed; the block number fits in an int for any likely world
                // time.
                UnityEngine.Random.InitState((int)period);
                List<EnvEntry> pool = env.GetAvailableEnvironments(biome);
                if (pool == null || pool.Count == 0)
                {
                    return null;
                }

                if (PickFast != null)
                {
                    return PickFast(env, pool);
                }

                PickArgs[0] = pool;
                try
                {
                    return Pick.Invoke(env, PickArgs) as EnvSetup;
                }
                finally
                {
                    PickArgs[0] = null;
                }
            }
            finally
            {
                UnityEngine.Random.state = was;
            }
        }

        // The text of the box: the weather now with the wind, and when it will change and to what.
        // The last storm or blizzard block warned of, so it is warned of once.
        private static long _warnedPeriod = -1;

        private static string Line()
        {
            EnvMan env = EnvMan.instance;
            string now = Kind(env.GetCurrentEnvironment());
            string wind = Wind(env);
            string text = Loc.T("qol_weather_now", Loc.T("qol_weather_" + now), wind);

            // What an override forces is no longer a roll, so there is nothing coming to reach.
            if ((UnityEngine.Object)env != null && !string.IsNullOrEmpty(env.m_debugEnv))
            {
                return text;
            }
            // At least 1, so a duration of 0 cannot divide by zero.
            long duration = Math.Max(1L, env.m_environmentDuration);
            double seconds = ZNet.instance.GetTimeSeconds();
            // The block now running; looking starts with the one after it.
            long firstPeriod = (long)(seconds / duration);

            // A block begins at its number times its length, because the game seeds a block from that
            // number alone.
            BiomeSector spot = Biome(env);
            if (spot == null)
            {
                return text;
            }

            for (long period = firstPeriod + 1; period <= firstPeriod + LookAhead; period++)
            {
                string next = Kind(At(env, spot, period));
                if (next == now)
                {
                    continue;
                }

                // Blocks begin at number × length: with a length of 666 and a time of 1000, block
                // 2 starts at 1332, 332 seconds away.
                double remaining = period * duration - seconds;
                text += "\n" + Loc.T("qol_weather_next", Loc.T("qol_weather_" + next), FermenterTimerPatches.Spell(remaining));
                // Warned of once per block, and only within 120 seconds, though the text is worked
                // out every second.
                if ((next == "storm" || next == "blizzard") && remaining <= WarnBefore && _warnedPeriod != period)
                {
                    _warnedPeriod = period;
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center, Loc.T("qol_weather_warn", Loc.T("qol_weather_" + next), FermenterTimerPatches.Spell(remaining)));
                }
                return text;
            }

            return text + "\n" + Loc.T("qol_weather_steady");
        }

        /// <summary>
        /// Starts at 2 so Tall gives the box height before any text is worked out.
        /// </summary>
        private static int _lines = 2;

        // Made under the HUD root, anchored to its top-left corner.
        private static void Create()
        {
            GUIManager gui = GUIManager.Instance;
            if (gui == null || Hud.instance.m_rootObject == null)
            {
                return;
            }

            Vector2 corner = new Vector2(0f, 1f);
            _label = gui.CreateText(
                text: "",
                parent: Hud.instance.m_rootObject.transform,
                anchorMin: corner,
                anchorMax: corner,
                position: new Vector2(140f, -52f),
                font: gui.AveriaSerif,
                fontSize: 18,
                color: gui.ValheimBeige,
                outline: true,
                outlineColor: Color.black,
                width: 260f,
                height: BoxTall,
                addContentSizeFitter: false);
            _text = _label != null ? _label.GetComponent<Text>() : null;
            _rect = _label != null ? _label.GetComponent<RectTransform>() : null;
            if (_text != null)
            {
                _text.alignment = TextAnchor.UpperLeft;
                _text.horizontalOverflow = HorizontalWrapMode.Overflow;
                _text.verticalOverflow = VerticalWrapMode.Overflow;
            }

            _next = 0f;
            // NaN never equals anything, so the first Place always moves the box.
            _wrote = new Vector2(float.NaN, float.NaN);
            _screenWas = 0;
        }
    }
}
