/*
 * Runs the texlook suite under TestPilot. It forces daytime and waits three seconds, then reads
 * TextureCheck's description and vanilla texture samples alongside Unity's quality settings and
 * the upscaler fields. It fails on any of these: no samples, a mip limit above zero,
 * nearest-neighbour upscaling, point filtering or missing mipmaps. Next it looks up the ring
 * battery prefab and checks that its first icon is Art's MP_RingBattery sprite. Last it takes a
 * close shot. Register must run first, because the suite is only reachable through its key in
 * TestPilot.Suites.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    // Measures how the game draws its textures: the mip limit, the filtering and mipmaps
    // of the vanilla textures TextureCheck samples, and the upscaler. Then checks the ring
    // battery icon and takes a close shot.
    internal static class PilotTexLook
    {
        /// <summary>
        /// Suite key under which Register files this suite, and the group name every step passes to
        /// t.Run.
        /// </summary>
        const string S = "texlook";
        /// <summary>
        /// The one sample label whose point filtering is tolerated by the filter check below.
        /// </summary>
        const string Body = "your body";

        internal static void Register()
        {
            TestPilot.Suites[S] = Suite;
        }

        static IEnumerator Suite(TestPilot t)
        {
            // Daytime is set before the three second wait, so every measurement is taken after the
            // change has had time to show.
            PilotDev5.Day();
            yield return new WaitForSeconds(3f);

            yield return t.Run(S, "texture state", c =>
            {
                // Describe fills samples through the out parameter; the summary line and the
                // sample count are both recorded before any expectation can fail.
                string line = TextureCheck.Describe(Player.m_localPlayer, out var samples);
                c.Put("line", line);
                // A mip limit of 0 draws textures at full size; 1 would halve each side, so a 2048
                // texture is drawn at 1024.
                c.Put("mip_limit", QualitySettings.globalTextureMipmapLimit);
                c.Put("aniso", QualitySettings.anisotropicFiltering.ToString());
                c.Put("streaming", QualitySettings.streamingMipmapsActive);
                c.Put("upscaling", TextureCheck.Upscale("m_upscalingAlgorithm")?.ToString() ?? "unknown");
                c.Put("samples", samples.Count);

                // Without this guard an empty sample list would pass, because the loop below would
                // check nothing.
                c.Expect(samples.Count > 0, "no vanilla texture could be read");
                c.Expect(QualitySettings.globalTextureMipmapLimit == 0,
                    "textures are drawn below full size: mip limit "
                    + QualitySettings.globalTextureMipmapLimit);
                // Passes when the algorithm is anything but NearestNeighbor, including when
                // Upscale returns null. Nearest neighbour still passes if the vertical target
                // resolution reads back as a uint equal to uint.MaxValue.
                c.Expect(TextureCheck.Upscale("m_upscalingAlgorithm")?.ToString() != "NearestNeighbor"
                        || TextureCheck.Upscale("m_targetResolutionVertical") is uint v && v == uint.MaxValue,
                    "the 3D picture is drawn small and blown up with nearest neighbour");

                foreach (TextureCheck.Sample s in samples)
                {
                    c.Put("filter " + s.Where, s.Filter.ToString());
                    // Point filtering fails every sample except the one whose Where equals Body;
                    // every sample must have more than one mip level.
                    c.Expect(s.Filter != FilterMode.Point || s.Where == Body,
                        s.Where + " is point filtered");
                    c.Expect(s.Mips > 1, s.Where + " has no mipmaps");
                }
            });

            yield return t.Run(S, "ring battery icon is painted", c =>
            {
                // Each link in this chain may be missing, so icon ends up null when ObjectDB is
                // absent, when the prefab has no ItemDrop, or when the icon array is empty.
                GameObject prefab = ObjectDB.instance != null
                    ? ObjectDB.instance.GetItemPrefab("MP_RingBattery") : null;
                Sprite[] icons = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData
                    ?.m_shared?.m_icons : null;
                Sprite icon = icons != null && icons.Length > 0 ? icons[0] : null;

                c.Put("prefab", prefab != null);
                c.Put("icon", icon != null ? icon.name : "none");

                // A missing prefab counts as a skip, not a failure; a prefab with no icon still
                // reaches the expectation and fails there.
                if (prefab == null)
                {
                    c.Skip("the ring battery is not registered in this config");
                    return;
                }
                c.Expect(icon != null && icon == Art.Sprite("MP_RingBattery"),
                    "the ring battery does not wear MP_RingBattery.png");
            });

            // The shot is handed to PilotDev5.Shot under the name texlook_close, with 30f passed
            // to t.Run.
            yield return t.Run(S, "close shot", c => PilotDev5.Shot("texlook_close", c), 30f);
        }
    }
}
