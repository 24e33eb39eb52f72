using System.Collections.Generic;

namespace CysaRa.Content
{
    // The little readouts on the HUD (compass, clock, season sign, fame bar and death counter) used to be
    // switched only in the HUD tab of the config. This adds the same switches to the radial menu's HUD
    // section, so the HUD can be cleared of clutter without reaching for the keyboard.
    //
    // Each entry reads its state (and writes it) in exactly one of two ways, the same as the configuration
    // page: off with the server, so it sets the player's own choice and leaves any shared file and any
    // other player alone; or on with the server, which overrules it, in which case it is greyed and says
    // so instead of writing something that would be ignored.
    internal static class HudToggles
    {
        internal static PlayerOption<bool> Buttons;

        /// <summary>
        /// The radial-menu switches appear only while Buttons exists and is true; a null option
        /// counts as off.
        /// </summary>
        internal static bool On => Buttons != null && Buttons.Value;

        internal static void Add(List<RadialMenu.Entry> list)
        {
            if (!On) return;

            Add(list, "radialhud_compass", "TrophyDeer", Compass.Enabled, true);
            Add(list, "radialhud_clock", "Torch", Plugin.ClockHudEnabled, true);
            // Season and fame entries appear only while their feature is on, so no switch is
            // offered for a readout that cannot show.
            if (Seasons.Enabled != null && Seasons.Enabled.Value)
                Add(list, "radialhud_season", "Dandelion", Seasons.ShowOnHud, true);
            if (Factions.On && Factions.FameEnabled != null && Factions.FameEnabled.Value)
                Add(list, "radialhud_fame", "Ruby", FameHud.Hidden, false);
            Add(list, "radialhud_deaths", "BoneFragments", Plugin.DeathCounterEnabled, true);
        }

        private static void Add(List<RadialMenu.Entry> list, string label, string icon, PlayerOption<bool> option, bool shown)
        {
            // An option that was never created adds no entry rather than a switch with nothing
            // behind it.
            if (option == null) return;
            string name = Loc.T(label);
            // The entry counts as on when the option holds the value that shows the readout, so
            // the fame bar reads correctly despite its inverted option.
            list.Add(new RadialMenu.Entry(name, icon, () => Flip(name, option, shown), () => option.Value == shown)
            {
                Locked = () => option.FollowsServer,
            });
        }

        // Writes this player's own choice and nothing else. shown is the option's value that puts the
        // readout on the screen: true for most of them, false for the fame bar, whose option hides it.
        private static void Flip(string name, PlayerOption<bool> option, bool shown)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;

            if (option.FollowsServer)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("radialhud_server_decides", name));
                return;
            }

            // LocalValue is the player's own choice, read apart from any server value, so the flip
            // starts from what this player set.
            bool atFunction = option.LocalValue == shown;
            option.Value = atFunction ? !shown : shown;
            // Saves by hand only when the config file does not save on each set, so the choice is
            // written exactly once.
            if (!option.Entry.ConfigFile.SaveOnConfigSet)
                option.Entry.ConfigFile.Save();
            player.Message(MessageHud.MessageType.Center, Loc.T(atFunction ? "radialhud_now_hidden" : "radialhud_now_shown", name));
        }
    }
}
