/*
 * Holds the tuning numbers and pure rules for the diving kit, the trader's stock, the underwater
 * sites and a procedural recolouring, without touching any game object. Breath, DiveSpeed and
 * TridentFactor turn worn pieces and conditions into multipliers, and Fair uses ValueOf to weigh
 * each offer's price against its worth. Spread, Total, FirstReef and Sane together validate the
 * Spots table. Quarter and Keep support naming a direction and picking the nearest few. Hash01,
 * Value and Fbm make deterministic noise that Smooth and Dye use to repaint a colour from texture
 * coordinates, and since all state is constant or static readonly, the calls can come in any
 * order.
 */
using System;

namespace CysaRa.Content
{
    // The sea kit, kept away from the game so the rules can be checked.
    internal static class UnderwaterGearMath
    {
        internal const string Helm = "MP_UW_DivingHelmet";
        internal const string Chest = "MP_UW_DivingChest";
        internal const string Legs = "MP_UW_DivingLegs";
        internal const string Trident = "MP_UW_Trident";

        internal const string Coral = "MP_UW_Coral";
        internal const string SeaGlass = "MP_UW_SeaGlass";
        internal const string Pearl = "MP_UW_Pearl";
        internal const string PickCoral = "MP_UW_PickCoral";
        internal const string PickSeaGlass = "MP_UW_PickSeaGlass";
        internal const string PickPearl = "MP_UW_PickPearl";
        internal const string WreckChest = "MP_UW_WreckChest";
        internal const string SetEffect = "SE_MP_UW_DivingSet";
        internal const string SetName = "mp_uw_diving";
        internal const string Unlock = "defeated_goblinking";
        internal const string SunkenTown = "MP_UW_SunkenTown";
        internal const string SunkenMarket = "MP_UW_SunkenMarket";
        internal const string Wreck = "MP_UW_SeaWreck";
        internal const string KelpField = "MP_UW_KelpField";
        internal const string CoralField = "MP_UW_CoralField";

        /// <summary>
        /// Worn-piece count at which the set bonuses replace the single-piece ones in Breath and
        /// DiveSpeed.
        /// </summary>
        internal const int SetSize = 3;
        internal const float HelmBreath = 1.5f;
        internal const float SetBreath = 2f;
        internal const float SetSwimSpeed = 0.25f;
        internal const float SetSwimStamina = -0.25f;
        internal const float TridentWet = 1.5f;
        internal const float Armour = 24f;
        internal const float ArmourPerLevel = 2f;
        internal const float TridentPierce = 90f;
        internal const float TridentPiercePerLevel = 6f;

        // What a find is worth, per piece.
        internal const int PearlValue = 15;
        internal const int SeaGlassValue = 3;

        // How much of the scene's own colour is left when the water takes it.
        internal const float KeepVanilla = 0.18f;

        /// <summary>
        /// Noise level at which weed cover starts in Dye; Dye also uses this value directly as a
        /// colour amount.
        /// </summary>
        internal const float WeedFrom = 0.6f;

        /// <summary>
        /// Hash cut-off below which a Dye grid cell gets a spot.
        /// </summary>
        internal const float BarnacleShare = 0.07f;

        internal const string SeaChart = "MP_SeaChart";
        internal const int ChartPrice = 150;

        internal const string TreasureChart = "MP_SeaTreasureChart";
        internal const int TreasurePrice = 300;
        internal const float FarTreasure = 800f;

        internal const int RefillDays = 3;

        internal const float SonarReach = 150f;

        internal const int SonarMost = 32;
        internal const int ChartSites = 3;
        internal const int ChartPool = 12;
        internal const float SonarRest = 3f;

        internal const float SamePlace = 20f;

        /// <summary>
        /// Upper bound for a spot's MinDistance in Spread, and the starting value FirstReef lowers
        /// from.
        /// </summary>
        internal const float FarthestSite = 9800f;

