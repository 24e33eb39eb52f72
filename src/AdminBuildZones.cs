using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Keeps building around the spawn stone and around the boss altars for admins, when turned on.
    ///
    /// <para>
    /// While a piece is being placed, <c>Location.IsInsideNoBuildLocation</c> also answers "inside"
    /// for any point within <see cref="Reach"/> of a spawn stone or an altar, unless the local player
    /// is an admin. When placing or removing then fails for that reason, the player is told why.
    /// </para>
    /// </summary>
    [HarmonyPatch]
    internal static class AdminBuildZones
    {
        internal static bool On
        {
            get { return Enabled != null && Enabled.Value; }
        }

        internal static float Reach
        {
            get
            {
                // With no setting the reach is 30; any value is held between 5 and 100.
                return UnityEngine.Mathf.Clamp(Radius != null ? Radius.Value : 30f, 5f, 100f);
            }
        }

        internal static Synced<bool> Enabled;
        internal static Synced<float> Radius;

        /// <summary>
        /// When set, used instead of asking whether the local player is an admin.
        /// </summary>
        internal static bool? TreatAsAdmin;

        internal static bool Admin
        {
            // An override is used when set, so the zone can be checked without asking the admin
            // panel.
            get { return TreatAsAdmin.HasValue ? TreatAsAdmin.Value : AdminPanel.LocalAdmin(); }
        }

        /// <summary>
        /// Called when the world goes away, so the next one looks for its own.
        /// </summary>
        internal static void Forget()
        {
            // Zeroing the timer makes the next Blocked search again at once, instead of keeping
            // the old world's positions for up to a second.
            _nextLook = 0f;
        }

        static readonly HashSet<string> VanillaAltars = new HashSet<string>(System.StringComparer.Ordinal)
        {
            "Eikthyrnir", "GDKing", "Bonemass", "Dragonqueen", "GoblinKing",
            "Mistlands_DvergrBossEntrance1", "FaderLocation",
        };

        const string StartTemple = "StartTemple";
        static readonly AccessTools.FieldRef<List<Location>> All =
            SafeAccess.StaticFieldRef<List<Location>>(typeof(Location), "s_allLocations");
        static readonly List<Vector3> Stones = new List<Vector3>();
        static readonly List<Vector3> Altars = new List<Vector3>();
        static float _nextLook;
        static int _blockedFrame = -1;
        static bool _blockedBySpawn;
        static bool _failed;

        /// <summary>
        /// Whether a location name belongs to a vanilla boss altar or to one <c>BossAltarSpacing</c> knows.
        /// </summary>
        internal static bool IsAltarName(string name)
        {
            return name != null && (VanillaAltars.Contains(name) || BossAltarSpacing.IsAltar(name));
        }

        /// <summary>
        /// Whether the zone is on, the local player is not an admin, and the point lies within
        /// <see cref="Reach"/> of a spawn stone or an altar. <paramref name="spawn"/> tells which.
        /// </summary>
        internal static bool Blocked(Vector3 point, out bool spawn)
        {
            spawn = false;
            // Admins, and everyone while the zone is off, are never blocked, and the search for
            // stones and altars is skipped.
            if (!On || Admin) return false;

            Look();
            float reach = Reach;
            // Stones are checked before altars, so a point within reach of both reports the spawn
            // reason.
            foreach (Vector3 stone in Stones)
            {
                // Distance ignores height, so the zone is a vertical cylinder rather than a
                // sphere.
                if (Utils.DistanceXZ(stone, point) <= reach)
                {
                    spawn = true;
                    return true;
                }
            }
            foreach (Vector3 altar in Altars)
            {
                if (Utils.DistanceXZ(altar, point) <= reach) return true;
            }
            return false;
        }

        /// <summary>
        /// Look for the spawn stones and the altars, at most once a second.
        /// </summary>
        static void Look()
        {
            if (Time.time < _nextLook) return;
            // Set before searching, so a search that throws is not retried every frame.
            _nextLook = Time.time + 1f;
            Stones.Clear();
            Altars.Clear();
            try
            {
                List<Location> all = All != null ? All() : null;
                if (all != null)
                {
                    foreach (Location location in all)
                    {
                        if (location == null) continue;
                        // Instances carry a "(Clone)" suffix; compare by prefab name.
                        string name = Utils.GetPrefabName(location.gameObject.name);
                        if (name == StartTemple) Stones.Add(location.transform.position);
                        else if (IsAltarName(name)) Altars.Add(location.transform.position);
                    }
                }
                // Also adds the spawn stone's map icon position, which covers a start temple that
                // is not among the loaded locations.
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetLocationIcon(StartTemple, out var stoneSpot))
                    Stones.Add(stoneSpot);
                foreach (BossStone stone in Object.FindObjectsByType<BossStone>(FindObjectsSortMode.None))
                {
                    if (stone != null) Stones.Add(stone.transform.position);
                }
                foreach (OfferingBowl bowl in Object.FindObjectsByType<OfferingBowl>(FindObjectsSortMode.None))
                {
                    if (bowl != null) Altars.Add(bowl.transform.position);
                }
                foreach (LanternAltarSpot lantern in Object.FindObjectsByType<LanternAltarSpot>(FindObjectsSortMode.None))
                {
                    if (lantern != null) Altars.Add(lantern.transform.position);
                }
            }
            catch (System.Exception e)
            {
                if (!_failed)
                {
                    _failed = true;
                    Plugin.Log.LogWarning("Only admins build near spawn and boss altars could not look for the spawn stones and altars around you. " + e.Message);
                }
            }
        }

        /// <summary>
        /// While a piece is being placed, marks points near a spawn stone or an altar as no-build
        /// for non-admins, and remembers the frame and the reason so the player can be told.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Low)]
        [HarmonyPatch(typeof(Location), "IsInsideNoBuildLocation")]
        static void KeepItForAdmins(Vector3 point, ref bool __result)
        {
            // Never overturns an existing no-build answer and only acts while placing, so other
            // callers of this check are left unaffected.
            if (__result || !BuildNearPlaces.Placing || !On) return;
            if (Blocked(point, out bool spawn))
            {
                __result = true;
                // The frame number links this refusal to the TryPlacePiece or RemovePiece result
                // of the same frame; Say stays silent otherwise.
                _blockedFrame = Time.frameCount;
                _blockedBySpawn = spawn;
            }
        }

        /// <summary>
        /// Tells the local player why placing or removing failed when this zone refused it in the same frame.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "TryPlacePiece")]
        static void SayWhyPlace(Player __instance, bool __result) { Say(__instance, __result); }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "RemovePiece")]
        static void SayWhyRemove(Player __instance, bool __result) { Say(__instance, __result); }

        static void Say(Player player, bool done)
        {
            // Only a failure, for the local player and in the frame the zone refused, gets a
            // message. Failures for other reasons stay silent.
            if (done || player == null || player != Player.m_localPlayer || _blockedFrame != Time.frameCount) return;
            player.Message(MessageHud.MessageType.Center, Loc.T(_blockedBySpawn ? "adminbuild_spawn" : "adminbuild_altar"));
        }
    }
}
