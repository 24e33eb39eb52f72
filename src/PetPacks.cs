using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Pet packs. A craftable pack that a tamed creature wears, turning it into a carrier of cargo
    /// that its owner opens by holding the use key. Portals hold the pack's cargo to their own tier,
    /// and a loaded creature coming along with its player trains the packhorse skill.
    /// </summary>
    [HarmonyPatch]
    internal static class PetPacks
    {
        /// <summary>The item's own prefab name, and the thing every check relies on.</summary>
        internal const string Name = "MP_PetPack";

        internal const string WornKey = Name;
        /// <summary>
        /// Everything that checks whether a creature wears a pack reads this hash off its saved
        /// state, so renaming the string makes packs already worn in saved worlds read as unworn.
        /// </summary>
        internal readonly static int WornHash = "MP_PetPack".GetStableHashCode();

        internal const string WearRpc = "MP_PetPackWear";
        internal const string TakeRpc = "MP_PetPackTake";

        /// <summary>The item the pack is cloned from and made of.</summary>
        const string Source = "LeatherScraps";

        /// <summary>The game's own crate, to copy the look and the way it opens out of.</summary>
        const string CrateName = "CargoCrate";

        /// <summary>The cargo weight a pack needs before it trains the skill.</summary>
        const float LoadedWeight = 20f;

        /// <summary>How near a following creature has to be to count as coming along.</summary>
        const float FollowReach = 40f;

        /// <summary>
        /// Stays null until the synced config is bound, so On reads false until then and the recipe
        /// stays off the bench.
        /// </summary>
        internal static Synced<bool> Enabled;

        /// <summary>Whether Register has hooked its listeners yet, so it does so exactly once.</summary>
        static bool _hooked;

        /// <summary>
        /// The Time.time before which Tick does nothing, so the skill is checked about once a
        /// second and not every frame.
        /// </summary>
        static float _nextTick;

        /// <summary>
        /// The creature whose short press is held back until the use key comes up. Only one press
        /// is held at a time, and a newer press replaces it.
        /// </summary>
        static Tameable _waiting;

        static Humanoid _waitingUser;

        /// <summary>
        /// When the held press began. Waited drops it after three seconds, so a key that never
        /// seems to come up cannot leave a press hanging.
        /// </summary>
        static float _waitingSince;

        /// <summary>
        /// Set only while Waited passes a held-back press on to the game, so HoldToOpen lets that
        /// press through and does not catch it again.
        /// </summary>
        static bool _replaying;

        /// <summary>The game's own crate mesh and its materials, read off the crate prefab.</summary>
        internal static Mesh CrateMesh;

        internal static Material[] CrateMaterials;

        /// <summary>The crate's own container background.</summary>
        internal static Sprite CrateBackground;

        /// <summary>How the lid comes off and goes back on.</summary>
        internal static EffectList OpenEffects;

        internal static EffectList CloseEffects;

        /// <summary>The item's prefab once built, kept so a dropped pack can be spawned for real.</summary>
        internal static GameObject Prefab;

        // the creatures that fit a pack at all, and the size of the pack each one carries
        static readonly Dictionary<string, Vector2Int> Sizes = new(StringComparer.Ordinal)
        {
            { "Wolf", new(4, 2) },
            { "Boar", new(4, 2) },
            { "Asksvin", new(5, 2) },
            { "Lox", new(6, 3) },
        };

        // the recipe objects, so the config switch can take one off the bench without a rebuild
        static readonly List<Recipe> Recipes = new();

        /// <summary>
        /// Reads false whenever the switch is missing, so any code that runs before the config
        /// exists treats the feature as off.
        /// </summary>
        internal static bool On { get { return Enabled != null && Enabled.Value; } }

        /// <summary>Whether the item is a pet pack.</summary>
        internal static bool Is(ItemDrop.ItemData item)
        {
            // Matches on the drop prefab's name and not on the shared data, so any copy of the
            // item counts, including one loaded from a save.
            return item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == Name;
        }

        /// <summary>Whether a pack fits this creature at all, and the size it fits in.</summary>
        internal static bool Fits(GameObject go, out Vector2Int size)
        {
            size = default;
            if (go == null) return false;

            string name = Utils.GetPrefabName(go);
            if (Sizes.TryGetValue(name, out Vector2Int fixed_size))
            {
                size = fixed_size;
                return true;
            }

            // any other creature fits only when the mount code grafted it
            if (Mounts.KindOf(go.transform) is { } mount && mount.Grafted)
            {
                // A grafted creature gets the size of the matching listed creature: heavy ones
                // take the Lox size of 6 by 3, and the rest the Wolf size of 4 by 2.
                size = mount.Heavy ? new Vector2Int(6, 3) : new Vector2Int(4, 2);
                return true;
            }

            return false;
        }

        internal static void Register()
        {
            // Register can run more than once, for example on each reload of the game's objects,
            // but the listeners must be added only once or Apply would run twice for each change.
            if (!_hooked)
            {
                _hooked = true;

                // the recipe follows the world's switch, whenever it changes and once items are registered
                ConfigSync.Changed += Apply;
                ItemManager.OnItemsRegistered += Apply;
            }

            FindCrate();

            // A prefab already registered under the name is reused, so a second Register does not
            // clone and add a duplicate item.
            if (PrefabManager.Instance.GetPrefab(Name) != null)
            {
                Prefab = PrefabManager.Instance.GetPrefab(Name);
                Apply();
                return;
            }

            GameObject source = PrefabManager.Instance.GetPrefab(Source);
            // The pack's model and icon are both the crate mesh, so without the crate nothing can
            // be built.
            if (source == null || CrateMesh == null)
            {
                Plugin.Log.LogWarning("The game has no LeatherScraps or CargoCrate to make the pet pack from, so pet packs are left out.");
                return;
            }

            GameObject copy = PrefabManager.Instance.CreateClonedPrefab(Name, source);
            ItemDrop drop = copy != null ? copy.GetComponent<ItemDrop>() : null;
            if (drop?.m_itemData?.m_shared == null)
            {
                Plugin.Log.LogWarning("The leather could not be shaped into a pet pack, so pet packs are left out.");
                // The broken clone is destroyed straight away so that no item half built under the
                // pack's name is left behind.
                if (copy != null) UnityEngine.Object.DestroyImmediate(copy);
                return;
            }

            Dress(copy);

            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            // Misc keeps the pack out of equipment slots. Each pack is a single item of one
            // quality, which is what Wear expects when it takes exactly one from the inventory.
            shared.m_itemType = ItemDrop.ItemData.ItemType.Misc; // not gear on your body
            shared.m_maxStackSize = 1;
            shared.m_maxQuality = 1;
            shared.m_weight = 3f;
            shared.m_teleportable = true;
            // Is() checks this field, so it has to point at the clone and not at the leather the
            // clone was made from.
            drop.m_itemData.m_dropPrefab = copy;

            CustomItem item = new(copy, false, new ItemConfig
            {
                Name = Loc.Token("petpack_name"),
                Description = Loc.Token("petpack_desc"),
                Icons = Icon(),
                CraftingStation = CraftingStations.Workbench,
                MinStationLevel = 1,
                Amount = 1,
                Requirements = new[]
                {
                    new RequirementConfig(Source, 6, 0, true),
                    new RequirementConfig("DeerHide", 4, 0, true),
                    new RequirementConfig("Resin", 2, 0, true),
                },
            });

            if (!ItemManager.Instance.AddItem(item))
            {
                Plugin.Log.LogWarning("The pet pack could not be added to the game's item list.");
                return;
            }

            if (item.Recipe?.Recipe != null) Recipes.Add(item.Recipe.Recipe);
            Prefab = copy;
            Apply();
        }

        /// <summary>The crate's own mesh and its materials, read off the game's crate.</summary>
        static void FindCrate()
        {
            // The mesh is read only once. The crate's prefab stays the same for the whole session.
            if (CrateMesh != null) return; // already read, a prefab never changes under us

            GameObject crate = PrefabManager.Instance.GetPrefab(CrateName);
            if (crate == null) return;

            // the crate's body is its biggest single mesh
            float best = 0f;
            foreach (MeshFilter filter in crate.GetComponentsInChildren<MeshFilter>(true))
            {
                MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                if (filter.sharedMesh == null || renderer == null) continue;

                // The squared diagonal of the bounds stands in for size and is only compared. The
                // largest one wins: bounds of 1 by 1 by 1 give 3, which beats 0.5 by 0.5 by 0.5 at
                // 0.75.
                float volume = filter.sharedMesh.bounds.size.sqrMagnitude;
                if (volume <= best) continue;
                best = volume;

                CrateMesh = filter.sharedMesh;
                CrateMaterials = renderer.sharedMaterials;
            }

            // the game's own container look - its background, and what it does when it opens
            if (crate.GetComponent<Container>() is { } container)
            {
                CrateBackground = container.m_bkg;
                OpenEffects = container.m_openEffects;
                CloseEffects = container.m_closeEffects;
            }
        }

        /// <summary>
        /// The clone's own model turned off and the game's crate shown instead.
        /// </summary>
        static void Dress(GameObject copy)
        {
            foreach (Renderer original in copy.GetComponentsInChildren<Renderer>(true))
                original.enabled = false;

            GameObject body = new("pack_model");
            body.transform.SetParent(copy.transform, false);
            body.transform.localPosition = Vector3.zero;
            body.transform.localRotation = Quaternion.identity;
            // The largest side of the crate is scaled to 0.35 units. For example, a crate side of
            // 1.4 gives a scale of 0.25.
            body.transform.localScale = Vector3.one * (0.35f / CrateSide());

            body.AddComponent<MeshFilter>().sharedMesh = CrateMesh;
            body.AddComponent<MeshRenderer>().sharedMaterials = CrateMaterials;
        }

        /// <summary>The game's own crate turned into a picture for the item's icon.</summary>
        static Sprite[] Icon()
        {
            GameObject holder = new("MP_PetPackIcon");
            try
            {
                GameObject crate = new("crate");
                crate.transform.SetParent(holder.transform, false);
                crate.transform.localPosition = Vector3.zero;
                // The icon uses 0.4 units and not the 0.35 used for the world model, so the crate
                // fills more of the picture.
                crate.transform.localScale = Vector3.one * (0.4f / CrateSide());

                crate.AddComponent<MeshFilter>().sharedMesh = CrateMesh;
                crate.AddComponent<MeshRenderer>().sharedMaterials = CrateMaterials;

                return Mounts.Picture(holder);
            }
            finally { UnityEngine.Object.DestroyImmediate(holder); }
        }

        /// <summary>The crate's own side length, so a clone can be scaled to a size that means something.</summary>
        internal static float CrateSide()
        {
            if (CrateMesh == null) return 1f;
            Vector3 size = CrateMesh.bounds.size;
            // The result is at least 0.05, so a flat or degenerate mesh never leads to a division
            // by zero or a huge scale. Bounds of 0.02 by 0.03 by 0.01 give 0.05.
            return Mathf.Max(0.05f, Mathf.Max(size.x, Mathf.Max(size.y, size.z)));
        }

        /// <summary>Puts the recipes in and out of what the bench offers.</summary>
        internal static void Apply()
        {
            bool on = On;
            foreach (Recipe recipe in Recipes)
                if (recipe != null) recipe.m_enabled = on;
        }

        /// <summary>The pack a creature carries.</summary>
        internal static PetPack Of(Component component)
        {
            return component != null ? component.GetComponent<PetPack>() : null;
        }

        /// <summary>Whether the pack's cargo cannot go through a portal at the portal's own tier.</summary>
        internal static bool HeldAtPortal(Component body, int level, bool allowAll)
        {
            PetPack pack = Of(body);
            return pack != null && !pack.Portable(level, allowAll);
        }

        /// <summary>
        /// Whether a creature wears a pack whose cargo may not travel - read off the creature's own save.
        /// </summary>
        internal static bool PackHeld(ZDO zdo)
        {
            if (zdo == null || zdo.GetInt(WornHash, 0) <= 0 || ObjectDB.instance == null) return false;

            byte[] saved = zdo.GetByteArray(ZDOVars.s_items);
            if (saved == null || saved.Length == 0) return false;

            // An 8 by 8 grid holds any of the listed pack sizes, the largest being 6 by 3, so a
            // saved inventory loads into it in full.
            Inventory cargo = new("", null, 8, 8);
            cargo.Load(new ZPackage(saved));
            // Tier 0 with allowAll off is the strictest check, so from the save alone any
            // restricted item holds the creature back.
            return !Portable(cargo, 0, false);
        }

        internal static bool Portable(Inventory inventory, int level, bool allowAll)
        {
            // An empty pack is always allowed through and skips the tier swap.
            if (inventory == null || inventory.NrOfItems() == 0) return true;

            // the portal's tier is set for the items' own carrying rules to read, then put back
            int saved = TieredPortals.Current;
            // IsTeleportable takes no tier itself. The item rules read it from
            // TieredPortals.Current, and finally puts the old value back even if that check
            // throws.
            TieredPortals.Current = level;
            try { return inventory.IsTeleportable(allowAll); }
            finally { TieredPortals.Current = saved; }
        }

        /// <summary>
        /// Fits a pack carrier to a creature that fits one as it wakes.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Tameable), "Awake")]
        private static void Fit(Tameable __instance)
        {
            try
            {
                if (__instance == null) return;

                GameObject go = __instance.gameObject;
                // A creature that already has a Container keeps its own, and an existing PetPack
                // is never added twice when Awake runs again.
                if (go.GetComponent<Container>() != null || Of(__instance) != null) return;
                if (!Fits(go, out Vector2Int size)) return;

                ZNetView view = go.GetComponent<ZNetView>();
                Character body = go.GetComponent<Character>();
                // A creature without a valid network view, such as a ghost copy in a preview, gets
                // no pack because its RPCs could never reach the owner.
                if (view == null || !view.IsValid() || body == null) return;

                go.AddComponent<PetPack>().Setup(__instance, body, view, size);
            }
            catch (Exception e) { Plugin.Log.LogDebug($"Pet pack could not be fitted: {e.Message}"); }
        }

        /// <summary>Putting the pack on - ahead of the game, which has nothing for this item to say.</summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(Tameable), "UseItem")]
        private static bool PutOn(Tameable __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            if (!Is(item) || Of(__instance) == null) return true;

            __result = Wear(__instance, user, item);
            // Wear returns true in every case that reaches here, including refusals that show a
            // message, so the game's own UseItem is skipped and does not add its own "can't use"
            // reply.
            return !__result;
        }

        /// <summary>Puts a pack on the creature, taking one from the user's inventory.</summary>
        internal static bool Wear(Tameable tame, Humanoid user, ItemDrop.ItemData item)
        {
            PetPack pack = Of(tame);
            if (pack == null) return false;

            string who = pack.Body.GetHoverName();

            // with the feature off the creature will not take a pack
            if (!On)
            {
                if (user != null)
                    user.Message(MessageHud.MessageType.Center, Loc.T("petpack_off"));
                return true;
            }

            // a wild creature takes no pack
            if (!tame.IsTamed())
            {
                if (user != null) user.Message(MessageHud.MessageType.Center, Loc.T("petpack_wild", who));
                return true;
            }

            if (pack.Worn())
            {
                if (user != null) user.Message(MessageHud.MessageType.Center, Loc.T("petpack_already", who));
                return true;
            }

            Inventory taken = user?.GetInventory();
            // The item has to still be in the user's inventory, so a stale drag or a second click
            // cannot put a pack on without paying for it.
            if (taken == null || !taken.ContainsItem(item)) return true;

            taken.RemoveOneItem(item);
            // The worn flag is set through the owner's RPC, so only the creature's owner writes it
            // and every peer sees the same state.
            pack.View.InvokeRPC(WearRpc);
            user.Message(MessageHud.MessageType.Center, Loc.T("petpack_put_on", who));
            return true;
        }

        /// <summary>
        /// Spawns a pack item on the ground, pushed up and a little the way given.
        /// </summary>
        internal static void Drop(Vector3 at, Vector3 away)
        {
            if (Prefab == null) return;

            GameObject gone = UnityEngine.Object.Instantiate(Prefab, at, Quaternion.identity);

            // a little away from where it lay rather than under it
            Rigidbody body = gone != null ? gone.GetComponent<Rigidbody>() : null;
            if (body != null)
            {
                away.y = 0f;
                // The push is flattened first, then an upward part is added. An away of (3,2,4)
                // becomes (0.6,1,0.8) times 4, as a change in velocity. An away near zero gives a
                // straight-up throw.
                Vector3 launch = Vector3.up + (away.sqrMagnitude > 0.01f ? away.normalized : Vector3.zero);
                body.AddForce(launch * 4f, ForceMode.VelocityChange);
            }
        }

        /// <summary>
        /// A container's own contents put into crates on the ground, one crate-load at a time.
        /// </summary>
        internal static void Crate(Inventory inventory, Vector3 at)
        {
            GameObject crate = PrefabManager.Instance.GetPrefab(CrateName);
            if (crate == null || inventory == null) return;

            int barred = 0;
            // At most 64 crates are made, even if each crate only takes part of the load.
            while (inventory.NrOfItems() > 0 && barred++ < 64)
            {
                Vector3 spot = at + UnityEngine.Random.insideUnitSphere * 0.8f;
                // The crate is never placed below the given point, so it does not spawn into the
                // ground.
                spot.y = Mathf.Max(spot.y, at.y);

                GameObject made = UnityEngine.Object.Instantiate(crate, spot, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                if (!(made.GetComponent<Container>()?.GetInventory() is { } into)) break;

                int before = inventory.NrOfItems();
                into.MoveAll(inventory);
                // Stops when a crate moved nothing, so the loop cannot spin out its crate count on
                // items no crate will hold.
                if (inventory.NrOfItems() >= before) break; // the crate took nothing
            }

            // whatever did not go into a crate is dropped loose
            if (inventory.NrOfItems() > 0)
            {
                // The list is copied first because DropItem and RemoveAll change the inventory
                // while it is being walked.
                foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
                    ItemDrop.DropItem(item, 0, at + Vector3.up * 0.5f + UnityEngine.Random.insideUnitSphere * 0.3f, Quaternion.identity);
                inventory.RemoveAll();
            }
        }

        /// <summary>Pays the packhorse while a loaded packed creature comes with the player.</summary>
        internal static void Tick(Player player)
        {
            if (Live.Count == 0 || player == null || Time.time < _nextTick) return;
            _nextTick = Time.time + 1f;
            if (!MidgardSkills.Uses(MidgardSkills.Packhorse)) return;

            // a skill set aside is not trained
            if (StepAside.SkillAside(MidgardSkills.Packhorse)) return;

            string who = player.GetPlayerName();

            // the creature the player is riding, if any
            Rideable under = Mounts.Riding(player);
            Vector3 at = player.transform.position;

            // Walks backwards so that removing dead entries does not skip the next entry.
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                PetPack pack = Live[i];
                if (pack == null) { Live.RemoveAt(i); continue; }
                if (!pack.Worn() || pack.Body == null || pack.Body.IsDead()) continue;

                // a creature standing still is doing no work
                if (pack.Body.GetVelocity().magnitude < 1f) continue;

                // Being ridden by this player counts at once, with no distance check and no follow
                // check.
                bool mine = under != null && under.Tame == pack.Tame;
                if (!mine)
                {
                    // otherwise it counts when it follows this player and is near them
                    ZDO zdo = pack.View.GetZDO();
                    mine = zdo != null
                        && zdo.GetString(ZDOVars.s_follow, "") == who
                        && Vector3.Distance(at, pack.transform.position) < FollowReach;
                }

                if (mine && pack.Weight() >= LoadedWeight)
                {
                    player.RaiseSkill(MidgardSkills.Packhorse, 0.25f);
                    // At most one raise per tick, even when several loaded creatures qualify, so
                    // about 0.25 a second.
                    break; // one raise a tick at most
                }
            }
        }

        static void Waited(Player player)
        {
            if (_waiting == null) return;

            // the wait is dropped once it has run too long or belongs to someone else
            if (_waitingUser == null || player != _waitingUser || Time.time - _waitingSince > 3f)
            {
                _waiting = null;
                _waitingUser = null;
                return;
            }

            // The press is still held back while the key is down. Once it comes up, it is treated
            // as a plain interact.
            if (Keys.Button("Use") || Keys.Button("JoyUse")) return;

            Tameable creature = _waiting;
            Humanoid user = _waitingUser;
            _waiting = null;
            _waitingUser = null;

            _replaying = true;
            // The press is passed on as a normal interact, so a tap still gets the game's usual
            // pet reply.
            try { creature.Interact(user, false, false); }
            finally { _replaying = false; }
        }

        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(Tameable), "Interact")]
        private static bool HoldToOpen(Tameable __instance, Humanoid user, bool hold, bool alt, ref bool __result)
        {
            // Only the local player's own non-alt interact is caught. Everything else goes to the
            // game untouched.
            if (_replaying || alt || !(user is Player local) || local != Player.m_localPlayer) return true;

            PetPack pack = Of(__instance);
            if (pack == null || !pack.Worn() || !__instance.IsTamed()) return true;

            // a hold opens the pack; a press waits until the key comes up and is then passed on
            if (hold)
            {
                _waiting = null;
                _waitingUser = null;

                pack.Open(user);
                __result = true;
                return false;
            }

            // A tap is held back and answered as handled, so the game does not react before it is
            // known whether a hold follows.
            _waiting = __instance;
            _waitingUser = user;
            _waitingSince = Time.time;
            __result = true;
            return false;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Tameable), "GetHoverText")]
        private static void Describe(Tameable __instance, ref string __result)
        {
            if (string.IsNullOrEmpty(__result)) return;

            // The key hint differs between gamepad and keyboard, so the input mode is part of the
            // cache key.
            long stamp = ZInput.IsGamepadActive() ? 1 : 0;
            if (DescribeMemo.Try(__instance, stamp, 0L, __result, out string memo)) { __result = memo; return; }

            string passed = __result;

            PetPack pack = Of(__instance);
            // Unchanged text is cached too, so creatures with no pack also skip the lookup for a
            // quarter second.
            if (pack == null || !pack.Worn()) { DescribeMemo.Keep(__instance, stamp, 0L, passed, passed, 0.25f); return; }

            __result += $"\n{pack.Line()}\n[<color=yellow><b>{Loc.T("petpack_hold", Localization.instance.Localize("$KEY_Use"))}</b></color>] {Loc.T("petpack_open")}";
            DescribeMemo.Keep(__instance, stamp, 0L, passed, __result, 0.25f);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "Update")]
        private static void Watch(Player __instance)
        {
            // The wait and the skill tick are only for the local player.
            if (__instance != Player.m_localPlayer) return;

            try { Waited(__instance); Tick(__instance); }
            catch (Exception e) { Plugin.Log.LogDebug($"Pet packs tick: {e.Message}"); }
        }

        /// <summary>Every pack fitted to a live creature.</summary>
        internal static readonly List<PetPack> Live = new();

        /// <summary>Keeps a built hover text for a short while so it is not rebuilt every frame.</summary>
        static readonly HoverMemo DescribeMemo = new();
    }
}
