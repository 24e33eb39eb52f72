using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Extensions;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    /// <summary>
    /// Extra loading screen tips: tips about the supporter legendaries, one per feature that would otherwise never be
    /// mentioned while it is switched on, and whatever a tip file holds. A tip file (tips.txt) under config/CysaRa/Loading
    /// is read, and the pictures in the same folder take the place of the loading screen's picture. The tips are added in a
    /// prefix of Hud.ShuffleTips and taken out again when the list is next rebuilt.
    /// The host's tips and pictures reach the players who join: each player asks once a session, and what comes back is kept
    /// in a cache folder per server.
    /// Turned off, or the player has stepped aside: the list is restored and nothing is added.
    /// </summary>
    [HarmonyPatch]
    internal static class LoadingScreen
    {
        internal static PlayerOption<bool> Enabled;

        internal const string AsideKey = "1 - Quality of Life/Loading screen tips";

        private const string AskCall = "CysaRa_LoadingAsk";
        private const string TipsCall = "CysaRa_LoadingTips";
        private const string ImageCall = "CysaRa_LoadingImage";

        private const int MostImages = 4;
        /// <summary>
        /// The limit is in bytes and is checked by both the sender and the receiver.
        /// </summary>
        private const int BiggestImage = 400000;
        /// At most this many lines are read from a tip file or taken from the server.
        private const int MostTips = 40;

        private static bool On
        {
            // A missing option counts as off, and stepping aside overrides the option.
            get { return Enabled != null && Enabled.Value && !StepAside.IsAside(AsideKey); }
        }

        private static readonly AccessTools.FieldRef<string> ServerHost = SafeAccess.StaticFieldRef<string>(typeof(ZNet), "m_serverHost");
        private static readonly AccessTools.FieldRef<int> ServerPort = SafeAccess.StaticFieldRef<int>(typeof(ZNet), "m_serverHostPort");

        /// The game's image loaders, looked up by name; if they are missing, a file that will not load is skipped.
        private static readonly Func<Texture2D, byte[], bool> Decode =
            SafeAccess.Call<Func<Texture2D, byte[], bool>>(typeof(ImageConversion), "LoadImage", new Type[] { typeof(Texture2D), typeof(byte[]) });
        private static readonly Func<Texture2D, byte[], bool, bool> DecodeSealed =
            SafeAccess.Call<Func<Texture2D, byte[], bool, bool>>(typeof(ImageConversion), "LoadImage", new Type[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });

        /// The tips put into the game's list, so they can be taken out again.
        private static readonly List<string> Added = new List<string>();
        private static readonly List<Sprite> Pictures = new List<Sprite>();
        private static Sprite _gameImage;
        private static string _picturesFrom;
        /// The names, sizes and hashes of the pictures last loaded, so an unchanged set is not loaded again.
        private static string _picturesKey;

        private static string Folder { get { return System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "CysaRa", "Loading"); } }
        private static string CacheRoot { get { return System.IO.Path.Combine(BepInEx.Paths.CachePath, "CysaRa", "loading"); } }

        /// The server's host and port, or the world's name, made safe for a folder name.
        private static string ServerKey()
        {
            string host = ServerHost != null ? ServerHost() ?? "" : "";
            int port = ServerPort != null ? ServerPort() : 0;
            // Without a host, as when playing a local world, the world's name is used instead.
            string name = host.Length > 0 ? host + "_" + port : (ZNet.instance != null ? ZNet.instance.GetWorldName() : "");
            var key = new System.Text.StringBuilder();
            foreach (char c in name ?? "")
            {
                key.Append(char.IsLetterOrDigit(c) ? c : '_');
            }
            // A name with no characters left falls back to "local".
            return key.Length > 0 ? key.ToString() : "local";
        }

        /// The lines of tips.txt in a folder, without markup, blank lines and lines starting with #.
        private static List<string> ReadTips(string folder)
        {
            var tips = new List<string>();
            try
            {
                string file = System.IO.Path.Combine(folder, "tips.txt");
                if (System.IO.File.Exists(file))
                {
                    foreach (string line in System.IO.File.ReadAllLines(file))
                    {
                        // Angle brackets are removed so a tip cannot carry rich text tags into the
                        // loading screen.
                        string tip = line.Trim().Replace("<", "").Replace(">", "");
                        // Lines past MostTips are still read but dropped.
                        if (tip.Length > 0 && !tip.StartsWith("#", StringComparison.Ordinal) && tips.Count < MostTips)
                        {
                            tips.Add(tip);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not read loading screen tips from " + folder + ": " + ex.Message);
            }
            return tips;
        }

        /// The png and jpg files in a folder, sorted by name. A sub folder is not followed.
        private static List<string> ImageFiles(string folder)
        {
            var files = new List<string>();
            try
            {
                if (System.IO.Directory.Exists(folder))
                {
                    foreach (string file in System.IO.Directory.GetFiles(folder))
                    {
                        string extension = System.IO.Path.GetExtension(file).ToLowerInvariant();
                        if (extension == ".png" || extension == ".jpg" || extension == ".jpeg")
                        {
                            files.Add(file);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not list loading screen pictures in " + folder + ": " + ex.Message);
            }
            // The list is sorted after it is gathered, so the pictures and the pictures key keep
            // the same order between runs.
            files.Sort(StringComparer.OrdinalIgnoreCase);
            return files;
        }

        private static Sprite Load(string file)
        {
            Texture2D texture = null;
            try
            {
                byte[] data = System.IO.File.ReadAllBytes(file);
                // The 2x2 size is only a starting point; LoadImage resizes the texture to the
                // decoded image.
                texture = new Texture2D(2, 2);
                // The three-argument loader is tried first, with true so the texture keeps no
                // readable copy. The two-argument loader is the fallback. If neither was found,
                // the condition fails and the file is skipped like a bad image.
                if (!(DecodeSealed != null ? DecodeSealed(texture, data, true) : (Decode != null && Decode(texture, data))))
                {
                    UnityEngine.Object.Destroy(texture);
                    return null;
                }
                return Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            }
            catch (Exception ex)
            {
                // A texture made before the failure is destroyed so a bad file leaves nothing
                // behind.
                if (texture != null) { UnityEngine.Object.Destroy(texture); }
                Plugin.Log.LogWarning("Could not load the loading screen picture " + System.IO.Path.GetFileName(file) + ": " + ex.Message);
                return null;
            }
        }

        /// Every file by name, size, and a hash of its bytes, so a changed folder reloads the pictures and an unchanged folder does not.
        private static string PicturesKey(List<string> files)
        {
            var key = new System.Text.StringBuilder();
            foreach (string file in files)
            {
                key.Append(file).Append('|');
                try
                {
                    var info = new System.IO.FileInfo(file);
                    key.Append(info.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('|');
                    using (var sha = System.Security.Cryptography.SHA256.Create())
                    {
                        key.Append(Convert.ToBase64String(sha.ComputeHash(System.IO.File.ReadAllBytes(file))));
                    }
                }
                catch (Exception)
                {
                    // A file that cannot be read still marks the key, so its later recovery
                    // changes the key.
                    key.Append('?');
                }
                key.Append('\n');
            }
            return key.ToString();
        }

        /// The player's own pictures and those cached for the server, in a stable order.
        private static void LoadPictures(string server, Image shown)
        {
            string key = server ?? "";
            // The folder pair is looked at again only when the server key differs from the last
            // call. GotTips and GotImage reset _picturesFrom to null so that the next rebuild
            // comes back here even for the same server.
            if (key == _picturesFrom)
            {
                return;
            }
            _picturesFrom = key;

            var files = ImageFiles(Folder);
            if (!string.IsNullOrEmpty(server))
            {
                files.AddRange(ImageFiles(System.IO.Path.Combine(CacheRoot, server)));
            }
            /// The pictures are loaded again only when their files have changed.
            string loaded = PicturesKey(files);
            // Even when the key is reset, sprites are rebuilt only if a name, size or content hash
            // differs. An unchanged set keeps its loaded sprites and textures.
            if (loaded == _picturesKey)
            {
                return;
            }
            _picturesKey = loaded;

            var old = new List<Sprite>(Pictures);
            Pictures.Clear();
            foreach (string file in files)
            {
                Sprite sprite = Load(file);
                if (sprite != null)
                {
                    Pictures.Add(sprite);
                }
            }

            // Nothing was loaded before, so nothing needs moving or destroying.
            if (old.Count == 0)
            {
                return;
            }

            /// A loading screen still showing one of the old pictures is moved off it before that picture is destroyed.
            if (shown != null && shown.sprite != null && old.Contains(shown.sprite))
            {
                // The Image is moved onto a new picture, or back to the game's picture if none
                // loaded. This keeps it from pointing at a destroyed sprite.
                shown.sprite = Pictures.Count > 0 ? Pictures[0] : _gameImage;
            }
            foreach (Sprite image in old)
            {
                if (image == null)
                {
                    continue;
                }
                Texture2D texture = image.texture;
                // The sprite and its texture are destroyed separately, because destroying a sprite
                // leaves its texture alive.
                UnityEngine.Object.Destroy(image);
                if (texture != null)
                {
                    UnityEngine.Object.Destroy(texture);
                }
            }
        }

        /// Runs before the game shuffles its tips, so the added ones are shuffled with them.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Hud), "ShuffleTips")]
        private static void AddTips(Hud __instance)
        {
            if (__instance == null || __instance.m_loadingTips == null)
            {
                return;
            }
            /// Removed first, so turning the feature off (or stepping aside) puts the list back as it was.
            foreach (string tip in Added)
            {
                // Only strings this class added are in Added; lines the game already had were
                // never recorded, so they stay.
                __instance.m_loadingTips.Remove(tip);
            }
            Added.Clear();

            if (!On)
            {
                /// The game's own picture goes back as well.
                if (_gameImage != null && __instance.m_loadingImage != null)
                {
                    __instance.m_loadingImage.sprite = _gameImage;
                }
                return;
            }

            // A server key exists only on a client; the host, or a single player hosting, reads
            // only its own folder.
            string server = ZNet.instance != null && !ZNet.instance.IsServer() ? ServerKey() : null;

            var extra = new List<string>();
            foreach (Tip tip in Ours)
            {
                bool relevant;
                // A check that throws leaves its tip out rather than stopping the rebuild.
                try
                {
                    relevant = tip.When();
                }
                catch (Exception)
                {
                    relevant = false;
                }
                if (relevant)
                {
                    // A tip without Arg gets the item browser's key, or an empty string when that
                    // option is missing.
                    extra.Add(Loc.T(tip.Key, tip.Arg != null ? tip.Arg() : KeyName()));
                }
            }
            // The order is the plugin's tips, then the player's file, then the server's cache;
            // duplicates among them are added once, by the Contains check below.
            extra.AddRange(ReadTips(Folder));
            if (server != null)
            {
                extra.AddRange(ReadTips(System.IO.Path.Combine(CacheRoot, server)));
            }

            foreach (string tip in extra)
            {
                /// A line already in the game's own list is left where the game put it.
                if (!__instance.m_loadingTips.Contains(tip))
                {
                    __instance.m_loadingTips.Add(tip);
                    Added.Add(tip);
                }
            }

            // The game's picture is captured only once, and before any of ours is assigned below.
            // A later call would otherwise record one of our sprites as the game's.
            if (__instance.m_loadingImage != null && _gameImage == null)
            {
                _gameImage = __instance.m_loadingImage.sprite;
            }
            // Pictures are loaded after the game's picture is captured, so _gameImage is set
            // before any old picture is destroyed.
            LoadPictures(server, __instance.m_loadingImage);

            /// A picture in the Loading folder, or one from the server, replaces the game's one.
            if (__instance.m_loadingImage != null && Pictures.Count > 0)
            {
                // A new picture is picked at random on every shuffle, from the player's and the
                // server's pictures together.
                __instance.m_loadingImage.sprite = Pictures[UnityEngine.Random.Range(0, Pictures.Count)];
            }
        }

        private static string KeyName()
        {
            return ItemBrowser.Key != null ? ItemBrowser.Key.Value.ToString() : "";
        }

        /// One tip of the plugin's own, with when it is worth saying and what fills its placeholder; the item browser's key when nothing else does.
        private sealed class Tip
        {
            public string Key;
            public Func<bool> When;
            public Func<string> Arg;
        }

        private static readonly Tip[] Ours = new Tip[]
        {
            // Supporter legendaries
            new Tip { Key = "qol_tip_legend_key", When = () => SupporterLegendaries.Loot && Guide.KeyText(LegendForms.TurnKey) != null, Arg = () => Guide.KeyText(LegendForms.TurnKey) },
            new Tip { Key = "qol_tip_legend_lands", When = () => SupporterLegendaries.Loot },
            new Tip { Key = "qol_tip_legend_carriers", When = () => SupporterLegendaries.Loot },
            new Tip { Key = "qol_tip_legend_rumours", When = () => LegendRumours.On },
            new Tip { Key = "qol_tip_legend_fetters", When = () => SupporterLegendaries.Loot },
            new Tip { Key = "qol_tip_legend_nornahjol", When = () => SupporterLegendaries.Loot },
            new Tip { Key = "qol_tip_legend_hrodvitnir", When = () => SupporterLegendaries.Loot },
            // Features that would otherwise never be mentioned
            new Tip { Key = "qol_tip_browser", When = () => ItemBrowser.Enabled != null && ItemBrowser.Enabled.Value },
            new Tip { Key = "qol_tip_fuel", When = () => StationAutomation.Enabled != null && StationAutomation.Enabled.Value },
            new Tip { Key = "qol_tip_chestnames", When = () => ChestNames.Enabled != null && ChestNames.Enabled.Value },
            new Tip { Key = "qol_tip_gizmo", When = () => Plugin.FreeRotationEnabled != null && Plugin.FreeRotationEnabled.Value },
            new Tip { Key = "qol_tip_timers", When = () => StationTimers.Enabled != null && StationTimers.Enabled.Value },
            new Tip { Key = "qol_tip_forecast", When = () => WeatherForecast.Enabled != null && WeatherForecast.Enabled.Value },
            new Tip { Key = "qol_tip_hudlayout", When = () => Plugin.HudLayoutEnabled != null && Plugin.HudLayoutEnabled.Value },
            new Tip { Key = "qol_tip_quickfill", When = () => Plugin.QuickFillStations != null && Plugin.QuickFillStations.Value },
            new Tip { Key = "qol_tip_craftsearch", When = () => Plugin.CraftingSearch != null && Plugin.CraftingSearch.Value },
            new Tip { Key = "qol_tip_torches", When = () => FireKeeping.TimedTorches != null && FireKeeping.TimedTorches.Value != "Off" },
            new Tip { Key = "qol_tip_hiplantern", When = () => Lanterns.HipLantern != null && Lanterns.HipLantern.Value },
            new Tip { Key = "qol_tip_seasons", When = () => Seasons.Active },
            new Tip { Key = "qol_tip_companions", When = () => Plugin.CompanionsEnabled != null && Plugin.CompanionsEnabled.Value },
            new Tip { Key = "qol_tip_smoke", When = () => Plugin.SmokeSize != null && Plugin.SmokeSize.Value <= 0.001f }
        };

        // === server sync ===================================================================

        private static bool _asked;
        private static bool _registered;

        /// The calls are registered anew for every session.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Game), "Start")]
        private static void Register()
        {
            // The flags are reset each session, so a new connection asks again and registers on
            // the new router.
            _asked = false;
            _registered = false;
            if (ZRoutedRpc.instance == null)
            {
                return;
            }
            try
            {
                ZRoutedRpc.instance.Register(AskCall, Asked);
                ZRoutedRpc.instance.Register<ZPackage>(TipsCall, GotTips);
                ZRoutedRpc.instance.Register<ZPackage>(ImageCall, GotImage);
                // Tick asks only when all three calls are registered, so no reply arrives without
                // a handler.
                _registered = true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Loading screen tips from the server are off this session: " + ex.Message);
            }
        }

        /// Asks the server once a session, as soon as the player is in the world and the server's peer is known.
        internal static void Tick()
        {
            // Nothing is asked while the feature is off or stepped aside, or on the server itself.
            if (_asked || !_registered || !On || ZNet.instance == null || ZNet.instance.IsServer() || ZRoutedRpc.instance == null || Player.m_localPlayer == null)
            {
                return;
            }
            ZNetPeer peer = ZNet.instance.GetServerPeer();
            if (peer == null)
            {
                return;
            }
            // The flag is set before the call, so a server that never replies is still asked only
            // once.
            _asked = true;
            ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, AskCall);
        }

        /// On the server: the tips first, then no more than MostImages pictures, each no larger than BiggestImage.
        private static void Asked(long sender)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }
            try
            {
                List<string> tips = ReadTips(Folder);
                List<string> files = ImageFiles(Folder);
                var package = new ZPackage();
                package.Write(tips.Count);
                foreach (string tip in tips)
                {
                    package.Write(tip);
                }
                // The tips are sent before any picture. GotTips deletes the cached pictures, so
                // pictures sent first would be wiped.
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, TipsCall, package);

                int sent = 0;
                foreach (string file in files)
                {
                    // The limit applies to pictures actually sent. Four small files are sent even
                    // if larger ones sort before them.
                    if (sent >= MostImages)
                    {
                        break;
                    }
                    var info = new System.IO.FileInfo(file);
                    // Empty files and files over BiggestImage are skipped and do not count toward
                    // MostImages.
                    if (info.Length > 0L && info.Length <= BiggestImage)
                    {
                        var picture = new ZPackage();
                        picture.Write(System.IO.Path.GetFileName(file));
                        picture.Write(System.IO.File.ReadAllBytes(file));
                        ZRoutedRpc.instance.InvokeRoutedRPC(sender, ImageCall, picture);
                        sent++;
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not send loading screen tips to a player: " + ex.Message);
            }
        }

        private static string CacheFolder()
        {
            string folder = System.IO.Path.Combine(CacheRoot, ServerKey());
            System.IO.Directory.CreateDirectory(folder);
            return folder;
        }

        /// The server's tips replace the cached ones; the cached pictures go too, as the server's pictures follow its tips.
        private static void GotTips(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer())
            {
                return;
            }
            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server == null || sender != server.m_uid)
            {
                return;
            }
            try
            {
                // The count is capped at MostTips; a negative count reads nothing. Lines past the
                // cap stay unread in the package.
                int count = Mathf.Min(pkg.ReadInt(), MostTips);
                var tips = new List<string>();
                for (int i = 0; i < count; i++)
                {
                    // Markup is stripped the same way as in ReadTips before the tips are written
                    // to disk.
                    string tip = (pkg.ReadString() ?? "").Replace("<", "").Replace(">", "").Trim();
                    if (tip.Length > 0)
                    {
                        tips.Add(tip);
                    }
                }
                string folder = CacheFolder();
                // Old pictures are cleared before the new tips file is written. Pictures from the
                // server replace them afterwards, one call each.
                foreach (string file in ImageFiles(folder))
                {
                    System.IO.File.Delete(file);
                }
                // An empty list still writes the file, which clears tips cached from an earlier
                // visit.
                System.IO.File.WriteAllLines(System.IO.Path.Combine(folder, "tips.txt"), tips.ToArray());
                _picturesFrom = null; // the next list rebuild re-reads the cache
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not keep the server's loading screen tips: " + ex.Message);
            }
        }

        /// A picture from the server, kept only under its bare file name and only when it is a png or jpg of an allowed size.
        private static void GotImage(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer())
            {
                return;
            }
            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server == null || sender != server.m_uid)
            {
                return;
            }
            try
            {
                // Only the bare file name is kept, so a name with folders in it cannot write
                // outside the cache folder.
                string name = System.IO.Path.GetFileName(pkg.ReadString() ?? "");
                byte[] data = pkg.ReadByteArray();
                string extension = System.IO.Path.GetExtension(name).ToLowerInvariant();
                // The same size limit and extensions as on the sending side are checked again here
                // on receipt.
                if (data == null || data.Length == 0 || data.Length > BiggestImage || (extension != ".png" && extension != ".jpg" && extension != ".jpeg"))
                {
                    return;
                }
                string folder = CacheFolder();
                string path = System.IO.Path.Combine(folder, name);
                // No more than MostImages pictures are kept for a server.
                if (!System.IO.File.Exists(path) && ImageFiles(folder).Count >= MostImages)
                {
                    return;
                }
                System.IO.File.WriteAllBytes(path, data);
                // The picture is picked up on the next list rebuild.
                _picturesFrom = null;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not keep a loading screen picture from the server: " + ex.Message);
            }
        }
    }
}
