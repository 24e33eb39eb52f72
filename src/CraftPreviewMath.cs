using System;

namespace CysaRa.Content
{
    // Pure math for the cached item preview. No Unity objects, no Valheim calls, no hidden time,
    // no randomness. Put this value in and it gives you the same answer back.

    internal static class CraftPreviewMath
    {
        // What is being worn, so one stance applies instead of one per item.
        internal const int Loose = 0, Head = 1, Chest = 2, Legs = 3, Back = 4, Waist = 5;

        internal const float LeastZoom = 1f;
        internal const float MostZoom = 3f;
        internal const float ZoomStep = 1.15f; // one notch of the scroll wheel
        internal const float BodyAim = 0.95f;
        internal const float BodyBack = 3.6f;  // how far back the camera stands
        internal const float Fov = 30f;
        internal const float Margin = 1.12f;   // room left around the item
        internal const float SpinRate = 18f;
        internal const float SpinPause = 2.5f;
        internal const float SpinEase = 1f;    // seconds to reach full speed
        internal const float BodyTilt = 20f;   // how far a worn piece may tilt
        internal const float ItemTilt = 50f;
        internal const float MostGlow = 0.3f;
        internal const float MostRim = 1.8f;
        internal const float MostHalo = 0.2f;
        internal const float Wide = 260f, Tall = 360f, Gap = 8f;
        internal const float LeastFit = 0.6f;

        // Which slot an item type is worn in, or loose if none.
        internal static int SlotOf(string itemType)
        {
            switch (itemType)
            {
                case "Helmet":   return Head;
                case "Chest":    return Chest;
                case "Legs":     return Legs;
                case "Shoulder": return Back;
                case "Utility":  return Waist;
                default:         return Loose;
            }
        }

        internal static bool Worn(int slot)
        {
            return slot >= Head && slot <= Waist;
        }

        // NaN is not a number to a Camera.
        internal static float Clamp(float value, float low, float high)
        {
            // Every comparison with NaN is false, so without this check NaN would fall through and
            // be returned unchanged.
            if (float.IsNaN(value)) return low;
            if (value < low) return low;
            if (value > high) return high;
            return value;
        }

        // Each notch of the wheel multiplies the zoom by one step, and it stops at the ends.
        internal static float Zoom(float now, float notches)
        {
            // A zero or negative zoom would stay stuck under multiplication, so it restarts from
            // LeastZoom.
            if (float.IsNaN(now) || now <= 0f) now = LeastZoom;
            if (float.IsNaN(notches) || float.IsInfinity(notches)) notches = 0f;
            notches = Clamp(notches, -10f, 10f); // guard against huge scroll values
            // For example, zoom 1 with two notches gives 1 × 1.15² ≈ 1.32. The result always stays
            // within 1 to 3.
            return Clamp(now * (float)Math.Pow(ZoomStep, notches), LeastZoom, MostZoom);
        }

        internal static float StartZoom(int slot)
        {
            switch (slot)
            {
                case Head:   return 2.4f;
                case Chest:  return 1.35f;
                case Legs:   return 1.3f;
                case Back:   return 1.2f;
                case Waist:  return 1.7f;
                default:     return LeastZoom;
            }
        }

        // Which way a worn piece is roughly drawn: a cape shows its back, everything else its front.
        internal static float StartYaw(int slot)
        {
            // A cape starts at 200 degrees so that its back faces the camera.
            return slot == Back ? 200f : 25f;
        }

        // Where the camera aims for one thing.
        internal static float Focus(int slot)
        {
            switch (slot)
            {
                case Head:  return 1.68f;
                case Chest: return 1.3f;
                case Legs:  return 0.62f;
                case Back:  return 1.3f;
                case Waist: return 1.02f;
                default:    return BodyAim;
            }
        }

        // 0 for the whole body, 1 for the body part. Closeness earns zoom past one.
        internal static float Closeness(float zoom)
        {
            // For example, zoom 2 gives (2 − 1) / 2 = 0.5.
            return Clamp((zoom - LeastZoom) / (MostZoom - LeastZoom), 0f, 1f);
        }

        internal static float AimHeight(int slot, float zoom)
        {
            // This blends linearly from the body aim to the slot's focus. A head at zoom 2 aims at
            // 0.95 + 0.73 × 0.5 ≈ 1.32.
            return BodyAim + (Focus(slot) - BodyAim) * Closeness(zoom);
        }

        // How close the camera stands to a body, from the zoom.
        internal static float BodyDistance(float zoom)
        {
            // For example, zoom 2 puts the camera 3.6 / 2 = 1.8 from the body.
            return BodyBack / Clamp(zoom, LeastZoom, MostZoom);
        }

        // The horizontal diagonal of the bounds.
        internal static float Across(float x, float z)
        {
            // Negative extents count as zero, so the result is never NaN.
            return (float)Math.Sqrt(Math.Max(0f, x) * Math.Max(0f, x) + Math.Max(0f, z) * Math.Max(0f, z));
        }

        // The long side of the bounds: zero means x, one means y, two means z.
        internal static int Longest(float x, float y, float z)
        {
            // Ties go to y first, then to x, so a cube reports 1.
            if (y >= x && y >= z) return 1;
            if (x >= z) return 0;
            return 2;
        }

