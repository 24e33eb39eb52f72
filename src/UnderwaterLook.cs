using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    // The underwater pieces keep their own textures and wear the game's own stone shader, and the merchant the game's
    // own creature shader. Both are borrowed from prefabs the game ships, found by shader name. If either cannot be
    // found or borrowed, the pieces keep their own materials.
    internal static class UnderwaterLook
    {
        /// <summary>
        /// Prefab searched for a material whose shader is Custom/StaticRock.
        /// </summary>
        internal const string RockTemplate = "Rock_3";

        internal const string SkinTemplate = "Haldor";

        /// <summary>
        /// One made material per slot name, shared by every piece that uses that slot. It is built
        /// once, so later tint changes only reach slots not yet made.
        /// </summary>
        private static readonly Dictionary<string, Material> Made = new Dictionary<string, Material>(StringComparer.Ordinal);

        private static Material _rock;

        private static Material _skin;

        private static bool _looked;

        private static bool _told;

        // The tint the borrowed stone gives a slot's own texture; any other slot gets a light grey-green.
        internal static Color TintFor(string slot)
        {
            switch (slot)
            {
                case "VH_woodwall": return new Color(0.72f, 0.72f, 0.66f, 1f);
                case "VH_Rocks_3_roughness": return new Color(0.8f, 0.8f, 0.75f, 1f);
                default: return new Color(0.86f, 0.88f, 0.85f, 1f);
            }
        }

        // Whether a slot wears the game's own stone.
        internal static bool IsGameStone(string slot)
        {
            // Ordinal and case-sensitive, so only slot names that begin exactly with "VH_" wear
            // the stone.
            return slot.StartsWith("VH_", StringComparison.Ordinal);
        }

        // The slot within an instanced material, the name Unity gives to a renderer's own copy of a borrowed one.
        private static string SlotOf(Material mat)
        {
            if (mat == null)
            {
                return "";
            }
            string name = mat.name;
            // "VH_woodwall (Instance)" gives "VH_woodwall". A name that starts with " (" has cut 0
            // and is kept whole.
            int cut = name.IndexOf(" (", StringComparison.Ordinal);
            return cut > 0 ? name.Substring(0, cut) : name;
        }

        private static void Look()
        {
            if (_looked)
            {
                return;
            }
            // Set before the search, so a search that throws or finds nothing is never tried
            // again. Pieces then keep their own materials for the rest of the session.
            _looked = true;
            _rock = Find(RockTemplate, "Custom/StaticRock");
            _skin = Find(SkinTemplate, "Custom/Creature");
            Plugin.Detail("Underwater pieces wear the game's own stone shader: " + (_rock != null) + ", the merchant wears the game's own creature shader: " + (_skin != null) + ".");
        }

        private static Material Find(string prefab, string shader)
        {
            GameObject prefab_ = Jotunn.Managers.PrefabManager.Instance.GetPrefab(prefab);
            if (prefab_ == null)
            {
                return null;
            }
            Renderer[] all = prefab_.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < all.Length; i++)
            {
                Material[] mats = all[i].sharedMaterials;
                for (int j = 0; j < mats.Length; j++)
                {
                    // The first match wins, in renderer order and then slot order.
                    if (mats[j] != null && mats[j].shader != null && mats[j].shader.name == shader)
                    {
                        return mats[j];
                    }
                }
            }
            return null;
        }

        // Wears the game's own materials on whatever of ours is showing. Safe to call more than once; a made material
        // is kept per slot.
        internal static void Apply(GameObject shown)
        {
            if (shown == null)
            {
                return;
            }
            try
            {
                Look();
                Renderer[] all = shown.GetComponentsInChildren<Renderer>(true);
                for (int r = 0; r < all.Length; r++)
                {
                    // Particle materials are never swapped.
                    if (all[r] == null || all[r] is ParticleSystemRenderer)
                    {
                        continue;
                    }
                    // sharedMaterials returns a copy, so the swapped array has to be assigned
                    // back. Assigning only on change leaves untouched renderers alone.
                    Material[] mats = all[r].sharedMaterials;
                    bool changed = false;
                    for (int i = 0; i < mats.Length; i++)
                    {
                        Material next = Swap(mats[i]);
                        if (next != null)
                        {
                            mats[i] = next;
                            changed = true;
                        }
                    }
                    if (changed)
                    {
                        all[r].sharedMaterials = mats;
                    }
                }
            }
            catch (Exception ex)
            {
                // The warning is logged only once, however many pieces fail.
                if (!_told)
                {
                    _told = true;
                    Plugin.Log.LogWarning("Underwater pieces keep their own materials, the game's own could not be borrowed: " + ex.Message);
                }
            }
        }

        private static Material Swap(Material ours)
        {
            string slot = SlotOf(ours);
            if (slot.Length == 0)
            {
                return null;
            }
            Material done;
            if (Made.TryGetValue(slot, out done))
            {
                return done;
            }
            Material wear = null;
            if (IsGameStone(slot) && _rock != null)
            {
                // The copy keeps the borrowed shader and its settings. The texture, tint and moss
                // below are then overridden per slot.
                wear = new Material(_rock);
                // The piece keeps its own painting.
                Copy(ours, wear, "_MainTex");
                Copy(ours, wear, "_BumpMap");
                wear.color = TintFor(slot);
                if (wear.HasProperty("_MossAlpha"))
                {
                    wear.SetFloat("_MossAlpha", 1f);
                }
                if (wear.HasProperty("_MossColor"))
                {
                    wear.SetColor("_MossColor", new Color(0.62f, 0.86f, 0.7f, 1f));
                }
                if (wear.HasProperty("_Glossiness"))
                {
                    wear.SetFloat("_Glossiness", 0.42f);
                }
            }
            else if (slot == "MPUW_Merchant" && _skin != null)
            {
                wear = new Material(_skin);
                // The borrowed creature material is lifted, and keeps the merchant's own textures and glow.
                Copy(ours, wear, "_MainTex");
                Copy(ours, wear, "_BumpMap");
                Copy(ours, wear, "_EmissionMap");
                // Above 1, so the borrowed creature shader shows the merchant's own texture
                // brighter.
                wear.color = new Color(1.45f, 1.45f, 1.45f, 1f);
                if (wear.HasProperty("_MetallicGlossMap"))
                {
                    // Set even when ours has none, so the borrowed material's own map is cleared
                    // rather than kept.
                    wear.SetTexture("_MetallicGlossMap", ours.HasProperty("_MetallicGlossMap") ? ours.GetTexture("_MetallicGlossMap") : null);
                }
                if (wear.HasProperty("_Glossiness"))
                {
                    wear.SetFloat("_Glossiness", 0.4f);
                }
                if (wear.HasProperty("_Metallic"))
                {
                    wear.SetFloat("_Metallic", 0f);
                }
                if (wear.HasProperty("_EmissionColor"))
                {
                    wear.SetColor("_EmissionColor", Color.white);
                }
            }
            if (wear == null)
            {
                return null;
            }
            // The name carries no " (", so SlotOf on it returns the whole name, which does not
            // start with "VH_". A piece that is already swapped is therefore not swapped again.
            wear.name = "MPUW_Game_" + slot;
            Made[slot] = wear;
            return wear;
        }

        private static void Copy(Material from, Material to, string key)
        {
            // The slot is written only when both materials have the property. A null texture from
            // ours is still copied.
            if (from != null && from.HasProperty(key) && to.HasProperty(key))
            {
                to.SetTexture(key, from.GetTexture(key));
            }
        }
    }
}
