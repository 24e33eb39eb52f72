using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Shelter for your guild too.
    ///
    /// A ward can be given to the whole guild instead of to a party only.
    /// Whoever built the ward can switch it between just themselves, their
    /// party, and their whole guild, and officers of that guild can switch a
    /// guild ward on and off. Members of the guild are let in without being
    /// added by hand.
    ///
    /// It is stored on the ward next to the party setting, so a ward from
    /// before this carries straight on.
    /// </summary>
    [HarmonyPatch]
    internal static class GuildWards
    {
        /// <summary>Switch what a ward covers between the builder, the party, and the guild.</summary>
        internal static Synced<bool> Enabled;

        /// <summary>
        /// On only when this switch is set and the guild feature itself is on, so turning guilds
        /// off also stops every guild ward from letting anyone in.
        /// </summary>
        internal static bool On
        {
            get { return Enabled != null && Enabled.Value && Guilds.On; }
        }

        /// <summary>Marks a ward that belongs to a guild rather than to a party or to one player.</summary>
        internal static readonly int GuildKey = StringExtensionMethods.GetStableHashCode("MP_WardGuild");

        internal const string BindRpc = "CysaRa_WardGuildBind";
        internal const string SwitchRpc = "CysaRa_WardGuildSwitch";
        internal const string ApplyRpc = "CysaRa_WardGuildApply";

        /// <summary>
        /// The guild's name is kept on the ward beside its id, so the hover line can show it to
        /// players who are not in that guild.
        /// </summary>
        private static readonly int GuildNameKey = StringExtensionMethods.GetStableHashCode("MP_WardGuildName");

        /// <summary>
        /// Names are cut to this many characters before they are stored or shown, both when sent
        /// and again when the ward's owner stores them.
        /// </summary>
        private const int MaxGuildName = 24;

        /// <summary>The three ways a ward's access can be set.</summary>
        private enum Access
        {
            /// <summary>
            /// The order matters: Next steps through these by their number modulo 3, so a press
            /// goes Group, Mine, Guild and back to Group.
            /// </summary>
            Group,
            Mine,
            Guild
        }

        private static readonly AccessTools.FieldRef<PrivateArea, ZNetView> AreaView =
            SafeAccess.FieldRef<PrivateArea, ZNetView>("m_nview");

        private static readonly AccessTools.FieldRef<PrivateArea, Piece> AreaPiece =
            SafeAccess.FieldRef<PrivateArea, Piece>("m_piece");

        /// <summary>The guild a ward is given to, or 0 when it is not one of these.</summary>
        internal static long BoundGuild(PrivateArea area)
        {
            // A ward that is not a player's ordinary ward, or has no live network view, always
            // reads as given to no guild.
            if (!On || !Parts(area, out ZNetView view, out Piece piece)) { return 0L; }
            return view.GetZDO().GetLong(GuildKey, 0L);
        }

        /// <summary>Whether a player stands in the guild a ward is given to.</summary>
        internal static bool LetsIn(PrivateArea area, long playerId)
        {
            long guild = BoundGuild(area);
            return guild != 0L && Guilds.InGuild(playerId, guild);
        }

        /// <summary>Whether a ward's parts are real, and the ward is an ordinary one.</summary>
        private static bool Parts(PrivateArea area, out ZNetView view, out Piece piece)
        {
            view = area != null && AreaView != null ? AreaView(area) : null;
            piece = area != null && AreaPiece != null ? AreaPiece(area) : null;
            // Only wards owned by the Players faction count, so other factions' wards are never
            // touched.
            return area != null && area.m_ownerFaction == Character.Faction.Players
                                && view != null && view.IsValid()
                                && piece != null;
        }

        /// <summary>What a ward covers now, read off where it is stored.</summary>
        private static Access Current(ZDO zdo)
        {
            // A stored guild id wins over the party setting, so a guild ward reads as Guild
            // whatever the excluded flag says.
            if (zdo.GetLong(GuildKey, 0L) != 0L) { return Access.Guild; }
            // When the party toggle is not shown the ward cannot be a party ward, so it reads as
            // the builder's alone.
            if (zdo.GetBool(Parties.ExcludedKey, false) || !Parties.WardToggleShown)
            {
                return Access.Mine;
            }
            return Access.Group;
        }

        /// <summary>The next way of the three one press on from there, skipping a group you are in none of.</summary>
        private static Access Next(Access now)
        {
            bool groupOpen = Parties.WardToggleShown;
            bool inGuild = Guilds.MyGuildId != 0L;
            // At most three steps are tried; when both other choices are closed, the loop ends and
            // the ward stays as it is.
            for (int step = 1; step <= 3; step++)
            {
                // From Mine, step 1 gives Guild and step 2 gives Group, wrapping with the modulo.
                Access candidate = (Access)(((int)now + step) % 3);
                if (candidate == Access.Group && !groupOpen) { continue; }
                if (candidate == Access.Guild && !inGuild) { continue; }
                return candidate;
            }
            return now;
        }

        private static string Line(Access access, ZDO zdo)
        {
            switch (access)
            {
                case Access.Guild:
                    return Loc.T("wards_access_guild", zdo.GetString(GuildNameKey, ""));
                case Access.Group:
                    return Loc.T("wards_access_group");
                default:
                    return Loc.T("wards_access_mine");
            }
        }

        // ------------------------------------------------------------------
        // What the hover line says
        // ------------------------------------------------------------------

        /// <summary>The key bound to Use, as the game shows it.</summary>
        private static string UseKey()
        {
            try
            {
                if (Localization.instance != null)
                {
                    return Localization.instance.Localize("$KEY_Use");
                }
            }
            catch (Exception) { /* keep the default */ }
            // Falls back to E when localisation is not ready or throws.
            return "E";
        }

        /// <summary>
        /// Adds the access line to a ward's hover text. For an officer on a
        /// guild ward, the guildstone's own "Add Guests" and "Remove Guests"
        /// lines are taken out and the on/off line is added instead.
        /// </summary>
        internal static bool Hover(PrivateArea area, ref string text)
        {
            if (!On || string.IsNullOrEmpty(text) || Player.m_localPlayer == null) { return false; }
            if (!Parts(area, out ZNetView view, out Piece piece)) { return false; }

            ZDO zdo = view.GetZDO();
            long guild = zdo.GetLong(GuildKey, 0L);
            if (piece.IsCreator())
            {
                // A builder with no guild whose ward is not a guild ward gets no extra line,
                // leaving the party feature's own hover alone.
                if (guild == 0L && Guilds.MyGuildId == 0L) { return false; }
                Access access = Current(zdo);
                text += "\n[<color=yellow><b>" + Parties.KeyText() + "</b></color>] " + Line(access, zdo);
                return true;
            }

            if (guild == 0L) { return false; }
            text += "\n" + Loc.T("wards_guild_owns", zdo.GetString(GuildNameKey, ""));
            // Rank 1 or above is taken as officer; this only decides what is shown, and the host
            // checks rank again before switching.
            if (guild == Guilds.MyGuildId && Guilds.MyRank >= 1)
            {
                text = DropListLine(text);
                // The ward's on state is read from the stored flag, so the line offers the
                // opposite of what the ward is now.
                bool lit = zdo.GetBool(ZDOVars.s_enabled, false);
                text += "\n[<color=yellow><b>" + UseKey() + "</b></color>] "
                        + Loc.T(lit ? "wards_guild_switch_off" : "wards_guild_switch_on");
            }
            return true;
        }

        /// <summary>Take out the guildstone's own Add Guests and Remove Guests lines, keeping the rest.</summary>
        private static string DropListLine(string text)
        {
            if (Localization.instance == null) { return text; }

            string add = Localization.instance.Localize("$piece_guardstone_add");
            string remove = Localization.instance.Localize("$piece_guardstone_remove");
            string[] lines = text.Split('\n');
            var kept = new List<string>(lines.Length);
            foreach (string line in lines)
            {
                // Lines are matched by their ending, since the game puts the key hint in front of
                // the text; an empty localised string is skipped so it cannot match every line.
                if (add.Length > 0 && line.EndsWith(add, StringComparison.Ordinal)) { continue; }
                if (remove.Length > 0 && line.EndsWith(remove, StringComparison.Ordinal)) { continue; }
                kept.Add(line);
            }
            return string.Join("\n", kept.ToArray());
        }

        // ------------------------------------------------------------------
        // Pressing Use on a guild ward
        // ------------------------------------------------------------------

        /// <summary>
        /// The builder cycles what the ward covers with the alternate use.
        /// On a ward given to the guild, officers switch it on and off with
        /// a plain use. Holding use is left to the game.
        /// </summary>
        internal static bool Interact(PrivateArea area, Humanoid human, bool hold, bool alt)
        {
            // Returning false hands the press back to the game, so hold presses and a disabled
            // feature behave as normal.
            if (hold || !On) { return false; }
            if (!(human is Player player) || player != Player.m_localPlayer) { return false; }
            if (!Parts(area, out ZNetView view, out Piece piece)) { return false; }

            ZDO zdo = view.GetZDO();
            long guild = zdo.GetLong(GuildKey, 0L);
            if (piece.IsCreator())
            {
                // The builder only uses the alternate press; a plain press stays with the game so
                // it still switches the ward on and off as usual.
                if (!alt || (guild == 0L && Guilds.MyGuildId == 0L)) { return false; }
                Access next = Next(Current(zdo));
                // Guild id and name are sent only for Guild; any other choice sends 0 and an empty
                // name, which clears the binding on the owner's side.
                long sendGuild = next == Access.Guild ? Guilds.MyGuildId : 0L;
                string sendName = next == Access.Guild ? Clip(Guilds.MyGuild) : "";
                // Excluded is true for both Mine and Guild, so party access is off whenever the
                // ward is not a party ward.
                bool sendExcluded = next != Access.Group;
                view.InvokeRPC(BindRpc, sendGuild, sendName, sendExcluded);
                string message = next == Access.Guild ? Loc.T("wards_now_guild", Clip(Guilds.MyGuild))
                               : next == Access.Mine ? Loc.T("groups_ward_off_now")
                               : Loc.T("groups_ward_on_now");
                player.Message(MessageHud.MessageType.Center, message);
                return true;
            }

            // Non-builders only act with a plain press, and only on a ward bound to their own
            // guild with rank 1 or above.
            if (alt || guild == 0L) { return false; }
            if (guild != Guilds.MyGuildId || Guilds.MyRank < 1) { return false; }
            SendSwitch(zdo.m_uid);
            return true;
        }

        private static string Clip(string text)
        {
            if (text == null) { text = ""; }
            return text.Length <= MaxGuildName ? text : text.Substring(0, MaxGuildName);
        }

        /// <summary>
        /// Asks the host to switch a guild ward, so the officer's rank is
        /// checked there rather than on the officer's own machine.
        /// </summary>
        private static void SendSwitch(ZDOID id)
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null) { return; }
            if (ZNet.instance.IsServer())
            {
                // On the host the request is handled directly, with the host's own id as sender.
                OnSwitch(ZNet.GetUID(), id);
                return;
            }
            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, SwitchRpc, id);
            }
        }

        /// <summary>Where a host hears a ward switch, wherever the ward or the officer are.</summary>
        internal static void RegisterRpcs()
        {
            // Nothing is registered when routed calls are not set up yet.
            if (ZRoutedRpc.instance == null) { return; }
            try
            {
                ZRoutedRpc.instance.Register<ZDOID>(SwitchRpc, OnSwitch);
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Guild wards could not listen for officers switching wards: " + e.Message);
            }
        }

        private static void OnSwitch(long sender, ZDOID id)
        {
            try
            {
                if (!On || ZNet.instance == null || !ZNet.instance.IsServer()) { return; }
                if (ZDOMan.instance == null || id.IsNone()) { return; }
                // Each sender is held to one switch per second by game time; a faster repeat is
                // dropped without reply.
                if (LastSwitch.TryGetValue(sender, out float last) && Time.time - last < 1f) { return; }
                LastSwitch[sender] = Time.time;

                // The sender must map to a known player id, so the rank is checked for who really
                // sent it and not for anything in the request.
                if (!Parties.Identify(sender, out long who, out string name, out string device)) { return; }
                ZDO zdo = ZDOMan.instance.GetZDO(id);
                if (zdo == null) { return; }
                long guild = zdo.GetLong(GuildKey, 0L);
                // Rank is read from the host's own guild records, not from what the client claims.
                if (guild == 0L || Guilds.ServerRank(who, guild) < 1) { return; }

                // The new state is the opposite of what the host's copy of the ward holds now.
                bool lit = !zdo.GetBool(ZDOVars.s_enabled, false);
                // Sent to everybody, since only the ward's current owner will store it and the
                // rest ignore it.
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, id, ApplyRpc, lit);
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Guild wards could not switch a ward for an officer: " + e.Message);
            }
        }

        // ------------------------------------------------------------------
        // Getting there, and being let in on a ward it runs
        // ------------------------------------------------------------------

        private static void Register(PrivateArea area)
        {
            ZNetView view = AreaView != null ? AreaView(area) : null;
            if (view == null || view.GetZDO() == null) { return; }
            // Ward copies from other factions never listen for these calls.
            if (area.m_ownerFaction != Character.Faction.Players) { return; }

            view.Register<long, string, bool>(BindRpc, delegate(long sender, long guild, string name, bool excluded)
            {
                try { OnBind(area, sender, guild, name, excluded); }
                catch (Exception e) { Plugin.Log.LogDebug("Guild wards could not handle a ward access change: " + e.Message); }
            });

            view.Register<bool>(ApplyRpc, delegate(long sender, bool enabled)
            {
                try { OnApply(area, sender, enabled); }
                catch (Exception e) { Plugin.Log.LogDebug("Guild wards could not switch a ward: " + e.Message); }
            });
        }

        /// <summary>Only the ward's builder may say who it covers, and only the ward's owner stores it.</summary>
        private static void OnBind(PrivateArea area, long sender, long guild, string name, bool excluded)
        {
            // Only the owner of the ward's data writes it, so two machines never store competing
            // settings.
            if (!Parts(area, out ZNetView view, out Piece piece) || !view.IsOwner()) { return; }

            long who = Parties.WhoSent(sender);
            // An unknown sender maps to 0 and is refused, as is anyone but the builder.
            if (who == 0L || who != piece.GetCreator()) { return; }

            ZDO zdo = view.GetZDO();
            zdo.Set(GuildKey, guild);
            // A cleared guild also clears the name, so no old name lingers on the ward.
            zdo.Set(GuildNameKey, guild != 0L ? Clip(name) : "");
            zdo.Set(Parties.ExcludedKey, excluded);
        }

        /// <summary>
        /// Switching a ward on or off, only on the host's say so, so nobody
        /// switches a ward for themselves through changed code.
        /// </summary>
        private static void OnApply(PrivateArea area, long sender, bool enabled)
        {
            // Only calls coming from the server are acted on, whoever else sends them.
            if (!ConfigSync.FromServer(sender)) { return; }
            if (!Parts(area, out ZNetView view, out Piece piece) || !view.IsOwner()) { return; }

            ZDO zdo = view.GetZDO();
            // A state that is already set changes nothing and plays no effect, so a repeat is
            // harmless.
            if (zdo.GetBool(ZDOVars.s_enabled, false) == enabled) { return; }

            zdo.Set(ZDOVars.s_enabled, enabled);
            Transform at = area.transform;
            if (enabled)
            {
                area.m_activateEffect?.Create(at.position, at.rotation);
            }
            else
            {
                area.m_deactivateEffect?.Create(at.position, at.rotation);
            }
        }

        /// <summary>When each sender last asked for a ward switch, so requests are held to one a second.</summary>
        private static readonly Dictionary<long, float> LastSwitch = new Dictionary<long, float>();

        /// <summary>
        /// Where a host hears a ward switch arrive from any guild member, so a
        /// non-founder officer can switch a guild ward at all.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Game), "Start")]
        private static void ListenForOfficers()
        {
            RegisterRpcs();
        }

        /// <summary>Forgets the switch times a closing world leaves behind.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        private static void ForgetSwitches()
        {
            // Sender ids from one world have no meaning in the next, so the times are dropped when
            // it closes.
            LastSwitch.Clear();
        }

        /// <summary>
        /// Each ward listens for its calls from the moment it wakes, on every machine.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(PrivateArea), "Awake")]
        private static void ListenOnWard(PrivateArea __instance)
        {
            Register(__instance);
        }

        /// <summary>
        /// Letting members of whatever guild a ward is given to in, from every
        /// client and from the host, since each one asks its own copy of the
        /// check.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(PrivateArea), "IsPermitted")]
        private static void GuildMayUse(PrivateArea __instance, long playerID, ref bool __result)
        {
            // A player the game already lets in is left alone; this only widens access and never
            // narrows it.
            if (__result) { return; }
            if (LetsIn(__instance, playerID)) { __result = true; }
        }
    }
}
