using System;

namespace CysaRa.Content
{
    /// <summary>Pure arithmetic of the village tiers' size and danger; nothing here touches the engine.</summary>
    internal static class VillageTierMath
    {
        /// <summary>
        /// These are single bits so that biomes combine with | and are tested with &amp;.
        /// </summary>
        internal const int Meadows = 1;
        internal const int Swamp = 2;
        internal const int Mountain = 4;
        internal const int BlackForest = 8;
        internal const int Plains = 16;
        internal const int AshLands = 32;
        internal const int DeepNorth = 64;
        internal const int Ocean = 256;
        internal const int Mistlands = 512;
        /// <summary>The vanilla world's size; the distance term runs 0..2 from spawn to this edge.</summary>
        internal const float WorldEdge = 10000f;
        /// <summary>How much of the danger the distance term carries at the world's edge.</summary>
        internal const float DistanceWeight = 2f;
        /// <summary>Where each tier's danger band ends.</summary>
        internal const float HamletBelow = 1f;
        internal const float VillageBelow = 2.5f;
        internal const float TownBelow = 4f;
        /// <summary>The building kinds a generated village is made of.</summary>
        internal const int Hut = 0;
        internal const int Hall = 1;
        internal const int Keep = 2;
        internal const int Smithy = 3;
        internal const int Farm = 4;
        internal const int Watch = 5;
        internal const int WallTower = 6;
        internal const int GateTower = 7;
        /// <summary>
        /// Every tier table below has this many entries.
        /// </summary>
        internal const int Tiers = 4;
        /// <summary>The 7 m huts' half-width, and a wall span's radial width.</summary>
        internal const float HutHalf = 3.6f;
        internal const float RingWidth = 4f;
        /// <summary>Half the gate's 14 m span.</summary>
        internal const float GateHalf = 7f;
        /// <summary>Half a tower's 5 m footprint.</summary>
        internal const float TowerHalf = 2.5f;
        /// <summary>Half a wall lane's width.</summary>
        internal const float LaneHalf = 3f;
        internal const float LaneStart = -8f;
        internal const float DangerGuard = 0.5f;
        internal const float MostDangerGuard = 2f;
        internal const int MostFoes = 16;
        internal const int MostFolk = 11;
        /// <summary>Margin on the band tests.</summary>
        internal const float Slack = 0.25f;
        internal static int Index(VillageTier tier)
        {
            // Clamping means an out-of-range tier value still reads a valid table row. Values
            // above three read the stronghold row, which matches the default branches below.
            return Math.Max(0, Math.Min(3, (int)tier));
        }

        /// <summary>A biome's danger rank, 0 in the meadows up to 6 in the deep north and ash lands.</summary>
        internal static float Rank(int biome)
        {
            // The first match wins, so a mask with several biome bits ranks as its most dangerous
            // one.
            if ((biome & (DeepNorth | AshLands)) != 0) return 6f;
            if ((biome & Mistlands) != 0) return 5f;
            if ((biome & Plains) != 0) return 3.5f;
            if ((biome & Mountain) != 0) return 3f;
            if ((biome & (Swamp | Ocean)) != 0) return 2f;
            if ((biome & BlackForest) != 0) return 1f;
            return 0f;
        }

        /// <summary>A site's danger over the vanilla world: its biome rank plus its distance from
        /// spawn as a fraction of <see cref="WorldEdge"/>.</summary>
        internal static float Danger(int biome, float distance)
        {
            return Danger(biome, distance, WorldEdge);
        }

        /// <summary>A site's danger over its own world's size. A non-positive, NaN or infinite edge
        /// reads the vanilla world.</summary>
        internal static float Danger(int biome, float distance, float edge)
        {
            // Without this fallback a zero edge would divide by zero, and a NaN edge would carry
            // NaN into the tier choice.
            float side = edge > 0f && !float.IsNaN(edge) && !float.IsInfinity(edge) ? edge : WorldEdge;
            // Negative distances read as spawn and anything past the edge reads as the edge, so
            // the distance term stays within 0..2.
            float far = Math.Max(0f, Math.Min(1f, distance / side));
            // Plains at 5000 m gives 3.5 + 2 × 0.5 = 4.5, which is a stronghold.
            return Rank(biome) + DistanceWeight * far;
        }

