using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// A wild character that kills a player, a tame or a companion earns a star.
    /// </summary>
    internal static class WildStars
    {
        /// <summary>Whether the wild count is taking part, set on every peer from the config.</summary>
        internal static Synced<bool> Enabled;

        /// <summary>The RPC a kill travels to the killer's owner on, with the killer.</summary>
        internal const string KillRpc = "MP_WildStarKill";

        /// <summary>The RPC whose owner writes a new star back, with the killer and its level.</summary>
        internal const string StarRpc = "MP_WildStarUp";

        /// <summary>
        /// How close a player has to be for the earning to reach their chat.
        /// </summary>
        internal const float Reach = 40f;

        /// <summary>The hit that last struck a character.</summary>
        private static readonly AccessTools.FieldRef<Character, HitData> LastHit =
            SafeAccess.FieldRef<Character, HitData>("m_lastHit");

        /// <summary>A character's level, written directly.</summary>
        private static readonly AccessTools.FieldRef<Character, int> LevelOf =
            SafeAccess.FieldRef<Character, int>("m_level");

        /// <summary>Whether the wild count is on.</summary>
        internal static bool On { get { return Enabled != null && Enabled.Value; } }

        /// <summary>
        /// Whether a character earns toward a star on a kill. Excluded: players,
        /// tames, bosses, the dead, companions, characters that destroy themselves
        /// after a time, and any without a net view.
        /// </summary>
        internal static bool Wild(Character character)
        {
            // Each exclusion is tested again at the owner before raising, because the killer may
            // have been tamed or killed since the kill was sent.
            return character != null && !character.IsPlayer() && !character.IsTamed()
                && !character.IsBoss() && !character.IsDead()
                && !CompanionFight.IsCompanion(character)
                && character.GetComponent<CharacterTimedDestruction>() == null
                && character.GetComponent<ZNetView>() != null;
        }

        /// <summary>
        /// Whether a victim is one a star is earned toward — a player, a tame or a
        /// companion, but none that destroys itself after a time.
        /// </summary>
        internal static bool Counts(Character victim)
        {
            // Timed-destruction victims are left out, so kills of short-lived summons earn
            // nothing.
            if (victim == null || victim.GetComponent<CharacterTimedDestruction>() != null)
                return false;
            return victim.IsPlayer() || victim.IsTamed() || CompanionFight.IsCompanion(victim);
        }

        /// <summary>
        /// Wires the kill and levelling RPCs to this machine, once the game exists
        /// to register on.
        /// </summary>
        internal static void Register()
        {
            ZRoutedRpc routed = ZRoutedRpc.instance;
            // Registration is skipped when no routed RPC exists yet; Game.Start calls it again for
            // each world.
            if (routed == null) return;
            routed.Register<ZDOID>(KillRpc, Heard);
            routed.Register<ZDOID, int>(StarRpc, Shown);
        }

        /// <summary>
        /// Settles one kill on the victim's owner: the last hit names the killer,
        /// and a wild killer is credited.
        /// </summary>
        internal static void Died(Character victim)
        {
            if (!On || victim == null || ZNetScene.instance == null || !Counts(victim)) return;

            ZNetView self = victim.GetComponent<ZNetView>();
            // Only the victim's owner settles the death, so a kill is credited once rather than
            // once per peer.
            if (self == null || !self.IsValid() || !self.IsOwner()) return;

            HitData hit = LastHit != null ? LastHit(victim) : null;
            if (hit == null || hit.m_attacker.IsNone()) return;

            Character killer = Find(hit.m_attacker);
            // Self-kills and non-wild killers earn nothing, and a killer this peer has not loaded
            // is dropped.
            if (killer == null || killer == victim || !Wild(killer)) return;

            Credit(killer);
        }

        /// <summary>
        /// Raises the killer here when this machine owns it, or sends the kill to
        /// the machine that does.
        /// </summary>
        internal static void Credit(Character killer)
        {
            ZNetView view = killer != null ? killer.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid()) return;
            if (view.IsOwner()) { Raise(killer, view); return; }

            // An owner of 0 means no peer holds the killer, so the kill is dropped rather than
            // sent.
            long owner = view.GetZDO().GetOwner();
            if (owner != 0 && ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(
                    owner, KillRpc, new object[] { view.GetZDO().m_uid });
        }

        /// <summary>
        /// The character a netview id is held by, wherever this peer knows it — only
        /// what is near enough to exist here.
        /// </summary>
        private static Character Find(ZDOID id)
        {
            if (id.IsNone() || ZNetScene.instance == null) return null;
            GameObject holder = ZNetScene.instance.FindInstance(id);
            return holder != null ? holder.GetComponent<Character>() : null;
        }

        /// <summary>
        /// A kill coming home to its killer's owner. Checked again here, because the
        /// message carries only where to look, not what should be believed of it.
        /// </summary>
        private static void Heard(long sender, ZDOID id)
        {
            try
            {
                Character killer = Find(id);
                ZNetView view = killer != null ? killer.GetComponent<ZNetView>() : null;
                if (!On || view == null || !view.IsValid() || !view.IsOwner()
                    || !Wild(killer)) return;
                Raise(killer, view);
            }
            catch (System.Exception ex) { Tell("kill", ex); }
        }

        /// <summary>
        /// One level more for a wild character, at the owner's end, and the new level
        /// sent to <see cref="Shown"/> everywhere.
        /// </summary>
        private static void Raise(Character killer, ZNetView view)
        {
            // A level below 1 is treated as 1, so the star count never starts from zero.
            int level = Mathf.Max(1, killer.GetLevel());
            // Raising stops once the level no longer earns, which bounds how high a wild character
            // can climb.
            if (!TameStarsMath.Earns(level) || !Wild(killer)) return;
            int star = level + 1;

            // The worn fraction of health carries over to the fuller health of the
            // new level.
            float health = killer.GetMaxHealth();
            // The health fraction is taken before SetLevel raises max health. For example, 50 of
            // 200 is 0.25, which becomes 75 if the new maximum is 300.
            float fraction = health > 0f ? Mathf.Clamp01(killer.GetHealth() / health) : 1f;
            killer.SetLevel(star);
            killer.SetHealth(killer.GetMaxHealth() * fraction);

            Plugin.Log.LogInfo("Wild stars: " + Utils.GetPrefabName(killer.gameObject)
                + " earned star " + TameStarsMath.Stars(star) + " from a kill.");
            // Target 0 sends the new level to every peer, and the owner gets it as well, so the
            // owner's chat line also comes from Shown.
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(
                    0L, StarRpc, new object[] { view.GetZDO().m_uid, star });
        }

        /// <summary>
        /// A new level arrived. The level is written here when it is news, the
        /// effect stages are tidied, and nearby players are told.
        /// </summary>
        private static void Shown(long sender, ZDOID id, int level)
        {
            try
            {
                Character killer = Find(id);
                // Levels outside 1 to 3 are dropped, so a stray message cannot set an arbitrary
                // level.
                if (killer == null || killer.IsDead() || level < 1 || level > 3) return;
                if (killer.GetLevel() != level && LevelOf != null)
                { LevelOf(killer) = level; killer.m_onLevelSet?.Invoke(level); }
                Tidy(killer, level);
                Tell(killer, level);
            }
            catch (System.Exception ex) { Tell("star", ex); }
        }

        /// <summary>
        /// Drops the effect stages left on that do not belong to the new level.
        /// </summary>
        private static void Tidy(Character killer, int level)
        {
            foreach (LevelEffects effects in killer.GetComponentsInChildren<LevelEffects>(true))
            {
                if (effects == null || effects.m_levelSetups == null) continue;
                // Level 2 uses setup 0, and level 1 gives -1, so every stage is switched off.
                int stage = level - 2; // setup index of the new level
                GameObject keep = stage >= 0 && stage < effects.m_levelSetups.Count
                    ? effects.m_levelSetups[stage].m_enableObject : null;
                for (int i = 0; i < effects.m_levelSetups.Count; i++)
                {
                    GameObject go = effects.m_levelSetups[i].m_enableObject;
                    // The kept object is compared by reference as well, because one object may be
                    // shared by more than one setup.
                    if (i != stage && go != null && !ReferenceEquals(go, keep) && go.activeSelf)
                        go.SetActive(false);
                }
            }
        }

        /// <summary>
        /// A line naming the character and its new star, to whoever is beside it.
        /// </summary>
        private static void Tell(Character killer, int level)
        {
            Player local = Player.m_localPlayer;
            // Only the local player within Reach, 40 m, sees the line.
            if (local == null || Vector3.Distance(local.transform.position,
                killer.transform.position) > Reach) return;

            string name = Localization.instance != null
                ? Localization.instance.Localize(killer.m_name) : killer.m_name;
            local.Message(MessageHud.MessageType.TopLeft,
                Loc.T(TameStarsMath.Stars(level) >= 2 ? "wildstars_second" : "wildstars_first", name));
        }

        /// <summary>
        /// Logs a failed message once per place.
        /// </summary>
        private static void Tell(string where, System.Exception ex)
        {
            // Set.Add is true only the first time a key is seen, so each key logs once for the
            // whole session.
            if (Warned.Add(where))
                Plugin.Log.LogWarning("Wild stars tripped on a " + where
                    + " message and skipped it. The game carries on, and this is only logged once. "
                    + ex.Message);
        }

        /// <summary>The places a failure has already been logged for.</summary>
        private static readonly System.Collections.Generic.HashSet<string> Warned =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
    }

    /// <summary>The routed-RPC wiring, and the death handoff that feeds it.</summary>
    [HarmonyPatch]
    internal static class WildStarsPatches
    {
        /// <summary>Wires the RPCs up once the game has its routed-RPC to hook onto.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Game), "Start")]
        private static void Listen()
        {
            try { WildStars.Register(); }
            catch (System.Exception ex) { Plugin.Log.LogWarning("Wild stars could not listen for kills: " + ex.Message); }
        }

        /// <summary>
        /// Settles a character's death before the game handles it.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static void Fell(Character __instance)
        {
            // Checked before the try so that when the feature is off a death costs nothing.
            if (!WildStars.On) return;
            try { WildStars.Died(__instance); }
            catch (System.Exception ex) { Plugin.Log.LogDebug("Wild stars tame kill: " + ex.Message); }
        }

        /// <summary>
        /// Settles a player's death, which runs under the player's own OnDeath.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "OnDeath", new System.Type[] { })]
        private static void PlayerFell(Player __instance)
        {
            if (!WildStars.On) return;
            try { WildStars.Died(__instance); }
            catch (System.Exception ex) { Plugin.Log.LogDebug("Wild stars player kill: " + ex.Message); }
        }
    }
}
