using System;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Dresses Bokr at the moment he falls.
    ///
    /// The ragdoll left behind is the berserker's, so Bokr's own model is laid
    /// on it and the berserker's own parts are hidden beneath it. Where his
    /// model cannot borrow the ragdoll's rig, the berserker's parts are still
    /// hidden.
    /// </summary>
    internal sealed class BokrDeath : MonoBehaviour
    {
        /// <summary>
        /// Runs when the ragdoll is created. A failure while dressing is only logged, so the death
        /// itself goes on.
        /// </summary>
        private void Awake()
        {
            Ragdoll ragdoll = GetComponent<Ragdoll>();
            if (ragdoll == null) return;
            try
            {
                Dress(ragdoll);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Bokr's body could not be laid out in death. Nothing else is affected. " + e.Message);
            }
        }

        /// <summary>
        /// Lays Bokr's model on the ragdoll and binds it to the ragdoll's rig. The berserker's
        /// renderers are hidden whether or not the binding works.
        /// </summary>
        private static void Dress(Ragdoll ragdoll)
        {
            // Only once, however long the ragdoll waits on the floor.
            if (ragdoll.transform.Find("BokrBody") != null) return;

            GameObject body = Bokr.Model();
            if (body == null)
            {
                // Even without a model the berserker's skin has to go, or Bokr
                // dies looking like what he replaced.
                int hidden = Cover(ragdoll, null);
                Plugin.Log.LogWarning("Bokr has no model to lay out in death, so his body was hidden instead (" + hidden + " part(s)). A berserker is never left behind.");
                return;
            }

            // The copy is parented to the ragdoll with a zeroed local pose, so it starts exactly
            // on the ragdoll's origin. The name lets the early return above find it again.
            GameObject dressed = UnityEngine.Object.Instantiate(body, ragdoll.transform);
            dressed.name = "BokrBody";
            dressed.transform.localPosition = Vector3.zero;
            dressed.transform.localRotation = Quaternion.identity;
            dressed.transform.localScale = Vector3.one;

            // Where the rig cannot be borrowed either, he still dies at his own
            // size.
            ragdoll.transform.localScale = Vector3.one * Bokr.BodyScale;

            // Retarget fills in the reason. If it throws, the exception's type and message are
            // logged in its place.
            string how = "";
            bool bound = false;
            try
            {
                bound = BokrBind.Retarget(ragdoll.gameObject, dressed, out how);
            }
            catch (Exception e)
            {
                how = e.GetType().Name + " " + e.Message;
            }

            // Cover runs before any Destroy, and it passes the copy, so the copy's own renderers
            // are never counted as the berserker's.
            int own = Cover(ragdoll, dressed.transform);
            if (bound)
            {
                Plugin.Log.LogInfo("Bokr keeps his own body in death: " + how + ", and " + own + " of the berserker's own part(s) were hidden.");
            }
            else
            {
                // Destroy is deferred to the end of the frame. The berserker's renderers stay
                // hidden either way.
                UnityEngine.Object.Destroy(dressed);
                Plugin.Log.LogWarning("Bokr could not wear his own body in death (" + how + "), so the berserker's was hidden instead (" + own + " part(s)). A berserker is never left behind.");
            }
        }

        /// <summary>
        /// Hides every renderer under the ragdoll except particles, renderers already off,
        /// renderers under ours, and MosskinOn_ ones. Returns how many it newly hid. With ours
        /// null, nothing is spared for being under it.
        /// </summary>
        private static int Cover(Ragdoll ragdoll, Transform ours)
        {
            int hidden = 0;
            foreach (Renderer renderer in ragdoll.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null) continue;
                if (renderer.forceRenderingOff) continue;
                // Particle effects keep playing rather than blink out with the
                // rest.
                if (renderer is ParticleSystemRenderer) continue;
                if (ours != null && renderer.transform.IsChildOf(ours)) continue;
                if (renderer.gameObject.name.StartsWith("MosskinOn_", StringComparison.Ordinal)) continue;
                renderer.forceRenderingOff = true;
                hidden++;
            }
            return hidden;
        }
    }
}
