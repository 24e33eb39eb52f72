/*
 * Opens a panel at a portal where the player names it, picks another portal to link to (or the "by
 * name" row), and sets whether it is the default for newly built portals. On a client the list of
 * portals is asked from the server over a routed RPC, and the reply is accepted only within a
 * short window. On the host the list is read straight from the world data. A save is checked for
 * ward access on the client and checked again on the server, which writes the link as the target's
 * stored uid and then runs a pairing pass at once. A Harmony prefix replaces the game's pairing.
 * It uses private Game methods bound through SafeAccess, and it hands marked new portals the
 * default's uid, forces stored links, drops stale name pairings and pairs the rest by tag. Every
 * server write takes ownership of the portal's data, bumps its revision and force-sends it.
 */
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using Splatform;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    /// <summary>
    /// Lets a player choose which portal a portal links to, instead of the game's
    /// pairing by matching names.
    ///
    /// A portal can name another portal to link to, or be left to match by name. One
    /// portal can be marked as the default: a newly built portal links to it on the
    /// next pairing pass. The server keeps the choices and writes the links itself,
    /// checking ward access for the player who asks. Renames made on a client are
    /// passed on to the server, and a portal with a chosen link keeps it through a
    /// rename.
    /// </summary>
    [HarmonyPatch]
    internal static class PortalSetup
    {
        /// <summary>
        /// The synced setting behind On. While it is null the feature counts as off on that side.
        /// </summary>
        internal static Synced<bool> Enabled;

        /// <summary>
        /// Routed RPC names: list ask and answer, save and its result code, and client renames.
        /// Sender and receiver reach each other only by these exact strings.
        /// </summary>
        internal const string ListRpc = "CysaRa_PortalSetupList";
        internal const string ListResultRpc = "CysaRa_PortalSetupListResult";
        internal const string SaveRpc = "CysaRa_PortalSetupSave";
        internal const string SavedRpc = "CysaRa_PortalSetupSaved";
        internal const string RenameRpc = "CysaRa_PortalRename";

        /// <summary>
        /// How far apart the sender and the portal may be for a rename to be believed.
        /// </summary>
        private const float RenameReach = 40f;

        /// <summary>
        /// Least time between two renames from one sender.
        /// </summary>
        private const float RenameCooldown = 0.2f;

        /// <summary>
        /// Every change the server writes is dated forward by this much, so it wins over
        /// copies of the portal already on their way.
        /// </summary>
        private const uint RevisionLead = 16;

        /// <summary>
        /// Keys in a portal's world data. UidKey holds a random id that other portals' links point
        /// to, and it is 0 until UidOf assigns one. LinkKey holds the uid of the chosen target,
        /// where 0 means match by name. DefaultKey marks the default portal.
        /// </summary>
        private const string UidKey = "MP_PortalUid";
        private const string LinkKey = "MP_PortalLink";
        private const string DefaultKey = "MP_PortalDefault";

        /// <summary>
        /// One-shot mark on a newly built portal: on the next pairing pass it links to
        /// the default portal, if there is one, and the mark is cleared.
        /// </summary>
        private const string NewKey = "MP_PortalNew";

        /// <summary>
        /// Shared by Raw, the name input field and the RequestText patch, so the three agree on how
        /// long a portal name may be.
        /// </summary>
        internal const int NameLimit = 40;

        /// <summary>
        /// Most portals listed at once. A guard against garbage on the wire.
        /// </summary>
        private const int MaxEntries = 500;

        /// <summary>
        /// Cooldown is the least time between saves from one sender. AnswerTimeout is how many
        /// seconds after asking a list reply is still taken. WalkAwayDistance is how far from the
        /// portal the open panel may be before Watched closes it.
        /// </summary>
        private const float Cooldown = 0.5f;
        private const float AnswerTimeout = 5f;
        private const float WalkAwayDistance = 8f;

        /// <summary>
        /// Result codes of Store, sent back to the client as an int. Told turns them into messages,
        /// and Gone shares its message with any unknown code.
        /// </summary>
        private const int Saved = 0;
        private const int NoAccess = 1;
        private const int Gone = 2;
        private const int Off = 3;
        private const int TargetGone = 4;

        /// <summary>
        /// Private Game methods bound by name and parameter types. Ready requires all five to be
        /// set before ConnectWithLinks replaces the game's pairing. Store uses Connect on its own
        /// and checks it for null first.
        /// </summary>
        private static readonly Action<Game> ClearConnecting =
            SafeAccess.Call<Action<Game>>(
                typeof(Game),
                "ClearCurrentlyConnectingPortals",
                Type.EmptyTypes);

        private static readonly Func<Game, ZDO, bool> Connecting =
            SafeAccess.Call<Func<Game, ZDO, bool>>(
                typeof(Game),
                "IsCurrentlyConnectingPortal",
                new Type[] { typeof(ZDO) });

        private static readonly Action<Game, ZDO, ZDO> AddConnecting =
            SafeAccess.Call<Action<Game, ZDO, ZDO>>(
                typeof(Game),
                "AddToCurrentlyConnectingPortals",
                new Type[] { typeof(ZDO), typeof(ZDO) });

        private static readonly Func<Game, List<ZDO>, ZDO, string, ZDO> FindFree =
            SafeAccess.Call<Func<Game, List<ZDO>, ZDO, string, ZDO>>(
                typeof(Game),
                "FindRandomUnconnectedPortal",
                new Type[] { typeof(List<ZDO>), typeof(ZDO), typeof(string) });

        /// <summary>
        /// Besides the pairing pass, Force calls this to clear or aim a single portal's connection.
        /// </summary>
        private static readonly Action<Game, ZDO, ZDOID, bool> Connect =
            SafeAccess.Call<Action<Game, ZDO, ZDOID, bool>>(
                typeof(Game),
                "SetConnection",
                new Type[] { typeof(ZDO), typeof(ZDOID), typeof(bool) });

        /// <summary>
        /// Time of the last list ask, save and rename per sender id, read and written only by
        /// TooSoon.
        /// </summary>
        private static readonly Dictionary<long, float> LastAsk = new Dictionary<long, float>();
        private static readonly Dictionary<long, float> LastSave = new Dictionary<long, float>();
        private static readonly Dictionary<long, float> LastRename = new Dictionary<long, float>();
        /// <summary>
        /// Source of the random 64-bit uids drawn in UidOf.
        /// </summary>
        private static readonly System.Random Dice = new System.Random();

        internal static bool On
        {
            // Reads false when the setting was never created, so each patch below falls through to
            // the game's behaviour.
            get { return Enabled != null && Enabled.Value; }
        }

        /// <summary>
        /// One portal as it travels in a list answer. OnList writes the fields in this order: id,
        /// tag, position, uid, default. OnListResult reads them back in the same order, so the two
        /// must change together. Uid is 0 for a portal that has never been linked to.
        /// </summary>
        internal sealed class Spot
        {
            public ZDOID Id;
            public string Tag;
            public Vector3 Position;
            public long Uid;
            public bool Default;
        }

        /// <summary>
        /// Whether the panel is open.
        /// </summary>
        internal static bool IsOpen
        {
            get { return _panel != null; }
        }

        /// <summary>
        /// Panel state is static, so only one panel exists at a time. Close drops the widgets, and
        /// Show resets _chosen and _makeDefault from the source portal each time it builds.
        /// </summary>
        private static GameObject _panel;
        private static InputField _name;
        /// <summary>
        /// Kept in parallel: index i of Rows and of RowButtons is the same row. Index 0 is the "by
        /// name" row, whose Row entry is null.
        /// </summary>
        private static readonly List<Row> Rows = new List<Row>();
        private static readonly List<GameObject> RowButtons = new List<GameObject>();
        private static GameObject _defaultButton;
        private static ZDOID _sourceId = ZDOID.None;
        private static ZDOID _chosen = ZDOID.None;
        private static bool _makeDefault;
        /// <summary>
        /// Set to -1 while no list ask is pending. OnListResult drops answers then, and sets it
        /// back to -1 once it takes one.
        /// </summary>
        private static float _askedAt = -1f;
        private static bool _warned;
        /// <summary>
        /// Label colour of the first row button, captured in AddRow. Paint uses it to unpaint rows
        /// that are not chosen.
        /// </summary>
        private static Color _plain = Color.white;

        /// <summary>
        /// A listed portal with its cleaned name and its distance from the local player at the time
        /// the panel was built. Both are used for sorting and for the row text.
        /// </summary>
        private sealed class Row
        {
            public Spot Spot;
            public string Name;
            public float Distance;
        }

        /// <summary>
        /// Asks the server and opens the panel with what comes back. Does nothing while
        /// the player cannot reach the portal or there is no one to answer.
        /// </summary>
        internal static void Open(TeleportWorld portal)
        {
            Player player = Player.m_localPlayer;
            // Headless instances have no UI to show, so nothing is asked.
            if (portal == null || player == null || ZNet.instance == null || GUIManager.IsHeadless())
            {
                return;
            }

            // Client-side ward check with flashing and no ward check of its own. Store repeats the
            // check on the server with the sender's groups.
            if (!PrivateArea.CheckAccess(portal.transform.position, 0f, flash: true, wardCheck: false))
            {
                player.Message(MessageHud.MessageType.Center, "$piece_noaccess");
                return;
            }

            ZNetView view = portal.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                return;
            }

            // Both this panel and the PortalPicker one are closed before a new ask. This also ends
            // any input block a previous panel set.
            Close();
            PortalPicker.Close();

            // _source is stored before the answer arrives, because Show reads it rather than
            // taking the portal as an argument.
            _source = portal;
            _sourceId = view.GetZDO().m_uid;

            // The host has the world data itself and builds the list without an RPC.
            if (ZNet.instance.IsServer())
            {
                Show(Collect());
                return;
            }

            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server == null || ZRoutedRpc.instance == null)
            {
                player.Message(MessageHud.MessageType.Center,
                    Loc.T("featb_portal_no_server"));
                return;
            }

            // Stamps the ask. OnListResult takes a reply only while it is no more than
            // AnswerTimeout seconds old, for example asked at 100.0 and answered by 105.0.
            _askedAt = Time.time;
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, ListRpc, new ZPackage());
        }

        internal static void Close()
        {
            // Clears the row lists and drops the field references first, so Paint and Save see no
            // stale widgets. BlockInput(false) runs only when a panel existed, which pairs it with
            // the BlockInput(true) in Show.
            Rows.Clear();
            RowButtons.Clear();
            _name = null;
            _defaultButton = null;
            if (_panel != null)
            {
                UnityEngine.Object.Destroy(_panel);
                _panel = null;
                GUIManager.BlockInput(false);
            }
        }

        /// <summary>
        /// A Unity component reference. If the portal is destroyed it compares equal to null, and
        /// Watched then closes the panel.
        /// </summary>
        private static TeleportWorld _source;

        /// <summary>
        /// Everything that keeps the panel honest: its portal gone, too far, the player
        /// gone or Escape pressed closes it.
        /// </summary>
        private static void Watched()
        {
            // Called every frame by the Watch component, which lives on the panel and dies with
            // it.
            if (_panel == null)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            // Checked in order: no player, a dead player, a portal that is gone, more than 8 units
            // from the portal, or a cancel press. Any one of them closes the panel.
            if (player == null || player.IsDead() || _source == null ||
                Vector3.Distance(player.transform.position, _source.transform.position) > WalkAwayDistance ||
                ControllerUi.CancelPressed())
            {
                Close();
            }
        }

        /// <summary>
        /// Added to the panel in Show. It gives the static Watched a per-frame hook that lasts only
        /// as long as the panel.
        /// </summary>
        private sealed class Watch : MonoBehaviour
        {
            private void Update()
            {
                Watched();
            }
        }

        private static bool IsPortal(ZDO zdo)
        {
            // A ZDO counts as a portal when its prefab hash is in the game's portal prefab set.
            // With no Game instance, nothing counts.
            return zdo != null && Game.instance != null && Game.instance.PortalPrefabHash.Contains(zdo.GetPrefab());
        }

        private static bool Usable(ZDO zdo)
        {
            // Stations from TieredPortals are portals but can never be a source or a target of a
            // chosen link.
            return IsPortal(zdo) && !TieredPortals.IsStationPrefab(zdo.GetPrefab());
        }

        // ---------------------------------------------------------------------
        // server side
        // ---------------------------------------------------------------------

        private static List<Spot> Collect()
        {
            // Used on the server and on the host. The list includes the asking portal itself, and
            // Show filters it out.
            List<Spot> all = new List<Spot>();
            if (ZDOMan.instance == null)
            {
                return all;
            }

            // Null entries and stations are skipped. The loop stops once 500 portals are gathered,
            // so any further portals are never listed.
            foreach (ZDO zdo in ZDOMan.instance.GetPortalList())
            {
                if (zdo == null || TieredPortals.IsStationPrefab(zdo.GetPrefab()))
                {
                    continue;
                }

                all.Add(new Spot
                {
                    Id = zdo.m_uid,
                    Tag = zdo.GetString(ZDOVars.s_tag, ""),
                    Position = zdo.GetPosition(),
                    Uid = zdo.GetLong(UidKey, 0L),
                    Default = zdo.GetBool(DefaultKey, false),
                });
                if (all.Count >= MaxEntries)
                {
                    break;
                }
            }
            return all;
        }

        /// <summary>
        /// Returns true when this sender acted less than wait seconds ago. A refused call does not
        /// update the stored time. Example with wait 0.5: last 10.0, now 10.3 gives true; now 10.6
        /// gives false and stores 10.6. A stored time later than now never blocks. Past 64 senders
        /// the table is emptied, and every sender starts fresh.
        /// </summary>
        private static bool TooSoon(Dictionary<long, float> seen, long sender, float wait)
        {
            if (seen.Count > 64)
            {
                seen.Clear();
            }
            float last;
            if (seen.TryGetValue(sender, out last) && Time.time - last < wait && Time.time >= last)
            {
                return true;
            }
            seen[sender] = Time.time;
            return false;
        }

        internal static void OnList(long sender, ZPackage pkg)
        {
            // Server only. Any sender is limited to one list ask per second, and a throttled ask
            // gets no answer at all.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null ||
                TooSoon(LastAsk, sender, 1f))
            {
                return;
            }

            List<Spot> all = Collect();
            ZPackage result = new ZPackage();
            // The count is written before the entries. OnListResult reads it first and clamps it.
            result.Write(all.Count);
            foreach (Spot s in all)
            {
                result.Write(s.Id);
                result.Write(s.Tag ?? "");
                result.Write(s.Position);
                result.Write(s.Uid);
                result.Write(s.Default);
            }
            // The answer goes only to the peer that asked.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, ListResultRpc, result);
        }

        internal static void OnListResult(long sender, ZPackage pkg)
        {
            ZNetPeer server = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
            // The answer must come from the server peer, there must be a pending ask, and it must
            // arrive within the timeout. Anything else is dropped.
            if (server == null || server.m_uid != sender || pkg == null ||
                _askedAt < 0f || Time.time - _askedAt > AnswerTimeout)
            {
                return;
            }
            // Clearing the ask makes a second answer to the same ask get dropped.
            _askedAt = -1f;

            List<Spot> all = new List<Spot>();
            // Clamped to 0..500, so a negative count reads no entries and a huge one reads at most
            // 500.
            int count = Mathf.Clamp(pkg.ReadInt(), 0, MaxEntries);
            for (int i = 0; i < count; i++)
            {
                all.Add(new Spot
                {
                    Id = pkg.ReadZDOID(),
                    Tag = pkg.ReadString(),
                    Position = pkg.ReadVector3(),
                    Uid = pkg.ReadLong(),
                    Default = pkg.ReadBool(),
                });
            }

            Show(all);
        }

        /// <summary>
        /// Builds the panel from a portal list, whether it came from the host's own world data or
        /// from a server answer.
        /// </summary>
        private static void Show(List<Spot> all)
        {
            Player player = Player.m_localPlayer;
            TeleportWorld source = _source;
            ZNetView sourceView = source != null ? source.GetComponent<ZNetView>() : null;
            // The source portal may have been destroyed while the answer was on its way. Then no
            // panel is shown.
            if (player == null || sourceView == null || !sourceView.IsValid() ||
                GUIManager.CustomGUIFront == null)
            {
                return;
            }

            // Removes any panel already open before the new one is built.
            Close();

            ZDO zdo = sourceView.GetZDO();
            // The stored link is a uid. It is matched against the listed portals' uids below to
            // preselect a row.
            long link = zdo.GetLong(LinkKey, 0L);
            _makeDefault = zdo.GetBool(DefaultKey, false);
            _chosen = ZDOID.None;

            Vector3 here = player.transform.position;
            // Sorted named before unnamed, then by name ignoring case, then by distance. Example:
            // "home" at 30, "Home" at 10 and "" at 5 come out as "Home" 10, "home" 30, then the
            // unnamed one.
            List<Row> sorted = all
                .Where(s => s != null && s.Id != _sourceId)
                .Select(s => new Row
                {
                    Spot = s,
                    Name = PortalPicker.Clean(s.Tag),
                    Distance = Vector3.Distance(here, s.Position),
                })
                .OrderBy(r => r.Name.Length == 0 ? 1 : 0)
                .ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(r => r.Distance)
                .ToList();

            // If the linked target is not in the list, _chosen stays None and the "by name" row is
            // highlighted. Saving from that state stores no link.
            if (link != 0L)
            {
                Row paired = sorted.FirstOrDefault(r => r.Spot.Uid == link);
                if (paired != null)
                {
                    _chosen = paired.Spot.Id;
                }
            }

            GUIManager gui = GUIManager.Instance;
            Vector2 centre = new Vector2(0.5f, 0.5f);
            Vector2 top = new Vector2(0.5f, 1f);
            Vector2 bottom = new Vector2(0.5f, 0f);

            // A 580 by 700 panel centred on the custom GUI layer. Its Watch component starts the
            // per-frame checks.
            _panel = gui.CreateWoodpanel(GUIManager.CustomGUIFront.transform,
                centre, centre, Vector2.zero, 580f, 700f);
            _panel.AddComponent<Watch>();
            PanelScale.Attach((RectTransform)_panel.transform, new Vector2(580f, 700f), 0.3f);
            // Paired with the BlockInput(false) in Close.
            GUIManager.BlockInput(true);

            PortalPicker.Label(gui.CreateText(Loc.T("portalsetup_title"), _panel.transform,
                top, top, new Vector2(0f, -48f), gui.NorseBold, 38,
                gui.ValheimOrange, true, Color.black, 520f, 50f, false));

            PortalPicker.Label(gui.CreateText(Loc.T("portalsetup_name"), _panel.transform,
                top, top, new Vector2(0f, -92f), gui.AveriaSerif, 16,
                gui.ValheimBeige, true, Color.black, 520f, 26f, false));
            _name = gui.CreateInputField(_panel.transform, top, top,
                new Vector2(0f, -126f), InputField.ContentType.Standard,
                Loc.T("portalsetup_name_hint"), 18, 480f, 32f).GetComponent<InputField>();
            if (_name != null)
            {
                _name.characterLimit = NameLimit;
                _name.lineType = InputField.LineType.SingleLine;
                // The box starts with the portal's current tag, without line breaks and cut to the
                // name limit.
                _name.text = Raw(zdo.GetString(ZDOVars.s_tag, ""));
            }

            PortalPicker.Label(gui.CreateText(Loc.T("portalsetup_links_to"), _panel.transform,
                top, top, new Vector2(0f, -168f), gui.AveriaSerif, 16,
                gui.ValheimBeige, true, Color.black, 520f, 26f, false));
            GameObject scroll = gui.CreateScrollView(_panel.transform, false, true, 8f, 10f,
                gui.ValheimScrollbarHandleColorBlock, new Color(0.1568628f, 0.1019608f, 0.0627451f, 1f),
                520f, 330f);
            RectTransform scrollRT = (RectTransform)scroll.transform;
            scrollRT.anchorMin = centre;
            scrollRT.anchorMax = centre;
            scrollRT.anchoredPosition = new Vector2(0f, -10f);

            // If no ScrollRect is found, content is null. Then no rows are made and Paint has
            // nothing to colour.
            ScrollRect scrollRect = scroll.GetComponentInChildren<ScrollRect>();
            RectTransform content = scrollRect != null ? scrollRect.content : null;

            Rows.Clear();
            RowButtons.Clear();

            if (content != null)
            {
                // The layout and the size fitter are reused if the scroll view already has them.
                // The fitter lets the content grow with the rows so they scroll.
                VerticalLayoutGroup layout = content.GetComponent<VerticalLayoutGroup>();
                if (layout == null)
                {
                    layout = content.gameObject.AddComponent<VerticalLayoutGroup>();
                }
                layout.spacing = 6f;
                layout.padding = new RectOffset(8, 8, 8, 8);
                layout.childControlWidth = true;
                layout.childForceExpandWidth = true;
                layout.childControlHeight = true;
                layout.childForceExpandHeight = false;
                ContentSizeFitter fitter = content.GetComponent<ContentSizeFitter>();
                if (fitter == null)
                {
                    fitter = content.gameObject.AddComponent<ContentSizeFitter>();
                }
                fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

                // Added first, with a null row, so it sits at index 0 and its id is ZDOID.None.
                AddRow(gui, content, null, Loc.T("portalsetup_by_name"));
                foreach (Row row in sorted)
                {
                    // Row text is name (or an unnamed label), then biome, then distance, then a
                    // default mark when that portal is the default.
                    string text = (row.Name.Length > 0 ? row.Name : Loc.T("featb_portal_unnamed")) +
                                  "   ·   " + PortalPicker.BiomeAt(row.Spot.Position) +
                                  "   ·   " + PortalPicker.Far(row.Distance) +
                                  (row.Spot.Default ? "   ·   " + Loc.T("portalsetup_default_mark") : "");
                    AddRow(gui, content, row, text);
                }
            }

            // Runs after every row exists, so the preselected link shows at once.
            Paint();

            // Kept in a field so FlipDefault can rewrite its label.
            _defaultButton = gui.CreateButton(DefaultText(), _panel.transform, bottom, bottom,
                new Vector2(0f, 112f), 420f, 42f);
            _defaultButton.GetComponent<Button>()?.onClick.AddListener(FlipDefault);

            gui.CreateButton(Loc.T("portalsetup_save"), _panel.transform, bottom, bottom,
                new Vector2(-100f, 48f), 180f, 42f).GetComponent<Button>()?.onClick.AddListener(Save);
            // Cancel just closes, and nothing chosen in the panel is sent.
            gui.CreateButton(Loc.T("portalsetup_cancel"), _panel.transform, bottom, bottom,
                new Vector2(100f, 48f), 180f, 42f).GetComponent<Button>()?.onClick.AddListener(Close);
            ControllerUi.Focus(_panel);
        }

        /// <summary>
        /// Adds one selectable row. A click stores its portal id, or None for the "by name" row, in
        /// _chosen and repaints.
        /// </summary>
        private static void AddRow(GUIManager gui, RectTransform content, Row row, string text)
        {
            GameObject button = gui.CreateButton(text, content,
                new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), Vector2.zero, 480f, 42f);
            PortalPicker.Height(button, 42f);
            Text label = button.GetComponentInChildren<Text>();
            if (label != null)
            {
                label.fontSize = 17;
                // With rich text off, markup typed into a portal name shows as plain characters.
                label.supportRichText = false;
                // The first row's colour is kept as the plain colour for every row.
                if (RowButtons.Count == 0)
                {
                    _plain = label.color;
                }
            }
            Rows.Add(row);
            RowButtons.Add(button);

            // The id is copied out before the lambda, so each button keeps its own value.
            ZDOID id = row != null ? row.Spot.Id : ZDOID.None;
            button.GetComponent<Button>()?.onClick.AddListener(() =>
            {
                _chosen = id;
                Paint();
            });
        }

        /// <summary>
        /// Colours the label of the chosen row and sets it in bold.
        /// </summary>
        private static void Paint()
        {
            // The loop is bounded by both lists, so a mismatch in length cannot index past either.
            GUIManager gui = GUIManager.Instance;
            for (int i = 0; i < RowButtons.Count && i < Rows.Count; i++)
            {
                Text label = RowButtons[i] != null ? RowButtons[i].GetComponentInChildren<Text>() : null;
                if (label == null)
                {
                    continue;
                }
                // The "by name" row counts as None, so it is the chosen row whenever _chosen is
                // None.
                bool chosen = (Rows[i] != null ? Rows[i].Spot.Id : ZDOID.None) == _chosen;
                label.color = chosen && gui != null ? gui.ValheimOrange : _plain;
                label.fontStyle = chosen ? FontStyle.Bold : FontStyle.Normal;
            }
        }

        /// <summary>
        /// Label for the default toggle, built from the current _makeDefault value.
        /// </summary>
        private static string DefaultText()
        {
            return Loc.T("portalsetup_default") + ": " +
                   Loc.T(_makeDefault ? "portalsetup_yes" : "portalsetup_no");
        }

        private static void FlipDefault()
        {
            // Only the local flag changes here. Nothing is sent until Save.
            _makeDefault = !_makeDefault;
            Text text = _defaultButton != null ? _defaultButton.GetComponentInChildren<Text>() : null;
            if (text != null)
            {
                text.text = DefaultText();
            }
        }

        /// <summary>
        /// A portal name as the name box takes it: no line breaks, no more than the name
        /// limit. Trims nothing else, so a blanked box saves a blank.
        /// </summary>
        internal static string Raw(string tag)
        {
            // Null and empty give "". Example: "Ab\r\nCd" gives "AbCd", and a 45-character name
            // keeps its first 40 characters.
            if (string.IsNullOrEmpty(tag))
            {
                return "";
            }
            string s = tag.Replace("\r", "").Replace("\n", "");
            return s.Length > NameLimit ? s.Substring(0, NameLimit) : s;
        }

        private static void Save()
        {
            // Panel state is copied into locals first, because Close drops _name.
            TeleportWorld source = _source;
            ZNetView sourceView = source != null ? source.GetComponent<ZNetView>() : null;
            // Unlike Raw alone, the saved name is trimmed, so a box of only spaces saves an empty
            // name.
            string name = Raw(_name != null ? _name.text : "").Trim();
            ZDOID target = _chosen;
            bool makeDefault = _makeDefault;
            ZDOID sourceId = _sourceId;
            Close();

            Player player = Player.m_localPlayer;
            if (player == null || sourceView == null || !sourceView.IsValid() || ZNet.instance == null)
            {
                return;
            }
            // The ward check is repeated here, since the player may have moved or ward settings
            // may have changed while the panel was open.
            if (!PrivateArea.CheckAccess(source.transform.position, 0f, flash: true, wardCheck: false))
            {
                player.Message(MessageHud.MessageType.Center, "$piece_noaccess");
                return;
            }

            // SetText runs only when the name really changed. On a client the SetText postfix
            // forwards it to the server.
            if (!string.Equals(name, sourceView.GetZDO().GetString(ZDOVars.s_tag, ""), StringComparison.Ordinal))
            {
                source.SetText(name);
            }

            if (ZNet.instance.IsServer())
            {
                // The host stores directly under its own session id, which PlayerOf maps to the
                // local player.
                Told(Store(ZDOMan.GetSessionID(), sourceId, target, makeDefault));
                return;
            }

            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server == null || ZRoutedRpc.instance == null)
            {
                player.Message(MessageHud.MessageType.Center,
                    Loc.T("featb_portal_no_server"));
                return;
            }

            // Written as source, target, default, the order OnSave reads them.
            ZPackage pkg = new ZPackage();
            pkg.Write(sourceId);
            pkg.Write(target);
            pkg.Write(makeDefault);
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, SaveRpc, pkg);
        }

        internal static void OnSave(long sender, ZPackage pkg)
        {
            // Server only, and no more than one save per sender every 0.5 seconds. A throttled
            // save gets no reply.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null ||
                pkg == null || TooSoon(LastSave, sender, Cooldown))
            {
                return;
            }

            ZDOID source = pkg.ReadZDOID();
            ZDOID target = pkg.ReadZDOID();
            bool makeDefault = pkg.ReadBool();

            // Store checks everything from scratch, including ward access for the sender.
            int code = Store(sender, source, target, makeDefault);
            ZPackage result = new ZPackage();
            result.Write(code);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, SavedRpc, result);
        }

        internal static void OnSaved(long sender, ZPackage pkg)
        {
            // Result codes are accepted only from the server peer.
            ZNetPeer server = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
            if (server == null || server.m_uid != sender || pkg == null)
            {
                return;
            }
            Told(pkg.ReadInt());
        }

        private static void Told(int code)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            // Gone and any code not listed share the default message.
            switch (code)
            {
                case Saved:
                    player.Message(MessageHud.MessageType.Center, Loc.T("portalsetup_saved"));
                    break;
                case NoAccess:
                    player.Message(MessageHud.MessageType.Center, "$piece_noaccess");
                    break;
                case Off:
                    player.Message(MessageHud.MessageType.Center, Loc.T("portalsetup_off"));
                    break;
                case TargetGone:
                    player.Message(MessageHud.MessageType.Center, Loc.T("portalsetup_target_gone"));
                    break;
                default:
                    player.Message(MessageHud.MessageType.Center, Loc.T("portalsetup_gone"));
                    break;
            }
        }

        /// <summary>
        /// Where a save lands. The server checks the sender's ward access at the portal
        /// itself. A target that is no usable portal any more is refused.
        /// </summary>
        private static int Store(long sender, ZDOID source, ZDOID target, bool makeDefault)
        {
            if (!On)
            {
                return Off;
            }

            ZDOMan zdos = ZDOMan.instance;
            Game game = Game.instance;
            if (zdos == null || game == null)
            {
                return Gone;
            }

            ZDO zdo = zdos.GetZDO(source);
            if (!Usable(zdo))
            {
                return Gone;
            }

            // Which player the sender is is read off his character and nothing else.
            long player = PlayerOf(sender);
            if (!ServerFar.WardAllows(zdo.GetPosition(), player, SharedWith))
            {
                return NoAccess;
            }

            long link = 0L;
            ZDO chosen = null;
            // A None target means match by name and stores link 0.
            if (!target.IsNone())
            {
                chosen = zdos.GetZDO(target);
                // Refuses a station, a non-portal, a missing ZDO, or the source itself as target.
                if (!Usable(chosen) || chosen == zdo)
                {
                    return TargetGone;
                }
                // May give the target a fresh uid and write it. This is how a portal first becomes
                // linkable.
                link = UidOf(chosen);
            }

            // Writes only when the link changes. Clearing a link also clears the portal's
            // connection, so the next pass pairs it by name.
            if (zdo.GetLong(LinkKey, 0L) != link)
            {
                Write(zdo, z => z.Set(LinkKey, link));
                if (link == 0L && Connect != null)
                {
                    Force(game, zdo, ZDOID.None);
                }
            }

            // At most one default is kept: every other flagged portal is cleared. The new default
            // also gets a uid so new portals can point at it.
            if (makeDefault)
            {
                foreach (ZDO other in zdos.GetPortalList())
                {
                    if (other != null && other != zdo && other.GetBool(DefaultKey, false))
                    {
                        Write(other, z => z.Set(DefaultKey, false));
                    }
                }
                UidOf(zdo);
            }

            // Also clears the flag when the box was set to no.
            if (zdo.GetBool(DefaultKey, false) != makeDefault)
            {
                Write(zdo, z => z.Set(DefaultKey, makeDefault));
            }

            string who = PlayerName(sender);
            Plugin.Log.LogInfo("Portal setup: " + who + " set the portal at " +
                zdo.GetPosition().ToString("F0") +
                (chosen != null ? " to link to the portal at " + chosen.GetPosition().ToString("F0")
                                : " to match by name") +
                (makeDefault ? ", the default for new portals." : "."));

            try
            {
                // Pairs at once instead of waiting for the next pass. A failure is only warned
                // about, and the save still reports Saved because the data is already written.
                game.ConnectPortals();
            }
            catch (Exception e)
            {
                ServerFar.Warn("Portal setup could not connect the portals right away", e);
            }
            return Saved;
        }

        /// <summary>
        /// The ward rule with the sender's own groups: a player's own ward is shared with
        /// his party or guild when those share wards, and a guild-stamped ward with the
        /// members of that guild.
        /// </summary>
        internal static bool SharedWith(ZDO ward, long player)
        {
            long creator = ward.GetLong(ZDOVars.s_creator, 0L);
            bool own = creator != 0L && !ward.GetBool(Parties.ExcludedKey, false);
            if (own && Parties.WardsShared && Parties.SameParty(creator, player))
            {
                return true;
            }
            if (own && Guilds.WardsShared && Guilds.SameGuild(creator, player))
            {
                return true;
            }
            // The guild stamp is read only while GuildWards is on. Otherwise it counts as 0, which
            // allows no one.
            long stamped = GuildWards.On ? ward.GetLong(GuildWards.GuildKey, 0L) : 0L;
            return stamped != 0L && Guilds.InGuild(player, stamped);
        }

        /// <summary>
        /// The player id of a sender, read from the character of his peer. The host is
        /// his own local player.
        /// </summary>
        internal static long PlayerOf(long sender)
        {
            // The host's own session id maps to the local player, because the host has no peer
            // entry for itself.
            if (sender == ZDOMan.GetSessionID())
            {
                return Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            }

            ZNetPeer peer = ZNet.instance != null ? ZNet.instance.GetPeer(sender) : null;
            if (peer == null || peer.m_characterID.IsNone() || ZDOMan.instance == null)
            {
                return 0L;
            }
            ZDO character = ZDOMan.instance.GetZDO(peer.m_characterID);
            // Uses the player id stored on the peer's character ZDO. The result is 0 when the
            // peer, its character or the id is missing.
            return character != null ? character.GetLong(ZDOVars.s_playerID, 0L) : 0L;
        }

        /// <summary>
        /// Only for log lines. It falls back to generic words when no name is known.
        /// </summary>
        private static string PlayerName(long sender)
        {
            if (sender == ZDOMan.GetSessionID())
            {
                return Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "The host";
            }

            ZNetPeer peer = ZNet.instance != null ? ZNet.instance.GetPeer(sender) : null;
            return peer != null && !string.IsNullOrEmpty(peer.m_playerName) ? peer.m_playerName
                                                                            : "A player";
        }

        /// <summary>
        /// A change made on the server: the server takes ownership, makes the change,
        /// dates it forward and sends it out at once.
        /// </summary>
        private static void Write(ZDO zdo, Action<ZDO> change)
        {
            if (zdo == null || ZDOMan.instance == null)
            {
                return;
            }

            // The server takes ownership before changing the data, so its version is the one that
            // gets sent out.
            zdo.SetOwner(ZDOMan.GetSessionID());
            change(zdo);
            Lead(zdo);
        }

        private static void Lead(ZDO zdo)
        {
            // Adding 16 to the revision lets this copy win over older copies still on their way.
            // ForceSendZDO then sends it without waiting.
            zdo.DataRevision += RevisionLead;
            ZDOMan.instance.ForceSendZDO(zdo.m_uid);
        }

        /// <summary>
        /// Sets a connection, taking ownership, and dates it forward when this side owns
        /// the portal.
        /// </summary>
        private static void Force(Game game, ZDO zdo, ZDOID aim)
        {
            // Passes true as the last argument of the game's SetConnection. The revision is bumped
            // only if this side owns the portal afterwards.
            Connect(game, zdo, aim, true);
            if (ZDOMan.instance != null && zdo.IsOwner())
            {
                Lead(zdo);
            }
        }

        // ---------------------------------------------------------------------
        // names
        // ---------------------------------------------------------------------

        /// <summary>
        /// Tells the server about a rename made on a client, with the name and the local
        /// user as author, so the server writes it into its own copy of the portal.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(TeleportWorld), "SetText")]
        private static void TellServerName(TeleportWorld __instance, string text)
        {
            // Clients only. The host's renames are already in its own world data.
            if (__instance == null || ZNet.instance == null || ZNet.instance.IsServer() || ZRoutedRpc.instance == null)
            {
                return;
            }

            ZNetView view = __instance.GetComponent<ZNetView>();
            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (view == null || !view.IsValid() || server == null)
            {
                return;
            }

            // Falls back to an empty author when the platform user cannot be read.
            string user = "";
            try
            {
                user = PlatformManager.DistributionPlatform.LocalUser.PlatformUserID.ToString();
            }
            catch (Exception)
            {
                user = "";
            }

            ZPackage pkg = new ZPackage();
            // Written as id, name, author, the order OnRename reads them.
            pkg.Write(view.GetZDO().m_uid);
            pkg.Write(text ?? "");
            pkg.Write(user ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, RenameRpc, pkg);
        }

        /// <summary>
        /// Writes a name a client sent, when the sender is near the portal and the ward
        /// lets him. A name and author that have not changed are not written. The
        /// connection is cleared as the game's own rename does, unless the portal has a
        /// chosen link.
        /// </summary>
        internal static void OnRename(long sender, ZPackage pkg)
        {
            // Server only. Renames that claim to come from the host's own session are ignored, and
            // any sender is limited to one rename every 0.2 seconds.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null ||
                pkg == null || sender == ZDOMan.GetSessionID() || TooSoon(LastRename, sender, RenameCooldown))
            {
                return;
            }

            ZDOID id = pkg.ReadZDOID();
            string tag = pkg.ReadString() ?? "";
            string author = pkg.ReadString() ?? "";

            ZDO zdo = ZDOMan.instance.GetZDO(id);
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            // The sender's reference position must be within 40 units of the portal on the ground
            // plane. Example: 30 across and 30 deep is about 42.4, so the rename is refused.
            if (!IsPortal(zdo) || peer == null || Utils.DistanceXZ(peer.m_refPos, zdo.GetPosition()) > RenameReach)
            {
                return;
            }

            if (!ServerFar.WardAllows(zdo.GetPosition(), PlayerOf(sender), SharedWith))
            {
                return;
            }

            // The name is cleaned as the name box would clean it, and the author is cut to 64
            // characters.
            tag = Raw(tag);
            if (author.Length > 64)
            {
                author = author.Substring(0, 64);
            }

            // Nothing is written when both name and author are unchanged. This avoids needless
            // revision bumps.
            if (string.Equals(zdo.GetString(ZDOVars.s_tag, ""), tag, StringComparison.Ordinal) &&
                string.Equals(zdo.GetString(ZDOVars.s_tagauthor, ""), author, StringComparison.Ordinal))
            {
                return;
            }

            // A chosen link is kept through the rename; otherwise the connection is
            // cleared so the portal pairs again by its new name.
            bool keepLink = On && zdo.GetLong(LinkKey, 0L) != 0L;
            Write(zdo, z =>
            {
                if (!keepLink)
                {
                    z.UpdateConnection(ZDOExtraData.ConnectionType.Portal, ZDOID.None);
                }
                z.Set(ZDOVars.s_tag, tag);
                z.Set(ZDOVars.s_tagauthor, author);
            });

            Plugin.Log.LogInfo("Portal name: " + PlayerName(sender) + " named the portal at " +
                zdo.GetPosition().ToString("F0") + " \"" + tag + "\"; the server keeps it.");
        }

        // ---------------------------------------------------------------------
        // pairing
        // ---------------------------------------------------------------------

        private static long UidOf(ZDO zdo)
        {
            long uid = zdo.GetLong(UidKey, 0L);
            if (uid != 0L)
            {
                return uid;
            }

            HashSet<long> taken = new HashSet<long>();
            foreach (ZDO other in ZDOMan.instance.GetPortalList())
            {
                long have = other != null ? other.GetLong(UidKey, 0L) : 0L;
                if (have != 0L)
                {
                    taken.Add(have);
                }
            }
            byte[] b = new byte[8];
            do
            {
                Dice.NextBytes(b);
                uid = BitConverter.ToInt64(b, 0);
            } while (uid == 0L || taken.Contains(uid));

            long fresh = uid;
            Write(zdo, z => z.Set(UidKey, fresh));
            return fresh;
        }

        /// <summary>
        /// True only when every private Game method was bound.
        /// </summary>
        private static bool Ready
        {
            get
            {
                return ClearConnecting != null && Connecting != null && AddConnecting != null && FindFree != null && Connect != null;
            }
        }

        /// <summary>
        /// Replaces the game's pairing on the server. A new portal joins the default
        /// portal; every portal with a chosen link is connected to the portal it names;
        /// the rest keep pairing by name, and stale name pairings are let go. Falls back
        /// to the game's own pairing when something fails.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Game), "ConnectPortals")]
        private static bool ConnectWithLinks(Game __instance)
        {
            if (!On || !Ready || ZDOMan.instance == null || ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return true;
            }

            try
            {
                Pair(__instance);
                return false;
            }
            catch (Exception e)
            {
                // Only the first failure is logged. Changes Pair already wrote before the failure
                // stay in place, and the game's pass then runs over them.
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Log.LogWarning("Portal setup could not link the portals, so the game's own " +
                                          "matching by name runs instead: " + e.Message);
                }
                return true;
            }
        }

        /// <summary>
        /// Runs in order: collect uids and the default, hand new portals their link, force chosen
        /// links, release stale pairings, then pair the rest by tag.
        /// </summary>
        private static void Pair(Game game)
        {
            // Clears the game's set of portals being connected, as the game's own pass starts
            // fresh.
            ClearConnecting(game);
            ZDOMan zdos = ZDOMan.instance;
            List<ZDO> all = zdos.GetPortalList();

            Dictionary<long, ZDO> byUid = new Dictionary<long, ZDO>();
            ZDO defaultPortal = null;
            foreach (ZDO zdo in all)
            {
                // With duplicate uids, the first portal listed wins.
                long uid = zdo.GetLong(UidKey, 0L);
                if (uid != 0L && !byUid.ContainsKey(uid))
                {
                    byUid[uid] = zdo;
                }
                // The first usable flagged portal becomes the default. Every other flagged one,
                // including unusable ones, has its flag cleared, so at most one stays.
                if (zdo.GetBool(DefaultKey, false))
                {
                    if (defaultPortal == null && Usable(zdo))
                    {
                        defaultPortal = zdo;
                    }
                    else
                    {
                        Write(zdo, z => z.Set(DefaultKey, false));
                    }
                }
            }

            // New portals first: their first pass is where they join the default,
            // handed on below through the same mark a link is.
            foreach (ZDO zdo in all)
            {
                if (zdo.GetBool(NewKey, false))
                {
                    bool joins = defaultPortal != null && defaultPortal != zdo && Usable(zdo) &&
                                 zdo.GetLong(LinkKey, 0L) == 0L;
                    // UidOf may draw a fresh uid here. That is why it is added to byUid at once,
                    // so the link pass below can find the default.
                    long aim = joins ? UidOf(defaultPortal) : 0L;
                    if (joins)
                    {
                        byUid[aim] = defaultPortal;
                    }
                    // The mark is cleared whether or not the portal joins, so a portal gets only
                    // one chance to join the default.
                    Write(zdo, z =>
                    {
                        z.Set(NewKey, false);
                        if (joins)
                        {
                            z.Set(LinkKey, aim);
                        }
                    });
                    if (joins)
                    {
                        Plugin.Log.LogInfo("Portal setup: the new portal at " +
                            zdo.GetPosition().ToString("F0") + " links to the default portal at " +
                            defaultPortal.GetPosition().ToString("F0") + ".");
                    }
                }
            }

            Dictionary<ZDO, ZDO> chosen = new Dictionary<ZDO, ZDO>();
            foreach (ZDO zdo in all)
            {
                long link = zdo.GetLong(LinkKey, 0L);
                if (link == 0L)
                {
                    continue;
                }

                ZDO target;
                // Links to a missing uid, to itself, to an unusable portal, or from an unusable
                // portal are reset to 0, and that portal pairs by name from the next pass on.
                if (!byUid.TryGetValue(link, out target) || target == zdo || !Usable(target) || !Usable(zdo))
                {
                    Write(zdo, z => z.Set(LinkKey, 0L));
                }
                else
                {
                    chosen[zdo] = target;
                    // Only this portal's side is aimed at the target. The target's own connection
                    // is left alone.
                    if (zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) != target.m_uid)
                    {
                        Force(game, zdo, target.m_uid);
                    }
                }
            }

            // Portals without a link let go of a connection when the other end is gone, has
            // another tag, holds no connection, or is linked to some other portal.
            foreach (ZDO zdo in all)
            {
                if (chosen.ContainsKey(zdo))
                {
                    continue;
                }

                ZDOID held = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
                if (held.IsNone())
                {
                    continue;
                }

                ZDO other = zdos.GetZDO(held);
                ZDO claim;
                if (other == null ||
                    other.GetString(ZDOVars.s_tag, "") != zdo.GetString(ZDOVars.s_tag, "") ||
                    other.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) == ZDOID.None ||
                    (chosen.TryGetValue(other, out claim) && claim != zdo))
                {
                    Connect(game, zdo, ZDOID.None, false);
                }
            }

            int made = 0;
            foreach (ZDO zdo in all)
            {
                // Skips linked portals, portals the game is already connecting, and portals that
                // still hold a connection.
                if (chosen.ContainsKey(zdo) || Connecting(game, zdo))
                {
                    continue;
                }
                if (!zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone())
                {
                    continue;
                }

                // The game's own search for a free portal with the same tag.
                ZDO free = FindFree(game, all, zdo, zdo.GetString(ZDOVars.s_tag, ""));
                // A linked portal is never taken as a name partner.
                if (free == null || chosen.ContainsKey(free))
                {
                    continue;
                }

                // Both ends are connected to each other, and the pair is recorded as being
                // connected for the rest of this pass.
                AddConnecting(game, zdo, free);
                Connect(game, zdo, free.m_uid, false);
                Connect(game, free, zdo.m_uid, false);
                made++;
                ZLog.Log((object)("Connected portals " + zdo + " <-> " + free));
            }

            if (made > 0)
            {
                ZLog.Log((object)("[ Connected " + made + " portals ]"));
            }
        }

        // ---------------------------------------------------------------------
        // new portals
        // ---------------------------------------------------------------------

        [HarmonyPrefix, HarmonyPatch(typeof(Piece), "SetCreator")]
        private static void BeforeCreator(Piece __instance, out bool __state)
        {
            __state = __instance != null && __instance.GetCreator() == 0L;
        }

        /// <summary>
        /// Marks a portal that has just been built, so the next pairing pass can link it
        /// to the default portal.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Piece), "SetCreator")]
        private static void MarkNewPortal(Piece __instance, bool __state)
        {
            if (!__state || !On || __instance == null)
            {
                return;
            }

            TeleportWorld portal = __instance.GetComponent<TeleportWorld>();
            ZNetView view = __instance.GetComponent<ZNetView>();
            if (portal == null || view == null || !view.IsValid() || !view.IsOwner() || TieredPortals.IsStation(portal))
            {
                return;
            }

            // Set without Write, since this runs on the builder's side. Pair clears the mark on
            // the server.
            view.GetZDO().Set(NewKey, true);
        }

        // ---------------------------------------------------------------------
        // keeping a chosen link through the things that would let it go
        // ---------------------------------------------------------------------

        /// <summary>
        /// A rename of a portal with a chosen link writes only the name and author, so
        /// the link is not broken. Other portals rename the game's way.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(TeleportWorld), "RPC_SetTag")]
        private static bool KeepLinkOnRename(TeleportWorld __instance, string tag, string authorId)
        {
            if (!On || __instance == null)
            {
                return true;
            }

            ZNetView view = __instance.GetComponent<ZNetView>();
            // Non-owners, unlinked portals and invalid views run the game's rename.
            if (view == null || !view.IsValid() || !view.IsOwner() || view.GetZDO().GetLong(LinkKey, 0L) == 0L)
            {
                return true;
            }

            ZDO zdo = view.GetZDO();
            zdo.Set(ZDOVars.s_tag, tag ?? "");
            zdo.Set(ZDOVars.s_tagauthor, authorId ?? "");
            return false;
        }

        // ---------------------------------------------------------------------
        // the fields themselves
        // ---------------------------------------------------------------------

        /// <summary>
        /// Lets a portal's name box take up to the name limit. Other text receivers keep
        /// the limit they asked for.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(TextInput), "RequestText")]
        private static void LongerPortalNames(TextReceiver sign, ref int charLimit)
        {
            if (On && sign is TeleportWorld && charLimit < NameLimit)
            {
                charLimit = NameLimit;
            }
        }

        /// <summary>
        /// Extra hover lines for a portal: what its chosen link points at and whether it
        /// is the default. Everything is read from the portal itself.
        /// </summary>
        internal static string HoverLines(TeleportWorld portal)
        {
            ZNetView view = portal != null ? portal.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid())
            {
                return "";
            }

            ZDO zdo = view.GetZDO();
            string text = "";
            if (zdo.GetLong(LinkKey, 0L) != 0L)
            {
                // The name shown is that of the portal the connection currently points at, not a
                // lookup of the stored uid. With no connection, the unnamed line is shown.
                ZDOID other = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
                ZDO far = other.IsNone() || ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(other);
                string name = far != null ? PortalPicker.Clean(far.GetString(ZDOVars.s_tag, "")) : "";
                text += "\n" + (name.Length > 0
                    ? Loc.T("portalsetup_hover_linked", name)
                    : Loc.T("portalsetup_hover_linked_unnamed"));
            }
            if (zdo.GetBool(DefaultKey, false))
            {
                text += "\n" + Loc.T("portalsetup_hover_default");
            }
            return text;
        }
    }
}
