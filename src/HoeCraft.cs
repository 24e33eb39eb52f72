/*
 * Holds one shared levelling target for the hoe: either a fixed height (the lock) or a line
 * between two picked points (the slope). Key presses set it through Tick, and TargetAt reads it
 * back. Tick acts only while the feature is on and the player is in place mode with HoeSize.Tool
 * at 0 and a hoe op selected, with no UI, piece menu or typing in the way. PressLock and
 * PressSlope then move the state, and each change bumps Revision so the grid redraws at once.
 * Steer moves a terrain op's centre to the target height. BeginSlope and EndSlope bracket a
 * terrain modification so BeforeOperation can write per-vertex heights along the slope through
 * Level, then pass on a copy of the settings with their own levelling and smoothing switched off.
 */
using System;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Lock the hoe to a height, or cut a slope between two points. They are one feature: both move
    // the height the level tool levels to.
    internal static class HoeCraft
    {
        internal static PlayerOption<bool> Enabled;
        internal static ConfigEntry<KeyboardShortcut> LockKey;
        internal static ConfigEntry<KeyboardShortcut> SlopeKey;
        internal const string AsideKey = "3 - Building/Hoe height lock and slope";

        /// <summary>
        /// Bounds that SlopeFits enforces, in metres: a horizontal run from 2 to 256 inclusive, and
        /// a height difference of at most 64 either way.
        /// </summary>
        internal const float ShortestSlope = 2f;
        internal const float LongestSlope = 256f;
        internal const float SteepestRise = 64f;

        /// <summary>
        /// Locked and SlopeStage 2 are kept apart by SetLock, PressSlope and SetSlope, each of
        /// which clears the other mode.
        /// </summary>
        internal static bool Locked;
        internal static float LockHeight;
        /// <summary>
        /// 0 means no slope, 1 means a start point is recorded and the next press picks the end,
        /// and 2 means a full slope is in force.
        /// </summary>
        internal static int SlopeStage;
        internal static Vector3 SlopeStart;
        internal static Vector3 SlopeEnd;
        // The guide's mesh rebuilds when this changes.
        internal static int Revision;

        /// <summary>
        /// Reflection handles onto private game fields; every use checks them for null before
        /// calling.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, GameObject> Ghost = SafeAccess.FieldRef<Player, GameObject>("m_placementGhost");

        private static readonly AccessTools.FieldRef<TerrainComp, Heightmap> Map = SafeAccess.FieldRef<TerrainComp, Heightmap>("m_hmap");
        private static readonly AccessTools.FieldRef<TerrainComp, int> Width = SafeAccess.FieldRef<TerrainComp, int>("m_width");
        private static readonly AccessTools.FieldRef<TerrainComp, bool[]> ModifiedHeight = SafeAccess.FieldRef<TerrainComp, bool[]>("m_modifiedHeight");
        private static readonly AccessTools.FieldRef<TerrainComp, float[]> LevelDelta = SafeAccess.FieldRef<TerrainComp, float[]>("m_levelDelta");
        private static readonly AccessTools.FieldRef<TerrainComp, float[]> SmoothDelta = SafeAccess.FieldRef<TerrainComp, float[]>("m_smoothDelta");

        /// <summary>
        /// MemberwiseClone bound as a delegate, used by BeforeOperation to make a shallow copy of
        /// an op's settings.
        /// </summary>
        private static readonly Func<object, object> Copy = SafeAccess.Call<Func<object, object>>(typeof(object), "MemberwiseClone");

        internal static bool On()
        {
            // The feature also counts as off whenever the scroll-to-size entry is set aside.
            return Enabled != null && Enabled.Value && !StepAside.IsAside(AsideKey) && !StepAside.IsAside("3 - Building/Scroll to size the hoe and cultivator");
        }

        internal static bool Levels(TerrainOp.Settings settings)
        {
            if (settings == null) return false;
            if (settings.m_level) return true;
            // Levelling ops count, and so do smoothing ops that don't raise and have a level
            // radius; a smooth power of exactly -777 is excluded even then.
            return settings.m_smooth && !settings.m_raise && settings.m_levelRadius > 0f && !(settings.m_smoothPower == -777f);
        }

        internal static bool Sloped(TerrainOp.Settings settings)
        {
            return Levels(settings) && SlopeStage == 2 && On();
        }

        internal static bool LockedLevel(TerrainOp.Settings settings)
        {
            // With both checks, an active slope wins over a lock.
            return Levels(settings) && Locked && SlopeStage != 2 && On();
        }

        /// <summary>
        /// True only once a target is actually set; a slope with just its start picked does not
        /// count.
        /// </summary>
        internal static bool Guiding => On() && (Locked || SlopeStage == 2);

        internal static void Tick()
        {
            if (!On())
            {
                // Turning the feature off drops any lock or slope, so nothing stale is in force
                // when it comes back on.
                if (Locked || SlopeStage != 0) Clear();
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || !player.InPlaceMode() || Ui.Busy()) return;
            if (Hud.IsPieceSelectionVisible()) return;
            if (KeyActions.Typing() || CraftSearch.Typing) return;

            // A shortcut whose main key is None counts as unbound.
            bool lockDown = LockKey != null && LockKey.Value.MainKey != KeyCode.None && Shortcuts.Down(LockKey.Value);
            bool slopeDown = SlopeKey != null && SlopeKey.Value.MainKey != KeyCode.None && Shortcuts.Down(SlopeKey.Value);
            if (!lockDown && !slopeDown) return;
            if (HoeSize.Tool(player) != 0 || !GroundTools.HoeOpSelected(player)) return;

            // If both keys go down in the same frame, only the lock is handled.
            if (lockDown) PressLock(player);
            else PressSlope(player);
        }

        internal static void Clear()
        {
            Locked = false;
            SlopeStage = 0;
            Revision++;
        }

        // Where the key applies: at the feet while crouching, otherwise at the placement ghost.
        private static Vector3 Aim(Player player)
        {
            // Crouching aims at the feet even when a ghost is showing.
            if (player.IsCrouching()) return player.transform.position;

            GameObject ghost = Ghost != null ? Ghost.Invoke(player) : null;
            if (ghost != null && ghost.activeSelf) return ghost.transform.position;
            return player.transform.position;
        }

        internal static void PressLock(Player player)
        {
            // A second press releases the lock rather than moving it.
            if (Locked)
            {
                Locked = false;
                Revision++;
                player.Message(MessageHud.MessageType.Center, Loc.T("hoe1125_lock_off"));
                return;
            }

            // Only the aim's height is kept, so the lock is the same height everywhere.
            SetLock(Aim(player).y);
            player.Message(MessageHud.MessageType.Center, Loc.T("hoe1125_lock_set", Metres(LockHeight), Guide.KeyText(LockKey)));
        }

        internal static void SetLock(float height)
        {
            Locked = true;
            LockHeight = height;
            // Setting a lock cancels any slope, including one with only its start picked.
            SlopeStage = 0;
            Revision++;
        }

        internal static void PressSlope(Player player)
        {
            Vector3 at = Aim(player);

            if (SlopeStage == 0)
            {
                SlopeStart = at;
                SlopeStage = 1;
                // Picking a start already drops the lock, before the slope is complete.
                Locked = false;
                Revision++;
                player.Message(MessageHud.MessageType.Center, Loc.T("hoe1125_slope_start", Metres(at.y), Guide.KeyText(SlopeKey)));
                return;
            }

            if (SlopeStage == 1)
            {
                // A rejected end leaves the stage at 1 with the same start, so the next press
                // tries a new end against it.
                if (!SlopeFits(SlopeStart, at))
                {
                    player.Message(MessageHud.MessageType.Center, Loc.T("hoe1125_slope_short", Metres(ShortestSlope), Metres(LongestSlope)));
                    return;
                }
                SetSlope(SlopeStart, at);
                player.Message(MessageHud.MessageType.Center, Loc.T("hoe1125_slope_set", Metres(SlopeStart.y), Metres(SlopeEnd.y), Metres(Flat(SlopeEnd - SlopeStart).magnitude), Guide.KeyText(SlopeKey)));
                return;
            }

            // A press while a slope is in force clears it back to stage 0.
            SlopeStage = 0;
            Revision++;
            player.Message(MessageHud.MessageType.Center, Loc.T("hoe1125_slope_off"));
        }

        internal static void SetSlope(Vector3 start, Vector3 end)
        {
            SlopeStart = start;
            SlopeEnd = end;
            SlopeStage = 2;
            Locked = false;
            Revision++;
        }

        private static string Metres(float value)
        {
            // Up to two decimals, with a dot whatever the locale: 2 prints as "2" and 3.5 as
            // "3.5".
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        private static Vector2 Flat(Vector3 v)
        {
            return new Vector2(v.x, v.z);
        }

        // A slope needs a run within the bounds and a rise no steeper than the limit.
        internal static bool SlopeFits(Vector3 from, Vector3 to)
        {
            if (!Finite(from) || !Finite(to)) return false;

            // The run is horizontal only: from (0, 10, 0) to (3, 20, 4) gives a run of 5 and a
            // rise of 10, which fits.
            float run = Flat(to - from).magnitude;
            return run >= ShortestSlope && run <= LongestSlope && Mathf.Abs(to.y - from.y) <= SteepestRise;
        }

        // NaN and the infinities are refused outright.
        private static bool Finite(Vector3 v)
        {
            return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z)
                && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
        }

        /// <summary>
        /// Projects the point's horizontal offset onto the run and interpolates the two heights;
        /// at.y is ignored. With from (0, 10, 0), to (10, 20, 0) and at (4, y, 3), t is 40 / 100 =
        /// 0.4, giving 14. At (15, y, 0), t clamps to 1, giving 20.
        /// </summary>
        internal static float SlopeHeight(Vector3 from, Vector3 to, Vector3 at)
        {
            Vector2 run = Flat(to - from);
            float length = run.sqrMagnitude;
            // Ends less than 0.01 apart horizontally would divide by almost zero, so the start
            // height is used.
            if (length < 0.0001f) return from.y;

            // Clamped to the ends of the line, so the plane holds flat past them.
            float t = Mathf.Clamp01(Vector2.Dot(Flat(at - from), run) / length);
            return Mathf.Lerp(from.y, to.y, t);
        }

        // The height the offset is read against at a point, if either is in play there.
        internal static float TargetAt(Vector3 at)
        {
            // NaN means no target, and callers test for it with float.IsNaN.
            if (!On()) return float.NaN;
            // The slope is checked before the lock.
            if (SlopeStage == 2) return SlopeHeight(SlopeStart, SlopeEnd, at);
            if (Locked) return LockHeight;
            return float.NaN;
        }

        // Moves the position the whole brush is centred on before the tool applies it.
        internal static bool Steer(TerrainOp op)
        {
            // Only the brush centre is sampled, so under a slope the op gets a single height; the
            // per-vertex work along the line is done by Level.
            if (op == null || !Levels(op.m_settings)) return false;
            float height = TargetAt(op.transform.position);
            if (float.IsNaN(height)) return false;

            Vector3 pos = op.transform.position;
            // The level offset is taken off so that adding it back lands on the target: a target
            // of 14 with an offset of 0.5 puts the op at 13.5.
            pos.y = height - op.m_settings.m_levelOffset;
            op.transform.position = pos;
            return true;
        }

        /// <summary>
        /// Set by BeginSlope and cleared by EndSlope; BeforeOperation does nothing outside that
        /// span, so the two calls must be paired around the modification.
        /// </summary>
        private static bool _active;
        private static Vector3 _from;
        private static Vector3 _to;

        internal static void BeginSlope(Vector3 from, Vector3 to)
        {
            _active = true;
            _from = from;
            _to = to;
        }

        internal static void EndSlope()
        {
            _active = false;
        }

        internal static void BeforeOperation(TerrainComp comp, Vector3 pos, ref TerrainOp.Settings modifier)
        {
            if (!_active || comp == null || !Levels(modifier) || Copy == null) return;
            // If Level cannot reach the terrain's fields, the modifier is passed on unchanged.
            if (!Level(comp, pos, modifier, _from, _to)) return;

            // The copy is shallow and keeps every other field, such as the radii and the raise
            // flag, while the caller's own settings object is left as it was.
            TerrainOp.Settings clone = Copy(modifier) as TerrainOp.Settings;
            if (clone == null) return;
            // With levelling and smoothing off in the copy, they are not applied again on top of
            // the deltas Level has just written.
            clone.m_level = false;
            clone.m_smooth = false;
            modifier = clone;
        }

        // Level the inner circle onto the line, and blend the rim around it toward the line.
        internal static bool Level(TerrainComp comp, Vector3 pos, TerrainOp.Settings settings, Vector3 from, Vector3 to)
        {
            Heightmap hmap = Map != null ? Map(comp) : null;
            bool[] set = ModifiedHeight != null ? ModifiedHeight(comp) : null;
            float[] level = LevelDelta != null ? LevelDelta(comp) : null;
            float[] smooth = SmoothDelta != null ? SmoothDelta(comp) : null;
            // Any missing field leaves the terrain untouched and returns false.
            if (hmap == null || set == null || level == null || smooth == null || Width == null) return false;

            int width = Width(comp);
            // A width of n cells has n + 1 vertices a side, and the arrays are indexed row by row
            // as z * verts + x.
            int verts = width + 1;
            // Radii are turned from metres into vertex steps by dividing by the cell size, which
            // is floored at 0.01 so the division stays finite.
            float scale = Mathf.Max(0.01f, hmap.m_scale);
            float radius = settings.m_levelRadius / scale;
            // The rim reaches out to the smooth radius only when the op smooths; otherwise outer
            // equals radius and there is no rim.
            float outer = settings.m_smooth ? Mathf.Max(radius, settings.m_smoothRadius / scale) : radius;
            // The scan covers the square of vertices out to the outer radius rounded up, and skips
            // vertices off the heightmap.
            int reach = Mathf.CeilToInt(outer);
            bool square = settings.m_square;
            // A smooth power of zero or less falls back to 3.
            float power = settings.m_smoothPower > 0f ? settings.m_smoothPower : 3f;
            // Level deltas are clamped between Coastline.Depth below and Coastline.Limit above.
            float clamp = Coastline.Limit();
            float depth = Coastline.Depth();
            Vector3 origin = comp.transform.position;

            hmap.WorldToVertex(pos, out int cx, out int cy);
            Vector2 centre = new Vector2(cx, cy);
            int half = width / 2;

            for (int z = cy - reach; z <= cy + reach; z++)
            {
                if (z < 0 || z >= verts) continue;
                for (int x = cx - reach; x <= cx + reach; x++)
                {
                    if (x < 0 || x >= verts) continue;

                    // A square brush measures by the larger axis distance and counts as inside out
                    // to the radius rounded up; a round one uses straight-line distance.
                    float dist = square ? Mathf.Max(Mathf.Abs(x - cx), Mathf.Abs(z - cy)) : Vector2.Distance(centre, new Vector2(x, z));
                    bool inside = square ? Mathf.Max(Mathf.Abs(x - cx), Mathf.Abs(z - cy)) <= Mathf.CeilToInt(radius) : dist <= radius;
                    if (!inside && dist > outer) continue;

                    // Vertex positions are centred on the component's position, half the width
                    // each way.
                    Vector3 world = new Vector3(origin.x + (x - half) * scale, 0f, origin.z + (z - half) * scale);
                    // The target is made relative to the component's own height, to compare with
                    // the heightmap's heights.
                    float target = SlopeHeight(from, to, world) - origin.y;
                    float current = hmap.GetHeight(x, z);
                    int index = z * verts + x;
                    // Indices past the end of the level array are skipped rather than written.
                    if (index >= level.Length) continue;

                    if (inside)
                    {
                        // The smooth delta is folded into the level delta and cleared, so clearing
                        // it does not move the vertex off its target.
                        float want = target - current + smooth[index];
                        smooth[index] = 0f;
                        level[index] = Mathf.Clamp(level[index] + want, depth, clamp);
                    }
                    else
                    {
                        // The rim weight falls from 1 at the inner edge to 0 at the outer one.
                        // With radius 2, outer 4, distance 3 and power 3, k is 0.5 and the weight
                        // 0.875, so the smooth delta moves 87.5% of the way toward the line,
                        // clamped to plus or minus 1.
                        float k = Mathf.Clamp01((dist - radius) / Mathf.Max(0.01f, outer - radius));
                        float weight = 1f - Mathf.Pow(k, power);
                        smooth[index] = Mathf.Clamp(smooth[index] + (Mathf.Lerp(current, target, weight) - current), -1f, 1f);
                    }
                    set[index] = true;
                }
            }
            return true;
        }
    }
}
