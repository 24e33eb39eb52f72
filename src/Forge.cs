/*
 * Keeps a fixed catalogue of materials and item designs, built once in the static constructor, and
 * turns a design plus one picked material per slot into a Profile. A Profile carries the summed
 * and clamped Mods and the vanilla base prefab. The picks travel with an item as a pipe-separated
 * string under Key in its custom data; Stamp and Sample write it, while Of and Parse read it back
 * through a cache. Costs, ApplyDamage, Worn and Tooltip all start from such a Profile, and most
 * lookups go through ObjectDB, so they return nothing until it is loaded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The forge: pick a design, seat materials in its slots. The materials change the
    /// item's numbers within fixed limits, and the picks are kept with the item so every
    /// client shows the same forged thing. The item sits on top of its matching vanilla
    /// tier: same stats, plus what the picks make.
    /// </summary>
    internal static class Forge
    {
        /// <summary>
        /// Key holds the encoded picks and ByKey the crafter's name, both in the item's custom
        /// data.
        /// </summary>
        internal const string Key = "MP_Forge";
        internal const string ByKey = "MP_ForgeBy";
        /// <summary>
        /// On treats an Enabled that has not been assigned yet as off.
        /// </summary>
        internal static Synced<bool> Enabled;
        internal static bool On => Enabled != null && Enabled.Value;

        // the mod's own steel and darksteel bars, used as head metals
        internal const string SteelPrefab = "MP_BarSteel";
        internal const string DarksteelPrefab = "MP_BarDarksteel";

        // a forged item can only ever beat the equal vanilla ones by this much and no more,
        // whatever the picks add
        internal const float DamageCap = 0.07f;
        internal const float ArmourCap = 0.07f;

        /// <summary>
        /// Materials serves lookups by prefab name, and Ordered keeps registration order, which is
        /// the order Choices offers materials in. A prefab registered twice would replace its
        /// dictionary entry but appear twice in Ordered.
        /// </summary>
        private static readonly Dictionary<string, Stuff> Materials =
            new Dictionary<string, Stuff>(StringComparer.Ordinal);
        private static readonly List<Stuff> Ordered = new List<Stuff>();
        /// <summary>
        /// DesignOf searches this list front to back, so the first design with a given key wins.
        /// </summary>
        internal static readonly List<Design> Designs = new List<Design>();
        /// <summary>
        /// Maps raw encoded strings to their parsed profile, including null for strings that failed
        /// to parse, so a bad string is also parsed only once.
        /// </summary>
        private static readonly Dictionary<string, Profile> Cache =
            new Dictionary<string, Profile>(StringComparer.Ordinal);

        /// <summary>
        /// Worn treats these accessors as possibly null: a null RightItem makes it return 0, and
        /// the other three are invoked with ?. so a missing one counts as an empty slot.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem =
            SafeAccess.FieldRef<Humanoid, ItemDrop.ItemData>("m_rightItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> ChestItem =
            SafeAccess.FieldRef<Humanoid, ItemDrop.ItemData>("m_chestItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LegItem =
            SafeAccess.FieldRef<Humanoid, ItemDrop.ItemData>("m_legItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HelmetItem =
            SafeAccess.FieldRef<Humanoid, ItemDrop.ItemData>("m_helmetItem");

        // vanilla recipe ingredients the forge's slots stand in for: wood, hide and resin
        // are left out of a forged piece's costs
        private static readonly HashSet<string> Replaced =
            new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Materials are registered before the designs and before the final loop, because that loop
        /// reads Ordered to fill Replaced.
        /// </summary>
        static Forge()
        {
            // metals, in tier order
            Metal("Bronze", 1, null,
                new Mods(),
                new Mods { Block = 0.06f, Durability = 0.05f, Weight = 0.05f });
            Metal("Iron", 2, null,
                new Mods(),
                new Mods { Block = 0.08f, Durability = 0.08f, Weight = 0.08f });
            // Steel names Iron as its Under metal: it maps to the same iron base pieces, and Costs
            // charges only three quarters of the head metal for it.
            Metal(SteelPrefab, 2, "Iron",
                new Mods { Damage = 0.06f, Durability = 0.2f, Weight = 0.05f, Armour = 0.04f },
                new Mods { Block = 0.1f, Durability = 0.12f, Weight = 0.06f });
            Metal("Silver", 3, null,
                new Mods(),
                new Mods { Damage = 0.02f, Block = 0.05f,
                           Element = HitData.DamageType.Spirit, ElementShare = 0.03f });
            Metal("BlackMetal", 4, null,
                new Mods(),
                new Mods { Block = 0.1f, Durability = 0.1f, Weight = 0.06f });
            Metal(DarksteelPrefab, 4, "BlackMetal",
                new Mods { Damage = 0.05f, Durability = 0.25f, Block = 0.1f, Weight = 0.05f,
                           Armour = 0.05f },
                new Mods { Block = 0.12f, Durability = 0.15f, Weight = 0.06f });
            Metal("Carapace", 5, null,
                new Mods(),
                new Mods { Block = 0.1f, Weight = -0.05f });
            Metal("FlametalNew", 6, null,
                new Mods(),
                new Mods { Damage = 0.02f, Durability = 0.1f, Block = 0.08f });

            // woods and bone
            Add("Wood", Kind.Wood, 1, new Mods());
            Add("FineWood", Kind.Wood, 2,
                new Mods { Damage = 0.01f, Durability = 0.05f, Stamina = -0.02f });
            Add("RoundLog", Kind.Wood, 2,
                new Mods { Durability = 0.1f, Weight = 0.05f, Block = 0.03f });
            Add("ElderBark", Kind.Wood, 3,
                new Mods { Damage = 0.02f, Durability = 0.1f, Stamina = -0.02f });
            Add("YggdrasilWood", Kind.Wood, 5,
                new Mods { Damage = 0.03f, Durability = 0.1f, Stamina = -0.05f,
                           Weight = -0.05f });
            Add("Blackwood", Kind.Wood, 6,
                new Mods { Damage = 0.04f, Durability = 0.15f, Stamina = -0.04f });
            Add("BoneFragments", Kind.Bone, 1,
                new Mods { Damage = 0.02f, Durability = -0.05f, Weight = -0.1f,
                           Stamina = -0.05f });

            // hides, pelts and thread
            Add("LeatherScraps", Kind.Hide, 1, new Mods());
            Add("DeerHide", Kind.Hide, 1,
                new Mods { Stamina = -0.03f, Movement = 0.01f, Armour = 0.02f });
            Add("TrollHide", Kind.Hide, 2,
                new Mods { Durability = 0.05f, Stamina = -0.03f, Block = 0.03f,
                           Armour = 0.04f, Movement = 0.01f });
            Add("WolfPelt", Kind.Hide, 3,
                new Mods { Damage = 0.01f, Stamina = -0.04f, Armour = 0.05f });
            Add("LoxPelt", Kind.Hide, 4,
                new Mods { Durability = 0.1f, Block = 0.06f, Weight = 0.05f,
                           Armour = 0.07f });
            Add("LinenThread", Kind.Hide, 4,
                new Mods { Stamina = -0.06f, Weight = -0.05f, Armour = 0.05f,
                           Movement = 0.02f });
            Add("AskHide", Kind.Hide, 6,
                new Mods { Damage = 0.02f, Stamina = -0.06f, Armour = 0.06f,
                           Movement = 0.02f });

            // boss trophies, each with its boss' theme
            Boss("MP_MosskinTrophy", "mosskin",
                new Mods { Durability = 0.1f,
                           Element = HitData.DamageType.Poison, ElementShare = 0.05f });
            Boss("MP_VordrTrophy", "vordr",
                new Mods { Stamina = -0.03f,
                           Element = HitData.DamageType.Frost, ElementShare = 0.05f });
            Boss("MP_GravejarlTrophy", "gravejarl",
                new Mods { Block = 0.05f,
                           Element = HitData.DamageType.Spirit, ElementShare = 0.05f });
            Boss("MP_UlfarrTrophy", "ulfarr",
                new Mods { Stamina = -0.1f, Weight = -0.1f, Movement = 0.01f });
            Boss("MP_BokrTrophy", "bokr",
                new Mods { Durability = 0.25f, Block = 0.12f, Weight = 0.1f });
            Boss("MP_ThognTrophy", "thogn",
                new Mods { Element = HitData.DamageType.Lightning, ElementShare = 0.05f });
            Boss("MP_RedOneTrophy", "redone",
                new Mods { Damage = 0.02f, Element = HitData.DamageType.Fire, ElementShare = 0.04f });
            Boss("MP_HraevengrTrophy", "hraevengr",
                new Mods { Damage = 0.03f, Stamina = -0.03f,
                           Element = HitData.DamageType.Spirit, ElementShare = 0.03f });

            // These arrays say which kinds each fitted slot accepts; a sword's guard, for example,
            // takes a metal, a hide or a boss trophy.
            Kind[] metal = { Kind.Metal, Kind.Hide, Kind.Boss };
            Kind[] wood = { Kind.Wood, Kind.Bone, Kind.Hide };
            Kind[] haft = { Kind.Wood, Kind.Bone };
            Kind[] binding = { Kind.Hide, Kind.Metal, Kind.Boss };

            // weapons: a metal head and two fitted parts, weapons bench

            Weapon("sword", Bench.Weapons, Head("blade", new[] { Kind.Metal }),
                Part("guard", metal, 2), Part("grip", wood, 2),
                Bases("Bronze", "SwordBronze", "Iron", "SwordIron",
                    SteelPrefab, "SwordIron", "Silver", "SwordSilver",
                    "BlackMetal", "SwordBlackmetal", DarksteelPrefab, "SwordBlackmetal",
                    "FlametalNew", "SwordNiedhogg"));
            Weapon("axe", Bench.Weapons, Head("axehead", new[] { Kind.Metal }),
                Part("haft", haft, 4), Part("binding", binding, 2),
                Bases("Bronze", "AxeBronze", "Iron", "AxeIron",
                    SteelPrefab, "AxeIron",
                    "BlackMetal", "AxeBlackMetal", DarksteelPrefab, "AxeBlackMetal",
                    "FlametalNew", "AxeBerzerkr"));
            Weapon("mace", Bench.Weapons, Head("macehead", new[] { Kind.Metal }),
                Part("haft", haft, 4), Part("binding", binding, 2),
                Bases("Bronze", "MaceBronze", "Iron", "MaceIron",
                    SteelPrefab, "MaceIron",
                    "Silver", "MaceSilver", "BlackMetal", "MaceNeedle",
                    DarksteelPrefab, "MaceNeedle", "FlametalNew", "MaceEldner"));
            Weapon("spear", Bench.Weapons, Head("point", new[] { Kind.Metal }),
                Part("shaft", haft, 6), Part("binding", binding, 2),
                Bases("Bronze", "SpearBronze", "Iron", "SpearElderbark",
                    SteelPrefab, "SpearElderbark",
                    "Silver", "SpearWolfFang", "Carapace", "SpearCarapace",
                    "FlametalNew", "SpearSplitner"));
            // bows: limbs of wood or metal, a grip and the string, on the carpenter bench
            Designs.Add(new Design
            {
                Key = "bow", Bench = Bench.Carpenter, Bow = true,
                Slots = new[] {
                    Head("limbs", new[] { Kind.Wood, Kind.Metal }),
                    Part("bowgrip", new[] { Kind.Hide, Kind.Boss }, 2),
                    Part("string", new[] { Kind.Hide }, 4)
                },
                Bases = Bases("Wood", "Bow", "FineWood", "BowFineWood",
                    "ElderBark", "BowHuntsman", "Silver", "BowDraugrFang",
                    "YggdrasilWood", "BowSpineSnap", "Blackwood", "BowAshlands")
            });

            // armour: plates over padding, on the armour bench
            Armour("chest", Bases("Bronze", "ArmorBronzeChest", "Iron", "ArmorIronChest",
                SteelPrefab, "ArmorIronChest", "Silver", "ArmorWolfChest",
                "BlackMetal", "ArmorPaddedCuirass", DarksteelPrefab, "ArmorPaddedCuirass",
                "Carapace", "ArmorCarapaceChest", "FlametalNew", "ArmorFlametalChest"));
            Armour("legs", Bases("Bronze", "ArmorBronzeLegs", "Iron", "ArmorIronLegs",
                SteelPrefab, "ArmorIronLegs", "Silver", "ArmorWolfLegs",
                "BlackMetal", "ArmorPaddedGreaves", DarksteelPrefab, "ArmorPaddedGreaves",
                "Carapace", "ArmorCarapaceLegs", "FlametalNew", "ArmorFlametalLegs"));
            Armour("helmet", Bases("Bronze", "HelmetBronze", "Iron", "HelmetIron",
                SteelPrefab, "HelmetIron", "Silver", "HelmetDrake",
                "BlackMetal", "HelmetPadded", DarksteelPrefab, "HelmetPadded",
                "Carapace", "HelmetCarapace", "FlametalNew", "HelmetFlametal"));

            // Every wood and hide prefab plus Resin is left out of a forged piece's vanilla
            // ingredients; bone and metal ingredients are kept.
            foreach (Stuff material in Ordered)
            {
                if (material.Kind == Kind.Wood || material.Kind == Kind.Hide)
                {
                    Replaced.Add(material.Prefab);
                }
            }
            Replaced.Add("Resin");
        }

        /// <summary>
        /// under names the vanilla metal whose base pieces this metal shares, or null for a vanilla
        /// metal itself.
        /// </summary>
        private static void Metal(string prefab, int tier, string under, Mods head, Mods fit)
        {
            Stuff material = new Stuff
            {
                Prefab = prefab, Kind = Kind.Metal, Tier = tier, Under = under,
                Head = head, Fit = fit
            };
            Materials[prefab] = material;
            Ordered.Add(material);
        }

        /// <summary>
        /// Non-metal materials always get blank head mods, so only their fit mods ever count.
        /// </summary>
        private static void Add(string prefab, Kind kind, int tier, Mods fit)
        {
            Stuff material = new Stuff
            {
                Prefab = prefab, Kind = kind, Tier = tier, Head = new Mods(), Fit = fit
            };
            Materials[prefab] = material;
            Ordered.Add(material);
        }

        /// <summary>
        /// The tier is fixed at 3 whatever the boss, so a trophy never changes LevelFor; it could
        /// only matter as a head, and no head slot takes Kind.Boss.
        /// </summary>
        private static void Boss(string prefab, string theme, Mods fit)
        {
            Stuff material = new Stuff
            {
                Prefab = prefab, Kind = Kind.Boss, Tier = 3, Head = new Mods(), Fit = fit,
                Theme = theme
            };
            Materials[prefab] = material;
            Ordered.Add(material);
        }

        private static Slot Head(string key, Kind[] takes) =>
            new Slot { Key = key, Takes = takes, Head = true };

        private static Slot Part(string key, Kind[] takes, int amount) =>
            new Slot { Key = key, Takes = takes, Amount = amount };

        /// <summary>
        /// Reads pairs as key then value; a trailing odd element is ignored and a repeated key
        /// keeps its last value. For example ("Bronze","SwordBronze","Iron","SwordIron") gives
        /// Bronze→SwordBronze and Iron→SwordIron.
        /// </summary>
        private static Dictionary<string, string> Bases(params string[] pairs)
        {
            Dictionary<string, string> bases =
                new Dictionary<string, string>(StringComparer.Ordinal);
            for (int i = 0; i + 1 < pairs.Length; i += 2) bases[pairs[i]] = pairs[i + 1];
            return bases;
        }

        /// <summary>
        /// The head slot goes first, because Build, Costs and TierOf all read picks[0] as the head.
        /// </summary>
        private static void Weapon(string key, Bench bench, Slot head, Slot second,
            Slot third, Dictionary<string, string> bases)
        {
            Designs.Add(new Design
            {
                Key = key, Bench = bench,
                Slots = new[] { head, second, third }, Bases = bases
            });
        }

        // every armour piece has the same plates and padding slots
        private static void Armour(string key, Dictionary<string, string> bases) =>
            Designs.Add(new Design
            {
                Key = key, Bench = Bench.Armour, Armour = true,
                Slots = new[] { Head("plates", new[] { Kind.Metal }),
                                Part("padding", new[] { Kind.Hide }, 4) },
                Bases = bases
            });

        /// <summary>
        /// Returns null for an unknown key, which makes Parse reject the whole string.
        /// </summary>
        internal static Design DesignOf(string key)
        {
            foreach (Design design in Designs) if (design.Key == key) return design;
            return null;
        }

        /// <summary>
        /// Null or unknown prefabs give null, which Build then rejects.
        /// </summary>
        internal static Stuff MaterialOf(string prefab) =>
            prefab != null && Materials.TryGetValue(prefab, out Stuff material) ? material : null;

        /// <summary>
        /// Null when ObjectDB is not loaded, the name is null, no such prefab exists or it has no
        /// ItemDrop.
        /// </summary>
        internal static ItemDrop PrefabItem(string prefab)
        {
            GameObject prefabObject = ObjectDB.instance != null && prefab != null
                ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            return prefabObject != null ? prefabObject.GetComponent<ItemDrop>() : null;
        }

        internal static string SharedName(string prefab)
        {
            ItemDrop item = PrefabItem(prefab);
            return item != null ? item.m_itemData.m_shared.m_name : null;
        }

        /// <summary>
        /// Falls back to the raw prefab name when the item is not found, and localises only once
        /// Localization exists.
        /// </summary>
        internal static string Shown(string prefab)
        {
            string name = SharedName(prefab) ?? prefab;
            return Localization.instance != null ? Localization.instance.Localize(name) : name;
        }

        // the materials that fit a slot of a design and whose pick and base both exist
        internal static List<Stuff> Choices(Design design, int slot)
        {
            List<Stuff> choices = new List<Stuff>();
            // An out-of-range slot or a null design yields an empty list rather than an error.
            if (design == null || slot < 0 || slot >= design.Slots.Length) return choices;
            Slot target = design.Slots[slot];
            foreach (Stuff material in Ordered)
            {
                // A material must be of a kind the slot takes and be loaded; for a head slot the
                // design must also map it to a base prefab that is loaded.
                if (Array.IndexOf(target.Takes, material.Kind) < 0) continue;
                if (PrefabItem(material.Prefab) == null) continue;
                if (target.Head && (!design.Bases.TryGetValue(material.Prefab,
                    out string basePrefab) || PrefabItem(basePrefab) == null)) continue;
                choices.Add(material);
            }
            return choices;
        }

        // the tier of the head pick, 1 when there is none
        internal static int TierOf(Profile profile) =>
            profile == null || profile.Picks == null || profile.Picks.Length == 0
            || profile.Picks[0] == null ? 1 : profile.Picks[0].Tier;

        // the quality level: 2 from head tier 3 up, else 1
        internal static int LevelFor(Profile profile) => TierOf(profile) >= 3 ? 2 : 1;

        // what a forged piece costs
        internal static List<Cost> Costs(Profile profile)
        {
            // Assumes a profile from Build, whose picks are all non-null and whose head is
            // Picks[0].
            List<Cost> costs = new List<Cost>();
            if (profile == null) return costs;
            Recipe recipe = VanillaRecipe(profile.Base);
            Stuff first = profile.Picks[0];
            // For a steel sword (base SwordIron) this is "Iron", so the vanilla iron amount
            // becomes the head amount and iron itself is not added again.
            string canonical = Canonical(profile.Design, profile.Base);
            // the head metal's amount comes from the vanilla recipe where it has one; the
            // other vanilla ingredients stay unless the forge's slots replace them
            int core = profile.Design.Bow ? 10
                : profile.Design.Armour ? 10 : 12;
            if (recipe != null && recipe.m_resources != null)
            {
                // Null or non-positive ingredients are skipped; the canonical metal sets core, and
                // anything not in Replaced is kept at its vanilla amount.
                foreach (Piece.Requirement requirement in recipe.m_resources)
                {
                    if (requirement == null || requirement.m_resItem == null ||
                        requirement.m_amount <= 0) continue;
                    string prefab = requirement.m_resItem.gameObject.name;
                    if (prefab == canonical) core = requirement.m_amount;
                    else if (!Replaced.Contains(prefab)) Add(costs, prefab, requirement.m_amount);
                }
            }
            // Under metals pay three quarters, rounded up, never below one: 20 iron becomes 15
            // steel, and the default 12 becomes 9.
            if (first.Under != null) core = Mathf.Max(1, Mathf.CeilToInt(core * 0.75f));
            Add(costs, first.Prefab, core);
            // Fitted slots cost their slot amount, and a boss trophy always costs one; a metal
            // never costs less than one.
            for (int i = 1; i < profile.Picks.Length; i++)
            {
                Stuff pick = profile.Picks[i];
                int amount = pick.Kind == Kind.Boss ? 1 : profile.Design.Slots[i].Amount;
                if (pick.Kind == Kind.Metal) amount = Mathf.Max(1, amount);
                // Add merges repeats, so an Iron blade with an Iron guard shows one Iron line
                // holding the head amount plus two.
                Add(costs, pick.Prefab, amount);
            }
            return costs;
        }

        // the vanilla metal behind a base piece, null when there is none
        private static string Canonical(Design design, string basePrefab)
        {
            foreach (KeyValuePair<string, string> pair in design.Bases)
            {
                if (pair.Value != basePrefab) continue;
                Stuff material = MaterialOf(pair.Key);
                if (material != null && material.Under == null) return pair.Key;
            }
            return null;
        }

        /// <summary>
        /// Adds to an existing line for the same prefab instead of listing it twice.
        /// </summary>
        private static void Add(List<Cost> costs, string prefab, int amount)
        {
            foreach (Cost cost in costs)
            {
                if (cost.Prefab == prefab) { cost.Amount += amount; return; }
            }
            costs.Add(new Cost { Prefab = prefab, Amount = amount });
        }

        // the vanilla single recipe for a base piece
        internal static Recipe VanillaRecipe(string prefab)
        {
            if (PrefabItem(prefab) == null || ObjectDB.instance == null) return null;
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            {
                if (recipe != null && recipe.m_item != null &&
                    recipe.m_item.gameObject.name == prefab && recipe.m_amount == 1)
                {
                    return recipe;
                }
            }
            return null;
        }

        // put the picks and the maker on the item and repair it fully
        internal static void Stamp(ItemDrop.ItemData item, Profile profile, string crafter)
        {
            if (item == null || profile == null) return;
            item.m_customData[Key] = Encode(profile.Design, profile.Picks);
            if (!string.IsNullOrEmpty(crafter)) item.m_customData[ByKey] = crafter;
            item.m_durability = item.GetMaxDurability();
            LootMarks.Touch();
        }

        /// <summary>
        /// Produces "1|design|pick|…" with one field per pick and an empty field for a null pick,
        /// for example "1|sword|Bronze|TrollHide|FineWood"; Parse accepts only the leading "1".
        /// </summary>
        internal static string Encode(Design design, Stuff[] picks)
        {
            StringBuilder text = new StringBuilder("1|").Append(design.Key);
            foreach (Stuff pick in picks) text.Append('|').Append(pick != null ? pick.Prefab : "");
            return text.ToString();
        }

        /// <summary>
        /// Returns null for a null design or picks, a wrong pick count, a null pick or a kind the
        /// slot does not take. Head slots add the pick's head mods and the others its fit mods, and
        /// the base comes from the head pick. The picks array is kept as given, not copied.
        /// </summary>
        internal static Profile Build(Design design, Stuff[] picks)
        {
            if (design == null || picks == null || picks.Length != design.Slots.Length) return null;
            Mods total = new Mods();
            for (int i = 0; i < picks.Length; i++)
            {
                Stuff pick = picks[i];
                if (pick == null || Array.IndexOf(design.Slots[i].Takes, pick.Kind) < 0) return null;
                total = total.Plus(design.Slots[i].Head ? pick.Head : pick.Fit);
            }
            if (!design.Bases.TryGetValue(picks[0].Prefab, out string basePrefab)) return null;
            Clamp(total, design);
            return new Profile { Design = design, Picks = picks, Total = total, Base = basePrefab };
        }

        // the gain is capped: a forged weapon can beat the equal vanilla one by DamageCap,
        // shared between damage and element, armour by ArmourCap. Armour takes no offence,
        // stamina or block; weapons no armour or movement; bows no block.
        private static void Clamp(Mods total, Design design)
        {
            // Each stat is held to its own range before the shared damage budget is applied;
            // Armour can never go below zero.
            total.Durability = Mathf.Clamp(total.Durability, -0.2f, 0.4f);
            total.Weight = Mathf.Clamp(total.Weight, -0.25f, 0.25f);
            total.Stamina = Mathf.Clamp(total.Stamina, -0.15f, 0.15f);
            total.Block = Mathf.Clamp(total.Block, -0.1f, 0.25f);
            total.Movement = Mathf.Clamp(total.Movement, -0.05f, 0.04f);
            total.Armour = Mathf.Clamp(total.Armour, 0f, ArmourCap);
            total.Damage = Mathf.Max(0f, total.Damage);
            total.ElementShare = Mathf.Max(0f, total.ElementShare);
            // the damage budget, shared between the blow itself and the element riding along
            float spend = total.Damage + total.ElementShare;
            // Damage and element shrink by the same ratio. A darksteel blade (0.05), a red-one
            // guard (0.02 damage, 0.04 fire) and a blackwood grip (0.04) spend 0.15, so the shrink
            // is 0.07/0.15 ≈ 0.467, giving about 0.051 damage and 0.019 fire.
            if (spend > DamageCap)
            {
                float shrink = DamageCap / spend;
                total.Damage *= shrink;
                total.ElementShare *= shrink;
            }
            // This runs after the budget, so for armour the budget step has no lasting effect.
            if (design.Armour)
            {
                total.Damage = total.ElementShare = 0f;
                total.Stamina = 0f; total.Block = 0f;
            }
            else total.Armour = total.Movement = 0f;
            if (design.Bow) total.Block = 0f;
        }

        /// <summary>
        /// Parsed profiles are shared through the cache by every item carrying the same string, so
        /// their fields must not be changed.
        /// </summary>
        internal static Profile Parse(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return null;
            if (Cache.TryGetValue(raw, out Profile cached)) return cached;
            Profile profile = null;
            string[] text = raw.Split('|');
            // A string parses only with version "1", a known design and exactly two fields plus
            // one per slot; unknown material names become null and Build then rejects them.
            if (text.Length >= 3 && text[0] == "1")
            {
                Design design = DesignOf(text[1]);
                if (design != null && text.Length == 2 + design.Slots.Length)
                {
                    Stuff[] picks = new Stuff[design.Slots.Length];
                    for (int i = 0; i < picks.Length; i++) picks[i] = MaterialOf(text[2 + i]);
                    profile = Build(design, picks);
                }
            }
            // Once the cache holds more than 512 entries it is emptied entirely rather than
            // trimmed.
            if (Cache.Count > 512) Cache.Clear();
            Cache[raw] = profile;
            return profile;
        }

        /// <summary>
        /// Null for a null item, empty or missing custom data, or no forge entry.
        /// </summary>
        internal static Profile Of(ItemDrop.ItemData item) =>
            item != null && item.m_customData != null && item.m_customData.Count > 0
            && item.m_customData.TryGetValue(Key, out string raw) ? Parse(raw) : null;

        internal static bool Is(ItemDrop.ItemData item) => Of(item) != null;

        // a fresh copy of the base item, carrying the picks unless plain
        internal static ItemDrop.ItemData Sample(Profile profile, bool plain)
        {
            ItemDrop prefab = profile != null ? PrefabItem(profile.Base) : null;
            if (prefab == null) return null;
            ItemDrop.ItemData item = prefab.m_itemData.Clone();
            item.m_quality = 1;
            item.m_stack = 1;
            item.m_customData = new Dictionary<string, string>();
            if (!plain) item.m_customData[Key] = Encode(profile.Design, profile.Picks);
            return item;
        }

        // scale the damage, then add the element as a share of the physical damage
        internal static void ApplyDamage(Profile profile, ref HitData.DamageTypes damage)
        {
            Mods total = profile.Total;
            float physical = damage.GetTotalPhysicalDamage();
            if (total.Damage > 0f) damage.Modify(1f + total.Damage);
            if (total.ElementShare > 0f && physical > 0f)
            {
                float share = physical * total.ElementShare;
                // An element outside these five cases adds nothing.
                switch (total.Element)
                {
                    case HitData.DamageType.Fire: damage.m_fire += share; break;
                    case HitData.DamageType.Frost: damage.m_frost += share; break;
                    case HitData.DamageType.Lightning: damage.m_lightning += share; break;
                    case HitData.DamageType.Poison: damage.m_poison += share; break;
                    case HitData.DamageType.Spirit: damage.m_spirit += share; break;
                }
            }
        }

        // the movement bonus of the worn forged armour, or the stamina mod of the held weapon
        internal static float Worn(Player player, bool movement)
        {
            if (player == null || RightItem == null) return 0f;
            if (movement)
            {
                return WornMove(ChestItem?.Invoke(player)) + WornMove(LegItem?.Invoke(player))
                    + WornMove(HelmetItem?.Invoke(player));
            }
            Profile profile = Of(RightItem(player));
            return profile != null && !profile.Design.Bow ? profile.Total.Stamina : 0f;
        }

        /// <summary>
        /// A positive bonus only cancels the piece's own vanilla slowdown: Movement 0.04 on a piece
        /// with modifier -0.02 gives 0.02, and one with no slowdown gives 0. A negative Movement
        /// passes through unchanged.
        /// </summary>
        private static float WornMove(ItemDrop.ItemData item)
        {
            Profile profile = Of(item);
            return profile == null ? 0f
                : Mathf.Min(profile.Total.Movement, Mathf.Max(0f, -item.m_shared.m_movementModifier));
        }

        /// <summary>
        /// Builds the localisation key from the slot key, such as forge_slot_guard.
        /// </summary>
        internal static string PartName(string slotKey) => Loc.T("forge_slot_" + slotKey);

        internal static string DesignName(Design design) => Loc.T("forge_kind_" + design.Key);

        /// <summary>
        /// Does nothing for unforged items; otherwise adds a title, one line per slot with the
        /// material's shown name and any boss theme, and the maker when one is stored.
        /// </summary>
        internal static void Tooltip(ItemDrop.ItemData item, StringBuilder text)
        {
            Profile profile = Of(item);
            if (profile == null) return;
            text.Append("\n\n<color=#ffd24a>").Append(Loc.T("forge_tip_title")).Append("</color>");
            for (int i = 0; i < profile.Picks.Length; i++)
            {
                text.Append('\n').Append(PartName(profile.Design.Slots[i].Key))
                    .Append(": <color=orange>").Append(Shown(profile.Picks[i].Prefab))
                    .Append("</color>");
                // boss pieces show their theme
                if (profile.Picks[i].Theme != null)
                    text.Append(" <color=#9fdc6a>").Append(Loc.T("forge_theme_" + profile.Picks[i].Theme))
                        .Append("</color>");
            }
            // the maker, when one was stamped
            if (item.m_customData.TryGetValue(ByKey, out string crafter) && !string.IsNullOrEmpty(crafter))
                text.Append("\n<color=#a8a090>").Append(Loc.T("forge_tip_by", crafter)).Append("</color>");
        }

        /// <summary>
        /// Rounds to whole percent with a plus only above zero: 0.07 gives "+7%", -0.02 gives "-2%"
        /// and 0.004 gives "0%".
        /// </summary>
        internal static string Percent(float value)
        {
            int number = Mathf.RoundToInt(value * 100f);
            return (number > 0 ? "+" : "")
                + number.ToString(CultureInfo.InvariantCulture) + "%";
        }

        internal enum Kind { Metal, Wood, Hide, Bone, Boss }
        internal enum Bench { Weapons, Armour, Carpenter }

        // what a material adds to the numbers of the item it forges
        internal sealed class Mods
        {
            /// <summary>
            /// Fractions of the base value, such as 0.05 for five percent; Block, Weight and the
            /// rest are summed by Plus and bounded by Clamp.
            /// </summary>
            internal float Damage, Durability, Weight, Stamina, Block, Armour, Movement;
            internal HitData.DamageType Element;
            internal float ElementShare;

            /// <summary>
            /// Numbers are summed, but an element is not: a positive share in other replaces the
            /// element and keeps the larger share, so 0.03 spirit followed by 0.04 fire gives 0.04
            /// fire.
            /// </summary>
            internal Mods Plus(Mods other)
            {
                Mods result = new Mods
                {
                    Damage = Damage + other.Damage,
                    Durability = Durability + other.Durability,
                    Weight = Weight + other.Weight,
                    Stamina = Stamina + other.Stamina,
                    Block = Block + other.Block,
                    Armour = Armour + other.Armour,
                    Movement = Movement + other.Movement,
                    Element = Element, ElementShare = ElementShare
                };
                if (other.ElementShare > 0f)
                {
                    result.Element = other.Element;
                    result.ElementShare = Mathf.Max(ElementShare, other.ElementShare);
                }
                return result;
            }
        }

        /// <summary>
        /// Head mods apply when the material sits in a head slot and Fit mods in any other slot.
        /// </summary>
        internal sealed class Stuff
        {
            internal string Prefab;
            internal Kind Kind;
            internal int Tier;
            internal string Under;       // the vanilla metal it stands in for
            internal string Theme;       // boss pieces: what kind of fight it smells of
            internal Mods Head = new Mods();
            internal Mods Fit = new Mods();
        }

        /// <summary>
        /// Amount is the cost of a fitted slot; a head slot's amount comes from Costs instead.
        /// </summary>
        internal sealed class Slot
        {
            internal string Key;
            internal Kind[] Takes;
            internal int Amount;
            internal bool Head;          // uses the material's head mods instead of its fit mods
        }

        /// <summary>
        /// Bases maps a head material's prefab to the vanilla item the forged piece is built on.
        /// </summary>
        internal sealed class Design
        {
            internal string Key;
            internal Bench Bench;
            internal bool Armour, Bow;
            internal Slot[] Slots;
            internal Dictionary<string, string> Bases;
        }

        /// <summary>
        /// Total is already clamped, and Base is the vanilla prefab chosen by the head pick.
        /// </summary>
        internal sealed class Profile
        {
            internal Design Design;
            internal Stuff[] Picks;
            internal Mods Total;
            internal string Base;
        }

        /// <summary>
        /// One ingredient line: a prefab name and how many of it the forged piece needs.
        /// </summary>
        internal sealed class Cost
        {
            internal string Prefab;
            internal int Amount;
        }
    }
}
