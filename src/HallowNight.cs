/*
 * Runs the October night on the server, checked at most every two seconds: hordes rise after dusk
 * and the Hallow King is raised once a night when the feature is on, unlocked and the world is
 * past its first days. Tick passes only on the server with every manager present, and catches
 * errors so the next look can try again. Server first checks whether the tracked King still lives,
 * then follows him and handles dusk, dawn and the start of each night. King asks HallowNightMath
 * for a refusal reason and then searches for a spot through Place, trying a shrine first and then
 * a ring. The fields _king, _gone, _goneNight and Walked are written by Watch and Left and read
 * back through Standing and Rested.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The October night on the server: waves of the dead after dusk, and once on a settled night the Hallow King, raised near a shrine or in a ring around a player.
    /// </summary>
    internal static class HallowNight
    {
        internal static Synced<bool> Enabled;
        internal static Synced<bool> Always;

        /// <summary>
        /// Night number last seen; int.MinValue means none yet, so the first night seen always
        /// counts as new.
        /// </summary>
        private static int _night = int.MinValue;
        internal static Vector3 LastSpot;
        internal static Vector3 LastHome;
        private static ZDOID _king = ZDOID.None;
        /// <summary>
        /// Server time in seconds when the King last fell; -1 means never, which Cooled treats as
        /// rested.
        /// </summary>
        private static double _gone = -1d;
        /// <summary>
        /// Night he fell on; int.MinValue equals HallowNightMath.NoNight, so Rested then leans on
        /// the cooldown alone.
        /// </summary>
        private static int _goneNight = int.MinValue;

        // Kings that walked off unbeaten; their passing starts no rest.
        private static readonly HashSet<ZDOID> Walked = new HashSet<ZDOID>();
        /// <summary>
        /// Time.time when the current night was first seen; the King waits KingDelay seconds past
        /// it.
        /// </summary>
        private static float _nightStart;

        private static float _next;
        internal const float LeaveReach = 200f;
        internal const float LeaveAfter = 300f;
        internal const float DawnReach = 40f;
        internal const float WardClear = 10f;
        internal const float KingDelay = 10f;
        private static bool _wasNight;
        /// <summary>
        /// Set when a King rises and cleared on each new night, so a natural rise happens at most
        /// once a night unless forced.
        /// </summary>
        private static bool _kingTonight;
        /// <summary>
        /// Outcome of the last King call: empty when he rose, otherwise a refusal reason or a code
        /// such as "noground".
        /// </summary>
        internal static string LastKing = "";
        private const float LookEvery = 2f;
        private const int Tries = 32;
        /// <summary>
        /// Reused buffer that ServerFar.Around fills for Shrine, emptied after each search.
        /// </summary>
        private static readonly List<ZDO> Seen = new List<ZDO>();

        internal static bool Date
        {
            get => HallowNightMath.HallowDate(DateTime.UtcNow, DateTime.Now);
        }

        internal static bool Switched
        {
            get => Enabled != null && Enabled.Value;
        }

        internal static bool Forced
        {
            get => Always != null && Always.Value;
        }

        internal static bool On
        {
            // Needs HallowHunt on and the switch on, then either Always or the date.
            get => HallowNightMath.Active(HallowHunt.On, Switched, Forced, Date);
        }

        internal static bool Unlocked
        {
            get => BossProgress.On || HallowHunt.Unlocked;
        }

        internal static ZDOID KingId
        {
            get => _king;
        }

        internal static double GoneAt
        {
            get => _gone;
        }

        internal static void Tick()
        {
            if (Time.time < _next)
            {
                return;
            }

            _next = Time.time + LookEvery;
            if (ZNet.instance == null || !ZNet.instance.IsServer() || EnvMan.instance == null || ZNetScene.instance == null || ZDOMan.instance == null)
            {
                return;
            }

            try
            {
                Server();
            }
            catch (Exception error)
            {
                Plugin.Log.LogWarning("Hallow night: the server watch tripped this time and looks again in a moment: " + error.Message);
            }
        }

        private static void Server()
        {
            // Watch runs before the day check, so a King who falls by day still has his rest
            // recorded.
            Watch();
            HallowKingWhere.Follow();
            if (!EnvMan.IsNight())
            {
                // Dawn fires only on the first look after night ends, not on every look by day.
                if (_wasNight)
                {
                    HallowHorde.Dawn();
                }

                _wasNight = false;
                return;
            }

            // Set even when the feature is off or locked, so Dawn is still called at the next
            // daybreak.
            _wasNight = true;
            if (!On || !Unlocked)
            {
                return;
            }

            int day = EnvMan.instance.GetDay();
            // Because NightOf counts before midday as the night before, day 5 at 0.9 and day 6 at
            // 0.1 are both night 5, and midnight does not restart the night.
            int night = HallowNightMath.NightOf(day, EnvMan.instance.GetDayFraction());
            if (night != _night)
            {
                _night = night;
                _nightStart = Time.time;
                _kingTonight = false;
                HallowHorde.NewNight();
            }

            // On days 0 to 2 nothing rises, though the new-night state above is still reset.
            if (!HallowNightMath.Settled(day))
            {
                return;
            }

            HallowHorde.Waves(Time.time, false, 0L);
            // The King comes only after the first waves have had KingDelay seconds, here 10.
            if (!_kingTonight && Time.time - _nightStart >= KingDelay)
            {
                King(false);
            }
        }

        internal static void Reset()
        {
            _night = int.MinValue;
            _kingTonight = false;
            _king = ZDOID.None;
            _gone = -1d;
            _goneNight = int.MinValue;
            _next = 0f;
            Walked.Clear();
            LastKing = "";
            HallowHorde.NewNight();
        }

        internal static bool Dawned(Vector3 at)
        {
            // True only by day with no player within DawnReach, 40 m.
            return !EnvMan.IsNight() && !ServerFar.PlayerNear(at, DawnReach);
        }

        private static void Watch()
        {
            if (_king.IsNone())
            {
                return;
            }

            // A missing or invalid object, or health at or below zero, counts as gone; an unset
            // health reads as 1, so alive.
            ZDO zdo = ZDOMan.instance.GetZDO(_king);
            if (zdo != null && zdo.IsValid() && zdo.GetFloat(ZDOVars.s_health, 1f) > 0f)
            {
                return;
            }

            // Remove both tells whether he walked off and drops the id so the set does not keep
            // it.
            bool walked = Walked.Remove(_king);
            _king = ZDOID.None;
            if (walked)
            {
                Plugin.Log.LogInfo("Hallow night: the Hallow King walked off unbeaten, so he needs no rest and walks again on the next night.");
                return;
            }

            _gone = ZNet.instance.GetTimeSeconds();
            // Records the night he fell on, so Rested lets him return once a later night begins.
            _goneNight = EnvMan.instance != null ? HallowNightMath.NightOf(EnvMan.instance.GetDay(), EnvMan.instance.GetDayFraction()) : int.MinValue;
            Plugin.Log.LogInfo("Hallow night: the Hallow King fell, and he rests until the next night.");
        }

        internal static void Left(ZDOID id)
        {
            if (id.IsNone())
            {
                return;
            }

            // Once the set holds more than 64 ids it is emptied whole before the new one is added.
            if (Walked.Count > 64)
            {
                Walked.Clear();
            }

            Walked.Add(id);
        }

        internal static int Standing()
        {
            // Takes the largest of the watched count, the living Kings counted here and 1 if one
            // is tracked; with 0 watched, two alive and one tracked it gives 2.
            int watched = HallowKingPowers.Watched;
            List<Character> alive = HallowKingLife.Living;
            int live = 0;
            for (int i = 0; i < alive.Count; i++)
            {
                if (alive[i] != null && !alive[i].IsDead())
                {
                    live++;
                }
            }

            watched = Mathf.Max(watched, live);
            if (!_king.IsNone())
            {
                watched = Mathf.Max(watched, 1);
            }

            return watched;
        }

        internal static string King(bool force, Vector3? near = null)
        {
            if (!HallowKing.Ready)
            {
                LastKing = "nomodel";
                return LastKing;
            }

            // Clears a King who has just fallen before Standing is counted.
            Watch();
            int day = EnvMan.instance.GetDay();
            double now = ZNet.instance.GetTimeSeconds();
            int tonight = HallowNightMath.NightOf(day, EnvMan.instance.GetDayFraction());
            // Force skips the first-days, rest and once-tonight checks but never the standing one;
            // with a 1800 s day he fell 600 s ago, so he needs 900 s unless a later night has
            // begun.
            string refused = HallowNightMath.KingRefusal(force || HallowNightMath.Settled(day), force || HallowNightMath.Rested(now, _gone, EnvMan.instance.m_dayLengthSec, tonight, _goneNight), Standing(), !force && _kingTonight);
            if (!string.IsNullOrEmpty(refused))
            {
                LastKing = refused;
                return refused;
            }

            Vector3 point;
            Vector3 home;
            if (!Place(near, out point, out home))
            {
                LastKing = "noground";
                return LastKing;
            }

            ZDOID born = HallowKing.RaiseNight(point, home);
            if (born.IsNone())
            {
                LastKing = "failed";
                return LastKing;
            }

            _king = born;
            _kingTonight = true;
            LastSpot = point;
            LastHome = home;
            LastKing = "";
            HallowKingWhere.Risen(born, point, 1);
            return LastKing;
        }

        private static bool Place(Vector3? near, out Vector3 spot, out Vector3 home)
        {
            List<Vector3> spots = new List<Vector3>();
            // A given point is the only candidate; otherwise each living player who is not
            // underground (above y 1000) and not afloat.
            if (near != null)
            {
                spots.Add(near.Value);
            }
            else
            {
                foreach (ServerFar.Seen seen in ServerFar.Players())
                {
                    if (!seen.Dead && !HallowNightMath.Underground(seen.Position.y) && !HallowKing.Afloat(seen.Position))
                    {
                        spots.Add(seen.Position);
                    }
                }
            }

            if (spots.Count == 0)
            {
                spot = Vector3.zero;
                home = Vector3.zero;
                return false;
            }

            // Starts at a random candidate and wraps, so each is tried once; with three and turn 2
            // the order is 2, 0, 1. The candidate itself becomes home.
            int turn = UnityEngine.Random.Range(0, spots.Count);
            for (int j = 0; j < spots.Count; j++)
            {
                Vector3 from = spots[(turn + j) % spots.Count];
                if (Shrine(from, out spot))
                {
                    home = from;
                    return true;
                }

                if (Ring(from, out spot))
                {
                    home = from;
                    return true;
                }
            }

            spot = Vector3.zero;
            home = Vector3.zero;
            return false;
        }

        private static bool Clear(Vector3 at)
        {
            // Dry ground, no ward within WardClear (10 m) and outside any location.
            return HallowKing.Dry(at) && !ServerFar.WardNear(at, WardClear) && !ServerFar.InLocation(at);
        }

        private static bool Shrine(Vector3 from, out Vector3 spot)
        {
            int prefab = "MP_HallowShrine".GetStableHashCode();
            Vector3 carrion = Vector3.zero;
            bool found = false;
            // Around may return objects beyond the radius on the ground plane, so the XZ distance
            // is checked again and the first shrine within KingMost wins.
            ServerFar.Around(from, HallowNightMath.KingMost, Seen);
            foreach (ZDO zdo in Seen)
            {
                if (zdo != null && zdo.IsValid() && zdo.GetPrefab() == prefab && Utils.DistanceXZ(zdo.GetPosition(), from) <= HallowNightMath.KingMost)
                {
                    carrion = zdo.GetPosition();
                    found = true;
                    break;
                }
            }

            Seen.Clear();
            spot = carrion;
            if (!found)
            {
                return false;
            }

            // Up to four landings near the shrine, each needing clear ground and no player within
            // 25 m.
            for (int i = 0; i < 4; i++)
            {
                Vector3 point;
                if (HallowKing.Landing(carrion, out point) && Clear(point) && !ServerFar.PlayerNear(point, 25f))
                {
                    spot = point;
                    return true;
                }
            }

            return false;
        }

        private static bool Ring(Vector3 from, out Vector3 spot)
        {
            for (int i = 0; i < Tries; i++)
            {
                // Sine feeds x and cosine z, so angle 0 points along +z; 32 tries at 80 to 160 m.
                float angle = UnityEngine.Random.Range(0f, 360f) * Mathf.Deg2Rad;
                float distance = UnityEngine.Random.Range(HallowNightMath.KingLeast, HallowNightMath.KingMost);
                Vector3 point = from + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * distance;
                // No player may be closer than 79 m, so the King never appears inside the inner
                // ring of any other player.
                if (Clear(point) && !ServerFar.PlayerNear(point, HallowNightMath.KingLeast - 1f))
                {
                    // Placed half a metre above the ground height at that spot.
                    point.y = ServerFar.Ground(point) + 0.5f;
                    spot = point;
                    return true;
                }
            }

            spot = from;
            return false;
        }

        internal static void Command(string[] args, Action<string> print)
        {
            if (!HallowHunt.On)
            {
                print(Loc.T("hallow_king_cmd_off"));
                return;
            }

            Player me = Player.m_localPlayer;
            Vector3 point = me != null ? me.transform.position : Vector3.zero;
            // The local player's position, or the origin without one, goes to the server; false
            // means no server took the request.
            if (!HallowKingSummon.Ask(ZDOID.None, point, 4))
            {
                print(Loc.T("hallow_king_cmd_noserver"));
            }
        }

        internal static void Admin(long sender, Vector3 point)
        {
            if (!AdminPanel.IsAdmin(sender))
            {
                HallowKingSummon.Say(sender, "admin_not_admin");
                return;
            }

            if (!HallowHunt.On)
            {
                HallowKingSummon.Say(sender, "hallow_king_cmd_off");
                return;
            }

            // Marks the night as seen, so hordes raised by day are still cleared by Dawn on the
            // next look.
            _wasNight = _wasNight || EnvMan.IsNight();
            int rose = HallowHorde.Waves(Time.time, true, sender);
            // Forced at the admin's point; a King still standing is the one refusal force cannot
            // pass, which gets its own message below.
            string refused = King(true, point);
            Plugin.Log.LogInfo("Hallow night: an admin, peer " + sender + ", started it at " + point.ToString("F0") + ": " + rose + " of the dead, and the King " + (string.IsNullOrEmpty(refused) ? "rises" : "stays away (" + refused + ")") + ".");
            HallowKingSummon.Say(sender, "hallow_night_cmd_up", rose.ToString());
            if (refused == HallowNightMath.Standing)
            {
                HallowKingSummon.Say(sender, "hallow_shrine_already");
            }
        }
    }
}
