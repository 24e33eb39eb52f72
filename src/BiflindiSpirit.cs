using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// Turns on one axis in its own space.
    internal sealed class BiflindiSpin : MonoBehaviour
    {
        internal Vector3 Axis = Vector3.up;
        /// Degrees a second.
        internal float Speed = 540f;

        private void Update()
        {
            // Rotates in local space, so a tilted parent tilts the spin axis with it.
            transform.Rotate(Axis, Speed * Time.deltaTime, Space.Self);
        }
    }

    /// One painted ward standing in the world: it shows its plant, burns along its front, and
    /// closes itself when its time is up.
    internal sealed class BiflindiWard : MonoBehaviour
    {
        /// Every ward standing, whoever owns it.
        internal static readonly List<BiflindiWard> Live = new List<BiflindiWard>(4);

        internal float Life = 14f;
        internal float Width = 4f;
        internal float Reach = 2.6f;
        internal string Plant = "";
        internal string Sound = "";
        internal string Burn = "";
        internal string Pull = "";

        private ZNetView _view;
        private float _born;
        private float _burnAt;
        private bool _closing;

        internal bool Mine
        {
            get { return _view != null && _view.IsValid() && _view.IsOwner(); }
        }
        internal float Left
        {
            // Seconds of life left; goes negative once the time is up.
            get { return _born + Life - Time.time; }
        }

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            _born = Time.time;
        }
        private void OnEnable()
        {
            if (!Live.Contains(this)) { Live.Add(this); }
        }
        private void OnDisable() { Live.Remove(this); }

        private void Start()
        {
            Vector3 at = transform.position;
            Biflindi.Show(Plant, at + transform.forward * 0.4f, LegendFx.Big(0.8f, 1.1f));
            Biflindi.Show(Sound, at, 1f);
            // First burn waits 0.4 s after planting, so it follows the plant effect.
            _burnAt = Time.time + 0.4f;
        }

        private void Update()
        {
            if (_view == null || !_view.IsValid()) { return; }
            if (Time.time >= _burnAt && !string.IsNullOrEmpty(Burn))
            {
                // Burns repeat every 0.75 s, at three points across the front: left, middle and
                // right at 70% of half the width.
                _burnAt = Time.time + 0.75f;
                float width = Width * 0.5f;
                // Burn distance ahead is half the reach, never more than 1.2; reach 2.6 gives 1.2.
                Vector3 forward = transform.forward * Mathf.Min(1.2f, Reach * 0.5f);
                for (int i = -1; i <= 1; i++)
                {
                    Vector3 at = LegendKit.Ground(transform.position + transform.right * (width * 0.7f * i) + forward);
                    Biflindi.Show(Burn, at + Vector3.up * 0.15f, LegendFx.Big(0.6f, 0.9f));
                }
            }
            // Only the owner closes it, once its time and two more seconds are up.
            if (!_closing && Mine && Time.time > _born + Life + 2f) { Close(); }
        }

        /// Closes once, showing the pull and destroying it when owned.
        internal void Close()
        {
            // Closes only once; a ward with no valid view shows nothing and is never destroyed.
            if (_closing || _view == null || !_view.IsValid()) { return; }
            _closing = true;
            Biflindi.Show(Pull, transform.position + Vector3.up * 0.4f, 1f);
            // Only the owner destroys it over the network; other clients just show the pull.
            if (_view.IsOwner() && ZNetScene.instance != null) { ZNetScene.instance.Destroy(gameObject); }
        }
    }
}
