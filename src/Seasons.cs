using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    /// <summary>
    /// The year turns: game days are grouped into four seasons that repeat.
    ///
    /// The count comes out the same on every machine from game time alone, and is worked out again once an in-game hour rather than every frame.
    /// </summary>
    internal static class Seasons
    {
        /// <summary>
        /// The order matters: the season number is an index into Names, GrassTint and GrassWhiten,
        /// and the year wraps by four.
        /// </summary>
        internal enum Season
        {
            Spring,
            Summer,
            Autumn,
            Winter
        }

        internal static readonly string[] Names = { "Spring", "Summer", "Autumn", "Winter" };

        /// <summary>The global key holding the offset the console command sets, shared by everyone on the server.</summary>
        internal const string OffsetKey = "mpseasonoffset";

        /// <summary>
        /// Used to reset the weather period so a new environment is picked at once; null if the
        /// field is not found.
        /// </summary>
        private static readonly AccessTools.FieldRef<EnvMan, long> EnvironmentPeriod = SafeAccess.FieldRef<EnvMan, long>("m_environmentPeriod");

        /// <summary>
        /// What each season multiplies the grass colour by.
        /// </summary>
        private static readonly Color[] GrassTint = { new Color(0.94f, 1.06f, 0.94f), new Color(1.06f, 1.02f, 0.84f), new Color(1.22f, 0.86f, 0.52f), new Color(0.86f, 0.9f, 0.94f) };

        /// <summary>How far the grass is washed towards the pale in each season; only winter is.</summary>
        private static readonly float[] GrassWhiten = { 0f, 0f, 0f, 0.35f };

        /// <summary>The pale the grass is washed towards in winter.</summary>
        private static readonly Color WinterPale = new Color(0.86f, 0.88f, 0.92f);

        internal static Synced<bool> Enabled;
        internal static Synced<int> DaysPerSeason;
        internal static Synced<string> StartingSeason;

        internal static Synced<bool> Crops;
        internal static Synced<bool> Weather;
        internal static Synced<bool> Cold;
        internal static Synced<bool> Freezes;
        internal static Synced<string> FreezingSeason;

        internal const string FreezeWinter = "Winter only";
        internal const string FreezeShoulders = "Late autumn to early spring";
        internal const string FreezeNights = "Night only in winter";
        internal static Synced<bool> GrassColours;
        internal static Synced<bool> TreeColours;
        internal static Synced<bool> Pickables;
        internal static PlayerOption<bool> ShowOnHud;

        internal static Synced<bool> TorchWarms;

        /// <summary>Where its own label sits: the top left with the other readouts, the bottom left, or a custom place chosen below.</summary>
        internal static PlayerOption<string> HudPosition;
        internal static ConfigEntry<float> HudAcross;
        internal static ConfigEntry<float> HudUp;

        /// <summary>Whether the console command has been registered. Once, because doing it again is an error from Jötunn rather than a harmless repeat.</summary>
        private static bool _commandAdded;

        // What it works out, once an hour and wherever the answer is wanted: game time an hour along, and where in the repeating year that leaves the world.
        private static long _hour = long.MinValue;
        /// <summary>
        /// Minus one forces the first refresh to work everything out.
        /// </summary>
        private static int _days = -1;
        private static int _start = -1;
        private static bool _active;
        private static Season _season;
        private static int _daysLeft;
        private static long _offset;
        private static long _cachedOffset;
        private static float _nextOffsetRead;

        internal static bool Active
        {
            get
            {
                Refresh();
                return _active;
            }
        }

        internal static Season Current
        {
            get
            {
                Refresh();
                return _season;
            }
        }

        internal static int DaysLeft
        {
            get
            {
                Refresh();
                return _daysLeft;
            }
        }

        /// <summary>
        /// Each seasonal effect needs its own option on as well as the seasons as a whole.
        /// </summary>
        internal static bool On(Synced<bool> effect) => effect != null && effect.Value && Active;

        /// <summary>
        /// Reads the season remembered by the refresh that On just triggered.
        /// </summary>
        internal static bool Is(Synced<bool> effect, Season season) => On(effect) && _season == season;

        /// <summary>Whether it freezes now, by the chosen freezing season: all winter, winter nights only, or from late autumn to early spring.</summary>
        internal static bool Freezing(bool day)
        {
            if (!On(Freezes)) return false;

            string when = FreezingSeason != null ? FreezingSeason.Value : FreezeWinter;

            // The nights-only choice ignores the shoulder days entirely.
            if (string.Equals(when, FreezeNights, System.StringComparison.OrdinalIgnoreCase))
                return _season == Season.Winter && !day;

            if (_season == Season.Winter) return true;
            if (!string.Equals(when, FreezeShoulders, System.StringComparison.OrdinalIgnoreCase)) return false;

            int days = Days();
            int shoulder = ShoulderDays(days);

            // Days left count down, so the last few days of autumn freeze.
            if (_season == Season.Autumn) return _daysLeft <= shoulder;

            // Example: with 10-day seasons the shoulder is 3, so spring freezes while more than 7
            // days are left, its first 3 days.
            return _season == Season.Spring && _daysLeft > days - shoulder;
        }

        /// <summary>A torch in either hand, or a burning lantern on the hip.</summary>
        internal static bool CarriesLight(Player player)
        {
            if (player == null || TorchWarms == null || !TorchWarms.Value) return false;
            if (IsTorch(player.RightItem) || IsTorch(player.LeftItem)) return true;
            if (!Lanterns.HipOn) return false;

            return LanternBelt.Burning(player);
        }

        private static bool IsTorch(ItemDrop.ItemData item) => item?.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch;

        /// <summary>A third of a season, at least one day.</summary>
        internal static int ShoulderDays(int days) => Mathf.Clamp(Mathf.RoundToInt(days / 3f), 1, System.Math.Max(1, days));

        internal static string NameOf(Season season) => Loc.T("seasons_name_" + Names[(int)season].ToLowerInvariant());

        /// <summary>
        /// Held between 1 and 1000, so the year length below is never zero.
        /// </summary>
        internal static int Days() => Mathf.Clamp(DaysPerSeason?.Value ?? 10, 1, 1000);

        internal static float CropTimeMultiplier(Season season)
        {
            switch (season)
            {
                // Summer crops grow in three quarters of the time, autumn in a quarter longer.
                case Season.Summer: return 0.75f;
                case Season.Autumn: return 1.25f;
                default: return 1f;
            }
        }

        /// <summary>The English name, "fall", or the name in the player's language.</summary>
        internal static bool TryParse(string text, out Season season)
        {
            season = Season.Spring;
            if (string.IsNullOrEmpty(text)) return false;

            string trimmed = text.Trim();

            if (string.Equals(trimmed, "fall", System.StringComparison.OrdinalIgnoreCase))
            {
                season = Season.Autumn;
                return true;
            }

            // Matches the English name or the localised one, so both work in the console.
            for (int i = 0; i < Names.Length; i++)
            {
                if (string.Equals(trimmed, Names[i], System.StringComparison.OrdinalIgnoreCase)
                    || string.Equals(trimmed, NameOf((Season)i), System.StringComparison.OrdinalIgnoreCase))
                {
                    season = (Season)i;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// An unknown starting season falls back to spring.
        /// </summary>
        private static int StartIndex() => TryParse(StartingSeason?.Value, out Season start) ? (int)start : 0;

        /// <summary>The offset added to the day count, kept in the world's global keys so every machine reads the same number. Re-read once a second rather than each hour, so the console command takes effect at once.</summary>
        private static long Offset()
        {
            // Unscaled time keeps the re-read going while game time is paused.
            if (Time.unscaledTime < _nextOffsetRead) return _cachedOffset;

            _nextOffsetRead = Time.unscaledTime + 1f;

            long offset = 0;
            string text;

            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(OffsetKey, out text))
                long.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out offset);

            _cachedOffset = offset;

            return offset;
        }

        /// <summary>
        /// How long a day is in game seconds, as the world sets it, so every machine counts the same days.
        /// </summary>
        private static long DayLength() => System.Math.Max(1, EnvMan.instance.m_dayLengthSec);

        /// <summary>Works the season out again when the hour, the settings or the offset have changed.</summary>
        private static void Refresh()
        {
            if (Enabled == null || !Enabled.Value || ZNet.instance == null || EnvMan.instance == null)
            {
                _active = false;
                _hour = long.MinValue;
                return;
            }

            double now = ZNet.instance.GetTimeSeconds();
            long dayLength = DayLength();
            // Hours of the day as the world counts them, so the refresh repeats at most 24 times a
            // game day.
            long hour = (long)System.Math.Floor(now * 24d / dayLength);
            int days = Days();
            int start = StartIndex();
            long offset = Offset();

            // Any change of settings or offset also forces a fresh count, not only a new hour.
            if (_active && hour == _hour && days == _days && start == _start && offset == _offset) return;

            _hour = hour;
            _days = days;
            _start = start;
            _offset = offset;

            long day = (long)System.Math.Floor(now / dayLength);
            long year = days * 4L;
            // The double modulo keeps the position inside the year non-negative even when the
            // offset is negative. Example: 10-day seasons, day 35, offset 0 gives 35, so season
            // index 3 from the start, 5 days left.
            long intoYear = ((day + offset) % year + year) % year;

            _season = (Season)((start + (int)(intoYear / days)) % 4);
            // Between 1 and the season's length, never 0.
            _daysLeft = (int)(days - intoYear % days);
            _active = true;
        }

        private static void ForceRefresh()
        {
            _nextOffsetRead = 0f;
            // Clearing both makes the next read pick up the new key and recount straight away.
            _hour = long.MinValue;
        }

        /// <summary>Adds the season console command, once.</summary>
        internal static void RegisterCommand()
        {
            if (_commandAdded) return;
            // Set before trying, so a failed registration is not retried.
            _commandAdded = true;

            try
            {
                Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new SeasonCommand());
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("Could not add the season console command: " + ex.Message);
            }
        }

        /// <summary>
        /// The "season" console command.
        /// </summary>
        private sealed class SeasonCommand : Jotunn.Entities.ConsoleCommand
        {
            public override string Name => "season";
            public override string Help => Loc.T("seasons_help");

            public override void Run(string[] args) => Command(args);
        }

        /// <summary>
        /// The console command: with no arguments it tells the season and the days left; "set" moves the year to a season, "reset" removes the offset.
        /// </summary>
        private static void Command(string[] args)
        {
            if (Enabled == null || !Enabled.Value || ZNet.instance == null || EnvMan.instance == null)
            {
                Print(Loc.T("seasons_cmd_off"));
                return;
            }

            if (args == null || args.Length == 0)
            {
                Print(Loc.Plural("seasons_cmd_status", DaysLeft, NameOf(Current)));
                return;
            }

            // Only the first word is lower-cased; the season name is matched without regard to
            // case by TryParse.
            string verb = args[0].ToLowerInvariant();
            if (verb != "set" && verb != "reset")
            {
                Print(Loc.T("seasons_cmd_usage"));
                return;
            }

            // Only an admin may change the season; checked before ZoneSystem so the refusal is always printed.
            if (!AdminPanel.LocalAdmin())
            {
                Print(Loc.T("seasons_cmd_admin"));
                return;
            }

            // Without zones there are no global keys to write to.
            if (ZoneSystem.instance == null) return;

            if (verb == "reset")
            {
                ZoneSystem.instance.RemoveGlobalKey(OffsetKey);
                ForceRefresh();
                Print(Loc.T("seasons_cmd_reset"));
                return;
            }

            Season want;
            if (args.Length < 2 || !TryParse(args[1], out want))
            {
                Print(Loc.T("seasons_cmd_usage"));
                return;
            }

            Force(want);
            Print(Loc.T("seasons_cmd_set", NameOf(want)));
        }

        /// <summary>Moves the year so today is the first day of the wanted season, as the console's "set" does.</summary>
        internal static void Force(Season want)
        {
            if (ZoneSystem.instance == null || ZNet.instance == null || EnvMan.instance == null) return;

            int per = Days();
            long year = per * 4L;
            // This is the whole day count despite its name, matching the day count in Refresh.
            long hour = (long)System.Math.Floor(ZNet.instance.GetTimeSeconds() / DayLength());

            // Chooses the offset so today becomes the first day of the wanted season. Example:
            // 10-day seasons, start spring, want autumn on day 7: (20 - 7) mod 40 gives 13, and 7
            // + 13 is day 20, the first of autumn.
            long wanted = (((long)((((int)want - StartIndex()) + 4) % 4) * per - hour) % year + year) % year;

            // The key and its value go in one string, split on the space when read back.
            ZoneSystem.instance.SetGlobalKey("mpseasonoffset " + wanted.ToString(System.Globalization.CultureInfo.InvariantCulture));
            ForceRefresh();
        }

        /// <summary>Reads the offset and works the season out again at once, after the offset key was changed.</summary>
        internal static void Reread()
        {
            ForceRefresh();
            Refresh();
        }

        /// <summary>Where today is in the year, 0 at the start of spring to 1, counted to the fraction of a day.</summary>
        internal static float YearPosition()
        {
            if (ZNet.instance == null || EnvMan.instance == null) return 0f;
            double per = Days();
            double year = per * 4d;
            // The same count as Refresh, with the start season and the offset, but not rounded to the day.
            double day = ZNet.instance.GetTimeSeconds() / DayLength() + Offset() + StartIndex() * per;
            return (float)((day % year + year) % year / year);
        }

        /// <summary>How far the year leans to winter at a place in the year: 1 at midwinter, -1 at midsummer, 0 at mid-spring and mid-autumn, turning smoothly.</summary>
        internal static float WinterLean(float yearPosition) => Mathf.Cos((yearPosition - 0.875f) * 2f * Mathf.PI);

        /// <summary>Writes to the console, ignoring any failure to do so.</summary>
        private static void Print(string text)
        {
            try
            {
                if (Console.instance != null) Console.instance.Print(text);
            }
            catch { }
        }

        /// <summary>Once a second on the client: the announcement, the weather, the tint and the label.</summary>
        internal static void ClientTick()
        {
            if (Time.unscaledTime < _nextTick) return;
            _nextTick = Time.unscaledTime + 1f;

            bool active = Active;

            Announce(active);
            FollowWeather(active);
            FollowTint(active);
            FollowLabel(active);
            SeasonIce.Tick(active);
            SummerHeat.Tick(active);
        }

        private static int _announced = -1;

        /// <summary>Said once when the season changes, and not for the first season seen.</summary>
        private static void Announce(bool active)
        {
            if (!active)
            {
                _announced = -1;
                return;
            }

            int now = (int)_season;
            if (_announced == now) return;

            // The first season seen after joining or turning on is not announced.
            bool first = _announced < 0;
            _announced = now;

            if (!first && Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, Loc.T("seasons_arrived_" + Names[now].ToLowerInvariant()));
        }

        private static int _weatherState = -1;

        /// <summary>
        /// When the season's weather changes, the environment period is reset so the next environment is picked at once.
        /// </summary>
        private static void FollowWeather(bool active)
        {
            // -1 when the weather option is off, so turning it off also resets the period once.
            int state = active && Weather != null && Weather.Value ? (int)_season : -1;
            if (state == _weatherState) return;
            _weatherState = state;

            if (EnvMan.instance != null && EnvironmentPeriod != null)
                EnvironmentPeriod(EnvMan.instance) = -1L;
        }

        private static ClutterSystem _tintOwner;

        /// <summary>
        /// The tint last applied: the season, plus ten when white winter is on, or -1 for none, which puts the original colours back.
        /// </summary>
        private static int _tintState = -1;
        private static bool _hadTrees;
        private static bool _hadGrasses;
        private static bool _leavesFound;

        private static void FollowTint(bool active)
        {
            // White winter needs the grass tint even when grass colours are off.
            bool grasses = active && (GrassColours != null && GrassColours.Value || Content.WhiteWinter.Active);
            bool trees = active && TreeColours != null && TreeColours.Value;

            // Ten is added for white winter so turning it on or off alone still changes the state
            // and reapplies.
            int state = grasses || trees ? (int)_season + (Content.WhiteWinter.Active ? 10 : 0) : -1;

            var clutter = ClutterSystem.instance;
            // A new clutter system after a scene change needs its materials collected and tinted
            // again.
            if (state == _tintState && clutter == _tintOwner && trees == _hadTrees && grasses == _hadGrasses) return;

            // When either kind is switched, every material goes back to its original and the store is collected afresh.
            if (trees != _hadTrees || grasses != _hadGrasses)
            {
                foreach (var kv in Originals) if (kv.Key != null) kv.Key.SetColor(ColorId, kv.Value);
                Originals.Clear();
                _leavesFound = false;
            }

            _tintState = state;
            _tintOwner = clutter;
            _hadTrees = trees;
            _hadGrasses = grasses;

            if (clutter != null && grasses) Collect(clutter);
            if (trees) CollectLeaves();

            List<Material> gone = null;

            foreach (var kv in Originals)
            {
                var material = kv.Key;

                // Materials that have been destroyed are dropped.
                if (material == null) { (gone ?? (gone = new List<Material>())).Add(material); continue; }

                // Always from the stored original, so tints never stack over refreshes.
                material.SetColor(ColorId, state < 0 ? kv.Value : Tinted(kv.Value, state));
            }

            if (gone != null)
                foreach (var material in gone) Originals.Remove(material);
        }

        /// <summary>Makes the next tick apply the tint again.</summary>
        internal static void Retint()
        {
            // A value no real state takes, so the next check always differs.
            _tintState = -99;
        }
        private static Color Tinted(Color original, int season)
        {
            // White winter works on the already-seasoned colour.
            if (season >= 10)
                return Content.WhiteWinter.Grass(Tinted(original, season - 10));

            Color step = GrassTint[season];
            Color tinted = new Color(original.r * step.r, original.g * step.g, original.b * step.b, original.a);

            // Only winter is washed towards the pale.
            float whiten = GrassWhiten[season];
            if (whiten > 0f) tinted = Color.Lerp(tinted, new Color(WinterPale.r, WinterPale.g, WinterPale.b, original.a), whiten);

            return tinted;
        }

        private static readonly int ColorId = Shader.PropertyToID("_Color");

        /// <summary>What each material's colour was before the tint went on, so every refresh starts from the original.</summary>
        private static readonly Dictionary<Material, Color> Originals = new Dictionary<Material, Color>();

        /// <summary>Remembers the materials of the grass clutter.</summary>
        private static void Collect(ClutterSystem clutter)
        {
            if (clutter.m_clutter == null) return;

            foreach (var entry in clutter.m_clutter)
            {
                if (entry == null || entry.m_prefab == null) continue;

                // Grass only, by prefab name.
                if (entry.m_prefab.name.IndexOf("grass", System.StringComparison.OrdinalIgnoreCase) < 0) continue;

                // On the prefab rather than on a drawn instance.
                foreach (var renderer in entry.m_prefab.GetComponentsInChildren<InstanceRenderer>(true))
                    Remember(renderer.m_material);

                foreach (var renderer in entry.m_prefab.GetComponentsInChildren<Renderer>(true))
                    foreach (var material in renderer.sharedMaterials) Remember(material);
            }
        }

        /// <summary>Walks the tree prefabs once for leaf materials.</summary>
        private static void CollectLeaves()
        {
            if (_leavesFound || ZNetScene.instance == null) return;
            // Set even if nothing is found, so the prefabs are walked only once.
            _leavesFound = true;

            int found = 0;

            // Trees and logs.
            foreach (var prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null) continue;
                if (prefab.GetComponent<TreeBase>() == null && prefab.GetComponent<TreeLog>() == null) continue;

                foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
                    foreach (var material in renderer.sharedMaterials)
                    {
                        if (material == null || !Leafy(material.name)) continue;

                        int before = Originals.Count;
                        Remember(material);
                        // Counts only materials newly added, not ones grass already brought in.
                        if (Originals.Count > before) found++;
                    }
            }

            Plugin.Log.LogInfo("Seasons found " + found + " leaf material(s) on the world's trees, so they turn with the season as well as the grass. If that number is 0 the trees in this world are drawn some other way and only the grass will change.");
        }

        /// <summary>Words looked for in material names.</summary>
        private static readonly string[] LeafWords = { "leaf", "leaves", "foliage", "branch", "needle", "bush" };

        private static bool Leafy(string name)
        {
            foreach (var word in LeafWords)
                if (name.IndexOf(word, System.StringComparison.OrdinalIgnoreCase) >= 0) return true;

            return false;
        }

        private static void Remember(Material material)
        {
            // The first colour seen is kept; a later tinted colour never replaces the original.
            if (material == null || Originals.ContainsKey(material)) return;
            // Materials without a colour property cannot be tinted and are skipped.
            if (!material.HasProperty(ColorId)) return;

            Originals[material] = material.GetColor(ColorId);
        }

        /// <summary>
        /// The season and the days left, in a label on the HUD, hidden when the seasons or the option are off.
        /// </summary>
        private static void FollowLabel(bool active)
        {
            if (!active || ShowOnHud == null || !ShowOnHud.Value
                || Player.m_localPlayer == null || Hud.instance == null
                || Jotunn.Managers.GUIManager.IsHeadless())
            {
                // Hidden rather than destroyed, so turning it back on reuses the label.
                if (_label != null && _label.activeSelf) _label.SetActive(false);
                return;
            }

            if (_label == null || _text == null)
            {
                CreateLabel();
                if (_label == null || _text == null) return;
            }

            if (!_label.activeSelf) _label.SetActive(true);

            PlaceLabel();

            // The text is only rewritten when the days or the season change.
            if (_shownDays != _daysLeft || _shownSeason != (int)_season)
            {
                _shownDays = _daysLeft;
                _shownSeason = (int)_season;
                _text.text = Loc.Plural("seasons_hud", _daysLeft, NameOf(_season));
            }
        }

        private static int _screenWas;

        /// <summary>
        /// Tells the top-left stack whether this label takes a slot there.
        /// </summary>
        internal static bool TopLeftShowing => _label != null && _label.activeSelf
            && !string.Equals(HudPosition != null ? HudPosition.Value : "Top left", "Custom", System.StringComparison.OrdinalIgnoreCase)
            && !string.Equals(HudPosition != null ? HudPosition.Value : "Top left", "Bottom left", System.StringComparison.OrdinalIgnoreCase);
        internal static RectTransform LayoutRect => _label != null ? _label.GetComponent<RectTransform>() : null;
        /// <summary>
        /// NaN compares unequal to everything, so the stack places the label again after any other
        /// placement.
        /// </summary>
        private static Vector2 _wrote = new Vector2(float.NaN, float.NaN);

        /// <summary>Puts the label where the chosen position says.</summary>
        private static void PlaceLabel()
        {
            var rect = _label != null ? _label.GetComponent<RectTransform>() : null;
            if (rect == null) return;

            string place = HudPosition != null ? HudPosition.Value : "Top left";

            var centre = new Vector2(0.5f, 0.5f);
            rect.pivot = centre;

            if (string.Equals(place, "Custom", System.StringComparison.OrdinalIgnoreCase))
            {
                rect.anchorMin = centre; rect.anchorMax = centre;

                // Across and up as fractions of the screen.
                float across = HudAcross != null ? Mathf.Clamp01(HudAcross.Value) : 0.1f;
                float up = HudUp != null ? Mathf.Clamp01(HudUp.Value) : 0.9f;

                var point = new Vector2(Screen.width * across, Screen.height * up);

                // The screen point is turned into a position in the parent, using the canvas camera unless the canvas is an overlay.
                var parent = rect.parent as RectTransform;
                var owner = rect.GetComponentInParent<Canvas>();
                // Overlay canvases map screen points without a camera.
                var camera = owner != null && owner.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? owner.rootCanvas.worldCamera : null;

                if (parent != null && RectTransformUtility.ScreenPointToWorldPointInRectangle(parent, point, camera, out Vector3 world))
                    rect.position = world;

                PanelScale.KeepOnScreen(rect, null);
                _wrote = new Vector2(float.NaN, float.NaN);

                return;
            }

            bool bottom = string.Equals(place, "Bottom left", System.StringComparison.OrdinalIgnoreCase);

            var anchor = new Vector2(0f, bottom ? 0f : 1f);
            rect.anchorMin = anchor; rect.anchorMax = anchor;

            if (bottom)
            {
                rect.anchoredPosition = new Vector2(120f, 60f);
                PanelScale.KeepOnScreen(rect, null);
                _wrote = new Vector2(float.NaN, float.NaN);

                return;
            }

            // In the top-left stack with the other readouts.
            TopLeftStack.Place(rect, new Vector2(120f, TopLeftStack.Centre("season", -52f)), ref _wrote, ref _screenWas);
        }

        private static GameObject _label;
        private static Text _text;
        private static int _shownDays = -1;
        private static int _shownSeason = -1;

        private static void CreateLabel()
        {
            var gui = Jotunn.Managers.GUIManager.Instance;
            if (gui == null || Hud.instance.m_rootObject == null) return;

            var topLeft = new Vector2(0f, 1f);
            _label = gui.CreateText("", Hud.instance.m_rootObject.transform, topLeft, topLeft, new Vector2(120f, -52f),
                gui.AveriaSerif, 18, gui.ValheimBeige, true, Color.black, 220f, 30f, false);
            _text = _label != null ? _label.GetComponent<Text>() : null;
            if (_text != null) _text.alignment = TextAnchor.MiddleLeft;

            // Minus one forces the new label's text to be written on its first tick.
            _shownDays = -1;
            _shownSeason = -1;
            _wrote = new Vector2(float.NaN, float.NaN);
        }

        private static float _nextTick;
    }
}
