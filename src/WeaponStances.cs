namespace CysaRa.Content
{
    using BepInEx.Configuration;
    using HarmonyLib;
    using Jotunn.Extensions;
    using CysaRa;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using UnityEngine;

    // Change how you hold a weapon.
    //
    // A one-handed weapon of a fitting skill can be held with both hands, and a weapon made for two hands
    // can be held with one. The grip is chosen with a shortcut and remembered per weapon. Only the grip the
    // player changes to takes a damage multiplier; a weapon in the grip it was made for hits as it always did.
    //
    // The shield that is stowed while a weapon is held two-handed does not go away. It is carried on the
    // back, and taken up again as soon as the weapon goes back to one hand.
    [HarmonyPatch]
    internal static class WeaponStances
    {
        // The options, in the "0 - Global settings" file so they travel with the other global ones.
        internal const string SettingName = "Weapon stances";

        // The grip a weapon was put in, kept on its row: empty for the look it was made with, "2" for both.
        internal const string GripKey = "MP_Grip";

        // The option values, kept here so nothing retypes them.
        internal const string Both = "2";
        /// <summary>
        /// Bounds for both multipliers: a factor below 0.5 or above 2 is pulled back to the nearest
        /// end, so 3 reads as 2 and 0 as 0.5.
        /// </summary>
        internal const float Least = 0.5f;
        internal const float Most = 2f;

        /// <summary>
        /// Null until the options are bound; every reader checks for that, so the stances read as
        /// off until then.
        /// </summary>
        internal static Synced<bool> Enabled;
        internal static Synced<float> TwoHandDamage;
        internal static Synced<float> OneHandDamage;

        // The grip shortcut, one keyboard shortcut like the other shortcuts in the mod.
        internal static ConfigEntry<KeyboardShortcut> Key;

        // The shield stowed while a two-handed grip is in the hand, and the player it was stowed by. A
        // second player on the same machine must return theirs instead.
        private static ItemDrop.ItemData _stowed;
        /// <summary>
        /// Compared with the player asking, so a stowing by one player is never taken up or cleared
        /// by another.
        /// </summary>
        private static Player _stowedBy;

        // The shared data a dressed weapon was made with, kept beside the copy it was dressed in, so it can
        // be given back as it was.
        private sealed class Origin
        {
            /// <summary>
            /// Always the data the game made, never a copy: Dress copies from OriginOf, so a copy
            /// of a copy is never listed.
            /// </summary>
            public ItemDrop.ItemData.SharedData Shared;
        }

        /// <summary>
        /// Keyed by the copied shared data, so an entry lives only as long as the copy does and a
        /// weapon given back its own data drops out of the table.
        /// </summary>
        private static readonly ConditionalWeakTable<ItemDrop.ItemData.SharedData, Origin> Made = new();

        // The game's own shallow copy, the equipment set-up, and the items a humanoid hides away.
        private static readonly MethodInfo Copy = AccessTools.Method(typeof(object), "MemberwiseClone");
        /// <summary>
        /// Null when the game has no such method; the calls below go through ?. so the grip still
        /// changes, only without the equipment being set up again.
        /// </summary>
        private static readonly Action<Humanoid> Redress = SafeAccess.Call<Action<Humanoid>>(typeof(Humanoid), "SetupEquipment");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenLeft = SafeAccess.FieldRef<Humanoid, ItemDrop.ItemData>("m_hiddenLeftItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenRight = SafeAccess.FieldRef<Humanoid, ItemDrop.ItemData>("m_hiddenRightItem");

        /// <summary>
        /// False while the option is unbound, so every patch does nothing before the config is
        /// read.
        /// </summary>
        internal static bool On => Enabled != null && Enabled.Value;

        // The multipliers the player set, kept in range so a bad config value cannot turn weapons off.
        internal static float TwoHandFactor => Mathf.Clamp(TwoHandDamage?.Value ?? 1.5f, Least, Most);
        /// <summary>
        /// With no config the defaults apply: 1.5 for two hands and 0.75 for one, both already
        /// within 0.5 to 2.
        /// </summary>
        internal static float OneHandFactor => Mathf.Clamp(OneHandDamage?.Value ?? 0.75f, Least, Most);

        // The stowed shield, but only when it is stowed by the local player.
        internal static ItemDrop.ItemData Stowed =>
            _stowedBy != null && _stowedBy == Player.m_localPlayer ? _stowed : null;

        private static bool _hooked;

        // Put the grip back when the options change, so the weapon in the hand follows them.
        internal static void Init()
        {
            // Init may be called more than once; without this guard Settle would be subscribed
            // twice and run twice on each change.
            if (_hooked)
            {
                return;
            }

            _hooked = true;
            ConfigSync.Changed += Settle;
        }

        // The shared data of the weapon as it was made, whether or not it has been put in a grip.
        internal static ItemDrop.ItemData.SharedData OriginOf(ItemDrop.ItemData.SharedData shared)
        {
            // Looks through one level only, which is enough because a copy is always made from the
            // original and never from another copy.
            return shared != null && Made.TryGetValue(shared, out Origin was) && was?.Shared != null ? was.Shared : shared;
        }

        internal static bool Dressed(ItemDrop.ItemData item)
        {
            return item?.m_shared != null && Made.TryGetValue(item.m_shared, out _);
        }

        // The prefab the weapon was instantiated from, or the empty string when it did not come from one.
        // Its drop prefab rather than its name, because the name can be renamed while this is not.
        private static string PrefabOf(ItemDrop.ItemData item)
        {
            // The empty string never starts with "MP_", so a weapon with no drop prefab is never
            // counted as this mod's own.
            return item?.m_dropPrefab != null ? item.m_dropPrefab.name : "";
        }

        // A prefab of this mod's own, which keeps the grip it was made with.
        internal static bool Ours(string prefab)
        {
            // A null prefab is treated as the empty string, so a weapon with no prefab is not
            // counted as ours.
            return (prefab ?? "").StartsWith("MP_", StringComparison.Ordinal) && !Joins.Contains(prefab);
        }

        // This mod's own prefabs that may still be put in a grip.
        internal static readonly HashSet<string> Joins = new HashSet<string>(StringComparer.Ordinal)
        {
            "MP_Legend_Gullsproti",
            "MP_Legend_Ulfbrandr"
        };

        // Whether this weapon may be put in a grip: one made two-handed, or a one-handed weapon with an
        // attack of its own, of a sword, knife, club, spear or axe skill. This mod's own prefabs stay as
        // they are.
        internal static bool Fits(ItemDrop.ItemData item)
        {
            // Judged on the data the weapon was made with, so a weapon already dressed two-handed
            // still counts as the one-handed weapon it was.
            ItemDrop.ItemData.SharedData made = OriginOf(item?.m_shared);
            if (made == null || Ours(PrefabOf(item)))
            {
                return false;
            }

            // Already made two-handed: it can always be gripped either way.
            if (TwoHandsAsOne.Bent(made))
            {
                return true;
            }

            // A one-handed weapon with no attack animation has nothing to swing two-handed, so it
            // keeps its grip.
            if (made.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon ||
                made.m_attack == null || string.IsNullOrEmpty(made.m_attack.m_attackAnimation))
            {
                return false;
            }

            switch (made.m_skillType)
            {
                case Skills.SkillType.Swords:
                case Skills.SkillType.Knives:
                case Skills.SkillType.Clubs:
                case Skills.SkillType.Spears:
                case Skills.SkillType.Axes:
                    return true;
                default:
                    return false;
            }
        }

        // Whether the weapon was made to be wielded with two hands.
        internal static bool MadeForBoth(ItemDrop.ItemData item)
        {
            return TwoHandsAsOne.Bent(OriginOf(item?.m_shared));
        }

        internal static bool WantsBoth(ItemDrop.ItemData item)
        {
            return item?.m_customData != null
                && item.m_customData.TryGetValue(GripKey, out string wanted) && wanted == Both;
        }

        // Whether it is actually held two-handed, which is what the count of hands means for the damage.
        internal static bool InBoth(ItemDrop.ItemData item)
        {
            return On && item != null && WantsBoth(item) && Fits(item);
        }

        // The damage multiplier this weapon should hit for. 1 when the option is off or the weapon is not
        // one it applies to, which is every other weapon in the game.
        internal static float Factor(ItemDrop.ItemData item)
        {
            if (!On || item == null || !Fits(item))
            {
                return 1f;
            }

            // The stored grip alone, without InBoth's checks, because Fits and On have already
            // been checked above.
            bool both = WantsBoth(item);

            // The way a weapon is made for is the way it is swung plainly, so the damage it was balanced
            // for stands on its own. Only the hand the player changes to takes the multiplier.
            if (both == MadeForBoth(item))
            {
                return 1f;
            }

            // A one-handed weapon held in both hands gives TwoHandFactor; a two-handed weapon held
            // in one gives OneHandFactor.
            return both ? TwoHandFactor : OneHandFactor;
        }

        // The two-handed weapon a one-handed one is swung like when it is gripped with both hands, by
        // skill. A weapon whose skill has no two-handed counterpart keeps its own attacks, made heavier.
        internal static string Kin(ItemDrop.ItemData.SharedData shared)
        {
            // Skill types with no case here, knives among them, return null, so Dress falls back
            // to heavier attacks of the weapon's own.
            switch (shared?.m_skillType ?? Skills.SkillType.None)
            {
                case Skills.SkillType.Swords: return "THSwordKrom";
                case Skills.SkillType.Axes: return "Battleaxe";
                case Skills.SkillType.Clubs: return "SledgeStagbreaker";
                case Skills.SkillType.Spears: return "AtgeirBronze";
                default: return null;
            }
        }

        // The shared data of the kin, when it is a two-handed weapon with an attack. Null when there is no
        // such prefab.
        private static ItemDrop.ItemData.SharedData KinOf(ItemDrop.ItemData.SharedData shared)
        {
            string name = Kin(shared);
            var prefab = name != null && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            // A missing prefab or one with no ItemDrop gives null, and the weapon keeps its own
            // attacks.
            var kin = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
            if (kin == null)
            {
                return null;
            }

            // Read as the game made it, because the kin may itself be reshaped by two-handing.
            TwoHandsAsOne.AsMade(kin, out ItemDrop.ItemData.ItemType type, out ItemDrop.ItemData.AnimationState
                animation, out Attack attack, out Attack secondary);
            // The kin is used only when it is really two-handed with a primary attack, so the
            // attack.Clone() in Dress never meets null.
            return type == ItemDrop.ItemData.ItemType.TwoHandedWeapon && attack != null ? kin : null;
        }

        // An attack with no animation, so it cannot be used.
        private static Attack Empty(Attack from)
        {
            Attack empty = from != null ? from.Clone() : new Attack();
            // An empty animation name is what makes an attack unusable; Fits checks for the same
            // thing on the primary attack.
            empty.m_attackAnimation = "";
            return empty;
        }

        // The attack with its stamina raised, on its own copy. A missing attack comes back empty.
        private static Attack Heavier(Attack from, float factor)
        {
            if (from == null)
            {
                return Empty(null);
            }

            Attack attack = from.Clone();
            // Stamina only: with the default 1.5 factor, an attack costing 10 stamina costs 15
            // two-handed. The damage is scaled in Bite instead.
            attack.m_attackStamina *= factor;
            return attack;
        }

        // The shared data the weapon is dressed with for its grip: its own when it is not held with both
        // hands, or a two-handed copy of it. The copy is listed in Made with the original, so it can be
        // given back.
        private static ItemDrop.ItemData.SharedData Dress(ItemDrop.ItemData item)
        {
            ItemDrop.ItemData.SharedData was = OriginOf(item.m_shared);
            // Without MemberwiseClone there is nothing to dress with, so the weapon stays in the
            // grip it was made with.
            if (!InBoth(item) || Copy == null)
            {
                return was;
            }

            // A shallow copy shares its lists and attacks with the original, so the attacks are
            // replaced on it and never changed in place.
            ItemDrop.ItemData.SharedData graft = (ItemDrop.ItemData.SharedData)Copy.Invoke(was, null);
            if (TwoHandsAsOne.Bent(was))
            {
                // Already two-handed, so the grip only puts back what the game made.
                TwoHandsAsOne.AsMade(was, out ItemDrop.ItemData.ItemType type,
                    out ItemDrop.ItemData.AnimationState animation, out Attack attack, out Attack secondary);
                graft.m_itemType = type;
                graft.m_animationState = animation;
                graft.m_attack = attack ?? was.m_attack;
                // With no secondary attack as made, an empty one is set so none of another form's
                // attacks carries over.
                graft.m_secondaryAttack = secondary ?? Empty(was.m_secondaryAttack);
            }
            else
            {
                graft.m_itemType = ItemDrop.ItemData.ItemType.TwoHandedWeapon;

                // Its own kind's two-handed way of being held, when there is one; anything else keeps its
                // own attacks, made heavier by the factor.
                ItemDrop.ItemData.SharedData kin = KinOf(was);
                if (kin != null)
                {
                    TwoHandsAsOne.AsMade(kin, out _, out ItemDrop.ItemData.AnimationState animation,
                        out Attack attack, out Attack secondary);
                    graft.m_animationState = animation;
                    // Cloned so a change to this weapon's attacks never reaches the kin's prefab.
                    graft.m_attack = attack.Clone();
                    graft.m_secondaryAttack = secondary != null ? secondary.Clone() : Empty(was.m_secondaryAttack);
                }
                else
                {
                    graft.m_attack = Heavier(was.m_attack, TwoHandFactor);
                    graft.m_secondaryAttack = was.m_secondaryAttack != null
                        && !string.IsNullOrEmpty(was.m_secondaryAttack.m_attackAnimation)
                        ? Heavier(was.m_secondaryAttack, TwoHandFactor)
                        : Empty(was.m_secondaryAttack);
                }
            }

            // A fresh copy is made on each dressing, so this Add never meets a key already listed.
            Made.Add(graft, new Origin { Shared = was });
            return graft;
        }

        // Put the weapon in its grip, or back to the look it was made with.
        private static void Wear(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null)
            {
                return;
            }

            ItemDrop.ItemData.SharedData graft = Dress(item);
            // Assigned only when different, so a weapon already in the right data is left
            // untouched.
            if (graft != null && graft != item.m_shared)
            {
                item.m_shared = graft;
            }
        }

        // Take the weapon back out of its grip, to the look it was made with.
        private static void Undress(ItemDrop.ItemData item)
        {
            if (Dressed(item))
            {
                // Gives back the original, never a copy of a copy.
                item.m_shared = OriginOf(item.m_shared);
            }
        }

        // Switch the grip of the weapon in the right hand. Nothing changes while the player is dead,
        // attacking or dodging.
        internal static bool Toggle(Player player)
        {
            // Grip and equipment changes in the middle of an attack or dodge are refused.
            if (player == null || player.IsDead() || player.InAttack() || player.InDodge())
            {
                return false;
            }

            ItemDrop.ItemData right = player.RightItem;
            if (right?.m_shared == null)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("stance_nothing"));
                return false;
            }

            // A legend weapon with another form turns into it instead.
            if (LegendForms.TurnOf(OriginOf(right.m_shared)) != null)
            {
                // Legend forms come before Fits, so a legend weapon is turned into its other form
                // even when it takes no grip.
                return LegendForms.Turn(player, right);
            }

            // A weapon that takes no grip says whether two-handing would give it one.
            if (!Fits(right))
            {
                // Suggests turning on two-handing only when that option is off and it would give
                // this weapon a counterpart.
                bool could = (TwoHandsAsOne.Enabled == null || !TwoHandsAsOne.Enabled.Value)
                    && TwoHandsAsOne.Counterpart(right.m_shared, PrefabOf(right)) != null;
                player.Message(MessageHud.MessageType.Center, Loc.T(could ? "stance_needs_two" : "stance_keeps"));
                return false;
            }

            // The new grip is the opposite of the one stored.
            bool both = !WantsBoth(right);
            Grip(player, right, both);
            player.Message(MessageHud.MessageType.Center, Said(right));
            return true;
        }

        // What the player is told about the grip a weapon has: which hands it is held with, and, when the
        // damage changes, the multiplier, rounded to two decimals with a point whatever the language.
        internal static string Said(ItemDrop.ItemData item)
        {
            string said = Loc.T(WantsBoth(item) ? "stance_both" : "stance_one");
            float factor = Factor(item);
            // Approximately, so a factor within float error of 1 shows no multiplier, the same
            // test Bite uses.
            return Mathf.Approximately(factor, 1f)
                ? said
                : said + ", " + Loc.T("stance_damage", factor.ToString("0.##", CultureInfo.InvariantCulture));
        }

        // Put a weapon in a grip without pushing a key, and set the equipment up for it when it is held.
        internal static void Grip(Player player, ItemDrop.ItemData held, bool both)
        {
            if (held == null)
            {
                return;
            }

            if (both)
            {
                // Only "2" is stored; the one-handed grip is the key being absent, which WantsBoth
                // reads as false.
                held.m_customData[GripKey] = Both;
            }
            else
            {
                held.m_customData.Remove(GripKey);
            }

            if (player != null && player.IsItemEquiped(held))
            {
                Fit(player, held);
            }
        }

        // Dress the held weapon for its grip. A two-handed grip takes the other hand's item off, stowing
        // it when it is a shield; once the weapon is back in one hand with that hand free, the stowed
        // shield is taken up again if it is still in the inventory and not broken.
        private static void Fit(Player player, ItemDrop.ItemData held)
        {
            // Read before anything is stowed below, so a shield stowed in this same call is not
            // taken up again at once.
            ItemDrop.ItemData stowed = _stowedBy == player ? _stowed : null;
            Wear(held);

            ItemDrop.ItemData left = player.LeftItem;
            if (held.IsTwoHanded() && left != null)
            {
                if (left.m_shared != null && left.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
                {
                    _stowed = left;
                    _stowedBy = player;
                }

                // Unequipped whether or not it is a shield; only a shield is remembered to come
                // back.
                player.UnequipItem(left, false);
            }

            // Run after the left hand is emptied, so the equipment is set up for the new grip.
            Redress?.Invoke(player);

            // Taken up again only when the weapon is in one hand, the left hand is free and this
            // player had stowed something.
            if (held.IsTwoHanded() || player.LeftItem != null || stowed == null)
            {
                return;
            }

            // Cleared before the equip, so the shield goes back only once, even when equipping it
            // fails.
            _stowed = null;
            _stowedBy = null;
            // A shield with no durability always counts as whole; one that uses durability must
            // have more than 0.
            bool whole = !stowed.m_shared.m_useDurability || stowed.m_durability > 0f;
            // Left off when it is already worn, has broken or is no longer carried.
            if (!stowed.m_equipped && whole && player.GetInventory().ContainsItem(stowed))
            {
                player.EquipItem(stowed, false);
            }
        }

        // Carry the grip out again on the weapon in the hand.
        internal static void Refit()
        {
            Settle();
        }

        // Fit the weapon in the local player's hand again when it is dressed or should be.
        private static void Settle()
        {
            try
            {
                Player player = Player.m_localPlayer;
                // A dead player's equipment is left alone.
                ItemDrop.ItemData right = player != null && !player.IsDead() ? player.RightItem : null;
                // Only a weapon in a grip or one that should be is fitted again, so a change of
                // options takes it out of the grip once the option is off.
                if (right != null && (Dressed(right) || InBoth(right)))
                {
                    Fit(player, right);
                }
            }
            catch (Exception ex)
            {
                Tell(ex);
            }
        }

        private static bool _told;

        private static void Tell(Exception ex)
        {
            if (!_told)
            {
                // Logged once, so an error on every frame's Update does not fill the log.
                _told = true;
                Plugin.Log.LogWarning($"Weapon stances tripped up, so the weapon stays in the grip the game gave it. This is only logged once. {ex.Message}");
            }
        }

        // Before a weapon is equipped, dress it for its grip, so its animations load for the hand it will
        // be held in. Equipping a shield takes a two-handed grip back to one hand.
        [HarmonyPrefix]
        [HarmonyPriority(Priority.High)]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        private static void BeforeEquip(Humanoid __instance, ItemDrop.ItemData item)
        {
            // Nothing is done for an item already worn, whose equip call unequips it.
            if (item?.m_shared == null || __instance is not Player player || player.IsItemEquiped(item))
            {
                return;
            }

            try
            {
                // A weapon two-handing reshaped goes back to its own look first.
                TwoHandsAsOne.Home(item);

                if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
                {
                    // Taking up a shield puts the weapon in a two-handed grip back to one hand.
                    ItemDrop.ItemData twoHanded = player.RightItem;
                    // Only between attacks and dodges, the same rule as the shortcut.
                    if (On && twoHanded != null && InBoth(twoHanded) && !player.InAttack() && !player.InDodge())
                    {
                        twoHanded.m_customData.Remove(GripKey);
                        Wear(twoHanded);
                        // This player's stowed shield is being taken up now, so it must not be
                        // taken up a second time.
                        if (_stowedBy == player)
                        {
                            _stowed = null;
                            _stowedBy = null;
                        }
                    }

                    return;
                }

                // While the option is off, only a weapon still dressed is handled, so it is given
                // back its own look.
                if (!On && !Dressed(item))
                {
                    return;
                }

                Wear(item);

                ItemDrop.ItemData left = player.LeftItem;
                // Remembered here because the game unequips the shield for a two-handed weapon on
                // its own.
                if (item.IsTwoHanded() && InBoth(item) && left?.m_shared != null && left.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
                {
                    _stowed = left;
                    _stowedBy = player;
                }
            }
            catch (Exception ex)
            {
                Tell(ex);
            }
        }

        // After it, to forget a stowing the game did not keep, and to take the weapon out of its grip
        // when it was not equipped after all, so the grip does not outlive its weapon.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        private static void AfterEquip(Humanoid __instance, ItemDrop.ItemData item, bool __result)
        {
            if (item == null || __instance is not Player player)
            {
                return;
            }

            // A failed equip leaves the item off, so its copy is given back unless the item is
            // still worn.
            if (!__result)
            {
                if (!player.IsItemEquiped(item))
                {
                    Undress(item);
                }
                return;
            }

            // Forgets the stowing when the weapon that ended up in the right hand is not held
            // two-handed, as no shield was stowed for it.
            if (_stowedBy == player && player.RightItem == item && !InBoth(item))
            {
                _stowed = null;
                _stowedBy = null;
            }
        }

        // A weapon taken off is given back the look it was made with, so whatever it is turned
        // into next is built from the one the game made.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
        private static void AfterUnequip(Humanoid __instance, ItemDrop.ItemData item)
        {
            // The check that the item is no longer worn keeps a weapon still in the hand in its
            // grip.
            if (item != null && __instance is Player && !__instance.IsItemEquiped(item))
            {
                Undress(item);
            }
        }

        // Carry the stowed shield on the back while the other hand is empty.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.SetupVisEquipment))]
        private static void ShieldOnBack(Humanoid __instance, VisEquipment visEq, bool isRagdoll)
        {
            // The hidden-item accessors are needed to tell that the left hand is really empty;
            // without them nothing is drawn.
            if (isRagdoll || visEq == null || _stowed == null || __instance is not Player player || _stowedBy != player || HiddenLeft == null || HiddenRight == null)
            {
                return;
            }

            // A left item hidden away, such as while swimming, keeps the back slot for itself.
            ItemDrop.ItemData hidden = player.LeftItem ?? HiddenLeft.Invoke(player);
            if (hidden != null)
            {
                return;
            }

            // The hidden right item counts too, so the shield stays on the back while the weapon
            // is put away.
            ItemDrop.ItemData right = player.RightItem ?? HiddenRight.Invoke(player);
            ItemDrop.ItemData stowed = _stowed;
            if (!InBoth(right) || stowed.m_equipped || stowed.m_dropPrefab == null || !player.GetInventory().ContainsItem(stowed))
            {
                return;
            }

            // The prefab name's stable hash is what the game uses to find the model on every
            // machine.
            visEq.SetLeftBackItem(stowed.m_dropPrefab.name.GetStableHashCode(), stowed.m_variant, stowed.m_quality);
        }

        // Scale the damage a weapon deals by the multiplier of its grip, so the tooltips follow it too.
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Low)]
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDamage), typeof(int), typeof(float))]
        private static void Bite(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result)
        {
            if (!On)
            {
                return;
            }

            float factor = Factor(__instance);
            if (!Mathf.Approximately(factor, 1f))
            {
                // Modify scales every damage type alike, so 1.5 turns 20 slash and 10 fire into 30
                // slash and 15 fire.
                __result.Modify(factor);
            }
        }

        // A line on the weapon's tooltip to say how it is held.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
        private static void Tip(ItemDrop.ItemData item, bool crafting, ref string __result)
        {
            // Crafting tooltips describe a recipe, not a held item, so they get no grip line.
            if (!On || crafting || item == null || !Fits(item))
            {
                return;
            }

            __result += "\n" + Loc.T("stance_tip", Said(item));
        }

        // Read the shortcut on the local player's update, and tell the player when the option is off.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        private static void Listen(Player __instance)
        {
            // Only the local player reads the key, since Update runs on every player the client
            // knows.
            if (Key == null || __instance == null || __instance != Player.m_localPlayer
                || Key.Value.MainKey == KeyCode.None || !Shortcuts.Down(Key.Value))
            {
                return;
            }

            if (!On)
            {
                __instance.Message(MessageHud.MessageType.Center, Loc.T("stance_off"));
                return;
            }

            try
            {
                Toggle(__instance);
            }
            catch (Exception ex)
            {
                Tell(ex);
            }
        }
    }
}
