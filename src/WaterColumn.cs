using System;

namespace CysaRa.Content;

// The decisions about what a water basin is, with Unity taken out of them:
// how a downward and an upward probe become a ground level and a ceiling,
// and how one column becomes a wall's bottom, its top, and whether it is sealed.

internal static class WaterColumn
{
    // How far above the reference level a floor must stand before the layers
    // under it are looked at.
    internal const float Headroom = 0.2f;

    internal const float RoofGap = 1f;

    // Less room than this between floor and ceiling and the column is solid.
    internal const float MinHeadroom = 0.3f;

    // How far below the sea a floor that sits under sea level is put.
    internal const float SeaDrop = 1000f;

    // The height of the first sample taken when looking for a wall.
    internal const float WallReach = 0.5f;

    // How far under a found level the next probe starts.
    internal const float SealFoot = 0.02f;

    // How many floors standing on other floors are peeled away at most.
    private const int Peels = 3;

    // Bisection steps for a wall's top, and the thin slab checked at the top.
    private const int TopSteps = 12;
    private const float TopSlab = 0.05f;

    // Works out the ground and ceiling of one basin column.
    //
    // `down` and `up` probe between two heights in each direction. The first
    // probe drops from `sky`; while what it found is not terrain and stands
    // above the reference level, the layer beneath it is looked at, and taken
    // when there is at least a metre of room between it and what is above.
    internal static BasinSample Resolve(float terrain, float reference, float sea, float sky, float depth,
        Func<float, float, BasinHit> down, Func<float, float, BasinHit> up)
    {
        var sample = new BasinSample { Known = true };

        // Probes reach depth below the lower of terrain and reference, so a floor under either can
        // still be found.
        var start = Math.Min(terrain, reference) - depth;

        float floor = terrain;
        float ceiling = float.MaxValue;
        bool tight = true;
        bool sealed_ = false;

        var first = down(sky, start);
        if (first.Hit && first.Y > floor)
        {
            floor = first.Y;
            tight = first.Terrain;
            sealed_ = first.Sealed;
        }

        // Another floor under this one, rejected if there is no room between them.
        for (int peel = 0; peel < Peels && !tight && floor > reference + Headroom; peel++)
        {
            var second = down(floor - SealFoot, start);
            if (!second.Hit) break;

            float above = second.Y + TopSlab;
            // Stops when the gap between the lower layer and the current floor is too thin to
            // probe upward through.
            if (floor - SealFoot - above <= TopSlab) break;

            var roof = up(above, floor - SealFoot);
            // A lower layer is only taken with at least a metre between it and the roof found
            // above it.
            if (!roof.Hit || roof.Y - second.Y < 1f) break;

            floor = second.Y;
            ceiling = roof.Y;
            tight = second.Terrain;
            sealed_ = second.Sealed;
        }

        // Floors below sea level are pushed 1000 m down, so with sea 30 a floor at 28 becomes -970
        // and reads as open water.
        if (floor < sea) floor = sea - SeaDrop;

        sample.Ground = floor;
        sample.Ceiling = ceiling;

        // A column sealed below sea level never counts as tight, since the floor was dropped.
        sample.Tight = sealed_ && floor >= sea;
        // With no ceiling found it stays at float.MaxValue, so the column is never solid.
        sample.Solid = ceiling < floor + MinHeadroom;

        return sample;
    }

    // The wall in one column, given the floor level, the roof over it if there
    // is one, and predicates for whether anything there is in the way.
    //
    // `foot` is how far above the floor the plain check starts.
    internal static BasinWall Rim(float floor, float roof, float foot, bool holding,
        Func<float, float, bool> blocked, Func<float, float, bool> sealedBlocked)
    {
        var wall = Band(floor + foot, roof, blocked);

        if (!holding || sealedBlocked == null) return wall;

        // When a plain wall was found, the sealed check over the same span
        // marks it sealed.
        if (wall.Any && sealedBlocked(floor + foot, Math.Max(floor + foot + TopSlab, Math.Min(wall.Top, roof))))
            wall.Sealed = true;

        var sealStart = floor + SealFoot;
        var sealed_ = Band(sealStart, roof, sealedBlocked);
        if (!sealed_.Any) return wall;

        // The sealing band is no shorter than the plain wall.
        if (wall.Any && wall.Top > sealed_.Top) sealed_.Top = wall.Top;

        sealed_.Sealed = true;
        return sealed_;
    }

    // How high `blocked` holds from `bottom` up, within one column. The top
    // slab is checked first and reported as reaching all the way up if it is
    // blocked; otherwise the height is found by bisection.
    internal static BasinWall Band(float bottom, float top, Func<float, float, bool> blocked)
    {
        var wall = new BasinWall();

        // A span of 0.01 m or less, or nothing blocked in the first WallReach, means no wall.
        if (top <= bottom + 0.01f || !blocked(bottom, Math.Min(top, bottom + WallReach))) return wall;

        wall.Any = true;

        // A blocked top slab means the wall reaches the roof; float.MaxValue marks that rather
        // than the roof height.
        if (blocked(top - TopSlab, top)) { wall.Top = float.MaxValue; return wall; }

        float lo = bottom, hi = top;
        // Twelve halvings narrow a 4 m span to under a millimetre; hi is the lowest height found
        // not blocked up to the top.
        for (int i = 0; i < TopSteps; i++)
        {
            float mid = (lo + hi) * 0.5f;
            if (blocked(mid, top)) lo = mid; else hi = mid;
        }
        wall.Top = hi;
        return wall;
    }
}
