using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    // Shows what is left to fight with: the ammo stack for a weapon that fires ammo, the attacks
    // Eitr allows for an Eitr weapon, and the swings stamina allows for anything else. A Text on
    // the Hud root, refreshed a few times a second.
    internal static class AmmoReadout
    {
        private const string Warn = "<color=#ffa040>";
        private const float RefreshEvery = 0.3f;

        private static GameObject _label;
        private static RectTransform _rect;
        private static Text _text;
        private static float _next;
        private static string _shown = "";
        private static bool _shownBelow = true;

        private static Canvas _canvas;
        private static int _placedKey = int.MinValue;

        // The layout editor outlines and drags this when it is enabled.
        internal static RectTransform LayoutRect { get { return _label != null ? _rect : null; } }

        internal static void Tick()
        {
            // The switch key is read before the visibility check, so it still cycles ammo while
            // the readout is turned off or hidden.
            HandleSwitchKey();

            if (!Wanted())
            {
                if (_label != null && _label.activeSelf) _label.SetActive(false);
                return;
            }

            if (_label == null || _text == null)
            {
                Create();
                // Creation can fail when the GUI manager or the Hud root is not ready yet; it is
                // retried on the next tick.
                if (_label == null || _text == null) return;
            }

            // Placed once when options or resolution change, not every frame.
            bool below = !IsRight();
            int key = PlaceKey(below);
            if (key != _placedKey) { _placedKey = key; _shownBelow = below; Place(); }

            if (!_label.activeSelf) _label.SetActive(true);
            // Throttles only the text refresh; hiding, creation and placement above still run
            // every frame.
            if (Time.time < _next) return;

            _next = Time.time + RefreshEvery;
            string text = Describe(Player.m_localPlayer);
            // Assigning Text.text rebuilds the label, so it is only set when the string has
            // changed.
            if (text != _shown) { _shown = text; _text.text = text; }
        }

        private static bool Wanted()
        {
            if (Plugin.WeaponReadoutEnabled == null || !Plugin.WeaponReadoutEnabled.Value) return false;

            Player player = Player.m_localPlayer;
            if (player == null || Hud.instance == null || GUIManager.IsHeadless() || Hud.IsUserHidden()) return false;
            if (player.IsDead() || player.InPlaceMode()) return false;
            // The layout editor counts as busy, but the readout stays up then so it can be
            // dragged.
            if (Ui.Busy() && !HudLayoutEditor.IsOpen) return false;

            return true;
        }

        // True when the readout is set to sit right of the crosshair.
        private static bool IsRight()
        {
            return Plugin.WeaponReadoutPosition != null
                && string.Equals(Plugin.WeaponReadoutPosition.Value, "Right of crosshair",
                    StringComparison.OrdinalIgnoreCase);
        }

        private static void Create()
        {
            GUIManager gui = GUIManager.Instance;
            if (gui == null || Hud.instance.m_rootObject == null) return;

            // Parented to the Hud root and centred; Place positions it.
            Vector2 p = new Vector2(0.5f, 0.5f);
            _label = gui.CreateText("", Hud.instance.m_rootObject.transform, p, p, Vector2.zero,
                gui.AveriaSerif, 16, gui.ValheimBeige, true, Color.black, 260f, 30f, false);
            _text = _label != null ? _label.GetComponent<Text>() : null;
            _rect = _label != null ? _label.GetComponent<RectTransform>() : null;

            if (_text != null)
            {
                _text.alignment = TextAnchor.MiddleCenter;
                _text.raycastTarget = false;
                _text.horizontalOverflow = HorizontalWrapMode.Overflow;
                _text.supportRichText = true; // <color> only applies when running out
            }

            _shown = "";
            _next = 0f;
            _canvas = null;
            // A fresh label has not been placed yet; the sentinel forces Place on the next tick.
            _placedKey = int.MinValue;
        }

        private static int PlaceKey(bool below)
        {
            bool custom = Plugin.WeaponReadoutPosition != null && string.Equals(
                Plugin.WeaponReadoutPosition.Value, "Custom", StringComparison.OrdinalIgnoreCase);
            float across = custom && Plugin.WeaponReadoutAcross != null ? Plugin.WeaponReadoutAcross.Value : 0f;
            float up = custom && Plugin.WeaponReadoutUp != null ? Plugin.WeaponReadoutUp.Value : 0f;

            // Folds mode, resolution and the custom fractions into one hash. A change to any of
            // them changes the key and re-places the label. Fractions count to four decimals, so
            // 0.15 adds 1500. Collisions are possible but only skip a re-place.
            return ((((below ? 1 : 0) | (custom ? 2 : 0)) * 31 + Screen.width) * 31 + Screen.height) * 31
                + Mathf.RoundToInt(across * 10000f) * 31 + Mathf.RoundToInt(up * 10000f);
        }

        // Right of the crosshair sits at a fixed offset from the centre; otherwise a fraction of the
        // screen (the preset low centre, or the custom one) is converted into a position on the parent.
        private static void Place()
        {
            if (_rect == null) return;
            Vector2 center = new Vector2(0.5f, 0.5f);
            _rect.anchorMin = center;
            _rect.anchorMax = center;
            _rect.pivot = center;

            bool custom = Plugin.WeaponReadoutPosition != null && string.Equals(
                Plugin.WeaponReadoutPosition.Value, "Custom", StringComparison.OrdinalIgnoreCase);

            // Custom wins over the right-of-crosshair preset, because PlaceKey passes below as
            // true whenever the mode is not the right preset.
            if (!custom && !_shownBelow)
            {
                // Right of the crosshair.
                _rect.anchoredPosition = new Vector2(70f, -4f);
                return;
            }

            float across = custom && Plugin.WeaponReadoutAcross != null
                ? Mathf.Clamp01(Plugin.WeaponReadoutAcross.Value) : 0.5f;
            float up = custom && Plugin.WeaponReadoutUp != null
                ? Mathf.Clamp01(Plugin.WeaponReadoutUp.Value) : 0.15f;

            Vector2 screen = new Vector2(Screen.width * across, Screen.height * up);
            RectTransform parent = _rect.parent as RectTransform;
            if (_canvas == null) _canvas = _rect.GetComponentInParent<Canvas>();
            // Overlay canvases need a null camera for the screen-to-world conversion. Other render
            // modes need the root canvas's camera.
            Camera eye = _canvas != null && _canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? _canvas.rootCanvas.worldCamera : null;

            Vector3 world;
            // If the point cannot be mapped onto the parent, the label keeps its previous
            // position.
            if (parent != null && RectTransformUtility.ScreenPointToWorldPointInRectangle(parent, screen, eye, out world))
                _rect.position = world;
        }

        private static string Describe(Player player)
        {
            if (player == null) return "";

            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            if (weapon == null || weapon.m_shared == null) return "";

            // Any weapon with an ammo type is shown as an ammo count, even when its attack also
            // costs Eitr or stamina.
            if (!string.IsNullOrEmpty(weapon.m_shared.m_ammoType)) return DescribeAmmo(player, weapon);

            // The primary attack's own cost; secondary attacks are not counted.
            Attack attack = weapon.m_shared.m_attack;
            if (attack == null) return "";

            if (attack.m_attackEitr > 0f) return DescribeEitr(player, weapon, attack);
            if (attack.m_attackStamina > 0f) return DescribeStamina(player, weapon, attack);

            return "";
        }

        private static string DescribeAmmo(Player player, ItemDrop.ItemData weapon)
        {
            ItemDrop.ItemData ammo = ResolveAmmo(player, weapon);
            if (ammo == null || ammo.m_shared == null)
                return Warn + Loc.T("rest_ammo_none") + "</color>";

            int count = ammo.m_stack;
            string line = Localization.instance != null
                ? Localization.instance.Localize(ammo.m_shared.m_name)
                : ammo.m_shared.m_name;
            line += " " + count.ToString(CultureInfo.InvariantCulture);

            // An empty stack is still named, but in the warning colour.
            return count > 0 ? line : Warn + line + "</color>";
        }

        // The ammo the weapon would spend: the equipped ammo while it is still in the inventory and
        // fits this weapon, otherwise the inventory's first match. Null when none is found.
        internal static ItemDrop.ItemData ResolveAmmo(Player player, ItemDrop.ItemData weapon)
        {
            Inventory inventory = player.GetInventory();
            if (inventory == null) return null;

            ItemDrop.ItemData ammo = player.GetAmmoItem();
            // A stale equipped ammo, one no longer in the inventory or of another ammo type, falls
            // back to the first match in the inventory.
            if (ammo != null && ammo.m_shared != null
                && (!inventory.ContainsItem(ammo) || ammo.m_shared.m_ammoType != weapon.m_shared.m_ammoType))
                ammo = null;

            return ammo ?? inventory.GetAmmoItem(weapon.m_shared.m_ammoType, null);
        }

        private static string DescribeEitr(Player player, ItemDrop.ItemData weapon, Attack attack)
        {
            float cost = attack.GetAttackEitr(player, weapon);
            if (cost <= 0f) return "";

            // Whole attacks only, and never negative. For example, 55 Eitr at 20 per attack gives
            // 2.
            int shots = Mathf.Max(0, Mathf.FloorToInt(player.GetEitr() / cost));
            string line = Loc.T("rest_ammo_attacks", shots);

            return shots > 0 ? line : Warn + line + "</color>";
        }

        private static string DescribeStamina(Player player, ItemDrop.ItemData weapon, Attack attack)
        {
            float cost = StaminaCost(player, weapon, attack);
            if (cost <= 0f) return "";

            // For example, 47 stamina at 15 per swing gives 3 swings. At 0 the line shows in the
            // warning colour.
            int swings = Mathf.Max(0, Mathf.FloorToInt(player.GetStamina() / cost));
            string line = Loc.T("rest_ammo_swings", swings);

            return swings > 0 ? line : Warn + line + "</color>";
        }

        // The game's attack stamina cost: equipment modifiers, status effects, the skill discount and
        // the return for missing health, then this mod's swing factor and cost multiplier.
        private static float StaminaCost(Player player, ItemDrop.ItemData weapon, Attack attack)
        {
            float cost = attack.m_attackStamina;
            if (cost <= 0f) return 0f;

            float skill = player.GetSkillFactor(weapon.m_shared.m_skillType);
            cost = attack.m_isHomeItem ? cost * (1f + player.GetEquipmentHomeItemModifier())
                : cost * (1f + player.GetEquipmentAttackStaminaModifier());

            // The same variable is passed as both base and ref output, so the status effects
            // adjust the cost in place.
            player.GetSEMan().ModifyAttackStaminaUsage(cost, ref cost);
            // A full skill factor of 1 takes 33% off. For example, 20 becomes 13.4.
            cost -= cost * 0.33f * skill;

            if (attack.m_staminaReturnPerMissingHP > 0f)
                cost -= (player.GetMaxHealth() - player.GetHealth()) * attack.m_staminaReturnPerMissingHP;
            // The missing-health return can push the cost to zero or below. That counts as free
            // and hides the line.
            if (cost <= 0f) return 0f;

            cost *= StaminaActions.SwingOf(weapon);
            float every = Plugin.StaminaCostMultiplier != null ? Plugin.StaminaCostMultiplier.Value : 1f;

            // A multiplier of zero or less makes attacks free, so nothing is shown.
            return every > 0f ? cost * every : 0f;
        }

        // Cycles the held weapon's ammo kind on the key press. Skipped while a panel is open.
        private static void HandleSwitchKey()
        {
            ConfigEntry<KeyboardShortcut> entry = Plugin.AmmoSwitchKey;
            if (entry == null) return;

            KeyboardShortcut key = entry.Value;
            if (key.MainKey == KeyCode.None || !Shortcuts.Down(key)) return;

            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || Ui.Busy()) return;

            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            if (weapon == null || weapon.m_shared == null || string.IsNullOrEmpty(weapon.m_shared.m_ammoType)) return;

            SwitchAmmo(player, weapon);
        }

        private static void SwitchAmmo(Player player, ItemDrop.ItemData weapon)
        {
            Inventory inventory = player.GetInventory();
            if (inventory == null) return;

            string type = weapon.m_shared.m_ammoType;

            // Owned kinds that fit the weapon, one stack per kind.
            List<ItemDrop.ItemData> kinds = new List<ItemDrop.ItemData>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item == null || item.m_shared == null || item.m_stack <= 0) continue;
                if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo) continue;
                if (item.m_shared.m_ammoType != type) continue;
                // Kinds are keyed by item name, so several stacks of the same arrow count once.
                if (seen.Add(item.m_shared.m_name)) kinds.Add(item);
            }

            if (kinds.Count == 0)
            {
                player.Message(MessageHud.MessageType.TopLeft, Loc.T("rest_ammo_none"));
                return;
            }

            // When Quiver is on, its order replaces the name-sorted list. The emptiness check
            // above still applies to owned kinds.
            if (Quiver.On) kinds = new List<ItemDrop.ItemData>(Quiver.Kinds(player, weapon));
            else kinds.Sort((a, b) => string.CompareOrdinal(a.m_shared.m_name, b.m_shared.m_name));

            ItemDrop.ItemData current = ResolveAmmo(player, weapon);
            // An index of -1, meaning no current ammo or a kind not in the list, makes the pick
            // below land on kinds[0].
            int index = current?.m_shared != null
                ? kinds.FindIndex(c => c.m_shared.m_name == current.m_shared.m_name) : -1;

            // The only kind, already in use: nothing to switch to.
            if (index >= 0 && kinds.Count == 1) return;

            Pick(player, kinds[(index + 1) % kinds.Count], current);
        }

        // Swaps `next` into the ammo slot in place of the current ammo, then equips it and says so.
        // False when the equip is refused.
        internal static bool Pick(Player player, ItemDrop.ItemData next, ItemDrop.ItemData current = null)
        {
            if (player == null || next?.m_shared == null) return false;

            // The slot swap comes before EquipItem, so the new ammo takes the old one's place. If
            // the equip is then refused, the swap is not undone.
            EquipmentSlots.SwapIntoAmmoSlot(player, next, current ?? player.GetAmmoItem());
            if (!player.EquipItem(next)) return false;

            string name = Localization.instance != null
                ? Localization.instance.Localize(next.m_shared.m_name) : next.m_shared.m_name;
            player.Message(MessageHud.MessageType.TopLeft, Loc.T("rest_ammo_switched", name));

            return true;
        }
    }
}