        /// <summary>The tier a danger calls for. The band edges are exact: a village at
        /// exactly 1.00 is a village, not a hamlet.</summary>
        internal static VillageTier TierOf(float danger)
        {
            if (danger < HamletBelow) return VillageTier.Hamlet;
            if (danger < VillageBelow) return VillageTier.Village;
            if (danger < TownBelow) return VillageTier.Town;
            return VillageTier.Stronghold;
        }

        /// <summary>True while a danger lies within the tier's band, give or take <see cref="Slack"/>.</summary>
        internal static bool Fits(VillageTier tier, float danger)
        {
            float lo = float.NegativeInfinity;
            float hi = float.PositiveInfinity;
            switch (tier)
            {
                case VillageTier.Hamlet: hi = HamletBelow; break;
                case VillageTier.Village: lo = HamletBelow; hi = VillageBelow; break;
                case VillageTier.Town: lo = VillageBelow; hi = TownBelow; break;
                default: lo = TownBelow; break;
            }
            // With the slack the bands overlap. Danger 0.9 fits both hamlet and village, and 2.6
            // fits both village and town.
            return danger >= lo - Slack && danger < hi + Slack;
        }

        /// <summary>The biomes a tier may be placed in.</summary>
        internal static int Biomes(VillageTier tier)
        {
            switch (tier)
            {
                case VillageTier.Hamlet: return Meadows;
                case VillageTier.Village: return Meadows | BlackForest;
                case VillageTier.Town: return Swamp | Mountain | BlackForest | Plains;
                default: return Mountain | Plains | Mistlands;
            }
        }

        /// <summary>A tier's buildings, in the settlement's local frame.</summary>
        internal static Plot[] PlotsOf(VillageTier tier)
        {
            switch (tier)
            {
                case VillageTier.Hamlet: return HamletPlots;
                case VillageTier.Village: return VillagePlots;
                case VillageTier.Town: return TownPlots;
                default: return StrongholdPlots;
            }
        }

        /// <summary>Every tier but the hamlet gets a third hut.</summary>
        internal static bool HasThirdHut(VillageTier tier)
        {
            return tier != VillageTier.Hamlet;
        }

        /// <summary>Only the stronghold is walled.</summary>
        internal static bool StoneRing(VillageTier tier)
        {
            return tier == VillageTier.Stronghold;
        }

        /// <summary>A tier's pickup quantity: its share of the rarity's base count, one or up.</summary>
        internal static int Quantity(VillageTier tier, int rarity)
        {
            if (rarity <= 0) return 0;
            // Math.Round on a double rounds halves to even. Rarity 3 in a stronghold gives 1.2,
            // which rounds to 1. Rarity 5 in a hamlet gives 4. Any positive rarity yields at least
            // one.
            return Math.Max(1, (int)Math.Round((double)(rarity * Shares[Index(tier)])));
        }

        /// <summary>A tier's folk: the base count plus its extra, one or up and no more than
        /// <see cref="MostFolk"/>.</summary>
        internal static int Folk(VillageTier tier, int villagers)
        {
            if (villagers <= 0) return 0;
            // A hamlet's -1 on a base of 1 would give 0, so the floor lifts it back to one.
            return Math.Max(1, Math.Min(MostFolk, villagers + FolkExtra[Index(tier)]));
        }

        /// <summary>A tier's foe count: the base count plus its bonus and a third of the danger,
        /// between one and <see cref="MostFoes"/>.</summary>
        internal static int Count(VillageTier tier, float danger, int count)
        {
            // The danger term counts whole thirds: danger 5 adds 1 and danger 6 adds 2. A negative
            // danger adds nothing. A stronghold at danger 5 with a base of 3 gets 3 + 4 + 1 = 8.
            int extra = CountBonus[Index(tier)] + (int)Math.Floor((double)(Math.Max(0f, danger) / 3f));
            return Math.Max(1, Math.Min(MostFoes, count + extra));
        }

        /// <summary>A tier's guard level: the current level plus its bonus, capped at <paramref name="most"/>.</summary>
        internal static int Strength(VillageTier tier, int tierNow, int most)
        {
            // The floor of 0 holds even when most is negative.
            return Math.Max(0, Math.Min(most, tierNow + StrengthBonus[Index(tier)]));
        }

        /// <summary>A tier's hoard pieces: the base count plus its bonus, one or up.</summary>
        internal static int Loot(VillageTier tier, int count)
        {
            // There is no upper cap here, unlike Folk and Count.
            return Math.Max(1, count + LootBonus[Index(tier)]);
        }

