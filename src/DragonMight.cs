using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// A tamed wild dragon grows stronger as it grows up: its health goes from the whelp's towards
    /// the adult kind's, its damage towards twice the whelp's, and its attack reach with its scale.
    /// The mount level (<see cref="Mounts" />) adds a little on top. The figures are checked once a
    /// second and only reapplied when they change.
    /// <para>
    /// Item shares are copied before scaling, so the original share is kept and scaling is never
    /// applied twice.
    /// </para>
    /// </summary>
    internal sealed class DragonMight : MonoBehaviour
    {
        internal static Synced<bool> Enabled;

        internal int Level { get; private set; }

        /// <summary>
        /// The multipliers last applied to health, damage and attack reach.
        /// </summary>
        internal float HealthFactor { get; private set; } = 1f;
        internal float HitFactor { get; private set; } = 1f;
        internal float ReachFactor { get; private set; } = 1f;

        /// <summary>
        /// MemberwiseClone gives a shallow copy of a share. Fields holding references, such as the
        /// attack, are replaced separately in Scaled.
        /// </summary>
        private static readonly MethodInfo Copy = AccessTools.Method(typeof(object), "MemberwiseClone");
        private static readonly MethodInfo Setup = AccessTools.Method(typeof(Character), "SetupMaxHealth");

        private ZNetView _view;
        private Humanoid _body;
        private float _whelpHealth;
        private float _adultHealth;
        private float _next;
        private string _key;

        private readonly Dictionary<ItemDrop.ItemData, ItemDrop.ItemData.SharedData> _own =
            new Dictionary<ItemDrop.ItemData, ItemDrop.ItemData.SharedData>();

        internal static bool On => Enabled != null && Enabled.Value && WildDragonBabies.On;

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            _body = GetComponent<Humanoid>();
            // The whelp's own health, and the adult kind's health by the prefab name.
            _whelpHealth = _body != null ? _body.m_health : 1f;
            // If no kind matches the prefab name, _adultHealth stays 0, and Health then keeps the
            // whelp's figure.
            string name = Utils.GetPrefabName(gameObject);
            foreach (WildDragonKind kind in WildDragons.Kinds)
            {
                if (string.Equals(WildDragonBabies.PrefabOf(kind), name, StringComparison.Ordinal))
                {
                    _adultHealth = kind.Health;
                    return;
                }
            }
        }

        private void Update()
        {
            // The figures are checked at most once a second, and only on a valid, networked
            // humanoid.
            if (Time.time < _next || _view == null || !_view.IsValid() || _body == null)
            {
                return;
            }

            // The next check is set before Fit, so a throwing Fit is still retried only once a
            // second.
            _next = Time.time + 1f;
            try
            {
                Fit();
            }
            catch (Exception exception)
            {
                Plugin.Log.LogDebug("Dragon might: " + exception.Message);
            }
        }

        private float Grown(ZDO zdo)
        {
            if (DragonRaise.On)
            {
                // With DragonRaise on, stage 4 counts as fully grown.
                return DragonMightMath.Growth(DragonRaise.StageOf(zdo), 4);
            }

            return DragonMightMath.Growth(
                WildDragonBabies.StageOf(zdo.GetFloat(WildDragonBabies.GrownHash, 0f)),
                WildDragonBabies.StageScales.Length - 1);
        }

        /// <summary>
        /// Works out the health, damage and reach multipliers from growth and mount level, rescales
        /// the inventory's items and, on the owner, recomputes the maximum health while keeping the
        /// current health ratio. Nothing is done while the figures are unchanged.
        /// </summary>
        internal void Fit()
        {
            ZDO zdo = _view.GetZDO();
            bool dragon = On && _body.IsTamed();
            float grown = dragon ? Grown(zdo) : 0f;
            int level = dragon ? Mounts.Level(zdo.GetFloat("MP_MountRide", 0f)) : 0;
            float health = dragon
                ? DragonMightMath.Health(_whelpHealth, _adultHealth, grown, level) / Mathf.Max(1f, _whelpHealth)
                : 1f;
            float hit = dragon ? DragonMightMath.Hit(grown, level) : 1f;
            float reach = dragon ? DragonMightMath.Reach(Mathf.Abs(transform.localScale.y), 0.15f) : 1f;
            // The item count is part of the key, so items added with unchanged figures still get
            // scaled. Rounding to three places ignores tiny drifts.
            string key = health.ToString("F3") + "|" + hit.ToString("F3") + "|" + reach.ToString("F2") + "|" + _body.GetInventory().NrOfItems();
            if (key == _key)
            {
                return;
            }

            _key = key;
            Level = level;
            ReachFactor = reach;
            HitFactor = hit;
            Arm(hit, reach);
            // HealthFactor must be set before SetupMaxHealth runs, because the postfix reads it.
            if (Mathf.Abs(HealthFactor - health) > 0.0005f)
            {
                HealthFactor = health;
                if (_view.IsOwner() && Setup != null)
                {
                    // The current health ratio is kept. For example, 50 of 100 with a new maximum
                    // of 312.5 becomes 156.25. A zero maximum counts as full.
                    float ratio = _body.GetMaxHealth() > 0f ? Mathf.Clamp01(_body.GetHealth() / _body.GetMaxHealth()) : 1f;
                    Setup.Invoke(_body, null);
                    _body.SetHealth(_body.GetMaxHealth() * ratio);
                }
            }
        }

        /// <summary>
        /// Gives every item a scaled copy of its original share, or the original back when both
        /// multipliers are one. The original share of each item is remembered the first time it is seen.
        /// </summary>
        private void Arm(float hit, float reach)
        {
            Inventory inventory = _body.GetInventory();
            if (inventory == null)
            {
                return;
            }

            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item?.m_shared == null)
                {
                    continue;
                }

                ItemDrop.ItemData.SharedData first;
                // The first share seen for an item is remembered, and scaling always starts from
                // it, so factors never compound. Entries are keyed by item reference and are never
                // removed.
                if (!_own.TryGetValue(item, out first))
                {
                    first = item.m_shared;
                    _own[item] = first;
                }

                // With both factors at one, the item gets its original share back rather than a
                // copy.
                item.m_shared = Mathf.Abs(hit - 1f) < 0.0005f && Mathf.Abs(reach - 1f) < 0.0005f
                    ? first
                    : Scaled(first, hit, reach);
            }
        }

        /// <summary>
        /// A copy of the original share with its damages multiplied by <paramref name="hit" />, and,
        /// unless the attack is a projectile, its AI ranges and attack geometry multiplied by
        /// <paramref name="reach" />.
        /// </summary>
        internal static ItemDrop.ItemData.SharedData Scaled(ItemDrop.ItemData.SharedData first, float hit, float reach)
        {
            ItemDrop.ItemData.SharedData shared = (ItemDrop.ItemData.SharedData)Copy.Invoke(first, null);
            // The damages and the attack are copied, so scaling never changes the original share's
            // values.
            HitData.DamageTypes damages = first.m_damages.Clone();
            damages.Modify(hit);
            shared.m_damages = damages;
            if (first.m_attack != null)
            {
                shared.m_attack = first.m_attack.Clone();

                // Projectile attacks keep their own range.
                if (first.m_attack.m_attackType != Attack.AttackType.Projectile)
                {
                    // The AI ranges and attack geometry are multiplied by reach, but projectile
                    // attacks keep theirs.
                    shared.m_aiAttackRange = first.m_aiAttackRange * reach;
                    shared.m_aiAttackRangeMin = first.m_aiAttackRangeMin * reach;
                    Attack attack = shared.m_attack;
                    attack.m_attackRange = attack.m_attackRange * reach;
                    attack.m_attackHeight = attack.m_attackHeight * reach;
                    attack.m_attackOffset = attack.m_attackOffset * reach;
                    attack.m_attackRayWidth = attack.m_attackRayWidth * reach;
                    attack.m_attackRayWidthCharExtra = attack.m_attackRayWidthCharExtra * reach;
                    attack.m_attackHeightChar1 = attack.m_attackHeightChar1 * reach;
                    attack.m_attackHeightChar2 = attack.m_attackHeightChar2 * reach;
                }
            }

            return shared;
        }
    }

    /// <summary>
    /// After the game sets up a creature's maximum health, multiplies it by the dragon's health
    /// factor (<see cref="DragonMight.Fit" />).
    /// </summary>
    [HarmonyPatch]
    internal static class DragonMightPatches
    {
        [HarmonyPostfix]
        [HarmonyPriority(Priority.VeryLow)]
        [HarmonyPatch(typeof(Character), "SetupMaxHealth")]
        private static void Stronger(Character __instance)
        {
            DragonMight might = __instance != null ? __instance.GetComponent<DragonMight>() : null;
            // A factor of about one leaves the game's maximum health as it is.
            if (might == null || Mathf.Abs(might.HealthFactor - 1f) < 0.0005f)
            {
                return;
            }

            __instance.SetMaxHealth(__instance.GetMaxHealth() * might.HealthFactor);
        }
    }

    /// <summary>
    /// The strength of a tamed wild dragon, as numbers with none of the engine in them.
    /// <para>
    /// Health goes from the whelp's towards half the adult kind's (never below the whelp's), damage
    /// from one to <see cref="GrownHit" /> times, both by growth, and both raised by the mount level
    /// (<see cref="Mounts" />). Reach follows the dragon's scale over its base size.
    /// </para>
    /// </summary>
    internal static class DragonMightMath
    {
        /// <summary>The share of the adult kind's health a fully grown tame reaches.</summary>
        internal const float AdultShare = 0.5f;

        /// <summary>The damage multiplier at full growth.</summary>
        internal const float GrownHit = 2f;

        /// <summary>Five per cent a mount level, up to <see cref="MostLevel" /> levels.</summary>
        internal const float LevelStep = 0.05f;
        internal const int MostLevel = 5;

        /// <summary>
        /// The most the attack reach is multiplied by.
        /// </summary>
        internal const float MostReach = 15f;

        /// <summary>
        /// NaN counts as zero.
        /// </summary>
        internal static float Clamp01(float value) => double.IsNaN(value) ? 0f : Math.Max(0f, Math.Min(1f, value));

        internal static float Lerp(float from, float to, float t) => from + (to - from) * Clamp01(t);

        internal static float Growth(int stage, int grown)
        {
            // A non-positive grown stage counts as full growth. For example, stage 2 of 4 gives
            // 0.5.
            return grown <= 0 ? 1f : Clamp01((float)stage / grown);
        }

        internal static float LevelFactor(int level)
        {
            // The level is clamped to 0 to 5. For example, level 9 gives 1.25.
            return 1f + LevelStep * Math.Max(0, Math.Min(MostLevel, level));
        }

        /// <summary>The health from the whelp's to the grown figure, times the level factor.</summary>
        internal static float Health(float whelp, float adult, float t, int level)
        {
            // A grown tame never has less health than the whelp, even when half the adult figure
            // is lower.
            float dragon = Math.Max(whelp, adult * AdultShare);
            return Lerp(whelp, dragon, t) * LevelFactor(level);
        }

        /// <summary>The damage multiplier from one to the grown figure, times the level factor.</summary>
        internal static float Hit(float t, int level)
        {
            return Lerp(1f, GrownHit, t) * LevelFactor(level);
        }

        /// <summary>
        /// The reach multiplier: the scale over the base size, between one and <see cref="MostReach" />;
        /// one when either is not positive.
        /// </summary>
        internal static float Reach(float scale, float baseSize)
        {
            // For example, scale 0.3 over base 0.15 gives 2, while scale 3 is capped at 15. Scales
            // below the base give 1.
            return baseSize <= 0f || double.IsNaN(scale) || scale <= 0f
                ? 1f
                : Math.Max(1f, Math.Min(MostReach, scale / baseSize));
        }
    }
}
