// The plug-in's own PortalPicker, written from its users: the window that lists the world's portals and takes the player to one.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    /// <summary>
    /// Lets a player pick where a portal takes them, instead of the game's pairing by name.
    ///
    /// Used at a portal (the destination picker), at a portal station (the other named stations)
    /// or with a travel stone (every portal), it asks the server for the world's portals and lists
    /// them, starred favourites first, then by name and distance. Choosing one sends the player
    /// there as through a portal of the level it was opened at (the stone: the level of the portal
    /// it goes to), with the same refusals, toll and followers. The favourites are kept with the
    /// character, keyed by each portal's prefab and place, which outlast a restart where the
    /// portal's id does not.
    /// </summary>
    internal static class PortalPicker
    {
        internal const string ListRpc = "CysaRa_PortalList";
        internal const string ListResultRpc = "CysaRa_PortalListResult";

        private const string FavouritesKey = "MP_PortalFavourites";

        /// <summary>Most portals listed at once. A guard against garbage on the wire.</summary>
        private const int MaxEntries = 500;

        private const float AskCooldown = 1f;
        private const float AnswerTimeout = 5f;
        private const float WalkAwayDistance = 8f;

        /// <summary>One portal of the world, as the server lists it.</summary>
        internal sealed class Entry
        {
            public ZDOID Id;
            public int Prefab;
            public Vector3 Position;
            public Quaternion Rotation = Quaternion.identity;
            public string Tag = "";
        }

        /// <summary>The character's starred portals, by their stable keys.</summary>
        private static readonly HashSet<string> Favourites = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>The map markers the open picker made, and the portal each stands for.</summary>
        internal static readonly Dictionary<Minimap.PinData, Entry> PinEntries = new Dictionary<Minimap.PinData, Entry>();

        private static readonly Dictionary<long, float> LastAsk = new Dictionary<long, float>();

        private static GameObject _panel;
        private static TeleportWorld _source;
        private static Vector3 _sourceAt;
        private static bool _stone;
        private static bool _station;
        private static int _level;
        private static bool _allowAll;
        private static float _askedAt = -1f;
        private static List<Entry> _shown = new List<Entry>();

        /// <summary>The open window, or null.</summary>
        internal static GameObject Panel => _panel;

        internal static bool IsOpen => _panel != null;

        /// <summary>Open the picker at a portal: its level and its rule on items hold for the trip.</summary>
        internal static void Open(TeleportWorld portal)
        {
            if (portal == null) return;
            Begin(portal, false);
        }

        /// <summary>Open the picker for a travel stone.</summary>
        internal static void OpenStone()
        {
            Begin(null, true);
        }

        private static void Begin(TeleportWorld portal, bool stone)
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZNet.instance == null || GUIManager.IsHeadless()) return;
            Close();
            PortalSetup.Close();
            _source = portal;
            _sourceAt = portal != null ? portal.transform.position : player.transform.position;
            _stone = stone;
            _station = portal != null && TieredPortals.IsStation(portal);
            _level = portal != null ? TieredPortals.LevelOf(portal) : 0;
            _allowAll = portal != null && portal.m_allowAllItems;
            LoadFavourites(player);

            if (ZNet.instance.IsServer())
            {
                Show(Spots());
                return;
            }
            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server == null || ZRoutedRpc.instance == null)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("featb_portal_no_server"));
                return;
            }
            // OnResult only takes an answer while a request is open.
            _askedAt = Time.time;
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, ListRpc, new ZPackage());
        }

        internal static void Close()
        {
            ClearPins();
            _shown = new List<Entry>();
            if (_panel != null)
            {
                UnityEngine.Object.Destroy(_panel);
                _panel = null;
                GUIManager.BlockInput(false);
            }
        }

        // ---------------------------------------------------------------------
        // the world's portals
        // ---------------------------------------------------------------------

        /// <summary>Every portal this game knows of: on the server, every portal of the world.</summary>
        internal static List<Entry> Spots()
        {
            var all = new List<Entry>();
            if (ZDOMan.instance == null) return all;
            foreach (ZDO zdo in ZDOMan.instance.GetPortalList())
            {
                if (zdo == null || !zdo.IsValid()) continue;
                all.Add(new Entry
                {
                    Id = zdo.m_uid,
                    Prefab = zdo.GetPrefab(),
                    Position = zdo.GetPosition(),
                    Rotation = zdo.GetRotation(),
                    Tag = zdo.GetString(ZDOVars.s_tag, ""),
                });
                if (all.Count >= MaxEntries) break;
            }
            return all;
        }

        /// <summary>
        /// A portal's key that outlasts a restart: its prefab and its place to the decimetre. It holds
        /// none of the characters the saved list is split on (',', ';', '|', '=') and no ':', so it
        /// can never be taken for an id of one session ("user:id").
        /// </summary>
        internal static string Stable(Entry entry)
        {
            if (entry == null) return "";
            return "P" + entry.Prefab.ToString(CultureInfo.InvariantCulture) + "@" +
                   Decimetres(entry.Position.x) + "/" + Decimetres(entry.Position.y) + "/" + Decimetres(entry.Position.z);
        }

        private static string Decimetres(float metres) =>
            Mathf.RoundToInt(metres * 10f).ToString(CultureInfo.InvariantCulture);

        /// <summary>A saved mark as it is kept: a stable key stays, anything else (an old mark by a session's id) is dropped as "".</summary>
        internal static string Settled(string key)
        {
            if (string.IsNullOrEmpty(key) || key[0] != 'P' || key.IndexOf('@') < 0 || key.IndexOf(':') >= 0 ||
                key.IndexOfAny(new[] { ',', ';', '|', '=' }) >= 0)
            {
                return "";
            }
            return key;
        }

        private static void LoadFavourites(Player player)
        {
            Favourites.Clear();
            if (player == null || player.m_customData == null) return;
            if (!player.m_customData.TryGetValue(FavouritesKey, out string saved) || string.IsNullOrEmpty(saved)) return;
            bool dropped = false;
            foreach (string one in saved.Split(';'))
            {
                string key = Settled(one);
                if (key.Length > 0) Favourites.Add(key);
                else if (one.Length > 0) dropped = true;
            }
            // Marks that no longer hold are written out, so they do not come back on the next load.
            if (dropped) SaveFavourites(player);
        }

        private static void SaveFavourites(Player player)
        {
            if (player == null || player.m_customData == null) return;
            var keys = Favourites.Select(Settled).Where(k => k.Length > 0).Distinct().OrderBy(k => k, StringComparer.Ordinal).ToList();
            if (keys.Count == 0) player.m_customData.Remove(FavouritesKey);
            else player.m_customData[FavouritesKey] = string.Join(";", keys.ToArray());
        }

        // ---------------------------------------------------------------------
        // server side
        // ---------------------------------------------------------------------

        internal static void OnRequest(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null || TooSoon(sender)) return;
            List<Entry> all = Spots();
            var result = new ZPackage();
            result.Write(all.Count);
            foreach (Entry entry in all)
            {
                result.Write(entry.Id);
                result.Write(entry.Prefab);
                result.Write(entry.Position);
                result.Write(entry.Rotation);
                result.Write(entry.Tag ?? "");
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, ListResultRpc, result);
        }

        private static bool TooSoon(long sender)
        {
            // Past 64 senders the table is dropped, which keeps it small.
            if (LastAsk.Count > 64) LastAsk.Clear();
            if (LastAsk.TryGetValue(sender, out float last) && Time.time - last < AskCooldown && Time.time >= last) return true;
            LastAsk[sender] = Time.time;
            return false;
        }

        internal static void OnResult(long sender, ZPackage pkg)
        {
            ZNetPeer server = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
            if (server == null || server.m_uid != sender || pkg == null || _askedAt < 0f || Time.time - _askedAt > AnswerTimeout) return;
            _askedAt = -1f;
            var all = new List<Entry>();
            try
            {
                int count = Mathf.Clamp(pkg.ReadInt(), 0, MaxEntries);
                for (int i = 0; i < count; i++)
                {
                    all.Add(new Entry
                    {
                        Id = pkg.ReadZDOID(),
                        Prefab = pkg.ReadInt(),
                        Position = pkg.ReadVector3(),
                        Rotation = pkg.ReadQuaternion(),
                        Tag = pkg.ReadString(),
                    });
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Portal picker: could not read the server's list of portals: " + ex.Message);
                return;
            }
            Show(all);
        }

        // ---------------------------------------------------------------------
        // the window
        // ---------------------------------------------------------------------

        /// <summary>Which of the world's portals this opening lists: at a station the other named stations; at a portal the
        /// other portals but stations; with a stone every portal.</summary>
        private static bool Listed(Entry entry)
        {
            if (_source != null)
            {
                ZNetView view = _source.GetComponent<ZNetView>();
                if (view != null && view.IsValid() && entry.Id == view.GetZDO().m_uid) return false;
                if (Vector3.Distance(entry.Position, _sourceAt) < 0.5f) return false;
            }
            bool station = TieredPortals.IsStationPrefab(entry.Prefab);
            if (_station) return station && Clean(entry.Tag).Length > 0;
            return _stone || !station;
        }

        private static void Show(List<Entry> all)
        {
            Player player = Player.m_localPlayer;
            if (player == null || GUIManager.CustomGUIFront == null || (!_stone && _source == null)) return;
            ClearPins();
            if (_panel != null)
            {
                UnityEngine.Object.Destroy(_panel);
                _panel = null;
            }

            Vector3 here = player.transform.position;
            _shown = all
                .Where(e => e != null && Listed(e))
                .OrderBy(e => Favourites.Contains(Stable(e)) ? 0 : 1)
                .ThenBy(e => Clean(e.Tag).Length == 0 ? 1 : 0)
                .ThenBy(e => Clean(e.Tag), StringComparer.OrdinalIgnoreCase)
                .ThenBy(e => Vector3.Distance(here, e.Position))
                .ToList();

            GUIManager gui = GUIManager.Instance;
            var centre = new Vector2(0.5f, 0.5f);
            var top = new Vector2(0.5f, 1f);
            var bottom = new Vector2(0.5f, 0f);

            _panel = gui.CreateWoodpanel(GUIManager.CustomGUIFront.transform, centre, centre, Vector2.zero, 580f, 640f);
            _panel.AddComponent<Watch>();
            PanelScale.Attach((RectTransform)_panel.transform, new Vector2(580f, 640f), 0.3f);
            GUIManager.BlockInput(true);

            Label(gui.CreateText(Loc.T(_station ? "portals_station_choose" : "portalpick_title").Trim(), _panel.transform,
                top, top, new Vector2(0f, -48f), gui.NorseBold, 34, gui.ValheimOrange, true, Color.black, 520f, 50f, false));

            GameObject scroll = gui.CreateScrollView(_panel.transform, false, true, 8f, 10f,
                gui.ValheimScrollbarHandleColorBlock, new Color(0.1568628f, 0.1019608f, 0.0627451f, 1f), 520f, 440f);
            var scrollArea = (RectTransform)scroll.transform;
            scrollArea.anchorMin = centre;
            scrollArea.anchorMax = centre;
            scrollArea.anchoredPosition = new Vector2(0f, 10f);
            ScrollRect scrollRect = scroll.GetComponentInChildren<ScrollRect>();
            RectTransform content = scrollRect != null ? scrollRect.content : null;
            if (content != null)
            {
                VerticalLayoutGroup layout = content.GetComponent<VerticalLayoutGroup>() ?? content.gameObject.AddComponent<VerticalLayoutGroup>();
                layout.spacing = 6f;
                layout.padding = new RectOffset(8, 8, 8, 8);
                layout.childControlWidth = true;
                layout.childForceExpandWidth = true;
                layout.childControlHeight = true;
                layout.childForceExpandHeight = false;
                ContentSizeFitter fitter = content.GetComponent<ContentSizeFitter>() ?? content.gameObject.AddComponent<ContentSizeFitter>();
                fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

                if (_shown.Count == 0)
                {
                    Label(gui.CreateText(Loc.T("portalpick_none"), content, top, top, Vector2.zero, gui.AveriaSerif, 17,
                        gui.ValheimBeige, true, Color.black, 480f, 42f, false));
                }
                foreach (Entry entry in _shown) AddRow(gui, content, entry, here);
            }

            // The close button is the panel's last child: PortalMapPick moves it aside for its own.
            gui.CreateButton(Loc.T("portalsetup_cancel"), _panel.transform, bottom, bottom, new Vector2(0f, 48f), 180f, 42f)
                .GetComponent<Button>()?.onClick.AddListener(Close);
            AddPins();
            PortalMapPick.AddButton(_panel, _shown.Count);
            ControllerUi.Focus(_panel);
        }

        private static void AddRow(GUIManager gui, RectTransform content, Entry entry, Vector3 here)
        {
            string key = Stable(entry);
            string name = Clean(entry.Tag);
            string text = (Favourites.Contains(key) ? "★ " : "") + (name.Length > 0 ? name : Loc.T("featb_portal_unnamed")) +
                          "   ·   " + BiomeAt(entry.Position) + "   ·   " + Far(Vector3.Distance(here, entry.Position));

            GameObject row = new GameObject("portal", typeof(RectTransform));
            row.transform.SetParent(content, false);
            Height(row, 42f);
            HorizontalLayoutGroup line = row.AddComponent<HorizontalLayoutGroup>();
            line.spacing = 6f;
            line.childControlWidth = true;
            line.childControlHeight = true;
            line.childForceExpandWidth = false;
            line.childForceExpandHeight = true;

            GameObject go = gui.CreateButton(text, row.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), Vector2.zero, 420f, 42f);
            Height(go, 42f);
            LayoutElement wide = go.GetComponent<LayoutElement>();
            if (wide != null) wide.flexibleWidth = 1f;
            Text label = go.GetComponentInChildren<Text>();
            if (label != null)
            {
                label.fontSize = 17;
                label.supportRichText = false;
            }
            go.GetComponent<Button>()?.onClick.AddListener(() => GoTo(entry));

            GameObject star = gui.CreateButton(Favourites.Contains(key) ? "★" : "☆", row.transform,
                new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), Vector2.zero, 48f, 42f);
            Height(star, 42f);
            LayoutElement narrow = star.GetComponent<LayoutElement>();
            if (narrow != null) narrow.preferredWidth = 48f;
            star.GetComponent<Button>()?.onClick.AddListener(() => Star(entry));
        }

        /// <summary>Star or unstar a portal, keep it with the character and list again.</summary>
        private static void Star(Entry entry)
        {
            Player player = Player.m_localPlayer;
            string key = Stable(entry);
            if (player == null || key.Length == 0) return;
            if (!Favourites.Remove(key)) Favourites.Add(key);
            SaveFavourites(player);
            Show(new List<Entry>(_shown));
        }

        private static void AddPins()
        {
            Minimap map = Minimap.instance;
            if (map == null) return;
            foreach (Entry entry in _shown)
            {
                string name = Clean(entry.Tag);
                Minimap.PinData pin = map.AddPin(entry.Position, Minimap.PinType.Icon4,
                    name.Length > 0 ? name : Loc.T("featb_portal_unnamed"), false, false);
                if (pin != null) PinEntries[pin] = entry;
            }
        }

        private static void ClearPins()
        {
            Minimap map = Minimap.instance;
            if (map != null)
            {
                foreach (Minimap.PinData pin in PinEntries.Keys) map.RemovePin(pin);
            }
            PinEntries.Clear();
        }

        /// <summary>Take the player to a portal, as through a portal of the picker's level.</summary>
        internal static void GoTo(Entry entry)
        {
            Player player = Player.m_localPlayer;
            if (entry == null || player == null || player.IsDead() || player.IsTeleporting()) return;
            int level = _stone ? TieredPortals.LevelOfPrefab(entry.Prefab) : _level;
            bool stone = _stone;
            bool allowAll = _allowAll;

            string refusal = PortalTravel.Refusal(player, level, allowAll, stone);
            if (refusal != null)
            {
                PortalTravel.Refuse(player, refusal);
                return;
            }
            TieredPortals.Current = level;
            bool carries;
            try { carries = player.IsTeleportable(allowAll); }
            finally { TieredPortals.Current = 0; }
            if (!carries)
            {
                player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
                return;
            }

            Close();
            // Out of the far portal's front, as the game sets a player down coming through.
            Vector3 exit = entry.Position + entry.Rotation * Vector3.forward * 2f + Vector3.up * 0.5f;
            PortalTravel.BeginTrip(level, allowAll, stone);
            TieredPortals.Current = level;
            bool took;
            try { took = CysaRa.Patches.PortalPatches.AsPortalTrip(() => player.TeleportTo(exit, entry.Rotation, true)); }
            finally
            {
                TieredPortals.Current = 0;
                PortalTravel.EndTrip();
            }
            if (!took) return;
            if (stone) TravelStone.Spent(player);
            Game.instance?.IncrementPlayerStat(PlayerStatType.PortalsUsed, 1f);
        }

        // ---------------------------------------------------------------------
        // helpers the portal windows share
        // ---------------------------------------------------------------------

        /// <summary>A portal's name as shown: one line, no rich text, trimmed, at most PortalSetup.NameLimit characters.</summary>
        internal static string Clean(string tag)
        {
            if (string.IsNullOrEmpty(tag)) return "";
            var text = new System.Text.StringBuilder(tag.Length);
            foreach (char c in tag)
            {
                if (char.IsControl(c) || c == '<' || c == '>') continue;
                text.Append(c);
            }
            string name = text.ToString().Trim();
            return name.Length > PortalSetup.NameLimit ? name.Substring(0, PortalSetup.NameLimit).TrimEnd() : name;
        }

        /// <summary>A text made by GUIManager for a title or a note: centred, no rich text, and it does not catch the pointer.</summary>
        internal static void Label(GameObject made)
        {
            Text text = made != null ? made.GetComponent<Text>() : null;
            if (text == null) return;
            text.alignment = TextAnchor.MiddleCenter;
            text.supportRichText = false;
            text.raycastTarget = false;
        }

        /// <summary>The biome's name where a portal stands.</summary>
        internal static string BiomeAt(Vector3 position)
        {
            if (WorldGenerator.instance == null) return "";
            Heightmap.Biome biome = WorldGenerator.instance.GetBiome(position);
            string key = "$biome_" + biome.ToString().ToLowerInvariant();
            return Localization.instance != null ? Localization.instance.Localize(key) : biome.ToString();
        }

        /// <summary>A distance as shown: metres below a kilometre, then kilometres to one place.</summary>
        internal static string Far(float metres)
        {
            if (metres < 1000f) return Mathf.RoundToInt(metres).ToString(CultureInfo.InvariantCulture) + " m";
            return (metres / 1000f).ToString("0.0", CultureInfo.InvariantCulture) + " km";
        }

        /// <summary>Give a control a fixed height in a layout.</summary>
        internal static void Height(GameObject made, float height)
        {
            if (made == null) return;
            LayoutElement element = made.GetComponent<LayoutElement>() ?? made.AddComponent<LayoutElement>();
            element.minHeight = height;
            element.preferredHeight = height;
        }

        /// <summary>The window closes when the player dies, walks away from where it was opened, or cancels.</summary>
        private static void Watched()
        {
            if (_panel == null || !_panel.activeSelf) return;
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() ||
                (!_stone && (_source == null || Vector3.Distance(player.transform.position, _sourceAt) > WalkAwayDistance)) ||
                ControllerUi.CancelPressed())
            {
                Close();
            }
        }

        private sealed class Watch : MonoBehaviour
        {
            private void Update()
            {
                Watched();
            }
        }
    }
}
