/*
 * Builds a fire and a frost projectile for the weapon and fires one from a hand when asked. Forge
 * clones each source projectile once per legend, or reuses the clone already registered under that
 * name, then tames and registers it. Loose chooses the side, aims from that hand with a slight
 * upward tilt, and passes one element's damage roll to ZeroTwinAxes.Shoot.
 */
using System;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace CysaRa.Content
{
    internal sealed class TwinBolt
    {
        /// <summary>
        /// Either round can be null when its source prefab is missing, and Loose then does nothing
        /// for that side.
        /// </summary>
        internal GameObject Ember;
        internal GameObject Rime;

        internal string Fire = "Imp_fireball_projectile";
        internal string Frost = "hatchling_cold_projectile";
        internal float Share = 0.16f;
        internal float Speed = 26f;
        internal float Push = 15f;
        internal float Life = 5.5f;
        internal float Lift = 2f;
        internal float Arm = 5f;

        internal string Forge(Legend legend)
        {
            Ember = Round(legend, Fire, "_Fireball", "fire");
            Rime = Round(legend, Frost, "_Iceball", "frost");
            // The summary is empty only when both rounds failed.
            if (Ember == null && Rime == null) return "";
            return ", a round of fire or frost off every swing";
        }

        private GameObject Round(Legend legend, string source, string tail, string what)
        {
            var name = legend.Prefab + tail;
            var made = PrefabManager.Instance.GetPrefab(name);
            // Reusing a clone found by name means repeated Forge calls do not clone again.
            if (made != null) return made;
            var original = PrefabManager.Instance.GetPrefab(source);
            if (original == null || original.GetComponent<Projectile>() == null)
            {
                Plugin.Log.LogWarning("Supporter legendaries: the game has no " + source + " for " + legend.Prefab + "'s " + what + " round, so that side swings without one. Everything else is unaffected.");
                return null;
            }
            made = PrefabManager.Instance.CreateClonedPrefab(name, original);
            if (made == null) return null;
            ZeroTwinAxes.Tame(made.GetComponent<Projectile>());
            PrefabManager.Instance.AddPrefab(new CustomPrefab(made, false));
            return made;
        }

        internal void Loose(Player player, ItemDrop.ItemData item, bool ember)
        {
            var original = ember ? Ember : Rime;
            if (original == null || player == null || item == null) return;
            var hand = ZeroTwinAxes.HandOf(player, ember);
            // Without a hand bone, the shot starts 0.4 m above the player's centre.
            var start = hand != null ? hand.position : player.GetCenterPoint() + Vector3.up * 0.4f;
            var direction = player.GetAimDir(start);
            // An aim vector of near-zero length falls back to the player's facing.
            if (direction.sqrMagnitude < 0.01f) direction = player.transform.forward;
            direction.Normalize();
            // Across is the horizontal axis at right angles to the aim, and it shrinks to zero
            // when aiming straight up or down, which skips the tilt.
            var across = Vector3.Cross(Vector3.up, direction);
            if (Lift > 0f && across.sqrMagnitude > 0.001f)
            {
                // Rotating by -Lift about that axis tilts the shot upward. With Lift 2, a level
                // aim rises by 2 degrees.
                direction = Quaternion.AngleAxis(-Lift, across.normalized) * direction;
            }
            var damage = new HitData.DamageTypes();
            var roll = ZeroTwinAxes.Roll(player, item, Share);
            if (ember) damage.m_fire = roll;
            else damage.m_frost = roll;
            // The projectile spawns half a metre ahead of the start point along the aim.
            ZeroTwinAxes.Shoot(original, player, item, start + direction * 0.5f, direction, Speed, damage, Push, Life, Arm);
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            // The shown damage is Might times Share, so a Might of 100 shows 16.
            var might = ZeroTwinAxes.Might(item) * Share;
            return Loc.T("legend_power_zero_bolt", Mathf.RoundToInt(might).ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}
