using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Renders the real title screen and writes each frame to disk. Each shot drives the same
    /// rebuild path the game takes (`TitleScreen.Rebuild`), at a different date, because the yule
    /// treatment follows the clock. The third frame is taken with the themed look switched on.
    /// <c>MP_TITLE_SHOTS=1</c>.
    /// </summary>
    internal static class PilotTitleShots
    {
        internal static bool Wanted
        {
            get { return Environment.GetEnvironmentVariable("MP_TITLE_SHOTS") == "1"; }
        }

        internal static IEnumerator Run(TestPilot t)
        {
            var menu = FejdStartup.instance;
            string dir = Path.GetFullPath(Path.Combine(t.OutDir, "..", "shots", "yuletitle"));
            Directory.CreateDirectory(dir);

            Dictionary<string, string> data = new Dictionary<string, string>();
            bool themedWas = Plugin.ThemedTitleScreen != null && Plugin.ThemedTitleScreen.Value;
            data["themed_setting"] = themedWas.ToString();
            data["yule_setting"] = (Plugin.YuleTitleScreen != null && Plugin.YuleTitleScreen.Value).ToString();

            string[] names = { "yule", "normal_default", "normal_themed" };
            // 20 December falls in the yule window and 1 July does not, so the first frame shows
            // yule and the others show the normal screen.
            DateTime[] days = { new DateTime(2026, 12, 20), new DateTime(2026, 7, 1), new DateTime(2026, 7, 1) };
            for (int i = 0; i < names.Length; i++)
            {
                // The themed frame switches the themed look on; the setting is restored afterwards.
                if (i == 2 && Plugin.ThemedTitleScreen != null) Plugin.ThemedTitleScreen.Value = true;
                TitleScreen.ForcedDate = days[i];
                TitleScreen.Rebuild(menu);
                // The first frame waits 3 seconds of real time and the rest 7, so the themed
                // rebuild has time to settle; realtime waits still run with time scale at zero.
                yield return new WaitForSecondsRealtime(i == 0 ? 3f : 7f);
                data["yule_now_" + names[i]] = TitleScreen.YuleNow.ToString();
                data["board_" + names[i]] = YuleBoard.Found;
                // ReadPixels reads the back buffer, so it must run after rendering finishes at end
                // of frame.
                yield return new WaitForEndOfFrame();

                var path = Path.Combine(dir, "title_" + names[i] + "_" + t.Tag + ".png");
                try
                {
                    // Clearing the active render texture makes ReadPixels read the screen rather
                    // than a leftover target.
                    RenderTexture.active = null;
                    var tex = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
                    tex.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0);
                    tex.Apply();
                    File.WriteAllBytes(path, tex.EncodeToPNG());
                    UnityEngine.Object.Destroy(tex);
                    data["shot_" + names[i]] = path;
                }
                catch (Exception ex)
                {
                    // A failed capture is recorded in the report instead of stopping the remaining
                    // frames.
                    data["shot_" + names[i]] = "failed: " + ex.Message;
                }
            }
            // The settings and date are restored only after the loop, so a run stopped mid-loop
            // leaves the forced date and themed value in place.
            if (Plugin.ThemedTitleScreen != null) Plugin.ThemedTitleScreen.Value = themedWas;
            TitleScreen.ForcedDate = null;
            TitleScreen.Rebuild(menu);
            yield return new WaitForSecondsRealtime(1f);
            t.Line("titleshots", "title screen frames", "INFO", "", 0f, data);
            yield break;
        }
    }
}
