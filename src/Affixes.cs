using System;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Creature traits: which a creature carries (its first in "MP_Affix", any further ones as a mask in
    /// "MP_AffixMore", so a save from before the mask still reads), how they are rolled from the chance, the stars
    /// and the bosses beaten, what they are called and what they pay.
    /// </summary>
    internal static class Affixes
    {
        internal const string Key = "MP_Affix";
        internal const string MoreKey = "MP_AffixMore";
        private const string RolledKey = "MP_AffixRolled";

        internal static readonly int KeyHash = Key.GetStableHashCode();
        internal static readonly int MoreHash = MoreKey.GetStableHashCode();
        private static readonly int RolledHash = RolledKey.GetStableHashCode();

        /// <summary>Bits 1 to 20, one for each trait.</summary>
        private const int Every = 0x1FFFFE;
        private const int Last = 20;

        internal static Synced<bool> Enabled;
        internal static Synced<int> Chance;
        internal static Synced<float> Strength;
        internal static Synced<bool> BetterLoot;
        internal static Synced<bool> FollowStars;
        internal static Synced<int> MostTraits;
        internal static Synced<bool> FollowBosses;

        /// <summary>The draw weights of the first four traits, set on their own.</summary>
        internal static Synced<int> ShieldedWeight;
        internal static Synced<int> EnragedWeight;
        internal static Synced<int> ReflectiveWeight;
        internal static Synced<int> HardyWeight;

        internal static bool On => Enabled != null && Enabled.Value;

        /// <summary>How strongly every trait works, 1 as written.</summary>
        internal static float Scale => Strength != null ? Mathf.Max(0f, Strength.Value) : 1f;

        internal static int Bit(Affix affix)
        {
            int i = (int)affix;
            return i > 0 && i <= Last ? 1 << i : 0;
        }

        internal static bool Has(int mask, Affix affix)
        {
            int bit = Bit(affix);
            return bit != 0 && (mask & bit) != 0;
        }

        /// <summary>How many traits a mask holds.</summary>
        internal static int Many(int mask)
        {
            int count = 0;
            for (int i = 1; i <= Last; i++)
            {
                if ((mask & (1 << i)) != 0)
                {
                    count++;
                }
            }
            return count;
        }

        private static ZDO ZdoOf(Character who)
        {
            ZNetView view = who != null ? who.GetComponent<ZNetView>() : null;
            return view != null && view.IsValid() ? view.GetZDO() : null;
        }

        private static Affix Valid(int value) => value > 0 && value <= Last ? (Affix)value : Affix.None;

        /// <summary>The creature's first trait; none while traits are off.</summary>
        internal static Affix Of(Character who)
        {
            ZDO zdo = On && who != null && !who.IsPlayer() ? ZdoOf(who) : null;
            return zdo != null ? Valid(zdo.GetInt(KeyHash, 0)) : Affix.None;
        }

        /// <summary>Every trait the creature carries, one bit each; 0 while traits are off.</summary>
        internal static int Mask(Character who)
        {
            ZDO zdo = On && who != null && !who.IsPlayer() ? ZdoOf(who) : null;
            if (zdo == null)
            {
                return 0;
            }
            return Bit(Valid(zdo.GetInt(KeyHash, 0))) | (zdo.GetInt(MoreHash, 0) & Every);
        }

        internal static string NameOf(Affix affix) => Loc.T("affix_" + affix.ToString().ToLowerInvariant());

        internal static string MeaningOf(Affix affix) => Loc.T("affix_meaning_" + affix.ToString().ToLowerInvariant());

        /// <summary>What a creature's drops are multiplied by: half again for one trait, a quarter more for each further one.</summary>
        internal static float LootFactor(Character who)
        {
            if (!On || BetterLoot == null || !BetterLoot.Value)
            {
                return 1f;
            }
            int many = Many(Mask(who));
            return many > 0 ? 1.25f + 0.25f * many : 1f;
        }

        /// <summary>The most a Reflective creature sends back from one blow: a twelfth of the striker's health.</summary>
        internal static float ThornsCeiling(Character striker) => striker != null ? striker.GetMaxHealth() / 12f : 0f;

        /// <summary>
        /// Draws one trait by weight from those switched on, no harsher than the tier, that fit the creature and
        /// are not in the mask already; a creature bringing kin takes no second such trait. None when nothing fits.
        /// </summary>
        internal static Affix Pick(System.Random rng, int tier, Character who, int mask)
        {
            int total = 0;
            for (int i = 1; i <= Last; i++)
            {
                total += Open((Affix)i, tier, who, mask);
            }
            if (total <= 0)
            {
                return Affix.None;
            }
            int roll = rng.Next(total);
            for (int i = 1; i <= Last; i++)
            {
                roll -= Open((Affix)i, tier, who, mask);
                if (roll < 0)
                {
                    return (Affix)i;
                }
            }
            return Affix.None;
        }

        private static int Open(Affix affix, int tier, Character who, int mask)
        {
            if (Has(mask, affix) || TraitPool.Tier(affix) > tier || !TraitPool.Fits(affix, who) ||
                (TraitPool.Kin(affix) && TraitPool.AnyKin(mask)))
            {
                return 0;
            }
            return TraitPool.Weight(affix);
        }

        /// <summary>How many traits a creature of so many stars may carry.</summary>
        private static int Room(int stars)
        {
            if (FollowStars == null || !FollowStars.Value)
            {
                return 1;
            }
            int room = 1 + (stars >= 2 ? 1 : 0) + (stars >= 4 ? 1 : 0);
            int most = MostTraits != null ? Mathf.Clamp(MostTraits.Value, 1, 3) : 1;
            return Mathf.Min(room, most);
        }

        /// <summary>
        /// Rolls a creature's traits for the level it has just reached, once per level on its owner: each free
        /// place is taken at the trait chance (ten more for every star while traits follow stars).
        /// </summary>
        internal static void StarRoll(Character who, int level)
        {
            if (!On || who == null || who.IsPlayer() || (who.IsBoss() && BossAffixes.On) || TraitKin.KindOf(who) != KinKind.None)
            {
                return;
            }
            ZNetView view = who.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return;
            }
            ZDO zdo = view.GetZDO();
            if (zdo.GetInt(RolledHash, 0) >= level)
            {
                return;
            }
            zdo.Set(RolledHash, level);
            int stars = Mathf.Max(0, level - 1);
            int chance = Chance != null ? Chance.Value : 0;
            if (FollowStars != null && FollowStars.Value)
            {
                chance += 10 * stars;
            }
            Affix first = Valid(zdo.GetInt(KeyHash, 0));
            int more = zdo.GetInt(MoreHash, 0) & Every;
            int mask = Bit(first) | more;
            int was = mask;
            int room = Room(stars);
            int tier = TraitPool.TierFor(who);
            System.Random rng = new System.Random(unchecked(zdo.m_uid.GetHashCode() * 31 + level));
            while (Many(mask) < room)
            {
                if (rng.Next(100) >= chance)
                {
                    break;
                }
                Affix drawn = Pick(rng, tier, who, mask);
                if (drawn == Affix.None)
                {
                    break;
                }
                if (first == Affix.None)
                {
                    first = drawn;
                }
                else
                {
                    more |= Bit(drawn);
                }
                mask |= Bit(drawn);
            }
            if ((Bit(first) | more) != was)
            {
                zdo.Set(KeyHash, (int)first);
                zdo.Set(MoreHash, more);
            }
        }
    }
}
