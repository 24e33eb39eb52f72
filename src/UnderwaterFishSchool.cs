using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    // A few small fish in each deep-water blob. Each fish is put where it stands every frame:
    // a circle round the school, on one horizontal plane, with a small bob up and down and a
    // wiggle from side to side.
    //
    // The bodies come from one pool for the whole world, at most forty fish. A school gets
    // bodies only within 90 m of the camera, half of them past 40 m and only while the pool
    // has room, and nearer schools are served first.
    internal sealed class UnderwaterFishSchool : MonoBehaviour
    {
        private struct Swimmer
        {
            internal float Phase;
            internal float Wide, Deep, Height;
            internal float Bob, Wiggle;
            internal float Size;
        }

        internal const int Fewest = 4;
        internal const int Most = 6;
        internal const float Speed = 0.32f;

        // At these two distances: there is no point drawing past the first, and no need for
        // them all past the second.
        internal const float SeenFrom = 90f;
        internal const float FullFrom = 40f;

        private Swimmer[] _swimmers;
        private readonly List<Transform> _bodies = new List<Transform>(Most);
        private float _spin;

        // How far this school is from the camera and how many bodies it may hold. Both set by
        // UnderwaterFishPool.
        internal float Away = float.MaxValue;
        internal int Wanted;

        internal int Count { get { return _bodies.Count; } }
        internal int Planned { get { return _swimmers == null ? 0 : _swimmers.Length; } }

        // A school's size from where it stands, so the same spot gets the same school every
        // time and two next to each other do not look alike.
        internal static int CountFor(Vector3 at)
        {
            // The same position always gives the same size. For example, (1, 0, 1) gives 7*31 + 3
            // = 220, and 220 % 3 = 1, so the school has 5 fish.
            int h = Mathf.Abs(Mathf.RoundToInt(at.x * 7.3f) * 31 + Mathf.RoundToInt(at.z * 3.1f));
            return Fewest + h % (Most - Fewest + 1);
        }

        /// <summary>
        /// Angle 0 lies on local +x. The path is an ellipse that is wide across x and deep across
        /// z, lifted by height.
        /// </summary>
        internal static Vector3 Offset(float angle, float wide, float deep, float height)
        {
            return new Vector3(Mathf.Cos(angle)*wide, height, Mathf.Sin(angle)*deep);
        }

        // How many bodies a school this size at this distance wants. The pool caps the total.
        internal static int WantedAt(int planned, float away)
        {
            // Schools with no swimmers planned, and schools at or past SeenFrom, ask for nothing.
            if (planned <= 0 || away >= SeenFrom) return 0;
            // Between the two distances a school asks for half, but never less than one. Five
            // planned at 60 m gives 2.
            return away <= FullFrom ? planned : Mathf.Max(1, planned / 2);
        }

        private void Start()
        {
            // Headless and batch runs, or a missing template, leave _swimmers null. Planned is
            // then 0 and the school never joins the pool.
            if (GUIManager.IsHeadless() || Application.isBatchMode || Underwater.FishTemplate == null) return;

            int n = CountFor(transform.position);
            // The seed comes only from the size and the x position, so a spot rebuilds the same
            // fish with the same path and spin.
            var rng = new System.Random(n*7919 + Mathf.RoundToInt(transform.position.x * 13f));
            _spin = rng.Next(2) == 0 ? 1f : -1f;

            _swimmers = new Swimmer[n];
            for (var i = 0; i < n; i++)
            {
                _swimmers[i] = new Swimmer
                {
                    Size = 0.75f + (float)rng.NextDouble() * 0.5f,
                    Phase = (float)(i * (Mathf.PI*2f / n) + rng.NextDouble() * 0.4),
                    Wide = 2.6f + (float)rng.NextDouble() * 1.6f,
                    Deep = 1.5f + (float)rng.NextDouble() * 0.9f,
                    Height = (float)(rng.NextDouble() * 1.6 - 0.8),
                    Bob = (float)(rng.NextDouble() * Mathf.PI * 2d),
                    Wiggle = 7f + (float)rng.NextDouble() * 4f,
                };
            }

            UnderwaterFishPool.Join(this);
        }

        // The school signs on with the pool each time it shows and off each time it stops.
        private void OnEnable() { if (_swimmers != null) UnderwaterFishPool.Join(this); }
        private void OnDisable() { UnderwaterFishPool.Leave(this); }

        // Take a body, size it and put it where its fish swims.
        internal void Take(Transform body)
        {
            // Body k always belongs to swimmer k. This assumes Count < Planned, which holds
            // because the pool never sets Wanted above Planned.
            Swimmer s = _swimmers[_bodies.Count];
            body.localScale = Vector3.one * s.Size;
            _bodies.Add(body);
            Place(_bodies.Count - 1, Time.time);
            body.gameObject.SetActive(true);
        }

        /// <summary>
        /// Bodies are taken back from the end only, so the ones left keep their swimmer indices.
        /// </summary>
        internal Transform Give()
        {
            int i = _bodies.Count - 1;
            if (i < 0) return null;
            Transform body = _bodies[i];
            _bodies.RemoveAt(i);
            return body;
        }

        internal void Swim(float t)
        {
            for (var i = 0; i < _bodies.Count; i++) Place(i, t);
        }

        private void Place(int i, float t)
        {
            Transform fish = _bodies[i];
            // A body destroyed elsewhere is skipped, but it keeps its slot.
            if (fish == null) return;

            Swimmer s = _swimmers[i];
            float a = s.Phase + t*Speed*_spin;
            float h = s.Height + Mathf.Sin(t*0.9f + s.Bob)*0.25f;
            Vector3 at = Offset(a, s.Wide, s.Deep, h);
            // A point slightly further along the path, in the swim direction, gives the heading.
            Vector3 ahead = Offset(a + 0.05f*_spin, s.Wide, s.Deep, h);

            Transform me = transform;
            // The offset is local, so the school's rotation and scale turn and stretch the whole
            // ring.
            fish.position = me.TransformPoint(at);

            Vector3 heading = ahead - at;
            // LookRotation needs a non-zero direction. The wiggle is a yaw of up to 8 degrees
            // either way on top of the heading.
            if (heading.sqrMagnitude > 1e-6f)
                fish.rotation = me.rotation
                    * Quaternion.LookRotation(heading.normalized, Vector3.up)
                    * Quaternion.Euler(0f, Mathf.Sin(t*s.Wiggle + s.Bob)*8f, 0f);
        }
    }
}
