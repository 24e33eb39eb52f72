using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // PilotArmourShots.cs, the pictures of the worn Ulfhednar set.
    //
    // What this records, to place the numbers next to the pictures:
    //   for every MP_Ulfhednar part its size, centre, lossy scale, and distance to the head, the
    //   left shoulder and the right shoulder, so a stretched piece shows as a big size against a
    //   small spacing;
    //   front_to_sun, the hero facing against the in world sun;
    //   the head and left shoulder bone lossy scales;
    //   a front, a 45 degree, a side and a back shot, then one at midnight, a shot of a dropped
    //   cape on the ground with its glare reading, and a copy of the game window with the
    //   inventory open, with the icon each piece's dropprefab shows.
    internal static class PilotArmourShots
    {
        private const int Wide = 1920, High = 1080;
        private const float Black = 0.02f;
        private const float Near = 2.2f, NightNear = 1.9f;
        private const float GroundGlare = 0.1f; // the dropped cape as a share of the readable pixels close to full white
        // The legendary pieces worn for the shots.
        private static readonly string[] Pieces = { "MP_Legend_AllarixUlfhednarHelm", "MP_Legend_AllarixUlfhednarChest", "MP_Legend_AllarixUlfhednarLegs", "MP_Legend_AllarixUlfhednarCape" };

        internal static void Register()
        {
            TestPilot.Suites["armourvis"] = Suite;
        }

        private static IEnumerator Suite(TestPilot t)
        {
            yield return t.Run("armourvis", "Ulfhednar worn, shots and part sizes", c => Shots(c), 180f);
        }

        private static string F(float v) { return v.ToString("0.000", CultureInfo.InvariantCulture); }
        private static string V(Vector3 v) { return "(" + F(v.x) + ", " + F(v.y) + ", " + F(v.z) + ")"; }

        private static Transform Bone(Transform root, string name)
        {
            return root.GetComponentsInChildren<Transform>(true).FirstOrDefault(x => x.name == name);
        }

        private static string PathOf(string name)
        {
            return Path.Combine(PilotDev5.ShotDir(), "armourvis_" + name + "_" + TestPilot.Instance.Tag + ".png");
        }

        // A shot is kept only when it holds something to see. A picture that came out black is
        // counted in its own list and printed on its own line instead.
        private static float Bright(Texture2D tex)
        {
            Color32[] px = tex.GetPixels32();
            long total = 0;
            // The sum of three channels per sample is at most 765, so a long total cannot overflow
            // even for every pixel of a large picture.
            for (int i = 0; i < px.Length; i += 97)
            {
                Color32 p = px[i];
                total += p.r + p.g + p.b;
            }
            // Samples every 97th pixel; the divisor px.Length / 97 + 1 is the count of indices 0,
            // 97, 194 and so on, so the result is a mean from 0 (all black) to 1 (all white). For
            // 1920 by 1080 that is 2,073,600 / 97 + 1 = 21,378 samples.
            return (float)total / (px.Length / 97 + 1) / (255f * 3f);
        }

        // The camera's target texture and the active render texture are put back on the way out,
        // and the picture is read back so a black result is caught.
        private static float Render(Camera cam, string path)
        {
            RenderTexture tmp = RenderTexture.GetTemporary(Wide, High, 24);
            RenderTexture prevActive = RenderTexture.active;
            RenderTexture prevTarget = cam.targetTexture;
            Texture2D tex = null;
            try
            {
                cam.targetTexture = tmp;
                cam.Render();
                // The target is put back right after drawing, before the read-back, so the live
                // camera is not left drawing into the temporary texture; the finally block sets it
                // again in case Render throws.
                cam.targetTexture = prevTarget;

                RenderTexture.active = tmp;
                tex = new Texture2D(Wide, High, TextureFormat.RGB24, false);
                // ReadPixels copies from RenderTexture.active, which is why active is switched to
                // the temporary texture first.
                tex.ReadPixels(new Rect(0, 0, Wide, High), 0, 0);
                tex.Apply();
                float b = Bright(tex);
                // A picture darker than Black, 0.02 of full white, is not written, so no black
                // file is left on disk.
                if (b >= Black) File.WriteAllBytes(path, tex.EncodeToPNG());
                return b;
            }
            finally
            {
                cam.targetTexture = prevTarget;
                RenderTexture.active = prevActive;
                RenderTexture.ReleaseTemporary(tmp);
                if (tex != null) UnityEngine.Object.Destroy(tex);
            }
        }

        private static IEnumerator Snap(Camera cam, string name, List<string> saved, List<string> black, TestPilot.Check c)
        {
            // Rendering and reading back waits for the end of the frame so the scene is fully
            // updated for this frame.
            yield return new WaitForEndOfFrame();
            string path = PathOf(name);
            // -1 stays as the brightness when drawing throws, which is below Black, so a failed
            // draw is listed as black.
            float b = -1f;
            try { b = Render(cam, path); }
            catch (Exception e) { c.Note("armourvis " + name + " could not be drawn: " + e.Message); }
            c.Put("bright_" + name, b.ToString("0.000", CultureInfo.InvariantCulture));
            if (b >= Black) saved.Add(path); else black.Add(name);
            yield return new WaitForSecondsRealtime(0.3f);
        }

        private static IEnumerator Window(string name, List<string> saved, TestPilot.Check c)
        {
            yield return new WaitForEndOfFrame();
            string path = PathOf(name);
            float b = -1f;
            try
            {
                // ScreenCapture is looked up by name and called by reflection; when the module or
                // method is not found, tex stays null and the brightness stays at -1, so the shot
                // is dropped with a note.
                Type st = Type.GetType("UnityEngine.ScreenCapture, UnityEngine.ScreenCaptureModule");
                MethodInfo m = st != null ? st.GetMethod("CaptureScreenshotAsTexture", Type.EmptyTypes) : null;
                Texture2D tex = m != null ? m.Invoke(null, null) as Texture2D : null;
                if (tex != null)
                {
                    b = Bright(tex);
                    if (b >= Black) File.WriteAllBytes(path, tex.EncodeToPNG());
                    UnityEngine.Object.Destroy(tex);
                }
            }
            catch (Exception e) { c.Note("armourvis " + name + " screen grab failed: " + e.Message); }
            c.Put("bright_" + name, b.ToString("0.000", CultureInfo.InvariantCulture));
            if (b >= Black) saved.Add(path);
            else c.Note("armourvis " + name + " is a copy of the game window, which came out black (the window was not drawn, for example behind another window or with the display asleep), so it was dropped");
            yield return new WaitForSecondsRealtime(0.3f);
        }

        private static IEnumerator Shots(TestPilot.Check c)
        {
            Player me = PilotKit.Me;
            PilotKit.ClearBag();
            var pieces = new List<ItemDrop.ItemData>();
            foreach (string p in Pieces)
            {
                var it = PilotKit.Give(p, 1, 1);
                if (c.Expect(it != null, "could not give " + p))
                {
                    pieces.Add(it);
                    // A piece that could not be given is left out of pieces, so the later loops
                    // and the icons line only see pieces that exist.
                    me.EquipItem(it, true);
                }
            }
            yield return new WaitForSeconds(1f);
            // Bring each piece to its full growth, then unequip and re-equip it so the worn
            // appearance reads that value.
            foreach (var it in pieces)
            {
                // The worn look reads the growth value when a piece is equipped, so each piece is
                // taken off, set to full growth, and put on again.
                me.UnequipItem(it, true);
                LegendGrowth.Set(it, 1f);
                me.EquipItem(it, true);
            }
            yield return new WaitForSeconds(2f);
            c.Put("armour", me.GetBodyArmor());
            PilotKitLook.Dump("armourvis", me);

            Transform root = me.transform;
            Transform head = Bone(root, "Head");
            Transform lsho = Bone(root, "LeftShoulder"), rsho = Bone(root, "RightShoulder");
            // Shoulder attach points count as parts only when they carry an UlfhednarSeat, so the
            // hero's plain attach points are left out.
            var parts = root.GetComponentsInChildren<Transform>(true)
                .Where(x => x.name.StartsWith("MP_Ulfhednar", StringComparison.Ordinal) || ((x.name == "attach_LeftShoulder" || x.name == "attach_RightShoulder") && x.GetComponent<UlfhednarSeat>() != null))
                .ToList();
            c.Put("parts_found", parts.Count);
            foreach (Transform part in parts)
            {
                var rs = part.GetComponentsInChildren<Renderer>(false);
                // A part with no active renderer has no bounds to report and is skipped.
                if (rs.Length == 0) continue;
                // The bounds start from the first renderer and take in the rest, giving one box
                // around the whole part in world space.
                Bounds wb = rs[0].bounds;
                foreach (var r in rs) wb.Encapsulate(r.bounds);
                string under = part.parent != null ? part.parent.name : "";
                // -1 marks a bone that was not found, so a missing bone does not look like zero
                // distance.
                float dh = head != null ? Vector3.Distance(wb.center, head.position) : -1f;
                float dl = lsho != null ? Vector3.Distance(wb.center, lsho.position) : -1f;
                float dr = rsho != null ? Vector3.Distance(wb.center, rsho.position) : -1f;
                c.Put("part_" + part.name + "@" + under,
                    "size " + V(wb.size) + " centre " + V(wb.center) + " lossy " + V(part.lossyScale) +
                    " to head " + F(dh) + " to Lshoulder " + F(dl) + " to Rshoulder " + F(dr) + " renderers " + rs.Length);
            }
            if (head != null) c.Put("bone_head_lossy", V(head.lossyScale));
            if (lsho != null) c.Put("bone_lshoulder_lossy", V(lsho.lossyScale));

            GameCamera gc = GameCamera.instance;
            Camera cam = gc != null ? gc.GetComponent<Camera>() : Camera.main;
            // The game camera is switched off so it does not move the camera back while it is
            // placed by hand; the HUD is hidden and motion blur turned off so they do not show in
            // the shots.
            if (gc != null) gc.enabled = false;
            if (Hud.instance != null) Hud.instance.gameObject.SetActive(false);
            // SetMotionBlur is reached through Traverse, by name and with a bool argument.
            if (CameraEffects.instance != null) Traverse.Create(CameraEffects.instance).Method("SetMotionBlur", new Type[] { typeof(bool) }).GetValue(new object[] { false });

            var saved = new List<string>();
            var black = new List<string>();
            // Aim at the torso, 1.1 metres above the feet.
            Vector3 aim = me.transform.position + Vector3.up * 1.1f;
            var gaps = new[] { 0f, 45f, 90f, 180f };
            var names = new[] { "front", "three_quarter", "side", "back" };

            // At noon, turn the hero toward the in world sun and record the facing against it.
            EnvMan.instance.m_debugTimeOfDay = true;
            // m_debugTime 0.5 is noon and 0 is midnight, on a day that runs from 0 to 1.
            EnvMan.instance.m_debugTime = 0.5f;
            yield return new WaitForSeconds(2f);
            Vector3 sunWay = PilotKitMeter.SunWay();
            PilotDev5.Face(me, me.transform.position + sunWay);
            PilotKit.Aim(sunWay);
            yield return new WaitForSeconds(0.6f);
            c.Put("front_to_sun", PilotKitMeter.Facing(me).ToString("F0", CultureInfo.InvariantCulture));
            // Read the aim again after the hero has been turned.
            aim = me.transform.position + Vector3.up * 1.1f;

            for (int i = 0; i < 4; i++)
            {
                // Each shot sits Near, 2.2 metres, from the aim point along the hero's forward
                // turned by 0, 45, 90 or 180 degrees, and 0.2 metres higher, looking down a little
                // at the torso.
                cam.transform.position = aim + Quaternion.Euler(0f, gaps[i], 0f) * me.transform.forward * Near + Vector3.up * 0.2f;
                cam.transform.LookAt(aim);
                yield return new WaitForSeconds(0.5f);
                yield return Snap(cam, "ulfhednar_" + names[i], saved, black, c);
            }

            // At midnight, from thirty degrees off the hero's front.
            EnvMan.instance.m_debugTime = 0f;
            yield return new WaitForSeconds(3f);
            Vector3 faceDir = Quaternion.Euler(0f, 30f, 0f) * me.transform.forward;
            // The night shot is closer, at 1.9 metres, 30 degrees off the front.
            cam.transform.position = aim + (faceDir * NightNear) + Vector3.up * 0.2f;
            cam.transform.LookAt(aim);
            yield return new WaitForSeconds(0.5f);
            yield return Snap(cam, "ulfhednar_night", saved, black, c);
            EnvMan.instance.m_debugTime = 0.5f;
            yield return new WaitForSeconds(2f);

            // A copy of the legendary cape is dropped ahead of the hero and shot on the ground, so
            // the reading is of the cape itself rather than the whole worn set.
            ItemDrop capeDrop = null;
            // The cape is found by its drop prefab name ending in Cape, so it does not rely on the
            // order of Pieces.
            ItemDrop.ItemData capeDrgn = pieces.FirstOrDefault(x => x.m_dropPrefab != null && x.m_dropPrefab.name.EndsWith("Cape", StringComparison.Ordinal));
            if (capeDrgn != null)
            {
                string capePiece = capeDrgn.m_dropPrefab.name;
                ItemDrop.ItemData copy = PilotKit.Make(capePiece, 1);
                Vector3 at = PilotKit.Ahead(3f);
                capeDrop = ItemDrop.DropItem(copy, 1, at, Quaternion.identity);
                yield return new WaitForSeconds(3f);
                // When the drop failed, the camera aims at the point where the cape was meant to
                // fall.
                Vector3 land = capeDrop != null ? capeDrop.transform.position : at;
                // The camera sits 1.2 metres to two sides and 1.4 metres up, looking down on the
                // cape.
                cam.transform.position = land + new Vector3(1.2f, 1.4f, 1.2f);
                cam.transform.LookAt(land);
                yield return new WaitForSeconds(0.5f);
                yield return Snap(cam, "ulfhednar_cape_ground", saved, black, c);

                // The cape is judged by the share of its readable pixels held close to white.
                if (capeDrop != null)
                {
                    PilotKitMeter.Reading cape = PilotKitMeter.Meter(cam, new List<Renderer>(capeDrop.GetComponentsInChildren<Renderer>()));
                    c.Put("cape_ground_glow", cape.Line);
                    // The glare limit is only checked when at least 400 pixels of the cape can be
                    // read, so a cape that is mostly out of view or hidden does not fail on too
                    // few pixels.
                    if (cape.Count >= 400)
                        c.Expect(cape.Glare <= GroundGlare, "the dropped legendary cape glows " + PilotKitMeter.Pct(cape.Glare) + " glaring bright (over the " + PilotKitMeter.Pct(GroundGlare) + " line), so it shows as a glowing blob instead of a cape");
                    PilotKitLook.One("armourvis", "cape_ground", capeDrop.gameObject);
                    var capeRs = capeDrop.GetComponentsInChildren<Renderer>();
                    c.Put("cape_ground_renderers", capeRs.Length);
                    PilotKit.Remove(capeDrop.gameObject);
                }
                capeDrop = null;
            }

            // The game camera and HUD come back on before the inventory opens, since the window
            // copy needs the normal view.
            if (gc != null) gc.enabled = true;
            if (Hud.instance != null) Hud.instance.gameObject.SetActive(true);
            InventoryGui.instance.Show(null, 1);
            yield return new WaitForSeconds(1.5f);

            yield return Window("ulfhednar_inventory_icons", saved, c);

            InventoryGui.instance.Hide();
            EnvMan.instance.m_debugTimeOfDay = false;
            // This reads m_dropPrefab.name for every given piece, so each piece in Pieces needs a
            // drop prefab.
            c.Put("icons", string.Join(",", pieces.Select(x => x.m_dropPrefab.name + ":" + (x.GetIcon() != null ? x.GetIcon().name : "none")).ToArray()));
            yield return new WaitForSeconds(1f);
            c.Put("shots", string.Join(";", saved.Where(File.Exists).ToArray()));
            c.Put("black", string.Join(",", black.ToArray()));
            c.Expect(black.Count == 0, "these armour pictures came out black from the game camera: " + string.Join(", ", black.ToArray()));
            // Only written files count here; a shot dropped for being black is never added to
            // saved.
            c.Expect(saved.Count(File.Exists) == saved.Count, "some screenshots were not written");
        }
    }
}
