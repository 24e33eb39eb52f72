using System;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Lays Bokr out properly when he dies: his own clothes and his own tartan on the ragdoll.
    ///
    /// Best effort and nothing else. If anything here fails the berserker underneath is hidden
    /// instead, so a slain Lawkeeper never lies on the ground in somebody else's clothes.
    /// </summary>
    internal sealed class BokrDeath : MonoBehaviour
    {
        /// <summary>
        /// Runs on the ragdoll the game spawns at death; a failure is only logged, so the death
        /// itself always goes on.
        /// </summary>
        private void Awake()
        {
            var ragdoll = GetComponent<Ragdoll>();
            if (ragdoll == null) return;

            try { Dress(ragdoll); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Bokr's body could not be laid out in death. Nothing else is affected. " + e.Message);
            }
        }

        /// <summary>
        /// Order matters: the clone is attached and retargeted before Cover runs, so Cover can tell
        /// his parts from the berserker's by the clone's transform.
        /// </summary>
        private static void Dress(Ragdoll ragdoll)
        {
            // Two bodies on one ragdoll is worse than the berserker they were meant to replace.
            if (ragdoll.transform.Find("BokrBody") != null) return;

            // With no model, every berserker part is hidden and nothing is cloned, so the ragdoll
            // shows only what Cover leaves on.
            GameObject model = Bokr.Model();
            if (model == null)
            {
                int hidden = Cover(ragdoll, null);
                Plugin.Log.LogWarning("Bokr has no model to lay out in death, so his body was hidden instead (" + hidden + " part(s)). A berserker is never left behind.");
                return;
            }

            GameObject body = UnityEngine.Object.Instantiate(model, ragdoll.transform);
            body.name = "BokrBody";

            // The clone sits on the ragdoll's root unmoved and unscaled.
            body.transform.localPosition = Vector3.zero;
            body.transform.localRotation = Quaternion.identity;
            body.transform.localScale = Vector3.one;

            // The ragdoll's own root carries his scale.
            ragdoll.transform.localScale = Vector3.one * Bokr.BodyScale;

            // Set before the call so the log line has a value even when Retarget throws before
            // writing the out parameter.
            string verdict = "";
            bool taken;
            try { taken = BokrBind.Retarget(ragdoll.gameObject, body, out verdict); }
            catch (Exception e) { taken = false; verdict = e.GetType().Name + " " + e.Message; }

            // Runs whether or not the retarget took, so the berserker's parts are hidden on both
            // paths.
            int hiddenParts = Cover(ragdoll, body.transform);

            if (taken)
            {
                Plugin.Log.LogInfo("Bokr keeps his own body in death: " + verdict + ", and " + hiddenParts + " of the berserker's own part(s) were hidden.");
            }
            else
            {
                // Destroy takes effect at the end of the frame; the berserker's parts are already
                // hidden, so the failed body goes and nothing is left showing in its place.
                UnityEngine.Object.Destroy(body);
                Plugin.Log.LogWarning("Bokr could not wear his own body in death (" + verdict + "), so the berserker's was hidden instead (" + hiddenParts + " part(s)). A berserker is never left behind.");
            }
        }

        /// <summary>
        /// Switch the berserker's own parts off. They sit exactly where his used to and would
        /// fall as an identical copy otherwise.
        /// </summary>
        private static int Cover(Ragdoll ragdoll, Transform ours)
        {
            int hidden = 0;
            Renderer[] all = ragdoll.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < all.Length; i++)
            {
                Renderer r = all[i];
                // Renderers already off are not counted, so the returned number is only those
                // switched off here; particle renderers are left to play.
                if (r == null || r.forceRenderingOff || r is ParticleSystemRenderer) continue;
                if (ours != null && r.transform.IsChildOf(ours)) continue;
                // Mosskin's own looks on him stay shown.
                if (r.gameObject.name.StartsWith("MosskinOn_", StringComparison.Ordinal)) continue;
                r.forceRenderingOff = true;
                hidden++;
            }
            return hidden;
        }
    }
}
