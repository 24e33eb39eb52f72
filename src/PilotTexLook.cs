using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Checks that vanilla 3D objects are drawn at full texture size, with mipmaps and without point
    /// filtering, and that the 3D picture is not drawn small and blown up with nearest neighbour.
    /// </summary>
    internal static class PilotTexLook
    {
        private const string S = "texlook";
        private const string Body = "your body";

        internal static void Register()
        {
            TestPilot.Suites[S] = Suite;
        }

        private static IEnumerator Suite(TestPilot t)
        {
            // Day light and a short wait before reading texture state and shooting.
            PilotDev5.Day(); yield return new WaitForSeconds(3f);

            yield return t.Run(S, "texture state", c =>
            {
                string line = TextureCheck.Describe(Player.m_localPlayer, out var samples);
                c.Put("line", line);
                c.Put("mip_limit", QualitySettings.globalTextureMipmapLimit);
                c.Put("aniso", QualitySettings.anisotropicFiltering.ToString());
                c.Put("streaming", QualitySettings.streamingMipmapsActive);
                c.Put("upscaling", TextureCheck.Upscale("m_upscalingAlgorithm")?.ToString() ?? "unknown");
                c.Put("samples", samples.Count);

                // With no samples the loop below checks nothing, so this is the only failure an
                // unreadable scene produces.
                c.Expect(samples.Count > 0, "no vanilla texture could be read");
                // 0 is the highest, so anything else is sampling down.
                c.Expect(QualitySettings.globalTextureMipmapLimit == 0,
                    "textures are drawn below full size: mip limit " + QualitySettings.globalTextureMipmapLimit);
                // Nearest-neighbour upscaling passes only when the vertical target resolution is
                // uint.MaxValue, taken here to mean the picture is not drawn at a reduced size; a
                // null or non-uint value fails.
                c.Expect(TextureCheck.Upscale("m_upscalingAlgorithm")?.ToString() != "NearestNeighbor"
                         || (TextureCheck.Upscale("m_targetResolutionVertical") is uint vertical && vertical == uint.MaxValue),
                    "the 3D picture is drawn small and blown up with nearest neighbour");
                foreach (var s in samples)
                {
                    c.Put("filter " + s.Where, s.Filter.ToString());
                    // The body sample is exempt from the point-filter rule, but it still needs
                    // mipmaps below.
                    c.Expect(s.Filter != FilterMode.Point || s.Where == Body, s.Where + " is point filtered");
                    // A texture with a single level has no mip chain, so more than one level is
                    // required.
                    c.Expect(s.Mips > 1, s.Where + " has no mipmaps");
                }
            });

            // The ring battery must wear the mod's own icon.
            yield return t.Run(S, "ring battery icon is painted", c =>
            {
                var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("MP_RingBattery") : null;
                var icons = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_icons : null;
                var icon = icons != null && icons.Length > 0 ? icons[0] : null;
                c.Put("prefab", prefab != null);
                c.Put("icon", icon != null ? icon.name : "none");
                // The icon and prefab are recorded before skipping, so a skipped run still reports
                // what was found.
                if (prefab == null) { c.Skip("the ring battery is not registered in this config"); return; }
                // The test compares the sprite reference itself, not its name, so an equal-named
                // copy fails.
                c.Expect(icon != null && icon == Art.Sprite("MP_RingBattery"),
                    "the ring battery does not wear MP_RingBattery.png");
            });

            // Close in, so a regression shows as mush rather than a thumbnail.
            yield return t.Run(S, "close shot", c => PilotDev5.Shot("texlook_close", c), 30f);
        }
    }
}
