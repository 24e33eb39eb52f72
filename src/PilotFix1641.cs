/*
 * A test suite that checks how hidden building pieces are found and unlocked, along with Haldor's
 * plans, portal favourite keys, cave dust, raven order and a rumoured legendary drop. Suite first
 * records the current settings, the character's seen-piece data and which plan keys it owns. It
 * then switches the hidden-piece options on and runs each check through TestPilot. Its finally
 * block puts all of that back and removes anything the checks spawned. Between checks, Forget
 * returns the character to a state where nothing has been found, so each piece check starts from
 * the same place.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Fix 164.1, Fuling pieces that stay put until you find the Fuling, Dvergr doors unlocking
    /// with any Dvergr building, the build menu holding pieces a character already knew,
    /// pieces having their own icon, a built Fuling wall giving back only its cost, and Haldor's plans.
    /// </summary>
    internal static class PilotFix1641
    {
        /// <summary>
        /// Serves as the key under which Register stores the suite, and as the group name passed to
        /// every t.Run call.
        /// </summary>
        private const string S = "fix1641";

        /// <summary>
        /// These are config section names. Each key below is read and written only together with
        /// its own section: DvergrKey with Switches, CaveKey with Life, and the rest with Building.
        /// </summary>
        private const string Building = "3 - Building";
        private const string Switches = "0 - Features";
        private const string Life = "1 - Quality of Life";

        private const string DvergrKey = "Dvergr and marble pieces";
        private const string MoreKey = "More hidden game pieces";
        private const string FindKey = "Hidden game pieces need finding first";
        private const string PlansKey = "Haldor sells building plans";
        private const string CaveKey = "Cave dust and haze";

        /// <summary>
        /// Resolved once, when the class is first used. It reaches the player's private
        /// known-recipe set. Menu treats a null accessor as a failed check instead of calling
        /// through it.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, HashSet<string>> Known =
            SafeAccess.FieldRef<Player, HashSet<string>>("m_knownRecipes");

        /// <summary>
        /// Holds objects that checks instantiate, such as Refund's wall, so the suite's finally
        /// block can remove them even when a check stops early. It is cleared afterwards so a later
        /// run starts empty.
        /// </summary>
        private static readonly List<GameObject> Made = new List<GameObject>();

        internal static void Register()
        {
            // Uses indexer assignment, so calling Register again replaces the entry rather than
            // adding a second one.
            TestPilot.Suites[S] = Suite;
        }

        private static IEnumerator Suite(TestPilot t)
        {
            // Reads every setting before anything is changed. A null result is later treated as
            // "nothing was read", and a fixed default is written back in its place.
            object dvergr = PilotKit.CfgGet(Switches, DvergrKey);
            object more = PilotKit.CfgGet(Building, MoreKey);
            object find = PilotKit.CfgGet(Building, FindKey);
            object plans = PilotKit.CfgGet(Building, PlansKey);
            object cave = PilotKit.CfgGet(Life, CaveKey);

            Player me = PilotKit.Me;
            string seen = null;
            string kinds = null;
            List<string> owned = new List<string>();
            // The seen data is snapshotted only when a player exists. If a key is absent, its
            // variable stays null, and Put later removes that key instead of storing a value.
            if (me != null)
            {
                me.m_customData.TryGetValue("MP_SeenPieces", out seen);
                me.m_customData.TryGetValue("MP_SeenKinds", out kinds);
                // Records exactly which plan keys the character held at the start. The checks add
                // and remove plan keys, and the finally block uses this list to rebuild the
                // original set.
                foreach (HiddenPlans.Plan p in HiddenPlans.Plans)
                    if (me.HaveUniqueKey(HiddenPlans.KeyOf(p.Kind))) owned.Add(HiddenPlans.KeyOf(p.Kind));
            }

            try
            {
                // Turns on the three switches that every piece check depends on, then calls
                // Features.Apply so they take effect. Two seconds of game time pass before the
                // first check runs.
                PilotKit.Cfg(Switches, DvergrKey, true);
                PilotKit.Cfg(Building, MoreKey, true);
                PilotKit.Cfg(Building, FindKey, true);
                Features.Apply();
                yield return new WaitForSeconds(2f);

                // The checks run in this order. Icons, Refund and Caves are coroutines that wait
                // in game time and receive an extra float argument. Caves runs last because it
                // teleports the player to a troll cave and back.
                yield return t.Run(S, "every hidden piece in the hammer has a place it unlocks", Families);
                yield return t.Run(S, "a Fuling bed in a Meadows hut unlocks nothing, Fuling walls in the Plains unlock every Fuling piece", Finding);
                yield return t.Run(S, "Dvergr doors unlock with any Dvergr building, the same as the rest", Doors);
                yield return t.Run(S, "a hidden piece the character already knew stays out of the build menu until found", Menu);
                yield return t.Run(S, "hidden pieces show their own drawn icon, not the shared cube", Icons, 60f);
                yield return t.Run(S, "a Fuling wall you built gives back its cost and nothing more", Refund, 30f);
                yield return t.Run(S, "Haldor sells plans only when switched on and after the boss, and a plan unlocks its pieces", Plans);
                yield return t.Run(S, "portal favourites keep the same key after the world reloads", Portals);
                yield return t.Run(S, "troll caves, bear dens, frost caves and Hildir's cave all count as caves for the dust setting", CaveNames);
                yield return t.Run(S, "Hugin brings the game's own lessons before CysaRa news", Hugin);
                yield return t.Run(S, "Odin the Red's Hugin and Munin can be found where its rumour says", Ravens);
                yield return t.Run(S, "cave dust and haze thins and clears in a troll cave and comes back when set to 1", Caves, 150f);
            }
            finally
            {
                // Runs even if a check throws or the suite is stopped. The list is cleared so
                // removed objects are not handled a second time.
                foreach (GameObject g in Made) PilotKit.Remove(g);
                Made.Clear();

                if (me != null)
                {
                    Put(me, "MP_SeenPieces", seen);
                    Put(me, "MP_SeenKinds", kinds);
                    // Every plan key is removed first and then only the keys recorded in owned are
                    // added back. This way a plan granted during the Plans check does not stay on
                    // the character.
                    foreach (HiddenPlans.Plan p in HiddenPlans.Plans) me.RemoveUniqueKey(HiddenPlans.KeyOf(p.Kind));
                    foreach (string k in owned) me.AddUniqueKey(k);
                }

                // Without a value read at the start, cave dust falls back to 1 and every other
                // switch falls back to off. The three calls after the writes make the restored
                // values take effect for features, hidden pieces and cave dust.
                PilotKit.Cfg(Life, CaveKey, cave != null ? cave : 1f);
                PilotKit.Cfg(Building, PlansKey, plans != null ? plans : false);
                PilotKit.Cfg(Building, FindKey, find != null ? find : false);
                PilotKit.Cfg(Building, MoreKey, more != null ? more : false);
                PilotKit.Cfg(Switches, DvergrKey, dvergr != null ? dvergr : false);
                Features.Apply();
                HiddenPieces.Reload();
                CaveDust.Now();
            }
        }

        /// <summary>
        /// Restores one custom-data entry to its snapshot. A null value means the key was absent,
        /// so it is removed; for example, seen == null deletes "MP_SeenPieces" instead of storing
        /// null.
        /// </summary>
        private static void Put(Player player, string key, string value)
        {
            if (value == null)
            {
                player.m_customData.Remove(key);
                return;
            }
            player.m_customData[key] = value;
        }

        /// <summary>
        /// Clears both seen keys and every plan key, then calls HiddenPieces.Reload so the change
        /// takes effect. Finding, Doors, Menu and Plans call it at both their start and their end.
        /// It does not restore the snapshot; Suite's finally block does that.
        /// </summary>
        private static void Forget(Player player)
        {
            player.m_customData.Remove("MP_SeenPieces");
            player.m_customData.Remove("MP_SeenKinds");
            foreach (HiddenPlans.Plan p in HiddenPlans.Plans) player.RemoveUniqueKey(HiddenPlans.KeyOf(p.Kind));
            HiddenPieces.Reload();
        }

        private static Piece PieceOf(string prefab)
        {
            // Matches on the exact GameObject name among the pieces InHammer returns and gives
            // null when there is none. The checks use this both to require a piece and to require
            // its absence.
            return HiddenPieces.InHammer().FirstOrDefault(p => p.gameObject.name == prefab);
        }

        /// <summary>
        /// Every hidden piece has to land in exactly one family, or the menu hides it but firing
        /// never marks a spot and no rule can unlock it.
        /// </summary>
        private static void Families(TestPilot.Check c)
        {
            List<Piece> pieces = HiddenPieces.InHammer().ToList();
            c.Put("in_hammer", pieces.Count);
            // The count is recorded before the check, so the reported number is still there when
            // the check fails.
            c.Expect(pieces.Count >= 55, "only " + pieces.Count + " hidden pieces made it into the hammer");

            var counts = new Dictionary<string, int>();
            var strays = new List<string>();
            foreach (Piece p in pieces)
            {
                string name = p.gameObject.name;
                string kind = HiddenPieces.KindOf(name);
                // A piece with no family still passes if it needs no finding, and it is tallied
                // under "free". A piece for which KindOf gives null and NeedsNoFinding gives false
                // ends up in strays.
                if (kind == null && HiddenPieces.NeedsNoFinding(name)) kind = "free";
                if (kind == null)
                {
                    strays.Add(name);
                    continue;
                }
                // Adds one to that family's tally, starting at 1 the first time a family is seen.
                counts[kind] = counts.TryGetValue(kind, out int seen) ? seen + 1 : 1;
            }
            foreach (KeyValuePair<string, int> e in counts) c.Put("kind_" + e.Key, e.Value);
            c.Expect(strays.Count == 0, "no way to find: " + string.Join(", ", strays));

            // Reads HiddenPieces' private static Adopted set through reflection. A piece fails if
            // it is both in that set and flagged m_targetNonPlayerBuilt.
            var adopted = (HashSet<string>)AccessTools.Field(typeof(HiddenPieces), "Adopted").GetValue(null);
            var stolen = pieces.Where(p => adopted.Contains(p.gameObject.name) && p.m_targetNonPlayerBuilt)
                               .Select(p => p.gameObject.name).ToList();
            c.Put("adopted", adopted.Count);
            c.Expect(stolen.Count == 0, "world copies of these pieces became monster targets: " + string.Join(", ", stolen));

            // These pieces must be in the hammer.
            foreach (string name in new[] { "goblin_roof_45d", "goblin_woodwall_2m", "dvergrprops_table",
                "dvergrprops_lantern", "piece_dvergr_wood_door", "Ashlands_Floor" })
                c.Expect(PieceOf(name) != null, name + " is not in the hammer");
            // These pieces must stay out of the hammer.
            foreach (string name in new[] { "goblin_totempole", "blackmarble_post01", "Ashlands_floor_large", "Ashlands_WallBlock" })
                c.Expect(PieceOf(name) == null, name + " should stay out of the hammer");
        }

        private static void Finding(TestPilot.Check c)
        {
            Player player = PilotKit.Me;
            Forget(player);

            Piece goblinBed = PieceOf("goblin_bed");
            Piece goblinRoof = PieceOf("goblin_roof_45d");
            // Expect returns whether the condition held, so a missing bed or roof ends the check
            // here instead of failing later with a null.
            if (!c.Expect(goblinBed != null && goblinRoof != null, "the Fuling bed or roof is not in the hammer")) return;

            c.Expect(HiddenPieces.Hidden(goblinBed) && HiddenPieces.Hidden(goblinRoof), "a fresh character already has Fuling pieces");

            // A null from FoundBy means that object in that biome belongs to no family. The Take
            // call that follows confirms the bed still stays hidden in practice.
            c.Expect(HiddenPieces.FoundBy("goblin_bed", Heightmap.Biome.Meadows) == null,
                "a Fuling bed in the Meadows counts as finding the Fuling");

            HiddenPieces.Take(player, "goblin_bed", Heightmap.Biome.Meadows);
            c.Expect(HiddenPieces.Hidden(goblinBed), "standing by a Meadows hut unlocked the Fuling bed");

            // A wall, a different piece from the bed and the roof, must unlock both of them. This
            // shows that finding any one member in the right biome opens the whole family.
            HiddenPieces.Take(player, "goblin_woodwall_1m", Heightmap.Biome.Plains);
            c.Expect(!HiddenPieces.Hidden(goblinBed) && !HiddenPieces.Hidden(goblinRoof),
                "a Fuling wall in the Plains did not unlock the Fuling bed and roof");

            // A non-null FoundBy result is a family name. Here "ashlands" and "marble" are
            // expected for the matching biome, and null is expected for marble outside the
            // Mistlands.
            c.Expect(HiddenPieces.FoundBy("blackmarble_column_3", Heightmap.Biome.Meadows) == null, "black marble outside the Mistlands counts");
            c.Expect(HiddenPieces.FoundBy("Ashlands_Ruins_Floor_3x3_broken1", Heightmap.Biome.AshLands) == "ashlands", "Ashlands ruins do not unlock the grausten pieces");
            c.Expect(HiddenPieces.FoundBy("blackmarble_2x2x2", Heightmap.Biome.Mistlands) == "marble", "Mistlands marble does not unlock the black marble");
            // Even right after Forget, the wooden ledge must already count as found.
            c.Expect(HiddenPieces.Found(player, "wood_ledge"), "the wooden ledge still needs finding");

            Forget(player);
        }

        private static void Doors(TestPilot.Check c)
        {
            Player player = PilotKit.Me;
            Forget(player);

            Piece door = PieceOf("piece_dvergr_wood_door");
            if (!c.Expect(door != null, "the Dvergr door is not in the hammer")) return;
            c.Expect(HiddenPieces.Hidden(door), "a fresh character already has the Dvergr door");

            // A beam, not a door, is taken in the Mistlands. Both the door and the lantern must
            // then be visible, so doors share one family with the rest of the Dvergr pieces.
            HiddenPieces.Take(player, "dvergrtown_wood_beam", Heightmap.Biome.Mistlands);
            c.Expect(!HiddenPieces.Hidden(door), "a Dvergr building did not unlock the door");
            c.Expect(!HiddenPieces.Hidden(PieceOf("dvergrprops_lantern")), "a Dvergr building did not unlock the lantern");

            Forget(player);
        }

        private static void Menu(TestPilot.Check c)
        {
            Player player = PilotKit.Me;
            Forget(player);
            Piece goblinBed = PieceOf("goblin_bed");
            // The check follows a chain that may break at several points: the known-recipe set,
            // the hammer prefab, its item data, and its build table. Any null along the way fails
            // the check once, at the Expect below.
            HashSet<string> known = Known != null ? Known(player) : null;
            GameObject hammerObject = PilotKit.Prefab("Hammer");
            ItemDrop hammer = hammerObject != null ? hammerObject.GetComponent<ItemDrop>() : null;
            PieceTable table = hammer != null && hammer.m_itemData != null && hammer.m_itemData.m_shared != null
                ? hammer.m_itemData.m_shared.m_buildPieces : null;
            if (!c.Expect(goblinBed != null && known != null && table != null, "could not reach the hammer or the known list")) return;

            // The set is keyed by the piece's m_name, not its prefab name. was records whether the
            // bed was already known, so the finally block removes it only if this check added it.
            bool was = known.Contains(goblinBed.m_name);
            known.Add(goblinBed.m_name);
            try
            {
                // Rebuilds the menu from a known set that includes the bed. While the Fuling are
                // unfound, the bed must still be filtered out.
                table.UpdateAvailable(known, player, false, false);
                c.Expect(!table.m_availablePieces.Contains(goblinBed), "a known but unfound Fuling bed is in the build menu");

                // A fence in the Plains counts as finding the Fuling. After the menu is rebuilt,
                // the same known bed must appear.
                HiddenPieces.Take(player, "goblin_fence", Heightmap.Biome.Plains);
                table.UpdateAvailable(known, player, false, false);
                c.Expect(table.m_availablePieces.Contains(goblinBed), "the Fuling bed did not come back once the Fuling were found");
            }
            finally
            {
                if (!was) known.Remove(goblinBed.m_name);
                Forget(player);
            }
        }

        private static IEnumerator Icons(TestPilot.Check c)
        {
            List<string> plain = new List<string>();
            // Polls every two seconds for up to 40 seconds and stops at the first pass with no
            // plain icons. If the icons are ready after 6 seconds, the pass at waited = 6 finds
            // none and breaks.
            for (float waited = 0f; waited < 40f; waited += 2f)
            {
                plain = HiddenPieces.InHammer().Where(HiddenPieces.PlainIcon).Select(p => p.gameObject.name).ToList();
                if (plain.Count == 0) break;
                yield return new WaitForSeconds(2f);
            }
            c.Put("still_plain", plain.Count);
            c.Expect(plain.Count == 0, "still a shared or empty icon: " + string.Join(", ", plain));

            // These icon names are only recorded, with "none" when the piece or its icon is
            // missing. They are not checked.
            foreach (string name in new[] { "blackmarble_column_3", "blackmarble_head_big01", "goblin_bed" })
            {
                Piece p = PieceOf(name);
                c.Put("icon_" + name, p != null && p.m_icon != null ? p.m_icon.name : "none");
            }
        }

        private static IEnumerator Refund(TestPilot.Check c)
        {
            Player player = PilotKit.Me;
            GameObject prefab = PilotKit.Prefab("goblin_woodwall_1m");
            if (!c.Expect(prefab != null, "goblin_woodwall_1m is missing")) yield break;

            Vector3 at = PilotKit.Ahead(4f, 0f);
            // Wood already lying within 4 units is counted first, so earlier drops near the spot
            // are not credited to the wall.
            int before = Wood(at);

            // The wall is added to Made at once, so it is removed even if the check ends early.
            // SetCreator then gives it the local player as builder.
            var wall = Object.Instantiate(prefab, at, Quaternion.LookRotation(player.transform.forward));
            Made.Add(wall);
            Piece piece = wall.GetComponent<Piece>();
            piece.SetCreator(player.GetPlayerID(), UserInfo.GetLocalUser().UserId);
            yield return new WaitForSeconds(1f);

            // Only requirements whose item prefab is named "Wood" count toward the cost; any other
            // material is ignored. For example, a single Wood requirement of 4 gives a cost of 4.
            int cost = piece.m_resources.Where(r => r.m_resItem != null && r.m_resItem.gameObject.name == "Wood").Sum(r => r.m_amount);
            wall.GetComponent<WearNTear>().Remove(false);
            yield return new WaitForSeconds(2f);

            // With 3 wood lying there before and 7 after the wall is removed, dropped is 4, which
            // matches a cost of 4.
            int dropped = Wood(at) - before;
            c.Put("cost", cost);
            c.Put("dropped", dropped);
            c.Expect(dropped == cost, "the wall dropped " + dropped + " wood, its cost is " + cost);

            // Removes every wood drop within range, including any that were there before the wall
            // was placed.
            foreach (ItemDrop d in Drops(at)) PilotKit.Remove(d.gameObject);
        }

        private static List<ItemDrop> Drops(Vector3 at)
        {
            // Searches the whole scene for item drops whose prefab name is "Wood" and that lie
            // less than 4 units away in full 3D distance.
            return Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .Where(d => d != null && d.m_itemData != null && Utils.GetPrefabName(d.gameObject) == "Wood"
                            && Vector3.Distance(d.transform.position, at) < 4f).ToList();
        }

        private static int Wood(Vector3 at)
        {
            return Drops(at).Sum(d => d.m_itemData.m_stack);
        }

        private static void Plans(TestPilot.Check c)
        {
            Player player = PilotKit.Me;
            Forget(player);

            // With the setting off, the stock must be empty no matter which bosses are beaten.
            PilotKit.Cfg(Building, PlansKey, false);
            c.Expect(HiddenPlans.Stock(player).Count == 0, "Haldor sells plans while the setting is off");

            PilotKit.Cfg(Building, PlansKey, true);
            List<Trader.TradeItem> stock = HiddenPlans.Stock(player);
            c.Put("offered", stock.Count);
            foreach (HiddenPlans.Plan plan in HiddenPlans.Plans)
            {
                bool offered = stock.Any(i => i.m_buyKey == HiddenPlans.KeyOf(plan.Kind));
                // A plan should be offered exactly when its boss is beaten and its family has
                // pieces in the hammer. Offering a plan the gate forbids fails, and so does
                // leaving out one the gate allows.
                bool earned = BossGates.Beaten(plan.Boss) && HiddenPieces.KindInHammer(plan.Kind);
                c.Put("plan_" + plan.Kind, offered ? "offered for " + plan.Price : "not offered");
                c.Expect(offered == earned, plan.Kind + " plans offered " + offered + " but the boss gate says " + earned);
            }
            // Every offered item must have no prefab and a non-empty increment key other than
            // "invrows".
            foreach (Trader.TradeItem item in stock)
                c.Expect(item.m_prefab == null && !string.IsNullOrEmpty(item.m_incrementKey) && item.m_incrementKey != "invrows",
                    item.m_buyKey + " would grey out the buy button when the bag is full");

            // Takes the first plan as the Fuling plan. Adding its unique key stands in for buying
            // it; the roof must then unlock, and that plan must drop out of the stock.
            HiddenPlans.Plan fuling = HiddenPlans.Plans[0];
            player.AddUniqueKey(HiddenPlans.KeyOf(fuling.Kind));
            c.Expect(!HiddenPieces.Hidden(PieceOf("goblin_roof_45d")), "bought Fuling plans did not unlock the Fuling roof");
            c.Expect(!HiddenPlans.Stock(player).Any(i => i.m_buyKey == HiddenPlans.KeyOf(fuling.Kind)),
                "Haldor still offers plans the character owns");

            // Forget removes the plan key added above, and the setting is switched back off so
            // later checks see no plans.
            Forget(player);
            PilotKit.Cfg(Building, PlansKey, false);
        }

        private static void Portals(TestPilot.Check c)
        {
            // Builds two entries with the same prefab hash and position but different ZDOIDs, like
            // one portal whose id changes after a reload. Stable must give both the same key.
            var first = new PortalPicker.Entry
            {
                Id = new ZDOID(1234L, 56),
                Prefab = "portal_wood".GetStableHashCode(),
                Position = new Vector3(120.25f, 31.5f, -880.125f),
            };
            var later = new PortalPicker.Entry { Id = new ZDOID(0L, 9), Prefab = first.Prefab, Position = first.Position };

            string key = PortalPicker.Stable(first);
            c.Put("key", key);
            c.Expect(key == PortalPicker.Stable(later), "the same portal gets a new key once its id changes after a restart");
            c.Expect(key.IndexOf(',') < 0 && key.IndexOf(';') < 0 && key.IndexOf('|') < 0 && key.IndexOf('=') < 0,
                "the key has a character the saved lists split on");
            // Settled must keep a key made by Stable. It must also return an empty string for a
            // "user:id" style mark such as "1234:56".
            c.Expect(PortalPicker.Settled(key) == key, "a mark keyed by the portal itself was dropped");
            c.Expect(PortalPicker.Settled("1234:56") == "", "an old mark keyed by a session id is still trusted");

            List<PortalPicker.Entry> here = PortalPicker.Spots();
            c.Put("portals_here", here.Count);
            // Every portal in the loaded world must get its own key; a duplicate makes the
            // distinct count smaller than the list.
            c.Expect(here.Select(PortalPicker.Stable).Distinct().Count() == here.Count, "two portals in this world share a key");

            Player player = PilotKit.Me;
            // The load and save methods and the favourite set are private, so they are reached by
            // reflection. If any one is missing, the check fails once and stops.
            MethodInfo load = AccessTools.Method(typeof(PortalPicker), "LoadFavourites");
            MethodInfo save = AccessTools.Method(typeof(PortalPicker), "SaveFavourites");
            FieldInfo set = AccessTools.Field(typeof(PortalPicker), "Favourites");
            if (!c.Expect(player != null && load != null && save != null && set != null, "favourite helpers are missing")) return;

            // live is the same set object that PortalPicker uses, so clearing it or adding to it
            // here changes its favourites directly. Loading first means before holds the
            // character's real favourites.
            var live = (HashSet<string>)set.GetValue(null);
            load.Invoke(null, new object[] { player });
            var before = live.ToList();
            try
            {
                // Saves one stable key together with one session-id mark. Reading back must keep
                // only the stable key.
                live.Clear();
                live.Add(key);
                live.Add("1234:56");
                save.Invoke(null, new object[] { player });

                live.Clear();
                load.Invoke(null, new object[] { player });
                c.Put("read_back", string.Join(",", live.OrderBy(s => s).ToArray()));
                c.Expect(live.Count == 1 && live.Contains(key), "loading did not keep the portal mark and drop the session id mark");

                // A second load, with no save in between, must still give just the stable key.
                live.Clear();
                load.Invoke(null, new object[] { player });
                c.Expect(live.Count == 1 && live.Contains(key), "the dropped session id mark came back on the next load");
            }
            finally
            {
                // Puts the original favourites back and saves them, whether the checks passed or
                // threw.
                live.Clear();
                foreach (string s in before) live.Add(s);
                save.Invoke(null, new object[] { player });
            }
        }

        private static void CaveNames(TestPilot.Check c)
        {
            string[] expected = { "TrollCave02", "BearCave", "MountainCave02", "Hildir_cave" };
            foreach (string name in expected)
            {
                // A name exists only if ZoneSystem has a location with exactly that prefab name.
                // It counts as missing when ZoneSystem.instance is null, while IsCaveName is still
                // checked for each name.
                bool exists = ZoneSystem.instance != null
                    && ZoneSystem.instance.m_locations.Any(l => l != null && l.m_prefabName == name);
                c.Put(name, exists);
                c.Expect(exists, name + " is not a location in this game version");
                c.Expect(CaveDust.IsCaveName(name), name + " does not count as a cave");
            }
            c.Expect(!CaveDust.IsCaveName("Runestone_Meadows"), "a plain location counts as a cave");
        }

        private static void Hugin(TestPilot.Check c)
        {
            // The queue order is news, then lesson, then Munin. First must pass over the news
            // entry for the game's lesson and still show news when nothing else is waiting. With
            // true, it must choose the Munin text.
            var news = new Raven.RavenText { m_key = "mp_first_village", m_munin = false };
            var lesson = new Raven.RavenText { m_key = "hammer", m_munin = false };
            var munin = new Raven.RavenText { m_key = "mp_test_munin", m_munin = true };
            var queue = new List<Raven.RavenText> { news, lesson, munin };

            c.Expect(HuginOrder.First(queue, false) == lesson, "CysaRa news still stands in front of the hammer lesson");
            c.Expect(HuginOrder.First(new List<Raven.RavenText> { news }, false) == news, "CysaRa news never shows when it waits alone");
            c.Expect(HuginOrder.First(queue, true) == munin, "Munin lost his own text");

            // Reads the live raven queue. The content is only recorded; the check passes as long
            // as the queue is not null.
            List<Raven.RavenText> here = HuginOrder.Queue();
            c.Put("waiting", here != null ? string.Join(", ", here.Select(r => r.m_key)) : "none");
            c.Put("tutorials_on", Raven.m_tutorialsEnabled);
            c.Expect(here != null, "the game's raven queue could not be read");
        }

        private static void Ravens(TestPilot.Check c)
        {
            Legend legend = SupporterLegendaries.All.FirstOrDefault(l => l != null && l.Prefab == "MP_Legend_OdinsRavens");
            if (!c.Expect(legend != null, "the ravens are not loaded")) return;
            // Without rumours there is no home to check, so the check is skipped instead of
            // failed.
            if (!LegendRumours.On)
            {
                c.Skip("Legendary rumours or Supporter legendaries in loot is off, so there is no rumour to check");
                return;
            }

            LegendHome home = LegendRumours.Home(legend);
            if (!c.Expect(home != null, "the ravens have no home in this world")) return;
            c.Put("source", home.Source);
            c.Put("at", home.At.ToString("F0"));
            c.Put("land", home.Land);

            // The rumour's Source and Chest must match one of the legend's own drops. That drop
            // must then pass both the tier rule and the boss rule.
            LegendDrop drop = legend.Drops.FirstOrDefault(d => d.Source == home.Source && d.Chest == home.Chest);
            c.Expect(drop != null, "the rumour names " + home.Source + ", which the ravens do not drop from");
            c.Expect(drop != null && LegendRumours.Allowed(legend, drop), "the rumoured source is not allowed for the ravens' tier");
            c.Expect(drop != null && LegendRumours.Earned(legend, drop), "the rumoured source is still locked behind a boss");

            // Land is tested as a bit mask. If Land has the BlackForest bit and the spot's biome
            // is BlackForest, the AND is nonzero and the check passes. It is not checked when
            // there is no WorldGenerator.
            c.Expect(WorldGenerator.instance == null || ((int)WorldGenerator.instance.GetBiome(home.At) & (int)home.Land) != 0,
                "the rumoured spot is not in " + home.Land);

            // A Pull above 1 for the rumoured spot is what counts as a kill there being favoured.
            c.Expect(drop != null && LegendRumours.Pull(legend, drop, home.At) > 1f, "killing at the rumoured spot is not favoured");
        }

        private static IEnumerator Caves(TestPilot.Check c)
        {
            Player me = PilotKit.Me;
            Vector3 home = me.transform.position;

            Vector3 cave = Vector3.zero;
            float best = float.MaxValue;
            // Picks the troll cave nearest the player by horizontal distance, matching the name
            // prefix without regard to case. If no name matches, best stays at float.MaxValue and
            // the check is skipped.
            foreach (ZoneSystem.LocationInstance found in ZoneSystem.instance.m_locationInstances.Values)
            {
                string prefab = AdminTools.LocationNameOf(found) ?? "";
                float distance = Utils.DistanceXZ(found.m_position, home);
                if (!prefab.StartsWith("TrollCave", System.StringComparison.OrdinalIgnoreCase)) continue;
                if (distance >= best) continue;
                best = distance;
                cave = found.m_position;
            }
            if (best == float.MaxValue) { c.Skip("this world has no troll cave"); yield break; }
            c.Put("cave", cave.ToString("F0"));

            // After teleporting, waits a fixed 6 seconds and then up to 30 more in one-second
            // steps until InCave reports the player inside.
            yield return PilotDev5.TeleportNear(cave, c);
            yield return new WaitForSeconds(6f);
            for (float waited = 0f; waited < 30f && !CaveDust.InCave(me.transform.position); waited += 1f)
                yield return new WaitForSeconds(1f);
            if (!c.Expect(CaveDust.InCave(me.transform.position), "teleported but not inside a cave")) yield break;

            yield return PilotDev5.Shot("fix1641_cave_game", c);

            // half thins what is there; 0 clears it
            PilotKit.Cfg(Life, CaveKey, 0.5f);
            CaveDust.Now();
            yield return new WaitForSeconds(1f);
            // At 0.5 CaveDust must have found something. The haze systems captured here are then
            // reused at 0 and at 1.
            c.Put("thinned", CaveDust.Count);
            c.Expect(CaveDust.Count > 0, "no dust or haze was found in the troll cave");
            List<ParticleSystem> dust = Haze(me.transform.position);
            c.Expect(dust.All(p => p.main.maxParticles > 0), "half still cleared some dust away");

            PilotKit.Cfg(Life, CaveKey, 0f);
            CaveDust.Now();
            yield return new WaitForSeconds(2f);
            // A Unity object destroyed at 0 compares equal to null, so it counts as cleared, just
            // like a system with no particles left.
            c.Expect(dust.All(p => p == null || p.particleCount == 0), "dust is still floating at 0");

            yield return PilotDev5.Shot("fix1641_cave_clear", c);

            PilotKit.Cfg(Life, CaveKey, 1f);
            CaveDust.Now();
            yield return new WaitForSeconds(1f);
            // At 1, Count must be back to 0 and no captured system may keep a zero particle limit.
            c.Expect(CaveDust.Count == 0, "the dust did not come back at 1");
            c.Expect(dust.All(p => p == null || p.main.maxParticles > 0), "a dust effect stayed empty at 1");

            // Returns the player to where the check began.
            yield return PilotDev5.TeleportNear(home, c);
        }

        private static List<ParticleSystem> Haze(Vector3 at)
        {
            // Compares squared distance against 80 * 80 = 6400 and keeps only particle systems
            // that CaveDust.IsHaze accepts.
            return Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None)
                .Where(p => p != null && (p.transform.position - at).sqrMagnitude < 80f * 80f && CaveDust.IsHaze(p)).ToList();
        }
    }
}
