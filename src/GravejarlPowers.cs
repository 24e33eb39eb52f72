// The Gravejarl's stages: as his health falls past the second and third phase shares he turns, the owner stores the phase on his ZDO (it never goes back), and every copy draws his rage for it.
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class GravejarlPowers : MonoBehaviour
    {
        internal const string PhaseKey = "MP_GravejarlPhase";

        /// <summary>The share of his health, in percent, below which the second phase begins (60 unset).</summary>
        internal static Synced<int> SecondPhase;
        /// <summary>The same for the third (25 unset); never above the second.</summary>
        internal static Synced<int> ThirdPhase;

        internal static int SecondAt => SecondPhase != null ? Mathf.Clamp(SecondPhase.Value, 5, 95) : 60;

        internal static int ThirdAt => Mathf.Min(SecondAt, ThirdPhase != null ? Mathf.Clamp(ThirdPhase.Value, 5, 95) : 25);

        private const float LookEvery = 0.5f;

        private Character _character;
        private ZNetView _view;
        private float _next;
        private int _shown;

        /// <summary>The phase he is in, 1 to 3.</summary>
        internal int Phase { get; private set; } = 1;

        private void Awake()
        {
            _character = GetComponent<Character>();
            _view = GetComponent<ZNetView>();
        }

        private void Update()
        {
            if (Time.time < _next) return;
            _next = Time.time + LookEvery;
            if (_character == null || _view == null || !_view.IsValid() || _character.IsDead()) return;
            ZDO zdo = _view.GetZDO();
            if (zdo == null) return;
            int found = zdo.GetInt(PhaseKey, 0);
            int phase = found < 1 ? 1 : found;
            if (_view.IsOwner())
            {
                int wanted = Wanted();
                // Healing never lowers it.
                if (wanted > phase)
                {
                    phase = wanted;
                    zdo.Set(PhaseKey, phase);
                }
            }
            if (phase != _shown)
            {
                _shown = phase;
                GravejarlRage.Show(gameObject, phase);
            }
            Phase = phase;
        }

        private int Wanted()
        {
            float max = _character.GetMaxHealth();
            if (max <= 0f) return 1;
            float percent = _character.GetHealth() / max * 100f;
            if (percent <= ThirdAt) return 3;
            if (percent <= SecondAt) return 2;
            return 1;
        }
    }
}
