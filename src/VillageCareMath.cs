using System;
using System.Collections.Generic;
using System.Globalization;

namespace CysaRa.Content
{

// The part of caring for a village that is arithmetic, kept apart from the
// level it acts on so the rules are checked rather than re-derived by eye.
//
// A village can refuse trade for its clan or for its realm; the two are told
// apart because they say different things.
internal static class VillageCareMath
{
    // Why a village refuses to trade.
    internal const int Open = 0;
    internal const int HeldAshen = 1;
    internal const int OathFoe = 2;
    internal const int Outsider = 3;
    internal const int RealmWary = 4;

    // How many of the sectors round a village must hold something for it to
    // count as enclosed, and how far to look.
    internal const int EdgeSectors = 8;
    internal const int EdgeNeed = 7;
    internal const float EdgeReach = 40f;

    internal static readonly string[] RefusalKeys =
    {
        "", "village_trade_held_ashen", "village_trade_enemy", "village_trade_outsider", "village_trade_realm",
    };

    /// <summary>
    /// Clan reasons come before the realm reason. An ashen clan is reported as ashen even when the
    /// player is sworn against it.
    /// </summary>
    internal static int Refusal(bool clanRefuses, bool clanIsAshen, bool sworn, bool realmRefuses)
    {
        if (clanRefuses)
        {
            if (clanIsAshen) return HeldAshen;
            return sworn ? OathFoe : Outsider;
        }
        return realmRefuses ? RealmWary : Open;
    }

    internal static string PinSlot(string village, int clan, int threat, int level)
    {
        // Joins with '|', so a village name that contains '|' gives a slot that cannot be split
        // back apart.
        return village + "|" + clan.ToString(CultureInfo.InvariantCulture) + "|" +
               threat.ToString(CultureInfo.InvariantCulture) + "|" + level.ToString(CultureInfo.InvariantCulture);
    }

    internal static string RefusalKey(int why)
    {
        // 0, negative and unknown reasons all give an empty key, meaning nothing is shown.
        return why <= 0 || why >= RefusalKeys.Length ? "" : RefusalKeys[why];
    }

    // The index of the closest distance within reach; negative distances are
    // skipped. -1 when there is none.
    internal static int Nearest(IList<float> apart, float reach)
    {
        var best = -1;
        // Starting from reach means a distance exactly at reach still counts. On ties the later
        // index wins.
        var closest = reach;
        if (apart == null) return best;
        for (var i = 0; i < apart.Count; i++)
        {
            if (apart[i] < 0f || apart[i] > closest) continue;
            closest = apart[i];
            best = i;
        }
        return best;
    }

    internal static bool AreaSpares(bool ownerIsPlayer, bool folk, bool enemy)
    {
        return ownerIsPlayer && folk && !enemy;
    }

    internal static bool Looted(int placed, int left)
    {
        // Nothing placed never counts as looted, even if nothing is left.
        return placed > 0 && left < placed;
    }

    internal static bool SideBeaten(int fielded, int standing, bool waiting)
    {
        // A side that fielded nobody, or still has more on the way, is not beaten.
        return fielded > 0 && standing <= 0 && !waiting;
    }

    internal static bool WavesOver(bool looted, bool firstBeaten, bool secondBeaten)
    {
        return looted || firstBeaten || secondBeaten;
    }

    internal static int SectorOf(float dx, float dz, int sectors)
    {
        var angle = Math.Atan2(dz, dx);
        if (angle < 0d) angle += Math.PI * 2;
        // Angle 0 points along +x and sectors run counter-clockwise. With 8 sectors, dx=0, dz=1
        // gives 90 degrees, which is sector 2. The clamp catches rounding at exactly 2π.
        var sector = (int)(angle / (Math.PI * 2) * sectors);
        return Math.Min(Math.Max(sector, 0), sectors - 1);
    }

    // Whether the points round a centre fill at least `need` of its sectors.
    // Points on the centre itself or beyond reach do not count.
    internal static bool Enclosed(IList<float> dx, IList<float> dz, float reach, int sectors, int need)
    {
        if (dx == null || dz == null || sectors <= 0) return false;
        var filled = new bool[sectors];
        var count = 0;
        var points = Math.Min(dx.Count, dz.Count);
        for (var i = 0; i < points; i++)
        {
            var square = dx[i] * dx[i] + dz[i] * dz[i];
            // Squared distances skip the square root. Points closer than 0.01 have no direction,
            // so they do not count.
            if (square > reach * reach || square < 0.0001f) continue;
            var sector = SectorOf(dx[i], dz[i], sectors);
            // Several points in one sector count once, so 7 of 8 means seven separate directions.
            if (filled[sector]) continue;
            filled[sector] = true;
            count++;
            if (count >= need) return true;
        }
        return false;
    }

    internal static bool HandOver(bool start, bool oathsOrWar, int level, bool canWinBack)
    {
        return !start && oathsOrWar && level == 0 && canWinBack;
    }

    internal static bool Stranded(bool heldByAshen, bool start, bool canWinBack)
    {
        return heldByAshen && !start && !canWinBack;
    }
}

}
