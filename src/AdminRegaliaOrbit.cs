using UnityEngine;
using UnityEngine.Rendering;

namespace CysaRa.Content
{
    // The runic halo. One of these per player, kept in step with whether they
    // wear the admin helmet: it is on every client, so the halo is in the room
    // for everyone. A ring of small runes drawn with lines, spinning slowly.
    public sealed class AdminRegaliaOrbit : MonoBehaviour
    {
        private const int Count = 8;
        private const float Radius = 0.95f;
        private const float Height = 1.15f;
        private const float Size = 0.22f;
        private const float Spin = 40f;     // degrees a second: a slow, grave turning
        private Transform _ring;
        private Light _lamp;

        // The range of the halo's light: 0 when off, 14 while the cape is worn.
        // Switching it on is a light component and a range, not a new mesh, so
        // turning the lamp up or down is cheap.
        internal float Lamp;

        private void Start()
        {
            // All strokes share this one material, set through sharedMaterial so no copy is made
            // per line.
            Material metal = LegendKit.Energy(new Color(1f, 0.82f, 0.40f, 1f)); // warm gold
            _ring = new GameObject("runes").transform;
            _ring.SetParent(transform, false);
            // The ring is the child that spins and bobs, so the orbit object itself stays still.
            _ring.localPosition = new Vector3(0f, Height, 0f);

            for (int r = 0; r < Count; r++)
            {
                // With Count 8 the runes sit 45 degrees apart, each 0.95 from the centre.
                float angle = (Mathf.PI * 2f) * r / Count;
                GameObject plane = new GameObject("rune");
                plane.transform.SetParent(_ring, false);
                plane.transform.localPosition = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * Radius;
                // Each rune faces outward, which is what a runic band does.
                plane.transform.localRotation = Quaternion.LookRotation(new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)));
                // Eight slots and six runes: slots 6 and 7 repeat the first two runes.
                float[] stroke = Runes[r % Runes.Length];
                // Strokes are read four numbers at a time; a trailing group of fewer than four is
                // skipped.
                for (int s = 0; s + 3 < stroke.Length; s += 4)
                {
                    GameObject line = new GameObject("stroke");
                    line.transform.SetParent(plane.transform, false);
                    LineRenderer l = line.AddComponent<LineRenderer>();
                    l.useWorldSpace = false;
                    l.sharedMaterial = metal;
                    l.positionCount = 2;
                    // Rune y runs 0 to 1, so subtracting 0.5 centres it: y 1 becomes 0.11 up at
                    // Size 0.22.
                    l.SetPosition(0, new Vector3(stroke[s] * Size, (stroke[s + 1] - 0.5f) * Size, 0f));
                    l.SetPosition(1, new Vector3(stroke[s + 2] * Size, (stroke[s + 3] - 0.5f) * Size, 0f));
                    l.widthMultiplier = 0.018f;
                    l.startColor = new Color(1f, 0.85f, 0.45f, 1f);
                    l.endColor = new Color(1f, 0.85f, 0.45f, 1f);
                    l.shadowCastingMode = ShadowCastingMode.Off;
                    l.receiveShadows = false;
                }
            }

            // The halo's own light, which is what the lamplight in the cloak shows
            // up as. It takes whatever range the look pass last set, which may
            // have come before Start ran.
            _lamp = FxCalm.Calm(gameObject.AddComponent<Light>());
            _lamp.type = LightType.Point;
            _lamp.color = new Color(1f, 0.88f, 0.62f, 1f);
            _lamp.intensity = 0.6f;
            _lamp.shadows = LightShadows.None;
            // Lamp may already hold a range set by SetLamp before Start; applying it here keeps
            // that value.
            _lamp.range = Lamp;
            _lamp.enabled = Lamp > 0f;
        }

        // Called by the look pass. Cheap: it toggles and nudges a light that is
        // already there.
        internal void SetLamp(float range)
        {
            Lamp = range;
            // Before Start there is no light yet; the range is kept in Lamp and applied when Start
            // runs.
            if (_lamp == null) return;
            _lamp.range = range;
            _lamp.enabled = range > 0f;
        }

        private void Update()
        {
            if (_ring == null) return;
            _ring.Rotate(0f, Spin * Time.deltaTime, 0f, Space.Self);
            // The bob is 0.06 either side of Height, so the ring moves between 1.09 and 1.21.
            _ring.localPosition = new Vector3(0f, Height + Mathf.Sin(Time.time * 1.7f) * 0.06f, 0f);
        }

        // Each rune is a few strokes, x about the centre and y from 0 to 1.
        // Plain lines, no font, no texture asset.
        private static readonly float[][] Runes = new float[][]
        {
            new float[] { 0,0, 0,1,  0,0.55f, -0.28f,0.95f,  0,0.55f, 0.28f,0.95f },
            new float[] { 0,0, 0,1,  -0.26f,0.7f, 0,1,  0,1, 0.26f,0.7f },
            new float[] { -0.15f,0, -0.15f,1,  -0.15f,1, 0.22f,0.76f,  0.22f,0.76f, -0.15f,0.5f,
                          -0.15f,0.5f, 0.22f,0.25f,  0.22f,0.25f, -0.15f,0 },
            new float[] { 0,0, 0,1,  -0.25f,0.32f, 0.25f,0.72f },
            new float[] { 0,1, -0.26f,0.7f,  -0.26f,0.7f, 0,0.4f,  0,0.4f, 0.26f,0.7f,  0.26f,0.7f, 0,1,  0,0.4f, -0.26f,0,  0,0.4f, 0.26f,0 },
            new float[] { -0.04f,0.88f, -0.28f,0.58f,  -0.28f,0.58f, -0.04f,0.3f,  0.04f,0.7f, 0.28f,0.42f,  0.28f,0.42f, 0.04f,0.12f },
        };
    }
}
