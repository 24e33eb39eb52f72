/*
 * Turns the shipped and vault-pack legendary definitions into playable items by cloning the game's
 * own item prefabs through Jotunn and reshaping each clone's shared data: name and description
 * tokens, tiered stats, icon, powers, and a model from an asset bundle that replaces the parent's
 * mesh either at once or when the piece is first seen. Register runs the whole pass once, then
 * reserves vault slots and gear and calls Rebuild, which refills All and ByToken; every later
 * lookup, from Of and the tooltip patch to the admin command, reads those two. ApplyPack forges
 * changed built-in pieces again on the same prefab objects, taking the local player's affected
 * equipment off first and putting it back on after Rebuild. Two Harmony postfixes tie running
 * items to the forged data: one points a spawned legendary's data at its prefab's shared data, the
 * other puts rarity, credit, powers and use notes ahead of its tooltip.
 */
namespace CysaRa.Content
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using BepInEx.Configuration;
    using HarmonyLib;
    using Jotunn.Configs;
    using Jotunn.Entities;
    using Jotunn.Managers;
    using UnityEngine;
    using UnityEngine.Rendering;

    /// <summary>
    /// Legendary items made for supporters, cloned from the game's own items
    /// when they are registered and given their own models, stats, icons,
    /// powers and tooltip credit.
    /// </summary>
    [HarmonyPatch]
    internal static class SupporterLegendaries
    {
        /// <summary>
        /// Prefab names of the shipped legendaries. Each begins with MP_Legend_, the prefix that
        /// ShareTheData and Redress use to recognise these items among all drops, so a new name
        /// must keep it.
        /// </summary>
        internal const string UlfrinnsFang = "MP_Legend_UlfrinnsFang";

        internal const string SweatysTalon = "MP_Legend_SweatysTalon";
        internal const string NightgodsEdge = "MP_Legend_NightgodsEdge";
        internal const string Hornbearer = "MP_Legend_Hornbearer";
        internal const string ZeroTwinAxes = "MP_Legend_ZeroTwinAxes";
        internal const string Stormwing = "MP_Legend_Stormwing";
        internal const string Stormgrinder = "MP_Legend_Stormgrinder";

        /// <summary>
        /// Ends in _Test, which GiveAll checks for, so this piece is never handed out by the
        /// give-all command.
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

        /// <summary>
        /// Worn sets come as separate helm, chest, legs and cape prefabs that share one name stem,
        /// each its own item.
        /// </summary>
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
        internal const string SnugglzMainPrefab = "MP_Legend_SnugglzMain";
        internal const string SnugglzSecondPrefab = "MP_Legend_SnugglzSecond";
        internal const string XiuhcoatlPrefab = "MP_Legend_Xiuhcoatl";
        internal const string ReapersHarvestPrefab = "MP_Legend_ReapersHarvest";

        internal const string JacksReckoningPrefab = "MP_Legend_JacksReckoning";

        internal const string LanternOfTheLostPrefab = "MP_Legend_LanternOfTheLost";

        internal const string GullsprotiPrefab = "MP_Legend_Gullsproti";

        internal const string UlfbrandrPrefab = "MP_Legend_Ulfbrandr";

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
        /// The share of the tint mixed into the game's own icon colour, with
        /// the rest kept.
        /// </summary>
        private const float IconShare = 0.55f;

        /// <summary>
        /// Rich-text values Credit writes into the tooltip: the credit colour marks the supporter
        /// line and the use header, the power colour marks growth, power and use lines, and the
        /// size shrinks the power and use blocks.
        /// </summary>
        private const string CreditColour = "#9fc8ff";
        private const string PowerColour = "#c9e4ff";
        private const string PowerSize = "90%";

        /// <summary>The bundle's Unity name, with no extension.</summary>
        internal const string BundleShort = "cysara_legendaries";

        /// <summary>
        /// The bundle the models and icons live in, next to the DLL.
        /// </summary>
        internal const string BundleName = BundleShort + ".bundle";

        /// <summary>
        /// Whether supporter legendaries can be in loot, synced from the
        /// server.
        /// </summary>
        internal static Synced<bool> InLoot;

        /// <summary>
        /// Whether the newer legendary models are used.
        /// </summary>
        internal static ConfigEntry<bool> Upgraded;

        /// <summary>
        /// The extra bundle the newer legendary models come in.
        /// </summary>
        internal const string UpgradeBundle = "mp_legends_upgrade.bundle";

        /// <summary>
        /// What the models are called in the upgrade bundle.
        /// </summary>
        internal const string UpgradePrefix = "MP_LegendModelUpgrade_";

        /// <summary>
        /// UpgradeName cuts this many leading characters off an asset name before adding
        /// UpgradePrefix, so every entry of UpgradedModels must start with it; for example
        /// MP_LegendModel_Xiuhcoatl becomes MP_LegendModelUpgrade_Xiuhcoatl.
        /// </summary>
        private const string ModelPrefix = "MP_LegendModel_";

        /// <summary>
        /// Beyond this many triangles a model gets a culling rule of its own.
        /// </summary>
        internal const int CullFrom = 5000;

        /// <summary>
        /// The screen share below which a dense model stops drawing.
        /// </summary>
        internal const float CullAt = 0.012f;

        /// <summary>
        /// How many power lines a tooltip shows before the letter cap counts.
        /// </summary>
        internal const int TipLines = 12;

        /// <summary>
        /// How many letters of power lines a tooltip shows at most.
        /// </summary>
        internal const int TipLetters = 1000;

        /// <summary>
        /// The models the upgrade bundle carries a newer version of, worn
        /// while the Upgrade legendaries setting is on.
        /// </summary>
        internal static readonly string[] UpgradedModels = new[]
        {
            "MP_LegendModel_Xiuhcoatl",
            "MP_LegendModel_Draugadrottinn",
            "MP_LegendModel_UlfrinnsFang",
            "MP_LegendModel_NightgodsEdge",
            "MP_LegendModel_NightgodsEdgeGreat",
            "MP_LegendModel_SkjaldmeyHringmaekir"
        };

        /// <summary>
        /// The turns worn where a newer model faces another way than the old
        /// one.
        /// </summary>
        private static readonly Dictionary<string, Vector3> UpgradedTurns = new Dictionary<string, Vector3>(StringComparer.Ordinal)
        {
            { "MP_LegendModel_Xiuhcoatl", new Vector3(0f, 180f, 0f) }
        };

        /// <summary>
        /// _made turns Register into a one-shot. _registering is true only while Registered runs,
        /// which is how ModelOf tells startup loads apart and records them in Early.
        /// </summary>
        private static bool _made;
        private static bool _registering;

        /// <summary>
        /// Definitions keyed by the name token of the item they make.
        /// </summary>
        private static readonly Dictionary<string, Legend> ByToken = new Dictionary<string, Legend>(StringComparer.Ordinal);

        /// <summary>
        /// Keys already logged by Tell. It stops taking keys at a hundred, after which Tell logs
        /// nothing new at all.
        /// </summary>
        private static readonly HashSet<string> Told = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// The built-in definitions, ready once <see cref="Register"/> has
        /// run.
        /// </summary>
        internal static IEnumerable<Legend> ShippedLegends { get { return Shipped.Values; } }

        /// <summary>
        /// The vault bundle's prefabs keyed by their name, used in place of
        /// the main bundle's models of the same name.
        /// </summary>
        internal static readonly Dictionary<string, GameObject> Swapped = new Dictionary<string, GameObject>(StringComparer.Ordinal);

        /// <summary>
        /// Built-in definitions keyed by prefab name. Registered fills it before trying Make, so a
        /// definition stays here even when its base item is missing; ApplyPack swaps in a newer
        /// definition only after a successful forge.
        /// </summary>
        private static readonly Dictionary<string, Legend> Shipped = new Dictionary<string, Legend>(StringComparer.Ordinal);
        /// <summary>
        /// Prefabs that already have their repair recipe, so Mend adds each recipe once however
        /// often it is called.
        /// </summary>
        private static readonly HashSet<string> Mended = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Model files loaded while the legendaries were being registered.
        /// </summary>
        private static readonly HashSet<string> Early = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>The red of the legendary lamp.</summary>
        internal static readonly Color HaloRed = new Color(1f, 0.1f, 0.08f, 1f);

        /// <summary>
        /// Built lazily by PlainMetal and then reused for every matte material.
        /// </summary>
        private static Texture2D _plainMetal;

        /// <summary>
        /// Prefabs whose particle material the mist borrows.
        /// </summary>
        private static readonly string[] PuffFrom =
        {
            "fx_goblinking_nova",
            "fx_Fader_Roar",
            "fx_lightningstaff_charge",
            "fx_chainlightning_spread"
        };

        /// <summary>
        /// The models loaded while the legendaries were being registered.
        /// </summary>
        internal static IEnumerable<string> EarlyModels { get { return Early; } }

        /// <summary>
        /// Whether the legendaries have been registered.
        /// </summary>
        internal static bool Made { get { return _made; } }

        /// <summary>On only once <see cref="InLoot"/> is bound and set.</summary>
        internal static bool Loot { get { return InLoot != null && InLoot.Value; } }

        /// <summary>
        /// Whether a built-in definition is marked as held back.
        /// </summary>
        internal static bool IsHeld(string prefab)
        {
            Legend legend;
            // An empty name or a prefab that is not a built-in definition counts as not held back.
            return !string.IsNullOrEmpty(prefab) && Shipped.TryGetValue(prefab, out legend) && legend != null && legend.Held;
        }

        /// <summary>
        /// Makes the legendaries and reserves the vault's slots beside them,
        /// once.
        /// </summary>
        internal static void Register()
        {
            // A second call returns at once. _made is set before the work begins, so a
            // registration that throws is not tried again.
            if (_made)
            {
                return;
            }

            _made = true;
            // Cleared in the finally block so an exception cannot leave ModelOf recording every
            // later model load as an early one.
            _registering = true;

            try
            {
                Registered();
            }
            finally
            {
                _registering = false;
            }

            // Early is logged as a sorted-by-insertion list of model names, or left off when
            // nothing loaded during registration.
            Plugin.Log.LogInfo("Supporter legendaries: " + LegendArt.Count.ToString() + " legendary look(s) wait in their bundles until first seen, " + Early.Count.ToString() + " model(s) were loaded at the start" + (Early.Count > 0 ? ": " + string.Join(", ", new List<string>(Early).ToArray()) : "") + ".");
        }

        /// <summary>
        /// Parses every built-in definition, forges the ones that belong to no vault slot, then
        /// reserves vault slots and gear and calls Rebuild, with memory measured around each stage
        /// and texture memory compared from start to end.
        /// </summary>
        private static void Registered()
        {
            Dictionary<string, long> before = new Dictionary<string, long>(StringComparer.Ordinal);
            // Texture memory before any legend is made, kept with a per-texture breakdown so
            // TextureChange can report the difference at the end.
            long textures = MemoryReport.TextureBytes(before);

            int made = 0;
            int shipped = 0;
            List<string> problems = new List<string>();
            foreach (Dictionary<string, object> raw in VaultPack.Builtin())
            {
                Legend legend = LegendDefinitions.Parse(raw, "built in", problems);
                // A null result means Parse rejected the entry and wrote the reason into problems.
                // A nonzero Slot marks a vault definition, which VaultSlots handles instead.
                if (legend == null || legend.Slot != 0)
                {
                    continue;
                }

                // Counted and recorded even when Make fails, so the final log reads as made out of
                // shipped, and a piece whose base item is missing keeps no Made prefab and so
                // stays out of All.
                shipped++;
                Shipped[legend.Prefab] = legend;
                MemoryReport.Snap snap = MemoryReport.Take();
                if (Make(legend))
                {
                    made++;
                }

                // The same snapshot feeds two labels: one per legend and one shared by every
                // shipped legend.
                MemoryReport.Inside("legend " + legend.Prefab, snap);
                MemoryReport.Inside("all shipped legends", snap);
            }

            // Problems are logged only after the loop, as one warning each.
            foreach (string problem in problems)
            {
                Plugin.Log.LogWarning("Supporter legendaries: " + problem + ".");
            }

            MemoryReport.Snap mark = MemoryReport.Take();
            // Vault slots and gear are reserved before Rebuild, since Rebuild reads
            // VaultSlots.Filled and VaultGear.Legends to fill All.
            int slots = VaultSlots.Register();
            MemoryReport.Inside("vault slots", mark);
            mark = MemoryReport.Take();
            int gear = VaultGear.Register();
            MemoryReport.Inside("vault gear", mark);
            mark = MemoryReport.Take();
            Rebuild();
            MemoryReport.Inside("rebuild", mark);
            Plugin.Log.LogInfo("Supporter legendaries: " + made.ToString() + " of " + shipped.ToString() + " shipped ready and " + slots.ToString() + " vault slot(s) and " + gear.ToString() + " vault gear slot(s) reserved. They drop only while Supporter legendaries in loot is on, and admins can always spawn them by name.");

            mark = MemoryReport.Take();
            // Started only after Rebuild, so the lists already hold every shipped legend when the
            // vault pack begins.
            VaultPack.Start();
            MemoryReport.Inside("vault pack start", mark);

            Plugin.Log.LogInfo("Supporter legendaries: " + MemoryReport.TextureChange(textures, before) + ".");
        }

        /// <summary>
        /// Rebuilds the list of every definition and the lookup by name token
        /// the rest of the mod reads from.
        /// </summary>
        internal static void Rebuild()
        {
            // Both lookups are rebuilt from nothing on each call, so a definition that left
            // Shipped or the vault disappears from them.
            All.Clear();
            ByToken.Clear();

            foreach (Legend legend in Shipped.Values)
            {
                // Only definitions that actually have a prefab behind them.
                if (legend.Made != null)
                {
                    All.Add(legend);
                }
            }

            // Filled vault slots join All after the shipped ones.
            foreach (Legend filled in VaultSlots.Filled())
            {
                All.Add(filled);
            }

            List<Legend> gear = VaultGear.Legends();
            foreach (Legend slot in gear)
            {
                // Vault gear enters All only when it has drops; gear without drops is reached by
                // token alone.
                if (slot.Drops != null && slot.Drops.Length > 0)
                {
                    All.Add(slot);
                }
            }

            // Later entries win on a shared token: shipped first, then filled vault slots, then
            // gear with drops, so a vault definition with the same token as a shipped one takes
            // over its lookups.
            foreach (Legend one in All)
            {
                if (!string.IsNullOrEmpty(one.Token))
                {
                    ByToken[one.Token] = one;
                }
            }

            // Gear with no drops is still findable by its token, but only where nothing in All
            // already claims that token.
            foreach (Legend slot in gear)
            {
                if (!string.IsNullOrEmpty(slot.Token) && !ByToken.ContainsKey(slot.Token))
                {
                    ByToken[slot.Token] = slot;
                }
            }

            // The gear list is widened with the tier legends and every entry of All not yet in it,
            // and that combined list is what LegendCasts is allowed to cast from.
            gear.AddRange(VaultGear.TierLegends());
            foreach (Legend one in All)
            {
                if (!gear.Contains(one))
                {
                    gear.Add(one);
                }
            }

            // Each downstream system is refreshed from the new lists, in this order, on every
            // Rebuild.
            LegendCasts.Allow(gear);
            LegendFinds.Rebuild(All);
            VaultWorn.Changed();

            TwoHandsAsOne.Apply();

            SpearsForward.Apply();
        }

        /// <summary>
        /// Makes the prefab from the nearest game item.
        /// 
        /// Vanilla items are only in ObjectDB once the game's prefabs have
        /// been registered, so the copy is made here rather than when the mod
        /// loads.
        /// </summary>
        private static bool Make(Legend legend)
        {
            // A prefab already registered under this name is adopted as it stands: no clone, no
            // forge, no recipe and no log line.
            GameObject existing = PrefabManager.Instance.GetPrefab(legend.Prefab);
            if (existing != null)
            {
                legend.Made = existing;
                return true;
            }

            GameObject source = PrefabManager.Instance.GetPrefab(legend.Base);
            ItemDrop sourceItem = source != null ? source.GetComponent<ItemDrop>() : null;
            // The base item must carry ItemDrop with item data and shared data; without them there
            // is nothing to shape from and the legend is left out with Made unset.
            if (sourceItem == null || sourceItem.m_itemData == null || sourceItem.m_itemData.m_shared == null)
            {
                Plugin.Log.LogWarning("Supporter legendaries: the game has no " + legend.Base + " to shape " + legend.Prefab + " from, so it is left out. Everything else is unaffected.");
                return false;
            }

            // Jotunn names the clone after the legend's prefab, which is the name later matched by
            // ShareTheData and Redress.
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(legend.Prefab, source);
            if (prefab == null)
            {
                Plugin.Log.LogWarning("Supporter legendaries: " + legend.Prefab + " could not be cloned from " + legend.Base + ", so it is left out.");
                return false;
            }

            ItemDrop item = prefab.GetComponent<ItemDrop>();
            // When the clone still points at the base item's SharedData, writing to it would
            // change every plain copy of the base item too, so RedOne.Apart supplies a separate
            // one; if it cannot, the legend is dropped rather than touching the base.
            if (item.m_itemData.m_shared == sourceItem.m_itemData.m_shared)
            {
                ItemDrop.ItemData.SharedData own = RedOne.Apart(item.m_itemData.m_shared);
                if (own == null)
                {
                    Plugin.Log.LogWarning("Supporter legendaries: " + legend.Prefab + " shares its data with " + legend.Base + " and a copy could not be made, so it is left out rather than changing " + legend.Base + ".");
                    return false;
                }

                item.m_itemData.m_shared = own;
            }

            // fresh is true here, so Forged skips the rebody and refill steps that only an
            // in-place update needs.
            string forged = Forge(prefab, legend, true);
            if (forged == null)
            {
                return false;
            }

            // Into the game's own item list too, so the drop survives being
            // dropped.
            if (!ItemManager.Instance.AddItem(new CustomItem(prefab, false)))
            {
                Plugin.Log.LogWarning("Supporter legendaries: " + legend.Prefab + " could not be added to the game's item list, so it will not survive being dropped.");
                return false;
            }

            // Only a piece that made it into the item list gets its repair recipe.
            Mend(legend);
            Plugin.Log.LogInfo(forged);
            return true;
        }

        /// <summary>
        /// Shapes a clone from its nearest game item and its definition.
        /// 
        /// The same pass serves the first make and an in-place update.
        /// </summary>
        internal static string Forge(GameObject prefab, Legend legend, bool fresh)
        {
            // LegendArt's record for this prefab is cleared before the forge starts, and again
            // inside Forged once the stats are set.
            LegendArt.Forget(prefab);

            // BeginForge and EndForge bracket the whole pass; the finally block keeps them paired
            // even when Forged throws.
            LegendWaking.BeginForge();
            try
            {
                return Forged(prefab, legend, fresh);
            }
            finally
            {
                LegendWaking.EndForge();
            }
        }

        /// <summary>
        /// Returns the log line for the forged piece, or null when it could not be shaped; Make
        /// then returns false and ApplyPack keeps the old definition in Shipped.
        /// </summary>
        private static string Forged(GameObject prefab, Legend legend, bool fresh)
        {
            GameObject source = PrefabManager.Instance.GetPrefab(legend.Base);
            ItemDrop sourceItem = source != null ? source.GetComponent<ItemDrop>() : null;
            ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (sourceItem == null || sourceItem.m_itemData == null || sourceItem.m_itemData.m_shared == null || item == null || item.m_itemData == null)
            {
                Plugin.Log.LogWarning("Supporter legendaries: the game has no " + legend.Base + " to shape " + legend.Prefab + " from, so it is left as it was.");
                return null;
            }

            // A clone with no shared data at all gets an empty one, so the steps below always have
            // something to write to.
            if (item.m_itemData.m_shared == null)
            {
                item.m_itemData.m_shared = new ItemDrop.ItemData.SharedData();
            }

            ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;

            // The body comes from the parent; only what names the item is ours.
            if (!fresh)
            {
                if (!VaultSlots.Rebody(prefab, source))
                {
                    return null;
                }

                Refill(shared, sourceItem.m_itemData.m_shared);
            }

            // Earlier powers recorded on this shared data are forgotten before LegendPowers.Arm
            // runs again below.
            LegendPowers.Forget(shared);

            // The name token doubles as the key ByToken is built on, and m_name is what Of reads,
            // so this assignment is what links every spawned copy back to its definition. A Plain
            // legend gets kind -1 whatever its element.
            legend.Token = Loc.Token(legend.NameKey);
            legend.Kind = legend.Plain ? -1 : LootRarity.KindIndex(legend.Element);
            shared.m_name = legend.Token;
            shared.m_description = Loc.Token(legend.DescKey);
            // m_dropPrefab points at the prefab itself; ShareTheData and Redress read its name to
            // find the forged shared data.
            item.m_itemData.m_dropPrefab = prefab;

            string stats = Temper(shared, legend);

            // Full durability from the new maximum.
            item.m_itemData.m_durability = shared.m_maxDurability;

            LegendArt.Forget(prefab);

            // Its own look as the bundle named it, else the parent's.
            int mode = LegendArt.Mode(LegendLibrary.Waits(legend));
            legend.ArtLater = mode != 0;
            // Emptied so that the steps below can collect the throws this forge makes; mode 1
            // hands them to LegendArt.Wait and Clothe dresses them later.
            legend.Throws.Clear();
            MemoryReport.Snap mark = MemoryReport.Take();
            legend.Shaped = legend.ArtLater ? Expected(legend) : Dress(prefab, legend);
            MemoryReport.Inside("dress", mark);

            mark = MemoryReport.Take();
            string altered = LegendStaffHold.Stand(shared, legend);
            MemoryReport.Inside("staff hold", mark);

            mark = MemoryReport.Take();
            // Recolouring is skipped when the piece wears its own model or its look is deferred;
            // in the deferred case Clothe recolours if dressing then fails.
            int metal = legend.Shaped || legend.ArtLater ? 0 : Recolour(prefab, legend.Tints);
            // The tint is applied only when the piece has no icon of its own, since the second
            // call is skipped once OwnIcon succeeds.
            bool icon = OwnIcon(shared, legend) || TintIcons(shared, legend.Tints);
            MemoryReport.Inside("colour and icon", mark);

            mark = MemoryReport.Take();
            // Each power step returns a text suffix, and the suffixes are joined onto the piece's
            // log line.
            string powers = LegendPowers.Arm(shared, legend);
            MemoryReport.Inside("legend powers", mark);
            mark = MemoryReport.Take();
            powers += StormwingPowers.Arm(shared, legend);
            MemoryReport.Inside("stormwing powers", mark);
            powers += LegendLibrary.Forge(prefab, shared, legend);

            string look;
            if (mode == 0)
            {
                // Only in mode 0 does the library dress the piece now; in mode 1 Clothe calls the
                // same dress step later.
                powers += LegendLibrary.Dress(prefab, shared, legend);
                look = legend.Shaped ? ", wearing its own model " + legend.Model : ", " + metal.ToString() + " material(s) recoloured";
            }
            else if (mode == 1)
            {
                List<GameObject> forLater = new List<GameObject>();
                foreach (LaterThrow one in legend.Throws)
                {
                    forLater.Add(one.Made);
                }

                // The callback captures this prefab and definition, so Clothe later dresses
                // exactly the forged object, along with the throws collected above.
                LegendArt.Wait(prefab, () => Clothe(prefab, legend), forLater);
                look = ", its model and looks waiting in their bundle until it is first seen";
            }
            else
            {
                look = ", its looks left to the players";
            }

            // Stamped only once every part of the piece was written out.
            legend.Made = prefab;
            // Element is printed from the tier value in the stats part and the icon part says
            // whether the game's icon was kept.
            return "Supporter legendaries: " + legend.Prefab + " is " + legend.NameEnglish + " (" + legend.Origin + ") for " + legend.Supporter + ", built on " + legend.Base + " at " + legend.Tier.Name + ": " + stats + look + altered + (icon ? ", with its own icon" : ", icon kept as the game's") + powers + ".";
        }

        /// <summary>Whether a model is asked for and reachable.</summary>
        private static bool Expected(Legend legend)
        {
            // False when no model is named, or when a headless server would have to load it from a
            // vault bundle, which it never does.
            return !string.IsNullOrEmpty(legend.Model) && (!VaultPack.Headless || !VaultPack.IsVaultBundle(legend.ModelBundle));
        }

        /// <summary>
        /// Puts a piece's own model and looks on once it is first seen.
        /// </summary>
        private static string Clothe(GameObject prefab, Legend legend)
        {
            // A prefab without shared data is left as it is and adds nothing to the log.
            ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            ItemDrop.ItemData.SharedData shared = item != null && item.m_itemData != null ? item.m_itemData.m_shared : null;
            if (shared == null)
            {
                return "";
            }

            LegendWaking.BeginForge();
            try
            {
                // Cleared first, so code that runs during dressing sees the piece as no longer
                // waiting.
                legend.ArtLater = false;

                legend.Shaped = Dress(prefab, legend);
                // Recolours only when the own model could not be put on, the same fallback Forged
                // uses in mode 0.
                int metal = legend.Shaped ? 0 : Recolour(prefab, legend.Tints);
                int thrown = 0;
                foreach (LaterThrow make in legend.Throws)
                {
                    // Each deferred throw gets its asset from the legend's own model bundle; an
                    // empty asset name passes null to ReturningThrow.Clothe.
                    GameObject asset = string.IsNullOrEmpty(make.Asset) ? null : ModelOf(legend.ModelBundle, make.Asset);
                    if (ReturningThrow.Clothe(make.Made, asset, make.Rule))
                    {
                        thrown++;
                    }
                }

                // Emptied so the same throws are not clothed twice if the callback runs again.
                legend.Throws.Clear();
                string dressed = LegendLibrary.Dress(prefab, shared, legend);
                return ", " + (legend.Shaped ? "wearing " + legend.Model : metal.ToString() + " material(s) recoloured") + (thrown > 0 ? ", " + thrown.ToString() + " throw(s) carrying it" : "") + dressed;
            }
            finally
            {
                LegendWaking.EndForge();
            }
        }

        /// <summary>
        /// Copies every field of a source's shared data onto a target, keeping
        /// the attacks, damage modifiers and icons as copies of their own.
        /// </summary>
        internal static void Refill(ItemDrop.ItemData.SharedData target, ItemDrop.ItemData.SharedData source)
        {
            // Every instance field, public or not, is copied by reflection, skipping constants and
            // readonly fields. The copy is shallow, so reference fields end up shared with the
            // source, which is why attacks, damage modifiers and icons are replaced with copies
            // below.
            foreach (System.Reflection.FieldInfo field in typeof(ItemDrop.ItemData.SharedData).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance))
            {
                if (field == null || field.IsStatic || field.IsLiteral || field.IsInitOnly)
                {
                    continue;
                }

                field.SetValue(target, field.GetValue(source));
            }

            ItemDrop.ItemData.ItemType kind;
            ItemDrop.ItemData.AnimationState animation;
            Attack primary;
            Attack secondary;
            // Item type, animation state and attacks come from TwoHandsAsOne.AsMade rather than
            // from the values just copied, overriding them.
            TwoHandsAsOne.AsMade(source, out kind, out animation, out primary, out secondary);
            target.m_itemType = kind;
            target.m_animationState = animation;
            // Attacks are cloned so that Temper's stamina changes touch only this piece, not the
            // source item's attacks.
            target.m_attack = primary != null ? primary.Clone() : null;
            target.m_secondaryAttack = secondary != null ? secondary.Clone() : null;

            // A null list or icon array on the source becomes an empty one on the target.
            target.m_damageModifiers = source.m_damageModifiers != null ? new List<HitData.DamageModPair>(source.m_damageModifiers) : new List<HitData.DamageModPair>();
            target.m_icons = source.m_icons != null ? (Sprite[])source.m_icons.Clone() : new Sprite[0];
        }

        /// <summary>
        /// Sets the copy's stats from its tier and returns one line describing
        /// them.
        /// </summary>
        private static string Temper(ItemDrop.ItemData.SharedData shared, Legend legend)
        {
            // Damage is scaled so the largest of blunt, slash and pierce lands on the tier's
            // physical value. Example: slash 40, blunt 10, tier physical 60 gives scale 1.5, so
            // slash 60 and blunt 15; chop 30 becomes 45 unless the tier sets its own chop.
            HitData.DamageTypes damages = shared.m_damages;
            float primary = Mathf.Max(damages.m_blunt, Mathf.Max(damages.m_slash, damages.m_pierce));
            // A tier physical below zero, or a base with no physical damage, leaves scale at 1 and
            // every value unchanged.
            float scale = primary > 0f && legend.Tier.Physical >= 0f ? legend.Tier.Physical / primary : 1f;
            damages.m_blunt = Mathf.Round(damages.m_blunt * scale);
            damages.m_slash = Mathf.Round(damages.m_slash * scale);
            damages.m_pierce = Mathf.Round(damages.m_pierce * scale);
            damages.m_chop = legend.Tier.Chop > 0f ? legend.Tier.Chop : Mathf.Round(damages.m_chop * scale);
            damages.m_pickaxe = Mathf.Round(damages.m_pickaxe * scale);
            // A base with no physical damage at all, such as a piece that only chops, gets the
            // whole tier physical value as blunt.
            if (primary <= 0f && legend.Tier.Physical > 0f)
            {
                damages.m_blunt = legend.Tier.Physical;
            }

            // A legend whose kind is -1 and whose damages total zero falls back to the element's
            // kind, so a Plain piece with no damage still receives element damage.
            int kind = legend.Kind >= 0 || damages.GetTotalDamage() > 0f ? legend.Kind : LootRarity.KindIndex(legend.Element);
            if (kind >= 0 && legend.Tier.Element > 0f)
            {
                LootRarity.AddKind(ref damages, kind, legend.Tier.Element);
            }

            // With no kind, a tier that names a damage type in Into adds its element amount as
            // that type, read with Spirit as the default.
            if (kind < 0 && !string.IsNullOrEmpty(legend.Tier.Into) && legend.Tier.Element > 0f)
            {
                damages.Add(LegendKit.Bite(LegendDefinitions.Bite(legend.Tier.Into, HitData.DamageType.Spirit), legend.Tier.Element), 1);
            }

            // The adjusted damages are written back to the shared data here, after every step
            // above.
            shared.m_damages = damages;
            // Legendaries have a single quality level. Durability and block power are only ever
            // raised to the tier's values, never lowered.
            shared.m_maxQuality = 1;
            shared.m_maxDurability = Mathf.Max(shared.m_maxDurability, legend.Tier.Durability);
            shared.m_blockPower = Mathf.Max(shared.m_blockPower, legend.Tier.Block);
            shared.m_canBeReparied = true;

            // Tier stamina sets the primary attack's cost; the secondary keeps the parent's ratio,
            // clamped to between 1 and 4, or 2 when either cost is zero. Example: 10 and 20 give
            // ratio 2, so a tier stamina of 14 makes the secondary 28; 10 and 50 clamp to 4.
            if (legend.Tier.Stamina > 0f && shared.m_attack != null)
            {
                // The secondary keeps the parent's ratio to the primary.
                float primaryStamina = shared.m_attack.m_attackStamina;
                float secondaryStamina = shared.m_secondaryAttack != null ? shared.m_secondaryAttack.m_attackStamina : 0f;
                float costRatio = primaryStamina > 0f && secondaryStamina > 0f ? Mathf.Clamp(secondaryStamina / primaryStamina, 1f, 4f) : 2f;
                shared.m_attack.m_attackStamina = legend.Tier.Stamina;
                if (shared.m_secondaryAttack != null)
                {
                    shared.m_secondaryAttack.m_attackStamina = legend.Tier.Stamina * costRatio;
                }
            }

            // A negative tier value means keep the parent's value for block force, parry, weight,
            // knockback and armour.
            if (legend.Tier.BlockForce >= 0f)
            {
                shared.m_deflectionForce = legend.Tier.BlockForce;
            }

            if (legend.Tier.Parry >= 0f)
            {
                shared.m_timedBlockBonus = legend.Tier.Parry;
            }

            if (legend.Tier.Weight >= 0f)
            {
                shared.m_weight = legend.Tier.Weight;
            }

            // Movement uses NaN as its keep marker, since a negative movement modifier is a real
            // value.
            if (!float.IsNaN(legend.Tier.Movement))
            {
                shared.m_movementModifier = legend.Tier.Movement;
            }

            if (legend.Tier.Knockback >= 0f)
            {
                shared.m_attackForce = legend.Tier.Knockback;
            }

            if (legend.Tier.Armor >= 0f)
            {
                shared.m_armor = legend.Tier.Armor;
                // Armour per level is zeroed along with the fixed armour value, so the tier's
                // armour is the whole of it.
                shared.m_armorPerLevel = 0f;
            }

            StringBuilder line = new StringBuilder();
            // Worn pieces report armour, weight and durability only.
            if (legend.Worn)
            {
                line.Append("armour ");
                line.Append(Mathf.RoundToInt(shared.m_armor).ToString(System.Globalization.CultureInfo.InvariantCulture));
                line.Append(" when grown, weight ");
                line.Append(shared.m_weight.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture));
                line.Append(", durability ");
                line.Append(Mathf.RoundToInt(shared.m_maxDurability).ToString(System.Globalization.CultureInfo.InvariantCulture));
                return line.ToString();
            }

            // Physical is the sum of slash, blunt and pierce after scaling. The element figure is
            // the tier value, so it reads as set even when no element damage was added.
            line.Append(Mathf.RoundToInt(damages.m_slash + damages.m_blunt + damages.m_pierce).ToString(System.Globalization.CultureInfo.InvariantCulture));
            line.Append(" physical, ");
            line.Append(Mathf.RoundToInt(legend.Tier.Element).ToString(System.Globalization.CultureInfo.InvariantCulture));
            line.Append(' ');
            line.Append(legend.Element.ToString().ToLowerInvariant());
            line.Append(", ");
            line.Append(Mathf.RoundToInt(damages.m_chop).ToString(System.Globalization.CultureInfo.InvariantCulture));
            line.Append(" chop, durability ");
            line.Append(Mathf.RoundToInt(shared.m_maxDurability).ToString(System.Globalization.CultureInfo.InvariantCulture));
            line.Append(", block ");
            line.Append(Mathf.RoundToInt(shared.m_blockPower).ToString(System.Globalization.CultureInfo.InvariantCulture));
            line.Append(", block force ");
            line.Append(Mathf.RoundToInt(shared.m_deflectionForce).ToString(System.Globalization.CultureInfo.InvariantCulture));
            line.Append(", parry ");
            line.Append(shared.m_timedBlockBonus.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
            return line.ToString();
        }

        /// <summary>
        /// The legendary's own model asset, or none at all.
        /// </summary>
        /// <param name="bundle">The bundle's file name, or <c>null</c> for the main one.</param>
        internal static GameObject ModelOf(string bundle, string asset)
        {
            // An empty asset name means the legend has no model of its own.
            if (string.IsNullOrEmpty(asset))
            {
                return null;
            }

            // Loads caught while registering are kept in Early for the startup log, except those
            // made while LegendArt is clothing.
            if (_registering && !LegendArt.Clothing)
            {
                // Recorded as loaded while the legendaries were registered.
                Early.Add(asset);
            }

            // The vault bundle's own prefab when a copy of the pack has made
            // one, else the newer model, else by name from its bundle.
            GameObject swapped;
            // Lookup order: a vault copy in Swapped, then the newer model while upgrades are on,
            // then the vault bundle, then the named bundle or the main one. A null bundle becomes
            // BundleShort plus .bundle, which equals BundleName.
            if (Swapped.Count > 0 && Swapped.TryGetValue(asset, out swapped) && swapped != null)
            {
                return swapped;
            }

            GameObject newer = UpgradeOf(asset);
            if (newer != null)
            {
                return newer;
            }

            if (VaultPack.IsVaultBundle(bundle))
            {
                return VaultPack.Prefab(bundle, asset);
            }

            return Bundles.Prefab((string.IsNullOrEmpty(bundle) ? BundleShort : bundle) + ".bundle", asset);
        }

        /// <summary>
        /// The name under which <see cref="UpgradeBundle"/> carries the newer
        /// model of an asset, or no name at all.
        /// </summary>
        internal static string UpgradeName(string asset)
        {
            // Only assets listed in UpgradedModels have a newer name; any other gives null.
            if (string.IsNullOrEmpty(asset) || Array.IndexOf(UpgradedModels, asset) < 0)
            {
                return null;
            }

            return UpgradePrefix + asset.Substring(ModelPrefix.Length);
        }

        /// <summary>
        /// The newer prefab of an asset, or none while the upgrades are off or
        /// the asset has no newer model.
        /// </summary>
        internal static GameObject UpgradeOf(string asset)
        {
            // Null while the setting is unbound, so nothing is upgraded before the config is read.
            if (Upgraded == null || !Upgraded.Value)
            {
                return null;
            }

            string name = UpgradeName(asset);
            return name != null ? Bundles.Prefab(UpgradeBundle, name) : null;
        }

        /// <summary>
        /// A piece's own icon, from its own bundle when that holds it and this
        /// mod's otherwise.
        /// </summary>
        internal static Sprite SpriteOf(string bundle, string asset)
        {
            if (string.IsNullOrEmpty(asset))
            {
                return null;
            }

            // A vault bundle gives no sprite on a headless server; otherwise the vault's sprite,
            // falling back to the main bundle's of the same name.
            if (VaultPack.IsVaultBundle(bundle))
            {
                if (VaultPack.Headless)
                {
                    return null;
                }

                Sprite swapped = VaultPack.Sprite(bundle, asset);
                return swapped != null ? swapped : Bundles.Sprite(BundleName, asset);
            }

            string name = (string.IsNullOrEmpty(bundle) ? BundleShort : bundle) + ".bundle";
            // A named bundle that lacks the icon while the main bundle holds it falls back to the
            // main bundle; every other case reads from the named bundle.
            return name != BundleName && !Bundles.Holds(name, asset) && Bundles.Holds(BundleName, asset) ? Bundles.Sprite(BundleName, asset) : Bundles.Sprite(name, asset);
        }

        // The first particle material found on one of the candidate prefabs,
        // or none.
        private static Material Puff()
        {
            // The candidates are tried in order and the first particle renderer with a material
            // wins; when none of the prefabs exists the mist keeps the default particle material.
            for (int i = 0; i < PuffFrom.Length; i++)
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab(PuffFrom[i]);
                if (prefab == null)
                {
                    continue;
                }

                foreach (ParticleSystemRenderer found in prefab.GetComponentsInChildren<ParticleSystemRenderer>(true))
                {
                    if (found != null && found.sharedMaterial != null)
                    {
                        return found.sharedMaterial;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// A red point light carried by the worn piece.
        /// </summary>
        internal static void Lamp(GameObject worn)
        {
            // The lamp is a child of the worn piece at its origin, so it moves with it; red, range
            // 4.5, intensity 2, no shadows, always drawn per pixel.
            GameObject glow = new GameObject("MP_LegendLamp");
            glow.transform.SetParent(worn.transform, false);
            glow.transform.localPosition = Vector3.zero;

            Light source = FxCalm.Calm(glow.AddComponent<Light>());
            source.type = LightType.Point;
            source.color = HaloRed;
            source.range = 4.5f;
            source.intensity = 2f;
            source.shadows = LightShadows.None;
            source.renderMode = LightRenderMode.ForcePixel;
            glow.layer = worn.layer;

            LegendFx.Far(source);
        }

        /// <summary>
        /// Red smoke rising off the piece, sized to its own box.
        /// </summary>
        internal static void Mist(GameObject worn)
        {
            // The box spans every non-particle renderer, so earlier effects do not make the mist
            // bigger; a piece with no such renderer gets no mist.
            Bounds bounds = new Bounds(worn.transform.position, Vector3.zero);
            bool first = true;
            foreach (Renderer mesh in worn.GetComponentsInChildren<Renderer>(true))
            {
                if (mesh == null || mesh is ParticleSystemRenderer)
                {
                    continue;
                }

                if (first)
                {
                    bounds = mesh.bounds;
                    first = false;
                }
                else
                {
                    bounds.Encapsulate(mesh.bounds);
                }
            }

            if (first)
            {
                return;
            }

            // The box's longest side sizes every part of the mist. Example: a 2 m span gives
            // particles 0.52 across, while a 1 m span would give 0.26 and is raised to the 0.4
            // floor.
            float span = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
            GameObject emitter = new GameObject("MP_LegendMist");
            emitter.transform.SetParent(worn.transform, false);
            emitter.transform.localPosition = Vector3.zero;
            emitter.transform.localRotation = Quaternion.identity;

            ParticleSystem system = FxCalm.Calm(emitter.AddComponent<ParticleSystem>());
            ParticleSystem.MainModule main = system.main;
            main.loop = true;
            main.playOnAwake = true;
            main.startLifetime = 2.4f;
            main.startSpeed = 0.1f;
            main.startSize = Mathf.Max(0.4f, span * 0.26f);
            main.startColor = new Color(0.85f, 0.04f, 0.08f, 0.85f);
            // World simulation space leaves the particles behind as the piece moves, so they trail
            // it.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 80;

            ParticleSystem.EmissionModule emission = system.emission;
            emission.rateOverTime = 30f;

            ParticleSystem.ShapeModule shape = system.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            // The emission box is long along local z and shifted forward by 0.42 of the span, so
            // smoke rises along the length of the piece rather than its middle.
            shape.scale = new Vector3(span * 0.16f, span * 0.16f, span * 0.62f);
            shape.position = new Vector3(0f, 0f, span * 0.42f);

            ParticleSystem.ColorOverLifetimeModule over = system.colorOverLifetime;
            over.enabled = true;
            // Each puff fades in to 0.9 alpha by thirty percent of its life and out to nothing at
            // the end, darkening from red to near black.
            Gradient fade = new Gradient();
            fade.SetKeys(
                new[] { new GradientColorKey(new Color(0.62f, 0.02f, 0.06f), 0f), new GradientColorKey(new Color(0.1f, 0f, 0.1f), 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.9f, 0.3f), new GradientAlphaKey(0f, 1f) });
            over.color = fade;

            ParticleSystemRenderer draw = emitter.GetComponent<ParticleSystemRenderer>();
            Material puff = Puff();
            if (puff != null)
            {
                // Tinted rather than kept white.
                Material own = new Material(puff);
                own.name = "MP_LegendMist";
                // Only colour properties the borrowed shader has are set, so the same loop works
                // whichever candidate supplied the material.
                foreach (string property in new[] { "_Color", "_TintColor", "_EmissionColor" })
                {
                    if (own.HasProperty(property))
                    {
                        own.SetColor(property, new Color(0.95f, 0.04f, 0.09f, 0.9f));
                    }
                }

                draw.sharedMaterial = own;
            }

            draw.renderMode = ParticleSystemRenderMode.Billboard;
            emitter.layer = worn.layer;
            Plugin.Detail("Supporter legendaries: the mist is drawn on " + (draw.sharedMaterial != null && draw.sharedMaterial.shader != null ? draw.sharedMaterial.shader.name : "nothing") + ", box " + bounds.size.ToString("F2") + ".");

            // Shadows are switched off on the smoke.
            draw.shadowCastingMode = ShadowCastingMode.Off;
            draw.receiveShadows = false;
        }

        /// <summary>
        /// Wraps the model's meshes in rarity shells and lights their
        /// emission.
        /// </summary>
        private static void Halo(GameObject worn, Legend legend)
        {
            if (worn == null)
            {
                return;
            }

            // Named parts get their own colour each, else the whole model
            // one.
            List<GameObject> shells = new List<GameObject>();
            // Every transform under the model whose name exactly matches a part key gets a shell
            // in that part's colour, so two bones with the same name are both wrapped.
            if (legend.HaloParts.Count > 0)
            {
                foreach (Transform bone in worn.GetComponentsInChildren<Transform>(true))
                {
                    foreach (KeyValuePair<string, Color> part in legend.HaloParts)
                    {
                        if (bone.name == part.Key)
                        {
                            RarityShell.Wrap(bone.gameObject, legend.Step, part.Value, shells);
                        }
                    }
                }
            }
            else
            {
                RarityShell.Wrap(worn, legend.Step, legend.HaloColour, shells);
            }

            int lit = 0;
            Color colour = legend.Lit;
            // A Lit colour with zero alpha yields an empty renderer list, so emission stays
            // untouched and only the shells are added.
            foreach (Renderer mesh in colour.a > 0f ? worn.GetComponentsInChildren<Renderer>(true) : new Renderer[0])
            {
                if (LegendLit.Skipped(mesh))
                {
                    continue;
                }

                // Renderer.materials gives per-renderer instances, so lighting them does not
                // change the bundle's shared materials; the array is written back after the loop.
                Material[] materials = mesh.materials;
                for (int i = 0; i < materials.Length; i++)
                {
                    if (materials[i] == null || !materials[i].HasProperty("_EmissionColor"))
                    {
                        continue;
                    }

                    materials[i].EnableKeyword("_EMISSION");
                    materials[i].globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                    // Strength is divided by LegendEmit.Share for each material before FxCalm.Emit
                    // adjusts it, so materials with different emission maps come out at a matching
                    // glow.
                    materials[i].SetColor("_EmissionColor", FxCalm.Emit(colour * (legend.LitStrength / LegendEmit.Share(materials[i])), materials[i], 2));
                    lit++;
                }

                mesh.materials = materials;
            }

            Plugin.Detail("Supporter legendaries: " + legend.Prefab + " wears " + shells.Count.ToString() + " shell(s) and " + lit.ToString() + " lit material(s).");
        }

        /// <summary>
        /// Puts the bundle's own mesh on the copy's attachment, replacing the
        /// parent's mesh there.
        /// </summary>
        private static bool Dress(GameObject copy, Legend legend)
        {
            // No file, or none a headless server loads, is the parent's look.
            if (string.IsNullOrEmpty(legend.Model) || (VaultPack.Headless && VaultPack.IsVaultBundle(legend.ModelBundle)))
            {
                return false;
            }

            MemoryReport.Snap step = MemoryReport.Take();
            // The model is fetched through ModelOf, so Swapped vault copies and the upgraded
            // models apply here too.
            GameObject asset = ModelOf(legend.ModelBundle, legend.Model);
            MemoryReport.Inside("dress model load", step);
            Transform attach = copy.transform.Find("attach");
            if (asset == null || attach == null)
            {
                // The piece keeps its recoloured parent rather than losing its
                // mesh altogether.
                Plugin.Log.LogWarning("Supporter legendaries: " + legend.Prefab + " could not find its own model " + legend.Model + ", so it wears a recoloured " + legend.Base + " instead.");
                return false;
            }

            // The parent's meshes come off, its effects stay.
            int removed = 0;
            // The parent's mesh box is taken before its meshes are removed, for Reseat to move its
            // effects into the new model's box.
            bool had = Measure(attach, attach, out Bounds old);
            foreach (Renderer mesh in attach.GetComponentsInChildren<Renderer>(true))
            {
                if (mesh == null || mesh is ParticleSystemRenderer)
                {
                    continue;
                }

                MeshFilter filter = mesh.GetComponent<MeshFilter>();
                // DestroyImmediate rather than Destroy, since Destroy waits for the end of the
                // frame and this prefab is searched again for renderers and effects within this
                // same call.
                UnityEngine.Object.DestroyImmediate(mesh);
                if (filter != null)
                {
                    UnityEngine.Object.DestroyImmediate(filter);
                }

                removed++;
            }

            step = MemoryReport.Take();
            // Placed under the attachment with its local transform kept, then zeroed so it sits
            // exactly at the socket.
            GameObject made = UnityEngine.Object.Instantiate(asset, attach, false);
            MemoryReport.Inside("dress instantiate", step);
            made.name = legend.Model;
            made.transform.localPosition = Vector3.zero;
            // An upgraded model with its own turn gets it applied after the definition's turn; for
            // example the upgraded Xiuhcoatl also turns 180 degrees about y.
            bool swapped = asset == UpgradeOf(legend.Model) && UpgradedTurns.ContainsKey(legend.Model);
            made.transform.localRotation = swapped ? Quaternion.Euler(legend.ModelTurn) * Quaternion.Euler(UpgradedTurns[legend.Model]) : Quaternion.Euler(legend.ModelTurn);

            made.transform.localScale = Vector3.one;

            // Only the model's own root LOD group is kept.
            OneLodGroup(made);

            step = MemoryReport.Take();
            // Doubling sides happens before sizing and painting, so both read the doubled meshes.
            int sided = legend.ModelBothSides ? BothSides(made) : 0;
            // Sizing must come before the new box is measured for Reseat, or the effects would be
            // placed by the unscaled model.
            string size = Sized(attach, made, legend) + (sided > 0 ? ", " + sided.ToString() + " mesh(es) drawn from both sides" : "");
            MemoryReport.Inside("dress sides and paint", step);
            int even = LegendEmit.Even(made);
            if (even > 0)
            {
                size += ", " + even.ToString() + " dim glow map(s) brought up to the calm legendary glow";
            }

            if (legend.ModelGameShader)
            {
                // Returns how many materials were moved onto the game's weapon shader, which is
                // added to the log line.
                int shaded = AllarixUlfhednar.GameShade(made, 0.1f, AllarixUlfhednar.WeaponTemplates);
                size += ", " + shaded.ToString() + " material(s) on the game's own weapon shader";
            }

            step = MemoryReport.Take();
            if (legend.Form != null && !string.IsNullOrEmpty(legend.Form.Model))
            {
                // Another model at the same socket, hidden until it is chosen.
                GameObject other = ModelOf(legend.ModelBundle, legend.Form.Model);
                // The second shape is dressed like the main one, painted, evened, layered and
                // haloed, then hidden; a missing asset only logs and the piece keeps one shape.
                if (other == null)
                {
                    Plugin.Log.LogWarning("Supporter legendaries: " + legend.Prefab + " has no " + legend.Form.Model + " to change into, so it keeps one shape.");
                }
                else
                {
                    GameObject shifted = UnityEngine.Object.Instantiate(other, attach, false);
                    shifted.name = legend.Form.Model;
                    shifted.transform.localPosition = Vector3.zero;
                    shifted.transform.localRotation = Quaternion.identity;
                    shifted.transform.localScale = Vector3.one;
                    OneLodGroup(shifted);

                    Painted(shifted, legend);
                    LegendEmit.Even(shifted);

                    foreach (Transform node in shifted.GetComponentsInChildren<Transform>(true))
                    {
                        node.gameObject.layer = attach.gameObject.layer;
                    }

                    if (legend.Halo)
                    {
                        Halo(shifted, legend);
                    }

                    shifted.SetActive(false);
                }
            }

            MemoryReport.Inside("dress form", step);
            // The whole new model takes the attachment's layer, so it draws and collides like the
            // part it replaced.
            foreach (Transform node in made.GetComponentsInChildren<Transform>(true))
            {
                node.gameObject.layer = attach.gameObject.layer;
            }

            bool needed = Measure(attach, made.transform, out Bounds now);
            // Effects are only moved when both the old and the new model had a measurable mesh
            // box.
            int followed = had && needed ? Reseat(attach, made.transform, old, now) : 0;
            int smaller = Calmed(attach, made.transform, legend);

            step = MemoryReport.Take();
            // Halo comes after sizing and reseating, so the shells fit the final model.
            if (legend.Halo)
            {
                Halo(made, legend);
            }

            MemoryReport.Inside("dress halo", step);
            step = MemoryReport.Take();
            AnimusSkjoldr.Dress(legend, made);
            MemoryReport.Inside("dress animus", step);

            // FarCull does nothing when the model has a LOD group anywhere below it, so a model
            // that kept its own root group is never culled twice.
            int dense = FarCull(made);
            if (dense > 0)
            {
                Plugin.Detail("Supporter legendaries: " + legend.Prefab + " has " + dense.ToString() + " triangles, so it stops drawing when it is a speck on screen.");
            }

            // The swing trail's ends, in the hold's own frame.
            Transform trail = attach.Find("equiped/trail");
            Transform tipBase = trail != null ? trail.Find("base") : null;
            Transform tipEnd = trail != null ? trail.Find("tip") : null;
            if (tipBase != null && tipEnd != null)
            {
                tipBase.localPosition = TrailBase;
                tipEnd.localPosition = TrailTip;
            }

            Plugin.Detail("Supporter legendaries: " + legend.Prefab + " wears " + legend.Model + " from the legendaries bundle" + size + ", with " + removed.ToString() + " of " + legend.Base + "'s own part(s) taken off and " + followed.ToString() + " of its own effect(s) moved onto the new model" + (smaller > 0 ? ", " + smaller.ToString() + " of them made smaller and quieter" : "") + (legend.ModelTurn != Vector3.zero ? ", turned " + legend.ModelTurn.ToString() + " so its head points where " + legend.Base + "'s does" : "") + (swapped ? ", and its newer model turned " + UpgradedTurns[legend.Model].ToString() + " to point the same way." : "."));
            return true;
        }

        /// <summary>
        /// Scales the model to its asked length, and says in metres which way
        /// it went.
        /// </summary>
        private static string Sized(Transform attach, GameObject made, Legend legend)
        {
            string size = "";
            // The box is in the attachment's space, so it is multiplied by the attachment's own
            // scale to get real metres; a span of 0.01 or less is left unscaled.
            if (legend.ModelLength > 0f && Measure(attach, made.transform, out Bounds box))
            {
                Vector3 scaled = Vector3.Scale(box.size, attach.localScale);
                float span = Mathf.Max(Mathf.Abs(scaled.x), Mathf.Max(Mathf.Abs(scaled.y), Mathf.Abs(scaled.z)));
                if (span > 0.01f)
                {
                    // The factor is kept between 0.2 and 3. Example: a 2 m model asked to be 1.2 m
                    // gets 0.6; a 0.3 m model asked to be 1.2 m would need 4, so it stops at 3 and
                    // reaches 0.9 m.
                    float factor = Mathf.Clamp(legend.ModelLength / span, 0.2f, 3f);
                    made.transform.localScale = Vector3.one * factor;
                    size = ", sized from " + span.ToString("F2") + " m to " + (span * factor).ToString("F2") + " m long";
                }
            }

            return size + Painted(made, legend);
        }

        /// <summary>
        /// A copy of an albedo with its dark texels pushed towards the dark
        /// lean and its pale ones towards the pale lean.
        /// </summary>
        private static Texture Repaint(Texture from, Legend legend)
        {
            // No lean colour, or no GPU at all, hands back the source texture unchanged.
            if (from == null || ((legend.ModelDark.a <= 0f && legend.ModelPale.a <= 0f) || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null))
            {
                return from;
            }

            // Repaints are cached per legend id and source texture, so several meshes sharing one
            // albedo are repainted once.
            string key = legend.Id + ":" + from.GetInstanceID().ToString();
            Texture2D cached;
            if (Repainted.TryGetValue(key, out cached) && cached != null)
            {
                return cached;
            }

            // The source may not be readable, so it is drawn into a temporary render texture and
            // read back from there; the previously active target is restored afterwards.
            RenderTexture size = RenderTexture.GetTemporary(from.width, from.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            RenderTexture previous = RenderTexture.active;
            Graphics.Blit(from, size);
            RenderTexture.active = size;

            Texture2D copy = new Texture2D(from.width, from.height, TextureFormat.RGBA32, true);
            copy.ReadPixels(new Rect(0f, 0f, from.width, from.height), 0, 0);
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(size);

            Color32[] pixels = copy.GetPixels32();
            int width = from.width;
            Color dark = legend.ModelDark;
            Color pale = legend.ModelPale;
            for (int i = 0; i < pixels.Length; i++)
            {
                Color32 colour = pixels[i];
                float red = colour.r / 255f;
                float green = colour.g / 255f;
                float blue = colour.b / 255f;
                float brightness = Mathf.Max(red, Mathf.Max(green, blue));
                float smallest = Mathf.Min(red, Mathf.Min(green, blue));

                // A per-texel dither, varied by the texel's own column and
                // row, so the result is not a flat block of one tone.
                int column = i % width;
                // The row counts in bands of 48 texel rows, so the dither changes every column but
                // only every 48th row.
                int row = i / width / 48;
                float sine = Mathf.Sin(column * 12.9898f + row * 78.233f) * 43758.5453f;
                float texel = sine - Mathf.Floor(sine);

                // Texels darker than 0.22 move towards the dark lean. Example: brightness 0.16
                // gives amount 0.5; 0.10 and below gives 1, full dark lean.
                if (dark.a > 0f && brightness < 0.22f)
                {
                    // Proportional to its own brightness, keeping the texel's
                    // variation in the result.
                    float amount = Mathf.Clamp01((0.22f - brightness) / 0.12f);
                    // The lean is scaled by the texel's own brightness and the dither, so dark
                    // areas keep their shading. Example: brightness 0.1 gives 1.05 before the
                    // dither's 0.86 to 1 factor.
                    float variation = (0.8f + 2.5f * brightness) * (0.86f + 0.14f * texel);
                    red = Mathf.Lerp(red, dark.r * variation, amount);
                    green = Mathf.Lerp(green, dark.g * variation, amount);
                    blue = Mathf.Lerp(blue, dark.b * variation, amount);
                }

                // Only near-white texels with little hue of their own take the
                // pale lean, broken up by the same dither.
                else if (pale.a > 0f && smallest > 0.7f && red >= blue)
                {
                    // Both the lowest channel above 0.7 and a small spread between channels are
                    // needed. Example: lowest 0.75 gives 0.5, and a spread of 0.05 halves that to
                    // 0.25; the lean multiplies the channel rather than replacing it.
                    float amount = Mathf.Clamp01((smallest - 0.7f) / 0.1f) * Mathf.Clamp01(1f - (brightness - smallest) / 0.1f);
                    float variation = 0.62f + 0.38f * texel;
                    red = Mathf.Lerp(red, red * pale.r * variation, amount);
                    green = Mathf.Lerp(green, green * pale.g * variation, amount);
                    blue = Mathf.Lerp(blue, blue * pale.b * variation, amount);
                }

                // Alpha is carried over untouched.
                pixels[i] = new Color32((byte)Mathf.RoundToInt(Mathf.Clamp01(red) * 255f), (byte)Mathf.RoundToInt(Mathf.Clamp01(green) * 255f), (byte)Mathf.RoundToInt(Mathf.Clamp01(blue) * 255f), colour.a);
            }

            copy.SetPixels32(pixels);
            copy.name = from.name + "_Repainted";
            copy.wrapMode = from.wrapMode;
            copy.filterMode = from.filterMode;
            copy.anisoLevel = from.anisoLevel;
            // Mipmaps are rebuilt and the CPU copy is released, so the texture cannot be read
            // again afterwards.
            copy.Apply(true, true);
            Repainted[key] = copy;
            return copy;
        }

        /// <summary>
        /// Repainted textures kept per legend and source texture for the
        /// mod's lifetime.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Repainted = new Dictionary<string, Texture2D>();

        /// <summary>
        /// Meshes drawn from both sides, kept per source mesh.
        /// </summary>
        private static readonly Dictionary<int, Mesh> Sided = new Dictionary<int, Mesh>();

        /// <summary>
        /// Returns an empty string and touches nothing when the lift is white, matte is off and
        /// there is nothing to repaint.
        /// </summary>
        private static string Painted(GameObject made, Legend legend)
        {
            bool repainting = legend.ModelDark.a > 0f || legend.ModelPale.a > 0f;
            if (legend.ModelLift == Color.white && !legend.ModelMatte && !repainting)
            {
                return "";
            }

            int lifted = 0;
            foreach (Renderer mesh in made.GetComponentsInChildren<Renderer>(true))
            {
                if (LegendLit.Skipped(mesh))
                {
                    continue;
                }

                Material[] materials = mesh.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    if (materials[i] == null)
                    {
                        continue;
                    }

                    // Each material is replaced with a copy, so the bundle's own materials stay as
                    // they were for other pieces that use them.
                    Material own = new Material(materials[i]);
                    own.name = materials[i].name + "_Lifted";
                    // Repaint first, so the lift then brightens the repainted
                    // result.
                    if (repainting && own.HasProperty("_MainTex"))
                    {
                        own.SetTexture("_MainTex", Repaint(own.GetTexture("_MainTex"), legend));
                    }

                    if (own.HasProperty("_Color"))
                    {
                        Color before = own.GetColor("_Color");
                        own.SetColor("_Color", new Color(before.r * legend.ModelLift.r, before.g * legend.ModelLift.g, before.b * legend.ModelLift.b, before.a));
                    }

                    if (legend.ModelMatte)
                    {
                        Matte(own);
                    }

                    materials[i] = own;
                    lifted++;
                }

                mesh.sharedMaterials = materials;
            }

            return ", " + lifted.ToString() + " material(s)" + (repainting ? " repainted and" : "") + " lifted " + legend.ModelLift.r.ToString("F2") + " " + legend.ModelLift.g.ToString("F2") + " " + legend.ModelLift.b.ToString("F2") + (legend.ModelMatte ? " and made matte" : "");
        }

        /// <summary>
        /// A black 4x4 map, read as no metal at all.
        /// </summary>
        internal static Texture2D MetalPlain { get { return PlainMetal(); } }

        private static Texture2D PlainMetal()
        {
            if (_plainMetal != null)
            {
                return _plainMetal;
            }

            // Created as linear data, since it carries a metallic value rather than a colour, and
            // kept across scene loads.
            _plainMetal = new Texture2D(4, 4, TextureFormat.RGBA32, false, true);
            _plainMetal.name = "MP_LegendPlainMetal";
            Color32[] pixels = new Color32[16];
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = new Color32(0, 0, 0, 255);
            }

            _plainMetal.SetPixels32(pixels);
            _plainMetal.Apply(false, true);
            UnityEngine.Object.DontDestroyOnLoad(_plainMetal);
            return _plainMetal;
        }

        /// <summary>
        /// Makes a material matte: no metallic map, no metallic value and a
        /// low fixed smoothness.
        /// </summary>
        private static void Matte(Material own)
        {
            if (own.HasProperty("_MetallicGlossMap") && own.GetTexture("_MetallicGlossMap") != null)
            {
                // A black map rather than none, so only its metallic input is
                // read as nothing.
                own.SetTexture("_MetallicGlossMap", PlainMetal());
            }

            if (own.HasProperty("_Metallic"))
            {
                own.SetFloat("_Metallic", 0f);
            }

            if (own.HasProperty("_Glossiness"))
            {
                // Smoothness is fixed low on both the plain and the map-driven controls.
                own.SetFloat("_Glossiness", 0.18f);
            }

            if (own.HasProperty("_GlossMapScale"))
            {
                own.SetFloat("_GlossMapScale", 0.18f);
            }
        }

        /// <summary>
        /// Makes every glossy material under a model matte, each as its own
        /// copy, and returns how many were written.
        /// </summary>
        internal static int Matte(GameObject made)
        {
            int written = 0;
            foreach (Renderer mesh in made != null ? made.GetComponentsInChildren<Renderer>(true) : new Renderer[0])
            {
                if (LegendLit.Skipped(mesh))
                {
                    continue;
                }

                Material[] materials = mesh.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    // Materials without a smoothness property are left as they are and not
                    // counted.
                    if (materials[i] == null || !materials[i].HasProperty("_Glossiness"))
                    {
                        continue;
                    }

                    Material own = new Material(materials[i]);
                    own.name = materials[i].name + "_Matte";
                    Matte(own);
                    materials[i] = own;
                    written++;
                }

                mesh.sharedMaterials = materials;
            }

            return written;
        }

        /// <summary>
        /// Gives a dense model with no LOD group of its own one that stops
        /// drawing it when it is a speck on screen, and returns its triangle
        /// count, or 0 where nothing was added.
        /// </summary>
        internal static int FarCull(GameObject model)
        {
            if (model == null || model.GetComponentInChildren<LODGroup>(true) != null)
            {
                return 0;
            }

            List<Renderer> meshes = new List<Renderer>();
            int triangles = 0;
            bool known = false;
            Bounds box = default(Bounds);
            foreach (Renderer child in model.GetComponentsInChildren<Renderer>(true))
            {
                // Particle, trail and line renderers are not counted, so effects neither add
                // triangles nor enter the LOD.
                if (child == null || child is ParticleSystemRenderer || child is TrailRenderer || child is LineRenderer)
                {
                    continue;
                }

                SkinnedMeshRenderer many = child as SkinnedMeshRenderer;
                Mesh mesh = many != null ? many.sharedMesh : child.GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null)
                {
                    continue;
                }

                for (int sub = 0; sub < mesh.subMeshCount; sub++)
                {
                    // Triangles are index count over three per submesh. Example: submeshes of 9000
                    // and 3000 indices give 4000 triangles, below CullFrom, so nothing is added.
                    triangles += (int)(mesh.GetIndexCount(sub) / 3);
                }

                meshes.Add(child);

                // The mesh box's eight corners, brought into the model's own
                // space.
                Bounds own = mesh.bounds;
                // All eight corners of each mesh box are brought into the model's own space, so
                // rotated and offset children are measured correctly.
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 near = own.center + Vector3.Scale(own.extents, new Vector3((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f));
                    Vector3 local = model.transform.InverseTransformPoint(child.transform.TransformPoint(near));
                    if (!known)
                    {
                        box = new Bounds(local, Vector3.zero);
                        known = true;
                    }
                    else
                    {
                        box.Encapsulate(local);
                    }
                }
            }

            if (!known || triangles < CullFrom)
            {
                return 0;
            }

            // One LOD level holding every mesh: once the model is smaller than CullAt of the
            // screen it is culled rather than drawn.
            LODGroup group = model.AddComponent<LODGroup>();
            group.SetLODs(new[] { new LOD(CullAt, meshes.ToArray()) });
            group.localReferencePoint = box.center;

            // The group's size is the box's longest side, never below 0.05, centred on the box.
            group.size = Mathf.Max(0.05f, Mathf.Max(box.size.x, Mathf.Max(box.size.y, box.size.z)));
            return triangles;
        }

        /// <summary>
        /// Where a model carries a LOD group at its root, removes the nested
        /// ones below it and returns how many went.
        /// </summary>
        internal static int OneLodGroup(GameObject model)
        {
            // A model with no root LOD group is left alone, whatever groups its children have.
            if (model == null || model.GetComponent<LODGroup>() == null)
            {
                return 0;
            }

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

        /// <summary>
        /// The box of every mesh under a node, in the attachment's own space.
        /// </summary>
        private static bool Measure(Transform attach, Transform under, out Bounds box)
        {
            box = default(Bounds);
            bool first = true;
            foreach (Renderer mesh in under.GetComponentsInChildren<Renderer>(true))
            {
                // Effect renderers and any object named sash are left out of the box.
                if (mesh == null || mesh is ParticleSystemRenderer || mesh is TrailRenderer || mesh is LineRenderer || mesh.gameObject.name == "sash")
                {
                    continue;
                }

                SkinnedMeshRenderer skinned = mesh as SkinnedMeshRenderer;
                Mesh one = skinned != null ? skinned.sharedMesh : mesh.GetComponent<MeshFilter>()?.sharedMesh;
                if (one == null)
                {
                    continue;
                }

                Bounds own = one.bounds;
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 near = own.center + Vector3.Scale(own.extents, new Vector3((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f));
                    Vector3 local = attach.InverseTransformPoint(mesh.transform.TransformPoint(near));
                    if (first)
                    {
                        box = new Bounds(local, Vector3.zero);
                        first = false;
                    }
                    else
                    {
                        box.Encapsulate(local);
                    }
                }
            }

            // False when no mesh was found; the box is then left at its default value.
            return !first;
        }

        /// <summary>
        /// Moves the parent's effects to the same relative spot in the new
        /// model's bounds, by how far along each axis they sat.
        /// </summary>
        private static int Reseat(Transform attach, Transform made, Bounds was, Bounds now)
        {
            List<Transform> bones = new List<Transform>();
            foreach (ParticleSystem emitter in attach.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Only effects outside the new model are moved, each transform once even when it
                // carries both a particle system and a light.
                if (emitter != null && !emitter.transform.IsChildOf(made) && !bones.Contains(emitter.transform))
                {
                    bones.Add(emitter.transform);
                }
            }

            foreach (Light beam in attach.GetComponentsInChildren<Light>(true))
            {
                if (beam != null && !beam.transform.IsChildOf(made) && !bones.Contains(beam.transform))
                {
                    bones.Add(beam.transform);
                }
            }

            if (bones.Count == 0)
            {
                return 0;
            }

            // Outer nodes before inner ones.
            bones.Sort((a, b) => Depth(a).CompareTo(Depth(b)));

            float old = Mathf.Max(was.size.x, Mathf.Max(was.size.y, was.size.z));
            float fresh = Mathf.Max(now.size.x, Mathf.Max(now.size.y, now.size.z));
            // The new box's longest side over the old one's, kept between 0.45 and 1.6. Example: 1
            // m to 2 m would be 2, so it grows by 1.6.
            float grow = old > 0.01f ? Mathf.Clamp(fresh / old, 0.45f, 1.6f) : 1f;

            // Every target worked out before anything moves.
            Vector3[] targets = new Vector3[bones.Count];
            // Every target is worked out before any effect moves, since moving a parent first
            // would shift its children's positions before they are read.
            for (int i = 0; i < bones.Count; i++)
            {
                Vector3 point = attach.InverseTransformPoint(bones[i].position);
                Vector3 moved = Vector3.zero;
                for (int axis = 0; axis < 3; axis++)
                {
                    float size = was.size[axis];
                    // Each axis keeps its relative place, clamped to a quarter outside the box.
                    // Example: old box from -0.1, size 0.2, effect at 0.05 gives 0.75; a new box
                    // from -0.2, size 0.4 places it at 0.1.
                    float along = size > 0.01f ? Mathf.Clamp((point[axis] - was.min[axis]) / size, -0.25f, 1.25f) : 0.5f;
                    moved[axis] = now.min[axis] + along * now.size[axis];
                }

                targets[i] = moved;
            }

            for (int i = 0; i < bones.Count; i++)
            {
                Transform bone = bones[i];

                // Only a top-level node is scaled, since a child of it scales
                // with its parent already.
                bool nested = false;
                for (Transform up = bone.parent; up != null && up != attach; up = up.parent)
                {
                    if (bones.Contains(up))
                    {
                        nested = true;
                        break;
                    }
                }

                if (!nested && !Mathf.Approximately(grow, 1f))
                {
                    bone.localScale = bone.localScale * grow;
                }

                // Moving in depth order sets each parent before its children, so a child's own
                // target still holds once its parent has moved.
                bone.position = attach.TransformPoint(targets[i]);
            }

            return bones.Count;
        }

        /// <summary>
        /// Doubles each mesh of a model with a copy wound the other way round
        /// and its normals turned, so from behind the shape still reads.
        /// </summary>
        /// <returns>How many meshes were doubled.</returns>
        private static int BothSides(GameObject made)
        {
            int doubled = 0;
            foreach (MeshFilter piece in made.GetComponentsInChildren<MeshFilter>(true))
            {
                // Each filter and skinned renderer gets the doubled mesh from BothSides, which is
                // cached per source mesh.
                Mesh sided = BothSides(piece.sharedMesh);
                if (sided != null)
                {
                    piece.sharedMesh = sided;
                    doubled++;
                }
            }

            foreach (SkinnedMeshRenderer worn in made.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Mesh sided = BothSides(worn.sharedMesh);
                if (sided != null)
                {
                    worn.sharedMesh = sided;
                    doubled++;
                }
            }

            return doubled;
        }

        private static Mesh BothSides(Mesh from)
        {
            // A mesh without CPU access cannot be read, so it stays one-sided.
            if (from == null || !from.isReadable)
            {
                return null;
            }

            Mesh made;
            if (Sided.TryGetValue(from.GetInstanceID(), out made) && made != null)
            {
                return made;
            }

            Mesh copy = UnityEngine.Object.Instantiate(from);
            copy.name = from.name + "_BothSides";
            int count = from.vertexCount;
            // With more than 65535 vertices after doubling, 16-bit indices would overflow.
            // Example: 40000 vertices become 80000, so 32-bit indices are used.
            if (count * 2 > 65535)
            {
                copy.indexFormat = IndexFormat.UInt32;
            }

            List<Vector3> positions = new List<Vector3>(count * 2);
            from.GetVertices(positions);
            for (int i = 0; i < count; i++)
            {
                positions.Add(positions[i]);
            }

            copy.SetVertices(positions);

            List<Vector3> normals = new List<Vector3>(count * 2);
            from.GetNormals(normals);
            // Every attribute is doubled only when its count matches the vertex count; the back
            // copy gets flipped normals and tangents with w negated.
            if (normals.Count == count)
            {
                for (int i = 0; i < count; i++)
                {
                    normals.Add(-normals[i]);
                }

                copy.SetNormals(normals);
            }

            List<Vector4> tangents = new List<Vector4>(count * 2);
            from.GetTangents(tangents);
            if (tangents.Count == count)
            {
                for (int i = 0; i < count; i++)
                {
                    Vector4 one = tangents[i];
                    tangents.Add(new Vector4(one.x, one.y, one.z, -one.w));
                }

                copy.SetTangents(tangents);
            }

            // Every UV channel the mesh carries.
            List<Vector4> texels = new List<Vector4>(count * 2);
            // All eight UV channels are checked, and only those the mesh has and whose length
            // matches are doubled.
            for (int channel = 0; channel < 8; channel++)
            {
                if (!from.HasVertexAttribute((VertexAttribute)(VertexAttribute.TexCoord0 + channel)))
                {
                    continue;
                }

                texels.Clear();
                from.GetUVs(channel, texels);
                if (texels.Count != count)
                {
                    continue;
                }

                for (int i = 0; i < count; i++)
                {
                    texels.Add(texels[i]);
                }

                copy.SetUVs(channel, texels);
            }

            List<Color> colours = new List<Color>(count * 2);
            from.GetColors(colours);
            if (colours.Count == count)
            {
                for (int i = 0; i < count; i++)
                {
                    colours.Add(colours[i]);
                }

                copy.SetColors(colours);
            }

            // Bone weights are repeated for the back copy, so a skinned mesh bends both sides
            // together.
            BoneWeight[] weights = from.boneWeights;
            if (weights != null && weights.Length == count)
            {
                BoneWeight[] doubled = new BoneWeight[count * 2];
                Array.Copy(weights, doubled, count);
                Array.Copy(weights, 0, doubled, count, count);
                copy.boneWeights = doubled;
            }

            for (int sub = 0; sub < from.subMeshCount; sub++)
            {
                int[] faces = from.GetTriangles(sub);
                int[] doubled = new int[faces.Length * 2];
                Array.Copy(faces, doubled, faces.Length);
                // The back triangles point at the copied vertices with two corners swapped, which
                // reverses their winding. Example: 0, 1, 2 becomes n, n+2, n+1 for n vertices.
                for (int i = 0; i + 2 < faces.Length; i += 3)
                {
                    doubled[faces.Length + i] = faces[i] + count;
                    doubled[faces.Length + i + 1] = faces[i + 2] + count;
                    doubled[faces.Length + i + 2] = faces[i + 1] + count;
                }

                copy.SetTriangles(doubled, sub, false);
            }

            // Bounds are left uncalculated when setting triangles and copied from the source,
            // since the copied vertices sit at the same positions.
            copy.bounds = from.bounds;
            Sided[from.GetInstanceID()] = copy;
            return copy;
        }

        /// <summary>
        /// Brings the parent's own particle systems and lights down by the
        /// definition's factor, so a smaller form's effects read as smaller.
        /// </summary>
        private static int Calmed(Transform attach, Transform made, Legend legend)
        {
            float factor = legend.Puffs;
            // A factor at or above 0.999 calms nothing and returns 0.
            if (factor >= 0.999f)
            {
                return 0;
            }

            string other = legend.Form != null ? legend.Form.Model : null;
            int calmed = 0;
            foreach (ParticleSystem emitter in attach.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Effects of the new model, and those under the second shape's object, are left at
                // full strength.
                if (emitter == null || emitter.transform.IsChildOf(made) || Under(emitter.transform, attach, other))
                {
                    continue;
                }

                ParticleSystem.MainModule main = emitter.main;
                if (main.startSize3D)
                {
                    main.startSizeXMultiplier *= factor;
                    main.startSizeYMultiplier *= factor;
                    main.startSizeZMultiplier *= factor;
                }
                else
                {
                    main.startSizeMultiplier *= factor;
                }

                main.startSpeedMultiplier *= factor;

                ParticleSystem.ShapeModule shape = emitter.shape;
                if (shape.enabled)
                {
                    shape.radius *= factor;
                    shape.scale *= factor;
                }

                ParticleSystem.EmissionModule emission = emitter.emission;
                emission.rateOverTimeMultiplier *= factor;
                calmed++;
            }

            foreach (Light bulb in attach.GetComponentsInChildren<Light>(true))
            {
                if (bulb == null || bulb.transform.IsChildOf(made) || Under(bulb.transform, attach, other))
                {
                    continue;
                }

                bulb.intensity *= factor;
                // Range is scaled by the square root of the factor. Example: 0.5 halves intensity
                // while range falls to about 0.71.
                bulb.range *= Mathf.Sqrt(factor);
                calmed++;
            }

            return calmed;
        }

        /// <summary>
        /// Whether a node lies under an object with the given name between it
        /// and its attachment.
        /// </summary>
        private static bool Under(Transform one, Transform attach, string name)
        {
            // An empty name matches nothing, so with no second shape every effect is calmed.
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            for (Transform up = one; up != null && up != attach; up = up.parent)
            {
                if (up.name == name)
                {
                    return true;
                }
            }

            return false;
        }

        private static int Depth(Transform one)
        {
            int depth = 0;
            // Depth counts parents up to the scene root, which is enough to sort the effects of
            // one attachment.
            for (Transform up = one.parent; up != null; up = up.parent)
            {
                depth++;
            }

            return depth;
        }

        private static bool OwnIcon(ItemDrop.ItemData.SharedData shared, Legend legend)
        {
            if (string.IsNullOrEmpty(legend.Icon))
            {
                return false;
            }

            Sprite icon = SpriteOf(legend.IconBundle, legend.Icon);
            if (icon == null)
            {
                return false;
            }

            // The own icon replaces every icon the base item had with just this one.
            shared.m_icons = new[] { icon };
            return true;
        }

        /// <summary>
        /// Tints the copy's materials slot by slot, each as a clone of its
        /// own.
        /// </summary>
        /// <param name="copy">The piece's prefab.</param>
        /// <param name="tints">One per slot, or empty.</param>
        /// <returns>How many materials were recoloured.</returns>
        internal static int Recolour(GameObject copy, Color[] tints)
        {
            if (tints == null || tints.Length == 0)
            {
                return 0;
            }

            int recoloured = 0;
            foreach (Renderer child in copy.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers are the effects', not the item's.
                if (child == null || child is ParticleSystemRenderer || child.sharedMaterials == null)
                {
                    continue;
                }

                Material[] materials = child.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    if (materials[i] == null || !materials[i].HasProperty("_Color"))
                    {
                        continue;
                    }

                    // The tint is picked by material slot, with the last tint reused for extra
                    // slots. Example: two tints and three slots give slot 2 the second tint.
                    Color tint = tints[Mathf.Min(i, tints.Length - 1)];

                    // A clone, since writing the parent's material in place
                    // would recolour the plain weapon too.
                    Material own = new Material(materials[i]);
                    own.name = materials[i].name + "_Legend";
                    own.color = materials[i].color * tint;
                    // A _MetalColor property, where the shader has one, is tinted the same way.
                    if (own.HasProperty("_MetalColor"))
                    {
                        own.SetColor("_MetalColor", own.GetColor("_MetalColor") * tint);
                    }

                    materials[i] = own;
                    recoloured++;
                }

                child.sharedMaterials = materials;
            }

            return recoloured;
        }

        /// <summary>
        /// Tints each icon towards the last tint, written to a texture and
        /// sprite of its own so the shared icon is left untouched.
        /// </summary>
        /// <returns>Whether any icon was recoloured.</returns>
        internal static bool TintIcons(ItemDrop.ItemData.SharedData shared, Color[] tints)
        {
            if (shared.m_icons == null || shared.m_icons.Length == 0 || tints == null || tints.Length == 0)
            {
                return false;
            }

            // No GPU to render with on a headless server.
            if (Jotunn.Managers.GUIManager.IsHeadless())
            {
                return false;
            }

            // Every icon takes the last tint; true is returned when any icon came back as a new
            // sprite.
            Color cold = tints[tints.Length - 1];
            Sprite[] icons = new Sprite[shared.m_icons.Length];
            bool done = false;
            for (int i = 0; i < icons.Length; i++)
            {
                icons[i] = TintIcon(shared.m_icons[i], cold);
                done |= icons[i] != shared.m_icons[i];
            }

            shared.m_icons = icons;
            return done;
        }

        private static Sprite TintIcon(Sprite source, Color cold)
        {
            if (source == null || source.texture == null)
            {
                return source;
            }

            RenderTexture previous = RenderTexture.active;
            RenderTexture target = null;
            try
            {
                Texture2D from = source.texture;
                Rect rect = source.textureRect;
                int width = Mathf.RoundToInt(rect.width);
                int height = Mathf.RoundToInt(rect.height);
                // Empty icons and those over 1024 pixels on either side are left as the game's
                // own.
                if (width <= 0 || height <= 0 || width > 1024 || height > 1024)
                {
                    return source;
                }

                target = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);

                // The icon's own crop out of its atlas.
                Graphics.Blit(from, target, new Vector2(rect.width / from.width, rect.height / from.height), new Vector2(rect.x / from.width, rect.y / from.height));

                RenderTexture.active = target;

                Texture2D copy = new Texture2D(width, height, TextureFormat.RGBA32, false);
                copy.ReadPixels(new Rect(0, 0, width, height), 0, 0);

                Color[] pixels = copy.GetPixels();
                for (int i = 0; i < pixels.Length; i++)
                {
                    Color original = pixels[i];
                    // Each pixel moves 55 percent of the way towards its brightness times the
                    // tint. Example: pure red with tint 0.5, 0.8, 1 has brightness 0.3 and becomes
                    // about 0.53, 0.13, 0.17.
                    float brightness = original.r * 0.3f + original.g * 0.59f + original.b * 0.11f;
                    float share = IconShare;
                    pixels[i] = new Color(Mathf.Lerp(original.r, brightness * cold.r, share), Mathf.Lerp(original.g, brightness * cold.g, share), Mathf.Lerp(original.b, brightness * cold.b, share), original.a);
                }

                copy.SetPixels(pixels);
                // The CPU copy is released once uploaded, so the icon cannot be read again.
                copy.Apply(false, true);
                copy.name = source.name + "_Legend";

                Sprite made = Sprite.Create(copy, new Rect(0f, 0f, width, height), new Vector2(0.5f, 0.5f), source.pixelsPerUnit);
                made.name = copy.name;
                return made;
            }
            catch (Exception error)
            {
                Plugin.Detail("Supporter legendaries: the icon could not be tinted, so the game's own is used (" + error.Message + ").");
                return source;
            }
            finally
            {
                // Runs on the early return and on failure too, so the active render target is
                // always restored and the temporary texture freed.
                RenderTexture.active = previous;
                if (target != null)
                {
                    RenderTexture.ReleaseTemporary(target);
                }
            }
        }

        internal static void Mend(Legend legend)
        {
            // No repair station in the definition means no recipe, and a second call for the same
            // prefab does nothing.
            if (string.IsNullOrEmpty(legend.RepairAt) || !Mended.Add(legend.Prefab))
            {
                return;
            }

            // A disabled recipe whose repair station lets the item be
            // repaired.
            RecipeConfig recipe = new RecipeConfig();
            // Disabled and without requirements, so it never appears as a craft; it only names the
            // forge as crafting station and the definition's repair station.
            recipe.Name = "Recipe_" + legend.Prefab;
            recipe.Item = legend.Prefab;
            recipe.Amount = 1;
            recipe.Enabled = false;
            recipe.CraftingStation = CraftingStations.Forge;
            recipe.RepairStation = legend.RepairAt;
            recipe.MinStationLevel = 1;
            recipe.Requirements = new RequirementConfig[0];
            if (!ItemManager.Instance.AddRecipe(new CustomRecipe(recipe)))
            {
                Plugin.Log.LogWarning("Supporter legendaries: " + legend.Prefab + " has no repair recipe, so it cannot be repaired. It still works.");
            }
        }

        /// <summary>
        /// Which definition an item was made from, read off its own data.
        /// </summary>
        internal static Legend Of(ItemDrop.ItemData item)
        {
            return item != null ? Of(item.m_shared) : null;
        }

        /// <summary>
        /// Which definition a shared data belongs to.
        /// </summary>
        internal static Legend Of(ItemDrop.ItemData.SharedData shared)
        {
            Legend legend;
            // Matched by the shared data's name token; before the first Rebuild ByToken is empty
            // and every item reads as not legendary.
            return shared != null && !string.IsNullOrEmpty(shared.m_name) && ByToken.Count > 0 && ByToken.TryGetValue(shared.m_name, out legend) ? legend : null;
        }

        /// <summary>
        /// Whether an item is one of the legendaries.
        /// </summary>
        internal static bool Is(ItemDrop.ItemData item)
        {
            return Of(item) != null;
        }

        /// <summary>
        /// A legendary's tone: its lit colour when it has one, else its last
        /// tint at full alpha, else its halo colour.
        /// </summary>
        internal static Color ToneOf(Legend legend)
        {
            // The lit colour wins when its alpha is above zero; otherwise the last tint at full
            // alpha, and only then the halo colour.
            if (legend.Lit.a > 0f)
            {
                return legend.Lit;
            }

            if (legend.Tints != null && legend.Tints.Length > 0)
            {
                Color cold = legend.Tints[legend.Tints.Length - 1];
                return new Color(cold.r, cold.g, cold.b, 1f);
            }

            return legend.HaloColour;
        }

        /// <summary>
        /// An item's rarity step, or 0.
        /// </summary>
        internal static int StepOf(ItemDrop.ItemData item)
        {
            Legend legend = Of(item);
            return legend != null ? legend.Step : 0;
        }

        /// <summary>
        /// Which of the kinds an item's power rides with, or -1.
        /// </summary>
        internal static int KindOf(ItemDrop.ItemData item)
        {
            Legend legend = Of(item);
            return legend != null ? legend.Kind : -1;
        }

        /// <summary>
        /// An item's own name in the chosen language.
        /// </summary>
        internal static string NameOf(Legend legend)
        {
            // Before the game's localisation exists, the name comes from the mod's own strings by
            // key.
            string token = legend.Token ?? Loc.Token(legend.NameKey);
            return Localization.instance == null ? Loc.T(legend.NameKey) : Localization.instance.Localize(token);
        }

        /// <summary>
        /// A legend's own name by its prefab, or the prefab name itself.
        /// </summary>
        internal static string NameOfPrefab(string prefab)
        {
            // A linear search of All, compared case-sensitively.
            foreach (Legend one in All)
            {
                if (string.Equals(one.Prefab, prefab, StringComparison.Ordinal))
                {
                    return NameOf(one);
                }
            }

            return prefab;
        }

        /// <summary>
        /// Points a spawned legendary's data at its prefab's shared data, so
        /// the powers and tooltip come out of the forged data.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemDrop), "Awake")]
        private static void ShareTheData(ItemDrop __instance)
        {
            ItemDrop.ItemData data = __instance != null ? __instance.m_itemData : null;
            GameObject drop = data != null ? data.m_dropPrefab : null;
            // Only items whose drop prefab name starts with one of the two prefixes are touched;
            // every other item keeps what the game gave it.
            if (drop == null || (!drop.name.StartsWith("MP_Legend_", StringComparison.Ordinal) && !drop.name.StartsWith("MP_Vault_", StringComparison.Ordinal)))
            {
                return;
            }

            ItemDrop prefab = drop.GetComponent<ItemDrop>();
            // The prefab's own ItemDrop is skipped, and any other copy is pointed at the shared
            // data the forge wrote, so its powers and tooltip come from there.
            if (prefab != null && prefab != __instance && prefab.m_itemData != null && prefab.m_itemData.m_shared != null)
            {
                data.m_shared = prefab.m_itemData.m_shared;
            }
        }

        /// <summary>
        /// Puts the legendary's rarity, credit, powers and use notes ahead of
        /// its tooltip. Anything that is not one of these items is returned
        /// exactly as the game drew it.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
        private static void Credit(ItemDrop.ItemData item, bool appending, ref string __result)
        {
            // Only a call with appending false gets the prefix, so it is written once per tooltip.
            if (appending)
            {
                return;
            }

            Legend legend = Of(item);
            if (legend == null)
            {
                return;
            }

            StringBuilder prefix = new StringBuilder();
            bool testing = LegendTest.Is(item);
            string named = LootRarity.Named(item, legend.Step);
            // The rarity line comes first, named through LootRarity and marked as a test piece
            // when LegendTest says so.
            prefix.Append(LootRarity.Paint(legend.Step, testing ? LegendTest.Name(named) : named));
            prefix.Append('\n');

            // Gear with no credit key and no supporter gets no credit line.
            if (!legend.Gear || !string.IsNullOrEmpty(legend.CreditKey) || !string.IsNullOrEmpty(legend.Supporter))
            {
                prefix.Append("<color=");
                prefix.Append(CreditColour);
                prefix.Append('>');
                // The line uses the definition's own credit key, else a default chosen by whether
                // the piece is gear, formatted with the supporter's name.
                prefix.Append(Loc.T(string.IsNullOrEmpty(legend.CreditKey) ? (legend.Gear ? "legend_credit_gear" : "legend_credit") : legend.CreditKey, legend.Supporter));
                prefix.Append("</color>\n");
            }

            if (testing)
            {
                prefix.Append(LegendTest.Line());
                prefix.Append('\n');
            }

            // The growth block is written only for pieces with growth; worn pieces leave out the
            // glow line.
            if (legend.Grow != null)
            {
                prefix.Append("<color=");
                prefix.Append(PowerColour);
                prefix.Append('>');
                prefix.Append(LegendWaking.Line(item, legend));

                string glow = legend.Worn ? "" : LegendGlow.Line(item);
                if (glow.Length > 0)
                {
                    prefix.Append('\n');
                    prefix.Append(glow);
                }

                prefix.Append("</color>\n");
            }

            int lead;
            // lead is how many of the first power lines Fits must keep whatever their length.
            string powers = LegendPowers.Describe(item, legend, out lead);
            string stormwing = StormwingPowers.Describe(item, legend);
            if (stormwing.Length > 0)
            {
                powers = powers.Length > 0 ? powers + "\n" + stormwing : stormwing;
            }

            if (powers.Length > 0)
            {
                prefix.Append("<size=");
                prefix.Append(PowerSize);
                prefix.Append("><color=");
                prefix.Append(PowerColour);
                prefix.Append('>');

                prefix.Append(Fits(powers, lead));
                prefix.Append("</color></size>\n");
            }

            string how = LegendUse.Block(item, legend);
            if (how.Length > 0)
            {
                prefix.Append("<size=");
                prefix.Append(PowerSize);
                prefix.Append("><color=");
                prefix.Append(CreditColour);
                prefix.Append('>');
                prefix.Append(Loc.T("legend_use_header"));
                prefix.Append("</color>\n<color=");
                prefix.Append(PowerColour);
                prefix.Append('>');
                prefix.Append(how);
                prefix.Append("</color></size>\n");
            }

            string token = Loc.Token(legend.DescKey);
            // Only when the raw description token appears in the game's text is it wrapped in a
            // smaller size; otherwise the text stays as drawn.
            int index = __result.IndexOf(token, StringComparison.Ordinal);
            if (index >= 0)
            {
                // The flavour line drawn smaller.
                __result = __result.Substring(0, index) + "<size=" + DescSize + ">" + token + "</size>" + __result.Substring(index + token.Length);
            }

            // Everything built above goes ahead of the game's own tooltip text.
            prefix.Append(__result);
            __result = prefix.ToString();
        }

        /// <summary>
        /// The power lines that fit the tooltip, always keeping the leading
        /// ones, with a note of how many more were left out.
        /// </summary>
        private static string Fits(string powers, int gates)
        {
            // Blank lines are dropped before counting, so they take neither a line nor any letters
            // of the room.
            string[] raw = powers.Split('\n');
            List<string> lines = new List<string>(raw.Length);
            for (int i = 0; i < raw.Length; i++)
            {
                if (raw[i].Length > 0)
                {
                    lines.Add(raw[i]);
                }
            }

            int must = Mathf.Clamp(gates, 0, lines.Count);
            int held = Held(lines, must, TipLetters);

            // Room for the note itself when lines are left out.
            if (held < lines.Count)
            {
                // When lines are left out, the fit is worked out again with room for the note,
                // measured with the count 9. Example: lines of 300, 300, 300, 300 and 200 letters
                // with two kept fit three, and a note of 20 letters leaves 980, so three still
                // fit.
                held = Held(lines, must, TipLetters - Loc.T("legend_more_powers", "9").Length);
            }

            StringBuilder fitted = new StringBuilder();
            for (int i = 0; i < held; i++)
            {
                if (i > 0)
                {
                    fitted.Append('\n');
                }

                fitted.Append(lines[i]);
            }

            // The note gives how many lines were left out, after the kept ones.
            int left = lines.Count - held;
            if (left > 0)
            {
                if (fitted.Length > 0)
                {
                    fitted.Append('\n');
                }

                fitted.Append(Loc.T("legend_more_powers", left.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            }

            return fitted.ToString();
        }

        /// <summary>
        /// How many lines fit: all of the leading ones, then the rest while
        /// both the line cap and the letter room hold.
        /// </summary>
        private static int Held(List<string> lines, int must, int room)
        {
            int held = 0;
            int letters = 0;
            // The leading lines are kept first even when they alone exceed the letter room.
            while (held < must)
            {
                letters += lines[held].Length;
                held++;
            }

            // Further lines are added while the count stays under TipLines, or under the leading
            // count when that is larger, and the letters stay within room.
            while (held < lines.Count && (held < Mathf.Max(must, TipLines) && letters + lines[held].Length <= room))
            {
                letters += lines[held].Length;
                held++;
            }

            return held;
        }

        /// <summary>
        /// Logs a line once per key, at most a hundred keys.
        /// </summary>
        internal static void Tell(string key, string line)
        {
            // Once a hundred keys are stored no further key is added, so new lines are no longer
            // logged.
            if (Told.Count < 100 && Told.Add(key))
            {
                Plugin.Log.LogInfo("Supporter legendaries: " + line + ".");
            }
        }

        /// <summary>
        /// Marks the built-in definitions that draw on a vault bundle as
        /// changed, so the next pack forges them again.
        /// </summary>
        internal static void Stale()
        {
            foreach (Legend shipped in Shipped.Values)
            {
                // An empty digest makes ApplyPack's comparison see these pieces as changed
                // whenever the incoming digest is not empty, so they are forged again.
                if (VaultPack.IsVaultBundle(shipped.ModelBundle) || VaultPack.IsVaultBundle(shipped.IconBundle))
                {
                    shipped.Digest = "";
                }
            }
        }

        /// <summary>
        /// Applies a pack's definitions: changed built-in legends are forged
        /// again in place, vault slots are filled, and the lists rebuilt.
        /// </summary>
        internal static string ApplyPack(List<Dictionary<string, object>> definitions, string origin)
        {
            List<string> problems = new List<string>();
            Dictionary<string, Legend> incoming = new Dictionary<string, Legend>(StringComparer.Ordinal);
            Dictionary<int, Legend> fill = new Dictionary<int, Legend>();
            HashSet<string> taken = new HashSet<string>(StringComparer.Ordinal);
            // The built-in definitions are parsed afresh each time, so a pack that no longer
            // overrides a built-in lets the built-in version come back.
            foreach (Dictionary<string, object> raw in VaultPack.Builtin())
            {
                Legend builtin = LegendDefinitions.Parse(raw, "built in", problems);
                if (builtin == null || builtin.Slot != 0)
                {
                    continue;
                }

                incoming[builtin.Prefab] = builtin;
            }

            // Built-in ids are reserved first, so a pack legend that reuses one of them is refused
            // unless it replaces that very built-in.
            foreach (Legend kept in incoming.Values)
            {
                taken.Add(kept.Id);
            }

            foreach (Dictionary<string, object> raw in definitions ?? new List<Dictionary<string, object>>())
            {
                Legend legend = LegendDefinitions.Parse(raw, origin, problems);
                if (legend == null)
                {
                    continue;
                }

                // A pack's version of a built-in legend replaces it.
                if (legend.Slot == 0)
                {
                    Legend old;
                    // The replaced built-in's id is freed before the new one is reserved, so a
                    // pack version may keep the same id; with no built-in of that prefab the empty
                    // string is removed, which changes nothing.
                    taken.Remove(incoming.TryGetValue(legend.Prefab, out old) ? old.Id : "");
                    if (!taken.Add(legend.Id))
                    {
                        problems.Add("legend " + legend.Id + " shares its id with another, so it is left out");
                    }
                    else
                    {
                        incoming[legend.Prefab] = legend;
                    }
                }

                // A slot whose legend the mod now ships itself.
                else if (VaultMoves.ForSlot(legend.Slot) != null)
                {
                    // A slot VaultMoves lists is no longer filled from the pack: the same id only
                    // logs at debug level, another id is reported as a problem.
                    VaultMoves.Move moved = VaultMoves.ForSlot(legend.Slot);
                    if (string.Equals(moved.Id, legend.Id, StringComparison.Ordinal))
                    {
                        Plugin.Log.LogDebug("Supporter legendaries: the pack still carries " + legend.Id + " in vault slot " + legend.Slot.ToString() + ", and the mod ships it now as " + moved.Prefab + ", so that one is used.");
                    }
                    else
                    {
                        problems.Add("legend " + legend.Id + " is in vault slot " + legend.Slot.ToString() + ", which " + moved.Id + " left when it moved into the mod as " + moved.Prefab + ", so it is left out");
                    }
                }

                else if (fill.ContainsKey(legend.Slot) || !taken.Add(legend.Id))
                {
                    problems.Add("legend " + legend.Id + " shares its slot or id with another, so it is left out");
                }
                else
                {
                    fill[legend.Slot] = legend;
                }
            }

            // Built-in legends already made whose definition changed.
            HashSet<string> shared = new HashSet<string>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, Legend> arriving in incoming)
            {
                Legend made;
                // Only pieces already made whose digest differs are forged again; unmade and
                // unchanged pieces are left alone.
                if (Shipped.TryGetValue(arriving.Key, out made) && made.Made != null && !string.Equals(made.Digest, arriving.Value.Digest, StringComparison.Ordinal))
                {
                    shared.Add(arriving.Key);
                }
            }

            // VaultSlots hears of the coming changes before any prefab is touched.
            VaultSlots.Changing(fill, shared);

            // Worn pieces that are about to change come off first and go back
            // on afterwards.
            List<ItemDrop.ItemData> worn = Undress(shared);

            int renewed = 0;
            foreach (string prefab in shared)
            {
                Legend fresh;
                Legend made;
                if (!incoming.TryGetValue(prefab, out fresh) || !Shipped.TryGetValue(prefab, out made) || made.Made == null)
                {
                    continue;
                }

                // The same item now wearing the newer look.
                LegendForms.Forget(made);
                LegendLibrary.Forget(made);
                string altered = Forge(made.Made, fresh, false);
                if (altered != null)
                {
                    // Shipped takes the new definition only when the forge succeeded; on failure
                    // the old definition stays with its old look.
                    Shipped[prefab] = fresh;
                    renewed++;
                    Plugin.Log.LogInfo(altered);
                }
            }

            int changed = VaultSlots.Apply(fill);

            foreach (Legend filled in VaultSlots.Filled())
            {
                // Mend skips prefabs that already have a recipe, so only newly filled slots gain
                // one.
                Mend(filled);
            }

            Rebuild();
            // Redress runs after Rebuild, so re-equipped pieces are matched against the new
            // lookups.
            Redress(worn);

            foreach (string problem in problems)
            {
                Plugin.Log.LogWarning("Supporter legendaries: " + problem + ".");
            }

            // The summary counts against a fixed total of 100 vault slots.
            return renewed.ToString() + " shipped legend(s) updated, " + changed.ToString() + " slot(s) changed, " + VaultSlots.Filled().Count.ToString() + " of " + 100.ToString() + " slots filled" + (problems.Count > 0 ? ", " + problems.Count.ToString() + " problem(s) in the log" : "");
        }

        /// <summary>
        /// Takes off, and hands back so <see cref="Redress"/> can put on
        /// again, every equipped piece whose prefab is about to change.
        /// </summary>
        private static List<ItemDrop.ItemData> Undress(HashSet<string> changing)
        {
            List<ItemDrop.ItemData> worn = new List<ItemDrop.ItemData>();
            Player player = Player.m_localPlayer;
            Inventory inventory = player != null ? player.GetInventory() : null;
            // Without a local player, or with nothing changing, nothing is taken off.
            if (inventory == null || changing.Count == 0)
            {
                return worn;
            }

            foreach (ItemDrop.ItemData one in inventory.GetEquippedItems())
            {
                // Matched by the drop prefab's name against the prefabs about to change.
                if (one != null && one.m_dropPrefab != null && changing.Contains(one.m_dropPrefab.name))
                {
                    worn.Add(one);
                }
            }

            foreach (ItemDrop.ItemData one in worn)
            {
                player.UnequipItem(one, false);
            }

            return worn;
        }

        /// <summary>
        /// Points every carried legendary at its prefab's current shared data
        /// and puts the taken-off pieces back on.
        /// </summary>
        private static void Redress(List<ItemDrop.ItemData> worn)
        {
            Player player = Player.m_localPlayer;
            Inventory inventory = player != null ? player.GetInventory() : null;
            if (inventory == null)
            {
                return;
            }

            foreach (ItemDrop.ItemData one in inventory.GetAllItems())
            {
                // Every carried legendary, worn or not, is pointed at its prefab's current shared
                // data, using the same prefix test as ShareTheData.
                GameObject drop = one != null ? one.m_dropPrefab : null;
                if (drop == null || (!drop.name.StartsWith("MP_Legend_", StringComparison.Ordinal) && !drop.name.StartsWith("MP_Vault_", StringComparison.Ordinal)))
                {
                    continue;
                }

                ItemDrop prefab = drop.GetComponent<ItemDrop>();
                if (prefab != null && prefab.m_itemData != null && prefab.m_itemData.m_shared != null)
                {
                    one.m_shared = prefab.m_itemData.m_shared;
                }
            }

            foreach (ItemDrop.ItemData one in worn)
            {
                // A piece goes back on only if it can still be equipped and is still in the
                // inventory.
                if (one != null && one.IsEquipable() && inventory.ContainsItem(one))
                {
                    player.EquipItem(one, false);
                }
            }
        }

        /// <summary>
        /// The body of <c>&lt;command&gt; legend</c>.
        /// 
        /// With a name puts one legendary in the inventory. With nothing lists
        /// every legendary, and a word that finds no legendary is answered
        /// with that list.
        /// </summary>
        internal static string Command(string[] args)
        {
            // args[0] is the command word itself, so fewer than two entries means no argument and
            // the list is shown.
            if (args == null || args.Length < 2)
            {
                return Loc.T("legend_command_list", List());
            }

            // The fixed words are checked in this order: fill, all, grow, moves, awaken, where,
            // test; only then is the rest read as a name.
            if (args.Length == 2 && string.Equals(args[1], "fill", StringComparison.OrdinalIgnoreCase))
            {
                return LegendCharge.FillHeld();
            }

            if (args.Length == 2 && string.Equals(args[1], "all", StringComparison.OrdinalIgnoreCase))
            {
                return GiveAll();
            }

            // Before the name is looked up, so no legendary can be called grow.
            if (args.Length >= 2 && args.Length <= 3 && string.Equals(args[1], "grow", StringComparison.OrdinalIgnoreCase))
            {
                // grow without a value means full growth.
                return Grow(args.Length == 3 ? args[2] : "max");
            }

            if (args.Length == 2 && string.Equals(args[1], "moves", StringComparison.OrdinalIgnoreCase))
            {
                return LegendForms.Moves(Player.m_localPlayer);
            }

            if (args.Length == 2 && string.Equals(args[1], "awaken", StringComparison.OrdinalIgnoreCase))
            {
                // Wakes the held legendary, else the first worn one, then the
                // other worn ones.
                Player wielder = Player.m_localPlayer;
                // The held legendary wakes first, else the first worn one; every other worn piece
                // follows, skipping the one already woken.
                ItemDrop.ItemData hand = HeldLegend(wielder);
                if (hand == null)
                {
                    List<ItemDrop.ItemData> awoken = LegendGrowth.Worn(wielder);
                    if (awoken.Count > 0)
                    {
                        hand = awoken[0];
                    }
                }

                string altered = LegendWaking.Command(wielder, hand);
                foreach (ItemDrop.ItemData piece in LegendGrowth.Worn(wielder))
                {
                    if (!ReferenceEquals(piece, hand))
                    {
                        altered += "\n" + LegendWaking.Command(wielder, piece);
                    }
                }

                return altered;
            }

            if (args.Length >= 3 && string.Equals(args[1], "where", StringComparison.OrdinalIgnoreCase))
            {
                return LegendFinds.Where(string.Join(" ", args, 2, args.Length - 2));
            }

            if (string.Equals(args[1], "test", StringComparison.OrdinalIgnoreCase))
            {
                return LegendTest.Command(args.Length > 2 ? string.Join(" ", args, 2, args.Length - 2) : "");
            }

            // Every word after the command is joined with single spaces into the name to look up.
            string wanted = string.Join(" ", args, 1, args.Length - 1);
            List<Legend> matches = Find(wanted);
            if (matches.Count == 0)
            {
                return Loc.T("legend_command_missing", wanted, List());
            }

            // Several matches are answered with their names rather than picking one.
            if (matches.Count > 1)
            {
                StringBuilder names = new StringBuilder();
                foreach (Legend one in matches)
                {
                    if (names.Length > 0)
                    {
                        names.Append(", ");
                    }

                    names.Append(NameOf(one));
                }

                return Loc.T("legend_command_many", wanted, names.ToString());
            }

            Legend legend = matches[0];
            Player player = Player.m_localPlayer;
            Inventory inventory = player != null ? player.GetInventory() : null;
            // A full inventory, or a failed add, gets the full message rather than a drop at the
            // player's feet.
            if (inventory == null || !inventory.HaveEmptySlot())
            {
                return Loc.T("legend_command_full", NameOf(legend));
            }

            if (inventory.AddItem(legend.Prefab, 1, 1, 0, 0, "") == null)
            {
                return Loc.T("legend_command_full", NameOf(legend));
            }

            return Loc.T("legend_command_given", NameOf(legend), legend.Prefab);
        }

        /// <summary>
        /// The legendary being held right now, the shield included, or none.
        /// </summary>
        private static ItemDrop.ItemData HeldLegend(Player player)
        {
            ItemDrop.ItemData hand = player != null ? player.GetCurrentWeapon() : null;

            // The weapon counts only when it is a legendary and not the bare hands; otherwise the
            // shield is checked.
            if ((hand == null || Of(hand) == null || ReferenceEquals(hand, player.m_unarmedWeapon?.m_itemData)) && player != null)
            {
                hand = LegendCasts.Shield(player);
            }

            if (hand == null || Of(hand) == null)
            {
                return null;
            }

            return hand;
        }

        /// <summary>
        /// Sets the growth of the legendaries the player is holding and
        /// wearing, either to full or to the given percentage.
        /// </summary>
        private static string Grow(string how)
        {
            ItemDrop.ItemData hand = HeldLegend(Player.m_localPlayer);
            List<ItemDrop.ItemData> worn = LegendGrowth.Worn(Player.m_localPlayer);
            if (hand == null && worn.Count == 0)
            {
                return Loc.T("legend_command_grow_none");
            }

            float fraction = 1f;
            // Anything but max is read as a percentage, with a trailing percent sign allowed and
            // clamped to 0 to 100. Example: 50% gives 0.5, 150 gives 1.
            if (!string.Equals(how, "max", StringComparison.OrdinalIgnoreCase))
            {
                float percent;
                if (!float.TryParse(how.TrimEnd('%'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out percent))
                {
                    // An unreadable value is answered with the same message as having nothing to
                    // grow.
                    return Loc.T("legend_command_grow_none");
                }

                fraction = Mathf.Clamp(percent, 0f, 100f) / 100f;
            }

            StringBuilder lines = new StringBuilder();
            if (hand != null)
            {
                lines.Append(LegendGrowth.Set(hand, fraction));
            }

            foreach (ItemDrop.ItemData piece in worn)
            {
                if (lines.Length > 0)
                {
                    lines.Append('\n');
                }

                lines.Append(LegendGrowth.Set(piece, fraction));
            }

            return lines.ToString();
        }

        /// <summary>
        /// Gives the player every legendary that is not held back or a test
        /// piece, dropping in front of them what does not fit.
        /// </summary>
        private static string GiveAll()
        {
            Player player = Player.m_localPlayer;
            Inventory inventory = player != null ? player.GetInventory() : null;
            if (player == null || inventory == null)
            {
                return Loc.T("legend_command_all", 0, 0, 0);
            }

            int given = 0;
            int carried = 0;
            int dropped = 0;
            foreach (Legend legend in All)
            {
                // Pieces held back, without a prefab, or ending in _Test are skipped.
                if (legend.Held || string.IsNullOrEmpty(legend.Prefab) || legend.Prefab.EndsWith("_Test", StringComparison.Ordinal))
                {
                    continue;
                }

                if (inventory.HaveEmptySlot() && inventory.AddItem(legend.Prefab, 1, 1, 0, 0, "") != null)
                {
                    given++;
                    carried++;
                    continue;
                }

                // What does not fit is spawned from the network scene's prefab in front of the
                // player; a prefab it does not know is skipped and not counted.
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(legend.Prefab) : null;
                if (prefab == null)
                {
                    continue;
                }

                // Put in front of the player, spaced on the way up so the
                // drops do not stack on one point.
                Vector3 spot = player.transform.position + player.transform.forward * 1.5f + Vector3.up * (0.5f + 0.15f * dropped);
                // LegendArt.Ready is called on the prefab before it is spawned.
                LegendArt.Ready(prefab);
                UnityEngine.Object.Instantiate(prefab, spot, Quaternion.identity);
                given++;
                dropped++;
            }

            return Loc.T("legend_command_all", given, carried, dropped);
        }

        /// <summary>
        /// Letters and digits only, in lower case, so a name and the word a
        /// player typed for it reduce to the same key.
        /// </summary>
        internal static string Plain(string text)
        {
            // Example: Odin's Gungnir and odins-gungnir both reduce to odinsgungnir.
            StringBuilder key = new StringBuilder();
            string lower = (text ?? "").ToLowerInvariant();
            for (int i = 0; i < lower.Length; i++)
            {
                char c = lower[i];
                if (char.IsLetterOrDigit(c))
                {
                    key.Append(c);
                }
            }

            return key.ToString();
        }

        /// <summary>
        /// The words inside a name, split at spaces, underscores, hyphens and
        /// apostrophes, keeping those of three letters or more.
        /// </summary>
        private static List<string> WordsOf(string text)
        {
            List<string> words = new List<string>();
            // Pieces shorter than three letters are dropped. Example: Reaper's Harvest gives
            // reaper and harvest, while the lone s is left out.
            foreach (string piece in (text ?? "").Split(new[] { ' ', '_', '-', '\'' }))
            {
                string key = Plain(piece);
                if (key.Length >= 3)
                {
                    words.Add(key);
                }
            }

            return words;
        }

        /// <summary>
        /// Every legendary a word could mean.
        /// </summary>
        internal static List<Legend> Find(string wanted)
        {
            List<Legend> exact = new List<Legend>();
            List<Legend> owned = new List<Legend>();
            List<Legend> names = new List<Legend>();
            List<Legend> starts = new List<Legend>();
            string key = Plain(wanted);
            // A word with no letters or digits matches nothing.
            if (key.Length == 0)
            {
                return exact;
            }

            foreach (Legend legend in All)
            {
                string named = NameOf(legend);
                // An exact match on prefab, id, localised name or English name puts the legend in
                // the first tier and skips the word checks.
                if (key == Plain(legend.Prefab) || key == Plain(legend.Id) || key == Plain(named) || key == Plain(legend.NameEnglish))
                {
                    exact.Add(legend);
                    continue;
                }

                List<string> words = WordsOf(named);
                words.AddRange(WordsOf(legend.NameEnglish));
                words.AddRange(WordsOf(legend.Id));

                // The supporter's own name is not counted as a word of the
                // item's name.
                string giver = Plain(legend.Supporter);
                bool named_by_name = false;
                bool inside = false;
                foreach (string seen in words)
                {
                    // The supporter's name, also with a trailing s, is not counted as a word of
                    // the item's name, so it cannot make a match through the name checks.
                    if (seen == giver || seen == giver + "s")
                    {
                        continue;
                    }

                    named_by_name |= seen == key;
                    // A prefix match needs at least three typed letters.
                    inside |= key.Length >= 3 && seen.StartsWith(key, StringComparison.Ordinal);
                }

                // Typing the supporter's name lists every legend credited to them, ahead of any
                // name-word match.
                if (key == giver)
                {
                    owned.Add(legend);
                }
                else if (named_by_name)
                {
                    names.Add(legend);
                }
                else if (inside)
                {
                    starts.Add(legend);
                }
            }

            // A whole name, then a supporter's name, then a word of a name,
            // then a word that begins with it.
            return exact.Count > 0 ? exact : owned.Count > 0 ? owned : names.Count > 0 ? names : starts;
        }

        private static string List()
        {
            StringBuilder names = new StringBuilder();

            foreach (Legend legend in All)
            {
                // Held-back pieces are left out of the list.
                if (legend.Held)
                {
                    continue;
                }

                if (names.Length > 0)
                {
                    names.Append(", ");
                }

                names.Append(NameOf(legend));

                names.Append(" (");
                names.Append(legend.Id);
                // Vault slots also show their prefab name, since their ids come from the pack.
                names.Append(legend.Slot > 0 ? ", " + legend.Prefab : "");
                names.Append(')');
            }

            return names.ToString();
        }

        /// <summary>
        /// Where a swing trail's base and its tip sit, in the hold's own
        /// frame.
        /// </summary>
        private static readonly Vector3 TrailBase = new Vector3(0.2f, 0f, 0.8f);

        /// <summary>
        /// Dress writes this to every dressed weapon's trail tip, 0.62 further out along z than the
        /// base.
        /// </summary>
        private static readonly Vector3 TrailTip = new Vector3(0.4f, 0f, 1.42f);

        /// <summary>
        /// The size the flavour line is drawn at.
        /// </summary>
        private const string DescSize = "90%";

        /// <summary>
        /// Every definition, whatever bundle it came from.
        /// </summary>
        internal static readonly List<Legend> All = new List<Legend>();
    }
}
