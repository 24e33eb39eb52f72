/*
 * Prepares a levelled test ground and fills it with marked items, pieces and objects so that a
 * later boot can find the same things again. Ground picks the area, or reuses the one saved in the
 * previous state, and waits for the zones around it to load. It then sweeps away everything an
 * earlier run marked, clears growth, flattens the terrain to the mean sampled height and moves the
 * tester onto it. MakeItems stores every item prefab in chests and fills the bag, and PlaceThings
 * packs pieces and objects onto the ground using the footprints that Footprint measures. Each
 * created thing carries an id, written into its ZDO under MarkHash or into item custom data under
 * Mark; that id is how Marked, RemoveMarked and the grave search find it again. The two filling
 * steps place relative to st.Area, which Ground sets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Fill the test world with every markedly different thing in v1.12.6 and make sure it survives a
    /// save, so the next boot can be checked against a world that was written by the last one.
    /// </summary>
    internal static partial class PilotKeepAll1126
    {
        /// <summary>
        /// Finds the test area, or reuses the last run's so the next boot finds the same one, clears and
        /// levels the ground there and stands the tester on it.
        /// </summary>
        private static IEnumerator Ground(TestPilot.Check c, PilotKeepState st, PilotKeepState old)
        {
            Player p = PilotKit.Me;
            // Reusing the saved start keeps the recorded start the same across boots; only without
            // one does the tester's current position become the start.
            st.Start = old != null && old.HasStart ? old.Start : p.transform.position;
            st.HasStart = true;

            // An area is reused only when the old state has HasArea set; otherwise FindArea
            // searches outward from where the tester stands.
            st.Area = old != null && old.HasArea
                ? old.Area
                : FindArea(p.transform.position, c);
            st.HasArea = true;
            c.Put("start", st.Start.ToString("F0"));
            c.Put("area", st.Area.ToString("F0"));

            PilotDev5.Day();
            PilotDev5.ClearSky();
            yield return PilotDev5.TeleportNear(st.Area, c, 0f);

            // Waits in one-second steps, at most 60 of them, until the zones at two opposite
            // diagonal corners, Reach away on x and z, are both loaded; after the limit the run
            // carries on anyway.
            for (float w = 0f; w < 60f
                              && (!ZoneSystem.instance.IsZoneLoaded(st.Area + new Vector3(Reach, 0, Reach))
                                  || !ZoneSystem.instance.IsZoneLoaded(st.Area - new Vector3(Reach, 0, Reach)));
                 w++)
            {
                yield return new WaitForSecondsRealtime(1f);
            }

            yield return new WaitForSecondsRealtime(3f);

            //// last run's leftovers first.
            int graves;
            // Leftovers are swept before anything new is made, so nothing counted here can be from
            // this run.
            int cleared = RemoveMarked(out graves);
            c.Put("old_tombstones_removed", graves);
            c.Put("leftovers_removed", cleared);

            c.Put("tester_deaths_before_the_sweep", PilotDeathWatch.Told.Count);
            SinceNow();
            yield return new WaitForSecondsRealtime(1f);

            //// the growth inside the area goes before the terrain is levelled.
            c.Put("growth_cleared", PilotDev5.ClearGrowth(st.Area, 74f));

            float sum = 0f;
            int samples = 0;
            // Samples ground height on an 11 m grid from -44 up to Reach on both axes; if Reach
            // were 44, each axis would take nine values, giving 81 samples.
            for (float x = -44f; x <= Reach; x += 11f)
                for (float z = -44f; z <= Reach; z += 11f)
                {
                    sum += ZoneSystem.instance.GetGroundHeight(st.Area + new Vector3(x, 0, z));
                    samples++;
                }

            // Mathf.Max keeps the division defined when no sample is taken; the sum is then 0, so
            // the level becomes 0.
            float level = sum / Mathf.Max(1, samples);
            int filled = 0;
            // A levelling failure is only noted, leaving filled at 0, and the run goes on with the
            // unlevelled ground.
            try { filled = PilotKit.LevelGround(st.Area, Reach, level); }
            catch (Exception e) { c.Note("could not level the ground: " + e.Message); }
            c.Put("levelled_ops", filled);
            c.Put("level", PilotKit.F(level));

            yield return PilotKit.GroundRebuilt();
            yield return new WaitForSecondsRealtime(2f);
            // The area's height is read again after levelling, so the stored point lies on the new
            // surface before the tester is set half a metre above it.
            st.Area = new Vector3(st.Area.x, ZoneSystem.instance.GetGroundHeight(st.Area), st.Area.z);
            yield return PilotKit.MoveTo(st.Area + Vector3.up * 0.5f);
            // Only horizontal distance is checked, so settling or falling a little after the move
            // does not fail the check.
            c.Expect(Utils.DistanceXZ(p.transform.position, st.Area) < 3f, "the tester is not on the test ground");
        }

        /// <summary>
        /// Overload for callers that do not need the separate grave count.
        /// </summary>
        private static int RemoveMarked()
        {
            int graves;
            return RemoveMarked(out graves);
        }

        /// <summary>
        /// Counts every marked ZDO, every marked bag item and every marked grave, returns the
        /// total, and gives the grave count back through graves.
        /// </summary>
        private static int RemoveMarked(out int graves)
        {
            int removed = 0;

            foreach (KeyValuePair<string, ZDO> kv in Marked())
            {
                // A ZDO with a loaded instance is removed through that instance; one with no
                // instance in the scene is destroyed directly.
                GameObject live = Live(kv.Value);
                if (live != null)
                {
                    PilotKit.Remove(live);
                }
                else
                {
                    //// Taking ownership first lets this client destroy the ZDO.
                    kv.Value.SetOwner(ZDOMan.GetSessionID());
                    ZDOMan.instance.DestroyZDO(kv.Value);
                }

                removed++;
            }

            if (PilotKit.Me != null)
            {
                // The bag's items are copied into a list first, so removing items does not disturb
                // the loop.
                List<ItemDrop.ItemData> held = PilotKit.Bag.GetAllItems().ToList();
                foreach (ItemDrop.ItemData item in held)
                {
                    if (item.m_customData == null || !item.m_customData.ContainsKey(Mark))
                    {
                        continue;
                    }

                    // An equipped item is unequipped before it is taken out of the bag.
                    if (item.m_equipped)
                    {
                        PilotKit.Me.UnequipItem(item, false);
                    }

                    PilotKit.Bag.RemoveItem(item);
                    removed++;
                }
            }

            //// Tombstones holding marked items, found by what they hold and not by where they are.
            graves = RemoveGraves();
            return removed + graves;
        }

        /// <summary>
        /// Every grave that holds a marked item.
        /// </summary>
        private static List<ZDO> MarkedGraves()
        {
            List<ZDO> marked = new List<ZDO>();
            // The ZDO table is a private field, read through Harmony's Traverse; if it cannot be
            // read, no graves are reported.
            Dictionary<ZDOID, ZDO> all = Traverse.Create(ZDOMan.instance).Field("m_objectsByID")
                .GetValue<Dictionary<ZDOID, ZDO>>();
            if (all == null)
            {
                return marked;
            }

            // Iterates a snapshot of the values, so the table can change while the loop runs.
            foreach (ZDO zdo in all.Values.ToList())
            {
                if (zdo != null && zdo.GetPrefab() == GraveHash && HoldsMarked(zdo))
                {
                    marked.Add(zdo);
                }
            }

            return marked;
        }

        /// <summary>
        /// Deletes the marked tombstones.
        /// </summary>
        private static int RemoveGraves()
        {
            // Handles graves the same way RemoveMarked handles marked ZDOs: it removes the live
            // instance if there is one, and otherwise takes ownership and destroys the ZDO.
            int removed = 0;
            foreach (ZDO zdo in MarkedGraves())
            {
                GameObject live = Live(zdo);
                if (live != null)
                {
                    PilotKit.Remove(live);
                }
                else
                {
                    zdo.SetOwner(ZDOMan.GetSessionID());
                    ZDOMan.instance.DestroyZDO(zdo);
                }

                removed++;
            }

            return removed;
        }

        /// The mark a grave holds is in its items: asked of its inventory first, and
        /// failing that the serialised items are searched for the mark's bytes.
        private static bool HoldsMarked(ZDO zdo)
        {
            // Asks the inventory from ChestInventory first; when that yields nothing or holds no
            // marked item, the raw serialised items are searched for the mark's bytes.
            Inventory inv = ChestInventory(zdo, false);
            if (inv != null
                && inv.GetAllItems().Any(it => it.m_customData != null
                                               && it.m_customData.ContainsKey(Mark)))
            {
                return true;
            }

            byte[] blob = zdo.GetByteArray(ZDOVars.s_items);
            if (blob == null)
            {
                return false;
            }

            // Plain byte search: with a 3-byte mark and a 10-byte blob, i runs from 0 to 7. A blob
            // shorter than the mark never matches.
            for (int i = 0; i + MarkBytes.Length <= blob.Length; i++)
            {
                int j = 0;
                while (j < MarkBytes.Length && blob[i + j] == MarkBytes[j])
                {
                    j++;
                }

                if (j == MarkBytes.Length)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns null when the ZDO is null, when there is no scene, or when the ZDO has no
        /// instance loaded.
        /// </summary>
        private static GameObject Live(ZDO zdo)
        {
            ZNetView view = zdo != null && ZNetScene.instance != null
                ? ZNetScene.instance.FindInstance(zdo)
                : null;
            return view != null ? view.gameObject : null;
        }

        /// <summary>
        /// Maps each mark id to its ZDO. If two ZDOs carry the same id, only the one seen later
        /// stays in the result.
        /// </summary>
        private static Dictionary<string, ZDO> Marked()
        {
            Dictionary<string, ZDO> found = new Dictionary<string, ZDO>(StringComparer.Ordinal);
            Dictionary<ZDOID, ZDO> all = Traverse.Create(ZDOMan.instance).Field("m_objectsByID")
                .GetValue<Dictionary<ZDOID, ZDO>>();
            if (all == null)
            {
                return found;
            }

            foreach (ZDO zdo in all.Values.ToList())
            {
                if (zdo == null)
                {
                    continue;
                }

                // Unmarked ZDOs read back the empty default and are skipped.
                string id = zdo.GetString(MarkHash, "");
                if (id.Length > 0)
                {
                    found[id] = zdo;
                }
            }

            return found;
        }

        /// <summary>
        /// Does nothing when the object is null or has no valid ZNetView, so an object without
        /// network state stays unmarked.
        /// </summary>
        private static void MarkZdo(GameObject go, string id)
        {
            ZNetView view = go != null ? go.GetComponent<ZNetView>() : null;
            if (view != null && view.IsValid())
            {
                view.GetZDO().Set(MarkHash, id);
            }
        }

        /// <summary>
        /// Made the way a loot drop is made: quality, stack, durability, a rarity with a rune,
        /// and a recolour.
        /// </summary>
        private static ItemDrop.ItemData MakeItem(string name, string id, int n,
            Dictionary<string, int> counts)
        {
            ItemDrop.ItemData it = PilotKit.Make(name, 1);
            if (it == null)
            {
                return null;
            }

            ItemDrop.ItemData.SharedData s = it.m_shared;
            // Quality is the prefab's maximum, clamped to 1..3: a maximum of 4 gives 3, and a
            // maximum of 1 gives 1.
            it.m_quality = Mathf.Clamp(s.m_maxQuality, 1, 3);
            // Stackables get at most 7: a maximum stack of 50 gives 7, and a maximum of 3 gives 3.
            it.m_stack = s.m_maxStackSize > 1 ? Mathf.Min(s.m_maxStackSize, 7) : 1;
            // Worn items keep about 61% of their maximum durability, rounded to a tenth: a maximum
            // of 200 gives 1220 after scaling and rounding, which becomes 122.
            it.m_durability = s.m_useDurability
                ? Mathf.Round(it.GetMaxDurability() * 6.1f) / 10f
                : it.GetMaxDurability();
            if (s.m_variants > 1)
            {
                it.m_variant = 1;
            }

            it.m_crafterID = Game.instance.GetPlayerProfile().GetPlayerID();
            it.m_crafterName = Game.instance.GetPlayerProfile().GetName();
            // This custom-data mark is what RemoveMarked and HoldsMarked look for when the next
            // run sweeps.
            it.m_customData[Mark] = id;
            Bump(counts, "made");

            try
            {
                // The rarity level cycles with n as 2, 3, 4, 2 and so on; the rune is only tried
                // once a rarity was actually given.
                if (LootRarity.CanCarry(it) && !SupporterLegendaries.Is(it)
                    && LootRarity.Give(it, 2 + n % 3))
                {
                    Bump(counts, "rarity");
                    if (LootRunes.Put(it, 0, "tiwaz"))
                    {
                        Bump(counts, "runes");
                    }
                }
            }
            catch (Exception e)
            {
                // Each decoration step is in its own try, so a failure is counted under a _threw
                // key and the item is still returned and stored.
                Bump(counts, "rarity_threw");
                TestPilot.Log("rarity on " + name + ": " + e.Message);
            }

            try
            {
                if (ArmourPaint.Paintable(it))
                {
                    ArmourPaint.Write(it, new Color(0.62f, 0.12f, 0.1f),
                        new Color(0.1f, 0.22f, 0.6f), 1);
                    Bump(counts, "dye");
                }
            }
            catch (Exception e)
            {
                Bump(counts, "dye_threw");
                TestPilot.Log("dye on " + name + ": " + e.Message);
            }

            //// A legendary is given half its growth.
            try
            {
                if (name.StartsWith("MP_Legend_", StringComparison.Ordinal))
                {
                    LegendGrowth.Set(it, 0.5f);
                    // legend_growth is counted only if setting the growth left the MP_legend_fed
                    // key in the item's data.
                    if (it.m_customData.ContainsKey("MP_legend_fed"))
                    {
                        Bump(counts, "legend_growth");
                    }
                }
            }
            catch (Exception e)
            {
                Bump(counts, "growth_threw");
                TestPilot.Log("growth on " + name + ": " + e.Message);
            }

            //// A chest piece gets a set mark.
            if (s.m_itemType == ItemDrop.ItemData.ItemType.Chest
                && !it.m_customData.ContainsKey("MP_Set"))
            {
                // An existing set mark is kept; only a chest piece without one gets this value.
                it.m_customData["MP_Set"] = "moder";
                Bump(counts, "set_mark");
            }

            return it;
        }

        private static void Bump(Dictionary<string, int> counts, string key)
        {
            // TryGetValue leaves n at 0 for a missing key, so the first bump stores 1.
            int n;
            counts.TryGetValue(key, out n);
            counts[key] = n + 1;
        }

        /// <summary>
        /// Pieces are first placed the player's way. The placed instance is then found as the
        /// nearest-listed piece within 1.5 m that has the same prefab name and no mark yet, which
        /// tells it apart from marked pieces placed earlier.
        /// </summary>
        private static GameObject Place(Player p, GameObject prefab, Vector3 at, string id)
        {
            Piece piece = prefab.GetComponent<Piece>();
            GameObject go = null;
            if (piece != null)
            {
                try
                {
                    p.PlacePiece(piece, at, Quaternion.identity, false, true);
                    List<Piece> near = new List<Piece>();
                    Piece.GetAllPiecesInRadius(at, 1.5f, near);
                    foreach (Piece candidate in near)
                    {
                        ZNetView view = candidate != null ? candidate.GetComponent<ZNetView>() : null;
                        if (view != null && view.IsValid()
                            && Utils.GetPrefabName(candidate.gameObject) == prefab.name
                            && view.GetZDO().GetString(MarkHash, "").Length == 0)
                        {
                            go = candidate.gameObject;
                            break;
                        }
                    }
                }
                catch (Exception e)
                {
                    TestPilot.Log("placing " + prefab.name + " the player's way threw, spawning it instead: "
                                  + e.Message);
                }
            }

            if (go == null)
            {
                // Instantiation is used for non-piece prefabs, when player placement threw, or
                // when no unmarked matching piece was found; a piece made this way is still given
                // the tester as creator.
                go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
                Piece piece2 = go.GetComponent<Piece>();
                if (piece2 != null)
                {
                    piece2.SetCreator(p.GetPlayerID(), UserInfo.GetLocalUser().UserId);
                }
            }

            MarkZdo(go, id);
            return go;
        }

        /// <summary>
        /// Every item prefab goes into chests, then as many as fit into the bag.
        /// </summary>
        private static IEnumerator MakeItems(TestPilot.Check c, PilotKeepState st, PilotKeepMap map,
            Dictionary<string, PilotKeepMade> made)
        {
            Player p = PilotKit.Me;
            // Falls back to the vanilla chest when the configured chest prefab is not found.
            GameObject chestPrefab = PilotKit.Prefab(ChestPrefab) ?? PilotKit.Prefab("piece_chest");
            if (!c.Expect(chestPrefab != null, "no vanilla chest prefab to hold the items"))
            {
                yield break;
            }

            // Item names are sorted ordinally, so with an unchanged list each prefab gets the same
            // i id on every run.
            List<string> items = map.Kinds
                .Where(kv => kv.Value == "item"
                             && !kv.Key.StartsWith(SpellConjured, StringComparison.Ordinal))
                .Select(kv => kv.Key).OrderBy(w => w, StringComparer.Ordinal).ToList();

            List<string> conjured = map.Kinds
                .Where(kv => kv.Key.StartsWith(SpellConjured, StringComparison.Ordinal))
                .Select(kv => kv.Key).OrderBy(w => w, StringComparer.Ordinal).ToList();
            if (conjured.Count > 0)
            {
                c.Put("conjured_left_out", Short(conjured, 400));
                c.Note(conjured.Count + " spell-conjured weapon(s) are left out: Megin never lets them into a chest "
                       + "and they fade from the hand, so no save ever holds one: " + Short(conjured, 400));
            }

            // PutInA maps each stored item's id to its prefab name; it is cleared so only this
            // run's items are listed.
            PutInA.Clear();

            Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.Ordinal);
            List<string> failed = new List<string>();
            Inventory inv = null;
            int chests = 0;
            int n = 0;
            foreach (string name in items)
            {
                // A new chest is placed when there is none yet or the current one has no empty
                // slot.
                if (inv == null || inv.GetEmptySlots() == 0)
                {
                    string chestId = "chest" + chests.ToString("000", CultureInfo.InvariantCulture);
                    // Chests stand in rows of 17, 2.5 m apart along x and 3 m apart along z; chest
                    // 18 lands at x -17.5, z 9 relative to the area.
                    Vector3 corner = st.Area + new Vector3(-20 + chests % 17 * 2.5f, 0, 6 + chests / 17 * 3f);
                    corner.y = ZoneSystem.instance.GetGroundHeight(corner) + 0.05f;
                    GameObject chest = Place(p, chestPrefab, corner, chestId);
                    chests++;
                    made[chestId] = new PilotKeepMade
                    {
                        Id = chestId, Kind = "chest", Prefab = chestPrefab.name, Go = chest
                    };
                    // One frame passes before the chest's container is read.
                    yield return null;

                    Container box = chest != null ? chest.GetComponent<Container>() : null;
                    inv = box != null ? box.GetInventory() : null;
                    if (inv == null)
                    {
                        c.Fail("chest " + chestId + " has no inventory");
                        // Without an inventory, no further item can be stored, so the whole step
                        // stops.
                        yield break;
                    }
                }

                // n advances even when making or adding fails, so an id always matches the item's
                // position in the sorted list.
                string id = "i" + n.ToString("0000", CultureInfo.InvariantCulture);
                ItemDrop.ItemData it = MakeItem(name, id, n, counts);
                n++;

                if (it == null || !inv.AddItem(it))
                {
                    failed.Add(name);
                }
                else
                {
                    PutInA[id] = name;
                }

                // Yields a frame after every HubSettings items to spread the work over frames.
                if (n % HubSettings == 0)
                {
                    yield return null;
                }
            }

            // The bag is emptied except for rings and coins before it is filled.
            PilotKit.ClearBagBut(
                i => LanternRing.IsRing(i) || PilotKit.IsCoins(i));
            p.UnequipAllItems();

            // One item per toggled feature goes first, preferring one that can be equipped, so
            // every feature is in the bag before it fills; the remaining items follow in sorted
            // order.
            List<string> order = new List<string>();
            foreach (PilotKeepFeature f in map.Toggled())
            {
                List<string> onesOf = f.Things.Where(thing => map.Kinds[thing] == "item"
                    && !thing.StartsWith(SpellConjured, StringComparison.Ordinal)).ToList();

                string put = onesOf.FirstOrDefault(Equipable) ?? onesOf.FirstOrDefault();
                if (put != null && !order.Contains(put))
                {
                    order.Add(put);
                }
            }

            order.AddRange(items.Where(thing => !order.Contains(thing)));

            // loose advances only on a successful add, so after a failed add the next item reuses
            // the same b id.
            int loose = 0;
            foreach (string name in order)
            {
                // Filling stops as soon as the bag has no empty slot; items left over at that
                // point are not reported.
                if (PilotKit.Bag.GetEmptySlots() == 0)
                {
                    break;
                }

                string rest = "b" + loose.ToString("000", CultureInfo.InvariantCulture);
                ItemDrop.ItemData it = MakeItem(name, rest, loose, counts);
                if (it != null && PilotKit.Bag.AddItem(it))
                {
                    PutInA[rest] = name;
                    loose++;
                }
            }

            c.Put("item_prefabs", items.Count);
            c.Put("chests", chests);
            c.Put("bag_items", loose);
            c.Put("bag_size", PilotKit.Bag.GetWidth() + "x" + PilotKit.Bag.GetHeight());
            foreach (KeyValuePair<string, int> kv in counts)
            {
                // Every decoration count from MakeItem is reported under a data_ key.
                c.Put("data_" + kv.Key, kv.Value);
            }

            if (failed.Count > 0)
            {
                c.Put("not_stored", Short(failed, MostFileLines));
                c.Fail(failed.Count + " item(s) could not be made or put in a chest: " + Short(failed, 700));
            }

            c.Expect(loose > 0, "nothing went into the bag");
        }

        /// <summary>
        /// Whether the item prefab can be equipped.
        /// </summary>
        private static bool Equipable(string prefab)
        {
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            // False when ObjectDB is not ready, the prefab is unknown, or it has no ItemDrop.
            return drop != null && drop.m_itemData.IsEquipable();
        }

        /// <summary>
        /// Measures a prefab's bounds in its root's local space from its non-trigger colliders, or
        /// from its meshes if it has none, or else as a 1 m cube resting on the origin. Width and
        /// depth are clamped to 1..30 m; height is left as found.
        /// </summary>
        private static Bounds Footprint(GameObject prefab)
        {
            Matrix4x4 root = prefab.transform.worldToLocalMatrix;
            bool any = false;
            Bounds total = new Bounds(Vector3.zero, Vector3.zero);
            foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true))
            {
                if (collider == null || collider.isTrigger)
                {
                    continue;
                }

                Bounds local;
                BoxCollider b = collider as BoxCollider;
                if (b != null)
                {
                    local = new Bounds(b.center, b.size);
                }
                else if (collider is SphereCollider sph)
                {
                    local = new Bounds(sph.center, Vector3.one * (sph.radius * 2f));
                }
                else if (collider is CapsuleCollider cap)
                {
                    // A capsule is taken as a cube whose side is the larger of its diameter and
                    // its height, whatever axis the capsule lies along.
                    local = new Bounds(cap.center, Vector3.one * Mathf.Max(cap.radius * 2f, cap.height));
                }
                else if (collider is MeshCollider me && me.sharedMesh != null)
                {
                    local = me.sharedMesh.bounds;
                }
                else
                {
                    continue;
                }

                // Multiplying by the root's inverse maps the collider's local box into the prefab
                // root's space, so every part is measured in one frame.
                Grow(ref total, ref any, local, root * collider.transform.localToWorldMatrix);
            }

            if (!any)
            {
                foreach (MeshFilter mesh in prefab.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (mesh != null && mesh.sharedMesh != null)
                    {
                        Grow(ref total, ref any, mesh.sharedMesh.bounds,
                            root * mesh.transform.localToWorldMatrix);
                    }
                }
            }

            if (!any)
            {
                total = new Bounds(new Vector3(0f, 0.5f, 0f), Vector3.one);
            }

            Vector3 size = total.size;
            size.x = Mathf.Clamp(size.x, 1f, 30f);
            size.z = Mathf.Clamp(size.z, 1f, 30f);
            total.size = size;
            return total;
        }

        /// <summary>
        /// Transforms the eight corners of a local box and grows the total around them. Bits 0, 1
        /// and 2 of i choose the sign on x, y and z, so i = 5 gives (+x, -y, +z). The first corner
        /// ever seen starts the bounds.
        /// </summary>
        private static void Grow(ref Bounds total, ref bool any, Bounds local, Matrix4x4 m)
        {
            Vector3 c = local.center;
            Vector3 e = local.extents;
            for (int i = 0; i < 8; i++)
            {
                Vector3 world = m.MultiplyPoint3x4(c + new Vector3(
                    (i & 1) == 0 ? -e.x : e.x,
                    (i & 2) == 0 ? -e.y : e.y,
                    (i & 4) == 0 ? -e.z : e.z));
                if (!any)
                {
                    total = new Bounds(world, Vector3.zero);
                    any = true;
                }
                else
                {
                    total.Encapsulate(world);
                }
            }
        }

        private static IEnumerator PlaceThings(TestPilot.Check c, PilotKeepState st, PilotKeepMap map,
            Dictionary<string, PilotKeepMade> made)
        {
            Player p = PilotKit.Me;
            // NoCost returns the previous setting, which is restored once placing is done.
            bool was = PilotKit.NoCost(true);
            PilotKeepShelf shelf = new PilotKeepShelf();

            //// Objects, then pieces, each kind by name.
            List<KeyValuePair<string, string>> things = map.Kinds
                .Where(kv => kv.Value == "piece" || kv.Value == "object")
                .OrderBy(kv => kv.Value, StringComparer.Ordinal)
                .ThenBy(kv => kv.Key, StringComparer.Ordinal).ToList();
            List<string> noRoom = new List<string>();
            List<string> failed = new List<string>();
            int placed = 0;
            int i = 0;
            // Each prefab's footprint is handed to the shelf, which gives the next free spot; a
            // prefab that gets no spot is listed under no_room.
            foreach (KeyValuePair<string, string> kv in things)
            {
                GameObject prefab = PilotKit.Prefab(kv.Key);
                if (prefab == null)
                {
                    failed.Add(kv.Key + " (no prefab)");
                    continue;
                }

                Bounds size = Footprint(prefab);
                Vector3 spot;
                if (!shelf.Next(size.size.x, size.size.z, out spot))
                {
                    noRoom.Add(kv.Key);
                    continue;
                }

                // Subtracting the footprint's horizontal centre centres the bounds, not the pivot,
                // on the shelf spot.
                Vector3 at = st.Area + spot
                             - new Vector3(size.center.x, 0, size.center.z);
                // Raising by -min.y sets the bounds' bottom on the ground, sunk 0.05 m: with min.y
                // = -0.3 the pivot sits 0.25 m above the ground.
                at.y = ZoneSystem.instance.GetGroundHeight(st.Area + spot) - size.min.y - 0.05f;

                // i advances once a spot is found, even if placement then fails, so ids follow the
                // sorted order of everything that fitted.
                string id = (kv.Value == "piece" ? "p" : "o") + i.ToString("000", CultureInfo.InvariantCulture);
                i++;
                GameObject go = null;
                try
                {
                    // Pieces go through Place, which marks them itself; other objects are
                    // instantiated directly and marked here.
                    go = kv.Value == "piece"
                        ? Place(p, prefab, at, id)
                        : UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
                    if (kv.Value != "piece")
                    {
                        MarkZdo(go, id);
                    }
                }
                catch (Exception e)
                {
                    failed.Add(kv.Key + " (" + e.Message + ")");
                }

                if (go != null)
                {
                    // A thing counts as moving when its prefab syncs its transform or has a
                    // rigidbody.
                    made[id] = new PilotKeepMade
                    {
                        Id = id,
                        Kind = kv.Value,
                        Prefab = kv.Key,
                        Go = go,
                        Moves = prefab.GetComponent<ZSyncTransform>() != null
                                || prefab.GetComponent<Rigidbody>() != null
                    };
                    placed++;
                }

                // Yields a frame after every 4 placement attempts and pauses half a second after
                // every 40; skipped prefabs do not advance i.
                if (i % 4 == 0)
                {
                    yield return null;
                }

                if (i % 40 == 0)
                {
                    yield return new WaitForSeconds(0.5f);
                }
            }

            PilotKit.NoCost(was);
            c.Put("pieces_and_objects", things.Count);
            c.Put("placed", placed);
            if (noRoom.Count > 0)
            {
                c.Put("no_room", Short(noRoom, MostFileLines));
                c.Fail(noRoom.Count + " thing(s) did not fit on the test ground: " + Short(noRoom, 700));
            }

            if (failed.Count > 0)
            {
                c.Put("failed", Short(failed, MostFileLines));
                c.Fail(failed.Count + " thing(s) could not be placed: " + Short(failed, 700));
            }
        }
    }
}