        /// <summary>
        /// A tier's loot tier is the current one plus its bonus, between 0 and most. Only the
        /// stronghold raises it.
        /// </summary>
        internal static int LootTier(VillageTier tier, int lootTier, int most)
        {
            return Math.Max(0, Math.Min(most, lootTier + LootTierBonus[Index(tier)]));
        }

        /// <summary>A tier's coin purse: its share of the base coin count.</summary>
        internal static int Coins(VillageTier tier, int share)
        {
            // A share of 3 in a hamlet gives 2.25, which rounds to 2. A negative share yields 0,
            // never a negative purse.
            return Math.Max(0, (int)Math.Round((double)(share * CoinShare[Index(tier)])));
        }

        /// <summary>A tier's raid radius: the current reach or the tier's baseline, whichever
        /// is greater.</summary>
        internal static float RaidDistance(VillageTier tier, float now)
        {
            return Math.Max(now, RaidReach[Index(tier)]);
        }

        /// <summary>A tier's defence: its flat bonus plus half the danger past the village band's
        /// end, that part capped at two.</summary>
        internal static float Defence(VillageTier tier, float danger)
        {
            // A stronghold at danger 5 gets 4 + min(2, 2.5 × 0.5) = 5.25. A hamlet's bonus can
            // take its defence below zero.
            return DefenceBonus[Index(tier)] + Math.Min(2f, Math.Max(0f, danger - VillageBelow) * 0.5f);
        }

        /// <summary>A tier's seat rank: 0 for hamlet and village, 1 town, 2 stronghold.</summary>
        internal static int SeatRank(VillageTier tier)
        {
            return SeatRanks[Index(tier)];
        }

        // The thresholds for a uniform [0,1) roll: under TwoStars three levels, under TwoStars plus
        // OneStar two, the remainder one; a champion adds one, capped at three.
        internal static float OneStar(float danger)
        {
            // Stays 0 up to danger 1.5 and reaches its 0.6 cap at 4.5.
            return Math.Max(0f, Math.Min(0.6f, (danger - 1.5f) / 5f));
        }

        internal static float TwoStars(float danger)
        {
            // Stays 0 up to danger 3.5 and reaches its 0.4 cap at 5.9. One plus two never exceeds
            // 1.
            return Math.Max(0f, Math.Min(0.4f, (danger - 3.5f) / 6f));
        }

        internal static int Stars(float danger, double roll, bool champion)
        {
            double two = TwoStars(danger);
            double one = OneStar(danger);
            // At danger 5, two = 1.5/6 = 0.25 and one = min(0.6, 3.5/5) = 0.6. A roll under 0.25
            // gives three stars, one under 0.85 gives two, and the rest give one. At danger 1.5 or
            // below both thresholds are 0, so every roll gives one star.
            int stars = roll < two ? 3 : roll < two + one ? 2 : 1;
            // A champion's extra star is applied before the cap, so a three-star roll stays at
            // three.
            if (champion) stars++;
            return Math.Min(3, stars);
        }

        internal static void Corners(Plot plot, float[] xs, float[] zs)
        {
            double yaw = plot.Yaw * Math.PI / 180.0;
            double cos = Math.Cos(yaw);
            double sin = Math.Sin(yaw);
            int n = 0;
            for (int dx = -1; dx <= 1; dx += 2)
            {
                for (int dz = -1; dz <= 1; dz += 2)
                {
                    double lx = dx * plot.HalfX;
                    double lz = dz * plot.HalfZ;
                    // This rotates the local corner by Yaw degrees and adds the plot's centre.
                    // Corners come out in the order (-,-), (-,+), (+,-), (+,+). Both arrays must
                    // hold at least four entries.
                    xs[n] = (float)(plot.X + lx * cos + lz * sin);
                    zs[n] = (float)(plot.Z - lx * sin + lz * cos);
                    n++;
                }
            }
        }

        /// <summary>A plot's world rect - minX, maxX, minZ, maxZ - over its four rotated corners.</summary>
        internal static float[] Box(Plot plot)
        {
            float[] xs = new float[4];
            float[] zs = new float[4];
            Corners(plot, xs, zs);
            // Seeding with the first corner, not with infinities, means the loop only has to
            // compare the other three.
            float[] box = new[] { xs[0], xs[0], zs[0], zs[0] };
            for (int i = 1; i < 4; i++)
            {
                box[0] = Math.Min(box[0], xs[i]);
                box[1] = Math.Max(box[1], xs[i]);
                box[2] = Math.Min(box[2], zs[i]);
                box[3] = Math.Max(box[3], zs[i]);
            }
            return box;
        }

