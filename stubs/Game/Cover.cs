// The game's plain stand-in: Cover, how much of the sky a point sees and whether it is under a roof. Physics queries hit
// nothing here, so every point is in the open.
using UnityEngine;

public static partial class Cover
{
    public static void GetCoverForPoint(Vector3 startPos, out float coverPercentage, out bool underRoof, float offset = 0.5f)
    {
        coverPercentage = 0f;
        underRoof = IsUnderRoof(startPos);
    }

    public static bool IsUnderRoof(Vector3 startPos)
    {
        return false;
    }
}
