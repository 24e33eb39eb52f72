/*
 * Adapts weapons handed to creature companions so their animator can swing them, retunes the AI
 * attack settings, scales damage down, and keeps the right weapons, shields and arrows on the body
 * while spares go to the companion's bag container. Every edit goes to a shallow copy of an item's
 * SharedData, so only that one item changes. The weak tables Prepared and Scaled mark copies that
 * were already handled, so repeated ticks stop early, and Copy carries those marks to any later
 * copy. RememberNativeAttacks fills Donors, NativeNames and NativePrefabs, and IsNative,
 * SwingAnimation and NativeWeapons read from them. Creature-only weapons taken off the body are
 * stored as a comma list on the companion's ZDO, which RestoreNativeWeapons reads back and clears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content {
    internal static class CompanionCombat {
        /// <summary>
        /// ZDO key holding a comma-separated list of prefab names; RememberNative appends to it and
        /// RestoreNativeWeapons reads it back, then empties it.
        /// </summary>
        internal const string NativeKitKey = "MP_NativeKit";
        /// <summary>
        /// Custom-data key that marks an ammo stack created by StockQuiver. IsQuiver checks only
        /// that the key is present, so the stored value never matters.
        /// </summary>
        internal const string QuiverKey = "MP_Quiver";
        /// <summary>
        /// Stack count a quiver is set to or topped up to. StockQuiver never takes this ammo out of
        /// the bag.
        /// </summary>
        private const int QuiverSize = 20;

        /// <summary>
        /// MemberwiseClone is protected, so it is reached through reflection. The copy is shallow:
        /// reference fields stay shared with the source until a caller replaces them, which is why
        /// MakeUsable and PrepareFists also clone the Attack.
        /// </summary>
        private static readonly MethodInfo ShallowCopy = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Holds SharedData that is already usable by a companion; only the presence of a key
        /// matters, and the weak keys drop out when the data is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<ItemDrop.ItemData.SharedData, object> Prepared = new ConditionalWeakTable<ItemDrop.ItemData.SharedData, object>();
        /// <summary>
        /// Instance IDs of companions already reported by Report. Once it holds more than 512 IDs
        /// it is cleared, and a companion may then be reported again.
        /// </summary>
        private static readonly HashSet<int> Reported = new HashSet<int>();
        /// <summary>
        /// Holds SharedData whose damage has already been scaled, so ScaleDamage never applies its
        /// factor twice.
        /// </summary>
        private static readonly ConditionalWeakTable<ItemDrop.ItemData.SharedData, object> Scaled = new ConditionalWeakTable<ItemDrop.ItemData.SharedData, object>();
        private static readonly object Mark = new object();
        /// <summary>
        /// Native weapons that have an attack animation and a positive AI range, taken only from
        /// the first RememberNativeAttacks call that finds any.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> Donors = new List<ItemDrop.ItemData>();
        /// <summary>
        /// Native item names (m_shared.m_name) and prefab names, collected from every humanoid
        /// passed to RememberNativeAttacks and never removed.
        /// </summary>
        private static readonly HashSet<string> NativeNames = new HashSet<string>();
        private static readonly HashSet<string> NativePrefabs = new HashSet<string>();
        private static readonly HashSet<string> Logged = new HashSet<string>();
        private const string FistsPrefab = "MP_CompanionFists";
        /// <summary>
        /// One cloned fists ItemDrop created by the first successful PrepareFists and then shared
        /// by every companion.
        /// </summary>
        private static ItemDrop _fists;

        internal static string SwingAnimation {
            get {
                // Returns the trigger of the first non-ranged donor that has an animation, and
                // falls back to "attack_poke" when there is none.
                foreach (ItemDrop.ItemData item in Donors) {
                    if (item?.m_shared?.m_attack != null && !IsRanged(item.m_shared.m_attack) && !string.IsNullOrEmpty(item.m_shared.m_attack.m_attackAnimation)) {
                        return TriggerFor(item.m_shared.m_attack);
                    }
                }
                return "attack_poke";
            }
        }

        /// <summary>
        /// Builds the animator trigger name for an attack. Chained or randomised attacks use the
        /// name with "0" appended: an animation "x" with 3 chain levels gives "x0", and one level
        /// with no random set gives "x". A null attack or empty animation gives "".
        /// </summary>
        internal static string TriggerFor(Attack attack) {
            if (attack == null || string.IsNullOrEmpty(attack.m_attackAnimation)) {
                return "";
            }
            if (attack.m_attackChainLevels > 1 || attack.m_attackRandomAnimations >= 2) {
                return attack.m_attackAnimation + "0";
            }
            return attack.m_attackAnimation;
        }

        private static void Flag(ConditionalWeakTable<ItemDrop.ItemData.SharedData, object> table, ItemDrop.ItemData.SharedData shared) {
            // ConditionalWeakTable.Add throws on a key that is already present, so the key is
            // checked first.
            if (shared != null && !table.TryGetValue(shared, out _)) {
                table.Add(shared, Mark);
            }
        }

        /// <summary>
        /// Returns a shallow copy of the data that keeps the source's Prepared and Scaled marks.
        /// For example, a ScaleDamage copy of a prepared weapon stays prepared, so MakeUsable
        /// returns early for it. Returns null if the source is null or the clone fails.
        /// </summary>
        private static ItemDrop.ItemData.SharedData Copy(ItemDrop.ItemData.SharedData source) {
            ItemDrop.ItemData.SharedData shared = source != null ? ShallowCopy?.Invoke(source, null) as ItemDrop.ItemData.SharedData : null;
            if (shared == null) {
                return null;
            }
            if (Prepared.TryGetValue(source, out _)) {
                Flag(Prepared, shared);
            }
            if (Scaled.TryGetValue(source, out _)) {
                Flag(Scaled, shared);
            }
            return shared;
        }

        /// <summary>
        /// Returns true when the weapon already works or now works for this companion. It clones
        /// the attack and, if the rig lacks the trigger, borrows an animation. Viking bodies borrow
        /// from a game weapon of the same skill; other bodies borrow from a native weapon of the
        /// same kind. It then installs a tuned copy of the SharedData.
        /// </summary>
        internal static bool MakeUsable(Character companion, ItemDrop.ItemData weapon, IEnumerable<ItemDrop.ItemData> nativeWeapons) {
            if (companion == null || weapon?.m_shared?.m_attack == null) {
                return false;
            }
            // Data that is already prepared, including copies that inherited the mark through
            // Copy, needs no further work.
            if (Prepared.TryGetValue(weapon.m_shared, out _)) {
                return true;
            }
            ZSyncAnimation zanim = companion.GetZAnim();
            if (zanim == null) {
                return false;
            }
            // Edits go to a clone so the attack object the source data still points at stays
            // unchanged.
            Attack attack = weapon.m_shared.m_attack.Clone();
            // A Bow item counts as ranged even when its attack type is not a projectile type.
            bool ranged = IsRanged(attack) || weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow;
            bool viking = VikingBody.IsViking(companion);
            if (!Supported(zanim, TriggerFor(attack))) {
                ItemDrop.ItemData twin = viking ? GameTwin(zanim, weapon, ranged) : null;
                if (twin != null) {
                    attack.m_attackAnimation = twin.m_shared.m_attack.m_attackAnimation;
                    attack.m_attackRandomAnimations = twin.m_shared.m_attack.m_attackRandomAnimations;
                    attack.m_attackChainLevels = twin.m_shared.m_attack.m_attackChainLevels;
                    if (Logged.Add("twin " + weapon.m_shared.m_name)) {
                        Plugin.Log.LogInfo("Companion weapon " + CompanionSense.Plain(weapon.m_shared.m_name) + " has a swing the companion's body does not know, so it borrows the swing of " + CompanionSense.Plain(twin.m_shared.m_name) + ".");
                    }
                } else if (viking) {
                    Report(companion, zanim, weapon);
                } else {
                    // A donor must match the weapon's ranged or melee kind, and the rig must have
                    // its trigger. NativeWeapons lists Donors first, so those are preferred.
                    ItemDrop.ItemData donor = nativeWeapons != null ? nativeWeapons.FirstOrDefault(n => n?.m_shared?.m_attack != null && IsRanged(n.m_shared.m_attack) == ranged && Supported(zanim, TriggerFor(n.m_shared.m_attack))) : null;
                    if (donor == null) {
                        Report(companion, zanim, weapon);
                        return false;
                    }
                    attack.m_attackAnimation = donor.m_shared.m_attack.m_attackAnimation;
                    attack.m_attackRandomAnimations = donor.m_shared.m_attack.m_attackRandomAnimations;
                    attack.m_attackChainLevels = donor.m_shared.m_attack.m_attackChainLevels;
                }
            }
            // The copy is taken only after a usable animation is settled, so a failure above
            // leaves the item's data untouched.
            ItemDrop.ItemData.SharedData shared = Copy(weapon.m_shared);
            if (shared == null) {
                return false;
            }
            // With reload and bow draw cleared, the attack fires directly without those steps.
            attack.m_requiresReload = false;
            attack.m_bowDraw = false;
            shared.m_attack = attack;
            Tune(shared, attack, ranged);
            // Only this item points at the new data; other items that share the old data keep it.
            weapon.m_shared = shared;
            Flag(Prepared, shared);
            // The log key includes the body kind, so each weapon is logged once per process for
            // each body kind.
            if (Logged.Add("ready " + (viking ? "viking " : "dverger ") + shared.m_name)) {
                Plugin.Log.LogInfo($"Companion weapon ready on the {(viking ? "Viking" : "Dverger")} body: {CompanionSense.Plain(shared.m_name)} ({(ranged ? "ranged" : "melee")}, reach {shared.m_aiAttackRange:0.#} m, every {shared.m_aiAttackInterval:0.#} s, animation '{TriggerFor(attack)}')");
            }
            return true;
        }

        /// <summary>
        /// Scans ObjectDB for another weapon with the same skill and ranged kind whose trigger this
        /// rig supports. A match with the same item type is returned at once; otherwise the first
        /// match of any weapon type is returned, or null. The weapon's own SharedData is skipped.
        /// </summary>
        private static ItemDrop.ItemData GameTwin(ZSyncAnimation zanim, ItemDrop.ItemData weapon, bool ranged) {
            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_items == null) {
                return null;
            }
            ItemDrop.ItemData fallback = null;
            foreach (GameObject prefab in db.m_items) {
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                ItemDrop.ItemData.SharedData shared = drop?.m_itemData?.m_shared;
                if (shared?.m_attack == null || shared == weapon.m_shared || !IsWeapon(shared.m_itemType) || shared.m_skillType != weapon.m_shared.m_skillType) {
                    continue;
                }
                if ((IsRanged(shared.m_attack) || shared.m_itemType == ItemDrop.ItemData.ItemType.Bow) != ranged || !Supported(zanim, TriggerFor(shared.m_attack))) {
                    continue;
                }
                if (shared.m_itemType == weapon.m_shared.m_itemType) {
                    return drop.m_itemData;
                }
                fallback ??= drop.m_itemData;
            }
            return fallback;
        }

        /// <summary>
        /// Ranged weapons get fixed values. Melee reach comes from the attack range minus 0.2,
        /// clamped to 1.6–3.4 m, with 2 used when the range is 0 or less. For example, 2.5 gives
        /// 2.3, 4 gives 3.4, and 0 gives 1.8.
        /// </summary>
        private static void Tune(ItemDrop.ItemData.SharedData shared, Attack attack, bool ranged) {
            if (ranged) {
                shared.m_aiAttackRange = 30f;
                shared.m_aiAttackRangeMin = 4f;
                shared.m_aiAttackInterval = 2.5f;
                shared.m_aiAttackMaxAngle = 10f;
            } else {
                float reach = attack.m_attackRange > 0f ? attack.m_attackRange : 2f;
                shared.m_aiAttackRange = Mathf.Clamp(reach - 0.2f, 1.6f, 3.4f);
                shared.m_aiAttackRangeMin = 0f;
                shared.m_aiAttackInterval = 1.2f;
                shared.m_aiAttackMaxAngle = 25f;
            }
            // The remaining settings aim the weapon at enemies and allow it while walking, at any
            // health and in any place, but not while swimming or flying.
            shared.m_aiTargetType = ItemDrop.ItemData.AiTarget.Enemy;
            shared.m_aiPrioritized = true;
            shared.m_aiPrioritizedIfAngleCheckValid = false;
            shared.m_aiInvertAngleCheck = false;
            shared.m_aiWhenWalking = true;
            shared.m_aiWhenSwiming = false;
            shared.m_aiWhenFlying = false;
            shared.m_aiInDungeonOnly = false;
            shared.m_aiInMistOnly = false;
            shared.m_aiMinHealthPercentage = 0f;
            shared.m_aiMaxHealthPercentage = 1f;
        }

        /// <summary>
        /// The first call clones the humanoid's unarmed weapon prefab through Jotunn under
        /// FistsPrefab, tunes a copy as melee with a 1 s interval, and leaves it not prioritized.
        /// Later calls just hand out the cached fists. If the setup fails, _fists stays null and
        /// the humanoid keeps its own unarmed weapon.
        /// </summary>
        internal static void PrepareFists(Humanoid humanoid) {
            if (humanoid == null || humanoid.m_unarmedWeapon == null) {
                return;
            }
            if (_fists == null) {
                GameObject clone = PrefabManager.Instance.CreateClonedPrefab(FistsPrefab, humanoid.m_unarmedWeapon.gameObject);
                ItemDrop drop = clone != null ? clone.GetComponent<ItemDrop>() : null;
                ItemDrop.ItemData.SharedData shared = drop != null && drop.m_itemData != null ? Copy(drop.m_itemData.m_shared) : null;
                if (shared?.m_attack == null) {
                    Plugin.Log.LogWarning("Could not ready a companion's fists; with nothing in hand it just follows.");
                    return;
                }
                Attack attack = shared.m_attack.Clone();
                shared.m_attack = attack;
                Tune(shared, attack, false);
                shared.m_aiAttackInterval = 1f;
                shared.m_aiPrioritized = false;
                drop.m_itemData.m_shared = shared;
                Flag(Prepared, shared);
                _fists = drop;
                Plugin.Log.LogInfo($"Companion fists ready: reach {shared.m_aiAttackRange:0.#} m, animation '{TriggerFor(attack)}'");
            }
            humanoid.m_unarmedWeapon = _fists;
        }

        private static bool IsRanged(Attack attack) {
            // Both projectile attack types count as ranged; every other attack type counts as
            // melee.
            return attack.m_attackType == Attack.AttackType.Projectile || attack.m_attackType == Attack.AttackType.TriggerProjectile;
        }

        /// <summary>
        /// Bows always count as ranged. Other items count only when they are a weapon type with a
        /// projectile attack.
        /// </summary>
        internal static bool IsRangedWeapon(ItemDrop.ItemData item) {
            if (item?.m_shared == null) {
                return false;
            }
            if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow) {
                return true;
            }
            return item.m_shared.m_attack != null && IsWeapon(item.m_shared.m_itemType) && IsRanged(item.m_shared.m_attack);
        }

        /// <summary>
        /// A weapon with no ammo type counts as having ammo. Otherwise the given inventory must
        /// hold a matching ammo item: the bag in Settle and StockQuiver's callers, the body in
        /// KeepsTheBow.
        /// </summary>
        internal static bool HasAmmo(Inventory inventory, ItemDrop.ItemData weapon) {
            string ammoName = weapon?.m_shared?.m_ammoType;
            if (string.IsNullOrEmpty(ammoName)) {
                return true;
            }
            return inventory != null && inventory.GetAmmoItem(ammoName, null) != null;
        }

        /// <summary>
        /// An empty name is never supported, which covers TriggerFor's "" result.
        /// </summary>
        private static bool Supported(ZSyncAnimation zanim, string animation) {
            return !string.IsNullOrEmpty(animation) && zanim.HasParameter(animation, AnimatorControllerParameterType.Trigger);
        }

        /// <summary>
        /// Logs at most once per companion instance, naming the missing trigger, then lists the
        /// rig's trigger parameters sorted by name.
        /// </summary>
        private static void Report(Character companion, ZSyncAnimation zanim, ItemDrop.ItemData weapon) {
            int id = companion.GetInstanceID();
            if (Reported.Count > 512) {
                Reported.Clear();
            }
            if (!Reported.Add(id)) {
                return;
            }
            Plugin.Log.LogInfo("Companion cannot swing " + CompanionSense.Plain(weapon.m_shared.m_name) + ": its rig has no '" + TriggerFor(weapon.m_shared.m_attack) + "' attack, so it keeps its own weapon.");
            Animator anim = companion.GetComponentInChildren<Animator>();
            if (anim != null && anim.runtimeAnimatorController != null) {
                string[] names = anim.parameters.Where(p => p.type == AnimatorControllerParameterType.Trigger).Select(p => p.name).OrderBy(n => n).ToArray();
                Plugin.Log.LogInfo("Attacks this companion's rig does support: " + (names.Length > 0 ? string.Join(", ", names) : "none found"));
            }
        }

        /// <summary>
        /// Skips strengths of 0.999 or more, and data that is already scaled. Otherwise it scales
        /// both base and per-level damage on a copy; for example, strength 0.5 halves every listed
        /// damage type. The Scaled mark stops later ticks from halving it again.
        /// </summary>
        internal static void ScaleDamage(ItemDrop.ItemData weapon, float strength) {
            if (weapon?.m_shared == null || strength >= 0.999f || Scaled.TryGetValue(weapon.m_shared, out _)) {
                return;
            }
            ItemDrop.ItemData.SharedData shared = Copy(weapon.m_shared);
            if (shared == null) {
                return;
            }
            shared.m_damages = Scale(shared.m_damages, strength);
            shared.m_damagesPerLevel = Scale(shared.m_damagesPerLevel, strength);
            weapon.m_shared = shared;
            Flag(Scaled, shared);
            if (Logged.Add("scaled " + shared.m_name)) {
                Plugin.Log.LogInfo($"Companion weapon scaled to {strength:P0} of full strength: {CompanionSense.Plain(shared.m_name)}");
            }
        }

        /// <summary>
        /// Multiplies each listed damage field by f and returns the result, which callers assign
        /// back.
        /// </summary>
        private static HitData.DamageTypes Scale(HitData.DamageTypes d, float f) {
            d.m_damage *= f; d.m_blunt *= f; d.m_slash *= f; d.m_pierce *= f;
            d.m_chop *= f; d.m_pickaxe *= f; d.m_fire *= f; d.m_frost *= f;
            d.m_lightning *= f; d.m_poison *= f; d.m_spirit *= f;
            return d;
        }

        /// <summary>
        /// Only these four item types count as weapons; shields, torches and every other type do
        /// not.
        /// </summary>
        internal static bool IsWeapon(ItemDrop.ItemData.ItemType type) {
            return type == ItemDrop.ItemData.ItemType.OneHandedWeapon || type == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft || type == ItemDrop.ItemData.ItemType.Bow;
        }

        /// <summary>
        /// Runs over a snapshot of the body inventory. Non-native weapons that are not yet prepared
        /// are made usable, and a failed attempt is ignored. The native list is built at most once
        /// per call, and only when needed. Equipped or given weapons are scaled, except that ranged
        /// ones keep full strength while CompanionBowSkill.On is set.
        /// </summary>
        internal static void EnsureUsable(Character companion, Humanoid humanoid, float strength) {
            Inventory inventory = humanoid != null ? humanoid.GetInventory() : null;
            if (inventory == null) {
                return;
            }
            List<ItemDrop.ItemData> natives = null;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems().ToList()) {
                if (item?.m_shared == null || !IsWeapon(item.m_shared.m_itemType)) {
                    continue;
                }
                if (!IsNative(item) && !Prepared.TryGetValue(item.m_shared, out _)) {
                    natives ??= NativeWeapons(humanoid);
                    MakeUsable(companion, item, natives);
                }
                if (item.m_equipped || IsGiven(item)) {
                    ScaleDamage(item, CompanionBowSkill.On && IsRangedWeapon(item) ? 1f : strength);
                }
            }
        }

        private static bool IsGiven(ItemDrop.ItemData item) {
            return CompanionGear.IsGiven(item);
        }

        /// <summary>
        /// Does nothing during an attack, under a manual loadout, or while weapons are put away. It
        /// settles the melee slot and then the ranged slot unless either is locked, then tries to
        /// fill the left hand with a shield.
        /// </summary>
        internal static void KeepSidearm(Container bag, Humanoid humanoid) {
            Inventory bagInv = bag != null ? bag.GetInventory() : null;
            Inventory bodyInv = humanoid != null ? humanoid.GetInventory() : null;
            if (bagInv == null || bodyInv == null || humanoid.InAttack() || CompanionLoadout.Manual(humanoid) || CompanionUnarm.WeaponsPutAway(humanoid)) {
                return;
            }
            if (!CompanionArmoury.Locked(humanoid, CompanionLoadout.Slot.Right)) {
                Settle(bagInv, bodyInv, humanoid, false);
            }
            if (!CompanionArmoury.Locked(humanoid, CompanionLoadout.Slot.Ranged)) {
                Settle(bagInv, bodyInv, humanoid, true);
            }
            ReequipShield(humanoid, bodyInv);
        }

        /// <summary>
        /// Sorts the given weapons of one kind with equipped ones first, then by rank. An equipped
        /// weapon with ammo is kept. An equipped bow without ammo is swapped for the best
        /// unequipped melee weapon, or simply unequipped. The first unequipped usable one is kept
        /// if nothing is kept yet, and the rest leave the body. If nothing is kept, the best
        /// fitting spare is pulled from the bag.
        /// </summary>
        private static void Settle(Inventory bagInv, Inventory bodyInv, Humanoid humanoid, bool ranged) {
            List<ItemDrop.ItemData> given = bodyInv.GetAllItems()
                .Where(i => i?.m_shared != null && IsWeapon(i.m_shared.m_itemType) && !IsNative(i) && IsRangedWeapon(i) == ranged)
                .OrderByDescending(i => i.m_equipped).ThenByDescending(i => CompanionGear.Rank(i)).ToList();
            ItemDrop.ItemData keep = null;
            foreach (ItemDrop.ItemData weapon in given) {
                // Melee weapons never need ammo, so only bows check the bag.
                bool haveAmmo = !ranged || HasAmmo(bagInv, weapon);
                if (weapon.m_equipped) {
                    if (haveAmmo) {
                        keep = weapon;
                        continue;
                    }
                    ItemDrop.ItemData instead = bodyInv.GetAllItems()
                        .Where(i => i?.m_shared != null && !i.m_equipped && IsWeapon(i.m_shared.m_itemType) && !IsRangedWeapon(i) && !IsNative(i))
                        .OrderByDescending(i => CompanionGear.Rank(i)).FirstOrDefault();
                    if (instead != null) {
                        humanoid.EquipItem(instead, false);
                    } else {
                        humanoid.UnequipItem(weapon, false);
                    }
                    if (CompanionFight.Logging) {
                        CompanionFight.Log(humanoid.m_name + " put its " + CompanionSense.Plain(weapon.m_shared.m_name) + " away: no " + weapon.m_shared.m_ammoType + " in its bag.");
                    }
                    continue;
                }
                if (haveAmmo && keep == null) {
                    keep = weapon;
                    continue;
                }
                if (!weapon.m_equipped) {
                    ItemDrop.ItemData plain = CompanionGear.Plain(weapon);
                    // Kit items are simply removed from the body. Other items are removed only
                    // after the bag accepts a plain copy, so nothing is lost when the bag is full.
                    if (CompanionGear.IsKit(weapon) || bagInv.AddItem(plain)) {
                        bodyInv.RemoveItem(weapon);
                    }
                }
            }
            if (keep != null) {
                return;
            }
            // A spare must have an icon, must not be creature-only, must match the kind, and for
            // bows must have ammo in the bag.
            ItemDrop.ItemData spare = bagInv.GetAllItems()
                .Where(i => i?.m_shared != null && IsWeapon(i.m_shared.m_itemType) && !IsNative(i) && HasIcon(i) && !IsCreatureOnly(i)
                    && IsRangedWeapon(i) == ranged && (!ranged || HasAmmo(bagInv, i)))
                .OrderByDescending(i => CompanionGear.Rank(i)).FirstOrDefault();
            if (spare == null) {
                return;
            }
            // Only one unit moves to the body, and the bag loses that unit only after the body
            // accepts the clone.
            ItemDrop.ItemData clone = spare.Clone();
            clone.m_stack = 1;
            clone.m_equipped = false;
            // The clone is tagged as given so EnsureUsable, which the companion's tick runs next,
            // scales it, and so it is treated as the player's.
            clone.m_customData["MP_Given"] = "1";
            if (!bodyInv.AddItem(clone)) {
                return;
            }
            bagInv.RemoveItem(spare, 1);
            // The clone is equipped only if the hand is empty or holds the unarmed weapon, so a
            // weapon already held stays in hand.
            if (humanoid.GetCurrentWeapon() == null || humanoid.GetCurrentWeapon() == (humanoid.m_unarmedWeapon != null ? humanoid.m_unarmedWeapon.m_itemData : null)) {
                humanoid.EquipItem(clone, false);
            }
            if (CompanionFight.Logging) {
                CompanionFight.Log(humanoid.m_name + " keeps " + CompanionSense.Plain(clone.m_shared.m_name) + " to hand as its " + (ranged ? "bow" : "close weapon") + ".");
            }
        }

        /// <summary>
        /// Acts only when the left hand is empty and the right hand is empty or holds a one-handed
        /// weapon, then equips the highest-ranked unequipped shield from the body.
        /// </summary>
        private static void ReequipShield(Humanoid humanoid, Inventory bodyInv) {
            ItemDrop.ItemData right = humanoid.RightItem;
            if (humanoid.LeftItem != null || (right != null && right.m_shared.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon)) {
                return;
            }
            ItemDrop.ItemData shield = bodyInv.GetAllItems()
                .Where(i => i?.m_shared != null && !i.m_equipped && i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
                .OrderByDescending(i => CompanionGear.Rank(i)).FirstOrDefault();
            if (shield != null) {
                humanoid.EquipItem(shield, false);
            }
        }

        internal static bool IsQuiver(ItemDrop.ItemData item) {
            return item?.m_customData != null && item.m_customData.ContainsKey(QuiverKey);
        }

        /// <summary>
        /// Finds the first ranged weapon on the body that has an ammo type, and the matching ammo
        /// in the bag. It keeps the first quiver with that ammo's prefab and removes every other
        /// quiver; with no bow or no ammo, all quivers go. The kept quiver is topped up to
        /// QuiverSize, or a new one is cloned from the bag ammo without taking any from the bag.
        /// </summary>
        internal static void StockQuiver(Container bag, Humanoid humanoid) {
            Inventory bagInv = bag != null ? bag.GetInventory() : null;
            Inventory bodyInv = humanoid != null ? humanoid.GetInventory() : null;
            if (bagInv == null || bodyInv == null || humanoid.InAttack()) {
                return;
            }
            ItemDrop.ItemData bow = bodyInv.GetAllItems().FirstOrDefault(i => IsRangedWeapon(i) && !string.IsNullOrEmpty(i.m_shared.m_ammoType));
            ItemDrop.ItemData fitting = bow != null ? bagInv.GetAmmoItem(bow.m_shared.m_ammoType, null) : null;
            ItemDrop.ItemData keep = null;
            foreach (ItemDrop.ItemData quiver in bodyInv.GetAllItems().Where(IsQuiver).ToList()) {
                if (fitting != null && keep == null && quiver.m_dropPrefab == fitting.m_dropPrefab) {
                    keep = quiver;
                    continue;
                }
                humanoid.UnequipItem(quiver, false);
                bodyInv.RemoveItem(quiver);
            }
            if (fitting == null) {
                return;
            }
            if (keep != null) {
                if (keep.m_stack < QuiverSize) {
                    keep.m_stack = QuiverSize;
                }
                return;
            }
            ItemDrop.ItemData clone = fitting.Clone();
            clone.m_stack = QuiverSize;
            clone.m_equipped = false;
            // The given tag is dropped so the quiver is not handled as a player-given item.
            clone.m_customData.Remove("MP_Given");
            clone.m_customData[QuiverKey] = "1";
            bodyInv.AddItem(clone);
        }

        /// <summary>
        /// Matches on the shared item name, so any item with the same name as a native one counts
        /// as native.
        /// </summary>
        internal static bool IsNative(ItemDrop.ItemData item) {
            return item?.m_shared != null && NativeNames.Contains(item.m_shared.m_name);
        }

        /// <summary>
        /// True only for a native prefab that no recipe in ObjectDB crafts. It is false for
        /// non-native prefabs, and also when ObjectDB or its recipes are not loaded.
        /// </summary>
        internal static bool IsCreatureOnly(string prefabName) {
            if (string.IsNullOrEmpty(prefabName) || !NativePrefabs.Contains(prefabName)) {
                return false;
            }
            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_recipes == null) {
                return false;
            }
            foreach (Recipe recipe in db.m_recipes) {
                if (recipe != null && recipe.m_item != null && recipe.m_item.gameObject.name == prefabName) {
                    return false;
                }
            }
            return true;
        }

        internal static bool IsCreatureOnly(ItemDrop.ItemData item) {
            return item?.m_dropPrefab != null && IsCreatureOnly(item.m_dropPrefab.name);
        }

        internal static bool IsNativePrefab(ItemDrop.ItemData item) {
            return item?.m_dropPrefab != null && NativePrefabs.Contains(item.m_dropPrefab.name);
        }

        /// <summary>
        /// True when the body has an equipped weapon that is not native.
        /// </summary>
        internal static bool PlayerArmed(Humanoid humanoid) {
            Inventory inventory = humanoid != null ? humanoid.GetInventory() : null;
            if (inventory == null) {
                return false;
            }
            return inventory.GetAllItems().Any(i => i?.m_shared != null && i.m_equipped && IsWeapon(i.m_shared.m_itemType) && !IsNative(i));
        }

        /// <summary>
        /// Runs only while the companion holds a non-native weapon. Each native weapon is
        /// unequipped. Creature-only or iconless ones are recorded on the ZDO and deleted, because
        /// the bag could not show them. The rest move to the bag as plain copies, and are equipped
        /// again if the bag refuses them.
        /// </summary>
        internal static void StashNativeWeapons(Container bag, Humanoid humanoid) {
            Inventory bodyInv = humanoid != null ? humanoid.GetInventory() : null;
            Inventory bagInv = bag != null ? bag.GetInventory() : null;
            if (bodyInv == null || bagInv == null || !PlayerArmed(humanoid)) {
                return;
            }
            foreach (ItemDrop.ItemData weapon in bodyInv.GetAllItems().ToList()) {
                if (weapon?.m_shared == null || !IsWeapon(weapon.m_shared.m_itemType) || !IsNative(weapon)) {
                    continue;
                }
                humanoid.UnequipItem(weapon, false);
                if (IsCreatureOnly(weapon) || !HasIcon(weapon)) {
                    RememberNative(humanoid, weapon);
                    bodyInv.RemoveItem(weapon);
                    Plugin.Log.LogInfo("Companion set aside its own " + CompanionSense.Plain(weapon.m_shared.m_name) + "; using what you gave it instead.");
                    continue;
                }
                ItemDrop.ItemData plain = CompanionGear.Plain(weapon);
                if (bagInv.AddItem(plain)) {
                    bodyInv.RemoveItem(weapon);
                } else {
                    humanoid.EquipItem(weapon, false);
                }
                Plugin.Log.LogInfo("Companion put away its own " + CompanionSense.Plain(weapon.m_shared.m_name) + "; using what you gave it instead.");
            }
        }

        /// <summary>
        /// An item with no icon array, or an empty one, cannot be shown in the bag.
        /// </summary>
        internal static bool HasIcon(ItemDrop.ItemData item) {
            Sprite[] icons = item?.m_shared?.m_icons;
            return icons != null && icons.Length > 0;
        }

        /// <summary>
        /// Appends the item's prefab name to the comma list on the companion's ZDO, skipping
        /// duplicates. Empty entries from splitting "" are filtered out, so the list never starts
        /// with a blank.
        /// </summary>
        internal static void RememberNative(Humanoid humanoid, ItemDrop.ItemData item) {
            ZNetView view = humanoid != null ? humanoid.GetComponent<ZNetView>() : null;
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            string prefab = item?.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            if (zdo == null || string.IsNullOrEmpty(prefab)) {
                return;
            }
            List<string> names = zdo.GetString(NativeKitKey, "").Split(',').Where(s => s.Length > 0).ToList();
            if (!names.Contains(prefab)) {
                names.Add(prefab);
                zdo.Set(NativeKitKey, string.Join(",", names));
            }
        }

        /// <summary>
        /// Removes every bag item that has no icon or is creature-only. Native prefabs among them
        /// are recorded first, so RestoreNativeWeapons can bring them back.
        /// </summary>
        internal static void ClearUnshowable(Container bag, Humanoid humanoid) {
            Inventory bagInv = bag != null ? bag.GetInventory() : null;
            if (bagInv == null) {
                return;
            }
            foreach (ItemDrop.ItemData item in bagInv.GetAllItems().ToList()) {
                if (item?.m_shared == null || (HasIcon(item) && !IsCreatureOnly(item))) {
                    continue;
                }
                if (IsNativePrefab(item)) {
                    RememberNative(humanoid, item);
                }
                bagInv.RemoveItem(item);
                Plugin.Log.LogInfo("Took " + CompanionSense.Plain(item.m_shared.m_name) + " out of a companion's bag: it has no picture, so the bag could not show it.");
            }
        }

        /// <summary>
        /// Runs only when the body holds no weapon at all and the loadout allows weapons. It
        /// recreates each remembered prefab, skipping names ObjectDB lacks, and equips the first
        /// weapon added. The list is cleared even if some adds failed.
        /// </summary>
        internal static void RestoreNativeWeapons(Humanoid humanoid) {
            Inventory inventory = humanoid != null ? humanoid.GetInventory() : null;
            ZNetView view = humanoid != null ? humanoid.GetComponent<ZNetView>() : null;
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (inventory == null || zdo == null || ObjectDB.instance == null || CompanionLoadout.NoWeapons(humanoid)) {
                return;
            }
            string names = zdo.GetString(NativeKitKey, "");
            if (string.IsNullOrEmpty(names) || inventory.GetAllItems().Any(i => i?.m_shared != null && IsWeapon(i.m_shared.m_itemType))) {
                return;
            }
            ItemDrop.ItemData best = null;
            foreach (string name in names.Split(',')) {
                GameObject prefab = name.Length > 0 ? ObjectDB.instance.GetItemPrefab(name) : null;
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null) {
                    continue;
                }
                ItemDrop.ItemData item = drop.m_itemData.Clone();
                // The drop prefab is set so IsNativePrefab and IsCreatureOnly, which read it,
                // recognise the restored item.
                item.m_dropPrefab = prefab;
                item.m_stack = 1;
                if (inventory.AddItem(item) && best == null && IsWeapon(item.m_shared.m_itemType)) {
                    best = item;
                }
            }
            zdo.Set(NativeKitKey, "");
            if (best != null) {
                humanoid.EquipItem(best, false);
                Plugin.Log.LogInfo("Companion took its own " + CompanionSense.Plain(best.m_shared.m_name) + " back: it had nothing else to fight with.");
            }
        }

        /// <summary>
        /// Gathers the prefabs from default items, random weapons, random items and random sets,
        /// and registers their names as native. Donors fill only while the list is empty, so the
        /// first call that finds a fitting weapon decides them.
        /// </summary>
        internal static void RememberNativeAttacks(Humanoid humanoid) {
            if (humanoid == null) {
                return;
            }
            bool first = Donors.Count == 0;
            List<GameObject> prefabs = new List<GameObject>();
            if (humanoid.m_defaultItems != null) {
                prefabs.AddRange(humanoid.m_defaultItems);
            }
            if (humanoid.m_randomWeapon != null) {
                prefabs.AddRange(humanoid.m_randomWeapon);
            }
            if (humanoid.m_randomItems != null) {
                prefabs.AddRange(humanoid.m_randomItems.Where(r => r != null).Select(r => r.m_prefab));
            }
            if (humanoid.m_randomSets != null) {
                foreach (Humanoid.ItemSet set in humanoid.m_randomSets.Where(s => s?.m_items != null)) {
                    prefabs.AddRange(set.m_items);
                }
            }
            foreach (GameObject prefab in prefabs) {
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                ItemDrop.ItemData item = drop != null ? drop.m_itemData : null;
                if (item?.m_shared == null) {
                    continue;
                }
                NativeNames.Add(item.m_shared.m_name);
                NativePrefabs.Add(prefab.name);
                if (first && IsWeapon(item.m_shared.m_itemType) && item.m_shared.m_attack != null && !string.IsNullOrEmpty(item.m_shared.m_attack.m_attackAnimation) && item.m_shared.m_aiAttackRange > 0f) {
                    Donors.Add(item);
                }
            }
            if (first && Donors.Count > 0) {
                Plugin.Log.LogInfo("Companion attack animations available from base creature: " + string.Join(", ", Donors.Select(d => d.m_shared.m_name + " (" + d.m_shared.m_attack.m_attackAnimation + ")")));
            }
        }

        /// <summary>
        /// Distance to a creature's edge (centre distance minus its radius), or centre distance to
        /// a static target, or -1 when there is no target.
        /// </summary>
        private static float GapTo(Humanoid humanoid, Character targetCreature, StaticTarget targetStatic) {
            if (targetCreature != null) {
                return Vector3.Distance(targetCreature.transform.position, humanoid.transform.position) - targetCreature.GetRadius();
            }
            if (targetStatic != null) {
                return Vector3.Distance(targetStatic.transform.position, humanoid.transform.position);
            }
            return -1f;
        }

        /// <summary>
        /// For this group with the smart-fight setting on, keeps a loaded bow when the target is
        /// closer than the bow's minimum range. This holds only if no other enemy weapon in the
        /// inventory can be used at that gap. For example, with tuned min 4 m and a target at 2.5
        /// m, a melee weapon with min 0 that the AI can use makes this false.
        /// </summary>
        internal static bool KeepsTheBow(Humanoid humanoid, Character targetCreature, StaticTarget targetStatic) {
            if (humanoid == null || humanoid.m_group != "CysaRaCompanion" || Plugin.CompanionSmartFight == null || !Plugin.CompanionSmartFight.Value) {
                return false;
            }
            ItemDrop.ItemData weapon = humanoid.GetCurrentWeapon();
            if (weapon?.m_shared == null || !IsRangedWeapon(weapon)) {
                return false;
            }
            Inventory inventory = humanoid.GetInventory();
            if (inventory == null || !HasAmmo(inventory, weapon)) {
                return false;
            }
            float gap = GapTo(humanoid, targetCreature, targetStatic);
            if (gap < 0f || gap >= weapon.m_shared.m_aiAttackRangeMin || gap > weapon.m_shared.m_aiAttackRange) {
                return false;
            }
            BaseAI ai = humanoid.GetBaseAI();
            foreach (ItemDrop.ItemData other in inventory.GetAllItems()) {
                if (other == null || other == weapon || other.m_shared == null || !other.IsWeapon() || other.m_shared.m_aiTargetType != ItemDrop.ItemData.AiTarget.Enemy) {
                    continue;
                }
                // Weapons that also want more distance than the gap do not count as an
                // alternative.
                if (gap < other.m_shared.m_aiAttackRangeMin) {
                    continue;
                }
                // Without an AI, any remaining candidate counts as usable.
                if (ai == null || ai.CanUseAttack(other)) {
                    return false;
                }
            }
            if (Logged.Add("keeps the bow")) {
                Plugin.Log.LogInfo($"A companion keeps {CompanionSense.Plain(weapon.m_shared.m_name)} in hand with an enemy {gap:0.0} m away, inside the {weapon.m_shared.m_aiAttackRangeMin:0.#} m the bow wants, because the only other thing it has is its fists. It backs off to shoot instead of punching. Companions fight smarter turns this off.");
            }
            return true;
        }

        /// <summary>
        /// Returns Donors first, then native items with an attack from the humanoid's inventory.
        /// MakeUsable takes the first match, so Donors win.
        /// </summary>
        internal static List<ItemDrop.ItemData> NativeWeapons(Humanoid humanoid) {
            List<ItemDrop.ItemData> weapons = new List<ItemDrop.ItemData>(Donors);
            Inventory inventory = humanoid != null ? humanoid.GetInventory() : null;
            if (inventory != null) {
                weapons.AddRange(inventory.GetAllItems().Where(i => i?.m_shared?.m_attack != null && IsNative(i)));
            }
            return weapons;
        }
    }
}
