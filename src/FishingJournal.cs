// The fishing journal: the Saga Book's fishing page, every kind of fish with what the player has caught of it, opened from the plaque, the console or its own key.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class FishingJournal
    {
        /// <summary>Opens the Saga Book at its fishing page.</summary>
        internal static void Open()
        {
            SagaBook.Open('\0', Vector3.zero, "fishing");
        }

        /// <summary>The journal's own key opens it, fishing on or off, when no other window is up.</summary>
        internal static void Tick(Player player)
        {
            if (player == null || player != Player.m_localPlayer || Fishing.JournalKey == null) return;
            if (Shortcuts.Down(Fishing.JournalKey.Value) && !Ui.Busy() && !Ui.FullWindowOpen()) Open();
        }

        /// <summary>
        /// Every kind by home water, as the kinds list orders them: what was caught (how many, the biggest, on which
        /// day, how many perfect), and for one never caught only where and when it bites.
        /// </summary>
        internal static void Write(Player player, Action<string> heading, Action<string> line)
        {
            Dictionary<string, FishRecord> records = FishingRecords.Read(player);
            int caught = FishingKinds.All.Count(k => records.TryGetValue(k.Prefab, out FishRecord r) && r.Count > 0);
            heading(Loc.T("fish_journal_title"));
            line(Loc.T("fish_journal_line", caught, FishingKinds.All.Count));
            foreach (Heightmap.Biome biome in FishingKinds.BiomeOrder)
            {
                List<FishKind> kinds = FishingKinds.All.Where(k => k.Biome == biome).ToList();
                if (kinds.Count == 0) continue;
                heading(FishingKinds.BiomeWord(biome));
                foreach (FishKind kind in kinds)
                {
                    if (records.TryGetValue(kind.Prefab, out FishRecord record) && record.Count > 0)
                    {
                        string text = Loc.T("fish_journal_caught", FishingKinds.Name(kind), record.Count,
                            record.Kg.ToString("0.0", CultureInfo.InvariantCulture), record.Cm, record.Day);
                        if (record.Perfect > 0) text += "  " + Loc.T("fish_journal_perfect", record.Perfect);
                        line(text);
                    }
                    else
                    {
                        string where = FishingKinds.WhenWord(kind);
                        line("<color=#9A9187>" + Loc.T("fish_journal_unknown") + (where.Length > 0 ? " - " + where : "") + "</color>");
                    }
                }
            }
        }
    }
}
