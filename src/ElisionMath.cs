using System.Text.RegularExpressions;

namespace CysaRa.Content;

/// <summary>
/// Italian elision for names built from a place: an article written before "Orda" is fused
/// with it, so "La Orda" becomes "L'Orda".
/// </summary>
internal static class ElisionMath
{
    /// <summary>The words an Italian article is elided before.</summary>
    private static readonly string[] Before = ["Orda"];

    /// <summary>
    /// Only a lowercase "a" directly before a space and "Orda" calls for any rewrite, so text
    /// without it is returned untouched.
    /// </summary>
    internal static bool Needed(string text) =>
        !string.IsNullOrEmpty(text) && text.IndexOf("a Orda", System.StringComparison.Ordinal) >= 0;

    /// <summary>Fuses a bare article into the name it precedes, keeping the word's own case.</summary>
    internal static string Italian(string text)
    {
        if (!Needed(text)) return text;
        foreach (string place in Before)
        {
            // The capture keeps the article's own case, so "Della Orda" becomes "Dell'Orda" and
            // "della Orda" becomes "dell'Orda".
            text = Regex.Replace(text, @"\b(L|l|All|all|Dall|dall|Dell|dell|Nell|nell|Sull|sull)a " + place + @"\b",
                "$1'" + place);
            // "Una Orda" becomes "Un'Orda"; the captured letter keeps its case.
            text = Regex.Replace(text, @"\b(U|u)na " + place + @"\b", "$1n'" + place);
        }
        return text;
    }
}
