/*
 * Registers a hammer-built furniture piece that is a humanoid body on the Players faction, made
 * stationary by turning its MonsterAI off and guarded through NpcGuard, and lists the chests and
 * job stations around a point for it. Register runs once to shape the prefab and hand it to the
 * piece manager gated on two synced switches. Each live instance carries a StewardBody that adds
 * its Character to a shared registry on Awake and removes it on destroy, and the hover patches and
 * Is(Character) read that registry. On placement the body stores its home position, facing and
 * clothing in its ZDO. The owning client keeps restoring these every quarter second, while every
 * client points his gaze at a nearby player.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using CysaRa.Api;
using UnityEngine;

namespace CysaRa.Content
{
    // The barracks steward: a viking body dressed in leather, built with the hammer and standing where
    // he was placed. He is built on the player body, or cloned from the base game's Dverger when that
    // body is absent. His AI is switched off, so he turns and looks where he stands rather than walking.
    internal static class CompanionSteward
    {
        internal const string PrefabName = "MP_BarracksSteward";
        internal const string Group = "CysaRaSteward";
        /// <summary>
        /// ZDO keys for his stored home position, his stored facing and the dress version last laid
        /// on him.
        /// </summary>
        internal const string HomeKey = "MP_StewardHome";
        internal const string TurnKey = "MP_StewardTurn";
        internal const string DressKey = "MP_StewardDress";
        internal const string MovedKey = "MP_StewardMoved";
        /// <summary>
        /// Raising this makes Dress lay the VikingBody look again on every steward whose stored
        /// version differs.
        /// </summary>
        internal const int DressVersion = 1;

        // How close a furnace, fire or bench needs to be to him to be tended or listed.
        internal const float StationReach = 40f;

        // How near a chest has to sit for him to carry from it.
        internal const float ChestReach = 12f;

        /// <summary>
        /// A null Allowed counts as off in the gate that Register sets up.
        /// </summary>
        internal static Synced<bool> Allowed;

        /// <summary>
        /// Becomes his maximum health through m_health.
        /// </summary>
        private const float Life = 300f;
        /// <summary>
        /// Dress reads this by index: 0 is the chest, 1 the legs, 2 the shoulder slot.
        /// </summary>
        private static readonly string[] Wear = { "ArmorLeatherChest", "ArmorLeatherLegs", "CapeDeerHide" };
        private const string BaseCreature = "Dverger";
        internal static readonly int PrefabHash = StringExtensionMethods.GetStableHashCode(PrefabName);
        /// <summary>
        /// Only bodies whose StewardBody woke with a valid ZNetView are here, so Is(Character) is
        /// false for any other copy of the prefab.
        /// </summary>
        private static readonly HashSet<Character> Bodies = new HashSet<Character>();
        /// <summary>
        /// One buffer shared by every Stations call and passed by ref to the overlap; only the
        /// first hits entries of it are read.
        /// </summary>
        private static Collider[] Found = new Collider[1024];

        /// <summary>
        /// One tended place found by Stations; Distance runs from its spot to the queried point and
        /// decides the sort order.
        /// </summary>
        internal sealed class Station
        {
            internal Component Anchor;
            internal JobKind Kind;
            internal Vector3 At;
            internal string Name = "";
            internal float Distance;
        }

        internal static bool Is(Character character)
        {
            return character != null && Bodies.Contains(character);
        }

        /// <summary>
        /// True only when StewardBody sits on the same GameObject as the component, so a child such
        /// as the pick collider does not count.
        /// </summary>
        internal static bool Is(Component part)
        {
            return part != null && part.GetComponent<StewardBody>() != null;
        }

        /// <summary>
        /// The HashSet ignores a repeat add, but NpcGuard.Register is still called each time.
        /// </summary>
        internal static void Add(Character character)
        {
            if (character != null)
            {
                Bodies.Add(character);
                // Registering him with the guard hands him the same protection the other NPCs get.
                NpcGuard.Register(character);
            }
        }

        internal static void Remove(Character character)
        {
            if (character != null)
            {
                Bodies.Remove(character);
                NpcGuard.Unregister(character);
            }
        }

        /// <summary>
        /// Each failure logs a warning and returns, so the steward piece is never added. That
        /// covers a failed build and clone, or a body with no Humanoid.
        /// </summary>
        internal static void Register()
        {
            // He stands in the player's own body; the Dverger is the fallback, for a player body that
            // is somehow absent.
            var body = VikingBody.Build(PrefabName);
            var onPlayer = body != null;
            if (body == null)
            {
                try
                {
                    body = PrefabManager.Instance.CreateClonedPrefab(PrefabName, BaseCreature);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning($"Could not clone the Dverger for the barracks steward: {ex.Message}");
                    body = null;
                }
            }
            if (body == null)
            {
                Plugin.Log.LogWarning("Could not build the barracks steward from the player body or the Dverger, so he will be unavailable.");
                return;
            }

            var humanoid = body.GetComponent<Humanoid>();
            if (humanoid == null)
            {
                Plugin.Log.LogWarning("The barracks steward body has no Humanoid part, so he will be unavailable.");
                return;
            }
            // His faction and group are set here, but the code recognises him through the Bodies
            // registry rather than through the group.
            humanoid.m_name = Loc.Token("stew_name");
            humanoid.m_faction = Character.Faction.Players;
            humanoid.m_group = Group;
            humanoid.m_boss = false;
            humanoid.m_health = Life;
            // A zero stagger factor keeps hits from staggering him.
            humanoid.m_staggerDamageFactor = 0f;
            humanoid.m_tolerateFire = true;
            humanoid.m_tolerateWater = true;
            humanoid.m_tolerateSmoke = true;
            humanoid.m_tolerateTar = true;
            humanoid.m_damageModifiers = new HitData.DamageModifiers
            {
                m_blunt = HitData.DamageModifier.Resistant,
                m_slash = HitData.DamageModifier.Resistant,
                m_pierce = HitData.DamageModifier.Resistant,
                m_chop = HitData.DamageModifier.Resistant,
                m_pickaxe = HitData.DamageModifier.Resistant,
                m_fire = HitData.DamageModifier.Resistant,
                m_frost = HitData.DamageModifier.Resistant,
                m_lightning = HitData.DamageModifier.Resistant,
                m_poison = HitData.DamageModifier.Resistant,
                m_spirit = HitData.DamageModifier.Resistant
            };
            // Empty gear lists mean the body spawns with nothing, so only Dress decides what he
            // wears.
            humanoid.m_defaultItems = new GameObject[0];
            humanoid.m_randomWeapon = new GameObject[0];
            humanoid.m_randomArmor = new GameObject[0];
            humanoid.m_randomShield = new GameObject[0];
            humanoid.m_randomSets = new Humanoid.ItemSet[0];
            humanoid.m_randomItems = new Humanoid.RandomItem[0];

            // With MonsterAI disabled it no longer updates, so StewardBody.Hold alone keeps his
            // position and facing.
            var ai = body.GetComponent<MonsterAI>();
            if (ai != null)
            {
                ai.m_idleSoundChance = 0f;
                ai.m_idleSound = new EffectList();
                ai.m_alertedEffects = new EffectList();
                ai.m_attackPlayerObjects = false;
                ai.m_aggravatable = false;
                ai.m_enableHuntPlayer = false;
                ai.m_randomMoveRange = 0f;
                ai.enabled = false;
            }

            // He is neither tamed, a companion nor a talker.
            Strip<Tameable>(body);
            Strip<CompanionBehaviour>(body);
            Strip<NpcTalk>(body);

            // Killing him yields nothing; his building costs come back only through
            // Piece.DropResources in OnRemoved.
            var drops = body.GetComponent<CharacterDrop>();
            if (drops != null && drops.m_drops != null)
            {
                drops.m_drops.Clear();
            }

            var rb = body.GetComponent<Rigidbody>();
            if (rb != null)
            {
                // A heavy rigidbody is shoved less by collisions, so Hold has less drift to undo.
                rb.mass = 400f;
            }
            var view = body.GetComponent<ZNetView>();
            if (view != null)
            {
                // A persistent ZDO keeps him and his stored home and dress across zone unloads.
                view.m_persistent = true;
            }

            // A small pick above him, so the crosshair lands on him wherever he happens to be.
            var pick = new GameObject("StewardPick");
            pick.transform.SetParent(body.transform, false);
            pick.transform.localPosition = new Vector3(0f, 1.05f, 0f);
            // NameToLayer returns -1 for an unknown layer, and then the pick stays on the default
            // layer.
            var whenLayer = LayerMask.NameToLayer("piece_nonsolid");
            if (whenLayer >= 0)
            {
                pick.layer = whenLayer;
            }
            var pickCollider = pick.AddComponent<BoxCollider>();
            // Centred 1.05 up, the box spans from 0.45 to 1.65 above his feet and is 0.4 wide.
            pickCollider.size = new Vector3(0.4f, 1.2f, 0.4f);

            body.AddComponent<StewardBody>();
            body.AddComponent<CompanionBarracksPiece>();
            // A body that already has a Piece keeps it, and both cases get the same settings
            // below.
            if (body.GetComponent<Piece>() == null)
            {
                body.AddComponent<Piece>();
            }
            var piece = body.GetComponent<Piece>();
            piece.m_groundOnly = false;
            piece.m_noInWater = true;
            piece.m_allowedInDungeons = false;
            piece.m_canBeRemoved = true;
            piece.m_targetNonPlayerBuilt = false;

            // The recipe sits in the hammer's furniture tab, under the workbench.
            var pieceConfig = new PieceConfig
            {
                Name = Loc.Token("stew_name"),
                Description = Loc.Token("stew_desc"),
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Furniture,
                CraftingStation = CraftingStations.Workbench,
                Requirements = new[]
                {
                    Need("FineWood", 10),
                    Need("LeatherScraps", 6),
                    Need("DeerHide", 4),
                    Need("Coins", 50)
                }
            };
            // Without any icon the config keeps its own default.
            var icon = Icon();
            if (icon != null)
            {
                pieceConfig.Icon = icon;
            }
            var custom = new CustomPiece(body, false, pieceConfig);
            // He is only offered while the barracks and he are both allowed.
            Features.TrackGated(custom, () => CompanionBarracks.On && Allowed != null && Allowed.Value);
            if (PieceManager.Instance.AddPiece(custom))
            {
                Plugin.Log.LogInfo($"Registered the barracks steward{(onPlayer ? " on the player body." : " on the Dverger.")}");
            }
        }

        /// <summary>
        /// Searches inactive children too; the true flag lets DestroyImmediate remove parts from an
        /// object Unity treats as an asset.
        /// </summary>
        private static void Strip<T>(GameObject body) where T : Component
        {
            foreach (var part in body.GetComponentsInChildren<T>(true))
            {
                UnityEngine.Object.DestroyImmediate(part, true);
            }
        }

        /// <summary>
        /// Recover marks each cost as given back when he is deconstructed.
        /// </summary>
        private static RequirementConfig Need(string item, int amount)
        {
            return new RequirementConfig { Item = item, Amount = amount, Recover = true };
        }

        /// <summary>
        /// Returns the horn item's first icon, else the barracks piece's icon, else null.
        /// </summary>
        private static Sprite Icon()
        {
            // The companion horn's icon, and otherwise the barracks' own.
            var prefab = PrefabManager.Instance.GetPrefab("MP_CompanionHorn");
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            var icons = drop?.m_itemData?.m_shared?.m_icons;
            if (icons != null && icons.Length > 0 && icons[0] != null)
            {
                return icons[0];
            }
            var barracks = PrefabManager.Instance.GetPrefab("MP_Barracks");
            var piece = barracks != null ? barracks.GetComponent<Piece>() : null;
            return piece != null ? piece.m_icon : null;
        }

        /// <summary>
        /// Returns 0 when the name is empty, ObjectDB is not ready or the item is unknown, and
        /// Dress writes 0 into a slot to leave it empty. An unknown Wear entry therefore leaves its
        /// slot bare.
        /// </summary>
        internal static int ItemHash(string item)
        {
            if (string.IsNullOrEmpty(item) || ObjectDB.instance == null || ObjectDB.instance.GetItemPrefab(item) == null)
            {
                return 0;
            }
            return item.GetStableHashCode();
        }

        // Dresses him in the leather chest, legs and deer-hide cape, with no helmet and nothing in his
        // hands; the body's look is laid once per dress version. Returns true when the slots were written.
        internal static bool Dress(ZDO zdo)
        {
            if (zdo == null || ObjectDB.instance == null)
            {
                return false;
            }
            // If ObjectDB lacks the chest item this is 0, and the check below compares against 0.
            var chest = ItemHash(Wear[0]);
            // Update calls this four times a second, so once the version and chest slot match,
            // nothing is written. If the chest slot is changed, the slots are rewritten without
            // laying the body look again.
            if (zdo.GetInt(DressKey, 0) == DressVersion && zdo.GetInt(ZDOVars.s_chestItem, 0) == chest)
            {
                return false;
            }
            // The look is seeded with the ZDO id, so each steward keeps his own look whenever it
            // is laid again.
            if (zdo.GetInt(DressKey, 0) != DressVersion)
            {
                VikingBody.Dress(zdo, $"Steward {zdo.m_uid.ID.ToString(CultureInfo.InvariantCulture)}");
                zdo.Set(ZDOVars.s_modelIndex, 0);
            }
            zdo.Set(ZDOVars.s_chestItem, chest);
            zdo.Set(ZDOVars.s_legItem, ItemHash(Wear[1]));
            zdo.Set(ZDOVars.s_shoulderItem, ItemHash(Wear[2]));
            zdo.Set(ZDOVars.s_helmetItem, 0);
            zdo.Set(ZDOVars.s_leftItem, 0);
            zdo.Set(ZDOVars.s_rightItem, 0);
            zdo.Set(DressKey, DressVersion);
            return true;
        }

        // The chests near him that are not in use anywhere and are not companion racks.
        internal static List<Container> Chests(Vector3 at)
        {
            var found = new List<Container>();
            // Only containers within 12 units, the ChestReach, are considered.
            foreach (var chest in Nearby.Containers(at, ChestReach))
            {
                if (chest != null && chest.GetInventory() != null && !SharedChests.InUseAnywhere(chest) && chest.GetComponent<CompanionRack>() == null)
                {
                    found.Add(chest);
                }
            }
            return found;
        }

        /// <summary>
        /// Returns an empty list while the job feature is off, otherwise stations of enabled placed
        /// kinds within StationReach, nearest first.
        /// </summary>
        internal static List<Station> Stations(Vector3 at)
        {
            var stations = new List<Station>();
            if (!CompanionJobs.On)
            {
                return stations;
            }
            // A station's parts may each be found by the overlap, so each station is counted once, by
            // its anchor.
            var counted = new HashSet<Component>();
            var hits = CompanionJobs.Overlap(at, StationReach, ref Found);
            for (var i = 0; i < hits; i++)
            {
                var collider = Found[i];
                if (collider == null)
                {
                    continue;
                }
                var kind = CompanionJobs.KindOf(collider.gameObject, out var anchor);
                // counted.Add runs before Placed, so an anchor that fails Placed is still marked
                // and its other colliders are skipped at once.
                if (!CompanionJobs.PlaceJob(kind) || !CompanionJobs.KindOn(kind) || anchor == null || !counted.Add(anchor) || !CompanionJobs.Placed(anchor))
                {
                    continue;
                }
                // Distance is measured from the station's spot, not from the collider that was
                // hit.
                var spot = CompanionJobs.SpotOf(anchor);
                stations.Add(new Station { Anchor = anchor, Kind = kind, At = spot, Name = CompanionJobs.AnchorName(anchor), Distance = Vector3.Distance(spot, at) });
            }
            // Nearest first.
            stations.Sort((a, b) => a.Distance.CompareTo(b.Distance));
            return stations;
        }
    }

    // The steward's body. It keeps him at the spot and turn he was placed with, dressed and healed,
    // and has him look at the nearest player in front of him.
    internal sealed class StewardBody : MonoBehaviour, IPlaced, IRemoved
    {
        private ZNetView _view;
        private Character _character;
        private Rigidbody _rigid;
        private Piece _piece;
        private CharacterAnimEvent _events;
        /// <summary>
        /// _next paces the owner's care, and _nextLook paces the gaze.
        /// </summary>
        private float _next;
        private float _nextLook;

        /// <summary>
        /// Registering only with a valid ZNetView keeps copies without a network object out of the
        /// Bodies registry.
        /// </summary>
        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            _character = GetComponent<Character>();
            _rigid = GetComponent<Rigidbody>();
            _piece = GetComponent<Piece>();
            _events = GetComponentInChildren<CharacterAnimEvent>();
            if (_view != null && _view.IsValid())
            {
                CompanionSteward.Add(_character);
            }
        }

        /// <summary>
        /// Remove tolerates a null character or one never added.
        /// </summary>
        private void OnDestroy()
        {
            CompanionSteward.Remove(_character);
        }

        private ZDO Zdo()
        {
            return _view != null && _view.IsValid() ? _view.GetZDO() : null;
        }

        /// <summary>
        /// Where he stands at placement becomes the home and facing that Hold later restores.
        /// </summary>
        public void OnPlaced()
        {
            var zdo = Zdo();
            if (zdo == null)
            {
                return;
            }
            zdo.Set(CompanionSteward.HomeKey, transform.position);
            zdo.Set(CompanionSteward.TurnKey, transform.rotation);
            CompanionSteward.Dress(zdo);
        }

        /// <summary>
        /// Ownership is claimed first so that this client can destroy the networked object. The
        /// dropped resources are his recipe costs, each marked Recover.
        /// </summary>
        public void OnRemoved()
        {
            if (_view == null || !_view.IsValid() || ZNetScene.instance == null)
            {
                return;
            }
            _view.ClaimOwnership();
            if (_piece != null)
            {
                _piece.DropResources(null);
                _piece.m_placeEffect.Create(transform.position, transform.rotation, null, 1f, -1, default);
            }
            ZNetScene.instance.Destroy(gameObject);
        }

        /// <summary>
        /// The gaze runs on every client every 0.3 s, while the care runs only on the owner every
        /// 0.25 s. A thrown exception delays the next care pass by 5 s rather than logging every
        /// frame.
        /// </summary>
        private void Update()
        {
            if (_character == null)
            {
                return;
            }
            var zdo = Zdo();
            if (zdo == null)
            {
                return;
            }
            if (Time.time >= _nextLook)
            {
                _nextLook = Time.time + 0.3f;
                Watch();
            }
            if (!_view.IsOwner() || Time.time < _next)
            {
                return;
            }
            _next = Time.time + 0.25f;
            try
            {
                CompanionSteward.Dress(zdo);
                Heal();
                Hold(zdo);
            }
            catch (Exception ex)
            {
                _next = Time.time + 5f;
                Plugin.Log.LogWarning($"The barracks steward could not be looked after: {ex.Message}");
            }
        }

        private void Heal()
        {
            NpcGuard.Refill(_character);
        }

        /// <summary>
        /// A zero home counts as unset, so the current position and facing are adopted and stored.
        /// He is snapped back once he strays more than 0.35 horizontally or 2 vertically. For
        /// example, a push of 0.5 sideways puts him at home plus 0.1 up, with his velocity cleared.
        /// </summary>
        private void Hold(ZDO zdo)
        {
            var here = transform.position;
            var home = zdo.GetVec3(CompanionSteward.HomeKey, Vector3.zero);
            if (home == Vector3.zero)
            {
                home = here;
                zdo.Set(CompanionSteward.HomeKey, home);
                zdo.Set(CompanionSteward.TurnKey, transform.rotation);
            }
            if (Utils.DistanceXZ(here, home) > 0.35f || here.y < home.y - 2f || here.y > home.y + 2f)
            {
                var pivot = home + Vector3.up * 0.1f;
                transform.position = pivot;
                if (_rigid != null)
                {
                    _rigid.position = pivot;
                    _rigid.linearVelocity = Vector3.zero;
                }
            }
            var turn = zdo.GetQuaternion(CompanionSteward.TurnKey, transform.rotation);
            // The stored facing is restored only once he has turned more than 1 degree from it.
            if (Quaternion.Angle(transform.rotation, turn) > 1f)
            {
                transform.rotation = turn;
                if (_rigid != null)
                {
                    _rigid.rotation = turn;
                }
            }
            _character.SetLookDir(transform.forward, 0f);
        }

        /// <summary>
        /// Chooses the nearest living player under 6 units away who is not behind him. A dot
        /// product above -0.2 allows about 101 degrees either side of forward. With no such player,
        /// m_lookAt becomes null and the gaze is released.
        /// </summary>
        private void Watch()
        {
            if (_events == null)
            {
                return;
            }
            Transform eye = null;
            var best = 6f;
            foreach (var player in Player.GetAllPlayers())
            {
                if (player == null || player.m_eye == null || player.IsDead())
                {
                    continue;
                }
                var distance = Vector3.Distance(player.transform.position, transform.position);
                if (distance >= best)
                {
                    continue;
                }
                if (Vector3.Dot(transform.forward, (player.transform.position - transform.position).normalized) <= -0.2f)
                {
                    continue;
                }
                best = distance;
                eye = player.m_eye;
            }
            _events.m_lookAt = eye;
        }
    }

    // The steward's hover text and name come from his barracks piece.
    [HarmonyPatch]
    internal static class CompanionStewardPatches
    {
        /// <summary>
        /// Only bodies in the registry are changed. If the barracks part throws, the vanilla text
        /// is kept.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), nameof(Character.GetHoverText))]
        private static void HoverText(Character __instance, ref string __result)
        {
            if (!CompanionSteward.Is(__instance))
            {
                return;
            }
            try
            {
                var see = __instance.GetComponent<CompanionBarracksPiece>();
                if (see != null)
                {
                    __result = see.GetHoverText();
                }
            }
            catch (Exception)
            {
                // hover text is cosmetic
            }
        }

        /// <summary>
        /// Same rule as the hover text: only registered bodies are changed, and the vanilla name is
        /// kept on failure.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), nameof(Character.GetHoverName))]
        private static void HoverName(Character __instance, ref string __result)
        {
            if (!CompanionSteward.Is(__instance))
            {
                return;
            }
            try
            {
                var see = __instance.GetComponent<CompanionBarracksPiece>();
                if (see != null)
                {
                    __result = see.GetHoverName();
                }
            }
            catch (Exception)
            {
                // hover text is cosmetic
            }
        }
    }
}