        /// <summary>
        /// Limits that Spread and Sane enforce on the Spots table as a whole and per row.
        /// </summary>
        internal const int MostSites = 250;
        internal const int MostOfOne = 100;
        internal const float LeastApart = 300f;

        internal const float LeastFromMiddle = 100f;
        internal const float FirstReefBy = 300f;

        /// <summary>
        /// Indexed by Quarter's 0 to 7 result, so the order has to stay clockwise from north.
        /// </summary>
        internal static readonly string[] Quarters = { "north", "northeast", "east", "southeast", "south", "southwest", "west", "northwest" };

        /// <summary>
        /// Fair can check each row; a row whose prefab has no worth in ValueOf passes on any
        /// positive price.
        /// </summary>
        internal static readonly Offer[] Stock =
        {
            new Offer { Prefab = TreasureChart, Stack = 1, Price = TreasurePrice, Key = "" },
            new Offer { Prefab = "FishingBait", Stack = 20, Price = 10, Key = "" },
            new Offer { Prefab = Coral, Stack = 5, Price = 60, Key = "" },
            new Offer { Prefab = SeaGlass, Stack = 5, Price = 75, Key = "" },
            new Offer { Prefab = Pearl, Stack = 1, Price = 90, Key = "" },
            new Offer { Prefab = "Chitin", Stack = 10, Price = 120, Key = "" },
            new Offer { Prefab = "SerpentScale", Stack = 5, Price = 200, Key = "defeated_bonemass" },
            new Offer { Prefab = "FishingRod", Stack = 1, Price = 350, Key = "" },
            new Offer { Prefab = "MeadStaminaLingering", Stack = 3, Price = 240, Key = "defeated_dragon" },
            new Offer { Prefab = Helm, Stack = 1, Price = 900, Key = Unlock },
            new Offer { Prefab = SeaChart, Stack = 1, Price = ChartPrice, Key = "" }
        };

        /// <summary>
        /// Sane checks this table as a whole, so any changed row must still pass Spread and keep
        /// the totals within MostSites and FirstReefBy.
        /// </summary>
        internal static readonly Spot[] Spots =
        {
            new Spot { Name = SunkenTown, Quantity = 12, Apart = 1800, Shallowest = -14, Deepest = -45, Radius = 22, MinDistance = 800 },
            new Spot { Name = SunkenMarket, Quantity = 5, Apart = 1800, Shallowest = -12, Deepest = -40, Radius = 18, MinDistance = 600 },
            new Spot { Name = Wreck, Quantity = 48, Apart = 600, Shallowest = -8, Deepest = -40, Radius = 12, MinDistance = 200 },
            new Spot { Name = KelpField, Quantity = 70, Apart = 400, Shallowest = -6, Deepest = -30, Radius = 14, MinDistance = 150 },
            new Spot { Name = CoralField, Quantity = 70, Apart = 400, Shallowest = -6, Deepest = -30, Radius = 14, MinDistance = 150 },
        };

        // How long a breath lasts, as a multiple of the game's own.
        internal static float Breath(bool helm, int pieces)
        {
            // A full set wins over the helm: three pieces with a helm give 2, a helm with one
            // piece gives 1.5, and nothing gives 1.
            if (pieces >= SetSize)
            {
                return SetBreath;
            }

            return helm ? HelmBreath : 1f;
        }

        internal static float DiveSpeed(int pieces)
        {
            // Three or more pieces give 1.25; fewer give the plain 1.
            return pieces >= SetSize ? 1f + SetSwimSpeed : 1f;
        }

        internal static float TridentFactor(bool wielding, bool targetWet)
        {
            // Both conditions are needed, so wielding against a dry target stays at 1.
            return wielding && targetWet ? TridentWet : 1f;
        }

        internal static int ValueOf(string prefab)
        {
            // Only these two exact prefab names have a worth; any other name, null included,
            // yields 0.
            if (prefab == Pearl)
            {
                return PearlValue;
            }

            if (prefab == SeaGlass)
            {
                return SeaGlassValue;
            }

            return 0;
        }

