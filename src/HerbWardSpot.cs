/*
 * Gives a fireplace a heat area of its own while the herb ward applies to it. Each instance adds
 * itself to HerbWard.All on Awake and removes itself on destroy. Every two seconds it rereads the
 * fire state and the synced kind, then creates or destroys one child heat trigger to match.
 */
using CysaRa;
using UnityEngine;

namespace CysaRa.Content
{
    // Attached to a fireplace: while the ward is on, the fire burns and its synced kind is 1,
    // it gives off a heat area around it.
    internal sealed class HerbWardSpot : MonoBehaviour
    {
        /// <summary>
        /// Stays -1 until the first check, and whenever the spot has no valid view or fireplace;
        /// otherwise it holds the ZDO value, with a missing key read as 0.
        /// </summary>
        internal int Kind = -1;
        internal Fireplace Fire;
        internal ZNetView View;
        // Updated every two seconds together with the kind.
        internal bool Burning;
        private GameObject _heat;
        /// <summary>
        /// Starts at 0, so the first Update runs its check at once.
        /// </summary>
        private float _next;

        private void Awake()
        {
            Fire = GetComponent<Fireplace>();
            View = GetComponent<ZNetView>();
            HerbWard.All.Add(this);
        }

        private void OnDestroy()
        {
            HerbWard.All.Remove(this);
            if (_heat != null)
            {
                Destroy(_heat);
            }
        }

        private void Update()
        {
            if (Time.time < _next)
            {
                return;
            }
            _next = Time.time + 2f;
            bool spot = View != null && View.IsValid() && Fire != null;
            Burning = spot && HerbWard.On && Fire.IsBurning();
            Kind = spot ? View.GetZDO().GetInt(HerbWard.KindHash, 0) : -1;
            bool want = Burning && Kind == 1;
            if (want && _heat == null)
            {
                _heat = new GameObject("MP_HerbWardHeat");
                // Built inactive and switched on only at the end. The EffectArea then wakes after
                // its trigger collider, layer and Heat type are all set.
                _heat.SetActive(false);
                _heat.transform.SetParent(transform, false);
                _heat.layer = LayerMask.NameToLayer("character_trigger");
                SphereCollider col = _heat.AddComponent<SphereCollider>();
                col.radius = 10f;
                col.isTrigger = true;
                _heat.AddComponent<EffectArea>().m_type = EffectArea.Type.Heat;
                _heat.SetActive(true);
            }
            else if (!want && _heat != null)
            {
                Destroy(_heat);
                _heat = null;
            }
        }
    }
}
