using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    // What falls from Thogn.
    //
    // Horn and trophy both borrow a game prefab rather than being built here, and each is
    // made the first time it is needed.
    internal static class ThognPrize
    {
        internal const string TrophyName = "MP_ThognTrophy";
        internal const string HornName = "MP_ThognHorn";
        internal const string HushName = "MP_ThognHush";

        private const string TrophyBase = "TrophyDvergr";
        private const string HornBase   = "Wishbone";

        // What each one looks like, and its icon, taken from the bundle.
        internal const string HornLook    = "MP_ThognLookHorn";
        private const string HornLitLook  = "MP_ThognLookHornLit";
        private const string TrophyLook   = "MP_ThognLookTrophy";
        internal const string HornIcon    = "MP_ThognIconHorn";
        private const string HornLitIcon  = "MP_ThognIconHornLit";
        private const string TrophyIcon   = "MP_ThognIconTrophy";

        // What carrying it does.
        private const float EitrGain = 1.25f;
        private const float Quiet    = -0.5f;

        private static bool _made;

        internal static GameObject Look(string asset)
        {
            return Bundles.Prefab(Thogn.BundleFile, asset);
        }

        internal static Sprite Icon(string asset)
        {
            return Bundles.Sprite(Thogn.BundleFile, asset);
        }

        // Gives a clone of a game prefab the shape of a mod prefab: the borrowed prefab's own
        // renderers and lights are put away and the look is seated in its attach socket.
        //
        // `centred` undoes the socket's own rotation and offset, so the look sits at the
        // copy's origin.
        internal static void Dress(GameObject copy, GameObject look, string name, bool centred)
        {
            if (copy == null || look == null)
            {
                return;
            }

            // Counts only the renderers hidden, for the log line below; a null entry is skipped
            // and not counted.
            int put = 0;
            foreach (Renderer renderer in copy.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null)
                {
                    continue;
                }
                // forceRenderingOff hides the borrowed mesh while leaving its renderer, and
                // anything reading it, in place.
                renderer.forceRenderingOff = true;
                put++;
            }
            foreach (Light light in copy.GetComponentsInChildren<Light>(true))
            {
                if (light != null)
                {
                    light.enabled = false;
                }
            }

            Transform socket = copy.transform.Find("attach");
            // With no attach socket the look is parented to the copy's root instead, so it still
            // shows.
            GameObject body = Object.Instantiate(look, socket != null ? socket : copy.transform);
            body.name = name;
            // Position, rotation and scale are reset so the look sits exactly on its parent
            // whatever the bundle prefab stored.
            body.transform.localPosition = Vector3.zero;
            body.transform.localRotation = Quaternion.identity;
            body.transform.localScale = Vector3.one;
            // Centring is skipped without a socket, since the root is already the origin.
            if (centred && socket != null)
            {
                // The inverse of the socket's rotation, applied to the socket's negated offset,
                // cancels the socket transform so the look lands at the copy's own origin and
                // facing.
                Quaternion undo = Quaternion.Inverse(socket.localRotation);
                body.transform.localRotation = undo;
                body.transform.localPosition = undo * -socket.localPosition;
            }
            Plugin.Detail(
                "Thogn's " + copy.name + " wears " + name + " now, with " + put +
                " of the borrowed prefab's own part(s) put away.");
        }

        // Gives the item the icon from the bundle.
        internal static void Picture(ItemDrop drop, string asset)
        {
            Sprite icon = Icon(asset);
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null || icon == null)
            {
                return;
            }
            // Replaces every icon with this one sprite; a missing sprite leaves the borrowed icons
            // untouched.
            drop.m_itemData.m_shared.m_icons = new[] { icon };
        }

        // Clones `source`, swaps in `look`, and makes the result an item of its own.
        private static GameObject Make(string name, string source, string look, string icon,
                                       string nameToken, string descToken, bool centred)
        {
            // A prefab already under this name is returned as is, so a second call neither clones
            // again nor re-dresses it.
            GameObject made = PrefabManager.Instance.GetPrefab(name);
            if (made != null)
            {
                return made;
            }

            GameObject from = PrefabManager.Instance.GetPrefab(source);
            if (from == null)
            {
                Plugin.Log.LogWarning(
                    "The game has no " + source + " to shape " + name + " from, so Thogn leaves " +
                    "that one behind. Everything else is unaffected.");
                return null;
            }

            GameObject copy = PrefabManager.Instance.CreateClonedPrefab(name, from);
            if (copy == null)
            {
                Plugin.Log.LogWarning(name + " could not be cloned from " + source + ", so it is left out.");
                return null;
            }
            Dress(copy, Look(look), look, centred);

            ItemDrop drop = copy.GetComponent<ItemDrop>();
            if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null)
            {
                // If the clone still shares the source item's data, renaming it would rename
                // the game's own item too. Give the clone its own copy first.
                ItemDrop whence = from.GetComponent<ItemDrop>();
                if (whence != null && whence.m_itemData != null &&
                    whence.m_itemData.m_shared == drop.m_itemData.m_shared)
                {
                    // The shared data is copied before any field is set, so the renames and drop
                    // prefab below touch only the clone.
                    ItemDrop.ItemData.SharedData apart = Thogn.Apart(drop.m_itemData.m_shared);
                    if (apart == null)
                    {
                        Plugin.Log.LogWarning(
                            name + " shares its data with " + source + " and a copy could not be made, " +
                            "so it is left out rather than renaming the game's own.");
                        // Leaving the item out is preferred to changing the game's own item
                        // through shared data.
                        return null;
                    }
                    drop.m_itemData.m_shared = apart;
                }
                drop.m_itemData.m_shared.m_name        = Loc.Token(nameToken);
                drop.m_itemData.m_shared.m_description = Loc.Token(descToken);

                // A dropped one is the clone, not the source.
                drop.m_itemData.m_dropPrefab = copy;

                Picture(drop, icon);
            }

            // A failed add still returns the copy, so callers get a usable prefab either way.
            if (!ItemManager.Instance.AddItem(new CustomItem(copy, false)))
            {
                Plugin.Log.LogWarning(
                    name + " could not be added to the game's item list, so it will not survive being " +
                    "dropped. Thogn still falls the same way.");
            }
            return copy;
        }

        // The horn's worn effect: eitr comes back faster and the wearer makes less noise.
        private static void Quieten(GameObject horn)
        {
            ItemDrop drop = horn != null ? horn.GetComponent<ItemDrop>() : null;
            ItemDrop.ItemData.SharedData shared = drop != null && drop.m_itemData != null ? drop.m_itemData.m_shared : null;
            if (shared == null)
            {
                return;
            }

            SE_Stats hush = ScriptableObject.CreateInstance<SE_Stats>();
            hush.name = HushName;
            hush.m_name = Loc.Token("thogn_hush_name");
            hush.m_tooltip = Loc.Token("thogn_hush_tip");
            hush.m_icon = Icon(HornLitIcon);
            // A ttl of zero keeps the effect for as long as the horn is worn rather than timing
            // out.
            hush.m_ttl = 0f;
            // 1.25 makes eitr return a quarter faster; -0.5 halves the noise made.
            hush.m_eitrRegenMultiplier = EitrGain;
            hush.m_noiseModifier = Quiet;

            if (!ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(hush, false)))
            {
                Plugin.Log.LogWarning("The hush of Thogn's horn could not be added to the game, so the horn is a keepsake and nothing more. Everything else is unaffected.");
                // The status effect is cleared so the horn does not carry an effect the game never
                // registered.
                shared.m_equipStatusEffect = null;
                return;
            }
            shared.m_equipStatusEffect = hush;

            // The stack size, weight and teleport settings are only applied once the effect has
            // been added.
            shared.m_maxStackSize = 1;
            shared.m_weight = 1f;

            shared.m_teleportable = true;
            Plugin.Log.LogInfo(
                "The Unanswered Horn is ready: built on the game's Wishbone, worn in the same " +
                "place, and while worn your eitr comes back a quarter faster and you make half the noise.");
        }

        internal static void Register()
        {
            // The flag is set before building, so a failure part way is not retried on a later
            // call.
            if (_made)
            {
                return;
            }
            _made = true;

            Make(TrophyName, TrophyBase, TrophyLook, TrophyIcon, "thogn_trophy_name", "thogn_trophy_desc", false);
            // Quieten accepts the null that Make returns on failure and then does nothing.
            Quieten(Make(HornName, HornBase, HornLitLook, HornLitIcon,
                         "thogn_horn_name", "thogn_horn_desc", true));
        }
    }
}
