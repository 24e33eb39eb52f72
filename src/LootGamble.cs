using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// A sealed bundle Haldor and Hildir sell. Break it open and it holds one piece of gear from the
    /// lands the player has reached, given a tier by the loot system, with a small chance of being
    /// lifted beyond that tier's roll.
    /// </summary>
    [HarmonyPatch]
    internal static class LootGamble
    {
        internal const string PrefabName = "MP_SealedBundle";

        // Whether the traders sell the bundle at all.
        internal static Synced<bool> Enabled;
        /// <summary>
        /// The bundle depends on the loot system: with LootRarity off it is neither sold nor
        /// opened, whatever Enabled says.
        /// </summary>
        internal static bool On => LootRarity.On && Enabled != null && Enabled.Value;

        private static ItemDrop _bundle;
        private static bool _hooked, _registered;

        // Items already in the game that the bundle is cloned from, tried in order.
        private static readonly string[] Bases = new[] { "chest_hildir1", "chest_hildir2", "LeatherScraps" };

        // The lands the bundle can draw gear from, indexed by how many bosses the world has beaten.
        private static readonly string[] Lands = { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "Ashlands" };
        /// <summary>
        /// Order matters: a key at index i means i + 1 bosses beaten, and Deepest returns the
        /// highest such index, so a skipped boss does not lower the depth.
        /// </summary>
        private static readonly string[] BossKeys = { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon",
                                                      "defeated_goblinking", "defeated_queen", "defeated_fader" };

        // The bundle's price, indexed the same way as the lands: it rises with each boss beaten.
        private static readonly int[] Prices = { 80, 150, 250, 400, 600, 850, 1150, 1500 };
        private static readonly string[] Sellers = { "Haldor", "Hildir" };

        // Tinted toward the game's own purple and left mostly its shape, so it still reads as a bag.
        private static readonly Color Seal = new(0.62f, 0.38f, 1.0f);
        /// <summary>
        /// Share of the seal colour mixed into each pixel; 0.65 keeps about a third of the original
        /// colour so the shape stays readable.
        /// </summary>
        private const float IconShare = 0.65f;

        // Each trader keeps his own offer for the bundle, and its price is refreshed whenever he shows it.
        private static readonly Dictionary<string, Trader.TradeItem> Offers = new(StringComparer.Ordinal);

        // Percent chance that a roll below tier 4 is lifted to tier 4.
        private const int LegendNudge = 4;

        /// <summary>
        /// Reused scratch list for PickFrom, cleared before and after each pick so no ids carry
        /// over between calls.
        /// </summary>
        private static readonly List<string> Fitting = new(24);

        [HarmonyPrefix, HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
        private static void Hook()
        {
            // CopyOtherDB can run more than once; the flag keeps Register from being subscribed
            // twice.
            if (_hooked) return;
            _hooked = true;
            PrefabManager.OnVanillaPrefabsAvailable += Register;
        }

        private static void Register()
        {
            // The prefab event can fire again on reload; cloning a second time would try to add a
            // duplicate item under the same name.
            if (_registered) return;
            _registered = true;

            GameObject appearance = null;
            string shapedFrom = null;
            foreach (string source in Bases)
            {
                appearance = PrefabManager.Instance.GetPrefab(source);
                // A base only counts if it carries an ItemDrop, since the clone's item data is
                // edited below.
                if (appearance != null && appearance.GetComponent<ItemDrop>() != null) { shapedFrom = source; break; }
                appearance = null;
            }
            if (appearance == null)
            {
                Plugin.Log.LogWarning("Haldor gambles: the game has nothing to shape the sealed bundle from, so the traders will not sell it.");
                return;
            }

            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, appearance);
            if (prefab == null)
            {
                Plugin.Log.LogWarning("Haldor gambles: the sealed bundle could not be made, so the traders will not sell it.");
                return;
            }

            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
            s.m_name = Loc.Token("lgamble_name");
            s.m_description = Loc.Token("lgamble_desc");

            // Opened by using it from the inventory; see BreakTheSeal.
            s.m_itemType = ItemDrop.ItemData.ItemType.Material;
            // Stacks of up to 20; opening removes one at a time.
            s.m_maxStackSize = 20;
            s.m_weight = 1f;
            // Zero value so the bundle cannot be sold back to a trader for coins.
            s.m_value = 0;
            s.m_teleportable = true;
            s.m_questItem = false;

            if (s.m_icons != null && s.m_icons.Length > 0)
            {
                Sprite[] tinted = new Sprite[s.m_icons.Length];
                for (int i = 0; i < tinted.Length; i++) tinted[i] = Tint(s.m_icons[i]);
                s.m_icons = tinted;
            }

            // The clone drops as itself, not as the item it was shaped from.
            drop.m_itemData.m_dropPrefab = prefab;

            if (!ItemManager.Instance.AddItem(new CustomItem(prefab, false)))
            {
                Plugin.Log.LogWarning("Haldor gambles: the sealed bundle could not be added to the game's item list, so the traders will not sell it.");
                return;
            }
            _bundle = drop;
            Plugin.Detail("Haldor gambles: the sealed bundle is ready, shaped on the game's " + shapedFrom + ".");
        }

        // Tints a copy of the icon toward the seal colour through a render texture, leaving the shared
        // sprite untouched. A failure here keeps the original icon.
        private static Sprite Tint(Sprite source)
        {
            if (source == null || source.texture == null) return source;
            RenderTexture previous = RenderTexture.active;
            RenderTexture rt = null;
            try
            {
                Texture2D from = source.texture;
                Rect r = source.textureRect;
                int w = Mathf.RoundToInt(r.width), h = Mathf.RoundToInt(r.height);
                // Icons outside 1 to 1024 pixels on a side are left as they are rather than
                // allocating a large texture.
                if (w <= 0 || h <= 0 || w > 1024 || h > 1024) return source;

                rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                // The scale and offset cut the sprite's own rect out of a possibly shared atlas
                // texture.
                Graphics.Blit(from, rt,
                              new Vector2(r.width / from.width, r.height / from.height),
                              new Vector2(r.x / from.width,     r.y / from.height));
                RenderTexture.active = rt;

                Texture2D icon = new(w, h, TextureFormat.RGBA32, false);
                icon.ReadPixels(new Rect(0f, 0f, w, h), 0, 0);

                Color[] ours = icon.GetPixels();
                for (int i = 0; i < ours.Length; i++)
                {
                    Color p = ours[i];
                    // Weighted brightness, boosted by 1.25 and capped at 1, so the tint keeps the
                    // icon's light and dark.
                    float lit = Mathf.Clamp01((p.r * 0.30f + p.g * 0.59f + p.b * 0.11f) * 1.25f);
                    ours[i] = new Color(Mathf.Lerp(p.r, lit * Seal.r, IconShare),
                                        Mathf.Lerp(p.g, lit * Seal.g, IconShare),
                                        Mathf.Lerp(p.b, lit * Seal.b, IconShare),
                                        p.a);
                }
                icon.SetPixels(ours);
                // Making the texture unreadable after upload frees its CPU copy; it is never read
                // again.
                icon.Apply(false, true);
                icon.name = source.name + "_Sealed";
                Sprite painted = Sprite.Create(icon, new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f), source.pixelsPerUnit);
                painted.name = icon.name;
                return painted;
            }
            catch (Exception e)
            {
                Plugin.Detail("Haldor gambles: the bundle icon could not be tinted, so the game's own is used (" + e.Message + ").");
                return source;
            }
            finally
            {
                // Restoring the active target and releasing the temporary texture happen on every
                // path, including the early return.
                RenderTexture.active = previous;
                if (rt != null) RenderTexture.ReleaseTemporary(rt);
            }
        }

        /// <summary>
        /// Matched on the drop prefab name, so any item whose drop prefab is the clone counts as a
        /// bundle.
        /// </summary>
        internal static bool IsBundle(ItemDrop.ItemData item) =>
            item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == PrefabName;

        // The boss keys mark how far the world has gone - the bundle is only as good as the deepest of them.
        internal static int Deepest()
        {
            if (ZoneSystem.instance == null) return 0;
            int deepest = 0;
            for (int i = 0; i < BossKeys.Length; i++)
                if (ZoneSystem.instance.GetGlobalKey(BossKeys[i])) deepest = i + 1;
            return deepest;
        }

        internal static int Price() => Prices[Mathf.Clamp(Deepest(), 0, Prices.Length - 1)];

        // Which merchant a given trader object is - matched on its prefab name - or null when it is
        // not one of the sellers.
        private static string Seller(Trader trader)
        {
            if (trader == null) return null;
            string name = Utils.GetPrefabName(trader.gameObject);
            foreach (string merchant in Sellers)
                if (name == merchant) return merchant;
            return null;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Trader), nameof(Trader.GetAvailableItems))]
        private static void SellTheBundle(Trader __instance, List<Trader.TradeItem> __result)
        {
            if (!On || __result == null || _bundle == null) return;
            string who = Seller(__instance);
            if (who == null) return;

            // The offer is rebuilt if missing or if it points at an older bundle prefab, such as
            // after a reload.
            if (!Offers.TryGetValue(who, out Trader.TradeItem offer) || offer.m_prefab != _bundle)
            {
                offer = new Trader.TradeItem
                {
                    m_prefab = _bundle,
                    m_stack = 1,
                    m_name = PrefabName,
                    m_tooltip = "",
                    m_buyPlayerEffects = new EffectList(),
                };
                Offers[who] = offer;
            }

            // The price is set on each showing, so a boss beaten mid-session takes effect at the
            // next visit.
            offer.m_price = Price();
            __result.Add(offer);
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
        private static bool BreakTheSeal(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item)
        {
            // Only the local player opens bundles here; every other use goes to the game's own
            // handling.
            if (!IsBundle(item) || __instance == null || __instance != Player.m_localPlayer) return true;
            Player player = (Player)__instance;

            if (!On)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("lgamble_off"));
                // Returning false skips the game's UseItem so the bundle is not consumed as a
                // material.
                return false;
            }

            Inventory from = inventory ?? player.GetInventory();
            if (from == null || !from.ContainsItem(item)) return false;
            Inventory into = player.GetInventory();
            // A full inventory is still fine when the last bundle in it is opened, since removing
            // it frees its slot.
            if (into == null || (!into.HaveEmptySlot() && !(from == into && item.m_stack == 1)))
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("lgamble_full"));
                return false;
            }

            // Gear is chosen before the bundle is taken, so a world with nothing to give keeps the
            // bundle.
            string gear = PickGear();
            if (gear == null)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("lgamble_none"));
                return false;
            }

            from.RemoveOneItem(item);
            ItemDrop.ItemData pulled = into.AddItem(gear, 1, 1, 0, 0L, "", devDefence: false, craftUpgrade: false);
            if (pulled == null)
            {
                // The gear did not fit after all: give the bundle back.
                from.AddItem(PrefabName, 1, 1, 0, 0L, "", devDefence: false, craftUpgrade: false);
                player.Message(MessageHud.MessageType.Center, Loc.T("lgamble_full"));
                return false;
            }

            int tier = Roll();
            LootRarity.Give(pulled, tier);
            // Called after the tier is given so the item's marks are not kept from before the
            // roll.
            LootMarks.Forget(player);

            // The tier is read back from the item instead of using the roll, which may differ once
            // given.
            int rolled = LootRarity.TierOf(pulled);
            string what = rolled > 0 ? LootRarity.Paint(rolled, LootRarity.Named(pulled, rolled)) : (Localization.instance != null ? Localization.instance.Localize(pulled.m_shared.m_name) : pulled.m_shared.m_name);
            player.Message(MessageHud.MessageType.Center, Loc.T("lgamble_open", what));
            Plugin.Detail($"Haldor gambles: a sealed bundle held {gear} at tier {rolled}.");
            return false;
        }

        // The loot system's usual tier roll, with a small chance of being lifted to tier 4.
        internal static int Roll()
        {
            int tier = LootRarity.RollTier();
            // With LegendNudge at 4, one roll in twenty-five below tier 4 becomes tier 4; tier 4
            // or above is untouched.
            if (tier < 4 && UnityEngine.Random.Range(0, 100) < LegendNudge) tier = 4;
            return tier;
        }

        // Half the time the deepest land, otherwise any land up to it; when that land has nothing the
        // player can carry, the lands below it are tried in turn.
        private static string PickGear()
        {
            if (ObjectDB.instance == null) return null;
            int depth = Mathf.Clamp(Deepest(), 0, Lands.Length - 1);
            // With depth 3: half the time land 3, otherwise 0 to 3 evenly, so land 3 comes up five
            // times in eight.
            int first = UnityEngine.Random.Range(0, 2) == 0 ? depth : UnityEngine.Random.Range(0, depth + 1);
            for (int d = 0; d <= depth; d++)
            {
                // Steps down from the first land; once below 0 the clamp keeps retrying Meadows
                // for the remaining tries.
                string pick = PickFrom(Lands[Mathf.Clamp(first - d, 0, Lands.Length - 1)]);
                if (pick != null) return pick;
            }
            return null;
        }

        private static string PickFrom(string land)
        {
            string[] pool = LootRarity.GearFor(land);
            if (pool == null) return null;

            // Only gear the loot system lets the player carry is a candidate.
            Fitting.Clear();
            foreach (string id in pool)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(id);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                // Ids with no prefab or no ItemDrop are skipped instead of failing the pick.
                if (drop != null && LootRarity.CanCarry(drop.m_itemData)) Fitting.Add(id);
            }
            if (Fitting.Count == 0) return null;
            string picked = Fitting[UnityEngine.Random.Range(0, Fitting.Count)];
            Fitting.Clear();
            return picked;
        }
    }
}