        /// <summary>A plot's farthest corner from the centre.</summary>
        internal static float Reach(Plot plot)
        {
            float[] xs = new float[4];
            float[] zs = new float[4];
            Corners(plot, xs, zs);
            double far = 0;
            for (int i = 0; i < 4; i++)
            {
                // This distance is measured from the settlement's origin, not from the plot's own
                // centre.
                far = Math.Max(far, Math.Sqrt((double)(xs[i] * xs[i] + zs[i] * zs[i])));
            }
            return (float)far;
        }

        /// <summary>Shortest distance from the centre to a rect - 0 inside it.</summary>
        internal static float Nearest(float[] box)
        {
            // Clamping the origin into the rect gives its nearest point. When the origin lies
            // inside, both coordinates clamp to 0 and the distance is 0.
            float cx = Math.Max(box[0], Math.Min(0f, box[1]));
            float cz = Math.Max(box[2], Math.Min(0f, box[3]));
            return (float)Math.Sqrt((double)(cx * cx + cz * cz));
        }

        /// <summary>True where two rects intersect; rects that only touch do not count.</summary>
        internal static bool Overlap(float[] a, float[] b)
        {
            // The strict comparisons are what let rects that share an edge count as apart.
            return a[0] < b[1] && b[0] < a[1] && a[2] < b[3] && b[2] < a[3];
        }

        /// <summary>True where <paramref name="plot"/> lies within its tier's ground: towers within the
        /// level and base radii, every other building a margin inside the wall and level radii.</summary>
        internal static bool Inside(Plot plot, VillageTier tier)
        {
            int tier_ = Index(tier);
            if (plot.Kind == WallTower || plot.Kind == GateTower)
            {
                // Towers stand on the wall line itself, so they get no inward margin.
                return Reach(plot) <= LevelRadii[tier_] && Reach(plot) <= Radii[tier_];
            }
            // Other buildings must keep 1.5 m inside the wall radius and 1 m inside the level
            // radius, measured by their farthest corner.
            return Reach(plot) <= WallRadii[tier_] - 1.5f && Reach(plot) <= LevelRadii[tier_] - 1f;
        }

        /// <summary>Segment count for a ring of the given radius and width: the circumference over
        /// the width, never below eight.</summary>
        internal static int RingCount(float radius, float width)
        {
            if (radius <= 0f || width <= 0f) return 0;
            // A ring of radius 27.5 and width 4 needs ceil(2π·27.5/4) = ceil(43.2) = 44 segments.
            // The floor of eight applies only to small rings. A non-positive radius or width
            // yields no ring at all.
            return Math.Max(8, (int)Math.Ceiling(2 * Math.PI * radius / width));
        }

        /// <summary>Shortest angle between two bearings, degrees, 0..180.</summary>
        internal static float AngleGap(float a, float b)
        {
            // The C# remainder keeps the dividend's sign, so gap lands in (-360, 360) before the
            // two folds. For example, a = 10 and b = 350 give -340, which folds to 20.
            float gap = (a - b) % 360f;
            if (gap < -180f) gap += 360f;
            if (gap > 180f) gap -= 360f;
            return Math.Abs(gap);
        }

        /// <summary>True where a ring segment at this bearing is left out: at the gate's opening
        /// (bearing 180) and where the towers stand on the diagonals.</summary>
        internal static bool RingSkips(float angle, float radius, float width)
        {
            // The gate's half-angle is the arc sine of half the 14 m span over the radius, plus
            // half a segment's width turned into an angle, so that a segment's edge clears the
            // opening as well as its centre. For radius 27.5 and width 4 this is asin(7/27.5) ≈
            // 0.257 rad plus 2/27.5 ≈ 0.073 rad, about 18.9°. The Min(1, …) keeps Asin defined
            // when the radius is under 7 m.
            double step = (Math.Asin(Math.Min(1d, GateHalf / radius))
                + width * 0.5 / radius) * 180d / Math.PI;
            if (AngleGap(angle, 180f) < step) return true;
            // The same idea for the towers, but as a small-angle arc: (2.5 + 2) / 27.5 ≈ 0.164
            // rad, about 9.4°, on either side of each diagonal.
            double crossStep = (TowerHalf + width * 0.5) / radius * 180d / Math.PI;
            // The bearings 45, 135, 225 and 315 match the four wall towers on the diagonals in
            // StrongholdPlots.
            for (int quarter = 45; quarter < 360; quarter += 90)
            {
                if (AngleGap(angle, quarter) < crossStep) return true;
            }
            return false;
        }

