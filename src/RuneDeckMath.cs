/*
 * Pure arithmetic for the rune deck, with no stored state: callers pass in the packed socket
 * value, speeds, charges and heights, and get the new value back. Up to eight four-bit rune kinds
 * are packed into one int, and a socket-and-kind check decides what may be fitted. Burst push
 * fades as speed nears a cap, leap launch speed and apex come from gravity, and glide descent is
 * clamped. Launches spend charges and refill them from cores, and a cart's pitch lift is limited
 * near the ground.
 */
namespace CysaRa.Content
{
    /// <summary>
    /// The numbers behind a rune deck: which rune sits in which socket,
    /// how hard a burst may push, how a leap rises and a glide falls, and
    /// how a cart is kept near the ground.
    /// </summary>
    internal static class RuneDeckMath
    {
        internal const int Slots = 8;
        internal const int Stern = 0;
        internal const int Bow = 1;
        internal const int Port = 2;
        internal const int Starboard = 3;
        /// <summary>
        /// Kind values overlap the socket indices above but form a separate set; a socket reading
        /// None is empty.
        /// </summary>
        internal const int None = 0;
        internal const int Eldflaug = 1;
        internal const int Vindbelgr = 2;
        internal const int Kinds = 3;
        internal const float BurstSeconds = 3f;
        internal const float BurstRest = 4f;
        internal const float RocketPush = 6f;
        /// <summary>
        /// Width of the speed band just below the cap, in which push fades linearly to zero.
        /// </summary>
        internal const float Taper = 1f;
        internal const int ChargesPerCore = 3;
        internal const float WearShare = 0.02f;
        internal const float LeapCarry = 0.3f;
        internal const float GlideFall = 2.5f;
        internal const float GlideSpeed = 6f;
        internal const float GlideSteer = 14f;
        internal const float LeapStamina = 20f;
        internal const float GlideStamina = 2f;
        internal const float LeapRest = 6f;
        internal const float CartCap = 12f;
        internal const float CartPush = 18f;
        internal const float CartNear = 20f;
        internal const float CartPitch = 20f;
        internal const float CartCeiling = 12f;
        internal const int CartWheels = 2;

        // Each socket takes four bits of the packed value.
        internal static int KindAt(int packed, int slot)
        {
            if (slot < 0 || slot >= Slots) { return None; }
            // Precedence makes this (packed >> (slot * 4)) & 15; e.g. packed 0x21, slot 1 gives
            // 0x2 = Vindbelgr. For slot 7 the arithmetic shift carries the sign bit down, but the
            // mask drops it.
            return packed >> slot * 4 & 15;
        }

        internal static int WithKind(int packed, int slot, int kind)
        {
            // An out-of-range slot leaves the packed value untouched rather than throwing.
            if (slot < 0 || slot >= Slots) { return packed; }
            int shift = slot * 4;
            int mask = 15 << shift;
            // The kind is cut to four bits so it cannot spill into a neighbour; e.g. packed 0x21,
            // slot 0, kind 2 clears the low nibble to 0x20 and gives 0x22.
            return packed & ~mask | (kind & 15) << shift;
        }

        internal static bool Fits(int slot, int kind)
        {
            // Only the stern socket takes a rune, and only the two real kinds; None or any other
            // value never fits.
            return (kind == Eldflaug || kind == Vindbelgr) && slot == Stern;
        }

        internal static bool CanFit(int packed, int slot, int kind)
        {
            // Also requires the socket to be empty, so a second rune on an occupied stern is
            // refused.
            return Fits(slot, kind) && KindAt(packed, slot) == None;
        }

        internal static float Allowed(float speed, float cap, float push)
        {
            // Example with push 6 and cap 14: at speed 13 or less the full 6 applies, at 13.5 room
            // is 0.5 and push is 3, and at 14 or more it is 0.
            if (push <= 0f || cap <= 0f) { return 0f; }
            float room = cap - speed;
            if (room <= 0f) { return 0f; }
            if (room >= Taper) { return push; }
            return push * (room / Taper);
        }

        internal static float LaunchSpeed(float gravity, float height)
        {
            if (height <= 0f) { return 0f; }
            // v = sqrt(2gh), with the sign of gravity ignored; gravity 10 and height 12 give
            // sqrt(240), about 15.49.
            return (float)System.Math.Sqrt(2d * System.Math.Abs(gravity) * height);
        }

        internal static float Apex(float gravity, float speed)
        {
            float pull = System.Math.Abs(gravity);
            // Near-zero gravity gives 0 instead of dividing by almost nothing; otherwise this
            // inverts LaunchSpeed, e.g. 15.49² / 20 ≈ 12.
            if (pull < 0.0001f) { return 0f; }
            return speed * speed / (2f * pull);
        }

        internal static float Glide(float fall)
        {
            // Fall speed is negative going down; -7 becomes -2.5, while 1 or -1 pass unchanged.
            return System.Math.Max(fall, -GlideFall);
        }

        internal static float Toward(float now, float target, float step)
        {
            // Snaps to the target when within one step, so it never overshoots; now 0, target 6,
            // step 2 gives 2.
            if (System.Math.Abs(target - now) <= step) { return target; }
            return now + System.Math.Sign(target - now) * step;
        }

        internal static int ChargesAfterLaunch(int charges, int cores, out bool tookCore)
        {
            tookCore = false;
            // With no charges left, one core refills to ChargesPerCore before the launch takes
            // one; charges 0 and cores 1 return 2 with tookCore set. With no cores either, -1
            // means the launch cannot happen.
            if (charges <= 0)
            {
                if (cores <= 0) { return -1; }
                tookCore = true;
                charges = ChargesPerCore;
            }
            return charges - 1;
        }

        internal static float Wear(float maxDurability)
        {
            // A negative maximum counts as 0; 200 durability loses 4 per use.
            return System.Math.Max(0f, maxDurability) * WearShare;
        }

        internal static float CartTop(float cap)
        {
            return System.Math.Min(cap, CartCap);
        }

        internal static bool WheelsDown(int grounded, int total)
        {
            if (total <= 0) { return false; }
            // At least two wheels, or all of them if the cart has fewer, must touch ground; a cart
            // with no wheels never counts.
            return grounded >= System.Math.Min(CartWheels, total);
        }

        internal static bool NearEnough(float distance)
        {
            return distance <= CartNear;
        }

        internal static float CartLift(float sinPitch, float overGround)
        {
            // sin(20°) is about 0.342, so lift is clamped to ±0.342; upward lift is dropped above
            // CartCeiling, but downward lift is kept.
            float limit = (float)System.Math.Sin(CartPitch * System.Math.PI / 180d);
            float lift = System.Math.Max(-limit, System.Math.Min(limit, sinPitch));
            if (lift > 0f && overGround > CartCeiling) { return 0f; }
            return lift;
        }

        internal static float CartRise(float slope, float overGround, bool hitched)
        {
            float lift = CartLift(slope, overGround);
            if (hitched || overGround > CartCeiling) { return lift; }
            // An unhitched cart within the ceiling always gets at least the full upward limit,
            // since CartLift(1f) is the clamp itself; a hitched cart, or any cart above the
            // ceiling, follows the slope alone.
            return System.Math.Max(lift, CartLift(1f, overGround));
        }
    }
}
