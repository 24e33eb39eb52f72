using System;

namespace CysaRa.Content {
    using Elements = Element;

    // The rune emitter's rules, Unity-free so they can be tested and read out:
    // the four heads and their parts, the costs, the reach and tick of each
    // element, the cone and beam tests, and the mirror's bounce.
    internal static class RuneEmitMath {
        // One kind each.
        internal const int Eldmunnr = 12;
        /// <summary>
        /// Must stay distinct from the other kind values used with `Kind`.
        /// </summary>
        internal const int Hrimmunnr = 13;
        internal const int Gneistmunnr = 14;
        internal const int Ljosgeisli = 15;
        internal const int OpEmit = 19;

        internal const string FlameItem = "MP_Rune_Eldmunnr";
        internal const string FrostItem = "MP_Rune_Hrimmunnr";
        internal const string SparkItem = "MP_Rune_Gneistmunnr";
        internal const string BeamItem = "MP_Rune_Ljosgeisli";

        internal const string FlamePart = "MP_Part_Eldmunnr";
        internal const string FrostPart = "MP_Part_Hrimmunnr";
        internal const string SparkPart = "MP_Part_Gneistmunnr";
        internal const string BeamPart = "MP_Part_Ljosgeisli";
        internal const string MirrorPart = "MP_Part_Spegill";

        internal const string EmitKey = "MP_rd_emit";

        // The costs, the tick, and the reach of cone and beam.
        internal const float MouthCost = 4f;
        internal const float BeamCost = 3f;
        internal const float Tick = 0.5f;
        internal const float ConeReach = 6f;
        /// <summary>
        /// Cosine of 25 degrees; `InCone` compares along/off against it.
        /// </summary>
        internal const float ConeCos = 0.9063f;     // within 25 degrees of the axis
        internal const float BeamReach = 20f;
        internal const float BeamRadius = 0.8f;

        // The band around flat within which an aim is levelled.
        internal const float LevelPitch = 0.3f;

        // Bare damage per tick, and the multipliers.
        internal const float FlameTick = 5f;
        internal const float FrostTick = 6f;
        internal const float SparkTick = 7f;
        internal const float BeamTick = 8f;
        internal const float UndeadExtra = 1.5f;
        internal const float FireWind = 1.5f;       // fire's reach in the wind
        internal const float FrostWet = 1.5f;       // frost on a wet target
        internal const float WetSpark = 1.75f;      // a wet target takes more spark
        internal const float WoodTick = 4f;

        // How many times a beam may leave a mirror.
        internal const int Bounces = 2;

        /// <summary>
        /// 10,000,000 ticks per second, matching `System.DateTime` ticks.
        /// </summary>
        internal const long TicksPerSecond = 10000000L;    // System.DateTime.Ticks

        internal static bool IsArm(int kind) {
            return kind == Eldmunnr || kind == Hrimmunnr || kind == Gneistmunnr || kind == Ljosgeisli;
        }

        internal static bool Mouth(int kind) {
            return kind == Eldmunnr || kind == Hrimmunnr || kind == Gneistmunnr;
        }

        internal static int PartKind(string prefab) {
            switch (prefab) {
                case FlamePart: return Elements.Fire;
                case FrostPart: return Elements.Frost;
                case SparkPart: return Elements.Spark;
                case BeamPart: return Elements.Light;
                case MirrorPart: return Elements.Mirror;
                default: return Elements.None;
            }
        }

        internal static int Element(int armKind) {
            switch (armKind) {
                case Eldmunnr: return Elements.Fire;
                case Hrimmunnr: return Elements.Frost;
                case Gneistmunnr: return Elements.Spark;
                case Ljosgeisli: return Elements.Light;
                default: return Elements.None;
            }
        }

        // The three mouths and the beam.
        internal static bool Emits(int element) {
            return element == Elements.Fire || element == Elements.Frost
                || element == Elements.Spark || element == Elements.Light;
        }

        // Spark and light bounce off mirrors.
        internal static bool Bends(int element) {
            return element == Elements.Spark || element == Elements.Light;
        }

        internal static float Cost(int element) {
            if (element == Elements.Light) return BeamCost;
            return Emits(element) ? MouthCost : 0f;
        }

        // One run: each mouth costs the mouth toll, each beam the beam toll.
        internal static float RunCost(int flames, int frosts, int sparks, int beams) {
            // Negative counts are clamped to zero; e.g. 2 mouths and 1 beam cost 2*4 + 1*3 = 11.
            return (Math.Max(0, flames) + Math.Max(0, frosts) + Math.Max(0, sparks)) * MouthCost
                + Math.Max(0, beams) * BeamCost;
        }

        // The heads bound to the wheel's slots.
        internal static int Count(int packed) {
            int n = 0;
            foreach (int slot in RuneArmsMath.ArmSlots) {
                if (IsArm(RuneDeckMath.KindAt(packed, slot))) n++;
            }
            return n;
        }

