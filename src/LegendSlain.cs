using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Kills of creatures that another machine looks after. The blow that
    /// finishes such a creature lands on the machine that owns it, so the
    /// player who struck it never sees it die on their own machine.
    ///
    /// So the owner sends the kill to the attacker's machine, and whatever
    /// waits there for that victim is answered. A message that cannot be sent,
    /// or that no one waits for, is no different from the unchanged game.
    /// </summary>
    [HarmonyPatch]
    internal static class LegendSlain
    {
        // The ZRot for a kill, named after what the game's own RPCs read like.
        internal const string Call = "MP_LegendSlain";

        // How long an answer waits for its kill. Most arrive in a frame or two,
        // but a busy frame, a lag spike or a slow connection delays a message
        // without losing it. Long enough to ride out a stall. A lost answer
        // keeps its slot until this runs out, so nothing piles up behind one
        // that never came.
        private const float Wait = 6f;
        /// <summary>
        /// At most this many answers wait at once; when full, the oldest added is dropped to make
        /// room for the newest.
        /// </summary>
        private const int Most = 256;

        /// <summary>
        /// One answer waiting for a kill: the victim it waits for, the key that tells two waits on
        /// that victim apart, and the moment it runs out.
        /// </summary>
        private sealed class Pending
        {
            internal ZDOID Victim;
            internal string Key;
            /// <summary>
            /// Kept so the answer still has a creature to hand on when the victim can no longer be
            /// found on this machine.
            /// </summary>
            internal Character Who;
            internal float Until;
            internal System.Action<Character, Vector3> Then;
        }

        private static readonly System.Collections.Generic.List<Pending> Waiting =
            new System.Collections.Generic.List<Pending>();

        private static bool _registered;

        /// <summary>
        /// Counters of kills heard, sent, answered and answered at once; the code here only ever
        /// counts them up.
        /// </summary>
        internal static int Heard;
        internal static int Sent;
        internal static int Answered;
        internal static int Inline;

        /// <summary>
        /// Either test counts, so a creature whose health has reached zero is dead here before the
        /// game marks it so.
        /// </summary>
        internal static bool Dead(Character who) =>
            who != null && (who.GetHealth() <= 0f || who.IsDead());

        /// <summary>
        /// Runs <paramref name="then"/> for a kill: at once when the creature is
        /// already dead, and otherwise, when another machine owns it, once that
        /// machine sends word of its death.
        ///
        /// A new wait for the same victim and key replaces the earlier one, and
        /// waits that have run out are dropped.
        /// </summary>
        internal static void When(Character who, string key,
            System.Action<Character, Vector3> then)
        {
            if (who == null || then == null) { return; }
            if (Dead(who))
            {
                Inline++;
                Run(then, who, who.transform.position);
                return;
            }

            ZNetView view = who.GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            // A creature this machine owns dies here, where the unchanged game already sees the
            // kill, so nothing waits for it.
            if (zdo == null || view.IsOwner()) { return; }

            ZDOID victim = zdo.m_uid;
            float now = Time.time;
            // Walked from the end so removing an entry does not skip the one after it.
            for (int i = Waiting.Count - 1; i >= 0; i--)
                if (Waiting[i].Until < now || (Waiting[i].Victim == victim && Waiting[i].Key == key))
                    Waiting.RemoveAt(i);
            // Index 0 is the oldest added, since new waits are always appended.
            if (Waiting.Count >= Most) { Waiting.RemoveAt(0); }

            Waiting.Add(new Pending
            {
                Victim = victim,
                Key = key,
                Who = who,
                Until = now + Wait,
                Then = then,
            });
        }

        // One answer, given without letting one of its listeners end another's.
        private static void Run(System.Action<Character, Vector3> then, Character who, Vector3 at)
        {
            try { then(who, at); }
            catch (System.Exception ex)
            {
                Plugin.Detail("Supporter legendaries: a kill could not be answered (" + ex.Message + ").");
            }
        }

        // Registered once the game has its routed connection, which is after the
        // titles have loaded and before the first world.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Game), "Start")]
        private static void Register()
        {
            if (ZRoutedRpc.instance == null) { return; }
            try
            {
                ZRoutedRpc.instance.Register<ZDOID, Vector3>(Call, Slain);
                _registered = true;
            }
            catch (System.Exception ex)
            {
                _registered = false;
                Plugin.Log.LogWarning("Supporter legendaries: kills on creatures another game "
                    + "looks after will not reach your legendary this session: " + ex.Message);
            }
        }

        // Nothing waits for an answer across a server coming and going: message
        // ids are counted from zero again, and an answer that did arrive before
        // would attach to a kill of the next server with the same id.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        private static void Forget()
        {
            Waiting.Clear();
            _registered = false;
        }

        // The one stroke that counts: a foe that is not a player and still
        // stands before the blow lands.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static void Before(Character __instance, out bool __state) =>
            __state = __instance != null && !__instance.IsPlayer()
                && __instance.GetHealth() > 0f;

        // Shipped to the machine that owns the attacker rather than broadcast,
        // and only when the foe fell on this machine, which owns it. The message
        // carries the victim, so the answers waiting for it can be found.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static void After(Character __instance, HitData hit, bool __state)
        {
            try
            {
            // Only a blow that took a standing foe to zero health counts, so a hit on a creature
            // already dead sends nothing.
            if (!__state || hit == null || __instance == null || hit.m_attacker.IsNone()
                || ZRoutedRpc.instance == null || ZDOMan.instance == null
                || __instance.GetHealth() > 0f) { return; }

            ZNetView view = __instance.GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null || !view.IsOwner()) { return; }

            Player local = Player.m_localPlayer;
            // The local player's own kill is seen here already.
            if (local != null && hit.m_attacker == local.GetZDOID()) { return; }

            ZDO attacker = ZDOMan.instance.GetZDO(hit.m_attacker);
            // An attacker with no player id is not a player, so creatures killing creatures are
            // never sent.
            if (attacker == null || attacker.GetLong(ZDOVars.s_playerID, 0L) == 0L) { return; }

            long target = attacker.GetOwner();
            // Owner 0 means no machine owns the attacker; our own session means the kill is
            // already local.
            if (target == 0L || target == ZDOMan.GetSessionID()) { return; }

            Sent++;
            ZRoutedRpc.instance.InvokeRoutedRPC(target, Call,
                new object[] { zdo.m_uid, __instance.transform.position });
            }
            catch (System.Exception ex)
            {
                Plugin.Detail("Supporter legendaries: a kill could not be sent to its player (" + ex.Message + ").");
            }
        }

        // The far end of a kill: every answer still waiting for its victim is
        // given, and those that have run out are dropped on the way.
        private static void Slain(long sender, ZDOID victim, Vector3 at)
        {
            Heard++;
            // Nothing waits, so the lookup of the victim is skipped.
            if (Waiting.Count == 0) { return; }

            Character who = null;
            GameObject made = ZNetScene.instance != null
                ? ZNetScene.instance.FindInstance(victim) : null;
            // The creature as this machine still has it; when it is gone, each answer falls back
            // to the one it was given.
            if (made != null) { who = made.GetComponent<Character>(); }

            float now = Time.time;
            System.Collections.Generic.List<Pending> done = null;
            for (int i = Waiting.Count - 1; i >= 0; i--)
            {
                Pending pending = Waiting[i];
                // Runs out are dropped here too, so a stale wait on a reused id is never answered.
                if (pending.Until < now) { Waiting.RemoveAt(i); continue; }
                if (pending.Victim != victim) { continue; }
                Waiting.RemoveAt(i);
                (done ?? (done = new System.Collections.Generic.List<Pending>())).Add(pending);
            }
            if (done == null) { return; }

            // Answers were gathered newest first, so walking back gives them in the order they
            // were added.
            for (int i = done.Count - 1; i >= 0; i--)
            {
                Answered++;
                Run(done[i].Then, who != null ? who : done[i].Who, at);
            }
        }

        // Whether the routed message was registered this session.
        internal static bool Ready => _registered;
    }
}
