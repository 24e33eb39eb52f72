// The plug-in's own LanternBolt, written from its users: a ring power's bolt of light from one point to another.
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// A bolt of a ring's colour: a glowing stroke from one point to another that fades in a moment,
    /// with a burst at the far end. Only a look on this screen; what the power does is the caller's.
    /// </summary>
    internal static class LanternBolt
    {
        private const float Life = 0.3f;
        private const float Width = 0.06f;

        /// <param name="scale">The size of the stroke and of the burst where it lands.</param>
        /// <param name="landing">The burst's effect; none when empty.</param>
        internal static void Fire(Vector3 from, Vector3 to, Color tone, float scale, string landing)
        {
            if (BossFx.NoScreen()) return;
            var bolt = new GameObject("LanternBolt");
            LineRenderer line = LanternLooks.Line(bolt.transform, tone, Width * Mathf.Max(0.2f, scale));
            line.SetPosition(0, from);
            line.SetPosition(1, to);
            Object.Destroy(bolt, Life);
            LanternLooks.Burst(landing, to, tone, scale);
        }
    }
}
