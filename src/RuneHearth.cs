/*
 * Adds a buildable stone hearth to the hammer and keeps each player to one placed hearth across
 * the network. Register builds the prefab once, from a cloned stone wall with either a bundled
 * model or procedural geometry, and Apply turns the piece on or off to follow LanternRing.On. On
 * the client, Guard and Watch ask the server how many hearths the player owns and block placement
 * while that count is positive, unknown or still pending. On the server, Built maps each creator
 * to their hearth ZDOs; it is filled by one Sweep per session and checked by Note when a new
 * hearth is reported through ServerSaw or the Placed RPC. A hearth that breaks the limit is
 * removed by Refuse, which also tells every peer that the placement was refused.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace CysaRa.Content
{
   [HarmonyPatch]
   internal static class RuneHearth
   {
      internal const string PieceName = "MP_RuneHearth";
      internal const string AskCall = "MP_RuneHearth_Ask";
      internal const string ToldCall = "MP_RuneHearth_Told";
      internal const string PlacedCall = "MP_RuneHearth_Placed";
      /// <summary>
      /// Declared alongside the other call names; this file registers no handler for it.
      /// </summary>
      internal const string SurgeCall = "MP_RuneHearth_Surge";
      internal const string ToneKey = "MP_RH_Colour";
      /// <summary>
      /// Stable hash of the same text as ToneKey, computed once when the class is initialised.
      /// </summary>
      internal static readonly int ToneHash = "MP_RH_Colour".GetStableHashCode();
      /// <summary>
      /// Optional synced setting read through FillTime.
      /// </summary>
      internal static Synced<float> Seconds;
      /// <summary>
      /// Pieces that were actually added to the piece manager, kept so Apply can toggle them again
      /// later.
      /// </summary>
      private static readonly List<Piece> Pieces = new List<Piece>();
      /// <summary>
      /// Server-side map from creator id to the ZDO ids of that creator's hearths. Note keeps each
      /// list at most one entry long.
      /// </summary>
      private static readonly Dictionary<long, List<ZDOID>> Built = new Dictionary<long, List<ZDOID>>();
      /// <summary>
      /// Hearths reported by clients, each paired with the Time.time after which the server stops
      /// waiting for its creator to appear.
      /// </summary>
      private static readonly List<KeyValuePair<ZDOID, float>> Waiting = new List<KeyValuePair<ZDOID, float>>();
      /// <summary>
      /// Scratch buffer for Sweep, emptied after every use.
      /// </summary>
      private static readonly List<ZDO> Found = new List<ZDO>();
      private static bool _hooked;
      private static bool _made;
      private static bool _swept;
      private static bool _failed;
      /// <summary>
      /// -1 means no count has been heard from the server yet. Otherwise it holds the last hearth
      /// count for the local player.
      /// </summary>
      private static int _told = -1;
      /// <summary>
      /// Both times start far in the past, so the first count looks stale and the first Ask is not
      /// throttled.
      /// </summary>
      private static float _toldAt = -100f;
      private static float _askedAt = -100f;
      /// <summary>
      /// Falls back to 5 seconds before the setting exists and otherwise clamps it, so a setting of
      /// 0 gives 1 and 90 gives 60.
      /// </summary>
      internal static float FillTime { get { return Seconds == null ? 5f : Mathf.Clamp(Seconds.Value, 1f, 60f); } }
      /// <summary>
      /// Recomputed on each access rather than cached.
      /// </summary>
      internal static int Hash { get { return PieceName.GetStableHashCode(); } }
      internal static void Register()
      {
         // The event hook and the prefab creation are guarded separately, so a failed Make is not
         // retried but Apply stays hooked.
         if (!_hooked)
         {
            _hooked = true;
            PieceManager.OnPiecesRegistered += Apply;
         }
         if (_made) return;
         _made = true;
         try { Make(); } catch (System.Exception e) { Plugin.Log.LogWarning("The rune hearth could not be made, so it is left out. " + e.Message); }
      }
      internal static void Apply()
      {
         bool on = LanternRing.On;
         foreach (Piece piece in Pieces) if (piece != null) piece.m_enabled = on;
      }
      private static void Make()
      {
         // Returns early if a prefab with this name already exists, so a second Make does not
         // register a duplicate.
         if (PrefabManager.Instance.GetPrefab(PieceName) != null) return;
         GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(PieceName, "stone_wall_1x1");
         // The clone has to carry both Piece and WearNTear, because both are configured below. A
         // partial clone is destroyed so it does not linger.
         if (prefab == null || prefab.GetComponent<Piece>() == null || prefab.GetComponent<WearNTear>() == null)
         {
            if (prefab != null) Object.DestroyImmediate(prefab);
            Plugin.Log.LogWarning("The game has no stone wall to build the rune hearth from, so it is left out.");
            return;
         }
         Material stone = LanternLooks.Solid("stone_wall_1x1", new Color(0.45f, 0.45f, 0.43f));
         Material iron = LanternLooks.Solid("iron_grate", new Color(0.15f, 0.15f, 0.17f));
         Material wood = LanternLooks.Solid("wood_pole2", new Color(0.30f, 0.20f, 0.12f));
         // Removes the wall's own visuals and colliders so only the hearth model and its boxes
         // remain. Children are walked backwards because destroying them shifts the indices.
         for (int i = prefab.transform.childCount - 1; i >= 0; i--) Object.DestroyImmediate(prefab.transform.GetChild(i).gameObject);
         foreach (Collider collider in prefab.GetComponents<Collider>()) Object.DestroyImmediate(collider);
         GameObject model = new GameObject("new");
         model.layer = prefab.layer;
         model.transform.SetParent(prefab.transform, false);
         GameObject cast = LanternLooks.Model(PieceName);
         if (cast != null)
         {
            GameObject copy = Object.Instantiate(cast, model.transform, false);
            copy.name = PieceName;
            foreach (Transform part in copy.GetComponentsInChildren<Transform>(true)) part.gameObject.layer = prefab.layer;
            // A bundled model without colliders gets two boxes: a 2.6 by 1.2 base and a 1.2 by 1.6
            // column above it.
            if (copy.GetComponentInChildren<Collider>(true) == null)
            {
               Box(model.transform, new Vector3(0f, 0.6f, 0f), new Vector3(2.6f, 1.2f, 2.6f));
               Box(model.transform, new Vector3(0f, 1.9f, 0f), new Vector3(1.2f, 1.6f, 1.2f));
            }
         }
         else Build(model.transform, stone, iron, wood);
         WearNTear wntOnly = prefab.GetComponent<WearNTear>();
         // All three wear states point at the same model, so damage never swaps the visuals.
         wntOnly.m_new = model;
         wntOnly.m_worn = model;
         wntOnly.m_broken = model;
         wntOnly.m_wet = null;
         wntOnly.m_health = 2500f;
         wntOnly.m_noRoofWear = true;
         wntOnly.m_noSupportWear = false;

         Piece piece = prefab.GetComponent<Piece>();
         piece.m_groundPiece = false;
         piece.m_canBeRemoved = true;
         piece.m_clipGround = true;
         piece.m_groundOnly = false;
         piece.m_cultivatedGroundOnly = false;
         piece.m_vegetationGroundOnly = false;
         piece.m_notOnFloor = false;
         piece.m_notOnWood = false;
         piece.m_notOnTiltingSurface = false;
         piece.m_inCeilingOnly = false;
         piece.m_onlyInTeleportArea = false;
         piece.m_onlyInBiome = Heightmap.Biome.None;
         piece.m_waterPiece = false;
         piece.m_noInWater = true;
         piece.m_allowRotatedOverlap = false;
         prefab.AddComponent<RuneHearthLook>();

         // Icon lookup tries three sources in order: the bundle sprite, then Art icons under the
         // piece name, then the green lantern ring icon. If all three fail, the piece gets no
         // icon.
         Sprite sprite = Bundles.Present("cysara_lanternrings.bundle") ? Bundles.Sprite("cysara_lanternrings.bundle", "MP_RuneHearthIcon") : null;
         Sprite[] pack = sprite != null ? new[] { sprite } : Art.Icons(PieceName);
         if (pack == null || pack.Length == 0) pack = Art.Icons("MP_LanternRing_Green");
         CustomPiece custom = new CustomPiece(prefab, false, new PieceConfig
         {
            Name = Loc.Token("rune_hearth_name"),
            Description = Loc.Token("rune_hearth_desc"),
            PieceTable = PieceTables.Hammer,
            Category = PieceCategories.Misc,
            CraftingStation = CraftingStations.Stonecutter,
            Icon = pack != null && pack.Length > 0 ? pack[0] : null,
            Requirements = new[]
            {
               new RequirementConfig { Item = "Stone", Amount = 30, Recover = true },
               new RequirementConfig { Item = "SurtlingCore", Amount = 4, Recover = true },
               new RequirementConfig { Item = "Crystal", Amount = 4, Recover = true },
               new RequirementConfig { Item = "Iron", Amount = 6, Recover = true }
            }
         });
         // The piece is only tracked when the manager accepted it. Apply then sets its enabled
         // state straight away instead of waiting for the registration event.
         if (PieceManager.Instance.AddPiece(custom) && custom.Piece != null) Pieces.Add(custom.Piece);
         Apply();
      }
      /// <summary>
      /// Adds an invisible box collider as a child of parent, on the parent's layer, centred at the
      /// local position at.
      /// </summary>
      private static void Box(Transform parent, Vector3 at, Vector3 size)
      {
         GameObject box = new GameObject("collider") { layer = parent.gameObject.layer };
         box.transform.SetParent(parent, false);
         box.transform.localPosition = at;
         box.AddComponent<BoxCollider>().size = size;
      }
      /// <summary>
      /// Builds the procedural model: a stepped stone base, four leaning standing stones with
      /// glowing runes, a wooden and iron cage, a pyramid roof and a glowing core. Each visible
      /// tier is matched by a Box collider.
      /// </summary>
      internal static void Build(Transform root, Material stone, Material iron, Material wood)
      {
         Mesh cube = LanternLooks.Primitive(PrimitiveType.Cube), tube = LanternLooks.Primitive(PrimitiveType.Cylinder), pyramid = LanternLooks.Cone(8);
         LanternLooks.Stone(root, cube, stone, new Vector3(0f, 0.15f, 0f), Quaternion.Euler(0f, 0f, 0f), new Vector3(2.7f, 0.3f, 2.7f));
         LanternLooks.Stone(root, cube, stone, new Vector3(0f, 0.15f, 0f), Quaternion.Euler(0f, 45f, 0f), new Vector3(2.3f, 0.28f, 2.3f));
         LanternLooks.Stone(root, cube, stone, new Vector3(0f, 0.43f, 0f), Quaternion.Euler(0f, 0f, 0f), new Vector3(2.15f, 0.28f, 2.15f));
         LanternLooks.Stone(root, cube, stone, new Vector3(0f, 0.68f, 0f), Quaternion.Euler(0f, 45f, 0f), new Vector3(1.5f, 0.24f, 1.5f));
         LanternLooks.Stone(root, cube, stone, new Vector3(0f, 0.86f, 0f), Quaternion.Euler(0f, 0f, 0f), new Vector3(1.15f, 0.14f, 1.15f));
         Box(root, new Vector3(0f, 0.15f, 0f), new Vector3(2.7f, 0.3f, 2.7f));
         Box(root, new Vector3(0f, 0.43f, 0f), new Vector3(2.15f, 0.28f, 2.15f));
         Box(root, new Vector3(0f, 0.75f, 0f), new Vector3(1.5f, 0.3f, 1.5f));
         // Standing stones sit at 45, 135, 225 and 315 degrees, 1.08 out from the centre. For i =
         // 0, side is about (0.76, 0, 0.76) and height is 2.55, so the stone's centre is at y =
         // 0.56 + 1.275 = 1.835 and its cap at 0.56 + 2.55 + 0.08 = 3.19.
         for (int i = 0; i < 4; i++)
         {
            float angle = (45f + i * 90f) * Mathf.Deg2Rad;
            Vector3 side = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * 1.08f;
            // Even-indexed stones are 2.55 tall and odd-indexed stones are 2.2 tall.
            float height = i % 2 == 0 ? 2.55f : 2.2f;
            // Faces the stone toward the centre and tips it back 7 degrees.
            Quaternion lean = Quaternion.LookRotation(-side.normalized) * Quaternion.Euler(-7f, 0f, 0f);
            GameObject stoneObject = LanternLooks.Stone(root, cube, stone, side + Vector3.up * (0.56f + height * 0.5f), lean, new Vector3(0.48f, height, 0.3f));
            stoneObject.name = "standing_stone";
            LanternLooks.Stone(root, cube, stone, side + Vector3.up * (0.56f + height + 0.08f), lean * Quaternion.Euler(0f, 0f, 8f), new Vector3(0.56f, 0.16f, 0.36f));
            // The collider is 0.48 deep rather than the stone's 0.3, and it does not lean.
            Box(root, side + Vector3.up * (0.56f + height * 0.5f), new Vector3(0.48f, height, 0.48f));
            // Each stone gets two runes on each face, 0.62 apart in height. The (height - 2.2) *
            // 0.5 term lifts the runes on tall stones by 0.175. Inner runes are named rune_0 to
            // rune_7 and outer runes rune_8 to rune_15. Each outer rune uses the glyph index one
            // higher than the inner rune it backs.
            for (int face = 0; face < 2; face++)
            {
               ((LanternLooks.Quad(root, LanternLooks.Lit(LanternLooks.Glyph(i * 2 + face), LanternLooks.Green, 0.95f), side + lean * new Vector3(0f, 0f, 0.16f) + Vector3.up * (1.05f + face * 0.62f + (height - 2.2f) * 0.5f), lean * Quaternion.Euler(0f, 180f, 0f), 0.36f))).name = "rune_" + (i * 2 + face);
               ((LanternLooks.Quad(root, LanternLooks.Lit(LanternLooks.Glyph(i * 2 + face + 1), LanternLooks.Green, 0.95f), side - lean * new Vector3(0f, 0f, 0.16f) + Vector3.up * (1.05f + face * 0.62f + (height - 2.2f) * 0.5f), lean, 0.36f))).name = "rune_" + (i * 2 + face + 8);
            }
         }
         // Four wooden posts at 0, 90, 180 and 270 degrees, 0.56 from the centre. Each post has
         // iron collars at y = 1.02 and y = 2.5.
         for (int i = 0; i < 4; i++)
         {
            float angle = i * 90f * Mathf.Deg2Rad;
            Vector3 side = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * 0.56f;
            LanternLooks.Stone(root, tube, wood, side + Vector3.up * 1.72f, Quaternion.identity, new Vector3(0.11f, 0.86f, 0.11f));
            LanternLooks.Stone(root, cube, iron, side + Vector3.up * 1.02f, Quaternion.Euler(0f, i * 90f, 0f), new Vector3(0.17f, 0.1f, 0.17f));
            LanternLooks.Stone(root, cube, iron, side + Vector3.up * 2.5f, Quaternion.Euler(0f, i * 90f, 0f), new Vector3(0.17f, 0.1f, 0.17f));
         }
         LanternLooks.Stone(root, LanternLooks.Torus(0.5f, 0.05f, 32, 6), iron, Vector3.up * 1.05f, Quaternion.identity, new Vector3(1.2f, 1f, 1.2f));
         LanternLooks.Stone(root, LanternLooks.Torus(0.5f, 0.05f, 32, 6), iron, Vector3.up * 2.48f, Quaternion.identity, new Vector3(1.2f, 1f, 1.2f));
         LanternLooks.Stone(root, tube, iron, Vector3.up, Quaternion.identity, new Vector3(0.95f, 0.04f, 0.95f));
         // Ten thin iron bars spaced 36 degrees apart, offset by half a step so the first sits at
         // 18 degrees.
         for (int i = 0; i < 10; i++)
         {
            float angle = (i + 0.5f) * 36f * Mathf.Deg2Rad;
            Vector3 side = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * 0.46f;
            LanternLooks.Stone(root, tube, iron, side + Vector3.up * 1.76f, Quaternion.Euler(0f, 0f, 0f), new Vector3(0.035f, 0.72f, 0.035f));
         }
         LanternLooks.Stone(root, pyramid, iron, Vector3.up * 2.52f, Quaternion.identity, new Vector3(1.3f, 0.55f, 1.3f));
         LanternLooks.Stone(root, LanternLooks.Torus(0.5f, 0.07f, 24, 6), iron, Vector3.up * 3.18f, Quaternion.Euler(90f, 0f, 0f), new Vector3(0.36f, 0.36f, 0.36f));
         LanternLooks.Stone(root, tube, iron, Vector3.up * 3.0f, Quaternion.identity, new Vector3(0.06f, 0.1f, 0.06f));
         Box(root, new Vector3(0f, 1.76f, 0f), new Vector3(1.05f, 1.6f, 1.05f));
         // The core is a separate named child at y = 1.72 holding a gem, a bright inner sphere and
         // a faint outer sphere.
         GameObject core = new GameObject("MP_RuneHearth_Core") { layer = root.gameObject.layer };
         core.transform.SetParent(root, false);
         core.transform.localPosition = Vector3.up * 1.72f;
         LanternLooks.Part(core.transform, LanternLooks.Gem(), LanternLooks.Glow(LanternLooks.Green, 0.95f), Vector3.zero, Quaternion.identity, new Vector3(0.42f, 0.55f, 0.42f));
         LanternLooks.Part(core.transform, LanternLooks.Primitive(PrimitiveType.Sphere), LanternLooks.Glow(Color.Lerp(LanternLooks.Green, Color.white, 0.6f), 1f), Vector3.zero, Quaternion.identity, Vector3.one * 0.20f);
         LanternLooks.Part(core.transform, LanternLooks.Primitive(PrimitiveType.Sphere), LanternLooks.Glow(LanternLooks.Green, 0.25f), Vector3.zero, Quaternion.identity, Vector3.one * 0.62f);
      }
      /// <summary>
      /// Returns false when the piece has no creator (0), so an unowned piece never counts as the
      /// player's.
      /// </summary>
      internal static bool Mine(Piece piece, Player player) { return piece != null && player != null && piece.GetCreator() != 0L && piece.GetCreator() == player.GetPlayerID(); }
      /// <summary>
      /// Matches on the prefab name, so both clones and the prefab itself count as hearths.
      /// </summary>
      internal static bool IsHearth(Piece piece) { return piece != null && Utils.GetPrefabName(piece.gameObject) == PieceName; }
      [HarmonyPostfix]
      [HarmonyPatch(typeof(Game), "Start")]
      private static void RegisterRpc()
      {
         // Runs after each Game.Start. Along with registering the RPCs, it clears the per-session
         // counts so the server sweeps again and the client asks again.
         if (ZRoutedRpc.instance == null) return;
         try
         {
            ZRoutedRpc.instance.Register<long>(AskCall, Asked);
            ZRoutedRpc.instance.Register<long, int, bool>(ToldCall, Told);
            ZRoutedRpc.instance.Register<ZDOID>(PlacedCall, Placed);
         }
         catch (System.Exception e) { Plugin.Log.LogWarning("The rune hearth could not talk to the server this session: " + e.Message); }
         // _toldAt is left unchanged here; _told = -1 with no fresh answer leaves Guard to ask
         // again.
         _swept = false;
         Built.Clear();
         Waiting.Clear();
         _told = -1;
      }
      /// <summary>
      /// Server only. Replies to the asking peer with the player's current count and refused =
      /// false.
      /// </summary>
      private static void Asked(long sender, long player)
      {
         if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
         int count = Count(player);
         ZRoutedRpc.instance.InvokeRoutedRPC(sender, ToldCall, player, count, false);
      }
      /// <summary>
      /// Ignored unless the reply is about the local player. A refused reply also shows the
      /// one-hearth message.
      /// </summary>
      private static void Told(long sender, long player, int count, bool refused)
      {
         Player me = Player.m_localPlayer;
         if (me == null || me.GetPlayerID() != player) return;
         _told = count;
         _toldAt = Time.time;
         if (refused) me.Message(MessageHud.MessageType.Center, Loc.T("rune_hearth_one"));
      }
      /// <summary>
      /// Server only. The new hearth's creator may not be set on its ZDO yet, so it is queued for
      /// 15 seconds and checked in Tick.
      /// </summary>
      private static void Placed(long sender, ZDOID id)
      {
         if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
         Waiting.Add(new KeyValuePair<ZDOID, float>(id, Time.time + 15f));
      }
      /// <summary>
      /// Runs at most once per session. It loads every hearth ZDO into Built, and the first hearth
      /// found for a creator becomes that creator's one.
      /// </summary>
      private static void Sweep()
      {
         if (_swept || ZDOMan.instance == null) return;
         _swept = true;
         Built.Clear();
         Found.Clear();
         int cursor = 0;
         // The iterative lookup returns true when it has finished. The loop bound of 1000000 only
         // stops it from spinning forever.
         for (int i = 0; i < 1000000 && !ZDOMan.instance.GetAllZDOsWithPrefabIterative(PieceName, Found, ref cursor); i++) { }
         foreach (ZDO zdo in Found) Note(zdo);
         Found.Clear();
      }
      /// <summary>
      /// Returns false only when the creator already holds a different, still valid hearth. Invalid
      /// ZDOs, ZDOs without a creator and ids already listed all return true. For example, if a
      /// creator's list holds A and A has been destroyed, Tidy drops A and a new B is accepted.
      /// </summary>
      private static bool Note(ZDO zdo)
      {
         if (zdo == null || !zdo.IsValid()) return true;
         long who = zdo.GetLong(ZDOVars.s_creator, 0L);
         if (who == 0L) return true;
         List<ZDOID> list;
         if (!Built.TryGetValue(who, out list)) { list = new List<ZDOID>(); Built[who] = list; }
         Tidy(list);
         if (list.Contains(zdo.m_uid)) return true;
         if (list.Count > 0) return false;
         list.Add(zdo.m_uid);
         return true;
      }
      /// <summary>
      /// Removes ids whose ZDO is gone or invalid. It walks backwards so removals do not skip
      /// entries.
      /// </summary>
      private static void Tidy(List<ZDOID> list)
      {
         for (int i = list.Count - 1; i >= 0; i--)
         {
            ZDO zdo = ZDOMan.instance.GetZDO(list[i]);
            if (zdo == null || !zdo.IsValid()) list.RemoveAt(i);
         }
      }
      /// <summary>
      /// Sweeps first, so the first count of a session already includes hearths loaded from the
      /// world.
      /// </summary>
      private static int Count(long player)
      {
         Sweep();
         List<ZDOID> list;
         if (!Built.TryGetValue(player, out list)) return 0;
         Tidy(list);
         return list.Count;
      }
      /// <summary>
      /// Deletes the rejected hearth. If its object is loaded, the server takes ownership, drops
      /// the resources and destroys it; otherwise it only destroys the ZDO, and no resources are
      /// dropped.
      /// </summary>
      private static void Refuse(ZDO zdo)
      {
         long who = zdo.GetLong(ZDOVars.s_creator, 0L);
         ZNetView view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
         if (view != null)
         {
            view.ClaimOwnership();
            Piece piece = view.GetComponent<Piece>();
            if (piece != null) piece.DropResources();
            ZNetScene.instance.Destroy(view.gameObject);
         }
         else { zdo.SetOwner(ZDOMan.GetSessionID()); ZDOMan.instance.DestroyZDO(zdo); }
         // Routed calls go to the peers, and the host's own local player is handled by the direct
         // Told call below.
         foreach (ZNetPeer peer in ZNet.instance.GetPeers()) ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, ToldCall, who, 1, true);
         if (Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == who) Told(0L, who, 1, true);
      }
      /// <summary>
      /// Server path for a hearth instance it sees; any view that fails the checks is ignored.
      /// Hearths without a creator are left alone.
      /// </summary>
      internal static void ServerSaw(ZNetView view)
      {
         if (ZNet.instance == null || !ZNet.instance.IsServer() || view == null || !view.IsValid()) return;
         Sweep();
         ZDO zdo = view.GetZDO();
         if (zdo.GetLong(ZDOVars.s_creator, 0L) != 0L && !Note(zdo)) Refuse(zdo);
      }
      [HarmonyPostfix]
      [HarmonyPatch(typeof(ZNetScene), "Update")]
      private static void Tick()
      {
         // Runs after each ZNetScene.Update, but does nothing unless the server has queued
         // hearths.
         if (Waiting.Count == 0 || ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
         try
         {
            Sweep();
            // Walks backwards so RemoveAt does not skip entries. An entry leaves the queue once
            // its creator is known, or when its 15-second deadline passes.
            for (int i = Waiting.Count - 1; i >= 0; i--)
            {
               ZDO zdo = ZDOMan.instance.GetZDO(Waiting[i].Key);
               if (zdo != null && zdo.GetLong(ZDOVars.s_creator, 0L) != 0L)
               {
                  Waiting.RemoveAt(i);
                  if (!Note(zdo)) Refuse(zdo);
               }
               else if (Time.time > Waiting[i].Value) Waiting.RemoveAt(i);
            }
         }
         catch (System.Exception e)
         {
            // On any error the whole queue is dropped, and only the first failure is logged.
            Waiting.Clear();
            if (!_failed) { _failed = true; Plugin.Log.LogWarning("The rune hearth count tripped up. This is only logged once. " + e.Message); }
         }
      }
      /// <summary>
      /// Asks at most once every 4 seconds. A host counts locally and stores the answer at once; a
      /// client sends the request to the server and waits for Told.
      /// </summary>
      private static void Ask(Player player)
      {
         if (Time.time - _askedAt < 4f || ZRoutedRpc.instance == null || ZNet.instance == null) return;
         _askedAt = Time.time;
         if (ZNet.instance.IsServer()) { _told = Count(player.GetPlayerID()); _toldAt = Time.time; return; }
         ZNetPeer server = ZNet.instance.GetServerPeer();
         if (server != null) ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, AskCall, player.GetPlayerID());
      }
      [HarmonyPostfix]
      [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
      private static void Watch(Player __instance)
      {
         // Asking while the placement ghost shows a hearth helps Guard find a fresh count at
         // placement time.
         if (__instance != Player.m_localPlayer || !LanternRing.On) return;
         try { if (IsHearth(__instance.GetSelectedPiece())) Ask(__instance); } catch (System.Exception) { }
      }
      [HarmonyPrefix]
      [HarmonyPatch(typeof(Player), "TryPlacePiece")]
      private static bool Guard(Player __instance, Piece piece, ref bool __result)
      {
         if (__instance != Player.m_localPlayer || !IsHearth(piece)) return true;
         if (!LanternRing.HasRing(__instance)) { __instance.Message(MessageHud.MessageType.Center, Loc.T("rune_hearth_need_ring")); __result = false; return false; }
         Ask(__instance);
         // A count is treated as fresh for 30 seconds.
         bool fresh = Time.time - _toldAt < 30f;
         if (fresh && _told > 0) { __instance.Message(MessageHud.MessageType.Center, Loc.T("rune_hearth_one")); __result = false; return false; }
         // With no fresh count and a request sent within the last 3 seconds, placement waits.
         // Right after Ask sends a request this always applies, because _askedAt was just set to
         // now.
         if (!fresh && Time.time - _askedAt < 3f) { __instance.Message(MessageHud.MessageType.Center, Loc.T("rune_hearth_asking")); __result = false; return false; }
         // Last check when no fresh answer is available: any loaded hearth by this player blocks
         // placement.
         if (!fresh && Local(__instance.GetPlayerID())) { __instance.Message(MessageHud.MessageType.Center, Loc.T("rune_hearth_one")); __result = false; return false; }
         return true;
      }
      [HarmonyPostfix]
      [HarmonyPatch(typeof(Player), "TryPlacePiece")]
      private static void Counted(Player __instance, Piece piece, bool __result)
      {
         // After a successful placement, the local count is set to 1 so a second hearth is blocked
         // for the next 30 seconds, even before the server replies.
         if (!__result || __instance != Player.m_localPlayer || !IsHearth(piece)) return;
         _told = 1;
         _toldAt = Time.time;
      }
      /// <summary>
      /// Only sees hearths currently present in RuneHearthLook.All, as tracked by the client.
      /// </summary>
      private static bool Local(long player) { foreach (RuneHearthLook look in RuneHearthLook.All) if (look != null && look.Creator == player) return true; return false; }
      internal static void Placed(ZNetView view)
      {
         // Client only. It reports a new hearth's ZDO id to the server so Tick can check it there.
         if (view == null || !view.IsValid() || ZRoutedRpc.instance == null || ZNet.instance == null || ZNet.instance.IsServer()) return;
         ZNetPeer server = ZNet.instance.GetServerPeer();
         if (server != null) ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, PlacedCall, view.GetZDO().m_uid);
      }
      /// <summary>
      /// Floors both values and joins them with a slash, using the invariant culture: (3.7, 5)
      /// gives "3/5".
      /// </summary>
      internal static string Percent(float now, float most) { return Mathf.FloorToInt(now).ToString(CultureInfo.InvariantCulture) + "/" + Mathf.FloorToInt(most).ToString(CultureInfo.InvariantCulture); }
   }
}
