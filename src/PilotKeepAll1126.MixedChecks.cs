/*
 * Checks a run where this game and the server hold different settings. It compares which toggled
 * features are on here, in play and at the server, compares the prefab registries of both sides,
 * and compares them again after a restart. It then picks one item per feature and carries those
 * items in the bag, to see that they survive a wait and a save-and-load. Sides and Registries fill
 * the shared PilotKeepState that Again reads, so they have to run first, and the list from Picks
 * feeds Carry. The other helpers pack counted lines into a ZPackage, read when the world was
 * saved, rebuild an item from a ZDO, choose flat dry ground near the world origin and switch
 * auto-pickup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    internal static partial class PilotKeepAll1126
    {
        /// <summary>
        /// Writes at most MostLines entries, highest count first and ties in ordinal key order, so
        /// the same dictionary always packs the same way. For example, {b:3, a:3, c:5} goes out as
        /// 3, then c 5, a 3, b 3.
        /// </summary>
        private static void WriteLines(ZPackage p, Dictionary<string, int> lines)
        {
            List<KeyValuePair<string, int>> all = lines.OrderByDescending((KeyValuePair<string, int> kv) => kv.Value)
                .ThenBy((KeyValuePair<string, int> kv) => kv.Key, StringComparer.Ordinal).Take(MostLines).ToList();
            // The count written is the trimmed one, not lines.Count, so a reader takes one int and
            // then exactly that many string-int pairs.
            p.Write(all.Count);
            foreach (KeyValuePair<string, int> kv in all)
            {
                p.Write(kv.Key);
                p.Write(kv.Value);
            }
        }

        // When the world the host runs was last written to disk, in ticks;
        // 0 when there is no such world or it cannot be read.
        private static long WorldWritten()
        {
            // Any exception from the host lookup or the file system becomes 0, so callers only
            // need to treat 0 as unknown.
            try
            {
                World w = ZNet.GetWorldIfIsHost();
                if (w == null) return 0;
                long t = 0;
                string dir = w.GetSaveDirectory(w.m_fileSource);
                // The newest last-write time among the files directly in the save folder is kept;
                // subfolders are not looked at.
                if (Directory.Exists(dir)) foreach (string f in Directory.GetFiles(dir)) t = Math.Max(t, File.GetLastWriteTimeUtc(f).Ticks);
                // When the folder is missing or has no files, the database path is tried on its
                // own.
                if (t == 0 && File.Exists(w.GetDBPath())) t = File.GetLastWriteTimeUtc(w.GetDBPath()).Ticks;
                return t;
            }
            catch
            {
                return 0;
            }
        }

        private static string When(long ticks)
        {
            // Reads the ticks as UTC, matching the GetLastWriteTimeUtc values from WorldWritten,
            // and formats them to the millisecond with the invariant culture so the text does not
            // depend on the machine's locale; 0 or less reads as none.
            return ticks <= 0 ? "none" : new DateTime(ticks, DateTimeKind.Utc).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        }

        // The item a ZDO holds, rebuilt from its saved data, with the prefab
        // attached when the scene knows it.
        internal static ItemDrop.ItemData ItemOf(ZDO zdo)
        {
            byte[] b = zdo?.GetByteArray(ZDOVars.s_itemData);
            // A null ZDO leaves b null through the null-conditional call, and data of two bytes or
            // fewer is treated as no item.
            if (b == null || b.Length <= 2) return null;
            ItemDrop.ItemData item = new ItemDrop.ItemData();
            ItemDrop.LoadFromZDO(item, zdo);
            // The drop prefab is looked up by the ZDO's prefab hash and stays null when no scene
            // exists, so callers must allow for an item without one.
            item.m_dropPrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
            return item;
        }

        // The toggled features as this game's settings hold them, as they
        // run in play, and as the server reports them.
        private static void Sides(TestPilot.Check c, PilotKeepMap map, PilotKeepAnswer told, PilotKeepState st)
        {
            List<string> mine = new List<string>();
            List<string> theirs = new List<string>();
            List<string> lies = new List<string>();
            List<string> unknown = new List<string>();
            foreach (PilotKeepFeature f in map.Toggled())
            {
                string here = Value(f.Section, f.Key);
                // Before keeps this game's own setting as read now; On is the value that counts as
                // switched on for this feature.
                f.Before = here;
                // A choice feature counts as on with the non-Off value it already has, else with
                // its first option that is not Off, else with Off itself; a plain switch is on
                // when it reads true. With options Off, Low, High and an empty setting, On becomes
                // Low.
                f.On = f.Choice ? here.Length > 0 && here != "Off" ? here : f.Options.FirstOrDefault((string o) => o != "Off") ?? "Off" : "true";
                st.Features.Add(f);
                if (here != f.On) mine.Add(f.Id + "=" + here);
                // An unset value in play counts as empty text, so it is listed unless the
                // feature's Off value is empty too.
                string there = ConfigSync.EffectiveValue(f.Id) ?? "";
                if (there != f.Off) theirs.Add(f.Id + "=" + there);
                if (told != null)
                {
                    // A server answer that lacks the feature id is only noted below, while one
                    // with a value other than Off fails the check.
                    if (!told.Settings.TryGetValue(f.Id, out string s)) unknown.Add(f.Id);
                    else if (s != f.Off) lies.Add(f.Id + "=" + s);
                }
            }
            // st.Features is added to and never cleared here, so this count includes any features
            // already added to the same state.
            c.Put("features_with_things", st.Features.Count);
            c.Put("megin_features", st.Features.Count(f => FileOf(f.Section, f.Key) != Plugin.Settings));
            c.Put("not_on_here", mine.Count);
            c.Put("not_off_in_play", theirs.Count);
            c.Put("not_off_at_the_server", lies.Count);
            if (unknown.Count > 0)
            {
                c.Put("unknown_at_the_server", Short(unknown, MostFileLines));
                c.Note(unknown.Count + " feature(s) are not known to the server at all: " + Short(unknown, 400));
            }
            if (mine.Count > 0)
            {
                c.Put("not_on_here_list", Short(mine, 3000));
                c.Fail(mine.Count + " feature(s) are not on in this game's own settings, so the lane is not set up as this test needs; write python tools/testpilot/keepall.py features <file> and run isolated.py configure with it as MP_FEATURES: " + Short(mine, 700));
            }
            if (lies.Count > 0)
            {
                c.Put("not_off_at_the_server_list", Short(lies, 3000));
                c.Fail(lies.Count + " feature(s) are not off on the server; write python tools/testpilot/keepall.py features-off <file> and run isolated.py configure server with it as MP_FEATURES: " + Short(lies, 700));
            }
            if (theirs.Count > 0)
            {
                c.Put("not_off_in_play_list", Short(theirs, 3000));
                c.Fail(theirs.Count + " feature(s) are not off in play here, so the server's settings did not reach this game: " + Short(theirs, 700));
            }
            if (told == null) c.Note("the server did not answer, so only this game's side is checked");
        }

        // The item, piece, creature or object registries on the two sides,
        // compared by name and by kind; effect prefabs are never saved, so
        // differences among them are only noted.
        private static void Registries(TestPilot t, TestPilot.Check c, Dictionary<string, string> here, PilotKeepAnswer told, PilotKeepState st, string phase)
        {
            // This side's registry goes into the state before the server check, so Again has it
            // even when the server did not answer.
            if (st != null) foreach (KeyValuePair<string, string> kv in here) st.Registered[kv.Key] = kv.Value;
            c.Put("registered_here", here.Count);
            c.Put("megin_here", here.Keys.Count(n => n.StartsWith("MPL_", StringComparison.Ordinal)));
            if (told == null)
            {
                c.Fail("the server did not answer, so its registry is unknown. The server needs BepInEx/config/cysara-testpilot.flag holding -mptest-serve before it starts, and the test character on the adminlist.txt in its save folder; docs/KEEPALL-MIXED.md has the commands");
                return;
            }
            // RegisteredOff is filled only when the server answered, and Again skips its server
            // comparison while it is empty.
            if (st != null) foreach (KeyValuePair<string, string> kv in told.Kinds) st.RegisteredOff[kv.Key] = kv.Value;
            c.Put("registered_at_the_server", told.Kinds.Count);
            List<string> mineOnly = here.Keys.Where((string n) => !told.Kinds.ContainsKey(n)).OrderBy((string n) => n, StringComparer.Ordinal).ToList();
            List<string> theirsOnly = told.Kinds.Keys.Where((string n) => !here.ContainsKey(n)).OrderBy((string n) => n, StringComparer.Ordinal).ToList();
            // Names known on both sides whose kinds differ are turned into descriptive text here
            // and sorted ordinally.
            List<string> different = here.Where((KeyValuePair<string, string> kv) => told.Kinds.TryGetValue(kv.Key, out string k) && k != kv.Value)
                .Select((KeyValuePair<string, string> kv) => kv.Key + " " + kv.Value + " here, " + told.Kinds[kv.Key] + " there").OrderBy((string n) => n, StringComparer.Ordinal).ToList();
            // Only one-sided names whose kind PilotKeepMap.Savable accepts count as losses; the
            // rest feed the note further down.
            List<string> lostHere = mineOnly.Where((string n) => PilotKeepMap.Savable(here[n])).ToList();
            List<string> lostTheirs = theirsOnly.Where((string n) => PilotKeepMap.Savable(told.Kinds[n])).ToList();
            c.Put("only_here", mineOnly.Count);
            c.Put("only_at_the_server", theirsOnly.Count);
            c.Put("kind_differs", different.Count);
            List<string> lines = new List<string> { "side\tprefab\tkind" };
            lines.AddRange(mineOnly.Select((string n) => "only here\t" + n + "\t" + here[n]));
            lines.AddRange(theirsOnly.Select((string n) => "only at the server\t" + n + "\t" + told.Kinds[n]));
            lines.AddRange(different.Select((string n) => "kind differs\t" + n + "\t"));
            Table(t, c, "registries-" + phase, lines);
            if (lostHere.Count > 0)
            {
                c.Put("kept_only_here", Short(lostHere, 3000));
                c.Fail(lostHere.Count + " item(s), piece(s), creature(s) or object(s) are registered in this game but not on the server, so the server deletes any it loads: " + Short(lostHere, 700));
            }
            if (lostTheirs.Count > 0)
            {
                c.Put("kept_only_at_the_server", Short(lostTheirs, 3000));
                c.Fail(lostTheirs.Count + " item(s), piece(s), creature(s) or object(s) are registered on the server but not in this game, so this game cannot show them: " + Short(lostTheirs, 700));
            }
            // The noted number is every one-sided name minus the savable ones. With 5 one-sided
            // names of which 3 are savable, 2 are noted.
            if (mineOnly.Count + theirsOnly.Count > lostHere.Count + lostTheirs.Count) c.Note((mineOnly.Count + theirsOnly.Count - lostHere.Count - lostTheirs.Count) + " effect prefab(s) differ between the two; effects are never saved, so nothing is lost");
            if (different.Count > 0) c.Note(different.Count + " prefab(s) are a different kind of thing on each side: " + Short(different, 400));
        }

        // A second look at the lists: nothing registered in the first launch
        // has gone since, in this game and on the server.
        private static void Again(TestPilot.Check c, PilotKeepState st, PilotKeepAnswer told)
        {
            // The registry is scanned afresh and each name remembered by Registries is looked for
            // in it; names added since then are not reported.
            Dictionary<string, string> here = PilotKeepScan.Kinds();
            List<string> missing = st.Registered.Keys.Where((string n) => !here.ContainsKey(n)).OrderBy((string n) => n, StringComparer.Ordinal).ToList();
            c.Put("gone_here_since_the_first_launch", missing.Count);
            if (missing.Count > 0) c.Note(missing.Count + " prefab(s) registered here in the first launch are missing now: " + Short(missing, 400));
            // The server is compared only when it answered now and Registries recorded its list
            // earlier.
            if (told != null && st.RegisteredOff.Count > 0)
            {
                List<string> gone = st.RegisteredOff.Keys.Where((string n) => !told.Kinds.ContainsKey(n)).OrderBy((string n) => n, StringComparer.Ordinal).ToList();
                c.Put("gone_at_the_server_since_the_first_launch", gone.Count);
                if (gone.Count > 0) c.Note(gone.Count + " prefab(s) registered on the server in the first launch are missing after its restart: " + Short(gone, 400));
            }
        }

        // One item for each feature that has one, reused across features only
        // when the feature has no other. Returns the pairs, features with no
        // item of their own are noted.
        private static List<KeyValuePair<string, string>> Picks(TestPilot t, TestPilot.Check c, PilotKeepMap map, PilotKeepAnswer told, PilotKeepState st)
        {
            List<KeyValuePair<string, string>> trials = new List<KeyValuePair<string, string>>();
            HashSet<string> used = new HashSet<string>(StringComparer.Ordinal);
            HashSet<string> stacks = new HashSet<string>(StringComparer.Ordinal);
            List<string> none = new List<string>();
            List<string> conjured = new List<string>();
            List<string> shared = new List<string>();
            List<string> lines = new List<string> { "feature\titem\tat the server" };
            // An item not yet used and not stacking with one already picked;
            // among those, one the server does not know comes first, then one
            // that can be equipped, then any.
            Func<string, bool> free = (string n) => !used.Contains(n) && (Stacks(n) == null || !stacks.Contains(Stacks(n)));
            foreach (PilotKeepFeature f in map.Toggled())
            {
                // Candidates are the feature's things that the map marks as items and that
                // ObjectDB can build, so ObjectDB.instance has to be set.
                List<string> group = f.Things.Where((string n) => map.Kinds.TryGetValue(n, out string k) && k == "item" && ObjectDB.instance.GetItemPrefab(n) != null).ToList();
                List<string> real = group.Where((string n) => !IsConjured(n)).ToList();
                // A feature whose candidates are all conjured goes to conjured and one with no
                // candidates goes to none; neither gets a trial.
                if (real.Count == 0)
                {
                    (group.Count > 0 ? conjured : none).Add(f.Id);
                    continue;
                }
                // The three searches run in order and each uses free, so an item missing at the
                // server is preferred only when the server answered. When all three fail, the
                // feature's items are taken or stack with a pick, and the feature is listed as
                // shared.
                string item = real.FirstOrDefault((string n) => free(n) && told != null && !told.Kinds.ContainsKey(n))
                              ?? real.FirstOrDefault((string n) => free(n) && Equipable(n))
                              ?? real.FirstOrDefault(free);
                if (item == null)
                {
                    shared.Add(f.Id);
                    continue;
                }
                // Marking the item and its stack name as used keeps later features from picking it
                // or anything that would merge with it.
                used.Add(item);
                string m = Stacks(item);
                if (m != null) stacks.Add(m);
                trials.Add(new KeyValuePair<string, string>(f.Id, item));
                // Any claims on the picked item are kept in st.Claims, keyed by the item.
                if (map.Claims.TryGetValue(item, out List<string> who)) st.Claims[item] = who;
                lines.Add(f.Id + "\t" + item + "\t" + (told == null ? "unknown" : told.Kinds.ContainsKey(item) ? "registered" : "missing"));
            }
            Table(t, c, "mixedpicks", lines);
            c.Put("features_with_an_item", trials.Count);
            c.Put("distinct_items", used.Count);
            c.Put("megin_items", trials.Count(kv => kv.Value.StartsWith("MPL_", StringComparison.Ordinal)));
            c.Put("features_without_items", none.Count);
            if (conjured.Count > 0)
            {
                c.Put("features_with_only_conjured_items", Short(conjured, 1000));
                c.Note(conjured.Count + " feature(s) only have conjured Megin items, which vanish by design, so none of theirs is carried or dropped");
            }
            if (shared.Count > 0)
            {
                c.Put("features_sharing_items", Short(shared, 1000));
                c.Note(shared.Count + " feature(s) only have items already picked for another feature, or items that would stack with one on the ground or in the bag, so they share that one");
            }
            // No trials fails the check, but the empty list is still returned.
            c.Expect(trials.Count > 0, "no feature has an item to carry and drop");
            return trials;
        }

        // What a thing of a prefab stacks with: its shared name, or nothing
        // when it does not stack at all.
        private static string Stacks(string prefab)
        {
            GameObject g = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop d = g != null ? g.GetComponent<ItemDrop>() : null;
            // Only items with a stack size above 1 give a key. A null shared name becomes empty
            // text, so all such items share one key.
            return d != null && d.m_itemData.m_shared.m_maxStackSize > 1 ? d.m_itemData.m_shared.m_name ?? "" : null;
        }

        // The picked items carried in the bag, a bagful per round: each has
        // to be there unchanged after a wait, and again after the bag is
        // saved and loaded into a second inventory.
        private static IEnumerator Carry(TestPilot t, TestPilot.Check c, List<KeyValuePair<string, string>> picks)
        {
            Player p = PilotKit.Me;
            // ClearBagBut is given rings and coins as the items to spare, and everything is
            // unequipped before the free slots are counted.
            PilotKit.ClearBagBut((ItemDrop.ItemData i) => LanternRing.IsRing(i) || PilotKit.IsCoins(i));
            p.UnequipAllItems();
            // room is counted once and sets the round size: with 10 picks and 4 free slots, start
            // takes 0, 4 and 8, so three rounds carry 4, 4 and 2 items.
            int room = PilotKit.Bag.GetEmptySlots();
            if (!c.Expect(room > 0, "the bag has no free slot")) yield break;
            Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.Ordinal);
            List<string> hard = new List<string>();
            List<string> soft = new List<string>();
            int carried = 0;
            int kept = 0;
            int rounds = 0;
            for (int start = 0; start < picks.Count; start += room)
            {
                rounds++;
                List<PilotKeepItem> wants = new List<PilotKeepItem>();
                for (int i = start; i < Math.Min(picks.Count, start + room); i++)
                {
                    // Ids use the pick's overall index (mb000, mb001 and so on), so they stay
                    // unique across rounds.
                    string id = "mb" + i.ToString("000", CultureInfo.InvariantCulture);
                    ItemDrop.ItemData prepared = MakeItem(picks[i].Value, id, i, counts);
                    // A pick that cannot be built or added is a problem but does not count as
                    // carried.
                    if (prepared == null || !PilotKit.Bag.AddItem(prepared))
                    {
                        hard.Add(id + " " + picks[i].Value + ": could not be put in the bag");
                        continue;
                    }
                    wants.Add(Record(prepared, "bag"));
                    carried++;
                }
                // The wait runs in real time, so a changed time scale does not shorten it.
                yield return new WaitForSecondsRealtime(8f);
                Dictionary<string, ItemDrop.ItemData> live = new Dictionary<string, ItemDrop.ItemData>(StringComparer.Ordinal);
                Dictionary<string, string> drops = new Dictionary<string, string>(StringComparer.Ordinal);
                Collect(PilotKit.Bag, "bag", live, drops);
                // And as the save sees it, in a second inventory loaded from
                // what the bag wrote.
                ZPackage saved = new ZPackage();
                // Saving the bag and loading those bytes into a new inventory of the same size
                // shows what a save keeps, without touching the bag itself.
                PilotKit.Bag.Save(saved);
                Inventory reread = new Inventory(Mark, null, PilotKit.Bag.GetWidth(), PilotKit.Bag.GetHeight());
                reread.Load(new ZPackage(saved.GetArray()));
                Dictionary<string, ItemDrop.ItemData> read = new Dictionary<string, ItemDrop.ItemData>(StringComparer.Ordinal);
                Dictionary<string, string> kept1 = new Dictionary<string, string>(StringComparer.Ordinal);
                Collect(reread, "bag", read, kept1);
                foreach (PilotKeepItem want in wants)
                {
                    // before lets the loop tell whether this item added a problem; only items that
                    // add none count as kept.
                    int before = hard.Count;
                    if (!live.TryGetValue(want.Id, out ItemDrop.ItemData a))
                        hard.Add(want.Id + " " + want.Prefab + ": gone from the bag within " + 8f.ToString("0", CultureInfo.InvariantCulture) + " s with the server's settings");
                    else Item(want, a, drops[want.Id], hard, soft);
                    if (!read.TryGetValue(want.Id, out ItemDrop.ItemData b))
                    {
                        // An item already missing from the live bag is not reported a second time
                        // as lost in the save.
                        if (live.ContainsKey(want.Id)) hard.Add(want.Id + " " + want.Prefab + ": lost when the bag is saved and loaded");
                    }
                    else Item(want, b, kept1[want.Id], hard, soft);
                    if (hard.Count == before) kept++;
                }
                // The next round's bag is empty, so this one's goes before it
                // fills again.
                foreach (ItemDrop.ItemData x in PilotKit.Bag.GetAllItems().ToList())
                    if (x.m_customData != null && x.m_customData.ContainsKey(Mark))
                    {
                        // Only items carrying Mark in their custom data are removed, so rings and
                        // coins stay; equipped ones are unequipped first.
                        if (x.m_equipped) p.UnequipItem(x, false);
                        PilotKit.Bag.RemoveItem(x);
                    }
                yield return null;
            }
            c.Put("bag_room", room);
            c.Put("rounds", rounds);
            c.Put("carried", carried);
            // Shown as kept against carried, for example 7/8.
            c.Put("kept", kept + "/" + carried);
            c.Put("notes", soft.Count);
            foreach (KeyValuePair<string, int> kv in counts) c.Put("data_" + kv.Key, kv.Value);
            if (soft.Count > 0) c.Put("notes_list", Short(soft, 3000));
            Table(t, c, "mixedbag", hard.Select((string h) => "problem\t" + h).Concat(soft.Select((string s) => "note\t" + s)));
            if (hard.Count > 0)
            {
                c.Put("problems_list", Short(hard, 4000));
                c.Fail(hard.Count + " carried item(s) lost or changed while this game plays by the server's settings: " + Short(hard, 900));
            }
        }

        /// <summary>
        /// Searches a 9 by 9 grid of points 3 apart, from -12 to 12 in world x and z, for the
        /// flattest dry square of side twice half, and returns the best point at terrain height.
        /// </summary>
        private static Vector3 DropGround(TestPilot.Check c, float half)
        {
            WorldGenerator g = WorldGenerator.instance;
            if (g == null)
            {
                c.Note("no world generator, the items go down where the tester stands");
                return PilotKit.Me.transform.position;
            }
            // Without a zone system the water level is taken as 30.
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            Vector3 best = Vector3.zero;
            float score = float.MaxValue;
            float spread = 0;
            bool dry = false;
            for (float ox = -12; ox <= 12; ox += 3)
                for (float oz = -12; oz <= 12; oz += 3)
                {
                    float minE = float.MaxValue;
                    float maxE = float.MinValue;
                    bool isDry = true;
                    // Heights are sampled every 2 units. x runs 8 past half so that a strip beyond
                    // the square is checked for water, but only samples inside the square count
                    // toward the height spread.
                    for (float x = -half; x <= half + 8 + 0.01f; x += 2)
                        for (float z = -half; z <= half + 0.01f; z += 2)
                        {
                            float e = g.GetHeight(ox + x, oz + z);
                            // A sample less than 1 above the water level marks the place as wet.
                            if (e < water + 1) isDry = false;
                            if (x > half + 0.01f) continue;
                            minE = Mathf.Min(minE, e);
                            maxE = Mathf.Max(maxE, e);
                        }
                    // The score is the height spread plus 0.05 per unit of distance from the
                    // origin, plus 1000 when wet, so a dry place wins unless its spread is near
                    // 1000. With a spread of 0.6 at offset (3, 0), the score is 0.6 + 0.15 = 0.75.
                    float s = (maxE - minE) + 0.05f * Mathf.Sqrt(ox * ox + oz * oz) + (isDry ? 0 : 1000);
                    if (s < score)
                    {
                        score = s;
                        spread = maxE - minE;
                        dry = isDry;
                        // The returned height is the terrain at the grid point itself, not the
                        // lowest or highest sample around it.
                        best = new Vector3(ox, g.GetHeight(ox, oz), oz);
                    }
                }
            c.Put("drop_ground", best.ToString("F0"));
            c.Put("drop_ground_spread", PilotKit.F(spread));
            if (!dry) c.Note("no dry ground in the middle of the world, some items go down in water");
            return best;
        }

        // Sets the player's auto-pickup switch and returns what it was.
        internal static bool AutoPickup(bool on)
        {
            Player p = PilotKit.Me;
            // With no player nothing is set, and true is returned as the previous value.
            if (p == null) return true;
            // The field is reached by name through Harmony's Traverse rather than by direct member
            // access.
            Traverse f = Traverse.Create(p).Field("m_enableAutoPickup");
            bool was = f.GetValue<bool>();
            f.SetValue(on);
            return was;
        }
    }
}
