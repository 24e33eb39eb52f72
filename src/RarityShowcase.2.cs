using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    // `testmark showcase` drops a fixed set of marked gear in front of you in three rows, for
    // checking how the marks, labels and glows look together; `testmark showcase clear` removes
    // them again. One pick carries a rune loadout in `testmark`'s `idx|word,...` syntax.
    internal static class RarityShowcase
    {
        private const string Tag = "MP_Showcase";

        // Each row spreads the picks out sideways in front of the camera, one row further away
        // than the last; columns within a row stand 0.95m apart so the glows do not overlap.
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

        internal static List<string> Command(string[] args, bool allowed)
        {
            List<string> reply = new List<string>();
            // A trailing "clear" is read before the subcommand check but used only for "showcase".
            bool clear = args != null && args.Length > 2 &&
                         string.Equals(args[2], "clear", StringComparison.OrdinalIgnoreCase);
            if (args == null || args.Length <= 1 ||
                !string.Equals(args[1], "showcase", StringComparison.OrdinalIgnoreCase))
            {
                reply.Add(Loc.T("rarity_showcase_usage"));
                return reply;
            }

            // Clearing is admin-only as well as dropping.
            if (!allowed) { reply.Add(Loc.T("rarity_testmark_admin")); return reply; }

            if (clear)
            {
                reply.Add(Loc.T("rarity_showcase_cleared", Clear().ToString()));
                return reply;
            }

            // Clearing still works while marks are off, so leftovers can be removed.
            if (!LootRarity.On) { reply.Add(Loc.T("rarity_testmark_off")); return reply; }

            Player player = Player.m_localPlayer;
            if (player == null || ObjectDB.instance == null)
            {
                reply.Add(Loc.T("rarity_showcase_usage"));
                return reply;
            }

            Vector3 forward = player.transform.forward;
            // Flattened so the rows lie level even when looking up or down; looking straight up or
            // down falls back to world forward.
            forward.y = 0f;
            forward = forward.sqrMagnitude > 0.001f ? forward.normalized : Vector3.forward;
            Vector3 sideways = Vector3.Cross(Vector3.up, forward);

            // How many picks each row has, counted up front so each one can be spread around
            // its row's own centre instead of all standing 0.95m from the last.
            int[] rowTotals = new int[3];
            // Counted from every pick, including ones later skipped, so a row with a missing
            // prefab stays off centre rather than shifting.
            foreach (Pick pick in Picks) rowTotals[pick.Row]++;
            int[] rowIndex = new int[3];

            int dropped = 0;
            foreach (Pick pick in Picks)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(pick.Prefab);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null) continue;

                ItemDrop.ItemData data = drop.m_itemData.Clone();
                data.m_dropPrefab = prefab;
                data.m_stack = 1;
                data.m_quality = 1;
                data.m_durability = data.GetMaxDurability(1);
                // A pick the marks cannot take is skipped and does not count as dropped.
                if (!LootRarity.Showcase(data, pick.Tier, pick.Kind)) continue;

                if (pick.Runes != null) data.m_customData["MP_Runes"] = pick.Runes;
                // This tag is the only thing Clear looks for.
                data.m_customData[Tag] = "1";
                // For example the nine picks of row 1 stand at -3.8, -2.85 ... 3.8m.
                float column = (rowIndex[pick.Row]++ - (rowTotals[pick.Row] - 1) * 0.5f) * 0.95f;
                // Rows stand 2.6, 4.2 and 5.8m ahead and half a metre up.
                Vector3 spot = player.transform.position + forward * (2.6f + pick.Row * 1.6f)
                               + sideways * column + Vector3.up * 0.5f;
                ItemDrop.DropItem(data, 1, spot, Quaternion.LookRotation(sideways, Vector3.up));
                dropped++;
            }

            reply.Add(Loc.T("rarity_showcase_done", dropped.ToString()));
            if (!LootRarity.Kinds) reply.Add(Loc.T("rarity_showcase_kinds_off"));
            if (!RarityGlow.On) reply.Add(Loc.T("rarity_showcase_glow_off"));
            return reply;
        }

        // Every pick carries the showcase tag (set in Command above); anything without it is left
        // alone, even if it sits within the search radius. Only this tag ever gets deleted, so
        // ordinary world drops near the player are never touched.
        private static int Clear()
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZNetScene.instance == null) return 0;

            int removed = 0;
            Vector3 here = player.transform.position;
            foreach (ItemDrop drop in UnityEngine.Object.FindObjectsOfType<ItemDrop>())
            {
                if (drop == null) continue;
                if (drop.m_itemData?.m_customData == null ||
                    !drop.m_itemData.m_customData.ContainsKey(Tag)) continue;
                // Tagged drops further away than Reach are left too.
                if ((drop.transform.position - here).sqrMagnitude > Reach * Reach) continue;
                ZNetView view = drop.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) continue;
                // Ownership is claimed first so the network destroy goes through on items another
                // peer owns.
                view.ClaimOwnership();
                ZNetScene.instance.Destroy(drop.gameObject);
                removed++;
            }

            return removed;
        }

        // ------------------------------------------------------------------ internals

        // Far enough to clear anything from an earlier showcase run without reaching beyond the
        // area the player can plausibly be standing in.
        private const float Reach = 30f;

        private sealed class Pick
        {
            internal string Prefab;
            internal int Tier;
            /// <summary>
            /// -1 leaves the kind to the marking code.
            /// </summary>
            internal int Kind = -1;
            internal string Runes;
            internal int Row;
        }
    }
}
