using System;

namespace CysaRa.Content
{
    // The static numbers of the mooring, decided in one place so every caller agrees
    // on gap, settle and same.
    internal static class MooringMath
    {
        internal const float Reach = 8f;
        internal const float Slack = 3f;
        internal const float Snap = 25f;

        internal const float Pull = 1.2f;
        internal const float MostPull = 3f;

        internal const float Grip = 0.35f;

        internal const float TurnPull = 1f;
        internal const float MostTurn = 0.4f;

        internal const float SamePost = 0.6f;

        // The gap past the colliders' faces on the XZ plane. Zero inside.
        internal static float Gap(float x, float z, float halfX, float halfZ)
        {
            // Negative half sizes count as zero. Example: x=5, halfX=2 gives gx=3; x=1 gives 0.
            float gx = Math.Max(Math.Abs(x) - Math.Max(halfX, 0f), 0f);
            float gz = Math.Max(Math.Abs(z) - Math.Max(halfZ, 0f), 0f);
            // With gx=3 and gz=4 the gap is 5.
            return (float)Math.Sqrt((double)(gx * gx + gz * gz));
        }

        // Reach for everyone, plus a longer arm on the owner's side only.
        internal static bool InReach(float gap, bool owner)
        {
            // The owner's arm is 3 longer, so they reach out to 11.
            return gap <= Reach + (owner ? 3f : 0f);
        }

        // The drag's wanted velocities: (dx, dz) is the signed gap on each axis; Pull
        // scales it, and past Most the whole vector rides out at Most.
        internal static void Wanted(float dx, float dz, float pull, float most, out float vx, out float vz)
        {
            // With a gap of 2 on X and Pull 1.2, vx is 2.4 before the cap.
            vx = dx * pull;
            vz = dz * pull;
            float speed = (float)Math.Sqrt((double)(vx * vx + vz * vz));
            // The speed > 0 check keeps a zero vector from being divided by zero.
            if (speed > most && speed > 0f)
            {
                // Example: a speed of 6 with most 3 halves both axes, and the direction stays the
                // same.
                float scale = most / speed;
                vx = vx * scale;
                vz = vz * scale;
            }
        }

        // The settle rate for one axis: 0 keeps the free pin's own value, 1 is the full
        // offset. Clamped so a late tune cannot push a pin past the gap's own 100%.
        internal static float Ease(float from, float to, float grip)
        {
            // A grip outside 0..1 is clamped first. With 0.35, from 0 to 10 gives 3.5.
            float g = Math.Min(Math.Max(grip, 0f), 1f);
            return from + (to - from) * g;
        }

        // The angle from (from) round to (to), in (-180, 180] - the difference folded
        // the short way.
        internal static float Turn(float fromDegrees, float toDegrees)
        {
            // The C# % keeps the sign of the dividend, so the result already lies in (-360, 360)
            // before it is folded.
            float turn = (toDegrees - fromDegrees) % 360f;
            // Example: from 10 to 350 gives 340, which folds to -20.
            if (turn > 180f) turn -= 360f;
            else if (turn <= -180f) turn += 360f;
            return turn;
        }

        // The per-second rate for `turnDegrees`: turn * (pi/180) * Pull, bounded by most.
        internal static float Spin(float turnDegrees, float pull, float most)
        {
            // A turn of 90 degrees with pull 1 is about 1.57 rad/s, so it is capped at MostTurn
            // 0.4 when that is what gets passed in.
            float rate = turnDegrees * (float)(System.Math.PI / 180) * pull;
            return System.Math.Min(System.Math.Max(rate, -most), most);
        }

        // Past Snap the string snaps. Squared - the caller compares squares, no root.
        // Strictly past, not equal.
        internal static bool Snapped(float dx, float dz)
        {
            // A distance of exactly 25 still holds.
            return dx * dx + dz * dz > Snap * Snap;
        }

        // Two points count as the same post within SamePost, compared squared.
        internal static bool Same(float ax, float ay, float az, float bx, float by, float bz)
        {
            float dx = ax - bx;
            float dy = ay - by;
            float dz = az - bz;
            // The limit is 0.36 squared and takes Y into account, unlike Gap.
            return dx * dx + dy * dy + dz * dz <= SamePost * SamePost;
        }
    }
}
