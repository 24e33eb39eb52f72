using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// One of the hoard's guards. The two fish are copies of the game's own leech and serpent
    /// with different stats, and this keeps them at a sensible depth and near their post.
    ///
    /// One rule, applied every couple of seconds.
    /// </summary>
    internal sealed class UnderwaterGuardian : MonoBehaviour
    {
        /// <summary>
        /// Each guardian adds itself while enabled; Summon counts this list to see whether a spawn
        /// happened.
        /// </summary>
        internal static readonly List<UnderwaterGuardian> Live = new List<UnderwaterGuardian>();

        private const float Every = 2f;

        private ZNetView _view;
        private Character _body;

        /// <summary>Metres of water above it, and metres above the floor, as of the last check.</summary>
        internal float Depth { get; private set; }
        internal float AboveFloor { get; private set; }

        private Vector3 _home;
        private bool _homed;
        private float _next;

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            _body = GetComponent<Character>();
        }

        private void OnEnable() { Live.Add(this); }
        private void OnDisable() { Live.Remove(this); }

        /// <summary>
        /// How deep these two swim: the water column less 1.6 m, kept between 1.5 and 60 m.
        /// </summary>
        internal static float SwimDepth(float water, float floor)
        {
            // The depth is the water level less the floor height less 1.6 m, clamped to 1.5 and 60
            // m. Water at 30 and floor at 10 gives 18.4 m.
            return Mathf.Clamp(water - floor - 1.6f, 1.5f, 60f);
        }

        /// <summary>
        /// Living guardians in a radius. Scans only the pool, which is already bounded by a count.
        /// </summary>
        internal static int Within(Vector3 at, float reach)
        {
            int found = 0;
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                UnderwaterGuardian g = Live[i];
                if (g == null) { Live.RemoveAt(i); continue; }
                if (g._body == null || g._body.IsDead()) { continue; }
                if (Vector3.Distance(g.transform.position, at) <= reach) { found++; }
            }
            return found;
        }

        private void Update()
        {
            // The check runs at most every two seconds of game time, not every frame.
            if (Time.time < _next || _body == null || ZoneSystem.instance == null) { return; }
            _next = Time.time + Every;

            Vector3 at = transform.position;
            float water = ZoneSystem.instance.m_waterLevel;
            float ground = ZoneSystem.instance.GetGroundHeight(at);
            Depth = water - at.y;
            AboveFloor = at.y - ground;
            // Every client updates the swim depth, not only the owner, so movement matches
            // wherever it is simulated.
            _body.m_swimDepth = SwimDepth(water, ground);

            // Correction belongs to the owner.
            if (_view == null || !_view.IsValid() || !_view.IsOwner() || _body.IsDead()) { return; }

            if (!_homed)
            {
                _homed = true;
                // A zero vector is taken as no home stored; the first owner records where the
                // guard first stood.
                _home = _view.GetZDO().GetVec3(UnderwaterGuardians.HomeKey, Vector3.zero);
                if (_home == Vector3.zero) { _home = at; _view.GetZDO().Set(UnderwaterGuardians.HomeKey, at); }
            }

            // Gone when the feature is off, or when off the leash or over shallow water with
            // no player near.
            bool strayed = Vector3.Distance(at, _home) > UnderwaterGuardians.Leash || water - ground < UnderwaterGuardians.TooShallow;
            // A guard off the leash or in water under 4 m is removed only when no player is within
            // 25 m. With the feature off it is removed at once, even with players near.
            if (!UnderwaterGuardians.On || (strayed && !Player.IsPlayerInRange(at, 25f)))
            {
                _view.Destroy();
            }
        }
    }
}
