using System;
using UnityEngine;

namespace CysaRa.Api
{
    /// <summary>
    /// The feed an add-on reads the saga from: felled bosses, earned deeds and
    /// their event, finished bounties and their event, and every tally kept under
    /// a name. Reads need a local player; the events fire wherever the mod runs.
    /// </summary>
    public static class SagaApi
    {
        private const string KeyStart = "defeated_";
        /// <summary>
        /// The router the RPC was registered on, compared by reference to spot a new session.
        /// </summary>
        private static ZRoutedRpc _router;

        /// <summary>
        /// The RPC a replay boss falling travels on. ZRoutedRpc keys an RPC by its
        /// name, so an unprefixed name would collide with any game or mod RPC that
        /// already uses it.
        /// </summary>
        internal const string FelledRpc = "CysaRa_ReplayFelled";

        public static bool BookOn => Content.SagaBook.On;
        public static bool DeedsOn => Content.SagaDeeds.On;
        public static bool BountiesOn => Content.SagaBounties.On;
        public static event Action<string> DeedEarned;
        public static event Action<string, int> BountyDone;
        public static event Action<string> ReplayBossFelled;

        /// <summary>How many deeds the local player has earned so far.</summary>
        public static int DeedsEarned(Player player)
            => Local(player) ? Content.SagaDeeds.EarnedCount : 0;

        /// <summary>
        /// True when the local player has earned this deed.
        /// </summary>
        public static bool HasDeed(string id)
            => !string.IsNullOrEmpty(id) && Player.m_localPlayer != null && Content.SagaDeeds.Has(id);

        /// <summary>
        /// How many bounties the local player has finished: the larger of the kept
        /// tally and the finished entries in the bounty history.
        /// </summary>
        public static int BountiesDone(Player player)
        {
            if (!Local(player)) return 0;
            // The kept tally and the history can disagree, so the larger one wins.
            long raised = Content.SagaRecord.Count("bounties");
            int kept = 0;
            foreach (var entry in Content.SagaBounties.History(player)) if (entry.Value == "done") kept++;
            // A tally above int.MaxValue is capped, not wrapped to a negative.
            return (int)Math.Min(int.MaxValue, Math.Max(raised, kept));
        }

        /// <summary>
        /// The tally kept under a name, or 0 for an empty name.
        /// </summary>
        public static long Tally(string name) => string.IsNullOrEmpty(name) ? 0 : Content.SagaRecord.Count(name);

        /// <summary>True once the world carries the felled-boss key, given with or without its prefix.</summary>
        public static bool BossFelled(string bossKey)
        {
            if (string.IsNullOrEmpty(bossKey) || ZoneSystem.instance == null) return false;
            // The prefix test ignores case, and the key is lowered before the lookup, so
            // "Defeated_Eikthyr" and "eikthyr" both find defeated_eikthyr.
            string key = bossKey.StartsWith(KeyStart, StringComparison.OrdinalIgnoreCase) ? bossKey : KeyStart + bossKey;
            // A failed lookup reads as not felled.
            try { return ZoneSystem.instance.GetGlobalKey(key.ToLowerInvariant()); }
            catch (Exception) { return false; }
        }

        /// <summary>The latest boss key the world carries, walking the fights in game order, or empty when none is kept.</summary>
        public static string HighestBossFelled()
        {
            // Walks from the last fight back, so the first key found is the latest in game order.
            for (int i = Bosses.Length - 1; i >= 0; i--) if (BossFelled(Bosses[i])) return Bosses[i];
            return "";
        }

        /// <summary>
        /// Kept in the game's boss order; HighestBossFelled depends on it.
        /// </summary>
        private static readonly string[] Bosses =
        {
            "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon",
            "defeated_goblinking", "defeated_queen", "defeated_fader"
        };

        private static bool Local(Player player) => player != null && player == Player.m_localPlayer;

        internal static void RaiseDeed(string id)
        {
            var handlers = DeedEarned;
            if (handlers == null) return;
            foreach (Action<string> one in handlers.GetInvocationList())
                try { one(id); } catch (Exception ex) { MidgardApi.Tripped("a deed being earned", ex); }
        }

        internal static void RaiseBounty(string id, int tier)
        {
            var handlers = BountyDone;
            if (handlers == null) return;
            foreach (Action<string, int> one in handlers.GetInvocationList())
                try { one(id, tier); } catch (Exception ex) { MidgardApi.Tripped("a bounty being done", ex); }
        }

        /// <summary>
        /// A replay boss falling. The death is shared with every player through the
        /// routed RPC when it is registered, and heard here alone otherwise.
        /// </summary>
        internal static void Died(Character who)
        {
            // Players are skipped, as is any character that is not a replay boss.
            if (who == null || who.IsPlayer()) return;
            string prefab = Utils.GetPrefabName(who.gameObject);
            if (!Content.ReplayAltars.IsReplayBoss(prefab)) return;
            Vector3 at = who.transform.position;
            // Without the router this session registered on, the death is heard here alone.
            ZRoutedRpc router = ZRoutedRpc.instance;
            if (router == null || router != _router) { Heard(0, prefab, at); return; }
            // Target 0 sends to everyone, this machine included, so the death is not raised twice
            // here.
            router.InvokeRoutedRPC(0, FelledRpc, prefab, at);
        }

        /// <summary>
        /// Registers the RPC on the current router, once per router. The router
        /// remembered here is the one registered, not merely the one currently live.
        /// </summary>
        internal static void Listen()
        {
            ZRoutedRpc router = ZRoutedRpc.instance;
            // Already registered on this router, so it is never registered twice.
            if (router == null || router == _router) return;
            try
            {
                router.Register<string, Vector3>(FelledRpc, Heard);
                // Remembered only once registration succeeded, so a failure is tried again on the
                // next call.
                _router = router;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("A replay boss falling could not be shared with other players this session, "
                    + "so only the player who owns the boss counts it. " + ex.Message);
            }
        }

        // The fall is raised only when the altars count it near the local player.
        private static void Heard(long sender, string boss, Vector3 at)
        {
            // A null local player is handed to FelledNear as it stands.
            if (ReplayBossFelled != null && Content.ReplayAltars.FelledNear(boss, at, Player.m_localPlayer)) RaiseFelled(boss);
        }

        private static void RaiseFelled(string boss)
        {
            var handlers = ReplayBossFelled;
            if (handlers == null) return;
            foreach (Action<string> one in handlers.GetInvocationList())
                try { one(boss); } catch (Exception ex) { MidgardApi.Tripped("a replay boss falling", ex); }
        }
    }
}
