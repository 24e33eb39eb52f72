using System;
using System.Globalization;

namespace CysaRa.Content;

/// <summary>
/// The arithmetic of the rune devices' batteries, with no game references.
///
/// Two sizes: a small battery of 120 units and a big one of 400.
/// </summary>
internal static class DeviceBatteryMath
{
    internal const string ChargeKey = "MP_db_charge";

    internal const string SmallItem = "MP_DeviceBattery";
    internal const string BigItem = "MP_DeviceBatteryBig";

    /// <summary>
    /// Zero is none, so a packed seat value of zero reads as empty.
    /// </summary>
    internal const int None = 0;
    internal const int Small = 1;
    internal const int Big = 2;

    internal const float SmallUnits = 120f;
    internal const float BigUnits = 400f;

    /// <summary>The units a correction spends.</summary>
    internal const float BurstCost = 20f;

    /// <summary>The units a power core holds.</summary>
    internal const float CoreUnits = 60f;

    /// <summary>How far a waystone reaches, and how many seats it has.</summary>
    internal const float PostRange = 8f;
    internal const int PostSeats = 2;

    internal static float Size(int kind)
    {
        return kind == Small ? SmallUnits : kind == Big ? BigUnits : 0f;
    }

    internal static int KindOf(string prefab)
    {
        return prefab == SmallItem ? Small : prefab == BigItem ? Big : None;
    }

    internal static string ItemOf(int kind)
    {
        return kind == Small ? SmallItem : kind == Big ? BigItem : null;
    }

    /// <summary>The kind as given when it is one of the two that exist, otherwise none.</summary>
    internal static int ValidKind(int kind)
    {
        return kind == Small || kind == Big ? kind : None;
    }

    /// <summary>
    /// Clamped to the battery: nothing below zero and nothing above its own
    /// size.
    /// </summary>
    internal static float Clamp(float units, float size)
    {
        // A size of zero, as for none, or a NaN charge gives zero.
        if (size <= 0f || float.IsNaN(units)) return 0f;
        return units < 0f ? 0f : Math.Min(units, size);
    }

    /// <summary>
    /// Reads a stored charge. A missing or broken number reads as full, because
    /// a charge that has never been written is a fresh battery.
    /// </summary>
    internal static float Parse(string text, float size)
    {
        if (string.IsNullOrEmpty(text)) return Clamp(size, size);
        if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float units)
            || float.IsNaN(units) || float.IsInfinity(units))
        {
            return Clamp(size, size);
        }
        return Clamp(units, size);
    }

    internal static string Write(float units)
    {
        // Up to three decimals, invariant culture, so the stored text parses back the same on any
        // locale.
        return Math.Max(0f, units).ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Spends the cost out of what is there, and only when it is all there.
    /// </summary>
    internal static bool Spend(float have, float cost, out float left)
    {
        if (float.IsNaN(have) || have < 0f) have = 0f;
        // The 0.0001 slack lets rounding pay: 19.99995 covers a cost of 20, and the result is
        // clamped at zero.
        if (cost < 0f || float.IsNaN(cost) || have + 0.0001f < cost)
        {
            left = have;
            return false;
        }
        left = Math.Max(0f, have - cost);
        return true;
    }

    /// <summary>
    /// What to put on the screen: whole units only.
    /// </summary>
    internal static int Shown(float units)
    {
        // The slack keeps 19.99995 shown as 19 rather than... floor of 20.00005 is 20; so a charge
        // a hair under a whole number still shows that number.
        return float.IsNaN(units) || units <= 0f ? 0 : (int)Math.Floor(units + 0.0001f);
    }

    // --- Moving a charge, between the two tanks a device has --------------

    /// <summary>
    /// Pours units into two tanks, the first one first, each up to its own
    /// size, and returns how much went in.
    /// </summary>
    internal static float Pour(float a, float sizeA, float b, float sizeB, float add, out float newA, out float newB)
    {
        newA = Clamp(a, sizeA);
        newB = Clamp(b, sizeB);
        if (add <= 0f || float.IsNaN(add)) return 0f;

        float left = add;
        // Example: A 100 of 120, B 0 of 120, add 50: A takes 20, B takes 30, 50 is returned. What
        // fits in neither is not returned.
        float room = Math.Min(Math.Max(0f, sizeA - newA), left);
        newA += room;
        left -= room;
        room = Math.Min(Math.Max(0f, sizeB - newB), left);
        newB += room;
        left -= room;
        return add - left;
    }

    /// <summary>
    /// Takes a cost out of the two tanks, the first one first, and only when
    /// it can all be paid: the same rule as <see cref="Spend"/> over the two
    /// of them at once.
    /// </summary>
    internal static bool Draw(float a, float b, float cost, out float newA, out float newB)
    {
        newA = Math.Max(0f, float.IsNaN(a) ? 0f : a);
        newB = Math.Max(0f, float.IsNaN(b) ? 0f : b);
        if (cost < 0f || float.IsNaN(cost) || newA + newB + 0.0001f < cost) return false;

        float fromA = Math.Min(newA, cost);
        newA -= fromA;
        // Whatever A cannot cover comes from B, clamped so the slack never leaves B negative.
        newB = Math.Max(0f, newB - (cost - fromA));
        return true;
    }

    // --- Seats ----------------------------------------------------------------

    internal static int PackSeats(int first, int second)
    {
        // Four bits a seat: kinds 1 and 2 give 1 | 2 << 4 = 33. An unknown kind packs as empty.
        return ValidKind(first) | (ValidKind(second) << 4);
    }

    internal static int SeatKind(int packed, int seat)
    {
        // A seat outside 0..1 reads as empty, as does any unknown value in the nibble.
        return seat < 0 || seat >= PostSeats ? None : ValidKind((packed >> (seat * 4)) & 0xF);
    }

    /// <summary>The lowest seat with nothing in it, or -1.</summary>
    internal static int FreeSeat(int packed)
    {
        for (int i = 0; i < PostSeats; i++)
        {
            if (SeatKind(packed, i) == None) return i;
        }
        return -1;
    }

    /// <summary>
    /// The seat holding more charge, or the only filled one when the other is
    /// empty. Both empty is -1.
    /// </summary>
    internal static int FullestSeat(int packed, float first, float second)
    {
        int a = SeatKind(packed, 0);
        int b = SeatKind(packed, 1);
        if (a == None && b == None) return -1;
        if (a == None) return 1;
        if (b == None) return 0;

        // Strictly fuller, or the first of them on a tie.
        return second > first ? 1 : 0;
    }
}
