using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Worthy to lift: a weapon that weighs upon its wielder until they have proved themselves.
///
/// The weights are only read. GetWeight, GetDamage and GetEquipmentMovementModifier are what the
/// game itself recomputes whenever it decides what it costs, so nothing is held from an earlier
/// frame and the weapon reads as heavy or light the moment the rule says so.
/// </summary>
[HarmonyPatch]
internal static class WorthyLift {
    internal const string Name = "worthy_lift";
    private const float TellEvery = 4f;
    private static float _told;

    /// <summary>
    /// The test mode treats every wielder as worthy, so the weapon lifts exactly as it would
    /// for a player who had proved themselves.
    /// </summary>
    internal static bool TestWorthy;

    /// <summary>
    /// Finds the rule on a weapon, or null when the weapon carries none.
    /// </summary>
    internal static WorthRule RuleOf(ItemDrop.ItemData item) {
        return item == null ? null : RuleOf(SupporterLegendaries.Of(item.m_shared));
    }

    internal static WorthRule RuleOf(Legend legend) {
        return LegendLibrary.StateOf<WorthRule>(legend, Name);
    }

    /// <summary>
    /// The skill the rule reads. A skill that will not parse is read from the weapon instead.
    /// </summary>
    private static Skills.SkillType Learning(WorthRule rule, ItemDrop.ItemData item) {
        if (rule.Skill.Length > 0 && Enum.TryParse(rule.Skill, true, out Skills.SkillType chosen)) {
            return chosen;
        }

        return item == null || item.m_shared == null
            ? Skills.SkillType.Clubs
            : item.m_shared.m_skillType;
    }

    /// <summary>How many of the asked marks the one wielding it has earned, and of which kind.</summary>
    internal static int Marks(WorthRule rule, ItemDrop.ItemData item,
            out int felled, out int learned, out int known) {
        felled = learned = known = 0;
        Player player = Player.m_localPlayer;
        if (rule == null || player == null) {
            return 0;
        }

        // The count of bosses beaten adds at most rule.Bosses marks; a negative Bosses is read as
        // zero, so no bosses can be asked for.
        felled = Mathf.Clamp(BossGates.YoursBeaten(), 0, Mathf.Max(0, rule.Bosses));

        // The skill factor is read as 0 to 1 and turned into a level out of 100. With SkillEach 10
        // and a level of 47, floor(47 / 10) gives 4 marks before SkillCap is applied.
        float wielded = Mathf.Clamp01(player.GetSkillFactor(Learning(rule, item))) * 100f;
        // SkillEach is kept at one or more so the division never falls to zero, whatever the rule
        // holds.
        learned = Mathf.Clamp(Mathf.FloorToInt(wielded / Mathf.Max(1f, rule.SkillEach)),
            0, Mathf.Max(0, rule.SkillCap));

        float fame = FactionMarkers.FamePoints;
        // With FameEach 250 and 900 fame points, floor(900 / 250) gives 3 marks, then FameCap caps
        // the count.
        known = Mathf.Clamp(Mathf.FloorToInt(fame / Mathf.Max(1f, rule.FameEach)),
            0, Mathf.Max(0, rule.FameCap));

        // Each kind is capped on its own, so the sum can never pass Bosses + SkillCap + FameCap;
        // Attach refuses a rule that asks for more than that.
        return felled + learned + known;
    }

    /// <summary>The marks asked for, never less than one so a weapon always has a lift to reach.</summary>
    internal static int Asked(WorthRule rule) {
        return rule == null ? 1 : Mathf.Max(1, rule.Asks);
    }

    /// <summary>
    /// How lifted the weapon is, from nothing to the full weapon. It reads the current
    /// counts every time it is asked, so an earlier result is never held across a frame.
    /// </summary>
    internal static float Worth(WorthRule rule, ItemDrop.ItemData item) {
        Player player = Player.m_localPlayer;
        // With no rule, no local player or the test mode on, the weapon reads as fully lifted, so
        // the patches below leave damage, weight and movement as the game made them.
        if (rule == null || player == null || TestWorthy) {
            return 1f;
        }

        int _, __, ___;
        // The three kinds are discarded here; only their sum decides how lifted the weapon is.
        int earned = Marks(rule, item, out _, out __, out ___);
        // Asked is at least one, so the division is always defined. With 3 of 6 marks earned the
        // worth is 0.5.
        return Mathf.Clamp01((float) earned / Asked(rule));
    }