        // The distance at which the whole item fits, with a margin, divided by the zoom. It never
        // comes closer than the front of the item.
        internal static float ItemDistance(float wide, float tall, float fov, float aspect, float zoom)
        {
            wide = Size(wide);
            tall = Size(tall);
            double vertical = Math.Tan(Clamp(fov, 5f, 120f) * 0.5 * Math.PI / 180.0);
            double horizontal = vertical * Clamp(aspect, MostHalo, 5f);
            double byTall = tall * 0.5 / vertical;
            double byWide = wide * 0.5 / horizontal;
            // The fit distance is measured to the item's front face, so half the width is added to
            // reach its centre. Fits subtracts the same half width, which keeps the two functions
            // consistent.
            double whole = Math.Max(byTall, byWide) * Margin + wide * 0.5;
            // The floor of half the width plus 0.03 keeps the camera just outside the item's front
            // at any zoom.
            return (float)Math.Max(wide * 0.5 + 0.03, whole / Clamp(zoom, LeastZoom, MostZoom));
        }

        // Nothing here can return infinity and nothing can divide by zero.
        internal static float Size(float value)
        {
            // Values below 0.02, along with NaN and infinity, become 0.02, so later divisions
            // always have a positive size.
            if (float.IsNaN(value) || float.IsInfinity(value) || value < 0.02f) return 0.02f;
            return value;
        }

        // How much of the view the item fills at this distance, the larger of both axes.
        internal static float Fits(float wide, float tall, float distance, float fov, float aspect)
        {
            wide = Size(wide);
            tall = Size(tall);
            double half = Clamp(fov, 5f, 120f) * 0.5 * Math.PI / 180.0;
            // This is floored at 0.001 so a camera at or inside the front face yields a large fill
            // value rather than a division by zero.
            double d = Math.Max(0.001, distance - wide * 0.5);
            double vertical = Math.Tan(half);
            double horizontal = vertical * Clamp(aspect, MostHalo, 5f);
            double needTall = tall * 0.5 / (d * vertical);
            double needWide = wide * 0.5 / (d * horizontal);
            return (float)Math.Max(needTall, needWide);
        }

        // Degrees into the range 0 to 360.
        internal static float Wrap(float degrees)
        {
            if (float.IsNaN(degrees) || float.IsInfinity(degrees)) return 0f;
            float n = degrees % Tall;
            // The % operator keeps the sign of the dividend, so a negative remainder is shifted up
            // into range.
            return n < 0f ? n + Tall : n;
        }

        internal static float Spin(float yaw, float dt, float idle)
        {
            // A zero or negative dt, or a user who is still active, leaves the yaw unchanged apart
            // from wrapping it.
            if (dt <= 0f || idle < SpinPause) return Wrap(yaw);
            // Speed ramps up linearly after the pause. With idle at 3 s it is 0.5 × 18 = 9 degrees
            // per second, and from 3.5 s on it is the full 18.
            float speed = Clamp((idle - SpinPause) / SpinEase, 0f, 1f) * SpinRate;
            return Wrap(yaw + speed * dt);
        }

        internal static float Tilt(float now, float change, bool worn)
        {
            float most = worn ? BodyTilt : ItemTilt;
            // Worn pieces are held to ±20 degrees, and loose items to ±50.
            return Clamp(now + change, -most, most);
        }

        internal static float GlowAlpha(int tier)
        {
            if (tier <= 0) return 0f;
            // Tier 1 gives 0.15 and tier 3 gives 0.25. From tier 4 on, the value is capped at 0.3.
            return Math.Min(MostGlow, 0.1f + 0.05f * tier);
        }

        internal static float RimPower(int tier, int quality)
        {
            // Tier counts only from 0 to 4 and quality only from 1 to 6. Tier 4 at quality 6
            // reaches 1.83, which is capped to 1.8.
            return Math.Min(MostRim, 1.1f + 0.12f * Math.Max(0, Math.Min(tier, 4)) + 0.05f * Math.Max(0, Math.Min(quality, 6) - 1));
        }

        internal static float HaloAlpha(int tier, int quality)
        {
            // Tier 0 or below gets a fixed 0.04. Tier 2 at quality 3 gives 0.07 + 0.05 + 0.02 =
            // 0.14.
            float halo = tier <= 0 ? 0.04f : 0.07f + 0.025f * Math.Min(tier, 4);
            return Math.Min(MostHalo, halo + 0.01f * Math.Max(0, Math.Min(quality, 6) - 1));
        }

        // Whole pixels for a dimension, clamped to the given range.
        internal static int Pixels(float size, float scale, int least, int most)
        {
            if (float.IsNaN(size) || float.IsNaN(scale) || size <= 0f || scale <= 0f) return least;
            // Rounding happens before clamping, so 10.5 scaled by 1 gives 10 under the default
            // banker's rounding.
            int n = (int)Math.Round(size * scale);
            if (n < least) return least;
            if (n > most) return most;
            return n;
        }

        // Where the right-hand stack would go left of the panel, before any fitting.
        internal static float WantLeft(float craftLeft, float width)
        {
            // The gap is kept between the stack's right edge and the crafting panel's left edge.
            return craftLeft - Gap - width;
        }
    }
}
