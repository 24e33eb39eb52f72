using System.Globalization;
using System.Security.Cryptography;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    // Supporter legendary bows. Each one can go in the same slot as a normal weapon, so it never had to be a new
    // item type or ask the game for any ammunition. A bow keeps its own animation, sound and draw, and is handed
    // energy arrows instead, in the colour of its own glow.
    internal static class LegendEnergy
    {
        internal const string Tail = "_EnergyArrow";
        // Vanilla ammunition, always in the build.
        private const string Arrow = "ArrowCarapace";
        private const float Glow = 3.2f;
        private const float Lamp = 3.5f;
        // The least speed an energy arrow leaves the bow at.
        private const float Slowest = 38f;

        // True for a bow. Everything else keeps the attack it came in with.
        internal static bool IsBow(ItemDrop.ItemData.SharedData shared)
        {
            if (shared == null || shared.m_attack == null) return false;
            return shared.m_itemType == ItemDrop.ItemData.ItemType.Bow || shared.m_attack.m_bowDraw;
        }

        // True for an energy arrow, so it can be told apart from a real arrow.
        internal static bool IsEnergy(Projectile shot)
        {
            // The match has to be past index 0, so a name that only starts with the tail does not
            // count.
            return shot != null && shot.gameObject.name.IndexOf(Tail, System.StringComparison.Ordinal) > 0;
        }

        /// <summary>
        /// Hands the bow energy arrows and stops it asking for ammunition. Returns why, so the log says whether
        /// this bow got its arrows or kept them, and a bow that cannot be given one is left alone rather than
        /// being able to fire nothing at all.
        /// </summary>
        internal static string Arm(ItemDrop.ItemData.SharedData shared, Legend legend)
        {
            if (!IsBow(shared) || legend == null) return "";

            // A legend with a made quiver needs only the ammo requirement cleared. Its attack and
            // projectile are left as they are.
            if (legend.Quiver != null && legend.Quiver.Made != null)
            {
                // The bow reads its ammo straight off the item in hand, so this is what stops it asking for
                // an arrow it is about to be handed something better than.
                shared.m_ammoType = "";
                return ", every draw its own bolt with no arrow asked";
            }

            // Vaulted bows use a name built from their recipe, and others use prefab plus tail.
            // Either way a second call finds the registered prefab instead of building again.
            string name = legend.Vaulted ? Own(legend) : legend.Prefab + Tail;
            GameObject shot = Jotunn.Managers.PrefabManager.Instance.GetPrefab(name);
            if (shot == null && !legend.Vaulted) shot = Build(name, legend);
            // A vaulted arrow is only built while VaultShots reports room, and is then handed to
            // it to keep.
            if (shot == null && legend.Vaulted && VaultShots.Room)
            {
                shot = Build(name, legend);
                VaultShots.Keep(shot);
            }
            // A vaulted bow that could not have its own arrow made falls back to an arrow already registered.
            if (shot == null && legend.Vaulted) shot = Jotunn.Managers.PrefabManager.Instance.GetPrefab("MP_Legend_ZeroBow_EnergyArrow");
            if (shot == null && legend.Vaulted)
                shot = Jotunn.Managers.PrefabManager.Instance.GetPrefab("MP_Legend_SweatysTalon_Shaft");
            // Every path failed, so the bow keeps its ammo type and its original attack and can
            // still fire real arrows.
            if (shot == null)
            {
                Plugin.Log.LogWarning("Supporter legendaries: " + legend.Prefab + " found no energy arrow to loose, so it still wants arrows. Everything else is unaffected.");
                return "";
            }

            shared.m_ammoType = "";
            // The attack is cloned before any change, so the Attack object it came from is never
            // altered by the edits below.
            shared.m_attack = shared.m_attack.Clone();
            Attack att = shared.m_attack;
            float vel = att.m_projectileVel;
            float velMin = att.m_projectileVelMin;
            float accuracy = att.m_projectileAccuracy;
            float accuracyMin = att.m_projectileAccuracyMin;
            // The vanilla arrow's own attack adds its speed and accuracy, and lends its draw curve.
            GameObject arrowPrefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(Arrow);
            ItemDrop drop = arrowPrefab != null ? arrowPrefab.GetComponent<ItemDrop>() : null;
            Attack donor = drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null ? drop.m_itemData.m_shared.m_attack : null;
            if (donor != null)
            {
                // The bow's figures and the arrow's are added together, since the bow itself no
                // longer takes that arrow as ammunition.
                vel += donor.m_projectileVel; velMin += donor.m_projectileVelMin;
                accuracy += donor.m_projectileAccuracy; accuracyMin += donor.m_projectileAccuracyMin;
                if (donor.m_drawVelocityCurve != null && donor.m_drawVelocityCurve.length > 0)
                    att.m_drawVelocityCurve = donor.m_drawVelocityCurve;
            }
            att.m_attackProjectile = shot;
            // For example, a total speed of 30 becomes 38. The minimum speed is then held between
            // 2 and the speed, so it can never exceed it.
            att.m_projectileVel = Mathf.Max(Slowest, vel);
            att.m_projectileVelMin = Mathf.Clamp(velMin, 2f, att.m_projectileVel);
            att.m_projectileAccuracy = accuracy;
            att.m_projectileAccuracyMin = accuracyMin;
            return ", every draw an arrow of light at " + Mathf.RoundToInt(att.m_projectileVel).ToString(CultureInfo.InvariantCulture) + " m a second with no arrow asked";
        }

        // What a bow's arrow glows is the glow its own shot already carries, so the arrow always goes out in
        // the colour the legend is known by. The legend's own colour is only a fallback for a glare that carries
        // none at all.
        internal static Color Tone(Legend legend)
        {
            // A Lit colour with zero alpha counts as absent. Otherwise the colour sits 35% of the
            // way from the halo colour to Lit.
            return legend.Lit.a > 0f ? Color.Lerp(legend.HaloColour, legend.Lit, 0.35f) : legend.HaloColour;
        }

        // A vaulted bow's arrow is named by a mark of everything it is built from.
        internal static string Own(Legend legend)
        {
            // The same tail, source, tone, glow and lamp always give the same mark, so an
            // unchanged legend finds its earlier arrow.
            return legend.Prefab + "_EnergyArrow_" + VaultShots.Mark(VaultShots.Recipe(Tail, Source(legend.Element), Tone(legend), Glow, Lamp));
        }
        // The vanilla projectile the energy arrow is cloned from, by the legend's element.
        private static string Source(HitData.DamageType element)
        {
            if (element == HitData.DamageType.Frost) return "bow_projectile_frost";
            if (element == HitData.DamageType.Fire) return "bow_projectile_fire";
            if (element == HitData.DamageType.Poison) return "bow_projectile_poison";
            // Any other element, including none, uses the carapace projectile.
            return "bow_projectile_carapace";
        }

        private static GameObject Build(string name, Legend legend)
        {
            Color colour = Tone(legend);
            GameObject shot = LegendKit.Clone(name, Source(legend.Element), colour, Glow, Lamp);
            if (shot == null) return null;

            Projectile owned = shot.GetComponent<Projectile>();
            // The shot must not hand back an item when it hits, since no arrow was spent to fire
            // it.
            owned.m_respawnItemOnHit = false;
            owned.m_spawnItem = null;
            // The energy should do nothing but disappear: it never stays where it hits, drops no item and
            // has no area of effect.
            owned.m_stayAfterHitStatic = false;
            owned.m_stayAfterHitDynamic = false;
            owned.m_aoe = 0f;
            owned.m_canHitWater = false;

            Plugin.Detail("Supporter legendaries: " + name + " is an arrow of light in " + legend.Prefab + "'s own colour.");
            return shot;
        }
    }
}
