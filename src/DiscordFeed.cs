using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;

namespace CysaRa.Content;

/// <summary>
/// Posts notices to a Discord channel through a webhook the admins point this at.
///
/// The webhook URL is checked before it's used, and the only web address accepted is one that starts with
/// "https:" + two slashes + (discord.com | discordapp.com) + "/api/webhooks/". Anything else is ignored.
///
/// The feed is switched off when the webhook option is empty. Posts are sent one after another, at least two seconds
/// apart, and a rate limit makes this wait as long as Discord asks, up to ten minutes. The queue is capped, so old
/// posts are dropped rather than piling up.
///
/// Online counts only go out when there's someone to count. Nothing here runs on a client.
/// </summary>
internal static class DiscordFeed
{
    private const int MaxQueue = 20;
    private const float Gap = 2f;
    private const int MaxTries = 5;

    private static readonly string Slashes = new('/', 2);
    private static readonly string[] Hosts = { "discord.com", "discordapp.com" };
    private static readonly char[] BadInUrl = { ' ', '"', '\n', '\r' };

    private static string[] _prefixes;
    private static string _rawWebhook;
    private static string _trimmedWebhook = "";
    private static readonly LinkedList<string> Pending = new();
    private static LinkedListNode<string> _inFlight;

    private static bool _pumping;
    private static float _nextSend;
    private static int _tries;
    private static float _nextCheck;
    private static bool _warned;
    private static int _warnedFor;
    private static string _lastProblem;
    private static float _nextOnline = -1f;

    private static string Webhook
    {
        get
        {
            string raw = Plugin.DiscordWebhookUrl?.Value ?? "";
            // Trimming is redone only when the raw setting changes; this getter is read several
            // times per tick.
            if (!string.Equals(raw, _rawWebhook, StringComparison.Ordinal))
            {
                _rawWebhook = raw;
                _trimmedWebhook = raw.Trim();
            }
            return _trimmedWebhook;
        }
    }

    /// <summary>True on the server when a valid webhook is configured.</summary>
    internal static bool Active => ZNet.instance != null && ZNet.instance.IsServer() && Valid(Webhook);

