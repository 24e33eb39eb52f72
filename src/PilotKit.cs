using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Helpers the pilot uses to drive the local player: configuration, items, spawning, movement, terrain and tooltips.
    /// </summary>
    internal static class PilotKit
    {
        internal static Player Me { get { return Player.m_localPlayer; } }
        internal static Inventory Bag { get { return Me.GetInventory(); } }

        /// <summary>A number as the configuration file would want it: a period, not the system language's comma.</summary>
        internal static string F(float v)
        {
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        // ----- Configuration ------------------------------------------------------------------------------

        internal static bool Cfg(string section, string key, object value)
        {
            ConfigFile cfg = Plugin.Settings;
            ConfigDefinition def = new ConfigDefinition(section, key);
            if (cfg == null || !cfg.ContainsKey(def)) { TestPilot.Log("no setting " + section + "/" + key); return false; }
            ConfigEntryBase entry = cfg[def];
            object boxed = value;
            // A value of another type is converted into the entry's own type first, so an int 3
            // can set a float setting; an unconvertible value throws here.
            if (entry.SettingType != value.GetType()) boxed = Convert.ChangeType(value, entry.SettingType, CultureInfo.InvariantCulture);
            entry.BoxedValue = boxed;
            return true;
        }

        /// <summary>Set a grouped setting everywhere it is meant to be: locally, and on the server via the mod's own packet.</summary>
        internal static IEnumerator ServerCfg(string section, string key, object value, Func<bool> took, TestPilot.Check c = null)
        {
            // The local set always happens first, on a server and off it alike.
            Cfg(section, key, value);
            if (Remote)
            {
                ConfigDefinition def = new ConfigDefinition(section, key);
                ZNetPeer server = ZNet.instance.GetServerPeer();
                if (Plugin.Settings != null && Plugin.Settings.ContainsKey(def) && server != null && ZRoutedRpc.instance != null)
                {
                    ConfigEntryBase entry = Plugin.Settings[def];
                    // Same conversion as Cfg, so the string sent over the wire is written from the
                    // entry's own type.
                    object boxed = entry.SettingType == value.GetType() ? value : Convert.ChangeType(value, entry.SettingType, CultureInfo.InvariantCulture);
                    ZPackage pkg = new ZPackage();
                    // Field order is section, key, then the value as TOML text, after a fixed
                    // leading tag; the server reads them back in that order.
                    pkg.Write("cysara");
                    pkg.Write(section);
                    pkg.Write(key);
                    pkg.Write(TomlTypeConverter.ConvertToString(boxed, entry.SettingType));
                    ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, "CysaRa_AdminSet2", pkg);
                }
                // Polls `took` every half second for up to fifteen seconds; the wait ends early as
                // soon as the server's answer shows.
                for (float w = 0f; w < 15f && !took(); w += 0.5f) yield return new WaitForSeconds(0.5f);
            }
            // The check records the value either way, marked when `took` was still false at the
            // end.
            c?.Put("set_" + key, value?.ToString() + (took() ? "" : " (did not take)"));
        }

        /// <summary>
        /// The boxed current value, or null when the settings file or the entry is absent.
        /// </summary>
        internal static object CfgGet(string section, string key)
        {
            ConfigDefinition def = new ConfigDefinition(section, key);
            if (Plugin.Settings == null || !Plugin.Settings.ContainsKey(def)) return null;
            return Plugin.Settings[def].BoxedValue;
        }

        // ----- Things ------------------------------------------------------------------------------------

        internal static GameObject Prefab(string name)
        {
            if (ZNetScene.instance == null) return null;
            return ZNetScene.instance.GetPrefab(name);
        }

        /// <summary>A finished item: cloned from the game's own definition so durability, materials and icon are right, then set to what we need.</summary>
        internal static ItemDrop.ItemData Make(string prefab, int quality = 1)
        {
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            // Null for a name ObjectDB does not know or a prefab with no ItemDrop, before any
            // clone is made.
            if (drop == null) return null;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            // The drop prefab is set on the clone so code that reads an item's prefab name finds
            // it.
            item.m_dropPrefab = go;
            item.m_quality = quality;
            item.m_stack = 1;
            // Durability is set after quality, since maximum durability depends on quality.
            item.m_durability = item.GetMaxDurability();
            return item;
        }

        /// <summary>
        /// Point the pilot at `way`: the body turns to it AND the view does, or the next attack swings somewhere else.
        /// </summary>
        internal static void Aim(UnityEngine.Vector3 way)
        {
            Player p = Me;
            // Only the horizontal direction counts; pitch is set to zero below.
            way.y = 0f;
            // A direction with almost no horizontal length has no heading, and LookRotation of it
            // would give a meaningless rotation, so nothing changes.
            if (p == null || way.sqrMagnitude < 0.0001f) return;
            Quaternion q = Quaternion.LookRotation(way.normalized);
            p.transform.rotation = q;
            Traverse t = Traverse.Create(p);
            t.Field("m_lookYaw").SetValue(q);
            t.Field("m_lookPitch").SetValue(0f);
            // Zero mouse movement, so input this frame does not turn the view away again.
            p.SetMouseLook(Vector2.zero);
        }

        /// <summary>
        /// Returns the added item, which the caller uses to find or equip it.
        /// </summary>
        internal static ItemDrop.ItemData Give(string prefab, int stack = 1, int quality = 1)
        {
            // Through the player's own Inventory rather than ObjectDB.
            return Bag.AddItem(prefab, stack, quality, 0, 0L, "", true, false);
        }

        internal static ItemDrop.ItemData Carry(ItemDrop.ItemData item)
        {
            if (item == null) return null;
            // Null when the bag has no room, so callers never hold an item that is not in it.
            if (!Bag.AddItem(item)) return null;
            return item;  // the object that actually went in, so TestPilot.Held finds it
        }

        /// <summary>
        /// Empty the bag, keeping what the showcase needs while it is on.
        /// </summary>
        internal static void ClearBag()
        {
            Player p = Me;
            // With the showcase on, only items PilotShowcase.Keeps rejects are removed, and that
            // path forgets loot marks too.
            if (PilotShowcase.On) { ClearBagBut(PilotShowcase.Keeps); return; }
            // Unequip before removal so equipped items do not stay worn after they leave the bag.
            p.UnequipAllItems();
            Bag.RemoveAll();
            LootMarks.Forget(p);
        }

        internal static void ClearBagBut(Func<ItemDrop.ItemData, bool> keep)
        {
            Player p = Me;
            // A copy of the list is iterated, since removing from the live list inside the loop
            // would break the enumeration.
            foreach (ItemDrop.ItemData item in Bag.GetAllItems().ToList())
            {
                if (keep(item)) continue;
                // An equipped item is taken off before removal, as ClearBag does for all of them.
                if (item.m_equipped) p.UnequipItem(item, false);
                Bag.RemoveItem(item);
            }
            LootMarks.Forget(p);
        }

        internal static bool IsCoins(ItemDrop.ItemData item)
        {
            return EquipmentSlots.IsCoins(item);
        }

        /// <summary>
        /// Counts by the item's shared display name, so every quality and stack of that item is
        /// counted; 0 for an unknown prefab.
        /// </summary>
        internal static int CountOf(string prefab)
        {
            GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
            if (go == null) return 0;
            return Bag.CountItems(go.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
        }

        // ----- ZNetScene ----------------------------------------------------------------------------------

        /// <summary>Instantiate a prefab by name, and give it a level the way a leveled spawn would.</summary>
        internal static GameObject Spawn(string prefab, Vector3 at, int level = 1)
        {
            GameObject gun = Prefab(prefab);
            if (gun == null) return null;
            GameObject go = UnityEngine.Object.Instantiate(gun, at, Quaternion.identity);
            // Level 1 is the default, so only higher levels are set; objects with no Character are
            // spawned unleveled.
            if (level > 1)
            {
                Character c = go.GetComponent<Character>();
                if (c != null) c.SetLevel(level);
            }
            return go;
        }

        /// <summary>Bring the pilot to a point and hold them there while the ground comes to them.</summary>
        internal static IEnumerator MoveTo(Vector3 at)
        {
            Player p = Me;
            if (p == null) yield break;
            // A rigid body that is not where the character is holds the character out of the world. Put the rigid body
            // and the object together first, and teleport only when that does not hold.
            Rigidbody body = p.GetComponent<Rigidbody>();
            // Up to three direct placements, each with 0.3 s for physics to settle, about 0.9 s in
            // all, before falling back to a teleport.
            for (int i = 0; i < 3; i++)
            {
                if (body != null) { body.velocity = Vector3.zero; body.position = at; }
                p.transform.position = at;
                yield return new WaitForSeconds(0.3f);
                // Close enough counts only horizontally within 1.5 m, since the height can differ
                // once the character lands.
                if (Utils.DistanceXZ(p.transform.position, at) < 1.5f) yield break;
            }
            p.TeleportTo(at, p.transform.rotation, false);
            // Waits up to eight seconds for the teleport to finish and land within 1.5 m; it
            // returns then even if it has not.
            for (float w = 0f; w < 8f && (p.IsTeleporting() || Utils.DistanceXZ(p.transform.position, at) > 1.5f); w += 0.5f)
                yield return new WaitForSeconds(0.5f);
        }

        /// <summary>
        /// A point in front of the pilot on the ground there, for putting a target or a marker where it cannot be mistaken for the player.
        /// </summary>
        internal static Vector3 Ahead(float metres, float side = 0f)
        {
            Transform t = Me.transform;
            Vector3 at = t.position + t.forward * metres + t.right * side;
            // On solid ground the point sits 0.3 m above it; when no height is found, the pilot's
            // own height is kept.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out float y, 1000)) at.y = y + 0.3f;
            return at;
        }

        internal static void Remove(GameObject go)
        {
            if (go == null) return;
            ZNetView view = go.GetComponent<ZNetView>();
            // A networked object is claimed first so the destroy is done by its owner; anything
            // else is destroyed only locally.
            if (view != null && view.IsValid()) { view.ClaimOwnership(); view.Destroy(); }
            else UnityEngine.Object.Destroy(go);
        }

        /// <summary>
        /// A hit as an attacker's item would make one: its damage up front and its type, rather than everything left at zero,
        /// with the attacker set on it.
        /// </summary>
        internal static HitData Hit(Character attacker, float slash, float blunt = 0f, HitData.HitType type = HitData.HitType.PlayerHit)
        {
            HitData h = new HitData();
            h.m_damage.m_slash = slash;
            h.m_damage.m_blunt = blunt;
            h.m_hitType = type;
            // With no attacker the hit is placed at the origin.
            h.m_point = attacker != null ? attacker.transform.position : UnityEngine.Vector3.zero;
            h.m_dir = UnityEngine.Vector3.forward;
            h.SetAttacker(attacker);
            return h;
        }

        /// <summary>The health the pilot's current food adds up to.</summary>
        internal static float FoodHealth(Player p)
        {
            // The three out parameters come back through the array; only the first, the health
            // total, is used.
            object[] args = new object[] { 0f, 0f, 0f };
            AccessTools.Method(typeof(Player), "GetTotalFoodValue").Invoke(p, args);
            return (float)args[0];
        }

        // ----- Network and ground ------------------------------------------------------------------------

        /// <summary>True on a server the pilot has to reach over the network.</summary>
        internal static bool Remote
        {
            // False both with no network at all and on the server or host itself.
            get { return ZNet.instance != null && !ZNet.instance.IsServer(); }
        }

        /// <summary>Free placements on or off, returning the player's previous no-cost setting.</summary>
        internal static bool NoCost(bool on)
        {
            Player p = Me;
            if (p == null) return false;
            // The old value is read before writing, so a caller can put it back later.
            bool was = p.NoCostCheat();
            Traverse.Create(p).Field("m_noPlacementCost").SetValue(on);
            return was;
        }

        /// <summary>The registered objects in the zone of a point that have no instance here, as a report of what is not loaded.</summary>
        internal static string Blocking(Vector3 at)
        {
            if (ZDOMan.instance == null || ZNetScene.instance == null) return "";
            List<ZDO> near = new List<ZDO>();
            // Only the zone that holds the point is searched.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(at), new SimulationDistance(1, 0, false), near, null);
            List<string> hid = new List<string>();
            foreach (ZDO z in near)
            {
                GameObject pf = ZNetScene.instance.GetPrefab(z.GetPrefab());
                if (pf != null && ZNetScene.instance.FindInstance(z) == null)
                    hid.Add(pf.name + " owner " + z.GetOwner() + " at " + z.GetPosition().ToString("F0"));
            }
            // At most thirty entries, to keep one log line readable.
            return string.Join(" | ", hid.Take(30).ToArray());
        }

        /// <summary>TerrainComp.DoOperation, bound once so the ground can be edited by the game's own means; null when the
        /// internal signature has moved.</summary>
        private static readonly Action<TerrainComp, Vector3, Vector3, TerrainOp.Settings> TerrainDo =
            SafeAccess.Call<Action<TerrainComp, Vector3, Vector3, TerrainOp.Settings>>(typeof(TerrainComp), "DoOperation");

        /// <summary>Reset the terrain back to its own height.</summary>
        /// <remarks>
        /// Through TerrainComp.DoOperation, which rebuilds and syncs the mesh. Returns how many terrain compilers it was run on,
        /// or -1 when the operation is not available.
        /// </remarks>
        internal static int ResetGround(Vector3 centre, float half)
        {
            // -1 means the terrain operation could not be bound, unlike 0, which means no owned
            // terrain was found.
            if (TerrainDo == null) return -1;
            // The game's own smooth, flagged so the ground is not repainted as having been worked at.
            TerrainOp.Settings st = new TerrainOp.Settings();
            st.m_level = false; st.m_raise = false; st.m_paintCleared = false;
            // Both the radius and the power reach the game's own smooth.
            st.m_smooth = true; st.m_smoothRadius = half; st.m_smoothPower = -777f;
            st.m_square = true; st.m_levelOffset = 0f;
            int done = 0;
            List<Heightmap> all = new List<Heightmap>();
            // The search reaches 1.5 times the half size, so heightmaps touching the patch's
            // corners are found as well.
            Heightmap.FindHeightmap(centre, half * 1.5f, all);
            foreach (Heightmap hm in all)
            {
                TerrainComp tc = hm != null ? hm.GetAndCreateTerrainCompiler() : null;
                // Only terrain this client owns is edited; others are skipped and left out of the
                // count.
                if (tc == null || !tc.IsOwner()) continue;
                TerrainDo(tc, centre, Vector3.zero, st);
                done++;
            }
            return done;
        }

        /// <summary>
        /// Flatten the ground under a square patch to one height, with the game's own level operation.
        /// </summary>
        internal static int LevelGround(Vector3 centre, float half, float y)
        {
            if (TerrainDo == null) return -1;
            // m_level with a small radius, applied on three-metre centres across the patch.
            TerrainOp.Settings st = new TerrainOp.Settings();
            st.m_level = true; st.m_levelRadius = 1f; st.m_levelOffset = 0f;
            st.m_square = true; st.m_raise = false; st.m_smooth = false; st.m_paintCleared = false;
            int done = 0;
            List<Heightmap> all = new List<Heightmap>();
            float x0 = Mathf.Round(centre.x - half);
            float z0 = Mathf.Round(centre.z - half);
            // The bound runs one metre past the patch edge, so with three-metre steps the far edge
            // is still covered.
            for (float x = x0; x <= centre.x + half + 1f; x += 3f)
                for (float z = z0; z <= centre.z + half + 1f; z += 3f)
                {
                    // Each point carries the target height y, which the level operation flattens
                    // to.
                    Vector3 p = new Vector3(x, y, z);
                    all.Clear();
                    Heightmap.FindHeightmap(p, 1.5f, all);
                    foreach (Heightmap hm in all)
                    {
                        TerrainComp tc = hm != null ? hm.GetAndCreateTerrainCompiler() : null;
                        if (tc == null || !tc.IsOwner()) continue;
                        TerrainDo(tc, p, Vector3.zero, st);
                        done++;
                    }
                }
            return done;
        }

        /// <summary>
        /// Make the ground under a square patch uneven: points on three-metre centres are levelled to the ground height plus
        /// an offset of up to `most`, varying by row and column.
        /// </summary>
        internal static int BumpGround(Vector3 centre, float half, float most)
        {
            if (TerrainDo == null || ZoneSystem.instance == null) return -1;
            TerrainOp.Settings st = new TerrainOp.Settings();
            st.m_level = true; st.m_levelRadius = 1f; st.m_levelOffset = 0f;
            st.m_square = true; st.m_raise = false; st.m_smooth = false; st.m_paintCleared = false;
            int done = 0;
            int rows = 0;
            // Offsets repeat every three points along a row, and every other row is raised by a quarter of the roughness.
            List<Heightmap> all = new List<Heightmap>();
            float x0 = Mathf.Round(centre.x - half);
            float z0 = Mathf.Round(centre.z - half);
            for (float x = x0; x <= centre.x + half + 1f; x += 3f)
            {
                int k = 0;
                for (float z = z0; z <= centre.z + half + 1f; z += 3f)
                {
                    // The value comes from (rows + 2k) % 3, minus 1, times `most`, which gives
                    // -most, 0 or +most; for example rows 0 and k 1 gives +most, plus 0.25·most on
                    // even rows.
                    float h = ((rows + 2 * k) % 3 - 1) * most + (rows % 2 == 0 ? 0.25f * most : 0f);
                    Vector3 p = new Vector3(x, 0f, z);
                    // Heights are the generated ground height plus the offset, not the current
                    // edited surface.
                    p.y = ZoneSystem.instance.GetGroundHeight(p) + h;
                    all.Clear();
                    Heightmap.FindHeightmap(p, 1.5f, all);
                    foreach (Heightmap hm in all)
                    {
                        TerrainComp tc = hm != null ? hm.GetAndCreateTerrainCompiler() : null;
                        if (tc == null || !tc.IsOwner()) continue;
                        TerrainDo(tc, p, Vector3.zero, st);
                        done++;
                    }
                    k++;
                }
                rows++;
            }
            return done;
        }

        /// <summary>The largest |m_levelDelta| (or level plus smooth delta) over the vertices within a square patch around a point.</summary>
        internal static float MostLevelDelta(Vector3 centre, float half)
        {
            float m = 0f;
            List<Heightmap> all = new List<Heightmap>();
            Heightmap.FindHeightmap(centre, half * 1.5f, all);
            foreach (Heightmap hm in all)
            {
                // Compilers that already exist are read and none is created, so reading a patch
                // never adds terrain data.
                TerrainComp tc = hm != null ? TerrainComp.FindTerrainCompiler(hm.transform.position) : null;
                if (tc == null) continue;
                Traverse t = Traverse.Create(tc);
                float[] d = t.Field("m_levelDelta").GetValue<float[]>();
                float[] s = t.Field("m_smoothDelta").GetValue<float[]>();
                int w = t.Field("m_width").GetValue<int>();
                if (d == null || w <= 0) continue;
                // The grid has w+1 vertices on a side, centred on the heightmap, so index i lies
                // at column i % stride and row i / stride.
                int stride = w + 1;
                for (int i = 0; i < d.Length; i++)
                {
                    float vx = hm.transform.position.x + (i % stride - w / 2) * hm.m_scale;
                    float vz = hm.transform.position.z + (i / stride - w / 2) * hm.m_scale;
                    if (Mathf.Abs(vx - centre.x) > half || Mathf.Abs(vz - centre.z) > half) continue;
                    // A smooth array that is missing or short counts as zero for those vertices.
                    float total = d[i] + (s != null && i < s.Length ? s[i] : 0f);
                    m = Mathf.Max(m, Mathf.Max(Mathf.Abs(d[i]), Mathf.Abs(total)));
                }
            }
            return m;
        }

        /// <summary>Wait for the terrain work just done to be rebuilt and made visible.</summary>
        internal static IEnumerator GroundRebuilt()
        {
            // Three frames first for the rebuild, then half a second for the mesh to show.
            for (int i = 0; i < 3; i++) yield return null;
            yield return new WaitForSeconds(0.5f);
        }

        internal static IEnumerator Settle(float most = 60f)
        {
            // Reports when the wait runs out, so a teleport that never landed shows up here rather than in an unrelated check.
            Player p = Me;
            // Checks every half second and stops as soon as the teleport ends or `most` seconds
            // pass.
            for (float w = 0f; w < most && p != null && p.IsTeleporting(); w += 0.5f) yield return new WaitForSeconds(0.5f);
            if (p != null && p.IsTeleporting())
            {
                Vector3 dest = Traverse.Create(p).Field("m_teleportTargetPos").GetValue<Vector3>();
                TestPilot.Log("the tester is still teleporting after " + most.ToString() + " s, to " + dest.ToString("F0")
                    + ", area ready " + ZNetScene.instance.IsAreaReady(dest) + ", not loaded: " + Blocking(dest));
            }
        }

        /// <summary>
        /// One place every suite asks "am I standing somewhere I can be hurt": false, with the teleport's target and what is
        /// not loaded there put on the check, while the tester is still teleporting.
        /// </summary>
        internal static bool Grounded(TestPilot.Check c)
        {
            Player p = Me;
            // Having no player counts as grounded, so suites are not failed for that.
            if (p == null || !p.IsTeleporting()) return true;
            Vector3 to = Traverse.Create(p).Field("m_teleportTargetPos").GetValue<Vector3>();
            c.Put("stuck_teleport_to", to.ToString("F0"));
            c.Put("stuck_area_ready", ZNetScene.instance.IsAreaReady(to));
            c.Put("stuck_not_loaded", Blocking(to));
            c.Fail("the tester is stuck in a teleport, so nothing can hit them; see stuck_not_loaded for what holds the landing");
            return false;
        }

        internal static IEnumerator Frames(int n)
        {
            // Runs n frames first, with the network wait added only on a client.
            for (int i = 0; i < n; i++) yield return null;
            // On a server the pilot's own request has to travel to it, be answered, and come back before the next read.
            if (Remote) yield return new WaitForSecondsRealtime(1.5f);
        }

        /// <summary>Give an object's ownership to the server. On a server the client's memory is only a copy; the world's
        /// instance is the one in the routed object's own data.</summary>
        internal static bool HandToServer(GameObject go)
        {
            // False on the server itself, since it already owns what it holds.
            if (!Remote || go == null) return false;
            ZNetView view = go.GetComponent<ZNetView>();
            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (view == null || !view.IsValid() || server == null) return false;
            // Ownership is written straight into the object's ZDO, and the server's own copy then
            // carries the change.
            view.GetZDO().SetOwner(server.m_uid);
            return true;
        }

        internal static IEnumerator Seconds(float s)
        {
            yield return new WaitForSeconds(s);
        }

        // ----- The tooltip the game itself would show --------------------------------------------------------

        internal static string Tooltip(ItemDrop.ItemData item)
        {
            return ItemDrop.ItemData.GetTooltip(item, item.m_quality, false, (float)item.m_worldLevel);
        }

        /// <summary>A text with the game's own translation applied first, then its rich-text marks taken off.</summary>
        internal static string Plain(string s)
        {
            // Translation is done before the tags are taken off, because translated text can carry
            // tags of its own.
            if (s != null && Localization.instance != null) s = Localization.instance.Localize(s);
            return s == null ? "" : Regex.Replace(s, "<[^>]*>", "");
        }

        /// <summary>Every instance of a component within a radius, by the things that genuinely exist in the world.</summary>
        internal static List<T> Near<T>(Vector3 at, float radius) where T : UnityEngine.Component
        {
            List<T> found = new List<T>();
            // Every object of the type in the scene is scanned, so the cost grows with the scene.
            foreach (T c in UnityEngine.Object.FindObjectsOfType<T>())
                if (c != null && Vector3.Distance(c.transform.position, at) <= radius) found.Add(c);
            return found;
        }

        /// <summary>The game's own heal, for between cases: a case that kills or hurts the tester leaves the next one to start dead.</summary>
        internal static void Heal(Player p)
        {
            p.SetHealth(p.GetMaxHealth());
        }
    }
}
