// The Saga Book's "red eye" chapter: the local player's road from the Wanderer's Eye to the Red One's fall, and what village folk say of the eye.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class RedEyeSaga
    {
        /// <summary>The steps reached, as flags in the player's custom data.</summary>
        private const string DataKey = "CysaRa_RedEye";
        private const int FoundEye = 1, FaderDown = 2, SawHim = 4, HeFell = 8;
        private static readonly int[] Steps = { FoundEye, FaderDown, SawHim, HeFell };
        private static readonly string[] StepNames = { "eye", "fader", "seen", "fell" };

        private const string FaderKey = "defeated_fader";
        private const float LookEvery = 2f;
        private const float SeeRange = 60f;

        private static float _nextLook;

        internal static void Reset()
        {
            _nextLook = 0f;
        }

        /// <summary>Every two seconds, notes the steps the player has newly reached.</summary>
        internal static void Tick(Player player)
        {
            if (player == null || Time.time < _nextLook) return;
            _nextLook = Time.time + LookEvery;
            int had = Read(player);
            int now = had | Reached(player);
            if (now != had) player.m_customData[DataKey] = now.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Whether the player has anything of the red eye's saga yet.</summary>
        internal static bool Any(Player player)
        {
            return player != null && (Read(player) | Known(player)) != 0;
        }

        internal static void Write(Player player, Action<string> heading, Action<string> line)
        {
            int steps = player != null ? Read(player) | Known(player) : 0;
            heading(Loc.T("redeye_title"));
            for (int i = 0; i < Steps.Length; i++)
            {
                if ((steps & Steps[i]) != 0)
                {
                    line(Loc.T("redeye_step_" + StepNames[i]));
                    continue;
                }
                // Only the next step not yet taken is hinted at; the rest of the road stays hidden.
                line("<i>" + Loc.T("redeye_next_" + StepNames[i]) + "</i>");
                break;
            }
        }

        /// <summary>What the folk of a clan answer when asked about the red eye.</summary>
        internal static string FolkLine(int clan)
        {
            string key = "redeye_folk_" + clan.ToString(CultureInfo.InvariantCulture);
            return Loc.T(Loc.Has("English", key) ? key : "redeye_folk_any");
        }

        private static int Read(Player player)
        {
            return player.m_customData != null && player.m_customData.TryGetValue(DataKey, out string text)
                && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int flags) ? flags : 0;
        }

        // Steps that hold without looking around: items the player has ever held.
        private static int Known(Player player)
        {
            int steps = 0;
            if (KnowsItem(player, RedOneShrine.EyeName)) steps |= FoundEye;
            if (KnowsItem(player, "MP_RedOneTrophy")) steps |= HeFell;
            return steps;
        }

        private static int Reached(Player player)
        {
            int steps = Known(player);
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(FaderKey)) steps |= FaderDown;
            List<Character> all = Character.GetAllCharacters();
            if (all != null)
            {
                Vector3 at = player.transform.position;
                foreach (Character c in all)
                {
                    if (c == null || Utils.GetPrefabName(c.gameObject) != RedOne.PrefabName) continue;
                    if (Vector3.Distance(c.transform.position, at) > SeeRange) continue;
                    steps |= SawHim;
                    if (c.IsDead()) steps |= HeFell;
                }
            }
            return steps;
        }

        private static bool KnowsItem(Player player, string prefab)
        {
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            return drop != null && drop.m_itemData?.m_shared != null && player.IsMaterialKnown(drop.m_itemData.m_shared.m_name);
        }
    }
}