    /// <summary>Whether the weapon can be thrown at all, which is what the gate decides.</summary>
    internal static bool Lifted(WorthRule rule, ItemDrop.ItemData item) {
        // A rule whose gate is off never refuses the throw, however short the wielder is; it only
        // weighs and softens the weapon.
        return rule == null || !rule.Gate || Worth(rule, item) >= 1f;
    }

    /// <summary>Scales a hit down by how short the wielder is of worth, never below the floor.</summary>
    internal static float Bite(WorthRule rule, ItemDrop.ItemData item) {
        float worth = Worth(rule, item);
        // With Floor 0.3 and worth 0.5 a hit keeps 0.3 + 0.7 * 0.5 = 0.65 of its damage. With no
        // worth it keeps Floor, which Attach holds at 0.05 or more.
        return worth >= 1f ? 1f : Mathf.Clamp01(rule.Floor + (1f - rule.Floor) * worth);
    }

    /// <summary>
    /// A weapon that cannot be lifted hits softer until it can.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDamage),
        typeof(int), typeof(float))]
    private static void ClumsyBite(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result) {
        WorthRule rule = RuleOf(__instance);
        if (rule == null) {
            return;
        }

        float bite = Bite(rule, __instance);
        // A full-strength bite leaves the damage untouched rather than multiplying it by one.
        if (bite < 1f) {
            __result.Modify(bite);
        }
    }

    /// <summary>A weapon that cannot be lifted weighs more, by how short the wielder is of worth.</summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetWeight))]
    private static void DeadWeight(ItemDrop.ItemData __instance, ref float __result) {
        WorthRule rule = RuleOf(__instance);
        if (rule == null) {
            return;
        }

        float short_ = 1f - Worth(rule, __instance);
        if (short_ > 0f) {
            // With Heavy 3 and worth 0.25 the weight is multiplied by 1 + 2 * 0.75 = 2.5. At full
            // worth the factor is 1.
            __result *= 1f + (rule.Heavy - 1f) * short_;
        }
    }

    /// <summary>
    /// What an equipped weapon costs the wielder who is short of worth, in movement.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), nameof(Player.GetEquipmentMovementModifier))]
    private static void HeavyFeet(Player __instance, ref float __result) {
        // The drag is negative for movement, so a weapon short of worth lowers the movement
        // modifier.
        __result += Drag(__instance, true);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), nameof(Player.GetEquipmentAttackStaminaModifier))]
    private static void CostlySwings(Player __instance, ref float __result) {
        // Drain is held at 1 or more, so this only ever raises the attack stamina cost. With Drain
        // 2 and worth 0 it adds 1.
        __result += Drag(__instance, false);
    }

    /// <summary>
    /// Sums what every equipped weapon short of worth costs, in movement or in attack stamina.
    /// </summary>
    private static float Drag(Player player, bool wantsMovement) {
        Inventory inventory = player != null ? player.GetInventory() : null;
        if (inventory == null) {
            return 0f;
        }

        float total = 0f;
        List<ItemDrop.ItemData> items = inventory.GetAllItems();
        for (int i = 0; i < items.Count; i++) {
            ItemDrop.ItemData item = items[i];
            // Only equipped items count; a legendary that is merely carried costs nothing.
            if (item == null || !item.m_equipped) {
                continue;
            }

            WorthRule rule = RuleOf(item);
            if (rule == null) {
                continue;
            }

            float short_ = 1f - Worth(rule, item);
            if (short_ <= 0f) {
                continue;
            }

            // With Slow 0.2 and worth 0.5 the movement modifier falls by 0.1. The amounts from
            // every equipped weapon are summed.
            total += wantsMovement ? -rule.Slow * short_ : (rule.Drain - 1f) * short_;
        }

        return total;
    }

    /// <summary>
    /// A weapon that is still too heavy does not leave the hand: the secondary attack of the
    /// local player is refused until the weapon has been lifted.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    private static bool WillNotLeaveTheHand(Humanoid __instance, bool secondaryAttack, ref bool __result) {
        // Only the local player's secondary attack is checked; Worth reads the local player's
        // marks, so other characters are left alone.
        if (!secondaryAttack || !(__instance is Player player) || player != Player.m_localPlayer) {
            return true;
        }

        ItemDrop.ItemData weapon = player.GetCurrentWeapon();
        WorthRule rule = RuleOf(weapon);
        if (rule == null || Lifted(rule, weapon)) {
            return true;
        }

        Refuse(player, rule, weapon);
        // Setting the result to false while skipping the original tells the caller that no attack
        // began.
        __result = false;
        return false;
    }

    /// <summary>
    /// A cast from the weapon is skipped under the same gate as the throw, so an unlifted weapon
    /// neither throws nor casts.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(LegendCasts), nameof(LegendCasts.Fire))]
    private static bool StormStaysAsleep(ItemDrop.ItemData item) {
        WorthRule rule = RuleOf(item);
        return rule == null || Lifted(rule, item);
    }

    /// <summary>
    /// Tells the wielder, as the weapon is taken up, whether it is lifted or how many marks
    /// of worth have been earned so far.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem),
        new Type[] { typeof(ItemDrop.ItemData), typeof(bool) })]
    private static void TakenUp(Humanoid __instance, ItemDrop.ItemData item, bool __result) {
        // A failed equip, or another character's equip, says nothing.
        if (!__result || !(__instance is Player player) || player != Player.m_localPlayer) {
            return;
        }

        WorthRule rule = RuleOf(item);
        if (rule == null) {
            return;
        }

        Legend legend = SupporterLegendaries.Of(item);
        int asked = Asked(rule);
        int earned = Marks(rule, item, out _, out _, out _);
        if (earned >= asked) {
            player.Message(MessageHud.MessageType.Center,
                Loc.T(LegendCharge.Key(legend, "_worth_lifted", "legend_worth_lifted")),
                0, null);
        }
        else {
            player.Message(MessageHud.MessageType.Center,
                Loc.T(LegendCharge.Key(legend, "_worth_heavy", "legend_worth_heavy"),
                    earned.ToString(CultureInfo.InvariantCulture),
                    asked.ToString(CultureInfo.InvariantCulture)),
                0, null);
        }
    }

    private static void Refuse(Player player, WorthRule rule, ItemDrop.ItemData item) {
        // The refusal is told at most once every TellEvery seconds, so holding the attack key does
        // not flood the screen. This timer is shared by every weapon.
        if (Time.time < _told) {
            return;
        }

        _told = Time.time + TellEvery;
        int asked = Asked(rule);
        int earned = Marks(rule, item, out _, out _, out _);
        Legend legend = SupporterLegendaries.Of(item);
        player.Message(MessageHud.MessageType.Center,
            Loc.T(LegendCharge.Key(legend, "_worth_refused", "legend_worth_refused"),
                earned.ToString(CultureInfo.InvariantCulture),
                asked.ToString(CultureInfo.InvariantCulture)),
            0, null);
        Plugin.Detail($"Supporter legendaries: the throw was refused, {earned} of {asked} marks " +
                      "of worth.");
    }

    /// <summary>
    /// What the weapon tells of itself, read fresh each time it is asked, so what is said is
    /// exactly what is enforced.
    /// </summary>
    internal static string Describe(ItemDrop.ItemData item, WorthRule rule) {
        Legend legend = SupporterLegendaries.Of(item);
        int asked = Asked(rule);
        int earned = Marks(rule, item, out int felled, out int learned, out int known);
        if (earned >= asked) {
            return Loc.T(LegendCharge.Key(legend, "_power_worthy_true", "legend_power_worthy_true"),
                earned.ToString(CultureInfo.InvariantCulture),
                asked.ToString(CultureInfo.InvariantCulture));
        }

        return Loc.T(LegendCharge.Key(legend, "_power_worthy_lift", "legend_power_worthy_lift"),
            earned.ToString(CultureInfo.InvariantCulture),
            asked.ToString(CultureInfo.InvariantCulture),
            felled.ToString(CultureInfo.InvariantCulture),
            learned.ToString(CultureInfo.InvariantCulture),
            known.ToString(CultureInfo.InvariantCulture),
            Mathf.RoundToInt(Bite(rule, item) * 100f).ToString(CultureInfo.InvariantCulture),
            (1f + (rule.Heavy - 1f) * (1f - Worth(rule, item)))
                .ToString("0.#", CultureInfo.InvariantCulture));
    }
}

