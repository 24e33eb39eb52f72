/*
 * Provides three small caches for hover text, each of which expires at a Time.time deadline or is
 * rebuilt when its inputs change. HoverCache ties one extra line to a pair of objects, and Join
 * appends that line to whatever text it is given. HoverMemo stores one rewritten result, keyed by
 * an object, two numbers and the exact input string. KeyHint builds a localized hint from a
 * shortcut config entry and watches that entry's change event so the cached text is dropped when
 * the shortcut changes.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Holds one extra hover line for a while and joins it onto the hover text.
/// </summary>
internal sealed class HoverCache
{
    private object _key;
    private object _other;
    private float  _until;
    private string _line;
    private string _text;
    private string _joined;
    private bool   _has;

    internal string Line
    {
        get { return _line; }
    }

    internal bool Fresh(object key, object other)
    {
        // Keys are compared by reference, so a distinct but equal object does not match, and the
        // entry stops being fresh once Time.time reaches _until.
        return _has && key == _key && other == _other && Time.time < _until;
    }

    internal string Keep(object key, object other, string line, float hold)
    {
        _has    = true;
        _key    = key;
        _other  = other;
        _line   = line;
        _until  = Time.time + hold;
        // Clearing the join memo makes the next Join rebuild with the new line instead of
        // returning a string built from the old one.
        _text   = null;
        _joined = null;
        return line;
    }

    internal void Forget()
    {
        // _until is left as it is, because a false _has is enough to make Fresh fail.
        _has    = false;
        _key    = null;
        _other  = null;
        _line   = null;
        _text   = null;
        _joined = null;
    }

    internal string Join(string text, string gap)
    {
        // With no line stored, the caller's own string comes back unchanged, so a reference
        // comparison by the caller can see that nothing was added.
        if (string.IsNullOrEmpty(_line)) return text;
        if (_joined != null && string.Equals(text, _text, StringComparison.Ordinal)) return _joined;

        _text   = text;
        // For example, text "Chest", gap "\n" and line "3 items" give "Chest\n3 items", and an
        // empty text gives only "3 items".
        _joined = string.IsNullOrEmpty(text) ? _line : text + gap + _line;
        return _joined;
    }
}

/// <summary>
/// Remembers the last rewritten hover text for a given object and inputs for a short while.
/// </summary>
internal sealed class HoverMemo
{
    private object _key;
    private long   _a;
    private long   _b;
    private float  _until;
    private string _in;
    private string _out;

    internal bool Try(object key, long a, long b, string given, out string result)
    {
        // A null _out means nothing has been stored yet, and the input string must match
        // ordinally, not just the key and the two numbers.
        if (_out != null && key == _key && a == _a && b == _b && Time.time < _until
            && string.Equals(given, _in, StringComparison.Ordinal))
        {
            result = _out;
            return true;
        }

        result = null;
        return false;
    }

    internal void Keep(object key, long a, long b, string given, string result, float hold)
    {
        _key   = key;
        _a     = a;
        _b     = b;
        _in    = given;
        _out   = result;
        _until = Time.time + hold;
    }
}

/// <summary>
/// A localized hint naming a configurable shortcut, rebuilt when the shortcut or the language changes.
/// </summary>
internal sealed class KeyHint
{
    private readonly string _key;
    private ConfigEntry<KeyboardShortcut> _entry;
    private string _language;
    private string _text;

    internal KeyHint(string key)
    {
        _key = key;
    }

    internal string For(ConfigEntry<KeyboardShortcut> entry)
    {
        // Without an entry, the hint is formatted with an empty shortcut and is not cached.
        if (entry == null) return Loc.T(_key, new object[] { "" });

        if (entry != _entry)
        {
            // Unsubscribing from the previous entry stops its changes from clearing text that now
            // belongs to a different entry.
            if (_entry != null) _entry.SettingChanged -= Changed;
            _entry = entry;
            _entry.SettingChanged += Changed;
            _text = null;
        }

        string language = Loc.Current();
        // The text is rebuilt when Changed has cleared it or the current language differs from the
        // one it was built for.
        if (_text == null || !string.Equals(language, _language, StringComparison.Ordinal))
        {
            _language = language;
            _text     = Loc.T(_key, new object[] { entry.Value.ToString() });
        }

        return _text;
    }

    private void Changed(object sender, EventArgs e)
    {
        _text = null;
    }
}
