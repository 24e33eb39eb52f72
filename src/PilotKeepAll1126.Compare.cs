/*
 * Checks that the marked world objects and items recorded in a PilotKeepState are still present
 * and unchanged, and writes counts and finding lists to a TestPilot.Check. Compare matches each
 * recorded thing against the marked ZDOs now in the world, then each recorded item against what
 * Holding finds and what Graves finds in tombstones. Each finding is either a problem, which fails
 * the check, or a note, which is only reported. RoundTrip saves, re-reads the bag and every marked
 * chest from their serialized bytes, and runs the same per-item test in Item. Equips, Works and
 * Follow retest behaviour, while Clean and the Graveyard steps remove marked objects and restore
 * the features.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace CysaRa.Content
{
    internal static partial class PilotKeepAll1126
    {
        /// <summary>
        /// The body has no yield before its final yield break, so the whole comparison runs in the
        /// first step of the coroutine. Only a non-empty problems list fails the check; notes never
        /// do.
        /// </summary>
        private static IEnumerator Compare(TestPilot t, TestPilot.Check c, PilotKeepState st, string phase)
        {
            Dictionary<string, ZDO> now = Marked();
            List<string> problems = new List<string>();
            List<string> notes = new List<string>();
            // Filled by Lost from a prefab for each failed thing or item, and reported under
            // lost_by_feature with the largest counts first.
            Dictionary<string, int> lost = new Dictionary<string, int>(StringComparer.Ordinal);
            int kept = 0;

            // Ordinal order by Id keeps the problem and note lists in the same order from run to
            // run.
            foreach (PilotKeepThing x in st.Things.Values.OrderBy(x => x.Id, StringComparer.Ordinal))
            {
                string label = x.Id + " " + x.Kind + " " + x.Prefab;
                int hash = x.Prefab.GetStableHashCode();
                bool registered = ZNetScene.instance.GetPrefab(hash) != null;
                if (!now.TryGetValue(x.Id, out ZDO z))
                {
                    string why = registered
                        ? "gone while its prefab is still registered"
                        : "gone, its prefab is not registered so the game deleted it";

                    // Only a missing creature that is not tame and whose prefab is still
                    // registered is a note. Every other missing thing is a problem and is passed
                    // to Lost.
                    if (x.Kind == "creature" && !x.Tame && registered) notes.Add(label + ": " + why);
                    else { problems.Add(label + ": " + why); Lost(lost, st, x.Prefab); }
                    continue;
                }

                // Any problem added after this count stops the thing from counting as kept. Notes
                // do not affect the count.
                int mark = problems.Count;

                if (z.GetPrefab() != hash) problems.Add(label + ": now a different prefab " + z.GetPrefab());
                if (!registered) problems.Add(label + ": still saved but its prefab is not registered, the game deletes it when the zone loads");

                float moved = Vector3.Distance(z.GetPosition(), x.At);
                // A shift of more than 1 m is a note for things marked Moves and a problem for the
                // rest. For example, 1.4 m on a fixed piece is a problem, while 0.9 m is not
                // reported at all.
                if (moved > 1.0f) (x.Moves ? notes : problems).Add(label + ": moved " + moved.ToString("0.0", CultureInfo.InvariantCulture) + " m");

                // A missing live object is judged only when its zone is loaded. A ZDO in an
                // unloaded zone passes this step.
                if (Live(z) == null && ZoneSystem.instance.IsZoneLoaded(z.GetPosition()))
                    problems.Add(label + ": saved but not in the world although its zone is loaded");

                if (x.Tame)
                {
                    GameObject g = Live(z);
                    Tameable tame = g != null ? g.GetComponent<Tameable>() : null;
                    // The tame test needs a live object. A tame whose object is not loaded is not
                    // flagged here.
                    if (g != null && (tame == null || !tame.IsTamed())) problems.Add(label + ": no longer tame");
                }

                // The recorded keys carry a two-character prefix such as "f:". ZdoData gets the
                // bare names, but its result is looked up below by the full prefixed key. A key
                // shorter than two characters would throw here.
                HashSet<string> names = new HashSet<string>(x.Data.Keys.Select(k => k.Substring(2)), StringComparer.Ordinal);
                Dictionary<string, string> saved = ZdoData(z, names);
                foreach (KeyValuePair<string, string> pair in x.Data)
                {
                    // A missing value under an "f:" or "v:" key is only a note, and any other
                    // missing key is a problem. A value that changed is always only a note.
                    if (!saved.TryGetValue(pair.Key, out string had))
                        (pair.Key.StartsWith("f:", StringComparison.Ordinal) || pair.Key.StartsWith("v:", StringComparison.Ordinal) ? notes : problems).Add(label + ": lost data " + pair.Key + "=" + TestPilot.Short(pair.Value, 80));
                    else if (had != pair.Value)
                        notes.Add(label + ": data " + pair.Key + " was " + TestPilot.Short(pair.Value, 60) + " now " + TestPilot.Short(had, 60));
                }

                if (problems.Count == mark) kept++;
                else Lost(lost, st, x.Prefab);
            }

            // Holding returns the items found by id and fills where with the place each one was
            // found.
            Dictionary<string, ItemDrop.ItemData> items = Holding(now, out Dictionary<string, string> where);
            // The deaths are taken into the state before Graves reads the tombstones, the same
            // order RoundTrip uses.
            TakeDeaths(st, StatePath(t));
            Dictionary<string, ItemDrop.ItemData> graved = Graves(st, false);

            int backHome = 0, inGraves = 0;
            foreach (PilotKeepItem x in st.Items.Values.OrderBy(x => x.Id, StringComparer.Ordinal))
            {
                int mark = problems.Count;

                if (!items.TryGetValue(x.Id, out ItemDrop.ItemData have))
                {
                    // An item that is not held anywhere but is found in a tombstone is compared
                    // with the place Grave. Item makes that placement a note, so the item can
                    // still count as back home.
                    if (graved.TryGetValue(x.Id, out ItemDrop.ItemData inGrave))
                    {
                        Item(x, inGrave, Grave, problems, notes);
                        inGraves++;
                    }
                    else
                    {
                        bool registered = ObjectDB.instance.GetItemPrefab(x.Prefab) != null;
                        problems.Add(x.Id + " " + x.Prefab + " in " + x.Where + ": gone" + (registered ? " while its prefab is still registered" : ", its prefab is not registered so the game dropped it on load"));
                    }
                }
                else
                {
                    Item(x, have, where[x.Id], problems, notes);

                    // A bag item whose slot is past the current bag size is kept but only noted.
                    // With an 8x4 bag, slot 8,2 fails x < 8 and is noted.
                    if (where[x.Id] == "bag" && (have.m_gridPos.x >= PilotKit.Bag.GetWidth() || have.m_gridPos.y >= PilotKit.Bag.GetHeight()))
                        notes.Add(x.Id + " " + x.Prefab + ": kept but sits at " + have.m_gridPos.x + "," + have.m_gridPos.y + ", outside the " + PilotKit.Bag.GetWidth() + "x" + PilotKit.Bag.GetHeight() + " bag, out of reach until the feature that made the room is back on");
                }

                if (problems.Count == mark) backHome++;
                else Lost(lost, st, x.Prefab);
            }

            // Counts recorded bag items whose id Holding found anywhere, whatever place it
            // reported.
            int stillInBag = st.Items.Values.Count(i => i.Where == "bag" && items.ContainsKey(i.Id));
            c.Put("phase", phase);
            c.Put("things_kept", kept + "/" + st.Things.Count);
            c.Put("items_kept", backHome + "/" + st.Items.Count);
            c.Put("bag_kept", stillInBag + "/" + st.Items.Values.Count(i => i.Where == "bag"));
            c.Put("in_tombstones", inGraves);
            // Deaths receives the number of recorded bag items that are not in the bag now, either
            // missing from where or found in another place.
            Deaths(c, st, st.Items.Values.Count(i => i.Where == "bag" && (!where.TryGetValue(i.Id, out string place) || place != "bag")));
            c.Put("problems", problems.Count);
            c.Put("notes", notes.Count);
            if (lost.Count > 0)
                c.Put("lost_by_feature", Short(lost.OrderByDescending(kv => kv.Value).Select(kv => kv.Key + " " + kv.Value), 3000));
            if (notes.Count > 0)
                c.Put("notes_list", Short(notes, 3000));

            // One tab-separated row goes to the table for each finding, with problems before
            // notes.
            Table(t, c, phase,
                problems.Select(h => "problem\t" + h).Concat(notes.Select(s => "note\t" + s)));

            if (problems.Count > 0)
            {
                c.Put("problems_list", Short(problems, 4000));
                c.Fail(problems.Count + " thing(s) or item(s) lost or changed: " + Short(problems, 900));
            }

            yield break;
        }

        // What one saved item has to still be when it is read back, whether it is in the bag, a chest, or a tombstone.
        private static void Item(PilotKeepItem want, ItemDrop.ItemData have, string where, List<string> hard, List<string> soft)
        {
            string label = want.Id + " " + want.Prefab + " in " + want.Where;
            // A null drop prefab is compared as an empty name.
            string prefab = have.m_dropPrefab?.name ?? "";
            if (prefab != want.Prefab)
            {
                // The prefab that VaultMoves.MovedTo names for the recorded one is accepted as a
                // note. Any other prefab is a problem.
                if (prefab == VaultMoves.MovedTo(want.Prefab)) soft.Add(label + ": now " + prefab + ", the legendary that left this vault slot when it moved into the mod, the same item with all its data");
                else hard.Add(label + ": now " + prefab);
            }
            // Being in a tombstone is always a note. Any other change of place is a problem.
            if (where == Grave) soft.Add(label + ": now in the tester's tombstone after the tester died");
            else if (where != want.Where) hard.Add(label + ": now in " + where);
            if (have.m_stack != want.Stack || have.m_quality != want.Quality || have.m_variant != want.Variant ||
                have.m_worldLevel != want.WorldLevel)
                hard.Add(label + ": stack/quality/variant/world level was " + want.Stack + "/" + want.Quality + "/" + want.Variant + "/" + want.WorldLevel + " now " + have.m_stack + "/" + have.m_quality + "/" + have.m_variant + "/" + have.m_worldLevel);

            // The current durability is rounded to one decimal before it is compared, with 0.15 of
            // slack. With a recorded 50.0, a value of 49.87 rounds to 49.9 and passes, while 49.8
            // is 0.2 away and fails.
            if (Mathf.Abs(Mathf.Round(have.m_durability * 10f) / 10f - want.Durability) > 0.15f)
                hard.Add(label + ": durability was " + PilotKeepState.F(want.Durability) + " now " + PilotKeepState.F(have.m_durability));
            // A null crafter name is compared as empty, so it matches a recorded empty name.
            if (have.m_crafterID != want.Crafter || (have.m_crafterName ?? "") != want.CrafterName) hard.Add(label + ": crafter was " + want.CrafterName + " now " + have.m_crafterName);

            if (have.m_gridPos.x != want.X || have.m_gridPos.y != want.Y) soft.Add(label + ": moved from slot " + want.X + "," + want.Y + " to " + have.m_gridPos.x + "," + have.m_gridPos.y);

            // A missing custom key is always a problem. A changed value is a problem only for keys
            // listed in KeptKeys and a note for the rest.
            foreach (KeyValuePair<string, string> pair in want.Custom)
            {
                if (have.m_customData == null || !have.m_customData.TryGetValue(pair.Key, out string now))
                    hard.Add(label + ": lost data " + pair.Key + "=" + TestPilot.Short(pair.Value, 80));
                else if (now != pair.Value)
                    (Array.IndexOf(KeptKeys, pair.Key) >= 0 ? hard : soft).Add(label + ": data " + pair.Key + " was " + TestPilot.Short(pair.Value, 60) + " now " + TestPilot.Short(now, 60));
            }
            // Keys present now but never recorded are only notes.
            if (have.m_customData != null)
                foreach (string pair in have.m_customData.Keys)
                    if (!want.Custom.ContainsKey(pair)) soft.Add(label + ": new data " + pair);
        }

        /// <summary>
        /// Unlike Compare, this reads the items back from their serialized bytes, so it tests what
        /// the save format keeps rather than the live objects. The three-second wait uses real
        /// time, so it is not affected by the game's time scale.
        /// </summary>
        private static IEnumerator RoundTrip(TestPilot t, TestPilot.Check c, PilotKeepState st)
        {
            // A full save of the world and the player profile.
            ZNet.instance.Save(true, false, false);
            Game.instance.SavePlayerProfile(true, false);
            yield return new WaitForSecondsRealtime(3.0f);

            List<string> problems = new List<string>();
            List<string> notes = new List<string>();
            Dictionary<string, ItemDrop.ItemData> back = new Dictionary<string, ItemDrop.ItemData>(StringComparer.Ordinal);
            Dictionary<string, string> where = new Dictionary<string, string>(StringComparer.Ordinal);

            // The live bag is written to a package and loaded into a fresh Inventory of the same
            // size.
            ZPackage bag = new ZPackage();
            PilotKit.Bag.Save(bag);
            Inventory kit = new Inventory(Mark, null, PilotKit.Bag.GetWidth(), PilotKit.Bag.GetHeight());
            kit.Load(new ZPackage(bag.GetArray()));
            Collect(kit, "bag", back, where);

            int chests = 0;
            foreach (KeyValuePair<string, ZDO> pair in Marked())
            {
                // Only marked ZDOs whose key starts with "chest" are read.
                if (!pair.Key.StartsWith("chest", StringComparison.Ordinal)) continue;
                GameObject live = Live(pair.Value);
                Container container = live != null ? live.GetComponent<Container>() : null;
                if (container == null) { problems.Add(pair.Key + ": chest not in the world"); continue; }

                // The chest's own save, so the items it holds are on the ZDO being read below.
                Traverse.Create(container).Method("Save", Array.Empty<object>()).GetValue();
                // A null item array means the chest wrote nothing, which is a problem for that
                // chest.
                byte[] packed = pair.Value.GetByteArray(ZDOVars.s_items);
                if (packed == null) { problems.Add(pair.Key + ": chest saved nothing"); continue; }

                // The temporary inventory takes its size from the live chest, so the saved slots
                // fit the grid.
                Inventory box = new Inventory(Mark, null, container.GetInventory().GetWidth(), container.GetInventory().GetHeight());
                box.Load(new ZPackage(packed));
                Collect(box, pair.Key, back, where);
                chests++;
            }

            int keptitems = 0, intombs = 0;
            TakeDeaths(st, StatePath(t));
            Dictionary<string, ItemDrop.ItemData> graved = Graves(st, true);
            // Unlike Compare, failures here are neither ordered nor passed to Lost.
            foreach (PilotKeepItem x in st.Items.Values)
            {
                int mark = problems.Count;
                if (!back.TryGetValue(x.Id, out ItemDrop.ItemData have))
                {
                    if (graved.TryGetValue(x.Id, out ItemDrop.ItemData inGrave))
                    {
                        Item(x, inGrave, Grave, problems, notes);
                        intombs++;
                    }
                    else problems.Add(x.Id + " " + x.Prefab + " in " + x.Where + ": lost in the save and reload with the features off");
                }
                else Item(x, have, where[x.Id], problems, notes);

                if (problems.Count == mark) keptitems++;
            }

            c.Put("chests_saved", chests);
            c.Put("items_kept", keptitems + "/" + st.Items.Count);
            c.Put("in_tombstones", intombs);
            c.Put("notes", notes.Count);
            Deaths(c, st, st.Items.Values.Count(i => i.Where == "bag" && (!where.TryGetValue(i.Id, out string place) || place != "bag")));

            Table(t, c, "roundtrip",
                problems.Select(h => "problem\t" + h).Concat(notes.Select(s => "note\t" + s)));

            if (problems.Count > 0)
            {
                c.Put("problems_list", Short(problems, 4000));
                c.Fail(problems.Count + " item(s) lost or changed by a save and reload with the features off: " + Short(problems, 900));
            }
        }

        /// <summary>
        /// Only items carrying the Mark key are indexed. If an id repeats, the item read later
        /// replaces the earlier one in both into and where, so a chest read after the bag wins.
        /// </summary>
        private static void Collect(Inventory inv, string label, Dictionary<string, ItemDrop.ItemData> into, Dictionary<string, string> where)
        {
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                if (item.m_customData != null && item.m_customData.TryGetValue(Mark, out string id))
                {
                    into[id] = item;
                    where[id] = label;
                }
            }
        }

        /// <summary>
        /// Each recorded equipped item is looked up in the bag by its Mark id, and one frame is
        /// yielded after each attempt. An item missing from the bag is counted as refused but not
        /// as tried.
        /// </summary>
        private static IEnumerator Equips(TestPilot.Check c, PilotKeepState st)
        {
            Player p = PilotKit.Me;
            Dictionary<string, ItemDrop.ItemData> bag = new Dictionary<string, ItemDrop.ItemData>(StringComparer.Ordinal);
            foreach (ItemDrop.ItemData item in PilotKit.Bag.GetAllItems())
                if (item.m_customData != null && item.m_customData.TryGetValue(Mark, out string id)) bag[id] = item;

            List<string> refused = new List<string>();
            int tried = 0;
            foreach (PilotKeepItem x in st.Items.Values.Where(i => i.Equips).OrderBy(i => i.Id, StringComparer.Ordinal))
            {
                if (!bag.TryGetValue(x.Id, out ItemDrop.ItemData have)) { refused.Add(x.Id + " " + x.Prefab + " (not in the bag)"); continue; }
                tried++;
                if (!TryEquip(p, have)) refused.Add(x.Id + " " + x.Prefab);
                yield return null;
            }

            c.Put("equipped_in_first_launch", st.Items.Values.Count(i => i.Equips));
            c.Put("tried", tried);
            c.Put("refused", refused.Count);
            if (refused.Count > 0) c.Fail(refused.Count + " item(s) equipped in the first launch but not now: " + Short(refused, 700));
        }

        private static IEnumerator Works(TestPilot.Check c, PilotKeepState st)
        {
            Player p = PilotKit.Me;
            Dictionary<string, ZDO> now = Marked();
            List<string> broken = new List<string>();
            int tried = 0;
            // The list is copied with ToList before the loop, because the loop yields between
            // entries.
            foreach (PilotKeepThing x in st.Things.Values.Where(x => x.Use.Length > 0).OrderBy(x => x.Id, StringComparer.Ordinal).ToList())
            {
                GameObject live = now.TryGetValue(x.Id, out ZDO z) ? Live(z) : null;
                if (live == null) { broken.Add(x.Id + " " + x.Prefab + " (not in the world)"); continue; }
                tried++;
                string found = "";
                // Use runs as a nested coroutine and reports its findings through the callback
                // into found.
                yield return Use(live, p, v => found = v);
                // Each character of Use must appear in found. The letters h, d and c are given
                // readable names, and any other letter is shown as itself.
                List<string> lost = x.Use.Where(ch => found.IndexOf(ch) < 0).Select(ch => ch == 'h' ? "hover text" : ch == 'd' ? "door" : ch == 'c' ? "chest" : ch.ToString()).ToList();
                if (lost.Count > 0) broken.Add(x.Id + " " + x.Prefab + " lost its " + string.Join(" and ", lost.ToArray()));
            }

            c.Put("things_with_a_use", st.Things.Values.Count(x => x.Use.Length > 0));
            c.Put("tried", tried);
            c.Put("broken", broken.Count);
            if (broken.Count > 0) c.Fail(broken.Count + " piece(s) or object(s) worked in the first launch but not now: " + Short(broken, 700));
        }

        /// <summary>
        /// Tames that cannot take orders are dropped first. Follow is then judged after 1.5 s and
        /// the approach after a further 6 s.
        /// </summary>
        private static IEnumerator Follow(TestPilot.Check c, PilotKeepState st)
        {
            Player p = PilotKit.Me;
            Dictionary<string, ZDO> now = Marked();
            List<KeyValuePair<PilotKeepThing, GameObject>> tames = new List<KeyValuePair<PilotKeepThing, GameObject>>();
            List<string> broken = new List<string>();
            foreach (PilotKeepThing x in st.Things.Values.Where(x => x.Tame).OrderBy(x => x.Id, StringComparer.Ordinal))
            {
                GameObject g = now.TryGetValue(x.Id, out ZDO z) ? Live(z) : null;
                if (g == null) { broken.Add(x.Id + " " + x.Prefab + " (not in the world)"); continue; }
                tames.Add(new KeyValuePair<PilotKeepThing, GameObject>(x, g));
            }

            // The distance is read first and then the order, so the gap measured at the order is the one that
            // is closed, not the one the tame arrived with.
            Dictionary<GameObject, float> was = new Dictionary<GameObject, float>();
            foreach (KeyValuePair<PilotKeepThing, GameObject> pair in tames)
            {
                Tameable tame = pair.Value.GetComponent<Tameable>();
                MonsterAI ai = pair.Value.GetComponent<MonsterAI>();
                if (tame == null || ai == null || !tame.IsTamed())
                {
                    broken.Add(pair.Key.Id + " " + pair.Key.Prefab + " (no longer a tame that takes orders)");
                    continue;
                }
                was[pair.Value] = Vector3.Distance(pair.Value.transform.position, p.transform.position);
                // The order is only given when the tame is not already following the player.
                if (ai.GetFollowTarget() != p.gameObject) tame.Command(p, false);
            }

            yield return new WaitForSeconds(1.5f);
            List<KeyValuePair<PilotKeepThing, GameObject>> following = new List<KeyValuePair<PilotKeepThing, GameObject>>();
            foreach (KeyValuePair<PilotKeepThing, GameObject> pair in tames)
            {
                MonsterAI ai = pair.Value != null ? pair.Value.GetComponent<MonsterAI>() : null;
                // Tames that failed the earlier test are not in was and are skipped here.
                if (ai == null || !was.ContainsKey(pair.Value)) continue;

                if (ai.GetFollowTarget() == p.gameObject) following.Add(pair);
                else broken.Add(pair.Key.Id + " " + pair.Key.Prefab + " (does not follow when told)");
            }

            yield return new WaitForSeconds(6f);
            int approaching = 0;
            foreach (KeyValuePair<PilotKeepThing, GameObject> pair in following)
            {
                // A tame counts as approaching only when it has closed more than 0.5 m: from 10 m,
                // 9.4 m counts and 9.6 m does not. came_closer is only reported and never fails
                // the check.
                if (pair.Value != null && Vector3.Distance(pair.Value.transform.position, p.transform.position) < was[pair.Value] - 0.5f) approaching++;

                // No tame is left ordered to follow at the end of this.
                Tameable tame = pair.Value != null ? pair.Value.GetComponent<Tameable>() : null;
                if (tame != null) tame.Command(p, false);
            }

            c.Put("tames", tames.Count);
            c.Put("follow", following.Count);
            c.Put("came_closer", approaching);
            if (broken.Count > 0) c.Fail(broken.Count + " tame(s) do not follow again: " + Short(broken, 700));
        }

        private static IEnumerator Clean(TestPilot t, TestPilot.Check c, PilotKeepState st, string path)
        {
            // RemoveMarked returns the number of objects removed and reports the tombstones it
            // removed through boxes.
            c.Put("removed", RemoveMarked(out int boxes));
            c.Put("tombstones_removed", boxes);

            // The features go back to the state they arrived in, so nothing the tester switched off stays off
            // for the player's next game, and the file is set aside rather than deleted.
            List<KeyValuePair<string, string>> back = st.Features.Where(f => f.Before.Length > 0).Select(f => new KeyValuePair<string, string>(f.Id, f.Before)).ToList();
            // The safe-keeping setting is restored under its fixed feature id, but only when a
            // previous value was recorded.
            if (st.SafeBefore.Length > 0) back.Add(new KeyValuePair<string, string>("9 - Crafting and inventory/Keep items safe without CysaRa", st.SafeBefore));
            Switch(c, back, "as found");
            yield return new WaitForSecondsRealtime(1.0f);

            // The teleport back to the start runs only when the state recorded one.
            if (st.HasStart) yield return PilotDev5.TeleportNear(st.Start, c, 0f);

            try
            {
                // The file goes into the same folder under its own name plus "-done-" and a local
                // timestamp, and always ends in .txt.
                string kept = Path.Combine(Path.GetDirectoryName(path) ?? "", Path.GetFileNameWithoutExtension(path) + "-done-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".txt");
                File.Move(path, kept);
                c.Put("state_kept_as", kept);
            }
            catch (Exception e) { c.Note("could not set the state file aside: " + e.Message); }
        }

        /// <summary>
        /// The three runs share one new state and depend on their order. ClearGraves expects both
        /// tombstones left by the first two runs to still be there.
        /// </summary>
        private static IEnumerator Graveyard(TestPilot t)
        {
            if (PilotKit.Remote)
            {
                yield return t.Run("keepall1126grave", "solo world", c => c.Skip("the tombstone check runs in a solo world"));
                yield break;
            }
            PilotKeepState st = new PilotKeepState();
            yield return t.Run("keepall1126grave", "a tombstone from another sweep is never read", c => OldGrave(c, st), 120);
            yield return t.Run("keepall1126grave", "the tester's own tombstone is read, checked and fails the phase", c => OwnGrave(t, c, st), 240);
            yield return t.Run("keepall1126grave", "every tombstone with marked items cleared", c => ClearGraves(c), 60);
        }

        private static IEnumerator ClearGraves(TestPilot.Check c)
        {
            c.Put("removed", RemoveMarked(out int graves));
            c.Put("tombstones_removed", graves);
            // The three-second wait comes before the count of tombstones that remain.
            yield return new WaitForSeconds(3.0f);

            int left = MarkedGraves().Count;
            c.Put("tombstones_left", left);
            // At least two removed tombstones are expected, one from each earlier run.
            c.Expect(graves >= 2, "only " + graves + " tombstone(s) with marked items were removed, the old one and the tester's own were both there");
            c.Expect(left == 0, left + " tombstone(s) with marked items are still in the world");
        }

        /// <summary>
        /// Builds a stack of five Resin, credits the current profile as its crafter and tags it
        /// with Mark. Returns null when PilotKit.Make gives nothing.
        /// </summary>
        private static ItemDrop.ItemData GraveItem(string id)
        {
            ItemDrop.ItemData item = PilotKit.Make("Resin", 1);
            if (item == null) return null;
            item.m_stack = 5;
            item.m_crafterID = Game.instance.GetPlayerProfile().GetPlayerID();
            item.m_crafterName = Game.instance.GetPlayerProfile().GetName();
            item.m_customData[Mark] = id;
            return item;
        }
    }
}
