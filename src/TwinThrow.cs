/*
 * Turns the secondary attack into a throw of both axes, which fly out in a V and come back. Forge
 * borrows the projectile from the Carrier item's secondary attack and builds a ThrowRule for each
 * axe. It makes the Rime throw first, links it to the Ember rule as its twin, then makes the Ember
 * throw. Finally it arms the item with the Ember shot and a short-range melee clone. If any step
 * fails, it returns an empty summary.
 */
using System;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class TwinThrow
    {
        internal ThrowRule EmberRule;
        internal ThrowRule RimeRule;
        /// <summary>
        /// Melee keeps a clone of the original secondary attack with on-hit spawns cleared, and a
        /// further clone of it is tuned for the throw.
        /// </summary>
        internal Attack Melee;

        internal float Range = 46f;
        internal float Speed = 30f;
        internal float BackSpeed = 34f;
        internal float BackShare = 0.6f;
        internal float Radius = 0.5f;
        internal float Stamina = 20f;
        internal float Angle = 6f;
        internal float Share = 0.8f;
        internal float Spin = 1100f;
        internal float Meet = 0.5f;
        internal string Carrier = "SpearCarapace";
        internal string EmberLook = "MP_LegendModel_ZeroEmber";
        internal string RimeLook = "MP_LegendModel_ZeroRime";
        internal Color EmberGlow = new Color(1f, 0.45f, 0.15f, 1f);
        internal Color RimeGlow = new Color(0.4f, 0.75f, 1f, 1f);

        internal string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend)
        {
            // Without a secondary attack, the item is left as it is.
            if (shared.m_secondaryAttack == null) return "";
            Melee = shared.m_secondaryAttack.Clone();
            Melee.m_spawnOnHit = null;
            Melee.m_spawnOnHitChance = 0f;
            var basePrefab = PrefabManager.Instance.GetPrefab(Carrier);
            var baseItem = basePrefab != null ? basePrefab.GetComponent<ItemDrop>() : null;
            // Every link from the carrier prefab down to its secondary attack is checked, and a
            // null at any point leaves no projectile.
            var projectile = baseItem != null && baseItem.m_itemData != null && baseItem.m_itemData.m_shared != null && baseItem.m_itemData.m_shared.m_secondaryAttack != null
                ? baseItem.m_itemData.m_shared.m_secondaryAttack.m_attackProjectile
                : null;
            if (projectile == null)
            {
                Plugin.Log.LogWarning("Supporter legendaries: the game has no " + Carrier + " throw to carry " + legend.Prefab + "'s axes, so its secondary attack stays the Berserkir cleave. Everything else is unaffected.");
                return "";
            }
            var emberLook = SupporterLegendaries.ModelOf(legend.ModelBundle, EmberLook);
            var rimeLook = SupporterLegendaries.ModelOf(legend.ModelBundle, RimeLook);
            // Rime is built first because the Ember rule refers to it as its twin.
            RimeRule = Rule(legend, RimeGlow, false, false);
            EmberRule = Rule(legend, EmberGlow, true, true);
            if (ReturningThrow.Make(legend.Prefab + "_Rime", projectile, rimeLook, RimeRule, false) == null) return "";
            EmberRule.Twin = RimeRule;
            EmberRule.TwinAngle = Angle;
            EmberRule.MeetAt = Meet;
            // When the two axes cross, the Ember rule's callback forwards the owner, item and
            // point to ZeroTwinAxes.Crossed.
            EmberRule.Crossed = (owner, item, at) => ZeroTwinAxes.Crossed(owner, item, at);
            var emberShot = ReturningThrow.Make(legend.Prefab + "_Ember", projectile, emberLook, EmberRule, false);
            if (emberShot == null) return "";
            var melee = Melee.Clone();
            // The melee part reaches only 0.6 m and deals Share, or 0.8, of normal damage.
            melee.m_attackRange = 0.6f;
            melee.m_attackHeight = 1.35f;
            melee.m_attackOffset = 0f;
            melee.m_damageMultiplier = Share;
            melee.m_spawnOnHit = null;
            melee.m_spawnOnHitChance = 0f;
            if (!ReturningThrow.Arm(shared, emberShot, EmberRule, melee)) return "";
            // Angle is the spread on each side, so the summary doubles it. With Angle 6, that
            // gives a 12 degree V.
            return ", both axes thrown in a " + Mathf.RoundToInt(Angle * 2f).ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " degree V out to " + Mathf.RoundToInt(Range).ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " m and home again";
        }

        /// <summary>
        /// Ember is built left-handed with Burn, and Rime right-handed with Chill. Only the Ember
        /// rule later gets twin fields.
        /// </summary>
        private ThrowRule Rule(Legend legend, Color glow, bool left, bool fire)
            {
            // Both rules share the same range, speeds, stamina and spin, and differ only in glow,
            // hand and damage shaping.
            return new ThrowRule
            {
                Range = Range, Speed = Speed, BackSpeed = BackSpeed, BackShare = BackShare, Radius = Radius,
                Stamina = Stamina, Fan = 1, LookOffset = new Vector3(0f, -0.45f, -0.05f),
                LookTurn = new Vector3(0f, -90f, 0f), Glow = glow,
                LeftHand = left,
                Hold = true, Spin = Spin, FlyingKey = "legend_zero_twinaxes_flying",
                Shape = fire ? (Action<HitData>)ZeroTwinAxes.Burn : ZeroTwinAxes.Chill,
                Reach = (owner, item) => LegendGrowth.Reach(item),
                Struck = ZeroTwinAxes.Struck
            };
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            // Outbound damage is Might times 0.8 and the return leg adds BackShare, so a Might of
            // 100 shows 80 and 48.
            var might = ZeroTwinAxes.Might(item) * Share;
            return Loc.T("legend_power_zero_throw",
                Mathf.RoundToInt(Range * LegendGrowth.Reach(item)).ToString(System.Globalization.CultureInfo.InvariantCulture),
                Mathf.RoundToInt(might).ToString(System.Globalization.CultureInfo.InvariantCulture),
                Mathf.RoundToInt(might * BackShare).ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}
