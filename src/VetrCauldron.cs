/*
 * Every 2.5 seconds, after a random start of 1 to 3 seconds, has a 60 percent chance to spawn a
 * green-tinted bubble effect above the object while the local player is within 25 units. A quarter
 * of those ticks also spawn a gurgle effect at the same spot, even if no bubble effect was found.
 * It disables itself on headless or dedicated-server processes.
 */
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class VetrCauldron : MonoBehaviour
    {
        private void Start()
        {
            if (VetrLooks.Headless())
            {
                base.enabled = false;
                return;
            }
            InvokeRepeating("Bubble", Random.Range(1f, 3f), 2.5f);
        }

        private void Bubble()
        {
            if (!VetrLooks.Near(base.transform.position, 25f) || Random.value > 0.6f)
            {
                return;
            }
            // The spawn point is 0.7475 above the pivot and jittered by up to 0.3 on X and Z, so
            // bubbles do not stack in one place.
            Vector3 vector = base.transform.position + Vector3.up * 0.7475f + new Vector3(Random.Range(-0.3f, 0.3f), 0f, Random.Range(-0.3f, 0.3f));
            GameObject gameObject = VetrLooks.FirstFx(VetrLooks.Bubbles);
            if (gameObject != null)
            {
                VetrLooks.Tint(BossFx.Local(gameObject, vector, Quaternion.identity, 3f, 0.5f), VetrLooks.Green);
            }
            if (Random.value < 0.25f)
            {
                GameObject gameObject2 = VetrLooks.FirstFx(VetrLooks.Gurgles);
                if (gameObject2 != null)
                {
                    BossFx.Local(gameObject2, vector, Quaternion.identity, 5f, 1f);
                }
            }
        }
    }
}
