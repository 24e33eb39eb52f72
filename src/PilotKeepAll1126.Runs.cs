/*
 * Runs the save-and-reload check. The first run spawns every registered creature on the test
 * ground, tries equipping each marked bag item and uses each piece and object. It then saves the
 * world and writes a snapshot of every marked thing, its ZDO data and where each marked item lies.
 * Later runs wait for the recorded spots' zones to load and compare what is registered now against
 * the snapshot. Static state ties the steps together: EquipsInA and UseInA are filled by Baseline
 * and read by Settle, and the death counters set by SinceNow decide which deaths TakeDeaths
 * copies.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    internal static partial class PilotKeepAll1126
    {
        // ------------------------------------------------------------------------------------------- spawning

        private static IEnumerator SpawnCreatures(TestPilot.Check c, PilotKeepState st, PilotKeepMap map,
            Dictionary<string, PilotKeepMade> made)
        {
            // Creature prefabs are sorted ordinally, so index i, and the id built from it, comes
            // out the same for the same set of names on every run.
            var kinds = map.Kinds.Where(kv => kv.Value == "creature").Select(kv => kv.Key)
                .OrderBy(s => s, StringComparer.Ordinal).ToList();
            int tamed = 0, peaceful = 0;
            var failed = new List<string>();
            for (int i = 0; i < kinds.Count; i++)
            {
                string name = kinds[i];
                // Creatures stand on a grid seven wide and 6 apart, starting at -44 on x and -16
                // on z from the area and stepping back one row every seven; for example, i = 9
                // gives column 2 and row 1, an offset of (-32, 0, -22).
                Vector3 at = st.Area + new Vector3(-44f + i % 7 * 6f, 0f, -16f - i / 7 * 6f);
                at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.5f;
                // The id is "c" plus a three-digit index, so i = 7 gives "c007"; the same id is
                // marked on the ZDO and used as the key in made.
                string id = "c" + i.ToString("000", CultureInfo.InvariantCulture);
                GameObject go = null;
                try
                {
                    go = PilotKit.Spawn(name, at, 2);
                    MarkZdo(go, id);
                }
                catch (Exception e) { failed.Add(name + " (" + e.Message + ")"); }
                // A null object, whether returned or left behind by a throw, skips the creature
                // without an entry in made.
                if (go == null) { failed.Add(name); continue; }

                // The entry goes into made before the frame yield, so Settle records the creature
                // even if taming later fails.
                made[id] = new PilotKeepMade { Id = id, Kind = "creature", Prefab = name, Go = go, Moves = true };
                yield return null;              // let its Awake, Start and ZNetView run once

                if (go == null) continue;       // died between the spawn and here
                var tame = go.GetComponent<Tameable>();
                var ch = go.GetComponent<Character>();
                try
                {
                    // A creature with a Tameable is tamed through its Tame method called by
                    // reflection and given the text "Keep" plus its index; one with only a
                    // Character is just flagged tamed and counted as peaceful.
                    if (tame != null) { Traverse.Create(tame).Method("Tame").GetValue(); tame.SetText("Keep" + i.ToString(CultureInfo.InvariantCulture)); tamed++; }
                    else if (ch != null) { ch.SetTamed(true); peaceful++; }
                    var ai = go.GetComponent<BaseAI>(); if (ai != null) ai.enabled = false;   // nothing running and stirring on its own
                }
                catch (Exception e) { failed.Add(name + " taming (" + e.Message + ")"); }

                go = null;  // from here the creature is the world's: this run never destroys it
            }

            c.Put("creatures", kinds.Count);
            c.Put("tamed", tamed);
            c.Put("made_peaceful", peaceful);
            if (failed.Count > 0)
            {
                // The stored value holds the list cut by MostFileLines, while the failure message
                // carries a shorter cut of the same list.
                c.Put("failed", Short(failed, MostFileLines));
                c.Fail(failed.Count + " creature(s) could not be spawned or tamed: " + Short(failed, 700));
            }
        }

        private static IEnumerator Baseline(TestPilot.Check c, Dictionary<string, PilotKeepMade> made)
        {
            var p = PilotKit.Me;
            // Both sets are cleared so that a repeated baseline starts empty; Settle reads them
            // when it records items and things.
            EquipsInA.Clear();
            UseInA.Clear();

            // Wear everything that equips, one at a time, unequipping between.
            var bag = PilotKit.Bag;
            int equips = 0;
            // ToList copies the bag first, so equipping and unequipping cannot change the
            // collection being walked.
            foreach (var it in bag.GetAllItems().ToList())
            {
                // Only items carrying the Mark key and able to be equipped are tried, and the
                // value under Mark is the item's recorded id.
                if (it.m_customData == null || !it.m_customData.ContainsKey(Mark) || !it.IsEquipable()) continue;
                if (TryEquip(p, it)) { equips++; EquipsInA.Add(it.m_customData[Mark]); }
                yield return null;
            }
            c.Put("bag_items_that_equip", equips);

            // Use every piece and object, one at a time.
            int used = 0;
            // Creatures are left out; only pieces and objects are used, over a copied list.
            foreach (var m in made.Values.Where(x => x.Kind == "piece" || x.Kind == "object").ToList())
            {
                if (m.Go == null) continue;
                string flags = "";
                // Use runs as a nested coroutine and returns its flags through the callback,
                // because an iterator cannot return a value.
                yield return Use(m.Go, p, f => flags = f);
                // Every live piece or object gets an entry, even an empty one; used counts only
                // those with at least one flag.
                UseInA[m.Id] = flags;
                if (flags.Length > 0) used++;
            }
            c.Put("things_with_a_use", used);
        }

        private static bool TryEquip(Player p, ItemDrop.ItemData it)
        {
            try
            {
                // Starting with nothing equipped means success reflects this item alone, and
                // unequipping afterwards leaves the next item the same bare start.
                p.UnequipAllItems();
                // An item counts only when EquipItem reports success and the player also reports
                // it as equipped.
                bool ok = p.EquipItem(it, false) && p.IsItemEquiped(it);
                p.UnequipItem(it, false);
                return ok;
            }
            catch (Exception e) { TestPilot.Log("equipping " + (it.m_dropPrefab?.name ?? "?") + " threw: " + e.Message); return false; }
        }

        // One flag per thing: 'h' for a hover text, 'c' for a container with an inventory, 'd' for a door
        // that opened and was closed again.
        private static IEnumerator Use(GameObject go, Player p, Action<string> done)
        {
            var flags = new StringBuilder();
            // The search stops at the first Hoverable with non-empty text, so at most one 'h' is
            // added; a chest with hover text gives "hc".
            try { foreach (var h in go.GetComponentsInChildren<Hoverable>()) if (!string.IsNullOrEmpty(h.GetHoverText())) { flags.Append('h'); break; } }
            catch (Exception e) { TestPilot.Log("hover text of " + go.name + " threw: " + e.Message); }

            var box = go.GetComponentInChildren<Container>();
            if (box != null && box.GetInventory() != null) flags.Append('c');

            var door = go.GetComponentInChildren<Door>();
            var nv = door != null ? door.GetComponent<ZNetView>() : null;
            // The door is tried only when its ZNetView is valid, because its state is read from
            // that view's ZDO.
            if (door != null && nv != null && nv.IsValid())
            {
                // The state under StateHash is read before interacting, so a change can be
                // detected after the 0.3 second wait.
                int before = nv.GetZDO().GetInt(StateHash, 0);
                bool asked = false;
                try { asked = door.Interact(p, false, false); }
                catch (Exception e) { TestPilot.Log("door " + go.name + " threw: " + e.Message); }
                yield return new WaitForSeconds(0.3f);
                // 'd' needs both a true Interact result and a changed state; the object and view
                // are checked again because either can be gone after the wait.
                if (asked && go != null && nv.IsValid() && nv.GetZDO().GetInt(StateHash, 0) != before)
                {
                    flags.Append('d');
                    // After a 1.6 second wait the door is interacted with once more to close it,
                    // with another 0.3 seconds given for that to take effect.
                    yield return new WaitForSeconds(1.6f);
                    try { if (go != null && nv.IsValid()) door.Interact(p, false, false); }
                    catch (Exception e) { TestPilot.Log("closing door " + go.name + " threw: " + e.Message); }
                    yield return new WaitForSeconds(0.3f);
                }
            }
            // done is reached even when the hover text or the door threw, so the caller always
            // receives a string.
            done(flags.ToString());
        }

        // -------------------------------------------------------------------------------------- run A, save

        private static IEnumerator Settle(TestPilot t, TestPilot.Check c, PilotKeepState st, PilotKeepMap map,
            Dictionary<string, PilotKeepMade> made, string path)
        {
            // The world and the player profile are saved, then the check waits 12 seconds of real
            // time, which scaled game time does not affect.
            ZNet.instance.Save(true, false, false);
            Game.instance.SavePlayerProfile(true, false);
            yield return new WaitForSecondsRealtime(12f);

            var now = Marked();

            // The keys read from each ZDO are the map's key names plus the Vanilla set, compared
            // ordinally.
            var known = new HashSet<string>(map.KeyNames, StringComparer.Ordinal);
            known.UnionWith(Vanilla);

            foreach (var e in made.Values.OrderBy(x => x.Id, StringComparer.Ordinal))
            {
                // A made entry with no marked ZDO now goes to Gone as its id, kind and prefab, and
                // no thing is recorded for it.
                if (!now.TryGetValue(e.Id, out var zdo)) { st.Gone.Add(e.Id + " " + e.Kind + " " + e.Prefab); continue; }
                // Tame can only be true when the object is loaded; a thing whose ZDO exists but
                // has no live object is recorded as not tame.
                var go = Live(zdo);
                var thing = new PilotKeepThing
                {
                    Id = e.Id, Kind = e.Kind, Prefab = e.Prefab, At = zdo.GetPosition(), Moves = e.Moves,
                    Tame = go != null && go.GetComponent<Tameable>() != null && go.GetComponent<Tameable>().IsTamed(),
                    Use = UseInA.TryGetValue(e.Id, out var use) ? use : "",
                };
                foreach (var kv in ZdoData(zdo, known)) thing.Data[kv.Key] = kv.Value;
                st.Things[thing.Id] = thing;
            }
            // Each marked item found in the bag or in a marked chest is recorded with its place,
            // and is flagged as equipping if the baseline managed to equip it.
            foreach (var kv in Holding(now, out var where))
            {
                var item = Record(kv.Value, where[kv.Key]);
                item.Equips = EquipsInA.Contains(item.Id);
                st.Items[item.Id] = item;
            }
            // PutInA ids found in neither the bag nor a chest are added to Gone as the id, "item"
            // and the stored value.
            foreach (var kv in PutInA.OrderBy(k => k.Key, StringComparer.Ordinal))
                if (!st.Items.ContainsKey(kv.Key)) st.Gone.Add(kv.Key + " item " + kv.Value);

            foreach (var kv in map.Kinds) st.Registered[kv.Key] = kv.Value;
            foreach (var kv in map.Claims) st.Claims[kv.Key] = kv.Value;

            // TakeDeaths gets a null path so it does not save on its own; the next line saves the
            // whole snapshot once.
            TakeDeaths(st, null);
            st.Save(path);

            // An id counts as uncovered when it begins with "b" and was not recorded in the bag.
            Deaths(c, st, PutInA.Keys.Count(id => id.StartsWith("b", StringComparison.Ordinal)
                && (!st.Items.TryGetValue(id, out var idx) || idx.Where != "bag")));
            c.Put("state_file", path);
            c.Put("things", st.Things.Count);
            c.Put("items", st.Items.Count);
            c.Put("bag_items", st.Items.Values.Count(i => i.Where == "bag"));
            c.Put("tames", st.Things.Values.Count(x => x.Tame));
            c.Put("gone_with_features_on", st.Gone.Count);
            if (st.Gone.Count > 0)
            {
                c.Put("gone", Short(st.Gone, 3000));
                c.Note(st.Gone.Count + " thing(s) were gone within seconds with every feature on, so they are left out of the comparison: "
                    + Short(st.Gone, 400));
            }
            c.Expect(st.Things.Count > 0 && st.Items.Count > 0, "nothing was recorded, made " + made.Count);
        }

        // Every key `keys` names that the thing holds, read by hash straight from its ZDO's extra data.
        private static Dictionary<string, string> ZdoData(ZDO zdo, HashSet<string> keys)
        {
            var d = new Dictionary<string, string>(StringComparer.Ordinal);
            var uid = zdo.m_uid;
            foreach (var key in keys)
            {
                // Each key is looked up by its stable hash, and the mark's own hash is skipped.
                int h = key.GetStableHashCode();
                if (h == MarkHash) continue;
                // Each value type is checked separately, so a key stored under two types gives two
                // entries with different prefixes; floats keep two decimals and vectors one.
                if (ZDOExtraData.GetString(uid, h, out var s)) d["s:" + key] = s;
                if (ZDOExtraData.GetInt(uid, h, out var i)) d["i:" + key] = i.ToString(CultureInfo.InvariantCulture);
                if (ZDOExtraData.GetLong(uid, h, out var l)) d["l:" + key] = l.ToString(CultureInfo.InvariantCulture);
                if (ZDOExtraData.GetFloat(uid, h, out var f)) d["f:" + key] = f.ToString("0.00", CultureInfo.InvariantCulture);
                if (ZDOExtraData.GetVec3(uid, h, out var v)) d["v:" + key] = v.ToString("F1");
            }
            return d;
        }

        // Where each recorded item currently is: in the tester's bag or in one of the marked chests.
        private static Dictionary<string, ItemDrop.ItemData> Holding(Dictionary<string, ZDO> marked, out Dictionary<string, string> where)
        {
            var held = new Dictionary<string, ItemDrop.ItemData>(StringComparer.Ordinal);
            where = new Dictionary<string, string>(StringComparer.Ordinal);

            // The bag is read only while a player exists; an id found both there and in a chest
            // ends up with the chest, because chests are read last.
            if (PilotKit.Me != null)
                foreach (var it in PilotKit.Bag.GetAllItems())
                    if (it.m_customData != null && it.m_customData.TryGetValue(Mark, out var id)) { held[id] = it; where[id] = "bag"; }

            foreach (var kv in marked)
            {
                // Only marked ids starting with "chest" are treated as holders of items.
                if (!kv.Key.StartsWith("chest", StringComparison.Ordinal)) continue;
                var inv = ChestInventory(kv.Value);
                if (inv == null) continue;
                foreach (var it in inv.GetAllItems())
                    if (it.m_customData != null && it.m_customData.TryGetValue(Mark, out var id)) { held[id] = it; where[id] = kv.Key; }
            }
            return held;
        }

        // -------------------------------------------------------------------------------- deaths and graves

        private static void SinceNow()
        {
            // The current lengths of the death watch's lists are stored, so a later TakeDeaths
            // copies only entries added after this call.
            _deathsTaken = PilotDeathWatch.Told.Count;
            _gravesTaken = PilotDeathWatch.Graves.Count;
        }

        // Carries this launch's deaths and tombstones into a snapshot, and saves the snapshot when one lands.
        private static void TakeDeaths(PilotKeepState st, string path)
        {
            // The count before copying tells whether anything new arrived; saving happens only
            // then and only when a path is given.
            int was = st.Deaths.Count + st.Graves.Count;
            while (_deathsTaken < PilotDeathWatch.Told.Count) st.Deaths.Add(PilotDeathWatch.Told[_deathsTaken++]);
            while (_gravesTaken < PilotDeathWatch.Graves.Count) st.Graves.Add(PilotDeathWatch.Graves[_gravesTaken++]);
            if (path == null || st.Deaths.Count + st.Graves.Count == was) return;
            // A failed save is logged rather than thrown, so the caller carries on.
            try { st.Save(path); }
            catch (Exception e) { TestPilot.Log("the keep everything state could not take the tester's deaths: " + e.Message); }
        }

        // The marked items lying in the tombstones the recorded deaths left, found by prefab and grave key.
        private static Dictionary<string, ItemDrop.ItemData> Graves(PilotKeepState st, bool reload)
        {
            var found = new Dictionary<string, ItemDrop.ItemData>(StringComparer.Ordinal);
            // Without at least one recorded death and one recorded grave there is nothing to
            // search for.
            if (st == null || st.Deaths.Count == 0 || st.Graves.Count == 0) return found;

            var mine = new HashSet<string>(st.Graves, StringComparer.Ordinal);
            // The ZDO manager's object dictionary is read by reflection and copied with ToList
            // before it is walked.
            var dict = Traverse.Create(ZDOMan.instance).Field("m_objectsByID").GetValue<Dictionary<ZDOID, ZDO>>();
            if (dict == null) return found;

            foreach (var z in dict.Values.ToList())
            {
                if (z == null || z.GetPrefab() != GraveHash) continue;
                // A tombstone counts only when its grave key is one of the recorded graves.
                if (!mine.Contains(z.GetString(GraveKeyHash, ""))) continue;
                var inv = ChestInventory(z, reload);
                if (inv == null) continue;
                foreach (var it in inv.GetAllItems())
                    if (it.m_customData != null && it.m_customData.TryGetValue(Mark, out var id)) found[id] = it;
            }
            return found;
        }

        private static void Deaths(TestPilot.Check c, PilotKeepState st, int uncovered)
        {
            c.Put("tester_deaths", st.Deaths.Count);
            c.Put("tester_deaths_this_launch", PilotDeathWatch.Deaths);
            // Any recorded death fails the check, because items the tester carried may have been
            // scattered.
            if (st.Deaths.Count == 0) return;

            string last = st.Deaths[st.Deaths.Count - 1];
            c.Put("tester_death", last);
            c.Put("tester_tombstones", st.Graves.Count);
            c.Fail("the tester died " + st.Deaths.Count + " time(s) in this sweep, so " + uncovered + " bag item(s) "
                + "were not covered by this phase; run the sweep again. Last death: " + TestPilot.Short(last, MostLines));
        }

        // A ZDO's inventory: the live container's own when it is loaded and no reload is asked for, otherwise
        // the ZDO's saved items read into a throwaway inventory, after saving the live container first.
        private static Inventory ChestInventory(ZDO zdo, bool reload = false)
        {
            var go = Live(zdo);
            var box = go != null ? go.GetComponent<Container>() : null;
            var inv = box != null ? box.GetInventory() : null;
            // A loaded container's own inventory is returned directly unless a reload is asked
            // for.
            if (inv != null && !reload) return inv;

            // The live container is saved first, so the ZDO bytes read next match its current
            // content.
            if (inv != null) Traverse.Create(box).Method("Save").GetValue();

            byte[] bytes = zdo.GetByteArray(ZDOVars.s_items);
            var prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            var src = prefab != null ? prefab.GetComponent<Container>() : null;
            // Null is returned when the ZDO holds no items or no size can be found from either the
            // live container or the prefab.
            if (bytes == null || (inv == null && src == null)) return null;
            // Size comes from the live inventory when there is one, otherwise from the prefab's
            // Container width and height.
            var read = new Inventory(Mark, null, inv != null ? inv.GetWidth() : src.m_width, inv != null ? inv.GetHeight() : src.m_height);
            read.Load(new ZPackage(bytes));
            return read;
        }

        private static PilotKeepItem Record(ItemDrop.ItemData it, string where)
        {
            var item = new PilotKeepItem
            {
                Id = it.m_customData[Mark], Where = where, X = it.m_gridPos.x, Y = it.m_gridPos.y,
                Prefab = it.m_dropPrefab?.name ?? "", Stack = it.m_stack, Quality = it.m_quality,
                Variant = it.m_variant, WorldLevel = it.m_worldLevel, Durability = Mathf.Round(it.m_durability * 10f) / 10f,
                Crafter = it.m_crafterID, CrafterName = it.m_crafterName ?? "",
            };
            // All custom data is copied, the mark included, with null values stored as empty
            // strings.
            foreach (var kv in it.m_customData) item.Custom[kv.Key] = kv.Value ?? "";
            return item;
        }

        // ------------------------------------------------------------------------------------------- run B/C

        private static IEnumerator Zones(TestPilot.Check c, PilotKeepState st)
        {
            var p = PilotKit.Me;
            // A tester waking more than 30 units from the area on the XZ plane is teleported there
            // first.
            if (p != null && st.HasArea && Utils.DistanceXZ(p.transform.position, st.Area) > 30f)
            {
                c.Note("the tester did not wake on the test ground, going there");
                yield return PilotDev5.TeleportNear(st.Area, c, 0f);
            }
            // The spots are every recorded thing's position plus the area itself.
            var spots = st.Things.Values.Select(x => x.At).ToList();
            spots.Add(st.Area);
            float waited = 0f; int loaded = 0;
            // The loaded zones are counted once per real second for at most 180 tries, stopping
            // early once all are in.
            while (waited < 180f)
            {
                loaded = spots.Count(s => ZoneSystem.instance.IsZoneLoaded(s));
                if (loaded == spots.Count) break;
                waited += 1f;
                yield return new WaitForSecondsRealtime(1f);
            }
            // Let the zones finish coming in, then let chests and machines receive their own ZDOs.
            yield return new WaitForSecondsRealtime(8f);
            c.Put("waited", waited);
            c.Put("spots_loaded", loaded + "/" + spots.Count);
            // Even on timeout the check carries on after putting the counts; only the expectation
            // fails.
            c.Expect(loaded == spots.Count, "only " + loaded + " of " + spots.Count + " recorded spots have their zone loaded");
        }

        // Fails only for missing prefabs that saves keep; the rest are noted.
        private static void Registered(TestPilot.Check c, Dictionary<string, string> then, Dictionary<string, string> now, string what)
        {
            // Missing names are those registered in the snapshot but not now, sorted for a stable
            // listing.
            var missing = then.Keys.Where(n => !now.ContainsKey(n)).OrderBy(n => n, StringComparer.Ordinal).ToList();
            // Only missing names whose recorded kind PilotKeepMap.Savable accepts count as deleted
            // and fail the check; the others are only noted.
            var deleted = missing.Where(n => PilotKeepMap.Savable(then[n])).ToList();
            c.Put("registered_then", then.Count);
            c.Put("registered_now", now.Count);
            c.Put("missing", missing.Count);
            c.Put("missing_kept_in_saves", deleted.Count);
            if (missing.Count > 0) c.Put("missing_list", Short(missing, 3000));
            if (deleted.Count > 0)
            {
                c.Fail(deleted.Count + " CysaRa item(s), piece(s), creature(s) or object(s) " + what
                    + ", so the game deletes them on load: " + Short(deleted, 700));
            }
            else if (missing.Count > 0)
            {
                c.Note(missing.Count + " effect prefab(s) " + what + "; they are never saved, so nothing is lost: "
                    + Short(missing, 400));
            }
        }

        private static void Lost(Dictionary<string, int> byFeature, PilotKeepState st, string prefab)
        {
            // A prefab lost with no claiming feature is counted under "(no feature)"; otherwise
            // every feature that claims it is bumped once.
            if (!st.Claims.TryGetValue(prefab, out var claimed) || claimed.Count == 0) { Bump(byFeature, "(no feature)"); return; }
            foreach (var f in claimed) Bump(byFeature, f);
        }
    }
}
