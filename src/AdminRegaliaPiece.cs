/*
 * Defines the admin_regalia legend class and the orbit component that draws the regalia's runes.
 * Attach checks the legend with the base class's Worn and Shipped tests, then builds an
 * AdminRegaliaPiece from the parameters. Describe returns that piece's own text. AdminRegaliaOrbit
 * builds a ring of eight line-drawn runes at head height, and a point light, in Start. It frees
 * its material on destroy, turns and bobs the ring each frame, and takes lamp range changes
 * through SetLamp.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class AdminRegaliaClass : UlfhednarClass
    {
        internal const string Key = "admin_regalia";
        internal override string Name => Key;

        /// <summary>
        /// Returns null when either base check fails. Otherwise each setting keeps the piece's own
        /// default when the key is absent, with run read against the range 1 to 2 and light against
        /// 0 to 40.
        /// </summary>
        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            if (!Worn(legend, Key, problems) || !Shipped(legend, Key, problems)) return null;

            AdminRegaliaPiece piece = new AdminRegaliaPiece();
            piece.Piece = LegendDefinitions.Str(p, "piece", piece.Piece);
            piece.Run = Num(p, "run", piece.Run, 1f, 2f);
            piece.Light = Num(p, "light", piece.Light, 0f, 40f);
            return piece;
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            AdminRegaliaPiece r = state as AdminRegaliaPiece;
            // Any state that is not an AdminRegaliaPiece gives an empty description.
            return r == null ? "" : r.Describe();
        }
    }

    /// <summary>The runes turning slowly around the head.</summary>
    public sealed class AdminRegaliaOrbit : MonoBehaviour
    {
        /// <summary>
        /// Stored even before Start runs. Tick calls SetLamp right after AddComponent, while _lamp
        /// is still null, so Start picks up the range from here.
        /// </summary>
        internal float Lamp;

        private const int Count = 8;
        private const float Radius = 0.95f;
        private const float Height = 1.15f;
        private const float Size = 0.22f;
        private const float Spin = 40f;

        // Coarse runes, made of strokes between these points.
        private static readonly float[][] Runes =
        {
            new[] { 0f, 0f, 0f, 1f, 0f, 0.55f, -0.28f, 0.95f, 0f, 0.55f, 0.28f, 0.95f },
            new[] { 0f, 0f, 0f, 1f, -0.26f, 0.7f, 0f, 1f, 0f, 1f, 0.26f, 0.7f },
            new[] { -0.15f, 0f, -0.15f, 1f, -0.15f, 1f, 0.22f, 0.76f, 0.22f, 0.76f, -0.15f, 0.5f,
                -0.15f, 0.5f, 0.22f, 0.25f, 0.22f, 0.25f, -0.15f, 0f },
            new[] { 0f, 0f, 0f, 1f, -0.25f, 0.32f, 0.25f, 0.72f },
            new[] { 0f, 1f, -0.26f, 0.7f, -0.26f, 0.7f, 0f, 0.4f, 0f, 0.4f, 0.26f, 0.7f, 0.26f, 0.7f, 0f, 1f,
                0f, 0.4f, -0.26f, 0f, 0f, 0.4f, 0.26f, 0f },
            new[] { -0.04f, 0.88f, -0.28f, 0.58f, -0.28f, 0.58f, -0.04f, 0.3f, 0.04f, 0.7f, 0.28f, 0.42f,
                0.28f, 0.42f, 0.04f, 0.12f },
        };

        private Transform _ring;
        private Light _lamp;
        private Material _ink;

        private void Start()
        {
            Material ink = LegendKit.Energy(new Color(1f, 0.82f, 0.4f, 1f));
            _ink = ink;
            _ring = new GameObject("runes").transform;
            _ring.SetParent(transform, false);
            _ring.localPosition = new Vector3(0f, Height, 0f);

            for (int i = 0; i < Count; i++)
            {
                // For example, i = 2 gives angle π/2, which puts that rune at (0, 0, 0.95) on the
                // ring.
                float angle = Mathf.PI * 2f * i / Count;
                GameObject rune = new GameObject("rune");
                rune.transform.SetParent(_ring, false);
                rune.transform.localPosition = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * Radius;
                // Each rune faces straight out from the ring's centre.
                rune.transform.localRotation = Quaternion.LookRotation(new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)));
                // There are six shapes and eight slots, so runes 6 and 7 repeat shapes 0 and 1.
                float[] strokes = Runes[i % Runes.Length];
                // Each shape is a flat list read four numbers at a time as x0, y0, x1, y1. Any
                // leftover values fewer than four are ignored.
                for (int s = 0; s + 3 < strokes.Length; s += 4)
                {
                    GameObject line = new GameObject("stroke");
                    line.transform.SetParent(rune.transform, false);
                    LineRenderer stroke = line.AddComponent<LineRenderer>();
                    stroke.useWorldSpace = false;
                    stroke.sharedMaterial = ink;
                    stroke.positionCount = 2;
                    // Shapes are drawn in a unit height from 0 to 1 and shifted down by half, so
                    // they centre on the ring. A y of 1 becomes (1 − 0.5) × 0.22 = 0.11.
                    stroke.SetPosition(0, new Vector3(strokes[s] * Size, (strokes[s + 1] - 0.5f) * Size, 0f));
                    stroke.SetPosition(1, new Vector3(strokes[s + 2] * Size, (strokes[s + 3] - 0.5f) * Size, 0f));
                    stroke.widthMultiplier = 0.018f;
                    stroke.startColor = new Color(1f, 0.85f, 0.45f, 1f);
                    stroke.endColor = new Color(1f, 0.85f, 0.45f, 1f);
                    stroke.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    stroke.receiveShadows = false;
                }
            }

            // A range of 0 leaves the light made but disabled.
            _lamp = FxCalm.Calm(gameObject.AddComponent<Light>());
            _lamp.type = LightType.Point;
            _lamp.color = new Color(1f, 0.88f, 0.62f, 1f);
            _lamp.intensity = 0.6f;
            _lamp.shadows = LightShadows.None;
            _lamp.range = Lamp;
            _lamp.enabled = Lamp > 0f;
        }

        private void OnDestroy()
        {
            if (_ink != null)
            {
                // Each orbit makes its own material, so it is freed with the orbit.
                Object.Destroy(_ink);
                _ink = null;
            }
        }

        internal void SetLamp(float range)
        {
            Lamp = range;
            // Before Start the light does not exist yet, so only Lamp is stored.
            if (_lamp != null)
            {
                _lamp.range = range;
                _lamp.enabled = range > 0f;
            }
        }

        private void Update()
        {
            if (_ring == null) return;
            // At 40 degrees a second, one full turn takes 9 seconds.
            _ring.Rotate(0f, Spin * Time.deltaTime, 0f, Space.Self);
            // The ring bobs 0.06 above and below its base height of 1.15, with one cycle about
            // every 3.7 seconds (2π / 1.7).
            _ring.localPosition = new Vector3(0f, Height + Mathf.Sin(Time.time * 1.7f) * 0.06f, 0f);
        }
    }
}
