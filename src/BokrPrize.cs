/*
 * Adds two items, a trophy and a readable ledger page, each cloned through Jotunn from an existing
 * game prefab and given a model from the cysara_bokr.bundle. Register calls Make once for each
 * item. Make clones the item, calls Wear to swap its renderers, sets its localised texts, drop
 * prefab and icon, then registers the clone with ItemManager. The page then gets its own stack,
 * weight, value and teleport settings. IsPage recognises a page by its drop prefab's name, and
 * Read shows one random page line in the game's text viewer.
 */
using System;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The trophy and the ledger page Bokr leaves behind, the things of his that are not an altar.
    ///
    /// Each is cloned from an item the game already has and wears its own shape from the bundle in place of the
    /// original's renderers. Built in every build, so the item means the same thing to server and client.
    /// </summary>
    internal static class BokrPrize
    {
        /// <summary>
        /// Used as the clone's prefab name and also as the asset name looked up in the bundle, so
        /// the bundle's shape must carry this same name.
        /// </summary>
        internal const string TrophyName = "MP_BokrTrophy";
        internal const string PageName = "MP_LedgerPage";

        // The game items the two are cloned from.
        private const string TrophyBase = "TrophyGoblinBrute";
        private const string PageBase = "LinenThread";

        private const string TrophyIcon = "MP_BokrIcon_BokrTrophy";
        private const string PageIcon = "MP_BokrIcon_LedgerPage";

        /// <summary>
        /// Read draws an index with Unity's integer Random.Range, whose upper bound is exclusive,
        /// so only keys bokr_page_line_0 to bokr_page_line_5 are ever asked for.
        /// </summary>
        private const int PageLines = 6;

        private static bool _made;

        internal static void Register()
        {
            if (_made) { return; }
            // The flag is set before any work, so a Make that fails is not retried on a later
            // call.
            _made = true;

            Make(TrophyName, TrophyBase, TrophyName, TrophyIcon, "bokr_trophy_name", "bokr_trophy_desc");
            GameObject page = Make(PageName, PageBase, PageName, PageIcon, "bokr_page_name", "bokr_page_desc");

            // Make returns null when the source prefab is missing or cannot be cloned, so the page
            // settings are skipped then.
            ItemDrop drop = page != null ? page.GetComponent<ItemDrop>() : null;
            if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null)
            {
                drop.m_itemData.m_shared.m_maxStackSize = 20;
                drop.m_itemData.m_shared.m_weight = 0.1f;
                drop.m_itemData.m_shared.m_value = 0;
                drop.m_itemData.m_shared.m_teleportable = true;
            }
        }

        /// <summary>
        /// Strips <paramref name="copy"/>'s own renderers, hangs the bundle's shape under its attach node (or its
        /// root), and returns how many renderers it took off. Zero when either the copy or the shape is missing.
        /// </summary>
        internal static int Wear(GameObject copy, string asset)
        {
            GameObject shape = Bundles.Prefab("cysara_bokr.bundle", asset);
            if (copy == null || shape == null) { return 0; }

            int replaced = 0;
            // DestroyImmediate rather than Destroy, so each removal takes effect at once and the
            // later searches and the finished prefab no longer see the removed parts.
            foreach (LODGroup lod in copy.GetComponentsInChildren<LODGroup>(true))
            {
                UnityEngine.Object.DestroyImmediate(lod);
            }
            // A MeshRenderer is removed together with its MeshFilter, and only renderers are
            // counted. For example, two mesh renderers and one skinned renderer return 3.
            foreach (MeshRenderer body in copy.GetComponentsInChildren<MeshRenderer>(true))
            {
                MeshFilter mesh = body.GetComponent<MeshFilter>();
                UnityEngine.Object.DestroyImmediate(body);
                if (mesh != null) { UnityEngine.Object.DestroyImmediate(mesh); }
                replaced++;
            }
            foreach (SkinnedMeshRenderer body in copy.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                UnityEngine.Object.DestroyImmediate(body);
                replaced++;
            }

            // Transform.Find looks for a child named "attach" below the root. When there is none,
            // the shape hangs from the root itself.
            Transform attach = copy.transform.Find("attach") ?? copy.transform;
            GameObject worn = UnityEngine.Object.Instantiate(shape, attach);
            worn.name = asset;
            // The local transform is reset so the shape sits exactly on the node, whatever offsets
            // the bundle prefab was saved with.
            worn.transform.localPosition = Vector3.zero;
            worn.transform.localRotation = Quaternion.identity;
            worn.transform.localScale = Vector3.one;
            int layer = copy.layer;
            // Every node of the new shape takes the copy's layer, so it is treated the same way as
            // the renderers it replaces.
            foreach (Transform node in worn.GetComponentsInChildren<Transform>(true))
            {
                node.gameObject.layer = layer;
            }
            return replaced;
        }

        internal static GameObject Make(string name, string source, string asset, string icon, string nameToken, string descToken)
        {
            GameObject existing = PrefabManager.Instance.GetPrefab(name);
            // A name that is already registered returns the existing prefab untouched, so repeated
            // calls never clone or reshape it twice.
            if (existing != null) { return existing; }

            GameObject parent = PrefabManager.Instance.GetPrefab(source);
            if (parent == null)
            {
                Plugin.Log.LogWarning("The game has no " + source + " to shape " + name + " from, so Bokr leaves that one behind. Everything else is unaffected.");
                return null;
            }

            GameObject copy = PrefabManager.Instance.CreateClonedPrefab(name, parent);
            if (copy == null)
            {
                Plugin.Log.LogWarning(name + " could not be cloned from " + source + ", so it is left out.");
                return null;
            }
            // The count is used only for the log line below.
            int replaced = Wear(copy, asset);

            ItemDrop drop = copy.GetComponent<ItemDrop>();
            if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null)
            {
                drop.m_itemData.m_shared.m_name = Loc.Token(nameToken);
                drop.m_itemData.m_shared.m_description = Loc.Token(descToken);
                // Pointing the drop prefab at the clone makes a dropped item spawn this clone, and
                // IsPage relies on its name.
                drop.m_itemData.m_dropPrefab = copy;

                Sprite sprite = Bundles.Sprite("cysara_bokr.bundle", icon);
                if (sprite != null)
                {
                    // The icon is replaced only when the bundle has the sprite. Otherwise the
                    // source item's icon stays.
                    drop.m_itemData.m_shared.m_icons = new[] { sprite };
                }
            }

            // A failed add still returns the clone, which stays usable here but is not in the item
            // list.
            if (!ItemManager.Instance.AddItem(new Jotunn.Entities.CustomItem(copy, false)))
            {
                Plugin.Log.LogWarning(name + " could not be added to the game's item list, so it will not survive being dropped. Bokr still falls the same way.");
            }

            Plugin.Detail(name + " is ready: shaped on the game's " + source + " with " + replaced + " of its own part(s) replaced by Bokr's.");
            return copy;
        }

        internal static bool IsPage(ItemDrop.ItemData item)
        {
            return item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == PageName;
        }

        internal static void Read()
        {
            // Without a text viewer instance, reading shows nothing and uses nothing.
            if (TextViewer.instance == null) { return; }
            int line = UnityEngine.Random.Range(0, PageLines);
            TextViewer.instance.ShowText(TextViewer.Style.Rune, Loc.Token("bokr_page_name"), Loc.Token("bokr_page_line_" + line), true);
        }
    }
}
