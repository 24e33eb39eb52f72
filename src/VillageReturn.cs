using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Villager death and whether they come back.
    //
    // In Immortal a killing blow is stopped before death is decided, the
    // villager flees when badly hurt and mends over time. In Respawn a fallen
    // villager's home, role, name and village level are reported to the
    // server, written down per world, and a fresh villager is placed at that
    // home once the delay has passed and no player is close by.
    [HarmonyPatch]
    internal static class VillageReturn
    {
        // The client reports a villager's death to the server that owns the
        // world database.
        internal const string FellRpc = "CysaRa_VillageFolkFell";

        // The role stored on a villager's object, one-based.
        internal const string RoleKey = "MP_VillagerRole";

        // The config file holds the mode's own name, so these are part of it.
        internal const string Off = "Off";
        /// <summary>
        /// These strings are compared to the configured value with exact case.
        /// </summary>
        internal const string Respawn = "Respawn";
        internal const string Immortal = "Immortal";

        internal static readonly string[] Modes = { Off, Respawn, Immortal };

        // No respawn inside this of a player.
        internal const float ClearRange = 40f;

        /// <summary>
        /// Homes within 1.5 m of each other count as one slot, both in the waiting list and when a
        /// standing villager is checked for.
        /// </summary>
        private const float SameSlot = 1.5f;

        // How close a dead villager must have fallen to a settlement to be
        // coming back to it.
        private const float HomeReach = 90f;
        private const float TickEvery = 5f;

        // How long after a respawn before the same slot may be filled again.
        private const float ConfirmAfter = 60f;

        // The share of a villager's maximum health regained each time he mends.
        private const float MendShare = 0.03f;

        // The health share below which an immortal villager flees.
        private const float FleeBelow = 0.5f;

        /// <summary>
        /// A version tag written first in each fell message; a message with any other tag is
        /// dropped whole.
        /// </summary>
        private const int Wire = 1;

        private sealed class Slot
        {
            public Vector3 Home;
            public float Yaw;
            public int Role;
            /// <summary>
            /// Server time in seconds when the slot is due to respawn.
            /// </summary>
            public double Due;
            /// <summary>
            /// Starts far in the past, so the ConfirmAfter wait never holds back a slot's first
            /// respawn.
            /// </summary>
            public float SpawnedAt = -1000;
            public string Name;
            public int Level;
        }

        // --- Configuration -------------------------------------------------

        internal static Synced<string> Mode;
        internal static Synced<int> ReturnMinutes;

        internal static bool RespawnOn => Village.On && Mode != null && Mode.Value == Respawn;
        internal static bool ImmortalOn => Village.On && Mode != null && Mode.Value == Immortal;

        /// <summary>
        /// A missing setting counts as 10 minutes; anything else is kept between 1 and 120.
        /// </summary>
        private static float Minutes => Mathf.Clamp(ReturnMinutes != null ? ReturnMinutes.Value : 10, 1, 120);

        // Keeps him standing and fighting back. Outside Immortal the fleeing it
        // started is turned off again.
        internal static void Mend(Character character)
        {
            MonsterAI ai = character.GetComponent<MonsterAI>();
            if (!ImmortalOn)
            {
                if (ai != null && ai.m_fleeIfLowHealth > 0)
                {
                    ai.m_fleeIfLowHealth = 0;
                }

                return;
            }

            // Only raises the flee threshold and never lowers one set higher.
            if (ai != null && ai.m_fleeIfLowHealth < FleeBelow)
            {
                ai.m_fleeIfLowHealth = FleeBelow;
            }

            float max = character.GetMaxHealth();
            if (character.GetHealth() < max)
            {
                // Heals at least 1 point; with a maximum of 200 health, 3% gives 6 points.
                character.Heal(Mathf.Max(1f, max * MendShare), false);
            }
        }

        // --- Holding the man standing --------------------------------------

        // Runs early, so a villager at zero health is set back to one and
        // staggered before death is decided.
        [HarmonyPrefix, HarmonyPriority(800), HarmonyPatch(typeof(Character), "CheckDeath")]
        private static bool StayStanding(Character __instance)
        {
            try
            {
                // A villager already dead, or with health still above zero, is left to the normal
                // check.
                if (!ImmortalOn || __instance == null || __instance.IsDead() || __instance.GetHealth() > 0 || !Village.IsVillager(__instance))
                {
                    return true;
                }

                __instance.SetHealth(1f);
                __instance.Stagger(-__instance.transform.forward);
                // Returning false skips the game's own death check for this call.
                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }

        // --- Sending the man's address to the server ------------------------

        [HarmonyPrefix, HarmonyPatch(typeof(Character), "OnDeath")]
        private static void Fell(Character __instance)
        {
            try
            {
                if (!RespawnOn || __instance == null || !Village.IsVillager(__instance) || ZRoutedRpc.instance == null)
                {
                    return;
                }

                ZNetView view = __instance.GetComponent<ZNetView>();
                // Only the owner reports, so each death sends one message instead of one from each
                // client.
                if (view == null || !view.IsValid() || !view.IsOwner())
                {
                    return;
                }

                ZDO zdo = view.GetZDO();
                // A villager with no home stored comes back where he died.
                Vector3 home = zdo.GetVec3("MP_VillageHome", Vector3.zero);
                if (home == Vector3.zero)
                {
                    home = __instance.transform.position;
                }

                var package = new ZPackage();
                package.Write(Wire);
                package.Write(home);
                package.Write(__instance.transform.eulerAngles.y);
                package.Write(VillageLore.RoleOf(zdo.m_uid));
                package.Write(Village.NameFor(zdo));

                // The village level this home was settled at, so a respawn
                // puts that growth back.
                package.Write(zdo.GetInt("MP_VillageAdd", 0));

                // Target 0 on the server itself; a client sends to the server peer.
                ZNetPeer host = ZNet.instance != null && !ZNet.instance.IsServer() ? ZNet.instance.GetServerPeer() : null;
                ZRoutedRpc.instance.InvokeRoutedRPC(host != null ? host.m_uid : 0, FellRpc, package);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"A villager fell but their home could not be noted, so they will not come back: {e.Message}");
            }
        }

        // --- Server side: the ledger and the return ------------------------

        private static readonly List<Slot> Slots = new List<Slot>();
        private static string _path;
        private static float _nextTick;

        internal static void OnFell(long sender, ZPackage package)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || package == null || !RespawnOn)
            {
                return;
            }

            Slot fell;
            try
            {
                // A read past the end throws and is caught below, so a short message is dropped.
                if (package.ReadInt() != Wire)
                {
                    return;
                }

                fell = new Slot
                {
                    Home = package.ReadVector3(),
                    Yaw = package.ReadSingle(),
                    Role = package.ReadInt(),
                    Name = Clean(package.ReadString())
                };

                // Optional and last, so a message without it means a home
                // with no village level to remember.
                if (package.GetPos() < package.Size())
                {
                    // A negative level from the sender is taken as 0.
                    fell.Level = Mathf.Max(0, package.ReadInt());
                }
            }
            catch (Exception)
            {
                return;
            }

            EnsureLoaded();
            // With no world loaded the path stays null and the death is not recorded; a death far
            // from any settlement, or at a home already waiting, is ignored.
            if (_path == null || (VillageLife.Near(fell.Home, HomeReach) == null && !VillageLife.BuiltNear(fell.Home, HomeReach)) || Find(fell.Home) != null)
            {
                return;
            }

            // The delay is set when the death arrives, so a later change to the minutes does not
            // move slots already waiting.
            fell.Due = ZNet.instance.GetTimeSeconds() + Minutes * 60f;
            Slots.Add(fell);
            Save();
            Plugin.Log.LogInfo($"Villager {fell.Name} fell near {Mathf.RoundToInt(fell.Home.x)}, {Mathf.RoundToInt(fell.Home.z)} and comes back home in {Minutes} minute(s).");
        }

        // A slot only comes off the list once someone is standing at it again,
        // or once its village has lost the level it was settled at.
        internal static void ServerTick()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || Time.time < _nextTick)
            {
                return;
            }

            _nextTick = Time.time + TickEvery;
            if (!RespawnOn)
            {
                return;
            }

            EnsureLoaded();
            if (_path == null || Slots.Count == 0 || ZDOMan.instance == null || ZoneSystem.instance == null)
            {
                return;
            }

            // Taken once for the whole list rather than once per slot.
            List<ZDO> characters = ZNet.instance.GetAllCharacterZDOS();
            double now = ZNet.instance.GetTimeSeconds();
            bool changed = false;
            // Walks backwards so removing the current slot does not skip the next.
            for (int i = Slots.Count - 1; i >= 0; i--)
            {
                Slot fell = Slots[i];
                if (now < fell.Due)
                {
                    continue;
                }

                // Only a due slot is checked for a standing villager; a slot not yet due is never
                // removed here.
                if (Standing(fell.Home))
                {
                    Slots.RemoveAt(i);
                    changed = true;
                    continue;
                }

                // After a spawn the slot waits 60 seconds, so the new villager can show up in the
                // object list before another is spawned for the same home.
                if (Time.time - fell.SpawnedAt < ConfirmAfter)
                {
                    continue;
                }

                // Nothing spawns into a zone not loaded.
                if (!ZoneSystem.instance.IsZoneLoaded(fell.Home))
                {
                    continue;
                }

                // A villager settled at a village level comes back only while
                // the village still has that level, and only once it is built.
                VillageLife.Place home = VillageLife.Near(fell.Home, HomeReach);
                if (fell.Level > 0 && home != null && VillageLife.GrowthOn)
                {
                    // The slot is removed for good here, not paused, when the village has lost the
                    // level.
                    if (fell.Level > VillageLife.LevelOf(home))
                    {
                        Slots.RemoveAt(i);
                        changed = true;
                        Plugin.Log.LogInfo($"Villager {fell.Name} came with level {fell.Level} of the village near {Mathf.RoundToInt(fell.Home.x)}, {Mathf.RoundToInt(fell.Home.z)}, which it has lost since, so a villager comes back to that home when the village grows that level again.");
                        continue;
                    }

                    if (home.Built < fell.Level)
                    {
                        continue;
                    }
                }

                // A home with no place nearby still respawns if something was built there.
                if (home == null && !VillageLife.BuiltNear(fell.Home, HomeReach))
                {
                    continue;
                }

                if (SettlementSiege.Busy(home))
                {
                    continue;
                }

                if (characters != null && VillageLife.AnyoneNear(characters, fell.Home, ClearRange))
                {
                    continue;
                }

                fell.SpawnedAt = Time.time;
                Slot made = fell;
                // The slot stays on the list after a spawn; it comes off only when a later tick
                // finds the villager standing at home.
                VillageLife.Place3("MP_Villager", fell.Home, Quaternion.Euler(0, fell.Yaw, 0), zdo =>
                {
                    zdo.Persistent = true;
                    zdo.Set("MP_VillageHome", made.Home);
                    zdo.Set("MP_VillagerName", made.Name);
                    // Stored one-based so that 0 can mean no role.
                    zdo.Set(RoleKey, made.Role + 1);
                    if (made.Level > 0)
                    {
                        // The growth comes back with the man, the same as it did when
                        // he was settled.
                        zdo.Set("MP_VillageAdd", made.Level);
                    }

                    Plugin.Log.LogInfo($"Villager {made.Name} came back home near {Mathf.RoundToInt(made.Home.x)}, {Mathf.RoundToInt(made.Home.z)}.");
                });
            }

            if (changed)
            {
                Save();
            }
        }

        // Someone living standing at home is enough to stop a fresh spawn
        // making two. This reads the server object manager, so it is as good
        // as the server's own view and no better.
        private static readonly List<ZDO> Near = new List<ZDO>();

        private static bool Standing(Vector3 home)
        {
            Near.Clear();
            // Searches only the zone holding the home, so a villager that strayed into the next
            // zone is not counted.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(home), new SimulationDistance(1, 0, false), Near);
            int villager = Village.VillagerHash;
            foreach (ZDO other in Near)
            {
                if (other != null && other.IsValid() && other.GetPrefab() == villager)
                {
                    Vector3 theirs = other.GetVec3("MP_VillageHome", Vector3.zero);
                    // A villager with no stored home is matched by where he stands now.
                    if (Vector3.Distance(theirs == Vector3.zero ? other.GetPosition() : theirs, home) <= SameSlot)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private static Slot Find(Vector3 home)
        {
            foreach (Slot slot in Slots)
            {
                if (Vector3.Distance(slot.Home, home) <= SameSlot)
                {
                    return slot;
                }
            }

            return null;
        }

        private static string Clean(string name)
        {
            // Pipes and line breaks are stripped because the save file is pipe-separated and
            // line-based.
            name = (name ?? "").Replace("|", "").Replace("\n", "").Replace("\r", "").Trim();
            if (name.Length > 40)
            {
                name = name.Substring(0, 40);
            }

            // A name empty after cleaning gets the first name in the list.
            return name.Length == 0 ? Village.Names[0] : name;
        }

        // --- The waiting list, persisted -----------------------------------

        private static void EnsureLoaded()
        {
            World world = ZNet.World;
            if (world == null)
            {
                return;
            }

            // The world's own save name, because that is what separates one
            // world from another and is stable across restarting it.
            string path = System.IO.Path.Combine(Paths.ConfigPath, "cysara-villagefolk-" + world.m_name + ".txt");
            // The file is read only when the world changes; within one world the list is kept in
            // memory.
            if (path == _path)
            {
                return;
            }

            _path = path;
            // The old world's slots are dropped even when the new file does not exist or fails to
            // read.
            Slots.Clear();
            try
            {
                if (!System.IO.File.Exists(path))
                {
                    return;
                }

                foreach (string line in System.IO.File.ReadAllLines(path, System.Text.Encoding.UTF8))
                {
                    string[] f = line.Split('|');
                    // Lines of fewer than eight fields or not tagged "f" are skipped; the level
                    // field is optional, for files written without it.
                    if (f.Length < 8 || f[0] != "f")
                    {
                        continue;
                    }

                    var slot = new Slot { Name = Clean(f[7]) };
                    // A field that fails to parse leaves that value at zero.
                    float.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out slot.Home.x);
                    float.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out slot.Home.y);
                    float.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out slot.Home.z);
                    float.TryParse(f[4], NumberStyles.Float, CultureInfo.InvariantCulture, out slot.Yaw);
                    int.TryParse(f[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out slot.Role);
                    double.TryParse(f[6], NumberStyles.Float, CultureInfo.InvariantCulture, out slot.Due);
                    if (f.Length >= 9)
                    {
                        int.TryParse(f[8], NumberStyles.Integer, CultureInfo.InvariantCulture, out slot.Level);
                        slot.Level = Mathf.Max(0, slot.Level);
                    }

                    // Duplicate homes in the file keep only the first line.
                    if (Find(slot.Home) == null)
                    {
                        Slots.Add(slot);
                    }
                }

                Plugin.Log.LogInfo($"Village folk come back: {Slots.Count} fallen villager(s) are waiting to come home in this world.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Could not read which villagers are waiting to come home: {e.Message}");
            }
        }

        private static void Save()
        {
            if (string.IsNullOrEmpty(_path))
            {
                return;
            }

            try
            {
                var lines = new List<string>();
                foreach (Slot slot in Slots)
                {
                    // Positions are rounded to hundredths and the due time to whole seconds, so a
                    // reload can move a home by up to 0.005 m.
                    lines.Add("f|" + slot.Home.x.ToString("0.##", CultureInfo.InvariantCulture) + "|" + slot.Home.y.ToString("0.##", CultureInfo.InvariantCulture) + "|" + slot.Home.z.ToString("0.##", CultureInfo.InvariantCulture) + "|" + slot.Yaw.ToString("0.#", CultureInfo.InvariantCulture) + "|" + slot.Role.ToString(CultureInfo.InvariantCulture) + "|" + slot.Due.ToString("0", CultureInfo.InvariantCulture) + "|" + slot.Name + "|" + slot.Level.ToString(CultureInfo.InvariantCulture));
                }

                // The file is written without a byte order mark.
                System.IO.File.WriteAllLines(_path, lines.ToArray(), new System.Text.UTF8Encoding(false));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Could not save which villagers are waiting to come home: {e.Message}");
            }
        }
    }
}
