using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The game shows one "New item unlocked" pop up per unlock, and kills the one already on the
    /// screen to make room for the next. Eat six things and six pop up in a few seconds.
    ///
    /// This collects whatever lands within a moment of the last, and hands the same pop up to
    /// MessageHud a single time, in the game's own colours and sound, with all of the names in it,
    /// how many more there were when there are too many to fit.
    /// </summary>
    [HarmonyPatch]
    internal static class UnlockPopups
    {
        internal const string BundleMode = "Bundle together";

        /// <summary>Said again this close to the last one and it joins the bundle instead of taking the screen.</summary>
        private const float Quiet = 1.5f;

        /// <summary>
        /// The longest any unlock ever waits, counted from the first one in the bundle.
        /// </summary>
        private const float Longest = 6f;
        private const int NamesShown = 4;

        private static readonly List<Group> Waiting = new List<Group>();

        private static readonly Action<MessageHud, string> AddLog = SafeAccess.Call<Action<MessageHud, string>>(typeof(MessageHud), "AddLog");

        internal static int Bundled;
        internal static int WaitingCount => Waiting.Count;

        internal static PlayerOption<string> Mode;
        private static string Current { get { return Mode == null ? "" : Mode.Value ?? ""; } }

        internal static bool Hides(string topic)
        {
            string mode = Current;
            if (mode == "Hide all") return true;
            if (mode != "Hide build pieces") return false;
            return topic == "$msg_newpiece" || topic == "$msg_newstation" || topic == "$msg_newstation_level";
        }

        /// <summary>Counts each pop up the game shows, so a bundle can count as all of the unlocks it holds.</summary>
        private static readonly AccessTools.FieldRef<MessageHud, int> Count = SafeAccess.FieldRef<MessageHud, int>("m_unlockMsgCount");
        private static readonly AccessTools.FieldRef<MessageHud, List<string>> Log = SafeAccess.FieldRef<MessageHud, List<string>>("m_messageLog");

        private static float _last;
        private static float _first;
        private static bool _passing;

        [HarmonyPatch(typeof(MessageHud), nameof(MessageHud.QueueUnlockMsg))]
        [HarmonyPrefix]
        private static bool BeforeQueue(MessageHud __instance, Sprite icon, string topic, string description)
        {
            if (Hides(topic)) return false;
            // _passing is set while Flush re-sends bundles, so those calls reach the game instead
            // of being caught again.
            if (_passing || Current != BundleMode || __instance == null || AddLog == null || Count == null) return true;

            try
            {
                Group group = null;
                foreach (Group one in Waiting)
                {
                    // Unlocks are grouped by topic, so items and pieces that arrive together
                    // become separate pop-ups.
                    if (one.Topic == topic) { group = one; break; }
                }
                if (group == null)
                {
                    group = new Group { Topic = topic, Icon = icon };
                    Waiting.Add(group);
                }
                group.Names.Add(description ?? "");
                // The bundle's clock starts only with the first unlock after the queue was empty.
                if (Waiting.Count == 1 && group.Names.Count == 1) _first = Time.unscaledTime;
                _last = Time.unscaledTime;
                // The message log still gets one line per unlock, even though the pop-up waits.
                AddLog(__instance, topic + ": " + description);
                // false skips the game's own pop-up for this unlock.
                return false;
            }
            catch (Exception error)
            {
                Plugin.Log.LogWarning("New unlock pop ups could not bundle a pop up, so it shows on its own: " + error.Message);
                return true;
            }
        }

        [HarmonyPatch(typeof(MessageHud), "Update")]
        [HarmonyPostfix]
        private static void SendBundles(MessageHud __instance)
        {
            if (Waiting.Count == 0 || __instance == null) return;
            float now = Time.unscaledTime;
            // The queue is sent after Quiet seconds pass without a new unlock, after Longest
            // seconds from the first one, or at once when the mode is no longer bundling.
            if (now - _last < Quiet && now - _first < Longest && Current == BundleMode) return;
            Flush(__instance);
        }

        internal static void Flush(MessageHud hud)
        {
            // The queue is copied and cleared first, so anything queued during the loop starts a
            // new bundle.
            List<Group> waiting = new List<Group>(Waiting);
            Waiting.Clear();
            _passing = true;
            try
            {
                foreach (Group group in waiting)
                {
                    List<string> log = Log != null ? Log(hud) : null;
                    int before = log != null ? log.Count : 0;
                    bool single = group.Names.Count == 1;
                    hud.QueueUnlockMsg(group.Icon, single ? group.Topic : Title(group), single ? group.Names[0] : Names(group.Names));
                    // Drops the log line the game added for the combined pop-up, since each unlock
                    // was already logged on arrival.
                    if (log != null && log.Count > before) log.RemoveAt(log.Count - 1);
                    if (!single)
                    {
                        Bundled += group.Names.Count;
                        // The game counted the bundle as one pop-up. This adds the rest, so 5
                        // names raise the count by 4 more.
                        if (Count != null) Count(hud) += group.Names.Count - 1;
                    }
                }
            }
            catch (Exception error)
            {
                Plugin.Log.LogWarning("New unlock pop ups could not show a bundle: " + error.Message);
            }
            finally { _passing = false; }
        }

        private static string Words(string text)
        {
            return Localization.instance == null || string.IsNullOrEmpty(text) ? text ?? "" : Localization.instance.Localize(text);
        }

        internal static string Title(Group group) { return Loc.T("rest_unlock_bundle_title", Words(group.Topic), group.Names.Count); }
        internal static string Names(List<string> names)
        {
            var shown = new List<string>();
            for (int i = 0; i < names.Count && i < NamesShown; i++) shown.Add(Words(names[i]));
            string list = string.Join(", ", shown.ToArray());
            // For example, 7 names show the first 4 and "3 more".
            return names.Count <= NamesShown ? list : Loc.T("rest_unlock_bundle_more", list, names.Count - NamesShown);
        }

        internal sealed class Group
        {
            public string Topic;
            public Sprite Icon;
            public readonly List<string> Names = new List<string>();
        }
    }
}
