using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    // Test palette behind the rarity showcase, chat only.
    //
    // Verification rather than logic, the point is to put a set of marked gear in
    // front of the player in ONE action so a mark reads against the game's own
    // models. Its items are flagged MP_Showcase so CLEAR takes its own back without
    // touching drops. Every pick goes through LootRarity.Showcase with exact
    // per-tier values.
    //
    // Chat shape: mp rarity showcase (forward of the admin)
    //             mp rarity showcase clear (drops of this, nearby)
    internal static class RarityShowcase
    {
        /// <summary>
        /// The custom-data key that Clear uses to find showcase drops. It goes on every showcase
        /// item.
        /// </summary>
        private const string Tag = "MP_Showcase";
        /// <summary>
        /// Clear only removes tagged drops within 30 metres of the player.
        /// </summary>
        private const float Reach = 30f;

        // Row 0: tier spine on an iron sword. Row 1: one per gear family. Row 2:
        // three kinds at two tiers, then a tier 4 sword carrying runes.
        private static readonly Pick[] Picks =
        {
            new Pick { Prefab = "SwordIron", Tier = 1, Row = 0 },
            new Pick { Prefab = "SwordIron", Tier = 2, Row = 0 },
            new Pick { Prefab = "SwordIron", Tier = 3, Row = 0 },
            new Pick { Prefab = "SwordIron", Tier = 4, Row = 0 },
            new Pick { Prefab = "KnifeFlint", Tier = 1, Row = 1 },
            new Pick { Prefab = "AxeBronze", Tier = 2, Row = 1 },
            new Pick { Prefab = "MaceIron", Tier = 3, Row = 1 },
            new Pick { Prefab = "SpearBronze", Tier = 2, Row = 1 },
            new Pick { Prefab = "AtgeirBronze", Tier = 3, Row = 1 },
            new Pick { Prefab = "StaffFireball", Tier = 4, Row = 1 },
            new Pick { Prefab = "BowFineWood", Tier = 4, Row = 1 },
            new Pick { Prefab = "CrossbowArbalest", Tier = 3, Row = 1 },
            new Pick { Prefab = "ShieldBronzeBuckler", Tier = 4, Row = 1 },
            new Pick { Prefab = "SwordIron", Tier = 3, Kind = 3, Row = 2 },
            new Pick { Prefab = "SwordIron", Tier = 3, Kind = 4, Row = 2 },
            new Pick { Prefab = "SwordIron", Tier = 3, Kind = 5, Row = 2 },
            new Pick { Prefab = "SwordIron", Tier = 4, Kind = 3, Row = 2 },
            new Pick { Prefab = "SwordIron", Tier = 4, Kind = 4, Row = 2 },
            new Pick { Prefab = "SwordIron", Tier = 4, Kind = 5, Row = 2 },
            new Pick { Prefab = "SwordIron", Tier = 4, Runes = "3|tiwaz,sowilo,", Row = 2 },
        };

        private sealed class Pick
        {
            internal string Prefab;
            internal int Tier;
            /// <summary>
            /// -1 lets LootRarity pick the kind.
            /// </summary>
            internal int Kind = -1;
            internal int Row;
            internal string Runes;
        }

        // Returns chat lines and drops the pieces in front of the local player.
        internal static List<string> Command(string[] args, bool allowed)
        {
            List<string> lines = new List<string>();
            // Only the third argument is read. Anything after "clear" is ignored.
            bool clear = args != null && args.Length > 2
                && string.Equals(args[2], "clear", StringComparison.OrdinalIgnoreCase);
            if (args == null || args.Length <= 1
                || !string.Equals(args[1], "showcase", StringComparison.OrdinalIgnoreCase))
            {
                lines.Add(Loc.T("rarity_showcase_usage"));
                return lines;
            }
            if (!allowed)
            {
                lines.Add(Loc.T("rarity_testmark_admin"));
                return lines;
            }

            // clear runs before the On checks so switching the feature off does
            // not strand showcase items on the ground with no way back
            if (clear)
            {
                lines.Add(Loc.T("rarity_showcase_cleared", Clear().ToString()));
                return lines;
            }
            if (!LootRarity.On)
            {
                lines.Add(Loc.T("rarity_testmark_off"));
                return lines;
            }

            Player player = Player.m_localPlayer;
            if (player == null || ObjectDB.instance == null)
            {
                lines.Add(Loc.T("rarity_showcase_usage"));
                return lines;
            }
            Vector3 forward = player.transform.forward;
            forward.y = 0f;
            // When the player looks straight up or down, the flattened facing is nearly zero.
            // World forward is used instead, so there are no NaN positions.
            forward = forward.sqrMagnitude > 0.001f ? forward.normalized : Vector3.forward;
            // perpendicular to the facing so the three rows walk past the player
            // rather than stacking straight away from them
            Vector3 aside = Vector3.Cross(Vector3.up, forward);
            int[] perRow = new int[3];
            foreach (Pick pick in Picks)
            {
                // Row must be 0..2 for every pick, or this indexes past the arrays.
                perRow[pick.Row]++;
            }
            int[] spot = new int[3];
            int dropped = 0;
            for (int i = 0; i < Picks.Length; i++)
            {
                Pick pick = Picks[i];
                GameObject prefab = ObjectDB.instance.GetItemPrefab(pick.Prefab);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null)
                {
                    continue;
                }
                // A clone, so the prefab's shared item data is not edited.
                ItemDrop.ItemData data = drop.m_itemData.Clone();
                data.m_dropPrefab = prefab;
                data.m_stack = 1;
                data.m_quality = 1;
                data.m_durability = data.GetMaxDurability(1);
                // Picks that LootRarity refuses are skipped, and they do not count toward the
                // total dropped.
                if (!LootRarity.Showcase(data, pick.Tier, pick.Kind))
                {
                    continue;
                }
                // carried onto the dropped instance
                if (pick.Runes != null)
                {
                    data.m_customData["MP_Runes"] = pick.Runes;
                }
                data.m_customData[Tag] = "1";
                // rows march away from the player, items in a row spread along the
                // perpendicular, all half a metre up
                float offset = (spot[pick.Row]++ - (perRow[pick.Row] - 1) * 0.5f) * 0.95f;
                Vector3 place = player.transform.position
                    + forward * (2.6f + pick.Row * 1.6f)
                    + aside * offset
                    + Vector3.up * 0.5f;
                ItemDrop.DropItem(data, 1, place, Quaternion.LookRotation(aside, Vector3.up));
                dropped++;
            }
            lines.Add(Loc.T("rarity_showcase_done", dropped.ToString()));
            if (!LootRarity.Kinds)
            {
                lines.Add(Loc.T("rarity_showcase_kinds_off"));
            }
            if (!RarityGlow.On)
            {
                lines.Add(Loc.T("rarity_showcase_glow_off"));
            }
            return lines;
        }

        // Removes nearby items this mod placed, identified by the Tag custom data,
        // claiming each before destroying it. Nothing without a local player.
        private static int Clear()
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZNetScene.instance == null)
            {
                return 0;
            }
            int removed = 0;
            Vector3 me = player.transform.position;
            foreach (ItemDrop drop in UnityEngine.Object.FindObjectsOfType<ItemDrop>())
            {
                if (drop == null)
                {
                    continue;
                }
                if (drop.m_itemData?.m_customData == null
                    || !drop.m_itemData.m_customData.ContainsKey(Tag))
                {
                    continue;
                }
                if ((drop.transform.position - me).sqrMagnitude > Reach * Reach)
                {
                    continue;
                }
                ZNetView view = drop.GetComponent<ZNetView>();
                // An object that is not networked cannot be claimed, so it is left in place.
                if (view == null || !view.IsValid())
                {
                    continue;
                }
                // Ownership is taken first so the networked destroy is carried out from this
                // client.
                view.ClaimOwnership();
                ZNetScene.instance.Destroy(drop.gameObject);
                removed++;
            }
            return removed;
        }
    }
}