    /// <summary>
    /// True for a real Discord webhook address — https://… with no spaces, quotes, or line breaks, and the host being
    /// one of Discord's two at the start of the path.
    /// </summary>
    private static bool Valid(string url)
    {
        if (string.IsNullOrEmpty(url) || url.IndexOfAny(BadInUrl) >= 0)
        {
            return false;
        }

        _prefixes ??= Hosts.Select(h => "https:" + Slashes + h + "/api/webhooks/").ToArray();
        foreach (string prefix in _prefixes)
        {
            // Requires something after the prefix, so the bare "/api/webhooks/" path alone is
            // rejected. The match ignores case.
            if (url.Length > prefix.Length && url.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Starts the sender if there's a webhook and something in the queue, and the online-count timer if switched on.</summary>
    internal static void Tick()
    {
        // Quiet while the game is shutting down.
        if (Game.instance == null || Game.instance.IsShuttingDown())
        {
            return;
        }
        if (ZNet.instance == null || !ZNet.instance.IsServer())
        {
            return;
        }

        float now = Time.realtimeSinceStartup;
        if (now >= _nextCheck)
        {
            // The config is rechecked at most every five seconds.
            _nextCheck = now + 5f;
            string url = Webhook;
            if (url.Length > 0 && !Valid(url))
            {
                // Only the hash is kept, so the warning fires once per distinct bad value rather
                // than every five seconds.
                int hash = url.GetHashCode();
                if (!_warned || hash != _warnedFor)
                {
                    _warned = true;
                    _warnedFor = hash;
                    Plugin.Log.LogWarning("Discord webhook URL isn't a Discord webhook link, so the Discord feed stays off.");
                }
            }
        }

        bool active = Active;
        // Clamped to 0..1440, so the interval is at most one day; 0 turns the online list off.
        int minutes = Plugin.DiscordOnlineMinutes != null ? Mathf.Clamp(Plugin.DiscordOnlineMinutes.Value, 0, 1440) : 0;
        if (minutes <= 0 || !active)
        {
            // Reset while off so that switching on waits a full interval before the first list
            // instead of posting at once.
            _nextOnline = -1f;
        }
        else if (_nextOnline < 0f)
        {
            _nextOnline = now + (minutes * 60f);
        }
        else if (now >= _nextOnline)
        {
            _nextOnline = now + (minutes * 60f);
            List<string> names = Leaderboard.OnlineNames();
            // Nothing is posted when no one is online.
            if (names.Count > 0)
            {
                Post("On " + ServerName() + " right now (" + names.Count + "): " + string.Join(", ", names.Select(Name)) + ".");
            }
        }

        // _pumping keeps a single Pump coroutine running, which is what keeps posts in order.
        if (!_pumping && Pending.Count > 0 && active)
        {
            _pumping = true;
            Leaderboard.Runner().StartCoroutine(Pump());
        }
    }

    /// <summary>Queues a plain line for the channel, dropping the oldest one if the queue is over its cap.</summary>
    internal static void Post(string text)
    {
        if (string.IsNullOrEmpty(text) || !Active)
        {
            return;
        }

        StringBuilder b = new("{\"username\":\"CysaRa\",\"content\":");
        // Text is cut to 1900 characters, leaving room under Discord's 2000-character message
        // limit.
        Leaderboard.JsonString(b, text.Length > 1900 ? text.Substring(0, 1900) : text);
        // An empty parse list stops Discord turning any text into pings.
        b.Append(",\"allowed_mentions\":{\"parse\":[]}}");
        Pending.AddLast(b.ToString());

        while (Pending.Count > MaxQueue)
        {
            LinkedListNode<string> oldest = Pending.First;
            // The post being sent is never dropped here, so a full queue can't remove the node
            // Finish will later remove; if it is the only entry, the loop stops with the queue one
            // over the cap.
            if (ReferenceEquals(oldest, _inFlight))
            {
                oldest = oldest.Next;
            }
            if (oldest == null)
            {
                break;
            }
            Pending.Remove(oldest);
            Plugin.Log.LogDebug("Discord queue is full, dropped the oldest post.");
        }
    }

    /// <summary>Strips markdown, mention, and line-break characters from a name before it's sent, capped at 32 characters.</summary>
    internal static string Name(string raw)
    {
        StringBuilder b = new();
        string s = raw ?? "";
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            // Backslash is stripped too, so a name can't escape markdown back in.
            if (char.IsControl(c) || "@*_~`|>#[]()<:\\".IndexOf(c) >= 0)
            {
                continue;
            }
            b.Append(c);
            // The cap counts kept characters; trailing spaces trimmed after can make it shorter
            // than 32.
            if (b.Length >= 32)
            {
                break;
            }
        }
        string cleaned = b.ToString().Trim();
        // "Someone" doubles as the empty result, which ServerName treats as having no name.
        return cleaned.Length > 0 ? cleaned : "Someone";
    }

    /// <summary>Cleaned server name for posts, from the configured name or the world name, falling back to "the server".</summary>
    private static string ServerName()
    {
        string configured = Plugin.DiscordServerName != null ? Name(Plugin.DiscordServerName.Value) : "";
        if (configured == "Someone" || configured.Length == 0)
        {
            string real = "";
            // The field is read by reflection and any failure is treated as no name, falling back
            // to the world name.
            try { real = Traverse.Create(typeof(ZNet)).Field("m_ServerName").GetValue<string>() ?? ""; }
            catch (Exception) { real = ""; }
            if (string.IsNullOrEmpty(real) && ZNet.World != null)
            {
                real = ZNet.World.m_name;
            }
            configured = string.IsNullOrEmpty(real) ? "" : Name(real);
        }
        return configured.Length != 0 && configured != "Someone" ? configured : "the server";
    }

    /// <summary>Sends queued posts one at a time, with a gap between them, until the queue is empty or the feed is switched off.</summary>
    private static IEnumerator Pump()
    {
        while (Pending.Count > 0)
        {
            float wait = _nextSend - Time.realtimeSinceStartup;
            if (wait > 0f)
            {
                yield return new WaitForSecondsRealtime(wait);
            }
            // Checked after the wait because the webhook option may have been cleared or changed
            // meanwhile; switching off discards everything queued.
            if (!Active)
            {
                Pending.Clear();
                break;
            }
            if (Pending.Count == 0)
            {
                break;
            }

            LinkedListNode<string> node = Pending.First;
            UnityWebRequest request = Build(node.Value);
            if (request == null)
            {
                // A body that can't become a request is dropped instead of retried, or it would
                // block the queue head forever.
                Remove(node);
                _nextSend = Time.realtimeSinceStartup + Gap;
                continue;
            }

            // Marked while the request is out so Post skips this node when trimming the queue.
            _inFlight = node;
            yield return request.SendWebRequest();
            _inFlight = null;

            // Finish removes the node only through Remove, which checks it still belongs to
            // Pending, since Shutdown or a cleared queue may have detached it meanwhile.
            Finish(request, node);
        }
        _pumping = false;
    }

    /// <summary>Builds the POST for one queued body, or null if it couldn't be set up.</summary>
    private static UnityWebRequest Build(string body)
    {
        try
        {
            UnityWebRequest request = new(Webhook, UnityWebRequest.kHttpVerbPOST)
            {
                uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body)),
                downloadHandler = new DownloadHandlerBuffer(),
            };
            request.SetRequestHeader("Content-Type", "application/json");
            request.timeout = 15;
            return request;
        }
        catch (Exception e)
        {
            Problem("Discord post couldn't start: " + Sanitize(e.Message));
            return null;
        }
    }

