using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// <para>Three pieces for hanging trophies: a plaque for the wall, a pedestal for the floor and a
    /// rack with four spots. Each is cloned from the game's own item stand, so its hover text, its
    /// confirmation and its drop are the game's. The pieces go on the hammer through Jotunn. Their
    /// comfort is switched off, and the stand's network view is read through <see cref="View"/>.</para>
    ///
    /// <para>A switch in the configuration turns all the displays off together. It sets each piece's
    /// enabled flag, which takes the piece off the build menu.</para>
    /// </summary>
    [HarmonyPatch]
    internal static class TrophyDisplays
    {
        internal const string BundleName = "cysara_trophies.bundle";

        // The names the pieces are registered under.
        internal const string Plaque = "MP_TrophyPlaque";
        internal const string Pedestal = "MP_TrophyPedestal";
        internal const string Rack = "MP_TrophyRack";

        /// <summary>The prefab that holds one of the rack's extra trophy spots.</summary>
        internal const string SlotName = "MP_TrophyRackSlot";

        /// <summary>Keys of the values a display stores on its ZDO.</summary>
        internal const string ByKey = "MP_TrophyBy";
        internal const string DayKey = "MP_TrophyDay";
        internal const string SlotKey = "MP_TrophySlot";
        internal const string RackKey = "MP_TrophyRack";

        internal const string MadeKey = "MP_TrophySlots";

        private const string WallBase = "itemstand";
        private const string FloorBase = "itemstandh";

        internal static Synced<bool> Enabled;

        /// <summary>The rack model's turn about the vertical axis, in degrees.</summary>
        internal static float RackFront;

        /// <summary>
        /// <para>The rack's trophy attach points and nameplate points, in the rack piece's local space.
        /// They are read off the rack model when it is registered. <see cref="RackSpacing"/> is the
        /// distance between neighbouring spots, and <see cref="RackAttachTurn"/> is the turn that every
        /// spot uses.</para>
        /// </summary>
        internal static readonly Vector3[] RackAttach = new Vector3[4];
        internal static readonly Vector3[] RackPlate = new Vector3[4];
        internal static float RackSpacing = 0.5f;
        internal static Quaternion RackAttachTurn = Quaternion.identity;

        private static readonly List<Piece> Pieces = new List<Piece>();
        private static bool _learned;
        private static bool _hooked;
        private static bool _registered;

        internal static bool On => Enabled != null && Enabled.Value;

        internal static void Init()
        {
            // Guards against hooking the events twice, which would register the pieces and apply
            // the switch more than once.
            if (_hooked)
            {
                return;
            }
            _hooked = true;
            PrefabManager.OnVanillaPrefabsAvailable += Register;
            PieceManager.OnPiecesRegistered += Apply;
            ConfigSync.Changed += Apply;
        }

        /// <summary>
        /// <para>Applies the configuration switch to the registered pieces. A piece that is switched
        /// off is left off the build menu.</para>
        /// </summary>
        internal static void Apply()
        {
            foreach (Piece piece in Pieces)
            {
                if (piece != null)
                {
                    piece.m_enabled = On;
                }
            }
        }

        /// <summary>
        /// <para>Returns a stand's network view. It is read from the stand's own field when that field
        /// can be reached, and otherwise from the component on the stand.</para>
        /// </summary>
        internal static ZNetView View(ItemStand stand)
        {
            if (stand == null)
            {
                return null;
            }
            // Falls back to GetComponent when the private field cannot be reached.
            return StandView != null ? StandView(stand) : (ZNetView)stand.GetComponent<ZNetView>();
        }

        internal static bool IsDisplay(ItemStand stand)
        {
            return stand != null && stand.GetComponentInParent<TrophyPlate>() != null;
        }

        /// <summary>
        /// <para>Returns the piece a stand belongs to. The parent's piece is used first. Failing that,
        /// for a stand that carries a <see cref="TrophySlot"/>, it is the rack's piece.</para>
        /// </summary>
        internal static Piece PieceOf(ItemStand stand)
        {
            if (stand == null)
            {
                return null;
            }
            Piece parent = stand.GetComponentInParent<Piece>();
            if (parent != null)
            {
                return parent;
            }
            TrophySlot spot = stand.GetComponent<TrophySlot>();
            return spot != null ? spot.RackPiece() : null;
        }

        private static void Register()
        {
            if (_registered)
            {
                return;
            }
            _registered = true;
            // The pieces depend on the bundle, so without it registration stops. Since the flag
            // has already been set, it is not retried.
            if (!Bundles.Present(BundleName))
            {
                Plugin.Log.LogWarning("Trophy displays: the cysara_trophies bundle is missing, so the trophy plaque, pedestal and rack are left out. Everything else is unaffected.");
                return;
            }

            try
            {
                GameObject wallBase = PrefabManager.Instance.GetPrefab(WallBase);
                GameObject floorBase = PrefabManager.Instance.GetPrefab(FloorBase);
                ItemStand wallStand = wallBase != null ? wallBase.GetComponentInChildren<ItemStand>(true) : null;
                ItemStand floorStand = floorBase != null ? floorBase.GetComponentInChildren<ItemStand>(true) : null;
                if (wallStand == null || floorStand == null || wallStand.m_attachOther == null || floorStand.m_attachOther == null)
                {
                    Plugin.Log.LogWarning("Trophy displays: the game's item stands were not found, so the trophy pieces are left out.");
                    return;
                }

                // The turn at which the game's stands hold a trophy, and which way the wall stand faces.
                Quaternion wallHolds = Quaternion.Inverse(wallBase.transform.rotation) * wallStand.m_attachOther.rotation;
                Quaternion floorHolds = Quaternion.Inverse(floorBase.transform.rotation) * floorStand.m_attachOther.rotation;
                // A wall stand whose attach point lies behind its origin (local z < 0) faces -Z.
                // The model is then turned 180 degrees so that its front matches the stand's.
                float front = wallBase.transform.InverseTransformPoint(wallStand.m_attachOther.position).z < 0f ? 180f : 0f;
                Plugin.Log.LogInfo("Trophy displays: the game's wall stand holds a trophy at " + wallBase.transform.InverseTransformPoint(wallStand.m_attachOther.position).ToString("F3")
                    + " turned " + wallHolds.eulerAngles.ToString("F1") + ", so its front is " + (front == 0f ? "+Z" : "-Z") + "; the floor stand turns it " + floorHolds.eulerAngles.ToString("F1") + ".");

                Make(Plaque, "Plaque", WallBase, wallStand, front, wallHolds, ItemStand.Orientation.WallFloorOrCeiling,
                    new[] { "attach_trophy" }, new[] { "nameplate" },
                    Cost("Wood", 6, "BronzeNails", 2, null, 0));
                // The pedestal uses the floor stand's turn flipped half a turn about the vertical
                // axis. It always faces +Z, because its front is 0.
                Make(Pedestal, "Pedestal", FloorBase, floorStand, 0f, Quaternion.Euler(0f, 180f, 0f) * floorHolds,
                    ItemStand.Orientation.Horizontal, new[] { "attach_trophy" }, new[] { "nameplate" },
                    Cost("Stone", 12, "IronNails", 4, "SurtlingCore", 1));
                Make(Rack, "Rack", WallBase, wallStand, front, wallHolds, ItemStand.Orientation.WallFloorOrCeiling,
                    new[] { "attach_trophy_1", "attach_trophy_2", "attach_trophy_3", "attach_trophy_4" },
                    new[] { "nameplate_1", "nameplate_2", "nameplate_3", "nameplate_4" },
                    Cost("FineWood", 10, "BronzeNails", 4, null, 0));

                MakeSlot(wallStand);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Trophy displays could not finish making the trophy pieces, so some may be missing. Everything else is unaffected. " + e);
            }
        }

        private static RequirementConfig[] Cost(string a, int an, string b, int bn, string c, int cn)
        {
            List<RequirementConfig> cost = new List<RequirementConfig> { new RequirementConfig { Item = a, Amount = an, Recover = true }, new RequirementConfig { Item = b, Amount = bn, Recover = true } };
            if (c != null)
            {
                cost.Add(new RequirementConfig { Item = c, Amount = cn, Recover = true });
            }
            return cost.ToArray();
        }

        private static void Make(string name, string shortName, string baseName, ItemStand turnFrom, float front,
                                 Quaternion attachTurn, ItemStand.Orientation orientation,
                                 string[] attaches, string[] plates, RequirementConfig[] cost)
        {
            if (PrefabManager.Instance.GetPrefab(name) != null)
            {
                return;
            }
            GameObject model = Bundles.Prefab(BundleName, "MP_TrophyModel_" + shortName);
            if (model == null)
            {
                Plugin.Log.LogWarning("Trophy displays: the bundle has no model for " + name + ", so it is left out.");
                return;
            }

            // Cloned from the game's own stand, so the piece is a real item stand.
            GameObject root = PrefabManager.Instance.CreateClonedPrefab(name, baseName);
            Piece piece = root != null ? root.GetComponent<Piece>() : null;
            ItemStand stand = root != null ? root.GetComponentInChildren<ItemStand>(true) : null;
            if (piece == null || stand == null)
            {
                Plugin.Log.LogWarning("Trophy displays: " + baseName + " is not an item stand piece, so " + name + " is left out.");
                if (root != null)
                {
                    UnityEngine.Object.DestroyImmediate(root);
                }
                return;
            }

            Vetr.HideBase(root);
            // Only solid colliders are removed, so the cloned stand's original shape does not
            // block the new model. Trigger colliders stay.
            foreach (Collider collider in root.GetComponentsInChildren<Collider>(true))
            {
                if (collider != null && !collider.isTrigger)
                {
                    UnityEngine.Object.DestroyImmediate(collider);
                }
            }

            GameObject model2 = UnityEngine.Object.Instantiate(model, root.transform);
            model2.name = model.name;
            model2.transform.localPosition = Vector3.zero;
            model2.transform.localRotation = Quaternion.Euler(0f, front, 0f);
            model2.transform.localScale = Vector3.one;
            // The bundle model takes the piece's layer, so that raycasts for building and hovering
            // hit it like the rest of the piece.
            foreach (Transform child in model2.GetComponentsInChildren<Transform>(true))
            {
                child.gameObject.layer = root.layer;
            }
            Vetr.Solid(model2);

            // The trophy attach points and nameplate points, read off the model by name. A missing
            // attach point falls back to half a metre up, and a missing nameplate falls back to its
            // attach point.
            Vector3[] attachAt = new Vector3[attaches.Length];
            Vector3[] plateAt = new Vector3[plates.Length];
            for (int i = 0; i < attaches.Length; i++)
            {
                Transform attach = VetrLooks.FindDeep(model2.transform, attaches[i]);
                // A missing attach point falls back to the point 0.5 m above the piece origin.
                attachAt[i] = attach != null ? root.transform.InverseTransformPoint(attach.position) : Vector3.up * 0.5f;
                Transform plate = VetrLooks.FindDeep(model2.transform, plates[i]);
                plateAt[i] = plate != null ? root.transform.InverseTransformPoint(plate.position) : attachAt[i];
            }

            Dress(root, stand, turnFrom, attachAt[0], attachTurn, front, orientation, name);

            TrophyPlate plate0 = root.AddComponent<TrophyPlate>();
            plate0.Plate = plateAt[0];
            plate0.Front = front;
            // Nameplate sizes are chosen by piece name. Anything that is neither a pedestal nor a
            // rack gets the plaque's size.
            plate0.Width = name == Pedestal ? 0.28f : name == Rack ? 0.19f : 0.26f;
            plate0.Height = name == Pedestal ? 0.09f : name == Rack ? 0.046f : 0.065f;

            if (name == Rack)
            {
                // Only the rack fills the shared rack arrays. The slot prefab built later reads
                // spot 1 from them, so the rack must be made before MakeSlot.
                for (int i = 0; i < RackAttach.Length && i < attaches.Length; i++)
                {
                    RackAttach[i] = attachAt[i];
                    RackPlate[i] = plateAt[i];
                }
                RackAttachTurn = attachTurn;
                RackFront = front;
                // Spacing is worked out from all four spots. Missing spots keep their earlier
                // values (zero at start), and those values still take part in the calculation.
                RackSpacing = TrophyFit.Spacing(RackAttach);
                plate0.OneLine = true;
                // The rack piece itself is spot 0 and gets the hover box for that spot.
                Hover(root, 0);
                root.AddComponent<TrophyRack>();
            }

            piece.m_craftingStation = null;
            piece.m_enabled = On;
            // Clears the base stand's restrictions: no DLC, no biome limit, no station of its own.
            // Jotunn then sets the workbench from the config.
            piece.m_dlc = "";
            piece.m_onlyInBiome = Heightmap.Biome.None;
            piece.m_comfort = 0;
            piece.m_comfortGroup = Piece.ComfortGroup.None;

            Sprite icon = Bundles.Sprite(BundleName, "MP_TrophyIcon_" + shortName);
            if (icon != null)
            {
                piece.m_icon = icon;
            }

            WearNTear wear = root.GetComponent<WearNTear>();
            if (wear != null)
            {
                wear.m_materialType = name == Pedestal ? WearNTear.MaterialType.Stone : WearNTear.MaterialType.Wood;
            }

            CustomPiece custom = new CustomPiece(root, false, new PieceConfig
            {
                Name = Loc.Token("trophydisplay_" + shortName.ToLowerInvariant() + "_name"),
                Description = Loc.Token("trophydisplay_" + shortName.ToLowerInvariant() + "_desc"),
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Furniture,
                CraftingStation = CraftingStations.Workbench,
                Requirements = cost
            });
            if (!PieceManager.Instance.AddPiece(custom) || custom.Piece == null)
            {
                Plugin.Log.LogWarning("Trophy displays: " + name + " could not be added to the hammer.");
                return;
            }
            // The switch is set again on the piece Jotunn returns, and only that piece is tracked
            // for Apply.
            custom.Piece.m_enabled = On;
            Pieces.Add(custom.Piece);
            Plugin.Log.LogInfo("Trophy displays: registered " + name + " with " + attaches.Length + " trophy spot" + (attaches.Length == 1 ? "" : "s") + ", the first at " + attachAt[0].ToString("F3") + ".");
        }

        /// <summary>
        /// <para>Sets up a piece's item stand. It gets its own attach point and drop point, its name,
        /// and trophies as the only item type it takes. Its effects are taken from the game's own stand.</para>
        /// </summary>
        internal static void Dress(GameObject root, ItemStand stand, ItemStand turnFrom, Vector3 at,
                                   Quaternion attachTurn, float front, ItemStand.Orientation orientation, string name)
        {
            // The point a trophy hangs on and the point it is dropped at. Both are children of the piece.
            GameObject attach = new GameObject("mp_trophy_attach");
            attach.layer = root.layer;
            attach.transform.SetParent(root.transform, false);
            attach.transform.localPosition = at;
            attach.transform.localRotation = attachTurn;

            GameObject drop = new GameObject("mp_trophy_drop");
            drop.layer = root.layer;
            drop.transform.SetParent(root.transform, false);
            // The drop point sits 0.2 m up and 0.35 m in front of the trophy, turned to the
            // piece's front. With a front of 180 it goes to (0, 0.2, -0.35) from the attach point.
            drop.transform.localPosition = at + Quaternion.Euler(0f, front, 0f) * new Vector3(0f, 0.2f, 0.35f);

            stand.m_attachOther = attach.transform;
            stand.m_dropSpawnPoint = drop.transform;
            stand.m_name = Loc.Token("trophydisplay_" + ShortOf(name) + "_name");
            // Only trophies are accepted. The list of specific items is emptied so that none of
            // the base stand's own items are allowed.
            stand.m_supportedTypes = new List<ItemDrop.ItemData.ItemType> { ItemDrop.ItemData.ItemType.Trophy };
            stand.m_supportedItems = new List<ItemDrop>();
            stand.m_canBeRemoved = true;
            stand.m_autoAttach = false;
            stand.m_guardianPower = null;
            stand.m_orientationType = orientation;
            // Effects are copied only from a different stand, since copying from itself would be a
            // no-op.
            if (turnFrom != null && turnFrom != stand)
            {
                stand.m_effects = turnFrom.m_effects;
                stand.m_destroyEffects = turnFrom.m_destroyEffects;
            }
        }

        private static string ShortOf(string name)
        {
            // Slot spots share the rack's localisation token. Any unknown name is treated as a
            // plaque.
            return name == Pedestal ? "pedestal" : name == Rack || name == SlotName ? "rack" : "plaque";
        }

        /// <summary>
        /// <para>Gives the object a box collider for hovering, on a child object on the item layer.
        /// The box is sized to the rack spot with the given index.</para>
        /// </summary>
        internal static void Hover(GameObject root, int index)
        {
            // Reuses an existing hover child, so calling this again resizes the box instead of
            // stacking new colliders.
            Transform existing = root.transform.Find("mp_trophy_hover");
            GameObject hover = existing != null ? existing.gameObject : new GameObject("mp_trophy_hover");
            hover.layer = LayerMask.NameToLayer("item");
            hover.transform.SetParent(root.transform, false);
            hover.transform.localPosition = Vector3.zero;
            hover.transform.localRotation = Quaternion.identity;
            hover.transform.localScale = Vector3.one;
            BoxCollider box = hover.GetComponent<BoxCollider>() ?? hover.AddComponent<BoxCollider>();

            // The index is clamped to 0 through 3 to stay within the four rack arrays.
            Bounds room = TrophyFit.RackHover(RackAttach[Mathf.Clamp(index, 0, 3)], RackSpacing);
            box.center = room.center;
            box.size = room.size;
        }

        /// <summary>The space a trophy may take up at the rack spot with the given index.</summary>
        internal static Bounds RackRoom(int index)
        {
            return TrophyFit.RackRoom(RackAttach[Mathf.Clamp(index, 0, 3)], RackSpacing);
        }

        /// <summary>
        /// <para>Returns which of the rack's trophy spots a stand is, or -1 when the stand is not on a rack.</para>
        /// </summary>
        private static int RackIndex(ItemStand stand)
        {
            if (stand == null)
            {
                return -1;
            }
            TrophySlot slot = stand.GetComponent<TrophySlot>();
            if (slot != null)
            {
                // TrophySlot indices count from 1 for spots 2 to 4, so they are shifted down to 0
                // to 3. The rack itself is spot 0.
                return Mathf.Clamp(slot.Index - 1, 0, 3);
            }
            return stand.GetComponentInParent<TrophyRack>() != null ? 0 : -1;
        }

        /// <summary>
        /// <para>Makes the prefab for the rack's extra trophy spots. It is an empty, persistent,
        /// networked object with no model, a hover collider, an item stand, a nameplate and a
        /// <see cref="TrophySlot"/>.</para>
        /// </summary>
        private static void MakeSlot(ItemStand wallStand)
        {
            // Built only once, and only when the rack exists, since it depends on the rack's spot
            // data.
            if (PrefabManager.Instance.GetPrefab(SlotName) != null || PrefabManager.Instance.GetPrefab(Rack) == null)
            {
                return;
            }
            GameObject slot = PrefabManager.Instance.CreateEmptyPrefab(SlotName, true);
            if (slot == null)
            {
                Plugin.Log.LogWarning("Trophy displays: the rack's extra trophy spots could not be made, so a rack holds one trophy.");
                return;
            }

            foreach (Collider collider in slot.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(collider);
            }
            foreach (Renderer renderer in slot.GetComponentsInChildren<Renderer>(true))
            {
                UnityEngine.Object.DestroyImmediate(renderer);
            }
            foreach (MeshFilter filter in slot.GetComponentsInChildren<MeshFilter>(true))
            {
                UnityEngine.Object.DestroyImmediate(filter);
            }
            // The prefab is made empty with a network view, so this view is expected to be
            // present.
            ZNetView view = slot.GetComponent<ZNetView>();
            view.m_persistent = true;
            view.m_type = ZDO.ObjectType.Default;
            slot.layer = LayerMask.NameToLayer("piece");
            // Uses spot 1's hover box as the template. Seating still picks the room for the actual
            // spot through RackIndex.
            Hover(slot, 1);

            ItemStand copy = slot.AddComponent<ItemStand>();
            Dress(slot, copy, wallStand, RackAttach[1], RackAttachTurn, RackFront, ItemStand.Orientation.WallFloorOrCeiling, SlotName);

            TrophyPlate plate = slot.AddComponent<TrophyPlate>();
            plate.Plate = RackPlate[1];
            plate.Front = RackFront;
            plate.Width = 0.19f;
            plate.Height = 0.046f;
            plate.OneLine = true;

            slot.AddComponent<TrophySlot>();

            PrefabManager.Instance.AddPrefab(new CustomPrefab(slot, false));
            Plugin.Log.LogInfo("Trophy displays: the rack's trophy spots 2 to 4 are their own small objects, made once when a rack is first built.");
        }

        /// <summary>
        /// <para>Maps each trophy item's prefab name to the name of the creature it comes from. The
        /// map is read off the game's own data the first time it is needed.</para>
        /// </summary>
        private static readonly Dictionary<string, string> Creatures = new Dictionary<string, string>(StringComparer.Ordinal);

        internal static string CreatureOf(int itemHash, out string itemName)
        {
            itemName = null;
            GameObject item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
            if (item == null)
            {
                return null;
            }
            ItemDrop drop = item.GetComponent<ItemDrop>();
            itemName = drop != null ? drop.m_itemData.m_shared.m_name : item.name;

            // Learned once, on first need, but only when the scene exists. A call made earlier
            // returns null and tries again later.
            if (!_learned && ZNetScene.instance != null)
            {
                _learned = true;
                Learn();
            }
            return Creatures.TryGetValue(item.name, out string creature) ? creature : null;
        }

        /// <summary>
        /// <para>Builds the map from trophies to creatures. A trophy is a drop of the trophy type in a
        /// creature's drop list. When several creatures drop the same trophy, the creature whose
        /// prefab name matches the trophy's name wins.</para>
        /// </summary>
        private static void Learn()
        {
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null)
                {
                    continue;
                }
                Character character = prefab.GetComponent<Character>();
                CharacterDrop drops = prefab.GetComponent<CharacterDrop>();
                if (character == null || drops == null || drops.m_drops == null || string.IsNullOrEmpty(character.m_name))
                {
                    continue;
                }
                foreach (CharacterDrop.Drop drop in drops.m_drops)
                {
                    ItemDrop item = drop?.m_prefab != null ? drop.m_prefab.GetComponent<ItemDrop>() : null;
                    if (item == null || item.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy)
                    {
                        continue;
                    }
                    string itemName = drop.m_prefab.name;
                    // The first creature to drop a trophy keeps it, unless a later creature's
                    // prefab name matches the trophy's name (case ignored) after a "Trophy"
                    // prefix. For example, a prefab "Boar" would claim "TrophyBoar".
                    if (!Creatures.ContainsKey(itemName) || string.Equals(itemName, "Trophy" + prefab.name, StringComparison.OrdinalIgnoreCase))
                    {
                        Creatures[itemName] = character.m_name;
                    }
                }
            }
        }

        /// <summary>
        /// <para>Records who put a trophy up and on which day. The values are written to the stand's
        /// ZDO when a display that had no trophy gets one.</para>
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ItemStand), "UpdateAttach")]
        private static void BeforeAttach(ItemStand __instance, out bool __state)
        {
            // Runs before the game's attach update. The state is true only when a display already
            // holds a trophy. The postfix then writes the owner and day only for the change from
            // empty to holding, so reloading an already filled stand keeps the original name and
            // day.
            __state = __instance != null && IsDisplay(__instance) && __instance.HaveAttachment();
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemStand), "UpdateAttach")]
        private static void AfterAttach(ItemStand __instance, bool __state)
        {
            // Returns unless this display has just gone from empty to holding a trophy. Without
            // the state check, every attach update would overwrite the name with whoever is the
            // local player at the time.
            if (__state || __instance == null || !IsDisplay(__instance) || !__instance.HaveAttachment())
            {
                return;
            }
            ZNetView view = View(__instance);
            Player player = Player.m_localPlayer;
            // Only the ZDO owner writes, so two clients never race to set the name. The name comes
            // from the local player, which means it is the owner's player who is recorded as
            // having hung the trophy.
            if (view == null || !view.IsValid() || !view.IsOwner() || player == null)
            {
                return;
            }
            view.GetZDO().Set(ByKey, player.GetPlayerName());
            // With no environment manager, the day is stored as 0. That is the same value a drop
            // clears it to.
            view.GetZDO().Set(DayKey, EnvMan.instance != null ? EnvMan.instance.GetDay() : 0);
            __instance.GetComponentInParent<TrophyPlate>()?.Refresh();
        }

        /// <summary>
        /// Reads the stand's private visual item. It is null when the field cannot be reached, and
        /// seating is then skipped altogether.
        /// </summary>
        private static readonly AccessTools.FieldRef<ItemStand, GameObject> StandVisual = SafeAccess.FieldRef<ItemStand, GameObject>("m_visualItem");

        /// <summary>
        /// <para>Seats the trophy that a rack spot shows into the room of that spot. Each shown trophy
        /// is seated once only.</para>
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemStand), "SetVisualItem")]
        private static void SeatOnRack(ItemStand __instance)
        {
            if (__instance == null || StandVisual == null || __instance.m_attachOther == null)
            {
                return;
            }
            GameObject visual = StandVisual(__instance);
            // The marker component keeps a visual from being seated twice. Repeated calls would
            // otherwise scale or move it again each time.
            if (visual == null || visual.GetComponent<TrophySeated>() != null)
            {
                return;
            }
            int index = RackIndex(__instance);
            if (index < 0)
            {
                return;
            }
            // Seating is done relative to the attach point's parent. For a rack spot that is the
            // piece or slot root, because Dress parents the attach point there.
            Transform point = __instance.m_attachOther.parent;
            if (point == null)
            {
                return;
            }
            visual.AddComponent<TrophySeated>();
            // Fits the trophy into the room of its spot. 1.5 is passed through as the fitting
            // factor.
            TrophyFit.Seat(point, visual.transform, RackRoom(index), 1.5f);
        }

        /// <summary>
        /// <para>Clears who put up a trophy, and when, once a display's trophy has been dropped. The
        /// hover text of a display that holds a trophy gets a line with that information.</para>
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemStand), "DropItem")]
        private static void AfterDrop(ItemStand __instance)
        {
            // Clears the record only when the drop has actually emptied the stand, and only on the
            // owner.
            if (__instance == null || !IsDisplay(__instance) || __instance.HaveAttachment())
            {
                return;
            }
            ZNetView view = View(__instance);
            if (view != null && view.IsValid() && view.IsOwner())
            {
                view.GetZDO().Set(ByKey, "");
                view.GetZDO().Set(DayKey, 0);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemStand), "GetHoverText")]
        private static void TellWhoPutItUp(ItemStand __instance, ref string __result)
        {
            if (string.IsNullOrEmpty(__result) || __instance == null || !IsDisplay(__instance) || !__instance.HaveAttachment())
            {
                return;
            }
            ZNetView view = View(__instance);
            if (view == null || !view.IsValid())
            {
                return;
            }
            string by = view.GetZDO().GetString(ByKey, "");
            int day = view.GetZDO().GetInt(DayKey, 0);
            // An empty name, as left by a drop, adds no hover line.
            if (!string.IsNullOrEmpty(by))
            {
                __result = __result + "\n<color=#c8b27a>" + Loc.T("trophydisplay_hover_by", by, day) + "</color>";
            }
        }

        private static readonly AccessTools.FieldRef<ItemStand, ZNetView> StandView = SafeAccess.FieldRef<ItemStand, ZNetView>("m_nview");

        internal static readonly MethodInfo DropItem = AccessTools.Method(typeof(ItemStand), "DropItem");
    }
}
