/*
 * Marks something struck with a timed colour; if the mark is destroyed while still live, it bursts
 * in that colour, adding a ring and a boom when worn or loud and at least 2 wide.
 */
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
///     A tinted mark left on something struck; when it is removed before it runs out, it bursts in its own colour.
/// </summary>
internal sealed class LegendStain : MonoBehaviour
{
    internal const string Look = "fx_lightningweapon_hit";

    internal Color Tone;
    internal float Until;
    internal bool Worn;
    internal bool Loud;
    internal float Wide;
    internal float Size = 1f;

    private void OnDestroy()
    {
        // A clear tone, an expired mark, no scene or an unloading scene give no burst, so only
        // marks removed early flash.
        if (Tone.a <= 0f || Time.time >= Until || ZNetScene.instance == null || !gameObject.scene.isLoaded) return;

        bool big = (Worn || Loud) && Wide >= 2f;
        float scale = big ? LegendFx.Big(0.8f * Size, 1.4f * Size) : LegendFx.Big(0.6f * Size, 0.9f * Size);
        GameObject burst = Worn
            ? LegendFx.Worn(Look, transform.position, Quaternion.identity, scale, 2f, FxNear.Push)
            : LegendFx.Show(Look, transform.position, Quaternion.identity, scale, 2f, FxNear.Push);
        if (burst != null) LegendKit.Drench(burst, Tone, 1.6f);
        FxBurst.Calm(burst, 1.5f, 0.75f, 1f);

        if (big)
        {
            // Ring count is Wide rounded and held between 4 and LegendFx.Many(5, 8): Wide 2.6
            // gives 3, which is raised to 4.
            LegendFlourish.Circle("fx_DvergerMage_Nova_ring", transform.position, Wide * 0.6f, LegendFx.Big(0.9f, 1.3f),
                Tone, 1.6f, Wide, Mathf.Clamp(Mathf.RoundToInt(Wide), 4, LegendFx.Many(5, 8)));
            LegendFlourish.Boom(transform.position, Wide, Tone);
        }
    }
}
