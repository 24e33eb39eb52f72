/*
 * Placement arithmetic with no engine calls. RingPoints and RingPoint lay out sample points on
 * rings around a centre. Judge reads a centre height and an array of ring heights against the
 * water level, and returns one of the Fine to HighCentre codes. The remaining helpers count how
 * many spots are still wanted, roll and bound distances, and keep spots apart and inside a
 * 64-metre zone.
 */
using System;

namespace CysaRa.Content
{
    internal static class PlaceSpotMath
    {
        internal const int Fine = 0;
        internal const int LowCentre = 1;
        internal const int WetRing = 2;
        internal const int Steep = 3;
        internal const int HighCentre = 4;
        internal const int Dry = 0;
        internal const int Land = 1;
        internal const int Shore = 2;
        internal const float ZoneHalf = 32f;      // A ZoneSystem zone is 64 metres.
        internal const float DryRise = 2f;
        internal const float RingMargin = 0.5f;

        internal static int RingPoints(float radius)
        {
            if (radius <= 0f) return 0;
            // One point per 2.2 m of radius, clamped to 8..16: radius 20 gives ceil(9.09)=10,
            // while radius 50 gives 23 and is capped at 16.
            return Math.Max(8, Math.Min(16, (int)Math.Ceiling(radius / 2.2f)));
        }

        internal static void RingPoint(float radius, int index, int count, int ring, out float x, out float z)
        {
            if (count <= 0) { x = 0f; z = 0f; return; }
            // Odd rings shift by half a step so neighbouring rings interleave, and sin for x puts
            // index 0 on +z.
            var a = (index + (ring % 2 == 0 ? 0d : 0.5d)) / count * Math.PI * 2d;
            x = (float)(Math.Sin(a) * radius);
            z = (float)(Math.Cos(a) * radius);
        }

        internal static float Lowest(int ground, float minAltitude)
        {
            // Dry ground needs at least 2 m above water, even when minAltitude is lower.
            return ground == 0 ? Math.Max(2f, minAltitude) : minAltitude;
        }

        internal static int Judge(int ground, float centre, float[] ring, int count, float water,
            float lowest, float highest, float spread)
        {
            // Centre height is checked first, and Shore returns before any ring test, so a shore
            // spot is never WetRing or Steep.
            var above = centre - water;
            if (above < lowest) return LowCentre;
            if (above > highest) return HighCentre;
            if (ground == Shore) return Fine;
            var lo = centre; var hi = centre;
            var sampled = ring == null ? 0 : Math.Min(count, ring.Length);
            for (int i = 0; i < sampled; i++)
            {
                var h = ring[i];
                // On dry ground a single ring point under RingMargin above water rejects the spot
                // before slope is weighed.
                if (ground == Dry && h - water < RingMargin) return WetRing;
                if (h < lo) lo = h;
                if (h > hi) hi = h;
            }
            // A negative spread turns the slope test off; heights from 10 to 13.5 with spread 3
            // give Steep.
            if (spread >= 0f && hi - lo > spread) return Steep;
            return Fine;
        }

        internal static bool Drowned(int ground, float height, float water)
        {
            return ground == Dry && height < water;
        }

        internal static int Wanted(int rule, int quantity)
        {
            // A positive rule overrides quantity, and a negative quantity counts as zero.
            return rule > 0 ? rule : Math.Max(0, quantity);
        }

        internal static int Missing(int wanted, int standing)
        {
            return Math.Max(0, wanted - Math.Max(0, standing));
        }

        internal static bool InReach(float fromCentre, float least, float most)
        {
            if (least > 0f && fromCentre < least) return false;
            return most <= 0f || fromCentre <= most;
        }

        internal static float Annulus(double roll, float least, float most)
        {
            var inner = Math.Max(0f, least);
            var outer = Math.Max(inner, most);
            // Taking the square root between inner² and outer² spreads radii evenly by area: roll
            // 0.5, least 0, most 10 gives about 7.07.
            return (float)Math.Sqrt(Math.Max(0d, Math.Min(1d, roll)) * ((double)outer * outer - (double)inner * inner)
                + (double)inner * inner);
        }

        internal static float CentreReach(float least, float most, int tries)
        {
            // Each try widens the reach by one metre past least, capped at most only when most is
            // positive.
            var widened = Math.Max(0f, least) + Math.Max(0, tries);
            return most > 0f ? Math.Min(most, widened) : widened;
        }

        internal static float IntoZone(float value, float zoneCentre, float radius)
        {
            // Keeps a circle of this radius within ±32 of the zone centre; a radius of 32 or more
            // pins value to the centre.
            var half = Math.Max(0f, ZoneHalf - Math.Max(0f, radius));
            return Math.Max(zoneCentre - half, Math.Min(zoneCentre + half, value));
        }

        internal static bool Spaced(float distance, float mine, float theirs, float margin)
        {
            return distance >= Math.Max(0f, mine) + Math.Max(0f, theirs) + Math.Max(0f, margin);
        }

        internal static bool TooSimilar(float distance, float apart)
        {
            return apart > 0f && distance < apart;
        }

        internal static bool Within(float distance, float radius, float margin)
        {
            return distance < Math.Max(0f, radius) + Math.Max(0f, margin);
        }

        internal static int Span(float reach)
        {
            // Zones to cover on each side, at least one: reach 100 gives ceil(132/64)=3.
            return Math.Max(1, (int)Math.Ceiling((Math.Max(0f, reach) + ZoneHalf) / 64.0));
        }
    }
}
