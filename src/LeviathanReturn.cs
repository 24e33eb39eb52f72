using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // World recovery for leviathans. When one is destroyed on the server,
    // its prefab, place, rotation, scale and the time it went are written
    // to a file in the BepInEx folder, under the world's id. Once the
    // prefab's number of in-game days has passed, with its zone unloaded
    // and no player near, it is made again where it was, unless one is
    // already there or a player build or a grave is close.
    //
    // Server side only, and only while world recovery and this switch are on.
    internal static class LeviathanReturn
    {
        // Switch for this part of world recovery.
        internal static Synced<bool> Enabled;

        // Kept in the BepInEx folder.
        internal const string SaveFile = "cysara-leviathans.txt";

        private const int MostKept = 2000;
        private const int MostPerPass = 5;
        private const float PassEvery = 60f;
        private const float ClearOfBuilds = 30f;
        // Two of the same prefab closer than this are the same one.
        private const float SameSpot = 12f;

        internal static bool On
        {
            get { return WorldRecovery.On && Enabled != null && Enabled.Value; }
        }

        // One that is waiting to come back. Gone is when it went, on the
        // WorldRecovery clock; Held is the last reason it was held back.
        private sealed class Sunk
        {
            public string Prefab;
            public Vector3 Position;
            public Vector3 Euler;
            public Vector3 Scale;
            public long Gone;
            public string Held;
        }

        // This world's waiting ones, and the other worlds' lines, which are
        // written back unchanged.
        private static readonly List<Sunk> Waiting = new List<Sunk>();
        private static readonly List<string> OtherWorlds = new List<string>();

        // Leviathan prefab names by prefab hash.
        private static readonly Dictionary<int, string> Kinds = new Dictionary<int, string>();
        private static ZNetScene _kindsFrom;

        private static string _loadedFor;
        private static float _nextPass;
        private static bool _failed;
        private static bool _toldOn;

        // The world's uid rather than its name, so a new world made with a
        // reused name keeps its own list.
        private static string WorldId()
        {
            World world = ZNet.World;
            return world == null ? null : world.m_uid.ToString(CultureInfo.InvariantCulture);
        }

        private static string SavePath()
        {
            return Path.Combine(Paths.BepInExRootPath, SaveFile);
        }

        // Built from the prefab list, and again whenever ZNetScene is a new
        // instance.
        private static void MapKinds()
        {
            ZNetScene now = ZNetScene.instance;
            // ZNetScene is remade when a new world loads; a new instance means the prefab list
            // must be read again.
            if (now == null || now == _kindsFrom)
            {
                return;
            }

            _kindsFrom = now;
            Kinds.Clear();
            if (now.m_prefabs == null)
            {
                return;
            }

            foreach (GameObject prefab in now.m_prefabs)
            {
                // A prefab needs both a Leviathan and a ZNetView to count, as only networked
                // objects leave a ZDO.
                if (prefab == null || prefab.GetComponent<Leviathan>() == null
                    || prefab.GetComponent<ZNetView>() == null)
                {
                    continue;
                }

                Kinds[prefab.name.GetStableHashCode()] = prefab.name;
            }
        }

        // Reads this world's list once per world. Other worlds' lines are
        // kept aside and written back, so worlds do not take one another's
        // leviathans away.
        private static bool Load()
        {
            string id = WorldId();
            if (id == null)
            {
                return false;
            }

            // Already read for this world, so the file is read once per world, not each pass.
            if (id == _loadedFor)
            {
                return true;
            }

            // Marked loaded before reading, so a failed read is not retried and this world starts
            // from an empty list.
            _loadedFor = id;
            Waiting.Clear();
            OtherWorlds.Clear();

            try
            {
                string path = SavePath();
                if (!File.Exists(path))
                {
                    return true;
                }

                foreach (string raw in File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    if (line.Length == 0)
                    {
                        continue;
                    }

                    string[] parts = line.Split('|');
                    // A line needs exactly twelve fields: world id, prefab, nine numbers and the
                    // time it went. Others are skipped and, not being kept, vanish on the next
                    // save.
                    if (parts.Length != 12)
                    {
                        continue;
                    }

                    // Lines for other worlds are kept word for word, whether or not their numbers
                    // would parse.
                    if (parts[0] != id)
                    {
                        OtherWorlds.Add(line);
                        continue;
                    }

                    // Numbers are read and written in the invariant culture,
                    // whatever the computer's region.
                    float[] numbers = new float[9];
                    bool good = true;
                    for (int i = 0; i < 9; i++)
                    {
                        good = good && float.TryParse(
                            parts[i + 2], NumberStyles.Float,
                            CultureInfo.InvariantCulture, out numbers[i]);
                    }
                    long gone;
                    // A line with any bad number is dropped, and so lost on the next save.
                    if (!good || !long.TryParse(parts[11], NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out gone))
                    {
                        continue;
                    }

                    Waiting.Add(new Sunk
                    {
                        Prefab = parts[1],
                        Position = new Vector3(numbers[0], numbers[1], numbers[2]),
                        Euler = new Vector3(numbers[3], numbers[4], numbers[5]),
                        Scale = new Vector3(numbers[6], numbers[7], numbers[8]),
                        Gone = gone
                    });
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not read " + SaveFile
                    + ", so leviathans that went down before now wait. " + e.Message);
            }

            return true;
        }

        private static string F(float value)
        {
            // "R" keeps enough digits that the float reads back to the same value.
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        private static void Save()
        {
            string id = WorldId();
            // Writes only for the world that was read; writing for another would overwrite its
            // lines with this world's list.
            if (id == null || id != _loadedFor)
            {
                return;
            }

            try
            {
                // Other worlds' lines first, then this world's. Written to a
                // temporary file and moved into place.
                List<string> lines = new List<string>(OtherWorlds);
                foreach (Sunk sunk in Waiting)
                {
                    lines.Add(string.Join("|", new[]
                    {
                        id, sunk.Prefab,
                        F(sunk.Position.x), F(sunk.Position.y), F(sunk.Position.z),
                        F(sunk.Euler.x), F(sunk.Euler.y), F(sunk.Euler.z),
                        F(sunk.Scale.x), F(sunk.Scale.y), F(sunk.Scale.z),
                        sunk.Gone.ToString(CultureInfo.InvariantCulture)
                    }));
                }

                string path = SavePath();
                // Written whole to a temporary file first, so a failed write leaves the old file
                // in place.
                string temp = path + ".tmp";
                File.WriteAllText(temp, string.Join("\n", lines.ToArray()) + "\n",
                    new System.Text.UTF8Encoding(false));
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                File.Move(temp, path);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not write " + SaveFile + ": " + e.Message);
            }
        }

        // Called as a ZDO is destroyed. Noted only on the server, and only
        // when its prefab is a leviathan.
        internal static void Gone(ZDO zdo)
        {
            if (zdo == null || !On || ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }

            MapKinds();
            string prefab;
            // Load is only tried for leviathan prefabs, so other destroyed objects never touch the
            // file.
            if (!Kinds.TryGetValue(zdo.GetPrefab(), out prefab) || !Load())
            {
                return;
            }

            Vector3 where = zdo.GetPosition();
            foreach (Sunk old in Waiting)
            {
                // The same prefab within SameSpot of one already waiting counts as the same
                // leviathan, so it is not noted twice.
                if (old.Prefab == prefab && WorldRecovery.FlatDistance(old.Position, where) < SameSpot)
                {
                    return;
                }
            }

            // Past MostKept the oldest noted one is dropped, keeping the file bounded.
            if (Waiting.Count >= MostKept)
            {
                // RemoveAt(0) is the oldest, since new ones are always added at the end.
                Waiting.RemoveAt(0);
            }

            Waiting.Add(new Sunk
            {
                Prefab = prefab,
                Position = where,
                Euler = zdo.GetRotation().eulerAngles,
                Scale = zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.zero),
                Gone = (long)WorldRecovery.Now()
            });
            Save();
            Plugin.Log.LogInfo("World recovery noted a " + prefab + " gone at "
                + Mathf.RoundToInt(where.x) + ", " + Mathf.RoundToInt(where.z)
                + ". It rises again there after " + WorldRecovery.DaysFor(prefab)
                + " in-game day(s) with nobody near.");
        }

        internal static void Tick()
        {
            ZNet net = ZNet.instance;
            if (_failed || !On || net == null || !net.IsServer() || ZoneSystem.instance == null
                || ZDOMan.instance == null || ZNetScene.instance == null)
            {
                return;
            }

            // Real time, not game time, so passes keep their pace while the game is paused or sped
            // up.
            float now = Time.realtimeSinceStartup;
            if (now < _nextPass)
            {
                return;
            }
            // Set before the pass, so a pass that throws still waits a full PassEvery.
            _nextPass = now + PassEvery;

            try
            {
                if (!Load())
                {
                    return;
                }
                if (!_toldOn)
                {
                    _toldOn = true;
                    Plugin.Log.LogInfo("World recovery brings leviathans back: " + Waiting.Count
                        + " are waiting to rise in this world. cysara-leviathans.txt in the"
                        + " BepInEx folder keeps the list.");
                }
                Pass();
            }
            catch (Exception e)
            {
                // Any exception stops this for the rest of the session; Forget does not clear it.
                _failed = true;
                Plugin.Log.LogError("World recovery tripped up bringing leviathans back and"
                    + " stops until the game restarts. Nothing more is changed. " + e);
            }
        }

        private static void Pass()
        {
            if (Waiting.Count == 0)
            {
                return;
            }

            MapKinds();
            double when = WorldRecovery.Now();
            double dayLength = WorldRecovery.DayLength();
            int risen = 0;
            bool changed = false;

            // Walks a copy, because Waiting.Remove below changes the list while it is being
            // walked.
            foreach (Sunk sunk in Waiting.ToList())
            {
                // At most five rise in one pass; the rest are tried again a pass later, in list
                // order.
                if (risen >= MostPerPass)
                {
                    break;
                }
                // A Gone later than the current clock, for instance from a clock that went back,
                // is pulled down to now, so the wait starts over rather than lasting until the old
                // time comes round again.
                if (sunk.Gone > when)
                {
                    sunk.Gone = (long)when;
                    changed = true;
                }
                // Whole in-game days since it went. With a day length of 1800 and Gone 3600 behind
                // now, that is 2 days, so it rises only if DaysFor gives 2 or fewer.
                if ((when - sunk.Gone) / dayLength < WorldRecovery.DaysFor(sunk.Prefab))
                {
                    continue;
                }

                string wait = Rise(sunk);
                if (wait == null)
                {
                    Waiting.Remove(sunk);
                    changed = true;
                    risen++;
                }
                else if (wait.Length > 0 && wait != sunk.Held)
                {
                    sunk.Held = wait;
                    Plugin.Log.LogInfo("World recovery holds a " + sunk.Prefab + " at "
                        + Mathf.RoundToInt(sunk.Position.x) + ", " + Mathf.RoundToInt(sunk.Position.z)
                        + " under the water: " + wait + ".");
                }
            }

            if (changed)
            {
                Save();
            }
        }

        // Tries to make one again. Returns null once it is made again or
        // forgotten. Otherwise it waits: an empty string while its zone is
        // loaded or a player is near, or the reason to log.
        private static string Rise(Sunk sunk)
        {
            ZoneSystem zones = ZoneSystem.instance;
            Vector2s zone = ZoneSystem.GetZone(sunk.Position);
            // A loaded zone already has live objects, and a ghost made here would not take its
            // place, so it waits until the zone unloads.
            if (zones.IsZoneLoaded(zone))
            {
                return "";
            }

            // No player within their range plus 64 m.
            foreach (KeyValuePair<Vector3, float> player in WorldRecovery.Players())
            {
                // Flat distance on the water plane; each player's own range widened by 64 m.
                if (WorldRecovery.FlatDistance(player.Key, sunk.Position) < player.Value + 64f)
                {
                    return "";
                }
            }

            int hash = sunk.Prefab.GetStableHashCode();
            GameObject prefab = ZNetScene.instance.GetPrefab(hash);
            // A prefab that no longer exists or is no longer a leviathan is forgotten rather than
            // kept forever.
            if (prefab == null || prefab.GetComponent<Leviathan>() == null)
            {
                Plugin.Log.LogInfo("World recovery forgets a " + sunk.Prefab
                    + ": this game has no such leviathan any more.");
                return null;
            }

            // Objects in its zone and the eight around it.
            List<ZDO> objects = new List<ZDO>();
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dz = -1; dz <= 1; dz++)
                {
                    // Fills one list from all nine sectors, so the checks below see neighbours
                    // across zone edges.
                    ZDOMan.instance.FindSectorObjects(new Vector2s(zone.x + dx, zone.y + dz),
                        new SimulationDistance(0, 0, false), objects, null);
                }
            }

            foreach (ZDO zdo in objects)
            {
                if (zdo == null || !zdo.IsValid())
                {
                    continue;
                }
                float here = WorldRecovery.FlatDistance(zdo.GetPosition(), sunk.Position);
                // One of the same prefab within SameSpot already stands for it, so the entry is
                // dropped rather than made twice.
                if (zdo.GetPrefab() == hash && here < SameSpot)
                {
                    Plugin.Log.LogInfo("World recovery forgets a " + sunk.Prefab + " at "
                        + Mathf.RoundToInt(sunk.Position.x) + ", " + Mathf.RoundToInt(sunk.Position.z)
                        + ": one is already there.");
                    return null;
                }
                if (here < ClearOfBuilds && WorldRecovery.PlayerBuilt(zdo))
                {
                    return "a ship or something a player built is within "
                        + Mathf.RoundToInt(ClearOfBuilds) + " m";
                }
                if (here < ClearOfBuilds && WorldRecovery.IsTombstone(zdo.GetPrefab()))
                {
                    return "a grave is within " + Mathf.RoundToInt(ClearOfBuilds) + " m";
                }
            }

            // Made as a ghost, as objects in an unloaded zone are: the ZDO
            // stays when the object itself is destroyed.
            GameObject made = null;
            // Between StartGhostInit and FinishGhostInit the ZNetView keeps its new ZDO, so
            // destroying the GameObject below leaves the saved object in the world for the zone to
            // load later.
            ZNetView.StartGhostInit();
            try
            {
                made = UnityEngine.Object.Instantiate(prefab, sunk.Position, Quaternion.Euler(sunk.Euler));
                ZNetView view = made.GetComponent<ZNetView>();
                // A zero or near-zero saved scale means none was stored, since Gone reads the
                // scale with zero as the default; the prefab's own scale is kept then.
                if (view != null && sunk.Scale.sqrMagnitude > 0.0001f && made.transform.localScale != sunk.Scale)
                {
                    // Keep the scale it had.
                    view.SetLocalScale(sunk.Scale);
                }
            }
            finally
            {
                // In finally, so ghost init is always ended and the temporary object always
                // destroyed, even if Instantiate or the scale call throws.
                ZNetView.FinishGhostInit();
                if (made != null)
                {
                    UnityEngine.Object.Destroy(made);
                }
            }

            string where = sunk.Prefab + " at " + Mathf.RoundToInt(sunk.Position.x)
                + ", " + Mathf.RoundToInt(sunk.Position.z);
            Plugin.Log.LogInfo("World recovery brought back a " + where + ".");
            WorldRecovery.Remember(where + ": risen again");
            return null;
        }

        // Server stopped.
        internal static void Forget()
        {
            Waiting.Clear();
            OtherWorlds.Clear();
            _loadedFor = null;
            _kindsFrom = null;
            // Zero makes the first Tick after a new start run a pass at once.
            _nextPass = 0f;
            _toldOn = false;
        }
    }

    [HarmonyPatch]
    internal static class LeviathanReturnPatches
    {
        // Notes a leviathan as its ZDO is destroyed.
        [HarmonyPrefix, HarmonyPatch(typeof(ZDOMan), "HandleDestroyedZDO")]
        private static void NoteLeviathan(ZDOMan __instance, ZDOID uid)
        {
            // Checked before the call so that, when off, no ZDO lookup happens.
            if (!LeviathanReturn.On)
            {
                return;
            }
            try
            {
                // Prefix, so the ZDO is still there to read before the game removes it.
                LeviathanReturn.Gone(__instance.GetZDO(uid));
            }
            catch (Exception e)
            {
                // Logged at debug level only, and the game's own handling goes on either way.
                Plugin.Log.LogDebug("World recovery could not note a leviathan: " + e.Message);
            }
        }

        // Server stopped.
        [HarmonyPostfix, HarmonyPatch(typeof(ZNet), "Shutdown")]
        private static void ForgetLeviathans()
        {
            LeviathanReturn.Forget();
        }
    }
}
