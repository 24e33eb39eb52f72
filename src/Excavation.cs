/*
 * Lets a local player who holds a pickaxe-skill tool lay out a terrain shape, such as a pit, ramp,
 * dome or ring. The player sees the shape as blue lines drawn on the ground, along with an
 * estimated cost, and then sends the shape to whoever owns each terrain piece it touches. The
 * static settings below hold what the panel edits. Current turns them into a Job snapshot, and the
 * Job's Locate and Affects methods decide the geometry for every other step: costing, vertex
 * counting, previewing, area checks and the final height edit. Tick drives the panel while it is
 * open, and Dig sends one RPC per terrain piece. On the receiving side, Listen must first have
 * registered Receive on each TerrainComp. The owner then re-checks the shape in Verdict, writes
 * heights and paint straight into the compiler's private arrays in Apply, and saves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    static class Excavation
    {
        /// <summary>
        /// The same name is registered by Listen and invoked by Send, so both ends must use this
        /// exact string.
        /// </summary>
        internal const string Rpc = "MP_Excavate";

        /// <summary>
        /// Job.Write sends Mode as its int value, and Job.Read casts it back, so the order of these
        /// members is part of the wire format.
        /// </summary>
        internal enum Shape
        {
            Pit,
            Line,
            Trench,
            Mound,
            Flatten,
            Ramp,
            Stairs,
            Hill,
            Bowl,
            Dome,
            Terraces,
            RoundRoom,
            Ring,
            SmoothRamp
        }

        /// <summary>
        /// Decides where the footprint lies from its origin. Forward runs from 0 to Length ahead of
        /// an origin StartGap in front of the player. Backward runs from -Length to 0, behind an
        /// origin StartGap behind the player. Centre puts the player in the middle of the
        /// footprint.
        /// </summary>
        internal enum Place
        {
            Forward,
            Backward,
            Centre
        }

        /// <summary>
        /// NoChange makes Apply skip the paint pass entirely. Grass removes earlier paint inside
        /// the footprint, and Dirt and Paved paint it.
        /// </summary>
        internal enum Paint
        {
            Dirt,
            Paved,
            Grass,
            NoChange
        }

        /// <summary>
        /// Panel settings shared by every method here. Current copies them into a Job each time it
        /// is called, and ClampValues rounds them and keeps them in range.
        /// </summary>
        internal static Shape Mode = Shape.Pit;
        internal static Place Direction = Place.Forward;
        internal static Paint Surface = Paint.Dirt;
        internal static float Length = 8f;
        internal static float Width = 4f;
        internal static float Height = 2f;
        internal static int Steps = 4;
        internal static float Thickness = 2f;
        /// <summary>
        /// Zero means no bank width was chosen, so Bank falls back to each shape's own default.
        /// </summary>
        internal static float Slope;

        /// <summary>
        /// A missing config entry gives 8 m, and any set value is held between 8 and 30. For
        /// example, 50 becomes 30 and 3 becomes 8.
        /// </summary>
        private static float MaxDepth
        {
            get { return Plugin.ExcavationMaxDepth == null ? 8f : Mathf.Clamp(Plugin.ExcavationMaxDepth.Value, 8f, 30f); }
        }

        /// <summary>
        /// Cost divides the dug plus raised volume by this figure and rounds up. For example, 30
        /// cubic metres makes ceil(2.5) = 3 swings.
        /// </summary>
        private const float CubicMetresPerSwing = 12f;
        /// <summary>
        /// How far the origin is pushed from the player along Yaw when Direction is not Centre.
        /// </summary>
        private const float StartGap = 2f;
        /// <summary>
        /// Eight keys in steps of 45 degrees, starting at a yaw of 0. Facing picks one with
        /// round(yaw / 45) % 8.
        /// </summary>
        private static readonly string[] Compass = { "tabs_compass_n", "tabs_compass_ne", "tabs_compass_e", "tabs_compass_se", "tabs_compass_s", "tabs_compass_sw", "tabs_compass_w", "tabs_compass_nw" };

        /// <summary>
        /// Degrees about the vertical axis, always wrapped into 0 to 360 by the code that sets it.
        /// </summary>
        internal static float Yaw;
        /// <summary>
        /// Only SnapGrid sets this. Rotate and SnapTo clear it, so any turn leaves grid mode. While
        /// it is set, Current rounds the origin's x and z to whole metres.
        /// </summary>
        private static bool _grid;
        /// <summary>
        /// Cached cost text. Tick recomputes it at most every 0.3 s.
        /// </summary>
        private static string _summary = "";

        /// <summary>
        /// Snapshot of what the panel last showed. Tick compares the current values against it to
        /// decide whether RefreshExcavation is worth calling.
        /// </summary>
        private static bool _shown;
        private static int _shownWhole;
        private static int _shownPoint;
        private static bool _shownGrid;
        private static bool _shownRaising;
        private static string _shownSummary;
        private static float _shownAgainAt;
        /// <summary>
        /// The job last drawn as lines. Null forces Tick to redraw.
        /// </summary>
        private static Job _drawn;
        private static float _drawAgainAt;

        /// <summary>
        /// Cache for DigDugLoaded, so the plugin list is scanned and the result logged at most
        /// once.
        /// </summary>
        private static bool _digDugChecked;
        private static bool _digDug;
        private static bool _loggedOpen;

        /// <summary>
        /// Unscaled times when each rotate key last went down. Turn uses them to hold back repeat
        /// turning.
        /// </summary>
        private static float _leftSince;
        private static float _rightSince;

        /// <summary>
        /// Accessors for private TerrainComp fields. Every use checks the accessor for null first,
        /// and a missing one makes Listen, Receive or Apply stop without changing anything.
        /// </summary>
        private static readonly AccessTools.FieldRef<TerrainComp, ZNetView> View = SafeAccess.FieldRef<TerrainComp, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<TerrainComp, Heightmap> Map = SafeAccess.FieldRef<TerrainComp, Heightmap>("m_hmap");
        private static readonly AccessTools.FieldRef<TerrainComp, int> CompWidth = SafeAccess.FieldRef<TerrainComp, int>("m_width");
        private static readonly AccessTools.FieldRef<TerrainComp, bool> Initialized = SafeAccess.FieldRef<TerrainComp, bool>("m_initialized");
        private static readonly AccessTools.FieldRef<TerrainComp, bool[]> ModifiedHeight = SafeAccess.FieldRef<TerrainComp, bool[]>("m_modifiedHeight");
        private static readonly AccessTools.FieldRef<TerrainComp, float[]> LevelDelta = SafeAccess.FieldRef<TerrainComp, float[]>("m_levelDelta");
        private static readonly AccessTools.FieldRef<TerrainComp, float[]> SmoothDelta = SafeAccess.FieldRef<TerrainComp, float[]>("m_smoothDelta");
        private static readonly AccessTools.FieldRef<TerrainComp, bool[]> ModifiedPaint = SafeAccess.FieldRef<TerrainComp, bool[]>("m_modifiedPaint");
        private static readonly AccessTools.FieldRef<TerrainComp, Color[]> PaintMask = SafeAccess.FieldRef<TerrainComp, Color[]>("m_paintMask");
        /// <summary>
        /// Receive calls this with false after Apply changes at least one vertex.
        /// </summary>
        private static readonly Action<TerrainComp, bool> Save = SafeAccess.Call<Action<TerrainComp, bool>>(typeof(TerrainComp), "Save");

        /// <summary>
        /// Needs the enable entry to exist and be true, and needs DigDugLoaded to find no other
        /// plugin that matches.
        /// </summary>
        internal static bool Allowed
        {
            get { return Plugin.ExcavationEnabled != null && Plugin.ExcavationEnabled.Value && !DigDugLoaded(); }
        }

        /// <summary>
        /// Joins each plugin's GUID and name and searches them for the text without regard to case.
        /// A null info or null metadata counts as empty text. After the first scan the result is
        /// cached in _digDug, and the log line is written only when a match is found.
        /// </summary>
        private static bool DigDugLoaded()
        {
            if (_digDugChecked)
            {
                return _digDug;
            }
            _digDugChecked = true;
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
            {
                string id = (info?.Metadata?.GUID ?? "") + " " + (info?.Metadata?.Name ?? "");
                if (id.IndexOf("DigDug", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    _digDug = true;
                    break;
                }
            }
            if (_digDug)
            {
                Plugin.Log.LogInfo("DigDug is installed, so CysaRa leaves excavation to it.");
            }
            return _digDug;
        }

        /// <summary>
        /// Has two branches. With the panel open, it handles closing, turning, measuring,
        /// refreshing the panel text and redrawing the outline, then returns. With the panel
        /// closed, it hides the outline and watches for the open key.
        /// </summary>
        internal static void Tick()
        {
            // If excavation becomes disallowed while the panel is open, the panel is closed and
            // the outline hidden on this call.
            if (!Allowed)
            {
                if (AdminPanel.ExcavationOpen)
                {
                    AdminPanel.CloseExcavation();
                }
                Hide();
                return;
            }

            Player player = Player.m_localPlayer;

            if (AdminPanel.ExcavationOpen)
            {
                // Any of these conditions closes the panel at once: no player, a dead player, no
                // pickaxe in hand, the admin panel open, or cancel pressed.
                if (player == null || player.IsDead() || !HasPickaxe(player) || AdminPanel.IsOpen || ControllerUi.CancelPressed())
                {
                    Close();
                    return;
                }

                // Close with the same key that opens the window.
                if (!AdminPanel.ExcavationTyping() && Plugin.ExcavationKey != null && Plugin.ExcavationKey.Value.MainKey != KeyCode.None && Shortcuts.Down(Plugin.ExcavationKey.Value))
                {
                    Close();
                    return;
                }

                // Do not turn the shape while somebody is typing a number in it.
                if (!AdminPanel.ExcavationTyping())
                {
                    // Both keys are handled on every tick, so holding left and right together
                    // makes the turns cancel.
                    Turn(Plugin.ExcavationRotateLeftKey, -1f, ref _leftSince);
                    Turn(Plugin.ExcavationRotateRightKey, 1f, ref _rightSince);
                }

                // Built fresh on every tick from the current settings, so the outline follows the
                // player as they walk.
                Job preview = Current(player);

                // Reading the terrain touches every point inside the shape, so
                // the cost is worked out at most a few times a second, not every
                // frame. Turning the shape does not wait for this.
                if (Time.unscaledTime >= _measureAt)
                {
                    _measureAt = Time.unscaledTime + 0.3f;
                    _summary = Summary(player, preview);
                }

                // The panel text is refreshed when what it shows changes, and
                // otherwise once a second.
                float now = Time.unscaledTime;
                // Both use the wrapped yaw. For example, a yaw of 44.6 gives whole = 45 and point
                // = round(0.991) = 1.
                int whole = Mathf.RoundToInt(Mathf.Repeat(Yaw, 360f));
                int point = Mathf.RoundToInt(Mathf.Repeat(Yaw, 360f) / 45f);
                // Summary builds a new string each time it runs, so comparing by reference treats
                // every fresh measurement as a change even when the text is the same. The last
                // test forces a refresh whenever the scheduled time lies more than a second ahead.
                if (!_shown || whole != _shownWhole || point != _shownPoint || _grid != _shownGrid || preview.Raising != _shownRaising || !ReferenceEquals(_summary, _shownSummary) || now >= _shownAgainAt || _shownAgainAt - now > 1f)
                {
                    _shown = true;
                    _shownWhole = whole;
                    _shownPoint = point;
                    _shownGrid = _grid;
                    _shownRaising = preview.Raising;
                    _shownSummary = _summary;
                    _shownAgainAt = now + 1f;
                    // The button caption switches between the build and dig keys according to
                    // preview.Raising.
                    AdminPanel.RefreshExcavation(Facing(), _summary, preview.Raising ? Loc.T("tabs_build") : Loc.T("tabs_dig"));
                }

                // The outline is redrawn when the shape changes, and otherwise
                // four times a second.
                if (_drawn == null || _root == null || !_root.activeSelf || !SameJob(preview, _drawn) || now >= _drawAgainAt || _drawAgainAt - now > 0.25f)
                {
                    _drawn = preview;
                    _drawAgainAt = now + 0.25f;
                    Preview(preview);
                }
                return;
            }

            // Runs on every closed tick so that no outline remains. Hide only touches the root
            // when it is active.
            Hide();

            // Opening is blocked while the player is missing or dead, or while Ui.Busy() returns
            // true.
            if (player == null || player.IsDead() || Ui.Busy())
            {
                return;
            }

            // Without a pickaxe the key does nothing and shows no message, unlike OpenFromRadial.
            if (Plugin.ExcavationKey != null && Plugin.ExcavationKey.Value.MainKey != KeyCode.None && Shortcuts.Down(Plugin.ExcavationKey.Value) && HasPickaxe(player))
            {
                Open(player);
            }
        }

        internal static void OpenFromRadial()
        {
            Player player = Player.m_localPlayer;
            // Nothing happens if the panel is already open, so a second radial pick does not reset
            // the yaw.
            if (player == null || !Allowed || AdminPanel.ExcavationOpen)
            {
                return;
            }
            if (!HasPickaxe(player))
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("tabs_hold_pickaxe_open"));
                return;
            }
            Open(player);
        }

        private static void Open(Player player)
        {
            // Open facing the way the player faces.
            Yaw = Mathf.Repeat(Mathf.Round(player.transform.eulerAngles.y), 360f);
            _grid = false;
            ClampValues();
            // Zero makes the next Tick measure the cost straight away.
            _measureAt = 0f;

            // If the admin panel refuses to open the window, the first-open log line waits for a
            // later, successful open.
            if (!AdminPanel.OpenExcavation())
            {
                return;
            }

            if (!_loggedOpen)
            {
                _loggedOpen = true;
                Plugin.Log.LogInfo("Excavation window opened for the first time this session, facing " + Facing() + ".");
            }
        }

        /// <summary>
        /// Hiding here, as well as in Tick, removes the outline on the same frame that Dig or a key
        /// closes the panel.
        /// </summary>
        internal static void Close()
        {
            AdminPanel.CloseExcavation();
            Hide();
        }

        // Any tool that uses the pickaxe skill.
        internal static bool HasPickaxe(Player player)
        {
            // A null player, or no current weapon, gives false.
            ItemDrop.ItemData weapon = player != null ? player.GetCurrentWeapon() : null;
            return weapon?.m_shared != null && weapon.m_shared.m_skillType == Skills.SkillType.Pickaxes;
        }

        // One press turns the shape one degree. Holding the key keeps turning
        // it, thirty degrees a second.
        private static void Turn(ConfigEntry<KeyboardShortcut> key, float sign, ref float since)
        {
            if (key == null || key.Value.MainKey == KeyCode.None)
            {
                return;
            }
            if (Shortcuts.Down(key.Value))
            {
                since = Time.unscaledTime;
                Rotate(sign);
            }
            else if (Shortcuts.Held(key.Value) && Time.unscaledTime - since > 0.35f)
            {
                Rotate(sign * 30f * Time.unscaledDeltaTime);
            }
        }

        /// <summary>
        /// Any turn leaves grid mode and forces a new measurement, because the footprint covers
        /// different ground.
        /// </summary>
        private static void Rotate(float degrees)
        {
            Yaw = Mathf.Repeat(Yaw + degrees, 360f);
            _grid = false;
            _measureAt = 0f;
        }

        internal static void SnapTo(float yaw)
        {
            // Accepts any angle. For example, -30 is stored as 330.
            Yaw = Mathf.Repeat(yaw, 360f);
            _grid = false;
            _measureAt = 0f;
        }

        internal static void Snap45()
        {
            // For example, 67 gives round(1.49) = 1, so 45, and 68 gives round(1.51) = 2, so 90.
            SnapTo(Mathf.Round(Yaw / 45f) * 45f);
        }

        // Snap to a right angle and line the shape up with whole metres.
        internal static void SnapGrid()
        {
            // SnapTo clears _grid, so the flag has to be set after it. For example, 134 gives
            // round(1.49) = 1, so 90.
            SnapTo(Mathf.Round(Yaw / 90f) * 90f);
            _grid = true;
        }

        /// <summary>
        /// Turns the rise into the ground's own slope. Any shape other than a ramp, stairs or
        /// smooth ramp becomes a Ramp first. The ground is read at the far end of the rise, and the
        /// difference from the player's ground becomes Height, kept within ±MaxDepth. For example,
        /// ground of 30 m under the player and 33.4 m at the far end gives a Height of 3.4.
        /// </summary>
        internal static void MatchFarEnd()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            if (Mode != Shape.Ramp && Mode != Shape.Stairs && Mode != Shape.SmoothRamp)
            {
                Mode = Shape.Ramp;
            }
            // Clamping before Current makes the far point use the Length the job will really have.
            ClampValues();
            Job job = Current(player);
            // For Forward, Near + Toward × Length is Length ahead of the origin. For Backward it
            // is Length behind, and for Centre it is half the Length ahead.
            float far = Ground(job.Origin + job.Forward * (job.Near + job.Toward * job.Length));
            Height = Mathf.Clamp(far - job.Reference, -MaxDepth, MaxDepth);
            ClampValues();
            // The sign of Height picks the message key. The number shown is the absolute value, to
            // at most two decimals.
            player.Message(MessageHud.MessageType.TopLeft, Loc.T(Height >= 0f ? "tabs_slope_above" : "tabs_slope_below", Number(Mathf.Abs(Height))));
        }

        internal static string Facing()
        {
            float yaw = Mathf.Repeat(Yaw, 360f);
            // Taking the result modulo 360 turns a rounded 360 into 0. For example, 359.6 shows as
            // 0 degrees and point index round(7.99) % 8 = 0.
            int degree = Mathf.RoundToInt(yaw) % 360;
            string point = Loc.T(Compass[Mathf.RoundToInt(yaw / 45f) % 8]);
            return Loc.T(_grid ? "tabs_facing_grid" : "tabs_facing", point, degree.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The raising shapes are labelled height, the sloped ones rise, and every other shape
        /// depth.
        /// </summary>
        internal static string HeightCaption()
        {
            switch (Mode)
            {
                case Shape.Mound:
                case Shape.Hill:
                case Shape.Dome:
                case Shape.Terraces:
                    return Loc.T("tabs_height");
                case Shape.Ramp:
                case Shape.Stairs:
                case Shape.SmoothRamp:
                    return Loc.T("tabs_rise");
                default:
                    return Loc.T("tabs_depth");
            }
        }

        /// <summary>
        /// Rounds to centimetres and keeps each value in range. The 100 m bound on Length and Width
        /// is fixed here, while Refusal applies the configured MaxSize. Resetting _measureAt makes
        /// the cost follow the new values on the next tick.
        /// </summary>
        internal static void ClampValues()
        {
            Length = Mathf.Clamp(Mathf.Round(Length * 100f) / 100f, 1f, 100f);
            Width = Mathf.Clamp(Mathf.Round(Width * 100f) / 100f, 1f, 100f);
            // For Stairs the step count cannot exceed floor(Length / 2), held between 2 and 32, so
            // each step is at least about 2 m deep. For example, Length 9 allows at most 4 steps.
            Steps = Mathf.Clamp(Steps, 2, Mode == Shape.Stairs ? Mathf.Clamp(Mathf.FloorToInt(Length / 2f), 2, 32) : 32);
            Thickness = Mathf.Clamp(Mathf.Round(Thickness * 100f) / 100f, 0.5f, 16f);
            Slope = Mathf.Clamp(Mathf.Round(Slope * 100f) / 100f, 0f, 32f);
            float value = Mathf.Round(Height * 100f) / 100f;
            // Sloped shapes keep the sign, so a negative Height descends. The other shapes take
            // the absolute value, since their formulas already decide whether they lower or raise.
            Height = Mode == Shape.Ramp || Mode == Shape.Stairs || Mode == Shape.SmoothRamp ? Mathf.Clamp(value, -MaxDepth, MaxDepth) : Mathf.Clamp(Mathf.Abs(value), 0f, MaxDepth);
            _measureAt = 0f;
        }

        private static float MaxSize()
        {
            // A saved value can be anything, so it is kept within bounds.
            return Plugin.ExcavationMaxSize == null ? 100f : Mathf.Clamp(Plugin.ExcavationMaxSize.Value, 4f, 100f);
        }

        /// <summary>
        /// Without a ZoneSystem the point's own y is returned, so a missing world gives no change
        /// in height.
        /// </summary>
        private static float Ground(Vector3 point)
        {
            return ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(point) : point.y;
        }

        private static Job Current(Player player)
        {
            // The origin starts at the player's feet and is then pushed StartGap along Yaw,
            // forward or backward.
            Vector3 start = player.transform.position;
            if (Direction != Place.Centre)
            {
                float pull = Direction == Place.Backward ? -StartGap : StartGap;
                start += Quaternion.Euler(0f, Yaw, 0f) * Vector3.forward * pull;
            }
            if (_grid)
            {
                start = new Vector3(Mathf.Round(start.x), start.y, Mathf.Round(start.z));
            }

            // Reference is the ground under the player, not under the origin, so every height in
            // the shape is measured from where the player stands.
            return new Job
            {
                Mode = Mode,
                Origin = start,
                Yaw = Yaw,
                Length = Length,
                Width = Width,
                Height = Mode == Shape.Flatten ? 0f : Height,
                Steps = Steps,
                Thickness = Thickness,
                Slope = Slope,
                Direction = Direction,
                Surface = Surface,
                Reference = Ground(player.transform.position)
            };
        }

        /// <summary>
        /// Unscaled time of the next cost measurement. Setting it to 0 makes Tick measure on its
        /// next call.
        /// </summary>
        private static float _measureAt;

        /// <summary>
        /// Either the free-building config or the game's no-cost cheat counts.
        /// </summary>
        private static bool Free(Player player)
        {
            return (Plugin.FreeBuilding != null && Plugin.FreeBuilding.Value) || (player != null && player.NoCostCheat());
        }

        /// <summary>
        /// Samples the footprint at cell centres, adds up the covered area, and turns each cell's
        /// height change into dug or raised volume. For example, Length 8.5 and Width 4 give 9
        /// columns and 4 rows, with cells of 0.944 by 1 m. Area counts every covered cell even
        /// where nothing changes. Ground comes from ZoneSystem rather than the heightmap, so it can
        /// differ slightly from what Apply reads.
        /// </summary>
        private static Measure Cost(Player player, Job job)
        {
            Measure measure = new Measure();

            // The shape is read in squares of about a metre, at most a hundred
            // each way.
            float deep = job.Length;
            float wide = job.Wide;
            int columns = Mathf.Clamp(Mathf.CeilToInt(deep), 1, 100);
            int rows = Mathf.Clamp(Mathf.CeilToInt(wide), 1, 100);
            float step = deep / columns;
            float side = wide / rows;
            float cell = step * side;
            Vector3 forward = job.Forward;
            Vector3 right = job.Right;

            for (int a = 0; a < columns; a++)
            {
                for (int b = 0; b < rows; b++)
                {
                    Vector3 point = job.Origin + forward * (job.Start + (a + 0.5f) * step) + right * (-wide / 2 + (b + 0.5f) * side);
                    float distance;
                    // For round shapes, cells outside the ellipse are skipped here and add no
                    // area.
                    if (!job.Covers(point, out distance))
                    {
                        continue;
                    }
                    measure.Area += cell;

                    float ground = Ground(point);
                    float target;
                    if (!job.Affects(point, ground, out target))
                    {
                        continue;
                    }
                    float cut = target - ground;
                    if (cut < 0f)
                    {
                        measure.Dug += -cut * cell;
                    }
                    else
                    {
                        measure.Raised += cut * cell;
                    }
                }
            }

            // The result is at least one swing, even when the volume is zero.
            measure.Swings = Mathf.Max(1, Mathf.CeilToInt((measure.Dug + measure.Raised) / CubicMetresPerSwing));
            measure.Free = Free(player);
            return measure;
        }

        private static string Summary(Player player, Job job)
        {
            Measure measure = Cost(player, job);
            // The swing count also serves as the plural count. Area and volume are rounded up to
            // whole numbers.
            string work = Loc.Plural("tabs_summary", measure.Swings, Whole(measure.Area), Whole(measure.Dug + measure.Raised));
            if (measure.Free)
            {
                return work + "\n" + Loc.T("tabs_free_building");
            }
            return work + "\n" + Loc.T("tabs_costs_nothing");
        }

        private static string Whole(float value)
        {
            // Subtracting a thousandth stops float noise from rounding up. For example, 12.0004
            // shows as 12, while 12.2 shows as 13.
            return Mathf.CeilToInt(value - 0.001f).ToString(CultureInfo.InvariantCulture);
        }

        private static string Number(float value)
        {
            // Shows at most two decimals with a dot. For example, 3.456 shows as "3.46" and 2
            // shows as "2".
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The order matters: clamp, build the job, run the local refusal checks, cost it, check
        /// the ground is loaded, send, and only then raise the pickaxe skill by the swing count and
        /// close the panel. Each failure shows a message and leaves the panel open.
        /// </summary>
        internal static void Dig()
        {
            Player player = Player.m_localPlayer;
            if (player == null || !Allowed)
            {
                return;
            }
            if (!HasPickaxe(player))
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("tabs_hold_pickaxe_dig"));
                return;
            }

            ClampValues();
            Job job = Current(player);

            string refused = Refusal(player, job);
            if (refused != null)
            {
                player.Message(MessageHud.MessageType.Center, refused);
                return;
            }

            Measure cost = Cost(player, job);
            // A shape that would move less than a hundredth of a cubic metre is not sent at all.
            if (cost.Dug + cost.Raised < 0.01f)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("tabs_nothing_to_dig"));
                return;
            }
            // Every sampled point must sit on a loaded, full-detail heightmap. Otherwise part of
            // the shape would have no terrain piece to receive it.
            if (!Loaded(job))
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("tabs_no_ground"));
                return;
            }

            int pieces;
            int vertices = Send(job, out pieces);
            // Finding no usable piece counts as missing ground as well, and the skill is not
            // raised.
            if (pieces == 0)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("tabs_no_ground"));
                return;
            }

            player.RaiseSkill(Skills.SkillType.Pickaxes, cost.Swings);
            Plugin.Log.LogInfo("Excavation: " + job.Mode + " " + Number(job.Length) + "x" + Number(job.Wide) + " m, " + Number(job.Height) + " m, " + vertices + " vertices changed on " + pieces + " terrain pieces, " + cost.Swings + " swings.");
            Close();
        }

        /// <summary>
        /// A quick check by the sender that returns a message or null. It tests only the centre and
        /// the four corners of the bounding rectangle, while the owner's Verdict samples the area
        /// more closely.
        /// </summary>
        private static string Refusal(Player player, Job job)
        {
            // The two "$msg_" texts are the game's own tokens and are passed as they are, unlike
            // the plugin's keys.
            if (player.InInterior())
            {
                return "$msg_nobuildzone";
            }
            float max = MaxSize();
            // The 0.01 margin absorbs float rounding. For example, a configured 50 lets 50.004
            // through.
            if (job.Length > max + 0.01f || job.Wide > max + 0.01f)
            {
                return Loc.T("tabs_max_size", Number(max));
            }
            if (Mathf.Abs(job.Height) > MaxDepth + 0.01f)
            {
                return Loc.T("tabs_max_depth", Number(MaxDepth));
            }

            float half = job.Wide / 2f;
            float start = job.Start;
            float end = start + job.Length;
            // For round shapes, the four corners lie outside the ellipse but are still tested
            // here.
            Vector3[] points =
            {
                job.Centre,
                job.Origin + job.Forward * start + job.Right * -half,
                job.Origin + job.Forward * start + job.Right * half,
                job.Origin + job.Forward * end + job.Right * -half,
                job.Origin + job.Forward * end + job.Right * half
            };

            // No-build locations are tested at every point before any ward, so that message wins
            // when both apply.
            foreach (Vector3 point in points)
            {
                if (Location.IsInsideNoBuildLocation(point))
                {
                    return "$msg_nobuildzone";
                }
            }
            foreach (Vector3 point in points)
            {
                // Asks the game's ward check about each point, letting it flash the ward and
                // without showing its own message.
                if (!PrivateArea.CheckAccess(point, 0f, true, false))
                {
                    return "$msg_privatezone";
                }
            }
            return null;
        }

        // Sends the shape to the owner of every terrain piece it touches, and
        // takes over the pieces that nobody nearby is looking after.
        private static int Send(Job job, out int pieces)
        {
            pieces = 0;
            int vertices = 0;
            int taken = 0;

            List<Heightmap> maps = new List<Heightmap>();
            Heightmap.FindHeightmap(job.Centre, job.Radius, maps);

            foreach (Heightmap map in maps)
            {
                if (map == null || map.IsDistantLod)
                {
                    continue;
                }
                TerrainComp comp = map.GetAndCreateTerrainCompiler();
                ZNetView view = comp != null ? comp.GetComponent<ZNetView>() : null;
                if (view == null || !view.IsValid())
                {
                    continue;
                }
                // Ownership is claimed only when the piece is neither ours nor held by an owner
                // found by OwnerHolds.
                if (!view.IsOwner() && !OwnerHolds(view.GetZDO(), map.transform.position))
                {
                    view.ClaimOwnership();
                    taken++;
                }
                vertices += Count(map, job);
                // A new package for each piece, so every RPC carries identical bytes. That is what
                // Receive's verdict cache depends on.
                ZPackage pkg = new ZPackage();
                job.Write(pkg);
                view.InvokeRPC(Rpc, pkg);
                pieces++;
            }
            if (taken > 0)
            {
                Plugin.Log.LogInfo("Excavation took over " + taken + " terrain piece(s) that nobody nearby was looking after, so the whole shape lands at once.");
            }
            return vertices;
        }

        // True when the piece is owned by the server, or by a player close
        // enough to have it in their active area.
        private static bool OwnerHolds(ZDO zdo, Vector3 at)
        {
            if (zdo == null || !zdo.HasOwner() || ZNet.instance == null || ZDOMan.instance == null)
            {
                return false;
            }
            long owner = zdo.GetOwner();
            ZNetPeer server = ZNet.instance.IsServer() ? null : ZNet.instance.GetServerPeer();
            if (server != null && server.m_uid == owner)
            {
                return true;
            }
            foreach (ZNet.PlayerInfo player in ZNet.instance.GetPlayerList())
            {
                if (player.m_characterID.UserID != owner)
                {
                    continue;
                }
                ZDO character = ZDOMan.instance.GetZDO(player.m_characterID);
                return character != null && ZNetScene.InActiveArea(at, character.GetPosition());
            }
            return false;
        }

        /// <summary>
        /// Samples a grid about every 8 m, edges included. For example, Length 20 and Width 4 give
        /// across = 3 and down = 1, so 4 × 2 = 8 points. Any missing or LOD heightmap fails the
        /// whole check.
        /// </summary>
        private static bool Loaded(Job job)
        {
            float half = job.Wide / 2f;
            int across = Mathf.Clamp(Mathf.CeilToInt(job.Length / 8f), 1, 32);
            int down = Mathf.Clamp(Mathf.CeilToInt(job.Wide / 8f), 1, 32);
            for (int a = 0; a <= across; a++)
            {
                for (int b = 0; b <= down; b++)
                {
                    Vector3 point = job.Origin + job.Forward * (job.Start + job.Length * a / across) + job.Right * (-half + job.Wide * b / down);
                    Heightmap map = Heightmap.FindHeightmap(point);
                    if (map == null || map.IsDistantLod)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Walks the (width + 1)² vertices around the piece's centre with the same Affects rule
        /// that Apply uses. It counts how many would change, but writes nothing.
        /// </summary>
        private static int Count(Heightmap map, Job job)
        {
            int width = map.m_width;
            int half = width / 2;
            float scale = map.m_scale;
            Vector3 center = map.transform.position;

            int count = 0;
            for (int a = 0; a <= width; a++)
            {
                for (int b = 0; b <= width; b++)
                {
                    // Heights come from the map at column b and row a, so x follows b and z
                    // follows a.
                    Vector3 point = new Vector3(center.x + (b - half) * scale, 0f, center.z + (a - half) * scale);
                    float target;
                    if (job.Affects(point, map.GetHeight(b, a) + center.y, out target))
                    {
                        count++;
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Must be called once for each TerrainComp so that the RPC reaches Receive. A null comp or
        /// view registers nothing.
        /// </summary>
        internal static void Listen(TerrainComp comp)
        {
            ZNetView view = comp != null && View != null ? View(comp) : null;
            if (view == null)
            {
                return;
            }
            view.Register<ZPackage>(Rpc, delegate(long sender, ZPackage pkg) { Receive(comp, sender, pkg); });
        }

        /// <summary>
        /// Runs on every peer the RPC reaches, but only the owner of the piece acts. A missing
        /// enable entry does not stop it. Only an entry set to false does.
        /// </summary>
        private static void Receive(TerrainComp comp, long sender, ZPackage pkg)
        {
            if (comp == null || pkg == null)
            {
                return;
            }
            ZNetView view = View != null ? View(comp) : null;
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return;
            }
            if (Plugin.ExcavationEnabled != null && !Plugin.ExcavationEnabled.Value)
            {
                return;
            }

            // Identifies a request by its sender and the full package bytes, so the copies Send
            // makes for several pieces share one key.
            string key = sender.ToString(CultureInfo.InvariantCulture) + ":" + Convert.ToBase64String(pkg.GetArray());

            Job job;
            try
            {
                // A short or garbled package throws while it is read. It is logged as a warning
                // and dropped.
                job = Job.Read(pkg);
            }
            catch (Exception error)
            {
                Plugin.Log.LogWarning("Excavation got a request it could not read: " + error.Message);
                return;
            }
            if (job == null)
            {
                return;
            }

            // The same request from the same sender within 2 s reuses the cached verdict. An owner
            // of several pieces therefore checks the area once, and tells the sender once. Only
            // the most recent key is kept.
            bool retry = key != _verdictKey || Time.time - _verdictAt > 2f;
            if (retry)
            {
                _verdictKey = key;
                _verdictAt = Time.time;
                _verdictArg = "";
                _verdict = Verdict(sender, job, out _verdictArg);
            }
            if (_verdict != null)
            {
                // Refusals are logged and reported to the sender only when the verdict was freshly
                // worked out.
                if (retry)
                {
                    Plugin.Log.LogWarning("Excavation refused a " + job.Mode + " from peer " + sender + ": " + _verdict + ".");
                    ServerLimits.Tell(sender, _verdict, _verdictArg);
                }
                return;
            }

            Heightmap map = Map != null ? Map(comp) : null;
            // An uninitialised compiler, or a missing accessor, drops the request without a
            // message.
            if (map == null || Initialized == null || Save == null || !Initialized(comp))
            {
                return;
            }

            // A pending late update on the heightmap is poked before Apply reads heights from it.
            if (map.m_doLateUpdate != 0)
            {
                map.Poke(0, false);
            }

            int changed = Apply(comp, map, job);
            if (changed == 0)
            {
                return;
            }

            // Save writes the change into the piece's ZDO, so every client gets
            // it through the normal terrain update.
            Save(comp, false);
            // Poking after the save updates the heightmap locally. ResetGrass clears grass over
            // the whole circle of the job, not just the changed vertices.
            map.Poke(0, false);
            if (ClutterSystem.instance != null)
            {
                ClutterSystem.instance.ResetGrass(job.Centre, job.Radius);
            }
        }

        /// <summary>
        /// One-entry cache for Receive: when the verdict was made, for which request key, the
        /// refusal key or null, and its message argument.
        /// </summary>
        private static float _verdictAt;
        private static string _verdictKey = "";
        private static string _verdict;
        private static string _verdictArg = "";

        // The shape arrives from another computer, so the owner of the terrain
        // checks it again before applying it.
        private static string Verdict(long sender, Job job, out string arg)
        {
            arg = "";
            float max = MaxSize();
            if (float.IsNaN(job.Length) || float.IsNaN(job.Width) || job.Length > max + 0.01f || job.Wide > max + 0.01f)
            {
                arg = Number(max);
                return "tabs_max_size";
            }
            if (float.IsNaN(job.Height) || Mathf.Abs(job.Height) > MaxDepth + 0.01f)
            {
                arg = Number(MaxDepth);
                return "tabs_max_depth";
            }
            if (!job.Sane(max) || float.IsNaN(job.Origin.x) || float.IsNaN(job.Origin.y) || float.IsNaN(job.Origin.z) || float.IsInfinity(job.Origin.x) || float.IsInfinity(job.Origin.z))
            {
                return "tabs_refused_unknown";
            }

            long playerId;
            Vector3 position;
            if (!Digger(sender, out playerId, out position))
            {
                return "tabs_refused_unknown";
            }
            if (Character.InInterior(position) || Character.InInterior(job.Origin) || job.Reference > 3000f)
            {
                return "tabs_refused_nobuild";
            }
            // Distance is measured across the ground only. For example, a character 15 m east and
            // 15 m north of the origin is about 21.2 m away and is refused.
            if (Utils.DistanceXZ(position, job.Origin) > 20f)
            {
                return "tabs_refused_far";
            }
            return AreaRefusal(job, playerId);
        }

        // The player behind a peer and where their character stands.
        private static bool Digger(long sender, out long playerId, out Vector3 position)
        {
            playerId = 0L;
            position = Vector3.zero;
            if (ZNet.instance == null || ZDOMan.instance == null || sender == 0L)
            {
                return false;
            }

            Player local = Player.m_localPlayer;
            if (sender == ZNet.GetUID() && local != null)
            {
                playerId = local.GetPlayerID();
                position = local.transform.position;
                return playerId != 0L;
            }

            ZDOID character = ZDOID.None;
            foreach (ZNet.PlayerInfo player in ZNet.instance.GetPlayerList())
            {
                if (player.m_characterID.UserID == sender)
                {
                    character = player.m_characterID;
                    break;
                }
            }
            if (character.IsNone())
            {
                return false;
            }

            ZDO zdo = ZDOMan.instance.GetZDO(character);
            if (zdo == null || !zdo.IsValid() || zdo.GetOwner() != sender)
            {
                return false;
            }
            playerId = zdo.GetLong(ZDOVars.s_playerID, 0L);
            position = zdo.GetPosition();
            return playerId != 0L;
        }

        // The game's lists of every ward and every location.
        private static readonly AccessTools.FieldRef<List<PrivateArea>> AllWards =
            SafeAccess.StaticFieldRef<List<PrivateArea>>(typeof(PrivateArea), "m_allAreas");
        private static readonly AccessTools.FieldRef<List<Location>> AllLocations =
            SafeAccess.StaticFieldRef<List<Location>>(typeof(Location), "s_allLocations");

        // The wards and the no-build locations near the shape, kept while its
        // points are being checked.
        private static readonly List<PrivateArea> NearWards = new List<PrivateArea>();
        private static readonly List<bool> NearWardAllows = new List<bool>();
        private static readonly List<Location> NearNoBuild = new List<Location>();

        // Checks the shape against every active ward and no-build location near
        // it, for the player who sent it. The area is sampled only when one of
        // them could refuse.
        private static string AreaRefusal(Job job, long playerId)
        {
            NearWards.Clear();
            NearWardAllows.Clear();
            NearNoBuild.Clear();

            Vector3 centre = job.Centre;
            float reach = job.Radius;
            bool anyDenies = false;

            List<PrivateArea> wards = AllWards != null ? AllWards() : null;
            if (wards != null)
            {
                foreach (PrivateArea area in wards)
                {
                    // Prefilter: a ward is skipped when the ground distance between centres is at
                    // least its radius plus the job's Radius.
                    if (area == null || Utils.DistanceXZ(area.transform.position, centre) >= area.m_radius + reach)
                    {
                        continue;
                    }
                    ZNetView view = area.GetComponent<ZNetView>();
                    ZDO z = view != null && view.IsValid() ? view.GetZDO() : null;
                    // A ward whose ZDO does not report it as enabled is ignored entirely.
                    if (z == null || !z.GetBool(ZDOVars.s_enabled))
                    {
                        continue;
                    }
                    bool allows = WardPermits(area, z, playerId);
                    anyDenies |= !allows;
                    NearWards.Add(area);
                    NearWardAllows.Add(allows);
                }
            }

            List<Location> locations = AllLocations != null ? AllLocations() : null;
            if (locations != null)
            {
                foreach (Location near in locations)
                {
                    // The same reach widens the test, so any no-build location the job's circle
                    // could touch is kept.
                    if (near != null && near.m_noBuild && near.IsInside(centre, reach, true))
                    {
                        NearNoBuild.Add(near);
                    }
                }
            }

            string failed = null;
            if (anyDenies || NearNoBuild.Count > 0)
            {
                failed = SampleArea(job);
            }

            NearWards.Clear();
            NearWardAllows.Clear();
            NearNoBuild.Clear();
            return failed;
        }

        // Checks the shape on a grid of points about a metre apart.
        private static string SampleArea(Job job)
        {
            int columns = Mathf.Clamp(Mathf.CeilToInt(job.Length), 1, 128);
            int rows = Mathf.Clamp(Mathf.CeilToInt(job.Wide), 1, 128);
            float half = job.Wide / 2f;
            Vector3 forward = job.Forward;
            Vector3 right = job.Right;

            for (int a = 0; a <= columns; a++)
            {
                for (int b = 0; b <= rows; b++)
                {
                    Vector3 point = job.Origin + forward * (job.Start + job.Length * a / columns) + right * (-half + job.Wide * b / rows);
                    string failed = PointRefusal(job, point);
                    if (failed != null)
                    {
                        return failed;
                    }
                }
            }

            // A small ward can fall between the grid points, so the point of the
            // shape nearest each refusing ward is tested too.
            for (int a = 0; a < NearWards.Count; a++)
            {
                if (NearWardAllows[a])
                {
                    continue;
                }
                Vector3 wardAt = NearWards[a].transform.position;
                // These are the ground offsets along x and z from the origin, then projected onto
                // the forward and right axes.
                float forwardAt = wardAt.x - job.Origin.x;
                float across = wardAt.z - job.Origin.z;
                // Clamping the projection to the footprint gives its nearest point. For example, a
                // ward 3 m beyond the end of an 8 m Forward shape clamps to 8. For round shapes
                // that point can lie outside the ellipse, and PointRefusal then skips it.
                float alongAt = Mathf.Clamp(forwardAt * forward.x + across * forward.z, job.Start, job.Start + job.Length);
                float sideAt = Mathf.Clamp(forwardAt * right.x + across * right.z, -half, half);
                string failed = PointRefusal(job, job.Origin + forward * alongAt + right * sideAt);
                if (failed != null)
                {
                    return failed;
                }
            }
            return null;
        }

        // Only points inside the footprint are checked.
        private static string PointRefusal(Job job, Vector3 point)
        {
            float distance;
            if (!job.Covers(point, out distance))
            {
                return null;
            }
            foreach (Location near in NearNoBuild)
            {
                if (near != null && near.IsInside(point, 0f, true))
                {
                    return "tabs_refused_nobuild";
                }
            }
            bool allows = false;
            bool denies = false;
            for (int a = 0; a < NearWards.Count; a++)
            {
                PrivateArea area = NearWards[a];
                // Wards are tested by ground distance against their radius, ignoring height.
                if (area == null || Utils.DistanceXZ(area.transform.position, point) >= area.m_radius)
                {
                    continue;
                }
                if (NearWardAllows[a])
                {
                    allows = true;
                }
                else
                {
                    denies = true;
                }
            }
            // Where wards overlap, one that admits the player is enough.
            return denies && !allows ? "tabs_refused_ward" : null;
        }

        /// <summary>
        /// Admits the ward's creator as stored in its ZDO, the creator of its Piece, or any player
        /// in the permitted list. That list is read as "pu_id" plus the index, up to the stored
        /// count.
        /// </summary>
        internal static bool WardPermits(PrivateArea ward, ZDO zdo, long playerId)
        {
            if (zdo.GetLong(ZDOVars.s_creator) == playerId)
            {
                return true;
            }
            Piece piece = ward.GetComponent<Piece>();
            if (piece != null && piece.GetCreator() == playerId)
            {
                return true;
            }
            int count = zdo.GetInt(ZDOVars.s_permitted);
            for (int a = 0; a < count; a++)
            {
                if (zdo.GetLong("pu_id" + a) == playerId)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Edits the compiler's private arrays directly. Heights first: every vertex that Affects
        /// selects gets its level delta moved toward the target. Then paint, over every vertex the
        /// footprint covers. It returns how many entries changed, heights and paint together, and 0
        /// when any array or accessor is missing.
        /// </summary>
        private static int Apply(TerrainComp comp, Heightmap map, Job job)
        {
            bool[] modifiedHeight = ModifiedHeight != null ? ModifiedHeight(comp) : null;
            float[] levelDelta = LevelDelta != null ? LevelDelta(comp) : null;
            float[] smoothDelta = SmoothDelta != null ? SmoothDelta(comp) : null;
            bool[] modifiedPaint = ModifiedPaint != null ? ModifiedPaint(comp) : null;
            Color[] paintMask = PaintMask != null ? PaintMask(comp) : null;
            if (modifiedHeight == null || levelDelta == null || smoothDelta == null || modifiedPaint == null || paintMask == null || CompWidth == null)
            {
                return 0;
            }

            int width = CompWidth(comp);
            // The arrays hold (width + 1) × (width + 1) vertices in row-major order, with index =
            // row × columns + col.
            int columns = width + 1;
            float scale = map.m_scale;
            Vector3 center = map.transform.position;
            int half = width / 2;

            int changed = 0;
            // The total change at any point stays within the deepest cut allowed
            // here.
            float maxDepth = Mathf.Min(MaxDepth, Coastline.Limit());
            for (int row = 0; row < columns; row++)
            {
                for (int col = 0; col < columns; col++)
                {
                    int index = row * columns + col;
                    // Guards against arrays shorter than the grid that CompWidth implies.
                    if (index >= modifiedHeight.Length)
                    {
                        continue;
                    }
                    Vector3 point = new Vector3(center.x + (col - half) * scale, 0f, center.z + (row - half) * scale);
                    float ground = map.GetHeight(col, row) + center.y;

                    float target;
                    if (!job.Affects(point, ground, out target))
                    {
                        continue;
                    }

                    // The compilers hold how far the ground already was changed by
                    // smoothing. The height that is wanted is what is drawn now
                    // plus the new cut, so the smoothing does not move and a second
                    // dig adds to the first.
                    float delta = (target - ground) + smoothDelta[index];
                    smoothDelta[index] = 0f;
                    // For example, ground drawn at 10, a target of 8 and a smoothing delta of 0.5
                    // give a delta of -1.5. A level delta of 0 becomes -1.5, unless the cap cuts
                    // it.
                    levelDelta[index] = Mathf.Clamp(levelDelta[index] + delta, -maxDepth, maxDepth);
                    modifiedHeight[index] = true;
                    changed++;
                }
            }

            // Grass clears any paint inside the footprint; dirt and paving are
            // painted over it, keeping the mask's own alpha.
            if (job.Surface == Paint.NoChange)
            {
                return changed;
            }
            int half2 = (width + 1) / 2;
            for (int row = 0; row < columns; row++)
            {
                for (int col = 0; col < columns; col++)
                {
                    int index = row * columns + col;
                    if (index >= modifiedPaint.Length || index >= paintMask.Length)
                    {
                        continue;
                    }
                    Vector3 point = new Vector3(center.x + (col - half2) * scale, 0f, center.z + (row - half2) * scale);
                    float t;
                    // Paint follows the footprint, not Affects, so the whole shape is painted even
                    // where the height did not change.
                    if (!job.Covers(point, out t))
                    {
                        continue;
                    }
                    switch (job.Surface)
                    {
                        case Paint.Grass:
                            // Only entries already marked as painted count as changes when
                            // clearing for grass.
                            if (modifiedPaint[index])
                            {
                                modifiedPaint[index] = false;
                                changed++;
                            }
                            break;
                        default:
                            // Takes the alpha from the earlier modified mask when there is one,
                            // and otherwise from the heightmap's current paint.
                            Color keep = modifiedPaint[index] ? paintMask[index] : map.GetPaintMask(col, row);
                            Color mark = job.Surface == Paint.Paved ? Heightmap.m_paintMaskPaved : Heightmap.m_paintMaskDirt;
                            mark.a = keep.a;
                            paintMask[index] = mark;
                            modifiedPaint[index] = true;
                            changed++;
                            break;
                    }
                }
            }
            return changed;
        }

        #region Preview lines

        /// <summary>
        /// The root survives scene loads. Lines is a pool of renderers reused across redraws, _used
        /// counts how many the current draw has filled, and Points is the buffer for the line being
        /// built.
        /// </summary>
        private static GameObject _root;
        private static Material _material;
        private static int _used;
        private static readonly List<LineRenderer> Lines = new List<LineRenderer>();
        private static readonly List<Vector3> Points = new List<Vector3>();
        private static readonly Color Blue = new Color(0.35f, 0.65f, 1f, 0.9f);

        /// <summary>
        /// Draws the outer outline, then inner lines for the shape: ring and room edges, bank ends,
        /// trench walls, and the rise arrow and stair rungs. Any pooled lines left over are
        /// disabled. If Ready fails, nothing is drawn and the root is not activated.
        /// </summary>
        private static void Preview(Job job)
        {
            if (!Ready())
            {
                return;
            }
            _used = 0;
            _root.SetActive(true);

            float half = job.Wide / 2f;
            float start = job.Start;
            float end = start + job.Length;

            if (job.Round)
            {
                Ellipse(job, start, end, half, 1f);
                // Matches rim in Job.Locate, so the inner ellipse at 1 - Ring / reach sits where
                // the ring's inner edge begins.
                float reach = Mathf.Min(job.Length / 2f, half);
                if (job.Mode == Shape.Ring)
                {
                    if (reach > 0.01f && job.Ring < reach)
                    {
                        Ellipse(job, start, end, half, 1f - job.Ring / reach);
                    }
                }
                else if (job.Mode == Shape.RoundRoom)
                {
                    // RoundRoom lowers through Bank with edge = (1 - radius) × rim, so its bank
                    // ends at radius 1 - Slope / rim. That is where this ellipse is drawn.
                    if (job.Slope > 0.01f && reach > 0.01f && job.Slope < reach)
                    {
                        Ellipse(job, start, end, half, 1f - job.Slope / reach);
                    }
                }
                else if (job.Height > 0.01f)
                {
                    // An inner ring at half the size.
                    Ellipse(job, start, end, half, 0.5f);
                }
            }
            else
            {
                Box(job, start, end, -half, half);
                // Where the banks end, drawn as an inner box.
                float taper = job.Slope > 0.01f ? job.Slope : job.Mode == Shape.Hill ? Mathf.Max(1f, Mathf.Min(job.Length, job.Wide) * 0.25f) : 0f;
                if (taper > 0.01f && job.Mode != Shape.Trench && taper * 2f < job.Length && taper * 2f < job.Wide)
                {
                    Box(job, start + taper, end - taper, -half + taper, half - taper);
                }
            }

            if (job.Mode == Shape.Trench)
            {
                float ring = job.Ring;
                // The trench's inner wall is drawn only while two wall widths fit both ways, just
                // as Locate keeps the core open only then.
                if (ring * 2f < job.Length && ring * 2f < job.Wide)
                {
                    Box(job, start + ring, end - ring, -half + ring, half - ring);
                }
            }

            if (job.Mode == Shape.Ramp || job.Mode == Shape.Stairs || job.Mode == Shape.SmoothRamp)
            {
                // The centre line runs from the start of the rise to its far end.
                float low = job.Near;
                float high = low + job.Toward * job.Length;
                Segment(job, low, 0f, high, 0f);
                // An arrow head points to the higher end.
                float head = Mathf.Min(1.5f, job.Length * 0.25f);
                float inner = job.Height >= 0f ? high - job.Toward * head : low + job.Toward * head;
                float lower = job.Height >= 0f ? high : low;
                float edge = Mathf.Min(1f, half);
                Segment(job, inner, -edge, lower, 0f);
                Segment(job, inner, edge, lower, 0f);
                if (job.Mode == Shape.Stairs)
                {
                    int steps = Mathf.Max(1, job.Steps);
                    // Draws steps - 1 rungs between the levels. For example, 4 steps over 8 m put
                    // rungs at 2, 4 and 6 m.
                    for (int a = 1; a < steps; a++)
                    {
                        float rung = low + job.Toward * job.Length * a / steps;
                        Segment(job, rung, -half, rung, half);
                    }
                }
            }

            // Hide the lines that were left over from a bigger shape.
            for (int a = _used; a < Lines.Count; a++)
            {
                if (Lines[a].enabled)
                {
                    Lines[a].enabled = false;
                }
            }
        }

        /// <summary>
        /// Creates the root once and empties the pool whenever the root has to be made again. If
        /// the sprite shader cannot be found, _material stays null and nothing is ever drawn.
        /// </summary>
        private static bool Ready()
        {
            if (_root == null)
            {
                _root = new GameObject("CysaRa_Excavation");
                UnityEngine.Object.DontDestroyOnLoad(_root);
                Lines.Clear();
                Shader shader = Shader.Find("Sprites/Default");
                if (shader != null)
                {
                    _material = new Material(shader);
                }
            }
            return _material != null;
        }

        /// <summary>
        /// The four edges are walked into one line. Walk skips each edge's first point once Points
        /// holds anything, so corners are not doubled.
        /// </summary>
        private static void Box(Job job, float a0, float a1, float b0, float b1)
        {
            Points.Clear();
            Walk(job, a0, b0, a1, b0);
            Walk(job, a1, b0, a1, b1);
            Walk(job, a1, b1, a0, b1);
            Walk(job, a0, b1, a0, b0);
            Emit();
        }

        /// <summary>
        /// Uses 65 points, with the last landing on the first, so the loop closes. scale shrinks
        /// both axes alike, so 0.5 gives an ellipse half the size around the same centre.
        /// </summary>
        private static void Ellipse(Job job, float start, float end, float half, float scale)
        {
            Points.Clear();
            float cy = (start + end) / 2f;
            float along = (end - start) / 2f * scale;
            float side = half * scale;
            const int Count = 64;
            Vector3 forward = job.Forward;
            Vector3 right = job.Right;
            for (int a = 0; a <= Count; a++)
            {
                float angle = (float)a / Count * Mathf.PI * 2f;
                Vector3 point = job.Origin + forward * (cy + Mathf.Cos(angle) * along) + right * (Mathf.Sin(angle) * side);
                point.y = Ground(point) + 0.08f;
                Points.Add(point);
            }
            Emit();
        }

        private static void Segment(Job job, float a0, float b0, float a1, float b1)
        {
            Points.Clear();
            Walk(job, a0, b0, a1, b1);
            Emit();
        }

        // Walked a little every half metre, because the ground it is laid on is
        // higher and lower in places.
        private static void Walk(Job job, float a0, float b0, float a1, float b1)
        {
            float length = Mathf.Sqrt((a1 - a0) * (a1 - a0) + (b1 - b0) * (b1 - b0));
            int pieces = Mathf.Clamp(Mathf.CeilToInt(length / 0.5f), 1, 160);
            Vector3 forward = job.Forward;
            Vector3 right = job.Right;
            for (int a = Points.Count > 0 ? 1 : 0; a <= pieces; a++)
            {
                float t = (float)a / pieces;
                Vector3 point = job.Origin + forward * Mathf.Lerp(a0, a1, t) + right * Mathf.Lerp(b0, b1, t);
                point.y = Ground(point) + 0.08f;
                Points.Add(point);
            }
        }

        /// <summary>
        /// Grows the pool only when every existing renderer is already in use for this draw.
        /// </summary>
        private static void Emit()
        {
            if (_used >= Lines.Count)
            {
                GameObject obj = new GameObject("line");
                obj.transform.SetParent(_root.transform, false);
                LineRenderer line = obj.AddComponent<LineRenderer>();
                line.material = _material;
                line.startWidth = 0.06f;
                line.endWidth = 0.06f;
                line.useWorldSpace = true;
                line.startColor = Blue;
                line.endColor = Blue;
                Lines.Add(line);
            }
            LineRenderer used = Lines[_used++];
            used.enabled = true;
            used.positionCount = Points.Count;
            for (int a = 0; a < Points.Count; a++)
            {
                used.SetPosition(a, Points[a]);
            }
        }

        /// <summary>
        /// Compares exact floats, so any change in the origin, even from walking a few millimetres,
        /// counts as a new job.
        /// </summary>
        private static bool SameJob(Job a, Job b)
        {
            return a.Mode == b.Mode && a.Origin == b.Origin && a.Yaw == b.Yaw && a.Length == b.Length && a.Width == b.Width && a.Height == b.Height && a.Steps == b.Steps && a.Thickness == b.Thickness && a.Slope == b.Slope && a.Direction == b.Direction && a.Surface == b.Surface && a.Reference == b.Reference;
        }

        /// <summary>
        /// Clearing _shown and _drawn makes the next open refresh the panel text and redraw the
        /// outline.
        /// </summary>
        private static void Hide()
        {
            _shown = false;
            _drawn = null;
            if (_root != null && _root.activeSelf)
            {
                _root.SetActive(false);
            }
        }

        #endregion

        #region Model

        // A shape as it is sent to the owners of the terrain.
        internal sealed class Job
        {
            /// <summary>
            /// A 1 cm tolerance, used both for the footprint bounds and for deciding whether a
            /// height change is worth making.
            /// </summary>
            private const float Edge = 0.01f;

            /// <summary>
            /// Fields in the order Write sends them, except that Slope goes last.
            /// </summary>
            public Shape Mode;
            public Vector3 Origin;
            public float Yaw;
            public float Length;
            public float Width;
            public float Height;
            public int Steps;
            public float Thickness;
            public float Slope;
            public Place Direction;
            public Paint Surface;
            public float Reference;

            /// <summary>
            /// A Yaw of 0 gives forward +z and right +x. A Yaw of 90 gives forward +x and right -z.
            /// </summary>
            public Vector3 Forward { get { return Quaternion.Euler(0f, Yaw, 0f) * Vector3.forward; } }
            public Vector3 Right { get { return Quaternion.Euler(0f, Yaw, 0f) * Vector3.right; } }

            // The width across the shape.
            public float Wide { get { return Width; } }

            // Where the footprint starts along the forward line.
            public float Start { get { return Direction == Place.Centre ? -Length / 2f : Direction == Place.Backward ? -Length : 0f; } }
            // The end the rise starts from.
            public float Near { get { return Direction == Place.Backward ? 0f : Start; } }
            // Which way the shape runs, for the shapes a slope is laid along.
            public float Toward { get { return Direction == Place.Backward ? -1f : 1f; } }
            // A ring or trench wall is never thinner than half a metre.
            public float Ring { get { return Mathf.Max(0.5f, Thickness); } }

            /// <summary>
            /// The middle of the footprint. For a Forward 8 m shape it is 4 m ahead of the origin.
            /// </summary>
            public Vector3 Centre { get { return Origin + Forward * (Start + Length / 2f); } }

            /// <summary>
            /// Half the diagonal plus a 1 m margin. For example, 8 × 6 gives 0.5 × 10 + 1 = 6.
            /// </summary>
            public float Radius { get { return 0.5f * Mathf.Sqrt(Length * Length + Wide * Wide) + 1f; } }

            /// <summary>
            /// Flatten counts as raising here, although its target can also lie below the ground.
            /// </summary>
            public bool Raising
            {
                get
                {
                    return Mode == Shape.Mound || Mode == Shape.Flatten || Mode == Shape.Hill || Mode == Shape.Dome || Mode == Shape.Terraces || ((Mode == Shape.Ramp || Mode == Shape.Stairs || Mode == Shape.SmoothRamp) && Height > 0f);
                }
            }

            public bool Round
            {
                get { return Mode == Shape.Bowl || Mode == Shape.Dome || Mode == Shape.RoundRoom || Mode == Shape.Ring; }
            }

            // How far along the shape a point is and how near the edge it lies,
            // shared by every shape's own notion of where the ground belongs.
            private bool Locate(Vector3 point, out float t, out float edge, out float radius)
            {
                Vector3 forward = Forward;
                Vector3 right = Right;
                float dx = point.x - Origin.x;
                float dz = point.z - Origin.z;
                float forwardAt = dx * forward.x + dz * forward.z;
                float sideAt = dx * right.x + dz * right.z;
                float along = forwardAt - Start;
                float half = Wide / 2f;

                t = 0f;
                edge = 0f;
                radius = 0f;

                if (Round)
                {
                    float rise = Length / 2f;
                    float rim = Mathf.Min(rise, half);
                    if (rim < Edge)
                    {
                        return false;
                    }
                    // For example, with Length 8 and Width 4: rise = 4 and rim = 2, and a point at
                    // along 4, side 1 gives radius 0.5 and edge 1.
                    float a = (along - rise) / rise;
                    float b = sideAt / half;
                    radius = Mathf.Sqrt(a * a + b * b);
                    edge = Mathf.Max(0f, (1f - radius) * rim);
                    t = Length > 0f ? Mathf.Clamp01((forwardAt - Near) * Toward / Length) : 0f;

                    // The tolerance is divided by rim so that it stays about 1 cm whatever the
                    // size.
                    bool inside = radius <= 1f + Edge / rim;
                    if (Mode == Shape.Ring)
                    {
                        inside = inside && radius >= 1f - (Ring + Edge) / rim;
                    }
                    return inside;
                }

                if (along < -Edge || along > Length + Edge || Mathf.Abs(sideAt) > half + Edge)
                {
                    return false;
                }
                // With Backward, Near is 0 and Toward is -1. For example, forwardAt = -2 on an 8 m
                // shape gives t = 0.25.
                t = Length > 0f ? Mathf.Clamp01((forwardAt - Near) * Toward / Length) : 0f;
                edge = Mathf.Max(0f, Mathf.Min(Mathf.Min(along, Length - along), half - Mathf.Abs(sideAt)));

                if (Mode != Shape.Trench)
                {
                    return true;
                }
                float thickness = Ring;
                // A trench keeps only the band of wall along each side and end, so points in its
                // core report false.
                return along <= thickness + Edge || along >= Length - thickness - Edge || Mathf.Abs(sideAt) >= half - thickness - Edge;
            }

            // True when a point is inside the footprint, without deciding
            // anything about the ground under it yet.
            public bool Covers(Vector3 point, out float t)
            {
                float edge;
                float radius;
                return Locate(point, out t, out edge, out radius);
            }

            // How far up its bank a point lies, from nothing at the edge to the
            // whole once the slope is passed.
            private float Bank(float edge, float fallback)
            {
                float over = Slope > Edge ? Slope : fallback;
                return over > Edge ? Mathf.Clamp01(edge / over) : 1f;
            }

            // Works out the height a point should end up at, and reports whether
            // anything is to be done to it at all. Heights are measured from the
            // ground the player stood on.
            public bool Affects(Vector3 point, float ground, out float target)
            {
                target = ground;

                float t;
                float edge;
                float radius;
                if (!Locate(point, out t, out edge, out radius))
                {
                    return false;
                }

                switch (Mode)
                {
                    case Shape.Mound:
                        target = Reference + Height * Bank(edge, 0f);
                        return target > ground + Edge;
                    case Shape.Flatten:
                        target = Mathf.Lerp(ground, Reference, Bank(edge, 0f));
                        return Mathf.Abs(target - ground) > Edge;
                    case Shape.Ramp:
                        // For example, Reference 10, Height 3, t = 0.5 and a full bank give 11.5.
                        // At a bank of 0.5 the result would lie halfway between that and the
                        // ground.
                        target = Mathf.Lerp(ground, Reference + Height * t, Bank(edge, 0f));
                        return Mathf.Abs(target - ground) > Edge;
                    case Shape.Stairs:
                        target = Mathf.Lerp(ground, Reference + Height * Step(t), Bank(edge, 0f));
                        return Mathf.Abs(target - ground) > Edge;
                    // The slope eases in and out, flat at both ends.
                    case Shape.SmoothRamp:
                        // For example, t = 0.25 gives 0.0625 × 2.5 = 0.156 of the Height, against
                        // 0.25 on a straight ramp.
                        target = Mathf.Lerp(ground, Reference + Height * t * t * (3f - 2f * t), Bank(edge, 0f));
                        return Mathf.Abs(target - ground) > Edge;
                    case Shape.Hill:
                        target = Reference + Height * Bank(edge, Mathf.Max(1f, Mathf.Min(Length, Wide) * 0.25f));
                        return target > ground + Edge;
                    case Shape.Terraces:
                        // The bank is spread over half the smaller side and then cut into Steps
                        // levels, so the terraces climb inward from the edge.
                        target = Reference + Height * Step(Bank(edge, Mathf.Min(Length, Wide) * 0.5f));
                        return target > ground + Edge;
                    case Shape.Bowl:
                        // For example, radius 0.5 gives 0.75 of the depth, and the rim gives none.
                        target = Reference - Height * Mathf.Clamp01(1f - radius * radius);
                        return target < ground - Edge;
                    case Shape.Dome:
                        // For example, radius 0.6 gives sqrt(0.64) = 0.8 of the Height.
                        target = Reference + Height * Mathf.Sqrt(Mathf.Clamp01(1f - radius * radius));
                        return target > ground + Edge;
                    default:
                        // Pit, Line, Trench, RoundRoom and Ring all lower the ground by Height,
                        // scaled by the bank.
                        target = Reference - Height * Bank(edge, 0f);
                        return target < ground - Edge;
                }
            }

            // The share of the height reached at t, in a set number of even
            // levels.
            public float Step(float t)
            {
                // For example, with 4 steps, t = 0.3 gives floor(1.2) = 1, so 1/3. t = 1 gives
                // min(4, 3) = 3, so 1. The first level stays at the Reference.
                int levels = Mathf.Max(1, Steps);
                if (levels == 1)
                {
                    return 1f;
                }
                return (float)Mathf.Min(Mathf.FloorToInt(t * levels), levels - 1) / (levels - 1);
            }

            // Every number the shape needs has to be a real bounded number, because
            // it arrives from other computers as well as from the panel.
            public bool Sane(float max)
            {
                // The lower bounds of 0.5 and the caps of 64 are looser than the panel's own
                // limits. Verdict still checks size and depth separately so that it can report
                // them with their limits.
                return Enum.IsDefined(typeof(Shape), Mode) && Enum.IsDefined(typeof(Place), Direction) && Enum.IsDefined(typeof(Paint), Surface) && Length >= 0.5f && Wide >= 0.5f && Length <= max + Edge && Wide <= max + Edge && Mathf.Abs(Height) <= Excavation.MaxDepth + Edge && Steps >= 1 && Steps <= 64 && Slope >= 0f && Slope <= 64f && !float.IsNaN(Reference) && !float.IsNaN(Yaw) && !float.IsInfinity(Yaw);
            }

            public void Write(ZPackage pkg)
            {
                // The version number comes first, and Read must take the fields in this same
                // order. Slope is written last, so it is the only field a version 1 package lacks.
                pkg.Write(2);
                pkg.Write((int)Mode);
                pkg.Write(Origin);
                pkg.Write(Yaw);
                pkg.Write(Length);
                pkg.Write(Width);
                pkg.Write(Height);
                pkg.Write(Steps);
                pkg.Write(Thickness);
                pkg.Write((int)Direction);
                pkg.Write((int)Surface);
                pkg.Write(Reference);
                pkg.Write(Slope);
            }

            public static Job Read(ZPackage pkg)
            {
                // Any version other than 1 or 2 gives null. A version 1 package leaves Slope at 0.
                // The casts to enums are not checked here; Sane rejects undefined values later.
                int version = pkg.ReadInt();
                if (version != 1 && version != 2)
                {
                    return null;
                }
                Job job = new Job
                {
                    Mode = (Shape)pkg.ReadInt(),
                    Origin = pkg.ReadVector3(),
                    Yaw = pkg.ReadSingle(),
                    Length = pkg.ReadSingle(),
                    Width = pkg.ReadSingle(),
                    Height = pkg.ReadSingle(),
                    Steps = pkg.ReadInt(),
                    Thickness = pkg.ReadSingle(),
                    Direction = (Place)pkg.ReadInt(),
                    Surface = (Paint)pkg.ReadInt(),
                    Reference = pkg.ReadSingle()
                };
                if (version >= 2)
                {
                    job.Slope = pkg.ReadSingle();
                }
                return job;
            }
        }

        /// <summary>
        /// Area is in square metres. Dug and Raised are in cubic metres, both positive. Free only
        /// chooses which line Summary appends.
        /// </summary>
        internal sealed class Measure
        {
            public float Area;
            public float Dug;
            public float Raised;
            public int Swings;
            public bool Free;
        }

        #endregion
    }
}
