/*
 * Runs one quick-stack pass that includes chests owned by other players, which must be asked
 * before items can go in. Begin opens a run, Ask sends a stack request over RPC and counts it as
 * pending, and the Answered prefix catches the matching response, stacks into the chest if access
 * was granted, then lowers the count. Report marks the run finished and shows a summary. It is
 * reached through Settle once nothing is pending, or through Tick once the three-second deadline
 * passes. The static _current run and the Asked map are shared across all these calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    [HarmonyPatch]
    internal static class QuickStackAsk
    {
        /// <summary>
        /// State for one pass: Pending counts requests not yet answered, Busy counts chests that
        /// refused or never answered, and Until is the deadline Tick checks.
        /// </summary>
        internal sealed class Run
        {
            public Player Player;
            public List<Container> Chests;
            public bool Hotbar;
            public int Pending;
            public int Busy;
            public float Until;
            public bool Reported;
            public bool Quiet;
            public readonly HashSet<Container> Used = new HashSet<Container>();
            public readonly Dictionary<string, int> Moved = new Dictionary<string, int>();

            /// <summary>
            /// Example: notes of 5 and then 3 for the same shared name leave Moved at 8 for that
            /// name, and Used holds the chest once because it is a set.
            /// </summary>
            public void Note(Container chest, string shared, int amount)
            {
                if (amount <= 0 || chest == null || string.IsNullOrEmpty(shared)) return;
                Used.Add(chest);
                int total;
                Moved.TryGetValue(shared, out total);
                Moved[shared] = total + amount;
            }
        }

        /// <summary>
        /// Seconds after Begin that Tick waits for answers before forcing a report.
        /// </summary>
        private const float Wait = 3f;
        /// <summary>
        /// How many item kinds are named before the rest collapse into a "more" count.
        /// </summary>
        private const int Named = 3;
        private static Run _current;
        /// <summary>
        /// Maps each asked chest to its run, so Answered can tell its own requests from anyone
        /// else's.
        /// </summary>
        private static readonly Dictionary<Container, Run> Asked = new Dictionary<Container, Run>();

        internal static Run Begin(Player player, List<Container> chests, bool hotbar)
        {
            // An earlier run that is still waiting is reported now, so its results still show once
            // _current is replaced.
            if (_current != null && !_current.Reported)
            {
                Report(_current);
            }
            // Drops entries whose chest was destroyed or whose run already reported, collecting
            // them into a list first so the dictionary is not changed while it is enumerated.
            foreach (var stale in Asked.Where(kv => kv.Key == null || kv.Value.Reported).Select(kv => kv.Key).ToList())
            {
                Asked.Remove(stale);
            }

            _current = new Run { Player = player, Chests = chests, Hotbar = hotbar, Until = Time.time + Wait };
            return _current;
        }

        internal static bool Remote(Container chest)
        {
            var view = chest != null ? chest.GetComponent<ZNetView>() : null;
            // True only when a valid view exists, this peer is not the owner, and the recorded
            // owner is non-zero and differs from this peer's UID.
            if (view == null || !view.IsValid() || view.IsOwner() || ZNet.instance == null) return false;

            long owner = view.GetZDO().GetOwner();
            return owner != 0L && owner != ZNet.GetUID();
        }

        internal static void Ask(Container chest, Run run)
        {
            var view = chest.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || Game.instance == null) return;

            // The chest is registered before the RPC goes out, so the response can find its run.
            Asked[chest] = run;
            run.Pending++;
            view.InvokeRPC("RPC_RequestStack", new object[] { Game.instance.GetPlayerProfile().GetPlayerID() });
        }

        internal static void Settle(Run run)
        {
            // A run with no requests outstanding, including one that never asked any, reports at
            // once.
            if (run.Pending <= 0) Report(run);
        }

        internal static void Tick()
        {
            var run = _current;
            if (run == null || run.Reported || Time.time < run.Until) return;

            // Chests still unanswered at the deadline are counted busy and forgotten, so a late
            // response is no longer found in Asked and goes to the game's own handler.
            foreach (var chest in Asked.Where(kv => kv.Value == run).Select(kv => kv.Key).ToList())
            {
                Asked.Remove(chest);
                run.Busy++;
            }
            run.Pending = 0;
            Report(run);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Container), "RPC_StackResponse")]
        [HarmonyPriority(Priority.First)]
        private static bool Answered(Container __instance, bool granted)
        {
            // Responses to requests this class did not make fall through to the original method.
            if (__instance == null || !Asked.TryGetValue(__instance, out var run))
            {
                return true;
            }

            Asked.Remove(__instance);
            // The entry is already removed, and returning false skips the original handler even
            // when the run has finished or belongs to someone else.
            if (run.Reported || run.Player == null || run.Player != Player.m_localPlayer) return false;

            try
            {
                if (granted && __instance.GetInventory() != null)
                {
                    SharedChests.RefreshFromWorld?.Invoke(__instance);
                    InventoryTools.StackHolding(run, __instance);
                    InventoryTools.StackHomes(run, new HashSet<Container> { __instance });
                }
                else
                {
                    // A refusal, or a chest without an inventory, counts as busy.
                    run.Busy++;
                }
            }
            catch (Exception e)
            {
                // The error is only logged, so Pending still drops below and the run can still
                // finish.
                Plugin.Log.LogWarning("Quick stack could not finish a chest another player handed over: " + e.Message);
            }

            run.Pending--;
            Settle(run);
            return false;
        }

        private static void Report(Run run)
        {
            // The run is marked and released as current before any early return, so Tick and Begin
            // stop treating it as open.
            run.Reported = true;
            if (ReferenceEquals(_current, run)) _current = null;

            Player player = run.Player;
            if (player == null || player != Player.m_localPlayer) return;

            int total = run.Moved.Values.Sum();
            // A quiet run that moved nothing stays silent.
            if (run.Quiet && total == 0) return;

            string text = total == 0
                ? Loc.T("rest_stack_none")
                : Loc.Plural("rest_stacked", run.Used.Count, total);

            if (total > 0)
            {
                // Kinds are listed largest first. With four kinds and Named at 3, the three
                // largest are listed and "qs_more" adds a count of 1.
                var kinds = run.Moved.OrderByDescending(kv => kv.Value)
                    .Select(kv => Loc.T("qs_item", Localized(kv.Key), kv.Value)).ToList();
                string named = string.Join(", ", kinds.Take(Named));
                if (kinds.Count > Named)
                {
                    named = Loc.T("qs_more", named, kinds.Count - Named);
                }
                text += "\n" + named;
            }

            if (run.Busy > 0)
            {
                text += "\n" + Loc.Plural("qs_busy", run.Busy);
            }

            if (total > 0 && InventoryGui.instance != null)
            {
                InventoryGui.instance.m_moveItemEffects.Create(
                    player.transform.position, Quaternion.identity, null, 1f);
            }

            // Quiet runs post only the item list in the top-left corner, without the chest count
            // or the busy note.
            if (run.Quiet)
            {
                player.Message(MessageHud.MessageType.TopLeft, Loc.T("orph_home_stacked", Listed(run)));
                return;
            }

            player.Message(MessageHud.MessageType.Center, text);
        }

        private static string Listed(Run run)
        {
            var kinds = run.Moved.OrderByDescending(kv => kv.Value)
                .Select(kv => Loc.T("qs_item", Localized(kv.Key), kv.Value)).ToList();
            string named = string.Join(", ", kinds.Take(Named));
            if (kinds.Count > Named)
            {
                named = Loc.T("qs_more", named, kinds.Count - Named);
            }

            return named;
        }

        private static string Localized(string shared)
        {
            // Without localization the raw shared name is shown.
            if (Localization.instance == null) return shared;
            return Localization.instance.Localize(shared);
        }
    }
}
