/*
 * Restyles the game's crafting window through Harmony postfixes on InventoryGui. Update repaints
 * the frame, tabs and buttons and keeps live state in step. UpdateRecipeList reorders the recipe
 * rows into groups with headers and adds a missing line to rows that cannot be made. UpdateRecipe
 * rewrites the selected recipe's name, type line, description and Craft label, and
 * SetupRequirement adds a held count above each ingredient chip. All state is static and tied to
 * one InventoryGui copy, which Switched tears down and rebuilds whenever the style turns on or off
 * or the copy changes. The first exception in any patch goes through Fail, after which every patch
 * returns at once for the rest of the session.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using CysaRa.Patches;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    // The crafting window in the Hall style: recipes grouped by biome with ready and missing headers,
    // a short line naming what a row still lacks, an amount row beside Craft and formatted item details.
    [HarmonyPatch]
    internal static class HallCrafting
    {
        // Stored on the player, so the choice follows the character.
        private const string ByBiomeKey = "CysaRa.HallByBiome";

        /// <summary>
        /// Heights of the group header and of the ready and missing sub-headers; Lay adds them to
        /// its running offset down the list.
        /// </summary>
        private const float HeadHeight = 22f;
        private const float SubHeight = 18f;
        /// <summary>
        /// Private game fields read by reflection. Available holds the game's list of recipe
        /// entries and BaseSize the list's minimum height; callers check both for null before
        /// reading.
        /// </summary>
        private static readonly FieldInfo Available = AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");
        private static readonly FieldInfo BaseSize = AccessTools.Field(typeof(InventoryGui), "m_recipeListBaseSize");
        /// <summary>
        /// CraftTimer is checked for null before use, and Recheck skips its rebuild while this
        /// timer reads zero or more.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, Recipe> CraftRecipe = SafeAccess.FieldRef<InventoryGui, Recipe>("m_craftRecipe");
        private static readonly AccessTools.FieldRef<InventoryGui, float> CraftTimer = SafeAccess.FieldRef<InventoryGui, float>("m_craftTimer");

        // How much a row grows to carry the line naming what is still missing.
        private const float MissingExtra = 12f;

        // How many a single press of Craft can make at most.
        private const int MostAmount = 100;

        // One touch target every control of the amount row shares.
        private const float Control = 26f;
        /// <summary>
        /// A delegate to the game's own panel rebuild; every caller checks it for null first, so
        /// the patches still work if it cannot be bound.
        /// </summary>
        private static readonly Action<InventoryGui, bool> UpdatePanel = SafeAccess.Call<Action<InventoryGui, bool>>(typeof(InventoryGui), "UpdateCraftingPanel", typeof(bool));

        // A stat line in the item description: a short label, a colon and its value.
        private static readonly Regex Row = new Regex("^\\s*(?<l>[^:<\\n]{1,48}):\\s*(?<v>.+)$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Removes rich-text tags from a stat label so it can be compared against the plain
        /// localized damage labels.
        /// </summary>
        private static readonly Regex Tags = new Regex("<[^>]+>", RegexOptions.CultureInvariant);

        // Damage is told apart from the remaining statistics by a match to the game's own labels.
        private static readonly string[] DamageKeys = {
            "$inventory_blunt", "$inventory_slash", "$inventory_pierce", "$inventory_fire", "$inventory_frost",
            "$inventory_lightning", "$inventory_poison", "$inventory_spirit", "$inventory_chop",
            "$inventory_pickaxe", "$inventory_damage", "$item_blockarmor", "$item_blockforce", "$item_deflection",
            "$item_parrybonus", "$item_parryadrenaline", "$item_knockback", "$item_armor", "$item_backstab"
        };

        // The group headers, named with the game's own biome texts.
        private static readonly string[] BiomeKeys = {
            "$biome_meadows", "$biome_blackforest", "$biome_swamp", "$biome_mountain", "$biome_plains",
            "$biome_mistlands", "$biome_ashlands"
        };

        // Which biome a resource belongs to, by prefab name, maintained by hand. A resource not in it is
        // ranked by the recipe that makes it, and the answer kept.
        private static readonly Dictionary<string, int> Known = new Dictionary<string, int>(StringComparer.Ordinal);

        // Ranks worked out for resources the table does not name, addressed by prefab name.
        private static readonly Dictionary<string, int> Ranked = new Dictionary<string, int>(StringComparer.Ordinal);

        // Names being worked out right now, so recipes that point at each other cannot recurse forever.
        private static readonly HashSet<string> Ranking = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// The localized texts of DamageKeys, filled on first use by Damages and cleared whenever
        /// the language changes; compared without regard to case.
        /// </summary>
        private static readonly HashSet<string> DamageLabels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Property getters on the type of the game's recipe entries, resolved by Look and resolved
        /// again whenever an entry of another type turns up.
        /// </summary>
        private static PropertyInfo _recipe, _item, _element, _can;
        /// <summary>
        /// _wasOn is the on-state Tick last acted on; _failed latches after the first exception and
        /// is never cleared.
        /// </summary>
        private static bool _wasOn, _failed;
        /// <summary>
        /// Unscaled time at which Paint next runs; setting it to zero forces a repaint on the next
        /// Tick.
        /// </summary>
        private static float _nextPaint;
        /// <summary>
        /// The language the texts were last written in; an empty string stands for no localization
        /// yet.
        /// </summary>
        private static string _language;

        // The description as the game wrote it and as it was last rewritten.
        private static string _lastRaw, _lastOut;

        // Marked on the objects themselves, which is how a second pass re-finds them.
        internal const string LevelChipName = "HallLevelChip";
        /// <summary>
        /// Height of the chip behind the station level and the font size of the level text.
        /// </summary>
        private const float LevelChipHeight = 28f;
        private const float LevelSize = 20f;
        /// <summary>
        /// The window copy everything below was built on; Tick calls Switched when the game
        /// presents another one.
        /// </summary>
        private static InventoryGui _owner;
        /// <summary>
        /// Controls this class builds, plus Craft's rect, size and place as they were before
        /// BuildAmount shrank it, so Switched can put them back.
        /// </summary>
        private static Button _byBiome;
        private static TMP_Text _byBiomeText;
        private static RectTransform _amountRow;
        private static TMP_Text _amountText;
        private static TMP_Text _typeLine;
        private static RectTransform _craftRect;
        private static Vector2 _craftSize;
        private static Vector3 _craftPlace;
        /// <summary>
        /// Names of extra tabs that share the tabs' parent; PaintSideTabs styles them and
        /// PlaceByBiome counts them when finding the tabs' outer edge.
        /// </summary>
        private static readonly string[] SideTabs = { "CysaRaEnchantTab", "CysaRaRepairTab", "CysaRaRecycleTab" };
        /// <summary>
        /// Scratch array filled by GetWorldCorners so the per-frame placement allocates nothing;
        /// its contents are only meaningful right after a call.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];

        /// <summary>
        /// GreyedTint is the disabled colour handed to Tint; Dark and Greyed are Craft's text
        /// colours when enabled and disabled.
        /// </summary>
        internal static readonly Color GreyedTint = new Color(0.42f, 0.4f, 0.38f, 0.75f);
        private static readonly Color Dark = new Color(0.17f, 0.12f, 0.06f, 1f);
        private static readonly Color Greyed = new Color(0.35f, 0.32f, 0.28f, 1f);
        /// <summary>
        /// The default colours of the game's ButtonTextColor component, written so its own
        /// recolouring uses the Hall ink instead of the game's.
        /// </summary>
        private static readonly AccessTools.FieldRef<ButtonTextColor, Color> TextDefault = SafeAccess.FieldRef<ButtonTextColor, Color>("m_defaultColor");
        private static readonly AccessTools.FieldRef<ButtonTextColor, Color> MeshDefault = SafeAccess.FieldRef<ButtonTextColor, Color>("m_defaultMeshColor");
        /// <summary>
        /// The Craft button's ButtonTextColor and its default, mesh and disabled colours as first
        /// seen, restored by Switched when the style turns off.
        /// </summary>
        private static ButtonTextColor _craftInk;
        private static Color _craftInkText, _craftInkMesh, _craftInkOff;

        // The underline drawn under each tab, shown while that tab is the selected one.
        private static readonly Dictionary<Button, Image> Underlines = new Dictionary<Button, Image>();
        /// <summary>
        /// Top skips PaintTop while _topDone is set, the station is still _topStation and the level
        /// chip exists.
        /// </summary>
        private static bool _topDone;
        private static CraftingStation _topStation;
        private static Image _levelChip;
        /// <summary>
        /// The variant button and its text colour as first seen, which RestoreVariant writes back.
        /// </summary>
        private static Button _variant;
        private static Color _variantText;
        /// <summary>
        /// Each selectable Tint has changed, mapped to its original transition and colours.
        /// </summary>
        private static readonly Dictionary<Selectable, Swap> Swaps = new Dictionary<Selectable, Swap>();
        private static ButtonTextColor _variantInk;
        /// <summary>
        /// How many Craft makes per press; the buttons keep it between 1 and MostAmount, and a new
        /// selection, Hide or Switched puts it back to 1.
        /// </summary>
        internal static int Amount = 1;
        /// <summary>
        /// The recipe and upgrade item Amount was chosen for; Describe resets Amount when either
        /// changes.
        /// </summary>
        private static Recipe _amountRecipe;
        private static ItemDrop.ItemData _amountUpgrade;
        /// <summary>
        /// The game's currently selected recipe entry.
        /// </summary>
        private static readonly FieldInfo Selected = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");

        // The count of how many a ready row can make, appended to its name.
        private const string CountStart = " <color=#9cc36f>[";
        private const string CountEnd = "]</color>";
        /// <summary>
        /// Unscaled time before which Recheck does nothing, so its inventory checks run at most
        /// once a second.
        /// </summary>
        private static float _nextCheck;
        internal static bool On => !Plugin.PlainCraftingWindowOn && HallStyle.On;
        /// <summary>
        /// Zero unless the style is on and more than one is asked for; otherwise the clamped
        /// amount, so Amount 5 gives 5 and Amount 1 gives 0.
        /// </summary>
        internal static int QueueAmount => On && Amount > 1 ? Mathf.Clamp(Amount, 1, MostAmount) : 0;

        // The shape of a row as the game left it, which is all a relayout may change.
        private sealed class RowShape : MonoBehaviour
        {
            /// <summary>
            /// Size and the name offsets are recorded on first sight of a row; Unshape writes them
            /// back before every relayout.
            /// </summary>
            internal Vector2 Size;
            internal RectTransform Name;
            internal Vector2 NameMin, NameMax;
            /// <summary>
            /// The missing line Place created for this row, reused on later passes and hidden by
            /// Unshape.
            /// </summary>
            internal TMP_Text Missing;
            /// <summary>
            /// Ready is the readiness Lay last computed for the row; Laid marks that Lay has
            /// handled it, which Recheck requires.
            /// </summary>
            internal bool Ready, Laid;
        }

        /// <summary>
        /// Returns the row to its recorded shape and hides its missing line. On first sight it only
        /// records the shape if remember is set, and returns null otherwise, so UnshapeAll never
        /// adds components to rows this class never laid out.
        /// </summary>
        private static RowShape Unshape(GameObject element, bool remember)
        {
            if (element == null || !(element.transform is RectTransform rect)) return null;
            var shape = element.GetComponent<RowShape>();
            if (shape == null)
            {
                if (!remember) return null;
                shape = element.AddComponent<RowShape>();
                shape.Size = rect.sizeDelta;
                shape.Name = element.transform.Find("name") as RectTransform;
                if (shape.Name != null)
                {
                    shape.NameMin = shape.Name.offsetMin;
                    shape.NameMax = shape.Name.offsetMax;
                }
                return shape;
            }
            // Each field is written only when it differs, so a row already in its recorded shape
            // is left untouched.
            if (rect.sizeDelta != shape.Size) rect.sizeDelta = shape.Size;
            if (shape.Name != null && (shape.Name.offsetMin != shape.NameMin || shape.Name.offsetMax != shape.NameMax))
            {
                shape.Name.offsetMin = shape.NameMin;
                shape.Name.offsetMax = shape.NameMax;
            }
            if (shape.Missing != null && shape.Missing.gameObject.activeSelf) shape.Missing.gameObject.SetActive(false);
            return shape;
        }

        /// <summary>
        /// Puts every row back into its recorded shape while the style is off, so rows grown for a
        /// missing line do not keep the extra height.
        /// </summary>
        private static void UnshapeAll(InventoryGui gui)
        {
            // Nothing is done for a missing field, a list that is not an IList or an empty list.
            if (gui == null || Available == null || !(Available.GetValue(gui) is System.Collections.IList recipes) || recipes.Count == 0) return;
            Look(recipes[0]);
            if (_element == null) return;
            foreach (var pair in recipes) Unshape(_element.GetValue(pair) as GameObject, false);
        }

        /// <summary>
        /// Later calls overwrite earlier ones, so a name given twice ends in the biome of the later
        /// call.
        /// </summary>
        private static void AddKnown(int biome, params string[] names)
        {
            foreach (var name in names) Known[name] = biome;
        }

        /// <summary>
        /// Ranks 0 to 6 follow the order of BiomeKeys, so a rank also picks the group header's
        /// name.
        /// </summary>
        static HallCrafting()
        {
            AddKnown(0, "Wood", "Stone", "Flint", "Resin", "LeatherScraps", "DeerHide", "Feathers", "Raspberry",
                "Mushroom", "Dandelion", "Honey", "TrophyDeer", "TrophyBoar", "TrophyNeck", "NeckTail", "RawMeat",
                "DeerMeat", "HardAntler", "TrophyEikthyr");
            AddKnown(1, "Copper", "CopperOre", "Tin", "TinOre", "Bronze", "BronzeNails", "FineWood", "RoundLog",
                "TrollHide", "GreydwarfEye", "SurtlingCore", "Blueberries", "Thistle", "Carrot", "CarrotSeeds",
                "BoneFragments", "AncientSeed", "Coal", "QueenBee", "CryptKey", "TrophyTheElder", "TrophyFrostTroll", "TrophyGreydwarf", "TrophySkeleton");
            AddKnown(2, "Iron", "IronScrap", "IronOre", "IronNails", "ElderBark", "Guck", "Bloodbag", "Entrails",
                "Ooze", "WitheredBone", "Chain", "Turnip", "TurnipSeeds", "TrophyBonemass", "TrophyDraugr",
                "TrophyLeech", "TrophyAbomination");
            AddKnown(3, "Silver", "SilverOre", "WolfPelt", "WolfFang", "WolfClaw", "Obsidian", "FreezeGland",
                "Crystal", "DragonEgg", "DragonTear", "Onion", "OnionSeeds", "JuteRed", "TrophyWolf", "TrophyHatchling", "TrophyDragonQueen", "TrophySGolem");
            AddKnown(4, "BlackMetal", "BlackMetalScrap", "Barley", "BarleyFlour", "Flax", "LinenThread", "Needle",
                "Tar", "LoxPelt", "LoxMeat", "Cloudberry", "GoblinTotem", "TrophyGoblin", "TrophyLox", "TrophyDeathsquito", "TrophyGoblinKing");
            AddKnown(5, "Eitr", "BlackCore", "Carapace", "Sap", "Mandible", "YggdrasilWood", "BlackMarble", "Softtissue",
                "RoyalJelly", "JuteBlue", "ScaleHide", "Wisp", "MushroomJotunPuffs", "MushroomMagecap", "Bilebag",
                "DvergrNeedle", "DvergrKeyFragment", "TrophySeeker", "TrophyGjall", "TrophySeekerQueen");
            AddKnown(6, "Flametal", "FlametalOre", "FlametalNew", "FlametalOreNew", "Grausten", "AskHide",
                "AskBladder", "CharredBone", "MoltenCore", "CelestialFeather", "Blackwood", "CharcoalResin",
                "ProustitePowder", "SulfurStone", "MorgenSinew", "MorgenHeart", "Fiddleheadfern", "Vineberry",
                "AsksvinMeat", "VoltureMeat", "CharredCogwheel", "TrophyFader", "TrophyAsksvin", "TrophyMorgen");
        }

        /// <summary>
        /// Runs after each InventoryGui.Update and does nothing once _failed is set.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(InventoryGui), "Update")]
        private static void Tick(InventoryGui __instance)
        {
            if (_failed || __instance == null) return;
            try
            {
                // A change of window copy takes everything built on the old one back off it.
                var on = On && Player.m_localPlayer != null;
                // Also fires when the style stays on but the game uses a different window copy, so
                // nothing stays attached to the old one.
                if (on != _wasOn || on && _owner != __instance) Switched(__instance, on);
                // Only the visible, active crafting panel is styled; everything after this line
                // would otherwise work on hidden objects.
                if (!on || !InventoryGui.IsVisible() || __instance.m_crafting == null ||
                    !__instance.m_crafting.gameObject.activeInHierarchy) return;

                // The texts follow a change of language rather than keep the one they were first written in.
                var language = Localization.instance != null ? Localization.instance.GetSelectedLanguage() : "";
                if (language != _language)
                {
                    _language = language;
                    // The next Paint rewrites the texts, the damage labels are read again in the
                    // new language, and the cached description is dropped so it is reformatted.
                    _nextPaint = 0f;
                    DamageLabels.Clear();
                    _lastRaw = null;
                }

                // The game repaints parts of the window while it is open, so the colours are put back
                // twice a second.
                if (Time.unscaledTime >= _nextPaint)
                {
                    // Paint is mostly idempotent, so running it every half second only restores
                    // what the game repainted in between.
                    _nextPaint = Time.unscaledTime + 0.5f;
                    Paint(__instance);
                }

                // Top is cheap when nothing has changed; Live then syncs tab, category and amount
                // state every frame.
                Top(__instance);
                Live(__instance);
            }
            catch (Exception ex) { Fail(ex); }
        }

        /// <summary>
        /// Only the first exception is logged. Headers and category tabs are removed and the panel
        /// is rebuilt by the game so it shows in its plain form.
        /// </summary>
        private static void Fail(Exception ex)
        {
            if (_failed) return;
            _failed = true;
            Plugin.Log.LogError("The Hall crafting window tripped up, so crafting keeps its Classic look until you next start the game. " + ex);
            ClearHeaders();
            CraftCategories.Remove();
            var gui = InventoryGui.instance;
            if (gui != null && InventoryGui.IsVisible() && Player.m_localPlayer != null) UpdatePanel?.Invoke(gui, false);
        }

        /// <summary>
        /// When turning off, destroys the built controls and puts back Craft's size, place and
        /// colours, the button transitions and the variant colours. In both directions it drops
        /// every cached reference, so the next Paint builds afresh on the current copy.
        /// </summary>
        private static void Switched(InventoryGui gui, bool on)
        {
            _wasOn = on;
            _owner = on ? gui : null;
            ClearHeaders();
            CraftCategories.Remove();
            if (!on)
            {
                if (_byBiome != null) UnityEngine.Object.Destroy(_byBiome.gameObject);
                if (_amountRow != null) UnityEngine.Object.Destroy(_amountRow.gameObject);
                if (_typeLine != null) UnityEngine.Object.Destroy(_typeLine.gameObject);
                if (_craftRect != null) { _craftRect.sizeDelta = _craftSize; _craftRect.localPosition = _craftPlace; }
                if (_craftInk != null)
                {
                    if (TextDefault != null) TextDefault(_craftInk) = _craftInkText;
                    if (MeshDefault != null) MeshDefault(_craftInk) = _craftInkMesh;
                    _craftInk.m_disabledColor = _craftInkOff;
                }

                if (gui.m_crafting != null) HallStyle.Forget(gui.m_crafting.gameObject);
                Untint();
                RestoreVariant();
            }
            // Cleared in both directions; when turning on, the entries belong to the previous copy
            // and Tint must start over.
            Swaps.Clear();
            _topDone = false; _topStation = null; _levelChip = null;
            _variant = null; _variantInk = null;
            Underlines.Clear();
            _byBiome = null; _byBiomeText = null; _amountRow = null; _amountText = null; _typeLine = null; _craftRect = null; _craftInk = null;
            // Zeroing _nextPaint makes the next Tick repaint straight away; Amount returns to a
            // single item.
            _lastRaw = null; _nextPaint = 0f; Amount = 1;
            if (InventoryGui.IsVisible() && Player.m_localPlayer != null) UpdatePanel?.Invoke(gui, false);
        }

        /// <summary>
        /// Repaints the title frame, texts, tabs, Craft, the search field, category chips and
        /// requirement chips, and builds the by-biome toggle and amount row the first time they are
        /// missing.
        /// </summary>
        private static void Paint(InventoryGui gui)
        {
            var title = HallInventory.Background(gui.m_crafting);
            if (title != null) { HallStyle.Paint(title, HallStyle.FrameSprite, Color.white, Image.Type.Sliced); HallStyle.Shade(title); }
            HallStyle.Ink(gui.m_craftingStationName, HallStyle.Gold, true);
            HallStyle.Ink(gui.m_recipeName, HallStyle.GoldBright, true);
            HallStyle.Ink(gui.m_recipeDecription, HallStyle.Bone);
            HallStyle.Ink(gui.m_itemCraftType, HallStyle.InkDim);

            PaintTab(gui.m_tabCraft);
            PaintTab(gui.m_tabUpgrade);
            PaintSideTabs(gui);
            if (gui.m_craftButton != null)
            {
                HallStyle.Paint(gui.m_craftButton.image, HallStyle.ButtonSprite, Color.white, Image.Type.Sliced);
                // Every Craft text, inactive ones included, gets the dark ink so it reads on the
                // button sprite.
                foreach (var r in gui.m_craftButton.GetComponentsInChildren<TMP_Text>(true)) HallStyle.Ink(r, Dark, true);
                Tint(gui.m_craftButton, GreyedTint);
                // The original colours are captured only when a different component is seen, so
                // later passes do not record the Hall colours as the originals.
                var crafty = gui.m_craftButton.GetComponent<ButtonTextColor>();
                if (crafty != null && crafty != _craftInk)
                {
                    _craftInk = crafty;
                    _craftInkText = TextDefault != null ? TextDefault(crafty) : Color.white;
                    _craftInkMesh = MeshDefault != null ? MeshDefault(crafty) : Color.white;
                    _craftInkOff = crafty.m_disabledColor;
                }
                // Overwritten every pass, since the component's defaults decide what colour it
                // applies on state changes.
                if (crafty != null) { if (TextDefault != null) TextDefault(crafty) = Dark; if (MeshDefault != null) MeshDefault(crafty) = Dark; crafty.m_disabledColor = Greyed; }
                foreach (var shadow in gui.m_craftButton.GetComponentsInChildren<Shadow>(true))
                    if (shadow.enabled) HallStyle.Quiet(shadow);
            }
            var find = CraftSearch.Field;
            if (find != null)
            {
                HallStyle.Paint(find.image, HallStyle.ChipSprite, Color.white, Image.Type.Sliced);
                // A field that swaps sprites would overwrite the chip sprite, so only that kind is
                // switched to a tint.
                if (find.transition == Selectable.Transition.SpriteSwap) Tint(find, GreyedTint);
                if (find.textComponent != null) HallStyle.Ink(find.textComponent, HallStyle.Bone);
                if (find.placeholder is TMP_Text hint) HallStyle.Ink(hint, HallStyle.InkDim);
            }

            var cats = CraftCategories.Tabs;
            if (cats != null)
                for (var i = 0; i < cats.Length; i++)
                {
                    var chip = cats[i];
                    if (chip == null) continue;
                    // Category icons are hidden and each name is replaced by the localized text
                    // for that category's id.
                    var art = chip.transform.Find("Icon");
                    if (art != null && art.gameObject.activeSelf) art.gameObject.SetActive(false);
                    var name = chip.GetComponentInChildren<TMP_Text>(true);
                    if (name != null) name.text = Loc.T("hall_cat_" + CraftCategories.IdAt(i));
                    Tint(chip, Color.white);
                }
            // What a recipe needs, shown as a chip each.
            foreach (var element in gui.m_recipeRequirementList)
            {
                if (element == null) continue;
                var chip = element.GetComponent<Image>();
                if (chip != null) HallStyle.Paint(chip, HallStyle.ChipSprite, Color.white, Image.Type.Sliced);
            }
            // Built only once per copy; Switched clears the references so a new copy gets its own.
            if (_byBiome == null) BuildByBiome(gui);
            if (_amountRow == null) BuildAmount(gui);
        }

        /// <summary>
        /// Repaints the station level and tab rule only when the station changes or the level chip
        /// is still missing; a window with no level root never needs the chip.
        /// </summary>
        private static void Top(InventoryGui gui)
        {
            var station = Player.m_localPlayer.GetCurrentCraftingStation();
            if (_topDone && station == _topStation && (_levelChip != null || gui.m_craftingStationLevelRoot == null)) return;
            _topDone = true;
            _topStation = station;
            PaintTop(gui);
        }

        /// <summary>
        /// Makes the level root's own image transparent and draws a chip behind the level number,
        /// then restyles the tab rule and the variant button.
        /// </summary>
        private static void PaintTop(InventoryGui gui)
        {
            var root = gui.m_craftingStationLevelRoot;
            if (root != null)
            {
                HallStyle.Paint(root.GetComponent<Image>(), HallStyle.WhiteSprite, new Color(0, 0, 0, 0), Image.Type.Simple);

                // A chip around the station level, its width following the number so higher levels
                // are not cut off.
                if (_levelChip == null)
                {
                    // An active chip left from an earlier build is found by name and reused; an
                    // inactive one is ignored and a new chip made.
                    var found = root.Find(LevelChipName);
                    _levelChip = found != null && found.gameObject.activeSelf ? found.GetComponent<Image>() : null;
                }
                if (_levelChip == null)
                {
                    _levelChip = HallStyle.Picture(LevelChipName, root,
                        HallStyle.ChipSprite, Color.white, Image.Type.Sliced);
                    // First sibling, so the chip draws behind the level text.
                    _levelChip.transform.SetSiblingIndex(0);
                }
                var width = 40f;
                var star = gui.m_craftingStationLevel;
                if (star != null)
                {
                    HallStyle.Ink(star, HallStyle.Gold, true, LevelSize);
                    star.characterSpacing = 0f;
                    // Width is text width plus 18, at least 40 and at most the root's width: a
                    // text 30 wide gives 48, one 10 wide gives 40.
                    width = Mathf.Clamp(star.GetPreferredValues(star.text).x + 18f, 40f, Mathf.Max(40f, root.rect.width));
                }
                HallStyle.Pin(_levelChip, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                    Vector2.zero, new Vector2(width, LevelChipHeight));
            }

            // The thin rule under the tabs.
            var hall = gui.m_tabCraft != null ? gui.m_tabCraft.transform.parent : null;
            var rule = hall != null ? hall.Find("TabBorder") : null;
            if (rule != null)
                HallStyle.Paint(rule.GetComponent<Image>(), HallStyle.WhiteSprite, HallStyle.GoldDim);

            PaintVariant(gui.m_variantButton);
        }

        /// <summary>
        /// Captures the button's text colour the first time this button is seen, then restyles it
        /// as a chip with bone text.
        /// </summary>
        private static void PaintVariant(Button button)
        {
            if (button == null) return;
            var lettering = button.GetComponentInChildren<TMP_Text>(true);
            if (_variant != button) { _variant = button; _variantText = lettering != null ? lettering.color : Color.white; }
            HallStyle.Paint(button.image, HallStyle.ChipSprite, Color.white, Image.Type.Sliced);
            Tint(button, GreyedTint);
            HallStyle.Ink(lettering, HallStyle.Bone);
            var ink = button.GetComponent<ButtonTextColor>();
            if (ink != null)
            {
                _variantInk = ink;
                if (TextDefault != null) TextDefault(ink) = HallStyle.Bone;
                if (MeshDefault != null) MeshDefault(ink) = HallStyle.Bone;
            }
        }

        // A button's own sprite swap would overwrite the stone, so it is switched to a colour tint and
        // the original transition kept to be restored.
        private static void Tint(Selectable part, Color greyed)
        {
            // A selectable already tinted is skipped, so only its first, original transition is
            // stored.
            if (part == null || Swaps.ContainsKey(part)) return;
            // Destroyed objects compare equal to null in Unity, so at 64 entries the ones for
            // destroyed buttons are dropped before adding more.
            if (Swaps.Count >= 64)
            {
                var gone = new List<Selectable>();
                foreach (var pair in Swaps) if (pair.Key == null) gone.Add(pair.Key);
                foreach (var key in gone) Swaps.Remove(key);
            }
            Swaps[part] = new Swap { Transition = part.transition, Colors = part.colors };
            // A sprite left over from the old swap would otherwise stay on top of the stone.
            if (part.targetGraphic is Image deferred) deferred.overrideSprite = null;
            part.transition = Selectable.Transition.ColorTint;
            var colours = part.colors;
            colours.normalColor = Color.white;
            colours.highlightedColor = new Color(1f, 0.96f, 0.86f, 1f);
            colours.selectedColor = Color.white;
            colours.pressedColor = new Color(0.85f, 0.78f, 0.65f, 1f);
            colours.disabledColor = greyed;
            colours.colorMultiplier = 1f;
            part.colors = colours;
        }

        /// <summary>
        /// Restores every stored transition and colour block, then empties the map.
        /// </summary>
        private static void Untint()
        {
            foreach (var pair in Swaps)
            {
                var part = pair.Key;
                if (part == null) continue;
                part.transition = pair.Value.Transition;
                part.colors = pair.Value.Colors;
                // A leftover colour tint would persist under a sprite swap, so the graphic is
                // faded back to white at once.
                if (part.transition != Selectable.Transition.ColorTint && part.targetGraphic != null)
                    part.targetGraphic.CrossFadeColor(Color.white, 0f, true, true);
            }
            Swaps.Clear();
        }

        /// <summary>
        /// Writes back the variant button's text colour and its ButtonTextColor defaults as
        /// captured by PaintVariant.
        /// </summary>
        private static void RestoreVariant()
        {
            if (_variant == null) return;
            var lettering = _variant.GetComponentInChildren<TMP_Text>(true);
            if (lettering != null) lettering.color = _variantText;
            if (_variantInk != null)
            {
                if (TextDefault != null) TextDefault(_variantInk) = _variantText;
                if (MeshDefault != null) MeshDefault(_variantInk) = _variantText;
            }
        }

        /// <summary>
        /// Styles only the children whose names are in SideTabs; the game's own tabs are painted
        /// separately.
        /// </summary>
        private static void PaintSideTabs(InventoryGui gui)
        {
            var trail = gui.m_tabUpgrade != null ? gui.m_tabUpgrade.transform.parent : null;
            if (trail == null) return;
            for (var i = 0; i < trail.childCount; i++)
            {
                var side = trail.GetChild(i);
                if (Array.IndexOf(SideTabs, side.name) >= 0) PaintTab(side.GetComponent<Button>());
            }
        }

        /// <summary>
        /// Places the by-biome toggle in the width between the outermost visible tab and the sort
        /// control, or the panel's right edge. With outer edge 200 and limit 300 the toggle starts
        /// at 210 and is 90 wide; with limit 250 it is 64 wide and starts at 186, moved left to
        /// stay inside.
        /// </summary>
        private static void PlaceByBiome(InventoryGui gui)
        {
            if (_byBiome == null || gui.m_tabUpgrade == null || !(_byBiome.transform.parent is RectTransform sidebar)) return;
            var outermost = float.MinValue;
            for (var i = 0; i < sidebar.childCount; i++)
            {
                var child = sidebar.GetChild(i);
                if (!(child == gui.m_tabUpgrade.transform || gui.m_tabCraft != null && child == gui.m_tabCraft.transform ||
                    Array.IndexOf(SideTabs, child.name) >= 0) || !child.gameObject.activeSelf || !(child is RectTransform side)) continue;
                // Right edge of a tab in the shared parent's space: its position plus the part of
                // its width right of the pivot.
                outermost = Mathf.Max(outermost, side.localPosition.x + (1f - side.pivot.x) * side.rect.width);
            }
            // No visible tab was found, so there is nothing to place against.
            if (outermost == float.MinValue) return;
            outermost += 10f;
            var limit = float.MaxValue;
            var sort = CraftSort.Showing;
            if (sort != null && sort.transform.parent == sidebar && sort.gameObject.activeInHierarchy)
            {
                sort.GetWorldCorners(Corners);
                // Left edge of the sort control, brought into the tabs' space, less a margin.
                limit = sidebar.InverseTransformPoint(Corners[0]).x - 8f;
            }
            else if (gui.m_crafting != null)
            {
                gui.m_crafting.GetWorldCorners(Corners);
                limit = sidebar.InverseTransformPoint(Corners[2]).x - 14f;
            }
            var width = Mathf.Clamp(limit - outermost, 64f, 110f);
            var value = (RectTransform)gui.m_tabUpgrade.transform;
            var button = (RectTransform)_byBiome.transform;
            var height = Mathf.Max(20f, value.rect.height * 0.75f);
            var size = new Vector2(width, height);
            if (button.sizeDelta != size) button.sizeDelta = size;
            // Centre of the upgrade tab whatever its pivot; the toggle is aligned to its height.
            var origin = value.localPosition + (Vector3)Vector2.Scale(new Vector2(0.5f, 0.5f) - value.pivot, value.rect.size);
            var target = new Vector3(Mathf.Min(outermost, limit - width), origin.y, value.localPosition.z);
            if (button.localPosition != target) button.localPosition = target;
            // Auto-sizing is set once so a long translation shrinks between 9 and 14 points and
            // ends in an ellipsis.
            if (_byBiomeText != null && !_byBiomeText.enableAutoSizing)
            {
                _byBiomeText.fontSizeMin = 9;
                _byBiomeText.fontSizeMax = 14;
                _byBiomeText.overflowMode = TextOverflowModes.Ellipsis;
                _byBiomeText.enableAutoSizing = true;
            }
        }

        /// <summary>
        /// Makes the tab background transparent and adds a gold underline, 10% to 90% of the tab's
        /// width and 2 high, created once per tab.
        /// </summary>
        private static void PaintTab(Button tab)
        {
            if (tab == null) return;
            HallStyle.Paint(tab.image, HallStyle.WhiteSprite, new Color(0, 0, 0, 0), Image.Type.Sliced);
            HallStyle.Ink(tab.GetComponentInChildren<TMP_Text>(true), HallStyle.InkDim, true);
            if (!Underlines.TryGetValue(tab, out var line) || line == null)
            {
                line = HallStyle.Picture("HallUnderline", tab.transform, HallStyle.WhiteSprite, HallStyle.Gold);
                var rect = (RectTransform)line.transform;
                rect.anchorMin = new Vector2(0.1f, 0f);
                rect.anchorMax = new Vector2(0.9f, 0f);
                rect.pivot = new Vector2(0.5f, 0f);
                rect.anchoredPosition = new Vector2(0f, 1f);
                rect.sizeDelta = new Vector2(0f, 2f);
                Underlines[tab] = line;
            }
        }

        // Re-read from the buttons every frame rather than cached, so it is right whichever tab the
        // game has selected since the last pass.
        private static void Live(InventoryGui gui)
        {
            // The game marks the current tab by making it non-interactable, so that tab shows its
            // underline and gold text and the others dim text.
            foreach (var pair in Underlines)
            {
                if (pair.Key == null || pair.Value == null) continue;
                var shown = !pair.Key.interactable;
                if (pair.Value.enabled != shown) pair.Value.enabled = shown;
                var words = pair.Key.GetComponentInChildren<TMP_Text>(true);
                var ink = shown ? HallStyle.Gold : HallStyle.InkDim;
                if (words != null && words.color != ink) words.color = ink;
            }
            var cards = CraftCategories.Tabs;
            if (cards != null)
                foreach (var chip in cards)
                {
                    if (chip == null || chip.image == null) continue;
                    // A category that cannot be clicked is the selected one; it gets the button
                    // sprite and dark text, the rest the chip sprite and bone text.
                    var wanted = chip.interactable ? HallStyle.ChipSprite : HallStyle.ButtonSprite;
                    if (chip.image.sprite != wanted)
                    {
                        chip.image.sprite = wanted;
                        chip.image.type = Image.Type.Sliced;
                        chip.image.color = Color.white;
                    }
                    var name = chip.GetComponentInChildren<TMP_Text>(true);
                    var ink = chip.interactable ? HallStyle.Bone : new Color(0.17f, 0.12f, 0.06f, 1f);
                    if (name != null && name.color != ink) name.color = ink;
                }
            if (_byBiome != null)
            {
                // The toggle looks pressed while grouping is on.
                var by = ByBiome(Player.m_localPlayer);
                _byBiome.image.sprite = by ? HallStyle.ButtonSprite : HallStyle.ChipSprite;
                if (_byBiomeText != null)
                {
                    var text = Loc.T("hall_by_biome");
                    if (_byBiomeText.text != text) _byBiomeText.text = text;
                    _byBiomeText.color = by ? Dark : HallStyle.Bone;
                }
                // Placed every frame, since the sort control and side tabs can appear or move
                // after it was built.
                PlaceByBiome(gui);
            }

            if (_amountText != null)
            {
                var wanted = Amount.ToString(CultureInfo.InvariantCulture);
                if (_amountText.text != wanted) _amountText.text = wanted;
            }
        }

        /// <summary>
        /// Builds a chip-sprite button with a centred label copied from the template text; keyboard
        /// and gamepad navigation are turned off.
        /// </summary>
        private static Button MakeButton(string name, Transform parent, TMP_Text template, string text,
            Action click, out TMP_Text label)
        {
            var holder = HallStyle.Make(name, parent, typeof(Image), typeof(Button));
            var image = holder.GetComponent<Image>();
            image.sprite = HallStyle.ChipSprite;
            image.type = Image.Type.Sliced;
            image.color = Color.white;
            var button = holder.GetComponent<Button>();
            button.targetGraphic = image;
            button.navigation = new Navigation { mode = Navigation.Mode.None };

            // An exception from a click is logged as a warning only, so it never reaches Fail.
            button.onClick.AddListener(() => { try { click(); } catch (Exception ex) { Plugin.Log.LogWarning("A Hall crafting button tripped up: " + ex.Message); } });
            label = HallStyle.Text("Text", holder.transform, template, 14, HallStyle.Bone,
                TextAlignmentOptions.Center, false);

            label.overflowMode = TextOverflowModes.Overflow;
            HallStyle.Stretch(label, 2, 0, 2, 0);
            label.text = text;
            return button;
        }

        // A toggle beside the station tabs, placed in the width they leave free.
        private static void BuildByBiome(InventoryGui gui)
        {
            var tab = gui.m_tabUpgrade;
            if (tab == null || !(tab.transform.parent is RectTransform row)) return;
            var model = (RectTransform)tab.transform;
            var words = tab.GetComponentInChildren<TMP_Text>(true);
            // Copies the upgrade tab's text style and starts with the localized label.
            _byBiome = MakeButton("HallByBiome", row, words, Loc.T("hall_by_biome"), ToggleByBiome, out _byBiomeText);
            var rect = (RectTransform)_byBiome.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0, 0.5f);
            var height = Mathf.Max(20f, model.rect.height * 0.75f);
            rect.sizeDelta = new Vector2(110f, height);
            var c = model.localPosition + (Vector3)Vector2.Scale(new Vector2(0.5f, 0.5f) - model.pivot, model.rect.size);
            // First placed just right of the upgrade tab; PlaceByBiome moves it to its final place
            // on the next Live.
            rect.localPosition = new Vector3(c.x + model.rect.width * 0.5f + MissingExtra, c.y, model.localPosition.z);
        }

        // The amount row beside Craft: less, the count, more and max. It is placed on whichever side of
        // the button has the width free; it is hidden while a gamepad is in use.
        private static void BuildAmount(InventoryGui gui)
        {
            // Builds the row under Craft's parent and picks its side; nothing is built without a
            // Craft button or a RectTransform parent.
            var craft = gui.m_craftButton;
            if (craft == null || !(craft.transform.parent is RectTransform pane)) return;
            var words = craft.GetComponentInChildren<TMP_Text>(true);

            // A layout group keeps the controls in line as the count changes width.
            var holder = HallStyle.Make("HallAmount", pane, typeof(HorizontalLayoutGroup));
            var line = holder.GetComponent<HorizontalLayoutGroup>();
            line.spacing = 4f;
            line.childAlignment = TextAnchor.MiddleLeft;
            line.childControlWidth = line.childControlHeight = false;
            line.childForceExpandWidth = line.childForceExpandHeight = false;
            // Three 26-wide controls, the 44-wide max button and three 4-point gaps add up to 134.
            const float width = 134f;

            var rect = (RectTransform)holder.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0f, 0.5f);
            rect.sizeDelta = new Vector2(width, Control);
            var less = MakeButton("Less", holder.transform, words, "-",
                () => Amount = Mathf.Max(1, Amount - 1), out _);
            ((RectTransform)less.transform).sizeDelta = new Vector2(Control, Control);
            var count = HallStyle.Make("Count", holder.transform);
            ((RectTransform)count.transform).sizeDelta = new Vector2(Control, Control);
            _amountText = HallStyle.Text("Text", count.transform, words, 16f, HallStyle.Bone, TextAlignmentOptions.Center, false);
            _amountText.overflowMode = TextOverflowModes.Overflow;
            HallStyle.Stretch(_amountText, 0, 0, 0, 0);
            var more = MakeButton("More", holder.transform, words, "+",
                () => Amount = Mathf.Min(MostAmount, Amount + 1), out _);
            ((RectTransform)more.transform).sizeDelta = new Vector2(Control, Control);
            var max = MakeButton("Max", holder.transform, words, Loc.T("hall_max"),
                () => Amount = MostYouCanMake(gui), out _);
            ((RectTransform)max.transform).sizeDelta = new Vector2(44f, Control);

            var craftRect = (RectTransform)craft.transform;
            var origin = craftRect.localPosition + (Vector3)Vector2.Scale(new Vector2(0.5f, 0.5f) - craftRect.pivot, craftRect.rect.size);
            var left = origin.x + craftRect.rect.width * 0.5f;
            var right = origin.x - craftRect.rect.width * 0.5f;
            var free = pane.rect;
            // The row goes right of Craft if 142 points are free there, otherwise left of it,
            // otherwise Craft is narrowed.
            if (free.xMax - left >= width + 8f)
                rect.localPosition = new Vector3(left + 8f, origin.y, 0f);
            else if (right - free.xMin >= width + 8f)
                rect.localPosition = new Vector3(right - 8f - width, origin.y, 0f);
            else
            {
                // Neither side has the width free, so Craft gives up the room the row needs; its
                // original size and place are kept to be restored.
                var current = craftRect.rect.width;
                // Craft never goes below 90: a Craft 200 wide would drop to 58, so it becomes 90.
                var wanted = Mathf.Max(90f, current - width - 8f);
                _craftRect = craftRect; _craftSize = craftRect.sizeDelta; _craftPlace = craftRect.localPosition;

                // Shrunk from its left edge, with its right end held fixed.
                craftRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, wanted);
                // Moving by the part of the lost width on the pivot's right keeps the right end in
                // place: pivot 0.5, width 200 to 90, moves it 55 right.
                craftRect.localPosition = new Vector3(_craftPlace.x + (1f - craftRect.pivot.x) * (current - wanted), _craftPlace.y, _craftPlace.z);
                // The row starts where Craft's left edge was before the shrink.
                rect.localPosition = new Vector3(right, origin.y, 0f);
            }
            _amountRow = rect;
        }

        // The largest number of this recipe the player's materials cover, found by bisection, because
        // each probe is a HaveRequirements pass over the whole recipe.
        private static int MostYouCanMake(InventoryGui gui)
        {
            // Upgrades always give 1, and with no cost every amount is affordable, so the cap is
            // returned.
            var player = Player.m_localPlayer;
            var recipe = SelectedRecipe(gui, out var upgrade);
            if (player == null || recipe == null || upgrade != null) return 1;
            if (player.NoCostCheat() || ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost)) return MostAmount;
            var low = 1;
            var high = MostAmount;
            if (!player.HaveRequirements(recipe, false, 1, 1)) return 1;
            // Narrows from 1 to 100: with 7 affordable it tries 51, 26, 13, 7, 10 and 8 and ends
            // on 7. It assumes that affording a larger amount implies affording every smaller one.
            while (low < high)
            {
                var mid = (low + high + 1) / 2;
                if (player.HaveRequirements(recipe, false, 1, mid)) low = mid; else high = mid - 1;
            }
            return low;
        }

        /// <summary>
        /// Reads the selected entry's recipe and upgrade item; upgrade is set only when the entry
        /// is for upgrading an existing item.
        /// </summary>
        private static Recipe SelectedRecipe(InventoryGui gui, out ItemDrop.ItemData upgrade)
        {
            upgrade = null;
            var pair = Selected?.GetValue(gui);
            if (pair == null) return null;
            Look(pair);
            upgrade = _item != null ? _item.GetValue(pair) as ItemDrop.ItemData : null;
            return _recipe != null ? _recipe.GetValue(pair) as Recipe : null;
        }

        // Off leaves recipes in the order the game gives them, without biome groups.
        private static void ToggleByBiome()
        {
            // Stores the opposite of the current choice as "0" or "1" on the player, then asks the
            // game to rebuild the panel so the list is laid out again.
            var player = Player.m_localPlayer;
            if (player == null || player.m_customData == null) return;
            player.m_customData[ByBiomeKey] = ByBiome(player) ? "0" : "1";
            var gui = InventoryGui.instance;
            if (gui != null && InventoryGui.IsVisible()) UpdatePanel?.Invoke(gui, false);
        }

        private static bool ByBiome(Player player)
        {
            // Grouping is on by default: no player, no data, no saved value or any value other
            // than "0" all count as on.
            return player == null || player.m_customData == null || !player.m_customData.TryGetValue(ByBiomeKey, out var saved) || saved != "0";
        }

        private static void Look(object pair)
        {
            // Each property is null when the type has none of that name, and callers check before
            // reading.
            var t = pair.GetType();
            if (_recipe == null || _recipe.DeclaringType != t)
            {
                _recipe = AccessTools.Property(t, "Recipe");
                _item = AccessTools.Property(t, "ItemData");
                _element = AccessTools.Property(t, "InterfaceElement");
                _can = AccessTools.Property(t, "CanCraft");
            }
        }

        /// <summary>
        /// Headers are rebuilt on every list update, so the previous set is always taken down
        /// first.
        /// </summary>
        private static void ClearHeaders()
        {
            foreach (var header in Headers)
            {
                if (header == null) continue;
                header.SetActive(false);

                // Destroyed rather than merely hidden, so a later pass over the list never finds them.
                UnityEngine.Object.Destroy(header);
            }
            Headers.Clear();
        }

        /// <summary>
        /// Runs after the other UpdateRecipeList postfixes, so it sees the list in its final form
        /// before reordering it.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList"),
         HarmonyPriority(Priority.Last)]
        private static void Arrange(InventoryGui __instance)
        {
            if (_failed) return;
            ClearHeaders();
            try
            {
                // With the style off, rows are only put back into their recorded shape.
                if (!On || __instance == null || Available == null || Player.m_localPlayer == null)
                {
                    UnshapeAll(__instance);
                    return;
                }
                Lay(__instance, Player.m_localPlayer);
            }
            catch (Exception ex) { Fail(ex); }
        }

        /// <summary>
        /// Reads every recipe entry, works out readiness, counts and group, restyles each row,
        /// then, when grouping is on, sorts the list, writes the new order back into the game's
        /// list and lays rows out under group headers.
        /// </summary>
        private static void Lay(InventoryGui gui, Player player)
        {
            if (!(Available.GetValue(gui) is System.Collections.IList recipes) || recipes.Count == 0) return;
            Look(recipes[0]);
            if (_recipe == null || _element == null) return;

            var sort = ByBiome(player);
            var cheap = NoCraftCost();
            // While RecipeButtonPool reports Kept, CanCraft for new-item recipes is recomputed
            // below from the no-cost key or HaveRequirements rather than taken from the entry.
            var kept = RecipeButtonPool.Kept;
            CraftingPatches.Forget();

            // Gathered before anything is reordered.
            var lines = new List<Line>(recipes.Count);
            for (var i = 0; i < recipes.Count; i++)
            {
                var entry = recipes[i];
                var recipe = _recipe.GetValue(entry) as Recipe;
                var line = new Line
                {
                    Pair = entry, Recipe = recipe, Item = _item?.GetValue(entry) as ItemDrop.ItemData,
                    Element = _element.GetValue(entry) as GameObject,
                    Can = _can != null && _can.GetValue(entry) is bool can && can,
                    Index = i
                };
                if (kept && line.Item == null && recipe != null)
                    line.Can = cheap || player.HaveRequirements(recipe, false, 1, 1);
                // Makes is 0 for rows that cannot be crafted or are upgrades, -1 when no
                // ingredient is counted at this station, else the count.
                line.Makes = line.Can && line.Item == null && recipe != null
                    ? Makeable(recipe, player)
                    : 0;
                // A row the game allows but whose count is 0, for example one short on materials
                // counted here, is not ready; a count of -1 still counts as ready.
                line.Ready = line.Can && (line.Item != null || recipe == null || cheap || line.Makes != 0);
                // Pinned rows get group -1 so they sort above every biome; with grouping off every
                // row shares group 0.
                line.Group = Pinned(recipe) ? -1 : sort ? BiomeOf(recipe) : 0;
                lines.Add(line);
            }

            foreach (var line in lines)
            {
                // Restoring the shape first means growth from an earlier pass never adds up, and
                // the readiness recorded here is what Recheck compares against.
                var shape = Unshape(line.Element, true);
                if (shape != null)
                {
                    shape.Ready = line.Ready;
                    shape.Laid = true;
                }
                PaintElement(line, player);
            }
            // With grouping off, rows stay where the game put them and no headers are made.
            if (!sort) return;

            // Groups first, then what is doable within a group, then the game's own order.
            lines.Sort((a, b) =>
            {
                // List.Sort is not stable, so the original index is the last tie-break that keeps
                // the game's order within a group.
                var heading = a.Group.CompareTo(b.Group);
                if (heading != 0) return heading;
                var ready = b.Ready.CompareTo(a.Ready);
                return ready == 0 ? a.Index.CompareTo(b.Index) : ready;
            });
            // The game's own list is reordered in place so it matches the order the rows are
            // placed in.
            for (var i = 0; i < lines.Count; i++) recipes[i] = lines[i].Pair;
            var root = gui.m_recipeListRoot;
            // The first row's text gives the headers their font and style.
            var head = lines[0].Element != null ? lines[0].Element.GetComponentInChildren<TMP_Text>(true) : null;
            var space = gui.m_recipeListSpace;
            float y = 0;
            // Walks runs of equal group: groups -1, -1, 0, 2 give runs 0 to 2, 2 to 3 and 3 to 4,
            // each under its own header.
            for (int i = 0, j; i < lines.Count; i = j)
            {
                var group = lines[i].Group;
                for (j = i; j < lines.Count && lines[j].Group == group;)
                    j++;
                // Ready rows sort first in a run, so the missing header goes just before row i +
                // doable, and only when some rows are not ready.
                var doable = 0;
                for (var k = i; k < j; k++)
                    if (lines[k].Ready) doable++;
                y += Header(root, head, GroupName(group) + " · " + (j - i).ToString(CultureInfo.InvariantCulture),
                    HallStyle.Gold, 13f, y, HeadHeight, true);
                if (doable > 0)
                    y += Header(root, head, Loc.T("hall_ready") + " · " + doable.ToString(CultureInfo.InvariantCulture),
                        HallStyle.Ready, 11f, y, SubHeight, true);
                for (var k = i; k < j; k++)
                {
                    if (k == i + doable && j - i - doable > 0)
                        y += Header(root, head, Loc.T("hall_missing_head") + " · " + (j - i - doable).ToString(CultureInfo.InvariantCulture),
                            HallStyle.Missing, 11f, y, SubHeight, true);
                    y += Place(lines[k], y, space, player);
                }
            }
            // The list's content is never shorter than the game's base size, even with few rows.
            var floor = BaseSize != null ? (float)BaseSize.GetValue(gui) : 0f;
            root.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(floor, y));
        }

        /// <summary>
        /// Adds a header line pinned to the top of the list at offset y, inset 8 on the left and 4
        /// on the right, and returns its height for the running offset.
        /// </summary>
        private static float Header(RectTransform root, TMP_Text template, string text, Color colour, float size,
            float y, float height, bool heading)
        {
            var line = HallStyle.Text("HallRecipeHead", root, template, size, colour,
                TextAlignmentOptions.BottomLeft, heading);
            line.text = text;
            var rect = (RectTransform)line.transform;
            rect.anchorMin = new Vector2(0, 1);
            rect.anchorMax = new Vector2(1, 1);
            rect.pivot = new Vector2(0, 1);
            rect.offsetMin = new Vector2(8f, -y - height);
            rect.offsetMax = new Vector2(-4f, -y);
            // Kept so ClearHeaders can destroy it on the next list update.
            Headers.Add(line.gameObject);
            return height;
        }

        // What is still missing is a small line under the recipe name. Ready rows skip it and keep the
        // plain row height. Returns the height the row takes.
        private static float Place(Line line, float y, float space, Player player)
        {
            // A row without a RectTransform still takes the normal spacing so later rows keep
            // their places.
            if (line.Element == null || !(line.Element.transform is RectTransform rect)) return space;
            rect.anchoredPosition = new Vector2(rect.anchoredPosition.x, -y);
            // Ready rows, and rows with no recipe, keep the plain spacing and no missing line.
            if (line.Ready || line.Recipe == null) return space;
            var text = MissingText(line.Recipe, line.Item, player);
            // An empty text means nothing is short and the station is high enough, so the row
            // stays plain.
            if (string.IsNullOrEmpty(text)) return space;
            var height = rect.rect.height;
            // The row grows by MissingExtra from the height Unshape restored, so repeated passes
            // do not stack the growth.
            rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height + MissingExtra);
            var name = line.Element.transform.Find("name");
            var nameRect = name as RectTransform;
            var nameText = name != null ? name.GetComponent<TMP_Text>() : null;
            if (nameRect != null)
            {
                // A name stretched to the row's full height has its bottom raised; a fixed-size
                // name is moved up 6 instead.
                if (Mathf.Approximately(nameRect.anchorMin.y, 0f) && Mathf.Approximately(nameRect.anchorMax.y, 1f))
                    nameRect.offsetMin = new Vector2(nameRect.offsetMin.x, nameRect.offsetMin.y + MissingExtra);
                else
                    nameRect.anchoredPosition = new Vector2(nameRect.anchoredPosition.x, nameRect.anchoredPosition.y + 6f);
            }
            var shape = line.Element.GetComponent<RowShape>();
            var missing = shape != null ? shape.Missing : null;
            if (missing == null)
            {
                missing = HallStyle.Text("HallMissing", line.Element.transform, nameText, 11f, HallStyle.Missing, TextAlignmentOptions.BottomLeft, false);
                missing.fontSizeMin = 8f;
                missing.fontSizeMax = 11f;
                missing.enableAutoSizing = true;
                if (shape != null) shape.Missing = missing;
            }
            else if (!missing.gameObject.activeSelf) missing.gameObject.SetActive(true);
            if (missing.text != text) missing.text = text;
            var lr = (RectTransform)missing.transform;
            // The missing line follows the name's horizontal anchors and offsets, falling back to
            // a 40 and 4 inset when there is no name.
            lr.anchorMin = new Vector2(nameRect != null ? nameRect.anchorMin.x : 0f, 0f);
            lr.anchorMax = new Vector2(nameRect != null ? nameRect.anchorMax.x : 1f, 0f);
            lr.pivot = new Vector2(0f, 0f);
            lr.offsetMin = new Vector2(nameRect != null ? nameRect.offsetMin.x : 40f, 2f);
            lr.offsetMax = new Vector2(nameRect != null ? nameRect.offsetMax.x : -4f, 16f);
            // The next row moves down by the list spacing plus the extra height.
            return space + MissingExtra;
        }

        // The selection highlight, a single-line name and, on a ready row, how many can be made.
        private static void PaintElement(Line line, Player player)
        {
            // Restyles the selection highlight, makes the name a single auto-sized line and
            // appends or removes the makeable count.
            var element = line.Element;
            if (element == null) return;
            var selected = element.transform.Find("selected");
            var glow = selected != null ? selected.GetComponent<Image>() : null;
            if (glow != null) HallStyle.Paint(glow, HallStyle.ChipSprite, new Color(1f, 0.86f, 0.55f, 0.9f), Image.Type.Sliced);
            var name = element.transform.Find("name");
            var label = name != null ? name.GetComponent<TMP_Text>() : null;
            // Done once per row: the current or largest size becomes the maximum and the minimum
            // is 9, or less if the name is already smaller.
            if (label != null && label.textWrappingMode != TextWrappingModes.NoWrap)
            {
                var size = label.enableAutoSizing ? label.fontSizeMax : label.fontSize;
                label.textWrappingMode = TextWrappingModes.NoWrap;
                label.overflowMode = TextOverflowModes.Ellipsis;
                label.fontSizeMax = size;
                label.fontSizeMin = Mathf.Min(9f, size);
                label.enableAutoSizing = true;
            }
            if (label != null)
            {
                var text = label.text ?? string.Empty;
                // An earlier count is cut off before the new one is added, so a name showing 3
                // becomes the bare name and then shows 5, never both.
                var cut = text.EndsWith(CountEnd, StringComparison.Ordinal) ? text.LastIndexOf(CountStart, StringComparison.Ordinal) : -1;
                var bare = cut >= 0 ? text.Substring(0, cut) : text;
                var wanted = line.Ready && line.Item == null && line.Makes > 0
                    ? bare + CountStart + line.Makes.ToString(CultureInfo.InvariantCulture) + CountEnd
                    : bare;
                if (!string.Equals(text, wanted, StringComparison.Ordinal)) label.text = wanted;
            }
            // Pinned rows keep whatever colour the game gave them.
            if (line.Group == -1) return;
            if (label != null) label.color = line.Ready ? HallStyle.Bone : HallStyle.InkDim;
        }

        private static bool NoCraftCost()
        {
            return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost);
        }

        // Whether a requirement counts at this station: upgrader resources only at an upgrader.
        private static bool Applies(Piece.Requirement requirement, CraftingStation station)
        {
            // At a station a requirement counts only when its upgrader flag matches the station's;
            // with no station only non-upgrader requirements count.
            return station != null ? station.m_upgrader == requirement.m_upgraderResource : !requirement.m_upgraderResource;
        }

        // How many of this recipe the player's inventory and chests cover, capped at the most a press
        // makes; -1 when the recipe has no ingredients to count.
        private static int Makeable(Recipe recipe, Player player)
        {
            // Takes the smallest number of times any ingredient is covered, counting inventory and
            // chests: 10 wood at 4 each and 9 stone at 2 each give 2. Recipes that need only one
            // ingredient take the largest instead.
            var inventory = player != null ? player.GetInventory() : null;
            if (inventory == null || recipe == null || recipe.m_resources == null) return 0;
            var station = player.GetCurrentCraftingStation();
            var anyOne = recipe.m_requireOnlyOneIngredient;
            var most = anyOne ? 0 : int.MaxValue;
            var counted = false;
            foreach (var req in recipe.m_resources)
            {
                if (req?.m_resItem == null || !Applies(req, station)) continue;
                var need = req.GetAmount(1);
                if (need <= 0) continue;
                counted = true;
                var itemName = req.m_resItem.m_itemData.m_shared.m_name;
                var times = (inventory.CountItems(itemName) + CraftingPatches.ChestExtra(player, itemName)) / need;
                most = anyOne ? Mathf.Max(most, times) : Mathf.Min(most, times);
            }
            // A recipe with no counted ingredient returns -1, which Lay treats as ready.
            return counted ? Mathf.Min(most, MostAmount) : -1;
        }

        // Once a second, rebuilds the panel when the selected row's readiness no longer matches what
        // the player holds.
        private static void Recheck(InventoryGui gui, Recipe recipe, ItemDrop.ItemData upgrade)
        {
            // Compares the selected row's recorded readiness with a fresh check and rebuilds the
            // panel when they differ, so the row moves to the right sub-header after items are
            // gained or used.
            var player = Player.m_localPlayer;
            if (recipe == null || upgrade != null || player == null || UpdatePanel == null || Time.unscaledTime < _nextCheck) return;
            _nextCheck = Time.unscaledTime + 1f;
            // Nothing is rebuilt while the craft timer is running.
            if (CraftTimer != null && CraftTimer(gui) >= 0f) return;
            var pair = Selected?.GetValue(gui);
            if (pair == null) return;
            Look(pair);
            var element = _element?.GetValue(pair) as GameObject;
            var shape = element != null ? element.GetComponent<RowShape>() : null;
            // Only rows Lay has laid out carry a readiness to compare against.
            if (shape == null || !shape.Laid) return;
            var free = NoCraftCost();
            // Mirrors Lay's rule for a new-item recipe: free, or affordable and with a nonzero
            // count.
            var ready = (free || player.HaveRequirements(recipe, false, 1, 1)) && (free || Makeable(recipe, player) != 0);
            if (ready != shape.Ready) UpdatePanel(gui, false);
        }

        /// <summary>
        /// Pinned state is looked up by the prefab name of the item the recipe makes.
        /// </summary>
        private static bool Pinned(Recipe recipe)
        {
            if (!PinnedRecipes.On || recipe == null || recipe.m_item == null) return false;
            return PinnedRecipes.IsPinned(recipe.m_item.gameObject.name);
        }

        private static string GroupName(int group)
        {
            // Ranks outside the table are clamped to the nearest end, so any rank above 6 is named
            // with the last biome.
            if (group < 0) return Loc.T("hall_pinned");
            var key = BiomeKeys[Mathf.Clamp(group, 0, BiomeKeys.Length - 1)];
            return Localization.instance == null ? key : Localization.instance.Localize(key);
        }

        // The latest biome among a recipe's ingredients.
        internal static int BiomeOf(Recipe recipe)
        {
            // Takes the highest rank over all ingredients: wood at rank 0 and iron at rank 2 put a
            // recipe in group 2. No ingredients give rank 0.
            if (recipe == null || recipe.m_resources == null) return 0;
            var rank = 0;
            foreach (var req in recipe.m_resources)
                if (req?.m_resItem != null && req.GetAmount(1) > 0)
                    rank = Mathf.Max(rank, RankOf(req.m_resItem, 0));
            return rank;
        }

        /// <summary>
        /// Hand-made ranks win, then earlier answers; otherwise the rank is the highest rank among
        /// the ingredients of the recipe that makes this item.
        /// </summary>
        private static int RankOf(ItemDrop item, int depth)
        {
            var name = item.gameObject.name;
            if (Known.TryGetValue(name, out var known)) return known;
            if (Ranked.TryGetValue(name, out var ranked)) return ranked;
            // Beyond depth 4, or when the name is already being worked out higher up, the item
            // counts as rank 0 and that answer is not stored.
            if (depth > 4 || !Ranking.Add(name)) return 0;
            var rank = 0;
            try
            {
                var recipe = ObjectDB.instance != null ? ObjectDB.instance.GetRecipe(item.m_itemData) : null;
                if (recipe != null && recipe.m_resources != null)
                    foreach (var req in recipe.m_resources)
                        if (req?.m_resItem != null && req.GetAmount(1) > 0)
                            rank = Mathf.Max(rank, RankOf(req.m_resItem, depth + 1));
            }
            finally { Ranking.Remove(name); }
            // The result is stored even when a cycle or the depth limit cut part of the search
            // short.
            Ranked[name] = rank;
            return rank;
        }

        /// <summary>
        /// Returns a message only when the player is at the very station the recipe needs and its
        /// level is too low; upgrader stations and no-cost worlds never get one.
        /// </summary>
        private static string StationTooLow(Recipe recipe, int quality, CraftingStation station)
        {
            if (station == null || station.m_upgrader || NoCraftCost()) return null;
            var required = recipe.GetRequiredStation(quality);
            if (required == null || required.m_name != station.m_name) return null;
            var level = recipe.GetRequiredStationLevel(quality);
            if (station.GetLevel(true) >= level) return null;
            return Loc.T("hall_station_low", Localization.instance.Localize(required.m_name), level.ToString(CultureInfo.InvariantCulture));
        }

        // The first ingredient still short and by how much, with a count of the others.
        private static string MissingText(Recipe recipe, ItemDrop.ItemData upgrade, Player player)
        {
            // Names the first short ingredient with its shortfall and counts the rest: 4 of 10
            // wood held gives wood x6, and two more short ingredients add +2.
            var inventory = player.GetInventory();
            if (inventory == null || recipe.m_resources == null || Localization.instance == null) return null;
            // New items are checked at quality 1, upgrades at the quality above the item's current
            // one.
            var quality = upgrade == null ? 1 : upgrade.m_quality + 1;
            var station = player.GetCurrentCraftingStation();
            var text = new StringBuilder();
            var shown = 0;
            var more = 0;
            foreach (var req in recipe.m_resources)
            {
                if (req?.m_resItem == null || !Applies(req, station)) continue;
                var need = req.GetAmount(quality);
                if (need <= 0) continue;
                var itemName = req.m_resItem.m_itemData.m_shared.m_name;
                var held = inventory.CountItems(itemName) + CraftingPatches.ChestExtra(player, itemName);
                if (held >= need) continue;
                // Only the first short ingredient is named; every later one just raises the count.
                if (shown == 1) more++;
                else
                {
                    text.Append(Localization.instance.Localize(itemName));
                    text.Append(" x");
                    text.Append((need - held).ToString(CultureInfo.InvariantCulture));
                    shown++;
                }
            }
            // With nothing short, the only reason left to show is a station level too low, or
            // null.
            if (shown == 0) return StationTooLow(recipe, quality, station);
            if (more > 0)
            {
                text.Append(" +");
                text.Append(more.ToString(CultureInfo.InvariantCulture));
            }
            return Loc.T("hall_missing", text.ToString());
        }

        /// <summary>
        /// Runs after the game fills in the selected recipe's details, and only while the style is
        /// on.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(InventoryGui), "UpdateRecipe"), HarmonyPriority(Priority.Last)]
        private static void Detail(InventoryGui __instance, Player player)
        {
            if (_failed || !On || __instance == null || player == null) return;
            try { Describe(__instance); }
            catch (Exception ex) { Fail(ex); }
        }

        /// <summary>
        /// Closing the window forces the top bar to repaint next time and puts the amount back to
        /// 1.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(InventoryGui), "Hide")]
        private static void StationLeft()
        {
            _topDone = false;
            _amountRecipe = null;
            Amount = 1;
        }

        /// <summary>
        /// Resets Amount on a new selection, upper-cases the name, updates the type line, rechecks
        /// readiness, reformats the description, appends the amount to Craft and shows or hides the
        /// amount row.
        /// </summary>
        private static void Describe(InventoryGui gui)
        {
            var recipe = SelectedRecipe(gui, out var upgrade);
            if (recipe != _amountRecipe || upgrade != _amountUpgrade)
            {
                _amountRecipe = recipe;
                _amountUpgrade = upgrade;
                Amount = 1;
            }
            if (gui.m_recipeName != null && gui.m_recipeName.enabled)
            {
                var upper = HallStyle.Upper(gui.m_recipeName.text);
                if (gui.m_recipeName.text != upper) gui.m_recipeName.text = upper;
            }
            TypeLine(gui, recipe);
            Recheck(gui, recipe, upgrade);
            var details = gui.m_recipeDecription;
            if (details != null && details.enabled)
            {
                var raw = details.text;
                // Text equal to the last output has not been rewritten by the game; text equal to
                // the last raw text reuses the cached result, so Format only runs on new input.
                if (raw != _lastOut)
                {
                    if (raw != _lastRaw)
                    {
                        _lastRaw = raw;
                        _lastOut = Format(raw);
                    }
                    details.text = _lastOut;
                }
            }
            if (gui.m_craftButton != null && upgrade == null && recipe != null && Amount > 1)
            {
                var label = gui.m_craftButton.GetComponentInChildren<TMP_Text>(false);
                var suffix = " x" + Amount.ToString(CultureInfo.InvariantCulture);
                // The suffix is added once; a label already containing " x " anywhere is left
                // alone.
                if (label != null && !label.text.EndsWith(suffix, StringComparison.Ordinal) && label.text.IndexOf(" x ", StringComparison.Ordinal) < 0)
                    label.text += suffix;
            }
            if (_amountRow != null)
            {
                // The amount row shows only for a new-item recipe with Craft visible, and never
                // while a gamepad is in use.
                var show = upgrade == null && recipe != null && gui.m_craftButton != null &&
                           gui.m_craftButton.gameObject.activeInHierarchy && !ZInput.IsGamepadActive();
                if (_amountRow.gameObject.activeSelf != show) _amountRow.gameObject.SetActive(show);
            }
        }

        // A small line under the recipe name saying what kind of item it makes.
        private static void TypeLine(InventoryGui gui, Recipe recipe)
        {
            var name = gui.m_recipeName;
            if (name == null) return;
            if (_typeLine == null)
            {
                // Copies the recipe name's font and alignment and hangs just below it, 16 high
                // across its full width.
                _typeLine = HallStyle.Text("HallTypeLine", name.transform, name, 13f, HallStyle.InkDim, name.alignment, false);
                var rect = (RectTransform)_typeLine.transform;
                rect.anchorMin = new Vector2(0f, 0f);
                rect.anchorMax = new Vector2(1f, 0f);
                rect.pivot = new Vector2(0.5f, 1f);
                rect.anchoredPosition = new Vector2(0f, 2f);
                rect.sizeDelta = new Vector2(0f, 16f);
            }
            var shared = recipe != null && recipe.m_item != null ? recipe.m_item.m_itemData?.m_shared : null;
            // Hidden together with the name and for recipes without an item.
            var show = name.enabled && shared != null;
            if (_typeLine.enabled != show) _typeLine.enabled = show;
            if (show)
            {
                var text = Loc.T(TypeKey(shared));
                if (_typeLine.text != text) _typeLine.text = text;
            }
        }

        /// <summary>
        /// Matched on the enum's name, so any type not listed reads as misc.
        /// </summary>
        internal static string TypeKey(ItemDrop.ItemData.SharedData shared)
        {
            switch (shared.m_itemType.ToString())
            {
                case "OneHandedWeapon": return "hall_type_onehanded";
                case "TwoHandedWeapon":
                case "TwoHandedWeaponLeft": return "hall_type_twohanded";
                case "Bow": return "hall_type_bow";
                case "Shield": return "hall_type_shield";
                case "Helmet": return "hall_type_helmet";
                case "Chest": return "hall_type_chest";
                case "Legs": return "hall_type_legs";
                case "Shoulder": return "hall_type_cape";
                case "Utility": return "hall_type_utility";
                case "Trinket": return "hall_type_trinket";
                case "Tool": return "hall_type_tool";
                case "Torch": return "hall_type_torch";
                case "Ammo":
                case "AmmoNonEquipable": return "hall_type_ammo";
                case "Consumable":
                    // A consumable giving any health, stamina or eitr counts as food, everything
                    // else as a potion.
                    return shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f
                        ? "hall_type_food"
                        : "hall_type_potion";
                case "Material": return "hall_type_material";
                default: return "hall_type_misc";
            }
        }

        /// <summary>
        /// Filled once per language; a key that localizes to itself or to nothing is skipped so it
        /// cannot match a stat.
        /// </summary>
        private static void Damages()
        {
            if (DamageLabels.Count > 0 || Localization.instance == null) return;
            foreach (var key in DamageKeys)
            {
                var label = Localization.instance.Localize(key);
                if (!string.IsNullOrEmpty(label) && label != key) DamageLabels.Add(label.Trim());
            }
        }

        // The item description as an italic intro, a damage block, a stats block with labels on the left
        // and values on the right, and whatever followed the stats.
        internal static string Format(string raw)
        {
            // Lines before the first label and value pair are the intro, pairs up to the first
            // blank line are stats, and everything after is kept as is. A text with no pairs is
            // returned unchanged.
            if (string.IsNullOrEmpty(raw)) return raw;
            Damages();
            var lines = raw.Replace("\r", "").Split('\n');
            var intro = new StringBuilder();
            var damage = new StringBuilder();
            var stats = new StringBuilder();
            var rest = new StringBuilder();
            var stage = 0;
            foreach (var text in lines)
            {
                var match = Row.Match(text);
                if (stage == 0)
                {
                    // The first label and value line ends the intro and is handled as a stat in
                    // the same pass.
                    if (match.Success) stage = 1;
                    else
                    {
                        if (text.Trim().Length > 0) intro.Append(text).Append('\n');
                        continue;
                    }
                }
                if (stage == 1)
                {
                    // A blank line ends the stats; a line without a label inside the stats is kept
                    // there as it is.
                    if (text.Trim().Length == 0) stage = 2;
                    else if (!match.Success) stats.Append(text).Append('\n');
                    else
                    {
                        var label = match.Groups["l"].Value.Trim();
                        var value = match.Groups["v"].Value.Trim();
                        // The label is compared without tags, so coloured labels still match the
                        // damage set.
                        var bare = Tags.Replace(label, "").Trim();
                        (DamageLabels.Contains(bare) ? damage : stats).Append("<align=left>").Append(label)
                            .Append("<line-height=0>\n<align=right>").Append(value).Append("<line-height=1em>\n<align=left>");
                    }
                }
                else rest.Append(text).Append('\n');
            }
            // Nothing to split into blocks, so the game's text stands.
            if (damage.Length == 0 && stats.Length == 0) return raw;
            var result = new StringBuilder();
            // The intro is set in italics in a muted colour, followed by an empty line.
            if (intro.Length > 0) result.Append("<i><color=#B3A890>").Append(intro.ToString().TrimEnd('\n')).Append("</color></i>\n\n");
            if (damage.Length > 0) result.Append(Heading(Loc.T("hall_damage"))).Append(damage).Append('\n');
            if (stats.Length > 0) result.Append(Heading(Loc.T("hall_stats"))).Append(stats);
            // Surrounding newlines are trimmed from the remainder so only a single line break
            // separates it from the stats.
            var tail = rest.ToString().Trim('\n');
            if (tail.Length > 0) result.Append('\n').Append(tail);
            return result.ToString().TrimEnd('\n');
        }

        private static string Heading(string text)
        {
            // A small, spaced, upper-case gold heading on its own line.
            return "<size=80%><color=#D6AD63><cspace=0.2em>" + HallStyle.Upper(text) + "</cspace></color></size>\n";
        }

        /// <summary>
        /// Every header object Header made since the last list update.
        /// </summary>
        private static readonly List<GameObject> Headers = new List<GameObject>();

        // How many of an ingredient the player holds, shown above its chip.
        [HarmonyPostfix, HarmonyPatch(typeof(InventoryGui), "SetupRequirement"), HarmonyPriority(Priority.Last)]
        private static void Have(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier, bool __result)
        {
            // Only the local player's crafting panel in craft mode is handled; requirement chips
            // elsewhere are left alone.
            if (_failed || !craft || elementRoot == null || req?.m_resItem == null || player == null || player != Player.m_localPlayer) return;
            var gui = InventoryGui.instance;
            if (gui == null || gui.m_crafting == null || !elementRoot.IsChildOf(gui.m_crafting.transform)) return;
            try
            {
                var old = elementRoot.Find("HallHave");
                var have = old != null ? old.GetComponent<TMP_Text>() : null;
                // With the style off or the requirement not shown, an existing held count is
                // hidden rather than destroyed.
                if (!On || !__result)
                {
                    if (have != null && have.gameObject.activeSelf) have.gameObject.SetActive(false);
                    return;
                }
                if (have == null)
                {
                    // Copies the style of the game's amount text and sits above the chip, 14 high.
                    var amount = elementRoot.Find("res_amount")?.GetComponent<TMP_Text>();
                    have = HallStyle.Text("HallHave", elementRoot, amount, 11f, HallStyle.InkDim, TextAlignmentOptions.Center, false);
                    have.overflowMode = TextOverflowModes.Overflow;
                    var hr = (RectTransform)have.transform;
                    hr.anchorMin = new Vector2(0, 1); hr.anchorMax = new Vector2(1, 1);
                    hr.pivot = new Vector2(0.5f, 0f);
                    hr.anchoredPosition = new Vector2(0f, 1f);
                    hr.sizeDelta = new Vector2(0f, 14f);
                }
                if (!have.gameObject.activeSelf) have.gameObject.SetActive(true);
                var itemName = req.m_resItem.m_itemData.m_shared.m_name;
                // The need is scaled by the craft multiplier, counted as at least 1, so the colour
                // reflects the full batch.
                var need = req.GetAmount(quality) * Mathf.Max(1, craftMultiplier);
                var held = player.GetInventory().CountItems(itemName) + CraftingPatches.ChestExtra(player, itemName);
                var rendered = Loc.T("hall_have", held);
                if (have.text != rendered) have.text = rendered;
                // Green when inventory and chests cover the need, otherwise the missing colour.
                have.color = held >= need ? HallStyle.Ready : HallStyle.Missing;
            }
            catch (Exception ex) { Fail(ex); }
        }

        /// <summary>
        /// Hides the held count whenever the game hides a requirement chip.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(InventoryGui), "HideRequirement")]
        private static void HideHave(Transform elementRoot)
        {
            var have = elementRoot != null ? elementRoot.Find("HallHave") : null;
            if (have != null && have.gameObject.activeSelf) have.gameObject.SetActive(false);
        }
        /// <summary>
        /// The transition and colours a selectable had before Tint changed it.
        /// </summary>
        private sealed class Swap
        {
            public Selectable.Transition Transition;
            public ColorBlock Colors;
        }

        /// <summary>
        /// One recipe entry as Lay reads it: the game's entry object, its recipe, upgrade item and
        /// row, readiness, makeable count, original index and group.
        /// </summary>
        private sealed class Line
        {
            public object Pair;
            public Recipe Recipe;
            public ItemDrop.ItemData Item;
            public GameObject Element;
            public bool Can, Ready;
            public int Makes, Index;
            public int Group;
        }
    }
}
