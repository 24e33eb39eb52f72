using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Your followers stop blocking you, for anyone who wants that.
    ///
    /// The local player's collider ignores the solid colliders of
    /// every character following them, and the collisions come back
    /// once a character stops following or the setting is turned off.
    /// </summary>
    [HarmonyPatch]
    internal static class FollowerPass
    {
        /// <summary>Off makes followers block you again.</summary>
        internal static Synced<bool> Enabled;

        internal static bool On { get { return Enabled != null && Enabled.Value; } }

        /// <summary>
        /// Whether a tamed creature or companion is following the player,
        /// either as its AI's follow target or by the player name stored
        /// in its world data.
        /// </summary>
        internal static bool Follows(Character character, Player player)
        {
            // A player is never counted as their own follower.
            if (character == null || player == null || character == player) return false;
            if (character.IsPlayer() || character.IsDead()) return false;
            if (!character.IsTamed() && !CompanionFight.IsCompanion(character)) return false;

            MonsterAI ai = character.GetBaseAI() as MonsterAI;
            // A matching follow target is enough; the stored name is checked only when it does not
            // match.
            if (ai != null && ai.GetFollowTarget() == player.gameObject) return true;

            ZNetView view = character.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return false;

            string follow = view.GetZDO().GetString(ZDOVars.s_follow, "");

            // An empty stored name never matches, even a player whose name is empty.
            return !string.IsNullOrEmpty(follow) && follow == player.GetPlayerName();
        }

        private static readonly Dictionary<int, Collider[]> Passing
            = new Dictionary<int, Collider[]>();

        private static readonly HashSet<int> Seen = new HashSet<int>();

        private static readonly List<int> Gone = new List<int>();

        private static Collider _mine;

        /// <summary>
        /// Twice a second is ample, and it spares a search of every
        /// character each frame.
        /// </summary>
        private const float Every = 0.5f;
        private static float _next;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "Update")]
        private static void Tick(Player __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer)
                return;
            // Runs at most every Every seconds, so a change shows up after up to half a second.
            if (Time.time < _next) return;

            _next = Time.time + Every;

            try { Pass(__instance); }
            catch (Exception ex)
            {
                if (!_failed)
                {
                    _failed = true;
                    Plugin.Log.LogWarning("Walk through your followers tripped up, so your followers block you again. The game carries on, and this is only logged once. " + ex.Message);
                }

                // After a failure every follower blocks again until the next tick succeeds.
                Release(__instance);
            }
        }

        private static bool _failed;

        private static void Pass(Player player)
        {
            Collider mine = player.GetCollider();
            if (!On || mine == null || player.IsDead())
            {
                Release(player);
                return;
            }

            // The player's collider has changed, so the old ignores are released first.
            if (mine != _mine) { Release(player); _mine = mine; }

            Seen.Clear();

            foreach (Character c in Character.GetAllCharacters())
            {
                if (!Follows(c, player)) continue;

                int id = c.GetInstanceID();
                Seen.Add(id);

                Collider[] solid;
                if (!Passing.TryGetValue(id, out solid))
                {
                    // Colliders are gathered once per follower and cached, so ones added to it
                    // later are not ignored.
                    solid = Solid(c);
                    Passing[id] = solid;
                }

                foreach (Collider other in solid)
                    if (other != null) Physics.IgnoreCollision(mine, other, true);
            }

            // Those no longer following get their collisions back.
            foreach (KeyValuePair<int, Collider[]> had in Passing)
                if (!Seen.Contains(had.Key)) Gone.Add(had.Key);

            foreach (int id in Gone)
            {
                Restore(Passing[id], player);
                Passing.Remove(id);
            }

            Gone.Clear();
        }

        /// <summary>
        /// Only the solid colliders; triggers are skipped.
        /// </summary>
        private static Collider[] Solid(Character character)
        {
            List<Collider> solid = new List<Collider>();
            Collider[] all = character.GetComponentsInChildren<Collider>(true);

            foreach (Collider c in all)
                if (c != null && !c.isTrigger) solid.Add(c);

            return solid.ToArray();
        }

        private static void Release(Player player)
        {
            // With nothing to restore, only the collider reference is cleared.
            if (Passing.Count == 0) { _mine = null; return; }

            foreach (Collider[] theirs in Passing.Values)
                Restore(theirs, player);

            Passing.Clear();
            _mine = null;
        }

        private static void Restore(Collider[] theirs, Player player)
        {
            // Without the collider the ignores were set against, nothing can be restored.
            if (_mine == null || theirs == null) return;

            // While attached to the follower, its colliders stay ignored.
            Transform attached = player != null && player.IsAttached()
                ? player.GetAttachPoint() : null;

            foreach (Collider other in theirs)
            {
                if (other == null) continue;
                // Collisions with the follower the player is attached to stay off, so riding it
                // does not push the player away.
                if (attached != null && attached.IsChildOf(other.transform.root))
                    continue;

                Physics.IgnoreCollision(_mine, other, false);
            }
        }
    }
}
