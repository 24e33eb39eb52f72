/*
 * Spawns a short-lived ground ring and redraws it every frame until its life runs out. Make builds
 * the object and hands the numbers to Setup, which creates two looped lines, samples ground
 * heights once around the full radius and, for a ring that does not grow, adds mist. Update passes
 * the age to Draw, which recomputes every point and both alphas, then destroys the object once its
 * life is over; OnDestroy frees the lines' materials.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// A ring drawn on the ground for a few seconds: two threads laid around it, heavier at the
    /// rim, thinner a little inside it. A ring that does not grow sits over glowing mist; a
    /// growing one widens from the centre and follows the ground as it goes.
    /// </summary>
    internal sealed class GraveRing : MonoBehaviour
    {
        /// <summary>
        /// Both lines and all three point arrays use this count, so neighbouring points sit 5
        /// degrees apart around the circle.
        /// </summary>
        private const int Points = 72;

        internal static void Make(Vector3 at, float wide, float life, bool grow)
        {
            // A ring of radius 0.1 or less, or with no life, is dropped without creating any
            // object.
            if (wide <= 0.1f || life <= 0f) return;
            GameObject go = new GameObject("MP_DraugaRing");
            go.transform.position = at;
            go.AddComponent<GraveRing>().Setup(at, wide, life, grow);
        }

        private LineRenderer _outer;
        private LineRenderer _inner;
        private ParticleSystem _mist;
        private Vector3 _at;
        private float _wide;
        private float _born;
        private float _life;
        private bool _grow;
        private readonly Vector3[] _ring = new Vector3[Points];
        private readonly Vector3[] _stitch = new Vector3[Points];
        private readonly float[] _heights = new float[Points];
        private readonly List<Material> _made = new List<Material>();

        private void Setup(Vector3 at, float wide, float life, bool grow)
        {
            _at = at;
            _wide = wide;
            _life = life;
            _grow = grow;
            _born = Time.time;
            _outer = Line("outer", 0.16f);
            _inner = Line("inner", 0.07f);
            for (int i = 0; i < Points; i++)
            {
                float a = Mathf.PI * 2f * i / Points;
                Vector3 edge = at + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * wide;
                // Heights are sampled once at the full radius, 0.12 above the ground; Draw reads
                // them only for a ring that does not grow.
                _heights[i] = LegendKit.Ground(edge).y + 0.12f;
            }
            if (!grow)
            {
                _mist = DraugaLooks.Mist(transform, new Vector3(wide * 2f, 0.4f, wide * 2f), 0.4f);
                if (_mist != null)
                {
                    ParticleSystem.ShapeModule shape = _mist.shape;
                    shape.shapeType = ParticleSystemShapeType.Circle;
                    shape.radius = wide;
                    shape.rotation = new Vector3(90f, 0f, 0f);
                    shape.position = Vector3.up * 0.2f;
                    ParticleSystem.EmissionModule emission = _mist.emission;
                    emission.rateOverTime = LegendFx.Many(24, 48);
                }
            }
            // Drawing at age 0 places every point before the first frame; fit is 0 then, so both
            // lines start fully transparent.
            Draw(0f);
        }

        private LineRenderer Line(string name, float width)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            LineRenderer line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.loop = true;
            line.positionCount = Points;
            line.widthMultiplier = width;
            line.numCornerVertices = 1;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            Material material = DraugaLooks.Thread();
            line.sharedMaterial = material;
            // Each material handed out here is kept so OnDestroy can destroy it together with the
            // ring.
            _made.Add(material);
            return line;
        }

        private void Draw(float age)
        {
            float a = Mathf.Clamp01(age / _life);
            // Growth eases from 5% to full radius over 0.7 s or 60% of the life, whichever is
            // shorter; with a 3 s life, at 0.35 s the input is 0.5 and the radius is 52.5% of
            // wide.
            float grow = _grow ? Mathf.SmoothStep(0.05f, 1f, Mathf.Clamp01(age / Mathf.Min(0.7f, _life * 0.6f))) : 1f;
            float wide = _wide * grow;
            // Opacity rises from 0 to 1 over the first 0.35 s and is multiplied by fade below.
            float fit = Mathf.Clamp01(age / 0.35f);
            // A growing ring fades linearly over its whole life; a still one stays full until its
            // last 0.9 s, so with a 5 s life at 4.55 s it is at half.
            float fade = _grow ? 1f - a : Mathf.Clamp01((_life - age) / 0.9f);
            float opacity = fit * fade;
            float twist = age * 0.35f;
            for (int i = 0; i < Points; i++)
            {
                float angle = Mathf.PI * 2f * i / Points;
                // A growing ring samples the ground under every point at its current radius each
                // frame, so it follows slopes as it widens.
                float hold = _grow ? LegendKit.Ground(_at + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * wide).y + 0.12f : _heights[i];
                _ring[i] = new Vector3(_at.x + Mathf.Cos(angle) * wide, hold, _at.z + Mathf.Sin(angle) * wide);
                float n = angle + twist;
                // Lean stays between 0.845 and 0.955, so the inner thread wavers just inside the
                // rim; twist turns that wave pattern by 0.35 radians a second.
                float lean = 0.9f + 0.035f * Mathf.Sin(n * 18f) + 0.02f * Mathf.Sin(n * 7f + age * 2f);
                _stitch[i] = new Vector3(_at.x + Mathf.Cos(angle) * wide * lean, hold + 0.03f, _at.z + Mathf.Sin(angle) * wide * lean);
            }
            _outer.SetPositions(_ring);
            _inner.SetPositions(_stitch);
            // The rim's alpha pulses between 60% and 100% of opacity; the inner thread holds a
            // steady 70%.
            float breath = 0.8f + 0.2f * Mathf.Sin(age * 3.1f);
            Color tone = DraugaLooks.Grave;
            tone.a = opacity * breath;
            _outer.startColor = tone;
            _outer.endColor = tone;
            Color thread = DraugaLooks.ThreadTone;
            thread.a = opacity * 0.7f;
            _inner.startColor = thread;
            _inner.endColor = thread;
        }

        private void Update()
        {
            float age = Time.time - _born;
            if (age > _life)
            {
                Destroy(gameObject);
                return;
            }
            Draw(age);
            // Emission is cut for the last 1.2 s of life; with a life shorter than that it is cut
            // on the first update.
            if (_mist != null && _life - age < 1.2f)
            {
                ParticleSystem.EmissionModule emission = _mist.emission;
                emission.rateOverTime = 0f;
            }
        }

        private void OnDestroy()
        {
            for (int i = 0; i < _made.Count; i++) if (_made[i] != null) Destroy(_made[i]);
        }
    }
}
