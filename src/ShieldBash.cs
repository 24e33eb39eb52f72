using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Bash with a tower shield: while blocking with a tower shield in the off hand, striking makes the player bash instead
    /// of swing, a blunt hit on every enemy in a short arc in front that pushes them back and slows them for a moment.
    /// Off until the synced setting says so.
    /// </summary>
    [HarmonyPatch]
    internal static class ShieldBash
    {
        internal static Synced<bool> Enabled;

        /// <summary>Multiplies the bash's damage.</summary>
        internal static Synced<float> Damage;

        private const float Reach = 3.5f;
        private const float HalfArc = 60f;
        private const float Stamina = 15f;
        private const float Cooldown = 3f;

        // The bash's blunt damage is this share of the player's armour plus the shield's block power.
        private const float ArmourShare = 0.25f;

        // A bashed target moves at this share of its speed for this many seconds.
        private const float SlowFor = 2.5f;
        private const float SlowSpeed = 0.6f;

        private static float _readyAt;

        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItem = SafeAccess.FieldRef<Humanoid, ItemDrop.ItemData>("m_leftItem");

        // Who is still slowed by a bash, and until when.
        private static readonly Dictionary<Character, float> Slowed = new Dictionary<Character, float>();
        private static readonly AccessTools.FieldRef<SEMan, Character> SemanOwner = SafeAccess.FieldRef<SEMan, Character>("m_character");

        private static bool On => Enabled != null && Enabled.Value;

        /// <summary>
        /// With no setting the multiplier is 1; a set value is held between 0.25 and 3.
        /// </summary>
        private static float Strength => Damage != null ? Mathf.Clamp(Damage.Value, ArmourShare, 3f) : 1f;

        /// <summary>A tower shield: a shield whose parry bonus is no higher than 1.</summary>
        internal static bool IsTower(ItemDrop.ItemData shield)
            => shield != null && shield.m_shared != null
               && shield.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield
               && shield.m_shared.m_timedBlockBonus <= 1.01f;

        /// <summary>
        /// The attack becomes a bash when the player is blocking with a tower shield: the attack that triggered it does
        /// nothing of its own.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.High)]
        private static bool BashInstead(Humanoid __instance, ref bool __result)
        {
            if (!On) { return true; }
            // Only the local player bashes, and only while blocking; any other attack runs as the
            // game intends.
            if (!(__instance is Player player) || player != Player.m_localPlayer || !player.IsBlocking()) { return true; }
            var shield = LeftItem != null ? LeftItem(player) : null;
            if (!IsTower(shield)) { return true; }
            // From here on the original attack never runs; false reports that no attack started.
            __result = false;
            // During the cooldown the swing is swallowed with nothing happening, rather than
            // falling through to a normal attack.
            if (Time.time < _readyAt) { return false; }
            if (!player.HaveStamina(Stamina))
            {
                Hud.instance?.StaminaBarEmptyFlash();
                // Too little stamina holds back a retry for half a second, so a held button does
                // not flash the bar every frame.
                _readyAt = Time.time + 0.5f;
                return false;
            }
            _readyAt = Time.time + Cooldown;
            player.UseStamina(Stamina);
            Bash(player, shield);
            __result = true;
            return false;
        }

        private static void Bash(Player player, ItemDrop.ItemData shield)
        {
            var origin = player.transform.position;
            var forward = player.transform.forward;
            forward.y = 0f;
            // Looking almost straight up or down leaves no flat forward, so a fixed direction
            // stands in.
            if (forward.sqrMagnitude < 0.01f) { forward = Vector3.forward; }
            forward.Normalize();
            // The shield's own block effect is shown in front of the player.
            shield.m_shared.m_blockEffect.Create(origin + forward * 1.2f + Vector3.up * 1.1f, Quaternion.LookRotation(forward));
            // For example, with armour 40, block power 60 and strength 1, the bash deals 100 ×
            // 0.25 = 25 blunt.
            var weight = (player.GetBodyArmor() + shield.GetBaseBlockPower(shield.m_quality)) * ArmourShare * Strength;
            // The push is always at least 30, even for a shield with small deflection.
            var push = Mathf.Max(30f, shield.m_shared.m_deflectionForce * 1.5f);
            var hit = 0;
            var all = Character.GetAllCharacters();
            if (all == null) { return; }
            // Copied first, since a hit can kill a target and change the game's list of characters
            // while it is walked.
            foreach (var target in all.ToArray())
            {
                if (target == null || target == player || target.IsDead() || !BaseAI.IsEnemy(player, target)) { continue; }
                var from = target.transform.position - origin;
                from.y = 0f;
                // The target's radius is added, so a large body whose centre is past 3.5 m but
                // whose edge is in reach is still hit.
                if (from.magnitude > Reach + target.GetRadius()) { continue; }
                // Only targets within 60 degrees either side of facing are hit, a 120 degree
                // wedge.
                if (Vector3.Angle(forward, from) > HalfArc) { continue; }
                var hitData = new HitData();
                hitData.m_damage.m_blunt = weight;
                hitData.m_pushForce = push;
                hitData.m_staggerMultiplier = 2f;
                hitData.m_point = target.GetCenterPoint();
                hitData.m_dir = from.sqrMagnitude > 0.01f ? from.normalized : forward;
                hitData.m_skill = Skills.SkillType.Blocking;
                hitData.m_hitType = HitData.HitType.PlayerHit;
                hitData.SetAttacker(player);
                target.Damage(hitData);
                Slowed[target] = Time.time + SlowFor;
                hit++;
            }
            if (hit > 0) { player.RaiseSkill(Skills.SkillType.Blocking, 0.5f * hit); }
            // Past 64 entries every slow is dropped at once, so the table cannot grow without
            // bound from targets that never move again.
            if (Slowed.Count > 64) { Slowed.Clear(); }
        }

        /// <summary>While somebody is still reeling from a bash they stay 40 percent slower, so a mob being slammed cannot close.</summary>
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ApplyStatusEffectSpeedMods))]
        [HarmonyPostfix]
        private static void StillReeling(SEMan __instance, ref float speed)
        {
            if (Slowed.Count == 0 || SemanOwner == null || __instance == null) { return; }
            var owner = SemanOwner(__instance);
            if (owner == null || !Slowed.TryGetValue(owner, out var until)) { return; }
            // An expired entry is removed the next time that character's speed is worked out.
            if (Time.time > until) { Slowed.Remove(owner); return; }
            speed *= SlowSpeed;
        }
    }
}
