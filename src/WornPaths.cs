/*
 * Wears paths into the ground where the local player and their nearby tamed creatures keep
 * walking, with the server tracking how worn each 2 m cell is and saving that for each world. On
 * each client, Player.Update samples the cells these bodies step into, queues new ones and sends
 * them to the server every 8 seconds. The server adds wear, raises a cell's stage at fixed totals
 * and tells the sender which cells to draw. The client asks each nearby terrain compiler's owner
 * to raise the red paint channel, and the changed compilers are saved later from ZNet.Update or
 * before a world save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// Worn paths: walk the same ground often enough and after a while there is a path there, and it gets
    /// deeper the more feet have gone over it. The server keeps what has been walked for each world, so
    /// what you have worn into the world is still there the next night.
    ///
    /// It does not change the world's biome. It writes the ground paint layer, and it only ever adds:
    /// it leaves ground that is already cultivated or paved alone, and it does nothing in water or in
    /// the Ashlands.
    [HarmonyPatch]
    internal static class WornPaths
    {
        /// The patches somebody walked over, sent to the server.
        internal const string WearRpc = "CysaRa_PathWear";

        /// Which patches the server says are worn, and how far on they are.
        internal const string PaintRpc = "CysaRa_PathPaint";

        /// Pressing the ground in where somebody walked, asked of that patch's owner.
        internal const string GroundRpc = "MP_PathPaint";

        /// <summary>
        /// Read only through On; when the setting is null the feature counts as off.
        /// </summary>
        internal static Synced<bool> Enabled;

        /// How fast it wears. 1 is how much it was tuned for.
        internal static Synced<float> Speed;

        /// How many patches may wear through at most, because a map where every walked step has worn
        /// through is one where a path means nothing.
        internal static Synced<int> Cap;

        /// A little more than a step across.
        private const float CellSize = 2f;

        /// The deepest a patch wears.
        private const int MostStage = 3;

        /// To add to one message, to stop one going mad.
        private const int MostPerSend = 64;

        /// How many patches of ground are kept for one world.
        private const int MostKept = 30000;

        /// How long before a worn patch is sent again to somebody walking it.
        private const double RepaintGap = 600d;

        /// <summary>
        /// Time.time deadlines for the half-second sampling and the 8-second send in Walk.
        /// </summary>
        private static float _nextSample;
        private static float _nextSend;
        /// <summary>
        /// Set when Walk catches an exception; nothing here clears it, not even Listen, so On stays
        /// false for the rest of the process.
        /// </summary>
        private static bool _broken;
        /// <summary>
        /// Path of the world file Load last read. Load does not read it again while the path stays
        /// the same, and Keep will not write if the current world's path differs.
        /// </summary>
        private static string _loadedFor;
        /// <summary>
        /// Set whenever a cell gains wear; Keep writes the file only while it is set.
        /// </summary>
        private static bool _dirty;
        /// <summary>
        /// How many cells have reached stage 1 or more, checked against Cap before a stage-0 cell
        /// may advance. Only Listen and Load reset it.
        /// </summary>
        private static int _painted;

        /// <summary>
        /// Total wear needed to leave stages 0, 1 and 2. Wear is not reset when a cell advances, so
        /// at speed 1 it reaches stage 1 at 60, stage 2 at 160 and stage 3 at 320. Stage-3 cells
        /// return before this array is indexed.
        /// </summary>
        private static readonly float[] Needed = { 60f, 160f, 320f };

        /// <summary>
        /// Game members reached by reflection; each use checks for null first and skips the work
        /// when one is missing.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Collider> GroundCollider = SafeAccess.FieldRef<Character, Collider>("m_lastGroundCollider");
        private static readonly AccessTools.FieldRef<TerrainComp, ZNetView> View = SafeAccess.FieldRef<TerrainComp, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<TerrainComp, Heightmap> Map = SafeAccess.FieldRef<TerrainComp, Heightmap>("m_hmap");
        private static readonly AccessTools.FieldRef<TerrainComp, int> CompWidth = SafeAccess.FieldRef<TerrainComp, int>("m_width");
        private static readonly AccessTools.FieldRef<TerrainComp, bool> Initialized = SafeAccess.FieldRef<TerrainComp, bool>("m_initialized");
        private static readonly AccessTools.FieldRef<TerrainComp, bool[]> ModifiedPaint = SafeAccess.FieldRef<TerrainComp, bool[]>("m_modifiedPaint");
        private static readonly AccessTools.FieldRef<TerrainComp, Color[]> PaintMask = SafeAccess.FieldRef<TerrainComp, Color[]>("m_paintMask");
        private static readonly Action<TerrainComp, bool> Save = SafeAccess.Call<Action<TerrainComp, bool>>(typeof(TerrainComp), "Save");

        /// <summary>
        /// Last cell seen for each body, with key 0 for the local player and the instance ID for
        /// tames, so standing still does not queue the same cell again.
        /// </summary>
        private static readonly Dictionary<int, long> LastCell = new Dictionary<int, long>();
        /// <summary>
        /// Cells waiting to go to the server; because it is a set, stepping back into a queued cell
        /// adds nothing.
        /// </summary>
        private static readonly HashSet<long> Pending = new HashSet<long>();
        /// <summary>
        /// Server-side wear for the loaded world, keyed by packed cell coordinates.
        /// </summary>
        private static readonly Dictionary<long, Cell> Cells = new Dictionary<long, Cell>();
        /// <summary>
        /// Server time at which each sender last counted for a cell, keyed by the cell key XOR the
        /// sender ID times 31.
        /// </summary>
        private static readonly Dictionary<long, double> Steps = new Dictionary<long, double>();
        /// <summary>
        /// Time.time of the last accepted wear message from each sender.
        /// </summary>
        private static readonly Dictionary<long, float> LastHeard = new Dictionary<long, float>();
        /// <summary>
        /// Scratch list for FindHeightmap in Paint, cleared before and after each use.
        /// </summary>
        private static readonly List<Heightmap> Maps = new List<Heightmap>();
        /// <summary>
        /// Terrain compilers painted since the last save; the set keeps the list free of
        /// duplicates.
        /// </summary>
        private static readonly List<TerrainComp> Unsaved = new List<TerrainComp>();
        private static readonly HashSet<TerrainComp> UnsavedSet = new HashSet<TerrainComp>();

        /// <summary>
        /// Seen and Sent are server time in seconds, and Sent is when the stage last went out to a
        /// client. Only Wear and Stage are written to the file, so after Load both times start at
        /// zero.
        /// </summary>
        private sealed class Cell
        {
            public float Wear;
            public int Stage;
            public double Seen;
            public double Sent;
        }

        private static bool On
        {
            // False when the setting is missing or off, or once Walk has failed.
            get { return Enabled != null && Enabled.Value && !_broken; }
        }

        private static long Key(int x, int z)
        {
            // Puts x in the high 32 bits and z in the low 32. The uint cast stops a negative z
            // from sign-extending over x. Example: x = -1 and z = -2 pack to 0xFFFFFFFFFFFFFFFE,
            // and KeyX and KeyZ return -1 and -2.
            return (long)x << 32 | (uint)z;
        }

        private static int KeyX(long key)
        {
            return (int)(key >> 32);
        }

        private static int KeyZ(long key)
        {
            // The int cast turns the masked 0xFFFFFFFE back into -2.
            return (int)(key & 0xFFFFFFFFL);
        }

        private static Vector3 Centre(long key)
        {
            // Middle of the cell at height 0; cell -1 has its centre at -1 m.
            return new Vector3((KeyX(key) + 0.5f) * CellSize, 0f, (KeyZ(key) + 0.5f) * CellSize);
        }

        private static long CellOf(Vector3 at)
        {
            // Floor rather than truncation, so x = -0.5 falls in cell -1 and does not share cell 0
            // with x = 0.5.
            return Key(Mathf.FloorToInt(at.x / CellSize), Mathf.FloorToInt(at.z / CellSize));
        }

        /// <summary>
        /// At each game start, clears every per-session table so one world does not inherit
        /// another's cells or throttles, then registers the two routed messages.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Game), "Start")]
        private static void Listen()
        {
            LastCell.Clear();
            Pending.Clear();
            Cells.Clear();
            Steps.Clear();
            LastHeard.Clear();
            _loadedFor = null;
            _dirty = false;
            _painted = 0;

            // With no routed RPC instance nothing is registered, so wear and paint messages go
            // unheard this session.
            if (ZRoutedRpc.instance == null)
                return;

            try
            {
                ZRoutedRpc.instance.Register<ZPackage>(WearRpc, OnWear);
                ZRoutedRpc.instance.Register<ZPackage>(PaintRpc, OnPaint);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Worn paths could not set up their messages this session: " + e.Message);
            }
        }

        /// <summary>
        /// Every terrain compiler that wakes with a valid view registers GroundRpc, so a paint
        /// request can reach whichever peer owns that patch. The lambda captures the compiler the
        /// handler belongs to.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(TerrainComp), "Awake")]
        private static void ListenGround(TerrainComp __instance)
        {
            ZNetView view = __instance != null && View != null ? View(__instance) : null;
            if (view == null || !view.IsValid())
                return;

            TerrainComp comp = __instance;
            view.Register<ZPackage>(GroundRpc, (sender, pkg) => Ground(comp, sender, pkg));
        }

        /// <summary>
        /// Acts only for the local player and only while On. Time.time gates sampling to twice a
        /// second and sending to at most once every 8 seconds.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "Update")]
        private static void Walk(Player __instance)
        {
            if (!On || __instance == null || __instance != Player.m_localPlayer || ZNet.instance == null || ZRoutedRpc.instance == null)
                return;

            try
            {
                if (Time.time >= _nextSample)
                {
                    _nextSample = Time.time + 0.5f;
                    Sample(__instance);
                }

                if (Time.time >= _nextSend && Pending.Count > 0)
                {
                    _nextSend = Time.time + 8f;
                    Send();
                }
            }
            catch (Exception e)
            {
                // Any exception turns the feature off instead of throwing again every frame.
                _broken = true;
                Plugin.Log.LogError("Worn paths tripped up and are off until the game restarts. " + e);
            }
        }

        private static void Sample(Player player)
        {
            // Dead, indoors, attached, teleporting, ghost or debug-flying players leave no track.
            // Dropping their LastCell entry makes the first step afterwards count as a new cell.
            if (player.IsDead() || player.InInterior() || player.IsAttached() || player.IsTeleporting() || player.InGhostMode() || player.IsDebugFlying())
                LastCell.Remove(0);
            else
                Step(0, player);

            Vector3 here = player.transform.position;
            foreach (Character tame in Character.GetAllCharacters())
            {
                // Only living tames this client owns are sampled.
                if (tame == null || tame == player || !tame.IsTamed() || !tame.IsOwner() || tame.IsDead())
                    continue;
                // 4096 is 64 squared, so only tames within 64 m of the player wear the ground.
                if ((tame.transform.position - here).sqrMagnitude > 4096f)
                    continue;
                Step(tame.GetInstanceID(), tame);
            }

            // Tame entries are never removed one at a time, so the table is emptied once it holds
            // more than 256 bodies. Each body's next step then counts as a new cell.
            if (LastCell.Count > 256)
                LastCell.Clear();
        }

        private static void Step(int who, Character body)
        {
            if (!OnGround(body))
                return;

            long cell = CellOf(body.transform.position);
            long last;
            // A cell counts once each time a body enters it, not for each sample spent standing in
            // it.
            if (LastCell.TryGetValue(who, out last) && last == cell)
                return;

            LastCell[who] = cell;
            // Once 128 cells are queued, new cells are dropped until Send drains the queue.
            if (Pending.Count < 128)
                Pending.Add(cell);
        }

        private static bool OnGround(Character body)
        {
            // The body must stand on terrain whose collider belongs to a Heightmap, at least 0.3 m
            // above water level, on a full heightmap outside the Ashlands.
            if (!body.IsOnGround() || body.IsSwimming() || body.IsFlying() || body.InWater())
                return false;

            Collider ground = GroundCollider != null ? GroundCollider(body) : null;
            if (ground == null || ground.GetComponent<Heightmap>() == null)
                return false;

            Vector3 at = body.transform.position;
            if (ZoneSystem.instance != null && at.y < ZoneSystem.instance.m_waterLevel + 0.3f)
                return false;

            Heightmap hmap = Heightmap.FindHeightmap(at);
            if (hmap == null || hmap.IsDistantLod)
                return false;

            if (hmap.GetBiome(at, 0.02f, false) == Heightmap.Biome.AshLands)
                return false;

            Color paint = hmap.GetPaintMask(at);
            // Green and blue must both be below 0.3, close to the limits Ground uses, so a step is
            // not queued where painting would skip anyway.
            return paint.g < 0.3f && paint.b < 0.3f;
        }

        /// <summary>
        /// Takes up to 64 cells from Pending in set order and writes a count, then x and z for
        /// each. Only those cells are removed, and the rest wait for the next send.
        /// </summary>
        private static void Send()
        {
            ZPackage pkg = new ZPackage();
            int count = Mathf.Min(Pending.Count, MostPerSend);
            pkg.Write(count);

            List<long> sent = new List<long>(count);
            foreach (long cell in Pending)
            {
                if (sent.Count >= count)
                    break;
                pkg.Write(KeyX(cell));
                pkg.Write(KeyZ(cell));
                sent.Add(cell);
            }

            foreach (long cell in sent)
                Pending.Remove(cell);

            // The server's ID is this peer's own when it is the server, otherwise the server
            // peer's uid. With neither, the batch is dropped, because its cells have already left
            // Pending.
            long server = ZNet.instance.IsServer()
                ? ZNet.GetUID()
                : ZNet.instance.GetServerPeer() != null ? ZNet.instance.GetServerPeer().m_uid : 0L;
            if (server != 0L)
                ZRoutedRpc.instance.InvokeRoutedRPC(server, WearRpc, pkg);
        }

        private static void OnWear(long sender, ZPackage pkg)
        {
            // Runs only on the server.
            if (!On || ZNet.instance == null || !ZNet.instance.IsServer() || pkg == null)
                return;

            float heard;
            // A second message from the same sender within 4 s is dropped whole. Clients send at
            // most every 8 s.
            if (LastHeard.TryGetValue(sender, out heard) && Time.time - heard < 4f)
                return;
            LastHeard[sender] = Time.time;

            // The first message after a world starts reads that world's file.
            Load();

            int count;
            try
            {
                count = pkg.ReadInt();
            }
            catch (Exception)
            {
                return;
            }
            // A count outside 1 to 64 rejects the whole message.
            if (count <= 0 || count > MostPerSend)
                return;

            double now = ZNet.instance.GetTimeSeconds();
            // Speed is kept between 0.1 and 10. The cap is 2000 when the setting is missing, and
            // never below 0.
            float speed = Mathf.Clamp(Speed != null ? Speed.Value : 1f, 0.1f, 10f);
            int cap = Mathf.Max(0, Cap != null ? Cap.Value : 2000);
            ZPackage reply = null;
            int replies = 0;

            for (int n = 0; n < count; n++)
            {
                int x, z;
                try
                {
                    x = pkg.ReadInt();
                    z = pkg.ReadInt();
                }
                catch (Exception)
                {
                    break;
                }

                long key = Key(x, z);
                // Each sender counts for a cell at most once per 20 s of server time. At speed 1,
                // one walker therefore needs 60 counted visits, close to 20 minutes at the least,
                // to reach stage 1.
                long stepKey = key ^ sender * 31L;
                double last;
                if (Steps.TryGetValue(stepKey, out last) && now - last < 20d)
                    continue;
                Steps[stepKey] = now;

                Cell cell;
                if (!Cells.TryGetValue(key, out cell))
                {
                    // At 30000 kept cells, new cells are ignored, though cells already kept still
                    // wear.
                    if (Cells.Count >= MostKept)
                        continue;
                    cell = new Cell();
                    Cells[key] = cell;
                }

                cell.Seen = now;
                // A fully worn cell only gets a repaint, and only when one is due.
                if (cell.Stage >= MostStage)
                {
                    Again(cell, x, z, now, ref reply, ref replies);
                    continue;
                }

                cell.Wear += speed;
                _dirty = true;

                // Below the next total a cell does not advance, but if it is already worn it may
                // be sent again.
                if (cell.Wear < Needed[cell.Stage])
                {
                    Again(cell, x, z, now, ref reply, ref replies);
                }
                else if (cell.Stage == 0 && _painted >= cap)
                {
                    // At the cap, a stage-0 cell is held exactly at the first total instead of
                    // building wear, and it is checked again on each later counted visit.
                    cell.Wear = Needed[0];
                }
                else
                {
                    // Only the first advance counts toward the cap; deeper stages do not.
                    if (cell.Stage == 0)
                        _painted++;
                    cell.Stage++;
                    cell.Sent = now;
                    if (reply == null)
                        reply = new ZPackage();
                    reply.Write(x);
                    reply.Write(z);
                    reply.Write(cell.Stage);
                    replies++;
                }
            }

            // Past 20000 entries the whole table is dropped, and every 20-second limit starts
            // over.
            if (Steps.Count > 20000)
                Steps.Clear();

            if (replies > 0)
            {
                // Holds a count, then the x, z, stage entries as one byte array, in the order
                // OnPaint reads them.
                ZPackage answer = new ZPackage();
                answer.Write(replies);
                answer.Write(reply.GetArray());
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, PaintRpc, answer);
            }
        }

        private static void Again(Cell cell, int x, int z, double now, ref ZPackage reply, ref int replies)
        {
            // Stage-0 cells have nothing to draw, and a stage is sent again at most every 600 s of
            // server time.
            if (cell.Stage <= 0 || now - cell.Sent < RepaintGap)
                return;

            cell.Sent = now;
            if (reply == null)
                reply = new ZPackage();
            reply.Write(x);
            reply.Write(z);
            reply.Write(cell.Stage);
            replies++;
        }

        private static void OnPaint(long sender, ZPackage pkg)
        {
            if (!On || pkg == null || !ConfigSync.FromServer(sender))
                return;

            int count;
            ZPackage cells;
            try
            {
                count = pkg.ReadInt();
                cells = new ZPackage(pkg.ReadByteArray());
            }
            catch (Exception)
            {
                return;
            }

            // Draws at most 64 entries even if count claims more, and stops at the first short
            // read. Each stage is kept between 1 and 3.
            for (int n = 0; n < count && n < MostPerSend; n++)
            {
                int x, z, stage;
                try
                {
                    x = cells.ReadInt();
                    z = cells.ReadInt();
                    stage = cells.ReadInt();
                }
                catch (Exception)
                {
                    break;
                }
                Paint(Centre(Key(x, z)), Mathf.Clamp(stage, 1, MostStage));
            }
        }

        private static float Radius(int stage)
        {
            // Stages 1, 2 and 3 give radii of 1.15, 1.5 and 1.85 m.
            return 0.8f + 0.35f * stage;
        }

        private static void Paint(Vector3 at, int stage)
        {
            Maps.Clear();
            float radius = Radius(stage);
            // Searches 1 m past the brush so that heightmaps whose edge the brush crosses are
            // included.
            Heightmap.FindHeightmap(at, radius + 1f, Maps);

            foreach (Heightmap hmap in Maps)
            {
                if (hmap == null || hmap.IsDistantLod)
                    continue;

                TerrainComp comp = TerrainComp.FindTerrainCompiler(hmap.transform.position);
                // Creates a compiler only for a heightmap that contains the point within the
                // radius. Neighbours without one are skipped.
                if (comp == null && hmap.IsPointInside(at, radius))
                    comp = hmap.GetAndCreateTerrainCompiler();

                ZNetView view = comp != null && View != null ? View(comp) : null;
                if (view == null || !view.IsValid())
                    continue;

                ZPackage pkg = new ZPackage();
                pkg.Write(at);
                pkg.Write(stage);
                // Goes out through the compiler's view; Ground acts on it only on the peer that
                // owns that view.
                view.InvokeRPC(GroundRpc, pkg);
            }

            Maps.Clear();
        }

        /// <summary>
        /// On each ZNet.Update, saves every compiler Ground changed and pokes its heightmap. A
        /// failure is logged for that compiler alone, and the list is emptied either way.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNet), "Update")]
        private static void SaveGround()
        {
            if (Unsaved.Count == 0)
                return;

            foreach (TerrainComp comp in Unsaved)
            {
                if (comp == null)
                    continue;
                try
                {
                    Save(comp, true);
                    Heightmap hmap = Map != null ? Map(comp) : null;
                    if (hmap != null)
                        hmap.Poke(1, true);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Worn paths could not save a patch of ground: " + e.Message);
                }
            }

            Unsaved.Clear();
            UnsavedSet.Clear();
        }

        private static void Ground(TerrainComp comp, long sender, ZPackage pkg)
        {
            // Every peer that hears the message may reach here, but only the view's owner paints.
            if (!On || comp == null || pkg == null)
                return;

            ZNetView view = View != null ? View(comp) : null;
            if (view == null || !view.IsValid() || !view.IsOwner())
                return;

            Vector3 at;
            int stage;
            try
            {
                at = pkg.ReadVector3();
                stage = Mathf.Clamp(pkg.ReadInt(), 1, MostStage);
            }
            catch (Exception)
            {
                return;
            }

            Heightmap hmap = Map != null ? Map(comp) : null;
            // Needs every reflected member and an initialized compiler; otherwise nothing changes.
            if (hmap == null || Initialized == null || Save == null || CompWidth == null || ModifiedPaint == null || PaintMask == null || !Initialized(comp))
                return;

            bool[] modified = ModifiedPaint(comp);
            Color[] paint = PaintMask(comp);
            if (modified == null || paint == null)
                return;

            // Paint vertices form a square grid (width + 1) across, indexed z * stride + x, with
            // vertex (half, half) at the heightmap's origin. Example: width 64 gives stride 65 and
            // half 32.
            int width = CompWidth(comp);
            int stride = width + 1;
            int half = (width + 1) / 2;
            float scale = hmap.m_scale;
            Vector3 origin = hmap.transform.position;
            float radius = Radius(stage);
            // Stages 1, 2 and 3 give 0.35, 0.7 and 1, since 1.05 is clamped.
            float strength = Mathf.Clamp01(0.35f * stage);
            int changed = 0;

            // Turns the brush's box into vertex indices with one spare vertex on each side,
            // clamped to the grid. Example: scale 1, at 5 m east of the origin, radius 1.15, half
            // 32: minX = 3 + 32 - 1 = 34 and maxX = 7 + 32 + 1 = 40.
            int minX = Mathf.Max(0, Mathf.FloorToInt((at.x - radius - origin.x) / scale) + half - 1);
            int maxX = Mathf.Min(stride - 1, Mathf.CeilToInt((at.x + radius - origin.x) / scale) + half + 1);
            int minZ = Mathf.Max(0, Mathf.FloorToInt((at.z - radius - origin.z) / scale) + half - 1);
            int maxZ = Mathf.Min(stride - 1, Mathf.CeilToInt((at.z + radius - origin.z) / scale) + half + 1);

            for (int z = minZ; z <= maxZ; z++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    int index = z * stride + x;
                    if (index >= modified.Length || index >= paint.Length)
                        continue;

                    float dx = origin.x + (x - half) * scale - at.x;
                    float dz = origin.z + (z - half) * scale - at.z;
                    float distance = Mathf.Sqrt(dx * dx + dz * dz);
                    if (distance > radius)
                        continue;

                    // The 1.2 factor keeps the inner sixth of the radius at full strength, and
                    // wear then falls in a straight line to zero at the edge. Example: at stage 3,
                    // halfway out, wear is 1 × 0.6 = 0.6.
                    float wear = strength * Mathf.Clamp01(1.2f * (1f - distance / radius));
                    // An unmodified vertex takes its colour from the heightmap's own mask rather
                    // than the compiler's array.
                    Color colour = modified[index] ? paint[index] : hmap.GetPaintMask(x, z);
                    // Red only ever rises. Vertices with green or blue above 0.3 are left alone,
                    // and so is red already at or above this wear, so a repeat or lower stage
                    // never lightens a path.
                    if (colour.g > 0.3f || colour.b > 0.3f || colour.r >= wear)
                        continue;

                    colour.r = wear;
                    paint[index] = colour;
                    modified[index] = true;
                    changed++;
                }
            }

            if (changed == 0)
                return;

            // Queues each compiler once until SaveGround empties the queue.
            if (UnsavedSet.Add(comp))
                Unsaved.Add(comp);

            // Lets the grass in the brushed area be set up again.
            if (ClutterSystem.instance != null)
                ClutterSystem.instance.ResetGrass(at, radius);
        }

        private static string FilePath()
        {
            // No world means no path. Letters, digits, underscores and hyphens in the name are
            // kept and everything else becomes an underscore. The world's uid is appended, so two
            // worlds with the same name get different files in the BepInEx config folder.
            World world = ZNet.World;
            if (world == null)
                return null;

            StringBuilder safe = new StringBuilder();
            string name = world.m_name ?? "";
            foreach (char c in name)
                safe.Append(char.IsLetterOrDigit(c) || c == '_' || c == '-' ? c : '_');

            return Path.Combine(Paths.ConfigPath,
                "cysara-paths-" + safe + "-" + world.m_uid.ToString(CultureInfo.InvariantCulture) + ".txt");
        }

        private static void Load()
        {
            // Reads a world's file once per path and resets the cells, count and dirty flag even
            // when no file exists yet.
            string path = FilePath();
            if (path == null || path == _loadedFor)
                return;

            _loadedFor = path;
            Cells.Clear();
            _painted = 0;
            _dirty = false;

            if (!File.Exists(path))
                return;

            try
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    string[] parts = line.Split(' ');
                    int x, z, stage;
                    float wear;
                    // Each line is "x z wear stage", separated by spaces and in invariant culture.
                    // Malformed lines are skipped.
                    if (parts.Length < 4
                        || !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out x)
                        || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out z)
                        || !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out wear)
                        || !int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out stage))
                        continue;

                    if (Cells.Count >= MostKept)
                        break;

                    // Wear is kept at 0 or more and stage between 0 and 3.
                    Cell cell = new Cell { Wear = Mathf.Max(0f, wear), Stage = Mathf.Clamp(stage, 0, MostStage) };
                    Cells[Key(x, z)] = cell;
                    if (cell.Stage > 0)
                        _painted++;
                }

                Plugin.Log.LogInfo("Worn paths read " + Cells.Count + " patches of ground for this world, " + _painted + " of them worn.");
            }
            catch (Exception e)
            {
                // A read error keeps the cells read so far, and _loadedFor stays set, so the file
                // is not read again.
                Plugin.Log.LogWarning("Worn paths could not read " + path + ": " + e.Message);
            }
        }

        /// <summary>
        /// Writes painted compilers out before the world itself is saved.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZNet), "SaveWorld")]
        private static void SaveGroundFirst()
        {
            SaveGround();
        }

        /// <summary>
        /// Writes painted compilers out before the network shuts down.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        private static void SaveGroundLast()
        {
            SaveGround();
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNet), "SaveWorld")]
        private static void Keep()
        {
            // Writes only on the server, with a loaded world that has changed since the last
            // write.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || _loadedFor == null || !_dirty)
                return;
            if (_loadedFor != FilePath())
                return;

            try
            {
                List<long> faded = new List<long>();
                StringBuilder text = new StringBuilder();
                foreach (KeyValuePair<long, Cell> pair in Cells)
                {
                    Cell cell = pair.Value;
                    // Unworn cells lose 10% of their wear at each save that writes, and are
                    // dropped below 1. Example: wear 10 falls below 1 after 22 such saves. Worn
                    // cells keep their wear.
                    if (cell.Stage == 0)
                    {
                        cell.Wear *= 0.9f;
                        if (cell.Wear < 1f)
                        {
                            faded.Add(pair.Key);
                            continue;
                        }
                    }

                    text.Append(KeyX(pair.Key).ToString(CultureInfo.InvariantCulture)).Append(' ')
                        .Append(KeyZ(pair.Key).ToString(CultureInfo.InvariantCulture)).Append(' ')
                        .Append(cell.Wear.ToString("0.##", CultureInfo.InvariantCulture)).Append(' ')
                        .Append(cell.Stage.ToString(CultureInfo.InvariantCulture)).Append('\n');
                }

                foreach (long key in faded)
                    Cells.Remove(key);

                // The whole table goes to a .tmp file first and is then moved into place, so a
                // failure while writing leaves the previous file as it was.
                string temp = _loadedFor + ".tmp";
                File.WriteAllText(temp, text.ToString());
                if (File.Exists(_loadedFor))
                    File.Delete(_loadedFor);
                File.Move(temp, _loadedFor);
                // Cleared only after a successful write; after a failure the next save tries
                // again.
                _dirty = false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Worn paths could not save: " + e.Message);
            }
        }
    }

    /// <summary>
    /// What a thing has to be worth before it costs less to carry.
    /// </summary>
    internal sealed class WorthRule
    {
        /// <summary>
        /// Plain defaults; the class carries no logic of its own.
        /// </summary>
        internal int Bosses = 5;

        internal string Skill = "";
        internal float SkillEach = 25f;
        internal int SkillCap = 4;

        internal float FameEach = 40f;
        internal int FameCap = 3;

        internal int Asks = 9;

        /// How light it falls to.
        internal float Floor = 0.35f;

        internal float Heavy = 3.2f;

        internal float Drain = 2.2f;
        internal float Slow = 0.18f;

        internal bool Gate = true;
    }

    /// <summary>
    /// What a carried thing asks of you before it lets you go.
    /// </summary>
    internal sealed class CarryRule
    {
        /// <summary>
        /// Spin has no initializer and starts at 0; the other fields start at the values given.
        /// </summary>
        internal float Spin;
        internal string Carrier = "SpearCarapace";
        internal float Share = 1f;

        internal float Reach = 0.6f;
        internal float Height = 1.35f;
    }
}
