/*
 * Builds the Red One's two drops as new items: a trophy cloned from the elite draugr trophy, and a
 * spear called Gungnir cloned from the carapace spear. Register loads the hat and spear models,
 * and passes each one to Make. Make clones the base prefab, lets Dress hide the clone's own meshes
 * and hang the new model on it, puts localized name and description tokens on it, and adds it to
 * the item list. The spear clone then goes through Sharpen, which reworks its damage. A static
 * flag stops Register from building twice, and HatModel caches the hat model between calls.
 */
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class RedOnePrize
    {
        internal const string TrophyName = "MP_RedOneTrophy";
        internal const string GungnirName = "MP_Gungnir";

        private const string TrophyBase = "TrophyDraugrElite";
        private const string GungnirBase = "SpearCarapace";

        private const string BundleName = "cysara_redone.bundle";
        private const string HatAsset = "MP_RedOneHat";
        private const string SpearAsset = "MP_RedOneSpear";

        private static GameObject _hat;
        /// <summary>
        /// Set only after Register gets past its check for missing models, so a call that found
        /// neither model does not count.
        /// </summary>
        private static bool _made;

        internal static GameObject HatModel()
        {
            // A failed load leaves _hat null, so the next call asks the bundle again instead of
            // caching the miss.
            if (_hat == null) _hat = Bundles.Prefab(BundleName, HatAsset);
            return _hat;
        }

        private static void Dress(GameObject copy, GameObject look, string name)
        {
            if (copy == null || look == null) return;
            int hidden = 0;
            foreach (Renderer r in copy.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                // Renderers under a ParticleSystem stay visible, so the base prefab's effects keep
                // playing while its meshes are hidden.
                if (r.GetComponentInParent<ParticleSystem>() != null) continue;
                r.forceRenderingOff = true;
                hidden++;
            }
            // The model hangs under the clone's "attach" child when there is one, otherwise under
            // the root, with its local transform reset to sit exactly on that point.
            Transform p = copy.transform.Find("attach") ?? copy.transform;
            GameObject o = Object.Instantiate(look, p);
            o.name = name;
            o.transform.localPosition = Vector3.zero;
            o.transform.localRotation = Quaternion.identity;
            o.transform.localScale = Vector3.one;
            Plugin.Detail("The Red One's " + copy.name + " wears " + name + " now, with " + hidden
                + " of the borrowed prefab's own part(s) put away.");
        }

        private static GameObject Make(string name, string source, GameObject look, string asset,
            string nameToken, string descToken)
        {
            GameObject have = PrefabManager.Instance.GetPrefab(name);
            // An item already registered under this name is handed back as it is, so a second run
            // never clones it twice.
            if (have != null) return have;
            GameObject basePrefab = PrefabManager.Instance.GetPrefab(source);
            if (basePrefab == null)
            {
                Plugin.Log.LogWarning("The game has no " + source + " to shape " + name + " from, "
                    + "so the Red One leaves that one behind. Everything else is unaffected.");
                return null;
            }
            GameObject made = PrefabManager.Instance.CreateClonedPrefab(name, basePrefab);
            if (made == null)
            {
                Plugin.Log.LogWarning(name + " could not be cloned from " + source
                    + ", so it is left out.");
                return null;
            }
            // When the model is missing, Dress returns at once and the clone keeps the base item's
            // look under its new name.
            Dress(made, look, asset);
            ItemDrop drop = made.GetComponent<ItemDrop>();
            if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null)
            {
                drop.m_itemData.m_shared.m_name = Loc.Token(nameToken);
                drop.m_itemData.m_shared.m_description = Loc.Token(descToken);
            }
            // A failed add still returns the clone, so the spear is sharpened anyway.
            if (ItemManager.Instance.AddItem(new CustomItem(made, false)) == false)
                Plugin.Log.LogWarning(name + " could not be added to the game's item list, "
                    + "so it will not survive being dropped. The Red One still falls the same way.");
            return made;
        }

        private static void Sharpen(GameObject spear)
        {
            ItemDrop drop = spear == null ? null : spear.GetComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData shared = drop == null || drop.m_itemData == null
                ? null : drop.m_itemData.m_shared;
            if (shared == null) return;
            // Slash turns into pierce, and lightning is added on top. For example, slash 10 and
            // pierce 40 become pierce 50, and lightning gains Max(18, 17.5) = 18; with pierce 80
            // it would gain 28. The changed set is assigned back on the next steps.
            HitData.DamageTypes d = shared.m_damages;
            float slash = d.m_slash;
            d.m_slash = 0f;
            d.m_pierce += slash;
            d.m_lightning += Mathf.Max(18f, d.m_pierce * 0.35f);
            shared.m_damages = d;
            // This only raises the quality cap to 4 and never lowers a higher one.
            shared.m_maxQuality = Mathf.Max(shared.m_maxQuality, 4);
            Plugin.Log.LogInfo("Gungnir is ready: built on SpearCarapace, "
                + Mathf.RoundToInt(shared.m_damages.GetTotalDamage())
                + " a throw before armour, all of it pierce with the sky behind it.");
        }

        internal static void Register()
        {
            if (_made == true) return;
            GameObject hat = HatModel();
            GameObject spear = RedOne.SpearModel();
            // The method stops here only when both models are missing, and leaves _made false.
            // With one model present, both items are still made, and the one without a model keeps
            // its base look.
            if (hat == null && spear == null)
            {
                Plugin.Log.LogWarning("The Red One's bundle carries neither his hat nor his spear, "
                    + "so he leaves nothing behind. Everything else is unaffected.");
                return;
            }
            Make(TrophyName, TrophyBase, hat, HatAsset, "redone_trophy_name", "redone_trophy_desc");
            Sharpen(Make(GungnirName, GungnirBase, spear, SpearAsset,
                "redone_gungnir_name", "redone_gungnir_desc"));
            _made = true;
        }
    }
}
