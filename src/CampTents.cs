/*
 * Builds a portable camp from cloned game prefabs: a bundle item crafted at up to four stars, and
 * a tent with a fire, a spit, a bedroll and, from the third star, a mending bench. Using the
 * bundle checks the player's saved camp record, asking the host by routed RPC when that tent's
 * data is not loaded here. It then checks that a spot ahead is dry, level and clear, and spawns
 * the tent and its parts. The tent and parts hold each other's ZDO ids, so packing can remove
 * every part and hand the bundle back at the same star. Harmony patches read the static lists
 * Tents, Parts and Wards. They set per-star recipe costs, tooltips, tent cover, a dry camp fire,
 * mending at the camp bench and calming of creatures near warded tents. Register must run first so
 * that Apply finds the recipe, and Listen registers the RPCs once a game starts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Camps: a pack tent, the bedroll and fire it comes with, the spit and, from the third
    /// star, a bench to mend on, all carried as one bundle, and a ward around the tent once
    /// it reaches its highest tier.
    ///
    /// Every piece is cloned from Valheim's own prefabs.
    /// </summary>
    [HarmonyPatch]
    internal static class CampTents
    {
        /// <summary>
        /// Prefab names. Is matches the bundle by its drop prefab name, and Place looks each piece
        /// name up in ZNetScene, so a name missing there means that piece is not placed.
        /// </summary>
        internal const string Bundle = "MP_CampBundle";
        internal const string Tent = "MP_CampTent";
        internal const string Fire = "MP_CampFire";
        internal const string Spit = "MP_CampSpit";
        internal const string Bed = "MP_CampBed";
        internal const string Mend = "MP_CampMend";

        /// <summary>
        /// Highest star of the bundle. Rebuild makes its cost rows MostQuality + 1 long so that
        /// stars 1 to 4 index them directly, and index 0 stays unused.
        /// </summary>
        internal const int MostQuality = 4;

        /// <summary>The star from which a camp brings a mending bench.</summary>
        internal const int MendFrom = 3;

        /// <summary>The star from which a camp carries a ward.</summary>
        internal const int WardFrom = 4;

        /// <summary>How far out the ward reaches around a tent.</summary>
        internal const float WardRadius = 10;

        internal const float PorchRadius = 4.6f;

        /// <summary>How far in front of the player a pitched camp stands.</summary>
        internal const float Ahead = 5.2f;

        /// <summary>How near enough to tell whether a tent's data has simply not arrived here yet, or has gone.</summary>
        internal const float FarCheck = 64;

        /// <summary>
        /// Key in the player's m_customData under which Remember writes the camp record and Record
        /// reads it back.
        /// </summary>
        internal const string RecordKey = "MP_camp";
        /// <summary>
        /// Routed RPC names, registered in Listen. The client sends AskCall to the host, and the
        /// host answers the sender alone with TellCall.
        /// </summary>
        internal const string AskCall = "MP_CampAsk";
        internal const string TellCall = "MP_CampTell";

        /// <summary>
        /// The link keys. Each part stores the tent's ZDOID under TentLink. The tent stores each
        /// part's id under PartLink plus an index 0, 1, 2..., and CountHash holds how many were
        /// stored.
        /// </summary>
        internal const string TentLink = "MP_camp_tent";
        internal const string PartLink = "MP_camp_p";

        /// <summary>
        /// A synced setting. On reads false while it is still null, so every feature stays off
        /// until the setting exists.
        /// </summary>
        internal static Synced<bool> Enabled;
        internal static bool On => Enabled != null && Enabled.Value;

        /// <summary>Whether every member the ward needs could be reached.</summary>
        internal static bool Calming => BaseThink != null && BodyOf != null && TargetOf != null && Flee != null
                                        && Idle != null && Alert != null;

        /// <summary>
        /// The bundle's shared item data, kept so that Apply can set its max quality again after
        /// something else changes it.
        /// </summary>
        private static ItemDrop.ItemData.SharedData _shared;
        /// <summary>
        /// Guards so that prefabs are made only once and the change handlers are attached only
        /// once, however often Register runs.
        /// </summary>
        private static bool _registered;
        private static bool _hooked;
        private static bool _listening;
        /// <summary>
        /// The On value Apply last acted on. Apply compares against it to avoid refreshing every
        /// tent and part when nothing turned on.
        /// </summary>
        private static bool _lastOn;
        /// <summary>
        /// The bundle being opened while the host is asked. Told opens it again once the host says
        /// the old tent is gone.
        /// </summary>
        private static ItemDrop.ItemData _waiting;
        /// <summary>
        /// How many asks about _asked have gone unanswered, and when the last one was sent.
        /// Starting at -100 makes the first ask pass the four-second gap at once.
        /// </summary>
        private static int _unanswered;
        private static float _askedAt = -100f;
        private static ZDOID _asked = ZDOID.None;

        /// <summary>
        /// Cache for BlockMask. Zero means it is not yet computed, so the getter fills it on first
        /// read.
        /// </summary>
        private static int _blockMask;

        /// <summary>What a camp may not be pitched into.</summary>
        internal static int BlockMask =>
            _blockMask == 0 ? _blockMask = LayerMask.GetMask("piece", "static_solid", "Default", "vehicle") : _blockMask;

        /// <summary>Where the fire sits in front of the tent.</summary>
        internal static readonly Vector3 FireSpot = new Vector3(1.3f, 0, 2.95f);

        /// <summary>Where the bedroll lies.</summary>
        internal static readonly Vector3 BedSpot = new Vector3(0, 0, -0.3f);

        /// <summary>Where the mending bench stands.</summary>
        internal static readonly Vector3 MendSpot = new Vector3(-0.92f, 0, -0.98f);

        /// <summary>What the bundle costs: item, star, amount.</summary>
        internal static readonly (string, int, int)[] Costs =
        {
            ("LeatherScraps", 1, 8), ("DeerHide", 1, 4), ("Wood", 1, 10), ("Resin", 1, 6),
            ("TrollHide", 2, 4), ("BronzeNails", 2, 10), ("RoundLog", 2, 10),
            ("WolfPelt", 3, 4), ("Iron", 3, 6), ("Silver", 3, 3),
            ("LoxPelt", 4, 4), ("LinenThread", 4, 12), ("BlackMetal", 4, 6),
        };

        /// <summary>
        /// An extra fourth-star requirement, kept apart from Costs. MakeBundle and Cost each add it
        /// separately.
        /// </summary>
        internal static readonly (string, int, int) Shell = ("Carapace", 4, 4);

        /// <summary>
        /// Keys of the values Pitch writes on a tent's ZDO and Pack reads back. TentPrefabHash is
        /// the hash of the tent prefab name, so that Asked can check that an id really names a camp
        /// tent.
        /// </summary>
        internal static readonly int OwnerHash = "MP_camp_owner".GetStableHashCode();
        internal static readonly int NameHash = "MP_camp_name".GetStableHashCode();
        internal static readonly int QualityHash = "MP_camp_q".GetStableHashCode();
        internal static readonly int CrafterHash = "MP_camp_crafter".GetStableHashCode();
        internal static readonly int CrafterNameHash = "MP_camp_craftername".GetStableHashCode();
        internal static readonly int CountHash = "MP_camp_n".GetStableHashCode();
        internal static readonly int PackedHash = "MP_camp_packed".GetStableHashCode();
        internal static readonly int TentPrefabHash = "MP_CampTent".GetStableHashCode();

        /// <summary>
        /// The bundle's recipes. Rebuild and PerQuality use only the first.
        /// </summary>
        internal static readonly List<Recipe> Recipes = new List<Recipe>();
        /// <summary>
        /// Per-star cost rows, keyed by the recipe's requirement objects. _resources is the array
        /// the rows were built from, so PerQuality can tell when the recipe holds a new array.
        /// </summary>
        private static readonly Dictionary<Piece.Requirement, int[]> Amounts = new Dictionary<Piece.Requirement, int[]>();
        private static Piece.Requirement[] _resources;

        /// <summary>
        /// Live camp components read by the patches below. Apply and Pack loop over ToArray copies,
        /// so the lists may change during those loops without breaking them.
        /// </summary>
        internal static readonly List<CampTent> Tents = new List<CampTent>();
        internal static readonly List<CampPart> Parts = new List<CampPart>();
        internal static readonly List<CampTent> Wards = new List<CampTent>();

        /// <summary>
        /// Reflected access to non-public members. Each is null when the member cannot be found,
        /// and is only used after a null check: FireWet and SpitEmpty directly, the ward members
        /// through Calming.
        /// </summary>
        private static readonly AccessTools.FieldRef<Fireplace, bool> FireWet = SafeAccess.FieldRef<Fireplace, bool>("m_wet");
        private static readonly Action<CookingStation> SpitEmpty = SafeAccess.Call<Action<CookingStation>>(typeof(CookingStation), "DropAllItems");

        /// <summary>
        /// A non-virtual call into BaseAI.UpdateAI. The ward prefix on MonsterAI.UpdateAI can run
        /// the base thinking without calling MonsterAI's override, which would run the prefix
        /// again.
        /// </summary>
        private static readonly Func<BaseAI, float, bool> BaseThink = NonVirtual();

        private static readonly AccessTools.FieldRef<BaseAI, Character> BodyOf = SafeAccess.FieldRef<BaseAI, Character>("m_character");
        private static readonly AccessTools.FieldRef<MonsterAI, Character> TargetOf = SafeAccess.FieldRef<MonsterAI, Character>("m_targetCreature");
        private static readonly Func<BaseAI, float, Vector3, bool> Flee =
            SafeAccess.Call<Func<BaseAI, float, Vector3, bool>>(typeof(BaseAI), "Flee", new[] { typeof(float), typeof(Vector3) });
        private static readonly Action<BaseAI, float> Idle =
            SafeAccess.Call<Action<BaseAI, float>>(typeof(BaseAI), "IdleMovement", new[] { typeof(float) });
        private static readonly Action<BaseAI, bool> Alert =
            SafeAccess.Call<Action<BaseAI, bool>>(typeof(BaseAI), "SetAlerted", new[] { typeof(bool) });

        /// <summary>
        /// Null-safe. An item without a drop prefab is never a bundle.
        /// </summary>
        internal static bool Is(ItemDrop.ItemData item)
        {
            return item?.m_dropPrefab != null && item.m_dropPrefab.name == Bundle;
        }

        /// <summary>
        /// The star is clamped before the key is built, so quality 0 reads "camp_tier1" and quality
        /// 7 reads "camp_tier4".
        /// </summary>
        internal static string TierName(int quality)
        {
            return Loc.T("camp_tier" + Mathf.Clamp(quality, 1, 4).ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>What the camp gives for each step above the first.</summary>
        internal static int Comfort(int quality) { return Mathf.Clamp(quality, 1, 4) - 1; }

        /// <summary>BaseAI's own UpdateAI, called without going through the override. Null where it cannot be reached, and the ward says nothing in that case.</summary>
        private static Func<BaseAI, float, bool> NonVirtual()
        {
            // Any failure to bind leaves BaseThink null. Calming then reads false, and the ward
            // prefix lets every creature think as usual.
            try
            {
                // virtualCall: false binds the delegate to BaseAI's own method body, not to
                // whatever override the instance has.
                MethodInfo method = AccessTools.Method(typeof(BaseAI), "UpdateAI", new[] { typeof(float) });
                return method != null
                    ? AccessTools.MethodDelegate<Func<BaseAI, float, bool>>(method, instance: null, virtualCall: false, delegateArgs: new[] { typeof(BaseAI), typeof(float) })
                    : null;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("The camp ward could not reach the creatures' thinking, so the Jarl's camp ward stays quiet: " + e.Message);
                return null;
            }
        }

        // ---- registration --------------------------------------------------------------------

        internal static void Register()
        {
            // Apply runs again whenever synced config changes and whenever Jotunn finishes
            // registering items, so the recipe's enabled state follows the setting.
            if (!_hooked)
            {
                _hooked = true;
                ConfigSync.Changed += Apply;
                ItemManager.OnItemsRegistered += Apply;
            }

            // A later call only applies the setting again, since the prefabs and the item already
            // exist.
            if (_registered)
            {
                Apply();
                return;
            }
            _registered = true;

            // Each Make method logs and returns on its own failure, so one missing source prefab
            // leaves out only that piece. Apply at the end sets the new recipe on or off.
            MakeTent();
            MakeFire();
            MakeSpit();
            MakeBed();
            MakeMend();
            MakeBundle();
            Apply();
        }

        /// <summary>Takes off what a cloned piece must not keep: wear, being a target, and with <paramref name="children"/> its whole model.</summary>
        private static void Strip(GameObject go, bool children)
        {
            // Strip removes wear and health from every level of the clone. DestroyImmediate
            // removes them at once, so later GetComponent calls in the same Make method no longer
            // see them.
            foreach (WearNTear w in go.GetComponentsInChildren<WearNTear>(true))
            {
                UnityEngine.Object.DestroyImmediate(w);
            }

            // Target flags are cleared on every StaticTarget, including the Piece.
            foreach (StaticTarget s in go.GetComponentsInChildren<StaticTarget>(true))
            {
                s.m_primaryTarget = false;
                s.m_randomTarget = false;
                // The Piece component also passes as a StaticTarget. It keeps its place with
                // cleared flags, and every other StaticTarget is destroyed.
                if (s is Piece)
                {
                    continue;
                }
                UnityEngine.Object.DestroyImmediate(s);
            }

            if (!children) { return; }

            // Children are copied to a list first, because destroying them while walking the
            // transform would change what is being walked.
            List<GameObject> kids = new List<GameObject>();
            foreach (Transform t in go.transform) { kids.Add(t.gameObject); }
            foreach (GameObject k in kids) { UnityEngine.Object.DestroyImmediate(k); }

            // With the model gone, the root's own LOD group, colliders, renderer and mesh filter
            // are removed as well.
            LODGroup lod = go.GetComponent<LODGroup>();
            if (lod != null) { UnityEngine.Object.DestroyImmediate(lod); }
            foreach (Collider c in go.GetComponents<Collider>()) { UnityEngine.Object.DestroyImmediate(c); }

            MeshRenderer r = go.GetComponent<MeshRenderer>();
            if (r != null) { UnityEngine.Object.DestroyImmediate(r); }
            MeshFilter f = go.GetComponent<MeshFilter>();
            if (f != null) { UnityEngine.Object.DestroyImmediate(f); }
        }

        /// <summary>
        /// Null name or desc keeps the clone's own text. Each camp piece cannot be removed, asks no
        /// resources, needs no crafting station and has m_enabled cleared.
        /// </summary>
        private static void Settle(Piece piece, string name, string desc)
        {
            if (piece == null) { return; }
            if (name != null) { piece.m_name = Loc.Token(name); }
            if (desc != null) { piece.m_description = Loc.Token(desc); }

            piece.m_canBeRemoved = false;
            piece.m_resources = new Piece.Requirement[0];
            piece.m_craftingStation = null;
            piece.m_enabled = false;
        }

        /// <summary>Makes the prefab persistent and registers it.</summary>
        private static void Keep(GameObject made)
        {
            // Marks the prefab's network view persistent, so spawned copies are saved with the
            // world, and hands the prefab to Jotunn.
            ZNetView view = made.GetComponent<ZNetView>();
            if (view != null)
            {
                view.m_persistent = true;
            }
            PrefabManager.Instance.AddPrefab(new CustomPrefab(made, false));
        }

        // ---- the tent ------------------------------------------------------------------------

        private static void MakeTent()
        {
            // Built from the deer rug. Without it no tent prefab exists, so Place finds nothing
            // and Pitch fails before the bundle is taken.
            GameObject tent = PrefabManager.Instance.CreateClonedPrefab(Tent, "rug_deer");
            if (tent == null)
            {
                Plugin.Log.LogWarning("The camp tent could not be made from the deer rug, so camp tents are left out.");
                return;
            }

            // children: true removes the rug's whole model. CampLook.Tent is called afterwards on
            // the bare object.
            Strip(tent, children: true);

            Piece piece = tent.GetComponent<Piece>();
            Settle(piece, "camp_tent_name", "camp_bundle_desc");
            if (piece != null)
            {
                // One point of comfort, outside any comfort group.
                piece.m_comfort = 1;
                piece.m_comfortGroup = Piece.ComfortGroup.None;
            }
            CampLook.Tent(tent);
            // Added on the prefab, so every spawned tent carries a CampTent.
            tent.AddComponent<CampTent>();
            Keep(tent);
        }

        // ---- what it brings up with it -------------------------------------------------------

        private static void MakeFire()
        {
            // The campfire keeps its model; only wear and targeting are stripped.
            GameObject fire = PrefabManager.Instance.CreateClonedPrefab(Fire, "fire_pit");
            if (fire == null)
            {
                Plugin.Log.LogWarning("The camp fire could not be made from the campfire, so camp tents have no fire.");
                return;
            }

            Strip(fire, children: false);
            Settle(fire.GetComponent<Piece>(), null, null);

            Fireplace place = fire.GetComponent<Fireplace>();
            if (place != null)
            {
                // The placed fire starts with one unit of fuel.
                place.m_startFuel = 1;
            }

            // Kind tells the parts apart: 1 fire, 2 spit, 3 bedroll, 4 mending bench. MendLevel
            // accepts only 4.
            fire.AddComponent<CampPart>().Kind = 1;
            Keep(fire);
        }

        private static void MakeSpit()
        {
            // The spit keeps the cooking station's model.
            GameObject spit = PrefabManager.Instance.CreateClonedPrefab(Spit, "piece_cookingstation");
            if (spit == null)
            {
                Plugin.Log.LogWarning("The camp spit could not be made from the cooking station, so camp tents cook nothing.");
                return;
            }

            Strip(spit, children: false);
            Settle(spit.GetComponent<Piece>(), null, null);
            spit.AddComponent<CampPart>().Kind = 2;
            Keep(spit);
        }

        private static void MakeBed()
        {
            // The bed prefab is useless without its Bed component, so a clone without one is
            // treated like a missing clone.
            GameObject bed = PrefabManager.Instance.CreateClonedPrefab(Bed, "bed");
            Bed sleeping = bed != null ? bed.GetComponent<Bed>() : null;
            if (sleeping == null)
            {
                Plugin.Log.LogWarning("The camp bedroll could not be made from the bed, so camp tents have no bed.");
                return;
            }

            Strip(bed, children: false);

            // The bed's own model, its wear stages and its snow go.
            foreach (string name in new[] { "New", "Worn", "Broken", "BedSimple_Destruction", "floor_2x2_snow" })
            {
                // Children are looked up by name, and a name that is not there is skipped.
                Transform child = bed.transform.Find(name);
                if (child != null)
                {
                    UnityEngine.Object.DestroyImmediate(child.gameObject);
                }
            }

            // Flattened to a bedroll.
            foreach (BoxCollider box in bed.GetComponents<BoxCollider>())
            {
                // Each box collider becomes a 1 x 0.16 x 2 slab. Its center at 0.08 puts its
                // bottom at 0.08 - 0.08 = 0, on the ground.
                box.center = new Vector3(0, 0.08f, 0);
                box.size = new Vector3(1.0f, 0.16f, 2.0f);
            }

            if (sleeping.m_spawnPoint != null)
            {
                // The sleeping point sits at 0.22, just above the slab's top at 0.16.
                sleeping.m_spawnPoint.localPosition = new Vector3(0, 0.22f, 0);
            }

            Settle(bed.GetComponent<Piece>(), "camp_bedroll_name", null);
            CampLook.Bedroll(bed);
            bed.AddComponent<CampPart>().Kind = 3;
            Keep(bed);
        }

        private static void MakeMend()
        {
            // Cloned from the workbench. The clone must carry a CraftingStation, or the bench is
            // left out.
            GameObject bench = PrefabManager.Instance.CreateClonedPrefab(Mend, "piece_workbench");
            CraftingStation station = bench != null ? bench.GetComponent<CraftingStation>() : null;
            if (station == null)
            {
                Plugin.Log.LogWarning("The camp mending kit could not be made from the workbench, so camps mend nothing.");
                return;
            }

            // The workbench model goes, along with any StationExtension component on the root.
            Strip(bench, children: true);

            foreach (StationExtension extra in bench.GetComponents<StationExtension>())
            {
                UnityEngine.Object.DestroyImmediate(extra);
            }

            // The point the roof check is made from, a metre above the bench.
            GameObject roof = new GameObject("MP_CampMendRoof");
            // worldPositionStays false keeps the local position set next, so the roof check point
            // is one metre above the bench wherever it stands.
            roof.transform.SetParent(bench.transform, false);
            roof.transform.localPosition = new Vector3(0, 1f, 0);

            // The bench has no discover or build range, no roof or fire requirement, no extension
            // connection, no area marker and no upgrading. It can be used from 2.6 metres.
            station.m_name = Loc.Token("camp_mend_name");
            station.m_discoverRange = 0;
            station.m_rangeBuild = 0;
            station.m_extraRangePerLevel = 0;
            station.m_craftRequireRoof = false;
            station.m_craftRequireFire = false;
            station.m_roofCheckPoint = roof.transform;
            station.m_connectionPoint = null;
            station.m_showBasicRecipies = false;
            station.m_useDistance = 2.6f;
            station.m_effectAreaCollider = null;
            station.m_areaMarker = null;
            station.m_inUseObject = null;
            station.m_haveFireObject = null;
            station.m_upgrader = false;

            Settle(bench.GetComponent<Piece>(), "camp_mend_name", null);

            Piece piece = bench.GetComponent<Piece>();
            if (piece != null)
            {
                // Settle leaves the workbench's comfort value, so it is set to zero here.
                piece.m_comfort = 0;
            }

            // Strip removed the root's colliders and the model, so this box is the bench's only
            // collider.
            BoxCollider reach = bench.AddComponent<BoxCollider>();
            reach.center = new Vector3(0, 0.32f, 0);
            reach.size = new Vector3(0.85f, 0.64f, 0.55f);

            CampLook.Mend(bench);
            bench.AddComponent<CampPart>().Kind = 4;
            Keep(bench);
        }

        // ---- the bundle ----------------------------------------------------------------------

        private static void MakeBundle()
        {
            // Returns early if a prefab under the bundle name already exists.
            if (PrefabManager.Instance.GetPrefab(Bundle) != null)
            {
                return;
            }

            // Cloned from leather scraps. If the clone lacks item data, it is destroyed so that no
            // half-made bundle prefab remains.
            GameObject bag = PrefabManager.Instance.CreateClonedPrefab(Bundle, "LeatherScraps");
            ItemDrop drop = bag != null ? bag.GetComponent<ItemDrop>() : null;
            if (drop?.m_itemData?.m_shared == null)
            {
                Plugin.Log.LogWarning("The camp bundle could not be made from leather scraps, so camp tents are left out.");
                if (bag != null) { UnityEngine.Object.DestroyImmediate(bag); }
                return;
            }

            CampLook.Bundle(bag);

            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            // A stack size of 1 keeps each bundle's own quality and crafter. The max quality of 4
            // lets the workbench upgrade it three times.
            shared.m_name = Loc.Token("camp_bundle_name");
            shared.m_description = Loc.Token("camp_bundle_desc");
            shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;
            shared.m_maxStackSize = 1;
            shared.m_maxQuality = MostQuality;
            shared.m_weight = 8f;
            shared.m_value = 0;
            shared.m_teleportable = true;
            shared.m_useDurability = false;
            shared.m_canBeReparied = false;
            shared.m_questItem = false;

            // Where drawing returns null, the clone keeps the leather scraps icon.
            Sprite icon = PaintTable.Draw(bag);
            if (icon != null) { shared.m_icons = new[] { icon }; }
            _shared = shared;

            // The drop prefab must be the bag itself, because Is matches bundles by the drop
            // prefab's name.
            drop.m_itemData.m_dropPrefab = bag;

            List<RequirementConfig> wanted = new List<RequirementConfig>();
            // Jotunn gets one requirement per cost row. A first-star row asks its full amount, for
            // example Wood 10; a later-star row asks 0 plus 1 per level, for example TrollHide.
            // PerQuality then replaces these amounts with the Cost table.
            foreach ((string, int, int) step in Costs)
            {
                wanted.Add(new RequirementConfig { Item = step.Item1, Amount = step.Item2 == 1 ? step.Item3 : 0, AmountPerLevel = step.Item2 == 1 ? 0 : 1 });
            }
            // The fourth-star requirement is added the same way as the later-star rows.
            wanted.Add(new RequirementConfig { Item = Shell.Item1, Amount = 0, AmountPerLevel = 1 });

            // Crafted at a level 1 workbench, one bundle per craft.
            CustomItem made = new CustomItem(bag, fixReference: false, new ItemConfig
            {
                CraftingStation = CraftingStations.Workbench,
                MinStationLevel = 1,
                Amount = 1,
                Requirements = wanted.ToArray(),
            });

            // The recipe is kept for Apply and Rebuild.
            if (made.Recipe?.Recipe != null)
            {
                Recipes.Add(made.Recipe.Recipe);
            }
            // AddItem returning false is only logged.
            if (!ItemManager.Instance.AddItem(made))
            {
                Plugin.Log.LogWarning("The camp bundle could not be added to the game's item list.");
            }
        }

        /// <summary>What the recipe wants of an item at a star.</summary>
        internal static int Cost(string item, int quality)
        {
            // Looks for the row matching both the item and the clamped star. Cost("Iron", 3) is 6,
            // Cost("Iron", 2) is 0, Cost("Carapace", 4) is 4, and quality 9 is read as star 4.
            int star = Mathf.Clamp(quality, 1, 4);
            foreach ((string, int, int) step in Costs)
            {
                if (step.Item1 == item && step.Item2 == star) { return step.Item3; }
            }
            if (Shell.Item1 == item && Shell.Item2 == star) { return Shell.Item3; }
            return 0;
        }

        internal static void Apply()
        {
            // On is read once so every step below acts on the same value.
            bool on = On;

            foreach (Recipe r in Recipes)
            {
                if (r == null) { continue; }
                // The recipe follows the setting, and the station level is set back to 1 each
                // time.
                r.m_enabled = on;
                r.m_minStationLevel = 1;
            }
            // Rebuild runs here so the cost rows match the recipe's current requirement objects.
            Rebuild();

            if (_shared != null) { _shared.m_maxQuality = MostQuality; }

            // Tents and parts refresh whenever On changes, and on every call while it is off. Off
            // to off refreshes each time, but on to on does nothing here.
            if (on != _lastOn || !on)
            {
                _lastOn = on;
                foreach (CampTent tent in Tents.ToArray())
                {
                    if (tent != null) { tent.Refresh(); }
                }
                foreach (CampPart part in Parts.ToArray())
                {
                    if (part != null) { part.Show(on); }
                }
            }
        }

        /// <summary>Records, for each requirement of the recipe, what it costs at every star.</summary>
        private static void Rebuild()
        {
            // Rows are made fresh each time. TrollHide's row, for example, becomes [0, 0, 4, 0,
            // 0].
            Amounts.Clear();
            // Only the first recipe is used.
            Recipe recipe = Recipes.Count > 0 ? Recipes[0] : null;
            _resources = recipe?.m_resources;

            if (_resources == null) { return; }
            foreach (Piece.Requirement req in _resources)
            {
                // A requirement with no item resolved gets no row, so GetAmount keeps Jotunn's
                // value for it.
                string item = req?.m_resItem != null ? req.m_resItem.name : null;
                if (item == null) { continue; }
                int[] row = new int[MostQuality + 1];
                for (int q = 1; q <= MostQuality; q++) { row[q] = Cost(item, q); }
                Amounts[req] = row;
            }
        }

        /// <summary>Both what the panel shows and what crafting takes.</summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Piece.Requirement), "GetAmount")]
        private static void PerQuality(Piece.Requirement __instance, int qualityLevel, ref int __result)
        {
            // Postfix on every Requirement.GetAmount in the game, so anything without a row
            // returns at once.
            if (__instance == null || Recipes.Count == 0) { return; }

            // A miss while the recipe still holds the cached array means the requirement belongs
            // to another recipe. A new array gets one rebuild and one retry.
            if (!Amounts.TryGetValue(__instance, out int[] of))
            {
                Recipe recipe = Recipes[0];
                if (recipe == null || recipe.m_resources == _resources) { return; }
                Rebuild();
                if (!Amounts.TryGetValue(__instance, out of)) { return; }
            }

            // Quality 0 or 1 reads star 1, and anything above 4 costs nothing. With this,
            // TrollHide costs 4 at quality 2 and 0 at quality 3, so each upgrade asks only for its
            // own star's items.
            int level = qualityLevel <= 1 ? 1 : qualityLevel;
            __result = level <= MostQuality ? of[level] : 0;
        }

        /// <summary>What a bundle of each star gives, shown on its tooltip.</summary>
        [HarmonyPostfix, HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        private static void TooltipShowsCamp(ItemDrop.ItemData item, int qualityLevel, ref string __result)
        {
            // Other items keep their tooltip unchanged.
            if (!Is(item)) { return; }

            // Appends the tier name, one line for every tier up to this star, the next tier in
            // grey below the top star, and a grey note while camps are off.
            int star = Mathf.Clamp(qualityLevel, 1, MostQuality);
            System.Text.StringBuilder text = new System.Text.StringBuilder(__result ?? "");
            text.Append("\n\n<color=orange>").Append(TierName(star)).Append("</color>");
            for (int level = 1; level <= star; level++)
            {
                text.Append("\n").Append(Loc.T("camp_tier" + level.ToString(CultureInfo.InvariantCulture) + "_line"));
            }
            if (star < MostQuality)
            {
                text.Append("\n<color=#a0a0a0>").Append(Loc.T("camp_next", TierName(star + 1))).Append("</color>");
            }
            if (!On) { text.Append("\n<color=#a0a0a0>").Append(Loc.T("camp_off")).Append("</color>"); }
            __result = text.ToString();
        }

        // ---- using it ------------------------------------------------------------------------

        /// <summary>Using the bundle opens it instead of the game's own handling.</summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
        private static bool UseBundle(Humanoid __instance, ItemDrop.ItemData item)
        {
            // Only the local player's use of a bundle is taken over; every other case runs the
            // game's own UseItem. Returning false skips the original.
            if (!Is(item) || __instance == null || __instance != Player.m_localPlayer) { return true; }
            Unpack((Player)__instance, item);
            return false;
        }

        /// <summary>Pitches the camp, or tells why not and returns the reason.</summary>
        internal static string Unpack(Player player, ItemDrop.ItemData item)
        {
            // "ask" means Old has sent a question to the host and already shown a message, so
            // nothing more is said.
            string refused = Check(player, item, out Vector3 at, out Quaternion turn);
            if (refused == "ask") { return refused; }
            if (refused != null)
            {
                // Each reason key is localized with the distance from Away as its argument, which
                // is empty when the player has no camp record.
                player.Message(MessageHud.MessageType.Center, Loc.T(refused, Away(player)));
                return refused;
            }

            // Pitch fails only when the tent itself could not spawn, and then the bundle stays in
            // the inventory.
            if (!Pitch(player, item, at, turn))
            {
                return "camp_no_room";
            }
            return null;
        }

        /// <summary>How far away the camp already standing is, for what is said about it; empty where it is not known at all.</summary>
        private static string Away(Player player)
        {
            // Horizontal distance to the recorded camp, rounded: a player at (0, 0) and a camp at
            // (30, 40) give "50".
            if (!Record(player, out ZDOID _, out Vector3 at)) { return ""; }
            Vector3 me = player.transform.position;
            me.y = 0;
            at.y = 0;
            return Mathf.RoundToInt(Vector3.Distance(me, at)).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>The reason the bundle cannot be opened here, or where it can and where it would stand.</summary>
        internal static string Check(Player player, ItemDrop.ItemData item, out Vector3 at, out Quaternion turn)
        {
            at = Vector3.zero;
            turn = Quaternion.identity;

            // Checks run in order: the setting, game state, where the player is, any camp already
            // standing, and finally the spot itself.
            if (!On) { return "camp_off"; }
            if (player == null || item == null || player.IsDead() || ZoneSystem.instance == null || ZNetScene.instance == null) { return "camp_here"; }

            // Not indoors, in water, on a ship, or while attached or riding.
            if (player.InInterior() || player.IsSwimming() || player.InWater() || player.GetStandingOnShip() != null || player.IsAttached() || player.IsRiding()) { return "camp_here"; }

            // A non-null answer from Old is either a refusal or "ask".
            string asked = Old(player, item);
            if (asked != null) { return asked; }

            // When every check passes, Spot fills at and turn.
            return Spot(player, out at, out turn);
        }

        /// <summary>Whether the player's recorded camp still stands; where it cannot be seen here the host is asked, at most twice.</summary>
        private static string Old(Player player, ItemDrop.ItemData item)
        {
            // Without a record there is nothing to check.
            if (!Record(player, out ZDOID id, out Vector3 where)) { return null; }

            ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
            // A loaded, unpacked tent under the recorded id means the player already has a camp.
            if (zdo != null && !zdo.GetBool(PackedHash))
            {
                return "camp_one";
            }

            Vector3 me = player.transform.position;
            // Within 64 metres horizontally the tent's data would be loaded here, so a ZDO missing
            // that close is taken as gone.
            bool near = new Vector2(me.x - where.x, me.z - where.z).magnitude < FarCheck;
            bool host = ZNet.instance != null && ZNet.instance.IsServer();
            // Two unanswered asks about the same id count as an answer that the tent is gone.
            bool gave = _asked == id && _unanswered >= 2;

            // The host is asked only when the ZDO is missing here, the player is far away, this is
            // not the host, the ask limit is not reached and four seconds have passed since the
            // last ask.
            if (zdo == null && !near && !host && !gave && ZRoutedRpc.instance != null && Time.time - _askedAt > 4f)
            {
                // Counts asks per id. First ask: 1. Second ask five seconds later: 2. On the next
                // use gave is true, the record is forgotten and the camp is pitched.
                _unanswered = _asked == id ? _unanswered + 1 : 1;
                _asked = id;
                _askedAt = Time.time;
                // Kept so Told can open this same bundle once the host answers.
                _waiting = item;
                ZPackage question = new ZPackage();
                question.Write(id);
                ZRoutedRpc.instance.InvokeRoutedRPC(AskCall, question);
                player.Message(MessageHud.MessageType.Center, Loc.T("camp_checking"));
                return "ask";
            }

            // Within four seconds of an ask, the player is told the check is still running rather
            // than asking again.
            if (zdo == null && !near && !host && !gave && Time.time - _askedAt <= 4f) { return "camp_checking"; }

            // Every other case, including a loaded but packed tent, drops the record so a new camp
            // may be pitched.
            Forget(player, id);
            return null;
        }

        /// <summary>The spot ahead of the player, facing back at them.</summary>
        internal static string Spot(Player player, out Vector3 at, out Quaternion turn)
        {
            Vector3 ahead = player.transform.forward;
            ahead.y = 0;
            // Looking almost straight up or down leaves too little horizontal direction, so world
            // forward is used instead.
            ahead = ahead.sqrMagnitude > 0.01f ? ahead.normalized : Vector3.forward;
            at = player.transform.position + ahead * Ahead;
            // The camp stands 5.2 metres ahead and faces back toward the player. Fits may change
            // its height.
            turn = Quaternion.LookRotation(-ahead, Vector3.up);
            return Fits(at, turn, out at);
        }

        /// <summary>Whether a camp fits there: dry, level enough, nothing in the way and no ward refusing it.</summary>
        internal static string Fits(Vector3 center, Quaternion turn, out Vector3 at)
        {
            at = center;
            ZoneSystem world = ZoneSystem.instance;
            if (world == null) { return "camp_here"; }

            // Ground is sampled at the four corners, the fire, the bed, a point 2.8 metres in
            // front and the center, and the lowest and highest heights are kept.
            float sea = world.m_waterLevel;
            float floor = world.GetGroundHeight(center);
            float low = floor;
            float high = floor;
            foreach (Vector3 foot in new[]
            {
                turn * CampLook.Corner(0, 1.85f, 1.9f, 0), turn * CampLook.Corner(1, 1.85f, 1.9f, 0), turn * CampLook.Corner(2, 1.85f, 1.9f, 0), turn * CampLook.Corner(3, 1.85f, 1.9f, 0),
                turn * FireSpot, turn * BedSpot, turn * new Vector3(0, 0, 2.8f), Vector3.zero,
            })
            {
                float h = world.GetGroundHeight(center + foot);
                low = Mathf.Min(low, h);
                high = Mathf.Max(high, h);
            }
            // The lowest point must be at least 0.1 metres above sea level. Heights between 30.0
            // and 31.2 span 1.2, which is more than 1.1, so that spot is too steep.
            if (low < sea + 0.1f) { return "camp_water"; }
            if (high - low > 1.1f) { return "camp_steep"; }

            // The tent sits at the ground height of its own center.
            at = new Vector3(center.x, floor, center.z);

            // The tent's space is a box 3.4 x 2.1 x 3.9 metres, centered 1.35 up and 0.2 forward,
            // so its bottom is 0.3 metres above the center ground. Characters inside it do not
            // count as blocking.
            Vector3 above = at + turn * new Vector3(0, 1.35f, 0.2f);
            Vector3 half = new Vector3(1.7f, 1.05f, 1.95f);
            foreach (Collider hit in Physics.OverlapBox(above, half, turn, BlockMask, QueryTriggerInteraction.Ignore))
            {
                if (hit == null || hit.GetComponentInParent<Character>() != null) { continue; }
                return "camp_no_room";
            }

            // Where the fire will stand.
            Vector3 firepit = at + turn * FireSpot;
            // A 0.65 metre sphere, 0.7 metres above the fire's ground, reaches down to 0.05 metres
            // above it.
            firepit.y = world.GetGroundHeight(firepit) + 0.7f;
            foreach (Collider hit in Physics.OverlapSphere(firepit, 0.65f, BlockMask, QueryTriggerInteraction.Ignore))
            {
                if (hit == null || hit.GetComponentInParent<Character>() != null) { continue; }
                return "camp_no_room";
            }

            // CheckAccess looks within 4 metres of the tent for a ward the player may not build
            // in, flashing any that refuses.
            if (!PrivateArea.CheckAccess(at, 4f, flash: true, wardCheck: false))
            {
                return "camp_ward";
            }

            return null;
        }

        /// <summary>Places one piece of the camp, relative to the tent, as built by the player.</summary>
        private static GameObject Place(string prefab, Vector3 center, Quaternion turn, Vector3 local, float extraTurn, Player player)
        {
            // A prefab missing from the scene yields null, which callers skip.
            GameObject made = ZNetScene.instance.GetPrefab(prefab);
            if (made == null) { return null; }

            Vector3 at = center + turn * local;
            // A zero offset is the tent, which keeps the height Fits chose. Every other piece
            // stands on the ground beneath its own spot.
            at.y = local == Vector3.zero ? center.y : ZoneSystem.instance.GetGroundHeight(at);
            GameObject part = UnityEngine.Object.Instantiate(made, at, turn * Quaternion.Euler(0, extraTurn, 0));
            Piece piece = part.GetComponent<Piece>();
            if (piece != null)
            {
                // The pieces are marked as created by the placing player.
                piece.SetCreator(player.GetPlayerID(), UserInfo.GetLocalUser().UserId);
            }
            return part;
        }

        /// <summary>Brings the camp up: the tent first, which every other piece names the tent by, then the fire, the spit, the bedroll, and the bench where it has risen to that.</summary>
        internal static bool Pitch(Player player, ItemDrop.ItemData item, Vector3 at, Quaternion turn)
        {
            // The bundle's quality is clamped to 1–4 and stored on the tent and on every part.
            int quality = Mathf.Clamp(item.m_quality, 1, MostQuality);

            GameObject made = Place(Tent, at, turn, Vector3.zero, 0, player);
            ZNetView view = made != null ? made.GetComponent<ZNetView>() : null;
            // Without a network view and ZDO the tent cannot hold links, so it is destroyed and
            // Pitch fails before the bundle is taken.
            if (view == null || view.GetZDO() == null)
            {
                if (made != null) { UnityEngine.Object.Destroy(made); }
                return false;
            }
            ZDO zdo = view.GetZDO();
            zdo.Set(OwnerHash, player.GetPlayerID());
            zdo.Set(NameHash, player.GetPlayerName());
            zdo.Set(QualityHash, quality);
            zdo.Set(CrafterHash, item.m_crafterID);
            zdo.Set(CrafterNameHash, item.m_crafterName ?? "");

            List<GameObject> madeParts = new List<GameObject>();
            // The spit shares the fire's spot, turned 90 degrees. The bench appears only at
            // quality 3 and up.
            madeParts.Add(Place(Fire, at, turn, FireSpot, 0, player));
            madeParts.Add(Place(Spit, at, turn, FireSpot, 90, player));
            madeParts.Add(Place(Bed, at, turn, BedSpot, 0, player));
            if (quality >= 3) { madeParts.Add(Place(Mend, at, turn, MendSpot, 90, player)); }

            // Only parts that got a ZDO are linked, so the indices stay contiguous: if the spit
            // fails, the fire is p0, the bed is p1 and the count is 2.
            int count = 0;
            foreach (GameObject part in madeParts)
            {
                ZNetView partView = part != null ? part.GetComponent<ZNetView>() : null;
                ZDO partZDO = partView != null ? partView.GetZDO() : null;
                if (partZDO == null) { continue; }
                partZDO.Set(TentLink, zdo.m_uid);
                partZDO.Set(QualityHash, quality);
                zdo.Set(PartLink + count.ToString(CultureInfo.InvariantCulture), partZDO.m_uid);
                count++;

                // A bed belongs to the player who pitched it.
                if (part.GetComponent<Bed>() != null)
                {
                    // The bedroll's owner fields name the pitching player.
                    partZDO.Set(ZDOVars.s_owner, player.GetPlayerID());
                    partZDO.Set(ZDOVars.s_ownerName, player.GetPlayerName());
                }

                part.GetComponent<CampPart>()?.Refresh();
            }
            zdo.Set(CountHash, count);

            made.GetComponent<CampTent>()?.Refresh();

            // The bundle is removed only after the tent stands, and the record then points at the
            // new tent.
            player.GetInventory().RemoveItem(item);
            Remember(player, zdo.m_uid, at);
            // The fire's placement effect plays at the tent's position, parented to the tent.
            if (madeParts.Count > 0 && madeParts[0] != null && madeParts[0].GetComponent<Piece>() is Piece placing)
            {
                placing.m_placeEffect?.Create(at, turn, made.transform);
            }
            player.Message(MessageHud.MessageType.Center, Loc.T("camp_pitched", TierName(quality)));
            return true;
        }

        /// <summary>Whether this player may take this tent down: its owner, or an admin.</summary>
        internal static bool MayPack(CampTent tent, Player player)
        {
            if (tent == null || player == null || !tent.Valid) { return false; }
            // The owner is the id Pitch stored on the tent.
            return tent.Owner == player.GetPlayerID() || PieceAccess.LocalAdmin();
        }

        /// <summary>Takes the camp down, every part of it, and gives back the bundle it came up from at the star it had risen to.</summary>
        internal static string Pack(CampTent tent, Player player)
        {
            // A missing player or invalid tent reads as gone.
            if (tent == null || player == null || !tent.Valid) { return "camp_gone"; }

            if (!MayPack(tent, player))
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("camp_not_yours", tent.OwnerName));
                return "camp_not_yours";
            }
            // No packing while anyone lies in bed close by.
            if (Sleeper(tent) != null)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("camp_busy"));
                return "camp_busy";
            }

            ZNetView view = tent.View;
            ZDO zdo = view.GetZDO();
            // Ownership is claimed so this client's ZDO writes and the destroy take effect.
            view.ClaimOwnership();

            // Claimed and marked before anything is removed, so a second use on the way down finds nothing to do.
            if (zdo.GetBool(PackedHash))
            {
                return "camp_gone";
            }
            zdo.Set(PackedHash, true);

            // Values are read before anything is destroyed. A missing quality reads as 1.
            int quality = Mathf.Clamp(zdo.GetInt(QualityHash, 1), 1, MostQuality);
            long crafter = zdo.GetLong(CrafterHash, 0);
            string crafterName = zdo.GetString(CrafterNameHash, "");
            int count = zdo.GetInt(CountHash, 0);
            ZDOID tentID = zdo.m_uid;

            // Removes each part recorded on the tent by its index.
            for (int i = 0; i < count; i++)
            {
                Remove(zdo.GetZDOID(PartLink + i.ToString(CultureInfo.InvariantCulture)));
            }

            // Any part still linked to this tent goes with it.
            foreach (CampPart part in Parts.ToArray())
            {
                if (part != null && part.Tent == tentID) { Remove(part.Id); }
            }

            // The position and turn are kept because the tent object is destroyed next.
            Vector3 at = tent.transform.position;
            Quaternion turn = tent.transform.rotation;

            ZNetScene.instance.Destroy(tent.gameObject);

            // A bundle that does not fit is dropped 2.4 metres in front of the tent and 0.6 metres
            // up.
            Give(player, quality, crafter, crafterName, at + turn * new Vector3(0, 0.6f, 2.4f));
            // The record is cleared only if it names this tent, so an admin packing someone else's
            // camp keeps their own record.
            if (Record(player, out ZDOID mine, out Vector3 _) && mine == tentID) { Forget(player, mine); }
            player.Message(MessageHud.MessageType.Center, Loc.T("camp_packed", TierName(quality)));
            return null;
        }

        /// <summary>Whoever is lying in bed close by the tent.</summary>
        internal static Player Sleeper(CampTent tent)
        {
            // Returns the first player found in bed within 3.1 metres of the tent.
            if (tent == null) { return null; }
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player != null && player.InBed() && Vector3.Distance(player.transform.position, tent.transform.position) < 3.1f)
                {
                    return player;
                }
            }
            return null;
        }

        /// <summary>Destroys one piece by its id, handing back what lies on a spit first.</summary>
        private static void Remove(ZDOID id)
        {
            // A None id, or no scene, does nothing.
            if (id.IsNone() || ZNetScene.instance == null) { return; }

            GameObject here = ZNetScene.instance.FindInstance(id);
            if (here != null)
            {
                ZNetView netView = here.GetComponent<ZNetView>();
                if (netView != null && netView.IsValid())
                {
                    // Ownership is claimed before destroying so the destroy comes from this
                    // client.
                    netView.ClaimOwnership();
                }

                CookingStation spit = here.GetComponent<CookingStation>();
                // A spit drops its food before it goes. A failure there is logged and the spit is
                // destroyed anyway.
                if (spit != null && SpitEmpty != null)
                {
                    try { SpitEmpty(spit); } catch (Exception e) { Plugin.Log.LogDebug("The camp spit could not hand back what was on it: " + e.Message); }
                }

                ZNetScene.instance.Destroy(here);
                return;
            }

            // A part that is not loaded as an object but has a ZDO here is taken over with this
            // session's id and its ZDO destroyed directly. With neither, nothing happens.
            ZDO near = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
            if (near != null)
            {
                near.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(near);
            }
        }

        /// <summary>Puts a packed camp back as an item. If it does not fit it is dropped at <paramref name="dropAt"/>.</summary>
        internal static void Give(Player player, int quality, long crafter, string crafterName, Vector3 dropAt)
        {
            // AddItem returns null when the bundle does not fit, and only then is it dropped.
            if (player.GetInventory().AddItem(Bundle, 1, quality, 0, crafter, crafterName ?? "") != null)
            {
                return;
            }

            // The dropped item copies the prefab's item data and gets the camp's quality and
            // crafter. Without the item prefab nothing is given.
            GameObject prefab = ObjectDB.instance.GetItemPrefab(Bundle);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) { return; }

            ItemDrop.ItemData data = drop.m_itemData.Clone();
            data.m_dropPrefab = prefab;
            data.m_quality = quality;
            data.m_stack = 1;
            data.m_crafterID = crafter;
            data.m_crafterName = crafterName ?? "";
            ItemDrop.DropItem(data, 1, dropAt, Quaternion.identity);
            player.Message(MessageHud.MessageType.Center, Loc.T("camp_bag_full"));
        }

        // ---- the player's record of his camp -------------------------------------------------

        /// <summary>Reads which camp is the player's, and where it stands, from his custom data.</summary>
        internal static bool Record(Player player, out ZDOID id, out Vector3 at)
        {
            id = ZDOID.None;
            at = Vector3.zero;
            // A missing or empty entry means no record.
            if (player == null || !player.m_customData.TryGetValue(RecordKey, out string saved) || string.IsNullOrEmpty(saved))
            {
                return false;
            }

            // The format is "userID:id:x:z". For example, "12345:678:10.5:-3.2" reads as
            // ZDOID(12345, 678) at (10.5, 0, -3.2). Fewer than four fields, or any field that
            // fails to parse, gives no record.
            string[] parts = saved.Split(':');
            if (parts.Length < 4
                || !long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long owner)
                || !uint.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out uint serial)
                || !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                || !float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
            {
                return false;
            }

            id = new ZDOID(owner, serial);
            at = new Vector3(x, 0, z);
            // A record naming ZDOID.None counts as no record.
            return !id.IsNone();
        }

        /// <summary>
        /// Writes the record Record reads, with x and z rounded to one decimal.
        /// </summary>
        internal static void Remember(Player player, ZDOID id, Vector3 at)
        {
            if (player == null) { return; }
            player.m_customData[RecordKey] = id.UserID.ToString(CultureInfo.InvariantCulture) + ":" + id.ID.ToString(CultureInfo.InvariantCulture)
                                             + ":" + at.x.ToString("0.0", CultureInfo.InvariantCulture) + ":" + at.z.ToString("0.0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Removes the record only while it still names this id, so a newer camp's record is left
        /// alone.
        /// </summary>
        internal static void Forget(Player player, ZDOID id)
        {
            if (player != null && Record(player, out ZDOID mine, out Vector3 _) && mine == id)
            {
                player.m_customData.Remove(RecordKey);
            }
        }

        // ---- asking the host -----------------------------------------------------------------

        [HarmonyPostfix, HarmonyPatch(typeof(Game), "Start")]
        private static void Listen()
        {
            // Runs after Game.Start and registers both RPC handlers. _listening is set only when
            // both registrations succeed.
            if (ZRoutedRpc.instance == null) { return; }
            try
            {
                ZRoutedRpc.instance.Register<ZPackage>(AskCall, Asked);
                ZRoutedRpc.instance.Register<ZPackage>(TellCall, Told);
                _listening = true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Camp tents could not listen for camp checks this session: " + e.Message);
            }
        }

        /// <summary>Whether the camp checks could be registered this session.</summary>
        internal static bool Listening => _listening;

        /// <summary>On the host: answers whether the asked-for tent still stands.</summary>
        private static void Asked(long sender, ZPackage pkg)
        {
            // Only the host answers. A client receiving the call ignores it.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || pkg == null) { return; }

            ZDOID id = pkg.ReadZDOID();
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            // The tent counts as standing only if the ZDO exists, is the camp tent prefab and is
            // not packed.
            bool has = zdo != null && zdo.GetPrefab() == TentPrefabHash && !zdo.GetBool(PackedHash);

            ZPackage answer = new ZPackage();
            answer.Write(id);
            answer.Write(has);
            // The answer goes back only to the asking peer.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, TellCall, answer);
        }

        /// <summary>
        /// On the asking client: any answer resets the ask timer and the unanswered count,
        /// whichever id it concerns.
        /// </summary>
        private static void Told(long sender, ZPackage pkg)
        {
            Player player = Player.m_localPlayer;
            if (player == null || pkg == null) { return; }

            ZDOID id = pkg.ReadZDOID();
            bool has = pkg.ReadBool();
            _askedAt = -100f;
            _unanswered = 0;

            // Only what was asked about, and only where the player has not meanwhile put a different camp down.
            if (!Record(player, out ZDOID mine, out Vector3 _) || mine != id) { return; }

            // A standing tent keeps the record and drops the waiting bundle.
            if (has)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("camp_one", Away(player)));
                _waiting = null;
                return;
            }

            // A gone tent clears the record. The waiting bundle, if still carried, is opened
            // again; Old now finds no record, so the spot is checked and the camp pitched.
            Forget(player, id);

            ItemDrop.ItemData waiting = _waiting;
            _waiting = null;
            if (waiting != null && player.GetInventory().ContainsItem(waiting))
            {
                Unpack(player, waiting);
            }
        }

        // ---- what it gives -------------------------------------------------------------------

        /// <summary>Whether any tent stands over this point, and how much cover it gives.</summary>
        internal static bool Shelters(Vector3 point, out float cover)
        {
            cover = 0;
            // The first tent that shelters the point sets cover. Nothing counts while camps are
            // off.
            if (Tents.Count == 0 || !On) { return false; }
            foreach (CampTent tent in Tents)
            {
                if (tent != null && tent.Shelter(point, out cover))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>A player under the tent reads as under a roof.</summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Cover), nameof(Cover.GetCoverForPoint))]
        private static void TentCover(Vector3 startPos, ref float coverPercentage, ref bool underRoof)
        {
            // Cover is raised to at least the tent's, never lowered, and the point reads as under
            // a roof.
            if (Tents.Count > 0 && Shelters(startPos, out float cover))
            {
                coverPercentage = Mathf.Max(coverPercentage, cover);
                underRoof = true;
            }
        }

        /// <summary>
        /// Only a false result is changed.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Cover), nameof(Cover.IsUnderRoof))]
        private static void TentRoof(Vector3 startPos, ref bool __result)
        {
            if (!__result && Tents.Count > 0 && Shelters(startPos, out float _))
            {
                __result = true;
            }
        }

        /// <summary>Rain does not put a camp fire out.</summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Fireplace), "CheckWet")]
        private static void FireStaysDry(Fireplace __instance)
        {
            // After the game's wet check, camp fires, which carry a CampPart, are marked dry again
            // while camps are on.
            if (FireWet == null || Parts.Count == 0 || !On || __instance == null
                || __instance.GetComponent<CampPart>() == null)
            {
                return;
            }
            FireWet(__instance) = false;
        }

        // ---- what a workbench here can mend with ---------------------------------------------

        /// <summary>The level a camp's mending bench works at, or 0 where the station is not one.</summary>
        internal static int MendLevel(CraftingStation station)
        {
            // Only a station carrying a Kind 4 part counts. Its quality is clamped to 3–4, so
            // quality 4 gives 4 and quality 2 would give 3.
            if (station == null || !On) { return 0; }
            CampPart part = station.GetComponent<CampPart>();
            if (part == null || part.Kind != 4) { return 0; }
            return Mathf.Clamp(part.Quality, MendFrom, MostQuality);
        }

        /// <summary>Whether this item is repaired at the workbench or forge, at no higher level than this.</summary>
        internal static bool Mendable(ItemDrop.ItemData item, int level)
        {
            // The item must be repairable, and a level must be given.
            if (item?.m_shared == null || !item.m_shared.m_canBeReparied || level <= 0 || ObjectDB.instance == null) { return false; }
            Recipe recipe = ObjectDB.instance.GetRecipe(item);
            if (recipe == null) { return false; }
            // The item's recipe must name the workbench or forge as its repair or crafting
            // station, and its minimum station level must not exceed the camp level. A forge level
            // 2 recipe mends at a level 3 camp.
            return (Basic(recipe.m_repairStation) || (recipe.m_repairStation == null && Basic(recipe.m_craftingStation)) || Basic(recipe.m_craftingStation))
                   && recipe.m_minStationLevel <= level;
        }

        /// <summary>
        /// Stations are matched by their name token, not by prefab.
        /// </summary>
        private static bool Basic(CraftingStation station)
        {
            return station != null && (station.m_name == WorkbenchName || station.m_name == ForgeName);
        }

        /// <summary>
        /// The name tokens of the workbench and the forge.
        /// </summary>
        internal const string WorkbenchName = "$piece_workbench";
        internal const string ForgeName = "$piece_forge";

        /// <summary>
        /// Only a refused repair is reconsidered, using the local player's current crafting
        /// station.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(InventoryGui), "CanRepair")]
        private static void MendAtCamp(ItemDrop.ItemData item, ref bool __result)
        {
            if (__result || Parts.Count == 0 || Player.m_localPlayer == null) { return; }
            int level = MendLevel(Player.m_localPlayer.GetCurrentCraftingStation());
            if (level > 0 && Mendable(item, level))
            {
                __result = true;
            }
        }

        /// <summary>
        /// A camp bench reports its camp level, so the level shown and the level repairs are
        /// checked against agree.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.GetLevel))]
        private static void MendLevelShown(CraftingStation __instance, ref int __result)
        {
            if (Parts.Count > 0)
            {
                int level = MendLevel(__instance);
                if (level > 0) { __result = level; }
            }
        }

        // ---- the ward ------------------------------------------------------------------------

        /// <summary>The first warded tent within reach of a point.</summary>
        internal static CampTent WardNear(Vector3 at, float reach)
        {
            // Returns the first match in list order, by straight-line distance.
            foreach (CampTent tent in Wards)
            {
                if (tent != null && Vector3.Distance(tent.transform.position, at) < reach) { return tent; }
            }
            return null;
        }

        /// <summary>A player in bed within a ward.</summary>
        internal static bool Protected(Character who)
        {
            // Only a player lying in bed within 10 metres of a warded tent counts.
            Player player = who as Player;
            if (player == null || !player.InBed()) { return false; }
            return WardNear(player.transform.position, WardRadius) != null;
        }

        /// <summary>Wild creatures near a ward drop a sleeping target, and those inside the ward flee from it.</summary>
        [HarmonyPriority(Priority.High)]
        [HarmonyPrefix, HarmonyPatch(typeof(MonsterAI), "UpdateAI", new[] { typeof(float) })]
        private static bool CalmNearSleepers(MonsterAI __instance, float dt, ref bool __result, bool __runOriginal)
        {
            // High priority makes this run before most prefixes. When an earlier prefix has
            // already skipped the original, that result is kept.
            if (!__runOriginal || Wards.Count == 0 || __instance == null || !On || !Calming) { return __runOriginal; }

            try
            {
                // Tamed creatures, bosses, players, the players' faction and event creatures think
                // as usual.
                Character body = BodyOf(__instance);
                if (body == null || body.IsTamed() || body.IsBoss() || body.IsPlayer()
                    || body.m_faction == Character.Faction.Players || __instance.IsEventCreature())
                {
                    return true;
                }

                // Creatures within 18 metres of a warded tent are looked at.
                CampTent camp = WardNear(body.transform.position, WardRadius + 8);
                if (camp == null) { return true; }

                Character aggro = TargetOf(__instance);
                bool inside = Vector3.Distance(body.transform.position, camp.transform.position) < WardRadius;
                // The ward acts when the target is a protected sleeper, or when the creature is
                // inside 10 metres with no target. A creature 14 metres out chasing a player
                // asleep by the tent gives up and idles. One 6 metres out chasing a player who is
                // awake is left alone.
                if (!((aggro != null && Protected(aggro)) || (inside && aggro == null)))
                {
                    return true;
                }

                // The base thinking runs first, and if it reports false, that result stands and
                // MonsterAI's own update is skipped.
                if (!BaseThink(__instance, dt))
                {
                    __result = false;
                    return false;
                }

                // The target is dropped and alertness cleared. Inside the ward the creature flees
                // the tent; outside it idles.
                TargetOf(__instance) = null;
                Alert(__instance, false);
                if (inside) { Flee(__instance, dt, camp.transform.position); }
                else { Idle(__instance, dt); }

                __result = true;
                return false;
            }
            catch (Exception e)
            {
                // Any error during this hands the creature back to its own update.
                Plugin.Log.LogDebug("The camp ward lost hold of a creature: " + e.Message);
                return true;
            }
        }
    }
}
