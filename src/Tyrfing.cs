/*
 * Drives the cursed sword's powers for the local player through Harmony patches and a Tick that
 * accumulates Time.deltaTime, so it is meant to run each frame. Every hook first calls Mine to
 * confirm the local player holds a legend carrying at least one of the six powers. It then looks
 * up the power states by key and calls into them. Static fields shared across hooks hold the
 * secondary attack awaiting its trigger, the last attack that landed, and the doom's charge timer
 * and message flag. Woke clears these and several powers on every spawn. The Damage prefix hands
 * its verdict to the postfix through __state.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>Tyrfing, the cursed sword: the hooks that drive its powers.</summary>
    [HarmonyPatch]
    internal static class Tyrfing
    {
        /// <summary>The prefab name of the sword.</summary>
        internal const string Prefab = "MP_Legend_Tyrfing";

        /// <summary>Name suffix for the arc.</summary>
        internal const string ArcTail = "_Arc";

        internal static HitData.DamageTypes Edge(float amount)
        {
            // Builds a damage set with only slash filled in.
            return new HitData.DamageTypes { m_slash = amount };
        }

        /// <summary>Where effects on the wielder are centred.</summary>
        internal static Vector3 Middle(Player player)
        {
            // Returns Vector3.zero for a null player. Otherwise it returns a point 0.2 above the
            // player's centre.
            return player == null ? Vector3.zero : player.GetCenterPoint() + Vector3.up * 0.2f;
        }

        /// <summary>Shows an effect at a point.</summary>
        internal static void Show(string look, Vector3 at)
        {
            Show(look, at, 1f);
        }

        internal static void Show(string look, Vector3 at, float scale)
        {
            // A null or empty look shows nothing, so a definition may leave an effect blank.
            if (string.IsNullOrEmpty(look)) return;
            LegendFx.Show(look, at, Quaternion.identity, scale, 6f, FxNear.Push);
        }

        /// <summary>Shows an effect at the hand.</summary>
        internal static void Hand(string look, Vector3 at)
        {
            // Uses the same guard as Show, but at unit scale with FxNear.Hand.
            if (string.IsNullOrEmpty(look)) return;
            LegendFx.Show(look, at, Quaternion.identity, 1f, 1f, FxNear.Hand);
        }

        private static T Power<T>(Legend legend, string name) where T : class
        {
            // Callers treat a null result as the legend lacking that power.
            return LegendLibrary.StateOf<T>(legend, name);
        }

        internal static BloodDebt DebtOf(Legend legend)
        {
            return Power<BloodDebt>(legend, "blood_debt");
        }

        /// <summary>
        /// The out values are reset first, so a false return never leaves stale values. Only the
        /// local player passes.
        /// </summary>
        private static bool Mine(Humanoid who, out ItemDrop.ItemData held, out Legend legend)
        {
            held = null;
            legend = null;
            if (who == null || who != Player.m_localPlayer) return false;
            held = who.GetCurrentWeapon();
            // Returns true only when the weapon in hand maps to a legend.
            legend = held != null ? SupporterLegendaries.Of(held) : null;
            if (legend == null) return false;
            // The tick and the hounding must not run on some other legendary
            // that happens to be in the hand.
            return Power<BloodArc>(legend, "blood_arc") != null
                || Power<DvalinsRansom>(legend, "dvalins_ransom") != null
                || Power<BareTheBlade>(legend, "bare_the_blade") != null
                || Power<ThreeEvils>(legend, "three_evils") != null
                || Power<SvafrlamisDoom>(legend, "svafrlamis_doom") != null
                || Power<BloodDebt>(legend, "blood_debt") != null;
        }

        // -- the tick ------------------------------------------------------

        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;

            ItemDrop.ItemData held; Legend legend;
            // When the sword is not in hand, the charge timer and message flag are reset. This
            // keeps a half-made charge from surviving a weapon swap.
            if (!Mine(player, out held, out legend))
            {
                keyHeld = 0f;
                saidReady = false;
                return;
            }

            // The debt ticks before the doom charge. Any exception from either is logged rather
            // than escaping Tick.
            try
            {
                DebtOf(legend)?.Tick(player, held);
                Curse(player, held, legend);
            }
            catch (Exception error) { LegendKit.Warn("the cursed blade lost its count", error); }
        }

        /// <summary>Holding the key charges the doom; released once full.</summary>
        private static void Curse(Player player, ItemDrop.ItemData held, Legend legend)
        {
            SvafrlamisDoom doom = Power<SvafrlamisDoom>(legend, "svafrlamis_doom");
            // Without the doom power there is nothing to charge, so the timer is dropped.
            if (doom == null)
            {
                keyHeld = 0f;
                return;
            }
            // The wielder counts as free only when alive, not attacking, swimming, teleporting or
            // staggering, and not busy.
            bool free = !player.IsDead() && !player.InAttack() && !player.IsSwimming()
                && !player.IsTeleporting() && !player.IsStaggering() && !LegendKit.Busy(player);
            // Whenever the gate does not let the charge continue, the timer and the "rising"
            // message are reset, so the next charge starts over.
            if (!LegendHold.Gate(player, "Tyrfing", free, doom.Ready && !doom.Running, null))
            {
                keyHeld = 0f;
                saidReady = false;
                return;
            }
            keyHeld += Time.deltaTime;
            doom.Hum(player, keyHeld);
            // Take Hold of 1.0 as an example. The message comes at 0.5 seconds held and the
            // release at 1.0 seconds.
            float needed = Mathf.Max(0.2f, doom.Hold);
            // saidReady makes the halfway message fire only once per charge.
            if (!saidReady && keyHeld >= needed * 0.5f)
            {
                saidReady = true;
                LegendKit.Say(player, "legend_tyrfing_doom_rising");
            }
            if (keyHeld < needed) return;
            // The timer is cleared before Loose is called, so the next charge starts from zero
            // whether or not the doom fired.
            keyHeld = 0f;
            saidReady = false;
            bool loosed = doom.Loose(player, held, legend);
            LegendHold.Loosed("Tyrfing", loosed);
            // Charge is spent only when the doom actually fired.
            if (loosed) LegendCharge.Spend();
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), "StartAttack", new Type[] { typeof(Character), typeof(bool) })]
        private static void Begun(Humanoid __instance, bool secondaryAttack, bool __result)
        {
            // Acts only when the attack really started and was a secondary one.
            if (!__result || !secondaryAttack || CurrentAttack == null) return;
            ItemDrop.ItemData held; Legend legend;
            if (!Mine(__instance, out held, out legend)) return;
            // Stores the Attack object that is now current, so Trigger can recognise it by
            // reference.
            secondary = CurrentAttack(__instance);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
        private static void Trigger(Attack __instance)
        {
            // Leaves the attack alone when either reflection handle is null.
            if (__instance == null || AttackOwner == null || AttackWeapon == null) return;
            Humanoid owner = AttackOwner(__instance);
            ItemDrop.ItemData item; Legend legend;
            if (owner == null || owner != Player.m_localPlayer) return;
            // The attack's weapon must be the very item in hand, not just any weapon of the
            // wielder.
            if (!Mine(owner, out item, out legend) || AttackWeapon(__instance) != item) return;
            Player player = owner as Player;
            try
            {
                // A secondary attack is matched by reference and cleared, so its lunge runs once.
                if (ReferenceEquals(__instance, secondary))
                {
                    secondary = null;
                    Power<BareTheBlade>(legend, "bare_the_blade")?.Lunge(player, item, legend);
                }
                else
                {
                    // Projectile attacks release neither the arc nor the three evils.
                    if (__instance.m_attackType == Attack.AttackType.Projectile) return;
                    Power<BloodArc>(legend, "blood_arc")?.Loose(player, item, legend);
                    // The combo step is read by reflection and is 0 when the handle is null.
                    Power<ThreeEvils>(legend, "three_evils")?.Swung(player, item, legend,
                        ChainLevel != null ? ChainLevel(__instance) : 0);
                }
            }
            catch (Exception error) { LegendKit.Warn("the cursed blade would not swing", error); }
        }

        // -- slaying -------------------------------------------------------

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "Damage")]
        private static void Weigh(Character __instance, HitData hit, out bool __state)
        {
            // __state stays false unless the target is a living non-player, the local player dealt
            // the hit, and the player holds the sword.
            __state = false;
            if (__instance == null || hit == null) return;
            if (__instance.IsPlayer() || __instance.IsDead()) return;
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData held; Legend legend;
            __state = player != null
                && GameAccess.ByLocal(hit, player)
                && __instance.GetHealth() > 0f
                && Mine(player, out held, out legend);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "Damage")]
        private static void Landed(Character __instance, HitData hit, bool __state)
        {
            // Mine is checked again before any power is used.
            if (!__state || __instance == null || hit == null) return;
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData held; Legend legend;
            if (!Mine(player, out held, out legend)) return;
            try
            {
                // Health at or below zero after the call counts as a kill.
                bool slain = __instance.GetHealth() <= 0f;
                // Fed is called for every qualifying hit, with the kill flag.
                DebtOf(legend)?.Fed(player, slain);
                DvalinsRansom ransom = Power<DvalinsRansom>(legend, "dvalins_ransom");
                // On a kill with the ransom power, the debt is paid only if Owed accepts the
                // target, then Killed runs. A kill without the ransom power enters neither branch.
                if (slain && ransom != null)
                {
                    if (ransom.Owed(__instance)) DebtOf(legend)?.Paid(player);
                    ransom.Killed(player, held, legend);
                }
                else if (!slain)
                {
                    // Not dead yet: pay out when the quarry dies later.
                    LegendSlain.When(__instance, "tyrfing", (taken, point) =>
                    {
                        // The callback keeps the player, item and legend from this hit. It pays
                        // the debt even when there is no ransom.
                        DebtOf(legend)?.Paid(player);
                        ransom?.Killed(player, held, legend);
                    });
                }
                if (hit.m_ranged) return; // ranged hits are not blows
                Attack current = CurrentAttack != null ? CurrentAttack(player) : null;
                // When one swing hits several targets, only its first landing reaches the doom. A
                // null attack is never treated as a repeat.
                if (current != null && ReferenceEquals(current, lastLanded)) return;
                lastLanded = current;
                // Only blows that do not kill reach the doom's Landed.
                if (!slain) Power<SvafrlamisDoom>(legend, "svafrlamis_doom")?.Landed(player, held, __instance);
            }
            catch (Exception error) { LegendKit.Warn("the cursed blade lost a blow", error); }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "AddStamina", new Type[] { typeof(float) })]
        private static void Slower(Player __instance, ref float v)
        {
            // Only stamina gains are touched. Drains and other characters pass unchanged.
            if (__instance == null || __instance != Player.m_localPlayer || v <= 0f) return;
            ItemDrop.ItemData item; Legend legend;
            if (!Mine(__instance, out item, out legend)) return;
            BloodDebt debt = DebtOf(legend);
            // Take Slower of 0.25 as an example: a gain of 10 becomes 7.5. Clamp01 turns a Slower
            // above 1 into no gain at all.
            if (debt != null && debt.Standing) v = v * Mathf.Clamp01(1f - debt.Slower);
        }

        /// <summary>While the doom runs, the wielder cannot heal.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "Heal", new Type[] { typeof(float), typeof(bool) })]
        private static bool Locked(Character __instance)
        {
            // Returning false skips Heal. Other characters and any time the doom is not running
            // heal as normal.
            Player player = Player.m_localPlayer;
            if (__instance == null || player == null || __instance != player) return true;
            ItemDrop.ItemData item; Legend legend;
            if (!Mine(player, out item, out legend)) return true;
            SvafrlamisDoom doom = Power<SvafrlamisDoom>(legend, "svafrlamis_doom");
            return doom == null || !doom.Running;
        }

        /// <summary>A bound debt that still stands keeps the sword from being
        /// unequipped.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), "UnequipItem", new Type[] { typeof(ItemDrop.ItemData), typeof(bool) })]
        private static bool Keeping(Humanoid __instance, ItemDrop.ItemData item)
        {
            if (__instance == null || item == null || __instance != Player.m_localPlayer) return true;
            Player player = __instance as Player;
            // Death and teleport flows are never blocked.
            if (player == null || player.IsDead() || player.IsTeleporting()) return true;
            // Items that are not in the inventory pass.
            if (player.GetInventory() == null || !player.GetInventory().ContainsItem(item)) return true;
            // The legend comes from the item being unequipped, not from Mine. That way the check
            // applies to that item even if another weapon is in hand.
            Legend legend = SupporterLegendaries.Of(item);
            BloodDebt debt = legend != null ? DebtOf(legend) : null;
            if (debt == null || !debt.Bound || !debt.Standing) return true;
            LegendKit.Say(player, "legend_tyrfing_debt_held");
            // Returning false cancels the unequip.
            return false;
        }

        // -- the session's time-limited powers -----------------------------

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static void Woke()
        {
            // All shared hook state is cleared, so Attack references and charge time from a
            // previous life are dropped.
            secondary = null;
            lastLanded = null;
            keyHeld = 0f;
            saidReady = false;
            // A new spawn starts every cursed power afresh.
            foreach (Legend legend in SupporterLegendaries.All)
            {
                // Debt, doom, ransom and bare-the-blade are reset for every legend. Blood arc and
                // three evils are left as they are.
                Power<BloodDebt>(legend, "blood_debt")?.Forget();
                Power<SvafrlamisDoom>(legend, "svafrlamis_doom")?.Forget();
                Power<DvalinsRansom>(legend, "dvalins_ransom")?.Forget();
                Power<BareTheBlade>(legend, "bare_the_blade")?.Forget();
            }
        }

        // -- reflection handles, read once ---------------------------------

        private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackOwner =
            SafeAccess.FieldRef<Attack, Humanoid>("m_character");
        /// <summary>
        /// The handles are built once at type load. Every use above checks them for null first.
        /// </summary>
        private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackWeapon =
            SafeAccess.FieldRef<Attack, ItemDrop.ItemData>("m_weapon");
        private static readonly AccessTools.FieldRef<Attack, int> ChainLevel =
            SafeAccess.FieldRef<Attack, int>("m_currentAttackCainLevel");
        private static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack =
            SafeAccess.FieldRef<Humanoid, Attack>("m_currentAttack");

        /// <summary>
        /// Holds the secondary attack started by the local player with the sword, until its trigger
        /// consumes it.
        /// </summary>
        private static Attack secondary;
        /// <summary>
        /// Holds the attack that last fed the doom, so one swing counts once.
        /// </summary>
        private static Attack lastLanded;
        /// <summary>
        /// Holds the seconds the doom key has been held in the current charge.
        /// </summary>
        private static float keyHeld;
        /// <summary>
        /// Records whether the halfway message has been shown for the current charge.
        /// </summary>
        private static bool saidReady;
    }
}
