/*
 * Holds what the trait loops keep about one creature. TraitPowers.Own reads Mask and moves the
 * NextRegen, NextSummon and NextBlink timers forward, and Summon keeps Called up to date.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>A creature whose traits the loops look after, with what they keep about it.</summary>
    internal sealed class TraitBody
    {
        internal Character Who;
        internal ZNetView View;
        internal MonsterAI Mind;
        internal int Mask;
        internal int Boss;
        internal KinKind Kin;
        internal bool Based;
        internal float Speed;
        internal float Run;
        internal float Walk;
        internal float FlySlow;
        internal float FlyFast;
        internal float Swim;
        internal float NextBlink;
        internal float NextSummon;
        internal float NextRegen;
        internal bool Raging;
        internal ParticleSystem Motes;
        internal float MotesRate;
        internal GameObject Gui;
        internal TMP_Text Line;
        internal string Text;
        internal string Shown;
        internal string TextLanguage;
        internal KinKind TextKin;
        internal float SpeedNow = 1f;
        /// <summary>
        /// This starts at -100, so Regenerating can mend at once. Mend only heals once five seconds
        /// have passed since this time.
        /// </summary>
        internal float LastHurt = -100f;
        /// <summary>
        /// Summon drops null or dead entries from this list, then raises enough new ones to bring
        /// it back to two.
        /// </summary>
        internal readonly List<Character> Called = new List<Character>(4);
        internal int TextMask = -1;
        internal int TextBoss = -1;
    }
}