        // One charge: the cost of every head on the wheel, times the mouth
        // toll. 0 when not one is bound.
        internal static float BurstCost(int packed) {
            float cost = 0f;
            foreach (int slot in RuneArmsMath.ArmSlots) {
                cost += Cost(Element(RuneDeckMath.KindAt(packed, slot)));
            }
            // The per-head costs are multiplied again by `MouthCost`: one mouth and one beam give
            // (4 + 3) * 4 = 28.
            return cost * MouthCost;
        }

        // An emission holds for 4 s from now.
        internal static long EmitEnd(long now) {
            // 40,000,000 ticks is 4 s at `TicksPerSecond`.
            return now + 40000000L;     // 4 s
        }

        internal static bool Emitting(long now, long end) {
            return end > now;
        }

        // Whether the next emission is due.
        internal static bool Due(float now, float next) {
            // A NaN time is never due.
            return !float.IsNaN(now) && now >= next;
        }

        // Reach in metres. The wind carries the flame half as far again;
        // frost and spark keep the cone's reach.
        internal static float Reach(int element, bool wind) {
            if (element == Elements.Light) return BeamReach;
            if (!Emits(element)) return 0f;
            // Fire in the wind reaches 6 * 1.5 = 9 m.
            return element == Elements.Fire && wind ? ConeReach * 1.5f : ConeReach;
        }

        // Water under the flame quenches it.
        internal static bool Quenched(int flames, int waters) {
            return flames > 0 && waters > 0;
        }

        // The tick a head lands: frost and spark hit harder when wet, the
        // beam harder on the undead.
        internal static float Hit(int element, bool wet, bool undead) {
            switch (element) {
                case Elements.Fire: return FlameTick;
                // Wet frost ticks 6 * 1.5 = 9; wet spark ticks 7 * 1.75 = 12.25; beam on undead
                // ticks 8 * 1.5 = 12.
                case Elements.Frost: return FrostTick * (wet ? FrostWet : 1f);
                case Elements.Spark: return SparkTick * (wet ? WetSpark : 1f);
                case Elements.Light: return BeamTick * (undead ? UndeadExtra : 1f);
                default: return 0f;
            }
        }

        // The cone: within `reach` along the aim, and within 25 degrees of
        // its axis. A point right at the apex is never inside.
        internal static bool InCone(float dx, float dy, float dz,
                                    float px, float py, float pz, float reach) {
            float way = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
            float off = (float)Math.Sqrt(px * px + py * py + pz * pz);
            if (way < 0.0001f || off < 0.0001f || reach <= 0f) return false;
            float along = (px * dx + py * dy + pz * dz) / way;
            // Behind the apex or past reach is out; e.g. reach 6, a point 6.1 m along is outside.
            if (along <= 0f || along > reach) return false;
            // Within a metre of the apex, any point ahead counts.
            return along / off >= ConeCos || off <= 1f;
        }

        // The beam: within `reach` along the aim, within `BeamRadius` of it.
        internal static bool InBeam(float dx, float dy, float dz,
                                    float px, float py, float pz, float reach) {
            // Only the axis is normalised; the offset is compared raw against the radius.
            float way = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
            if (way < 0.0001f || reach <= 0f) return false;
            dx /= way; dy /= way; dz /= way;
            float along = px * dx + py * dy + pz * dz;
            if (along <= 0f || along > reach) return false;
            // The offset off the axis; inside when within 0.8 m.
            float rx = px - dx * along, ry = py - dy * along, rz = pz - dz * along;
            return rx * rx + ry * ry + rz * rz <= BeamRadius * BeamRadius;
        }

        // The mirror: `d - 2 (d . n) n` with n unit and turned to face the
        // ray. Unchanged, and false, when n or d is zero or NaN.
        internal static bool Reflect(float dx, float dy, float dz,
                                     float nx, float ny, float nz,
                                     out float rx, out float ry, out float rz) {
            rx = dx; ry = dy; rz = dz;
            float normal = (float)Math.Sqrt(nx * nx + ny * ny + nz * nz);
            float way = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
            if (normal < 0.0001f || way < 0.0001f || float.IsNaN(normal) || float.IsNaN(way)) return false;
            nx /= normal; ny /= normal; nz /= normal;
            float against = dx * nx + dy * ny + dz * nz;
            // Flips the normal to face the ray, so the result is the same from either side of the
            // plate.
            if (against > 0f) {
                nx = -nx; ny = -ny; nz = -nz;
                against = -against;
            }
            rx = dx - 2f * against * nx;
            ry = dy - 2f * against * ny;
            rz = dz - 2f * against * nz;
            return true;
        }

        // The up-down read: within about 17 degrees of flat.
        internal static bool Level(float dy) {
            // Compares the y of a unit vector; 0.3 is sin of about 17.5 degrees.
            return !float.IsNaN(dy) && Math.Abs(dy) < LevelPitch;
        }

        // A beam may leave a mirror at most this many times.
        internal static bool MayBounce(int bounced) {
            // With `Bounces` 2, the values 0 and 1 may bounce, so at most three segments.
            return bounced >= 0 && bounced < Bounces;
        }

        // The reach left after a segment.
        internal static float Left(float reach, float used) {
            // A NaN or negative use leaves the reach unchanged; the result never goes below zero.
            if (float.IsNaN(used) || used < 0f) return reach;
            return Math.Max(0f, reach - used);
        }
    }
}
