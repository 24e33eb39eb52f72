/*
 * Builds the supporter legendaries by cloning an existing game item prefab for each one, rewriting
 * the clone's shared data with a tier's numbers, and dressing it with a bundle model, repainted
 * materials, effects and an icon before registering it with Jotunn's ItemManager. Register makes
 * the built-in catalogue once, then Rebuild fills All and ByToken, which every later lookup (Of,
 * Find, the tooltip, the admin command) reads by the item's name token. ApplyPack re-parses the
 * built-ins plus a pack's definitions and reforges only those whose digest changed, unequipping
 * and re-equipping the local player's gear around the change. Two Harmony postfixes make spawned
 * copies read their prefab's shared data and put rarity, credit, growth and powers lines at the
 * head of the tooltip. The admin Command lists, gives, grows, awakens, finds and tests legends by
 * name through Find's tiered matching.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using static CysaRa.Content.LegendDefinitions;

namespace CysaRa.Content
{
    /// <summary>
    /// The supporter legendaries: each is cloned from one of the game's own items,
    /// given its stats, its own model, icon and effects, and credited in its tooltip
    /// to the supporter it was made for. Packs can replace the definitions at run
    /// time, and admins can give, grow and awaken them by name.
    /// </summary>
    [HarmonyPatch]
    internal static class SupporterLegendaries
    {
        // Prefab names of the shipped legendaries.
        internal const string UlfrinnsFang = "MP_Legend_UlfrinnsFang";
        internal const string SweatysTalon = "MP_Legend_SweatysTalon";
        internal const string NightgodsEdge = "MP_Legend_NightgodsEdge";
        internal const string Hornbearer = "MP_Legend_Hornbearer";
        internal const string ZeroTwinAxes = "MP_Legend_ZeroTwinAxes";
        internal const string Stormwing = "MP_Legend_Stormwing";
        internal const string Stormgrinder = "MP_Legend_Stormgrinder";
        /// <summary>
        /// GiveAll skips any prefab ending in "_Test", so this prefab is never handed out by `all`.
        /// </summary>
        internal const string StormgrinderTest = "MP_Legend_Stormgrinder_Test";
        internal const string OdinsRavens = "MP_Legend_OdinsRavens";
        internal const string OdinsTwinBlades = "MP_Legend_OdinsTwinBlades";
        internal const string ZeroBowPrefab = "MP_Legend_ZeroBow";
        internal const string MagicGloves = "MP_Legend_MagicGloves";
        internal const string ThrymludrPrefab = "MP_Legend_Thrymludr";
        internal const string GelgjaPrefab = "MP_Legend_Gelgja";
        internal const string OdinsSwiftBlades = "MP_Legend_OdinsSwiftBlades";
        internal const string TyrfingPrefab = "MP_Legend_Tyrfing";
        internal const string LaevateinnPrefab = "MP_Legend_Laevateinn";
        internal const string VegtamrPrefab = "MP_Legend_Vegtamr";
        internal const string SkofnungPrefab = "MP_Legend_Skofnung";
        internal const string SolvefenPrefab = "MP_Legend_Solvefen";
        internal const string HnikarrPrefab = "MP_Legend_Hnikarr";
        internal const string RidillPrefab = "MP_Legend_Ridill";
        internal const string NaeglingPrefab = "MP_Legend_Naegling";
        internal const string MistilteinnPrefab = "MP_Legend_Mistilteinn";
        internal const string DainsleifPrefab = "MP_Legend_Dainsleif";
        internal const string AngurvadallPrefab = "MP_Legend_Angurvadall";
        internal const string BiflindiPrefab = "MP_Legend_Biflindi";
        internal const string ThrudhendrPrefab = "MP_Legend_Thrudhendr";
        internal const string HlautvidPrefab = "MP_Legend_Hlautvid";
        internal const string NaudfjotrarPrefab = "MP_Legend_Naudfjotrar";
        internal const string NornahjolPrefab = "MP_Legend_Nornahjol";
        internal const string AllarixHrodvitnirPrefab = "MP_Legend_AllarixHrodvitnir";
        internal const string DraririoValgaldrPrefab = "MP_Legend_DraririoValgaldr";
        internal const string AnimusSkjoldrPrefab = "MP_Legend_AnimusSkjoldr";
        internal const string PellerelVeinTearerPrefab = "MP_Legend_PellerelVeinTearer";
        internal const string WeltetiaWayfinderPrefab = "MP_Legend_WeltetiaWayfinder";
        internal const string UlfhednarHelmPrefab = "MP_Legend_AllarixUlfhednarHelm";
        internal const string UlfhednarChestPrefab = "MP_Legend_AllarixUlfhednarChest";
        internal const string UlfhednarLegsPrefab = "MP_Legend_AllarixUlfhednarLegs";
        internal const string UlfhednarCapePrefab = "MP_Legend_AllarixUlfhednarCape";
        internal const string OdinsGungnirPrefab = "MP_Legend_OdinsGungnir";
        internal const string AlfodrHelmPrefab = "MP_Legend_OdinsAlfodrHelm";
        internal const string AlfodrChestPrefab = "MP_Legend_OdinsAlfodrChest";
        internal const string AlfodrLegsPrefab = "MP_Legend_OdinsAlfodrLegs";
        internal const string AlfodrCapePrefab = "MP_Legend_OdinsAlfodrCape";
        internal const string SkollHatiHelmPrefab = "MP_Legend_DalrotiaSkollHatiHelm";
        internal const string SkollHatiChestPrefab = "MP_Legend_DalrotiaSkollHatiChest";
        internal const string SkollHatiLegsPrefab = "MP_Legend_DalrotiaSkollHatiLegs";
        internal const string SkollHatiCapePrefab = "MP_Legend_DalrotiaSkollHatiCape";
        internal const string JardvordrHelmPrefab = "MP_Legend_ZalrerexJardvordrHelm";
        internal const string JardvordrChestPrefab = "MP_Legend_ZalrerexJardvordrChest";
        internal const string JardvordrLegsPrefab = "MP_Legend_ZalrerexJardvordrLegs";
        internal const string JardvordrCapePrefab = "MP_Legend_ZalrerexJardvordrCape";
        internal const string JardvordrBucklerPrefab = "MP_Legend_ZalrerexJardvordrBuckler";
        internal const string LandeTorPrefab = "MP_Legend_LandeTor";
        internal const string DalretorPrefab = "MP_Legend_Dalretor";
        internal const string TelroriaPrefab = "MP_Legend_Telroria";
        internal const string QuarizaMainPrefab = "MP_Legend_QuarizaMain";
        internal const string QuarizaSecondPrefab = "MP_Legend_QuarizaSecond";
        internal const string XiuhcoatlPrefab = "MP_Legend_Xiuhcoatl";
        internal const string ReapersHarvestPrefab = "MP_Legend_ReapersHarvest";
        internal const string JacksReckoningPrefab = "MP_Legend_JacksReckoning";
        internal const string LanternOfTheLostPrefab = "MP_Legend_LanternOfTheLost";
        internal const string SparkleguardHelmPrefab = "MP_Legend_MelbelioSparkleguardHelm";
        internal const string SparkleguardChestPrefab = "MP_Legend_MelbelioSparkleguardChest";
        internal const string SparkleguardLegsPrefab = "MP_Legend_MelbelioSparkleguardLegs";
        internal const string SparkleguardCapePrefab = "MP_Legend_MelbelioSparkleguardCape";
        internal const string SassbreakerPrefab = "MP_Legend_MelbelioSassbreaker";
        internal const string RegaliaHelmPrefab = "MP_Legend_AdminRegaliaHelm";
        internal const string RegaliaChestPrefab = "MP_Legend_AdminRegaliaChest";
        internal const string RegaliaLegsPrefab = "MP_Legend_AdminRegaliaLegs";
        internal const string RegaliaCapePrefab = "MP_Legend_AdminRegaliaCape";

        /// <summary>
        /// TintIcon passes this to Lerp for each channel. For example, a channel of 1.0 whose pixel
        /// has a grey of 0.5 under a tint channel of 0.8 goes from 1.0 toward 0.4 by 0.55, which
        /// gives 0.67.
        /// </summary>
        private const float IconShare = 0.55f; // how far each pixel of the icon is pulled toward the tint

        /// <summary>
        /// Rich-text colour for the credit line and for the header of the use block in the tooltip.
        /// </summary>
        private const string CreditColour = "#9fc8ff";

        /// <summary>
        /// Rich-text colour for the growth lines, the powers block and the use block body.
        /// </summary>
        private const string PowerColour = "#c9e4ff";
        /// <summary>
        /// Wrapped as a size tag around the powers block, the use block and the item's own
        /// description line.
        /// </summary>
        private const string PowerSize = "90%"; // the powers line, at the description's own 90%

        /// <summary>
        /// Default bundle name used when a legend names none; ModelOf and SpriteOf append ".bundle"
        /// to it, and BundleName is the icon fallback.
        /// </summary>
        internal const string BundleShort = "cysara_legendaries";
        internal const string BundleName = BundleShort + ".bundle";

        /// <summary>
        /// Read through Loot, which counts an unset entry as off.
        /// </summary>
        internal static Synced<bool> InLoot;

        // Newer models swapped in for some of the legendaries, while this is on.
        internal static ConfigEntry<bool> Upgraded;
        /// <summary>
        /// UpgradeOf loads upgraded models from this bundle under names that UpgradeName builds
        /// with this prefix.
        /// </summary>
        internal const string UpgradeBundle = "mp_legends_upgrade.bundle";
        internal const string UpgradePrefix = "MP_LegendModelUpgrade_";

        /// <summary>
        /// UpgradeName only strips this prefix's length, so it relies on every name in
        /// UpgradedModels starting with it, as each listed one does.
        /// </summary>
        private const string ModelPrefix = "MP_LegendModel_";

        /// <summary>
        /// Set at the top of Register so a second call does nothing.
        /// </summary>
        private static bool _made;

        /// <summary>Whether our legends exist at all, which is not whether they can drop.</summary>
        internal static bool Made { get { return _made; } }

        /// <summary>Whether they are allowed into loot.</summary>
        internal static bool Loot { get { return InLoot != null && InLoot.Value; } }

        /// <summary>Every shipped legend, made or not.</summary>
        internal static IEnumerable<Legend> ShippedLegends { get { return Shipped.Values; } }

        /// <summary>Whether the shipped legend of this prefab is a held one.</summary>
        internal static bool IsHeld(string prefab)
        {
            // False for a null or empty name, for a prefab not in Shipped (vault legends included)
            // and for a null entry.
            Legend legend;
            return !string.IsNullOrEmpty(prefab) && Shipped.TryGetValue(prefab, out legend) && legend != null && legend.Held;
        }

        // Looks
        internal const int CullFrom = 5000;      // a model with fewer triangles than this is always drawn
        /// <summary>
        /// FarCull uses CullFrom as the triangle threshold and CullAt as the single LOD's
        /// screen-height cutoff.
        /// </summary>
        internal const float CullAt = 0.012f;    // stops drawing once this fraction of the screen is left

        // The tooltip's powers block is cut to this many lines and letters.
        internal const int TipLines = 12;
        /// <summary>
        /// Fits trims this budget by the length of the "more powers" line whenever lines are
        /// hidden.
        /// </summary>
        internal const int TipLetters = 1000;

        /// <summary>
        /// Local positions Dress gives to the base and tip of the template's "equiped/trail" once a
        /// legend wears its own model.
        /// </summary>
        private static readonly Vector3 TrailBase = new Vector3(0.2f, 0f, 0.8f);
        private static readonly Vector3 TrailTip = new Vector3(0.4f, 0f, 1.42f);
        /// <summary>
        /// Rebuilt by Rebuild in this order: made shipped legends, filled vault slots, then vault
        /// gear that has drops. Find, List, GiveAll and NameOfPrefab all read it.
        /// </summary>
        internal static readonly List<Legend> All = new List<Legend>();
        /// <summary>
        /// Checked first by ModelOf, ahead of the upgrade and the bundles, and keyed by asset name.
        /// </summary>
        internal static readonly Dictionary<string, GameObject> Swapped = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by prefab name. Register fills it; ApplyPack replaces an entry only once its
        /// reforge succeeds, so a failed reforge keeps the old definition.
        /// </summary>
        private static readonly Dictionary<string, Legend> Shipped = new Dictionary<string, Legend>(StringComparer.Ordinal);
        /// <summary>
        /// Asset names that have an upgraded counterpart in UpgradeBundle, used only while Upgraded
        /// is on.
        /// </summary>
        internal static readonly string[] UpgradedModels =
        {
            "MP_LegendModel_Xiuhcoatl",
            "MP_LegendModel_Draugadrottinn",
            "MP_LegendModel_UlfrinnsFang",
            "MP_LegendModel_NightgodsEdge",
            "MP_LegendModel_NightgodsEdgeGreat",
            "MP_LegendModel_SkjaldmeyHringmaekir"
        };
        /// <summary>
        /// Extra turn that Dress applies after the legend's own ModelTurn, and only when the model
        /// it drew is the upgraded one.
        /// </summary>
        private static readonly Dictionary<string, Vector3> UpgradedTurns = new Dictionary<string, Vector3>(StringComparer.Ordinal)
        {
            { "MP_LegendModel_Xiuhcoatl", new Vector3(0f, 180f, 0f) } // the upgraded model faces the other way
        };
        /// <summary>
        /// Keyed by the localization token that sits in the item's m_name. Of depends on it, so
        /// nothing counts as one of ours until Rebuild has run.
        /// </summary>
        private static readonly Dictionary<string, Legend> ByToken = new Dictionary<string, Legend>(StringComparer.Ordinal);
        private static readonly HashSet<string> Told = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Mend adds the prefab here before trying the recipe, so a recipe that fails to add is not
        /// retried either.
        /// </summary>
        private static readonly HashSet<string> Mended = new HashSet<string>(StringComparer.Ordinal); // recipes are put in once, because adding one a second time fails

        internal static readonly Color HaloRed = new Color(1f, 0.1f, 0.08f, 1f);

        // Effect prefabs to borrow a particle material off for the mist.
        private static readonly string[] PuffFrom = { "fx_goblinking_nova", "fx_Fader_Roar", "fx_lightningstaff_charge", "fx_chainlightning_spread" };
        /// <summary>
        /// Keyed "legend id:texture instance id", so each texture is repainted once per legend and
        /// reused on later forges.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Repainted = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Keyed by the source mesh's instance id, so each mesh is doubled once however many models
        /// share it.
        /// </summary>
        private static readonly Dictionary<int, Mesh> Sided = new Dictionary<int, Mesh>();

        /// <summary>Builds the shipped legends, reserves the vault slots and lists everything.</summary>
        internal static void Register()
        {
            // Only the first call builds anything; the flag is set before the work so a re-entrant
            // call also returns.
            if (_made) return;
            _made = true;

            // shipped counts built-in entries with slot 0, and ready counts those whose Make
            // succeeded; both go into the summary log line.
            int ready = 0, shipped = 0;
            List<string> faults = new List<string>();
            foreach (Dictionary<string, object> entry in VaultPack.Builtin())
            {
                // Parse returns null for an entry it cannot read and adds a reason to faults,
                // which are logged together after the loop.
                Legend legend = Parse(entry, "built in", faults);
                // Entries with a nonzero Slot are vault slot definitions handled by VaultSlots,
                // not shipped legends.
                if (legend == null || legend.Slot != 0) continue;
                shipped++;
                // The legend is recorded even when Make fails, so IsHeld and ShippedLegends still
                // know it; Rebuild leaves it out because Made stays null.
                Shipped[legend.Prefab] = legend;
                if (Make(legend)) ready++;
            }
            foreach (string fault in faults)
            {
                Plugin.Log.LogWarning("Supporter legendaries: " + fault + ".");
            }

            // Vault slots and gear are reserved before Rebuild so that it can list them alongside
            // the shipped legends.
            int slots = VaultSlots.Register();
            int gear = VaultGear.Register();

            Rebuild();

            Plugin.Log.LogInfo("Supporter legendaries: " + ready + " of " + shipped + " shipped ready and " + slots + " vault slot(s) and " + gear + " vault gear slot(s) reserved. They drop only while Supporter legendaries in loot is on, and admins can always spawn them by name.");
            // Started last, once the shipped legends exist and every list is built.
            VaultPack.Start();
        }

        /// <summary>Lists everything there is, for the command below and for the lookups by name.</summary>
        internal static void Rebuild()
        {
            // Both lists are cleared and refilled from scratch, so Rebuild can run again after
            // each pack.
            All.Clear();
            ByToken.Clear();

            foreach (Legend legend in Shipped.Values)
            {
                // A shipped legend whose Make failed has no prefab and stays out of All and out of
                // name lookups.
                if (legend.Made == null) continue;
                All.Add(legend);
            }
            foreach (Legend slot in VaultSlots.Filled()) All.Add(slot);

            // The vault's gear that has drops of its own.
            List<Legend> vaultGear = VaultGear.Legends();
            foreach (Legend legend in vaultGear)
            {
                // Vault gear without drops of its own stays out of All, so it is not listed or
                // found by name, but it still gets a token below.
                if (legend.Drops == null || legend.Drops.Length == 0) continue;
                All.Add(legend);
            }

            foreach (Legend legend in All)
            {
                // A later entry with the same token replaces an earlier one in the lookup.
                if (!string.IsNullOrEmpty(legend.Token)) ByToken[legend.Token] = legend;
            }
            foreach (Legend gear in vaultGear)
            {
                // Gear tokens are only added where nothing listed holds that token already, so a
                // listed legend wins a clash.
                if (!string.IsNullOrEmpty(gear.Token) && !ByToken.ContainsKey(gear.Token)) ByToken[gear.Token] = gear;
            }

            // The casts need to know the vault's tier pieces as well as everything listed.
            vaultGear.AddRange(VaultGear.TierLegends());
            List<Legend> known = vaultGear;
            foreach (Legend legend in All)
            {
                if (!known.Contains(legend)) known.Add(legend);
            }
            // These are told only after All and ByToken are complete, since they are handed or may
            // read the finished lists.
            LegendCasts.Allow(known);
            LegendFinds.Rebuild(All);
            VaultWorn.Changed();
            SpearsForward.Apply();
        }

        /// <summary>Assembles one legend on the template the game already has for it. Returns true when it is ready.</summary>
        private static bool Make(Legend legend)
        {
            // The legend prefab may already be registered; cloning it again under the same
            // name would fail, so the one there is gets reused.
            GameObject restored = PrefabManager.Instance.GetPrefab(legend.Prefab);
            // The reused prefab is taken as ready without forging, so it keeps whatever definition
            // it already carries.
            if (restored != null)
            {
                legend.Made = restored;
                return true;
            }

            GameObject template = PrefabManager.Instance.GetPrefab(legend.Base);
            ItemDrop templateItem = template != null ? template.GetComponent<ItemDrop>() : null;
            // A missing template, item or shared data means there is nothing to clone from; the
            // legend is skipped and Register logs it as not ready.
            if (templateItem == null || templateItem.m_itemData == null || templateItem.m_itemData.m_shared == null)
            {
                Plugin.Log.LogWarning("Supporter legendaries: the game has no " + legend.Base + " to shape " + legend.Prefab + " from, so it is left out. Everything else is unaffected.");
                return false;
            }

            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(legend.Prefab, template);
            if (prefab == null)
            {
                Plugin.Log.LogWarning("Supporter legendaries: " + legend.Prefab + " could not be cloned from " + legend.Base + ", so it is left out.");
                return false;
            }

            // The copy may share its shared data with the original, so it gets its own
            // to write into, and the original item stays untouched.
            ItemDrop prefabItem = prefab.GetComponent<ItemDrop>();
            if (ReferenceEquals(prefabItem.m_itemData.m_shared, templateItem.m_itemData.m_shared))
            {
                // RedOne.Apart is expected to give separate shared data; null means it could not,
                // and the legend is dropped rather than writing into the template's data.
                ItemDrop.ItemData.SharedData own = RedOne.Apart(prefabItem.m_itemData.m_shared);
                if (own == null)
                {
                    Plugin.Log.LogWarning("Supporter legendaries: " + legend.Prefab + " shares its data with " + legend.Base + " and a copy could not be made, so it is left out rather than changing " + legend.Base + ".");
                    return false;
                }
                prefabItem.m_itemData.m_shared = own;
            }

            // fresh is true for a brand-new clone, so Forged skips Rebody and Refill. A null
            // result means the forge failed and was already logged.
            string made = Forge(prefab, legend, true);
            if (made == null) return false;

            // Registering with ItemManager is what lets a dropped copy be found again by its
            // prefab name.
            if (!ItemManager.Instance.AddItem(new CustomItem(prefab, false)))
            {
                Plugin.Log.LogWarning("Supporter legendaries: " + legend.Prefab + " could not be added to the game's item list, so it will not survive being dropped.");
                return false;
            }

            // The repair recipe is added only after the item itself is registered.
            Mend(legend);
            Plugin.Log.LogInfo(made);
            return true;
        }

        /// <summary>
        /// Writes a legend's name, icon, kit and weapon balance onto a copy
        /// that already carries a template's render tree. Returns the line
        /// to log, or null when it could not be done.
        /// </summary>
        internal static string Forge(GameObject prefab, Legend legend, bool fresh)
        {
            // BeginForge and EndForge bracket the work in try/finally, so EndForge runs even when
            // Forged returns null or throws.
            LegendWaking.BeginForge();
            try { return Forged(prefab, legend, fresh); }
            finally { LegendWaking.EndForge(); }
        }

        private static string Forged(GameObject prefab, Legend legend, bool fresh)
        {
            // The template is looked up again here because ApplyPack also forges an existing
            // prefab whose Base may differ from before.
            GameObject template = PrefabManager.Instance.GetPrefab(legend.Base);
            ItemDrop templateItem = template != null ? template.GetComponent<ItemDrop>() : null;
            ItemDrop prefabItem = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (templateItem == null || templateItem.m_itemData == null || templateItem.m_itemData.m_shared == null ||
                prefabItem == null || prefabItem.m_itemData == null)
            {
                Plugin.Log.LogWarning("Supporter legendaries: the game has no " + legend.Base + " to shape " + legend.Prefab + " from, so it is left as it was.");
                return null;
            }
            // A copy with no shared data gets an empty one, so every later write has a target.
            if (prefabItem.m_itemData.m_shared == null) prefabItem.m_itemData.m_shared = new ItemDrop.ItemData.SharedData();
            ItemDrop.ItemData.SharedData shared = prefabItem.m_itemData.m_shared;
            if (!fresh)
            {
                // A copy forged before gets its body back on the template and its shared
                // data refilled from the template before the new definition goes on.
                if (!VaultSlots.Rebody(prefab, template)) return null;
                Refill(shared, templateItem.m_itemData.m_shared);
            }

            // Clears what LegendPowers held for this shared data before Arm puts the new
            // definition's powers on it again.
            LegendPowers.Forget(shared);

            legend.Token = Loc.Token(legend.NameKey);
            // Plain legends get kind -1, so no elemental kind is added by that route; Temper may
            // still pick one from Element when the weapon deals nothing.
            legend.Kind = legend.Plain ? -1 : LootRarity.KindIndex(legend.Element);
            shared.m_name = legend.Token;
            shared.m_description = Loc.Token(legend.DescKey);
            prefabItem.m_itemData.m_dropPrefab = prefab; // a drop picks up this one, not the game's

            // Temper runs before durability is set, so the current durability equals the raised
            // maximum and the item starts fully repaired.
            string stats = Temper(shared, legend);

            prefabItem.m_itemData.m_durability = shared.m_maxDurability;

            // A model the legend brings along is taken over the copy's own, and the
            // recolour runs only on a copy left wearing the template's render tree.
            legend.Shaped = Dress(prefab, legend);
            string hold = LegendStaffHold.Stand(shared, legend);
            // Recolour only runs when Dress did not put a model on, since the tints are meant for
            // the template's own materials.
            int recoloured = legend.Shaped ? 0 : Recolour(prefab, legend.Tints);
            // The || short-circuits, so the template's icons are tinted only when the legend
            // brings no icon of its own or it cannot be found.
            bool ownIcon = OwnIcon(shared, legend) || TintIcons(shared, legend.Tints);

            // Each Arm or Forge call returns text that is appended to the log line, and an empty
            // return adds nothing.
            string kit = LegendPowers.Arm(shared, legend) + StormwingPowers.Arm(shared, legend) + LegendLibrary.Forge(prefab, shared, legend);

            // Made is set only after every step has run, which is what Rebuild and ApplyPack test.
            legend.Made = prefab;
            return "Supporter legendaries: " + legend.Prefab + " is " + legend.NameEnglish + " (" + legend.Origin + ") for " + legend.Supporter + ", built on " + legend.Base + " at " + legend.Tier.Name + ": " + stats + (legend.Shaped ? ", wearing its own model " + legend.Model : ", " + recoloured + " material(s) recoloured") + hold + (ownIcon ? ", with its own icon" : ", icon kept as the game's") + kit + ".";
        }

        /// <summary>Puts shared data back to what the template's is, with attacks, modifiers and icons of its own.</summary>
        internal static void Refill(ItemDrop.ItemData.SharedData target, ItemDrop.ItemData.SharedData source)
        {
            // Every writable instance field, public or not, is copied by reflection; readonly and
            // constant fields are skipped. Reference fields are copied as references, so the
            // lists, arrays and attacks are replaced below.
            foreach (FieldInfo field in typeof(ItemDrop.ItemData.SharedData).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (field == null || field.IsStatic || field.IsLiteral || field.IsInitOnly) continue;
                field.SetValue(target, field.GetValue(source));
            }
            ItemDrop.ItemData.ItemType goneType; ItemDrop.ItemData.AnimationState goneState; Attack goneAttack, goneSecondary;
            // AsMade gives the type, animation state and attacks the template had when it was
            // made, and those are used rather than the source's current values.
            TwoHandsAsOne.AsMade(source, out goneType, out goneState, out goneAttack, out goneSecondary);
            target.m_itemType = goneType;
            target.m_animationState = goneState;
            // The attacks are copied rather than shared, so a later change to the copy
            // does not reach the template.
            target.m_attack = goneAttack != null ? goneAttack.Clone() : null;
            target.m_secondaryAttack = goneSecondary != null ? goneSecondary.Clone() : null;
            // A fresh list and a cloned array keep later edits on the legend from reaching the
            // template's modifiers and icons.
            target.m_damageModifiers = source.m_damageModifiers != null ? new List<HitData.DamageModPair>(source.m_damageModifiers) : new List<HitData.DamageModPair>();
            target.m_icons = source.m_icons != null ? (Sprite[])source.m_icons.Clone() : new Sprite[0];
        }

        /// <summary>Puts the tier's numbers into the shared data, and returns them as a line for the log.</summary>
        private static string Temper(ItemDrop.ItemData.SharedData shared, Legend legend)
        {
            // The damage set is edited as a local copy and written back to shared data near the
            // end.
            HitData.DamageTypes damages = shared.m_damages;

            // The weapon is scaled to the tier's physical total where its own
            // numbers are a base to scale, and otherwise has the total given to
            // it as blunt.
            float matching = Mathf.Max(damages.m_blunt, Mathf.Max(damages.m_slash, damages.m_pierce));
            // For example, a template with slash 60 and pierce 10 and a tier Physical of 120 has
            // matching 60 and scale 2, giving slash 120 and pierce 20. A negative Physical leaves
            // scale at 1, so the template's numbers stay.
            float scale = matching > 0f && legend.Tier.Physical >= 0f ? legend.Tier.Physical / matching : 1f;
            damages.m_blunt = Mathf.Round(damages.m_blunt * scale);
            damages.m_slash = Mathf.Round(damages.m_slash * scale);
            damages.m_pierce = Mathf.Round(damages.m_pierce * scale);
            // A positive tier Chop replaces chop outright; otherwise chop is scaled with the rest.
            damages.m_chop = legend.Tier.Chop > 0f ? legend.Tier.Chop : Mathf.Round(damages.m_chop * scale);
            damages.m_pickaxe = Mathf.Round(damages.m_pickaxe * scale);
            // A weapon with no physical damage at all, where scale stayed 1, gets the tier's whole
            // physical total as blunt.
            if (matching <= 0f && legend.Tier.Physical > 0f) damages.m_blunt = legend.Tier.Physical;

            // One element at the tier's number.
            int kind = legend.Kind >= 0 || damages.GetTotalDamage() > 0f ? legend.Kind : LootRarity.KindIndex(legend.Element);
            if (kind >= 0 && legend.Tier.Element > 0f) LootRarity.AddKind(ref damages, kind, legend.Tier.Element);

            // With no element, the tier's element goes on as a bite instead.
            if (kind < 0 && !string.IsNullOrEmpty(legend.Tier.Into) && legend.Tier.Element > 0f)
            {
                damages.Add(LegendKit.Bite(LegendDefinitions.Bite(legend.Tier.Into, HitData.DamageType.Spirit), legend.Tier.Element), 1);
            }

            shared.m_damages = damages;
            // Quality is pinned at 1 so there is nothing to upgrade. Durability and block power
            // are only raised to the tier's numbers, never lowered below the template's.
            shared.m_maxQuality = 1;
            shared.m_maxDurability = Mathf.Max(shared.m_maxDurability, legend.Tier.Durability);
            shared.m_blockPower = Mathf.Max(shared.m_blockPower, legend.Tier.Block);
            shared.m_canBeReparied = true;

            // The secondary attack keeps its cost relative to the primary one.
            if (legend.Tier.Stamina > 0f && shared.m_attack != null)
            {
                float primary = shared.m_attack.m_attackStamina;
                float secondary = shared.m_secondaryAttack != null ? shared.m_secondaryAttack.m_attackStamina : 0f;
                // For example, primary 10 and secondary 25 give a ratio of 2.5; with a tier
                // stamina of 14 the secondary costs 35. The ratio is clamped to 1 through 4, and
                // defaults to 2 when either cost is missing or zero.
                float ratio = primary > 0f && secondary > 0f ? Mathf.Clamp(secondary / primary, 1f, 4f) : 2f;
                shared.m_attack.m_attackStamina = legend.Tier.Stamina;
                if (shared.m_secondaryAttack != null) shared.m_secondaryAttack.m_attackStamina = legend.Tier.Stamina * ratio;
            }
            // Negative tier numbers mean "keep the template's" for these fields; movement uses NaN
            // for the same purpose, since a negative movement is a real value.
            if (legend.Tier.BlockForce >= 0f) shared.m_deflectionForce = legend.Tier.BlockForce;
            if (legend.Tier.Parry >= 0f) shared.m_timedBlockBonus = legend.Tier.Parry;
            if (legend.Tier.Weight >= 0f) shared.m_weight = legend.Tier.Weight;
            if (!float.IsNaN(legend.Tier.Movement)) shared.m_movementModifier = legend.Tier.Movement;
            if (legend.Tier.Knockback >= 0f) shared.m_attackForce = legend.Tier.Knockback;
            if (legend.Tier.Armor >= 0f)
            {
                shared.m_armor = legend.Tier.Armor;
                // Armour per level is zeroed so quality cannot add to the tier's armour.
                shared.m_armorPerLevel = 0f;
            }

            StringBuilder line = new StringBuilder();
            // Worn legends log their armour, weight and durability; everything else logs damage,
            // chop, durability and blocking.
            if (legend.Worn)
            {
                line.Append("armour ");
                line.Append(Mathf.RoundToInt(shared.m_armor).ToString(CultureInfo.InvariantCulture));
                line.Append(" when grown, weight ");
                line.Append(shared.m_weight.ToString("0.#", CultureInfo.InvariantCulture));
                line.Append(", durability ");
                line.Append(Mathf.RoundToInt(shared.m_maxDurability).ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                line.Append(Mathf.RoundToInt(damages.m_slash + damages.m_blunt + damages.m_pierce).ToString(CultureInfo.InvariantCulture));
                line.Append(" physical, ");
                // The element logged is the tier's number, whether it went on as a kind, as a bite
                // or not at all.
                line.Append(Mathf.RoundToInt(legend.Tier.Element).ToString(CultureInfo.InvariantCulture));
                line.Append(' ');
                line.Append(legend.Element.ToString().ToLowerInvariant());
                line.Append(", ");
                line.Append(Mathf.RoundToInt(damages.m_chop).ToString(CultureInfo.InvariantCulture));
                line.Append(" chop, durability ");
                line.Append(Mathf.RoundToInt(shared.m_maxDurability).ToString(CultureInfo.InvariantCulture));
                line.Append(", block ");
                line.Append(Mathf.RoundToInt(shared.m_blockPower).ToString(CultureInfo.InvariantCulture));
                line.Append(", block force ");
                line.Append(Mathf.RoundToInt(shared.m_deflectionForce).ToString(CultureInfo.InvariantCulture));
                line.Append(", parry ");
                line.Append(shared.m_timedBlockBonus.ToString("0.##", CultureInfo.InvariantCulture));
            }
            return line.ToString();
        }

        /// <summary>The prefab a model asset is drawn from: a swapped-in model first, then an upgraded one, then the vault's bundle or the named bundle (the legendaries bundle by default).</summary>
        internal static GameObject ModelOf(string bundle, string asset)
        {
            // A null or empty asset has no model at all.
            if (string.IsNullOrEmpty(asset)) return null;
            GameObject swapped;
            if (Swapped.Count > 0 && Swapped.TryGetValue(asset, out swapped) && swapped != null) return swapped;
            GameObject upgraded = UpgradeOf(asset);
            if (upgraded != null) return upgraded;
            if (VaultPack.IsVaultBundle(bundle)) return VaultPack.Prefab(bundle, asset);
            // With no bundle named, this loads from "cysara_legendaries.bundle"; otherwise from
            // the named bundle with ".bundle" appended.
            return Bundles.Prefab((string.IsNullOrEmpty(bundle) ? BundleShort : bundle) + ".bundle", asset);
        }

        internal static string UpgradeName(string asset)
        {
            if (string.IsNullOrEmpty(asset)) return null;
            if (Array.IndexOf(UpgradedModels, asset) < 0) return null;
            // For example, "MP_LegendModel_Xiuhcoatl" becomes "MP_LegendModelUpgrade_Xiuhcoatl".
            // Names not in UpgradedModels get null, so they never look in the upgrade bundle.
            return UpgradePrefix + asset.Substring(ModelPrefix.Length);
        }

        internal static GameObject UpgradeOf(string asset)
        {
            // Null when the setting is not bound yet or is off, so ModelOf falls through to the
            // normal bundles.
            if (Upgraded == null || !Upgraded.Value) return null;
            string updated = UpgradeName(asset);
            return updated == null ? null : Bundles.Prefab(UpgradeBundle, updated);
        }

        /// <summary>An icon out of a bundle the way <see cref="ModelOf"/> names its models, falling back to the legendaries bundle.</summary>
        internal static Sprite SpriteOf(string bundle, string asset)
        {
            if (string.IsNullOrEmpty(asset)) return null;
            if (VaultPack.IsVaultBundle(bundle))
            {
                // A headless process gets no vault sprites at all.
                if (VaultPack.Headless) return null;
                Sprite vault = VaultPack.Sprite(bundle, asset);
                // A vault bundle missing the icon falls back to the legendaries bundle.
                return vault != null ? vault : Bundles.Sprite(BundleName, asset);
            }
            string name = (string.IsNullOrEmpty(bundle) ? BundleShort : bundle) + ".bundle";
            // A named bundle that lacks the asset falls back to the legendaries bundle, but only
            // when that bundle holds it; otherwise the named bundle is asked anyway.
            return name != BundleName && !Bundles.Holds(name, asset) && Bundles.Holds(BundleName, asset) ? Bundles.Sprite(BundleName, asset) : Bundles.Sprite(name, asset);
        }

        private static Material Puff()
        {
            // Effects are tried in PuffFrom order, and the first particle renderer with a material
            // wins.
            for (int i = 0; i < PuffFrom.Length; i++)
            {
                GameObject effect = PrefabManager.Instance.GetPrefab(PuffFrom[i]);
                if (effect == null) continue;
                foreach (ParticleSystemRenderer renderer in effect.GetComponentsInChildren<ParticleSystemRenderer>(true))
                {
                    // The effect prefab's own shared material is returned; Mist clones it before
                    // changing any colour.
                    if (renderer != null && renderer.sharedMaterial != null) return renderer.sharedMaterial;
                }
            }
            return null;
        }

        /// <summary>
        /// The worn piece's lamp: a point light with no shadows.
        /// </summary>
        internal static void Lamp(GameObject worn)
        {
            GameObject lamp = new GameObject("MP_LegendLamp");
            lamp.transform.SetParent(worn.transform, false);
            lamp.transform.localPosition = Vector3.zero;

            // FxCalm.Calm is applied to the new Light before it is configured, and LegendFx.Far is
            // applied to it last.
            Light light = FxCalm.Calm(lamp.AddComponent<Light>());
            light.type = LightType.Point;
            light.color = new Color(1f, 0.1f, 0.08f);
            light.range = 4.5f;
            light.intensity = 2f;
            light.shadows = LightShadows.None;
            light.renderMode = LightRenderMode.ForcePixel;
            // The lamp takes the worn object's layer so it sits on the same layer as the rest of
            // it.
            lamp.layer = worn.layer;
            LegendFx.Far(light);
        }

        /// <summary>
        /// A soft red cloud kept around the worn model and sized to it.
        /// </summary>
        internal static void Mist(GameObject worn)
        {
            // The box is measured in world space from renderer bounds; "any" stays true until the
            // first non-particle renderer replaces the starting box.
            Bounds box = new Bounds(worn.transform.position, Vector3.zero);
            bool any = true;
            foreach (Renderer renderer in worn.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null || renderer is ParticleSystemRenderer) continue;
                if (any) { box = renderer.bounds; any = false; }
                else box.Encapsulate(renderer.bounds);
            }
            // A model with no mesh renderers gets no mist.
            if (any) return;
            // For example, a model whose longest side is 1.5 m gets puffs of max(0.4, 0.39) = 0.4,
            // an emitter box 0.24 by 0.24 by 0.93, and an offset of 0.63 along z.
            float size = Mathf.Max(box.size.x, Mathf.Max(box.size.y, box.size.z));

            GameObject mist = new GameObject("MP_LegendMist");
            mist.transform.SetParent(worn.transform, false);
            mist.transform.localPosition = Vector3.zero;
            mist.transform.localRotation = Quaternion.identity;
            ParticleSystem particles = FxCalm.Calm(mist.AddComponent<ParticleSystem>());
            ParticleSystem.MainModule main = particles.main;
            main.loop = true;
            main.playOnAwake = true;
            main.startLifetime = 2.4f;
            main.startSpeed = 0.1f;
            main.startSize = Mathf.Max(0.4f, size * 0.26f);
            main.startColor = new Color(0.85f, 0.04f, 0.08f, 0.85f);
            // World simulation space leaves the puffs behind where they were emitted instead of
            // dragging them with the moving model.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // At 30 per second for 2.4 seconds, about 72 puffs are alive at once, just under this
            // cap of 80.
            main.maxParticles = 80;
            ParticleSystem.EmissionModule emission = particles.emission;
            emission.rateOverTime = 30f;
            ParticleSystem.ShapeModule shape = particles.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(size * 0.16f, size * 0.16f, size * 0.62f);
            shape.position = new Vector3(0f, 0f, size * 0.42f);
            ParticleSystem.ColorOverLifetimeModule fade = particles.colorOverLifetime;
            fade.enabled = true;
            Gradient cloud = new Gradient();
            // Each puff fades in to 0.9 alpha by 30% of its life and out to nothing at its end,
            // while its colour darkens.
            cloud.SetKeys(
                new[] { new GradientColorKey(new Color(0.62f, 0.02f, 0.06f), 0f), new GradientColorKey(new Color(0.1f, 0f, 0.1f), 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.9f, 0.3f), new GradientAlphaKey(0f, 1f) });
            fade.color = new ParticleSystem.MinMaxGradient(cloud);

            ParticleSystemRenderer puffs = mist.GetComponent<ParticleSystemRenderer>();
            Material borrowed = Puff();
            // With no borrowed material the renderer keeps whatever it had, and the detail log
            // reports which shader, if any, the mist is drawn with.
            if (borrowed != null)
            {
                // The borrowed material is copied so the effect prefab it came from keeps its
                // colours.
                Material shared = new Material(borrowed);
                shared.name = "MP_LegendMist";
                foreach (string property in new[] { "_Color", "_TintColor", "_EmissionColor" })
                {
                    if (shared.HasProperty(property)) shared.SetColor(property, new Color(0.95f, 0.04f, 0.09f, 0.9f));
                }
                puffs.sharedMaterial = shared;
            }
            puffs.renderMode = ParticleSystemRenderMode.Billboard;
            mist.layer = worn.layer;
            Plugin.Detail("Supporter legendaries: the mist is drawn on " + (puffs.sharedMaterial != null && puffs.sharedMaterial.shader != null ? puffs.sharedMaterial.shader.name : "nothing") + ", box " + box.size.ToString("F2") + ".");
            puffs.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            puffs.receiveShadows = false;
        }

        /// <summary>The rarity shell around the model (or around the parts the legend names), and its lit materials.</summary>
        private static void Halo(GameObject worn, Legend legend)
        {
            if (worn == null) return;
            List<GameObject> shells = new List<GameObject>();
            // Named parts are matched by exact transform name, and each match is wrapped with the
            // colour given for that name; with no named parts the whole model is wrapped in the
            // halo colour.
            if (legend.HaloParts.Count > 0)
            {
                foreach (Transform part in worn.GetComponentsInChildren<Transform>(true))
                {
                    foreach (KeyValuePair<string, Color> wanted in legend.HaloParts)
                    {
                        if (part.name == wanted.Key) RarityShell.Wrap(part.gameObject, legend.Step, wanted.Value, shells);
                    }
                }
            }
            else
            {
                RarityShell.Wrap(worn, legend.Step, legend.HaloColour, shells);
            }

            int lit = 0;
            Color glow = legend.Lit;
            // A lit colour with zero alpha means no emission pass, so no renderers are visited.
            Renderer[] renderers = glow.a > 0f ? worn.GetComponentsInChildren<Renderer>(true) : new Renderer[0];
            foreach (Renderer renderer in renderers)
            {
                if (LegendLit.Skipped(renderer)) continue;
                // Reading renderer.materials gives this renderer its own material instances, so
                // the emission written here does not reach other models sharing the originals.
                Material[] materials = renderer.materials;
                for (int i = 0; i < materials.Length; i++)
                {
                    if (materials[i] == null || !materials[i].HasProperty("_EmissionColor")) continue;
                    materials[i].EnableKeyword("_EMISSION");
                    materials[i].globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                    // The glow is the lit colour times the legend's strength, passed through
                    // FxCalm.Emit together with the material before it is written.
                    materials[i].SetColor("_EmissionColor", FxCalm.Emit(glow * legend.LitStrength, materials[i], 2));
                    lit++;
                }
                renderer.materials = materials;
            }
            Plugin.Detail("Supporter legendaries: " + legend.Prefab + " wears " + shells.Count + " shell(s) and " + lit + " lit material(s).");
        }

        /// <summary>Puts the legend's own model in place of the copy's, with the copy's effects moved onto it. Returns whether it did.</summary>
        private static bool Dress(GameObject copy, Legend legend)
        {
            // No model, or a vault model in a headless process, returns false so Forged recolours
            // the template's own parts instead.
            if (string.IsNullOrEmpty(legend.Model) || (VaultPack.Headless && VaultPack.IsVaultBundle(legend.ModelBundle))) return false;

            GameObject model = ModelOf(legend.ModelBundle, legend.Model);
            // The template's visible parts live under its "attach" child, and everything here is
            // placed under it.
            Transform attach = copy.transform.Find("attach");
            if (model == null || attach == null)
            {
                Plugin.Log.LogWarning("Supporter legendaries: " + legend.Prefab + " could not find its own model " + legend.Model + ", so it wears a recoloured " + legend.Base + " instead.");
                return false;
            }

            int removed = 0;
            Bounds was;
            // The old model is measured before its parts are removed, so Reseat can map each
            // effect from the old box onto the new one.
            bool measured = Measure(attach, attach, out was);
            // Mesh renderers and their mesh filters are destroyed; particle systems and lights
            // stay behind as the effects to reseat.
            foreach (Renderer renderer in attach.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null || renderer is ParticleSystemRenderer) continue;
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                UnityEngine.Object.DestroyImmediate(renderer);
                if (filter != null) UnityEngine.Object.DestroyImmediate(filter);
                removed++;
            }

            GameObject made = UnityEngine.Object.Instantiate(model, attach, false);
            made.name = legend.Model;
            made.transform.localPosition = Vector3.zero;
            // The upgrade turn is applied only when the chosen model is what UpgradeOf gives for
            // this asset and that asset has an entry in UpgradedTurns.
            bool turned = model == UpgradeOf(legend.Model) && UpgradedTurns.ContainsKey(legend.Model);
            // The legend's own turn is applied first and the upgrade turn after it.
            made.transform.localRotation = turned ? Quaternion.Euler(legend.ModelTurn) * Quaternion.Euler(UpgradedTurns[legend.Model]) : Quaternion.Euler(legend.ModelTurn);
            made.transform.localScale = Vector3.one;
            // Nested LOD groups are cleared before sizing, doubling and FarCull look at the model.
            OneLodGroup(made);
            // Meshes are doubled to both sides only for legends that ask for it.
            int sided = legend.ModelBothSides ? BothSides(made) : 0;
            string sized = Sized(attach, made, legend) + (sided > 0 ? ", " + sided + " mesh(es) drawn from both sides" : "");

            // The second shape a changing weapon takes, put beside the first and hidden.
            if (legend.Form != null && !string.IsNullOrEmpty(legend.Form.Model))
            {
                GameObject formModel = ModelOf(legend.ModelBundle, legend.Form.Model);
                if (formModel == null)
                {
                    Plugin.Log.LogWarning("Supporter legendaries: " + legend.Prefab + " has no " + legend.Form.Model + " to change into, so it keeps one shape.");
                }
                else
                {
                    GameObject form = UnityEngine.Object.Instantiate(formModel, attach, false);
                    form.name = legend.Form.Model;
                    form.transform.localPosition = Vector3.zero;
                    form.transform.localRotation = Quaternion.identity;
                    form.transform.localScale = Vector3.one;
                    OneLodGroup(form);
                    Painted(form, legend);
                    foreach (Transform part in form.GetComponentsInChildren<Transform>(true)) part.gameObject.layer = attach.gameObject.layer;
                    if (legend.Halo) Halo(form, legend);
                    form.SetActive(false);
                }
            }

            // Every part of the new model takes the attach point's layer.
            foreach (Transform part in made.GetComponentsInChildren<Transform>(true)) part.gameObject.layer = attach.gameObject.layer;
            Bounds now;
            // Effects are moved only when both the old and the new model could be measured;
            // otherwise they stay where they were.
            int moved = measured && Measure(attach, made.transform, out now) ? Reseat(attach, made.transform, was, now) : 0;
            // Calming skips anything inside the new model or inside the second form, so only the
            // template's own effects are dimmed.
            int calmed = Calmed(attach, made.transform, legend);
            if (legend.Halo) Halo(made, legend);
            AnimusSkjoldr.Dress(legend, made);
            // FarCull only adds a group when the model has none and is heavy enough; a zero result
            // means nothing was added.
            int triangles = FarCull(made);
            if (triangles > 0)
            {
                Plugin.Detail("Supporter legendaries: " + legend.Prefab + " has " + triangles + " triangles, so it stops drawing when it is a speck on screen.");
            }

            // The template's trail is re-aimed to fixed points only when both its base and tip
            // exist.
            Transform trail = attach.Find("equiped/trail");
            Transform trailBase = trail != null ? trail.Find("base") : null;
            Transform trailTip = trail != null ? trail.Find("tip") : null;
            if (trailBase != null && trailTip != null)
            {
                trailBase.localPosition = TrailBase;
                trailTip.localPosition = TrailTip;
            }

            Plugin.Detail("Supporter legendaries: " + legend.Prefab + " wears " + legend.Model + " from the legendaries bundle" + sized
                + ", with " + removed + " of " + legend.Base + "'s own part(s) taken off and " + moved + " of its own effect(s) moved onto the new model"
                + (calmed > 0 ? ", " + calmed + " of them made smaller and quieter" : "")
                + (legend.ModelTurn != Vector3.zero ? ", turned " + legend.ModelTurn + " so its head points where " + legend.Base + "'s does" : "")
                + (turned ? ", and its newer model turned " + UpgradedTurns[legend.Model] + " to point the same way." : "."));
            return true;
        }

        /// <summary>Scales the model to the legend's length, paints it, and returns what was done as a line.</summary>
        private static string Sized(Transform attach, GameObject made, Legend legend)
        {
            string sized = "";
            Bounds box;
            // A length of zero or less leaves the model at its own scale, and only painting is
            // done.
            if (legend.ModelLength > 0f && Measure(attach, made.transform, out box))
            {
                // The box is measured in the attach point's space and then multiplied by the
                // attach point's scale, so the length is in the same units as ModelLength.
                Vector3 size = Vector3.Scale(box.size, attach.localScale);
                float length = Mathf.Max(Mathf.Abs(size.x), Mathf.Max(Mathf.Abs(size.y), Mathf.Abs(size.z)));
                if (length > 0.01f)
                {
                    // For example, a longest side of 0.8 m with a ModelLength of 1.6 gives scale
                    // 2; a ModelLength of 4 would give 5, which is clamped to 3.
                    float scale = Mathf.Clamp(legend.ModelLength / length, 0.2f, 3f);
                    made.transform.localScale = Vector3.one * scale;
                    sized = ", sized from " + length.ToString("F2") + " m to " + (length * scale).ToString("F2") + " m long";
                }
            }
            // Painting runs whether or not the model was resized.
            return sized + Painted(made, legend);
        }

        /// <summary>A copy of a texture with its darkest parts pulled toward the legend's dark colour and its palest toward its pale one.</summary>
        private static Texture Repaint(Texture from, Legend legend)
        {
            // Without a dark or pale colour, or with no graphics device, the original texture is
            // returned unchanged.
            if (from == null || (legend.ModelDark.a <= 0f && legend.ModelPale.a <= 0f) || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return from;

            string key = legend.Id + ":" + from.GetInstanceID();
            Texture2D done;
            if (Repainted.TryGetValue(key, out done) && done != null) return done;

            // The texture is blitted through a temporary render texture and read back, and the
            // previous active render texture is put back before the temporary one is released.
            RenderTexture temporary = RenderTexture.GetTemporary(from.width, from.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            RenderTexture active = RenderTexture.active;
            Graphics.Blit(from, temporary);
            RenderTexture.active = temporary;
            // The copy is made with mipmaps; Apply(true, true) at the end rebuilds them and
            // releases the CPU-side pixels.
            Texture2D copy = new Texture2D(from.width, from.height, TextureFormat.RGBA32, true);
            copy.ReadPixels(new Rect(0f, 0f, from.width, from.height), 0, 0);
            RenderTexture.active = active;
            RenderTexture.ReleaseTemporary(temporary);

            Color32[] pixels = copy.GetPixels32();
            int width = from.width;
            Color dark = legend.ModelDark;
            Color pale = legend.ModelPale;
            for (int i = 0; i < pixels.Length; i++)
            {
                Color32 pixel = pixels[i];
                float r = pixel.r / 255f;
                float g = pixel.g / 255f;
                float b = pixel.b / 255f;
                float max = Mathf.Max(r, Mathf.Max(g, b));
                float min = Mathf.Min(r, Mathf.Min(g, b));
                // The noise, a fraction from 0 up to 1, depends only on the pixel's column and on
                // which band of 48 rows it falls in, so rows within one band share it.
                int x = i % width;
                int band = i / width / 48;
                float seed = Mathf.Sin(x * 12.9898f + band * 78.233f) * 43758.547f;
                float noise = seed - Mathf.Floor(seed);
                // Dark branch: the share ramps from 0 at a brightest channel of 0.22 to 1 at 0.10.
                // For example, max 0.16 gives share 0.5 and a shade between 1.032 and 1.2
                // depending on the noise.
                if (dark.a > 0f && max < 0.22f)
                {
                    float share = Mathf.Clamp01((0.22f - max) / 0.12f);
                    float shade = (0.8f + 2.5f * max) * (0.86f + 0.14f * noise);
                    r = Mathf.Lerp(r, dark.r * shade, share);
                    g = Mathf.Lerp(g, dark.g * shade, share);
                    b = Mathf.Lerp(b, dark.b * shade, share);
                }
                else if (pale.a > 0f && min > 0.7f && r >= b)
                {
                    // For example, (0.9, 0.88, 0.85) has min 0.85, giving a first factor of 1, and
                    // a spread of 0.05, giving 0.5, so the share is 0.5.
                    float share = Mathf.Clamp01((min - 0.7f) / 0.1f) * Mathf.Clamp01(1f - (max - min) / 0.1f);
                    float shade = 0.62f + 0.38f * noise;
                    r = Mathf.Lerp(r, r * pale.r * shade, share);
                    g = Mathf.Lerp(g, g * pale.g * shade, share);
                    b = Mathf.Lerp(b, b * pale.b * shade, share);
                }
                // Channels are clamped back into range and the alpha is kept as it was.
                pixels[i] = new Color32((byte)Mathf.RoundToInt(Mathf.Clamp01(r) * 255f), (byte)Mathf.RoundToInt(Mathf.Clamp01(g) * 255f), (byte)Mathf.RoundToInt(Mathf.Clamp01(b) * 255f), pixel.a);
            }
            copy.SetPixels32(pixels);
            copy.name = from.name + "_Repainted";
            copy.wrapMode = from.wrapMode;
            copy.filterMode = from.filterMode;
            copy.anisoLevel = from.anisoLevel;
            copy.Apply(true, true);
            Repainted[key] = copy;
            return copy;
        }

        /// <summary>Gives the model's materials the legend's lift, repaint and matte finish, and returns what was done as a line.</summary>
        private static string Painted(GameObject made, Legend legend)
        {
            bool repaint = legend.ModelDark.a > 0f || legend.ModelPale.a > 0f;
            // A white lift, no matte and no repaint leave the materials as they are and add
            // nothing to the log line.
            if (legend.ModelLift == Color.white && !legend.ModelMatte && !repaint) return "";

            int lifted = 0;
            foreach (Renderer renderer in made.GetComponentsInChildren<Renderer>(true))
            {
                if (LegendLit.Skipped(renderer)) continue;
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    if (materials[i] == null) continue;
                    // Each shared material is copied before it is changed, so the bundle's
                    // originals and other models using them stay as they were.
                    Material own = new Material(materials[i]);
                    own.name = materials[i].name + "_Lifted";
                    if (repaint && own.HasProperty("_MainTex")) own.SetTexture("_MainTex", Repaint(own.GetTexture("_MainTex"), legend));
                    if (own.HasProperty("_Color"))
                    {
                        Color colour = own.GetColor("_Color");
                        // The base colour is multiplied channel by channel by the lift, keeping
                        // its alpha.
                        own.SetColor("_Color", new Color(colour.r * legend.ModelLift.r, colour.g * legend.ModelLift.g, colour.b * legend.ModelLift.b, colour.a));
                    }
                    if (legend.ModelMatte) Matte(own);
                    materials[i] = own;
                    lifted++;
                }
                renderer.sharedMaterials = materials;
            }
            return ", " + lifted + " material(s)" + (repaint ? " repainted and" : "") + " lifted " + legend.ModelLift.r.ToString("F2") + " " + legend.ModelLift.g.ToString("F2") + " " + legend.ModelLift.b.ToString("F2") + (legend.ModelMatte ? " and made matte" : "");
        }

        private static void Matte(Material own)
        {
            // Turns off the metallic gloss map and its keyword, sets metallic to zero and
            // smoothness to 0.18, each only where the shader has that property.
            own.DisableKeyword("_METALLICGLOSSMAP");
            if (own.HasProperty("_MetallicGlossMap")) own.SetTexture("_MetallicGlossMap", null);
            if (own.HasProperty("_Metallic")) own.SetFloat("_Metallic", 0f);
            if (own.HasProperty("_Glossiness")) own.SetFloat("_Glossiness", 0.18f);
            if (own.HasProperty("_GlossMapScale")) own.SetFloat("_GlossMapScale", 0.18f);
        }

        /// <summary>Makes every glossy material of a model matte, on copies of them; returns how many.</summary>
        internal static int Matte(GameObject made)
        {
            int matted = 0;
            Renderer[] renderers = made != null ? made.GetComponentsInChildren<Renderer>(true) : new Renderer[0];
            foreach (Renderer renderer in renderers)
            {
                if (LegendLit.Skipped(renderer)) continue;
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    // Only materials with a _Glossiness property are copied and made matte; the
                    // rest are kept as they are.
                    if (materials[i] == null || !materials[i].HasProperty("_Glossiness")) continue;
                    Material own = new Material(materials[i]);
                    own.name = materials[i].name + "_Matte";
                    Matte(own);
                    materials[i] = own;
                    matted++;
                }
                renderer.sharedMaterials = materials;
            }
            return matted;
        }

        /// <summary>Gives a heavy model with no LOD group of its own one that stops drawing it far away; returns its triangle count, or 0 when nothing was done.</summary>
        internal static int FarCull(GameObject model)
        {
            // A model that has any LOD group anywhere is left alone, as are null models.
            if (model == null || model.GetComponentInChildren<LODGroup>(true) != null) return 0;

            List<Renderer> drawn = new List<Renderer>();
            int triangles = 0;
            bool any = false;
            Bounds box = default(Bounds);
            foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null || renderer is ParticleSystemRenderer || renderer is TrailRenderer || renderer is LineRenderer) continue;
                SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
                Mesh mesh = skinned != null ? skinned.sharedMesh : renderer.GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) continue;
                // Triangles are counted per submesh as index count over three. For example,
                // submeshes of 9000 and 6000 indices give 5000 triangles, which meets CullFrom, so
                // a group is added.
                for (int sub = 0; sub < mesh.subMeshCount; sub++) triangles += (int)(mesh.GetIndexCount(sub) / 3u);
                drawn.Add(renderer);
                Bounds bounds = mesh.bounds;
                for (int corner = 0; corner < 8; corner++)
                {
                    // The eight corners of each mesh's bounds are taken into the model's local
                    // space, so the box matches what the group's reference point and size expect.
                    Vector3 local = bounds.center + Vector3.Scale(bounds.extents, new Vector3((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f));
                    Vector3 point = model.transform.InverseTransformPoint(renderer.transform.TransformPoint(local));
                    if (!any)
                    {
                        box = new Bounds(point, Vector3.zero);
                        any = true;
                    }
                    else box.Encapsulate(point);
                }
            }
            // Nothing drawable, or fewer triangles than CullFrom, adds no group.
            if (!any || triangles < CullFrom) return 0;

            LODGroup group = model.AddComponent<LODGroup>();
            // A single LOD holding every drawn renderer, so the model is drawn fully until it
            // falls below CullAt of the screen height and then not at all.
            group.SetLODs(new[] { new LOD(CullAt, drawn.ToArray()) });
            group.localReferencePoint = box.center;
            // The group's size is the box's longest side, with 0.05 as the smallest allowed.
            group.size = Mathf.Max(0.05f, Mathf.Max(box.size.x, Mathf.Max(box.size.y, box.size.z)));
            return triangles;
        }

        /// <summary>Where a model has a LOD group at its root, takes out the ones below it; returns how many.</summary>
        internal static int OneLodGroup(GameObject model)
        {
            // Only a model with a group on its root is touched; every group below it is destroyed
            // so the root's alone decides what is drawn.
            if (model == null || model.GetComponent<LODGroup>() == null) return 0;
            int removed = 0;
            foreach (LODGroup group in model.GetComponentsInChildren<LODGroup>(true))
            {
                if (group != null && group.gameObject != model)
                {
                    UnityEngine.Object.DestroyImmediate(group);
                    removed++;
                }
            }
            return removed;
        }

        /// <summary>The box of every mesh under a transform, in the attach point's space.</summary>
        private static bool Measure(Transform attach, Transform under, out Bounds box)
        {
            box = default(Bounds);
            bool any = false;
            foreach (Renderer renderer in under.GetComponentsInChildren<Renderer>(true))
            {
                // Particles, trails, lines and any object named "sash" are left out of the box.
                if (renderer == null || renderer is ParticleSystemRenderer || renderer is TrailRenderer || renderer is LineRenderer || renderer.gameObject.name == "sash") continue;
                SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
                Mesh mesh = skinned != null ? skinned.sharedMesh : renderer.GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) continue;
                Bounds bounds = mesh.bounds;
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 local = bounds.center + Vector3.Scale(bounds.extents, new Vector3((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f));
                    Vector3 point = attach.InverseTransformPoint(renderer.transform.TransformPoint(local));
                    if (!any)
                    {
                        box = new Bounds(point, Vector3.zero);
                        any = true;
                    }
                    else box.Encapsulate(point);
                }
            }
            // False when no mesh was found, and the box is then left at its default.
            return any;
        }

        /// <summary>Moves the copy's own effects and lights to the same place on the new model as they had on the old one; returns how many.</summary>
        private static int Reseat(Transform attach, Transform made, Bounds was, Bounds now)
        {
            List<Transform> effects = new List<Transform>();
            // Each particle system and light under the attach point but outside the new model is
            // collected once by transform.
            foreach (ParticleSystem particles in attach.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (particles != null && !particles.transform.IsChildOf(made) && !effects.Contains(particles.transform)) effects.Add(particles.transform);
            }
            foreach (Light light in attach.GetComponentsInChildren<Light>(true))
            {
                if (light != null && !light.transform.IsChildOf(made) && !effects.Contains(light.transform)) effects.Add(light.transform);
            }
            if (effects.Count == 0) return 0;

            // Sorted so parents come before children. The seats are worked out from the original
            // positions first, because moving a parent drags its children along.
            effects.Sort((one, other) => Depth(one).CompareTo(Depth(other)));
            float wasLength = Mathf.Max(was.size.x, Mathf.Max(was.size.y, was.size.z));
            float nowLength = Mathf.Max(now.size.x, Mathf.Max(now.size.y, now.size.z));
            // The scale is the ratio of the longest sides, clamped to 0.45 through 1.6. For
            // example, 1.0 m before and 2.0 m after gives 1.6.
            float scale = wasLength > 0.01f ? Mathf.Clamp(nowLength / wasLength, 0.45f, 1.6f) : 1f;

            // Where each one goes is worked out before any of them moves.
            Vector3[] seats = new Vector3[effects.Count];
            for (int i = 0; i < effects.Count; i++)
            {
                Vector3 at = attach.InverseTransformPoint(effects[i].position);
                Vector3 seat = Vector3.zero;
                for (int axis = 0; axis < 3; axis++)
                {
                    float span = was.size[axis];
                    // Each axis keeps its relative place in the box. For example, an effect 80% of
                    // the way along the old length lands 80% of the way along the new one; a flat
                    // axis puts it at the middle.
                    float share = span > 0.01f ? Mathf.Clamp((at[axis] - was.min[axis]) / span, -0.25f, 1.25f) : 0.5f;
                    seat[axis] = now.min[axis] + share * now.size[axis];
                }
                seats[i] = seat;
            }

            for (int i = 0; i < effects.Count; i++)
            {
                Transform effect = effects[i];
                bool outermost = true;
                for (Transform parent = effect.parent; parent != null && parent != attach; parent = parent.parent)
                {
                    if (effects.Contains(parent))
                    {
                        outermost = false;
                        break;
                    }
                }
                // Only the outermost effects are scaled, since children inherit their parent's
                // scale and would otherwise be scaled twice.
                if (outermost && !Mathf.Approximately(scale, 1f)) effect.localScale = effect.localScale * scale;
                effect.position = attach.TransformPoint(seats[i]);
            }
            return effects.Count;
        }

        private static int BothSides(GameObject made)
        {
            int sided = 0;
            // Both plain mesh filters and skinned meshes are doubled, and only the ones that could
            // be are counted.
            foreach (MeshFilter filter in made.GetComponentsInChildren<MeshFilter>(true))
            {
                Mesh mesh = BothSides(filter.sharedMesh);
                if (mesh != null)
                {
                    filter.sharedMesh = mesh;
                    sided++;
                }
            }
            foreach (SkinnedMeshRenderer skinned in made.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Mesh mesh = BothSides(skinned.sharedMesh);
                if (mesh != null)
                {
                    skinned.sharedMesh = mesh;
                    sided++;
                }
            }
            return sided;
        }

        /// <summary>A copy of a readable mesh with every triangle also facing the other way, made once per mesh.</summary>
        private static Mesh BothSides(Mesh from)
        {
            // Meshes that are not readable cannot give their triangles and are skipped; a mesh
            // doubled before is reused from the cache.
            if (from == null || !from.isReadable) return null;
            Mesh done;
            if (Sided.TryGetValue(from.GetInstanceID(), out done) && done != null) return done;

            Mesh sided = UnityEngine.Object.Instantiate(from);
            sided.name = from.name + "_BothSides";
            for (int sub = 0; sub < from.subMeshCount; sub++)
            {
                int[] front = from.GetTriangles(sub);
                int[] both = new int[front.Length * 2];
                Array.Copy(front, both, front.Length);
                // Each triangle is repeated with its second and third corners swapped, which
                // reverses its winding so its back face is drawn as well. The triangle count per
                // submesh doubles.
                for (int i = 0; i + 2 < front.Length; i += 3)
                {
                    both[front.Length + i] = front[i];
                    both[front.Length + i + 1] = front[i + 2];
                    both[front.Length + i + 2] = front[i + 1];
                }
                // Bounds are not recalculated here; the source's bounds are copied just after.
                sided.SetTriangles(both, sub, false);
            }
            sided.bounds = from.bounds;
            Sided[from.GetInstanceID()] = sided;
            return sided;
        }

        /// <summary>Makes the copy's own effects and lights smaller and quieter by the legend's share; returns how many.</summary>
        private static int Calmed(Transform attach, Transform made, Legend legend)
        {
            float share = legend.Puffs;
            // A share at or above 0.999 changes nothing.
            if (share >= 0.999f) return 0;

            string form = legend.Form != null ? legend.Form.Model : null;
            int calmed = 0;
            foreach (ParticleSystem particles in attach.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Effects inside the new model or inside the second form are skipped.
                if (particles == null || particles.transform.IsChildOf(made) || Under(particles.transform, attach, form)) continue;
                ParticleSystem.MainModule main = particles.main;
                if (main.startSize3D)
                {
                    main.startSizeXMultiplier *= share;
                    main.startSizeYMultiplier *= share;
                    main.startSizeZMultiplier *= share;
                }
                else main.startSizeMultiplier *= share;
                // For example, a share of 0.25 quarters the size, the speed, the shape and the
                // emission rate.
                main.startSpeedMultiplier *= share;
                ParticleSystem.ShapeModule shape = particles.shape;
                if (shape.enabled)
                {
                    shape.radius *= share;
                    shape.scale *= share;
                }
                ParticleSystem.EmissionModule emission = particles.emission;
                emission.rateOverTimeMultiplier *= share;
                calmed++;
            }
            foreach (Light light in attach.GetComponentsInChildren<Light>(true))
            {
                if (light == null || light.transform.IsChildOf(made) || Under(light.transform, attach, form)) continue;
                light.intensity *= share;
                // The range is scaled by the square root of the share, so a share of 0.25 quarters
                // the intensity but only halves the range.
                light.range *= Mathf.Sqrt(share);
                calmed++;
            }
            return calmed;
        }

        private static bool Under(Transform one, Transform attach, string name)
        {
            // Walks up from the transform toward the attach point and reports whether any step
            // carries the given name; an empty name matches nothing.
            if (string.IsNullOrEmpty(name)) return false;
            for (Transform at = one; at != null && at != attach; at = at.parent)
            {
                if (at.name == name) return true;
            }
            return false;
        }

        private static int Depth(Transform one)
        {
            int depth = 0;
            // Counts every ancestor up to the scene root, not only the ones up to the attach
            // point.
            for (Transform parent = one.parent; parent != null; parent = parent.parent) depth++;
            return depth;
        }

        private static bool OwnIcon(ItemDrop.ItemData.SharedData shared, Legend legend)
        {
            // A legend with no icon named, or whose icon cannot be found, keeps the icons it has,
            // and TintIcons may then tint them.
            if (string.IsNullOrEmpty(legend.Icon)) return false;
            Sprite icon = SpriteOf(legend.IconBundle, legend.Icon);
            if (icon == null) return false;
            shared.m_icons = new[] { icon };
            return true;
        }

        /// <summary>Tints the copy's materials, on copies of them, one tint per material slot; returns how many.</summary>
        internal static int Recolour(GameObject copy, Color[] tints)
        {
            // A legend with no tints leaves the materials as they are.
            if (tints == null || tints.Length == 0) return 0;
            int recoloured = 0;
            foreach (Renderer renderer in copy.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null || renderer is ParticleSystemRenderer || renderer.sharedMaterials == null) continue;
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    if (materials[i] == null || !materials[i].HasProperty("_Color")) continue;
                    // Tints follow the material slot, and the last tint is reused for extra slots.
                    // For example, three materials with two tints use tints 0, 1 and 1.
                    Color tint = tints[Mathf.Min(i, tints.Length - 1)];
                    Material own = new Material(materials[i]);
                    own.name = materials[i].name + "_Legend";
                    own.color = materials[i].color * tint;
                    // Shaders with a metal colour have it tinted as well.
                    if (own.HasProperty("_MetalColor")) own.SetColor("_MetalColor", own.GetColor("_MetalColor") * tint);
                    materials[i] = own;
                    recoloured++;
                }
                renderer.sharedMaterials = materials;
            }
            return recoloured;
        }

        /// <summary>Tints the item's icons toward the last tint; returns whether any of them changed.</summary>
        internal static bool TintIcons(ItemDrop.ItemData.SharedData shared, Color[] tints)
        {
            // Nothing is done without icons or tints, or in a headless process.
            if (shared.m_icons == null || shared.m_icons.Length == 0 || tints == null || tints.Length == 0 || GUIManager.IsHeadless()) return false;
            // The icons take only the last tint.
            Color tint = tints[tints.Length - 1];
            Sprite[] tinted = new Sprite[shared.m_icons.Length];
            bool changed = false;
            for (int i = 0; i < tinted.Length; i++)
            {
                tinted[i] = TintIcon(shared.m_icons[i], tint);
                // TintIcon hands back the source sprite when it cannot tint, so "changed" is true
                // only if at least one new sprite was made.
                changed |= tinted[i] != shared.m_icons[i];
            }
            shared.m_icons = tinted;
            return changed;
        }

        private static Sprite TintIcon(Sprite source, Color cold)
        {
            if (source == null || source.texture == null) return source;
            RenderTexture active = RenderTexture.active;
            RenderTexture temporary = null;
            try
            {
                Texture2D texture = source.texture;
                Rect rect = source.textureRect;
                int width = Mathf.RoundToInt(rect.width);
                int height = Mathf.RoundToInt(rect.height);
                // Sprites larger than 1024 on a side, or with an empty rectangle, are returned as
                // they are.
                if (width <= 0 || height <= 0 || width > 1024 || height > 1024) return source;

                temporary = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                // The blit scale and offset cut the sprite's own rectangle out of a texture that
                // may hold other sprites.
                Graphics.Blit(texture, temporary, new Vector2(rect.width / texture.width, rect.height / texture.height), new Vector2(rect.x / texture.width, rect.y / texture.height));
                RenderTexture.active = temporary;
                Texture2D tinted = new Texture2D(width, height, TextureFormat.RGBA32, false);
                tinted.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
                Color[] pixels = tinted.GetPixels();
                for (int i = 0; i < pixels.Length; i++)
                {
                    Color pixel = pixels[i];
                    // A weighted grey of the pixel, which is then multiplied by the tint and mixed
                    // in by IconShare.
                    float grey = pixel.r * 0.3f + pixel.g * 0.59f + pixel.b * 0.11f;
                    pixels[i] = new Color(Mathf.Lerp(pixel.r, grey * cold.r, IconShare), Mathf.Lerp(pixel.g, grey * cold.g, IconShare), Mathf.Lerp(pixel.b, grey * cold.b, IconShare), pixel.a);
                }
                tinted.SetPixels(pixels);
                // Apply with the second argument true releases the CPU-side pixels once they are
                // uploaded.
                tinted.Apply(false, true);
                tinted.name = source.name + "_Legend";
                Sprite sprite = Sprite.Create(tinted, new Rect(0f, 0f, width, height), new Vector2(0.5f, 0.5f), source.pixelsPerUnit);
                sprite.name = tinted.name;
                return sprite;
            }
            catch (Exception e)
            {
                Plugin.Detail("Supporter legendaries: the icon could not be tinted, so the game's own is used (" + e.Message + ").");
                return source;
            }
            finally
            {
                // The previous active render texture is put back and the temporary one released,
                // on success and on failure alike.
                RenderTexture.active = active;
                if (temporary != null) RenderTexture.ReleaseTemporary(temporary);
            }
        }

        /// <summary>Gives a legend a disabled recipe, so it can be repaired at its station.</summary>
        internal static void Mend(Legend legend)
        {
            // A legend with no repair station gets no recipe, and a prefab already in Mended is
            // not added again.
            if (string.IsNullOrEmpty(legend.RepairAt) || !Mended.Add(legend.Prefab)) return;

            // Disabled, so it never shows in the crafting list; it exists for repairs.
            RecipeConfig recipe = new RecipeConfig
            {
                Name = "Recipe_" + legend.Prefab,
                Item = legend.Prefab,
                Amount = 1,
                Enabled = false,
                CraftingStation = CraftingStations.Forge,
                RepairStation = legend.RepairAt,
                MinStationLevel = 1,
                Requirements = new RequirementConfig[0]
            };

            if (!ItemManager.Instance.AddRecipe(new CustomRecipe(recipe)))
            {
                Plugin.Log.LogWarning("Supporter legendaries: " + legend.Prefab + " has no repair recipe, so it cannot be repaired. It still works.");
            }
        }

        /// <summary>The legend a piece of gear is, if it is one of ours.</summary>
        internal static Legend Of(ItemDrop.ItemData item)
        {
            return item != null ? Of(item.m_shared) : null;
        }

        /// <summary>Shared-data form of <see cref="Of(ItemDrop.ItemData)"/>, looked up by the item's name token.</summary>
        internal static Legend Of(ItemDrop.ItemData.SharedData shared)
        {
            Legend legend;
            // Null for a null item, an empty name or an empty lookup, as before Rebuild has run.
            return shared != null && !string.IsNullOrEmpty(shared.m_name) && ByToken.Count > 0 && ByToken.TryGetValue(shared.m_name, out legend) ? legend : null;
        }

        /// <summary>Whether a piece of gear is one of ours.</summary>
        internal static bool Is(ItemDrop.ItemData item)
        {
            return Of(item) != null;
        }

        /// <summary>The colour a legend glows with: its lit colour, else its last tint, else its halo colour.</summary>
        internal static Color ToneOf(Legend legend)
        {
            if (legend.Lit.a > 0f) return legend.Lit;
            if (legend.Tints != null && legend.Tints.Length > 0)
            {
                Color edge = legend.Tints[legend.Tints.Length - 1];
                // The last tint is used with its alpha forced to 1.
                return new Color(edge.r, edge.g, edge.b, 1f);
            }
            return legend.HaloColour;
        }

        /// <summary>The rarity step of an item that is one of ours, or 0.</summary>
        internal static int StepOf(ItemDrop.ItemData item)
        {
            Legend legend = Of(item);
            return legend != null ? legend.Step : 0;
        }

        /// <summary>The elemental kind of an item that is one of ours, or -1.</summary>
        internal static int KindOf(ItemDrop.ItemData item)
        {
            Legend legend = Of(item);
            return legend != null ? legend.Kind : -1;
        }

        /// <summary>The name a legend is shown by, translated by the game where it can be.</summary>
        internal static string NameOf(Legend legend)
        {
            string token = legend.Token ?? Loc.Token(legend.NameKey);
            // Without a game localization, the key is translated by the mod's own Loc instead of
            // the token.
            if (Localization.instance == null) return Loc.T(legend.NameKey);
            return Localization.instance.Localize(token);
        }

        /// <summary>The name a legend's prefab is shown by, for the log.</summary>
        internal static string NameOfPrefab(string prefab)
        {
            // Linear search through All; a prefab not listed is returned as it was given.
            foreach (Legend legend in All)
            {
                if (string.Equals(legend.Prefab, prefab, StringComparison.Ordinal)) return NameOf(legend);
            }
            return prefab;
        }

        /// <summary>A dropped or spawned copy of one of ours takes the prefab's shared data, so it reads what the prefab does.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemDrop), "Awake")]
        private static void ShareTheData(ItemDrop __instance)
        {
            ItemDrop.ItemData item = __instance != null ? __instance.m_itemData : null;
            GameObject model = item != null ? item.m_dropPrefab : null;
            // Only instances whose drop prefab's name starts with one of the two mod prefixes are
            // touched.
            if (model == null || (!model.name.StartsWith("MP_Legend_", StringComparison.Ordinal) && !model.name.StartsWith("MP_Vault_", StringComparison.Ordinal))) return;
            ItemDrop asPrefab = model.GetComponent<ItemDrop>();
            // The prefab's own ItemDrop is skipped, so only copies are pointed at the prefab's
            // shared data.
            if (asPrefab != null && asPrefab != __instance && asPrefab.m_itemData != null && asPrefab.m_itemData.m_shared != null) item.m_shared = asPrefab.m_itemData.m_shared;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        private static void Credit(ItemDrop.ItemData item, bool appending, ref string __result)
        {
            // An appending call is left untouched.
            if (appending) return;

            // Items that are not ours keep the game's tooltip unchanged.
            Legend legend = Of(item);
            if (legend == null) return;

            StringBuilder extra = new StringBuilder();

            // The rarity line, with a test copy named as one.
            bool test = LegendTest.Is(item);
            string rarity = LootRarity.Named(item, legend.Step);
            extra.Append(LootRarity.Paint(legend.Step, test ? LegendTest.Name(rarity) : rarity));
            extra.Append('\n');
            // Who it was made for; gear with neither a credit nor a supporter names nobody.
            if (!legend.Gear || !string.IsNullOrEmpty(legend.CreditKey) || !string.IsNullOrEmpty(legend.Supporter))
            {
                // Without its own credit key, gear uses the gear credit key and anything else the
                // general one, each given the supporter's name.
                string creditKey = string.IsNullOrEmpty(legend.CreditKey) ? (legend.Gear ? "legend_credit_gear" : "legend_credit") : legend.CreditKey;
                extra.Append("<color=" + CreditColour + ">" + Loc.T(creditKey, legend.Supporter) + "</color>\n");
            }
            if (test)
            {
                extra.Append(LegendTest.Line());
                extra.Append('\n');
            }
            // Where the piece stands on its line; the glow only reads on a weapon.
            if (legend.Grow != null)
            {
                extra.Append("<color=" + PowerColour + ">");
                extra.Append(LegendWaking.Line(item, legend));
                // The glow line is asked for only on pieces that are not worn.
                string glow = legend.Worn ? "" : LegendGlow.Line(item);
                if (glow.Length > 0)
                {
                    extra.Append('\n');
                    extra.Append(glow);
                }
                extra.Append("</color>\n");
            }
            int gates;
            string powers = LegendPowers.Describe(item, legend, out gates);
            string combo = StormwingPowers.Describe(item, legend);
            // The combo powers are joined after the legend's own powers, with a line break only
            // when both have text.
            if (combo.Length > 0) powers = powers.Length > 0 ? powers + "\n" + combo : combo;
            if (powers.Length > 0)
            {
                extra.Append("<size=");
                extra.Append(PowerSize);
                extra.Append("><color=");
                extra.Append(PowerColour);
                extra.Append(">");
                extra.Append(Fits(powers, gates));
                extra.Append("</color></size>\n");
            }
            string block = LegendUse.Block(item, legend);
            if (block.Length > 0)
            {
                extra.Append("<size=");
                extra.Append(PowerSize);
                extra.Append("><color=");
                extra.Append(CreditColour);
                extra.Append(">");
                extra.Append(Loc.T("legend_use_header"));
                extra.Append("</color>\n<color=");
                extra.Append(PowerColour);
                extra.Append(">");
                extra.Append(block);
                extra.Append("</color></size>\n");
            }
            // The game's own description line comes down to the size of the powers above it.
            string desc = Loc.Token(legend.DescKey);
            // When the description token is found in the game's text, it is wrapped in the same
            // size tag as the powers; otherwise the text is left as it is.
            int descAt = __result.IndexOf(desc, StringComparison.Ordinal);
            if (descAt >= 0)
            {
                __result = __result.Substring(0, descAt) + "<size=" + PowerSize + ">" + desc + "</size>" + __result.Substring(descAt + desc.Length);
            }
            // The game's tooltip comes after everything added here.
            extra.Append(__result);
            __result = extra.ToString();
        }

        /// <summary>The powers block as it is shown: the gate lines always, then further
        /// lines up to <see cref="TipLines"/> lines and <see cref="TipLetters"/> letters,
        /// and a line counting whatever was left out.</summary>
        private static string Fits(string powers, int gates)
        {
            string[] raw = powers.Split('\n');
            List<string> lines = new List<string>(raw.Length);
            // Empty lines are dropped before anything is counted.
            foreach (string line in raw) if (line.Length > 0) lines.Add(line);
            int must = Mathf.Clamp(gates, 0, lines.Count);
            // The first pass uses the whole budget. If lines would be hidden, a second pass leaves
            // room for the "more powers" line, measured with a one-digit count.
            int held = Held(lines, must, TipLetters);
            // For example, 2 gate lines and 15 others of 50 letters each keep 12 lines, 600
            // letters, so 3 are hidden and the line reports 3.
            if (held < lines.Count) held = Held(lines, must, TipLetters - Loc.T("legend_more_powers", "9").Length);
            StringBuilder kept = new StringBuilder();
            for (int i = 0; i < held; i++)
            {
                if (i > 0) kept.Append('\n');
                kept.Append(lines[i]);
            }
            int hidden = lines.Count - held;
            if (hidden > 0)
            {
                if (kept.Length > 0) kept.Append('\n');
                kept.Append(Loc.T("legend_more_powers", hidden.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            }
            return kept.ToString();
        }

        /// <summary>How many of the lines fit: the gate lines always, then optional
        /// lines until the budget is spent.</summary>
        private static int Held(List<string> lines, int must, int room)
        {
            int i = 0, used = 0;
            // The gate lines are always kept and counted, even when they alone go over the budget.
            for (; i < must; i++) used += lines[i].Length;
            // The line cap is the larger of the gate count and TipLines. Optional lines stop at
            // the first one that would go over the budget, even if a shorter one follows.
            for (int floor = Mathf.Max(must, TipLines); i < lines.Count && i < floor && used + lines[i].Length <= room; i++)
                used += lines[i].Length;
            return i;
        }

        /// <summary>Logs a line once per key, for at most 100 keys.</summary>
        internal static void Tell(string key, string line)
        {
            // Once 100 keys are told, nothing more is logged, even for new keys.
            if (Told.Count < 100 && Told.Add(key)) Plugin.Log.LogInfo("Supporter legendaries: " + line + ".");
        }

        /// <summary>Marks every shipped legend drawn from a vault bundle as changed, so the next pack forges it again.</summary>
        internal static void Stale()
        {
            foreach (Legend legend in Shipped.Values)
            {
                // Clearing Digest changes what ApplyPack compares against the pack's digest when
                // it decides what to reforge.
                if (VaultPack.IsVaultBundle(legend.ModelBundle) || VaultPack.IsVaultBundle(legend.IconBundle)) legend.Digest = "";
            }
        }

        /// <summary>Applies a pack's definitions over the built-in ones, and returns a line describing what changed.</summary>
        internal static string ApplyPack(List<Dictionary<string, object>> definitions, string origin)
        {
            List<string> faults = new List<string>();
            Dictionary<string, Legend> shipped = new Dictionary<string, Legend>(StringComparer.Ordinal);
            Dictionary<int, Legend> slots = new Dictionary<int, Legend>();

            HashSet<string> taken = new HashSet<string>(StringComparer.Ordinal);

            // The built-in catalogue is the floor.
            foreach (Dictionary<string, object> entry in VaultPack.Builtin())
            {
                Legend legend = Parse(entry, "built in", faults);
                if (legend != null && legend.Slot == 0) shipped[legend.Prefab] = legend;
            }
            // The built-in ids start as taken, so a pack slot cannot reuse one of them.
            foreach (Legend legend in shipped.Values) taken.Add(legend.Id);

            foreach (Dictionary<string, object> entry in definitions ?? new List<Dictionary<string, object>>())
            {
                Legend legend = Parse(entry, origin, faults);
                if (legend == null) continue;

                if (legend.Slot == 0)
                {
                    Legend old;
                    // Redefining a shipped prefab frees its old id first, so the same legend can
                    // come back under its own id; an id already used by a different legend is
                    // refused.
                    taken.Remove(shipped.TryGetValue(legend.Prefab, out old) ? old.Id : "");
                    if (taken.Add(legend.Id)) shipped[legend.Prefab] = legend;
                    else faults.Add("legend " + legend.Id + " shares its id with another, so it is left out");
                    continue;
                }

                // A slot a legend left when it moved into the mod stays empty.
                VaultMoves.Move kept = VaultMoves.ForSlot(legend.Slot);
                if (kept != null)
                {
                    if (string.Equals(kept.Id, legend.Id, StringComparison.Ordinal))
                    {
                        Plugin.Log.LogDebug("Supporter legendaries: the pack still carries " + legend.Id + " in vault slot " + legend.Slot + ", and the mod ships it now as " + kept.Prefab + ", so that one is used.");
                    }
                    else faults.Add("legend " + legend.Id + " is in vault slot " + legend.Slot + ", which " + kept.Id + " left when it moved into the mod as " + kept.Prefab + ", so it is left out");
                    continue;
                }
                // A slot already filled in this pack, or an id already taken, is refused.
                if (slots.ContainsKey(legend.Slot) || !taken.Add(legend.Id))
                {
                    faults.Add("legend " + legend.Id + " shares its slot or id with another, so it is left out");
                    continue;
                }
                slots[legend.Slot] = legend;
            }

            // Which shipped legends have actually changed; only those are forged again.
            HashSet<string> changing = new HashSet<string>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, Legend> entry in shipped)
            {
                Legend old;
                // Only prefabs that were made before and whose digest differs are reforged; a new
                // prefab not in Shipped is not made here.
                if (Shipped.TryGetValue(entry.Key, out old) && old.Made != null && !string.Equals(old.Digest, entry.Value.Digest, StringComparison.Ordinal)) changing.Add(entry.Key);
            }
            VaultSlots.Changing(slots, changing);
            // The local player's equipped legends are taken off before their shared data is
            // rewritten, and Redress puts them back after Rebuild.
            List<ItemDrop.ItemData> worn = Undress(changing);

            int updated = 0;
            foreach (string prefab in changing)
            {
                Legend legend;
                Legend old;
                if (!shipped.TryGetValue(prefab, out legend) || !Shipped.TryGetValue(prefab, out old) || old.Made == null) continue;

                // The old definition's forms and library entries are forgotten before the new one
                // is forged onto the same prefab.
                LegendForms.Forget(old);
                LegendLibrary.Forget(old);
                string made = Forge(old.Made, legend, false);
                if (made == null) continue;
                // Shipped takes the new definition only after its forge succeeded.
                Shipped[prefab] = legend;
                updated++;
                Plugin.Log.LogInfo(made);
            }

            int filled = VaultSlots.Apply(slots);
            // Every filled slot is given a repair recipe; Mended keeps ones already added from
            // being added again.
            foreach (Legend slot in VaultSlots.Filled()) Mend(slot);

            Rebuild();
            Redress(worn);

            foreach (string fault in faults) Plugin.Log.LogWarning("Supporter legendaries: " + fault + ".");
            // The slot total in the summary is a fixed 100.
            return updated + " shipped legend(s) updated, " + filled + " slot(s) changed, " + VaultSlots.Filled().Count + " of " + 100 + " slots filled" + (faults.Count > 0 ? ", " + faults.Count + " problem(s) in the log" : "");
        }

        /// <summary>
        /// Takes off whatever the local player wears of the legends that are about to change,
        /// and returns it so it can be put on again.
        /// </summary>
        private static List<ItemDrop.ItemData> Undress(HashSet<string> changing)
        {
            List<ItemDrop.ItemData> worn = new List<ItemDrop.ItemData>();
            Player player = Player.m_localPlayer;
            Inventory inventory = player != null ? player.GetInventory() : null;
            // With no player, no inventory or nothing changing, nothing is taken off.
            if (inventory == null || changing.Count == 0) return worn;

            foreach (ItemDrop.ItemData item in inventory.GetEquippedItems())
            {
                // Matched by the drop prefab's name against the changing prefab names.
                if (item == null || item.m_dropPrefab == null || !changing.Contains(item.m_dropPrefab.name)) continue;
                worn.Add(item);
            }
            // Taken off only after the whole list is collected, not while the equipped items are
            // being walked.
            foreach (ItemDrop.ItemData item in worn) player.UnequipItem(item, false);
            return worn;
        }

        private static void Redress(List<ItemDrop.ItemData> worn)
        {
            Player player = Player.m_localPlayer;
            Inventory inventory = player != null ? player.GetInventory() : null;
            if (inventory == null) return;

            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                GameObject model = item != null ? item.m_dropPrefab : null;
                // Our legends and the vault's pieces take their prefab's shared data again.
                if (model == null || (!model.name.StartsWith("MP_Legend_", StringComparison.Ordinal) && !model.name.StartsWith("MP_Vault_", StringComparison.Ordinal))) continue;
                ItemDrop asPrefab = model.GetComponent<ItemDrop>();
                if (asPrefab != null && asPrefab.m_itemData != null && asPrefab.m_itemData.m_shared != null) item.m_shared = asPrefab.m_itemData.m_shared;
            }
            foreach (ItemDrop.ItemData item in worn)
            {
                // Items are put back on only if they are still in the inventory and can be
                // equipped.
                if (item != null && item.IsEquipable() && inventory.ContainsItem(item)) player.EquipItem(item, false);
            }
        }

        /// <summary>The admin command: lists the legends, or fills, gives, grows, awakens, finds and tests them.</summary>
        internal static string Command(string[] args)
        {
            // Fewer than two arguments just lists the legends; the first argument is not read by
            // this method.
            if (args == null || args.Length < 2) return Loc.T("legend_command_list", List());

            // `fill` recharges what is held.
            if (args.Length == 2 && string.Equals(args[1], "fill", StringComparison.OrdinalIgnoreCase)) return LegendCharge.FillHeld();

            // `all` gives one of everything.
            if (args.Length == 2 && string.Equals(args[1], "all", StringComparison.OrdinalIgnoreCase)) return GiveAll();

            // `grow` sets where the held and worn pieces stand on their line, in percent or "max".
            if (args.Length == 2 && string.Equals(args[1], "grow", StringComparison.OrdinalIgnoreCase)) return Grow("max");
            // The words fill, all, grow, moves, awaken, where and test are checked before any name
            // search, in that order.
            if (args.Length == 3 && string.Equals(args[1], "grow", StringComparison.OrdinalIgnoreCase)) return Grow(args[2]);

            if (args.Length == 2 && string.Equals(args[1], "moves", StringComparison.OrdinalIgnoreCase)) return LegendForms.Moves(Player.m_localPlayer);

            // `awaken` wakes the held legend and every worn piece.
            if (args.Length == 2 && string.Equals(args[1], "awaken", StringComparison.OrdinalIgnoreCase))
            {
                Player p = Player.m_localPlayer;
                ItemDrop.ItemData held = HeldLegend(p);
                System.Collections.Generic.List<ItemDrop.ItemData> worn = LegendGrowth.Worn(p);
                // With nothing held, the first worn piece is awakened as the held one, and it is
                // skipped when the worn pieces are walked.
                if (held == null && worn.Count > 0) held = worn[0];
                string line = LegendWaking.Command(p, held);
                foreach (ItemDrop.ItemData piece in worn)
                {
                    if (ReferenceEquals(piece, held)) continue;
                    line += "\n" + LegendWaking.Command(p, piece);
                }
                return line;
            }
            // `where NAME` reports where a legend can come from.
            if (args.Length >= 3 && string.Equals(args[1], "where", StringComparison.OrdinalIgnoreCase)) return LegendFinds.Where(string.Join(" ", args, 2, args.Length - 2));
            // `test` with or without a name hands out a test copy.
            if (string.Equals(args[1], "test", StringComparison.OrdinalIgnoreCase)) return LegendTest.Command(args.Length > 2 ? string.Join(" ", args, 2, args.Length - 2) : "");

            // Everything after the first argument is joined with spaces and looked up by Find.
            string wanted = string.Join(" ", args, 1, args.Length - 1);
            List<Legend> found = Find(wanted);
            if (found.Count == 0) return Loc.T("legend_command_missing", wanted, List());
            // Several matches are named back to the admin and nothing is given.
            if (found.Count > 1)
            {
                StringBuilder several = new StringBuilder();
                foreach (Legend match in found)
                {
                    if (several.Length > 0) several.Append(", ");
                    several.Append(NameOf(match));
                }
                return Loc.T("legend_command_many", wanted, several.ToString());
            }
            Legend wantedLegend = found[0];

            Player self = Player.m_localPlayer;
            Inventory inventory = self != null ? self.GetInventory() : null;
            // Both a full inventory and a failed add report the same "full" message.
            if (inventory == null || !inventory.HaveEmptySlot()) return Loc.T("legend_command_full", NameOf(wantedLegend));
            if (inventory.AddItem(wantedLegend.Prefab, 1, 1, 0, 0L, "", false, false) == null) return Loc.T("legend_command_full", NameOf(wantedLegend));
            return Loc.T("legend_command_given", NameOf(wantedLegend), wantedLegend.Prefab);
        }

        /// <summary>The legendary in hand, if there is one: the weapon first, the shield behind it, and both only when they are ours.</summary>
        private static ItemDrop.ItemData HeldLegend(Player player)
        {
            ItemDrop.ItemData hand = player != null ? player.GetCurrentWeapon() : null;
            // The current weapon is used unless it is not ours or is the unarmed weapon; then the
            // shield from LegendCasts is tried.
            if (hand == null || Of(hand) == null || ReferenceEquals(hand, player.m_unarmedWeapon?.m_itemData))
            {
                hand = player != null ? LegendCasts.Shield(player) : null;
            }
            return hand != null && Of(hand) != null ? hand : null;
        }

        private static string Grow(string how)
        {
            ItemDrop.ItemData held = HeldLegend(Player.m_localPlayer);
            // Worn gear grows too.
            System.Collections.Generic.List<ItemDrop.ItemData> worn = LegendGrowth.Worn(Player.m_localPlayer);
            if (held == null && worn.Count == 0) return Loc.T("legend_command_grow_none");

            // "max" stands for 1. For example, "50%" becomes 0.5 and "150" is clamped to 1; text
            // that is not a number gives the "none" message.
            float at = 1f;
            if (!string.Equals(how, "max", StringComparison.OrdinalIgnoreCase))
            {
                float percent;
                if (!float.TryParse(how.TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out percent)) return Loc.T("legend_command_grow_none");
                at = Mathf.Clamp(percent, 0f, 100f) / 100f;
            }
            StringBuilder line = new StringBuilder();
            if (held != null) line.Append(LegendGrowth.Set(held, at));
            foreach (ItemDrop.ItemData piece in worn)
            {
                if (line.Length > 0) line.Append('\n');
                line.Append(LegendGrowth.Set(piece, at));
            }
            return line.ToString();
        }

        private static string GiveAll()
        {
            Player player = Player.m_localPlayer;
            Inventory inventory = player != null ? player.GetInventory() : null;
            if (player == null || inventory == null) return Loc.T("legend_command_all", 0, 0, 0);

            // One of each, into the inventory while there is room and onto the ground after; test builds are left out.
            int given = 0, inPack = 0, dropped = 0;
            foreach (Legend legend in All)
            {
                // Legends that are Held, have no prefab or end in "_Test" are skipped.
                if (legend.Held || string.IsNullOrEmpty(legend.Prefab) || legend.Prefab.EndsWith("_Test", StringComparison.Ordinal)) continue;
                if (inventory.HaveEmptySlot() && inventory.AddItem(legend.Prefab, 1, 1, 0, 0L, "", false, false) != null)
                {
                    given++;
                    inPack++;
                    continue;
                }
                // Legends that do not fit are spawned from ZNetScene's prefab; a missing prefab is
                // skipped and not counted.
                GameObject model = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(legend.Prefab) : null;
                if (model == null) continue;
                // Each dropped legend spawns 1.5 m ahead and 0.15 m higher than the last. For
                // example, the third one appears 0.8 m up.
                Vector3 at = player.transform.position + player.transform.forward * 1.5f + Vector3.up * (0.5f + 0.15f * dropped);
                UnityEngine.Object.Instantiate(model, at, Quaternion.identity);
                given++;
                dropped++;
            }
            return Loc.T("legend_command_all", given, inPack, dropped);
        }

        // A name is the letters and digits of it, in lower case.
        internal static string Plain(string text)
        {
            // For example, "Odin's Ravens!" becomes "odinsravens". A null text gives an empty
            // string.
            StringBuilder found = new StringBuilder();
            string lower = (text ?? "").ToLowerInvariant();
            for (int i = 0; i < lower.Length; i++)
            {
                char letter = lower[i];
                if (char.IsLetterOrDigit(letter)) found.Append(letter);
            }
            return found.ToString();
        }

        // The words a name is made of, at least three letters each.
        private static List<string> WordsOf(string text)
        {
            List<string> words = new List<string>();
            // Splits on spaces, underscores, hyphens and apostrophes, so "Odin's Ravens" gives
            // "odin" and "ravens", while the lone "s" is dropped for being shorter than three
            // letters.
            foreach (string part in (text ?? "").Split(' ', '_', '-', '\''))
            {
                string word = Plain(part);
                if (word.Length >= 3) words.Add(word);
            }
            return words;
        }

        /// <summary>The legends a name asks for: exact names first, then the supporter on their own, then words of the name, then the start of one.</summary>
        internal static List<Legend> Find(string wanted)
        {
            List<Legend> exact = new List<Legend>();
            List<Legend> supporter = new List<Legend>();
            List<Legend> word = new List<Legend>();
            List<Legend> start = new List<Legend>();

            string needed = Plain(wanted);
            // A name with no letters or digits matches nothing.
            if (needed.Length == 0) return exact;

            foreach (Legend legend in All)
            {
                string shown = NameOf(legend);
                // An exact match on the prefab, the id, the shown name or the English name puts
                // the legend in the first tier, and its words are not checked.
                if (needed == Plain(legend.Prefab) || needed == Plain(legend.Id) || needed == Plain(shown) || needed == Plain(legend.NameEnglish))
                {
                    exact.Add(legend);
                    continue;
                }

                List<string> words = WordsOf(shown);
                words.AddRange(WordsOf(legend.NameEnglish));
                words.AddRange(WordsOf(legend.Id));
                string giver = Plain(legend.Supporter);
                bool inIt = false;
                bool opens = false;
                foreach (string piece in words)
                {
                    // Words equal to the supporter's name, or that name with an "s", are left out
                    // so that a supporter's name alone does not count as a word match.
                    if (piece == giver || piece == giver + "s") continue; // the supporter's name is matched on its own below
                    inIt |= piece == needed;
                    // Prefix matching needs at least three letters, so very short queries only
                    // ever match whole words or names.
                    opens |= needed.Length >= 3 && piece.StartsWith(needed, StringComparison.Ordinal);
                }
                // Each legend goes into at most one tier: supporter, whole word, then start of a
                // word.
                if (needed == giver) supporter.Add(legend);
                else if (inIt) word.Add(legend);
                else if (opens) start.Add(legend);
            }

            // The first non-empty tier is returned, so one exact match hides every looser one.
            if (exact.Count > 0) return exact;
            if (supporter.Count > 0) return supporter;
            if (word.Count > 0) return word;
            return start;
        }

        private static string List()
        {
            StringBuilder names = new StringBuilder();
            foreach (Legend legend in All)
            {
                // Held legends are left out of the list.
                if (legend.Held) continue;
                if (names.Length > 0) names.Append(", ");
                names.Append(NameOf(legend));
                names.Append(" (");
                names.Append(legend.Id);
                // Vault slot legends also show their prefab name after the id.
                names.Append(legend.Slot > 0 ? ", " + legend.Prefab : "");
                names.Append(')');
            }
            return names.ToString();
        }
    }
}
