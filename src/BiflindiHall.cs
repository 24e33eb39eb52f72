/*
 * Runs a networked dome effect that rises, slowly turns, pulses its glow, rings its rim with
 * embers and then removes itself once its life has run out. Awake gives each hall its own copies
 * of its materials, Update calls Place every frame to set scale, spin, fade and lamp, and only the
 * network owner destroys the object. Live lists the enabled halls, and Holds tests whether a point
 * lies inside one. OnDestroy clears the copies from the base-colour cache in BiflindiLooks before
 * destroying them.
 */
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class BiflindiHall : MonoBehaviour
    {
        private ZNetView _view;
        private float _born;
        private float _burnAt;
        internal float Radius = 6f;
        internal float Life = 8f;
        internal float Cut = 0.55f;
        internal string Raise = "", Burn = "", Fall = "";
        private Transform _dome;
        private Light _lamp;
        private readonly System.Collections.Generic.List<Material> _mats = new System.Collections.Generic.List<Material>(4);
        internal static readonly System.Collections.Generic.List<BiflindiHall> Live = new System.Collections.Generic.List<BiflindiHall>(4);

        internal Vector3 Middle { get { return transform.position; } }
        /// <summary>
        /// True only for the first Life seconds; the object itself stays about 0.6 s longer while
        /// it fades out.
        /// </summary>
        internal bool Standing { get { return _view != null && _view.IsValid() && Time.time < _born + Life; } }

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            _born = Time.time;
            _dome = transform.Find("MP_BiflindiDome");
            _lamp = GetComponentInChildren<Light>(true);
            Renderer[] all = GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < all.Length; i++)
            {
                // The inner loop moves every renderer that shares a material over to the copy at
                // once, so later renderers see the copy and Contains skips them.
                if (all[i] == null || all[i].sharedMaterial == null || _mats.Contains(all[i].sharedMaterial)) continue;
                Material own = new Material(all[i].sharedMaterial);
                _mats.Add(own);
                // Every renderer sharing the source material takes our own, and we
                // fade ours alone. Halls stand beside each other.
                for (int k = 0; k < all.Length; k++)
                    if (all[k] != null && all[k].sharedMaterial == all[i].sharedMaterial) all[k].sharedMaterial = own;
            }
        }

        private void OnEnable() { if (!Live.Contains(this)) Live.Add(this); }
        private void OnDisable() { Live.Remove(this); }

        private void OnDestroy()
        {
            for (int i = 0; i < _mats.Count; i++)
                if (_mats[i] != null)
                {
                    // Dropping the entry first keeps the cache from holding a key for a destroyed
                    // material.
                    BiflindiLooks.Drop(_mats[i]);
                    UnityEngine.Object.Destroy(_mats[i]);
                }
            _mats.Clear();
        }

        private void Start()
        {
            Biflindi.Show(Raise, transform.position + Vector3.up * 0.3f, LegendFx.Big(1f, 1.4f));
            // The first ember ring comes 0.3 s after spawning, then one every 0.55 s.
            _burnAt = Time.time + 0.3f;
            Place(0f);
        }

        private void Update()
        {
            float age = Time.time - _born;
            Place(age);
            if (Time.time >= _burnAt && !string.IsNullOrEmpty(Burn) && age < Life)
            {
                _burnAt = Time.time + 0.55f;
                int embers = LegendFx.Many(3, 5);
                float start = Random.Range(0f, 360f);
                for (int i = 0; i < embers; i++)
                {
                    // Spaces the embers evenly from a random start: with 4 embers and a start of
                    // 10°, they sit at 10, 100, 190 and 280 degrees, each dropped to the ground at
                    // Radius.
                    Vector3 d = Quaternion.Euler(0f, start + 360f * i / embers, 0f) * Vector3.forward;
                    Biflindi.Show(Burn, LegendKit.Ground(transform.position + d * Radius) + Vector3.up * 0.2f, LegendFx.Big(0.7f, 1f));
                }
            }
            // The fade reaches zero at Life + 0.5, so removal at Life + 0.6 comes after the dome
            // is fully gone.
            if (_view != null && _view.IsValid() && _view.IsOwner() && age > Life + 0.6f && ZNetScene.instance != null)
            {
                Biflindi.Show(Fall, transform.position + Vector3.up * 0.4f, LegendFx.Big(0.9f, 1.2f));
                ZNetScene.instance.Destroy(gameObject);
            }
        }

        private void Place(float age)
        {
            // rise reaches 1 at 0.45 s and eased bends it to slow down near the end: at 0.225 s
            // rise is 0.5 and eased is 0.75. fade stays at 1 up to Life and falls to 0 over the
            // next half second, so with Life 8, age 8.25 gives 0.5.
            float rise = Mathf.Clamp01(age / 0.45f);
            float eased = 1f - (1f - rise) * (1f - rise);
            float fade = Mathf.Clamp01((Life + 0.5f - age) / 0.5f);
            if (_dome != null)
            {
                _dome.localScale = new Vector3(1f, Mathf.Lerp(0.05f, 1f, eased), 1f);
                _dome.localRotation = Quaternion.Euler(0f, age * 6f, 0f);
            }
            float pulse = 0.85f + 0.15f * Mathf.Sin(age * 3.2f);
            for (int i = 0; i < _mats.Count; i++) BiflindiLooks.Fade(_mats[i], fade * pulse);
            if (_lamp != null) _lamp.intensity = 2.4f * fade * pulse * eased;
        }

        internal bool Holds(Vector3 at, float pad)
        {
            Vector3 d = at - transform.position;
            float y = d.y;
            d.y = 0f;
            // A cylinder test: from 2 below the centre to Radius + 1 above it, and within Radius +
            // pad across.
            return y > -2f && y < Radius + 1f && d.sqrMagnitude <= (Radius + pad) * (Radius + pad);
        }
    }
}