        /// <summary>
        /// Yaw is in degrees. HalfX and HalfZ are the half extents before rotation.
        /// </summary>
        internal struct Plot
        {
            /// <summary>Its building kind (hut, hall, keep, smithy, farm, watch, wall tower, gate tower).</summary>
            public int Kind;
            public float X;
            public float Z;
            public float Yaw;
            public float HalfX;
            public float HalfZ;
            public Plot(int kind, float x, float z, float yaw, float halfX, float halfZ)
            {
                Kind = kind;
                X = x;
                Z = z;
                Yaw = yaw;
                HalfX = halfX;
                HalfZ = halfZ;
            }
        }

        // The tier tables, indexed hamlet, village, town, stronghold.
        internal static readonly float[] Radii = new float[] { 22f, 26f, 30f, 32f };
        internal static readonly float[] WallRadii = new float[] { 19f, 19f, 28f, 27.5f };
        internal static readonly float[] LevelRadii = new float[] { 22.5f, 22.5f, 31.5f, 31.5f };
        internal static readonly float[] SmoothRadii = new float[] { 26f, 26f, 34f, 36f };
        internal static readonly float[] Deltas = new float[] { 11f, 12f, 13f, 14f };
        internal static readonly float[] Spreads = new float[] { 9f, 10f, 11f, 12f };
        internal static readonly float[] MinDistances = new float[] { 300f, 500f, 1200f, 2000f };
        internal static readonly float[] Apart = new float[] { 700f, 1200f, 1500f, 1500f };
        /// <summary>A tier's share of the rarity's base pickup count.</summary>
        internal static readonly float[] Shares = new float[] { 0.8f, 1f, 0.6f, 0.4f };
        internal static readonly int[] FolkExtra = new int[] { -1, 0, 2, 3 };
        internal static readonly int[] CountBonus = new int[] { -1, 0, 2, 4 };
        internal static readonly int[] StrengthBonus = new int[] { 0, 0, 1, 2 };
        internal static readonly int[] LootBonus = new int[] { 0, 0, 2, 4 };
        internal static readonly int[] LootTierBonus = new int[] { 0, 0, 0, 1 };
        /// <summary>Each tier's share of the base coin count.</summary>
        internal static readonly float[] CoinShare = new float[] { 0.75f, 1f, 1.5f, 2f };
        internal static readonly float[] RaidReach = new float[] { 14f, 14f, 32f, 34f };
        internal static readonly float[] DefenceBonus = new float[] { -1f, 0f, 2f, 4f };
        internal static readonly int[] SeatRanks = new int[] { 0, 0, 1, 2 };

        // Reserved rects (minX, maxX, minZ, maxZ) in the settlement's local frame.
        internal static readonly float[][] Reserved = new[]
        {
            new float[] { -12.6f, -5.4f, -7.6f, -0.4f },
            new float[] { 5.4f, 12.6f, -7.6f, -0.4f },
            new float[] { -8f, 7f, -9f, 3f },
            new float[] { -5.5f, 7.5f, 3f, 10.5f },
            new float[] { 7.5f, 9.5f, -0.5f, 5.5f },
            new float[] { 5.4f, 12.6f, 6.4f, 13.6f },
            new float[] { -13.5f, -11.5f, 1.5f, 3.5f },
            new float[] { -15.6f, -9.4f, -15f, -9f },
            new float[] { 9.4f, 15.6f, -15f, -9f },
            new float[] { -8.5f, -6.5f, -10f, -8f },
            new float[] { 6.5f, 8.5f, -10f, -8f },
            new float[] { -4f, -2.8f, -11.1f, -9.9f },
            new float[] { 2.8f, 4f, -11.1f, -9.9f },
            new float[] { -1f, 1f, 12f, 14f },
            new float[] { -13.6f, -12.4f, 5.4f, 6.6f },
            new float[] { 12.4f, 13.6f, 3.4f, 4.6f },
            new float[] { -5.6f, -4.4f, 11.4f, 12.6f },
            new float[] { -3.6f, -2.4f, 11.9f, 13.1f },
            new float[] { -5.8f, -4.2f, 10.7f, 12.3f },
            new float[] { 4.2f, 5.8f, 10.7f, 12.3f },
            new float[] { -3f, 3f, -40f, -8f },
        };
        /// <summary>The third hut's rect (minX, maxX, minZ, maxZ).</summary>
        internal static readonly float[] ThirdHut = new float[] { -12.6f, -5.4f, 5.4f, 12.6f };

