/*
 * Registers a two-case TestPilot suite that checks the free-first-hearth rule by driving the live
 * player. The first case clears hearths and the first-free flag and gives stock. It then places
 * hearths through Player's private PlacePiece and charges them, comparing summed inventory and
 * nearby drops against a baseline. The second case selects the hearth in the hammer and reads the
 * HUD's requirement rows and description. Each case undoes some of what it changes, such as the
 * no-cost cheat, the first-free flag, the hammer and the placed hearths.
 */
using System;
using System.Collections;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // The first rune hearth a player places is free. This pilot covers the
    // first placement with the cost rule on, the second one charging, the free
    // one refunding nothing, and the stonecutter row still showing in the
    // build panel while the free one's costs stay hidden.
    internal static class PilotHearthFree
    {
        private const string S = "hearthfree";

        internal static void Register()
        {
            // Assigning by key means a second Register call replaces the entry instead of adding a
            // duplicate suite.
            TestPilot.Suites[S] = Suite;
        }

        private static IEnumerator Suite(TestPilot t)
        {
            yield return t.Run(S, "first placement free, second charges, free one refunds nothing",
                Check, 90f);
            yield return t.Run(S, "the free hearth still shows the stonecutter it needs",
                StationRow, 60f);
        }

        private static int Total(Player p)
        {
            // Summing four items into one number lets a check see only the net change, not which
            // item moved.
            var inv = p.GetInventory();
            return inv.CountItems("$item_stone", -1, true)
                + inv.CountItems("$item_surtlingcore", -1, true)
                + inv.CountItems("$item_crystal", -1, true)
                + inv.CountItems("$item_iron", -1, true);
        }

        /// <summary>
        /// Counts every ItemDrop in the scene within 6 units, height included, so unrelated loose
        /// items count too; only a before/after comparison is meaningful.
        /// </summary>
        private static int Drops(Vector3 at) =>
            UnityEngine.Object.FindObjectsOfType<ItemDrop>()
                .Count(d => Vector3.Distance(d.transform.position, at) < 6f);

        /// <summary>
        /// The Vector3 arguments are copies, so zeroing y affects only this horizontal distance,
        /// not the caller's vectors.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b)
        {
            a.y = b.y = 0f;
            return Vector3.Distance(a, b);
        }

        /// <summary>
        /// Place charges the recipe itself through ConsumeResources after PlacePiece, then invokes
        /// Settled by reflection so the free state is resolved before any check. The hearth is
        /// found again by a horizontal match within 1 unit, and the result is null if none lies
        /// there.
        /// </summary>
        private static Piece Place(Player p, Vector3 at)
        {
            var piece = PilotKit.Prefab("MP_RuneHearth").GetComponent<Piece>();
            AccessTools.Method(typeof(Player), "PlacePiece").Invoke(
                p, new object[] { piece, at, Quaternion.identity, false, false });
            p.ConsumeResources(piece.m_resources, 0);
            AccessTools.Method(typeof(RuneHearthFree), "Settled").Invoke(null, null);
            return RuneHearthLook.All
                .Where(h => h != null && Flat(h.transform.position, at) < 1f)
                .Select(h => h.GetComponent<Piece>())
                .FirstOrDefault();
        }

        private static IEnumerator Check(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            c.Expect(LanternRing.On, "Lantern Ring is on");
            // Starting with no hearths and no stored flag is what makes the first placement owed.
            PilotRings.ClearHearths(p);
            p.m_customData.Remove("MP_RH_FirstFree");
            // The no-cost cheat would hide any charge, so it is turned off here and turned back on
            // near the end only if it was on.
            bool cheat = p.NoCostCheat();
            if (cheat) p.ToggleNoPlacementCost();
            PilotKit.Give("Stone", 50);
            PilotKit.Give("SurtlingCore", 8);
            PilotKit.Give("Crystal", 8);
            PilotKit.Give("Iron", 12);
            yield return new WaitForSeconds(1f);
            c.Expect(RuneHearthFree.Owed(p), "the first one is owed");
            // The baseline covers the whole inventory, so the later checks compare against it
            // rather than against the amounts given.
            int before = Total(p);

            var at = PilotKit.Ahead(4f, 0f);
            var first = Place(p, at);
            yield return new WaitForSeconds(1f);
            c.Expect(first != null, "the first hearth is placed");
            c.Expect(Total(p) == before, "resources unchanged after the first one");
            c.Expect(!RuneHearthFree.Owed(p), "the free one is used up");
            c.Expect(RuneHearthFree.IsFreeCopy(first), "the first hearth is marked free");
            c.Put("after_first", Total(p));
            yield return PilotDev5.Shot("hearthfree-first", c);

            // The drop count is taken before DropResources so any refund spawned near the hearth
            // raises the count.
            int drops = Drops(at);
            if (first != null) first.DropResources();
            yield return new WaitForSeconds(1f);
            c.Expect(Total(p) == before && Drops(at) == drops, "the free one refunds nothing");
            // The first hearth is removed before the second goes down, so the later checks involve
            // one hearth only.
            if (first != null) PilotKit.Remove(first.gameObject);
            yield return new WaitForSeconds(1f);

            // A different point from the first keeps Place's 1-unit lookup from finding a leftover
            // hearth.
            var where = PilotKit.Ahead(4f, 4f);
            var second = Place(p, where);
            yield return new WaitForSeconds(1f);
            c.Expect(second != null, "the second hearth is placed");
            // With the flag used up, the full recipe is expected to leave before minus 44.
            c.Expect(Total(p) == before - 44, "the second one charges the recipe");
            c.Expect(!RuneHearthFree.IsFreeCopy(second), "the second hearth is not marked free");
            c.Put("after_second", Total(p));

            if (cheat) p.ToggleNoPlacementCost();
            if (second != null) PilotKit.Remove(second.gameObject);
        }

        // Drives the build panel and checks it: our row names the station,
        // the costs stay hidden.
        private static IEnumerator StationRow(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            var hud = Hud.instance;
            // The flag and its value are saved so they can be put back at the end, and removing
            // the flag makes the hearth owed again.
            bool hadUsed = p.m_customData.TryGetValue("MP_RH_FirstFree", out string used);
            p.m_customData.Remove("MP_RH_FirstFree");

            var piece = PilotKit.Prefab("MP_RuneHearth").GetComponent<Piece>();
            var hammer = PilotKit.Give("Hammer");
            c.Expect(hammer != null && p.EquipItem(hammer, true), "the hammer is in hand");
            yield return new WaitForSeconds(0.5f);
            // If selection fails, the piece name is added to the private known-recipe set, the
            // available list is rebuilt, and one frame passes before the retry.
            if (!p.SetSelectedPiece(piece))
            {
                // Make the piece known and rebuild the available pieces
                // before the selection is retried.
                var set = Traverse.Create(p).Field<System.Collections.Generic.HashSet<string>>("m_knownRecipes").Value;
                set?.Add(piece.m_name);
                AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList").Invoke(p, null);
                yield return null;
            }
            c.Expect(p.SetSelectedPiece(piece), "the rune hearth is selected in the hammer");
            yield return new WaitForSeconds(1f);

            bool hasStation = CraftingStation.HaveBuildStationInRange(
                piece.m_craftingStation.m_name, p.transform.position) != null;
            c.Put("stonecutter_near", hasStation);
            c.Expect(RuneHearthFree.Owed(p), "the first hearth is owed");
            // The panel must hold at least one row past the cost rows. For a four-entry recipe,
            // rows 0 to 3 are costs and row 4 is read as the station row.
            c.Expect(hud != null && hud.m_requirementItems != null
                && hud.m_requirementItems.Length > piece.m_resources.Length,
                "the build panel has its requirement rows");
            if (hud != null && hud.m_requirementItems != null
                && hud.m_requirementItems.Length > piece.m_resources.Length)
            {
                int ours = piece.m_resources.Length;
                bool costsHidden = true;
                // costsHidden stays true only if every cost row is null or inactive.
                for (int r = 0; r < ours; r++)
                    costsHidden &= hud.m_requirementItems[r] == null
                        || !hud.m_requirementItems[r].activeSelf;
                var row = hud.m_requirementItems[ours];
                var name = row != null ? row.transform.Find("res_name")?.GetComponent<TMPro.TMP_Text>() : null;
                var amount = row != null ? row.transform.Find("res_amount")?.GetComponent<TMPro.TMP_Text>() : null;
                c.Put("station_row", name != null ? name.text : "none");
                c.Put("station_amount", amount != null ? amount.text : "none");
                c.Put("description", hud.m_pieceDescription != null ? hud.m_pieceDescription.text : "none");
                c.Expect(costsHidden, "the costs stay hidden for the free one");
                c.Expect(row != null && row.activeSelf, "the stonecutter row shows");
                c.Expect(name != null && name.text == Localization.instance.Localize(piece.m_craftingStation.m_name),
                    "the row names the stonecutter");
                c.Expect(hud.m_pieceDescription != null
                    && hud.m_pieceDescription.text == Loc.T("rune_hearth_first_free"),
                    "the free line still shows");
            }
            yield return PilotDev5.Shot("hearthfree-station", c);

            // The hammer is unequipped and removed so the next suite starts without it.
            if (hammer != null) { p.UnequipItem(hammer, true); p.GetInventory().RemoveItem(hammer); }
            if (hadUsed) p.m_customData["MP_RH_FirstFree"] = used;
        }
    }
}
