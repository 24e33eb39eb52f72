/*
 * Lets the local player hold a second weapon in the left hand and swing the two in turn.
 * WantsOffHand decides whether an item goes to the off hand in one of three ways: from the held
 * shortcut, from a queue filled by NoteToggle, or, while Loading, from a mark kept in the item's
 * custom data. EquipOffHand then writes the left-hand field directly. Around each attack,
 * BeforeAttack puts a cloned, retuned Attack into the chosen weapon's shared data and names that
 * weapon in ForcedWeapon. AfterAttack or Restore must follow to put the originals back.
 * HoldBackOffHands and EquipHeldBack work as a pair: the first lifts marked items out of the
 * equipped set and the second re-equips them.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using BepInEx.Logging;

namespace CysaRa.Content
{
    internal static class DualWield
    {
        /// <summary>
        /// Custom-data key that marks an item as the off-hand weapon; it stays on the item until a
        /// failed re-equip removes it.
        /// </summary>
        internal const string OffHandMark = "MP_OffHand";

        /// <summary>
        /// While true, WantsOffHand trusts the mark instead of the key and EquipOffHand sends no
        /// message; within this class it is set only inside try/finally blocks.
        /// </summary>
        internal static bool Loading;

        /// <summary>
        /// Set by BeforeAttack to the hand whose attack was swapped, and cleared by Restore.
        /// </summary>
        internal static ItemDrop.ItemData ForcedWeapon;
        internal static Humanoid ForcedFor;

        internal static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItem =
            SafeAccess.FieldRef<Humanoid, ItemDrop.ItemData>("m_leftItem");
        internal static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem =
            SafeAccess.FieldRef<Humanoid, ItemDrop.ItemData>("m_rightItem");
        internal static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenLeftItem =
            SafeAccess.FieldRef<Humanoid, ItemDrop.ItemData>("m_hiddenLeftItem");
        internal static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenRightItem =
            SafeAccess.FieldRef<Humanoid, ItemDrop.ItemData>("m_hiddenRightItem");
        private static readonly AccessTools.FieldRef<Character, ZSyncAnimation> Animator =
            SafeAccess.FieldRef<Character, ZSyncAnimation>("m_zanim");
        private static readonly Action<Humanoid> SetupEquipment =
            SafeAccess.Call<Action<Humanoid>>(typeof(Humanoid), "SetupEquipment");
        private static readonly Action<Humanoid, ItemDrop.ItemData> TriggerEquipEffect =
            SafeAccess.Call<Action<Humanoid, ItemDrop.ItemData>>(typeof(Humanoid), "TriggerEquipEffect");
        private static readonly Action<Humanoid, ItemDrop.ItemData.AnimationState> SetAnimationState =
            SafeAccess.Call<Action<Humanoid, ItemDrop.ItemData.AnimationState>>(typeof(Humanoid), "SetAnimationState");

        /// <summary>
        /// Any null handle makes the whole feature unusable; Missing names the failed ones for the
        /// log.
        /// </summary>
        private static bool Ready => LeftItem != null && RightItem != null && HiddenLeftItem != null && HiddenRightItem != null
            && Animator != null && SetupEquipment != null && TriggerEquipEffect != null && SetAnimationState != null;

        internal static bool On => Ready && Plugin.DualWieldEnabled != null && Plugin.DualWieldEnabled.Value;

        /// <summary>
        /// Items the player toggled while holding the off-hand key; WantsOffHand consumes them and
        /// TellWhyNot checks them when FromQueue is set.
        /// </summary>
        internal static readonly HashSet<ItemDrop.ItemData> Queued = new HashSet<ItemDrop.ItemData>();

        /// <summary>
        /// Counts primary swings in the current burst: an even count picks the right hand, an odd
        /// count the left.
        /// </summary>
        private static int _swing;
        /// <summary>
        /// The shared data changed by BeforeAttack and its two original attacks, kept so Restore
        /// can put them back.
        /// </summary>
        private static ItemDrop.ItemData.SharedData _swapped;
        private static Attack _savedAttack;
        private static Attack _savedSecondary;
        private static bool _swungSecondary;
        internal static bool FromQueue;
        private static float _toldAt = -10f;

        internal static bool CanDual(ItemDrop.ItemData item)
        {
            // Build tools, bows, crossbows, unarmed and both magic skills are refused, and only
            // horizontal or vertical primary attacks qualify.
            if (item == null || item.m_shared == null || item.m_shared.m_buildPieces != null) return false;

            var shared = item.m_shared;
            var skill = shared.m_skillType;
            if (skill == Skills.SkillType.Bows || skill == Skills.SkillType.Crossbows
                || skill == Skills.SkillType.Unarmed || skill == Skills.SkillType.BloodMagic
                || skill == Skills.SkillType.ElementalMagic)
                return false;

            if (shared.m_attack == null) return false;
            var attackType = shared.m_attack.m_attackType;
            if (attackType != Attack.AttackType.Horizontal && attackType != Attack.AttackType.Vertical) return false;

            // One-handers always pass. Two-handers pass only outside the listed animation states
            // and when their option is on, with pickaxes under their own option. Any other item
            // type is refused.
            switch (shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                    return true;
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                {
                    var state = shared.m_animationState;
                    if (state == ItemDrop.ItemData.AnimationState.Bow
                        || state == ItemDrop.ItemData.AnimationState.FishingRod
                        || state == ItemDrop.ItemData.AnimationState.Crossbow
                        || state == ItemDrop.ItemData.AnimationState.Knives
                        || state == ItemDrop.ItemData.AnimationState.Staves
                        || state == ItemDrop.ItemData.AnimationState.MagicItem
                        || state == ItemDrop.ItemData.AnimationState.DualAxes
                        || state == ItemDrop.ItemData.AnimationState.Feaster) return false;

                    if (shared.m_skillType == Skills.SkillType.Pickaxes)
                        return Plugin.DualWieldPickaxes != null && Plugin.DualWieldPickaxes.Value;

                    return Plugin.DualWieldTwoHanded != null && Plugin.DualWieldTwoHanded.Value;
                }
            }
            return false;
        }

        internal static bool Paired(Humanoid humanoid, out ItemDrop.ItemData right, out ItemDrop.ItemData left)
        {
            right = null;
            left = null;
            // Only players pair, and the same item in both hands does not count.
            if (!On || !(humanoid is Player)) return false;

            right = RightItem(humanoid);
            left = LeftItem(humanoid);
            return right != null && left != null && right != left && CanDual(right) && CanDual(left);
        }

        internal static bool WantsOffHand(Player player, ItemDrop.ItemData item)
        {
            if (!On || player == null || player != Player.m_localPlayer || item == null
                || !CanDual(item) || player.IsItemEquiped(item)) return false;

            var main = RightItem(player);
            if (main == null || main == item || !CanDual(main)) return false;

            // Order matters. While loading, the saved mark decides. With FromQueue, removing the
            // queued entry decides, so a toggle counts only once. Otherwise the key must be held
            // right now.
            if (Loading) return item.m_customData.ContainsKey(OffHandMark);
            if (FromQueue) return Queued.Remove(item);
            return OffHandHeld();
        }

        internal static bool OffHandHeld()
        {
            if (Plugin.OffHandKey == null) return false;

            KeyboardShortcut shortcut = Plugin.OffHandKey.Value;
            // A shortcut with no main key never counts as held, and every modifier must be down as
            // well.
            if (shortcut.MainKey == KeyCode.None || !KeyHeld(shortcut.MainKey)) return false;
            foreach (KeyCode modifier in shortcut.Modifiers)
            {
                if (!KeyHeld(modifier)) return false;
            }
            return true;
        }

        private static bool KeyHeld(KeyCode key)
        {
            // Falls back to BepInEx's input wrapper and treats any exception from it as not held.
            if (Keys.Held(key)) return true;
            try
            {
                return BepInEx.UnityInput.Current.GetKey(key);
            }
            catch
            {
                return false;
            }
        }

        internal static void TellWhyNot(Player player, ItemDrop.ItemData item)
        {
            // Speaks only for weapon-type items the player asked to put in the off hand, using the
            // same key-or-queue test as WantsOffHand.
            if (Loading || player == null || player != Player.m_localPlayer
                || item == null || item.m_shared == null || player.IsItemEquiped(item)) return;

            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    break;
                default:
                    return;
            }

            if (FromQueue ? !Queued.Contains(item) : !OffHandHeld()) return;

            string reason;
            string detail;
            if (!Ready)
            {
                reason = "dualwield_why_broken";
                detail = "a part of the game it needs is missing: " + Missing();
            }
            else if (Plugin.DualWieldEnabled == null || !Plugin.DualWieldEnabled.Value)
            {
                reason = "dualwield_why_off";
                detail = "Dual wielding is off" + (ConfigSync.RemoteSession ? " on this server" : "");
            }
            else if (!CanDual(item))
            {
                reason = "dualwield_why_item";
                detail = "it cannot go in the off hand";
            }
            else
            {
                var main = RightItem(player);
                // Nothing to report when the main hand holds a different weapon that can be dual
                // wielded.
                if (main != null && main != item && CanDual(main)) return;
                reason = "dualwield_why_main";
                detail = "the main hand holds " + (main == null || main.m_shared == null ? "nothing"
                    : main.m_shared.m_name) + ", not a weapon that can be dual wielded";
            }

            // Every refusal is logged, but the on-screen message is limited to one per second;
            // _toldAt starts at -10 so the first message shows.
            Plugin.Log.LogInfo("Dual wielding: the off-hand key was held for " + item.m_shared.m_name + ", but it went to the main hand because " + detail + ".");

            if (Time.time - _toldAt < 1f) return;
            _toldAt = Time.time;
            player.Message(MessageHud.MessageType.TopLeft, Loc.T(reason, item.m_shared.m_name));
        }

        private static string Missing()
        {
            var missing = new List<string>();
            if (LeftItem == null) missing.Add("Humanoid.m_leftItem");
            if (RightItem == null) missing.Add("Humanoid.m_rightItem");
            if (HiddenLeftItem == null) missing.Add("Humanoid.m_hiddenLeftItem");
            if (HiddenRightItem == null) missing.Add("Humanoid.m_hiddenRightItem");
            if (Animator == null) missing.Add("Character.m_zanim");
            if (SetupEquipment == null) missing.Add("Humanoid.SetupEquipment");
            if (TriggerEquipEffect == null) missing.Add("Humanoid.TriggerEquipEffect");
            if (SetAnimationState == null) missing.Add("Humanoid.SetAnimationState");
            return string.Join(", ", missing.ToArray());
        }

        internal static void NoteToggle(Player player, ItemDrop.ItemData item)
        {
            if (item == null || player == null || player != Player.m_localPlayer) return;

            // A toggle made without the key, or on an item already equipped, drops any earlier
            // queued entry for that item.
            if (On && !player.IsItemEquiped(item) && OffHandHeld()) Queued.Add(item);
            else Queued.Remove(item);
        }

        internal static bool EquipOffHand(Player player, ItemDrop.ItemData item, bool triggerEquipEffects)
        {
            if (!Ready || !player.GetInventory().ContainsItem(item)) return false;

            // Changing hands during an attack or dodge is refused with false and leaves everything
            // as it was.
            if (player.InAttack() || player.InDodge())
            {
                if (!Loading) Plugin.Log.LogInfo("Dual wielding: " + item.m_shared.m_name + " waited, since nothing changes hands mid swing or mid dodge.");
                return false;
            }
            if (item.m_shared.m_useDurability && item.m_durability <= 0f) return false;

            var old = LeftItem(player);
            // The previous left item is unequipped first. The field is then written directly and
            // SetupEquipment rebuilds the shown equipment from it.
            if (old != null) player.UnequipItem(old, triggerEquipEffects);

            LeftItem(player) = item;
            item.m_equipped = true;
            // The mark is what HoldBackOffHands and a later load use to find this item again.
            item.m_customData[OffHandMark] = "1";

            SetupEquipment(player);
            if (triggerEquipEffects) TriggerEquipEffect(player, item);

            if (!Loading)
            {
                player.Message(MessageHud.MessageType.TopLeft, Loc.T("newest_off_hand", item.m_shared.m_name));
                Plugin.Log.LogInfo("Dual wielding: " + item.m_shared.m_name + " went in the off hand.");
            }
            return true;
        }

        internal static bool Stance(Humanoid humanoid)
        {
            ItemDrop.ItemData right, left;
            if (!Paired(humanoid, out right, out left)) return false;

            SetAnimationState(humanoid, Knives(right, left) ? ItemDrop.ItemData.AnimationState.Knives
                : ItemDrop.ItemData.AnimationState.DualAxes);
            return true;
        }

        private static bool Knives(ItemDrop.ItemData right, ItemDrop.ItemData left)
        {
            return right.m_shared.m_skillType == Skills.SkillType.Knives && left.m_shared.m_skillType == Skills.SkillType.Knives;
        }

        internal static void BeforeAttack(Humanoid humanoid, bool secondary)
        {
            Restore();

            ItemDrop.ItemData right, left;
            if (humanoid == null || humanoid != Player.m_localPlayer || !Paired(humanoid, out right, out left)) return;

            // A pause of more than 0.2 seconds starts a new burst on the right hand. Example:
            // three quick primary swings go right, left, right. Secondary swings always use the
            // right-hand item.
            if (humanoid.GetTimeSinceLastAttack() > 0.2f) _swing = 0;

            var hand = !secondary && _swing % 2 == 1 ? left : right;
            bool knives = Knives(right, left);
            var shared = hand.m_shared;

            // A secondary swing falls back to the primary attack when its own attack has no
            // animation or fires a projectile. The attack is cloned so the original stays
            // untouched.
            var basic = !secondary || shared.m_secondaryAttack == null || string.IsNullOrEmpty(shared.m_secondaryAttack.m_attackAnimation)
                || shared.m_secondaryAttack.m_attackType == Attack.AttackType.Projectile ||
                   shared.m_secondaryAttack.m_attackType == Attack.AttackType.TriggerProjectile;
            var attack = (basic ? shared.m_attack : shared.m_secondaryAttack).Clone();
            attack.m_attackAnimation = secondary ? (knives ? "dual_knives_secondary" : "dualaxes_secondary")
                : (knives ? "dual_knives" : "dualaxes");
            attack.m_attackChainLevels = secondary ? 0 : (knives ? 3 : 4);
            attack.m_attackRandomAnimations = 0;

            float stamina = Plugin.DualWieldStaminaMultiplier != null ? Mathf.Max(0f, Plugin.DualWieldStaminaMultiplier.Value) : 1f;
            float damage = Plugin.DualWieldDamageMultiplier != null ? Mathf.Max(0f, Plugin.DualWieldDamageMultiplier.Value) : 1f;
            // Negative multipliers count as zero, and stamina is doubled when a secondary swing
            // uses the primary attack. Example: a cost of 10 with multiplier 1.5 becomes 30 for
            // such a swing.
            attack.m_attackStamina *= stamina * (secondary && basic ? 2f : 1f);
            attack.m_damageMultiplier *= damage;

            _swapped = shared;
            _savedAttack = shared.m_attack;
            _savedSecondary = shared.m_secondaryAttack;
            _swungSecondary = secondary;
            // The clone replaces the attack on the shared data itself, so anything reading it
            // before Restore sees the dual version.
            if (secondary) shared.m_secondaryAttack = attack;
            else shared.m_attack = attack;

            ForcedWeapon = hand;
            ForcedFor = humanoid;
        }

        internal static void AfterAttack(bool started)
        {
            // Only primary attacks that actually started advance the alternation.
            if (started && _swapped != null && !_swungSecondary) _swing++;
            Restore();
        }

        internal static void Restore()
        {
            if (_swapped != null)
            {
                _swapped.m_attack = _savedAttack;
                _swapped.m_secondaryAttack = _savedSecondary;
                _swapped = null;
                _savedAttack = null;
                _savedSecondary = null;
            }
            ForcedWeapon = null;
            ForcedFor = null;
        }

        internal static List<ItemDrop.ItemData> HoldBackOffHands(Player player)
        {
            var held = new List<ItemDrop.ItemData>();
            if (player == null || player.GetInventory() == null) return held;

            foreach (var item in player.GetInventory().GetEquippedItems())
            {
                if (item.m_customData.ContainsKey(OffHandMark))
                {
                    // Marked items lose their equipped flag but keep their mark, so EquipHeldBack
                    // can return them to the off hand.
                    item.m_equipped = false;
                    held.Add(item);
                }
            }
            return held;
        }

        internal static void EquipHeldBack(Player player, List<ItemDrop.ItemData> held)
        {
            if (player == null || held == null || held.Count == 0) return;

            Loading = true;
            try
            {
                foreach (var item in held)
                {
                    // An item that can no longer go in the off hand loses its mark, so it is not
                    // tried again.
                    if (!WantsOffHand(player, item) || !EquipOffHand(player, item, false))
                        item.m_customData.Remove(OffHandMark);
                }
            }
            finally
            {
                Loading = false;
            }
        }

        internal static bool ShowBoth(Humanoid humanoid, bool onlyRightHand, bool animation)
        {
            if (onlyRightHand || !On || !(humanoid is Player) || humanoid != Player.m_localPlayer) return false;

            var left = HiddenLeftItem(humanoid);
            var right = HiddenRightItem(humanoid);
            if (left == null || right == null || !CanDual(left) || !CanDual(right)) return false;

            // Both hidden slots are cleared, the right item is equipped normally, and the left
            // item is marked before the check so WantsOffHand accepts it under Loading.
            HiddenLeftItem(humanoid) = null;
            HiddenRightItem(humanoid) = null;

            var player = (Player)humanoid;
            player.EquipItem(right, true);

            Loading = true;
            try
            {
                left.m_customData[OffHandMark] = "1";
                if (!WantsOffHand(player, left) || !EquipOffHand(player, left, true)) left.m_customData.Remove(OffHandMark);
            }
            finally
            {
                Loading = false;
            }

            // Returns true once it has acted, even if the left item was refused.
            if (animation) Animator(humanoid)?.SetTrigger("equip_hip");
            return true;
        }
    }
}
