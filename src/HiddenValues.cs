using System.Linq;
using System.Text.RegularExpressions;

namespace CysaRa.Content
{
    // Tells secrets apart from ordinary values: tokens, passwords, webhooks and credentials in
    // links. Secret values are shown as (hidden), and links to webhooks as (link hidden).
    internal static class HiddenValues
    {
        internal const string HiddenText = "(hidden)";

        private const RegexOptions Options
            = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

        // A key or description that names a secret is all it takes, whatever the value.
        private static readonly Regex Words = new Regex(
            "token|secret|passw(or)?d|\\bpwd\\b|api[ _-]?key|webhook|\\bauth(?!or)|bearer|licen[cs]e|connection[ _-]?string|private[ _-]?key|credential",
            Options);

        // Links that carry a user name and password.
        private static readonly Regex CredentialUrl = new Regex(
            @"[a-z][a-z0-9+.-]*://[^/\s:@]+:[^/\s@]+@\S*", Options);

        private static readonly Regex DiscordHook = new Regex(
            @"https?://\S*(discord(app)?\.com/api/webhooks|webhook)\S*", Options);

        private static readonly Regex AnyHookLink = new Regex(
            @"https?://\S*(webhook|discord)\S*", Options);

        private static readonly Regex SecretQuery = new Regex(
            @"[?&;](key|token|apikey|api_key|access_token|secret|password|pwd|sig|signature|auth)=", Options);

        private static readonly Regex ConnectionString = new Regex(
            @"(password|pwd|accountkey|sharedaccesskey)\s*=", Options);

        private static readonly Regex Jwt = new Regex(
            @"eyJ[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]*", Options);

        private static readonly Regex Hex = new Regex(@"^[0-9a-f]{24,}$", Options);
        private static readonly Regex Base64 = new Regex(@"^[A-Za-z0-9+/=_-]{24,}$", RegexOptions.CultureInvariant);
        private static readonly Regex TextRun = new Regex(@"[A-Za-z0-9_+=-]{32,}", RegexOptions.CultureInvariant);

        // The one question a config sweeper, a chat tap and a log line all ask.
        internal static bool IsSecret(string key, string description, string value)
        {
            return NameLooksSecret(key) || NameLooksSecret(description) || ValueLooksSecret(value);
        }

        internal static bool NameLooksSecret(string text)
        {
            // Null or empty names are never secret.
            return !string.IsNullOrEmpty(text) && Words.IsMatch(text);
        }

        internal static bool ValueLooksSecret(string value)
        {
            // Surrounding quotes are stripped so a quoted config value is judged on its content.
            string v = (value ?? "").Trim().Trim('"');
            if (v.Length == 0)
            {
                return false;
            }
            if (CredentialUrl.IsMatch(v) || DiscordHook.IsMatch(v) || Jwt.IsMatch(v) || ConnectionString.IsMatch(v))
            {
                return true;
            }
            // An address is only secret when it has something to log in with.
            if (v.Contains("://") && SecretQuery.IsMatch(v))
            {
                return true;
            }
            // A hash needs digits, so a long English word does not read as one.
            if (Hex.IsMatch(v) && v.Any(char.IsDigit) && v.Any(char.IsLetter))
            {
                return true;
            }
            // Long base64-like text counts only with mixed case and four or more digits, as
            // RandomLooking requires.
            return Base64.IsMatch(v) && RandomLooking(v);
        }

        // Scrubs a line of text: webhook and credential links, JWTs and long random-looking runs.
        // Whole tokens only, so ordinary values and words are left alone.
        internal static string Mask(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                // Null comes back as empty, so callers can concatenate the result.
                return text ?? "";
            }
            // Hook links go first so the whole link becomes one placeholder before the run pass
            // can split it.
            text = AnyHookLink.Replace(text, "(link hidden)");
            text = CredentialUrl.Replace(text, "(link hidden)");
            text = Jwt.Replace(text, HiddenText);
            // Runs of 32 or more characters are masked only when they look random; long ordinary
            // words pass through.
            return TextRun.Replace(text, delegate (Match m) { return RandomLooking(m.Value) ? HiddenText : m.Value; });
        }

        // Mixed case and at least four digits, the way generated keys look.
        private static bool RandomLooking(string text)
        {
            return text.Any(char.IsUpper) && text.Any(char.IsLower) && text.Count(char.IsDigit) >= 4;
        }
    }
}
