/*
 * Recolours several game UI pieces through Harmony postfixes on the inventory grid, the hotbar,
 * the HUD food meter and the inventory window's Show and Hide, and announces biome changes from
 * Tick, which is polled rather than patched. Each feature runs only when its option passes On, so
 * a missing option counts as off. The grid and the hotbar share Paint and Wear, so durability
 * reads the same in both places. Reflected fields are cached in statics. The food meter's original
 * colours and the biome debounce state also live in statics that persist between calls.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    // Presentation tweaks. Wear is shown as one scale (green -> yellow -> red, with a pulse near
    // zero when gear breaks at zero) in both the backpack and the hotbar. Ranged weapons on the
    // hotbar show how much matching ammo the player carries.
    [HarmonyPatch]
    internal static class UiTweaks
    {
        /// <summary>
        /// Player-facing switches for each feature. They may stay null, and On then treats the
        /// feature as off.
        /// </summary>
        internal static PlayerOption<bool> DurabilityColours;
        internal static PlayerOption<bool> FoodColours;
        internal static PlayerOption<bool> InstantInventory;
        internal static PlayerOption<bool> BiomeNotices;
        internal static PlayerOption<bool> HotbarAmmo;

        /// <summary>
        /// Accessor for the grid's element list. The patch checks it for null before use, so a
        /// failed lookup disables the backpack tint instead of throwing.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> Elements =
            SafeAccess.FieldRef<InventoryGrid, List<InventoryElement>>("m_elements");

        private static readonly AccessTools.FieldRef<InventoryGui, Animator> GuiAnimator =
            SafeAccess.FieldRef<InventoryGui, Animator>("m_animator");

        /// <summary>
        /// Kept as a FieldInfo and read with GetValue. The hotbar patch matches the value as a
        /// plain IList, so no element type is named here.
        /// </summary>
        private static readonly System.Reflection.FieldInfo HotbarElements =
            AccessTools.Field(typeof(HotkeyBar), "m_elements");

        private static readonly System.Reflection.FieldInfo HotbarItems =
            AccessTools.Field(typeof(HotkeyBar), "m_items");

        /// <summary>
        /// Cached per hotbar element type. A field is resolved again whenever its DeclaringType
        /// differs from the element's runtime type.
        /// </summary>
        private static System.Reflection.FieldInfo _amountField;
        private static System.Reflection.FieldInfo _barField;

        /// <summary>
        /// A feature counts as on only when its option exists, its Value is true and its Aside flag
        /// is clear.
        /// </summary>
        private static bool On(PlayerOption<bool> option)
        {
            return option != null && option.Value && !option.Aside;
        }

        // Green until halfway, yellow to broken. Shared by the grid and the hotbar so both
        // cues mean the same thing.
        internal static Color Wear(float part)
        {
            // Out-of-range input clamps to pure red or green. For example, 0.75 gives (0.75-0.5)*2
            // = 0.5, halfway from yellow to green, and 0.25 gives 0.5, halfway from red to yellow.
            part = Mathf.Clamp01(part);

            return part >= 0.5f
                ? Color.Lerp(new Color(0.95f, 0.85f, 0.2f), new Color(0.35f, 0.85f, 0.3f), (part - 0.5f) * 2f)
                : Color.Lerp(new Color(0.9f, 0.2f, 0.15f), new Color(0.95f, 0.85f, 0.2f), part * 2f);
        }

        // --- Backpack durability pips ---

        // Repaints every icon's durability bar on the same wear cue as the hotbar.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
        private static void TintDurability(InventoryGrid __instance)
        {
            if (!On(DurabilityColours) || Elements == null || __instance == null)
            {
                return;
            }

            // Both the inventory and the element list must exist, or there is nothing to map items
            // onto.
            Inventory inventory = __instance.GetInventory();
            List<InventoryElement> elements = Elements(__instance);
            if (inventory == null || elements == null)
            {
                return;
            }

            int width = inventory.GetWidth();

            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                // Elements are read as a row-major grid of the inventory's width. With width 8, an
                // item at (3,2) maps to 2*8+3 = 19. Positions outside the list, or elements
                // without a durability bar, are skipped.
                int index = (item.m_gridPos.y * width) + item.m_gridPos.x;
                if (index < 0 || index >= elements.Count ||
                    elements[index] == null || elements[index].m_durability == null)
                {
                    continue;
                }

                Paint(elements[index].m_durability, item);
            }
        }

        private static void Paint(GuiBar bar, ItemDrop.ItemData item)
        {
            // Hidden bars are left alone, and so are items at zero or below, so broken gear keeps
            // the game's own look.
            if (!bar.gameObject.activeSelf || item.m_durability <= 0f)
            {
                return;
            }

            float part = item.GetDurabilityPercentage();
            Color colour = Wear(part);

            // Nearly broken gear pulses orange when it breaks at zero.
            if (part < 0.1f && Plugin.GearBreaksAtZero != null && Plugin.GearBreaksAtZero.Value &&
                Mathf.Sin(Time.time * 6f) > 0f)
            {
                colour = new Color(1f, 0.5f, 0.1f);
            }

            bar.SetColor(colour);
        }

        // --- Hotbar ---

        // Resolves an element's backing fields by name, once per element type.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(HotkeyBar), "UpdateIcons")]
        private static void Hotbar(HotkeyBar __instance, Player player)
        {
            bool wear = On(DurabilityColours);
            bool ammo = On(HotbarAmmo);
            // && binds tighter than ||, so this returns when both features are off, or when the
            // player or either reflected field is missing.
            if (!wear && !ammo || player == null || HotbarElements == null || HotbarItems == null)
            {
                return;
            }

            // Either field may hold an unexpected type. The pattern match then ends the postfix
            // quietly.
            if (HotbarElements.GetValue(__instance) is not System.Collections.IList elements ||
                HotbarItems.GetValue(__instance) is not List<ItemDrop.ItemData> items)
            {
                return;
            }

            foreach (ItemDrop.ItemData item in items)
            {
                // A hotbar item's x grid position is used directly as its slot index in the
                // element list.
                int slot = item.m_gridPos.x;
                if (slot < 0 || slot >= elements.Count || elements[slot] == null)
                {
                    continue;
                }

                object element = elements[slot];

                // Only items that use durability and are below their maximum are repainted. Full
                // gear keeps the bar as the game drew it.
                if (wear && item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability())
                {
                    if (_barField == null || _barField.DeclaringType != element.GetType())
                    {
                        _barField = AccessTools.Field(element.GetType(), "m_durability");
                    }

                    if (_barField?.GetValue(element) is GuiBar bar)
                    {
                        Paint(bar, item);
                    }
                }

                // The ammo count in the weapon's slot. Only for items that use an ammo type
                // without being ammo or consumables themselves.
                if (ammo && !string.IsNullOrEmpty(item.m_shared.m_ammoType) &&
                    item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo &&
                    item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.AmmoNonEquipable &&
                    item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable)
                {
                    // Same per-type caching as the durability bar, this time for the element's
                    // amount text.
                    if (_amountField == null || _amountField.DeclaringType != element.GetType())
                    {
                        _amountField = AccessTools.Field(element.GetType(), "m_amount");
                    }

                    if (_amountField?.GetValue(element) is TMPro.TMP_Text amount)
                    {
                        // The label is forced visible and shows the total carried. Colours: red at
                        // 0, amber from 1 to 9, white at 10 or more.
                        int rounds = AmmoCount(player, item.m_shared.m_ammoType);
                        amount.gameObject.SetActive(true);
                        amount.text = CountText(rounds);
                        amount.color = rounds <= 0
                            ? new Color(1f, 0.35f, 0.3f, 1f)
                            : rounds < 10
                                ? new Color(1f, 0.8f, 0.3f, 1f)
                                : Color.white;
                    }
                }
            }
        }

        // The count is written every update, so 0..999 are cached as strings; larger counts
        // are formatted each time.
        private static readonly string[] CountTexts = new string[1000];

        /// <summary>
        /// Counts from 0 to 999 are created on first use by ??= and reused afterwards. Negative or
        /// larger counts are formatted fresh each call. InvariantCulture keeps digits the same
        /// whatever the locale.
        /// </summary>
        private static string CountText(int count)
        {
            if (count < 0 || count >= CountTexts.Length)
            {
                return count.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            return CountTexts[count] ??= count.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        // Sums the stacks in the inventory that match the ammo type.
        private static int AmmoCount(Player player, string ammoType)
        {
            // Returns 0 when there is no inventory. Otherwise it adds the stack sizes of every
            // ammo or consumable item sharing the weapon's ammo type. Two arrow stacks of 50 and
            // 30 give 80. Weapons that share the type are not counted.
            int count = 0;
            Inventory bag = player.GetInventory();
            if (bag == null)
            {
                return 0;
            }

            foreach (ItemDrop.ItemData item in bag.GetAllItems())
            {
                if (item?.m_shared == null || item.m_shared.m_ammoType != ammoType)
                {
                    continue;
                }

                // Only ammo and consumables count as rounds.
                if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo ||
                    item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable ||
                    item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
                {
                    count += item.m_stack;
                }
            }

            return count;
        }

        // --- Food meter ---

        private static readonly Dictionary<Image, Color> FoodOriginal = new Dictionary<Image, Color>();

        // Food tints: health-leaning goes red, stamina-leaning goes yellow, eitr-leaning goes
        // blue. Food whose health and stamina are within 15% of each other reads as pink.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Hud), "UpdateFood")]
        private static void TintFood(Hud __instance, Player player)
        {
            if (__instance == null || __instance.m_foodBars == null || player == null)
            {
                return;
            }

            // When the option is off, the loop still runs so every bar is restored to its original
            // colour.
            bool on = On(FoodColours);
            List<Player.Food> foods = player.GetFoods();

            for (int i = 0; i < __instance.m_foodBars.Length; i++)
            {
                Image image = __instance.m_foodBars[i];
                if (image == null)
                {
                    continue;
                }

                // Remember the original colour once, so turning colours off restores it instead
                // of leaving the last tint frozen.
                if (!FoodOriginal.TryGetValue(image, out Color original))
                {
                    original = image.color;
                    FoodOriginal[image] = original;
                }

                // Bars without a current food slot fall back to their original colour. This covers
                // fewer foods than bars, or food without shared data. The write is skipped when
                // nothing changed.
                if (!on || i >= foods.Count || foods[i]?.m_item?.m_shared == null)
                {
                    if (image.color != original)
                    {
                        image.color = original;
                    }

                    continue;
                }

                ItemDrop.ItemData.SharedData shared = foods[i].m_item.m_shared;
                Color tint = FoodTint(shared.m_food, shared.m_foodStamina, shared.m_foodEitr);
                // The tint keeps the bar's original alpha, so only its hue changes.
                tint.a = original.a;
                image.color = tint;
            }
        }

        private static Color FoodTint(float health, float stamina, float eitr)
        {
            // Rules are checked in order, all measured against the largest of the three stats. All
            // zero gives white. Eitr within 1% of the maximum gives blue, even for balanced food.
            // Health and stamina within 15% of the maximum give pink. Otherwise the larger of
            // health and stamina picks red or yellow.
            float max = Mathf.Max(health, Mathf.Max(stamina, eitr));
            if (max <= 0f)
            {
                return Color.white;
            }

            if (eitr >= max * 0.99f && eitr > 0f)
            {
                return new Color(0.45f, 0.55f, 1f);
            }

            // Examples: health 50 and stamina 45 differ by 5, which is within 7.5, so the bar is
            // pink. Health 60 and stamina 20 differ by 40, which is more than 9, so it is red.
            if (Mathf.Abs(health - stamina) <= max * 0.15f)
            {
                return new Color(0.95f, 0.75f, 0.9f);

            }
            
            return health > stamina
                ? new Color(0.95f, 0.35f, 0.3f)
                : new Color(1f, 0.85f, 0.3f);
        }

        // --- Quick inventory ---

        // Runs after both Show and Hide so the animator speed follows the option either way.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(InventoryGui), "Show")]
        private static void Quick(InventoryGui __instance)
        {
            Speed(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(InventoryGui), "Hide")]
        private static void QuickHide(InventoryGui __instance)
        {
            Speed(__instance);
        }

        /// <summary>
        /// Reads the window's animator through the field accessor. A speed of 1000 makes open and
        /// close animations finish almost at once. The property is written only when it differs
        /// from the target.
        /// </summary>
        private static void Speed(InventoryGui gui)
        {
            Animator animator = GuiAnimator != null && gui != null ? GuiAnimator(gui) : null;
            if (animator == null)
            {
                return;
            }

            // Off and on-but-set-aside both run at the normal speed.
            float speed = On(InstantInventory) ? 1000f : 1f;

            if (!Mathf.Approximately(animator.speed, speed))
            {
                animator.speed = speed;
            }
        }

        // --- Biome announcement ---

        private static Heightmap.Biome _biomeSeen = Heightmap.Biome.None;
        /// <summary>
        /// The candidate is the biome currently underfoot, and _biomeSince is when it was first
        /// seen. _biomeSeen is the last biome announced. _biomeFirst selects the longer wait.
        /// </summary>
        private static Heightmap.Biome _biomeCandidate = Heightmap.Biome.None;
        private static float _biomeSince;
        private static bool _biomeFirst = true;

        /// <summary>
        /// Must be polled repeatedly, since it times the delay with Time.time. A biome is announced
        /// once it has stayed the candidate for 3 seconds (or 1.5 after a first announcement) and
        /// differs from the last one announced.
        /// </summary>
        internal static void Tick()
        {
            if (!On(BiomeNotices))
            {
                // Switching the option off resets to the longer delay for the next announcement.
                _biomeFirst = true;
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null || MessageHud.instance == null || player.IsTeleporting() ||
                player.IsDead())
            {
                // After teleporting or dying the next announcement waits the longer delay.
                _biomeFirst = true;
                return;
            }

            Heightmap.Biome biome = player.GetCurrentBiome();
            // A None reading is ignored without touching the candidate, so its timer keeps
            // running.
            if (biome == Heightmap.Biome.None)
            {
                return;
            }

            // Any change of biome restarts the timer. Brief crossings of a border therefore
            // announce nothing.
            if (biome != _biomeCandidate)
            {
                _biomeCandidate = biome;
                _biomeSince = Time.time;
                return;
            }

            // _biomeSeen is not cleared on teleport or death, so coming back to the same biome is
            // not announced again.
            if (biome == _biomeSeen || Time.time - _biomeSince < (_biomeFirst ? 3f : 1.5f))
            {
                return;
            }

            _biomeSeen = biome;
            _biomeFirst = false;

            // The localisation key is built from the lower-cased enum name, so Meadows becomes
            // "$biome_meadows".
            string title = Localization.instance.Localize("$biome_" + biome.ToString().ToLowerInvariant());

            var lines = new List<string>();

            // The season, when active, and the weather follow as a secondary line.
            if (Seasons.Active)
            {
                lines.Add(Seasons.NameOf(Seasons.Current));
            }

            EnvSetup env = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment() : null;
            if (env != null)
            {
                lines.Add(Loc.T("qol_weather_" + WeatherForecast.Kind(env)));
            }

            // The extra lines are joined with commas and shown at 60% size under the title. With
            // no season and no environment, only the title is shown.
            string text = lines.Count > 0 ? title + "\n<size=60%>" + string.Join(", ", lines) + "</size>" : title;
            MessageHud.instance.ShowBiomeFoundMsg(text, false);
        }
    }
}
