// Tips Hugin brings once: a text given to the game's raven under its own key, not given again once the player has heard it.
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class BossHugin
    {
        private const float LookEvery = 2f;

        // What was given this session and not yet heard, to give it again should the raven's list lose it first.
        private static readonly Dictionary<string, Raven.RavenText> Given = new Dictionary<string, Raven.RavenText>();
        private static float _next;

        // True when Hugin has the tip to bring (given now or already waiting); false when it was heard before or there is no player.
        internal static bool Show(Player player, string key, string body, string label, string topic)
        {
            if (player == null || player != Player.m_localPlayer || string.IsNullOrEmpty(key) || player.HaveSeenTutorial(key))
            {
                return false;
            }
            Raven.AddTempText(key, topic ?? "", body ?? "", label ?? "", false);
            Given[key] = new Raven.RavenText { m_key = key, m_topic = topic ?? "", m_text = body ?? "", m_label = label ?? "", m_munin = false };
            return true;
        }

        internal static void Tick()
        {
            if (Given.Count == 0 || Time.time < _next)
            {
                return;
            }
            _next = Time.time + LookEvery;
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            List<string> heard = new List<string>();
            foreach (KeyValuePair<string, Raven.RavenText> tip in Given)
            {
                if (player.HaveSeenTutorial(tip.Key))
                {
                    heard.Add(tip.Key);
                    continue;
                }
                Raven.RavenText text = tip.Value;
                Raven.AddTempText(text.m_key, text.m_topic, text.m_text, text.m_label, text.m_munin);
            }
            foreach (string key in heard)
            {
                Given.Remove(key);
            }
        }

        internal static void Reset()
        {
            Given.Clear();
            _next = 0f;
        }
    }
}
