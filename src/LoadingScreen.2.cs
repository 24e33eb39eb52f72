/*
 * Adds the plugin's own tips and pictures to the game's loading screen while the player option is
 * on, and undoes them when it is off. Each Hud.ShuffleTips prefix removes the tips added last
 * time, then appends conditional built-in tips, tips from the local folder and tips cached from
 * the server, and swaps in a random loaded picture. A Game.Start postfix registers three routed
 * calls; Tick, when called on a client, asks the server once, and the server answers with its
 * folder's tips and a few images. The client writes these into a per-server cache folder and
 * clears _picturesFrom so the next shuffle reloads pictures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// A loading screen that adapts to how this world plays - tips written by the person who
    /// hosts it, pictures they put there, and a few of its own. This is opt-in: each player
    /// picks it from the settings window, and anyone can Step Aside. With it off, the game's
    /// picture is put back and none of our tips are added.
    ///
    /// The picture shown is picked by the client, not the server.
    [HarmonyPatch]
    internal static class LoadingScreen
    {
        /// <summary>
        /// May be null; On then treats the feature as off.
        /// </summary>
        internal static PlayerOption<bool> Enabled;
        internal const string AsideKey = "1 - Quality of Life/Loading screen tips";

        /// <summary>
        /// Reflected handles to ZNet's static host and port fields; either may be null, and
        /// ServerKey then falls back to an empty host or port 0.
        /// </summary>
        private static readonly AccessTools.FieldRef<string> ServerHost = SafeAccess.StaticFieldRef<string>(typeof(ZNet), "m_serverHost");
        private static readonly AccessTools.FieldRef<int> ServerPort = SafeAccess.StaticFieldRef<int>(typeof(ZNet), "m_serverHostPort");

        /// <summary>
        /// Delegate to ImageConversion.LoadImage; if it could not be bound it is null and Load
        /// returns null for every file.
        /// </summary>
        private static readonly Func<Texture2D, byte[], bool> Decode = SafeAccess.Call<Func<Texture2D, byte[], bool>>(typeof(UnityEngine.ImageConversion), "LoadImage", typeof(Texture2D), typeof(byte[]));

        private static bool On
        {
            // True only when the option exists, is set, and the player has not stepped aside under
            // AsideKey.
            get { return Enabled != null && Enabled.Value && !StepAside.IsAside(AsideKey); }
        }

        /// The tips we added on the last shuffle; they are taken out again before the next one,
        /// so the game's own tips are never removed and ours never pile up.
        private static readonly List<string> Added = new List<string>();
        /// <summary>
        /// Sprites loaded for the key stored in _picturesFrom.
        /// </summary>
        private static readonly List<Sprite> Pictures = new List<Sprite>();
        /// <summary>
        /// The game's own loading sprite, captured once before the first replacement so it can be
        /// restored when the feature is off.
        /// </summary>
        private static Sprite _gameImage;
        /// <summary>
        /// Key whose pictures are in Pictures: "" means the local folder only; null means nothing
        /// is loaded, or a reload is forced after new server files arrive.
        /// </summary>
        private static string _picturesFrom;
        /// <summary>
        /// Set once the server has been asked, so a session asks at most once; reset in Register.
        /// </summary>
        private static bool _asked;
        /// <summary>
        /// True only when all three calls registered; Tick does nothing otherwise.
        /// </summary>
        private static bool _registered;

        /// <summary>
        /// Call names must match on server and client, since both register and invoke them by these
        /// strings.
        /// </summary>
        private const string AskCall = "CysaRa_LoadingAsk";
        private const string TipsCall = "CysaRa_LoadingTips";
        private const string ImageCall = "CysaRa_LoadingImage";
        /// <summary>
        /// Caps the images the server sends per request and the images a client keeps per server.
        /// </summary>
        private const int MostImages = 4;
        private const int BiggestImage = 400000; // a loading screen picture, not a video
        /// <summary>
        /// Cap on tips read from one tips.txt and on tips accepted from the server.
        /// </summary>
        private const int MostTips = 40;

        /// <summary>
        /// Folder read for local tips and pictures, and the folder a server serves from.
        /// </summary>
        private static string Folder => Path.Combine(Paths.ConfigPath, "CysaRa", "Loading");
        /// <summary>
        /// Each server gets its own subfolder here, named by ServerKey.
        /// </summary>
        private static string CacheRoot => Path.Combine(Paths.CachePath, "CysaRa", "loading");

        /// <summary>
        /// Builds a folder-safe name for the current server: host "host-a" with port 2456 gives
        /// "host_a_2456". Without a host it uses the world name, and an empty result becomes
        /// "local". Dots and slashes become '_', so the key cannot step out of CacheRoot.
        /// </summary>
        private static string ServerKey()
        {
            string host = ServerHost == null ? "" : (ServerHost.Invoke() ?? "");
            int port = ServerPort != null ? ServerPort.Invoke() : 0;
            string raw = host.Length > 0 ? host + "_" + port : (ZNet.instance != null ? ZNet.instance.GetWorldName() : "");
            var sb = new System.Text.StringBuilder();
            foreach (char c in (raw ?? ""))
                sb.Append(char.IsLetterOrDigit(c) ? c : '_');
            return sb.Length > 0 ? sb.ToString() : "local";
        }

        /// <summary>
        /// Trimming happens before the '#' check, so an indented "# note" is still skipped.
        /// </summary>
        private static List<string> ReadTips(string folder)
        {
            var tips = new List<string>();
            try
            {
                string file = Path.Combine(folder, "tips.txt");
                if (File.Exists(file))
                    foreach (string line in File.ReadAllLines(file))
                    {
                        // Angle brackets are removed so a line cannot carry rich-text tags onto
                        // the loading screen.
                        string t = line.Trim().Replace("<", "").Replace(">", "");
                        if (t.Length > 0 && !t.StartsWith("#", StringComparison.Ordinal) && tips.Count < MostTips)
                            tips.Add(t);
                    }
            }
            catch (Exception e)
            {
                // On a read error the tips gathered so far are still returned.
                CysaRa.Plugin.Log.LogWarning("Could not read loading screen tips from " + folder + ": " + e.Message);
            }
            return tips;
        }

        /// <summary>
        /// Returns .png, .jpg and .jpeg files, matched case-insensitively; a missing folder or
        /// listing error gives an empty list.
        /// </summary>
        private static List<string> ImageFiles(string folder)
        {
            var files = new List<string>();
            try
            {
                if (Directory.Exists(folder))
                    foreach (string f in Directory.GetFiles(folder))
                    {
                        string ext = Path.GetExtension(f).ToLowerInvariant();
                        if (ext == ".png" || ext == ".jpg" || ext == ".jpeg") files.Add(f);
                    }
            }
            catch (Exception e)
            {
                CysaRa.Plugin.Log.LogWarning("Could not list loading screen pictures in " + folder + ": " + e.Message);
            }
            // Sorting makes the order stable, which matters for which images the server sends
            // first under MostImages.
            files.Sort(StringComparer.OrdinalIgnoreCase);
            return files;
        }

        private static Sprite Load(string file)
        {
            try
            {
                byte[] data = File.ReadAllBytes(file);
                // A 2x2 placeholder; LoadImage resizes it to the decoded picture.
                var tex = new Texture2D(2, 2);
                if (Decode == null || !Decode(tex, data)) return null;
                // The sprite covers the whole texture with a centred pivot.
                return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            }
            catch (Exception e)
            {
                CysaRa.Plugin.Log.LogWarning("Could not load the loading screen picture " + Path.GetFileName(file) + ": " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Skips all work when the same key was loaded last time. A null or empty server both map
        /// to "", so only local pictures load; otherwise local pictures come first, then the
        /// server's cached ones.
        /// </summary>
        private static void LoadPictures(string server)
        {
            string key = server ?? "";
            if (key == _picturesFrom) return;
            _picturesFrom = key;
            Pictures.Clear();
            List<string> files = ImageFiles(Folder);
            if (!string.IsNullOrEmpty(server)) files.AddRange(ImageFiles(Path.Combine(CacheRoot, server)));
            foreach (string f in files)
            {
                Sprite s = Load(f);
                if (s != null) Pictures.Add(s);
            }
        }

        /// <summary>
        /// As a prefix it runs before the game shuffles, so the added tips take part in that
        /// shuffle.
        /// </summary>
        [HarmonyPatch(typeof(Hud), "ShuffleTips"), HarmonyPrefix]
        private static void AddTips(Hud __instance)
        {
            // Without a tips list there is nothing to add to or clean up.
            if (__instance == null || __instance.m_loadingTips == null) return;

            // Put back what we added last time, so turning this off (or refreshing) leaves no
            // trace - we only ever ADD tips, never remove the original ones.
            foreach (string t in Added) __instance.m_loadingTips.Remove(t);
            // Added now matches what is in the list, which is nothing of ours.
            Added.Clear();

            // Switched off: the game's picture comes back too.
            if (!On)
            {
                // If the feature was never on, _gameImage is still null and the current sprite is
                // left alone.
                if (_gameImage != null && __instance.m_loadingImage != null) __instance.m_loadingImage.sprite = _gameImage;
                return;
            }

            // A server key only on a client of a remote server; the host, or no network, uses the
            // local folder alone.
            string server = (ZNet.instance != null && !ZNet.instance.IsServer()) ? ServerKey() : null;

            // Tips that only say something when there is something to say.
            var lines = new List<string>();
            foreach (Tip tip in Ours)
            {
                bool show;
                // A condition that throws just hides its tip instead of breaking the shuffle.
                try { show = tip.When(); }
                catch (Exception) { show = false; }
                // Arg, when present, gives the text's argument; otherwise the ItemBrowser key name
                // is used.
                if (show) lines.Add(Loc.T(tip.Key, tip.Arg != null ? tip.Arg() : KeyName()));
            }
            lines.AddRange(ReadTips(Folder));
            if (server != null) lines.AddRange(ReadTips(Path.Combine(CacheRoot, server)));

            // Tips already in the game's list are neither added nor recorded in Added, so a later
            // cleanup never removes one of the game's own tips.
            foreach (string t in lines)
                if (!__instance.m_loadingTips.Contains(t))
                {
                    __instance.m_loadingTips.Add(t);
                    Added.Add(t);
                }

            // Pictures - replace the game's one each time, or leave it.
            LoadPictures(server);
            if (__instance.m_loadingImage != null)
            {
                if (_gameImage == null) _gameImage = __instance.m_loadingImage.sprite;
                // Random.Range with ints excludes the upper bound, so the index runs from 0 to
                // Count - 1; with no pictures the current sprite stays.
                if (Pictures.Count > 0) __instance.m_loadingImage.sprite = Pictures[UnityEngine.Random.Range(0, Pictures.Count)];
            }
        }

        /// <summary>
        /// Empty when ItemBrowser.Key is null.
        /// </summary>
        private static string KeyName() { return ItemBrowser.Key != null ? ItemBrowser.Key.Value.ToString() : ""; }

        [HarmonyPatch(typeof(Game), "Start"), HarmonyPostfix]
        private static void Register()
        {
            // Each Game.Start begins a new session that may ask again.
            _asked = false;
            _registered = false;
            if (ZRoutedRpc.instance == null) return;
            try
            {
                // Any failure here leaves _registered false and the feature runs on local files
                // only.
                ZRoutedRpc.instance.Register(AskCall, new Action<long>(Asked));
                ZRoutedRpc.instance.Register<ZPackage>(TipsCall, GotTips);
                ZRoutedRpc.instance.Register<ZPackage>(ImageCall, GotImage);
                _registered = true;
            }
            catch (Exception e)
            {
                CysaRa.Plugin.Log.LogWarning("Loading screen tips from the server are off this session: " + e.Message);
            }
        }

        /// On the player's side - ask the server once a world is joined. The server answers
        /// with whatever it has in its folder.
        internal static void Tick()
        {
            // Runs only on a registered client with the feature on and a spawned local player, and
            // only until one ask has gone out.
            if (_asked || !_registered || !On || ZNet.instance == null || ZNet.instance.IsServer()
                || ZRoutedRpc.instance == null || Player.m_localPlayer == null) return;
            ZNetPeer peer = ZNet.instance.GetServerPeer();
            if (peer == null) return;
            // Marked before sending, so a failed send is not retried this session.
            _asked = true;
            ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, AskCall);
        }

        /// <summary>
        /// Server side only: sends one package holding a count and then each tip, then one call per
        /// image. Empty files or files over BiggestImage are skipped and do not count towards
        /// MostImages.
        /// </summary>
        private static void Asked(long sender)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            try
            {
                List<string> tips = ReadTips(Folder);
                List<string> images = ImageFiles(Folder);

                var pkg = new ZPackage();
                pkg.Write(tips.Count);
                foreach (string t in tips) pkg.Write(t);
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, TipsCall, pkg);

                int sent = 0;
                foreach (string f in images)
                {
                    if (sent >= MostImages) break;
                    var fi = new FileInfo(f);
                    if (fi.Length <= 0 || fi.Length > BiggestImage) continue;
                    var p = new ZPackage();
                    p.Write(Path.GetFileName(f));
                    p.Write(File.ReadAllBytes(f));
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, ImageCall, p);
                    sent++;
                }
            }
            catch (Exception e)
            {
                CysaRa.Plugin.Log.LogWarning("Could not send loading screen tips to a player: " + e.Message);
            }
        }

        /// <summary>
        /// Cache folder for the current server, created if missing.
        /// </summary>
        private static string CacheFolder()
        {
            string folder = Path.Combine(CacheRoot, ServerKey());
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static void GotTips(long sender, ZPackage pkg)
        {
            // Ignores anything not sent by the connected server peer, and ignores it on the server
            // itself.
            if (ZNet.instance == null || ZNet.instance.IsServer() || ZNet.instance.GetServerPeer() == null || sender != ZNet.instance.GetServerPeer().m_uid) return;
            try
            {
                // The count is capped at MostTips; a negative count makes the loop run zero times.
                int count = Mathf.Min(pkg.ReadInt(), MostTips);
                var lines = new List<string>();
                for (int i = 0; i < count; i++)
                {
                    string t = (pkg.ReadString() ?? "").Replace("<", "").Replace(">", "").Trim();
                    if (t.Length > 0) lines.Add(t);
                }
                string folder = CacheFolder();
                // replace what this server gave us before, rather than letting them pile up
                foreach (string old in ImageFiles(folder)) File.Delete(old);
                File.WriteAllLines(Path.Combine(folder, "tips.txt"), lines.ToArray());
                // Forces LoadPictures to reload on the next shuffle.
                _picturesFrom = null;
            }
            catch (Exception e)
            {
                CysaRa.Plugin.Log.LogWarning("Could not keep the server's loading screen tips: " + e.Message);
            }
        }

        private static void GotImage(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer() || ZNet.instance.GetServerPeer() == null || sender != ZNet.instance.GetServerPeer().m_uid) return;
            try
            {
                // GetFileName strips any directory parts, so the file is written inside the cache
                // folder.
                string name = Path.GetFileName(pkg.ReadString() ?? "");
                byte[] data = pkg.ReadByteArray();
                string ext = Path.GetExtension(name).ToLowerInvariant();
                // The same size and extension rules as on the sending side.
                if (data == null || data.Length == 0 || data.Length > BiggestImage || (ext != ".png" && ext != ".jpg" && ext != ".jpeg")) return;
                string folder = CacheFolder();
                // No more than MostImages pictures are kept for a server.
                if (!File.Exists(Path.Combine(folder, name)) && ImageFiles(folder).Count >= MostImages) return;
                File.WriteAllBytes(Path.Combine(folder, name), data);
                _picturesFrom = null;
            }
            catch (Exception e)
            {
                CysaRa.Plugin.Log.LogWarning("Could not keep a loading screen picture from the server: " + e.Message);
            }
        }

        /// <summary>
        /// A built-in tip: Key is the text key for Loc.T, When decides whether it shows, and Arg
        /// optionally supplies the text's argument.
        /// </summary>
        private sealed class Tip
        {
            public string Key;
            public Func<bool> When;
            public Func<string> Arg;
        }

        /// <summary>
        /// Tips are checked and added in this order on every shuffle.
        /// </summary>
        private static readonly Tip[] Ours =
        {
            new Tip { Key = "qol_tip_legend_key", When = delegate { return SupporterLegendaries.Loot && Guide.KeyText(LegendForms.TurnKey) != null; }, Arg = delegate { return Guide.KeyText(LegendForms.TurnKey); } },
            new Tip { Key = "qol_tip_legend_lands", When = delegate { return SupporterLegendaries.Loot; } },
            new Tip { Key = "qol_tip_legend_carriers", When = delegate { return SupporterLegendaries.Loot; } },
            new Tip { Key = "qol_tip_legend_rumours", When = delegate { return LegendRumours.On; } },
            new Tip { Key = "qol_tip_legend_fetters", When = delegate { return SupporterLegendaries.Loot; } },
            new Tip { Key = "qol_tip_legend_nornahjol", When = delegate { return SupporterLegendaries.Loot; } },
            new Tip { Key = "qol_tip_legend_hrodvitnir", When = delegate { return SupporterLegendaries.Loot; } },
            new Tip { Key = "qol_tip_browser", When = delegate { return ItemBrowser.Enabled != null && ItemBrowser.Enabled.Value; } },
            new Tip { Key = "qol_tip_fuel", When = delegate { return StationAutomation.Enabled != null && StationAutomation.Enabled.Value; } },
            new Tip { Key = "qol_tip_chestnames", When = delegate { return ChestNames.Enabled != null && ChestNames.Enabled.Value; } },
            new Tip { Key = "qol_tip_gizmo", When = delegate { return Plugin.FreeRotationEnabled != null && Plugin.FreeRotationEnabled.Value; } },
            new Tip { Key = "qol_tip_timers", When = delegate { return StationTimers.Enabled != null && StationTimers.Enabled.Value; } },
            new Tip { Key = "qol_tip_forecast", When = delegate { return WeatherForecast.Enabled != null && WeatherForecast.Enabled.Value; } },
            new Tip { Key = "qol_tip_hudlayout", When = delegate { return Plugin.HudLayoutEnabled != null && Plugin.HudLayoutEnabled.Value; } },
            new Tip { Key = "qol_tip_quickfill", When = delegate { return Plugin.QuickFillStations != null && Plugin.QuickFillStations.Value; } },
            new Tip { Key = "qol_tip_craftsearch", When = delegate { return Plugin.CraftingSearch != null && Plugin.CraftingSearch.Value; } },
            new Tip { Key = "qol_tip_torches", When = delegate { return FireKeeping.TimedTorches != null && FireKeeping.TimedTorches.Value != "Off"; } },
            new Tip { Key = "qol_tip_hiplantern", When = delegate { return Lanterns.HipLantern != null && Lanterns.HipLantern.Value; } },
            new Tip { Key = "qol_tip_seasons", When = delegate { return Seasons.Active; } },
            new Tip { Key = "qol_tip_companions", When = delegate { return Plugin.CompanionsEnabled != null && Plugin.CompanionsEnabled.Value; } },
            new Tip { Key = "qol_tip_smoke", When = delegate { return Plugin.SmokeSize != null && Plugin.SmokeSize.Value <= 0.001f; } },
        };
    }
}
