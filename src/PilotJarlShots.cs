/*
 * Registers a test suite that takes still screenshots of equipped items: each of five weapons held
 * alone, then a four-piece armour set worn together with one of those weapons. Each test empties
 * the player's gear, equips items through Ready, asks PilotLegend for a maximum grow, waits, and
 * then calls Shoot. Shoot sets the time of day to mid day, hides the HUD, switches off the game
 * camera and circles the camera around a centre point. Render writes each view to a PNG and
 * returns its brightness, so Shoot can delete near-black frames and the test can count the stills
 * that are kept.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class PilotJarlShots
    {
        /// <summary>
        /// Key for this suite in TestPilot.Suites, also passed as the first argument to each t.Run
        /// call below.
        /// </summary>
        private const string S = "jarlshots";

        // The five supporter weapons.
        private static readonly string[] Weapons =
        {
            "MP_Legend_Solvefen", "MP_Legend_LandeTor",
            "MP_Legend_MelbelioSassbreaker", "MP_Legend_OdinsGungnir", "MP_Legend_Hornbearer"
        };

        /// <summary>
        /// Worn equips these in this order, waiting two frames after each, before it adds the
        /// Sassbreaker.
        /// </summary>
        private static readonly string[] Set =
        {
            "MP_Legend_MelbelioSparkleguardHelm",
            "MP_Legend_MelbelioSparkleguardChest",
            "MP_Legend_MelbelioSparkleguardLegs",
            "MP_Legend_MelbelioSparkleguardCape"
        };

        internal static void Register()
        {
            // Assigning through the indexer replaces any suite already stored under this key, so
            // registering twice still leaves one entry.
            TestPilot.Suites[S] = Suite;
        }

        private static IEnumerator Suite(TestPilot t)
        {
            foreach (string prefab in Weapons)
            {
                string w = prefab;
                yield return t.Run(S, "held model " + w, c => Held(c, w), 90f);
            }
            yield return t.Run(S, "Sparkleguard worn with Sassbreaker", Worn, 120f);
            // Once the checks have run, the player is left with nothing equipped and an empty bag.
            PilotKit.Me.UnequipAllItems();
            PilotKit.ClearBag();
        }

        private static string Dir()
        {
            // Climbs two levels above OutDir into shots/jarl-<Tag>; GetFullPath collapses the ..
            // parts into a plain absolute path.
            string dir = Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..", "..", "shots", "jarl-" + TestPilot.Instance.Tag));
            // Does nothing if the folder already exists, so each Shoot call can call Dir again.
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Gives one of prefab and equips it; returns null only when the give fails, so callers can
        /// stop. An equip failure is recorded by Expect, but the item is still returned. The
        /// &lt;prefab&gt;_legend fact records whether SupporterLegendaries returns anything for the
        /// item.
        /// </summary>
        private static ItemDrop.ItemData Ready(TestPilot.Check c, string prefab)
        {
            Player me = PilotKit.Me;
            ItemDrop.ItemData it = PilotKit.Give(prefab, 1, 1);
            if (!c.Expect(it != null, "could not give " + prefab))
                return null;
            c.Expect(me.EquipItem(it), "could not equip " + prefab);
            c.Put(prefab + "_legend", SupporterLegendaries.Of(it) != null);
            return it;
        }

        // =====================================================================
        //  Every supporter weapon, held
        // =====================================================================

        private static IEnumerator Held(TestPilot.Check c, string prefab)
        {
            Player me = PilotKit.Me;
            // Starts from an empty player so only this weapon's model is held; three frames pass
            // before the give.
            me.UnequipAllItems();
            PilotKit.ClearBag();
            yield return PilotKit.Frames(3);
            if (Ready(c, prefab) == null)
                yield break;
            c.Put("grow", PilotLegend.Ask("legend", "grow", "max"));
            // The grow request and the equip get 1.5 seconds before the held model is looked up
            // and shot.
            yield return new WaitForSeconds(1.5f);

            GameObject held = LegendLit.Worn(me, prefab);
            c.Put("held_found", held != null);
            // A model with zero renderers fails the Expect below, the same as no model at all.
            int renderers = held != null ? held.GetComponentsInChildren<Renderer>().Length : 0;
            c.Put("held_renderers", renderers);
            c.Expect(held != null && renderers > 0, "no held model for " + prefab);
            List<string> saved = new List<string>();
            // Shot names drop the MP_Legend_ prefix, e.g. MP_Legend_Hornbearer gives
            // Hornbearer_0.png to Hornbearer_2.png for the three angles, 1.4 units out.
            yield return Shoot(c, held, me, prefab.Replace("MP_Legend_", ""), saved, 1.4f, new[] { 30f, 90f, 160f });
            c.Put("shots", saved.Count);
            c.Expect(saved.Count > 0, "every still came out black");
        }

        // =====================================================================
        //  The Sparkleguard, worn, with the Sassbreaker
        // =====================================================================

        private static IEnumerator Worn(TestPilot.Check c)
        {
            Player me = PilotKit.Me;
            me.UnequipAllItems();
            PilotKit.ClearBag();
            yield return PilotKit.Frames(3);
            foreach (string prefab in Set)
            {
                // Ready's result is not checked here; a failed give or equip shows only through
                // the Expect calls inside Ready.
                Ready(c, prefab);
                yield return PilotKit.Frames(2);
            }
            Ready(c, "MP_Legend_MelbelioSassbreaker");
            c.Put("grow", PilotLegend.Ask("legend", "grow", "max"));
            yield return new WaitForSeconds(2f);

            List<string> saved = new List<string>();
            // With no held object the camera aims 1.05 units above the player's position, from 3.6
            // units out; angle 0 looks from straight in front, 180 from behind.
            yield return Shoot(c, null, me, "Sparkleguard", saved, 3.6f, new[] { 0f, 35f, 90f, 160f, 180f });
            c.Put("shots", saved.Count);
            // At least three of the five angles must pass the black-frame filter.
            c.Expect(saved.Count >= 3, "only " + saved.Count + " stills of the set came out");
        }

        private static Vector3 Centre(GameObject held)
        {
            // Starts as a zero-size box at the object's position. The first counted renderer
            // replaces it rather than growing it, so the pivot is not pulled into the box. If
            // every renderer is skipped, the pivot itself is returned.
            Bounds b = new Bounds(held.transform.position, Vector3.zero);
            bool any = false;
            foreach (Renderer rr in held.GetComponentsInChildren<Renderer>())
            {
                if (LegendLit.Skipped(rr))
                    continue;
                if (!any) { b = rr.bounds; any = true; } else b.Encapsulate(rr.bounds);
            }
            return b.center;
        }

        private static IEnumerator Shoot(TestPilot.Check c, GameObject held, Player p, string name, List<string> saved, float away, float[] angles)
        {
            // Prefers the game camera's Camera component and falls back to Camera.main.
            Camera cam = GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : Camera.main;
            if (!c.Expect(cam != null, "no camera"))
                yield break;
            string dir = Dir();
            // The game camera and HUD are switched off here and switched back on in the finally
            // block.
            if (GameCamera.instance != null) GameCamera.instance.enabled = false;
            Hud.instance?.gameObject.SetActive(false);
            if (CameraEffects.instance != null)
            {
                // SetMotionBlur and SetDof are called by name through Harmony's Traverse, each
                // with false.
                Traverse.Create(CameraEffects.instance).Method("SetMotionBlur", new Type[] { typeof(bool) }, null).GetValue(new object[] { false });
                Traverse.Create(CameraEffects.instance).Method("SetDof", new Type[] { typeof(bool) }, null).GetValue(new object[] { false });
            }

            // Mid day.
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.5f;
            yield return new WaitForSeconds(2f);

            try
            {
                for (int i = 0; i < angles.Length; i++)
                {
                    // For 24 frames the centre is worked out again and the camera placed again, so
                    // a model that is still moving or growing stays in frame.
                    for (int f = 0; f < 24; f++)
                    {
                        Vector3 centre = held != null ? Centre(held) : (p.transform.position + Vector3.up * 1.05f);
                        // The player's forward is turned about the vertical axis by the angle,
                        // scaled by away, then raised 0.2. For example, angle 90 turns forward
                        // toward the player's right.
                        cam.transform.position = centre + Quaternion.Euler(0f, angles[i], 0f) * p.transform.forward * away + Vector3.up * 0.2f;
                        cam.transform.LookAt(centre);
                        yield return null;
                    }
                    // Render reads the pixels only after the frame has finished.
                    yield return new WaitForEndOfFrame();

                    string path = Path.Combine(dir, name + "_" + i + ".png");
                    float mean = Render(cam, path);
                    // A still whose brightness is under 0.03 of full is deleted and not counted.
                    if (mean < 0.03f)
                    {
                        File.Delete(path);
                        TestPilot.Log("dropped the black frame " + path);
                    }
                    else
                        saved.Add(path);
                }
            }
            finally
            {
                // Put the client back the way it was handed over.
                EnvMan.instance.m_debugTimeOfDay = false;
                if (GameCamera.instance != null) GameCamera.instance.enabled = true;
                Hud.instance?.gameObject.SetActive(true);
            }
            // The folder is recorded only when Shoot gets this far; an early camera failure leaves
            // no dir fact.
            c.Put("dir", dir);
        }

        /// <summary>Renders the camera into a texture, writes it as a PNG and returns the sampled
        /// mean brightness, 0..1.</summary>
        private static float Render(Camera cam, string path)
        {
            const int w = 1600, h = 900;
            // Temporary 1600x900 target with a 24-bit depth buffer, returned to the pool in
            // finally.
            RenderTexture buffer = RenderTexture.GetTemporary(w, h, 24, RenderTextureFormat.ARGB32);
            RenderTexture previousActive = RenderTexture.active;
            try
            {
                // The camera's own target is put back right after the single render.
                RenderTexture before = cam.targetTexture;
                cam.targetTexture = buffer;
                cam.Render();
                cam.targetTexture = before;
                // ReadPixels copies from the active render texture, so buffer must be made active
                // first; the previous one is restored in finally.
                RenderTexture.active = buffer;

                Texture2D copy = new Texture2D(w, h, TextureFormat.RGB24, false);
                copy.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                copy.Apply();

                Color32[] px = copy.GetPixels32();
                long sum = 0;
                // Samples every 97th pixel. For 1600x900 that is indices 0 to 1,439,965, or 14,846
                // samples, which matches the divisor 1,440,000/97+1 = 14,846.
                for (int i = 0; i < px.Length; i += 97)
                    sum += px[i].r + px[i].g + px[i].b;

                File.WriteAllBytes(path, copy.EncodeToPNG());
                UnityEngine.Object.Destroy(copy);
                // 765 is the largest possible r+g+b, so an all-white frame gives 1 and an
                // all-black frame gives 0.
                return (float)sum / (px.Length / 97 + 1) / 765f;
            }
            finally
            {
                RenderTexture.active = previousActive;
                RenderTexture.ReleaseTemporary(buffer);
            }
        }
    }
}
