using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace CysaRa.Content
{
    // Spots values that look like secrets. We look two ways: by the name of whatever holds
    // the value, and by what the value looks like on its own.
    internal static class HiddenValues
    {
        /// <summary>
        /// The text a masked setting shows in place of its value.
        /// </summary>
        internal const string HiddenText = "(hidden)";

        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

        private static readonly Regex Words = new Regex(
            @"token|secret|passw(or)?d|\bpwd\b|api[ _-]?key|webhook|\bauth(?!or)|bearer|licen[cs]e|connection[ _-]?string|private[ _-]?key|credential",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // user:password inside a URL, Discord hooks, "key=", "password=".
        private static readonly Regex CredentialUrl = new Regex("[a-z][a-z0-9+.-]*://[^/\\s:@]+:[^/\\s@]+@\\S*", Options);
        private static readonly Regex DiscordHook = new Regex(@"https?://\S*(discord(app)?\.com/api/webhooks|webhook)\S*", Options);
        private static readonly Regex AnyHookLink = new Regex(@"https?://\S*(webhook|discord)\S*", Options);
        private static readonly Regex SecretQuery = new Regex(@"[?&;](key|token|apikey|api_key|access_token|secret|password|pwd|sig|signature|auth)=", Options);
        private static readonly Regex ConnectionString = new Regex(@"(password|pwd|accountkey|sharedaccesskey)\s*=", Options);

        // A JWT: a JSON header, dot, then more.
        private static readonly Regex Jwt = new Regex("eyJ[A-Za-z0-9_-]{8,}\\.[A-Za-z0-9_-]{8,}\\.[A-Za-z0-9_-]*", Options);
        // A long hex string, the shape of a token or a hash.
        private static readonly Regex Hex = new Regex(@"^[0-9a-f]{24,}$", Options);
        /// <summary>
        /// Case matters here, unlike the other patterns; RandomLooking needs both upper and lower
        /// case anyway.
        /// </summary>
        private static readonly Regex Base64 = new Regex(@"^[A-Za-z0-9+/=_-]{24,}$", RegexOptions.CultureInvariant);
        // A single run of random characters otherwise, the shape of a token, a hash or a
        // generated key that nobody wrote by hand.
        private static readonly Regex TextRun = new Regex(@"[A-Za-z0-9_+=-]{32,}", RegexOptions.CultureInvariant);

        // Returns true when the setting should read "(hidden)".
        internal static bool IsSecret(string key, string description, string value)
        {
            // Any one of the three is enough; a harmless value under a secret-sounding key is
            // still hidden.
            return NameLooksSecret(key) || NameLooksSecret(description) || ValueLooksSecret(value);
        }

        // A bare name, such as a setting's key.
        internal static bool NameLooksSecret(string text)
        {
            return !string.IsNullOrEmpty(text) && Words.IsMatch(text);
        }

        internal static bool ValueLooksSecret(string value)
        {
            // Surrounding quotes are dropped, so "abc" and abc are judged alike; null reads as
            // empty and is never secret.
            string text = (value ?? "").Trim().Trim('"');
            if (text.Length == 0) return false;
            if (CredentialUrl.IsMatch(text) || DiscordHook.IsMatch(text) || Jwt.IsMatch(text) || ConnectionString.IsMatch(text)) return true;
            // A query like "?key=" counts only inside a link, so plain text such as "a&key=" is
            // left alone.
            if (text.Contains("://") && SecretQuery.IsMatch(text)) return true;
            // A long run of one kind, say all digits or all letters, is not counted; it needs both
            // a digit and a letter.
            if (Hex.IsMatch(text) && text.Any(char.IsDigit) && text.Any(char.IsLetter)) return true;
            return Base64.IsMatch(text) && RandomLooking(text);
        }

        // A one line description with the secret out of it, the link to Discord being a
        // secret even when the word webhook is not in the text.
        internal static string Mask(string text)
        {
            if (string.IsNullOrEmpty(text)) return text ?? "";
            // Every link naming a webhook or discord is hidden whole, even without the word
            // webhook on its own.
            text = AnyHookLink.Replace(text, "(link hidden)");
            text = CredentialUrl.Replace(text, "(link hidden)");
            text = Jwt.Replace(text, HiddenText);
            // A long run is hidden only when it mixes cases and has at least four digits, so long
            // plain words stay.
            return TextRun.Replace(text, m => RandomLooking(m.Value) ? HiddenText : m.Value);
        }

        private static bool RandomLooking(string text)
        {
            // For example "AbCdEf1234" passes, while "abcdef1234" has no upper case and fails.
            return text.Any(char.IsUpper) && text.Any(char.IsLower) && text.Count(char.IsDigit) >= 4;
        }
    }
}
