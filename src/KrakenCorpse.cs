using System.Collections;
using UnityEngine;

namespace CysaRa.Content {

    /// <summary>
    /// What is left of a serpent once the light goes out of him. He sinks, the sea calms,
    /// and after a little while the object is taken off the server, which is what keeps the
    /// screen free of anything that is no longer doing anything.
    /// </summary>
    internal sealed class KrakenCorpse : MonoBehaviour {

        /// <summary>
        /// After SinkTime seconds Rise reaches 0.
        /// </summary>
        internal const float SinkTime = 6f;

        private SeaRig _rig;
        private float _born;

        private void Awake() {
            _rig = GetComponentInChildren<SeaRig>();
            _born = Time.time;
            if (_rig != null) {
                // Set once; the corpse never raises Calm again.
                _rig.Calm = 0.4f;
            }

            Vector3 at = transform.position;
            SeaFx.Bulge(at, 28f, 6f);
            SeaFx.Ring(at, 34f, 6f);
            LivingWater.Sound("sfx_trollfire_roar", at, 1f);
            LivingWater.Sound("sfx_dragon_scream", at, 0.6f);
            if (GameCamera.instance != null) {
                GameCamera.instance.AddShake(at, 120f, 0.5f, false);
            }

            Player player = Player.m_localPlayer;
            if (player != null && MessageHud.instance != null && Vector3.Distance(player.transform.position, at) < 220f) {
                MessageHud.instance.ShowBiomeFoundMsg(Loc.T("lw_kraken_banner_dead"), true);
            }

            // Whoever owns the object takes it away, so it happens once and not once per
            // client that was watching.
            ZNetView view = GetComponent<ZNetView>();
            if (view != null && view.IsValid() && view.IsOwner()) {
                StartCoroutine(Gone(view));
            }
        }

        private void Update() {
            if (_rig != null) {
                // Rise runs from 1 at death down to 0 after 6 s, then stays clamped at 0.
                _rig.Rise = Mathf.Clamp01(1f - (Time.time - _born) / SinkTime);
            }
        }

        /// <summary>
        /// Takes him off the server once he has had time to sink.
        /// </summary>
        private IEnumerator Gone(ZNetView view) {
            // The 7.5 s wait leaves 1.5 s after the 6 s sink before removal.
            yield return new WaitForSeconds(7.5f);
            // Ownership is checked again because it may have moved during the wait. Only the
            // current owner removes the object.
            if (view != null && view.IsValid() && view.IsOwner() && ZNetScene.instance != null) {
                ZNetScene.instance.Destroy(gameObject);
            }
        }
    }
}
