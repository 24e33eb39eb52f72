/*
 * Registers a set of in-game test suites with TestPilot and supplies the helpers they share. The
 * spawn suite gathers every prefab name the mod registered through Jotunn's managers, plus MP_
 * network prefabs, then checks and spawns each one. The world suite counts placed location
 * instances and reads console command output. The stress suite drops items, raises a crowd, runs
 * rune and set effects against it and times a save, passing one spawned list from step to step so
 * the last step can remove everything. A write and check pair of suites record marked items to a
 * per-world file and compare them after a reload, and a last suite drives the worn path handler
 * through reflection on a borrowed cell.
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
    /// <summary>
    /// Pilot suites that touch more of the mod: every registered prefab made and shown, the worlds
    /// locations actually placed, and a stress pass with a crowd and a marked inventory.
    /// </summary>
    internal static class PilotMore
    {
        /// <summary>
        /// Adds each suite under its lookup key, overwriting any entry already stored under that
        /// key, then lets PilotLegend add its own.
        /// </summary>
        internal static void Register()
        {
            TestPilot.Suites["spawn"] = SpawnAll;
            TestPilot.Suites["world"] = World;
            TestPilot.Suites["stress"] = Stress;
            TestPilot.Suites["persistwrite"] = PersistWrite;
            TestPilot.Suites["persistcheck"] = PersistCheck;
            TestPilot.Suites["wornpaths"] = WornRepaint;
            PilotLegend.Register();
        }

        /// <summary>
        /// Run a console command and hand back what it printed. Output only lands in <c>m_chatBuffer</c>
        /// when the console runs it, so that buffer is cleared first.
        /// </summary>
        internal static string Cmd(string text)
        {
            // Without a console there is nothing to run, so a fixed marker string is returned in
            // place of output.
            var con = Console.instance;
            if (con == null)
            {
                return "(no console)";
            }

            // The buffer is private, so Harmony's Traverse reads it; a null result means the field
            // could not be read, and the method then returns an empty string.
            var chat = Traverse.Create(con).Field("m_chatBuffer").GetValue<List<string>>();
            chat?.Clear();
            con.TryRunCommand(text, false, true);
            return chat == null ? "" : PilotKit.Plain(string.Join("\n", chat.ToArray()));
        }

        /// <summary>GUID of the mod a registered object belongs to, or "" if Jotunn does not say.</summary>
        internal static string Mod(object entity)
        {
            try
            {
                // Jotunn's SourceMod property is read by reflection; a missing property, a null
                // plugin or any exception gives "".
                return Traverse.Create(entity).Property("SourceMod").GetValue<BepInPlugin>()?.GUID ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Prefab names owned by this mod: everything Jotunn registered on this machine, plus every
        /// network prefab whose name starts with MP_.
        /// </summary>
        internal static Dictionary<string, string> OurPrefabs(out Dictionary<string, string> kinds)
        {
            // Both maps use ordinal keys, so names differing only by case are kept apart. kinds
            // always holds the same keys as the returned owner map.
            var owner = new Dictionary<string, string>(StringComparer.Ordinal);
            kinds = new Dictionary<string, string>(StringComparer.Ordinal);

            // Items, pieces and creatures overwrite any earlier entry with the same name, so a
            // name registered twice takes the last of these three kinds it appears under.
            foreach (var e in (IEnumerable)Traverse.Create(ItemManager.Instance).Field("Items").GetValue())
            {
                var ci = Traverse.Create(e).Property("Value").GetValue();
                var prefab = Traverse.Create(ci).Property("ItemPrefab").GetValue<GameObject>();
                if (prefab != null)
                {
                    owner[prefab.name] = Mod(ci); kinds[prefab.name] = "item";
                }
            }

            foreach (var e in (IEnumerable)Traverse.Create(PieceManager.Instance).Field("Pieces").GetValue())
            {
                var pi = Traverse.Create(e).Property("Value").GetValue();
                var prefab = Traverse.Create(pi).Property("PiecePrefab").GetValue<GameObject>();
                if (prefab != null)
                {
                    owner[prefab.name] = Mod(pi); kinds[prefab.name] = "piece";
                }
            }

            foreach (var e in (IEnumerable)Traverse.Create(CreatureManager.Instance).Field("Creatures").GetValue())
            {
                var prefab = Traverse.Create(e).Property("Prefab").GetValue<GameObject>();
                if (prefab != null)
                {
                    owner[prefab.name] = Mod(e); kinds[prefab.name] = "creature";
                }
            }

            // Plain prefabs only fill names not already claimed above, so an item that is also a
            // registered prefab keeps the kind "item".
            foreach (var e in (IEnumerable)Traverse.Create(PrefabManager.Instance).Property("Prefabs").GetValue())
            {
                var pi = Traverse.Create(e).Property("Value").GetValue();
                var prefab = Traverse.Create(pi).Property("Prefab").GetValue<GameObject>();
                if (prefab != null && !owner.ContainsKey(prefab.name))
                {
                    owner[prefab.name] = Mod(pi); kinds[prefab.name] = "prefab";
                }
            }

            // Whatever else registered a network prefab without Jotunn telling us.
            foreach (var p in ZNetScene.instance.m_prefabs)
            {
                // The prefix test ignores case, and these names get the placeholder owner
                // "cysara?" and the kind "zns", which the spawn suite counts together with
                // "prefab".
                if (p != null && p.name.StartsWith("MP_", StringComparison.OrdinalIgnoreCase) && !owner.ContainsKey(p.name))
                {
                    owner[p.name] = "cysara?"; kinds[p.name] = "zns";
                }
            }

            return owner;
        }

        // ------------------------------------------------------------------ spawn

        static IEnumerator SpawnAll(TestPilot t)
        {
            // The owner and kinds maps are filled inside the first check and read by every later
            // step of the coroutine.
            PilotLoot.LootOn();

            Dictionary<string, string> kinds = null;
            Dictionary<string, string> owner = null;

            yield return t.Run("spawn", "registered prefabs", c =>
            {
                owner = OurPrefabs(out kinds);
                // Counts prefab names per owning mod GUID; for example, three names owned by one
                // GUID and one by "cysara?" give two entries, mod_<GUID>=3 and mod_cysara?=1.
                foreach (var group in owner.GroupBy(kv => kv.Value).ToDictionary(g => g.Key, g => g.Count()))
                {
                    c.Put("mod_" + group.Key, group.Value);
                }
                var kindsRef = kinds;
                c.Put("items", owner.Keys.Count(n => kindsRef[n] == "item"));
                c.Put("pieces", owner.Keys.Count(n => kindsRef[n] == "piece"));
                c.Put("creatures", owner.Keys.Count(n => kindsRef[n] == "creature"));
                c.Put("prefabs", owner.Keys.Count(n => kindsRef[n] == "prefab" || kindsRef[n] == "zns"));
                var missing = owner.Keys.Count(n => ZNetScene.instance.GetPrefab(n) == null);
                c.Put("not_in_znetscene", missing);
                if (missing > 0)
                {
                    c.Note("not in ZNetScene: " + TestPilot.Short(string.Join(",", owner.Keys.Where(n => ZNetScene.instance.GetPrefab(n) == null).ToArray()), 600));
                }

                // Name, kind, mod, one per line, for telling two items apart.
                try
                {
                    // Written as tab-separated name, kind and owner, sorted by name; a write
                    // failure is swallowed so the check itself does not fail over the report file.
                    File.WriteAllLines(Path.Combine(t.OutDir, "prefabs-" + t.Tag + ".txt"), owner.OrderBy(kv => kv.Key).Select(kv => kv.Key + "\t" + kindsRef[kv.Key] + "\t" + kv.Value).ToArray());
                }
                catch
                {
                }
            });

            // If the first check did not get as far as filling owner, none of the later steps can
            // run.
            if (owner == null)
            {
                yield break;
            }
            yield return t.Run("spawn", "legendaries in the vault", c =>
            {
                var legends = owner.Keys.Where(n => n.StartsWith("MP_Legend_", StringComparison.Ordinal)).ToList();
                c.Put("legend_prefabs", legends.Count);
                c.Put("names", string.Join(",", legends.ToArray()));
                c.Expect(legends.Contains("MP_Legend_WeltetiaWayfinder"), "MP_Legend_WeltetiaWayfinder is not registered");
                // Exactly 24 names beginning MP_ElderRune_ must be registered; the message reports
                // the count actually found.
                c.Expect(owner.Keys.Count(n => n.StartsWith("MP_ElderRune_", StringComparison.Ordinal)) == 24,
                    "elder runes registered: " + owner.Keys.Count(n => n.StartsWith("MP_ElderRune_", StringComparison.Ordinal)));
                c.Expect(owner.ContainsKey("MP_SealedBundle"), "MP_SealedBundle is not registered");
            });

            // Sorting by name gives every run the same spawn order and therefore the same
            // positions.
            var list = owner.Keys.OrderBy(n => n).ToList();
            var me = PilotKit.Me;
            var home = me.transform.position;
            int done = 0;
            foreach (var name in list)
            {
                var kind = kinds[name];
                done++;
                // Each spawn goes on a ring of radius 12 around the starting point, stepping 0.6
                // radians per prefab: the first lands at about (9.9, 0, 6.8) from home, and since
                // 2π/0.6 is about 10.5, positions roughly repeat every tenth or eleventh prefab.
                var at = home + new Vector3(Mathf.Cos(done * 0.6f) * 12f, 0f, Mathf.Sin(done * 0.6f) * 12f);
                // When no solid ground is found the point stays at the player's own height.
                if (ZoneSystem.instance.GetSolidHeight(at, out var gy))
                {
                    at.y = gy + 0.5f;
                }
                yield return t.Run("spawn", kind + " " + name, c => SpawnOne(c, name, kind, owner[name], at), 30f);
                // Every 40 spawns the player is put back at the start and drops within 30 units
                // are removed; a final sweep with a 40 unit radius follows the loop.
                if (done % 40 == 0)
                {
                    // Spawned ItemDrops would otherwise sit on the ground all night.
                    me.transform.position = home;
                    foreach (var d in PilotKit.Near<ItemDrop>(home, 30f))
                    {
                        PilotKit.Remove(d.gameObject);
                    }
                }
            }
            foreach (var d in PilotKit.Near<ItemDrop>(home, 40f))
            {
                PilotKit.Remove(d.gameObject);
            }
            me.transform.position = home;
            PilotKit.Heal(me);
        }

        static IEnumerator SpawnOne(TestPilot.Check c, string name, string kind, string mod, Vector3 at)
        {
            c.Put("mod", mod);
            // Only names ZNetScene knows can be instantiated here; the skip note says whether
            // ObjectDB still knows the item.
            var prefab = ZNetScene.instance.GetPrefab(name);
            if (prefab == null)
            {
                var loose = ObjectDB.instance.GetItemPrefab(name);
                c.Skip("not a network prefab" + (loose != null ? " (in ObjectDB)" : ""));
                yield break;
            }

            // Everything about how it reads: a name a player can see, an icon where the kind has one,
            // and a tooltip that built without throwing. Items a creature wields carry no icon of
            // their own, so the icon check passes them by.
            var item = prefab.GetComponent<ItemDrop>();
            if (item != null)
            {
                var shared = item.m_itemData.m_shared;
                c.Expect(shared != null, "no shared data");
                c.Expect(ObjectDB.instance.GetItemPrefab(name) != null, "not in ObjectDB");
                // CreatureAttacks is built once and cached, so these per-prefab calls after the
                // first only do a set lookup.
                var attack = CreatureAttacks().Contains(name);
                c.Put("creature_attack", attack);
                if (!attack)
                {
                    c.Expect(shared.m_icons != null && shared.m_icons.Length > 0 && shared.m_icons[0] != null, "no icon");
                }
                c.Put("display", PilotKit.Plain(shared.m_name));
                // After Plain, a display name still starting with "$" or "[" is treated as an
                // untranslated token; the same check runs on both prefixes.
                c.Expect(!PilotKit.Plain(shared.m_name).StartsWith("$", StringComparison.Ordinal) && !PilotKit.Plain(shared.m_name).StartsWith("[", StringComparison.Ordinal), "name not translated: " + shared.m_name);

                // One instance each, and its tooltip built again once it carries a rarity.
                var one = PilotKit.Make(name, 1);
                var tip = PilotKit.Tooltip(one);
                c.Put("tooltip_len", tip.Length);
                // Only items that can take a rarity and are not supporter legendaries get tier 4,
                // after which the tooltip is built a second time; that second tooltip's text is
                // not stored, so the check only shows it builds.
                if (LootRarity.CanCarry(one) && !SupporterLegendaries.Is(one))
                {
                    LootRarity.Give(one, 4);
                    PilotKit.Tooltip(one);
                }
            }

            var piece = prefab.GetComponent<Piece>();
            // The piece checks follow the kind recorded at registration, not the presence of a
            // Piece component, so a non-piece with a Piece component is not checked here.
            if (kind == "piece")
            {
                c.Expect(piece != null, "a piece without a Piece component");
                if (piece != null)
                {
                    c.Put("piece_name", PilotKit.Plain(piece.m_name));
                    c.Expect(piece.m_icon != null, "piece has no icon");
                }
            }

            // Locations are exercised in the world suite, not dropped on the player.
            if (prefab.GetComponent<Location>() != null)
            {
                c.Skip("location prefab, checked in the world suite");
                yield break;
            }

            // Put it somewhere it may spawn, then see whether it stayed. Frames are what let a
            // creature's AI and a self removing effect show themselves.
            var safe = at;
            bool character = prefab.GetComponent<Character>() != null;
            var made = UnityEngine.Object.Instantiate(prefab, safe, Quaternion.identity);
            // A creature gets more frames to settle.
            yield return PilotKit.Frames(character ? 15 : 4);
            // Unity reports a destroyed object as null, so this catches an instance that destroyed
            // itself during the wait.
            if (made == null)
            {
                c.Note("removed itself right after spawning");
                yield break;
            }

            var nv = made.GetComponent<ZNetView>();
            if (nv != null && !nv.IsValid())
            {
                c.Note("ZNetView already gone after spawn (a self removing effect)");
            }

            if (character)
            {
                var ch = made.GetComponent<Character>();
                c.Put("health", ch.GetMaxHealth());
                c.Put("boss", ch.IsBoss());
                c.Expect(ch.GetMaxHealth() > 0f, "max health 0");
                c.Put("has_ai", made.GetComponent<BaseAI>() != null);
            }

            var spawnedItem = made.GetComponent<ItemDrop>();
            if (spawnedItem != null)
            {
                c.Expect(spawnedItem.m_itemData != null && spawnedItem.m_itemData.m_shared != null, "spawned item has no data");
            }

            // Whatever survived the checks is removed here, and one more frame lets the removal
            // take effect before the next check starts.
            PilotKit.Remove(made);
            yield return null;
        }

        /// <summary>
        /// Item prefab names a creature wears or wields. Worn and held kit has no icon of its own,
        /// so the icon check skips it.
        /// </summary>
        static HashSet<string> _attacks;
        /// <summary>
        /// The set is filled on first use and never rebuilt, so prefabs added to ZNetScene after
        /// that call are not included. Player prefabs are left out.
        /// </summary>
        internal static HashSet<string> CreatureAttacks()
        {
            if (_attacks != null)
            {
                return _attacks;
            }
            _attacks = new HashSet<string>(StringComparer.Ordinal);
            foreach (var go in ZNetScene.instance.m_prefabs)
            {
                var h = go == null ? null : go.GetComponent<Humanoid>();
                if (h == null || h is Player)
                {
                    continue;
                }
                if (h.m_defaultItems != null) { foreach (var i in h.m_defaultItems) { if (i != null) _attacks.Add(i.name); } }
                if (h.m_randomWeapon != null) { foreach (var i in h.m_randomWeapon) { if (i != null) _attacks.Add(i.name); } }
                if (h.m_randomShield != null) { foreach (var i in h.m_randomShield) { if (i != null) _attacks.Add(i.name); } }
                // A random set with a null item list is read as empty rather than throwing.
                if (h.m_randomSets != null) { foreach (var s in h.m_randomSets) { foreach (var i in s.m_items ?? new GameObject[0]) { if (i != null) _attacks.Add(i.name); } } }
            }
            return _attacks;
        }

        /// <summary>
        /// How many instances are actually in the world, per prefab, plus how many location kinds we
        /// contribute.
        /// </summary>
        internal static Dictionary<string, int> PlacedCounts(out int ourTypes, out int total, out int placed, Func<string, bool> ours)
        {
            // ourTypes counts matching entries in the registered location list; total and placed
            // count every instance in the world, ours or not, and the returned map counts only
            // ours per prefab name.
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            ourTypes = 0;
            total = 0;
            placed = 0;
            foreach (var z in ZoneSystem.instance.m_locations)
            {
                if (z != null && ours(z.m_prefabName))
                {
                    ourTypes++;
                }
            }
            foreach (var li in ZoneSystem.instance.m_locationInstances.Values)
            {
                total++;
                if (li.m_placed)
                {
                    placed++;
                }
                // An instance with no location entry gets the name "?", which OurLocation rejects,
                // so it counts toward total but never toward the map.
                var name = li.m_location?.m_prefabName ?? "?";
                if (ours(name))
                {
                    counts[name] = counts.TryGetValue(name, out var n) ? n + 1 : 1;
                }
            }
            return counts;
        }

        internal static bool OurLocation(string n)
        {
            if (n == null)
            {
                return false;
            }
            // All three tests ignore case, so a name such as "mp_camp" or one containing "village"
            // anywhere counts as ours.
            return n.StartsWith("MP_", StringComparison.OrdinalIgnoreCase)
                || n.IndexOf("midgard", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("Village", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // ------------------------------------------------------------------ world

        static IEnumerator World(TestPilot t)
        {
            yield return t.Run("world", "CysaRa locations in the world", c =>
            {
                var counts = PlacedCounts(out var types, out var total, out var placed, OurLocation);
                c.Put("location_types_ours", types);
                c.Put("location_instances_total", total);
                c.Put("location_instances_placed", placed);
                c.Put("ours_total", counts.Values.Sum());
                foreach (var kv in counts.OrderByDescending(k => k.Value))
                {
                    c.Put("n_" + kv.Key, kv.Value);
                }
                // Our registered location kinds, marked where disabled.
                var registered = ZoneSystem.instance.m_locations.Where(l => l != null && OurLocation(l.m_prefabName)).Select(l => l.m_prefabName + (l.m_enable ? "" : "(off)")).ToList();
                c.Put("registered", TestPilot.Short(string.Join(",", registered.ToArray()), 1500));
                c.Expect(total > 0, "the world has no location instances at all");
                // Counts instances of Vendor_BlackForest, a location outside the mod, as a
                // reference figure beside the mod's own counts.
                c.Put("vendor_haldor", ZoneSystem.instance.m_locationInstances.Values.Count(l => l.m_location?.m_prefabName == "Vendor_BlackForest"));
            });

            // The console commands: one for where the mod holds ground, one for the villages.
            yield return t.Run("world", "cysara places command", c =>
            {
                var txt = Cmd("cysara places");
                c.Put("output", TestPilot.Short(txt, 2500));
                c.Expect(txt.Trim().Length > 0, "cysara places printed nothing");
            });
            yield return t.Run("world", "villages command", c =>
            {
                // If "villages list" prints nothing, the bare "villages" command is tried, and
                // only its output is judged.
                var txt = Cmd("villages list");
                if (txt.Trim().Length == 0)
                {
                    txt = Cmd("villages");
                }
                c.Put("output", TestPilot.Short(txt, 2500));
                c.Expect(txt.Trim().Length > 0, "villages printed nothing");
            });

            // PilotLegend's world checks run last, inside this same suite coroutine.
            yield return PilotLegend.WorldExtras(t);
        }

        // ------------------------------------------------------------------ stress

        static IEnumerator Stress(TestPilot t)
        {
            PilotLoot.LootOn();
            var me = PilotKit.Me;
            var home = me.transform.position;
            // Every stress step appends what it creates to this one list, which the effects step
            // searches for targets and the clean up step empties.
            var spawned = new List<GameObject>();

            Dictionary<string, string> baseline = null;
            // The baseline figures are handed out through the callback and kept in baseline;
            // nothing later in the suite reads them.
            yield return t.Run("stress", "baseline frame time", c => Measure(t, c, 8f, d => baseline = d), 120f);

            yield return t.Run("stress", "300 marked items on the ground", c => DropMany(t, c, spawned, home, 300), 180f);
            yield return t.Run("stress", "100 creatures around", c => Crowd(t, c, spawned, home, 100), 180f);
            yield return t.Run("stress", "30 rune and set effects firing", c => Effects(t, c, spawned), 180f);
            yield return PilotLegend.StressLegends(t, spawned);
            yield return t.Run("stress", "world save under load", c => SaveTimed(c), 120f);
            yield return t.Run("stress", "clean up", c => Clean(t, c, spawned, home), 120f);
        }

        /// <summary>Time a stretch and fold in whatever the fps poller saw.</summary>
        internal static IEnumerator Measure(TestPilot t, TestPilot.Check c, float seconds, Action<Dictionary<string, string>> keep = null)
        {
            // StartMeasure and StopMeasure must pair up; Effects calls them directly, so a Measure
            // must not be running across that step.
            t.StartMeasure();
            yield return new WaitForSecondsRealtime(seconds);
            var now = t.StopMeasure();
            foreach (var kv in now)
            {
                c.Put(kv.Key, kv.Value);
            }
            keep?.Invoke(now);
        }

        static IEnumerator DropMany(TestPilot t, TestPilot.Check c, List<GameObject> spawned, Vector3 home, int n)
        {
            var gear = new List<string>();
            // Gear names are pooled from four zones in this order; a zone with no gear list adds
            // nothing.
            foreach (var zone in new[] { "Meadows", "BlackForest", "Swamp", "Mountain" })
            {
                gear.AddRange(LootRarity.GearFor(zone) ?? new string[0]);
            }

            int made = 0;
            for (int i = 0; i < n; i++)
            {
                // Names cycle through the pool by index, so with 40 names item 45 uses name 5;
                // failed makes are skipped without counting.
                var it = PilotKit.Make(gear[i % gear.Count], 1);
                if (it == null)
                {
                    continue;
                }
                // Tiers cycle 1, 2, 3, 4 by index, for example i = 5 gives tier 2, and every third
                // item (i = 0, 3, 6, ...) also carries a set mark.
                LootRarity.Give(it, 1 + (i % 4));
                if (i % 3 == 0)
                {
                    it.m_customData["MP_Set"] = "eikthyr";
                }
                var at = home + new Vector3(UnityEngine.Random.Range(-14f, 14f), 1.5f, UnityEngine.Random.Range(-14f, 14f));
                // DropItem syncs the whole item to the world the way the game does it.
                var drop = ItemDrop.DropItem(it, 1, at, Quaternion.identity);
                if (drop != null)
                {
                    spawned.Add(drop.gameObject);
                    made++;
                }
                // Yields at i = 0, 25, 50 and so on, twelve frames for 300 items, so the game
                // keeps drawing while the items are dropped.
                if (i % 25 == 0)
                {
                    yield return null;
                }
            }

            c.Put("dropped", made);
            // At least 95 percent must drop: 285 of 300.
            c.Expect(made >= n * 0.95f, "only " + made + " of " + n + " dropped");
            yield return Measure(t, c, 10f);
        }

        static IEnumerator Crowd(TestPilot t, TestPilot.Check c, List<GameObject> spawned, Vector3 home, int n)
        {
            var kinds = new[] { "Boar", "Neck", "Greyling", "Deer", "Skeleton", "Greydwarf", "Wolf", "Draugr" };
            int made = 0;
            for (int i = 0; i < n; i++)
            {
                // Each creature steps 137.5 degrees around the start, with radius 18 + i % 20, so
                // radii run 18 to 37; for example, i = 21 sits at radius 19.
                var a = i * 137.5f * Mathf.Deg2Rad;
                var r = 18f + (i % 20);
                var at = home + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
                // Kinds cycle through the eight names, so 100 spawns give 13 of the first four and
                // 12 of the rest.
                var go = PilotKit.Spawn(kinds[i % kinds.Length], at, 1);
                // The ground is probed after spawning and the creature is moved onto it; without
                // solid ground it keeps the spawn height.
                if (ZoneSystem.instance.GetSolidHeight(at, out var y) && go != null)
                {
                    go.transform.position = new Vector3(at.x, y + 0.5f, at.z);
                }
                if (go != null)
                {
                    spawned.Add(go);
                    made++;
                }
                if (i % 10 == 0)
                {
                    yield return null;
                }
            }
            c.Put("spawned", made);
            c.Expect(made >= n * 0.95f, "only " + made + " of " + n + " creatures spawned");

            yield return Measure(t, c, 15f);

            // Whether the player came through the crowd alive.
            c.Put("player_alive", !PilotKit.Me.IsDead());
        }

        static IEnumerator Effects(TestPilot t, TestPilot.Check c, List<GameObject> spawned)
        {
            var me = PilotKit.Me;

            // A weapon with three runes and four pieces of one set, so the rune reads and the set
            // count run together.
            PilotKit.ClearBag();
            // The bag is cleared first so the test weapon and armor are the only marked items
            // carried.
            var weapon = PilotKit.Carry(PilotKit.Make("SwordIron", 1));
            LootRarity.Give(weapon, 4);
            // The three runes go in slots 0, 1 and 2.
            LootRunes.Put(weapon, 0, "dagaz");
            LootRunes.Put(weapon, 1, "sowilo");
            LootRunes.Put(weapon, 2, "kaunan");
            me.EquipItem(weapon);
            foreach (var armor in new[] { "HelmetBronze", "ArmorBronzeChest", "ArmorBronzeLegs", "CapeTrollHide" })
            {
                var i = PilotKit.Carry(PilotKit.Make(armor, 1));
                LootRarity.Give(i, 2);
                i.m_customData["MP_Set"] = "bonemass";
                me.EquipItem(i);
            }
            // Two frames pass before the rune and set checks read the equipped state.
            yield return PilotKit.Frames(2);

            c.Expect(LootRunes.Speaks(me, "dawn"), "dawn word not spoken");
            c.Expect(LootSets.Complete(me, "bonemass"), "bonemass set not complete");

            // Hit the group for eight rounds: each hit fires the runes and the set.
            var targets = spawned.Where(g => g != null && g.GetComponent<Character>() != null && !g.GetComponent<Character>().IsDead()).Select(g => g.GetComponent<Character>()).Take(30).ToList();
            c.Put("targets", targets.Count);
            t.StartMeasure();
            int hits = 0;
            for (int round = 0; round < 8; round++)
            {
                foreach (var target in targets)
                {
                    if (target == null || target.IsDead())
                    {
                        continue;
                    }
                    // Each hit uses the values 1 and 0 and the return hit 0 and 1 in the same
                    // positions of PilotKit.Hit.
                    target.Damage(PilotKit.Hit(me, 1f, 0f, HitData.HitType.PlayerHit));
                    hits++;
                    // Rounds 0, 2, 4 and 6 also hit the player once per target, four return rounds
                    // in all.
                    if (round % 2 == 0)
                    {
                        // And take one back every other round.
                        me.Damage(PilotKit.Hit(target, 0f, 1f, HitData.HitType.EnemyHit));
                    }
                }
                // The wait between rounds is in game time, so it stretches or shrinks with the
                // time scale; the closing four seconds are real time.
                yield return new WaitForSeconds(0.4f);
            }
            yield return new WaitForSecondsRealtime(4f);
            foreach (var kv in t.StopMeasure())
            {
                c.Put(kv.Key, kv.Value);
            }
            c.Put("hits", hits);
            // Hits divided by eight: 30 targets alive for all eight rounds give 240 hits and an
            // expected 30.
            c.Put("dawn_spheres_expected", hits / 8);

            PilotKit.Heal(me);
        }

        static IEnumerator SaveTimed(TestPilot.Check c)
        {
            // Only the host can save the world, so a client skips the step rather than failing it.
            if (!ZNet.instance.IsServer())
            {
                c.Skip("not the host");
                yield break;
            }
            // Only the wall time of the Save call is taken; the two second wait after it is not
            // counted.
            float start = Time.realtimeSinceStartup;
            ZNet.instance.Save(true, false, false);
            float took = Time.realtimeSinceStartup - start;
            c.Put("save_seconds", took);
            // Let the write land.
            yield return new WaitForSecondsRealtime(2f);
        }

        static IEnumerator Clean(TestPilot t, TestPilot.Check c, List<GameObject> spawned, Vector3 home)
        {
            int removed = 0;
            foreach (var go in spawned)
            {
                if (go != null)
                {
                    PilotKit.Remove(go);
                    removed++;
                }
            }
            // A second sweep within 60 units catches drops not in the list; the removed count adds
            // both passes.
            foreach (var d in PilotKit.Near<ItemDrop>(home, 60f))
            {
                PilotKit.Remove(d.gameObject);
                removed++;
            }
            spawned.Clear();
            PilotKit.ClearBag();
            yield return new WaitForSecondsRealtime(2f);

            // Collect garbage and unload what is unused, so the measure after it starts clean.
            GC.Collect();
            Resources.UnloadUnusedAssets();
            yield return new WaitForSecondsRealtime(2f);

            c.Put("removed", removed);
            yield return Measure(t, c, 8f);
        }

        // ------------------------------------------------------------------ persistence across a save

        static string Fingerprint(ItemDrop.ItemData it)
        {
            // The rarity display name for the item's current tier becomes part of the fingerprint,
            // with an empty string when no name is given.
            var rarity = PilotKit.Plain(LootRarity.Named(it, LootRarity.TierOf(it)) ?? "");
            var bits = new List<string>();
            foreach (var k in new[] { "MP_Rarity", "MP_Runes", "MP_Set", "MP_Asleep", "MP_Awoke" })
            {
                // Each of the five keys is always written, empty when the item lacks it, so two
                // items match only if every key agrees.
                bits.Add(k + "=" + (it.m_customData != null && it.m_customData.TryGetValue(k, out var v) ? v : ""));
            }
            bits.Add("name=" + rarity);
            // The result reads
            // prefab|MP_Rarity=v|MP_Runes=v|MP_Set=v|MP_Asleep=v|MP_Awoke=v|name=rarity, falling
            // back to the shared name when no drop prefab is set.
            return ((it.m_dropPrefab != null ? it.m_dropPrefab.name : it.m_shared.m_name)) + "|" + string.Join("|", bits.ToArray());
        }

        /// <summary>
        /// The file is named by world, so a check run on a world compares against the write made on
        /// that same world.
        /// </summary>
        static string PersistPath(TestPilot t) { return Path.Combine(t.OutDir, "persist-" + t.WorldName + ".txt"); }

        static IEnumerator PersistWrite(TestPilot t)
        {
            PilotLoot.LootOn();
            yield return t.Run("persist", "write marked items", c =>
            {
                var me = PilotKit.Me;
                // Rings and coins are the only items kept; everything else in the bag is removed
                // before the test gear is added.
                PilotKit.ClearBagBut(i => LanternRing.IsRing(i) || PilotKit.IsCoins(i));
                var keep = new List<string>();
                var gear = new[] { "SwordIron", "ArmorIronChest", "HelmetBronze", "CapeTrollHide", "Bow", "ShieldBronzeBuckler" };
                int n = 1;
                foreach (var g in gear)
                {
                    var it = PilotKit.Carry(PilotKit.Make(g, 1));
                    // The tier counter gives 2, 3, 4, 1, 2, 3 for the six pieces in order;
                    // Math.Min caps any value above 4.
                    LootRarity.Give(it, Math.Min(4, (n++ % 4) + 1));
                    // The sword is then raised to tier 3 and given two runes, so its fingerprint
                    // is taken after those changes.
                    if (g == "SwordIron") { LootRarity.Give(it, 3); LootRunes.Put(it, 0, "tiwaz"); LootRunes.Put(it, 1, "sowilo"); }
                    if (g == "ArmorIronChest") { it.m_customData["MP_Set"] = "moder"; }
                    keep.Add("bag\t" + Fingerprint(it));
                }
                var at = me.transform.position + me.transform.forward * 3f + Vector3.up;
                for (int k = 0; k < 3; k++)
                {
                    // Three bronze axes of tiers 2, 3 and 4 are dropped one unit apart in front of
                    // the player.
                    var it = PilotKit.Make("AxeBronze", 1);
                    LootRarity.Give(it, k + 2);
                    ItemDrop.DropItem(it, 1, at + Vector3.right * k, Quaternion.identity);
                    keep.Add("ground\t" + Fingerprint(it));
                }
                // The drop point is written with invariant culture, two decimals per axis, so the
                // file reads the same under any locale.
                keep.Add("at\t" + at.x.ToString("0.00", CultureInfo.InvariantCulture) + "," + at.y.ToString("0.00", CultureInfo.InvariantCulture) + "," + at.z.ToString("0.00", CultureInfo.InvariantCulture));
                File.WriteAllLines(PersistPath(t), keep.ToArray());
                c.Put("written", keep.Count);
            });
        }

        /// <summary>
        /// Reads back what the last save promised: the same marked items, in the same state. This
        /// catches a marking lost at serialisation the run that wrote it could not see.
        /// </summary>
        static IEnumerator PersistCheck(TestPilot t)
        {
            PilotLoot.LootOn();
            // The wait gives the reloaded world three seconds to settle before anything is
            // compared.
            yield return new WaitForSeconds(3f);
            yield return t.Run("persist", "marked items survive a reload", c =>
            {
                var path = PersistPath(t);
                if (!File.Exists(path))
                {
                    c.Skip("no persist file from a write run");
                    return;
                }
                var rows = File.ReadAllLines(path);
                // The line prefixes are cut by their lengths: "bag\t" is 4 characters, "ground\t"
                // is 7.
                var bag = rows.Where(l => l.StartsWith("bag\t", StringComparison.Ordinal)).Select(l => l.Substring(4)).ToList();
                var ground = rows.Where(l => l.StartsWith("ground\t", StringComparison.Ordinal)).Select(l => l.Substring(7)).ToList();

                var bagHave = PilotKit.Bag.GetAllItems().Select(Fingerprint).ToList();
                var groundHave = PilotKit.Near<ItemDrop>(PilotKit.Me.transform.position, 30f).Where(d => d.m_itemData != null).Select(d => Fingerprint(d.m_itemData)).ToList();
                // Ground rows are matched against bag items as well, so a ground item that has
                // since been picked up still counts.
                groundHave.AddRange(bagHave);

                // Matching only tests presence, so two identical recorded rows are both satisfied
                // by one matching item.
                int bagMatched = bag.Count(w => bagHave.Contains(w));
                int groundMatched = ground.Count(w => groundHave.Contains(w));
                c.Put("bag_matched", bagMatched + "/" + bag.Count);
                c.Put("ground_matched", groundMatched + "/" + ground.Count);
                c.Expect(bagMatched == bag.Count, "bag items changed across reload: missing " + TestPilot.Short(string.Join(" ;; ", bag.Where(w => !bagHave.Contains(w)).ToArray()), 800) + " have " + TestPilot.Short(string.Join(" ;; ", bagHave.ToArray()), 800));
                c.Expect(groundMatched == ground.Count, "ground items changed across reload: have " + TestPilot.Short(string.Join(" ;; ", groundHave.ToArray()), 800));

                // Nearby drops and the bag are cleared afterwards, while the persist file is left
                // in place.
                foreach (var d in PilotKit.Near<ItemDrop>(PilotKit.Me.transform.position, 30f))
                {
                    PilotKit.Remove(d.gameObject);
                }
                PilotKit.ClearBag();
            });
        }

        // ------------------------------------------------------------------ worn path render

        /// <summary>
        /// A full stage worn patch that was never sent is sent once it is walked on, and not sent
        /// again when it is walked on right after.
        /// </summary>
        static IEnumerator WornRepaint(TestPilot t)
        {
            // The worn path option is switched on and given a second before the check reads it.
            PilotKit.Cfg("6 - World", "Worn paths", true);
            yield return new WaitForSeconds(1f);
            yield return t.Run("wornpaths", "a worn patch that never painted is sent again later", c =>
            {
                // A client skips the test, since the handler's counts live on the server.
                if (PilotKit.Remote)
                {
                    c.Skip("the server keeps the worn path counts, so a client cannot walk a patch on its own");
                    return;
                }
                var class_ = Traverse.Create(typeof(WornPaths));
                c.Put("on", class_.Property("On").GetValue<bool>());
                c.Put("world_seconds", ZNet.instance.GetTimeSeconds());

                // The worn path state is private to the class, so it is reached by reflection.
                var cells = class_.Field("Cells").GetValue<IDictionary>();
                var heard = class_.Field("LastHeard").GetValue<IDictionary>();
                var steps = class_.Field("Steps").GetValue<IDictionary>();
                var cellType = AccessTools.Inner(typeof(WornPaths), "Cell");
                if (!c.Expect(cells != null && heard != null && steps != null && cellType != null, "could not reach the worn path cells"))
                {
                    return;
                }

                // Load runs before the cell is placed, so a load that replaces the cell table
                // cannot drop the test cell.
                class_.Method("Load").GetValue();
                // Cell 4000, 4000 is the one borrowed; any cell already stored there is kept and
                // put back in the finally block.
                int x = 4000, z = 4000;
                long key = class_.Method("Key", (object)x, (object)z).GetValue<long>();
                var saved = cells.Contains(key) ? cells[key] : null;
                var cell = Activator.CreateInstance(cellType);
                var inner = Traverse.Create(cell);
                // Stage 3 with Sent at 0.0 is the never-sent, full stage state this test sets up.
                inner.Field("Stage").SetValue(3);
                inner.Field("Sent").SetValue(0.0);
                cells[key] = cell;

                // One step on a stage 3 patch that was never sent.
                try
                {
                    var pkg = new ZPackage();
                    // The package holds 1, x and z and is rewound to position 0 so OnWear reads it
                    // from the start.
                    pkg.Write(1);
                    pkg.Write(x);
                    pkg.Write(z);
                    pkg.SetPos(0);
                    // LastHeard and Steps are emptied before each call so each call starts from
                    // empty step tracking.
                    heard.Clear();
                    steps.Clear();
                    // The local peer's UID is passed as the sender, and afterwards Sent is read
                    // back from the same cell object.
                    class_.Method("OnWear", ZNet.GetUID(), pkg).GetValue();
                    double first = inner.Field("Sent").GetValue<double>();
                    c.Put("sent_first", first);
                    c.Expect(first > 0, "a full stage patch walked on again was not sent to be painted");

                    // Walked again right away: not sent twice.
                    pkg = new ZPackage();
                    // The second package is built the same way, since the first one was read to
                    // its end.
                    pkg.Write(1);
                    pkg.Write(x);
                    pkg.Write(z);
                    pkg.SetPos(0);
                    heard.Clear();
                    steps.Clear();
                    class_.Method("OnWear", ZNet.GetUID(), pkg).GetValue();
                    double again = inner.Field("Sent").GetValue<double>();
                    c.Put("sent_again", again);
                    // The second call must leave Sent at exactly the value the first call set.
                    c.Expect(again == first, "the same patch was sent again within ten minutes");
                }
                finally
                {
                    // The borrowed key gets its earlier cell back, or is removed if it had none,
                    // even when a check or call above throws.
                    if (saved != null)
                    {
                        cells[key] = saved;
                    }
                    else
                    {
                        cells.Remove(key);
                    }
                }
            });
        }
    }
}
