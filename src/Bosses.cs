// Fight them again: the switch that wakes every one of CysaRa's bosses, and taking a beaten Forsaken's power afresh at its stand.
using UnityEngine;

namespace CysaRa.Content
{
    internal static class Bosses
    {
        // The feature itself: beaten bosses can be called again.
        internal static Synced<bool> Enabled;

        // A Forsaken power already held can be taken again at its stand, which starts it afresh.
        internal static Synced<bool> PowerEnabled;

        // Every one of CysaRa's own bosses is on, whatever its own switch says.
        internal static Synced<bool> All;

        // A power is taken again at most once in this many in-game days.
        internal static Synced<int> PowerDays;

        private const string TakenKey = "CysaRa_PowerAgain_";

        internal static bool On
        {
            get { return Enabled != null && Enabled.Value; }
        }

        internal static bool Everyone
        {
            get { return All != null && All.Value; }
        }

        // The bosses the saga counts as extra, by their number: mosskin, reedwarden, frostwarden
        // and the blood standard. Nothing in this build raises them any more (Mosskin came back as
        // a boss of its own), so each is retired and only shows in the book once it was slain.
        private static readonly bool[] Retired = { true, true, true, true };

        internal static bool IsRetired(int extra)
        {
            return extra < 1 || extra > Retired.Length || Retired[extra - 1];
        }

        private static int Today()
        {
            return EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
        }

        private static int Wait
        {
            get { return PowerDays != null ? Mathf.Max(0, PowerDays.Value) : 1; }
        }

        // The days left before the power can be taken again; 0 when it can be now, -1 never.
        private static int DaysLeft(string power, Player player)
        {
            if (!On || PowerEnabled == null || !PowerEnabled.Value || player == null || string.IsNullOrEmpty(power))
            {
                return -1;
            }
            if (!player.m_customData.TryGetValue(TakenKey + power, out string text) || !int.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int day))
            {
                return 0;
            }
            int left = day + Wait - Today();
            return left > 0 ? left : 0;
        }

        // The line under the power at its stand when the player already holds it: what pressing
        // use does, or empty when it cannot be taken again now.
        internal static string AgainLine(string power, Player player)
        {
            return DaysLeft(power, player) == 0 ? Loc.T("bosses_again_take") : "";
        }

        // The player holding this power takes it again: it starts afresh, with no wait left.
        // Returns whether the press was handled.
        internal static bool TakeAgainAt(string power, Player player)
        {
            int left = DaysLeft(power, player);
            if (left < 0)
            {
                return false;
            }
            if (left > 0)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("bosses_again_wait", left));
                return true;
            }
            player.SetGuardianPower(power);
            player.m_guardianPowerCooldown = 0f;
            player.m_customData[TakenKey + power] = Today().ToString(System.Globalization.CultureInfo.InvariantCulture);
            player.Message(MessageHud.MessageType.Center, Loc.T("bosses_again_taken"));
            Plugin.Log.LogInfo("Fight them again: " + player.GetPlayerName() + " took " + power + " again.");
            return true;
        }
    }
}
