using System.Linq;
using Jotunn.Utils;

namespace CysaRa.Content
{
    /// <summary>
    /// Two human ways of belonging, unified: a party is whoever you travel with, a
    /// guild is a roster that outlives a single outing. This decides how the shared
    /// Groups entry reads and which tab it opens.
    /// </summary>
    internal static class Groups
    {
        /// <summary>
        /// Whether blade wards are leader-owned. One authoritative copy, on the
        /// Synced bus, so a clamp is announced rather than inferred.
        /// </summary>
        internal static Synced<bool> ShareWards;

        /// <summary>
        /// Whether friendly fire between members is switched off.
        /// </summary>
        internal static Synced<bool> NoFriendlyFire;

        /// <summary>Whether wards are shared — off until the setting says otherwise.</summary>
        internal static bool WardsSetting => ShareWards != null && ShareWards.Value;

        /// <summary>
        /// Whether friendly fire is switched off — off until the setting says otherwise.
        /// Read at point of use so one clamped copy decides everywhere.
        /// </summary>
        internal static bool FriendlyFireSetting => NoFriendlyFire != null && NoFriendlyFire.Value;

        /// <summary>A party standing alone, with no guild around it.</summary>
        internal static bool PartyOnly => Parties.On && !Guilds.On;

        /// <summary>A guild standing alone, with no party around it.</summary>
        internal static bool GuildOnly => Guilds.On && !Parties.On;

        /// <summary>
        /// Either belonging. Everywhere that isn't deciding which look applies uses
        /// this, so a mixed setup behaves the same whichever way the leader built it.
        /// </summary>
        internal static bool Any => Parties.On || Guilds.On;

        /// <summary>
        /// What the Groups button reads as right now. Invites are the one thing that
        /// must never go unseen, so they win; otherwise the label names only what is
        /// switched on rather than promising both.
        /// </summary>
        internal static string RadialLabel()
        {
            // Checked in the same guild-then-party order as FromRadial, so the label always names
            // the tab the button will open. An invite only counts while its side is switched on.
            if (Guilds.On && Guilds.HasInvite) return Loc.T("guilds_radial_accept", Guilds.InviteGuild);
            if (Parties.On && Parties.HasInvite) return Loc.T("parties_radial_accept", Parties.InviteFrom);
            // Only reached with no visible invite; when both or neither side is on, the shared
            // groups label is used.
            if (GuildOnly) return Loc.T("guilds_radial");
            if (PartyOnly) return Loc.T("parties_radial");
            return Loc.T("groups_radial");
        }

        /// <summary>
        /// Acting from the button opens the tab of a pending invite rather than
        /// landing on a blank panel; a guild invite wins over a party invite.
        /// </summary>
        internal static void FromRadial()
        {
            // Without a pending invite the panel opens on its default tab.
            if (Guilds.On && Guilds.HasInvite) GroupPanel.Open(GroupPanel.Tab.Guild);
            else if (Parties.On && Parties.HasInvite) GroupPanel.Open(GroupPanel.Tab.Party);
            else GroupPanel.Open();
        }
    }
}
