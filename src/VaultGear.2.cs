using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// Armour pieces defined by the content pack. Each piece fills a numbered slot of its kind (helm, chest, legs, cape,
    /// shield), cloned from a stock placeholder. It takes its stats, look, icon, recipe, set and powers from the pack, and
    /// falls back to the unknown placeholder when the pack no longer has it.
    internal static class VaultGear
    {
        /// <summary>
        /// Owns treats any prefab starting with this as vault gear, forged or not.
        /// </summary>
        internal const string Prefix = "MP_Vault_";
        /// <summary>
        /// Pieces whose needs is above this are skipped while reading.
        /// </summary>
        internal const int ContentLevel = 2;

        internal static Synced<bool> Crafting;

        /// <summary>
        /// attach_skin also starts with BonePart, so prefix tests on BonePart match it too.
        /// </summary>
        internal const string SkinPart = "attach_skin";
        internal const string BonePart = "attach_";

        internal static readonly GearKind[] Kinds = new[]
        {
            new GearKind("helm", "Helm", 20, "HelmetBronze", ItemDrop.ItemData.ItemType.Helmet, false),
            new GearKind("chest", "Chest", 20, "ArmorBronzeChest", ItemDrop.ItemData.ItemType.Chest, true),
            new GearKind("legs", "Legs", 20, "ArmorBronzeLegs", ItemDrop.ItemData.ItemType.Legs, true),
            new GearKind("cape", "Cape", 20, "CapeDeerHide", ItemDrop.ItemData.ItemType.Shoulder, true),
            new GearKind("shield", "Shield", 20, "ShieldWood", ItemDrop.ItemData.ItemType.Shield, false),
        };

        private static bool _hooked;
        private const float FlatGloss = 0.12f;
        /// <summary>
        /// -1 until the player's bone count has been read.
        /// </summary>
        private static int _bones = -1;
        private static readonly string[] BodyMetals = new[] { "_ChestMetal", "_LegsMetal" };

        /// The pack's gear sets by id, read by ParseSets. A piece names its set, and the set gives a status effect, with
        /// tiers for the number of pieces worn.
        private static readonly Dictionary<string, GearSet> Sets = new Dictionary<string, GearSet>(System.StringComparer.Ordinal);
        private static readonly Dictionary<string, SE_Stats> Effects = new Dictionary<string, SE_Stats>(System.StringComparer.Ordinal);
        /// The forged gear by slot prefab name, so an item can be traced back to its pack entry.
        private static readonly Dictionary<string, Gear> ByPrefab = new Dictionary<string, Gear>(System.StringComparer.Ordinal);

        /// <summary>
        /// False until Crafting is set, so recipes stay off before sync is ready.
        /// </summary>
        internal static bool CraftingOn { get { return Crafting != null && Crafting.Value; } }

        /// <summary>
        /// True on a headless build and on a dedicated server.
        /// </summary>
        private static bool Headless { get { return GUIManager.IsHeadless() || (ZNet.instance != null && ZNet.instance.IsDedicated()); } }

        internal static int Registered
        {
            get
            {
                int n = 0;
                // Slots are numbered from 1, so index 0 of the per-slot arrays is never read here.
                foreach (var kind in Kinds) for (int s = 1; s <= kind.Count; s++) if (kind.Prefabs[s] != null) { n++; }
                return n;
            }
        }

        internal static int Filled
        {
            get
            {
                int n = 0;
                foreach (var kind in Kinds) for (int s = 1; s <= kind.Count; s++) if (kind.Current[s] != null) { n++; }
                return n;
            }
        }

        internal static GearKind KindOf(string name)
        {
            foreach (var kind in Kinds) if (kind.Name == name) { return kind; }
            return null;
        }

        internal static Gear GearOf(ItemDrop.ItemData item)
        {
            var prefab = item != null ? item.m_dropPrefab : null;
            Gear gear;
            // An item without a drop prefab, or one that is not forged gear, gives null.
            return prefab != null && ByPrefab.TryGetValue(prefab.name, out gear) ? gear : null;
        }

        /// True when the prefab is a forged piece, a gear slot or a legend slot, whether or not it has been forged yet.
        internal static bool Owns(string prefab)
        {
            return !string.IsNullOrEmpty(prefab) && (ByPrefab.ContainsKey(prefab) || prefab.StartsWith(Prefix, System.StringComparison.Ordinal) || prefab.StartsWith("MP_Legend_Slot", System.StringComparison.Ordinal));
        }

        internal static GearSet SetOf(string id)
        {
            GearSet set;
            return string.IsNullOrEmpty(id) || !Sets.TryGetValue(id, out set) ? null : set;
        }

        /// Every legend carried by forged gear that has been made.
        internal static List<Legend> Legends()
        {
            var list = new List<Legend>();
            foreach (var gear in ByPrefab.Values) { if (gear.Legend != null && gear.Legend.Made != null) { list.Add(gear.Legend); } }
            return list;
        }

        /// Every legend of a set tier, that is the tiers whose powers carry casts.
        internal static List<Legend> TierLegends()
        {
            var list = new List<Legend>();
            foreach (var set in Sets.Values) foreach (var tier in set.Tiers) { if (tier.Legend != null) { list.Add(tier.Legend); } }
            return list;
        }

        /// Add the gear slots, each as a clone of the stock placeholder of its kind with a recipe switched off. A slot that
        /// already exists is reused. Returns the number of slots available.
        internal static int Register()
        {
            int added = 0;

            foreach (var kind in Kinds)
            {
                // A missing stock piece skips its whole kind, so none of its slots exist.
                var placeholder = PrefabManager.Instance.GetPrefab(kind.Placeholder);
                var stock = placeholder != null ? placeholder.GetComponent<ItemDrop>() : null;
                if (stock == null || stock.m_itemData == null || stock.m_itemData.m_shared == null)
                {
                    Plugin.Log.LogWarning("Vault gear: the game has no " + kind.Placeholder
                        + ", so the " + kind.Name + " slots cannot be made.");
                    continue;
                }

                for (int s = 1; s <= kind.Count; s++)
                {
                    var name = kind.PrefabName(s);
                    var existing = PrefabManager.Instance.GetPrefab(name);
                    // An existing slot is counted, but no recipe is made for it. kind.Recipes[s]
                    // keeps whatever it already held.
                    if (existing != null) { kind.Prefabs[s] = existing; added++; continue; }

                    var clone = PrefabManager.Instance.CreateClonedPrefab(name, placeholder);
                    var made = clone != null ? clone.GetComponent<ItemDrop>() : null;
                    if (made == null) { Plugin.Log.LogWarning("Vault gear: the slot " + name + " could not be made."); continue; }

                    // The clone gets a SharedData object of its own, filled from the stock piece,
                    // so this slot's stats are written to that object.
                    made.m_itemData.m_shared = new ItemDrop.ItemData.SharedData();
                    SupporterLegendaries.Refill(made.m_itemData.m_shared, stock.m_itemData.m_shared);
                    // fresh is true because the stats were just refilled, so Unknown skips Rebody
                    // and a second Refill.
                    Unknown(kind, clone, placeholder, true);

                    var item = new CustomItem(clone, false);
                    // A slot the item list refuses gets no recipe and stays out of kind.Prefabs,
                    // so Registered does not count it.
                    if (!ItemManager.Instance.AddItem(item)) { Plugin.Log.LogWarning("Vault gear: the slot " + name + " could not be added to the game's item list."); continue; }

                    /// The recipe starts switched off; Open enables it once the slot is filled and crafting is allowed.
                    var recipe = new CustomRecipe(new RecipeConfig
                    {
                        Name = "Recipe_" + name,
                        Item = name,
                        Amount = 1,
                        Enabled = false,
                        CraftingStation = CraftingStations.Forge,
                        RepairStation = CraftingStations.Forge,
                        MinStationLevel = 1,
                        Requirements = new RequirementConfig[0],
                    });
                    // Only a recipe the manager accepted is kept. A null entry makes Recipe, Close
                    // and Open skip the slot.
                    if (ItemManager.Instance.AddRecipe(recipe)) { kind.Recipes[s] = recipe.Recipe; }

                    kind.Prefabs[s] = clone;
                    added++;
                }
            }

            // This subscribes only once, so calling Register again does not make Open run more
            // than once per event.
            if (!_hooked)
            {
                _hooked = true;
                ConfigSync.Changed += Open;
                ItemManager.OnItemsRegistered += Open;
            }

            // Existing and newly made slots both count.
            return added;
        }

        /// Turn a slot into the unknown placeholder: stock stats, the unknown name and lore, no value, no set and no equip
        /// effect. A slot that is not fresh is first put back on the placeholder's body.
        private static void Unknown(GearKind kind, GameObject prefab, GameObject placeholder, bool fresh)
        {
            var item = prefab.GetComponent<ItemDrop>();
            var stock = placeholder != null ? placeholder.GetComponent<ItemDrop>() : null;
            // Without the component on either prefab, the slot is left as it is.
            if (item == null || stock == null) { return; }
            if (!fresh)
            {
                VaultSlots.Rebody(prefab, placeholder);
                SupporterLegendaries.Refill(item.m_itemData.m_shared, stock.m_itemData.m_shared);
            }
            var shared = item.m_itemData.m_shared;
            shared.m_name = Loc.Token("vault_gear_unknown_name");
            shared.m_description = Loc.Token("vault_gear_unknown_desc");
            shared.m_maxQuality = 1;
            shared.m_value = 0;
            // The placeholder stays teleportable, has no value and no set, and drops as this slot.
            shared.m_teleportable = true;
            shared.m_dlc = "";
            /// An empty slot belongs to no set, so its tooltip names none.
            shared.m_setName = "";
            shared.m_setSize = 0;
            shared.m_setStatusEffect = null;
            shared.m_equipStatusEffect = null;
            // A dropped slot picks up as itself, not as the stock piece.
            item.m_itemData.m_dropPrefab = prefab;
        }

        internal static List<Gear> Parse(List<Dictionary<string, object>> list, string origin, List<string> problems)
        {
            var parsed = new List<Gear>();
            var ids = new HashSet<string>(System.StringComparer.Ordinal);
            var slots = new HashSet<string>(System.StringComparer.Ordinal);

            // A null list gives an empty result.
            if (list == null) { return parsed; }

            foreach (var d in list)
            {
                var gear = One(d, problems);
                if (gear == null) { continue; }

                // The kind name and slot number, for example "chest" and 12 give "chest12".
                var taken = gear.Kind.Name + gear.Slot.ToString(CultureInfo.InvariantCulture);
                /// Of two pieces with the same id, or in the same slot of a kind, only the first is kept and the other is
                /// reported.
                if (!ids.Add(gear.Id) || !slots.Add(taken))
                {
                    problems.Add("gear " + gear.Id + " shares its id or its " + gear.Kind.Name + " slot with another, so it is left out");
                    continue;
                }
                parsed.Add(gear);
            }
            return parsed;
        }

        private static Gear One(Dictionary<string, object> d, List<string> problems)
        {
            var id = LegendDefinitions.Str(d, "id", "");
            var subject = "gear " + (id.Length > 0 ? id : "without an id");

            if (!LegendDefinitions.ValidId(id)) { problems.Add(subject + " has no usable id"); return null; }

            /// A piece that needs a newer content level is skipped rather than half-read.
            int needs = LegendDefinitions.Int(d, "needs", 1);
            // needs defaults to 1. With ContentLevel 2, a piece asking for 3 is skipped.
            if (needs > ContentLevel) { problems.Add(subject + " needs a newer CysaRa, so it waits for a mod update"); return null; }

            var kind = KindOf(LegendDefinitions.Str(d, "kind", ""));
            if (kind == null) { problems.Add(subject + " is a kind of gear this build does not have, so it waits for a mod update"); return null; }

            int slot = LegendDefinitions.Int(d, "slot", 0);
            // slot defaults to 0, which is rejected. With a Count of 20, slots 1 to 20 are
            // accepted.
            if (slot < 1 || slot > kind.Count) { problems.Add(subject + " needs a " + kind.Name + " slot from 1 to " + kind.Count); return null; }

            LegendDefinitions.Said name, lore;
            if (!LegendDefinitions.Words(d, "name", out name) || !LegendDefinitions.Words(d, "lore", out lore)) { problems.Add(subject + " needs a name and lore"); return null; }

            var gear = new Gear
            {
                Id = id,
                Kind = kind,
                Slot = slot,
                Base = LegendDefinitions.Str(d, "base", kind.Placeholder),
                Tints = LegendDefinitions.Tints(d),
                Set = LegendDefinitions.Str(d, "set", ""),
                /// Where the piece is repaired, and whether its metal is made matte.
                RepairAt = LegendDefinitions.Station(LegendDefinitions.Str(d, "repair_at", "forge")),
                Matte = LegendDefinitions.Bool(d, "matte", false),
                NoWisp = LegendDefinitions.Bool(d, "no_wisp", false),
            };
            // The words are added before Parse checks for duplicates, so a piece that is then left
            // out still has its name and lore added.
            LegendDefinitions.Add(gear.NameKey, name);
            LegendDefinitions.Add(gear.DescKey, lore);

            var model = LegendDefinitions.Obj(d, "model") as Dictionary<string, object>;
            if (model != null)
            {
                gear.ModelBundle = LegendDefinitions.Str(model, "bundle", "cysara_legendaries");
                gear.Model = LegendDefinitions.Str(model, "asset", "");
                gear.ModelTurn = LegendDefinitions.Vec(model, "turn", Vector3.zero);
                /// The body material for skinned armour, read with the model.
                gear.BodyMaterial = LegendDefinitions.Str(model, "body", "");
                /// Whether skinned armour keeps its stock body material.
                gear.KeepBody = LegendDefinitions.Bool(model, "keep_body", true);
            }

            var icon = LegendDefinitions.Obj(d, "icon") as Dictionary<string, object>;
            if (icon != null)
            {
                gear.IconBundle = LegendDefinitions.Str(icon, "bundle", "cysara_legendaries");
                gear.Icon = LegendDefinitions.Str(icon, "asset", "");
            }

            /// Stats the pack may set, each clamped; -1, or NaN for movement and eitr regen, leaves the stock value.
            var stats = LegendDefinitions.Obj(d, "stats") as Dictionary<string, object>;
            if (stats != null)
            {
                // -1 is the marker for keeping the stock value. For example, armour 800 becomes
                // 500, and -5 becomes -1, which keeps the stock armour.
                gear.Armor = Mathf.Clamp(LegendDefinitions.Num(stats, "armor", -1), -1, 500);
                gear.ArmorPerLevel = Mathf.Clamp(LegendDefinitions.Num(stats, "armor_per_level", -1), -1, 100);
                gear.Durability = Mathf.Clamp(LegendDefinitions.Num(stats, "durability", -1), -1, 5000);
                gear.DurabilityPerLevel = Mathf.Clamp(LegendDefinitions.Num(stats, "durability_per_level", -1), -1, 1000);
                gear.Weight = Mathf.Clamp(LegendDefinitions.Num(stats, "weight", -1), -1, 100);
                // A movement key that is present always overrides, clamped to ±0.5. For example,
                // 0.8 becomes 0.5.
                gear.Movement = stats.ContainsKey("movement") ? Mathf.Clamp(LegendDefinitions.Num(stats, "movement", 0), -0.5f, 0.5f) : float.NaN;
                gear.EitrRegen = stats.ContainsKey("eitr_regen") ? Mathf.Clamp(LegendDefinitions.Num(stats, "eitr_regen", 0), -1, 2) : float.NaN;
                gear.Block = Mathf.Clamp(LegendDefinitions.Num(stats, "block", -1), -1, 1000);
                gear.BlockPerLevel = Mathf.Clamp(LegendDefinitions.Num(stats, "block_per_level", -1), -1, 200);
                gear.BlockForce = Mathf.Clamp(LegendDefinitions.Num(stats, "block_force", -1), -1, 1000);
                gear.Parry = Mathf.Clamp(LegendDefinitions.Num(stats, "parry_bonus", -1), -1, 10);
                // Quality defaults to 1 and is clamped from 1 to 4.
                gear.Quality = Mathf.Clamp(LegendDefinitions.Int(stats, "quality", 1), 1, 4);
            }

            /// Damage modifiers the piece gives its wearer, by element and modifier name.
            var resist = LegendDefinitions.Obj(d, "resist") as List<object>;
            if (resist != null)
            {
                foreach (var entry in resist)
                {
                    var at = entry as Dictionary<string, object>;
                    if (at == null) { continue; }
                    // An unknown or absent element falls back to frost, and an absent modifier
                    // means resistant.
                    gear.Resists.Add(new HitData.DamageModPair
                    {
                        m_type = LegendDefinitions.Bite(LegendDefinitions.Str(at, "element", ""), HitData.DamageType.Frost),
                        m_modifier = Modifier(LegendDefinitions.Str(at, "modifier", "resistant")),
                    });
                }
            }

            /// The recipe's station, level, amount and parts by prefab name. An absent recipe leaves the slot recipeless, so
            /// it can still be worn but is not made by crafting.
            var recipe = LegendDefinitions.Obj(d, "recipe") as Dictionary<string, object>;
            if (recipe != null)
            {
                gear.Station = LegendDefinitions.Station(LegendDefinitions.Str(recipe, "station", "forge"));
                gear.StationLevel = Mathf.Clamp(LegendDefinitions.Int(recipe, "level", 1), 1, 10);
                gear.Amount = Mathf.Clamp(LegendDefinitions.Int(recipe, "amount", 1), 1, 10);
                var parts = LegendDefinitions.Obj(recipe, "items") as List<object>;
                if (parts != null)
                {
                    foreach (var entry in parts)
                    {
                        var part = entry as Dictionary<string, object>;
                        if (part == null) { continue; }
                        var item = LegendDefinitions.Str(part, "item", "");
                        if (item.Length == 0) { continue; }
                        // An entry without an item name is skipped. Amounts are clamped from 0 to
                        // 999.
                        gear.Parts.Add(new GearPart { Item = item, Amount = Mathf.Clamp(LegendDefinitions.Int(part, "amount", 1), 0, 999), PerLevel = Mathf.Clamp(LegendDefinitions.Int(part, "per_level", 0), 0, 999) });
                    }
                }
            }

            VaultParts.Read(d, gear, subject, problems);
            // The digest covers the whole entry, so any edit to it makes Apply forge the slot
            // again.
            gear.Digest = VaultSignature.Sha256Hex(Encoding.UTF8.GetBytes(LegendDefinitions.Dump(d)));
            // Sets are looked up here, so ParseSets must run before Parse. A piece read before its
            // set is known carries none of the power classes its set's tiers name.
            gear.Legend = Powered(d, gear, name, lore, problems);
            return gear;
        }

        /// The legend a piece carries: its own powers and the power classes its set's tiers name. Absent when the piece
        /// has neither. The legend's title and lore are the piece's own.
        private static Legend Powered(Dictionary<string, object> d, Gear gear, LegendDefinitions.Said title, LegendDefinitions.Said lore, List<string> problems)
        {
            var powers = LegendDefinitions.Obj(d, "powers") as List<object>;
            /// A piece may belong to a set whose tiers name power classes, so that piece must carry the classes the tiers
            /// name, whichever piece fills the set.
            var set = SetOf(gear.Set);
            bool abilities = false;
            if (set != null) { foreach (var promise in set.Tiers) { abilities |= promise.Classes.Count > 0; } }
            if ((powers == null || powers.Count == 0) && !abilities) { return null; }

            var legend = new Legend
            {
                Id = gear.Id,
                Gear = true,
                Worn = gear.Kind.Type != ItemDrop.ItemData.ItemType.Shield,
                Prefab = gear.Kind.PrefabName(gear.Slot),
                Base = gear.Base,
                Origin = "vault gear",
                Supporter = LegendDefinitions.Str(d, "supporter", ""),
                Element = LegendDefinitions.Bite(LegendDefinitions.Str(d, "element", "fire"), HitData.DamageType.Fire),
                Step = LegendDefinitions.Step(LegendDefinitions.Str(d, "rarity", "legendary")),
                Tints = gear.Tints,
                NoWisp = gear.NoWisp,
                Set = gear.Set,
                Drops = LegendDefinitions.Drops(d),
                Tier = new LegendTier(TierName(d), -1, 0, 0, 0, 0, 0),
                NameEnglish = title.En,
                FromPack = !VaultPack.IsBuiltin(d),
            };
            LegendDefinitions.Add(legend.NameKey, title);
            LegendDefinitions.Add(legend.DescKey, lore);

            /// An optional credit line for the piece.
            LegendDefinitions.Said owner;
            if (LegendDefinitions.Words(d, "credit", out owner)) { legend.CreditKey = "legend_" + gear.Id + "_credit"; LegendDefinitions.Add(legend.CreditKey, owner); }

            var subject = "gear " + gear.Id;
            if (powers != null)
            {
                for (int i = 0; i < powers.Count; i++)
                {
                    var at = powers[i] as Dictionary<string, object>;
                    if (at == null) { problems.Add(subject + " power " + i + " is not an object"); continue; }
                    var name = LegendDefinitions.Str(at, "power", "");
                    /// A power this build's power library does not know is left out and reported.
                    if (!LegendDefinitions.Power(legend, name, at, i, problems))
                    {
                        problems.Add(subject + " power " + i + " (" + name + ") is not in the power library of this build, so it is left out. A new kind of power needs a mod update.");
                    }
                }
            }

            /// The power classes each set tier names, tagged with the set and the number of pieces the tier needs.
            if (set != null)
            {
                foreach (var promise in set.Tiers)
                {
                    foreach (var entry in promise.Classes)
                    {
                        // The tier's stored entry is copied before "set" and "pieces" are written,
                        // so the entry stays as parsed and each piece of the set gets its own
                        // tagged copy. Every class is passed with index 0.
                        var at = new Dictionary<string, object>(entry.Value, System.StringComparer.Ordinal);
                        at["set"] = set.Id;
                        at["pieces"] = (double)promise.Pieces;
                        if (!LegendDefinitions.Power(legend, entry.Key, at, 0, problems))
                        {
                            problems.Add("set " + set.Id + " power " + entry.Key + " is not in the power library of this build, so it is left out");
                        }
                    }
                }
            }

            return legend;
        }

        /// Make the metal of the piece's materials, and of its body material, matte. Returns how many were made matte.
        private static int Flat(GameObject prefab, ItemDrop.ItemData.SharedData shared)
        {
            int made = 0;
            foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (LegendLit.Skipped(renderer) || renderer.sharedMaterials == null) { continue; }
                var materials = renderer.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < materials.Length; i++)
                {
                    var material = materials[i];
                    // A material with _Glossiness is skipped, and so is one with none of the metal
                    // properties.
                    if (material == null || material.HasProperty("_Glossiness")) { continue; }
                    if (!material.HasProperty("_MetalGloss") && !material.HasProperty("_Metallic") && !material.HasProperty("_MetallicGlossMap")) { continue; }
                    // The material is copied before dulling, so the shared original stays as it is
                    // for anything else that uses it.
                    var matte = new Material(material);
                    matte.name = material.name + "_Matte";
                    Dull(matte);
                    materials[i] = matte;
                    changed = true;
                    made++;
                }
                if (changed) { renderer.sharedMaterials = materials; }
            }

            var body = shared != null ? shared.m_armorMaterial : null;
            if (body != null)
            {
                bool metal = false;
                // The body is made matte only when one of its metal textures is present. That
                // texture is then swapped for black.
                foreach (var name in BodyMetals) { metal |= body.HasProperty(name) && body.GetTexture(name) != null; }
                if (metal)
                {
                    var matte = new Material(body);
                    matte.name = body.name + "_Matte";
                    foreach (var name in BodyMetals)
                    {
                        if (matte.HasProperty(name) && matte.GetTexture(name) != null) { matte.SetTexture(name, Texture2D.blackTexture); }
                    }
                    Dull(matte);
                    shared.m_armorMaterial = matte;
                    // The body material counts as one, however many textures it had.
                    made++;
                }
            }
            return made;
        }

        private static void Dull(Material own)
        {
            own.DisableKeyword("_METALLICGLOSSMAP");
            if (own.HasProperty("_MetallicGlossMap")) { own.SetTexture("_MetallicGlossMap", null); }
            if (own.HasProperty("_Metallic")) { own.SetFloat("_Metallic", 0f); }
            foreach (var gloss in new[] { "_Glossiness", "_MetalGloss", "_GlossMapScale" })
            {
                if (own.HasProperty(gloss)) { own.SetFloat(gloss, FlatGloss); }
            }
        }

        private static string TierName(Dictionary<string, object> d)
        {
            var stats = LegendDefinitions.Obj(d, "stats") as Dictionary<string, object>;
            var name = stats != null ? LegendDefinitions.Str(stats, "tier", "") : "";
            return name.Length > 0 ? name : "vault gear";
        }

        internal static HitData.DamageModifier Modifier(string name)
        {
            switch (name)
            {
                case "slightlyresistant": return HitData.DamageModifier.SlightlyResistant;
                case "slightlyweak": return HitData.DamageModifier.SlightlyWeak;
                default: return LegendDefinitions.Modifier(name);
            }
        }

        /// Read the pack's gear sets: id, size, name, tooltip, bonus and the effects for a number of pieces worn.
        internal static void ParseSets(List<Dictionary<string, object>> list, List<string> problems)
        {
            // Cleared before reading, so a set removed from the pack is gone. One message covers
            // an unusable id and a repeated one, and the first set with an id is kept.
            Sets.Clear();
            if (list == null) { return; }

            foreach (var d in list)
            {
                var id = LegendDefinitions.Str(d, "id", "");
                if (!LegendDefinitions.ValidId(id) || Sets.ContainsKey(id)) { problems.Add("set " + id + " has no usable id or is named twice"); continue; }

                LegendDefinitions.Said name;
                if (!LegendDefinitions.Words(d, "name", out name)) { problems.Add("set " + id + " needs a name"); continue; }

                var set = new GearSet
                {
                    Id = id,
                    Size = Mathf.Clamp(LegendDefinitions.Int(d, "size", 4), 2, 5),
                    NameKey = "vault_set_" + id + "_name",
                    Bonus = LegendDefinitions.Obj(d, "bonus") as Dictionary<string, object>,
                    Digest = VaultSignature.Sha256Hex(Encoding.UTF8.GetBytes(LegendDefinitions.Dump(d))),
                };
                LegendDefinitions.Add(set.NameKey, name);

                LegendDefinitions.Said tip;
                if (LegendDefinitions.Words(d, "tooltip", out tip)) { set.TipKey = "vault_set_" + id + "_tooltip"; LegendDefinitions.Add(set.TipKey, tip); }

                Tiers(set, d, problems);
                Sets[id] = set;
            }
        }

        /// The set's effects by the number of pieces worn, sorted by that number. A tier may carry a stat bonus, casts and
        /// effects of its own, and power classes that its pieces carry.
        private static void Tiers(GearSet set, Dictionary<string, object> d, List<string> problems)
        {
            var effects = LegendDefinitions.Obj(d, "effects") as List<object>;
            if (effects == null) { return; }

            var counts = new HashSet<int>();
            foreach (var entry in effects)
            {
                var at = entry as Dictionary<string, object>;
                if (at == null) { continue; }

                // The count is clamped before the repeat check, so entries for 7 and 5 pieces both
                // become 5, and the second is reported as a repeat.
                var tier = new SetTier { Pieces = Mathf.Clamp(LegendDefinitions.Int(at, "pieces", 2), 1, 5) };
                if (!counts.Add(tier.Pieces)) { problems.Add("set " + set.Id + " has two effects for " + tier.Pieces + " pieces, so the second is left out"); continue; }

                var pieces = tier.Pieces.ToString(CultureInfo.InvariantCulture);
                var key = "vault_set_" + set.Id + "_" + pieces;
                // A tier without its own name shows the set's name.
                tier.NameKey = set.NameKey;
                LegendDefinitions.Said name;
                if (LegendDefinitions.Words(at, "name", out name)) { tier.NameKey = key + "_name"; LegendDefinitions.Add(tier.NameKey, name); }
                LegendDefinitions.Said tip;
                if (LegendDefinitions.Words(at, "tooltip", out tip)) { tier.TipKey = key + "_tooltip"; LegendDefinitions.Add(tier.TipKey, tip); }

                var bonus = LegendDefinitions.Obj(at, "bonus") as Dictionary<string, object>;
                if (bonus != null)
                {
                    var made = ScriptableObject.CreateInstance<SE_Stats>();
                    // For example, set "iron" with 3 pieces gives "SE_MP_VaultSet_iron.3".
                    made.name = "SE_MP_VaultSet_" + set.Id + "." + pieces;
                    Bonus(made, bonus);
                    made.m_name = Loc.Token(tier.NameKey);
                    made.m_tooltip = tier.TipKey != null ? Loc.Token(tier.TipKey) : "";
                    tier.Made = made;
                }

                var powers = LegendDefinitions.Obj(at, "powers") as List<object>;
                if (powers != null)
                {
                    var legend = new Legend
                    {
                        Id = set.Id + "_set" + pieces,
                        Gear = true,
                        Worn = true,
                        Prefab = "",
                        Supporter = "",
                        Set = set.Id,
                        Element = LegendDefinitions.Bite(LegendDefinitions.Str(d, "element", "fire"), HitData.DamageType.Fire),
                        Drops = new LegendDrop[0],
                        Tier = new LegendTier("vault set", -1, 0, 0, 0, 0, 0),
                        FromPack = !VaultPack.IsBuiltin(d),
                    };
                    for (int i = 0; i < powers.Count; i++)
                    {
                        var power = powers[i] as Dictionary<string, object>;
                        if (power == null) { continue; }
                        var kind = LegendDefinitions.Str(power, "power", "");
                        // Casts and effects belong to the tier itself. Library powers and
                        // kill_growth are refused. Any other name becomes a class that every piece
                        // of the set carries.
                        if (kind == "cast" || kind == "effect") { LegendDefinitions.Power(legend, kind, power, i, problems); }
                        else if (kind == "kill_growth" || System.Array.IndexOf(LegendDefinitions.Library, kind) >= 0)
                        {
                            problems.Add("set " + set.Id + " power " + kind + " belongs on a piece, not on the set");
                        }
                        else { tier.Classes.Add(new KeyValuePair<string, Dictionary<string, object>>(kind, power)); }
                    }
                    // The tier keeps a legend only when it has at least one cast.
                    if (legend.Casts.Count > 0) { tier.Legend = legend; }
                }

                set.Tiers.Add(tier);
            }

            // Ascending order, so the tier for fewer pieces comes first.
            set.Tiers.Sort((a, b) => a.Pieces.CompareTo(b.Pieces));
        }

        /// The set's own status effect, made once and registered with the game, then renamed and given its bonus on every
        /// forge.
        private static SE_Stats Effect(GearSet set, Sprite icon)
        {
            var name = "SE_MP_VaultSet_" + set.Id;
            SE_Stats made;
            // The effect is made once per set and kept in Effects. It is added to ObjectDB and
            // ItemManager only when made. Its name, tooltip and bonus are written again on every
            // call.
            bool known = Effects.TryGetValue(name, out made) && made != null;
            if (!known)
            {
                made = ScriptableObject.CreateInstance<SE_Stats>();
                made.name = name;
            }
            made.m_name = Loc.Token(set.NameKey);
            made.m_tooltip = set.TipKey != null ? Loc.Token(set.TipKey) : "";
            // An icon is only ever replaced, never cleared, so a later call without one keeps the
            // earlier icon.
            if (icon != null) { made.m_icon = icon; }
            Bonus(made, set.Bonus);
            if (!known)
            {
                Effects[name] = made;
                if (ObjectDB.instance != null && ObjectDB.instance.m_StatusEffects != null && !ObjectDB.instance.m_StatusEffects.Contains(made))
                {
                    ObjectDB.instance.m_StatusEffects.Add(made);
                }
                ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(made, false));
            }
            set.Made = made;
            return made;
        }

        /// Write a bonus onto a status effect: regeneration, speed, carry weight, armour, damage, stamina use, stealth,
        /// noise, falls, stagger, parry, up to two skills, resistances and extra elemental damage, each clamped.
        internal static void Bonus(SE_Stats made, Dictionary<string, object> b)
        {
            // Regeneration and damage are multipliers around 1. For example, 0.5 gives 1.5, and -2
            // is clamped to -0.9, giving 0.1.
            made.m_healthRegenMultiplier = 1f + Mathf.Clamp(LegendDefinitions.Num(b, "health_regen", 0), -0.9f, 3f);
            made.m_staminaRegenMultiplier = 1f + Mathf.Clamp(LegendDefinitions.Num(b, "stamina_regen", 0), -0.9f, 3f);
            made.m_eitrRegenMultiplier = 1f + Mathf.Clamp(LegendDefinitions.Num(b, "eitr_regen", 0), -0.9f, 3f);
            made.m_speedModifier = Mathf.Clamp(LegendDefinitions.Num(b, "speed", 0), -0.5f, 0.5f);
            made.m_addMaxCarryWeight = Mathf.Clamp(LegendDefinitions.Num(b, "carry", 0), -300f, 300f);
            made.m_addArmor = Mathf.Clamp(LegendDefinitions.Num(b, "armor", 0), -100f, 200f);
            made.m_damageModifier = 1f + Mathf.Clamp(LegendDefinitions.Num(b, "damage", 0), -0.9f, 1f);

            made.m_attackStaminaUseModifier = Mathf.Clamp(LegendDefinitions.Num(b, "attack_stamina", 0), -0.9f, 1f);
            made.m_blockStaminaUseModifier = Mathf.Clamp(LegendDefinitions.Num(b, "block_stamina", 0), -0.9f, 1f);
            made.m_dodgeStaminaUseModifier = Mathf.Clamp(LegendDefinitions.Num(b, "dodge_stamina", 0), -0.9f, 1f);
            made.m_jumpStaminaUseModifier = Mathf.Clamp(LegendDefinitions.Num(b, "jump_stamina", 0), -0.9f, 1f);
            made.m_runStaminaDrainModifier = Mathf.Clamp(LegendDefinitions.Num(b, "run_stamina", 0), -0.9f, 1f);
            made.m_sneakStaminaUseModifier = Mathf.Clamp(LegendDefinitions.Num(b, "sneak_stamina", 0), -0.9f, 1f);
            made.m_swimStaminaUseModifier = Mathf.Clamp(LegendDefinitions.Num(b, "swim_stamina", 0), -0.9f, 1f);

            made.m_stealthModifier = Mathf.Clamp(LegendDefinitions.Num(b, "stealth", 0), -1f, 1f);
            made.m_noiseModifier = Mathf.Clamp(LegendDefinitions.Num(b, "noise", 0), -1f, 1f);
            made.m_fallDamageModifier = Mathf.Clamp(LegendDefinitions.Num(b, "fall_damage", 0), -1f, 1f);
            made.m_staggerModifier = Mathf.Clamp(LegendDefinitions.Num(b, "stagger", 0), -1f, 1f);
            // The parry bonus cannot go below 0.
            made.m_timedBlockBonus = Mathf.Clamp(LegendDefinitions.Num(b, "parry", 0), 0f, 5f);

            // Both skill slots are reset first, because Effect reuses the same status effect. A
            // bonus without a skill clears one set by an earlier forge.
            made.m_skillLevel = Skills.SkillType.None;
            made.m_skillLevelModifier = 0f;
            made.m_skillLevel2 = Skills.SkillType.None;
            made.m_skillLevelModifier2 = 0f;

            var skill = LegendDefinitions.Obj(b, "skill") as Dictionary<string, object>;
            Skills.SkillType first;
            if (skill != null && System.Enum.TryParse(LegendDefinitions.Str(skill, "skill", ""), true, out first))
            {
                made.m_skillLevel = first;
                made.m_skillLevelModifier = Mathf.Clamp(LegendDefinitions.Num(skill, "level", 0), -50f, 50f);
            }
            var skill2 = LegendDefinitions.Obj(b, "skill2") as Dictionary<string, object>;
            Skills.SkillType second;
            if (skill2 != null && System.Enum.TryParse(LegendDefinitions.Str(skill2, "skill", ""), true, out second))
            {
                made.m_skillLevel2 = second;
                made.m_skillLevelModifier2 = Mathf.Clamp(LegendDefinitions.Num(skill2, "level", 0), -50f, 50f);
            }

            // A new list each time, so resistances from an earlier bonus do not pile up on a
            // reused effect.
            made.m_mods = new List<HitData.DamageModPair>();
            var resist = LegendDefinitions.Obj(b, "resist") as List<object>;
            if (resist != null)
            {
                foreach (var entry in resist)
                {
                    var at = entry as Dictionary<string, object>;
                    if (at == null) { continue; }
                    made.m_mods.Add(new HitData.DamageModPair
                    {
                        m_type = LegendDefinitions.Bite(LegendDefinitions.Str(at, "element", ""), HitData.DamageType.Frost),
                        m_modifier = Modifier(LegendDefinitions.Str(at, "modifier", "resistant")),
                    });
                }
            }

            // The default value has every element at 0, so an absent element_damage clears any
            // earlier one.
            var extra = default(HitData.DamageTypes);
            var elements = LegendDefinitions.Obj(b, "element_damage") as Dictionary<string, object>;
            if (elements != null)
            {
                // Each element is a fraction from -1 to 1. For example, 1.5 fire becomes 1.
                extra.m_fire = Mathf.Clamp(LegendDefinitions.Num(elements, "fire", 0), -1f, 1f);
                extra.m_frost = Mathf.Clamp(LegendDefinitions.Num(elements, "frost", 0), -1f, 1f);
                extra.m_lightning = Mathf.Clamp(LegendDefinitions.Num(elements, "lightning", 0), -1f, 1f);
                extra.m_poison = Mathf.Clamp(LegendDefinitions.Num(elements, "poison", 0), -1f, 1f);
                extra.m_spirit = Mathf.Clamp(LegendDefinitions.Num(elements, "spirit", 0), -1f, 1f);
                extra.m_blunt = Mathf.Clamp(LegendDefinitions.Num(elements, "blunt", 0), -1f, 1f);
                extra.m_slash = Mathf.Clamp(LegendDefinitions.Num(elements, "slash", 0), -1f, 1f);
                extra.m_pierce = Mathf.Clamp(LegendDefinitions.Num(elements, "pierce", 0), -1f, 1f);
            }
            made.m_percentigeDamageModifiers = extra;
        }

        /// Clear the applied marks, so the next Apply forges every filled slot again.
        internal static void Forget()
        {
            foreach (var kind in Kinds) for (int s = 1; s <= kind.Count; s++)
            {
                if (kind.Current[s] != null) { kind.Current[s].Applied = ""; }
            }
        }

        internal static string Apply(List<Gear> wanted, string origin)
        {
            var byPrefab = new Dictionary<string, Gear>(System.StringComparer.Ordinal);
            // If two wanted pieces name the same slot, the later one wins here. Parse keeps only
            // the first of such pieces.
            foreach (var gear in wanted ?? new List<Gear>()) { byPrefab[gear.Kind.PrefabName(gear.Slot)] = gear; }

            var changing = new HashSet<string>(System.StringComparer.Ordinal);
            foreach (var kind in Kinds) for (int s = 1; s <= kind.Count; s++)
            {
                if (kind.Prefabs[s] == null) { continue; }
                Gear want; byPrefab.TryGetValue(kind.PrefabName(s), out want);
                var now = kind.Current[s];
                /// A set's digest is added so that changing a set in the pack re-makes its pieces.
                if (want != null) { want.Applied = want.Digest + "|" + SetDigest(want); }
                // A slot changes when it gains gear, loses gear, or its applied mark differs from
                // the current one. Forget empties the marks of the current gear, so the next Apply
                // finds every filled slot changed. For example, a piece with digest A in a set
                // with digest B is marked "A|B", and a piece with no set is marked "A|". Editing
                // either digest changes the mark.
                if ((want != null || now != null) && (want == null || now == null || want.Applied != now.Applied)) { changing.Add(kind.PrefabName(s)); }
            }

            /// Changing pieces the local player wears are taken off first and put back on afterwards.
            var worn = Undress(changing);

            /// The legends of changing pieces are withdrawn before the gear is remade.
            foreach (var kind in Kinds) for (int s = 1; s <= kind.Count; s++)
            {
                var gone = kind.Current[s];
                if (gone != null && gone.Legend != null && changing.Contains(kind.PrefabName(s))) { LegendLibrary.Forget(gone.Legend); }
            }

            int rebuilt = 0;
            foreach (var kind in Kinds)
            {
                var placeholder = PrefabManager.Instance.GetPrefab(kind.Placeholder);
                for (int s = 1; s <= kind.Count; s++)
                {
                    var prefab = kind.Prefabs[s];
                    var name = kind.PrefabName(s);
                    if (prefab == null || !changing.Contains(name)) { continue; }

                    Gear want; byPrefab.TryGetValue(name, out want);
                    rebuilt++;
                    string said;
                    // When no gear is wanted, or the forge fails, the slot becomes the unknown
                    // placeholder again. Its art is forgotten, Current is cleared and its recipe
                    // is switched off.
                    if (want != null && Forge(prefab, want, out said))
                    {
                        kind.Current[s] = want;
                        Plugin.Log.LogInfo(said);
                    }
                    else
                    {
                        LegendArt.Forget(prefab);
                        Unknown(kind, prefab, placeholder, false);
                        kind.Current[s] = null;
                        Close(kind, s);
                    }
                }
            }

            // This is rebuilt from Current after every slot is done. It then holds exactly the
            // filled slots, and an emptied slot no longer traces back to its old gear.
            ByPrefab.Clear();
            foreach (var kind in Kinds) for (int s = 1; s <= kind.Count; s++) { if (kind.Current[s] != null) { ByPrefab[kind.PrefabName(s)] = kind.Current[s]; } }

            Faces();
            Open();
            SupporterLegendaries.Rebuild();

            // Pieces go back on only after ByPrefab, the recipes and the supporter list are
            // rebuilt. The cached visual hashes are spoiled after that.
            Redress(worn);
            Refresh(changing);
            return rebuilt + " gear slot(s) changed, " + Filled + " of " + Registered + " filled";
        }

        /// Set tier effects, and their casts' buffs, that have no icon take the icon of a piece of the set.
        private static void Faces()
        {
            foreach (var gear in ByPrefab.Values)
            {
                var set = SetOf(gear.Set);
                var prefab = gear.Kind.Prefabs[gear.Slot];
                var item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                var icons = item != null && item.m_itemData != null && item.m_itemData.m_shared != null ? item.m_itemData.m_shared.m_icons : null;
                var icon = icons != null && icons.Length > 0 ? icons[0] : null;
                // Pieces are visited in ByPrefab order. The first piece with an icon fills the
                // empty icons of its set, and later pieces only fill what is still empty.
                if (set == null || icon == null) { continue; }
                foreach (var tier in set.Tiers)
                {
                    if (tier.Made != null && tier.Made.m_icon == null) { tier.Made.m_icon = icon; }
                    if (tier.Legend != null) foreach (var cast in tier.Legend.Casts)
                    {
                        if (cast.Buff != null && cast.Buff.m_icon == null) { cast.Buff.m_icon = icon; }
                    }
                }
            }
        }

        /// The digest of a piece's set, so editing the set forges its pieces again.
        private static string SetDigest(Gear gear)
        {
            GearSet set;
            return gear.Set.Length > 0 && Sets.TryGetValue(gear.Set, out set) ? set.Digest : "";
        }

        private static bool Forge(GameObject prefab, Gear gear, out string said)
        {
            said = "";
            var shape = PrefabManager.Instance.GetPrefab(gear.Base);
            var stock = shape != null ? shape.GetComponent<ItemDrop>() : null;
            var item = prefab.GetComponent<ItemDrop>();
            if (stock == null || stock.m_itemData == null || stock.m_itemData.m_shared == null || item == null)
            {
                Plugin.Log.LogWarning("Vault gear: the game has no " + gear.Base + " to shape " + gear.Id + " from, so it is left out.");
                return false;
            }
            // The base must be the same item type as the kind. For example, a helm slot cannot be
            // shaped from a shield.
            if (stock.m_itemData.m_shared.m_itemType != gear.Kind.Type)
            {
                Plugin.Log.LogWarning("Vault gear: " + gear.Id + " is a " + gear.Kind.Name + " but " + gear.Base + " is not, so it is left out.");
                return false;
            }
            // A slot that cannot take the base's body fails the forge, and Apply turns it back
            // into the unknown placeholder.
            if (!VaultSlots.Rebody(prefab, shape)) { return false; }
            var shared = item.m_itemData.m_shared;

            /// The stock numbers are refilled first, so a second forge of the same slot starts from the base piece.
            SupporterLegendaries.Refill(shared, stock.m_itemData.m_shared);
            shared.m_name = Loc.Token(gear.NameKey);
            shared.m_description = Loc.Token(gear.DescKey);
            shared.m_maxQuality = gear.Quality;
            shared.m_teleportable = true;
            shared.m_dlc = "";
            shared.m_equipStatusEffect = null;
            /// Stats the pack sets override the stock ones.
            if (gear.Armor >= 0) { shared.m_armor = gear.Armor; }
            if (gear.ArmorPerLevel >= 0) { shared.m_armorPerLevel = gear.ArmorPerLevel; }
            if (gear.Durability >= 0) { shared.m_maxDurability = gear.Durability; }
            if (gear.DurabilityPerLevel >= 0) { shared.m_durabilityPerLevel = gear.DurabilityPerLevel; }
            if (gear.Weight >= 0) { shared.m_weight = gear.Weight; }
            if (!float.IsNaN(gear.Movement)) { shared.m_movementModifier = gear.Movement; }
            if (!float.IsNaN(gear.EitrRegen)) { shared.m_eitrRegenModifier = gear.EitrRegen; }
            if (gear.Block >= 0) { shared.m_blockPower = gear.Block; }
            if (gear.BlockPerLevel >= 0) { shared.m_blockPowerPerLevel = gear.BlockPerLevel; }
            if (gear.BlockForce >= 0) { shared.m_deflectionForce = gear.BlockForce; }
            if (gear.Parry >= 0) { shared.m_timedBlockBonus = gear.Parry; }
            /// A dropped piece picks up as this slot.
            item.m_itemData.m_dropPrefab = prefab;
            /// Earlier art is cleared, then the pack's own icon is used when it names one.
            LegendArt.Forget(prefab);
            bool ownIcon = OwnIcon(shared, gear);

            /// The art mode decides whether the piece is clothed now (0), later once its legend's library is ready (1), or
            /// not here at all.
            int member = LegendArt.Mode(ownIcon && (gear.Legend == null || LegendLibrary.Waits(gear.Legend)));
            // ArtLater is set whenever clothing does not happen now. Throws are emptied so entries
            // from an earlier forge do not remain.
            if (gear.Legend != null) { gear.Legend.ArtLater = member != 0; gear.Legend.Throws.Clear(); }
            string armed = Arm(prefab, shared, gear.Legend);

            /// A piece with the ulfhednar_wear power is painted by that power rather than recoloured.
            bool painted = gear.Legend != null && gear.Legend.Classes.ContainsKey("ulfhednar_wear");
            /// The pack's own resistances, copied onto the shared object. An empty list leaves what the stock piece has.
            if (gear.Resists.Count > 0) { shared.m_damageModifiers = new List<HitData.DamageModPair>(gear.Resists); }

            /// The piece starts at full durability.
            item.m_itemData.m_durability = shared.m_maxDurability;

            bool shaped = false;
            int tinted = 0, fitted = 0;
            if (member == 0)
            {
                Clothe(prefab, shared, gear, painted, out shaped, out tinted, out fitted);
            }
            else
            {
                // When clothing is put off, shaped is reported from whether a model is named, not
                // from a finished dress.
                shaped = !string.IsNullOrEmpty(gear.Model);
                if (member == 1) { LegendArt.Wait(prefab, () => Clothed(prefab, gear, painted), null); }
            }

            /// Without its own icon, a piece whose look changed gets a rendered icon where a renderer exists; otherwise the
            /// stock icon is tinted.
            bool drawn = ownIcon || (!Headless && (shaped | painted || tinted > 0 || fitted > 0) && Drawn(prefab, shared)) || SupporterLegendaries.TintIcons(shared, gear.Tints);
            var own = shared.m_icons != null && shared.m_icons.Length > 0 ? shared.m_icons[0] : null;
            if (gear.Legend != null)
            {
                /// Whether the piece's look was replaced.
                gear.Legend.Shaped = shaped | painted;
                /// The piece's icon goes on the buffs of its casts.
                foreach (var cast in gear.Legend.Casts)
                {
                    if (cast.Buff != null && own != null) { cast.Buff.m_icon = own; }
                }
            }

            // The set fields are cleared first. A piece that leaves its set, or names a set the
            // pack lacks, keeps nothing from an earlier forge.
            shared.m_setName = "";
            shared.m_setSize = 0;
            shared.m_setStatusEffect = null;
            string kept = "";
            if (gear.Set.Length > 0)
            {
                GearSet set;
                if (Sets.TryGetValue(gear.Set, out set))
                {
                    // Every piece of the set gets this same name and size.
                    shared.m_setName = "mp_vault_" + set.Id;
                    shared.m_setSize = set.Size;
                    /// The set's own status effect is made when the set has a bonus or has no tiers; a tiered set without a
                    /// bonus leaves its effects to its tiers.
                    shared.m_setStatusEffect = set.Bonus != null || set.Tiers.Count == 0 ? Effect(set, own) : null;
                    kept = ", in set " + set.Id + " of " + set.Size + (set.Tiers.Count > 0 ? " with " + set.Tiers.Count + " set effect(s)" : "");
                }
                else { Plugin.Log.LogWarning("Vault gear: " + gear.Id + " names the set " + gear.Set + ", which the pack does not carry, so it has no set bonus."); }
            }

            // The recipe is written after the stats and set are in place. Open decides later
            // whether it is enabled.
            Recipe(gear);

            said = "Vault gear: " + prefab.name + " is " + gear.Id + ", built on " + gear.Base
                + ", armour " + Mathf.RoundToInt(shared.m_armor).ToString(CultureInfo.InvariantCulture)
                + (gear.Kind.Type == ItemDrop.ItemData.ItemType.Shield ? ", block " + Mathf.RoundToInt(shared.m_blockPower).ToString(CultureInfo.InvariantCulture) : "")
                + (shaped ? ", wearing " + gear.Model : painted ? "" : ", " + tinted + " material(s) recoloured")
                + (gear.Bits.Count > 0 ? ", " + fitted + " of " + gear.Bits.Count + " part(s) fitted" : "")
                + (drawn ? ", with its own icon" : "")
                + kept + armed + ".";
            return true;
        }

        /// Dress the slot: the legend's library art, the pack's model or its tints, the fitted parts and matte materials.
        private static void Clothe(GameObject prefab, ItemDrop.ItemData.SharedData shared, Gear gear, bool painted, out bool shaped, out int tinted, out int fitted)
        {
            string powers = "";
            if (gear.Legend != null)
            {
                /// The legend's library dresses the piece inside a forge pass.
                LegendWaking.BeginForge();
                // EndForge runs in finally, so a throw while dressing still closes the forge pass.
                try { gear.Legend.ArtLater = false; powers = LegendLibrary.Dress(prefab, shared, gear.Legend); }
                finally { LegendWaking.EndForge(); }
            }
            shaped = Dress(prefab, shared, gear);
            // A piece with a replaced model, or a painted piece, is not recoloured, so tinted is 0
            // for it.
            tinted = shaped || painted ? 0 : SupporterLegendaries.Recolour(prefab, gear.Tints);
            // Fitting parts and making metal matte are skipped on a headless host.
            fitted = Headless ? 0 : VaultParts.Fit(prefab, gear);
            int flats = (!Headless && gear.Matte ? SupporterLegendaries.Matte(prefab) + Flat(prefab, shared) : 0);
            if (flats > 0) { Plugin.Detail("Vault gear: " + gear.Id + " has " + flats + " material(s) made matte."); }
            if (powers.Length > 0) { Plugin.Detail("Vault gear: " + gear.Id + powers + "."); }
        }

        private static string Clothed(GameObject prefab, Gear gear, bool painted)
        {
            var item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            var shared = item != null && item.m_itemData != null ? item.m_itemData.m_shared : null;
            if (shared == null) { return ""; }
            bool shaped; int tinted, fitted;
            Clothe(prefab, shared, gear, painted, out shaped, out tinted, out fitted);
            if (gear.Legend != null) { gear.Legend.Shaped = shaped | painted; }
            return ", " + (shaped ? "wearing " + gear.Model : painted ? "dyed" : tinted + " material(s) recoloured")
                + (gear.Bits.Count > 0 ? ", " + fitted + " of " + gear.Bits.Count + " part(s) fitted" : "");
        }

        /// Forge the piece's legend onto the slot and report its effects and power classes.
        private static string Arm(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend)
        {
            if (legend == null) { return ""; }
            // The legend's description replaces the piece's own.
            shared.m_description = Loc.Token(legend.DescKey);
            legend.Token = shared.m_name;
            legend.Kind = LootRarity.KindIndex(legend.Element);
            // Setting Made marks the legend as forged. Legends lists only legends that have it.
            legend.Made = prefab;
            LegendWaking.BeginForge();
            string armed;
            try { armed = LegendLibrary.Forge(prefab, shared, legend); }
            finally { LegendWaking.EndForge(); }
            return ", " + legend.Casts.Count + " effect(s) and " + legend.Classes.Count + " power class(es)" + armed;
        }

        /// Put the pack's body material and model on the slot. True when the model replaced the stock look.
        private static bool Dress(GameObject prefab, ItemDrop.ItemData.SharedData shared, Gear gear)
        {
            // Skinned kinds lose the stock armour material when keep_body is false. A vault bundle
            // body material may set it again below.
            if (!gear.KeepBody && gear.Kind.Skinned) { shared.m_armorMaterial = null; }
            /// A body material from a vault bundle replaces the stock one.
            if (!string.IsNullOrEmpty(gear.BodyMaterial) && VaultPack.IsVaultBundle(gear.ModelBundle))
            {
                var under = VaultPack.Material(gear.ModelBundle, gear.BodyMaterial);
                if (under != null) { shared.m_armorMaterial = under; }
            }
            // With no model named, or a vault bundle model while VaultPack is headless, the stock
            // look stays and false is returned.
            if (string.IsNullOrEmpty(gear.Model) || (VaultPack.Headless && VaultPack.IsVaultBundle(gear.ModelBundle))) { return false; }

            var prefabLook = SupporterLegendaries.ModelOf(gear.ModelBundle, gear.Model);
            if (prefabLook == null)
            {
                Plugin.Log.LogWarning("Vault gear: " + gear.Id + " could not find its model " + gear.Model
                    + ", so it wears " + gear.Base + " instead.");
                return false;
            }
            /// Held pieces take the model under their attach point; skinned pieces are rigged to the player.
            if (!gear.Kind.Skinned) { return Hold(prefab, prefabLook, gear.ModelTurn); }
            return Skin(prefab, prefabLook, gear.Id);
        }

        /// A held piece's renderers under its attach point are replaced by a copy of the model, turned as the pack says
        /// and put on the attach point's layer.
        private static bool Hold(GameObject prefab, GameObject look, Vector3 turn)
        {
            // A prefab without an attach child cannot hold the model, so the stock look stays.
            var slot = prefab.transform.Find("attach");
            if (slot == null) { return false; }

            // Particle renderers stay. Every other renderer goes, together with its MeshFilter.
            // DestroyImmediate removes them at once, before the copy is added.
            foreach (var old in slot.GetComponentsInChildren<Renderer>(true))
            {
                if (old == null || old is ParticleSystemRenderer) { continue; }
                var piece = old.GetComponent<MeshFilter>();
                Object.DestroyImmediate(old);
                if (piece != null) { Object.DestroyImmediate(piece); }
            }

            // The copy sits at the attach point's origin with unit scale. Only its rotation comes
            // from the pack.
            var copy = Object.Instantiate(look, slot, false);
            copy.name = look.name;
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = Quaternion.Euler(turn);
            copy.transform.localScale = Vector3.one;
            // Every copied child takes the attach point's layer.
            foreach (var at in copy.GetComponentsInChildren<Transform>(true)) { at.gameObject.layer = slot.gameObject.layer; }
            return true;
        }

        /// A model for a skinned slot carries attach_skin, a mesh rigged to the player's skeleton, and attach_ parts named
        /// after a bone of the player. These replace the slot's worn parts. The model's attach child, if any, becomes the
        /// dropped look.
        private static bool Skin(GameObject prefab, GameObject look, string id)
        {
            var bodies = new List<Transform>();
            Transform crown = null;
            foreach (Transform child in look.transform)
            {
                // "attach" is matched exactly and is not a bone part. attach_skin starts with
                // attach_, so it is collected with the bone parts.
                if (child.name == "attach") { crown = child; }
                else if (child.name.StartsWith(BonePart, System.StringComparison.Ordinal)) { bodies.Add(child); }
            }
            if (bodies.Count == 0)
            {
                Plugin.Log.LogWarning("Vault gear: the model " + look.name + " for " + id + " has no " + SkinPart
                    + " part rigged to the player and no " + BonePart + " part for a bone, so it cannot be worn.");
                return false;
            }

            /// Each part is checked against the player's body. A part that does not fit is left out and reported, and an
            /// unfit attach_skin stops the whole model.
            var body = Body();
            int bones = Bones(body);
            var parts = new List<Transform>();
            foreach (var part in bodies)
            {
                // Every part is checked before the prefab is touched. An unfit attach_skin returns
                // with the slot unchanged.
                var why = Fits(part, body, bones);
                if (why.Length > 0)
                {
                    Plugin.Log.LogWarning("Vault gear: " + id + " leaves out " + part.name + " of " + look.name + ": " + why + ".");
                    if (part.name == SkinPart) { return false; }
                    continue;
                }
                parts.Add(part);
            }
            // When every part is unfit, nothing is replaced.
            if (parts.Count == 0) { return false; }

            var armature = LayerOf(prefab);
            var replaced = new List<GameObject>();
            // The old parts are gathered first and destroyed after the loop, so the children are
            // not removed while they are being enumerated.
            foreach (Transform child in prefab.transform)
            {
                if (child.name.StartsWith(BonePart, System.StringComparison.Ordinal)) { replaced.Add(child.gameObject); }
            }
            foreach (var old in replaced) { Object.DestroyImmediate(old); }

            foreach (var part in parts)
            {
                var copy = Object.Instantiate(part.gameObject, prefab.transform, false);
                copy.name = part.name;
                /// Kept inactive, like the slot's stock worn parts.
                copy.SetActive(false);
                Layer(copy, armature);
            }

            /// The model's attach child becomes the dropped look.
            if (crown != null) { Ground(prefab, crown.gameObject); }
            return true;
        }

        /// Why a part cannot be worn by the player, or empty when it can. An attach_skin part must be bound to as many bones
        /// as the player's body. An attach_ part must name a bone the player has.
        internal static string Fits(Transform part, VisEquipment body, int bones)
        {
            if (part.name == SkinPart)
            {
                /// Every mesh must be bound to as many bones as the player's body has.
                var parts = part.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                if (parts.Length == 0) { return "it has no SkinnedMeshRenderer"; }
                foreach (var piece in parts)
                {
                    var mesh = piece.sharedMesh;
                    if (mesh == null) { return "it has no mesh"; }
                    // A bone count of 0, meaning the player body is not known yet, skips this
                    // check. For example, a mesh with 60 bindposes fails on a body of 55 bones.
                    if (bones > 0 && mesh.bindposes.Length != bones)
                    {
                        return "it is rigged to " + mesh.bindposes.Length + " bones and the player has " + bones;
                    }
                }
                return "";
            }

            var bone = part.name.Substring(BonePart.Length);
            // "attach_" alone, or a bone name with a space in it, is rejected.
            if (bone.Length == 0 || bone.IndexOf(' ') >= 0) { return "its name must be " + SkinPart + ", or " + BonePart + " and a bone of the player"; }
            // Without a player body, any bone name passes.
            if (body != null && Find(body.transform, bone) == null) { return "the player has no bone called " + bone; }
            return "";
        }

        internal static Transform Find(Transform at, string name)
        {
            if (at.name == name) { return at; }
            foreach (Transform child in at)
            {
                var hit = Find(child, name);
                if (hit != null) { return hit; }
            }
            return null;
        }

        internal static VisEquipment Body()
        {
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player") : null;
            /// Without the scene's prefab, the one registered with the prefab manager is asked instead.
            if (prefab == null) { prefab = PrefabManager.Instance.GetPrefab("Player"); }
            return prefab != null ? prefab.GetComponent<VisEquipment>() : null;
        }

        private static int Bones(VisEquipment body)
        {
            // The count is cached once it is positive. -1 and 0 both mean not read yet, so a later
            // call tries again.
            if (_bones <= 0 && body != null && body.m_bodyModel != null && body.m_bodyModel.bones != null) { _bones = body.m_bodyModel.bones.Length; }
            return _bones;
        }

        private static int LayerOf(GameObject prefab)
        {
            var part = prefab.transform.Find(SkinPart);
            // This falls back to the prefab's own layer when there is no attach_skin child.
            return part != null ? part.gameObject.layer : prefab.layer;
        }

        private static void Layer(GameObject made, int layer)
        {
            foreach (var child in made.GetComponentsInChildren<Transform>(true)) { child.gameObject.layer = layer; }
        }

        /// Replace the renderers under the slot's attach point with a copy of the look, shown when the piece lies on the
        /// ground.
        private static void Ground(GameObject prefab, GameObject look)
        {
            var slot = prefab.transform.Find("attach");
            // Without an attach child, the dropped look stays as it was.
            if (slot == null) { return; }
            foreach (var old in slot.GetComponentsInChildren<Renderer>(true))
            {
                if (old == null || old is ParticleSystemRenderer) { continue; }
                var piece = old.GetComponent<MeshFilter>();
                Object.DestroyImmediate(old);
                if (piece != null) { Object.DestroyImmediate(piece); }
            }
            var copy = Object.Instantiate(look, slot, false);
            copy.name = look.name + "_ground";
            // Unlike the worn parts, the ground copy is active.
            copy.SetActive(true);
            Layer(copy, slot.gameObject.layer);
        }

        /// Players wearing a changed piece have the cached item hash in their visuals spoiled, so the game loads the piece
        /// again with its new look.
        private static void Refresh(HashSet<string> changing)
        {
            // There is nothing to reload on a headless host or when no slot changed.
            if (changing.Count == 0 || Headless) { return; }
            var hashes = new HashSet<int>();
            // The changed prefab names are hashed with GetStableHashCode and compared with the
            // hashes cached in each player's visuals.
            foreach (var name in changing) { hashes.Add(name.GetStableHashCode()); }
            foreach (var player in Player.GetAllPlayers())
            {
                var visual = player != null ? player.GetVisEquipment() : null;
                if (visual == null) { continue; }
                Stir(HelmetHash, visual, hashes);
                Stir(ChestHash, visual, hashes);
                Stir(LegsHash, visual, hashes);
                Stir(CapeHash, visual, hashes);
                Stir(LeftHash, visual, hashes);
            }
        }

        private static readonly AccessTools.FieldRef<VisEquipment, int> HelmetHash = SafeAccess.FieldRef<VisEquipment, int>("m_currentHelmetItemHash");
        private static readonly AccessTools.FieldRef<VisEquipment, int> ChestHash = SafeAccess.FieldRef<VisEquipment, int>("m_currentChestItemHash");
        private static readonly AccessTools.FieldRef<VisEquipment, int> LegsHash = SafeAccess.FieldRef<VisEquipment, int>("m_currentLegItemHash");
        private static readonly AccessTools.FieldRef<VisEquipment, int> CapeHash = SafeAccess.FieldRef<VisEquipment, int>("m_currentShoulderItemHash");
        private static readonly AccessTools.FieldRef<VisEquipment, int> LeftHash = SafeAccess.FieldRef<VisEquipment, int>("m_currentLeftItemHash");

        /// When the cached hash is one of the changed pieces, it is set to a value no item has, so the next equipment
        /// update reloads the piece.
        private static void Stir(AccessTools.FieldRef<VisEquipment, int> field, VisEquipment vis, HashSet<int> hashes)
        {
            // The field is written through the ref, so the player's visuals themselves hold
            // int.MinValue afterwards.
            if (field != null && hashes.Contains(field.Invoke(vis))) { field.Invoke(vis) = int.MinValue; }
        }

        /// The pack's own icon for the piece, when it names one that can be found.
        private static bool OwnIcon(ItemDrop.ItemData.SharedData shared, Gear gear)
        {
            if (string.IsNullOrEmpty(gear.Icon)) { return false; }
            var icon = SupporterLegendaries.SpriteOf(gear.IconBundle, gear.Icon);
            if (icon == null) { return false; }
            shared.m_icons = new[] { icon };
            return true;
        }

        /// Render an icon of the slot from the isometric angle. A failed render keeps the icon the slot had.
        private static bool Drawn(GameObject prefab, ItemDrop.ItemData.SharedData shared)
        {
            try
            {
                // Drawn at 64 by 64 pixels.
                var drawn = RenderManager.Instance.Render(new RenderManager.RenderRequest(prefab)
                {
                    Rotation = RenderManager.IsometricRotation,
                    Width = 64,
                    Height = 64,
                });
                if (drawn == null) { return false; }
                MissingIcons.Settle(drawn);
                shared.m_icons = new[] { drawn };
                return true;
            }
            catch (System.Exception ex)
            {
                // A render failure is logged at debug level only, and the slot keeps its icon.
                Plugin.Log.LogDebug("Vault gear: could not draw an icon for " + prefab.name + ": " + ex.Message);
                return false;
            }
        }

        private static void Recipe(Gear gear)
        {
            var recipe = gear.Kind.Recipes[gear.Slot];
            // A slot whose recipe was never added has nothing to update.
            if (recipe == null) { return; }

            recipe.m_amount = gear.Amount;
            recipe.m_minStationLevel = gear.StationLevel;
            recipe.m_craftingStation = StationOf(gear.Station);
            recipe.m_repairStation = StationOf(gear.RepairAt);

            var reqs = new List<Piece.Requirement>();
            foreach (var part in gear.Parts)
            {
                var prefab = PrefabManager.Instance.GetPrefab(part.Item);
                var item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (item == null)
                {
                    Plugin.Log.LogWarning("Vault gear: " + gear.Id + " asks for " + part.Item + ", which is not an item in this game, so it cannot be crafted.");
                    reqs.Clear();
                    break;
                }
                reqs.Add(new Piece.Requirement { m_resItem = item, m_amount = part.Amount, m_amountPerLevel = part.PerLevel, m_recover = true });
            }
            // If any part was not a game item, the list was emptied, so the recipe has no
            // resources and Open keeps it switched off.
            recipe.m_resources = reqs.ToArray();
        }

        private static CraftingStation StationOf(string name)
        {
            if (string.IsNullOrEmpty(name)) { return null; }
            // This is null for an empty or unknown name. A null crafting station keeps Open from
            // enabling the recipe.
            var prefab = PrefabManager.Instance.GetPrefab(name);
            return prefab != null ? prefab.GetComponent<CraftingStation>() : null;
        }

        private static void Close(GearKind kind, int slot)
        {
            var recipe = kind.Recipes[slot];
            if (recipe == null) { return; }
            /// A slot with no gear behind it switches its recipe off and empties its parts, so the recipe neither lists nor
            /// spends anything.
            recipe.m_enabled = false;
            // An empty array rather than null, so code reading m_resources always gets a list.
            recipe.m_resources = new Piece.Requirement[0];
        }

        private static void Open()
        {
            var on = CraftingOn;
            foreach (var kind in Kinds) for (int s = 1; s <= kind.Count; s++)
            {
                var recipe = kind.Recipes[s];
                if (recipe == null) { continue; }
                var gear = kind.Current[s];
                // A recipe is on only when crafting is allowed, the slot is filled, a station was
                // found and at least one part is listed. A station or part that failed to resolve
                // leaves it off.
                recipe.m_enabled = on && gear != null && recipe.m_craftingStation != null && recipe.m_resources != null && recipe.m_resources.Length > 0;
            }
        }

        /// Take off the changing pieces the local player wears, returning them so they can be put back on afterwards.
        private static List<ItemDrop.ItemData> Undress(HashSet<string> changing)
        {
            var worn = new List<ItemDrop.ItemData>();
            var player = Player.m_localPlayer;
            var inventory = player != null ? player.GetInventory() : null;
            if (inventory == null || changing.Count == 0) { return worn; }

            foreach (var item in inventory.GetEquippedItems())
            {
                if (item != null && item.m_dropPrefab != null && changing.Contains(item.m_dropPrefab.name)) { worn.Add(item); }
            }
            // The pieces are gathered first and taken off afterwards.
            foreach (var item in worn) { player.UnequipItem(item, false); }
            return worn;
        }

        private static void Redress(List<ItemDrop.ItemData> worn)
        {
            var player = Player.m_localPlayer;
            var inventory = player != null ? player.GetInventory() : null;
            if (inventory == null) { return; }
            foreach (var item in worn)
            {
                // A piece no longer in the inventory, or no longer equipable, is not put back on.
                if (item != null && item.IsEquipable() && inventory.ContainsItem(item)) { player.EquipItem(item, false); }
            }
        }
    }
}