        // An offer is fair when it costs at least twice what the stack is worth.
        internal static bool Fair(Offer offer)
        {
            // A missing offer, or a stack or price of zero or less, counts as unfair before any
            // arithmetic.
            if (offer == null || offer.Stack <= 0 || offer.Price <= 0)
            {
                return false;
            }

            // Five sea glass at 75 need at least 5 × 3 × 2 = 30 and pass; one pearl at 90 needs 30
            // and passes.
            return offer.Price >= offer.Stack * ValueOf(offer.Prefab) * 2;
        }

        internal static bool Spread(Spot spot)
        {
            // Every bound must hold. Wreck, for example, has 48 sites ≤ 100, is 600 apart ≥ 300,
            // has radius 12 with 24 < 600, has min distance 200 within [100, 9800), and depth −40
            // below −8 below 0.
            return spot != null
                && spot.Quantity > 0
                && spot.Quantity <= MostOfOne
                && spot.Apart >= LeastApart
                && spot.Radius > 0f
                && spot.Radius * 2f < spot.Apart
                && spot.MinDistance >= LeastFromMiddle
                && spot.MinDistance < FarthestSite
                && spot.Deepest < spot.Shallowest
                && spot.Shallowest < 0f;
        }

        internal static int Total()
        {
            // Sums Quantity over Spots; the shown table gives 12 + 5 + 48 + 70 + 70 = 205.
            int total = 0;
            for (int i = 0; i < Spots.Length; i++)
            {
                total += Spots[i].Quantity;
            }

            return total;
        }

        internal static float FirstReef()
        {
            // If every MinDistance is at least FarthestSite, the result is FarthestSite itself;
            // the shown table yields 150.
            float nearest = FarthestSite;
            for (int i = 0; i < Spots.Length; i++)
            {
                if (Spots[i].MinDistance < nearest)
                {
                    nearest = Spots[i].MinDistance;
                }
            }

            return nearest;
        }

        internal static bool Sane()
        {
            // Each spot must pass Spread before the totals are checked, and the first failure ends
            // the check.
            for (int i = 0; i < Spots.Length; i++)
            {
                if (!Spread(Spots[i]))
                {
                    return false;
                }
            }

            // With the shown table, 205 ≤ 250 and 150 ≤ 300, so Sane holds.
            return Total() <= MostSites && FirstReef() <= FirstReefBy;
        }

        internal static int KindOf(string name)
        {
            // Returns the index into Spots of an exact name match, or −1 for null or unknown
            // names; with duplicate names the first index wins.
            if (name == null)
            {
                return -1;
            }

            for (int i = 0; i < Spots.Length; i++)
            {
                if (Spots[i].Name == name)
                {
                    return i;
                }
            }

            return -1;
        }

        // One spot laid flat.
        internal sealed class Spot
        {
            internal string Name;
            /// <summary>
            /// Spread accepts 1 up to MostOfOne.
            /// </summary>
            internal int Quantity;
            /// <summary>
            /// Must be at least LeastApart and more than twice Radius.
            /// </summary>
            internal float Apart;
            /// <summary>
            /// Shallowest and Deepest must both be negative, with Deepest the more negative.
            /// </summary>
            internal float Shallowest;
            internal float Deepest;
            internal float Radius;
            /// <summary>
            /// Must lie in [LeastFromMiddle, FarthestSite); the smallest value across Spots is what
            /// FirstReef reports.
            /// </summary>
            internal float MinDistance;
        }

        // One line for sale. Stack is what one purchase hands over and Price what it costs; Key
        // is the first boss that has to be down before the order is taken at all.
        internal sealed class Offer
        {
            internal string Prefab;
            internal int Stack;
            internal int Price;
            internal string Key;
        }

