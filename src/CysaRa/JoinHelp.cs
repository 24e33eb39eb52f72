using System;

namespace CysaRa
{
    /// <summary>
    /// What to say to someone the version check rejected: which side to update.
    /// </summary>
    internal static class JoinHelp
    {
        // The mark that heads the message.
        internal const string Heading = "<color=#E0533A>CysaRa</color>";

        // Empty when there is nothing sensible to say.
        internal static string For(string server, string client)
        {
            // Without the client's version there is nothing to compare, so nothing is said.
            if (string.IsNullOrWhiteSpace(client))
                return "";

            // An empty server version gets its own message, which names only the client's version.
            if (string.IsNullOrWhiteSpace(server))
                return Heading
                    + Environment.NewLine
                    + Loc.T("rest_join_none_a", client)
                    + Environment.NewLine
                    + Loc.T("rest_join_none_b", client);

            System.Version s, c;
            if (!TryParse(server, out s) || !TryParse(client, out c))
                return "";

            // Build and revision are ignored: 1.2.0 against 1.2.7 says nothing.
            if (s.Major == c.Major && s.Minor == c.Minor)
                return "";   // the same major and minor version

            // Version compares part by part as numbers, so 1.10 is newer than 1.9.
            if (s < c)
                return Heading
                    + Environment.NewLine
                    + Loc.T("rest_join_old_server_a", server, client)
                    + Environment.NewLine
                    + Loc.T("rest_join_old_server_b", client);

            return Heading
                + Environment.NewLine
                + Loc.T("rest_join_old_client_a", server, client)
                + Environment.NewLine
                + Loc.T("rest_join_old_client_b");
        }

        // A version that cannot be read is not worth a sentence that may be wrong.
        private static bool TryParse(string text, out System.Version version)
        {
            // A leading "v" is dropped: "v1.4.2" reads as 1.4.2. Version needs two to four numeric
            // parts, so "1" or "1.x" fails and yields no message.
            try { version = new System.Version(text.Trim().TrimStart('v', 'V')); return true; }
            catch { version = new System.Version(0, 0); return false; }
        }
    }
}
