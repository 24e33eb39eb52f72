/*
 * Adds a supporter cloak and gold highlighting for supporters. Register clones Odin's cape into a
 * workbench item with its own cloth texture. Apply keeps the cloak recipe switched on or off with
 * the synced setting, and it runs on config changes, item registration, local player spawn and
 * inventory open. Supporter hover names turn gold only while the enemy HUD builds them, tracked by
 * a depth counter. Supporter chat names are recoloured by a flag set in the four-argument
 * AddString and consumed by the single-string one.
 */
using System;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    [HarmonyPatch]
    internal static class SupporterPerks
    {
        internal static Synced<bool> Enabled;

        internal const string CapeName = "MP_SupporterCape";
        private const string ClothPicture = "MP_SupporterCape_cloth";
        private const string Gold = "#E2B24E";

        /// <summary>
        /// Gold names and chat need both this synced switch and Supporters.On, while the cloak
        /// recipe needs only the switch.
        /// </summary>
        internal static bool On
        {
            get { return Enabled != null && Enabled.Value && Supporters.On; }
        }

        internal static bool CloakOn
        {
            get { return Enabled != null && Enabled.Value; }
        }

        private static Recipe _recipe;
        private static string _capeToken;
        private static bool _registered;

        internal static void Register()
        {
            // The flag is set before any work, so a failed clone or item add is not retried on
            // later calls.
            if (_registered) { return; }
            _registered = true;

            GameObject cape = PrefabManager.Instance.CreateClonedPrefab(CapeName, "CapeOdin");
            ItemDrop source = cape != null ? cape.GetComponent<ItemDrop>() : null;
            if (source == null)
            {
                Plugin.Log.LogWarning("Could not copy Odin's cape for the supporter cloak, so it will be unavailable.");
                return;
            }

            Paint(cape);

            ItemDrop.ItemData.SharedData shared = source.m_itemData.m_shared;
            // These edits go into the cloned prefab's shared item data.
            shared.m_maxQuality = 1;
            shared.m_teleportable = true;

            CustomItem customItem = new CustomItem(cape, false, new ItemConfig
            {
                Name = Loc.Token("ia_cloak"),
                Description = Loc.Token("ia_cloak_desc"),
                Icons = Mounts.Picture(cape),
                CraftingStation = CraftingStations.Workbench,
                MinStationLevel = 1,
                Amount = 1,
                Requirements = new[]
                {
                    new RequirementConfig("LeatherScraps", 4, 0, true),
                    new RequirementConfig("DeerHide", 2, 0, true),
                    new RequirementConfig("Honey", 1, 0, true)
                }
            });
            if (!ItemManager.Instance.AddItem(customItem))
            {
                Plugin.Log.LogWarning("Could not add the supporter cloak.");
                return;
            }
            // The recipe and the item's name token are kept so Apply can toggle the recipe and
            // IsCape can match items.
            _recipe = customItem.Recipe?.Recipe;
            _capeToken = shared.m_name;

            // Apply is hooked to both events and also run now, so the recipe state follows the
            // setting whichever happens first.
            ConfigSync.Changed += Apply;
            ItemManager.OnItemsRegistered += Apply;
            Apply();
        }

        private static void Paint(GameObject cape)
        {
            Sprite sprite = Art.Sprite(ClothPicture);
            // Without the cloth picture the cape falls back to a flat red tint instead of a
            // texture.
            if (sprite == null || sprite.texture == null)
            {
                Ideas56.Tint(cape, new Color(0.70f, 0.18f, 0.15f));
                return;
            }
            foreach (Renderer renderer in cape.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer is ParticleSystemRenderer) { continue; }
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    if (materials[i] == null) { continue; }
                    // Each material is copied before editing, so Odin's cape keeps its own shared
                    // materials.
                    Material paint = new Material(materials[i]);
                    paint.name = materials[i].name + "_mpsupporter";
                    if (paint.HasProperty("_MainTex"))
                    {
                        paint.SetTexture("_MainTex", sprite.texture);
                        paint.SetTextureScale("_MainTex", Vector2.one);
                        paint.SetTextureOffset("_MainTex", Vector2.zero);
                    }
                    if (paint.HasProperty("_Color"))
                    {
                        paint.SetColor("_Color", Color.white);
                    }
                    materials[i] = paint;
                }
                // The edited array is assigned back because changing entries of the fetched array
                // alone does not update the renderer.
                renderer.sharedMaterials = materials;
            }
        }

        internal static void Apply()
        {
            if (_recipe != null) { _recipe.m_enabled = CloakOn; }
        }

        private static bool IsCape(ItemDrop.ItemData item)
        {
            if (item == null) { return false; }
            // Matches by drop prefab name first, then by the shared name token saved at
            // registration.
            if (item.m_dropPrefab != null && item.m_dropPrefab.name == CapeName) { return true; }
            return _capeToken != null && item.m_shared != null && item.m_shared.m_name == _capeToken;
        }

        private static string Digits(string text)
        {
            // Keeps only digit characters, so "Steam_76561198" becomes "76561198"; null or empty
            // input gives an empty string.
            return string.IsNullOrEmpty(text) ? "" : new string(text.Where(char.IsDigit).ToArray());
        }

        internal static bool IsSupporterId(string platform)
        {
            string digits = Digits(platform);
            // Comparing digits only lets ids with different prefixes match. An id with fewer than
            // five digits is rejected, so an empty or very short id matches nobody.
            return digits.Length >= 5 && Supporters.All.Any(s => Digits(s.Platform) == digits);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        private static void Spawned(Player __instance) { if (__instance == Player.m_localPlayer) { Apply(); } }

        [HarmonyPostfix, HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
        private static void Opened() { Apply(); }

        /// <summary>
        /// Depth of ShowHud and UpdateHuds calls in progress. GoldName colours names only while
        /// this is above zero, so other uses of the hover name stay plain.
        /// </summary>
        private static int _naming;

        [HarmonyPrefix, HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.ShowHud))]
        private static void NamingStart() { _naming++; }

        /// <summary>
        /// Harmony finalizers run even when the method throws, so the counter still drops; the
        /// clamp keeps it from going below zero.
        /// </summary>
        [HarmonyFinalizer, HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.ShowHud))]
        private static void NamingEnd() { _naming = Math.Max(0, _naming - 1); }

        [HarmonyPrefix, HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.UpdateHuds))]
        private static void UpdatingStart() { _naming++; }

        [HarmonyFinalizer, HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.UpdateHuds))]
        private static void UpdatingEnd() { _naming = Math.Max(0, _naming - 1); }

        /// <summary>
        /// Last priority makes this run after other hover postfixes such as MeadGiverMark, so the
        /// whole name, including any appended title, is wrapped in gold.
        /// </summary>
        [HarmonyPostfix, HarmonyPriority(Priority.Last), HarmonyPatch(typeof(Player), nameof(Player.GetHoverName))]
        private static void GoldName(Player __instance, ref string __result)
        {
            if (_naming <= 0 || !On || string.IsNullOrEmpty(__result)) { return; }
            if (Supporters.IsSupporter(__instance)) { __result = "<color=" + Gold + ">" + __result + "</color>"; }
        }

        private static bool _goldChat;

        [HarmonyPrefix,
         HarmonyPatch(typeof(Terminal), "AddString",
             new[] { typeof(Splatform.PlatformUserID), typeof(string), typeof(Talker.Type), typeof(bool) })]
        private static void ChatStart(Terminal __instance, Splatform.PlatformUserID user)
        {
            // Set on each call from the sender's id; only Chat instances qualify, not other
            // terminals.
            _goldChat = __instance is Chat && On && IsSupporterId(user.ToString());
        }

        [HarmonyFinalizer,
         HarmonyPatch(typeof(Terminal), "AddString",
             new[] { typeof(Splatform.PlatformUserID), typeof(string), typeof(Talker.Type), typeof(bool) })]
        private static void ChatEnd() { _goldChat = false; }

        [HarmonyPrefix, HarmonyPatch(typeof(Terminal), "AddString", new[] { typeof(string) })]
        private static void ChatGold(ref string text)
        {
            if (!_goldChat || text == null) { return; }
            // The flag is consumed at once, so only the first single-string line while it is set
            // gets recoloured.
            _goldChat = false;
            int at = text.IndexOf("<color=orange>", StringComparison.Ordinal);
            if (at >= 0)
            {
                // Only the first orange tag is swapped, so "<color=orange>Name</color>: hi"
                // becomes "<color=#E2B24E>Name</color>: hi".
                text = text.Substring(0, at) + "<color=" + Gold + ">" + text.Substring(at + "<color=orange>".Length);
            }
        }
    }
}
