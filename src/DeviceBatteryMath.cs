using System;
using System.Globalization;

namespace CysaRa.Content
{
    /// <summary>
    /// How much charge a battery holds and how charge is spent. The part that can be checked without a game running.
    /// <para>Everything here is measured in units, the same unit a device's own charge is read in, so a battery and the devices it fills agree on what a point of charge
    /// is worth.</para></summary>
    internal static class DeviceBatteryMath
    {
        /// <summary>The custom data key the charge is kept under, short and unlikely to be used by anything else.</summary>
        internal const string ChargeKey = "MP_db_charge";

        /// <summary>The two battery items, and the number that stands for each kind.</summary>
        internal const string SmallItem = "MP_DeviceBattery";
        /// <summary>
        /// These must equal the prefab names used in DeviceBattery.Register, because KindOf
        /// compares them exactly.
        /// </summary>
        internal const string BigItem = "MP_DeviceBatteryBig";

        /// <summary>
        /// None being 0 means a packed value of 0 is two empty seats.
        /// </summary>
        internal const int None = 0;
        internal const int Small = 1;
        internal const int Big = 2;

        /// <summary>What each battery holds.</summary>
        internal const float SmallUnits = 120f;
        internal const float BigUnits = 400f;

        /// <summary>What one burst from a battery costs.</summary>
        internal const float BurstCost = 20f;

        /// <summary>What a surtling core is worth when it is put into a piece directly rather than through a battery.</summary>
        internal const float CoreUnits = 60f;

        /// <summary>How close a battery has to be to a piece to fill it, and how many batteries one piece takes at once.</summary>
        internal const float PostRange = 8f;
        /// <summary>
        /// Packing uses four bits per seat, so only these two seats fit in one number.
        /// </summary>
        internal const int PostSeats = 2;

        /// <summary>How much a battery holds, in units.</summary>
        internal static float Size(int kind)
        {
            if (kind == Small) return SmallUnits;
            if (kind == Big) return BigUnits;
            return 0f;
        }

        /// <summary>Which battery a prefab is, by its name, or none.</summary>
        internal static int KindOf(string prefab)
        {
            if (prefab == SmallItem) return Small;
            if (prefab == BigItem) return Big;
            return None;
        }

        /// <summary>The prefab for a battery, or null for none.</summary>
        internal static string ItemOf(int kind)
        {
            if (kind == Small) return SmallItem;
            if (kind == Big) return BigItem;
            return null;
        }

        /// <summary>Whether a saved number still refers to a battery, so an old or corrupted seat is read as empty rather than as something else.</summary>
        internal static int ValidKind(int kind) { return kind == Small || kind == Big ? kind : None; }

        /// <summary>Keeps an amount of charge within what a battery of that size can hold, so an old or corrupted saved number cannot put more in than it could hold.</summary>
        internal static float Clamp(float units, float size)
        {
            // A size of 0, as for None, always holds 0. Positive infinity is cut to the size.
            if (size <= 0f || float.IsNaN(units)) return 0f;
            return units < 0f ? 0f : Math.Min(units, size);
        }

        /// <summary>Reads the charge a battery is carrying, falling back to full when nothing has been stored yet or the text cannot be read, and clamped to the battery's size.</summary>
        internal static float Parse(string text, float size)
        {
            // Missing text means nothing has been stored yet, so the battery reads as full.
            if (string.IsNullOrEmpty(text)) return Clamp(size, size);
            float value;
            // Only the invariant format is read. "12,5" fails, and infinity is refused, so both
            // fall back to full.
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && !float.IsNaN(value) && !float.IsInfinity(value) ? Clamp(value, size) : Clamp(size, size);
        }

