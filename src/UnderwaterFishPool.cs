using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    // Every fish body of every school, at most forty at once. Every so often the schools are
    // sorted by distance from the camera and the bodies are shared out, nearest first; each
    // frame the schools still short are filled and every school with bodies places them.
    internal static class UnderwaterFishPool
    {
        internal const int Cap = 40;

        // How many new bodies may be made in one frame, and how often (in seconds) the bodies
        // are shared out again.
        internal const int MadePerFrame = 2;
        internal const float Every = 0.5f;

        private static readonly List<UnderwaterFishSchool> Schools = new List<UnderwaterFishSchool>();
        private static readonly Stack<Transform> Free = new Stack<Transform>(Cap);
        private static readonly Nearest ByDistance = new Nearest();

        /// <summary>
        /// Sorts schools by their last Away value, so the nearest comes first.
        /// </summary>
        private sealed class Nearest : IComparer<UnderwaterFishSchool>
        {
            public int Compare(UnderwaterFishSchool a, UnderwaterFishSchool b)
            {
                return a.Away.CompareTo(b.Away);
            }
        }

        private sealed class Runner : MonoBehaviour
        {
            private void Update()
            {
                // Once per frame.
                if (_frame == Time.frameCount) return;
                _frame = Time.frameCount;
                if (Schools.Count == 0) return;

                // Sharing is the costly part, because it measures and sorts every school, so it
                // runs only every Every seconds. Filling and swimming run every frame.
                if (Time.time >= _next)
                {
                    _next = Time.time + Every;
                    Share();
                }
                Fill();

                float t = Time.time;
                foreach (UnderwaterFishSchool school in Schools)
                    if (school != null && school.Count > 0) school.Swim(t);
            }

            private void OnDestroy()
            {
                // Clearing the root lets the next Join build a new one.
                if (_root == gameObject) _root = null;
            }
        }

        private static GameObject _root;
        private static int _frame = -1;
        private static int _made;
        private static float _next;

        // What there is of it. Made goes down when Fresh finds a pooled body that has been
        // destroyed.
        internal static int Made { get { return _made; } }
        internal static int Schooling { get { return Schools.Count; } }
        internal static int Shown
        {
            get
            {
                int n = 0;
                foreach (UnderwaterFishSchool s in Schools) if (s != null) n += s.Count;
                return n;
            }
        }

        internal static void Join(UnderwaterFishSchool school)
        {
            // Joining twice is ignored, so enable and start can both call this.
            if (school == null || Schools.Contains(school)) return;
            Driver();
            Schools.Add(school);
            // Setting _next to 0 makes the next frame share the bodies again, so a new school is
            // served at once.
            _next = 0f;
        }

        internal static void Leave(UnderwaterFishSchool school)
        {
            if (!Schools.Remove(school)) return;
            // Every body goes back to the free stack, hidden, before the school is gone.
            for (Transform body = school.Give(); body != null; body = school.Give()) Return(body);
        }

        private static void Return(Transform body)
        {
            if (body == null) return;
            body.gameObject.SetActive(false);
            Free.Push(body);
        }

        private static void Driver()
        {
            if (_root != null) return;

            // A new root means the old one and its bodies are gone, so the count starts again.
            Free.Clear();
            // Schools are cleared here, before the caller adds its school, so that school
            // survives.
            Schools.Clear();
            _made = 0;
            _root = new GameObject("MPUW_FishPool");
            _root.AddComponent<Runner>();
        }

        // A pooled body, else a new one, or nothing once the cap is reached.
        private static Transform Fresh()
        {
            // Pooled bodies can be destroyed while they wait. Each dead one found frees a place
            // under Cap.
            while (Free.Count > 0)
            {
                Transform body = Free.Pop();
                if (body != null) return body;
                // Keeps _made equal to the bodies still alive that the pool knows of.
                _made--; // destroyed elsewhere, so the cap reopens
            }

            GameObject template = Underwater.FishTemplate;
            if (template == null || _root == null || _made >= Cap) return null;

            GameObject fish = UnityEngine.Object.Instantiate(template, _root.transform, false);
            fish.name = "fish" + _made;

            // None of these fish is something you hit, so their colliders go.
            foreach (Collider c in fish.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.Destroy(c);

            _made++;
            return fish.transform;
        }

        private static void Share()
        {
            Camera cam = Utils.GetMainCamera();
            // With no camera every school counts as 0 m away, so each asks for its full number.
            Vector3 eye = cam != null ? cam.transform.position : Vector3.zero;

            // Going backwards lets entries be removed without skipping the next one.
            for (int i = Schools.Count - 1; i >= 0; i--)
                if (Schools[i] == null) Schools.RemoveAt(i);

            for (var i = 0; i < Schools.Count; i++)
            {
                var school = Schools[i];
                school.Away = cam != null ? Vector3.Distance(eye, school.transform.position) : 0f;
            }
            Schools.Sort(ByDistance);

            // Nearest first, each school gets what it wants at its distance until the cap is
            // used up; the rest go without.
            var left = Cap;
            for (var i = 0; i < Schools.Count; i++)
            {
                var school = Schools[i];

                // WantedAt is never above Planned, so Take never indexes past the swimmers. The
                // caps together never exceed Cap, and once left reaches 0 the later schools get 0.
                var wanted = Mathf.Min(left, UnderwaterFishSchool.WantedAt(school.Planned, school.Away));
                school.Wanted = wanted;
                left -= wanted;

                // The ones given back are taken from the end, so the ones a school keeps still
                // match its first swimmers.
                while (school.Count > wanted) Return(school.Give());
            }
        }

        /// <summary>
        /// Schools are filled in the order of the last sort, nearest first. Reused bodies are free,
        /// but new ones are limited to MadePerFrame per frame.
        /// </summary>
        private static void Fill()
        {
            var made = MadePerFrame;
            var i = 0;
            while (i < Schools.Count)
            {
                UnderwaterFishSchool school = Schools[i];
                if (school == null) { i++; continue; }

                while (school.Count < school.Wanted)
                {
                    var reuse = Free.Count > 0;
                    // Out of new bodies for this frame, so the rest of the schools wait for later
                    // frames.
                    if (!reuse && made <= 0) return;

                    Transform fish = Fresh();
                    // A null here means the cap is reached or there is no template, so no later
                    // school could be filled either.
                    if (fish == null) return;
                    if (!reuse) made--;

                    school.Take(fish);
                }
                i++;
            }
        }
    }
}
