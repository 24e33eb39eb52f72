/*
 * Raises waves of hostile dead around players on the server, tracks them and clears them at dawn.
 * Waves goes through each living player and keeps a per-peer tally of waves raised and when the
 * next one is allowed. For each player that is due, Wave sizes the wave from nearby players and
 * still-standing horde members. Rise then places creatures in a ring on dry ground, tags each
 * network object with MP_HallowHorde and records its id in Raised. Standing, Is and the dawn sweep
 * all read that same tag. Prune drops dead entries before each wave, and Dawn destroys every
 * tracked or swept tagged object and resets the tallies.
 */
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class HallowHorde
    {
        /// <summary>
        /// Ids of creatures spawned by Rise. Running and Count read its size, so they only shrink
        /// when Prune runs inside Waves or when Dawn clears it.
        /// </summary>
        private static readonly List<ZDOID> Raised = new List<ZDOID>();
        /// <summary>
        /// Keyed by peer id. Waves creates entries as needed, and NewNight and Dawn wipe them.
        /// </summary>
        private static readonly Dictionary<long, Tally> Tallies = new Dictionary<long, Tally>();
        /// <summary>
        /// Shared scratch list filled by ServerFar.Around and cleared after each use, so the next
        /// caller starts empty.
        /// </summary>
        private static readonly List<ZDO> Seen = new List<ZDO>();

        private sealed class Tally
        {
            /// <summary>
            /// How many waves this peer has had since the tallies were last cleared.
            /// </summary>
            public int Waves;
            /// <summary>
            /// Time before which no new wave is due unless forced, on the same clock as the now
            /// given to Waves.
            /// </summary>
            public float Next;
        }

        internal const float CrowdReach = 50f;
        internal const float SweepReach = 120f;

        /// <summary>
        /// Total raised by the latest server-side Waves call, including zero when nobody was due.
        /// </summary>
        internal static int LastWave;
        /// <summary>
        /// Running count of horde messages sent by Tell. Nothing here resets it.
        /// </summary>
        internal static int Told;

        internal static bool Running { get { return Raised.Count > 0; } }
        internal static int Count { get { return Raised.Count; } }

        internal static void Init() { }
        internal static void Register() { }

        internal static void Tick()
        {
        }

        internal static bool Around(Vector3 point)
        {
            return Standing(point, CrowdReach) > 0;
        }

        internal static bool Is(Character character)
        {
            // A null character, a missing view or an invalid view all give false.
            ZNetView view = character != null ? character.GetComponent<ZNetView>() : null;
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            return zdo != null && zdo.GetInt("MP_HallowHorde", 0) != 0;
        }

        internal static void NewNight()
        {
            // Only the tallies are reset. Creatures already raised stay tracked in Raised.
            Tallies.Clear();
        }

        /// <summary>
        /// Counts tagged objects within reach whose health is above zero. A missing health value
        /// defaults to 1, so it counts as alive. Distance is checked on the XZ plane, so height
        /// differences never exclude anything.
        /// </summary>
        internal static int Standing(Vector3 point, float reach)
        {
            int count = 0;
            ServerFar.Around(point, reach, Seen);
            foreach (ZDO zdo in Seen)
            {
                if (zdo == null || !zdo.IsValid()) { continue; }
                if (zdo.GetInt("MP_HallowHorde", 0) == 0) { continue; }
                if (zdo.GetFloat(ZDOVars.s_health, 1f) <= 0f) { continue; }
                if (Utils.DistanceXZ(zdo.GetPosition(), point) > reach) { continue; }
                count++;
            }
            Seen.Clear();
            return count;
        }

        /// <summary>
        /// Pass now as the current time. force skips the WaveDue check, and a nonzero only limits
        /// the pass to that one peer. Returns how many creatures rose in total, and returns 0 off
        /// the server.
        /// </summary>
        internal static int Waves(float now, bool force, long only)
        {
            if (ZNetScene.instance == null || ZNet.instance == null || !ZNet.instance.IsServer()) { return 0; }
            // Runs first so Running and Count reflect only living raised creatures.
            Prune();
            int raised = 0;
            List<ServerFar.Seen> all = ServerFar.Players();
            for (int i = 0; i < all.Count; i++)
            {
                ServerFar.Seen one = all[i];
                if (one.Dead) { continue; }
                if (only != 0L && one.Peer != only) { continue; }

                Tally tally;
                if (!Tallies.TryGetValue(one.Peer, out tally))
                {
                    tally = new Tally();
                    Tallies[one.Peer] = tally;
                }
                // The tally advances even when Wave raises nothing (underground, afloat, no room
                // or no spot), so a failed try still uses up a wave. For example, now 300 sets
                // Next to 390.
                bool due = force || HallowNightMath.WaveDue(tally.Waves, now, tally.Next);
                if (!due) { continue; }
                tally.Waves++;
                tally.Next = now + 90f;

                int did = Wave(one, all);
                raised += did;
                // A player is told only when at least one creature rose near them.
                if (did > 0) { Tell(one.Peer); }
            }
            LastWave = raised;
            return raised;
        }

        private static int Wave(ServerFar.Seen one, List<ServerFar.Seen> players)
        {
            Vector3 at = one.Position;
            if (HallowNightMath.Underground(at.y) || HallowKing.Afloat(at)) { return 0; }

            // The player at the centre is in the list too, so crowd is at least 1 for a living
            // player.
            int crowd = 0;
            for (int j = 0; j < players.Count; j++)
            {
                if (players[j].Dead) { continue; }
                if (Utils.DistanceXZ(players[j].Position, at) > CrowdReach) { continue; }
                crowd++;
            }
            int allowance = HallowKing.MinionLimit;
            int standing = Standing(at, CrowdReach);
            // HordeRoom combines the minion limit, nearby players, standing horde and the constant
            // 4 into a spawn count. Zero or less raises nothing.
            int many = HallowNightMath.HordeRoom(allowance, crowd, standing, 4);
            return many <= 0 ? 0 : Rise(at, many);
        }

        internal static string Pick(int index)
        {
            // Even indices give Skeleton and odd ones Greydwarf, so a wave of three is Skeleton,
            // Greydwarf, Skeleton.
            return index % 2 == 0 ? "Skeleton" : "Greydwarf";
        }

        /// <summary>
        /// Tries distances 25, 30, 35, 40 and 45 along the angle; the 45.01 bound keeps 45 in
        /// despite float steps. The first point that is dry, has no ward within 2 and no player
        /// within 15 is lifted to 0.2 above the ground. If none qualifies, it returns false with
        /// the centre.
        /// </summary>
        private static bool Spot(Vector3 centre, float angle, out Vector3 spot)
        {
            Vector3 outward = new Vector3(Mathf.Sin(angle * Mathf.Deg2Rad), 0f, Mathf.Cos(angle * Mathf.Deg2Rad));
            for (float step = 25f; step <= 45.01f; step += 5f)
            {
                Vector3 at = centre + outward * step;
                if (!HallowKing.Dry(at)) { continue; }
                if (ServerFar.WardNear(at, 2f)) { continue; }
                if (ServerFar.PlayerNear(at, 15f)) { continue; }
                at.y = ServerFar.Ground(at) + 0.2f;
                spot = at;
                return true;
            }
            spot = centre;
            return false;
        }

        private static int Rise(Vector3 centre, int many)
        {
            // A random start with even spacing: many 4 and start 10 give angles 10, 100, 190 and
            // 280.
            float start = Random.Range(0f, 360f);
            int done = 0;
            for (int i = 0; i < many; i++)
            {
                Vector3 spot;
                // A direction with no usable spot is skipped, so fewer than many can rise. Pick
                // still uses i, so the creature types keep alternating by slot.
                if (!Spot(centre, start + i * (360f / many), out spot)) { continue; }

                GameObject prefab = ZNetScene.instance.GetPrefab(Pick(i));
                if (prefab == null) { continue; }

                GameObject spawned = Object.Instantiate(prefab, spot, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
                ZNetView view = spawned != null ? spawned.GetComponent<ZNetView>() : null;
                if (view == null || !view.IsValid()) { continue; }

                // The tag is set straight after spawning so Is, Standing and the dawn sweep
                // recognise the creature.
                view.GetZDO().Set("MP_HallowHorde", 1);
                Raised.Add(view.GetZDO().m_uid);

                Character character = spawned.GetComponent<Character>();
                if (character != null)
                {
                    character.m_group = "MP_HallowKing";
                }
                MonsterAI ai = spawned.GetComponent<MonsterAI>();
                if (ai != null)
                {
                    ai.SetHuntPlayer(true);
                }
                HallowKingPowers.Puff(BossFx.Pick(HallowKingPowers.Ground), spot);
                done++;
            }
            if (done > 0)
            {
                Plugin.Detail("Hallow night: " + done + " of the dead rise near " + centre.ToString("F0") + ".");
            }
            return done;
        }

        private static void Tell(long peer)
        {
            // Without the RPC instance, no message is sent and Told stays unchanged.
            if (ZRoutedRpc.instance == null) { return; }
            Told++;
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, "ShowMessage", new object[] { (int)MessageHud.MessageType.Center, Loc.Token("hallow_night_horde") });
        }

        private static void Prune()
        {
            if (ZDOMan.instance == null) { return; }
            // Removes ids whose object is gone, invalid or at zero health or below.
            Raised.RemoveAll(id => !Alive(ZDOMan.instance.GetZDO(id)));
        }

        private static bool Alive(ZDO zdo)
        {
            return zdo != null && zdo.IsValid() && zdo.GetFloat(ZDOVars.s_health, 1f) > 0f;
        }

        /// <summary>
        /// First gathers the valid objects behind Raised and clears Raised. It then sweeps
        /// SweepReach around each player for tagged objects not yet gathered. Each one is destroyed
        /// with a ground puff, the tallies are cleared and the count is returned. Tracked objects
        /// are gathered whatever their health.
        /// </summary>
        internal static int Dawn()
        {
            if (ZDOMan.instance == null) { return 0; }
            List<ZDO> doomed = new List<ZDO>();
            foreach (ZDOID id in Raised)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(id);
                if (zdo != null && zdo.IsValid()) { doomed.Add(zdo); }
            }
            Raised.Clear();
            // The sweep sits in a try, so if it throws, everything gathered so far is still
            // destroyed below.
            try
            {
                List<ServerFar.Seen> all = ServerFar.Players();
                for (int i = 0; i < all.Count; i++)
                {
                    ServerFar.Around(all[i].Position, SweepReach, Seen);
                    foreach (ZDO zdo in Seen)
                    {
                        if (zdo == null || !zdo.IsValid()) { continue; }
                        if (zdo.GetInt("MP_HallowHorde", 0) == 0) { continue; }
                        // Skips objects already gathered so none is destroyed twice.
                        if (doomed.Contains(zdo)) { continue; }
                        doomed.Add(zdo);
                    }
                    Seen.Clear();
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Hallow night: the dawn sweep for the dead missed a spot and tries again next " + "dawn: " + e.Message);
            }
            for (int i = 0; i < doomed.Count; i++)
            {
                HallowKingPowers.Puff(BossFx.Pick(HallowKingPowers.Ground), doomed[i].GetPosition());
                ServerFar.Destroy(doomed[i]);
            }
            Tallies.Clear();
            if (doomed.Count > 0)
            {
                Plugin.Log.LogInfo("Hallow night: dawn, and " + doomed.Count + " of the dead crumble back into the ground.");
            }
            return doomed.Count;
        }
    }
}
