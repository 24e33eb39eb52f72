using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Points the Wishbone at the nearest of a chosen list of kinds — dungeons,
    /// vegvisirs, altars or ore — besides the game's own beacons.
    /// </summary>
    [HarmonyPatch]
    internal static class WishboneFinder
    {
        /// <summary>
        /// The kind numbers index Names, NameKeys, Allowed and each Classify array, so they must
        /// stay 0 to 4 in this order.
        /// </summary>
        private const int KindGame = 0, KindDungeon = 1, KindVegvisir = 2, KindAltar = 3, KindOre = 4, Kinds = 5;
        private const float ScanEvery = 1f;
        private const float SmallestRange = 20f;

        /// <summary>The game's own list of locations, once read.</summary>
        private static List<Location> _locations;

        /// <summary>What the kind names were copied from, for noticing the config changed.</summary>
        private static string _parsedFrom;

        /// <summary>What the Wishbone is being pointed at, or 0 for everything.</summary>
        private static int _focus;

        /// <summary>Whether this Wishbone has been announced its kind yet.</summary>
        private static bool _shown;

        /// <summary>The nearest thing found.</summary>
        private static Transform _target;

        /// <summary>The range that thing was found within.</summary>
        private static float _targetRange;

        /// <summary>When the kind was last announced.</summary>
        private static float _saidAt;

        /// <summary>The nearest find of the current look, with its kind, range and distance.</summary>
        private static Transform _bestFind;
        private static int _bestKind;
        private static float _bestRange;
        private static float _bestDistance;

        /// <summary>When the next look around is due.</summary>
        private static float _nextScan;

        /// <summary>Seconds since the last ping.</summary>
        private static float _pingTimer;

        /// <summary>Failures in a row, when the next may be logged, and until when the search is put aside.</summary>
        private static int _failures;
        private static float _nextFailLog;
        private static float _gaveUpUntil;

        /// <summary>The ore rocks remembered so far.</summary>
        internal static List<Component> Known { get { return Rocks; } }

        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            // Taking the finder off or dying resets the announcement, so it is said again on next
            // wearing.
            if (player == null || player.IsDead() || !Wearing(player))
            {
                _shown = false;
                return;
            }

            if (!AnyAllowed())
            {
                Focus(KindGame);
                _shown = false;
                return;
            }

            // A focus that the config no longer lists falls back to the game's own finds.
            if (!IsAllowed(_focus))
                Focus(KindGame);

            // The key is ignored while a UI is open or when it is unbound.
            bool cycle = !Ui.Busy() && Plugin.WishboneTargetKey != null
                && Plugin.WishboneTargetKey.Value.MainKey != UnityEngine.KeyCode.None
                && Shortcuts.Down(Plugin.WishboneTargetKey.Value);

            if (cycle) Next();

            // Announced on wearing it and on every press of the target key.
            if (cycle || !_shown)
            {
                _shown = true;
                _saidKind = _targetKind;
                _saidAt = Time.time;
                player.Message(MessageHud.MessageType.TopLeft,
                    Loc.T("mapfind_wishbone_target", Hunting()));
                // An announcement consumes the frame, so a kind change is not said in the same
                // tick.
                return;
            }

            // A change in the kind being pinged for is announced once the last
            // announcement has stood a while.
            if (_targetKind >= 0 && _targetKind != _saidKind && Time.time >= _saidAt + AnnounceAfter)
            {
                _saidKind = _targetKind;
                _saidAt = Time.time;
                player.Message(MessageHud.MessageType.TopLeft,
                    Loc.T("mapfind_wishbone_target", Loc.T(NameKeys[_targetKind])));
            }
        }

        private static string Hunting()
        {
            string list = Loc.T(NameKeys[KindGame]);
            for (int i = 1; i < Kinds; i++)
                if (Wanted(i)) list += ", " + Loc.T(NameKeys[i]);
            return list;
        }

        private static void Next()
        {
            // Stepping up to Kinds times always comes back round to KindGame at the latest, so
            // Next always lands on a kind.
            for (int step = 1; step <= Kinds; step++)
            {
                int kind = (_focus + step) % Kinds;
                if (kind == KindGame || IsAllowed(kind)) { Focus(kind); return; }
            }
        }

        private static void Focus(int kind)
        {
            // Refocusing on the current kind does nothing, which keeps the current target and any
            // give-up period.
            if (_focus == kind) return;
            _focus = kind;
            _shown = false;
            _saidKind = -1;

            // A new focus drops the target, asks for a fresh look at once and clears the failure
            // back-off.
            Drop();
            _nextScan = 0f;
            _failures = 0;
            _nextFailLog = 0f;
            _gaveUpUntil = 0f;
        }

        private static void Drop() { _target = null; _targetKind = -1; _pingTimer = 0f; }

        private static string Sought()
        {
            if (_focus != KindGame) return Names[_focus];

            string list = "";
            for (int i = 1; i < Kinds; i++)
                if (Wanted(i)) list = list.Length == 0 ? Names[i] : list + ", " + Names[i];
            return list.Length > 0 ? list : "anything";
        }

        private static bool Wanted(int kind)
        {
            return IsAllowed(kind) && (_focus == KindGame || _focus == kind);
        }

        private static bool Wearing(Player player)
        {
            SEMan effects = player.GetSEMan();
            if (effects == null) return false;
            foreach (StatusEffect status in effects.GetStatusEffects())
                if (status is SE_Finder) return true;
            return false;
        }

        /// <summary>
        /// Whether any kind besides the game's own is listed in the config.
        /// </summary>
        private static bool AnyAllowed()
        {
            return IsAllowed(KindDungeon) || IsAllowed(KindVegvisir) || IsAllowed(KindAltar) || IsAllowed(KindOre);
        }

        private static bool IsAllowed(int kind)
        {
            string text = Plugin.WishboneFindTargets != null
                ? Plugin.WishboneFindTargets.Value ?? "" : "";
            // The allowed kinds are parsed again only when the config text changes, compared by
            // ordinal value.
            if (!string.Equals(text, _parsedFrom, StringComparison.Ordinal))
            {
                _parsedFrom = text;
                // Index 0 is never cleared, so the game's own kind is always allowed.
                for (int i = 1; i < Allowed.Length; i++) Allowed[i] = false;
                foreach (string name in text.Split(new[] { ',', ';' }))
                {
                    // Trailing 's' characters are trimmed so both plurals and singulars match;
                    // "Ores" and "ore" both enable Ore.
                    string key = name.Trim().TrimEnd('s', 'S');
                    for (int i = 1; i < Names.Length; i++)
                        if (string.Equals(key, Names[i], StringComparison.OrdinalIgnoreCase))
                            Allowed[i] = true;
                }
            }
            return kind >= 0 && kind < Allowed.Length && Allowed[kind];
        }

        /// <summary>
        /// Replaces the game's own update with the search for the chosen kinds,
        /// and hands it back to the game when the search fails.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(SE_Finder), "UpdateStatusEffect")]
        private static bool FindChosen(SE_Finder __instance, float dt)
        {
            Player player = Player.m_localPlayer;
            if (player == null || __instance == null || __instance.m_character != player
                || !AnyAllowed()) return true;
            // While the search is given up, the game's original update runs instead.
            if (Time.time < _gaveUpUntil) return true;

            try
            {
                Seek(__instance, player, dt);
                // One successful search resets the run of failures.
                _failures = 0;
            }
            catch (Exception ex)
            {
                // Logged at most once per interval, with the count of failures in a row.
                _failures++;
                if (Time.time >= _nextFailLog)
                {
                    _nextFailLog = Time.time + FailLogEvery;
                    Plugin.Log.LogWarning("The Wishbone could not look for " + Sought() + ", failure "
                        + _failures + ", so it pings for the game's own finds this time and tries again after a fresh look around. " + ex);
                }
                // A run of failures puts the search aside for a while.
                if (_failures >= MaxFailures)
                {
                    _gaveUpUntil = Time.time + GiveUpFor;
                    Plugin.Log.LogWarning("The Wishbone has failed to look for " + Sought() + " "
                        + _failures + " times, so it pings for the game's own finds for the next "
                        + Mathf.RoundToInt(GiveUpFor) + " seconds before it tries again. "
                        + "Pressing Wishbone target key or loading a world starts it over at once.");
                    _failures = 0;
                    _nextFailLog = 0f;
                }
                Forget();
                // Returning true lets the game's own update run on this frame as a fallback.
                return true;
            }
            // False skips the game's update, so only this search pings.
            return false;
        }

        /// <summary>
        /// Starts over once a world is a different world.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Game), "Start")]
        private static void FreshWorld()
        {
            _failures = 0;
            _nextFailLog = 0f;
            _gaveUpUntil = 0f;
            _shown = false;
            _saidKind = -1;
            // Forget drops the cached location list and ranges, which belong to the old world.
            Forget();
        }

        private static void Forget()
        {
            Drop();
            _nextScan = 0f;

            _locations = null;
            _range = 0f;
            _known.Clear();
            _seen.Clear();
            // Rocks stays across worlds; Prune removes only entries whose objects Unity has
            // destroyed.
            Prune();
        }

        private static void Seek(SE_Finder finder, Player player, float dt)
        {
            Vector3 here = player.transform.position;

            if (Time.time >= _nextScan)
            {
                _nextScan = Time.time + ScanEvery;
                Look(here);
            }

            if (_target == null) return;

            float distance = Utils.DistanceXZ(here, _target.position);
            // Walking out of range drops the target until the next look finds something.
            if (distance > _targetRange) { Drop(); return; }

            // Distance is scaled into 0 to 1 of the range. For example, 30 m within 100 m gives
            // 0.3, which picks the medium ping.
            float range = Mathf.Clamp01(distance / _targetRange);
            _pingTimer += dt;
            // Closer targets take the close frequency, so pings come faster as the player nears.
            float delay = Mathf.Lerp(finder.m_closeFrequency, finder.m_distantFrequency, range);
            if (_pingTimer <= delay) return;
            _pingTimer = 0f;

            EffectList ping = range < 0.2f ? finder.m_pingEffectNear
                : range < 0.6f ? finder.m_pingEffectMed : finder.m_pingEffectFar;
            if (ping == null) return;
            ping.Create(player.transform.position, player.transform.rotation,
                player.transform, 1f, -1, player.GetZDOID());
        }

        /// <summary>
        /// Every rock, ore pile and destructible the ore pins mark is remembered
        /// as it wakes, for the ore search.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(MineRock), "Start")]
        private static void KnowTheRock(MineRock __instance)
        { if (__instance != null && OrePins.Marks(__instance)) Remember(__instance); }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(MineRock5), "Awake")]
        private static void KnowTheBigRock(MineRock5 __instance)
        { if (__instance != null && OrePins.Marks(__instance)) Remember(__instance); }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(DropOnDestroyed), "Awake")]
        private static void KnowTheOrePile(DropOnDestroyed __instance)
        { if (__instance != null && OrePins.Marks(__instance)) Remember(__instance); }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Destructible), "Awake")]
        private static void KnowTheWholeRock(Destructible __instance)
        { if (__instance != null && OrePins.Marks(__instance)) Remember(__instance); }

        private static void Remember(Component rock)
        {
            if (rock == null) return;
            // Once the list reaches 1024, destroyed rocks are pruned before adding; live rocks are
            // never removed, so the list can still grow.
            if (Rocks.Count >= 1024) Prune();
            Rocks.Add(rock);
        }

        private static void Prune()
        {
            for (int i = Rocks.Count - 1; i >= 0; i--)
                if (Rocks[i] == null) Rocks.RemoveAt(i);
        }

        private static void Offer(Transform find, int kind, float range, float distance)
        {
            // Strict, so among equals the one met first keeps the pings.
            if (find == null || distance > range || distance >= _bestDistance) return;
            _bestFind = find;
            _bestKind = kind;
            _bestRange = range;
            _bestDistance = distance;
        }

        private static void Look(Vector3 here)
        {
            _bestFind = null;
            _bestKind = -1;
            _bestRange = 0f;
            // The starting distance is float.MaxValue, so the first find in range is always
            // accepted.
            _bestDistance = float.MaxValue;

            // The nearest beacon counts as the game's own find, at its own range.
            Beacon beacon = Beacon.FindClosestBeaconInRange(here);
            if (beacon != null)
                Offer(beacon.transform, KindGame, beacon.m_range,
                    Utils.DistanceXZ(here, beacon.transform.position));

            float range = Range();
            if (Wanted(KindOre)) LookAtRocks(here, range);
            if (Wanted(KindDungeon) || Wanted(KindVegvisir) || Wanted(KindAltar))
                LookAtLocations(here, range);

            // The ping timer restarts only when the target changes, not on every look.
            if (_bestFind != _target)
            {
                _target = _bestFind;
                _pingTimer = 0f;
            }
            _targetKind = _bestKind;
            // With no find, the range falls back to the search range instead of 0, which keeps the
            // division in Seek defined.
            _targetRange = _bestRange > 0f ? _bestRange : range;
        }

        private static void LookAtRocks(Vector3 here, float range)
        {
            // The loop runs backwards so that destroyed rocks can be removed while looping.
            for (int i = Rocks.Count - 1; i >= 0; i--)
            {
                Component rock = Rocks[i];
                if (rock == null) { Rocks.RemoveAt(i); continue; }
                Offer(rock.transform, KindOre, range,
                    Utils.DistanceXZ(here, rock.transform.position));
            }
        }

        private static void LookAtLocations(Vector3 here, float range)
        {
            List<Location> locations = Locations();
            if (locations == null) return;

            _seen.Clear();
            foreach (Location location in locations)
            {
                if (location == null) continue;

                // Classified once per location rather than on every look.
                if (!_known.TryGetValue(location, out Transform[][] tuned))
                    tuned = Classify(location);
                // Kept only while still in the list, so entries do not accumulate.
                _seen[location] = tuned;

                for (int kind = KindDungeon; kind <= KindAltar; kind++)
                {
                    if (!Wanted(kind)) continue;
                    foreach (Transform part in tuned[kind])
                        if (part != null)
                            Offer(part, kind, range, Utils.DistanceXZ(here, part.position));
                }
            }
            // Swapped rather than rebuilt.
            Dictionary<Location, Transform[][]> previous = _known;
            // After the swap, _known holds only the locations seen this look, and the old map is
            // cleared and reused at the next one.
            _known = _seen;
            _seen = previous;
        }

        private static Transform[][] Classify(Location location)
        {
            // Every kind shares the empty None array, so the loops over it never meet a null.
            Transform[][] parts = { None, None, None, None, None };
            // A location with an interior or a dungeon generator counts as a dungeon.
            if (location.m_hasInterior || location.m_generator != null
                || location.GetComponentInChildren<DungeonGenerator>(true) != null)
                parts[KindDungeon] = new[] { location.transform };
            parts[KindVegvisir] = TransformsOf(location.GetComponentsInChildren<Vegvisir>(true));
            parts[KindAltar] = TransformsOf(location.GetComponentsInChildren<OfferingBowl>(true));
            return parts;
        }

        private static Transform[] TransformsOf<T>(T[] parts) where T : Component
        {
            if (parts == null || parts.Length == 0) return None;

            Transform[] result = new Transform[parts.Length];
            for (int i = 0; i < parts.Length; i++) result[i] = parts[i].transform;
            return result;
        }

        /// <summary>
        /// The game's own list of locations, read once.
        /// </summary>
        private static List<Location> Locations()
        {
            // The list is read by reflection once per world, and a null result is tried again on
            // the next call.
            if (_locations == null)
                _locations = AccessTools.Field(typeof(Location), "s_allLocations")
                    ?.GetValue(null) as List<Location>;
            return _locations;
        }

        /// <summary>
        /// The range other finds are looked for within: the config's when it is
        /// set, otherwise the widest beacon range among the prefabs, and never
        /// below the smallest range.
        /// </summary>
        private static float Range()
        {
            // The config wins when it is above zero.
            float asked = Plugin.WishboneReach != null ? Plugin.WishboneReach.Value : 0f;
            if (asked > 0f)
            {
                // A configured reach is raised to at least 20 m.
                float reach = Mathf.Max(SmallestRange, asked);
                // The configured reach is logged only when it changes.
                if (!Mathf.Approximately(reach, _asked))
                {
                    _asked = reach;
                    Plugin.Log.LogInfo("The Wishbone looks for other finds within "
                        + Mathf.RoundToInt(reach) + " m.");
                }
                return reach;
            }
            // The range derived from prefabs is cached until Forget clears it.
            if (_range > 0f) return _range;
            // Before the scene exists, the smallest range is used and nothing is cached.
            if (ZNetScene.instance == null) return SmallestRange;

            float range = 0f;
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                Beacon beacon = prefab != null ? prefab.GetComponentInChildren<Beacon>(true) : null;
                if (beacon != null) range = Mathf.Max(range, beacon.m_range);
            }
            // The widest beacon range among all prefabs is used, with a floor of 20 m.
            _range = Mathf.Max(SmallestRange, range);
            Plugin.Log.LogInfo("The Wishbone looks for other finds within "
                + Mathf.RoundToInt(_range) + " m, as far as it reaches for the game's own.");
            return _range;
        }

        /// <summary>What <see cref="_targetKind"/> is said to be, in this order.</summary>
        private static readonly string[] Names = { "Game", "Dungeon", "Vegvisir", "Altar", "Ore" };

        /// <summary>The localization keys of the same names.</summary>
        private static readonly string[] NameKeys = {
            "mapfind_wishbone_game", "mapfind_wishbone_dungeons", "mapfind_wishbone_vegvisirs",
            "mapfind_wishbone_altars", "mapfind_wishbone_ore"
        };

        private static readonly Transform[] None = new Transform[0];

        /// <summary>Which kinds are listed; the game's own always is.</summary>
        private static readonly bool[] Allowed = { true, false, false, false, false };

        /// <summary>The ore rocks seen so far.</summary>
        private static readonly List<Component> Rocks = new List<Component>();

        /// <summary>What each location holds of each kind, classified once in <see cref="Classify"/>
        /// and reused.</summary>
        private static Dictionary<Location, Transform[][]> _known = new Dictionary<Location, Transform[][]>();

        /// <summary>The same, rebuilt on each look and swapped in.</summary>
        private static Dictionary<Location, Transform[][]> _seen = new Dictionary<Location, Transform[][]>();

        /// <summary>The range <see cref="Range"/> found from the beacon prefabs.</summary>
        private static float _range;

        /// <summary>The range the config last asked for, so a change is announced once.</summary>
        private static float _asked;

        /// <summary>What the pings are for now, to be said again when it changes.</summary>
        private static int _targetKind = -1;

        /// <summary>What the pings were last said to be for.</summary>
        private static int _saidKind = -1;

        /// <summary>Seconds after the last announcement before a changed kind is said.</summary>
        private const float AnnounceAfter = 5f;

        /// <summary>Failures in a row before the search is put aside.</summary>
        private const int MaxFailures = 10;

        /// <summary>The gap between lines about a run of them.</summary>
        private const float FailLogEvery = 30f;

        /// <summary>How long the search is put aside after a run of failures.</summary>
        private const float GiveUpFor = 300f;
    }
}
