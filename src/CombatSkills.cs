using System;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Skill-driven combat tweaks, each behind its own switch:
    //
    //  * dodging costs less stamina as the Dodge skill rises
    //
    //  * crouch-walking is faster as the Sneak skill rises, with the hunting stalk bonus on top
    //    for bows, crossbows, spears and knives
    //
    //  * a blocked hit that would stagger you is held as long as you still have stamina,
    //    and that block is counted as rescued
    [HarmonyPatch]
    internal static class CombatSkills
    {
        internal static Synced<bool> DodgeEnabled;
        internal static Synced<bool> SneakEnabled;
        internal static Synced<bool> ReliableBlock;

        private static bool DodgeOn => DodgeEnabled != null && DodgeEnabled.Value;
        private static bool SneakOn => SneakEnabled != null && SneakEnabled.Value;
        private static bool BlockOn => ReliableBlock != null && ReliableBlock.Value;

        private static float SkillOf(Skills.SkillType skill)
        {
            var p = Player.m_localPlayer;
            // Clamped to 0..1 so the bonuses below stay in their ranges whatever the skill factor
            // returns.
            return p != null ? Mathf.Clamp01(p.GetSkillFactor(skill)) : 0f;
        }

        // extra dodge tap window, scaled with the Dodge skill
        private const float DodgeSavedAt100 = 0.25f;
        /// <summary>
        /// At full skill and tuning 1 this adds 0.1 seconds to the tap window.
        /// </summary>
        private const float TapWindowAt100 = 0.1f;
        internal static float TapWindowBonus()
        {
            if (!DodgeOn) return 0f;
            return TapWindowAt100 * SkillTuning.Of(SkillTuning.Dodge) * SkillOf(Skills.SkillType.Dodge);
        }

        [HarmonyPatch(typeof(Player), "GetDodgeStaminaUse")]
        [HarmonyPostfix]
        private static void LighterOnYourFeet(Player __instance, ref float __result)
        {
            if (!DodgeOn || __instance == null || __instance != Player.m_localPlayer || __result <= 0f) return;
            // The saving is capped at 60 %, so dodging never becomes free however high the tuning
            // is set.
            __result *= 1f - Mathf.Min(0.6f, DodgeSavedAt100 * SkillTuning.Of(SkillTuning.Dodge) * SkillOf(Skills.SkillType.Dodge));
        }

        private const float SneakAt100 = 0.5f;
        private const float StalkAt100 = 0.25f;
        private static readonly AccessTools.FieldRef<SEMan, Character> SemanOwner = SafeAccess.FieldRef<SEMan, Character>("m_character");

        [HarmonyPatch(typeof(SEMan), "ApplyStatusEffectSpeedMods")]
        [HarmonyPostfix]
        private static void SofterSteps(SEMan __instance, ref float speed)
        {
            if (!SneakOn || SemanOwner == null || __instance == null) return;
            var c = SemanOwner(__instance);
            // Only the local player is changed; other players' speed is worked out on their own
            // clients.
            if (c == null || c != Player.m_localPlayer || !c.IsCrouching() || c.IsSwimming()) return;

            float bonus = SneakAt100 * SkillTuning.Of(SkillTuning.Sneak) * SkillOf(Skills.SkillType.Sneak);
            if (HuntingSkill.Active && Stalking((Player)c))
                bonus += StalkAt100 * SkillTuning.Of(SkillTuning.Hunting, SkillTuning.HuntingStalk) * HuntingSkill.Level((Player)c);
            // Total bonus capped at 150 %, so crouch speed reaches at most 2.5 times its base.
            if (bonus > 0f) speed *= 1f + Mathf.Min(1.5f, bonus);
        }

        // bows, crossbows, spears and knives are what Stalk is for
        private static bool Stalking(Player player)
        {
            var item = player.GetCurrentWeapon();
            if (item?.m_shared == null) return false;
            switch (item.m_shared.m_skillType)
            {
                case Skills.SkillType.Bows:
                case Skills.SkillType.Crossbows:
                case Skills.SkillType.Spears:
                case Skills.SkillType.Knives:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// A counter rather than a flag so nested BlockAttack calls on the same thread keep their
        /// depth right.
        /// </summary>
        [ThreadStatic] private static int _blocking;
        [ThreadStatic] private static bool _rescued;

        [HarmonyPatch(typeof(Humanoid), "BlockAttack", new Type[] { typeof(HitData), typeof(Character) })]
        [HarmonyPrefix]
        private static void BlockIn(Humanoid __instance)
        {
            if (!BlockOn || __instance == null || __instance != Player.m_localPlayer) return;
            _blocking++;
            // Cleared on entry so a rescue from an earlier block does not leak into this one.
            _rescued = false;
        }

        /// <summary>
        /// A finalizer runs even when BlockAttack throws, so the counter is always decremented; the
        /// exception is passed on unchanged.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "BlockAttack", new Type[] { typeof(HitData), typeof(Character) })]
        [HarmonyFinalizer]
        private static Exception BlockOut(Humanoid __instance, Exception __exception)
        {
            if (_blocking <= 0 || __instance == null || __instance != Player.m_localPlayer) return __exception;
            _blocking--;
            if (_rescued)
            {
                _rescued = false;
                BodySkills.RescuedBlock();
            }
            return __exception;
        }

        // While blocking, a stagger is cancelled as long as there is stamina left, and the block counts as rescued
        [HarmonyPatch(typeof(Character), "AddStaggerDamage")]
        [HarmonyPostfix]
        private static void StaggeredButStillBlocking(Character __instance, ref bool __result)
        {
            if (_blocking <= 0 || !__result || __instance == null || __instance != Player.m_localPlayer || !BlockOn)
                return;
            // Only the stagger is cancelled; stamina use and damage from the block are unchanged.
            if (__instance.HaveStamina()) { __result = false; _rescued = true; }
        }
    }

    // Combat options: which damage numbers are shown, knockback scaling on players and creatures,
    // fists that spare your own creatures and buildings, and a share of your damage to placed pieces.
    [HarmonyPatch]
    internal static class CombatTweaks
    {
        internal static PlayerOption<string> DamageNumbers;
        internal static Synced<float> KnockbackOnPlayers;
        internal static Synced<float> KnockbackOnCreatures;
        internal static PlayerOption<bool> FistsSpareYourThings;
        internal static PlayerOption<float> PieceDamage;

        /// <summary>
        /// Any value other than the recognised modes is treated as a filtering mode; a missing
        /// option shows everything.
        /// </summary>
        private static string Numbers => DamageNumbers != null && !DamageNumbers.Aside ? DamageNumbers.Value ?? "Everyone" : "Everyone";
        private static bool Fists => FistsSpareYourThings != null && FistsSpareYourThings.Value && !FistsSpareYourThings.Aside;

        // remember the hits that are mine for a short while; the damage numbers arrive over RPC,
        // which carries no source or target
        [HarmonyPatch(typeof(Character), "Damage")]
        [HarmonyPrefix]
        private static bool NoteHit(Character __instance, HitData hit)
        {
            var player = Player.m_localPlayer;
            if (player == null || hit == null || __instance == null || !GameAccess.ByLocal(hit, player)) return true;

            // Bare fists leave your tamed creatures and companions alone.
            if (Fists && hit.m_skill == Skills.SkillType.Unarmed && __instance != player
                && (__instance.IsTamed() || __instance.m_group == "CysaRaCompanion")) return false;

            if (Numbers == "Everyone") return true;

            // Old marks are pruned on every new hit so the list stays short during long fights.
            Forget();
            Marks.Add(new Mark { Target = __instance, Spot = __instance.transform.position, At = Time.time });
            return true;
        }

        private sealed class Mark { public Character Target; public Vector3 Spot; public float At; }
        private static readonly System.Collections.Generic.List<Mark> Marks = new System.Collections.Generic.List<Mark>();
        private const float Memory = 1.5f;
        private const float Near = 2.5f;

        private static void Forget()
        {
            float now = Time.time;
            Marks.RemoveAll(m => m.Target == null || now - m.At > Memory);
            // keep the list short
            if (Marks.Count > 64) Marks.RemoveRange(0, Marks.Count - 64);
        }

        // A number is mine when it shows up near a marked target's feet, its body, or the spot it was hit at.
        private static bool Mine(Vector3 pos)
        {
            Forget();
            foreach (var m in Marks)
            {
                // Once the target is gone the remembered hit spot is used, with no radius or
                // height.
                var feet = m.Target != null ? m.Target.transform.position : m.Spot;
                float radius = m.Target != null ? m.Target.GetRadius() : 0f;
                float height = m.Target != null ? m.Target.GetHeight() : 0f;
                if (Vector3.Distance(feet, pos) <= Near + radius) return true;
                if (Vector3.Distance(m.Spot, pos) <= Near) return true;
                if (Within(feet, pos, radius, height) || Within(m.Spot, pos, radius, height)) return true;
            }
            return false;
        }

        // inside a cylinder around the target, widened by Near on every side
        private static bool Within(Vector3 feet, Vector3 pos, float radius, float height)
        {
            float above = pos.y - feet.y;
            if (above < -Near || above > height + Near) return false;
            var flat = pos - feet;
            flat.y = 0f;
            return flat.magnitude <= Near + radius;
        }

        [HarmonyPatch(typeof(DamageText), "RPC_DamageText")]
        [HarmonyPrefix]
        private static bool FilterNumbers(long sender, ZPackage pkg)
        {
            string mode = Numbers;
            if (mode == "Everyone" || pkg == null) return true;

            // The package position is restored in finally so the original handler reads the same
            // fields from the start, even if a read throws.
            int start = pkg.GetPos();
            try
            {
                var type = (DamageText.TextType)pkg.ReadInt();
                var pos = pkg.ReadVector3();
                pkg.ReadString();
                bool local = pkg.ReadBool();

                // Damage, heal and bonus numbers only; all other text always shows.
                if (!(type <= DamageText.TextType.Immune || type == DamageText.TextType.Heal || type == DamageText.TextType.Bonus)) return true;
                if (mode == "None") return false;

                var player = Player.m_localPlayer;
                // Numbers this client sent for itself always show.
                if (local && ZNet.instance != null && sender == ZNet.GetUID()) return true;
                // Numbers within 1.8 m of the player's chest are taken as hits on the player and
                // always show.
                if (player != null && Vector3.Distance(player.transform.position + Vector3.up, pos) < 1.8f) return true;
                return Mine(pos);
            }
            finally
            {
                pkg.SetPos(start);
            }
        }

        [HarmonyPatch(typeof(Character), "ApplyPushback", new Type[] { typeof(Vector3), typeof(float) })]
        [HarmonyPrefix]
        private static void Push(Character __instance, ref float pushForce)
        {
            if (__instance == null || pushForce == 0f) return;
            var f = __instance.IsPlayer() ? KnockbackOnPlayers : KnockbackOnCreatures;
            // Clamped to 0..2, so knockback can be removed or at most doubled; a zero force is
            // left alone.
            if (f != null) pushForce *= Mathf.Clamp(f.Value, 0f, 2f);
        }

        // Your own hits on buildings: fists do nothing while that option is on, and damage to
        // player-placed pieces is scaled by PieceShare.
        [HarmonyPatch(typeof(WearNTear), "Damage")]
        [HarmonyPrefix]
        private static bool SpareThings(WearNTear __instance, HitData hit)
        {
            var player = Player.m_localPlayer;
            if (hit == null || player == null || !GameAccess.ByLocal(hit, player)) return true;
            // Fists are stopped here for all pieces, before the placed-by-player check below.
            if (Fists && hit.m_skill == Skills.SkillType.Unarmed) return false;

            float share = PieceShare;
            if (share >= 1f) return true;

            // only player-placed pieces
            var piece = __instance != null ? __instance.GetComponent<Piece>() : null;
            if (piece == null || !piece.IsPlacedByPlayer()) return true;
            // A share of zero skips the hit entirely rather than applying zero damage.
            if (share <= 0f) return false;
            hit.m_damage.Modify(share);
            return true;
        }

        internal static float PieceShare
        {
            get
            {
                // off means full damage
                if (PieceDamage == null || PieceDamage.Aside) return 1f;
                return Mathf.Clamp01(PieceDamage.Value);
            }
        }
    }
}
