using UnityEngine;

namespace CysaRa.Content {

    /// <summary>
    /// A second light carried with the ring. It takes the worn ring's colour while
    /// the ring is awake and the unwoken tint otherwise, and repaints only when
    /// that state changes.
    /// </summary>
    internal sealed class LanternHipLight : MonoBehaviour {
        private Light _light;
        private Player _player;
        /// <summary>
        /// Starts at a value no state can take, so the first Paint always writes the colour.
        /// </summary>
        private int _state = int.MinValue;

        private void Start() {
            _light = GetComponent<Light>();
            _player = GetComponentInParent<Player>();
            if (_light == null) { enabled = false; return; }
            // A ragdoll of the wearer carries a clone of this whole prefab; it has
            // no player of its own, so the light is removed there.
            if (_player == null) {
                if (GetComponentInParent<Ragdoll>() != null) Object.Destroy(gameObject);
                else enabled = false;
                return;
            }
            Paint();
        }

        private void LateUpdate() {
            if (_player == null) { enabled = false; return; }
            Paint();
        }

        private void Paint() {
            // With the ring switched off the state is forced to zero, the unwoken tint.
            int now = LanternRing.On ? LanternPowers.StateOf(_player) : 0;
            if (now == _state) return;
            _state = now;
            // The low bit of the state marks an awake ring; only then is the colour taken from the
            // state.
            Color c = (now & 1) != 0
                ? LanternLooks.Warm(LanternRing.Tone(LanternPowers.ColourOfState(now)))
                : LanternRing.Unwoken;
            // The tint's alpha is ignored; the light is always written fully opaque.
            c.a = 1f;
            _light.color = c;
        }
    }
}
