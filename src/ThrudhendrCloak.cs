/*
 * Keeps one lightning aura per player, as a child named MP_ThrudhendrCloak one metre above the
 * feet. Wear hands back an existing cloak instead of making a second one, and Shed destroys it by
 * the same name. Feel stores a 0..1 power that Update reads every frame to scale spark rate, light
 * intensity and range, arc count, arc width and trail width. On a random 0.04–0.09 s beat, Update
 * re-rolls the skin arcs through Crackle. Through Trail it leaves ThrudhendrArc bolts along the
 * ground the player covers. The cloak destroys itself once the player is gone or dead.
 */
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Thrudhendr's bolt: crackling arcs around the wielder's middle that walk
/// the skin, a few sparks kicked off at a time, a point light that flickers
/// and blue-white trails left in the wake when the wielder actually moves.
/// The power reading passed in only ever turns this up.
/// </summary>
internal sealed class ThrudhendrCloak : MonoBehaviour
{
    /// <summary>
    /// Six arc slots; Crackle lights only the first few, according to power.
    /// </summary>
    private const int Arcs = 6;

    private readonly LineRenderer[] _arcs = new LineRenderer[Arcs];
    /// <summary>
    /// Expiry time for each slot; a live arc is left as it is until its time passes.
    /// </summary>
    private readonly float[] _arcUntil = new float[Arcs];

    private Player _player;
    private ParticleSystem _motes;
    private Light _lamp;
    private float _power;

    private float _next;
    private Vector3 _trailFrom;
    private float _trailAt;

    internal static ThrudhendrCloak Wear(Player player)
    {
        if (player == null)
        {
            return null;
        }

        Transform existing = player.transform.Find("MP_ThrudhendrCloak");
        if (existing != null)
        {
            return existing.GetComponent<ThrudhendrCloak>();
        }

        GameObject made = new GameObject("MP_ThrudhendrCloak");
        made.transform.SetParent(player.transform, false);
        made.transform.localPosition = Vector3.up * 1f;

        ThrudhendrCloak cloak = made.AddComponent<ThrudhendrCloak>();
        cloak._player = player;
        // Seeds the trail origin so that the first Trail step is measured from where the player
        // stands, not from the world origin.
        cloak._trailFrom = player.transform.position;

        for (int i = 0; i < Arcs; i++)
        {
            GameObject arc = new GameObject("arc");
            arc.transform.SetParent(made.transform, false);
            // Each arc starts hidden, with the nine points that Crackle always fills.
            cloak._arcs[i] = VegtamrLooks.Line(arc, ThrudhendrLooks.Hot, 0.04f, 9);
            cloak._arcs[i].enabled = false;
        }

        // Intensity starts at zero; Update sets the real value on the first frame.
        cloak._lamp = ThrudhendrLooks.Lamp(made, ThrudhendrLooks.Bolt, 5f, 0f);
        cloak.Sparks(made);
        return cloak;
    }

    internal static void Shed(Player player)
    {
        Transform existing = player != null ? player.transform.Find("MP_ThrudhendrCloak") : null;
        if (existing != null)
        {
            Destroy(existing.gameObject);
        }
    }

    internal void Feel(float power)
    {
        // The clamp keeps emission, light and arc count from going past their full-power figures.
        _power = Mathf.Clamp01(power);
    }

    /// <summary>
    /// The spark particles around the wielder, drawn with ThrudhendrLooks.Mote().
    /// </summary>
    private void Sparks(GameObject under)
    {
        GameObject made = new GameObject("motes");
        made.transform.SetParent(under.transform, false);
        _motes = FxCalm.Calm(made.AddComponent<ParticleSystem>());

        ParticleSystem.MainModule main = _motes.main;
        main.loop = true;
        main.playOnAwake = true;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.18f, 0.4f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.6f, 2.4f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.16f);
        main.startColor = new Color(ThrudhendrLooks.Hot.r, ThrudhendrLooks.Hot.g, ThrudhendrLooks.Hot.b, 0.9f);
        // World space leaves emitted sparks where they were born, so they fall behind a moving
        // wielder.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = 160;

        ParticleSystem.EmissionModule emission = _motes.emission;
        // Starting rate only; Update overwrites it every frame from power.
        emission.rateOverTime = 30f;

        ParticleSystem.ShapeModule shape = _motes.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 0.55f;

