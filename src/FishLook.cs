// The plug-in's own FishLook, written from its users: how a caught kind's fish looked before it was dressed.
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Kept on a fish in the water by FishingItems.Dress before it paints and scales the fish as its
    /// kind, so Undress can give the fish back its own look: its scale and the colour of each of its
    /// renderers' own materials. Keeping twice keeps the first look.
    /// </summary>
    public sealed class FishLook : MonoBehaviour
    {
        private Vector3 _scale;
        private readonly List<KeyValuePair<Renderer, Color[]>> _colours = new List<KeyValuePair<Renderer, Color[]>>();

        internal static void Keep(GameObject fish)
        {
            if (fish == null || fish.GetComponent<FishLook>() != null) return;
            FishLook look = fish.AddComponent<FishLook>();
            look._scale = fish.transform.localScale;
            foreach (Renderer renderer in fish.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer is ParticleSystemRenderer) continue;
                Material[] materials = renderer.sharedMaterials;
                var colours = new Color[materials.Length];
                for (int i = 0; i < materials.Length; i++)
                {
                    colours[i] = materials[i] != null && materials[i].HasProperty("_Color") ? materials[i].color : Color.white;
                }
                look._colours.Add(new KeyValuePair<Renderer, Color[]>(renderer, colours));
            }
        }

        /// <summary>Give the fish back the look it had when it was kept, and forget it.</summary>
        internal void Restore()
        {
            transform.localScale = _scale;
            foreach (KeyValuePair<Renderer, Color[]> kept in _colours)
            {
                if (kept.Key == null) continue;
                Material[] materials = kept.Key.materials;
                for (int i = 0; i < materials.Length && i < kept.Value.Length; i++)
                {
                    if (materials[i] != null && materials[i].HasProperty("_Color")) materials[i].color = kept.Value[i];
                }
                kept.Key.materials = materials;
            }
            Destroy(this);
        }
    }
}