    /// <summary>Handles the end of a request: schedules the next send, keeps or drops the post, and logs anything unexpected once.</summary>
    private static void Finish(UnityWebRequest request, LinkedListNode<string> node)
    {
        try
        {
            float now = Time.realtimeSinceStartup;
            long code = request.responseCode;
            // The normal gap applies after every answer, success or not.
            _nextSend = now + Gap;

            // A 429 keeps the post at the head of the queue and retries it after the wait; after
            // five rate limits in a row it is dropped and the count restarts.
            if (code == 429)
            {
                float wait = RetryAfter(request);
                // Clamped to between two seconds and ten minutes, so a zero or huge retry_after
                // can neither hammer the endpoint nor stall the feed for good.
                _nextSend = now + Mathf.Clamp(wait, Gap, 600f);
                _tries++;
                if (_tries >= MaxTries)
                {
                    _tries = 0;
                    Remove(node);
                    Problem("Discord kept rate limiting, dropped a post.");
                }
                else
                {
                    Plugin.Log.LogDebug("Discord asked to wait " + wait.ToString("0.#", CultureInfo.InvariantCulture) + "s.");
                }
                return;
            }

            // Any answer other than 429 ends the post, and a failed one is not retried.
            _tries = 0;
            Remove(node);
            if (code >= 200 && code < 300)
            {
                // Cleared on success so the same failure is logged again if it comes back later.
                _lastProblem = null;
                return;
            }
            // A code of 0 means no HTTP answer arrived, so the transport error is shown instead.
            Problem("Discord post failed (" + (code > 0 ? "HTTP " + code : Sanitize(request.error ?? "no answer")) + ").");
        }
        catch (Exception e)
        {
            Remove(node);
            Problem("Discord post failed: " + Sanitize(e.Message));
        }
        finally
        {
            // Disposed on every path, including the rate-limit return.
            request.Dispose();
        }
    }

    /// <summary>How long the answer asked us to wait, from the body or the Retry-After header, or five seconds if neither gives a number.</summary>
    private static float RetryAfter(UnityWebRequest request)
    {
        string body = request.downloadHandler?.text ?? "";
        // Discord's JSON body is tried first; it may give fractional seconds such as 1.5.
        Match m = Regex.Match(body, "\"retry_after\"\\s*:\\s*([0-9]+(\\.[0-9]+)?)");
        if (m.Success && float.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float fromBody))
        {
            return fromBody;
        }
        string header = request.GetResponseHeader("Retry-After");
        if (!string.IsNullOrEmpty(header) && float.TryParse(header, NumberStyles.Float, CultureInfo.InvariantCulture, out float fromHeader))
        {
            return fromHeader;
        }
        return 5f;
    }

    /// <summary>Removes a queued post by its list node.</summary>
    private static void Remove(LinkedListNode<string> node)
    {
        if (node != null && ReferenceEquals(node.List, Pending))
        {
            Pending.Remove(node);
        }
    }

    /// <summary>Logs a problem once, so a feed that keeps failing doesn't keep repeating itself.</summary>
    private static void Problem(string message)
    {
        if (message != _lastProblem)
        {
            _lastProblem = message;
            Plugin.Log.LogWarning(message);
        }
    }

    /// <summary>Strips the webhook address and anything that looks like a link or webhook path out of text.</summary>
    private static string Sanitize(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return "";
        }
        string url = Webhook;
        if (url.Length > 0)
        {
            // The exact webhook is replaced first, then any remaining link or webhook path, so the
            // token never reaches the log.
            text = text.Replace(url, "(webhook)");
        }
        text = Regex.Replace(text, "(?i)https?:/{2}\\S+", "(link)");
        return Regex.Replace(text, "(?i)api/webhooks/\\S+", "(webhook)");
    }

    /// <summary>Drops anything still waiting and stops the counts timer.</summary>
    internal static void Shutdown()
    {
        Pending.Clear();
        // Clearing _inFlight lets Post trim freely; a Pump still running stops on its own once the
        // queue is empty.
        _inFlight = null;
        _nextOnline = -1f;
        _tries = 0;
    }
}
