// Which waiting text a raven brings first: the game's own lessons before CysaRa's news (keys "mp_..."), which still comes when it
// waits alone; each raven only its own texts.
using System;
using System.Collections.Generic;

namespace CysaRa.Content
{
    internal static class HuginOrder
    {
        private const string Ours = "mp_";

        // The first of Munin's texts (munin) or Hugin's (not), a lesson of the game before any of ours; null when none waits.
        internal static Raven.RavenText First(List<Raven.RavenText> queue, bool munin)
        {
            if (queue == null)
            {
                return null;
            }
            Raven.RavenText news = null;
            foreach (Raven.RavenText text in queue)
            {
                if (text == null || text.m_munin != munin)
                {
                    continue;
                }
                if (text.m_key == null || !text.m_key.StartsWith(Ours, StringComparison.OrdinalIgnoreCase))
                {
                    return text;
                }
                if (news == null)
                {
                    news = text;
                }
            }
            return news;
        }

        // The game's own list of texts waiting for a raven.
        internal static List<Raven.RavenText> Queue()
        {
            return Raven.m_tempTexts;
        }
    }
}
