using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    // A trough registers where it stands and forgets it again when it goes.
    // OnEnable/OnDisable run on start and destroy alike.
    internal sealed class PenMarker : MonoBehaviour
    {
        internal const int Water = 1;
        internal const int Hay = 2;

        public int Kind;

        /// <summary>
        /// The Contains check stops a re-enabled marker from being listed twice.
        /// </summary>
        private void OnEnable()
        {
            List<Transform> list = Kind == Water ? TamePens.Waters : TamePens.Hays;
            if (!list.Contains(transform))
            {
                list.Add(transform);
            }
        }

        private void OnDisable()
        {
            // Removed from both lists, so Kind needs no check here.
            TamePens.Waters.Remove(transform);
            TamePens.Hays.Remove(transform);
        }
    }

    // Shows a feeder either as the chest it was cloned from or as a trough,
    // as the synced setting says.
    internal sealed class TroughLook : MonoBehaviour
    {
        /// <summary>
        /// Shared by all feeders so a config change can restyle every one at once.
        /// </summary>
        private static readonly List<TroughLook> Live = new List<TroughLook>();
        private readonly List<Renderer> _chest = new List<Renderer>();
        private GameObject _trough;
        private bool _known;
        private bool _shown;

        private void Awake()
        {
            Live.Add(this);
            // Every renderer outside the trough belongs to the chest's own look.
            Transform under = transform.Find("MP_Trough");
            _trough = under != null ? under.gameObject : null;
            foreach (Renderer shown in GetComponentsInChildren<Renderer>(true))
            {
                // Renderers under the trough are left out, so hiding the chest never hides the
                // trough.
                if (shown != null && (_trough == null || !shown.transform.IsChildOf(_trough.transform)))
                {
                    _chest.Add(shown);
                }
            }
            // Runs once at start so a new feeder shows the current choice without waiting for a
            // change.
            Apply();
        }

        private void OnDestroy()
        {
            Live.Remove(this);
        }

        internal static void RefreshAll()
        {
            // Walks backwards so destroyed feeders can be removed while iterating.
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                if (Live[i] == null)
                {
                    Live.RemoveAt(i);
                }
                else
                {
                    Live[i].Apply();
                }
            }
        }

        private void Apply()
        {
            // Without a trough model the feeder always stays a chest, whatever the setting.
            bool trough = TamePens.WantsTrough && _trough != null;
            // Skips work when the look has not changed; _known forces the first call through.
            if (_known && _shown == trough)
            {
                return;
            }
            if (_trough != null)
            {
                _trough.SetActive(trough);
            }
            foreach (Renderer chest in _chest)
            {
                if (chest != null)
                {
                    chest.enabled = !trough;
                }
            }
            _known = true;
            _shown = trough;
        }
    }
}
