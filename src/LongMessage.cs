using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// MessageHud draws its centre message as plain text with no wrap, so a line wider than the screen
/// runs off both edges. Such a message is moved to the top left.
/// </summary>
internal static class LongMessage
{
    /// <summary>Length in characters, markup aside, past which a message is moved when the HUD
    /// cannot be measured.</summary>
    internal const int TooLong = 90;

    /// <summary>How many have run off and been moved, for the line that says so once in a while.</summary>
    private static int _moved;

    /// <summary>
    /// A message counts as overflowing past 90% of the canvas width, which leaves some margin at
    /// the edges.
    /// </summary>
    internal const float Room = 0.9f;

    internal static bool Overflows(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        var measured = Measure(text);
        // When the HUD can't be measured, a character count stands in for the measurement.
        return measured.HasValue ? measured.Value > Room : Length(text) > TooLong;
    }

    /// <summary>How far across the message will run, as a part of the width the middle gives it, or
    /// nothing where the HUD is not there to be asked.</summary>
    private static float? Measure(string text)
    {
        try
        {
            var hud = MessageHud.instance;
            var middle = hud != null ? hud.m_messageCenterText : null;
            var canvas = middle != null ? middle.canvas : null;
            var frame = canvas != null ? canvas.transform as RectTransform : null;
            // A canvas 1 px wide or less is treated as not laid out yet, which also avoids
            // dividing by zero.
            if (frame == null || frame.rect.width <= 1f)
            {
                return null;
            }

            return middle.GetPreferredValues(text).x / frame.rect.width;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>How long the line would have been without the colour and bold markup, which costs
    /// nothing to draw and is not worth counting.</summary>
    private static int Length(string text)
    {
        var shown = text;
        var open = shown.IndexOf('<');
        while (open >= 0)
        {
            var close = shown.IndexOf('>', open);
            if (close < 0)
            {
                // An unclosed '<' stops stripping, and the rest counts as text. For example,
                // "<b>hi</b>" counts 2 characters.
                break;
            }

            shown = shown.Remove(open, close - open + 1);
            // Searching again from the same index catches a tag that directly follows the one just
            // removed.
            open = shown.IndexOf('<', open);
        }

        return shown.Length;
    }

    /// <summary>Logs, the first time and every twentieth time after, that a message was moved and
    /// why.</summary>
    internal static void Moved(string text)
    {
        _moved++;
        // The log fires on the 1st, 20th, 40th and so on.
        if (_moved == 1 || _moved % 20 == 0)
        {
            var measured = Measure(text);
            var how = measured.HasValue
                ? (measured.Value * 100f).ToString("0") + " percent of your screen wide"
                : Length(text).ToString() + " characters long";
            Plugin.Log.LogInfo(
                "A message " + how + " was shown at the top left instead of the middle, because the middle " +
                "of the screen does not wrap and the end would have run off the edge. " +
                _moved + " so far this session.");
        }
    }
}

[HarmonyPatch]
internal static class LongMessagePatches
{
    /// <summary>ShowMessage, on whatever it got: a message from us or from anyone else.</summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(MessageHud), nameof(MessageHud.ShowMessage))]
    private static void LongOnesGoTopLeft(ref MessageHud.MessageType type, string text)
    {
        if (type != MessageHud.MessageType.Center || !LongMessage.Overflows(text))
        {
            return;
        }

        // Changing type through the ref parameter moves the message before ShowMessage runs. Only
        // centre messages are touched.
        type = MessageHud.MessageType.TopLeft;
        LongMessage.Moved(text);
    }
}
