/*
 * Lets the local player press a key to lead nearby commandable tames. On each frame the
 * Player.Update postfix checks the key and the UI state, then Lead sorts tames within the radius
 * into those following this player and those following no one. The same Command call is applied to
 * one group, and the message names the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using CysaRa.Patches;
using UnityEngine;

namespace CysaRa.Content
{
    [HarmonyPatch]
    internal static class TameLead
    {
        internal static Synced<float> Radius;
        internal static ConfigEntry<KeyboardShortcut> Key;

        private const int Named = 3;
        private static bool _failed;

        private static float RadiusNow
        {
            // The setting is clamped to 0–50 m before CompanionPrefs adjusts it; 0 disables the
            // key.
            get { return Radius == null ? 0f : CompanionPrefs.LeadRadius(Mathf.Clamp(Radius.Value, 0f, 50f)); }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "Update")]
        private static void LeadKey(Player __instance)
        {
            if (__instance != Player.m_localPlayer || RadiusNow <= 0f || Key == null
                || Key.Value.MainKey == KeyCode.None || !Shortcuts.Down(Key.Value)) return;
            // Typing in a text box, an open UI or a dead player ignores the key.
            if (Ui.Busy() || (TextInput.instance != null && TextInput.IsVisible()) || __instance.IsDead()) return;
            try
            {
                Lead(__instance);
            }
            catch (Exception ex)
            {
                // Only the first failure is logged, and later ones are silently swallowed.
                if (_failed) return;
                _failed = true;
                Plugin.Log.LogError("Leading tames tripped up. The game carries on, and this is only logged once. " + ex);
            }
        }

        private static void Lead(Player player)
        {
            string me = player.GetPlayerName();
            var mine = new List<Tameable>();
            var free = new List<Tameable>();
            float reach = RadiusNow;
            foreach (Character body in Character.GetAllCharacters())
            {
                // Companions are left out here and handled elsewhere.
                if (body == null || body.IsPlayer() || body.IsDead() || !body.IsTamed() || CompanionFight.IsCompanion(body)) continue;
                if (Vector3.Distance(body.transform.position, player.transform.position) > reach) continue;
                var tame = body.GetComponent<Tameable>();
                var ai = body.GetComponent<MonsterAI>();
                var view = body.GetComponent<ZNetView>();
                if (tame == null || ai == null || view == null || !view.IsValid()) continue;
                if (!CanLead(tame)) continue;
                // Tames inside a ward the player cannot access are skipped.
                if (!PrivateArea.CheckAccess(body.transform.position, 0f, false, false)) continue;
                string following = view.GetZDO().GetString(ZDOVars.s_follow, "");
                // A tame counts as this player's if its AI follows this player's object or its ZDO
                // follow entry holds this player's name. It counts as free only when both are
                // empty; tames following someone else fit neither list.
                if (ai.GetFollowTarget() == player.gameObject || following == me) mine.Add(tame);
                else if (string.IsNullOrEmpty(following) && ai.GetFollowTarget() == null) free.Add(tame);
            }
            if (mine.Count == 0 && free.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("lead_none"));
                return;
            }
            // Free tames take precedence. Followers are commanded only when no free tame is in
            // reach, which picks the stay wording over the follow wording.
            bool ownedByMe = free.Count == 0;
            List<Tameable> who = ownedByMe ? mine : free;
            foreach (Tameable tame in who) tame.Command(player, false);
            List<string> names = who.Select(t => t.GetHoverName()).Distinct().ToList();
            string shown = string.Join(", ", names.Take(Named));
            // For example, five distinct names show the first three plus a note of 2 more.
            if (names.Count > Named) shown = Loc.T("qs_more", shown, names.Count - Named);
            player.Message(MessageHud.MessageType.Center,
                Loc.Plural(ownedByMe ? "lead_stay" : "lead_follow", who.Count) + "\n" + shown);
        }

        /// <summary>
        /// Tames the game marks commandable qualify, and so do any TamePatches applies to.
        /// </summary>
        private static bool CanLead(Tameable tame)
        {
            if (tame.m_commandable) return true;
            return TamePatches.Applies(tame);
        }
    }
}
