/*
 * Two plain holders of settings. LegendForm keeps its model and source names, bite and reach, and
 * the LegendSlash it carries, all fixed at construction. LegendSlash keeps a source name, damage
 * element, share, speed, radius, life, spread, and lists of trail and boom names.
 */
using System.Linq;
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class LegendForm
    {
        internal readonly string Model;
        internal readonly string From;
        internal readonly float Bite;
        /// <summary>
        /// Cut, TurnHold and TapSecond are the only fields the constructor leaves alone; they start
        /// as an empty string, 0.5 and false, and can be changed afterwards.
        /// </summary>
        internal string Cut = "";
        internal readonly float Reach;
        internal float TurnHold = 0.5f;
        internal bool TapSecond;
        internal readonly LegendSlash Slash;

        internal LegendForm(string model, string from, float bite, float reach, LegendSlash slash)
        {
            Model = model;
            From = from;
            Bite = bite;
            Reach = reach;
            Slash = slash;
        }
    }

    internal sealed class LegendSlash
    {
        internal readonly string Source;
        internal readonly HitData.DamageType Element;
        internal readonly float Share;
        internal readonly float Speed;
        internal readonly float Radius;
        internal readonly float Life;
        internal readonly Vector3 Spread;
        internal readonly string[] Trails;
        internal readonly string[] Boom;
        internal readonly bool Fracture;
        internal readonly float Arm;
        internal readonly float Odds;
        /// <summary>
        /// Made is never set by the constructor, so it stays null until something assigns it.
        /// </summary>
        internal GameObject Made;

        internal LegendSlash(string source, HitData.DamageType element, float share, float speed, float radius, float life, Vector3 spread, string[] trails = null, string[] boom = null, bool fracture = false, float arm = 6f, float odds = 1f)
        {
            // A null boom or trail list becomes an empty array, so callers can loop over either
            // without a null check.
            Boom = boom ?? new string[0];
            Fracture = fracture;
            Arm = arm;
            Odds = odds;
            Source = source;
            Element = element;
            Share = share;
            Speed = speed;
            Radius = radius;
            Life = life;
            Spread = spread;
            Trails = trails ?? new string[0];
        }
    }
}
