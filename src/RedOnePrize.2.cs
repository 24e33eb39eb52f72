/*
 * Builds the two items the Red One leaves behind: a trophy cloned from TrophyDraugrElite that
 * wears the bundle's hat model, and Gungnir, cloned from SpearCarapace, that wears the bundle's
 * spear model. Register fetches both models, and Make clones each base prefab. Dress hides the
 * base's own meshes and parents the model under the clone. Make then sets the name and description
 * tokens and adds the item to Jotunn's item list. Sharpen reshapes the spear's damage afterwards.
 * The _made flag stops a second Register once both items have been attempted, even if one came
 * back null.
 */
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using CysaRa;

namespace CysaRa.Content {
    internal static class RedOnePrize {
        internal const string TrophyName = "MP_RedOneTrophy";
        internal const string GungnirName = "MP_Gungnir";

        private const string TrophyBase = "TrophyDraugrElite";
        private const string GungnirBase = "SpearCarapace";

        private const string BundleName = "cysara_redone.bundle";
        private const string HatAsset = "MP_RedOneHat";
        private const string SpearAsset = "MP_RedOneSpear";

        /// <summary>
        /// Cache for the hat model; HatModel loads it only while this is null, so a failed load is
        /// tried again on the next call.
        /// </summary>
        private static GameObject _hat;
        private static bool _made;

        internal static GameObject HatModel() {
            if (_hat == null) {
                _hat = Bundles.Prefab(BundleName, HatAsset);
            }
            return _hat;
        }

        private static void Dress(GameObject copy, GameObject look, string name) {
            if (copy == null || look == null) {
                return;
            }
            // Counts the hidden renderers, which are used only in the log line below.
            int resting = 0;
            Renderer[] own = copy.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer r in own) {
                // Renderers under a ParticleSystem are left drawing, so the base prefab's effects
                // survive. forceRenderingOff hides the other meshes without deactivating their
                // objects.
                if (r == null || r.GetComponentInParent<ParticleSystem>() != null) {
                    continue;
                }
                r.forceRenderingOff = true;
                resting++;
            }
            // The model goes under the child named "attach" when there is one, else under the
            // clone's root. Its local transform is reset so it sits exactly on that point at its
            // own scale.
            Transform hand = copy.transform.Find("attach") ?? copy.transform;
            GameObject on = Object.Instantiate(look, hand);
            on.name = name;
            on.transform.localPosition = Vector3.zero;
            on.transform.localRotation = Quaternion.identity;
            on.transform.localScale = Vector3.one;
            Plugin.Detail("The Red One's " + copy.name + " wears " + name + " now, with " + resting + " of the borrowed prefab's own part(s) put away.");
        }

        private static GameObject Make(string name, string source, GameObject look, string asset, string nameToken, string descToken) {
            // An already registered prefab of this name is returned as it is, without being
            // dressed or renamed again.
            GameObject existing = PrefabManager.Instance.GetPrefab(name);
            if (existing != null) {
                return existing;
            }
            GameObject sample = PrefabManager.Instance.GetPrefab(source);
            if (sample == null) {
                Plugin.Log.LogWarning("The game has no " + source + " to shape " + name + " from, so the Red One leaves that one behind. Everything else is unaffected.");
                return null;
            }

            GameObject made = PrefabManager.Instance.CreateClonedPrefab(name, sample);
            if (made == null) {
                Plugin.Log.LogWarning(name + " could not be cloned from " + source + ", so it is left out.");
                return null;
            }
            Dress(made, look, asset);

            ItemDrop drop = made.GetComponent<ItemDrop>();
            if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null) {
                drop.m_itemData.m_shared.m_name = Loc.Token(nameToken);
                drop.m_itemData.m_shared.m_description = Loc.Token(descToken);
            }

            // A failed AddItem is only logged; the clone is still returned, so Sharpen still works
            // on it.
            if (!ItemManager.Instance.AddItem(new CustomItem(made, false))) {
                Plugin.Log.LogWarning(name + " could not be added to the game's item list, so it will not survive being dropped. The Red One still falls the same way.");
            }
            return made;
        }

        private static void Sharpen(GameObject spear) {
            ItemDrop drop = spear == null ? null : spear.GetComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData shared = drop == null || drop.m_itemData == null ? null : drop.m_itemData.m_shared;
            if (shared == null) {
                return;
            }

            // The damage set is read into a local, edited, and written back on the line below. For
            // example, slash 20 and pierce 100 become slash 0 and pierce 120, then lightning gains
            // max(18, 120 × 0.35) = 42.
            HitData.DamageTypes damage = shared.m_damages;
            float chitin = damage.m_slash;
            damage.m_slash = 0f;
            damage.m_pierce += chitin;
            damage.m_lightning += Mathf.Max(18f, damage.m_pierce * 0.35f);
            shared.m_damages = damage;
            // Raises the quality cap to at least 4 and never lowers a higher one.
            shared.m_maxQuality = Mathf.Max(shared.m_maxQuality, 4);

            Plugin.Log.LogInfo("Gungnir is ready: built on SpearCarapace, " + Mathf.RoundToInt(shared.m_damages.GetTotalDamage()) + " a throw before armour, all of it pierce with the sky behind it.");
        }

        internal static void Register() {
            if (_made) {
                return;
            }
            GameObject hat = HatModel();
            GameObject spear = RedOne.SpearModel();
            if (hat == null && spear == null) {
                Plugin.Log.LogWarning("The Red One's bundle carries neither his hat nor his spear, so he leaves nothing behind. Everything else is unaffected.");
                return;
            }

            Make(TrophyName, TrophyBase, hat, HatAsset, "redone_trophy_name", "redone_trophy_desc");
            // Sharpen returns at once if Make gave back null.
            Sharpen(Make(GungnirName, GungnirBase, spear, SpearAsset, "redone_gungnir_name", "redone_gungnir_desc"));
            _made = true;
        }
    }
}
