using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CysaRa.Content
{
    /// <summary>
    /// Gear from a pack. Each piece is shaped onto a reserved slot item, which is cloned from a wearable
    /// the game already has.
    ///
    /// A pack names the model, the stats, the recipe, the set and the powers of each piece. Whatever this
    /// build does not know is reported and left out, so a pack written for a newer build still applies in
    /// part.
    /// </summary>
    internal static class VaultGear
    {
        /// <summary>The prefix every vault gear slot carries.</summary>
        internal const string Prefix = "MP_Vault_";

        /// <summary>The newest pack content level this build understands.</summary>
        internal const int ContentLevel = 2;

        /// <summary>Whether crafting opens at all. When it is off, the recipes stay closed.</summary>
        internal static Synced<bool> Crafting;

        /// <summary>The name of the part that is rigged to the player's skeleton.</summary>
        internal const string SkinPart = "attach_skin";

        /// <summary>The prefix of a part that is attached to a bone.</summary>
        internal const string BonePart = "attach_";

        /// <summary>Whether crafting is on.</summary>
        internal static bool CraftingOn => Crafting != null && Crafting.Value;

        // A server has no graphics device, so it can neither draw an icon nor change a renderer's
        // material. That work is skipped on a server.
        private static bool Headless =>
            GUIManager.IsHeadless() || (ZNet.instance && ZNet.instance.IsDedicated());

        /// <summary>The slot kinds, each with the vanilla item its slots are cloned from.</summary>
        internal static readonly GearKind[] Kinds =
        {
            new GearKind("helm", "Helm", 20, "HelmetBronze", ItemDrop.ItemData.ItemType.Helmet, false),
            new GearKind("chest", "Chest", 20, "ArmorBronzeChest", ItemDrop.ItemData.ItemType.Chest, true),
            new GearKind("legs", "Legs", 20, "ArmorBronzeLegs", ItemDrop.ItemData.ItemType.Legs, true),
            new GearKind("cape", "Cape", 20, "CapeDeerHide", ItemDrop.ItemData.ItemType.Shoulder, true),
            new GearKind("shield", "Shield", 20, "ShieldWood", ItemDrop.ItemData.ItemType.Shield, false)
        };

        private static readonly Dictionary<string, GearSet> Sets =
            new Dictionary<string, GearSet>(StringComparer.Ordinal);
        private static readonly Dictionary<string, SE_Stats> Effects =
            new Dictionary<string, SE_Stats>(StringComparer.Ordinal);
        private static readonly Dictionary<string, Gear> ByPrefab =
            new Dictionary<string, Gear>(StringComparer.Ordinal);

        /// <summary>The vanilla fields that hold the hash of each worn piece.</summary>
        private static readonly AccessTools.FieldRef<VisEquipment, int> HelmetHash =
            SafeAccess.FieldRef<VisEquipment, int>("m_currentHelmetItemHash");
        private static readonly AccessTools.FieldRef<VisEquipment, int> ChestHash =
            SafeAccess.FieldRef<VisEquipment, int>("m_currentChestItemHash");
        private static readonly AccessTools.FieldRef<VisEquipment, int> LegsHash =
            SafeAccess.FieldRef<VisEquipment, int>("m_currentLegItemHash");
        private static readonly AccessTools.FieldRef<VisEquipment, int> CapeHash =
            SafeAccess.FieldRef<VisEquipment, int>("m_currentShoulderItemHash");
        private static readonly AccessTools.FieldRef<VisEquipment, int> LeftHash =
            SafeAccess.FieldRef<VisEquipment, int>("m_currentLeftItemHash");

        /// <summary>The bone count of the player's body, read once.</summary>
        private static int _bones = -1;

        /// <summary>The body material textures that a matte pack blanks.</summary>
        private static readonly string[] BodyMetals = { "_ChestMetal", "_LegsMetal" };

        private static bool _hooked;

        /// <summary>How much gloss a matte material keeps.</summary>
        private const float FlatGloss = 0.12f;

        /// <summary>How many slot prefabs exist. This is useful as soon as Register has run.</summary>
        internal static int Registered
        {
            get
            {
                int n = 0;
                foreach (GearKind kind in Kinds)
                {
                    for (int i = 1; i <= kind.Count; i++)
                    {
                        if (kind.Prefabs[i] != null)
                        {
                            n++;
                        }
                    }
                }

                return n;
            }
        }

        /// <summary>How many slots currently carry gear.</summary>
        internal static int Filled
        {
            get
            {
                int n = 0;
                foreach (GearKind kind in Kinds)
                {
                    for (int i = 1; i <= kind.Count; i++)
                    {
                        if (kind.Current[i] != null)
                        {
                            n++;
                        }
                    }
                }

                return n;
            }
        }

        /// <summary>The kind with this name, or nothing.</summary>
        internal static GearKind KindOf(string name)
        {
            foreach (GearKind kind in Kinds)
            {
                if (kind.Name == name)
                {
                    return kind;
                }
            }

            return null;
        }

        /// <summary>The piece an item is, or nothing.</summary>
        internal static Gear GearOf(ItemDrop.ItemData item)
        {
            GameObject drop = item?.m_dropPrefab;

            return drop != null && ByPrefab.TryGetValue(drop.name, out Gear gear) ? gear : null;
        }

        /// <summary>
        /// Whether an item belongs to this system at all. A reserved slot prefab counts even when it
        /// holds no gear.
        /// </summary>
        internal static bool Owns(string prefab)
        {
            return !string.IsNullOrEmpty(prefab) &&
                   (ByPrefab.ContainsKey(prefab) || prefab.StartsWith(Prefix, StringComparison.Ordinal) ||
                    prefab.StartsWith("MP_Legend_Slot", StringComparison.Ordinal));
        }

        /// <summary>The set with this id, or nothing.</summary>
        internal static GearSet SetOf(string id)
        {
            return !string.IsNullOrEmpty(id) && Sets.TryGetValue(id, out GearSet set) ? set : null;
        }

        /// <summary>Every piece of gear that was made into a legend.</summary>
        internal static List<Legend> Legends()
        {
            List<Legend> out_ = new List<Legend>();
            foreach (Gear gear in ByPrefab.Values)
            {
                if (gear.Legend != null && gear.Legend.Made != null)
                {
                    out_.Add(gear.Legend);
                }
            }

            return out_;
        }

        /// <summary>The set tiers that carry a legend of their own.</summary>
        internal static List<Legend> TierLegends()
        {
            List<Legend> out_ = new List<Legend>();
            foreach (GearSet set in Sets.Values)
            {
                foreach (SetTier tier in set.Tiers)
                {
                    if (tier.Legend != null)
                    {
                        out_.Add(tier.Legend);
                    }
                }
            }

            return out_;
        }

        /// <summary>
        /// Registers the slot prefabs. Each one is cloned from the vanilla item of its kind. When the
        /// game lacks that item, the reason is logged.
        /// </summary>
        internal static int Register()
        {
            int made = 0;
            foreach (GearKind kind in Kinds)
            {
                GameObject placeholder = PrefabManager.Instance.GetPrefab(kind.Placeholder);
                ItemDrop from = placeholder != null ? placeholder.GetComponent<ItemDrop>() : null;
                if (from == null || from.m_itemData == null || from.m_itemData.m_shared == null)
                {
                    Plugin.Log.LogWarning("Vault gear: the game has no " + kind.Placeholder + ", so the " +
                                          kind.Name + " slots cannot be made.");
                    continue;
                }

                for (int slot = 1; slot <= kind.Count; slot++)
                {
                    string name = kind.PrefabName(slot);
                    GameObject existing = PrefabManager.Instance.GetPrefab(name);
                    // A prefab that already exists is reused as it is, so running Register a
                    // second time never clones a slot twice. Its recipe is not looked up again, so
                    // Recipes[slot] stays as it was set the first time.
                    if (existing != null)
                    {
                        kind.Prefabs[slot] = existing;
                        made++;
                        continue;
                    }

                    GameObject clone = PrefabManager.Instance.CreateClonedPrefab(name, placeholder);
                    ItemDrop drop = clone != null ? clone.GetComponent<ItemDrop>() : null;
                    if (drop == null)
                    {
                        Plugin.Log.LogWarning("Vault gear: the slot " + name + " could not be made.");
                        continue;
                    }

                    // A clone shares its item data with the prefab it came from, so the clone always
                    // gets shared data of its own.
                    drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData();
                    // Refill copies the placeholder's shared data into the fresh object. Without
                    // it the slot would start from the default shared data and lose the
                    // placeholder's stats.
                    SupporterLegendaries.Refill(drop.m_itemData.m_shared, from.m_itemData.m_shared);
                    // Here fresh is true because the clone already carries the placeholder's body,
                    // so Unknown only renames the slot and clears it.
                    Unknown(kind, clone, placeholder, fresh: true);

                    if (!ItemManager.Instance.AddItem(new CustomItem(clone, false)))
                    {
                        Plugin.Log.LogWarning("Vault gear: the slot " + name +
                                              " could not be added to the game's item list.");
                        continue;
                    }

                    // Every slot gets a closed recipe, because a pack may ask for any slot at any time.
                    // The recipe is filled in and opened later.
                    var recipe = new CustomRecipe(new RecipeConfig
                    {
                        Name = "Recipe_" + name,
                        Item = name,
                        Amount = 1,
                        Enabled = false,
                        CraftingStation = CraftingStations.Forge,
                        RepairStation = CraftingStations.Forge,
                        MinStationLevel = 1,
                        Requirements = Array.Empty<RequirementConfig>()
                    });
                    // A recipe that could not be added leaves Recipes[slot] null. Recipe, Close
                    // and Open all skip such a slot, so the slot can never be crafted.
                    if (ItemManager.Instance.AddRecipe(recipe))
                    {
                        kind.Recipes[slot] = recipe.Recipe;
                    }

                    kind.Prefabs[slot] = clone;
                    made++;
                }
            }

            // The flag makes sure the handlers are attached only once, however often Register
            // runs. Without it, every call would add another Open to both events.
            if (!_hooked)
            {
                _hooked = true;
                // The recipes are opened again when the config changes or when the game has
                // registered its items.
                ConfigSync.Changed += () => Open();
                ItemManager.OnItemsRegistered += () => Open();
            }

            return made;
        }

        /// <summary>Turns a slot back into an empty, unknown piece that is built on its placeholder.</summary>
        private static void Unknown(GearKind kind, GameObject prefab, GameObject placeholder, bool fresh)
        {
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            ItemDrop from = placeholder != null ? placeholder.GetComponent<ItemDrop>() : null;
            if (drop == null || from == null)
            {
                return;
            }

            // A fresh clone already carries the placeholder's body and data, so only a slot that was
            // shaped before gets them back.
            if (!fresh)
            {
                VaultSlots.Rebody(prefab, placeholder);
                SupporterLegendaries.Refill(drop.m_itemData.m_shared, from.m_itemData.m_shared);
            }

            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            shared.m_name = Loc.Token("vault_gear_unknown_name");
            shared.m_description = Loc.Token("vault_gear_unknown_desc");
            shared.m_maxQuality = 1;
            shared.m_value = 0;
            shared.m_teleportable = true;
            shared.m_setName = "";
            shared.m_setSize = 0;
            shared.m_setStatusEffect = null;
            shared.m_equipStatusEffect = null;

            // The drop prefab points at the slot itself, not at the placeholder it was cloned from.
            drop.m_itemData.m_dropPrefab = prefab;
        }

        /// <summary>
        /// Reads the gear out of a pack. An entry that is unusable, or that shares its id or its slot
        /// with another entry, is left out and reported.
        /// </summary>
        internal static List<Gear> Parse(List<Dictionary<string, object>> list, string origin,
            List<string> problems)
        {
            List<Gear> forged = new List<Gear>();
            HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
            HashSet<string> slots = new HashSet<string>(StringComparer.Ordinal);
            if (list == null)
            {
                return forged;
            }

            foreach (Dictionary<string, object> d in list)
            {
                Gear gear = One(d, problems);
                if (gear == null)
                {
                    continue;
                }

                // The place is the kind name followed by the slot number, for example "helm3".
                // This keeps helm 3 and chest 3 apart, while a second helm 3 counts as a
                // duplicate.
                string place = gear.Kind.Name + gear.Slot.ToString(CultureInfo.InvariantCulture);
                // When the id is a duplicate, || never evaluates slots.Add, so that slot is not
                // claimed by the entry that was rejected.
                if (!ids.Add(gear.Id) || !slots.Add(place))
                {
                    problems.Add("gear " + gear.Id + " shares its id or its " + gear.Kind.Name +
                                 " slot with another, so it is left out");
                    continue;
                }

                forged.Add(gear);
            }

            return forged;
        }

        private static Gear One(Dictionary<string, object> d, List<string> problems)
        {
            string id = LegendDefinitions.Str(d, "id", "");
            string echo = "gear " + (id.Length > 0 ? id : "without an id");
            if (!LegendDefinitions.ValidId(id))
            {
                problems.Add(echo + " has no usable id");
                return null;
            }

            // A missing "needs" counts as 1. An entry that asks for level 3 while ContentLevel is
            // 2 is reported and left out.
            if (LegendDefinitions.Int(d, "needs", 1) > ContentLevel)
            {
                problems.Add(echo + " needs a newer CysaRa, so it waits for a mod update");
                return null;
            }

            GearKind kind = KindOf(LegendDefinitions.Str(d, "kind", ""));
            if (kind == null)
            {
                problems.Add(echo + " is a kind of gear this build does not have, so it waits for a " +
                             "mod update");
                return null;
            }

            int slot = LegendDefinitions.Int(d, "slot", 0);
            if (slot < 1 || slot > kind.Count)
            {
                problems.Add(echo + " needs a " + kind.Name + " slot from 1 to " + kind.Count);
                return null;
            }

            string placeholder = LegendDefinitions.Str(d, "base", kind.Placeholder);

            string setId = LegendDefinitions.Str(d, "set", "");

            if (!LegendDefinitions.Words(d, "name", out LegendDefinitions.Said name) ||
                !LegendDefinitions.Words(d, "lore", out LegendDefinitions.Said lore))
            {
                problems.Add(echo + " needs a name and lore");
                return null;
            }

            var gear = new Gear
            {
                Id = id,
                Kind = kind,
                Slot = slot,
                Base = placeholder,
                Tints = LegendDefinitions.Tints(d),
                Set = setId,
                RepairAt = LegendDefinitions.Station(LegendDefinitions.Str(d, "repair_at", "forge")),
                Matte = LegendDefinitions.Bool(d, "matte", false)
            };
            LegendDefinitions.Add(gear.NameKey, name);
            LegendDefinitions.Add(gear.DescKey, lore);

            // The model of its own, if the piece has one.
            if (LegendDefinitions.Obj(d, "model") is Dictionary<string, object> model)
            {
                gear.ModelBundle = LegendDefinitions.Str(model, "bundle", "cysara_legendaries");
                gear.Model = LegendDefinitions.Str(model, "asset", "");
                gear.ModelTurn = LegendDefinitions.Vec(model, "turn", Vector3.zero);
                gear.BodyMaterial = LegendDefinitions.Str(model, "body", "");
                gear.KeepBody = LegendDefinitions.Bool(model, "keep_body", true);
            }

            if (LegendDefinitions.Obj(d, "icon") is Dictionary<string, object> icon)
            {
                gear.IconBundle = LegendDefinitions.Str(icon, "bundle", "cysara_legendaries");
                gear.Icon = LegendDefinitions.Str(icon, "asset", "");
            }

            // A stat that is left out keeps the value of the item the piece is built on.
            if (LegendDefinitions.Obj(d, "stats") is Dictionary<string, object> stats)
            {
                // A value of -1 means "not given": Forge only writes a stat that is 0 or more.
                // This is why each clamp allows -1 at its lower end. A pack that writes a negative
                // number gets -1, so it keeps the base item's value and never reaches zero.
                gear.Armor = Mathf.Clamp(LegendDefinitions.Num(stats, "armor", -1), -1f, 500f);
                gear.ArmorPerLevel = Mathf.Clamp(LegendDefinitions.Num(stats, "armor_per_level", -1), -1f, 100f);
                gear.Durability = Mathf.Clamp(LegendDefinitions.Num(stats, "durability", -1), -1f, 5000f);
                gear.DurabilityPerLevel = Mathf.Clamp(LegendDefinitions.Num(stats, "durability_per_level", -1), -1f, 1000f);
                gear.Weight = Mathf.Clamp(LegendDefinitions.Num(stats, "weight", -1), -1f, 100f);
                // Movement and eitr regen can be negative on purpose, so NaN is used to mark them
                // as not given instead of -1. For example, a movement of -0.8 is clamped to -0.5.
                gear.Movement = stats.ContainsKey("movement") ? Mathf.Clamp(LegendDefinitions.Num(stats, "movement", 0), -0.5f, 0.5f) : float.NaN;
                gear.EitrRegen = stats.ContainsKey("eitr_regen") ? Mathf.Clamp(LegendDefinitions.Num(stats, "eitr_regen", 0), -1f, 2f) : float.NaN;
                gear.Block = Mathf.Clamp(LegendDefinitions.Num(stats, "block", -1), -1f, 1000f);
                gear.BlockPerLevel = Mathf.Clamp(LegendDefinitions.Num(stats, "block_per_level", -1), -1f, 200f);
                gear.BlockForce = Mathf.Clamp(LegendDefinitions.Num(stats, "block_force", -1), -1f, 1000f);
                gear.Parry = Mathf.Clamp(LegendDefinitions.Num(stats, "parry_bonus", -1), -1f, 10f);

                // Up to four stars.
                gear.Quality = Mathf.Clamp(LegendDefinitions.Int(stats, "quality", 1), 1, 4);
            }

            if (LegendDefinitions.Obj(d, "resist") is List<object> resist)
            {
                foreach (object o in resist)
                {
                    if (o is Dictionary<string, object> row)
                    {
                        gear.Resists.Add(new HitData.DamageModPair
                        {
                            m_type = LegendDefinitions.Bite(LegendDefinitions.Str(row, "element", ""),
                                HitData.DamageType.Frost),
                            m_modifier = Modifier(LegendDefinitions.Str(row, "modifier", "resistant"))
                        });
                    }
                }
            }

            if (LegendDefinitions.Obj(d, "recipe") is Dictionary<string, object> recipe)
            {
                gear.Station = LegendDefinitions.Station(LegendDefinitions.Str(recipe, "station", "forge"));
                gear.StationLevel = Mathf.Clamp(LegendDefinitions.Int(recipe, "level", 1), 1, 10);
                gear.Amount = Mathf.Clamp(LegendDefinitions.Int(recipe, "amount", 1), 1, 10);
                if (LegendDefinitions.Obj(recipe, "items") is List<object> parts)
                {
                    foreach (object o in parts)
                    {
                        if (o is not Dictionary<string, object> p ||
                            LegendDefinitions.Str(p, "item", "").Length == 0)
                        {
                            continue;
                        }

                        gear.Parts.Add(new GearPart
                        {
                            Item = LegendDefinitions.Str(p, "item", ""),
                            Amount = Mathf.Clamp(LegendDefinitions.Int(p, "amount", 1), 0, 999),
                            PerLevel = Mathf.Clamp(LegendDefinitions.Int(p, "per_level", 0), 0, 999)
                        });
                    }
                }
            }

            VaultParts.Read(d, gear, echo, problems);

            // The digest is taken over the whole entry. Any change in the pack, even to a field
            // that this code does not read, makes the slot reshape on the next Apply.
            gear.Digest = VaultSignature.Sha256Hex(System.Text.Encoding.UTF8.GetBytes(LegendDefinitions.Dump(d)));

            // Powered reads the set through SetOf, so ParseSets has to run before Parse. Otherwise
            // a piece would not see its set's power classes.
            gear.Legend = Powered(d, gear, name, lore, problems);
            return gear;
        }

        /// <summary>
        /// The legend an item becomes when the pack gives it powers, or when its set has power classes.
        /// Otherwise nothing. The legend is declared here, so it is remade whenever the gear is read again.
        /// </summary>
        private static Legend Powered(Dictionary<string, object> d, Gear gear,
            LegendDefinitions.Said title, LegendDefinitions.Said lore, List<string> problems)
        {
            List<object> powers = LegendDefinitions.Obj(d, "powers") as List<object>;
            GearSet settled = SetOf(gear.Set);

            // Whether the piece belongs to a set that has power classes of its own.
            bool setBonus = false;
            if (settled != null)
            {
                foreach (SetTier tier in settled.Tiers)
                {
                    // A set counts as giving a bonus only when at least one tier carries power
                    // classes. A flat bonus or tier effects alone do not turn the piece into a
                    // legend.
                    setBonus |= tier.Classes.Count > 0;
                }
            }

            if ((powers == null || powers.Count == 0) && !setBonus)
            {
                return null;
            }

            var legend = new Legend
            {
                Id = gear.Id,
                Gear = true,
                Worn = gear.Kind.Type != ItemDrop.ItemData.ItemType.Shield,
                Prefab = gear.Kind.PrefabName(gear.Slot),
                Base = gear.Base,
                Origin = "vault gear",
                Supporter = LegendDefinitions.Str(d, "supporter", ""),
                Element = LegendDefinitions.Bite(LegendDefinitions.Str(d, "element", "fire"),
                    HitData.DamageType.Fire),
                Step = LegendDefinitions.Step(LegendDefinitions.Str(d, "rarity", "legendary")),
                Tints = gear.Tints,
                Set = gear.Set,
                Drops = LegendDefinitions.Drops(d),
                Tier = new LegendTier(TierName(d), -1f, 0f, 0f, 0f, 0f, 0f),
                NameEnglish = title.En,

                // The plugin's own pack is not marked as coming from a pack.
                FromPack = !VaultPack.IsBuiltin(d)
            };
            LegendDefinitions.Add(legend.NameKey, title);
            LegendDefinitions.Add(legend.DescKey, lore);
            if (LegendDefinitions.Words(d, "credit", out LegendDefinitions.Said thanks))
            {
                legend.CreditKey = "legend_" + gear.Id + "_credit";
                LegendDefinitions.Add(legend.CreditKey, thanks);
            }

            string at = "gear " + gear.Id;
            if (powers != null)
            {
                for (int i = 0; i < powers.Count; i++)
                {
                    if (powers[i] is not Dictionary<string, object> power)
                    {
                        problems.Add(at + " power " + i.ToString(CultureInfo.InvariantCulture) + " is not an object");
                        continue;
                    }

                    string kind = LegendDefinitions.Str(power, "power", "");
                    if (!LegendDefinitions.Power(legend, kind, power, i, problems))
                    {
                        // A power this build does not know is left out and reported.
                        problems.Add(at + " power " + i.ToString(CultureInfo.InvariantCulture) + " (" + kind +
                                     ") is not in the power library of this build, so it is left out. " +
                                     "A new kind of power needs a mod update.");
                    }
                }
            }

            // The set's power classes are added to the piece with the set id and the piece count of
            // their tier.
            if (settled != null)
            {
                foreach (SetTier tier in settled.Tiers)
                {
                    foreach (KeyValuePair<string, Dictionary<string, object>> entry in tier.Classes)
                    {
                        // The row is a copy, so writing "set" and "pieces" leaves the tier's
                        // stored definition untouched. Because of that, each piece in the set adds
                        // the same two keys to a fresh row.
                        var row = new Dictionary<string, object>(entry.Value, StringComparer.Ordinal);
                        row["set"] = settled.Id;
                        // The piece count is stored as a double, presumably to match how the other
                        // numbers in a parsed definition are held.
                        row["pieces"] = (double)tier.Pieces;
                        if (!LegendDefinitions.Power(legend, entry.Key, row, 0, problems))
                        {
                            problems.Add("set " + settled.Id + " power " + entry.Key +
                                         " is not in the power library of this build, so it is left out");
                        }
                    }
                }
            }

            return legend;
        }

        /// <summary>
        /// Makes the metallic materials of a piece matte, on copies so that the pack's own assets are
        /// left alone. Returns how many materials were made matte.
        /// </summary>
        private static int Flat(GameObject prefab, ItemDrop.ItemData.SharedData shared)
        {
            int n = 0;
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (LegendLit.Skipped(renderer) || renderer.sharedMaterials == null)
                {
                    continue;
                }

                var materials = renderer.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < materials.Length; i++)
                {
                    Material material = materials[i];
                    // A material that already has _Glossiness is skipped here, and so is one with
                    // none of the metal properties. Only materials that have a metal property and
                    // no _Glossiness get a matte copy.
                    if (material == null || material.HasProperty("_Glossiness") ||
                        !(material.HasProperty("_MetalGloss") || material.HasProperty("_Metallic") ||
                          material.HasProperty("_MetallicGlossMap")))
                    {
                        continue;
                    }

                    // The copy is assigned to this renderer only, so the material asset in the
                    // bundle, and any other prefab that shares it, keeps its gloss.
                    var own = new Material(material) { name = material.name + "_Matte" };
                    Dull(own);
                    materials[i] = own;
                    changed = true;
                    n++;
                }

                if (changed)
                {
                    renderer.sharedMaterials = materials;
                }
            }

            Material body = shared?.m_armorMaterial;
            if (body != null)
            {
                // The armour material that is drawn on the player's body gets a matte copy too.
                bool own = false;
                foreach (string name in BodyMetals)
                {
                    own |= body.HasProperty(name) && body.GetTexture(name) != null;
                }

                if (own)
                {
                    var made = new Material(body) { name = body.name + "_Matte" };
                    foreach (string name in BodyMetals)
                    {
                        if (made.HasProperty(name) && made.GetTexture(name) != null)
                        {
                            // The metal textures are blanked to black, so the copied body material
                            // draws no metal from them.
                            made.SetTexture(name, Texture2D.blackTexture);
                        }
                    }

                    Dull(made);
                    shared.m_armorMaterial = made;
                    n++;
                }
            }

            return n;
        }

        private static void Dull(Material own)
        {
            // Turning off the keyword as well as clearing the map stops the shader from sampling a
            // metallic map that is no longer set.
            own.DisableKeyword("_METALLICGLOSSMAP");
            if (own.HasProperty("_MetallicGlossMap"))
            {
                own.SetTexture("_MetallicGlossMap", null);
            }

            if (own.HasProperty("_Metallic"))
            {
                own.SetFloat("_Metallic", 0f);
            }

            foreach (string name in new[] { "_Glossiness", "_MetalGloss", "_GlossMapScale" })
            {
                if (own.HasProperty(name))
                {
                    own.SetFloat(name, FlatGloss);
                }
            }
        }

        private static string TierName(Dictionary<string, object> d)
        {
            return LegendDefinitions.Obj(d, "stats") is Dictionary<string, object> stats
                ? LegendDefinitions.Str(stats, "tier", "") is { Length: > 0 } tier ? tier : "vault gear"
                : "vault gear";
        }

        /// <summary>An element's modifier. It also accepts the two slight modifiers.</summary>
        internal static HitData.DamageModifier Modifier(string name)
        {
            switch (name)
            {
                case "slightlyresistant": return HitData.DamageModifier.SlightlyResistant;
                case "slightlyweak": return HitData.DamageModifier.SlightlyWeak;
                default: return LegendDefinitions.Modifier(name);
            }
        }

        /// <summary>
        /// Reads the sets out of a pack, so that the pieces can point at them. A set without a usable id,
        /// with an id used twice, or without a name is left out and reported.
        /// </summary>
        internal static void ParseSets(List<Dictionary<string, object>> list, List<string> problems)
        {
            Sets.Clear();
            if (list == null)
            {
                return;
            }

            foreach (Dictionary<string, object> d in list)
            {
                string id = LegendDefinitions.Str(d, "id", "");
                if (!LegendDefinitions.ValidId(id) || Sets.ContainsKey(id))
                {
                    problems.Add("set " + id + " has no usable id or is named twice");
                    continue;
                }

                if (!LegendDefinitions.Words(d, "name", out LegendDefinitions.Said name))
                {
                    problems.Add("set " + id + " needs a name");
                    continue;
                }

                var made = new GearSet
                {
                    Id = id,
                    Size = Mathf.Clamp(LegendDefinitions.Int(d, "size", 4), 2, 5),
                    NameKey = "vault_set_" + id + "_name",
                    Bonus = LegendDefinitions.Obj(d, "bonus") as Dictionary<string, object>,

                    // The digest of the whole definition, so that a changed set reshapes its pieces.
                    Digest = VaultSignature.Sha256Hex(System.Text.Encoding.UTF8.GetBytes(LegendDefinitions.Dump(d)))
                };
                LegendDefinitions.Add(made.NameKey, name);
                if (LegendDefinitions.Words(d, "tooltip", out LegendDefinitions.Said tip))
                {
                    made.TipKey = "vault_set_" + id + "_tooltip";
                    LegendDefinitions.Add(made.TipKey, tip);
                }

                Tiers(made, d, problems);
                Sets[id] = made;
            }
        }

        /// <summary>
        /// The partial rewards of a set, read from its `effects` list. Each tier is granted at its own
        /// piece count.
        /// </summary>
        private static void Tiers(GearSet set, Dictionary<string, object> d, List<string> problems)
        {
            if (LegendDefinitions.Obj(d, "effects") is not List<object> list)
            {
                return;
            }

            HashSet<int> counts = new HashSet<int>();
            foreach (object o in list)
            {
                if (o is not Dictionary<string, object> row)
                {
                    continue;
                }

                // A row without "pieces" counts as 2. The value is clamped to 1..5, so a 0 becomes
                // 1. Two rows that both end up at the same count are caught as duplicates.
                var tier = new SetTier { Pieces = Mathf.Clamp(LegendDefinitions.Int(row, "pieces", 2), 1, 5) };
                if (!counts.Add(tier.Pieces))
                {
                    problems.Add("set " + set.Id + " has two effects for " + tier.Pieces.ToString(CultureInfo.InvariantCulture)
                                 + " pieces, so the second is left out");
                    continue;
                }

                string echo = "vault_set_" + set.Id + "_" + tier.Pieces.ToString(CultureInfo.InvariantCulture);

                // A tier without a name of its own takes the set's name.
                tier.NameKey = set.NameKey;
                if (LegendDefinitions.Words(row, "name", out LegendDefinitions.Said name))
                {
                    tier.NameKey = echo + "_name";
                    LegendDefinitions.Add(tier.NameKey, name);
                }

                if (LegendDefinitions.Words(row, "tooltip", out LegendDefinitions.Said tip))
                {
                    tier.TipKey = echo + "_tooltip";
                    LegendDefinitions.Add(tier.TipKey, tip);
                }

                if (LegendDefinitions.Obj(row, "bonus") is Dictionary<string, object> bonus)
                {
                    // What the wearer gains while that many pieces are worn together.
                    var made = ScriptableObject.CreateInstance<SE_Stats>();
                    made.name = "SE_MP_VaultSet_" + set.Id + "." + tier.Pieces.ToString(CultureInfo.InvariantCulture);
                    Bonus(made, bonus);
                    made.m_name = Loc.Token(tier.NameKey);
                    made.m_tooltip = tier.TipKey != null ? Loc.Token(tier.TipKey) : "";
                    tier.Made = made;
                }

                if (LegendDefinitions.Obj(row, "powers") is List<object> cast)
                {
                    // The casts and effects of the tier are read into a legend of their own, which no
                    // piece carries.
                    var legend = new Legend
                    {
                        Id = set.Id + "_set" + tier.Pieces.ToString(CultureInfo.InvariantCulture),
                        Gear = true,
                        Worn = true,
                        Prefab = "",
                        Supporter = "",
                        Set = set.Id,
                        Element = LegendDefinitions.Bite(LegendDefinitions.Str(d, "element", "fire"),
                            HitData.DamageType.Fire),
                        Drops = new LegendDrop[0],
                        Tier = new LegendTier("vault set", -1f, 0f, 0f, 0f, 0f, 0f),
                        FromPack = !VaultPack.IsBuiltin(d)
                    };
                    for (int i = 0; i < cast.Count; i++)
                    {
                        if (cast[i] is not Dictionary<string, object> power)
                        {
                            continue;
                        }

                        string kind = LegendDefinitions.Str(power, "power", "");
                        // Only cast and effect powers go into the tier's own legend. Every other
                        // kind is either reported or kept as a class, and is then handed to each
                        // piece in Powered.
                        if (kind != "cast" && kind != "effect")
                        {
                            // A library power belongs on a piece, and the pack is told so.
                            if (kind == "kill_growth" || Array.IndexOf(LegendDefinitions.Library, kind) >= 0)
                            {
                                problems.Add("set " + set.Id + " power " + kind + " belongs on a piece, " +
                                             "not on the set");
                            }
                            else
                            {
                                // Anything else is kept as a power class for the pieces of the set.
                                tier.Classes.Add(new KeyValuePair<string, Dictionary<string, object>>(kind, power));
                            }

                            continue;
                        }

                        LegendDefinitions.Power(legend, kind, power, i, problems);
                    }

                    // A tier legend without any casts is dropped. Classes that were read into it
                    // are kept only through tier.Classes.
                    if (legend.Casts.Count > 0)
                    {
                        tier.Legend = legend;
                    }
                }

                set.Tiers.Add(tier);
            }

            // The tiers are kept in order, smallest first.
            set.Tiers.Sort((a, b) => a.Pieces.CompareTo(b.Pieces));
        }

        /// <summary>The status effect of a set. It is built once, kept, and refreshed on every call.</summary>
        private static SE_Stats Effect(GearSet set, Sprite icon)
        {
            string name = "SE_MP_VaultSet_" + set.Id;
            // A cached effect that Unity has destroyed compares equal to null, so it is made again
            // instead of being reused.
            bool made = Effects.TryGetValue(name, out SE_Stats existing) && existing != null;
            if (!made)
            {
                existing = ScriptableObject.CreateInstance<SE_Stats>();
                existing.name = name;
            }

            existing.m_name = Loc.Token(set.NameKey);
            existing.m_tooltip = set.TipKey != null ? Loc.Token(set.TipKey) : "";
            if (icon != null)
            {
                existing.m_icon = icon;
            }

            // The values are read again on every pass, so a changed set updates the effect in place.
            Bonus(existing, set.Bonus);

            // The effect is added to the game only when it is first made. A refresh changes the
            // same object in place, so it is never registered twice.
            if (!made)
            {
                Effects[name] = existing;
                if (ObjectDB.instance != null && ObjectDB.instance.m_StatusEffects != null &&
                    !ObjectDB.instance.m_StatusEffects.Contains(existing))
                {
                    ObjectDB.instance.m_StatusEffects.Add(existing);
                }

                ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(existing, fixReference: false));
            }

            set.Made = existing;
            return existing;
        }

        /// <summary>Fills in one set-bonus status effect from its numbers.</summary>
        internal static void Bonus(SE_Stats made, Dictionary<string, object> b)
        {
            // A regen bonus is written as a rate, so the pack asks for 0.1 rather than 1.1.
            made.m_healthRegenMultiplier = 1f + Mathf.Clamp(LegendDefinitions.Num(b, "health_regen", 0f), -0.9f, 3f);
            made.m_staminaRegenMultiplier = 1f + Mathf.Clamp(LegendDefinitions.Num(b, "stamina_regen", 0f), -0.9f, 3f);
            made.m_eitrRegenMultiplier = 1f + Mathf.Clamp(LegendDefinitions.Num(b, "eitr_regen", 0f), -0.9f, 3f);
            made.m_speedModifier = Mathf.Clamp(LegendDefinitions.Num(b, "speed", 0f), -0.5f, 0.5f);
            made.m_addMaxCarryWeight = Mathf.Clamp(LegendDefinitions.Num(b, "carry", 0f), -300f, 300f);
            made.m_addArmor = Mathf.Clamp(LegendDefinitions.Num(b, "armor", 0f), -100f, 200f);
            // The damage modifier works the same way: a value of 0.25 becomes 1.25, and the range
            // -0.9..1 gives a multiplier between 0.1 and 2.
            made.m_damageModifier = 1f + Mathf.Clamp(LegendDefinitions.Num(b, "damage", 0f), -0.9f, 1f);
            made.m_attackStaminaUseModifier = Mathf.Clamp(LegendDefinitions.Num(b, "attack_stamina", 0f), -0.9f, 1f);
            made.m_blockStaminaUseModifier = Mathf.Clamp(LegendDefinitions.Num(b, "block_stamina", 0f), -0.9f, 1f);
            made.m_dodgeStaminaUseModifier = Mathf.Clamp(LegendDefinitions.Num(b, "dodge_stamina", 0f), -0.9f, 1f);
            made.m_jumpStaminaUseModifier = Mathf.Clamp(LegendDefinitions.Num(b, "jump_stamina", 0f), -0.9f, 1f);
            made.m_runStaminaDrainModifier = Mathf.Clamp(LegendDefinitions.Num(b, "run_stamina", 0f), -0.9f, 1f);
            made.m_sneakStaminaUseModifier = Mathf.Clamp(LegendDefinitions.Num(b, "sneak_stamina", 0f), -0.9f, 1f);
            made.m_swimStaminaUseModifier = Mathf.Clamp(LegendDefinitions.Num(b, "swim_stamina", 0f), -0.9f, 1f);

            made.m_stealthModifier = Mathf.Clamp(LegendDefinitions.Num(b, "stealth", 0f), -1f, 1f);
            made.m_noiseModifier = Mathf.Clamp(LegendDefinitions.Num(b, "noise", 0f), -1f, 1f);
            made.m_fallDamageModifier = Mathf.Clamp(LegendDefinitions.Num(b, "fall_damage", 0f), -1f, 1f);
            made.m_staggerModifier = Mathf.Clamp(LegendDefinitions.Num(b, "stagger", 0f), -1f, 1f);

            // A bonus on a timed block.
            made.m_timedBlockBonus = Mathf.Clamp(LegendDefinitions.Num(b, "parry", 0f), 0f, 5f);

            // Every pass writes these, so a skill line taken off a set bonus is cleared.
            made.m_skillLevel = Skills.SkillType.None;
            made.m_skillLevelModifier = 0f;
            made.m_skillLevel2 = Skills.SkillType.None;
            made.m_skillLevelModifier2 = 0f;
            if (LegendDefinitions.Obj(b, "skill") is Dictionary<string, object> line &&
                Enum.TryParse(LegendDefinitions.Str(line, "skill", ""), true, out Skills.SkillType skill))
            {
                made.m_skillLevel = skill;
                made.m_skillLevelModifier = Mathf.Clamp(LegendDefinitions.Num(line, "level", 0f), -50f, 50f);
            }

            if (LegendDefinitions.Obj(b, "skill2") is Dictionary<string, object> second &&
                Enum.TryParse(LegendDefinitions.Str(second, "skill", ""), true, out Skills.SkillType skill2))
            {
                made.m_skillLevel2 = skill2;
                made.m_skillLevelModifier2 = Mathf.Clamp(LegendDefinitions.Num(second, "level", 0f), -50f, 50f);
            }

            // The resistances are rebuilt on every pass.
            made.m_mods = new List<HitData.DamageModPair>();
            if (LegendDefinitions.Obj(b, "resist") is List<object> resist)
            {
                foreach (object o in resist)
                {
                    if (o is Dictionary<string, object> row)
                    {
                        made.m_mods.Add(new HitData.DamageModPair
                        {
                            m_type = LegendDefinitions.Bite(LegendDefinitions.Str(row, "element", ""),
                                HitData.DamageType.Frost),
                            m_modifier = Modifier(LegendDefinitions.Str(row, "modifier", "resistant"))
                        });
                    }
                }
            }

            // A bonus without element_damage still writes a zeroed struct, so damage left over
            // from an earlier pass is cleared.
            var hit = default(HitData.DamageTypes);
            if (LegendDefinitions.Obj(b, "element_damage") is Dictionary<string, object> eleDamage)
            {
                hit.m_fire = Mathf.Clamp(LegendDefinitions.Num(eleDamage, "fire", 0f), -1f, 1f);
                hit.m_frost = Mathf.Clamp(LegendDefinitions.Num(eleDamage, "frost", 0f), -1f, 1f);
                hit.m_lightning = Mathf.Clamp(LegendDefinitions.Num(eleDamage, "lightning", 0f), -1f, 1f);
                hit.m_poison = Mathf.Clamp(LegendDefinitions.Num(eleDamage, "poison", 0f), -1f, 1f);
                hit.m_spirit = Mathf.Clamp(LegendDefinitions.Num(eleDamage, "spirit", 0f), -1f, 1f);
                hit.m_blunt = Mathf.Clamp(LegendDefinitions.Num(eleDamage, "blunt", 0f), -1f, 1f);
                hit.m_slash = Mathf.Clamp(LegendDefinitions.Num(eleDamage, "slash", 0f), -1f, 1f);
                hit.m_pierce = Mathf.Clamp(LegendDefinitions.Num(eleDamage, "pierce", 0f), -1f, 1f);
            }

            made.m_percentigeDamageModifiers = hit;
        }

        /// <summary>Shapes the slots into the pack's gear, empties what the pack left out, and reports it.</summary>
        internal static string Apply(List<Gear> wanted, string origin)
        {
            // Each wanted piece is keyed by the prefab name of its slot. Parse already left out a
            // second entry for one slot, so a later entry never silently replaces an earlier one
            // here.
            var wanted_ = new Dictionary<string, Gear>(StringComparer.Ordinal);
            foreach (Gear gear in wanted ?? new List<Gear>())
            {
                wanted_[gear.Kind.PrefabName(gear.Slot)] = gear;
            }

            var changing = new HashSet<string>(StringComparer.Ordinal);
            foreach (GearKind kind in Kinds)
            {
                for (int slot = 1; slot <= kind.Count; slot++)
                {
                    if (kind.Prefabs[slot] == null)
                    {
                        continue;
                    }

                    wanted_.TryGetValue(kind.PrefabName(slot), out Gear gear);
                    Gear worn = kind.Current[slot];
                    if (gear != null)
                    {
                        // The piece's own digest and its set's, which decide whether the slot changes.
                        gear.Applied = gear.Digest + "|" + SetDigest(gear);
                    }

                    // A slot is left alone when it is empty and stays empty, or when it holds a
                    // piece whose piece digest and set digest both match what was applied before.
                    // Editing only a set's definition still reshapes every piece of that set,
                    // because the set digest is part of Applied.
                    if (gear == null && worn == null || gear != null && worn != null &&
                        gear.Applied == worn.Applied)
                    {
                        continue;
                    }

                    // Only the names in this set are undressed, forgotten, reshaped and refreshed
                    // below. A slot that is not in it keeps its prefab, its recipe and its legend
                    // exactly as they are.
                    changing.Add(kind.PrefabName(slot));
                }
            }

            // The changing pieces are taken off the local player first and put back at the end, so
            // the equip tick hands out the set effects that the pack now asks for.
            List<ItemDrop.ItemData> worn_ = Undress(changing);

            // The legends of the pieces about to change are forgotten first.
            foreach (GearKind kind in Kinds)
            {
                for (int slot = 1; slot <= kind.Count; slot++)
                {
                    Gear gear = kind.Current[slot];
                    if (gear != null && gear.Legend != null && changing.Contains(kind.PrefabName(slot)))
                    {
                        // The old legend is forgotten before Forge runs, because Forge declares a
                        // new legend for the same prefab. Keeping both would leave two legends for
                        // one item.
                        LegendLibrary.Forget(gear.Legend);
                    }
                }
            }

            int shaped = 0;
            foreach (GearKind kind in Kinds)
            {
                GameObject placeholder = PrefabManager.Instance.GetPrefab(kind.Placeholder);
                for (int slot = 1; slot <= kind.Count; slot++)
                {
                    GameObject prefab = kind.Prefabs[slot];
                    string name = kind.PrefabName(slot);
                    if (prefab == null || !changing.Contains(name))
                    {
                        continue;
                    }

                    wanted_.TryGetValue(name, out Gear gear);
                    shaped++;

                    // A slot whose piece was dropped by the pack, or whose piece cannot be forged,
                    // goes back to its placeholder with an unknown name. Its recipe is also
                    // closed, so nothing can be crafted from a slot that holds no gear.
                    if (gear == null || !Forge(prefab, gear, out string said))
                    {
                        Unknown(kind, prefab, placeholder, false);
                        kind.Current[slot] = null;
                        Close(kind, slot);
                        continue;
                    }

                    kind.Current[slot] = gear;
                    Plugin.Log.LogInfo(said);
                }
            }

            // ByPrefab is rebuilt from Current after every slot has been handled. A slot that did
            // not change keeps its earlier gear in the map, and a slot that was emptied drops out
            // of it.
            ByPrefab.Clear();
            foreach (GearKind kind in Kinds)
            {
                for (int slot = 1; slot <= kind.Count; slot++)
                {
                    if (kind.Current[slot] != null)
                    {
                        ByPrefab[kind.PrefabName(slot)] = kind.Current[slot];
                    }
                }
            }

            // Faces reads icons from the prefabs just forged, so it has to run after the shaping
            // loop. Open reads Current and the recipes filled in by Forge, so it too has to run
            // after that loop.
            Faces();
            Open();

            SupporterLegendaries.Rebuild();

            // Only now, after the effects have been rebuilt, are the pieces put back on.
            Redress(worn_);
            // The changed slots are refreshed last. If the worn models were rebuilt before the
            // prefabs were reshaped, they would be rebuilt from the old look.
            Refresh(changing);

            // As an example, with three slots changed and 7 of the 100 registered slots filled,
            // this reads "3 gear slot(s) changed, 7 of 100 filled". There are 100 slots because
            // there are five kinds with 20 slots each.
            return shaped + " gear slot(s) changed, " + Filled + " of " + Registered + " filled";
        }

        /// <summary>
        /// Gives the set tier effects, and their casts' buffs, the icon of a piece of the set wherever
        /// they have none yet. This runs after the gear has been shaped.
        /// </summary>
        private static void Faces()
        {
            foreach (Gear gear in ByPrefab.Values)
            {
                GearSet set = SetOf(gear.Set);
                GameObject prefab = gear.Kind.Prefabs[gear.Slot];
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                Sprite[] icons = drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null
                    ? drop.m_itemData.m_shared.m_icons
                    : null;
                Sprite face = icons != null && icons.Length > 0 ? icons[0] : null;
                if (set == null || face == null)
                {
                    continue;
                }

                foreach (SetTier tier in set.Tiers)
                {
                    if (tier.Made != null && tier.Made.m_icon == null)
                    {
                        tier.Made.m_icon = face;
                    }

                    if (tier.Legend != null)
                    {
                        foreach (LegendCast cast in tier.Legend.Casts)
                        {
                            if (cast.Buff != null && cast.Buff.m_icon == null)
                            {
                                cast.Buff.m_icon = face;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>The digest of the piece's set, or nothing for a piece that belongs to none.</summary>
        private static string SetDigest(Gear gear)
        {
            // A piece that names a set the pack does not carry also gets an empty digest. If the
            // set appears later, the slot changes and is reshaped.
            return gear.Set.Length > 0 && Sets.TryGetValue(gear.Set, out GearSet set) ? set.Digest : "";
        }

        /// <summary>
        /// Makes one slot into its piece: the body and data of the base item, then everything the pack
        /// gave it. A stat the pack leaves out keeps the base item's value.
        /// </summary>
        private static bool Forge(GameObject prefab, Gear gear, out string said)
        {
            said = "";
            GameObject template = PrefabManager.Instance.GetPrefab(gear.Base);
            ItemDrop from = template != null ? template.GetComponent<ItemDrop>() : null;
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            if (from == null || from.m_itemData?.m_shared == null || drop == null)
            {
                Plugin.Log.LogWarning("Vault gear: the game has no " + gear.Base + " to shape " + gear.Id +
                                      " from, so it is left out.");
                return false;
            }

            // The base has to be the same item type as the kind, for example a helmet base for a
            // helm slot. Otherwise the slot would equip into the wrong place.
            if (from.m_itemData.m_shared.m_itemType != gear.Kind.Type)
            {
                Plugin.Log.LogWarning("Vault gear: " + gear.Id + " is a " + gear.Kind.Name + " but " +
                                      gear.Base + " is not, so it is left out.");
                return false;
            }

            // The body is put on before the stats. A body that cannot be made leaves the slot empty.
            if (!VaultSlots.Rebody(prefab, template))
            {
                return false;
            }

            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;

            // Refill restores the base's stats before the pack's values are written over them, so
            // a stat the pack leaves out never keeps the value from an earlier shaping.
            SupporterLegendaries.Refill(shared, from.m_itemData.m_shared);
            shared.m_name = Loc.Token(gear.NameKey);
            shared.m_description = Loc.Token(gear.DescKey);

            shared.m_maxQuality = gear.Quality;
            shared.m_teleportable = true;
            shared.m_equipStatusEffect = null;
            if (gear.Armor >= 0)
            {
                shared.m_armor = gear.Armor;
            }

            if (gear.ArmorPerLevel >= 0)
            {
                shared.m_armorPerLevel = gear.ArmorPerLevel;
            }

            if (gear.Durability >= 0)
            {
                shared.m_maxDurability = gear.Durability;
            }

            if (gear.DurabilityPerLevel >= 0)
            {
                shared.m_durabilityPerLevel = gear.DurabilityPerLevel;
            }

            if (gear.Weight >= 0)
            {
                shared.m_weight = gear.Weight;
            }

            if (!float.IsNaN(gear.Movement))
            {
                shared.m_movementModifier = gear.Movement;
            }

            if (!float.IsNaN(gear.EitrRegen))
            {
                shared.m_eitrRegenModifier = gear.EitrRegen;
            }

            if (gear.Block >= 0)
            {
                shared.m_blockPower = gear.Block;
            }

            if (gear.BlockPerLevel >= 0)
            {
                shared.m_blockPowerPerLevel = gear.BlockPerLevel;
            }

            if (gear.BlockForce >= 0)
            {
                shared.m_deflectionForce = gear.BlockForce;
            }

            if (gear.Parry >= 0)
            {
                shared.m_timedBlockBonus = gear.Parry;
            }

            drop.m_itemData.m_dropPrefab = prefab;
            // Arm runs before Dress and Fit. The legend is then built on the base's body, and the
            // piece's model is put on after it.
            string forged = Arm(prefab, shared, gear.Legend);

            // A piece with the ulfhednar_wear power class is treated as shaped, so it is not recoloured.
            bool backCovered = gear.Legend != null && gear.Legend.Classes.ContainsKey("ulfhednar_wear");
            if (gear.Resists.Count > 0)
            {
                shared.m_damageModifiers = new List<HitData.DamageModPair>(gear.Resists);
            }

            // The item starts at full durability, including a durability the pack has just
            // changed.
            drop.m_itemData.m_durability = shared.m_maxDurability;

            bool dressed = Dress(prefab, shared, gear);

            // A piece that wears a model of its own is not recoloured.
            int restained = dressed || backCovered ? 0 : SupporterLegendaries.Recolour(prefab, gear.Tints);
            // Drawing, fitting and dulling need a graphics device, so a headless host counts them
            // as zero.
            int fitted = Headless ? 0 : VaultParts.Fit(prefab, gear);

            // The materials of a matte piece are dulled on copies.
            int dulled = !Headless && gear.Matte ? SupporterLegendaries.Matte(prefab) + Flat(prefab, shared) : 0;
            if (dulled > 0)
            {
                Plugin.Detail("Vault gear: " + gear.Id + " has " + dulled +
                              " material(s) made matte.");
            }

            // A painted icon wins. Otherwise a changed look is drawn, and failing that the icons are tinted.
            bool drawn = OwnIcon(shared, gear) ||
                         !Headless && (dressed || backCovered || restained > 0 || fitted > 0) && Drawn(prefab, shared) ||
                         SupporterLegendaries.TintIcons(shared, gear.Tints);

            Sprite face = shared.m_icons != null && shared.m_icons.Length > 0 ? shared.m_icons[0] : null;
            if (gear.Legend != null)
            {
                gear.Legend.Shaped = dressed || backCovered;

                // The buffs of the piece's casts take its icon.
                foreach (LegendCast cast in gear.Legend.Casts)
                {
                    if (cast.Buff != null && face != null)
                    {
                        cast.Buff.m_icon = face;
                    }
                }
            }

            shared.m_setName = "";
            shared.m_setSize = 0;
            shared.m_setStatusEffect = null;
            string bonus = "";
            if (gear.Set.Length > 0)
            {
                if (Sets.TryGetValue(gear.Set, out GearSet set))
                {
                    shared.m_setName = "mp_vault_" + set.Id;
                    shared.m_setSize = set.Size;

                    // The set effect is made for a set with a flat bonus, or for a set without tiers.
                    shared.m_setStatusEffect = set.Bonus != null || set.Tiers.Count == 0
                        ? Effect(set, face)
                        : null;

                    bonus = ", in set " + set.Id + " of " + set.Size +
                            (set.Tiers.Count > 0 ? " with " + set.Tiers.Count + " set effect(s)" : "");
                }
                else
                {
                    Plugin.Log.LogWarning("Vault gear: " + gear.Id + " names the set " + gear.Set +
                                          ", which the pack does not carry, so it has no set bonus.");
                }
            }

            Recipe(gear);
            said = "Vault gear: " + prefab.name + " is " + gear.Id + ", built on " + gear.Base + ", armour " +
                   Mathf.RoundToInt(shared.m_armor).ToString(CultureInfo.InvariantCulture) +
                   (gear.Kind.Type == ItemDrop.ItemData.ItemType.Shield
                       ? ", block " + Mathf.RoundToInt(shared.m_blockPower).ToString(CultureInfo.InvariantCulture)
                       : "") +
                   (dressed ? ", wearing " + gear.Model : backCovered ? "" : ", " + restained + " material(s) recoloured") +
                   (gear.Bits.Count > 0
                       ? ", " + fitted + " of " + gear.Bits.Count + " part(s) fitted"
                       : "") +
                   (drawn ? ", with its own icon" : "") + bonus + forged + ".";
            return true;
        }

        /// <summary>
        /// Makes a legend of the gear when the pack gave it powers, and says what it made. This runs before
        /// the model is shaped.
        /// </summary>
        private static string Arm(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend)
        {
            if (legend == null)
            {
                return "";
            }

            // The legend's own description replaces the piece's.
            shared.m_description = Loc.Token(legend.DescKey);
            legend.Token = shared.m_name;
            legend.Kind = LootRarity.KindIndex(legend.Element);
            legend.Made = prefab;

            LegendWaking.BeginForge();
            string made;
            try
            {
                made = LegendLibrary.Forge(prefab, shared, legend);
            }
            finally
            {
                LegendWaking.EndForge();
            }

            return ", " + legend.Casts.Count + " effect(s) and " + legend.Classes.Count + " power class(es)" + made;
        }

        /// <summary>
        /// Puts the piece's own model and body material in place of its base's. When the model cannot
        /// be found, this is logged and the piece keeps the base's look.
        /// </summary>
        private static bool Dress(GameObject prefab, ItemDrop.ItemData.SharedData shared, Gear gear)
        {
            // A skinned piece that does not keep the body drops the base's armour material.
            if (!gear.KeepBody && gear.Kind.Skinned)
            {
                shared.m_armorMaterial = null;
            }

            if (!string.IsNullOrEmpty(gear.BodyMaterial) && VaultPack.IsVaultBundle(gear.ModelBundle))
            {
                Material material = VaultPack.Material(gear.ModelBundle, gear.BodyMaterial);
                if (material != null)
                {
                    shared.m_armorMaterial = material;
                }
            }

            // A headless pack loader does not load models from vault bundles, so such a piece
            // keeps the base's look there.
            if (string.IsNullOrEmpty(gear.Model) ||
                (VaultPack.Headless && VaultPack.IsVaultBundle(gear.ModelBundle)))
            {
                return false;
            }

            GameObject look = SupporterLegendaries.ModelOf(gear.ModelBundle, gear.Model);
            if (look == null)
            {
                Plugin.Log.LogWarning("Vault gear: " + gear.Id + " could not find its model " + gear.Model +
                                      ", so it wears " + gear.Base + " instead.");
                return false;
            }

            return gear.Kind.Skinned ? Skin(prefab, look, gear.Id) : Hold(prefab, look, gear.ModelTurn);
        }

        /// <summary>
        /// Puts a held model under the slot's attach transform, in place of the renderers that were there,
        /// turned as the pack asks.
        /// </summary>
        private static bool Hold(GameObject prefab, GameObject look, Vector3 turn)
        {
            Transform leftHand = prefab.transform.Find("attach");
            if (leftHand == null)
            {
                return false;
            }

            foreach (Renderer renderer in leftHand.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null || renderer is ParticleSystemRenderer)
                {
                    continue;
                }

                MeshFilter mesh = renderer.GetComponent<MeshFilter>();
                // The renderer is destroyed before its MeshFilter, so that no renderer is left
                // without a mesh. Particle renderers are kept.
                Object.DestroyImmediate(renderer);
                if (mesh != null)
                {
                    Object.DestroyImmediate(mesh);
                }
            }

            GameObject model = Object.Instantiate(look, leftHand, false);
            model.name = look.name;
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.Euler(turn);
            model.transform.localScale = Vector3.one;
            foreach (Transform child in model.GetComponentsInChildren<Transform>(true))
            {
                child.gameObject.layer = leftHand.gameObject.layer;
            }

            return true;
        }

        /// <summary>
        /// Replaces the piece's worn parts with the model's `attach_` parts, and its ground model with the
        /// model's `attach` child. A part that does not fit the player is left out and logged.
        /// </summary>
        private static bool Skin(GameObject prefab, GameObject look, string id)
        {
            var parts = new List<Transform>();
            Transform ground = null;
            foreach (Transform transform in look.transform)
            {
                if (transform.name == "attach")
                {
                    ground = transform;
                }
                else if (transform.name.StartsWith(BonePart, StringComparison.Ordinal))
                {
                    parts.Add(transform);
                }
            }

            if (parts.Count == 0)
            {
                Plugin.Log.LogWarning("Vault gear: the model " + look.name + " for " + id +
                                      " has no attach_skin part rigged to the player and no attach_ part " +
                                      "for a bone, so it cannot be worn.");
                return false;
            }

            // A part that does not fit the player's body is left out one at a time and logged.
            VisEquipment body = Body();
            int bones = Bones(body);
            var kept = new List<Transform>();
            foreach (Transform part in parts)
            {
                string worry = Fits(part, body, bones);
                if (worry.Length > 0)
                {
                    Plugin.Log.LogWarning("Vault gear: " + id + " leaves out " + part.name + " of " + look.name +
                                          ": " + worry + ".");
                    if (part.name == SkinPart)
                    {
                        // A skin part that does not fit means the model cannot be worn at all.
                        return false;
                    }

                    continue;
                }

                kept.Add(part);
            }

            if (kept.Count == 0)
            {
                return false;
            }

            // The new parts take the layer of the slot's own skin part, read before it is removed.
            int layer = LayerOf(prefab);
            var previous = new List<GameObject>();
            foreach (Transform child in prefab.transform)
            {
                if (child.name.StartsWith(BonePart, StringComparison.Ordinal))
                {
                    previous.Add(child.gameObject);
                }
            }

            foreach (GameObject attach in previous)
            {
                Object.DestroyImmediate(attach);
            }

            foreach (Transform part in kept)
            {
                GameObject attach = Object.Instantiate(part.gameObject, prefab.transform, false);
                attach.name = part.name;
                // Each part is added inactive. This leaves it to the equipment code to turn on the
                // parts it uses when the piece is worn.
                attach.SetActive(false);
                Layer(attach, layer);
            }

            if (ground != null)
            {
                Ground(prefab, ground.gameObject);
            }

            return true;
        }

        /// <summary>
        /// Why a part does not fit the player, or nothing when it does. The skin part has to be rigged
        /// to the player's bone count, and a bone part has to name a bone of the player.
        /// </summary>
        internal static string Fits(Transform part, VisEquipment body, int bones)
        {
            if (part.name == SkinPart)
            {
                SkinnedMeshRenderer[] renderers = part.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                if (renderers.Length == 0)
                {
                    return "it has no SkinnedMeshRenderer";
                }

                foreach (SkinnedMeshRenderer renderer in renderers)
                {
                    Mesh mesh = renderer.sharedMesh;
                    if (mesh == null)
                    {
                        return "it has no mesh";
                    }

                    // A bone count of 0 means the player's body could not be read, and the bone
                    // check is then skipped.
                    if (bones > 0 && mesh.bindposes.Length != bones)
                    {
                        return "it is rigged to " + mesh.bindposes.Length + " bones and the player has " + bones;
                    }
                }

                return "";
            }

            string bone = part.name.Substring(BonePart.Length);
            if (bone.Length == 0 || bone.IndexOf(' ') >= 0)
            {
                return "its name must be " + SkinPart + ", or " + BonePart + " and a bone of the player";
            }

            // When the player's body is not available, every bone part is accepted without
            // checking.
            return body != null && Find(body.transform, bone) == null
                ? "the player has no bone called " + bone
                : "";
        }

        /// <summary>A bone of a body, found by name, or nothing.</summary>
        internal static Transform Find(Transform at, string name)
        {
            if (at.name == name)
            {
                return at;
            }

            foreach (Transform child in at)
            {
                Transform found = Find(child, name);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        /// <summary>The player prefab's equipment, or nothing.</summary>
        internal static VisEquipment Body()
        {
            GameObject player = ZNetScene.instance ? ZNetScene.instance.GetPrefab("Player") : null;
            if (player == null)
            {
                player = PrefabManager.Instance.GetPrefab("Player");
            }

            return player != null ? player.GetComponent<VisEquipment>() : null;
        }

        /// <summary>How many bones the player's skeleton has, which a skin part has to match exactly.</summary>
        private static int Bones(VisEquipment body)
        {
            // The count is stored once it has been read, because the player's skeleton does not
            // change. While no body can be read the value stays at -1, and it is tried again on
            // the next call.
            if (_bones <= 0 && body != null && body.m_bodyModel != null && body.m_bodyModel.bones != null)
            {
                _bones = body.m_bodyModel.bones.Length;
            }

            return _bones;
        }

        /// <summary>The layer of a piece's skin part, read before it is taken off, or else the prefab's own layer.</summary>
        private static int LayerOf(GameObject prefab)
        {
            Transform attach = prefab.transform.Find(SkinPart);
            return attach != null ? attach.gameObject.layer : prefab.layer;
        }

        /// <summary>Puts a whole object and all of its children on one layer.</summary>
        private static void Layer(GameObject made, int layer)
        {
            foreach (Transform child in made.GetComponentsInChildren<Transform>(true))
            {
                child.gameObject.layer = layer;
            }
        }

        /// <summary>
        /// Puts a ground model under the prefab's attach transform, in place of the renderers that were
        /// there. It is active and sits on the attach's layer.
        /// </summary>
        private static void Ground(GameObject prefab, GameObject look)
        {
            Transform placeholder = prefab.transform.Find("attach");
            if (placeholder == null)
            {
                return;
            }

            foreach (Renderer renderer in placeholder.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null || renderer is ParticleSystemRenderer)
                {
                    continue;
                }

                MeshFilter mesh = renderer.GetComponent<MeshFilter>();
                Object.DestroyImmediate(renderer);
                if (mesh != null)
                {
                    Object.DestroyImmediate(mesh);
                }
            }

            GameObject model = Object.Instantiate(look, placeholder, false);
            model.name = look.name + "_ground";
            model.SetActive(true);
            Layer(model, placeholder.gameObject.layer);
        }

        /// <summary>
        /// Resets the worn item hashes of every player who wears a changed slot, so that the model is
        /// rebuilt. A headless server skips this.
        /// </summary>
        private static void Refresh(HashSet<string> changing)
        {
            if (changing.Count == 0 || Headless)
            {
                return;
            }

            var hashes = new HashSet<int>();
            foreach (string name in changing)
            {
                // The hash has to be the same one the game stores for a worn item. That is why the
                // stable hash of the prefab name is used, and not string.GetHashCode.
                hashes.Add(name.GetStableHashCode());
            }

            foreach (Player player in Player.GetAllPlayers())
            {
                VisEquipment vis = player != null ? player.GetVisEquipment() : null;
                if (vis == null)
                {
                    continue;
                }

                Stir(HelmetHash, vis, hashes);
                Stir(ChestHash, vis, hashes);
                Stir(LegsHash, vis, hashes);
                Stir(CapeHash, vis, hashes);
                Stir(LeftHash, vis, hashes);
            }
        }

        /// <summary>Invalidates one worn item hash, so the next update builds the model again.</summary>
        private static void Stir(AccessTools.FieldRef<VisEquipment, int> field, VisEquipment vis,
            HashSet<int> hashes)
        {
            if (field != null && hashes.Contains(field(vis)))
            {
                // int.MinValue cannot equal any real item hash, so the next comparison always sees
                // a change and the model is rebuilt.
                field(vis) = int.MinValue;
            }
        }

        /// <summary>Takes the icon that was painted for the piece, if it has one.</summary>
        private static bool OwnIcon(ItemDrop.ItemData.SharedData shared, Gear gear)
        {
            if (string.IsNullOrEmpty(gear.Icon))
            {
                return false;
            }

            Sprite sprite = SupporterLegendaries.SpriteOf(gear.IconBundle, gear.Icon);
            if (sprite == null)
            {
                return false;
            }

            shared.m_icons = new[] { sprite };
            return true;
        }

        /// <summary>Draws the piece's icon from its prefab, at the isometric angle.</summary>
        private static bool Drawn(GameObject prefab, ItemDrop.ItemData.SharedData shared)
        {
            try
            {
                Sprite icon = RenderManager.Instance.Render(new RenderManager.RenderRequest(prefab)
                {
                    Rotation = RenderManager.IsometricRotation,
                    Width = 64,
                    Height = 64
                });

                if (icon == null)
                {
                    return false;
                }

                shared.m_icons = new[] { icon };
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Vault gear: could not draw an icon for " + prefab.name + ": " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Fills a slot's recipe in from the piece's numbers. If an item the recipe asks for is missing,
        /// the recipe gets no requirements.
        /// </summary>
        private static void Recipe(Gear gear)
        {
            Recipe recipe = gear.Kind.Recipes[gear.Slot];
            if (recipe == null)
            {
                return;
            }

            recipe.m_amount = gear.Amount;
            recipe.m_minStationLevel = gear.StationLevel;
            recipe.m_craftingStation = StationOf(gear.Station);
            recipe.m_repairStation = StationOf(gear.RepairAt);

            var requirements = new List<Piece.Requirement>();
            foreach (GearPart part in gear.Parts)
            {
                GameObject item = PrefabManager.Instance.GetPrefab(part.Item);
                ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                if (drop == null)
                {
                    Plugin.Log.LogWarning("Vault gear: " + gear.Id + " asks for " + part.Item +
                                          ", which is not an item in this game, so it cannot be crafted.");
                    // A single missing item clears every requirement. Open then keeps the recipe
                    // closed, because a recipe with no resources is never opened.
                    requirements.Clear();
                    break;
                }

                requirements.Add(new Piece.Requirement
                {
                    m_resItem = drop,
                    m_amount = part.Amount,
                    m_amountPerLevel = part.PerLevel,
                    m_recover = true
                });
            }

            recipe.m_resources = requirements.ToArray();
        }

        private static CraftingStation StationOf(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            GameObject station = PrefabManager.Instance.GetPrefab(name);
            return station != null ? station.GetComponent<CraftingStation>() : null;
        }

        private static void Close(GearKind kind, int slot)
        {
            Recipe recipe = kind.Recipes[slot];
            if (recipe != null)
            {
                recipe.m_enabled = false;
                recipe.m_resources = new Piece.Requirement[0];
            }
        }

        /// <summary>Opens the recipes of slots that hold gear, where crafting is on; closes the rest.</summary>
        private static void Open()
        {
            bool on = CraftingOn;
            foreach (GearKind kind in Kinds)
            {
                for (int slot = 1; slot <= kind.Count; slot++)
                {
                    Recipe recipe = kind.Recipes[slot];
                    if (recipe == null)
                    {
                        continue;
                    }

                    Gear gear = kind.Current[slot];
                    // A recipe opens only when crafting is on, the slot holds gear, a station was
                    // found, and there is at least one requirement.
                    recipe.m_enabled = on && gear != null && recipe.m_craftingStation != null &&
                                       recipe.m_resources != null && recipe.m_resources.Length > 0;
                }
            }
        }

        /// <summary>
        /// Takes the changing pieces off the local player and returns them, so they can be put back once
        /// they have been replaced.
        /// </summary>
        private static List<ItemDrop.ItemData> Undress(HashSet<string> changing)
        {
            var worn = new List<ItemDrop.ItemData>();
            Player player = Player.m_localPlayer;
            Inventory inventory = player != null ? player.GetInventory() : null;
            if (inventory == null || changing.Count == 0)
            {
                return worn;
            }

            foreach (ItemDrop.ItemData item in inventory.GetEquippedItems())
            {
                if (item != null && item.m_dropPrefab != null && changing.Contains(item.m_dropPrefab.name))
                {
                    worn.Add(item);
                }
            }

            foreach (ItemDrop.ItemData item in worn)
            {
                // The items are taken off after the loop over GetEquippedItems has finished, so
                // that loop never changes while it runs. No equip effects are triggered, so the
                // player sees no effect when a piece is reshaped.
                player.UnequipItem(item, triggerEquipEffects: false);
            }

            return worn;
        }

        /// <summary>Puts back the pieces that are still equipable and still in the inventory.</summary>
        private static void Redress(List<ItemDrop.ItemData> worn)
        {
            Player player = Player.m_localPlayer;
            Inventory inventory = player != null ? player.GetInventory() : null;
            if (inventory == null)
            {
                return;
            }

            foreach (ItemDrop.ItemData item in worn)
            {
                // A piece whose slot was emptied may no longer be equipable, or may have left the
                // inventory, so it is not put back.
                if (item != null && item.IsEquipable() && inventory.ContainsItem(item))
                {
                    player.EquipItem(item, triggerEquipEffects: false);
                }
            }
        }

        /// <summary>
        /// Clears the applied digest of every filled slot, so the next Apply shapes them all again.
        /// </summary>
        internal static void Forget()
        {
            foreach (GearKind kind in Kinds)
            {
                for (int slot = 1; slot <= kind.Count; slot++)
                {
                    if (kind.Current[slot] != null)
                    {
                        // An empty Applied never matches a new digest, so the next Apply marks
                        // every filled slot as changing.
                        kind.Current[slot].Applied = "";
                    }
                }
            }
        }
    }
}
