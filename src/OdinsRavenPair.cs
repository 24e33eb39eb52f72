using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // The raven pair's hooks: each swing looses Hugin or Munin in turn, a hit lays a blood mark and lands the knife flurry, a marked foe
    // that dies calls the murder of crows, and every frame the marks bleed and the block-hold flight ticks.
    [HarmonyPatch]
    internal static class OdinsRavenPair
    {
        internal static bool HuginFirst = true;
        private static bool _huginNext = true;
        private static Attack _lastTrigger, _lastLanded;
        /// <summary>
        /// This is kept across weapon swaps, so marks already laid keep bleeding after the pair is
        /// put away.
        /// </summary>
        private static BloodMarks _bleeding;    // the pair's marks, so they bleed on between hits
        // While set, hits lay no marks and land no flurry.
        internal static bool Bleeding;
        internal const string HuginPart = "Hugin";
        internal const string MuninPart = "Munin";
        internal const string HuginTail = "_HuginFeather";
        internal const string MuninTail = "_MuninFeather";
        internal const string KnifeTail = "_RavenKnife";

        /// <summary>
        /// Each of these refs may be null if the game field is not found. Every use checks for that
        /// first.
        /// </summary>
        private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackOwner = SafeAccess.FieldRef<Attack, Humanoid>("m_character");
        private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackWeapon = SafeAccess.FieldRef<Attack, ItemDrop.ItemData>("m_weapon");
        private static readonly AccessTools.FieldRef<Attack, int> ChainLevel = SafeAccess.FieldRef<Attack, int>("m_currentAttackCainLevel");
        private static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack = SafeAccess.FieldRef<Humanoid, Attack>("m_currentAttack");

        // The raven pair of the item's supporter legendary, or null.
        internal static RavenPair PairOf(ItemDrop.ItemData item, out Legend legend)
        {
            legend = SupporterLegendaries.Of(item);
            return legend != null ? LegendLibrary.StateOf<RavenPair>(legend, "raven_pair") : null;
        }

        // The local player's raven pair, or null from another seat.
        private static bool Mine(Humanoid who, out ItemDrop.ItemData held, out Legend legend)
        {
            held = null; legend = null;
            // Other players' hits and swings are ignored, because turns, marks and the bar are
            // local state.
            if (who == null || who != Player.m_localPlayer) return false;
            held = who.GetCurrentWeapon();
            return held != null && PairOf(held, out legend) != null;
        }

        private static T Power<T>(Legend legend, string name) where T : class { return LegendLibrary.StateOf<T>(legend, name); }

        // A step marks the foes around it and looses a ring of ravens, Hugin and Munin in turn.
        internal static void Stepped(Player player, ItemDrop.ItemData item, Legend legend, RavenStep step, Vector3 at)
        {
            if (player == null || item == null || legend == null || step == null) return;
            try
            {
                var feathers = Power<RavenFeathers>(legend, "raven_feathers");
                var marks = Power<BloodMarks>(legend, "blood_marks");
                // The ravens and the mark search start one unit above the given point.
                Vector3 feet = at + Vector3.up;
                if (marks != null && step.Marks > 0)
                {
                    var marked = new List<Character>(8);
                    // The mark radius is at least 1 before reach scales it.
                    OdinsTwinBlades.Around(player, feet, Mathf.Max(1f, step.MarkRadius) * LegendGrowth.Reach(item), marked);
                    foreach (var foe in marked) marks.Lay(player, item, foe, step.Marks);
                }
                if (feathers != null && step.Feathers > 0)
                {
                    int flown = step.Feathers;
                    float around = UnityEngine.Random.Range(0f, 360f);
                    for (int i = 0; i < flown; i++)
                    {
                        // The birds are spread evenly from a random start. For example, 4 feathers
                        // leave 90° apart. The small y lift is applied before normalising, and
                        // each launches 0.6 out.
                        Vector3 out_ = Quaternion.Euler(0f, around + 360f * i / flown, 0f) * Vector3.forward;
                        out_.y = 0.05f;
                        feathers.Fly(player, item, feathers.Of(i % 2 == 0), feet + out_.normalized * 0.6f, out_, marks, feathers.Share);
                    }
                }
            }
            catch (Exception ex) { LegendKit.Warn("the ravens would not leave the step", ex); }
        }

        // Each swing of the pair looses a raven: Hugin and Munin take turns, a new chain starts again from HuginFirst, and a thrown
        // attack looses none.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
        private static void Trigger(Attack __instance)
        {
            if (__instance == null || AttackOwner == null || AttackWeapon == null) return;
            Humanoid who = AttackOwner(__instance);
            if (who == null || who != Player.m_localPlayer) return;
            ItemDrop.ItemData weapon = AttackWeapon(__instance);
            Legend legend;
            if (weapon == null || PairOf(weapon, out legend) == null || __instance.m_attackType == Attack.AttackType.Projectile) return;
            // The first trigger of a chain's first swing restarts the turns from HuginFirst.
            if (!ReferenceEquals(__instance, _lastTrigger))
            {
                _lastTrigger = __instance;
                if (ChainLevel == null || ChainLevel(__instance) == 0) _huginNext = HuginFirst;
            }
            bool hugin = _huginNext;
            // The turn flips on every trigger, so a swing that triggers twice looses both birds.
            _huginNext = !_huginNext;
            try
            {
                Power<RavenFeathers>(legend, "raven_feathers")?.Loose(who as Player, weapon, hugin, Power<BloodMarks>(legend, "blood_marks"));
            }
            catch (Exception ex) { LegendKit.Warn("the ravens would not fly", ex); }
        }

        // The pair's half of each local-player frame: the marks' bleed, then the block-hold's charge and cast.
        internal static void Tick()
        {
            if (_bleeding != null)
                try { _bleeding.Tick(); }
                catch (Exception ex) { LegendKit.Warn("the blood marks stopped", ex); _bleeding = null; }
            Player player = Player.m_localPlayer;
            if (player == null) return;
            ItemDrop.ItemData item = player.GetCurrentWeapon();
            Legend legend;
            if (item == null || PairOf(item, out legend) == null) return;
            var marks = Power<BloodMarks>(legend, "blood_marks");
            // This is only replaced, never cleared here, so the marks keep bleeding while another
            // weapon is held.
            if (marks != null) _bleeding = marks;
            try { Power<RavensFlight>(legend, "ravens_flight")?.Tick(player, item, Power<RavenFeathers>(legend, "raven_feathers"), Power<KnifeFlurry>(legend, "knife_flurry"), marks); }
            catch (Exception ex) { LegendKit.Warn("the ravens would not take wing", ex); }
        }

        // Before a hit of the local player's pair on a living foe: how many marks it carries, or -1 when the hit is none of ours.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static void Wound(Character __instance, HitData hit, out int __state)
        {
            __state = -1;
            // Only hits on living non-player characters are counted. Anything else returns -1 so
            // the postfix does nothing.
            if (__instance == null || hit == null || __instance.IsPlayer() || __instance.IsDead() || __instance.GetHealth() <= 0f) return;
            Player player = Player.m_localPlayer;
            if (player == null || !GameAccess.ByLocal(hit, player)) return;
            Legend legend;
            if (!Mine(player, out _, out legend) || !LegendPowers.Foe(player, __instance)) return;
            var marks = Power<BloodMarks>(legend, "blood_marks");
            // 0 means the hit is ours but the foe has no marks, or the pair has no marks power.
            // The postfix still lays the first mark.
            __state = marks != null ? marks.Count(__instance) : 0;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static void Landed(Character __instance, HitData hit, int __state)
        {
            if (__state < 0 || __instance == null || hit == null) return;
            Player local = Player.m_localPlayer;
            Legend legend;
            ItemDrop.ItemData held;
            if (!Mine(local, out held, out legend)) return;
            try
            {
                var marks = Power<BloodMarks>(legend, "blood_marks");
                // A foe killed by this very hit calls the crows only if it carried marks before
                // the hit.
                if (__instance.IsDead() || __instance.GetHealth() <= 0f)
                {
                    if (__state > 0)
                        Power<MurderOfCrows>(legend, "murder_of_crows")?.Slain(local, held, __instance.transform.position,
                            Power<RavenFeathers>(legend, "raven_feathers"), marks);
                    return;
                }
                if (__state > 0)
                    LegendSlain.When(__instance, "ravens", (who, at) => Power<MurderOfCrows>(legend, "murder_of_crows")?.Slain(local, held, at,
                        Power<RavenFeathers>(legend, "raven_feathers"), marks));
                if (hit.m_ranged || Bleeding) return;
                Attack raw = CurrentAttack != null ? CurrentAttack((Humanoid)local) : null;
                // One mark and one flurry per swing: a swing that hits several times or several
                // foes marks only the first hit.
                if (raw != null && ReferenceEquals(raw, _lastLanded)) return;
                _lastLanded = raw;
                marks?.Lay(local, held, __instance, 1);
                Power<KnifeFlurry>(legend, "knife_flurry")?.Land(local, held, __instance, marks);
            }
            catch (Exception ex) { LegendKit.Warn("the ravens' bite failed", ex); }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        private static void Woke()
        {
            // Attacks from before the respawn are forgotten, so a reused reference cannot skip or
            // restart the turns. The marks are cleared and the turns begin again from Hugin.
            _huginNext = true;
            _lastTrigger = null;
            _lastLanded = null;
            _bleeding?.Forget();
            _bleeding = null;
        }
    }
}
