/*
 * Spawns short-lived boss attack effects from LanternLooks helpers: a particle cone with a light,
 * a glowing object that falls from above and bursts on the ground, and a wavy line joining two
 * transforms. The three spawning methods return at once when BossFx.NoScreen() is true; otherwise
 * they build a new GameObject and leave timing to its Update, which destroys it when done. Delayed
 * drops start inactive, and a shared waker object reactivates them, because an inactive object's
 * Update does not run.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class LanternCone : MonoBehaviour
    {
        private float _born;
        private float _life;
        private ParticleSystem _puff;
        private Light _lamp;

        /// <summary>
        /// A near-zero direction (sqrMagnitude under 0.01) falls back to forward, since
        /// LookRotation needs a non-zero vector. The lifetime is floored at 0.2 seconds.
        /// </summary>
        internal static void Blow(Vector3 from, Vector3 way, Color tone, float length, float angle, float life)
        {
            if (BossFx.NoScreen()) return;
            GameObject go = new GameObject("MP_LanternCone");
            go.transform.position = from;
            go.transform.rotation = Quaternion.LookRotation(way.sqrMagnitude < 0.01f ? Vector3.forward : way.normalized);

            LanternCone b = go.AddComponent<LanternCone>();
            b._born = Time.time;
            b._life = Mathf.Max(0.2f, life);

            ParticleSystem ps = LanternLooks.Puffs(go.transform, Vector3.zero, tone, length / 14f, 0.5f, 14f, 0f, 0.2f, 400, 0f);
            ParticleSystem.MainModule main = ps.main;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            // The cone shape angle is measured from the axis, so it gets half of the full spread
            // passed in.
            shape.angle = angle * 0.5f;
            shape.radius = 0.2f;
            ParticleSystem.SizeOverLifetimeModule life0 = ps.sizeOverLifetime;
            life0.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.4f, 1f, 2.4f));
            ParticleSystem.EmissionModule emission = ps.emission;
            // This uses the raw life rather than the floored one: for life 2 the rate is 140/2*1 =
            // 70 per second, and for life 0.25 it is 140/0.5*0.25 = 70.
            emission.rateOverTime = (ParticleSystem.MinMaxCurve)(140f / Mathf.Max(0.5f, life) * Mathf.Min(1f, life));

            b._puff = ps;
            b._lamp = LanternLooks.Lamp(go.transform, Vector3.forward * (length * 0.5f), tone, length, 1.2f, true);
        }

        /// <summary>
        /// After the lifetime ends, emission stops and the light fades by 6 intensity per second.
        /// The object stays 1.5 seconds longer so live particles and the fade can finish.
        /// </summary>
        private void Update()
        {
            float at = Time.time - _born;
            if (at > _life)
            {
                LanternLooks.Rate(_puff, 0f);
                if (_lamp != null) _lamp.intensity = Mathf.MoveTowards(_lamp.intensity, 0f, Time.deltaTime * 6f);
            }
            if (at > _life + 1.5f) UnityEngine.Object.Destroy(gameObject);
        }
    }

    internal sealed class LanternFall : MonoBehaviour
    {
        private Vector3 _ground;
        private float _at;
        private float _size;
        private Color _tone;
        private string _hit;
        private bool _landed;

        internal static void Drop(Vector3 ground, Color tone, float delay, float size, string hit)
        {
            if (BossFx.NoScreen()) return;
            GameObject go = new GameObject("MP_LanternFall");
            // The drop starts 22 units up with a random horizontal offset of up to 4. Update then
            // pulls it back over the landing point.
            Vector3 upFirst = ground + new Vector3(UnityEngine.Random.Range(-4f, 4f), 22f, UnityEngine.Random.Range(-4f, 4f));
            go.transform.position = upFirst;
            LanternFall f = go.AddComponent<LanternFall>();
            // _at first holds the time the fall starts, and after landing it holds the landing
            // time.
            f._ground = ground; f._at = Time.time + delay; f._size = size; f._tone = tone; f._hit = hit;

            LanternLooks.Part(go.transform, LanternLooks.Gem(), LanternLooks.Glow(Color.Lerp(tone, Color.white, 0.35f), 1f), Vector3.zero, Quaternion.identity, Vector3.one * 0.5f * size);
            LanternLooks.Part(go.transform, LanternLooks.Primitive(PrimitiveType.Sphere), LanternLooks.Glow(tone, 0.45f), Vector3.zero, Quaternion.identity, Vector3.one * 0.9f * size);
            LanternLooks.Trail(go.transform, tone, 0.35f * size, 0.4f).emitting = true;
            // A delayed drop stays inactive so its Update cannot start the fall early.
            go.SetActive(delay <= 0f);
            if (delay > 0f) LanternFallWaker.Wake(go, delay);
        }

        private void Update()
        {
            if (_landed)
            {
                if (Time.time > _at + 1.4f) UnityEngine.Object.Destroy(gameObject);
                return;
            }
            // p runs from 0 to 1 over 0.55 seconds, and squaring it makes the fall speed up. At p
            // = 0.5 the target is a quarter of the way down, 16.5 above ground. Moving 60% toward
            // the target each frame also shrinks the start offset.
            float p = Mathf.Clamp01((Time.time - _at) / 0.55f);
            Vector3 start = _ground + Vector3.up * 22f;
            transform.position = Vector3.Lerp(transform.position, Vector3.Lerp(start, _ground, p * p), 0.6f);
            transform.Rotate(240f * Time.deltaTime, 160f * Time.deltaTime, 0f);
            // The landing effects fire once because _landed is set here. The meshes are hidden and
            // the object is destroyed 1.4 seconds later, which leaves the trail time to fade.
            if (p >= 1f)
            {
                _landed = true; _at = Time.time;
                LanternLooks.Burst(_hit, _ground, _tone, 0.7f * _size, false);
                LanternLooks.Flash(_ground + Vector3.up, _tone, 4f * _size, 1.6f, 0.3f);
                LanternLooks.Scorch(_ground, _tone, 0.8f * _size, 3f);
                LanternLooks.Shake(_ground, 14f, 0.35f * _size);
                foreach (MeshRenderer r in GetComponentsInChildren<MeshRenderer>()) r.enabled = false;
            }
        }
    }

    // A sleeping light is inactive and cannot wake itself, so sleeping lights are
    // kept on their own object.
    internal sealed class LanternFallWaker : MonoBehaviour
    {
        /// <summary>
        /// The waker is created on first use and kept across scene loads. Sleeping pairs each wake
        /// time with its object.
        /// </summary>
        private static LanternFallWaker _one;
        private static readonly List<KeyValuePair<float, GameObject>> Sleeping = new List<KeyValuePair<float, GameObject>>();
        internal static void Wake(GameObject held, float delay)
        {
            if (_one == null)
            {
                GameObject go = new GameObject("MP_LanternFallWaker");
                DontDestroyOnLoad(go);
                _one = go.AddComponent<LanternFallWaker>();
            }
            Sleeping.Add(new KeyValuePair<float, GameObject>(Time.time + delay, held));
        }
        private void Update()
        {
            // The loop runs backward so RemoveAt does not skip entries. Destroyed objects compare
            // equal to null and are dropped.
            for (int i = Sleeping.Count - 1; i >= 0; i--)
            {
                if (Sleeping[i].Value == null) { Sleeping.RemoveAt(i); continue; }
                if (Time.time >= Sleeping[i].Key) { Sleeping[i].Value.SetActive(true); Sleeping.RemoveAt(i); }
            }
        }
    }

    internal sealed class LanternTether : MonoBehaviour
    {
        private Transform _a;
        private Transform _b;
        private LineRenderer _line;
        private float _until;

        internal static void Bind(Transform a, Transform b, Color tone, float life)
        {
            if (BossFx.NoScreen() || a == null || b == null) return;
            GameObject go = new GameObject("MP_LanternTether");
            LanternTether t = go.AddComponent<LanternTether>();
            t._a = a; t._b = b; t._until = Time.time + life;
            t._line = LanternLooks.Line(go.transform, tone, 0.12f);
            t._line.positionCount = 10;
            // Update runs once at once so the line has positions before the first frame is drawn.
            t.Update();
        }

        private void Update()
        {
            // The tether is removed when either end is destroyed or its time runs out.
            if (_a == null || _b == null || Time.time > _until) { UnityEngine.Object.Destroy(gameObject); return; }
            Vector3 p = _a.position + Vector3.up * 1.2f;
            Vector3 q = _b.position + Vector3.up * 1.2f;
            for (int i = 0; i < 10; i++)
            {
                // Ten points span the two ends. The sine bow lifts the middle by up to 0.6, and a
                // small 0.05 ripple makes it wobble.
                float t = i / 9f;
                Vector3 bow = Vector3.up * (Mathf.Sin(t * Mathf.PI) * 0.6f + Mathf.Sin(Time.time * 9f + i) * 0.05f);
                _line.SetPosition(i, Vector3.Lerp(p, q, t) + bow);
            }
            // The width swings between 0.04 and 0.12.
            float w = 0.08f + 0.04f * Mathf.Sin(Time.time * 12f);
            _line.startWidth = w; _line.endWidth = w;
        }
    }
}
