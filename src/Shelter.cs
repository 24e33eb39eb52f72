using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Floors count as a roof for cover: with <see cref="FloorsAreRoofs"/> on, anything in the cover-check layers above a point
    /// counts as the roof that point is under. A spot the game called open sky that has something overhead gets full cover, so
    /// it keeps the rain off, gives shelter and lets a crafting station work, and a building piece's own roof check counts it
    /// too. A spot the game already calls roofed keeps its measured cover.
    /// <para>
    /// The cast cannot tell a floor from a wall or anything else, so anything standing overhead makes what is under it count
    /// as covered. Off by default.
    /// </para>
    /// <para>The change is logged the first time it happens each session, at Info, so it can be shown rather than claimed.</para>
    /// </summary>
    internal static class Shelter
    {
        /// <summary>
        /// Reused by every cast; a roof with more than 128 overlapping colliders above a point only
        /// reports the first 128.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[128];

        // How far up the cast looks and how thick it is, in metres.
        private const float Reach = 100f;
        private const float Fat = 0.1f;
        private static int _coverMask;

        /// <summary>
        /// The private player fields are read through references; each one may be null, and Watch
        /// then stays silent.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, bool> PlayerUnderRoof = SafeAccess.FieldRef<Player, bool>("m_underRoof");
        private static readonly AccessTools.FieldRef<Player, float> PlayerCover = SafeAccess.FieldRef<Player, float>("m_coverPercentage");
        private static readonly AccessTools.FieldRef<Player, float> PlayerCoverTimer = SafeAccess.FieldRef<Player, float>("m_updateCoverTimer");

        // What the player last read about their own cover, so a change is logged once rather than every refresh.
        private static bool _stateSet;
        private static bool _stateFloors;
        private static bool _stateRoof;
        private static float _stateTenths;

        // How many cover lines have been logged, so a player under a changing roof does not fill the log.
        private static int _lines;

        internal static Synced<bool> FloorsAreRoofs;
        internal static Synced<bool> StandsTakeAnything;

        // What the game's own cast decided for the last point it was asked about, so a floor found afterwards from the same
        // point can tell whether it changed anything: a spot under open sky gets full cover, a spot the game already calls
        // roofed keeps its percentage.
        internal static bool? GameRoof;

        // The cover a spot the game called open sky gets when something is found overhead.
        internal const float FullCover = 1f;

        internal static bool FloorsOn => FloorsAreRoofs != null && FloorsAreRoofs.Value;
        internal static bool StandsOn => StandsTakeAnything != null && StandsTakeAnything.Value;

        private static int CoverMask
        {
            get
            {
                // The mask is worked out on first use, so the layer lookup runs only after the
                // game has named its layers.
                if (_coverMask == 0)
                {
                    _coverMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
                }
                return _coverMask;
            }
        }

        private static readonly HashSet<string> ToldStations = new HashSet<string>();

        private static bool _told;

        private static void Told()
        {
            if (_told) { return; }
            _told = true;
            Plugin.Log.LogInfo(
                "Floors count as a roof, so a floor overhead keeps the rain off, gives shelter and lets a station work.");
        }

        private static bool _toldCover;

        /// <summary>Logged once, at Info, the first time something overhead changed whether a spot counts as roofed.</summary>
        internal static void TellCover(Vector3 from, float coverBefore, float coverAfter, bool roofBefore, bool roofAfter)
        {
            // Only a change in roofed or not roofed is logged, once a session; a change in cover
            // alone is never logged.
            if (_toldCover || roofBefore == roofAfter) { return; }
            _toldCover = true;
            var found = "nothing";
            // Casts again only to name what is overhead, so the log shows which object the game
            // took as the roof.
            if (Overhead(from, null, out var overhead) && overhead != null)
            {
                found = "'" + overhead.name + "' tagged '" + overhead.tag + "'";
            }
            Plugin.Log.LogInfo(
                "Floors count as a roof: before the change the game had this spot " + (roofBefore ? "under a roof" : "under open sky")
                + " with " + coverBefore.ToString("0.00") + " cover, and after it the spot is " + (roofAfter ? "under a roof" : "under open sky")
                + " with " + coverAfter.ToString("0.00") + " cover. Overhead is " + found + ". The game's cover rays already count a floor, so a floor found"
                + " overhead answers for the roof and gives full cover, which is what the game reads for shelter, the wet effect and a station, the same"
                + " as under a real roof.");
        }

        /// <summary>
        /// Logged at Detail each time the local player's cover changes after a refresh, up to a limit, because it answers
        /// whether what the player did with the setting reached the game.
        /// </summary>
        internal static void Watch(Player player)
        {
            if (player == null || player != Player.m_localPlayer || PlayerUnderRoof == null || PlayerCover == null) { return; }
            // The timer reads zero only on the frame the cover was just measured, so lines between
            // refreshes are skipped.
            if (PlayerCoverTimer != null && PlayerCoverTimer(player) != 0f) { return; }  // not a refresh
            var roof = PlayerUnderRoof(player);
            var cover = PlayerCover(player);
            if (_lines >= 40) { return; }  // an afternoon indoors is not a log
            var floors = FloorsOn;
            // Cover is compared in tenths, so a small change in the measurement does not add a
            // line.
            var tenths = Mathf.Round(cover * 10f);
            if (_stateSet && floors == _stateFloors && roof == _stateRoof && tenths.Equals(_stateTenths)) { return; }
            _stateSet = true;
            _stateFloors = floors;
            _stateRoof = roof;
            _stateTenths = tenths;
            _lines++;
            Plugin.Detail(
                "Floors count as a roof: the setting reads " + (FloorsOn ? "on" : "off") + " and the game now has you " + (roof ? "under a roof" : "under open sky")
                + " with " + cover.ToString("0.00") + " cover. Wet needs a roof, shelter and rested need a roof and 0.80 cover, a crafting station needs a roof and 0.70.");
        }

        /// <summary>
        /// Logged once per station, because a station that still says it cannot be used is the thing a player asks about,
        /// and it needs the cover it found, which the game does not keep anywhere.
        /// </summary>
        internal static void WatchStation(CraftingStation station, Player player)
        {
            if (station == null || station.m_roofCheckPoint == null || player == null || player.NoCostCheat()) { return; }
            Cover.GetCoverForPoint(station.m_roofCheckPoint.position, out var cover, out var underRoof);
            // These figures meet the needs, so something other than roof or cover stopped the
            // station.
            if (underRoof && cover >= 0.7f) { return; }  // the station refused, but not for this reason
            // Keyed by name, so two stations with one name share a single line.
            if (!ToldStations.Add(station.name)) { return; }
            Plugin.Detail(
                "Floors count as a roof: '" + station.name + "' says it cannot be used because of its roof or cover. The setting reads "
                + (FloorsOn ? "on" : "off") + ", the roof check point is " + (underRoof ? "under a roof" : "under open sky") + " with "
                + cover.ToString("0.00") + " cover, and it needs a roof and 0.70.");
        }

        /// <summary>
        /// Whether any collider in a layer the cover check looks at stands above a point, trigger colliders left out and
        /// anything under <paramref name="ignore"/> skipped.
        /// </summary>
        internal static bool Overhead(Vector3 from, Transform ignore, out GameObject found)
        {
            found = null;
            var count = Physics.SphereCastNonAlloc(from, Fat, Vector3.up, Hits, Reach, CoverMask, QueryTriggerInteraction.Ignore);
            for (var i = 0; i < count; i++)
            {
                var collider = Hits[i].collider;
                if (collider == null) { continue; }
                // The thing being checked does not count as its own roof.
                if (ignore != null && Utils.IsAncestor(collider.transform, ignore)) { continue; }
                found = collider.gameObject;
                Told();
                return true;
            }
            return false;
        }

    }

    [HarmonyPatch]
    internal static class ShelterPatches
    {
        [HarmonyPatch(typeof(Cover), nameof(Cover.IsUnderRoof))]
        [HarmonyPostfix]
        private static void LeakyStillCovers(Vector3 startPos, ref bool __result)
        {
            // Kept before any change, so the cover postfix that comes after knows what the game
            // decided by itself.
            Shelter.GameRoof = __result;
            if (__result || !Shelter.FloorsOn) { return; }
            if (Shelter.Overhead(startPos, null, out _)) { __result = true; }
        }

        [HarmonyPatch(typeof(Cover), nameof(Cover.GetCoverForPoint))]
        [HarmonyPrefix]
        private static void ForgetGameRoof() => Shelter.GameRoof = null;

        [HarmonyPatch(typeof(Cover), nameof(Cover.GetCoverForPoint))]
        [HarmonyPostfix]
        private static void LeakyStillCoversPoint(Vector3 startPos, ref float coverPercentage, ref bool underRoof)
        {
            if (!Shelter.FloorsOn) { return; }
            // When no roof check ran during this call, the game's own underRoof answer stands in.
            bool gameRoof = Shelter.GameRoof ?? underRoof;
            float gameCover = coverPercentage;
            // The cast runs only when the game found open sky, so a spot the game already calls
            // roofed is never recast.
            if (!underRoof && Shelter.Overhead(startPos, null, out _)) { underRoof = true; }
            // A roofed spot keeps what the game measured, a spot the game called open air gets full cover: that is what makes
            // the wet effect, the shelter and rested apply indoors under a floor, and what lets a crafting station be used,
            // which is what a floor that counts as a roof is for.
            if (underRoof && !gameRoof && coverPercentage < Shelter.FullCover) { coverPercentage = Shelter.FullCover; }
            Shelter.TellCover(startPos, gameCover, coverPercentage, gameRoof, underRoof);
        }

        /// <summary>A building piece's own roof check also counts anything standing above it.</summary>
        [HarmonyPatch(typeof(WearNTear), "RoofCheck")]
        [HarmonyPostfix]
        private static void FloorCountsAsRoof(Transform obj, Vector3 position, ref GameObject roofObject, float heightOffset, ref bool __result)
        {
            if (__result || !Shelter.FloorsOn) { return; }
            // The cast starts at the height the game itself checks from and leaves out the piece
            // being tested.
            __result = Shelter.Overhead(position + new Vector3(0f, heightOffset, 0f), obj, out var overhead);
            if (__result) { roofObject = overhead; }
        }

        /// <summary>Reports the player's cover once per change while the setting is on, so a player can see what it did.</summary>
        [HarmonyPatch(typeof(Player), "UpdateCover")]
        [HarmonyPostfix]
        private static void WatchCover(Player __instance) => Shelter.Watch(__instance);

        /// <summary>Reports a station that refuses for its roof or cover once per station per session.</summary>
        [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.CheckUsable))]
        [HarmonyPostfix]
        private static void WatchStation(CraftingStation __instance, Player player, bool __result)
        {
            // Only a refusal on a station that needs a roof is looked at; other stations return
            // before anything runs.
            if (!__result && __instance != null && __instance.m_craftRequireRoof) { Shelter.WatchStation(__instance, player); }
        }

        /// <summary>
        /// With the setting on, a stand that refuses an item takes it anyway when the stand is a piece the player placed and
        /// not part of a location.
        /// </summary>
        [HarmonyPatch(typeof(ItemStand), "CanAttach")]
        [HarmonyPostfix]
        private static void StandsTakeAnything(ItemStand __instance, ref bool __result)
        {
            if (__result || !Shelter.StandsOn || __instance == null) { return; }
            var piece = __instance.GetComponentInParent<Piece>();
            // Only a piece a player placed qualifies, and the next check also leaves out stands
            // inside a location.
            if (piece == null || !piece.IsPlacedByPlayer()) { return; }
            if (__instance.GetComponentInParent<Location>() != null) { return; }  // part of a location
            __result = true;
        }
    }
}
