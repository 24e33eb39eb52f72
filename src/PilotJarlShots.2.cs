/*
 * Registers a test suite under the key "jarlshots" with one test per listed weapon and one test
 * for the armour set worn with a weapon. Each test empties the player's hands and inventory, gives
 * and equips the items through Ready, requests the "grow max" setting, and passes a target to
 * Shoot. Shoot takes over the game camera, hides the HUD, switches off motion blur and depth of
 * field, and fixes the time of day before placing the camera around the target for each angle.
 * Render draws each still to a PNG and returns its sampled brightness, and Shoot deletes the dark
 * ones.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Stills of five legendary Jarl weapons held in hand and of the Sparkleguard
    // set worn with the Sassbreaker. Any still that comes out black is dropped.
    internal static class PilotJarlShots
    {
        /// <summary>
        /// Used both as the suite key and as the group name for every Run call below.
        /// </summary>
        private const string S = "jarlshots";

        private static readonly string[] Weapons =
        {
            "MP_Legend_Solvefen",
            "MP_Legend_LandeTor",
            "MP_Legend_MelbelioSassbreaker",
            "MP_Legend_OdinsGungnir",
            "MP_Legend_Hornbearer",
        };

        private static readonly string[] Set =
        {
            "MP_Legend_MelbelioSparkleguardHelm",
            "MP_Legend_MelbelioSparkleguardChest",
            "MP_Legend_MelbelioSparkleguardLegs",
            "MP_Legend_MelbelioSparkleguardCape",
        };

        /// <summary>
        /// Assigning by key replaces any suite already stored under the same name.
        /// </summary>
        internal static void Register() { TestPilot.Suites[S] = Suite; }

        private static IEnumerator Suite(TestPilot t)
        {
            foreach (string weapon in Weapons)
            {
                // Each delegate captures this local, so every test gets its own prefab name.
                string one = weapon;
                yield return t.Run(S, "held model " + one,
                    delegate(TestPilot.Check c) { return Held(c, one); }, 90f);
            }

            yield return t.Run(S, "Sparkleguard worn with Sassbreaker",
                delegate(TestPilot.Check c) { return Worn(c); }, 120f);

            // Runs after both tests, so the player does not keep the legendary gear.
            Player p = PilotKit.Me;
            p.UnequipAllItems();
            PilotKit.ClearBag();
        }

        private static string Dir()
        {
            // Goes two levels above OutDir, and GetFullPath collapses the ".." parts; for an
            // OutDir of "/a/b/c/out" and a Tag of "X" this gives "/a/b/shots/jarl-X".
            string d = Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..", "..", "shots",
                                                     "jarl-" + TestPilot.Instance.Tag));
            // CreateDirectory does nothing when the folder already exists, so calling it once per
            // Shoot is harmless.
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>
        /// Returns null only when the give fails. A failed equip is recorded through Expect, but
        /// the item is still returned, and whether SupporterLegendaries.Of recognises the item is
        /// logged under "&lt;prefab&gt;_legend".
        /// </summary>
        private static ItemDrop.ItemData Ready(TestPilot.Check c, string prefab)
        {
            Player p = PilotKit.Me;
            ItemDrop.ItemData item = PilotKit.Give(prefab);
            if (!c.Expect(item != null, "could not give " + prefab)) return null;
            c.Expect(p.EquipItem(item), "could not equip " + prefab);
            c.Put(prefab + "_legend", SupporterLegendaries.Of(item) != null);
            return item;
        }

        private static IEnumerator Held(TestPilot.Check c, string prefab)
        {
            Player p = PilotKit.Me;
            // Each weapon starts from empty hands and an empty inventory, so only this prefab can
            // be found as held; the three frames come before the give.
            p.UnequipAllItems();
            PilotKit.ClearBag();
            yield return PilotKit.Frames(3);

            // Expect has already recorded the failed give, so the test ends without shooting.
            if (Ready(c, prefab) == null) yield break;

            c.Put("grow", PilotLegend.Ask("legend", "grow", "max"));
            yield return new WaitForSeconds(1.5f);

            GameObject held = LegendLit.Worn(p, prefab);
            c.Put("held_found", held != null);
            int renderers = held != null ? held.GetComponentsInChildren<Renderer>().Length : 0;
            c.Put("held_renderers", renderers);
            // Expect does not stop the test, so shooting still runs when no model is found; with
            // held null, Shoot aims at a point 1.05 m above the player's position.
            c.Expect(held != null && renderers > 0, "no held model for " + prefab);

            List<string> saved = new List<string>();
            // Stripping the prefix turns "MP_Legend_OdinsGungnir" into files OdinsGungnir_0.png to
            // OdinsGungnir_2.png, taken 1.4 m away at yaws of 30, 90 and 160 degrees.
            yield return Shoot(c, held, p, prefab.Replace("MP_Legend_", ""), saved,
                               1.4f, new[] { 30f, 90f, 160f });

            c.Put("shots", saved.Count);
            // The test passes when at least one of the three stills is above the brightness cut.
            c.Expect(saved.Count > 0, "every still came out black");
        }

        private static IEnumerator Worn(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            p.UnequipAllItems();
            PilotKit.ClearBag();
            yield return PilotKit.Frames(3);

            foreach (string piece in Set)
            {
                // The result of Ready is ignored here, so one missing piece does not stop the
                // others from being equipped.
                Ready(c, piece);
                yield return PilotKit.Frames(2);
            }
            Ready(c, "MP_Legend_MelbelioSassbreaker");

            c.Put("grow", PilotLegend.Ask("legend", "grow", "max"));
            yield return new WaitForSeconds(2f);

            List<string> saved = new List<string>();
            // Passing a null held makes the camera aim at the body point, and 3.6 m frames the
            // whole player; at least three of these five stills must survive.
            yield return Shoot(c, null, p, "Sparkleguard", saved,
                               3.6f, new[] { 0f, 35f, 90f, 160f, 180f });

            c.Put("shots", saved.Count);
            c.Expect(saved.Count >= 3, "only " + saved.Count + " stills of the set came out");
        }

        private static IEnumerator Shoot(TestPilot.Check c, GameObject held, Player p,
                                         string name, List<string> saved, float away, float[] angles)
        {
            // Prefers the Camera on the GameCamera object and falls back to Camera.main.
            Camera cam = GameCamera.instance != null
                ? GameCamera.instance.GetComponent<Camera>()
                : Camera.main;
            if (!c.Expect(cam != null, "no camera")) yield break;

            string dir = Dir();
            // GameCamera is disabled while the loop below places the camera itself.
            if (GameCamera.instance != null) GameCamera.instance.enabled = false;
            if (Hud.instance != null) Hud.instance.gameObject.SetActive(false);

            CameraEffects fx = CameraEffects.instance;
            if (fx != null)
            {
                // Traverse calls these methods by name with one bool parameter, and GetValue is
                // what performs the call.
                Traverse.Create(fx).Method("SetMotionBlur", new[] { typeof(bool) }).GetValue(new object[] { false });
                Traverse.Create(fx).Method("SetDof", new[] { typeof(bool) }).GetValue(new object[] { false });
            }
            // Fixing debug time at 0.5 keeps the lighting the same from still to still.
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.5f;

            yield return new WaitForSeconds(2f);

            try
            {
                for (int pass = 0; pass < angles.Length; pass++)
                {
                    // The camera is placed again on each of 24 frames per angle, following the
                    // player. The position is `away` metres along the player's forward, turned by
                    // the angle about the up axis, then raised 0.2 m. For example, 90 degrees with
                    // 1.4 m puts the camera 1.4 m to the player's right, looking at the centre; 0
                    // degrees is in front, and 180 is behind.
                    for (int f = 0; f < 24; f++)
                    {
                        Vector3 centre = held != null ? Centre(held)
                            : p.transform.position + Vector3.up * 1.05f;

                        cam.transform.position = centre
                            + Quaternion.Euler(0f, angles[pass], 0f) * p.transform.forward * away
                            + Vector3.up * 0.2f;
                        cam.transform.LookAt(centre);

                        yield return null;
                    }
                    yield return new WaitForEndOfFrame();

                    string path = Path.Combine(dir, name + "_" + pass + ".png");
                    // A still below 0.03 is deleted and its pass skipped, but the file names keep
                    // the pass index, so a gap shows which angle went dark.
                    float bright = Render(cam, path);
                    if (bright < 0.03f)
                    {
                        File.Delete(path);
                        TestPilot.Log("dropped the black frame " + path);
                        continue;
                    }
                    saved.Add(path);
                }
            }
            finally
            {
                // This finally block also runs when the enumerator is disposed early, so the
                // camera, HUD and time flag come back even when the test stops mid-loop.
                EnvMan.instance.m_debugTimeOfDay = false;
                if (GameCamera.instance != null) GameCamera.instance.enabled = true;
                if (Hud.instance != null) Hud.instance.gameObject.SetActive(true);
            }
            // Reached only when the loop completes.
            c.Put("dir", dir);
        }

        private static Vector3 Centre(GameObject held)
        {
            // The zero-size start is replaced by the first renderer that is not skipped, so the
            // transform position does not stretch the box. If every renderer is skipped, the
            // centre is the object's own position.
            Bounds b = new Bounds(held.transform.position, Vector3.zero);
            bool seen = false;
            foreach (Renderer r in held.GetComponentsInChildren<Renderer>())
            {
                if (LegendLit.Skipped(r)) continue;
                if (!seen) { b = r.bounds; seen = true; }
                else b.Encapsulate(r.bounds);
            }
            return b.center;
        }

        private static float Render(Camera cam, string path)
        {
            int w = 1600;
            int h = 900;
            RenderTexture rt = RenderTexture.GetTemporary(w, h, 24, RenderTextureFormat.ARGB32);
            RenderTexture old = RenderTexture.active;
            try
            {
                // Restores the camera's own target texture after the one-off render.
                RenderTexture target = cam.targetTexture;
                cam.targetTexture = rt;
                cam.Render();
                cam.targetTexture = target;

                // ReadPixels reads from the active render texture; the previous active one is put
                // back in finally.
                RenderTexture.active = rt;
                Texture2D tex = new Texture2D(w, h, TextureFormat.RGB24, false);
                tex.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                tex.Apply();

                Color32[] px = tex.GetPixels32();
                long total = 0;
                // Samples every 97th pixel. 1600×900 = 1,440,000 pixels gives 14,846 samples,
                // which matches the divisor below.
                for (int i = 0; i < px.Length; i += 97)
                    total += px[i].r + px[i].g + px[i].b;

                File.WriteAllBytes(path, tex.EncodeToPNG());
                UnityEngine.Object.Destroy(tex);
                // 765 is 3×255, the largest r+g+b sum, so the result runs from 0 for black to 1
                // for white. The 0.03 cut is an average channel value of about 7.65 out of 255.
                return (float)total / ((px.Length / 97 + 1) * 765f);
            }
            finally
            {
                RenderTexture.active = old;
                RenderTexture.ReleaseTemporary(rt);
            }
        }
    }
}
