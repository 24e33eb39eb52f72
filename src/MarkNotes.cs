using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace CysaRa.Content
{
    // Short notes, in a smaller grey, under the marks on items and spells, and a page in
    // the journal with the marks of everything worn.
    [HarmonyPatch]
    internal static class MarkNotes
    {
        internal static PlayerOption<bool> Shown;

        private static bool _warned;

        // The codes that have been explained.
        private static readonly HashSet<string> Explained = new HashSet<string>
        {
            "ls", "crc", "crd", "opn", "bls", "frz", "chn", "brn", "sun", "eoh", "thn",
        };

        private const string Colour = "#a8a090";

        private static bool On { get { return Shown != null && Shown.Value; } }

        // A whole line in the one smaller grey, under the item's own text.
        private static void Note(StringBuilder text, string line)
        {
            // The size and colour tags close in reverse order, so the rich text stays nested.
            text.Append("\n<color=").Append(Colour).Append("><size=85%>  ").Append(line).Append("</size></color>");
        }

        // A whole number where the value is near one, else one decimal, always with a dot.
        private static string Number(float value)
        {
            // 2.97 shows as "3" and 2.94 as "2.9"; the invariant culture keeps the dot whatever
            // the machine's language.
            return Mathf.Abs(value - Mathf.Round(value)) < 0.05f
                ? Mathf.RoundToInt(value).ToString(CultureInfo.InvariantCulture)
                : value.ToString("0.#", CultureInfo.InvariantCulture);
        }

        internal static void Mark(StringBuilder text, string code)
        {
            if (!On || text == null || code == null)
            {
                return;
            }

            if (LootMarksWards.IsWard(code))
            {
                Note(text, Loc.T("marknote_lward"));
                return;
            }

            if (code == "hot")
            {
                // The number goes into the localised text as it stands.
                Note(text, Loc.T("marknote_lward_hot", 15));
                return;
            }

            // Codes without a text of their own get no note, rather than showing a missing key.
            if (!Explained.Contains(code))
            {
                return;
            }

            Note(text, Loc.T("marknote_" + code));
        }

        // A page of the worn items' marks, put in the journal's list each time it is built.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(TextsDialog), nameof(TextsDialog.UpdateTextsList))]
        private static void Journal(List<TextsDialog.TextInfo> ___m_texts)
        {
            // An exception here would break the journal list for the game, so it is caught and
            // only the page is left out.
            try
            {
                var player = Player.m_localPlayer;

                if (!On || ___m_texts == null || player == null)
                {
                    return;
                }

                var marks = new StringBuilder();
                foreach (var item in player.GetInventory().GetEquippedItems())
                {
                    LootRarity.MarkSheet(item, marks);
                }

                var page = new StringBuilder();
                page.Append(Loc.T(marks.Length > 0 ? "marknote_journal_intro" : "marknote_journal_none"));

                // If nothing worn has a mark, the intro is the whole page.
                if (marks.Length > 0)
                {
                    page.Append("\n\n").Append(marks);
                }

                // Goes in just under the first entry of the list.
                var at = Mathf.Min(1, ___m_texts.Count);
                ___m_texts.Insert(at, new TextsDialog.TextInfo(Loc.T("marknote_journal_title"), page.ToString()));
            }
            catch (Exception ex)
            {
                // The journal list is built again each time it opens, so the warning is written
                // once only.
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Log.LogWarning("The marks page in the journal tripped up and is left out. This is only logged once. " + ex.Message);
                }
            }
        }

        // A note under a spell's mark.
        internal static void Spell(StringBuilder text, int spell)
        {
            // Indexes 0 to 4 take an element from SpellElements and 5 is the ward note; anything
            // outside those gets no note.
            if (!On || text == null || spell < 0 || spell >= 6)
            {
                return;
            }

            if (spell == 5)
            {
                Note(text, Loc.T("marknote_spell_ward", Mathf.RoundToInt(SpellMarks.Blow * 100f), Number(SpellMarks.Wait)));
                return;
            }

            // A luck of zero or less means the spell never fires, so it gets the "never" note.
            if (SpellMarks.Luck <= 0)
            {
                Note(text, Loc.T("marknote_spell_never"));
                return;
            }

            Note(text, Loc.T("marknote_spell_hit", SpellMarks.Luck, Loc.T(SpellElements[spell]), Number(SpellMarks.Wait)));
        }

        private static readonly string[] SpellElements = { "marknote_fire", "marknote_frost", "marknote_fire", "marknote_lightning", "marknote_poison" };
    }
}
