using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CysaRa
{
    /// <summary>
    /// Writes the CysaRa settings the server answered with to
    /// BepInEx\config\cysara-last-server.json, from this client.
    ///
    /// <para>
    /// Written only on a client connected to a server, and only when the server sent something.
    /// Overwritten on each connection: the file is always the last settings seen, and says which
    /// version wrote it.
    /// </para>
    /// </summary>
    internal static class LastServerExport
    {
        internal const string FileName = "cysara-last-server.json";

        internal static void Write(string serverVersion, List<KeyValuePair<string, string>> values)
        {
            try
            {
                // Only a client connected to a server, and only when it sent settings.
                if (ZNet.instance == null || ZNet.instance.IsServer()
                    || values == null || values.Count == 0)
                    return;

                string world = "";
                // A failed lookup leaves the field empty instead of losing the whole file.
                try { world = ZNet.instance.GetWorldName() ?? ""; } catch (Exception) { world = ""; }

                string address = "";
                try
                {
                    ZNetPeer server = ZNet.instance.GetServerPeer();
                    address = server != null && server.m_socket != null ? server.m_socket.GetHostName() ?? "" : "";
                }
                catch (Exception) { address = ""; }

                // The time is taken in UTC, matching the literal Z in the rendered timestamp.
                string json = Render(world, address, serverVersion ?? "", DateTime.UtcNow, values);

                // Written to a temporary name and then moved, so a reader never catches the file
                // half-written.
                string path = Path.Combine(BepInEx.Paths.ConfigPath, FileName);
                // The file is written as UTF-8 without a byte order mark.
                string temporary = path + ".new";
                File.WriteAllText(temporary, json, new UTF8Encoding(false));
                // File.Replace needs the destination to exist, so the first write uses Move
                // instead.
                if (File.Exists(path))
                    File.Replace(temporary, path, null);
                else
                    File.Move(temporary, path);

                Plugin.Log.LogInfo("Wrote this server's " + values.Count + " CysaRa settings to "
                    + FileName + ", so the launcher can copy them for single player.");
            }
            catch (Exception e)
            {
                // Any failure is only logged, so a connection never fails because of this file.
                Plugin.Log.LogWarning("Could not write " + FileName + ": " + e.Message);
            }
        }

        internal static string Render(string world, string address, string version, DateTime utc,
            List<KeyValuePair<string, string>> values)
        {
            var s = new StringBuilder();
            // JSON is built by hand, with every key and value written as a string.
            s.Append("{\n");
            s.Append("  \"world\": ").Append(Quote(world)).Append(",\n");
            s.Append("  \"address\": ").Append(Quote(address)).Append(",\n");
            s.Append("  \"version\": ").Append(Quote(version)).Append(",\n");
            s.Append("  \"client\": ").Append(Quote("1.63.0")).Append(",\n");
            s.Append("  \"when\": ").Append(Quote(utc.ToString(
                "yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture))).Append(",\n");
            s.Append("  \"values\": {");
            for (int i = 0; i < values.Count; i++)
            {
                // The comma goes before each entry after the first, so no trailing comma appears.
                // An empty list still renders as a valid empty object.
                s.Append(i == 0 ? "\n" : ",\n");
                s.Append("    ").Append(Quote(values[i].Key)).Append(": ").Append(Quote(values[i].Value));
            }
            s.Append("\n  }\n}\n");
            return s.ToString();
        }

        private static string Quote(string s)
        {
            var r = new StringBuilder("\"");
            string value = s ?? "";
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                switch (c)
                {
                    case '"': r.Append("\\\""); break;
                    case '\\': r.Append("\\\\"); break;
                    case '\n': r.Append("\\n"); break;
                    case '\r': r.Append("\\r"); break;
                    case '\t': r.Append("\\t"); break;
                    default:
                        if (c < ' ') { r.Append("\\u"); r.Append(((int)c).ToString("x4")); }
                        else r.Append(c);
                        break;
                }
            }

            return r.Append('"').ToString();
        }
    }
}
