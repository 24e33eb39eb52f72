/*
 * Base for the Norn weapon forms. It holds the shared tuning fields that NornClass.Form fills and
 * a set of hook methods that do nothing until a subclass overrides them. It also has helpers that
 * turn the fields into a LegendMoves set, build damage through Nornahjol, and rewire projectile
 * hits.
 */
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    internal abstract class NornForm
    {
        internal string Grip = "";
        internal string Heavy = "grip";
        internal float Bite = 1f;
        internal float Force = 1f;
        internal float Block = 1f;
        internal float Stamina = 0f;
        internal float HeavyStamina = 0f;
        /// <summary>
        /// State picks the model suffix from Nornahjol.Tails in Moves, so it must stay a valid
        /// index into that array.
        /// </summary>
        internal int State;
        internal int Uses = 8;
        internal float Lasts = 45f;
        internal float Weight = 10f;
        internal HitData.DamageType Element = HitData.DamageType.Fire;
        internal HitData.DamageType Cut = HitData.DamageType.Slash;

        internal abstract string Key { get; }
        internal abstract string Word { get; }
        internal abstract string Describe(ItemDrop.ItemData item);

        internal virtual GameObject Shot { get { return null; } }
        internal virtual GameObject HeavyShot { get { return null; } }

        internal virtual string Forge(Legend legend) { return ""; }

        internal virtual void Forget() { }

        internal virtual void Began(Player player, ItemDrop.ItemData item, Legend legend) { }

        internal virtual void Swung(Player player, ItemDrop.ItemData item, Legend legend) { }

        internal virtual void Struck(Player player, ItemDrop.ItemData item, Legend legend) { }

        internal virtual void Landed(Player player, ItemDrop.ItemData item, Legend legend, Character who) { }

        internal virtual void Flew(Player player, ItemDrop.ItemData item, Legend legend, Projectile shot, bool heavy) { }

        internal virtual bool Secondary(Player player, ItemDrop.ItemData item, Legend legend) { return false; }

        /// <summary>
        /// Builds a fresh LegendMoves on each call from the current fields, so field changes show
        /// up the next time this is called.
        /// </summary>
        internal LegendMoves Moves(Legend legend) {
            return new LegendMoves {
                Grip = Grip, Heavy = Heavy,
                Bite = Bite, Force = Force, Block = Block,
                Stamina = Stamina, HeavyStamina = HeavyStamina,
                Model = legend.Model + Nornahjol.Tails[State], Shot = Shot, HeavyShot = HeavyShot,
                Free = true, Element = Element
            };
        }

        protected HitData.DamageTypes Blow(float amount, Legend legend)
        {
            return Nornahjol.Blow(amount, legend, Cut, Element);
        }

        /// <summary>
        /// Rounds to a whole number with invariant culture, so 11.25 gives 11, and descriptions
        /// never show decimals or locale-specific separators.
        /// </summary>
        protected static string N(float value)
        {
            return Mathf.RoundToInt(value).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Wraps a projectile's hit handler. The previous handler runs first. Then, for a live
        /// player, a hit on a foe starts Nornahjol.Thread at the target's center. Last, the
        /// optional callback runs with the hit point and the struck character, which may be null or
        /// not a foe.
        /// </summary>
        protected static void Hook(Projectile shot, Player player, ItemDrop.ItemData item, Legend legend,
            System.Action<Vector3, Character> then = null)
        {
            if (shot == null) { return; }

            // Keeps the shot from leaving or spawning an item and from hitting the player who
            // fired it.
            shot.m_respawnItemOnHit = false;
            shot.m_spawnItem = null;
            shot.m_hitOwner = false;

            OnProjectileHit was = shot.m_onHit;
            shot.m_onHit = delegate(Collider met, Vector3 point, bool water)
            {
                if (was != null) { was(met, point, water); }
                if (player == null || player.IsDead()) { return; }

                Character struck = LegendKit.Struck(met);
                if (struck != null && LegendPowers.Foe(player, struck)) { Nornahjol.Thread(player, item, legend, struck.GetCenterPoint()); }
                if (then != null) { then(point, struck); }
            };
        }
    }
}
