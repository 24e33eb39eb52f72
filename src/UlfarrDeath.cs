using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CysaRa.Content
{
    // What Ulfarr leaves in the world when he dies: his own body laid out on the
    // Fenring's ragdoll, with the Fenring's own parts hidden.
    internal static class UlfarrDeath
    {
        private static Dictionary<string, Quaternion> _rest;
        private static HashSet<string> _joints;
        private static float _living;
        private const string Frame = "Armature";
        /// <summary>
        /// Runs once. _rest is created before the prefab is looked up, so if MP_Ulfarr is missing,
        /// _rest stays empty and no joint of any later corpse is stood up.
        /// </summary>
        private static void Learn()
        {
            if (_rest != null) return;
            _rest = new Dictionary<string, Quaternion>(StringComparer.Ordinal);
            _joints = new HashSet<string>(StringComparer.Ordinal) { "Root" };
            for (int i = 0; i < UlfarrBind.Joints.GetLength(0); i++) _joints.Add(UlfarrBind.Joints[i, 1]);
            var body = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("MP_Ulfarr") : null;
            if (body == null) return;
            // Everything under UlfarrBody is cosmetic. The skeleton lives on the root, so
            // skipping the subtree costs nothing.
            var ours = body.transform.Find("UlfarrBody");
            foreach (var t in body.GetComponentsInChildren<Transform>(true))
            {
                if (t == null || ours != null && t.IsChildOf(ours)) continue;
                // Only the first Armature's x scale is taken as his living size.
                if (t.name == Frame && _living <= 0f) _living = t.localScale.x;
                // The first joint of each name wins.
                if (_joints.Contains(t.name) && !_rest.ContainsKey(t.name)) _rest[t.name] = t.localRotation;
            }
        }

        // Dress the corpse with Ulfarr himself, and keep all the rest of the Ragdoll setup.
        internal static void Dress(Character ulfarr, Ragdoll ragdoll)
        {
            if (ulfarr == null || ragdoll == null) return;
            // Already dressed. A second body would double him.
            if (ragdoll.transform.Find("UlfarrBody") != null) return;
            var model = Ulfarr.Model();
            if (model == null)
            {
                int hidden = Cover(ragdoll, null);
                Plugin.Log.LogWarning("Ulfarr has no model to lay out in death, so his body was hidden instead (" +
                    hidden + " part(s)). A Fenring is never left behind.");
                return;
            }
            Learn();

            // Stand the corpse up the way he stands alive while his body is fitted, then let it fall.
            var moved = new List<Transform>();
            var back = new List<Quaternion>();
            float living = 0f;
            // Each matched joint's current rotation is saved and swapped for his living rest pose,
            // so the fit sees him standing.
            foreach (var t in ragdoll.GetComponentsInChildren<Transform>(true))
            {
                if (t == null) continue;
                if (t.name == Frame && living <= 0f) living = t.localScale.x;
                Quaternion rest;
                if (!_rest.TryGetValue(t.name, out rest)) continue;
                moved.Add(t);
                back.Add(t.localRotation);
                t.localRotation = rest;
            }
            // His body should lie the size he lived at.
            float scale = _living > 0f && living > 0f ? _living / living : 1f;
            ragdoll.transform.localScale = Vector3.one * Ulfarr.BodyScale * scale;

            var own = UnityEngine.Object.Instantiate(model, ragdoll.transform);
            own.name = "UlfarrBody";
            own.transform.localPosition = Vector3.zero;
            own.transform.localRotation = Quaternion.identity;
            own.transform.localScale = Vector3.one;
            string note = "";
            bool bound = false;
            try { bound = UlfarrBind.Retarget(ragdoll.gameObject, own, out note); }
            catch (Exception e) { note = e.GetType().Name + " " + e.Message; }

            // The saved rotations are put back after the fit, so the ragdoll falls from where it
            // was.
            for (int i = 0; i < moved.Count; i++)
                if (moved[i] != null) moved[i].localRotation = back[i];

            // The Fenring's parts are hidden in both outcomes. On failure the copy is destroyed
            // below, so nothing of either body shows.
            int hid = Cover(ragdoll, own.transform);
            if (bound)
            {
                Plugin.Log.LogInfo("Ulfarr keeps his own body in death: " + note + ", fitted on " + moved.Count +
                    " joint(s) stood up the way he stands alive and then let fall, at " + scale.ToString("0.00") +
                    " of the Fenring's own corpse, and " + hid + " of the Fenring's own part(s) were hidden.");
            }
            else
            {
                UnityEngine.Object.Destroy(own);
                Plugin.Log.LogWarning("Ulfarr could not wear his own body in death (" + note +
                    "), so the Fenring's was hidden instead (" + hid + " part(s)). A Fenring is never left behind.");
            }
        }

        /// <summary>
        /// Counts only the parts it newly hides. It leaves alone anything already hidden, anything
        /// that is not a mesh, his own body and Tag-prefixed parts.
        /// </summary>
        private static int Cover(Ragdoll ragdoll, Transform ours)
        {
            int gone = 0;
            // One sweep at the death hides the corpse's own parts, both mesh types.
            foreach (var r in ragdoll.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r.forceRenderingOff) continue;
                if (!(r is MeshRenderer || r is SkinnedMeshRenderer)) continue;
                if (ours != null && r.transform.IsChildOf(ours)) continue;
                if (r.gameObject.name.StartsWith(UlfarrBind.Tag, StringComparison.Ordinal)) continue;
                r.forceRenderingOff = true;
                gone++;
            }
            return gone;
        }
    }
}
