/*
 * Moves a placed piece on behalf of a player, with the server deciding each request over routed
 * RPCs. A client calls Send with the piece's current and wanted pose. On the server, HeardMove
 * reads it and Check runs ordered gates that return a reason key, or null when the move may go
 * ahead. Move then rewrites the ZDO, the sender gets a ResultCall reply and every peer gets a
 * MovedCall broadcast. Peers put each broadcast pose in Queue, and Tick rebuilds the piece's view
 * once its ZDO reaches that pose or the wait runs out. LastMove and Queue are cleared at Game
 * start and ZNet shutdown, and any exception in Tick sets _broken, which keeps On false
 * afterwards.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    [HarmonyPatch]
    internal static class Glue
    {
        /// <summary>
        /// A null setting counts as off in On.
        /// </summary>
        internal static Synced<bool> Enabled;

        /// <summary>
        /// Read only through Mode, which turns any unknown value into Own.
        /// </summary>
        internal static Synced<string> Who;

        internal static Synced<float> Reach;

        /// <summary>
        /// Time.time of the last request per sender peer that got past Check's number checks, used
        /// to pace requests.
        /// </summary>
        private static readonly Dictionary<long, float> LastMove = new Dictionary<long, float>();

        /// <summary>
        /// Broadcast poses waiting for the local ZDO to catch up; HeardMoved stops adding at 1000
        /// entries.
        /// </summary>
        private static readonly List<Waiting> Queue = new List<Waiting>();

        /// <summary>
        /// Set only by Tick's catch; nothing in this class clears it, so On stays false from then
        /// on.
        /// </summary>
        private static bool _broken;

        /// <summary>
        /// When true, admins get no bypass in Check and go through the mode, owner, ward and place
        /// gates like anyone else.
        /// </summary>
        internal static bool PilotNotAdmin;

        private sealed class Waiting
        {
            public ZDOID Id;

            public Vector3 Place;

            public Quaternion Turn;

            /// <summary>
            /// Time.time deadline; once it passes, Tick handles the entry even if the ZDO never
            /// matched Place and Turn.
            /// </summary>
            public float Until;
        }

        internal static bool On
        {
            get { return Enabled != null && Enabled.Value && !_broken; }
        }

        internal static float MoveReach
        {
            // Clamped through GlueMath.Reach, e.g. a setting of 100 gives 64, 1 gives 4 and no
            // setting gives 32.
            get { return GlueMath.Reach(Reach != null ? Reach.Value : GlueMath.ReachDefault); }
        }

        internal static string Mode
        {
            get
            {
                string wanted = Who != null ? Who.Value : Own;
                // The comparison is exact and case-sensitive, so any other spelling falls back to
                // Own.
                if (wanted == WhereYouBuild || wanted == AdminsOnly) { return wanted; }
                return Own;
            }
        }

        internal static int Waits
        {
            get { return Queue.Count; }
        }

        internal const string Own = "Your own pieces";

        internal const string WhereYouBuild = "Pieces where you may build";

        internal const string AdminsOnly = "Admins only";

        internal const string MoveCall = "MP_GlueMove";

        internal const string ResultCall = "MP_GlueResult";

        internal const string MovedCall = "MP_GlueMoved";

        internal const string RevKey = "MP_GlueRev";

        internal const float WaitSeconds = 8f;

        /// <summary>
        /// Upper bound on PieceRespawn.Rebuild calls in one Tick; entries that are dropped without
        /// a rebuild do not count toward it.
        /// </summary>
        internal const int RebuildsAFrame = 50;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Game), "Start")]
        private static void Listen()
        {
            // Cleared before registering so that pacing times and pending poses from an earlier
            // session do not carry over.
            LastMove.Clear();
            Queue.Clear();
            if (ZRoutedRpc.instance == null) { return; }
            try
            {
                ZRoutedRpc.instance.Register<ZPackage>(MoveCall, HeardMove);
                ZRoutedRpc.instance.Register<ZPackage>(ResultCall, HeardResult);
                ZRoutedRpc.instance.Register<ZPackage>(MovedCall, HeardMoved);
            }
            catch (Exception e)
            {
                // The failure is logged and not rethrown, so Game.Start carries on without these
                // handlers.
                CysaRa.Plugin.Log.LogWarning("Grab and glue could not talk to the server this session: " + e.Message);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        private static void ForgetOnShutdown()
        {
            LastMove.Clear();
            Queue.Clear();
            GrabCarry.Forget();
            BuildUndo.Forget();
        }

        /// <summary>
        /// Verdicts from Judge keyed by the stable hash of the prefab name; filled lazily and never
        /// cleared in this class.
        /// </summary>
        private static readonly Dictionary<int, bool> Kinds = new Dictionary<int, bool>();

        internal static bool Movable(GameObject prefab)
        {
            if (prefab == null) { return false; }
            int key = Utils.GetPrefabName(prefab).GetStableHashCode();
            bool seen;
            if (Kinds.TryGetValue(key, out seen)) { return seen; }
            bool made = Judge(prefab);
            Kinds[key] = made;
            return made;
        }

        /// <summary>
        /// Refuses tool pieces, ground and terrain pieces, physics and vehicle objects, portals,
        /// wards, beds, plants, items and characters, as well as the special pieces recognised by
        /// BuildSites, FlowingWater, RuneHearth and Vetr.ForPiece.
        /// </summary>
        private static bool Judge(GameObject prefab)
        {
            Piece piece = prefab.GetComponent<Piece>();
            if (piece == null || piece.m_repairPiece || piece.m_removePiece || piece.m_waterPiece
                || piece.m_groundPiece || piece.m_cultivatedGroundOnly || piece.m_vegetationGroundOnly
                || piece.m_onlyInTeleportArea) { return false; }
            // The true argument makes GetComponentInChildren also search inactive children.
            if (prefab.GetComponent<Rigidbody>() != null || prefab.GetComponentInChildren<Ship>(true) != null
                || prefab.GetComponent<Vagon>() != null || prefab.GetComponentInChildren<TeleportWorld>(true) != null) { return false; }
            if (prefab.GetComponentInChildren<PrivateArea>(true) != null || prefab.GetComponentInChildren<Bed>(true) != null
                || prefab.GetComponent<TerrainOp>() != null || prefab.GetComponent<TerrainModifier>() != null
                || prefab.GetComponent<Plant>() != null) { return false; }
            if (prefab.GetComponent<ShipyardPiece>() != null || BuildSites.IsBoard(piece) || FlowingWater.IsSourcePiece(piece)
                || RuneHearth.IsHearth(piece) || Vetr.ForPiece(Utils.GetPrefabName(prefab)) != null) { return false; }
            return prefab.GetComponent<ItemDrop>() == null && prefab.GetComponent<Character>() == null;
        }

        internal static bool Busy(ZDO zdo)
        {
            // A null or invalid ZDO counts as busy, as does one flagged MP_Plan, linked through
            // MP_deck_hull, or marked in use.
            return zdo == null || !zdo.IsValid() || zdo.GetBool("MP_Plan", false)
                || zdo.GetZDOID("MP_deck_hull") != ZDOID.None || zdo.GetBool(ZDOVars.s_inUse, false);
        }

        internal static void Send(int request, ZDOID id, Vector3 from, Quaternion fromTurn, Vector3 to, Quaternion toTurn)
        {
            // The write order must match the reads in HeardMove: request, id, old position and
            // rotation, new position and rotation.
            ZPackage package = new ZPackage();
            package.Write(request);
            package.Write(id);
            package.Write(from);
            package.Write(fromTurn);
            package.Write(to);
            package.Write(toTurn);
            ZRoutedRpc.instance.InvokeRoutedRPC(MoveCall, package);
        }

        private static void HeardMove(long sender, ZPackage pkg)
        {
            // Only the server acts on a move; other peers ignore it.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) { return; }
            // These defaults let a reply still be built when reading throws partway, e.g. id stays
            // ZDOID.None.
            int request = 0;
            ZDOID id = ZDOID.None;
            Vector3 to = Vector3.zero;
            Quaternion toTurn = Quaternion.identity;
            string answer;
            ZPackage reply;
            try
            {
                request = pkg.ReadInt();
                id = pkg.ReadZDOID();
                Vector3 from = pkg.ReadVector3();
                Quaternion fromTurn = pkg.ReadQuaternion();
                to = pkg.ReadVector3();
                toTurn = pkg.ReadQuaternion();
                answer = Check(sender, id, from, fromTurn, to, toTurn);
                if (answer == null)
                {
                    Move(ZDOMan.instance.GetZDO(id), to, toTurn);
                    CysaRa.Plugin.Log.LogInfo("Grab and glue moved " + id + " for " + sender + " to " + to + ".");
                }
            }
            catch (Exception e)
            {
                // Any exception, whether from a short package or from Move itself, is reported
                // back as grab_failed.
                answer = "grab_failed";
                ServerFar.Warn("A grab and glue move could not be done", e);
            }
            reply = new ZPackage();
            reply.Write(request);
            // A null answer is sent as the empty string, which HeardResult turns back into null,
            // meaning success.
            reply.Write(answer ?? "");
            reply.Write(id);
            reply.Write(to);
            reply.Write(toTurn);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, ResultCall, reply);
            if (answer == null)
            {
                ZPackage word = new ZPackage();
                // A count of one matches the leading count that HeardMoved reads, and target 0L
                // sends the broadcast to every peer.
                word.Write(1);
                word.Write(id);
                word.Write(to);
                word.Write(toTurn);
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, MovedCall, word);
            }
        }

        /// <summary>
        /// Returns the first failing reason key, or null to allow the move, so the order of the
        /// gates decides which reason the player sees.
        /// </summary>
        internal static string Check(long sender, ZDOID id, Vector3 from, Quaternion fromTurn, Vector3 to, Quaternion toTurn)
        {
            if (!On) { return "grab_off"; }
            if (!GlueMath.Finite(from.x, from.y, from.z, to.x, to.y, to.z)
                || !GlueMath.Unit(toTurn.x, toTurn.y, toTurn.z, toTurn.w)
                || !GlueMath.Unit(fromTurn.x, fromTurn.y, fromTurn.z, fromTurn.w)) { return "grab_failed"; }
            float now = Time.time;
            float at;
            // With Gap 0.5, a last request at 10.0 makes one at 10.3 grab_slow and one at 10.5
            // allowed; a clock that went backwards also passes.
            if (LastMove.TryGetValue(sender, out at) && !GlueMath.Paced(now, at, GlueMath.Gap)) { return "grab_slow"; }
            // Stamped before the identity and permission gates, so a request those gates refuse
            // still counts toward pacing.
            LastMove[sender] = now;
            long playerId;
            Vector3 pilot;
            if (!ServerFar.PlayerIdOf(sender, out playerId, out pilot)) { return "grab_failed"; }
            ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
            if (zdo == null || !zdo.IsValid()) { return "grab_gone"; }
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
            if (!Movable(prefab)) { return "grab_not_this"; }
            if (Busy(zdo)) { return "grab_in_use"; }
            Vector3 at2 = zdo.GetPosition();
            Quaternion now2 = zdo.GetRotation();
            // The client's idea of the old pose must be within 0.05 m and 2 degrees of the stored
            // pose; otherwise the piece moved since the client read it.
            if (!GlueMath.Same(at2.x, at2.y, at2.z, now2.x, now2.y, now2.z, now2.w,
                from.x, from.y, from.z, fromTurn.x, fromTurn.y, fromTurn.z, fromTurn.w)) { return "grab_changed"; }
            float reach = MoveReach;
            // All three spans must fit: piece to target, player to target and player to piece.
            // With reach 32, a piece 20 m away moved another 20 m outward fails on player to
            // target (40 m).
            if (Vector3.Distance(at2, to) > reach || Vector3.Distance(pilot, to) > reach
                || Vector3.Distance(pilot, at2) > reach) { return "grab_far"; }
            // An unloaded target area also gives grab_far, except on a dedicated server, which
            // skips this gate.
            if (!TargetReady(to)) { return "grab_far"; }
            if (!PilotNotAdmin && AdminPanel.IsAdmin(sender)) { return null; }
            string who = Mode;
            if (who == AdminsOnly) { return "grab_admins"; }
            long owner = zdo.GetLong(ZDOVars.s_creator, 0L);
            // Pieces with no creator are refused in every mode that reaches this gate.
            if (owner == 0L) { return "grab_world"; }
            // In WhereYouBuild mode ownership is not checked, and only the ward gate below limits
            // the move.
            if (who == Own && owner != playerId) { return "grab_not_yours"; }
            // Both the old and the new spot must pass the ward check.
            if (!ServerFar.WardAllows(at2, playerId, null) || !ServerFar.WardAllows(to, playerId, null)) { return "grab_ward"; }
            if (ServerFar.InLocation(to)) { return "grab_place"; }
            if (to.y > GlueMath.Highest || at2.y > GlueMath.Highest) { return "grab_place"; }
            return null;
        }

        internal static bool TargetReady(Vector3 to)
        {
            return ServerFar.Loaded(to) || (ZNet.instance != null && ZNet.instance.IsDedicated());
        }

        private static void Move(ZDO zdo, Vector3 to, Quaternion toTurn)
        {
            // Takes ownership for the server's own session before writing the pose.
            zdo.SetOwner(ZDOMan.GetSessionID());
            zdo.SetPosition(to);
            zdo.SetRotation(toTurn);
            // RevKey counts the moves made to this ZDO.
            zdo.Set(RevKey, zdo.GetInt(RevKey, 0) + 1);
            zdo.DataRevision += 4u;
            ZDOMan.instance.ForceSendZDO(zdo.m_uid);
            if (ZNet.instance.IsDedicated() && ZNetScene.instance != null)
            {
                PieceRespawn.Rebuild(ZNetScene.instance.FindInstance(zdo));
            }
        }

        private static void HeardResult(long sender, ZPackage pkg)
        {
            try
            {
                int request = pkg.ReadInt();
                string said = pkg.ReadString();
                ZDOID id = pkg.ReadZDOID();
                Vector3 place = pkg.ReadVector3();
                Quaternion turn = pkg.ReadQuaternion();
                Plugin.Detail("Grab and glue answer " + request + " for " + id + " from " + sender + " to " + ZDOMan.GetSessionID() + ", said '" + said + "'.");
                // An empty string becomes null, so GrabCarry.Answer gets null on success and a
                // reason key otherwise.
                GrabCarry.Answer(request, string.IsNullOrEmpty(said) ? null : said, id, place, turn);
            }
            catch (Exception e)
            {
                ServerFar.Warn("The server's answer to a grab and glue move could not be read", e);
            }
        }

        private static void HeardMoved(long sender, ZPackage pkg)
        {
            try
            {
                // The count is clamped to 0..200; a package shorter than its count throws and ends
                // in the catch.
                int count = Mathf.Clamp(pkg.ReadInt(), 0, 200);
                for (int i = 0; i < count; i++)
                {
                    ZDOID id = pkg.ReadZDOID();
                    Vector3 place = pkg.ReadVector3();
                    Quaternion turn = pkg.ReadQuaternion();
                    // Entries past the cap are still read, only not queued, so the loop keeps
                    // reading the remaining entries.
                    if (Queue.Count >= 1000) { continue; }
                    Queue.Add(new Waiting { Id = id, Place = place, Turn = turn, Until = Time.time + WaitSeconds });
                }
            }
            catch (Exception e)
            {
                ServerFar.Warn("A grab and glue move from the server could not be read", e);
            }
        }

        internal static void Tick()
        {
            if (Queue.Count == 0 || ZDOMan.instance == null || ZNetScene.instance == null) { return; }
            try
            {
                int done = 0;
                // Walking backwards keeps RemoveAt from skipping entries, and the loop stops after
                // 50 rebuilds. For example, if 120 entries all need one, 50 happen now and the
                // rest in later ticks.
                for (int i = Queue.Count - 1; i >= 0 && done < RebuildsAFrame; i--)
                {
                    Waiting waiting = Queue[i];
                    ZDO zdo = ZDOMan.instance.GetZDO(waiting.Id);
                    ZNetView view = zdo != null ? ZNetScene.instance.FindInstance(zdo) : null;
                    // A ZDO that is gone or has no loaded instance is dropped without a rebuild.
                    if (view == null) { Queue.RemoveAt(i); continue; }
                    Vector3 at = zdo.GetPosition();
                    Quaternion turn = zdo.GetRotation();
                    bool arrived = GlueMath.Same(at.x, at.y, at.z, turn.x, turn.y, turn.z, turn.w,
                        waiting.Place.x, waiting.Place.y, waiting.Place.z, waiting.Turn.x, waiting.Turn.y, waiting.Turn.z, waiting.Turn.w);
                    // An entry stays queued while its ZDO has not reached the pose and the
                    // deadline has not passed.
                    if (!arrived && Time.time < waiting.Until) { continue; }
                    Queue.RemoveAt(i);
                    Transform transform = view.transform;
                    // No rebuild is needed when the view already matches the ZDO within the slack
                    // and its position is within 0.001 m (squared distance at most 1e-6).
                    if (GlueMath.Same(at.x, at.y, at.z, turn.x, turn.y, turn.z, turn.w,
                        transform.position.x, transform.position.y, transform.position.z,
                        transform.rotation.x, transform.rotation.y, transform.rotation.z, transform.rotation.w)
                        && (transform.position - at).sqrMagnitude <= 1e-6f) { continue; }
                    PieceRespawn.Rebuild(view);
                    done++;
                }
            }
            catch (Exception e)
            {
                // Any failure switches the whole feature off through On and drops every pending
                // entry.
                _broken = true;
                Queue.Clear();
                CysaRa.Plugin.Log.LogError("Grab and glue tripped up and is off until the game restarts. " + e);
            }
        }
    }
}
