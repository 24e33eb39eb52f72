/*
 * Registers three collector pieces, each cloned from an existing prefab, and keeps their placement
 * tied to a nearby source. Register builds each Spec in turn: Make clones the source prefab, Strip
 * removes its behaviours, and Make then adds a CollectorPiece and registers the result with the
 * hammer. Init hooks Apply to config syncs and piece registration, so each piece's m_enabled
 * follows its synced toggle. While the player places a piece, CheckGhost caches the ghost's kind
 * and its Linked result, and marks an unlinked ghost Invalid. After a failed placement,
 * ExplainRefusal reads that same cached result to show the player what is needed.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// The tar, feather and guck collector posts. Each is a hammer piece cloned
/// from a vanilla piece, limited to its biomes, and built at its crafting
/// station. It can only be placed near what it gathers from: a tar pool, a
/// tree, or a guck sack. Each kind can be switched on or off in the synced
/// settings.
/// </summary>
[HarmonyPatch]
internal static class Collectors
{
    /// <summary>
    /// One row per kind. Costs and Amounts are parallel arrays that Make reads by the same index,
    /// so each cost needs an amount.
    /// </summary>
    internal sealed class Spec
    {
        public Kind Kind;
        public string Prefab;
        /// <summary>
        /// The prefab that gets cloned. If it cannot be found, Make logs a warning and the kind is
        /// never registered.
        /// </summary>
        public string From;
        public string Item;
        /// <summary>
        /// Prefix for the localisation tokens Key+"_name", Key+"_name_desc" and Key+"_needs".
        /// </summary>
        public string Key;
        public Heightmap.Biome Biomes;
        /// <summary>
        /// Multiplied into the material colours. White means the materials are left untouched.
        /// </summary>
        public Color Tint;
        /// <summary>
        /// The crafting station a collector is built at - a forge for the
        /// tar and guck posts, a workbench for the feather post.
        /// </summary>
        public string Station;
        public string[] Costs;
        public int[] Amounts;
    }

    internal enum Kind { Tar, Feather, Guck }
    internal enum State { Off, Working, Unlinked, Waiting, Full }

    internal static readonly Spec[] Specs =
    {
        new Spec { Kind = Kind.Tar, Prefab = "MP_TarCollector", From = "piece_chest_barrel",
            Item = "Tar", Key = "collectors_tar", Biomes = Heightmap.Biome.Plains,
            Tint = new Color(0.35f, 0.3f, 0.28f, 1f),
            Station = "forge", Costs = new[] { "Wood", "Iron" }, Amounts = new[] { 10, 2 } },
        new Spec { Kind = Kind.Feather, Prefab = "MP_FeatherCollector", From = "piece_birdnest",
            Item = "Feathers", Key = "collectors_feather",
            Biomes = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains,
            Tint = Color.white,
            Station = "piece_workbench", Costs = new[] { "Wood", "Feathers" }, Amounts = new[] { 6, 2 } },
        new Spec { Kind = Kind.Guck, Prefab = "MP_GuckCollector", From = "piece_sapcollector",
            Item = "Guck", Key = "collectors_guck", Biomes = Heightmap.Biome.Swamp,
            Tint = new Color(0.55f, 0.85f, 0.45f, 1f),
            Station = "forge", Costs = new[] { "ElderBark", "Iron" }, Amounts = new[] { 4, 1 } }
    };

    /// <summary>
    /// These stay null until config is bound, so every reader below falls back to a default.
    /// </summary>
    internal static Synced<bool> TarOn, FeatherOn, GuckOn;
    internal static Synced<float> TarMinutes, FeatherMinutes, GuckMinutes;
    internal static Synced<int> Capacity;
    internal static Synced<bool> FillChests;

    /// <summary>
    /// The registered piece of each kind, so a config change can enable or
    /// disable building it.
    /// </summary>
    private static readonly Dictionary<Kind, Piece> Pieces = new Dictionary<Kind, Piece>();

    internal static void Init()
    {
        // The guard keeps a second Init call from subscribing Apply twice to each event.
        if (_hooked) { return; }
        _hooked = true;
        ConfigSync.Changed += Apply;
        PieceManager.OnPiecesRegistered += Apply;
    }

    internal static bool On(Kind kind)
    {
        // Any kind that is not Tar or Feather reads GuckOn.
        Synced<bool> value = kind == Kind.Tar ? TarOn : kind == Kind.Feather ? FeatherOn : GuckOn;
        return value != null && value.Value;
    }

    internal static float Minutes(Kind kind)
    {
        Synced<float> value = kind == Kind.Tar ? TarMinutes : kind == Kind.Feather ? FeatherMinutes : GuckMinutes;
        // An unset value means 30 minutes. The clamp keeps the result between half a minute and a
        // day, so 0 becomes 0.5 and 2000 becomes 1440.
        return Mathf.Clamp(value != null ? value.Value : 30f, 0.5f, 1440f);
    }

    internal static bool FillChestsOn() => FillChests != null && FillChests.Value;
    /// <summary>
    /// An unset value means 10, and the result is clamped to 1 through 100.
    /// </summary>
    internal static int Cap() => Mathf.Clamp(Capacity != null ? Capacity.Value : 10, 1, 100);

    internal static Spec SpecOf(Kind kind)
    {
        foreach (var spec in Specs) { if (spec.Kind == kind) { return spec; } }
        // A kind with no matching row falls back to the tar row.
        return Specs[0];
    }

    internal static void Register()
    {
        foreach (var spec in Specs)
        {
            // A throw in one spec is logged with its message only, and the other specs still get
            // built.
            try { Make(spec); }
            catch (Exception e) { Plugin.Log.LogWarning("Could not make the " + spec.Prefab
                + " piece, so it will be unavailable: " + e.Message); }
        }
    }

    private static void Make(Spec spec)
    {
        if (PrefabManager.Instance.GetPrefab(spec.From) == null)
        {
            Plugin.Log.LogWarning("Could not find '" + spec.From + "', so " + spec.Prefab
                + " will be unavailable.");
            return;
        }

        var prefab = PrefabManager.Instance.CreateClonedPrefab(spec.Prefab, spec.From);
        // The lines below use Piece and ZNetView without null checks, so a clone missing either
        // one is dropped here.
        if (prefab == null || prefab.GetComponent<Piece>() == null || prefab.GetComponent<ZNetView>() == null)
        {
            Plugin.Log.LogWarning("Could not clone '" + spec.From + "', so " + spec.Prefab
                + " will be unavailable.");
            return;
        }

        // Strip runs before CollectorPiece is added; otherwise Strip would destroy the new
        // component.
        Strip(prefab);

        var piece = prefab.GetComponent<Piece>();
        // Free-standing, limited to the post's biomes, and no comfort.
        piece.m_mustConnectTo = null;
        piece.m_mustBeAboveConnected = false;
        piece.m_onlyInBiome = spec.Biomes;
        piece.m_groundOnly = false;
        piece.m_groundPiece = false;
        piece.m_cultivatedGroundOnly = false;
        piece.m_comfort = 0;
        // Persistent, so placed posts are kept in the world's saved data.
        prefab.GetComponent<ZNetView>().m_persistent = true;

        if (spec.Tint != Color.white)
        {
            Tint(prefab, spec.Tint);
        }

        // CollectorPiece reads m_kind to know which Spec it serves.
        var collector = prefab.AddComponent<CollectorPiece>();
        collector.m_kind = spec.Kind;

        var costs = new RequirementConfig[spec.Costs.Length];
        for (int i = 0; i < spec.Costs.Length; i++)
        {
            // Recover is true, so these materials are recoverable from the piece.
            costs[i] = new RequirementConfig { Item = spec.Costs[i], Amount = spec.Amounts[i], Recover = true };
        }

        var definition = new CustomPiece(prefab, false, new PieceConfig
        {
            Name = Loc.Token(spec.Key + "_name"),
            Description = Loc.Token(spec.Key + "_name_desc"),
            PieceTable = PieceTables.Hammer,
            Category = PieceCategories.Crafting,
            CraftingStation = spec.Station,
            Requirements = costs
        });

        // Only pieces that register successfully go into Pieces. Their initial buildable state
        // comes from the current toggle, and Apply updates it later.
        if (PieceManager.Instance.AddPiece(definition))
        {
            if (definition.Piece != null)
            {
                Pieces[spec.Kind] = definition.Piece;
                definition.Piece.m_enabled = On(spec.Kind);
            }
            Plugin.Log.LogInfo("Registered " + spec.Prefab + ".");
        }
    }

    private static void Strip(GameObject prefab)
    {
        // Every MonoBehaviour on the root is destroyed except the net view, the piece and the wear
        // component.
        foreach (var behaviour in prefab.GetComponents<MonoBehaviour>())
        {
            if (behaviour is ZNetView || behaviour is Piece || behaviour is WearNTear) { continue; }
            UnityEngine.Object.DestroyImmediate(behaviour);
        }

        // GetComponents only searched the root, so children, including inactive ones, get a second
        // pass for containers and pickables.
        foreach (var container in prefab.GetComponentsInChildren<Container>(true))
        {
            UnityEngine.Object.DestroyImmediate(container);
        }

        foreach (var pickable in prefab.GetComponentsInChildren<Pickable>(true))
        {
            UnityEngine.Object.DestroyImmediate(pickable);
        }

        var wear = prefab.GetComponent<WearNTear>();
        if (wear != null)
        {
            wear.m_noRoofWear = false;
        }
    }

    private static void Tint(GameObject prefab, Color tint)
    {
        foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
        {
            // Particle renderers keep their original materials.
            if (renderer is ParticleSystemRenderer) { continue; }
            var materials = renderer.sharedMaterials;
            var tinted = new Material[materials.Length];
            for (int i = 0; i < materials.Length; i++)
            {
                if (materials[i] == null) { continue; }
                // Each material is copied before tinting, so the source prefab's shared materials
                // stay unchanged. Null slots stay null in the new array.
                tinted[i] = new Material(materials[i]);
                // The tint is applied per channel, so a white base times the guck tint gives
                // (0.55, 0.85, 0.45).
                if (tinted[i].HasProperty("_Color")) { tinted[i].color = tinted[i].color * tint; }
            }
            renderer.sharedMaterials = tinted;
        }
    }

    /// <summary>
    /// Only touches pieces that registered, and a destroyed entry is skipped.
    /// </summary>
    internal static void Apply()
    {
        foreach (var entry in Pieces)
        {
            if (entry.Value != null) { entry.Value.m_enabled = On(entry.Key); }
        }
    }

    /// <summary>
    /// Whether a post of this kind stands near what it gathers from. A tar
    /// post needs a tar volume or tar pickable within 10 metres, or a tar
    /// volume centred within 30. A feather post needs a tree within 1.25
    /// metres. A guck post needs a guck sack within 12 metres.
    /// </summary>
    internal static bool Linked(Kind kind, Vector3 at)
    {
        switch (kind)
        {
            case Kind.Tar:
            {
                // A mask of -1 means all layers, and trigger colliders are counted too.
                int count = Physics.OverlapSphereNonAlloc(at, 10f, Hits, -1, QueryTriggerInteraction.Collide);
                for (int i = 0; i < count; i++)
                {
                    var hit = Hits[i];
                    if (hit == null) { continue; }
                    var volume = hit.GetComponentInParent<LiquidVolume>();
                    if (volume != null && volume.m_liquidType == LiquidType.Tar) { return true; }
                    var pickable = hit.GetComponentInParent<Pickable>();
                    // Matches a pickable only by the exact name of its item prefab.
                    if (pickable != null && pickable.m_itemPrefab != null && pickable.m_itemPrefab.name == "Tar") { return true; }
                }

                // The list of liquid volumes is found at most once a second.
                float now = Time.realtimeSinceStartup;
                // Rebuilds the cache when it is empty, expired, or its deadline is more than a
                // second ahead. For example, with the deadline at 6.0, a call at 5.2 reuses the
                // list, while a call at 6.0 rebuilds it and sets the deadline to 7.0.
                if (_tarPools == null || now >= _tarPoolsAt || _tarPoolsAt - now > TarPoolsEvery)
                {
                    _tarPools = UnityEngine.Object.FindObjectsOfType<LiquidVolume>();
                    _tarPoolsAt = now + TarPoolsEvery;
                }

                foreach (var pool in _tarPools)
                {
                    // 900 is 30 squared, so this compares squared 3D distance to the pool's centre
                    // without taking a square root.
                    if (pool != null && pool.m_liquidType == LiquidType.Tar
                        && (pool.transform.position - at).sqrMagnitude < 900f)
                    {
                        return true;
                    }
                }
                return false;
            }
            case Kind.Feather:
            {
                // Triggers are ignored here, and a tree must have a collider within 1.25 m.
                int count = Physics.OverlapSphereNonAlloc(at, 1.25f, Hits, -1, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < count; i++)
                {
                    if (Hits[i] != null && Hits[i].GetComponentInParent<TreeBase>() != null) { return true; }
                }
                return false;
            }
            default:
            {
                int count = Physics.OverlapSphereNonAlloc(at, 12f, Hits, -1, QueryTriggerInteraction.Collide);
                for (int i = 0; i < count; i++)
                {
                    var hit = Hits[i] != null ? Hits[i].GetComponentInParent<ZNetView>() : null;
                    // This is a prefix test on the instance's GameObject name, so a suffix on the
                    // spawned name still matches.
                    if (hit != null && hit.gameObject.name.StartsWith("GuckSack", StringComparison.Ordinal)) { return true; }
                }
                return false;
            }
        }
    }

    /// <summary>
    /// With seasons active, feather posts work faster in spring and slower
    /// in autumn and winter. Other kinds keep their normal pace.
    /// </summary>
    internal static float SeasonPace(Kind kind)
    {
        // Only feather posts vary with the season. Summer and any other season hit the default and
        // run at normal pace.
        if (kind != Kind.Feather || !Seasons.Active) { return 1; }
        switch (Seasons.Current)
        {
            case Seasons.Season.Spring: return 1.5f;
            case Seasons.Season.Autumn: return 0.75f;
            case Seasons.Season.Winter: return 0.5f;
            default: return 1;
        }
    }

    internal static Kind? KindOf(GameObject go)
    {
        if (go == null) { return null; }
        string name = Utils.GetPrefabName(go);
        // Exact comparison of the prefab name, so only the cloned collector prefabs match.
        foreach (var spec in Specs) { if (name == spec.Prefab) { return spec.Kind; } }
        return null;
    }

    private static readonly AccessTools.FieldRef<Player, GameObject> Ghost =
        SafeAccess.FieldRef<Player, GameObject>("m_placementGhost");
    private static readonly AccessTools.FieldRef<Player, Player.PlacementStatus> Status =
        SafeAccess.FieldRef<Player, Player.PlacementStatus>("m_placementStatus");

    /// <summary>
    /// Marks a collector ghost invalid while what it gathers from is out of
    /// reach. The check is redone when the kind changes, when the ghost moves,
    /// or every half second.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    private static void CheckGhost(Player __instance)
    {
        // Only the local player's ghost is checked.
        if (__instance == null || __instance != Player.m_localPlayer || Ghost == null || Status == null)
        {
            return;
        }

        var ghost = Ghost(__instance);
        // Only a ghost that is otherwise Valid is checked, so an invalid status set for any other
        // reason is kept.
        if (ghost == null || !ghost.activeSelf || Status(__instance) != Player.PlacementStatus.Valid)
        {
            return;
        }

        // The kind is re-read whenever the ghost object changes.
        if (!ReferenceEquals(ghost, _ghostSeen))
        {
            // KindOf is resolved once per ghost object instead of once per frame.
            _ghostSeen = ghost;
            _ghostSeenKind = KindOf(ghost);
        }

        var kind = _ghostSeenKind;
        if (kind == null) { return; }

        var at = ghost.transform.position;
        // 0.04 is 0.2 m squared. The initial _ghostAt is far away, so the first ghost always gets
        // a fresh Linked check.
        if (kind.Value != _ghostKind || (at - _ghostAt).sqrMagnitude > 0.04f || Time.time >= _ghostNext)
        {
            _ghostKind = kind.Value;
            _ghostAt = at;
            _ghostNext = Time.time + 0.5f;
            _ghostLinked = Linked(kind.Value, at);
        }

        if (!_ghostLinked)
        {
            // This is written through the field reference, so the player's own placement code sees
            // Invalid.
            Status(__instance) = Player.PlacementStatus.Invalid;
        }
    }

    /// <summary>
    /// When a collector could not be placed because its source is out of
    /// reach, tells the player what it needs.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    private static void ExplainRefusal(Player __instance, Piece piece, bool __result)
    {
        // Acts only after a failed placement by the local player whose status is Invalid.
        if (__result || __instance == null || __instance != Player.m_localPlayer || piece == null
            || Status == null || Status(__instance) != Player.PlacementStatus.Invalid)
        {
            return;
        }

        var kind = KindOf(piece.gameObject);
        // Reuses the result cached by CheckGhost rather than running Linked again.
        if (kind != null && !_ghostLinked)
        {
            __instance.Message(MessageHud.MessageType.Center, Loc.T(SpecOf(kind.Value).Key + "_needs"));
        }
    }

    /// <summary>
    /// Shared only between CheckGhost and ExplainRefusal.
    /// </summary>
    private static bool _ghostLinked;
    private static Kind _ghostKind;
    private static Vector3 _ghostAt = new Vector3(float.MaxValue, 0, 0);
    private static float _ghostNext;

    private static bool _hooked;
    private static GameObject _ghostSeen;
    private static Kind? _ghostSeenKind;
    /// <summary>
    /// Shared by every Linked query. Colliders beyond 256 are never examined.
    /// </summary>
    private static readonly Collider[] Hits = new Collider[256];

    private const float TarPoolsEvery = 1;

    /// <summary>
    /// The tar-pool cache that Linked refreshes at most once per TarPoolsEvery seconds.
    /// </summary>
    private static LiquidVolume[] _tarPools;
    private static float _tarPoolsAt;
}