/// <summary>
/// The worthy_lift rider: reads the rule for a weapon out of its definition.
/// </summary>
internal sealed class WorthyLiftClass : LegendPowerClass {
    private const int MaxBosses = 7;
    private const int MaxMarksOfEach = 20;
    private const int MaxAsks = 40;

    internal override string Name { get { return WorthyLift.Name; } }

    internal override object Attach(Legend legend, Dictionary<string, object> p,
            List<string> problems) {
        WorthRule rule = new WorthRule();
        rule.Bosses = Mathf.Clamp(LegendDefinitions.Int(p, "bosses", rule.Bosses), 0, MaxBosses);
        rule.Skill = LegendDefinitions.Str(p, "skill", rule.Skill);
        rule.SkillEach = Mathf.Clamp(
            LegendDefinitions.Num(p, "skill_each", rule.SkillEach), 1f, 100f);
        rule.SkillCap = Mathf.Clamp(
            LegendDefinitions.Int(p, "skill_cap", rule.SkillCap), 0, MaxMarksOfEach);
        rule.FameEach = Mathf.Clamp(
            LegendDefinitions.Num(p, "fame_each", rule.FameEach), 1f, 1000f);
        rule.FameCap = Mathf.Clamp(
            LegendDefinitions.Int(p, "fame_cap", rule.FameCap), 0, MaxMarksOfEach);
        rule.Asks = Mathf.Clamp(LegendDefinitions.Int(p, "asks", rule.Asks), 1, MaxAsks);
        rule.Floor = Mathf.Clamp(
            LegendDefinitions.Num(p, "floor", rule.Floor), 0.05f, 1f);
        rule.Heavy = Mathf.Clamp(
            LegendDefinitions.Num(p, "heavy", rule.Heavy), 1f, 8f);
        rule.Drain = Mathf.Clamp(
            LegendDefinitions.Num(p, "drain", rule.Drain), 1f, 3f);
        rule.Slow = Mathf.Clamp(
            LegendDefinitions.Num(p, "slow", rule.Slow), 0f, 0.5f);
        rule.Gate = LegendDefinitions.Bool(p, "gate", rule.Gate);

        // A rule that asks for more marks than its capped sources can ever give is dropped,
        // because no wielder could ever lift the weapon.
        int sources = rule.Bosses + rule.SkillCap + rule.FameCap;
        if (rule.Asks > sources) {
            problems.Add("legend " + legend.Id + " " + Name + " asks for " + rule.Asks +
                " marks of worth but only " + sources + " can ever be earned, so it could " +
                "never be lifted");
            return null;
        }

        // An unknown skill name is reported and cleared, so Learning falls back to the weapon's
        // own skill.
        if (rule.Skill.Length > 0 && !Enum.TryParse(rule.Skill, true, out Skills.SkillType _)) {
            problems.Add("legend " + legend.Id + " " + Name + " does not know the skill " +
                rule.Skill + ", so it weighs the weapon's own skill instead");
            rule.Skill = "";
        }

        return rule;
    }

