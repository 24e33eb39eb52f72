/*
 * Keeps a synced list of building pieces to leave out, and answers whether a given piece is on
 * that list. Tokens splits the text into names. Has and Toggle test or edit a list text that the
 * caller passes in. Out tests against the synced value, through a case-insensitive set that
 * Current rebuilds only when the text changes. A token matches a piece either by its prefab name
 * or by its localized shown name. Choices, Label and Summary supply a picker with the gated
 * pieces, sorted by shown name.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

internal static class PieceChoice
{
    internal const string Key = "Building pieces left out";
    internal static Synced<string> LeftOut;

    /// <summary>
    /// Splits on commas and semicolons, trims spaces and then surrounding double quotes, and drops
    /// empty parts. Null gives an empty list, and ` "a", ;b ` gives ["a","b"].
    /// </summary>
    internal static List<string> Tokens(string text)
    {
        List<string> result = new List<string>();
        foreach (string part in (text ?? "").Split(new char[]{',', ';'}))
        {
            string name = part.Trim().Trim('"');
            if (name.Length > 0) result.Add(name);
        }
        return result;
    }

    // A set kept beside the list, rebuilt only when the list itself changes.
    private static readonly HashSet<string> Names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starts as null, so the first call to Current always builds the set, even for empty text.
    /// </summary>
    private static string _readFrom;

    private static HashSet<string> Current()
    {
        string text = LeftOut == null ? "" : LeftOut.Value ?? "";
        if (!string.Equals(text, _readFrom, StringComparison.Ordinal))
        {
            _readFrom = text;
            Names.Clear();
            foreach (string name in Tokens(text)) Names.Add(name);
        }
        return Names;
    }

    internal static string Shown(Piece piece)
    {
        if (piece == null) return string.Empty;
        // Uses the raw m_name when no localization instance exists yet.
        string name = Localization.instance != null ? Localization.instance.Localize(piece.m_name) : piece.m_name;
        return (name ?? string.Empty).Trim();
    }

    private static bool Matches(Piece piece, string token)
    {
        return string.Equals(token, Utils.GetPrefabName(piece.gameObject), StringComparison.OrdinalIgnoreCase)
            || (Shown(piece).Length > 0 && string.Equals(token, Shown(piece), StringComparison.OrdinalIgnoreCase));
    }

    internal static bool Has(string text, Piece piece)
    {
        if (piece == null) return false;
        foreach (string token in Tokens(text)) if (Matches(piece, token)) return true;
        return false;
    }

    /// <summary>
    /// Drops every token that matches the piece by either name, then appends the prefab name once
    /// if leaving it out. Leaving out twice therefore never adds a duplicate.
    /// </summary>
    internal static string Toggle(string text, Piece piece, bool leaveOut)
    {
        List<string> kept = new List<string>();
        foreach (string token in Tokens(text)) if (piece == null || !Matches(piece, token)) kept.Add(token);
        if (leaveOut && piece != null) kept.Add(Utils.GetPrefabName(piece.gameObject));
        return string.Join(", ", kept.ToArray());
    }

    internal static List<Piece> Choices()
    {
        List<Piece> list = Features.GatedList();
        list.RemoveAll(p => p == null || p.gameObject == null);
        // Sorted by current culture and case-insensitively, so the order follows what the player
        // reads.
        list.Sort((a, b) => string.Compare(Shown(a), Shown(b), StringComparison.CurrentCultureIgnoreCase));
        return list;
    }

    internal static string Label(Piece piece)
    {
        string shown = Shown(piece), name = Utils.GetPrefabName(piece.gameObject);
        // A shown name still starting with "$" is an unresolved localization token, so only the
        // prefab name is shown.
        return shown.Length == 0 || shown.StartsWith("$", StringComparison.Ordinal) ? name : shown + "  (" + name + ")";
    }

    internal static string Summary(string text)
    {
        int count = Tokens(text).Count;
        return count == 0 ? Loc.T("pieces_left_none") : Loc.T("pieces_left_some", count);
    }

    // What decides whether a piece comes off.
    internal static bool Out(Piece piece)
    {
        if (piece == null) return false;
        HashSet<string> leftOut = Current();
        if (leftOut.Count == 0) return false;
        // An empty set returns false before any name lookup. Otherwise the prefab name is checked
        // first, then the non-empty shown name.
        if (leftOut.Contains(Utils.GetPrefabName(piece.gameObject))) return true;
        string shown = Shown(piece);
        return shown.Length > 0 && leftOut.Contains(shown);
    }
}
