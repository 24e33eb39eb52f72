/*
 * Registers the focus runes as new items cloned from an existing prefab, each with a recipe at the
 * enchanting table. Register fills Made with their recipes and Built with the runes that were
 * added, and every later query reads those lists, so nothing is found before Register has run.
 * Apply then keeps each recipe switched on or off to match On, both when synced settings change
 * and once items are registered. Look, Carried and Spend go through Enchanting to find and use up
 * the runes a player holds.
 */
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Focus runes, built at the enchanting table.
    ///
    /// Each rune is tied to one spell and costs runestones plus
    /// one ingredient of its own.
    /// </summary>
    internal static class FocusRunes
    {
        /// <summary>Off hides the focus rune recipes.</summary>
        internal static Synced<bool> Enabled;

        /// <summary>Runestones per rune.</summary>
        internal static Synced<int> StoneCost;

        /// <summary>Whether the focus rune recipes are available.</summary>
        internal static bool On
        {
            // All three other features and this switch must be on; an Enabled that was never
            // created counts as off.
            get { return Enchanting.On && LootRarity.On && SpellMarks.On && Enabled != null && Enabled.Value; }
        }

        private static int Stones
        {
            // With no setting the cost is 8; otherwise it is held to 1 through 99, so a setting of
            // 0 costs 1 and 150 costs 99.
            get { return StoneCost == null ? 8 : Mathf.Clamp(StoneCost.Value, 1, 99); }
        }

        /// <summary>The localised name of the rune that casts a spell, or "".</summary>
        internal static string NameOf(int spell)
        {
            // Searches All rather than Built, so a rune that failed to register still has a name;
            // an unknown spell number gives "".
            foreach (Cut c in All)
                if (c.Spell == spell)
                    return Loc.Token("rune_" + c.Token + "_name");
            return "";
        }

        private static string FirstBase()
        {
            // Bases are tried in order, and the first prefab the game has becomes the clone base
            // for every rune.
            foreach (string b in Bases)
                if (PrefabManager.Instance.GetPrefab(b) != null) return b;

            return null;
        }

        internal static void Register()
        {
            // Without settings no rune is registered, so Made and Built stay empty.
            if (Enabled == null) return;

            string baseItem = FirstBase();
            if (baseItem == null)
            {
                Plugin.Log.LogWarning("Could not find a stone to build the focus runes from, so no focus rune will be available. Enchanting is unaffected.");
                return;
            }

            foreach (Cut c in All)
            {
                // A missing ingredient skips only this rune; the loop goes on to the next.
                if (PrefabManager.Instance.GetPrefab(c.Ingredient) == null)
                {
                    Plugin.Log.LogWarning("This game has no " + c.Ingredient + ", so the " + c.Token + " focus rune cannot be made. Every other rune is unaffected.");
                    continue;
                }

                ItemConfig cfg = new ItemConfig();
                // Name and description stay as localisation tokens, and Look and Carried match
                // inventory items by that same token.
                cfg.Name = Loc.Token("rune_" + c.Token + "_name");
                cfg.Description = Loc.Token("rune_" + c.Token + "_desc");
                cfg.CraftingStation = "MP_EnchantTable";
                cfg.Amount = 1;
                cfg.Requirements = new[]
                {
                    new RequirementConfig() { Item = "MP_Runestone", Amount = Stones },
                    new RequirementConfig() { Item = c.Ingredient, Amount = c.Amount }
                };

                Sprite icon = Art.Sprite(c.Prefab);
                // Without a sprite of its own, cfg.Icon is left unset.
                if (icon != null) cfg.Icon = icon;

                CustomItem rune = new CustomItem(c.Prefab, baseItem, cfg);
                // A rune that fails here is added to neither Made nor Built.
                if (!ItemManager.Instance.AddItem(rune))
                {
                    Plugin.Log.LogWarning("The " + c.Token + " focus rune could not be added to the game.");
                    continue;
                }

                // A rune is counted in Built even when it has no recipe to record.
                if (rune.Recipe != null && rune.Recipe.Recipe != null) Made.Add(rune.Recipe.Recipe);
                Built.Add(c);
            }

            // With nothing built, Apply is never hooked up, and Missing returns an empty list.
            if (Built.Count == 0) return;

            ConfigSync.Changed += Apply;
            ItemManager.OnItemsRegistered += Apply;
            // Subscribing covers later changes; this call sets the recipes' state now.
            Apply();
            Plugin.Log.LogInfo("Registered " + Built.Count + " focus runes at the enchanting table.");
        }

        /// <summary>Enables or disables the recipes to match the settings.</summary>
        internal static void Apply()
        {
            // On is read once and then applied to every recorded recipe.
            bool on = On;
            foreach (Recipe r in Made)
                if (r != null) r.m_enabled = on;
        }

        /// <summary>Whether the player can make any of the focus runes.</summary>
        internal static bool CanMakeAny(Player player)
        {
            // When the feature is off, recipes count as unmakeable even if Enchanting would allow
            // them.
            if (!On) return false;
            foreach (Recipe r in Made)
                if (Enchanting.CanMake(player, r)) return true;
            return false;
        }

        /// <summary>What hides the recipe, in the player's own words.</summary>
        internal static List<string> Missing()
        {
            List<string> missing = new List<string>();
            if (Built.Count == 0) return missing;
            // With enchanting off, nothing is listed here.
            if (!Enchanting.On) return missing;
            if (!LootRarity.On) missing.Add(Loc.T("fgrp_loot_rarity"));
            if (!SpellMarks.On) missing.Add(Loc.T("fgrp_spell_marks"));
            if (Enabled == null || !Enabled.Value) missing.Add(Loc.T("fgrp_focus_runes"));

            return missing;
        }

        /// <summary>
        /// The focus rune you are carrying, and the spell it casts.
        ///
        /// Runes in the inventory are counted first; only with none
        /// there are stored runes counted. With more than one kind,
        /// it lists them all and picks no spell.
        /// </summary>
        internal static bool Look(Player player, out int spell, out string carried, out int kinds)
        {
            spell = -1;
            carried = "";
            kinds = 0;

            if (player == null) return false;
            Inventory inv = player.GetInventory();
            if (inv == null) return false;

            // If any rune is in the inventory, stored runes are ignored entirely: one ember in the
            // bag and frost in storage gives one kind, ember.
            bool anyEarned = false;
            foreach (Cut c in Built)
                if (inv.CountItems(Loc.Token("rune_" + c.Token + "_name")) > 0) { anyEarned = true; break; }

            List<string> names = new List<string>();
            foreach (Cut c in Built)
            {
                string name = Loc.Token("rune_" + c.Token + "_name");
                // Only one source is counted for every kind, chosen by anyEarned above.
                int held = anyEarned ? inv.CountItems(name) : Enchanting.Stored(player, name);
                if (held <= 0) continue;

                kinds++;
                names.Add(Localization.instance.Localize(name));
                // The first kind found, in All's order, sets the spell and the raw token name that
                // Spend expects.
                if (kinds == 1) { spell = c.Spell; carried = name; }
            }

            // Two kinds, say ember and frost, give kinds 2, their localised names joined by ", "
            // and spell -1; the result is still true.
            if (kinds > 1) { carried = string.Join(", ", names.ToArray()); spell = -1; }
            return kinds > 0;
        }

        /// <summary>
        /// One held rune kind for Carried: its spell, token name and count.
        /// </summary>
        internal sealed class Carry
        {
            internal int Spell;
            internal string Name;
            internal int Count;
        }

        /// <summary>Every focus rune the player has.</summary>
        internal static List<Carry> Carried(Player player)
        {
            List<Carry> held = new List<Carry>();
            Inventory inv = player == null ? null : player.GetInventory();
            if (inv == null) return held;

            foreach (Cut c in Built)
            {
                string name = Loc.Token("rune_" + c.Token + "_name");
                // Unlike Look, every kind is counted through Enchanting.Have, with no
                // inventory-first rule.
                int count = Enchanting.Have(player, name);
                if (count > 0) held.Add(new Carry() { Spell = c.Spell, Name = name, Count = count });
            }

            return held;
        }

        /// <summary>Uses up one of the named rune, if the player has it.</summary>
        internal static bool Spend(Player player, string carried)
        {
            // Nothing is spent unless the name is given and Have reports at least one.
            if (string.IsNullOrEmpty(carried) || Enchanting.Have(player, carried) <= 0) return false;

            return Enchanting.Spend(player, carried, 1);
        }

        /// <summary>One focus rune: its prefab, spell, token and ingredient.</summary>
        private sealed class Cut
        {
            /// <summary>
            /// The new item's prefab name, passed to CustomItem and Art.Sprite.
            /// </summary>
            internal string Prefab;
            /// <summary>
            /// The spell number that NameOf and Look match against.
            /// </summary>
            internal int Spell;
            /// <summary>
            /// Builds the rune_&lt;token&gt;_name and _desc localisation keys.
            /// </summary>
            internal string Token;
            /// <summary>
            /// The second requirement, beside the runestones, with Amount as its count.
            /// </summary>
            internal string Ingredient;
            internal int Amount;
        }

        /// <summary>
        /// Spells run 0 to 5 in this order, and Built keeps it, which sets Look's first pick.
        /// </summary>
        private static readonly Cut[] All = new[]
        {
            new Cut() { Prefab = "MP_Rune_Ember",    Spell = 0, Token = "ember",    Ingredient = "SurtlingCore", Amount = 3 },
            new Cut() { Prefab = "MP_Rune_Frost",    Spell = 1, Token = "frost",    Ingredient = "FreezeGland",  Amount = 3 },
            new Cut() { Prefab = "MP_Rune_Fracture", Spell = 2, Token = "fracture", Ingredient = "Obsidian",     Amount = 5 },
            new Cut() { Prefab = "MP_Rune_Thunder",  Spell = 3, Token = "thunder",  Ingredient = "Thunderstone", Amount = 1 },
            new Cut() { Prefab = "MP_Rune_Root",     Spell = 4, Token = "root",     Ingredient = "Root",         Amount = 3 },
            new Cut() { Prefab = "MP_Rune_Ward",     Spell = 5, Token = "ward",     Ingredient = "Crystal",      Amount = 3 },
        };

        /// <summary>
        /// The preferred clone bases, best first.
        /// </summary>
        private static readonly string[] Bases = { "Thunderstone", "SurtlingCore", "Stone" };

        /// <summary>
        /// Made holds the recipes that Apply toggles and CanMakeAny checks, and Built holds the
        /// runes that registered; only Register fills them.
        /// </summary>
        private static readonly List<Recipe> Made = new List<Recipe>();
        private static readonly List<Cut> Built = new List<Cut>();
    }
}
