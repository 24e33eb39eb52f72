using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The Tollsteinn and the road it asks over. Pay a toll at a stone that
    /// stands on paved ground and Auðúlfr the Gold-Road King comes down the
    /// road to it. The server decides whether he comes; when he does not, the
    /// coins go back to the payer with the reason.
    /// </summary>
    internal static class AudulfrToll
    {
        internal const string PrefabName = "MP_Tollsteinn";
        internal const string SummonRpc = "CysaRa_AudulfrSummon";
        internal const string RefundRpc = "CysaRa_AudulfrRefund";
        internal const string CoinName = "$item_coins";

        // The stone itself is shaped out of a stock stone piece, the first of
        // these the game has.
        private static readonly string[] StoneFrom =
                new string[] { "stone_pillar", "stone_wall_1x1", "stone_wall_2x1" };

        private static readonly List<Piece> Pieces = new List<Piece>();

        private const string LampName = "TollLight";

        // How often a caller must wait between asks.
        private const float AskEvery = 10f;

        // He is not called when one is already walking this close to the stone.
        private const float AlreadyWithin = 150f;

        // A toll stone answers only beside the road: the stone's own spot and
        // two rings of eight spokes round it are read, and it is "on a road"
        // once this many of them read paved.
        private const float RoadNear = 2.5f;
        private const float RoadFar = 4.5f;
        private const int RoadNeeds = 3;

        // The most coins a refund will ever hand back, whatever the package says.
        private const int MostToll = 5000;

        // The rings the road's axis is read on.
        private const float AxisNear = 7f;
        private const float AxisFar = 10f;

        private static bool _made;
        private static float _nextAsk;

        /// <summary>
        /// The coins that came back with the last refused toll, 0 until the
        /// first refund of the session arrives.
        /// </summary>
        internal static int LastBack;

        /// <summary>
        /// Whether the stone could be made at all.
        /// </summary>
        internal static bool Made { get { return _made; } }

        /// <summary>
        /// Make the Tollsteinn and hang it on the hammer at the Stonecutter.
        /// No-op when it has already been made.
        /// </summary>
        internal static void Register()
        {
            if (_made)
            {
                return;
            }
            string from = null;
            foreach (string name in StoneFrom)
            {
                if (PrefabManager.Instance.GetPrefab(name) != null)
                {
                    from = name;
                    break;
                }
            }
            if (from == null)
            {
                Plugin.Log.LogWarning("The game has no stone to shape a Tollsteinn from, so "
                        + "Auðúlfr can only be called from the console.");
                return;
            }

            GameObject stone = PrefabManager.Instance.CreateClonedPrefab(PrefabName, from);
            if (stone == null || stone.GetComponent<Piece>() == null)
            {
                // A clone that comes back without the Piece it was cloned
                // from cannot be hammered into the world.
                Plugin.Log.LogWarning("Could not shape the Tollsteinn from " + from
                        + ", so Auðúlfr can only be called from the console.");
                return;
            }

            // Only the toll-stone's own listener survives; any of the source's
            // other Interactables are removed so "Use" on it is unambiguous.
            foreach (var item in stone.GetComponentsInChildren<Interactable>(true))
            {
                var mono = item as MonoBehaviour;
                if (mono != null && !(item is Stone))
                {
                    UnityEngine.Object.DestroyImmediate(mono);
                }
            }
            if (stone.GetComponent<Stone>() == null)
            {
                stone.AddComponent<Stone>();
            }
            if (!AudulfrLook.Dress(stone, "MP_AudulfrTollsteinn", false))
            {
                AudulfrLook.Tint(stone, new Color(0.92f, 0.86f, 0.74f, 1f));
            }
            Lamp(stone);

            var config = new PieceConfig();
            config.Name = Loc.Token("audulfr_toll_name");
            config.Description = Loc.Token("audulfr_toll_desc");
            config.PieceTable = PieceTables.Hammer;
            config.Category = PieceCategories.Misc;
            config.CraftingStation = CraftingStations.Stonecutter;
            config.Requirements = new[]
            {
                new RequirementConfig { Item = "Stone", Amount = 20, Recover = true },
                new RequirementConfig { Item = "Silver", Amount = 2, Recover = true },
            };

            var piece = new CustomPiece(stone, false, config);
            if (!PieceManager.Instance.AddPiece(piece))
            {
                Plugin.Log.LogWarning("The Tollsteinn could not be added to the hammer, so "
                        + "Auðúlfr can only be called from the console.");
                return;
            }
            _made = true;
            if (piece.Piece != null)
            {
                Pieces.Add(piece.Piece);
            }

            // Follow the boss's own setting and apply it at once.
            ConfigSync.Changed += Apply;
            PieceManager.OnPiecesRegistered += Apply;
            Apply();

            Plugin.Log.LogInfo("The Tollsteinn is ready, shaped from " + from + ": raised with "
                    + "the hammer at a stonecutter from twenty stone and two silver, set "
                    + "beside a road, and paid in coin to call Auðúlfr the Gold-Road King once "
                    + "Bonemass is down.");
        }

        /// <summary>
        /// Offer the stone in the build menu only while the boss is on.
        /// </summary>
        internal static void Apply()
        {
            bool on = Audulfr.On;
            foreach (Piece piece in Pieces)
            {
                if (piece != null)
                {
                    piece.m_enabled = on;
                }
            }
        }

        // A small rune light on the toll-stone, set a little above the top
        // of the stone.
        private static void Lamp(GameObject stone)
        {
            // Already lit, so nothing is added twice.
            if (stone.transform.Find(LampName) != null)
            {
                return;
            }
            // The meshes are measured in the stone's own frame rather than
            // their own space.
            Matrix4x4 root = stone.transform.worldToLocalMatrix;
            float topY = 0f;
            bool any = false;
            foreach (MeshFilter mf in stone.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf == null || mf.sharedMesh == null)
                {
                    continue;
                }
                Matrix4x4 to = root * mf.transform.localToWorldMatrix;
                Bounds box = mf.sharedMesh.bounds;
                // All eight corners, so a lean or an off-axis piece is still
                // topped by its own top.
                for (int c = 0; c < 8; c++)
                {
                    Vector3 corner = to.MultiplyPoint3x4(new Vector3(
                            (c & 1) == 0 ? box.min.x : box.max.x,
                            (c & 2) == 0 ? box.min.y : box.max.y,
                            (c & 4) == 0 ? box.min.z : box.max.z));
                    topY = any ? Mathf.Max(topY, corner.y) : corner.y;
                    any = true;
                }
            }
            var holder = new GameObject(LampName);
            holder.transform.SetParent(stone.transform, false);
            holder.transform.localPosition = new Vector3(0f, any
                    ? Mathf.Clamp(topY, 0.5f, 4f) + 0.25f : 1.6f, 0f);
            Light l = FxCalm.Calm(holder.AddComponent<Light>());
            l.type = LightType.Point;
            l.color = AudulfrLook.Rune;
            l.range = 2.5f;
            l.intensity = 0.3f;
            l.shadows = LightShadows.None;
        }

        private static int PieceMask
        {
            get
            {
                if (_pieceMask < 0)
                {
                    _pieceMask = LayerMask.GetMask("piece", "piece_nonsolid");
                }
                return _pieceMask;
            }
        }
        private static int _pieceMask = -1;

        /// <summary>
        /// Whether the ground at this point is road: paved terrain paint
        /// (outside the Deep North, where it only counts when not also
        /// reddened), or a stone building piece that is not a toll stone.
        /// </summary>
        internal static bool Paved(Vector3 at)
        {
            Heightmap heightmap = Heightmap.FindHeightmap(at);
            if (heightmap != null)
            {
                Color mask = heightmap.GetPaintMask(at);
                if (mask.b > 0.5f)
                {
                    if (heightmap.GetBiome(at, 0.02f, false) != Heightmap.Biome.DeepNorth || mask.r < 0.5f)
                    {
                        return true;
                    }
                }
            }
            RaycastHit hit;
            if (Physics.Raycast(at + Vector3.up * 3f, Vector3.down, out hit, 6f, PieceMask))
            {
                WearNTear wear = hit.collider != null ? hit.collider.GetComponentInParent<WearNTear>() : null;
                if (wear != null && wear.m_materialType == WearNTear.MaterialType.Stone
                        && wear.GetComponent<Stone>() == null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// How many of the stone's own spot and the two rings of eight spokes
        /// round it read paved.
        /// </summary>
        internal static int RoadAround(Vector3 at)
        {
            int count = Paved(at) ? 1 : 0;
            for (int s = 0; s < 8; s++)
            {
                Vector3 spoke = AudulfrMath.Spoke(s, 8);
                if (Paved(at + spoke * RoadNear))
                {
                    count++;
                }
                if (Paved(at + spoke * RoadFar))
                {
                    count++;
                }
            }
            return count;
        }

        internal static bool OnRoad(Vector3 at)
        {
            return RoadAround(at) >= RoadNeeds;
        }

        /// <summary>
        /// The way the road runs past this point, read on sixteen spokes, or
        /// the flattened facing when no axis shows.
        /// </summary>
        internal static Vector3 Axis(Vector3 at, Vector3 facing)
        {
            bool[] open = new bool[16];
            for (int s = 0; s < open.Length; s++)
            {
                Vector3 spoke = AudulfrMath.Spoke(s, open.Length);
                open[s] = Paved(at + spoke * AxisNear) || Paved(at + spoke * AxisFar);
            }
            int along = AudulfrMath.Axis(open);
            if (along >= 0)
            {
                return AudulfrMath.Spoke(along, open.Length);
            }
            facing.y = 0f;
            if (!(facing.sqrMagnitude > 0.0001f))
            {
                return Vector3.forward;
            }
            return facing.normalized;
        }

        /// <summary>
        /// Handle a "Use" on a toll stone: say no when Audulfr is switched
        /// off, when Bonemass has not fallen yet, when the stone is not on a
        /// road, when he already walks nearby or the caller asked too soon;
        /// otherwise take the toll and ask the server to send him down the road.
        /// </summary>
        internal static bool Offer(Player player, Stone stone)
        {
            if (player == null || stone == null)
            {
                return false;
            }
            if (!Audulfr.On)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("audulfr_toll_off"));
                return true;
            }
            if (!BossTales.Fallen("defeated_bonemass"))
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("audulfr_toll_unfallen"));
                return true;
            }
            Vector3 where = stone.transform.position;
            if (!OnRoad(where))
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("audulfr_toll_noroad"));
                return true;
            }
            if (Audulfr.Standing(where, AlreadyWithin) != null)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("audulfr_toll_here"));
                return true;
            }
            if (Time.time < _nextAsk)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("audulfr_toll_wait"));
                return true;
            }
            int toll = Audulfr.TollCoins;
            Inventory inv = player.GetInventory();
            if (inv == null)
            {
                return true;
            }
            int have = inv.CountItems(CoinName, -1, false);
            if (have < toll)
            {
                player.Message(MessageHud.MessageType.Center,
                        Loc.T("audulfr_toll_short", toll, have));
                return true;
            }
            if (toll > 0)
            {
                inv.RemoveItem(CoinName, toll, -1, false);
            }
            // Every tap would otherwise post the same request.
            _nextAsk = Time.time + AskEvery;
            Vector3 heading = Axis(where, stone.transform.forward);
            var package = new ZPackage();
            package.Write(where);
            package.Write(heading);
            package.Write(toll);
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                // Single player or a listen host: answer locally.
                package.SetPos(0);
                if (!Answer(ZNet.GetUID(), package))
                {
                    return true;
                }
            }
            else
            {
                ZNetPeer server = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
                if (server == null || ZRoutedRpc.instance == null)
                {
                    if (toll > 0)
                    {
                        // No server to collect the toll, so give the coins back.
                        inv.AddItem("Coins", toll, 1, 0, 0L, "", false, false);
                    }
                    player.Message(MessageHud.MessageType.Center, Loc.T("audulfr_toll_noserver"));
                    return true;
                }
                ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, SummonRpc, package);
            }
            player.Message(MessageHud.MessageType.Center, Loc.T("audulfr_toll_taken"));
            Plugin.Log.LogInfo("Auðúlfr: a toll of " + toll + " coins was paid at a "
                    + "Tollsteinn at " + where.ToString("F0")
                    + ", and the road runs " + heading.ToString("F2") + ".");
            return true;
        }

        /// <summary>Routed RPC handler; the answer is given on the server.</summary>
        internal static void OnSummon(long sender, ZPackage package)
        {
            Answer(sender, package);
        }

        /// <summary>
        /// Server-side: validate the ask and, when nobody is already there,
        /// raise the boss down the road from the stone; otherwise refund.
        /// </summary>
        /// <returns>True when a boss was actually brought down.</returns>
        internal static bool Answer(long sender, ZPackage package)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || package == null)
            {
                return false;
            }
            Vector3 where = package.ReadVector3();
            Vector3 heading = package.ReadVector3();
            int toll = Mathf.Clamp(package.ReadInt(), 0, Audulfr.TollCoins);
            if (!Audulfr.On)
            {
                Plugin.Log.LogInfo("Auðúlfr: a toll was paid but the Audulfr boss setting is off "
                        + "on this server, so nobody came to collect and the coins go back.");
                Refund(sender, toll, "audulfr_toll_off");
                return false;
            }
            if (!BossProgress.On && !BossTales.Fallen("defeated_bonemass"))
            {
                Plugin.Log.LogWarning("Auðúlfr: a toll was paid by " + sender
                        + " but defeated_bonemass is not set in this world, so nobody came and the coins go back.");
                Refund(sender, toll, "audulfr_toll_unfallen");
                return false;
            }
            if (Audulfr.Standing(where, AlreadyWithin) != null
                    || ServerFar.Standing("MP_Audulfr", where, AlreadyWithin))
            {
                Plugin.Log.LogInfo("Auðúlfr: a toll was paid by " + sender
                        + " but he already walks within " + Mathf.RoundToInt(AlreadyWithin)
                        + " m of that stone, so no second one came and the coins go back.");
                Refund(sender, toll, "audulfr_toll_here");
                return false;
            }
            // The road's axis with the altitude taken off it.
            Vector3 road = heading;
            road.y = 0f;
            road = road.sqrMagnitude > 0.0001f ? road.normalized : Vector3.forward;
            Vector3 arrive = Arrival(where, road);
            var look = Quaternion.LookRotation(GravejarlAltar.Flat(where - arrive));
            BossFx.Everyone("vfx_ghost_spawn", arrive);
            BossFx.Everyone("vfx_spawn", arrive);
            GameObject made = Audulfr.Raise(arrive, look, where, road, toll);
            if (made == null)
            {
                Plugin.Log.LogWarning("Auðúlfr: a toll was paid but he is not in this world's prefab list "
                        + "or the game would not make him, so nobody came and the coins go back. "
                        + "The log from startup says why.");
                Refund(sender, toll, "");
                return false;
            }
            BossTales.Tell("audulfr_rise");
            // Walk him up to the stone, or set him hunting when he is already there.
            if (Vector3.Distance(arrive, where) > 2f)
            {
                GravejarlAltar.Walk(made, where, "Auðúlfr");
            }
            else
            {
                var ai = made.GetComponent<MonsterAI>();
                if (ai != null)
                {
                    ai.SetHuntPlayer(true);
                }
            }
            Plugin.Log.LogInfo("Auðúlfr comes down the road " + Mathf.RoundToInt(
                    Vector3.Distance(arrive, where))
                    + " m from the Tollsteinn at " + arrive.ToString("F0")
                    + " to collect a toll of " + toll + " coins.");
            return true;
        }

        /// <summary>
        /// Give back to one client the coins it paid and say why: directly
        /// when that client is this one, over the routed channel otherwise.
        /// </summary>
        private static void Refund(long to, int toll, string why)
        {
            if (toll <= 0 && string.IsNullOrEmpty(why))
            {
                return;
            }
            if (to == ZNet.GetUID())
            {
                GiveBack(toll, why);
                return;
            }
            if (ZRoutedRpc.instance == null)
            {
                return;
            }
            var package = new ZPackage();
            package.Write(toll);
            package.Write(why ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(to, RefundRpc, package);
        }

        /// <summary>Client side: the server returns the toll.</summary>
        internal static void OnRefund(long sender, ZPackage package)
        {
            if (package == null || ZNet.instance == null || ZNet.instance.IsServer()
                    || !ConfigSync.FromServer(sender))
            {
                return;
            }
            try
            {
                // Read in the order Refund writes them, toll then reason.
                int toll = package.ReadInt();
                string why = package.ReadString();
                GiveBack(toll, why);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Auðúlfr: the server sent a toll back but it could not "
                        + "be read, so check your coins: " + ex.Message);
            }
        }

        /// <summary>
        /// Put the returned coins into the pack and say why, reading the
        /// reason in this client's own language.
        /// </summary>
        /// <returns>The coins written back, or 0 when there was nothing to give.</returns>
        internal static int GiveBack(int toll, string why)
        {
            Player me = Player.m_localPlayer;
            // The toll read off the wire is clamped, and the reason key is used
            // only when it is one of the toll's own keys.
            toll = Mathf.Clamp(toll, 0, MostToll);
            string reason = !string.IsNullOrEmpty(why) && why.StartsWith("audulfr_toll_", StringComparison.Ordinal)
                    ? Loc.T(why) : "";
            GameObject coins = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
            if (me == null || toll <= 0 || coins == null)
            {
                if (me != null && reason.Length > 0)
                {
                    me.Message(MessageHud.MessageType.Center, reason);
                }
                return 0;
            }
            // Into the pack when there is room.
            Inventory inv = me.GetInventory();
            bool kept = inv != null && inv.CanAddItem(coins, toll)
                    && inv.AddItem(coins, toll);
            if (!kept)
            {
                // Otherwise a pouch on the ground at the player's feet.
                AudulfrPrize.Pay(me.transform.position, toll);
            }
            LastBack = toll;
            me.Message(MessageHud.MessageType.Center,
                    (reason.Length > 0 ? reason + "\n" : "")
                    + Loc.T("audulfr_toll_back", toll));
            Plugin.Log.LogInfo("Auðúlfr: nobody came for that toll, so " + toll + " coins went "
                    + "back " + (kept ? "into the pack." : "at the payer's feet because the pack was full."));
            return toll;
        }

        /// <summary>
        /// Where to put him so his walk comes down the road: along the road's
        /// axis either way, a little nearer the stone each try, on the first
        /// dry ground close to the stone's own height; failing that, a few
        /// metres from the stone.
        /// </summary>
        internal static Vector3 Arrival(Vector3 point, Vector3 road)
        {
            float away = Audulfr.ArriveFrom;
            float sea = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            if (away > 0.5f)
            {
                for (int i = 0; i < 6; i++)
                {
                    float far = away * (1f - i * 0.15f);
                    // Both ends of the axis.
                    for (int s = 0; s < 2; s++)
                    {
                        Vector3 probe = point + road * (s == 0 ? far : -far);
                        float level = ServerFar.Ground(probe);
                        if (Mathf.Abs(level - point.y) < 6f && level > sea + 0.4f)
                        {
                            probe.y = level + 0.3f;
                            return probe;
                        }
                    }
                }
            }
            Vector3 spot = point + new Vector3(UnityEngine.Random.Range(-3f, 3f), 0f,
                    UnityEngine.Random.Range(-3f, 3f));
            spot.y = Mathf.Max(point.y, ServerFar.Ground(spot)) + 0.3f;
            return spot;
        }

        /// <summary>
        /// The toll-stone's own listener: its hover text and the "Use" that
        /// pays the toll.
        /// </summary>
        internal sealed class Stone : MonoBehaviour, Hoverable, Interactable
        {
            public string GetHoverName()
            {
                return Loc.T("audulfr_toll_name");
            }

            public float GetHoverOffset()
            {
                return 0f;
            }

            public string GetHoverText()
            {
                string text = Loc.T("audulfr_toll_name") + "\n" + Line();
                if (Localization.instance == null)
                {
                    return text;
                }
                return Localization.instance.Localize(text);
            }

            private string Line()
            {
                if (!Audulfr.On)
                {
                    return Loc.T("audulfr_toll_off");
                }
                if (!BossTales.Fallen("defeated_bonemass"))
                {
                    return Loc.T("audulfr_toll_unfallen_hover");
                }
                return "[<color=yellow><b>$KEY_Use</b></color>] " + Loc.T("audulfr_toll_use", Audulfr.TollCoins);
            }

            public bool Interact(Humanoid user, bool hold, bool alt)
            {
                if (hold)
                {
                    return false;
                }
                Player player = user as Player;
                if (player == null || player != Player.m_localPlayer)
                {
                    return false;
                }
                AudulfrToll.Offer(player, this);
                return true;
            }

            public bool UseItem(Humanoid user, ItemDrop.ItemData item)
            {
                return false;
            }
        }
    }

    internal sealed class ContraptionMerged : MonoBehaviour
    {
        internal List<AutobuildMath.Box> Boxes;
        internal List<int> Owners;
    }
}
