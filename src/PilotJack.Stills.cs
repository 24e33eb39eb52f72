// PilotJack's stills: the held Solvefen, its breath and the woken wyrm, shot where there is a screen.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using CysaRa.Patches;
using UnityEngine;

namespace CysaRa.Content
{
    internal static partial class PilotJack
    {
        // Stills of the held sword from three sides, of the breath loosed at a troll and of the
        // woken wyrm, kept in a per-tag folder under "shots" like the remote wyrm's.
        static IEnumerator Stills(TestPilot t, TestPilot.Check c)
        {
            var p = PilotKit.Me;
            var cam = GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : Camera.main;
            if (!c.Expect(cam != null, "no camera")) yield break;
            var dir = Path.GetFullPath(Path.Combine(t.OutDir, "..", "..", "shots", "jack-" + t.Tag));
            Directory.CreateDirectory(dir);
            var saved = new List<string>();

            yield return Clear();
            PilotKit.Heal(p);
            // The game camera is turned off so it does not move the camera back while the stills
            // are framed. It is turned on again in finally, even when the run is stopped early.
            if (GameCamera.instance != null) GameCamera.instance.enabled = false;
            try
            {
                // The sword, at 30, 90 and 160 degrees around the player's facing, 1.4 m out.
                var held = LegendLit.Worn(p, "MP_Legend_Solvefen");
                c.Put("held_found", held != null);
                for (int i = 0; i < 3 && held != null; i++)
                {
                    var at = ModelCentre(held);
                    cam.transform.position = at + Quaternion.Euler(0f, 30f + 65f * i, 0f) * p.transform.forward * 1.4f
                        + Vector3.up * 0.2f;
                    cam.transform.LookAt(at);
                    yield return Snap(dir, "sword_" + i, saved);
                }

                // The breath, seen from beside the player while it reaches a troll 4 m ahead.
                var troll = Foe(4f);
                yield return PilotKit.Frames(5);
                Face(troll);
                var breath = Solvefen.Power<NidhoggsBreath>(_legend, "nidhoggs_breath");
                if (breath != null && troll != null)
                {
                    breath.Forget();
                    var breathed = breath.Swung(p, _sword, _legend);
                    c.Put("breath_went", breathed);
                    yield return new WaitForSeconds(0.4f);
                    var mid = (p.transform.position + troll.transform.position) * 0.5f + Vector3.up * 1.2f;
                    cam.transform.position = mid + p.transform.right * 4f + Vector3.up * 0.8f;
                    cam.transform.LookAt(mid);
                    yield return Snap(dir, "breath", saved);
                }
                else c.Put("breath_went", false);

                // The wyrm, woken by holding the form key on a full bar, from three sides.
                var wyrm = Solvefen.Power<WyrmWakes>(_legend, "wyrm_wakes");
                if (wyrm != null)
                {
                    wyrm.Forget();
                    LegendCharge.Fill(p, _legend, 10000);
                    yield return null;
                    for (float hold = 0f; hold < 1.6f && !wyrm.Running; hold += Time.deltaTime)
                    {
                        VirtualKeys.Press(LegendForms.TurnKey.Value);
                        yield return null;
                    }
                    yield return new WaitForSeconds(0.5f);
                    var spirit = GameObject.Find("MP_WyrmSpirit_Woken");
                    c.Put("wyrm_running", wyrm.Running);
                    for (int i = 0; i < 3 && spirit != null; i++)
                    {
                        var at = spirit.transform.position;
                        cam.transform.position = at + Quaternion.Euler(0f, 60f * i, 0f) * p.transform.forward * 3.2f
                            + Vector3.up * 0.6f;
                        cam.transform.LookAt(at);
                        yield return Snap(dir, "wyrm_" + i, saved);
                    }
                    wyrm.Forget();
                    yield return new WaitForSeconds(0.8f);
                }
                else c.Put("wyrm_running", false);
            }
            finally
            {
                if (GameCamera.instance != null) GameCamera.instance.enabled = true;
            }

            c.Put("shots", saved.Count);
            c.Put("dir", dir);
            c.Expect(saved.Count > 0, "every still came out black");
        }
    }
}
