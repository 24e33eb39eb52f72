using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // The lore runestone and its three plates, the reward for reading all three, and the extra goods the merchant
    // offers as plates are read.
    [HarmonyPatch]
    internal static class UnderwaterLore
    {
        internal const string StoneShort = "RuneStone";

        // The spots of the plates already read, kept on the player.
        internal const string ReadKey = "MP_UW_Plates";

        // Set once the reward for all plates has been given.
        internal const string ToldKey = "MP_UW_PlatesTold";

        internal const int Plates = 3;

        internal const string HuginPrefix = "mp_uw_plate_";

        internal const int RewardPearls = 2;

        // The text keys per plate.
        internal static readonly string[] Titles = new string[]
        {
            "uw_plate_title_0", "uw_plate_title_1", "uw_plate_title_2",
        };

        internal static readonly string[] Bodies = new string[]
        {
            "uw_plate_body_0", "uw_plate_body_1", "uw_plate_body_2",
        };

        internal static readonly string[] HuginLabels = new string[]
        {
            "uw_plate_hugin_0_label", "uw_plate_hugin_1_label", "uw_plate_hugin_2_label",
        };

        internal static readonly string[] HuginBodies = new string[]
        {
            "uw_plate_hugin_0_body", "uw_plate_hugin_1_body", "uw_plate_hugin_2_body",
        };

        // The mead bases the merchant adds to his stock as plates are read, and their prices.
        internal static readonly string[] GrowStock = new string[]
        {
            "MP_UW_MeadBaseTide", "MP_UW_MeadBaseDeep", "MP_UW_MeadBaseSjofolk",
        };

        internal static readonly int[] GrowPrice = new int[] { 150, 200, 250 };

        // The last reward given, as prefab name and stack.
        internal static string LastReward = "";

        // The plate just read.
        internal static int LastPlate = -1;

        // Whether Hugin spoke for the plate just read.
        internal static bool LastHugin;

        // The plates already read by this player, in order.
        internal static List<Vector2Int> Read(Player player)
        {
            List<Vector2Int> plates = new List<Vector2Int>(Plates);
            string raw;
            if (player == null || player.m_customData == null || !player.m_customData.TryGetValue(ReadKey, out raw) || string.IsNullOrEmpty(raw))
            {
                return plates;
            }
            // Entries that do not parse are skipped, so a damaged entry costs only its own plate.
            string[] parts = raw.Split(';');
            for (int i = 0; i < parts.Length; i++)
            {
                string[] xy = parts[i].Split(',');
                int x;
                int y;
                if (xy.Length == 2 && int.TryParse(xy[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out x) && int.TryParse(xy[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out y))
                {
                    plates.Add(new Vector2Int(x, y));
                }
            }
            return plates;
        }

        private static void Save(Player player, List<Vector2Int> read)
        {
            List<string> parts = new List<string>(read.Count);
            for (int i = 0; i < read.Count; i++)
            {
                parts.Add(read[i].x.ToString(CultureInfo.InvariantCulture) + "," + read[i].y.ToString(CultureInfo.InvariantCulture));
            }
            player.m_customData[ReadKey] = string.Join(";", parts.ToArray());
        }

        internal static int ReadCount(Player player)
        {
            // Capped at three, so extra stored spots never count beyond the plate total.
            return Mathf.Min(Plates, Read(player).Count);
        }

        internal static bool Told(Player player)
        {
            string raw;
            return player != null && player.m_customData != null && player.m_customData.TryGetValue(ToldKey, out raw) && raw == "1";
        }

        // Where a stone stands, rounded to whole metres on the map.
        internal static Vector2Int SpotOf(Vector3 at)
        {
            // Two stones less than half a metre apart on the map share a spot, and so share a
            // plate.
            return new Vector2Int(Mathf.RoundToInt(at.x), Mathf.RoundToInt(at.z));
        }

        // Which plate a spot is. A spot already read keeps its plate; a new spot takes the next plate while fewer
        // than three are read, and once all three are read a new spot gets a plate picked from its position.
        internal static int PlateAt(List<Vector2Int> read, Vector2Int spot, out bool fresh)
        {
            fresh = false;
            int kept = read.IndexOf(spot);
            if (kept >= 0)
            {
                // The clamp keeps a spot stored past the third entry on a valid plate index.
                return Mathf.Min(kept, Plates - 1);
            }
            if (read.Count < Plates)
            {
                fresh = true;
                return read.Count;
            }
            // Deterministic from the spot, so the same extra stone always shows the same plate. It
            // is not saved and is never fresh.
            return (int) (VillageLore.Mix(VillageLore.Seed(spot.x, spot.y), 119u) % (uint) Plates);
        }

        // How many of the extra goods the merchant offers this player, at most three, the third once the three
        // plates are read and rewarded.
        internal static int Grown(int read, bool told)
        {
            // 0 read gives 0, 1 gives 1, 2 gives 2. 3 read gives 2 until the reward is told, then
            // 3.
            int shown = Mathf.Clamp(read, 0, Plates - 1);
            return read >= Plates && told ? Plates : shown;
        }

        // The hover card of a runestone.
        internal static string Hover()
        {
            return Loc.Token("uw_piece_runestone") + "\n[<color=yellow><b>$KEY_Use</b></color>] " + Loc.Token("uw_plate_read");
        }

        // Reads the stone at a spot, and writes down the plate the player found at it.
        internal static bool ReadStone(Player player, Vector3 at)
        {
            // Only the local player writes its own custom data; reading another player's stone
            // does nothing.
            if (player == null || player != Player.m_localPlayer || player.m_customData == null)
            {
                return false;
            }
            List<Vector2Int> read = Read(player);
            bool fresh;
            int plate = PlateAt(read, SpotOf(at), out fresh);
            if (fresh)
            {
                // Fresh only while fewer than three are read, so after the add count is 1 to 3 and
                // count - 1 below stays a valid index.
                read.Add(SpotOf(at));
                Save(player, read);
            }
            int count = Mathf.Min(Plates, read.Count);
            LastPlate = plate;
            LastHugin = false;
            // Count is shown as "n of 3" from the list after the add, so the first read already
            // shows 1.
            string body = Loc.T(Bodies[plate], new object[0]) + "\n\n" + Loc.T("uw_plate_count", new object[] { count, Plates });
            if (TextViewer.instance != null)
            {
                TextViewer.instance.ShowText(TextViewer.Style.Rune, Loc.T(Titles[plate], new object[0]), body, true);
            }
            // Hugin speaks only the first time a plate is found.
            if (fresh)
            {
                try
                {
                    // The key is per plate number in reading order, not per stone, so each of the
                    // three Hugin lines can fire once.
                    LastHugin = BossHugin.Show(player, HuginPrefix + (count - 1).ToString(CultureInfo.InvariantCulture), Loc.T(HuginBodies[count - 1], new object[0]), Loc.T(HuginLabels[count - 1], new object[0]), Loc.T("uw_plate_hugin_topic", new object[0]));
                }
                catch (Exception ex)
                {
                    // A failure here leaves LastHugin false; the spot is already saved.
                    Plugin.Log.LogWarning("Hugin could not speak about the sunken plate, so he stays quiet. The plate still counts. " + ex.Message);
                }
            }
            return true;
        }

        // The reward is owed once all plates are read and it has not been given yet, so a player whose reward failed,
        // for a full bag, is asked again.
        internal static bool Due(Player player)
        {
            return player != null && ReadCount(player) >= Plates && !Told(player);
        }

        // Gives the reward, a treasure chart when charts are on and pearls otherwise, and remembers it was given.
        internal static bool Reward(Player player)
        {
            if (!Due(player) || player != Player.m_localPlayer)
            {
                return false;
            }
            Inventory bag = player.GetInventory();
            if (bag == null)
            {
                return false;
            }
            // Charts off, or no chart prefab, falls back to two pearls.
            GameObject chart = UnderwaterSonar.ChartsOn ? UnderwaterGear.ItemPrefab("MP_SeaTreasureChart") : null;
            GameObject pearl = UnderwaterGear.ItemPrefab("MP_UW_Pearl");
            GameObject item = chart != null ? chart : pearl;
            int stack = chart != null ? 1 : RewardPearls;
            // Nothing is given and ToldKey is not set, so Due stays true and the merchant offers
            // again on the next talk.
            if (item == null || item.GetComponent<ItemDrop>() == null || !bag.CanAddItem(item, stack))
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("uw_plates_bag_full", new object[0]), 0, null, false);
                return false;
            }
            bag.AddItem(item, stack);
            // Set only after the item is added.
            player.m_customData[ToldKey] = "1";
            LastReward = item.name + "x" + stack;
            player.Message(MessageHud.MessageType.Center, Loc.T("uw_plates_thanks", new object[0]), 0, null, false);
            return true;
        }

        // The underwater merchant tells of the owed reward on his hover card and gives it when spoken to.
        private static bool IsMerchant(Trader trader)
        {
            return trader != null && trader.GetComponent<UnderwaterMerchantLook>() != null;
        }

        [HarmonyPatch(typeof(Trader), "GetHoverText")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.LowerThanNormal)]
        private static void PlatesHover(Trader __instance, ref string __result)
        {
            // This appends to whatever earlier postfixes left, including TradeHover's rewritten
            // card.
            if (!IsMerchant(__instance) || !Due(Player.m_localPlayer) || Localization.instance == null)
            {
                return;
            }
            __result = __result + "\n" + Localization.instance.Localize(Loc.Token("uw_merchant_plates_hover"));
        }

        [HarmonyPatch(typeof(Trader), "Interact")]
        [HarmonyPostfix]
        private static void PlatesTold(Trader __instance, Humanoid character, bool hold)
        {
            // A held use is ignored, so holding the key cannot trigger the reward repeatedly. The
            // reward runs after the normal trade interaction.
            if (hold || !IsMerchant(__instance) || !(character is Player player))
            {
                return;
            }
            // Reward checks Due and the local player itself, so talking when nothing is owed does
            // nothing.
            Reward(player);
        }

        // Adds the mead bases this player has earned to the merchant's stock, each once.
        internal static int AddGrown(List<Trader.TradeItem> stock, Player player)
        {
            if (stock == null || player == null || !UnderwaterPotions.Unlocked)
            {
                return 0;
            }
            int shown = Grown(ReadCount(player), Told(player));
            int added = 0;
            // The loop runs in list order, so plates unlock the tide, deep and Sjøfolk bases in
            // turn, at 150, 200 and 250.
            for (int i = 0; i < shown && i < GrowStock.Length; i++)
            {
                ItemDrop drop;
                if (!UnderwaterPotions.Made.TryGetValue(GrowStock[i], out drop) || drop == null ||
                    stock.Exists(delegate(Trader.TradeItem t) { return t != null && t.m_prefab == drop; }))
                {
                    continue;
                }
                stock.Add(new Trader.TradeItem
                {
                    m_prefab = drop, m_stack = 1, m_price = GrowPrice[i],
                    m_requiredGlobalKey = "", m_buyPlayerEffects = new EffectList(), m_name = "", m_tooltip = "", m_buyKey = "", m_incrementKey = ""
                });
                added++;
            }
            return added;
        }

        /// <summary>
        /// Adds to the list the game returns each time the stock is asked for, so the extra goods
        /// follow this player's reads.
        /// </summary>
        [HarmonyPatch(typeof(Trader), "GetAvailableItems")]
        [HarmonyPostfix]
        private static void StockGrows(Trader __instance, List<Trader.TradeItem> __result)
        {
            if (!IsMerchant(__instance))
            {
                return;
            }
            AddGrown(__result, Player.m_localPlayer);
        }
    }

    // One of the three plates: a piece with a hover card and a use key.
    internal sealed class UnderwaterLorePlate : MonoBehaviour, Hoverable, Interactable
    {
        public string GetHoverName()
        {
            return Loc.Token("uw_piece_runestone");
        }

        public string GetHoverText()
        {
            return Localization.instance == null ? "" : Localization.instance.Localize(UnderwaterLore.Hover());
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            return !hold && user is Player player && UnderwaterLore.ReadStone(player, transform.position);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }
    }

    // The Sjø-folk Merchant: a trader with the diver's body whose goods are diving goods (see UnderwaterGearMath.Stock).
    [HarmonyPatch]
    internal static class UnderwaterMerchant
    {
        internal const string PrefabName = "MP_UW_Merchant";

        // Haldor's body, audio and interaction are borrowed; every line of his dialogue is replaced below.
        internal const string BaseTrader = "Haldor";

        internal const string BodyName = "MPUW_Body";

        internal const string BoundPrefix = "MPUW_Bound_";

        internal const float Scale = 1.5f;

        internal const int MinBones = 20;

        // The sea chart is offered only when charts are on, the treasure chart only when the guardians are on too.
        private static void FillStock(List<Trader.TradeItem> stock)
        {
            if (stock == null)
            {
                return;
            }
            // Makes sure the gear items exist before their prefabs are looked up.
            UnderwaterGear.Register();
            int added = 0;
            foreach (UnderwaterGearMath.Offer offer in UnderwaterGearMath.Stock)
            {
                if (offer.Prefab == "MP_SeaChart" && !UnderwaterSonar.ChartsOn)
                {
                    continue;
                }
                if (offer.Prefab == "MP_SeaTreasureChart" && (!UnderwaterSonar.ChartsOn || !UnderwaterGuardians.On))
                {
                    continue;
                }
                GameObject item = UnderwaterGear.ItemPrefab(offer.Prefab);
                ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                // Missing prefabs and duplicates are skipped silently, so the logged count can be
                // below the list's length.
                if (drop == null || stock.Exists(delegate(Trader.TradeItem t) { return t != null && t.m_prefab == drop; }))
                {
                    continue;
                }
                stock.Add(new Trader.TradeItem
                {
                    m_prefab = drop,
                    m_stack = offer.Stack,
                    m_price = offer.Price,
                    m_requiredGlobalKey = offer.Key ?? "",
                    m_buyPlayerEffects = new EffectList(),
                    m_name = "", m_tooltip = "", m_buyKey = "", m_incrementKey = ""
                });
                added++;
            }
            Plugin.Log.LogInfo("The Sjo-folk Merchant stocks " + added + " sea goods from the underwater gear list.");
        }

        internal static void Register()
        {
            // A second call finds the prefab already made and does nothing.
            if (Jotunn.Managers.PrefabManager.Instance.GetPrefab(PrefabName) != null)
            {
                return;
            }
            GameObject source = Underwater.Model("Merchant");
            if (source == null)
            {
                Plugin.Log.LogInfo("The mp_underwater bundle has no merchant body, so the Sjø-folk Merchant is left out.");
                return;
            }
            if (Jotunn.Managers.PrefabManager.Instance.GetPrefab(BaseTrader) == null)
            {
                Plugin.Log.LogWarning("Could not find '" + BaseTrader + "' to shape the Sjø-folk Merchant from, so he is left out. This usually means the game renamed the prefab in an update.");
                return;
            }
            GameObject prefab = Jotunn.Managers.PrefabManager.Instance.CreateClonedPrefab(PrefabName, BaseTrader);
            if (prefab == null)
            {
                return;
            }
            Trader trader = prefab.GetComponent<Trader>();
            if (trader == null)
            {
                // A clone without a trader is thrown away, and the merchant is left out.
                UnityEngine.Object.Destroy(prefab);
                return;
            }
            trader.m_name = Loc.Token("uw_merchant_name");
            // Haldor's own stock, use items and conditional talk are cleared, so none of them
            // carry over to the clone.
            trader.m_items = new List<Trader.TradeItem>();
            trader.m_useItems = new List<Trader.TraderUseItem>();
            trader.m_randomTalkConditionals = new List<Trader.ConditionalDialog>();
            // His own lines from the mod's own texts.
            trader.m_randomTalk = Lines("uw_merchant_talk", 4);
            trader.m_randomGreets = Lines("uw_merchant_greet", 3);
            trader.m_randomGoodbye = Lines("uw_merchant_bye", 2);
            trader.m_randomStartTrade = Lines("uw_merchant_open", 2);
            trader.m_randomBuy = Lines("uw_merchant_bought", 2);
            trader.m_randomSell = Lines("uw_merchant_sold", 2);
            trader.m_randomGiveItemNo = Lines("uw_merchant_no", 1);
            // The same single "no" line serves both a refused item and an item already received.
            trader.m_randomUseItemAlreadyRecieved = Lines("uw_merchant_no", 1);
            trader.m_randomTalkFX = new EffectList();
            trader.m_randomGreetFX = new EffectList();
            trader.m_randomGoodbyeFX = new EffectList();
            trader.m_randomStartTradeFX = new EffectList();
            trader.m_randomBuyFX = new EffectList();
            trader.m_randomSellFX = new EffectList();
            // Haldor's own body is hidden, and his animators keep animating when off screen.
            foreach (Renderer base_ in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // Both flags are set; they are also applied to inactive children.
                base_.enabled = false;
                base_.forceRenderingOff = true;
            }
            foreach (LODGroup group in prefab.GetComponentsInChildren<LODGroup>(true))
            {
                // With the LOD groups gone, no LOD level can switch the hidden renderers back on.
                UnityEngine.Object.DestroyImmediate(group);
            }
            foreach (Animator animator in prefab.GetComponentsInChildren<Animator>(true))
            {
                // AlwaysAnimate keeps the borrowed animators running while every renderer is off,
                // since culling would otherwise stop them.
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            }
            // The new body is added after the hiding loops, so its renderers stay enabled.
            GameObject body = UnityEngine.Object.Instantiate(source, prefab.transform, false);
            body.name = BodyName;
            body.transform.localPosition = Vector3.zero;
            body.transform.localRotation = Quaternion.identity;
            body.transform.localScale = Vector3.one;
            // The body's own animators and colliders are removed; only Haldor's are kept.
            foreach (Animator animator in body.GetComponentsInChildren<Animator>(true))
            {
                UnityEngine.Object.DestroyImmediate(animator);
            }
            foreach (Collider collider in body.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(collider);
            }
            Underwater.Dress(body);
            body.SetActive(false);
            // His own green point light.
            GameObject bodyLight = new GameObject("MPUW_MerchantLight");
            bodyLight.transform.SetParent(prefab.transform, false);
            bodyLight.transform.localPosition = new Vector3(0.3f, 1.5f, -0.9f);
            Light lamp = bodyLight.AddComponent<Light>();
            lamp.type = LightType.Point;
            lamp.color = new Color(0.62f, 1f, 0.55f, 1f);
            lamp.range = 5f;
            lamp.intensity = 1.5f;
            lamp.shadows = LightShadows.None;
            // Scales the whole clone, including the added body and light, by 1.5.
            prefab.transform.localScale = Vector3.one * Scale;
            ZNetView view = prefab.GetComponent<ZNetView>();
            if (view != null)
            {
                // Persistent, so a placed merchant is saved with the world.
                view.m_persistent = true;
            }
            prefab.AddComponent<UnderwaterMerchantLook>();
            // Marks the merchant as an underwater mark, so the underwater light also counts
            // distance to him.
            prefab.AddComponent<UnderwaterMark>().Merchant = true;
            Underwater.AddMerchantPiece(prefab);
        }

        private static List<string> Lines(string key, int count)
        {
            List<string> usages = new List<string>();
            for (int i = 0; i < count; i++)
            {
                // Keys run "_0" to "_(count-1)", so each text key needs exactly that many numbered
                // lines.
                usages.Add(Loc.Token(key + "_" + i));
            }
            return usages;
        }

        // The merchant's goods, from the underwater gear list, or from a hand-written list when that gives nothing.
        internal static List<Trader.TradeItem> Stock()
        {
            List<Trader.TradeItem> stock = new List<Trader.TradeItem>();
            FillStock(stock);
            // The hand-written list is used only when the gear list gave nothing and the object
            // database exists.
            if (stock.Count > 0 || ObjectDB.instance == null)
            {
                return stock;
            }
            foreach (string[] offer in Defaults)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(offer[0]);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop != null)
                {
                    // Both numbers are parsed from the table as written, so a bad entry throws
                    // here.
                    stock.Add(VillageTrade.Item(drop, int.Parse(offer[1]), int.Parse(offer[2])));
                }
            }
            return stock;
        }

        // The custom merchant's hover card names him and offers trade. The patch is gated to merchants that carry the
        // look, so no other trader in the game changes.
        [HarmonyPatch(typeof(Trader), "GetHoverText")]
        [HarmonyPostfix]
        private static void TradeHover(Trader __instance, ref string __result)
        {
            if (__instance == null || __instance.GetComponent<UnderwaterMerchantLook>() == null || Localization.instance == null)
            {
                return;
            }
            // Replaces the whole card rather than appending, dropping Haldor's own text.
            // PlatesHover may still append the owed-reward line.
            __result = Localization.instance.Localize(__instance.m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] " + Loc.Token("uw_merchant_trade"));
        }

        private static readonly string[][] Defaults = new string[][]
        {
            new string[] { "FishingBaitOcean", "20", "30" },
            new string[] { "SerpentScale", "4", "80" },
            new string[] { "Chitin", "5", "60" },
            new string[] { "Tar", "10", "60" },
        };
    }
}
