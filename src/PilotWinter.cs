/*
 * Registers a "winter" test suite that sets the day, waits on PilotDev5.OnLand, and checks the
 * white winter effect on spawned building pieces and on the ground. It records the ground shader's
 * property names, spawns a row of roof and floor pieces, and measures frame time with winter
 * forced off. It then turns winter on, times the ground tint, forces each piece's snow update and
 * counts snowy pieces and whitened ground meshes. Last, it turns winter off and expects every
 * counted piece to thaw and the whitened count to fall to zero. The pieces are kept in one list
 * and removed at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// White roofs, white grass and white ground, and that none of it comes back once winter is over.
    /// </summary>
    internal static class PilotWinter
    {
        internal static void Register() => TestPilot.Suites["winter"] = Suite;

        private static IEnumerator Suite(TestPilot t)
        {
            PilotDev5.Day();
            yield return t.Run("winter", "white winter on roofs, grass and ground", c => Look(c), 150f);
        }

        /// <summary>Average milliseconds per frame over four real seconds.</summary>
        private static IEnumerator FrameTime(float[] result)
        {
            float start = Time.realtimeSinceStartup;
            int frames = 0;
            // Real time since startup is used, so the measured span does not depend on game time
            // scale.
            while (Time.realtimeSinceStartup - start < 4f) { frames++; yield return null; }
            // Mathf.Max keeps the divisor at least 1 if no frame was counted; for example, 4.02 s
            // over 240 frames gives 4020 / 240 = 16.75 ms. The result goes into the array because
            // an iterator method cannot have out parameters.
            result[0] = (Time.realtimeSinceStartup - start) * 1000f / Mathf.Max(1, frames);
        }

        private static IEnumerator Look(TestPilot.Check c)
        {
            yield return PilotDev5.OnLand(c);
            var me = PilotKit.Me;
            me.SetGodMode(true);

            // What properties the shader the ground uses has.
            var h = Heightmap.FindHeightmap(me.transform.position);
            var gr = h != null ? h.GetComponent<MeshRenderer>() : null;
            if (gr != null && gr.sharedMaterial != null)
            {
                var m = gr.sharedMaterial;
                var props = new System.Text.StringBuilder(m.shader.name + ": ");
                // The text reads as the shader name, a colon, then each property name followed by
                // a space, so it ends with a trailing space.
                for (int i = 0, n = m.shader.GetPropertyCount(); i < n; i++) props.Append(m.shader.GetPropertyName(i)).Append(" ");
                c.Put("terrain_shader", props.ToString());
            }

            var made = new List<GameObject>();
            var names = new[] { "wood_roof_45", "darkwood_roof_45", "wood_floor", "MP_RoofWood45", "darkwood_roof" };
            for (int i = 0; i < names.Length; i++)
            {
                // For i from 0 to 4 the second argument runs -6.4, -3.2, 0, 3.2, 6.4, a row
                // centred on the third name.
                var at = PilotKit.Ahead(9f, (i - 2f) * 3.2f);
                ZoneSystem.instance.GetSolidHeight(at, out float ground, 1000);
                // Each piece is set 0.6 above the solid height found at its spot.
                at.y = ground + 0.6f;
                var piece = PilotKit.Spawn(names[i], at, 1);
                // Names that fail to spawn are skipped, so the count can be under five. Each
                // spawned piece is turned to face back toward the player.
                if (piece != null) { piece.transform.rotation = Quaternion.LookRotation(-me.transform.forward); made.Add(piece); }
            }
            c.Put("pieces", made.Count);

            // Give the scene four seconds to be back at summer before the first shot.
            WhiteWinter.Force = false;
            WhiteWinter.Tint(false);
            yield return new WaitForSeconds(4f);
            yield return PilotSoak.Vista("winter_off", Vector3.zero, 180f, 7f, 3f, c, me.transform);
            var off = new float[1];
            yield return FrameTime(off);
            c.Put("ms_winter_off", off[0].ToString("0.00"));

            PilotKit.Cfg("6 - World", "Seasons", true);
            PilotKit.Cfg("6 - World", "White winters", true);
            WhiteWinter.Force = true;

            // How long turning the ground white takes.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            WhiteWinter.Tint(true);
            // Only the synchronous Tint call is inside this timing; the later waits are not.
            c.Put("ms_ground_whiten", clock.Elapsed.TotalMilliseconds.ToString("0.00"));
            yield return new WaitForSeconds(5f);
            var on = new float[1];
            yield return FrameTime(on);
            c.Put("ms_winter_on", on[0].ToString("0.00"));

            // Each piece updates its snow now instead of waiting for its own turn.
            int snowy = 0;
            int meshes = 0;
            foreach (var p in made)
            {
                var w = p != null ? p.GetComponent<WearNTear>() : null;
                // Pieces with no WearNTear or no snow mesh are left out of this count, so the mesh
                // count is the figure the thaw check must match.
                if (w == null || w.m_snow == null) continue;
                meshes++;
                w.UpdateSnowVisual();
                if (w.m_snow.gameObject.activeInHierarchy) snowy++;
            }
            c.Put("snowy_pieces", snowy);
            c.Put("pieces_with_snow_mesh", meshes);
            c.Put("ground_meshes_white", WhiteWinter.WhitenedCount);

            yield return new WaitForSeconds(1f);
            yield return PilotSoak.Vista("winter_on", Vector3.zero, 180f, 7f, 3f, c, me.transform);
            yield return PilotSoak.Vista("winter_on_wide", Vector3.zero, 160f, 18f, 7f, c, me.transform);

            // The checks run after the shots, so a failure still leaves pictures behind.
            c.Expect(snowy > 0, "no roof took snow");
            c.Expect(WhiteWinter.WhitenedCount > 0, "the ground did not turn white");

            // And again once winter is over.
            WhiteWinter.Force = false;
            WhiteWinter.Tint(false);
            // The config toggle is turned off after the tint, and then three seconds pass before
            // each piece's snow is updated again.
            PilotKit.Cfg("6 - World", "White winters", false);
            yield return new WaitForSeconds(3f);
            int thawed = 0;
            foreach (var p in made)
            {
                var w = p != null ? p.GetComponent<WearNTear>() : null;
                if (w == null || w.m_snow == null) continue;
                w.UpdateSnowVisual();
                if (!w.m_snow.gameObject.activeInHierarchy) thawed++;
            }
            c.Put("thawed_pieces", thawed);
            // Passes only if every piece counted as having a snow mesh now shows no active snow.
            c.Expect(thawed == meshes, "snow stayed on after winter ended");
            c.Expect(WhiteWinter.WhitenedCount == 0, "the ground stayed white after winter ended");

            foreach (var p in made) PilotKit.Remove(p);
            me.SetGodMode(false);
        }
    }
}
