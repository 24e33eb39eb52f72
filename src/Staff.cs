// The plug-in's staff list: who counts as CysaRa staff, the badge they wear and whether staff help is on here.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The staff members by platform ID. The list is empty in this build, so nobody is staff:
    /// every check below answers "not staff" and staff help changes nothing.
    /// </summary>
    [HarmonyPatch]
    internal static class Staff
    {
        internal sealed class Member
        {
            internal readonly string Id;
            internal readonly string Name;

            internal Member(string id, string name)
            {
                Id = id;
                Name = name;
            }
        }

        internal static readonly List<Member> Members = new List<Member>();

        private const string BadgeColour = "#E0533D";
        private const float SeenSeconds = 5f;

        // Whether each player character on the server belongs to a staff member, as the hover name reads it.
        private static readonly Dictionary<ZDOID, bool> Seen = new Dictionary<ZDOID, bool>();
        private static float _seenAt = -1000f;

        private static bool _haveLocal;
        private static bool _local;

        /// <summary>The staff member with this ID (bare digits or the "Steam_" form), or null.</summary>
        internal static Member Find(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            return Members.FirstOrDefault(m => PlayerIds.Same(m.Id, id));
        }

        internal static bool Is(string id)
        {
            return Find(id) != null;
        }

        /// <summary>Whether the player at this machine is staff.</summary>
        internal static bool LocalIs()
        {
            if (_haveLocal) return _local;
            string id = AdminLock.LocalFullId();
            if (string.IsNullOrEmpty(id)) return false;
            _local = Is(id);
            _haveLocal = true;
            return _local;
        }

        /// <summary>"Let CysaRa staff help here" as this game sees it (the server's value on a client).</summary>
        internal static bool HelpOnForUs
        {
            get { return Plugin.LetStaffHelp != null && Plugin.LetStaffHelp.Value; }
        }

        /// <summary>Staff help is on and this machine is the one that grants it: the server.</summary>
        internal static bool HelpsHere
        {
            get
            {
                if (Plugin.LetStaffHelp == null || !Plugin.LetStaffHelp.LocalValue) return false;
                ZNet net = ZNet.instance;
                return net != null && net.IsServer();
            }
        }

        internal static string Badge()
        {
            return "<color=" + BadgeColour + ">" + Loc.T("staff_badge") + "</color>";
        }

        /// <summary>Drops what was worked out about staff, so the next check looks again.</summary>
        internal static void Forget()
        {
            _haveLocal = false;
            _local = false;
            Seen.Clear();
            _seenAt = -1000f;
        }

        /// <summary>Forgets the worked-out state whenever the staff help switch changes.</summary>
        internal static void Watch(ConfigFile config)
        {
            if (config == null) return;
            config.SettingChanged += (sender, args) =>
            {
                if (args?.ChangedSetting?.Definition != null
                    && args.ChangedSetting.Definition.Key.IndexOf("staff", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    Forget();
                }
            };
        }

        private static bool SeenStaff(ZDOID id)
        {
            if (Time.time - _seenAt > SeenSeconds)
            {
                Seen.Clear();
                _seenAt = Time.time;
                ZNet net = ZNet.instance;
                if (net != null)
                {
                    foreach (ZNet.PlayerInfo info in net.GetPlayerList())
                    {
                        if (info.m_characterID == ZDOID.None) continue;
                        bool local = info.m_characterID == net.m_characterID;
                        Seen[info.m_characterID] = local ? LocalIs() : Is(AdminLock.FullId(info.m_host));
                    }
                }
            }
            return Seen.TryGetValue(id, out bool staff) && staff;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.GetHoverName))]
        [HarmonyPostfix]
        private static void HoverName(Player __instance, ref string __result)
        {
            if (SeenStaff(__instance.GetZDOID())) __result = __result + " " + Badge();
        }
    }
}
