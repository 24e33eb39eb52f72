/*
 * Turns a legendary bow into one that shoots its own projectile instead of using up arrows. Arm is
 * the entry point: it checks IsBow, then either hands ammunition over to the legend's quiver or
 * finds or builds an energy-arrow prefab and rewrites the bow's attack to fire it, returning a
 * text fragment that describes the result. Build clones the base projectile that Source picks for
 * the legend's element, in the colour from Tone, and removes its pickup, sticking and splash
 * behaviour. Own names a vaulted legend's arrow by a mark of that recipe, and IsEnergy later
 * recognises these shots by the Tail inside their object name.
 */
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class LegendEnergy
    {
        /// <summary>
        /// Suffix carried by every energy arrow built here; IsEnergy looks for it, and both the
        /// plain and the vaulted names are built around it.
        /// </summary>
        internal const string Tail = "_EnergyArrow";

        /// <summary>
        /// Prefab of the arrow item whose attack figures Arm adds on top of the bow's own.
        /// </summary>
        private const string Arrow = "ArrowCarapace";
        /// <summary>
        /// Glow and Lamp go to LegendKit.Clone and into the recipe that Own marks, so changing
        /// either one gives vaulted arrows a new name.
        /// </summary>
        private const float Glow = 3.2f;
        private const float Lamp = 3.5f;
        /// <summary>
        /// Floor for the energy arrow's launch speed in Arm, in the same units as m_projectileVel.
        /// </summary>
        private const float Slowest = 38f;

        /// <summary>
        /// Counts an item as a bow by its type or by an attack that uses bow draw, so a draw weapon
        /// of another type qualifies too; null shared data or a null attack counts as not a bow.
        /// </summary>
        internal static bool IsBow(ItemDrop.ItemData.SharedData shared)
        {
            if (shared == null || shared.m_attack == null)
            {
                return false;
            }

            return shared.m_itemType == ItemDrop.ItemData.ItemType.Bow || shared.m_attack.m_bowDraw;
        }

        internal static bool IsEnergy(Projectile shot)
        {
            // The index must be above zero, so a name that starts with the suffix does not match,
            // while a spawned copy such as a name followed by _EnergyArrow(Clone) still does.
            return shot != null
                && shot.gameObject.name.IndexOf(Tail, System.StringComparison.Ordinal) > 0;
        }

        private static string Source(HitData.DamageType element)
        {
            // Chooses the base projectile for each damage element; any element other than frost,
            // fire and poison falls to the carapace projectile.
            switch (element)
            {
                case HitData.DamageType.Frost: return "bow_projectile_frost";
                case HitData.DamageType.Fire: return "bow_projectile_fire";
                case HitData.DamageType.Poison: return "bow_projectile_poison";
                default: return "bow_projectile_carapace";
            }
        }

        /// <summary>
        /// Returns a fragment to append to the bow's description, or an empty string when nothing
        /// changed: not a bow, no legend, or no projectile found; otherwise it changes the shared
        /// data in place.
        /// </summary>
        internal static string Arm(ItemDrop.ItemData.SharedData shared, Legend legend)
        {
            if (!IsBow(shared) || legend == null)
            {
                return "";
            }

            // A quiver whose Made object exists takes priority over the energy arrow, and the
            // attack itself is left untouched on this path.
            if (legend.Quiver != null && legend.Quiver.Made != null)
            {
                // A bow with its own quiver asks for no arrow item; the quiver supplies
                // every projectile.
                shared.m_ammoType = "";
                return ", every draw its own bolt with no arrow asked";
            }

            // A legendary bow no longer wants an arrow but draws its own kind: an arrow of
            // light in the legend's element, built from the element's projectile with the
            // legend's colour, glow and lamp.
            string own = legend.Vaulted ? Own(legend) : legend.Prefab + Tail;
            GameObject made = PrefabManager.Instance.GetPrefab(own);
            // A non-vaulted legend builds its arrow under the plain name when no prefab of that
            // name exists.
            if (made == null && !legend.Vaulted)
            {
                made = Build(own, legend);
            }

            // A vaulted legend builds only while VaultShots.Room allows it, and the new prefab
            // goes to VaultShots.Keep; without room it falls through to the fixed prefabs below.
            if (made == null && legend.Vaulted && VaultShots.Room)
            {
                made = Build(own, legend);
                VaultShots.Keep(made);
            }

            if (made == null && legend.Vaulted)
            {
                made = PrefabManager.Instance.GetPrefab("MP_Legend_ZeroBow_EnergyArrow");
            }

            if (made == null && legend.Vaulted)
            {
                // Last fallback for a vaulted bow: a known registered shot.
                made = PrefabManager.Instance.GetPrefab("MP_Legend_HalvarsTalon_Shaft");
            }

            // Reaching here leaves the ammo type and the attack as they were, so the bow keeps
            // asking for arrows.
            if (made == null)
            {
                Plugin.Log.LogWarning("Supporter legendaries: " + legend.Prefab + " found no energy arrow to loose, so it still wants arrows. Everything else is unaffected.");
                return "";
            }

            shared.m_ammoType = "";
            // The edits below go to the attack returned by Clone, which replaces the shared attack
            // reference.
            shared.m_attack = shared.m_attack.Clone();
            Attack attack = shared.m_attack;
            float speed = attack.m_projectileVel;
            float low = attack.m_projectileVelMin;
            float aim = attack.m_projectileAccuracy;
            float steady = attack.m_projectileAccuracyMin;

            GameObject carapace = PrefabManager.Instance.GetPrefab(Arrow);
            ItemDrop shaft = carapace != null ? carapace.GetComponent<ItemDrop>() : null;
            Attack give = shaft != null && shaft.m_itemData != null && shaft.m_itemData.m_shared != null
                ? shaft.m_itemData.m_shared.m_attack : null;
            // The carapace arrow's speed and accuracy are added to the bow's, as if that arrow
            // were nocked, and its draw curve replaces the bow's only when it has keys; without
            // that prefab the bow's own figures stand alone.
            if (give != null)
            {
                speed += give.m_projectileVel;
                low += give.m_projectileVelMin;
                aim += give.m_projectileAccuracy;
                steady += give.m_projectileAccuracyMin;
                if (give.m_drawVelocityCurve != null && give.m_drawVelocityCurve.length > 0)
                {
                    attack.m_drawVelocityCurve = give.m_drawVelocityCurve;
                }
            }

            attack.m_attackProjectile = made;
            // Worked: a bow speed of 20 plus an arrow's 15 gives 35, which is lifted to 38; the
            // minimum is held between 2 and that final speed, so a summed minimum of 1 becomes 2
            // and one of 50 becomes 38.
            attack.m_projectileVel = Mathf.Max(Slowest, speed);
            attack.m_projectileVelMin = Mathf.Clamp(low, 2f, attack.m_projectileVel);
            attack.m_projectileAccuracy = aim;
            attack.m_projectileAccuracyMin = steady;

            // The speed is rounded and printed with the invariant culture, so it reads the same in
            // every locale.
            return ", every draw an arrow of light at " + Mathf.RoundToInt(attack.m_projectileVel).ToString(System.Globalization.CultureInfo.InvariantCulture) + " m a second with no arrow asked";
        }

        internal static Color Tone(Legend legend)
        {
            // The negated test also sends a NaN alpha to the plain halo colour.
            if (!(legend.Lit.a > 0f))
            {
                return legend.HaloColour;
            }

            // Blend the halo colour toward the legend's own light colour.
            return Color.Lerp(legend.HaloColour, legend.Lit, 0.35f);
        }

        /// <summary>
        /// Used for vaulted legends; the mark is computed by VaultShots over the suffix, the
        /// element's source projectile, the tone, Glow and Lamp.
        /// </summary>
        internal static string Own(Legend legend)
        {
            // The name carries a mark of the recipe, so a different arrow never reuses
            // a name already handed out.
            return legend.Prefab + "_EnergyArrow_" + VaultShots.Mark(VaultShots.Recipe(Tail, Source(legend.Element), Tone(legend), Glow, Lamp));
        }

        private static GameObject Build(string name, Legend legend)
        {
            Color tone = Tone(legend);
            GameObject made = LegendKit.Clone(name, Source(legend.Element), tone, Glow, Lamp);

            // A null result from LegendKit.Clone is passed back, and Arm treats it as no prefab
            // found.
            if (made == null)
            {
                return null;
            }

            // The shot simply ends on a hit: it leaves no item to pick up, does not stay in what
            // it struck, deals no area damage and does not hit water.
            Projectile shot = made.GetComponent<Projectile>();
            shot.m_respawnItemOnHit = false;
            shot.m_spawnItem = null;
            shot.m_stayAfterHitStatic = false;
            shot.m_stayAfterHitDynamic = false;
            shot.m_aoe = 0f;
            shot.m_canHitWater = false;

            Plugin.Detail("Supporter legendaries: " + name + " is an arrow of light in " + legend.Prefab + "'s own colour.");

            return made;
        }
    }
}
