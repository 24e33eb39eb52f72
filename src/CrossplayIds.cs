using System.Collections.Generic;
using System.Globalization;

namespace CysaRa.Content
{
    // A crossplay user id is <platform>_<user>, where the platform may be written by its short
    // name. This class works out the forms a host's id may be stored under, so that a list of ids
    // can be checked against it.
    internal static class CrossplayIds
    {
        internal const string Steam = "Steam";
        internal const string PlayFabPrefix = "PlayFab_";

        // Console ids are shown multiplied by this constant.
        internal const ulong Scramble = 11400714819323198485UL;

        static readonly string[][] Shorts = {
            new[] {"PlayStation", "S"},
            new[] {"Xbox", "X"},
            new[] {"Nintendo", "N"},
            new[] {"GameCenter", "A"},
            new[] {"Steam", "V"},
        };

        internal static bool TryParse(string text, out string platform, out string user)
        {
            platform = null;
            user = null;
            if (string.IsNullOrEmpty(text)) return false;
            var cut = text.IndexOf('_');
            // Needs a non-empty platform before the first underscore and a non-empty user after
            // it; "V_" or "_123" fail and Split then reads the whole text as a Steam user.
            if (cut <= 0 || cut == text.Length - 1) return false;
            var name = text.Substring(0, cut);
            // A short head such as "X" becomes its long name; unknown heads are kept as written.
            platform = LongName(name) ?? name;
            user = text.Substring(cut + 1);
            return true;
        }

        internal static string Full(string platform, string user)
        {
            if (string.IsNullOrEmpty(platform) || user == null) return "";
            return platform + "_" + user;
        }

        // Console platforms have their numeric ids shown scrambled; Steam and PlayFab ids are
        // matched as the strings themselves.
        internal static bool OnConsole(string platform)
        {
            return platform == "Nintendo" || platform == "PlayStation" || platform == "Xbox" || platform == "GameCenter";
        }

        internal static string Shown(string platform, string user)
        {
            ulong number;
            // A user that isn't an unsigned integer has no short form, so the full form stands in.
            if (!ulong.TryParse(user, NumberStyles.Integer, CultureInfo.InvariantCulture, out number)) return Full(platform, user);
            var head = ShortName(platform) ?? platform;
            var shown = OnConsole(platform) ? number * Scramble : number;
            // An empty result means no shown form; Add skips it and Describe falls back to the
            // full form.
            if (shown == 0 || string.IsNullOrEmpty(head)) return "";
            return head + "_" + shown.ToString(CultureInfo.InvariantCulture);
        }

        internal static List<string> Forms(string host, string playfab)
        {
            var forms = new List<string>();
            var known = (host ?? "").Trim();
            if (known.Length > 0)
            {
                string platform;
                string user;
                Split(known, out platform, out user);
                Add(forms, Full(platform, user));
                // Steam ids may also be listed as the bare user number, so that form is added as
                // well.
                if (platform == Steam) Add(forms, user);
                Add(forms, Shown(platform, user));
            }
            var linked = (playfab ?? "").Trim();
            if (linked.Length > 0)
            {
                Add(forms, linked);
                // A linked account may be listed bare or with the PlayFab_ prefix; both forms are
                // added.
                Add(forms, PlayFabPrefix + linked);
            }
            return forms;
        }

        // Whether any form of the host's or PlayFab id appears on a list, ignoring case.
        internal static bool Listed(IEnumerable<string> list, string host, string playfab)
        {
            if (list == null) return false;
            var forms = Forms(host, playfab);
            // With no forms, an empty host and PlayFab id never match, even against a list that
            // holds blank entries.
            if (forms.Count == 0) return false;
            foreach (var entry in list)
            {
                var bare = (entry ?? "").Trim();
                // Blank or null entries are skipped, not treated as matching.
                if (bare.Length == 0) continue;
                foreach (var form in forms)
                    if (string.Equals(bare, form, System.StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        // The host's id as shown text: the scrambled short form for consoles, the full form
        // otherwise, with PlayFab_<account id> following when one is linked.
        internal static string Describe(string host, string playfab)
        {
            var known = (host ?? "").Trim();
            var name = "";
            if (known.Length > 0)
            {
                string platform;
                string user;
                Split(known, out platform, out user);
                name = OnConsole(platform) ? Shown(platform, user) : Full(platform, user);
                // Shown gives an empty string for a non-numeric or zero-scrambled console id; the
                // full form is used instead so the name isn't lost.
                if (name.Length == 0) name = Full(platform, user);
            }
            var linked = (playfab ?? "").Trim();
            if (linked.Length == 0) return name;
            if (name.Length != 0) return name + " " + PlayFabPrefix + linked;
            return PlayFabPrefix + linked;
        }

        // The platform of the host's id. Ids written without a platform are read as Steam.
        internal static string PlatformOf(string host)
        {
            var known = (host ?? "").Trim();
            if (known.Length == 0) return "";
            string platform;
            string user;
            Split(known, out platform, out user);
            return platform ?? "";
        }

        static void Split(string id, out string platform, out string user)
        {
            if (!TryParse(id, out platform, out user))
            {
                // Text without a valid platform head is taken as a bare Steam user id, e.g. "7656"
                // becomes Steam and 7656.
                platform = Steam;
                user = id;
            }
        }

        static void Add(List<string> forms, string form)
        {
            // Keeps forms unique and drops empty ones; duplicates are matched by exact case here,
            // while Listed ignores case.
            if (!string.IsNullOrEmpty(form) && !forms.Contains(form)) forms.Add(form);
        }

        static string LongName(string head)
        {
            foreach (var pair in Shorts)
                if (pair[1] == head) return pair[0];
            return null;
        }

        static string ShortName(string platform)
        {
            foreach (var pair in Shorts)
                if (pair[0] == platform) return pair[1];
            return null;
        }
    }
}