        /// <summary>Writes charge for a battery custom data value, with a dot for the decimal point whatever the player's culture uses, so a world can be read back elsewhere.</summary>
        internal static string Write(float units)
        {
            // Keeps at most three decimals, so 12.34567 is written "12.346" and 120 is written
            // "120".
            return Math.Max(0f, units).ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>Takes an amount of charge away from what a battery holds, so an old reading cannot go negative and a change cannot hand back charge that was never there.</summary>
        internal static bool Spend(float have, float cost, out float left)
        {
            // A NaN or negative reading counts as empty.
            if (float.IsNaN(have) || have < 0f) have = 0f;
            // The 0.0001 slack lets 19.99995 pay for a cost of 20. On failure nothing is taken.
            if (cost < 0f || float.IsNaN(cost) || have + 0.0001f < cost) { left = have; return false; }
            // Max keeps that slack from leaving a tiny negative amount.
            left = Math.Max(0f, have - cost);
            return true;
        }

        /// <summary>How much charge a battery carrying this much shows, in whole units. It is rounded down, so a battery never reads as fuller than it is.</summary>
        internal static int Shown(float units)
        {
            if (float.IsNaN(units) || units <= 0f) return 0;
            // The 0.0001 slack makes 119.99995 show as 120 rather than 119.
            return (int)Math.Floor(units + 0.0001f);
        }

        // --- Putting charge into a battery, and drawing it back out ---

        /// <summary>Puts charge into two batteries in turn, filling the first before the second starts, and returns how much went in.</summary>
        internal static float Pour(float a, float sizeA, float b, float sizeB, float add, out float newA, out float newB)
        {
            // Both are clamped first. Charge that fits in neither battery is not taken: with
            // 100/120 and 390/400, adding 50 puts 20 into the first and 10 into the second, and
            // returns 30.
            newA = Clamp(a, sizeA);
            newB = Clamp(b, sizeB);
            if (add <= 0f || float.IsNaN(add)) return 0f;
            float left = add;
            float first = Math.Min(Math.Max(0f, sizeA - newA), left); newA += first; left -= first;
            float second = Math.Min(Math.Max(0f, sizeB - newB), left); newB += second; left -= second;
            return add - left;
        }

        /// <summary>Takes what a piece is running on out of two batteries, the first battery first and only as much as it has, so nothing takes more than a battery held.
        /// Returns whether the whole cost was there, which decides whether there is anything to start with at all.</summary>
        internal static bool Draw(float a, float b, float cost, out float newA, out float newB)
        {
            // Unlike Pour, the amounts are not clamped to a battery size. When the cost is not
            // there, both come back only cleaned up, with nothing taken.
            newA = Math.Max(0f, float.IsNaN(a) ? 0f : a);
            newB = Math.Max(0f, float.IsNaN(b) ? 0f : b);
            if (cost < 0f || float.IsNaN(cost) || newA + newB + 0.0001f < cost) return false;
            float first = Math.Min(newA, cost);
            newA -= first;
            // With 15 and 30 and a cost of 20, the first battery ends at 0 and the second at 25.
            newB = Math.Max(0f, newB - (cost - first));
            return true;
        }

        // --- Keeping two batteries in one piece ---

        /// <summary>Packs two battery kinds into one number, four bits each, so one saved number holds both seats.</summary>
        internal static int PackSeats(int first, int second) { return (ValidKind(first) & 0xF) | ((ValidKind(second) & 0xF) << 4); }

        /// <summary>Reads which battery one seat holds out of a packed number.</summary>
        internal static int SeatKind(int packed, int seat)
        {
            // Seats past the two that are packed always read as empty.
            if (seat < 0 || seat >= PostSeats) return None;
            // Small in seat 0 and Big in seat 1 pack to 33. Shifting by 4 and masking gives 2,
            // which is Big, for seat 1.
            return ValidKind((packed >> (seat * 4)) & 0xF);
        }

        /// <summary>An empty seat to put one into, or -1 if both are already taken.</summary>
        internal static int FreeSeat(int packed)
        {
            // The lowest empty seat is filled first.
            for (int i = 0; i < PostSeats; i++) if (SeatKind(packed, i) == None) return i;
            return -1;
        }

        /// <summary>The seat with the most charge in it, so the fuller battery is used rather than whichever happens to be first.</summary>
        internal static int FullestSeat(int packed, float first, float second)
        {
            int a = SeatKind(packed, 0);
            int b = SeatKind(packed, 1);
            if (a == None && b == None) return -1;
            if (a == None) return 1;
            if (b == None) return 0;
            // On equal charge the first seat is used.
            return second > first ? 1 : 0;
        }
    }
}
