// What Mosskin leaves when he dies: his own body laid on the Troll's ragdoll, with the Troll's parts hidden.
using System;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class MosskinDeath
    {
        private const string BodyName = "MosskinBody";

        internal static bool IsMosskin(Humanoid character)
        {
            return character != null && (character.GetComponent<MosskinLife>() != null
                || Utils.GetPrefabName(character.gameObject) == Mosskin.PrefabName);
        }

        /// <summary>Dresses the corpse with his body, once, at the size he lived at; with no model, the Troll is hidden all the same.</summary>
        internal static void Dress(Humanoid mosskin, Ragdoll ragdoll)
        {
            if (mosskin == null || ragdoll == null || ragdoll.transform.Find(BodyName) != null) return;
            int hidden = Cover(ragdoll);
            ragdoll.transform.localScale = mosskin.transform.localScale;
            GameObject model = Mosskin.Model();
            if (model == null)
            {
                Plugin.Log.LogWarning("Mosskin has no model to lay out in death, so his body was hidden instead (" + hidden + " part(s)). A Troll is never left behind.");
                return;
            }
            GameObject own = UnityEngine.Object.Instantiate(model, ragdoll.transform);
            own.name = BodyName;
            own.transform.localPosition = Vector3.zero;
            own.transform.localRotation = Quaternion.identity;
            own.transform.localScale = Vector3.one;
            // Any animator would stand him up again; the corpse lies as it falls.
            foreach (Animator animator in own.GetComponentsInChildren<Animator>(true)) animator.enabled = false;
            Plugin.Detail("Mosskin's body lies where he fell; " + hidden + " Troll part(s) hidden under it.");
        }

        private static int Cover(Ragdoll ragdoll)
        {
            int count = 0;
            foreach (Renderer renderer in ragdoll.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null || renderer is ParticleSystemRenderer || !renderer.enabled) continue;
                if (renderer.gameObject.name.StartsWith("Mosskin", StringComparison.OrdinalIgnoreCase)) continue;
                renderer.enabled = false;
                count++;
            }
            return count;
        }
    }
}
