// Tells the player in game, once per server, what the server's settings do to theirs: that the server decides their player options, or that the server runs an older or newer CysaRa. A notice that comes before the player is in the world waits for them.
using System.Collections.Generic;
using HarmonyLib;

namespace CysaRa.Content
{
    [HarmonyPatch]
    internal static class ServerSettingsNotice
    {
        private const string Options = "options", Older = "older", Newer = "newer";

        private static readonly List<string> Waiting = new List<string>();
        private static readonly HashSet<string> Told = new HashSet<string>();

        /// <summary>The server controls the player options: most of the player's own settings follow it while connected.</summary>
        internal static void TellOptions(Player player) => Tell(player, Options);

        /// <summary>The server runs an older CysaRa: newer settings stay at vanilla.</summary>
        internal static void TellOlder(Player player) => Tell(player, Older);

        /// <summary>The server runs a newer CysaRa: what its unknown settings do stays off here.</summary>
        internal static void TellNewer(Player player) => Tell(player, Newer);

        /// <summary>Leaving the server: the next one tells its own.</summary>
        internal static void Reset()
        {
            Waiting.Clear();
            Told.Clear();
        }

        private static void Tell(Player player, string what)
        {
            if (Told.Contains(what) || Waiting.Contains(what)) return;
            if (player == null || player != Player.m_localPlayer)
            {
                Waiting.Add(what);
                return;
            }
            Show(player, what);
        }

        private static void Show(Player player, string what)
        {
            Told.Add(what);
            string text;
            switch (what)
            {
                case Options:
                    text = Loc.T("settings_notice_options", ConfigSync.OptionCount - ConfigSync.PersonalCount);
                    break;
                case Older:
                    text = Loc.T("settings_notice_older", ConfigSync.UnconfirmedCount);
                    break;
                default:
                    text = Loc.T("settings_notice_newer", ConfigSync.ServerVersion ?? "?", ConfigSync.UnrecognisedCount);
                    break;
            }
            player.Message(MessageHud.MessageType.TopLeft, text);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        private static void TellWaiting(Player __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer || Waiting.Count == 0) return;
            List<string> now = new List<string>(Waiting);
            Waiting.Clear();
            foreach (string what in now) Show(__instance, what);
        }
    }
}