        // The compass quarter of a direction, north first and clockwise.
        internal static int Quarter(float dx, float dz)
        {
            // Atan2 with dx first measures the angle from the +z axis turning toward +x, from −180
            // to 180 degrees; negative angles are shifted into 0 to 360.
            float angle = (float)(Math.Atan2(dx, dz) * 180.0 / Math.PI);
            if (angle < 0f)
            {
                angle += 360f;
            }

            // Each quarter spans 45 degrees centred on its heading, so 350 degrees rounds to 8 and
            // the modulo folds it to 0. Exact midpoints follow Math.Round's default round-to-even,
            // so 22.5 gives 0 and 67.5 gives 2.
            return (int)Math.Round((double)(angle / 45f)) % 8;
        }

        // Keeps the nearest few in order: best holds the distances ascending, slot the matching
        // indices. Returns how many are held afterwards.
        internal static int Keep(float[] best, int[] slot, int count, int most, float distance, int index)
        {
            // A full list ignores anything not strictly nearer than its last entry. best and slot
            // must be at least most long, and most must be at least 1.
            if (count >= most && distance >= best[count - 1])
            {
                return count;
            }

            // When the list is full the last slot is overwritten, dropping the farthest entry. For
            // best [2,5,9] full at 3 and distance 4, the 9 goes, 5 shifts to slot 2 and 4 lands in
            // slot 1, giving [2,4,5].
            int at = count < most ? count : most - 1;
            // The strict > keeps an earlier equal distance ahead of the new one.
            while (at > 0 && best[at - 1] > distance)
            {
                best[at] = best[at - 1];
                slot[at] = slot[at - 1];
                at--;
            }

            best[at] = distance;
            slot[at] = index;
            return count >= most ? count : count + 1;
        }

        internal static float Hash01(int ix, int iy, int seed)
        {
            // Products wrap around in the default unchecked context, so the same cell and seed
            // always give the same value.
            int h = ix * 374761393 + iy * 668265263 + seed * -2048144777;
            int v = (h ^ (int)((uint)h >> 13)) * 1274126177;
            // Keeps the low 24 bits and divides by 2^24 − 1, giving 0 to 1 inclusive.
            return (float)(uint)((v ^ (int)((uint)v >> 16)) & 0xFFFFFF) / 16777215f;
        }

        internal static float Value(float x, float y, int seed)
        {
            // Math.Floor rather than a cast, so negative coordinates still pick the lattice cell
            // below them.
            int ix = (int)Math.Floor(x);
            int iy = (int)Math.Floor(y);
            float tx = x - ix;
            float ty = y - iy;
            // Smoothstep of the fraction, 3t² − 2t³, eases the blend at cell edges; t = 0.5 gives
            // 0.5.
            float sx = tx * tx * (3f - 2f * tx);
            float sy = ty * ty * (3f - 2f * ty);
            float a = Hash01(ix, iy, seed);
            float b = Hash01(ix + 1, iy, seed);
            float c = Hash01(ix, iy + 1, seed);
            float d = Hash01(ix + 1, iy + 1, seed);
            // Blends the four corner hashes across x first, then between the two rows along y, so
            // the result stays between the smallest and largest corner.
            float top = a + (b - a) * sx;
            float bottom = c + (d - c) * sx;
            return top + (bottom - top) * sy;
        }

        internal static float Fbm(float x, float y, int seed)
        {
            float sum = 0f;
            float amp = 0.5f;
            // Four octaves, each at double frequency and half amplitude, with the seed moved by 31
            // so each octave draws from its own seed.
            for (int i = 0; i < 4; i++)
            {
                sum += Value(x, y, seed + i * 31) * amp;
                x *= 2f;
                y *= 2f;
                amp *= 0.5f;
            }

            // The amplitudes add to 0.5 + 0.25 + 0.125 + 0.0625 = 0.9375, so dividing rescales the
            // sum back to 0 to 1.
            return sum / 0.9375f;
        }

