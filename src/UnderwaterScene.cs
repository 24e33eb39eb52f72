namespace CysaRa.Content
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using HarmonyLib;
    using UnityEngine;

    /// <summary>
    /// Admin command that builds an underwater scene from the prefab kit round the player, on the
    /// seabed, and clears it again.
    /// </summary>
    [HarmonyPatch]
    internal static class UnderwaterScene
    {
        /// <summary>The admin command's name.</summary>
        internal const string Name = "mp_underwater_scene";

        /// <summary>What an admin types after the name to set the scene aside again.</summary>
        internal const string ClearWord = "clear";

        /// <summary>The ZDO key a scene piece is marked with, so the clear word finds it afterwards.</summary>
        internal const string SceneKey = "mp_uw_scene";

        /// <summary>How much water there has to be above the ground, in meters, before the scene will build.</summary>
        internal const float MinDepth = 10f;

        /// <summary>How far a scene piece is searched for around the player when the clear word is used.</summary>
        internal const float ClearReach = 80f;

        /// <summary>The steepest a piece is tilted to follow the seabed, in degrees.</summary>
        internal const float MaxTilt = 18f;

        /// <summary>
        /// Where each piece stands, as ahead-then-right of the player in meters, its extra turn in degrees,
        /// how far it is lifted above the seabed, and whether it tilts to follow the seabed.
        /// </summary>
        internal static readonly Spot[] Layout =
        {
            // The merchant and its stall.
            new Spot(MerchantShort, 4.6f, 2.6f, 0f),
            new Spot("Stall", 6.3f, 4.6f, 25f),

            // A wreck, two arches, two halls and three walls.
            new Spot("Wreck", 6.5f, -6.5f, 160f, -0.3f),
            new Spot("Arch", 17f, -1.5f, 0f, -0.3f),
            new Spot("Arch", 16.5f, 8.5f, -15f, -0.3f),
            new Spot("Hall", 21.5f, -11.5f, 20f, -0.4f),
            new Spot("Hall", 27f, 6f, -10f, -0.4f),
            new Spot("Wall", 12.5f, 15f, -35f, -0.3f),
            new Spot("Wall", 23f, 14.5f, -20f, -0.3f),
            new Spot("Wall", 29f, -4f, 10f, -0.3f),

            // Columns and a rune stone.
            new Spot("Column", 13f, -4.5f, 0f, -0.2f),
            new Spot("Column", 14.5f, 3.5f, 30f, -0.2f),
            new Spot("Column", 12f, 9.5f, 60f, -0.2f),
            new Spot("Column", 21f, 3f, 15f, -0.2f),
            new Spot("ColumnFallen", 11.5f, -12f, 70f, -0.2f),
            new Spot("RuneStone", 11f, 6.8f, -15f, -0.15f),

            // Kelp round the street and the plaza.
            new Spot("Kelp", 10f, 0.5f, 0f),
            new Spot("Kelp", 13f, -2.6f, 120f),
            new Spot("Kelp", 12f, 5f, 240f),
            new Spot("Kelp", 11.5f, 12f, 80f),
            new Spot("Kelp", 19.5f, 5.5f, 160f),
            new Spot("Kelp", 14.5f, -8f, 260f),
            new Spot("Kelp", 7.5f, 10f, 20f),

            // Coral and mushrooms, tilted to follow the seabed.
            new Spot("CoralTeal", 3.8f, -3.6f, 40f, -0.05f, true),
            new Spot("CoralPink", 6f, -2.2f, 110f, -0.05f, true),
            new Spot("CoralBlue", 9.5f, -1.4f, 200f, -0.05f, true),
            new Spot("CoralTeal", 11.5f, 2.2f, 300f, -0.05f, true),
            new Spot("CoralPink", 12.5f, -0.6f, 20f, -0.05f, true),
            new Spot("CoralBlue", 2.4f, 6f, 160f, -0.05f, true),
            new Spot("CoralTeal", 8.5f, 2.6f, 80f, -0.05f, true),
            new Spot("CoralPink", 12f, -6f, 140f, -0.05f, true),
            new Spot("CoralBlue", 15.5f, -5.5f, 260f, -0.05f, true),
            new Spot("CoralPink", 10f, 10.5f, 50f, -0.05f, true),
            new Spot("Mushrooms", 3.6f, -1.5f, 0f, -0.05f, true),
            new Spot("Mushrooms", 10.5f, -3.8f, 90f, -0.05f, true),
            new Spot("Mushrooms", 7.6f, -1f, 220f, -0.05f, true),
            new Spot("Mushrooms", 10f, 8f, 130f, -0.05f, true),

            // Rocks, sitting low.
            new Spot("Rocks", 2.4f, -4.6f, 10f, -0.2f, true),
            new Spot("Rocks", 17f, -6.5f, 130f, -0.2f, true),
            new Spot("Rocks", 8.6f, 7.5f, 250f, -0.2f, true),
            new Spot("Rocks", 14.8f, 12.6f, 40f, -0.2f, true),

            // Shells flat on the seabed.
            new Spot("Shells", 3f, -0.4f, 0f, -0.05f, true),
            new Spot("Shells", 7.2f, 1.6f, 90f, -0.05f, true),
            new Spot("Shells", 9.8f, 4.8f, 180f, -0.05f, true),
            new Spot("Shells", 2.6f, -8.6f, 270f, -0.05f, true),

            // A hanging chain and a lantern.
            new Spot("Chain", 10f, -9.5f, 0f),
            new Spot("Lantern", 10.5f, -2.8f, 45f),

            // Manta rays.
            new Spot("Rays", 8.6f, 0.2f, 0f),
            new Spot("Rays", 13f, 6.2f, 35f),
            new Spot("Rays", 13f, -8.5f, 70f),
            new Spot("Rays", 5.2f, 0.8f, 20f),
            new Spot("Rays", 24f, 0f, 50f),

            // Shoals of fish swimming above the scene.
            new Spot("FishSchool", 7f, 0f, 0f, 5f),
            new Spot("FishSchool", 14f, 4f, 120f, 7f),
            new Spot("FishSchool", 11f, -5f, 240f, 6f),
            new Spot("FishSchool", 18f, -2f, 60f, 5f),
            new Spot("FishSchool", 9f, 6f, 180f, 4f),

            // A kelp canopy drifting high above the street.
            new Spot("Canopy", 9f, 0f, 0f, 14f),
            new Spot("Canopy", 18f, -5f, 60f, 15f),
            new Spot("Canopy", 16f, 7f, 130f, 14.5f),
            new Spot("Canopy", 4f, -4f, 200f, 13.5f),
        };

        /// <summary>The merchant's short name in the layout rows.</summary>
        internal const string MerchantShort = "Merchant";

        /// <summary>One set piece and where it stands in the ring.</summary>
        internal readonly struct Spot
        {
            /// <summary>The piece's name in the prefab kit, after the MP_UW_ prefix.</summary>
            internal readonly string Short;

            /// <summary>How far along the player's way of facing the piece stands, in meters.</summary>
            internal readonly float Ahead;

            /// <summary>How far to the player's right the piece stands, in meters.</summary>
            internal readonly float Right;

            /// <summary>The turn added to the player's way of facing, in degrees.</summary>
            internal readonly float Yaw;

            /// <summary>How far above the measured seabed the piece stands, in meters.</summary>
            internal readonly float Lift;

            /// <summary>True when the piece is tilted to follow the seabed.</summary>
            internal readonly bool Tilt;

            /// <summary>Lays one piece out: its short name, where it stands, and its turn.</summary>
            internal Spot(string shortName, float ahead, float right, float yaw, float lift = 0f, bool tilt = false)
            {
                Short = shortName;
                Ahead = ahead;
                Right = right;
                Yaw = yaw;
                Lift = lift;
                Tilt = tilt;
            }
        }

        /// <summary>How far a footprint is measured from its middle when it is set against the seabed, in meters.</summary>
        internal static float Footprint(string shortName)
        {
            // This is the half-width used when probing the ground. Names not listed here get 1 m.
            switch (shortName)
            {
                case MerchantShort: return 0.9f;
                case "Stall": return 2.4f;
                case "Wreck": return 4f;
                case "Arch": return 4.5f;
                case "Hall": return 6f;
                case "Column": return 0.9f;
                case "Wall": return 2.5f;
                case "RuneStone": return 1f;
                case "Kelp": return 0.8f;
                case "CoralTeal": case "CoralPink": case "CoralBlue": return 0.8f;
                case "Mushrooms": return 0.6f;
                case "Rocks": return 1.2f;
                case "Chain": return 0.3f;
                case "Lantern": return 0.3f;
                case "Rays": return 1f;
                case "FishSchool": return 3f;
                case "Chest": return 0.6f;
                case "ColumnFallen": return 2.6f;
                case "Shells": return 1f;
                case "Canopy": return 0.5f;
                default: return 1f;
            }
        }

        /// <summary>The prefab a layout row stands for.</summary>
        internal static string PrefabFor(string shortName) =>
            shortName == MerchantShort ? "MP_UW_Merchant" : Underwater.PrefabOf(shortName);

        /// <summary>Registers the command with the game's command table.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        private static void AddCommand()
        {
            try
            {
                // The positional bool flags follow Terminal.ConsoleCommand's constructor order,
                // and the list callback offers the clear word for tab completion.
                new Terminal.ConsoleCommand(
                    Name, Loc.T("uw_scene_help"),
                    (Terminal.ConsoleEvent)Run,
                    false, false, false, false, false, false,
                    () => new List<string> { ClearWord },
                    false, false, false);
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("The " + Name + " command could not be added: " + exception.Message);
            }
        }

        /// <summary>The command: builds the scene, or the clear word to set it aside again.</summary>
        private static void Run(Terminal.ConsoleEventArgs args)
        {
            // Args may be null, so the terminal is read with ?. and messages are dropped when
            // there is no context.
            Terminal terminal = args?.Context;
            if (!AdminPanel.AdminAvailable)
            {
                terminal?.AddString(Loc.T("admin_not_admin"));
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null) return;

            // The clear word is trimmed and matched without regard to case; any other argument, or
            // none, builds the scene.
            if (args != null && args.Length > 1
                && string.Equals(args[1].Trim(), ClearWord, StringComparison.OrdinalIgnoreCase))
            {
                // Clearing is centred on the player's current spot, so pieces farther than 80 m
                // from it are left in place.
                int removed = Clear(player.transform.position, ClearReach);
                terminal?.AddString(Loc.T("uw_scene_cleared", removed.ToString(CultureInfo.InvariantCulture)));
                return;
            }

            string why = Refusal(player);
            if (why != null) { terminal?.AddString(Loc.T(why)); return; }

            int built = Build(player, out int missing);
            terminal?.AddString(Loc.T("uw_scene_done", built.ToString(CultureInfo.InvariantCulture)));
            if (missing > 0)
                terminal?.AddString(Loc.T("uw_scene_missing", missing.ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>Why the scene will not build right now, as a translation key, or null when it will.</summary>
        internal static string Refusal(Player player)
        {
            if (!Underwater.On) return "uw_scene_off";
            // The kit counts as loaded if either the merchant or the arch prefab is known; pieces
            // that are still missing are counted later in Build.
            if (!Underwater.HaveModels || ZNetScene.instance == null
                || (ZNetScene.instance.GetPrefab("MP_UW_Merchant") == null
                    && ZNetScene.instance.GetPrefab(Underwater.PrefabOf("Arch")) == null))
                return "uw_scene_no_models";
            if (!Wet(player)) return "uw_scene_not_wet";
            if (!Deep(player.transform.position)) return "uw_scene_not_deep";
            return null;
        }

        /// <summary>True while the player is under the water.</summary>
        internal static bool Wet(Player player)
        {
            if (player == null || ZoneSystem.instance == null) return false;
            float surface = ZoneSystem.instance.m_waterLevel;
            // Any one of swimming, an underwater camera or the head below the surface counts as
            // wet.
            return player.IsSwimming() || Diving.CameraUnder || player.GetHeadPoint().y < surface;
        }

        /// <summary>
        /// True while the point is in the ocean with at least the minimum depth of water above the ground.
        /// </summary>
        internal static bool Deep(Vector3 at)
        {
            if (ZoneSystem.instance == null || WorldGenerator.instance == null) return false;
            // The biome comes from the world generator and depth from the ground height, so a deep
            // lake outside the Ocean biome is refused.
            if (WorldGenerator.instance.GetBiome(at) != Heightmap.Biome.Ocean) return false;

            float ground = ZoneSystem.instance.GetGroundHeight(at);
            return ZoneSystem.instance.m_waterLevel - ground >= MinDepth;
        }

        /// <summary>Places every piece of the layout round the player; returns how many were built.</summary>
        internal static int Build(Player player, out int missing)
        {
            missing = 0;

            Vector3 look = player.GetLookDir();
            look.y = 0f;
            // Looking almost straight up or down leaves too short a flat direction, so the body's
            // facing is used in its place.
            if (look.sqrMagnitude < 0.01f) look = player.transform.forward;
            look.y = 0f;
            look.Normalize();
            // Up crossed with forward gives the player's right, so a positive Right places a piece
            // to the right.
            Vector3 side = Vector3.Cross(Vector3.up, look).normalized;

            Vector3 center = player.transform.position;
            // All pieces from one build share a single nonzero timestamp mark. Clear only checks
            // that the mark is nonzero, so every build within reach is removed.
            long stamp = DateTime.UtcNow.Ticks;
            int built = 0;
            foreach (Spot piece in Layout)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(PrefabFor(piece.Short));
                if (prefab == null) { missing++; continue; }

                Vector3 at = center + look * piece.Ahead + side * piece.Right;
                float spread = Footprint(piece.Short);
                // Only pieces with a footprint of 2 m or more probe outward, to 60% of it, e.g. a
                // 6 m hall probes 3.6 m out. They sit on the lowest point found, so no edge floats
                // above the seabed.
                at.y = Floor(at, spread >= 2f ? spread * 0.6f : 0f) + piece.Lift;

                // Every piece but the merchant faces back toward the player.
                Quaternion rotation = Quaternion.LookRotation(
                    piece.Short == MerchantShort ? look : -look, Vector3.up)
                    * Quaternion.Euler(0f, piece.Yaw, 0f);
                // The tilt uses a probe step of at least 0.6 m, so small pieces don't follow the
                // bumps of a single ground sample.
                if (piece.Tilt) rotation = Quaternion.FromToRotation(Vector3.up, Slope(at, Mathf.Max(0.6f, spread))) * rotation;
                GameObject instance = UnityEngine.Object.Instantiate(prefab, at, rotation);
                ZNetView view = instance.GetComponent<ZNetView>();
                // Unnetworked pieces are placed but not marked, so the clear word cannot find them
                // later.
                if (view != null && view.IsValid()) view.GetZDO().Set(SceneKey, stamp);
                built++;
            }

            return built;
        }

        /// <summary>How high the measured ground is under a footprint; the middle alone when the spread is 0.</summary>
        internal static float Floor(Vector3 at, float spread)
        {
            float low = ZoneSystem.instance.GetGroundHeight(at);
            if (spread <= 0f) return low;

            // The four probes lie on the axes, at 0°, 90°, 180° and 270°, not on the diagonal
            // corners.
            for (int corner = 0; corner < 4; corner++)
            {
                float turn = (corner * 90) * Mathf.Deg2Rad;
                Vector3 edge = at + new Vector3(Mathf.Cos(turn), 0f, Mathf.Sin(turn)) * spread;
                low = Mathf.Min(low, ZoneSystem.instance.GetGroundHeight(edge));
            }
            return low;
        }

        /// <summary>The seabed's up direction at a spot, tilted at most <see cref="MaxTilt"/> degrees from upright.</summary>
        internal static Vector3 Slope(Vector3 at, float step)
        {
            float right = ZoneSystem.instance.GetGroundHeight(at + Vector3.right * step);
            float left = ZoneSystem.instance.GetGroundHeight(at - Vector3.right * step);
            float forward = ZoneSystem.instance.GetGroundHeight(at + Vector3.forward * step);
            float back = ZoneSystem.instance.GetGroundHeight(at - Vector3.forward * step);
            // This is a central-difference normal: the height differences across 2×step give the
            // tilt, and step×2 as y keeps the two in scale.
            Vector3 slope = new Vector3(left - right, step * 2f, back - forward).normalized;
            // With maxMagnitudeDelta 0, the length stays 1 while the angle is capped at 18°.
            return Vector3.RotateTowards(Vector3.up, slope, MaxTilt * Mathf.Deg2Rad, 0f);
        }

        /// <summary>Removes every scene piece within the reach; returns how many were removed.</summary>
        internal static int Clear(Vector3 near, float reach)
        {
            int removed = 0;
            foreach (ZNetView view in Marked(near, reach))
            {
                // Ownership is claimed first so that the network destroy of the object goes
                // through on this client.
                view.ClaimOwnership();
                ZNetScene.instance.Destroy(view.gameObject);
                removed++;
            }
            return removed;
        }

        /// <summary>Every piece holding the scene's mark within the reach of a point.</summary>
        internal static List<ZNetView> Marked(Vector3 near, float reach)
        {
            List<ZNetView> found = new List<ZNetView>();
            if (ZNetScene.instance == null) return found;

            // This scans every loaded ZNetView, so pieces in unloaded zones are neither found nor
            // removed.
            foreach (ZNetView view in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                if (view == null || !view.IsValid()) continue;
                if (view.GetZDO().GetLong(SceneKey, 0L) != 0L
                    && Vector3.Distance(view.transform.position, near) <= reach)
                    found.Add(view);
            }
            return found;
        }
    }
}
