/*
 * Once per second, checks whether the local player is within 4 units of the object. If this
 * object's own 20 to 35 second cooldown has passed and the shared whisper slot is free, it plays
 * the first available whisper effect one unit above the object.
 */
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class VetrWhisper : MonoBehaviour
    {
        private float _next;

        private void Start()
        {
            if (VetrLooks.Headless())
            {
                base.enabled = false;
                return;
            }
            InvokeRepeating("Listen", Random.Range(0.5f, 2f), 1f);
        }

        private void Listen()
        {
            // WhisperFree claims the shared six-second slot whenever it returns true, so it is
            // tested last, only after the local checks pass.
            if (Time.time < _next || !VetrLooks.Near(base.transform.position, 4f) || !VetrLooks.WhisperFree())
            {
                return;
            }
            _next = Time.time + Random.Range(20f, 35f);
            GameObject gameObject = VetrLooks.FirstFx(VetrLooks.Whispers);
            if (gameObject != null)
            {
                BossFx.Local(gameObject, base.transform.position + Vector3.up, Quaternion.identity, 8f, 1f);
            }
        }
    }
}