        internal static float Smooth(float a, float b, float x)
        {
            // Finds where x sits between a and b, clamped to 0 to 1, then smoothsteps it; the
            // midpoint gives 0.5 and anything past b gives 1.
            float t = Clamp01((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }

        internal static float Clamp01(float x)
        {
            if (x < 0f)
            {
                return 0f;
            }

            return x > 1f ? 1f : x;
        }

        /// <summary>
        /// Repaints one colour in place from its brightness and the coordinates u and v. It lays
        /// down a noise-shaded tint plus a small share of the original colour, then patches of a
        /// second tint, then sparse spots on a 12 by 12 grid. The same inputs and seed always give
        /// the same result.
        /// </summary>
        internal static void Dye(ref float r, ref float g, ref float b, float u, float v, int seed)
        {
            // Brightness from 0.3, 0.59 and 0.11 channel weights; it drives both the pattern ramp
            // and the dimming.
            float luma = r * 0.3f + g * 0.59f + b * 0.11f;

            float bar = Fbm(u * 10.0f, v * 10.0f, seed);
            // Noise shifts brightness by up to ±0.25 before the 0.12 to 0.78 ramp, so even areas
            // come out patchy.
            float patch = Smooth(0.12f, 0.78f, luma + (bar - 0.5f) * 0.5f);

            // dim runs from 0.45 at black to 1.2 at white.
            float dim = 0.45f + 0.75f * luma;
            float tr = (0.15f + 0.29f * patch) * dim;
            float tg = (0.095f + 0.17500001f * patch) * dim;
            float tb = (0.07f + 0.089999996f * patch) * dim;

            // The original channels return at 0.85 × KeepVanilla ≈ 0.153 of their value, on top of
            // 82% of the tint.
            tr = tr * 0.82f + r * 0.85f * KeepVanilla;
            tg = tg * 0.82f + g * 0.85f * KeepVanilla;
            tb = tb * 0.82f + b * 0.85f * KeepVanilla;

            float weed = Fbm(u * 3.0f, v * 3.0f, seed + 7);
            // Coarser noise at a third of the bar frequency; cover starts where it passes
            // WeedFrom, is full by 0.7 and is capped at 0.85, so the tint beneath keeps at least
            // 15%.
            float verdure = Smooth(WeedFrom, 0.70000005f, weed) * 0.85f;
            float wr = WeedFrom + 0.7f * luma;
            float wg = (0.13f + 0.20000002f * bar) * wr;
            float wb = (0.07f + 0.089999996f * bar) * wr;
            wr = (0.09f + KeepVanilla * bar) * wr;
            tr = tr * (1f - verdure) + wr * verdure;
            tg = tg * (1f - verdure) + wg * verdure;
            tb = tb * (1f - verdure) + wb * verdure;

            // Splits u and v into a 12 × 12 grid; each cell hashes three values from its own seed
            // offsets.
            int u1 = (int)Math.Floor(u * 12f);
            int v1 = (int)Math.Floor(v * 12f);
            float jx = Hash01(u1, v1, seed + 101);
            // Spot centres land between 0.25 and 0.75 of the cell, so a 0.22 radius stays inside
            // it.
            float slide = Hash01(u1, v1, seed + 202) * 0.5f + SetSwimSpeed;
            float lift = Hash01(u1, v1, seed + 303) * 0.5f + SetSwimSpeed;
            float dx = u * 12f - u1 - slide;
            float dy = v * 12f - v1 - lift;
            float near = (float)Math.Sqrt(dx * dx + dy * dy);
            // Only cells whose first hash is below BarnacleShare get a spot, and only within 0.22
            // of its centre.
            if (jx < BarnacleShare && near < 0.22f)
            {
                // Inside 0.09 the shade is a flat 0.5; beyond that it falls from about 0.89 to
                // about 0.74 at the edge.
                float core = near < 0.09f ? 0.5f : 1f - near * 1.2f;
                tr = 0.62f * core;
                tg = WeedFrom * core;
                tb = 0.53f * core;
            }

            // A final clamp keeps each channel within 0 to 1.
            r = Clamp01(tr);
            g = Clamp01(tg);
            b = Clamp01(tb);
        }
    }
}