    internal override string Describe(ItemDrop.ItemData item, Legend legend, object state) {
        return state is WorthRule rule ? WorthyLift.Describe(item, rule) : "";
    }

    internal override bool Gates(Legend legend, object state) {
        return state is WorthRule rule && rule.Gate;
    }

    /// <summary>
    /// The weapon keeps the game's own weapon and only meets the rule in play, so forging it
    /// changes nothing and only names the marks of worth it asks for.
    /// </summary>
    internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared,
            Legend legend, object state) {
        return state is WorthRule rule
            ? ", lifted only by " + rule.Asks + " mark(s) of worth"
            : "";
    }
}

/// <summary>
/// The throw_carrier rider: a shipped legendary throws a copy of another weapon's thrown
/// projectile as its own secondary attack.
/// </summary>
internal sealed class ThrowCarrierClass : LegendPowerClass {
    private const string Tail = "_Throw";
    private const float MaxSpin = 4000f;

    internal override string Name { get { return "throw_carrier"; } }

    internal override object Attach(Legend legend, Dictionary<string, object> p,
            List<string> problems) {
        // A vaulted legend has no prefab of its own to register a new network prefab against, so
        // the rider is refused there.
        if (legend.Vaulted) {
            problems.Add("legend " + legend.Id + " throw_carrier makes a new network prefab, so it " +
                "works only on a shipped legendary, not in a slot");
            return null;
        }

        CarryRule carry = new CarryRule();
        carry.Carrier = LegendDefinitions.Str(p, "carrier", carry.Carrier);
        carry.Share = Mathf.Clamp(LegendDefinitions.Num(p, "share", carry.Share), 0.1f, 3f);
        carry.Spin = Mathf.Clamp(LegendDefinitions.Num(p, "spin", carry.Spin), 0f, MaxSpin);
        carry.Reach = Mathf.Clamp(LegendDefinitions.Num(p, "reach", carry.Reach), 0.1f, 6f);
        carry.Height = Mathf.Clamp(LegendDefinitions.Num(p, "height", carry.Height), 0f, 4f);
        return carry;
    }

    internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared,
            Legend legend, object state) {
        if (!(state is CarryRule carry) || legend.Throw == null ||
                shared == null || shared.m_secondaryAttack == null) {
            return "";
        }

        // A weapon that already has a returning throw is left as it is.
        if (ReturningThrow.RuleOf(shared) != null) {
            return "";
        }

        GameObject carrier = Jotunn.Managers.PrefabManager.Instance.GetPrefab(carry.Carrier);
        ItemDrop carried = carrier != null ? carrier.GetComponent<ItemDrop>() : null;
        Attack source = carried != null && carried.m_itemData != null
                        && carried.m_itemData.m_shared != null
            ? carried.m_itemData.m_shared.m_secondaryAttack
            : null;
        // The projectile comes from the carrier's secondary attack; a carrier with no item data or
        // no throw leaves this weapon's attack as the base weapon made it.
        UnityEngine.GameObject projectile =
            source != null ? source.m_attackProjectile : null;

        if (projectile == null) {
            Plugin.Log.LogWarning("Supporter legendaries: the game has no " + carry.Carrier +
                " throw to carry " + legend.Prefab + ", so its secondary attack stays as the " +
                "base weapon made it. Everything else is unaffected.");
            return "";
        }

        legend.Throw.Spin = carry.Spin;
        UnityEngine.GameObject model = legend.ArtLater
            ? null
            : SupporterLegendaries.ModelOf(legend.ModelBundle, legend.Model);
        UnityEngine.GameObject forged =
            ReturningThrow.Make(legend.Prefab + Tail, projectile, model, legend.Throw, false);
        // When the art comes later, the forged throw is recorded with its model asset so the model
        // can be added once it is loaded.
        if (forged != null && legend.ArtLater && !string.IsNullOrEmpty(legend.Model)) {
            legend.Throws.Add(new LaterThrow { Made = forged, Rule = legend.Throw,
                Asset = legend.Model });
        }

        if (forged == null) {
            return "";
        }

        // The attack is cloned so the base weapon's own secondary attack is not changed. Its
        // on-hit spawn is cleared so the carrier's effects do not come with it.
        Attack attack = shared.m_secondaryAttack.Clone();
        attack.m_attackRange = carry.Reach;
        attack.m_attackHeight = carry.Height;
        attack.m_attackOffset = 0f;
        attack.m_damageMultiplier = carry.Share;
        attack.m_spawnOnHit = null;
        attack.m_spawnOnHitChance = 0f;
        // If arming fails, the returned text names no throw, so the description matches what the
        // weapon does.
        if (!ReturningThrow.Arm(shared, forged, legend.Throw, attack)) {
            return "";
        }

        return ", the throw riding on " + carry.Carrier + "'s own throwing attack";
    }
}
