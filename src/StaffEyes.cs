using UnityEngine;
using UnityEngine.Rendering;

namespace CysaRa.Content;

/// <summary>
/// Glowing eyes: a small point light inside the socket plus a wisp of motes, both growing with
/// <see cref="Want"/>. A component on the eye itself so it rides along with whatever carries it.
/// </summary>
internal sealed class StaffEyes : MonoBehaviour
{
    /// <summary>0 = quiet glow, 1 = full intensity.</summary>
    internal float Want = 0.3f;

    float _now;
    Light _lamp;
    ParticleSystem _wisp;

    internal static StaffEyes On(Transform eye)
    {
        if (eye == null)
            return null;
        // Calling again on the same eye returns the existing component instead of stacking lights
        // and wisps.
        var existing = eye.GetComponent<StaffEyes>();
        if (existing != null)
            return existing;

        var eyes = eye.gameObject.AddComponent<StaffEyes>();
        eyes._lamp = FxCalm.Calm(eye.gameObject.AddComponent<Light>());
        eyes._lamp.type = LightType.Point;
        eyes._lamp.shadows = LightShadows.None;
        eyes._lamp.color = DraugaLooks.Grave;
        eyes._lamp.intensity = 0f;   // born dark, woken by Update
        eyes._lamp.range = 1f;
        LegendFx.Far(eyes._lamp);
        eyes._wisp = DraugaLooks.Wisps(eye);
        return eyes;
    }

    // Full range in a little over a second.
    const float RAMP_RATE = 0.8f;

    void Update()
    {
        // Want is clamped to 0..1, and _now moves toward it at 0.8 per second, so 0 to 1 takes
        // 1.25 s.
        _now = Mathf.MoveTowards(_now, Mathf.Clamp01(Want), Time.deltaTime * RAMP_RATE);

        // Gentle flicker from Perlin noise, about 10% of the intensity.
        float f = 0.9f + 0.1f * Mathf.PerlinNoise(Time.time * 3.1f, 0.37f);

        if (_lamp != null)
        {
            _lamp.color = Color.Lerp(DraugaLooks.ThreadTone, DraugaLooks.Grave, _now);
            // At full intensity the lamp reaches 2.22 times the flicker factor; quiet it stays at
            // 0.12.
            _lamp.intensity = (0.12f + 2.1f * _now) * f;
            _lamp.range = 0.8f + 2.6f * _now;
        }
        if (_wisp != null)
        {
            var em = _wisp.emission;
            // Squared so the plume stays thin at low intensity: 1 mote/s at 0, about 3 at 0.3, 23
            // at full.
            em.rateOverTime = 1f + 22f * _now * _now;
            var m = _wisp.main;
            m.startSize = 0.03f + 0.05f * _now;       // a few motes when quiet, a plume at full
        }
    }
}
