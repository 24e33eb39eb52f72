/*
 * Builds two new items, a trophy and a cape, by cloning prefabs the game already has and
 * registering the clones with Jotunn's ItemManager. Register runs once per load. For each item,
 * Make clones the base prefab and sets its names, drop prefab and icons. Dress then hides the
 * clone's own renderers and hangs an instance of a look asset under its attach point, and Keep
 * registers it. The cape also has its materials replaced through Fur, using the shared Furred
 * cache, before it is dressed, and its armour and max quality are raised to minimum values.
 */
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class HraevengrPrize
    {
        /// <summary>
        /// Make looks these names up first, so an already existing prefab is returned without being
        /// renamed or given new icons.
        /// </summary>
        internal const string TrophyName = "MP_HraevengrTrophy";
        internal const string CapeName = "MP_CapeHraevengr";

        // Dressed on copies of the game's own pieces rather than re-modelled. On the cape the parts under
        // attach_skin stay visible, which keepWorn allows.
        private const string TrophyBase = "TrophyCultist";
        private const string CapeBase = "CapeWolf";
        private const string TrophyAsset = "MP_HraevengrTrophyLook";
        private const string PeltAsset = "MP_HraevengrMantleLook";
        private const string Worn = "attach_skin";

        // The cape's materials are swapped for copies carrying his feather and tinted with this colour; each
        // original material is copied once and reused.
        private static readonly Color Rime = new Color(0.78f, 0.84f, 0.95f, 1f);
        /// <summary>
        /// Keyed by the original material. An entry whose copy has since become null is rebuilt by
        /// Fur.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<Material, Material> Furred =
            new System.Collections.Generic.Dictionary<Material, Material>();
        /// <summary>
        /// Set before any work in Register, so a Make that fails is not tried again in the same
        /// load.
        /// </summary>
        private static bool _made;

        /// <summary>
        /// Hides the copy's own renderers - apart from particles and, when asked, the parts under the worn
        /// attachment - and hangs an instance of the look under the copy's attach point, on the copy's layer.
        /// </summary>
        internal static void Dress(GameObject copy, GameObject look, string name, float scale, bool keepWorn)
        {
            // With no look, the clone keeps its borrowed renderers visible and nothing is
            // attached.
            if (copy == null || look == null)
            {
                return;
            }

            // Counts the hidden renderers, and is used only in the log line.
            int put = 0;
            foreach (Renderer part in copy.GetComponentsInChildren<Renderer>(true))
            {
                // Renderers anywhere inside a ParticleSystem's hierarchy are left as they are, so
                // the borrowed effects still show.
                if (part == null || part.GetComponentInParent<ParticleSystem>() != null)
                {
                    continue;
                }

                // The worn parts stay up when asked; everything else of the borrowed prefab goes.
                if (keepWorn && Under(part.transform, copy.transform, Worn))
                {
                    continue;
                }

                // Hides the renderer without disabling or removing it, so the prefab's structure
                // stays intact.
                part.forceRenderingOff = true;
                put++;
            }

            // Falls back to the copy's root when it has no child named "attach".
            var pin = copy.transform.Find("attach") ?? copy.transform;
            var worn = UnityEngine.Object.Instantiate(look, pin);
            worn.name = name;
            // The look sits exactly on the pin, with its rotation reset and a uniform scale. Both
            // callers pass a scale of 1.
            worn.transform.localPosition = Vector3.zero;
            worn.transform.localRotation = Quaternion.identity;
            worn.transform.localScale = Vector3.one * scale;

            // Every child of the look takes the copy's layer, so it is drawn and handled like the
            // rest of the copy.
            int layer = copy.layer;
            foreach (Transform each in worn.GetComponentsInChildren<Transform>(true))
            {
                each.gameObject.layer = layer;
            }

            Plugin.Detail("Hraevengr's " + copy.name + " wears " + name + " now, with " + put
                + " of the borrowed prefab's own part(s) put away.");
        }

        // True for the part itself and for anything hanging off it.
        private static bool Under(Transform part, Transform root, string name)
        {
            // Walks from the part upward and stops before the root, so a root named attach_skin
            // does not count. Example: for root/attach_skin/cloth, the walk checks cloth, then
            // attach_skin, and returns true.
            for (Transform at = part; at != null && at != root; at = at.parent)
            {
                if (at.name == name)
                {
                    return true;
                }
            }

            return false;
        }

        private static GameObject Make(string name, string source, string nameToken, string descToken)
        {
            PrefabManager manager = PrefabManager.Instance;
            GameObject existing = manager.GetPrefab(name);
            if (existing != null)
            {
                return existing;
            }

            GameObject original = manager.GetPrefab(source);
            if (original == null)
            {
                Plugin.Log.LogWarning("The game has no " + source + " to shape " + name
                    + " from, so Hraevengr leaves that one behind. Everything else is unaffected.");
                return null;
            }

            // Jotunn creates the clone under the new name, leaving the original prefab untouched.
            GameObject copy = manager.CreateClonedPrefab(name, original);
            if (copy == null)
            {
                Plugin.Log.LogWarning(name + " could not be cloned from " + source + ", so it is left out.");
                return null;
            }

            ItemDrop drop = copy.GetComponent<ItemDrop>();
            if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null)
            {
                drop.m_itemData.m_shared.m_name = Loc.Token(nameToken);
                drop.m_itemData.m_shared.m_description = Loc.Token(descToken);
                // Dropping the item then spawns this copy rather than the base prefab.
                drop.m_itemData.m_dropPrefab = copy;

                Sprite[] icons = Art.Icons(name);
                // When Art.Icons gives null, the base prefab's icons stay.
                if (icons != null)
                {
                    drop.m_itemData.m_shared.m_icons = icons;
                }
            }

            return copy;
        }

        private static void Keep(GameObject copy, string name)
        {
            // A failed registration is only logged, and the prefab is still used as built.
            if (copy != null && !ItemManager.Instance.AddItem(new CustomItem(copy, false)))
            {
                Plugin.Log.LogWarning(name + " could not be added to the game's item list, so it will not "
                    + "survive being dropped. Hraevengr still falls the same way.");
            }
        }

        // Swaps every textured material of the cape for one carrying the feather as its main texture.
        //
        // The colour is Hraevengr's rime, not the feather's own near-black: a black cloak is a silhouette and
        // nothing else.
        private static int Fur(GameObject cape)
        {
            // The feather may be null. The copies then keep their original texture but are still
            // tinted.
            Texture2D feather = Hraevengr.Feather();
            int furred = 0;

            foreach (Renderer part in cape.GetComponentsInChildren<Renderer>(true))
            {
                if (part == null || part is ParticleSystemRenderer || part.sharedMaterials == null)
                {
                    continue;
                }

                // The array is written back at the end, because changing its elements alone does
                // not reach the renderer.
                Material[] mine = part.sharedMaterials;
                bool changed = false;
                for (int m = 0; m < mine.Length; m++)
                {
                    Material old = mine[m];
                    // Materials without a main texture keep their slot unchanged.
                    if (old == null || !old.HasProperty("_MainTex"))
                    {
                        continue;
                    }

                    // Example: two renderers both using material A. The first creates A_Rook and
                    // stores it, the second reuses it, and furred ends at 2. The count is of
                    // slots, not of distinct materials.
                    if (!Furred.TryGetValue(old, out Material dressed) || dressed == null)
                    {
                        dressed = new Material(old);
                        dressed.name = old.name + "_Rook";
                        if (feather != null)
                        {
                            dressed.SetTexture("_MainTex", feather);
                        }

                        // The tint is set only when the shader has a _Color property.
                        if (dressed.HasProperty("_Color"))
                        {
                            dressed.SetColor("_Color", Rime);
                        }

                        Furred[old] = dressed;
                    }

                    mine[m] = dressed;
                    changed = true;
                    furred++;
                }

                if (changed)
                {
                    part.sharedMaterials = mine;
                }
            }

            // Register reports this count in its log line.
            return furred;
        }

        /// <summary>The trophy and the mantle he sheds, once per load.</summary>
        internal static void Register()
        {
            if (_made)
            {
                return;
            }
            _made = true;

            GameObject trophy = Make(TrophyName, TrophyBase, "hraevengr_trophy_name", "hraevengr_trophy_desc");
            if (trophy != null)
            {
                // keepWorn is false here, so every non-particle renderer of the base trophy is
                // hidden.
                Dress(trophy, Hraevengr.Asset(TrophyAsset), TrophyAsset, 1f, false);
                Keep(trophy, TrophyName);
            }

            GameObject cape = Make(CapeName, CapeBase, "hraevengr_cape_name", "hraevengr_cape_desc");
            if (cape != null)
            {
                // Fur runs before Dress, so it only changes the cape's own materials. Run
                // afterwards, it would also retint the renderers of the attached look.
                int furred = Fur(cape);
                Dress(cape, Hraevengr.Asset(PeltAsset), PeltAsset, 1f, true);

                ItemDrop drop = cape.GetComponent<ItemDrop>();
                ItemDrop.ItemData.SharedData shared = drop == null || drop.m_itemData == null ? null : drop.m_itemData.m_shared;
                if (shared != null)
                {
                    // These values are floors: a base cape with higher armour or max quality keeps
                    // its own.
                    shared.m_armor = Mathf.Max(shared.m_armor, 2f);
                    shared.m_maxQuality = Mathf.Max(shared.m_maxQuality, 4);
                }

                Keep(cape, CapeName);

                Plugin.Log.LogInfo("The Rook Mantle is ready: built on the game's CapeWolf, " + furred
                    + " material(s) wearing Hraevengr's black feathers, and his mantle lying on the ground where"
                    + " it drops.");
            }
        }
    }
}
