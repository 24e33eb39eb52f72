using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    // The game's own crow (`Crow/crow_anim`), or nothing when this game has none.
    //
    // The model is copied under a holder of its own so its Animator runs from the
    // copy's root, and `runtimeAnimatorController` is read live rather than cached.
    //
    // Nothing here is saved, the powers are announced and they pass.
    internal sealed class RavenWings : MonoBehaviour
    {
        internal const string Hugin = "MP_RavenWings_Hugin";
        internal const string Munin = "MP_RavenWings_Munin";
        internal const string CrowModel = "crow_anim";
        internal const string CrowPrefab = "Crow";
        /// <summary>
        /// Multiplies the crow's own local scale.
        /// </summary>
        internal const float Size = 0.9f;
        // At most this many birds at once.
        private const int Most = 10;
        /// <summary>
        /// Seconds from the start of leaving to destruction.
        /// </summary>
        private const float LeaveFor = 1.4f;
        // How fast a bird circles, also the radius of a flight's own circle.
        private const float TurnRate = 1.6f;

        private static readonly int FlyingId = Animator.StringToHash("flying");
        private static readonly List<RavenWings> Alive = new List<RavenWings>();
        private static bool _warned;

        private Transform _around;
        private bool _orbits;
        private Vector3 _from;
        private Vector3 _to;
        private float _born;
        private float _fly;
        private float _stay;
        private float _radius;
        private float _height;
        private float _phase;
        private Vector3 _leaveFrom;
        private Vector3 _leaveWay;
        private Vector3 _last;
        private Animator _wings;
        /// <summary>
        /// A negative value means not leaving. The leave start time is stored here, and Leave runs
        /// once.
        /// </summary>
        private float _leaveAt = -1f;

        // Live birds, with destroyed ones pruned first.
        internal static int Count
        {
            get
            {
                // Destroyed birds are pruned before the limit check, so birds that have gone do
                // not block new ones.
                Alive.RemoveAll(one => one == null);
                return Alive.Count;
            }
        }

        // The crow's own model, or null when there is no crow, in which case a raven
        // stays what it was, a thing that is not there.
        internal static Transform Model()
        {
            GameObject prefab = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(CrowPrefab) : null;
            Transform own = prefab != null ? prefab.transform.Find(CrowModel) : null;
            // Warns once, and only once the scene exists, so an early call does not give a false
            // warning.
            if (own == null && !_warned && ZNetScene.instance != null)
            {
                _warned = true;
                Plugin.Log.LogWarning("Hugin and Munin are drawn with the game's own Crow and this game has none, so the raven powers fly without the birds. Everything else is unaffected.");
            }
            return own;
        }

        // One crow mesh under `parent`, at the game's scale times `size`, with its
        // Animator free to run on its own. Null when there is no crow, so a caller
        // has nothing to tidy.
        internal static GameObject Body(Transform parent, float size)
        {
            Transform own = Model();
            if (own == null)
            {
                return null;
            }
            GameObject copy = UnityEngine.Object.Instantiate(own.gameObject, parent, false);
            copy.name = CrowModel;
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = own.localRotation;
            copy.transform.localScale = own.localScale * size;
            // the prefab is parked out of sight, the copy is put up
            copy.SetActive(true);
            foreach (Animator animator in copy.GetComponentsInChildren<Animator>(true))
            {
                // Root motion off, so the animation cannot move the bird away from where Update
                // places it.
                animator.applyRootMotion = false;
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                animator.enabled = true;
            }
            // kept updating while off screen so culling does not hide it
            foreach (SkinnedMeshRenderer one in copy.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                one.updateWhenOffscreen = true;
                one.enabled = true;
            }
            return copy;
        }

        internal static void Flap(Animator wings)
        {
            // Skips birds whose Animator is missing or has no controller, since setting a
            // parameter there would only warn.
            if (wings != null && wings.isActiveAndEnabled && wings.runtimeAnimatorController != null)
            {
                wings.SetBool(FlyingId, true);
            }
        }

        private static RavenWings Make(string name, Vector3 at, float size)
        {
            // Returns null when effects are hidden or ten birds are flying. Callers must allow for
            // null.
            if (LegendFx.Blind || Count >= Most)
            {
                return null;
            }
            GameObject holder = new GameObject(name);
            holder.transform.position = at;
            GameObject copy = Body(holder.transform, size);
            if (copy == null)
            {
                // With no crow, the empty holder is removed, so nothing is left behind.
                UnityEngine.Object.Destroy(holder);
                return null;
            }
            RavenWings raven = holder.AddComponent<RavenWings>();
            raven._wings = copy.GetComponentInChildren<Animator>();
            raven._born = Time.time;
            raven._last = at;
            Alive.Add(raven);
            return raven;
        }

        // Flown from where it is to `to` along an arc and then held there until
        // `stay` has run out, the ravens arrive and answer instead of passing
        // through.
        internal static RavenWings Fly(string name, Vector3 from, Vector3 to, float fly, float stay, float size = Size)
        {
            RavenWings raven = Make(name, from, size);
            if (raven == null)
            {
                return null;
            }
            raven._from = from;
            raven._to = to;
            // At least 0.2 s, so the fly phase does not divide by zero.
            raven._fly = Mathf.Max(0.2f, fly);
            raven._stay = Mathf.Max(0f, stay);
            raven._radius = TurnRate;
            raven._phase = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            return raven;
        }

        // Rises into a loop round `around`, `height` over it, and that is all it
        // does until it is told to go.
        internal static RavenWings Orbit(string name, Transform around, float radius, float height, float stay, float phase, float size = Size)
        {
            if (around == null)
            {
                return null;
            }
            // Starts TurnRate metres, that is 1.6, above the target.
            Vector3 start = around.position + Vector3.up * TurnRate;
            RavenWings raven = Make(name, start, size);
            if (raven == null)
            {
                return null;
            }
            raven._around = around;
            raven._orbits = true;
            raven._from = start;
            // A short rise into the loop rather than a fall.
            raven._fly = 0.7f;
            raven._stay = Mathf.Max(0f, stay);
            // At least 0.5, so the turn-rate clamp in Ring stays within its 0.6 to 2 bounds.
            raven._radius = Mathf.Max(0.5f, radius);
            raven._height = height;
            raven._phase = phase;
            return raven;
        }

        // Asked to go rather than destroyed, so it banks out instead of vanishing in
        // the middle of a circle round someone.
        internal void Leave()
        {
            if (_leaveAt >= 0f)
            {
                return;
            }
            _leaveAt = Time.time;
            _leaveFrom = transform.position;
            // Straight ahead of where it already is, along forward, so the line
            // continues the turn it was on rather than snapping towards a place.
            Vector3 ahead = transform.forward;
            ahead.y = 0f;
            _leaveWay = ahead.sqrMagnitude > 0.01f ? ahead.normalized : Vector3.forward;
        }

        private Vector3 Centre()
        {
            // Follows whoever owns the spell rather than holding still over the
            // ground where it was cast.
            return _around != null ? _around.position + Vector3.up * _height : _to;
        }

        private Vector3 Ring(float age)
        {
            // Tighter circles turn faster, within bounds.
            float turn = _phase + age * TurnRate * Mathf.Clamp(3f / _radius, 0.6f, 2f);
            Vector3 on = new Vector3(Mathf.Cos(turn), 0f, Mathf.Sin(turn)) * _radius;
            return Centre() + on;
        }

        private void Update()
        {
            float age = Time.time - _born;
            if (_leaveAt < 0f)
            {
                // Either the thing it was following has gone or it has stayed as
                // long as it was asked to.
                bool followed = _orbits && _around == null;
                // A plain flight with no stay leaves when it lands. Otherwise it circles for the
                // stay and then leaves.
                bool spent = !_orbits && _stay <= 0f ? age >= _fly : age >= _fly + _stay;
                if (followed || spent)
                {
                    Leave();
                }
            }

            Vector3 at;
            if (_leaveAt >= 0f)
            {
                // Measured from the moment of leaving, so Leave can be called at any point.
                float through = (Time.time - _leaveAt) / LeaveFor;
                if (through >= 1f)
                {
                    Destroy(gameObject);
                    return;
                }
                // Goes along where it was already heading and climbs rather than
                // stopping dead in midair.
                at = _leaveFrom + _leaveWay * (through * 12f) + Vector3.up * (through * through * 9f);
            }
            else if (age < _fly)
            {
                float through = age / _fly;
                // A bird that stays or orbits flies to its ring start point at age _fly, so there
                // is no jump at handover.
                Vector3 target = _stay > 0f || _orbits ? Ring(_fly) : _to;
                // Arcs up between start and target, the same shape a thrown object
                // takes.
                float climb = Mathf.Min(3f, Vector3.Distance(_from, target) * 0.25f);
                at = Vector3.Lerp(_from, target, through) + Vector3.up * (Mathf.Sin(through * Mathf.PI) * climb);
            }
            else
            {
                at = Ring(age);
            }

            Vector3 delta = at - _last;
            transform.position = at;
            // Faces where it is going rather than spinning.
            if (delta.sqrMagnitude > 0.000001f)
            {
                // Turns about 10 times per second toward the direction of motion, so the bird's
                // facing eases round.
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(delta.normalized, Vector3.up), Mathf.Clamp01(Time.deltaTime * 10f));
            }
            _last = at;

            Flap(_wings);
        }

        private void OnDestroy()
        {
            // Removed from the list here as well, so Count stays correct without the prune.
            Alive.Remove(this);
        }
    }
}
