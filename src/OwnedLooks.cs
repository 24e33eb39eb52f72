using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// A private copy of one instance's materials, taken before the shared one is
    /// changed underneath it, so the change rides the instance it belongs to for as
    /// long as that instance exists.
    /// </summary>
    /// <remarks>
    /// Changing a shared material changes every object drawn with it. The copies made
    /// here belong to the instance and are destroyed with it.
    /// </remarks>
    internal sealed class OwnedLooks : MonoBehaviour
    {
        private readonly HashSet<Material> _made = new HashSet<Material>();

        internal static OwnedLooks On(GameObject holder)
        {
            if (holder == null) return null;
            OwnedLooks owner = holder.GetComponent<OwnedLooks>();
            // One component per object, so all copies for it share one list and are destroyed
            // together.
            if (owner == null) owner = holder.AddComponent<OwnedLooks>();
            return owner;
        }

        /// <summary>A material this instance has just made, so it is taken down with it.</summary>
        internal Material Keep(Material made)
        {
            if (made != null) _made.Add(made);
            return made;
        }

        /// <summary>
        /// Puts a private copy in the place of every shared material on the renderer,
        /// so that changing one of its slots changes the instance and no other.
        /// </summary>
        internal Material[] Own(Renderer renderer)
        {
            Material[] materials = renderer.sharedMaterials;
            bool swapped = false;
            for (int i = 0; i < materials.Length; i++)
            {
                // A material already copied for this instance is left in place, so calling Own
                // again makes no second copy.
                if (materials[i] == null || _made.Contains(materials[i])) continue;
                Material copy = new Material(materials[i]);
                // The copy keeps the shared material's name, so code matching by name still finds
                // it.
                copy.name = materials[i].name;
                _made.Add(copy);
                materials[i] = copy;
                swapped = true;
            }
            // Assigned back only when a slot changed.
            if (swapped) renderer.sharedMaterials = materials;
            return materials;
        }

        private void OnDestroy()
        {
            foreach (Material made in _made)
            {
                if (made != null) Object.Destroy(made);
            }
            _made.Clear();
        }
    }
}