        // Fade in and out, draining to the bolt colour.
        ParticleSystem.ColorOverLifetimeModule fade = _motes.colorOverLifetime;
        fade.enabled = true;
        Gradient shade = new Gradient();
        shade.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(ThrudhendrLooks.Bolt, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(0f, 1f) });
        fade.color = new ParticleSystem.MinMaxGradient(shade);

        ParticleSystemRenderer renderer = made.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = ThrudhendrLooks.Mote();
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        renderer.velocityScale = 0.08f;
        renderer.lengthScale = 2.2f;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
    }

    private void Update()
    {
        if (_player == null || _player.IsDead())
        {
            Destroy(gameObject);
            return;
        }

        float now = Time.time;

        // Soft mode cuts spark emission to three quarters.
        float pull = LegendFx.Soft ? 0.75f : 1f;
        if (_motes != null)
        {
            ParticleSystem.EmissionModule emission = _motes.emission;
            // For example, Loud at power 0.5 gives 28 + 35 = 63 sparks a second, or 47.25 under
            // Soft.
            emission.rateOverTime = (LegendFx.Loud ? 28f + 70f * _power : 18f + 30f * _power) * pull;
        }

        if (_lamp != null)
        {
            // Flickers between 70% and 100% of 0.8 + 2.2 * power, so it peaks at 3 at full power.
            _lamp.intensity = (0.8f + 2.2f * _power) * Random.Range(0.7f, 1f);
            _lamp.range = 4f + 3f * _power;
        }

        if (now >= _next)
        {
            _next = now + Random.Range(0.04f, 0.09f);
            Crackle(now);
        }

        Trail(now);
    }

    private void Crackle(float now)
    {
        Vector3 at = _player.GetCenterPoint();
        // A base share plus a power-scaled share, both from LegendFx.Big, rounded and clamped to
        // 1..6. Slots past this count are switched off in the loop.
        int shown = Mathf.Clamp(Mathf.RoundToInt(LegendFx.Big(2f, Arcs / 2) + LegendFx.Big(2f, Arcs / 2) * _power), 1, Arcs);

        for (int i = 0; i < Arcs; i++)
        {
            LineRenderer arc = _arcs[i];
            if (arc == null)
            {
                continue;
            }

            if (i >= shown)
            {
                arc.enabled = false;
                continue;
            }

            if (arc.enabled && now < _arcUntil[i])
            {
                continue; // still live, don't rebuild it under itself
            }

            // At full power the first two arcs start from the wielder's hands.
            Vector3? proof = _power >= 0.999f && i < 2
                ? OdinsTwinBlades.HandOf(_player, i == 0)
                : (Vector3?)null;
            // Without a hand position, the tip lands within 0.55 m of the centre point, raised or
            // lowered by up to 0.6 m.
            Vector3 tip = proof ?? at + Random.insideUnitSphere * 0.55f + Vector3.up * Random.Range(-0.6f, 0.6f);
            // Arc length is 0.35–0.5 m at zero power and 0.35–1.0 m at full power.
            Vector3 reach = tip + Random.onUnitSphere * Random.Range(0.35f, 0.5f + 0.5f * _power);
            arc.positionCount = 9;
            arc.SetPositions(ThrudhendrLooks.Jag(tip, reach, 9, 0.12f));
            arc.widthMultiplier = 0.025f + 0.035f * _power;
            Color tone = Random.value < 0.35f ? ThrudhendrLooks.Bolt : ThrudhendrLooks.Hot;
            arc.startColor = tone;
            arc.endColor = new Color(tone.r, tone.g, tone.b, 0.2f);
            arc.enabled = true;
            // Each arc lives 0.05–0.12 s, after which the next crackle may rebuild it.
            _arcUntil[i] = now + Random.Range(0.05f, 0.12f);
        }
    }

    private void Trail(float now)
    {
        // Samples movement at most every 0.08 s.
        if (now - _trailAt < 0.08f)
        {
            return;
        }

        _trailAt = now;
        Vector3 here = _player.transform.position;
        Vector3 step = here - _trailFrom;
        _trailFrom = here;
        // Only horizontal travel counts, so jumping or falling in place leaves no trail.
        step.y = 0f;
        // Only steps of 0.6 m to 8 m per sample leave a trail; 0.6 m in 0.08 s means moving at
        // least 7.5 m/s.
        if (step.sqrMagnitude < 0.6f * 0.6f || step.sqrMagnitude > 64f)
        {
            return; // standing still, or a blink took us where it pleased
        }

        Vector3 up = Vector3.up * Random.Range(0.3f, 1.3f);
        // The bolt spans the last step at a random height of 0.3–1.3 m, lasts 0.22 s and has no
        // light.
        ThrudhendrArc.Strike(here - step + up, here + up, 0.22f, 0.03f + 0.03f * _power, 0.18f, 0f);
    }
}
