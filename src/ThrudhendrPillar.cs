/*
 * Renders a temporary column of lightning from a point high above the ground down to it. Drop
 * builds five strand lines, one core line and a point light under one object, then draws the first
 * frame. Update turns elapsed time into t and redraws every 0.04 s, re-rolling every strand's path
 * each time. At t = 1 it destroys the object, and OnDestroy hands every line to VegtamrLooks.Drop.
 */
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// A column of lightning dropped from above onto a spot on the ground.
///
/// Five jagged strands and a brighter white core, each of them redrawn jagged
/// every few frames so the column keeps crackling, all of it decaying
/// together, with a light at its base.
/// </summary>
internal sealed class ThrudhendrPillar : MonoBehaviour
{
    private const int Strands = 5;

    private readonly LineRenderer[] _strands = new LineRenderer[Strands];
    private LineRenderer _core;
    private Light _lamp;
    private Vector3 _ground;
    private float _height;
    private float _wide;
    private float _born;
    private float _life;
    private float _next;

    internal static void Drop(Vector3 ground, float height, float wide, float life)
    {
        GameObject made = new GameObject("MP_ThrudhendrPillar");
        // The object, and so the light added to it, sits 2 m above the ground point.
        made.transform.position = ground + Vector3.up * 2f;
        ThrudhendrPillar pillar = made.AddComponent<ThrudhendrPillar>();
        pillar._ground = ground;
        // Height is at least 8 m, width at least 0.3 and life at least 0.2 s, so Update never
        // divides by zero.
        pillar._height = Mathf.Max(8f, height);
        pillar._wide = Mathf.Max(0.3f, wide);
        pillar._born = Time.time;
        pillar._life = Mathf.Max(0.2f, life);

        for (int i = 0; i < Strands; i++)
        {
            GameObject strand = new GameObject("strand");
            strand.transform.SetParent(made.transform, false);
            pillar._strands[i] = VegtamrLooks.Line(strand, ThrudhendrLooks.Bolt, 0.3f, 30);
        }
        GameObject core = new GameObject("core");
        core.transform.SetParent(made.transform, false);
        pillar._core = VegtamrLooks.Line(core, ThrudhendrLooks.Hot, 1.1f, 30);
        pillar._lamp = ThrudhendrLooks.Lamp(made, ThrudhendrLooks.Bolt, 34f, 9f);
        pillar.Draw(0f);
    }

    private void Draw(float t)
    {
        // A linear fade, unlike the arc's squared one: at t = 0.5 alpha, width and light are all
        // at half.
        float fade = Mathf.Clamp01(1f - t);
        float flare = Random.Range(0.55f, 1f);
        Vector3 roof = _ground + Vector3.up * _height;

        // Jag shares one buffer per point count, so each result is applied to its line before the
        // next call.
        _core.SetPositions(ThrudhendrLooks.Jag(roof, _ground, 30, 0.6f));
        _core.widthMultiplier = _wide * 1.1f * fade;
        _core.startColor = new Color(1f, 1f, 1f, fade);
        _core.endColor = new Color(ThrudhendrLooks.Hot.r, ThrudhendrLooks.Hot.g, ThrudhendrLooks.Hot.b, fade);

        for (int i = 0; i < Strands; i++)
        {
            float angle = Random.value * Mathf.PI * 2f;
            // Each strand lands on a random bearing 0.6 to 2.2 widths from the centre; with wide =
            // 1 that is 0.6–2.2 m out.
            Vector3 aim = _ground + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * _wide * Random.Range(0.6f, 2.2f);
            // Strand tops wander up to 2 m from the roof in x and z, so the strands spread
            // unevenly as they fall.
            _strands[i].SetPositions(ThrudhendrLooks.Jag(roof + new Vector3(Random.Range(-2f, 2f), 0f, Random.Range(-2f, 2f)), aim, 30, 1.6f));
            _strands[i].widthMultiplier = _wide * 0.35f * fade;
            // Even strands are bolt blue and odd ones deep blue, so five strands give three of one
            // and two of the other.
            Color tone = i % 2 == 0 ? ThrudhendrLooks.Bolt : ThrudhendrLooks.Deep;
            _strands[i].startColor = new Color(tone.r, tone.g, tone.b, fade * 0.8f);
            _strands[i].endColor = new Color(ThrudhendrLooks.Hot.r, ThrudhendrLooks.Hot.g, ThrudhendrLooks.Hot.b, fade);
        }

        _lamp.intensity = 9f * fade * flare;
    }

    private void Update()
    {
        float t = (Time.time - _born) / _life;
        // A missing core line ends the pillar as well.
        if (t >= 1f || _core == null)
        {
            Destroy(gameObject);
            return;
        }

        // Redrawn every few frames so the column keeps crackling.
        if (Time.time >= _next)
        {
            _next = Time.time + 0.04f;
            Draw(t);
        }
    }

    private void OnDestroy()
    {
        VegtamrLooks.Drop(_core);
        foreach (LineRenderer strand in _strands)
        {
            VegtamrLooks.Drop(strand);
        }
    }
}
