using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Transmog: a chosen look is drawn in place of the armour and weapons actually worn.
    /// The real items keep their stats; only the model changes.
    /// </summary>
    [HarmonyPatch]
    internal static class Transmog
    {
        internal const string HelmetKey = "MP_Transmog_Helmet";
        internal const string ChestKey = "MP_Transmog_Chest";
        internal const string LegsKey = "MP_Transmog_Legs";
        internal const string CapeKey = "MP_Transmog_Cape";

        /// <summary>
        /// Null when SetupVisEquipment cannot be found; Refresh then does nothing rather than
        /// throw.
        /// </summary>
        private static readonly MethodInfo SetupVis =
            AccessTools.Method(typeof(Humanoid), "SetupVisEquipment");
        private static readonly AccessTools.FieldRef<VisEquipment, ZNetView> VisView =
            SafeAccess.FieldRef<VisEquipment, ZNetView>("m_nview");

        // Keys on the player's ZDO under which the chosen look is shared with other clients.
        private static readonly int HelmetLookHash = "MP_TransmogLook_Helmet".GetStableHashCode();
        private static readonly int ChestLookHash = "MP_TransmogLook_Chest".GetStableHashCode();
        private static readonly int LegsLookHash = "MP_TransmogLook_Legs".GetStableHashCode();
        private static readonly int CapeLookHash = "MP_TransmogLook_Cape".GetStableHashCode();
        private static readonly int CapeVariantHash = "MP_TransmogLook_CapeVariant".GetStableHashCode();

        // The player whose model is being set up, while SetupVisEquipment runs.
        [ThreadStatic] private static Player _dressing;

        /// <summary>
        /// Null config entries read as off, so patches that run before the config is bound leave
        /// every model as it is.
        /// </summary>
        internal static bool On => Plugin.Transmog != null && Plugin.Transmog.Value;
        internal static bool OnlyForAllies =>
            On && Plugin.TransmogOnlyForAllies != null && Plugin.TransmogOnlyForAllies.Value;

        /// <summary>
        /// Any type other than Helmet, Chest or Legs lands on the cape key, so callers must pass
        /// only the four armour slots.
        /// </summary>
        private static int LookKey(ItemDrop.ItemData.ItemType type) =>
            type == ItemDrop.ItemData.ItemType.Helmet ? HelmetLookHash :
            type == ItemDrop.ItemData.ItemType.Chest ? ChestLookHash :
            type == ItemDrop.ItemData.ItemType.Legs ? LegsLookHash : CapeLookHash;

        internal static void Init() => ConfigSync.Changed += RefreshLocal;

        internal static string KeyFor(ItemDrop.ItemData.ItemType type)
        {
            if (type == ItemDrop.ItemData.ItemType.Helmet) return HelmetKey;
            if (type == ItemDrop.ItemData.ItemType.Chest) return ChestKey;
            if (type == ItemDrop.ItemData.ItemType.Legs) return LegsKey;
            // Null for every non-armour type; callers treat null as "this item cannot carry a
            // look".
            return type == ItemDrop.ItemData.ItemType.Shoulder ? CapeKey : null;
        }

        internal static string SlotName(ItemDrop.ItemData.ItemType type)
        {
            if (type == ItemDrop.ItemData.ItemType.Helmet) return Loc.T("transmog_slot_helmet");
            if (type == ItemDrop.ItemData.ItemType.Chest) return Loc.T("transmog_slot_chest");
            if (type == ItemDrop.ItemData.ItemType.Legs) return Loc.T("transmog_slot_legs");
            return Loc.T("transmog_slot_cape");
        }

        /// <summary>The look chosen for a slot: its hash, its chosen variant, and the item it comes from.</summary>
        private static bool TryLook(Player player, string key, ItemDrop.ItemData.ItemType type,
            out int hash, out int variant, out ItemDrop drop)
        {
            hash = 0; variant = 0; drop = null;
            // A missing dictionary, a missing key and an empty value all mean "no look", so the
            // real item is drawn.
            if (player?.m_customData == null
                || !player.m_customData.TryGetValue(key, out string value) || string.IsNullOrEmpty(value))
            {
                return false;
            }
            string name = value; // "Helmet:2" - the item, then its variant
            // LastIndexOf keeps any colon inside the name as part of the name: "A:B:3" gives name
            // "A:B" and variant 3.
            int colon = value.LastIndexOf(':');
            // A colon at index 0 is not a separator, so ":3" is looked up whole as an item name
            // with variant 0.
            if (colon > 0)
            {
                name = value.Substring(0, colon);
                // An unparsable variant leaves variant at 0 instead of failing the look.
                int.TryParse(value.Substring(colon + 1), out variant);
            }
            if (ObjectDB.instance == null) return false;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
            drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            // The saved look must still exist and still be of the same slot type, so a save from
            // another item set never puts, say, legs on a head.
            if (drop?.m_itemData?.m_shared == null || drop.m_itemData.m_shared.m_itemType != type)
            {
                return false; // gone, or never such a thing - keep the real one
            }
            // The same stable hash that names the prefab, so VisEquipment finds it the way it
            // finds the real item.
            hash = name.GetStableHashCode();
            return true;
        }

        // -- Seen from your own side -----------------------------------------

        /// <summary>Your own model: use the look you chose, or the real item when there is none.</summary>
        private static void Swap(ItemDrop.ItemData.ItemType type, ref int itemHash)
        {
            int variant = 0;
            Swap(type, ref itemHash, ref variant);
        }

        private static void Swap(ItemDrop.ItemData.ItemType type, ref int itemHash, ref int variant)
        {
            // Only set while SetupVisEquipment runs on a player; outside that, or for non-players,
            // item calls go through unchanged.
            Player player = _dressing;
            if (player == null || !On) return;

            // In allies-only mode your own call is never rewritten here; the look is only
            // published on your ZDO, and Seen swaps it in as each model is built.
            if (OnlyForAllies)
            {
                Publish(player, type, itemHash);
                return;
            }

            // Ordinary mode: another player's model is left alone.
            // An empty slot asks for nothing, so it is never widened into a look.
            if (itemHash == 0) return;
            if (TryLook(player, KeyFor(type), type, out int hash, out int lookVariant, out _))
            {
                itemHash = hash;
                variant = lookVariant;
            }
        }

        /// <summary>
        /// Puts your look on your character. Only while <c>OnlyForAllies</c> is on, so nothing
        /// shared changes otherwise.
        /// </summary>
        private static void Publish(Player player, ItemDrop.ItemData.ItemType type, int itemHash)
        {
            ZNetView view = player.GetComponent<ZNetView>();
            // Only the owner writes to its ZDO; for anyone else this is null and nothing is
            // published.
            ZDO zdo = view != null && view.IsValid() && view.IsOwner() ? view.GetZDO() : null;
            if (zdo == null)
            {
                return; // too early to say: wait for your model to be made
            }

            // Empty on both counts, unless the slot really does wear something.
            int look = 0, lookVariant = 0;
            // An empty slot publishes 0, so others see no look where nothing is worn.
            if (itemHash != 0 && TryLook(player, KeyFor(type), type, out int hash, out int variant, out _))
            {
                look = hash;
                lookVariant = variant;
            }

            int key = LookKey(type);
            // Writing only on change avoids marking the ZDO dirty, and so resending it, every time
            // the model is rebuilt.
            if (zdo.GetInt(key, 0) != look)
            {
                zdo.Set(key, look, false);
            }
            // Only the cape shares a variant; the other armour slots are always drawn with variant
            // 0.
            if (type == ItemDrop.ItemData.ItemType.Shoulder && zdo.GetInt(CapeVariantHash, 0) != lookVariant)
            {
                zdo.Set(CapeVariantHash, lookVariant, false);
            }
        }

        /// <summary>
        /// What you <b>see on someone</b>: their chosen look in place of whatever they have on,
        /// when they chose one. The real armour stayed in their inventory and keeps its stats;
        /// it only stops being what anyone draws.
        /// </summary>
        private static void Seen(VisEquipment vis, ItemDrop.ItemData.ItemType type,
            ref int hash, ref int variant)
        {
            // Zero means nothing worn, and there is nothing to dress up; outside allies-only mode
            // nothing is read from the ZDO at all.
            if (vis == null || hash == 0 || !vis.m_isPlayer || !OnlyForAllies || VisView == null) return;
            ZNetView view = VisView(vis);
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null) return;

            int look = zdo.GetInt(LookKey(type), 0);
            if (look == 0) return; // they wear what you should see
            // Your own character always shows your look; another player's look only when Allied
            // says so.
            if (!view.IsOwner() && !Allied(vis)) return; // someone else's secret

            hash = look;
            // Helmet, chest and legs prefixes pass a local variant that the patched method never
            // sees, so only the cape takes one.
            if (type == ItemDrop.ItemData.ItemType.Shoulder)
            {
                variant = zdo.GetInt(CapeVariantHash, 0);
            }
        }

        /// <summary>
        /// Players told about once each: in your party or guild you see what they chose;
        /// to strangers they wear what they actually wear.
        /// </summary>
        private static readonly HashSet<string> Told =
            new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Each pairing and verdict is logged once per session; a player who changes from stranger
        /// to ally logs a second line.
        /// </summary>
        private static bool Allied(VisEquipment vis)
        {
            Player themPlayer = vis.GetComponent<Player>();
            Player you = Player.m_localPlayer;
            if (themPlayer == null || you == null) return false;

            long them = themPlayer.GetPlayerID();
            bool ally = Parties.SameParty(you.GetPlayerID(), them) || Guilds.SameGuild(you.GetPlayerID(), them);
            // The key holds both the player ID and the verdict, so a change of party or guild is
            // logged again.
            if (Told.Add(them + (ally ? ":ally" : ":stranger")))
            {
                Plugin.Log.LogInfo("Transmog only for allies: " + themPlayer.GetPlayerName() + " is "
                    + (ally ? "in your party or guild, so you see their chosen looks."
                            : "not in your party or guild, so you see the armour they really wear."));
            }
            return ally;
        }

        // VisEquipment is where a model is made: each of these hands the shared look
        // to the code that builds that part of the model.

        [HarmonyPrefix, HarmonyPatch(typeof(VisEquipment), "SetHelmetEquipped")]
        private static void HelmetSeen(VisEquipment __instance, ref int hash)
        {
            int variant = 0;
            Seen(__instance, ItemDrop.ItemData.ItemType.Helmet, ref hash, ref variant);
        }

        [HarmonyPrefix, HarmonyPatch(typeof(VisEquipment), "SetChestEquipped")]
        private static void ChestSeen(VisEquipment __instance, ref int hash)
        {
            int variant = 0;
            Seen(__instance, ItemDrop.ItemData.ItemType.Chest, ref hash, ref variant);
        }

        [HarmonyPrefix, HarmonyPatch(typeof(VisEquipment), "SetLegEquipped")]
        private static void LegsSeen(VisEquipment __instance, ref int hash)
        {
            int variant = 0;
            Seen(__instance, ItemDrop.ItemData.ItemType.Legs, ref hash, ref variant);
        }

        [HarmonyPrefix, HarmonyPatch(typeof(VisEquipment), "SetShoulderEquipped")]
        private static void CapeSeen(VisEquipment __instance, ref int hash, ref int variant)
        {
            Seen(__instance, ItemDrop.ItemData.ItemType.Shoulder, ref hash, ref variant);
        }

        /// <summary>
        /// Remembers whose model is being set up, for the item prefixes below, and
        /// restores the previous one afterwards.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Humanoid), "SetupVisEquipment")]
        private static void StartDressing(Humanoid __instance, out Player __state)
        {
            // Saves the outer value so nested setups, such as the one Refresh calls, put it back
            // when they finish.
            __state = _dressing;
            _dressing = __instance as Player;
        }

        /// <summary>
        /// A finalizer, not a postfix, so _dressing is restored even when SetupVisEquipment throws.
        /// </summary>
        [HarmonyFinalizer, HarmonyPatch(typeof(Humanoid), "SetupVisEquipment")]
        private static void StopDressing(Player __state) => _dressing = __state;

        [HarmonyPrefix, HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.SetHelmetItem))]
        private static void HelmetLook(ref int itemHash) => Swap(ItemDrop.ItemData.ItemType.Helmet, ref itemHash);

        [HarmonyPrefix, HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.SetChestItem))]
        private static void ChestLook(ref int itemHash) => Swap(ItemDrop.ItemData.ItemType.Chest, ref itemHash);

        [HarmonyPrefix, HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.SetLegItem))]
        private static void LegsLook(ref int itemHash) => Swap(ItemDrop.ItemData.ItemType.Legs, ref itemHash);

        [HarmonyPrefix, HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.SetShoulderItem))]
        private static void CapeLook(ref int itemHash, ref int variant) =>
            Swap(ItemDrop.ItemData.ItemType.Shoulder, ref itemHash, ref variant);

        private static void RefreshLocal() => Refresh(Player.m_localPlayer);

        /// <summary>Remakes a body's armour without touching the gear on it.</summary>
        internal static void Refresh(Player player)
        {
            // SetupVis is null when the method could not be found; then a look change only shows
            // at the next natural re-dress.
            if (player == null || SetupVis == null) return;
            VisEquipment vis = player.GetComponent<VisEquipment>();
            if (vis == null) return;
            try
            {
                // The second argument is passed as false; the vis component and player must match
                // what SetupVisEquipment expects.
                SetupVis.Invoke(player, new object[] { vis, false });
            }
            catch (Exception ex)
            {
                // Only what the player sees changes, until they next dress - tell the log.
                Plugin.Log.LogWarning("Transmog could not refresh your look: " + ex.Message);
            }
        }

        /// <summary>
        /// The transmog key held with a right-click puts what you click on as your look, or clears it.
        /// Any other right-click is untouched.
        /// </summary>
        [HarmonyPrefix, HarmonyPriority(Priority.High),
         HarmonyPatch(typeof(InventoryGui), "OnRightClickItem")]
        private static bool PickLook(InventoryGrid grid, ItemDrop.ItemData item)
        {
            // Returning true lets the game's own right-click handling run.
            if (!On || item?.m_shared == null || grid == null || Plugin.TransmogKey == null) return true;

            KeyboardShortcut key = Plugin.TransmogKey.Value;
            if (key.MainKey == KeyCode.None || !Shortcuts.Held(key)) return true;

            Player player = Player.m_localPlayer;
            // Only items in your own inventory; a right-click in a chest or another container
            // keeps its normal use.
            if (player == null || grid.GetInventory() != player.GetInventory() || !player.GetInventory().ContainsItem(item))
            {
                return true;
            }

            // Weapons and shields keep looks of their own, one per weapon kind.
            if (HandsOn && IsHand(item.m_shared)) return PickHand(player, item);

            ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
            string slotKey = KeyFor(type);
            if (slotKey == null || item.m_dropPrefab == null)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T(HandsOn ? "transmog_wrong_kind_hands" : "transmog_wrong_kind"));
                // The key was held, so the click is consumed even when refused, and the item is
                // not used or equipped.
                return false; // swallow the press rather than read it as something else
            }

            // m_customData is saved with the player, so the choice lasts between sessions.
            player.m_customData ??= new Dictionary<string, string>();
            string slot = SlotName(type);

            // Clicking the item you are wearing clears that slot's look; clicking any other item
            // of the slot sets it.
            if (player.IsItemEquiped(item))
            {
                if (player.m_customData.Remove(slotKey))
                {
                    player.Message(MessageHud.MessageType.Center, Loc.T("transmog_cleared", slot));
                }
                else
                {
                    player.Message(MessageHud.MessageType.Center, Loc.T("transmog_none", slot));
                }
            }
            else
            {
                // Saved as the prefab's name and the item's variant.
                player.m_customData[slotKey] = item.m_dropPrefab.name + ":" + item.m_variant.ToString();
                player.Message(MessageHud.MessageType.Center, Loc.T("transmog_set", slot, Name(item.m_shared.m_name)));
            }

            // Redraws at once so the new look shows without re-equipping.
            Refresh(player);
            return false;
        }

        private static string Name(string token)
        {
            // Falls back to the raw token before localisation is loaded.
            return Localization.instance != null ? Localization.instance.Localize(token) : token;
        }

        /// <summary>What a slot is dressed as, for your own tooltip.</summary>
        internal static string LookName(Player player, ItemDrop.ItemData.ItemType type)
        {
            string slotKey = KeyFor(type);
            // Null both for slots that cannot carry a look and when the saved look is missing or
            // no longer valid.
            return slotKey != null && TryLook(player, slotKey, type, out _, out _, out ItemDrop look)
                ? Name(look.m_itemData.m_shared.m_name) : null;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
            new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        private static void TooltipShowsLook(ItemDrop.ItemData item, ref string __result)
        {
            // Only equipped items show the line, since only they are drawn with the look.
            if (!On || __result == null || item?.m_shared == null || !item.m_equipped) return;
            Player player = Player.m_localPlayer;
            // Only gear in your own inventory.
            if (player == null || !player.GetInventory().ContainsItem(item)) return;

            string look = IsHand(item.m_shared) ? HandLookName(player, item.m_dropPrefab)
                                                : LookName(player, item.m_shared.m_itemType);
            if (look != null)
            {
                __result += "\n\n<color=orange>" + Loc.T("transmog_tooltip", look) + "</color>";
            }
        }

        // -- Weapons and shields ---------------------------------------------
        //
        // A weapon borrows its look only from a weapon of the same kind: the same skill,
        // item type, animation state and attach override.

        /// <summary>Weapon transmog has its own toggle.</summary>
        internal static bool HandsOn => On && Plugin.WeaponTransmog != null && Plugin.WeaponTransmog.Value;

        /// <summary>A weapon, bow, shield or torch held in hand.</summary>
        internal static bool IsHand(ItemDrop.ItemData.SharedData shared)
        {
            if (shared == null) return false;
            ItemDrop.ItemData.ItemType type = shared.m_itemType;

            switch (type)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The weapon kind a look is saved under: skill, item type, animation state and
        /// attach override. A look can only be lent between weapons of one kind.
        /// </summary>
        internal static string HandKind(ItemDrop.ItemData.SharedData shared)
        {
            // Null for non-hand items, which also makes HandKey null and blocks every hand path
            // for them.
            if (IsHand(shared) == false) return null;
            // Enum numbers joined with underscores, e.g. skill 1, type 3, state 2, override 0 give
            // "1_3_2_0"; any field that differs makes another kind.
            return ((int)shared.m_skillType) + "_" + ((int)shared.m_itemType) + "_"
                + ((int)shared.m_animationState) + "_" + ((int)shared.m_attachOverride);
        }

        private static ItemDrop.ItemData.SharedData SharedOf(GameObject prefab)
        {
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            return drop != null ? drop.m_itemData?.m_shared : null;
        }

        /// <summary>
        /// A weapon that neither lends nor borrows a look: tamed-only items, build tools,
        /// legendary or vault gear, and any prefab without an attach point of its own.
        /// </summary>
        internal static bool HandBlocked(GameObject prefab)
        {
            ItemDrop.ItemData.SharedData probe = SharedOf(prefab);
            // A null shared block or a non-hand item is treated as blocked, so every later check
            // may assume a valid hand item.
            if (probe == null || IsHand(probe) == false || probe.m_tamedOnly || probe.m_buildPieces != null)
            {
                return true;
            }

            const string legendaryTag = "Legend";
            string prefabName = prefab.name;
            // The name test ignores case, so any prefab with "legend" anywhere in its name is
            // blocked.
            if (SupporterLegendaries.Of(probe) != null || VaultGear.Owns(prefabName)
                || prefabName.IndexOf(legendaryTag, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            // A plain weapon model carries an attach point as a direct child.
            Transform anchor = prefab.transform;
            // Only direct children are checked; an attach point deeper in the hierarchy does not
            // count.
            for (int i = 0; i < anchor.childCount; i++)
            {
                string child = anchor.GetChild(i).name;
                if (child == "attach" || child == "attach_skin")
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>The key a weapon's look is saved under in the player's data.</summary>
        private static string HandKey(GameObject real)
        {
            string kind = HandKind(SharedOf(real));
            return kind != null ? HandKeyPrefix + kind : null;
        }

        /// <summary>
        /// The look chosen for a weapon's kind, when both the weapon and the look may take part.
        /// </summary>
        internal static bool TryHandLook(Player player, GameObject real, out int hash, out int variant,
            out GameObject look)
        {
            hash = 0; variant = 0; look = null;
            // A blocked real weapon never borrows, whatever is saved for its kind.
            if (player?.m_customData == null || real == null || ObjectDB.instance == null || HandBlocked(real))
            {
                return false;
            }

            string slot = HandKey(real);
            if (slot == null || !player.m_customData.TryGetValue(slot, out string value) || string.IsNullOrEmpty(value))
            {
                return false;
            }

            string name = value;
            int colon = value.LastIndexOf(':');
            if (colon > 0)
            {
                name = value.Substring(0, colon);
                int.TryParse(value.Substring(colon + 1), out variant);
            }

            look = ObjectDB.instance.GetItemPrefab(name);
            // The saved look is checked again on every use, so a look that moved to another kind
            // or was blocked is ignored without removing the saved value.
            if (look == null || look == real || HandBlocked(look) || HandKey(look) != slot)
            {
                // Gone, of another kind now, or blocked: the weapon keeps its own look.
                if (look != null && Told.Add("hand:" + name))
                {
                    Plugin.Log.LogInfo("Weapon transmog: " + name + " cannot lend its look to "
                        + real.name + ", so it keeps its own.");
                }
                // Clears out-values that TryParse may have filled, so a refused look leaves
                // nothing behind.
                look = null; variant = 0;
                return false;
            }

            hash = name.GetStableHashCode();
            return true;
        }

        private static void HandSwap(int lookKey, int variantKey, ref int itemHash, ref int variant)
        {
            Player player = _dressing;
            if (player == null || ObjectDB.instance == null) return;

            int hash = 0, lookVariant = 0;
            // In allies-only mode a refused or empty look still publishes 0, so an old look stops
            // showing on others.
            bool swing = HandsOn && itemHash != 0
                && TryHandLook(player, ObjectDB.instance.GetItemPrefab(itemHash), out hash, out lookVariant, out _);

            // As with armour, in allies-only mode your own call is not rewritten here; HandSeen
            // applies it.
            if (OnlyForAllies)
            {
                PublishHand(player, lookKey, variantKey, swing ? hash : 0, swing ? lookVariant : 0);
                return;
            }

            if (swing)
            {
                itemHash = hash;
                variant = lookVariant;
            }
        }

        private static void PublishHand(Player player, int lookKey, int variantKey, int look, int lookVariant)
        {
            ZNetView view = player.GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() && view.IsOwner() ? view.GetZDO() : null;
            if (zdo == null) return; // too early to say: wait for your model to be made

            if (zdo.GetInt(lookKey, 0) != look) zdo.Set(lookKey, look, false);
            // A variant key of 0 means that hand has no variant to share; the right hand and right
            // back slots pass 0.
            if (variantKey != 0 && zdo.GetInt(variantKey, 0) != lookVariant) zdo.Set(variantKey, lookVariant, false);
        }

        private static void HandSeen(VisEquipment vis, int lookKey, int variantKey, ref int hash, ref int variant)
        {
            if (vis == null || hash == 0 || !vis.m_isPlayer || !OnlyForAllies || !HandsOn || VisView == null) return;
            ZNetView view = VisView(vis);
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null) return;

            int look = zdo.GetInt(lookKey, 0);
            // Either your own model or an ally's; for strangers the real weapon stays.
            if (look == 0 || !view.IsOwner() && !Allied(vis)) return;

            hash = look;
            if (variantKey != 0) variant = zdo.GetInt(variantKey, 0);
        }

        // Held and back items: swapped as the model is set up, and read back for allies.

        [HarmonyPrefix, HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.SetRightItem))]
        private static void RightLook(ref int itemHash) { int v = 0; HandSwap(RightLookHash, 0, ref itemHash, ref v); }

        [HarmonyPrefix, HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.SetLeftItem))]
        private static void LeftLook(ref int itemHash, ref int variant)
        {
            HandSwap(LeftLookHash, LeftVariantHash, ref itemHash, ref variant);
        }

        [HarmonyPrefix, HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.SetRightBackItem))]
        private static void RightBackLook(ref int itemHash)
        {
            int v = 0;
            HandSwap(RightBackLookHash, 0, ref itemHash, ref v);
        }

        [HarmonyPrefix, HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.SetLeftBackItem))]
        private static void LeftBackLook(ref int itemHash, ref int variant)
        {
            HandSwap(LeftBackLookHash, LeftBackVariantHash, ref itemHash, ref variant);
        }

        [HarmonyPrefix, HarmonyPatch(typeof(VisEquipment), "SetRightHandEquipped")]
        private static void RightSeen(VisEquipment __instance, ref int hash)
        { int v = 0; HandSeen(__instance, RightLookHash, 0, ref hash, ref v); }

        [HarmonyPrefix, HarmonyPatch(typeof(VisEquipment), "SetLeftHandEquipped")]
        private static void LeftSeen(VisEquipment __instance, ref int hash, ref int variant)
        { HandSeen(__instance, LeftLookHash, LeftVariantHash, ref hash, ref variant); }

        [HarmonyPrefix, HarmonyPatch(typeof(VisEquipment), "SetBackEquipped")]
        private static void BackSeen(VisEquipment __instance, ref int leftItem, ref int rightItem, ref int leftVariant)
        {
            // The back call carries both sides at once, so each side is checked against its own
            // key.
            HandSeen(__instance, LeftBackLookHash, LeftBackVariantHash, ref leftItem, ref leftVariant);
            int v = 0;
            HandSeen(__instance, RightBackLookHash, 0, ref rightItem, ref v);
        }

        // --- Keys on the player's ZDO for weapon looks, and the hand fields
        private static readonly int RightLookHash = "MP_TransmogLook_Right".GetStableHashCode();
        private static readonly int LeftLookHash = "MP_TransmogLook_Left".GetStableHashCode();
        private static readonly int LeftVariantHash = "MP_TransmogLook_LeftVariant".GetStableHashCode();
        private static readonly int RightBackLookHash = "MP_TransmogLook_RightBack".GetStableHashCode();
        private static readonly int LeftBackLookHash = "MP_TransmogLook_LeftBack".GetStableHashCode();
        private static readonly int LeftBackVariantHash = "MP_TransmogLook_LeftBackVariant".GetStableHashCode();
        /// <summary>
        /// Reflection field refs; null when a field is missing, which Held turns into a null item.
        /// </summary>
        internal static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightHand =
            SafeAccess.FieldRef<Humanoid, ItemDrop.ItemData>("m_rightItem");
        internal static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftHand =
            SafeAccess.FieldRef<Humanoid, ItemDrop.ItemData>("m_leftItem");

        /// <summary>Weapons refused a borrowed look - the same one line each, never a stream of skips.</summary>
        private static readonly HashSet<string> ToldBlocked = new HashSet<string>(StringComparer.Ordinal);


        /// <summary>
        /// The transmog key with a right-click on a weapon or shield: sets it as the look for
        /// its kind, or clears that look when the clicked item is equipped.
        /// </summary>
        private static bool PickHand(Player player, ItemDrop.ItemData item)
        {
            GameObject real = item.m_dropPrefab;
            // Blocked weapons refuse both setting and clearing, and a look saved for the kind
            // before is left as it is.
            if (real == null || HandBlocked(real))
            {
                if (real != null && ToldBlocked.Add(real.name))
                {
                    Plugin.Log.LogInfo("Weapon transmog: " + real.name + " keeps its own look and lends it to nothing.");
                }
                player.Message(MessageHud.MessageType.Center, Loc.T("transmog_hand_blocked"));
                return false;
            }

            // Not null here, because HandBlocked already refused anything that is not a hand item.
            string slotKey = HandKey(real);
            player.m_customData ??= new Dictionary<string, string>();

            // As with armour: clicking the equipped weapon clears the look for its kind; any other
            // weapon of that kind sets it.
            if (player.IsItemEquiped(item))
            {
                player.Message(MessageHud.MessageType.Center, Loc.T(player.m_customData.Remove(slotKey)
                    ? "transmog_hand_cleared" : "transmog_hand_none"));
            }
            else
            {
                // Same "name:variant" form that TryHandLook reads.
                player.m_customData[slotKey] = real.name + ":" + item.m_variant.ToString();
                player.Message(MessageHud.MessageType.Center, Loc.T("transmog_hand_set", Name(item.m_shared.m_name)));
            }

            Refresh(player);
            return false;
        }

        /// <summary>What a held weapon is dressed as, for your own tooltip.</summary>
        internal static string HandLookName(Player player, GameObject real)
        {
            if (!HandsOn || !TryHandLook(player, real, out _, out _, out GameObject look))
            {
                return null;
            }
            // TryHandLook only succeeds with a look whose shared data exists, so SharedOf is not
            // null here.
            return Name(SharedOf(look).m_name);
        }

        /// <summary>The item in the player's right or left hand.</summary>
        internal static ItemDrop.ItemData Held(Player player, bool right)
        {
            if (player == null) return null;
            return (right ? RightHand : LeftHand)?.Invoke(player);
        }

        /// <summary>
        /// Every look a weapon may be given: weapons of the same kind that are in the game
        /// and that this character has encountered, and that are not blocked (see HandBlocked).
        /// </summary>
        internal static List<string> HandLooks(Player player, GameObject real)
        {
            var names = new List<string>();
            string kind = HandKey(real);
            if (player == null || ObjectDB.instance == null || kind == null || HandBlocked(real)) return names;

            foreach (GameObject prefab in ObjectDB.instance.m_items)
            {
                ItemDrop.ItemData.SharedData shared = SharedOf(prefab);
                // Items with no icons are skipped, so entries that cannot be shown in the list
                // never appear.
                if (shared == null || prefab == real || shared.m_icons == null || shared.m_icons.Length == 0)
                {
                    continue;
                }
                // A weapon counts as encountered once its name is among the character's known
                // materials.
                if (kind != HandKey(prefab) || HandBlocked(prefab) || player.IsMaterialKnown(shared.m_name) == false)
                {
                    continue; // another kind / blocked / a weapon the character has never encountered
                }

                names.Add(prefab.name);
            }

            return names;
        }

        /// <summary> The value present in the dictionary stored on the player.</summary>
        internal static string HandValue(Player player, GameObject real)
        {
            string slot = HandKey(real);
            // An empty string stands for both "no look saved" and "no valid kind".
            return player?.m_customData != null && slot != null && player.m_customData.TryGetValue(slot, out string value) ? value ?? "" : "";
        }

        /// <summary>Sets or clears the look saved for a weapon's kind.</summary>
        internal static void PutHand(Player player, GameObject real, string value)
        {
            string slot = HandKey(real);
            if (player == null || slot == null) return;

            player.m_customData ??= new Dictionary<string, string>();
            // Null or empty clears the slot, so the empty string HandValue gives back round-trips
            // as "no look".
            if (string.IsNullOrEmpty(value))
            {
                player.m_customData.Remove(slot);
            }
            else
            {
                // The value is stored as given, not checked; TryHandLook checks it again when it
                // is drawn.
                player.m_customData[slot] = value;
            }
        }

        internal const string HandKeyPrefix = "MP_TransmogHand_";
    }

    internal sealed class WardrobeSpot : MonoBehaviour, Interactable, Hoverable
    {
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only the local player's own press opens it; a held press and other humanoids are
            // ignored.
            if (hold || user == null || (object)user != (object)Player.m_localPlayer)
            {
                return false;
            }
            if (!TransmogWardrobe.On)
            {
                user.Message(MessageHud.MessageType.Center, Loc.T("i56_wardrobe_off"));
                return false;
            }
            TransmogWardrobe.Open(this);
            return true;
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
        public string GetHoverText() =>
            Localization.instance.Localize(Loc.T("i56_wardrobe") + "\n[<color=yellow><b>$KEY_Use</b></color>] " + Loc.T("i56_wardrobe_open"));
        public string GetHoverName() => Loc.T("i56_wardrobe");
        public float GetHoverOffset() => 0f;
    }
}
