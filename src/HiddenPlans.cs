using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Haldor sells building plans for hidden pieces. Buying a plan teaches its kind, so the
    // hammer offers those pieces from then on.
    [HarmonyPatch]
    internal static class HiddenPlans
    {
        internal sealed class Plan
        {
            public string Kind;
            public string Boss;
            public int Price;
            public string Look;
        }

        // What each plan costs and which boss has to be down before it is on sale.
        internal static readonly Plan[] Plans = new[]
        {
            new Plan { Kind = "fuling", Boss = "defeated_dragon", Price = 300, Look = "goblin_roof_45d" },
            new Plan { Kind = "marble", Boss = "defeated_goblinking", Price = 400, Look = "blackmarble_column_3" },
            new Plan { Kind = "dvergr", Boss = "defeated_goblinking", Price = 500, Look = "dvergrprops_lantern" },
            new Plan { Kind = "ashlands", Boss = "defeated_queen", Price = 600, Look = "Ashlands_Wall_2x2" },
        };

        internal const string Seller = "Haldor";
        internal const string Counter = "MP_PlansBought";
        internal static Synced<bool> Enabled;

        private static readonly Dictionary<string, Trader.TradeItem> Made = new Dictionary<string, Trader.TradeItem>(System.StringComparer.Ordinal);
        private static bool _warned;

        // The unique key a character gets once it has bought the plan.
        internal static string KeyOf(string kind)
        {
            // BeforeBuy and AfterBuy match this prefix literally, so changing it here means
            // changing it there too.
            return "MP_Plans_" + kind;
        }

        internal static bool On
        {
            // Both synced settings must exist and be on; when either is null the plans are simply
            // not offered.
            get { return Enabled != null && Enabled.Value && HiddenPieces.NeedFinding != null && HiddenPieces.NeedFinding.Value; }
        }

        // Haldor himself, not one of our own chapmen.
        internal static bool Sells(Trader trader)
        {
            // Village traders may share the prefab name, so they are ruled out first; the name
            // check is ordinal and case sensitive.
            return trader != null && !VillageTrade.Ours(trader)
                && string.Equals(Utils.GetPrefabName(trader.gameObject), Seller, System.StringComparison.Ordinal);
        }

        // What Haldor has to offer a character: plans for kinds in the hammer it does not know
        // yet, once their boss is down.
        internal static List<Trader.TradeItem> Stock(Player player)
        {
            var list = new List<Trader.TradeItem>();
            if (!On || player == null)
            {
                return list;
            }
            foreach (var plan in Plans)
            {
                // A plan is shown only while all three hold, so a character that knows the kind
                // never sees it again.
                if (HiddenPieces.KindInHammer(plan.Kind) && !HiddenPieces.KnowsKind(player, plan.Kind) && BossGates.Beaten(plan.Boss))
                {
                    list.Add(Item(plan));
                }
            }
            return list;
        }

        // The plan is sold without a prefab; the buy key records the sale on the character.
        private static Trader.TradeItem Item(Plan plan)
        {
            Trader.TradeItem item;
            // Trade items are built once per kind and reused, so the Contains check in the postfix
            // finds the same object on later calls and a plan is never listed twice.
            if (!Made.TryGetValue(plan.Kind, out item))
            {
                item = new Trader.TradeItem
                {
                    m_prefab = null,
                    m_stack = 1,
                    m_price = plan.Price,
                    m_requiredGlobalKey = "",
                    m_levelUpEffect = false,
                    m_buyPlayerEffects = new EffectList(),
                    m_name = Loc.Token("plans_" + plan.Kind + "_name"),
                    m_tooltip = Loc.Token("plans_" + plan.Kind + "_tip"),
                    m_buyKey = KeyOf(plan.Kind),
                    m_incrementKey = Counter,
                    m_incrementAmount = 1,
                };
                Made[plan.Kind] = item;
            }
            // Price and icon are refreshed on every call, so a changed price or a late-loaded icon
            // still reaches a cached item.
            item.m_price = plan.Price;
            item.m_icon = HiddenPieces.IconOf(plan.Look, plan.Kind);
            return item;
        }

        // Offer the plans alongside whatever the vendor really sells, so nothing of his goes.
        [HarmonyPatch(typeof(Trader), "GetAvailableItems")]
        [HarmonyPostfix]
        private static void Offer(Trader __instance, List<Trader.TradeItem> __result)
        {
            if (__result == null || !On || !Sells(__instance))
            {
                return;
            }
            // A failure here must not empty the vendor's own list, so it is caught and the
            // original goods stay.
            try
            {
                foreach (var item in Stock(Player.m_localPlayer))
                {
                    // Reference equality on the cached item; without the cache every call would
                    // add a fresh duplicate.
                    if (!__result.Contains(item))
                    {
                        __result.Add(item);
                    }
                }
            }
            catch (System.Exception e)
            {
                // Warn only once per session so a repeating failure does not flood the log every
                // time the store opens.
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Log.LogWarning("Haldor could not lay out the building plans this time, so he shows his own goods. " + e.Message);
                }
            }
        }

        // Remember a plan the character does not own yet, so the postfix can tell whether the
        // sale went through.
        [HarmonyPatch(typeof(StoreGui), "BuySelectedItem")]
        [HarmonyPrefix]
        private static void BeforeBuy(StoreGui __instance, out string __state)
        {
            __state = null;
            Trader.TradeItem item = VillageStore.Selected(__instance);
            Player player = Player.m_localPlayer;
            // Only plan keys not yet owned are tracked; any other purchase leaves the state null
            // and the postfix does nothing.
            if (item == null || player == null || string.IsNullOrEmpty(item.m_buyKey)
                || !item.m_buyKey.StartsWith("MP_Plans_", System.StringComparison.Ordinal)
                || player.HaveUniqueKey(item.m_buyKey))
            {
                return;
            }
            __state = item.m_buyKey;
        }

        // Teach the kind once the sale has been recorded, so the hammer offers it from now on.
        [HarmonyPatch(typeof(StoreGui), "BuySelectedItem")]
        [HarmonyPostfix]
        private static void AfterBuy(string __state)
        {
            Player player = Player.m_localPlayer;
            // The key appearing between prefix and postfix is what proves the purchase succeeded;
            // a refused sale leaves it unset.
            if (__state == null || player == null || !player.HaveUniqueKey(__state))
            {
                return;
            }
            // The prefix guaranteed the key starts with the plan prefix, so the remainder is the
            // kind, as KeyOf builds it.
            string kind = __state.Substring("MP_Plans_".Length);
            Plugin.Log.LogInfo("Haldor sold the " + kind
                + " building plans to this character, so its pieces are in the hammer now.");
            HiddenPieces.Learned(player, kind);
        }
    }
}
