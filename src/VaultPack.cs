/*
 * Keeps one working set of vault definitions: the legends, gear and sets embedded in the assembly,
 * plus kits that add-ons register, optionally overlaid by a signed pack. The pack comes from the
 * file saved under the config folder, from the website, or from the server the game is connected
 * to. Every pack text goes through Read, which opens the signature before parsing anything, and
 * Apply hands the result to SupporterLegendaries and VaultGear. Static fields hold the shared
 * state: _local for the newest pack kept on this machine, _server for the server's pack, and
 * _active for the pack in use. While _onServerPack is set, a website download is saved but not
 * applied until the game leaves the server. A client asks over AskRpc, and the server answers over
 * PackRpc with its active pack's signed text, gzipped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Networking;

namespace CysaRa.Content
{
    // The legendary vault: the pack of supporter legendaries arrives from the website, signed, and needs
    // nothing but a restart to be in the game.
    //
    // The pack - a JSON manifest signed with the deploy key, listing the bundles with the sha256 of each -
    // is checked signature first and only read then, and a server hands its pack to whoever joins.
    //
    // A pack's bundle is checked against the sha256 the signature covers before it is saved or opened.
    //
    // A pack that fails either check is ignored entirely, and the legendaries the release shipped with are
    // used instead, so a broken download cannot take a legendary away.
    [HarmonyPatch]
    internal static class VaultPack
    {
        /// <summary>
        /// One address serves both requests: the manifest is asked for with a v query, and each
        /// bundle with a bundle query naming its file.
        /// </summary>
        internal const string SiteUrl = "https://mods.example/vault.php";
        /// <summary>
        /// The client invokes AskRpc on the server and the server answers with PackRpc;
        /// OnConnection registers on each side only the one that side receives.
        /// </summary>
        internal const string AskRpc = "MP_VaultAsk";
        internal const string PackRpc = "MP_VaultPack";

        /// <summary>
        /// Name of the embedded JSON resource that Builtin reads once.
        /// </summary>
        private const string BuiltinResource = "CysaRa.Vault.builtin.json";
        /// <summary>
        /// Used both as the folder name under the config path and as the value a manifest's pack
        /// field must hold before Read accepts it.
        /// </summary>
        private const string PackName = "cysara-vault";
        /// <summary>
        /// 64 * 1024 * 1024 = 67,108,864 bytes; a larger download is refused before its hash is
        /// computed.
        /// </summary>
        private const int MaxBundleBytes = 64 * 1024 * 1024;

        /// <summary>
        /// A file name such as mp_vault_cape-0123456789abcdef.bundle matches: 2 to 40 lowercase
        /// letters, digits or underscores, a hyphen, then 16 lowercase hex digits. No slash can
        /// appear, so Path.Combine puts the file directly inside BundleFolder.
        /// </summary>
        private static readonly Regex BundleFile = new Regex("^mp_vault_[a-z0-9_]{2,40}-[0-9a-f]{16}\\.bundle$", RegexOptions.CultureInvariant);
        /// <summary>
        /// The bare bundle name without hash or extension, for example mp_vault_cape; the lookup
        /// key in Open, Shipped and KitBundles.
        /// </summary>
        private static readonly Regex BundleName = new Regex("^mp_vault_[a-z0-9_]{2,40}$", RegexOptions.CultureInvariant);

        // ---- Vault add-ons -----------------------------------------------------------------------------
        // A content add-on registers a complete kit: the legends go into the list the vault builds its
        // legendaries from, and the gear and the sets into the same lists the vault's own armour is read
        // from. A kit may come with its own mp_vault_* bundle, registered by name.
        //
        // A kit has to be in before the legendaries are made, so one that registers after that is
        // refused rather than half applied.
        internal static IReadOnlyList<string> Kits
        {
            // Hands out the live list, so a caller sees kits that are registered later.
            get { return KitNames; }
        }

        /// <summary>
        /// Filled on the first Builtin call and then extended by AddKit; IsBuiltin compares entries
        /// by reference against it.
        /// </summary>
        private static readonly List<Dictionary<string, object>> BuiltinGear = new List<Dictionary<string, object>>();

        /// <summary>
        /// Set entries, filled the same way as BuiltinGear; Joined keys them by id.
        /// </summary>
        private static readonly List<Dictionary<string, object>> BuiltinSets = new List<Dictionary<string, object>>();

        /// <summary>
        /// Holds null as well, so a name that neither shipped nor was registered is looked up only
        /// once.
        /// </summary>
        private static readonly Dictionary<string, AssetBundle> ShippedOpened = new Dictionary<string, AssetBundle>(StringComparer.Ordinal);

        /// <summary>
        /// Guids of accepted kits; AddKitBundle refuses a guid that is not in here.
        /// </summary>
        private static readonly List<string> KitNames = new List<string>();

        /// <summary>
        /// Bundle name to file path, opened lazily by Shipped.
        /// </summary>
        private static readonly Dictionary<string, string> KitBundles = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// May still be null when nothing has bound it; OfflineOn then reads as false.
        /// </summary>
        internal static ConfigEntry<bool> Offline;

        /// <summary>
        /// Null until the first Builtin call. After that call it holds the shipped legends plus
        /// every kit's legends, even when the read failed part way through.
        /// </summary>
        private static List<Dictionary<string, object>> _builtin;
        /// <summary>
        /// The newest pack on this machine, either read from disk or accepted from the website or a
        /// server; null means none.
        /// </summary>
        private static VaultManifest _local;
        /// <summary>
        /// The pack the current server gave; cleared when the server's answer is empty or refused,
        /// and when the game leaves.
        /// </summary>
        private static VaultManifest _server;
        /// <summary>
        /// What Apply last applied; null means only the built in definitions. Send and Open both
        /// read it.
        /// </summary>
        private static VaultManifest _active;
        /// <summary>
        /// Set by any answer from the server, even an empty or refused one, so a newer website pack
        /// waits until Left.
        /// </summary>
        private static bool _onServerPack;
        /// <summary>
        /// This field and the two below are status text only, shown by Command and the log.
        /// </summary>
        private static string _signature = "";
        private static string _lastCheck = "";
        private static string _applied = "";
        /// <summary>
        /// Lets only one Download run at a time; every exit path of Download clears it.
        /// </summary>
        private static bool _fetching;
        /// <summary>
        /// Makes a client ask once per connection; cleared by OnConnection on the client side and
        /// by Left.
        /// </summary>
        private static bool _asked;

        /// <summary>
        /// Downloaded bundles that are open, with the sha each was opened against. When the active
        /// pack names a different sha, Open unloads the old bundle and opens the new file.
        /// </summary>
        private static readonly Dictionary<string, AssetBundle> Opened = new Dictionary<string, AssetBundle>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> OpenedSha = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// 0 when there is no local pack, the same value Ask sends.
        /// </summary>
        internal static int LocalVersion { get { return _local == null ? 0 : _local.Version; } }

        /// <summary>
        /// The pack text sits at pack.json inside this folder and its bundles under bundles.
        /// </summary>
        private static string Folder { get { return Path.Combine(Paths.ConfigPath, PackName); } }

        private static string PackPath { get { return Path.Combine(Folder, "pack.json"); } }

        private static string BundleFolder { get { return Path.Combine(Folder, "bundles"); } }

        /// <summary>
        /// True with no graphics or on a dedicated server; Fetch, Open and Complete skip bundle
        /// work then.
        /// </summary>
        internal static bool Headless
        {
            get { return GUIManager.IsHeadless() || (ZNet.instance != null && ZNet.instance.IsDedicated()); }
        }

        internal static bool OfflineOn
        {
            get { return Offline != null && Offline.Value; }
        }

        // ---- The built in pack ------------------------------------------------------------------------
        // Every legendary the release shipped with, as a pack. Read once and kept, because there are many
        // callers and a resource read each time would build a fresh list, and the pieces of a set are told
        // apart by the very list they sit in.
        internal static List<Dictionary<string, object>> Builtin()
        {
            // Every call returns a fresh list holding the same dictionaries, so IsBuiltin's
            // reference checks still recognise what a caller got.
            if (_builtin != null) return new List<Dictionary<string, object>>(_builtin);
            // Assigned before the read, so a missing or broken resource is not retried;
            // BuiltinGear and BuiltinSets are filled only during this first call.
            _builtin = new List<Dictionary<string, object>>();
            try
            {
                using (Stream src = typeof(VaultPack).Assembly.GetManifestResourceStream(BuiltinResource))
                {
                    // With no resource, every later call returns an empty list and the warning is
                    // not repeated.
                    if (src == null) { Plugin.Log.LogWarning("Supporter legendaries: this build carries no built in definitions, so the shipped legendaries are missing."); return new List<Dictionary<string, object>>(); }
                    using (StreamReader text = new StreamReader(src, Encoding.UTF8))
                    {
                        Dictionary<string, object> body = Supporters.MiniJson.Parse(text.ReadToEnd()) as Dictionary<string, object>;
                        // A text that parses to anything but an object gives no definitions at
                        // all.
                        if (body == null) return new List<Dictionary<string, object>>();
                        object legends;
                        // Only a legends array is read; elements that are not objects are skipped.
                        if (body.TryGetValue("legends", out legends) && legends is List<object>)
                        {
                            foreach (object e in (List<object>)legends)
                            {
                                Dictionary<string, object> entry = e as Dictionary<string, object>;
                                if (entry != null) _builtin.Add(entry);
                            }
                        }
                        // A builtin with no gear or sets section is still a working one, so a missing
                        // section leaves its list empty.
                        Dictionary<string, List<Dictionary<string, object>>> parts = new Dictionary<string, List<Dictionary<string, object>>>();
                        parts.Add("gear", BuiltinGear);
                        parts.Add("sets", BuiltinSets);
                        foreach (KeyValuePair<string, List<Dictionary<string, object>>> part in parts)
                        {
                            object section;
                            if (!body.TryGetValue(part.Key, out section) || !(section is List<object>)) continue;
                            foreach (object e in (List<object>)section)
                            {
                                Dictionary<string, object> entry = e as Dictionary<string, object>;
                                if (entry != null) part.Value.Add(entry);
                            }
                        }
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Supporter legendaries: the built in definitions could not be read: " + e.Message); }
            return new List<Dictionary<string, object>>(_builtin);
        }

        internal static bool IsBuiltin(Dictionary<string, object> entry)
        {
            // Kit entries count as built in, since AddKit appends them to these same lists. A pack
            // entry with the same content as a shipped one is a different object and does not
            // count.
            return entry != null && (BuiltinGear.Contains(entry) || BuiltinSets.Contains(entry) || (_builtin != null && _builtin.Contains(entry)));
        }

        // ---- Kits ------------------------------------------------------------------------------------
        // Registered from an add-on's Awake, before the legendaries are made; refused once they are.
        internal static bool AddKit(string guid, string json, out string problem)
        {
            problem = "";
            if (string.Equals(guid, "cysara.quariza", StringComparison.Ordinal)) // Quariza's kit is built into the mod now; its old add-on is left to deactivate.
            {
                problem = "Quariza's kit is built into CysaRa now, so the old CysaRa Quariza add-on is not needed and can be removed";
                return false;
            }
            // Once the legendaries exist, a late kit would be half applied, so it is refused.
            if (SupporterLegendaries.Made) { problem = "the legendaries are already made, so a kit has to be added from the add-on's Awake"; return false; }
            // The guid is checked first, so a second call from the same add-on is refused before
            // its JSON is parsed.
            if (KitNames.Contains(guid)) { problem = "this add-on already added its kit"; return false; }
            Dictionary<string, object> pack;
            try
            {
                // A null kit text is parsed as an empty string; whatever is not an object is
                // refused just below.
                pack = Supporters.MiniJson.Parse(json ?? "") as Dictionary<string, object>;
            }
            catch (Exception e) { pack = null; problem = "the kit is not readable JSON: " + e.Message; return false; }
            if (pack == null) { problem = "the kit is not a JSON object"; return false; }
            // Makes sure _builtin and the two lists are filled before the clash checks, since the
            // first Builtin call assigns _builtin.
            Builtin();
            HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
            HashSet<string> prefabs = new HashSet<string>(StringComparer.Ordinal);
            HashSet<string> places = new HashSet<string>(StringComparer.Ordinal);
            // Legends and gear share one id space, legends also reserve their prefab names, and
            // gear reserves its kind and slot place.
            foreach (Dictionary<string, object> entry in _builtin) { ids.Add(IdOf(entry)); prefabs.Add(LegendDefinitions.Str(entry, "prefab", "")); }
            foreach (Dictionary<string, object> entry in BuiltinGear) { ids.Add(IdOf(entry)); places.Add(PlaceOf(entry)); }
            HashSet<string> sets = new HashSet<string>(StringComparer.Ordinal);
            // Set ids are kept apart, so a set may share an id with a legend or a piece of gear.
            foreach (Dictionary<string, object> entry in BuiltinSets) sets.Add(IdOf(entry));
            List<Dictionary<string, object>> legends = KitPart(pack, "legends");
            List<Dictionary<string, object>> gear = KitPart(pack, "gear");
            List<Dictionary<string, object>> kitSets = KitPart(pack, "sets");
            List<string> news = new List<string>();
            foreach (Dictionary<string, object> entry in legends)
            {
                string prefab = LegendDefinitions.Str(entry, "prefab", "");
                // The test uses prefabs.Add, so it also catches two legends in the same kit with
                // one prefab: the second MP_Legend_Axe is refused. A prefab listed in
                // LegendDefinitions.Fixed is refused as well.
                if (entry.ContainsKey("slot") || !prefab.StartsWith("MP_Legend_", StringComparison.Ordinal) || prefab.Length > 64 || Array.IndexOf<string>(LegendDefinitions.Fixed, prefab) >= 0 || !prefabs.Add(prefab))
                {
                    problem = "legend " + IdOf(entry) + " needs a prefab of its own that starts with MP_Legend_ and no vault slot";
                    return false;
                }
                if (!ids.Add(IdOf(entry))) { problem = "legend " + IdOf(entry) + " shares its id with one already in the game"; return false; }
                news.Add(prefab);
            }
            foreach (Dictionary<string, object> entry in gear)
            {
                // PlaceOf makes kind helmet, slot 3 into helmet:3, so two helmets in slot 3 clash
                // even with different ids.
                if (!ids.Add(IdOf(entry)) || !places.Add(PlaceOf(entry))) { problem = "gear " + IdOf(entry) + " shares its id or its " + PlaceOf(entry) + " vault slot with a piece already in the game"; return false; }
            }
            foreach (Dictionary<string, object> entry in kitSets)
            {
                if (!sets.Add(IdOf(entry))) { problem = "set " + IdOf(entry) + " shares its id with a set already in the game"; return false; }
            }
            // Every check comes before any list is changed, so a refused kit leaves nothing
            // behind; an empty kit is refused here too.
            if (legends.Count + gear.Count + kitSets.Count == 0) { problem = "the kit has no legends, gear or sets"; return false; }
            // Only from here on is anything committed: prefabs, legends, gear, sets, then the
            // guid.
            foreach (string prefab in news) LegendDefinitions.KitPrefabs.Add(prefab);
            _builtin.AddRange(legends);
            BuiltinGear.AddRange(gear);
            BuiltinSets.AddRange(kitSets);
            KitNames.Add(guid);
            Plugin.Log.LogInfo("Supporter legendaries: the add-on " + guid + " brought " + legends.Count + " legend(s), " + gear.Count + " piece(s) of gear and " + kitSets.Count + " set(s).");
            return true;
        }

        // Registered by name, for any add-on bundle not only its kit's. The name has to be one of its own:
        // a bundle the release ships keeps its name, since the name is the lookup.
        internal static bool AddKitBundle(string guid, string name, string path, out string problem)
        {
            problem = "";
            // A bundle belongs to a registered kit, so its kit has to come first.
            if (!KitNames.Contains(guid)) { problem = "add the kit before its bundle"; return false; }
            // mp_vault_axe passes, while mp_vault_A fails the pattern on the uppercase letter and
            // the single character. A name the release ships, or one already registered, is
            // refused.
            if (!BundleName.IsMatch(name ?? "") || Bundles.Present(name + ".bundle") || KitBundles.ContainsKey(name)) { problem = "the bundle needs a name of its own that starts with mp_vault_"; return false; }
            // Only existence is checked now; the file is opened later, when Shipped first asks for
            // it.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) { problem = "the bundle file is missing: " + path; return false; }
            KitBundles[name] = path;
            return true;
        }

        private static List<Dictionary<string, object>> KitPart(Dictionary<string, object> root, string key)
        {
            // Gives an empty list for a missing key or a value that is not an array, and skips
            // elements that are not objects.
            List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
            object o;
            if (!root.TryGetValue(key, out o)) return list;
            List<object> items = o as List<object>;
            if (items == null) return list;
            foreach (object e in items)
            {
                Dictionary<string, object> entry = e as Dictionary<string, object>;
                if (entry != null) list.Add(entry);
            }
            return list;
        }

        // ---- Startup ----------------------------------------------------------------------------------

        internal static void Start()
        {
            // The saved pack is applied before any network use, so the vault works at once and
            // with no network at all.
            _local = ReadCache();
            Apply(_local, false);
            if (OfflineOn)
            {
                _lastCheck = Loc.T("vault_check_offline");
                return;
            }
            // Not forced, so the website's pack replaces this one only when its version is higher.
            Fetch(false);
        }

        private static void Fetch(bool force)
        {
            // A second call while a download runs returns without starting another, even a forced
            // one from Reload.
            if (_fetching) return;
            _fetching = true;
            Supporters.Run(Download(force));
        }

        // ---- What is already on this machine -------------------------------------------------------------

        private static VaultManifest ReadCache()
        {
            try
            {
                // No saved file is not an error: the status reads as no signature and the built in
                // definitions are used.
                if (!File.Exists(PackPath)) { _signature = Loc.T("vault_signature_none"); return null; }
                string why;
                VaultManifest pack = Read(File.ReadAllText(PackPath, Encoding.UTF8), Loc.T("vault_source_cache"), out why);
                // A refused file is left on disk and is only replaced when a newer pack is saved
                // over it.
                if (pack == null) { _signature = Loc.T("vault_signature_rejected", why); Plugin.Log.LogWarning("Legendary vault: the saved pack was refused, so it is not used: " + why + "."); }
                return pack;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Legendary vault: the saved pack could not be read: " + e.Message); return null; }
        }

        // ---- Reading a signed pack --------------------------------------------------------------------
        // Shared by the file on disk, the download and the server, so there is exactly one reader. The
        // signature is checked against the embedded keys first; only a text that opens is parsed at all.

        internal static VaultManifest Read(string text, string source, out string why)
        {
            // Open returns the signed payload bytes, or null with why set when no embedded key
            // verifies the text.
            byte[] json = VaultSignature.Open(text, VaultSignature.Keys, out why);
            if (json == null) return null;
            Dictionary<string, object> root;
            try { root = Supporters.MiniJson.Parse(Encoding.UTF8.GetString(json)) as Dictionary<string, object>; }
            catch (Exception e) { why = "the signed manifest is not readable (" + e.Message + ")"; return null; }
            // Only format 1 with the pack name cysara-vault is read. A text signed for some
            // other pack is refused even with a good signature.
            if (root == null || LegendDefinitions.Int(root, "format", 0) != 1 || LegendDefinitions.Str(root, "pack", "") != PackName)
            {
                why = "the signed manifest is not a CysaRa vault pack in format 1"; return null;
            }
            string key;
            VaultManifest pack = new VaultManifest
            {
                Version = LegendDefinitions.Int(root, "version", 0),
                Published = LegendDefinitions.Str(root, "published", ""),
                Source = source,
                Text = text,
                Key = VaultSignature.Read(text, out key)?.Key ?? "",
            };
            // A missing version reads as 0 and is refused, so every accepted pack has version 1 or
            // higher, which keeps it above the 0 that means none.
            if (pack.Version < 1) { why = "the signed manifest has no version"; return null; }
            // Legends, gear and sets are each optional, and elements that are not objects are
            // skipped.
            List<object> legends = LegendDefinitions.Obj(root, "legends") as List<object>;
            if (legends != null)
            {
                foreach (object e in legends)
                {
                    Dictionary<string, object> entry = e as Dictionary<string, object>;
                    if (entry != null) pack.Legends.Add(entry);
                }
            }
            Dictionary<string, List<Dictionary<string, object>>> pieces = new Dictionary<string, List<Dictionary<string, object>>>();
            pieces.Add("gear", pack.Gear);
            pieces.Add("sets", pack.Sets);
            foreach (KeyValuePair<string, List<Dictionary<string, object>>> part in pieces)
            {
                List<object> section = LegendDefinitions.Obj(root, part.Key) as List<object>;
                if (section == null) continue;
                foreach (object e in section)
                {
                    Dictionary<string, object> entry = e as Dictionary<string, object>;
                    if (entry != null) part.Value.Add(entry);
                }
            }
            List<object> bundles = LegendDefinitions.Obj(root, "bundles") as List<object>;
            if (bundles != null)
            {
                foreach (object e in bundles)
                {
                    Dictionary<string, object> entry = e as Dictionary<string, object>;
                    if (entry == null) continue;
                    VaultBundle bundle = new VaultBundle
                    {
                        Name = LegendDefinitions.Str(entry, "name", ""),
                        File = LegendDefinitions.Str(entry, "file", ""),
                        Sha = LegendDefinitions.Str(entry, "sha256", "").ToLowerInvariant(),
                        Size = (long)LegendDefinitions.Num(entry, "size", 0f),
                    };
                    // One bad bundle entry refuses the whole pack rather than dropping just that
                    // entry.
                    if (!BundleName.IsMatch(bundle.Name) || !BundleFile.IsMatch(bundle.File) || bundle.Sha.Length != 64) { why = "the signed manifest names a bundle it may not (" + bundle.File + ")"; return null; }
                    pack.Bundles.Add(bundle);
                }
            }
            // Cleared on success, so a caller can show why without checking whether it was set.
            why = "";
            return pack;
        }

        // ---- Fetching ----------------------------------------------------------------------------------
        // Only a newer pack is taken, and only one with a good signature. A pack that comes back with an
        // older version is not applied, so a stale or tampered copy cannot roll the vault back.

        private static IEnumerator Download(bool force)
        {
            string answer = null;
            using (UnityWebRequest req = UnityWebRequest.Get(SiteUrl + "?v=1.63.0"))
            {
                // The request times out after 20 seconds; on any failure the saved pack already
                // applied by Start stays in use.
                req.timeout = 20;
                yield return req.SendWebRequest();
                if (req.result == UnityWebRequest.Result.Success) answer = req.downloadHandler.text;
                else { _lastCheck = Loc.T("vault_check_failed", req.error ?? "no answer"); Plugin.Log.LogInfo("Legendary vault: the website did not answer (" + req.error + "), so the saved pack is used."); }
            }
            // Every early exit clears _fetching, or no later Fetch could start.
            if (answer == null) { _fetching = false; yield break; }
            string why;
            VaultManifest pack = Read(answer, Loc.T("vault_source_site"), out why);
            // A refused download changes only the status texts; _local and _active stay as they
            // were.
            if (pack == null)
            {
                _fetching = false;
                _signature = Loc.T("vault_signature_rejected", why);
                _lastCheck = Loc.T("vault_check_rejected");
                Plugin.Log.LogWarning("Legendary vault: the pack from the website was REFUSED and nothing from it is used: " + why + ".");
                yield break;
            }
            int have = _local == null ? 0 : _local.Version;
            // With a local pack at version 5: a website pack at version 4 is ignored, and version
            // 5 counts as current unless forced. A forced version 5 (Reload) is fetched, saved and
            // applied again, and version 6 is taken.
            if (pack.Version < have || (pack.Version == have && !force))
            {
                _lastCheck = Loc.T("vault_check_current", have);
                // The pack is current; whatever of its bundles is missing here is downloaded again.
                VaultManifest mine = _local;
                // The repair uses the local pack, not the downloaded text, and only when both
                // versions are equal; an older website pack repairs nothing.
                int gone = Headless || OfflineOn || pack.Version != have ? 0 : Missing(mine);
                if (gone > 0)
                {
                    Plugin.Log.LogInfo("Legendary vault: pack " + have + " is current but " + gone + " of its bundle(s) are missing here, so they are downloaded again.");
                    // Yielding the nested Fetch means the count below is taken after its
                    // downloads.
                    yield return Fetch(mine);
                    // Reapplies only if at least one bundle arrived and _local is still the same
                    // object. It is skipped while a server's pack is in use, because a Reload or a
                    // server answer may have replaced _local during the download.
                    if (Missing(mine) < gone && ReferenceEquals(_local, mine) && !_onServerPack) { Apply(mine, true); PushAll(); }
                }
                _fetching = false;
                yield break;
            }
            // Bundles come first so that Apply below can open them. The text is saved even if some
            // bundles failed, and a later equal-version check downloads the missing ones.
            yield return Fetch(pack);
            Save(pack);
            _local = pack;
            _fetching = false;
            _lastCheck = Loc.T("vault_check_new", pack.Version);
            Plugin.Log.LogInfo("Legendary vault: pack " + pack.Version + " came from the website, signed with " + pack.Key + ".");
            // The pack is now _local, and Left applies it when the game leaves the server.
            if (_onServerPack) { Plugin.Log.LogInfo("Legendary vault: this game is on a server, so the server's pack stays in use until you leave."); yield break; }
            Apply(pack, true);
            // On a server this sends the new pack to every ready client; elsewhere PushAll returns
            // at once.
            PushAll();
        }

        // Downloads the bundles of a pack that are not on disk yet, and saves each one only once its
        // sha256 is the one the signature covers.
        private static IEnumerator Fetch(VaultManifest pack)
        {
            if (pack == null) yield break;
            // A headless server has no use for bundles it could never load.
            if (Headless) yield break;
            foreach (VaultBundle bundle in pack.Bundles)
            {
                string path = Path.Combine(BundleFolder, bundle.File);
                // A file on disk that already hashes to the signed sha is kept, so repeated checks
                // download only what is missing or changed.
                if (Matches(path, bundle.Sha)) continue;
                using (UnityWebRequest req = UnityWebRequest.Get(SiteUrl + "?bundle=" + bundle.File))
                {
                    // Bundles get 120 seconds each, compared with 20 for the manifest.
                    req.timeout = 120;
                    yield return req.SendWebRequest();
                    try
                    {
                        if (req.result != UnityWebRequest.Result.Success) { Plugin.Log.LogWarning("Legendary vault: the bundle " + bundle.File + " did not download (" + req.error + "); its legendary wears its base look until it does."); continue; }
                        byte[] data = req.downloadHandler.data;
                        // The size limit is checked before hashing; a refused download is never
                        // written to disk.
                        if (data == null || data.Length > MaxBundleBytes || !string.Equals(VaultSignature.Sha256Hex(data), bundle.Sha, StringComparison.Ordinal)) { Plugin.Log.LogWarning("Legendary vault: the bundle " + bundle.File + " does not match its signed sha256, so it was REFUSED and thrown away."); continue; }
                        Directory.CreateDirectory(BundleFolder);
                        // Written to a .part file and moved into place, so the final name only
                        // ever holds complete data that passed the hash.
                        string part = path + ".part";
                        File.WriteAllBytes(part, data);
                        if (File.Exists(path)) File.Delete(path);
                        File.Move(part, path);
                    }
                    catch (Exception e) { Plugin.Log.LogWarning("Legendary vault: the bundle " + bundle.File + " could not be saved: " + e.Message); }
                }
            }
        }

        /// <summary>
        /// Counts bundles whose file is absent or hashes differently; a null pack counts as 0.
        /// </summary>
        private static int Missing(VaultManifest pack)
        {
            int n = 0;
            if (pack == null) return n;
            foreach (VaultBundle bundle in pack.Bundles)
            {
                if (!Matches(Path.Combine(BundleFolder, bundle.File), bundle.Sha)) n++;
            }
            return n;
        }

        private static bool Matches(string path, string sha)
        {
            // Reads and hashes the whole file on every call; any IO error counts as no match.
            try { return File.Exists(path) && string.Equals(VaultSignature.Sha256Hex(File.ReadAllBytes(path)), sha, StringComparison.Ordinal); }
            catch { return false; }
        }

        // Only the wire text is kept: it is small, and the signature is over it rather than over anything
        // reassembled from it.
        private static void Save(VaultManifest pack)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                string part = PackPath + ".part";
                // Writes UTF-8 without a byte order mark through a .part file that replaces
                // pack.json. A failure only logs, and callers still set _local.
                File.WriteAllText(part, pack.Text, new UTF8Encoding(false));
                if (File.Exists(PackPath)) File.Delete(PackPath);
                File.Move(part, PackPath);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Legendary vault: the pack could not be saved for next time: " + e.Message); }
        }

        // ---- Applying ----------------------------------------------------------------------------------
        // Everything the pack carries goes one way: into the legendaries, the gear and the sets.
        private static void Apply(VaultManifest pack, bool force)
        {
            // A null pack leaves _signature as it was, so a refusal message stays visible after
            // falling back to the built in definitions.
            if (pack != null) _signature = Loc.T("vault_signature_good", pack.Key);
            _active = pack;
            // Only Download, Complete and Reload pass true: slots and gear are forgotten and the
            // legendaries marked stale before the new entries go in. Start, OnPack and Left pass
            // false.
            if (force) { VaultSlots.Forget(); VaultGear.Forget(); SupporterLegendaries.Stale(); }
            string what = pack == null ? "built in only" : "pack " + pack.Version + " from " + pack.Source;
            string note = SupporterLegendaries.ApplyPack(pack == null ? null : pack.Legends, pack == null ? "built in" : "vault pack " + pack.Version);
            note += "; " + ApplyGear(pack);
            // For example "pack 7 from " plus the source label, then the legend note, a semicolon
            // and the gear note.
            _applied = what + ": " + note;
            Plugin.Log.LogInfo("Legendary vault: " + _applied + ".");
        }

        private static string ApplyGear(VaultManifest pack)
        {
            List<string> problems = new List<string>();
            try
            {
                // Makes sure BuiltinGear and BuiltinSets are filled before they are joined.
                Builtin();
                // Sets are joined by id and parsed before the gear; gear is joined by its kind and
                // slot place, and both fill the same problems list.
                VaultGear.ParseSets(Joined(BuiltinSets, pack == null ? null : pack.Sets, IdOf), problems);
                string note = VaultGear.Apply(VaultGear.Parse(Joined(BuiltinGear, pack == null ? null : pack.Gear, PlaceOf), pack == null ? "built in" : "vault pack " + pack.Version, problems), pack == null ? "built in" : "vault pack " + pack.Version);
                // A refused entry is reported in the log.
                foreach (string problem in problems) Plugin.Log.LogWarning("Vault gear: " + problem + ".");
                return note;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Vault gear: the pack's armour and shields could not be set up, so those slots stay unknown: " + e.Message); return "gear not set up"; }
        }

        private static string IdOf(Dictionary<string, object> d) { return LegendDefinitions.Str(d, "id", ""); }

        /// <summary>
        /// kind chest with slot 2 gives chest:2, and a missing slot gives chest:0. Invariant
        /// culture keeps the digits the same under any locale.
        /// </summary>
        private static string PlaceOf(Dictionary<string, object> d) { return LegendDefinitions.Str(d, "kind", "") + ":" + LegendDefinitions.Int(d, "slot", 0).ToString(CultureInfo.InvariantCulture); }

        // A pack's own entries win; a shipped entry whose place or id the pack already holds is left out,
        // so neither is given twice.
        private static List<Dictionary<string, object>> Joined(List<Dictionary<string, object>> shipped, List<Dictionary<string, object>> pack, Func<Dictionary<string, object>, string> key)
        {
            // Pack entries come first in their own order, and shipped entries that survive follow
            // in theirs.
            List<Dictionary<string, object>> entries = new List<Dictionary<string, object>>();
            HashSet<string> places = new HashSet<string>(StringComparer.Ordinal);
            HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
            if (pack != null)
            {
                foreach (Dictionary<string, object> entry in pack) { entries.Add(entry); places.Add(key(entry)); ids.Add(IdOf(entry)); }
            }
            // If the pack holds chest:2 with id a, a shipped chest:2 with id b is dropped for its
            // place, and a shipped legs:1 with id a for its id; a shipped legs:1 with id c is
            // kept. A pack entry with no id also drops every shipped entry with no id.
            foreach (Dictionary<string, object> entry in shipped) if (!places.Contains(key(entry)) && !ids.Contains(IdOf(entry))) entries.Add(entry);
            return entries;
        }

        // ---- Loading bundles --------------------------------------------------------------------------

        // A bundle the release shipped, or else an add-on's registered bundle, opened once and kept.
        private static AssetBundle Shipped(string name)
        {
            AssetBundle open;
            // A cached null is returned too, so a failed open is not retried.
            if (ShippedOpened.TryGetValue(name, out open)) return open;
            // A bundle the release ships wins over an add-on bundle; AddKitBundle refuses such
            // names anyway.
            AssetBundle made = Bundles.Present(name + ".bundle") ? Bundles.Open(name + ".bundle") : null;
            string file;
            if (made == null && KitBundles.TryGetValue(name, out file))
            {
                try { made = AssetBundle.LoadFromFile(file); }
                catch (Exception e) { Plugin.Log.LogWarning("Legendary vault: the add-on bundle " + name + " could not be opened: " + e.Message); }
            }
            // Cached even when null or after an exception, for the same reason as above.
            ShippedOpened[name] = made;
            return made;
        }

        internal static bool IsVaultBundle(string name)
        {
            // Only the prefix is checked; the full pattern is enforced in Read and AddKitBundle.
            return !string.IsNullOrEmpty(name) && name.StartsWith("mp_vault_", StringComparison.Ordinal);
        }

        private static AssetBundle Open(string name)
        {
            // Always null when headless, and null for any name without the vault prefix.
            if (Headless || !IsVaultBundle(name)) return null;
            // What this build shipped with goes first and is never superseded by a downloaded file under
            // the same name.
            AssetBundle shipped = Shipped(name);
            // With no active pack, only shipped or add-on bundles can be found.
            if (shipped != null || _active == null) return shipped;
            VaultBundle entry = null;
            foreach (VaultBundle b in _active.Bundles) if (string.Equals(b.Name, name, StringComparison.Ordinal)) { entry = b; break; }
            if (entry == null) return null;
            AssetBundle open;
            string sha;
            // Reused only when the bundle is open and was opened for the same sha the active pack
            // names now; this skips hashing the file again.
            if (Opened.TryGetValue(name, out open) && open != null && OpenedSha.TryGetValue(name, out sha) && sha == entry.Sha) return open;
            string path = Path.Combine(BundleFolder, entry.File);
            // The file is hashed again before every fresh open, so a file changed on disk since
            // its download is not loaded.
            if (!Matches(path, entry.Sha)) return null;
            // Unity will not load a bundle while another with the same internal name is loaded, so
            // the old one is unloaded first. Passing false keeps the assets already taken from it.
            if (open != null) { open.Unload(false); Opened.Remove(name); }
            try
            {
                AssetBundle made = AssetBundle.LoadFromFile(path);
                if (made == null) { Plugin.Log.LogWarning("Legendary vault: Unity would not open " + entry.File + "."); return null; }
                Opened[name] = made;
                OpenedSha[name] = entry.Sha;
                return made;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Legendary vault: " + entry.File + " could not be opened: " + e.Message); return null; }
        }

        internal static GameObject Prefab(string bundle, string asset)
        {
            AssetBundle b = Open(bundle);
            // LoadAsset gives null for an asset the bundle does not hold, as does a bundle that
            // does not open.
            return b == null ? null : b.LoadAsset<GameObject>(asset);
        }

        // One asset of any kind; an empty asset name or a bundle that does not open gives null.
        internal static T Asset<T>(string bundle, string asset) where T : UnityEngine.Object
        {
            AssetBundle b = Open(bundle);
            if (b == null || string.IsNullOrEmpty(asset)) return null;
            // Unlike Prefab and Material, a load exception is caught and logged only as detail.
            try { return b.LoadAsset<T>(asset); }
            catch (Exception e) { Plugin.Detail("Legendary vault: " + asset + " would not load from " + bundle + " (" + e.Message + ")."); return null; }
        }

        internal static Material Material(string bundle, string asset)
        {
            AssetBundle b = Open(bundle);
            return b == null ? null : b.LoadAsset<Material>(asset);
        }

        // A sprite is looked up as itself first, and among the asset's sub-assets when it is packed
        // under that name.
        internal static Sprite Sprite(string bundle, string asset)
        {
            AssetBundle b = Open(bundle);
            if (b == null) return null;
            Sprite found = b.LoadAsset<Sprite>(asset);
            // This covers a texture imported with sprites inside it: the first sprite found under
            // that name is taken.
            if (found == null) { Sprite[] among = b.LoadAssetWithSubAssets<Sprite>(asset); found = among != null && among.Length > 0 ? among[0] : null; }
            return found;
        }


        // ---- Game connections -------------------------------------------------------------------------

        internal static void OnConnection(ZNet znet, ZNetPeer peer)
        {
            if (znet == null || peer == null || peer.m_rpc == null) return;
            // Each peer gets its own registration. A server handles only asks and a client only
            // pack answers, and a client resets _asked so every new connection asks once.
            if (znet.IsServer()) peer.m_rpc.Register<ZPackage>(AskRpc, OnAsk);
            else { _asked = false; peer.m_rpc.Register<ZPackage>(PackRpc, OnPack); }
        }

        internal static void AfterPeerInfo(ZNet znet)
        {
            // Servers never ask, and a client asks once per connection, after the peer info when
            // the server peer reports ready.
            if (znet == null || znet.IsServer() || _asked) return;
            ZNetPeer server = znet.GetServerPeer();
            if (server == null || server.m_rpc == null || !server.IsReady()) return;
            _asked = true;
            Ask(server, false);
        }

        private static void Ask(ZNetPeer server, bool reload)
        {
            ZPackage pkg = new ZPackage();
            // The int then the bool; OnAsk reads them in this same order.
            pkg.Write(_local == null ? 0 : _local.Version);
            pkg.Write(reload);
            server.m_rpc.Invoke(AskRpc, new object[] { pkg });
        }

        private static void OnAsk(ZRpc rpc, ZPackage pkg)
        {
            try
            {
                // The client's own version is read and not used: the answer is always the server's pack,
                // because the client may have a different pack and only one wins.
                pkg.ReadInt();
                // A reload request is answered with no pack; a request from a host that is not
                // admin is dropped silently.
                if (pkg.ReadBool())
                {
                    ZNetPeer peer = PeerOf(rpc);
                    string host = peer != null && peer.m_socket != null ? peer.m_socket.GetHostName() : "";
                    if (!string.IsNullOrEmpty(host) && ZNet.instance != null && ZNet.instance.IsAdmin(host)) { Plugin.Log.LogInfo("Legendary vault: an admin asked the server to reload the pack."); Reload(); }
                    return;
                }
                Send(rpc);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Legendary vault: a pack request could not be answered: " + e.Message); }
        }

        private static ZNetPeer PeerOf(ZRpc rpc)
        {
            if (ZNet.instance == null || rpc == null) return null;
            // Finds the peer by the identity of its rpc object with a linear scan; no match gives
            // null, which means no host and no reload.
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer != null && ReferenceEquals(peer.m_rpc, rpc)) return peer;
            }
            return null;
        }

        private static void Send(ZRpc rpc)
        {
            if (rpc == null) return;
            ZPackage pkg = new ZPackage();
            // Version 0 with an empty array means no pack, and OnPack treats either as built in
            // only. The signed text is sent as it is, so the client verifies the signature itself.
            pkg.Write(_active == null ? 0 : _active.Version);
            pkg.Write(_active == null ? new byte[0] : Squeeze(_active.Text));
            rpc.Invoke(PackRpc, new object[] { pkg });
        }

        private static void PushAll()
        {
            // Only a server sends, and only to peers that are ready; the others get the pack when
            // they ask.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer != null && peer.m_rpc != null && peer.IsReady()) Send(peer.m_rpc);
            }
        }

        private static void OnPack(ZRpc rpc, ZPackage pkg)
        {
            try
            {
                int wire = pkg.ReadInt();
                byte[] data = pkg.ReadByteArray();
                // Set before the checks, so even an empty or refused answer stops the website's
                // pack from being applied until Left.
                _onServerPack = true;
                if (data == null || data.Length == 0 || wire <= 0)
                {
                    _server = null;
                    Plugin.Log.LogInfo("Legendary vault: the server has no pack, so only the shipped legendaries are in use while you are here.");
                    Apply(null, false);
                    return;
                }
                string why;
                // A text that unpacks past 8 MiB throws, and the catch below leaves everything as
                // it was.
                VaultManifest pack = Read(Unsqueeze(data), Loc.T("vault_source_server"), out why);
                if (pack == null)
                {
                    _server = null;
                    Plugin.Log.LogWarning("Legendary vault: the server's pack was REFUSED and nothing from it is used: " + why + ".");
                    Apply(null, false);
                    return;
                }
                _server = pack;
                Apply(pack, false);
                // A server pack newer than the local one is saved and becomes _local, so it stays
                // in use after leaving and at the next start.
                if (_local == null || pack.Version > _local.Version) { Save(pack); _local = pack; }
                // Completing the bundles runs on its own so the answer handler returns at once.
                Supporters.Run(Complete(pack));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Legendary vault: the server's pack could not be used: " + e.Message); }
        }

        private static IEnumerator Complete(VaultManifest pack)
        {
            // Nothing to do when every bundle is present, or when offline or headless, where none
            // would be opened.
            if (Missing(pack) == 0 || OfflineOn || Headless) yield break;
            yield return Fetch(pack);
            // Only if the connection still holds this same pack.
            if (ReferenceEquals(_server, pack)) Apply(pack, true);
        }

        // ---- Hooks ------------------------------------------------------------------------------------

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        private static void Connected(ZNet __instance, ZNetPeer peer)
        {
            // A postfix, so ZNet has finished its own setup of the peer first; an exception here
            // only logs.
            try { OnConnection(__instance, peer); }
            catch (Exception e) { Plugin.Log.LogWarning("Legendary vault: could not set up for a new connection: " + e.Message); }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
        private static void PeerInfo(ZNet __instance)
        {
            // Runs after every peer info message; AfterPeerInfo filters down to one ask per client
            // connection.
            try { AfterPeerInfo(__instance); }
            catch (Exception e) { Plugin.Log.LogWarning("Legendary vault: could not ask the server for its pack: " + e.Message); }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZNet), "OnDestroy")]
        private static void Left()
        {
            // A prefix, so the state is reset before ZNet goes; when not on a server's pack, only
            // _asked changes.
            _asked = false;
            if (!_onServerPack) return;
            _onServerPack = false;
            _server = null;
            // Goes back to the local pack, which may be one the server gave or the website sent
            // while connected.
            try { Apply(_local, false); }
            catch (Exception e) { Plugin.Log.LogWarning("Legendary vault: going back to this game's own pack failed: " + e.Message); }
        }

        // ---- The command ------------------------------------------------------------------------------

        internal static void Reload()
        {
            // On a server's pack the file is read again but not applied; the server's pack stays
            // until Left.
            _local = ReadCache();
            if (!_onServerPack) { Apply(_local, true); PushAll(); }
            // Forced, so a website pack with the same version is saved and applied again; it does
            // nothing while a download is already running.
            if (!OfflineOn) Fetch(true);
        }

        // ---- Text over the wire -------------------------------------------------------------------------

        private static byte[] Squeeze(string text)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // The GZip stream is disposed before ToArray so its last block is written; leaving
                // the MemoryStream open keeps it readable after that.
                using (GZipStream gz = new GZipStream(ms, CompressionLevel.Optimal, true))
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(text ?? "");
                    gz.Write(bytes, 0, bytes.Length);
                }
                return ms.ToArray();
            }
        }

        private static string Unsqueeze(byte[] data)
        {
            using (MemoryStream source = new MemoryStream(data))
            using (GZipStream gz = new GZipStream(source, CompressionMode.Decompress))
            using (MemoryStream target = new MemoryStream())
            {
                byte[] buffer = new byte[16384];
                int read;
                while ((read = gz.Read(buffer, 0, buffer.Length)) > 0)
                {
                    target.Write(buffer, 0, read);
                    // The cap of 8 * 1024 * 1024 = 8,388,608 bytes is checked after each 16 KiB
                    // chunk, so the text is at most one chunk past it when this throws.
                    if (target.Length > 8 * 1024 * 1024) throw new InvalidDataException("the pack unpacks too big");
                }
                return Encoding.UTF8.GetString(target.ToArray());
            }
        }

        internal static List<string> Command(string[] args, bool admin)
        {
            List<string> lines = new List<string>();
            // The second argument chooses reload, in any case; anything else gives the status.
            if (args != null && args.Length > 1 && string.Equals(args[1], "reload", StringComparison.OrdinalIgnoreCase))
            {
                if (!admin) { lines.Add(Loc.T("vault_reload_admin")); return lines; }
                // A connected client only asks the server, which does its own admin check before
                // reloading its pack.
                if (ZNet.instance != null && !ZNet.instance.IsServer())
                {
                    ZNetPeer server = ZNet.instance.GetServerPeer();
                    if (server != null && server.m_rpc != null) { Ask(server, true); lines.Add(Loc.T("vault_reload_asked")); return lines; }
                }
                Reload();
                lines.Add(Loc.T("vault_reload_started"));
                return lines;
            }

            // Shows the active pack, or else the local one when only the built in definitions are
            // in use.
            VaultManifest pack = _active ?? _local;
            if (pack == null) lines.Add(Loc.T("vault_status_none"));
            else lines.Add(Loc.T("vault_status_pack", pack.Version, string.IsNullOrEmpty(pack.Published) ? "?" : pack.Published, pack.Source));
            lines.Add(Loc.T("vault_status_signature", _signature.Length > 0 ? _signature : Loc.T("vault_signature_none")));
            // The use line reads the server's pack while connected to one, otherwise the local
            // pack or the built in definitions.
            lines.Add(Loc.T("vault_status_use", _onServerPack ? Loc.T("vault_use_server", _server == null ? 0 : _server.Version) : _active == null ? Loc.T("vault_use_builtin") : Loc.T("vault_use_local", _active.Version)));
            lines.Add(Loc.T("vault_status_check", OfflineOn ? Loc.T("vault_check_offline") : _lastCheck.Length > 0 ? _lastCheck : Loc.T("vault_check_waiting")));
            foreach (Legend legend in SupporterLegendaries.All)
            {
                // Legends marked Held are left out of the list.
                if (legend.Held) continue;
                lines.Add(Loc.T("vault_status_legend", SupporterLegendaries.NameOf(legend), legend.Id, legend.Supporter, legend.Prefab, legend.Origin));
            }
            // Filled vault slots are shown against a fixed 100, next to the registered count.
            lines.Add(Loc.T("vault_status_slots", VaultSlots.Filled().Count, 100, VaultSlots.Registered));
            lines.Add(Loc.T("vault_status_gear", VaultGear.Filled, VaultGear.Registered));
            lines.Add(Loc.T("vault_status_shots", VaultShots.Count));
            return lines;
        }
    }
}
