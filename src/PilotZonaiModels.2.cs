/*
 * Spawns one of each Zonai device in a row ahead of the player, checks that each shows renderers,
 * was logged in ContraptionLooks.Worn and carries its mesh, then saves a close PNG of each and
 * removes them. All runs its steps in a fixed order: Row fills the shared Made and Kinds lists
 * that Shots and Done read, so Row must run first. Every step uses Devices, whose rows hold
 * prefab, model name and mesh name at indexes 0, 1 and 2. Several rows share a mesh name, such as
 * the three mouths on "Munnr", and MP_VatnsmunnrPost shares its model name with
 * MP_Part_Vatnsmunnr.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace CysaRa.Content
{
    // Places one of each device in a row in front of the golden player,
    // checks that each wears its model, and saves a close shot of each one.
    internal static class PilotZonaiModels
    {
        /// <summary>
        /// Suite key, also used as the folder name and file-name prefix for the shots.
        /// </summary>
        private const string S = "zonaimodels";

        // Spawn four metres apart: far enough that none of them spills
        // onto the others in a picture.
        private const float Gap = 4f;
        /// <summary>
        /// ShotFar and ShotUp go unchanged to PilotSoak.Vista for every device, so all pictures are
        /// framed alike.
        /// </summary>
        private const float ShotFar = 3f;
        private const float ShotUp = 1.5f;

        internal static void Register()
        {
            TestPilot.Suites[S] = All;
        }

        // Prefab, model name and mesh name of every device.
        private static readonly string[][] Devices =
        {
            new[] { "MP_Part_Vindbelgr",   "Vindbelgr",   "Vindbelgr" },
            new[] { "MP_Part_Loftbelgr",   "Loftbelgr",   "Loftbelgr" },
            new[] { "MP_Part_Eldkoll",     "Eldkoll",     "Eldkoll" },
            new[] { "MP_Part_Vatnsmunnr",  "Vatnsmunnr",  "Vatnsmunnr" },
            new[] { "MP_Part_Skotbelgr",   "Skotbelgr",   "Skotbelgr" },
            new[] { "MP_Rune_Runaljos",    "Runaljos",    "Runaljos" },
            new[] { "MP_Rune_Stikill",     "Stikill",     "Stikill" },
            new[] { "MP_Part_Hvel",        "Hvel",        "Hvel" },
            new[] { "MP_Part_HvelStor",    "HvelStor",    "Hvel" },
            new[] { "MP_Part_Vaengr",      "Vaengr",      "Vaengr" },
            new[] { "MP_Part_Svifsteinn",  "Svifsteinn",  "Svifsteinn" },
            new[] { "MP_Part_Leidarsteinn","Leidarsteinn","Leidarsteinn" },
            new[] { "MP_Part_Jafnsteinn",  "Jafnsteinn",  "Jafnsteinn" },
            new[] { "MP_Part_Eldmunnr",    "Eldmunnr",    "Munnr" },
            new[] { "MP_Part_Hrimmunnr",   "Hrimmunnr",   "Munnr" },
            new[] { "MP_Part_Gneistmunnr", "Gneistmunnr", "Munnr" },
            new[] { "MP_Part_Ljosgeisli",  "Ljosgeisli",  "Ljosgeisli" },
            new[] { "MP_Part_Spegill",     "Spegill",     "Spegill" },
            new[] { "MP_Part_Eldflaug",    "Eldflaug",    "Eldflaug" },
            new[] { "MP_Part_Vogga",       "Vogga",       "Vogga" },
            new[] { "MP_Part_Gneistasteinn","Gneistasteinn","Gneistasteinn" },
            new[] { "MP_Part_Sled",        "Sled",        "Sled" },
            new[] { "MP_BatteryPost",      "BatteryPost", "BatteryPost" },
            new[] { "MP_VatnsmunnrPost",   "Vatnsmunnr",  "Vatnsmunnr" },
        };

        /// <summary>
        /// Made and Kinds are parallel: Kinds[i] is the Devices index of Made[i]. A failed spawn is
        /// skipped, so Made's indexes drift from Devices' and must be mapped back through Kinds.
        /// </summary>
        private static readonly List<GameObject> Made = new List<GameObject>();
        private static readonly List<int> Kinds = new List<int>();
        /// <summary>
        /// Yaw set once in Row. Row turns every device from it, and Shots passes it to Vista as the
        /// camera direction.
        /// </summary>
        private static float _turn;
        /// <summary>
        /// Counts only the shots whose PNG exists after Vista returns.
        /// </summary>
        private static int _shots;

        /// <summary>
        /// The Shots step is given a limit of 900, far above the others, because it takes one
        /// picture per device in turn.
        /// </summary>
        private static IEnumerator All(TestPilot t)
        {
            PilotKit.Cfg("3 - Building", "Grab and glue", true);
            PilotKit.Cfg("0 - Features", "Dvergr rune devices", true);
            PilotKit.Cfg("0 - Features", "Device batteries", true);
            PilotKit.Cfg("0 - Features", "Rune bellows", true);
            PilotKit.Cfg("0 - Features", "Rune lift bladders", true);
            PilotKit.Cfg("0 - Features", "Rune lights", true);
            PilotKit.Cfg("0 - Features", "Rune stakes", true);
            PilotKit.Cfg("0 - Features", "Rune fuse bombs", true);
            PilotKit.Cfg("0 - Features", "Rune water mouth", true);
            PilotKit.Cfg("0 - Features", "Contraptions", true);
            // The lists and counter are static and outlive a run, so they are reset before the row
            // is built.
            _shots = 0;
            Made.Clear();
            Kinds.Clear();
            yield return t.Run(S, "dry land first", c =>
            {
                return PilotDev5.OnLand(c);
            }, 120f);

            PilotSoak.Golden();

            yield return t.Run(S, "the Zonai model bundle is in the build", c =>
            {
                Bundle(c);
            });

            yield return t.Run(S, "one of each device four metres apart, each wearing its model", c =>
            {
                return Row(c);
            }, 120f);

            yield return t.Run(S, "a close golden shot of each device", c =>
            {
                return Shots(c);
            }, 900f);

            yield return t.Run(S, "tidy up and count the shots", c =>
            {
                return Done(c);
            }, 30f);
        }

        /// <summary>
        /// Example: with OutDir "/a/out", MP_Part_Hvel saves to
        /// "/a/shots/zonaimodels/zonaimodels_MP_Part_Hvel.png". GetFullPath folds the "..", and
        /// CreateDirectory does nothing when the folder is already there.
        /// </summary>
        private static string ShotFile(string name)
        {
            string dir = Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..", "shots", S));
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, S + "_" + name + ".png");
        }

        private static void Bundle(TestPilot.Check c)
        {
            bool present = Bundles.Present("mp_zonai.bundle");
            c.Put("bundle", present);
            c.Expect(present, "mp_zonai.bundle is not in the build");

            // A missing model fails an expectation but the loop goes on, so every missing model is
            // reported and loaded counts only the found ones. The shared Vatnsmunnr model is
            // looked up twice, so a full bundle gives 24.
            int loaded = 0;
            foreach (string[] d in Devices)
            {
                if (ContraptionLooks.ZonaiModel(d[1]) == null)
                {
                    c.Expect(false, "MP_Zonai_" + d[1] + " is missing from the bundle");
                    continue;
                }
                loaded++;
            }
            c.Put("models", loaded);
            // Row tests Worn with Contains, so this baseline shows which names were already
            // present before any device was spawned.
            c.Put("worn_at_start", ContraptionLooks.Worn.Count);
        }

        // How many renderers actually show.
        private static int Shown(GameObject made)
        {
            int n = 0;
            // Passing false skips renderers on inactive objects. Disabled, force-hidden and
            // particle renderers are skipped too, so a device drawing only particles counts 0.
            foreach (Renderer r in made.GetComponentsInChildren<Renderer>(false))
            {
                if (!r.enabled || r.forceRenderingOff || r is ParticleSystemRenderer) continue;
                n++;
            }
            return n;
        }

        // Unity appends "_LOD0" to a mesh whose LODs were merged at import,
        // so the bundled name has to start with the part swapped in.
        private static bool Wears(GameObject made, string mesh)
        {
            // Unlike Shown, this searches inactive children as well. Example: the mesh "Hvel"
            // matches "Hvel_LOD0" and anything that begins with it, which covers both MP_Part_Hvel
            // and MP_Part_HvelStor.
            foreach (MeshFilter f in made.GetComponentsInChildren<MeshFilter>(true))
            {
                if (f.sharedMesh != null
                    && f.sharedMesh.name.StartsWith(mesh + "_LOD0", StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        private static IEnumerator Row(TestPilot.Check c)
        {
            _turn = PilotKit.Me.transform.eulerAngles.y + 160f;
            // Centres the row on the player. Example: with 24 devices mid is 11.5, so offsets run
            // from -46 to +46 in steps of 4.
            float mid = (Devices.Length - 1) * 0.5f;
            for (int i = 0; i < Devices.Length; i++)
            {
                string[] d = Devices[i];
                Vector3 pos = PilotKit.Ahead(6f, (i - mid) * Gap);
                GameObject made = PilotKit.Spawn(d[0], pos, 1);
                c.Put(d[0] + "_spawned", made != null);
                // Expect's result decides whether the device is kept, so a failed spawn is
                // recorded and left out of Made and Kinds.
                if (!c.Expect(made != null, d[0] + " could not be spawned")) continue;
                made.transform.rotation = Quaternion.Euler(0f, _turn + 35f, 0f);
                Made.Add(made);
                Kinds.Add(i);
            }

            // The checks run only after a two-second wait, so every device is already placed when
            // Worn and the meshes are read.
            yield return new WaitForSeconds(2f);
            for (int i = 0; i < Made.Count; i++)
            {
                string[] d = Devices[Kinds[i]];
                GameObject made = Made[i];
                // A Unity object destroyed since spawning compares equal to null and is skipped
                // rather than read.
                if (made == null) continue;
                int shown = Shown(made);
                // A name shared by two devices passes for both, even if only one of them logged
                // it.
                bool seen = ContraptionLooks.Worn.Contains(d[1]);
                bool mesh = Wears(made, d[2]);
                c.Put(d[0] + "_renderers", shown);
                c.Put(d[0] + "_logged", seen);
                c.Put(d[0] + "_mesh", mesh);
                c.Expect(shown > 0, d[0] + " shows nothing");
                c.Expect(seen, d[0] + " never logged wearing MP_Zonai_" + d[1]);
                c.Expect(mesh, d[0] + " does not carry the " + d[2] + " mesh");
            }
            // The battery seat wears the model when a battery goes in,
            // not when it is placed, so this one is checked apart.
            c.Put("battery_seat_logged", ContraptionLooks.Worn.Contains("DeviceBattery"));
            c.Put("placed", Made.Count);
        }

        // The middle of everything drawn, not the floor under the feet.
        private static Vector3 Focus(GameObject made)
        {
            // The first renderer seeds the bounds. A default Bounds sits at the world origin, so
            // growing it straight away would pull the origin into the box.
            Bounds b = new Bounds();
            bool any = false;
            foreach (Renderer r in made.GetComponentsInChildren<Renderer>(false))
            {
                // Disabled renderers still count here, unlike in Shown. Only particle renderers
                // and inactive objects are left out.
                if (r is ParticleSystemRenderer) continue;
                if (!any) { b = r.bounds; any = true; continue; }
                b.Encapsulate(r.bounds);
            }
            // With no renderer to measure, the camera aims half a metre above the device's pivot.
            return any ? b.center : made.transform.position + Vector3.up * 0.5f;
        }

        private static IEnumerator Shots(TestPilot.Check c)
        {
            for (int i = 0; i < Made.Count; i++)
            {
                GameObject made = Made[i];
                // Skipping a destroyed device leaves _shots short, which Done then reports.
                if (made == null) continue;
                string name = Devices[Kinds[i]][0];
                string file = ShotFile(name);
                yield return PilotSoak.Vista(name, Focus(made), _turn, ShotFar, ShotUp, c, null, 0.6f, file);
                if (File.Exists(file)) _shots++;
            }
            c.Put("shots", _shots);
        }

        private static IEnumerator Done(TestPilot.Check c)
        {
            // Waits one second before removal begins.
            yield return new WaitForSeconds(1f);
            int removed = 0;
            foreach (GameObject made in Made)
            {
                if (made == null) continue;
                PilotKit.Remove(made);
                removed++;
            }
            Made.Clear();
            Kinds.Clear();
            // Turns EnvMan's debug time of day back off so the world's own clock takes over again.
            if (EnvMan.instance != null) EnvMan.instance.m_debugTimeOfDay = false;
            c.Put("removed", removed);
            c.Put("shots", _shots);
            // Needs one saved shot per Devices row, all 24, so a single failed spawn or missing
            // PNG fails the suite.
            c.Expect(_shots >= Devices.Length, "only " + _shots + " shots were saved");
        }
    }
}
