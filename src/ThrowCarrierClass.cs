/*
 * Reads a legend's throw_carrier parameters into a clamped CarryRule in Attach, which is handed
 * back as the state argument of Forge. Forge borrows the projectile from another item's secondary
 * attack and has ReturningThrow build a new thrown prefab from it that carries the legend's model.
 * It then arms the weapon with a retuned clone of its own secondary attack. Forge returns a short
 * description fragment on success and an empty string whenever it leaves the weapon as it was.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using CysaRa;

namespace CysaRa.Content
{
    internal sealed class ThrowCarrierClass : LegendPowerClass
    {
        internal override string Name => "throw_carrier";

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            // A vaulted legend gets a problem entry and a null state, because Forge would have to
            // build a fresh prefab for it.
            if (legend.Vaulted)
            {
                problems.Add($"legend {legend.Id} throw_carrier makes a new network prefab, so it works only on a shipped legendary, not in a slot");
                return null;
            }

            // Each missing parameter falls back to the value a fresh CarryRule holds and is then
            // clamped, so a share of 5 becomes 3 and a reach of 0 becomes 0.1.
            CarryRule rule = new CarryRule
            {
                Carrier = LegendDefinitions.Str(p, "carrier", new CarryRule().Carrier),
                Share = Mathf.Clamp(LegendDefinitions.Num(p, "share", new CarryRule().Share), 0.1f, 3f),
                Spin = Mathf.Clamp(LegendDefinitions.Num(p, "spin", new CarryRule().Spin), 0f, 4000f),
                Reach = Mathf.Clamp(LegendDefinitions.Num(p, "reach", new CarryRule().Reach), 0.1f, 6f),
                Height = Mathf.Clamp(LegendDefinitions.Num(p, "height", new CarryRule().Height), 0f, 4f)
            };
            return rule;
        }

        /// <summary>
        /// Suffix for the thrown prefab's name, so a legend prefab named X yields X_Throw.
        /// </summary>
        private const string Tail = "_Throw";

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            CarryRule rule = state as CarryRule;
            if (rule == null || legend.Throw == null || shared == null || shared.m_secondaryAttack == null)
            {
                return "";
            }

            // One throw only: on a weapon that already answers its own secondary with a
            // returning throw, that throw is the throw.
            if (ReturningThrow.RuleOf(shared) != null)
            {
                return "";
            }

            // Follows carrier prefab, ItemDrop, item data, shared data, secondary attack and
            // projectile, stopping at the first null, so a missing link ends in the warning below
            // rather than an exception.
            GameObject carrierPrefab = PrefabManager.Instance.GetPrefab(rule.Carrier);
            ItemDrop carrierDrop = carrierPrefab != null ? carrierPrefab.GetComponent<ItemDrop>() : null;
            Attack carrierAttack = carrierDrop != null && carrierDrop.m_itemData != null &&
                carrierDrop.m_itemData.m_shared != null
                    ? carrierDrop.m_itemData.m_shared.m_secondaryAttack : null;
            GameObject carrierProjectile = carrierAttack != null ? carrierAttack.m_attackProjectile : null;
            if (carrierProjectile == null)
            {
                Plugin.Log.LogWarning($"Supporter legendaries: the game has no {rule.Carrier} throw to carry {legend.Prefab}, " +
                    "so its secondary attack stays as the base weapon made it. Everything else is unaffected.");
                return "";
            }

            legend.Throw.Spin = rule.Spin;
            GameObject lodge = SupporterLegendaries.ModelOf(legend.ModelBundle, legend.Model);
            GameObject thrown = ReturningThrow.Make(
                $"{legend.Prefab}{Tail}", carrierProjectile, lodge, legend.Throw, false);
            if (thrown == null)
            {
                return "";
            }

            // Works on a clone rather than the base secondary attack: range and height come from
            // the rule, share becomes the damage multiplier, and spawn-on-hit effects are cleared.
            Attack attack = shared.m_secondaryAttack.Clone();
            attack.m_attackRange = rule.Reach;
            attack.m_attackHeight = rule.Height;
            attack.m_attackOffset = 0f;
            attack.m_damageMultiplier = rule.Share;
            attack.m_spawnOnHit = null;
            attack.m_spawnOnHitChance = 0f;

            if (!ReturningThrow.Arm(shared, thrown, legend.Throw, attack))
            {
                return "";
            }
            return $", the throw riding on {rule.Carrier}'s own throwing attack";
        }
    }
}