        /// <summary>
        /// These arrays are shared by every caller. Writing to an element changes the layout for
        /// every settlement of that tier.
        /// </summary>
        internal static readonly VillageTierMath.Plot[] HamletPlots = new[]
        {
            new Plot(Farm, -9f, 9.5f, 90f, 3.5f, 2.5f),
        };

        /// <summary>
        /// The village adds no plots of its own, so PlotsOf returns an empty array for it, not
        /// null.
        /// </summary>
        internal static readonly VillageTierMath.Plot[] VillagePlots = new Plot[0];

        /// <summary>
        /// Apart from the hall, the hall-side watch and the lone western hut, the plots are
        /// mirrored pairs across x = 0. The huts on the west face 270 and those on the east face
        /// 90.
        /// </summary>
        internal static readonly VillageTierMath.Plot[] TownPlots = new[]
        {
            new Plot(Hall, 0f, 20.6f, 0f, 6.5f, 4.8f),
            new Plot(Hut, -7.5f, -19.5f, 270f, HutHalf, HutHalf),
            new Plot(Hut, 7.5f, -19.5f, 90f, HutHalf, HutHalf),
            new Plot(Hut, -21f, 0f, 270f, HutHalf, HutHalf),
            new Plot(Hut, 21f, 0f, 90f, HutHalf, HutHalf),
            new Plot(Hut, -19.5f, -8.5f, 270f, HutHalf, HutHalf),
            new Plot(Hut, 19.5f, -8.5f, 90f, HutHalf, HutHalf),
            new Plot(Hut, -17f, 12f, 270f, HutHalf, HutHalf),
            new Plot(Smithy, 17.2f, 10.6f, 90f, HutHalf, 4.4f),
            new Plot(Farm, -10f, 18.5f, 0f, 3.5f, 2.5f),
            new Plot(Farm, 10f, 18.5f, 0f, 3.5f, 2.5f),
            new Plot(Watch, -13f, -20f, 0f, 1.5f, 1.5f),
            new Plot(Watch, 13f, -20f, 0f, 1.5f, 1.5f),
            new Plot(Watch, -23f, 7.5f, 0f, 1.5f, 1.5f),
        };

        // The stronghold adds four wall towers on the diagonals and two gate towers at the south gate.
        internal static readonly VillageTierMath.Plot[] StrongholdPlots = new[]
        {
            new Plot(Keep, 0f, 20.6f, 0f, 4.6f, 4.8f),
            new Plot(Hut, -7.5f, -19.5f, 270f, HutHalf, HutHalf),
            new Plot(Hut, 7.5f, -19.5f, 90f, HutHalf, HutHalf),
            new Plot(Hut, -21f, 0f, 270f, HutHalf, HutHalf),
            new Plot(Hut, 21f, 0f, 90f, HutHalf, HutHalf),
            new Plot(Hut, -19.5f, -8f, 270f, HutHalf, HutHalf),
            new Plot(Hut, 19.5f, -8f, 90f, HutHalf, HutHalf),
            new Plot(Hut, -17f, 12f, 270f, HutHalf, HutHalf),
            new Plot(Smithy, 17.2f, 10.6f, 90f, HutHalf, 4.4f),
            new Plot(Farm, -10f, 18.5f, 0f, 3.5f, 2.5f),
            new Plot(Farm, 10f, 18.5f, 0f, 3.5f, 2.5f),
            new Plot(WallTower, 19.45f, 19.45f, 45f, 2.5f, 2.5f),
            new Plot(WallTower, -19.45f, 19.45f, 315f, 2.5f, 2.5f),
            new Plot(WallTower, 19.45f, -19.45f, 135f, 2.5f, 2.5f),
            new Plot(WallTower, -19.45f, -19.45f, 225f, 2.5f, 2.5f),
            new Plot(GateTower, -4.5f, -27.5f, 0f, 2.5f, 2.5f),
            new Plot(GateTower, 4.5f, -27.5f, 0f, 2.5f, 2.5f),
        };
    }
}
