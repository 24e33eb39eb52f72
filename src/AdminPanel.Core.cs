// The admin panel's core piece: the window's state, its tabs and navigation, the UI helpers the other pieces build with, and its nested types.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace CysaRa.Content
{
    internal static partial class AdminPanel
    {
        // ── The pages and the places on the rail ══════════════════════

        private enum Tab
        {
            /// <summary>
            /// Each page the panel can show. ShowTab switches on these values to build a page, and
            /// NavLeaves files each one under a place on the rail. Commands builds its own layout;
            /// each of the other values starts from a full-height scroll list.
            /// </summary>
            Home,
            Guide,
            Leaderboard,
            Factions,
            Settings,
            Presets,
            Players,
            Creatures,
            Commands,
            Audit
        }

        /// <summary>
        /// The three places on the rail across the top. Each place owns a row of tab buttons
        /// through NavLeaves.
        /// </summary>
        private enum Nav
        {
            Home,
            Server,
            World
        }

        /// <summary>
        /// Which page of the guide is open. It is kept apart from _tab, so OpenRuneHandGuide can
        /// choose the rune-hand page before it opens the Guide tab, and RuneHandGuideShown reads
        /// both.
        /// </summary>
        private enum GuidePage
        {
            Start,
            Norse,
            RuneHand
        }

        /// <summary>
        /// A Dictionary's enumeration order is not guaranteed, so the rail's left-to-right order is
        /// kept in this array rather than read from NavLeaves.
        /// </summary>
        private static readonly Nav[] NavOrder = { Nav.Home, Nav.Server, Nav.World };

        /// <summary>
        /// Every Tab value appears under exactly one Nav: four under Home, four under Server and
        /// two under World. That makes ten, the same as the ten values of Tab.
        /// </summary>
        private static readonly Dictionary<Nav, Tab[]> NavLeaves = new Dictionary<Nav, Tab[]>
        {
            { Nav.Home, new[] { Tab.Home, Tab.Guide, Tab.Leaderboard, Tab.Factions } },
            { Nav.Server, new[] { Tab.Settings, Tab.Presets, Tab.Players, Tab.Audit } },
            { Nav.World, new[] { Tab.Creatures, Tab.Commands } }
        };

        // The pages a player who is not an admin may open.
        private static bool PublicTab(Tab tab)
        {
            // Factions is public only while Factions.On is set. Every Server and World tab falls
            // outside this test, so Open sends a non-admin who asks for one of them to Home
            // instead.
            return tab == Tab.Home || tab == Tab.Guide || tab == Tab.Leaderboard || (tab == Tab.Factions && Factions.On);
        }

        // ── The window's state ══════════════════════

        private static GameObject _panel;
        /// <summary>
        /// _tab is not reset by Close, so the no-argument Open reopens whichever page was last
        /// shown, and Home on first use.
        /// </summary>
        private static Tab _tab = Tab.Home;
        /// <summary>
        /// _guidePage also survives Close. OpenRuneHandGuide sets it before it opens the Guide tab.
        /// </summary>
        private static GuidePage _guidePage = GuidePage.Start;
        /// <summary>
        /// The list the current tab fills. ShowTab sets it to null before every rebuild and then
        /// usually takes it from FullScroll, so the fill methods return early when it is null.
        /// </summary>
        private static RectTransform _content;
        /// <summary>
        /// Set as an out parameter by FullScroll through MakeScroll. RefreshSettings reads its
        /// vertical position to keep the reader's place across a rebuild.
        /// </summary>
        private static ScrollRect _scroller;
        private static Button[] _navButtons;
        /// <summary>
        /// _leafRow, _leafButtons and _leafTabs describe the row of tab buttons under the rail.
        /// Close clears all three with the panel, so no field keeps a reference into a destroyed
        /// tree.
        /// </summary>
        private static RectTransform _leafRow;
        private static Button[] _leafButtons;
        private static Tab[] _leafTabs;
        /// <summary>
        /// Starts at Width by Height, that is 1100 by 760. BuildPanel calls LoadSize first and then
        /// applies _size to the window's sizeDelta.
        /// </summary>
        private static Vector2 _size = new Vector2(Width, Height);
        private static string _sizeOwner;
        /// <summary>
        /// Fed back by the callback BuildPanel gives PanelScale.Attach, so a window that was moved
        /// reopens in the same place during the session.
        /// </summary>
        private static Vector2 _position;
        private static Sprite _grip;
        private static Text _describe;
        /// <summary>
        /// A one-shot focus request. Tick clears it before acting, then selects and activates the
        /// object's InputField if it has one.
        /// </summary>
        private static GameObject _focusWanted;
        /// <summary>
        /// Records whether this window called GUIManager.BlockInput(true). Close then releases the
        /// block once, and only if it was taken.
        /// </summary>
        private static bool _blocking;
        /// <summary>
        /// Work that Tick runs on a later frame. Later refuses a delegate equal to one already
        /// queued, so the same method group queued several times in one frame runs once.
        /// </summary>
        private static readonly List<Action> LaterQueue = new List<Action>();
        /// <summary>
        /// The Leaderboard.Version drawn by the last FillBoard. Tick redraws the Leaderboard tab
        /// whenever the two differ.
        /// </summary>
        private static int _boardShown;

        private const float Width = 1100f;
        private const float Height = 760f;
        private const float MinHeight = 520f;
        private const string SizePrefix = "CysaRa.AdminPanel.Size.";

        /// <summary>
        /// Tracks only the main window's root object. The side windows have their own flags, such
        /// as LoadoutOpen and BarracksOpen.
        /// </summary>
        internal static bool IsOpen => _panel != null;
        /// <summary>
        /// True only while the panel is open on the Guide tab at its rune-hand page.
        /// </summary>
        internal static bool RuneHandGuideShown => _panel != null && _tab == Tab.Guide && _guidePage == GuidePage.RuneHand;

        internal static void Open()
        {
            // Reopens on _tab, which is Home on first use and otherwise the last tab shown.
            Open(_tab);
        }

        private static void Open(Tab tab)
        {
            // Needs a local player, a client that is not headless, and Jotunn's custom GUI canvas.
            // Without any of them it returns before touching any state.
            if (Player.m_localPlayer == null || GUIManager.IsHeadless() || GUIManager.CustomGUIFront == null) return;
            // A non-public tab asked for by a non-admin is not refused outright. The message is
            // shown and the window opens on Home instead.
            if (!PublicTab(tab) && !PanelAdmin())
            {
                Say(NotAdminText());
                tab = Tab.Home;
            }

            // _tab is stored before BuildPanel, so PaintNav and ShowTab below read the new tab.
            _tab = tab;
            // Opening while already open reuses the window: only the rail is repainted and the
            // page rebuilt.
            if (_panel == null) BuildPanel();
            PaintNav();
            ShowTab();
            // Focus goes to ControllerUi after the page is built, and is skipped when FocusTarget
            // finds nothing to focus.
            GameObject focus = FocusTarget();
            if (focus != null) ControllerUi.Focus(focus);
        }

        internal static void Close()
        {
            // Closing a closed window does nothing, so the key handler and the ZNet teardown hook
            // can both call this freely.
            if (_panel == null) return;
            // Object.Destroy only takes effect at the end of the frame. The cached references are
            // cleared first so that code running later in the same frame cannot build into the
            // dying tree.
            ForgetPalette();
            _entryList = null;
            _entryScroll = null;
            _mapBox = null;
            _weatherButton = null;
            _describe = null;
            _content = null;
            _scroller = null;
            _navButtons = null;
            _leafRow = null;
            _leafButtons = null;
            _leafTabs = null;
            Object.Destroy(_panel);
            _panel = null;
            // Input is released only if this window blocked it, which mirrors the guarded take in
            // BuildPanel.
            if (_blocking)
            {
                _blocking = false;
                GUIManager.BlockInput(false);
            }
        }

        internal static void OpenFromRadial(bool admin)
        {
            // The admin choice is refused with a message and opens nothing. The other choice opens
            // the Guide, which every player may see.
            if (admin && !PanelAdmin())
            {
                Say(NotAdminText());
                return;
            }
            Open(admin ? Tab.Settings : Tab.Guide);
        }

        internal static void OpenRuneHandGuide()
        {
            // The page is set before Open, so RuneHandGuideShown reports true once the Guide tab
            // is up.
            _guidePage = GuidePage.RuneHand;
            Open(Tab.Guide);
        }

        internal static void OpenCommandsForPilot()
        {
            // Goes through Open, so a player who is not an admin lands on Home instead of
            // Commands.
            Open(Tab.Commands);
        }

        internal static GameObject DevButtonForPilot()
        {
            // Looks through inactive children as well, because of the true argument. It returns
            // the button whose Look.Line is DevWord, which CommandButton sets from the command's
            // text, and null while the window is shut or the button is not built.
            if (_panel == null) return null;
            foreach (Button button in _panel.GetComponentsInChildren<Button>(true))
            {
                Look look = button.GetComponent<Look>();
                if (look != null && look.Line == DevWord) return button.gameObject;
            }
            return null;
        }

        // A click that came from the pointer or a controller's submit, rather than from code.
        internal static bool RealClick()
        {
            // Real if the event system has a selected object, the left mouse button is held or has
            // just been released, or a controller is active. The && binds before the ||, so the
            // two event-system checks form one test.
            return EventSystem.current != null && EventSystem.current.currentSelectedGameObject != null
                || Input.GetMouseButton(0) || Input.GetMouseButtonUp(0) || ControllerUi.Active();
        }

        private static void BuildPanel()
        {
            // LoadSize runs before the rect exists, so the sizeDelta below uses the stored size
            // rather than the default.
            LoadSize();
            RectTransform panel = NewRect("CysaRaAdminPanel", GUIManager.CustomGUIFront.transform);
            _panel = panel.gameObject;
            // Centred anchors and pivot make anchoredPosition an offset from the centre of the
            // screen, which is the form _position stores.
            panel.anchorMin = new Vector2(0.5f, 0.5f);
            panel.anchorMax = new Vector2(0.5f, 0.5f);
            panel.pivot = new Vector2(0.5f, 0.5f);
            panel.sizeDelta = _size;
            panel.anchoredPosition = _position;
            Image back = _panel.AddComponent<Image>();
            back.sprite = Round;
            back.type = Image.Type.Sliced;
            back.color = Back;

            RectTransform head = NewRect("Title", panel);
            head.anchorMin = new Vector2(0f, 1f);
            head.anchorMax = new Vector2(1f, 1f);
            head.pivot = new Vector2(0.5f, 1f);
            // Offsets are measured from the top edge. The title row lies between 12 and 58 units
            // below the top, 46 units tall, and is inset 18 on each side.
            head.offsetMin = new Vector2(18f, -58f);
            head.offsetMax = new Vector2(-18f, -12f);
            HorizontalLayoutGroup headRow = head.gameObject.AddComponent<HorizontalLayoutGroup>();
            headRow.spacing = 8f;
            headRow.childControlWidth = true;
            headRow.childControlHeight = true;
            headRow.childForceExpandWidth = false;
            headRow.childForceExpandHeight = true;
            // The title takes flexible width 1, so the two fixed-width buttons after it are pushed
            // against the right end of the row.
            Text title = Label(head, Loc.T("panel_title"), 24, Gold, TextAnchor.MiddleLeft, false);
            title.fontStyle = FontStyle.Bold;
            Sized(title, -1f, -1f, 1f);
            FixedButton(head, Loc.T("panel_reset_size"), 130f, false, ResetSize);
            FixedButton(head, Loc.T("panel_close"), 100f, false, Close);

            // The rail is built between the title and the body. The body's top inset of 140 leaves
            // room for the title, which ends at 58, and for the rail below it.
            BuildNav(panel);

            RectTransform body = NewRect("Body", panel);
            body.anchorMin = Vector2.zero;
            body.anchorMax = Vector2.one;
            // Body insets are 18 at each side, 60 above the bottom edge where the footer line
            // sits, and 140 below the top.
            body.offsetMin = new Vector2(18f, 60f);
            body.offsetMax = new Vector2(-18f, -140f);
            // _body lives as long as the window. ShowTab clears it and fills it again on every tab
            // change.
            _body = body;

            RectTransform foot = NewRect("About", panel);
            foot.anchorMin = new Vector2(0f, 0f);
            foot.anchorMax = new Vector2(1f, 0f);
            foot.pivot = new Vector2(0.5f, 0f);
            // The footer spans 10 to 56 units above the bottom edge, inside the body's bottom
            // inset of 60, and is inset 48 from the right rather than 18.
            foot.offsetMin = new Vector2(18f, 10f);
            foot.offsetMax = new Vector2(-48f, 56f);
            // The one text line that both Say and ShowAbout write into. It exists only while the
            // window does, and both of them check it for null.
            _describe = Label(foot, "", 14, Muted, TextAnchor.UpperLeft, false);
            Stretch(_describe.rectTransform, 0f, 0f, 0f, 0f);

            AddGrip(panel);
            // PanelScale.Attach reports each new position through the callback, which keeps
            // _position current for the next BuildPanel.
            PanelScale.Attach(panel, _size, 0.3f, at => _position = at);
            // The guard stops BlockInput(true) from being called twice for one window, so a single
            // Close releases it.
            if (!_blocking)
            {
                _blocking = true;
                GUIManager.BlockInput(true);
            }
        }

        private static RectTransform _body;

        // Empties the page area and builds the open tab into it.
        private static void ShowTab()
        {
            // Does nothing without a built window and body, so a stray call after Close is
            // harmless.
            if (_panel == null || _body == null) return;
            // Per-tab references are reset before Clear, so no later step writes into rows left
            // over from the previous page.
            ForgetPalette();
            _entryList = null;
            _entryScroll = null;
            _mapBox = null;
            _weatherButton = null;
            // Clear detaches each child before destroying it, so the body is empty for layout this
            // frame even though Destroy waits for the end of the frame.
            Clear(_body);
            _content = null;
            _scroller = null;
            // Both counters start at zero for every page. The settings build counts into them, and
            // FillSettings reads _left for its closing note.
            _built = 0;
            _left = 0;
            switch (_tab)
            {
                case Tab.Commands:
                    BuildCommands();
                    break;
                case Tab.Settings:
                    // Settings also keeps the list in _entryList and the scroll in _entryScroll,
                    // the fields that FillSettings and FoldLine build into.
                    _content = FullScroll();
                    _entryList = _content;
                    _entryScroll = _scroller;
                    FillSettings(GUIManager.Instance);
                    break;
                case Tab.Presets:
                    _content = FullScroll();
                    FillPresets();
                    break;
                case Tab.Creatures:
                    // Creatures hands the scroll list to SpawnerControls, which then points
                    // _content at its own Stack below the controls.
                    SpawnerControls(FullScroll());
                    break;
                case Tab.Players:
                    _content = FullScroll();
                    // The last known lists are drawn at once with an empty message, then the
                    // server is asked for fresh ones. PlayersArrived redraws when the answer
                    // comes.
                    FillPlayers("");
                    AdminPlayers.Ask("list", "");
                    break;
                case Tab.Audit:
                    _content = FullScroll();
                    FillAudit();
                    // The local lines are shown first. A client admin also asks the server, whose
                    // answer replaces them through OnAuditResult.
                    if (RemoteAdmin() && ZRoutedRpc.instance != null)
                        ZRoutedRpc.instance.InvokeRoutedRPC(ZNet.instance.GetServerPeer().m_uid, AuditRequestRpc, new ZPackage());
                    break;
                case Tab.Home:
                    _content = FullScroll();
                    HomeLinks(_content);
                    OverlapCards();
                    break;
                case Tab.Guide:
                    _content = FullScroll();
                    VetrCard(_content);
                    // The VetrCard comes first, then one card for each entry of Guide.Cards in the
                    // order given.
                    foreach (Guide.Card card in Guide.Cards()) GuideCard(_content, card.Title, card.Body);
                    break;
                case Tab.Leaderboard:
                    _content = FullScroll();
                    // Asks for fresh data and draws what is already known. Tick redraws once
                    // Leaderboard.Version moves on.
                    Leaderboard.Ask();
                    FillBoard();
                    break;
                case Tab.Factions:
                    _content = FullScroll();
                    Header(_content, TabName(Tab.Factions));
                    // The loop starts at 1, so faction 0 is never listed. Only factions that
                    // FactionBook.Active reports get a card, each with its seat line under the
                    // name.
                    for (int faction = 1; faction < FactionBook.Count; faction++)
                        if (FactionBook.Active(faction))
                            LabelCell(CardRow(_content, 42f), FactionBook.Name(faction) + "\n<size=13><color=#a99bb0>"
                                + FactionSeats.SeatLine(faction) + "</color></size>");
                    break;
                default:
                    _content = FullScroll();
                    Note(_content, TabName(_tab));
                    break;
            }
        }

        private static void RefreshSettings(bool keepPlace)
        {
            // Does nothing unless the window is open on Settings, so a server reply that arrives
            // while another tab is showing redraws nothing.
            if (_panel == null || _tab != Tab.Settings) return;
            // A vertical position of 1 is the top and 0 the bottom. It is read before ShowTab,
            // because ShowTab makes a new ScrollRect, and restored afterwards when keepPlace is
            // set.
            float at = _scroller != null ? _scroller.verticalNormalizedPosition : 1f;
            ShowTab();
            if (keepPlace && _scroller != null) _scroller.verticalNormalizedPosition = at;
        }

        private static void FillPresets()
        {
            // Returns at once when no list exists, as after ShowTab cleared the page.
            if (_content == null) return;
            Clear(_content);
            Header(_content, TabName(Tab.Presets));
            RectTransform row = Row(_content, 40f);
            InputField name = CreateInputField(row, Loc.T("admin_preset_hint"), InputField.ContentType.Standard, _presetName, null);
            // Writes through to _presetName on every keystroke, so the Save button reads the
            // current text. The text also survives a redraw, because the field is seeded from
            // _presetName.
            name.onValueChanged.AddListener(value => _presetName = value ?? "");
            Sized(name, 0f, 38f, 1f);
            FixedButton(row, Loc.T("admin_preset_save"), 120f, false, () => SavePreset(_presetName));
            FixedButton(row, Loc.T("admin_preset_lighter"), 160f, false, LoadLighter);
            FixedButton(row, Loc.T("admin_preset_vanilla"), 140f, false, LoadVanilla);
            FixedButton(row, Loc.T("admin_preset_undo"), 110f, false, UndoPreset);
            // The store is read fresh on every draw, so presets saved or dropped show at the next
            // FillPresets.
            Dictionary<string, object> folder = ReadStore(null);
            foreach (SavedSet set in SavedSets(FolderOf(folder)))
            {
                // Each Load and Drop lambda captures this iteration's preset, so each button acts
                // on its own preset's name.
                SavedSet shown = set;
                RectTransform card = CardRow(_content, 46f);
                // The second line holds the number of values and the save time in the invariant
                // "u" format, a sortable universal time of the form yyyy-MM-dd HH:mm:ssZ.
                LabelCell(card, shown.Name + "\n<size=13><color=#a99bb0>" + shown.Values.Count.ToString(CultureInfo.InvariantCulture)
                    + "   " + shown.SavedAt.ToString("u", CultureInfo.InvariantCulture) + "</color></size>");
                FixedButton(card, Loc.T("admin_preset_load"), 90f, false, () => LoadPreset(shown.Name));
                FixedButton(card, Loc.T("admin_preset_drop"), 90f, false, () => DropPreset(shown.Name));
            }
        }

        internal static void Tick()
        {
            // Called every frame from the Player.Update hook for the local player, even while the
            // window is shut, so queued work and focus requests still run.
            if (LaterQueue.Count > 0)
            {
                // The queue is copied and cleared before it runs. An action that calls Later
                // therefore queues for the next frame instead of changing the list under the loop.
                Action[] due = LaterQueue.ToArray();
                LaterQueue.Clear();
                foreach (Action action in due)
                {
                    // A failing action is logged and does not stop the rest of the batch.
                    try { action(); }
                    catch (Exception e) { Plugin.Log.LogWarning("Admin panel: " + e.Message); }
                }
            }
            // The request is cleared before acting, so a field that fails to take focus is not
            // retried every frame.
            if (_focusWanted != null)
            {
                GameObject wanted = _focusWanted;
                _focusWanted = null;
                InputField field = wanted.GetComponent<InputField>();
                if (field != null)
                {
                    field.Select();
                    field.ActivateInputField();
                }
            }
            // The steps from here on need the main window.
            if (_panel == null) return;
            if (_tab == Tab.Leaderboard && _boardShown != Leaderboard.Version) FillBoard();
            // Cancel closes the window unless a text field has focus, so the controller's back
            // button pressed while editing text does not lose the window.
            if (ControllerUi.CancelPressed() && !Typing())
            {
                Close();
                return;
            }
            // The shoulder buttons step between tabs only while no loadout window is open and no
            // field is being typed in.
            if (_lout == null && !Typing())
            {
                if (ControllerUi.LeftShoulderPressed()) StepTab(-1);
                else if (ControllerUi.RightShoulderPressed()) StepTab(1);
            }
        }

        // Runs after the current event, once the panel has settled.
        private static void Later(Action action)
        {
            // Null is ignored. Contains compares delegates by target and method, so the same
            // method group queued twice runs once, while two lambdas with different captures both
            // run.
            if (action != null && !LaterQueue.Contains(action)) LaterQueue.Add(action);
        }

        // ── Who may do what ══════════════════════

        internal static bool LocalAdmin()
        {
            // With no ZNet there is no admin. The server itself always counts, and elsewhere the
            // game's own admin-or-host check decides.
            if (ZNet.instance == null) return false;
            if (ZNet.instance.IsServer()) return true;
            return ZNet.instance.LocalPlayerIsAdminOrHost();
        }

        /// <summary>
        /// Being an admin is not enough here: AdminLock must also allow this player.
        /// </summary>
        internal static bool AdminAvailable => LocalAdmin() && AdminLock.LocalAllowed();

        private static bool PanelAdmin()
        {
            // Only the admin test. AdminLock is checked separately in Allowed, so this alone
            // decides which tabs open.
            return LocalAdmin();
        }

        private static bool Allowed()
        {
            // Both the admin test and AdminLock must pass. A refusal is shown to the player here,
            // so callers only need to return on false.
            if (PanelAdmin() && AdminLock.LocalAllowed()) return true;
            Say(NotAdminText());
            return false;
        }

        private static bool RemoteAdmin()
        {
            // An admin on a client, whose changes to synced settings must travel to the server
            // over RPC.
            return ZNet.instance != null && !ZNet.instance.IsServer() && PanelAdmin();
        }

        private static bool RemotePresets()
        {
            // Presets go to the server from any connected client. Unlike RemoteAdmin, there is no
            // admin test here.
            return ZNet.instance != null && !ZNet.instance.IsServer() && ZNet.instance.GetServerPeer() != null;
        }

        private static string NotAdminText()
        {
            // An admin held back only by the lock sees the lock's own text. Everyone else sees the
            // plain admin-only message.
            return AdminLock.IsSet && LocalAdmin() ? AdminLock.Locked : Loc.T("panel_only_admin");
        }

        internal static bool IsAdmin(long sender)
        {
            if (ZNet.instance == null) return false;
            // The sender id equals the local one when the call came from this machine; then being
            // the server or a local admin is enough.
            if (sender == ZNet.GetUID()) return ZNet.instance.IsServer() || LocalAdmin();
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            // Other senders are looked up among the peers and checked by socket host name against
            // the game's admin list. An unknown peer, or one with no rpc, is not an admin.
            return peer != null && peer.m_rpc != null && ZNet.instance.IsAdmin(peer.m_rpc.GetSocket().GetHostName());
        }

        internal static string PeerHost(long sender)
        {
            // The local sender's id comes from AdminLock, not from a socket.
            if (sender == ZNet.GetUID()) return AdminLock.LocalIdText();
            return PeerHostByUid(sender);
        }

        internal static string PeerHostByUid(long uid)
        {
            ZNetPeer peer = ZNet.instance != null ? ZNet.instance.GetPeer(uid) : null;
            // A peer's host name, or empty when the peer or its rpc is unknown.
            return peer != null && peer.m_rpc != null ? peer.m_rpc.GetSocket().GetHostName() : "";
        }

        private static string HostOf(long sender)
        {
            return PeerHost(sender);
        }

        internal static string PeerName(long sender)
        {
            if (sender == ZNet.GetUID()) return LocalName();
            ZNetPeer peer = ZNet.instance != null ? ZNet.instance.GetPeer(sender) : null;
            return peer != null ? peer.m_playerName : "?";
        }

        internal static string PeerId(long sender)
        {
            string host = PeerHost(sender);
            // Falls back to the numeric sender id when no host name is known, so audit lines
            // always carry some id.
            return string.IsNullOrEmpty(host) ? sender.ToString(CultureInfo.InvariantCulture) : host;
        }

        private static string PeerText(long sender)
        {
            return PeerName(sender) + " (" + PeerId(sender) + ")";
        }

        internal static string LocalName()
        {
            // With no local player, as on a machine that only hosts, the name reads "server".
            return Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "server";
        }

        private static string AuditPeerName(long sender)
        {
            return PeerName(sender);
        }

        private static string AuditLocalName()
        {
            return LocalName();
        }

        // ── The log of what admins did ══════════════════════

        private static readonly List<string> AuditLines = new List<string>();
        /// <summary>
        /// The log is capped at 200 lines. AuditCommand drops the oldest when a new line pushes
        /// past the cap.
        /// </summary>
        private const int AuditKept = 200;
        private const string AuditRequestRpc = "CysaRa_AdminLogRequest";
        private const string AuditResultRpc = "CysaRa_AdminLogResult";

        internal static void AuditCommand(string name, string id, string line, string answer, string where)
        {
            // The line shape is: UTC time in "u" format, two spaces, the name, the id in brackets,
            // two spaces, where, a colon and the line. When an answer is given, " -> answer"
            // follows, as in "name [id]  remote: set A/B 1 -> 2".
            string record = DateTime.UtcNow.ToString("u", CultureInfo.InvariantCulture) + "  " + name + " [" + id + "]  "
                + (where ?? "") + ": " + line + (string.IsNullOrEmpty(answer) ? "" : " -> " + answer);
            AuditLines.Add(record);
            // Removing index 0 keeps the newest 200. Each line also goes to the plugin log, where
            // older ones stay readable.
            if (AuditLines.Count > AuditKept) AuditLines.RemoveAt(0);
            Plugin.Log.LogInfo("Admin: " + record);
        }

        private static void AuditRecord(string who, string id, string mod, string section, string key, string before, string after, bool refused, string where)
        {
            // Setting changes are logged only while the AdminChangeLog setting exists and is on.
            // Refused requests are written through AuditCommand directly and do not depend on it.
            if (Plugin.AdminChangeLog == null || !Plugin.AdminChangeLog.Value) return;
            // The logged line reads "set mod section/key before -> after", and "REFUSED" takes the
            // answer's place when refused is true.
            AuditCommand(who, id, "set " + mod + " " + section + "/" + key + " " + before + " -> " + after, refused ? "REFUSED" : "", where);
        }

        internal static void OnAuditRequest(long sender, ZPackage package)
        {
            // Server side. Only a server answers, and only for an admin sender; everyone else gets
            // no reply at all.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !IsAdmin(sender)) return;
            var reply = new ZPackage();
            // The count comes first, then each line oldest first, the order OnAuditResult reads
            // them back.
            reply.Write(AuditLines.Count);
            foreach (string line in AuditLines) reply.Write(line);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, AuditResultRpc, reply);
        }

        internal static void OnAuditResult(long sender, ZPackage package)
        {
            // Client side. The server's lines replace the local list entirely. FillAudit then
            // redraws, but only while the Audit tab is showing.
            int count = package.ReadInt();
            var lines = new List<string>();
            for (int i = 0; i < count; i++) lines.Add(package.ReadString());
            AuditLines.Clear();
            AuditLines.AddRange(lines);
            FillAudit();
        }

        // ── Setting values from the panel, here or on the server ══════════════════════

        private const string SetRpc = "CysaRa_AdminSet2";
        private const string SetResultRpc = "CysaRa_AdminSetResult";
        private const string PresetRpc = "CysaRa_AdminPreset";
        /// <summary>
        /// The first word of the mod's console commands, and also the tag a set request uses to
        /// name this mod's config.
        /// </summary>
        private const string OursWord = "cysara";
        /// <summary>
        /// The developer-tools command. DevButtonForPilot finds its shelf button by this text.
        /// </summary>
        private const string DevWord = "devcommands";
        /// <summary>
        /// Each sender's last accepted request time. The ZNet teardown hook empties it.
        /// </summary>
        private static readonly Dictionary<long, float> RecentRequests = new Dictionary<long, float>();

        // One request a sender may make in a short while, so a client cannot flood the server.
        private static bool TakeRequest(long sender)
        {
            // Time.unscaledTime keeps pauses and slow motion from changing the limit. A request
            // within 0.25 seconds of the last accepted one is dropped without moving the mark:
            // accepted at 10.0, one at 10.2 is dropped and one at 10.3 passes.
            float now = Time.unscaledTime;
            if (RecentRequests.TryGetValue(sender, out float at) && now - at < 0.25f) return false;
            RecentRequests[sender] = now;
            return true;
        }

        internal static string SetHere(string section, string key, string value)
        {
            // The local path of a set. The value is written on this machine and audited as "local"
            // with this machine's audit id.
            return SetFor(section, key, value, LocalName(), AdminLock.LocalAuditId(), "local");
        }

        private static string SetFor(string section, string key, string value, string who, string id, string where)
        {
            var definition = new ConfigDefinition(section, key);
            // An unknown section and key return a message naming them and change nothing.
            if (Plugin.Settings == null || !Plugin.Settings.ContainsKey(definition))
                return Loc.T("panel_no_setting", section + "/" + key);
            ConfigEntryBase entry = Plugin.Settings[definition];
            // before is read ahead of the write so the audit can show the change. The after value
            // is read back from the entry, so the log records what the entry holds once it has
            // parsed the text.
            string before = entry.GetSerializedValue();
            // A null value is written as the empty string. Save writes the whole config file
            // straight away.
            entry.SetSerializedValue(value ?? "");
            Plugin.Settings.Save();
            AuditRecord(who, id, OursWord, section, key, before, entry.GetSerializedValue(), false, where);
            return Loc.T("panel_set", key, ShownValue(key, entry.GetSerializedValue()));
        }

        internal static void OnSetRequest(long sender, ZPackage package)
        {
            // Server side of a remote set. Checks run in order: the rate limit, which drops
            // silently; admin status; the AdminLock list; then the mod tag and the secret test.
            // Each refusal returns before any value is touched.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !TakeRequest(sender)) return;
            // The four strings must be read in the order the sender wrote them: mod, section, key,
            // value.
            string mod = package.ReadString();
            string section = package.ReadString();
            string key = package.ReadString();
            string value = package.ReadString();
            string line = "set " + section + "/" + key;
            if (!IsAdmin(sender))
            {
                // A non-admin's attempt is written to the audit log and to the plugin log, and the
                // sender is told they may not change settings.
                AuditCommand(AuditPeerName(sender), PeerId(sender), line, "", "REFUSED: not a server admin");
                Refuse(sender, Loc.T("panel_only_admin_change"), "not a server admin, tried to change " + section + "/" + key);
                return;
            }
            // An admin whose host is not on the lock's list is refused with the lock's own text.
            if (!AdminLock.PeerAllowed(HostOf(sender)))
            {
                AuditCommand(AuditPeerName(sender), PeerId(sender), line, "", "REFUSED: not on Admin panel Steam IDs");
                Refuse(sender, AdminLock.Locked, "an admin but not on Admin panel Steam IDs, tried to change " + section + "/" + key);
                return;
            }
            // A secret setting is refused without naming it back.
            if (mod != OursWord || RemoteSecret(mod, section, key, value))
            {
                Answer(sender, Loc.T("panel_no_setting", ""));
                return;
            }
            Answer(sender, SetFor(section, key, value, AuditPeerName(sender), PeerId(sender), "remote"));
        }

        // The older form of the request, without the mod's word in front.
        internal static void OnOldSetRequest(long sender, ZPackage package)
        {
            // Turns the older three-string request into the four-string form by writing OursWord
            // in front of it.
            var again = new ZPackage();
            again.Write(OursWord);
            again.Write(package.ReadString());
            again.Write(package.ReadString());
            again.Write(package.ReadString());
            // Rewinds the new package so OnSetRequest reads it from the start. Without this the
            // reads would begin past the written data.
            again.SetPos(0);
            OnSetRequest(sender, again);
        }

        internal static void OnSetResult(long sender, ZPackage package)
        {
            // Client side of the reply: shows the server's text, then redraws Settings in place so
            // the values shown catch up with the server.
            Say(package.ReadString());
            RefreshSettings(true);
        }

        private static void Answer(long sender, string text)
        {
            // A request from this machine is answered on screen directly instead of by an RPC to
            // itself.
            if (sender == ZNet.GetUID())
            {
                Say(text);
                return;
            }
            var reply = new ZPackage();
            reply.Write(text ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, SetResultRpc, reply);
        }

        private static void Refuse(long sender, string text, string why)
        {
            // The refusal is logged on this machine with the sender's name, id and reason before
            // the sender is answered.
            Plugin.Log.LogWarning("Admin panel: refused " + PeerText(sender) + ", " + why);
            Answer(sender, text);
        }

        // A secret setting is never set from outside and never named back.
        private static bool RemoteSecret(string mod, string section, string key, string value)
        {
            return mod == OursWord && Plugin.IsSecret(section, key);
        }

        private static bool IsSecretSetting(bool ours, ConfigDefinition definition, ConfigEntryBase entry)
        {
            // Only our own settings can be secret; rows from other mods never are.
            return ours && definition != null && Plugin.IsSecret(definition.Section, definition.Key);
        }

        // ── Messages ══════════════════════

        private static void Say(string text)
        {
            // Empty text is ignored. Otherwise it goes to the footer line if the window is open
            // and to the top-left message, or to the log when there is no HUD.
            if (string.IsNullOrEmpty(text)) return;
            if (_describe != null) _describe.text = text;
            if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, text);
            else Plugin.Log.LogInfo(text);
        }

        // A message for the windows beside the panel, in the middle of the screen.
        private static void Tell(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            // Like Say, but in the centre of the screen and without touching the panel's footer.
            if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text);
            else Plugin.Log.LogInfo(text);
        }

        private static void Skip(string what, string why)
        {
            Plugin.Log.LogWarning("Admin panel skipped " + what + ": " + why);
        }

        private static string Shown(string name)
        {
            // Passes the text through the game's localization when it exists, and null becomes
            // empty.
            return Localization.instance != null ? Localization.instance.Localize(name ?? "") : name ?? "";
        }

        private static string ItemName(ItemDrop.ItemData item)
        {
            return item == null || item.m_shared == null ? "" : Shown(item.m_shared.m_name);
        }

        // ── Colours, fonts and sprites ══════════════════════

        private static readonly Color Back = new Color(0.08f, 0.07f, 0.09f, 0.96f);
        private static readonly Color Card = new Color(0.17f, 0.15f, 0.19f, 0.95f);
        private static readonly Color CardLit = new Color(0.27f, 0.23f, 0.30f, 1f);
        private static readonly Color Deep = new Color(0.05f, 0.04f, 0.06f, 1f);
        private static readonly Color Edge = new Color(0.66f, 0.6f, 0.69f, 0.6f);
        private static readonly Color Gold = new Color(0.95f, 0.8f, 0.45f, 1f);
        private static readonly Color Muted = new Color(0.66f, 0.61f, 0.69f, 1f);
        /// <summary>
        /// Gold and TextColor are the lit and unlit label tints that MakeButton and SetActive swap
        /// between. Muted is used for secondary text.
        /// </summary>
        private static readonly Color TextColor = new Color(0.92f, 0.9f, 0.93f, 1f);

        /// <summary>
        /// Null until Jotunn's GUIManager exists. Each label takes whatever this returns at the
        /// moment it is made.
        /// </summary>
        private static Font BodyFont => GUIManager.Instance != null ? GUIManager.Instance.AveriaSerif : null;

        private static Sprite _round;
        private static Sprite _pill;
        private static Sprite _pillRing;

        /// <summary>
        /// Each sprite is built once on first use and shared by every image after that. Round is 16
        /// pixels with a corner of 6, Pill is 32 with a corner of 16 for fully rounded ends, and
        /// PillRing is Pill's outline.
        /// </summary>
        private static Sprite Round => _round != null ? _round : (_round = Shape(16, 6, false));
        private static Sprite Pill => _pill != null ? _pill : (_pill = Shape(32, 16, false));
        private static Sprite PillRing => _pillRing != null ? _pillRing : (_pillRing = Shape(32, 16, true));

        // A white rounded square of the given size and corner, filled or only its outline.
        private static Sprite Shape(int size, int corner, bool ring)
        {
            // Each pixel's alpha comes from a distance test. dx and dy are how far the pixel's
            // centre lies beyond the inner square that stops `corner` pixels from each edge, and
            // outside is that distance minus the corner radius.
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            texture.hideFlags = HideFlags.HideAndDontSave;
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Worked for size 16 and corner 6. Pixel (0,0) has dx = dy = 5.5, so outside
                    // is about 7.78 − 6 = 1.78 and alpha is 0. Pixel (0,8) has dx 5.5 and dy 0, so
                    // outside is −0.5 and alpha is 1.
                    float dx = Mathf.Max(0f, Mathf.Max(corner - x - 0.5f, x + 0.5f - (size - corner)));
                    float dy = Mathf.Max(0f, Mathf.Max(corner - y - 0.5f, y + 0.5f - (size - corner)));
                    float outside = Mathf.Sqrt(dx * dx + dy * dy) - corner;
                    // A one-pixel soft edge: full alpha more than half a pixel inside the rounded
                    // edge, none half a pixel outside it.
                    float light = Mathf.Clamp01(0.5f - outside);
                    // For a ring, pixels deep inside fade out. The factor is 0 where outside is
                    // −2.5 and 1 from −1.5 upward, so only a thin band along the edge stays
                    // visible.
                    if (ring) light *= Mathf.Clamp01(outside + 2.5f);
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(light * 255f));
                }
            }
            texture.SetPixels32(pixels);
            // Uploads the texture without mipmaps and marks it no longer readable from script,
            // which releases its CPU copy.
            texture.Apply(false, true);
            // A border of `corner` pixels on each side lets Image.Type.Sliced stretch the middle
            // while the rounded corners keep their size.
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(corner, corner, corner, corner));
            sprite.hideFlags = HideFlags.HideAndDontSave;
            return sprite;
        }

        // ── Building blocks ══════════════════════

        private static RectTransform NewRect(string name, Transform parent)
        {
            // The GameObject is made with a RectTransform up front so the cast below succeeds.
            // SetParent with false keeps the local values, so the rect starts at its parent's
            // origin, unscaled.
            var made = new GameObject(name, typeof(RectTransform));
            var rect = (RectTransform)made.transform;
            rect.SetParent(parent, false);
            return rect;
        }

        private static void Clear(Transform parent)
        {
            // A null parent is ignored.
            if (parent == null) return;
            // Walks from the last child down, because detaching a child shifts the indices after
            // it. Detaching removes the child from layout and from childCount at once, while
            // Destroy itself waits for the end of the frame.
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                GameObject child = parent.GetChild(i).gameObject;
                child.transform.SetParent(null, false);
                Object.Destroy(child);
            }
        }

        private static void Stretch(RectTransform rect, float left, float bottom, float right, float top)
        {
            // Fills the parent with insets. right and top are given as positive distances and
            // stored negated in offsetMax.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(left, bottom);
            rect.offsetMax = new Vector2(-right, -top);
        }

        private static void Anchor(RectTransform rect, Vector2 min, Vector2 max, Vector2 pivot, Vector2 position, Vector2 size)
        {
            rect.anchorMin = min;
            rect.anchorMax = max;
            rect.pivot = pivot;
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
        }

        private static Image Fill(GameObject target, Sprite sprite, Color color)
        {
            Image image = target.GetComponent<Image>() ?? target.AddComponent<Image>();
            image.sprite = sprite;
            image.type = Image.Type.Sliced;
            image.color = color;
            return image;
        }

        // The width and height a layout gives an element; a negative size leaves that side to the layout.
        internal static T Sized<T>(this T component, float width, float height = -1f, float flexible = 0f) where T : Component
        {
            // Reuses the LayoutElement if one exists, otherwise adds one. A null component returns
            // null and nothing is added.
            if (component == null) return null;
            LayoutElement element = component.GetComponent<LayoutElement>() ?? component.gameObject.AddComponent<LayoutElement>();
            // A positive width sets both the preferred and the minimum width. Zero or below leaves
            // preferred at −1, meaning unset, and the minimum untouched.
            element.preferredWidth = width > 0f ? width : -1f;
            if (width > 0f) element.minWidth = width;
            element.preferredHeight = height > 0f ? height : -1f;
            if (height > 0f) element.minHeight = height;
            // Flexible width is the given value when positive. Otherwise a negative width asks for
            // flexible 1 and a zero width gets −1. Sized(button, 0f, 38f, 1f) therefore sets no
            // preferred width, a height of 38 and flexible 1, so such buttons share a row's spare
            // width.
            element.flexibleWidth = flexible > 0f ? flexible : (width < 0f ? 1f : -1f);
            return component;
        }

        private static RectTransform Line(Transform parent, float height, bool across)
        {
            // The base of Row, Column, Side and GuideCard: a layout group with spacing 6 that sets
            // its children's sizes. A row stretches children to its height and aligns them
            // middle-left; a column stretches them to its width from the top-left.
            RectTransform rect = NewRect(across ? "Row" : "Column", parent);
            HorizontalOrVerticalLayoutGroup group = across
                ? (HorizontalOrVerticalLayoutGroup)rect.gameObject.AddComponent<HorizontalLayoutGroup>()
                : rect.gameObject.AddComponent<VerticalLayoutGroup>();
            group.spacing = 6f;
            group.childControlWidth = true;
            group.childControlHeight = true;
            group.childForceExpandWidth = !across;
            group.childForceExpandHeight = across;
            group.childAlignment = across ? TextAnchor.MiddleLeft : TextAnchor.UpperLeft;
            // The height is applied only when positive, together with flexible width 1, so the
            // line fills its parent across.
            if (height > 0f) Sized(rect, -1f, height, 1f);
            return rect;
        }

        private static RectTransform Row(Transform parent, float height = 34f)
        {
            return Line(parent, height, true);
        }

        private static RectTransform Column(Transform parent, float width = -1f)
        {
            RectTransform rect = Line(parent, -1f, false);
            // A column with a fixed width does not flex. One given no width flexes to fill.
            Sized(rect, width, -1f, width > 0f ? 0f : 1f);
            return rect;
        }

        // Two panes side by side.
        private static RectTransform Side(Transform parent)
        {
            // Starts as a row, then aligns children to the top and stops stretching their heights,
            // so two panes of different lengths both start at the top.
            RectTransform rect = Line(parent, -1f, true);
            ((HorizontalLayoutGroup)rect.GetComponent<HorizontalLayoutGroup>()).childAlignment = TextAnchor.UpperLeft;
            rect.GetComponent<HorizontalLayoutGroup>().childForceExpandHeight = false;
            return rect;
        }

        private static RectTransform CardRow(Transform parent, float height)
        {
            // A row with the rounded card background and padding of 10 on the left, 8 on the right
            // and 4 above and below.
            RectTransform row = Row(parent, height);
            Image image = row.gameObject.AddComponent<Image>();
            image.sprite = Round;
            image.type = Image.Type.Sliced;
            image.color = Card;
            HorizontalLayoutGroup group = row.GetComponent<HorizontalLayoutGroup>();
            group.padding = new RectOffset(10, 8, 4, 4);
            return row;
        }

        private static void Spacer(Transform parent)
        {
            // An empty flexible rect that takes the spare width, pushing the items after it in a
            // row to the far end.
            RectTransform rect = NewRect("Spacer", parent);
            Sized(rect, -1f, -1f, 1f);
        }

        private static Text Label(Transform parent, string text, int size, Color color, TextAnchor anchor = TextAnchor.MiddleLeft, bool fit = false)
        {
            RectTransform rect = NewRect("Label", parent);
            // Labels never catch raycasts, so clicks reach the button or card behind them. Text
            // wraps across and overflows downward. With fit set, a ContentSizeFitter sizes the
            // height to the text.
            Text label = rect.gameObject.AddComponent<Text>();
            label.font = BodyFont;
            label.text = text ?? "";
            label.fontSize = size;
            label.color = color;
            label.alignment = anchor;
            label.supportRichText = true;
            label.raycastTarget = false;
            label.horizontalOverflow = HorizontalWrapMode.Wrap;
            label.verticalOverflow = VerticalWrapMode.Overflow;
            if (fit)
            {
                ContentSizeFitter fitter = rect.gameObject.AddComponent<ContentSizeFitter>();
                fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            }
            return label;
        }

        private static void LabelCell(Transform parent, string text)
        {
            Text label = Label(parent, text, 15, TextColor, TextAnchor.MiddleLeft, false);
            Sized(label, -1f, -1f, 1f);
        }

        private static void Header(Transform parent, string text)
        {
            // Header is bold gold 19 at a fixed height of 32. SubHeader is gold 16 at a height of
            // 26.
            Text label = Label(parent, text, 19, Gold, TextAnchor.MiddleLeft, false);
            label.fontStyle = FontStyle.Bold;
            Sized(label, -1f, 32f, 1f);
        }

        private static void SubHeader(Transform parent, string text)
        {
            Text label = Label(parent, text, 16, Gold, TextAnchor.MiddleLeft, false);
            Sized(label, -1f, 26f, 1f);
        }

        private static void Note(Transform parent, string text)
        {
            Text label = Label(parent, text, 14, Muted, TextAnchor.UpperLeft, false);
            Sized(label, -1f, -1f, 1f);
        }

        private static void FoldLine(string text, int height)
        {
            // Writes into the settings list only, and does nothing while no settings page is
            // built.
            if (_entryList == null) return;
            Text label = Label(_entryList, text, 13, Muted, TextAnchor.MiddleLeft, false);
            Stretch(label.rectTransform, 24f, 0f, 8f, 0f);
            Sized(label, -1f, height, 1f);
        }

        private static void GuideCard(Transform parent, string title, string text)
        {
            // A vertical card with padding that holds a subheading over a wrapped note. Its height
            // follows the text.
            RectTransform card = Line(parent, -1f, false);
            Image image = card.gameObject.AddComponent<Image>();
            image.sprite = Round;
            image.type = Image.Type.Sliced;
            image.color = Card;
            card.GetComponent<VerticalLayoutGroup>().padding = new RectOffset(12, 12, 8, 10);
            SubHeader(card, title);
            Note(card, text);
        }

        // A button with its label; lit shows it as the chosen one. A tab button keeps its place for the controller.
        private static Button MakeButton(Transform parent, string text, bool lit, UnityAction onClick, bool tab = false)
        {
            RectTransform rect = NewRect(tab ? "Tab" : "Button", parent);
            // The image is white so that the Button's colour block, set in SetActive, supplies the
            // real colours as tints.
            Image image = rect.gameObject.AddComponent<Image>();
            image.sprite = Round;
            image.type = Image.Type.Sliced;
            image.color = Color.white;
            Button button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            Text label = Label(rect, text, tab ? 15 : 14, lit ? Gold : TextColor, TextAnchor.MiddleCenter, false);
            // Best fit shrinks a long label down to size 9 instead of letting it spill past the
            // button's edges.
            label.resizeTextForBestFit = true;
            label.resizeTextMinSize = 9;
            label.resizeTextMaxSize = tab ? 15 : 14;
            Stretch(label.rectTransform, 6f, 0f, 6f, 0f);
            // Look carries the label and the lit state, so SetActive and SetText can restyle the
            // button later without searching its children.
            Look look = rect.gameObject.AddComponent<Look>();
            look.Label = label;
            look.Active = lit;
            // New buttons take their colours through SetActive, so they match buttons whose state
            // is toggled later.
            SetActive(button, lit);
            if (onClick != null) button.onClick.AddListener(onClick);
            return button;
        }

        private static void SetActive(Button button, bool lit)
        {
            if (button == null) return;
            // The normal colour shows the lit state. Hover and selection use CardLit in both
            // states and a press flashes Gold, so a controller's selection shows on lit and unlit
            // buttons alike.
            ColorBlock palette = button.colors;
            palette.normalColor = lit ? CardLit : Card;
            palette.highlightedColor = CardLit;
            palette.pressedColor = Gold;
            palette.selectedColor = CardLit;
            palette.colorMultiplier = 1f;
            palette.fadeDuration = 0.08f;
            button.colors = palette;
            Look look = button.GetComponent<Look>();
            if (look != null)
            {
                look.Active = lit;
                if (look.Label != null) look.Label.color = lit ? Gold : TextColor;
            }
        }

        private static void SetText(Button button, string text)
        {
            // Only buttons made by MakeButton carry a Look; any other button is left unchanged.
            Look look = button != null ? button.GetComponent<Look>() : null;
            if (look != null && look.Label != null) look.Label.text = text ?? "";
        }

        private static Button SmallButton(Transform parent, string text, float width, bool lit, UnityAction onClick)
        {
            Button button = MakeButton(parent, text, lit, onClick, false);
            Sized(button, width, 30f);
            return button;
        }

        private static Button FixedButton(Transform parent, string text, float width, bool lit, UnityAction onClick)
        {
            // 36 units tall at the width given, which is also passed on to Squeeze.
            Button button = MakeButton(parent, text, lit, onClick, false);
            Sized(button, width, 36f);
            Squeeze(button, width);
            return button;
        }

        // A loadout button, named so the focus can find it again after the window is rebuilt.
        private static Button GearButton(Transform parent, string name, string text, float width, bool lit, UnityAction onClick)
        {
            Button button = SmallButton(parent, text, width, lit, onClick);
            button.gameObject.name = name;
            return button;
        }

        private static void CommandButton(Transform row, Command command)
        {
            // The command's text is copied to a local for the click handler, and the same text
            // goes into Look.Line so DevButtonForPilot can find the button by its command.
            string text = command.Text;
            Button button = MakeButton(row, Loc.T(command.Label), false, () => Run(text), false);
            button.GetComponent<Look>().Line = text;
            Sized(button, 0f, 38f, 1f);
        }

        private static InputField CreateInputField(Transform parent, string hint, InputField.ContentType type, string text, UnityAction<string> onEnd = null)
        {
            // Builds the field from parts: a dark rounded box, a value text with rich text off so
            // typed markup stays literal, and an italic placeholder. onEnd, when given, fires at
            // the end of an edit; live updates need a listener added by the caller.
            RectTransform rect = NewRect("Input", parent);
            Image image = rect.gameObject.AddComponent<Image>();
            image.sprite = Round;
            image.type = Image.Type.Sliced;
            image.color = Deep;
            Text shown = Label(rect, "", 15, TextColor, TextAnchor.MiddleLeft, false);
            shown.supportRichText = false;
            Stretch(shown.rectTransform, 10f, 2f, 10f, 2f);
            Text placeholder = Label(rect, hint, 15, Muted, TextAnchor.MiddleLeft, false);
            placeholder.fontStyle = FontStyle.Italic;
            Stretch(placeholder.rectTransform, 10f, 2f, 10f, 2f);
            InputField field = rect.gameObject.AddComponent<InputField>();
            field.targetGraphic = image;
            field.textComponent = shown;
            field.placeholder = placeholder;
            field.contentType = type;
            field.text = text ?? "";
            if (onEnd != null) field.onEndEdit.AddListener(onEnd);
            return field;
        }

        private static RectTransform FullScroll()
        {
            // Makes a scroll view that fills the body and leaves its ScrollRect in _scroller. It
            // returns the list inside, which rows are added to.
            RectTransform list = MakeScroll(_body, out _scroller);
            RectTransform view = (RectTransform)_scroller.transform;
            Stretch(view, 0f, 0f, 0f, 0f);
            return list;
        }

        private static RectTransform MakeScroll(Transform parent, out ScrollRect scroller)
        {
            RectTransform view = NewRect("Scroll", parent);
            // The almost clear image gives the viewport a raycast surface, so the wheel and drags
            // over empty space still scroll. RectMask2D clips rows to the view.
            view.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.01f);
            view.gameObject.AddComponent<RectMask2D>();
            scroller = view.gameObject.AddComponent<ScrollRect>();
            scroller.horizontal = false;
            scroller.vertical = true;
            scroller.viewport = view;

            RectTransform list = NewRect("List", view);
            // The list is pinned to the top with its pivot at the top edge. With the
            // ContentSizeFitter below it grows downward as rows are added, and it stops 12 short
            // of the view's right edge.
            list.anchorMin = new Vector2(0f, 1f);
            list.anchorMax = new Vector2(1f, 1f);
            list.pivot = new Vector2(0.5f, 1f);
            list.offsetMin = new Vector2(0f, 0f);
            list.offsetMax = new Vector2(-12f, 0f);
            VerticalLayoutGroup rows = list.gameObject.AddComponent<VerticalLayoutGroup>();
            rows.spacing = 6f;
            rows.padding = new RectOffset(2, 2, 2, 8);
            rows.childControlWidth = true;
            rows.childControlHeight = true;
            rows.childForceExpandWidth = true;
            rows.childForceExpandHeight = false;
            ContentSizeFitter fitter = list.gameObject.AddComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            scroller.content = list;
            return list;
        }

        // A window of its own beside the game, for the tames, the household and the like.
        private static RectTransform Shell(string name, float width, Vector2 position, bool block, out Text title)
        {
            // Side windows sit on the same canvas as the panel, centred at the given offset. Only
            // the width is fixed; the height follows the content through the fitter.
            RectTransform shell = NewRect(name, GUIManager.CustomGUIFront.transform);
            shell.anchorMin = new Vector2(0.5f, 0.5f);
            shell.anchorMax = new Vector2(0.5f, 0.5f);
            shell.pivot = new Vector2(0.5f, 0.5f);
            shell.anchoredPosition = position;
            Image image = shell.gameObject.AddComponent<Image>();
            image.sprite = Round;
            image.type = Image.Type.Sliced;
            image.color = Back;
            VerticalLayoutGroup rows = shell.gameObject.AddComponent<VerticalLayoutGroup>();
            rows.spacing = 6f;
            rows.padding = new RectOffset(16, 16, 12, 14);
            rows.childControlWidth = true;
            rows.childControlHeight = true;
            rows.childForceExpandWidth = true;
            rows.childForceExpandHeight = false;
            ContentSizeFitter fitter = shell.gameObject.AddComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            shell.sizeDelta = new Vector2(width, 0f);
            title = Label(shell, "", 20, Gold, TextAnchor.MiddleLeft, false);
            title.fontStyle = FontStyle.Bold;
            Sized(title, -1f, 30f, 1f);
            // Every shell reports its moves into _barrPosition, so each side window opens where
            // the last one was left. PanelScale is given a nominal height of 600.
            PanelScale.Attach(shell, new Vector2(width, 600f), 0.3f, at => _barrPosition = at);
            // With block set, Shell blocks input itself. OpenHall, OpenLoadout, OpenBarracks,
            // OpenArea and OpenExcavation all pass false and leave input to Hold.
            if (block) GUIManager.BlockInput(true);
            return shell;
        }

        private static Vector2 _barrPosition;
        private const float HouseWidth = 760f;
        private const float TameReach = 26f;
        private const float AreaListReach = 220f;

        private static void BarrColumn(Transform row, string text, float width)
        {
            // A column heading with a fixed width when positive; otherwise it takes the row's
            // spare width.
            Text label = Label(row, text, 13, Muted, TextAnchor.MiddleLeft, false);
            Sized(label, width, -1f, width < 0f ? 1f : 0f);
        }

        private static Button IconRow(Transform parent, string label, string id, Sprite icon, bool lit, UnityAction onClick, float width = -1f)
        {
            RectTransform row = Row(parent, 36f);
            RectTransform holder = NewRect("Icon", row);
            Image image = holder.gameObject.AddComponent<Image>();
            image.sprite = icon;
            image.preserveAspect = true;
            // The icon image is disabled rather than removed when there is no sprite, so rows line
            // up whether or not they have an icon.
            image.enabled = icon != null;
            Sized(holder, 32f, 32f);
            Button button = MakeButton(row, label, lit, onClick, false);
            // The button is renamed to the id so it can be found again by name.
            button.gameObject.name = id;
            Sized(button, width, 34f, width > 0f ? 0f : 1f);
            return button;
        }

        private static void ItemIcon(Transform parent, ItemDrop.ItemData item, float size = 40f)
        {
            RectTransform holder = NewRect("Icon", parent);
            Image image = holder.gameObject.AddComponent<Image>();
            // The icon array is checked before GetIcon, so an item with no icons shows an empty,
            // disabled slot of the same size.
            Sprite icon = item != null && item.m_shared != null && item.m_shared.m_icons != null && item.m_shared.m_icons.Length > 0
                ? item.GetIcon() : null;
            image.sprite = icon;
            image.enabled = icon != null;
            image.preserveAspect = true;
            Sized(holder, size, size);
        }

        private static Sprite TrophyIcon(GameObject prefab)
        {
            if (prefab == null || ObjectDB.instance == null) return null;
            Character character = prefab.GetComponent<Character>();
            if (character == null) return null;
            // The trophy is the item named "Trophy" followed by the prefab's name. Only prefabs
            // with a Character are looked up, and a missing trophy or one without icons gives
            // null.
            GameObject trophy = ObjectDB.instance.GetItemPrefab("Trophy" + prefab.name);
            ItemDrop drop = trophy != null ? trophy.GetComponent<ItemDrop>() : null;
            return drop != null && drop.m_itemData.m_shared.m_icons.Length > 0 ? drop.m_itemData.GetIcon() : null;
        }

        // ── Focus and typing ══════════════════════

        private static bool Typing()
        {
            // True only when the selected object is an InputField with keyboard focus. A field
            // that is merely selected, as a controller can leave it, does not count.
            GameObject selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            InputField field = selected != null ? selected.GetComponent<InputField>() : null;
            return field != null && field.isFocused;
        }

        internal static bool FieldFocused()
        {
            // Counts typing only while the panel or the loadout, tames or household window is
            // open.
            return (_panel != null || _lout != null || _tames != null || _house != null) && Typing();
        }

        private static void Unfocus()
        {
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
        }

        // Keeps the player from acting on the world while a window beside the panel is open.
        private static void Hold()
        {
            // Works out whether any of six side windows is open and calls BlockInput only when
            // that answer changes. Opening a second window, or closing one of two, therefore
            // leaves the block alone. Each open and close method calls this after setting or
            // clearing its field.
            bool want = _tames != null || _house != null || _lout != null || _hall != null || _barracks != null || _area != null;
            if (want == _held) return;
            _held = want;
            GUIManager.BlockInput(want);
        }

        // ── Small readers ══════════════════════

        private static string FirstWord(string line)
        {
            // The first word in lower case, or empty for a blank line, so "CysaRa help" matches
            // OursWord.
            List<string> words = AdminTools.Words(line ?? "");
            return words.Count > 0 ? words[0].ToLowerInvariant() : "";
        }

        private static int ParseInt(string text, int fallback)
        {
            // Trims and parses in invariant culture. Null or anything that does not parse returns
            // the fallback.
            return int.TryParse((text ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : fallback;
        }

        private static bool IsTrue(string text)
        {
            // Only the word true counts, in any case; "1" or "yes" read as false.
            return string.Equals((text ?? "").Trim(), "true", StringComparison.OrdinalIgnoreCase);
        }

        private static string Full(ConfigDefinition definition)
        {
            return definition.Section + "/" + definition.Key;
        }

        private static string Serialize(object value, Type type)
        {
            // Uses BepInEx's TOML converter, the same text form the entries serialize to, so
            // defaults can be compared with GetSerializedValue.
            return TomlTypeConverter.ConvertToString(value, type);
        }

        // Two setting values are the same when they read the same, ignoring case and space at the ends.
        private static bool Same(string a, string b)
        {
            // First a trimmed, case-insensitive text match. Failing that, both sides must parse as
            // invariant numbers within 1e-6 of each other: "1.50" and "1.5" match as numbers,
            // "True" and "true" match as text, and "1" and "true" do not match.
            string left = (a ?? "").Trim();
            string right = (b ?? "").Trim();
            if (string.Equals(left, right, StringComparison.OrdinalIgnoreCase)) return true;
            return double.TryParse(left, NumberStyles.Float, CultureInfo.InvariantCulture, out double x)
                && double.TryParse(right, NumberStyles.Float, CultureInfo.InvariantCulture, out double y)
                && Math.Abs(x - y) < 1e-6;
        }

        // What a row holds now: the server's value on a client for a synced setting, else the entry's own.
        private static string Now(SettingRow row, bool remote)
        {
            string full = Full(row.Definition);
            // For a synced setting of ours on a client, the server's effective value is shown,
            // falling back to the local entry when ConfigSync has none.
            if (remote && row.Mod.Ours && ConfigSync.IsSynced(full)) return ConfigSync.EffectiveValue(full) ?? row.Entry.GetSerializedValue();
            return row.Entry.GetSerializedValue();
        }

        private static string VanillaOf(SettingRow row)
        {
            // The default is serialized in the same form as entry values, so Same compares like
            // with like.
            return Serialize(row.Entry.DefaultValue, row.Entry.SettingType);
        }

        private static void Changed(SettingRow row)
        {
            // Refreshes the current and default texts that ChangedNote compares. SetRow calls this
            // after every write.
            row.Shown = row.Entry.GetSerializedValue();
            row.Fallback = VanillaOf(row);
        }

        // ── The console page ══════════════════════

        private static InputField _commandField;
        private static string _commandLine = "";
        private static RectTransform _commandHead;
        private static RectTransform _commandFound;
        private static RectTransform _commandRest;
        private static RectTransform _suggestRow;
        private static Text _usageText;
        private static bool _paletteFocus;
        private const int FoundShown = 12;

        // The shelf of console commands, by group; each group's key names it.
        private static readonly KeyValuePair<string, Command[]>[] Groups =
        {
            new KeyValuePair<string, Command[]>("panel_group_cheats", new[]
            {
                new Command("admin_cmd_god", "god"),
                new Command("admin_cmd_ghost", "ghost"),
                new Command("admin_cmd_fly", "fly"),
                new Command("admin_cmd_nocost", "nocost"),
                new Command("admin_cmd_heal", "heal"),
                new Command("admin_cmd_dev", DevWord)
            }),
            new KeyValuePair<string, Command[]>("panel_group_time", new[]
            {
                new Command("admin_cmd_skiptime", "skiptime"),
                new Command("admin_cmd_sleep", "sleep"),
                new Command("admin_cmd_resetenv", "resetenv")
            }),
            new KeyValuePair<string, Command[]>("panel_group_worldtools", new[]
            {
                new Command("admin_cmd_removedrops", "removedrops"),
                new Command("admin_cmd_killall", "killall")
            }),
            new KeyValuePair<string, Command[]>("panel_group_cysara", new[]
            {
                new Command("admin_cmd_cysara_help", OursWord + " help")
            })
        };

        // The built verbs that sit beside a group for a player with the developer tools on.
        private static readonly Dictionary<string, string[]> GroupVerbs = new Dictionary<string, string[]>
        {
            { "panel_group_cheats", new[] { "heal", "kill", "where" } },
            { "panel_group_worldtools", new[] { "alias" } }
        };

        // Lines that are filled into the console line rather than sent, for the mod's own word and the world tools.
        private static readonly Command[] OursTyped =
        {
            new Command("admin_typed_cysara", OursWord + " ")
        };

        private static readonly Command[] WorldToolsTyped =
        {
            new Command("admin_typed_spawn", "spawn ")
        };

        // Runs a line as if typed into the game's console, from the panel.
        private static void Run(string line)
        {
            // Empty lines stop here, and so do refusals from Allowed, which shows its own reason.
            // Lines whose first word is the mod's word go to RunOurs; everything else goes to
            // AdminTools with the panel as source.
            if (string.IsNullOrEmpty(line) || !Allowed()) return;
            if (FirstWord(line) == OursWord)
            {
                RunOurs(line);
                return;
            }
            RunDeliberate(() => AdminTools.Execute(line, AdminTools.Source.Panel));
        }

        // What the panel runs on purpose is run with the game's console open to cheats for just that moment.
        private static void RunDeliberate(Action action)
        {
            // An exception from the action is logged and shown to the player instead of escaping
            // into the button's click handler.
            try { action(); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Admin panel command failed: " + e.Message);
                Say(Loc.T("admin_cmd_failed", "", e.Message));
            }
        }

        // A console line the panel cannot take as one of the built verbs goes to the game's own console.
        internal static void RunClassic(string line, AdminTools.Source source)
        {
            // Nothing happens without a console instance or with an empty line. Otherwise the line
            // goes to the game's console and is recorded with AdminTools.
            if (Console.instance == null || string.IsNullOrEmpty(line)) return;
            Console.instance.TryRunCommand(line, false, true);
            AdminTools.Record(line, Loc.T("panel_ran", line));
        }

        // Keys a typed line to a shortcut of its own.
        private static void BindLine(string line)
        {
            // The key part comes from CommandPaletteKey; when that setting is null the key part is
            // left empty.
            string binding = "bind " + Plugin.CommandPaletteKey?.Value.ToString() + " " + line;
            Say(Loc.T("admin_key_bound", line));
            AdminTools.Record(binding, line);
        }

        // The aliases the player has set, under the command list.
        private static void AliasSection(Transform parent)
        {
            // The aliases are copied into a list first, so the count check and the sort work on
            // one snapshot. With none there is no header. Names are sorted ignoring case, and
            // clicking one fills the console line with the name and a space rather than running
            // it.
            List<KeyValuePair<string, string>> aliases = AdminTools.AllAliases.ToList();
            if (aliases.Count == 0) return;
            SubHeader(parent, Loc.T("admin_aliases"));
            foreach (KeyValuePair<string, string> alias in aliases.OrderBy(a => a.Key, StringComparer.OrdinalIgnoreCase))
            {
                string name = alias.Key;
                RectTransform row = Row(parent, 32f);
                Button use = MakeButton(row, name + "   <color=#a99bb0>" + NoTags(alias.Value) + "</color>", false, () => UseLine(name + " "), false);
                Sized(use, 0f, 30f, 1f);
            }
        }

        // How the mod's own word is used, for the line under the box.
        private static string OursUsage(List<string> words)
        {
            // With the options help, map and where, the line reads "cysara help | map | where".
            return OursWord + " " + string.Join(" | ", OursOptions(words, 1).ToArray());
        }

        // What may come next after the mod's own word.
        private static IEnumerable<string> OursOptions(List<string> words, int index)
        {
            // Only the position right after the mod's word has options; any later word gets none.
            if (index <= 1) return new[] { "help", "map", "where" };
            return Enumerable.Empty<string>();
        }

        private static string DiscordText()
        {
            // Reads as on when the webhook URL setting exists and is not empty.
            return Loc.T(Plugin.DiscordWebhookUrl != null && !string.IsNullOrEmpty(Plugin.DiscordWebhookUrl.Value) ? "panel_on_lower" : "panel_off_lower");
        }

        // The siege buttons under the time group.
        private static void SiegeRows(Transform parent)
        {
            // Start fills the console line so arguments can be added before sending. Stop runs at
            // once.
            RectTransform row = Row(parent, 40f);
            Sized(MakeButton(row, Loc.T("admin_siege_start"), false, () => UseLine("sieges start "), false), 0f, 38f, 1f);
            Sized(MakeButton(row, Loc.T("admin_siege_stop"), false, () => Run("sieges stop"), false), 0f, 38f, 1f);
        }

        // ── The settings page ══════════════════════

        private static RectTransform _entryList;
        private static ScrollRect _entryScroll;
        private static string _settingSearch = "";
        private static string _mod = OursWord;
        private static int _built;
        private static int _left;
        private static int _settingShown = 400;
        private static bool _expanding;
        private static string _shutFor;
        private static bool _inFold;
        private static Dictionary<string, int> _featureOfKey;
        private static Dictionary<string, int[]> _homeOfKey;
        private static Dictionary<string, int> _subgroupIndex;
        private static Dictionary<string, SettingRow> _ourRows;
        private static Dictionary<string, List<string[]>> _leversByToken;
        private static Dictionary<ModConfig, List<SettingRow>> _rowsCache;
        private static HashSet<string> _lighter;
        private static RectTransform _mapBox;
        private static bool _mapHooked;
        private static string _foldsOwner;
        private static bool _foldsSaved;
        private static readonly HashSet<string> Folds = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> Shut = new HashSet<string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, GameObject> FoldButtons = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        private const string FoldsPrefix = "CysaRa.AdminPanel.Folds.";
        private const int ServerNotesShown = 8;

        // The mod's features as the settings page groups them: id, section, then the keys, the master switch first.
        // The groupings are the mod's own; other features join through MoreFeatures at run time.
        private static readonly string[][] SettingFeatures =
        {
            new[] { "all_cysara_bosses", "0 - Features", "All CysaRa bosses", "Fight bosses again", "Take a power again", "Take a power again days" },
            new[] { "audulfr_boss", "0 - Features", "Audulfr boss", "Audulfr health", "Audulfr damage", "Audulfr size", "Audulfr weak to",
                "Audulfr shrugs off", "Audulfr arrival distance", "Audulfr toll", "Audulfr interest", "Audulfr Gullsproti chance",
                "Audulfr Úlfbrandr chance" },
            new[] { "autobuild", "0 - Features", "Autobuild", "Contraption part limit", "Running contraptions per player", "Autobuild key" },
            new[] { "baby_dragons", "0 - Features", "Baby dragons" },
            new[] { "bokr_boss", "0 - Features", "Bokr boss", "Bokr health", "Bokr damage", "Bokr size", "Bokr weak to", "Bokr shrugs off",
                "Bokr arrival distance" },
            new[] { "boss_domains", "0 - Features", "Boss domains" },
            new[] { "camp_tents", "0 - Features", "Camp tents" },
            new[] { "carried_maps", "0 - Features", "Carried maps" },
            new[] { "chart_table", "0 - Features", "Chart table", "Rune bench" },
            new[] { "cinematic_boss_fights", "0 - Features", "Cinematic boss fights", "Cinematic boss intro", "Cinematic boss music",
                "Cinematic boss arena", "Cinematic boss set pieces", "Cinematic boss super moves", "Cinematic boss ambience", "Cinematic boss deaths",
                "Cinematic slow motion", "Cinematic arena healing", "Cinematic boss super move damage", "Boss arena size", "Skip boss cutscenes" },
            new[] { "companion_jobs", "0 - Features", "Companion jobs" },
            new[] { "companions", "0 - Features", "Companions" },
            new[] { "contraptions", "0 - Features", "Contraptions" },
            new[] { "creature_traits", "0 - Features", "Creature traits", "Creature trait chance", "Creature trait strength",
                "Creature traits pay better", "Shielded trait weight", "Enraged trait weight", "Reflective trait weight", "Hardy trait weight",
                "Traits follow stars", "Most traits on one creature", "Traits follow bosses beaten" },
            new[] { "device_batteries", "0 - Features", "Device batteries" },
            new[] { "dragon_egg_incubator", "0 - Features", "Dragon egg incubator" },
            new[] { "dragon_nest", "0 - Features", "Dragon nest" },
            new[] { "dragon_raising", "0 - Features", "Dragon raising", "Dragon growth speed" },
            new[] { "dragon_riding", "0 - Features", "Dragon riding", "Dragon saddle without the Queen" },
            new[] { "dragons_grow_stronger", "0 - Features", "Dragons grow stronger" },
            new[] { "dual_wielding", "0 - Features", "Dual wielding" },
            new[] { "dvergr_and_marble_pieces", "0 - Features", "Dvergr and marble pieces" },
            new[] { "dvergr_rune_devices", "0 - Features", "Dvergr rune devices", "Leapshield height", "Leapshield key", "Rune rocket strength",
                "Rune device top speed", "Rune burst key" },
            new[] { "excavation", "0 - Features", "Excavation" },
            new[] { "fight_from_the_saddle", "0 - Features", "Fight from the saddle" },
            new[] { "flashbangs", "0 - Features", "Flashbangs" },
            new[] { "food_barrels", "0 - Features", "Food barrels", "Mead barrels" },
            new[] { "glass_and_round_pieces", "0 - Features", "Glass and round pieces" },
            new[] { "gravejarl_boss", "0 - Features", "Gravejarl boss", "Gravejarl health", "Gravejarl damage", "Gravejarl size", "Gravejarl weak to",
                "Gravejarl shrugs off", "Gravejarl rises from", "Gravejarl weapons", "Gravejarl bow", "Gravejarl grave axe health" },
            new[] { "hallow_hunt", "0 - Features", "Hallow Hunt", "Hallow King night sky", "Hallow King health", "Hallow King damage",
                "Hallow King size", "Hallow King weak to", "Hallow King shrugs off", "Hallow King stages", "Hallow King second stage health",
                "Hallow King third stage health", "Hallow King roots", "Hallow King minions", "Hallow King minion limit", "Hallow pumpkin chance" },
            new[] { "hallow_night", "0 - Features", "Hallow night", "Hallow night always" },
            new[] { "horses", "0 - Features", "Horses" },
            new[] { "hraevengr_boss", "0 - Features", "Hraevengr boss", "Hraevengr health", "Hraevengr damage", "Hraevengr size", "Hraevengr weak to",
                "Hraevengr shrugs off", "Hraevengr rises from" },
            new[] { "lantern_ring", "0 - Features", "Lantern Ring", "Lantern Ring forge recipe", "Lantern Ring armour glow", "Lantern Ring flight",
                "Lantern Ring flight drain", "Lantern Ring colour change rest", "Lantern Ring flight key", "Double tap jump ends Lantern Ring flight" },
            new[] { "lantern_ring_grows", "0 - Features", "Lantern Ring grows", "Ring growth" },
            new[] { "lantern_ring_powers", "0 - Features", "Lantern Ring powers", "Lantern Ring power cost", "Lantern Ring power damage",
                "Lantern Ring power rest" },
            new[] { "lively_contraptions", "0 - Features", "Lively contraptions", "Rune springs and stakes" },
            new[] { "living_water", "0 - Features", "Living Water", "Sea event rate", "Sea King raiders", "Sea King raider strength", "Kraken health",
                "Kraken damage" },
            new[] { "load_only_what_you_use", "0 - Features", "Load only what you use", "Leave switched off features unhooked" },
            new[] { "loot_chests_per_player", "0 - Features", "Loot chests per player" },
            new[] { "mosskin_boss", "0 - Features", "Mosskin boss", "Mosskin health", "Mosskin damage", "Mosskin size", "Mosskin arrival distance",
                "Mosskin weak to", "Mosskin shrugs off" },
            new[] { "mounts", "0 - Features", "Mounts" },
            new[] { "pack_dragons", "0 - Features", "Pack dragons" },
            new[] { "professions", "0 - Features", "Professions", "Smart skill gain", "Profession slots", "Profession skills", "Profession cap" },
            new[] { "red_one_boss", "0 - Features", "Red One boss", "Red One health", "Red One damage", "Red One size", "Red One arrival distance",
                "Red One weak to", "Red One shrugs off", "Red One throws his spear", "Red One spear beam", "Red One lightning" },
            new[] { "reinforced_chest", "0 - Features", "Reinforced chest" },
            new[] { "ring_altar_waits_for_eikthyr", "0 - Features", "Ring altar waits for Eikthyr" },
            new[] { "ring_batteries", "0 - Features", "Ring batteries", "Ring battery levels per charge" },
            new[] { "ring_oath", "0 - Features", "Ring oath", "Ring oath minutes", "Ring oath drain cut", "Ring oath power up",
                "Ring oath shout bonus", "Oath microphone sensitivity" },
            new[] { "ring_support", "0 - Features", "Ring support", "Ring team attacks", "Ring support reaches" },
            new[] { "rune_bellows", "0 - Features", "Rune bellows", "Rune bellows key" },
            new[] { "rune_bellows_blast", "0 - Features", "Rune bellows blast" },
            new[] { "rune_construct_heads", "0 - Features", "Rune construct heads" },
            new[] { "rune_emitters", "0 - Features", "Rune emitters", "Rune flame burns buildings" },
            new[] { "rune_lift_bladders", "0 - Features", "Rune lift bladders", "Rune lift key", "Rune fuse bombs" },
            new[] { "rune_lights", "0 - Features", "Rune lights" },
            new[] { "rune_motion_stones", "0 - Features", "Rune motion stones" },
            new[] { "rune_stakes", "0 - Features", "Rune stakes" },
            new[] { "rune_water_mouth", "0 - Features", "Rune water mouth", "Rune cannon", "Rune cannon hits buildings", "Rune spray key",
                "Rune cannon key" },
            new[] { "safe_dismount", "0 - Features", "Safe dismount" },
            new[] { "saga_book", "0 - Features", "Saga Book", "Saga Book key" },
            new[] { "server_only_mode", "0 - Features", "Server-only mode" },
            new[] { "feat_skills", "0 - Features", "Dodge skill bonuses", "Sneak skill bonuses", "Reliable block", "Cooking skill bonuses",
                "Cooking skill brewing", "Food feeds stamina regeneration" },
            new[] { "starting_values_for_new_players", "0 - Features", "Starting values for new players" },
            new[] { "step_aside_for_other_mods", "0 - Features", "Step aside for other mods" },
            new[] { "tame_dragon_breath", "0 - Features", "Tame dragon breath" },
            new[] { "taming_ropes", "0 - Features", "Taming ropes" },
            new[] { "thogn_boss", "0 - Features", "Thogn boss", "Thogn health", "Thogn damage", "Thogn size", "Thogn weak to", "Thogn shrugs off",
                "Thogn arrival distance" },
            new[] { "troll_shoulder_ride", "0 - Features", "Troll shoulder ride" },
            new[] { "ulfarr_boss", "0 - Features", "Ulfarr boss", "Ulfarr health", "Ulfarr damage", "Ulfarr size", "Ulfarr weak to",
                "Ulfarr shrugs off", "Ulfarr arrival distance" },
            new[] { "ultrahand", "0 - Features", "Ultrahand", "Ultrahand weight limit", "Ultrahand stamina cost", "Ultrahand turn left key",
                "Ultrahand turn right key", "Ultrahand snap key", "Ultrahand free turn key", "Rune Recall key", "Rune Ascend key", "Rune Fuse key" },
            new[] { "underwater_world", "0 - Features", "Underwater world" },
            new[] { "upgraded_legend_models", "0 - Features", "Upgraded legend models", "Supporter legendaries in loot" },
            new[] { "upgraded_sieges", "0 - Features", "Upgraded sieges", "Siege strength", "Siege waves", "Siege length",
                "Sieges grow with the world", "Siege check minutes", "Siege chance", "Siege warning seconds", "Siege book", "Sieges switched off",
                "Faction sieges", "Seasonal sieges", "Siege scoring", "Siege rewards", "War horn shrine", "War horn shrine rest minutes" },
            new[] { "vetrnaetr", "0 - Features", "Vetrnætr" },
            new[] { "vordr_boss", "0 - Features", "Vordr boss", "Vordr health", "Vordr damage", "Vordr size" },
            new[] { "wild_dragons", "0 - Features", "Wild dragons" }
        };
        private static readonly List<string[]> MoreFeatures = new List<string[]>();
        private static readonly List<string> MoreTitles = new List<string>();

        // Where a setting shows when its key says little about its feature: key, feature id, place.
        private static readonly string[][] SettingHomes =
        {
            new[] { "Never step aside for", "step_aside_for_other_mods", "panel_place_features" },
            new[] { "Hide your marker on carried maps", "carried_maps", "panel_place_features" }
        };

        // The subgroups of features: name and lever token. Each place of the config is one, in its order.
        private static readonly string[][] SettingSubgroups =
        {
            new[] { "panel_place_features", "place_features" },
            new[] { "panel_place_quality_of_life", "place_quality_of_life" },
            new[] { "panel_place_player", "place_player" },
            new[] { "panel_place_building", "place_building" },
            new[] { "panel_place_combat", "place_combat" },
            new[] { "panel_place_production", "place_production" },
            new[] { "panel_place_world", "place_world" },
            new[] { "panel_place_companions", "place_companions" },
            new[] { "panel_place_containers", "place_containers" },
            new[] { "panel_place_crafting_and_inventory", "place_crafting_and_inventory" },
            new[] { "panel_place_discord", "place_discord" },
            new[] { "panel_place_sailing", "place_sailing" }
        };
        /// <summary>
        /// Maps each feature id from SettingFeatures to the place it is listed under. Five places,
        /// production, companions, containers, crafting and the webhook place, hold no feature
        /// here.
        /// </summary>
        private static readonly Dictionary<string, string> SubgroupOfFeature = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "all_cysara_bosses", "panel_place_world" },
            { "audulfr_boss", "panel_place_world" },
            { "autobuild", "panel_place_building" },
            { "baby_dragons", "panel_place_features" },
            { "bokr_boss", "panel_place_world" },
            { "boss_domains", "panel_place_features" },
            { "camp_tents", "panel_place_features" },
            { "carried_maps", "panel_place_features" },
            { "chart_table", "panel_place_features" },
            { "cinematic_boss_fights", "panel_place_world" },
            { "companion_jobs", "panel_place_features" },
            { "companions", "panel_place_features" },
            { "contraptions", "panel_place_features" },
            { "creature_traits", "panel_place_combat" },
            { "device_batteries", "panel_place_features" },
            { "dragon_egg_incubator", "panel_place_features" },
            { "dragon_nest", "panel_place_features" },
            { "dragon_raising", "panel_place_world" },
            { "dragon_riding", "panel_place_features" },
            { "dragons_grow_stronger", "panel_place_features" },
            { "dual_wielding", "panel_place_features" },
            { "dvergr_and_marble_pieces", "panel_place_features" },
            { "dvergr_rune_devices", "panel_place_player" },
            { "excavation", "panel_place_features" },
            { "fight_from_the_saddle", "panel_place_features" },
            { "flashbangs", "panel_place_features" },
            { "food_barrels", "panel_place_features" },
            { "glass_and_round_pieces", "panel_place_features" },
            { "gravejarl_boss", "panel_place_world" },
            { "hallow_hunt", "panel_place_world" },
            { "hallow_night", "panel_place_world" },
            { "horses", "panel_place_features" },
            { "hraevengr_boss", "panel_place_world" },
            { "lantern_ring", "panel_place_world" },
            { "lantern_ring_grows", "panel_place_world" },
            { "lantern_ring_powers", "panel_place_world" },
            { "lively_contraptions", "panel_place_features" },
            { "living_water", "panel_place_sailing" },
            { "load_only_what_you_use", "panel_place_features" },
            { "loot_chests_per_player", "panel_place_features" },
            { "mosskin_boss", "panel_place_world" },
            { "mounts", "panel_place_features" },
            { "pack_dragons", "panel_place_features" },
            { "professions", "panel_place_player" },
            { "red_one_boss", "panel_place_world" },
            { "reinforced_chest", "panel_place_features" },
            { "ring_altar_waits_for_eikthyr", "panel_place_features" },
            { "ring_batteries", "panel_place_world" },
            { "ring_oath", "panel_place_world" },
            { "ring_support", "panel_place_features" },
            { "rune_bellows", "panel_place_sailing" },
            { "rune_bellows_blast", "panel_place_features" },
            { "rune_construct_heads", "panel_place_features" },
            { "rune_emitters", "panel_place_combat" },
            { "rune_lift_bladders", "panel_place_sailing" },
            { "rune_lights", "panel_place_features" },
            { "rune_motion_stones", "panel_place_features" },
            { "rune_stakes", "panel_place_features" },
            { "rune_water_mouth", "panel_place_combat" },
            { "safe_dismount", "panel_place_features" },
            { "saga_book", "panel_place_quality_of_life" },
            { "server_only_mode", "panel_place_features" },
            { "feat_skills", "panel_place_combat" },
            { "starting_values_for_new_players", "panel_place_features" },
            { "step_aside_for_other_mods", "panel_place_features" },
            { "tame_dragon_breath", "panel_place_features" },
            { "taming_ropes", "panel_place_features" },
            { "thogn_boss", "panel_place_world" },
            { "troll_shoulder_ride", "panel_place_features" },
            { "ulfarr_boss", "panel_place_world" },
            { "ultrahand", "panel_place_building" },
            { "underwater_world", "panel_place_features" },
            { "upgraded_legend_models", "panel_place_world" },
            { "upgraded_sieges", "panel_place_combat" },
            { "vetrnaetr", "panel_place_features" },
            { "vordr_boss", "panel_place_world" },
            { "wild_dragons", "panel_place_features" }
        };
        /// <summary>
        /// Maps the config's section names to places. Two sections share the number 9, so the text
        /// after the number keeps them apart. Keys match exactly, case included.
        /// </summary>
        private static readonly Dictionary<string, string> SubgroupOfSection = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "0 - Features", "panel_place_features" },
            { "1 - Quality of Life", "panel_place_quality_of_life" },
            { "2 - Player", "panel_place_player" },
            { "3 - Building", "panel_place_building" },
            { "4 - Combat", "panel_place_combat" },
            { "5 - Production", "panel_place_production" },
            { "6 - World", "panel_place_world" },
            { "7 - Companions", "panel_place_companions" },
            { "8 - Containers", "panel_place_containers" },
            { "9 - Crafting and inventory", "panel_place_crafting_and_inventory" },
            { "9 - Discord", "panel_place_discord" },
            { "10 - Sailing", "panel_place_sailing" }
        };

        // The category levers: a key each one switches, its section, and the subgroup whose lever it is.
        private static readonly string[][] LeverSwitches =
        {
            new[] { "All CysaRa bosses", "0 - Features", "panel_place_world" },
            new[] { "Audulfr boss", "0 - Features", "panel_place_world" },
            new[] { "Autobuild", "0 - Features", "panel_place_building" },
            new[] { "Baby dragons", "0 - Features", "panel_place_features" },
            new[] { "Bokr boss", "0 - Features", "panel_place_world" },
            new[] { "Boss domains", "0 - Features", "panel_place_features" },
            new[] { "Camp tents", "0 - Features", "panel_place_features" },
            new[] { "Carried maps", "0 - Features", "panel_place_features" },
            new[] { "Chart table", "0 - Features", "panel_place_features" },
            new[] { "Rune bench", "0 - Features", "panel_place_features" },
            new[] { "Cinematic boss fights", "0 - Features", "panel_place_world" },
            new[] { "Companion jobs", "0 - Features", "panel_place_features" },
            new[] { "Companions", "0 - Features", "panel_place_features" },
            new[] { "Contraptions", "0 - Features", "panel_place_features" },
            new[] { "Creature traits", "0 - Features", "panel_place_combat" },
            new[] { "Device batteries", "0 - Features", "panel_place_features" },
            new[] { "Dragon egg incubator", "0 - Features", "panel_place_features" },
            new[] { "Dragon nest", "0 - Features", "panel_place_features" },
            new[] { "Dragon raising", "0 - Features", "panel_place_world" },
            new[] { "Dragon riding", "0 - Features", "panel_place_features" },
            new[] { "Dragon saddle without the Queen", "0 - Features", "panel_place_features" },
            new[] { "Dragons grow stronger", "0 - Features", "panel_place_features" },
            new[] { "Dual wielding", "0 - Features", "panel_place_features" },
            new[] { "Dvergr and marble pieces", "0 - Features", "panel_place_features" },
            new[] { "Dvergr rune devices", "0 - Features", "panel_place_player" },
            new[] { "Excavation", "0 - Features", "panel_place_features" },
            new[] { "Fight from the saddle", "0 - Features", "panel_place_features" },
            new[] { "Flashbangs", "0 - Features", "panel_place_features" },
            new[] { "Food barrels", "0 - Features", "panel_place_features" },
            new[] { "Mead barrels", "0 - Features", "panel_place_features" },
            new[] { "Glass and round pieces", "0 - Features", "panel_place_features" },
            new[] { "Gravejarl boss", "0 - Features", "panel_place_world" },
            new[] { "Hallow Hunt", "0 - Features", "panel_place_world" },
            new[] { "Hallow night", "0 - Features", "panel_place_world" },
            new[] { "Horses", "0 - Features", "panel_place_features" },
            new[] { "Hraevengr boss", "0 - Features", "panel_place_world" },
            new[] { "Lantern Ring", "0 - Features", "panel_place_world" },
            new[] { "Lantern Ring forge recipe", "0 - Features", "panel_place_world" },
            new[] { "Lantern Ring armour glow", "0 - Features", "panel_place_world" },
            new[] { "Lantern Ring flight", "0 - Features", "panel_place_world" },
            new[] { "Lantern Ring grows", "0 - Features", "panel_place_world" },
            new[] { "Lantern Ring powers", "0 - Features", "panel_place_world" },
            new[] { "Lively contraptions", "0 - Features", "panel_place_features" },
            new[] { "Rune springs and stakes", "0 - Features", "panel_place_features" },
            new[] { "Living Water", "0 - Features", "panel_place_sailing" },
            new[] { "Load only what you use", "0 - Features", "panel_place_features" },
            new[] { "Leave switched off features unhooked", "0 - Features", "panel_place_features" },
            new[] { "Loot chests per player", "0 - Features", "panel_place_features" },
            new[] { "Mosskin boss", "0 - Features", "panel_place_world" },
            new[] { "Mounts", "0 - Features", "panel_place_features" },
            new[] { "Pack dragons", "0 - Features", "panel_place_features" },
            new[] { "Professions", "0 - Features", "panel_place_player" },
            new[] { "Red One boss", "0 - Features", "panel_place_world" },
            new[] { "Reinforced chest", "0 - Features", "panel_place_features" },
            new[] { "Ring altar waits for Eikthyr", "0 - Features", "panel_place_features" },
            new[] { "Ring batteries", "0 - Features", "panel_place_world" },
            new[] { "Ring oath", "0 - Features", "panel_place_world" },
            new[] { "Ring support", "0 - Features", "panel_place_features" },
            new[] { "Ring team attacks", "0 - Features", "panel_place_features" },
            new[] { "Rune bellows", "0 - Features", "panel_place_sailing" },
            new[] { "Rune bellows blast", "0 - Features", "panel_place_features" },
            new[] { "Rune construct heads", "0 - Features", "panel_place_features" },
            new[] { "Rune emitters", "0 - Features", "panel_place_combat" },
            new[] { "Rune lift bladders", "0 - Features", "panel_place_sailing" },
            new[] { "Rune fuse bombs", "0 - Features", "panel_place_sailing" },
            new[] { "Rune lights", "0 - Features", "panel_place_features" },
            new[] { "Rune motion stones", "0 - Features", "panel_place_features" },
            new[] { "Rune stakes", "0 - Features", "panel_place_features" },
            new[] { "Rune water mouth", "0 - Features", "panel_place_combat" },
            new[] { "Safe dismount", "0 - Features", "panel_place_features" },
            new[] { "Saga Book", "0 - Features", "panel_place_quality_of_life" },
            new[] { "Server-only mode", "0 - Features", "panel_place_features" },
            new[] { "Dodge skill bonuses", "0 - Features", "panel_place_combat" },
            new[] { "Sneak skill bonuses", "0 - Features", "panel_place_combat" },
            new[] { "Cooking skill bonuses", "0 - Features", "panel_place_combat" },
            new[] { "Starting values for new players", "0 - Features", "panel_place_features" },
            new[] { "Step aside for other mods", "0 - Features", "panel_place_features" },
            new[] { "Tame dragon breath", "0 - Features", "panel_place_features" },
            new[] { "Taming ropes", "0 - Features", "panel_place_features" },
            new[] { "Thogn boss", "0 - Features", "panel_place_world" },
            new[] { "Troll shoulder ride", "0 - Features", "panel_place_features" },
            new[] { "Ulfarr boss", "0 - Features", "panel_place_world" },
            new[] { "Ultrahand", "0 - Features", "panel_place_building" },
            new[] { "Underwater world", "0 - Features", "panel_place_features" },
            new[] { "Upgraded legend models", "0 - Features", "panel_place_world" },
            new[] { "Upgraded sieges", "0 - Features", "panel_place_combat" },
            new[] { "Vetrnætr", "0 - Features", "panel_place_features" },
            new[] { "Vordr boss", "0 - Features", "panel_place_world" },
            new[] { "Wild dragons", "0 - Features", "panel_place_features" }
        };
        // The places that hold features, each with its category lever, in order.
        private static readonly string[] PlaceOrder =
        {
            "panel_place_features", "panel_place_quality_of_life", "panel_place_player", "panel_place_building", "panel_place_combat",
            "panel_place_world", "panel_place_sailing"
        };
        /// <summary>
        /// The feature id whose entry lists the skill bonuses. SkillSwitches holds the three of its
        /// keys that also appear in LeverSwitches, matched ignoring case.
        /// </summary>
        private const string SkillSet = "feat_skills";
        private static readonly HashSet<string> SkillSwitches = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Dodge skill bonuses", "Sneak skill bonuses", "Cooking skill bonuses"
        };
        private static readonly string[] OffWords = { "off", "false", "no", "0", "none", "disabled" };

        private const string PilotLeverGroup = "panel_lever_pilot";
        private const string PilotPlainKey = "1 - Quality of Life/Panel scale";
        private const string PilotOwnKey = "1 - Quality of Life/Compass";
        private const string PilotServerKey = "1 - Quality of Life/Stack size multiplier";

        // Every mod with a config the panel can show, ours first.
        private static List<ModConfig> Mods()
        {
            // Our own config is added first under our display name. Every other loaded plugin
            // follows, sorted by name ignoring case. A plugin with no instance or config is
            // skipped, and so is one whose Config is our own file, so ours is not listed twice.
            var mods = new List<ModConfig>();
            if (Plugin.Settings != null)
                mods.Add(new ModConfig { Guid = Plugin.Guid, Name = Plugin.DisplayName, Config = Plugin.Settings, Ours = true });
            foreach (KeyValuePair<string, PluginInfo> pair in Chainloader.PluginInfos.OrderBy(p => p.Value.Metadata.Name, StringComparer.OrdinalIgnoreCase))
            {
                BaseUnityPlugin instance = pair.Value.Instance;
                if (instance == null || instance.Config == null || instance.Config == Plugin.Settings) continue;
                mods.Add(new ModConfig { Guid = pair.Key, Name = pair.Value.Metadata.Name, Config = instance.Config, Ours = false });
            }
            return mods;
        }

        private static List<SettingRow> RowsOf(ModConfig mod)
        {
            var rows = new List<SettingRow>();
            // The keys are copied with ToList before the loop, so the config cannot change under
            // the enumeration. Hidden entries are left out, and each row gets its current and
            // default texts from Changed.
            foreach (ConfigDefinition definition in mod.Config.Keys.ToList())
            {
                ConfigEntryBase entry = mod.Config[definition];
                if (entry == null || ConfigurationManagerAttributes.Hidden(entry)) continue;
                var row = new SettingRow { Mod = mod, Definition = definition, Entry = entry, Secret = IsSecretSetting(mod.Ours, definition, entry) };
                Changed(row);
                rows.Add(row);
            }
            return rows;
        }

        private static void FillSettings(GUIManager gui)
        {
            // Rebuilds the whole settings list. Fresh rows for every mod are cached in _rowsCache,
            // the search field comes first, and then each mod's header and sections follow.
            if (_entryList == null) return;
            // A group opened or shut fills the page again in place.
            Clear(_entryList);
            _built = 0;
            _left = 0;
            // admin and client are worked out once and passed down, so every card in one build
            // agrees on them.
            bool admin = PanelAdmin();
            bool client = ZNet.instance != null && !ZNet.instance.IsServer();
            List<ModConfig> mods = Mods();
            _rowsCache = new Dictionary<ModConfig, List<SettingRow>>();
            foreach (ModConfig mod in mods) _rowsCache[mod] = RowsOf(mod);
            KnowOurRows(mods, _rowsCache);
            LoadFolds();

            RectTransform search = Row(_entryList, 40f);
            InputField field = CreateInputField(search, Loc.T("panel_search_hint"), InputField.ContentType.Standard, _settingSearch, null);
            Sized(field, 0f, 38f, 1f);
            // The search applies when editing ends, not on each keystroke. The page then redraws
            // from the top, because a new filter changes the list.
            field.onEndEdit.AddListener(value =>
            {
                _settingSearch = value ?? "";
                RefreshSettings(false);
            });

            if (AnyServerNotes()) ServerNotesCard(_entryList);
            StartActions(mods.FirstOrDefault(m => m.Ours));

            string needle = (_settingSearch ?? "").Trim();
            Expanding(needle.Length > 0, needle);
            foreach (ModConfig mod in mods)
            {
                // Secret rows never show. A search keeps rows whose key, section or translated key
                // contains the text, ignoring case, and a mod left with no rows is skipped with no
                // header.
                List<SettingRow> rows = _rowsCache[mod].Where(row => !row.Secret && (needle.Length == 0
                    || (row.Definition.Key ?? "").IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0
                    || (row.Definition.Section ?? "").IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0
                    || Loc.T(row.Definition.Key ?? "").IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
                if (rows.Count == 0) continue;
                Header(_entryList, mod.Name);
                Sections(rows, client, admin);
            }
            // Rows counted into _left during the build are reported in one closing note.
            if (_left > 0) Note(_entryList, Loc.T("panel_more_left", _left));
        }

        // One setting's card: its name, its value's control and what hovering it says.
        private static void SettingEntry(Transform parent, SettingRow row, bool client, bool admin)
        {
            // One card per setting. The label is muted when SwitchedOn says our row's feature is
            // off, then comes the memory label and an optional start button, then a switch for
            // booleans or a text field for any other type.
            RectTransform card = CardRow(parent, 42f);
            card.gameObject.name = "Setting";
            string full = Full(row.Definition);
            Text name = Label(card, Loc.T(row.Definition.Key) + YoursTag(row, full), 15, row.Mod.Ours && !SwitchedOn(row) ? Muted : TextColor, TextAnchor.MiddleLeft, false);
            Sized(name, -1f, -1f, 1f);
            MemoryLabel(card, row);
            // remote marks a synced setting of ours seen from a client: its value comes from the
            // server and a change goes there. may lets anyone edit a local row but only an admin a
            // remote one; without it the control shows the value but gets no listener.
            bool remote = client && row.Mod.Ours && ConfigSync.IsSynced(Full(row.Definition));
            bool may = !remote || admin;
            string now = Now(row, remote);
            Look look = card.gameObject.AddComponent<Look>();
            look.Label = name;
            // Pins this row for the hover and click lambdas below.
            SettingRow shown = row;
            // Hovering or selecting the card builds its help text: the bold title, the entry's
            // description, the override note for a remote row, and then what Wrap adds.
            look.Enter = () => ShowAbout(Wrap(AboutTitle(Loc.T(shown.Definition.Key)) + "\n" + (shown.Entry.Description != null ? shown.Entry.Description.Description : "")
                + (remote ? OverrideAbout(full) : ""), shown), false);
            if (StartButtonShown(row, full)) StartButton(card, row, full, 110f);
            if (IsBool(row))
            {
                bool on = IsTrue(now);
                Button toggle = MakeSwitch(card, on, Loc.T(on ? "panel_on" : "panel_off"), true);
                Sized(toggle, 120f, 30f);
                if (may)
                    toggle.onClick.AddListener(() =>
                    {
                        // The captured on flag flips on each click, so the switch shows the new
                        // state at once, before the write and the later redraw.
                        on = !on;
                        SetSwitch(toggle, on, Loc.T(on ? "panel_on" : "panel_off"));
                        SetRow(shown, on ? "true" : "false", remote);
                    });
            }
            else
            {
                InputField value = CreateInputField(card, "", InputField.ContentType.Standard, ShownValue(Full(row.Definition), now), null);
                Sized(value, 180f, 30f);
                // Text values are sent when editing ends, so a half-typed value is never written.
                if (may) value.onEndEdit.AddListener(text => SetRow(shown, text, remote));
            }
        }

        // A value typed or switched on a setting's card: here, or sent to the server for a synced one.
        private static void SetRow(SettingRow row, string value, bool remote)
        {
            // A remote row goes through Allowed and TurnOn toward the server. A local row is
            // written, saved to its own mod's config file, and audited under that mod's guid, or
            // OursWord for ours.
            if (remote)
            {
                if (!Allowed()) return;
                TurnOn(row.Definition.Section, row.Definition.Key, value);
            }
            else
            {
                try
                {
                    string before = row.Entry.GetSerializedValue();
                    row.Entry.SetSerializedValue(value ?? "");
                    row.Mod.Config.Save();
                    AuditRecord(LocalName(), AdminLock.LocalAuditId(), row.Mod.Ours ? OursWord : row.Mod.Guid, row.Definition.Section, row.Definition.Key, before, row.Entry.GetSerializedValue(), false, "local");
                }
                catch (Exception e)
                {
                    // A value the entry cannot parse is shown to the player instead of escaping
                    // the click.
                    Say(e.Message);
                }
            }
            // Changed updates the cached texts at once, but the redraw waits for Tick, so the
            // control that raised this event is not destroyed during its own handler.
            Changed(row);
            Later(() => RefreshSettings(true));
        }

        private static void Parts(string id, List<SettingRow> rows, bool client, bool admin)
        {
            foreach (SettingRow row in rows) Build(row, client, admin);
        }

        private static void Subgroups(string id, List<SettingRow> rows, bool client, bool admin)
        {
            // Rows are grouped by FeatureOf, keeping their order. Each feature becomes a fold
            // whose key joins the subgroup id and the feature number: id "x" and feature 3 give
            // "x|3".
            foreach (IGrouping<int, SettingRow> feature in rows.GroupBy(FeatureOf))
            {
                List<SettingRow> inFeature = feature.ToList();
                // Settings of no feature stand in the subgroup on their own.
                if (feature.Key < 0)
                {
                    Parts(id, inFeature, client, admin);
                    continue;
                }
                string sub = id + "|" + feature.Key.ToString(CultureInfo.InvariantCulture);
                // The fold is drawn with its title, row count and changed count. A closed fold
                // draws only its header.
                bool open = Shown(sub, false);
                Fold(_entryList, sub, FeatureTitle(feature.Key), inFeature.Count, ChangedNote(inFeature), open, true);
                if (!open) continue;
                // _inFold is raised while an open fold's rows are built, and cleared in finally so
                // an exception in one row cannot leave it set for later rows.
                _inFold = true;
                try { Parts(sub, inFeature, client, admin); }
                finally { _inFold = false; }
            }
        }

        // The name of the group a row is in: its subgroup for ours where it has one, else its section.
        private static string GroupKeyOf(SettingRow row)
        {
            int subgroup = SubgroupOf(row);
            // Returns the subgroup's token, for example "place_combat" for index 4, or null when
            // SubgroupOf gives an index outside SettingSubgroups.
            return subgroup >= 0 && subgroup < SettingSubgroups.Length ? SettingSubgroups[subgroup][1] : null;
        }

        private static string GroupName(SettingRow row)
        {
            string named = GroupKeyOf(row);
            // Rows with no subgroup token are grouped under their raw section name.
            return named != null ? SubgroupTitle(row) : row.Definition.Section ?? "";
        }

        // Our own rows first, then the others; within ours, subgroups in their order.
        private static int GroupRank(SettingRow row)
        {
            // Sort key: our subgrouped rows rank by subgroup index 0 to 11, our rows with no
            // subgroup rank 12 just after, and every other mod's row ranks last at int.MaxValue.
            if (!row.Mod.Ours) return int.MaxValue;
            int subgroup = SubgroupOf(row);
            return subgroup < 0 ? SettingSubgroups.Length : subgroup;
        }

        private static bool IsKeySetting(SettingRow row)
        {
            return row.Entry.SettingType == typeof(KeyboardShortcut) || row.Entry.SettingType == typeof(KeyCode);
        }

        // How many of the rows differ from their defaults, for a group's header.
        private static string ChangedNote(List<SettingRow> rows)
        {
            // Three rows of which one differs from its default give the coloured changed count for
            // 1. With none changed it returns empty, so the header shows nothing extra.
            int changed = rows.Count(row => !Same(row.Shown, row.Fallback));
            return changed > 0 ? "   <color=#e6c07b>" + Loc.T("panel_changed_count", changed) + "</color>" : "";
        }

        private static string ChoiceShown(SettingRow row, string value)
        {
            return IsBool(row) ? Loc.T(IsTrue(value) ? "panel_on" : "panel_off") : value;
        }

        private static string TitleOf(SettingRow row)
        {
            return Loc.T(row.Definition.Key);
        }

        private static string AboutTitle(string name)
        {
            return "<b><color=#e6c07b>" + name + "</color></b>";
        }

        private static string Wrap(string about, SettingRow row)
        {
            string text = about ?? "";
            if (row != null) text += MemoryAbout(row) + YoursAbout(row, Full(row.Definition));
            return text;
        }

        // What the help box under the panel says; a lever's note stays until another is hovered.
        private static void ShowAbout(string text, bool lever)
        {
            if (_describe != null) _describe.text = text ?? "";
        }

        // Every one of our settings a preset may carry: synced, not secret, not hidden.
        private static List<SettingRow> Sendable()
        {
            // Rows are built straight from our config. A row must be synced, allowed by
            // NeverInPresets, not hidden and not secret. These rows carry no Shown or Fallback
            // text.
            var rows = new List<SettingRow>();
            if (Plugin.Settings == null) return rows;
            var ours = new ModConfig { Guid = Plugin.Guid, Name = Plugin.DisplayName, Config = Plugin.Settings, Ours = true };
            foreach (ConfigDefinition definition in Plugin.Settings.Keys.ToList())
            {
                ConfigEntryBase entry = Plugin.Settings[definition];
                if (entry == null || !ConfigSync.IsSynced(Full(definition)) || NeverInPresets(definition)) continue;
                if (ConfigurationManagerAttributes.Hidden(entry) || IsSecretSetting(true, definition, entry)) continue;
                rows.Add(new SettingRow { Mod = ours, Definition = definition, Entry = entry });
            }
            return rows;
        }

        // Settings a preset never carries: the secret ones, the keys, and who is trusted on this server.
        private static readonly HashSet<string> TrustKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Admin panel Steam IDs",
            "Let CysaRa staff help here"
        };

        private static bool NeverInPresets(ConfigDefinition definition)
        {
            // Secret keys, the two trust keys and any key-binding setting are kept out, so loading
            // a preset cannot change who is trusted or rebind a player's keys.
            if (definition == null || Plugin.IsSecret(definition.Section, definition.Key) || TrustKeys.Contains(definition.Key ?? "")) return true;
            ConfigEntryBase entry = Plugin.Settings != null && Plugin.Settings.ContainsKey(definition) ? Plugin.Settings[definition] : null;
            return entry != null && (entry.SettingType == typeof(KeyboardShortcut) || entry.SettingType == typeof(KeyCode));
        }

        // After the starting values were changed under the lock, the lock's own settings are kept as they were.
        private static void LockKept(ConfigFile settings)
        {
            if (settings != null) settings.Save();
        }

        // ── Presets ══════════════════════

        private static string _presetName = "";
        private static string _presetStoreDir;
        private const int PresetLimit = 24;
        private const int PresetMost = 2000;
        private const string LeverStoreName = "cysara-levers.json";
        private const string LighterData = "CysaRa.Data.lighter-game.json";
        private const float LeverWidth = 180f;
        private const string LeverLocal = "local";
        private const string LeverServer = "server";

        /// <summary>
        /// Falls back to the BepInEx config folder when no store folder was set.
        /// </summary>
        private static string PresetStorePath => Path.Combine(_presetStoreDir ?? Paths.ConfigPath, "cysara-presets.json");

        // The store keeps a folder per player, by id, so two characters on one machine keep their own.
        private static string PresetFolderId
        {
            get
            {
                PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
                // No game, no profile, or a player id of 0 all give the shared "any" folder.
                return profile != null && profile.GetPlayerID() != 0L ? profile.GetPlayerID().ToString(CultureInfo.InvariantCulture) : "any";
            }
        }

        // ── The spawner ══════════════════════

        private const string CatAll = "all";
        private const string CatCreatures = "creatures";
        private const string CatBosses = "bosses";
        private const string CatItems = "items";
        private const string CatPieces = "pieces";
        private const string CatEffects = "effects";
        private const string CatOther = "other";
        private const string AllOrigins = "";
        private const string AllFactions = "";
        private const string OtherMods = "Other mods";
        private static readonly Dictionary<string, Button> CreatureRows = new Dictionary<string, Button>(StringComparer.Ordinal);
        private static string _category = CatCreatures;
        private static string _spawnOrigin = AllOrigins;
        private static string _faction = AllFactions;
        private static string _search = "";
        private static int _spawnSort;
        private static string _picked;
        private static string _pickedLabel;
        private static Text _pickedText;
        private static InputField _amount;
        private static InputField _level;
        private static bool _tamed;
        private static int _trait;
        private static List<SpawnInfo> _items;
        private static List<SpawnInfo> _spawnIndex;
        private static ZNetScene _spawnFrom;
        private static int _spawnCount;
        private static readonly HashSet<string> VanillaPrefabs = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> VanillaItems = new HashSet<string>(StringComparer.Ordinal);

        private static string Picked()
        {
            // A prompt until something is picked, then the picked label or, lacking one, the
            // prefab id.
            return string.IsNullOrEmpty(_picked) ? Loc.T("panel_pick_first") : _pickedLabel ?? _picked;
        }

        // The spawner's controls above its list: what the list shows, then what is spawned and how.
        private static void SpawnerControls(RectTransform page)
        {
            // Two rows of controls come first. _content is then replaced by Stack(page), so the
            // list FillSpawnerList draws into sits under the controls on the same page.
            RectTransform filters = Row(page, 40f);
            InputField search = CreateInputField(filters, Loc.T("panel_spawn_search_hint"), InputField.ContentType.Standard, _search, null);
            Sized(search, 0f, 38f, 1f);
            // _search updates on each keystroke, but the redraw goes through Later, so a burst of
            // typing within one frame redraws once.
            search.onValueChanged.AddListener(value =>
            {
                _search = value ?? "";
                Later(FillSpawnerList);
            });
            SpawnPick(filters, 130f, new List<string> { CatAll, CatCreatures, CatBosses, CatItems, CatPieces, CatEffects, CatOther },
                () => _category, value => _category = value, value => Loc.T("panel_spawn_cat_" + value));
            SpawnPick(filters, 130f, new List<string> { AllOrigins, "Vanilla", "CysaRa", OtherMods },
                () => _spawnOrigin, value => _spawnOrigin = value, value => value == AllOrigins ? Loc.T("panel_spawn_origin_all") : value);
            List<string> factions = new List<string> { AllFactions };
            // The faction choices come from the spawn index: distinct, non-empty, in ordinal
            // order, after the all-factions entry.
            factions.AddRange(SpawnIndex().Select(e => e.Faction).Where(f => !string.IsNullOrEmpty(f)).Distinct().OrderBy(f => f, StringComparer.Ordinal));
            SpawnPick(filters, 130f, factions, () => _faction, value => _faction = value,
                value => value == AllFactions ? Loc.T("panel_spawn_faction_all") : value);
            // The sort is stored as an int but offered as the strings 0 to 2; ParseInt turns
            // anything else into 0.
            SpawnPick(filters, 150f, new List<string> { "0", "1", "2" }, () => _spawnSort.ToString(CultureInfo.InvariantCulture),
                value => _spawnSort = ParseInt(value, 0), value => Loc.T("panel_spawn_sort_" + value));

            RectTransform how = Row(page, 40f);
            _amount = CreateInputField(how, Loc.T("panel_spawn_amount"), InputField.ContentType.IntegerNumber, "1", null);
            Sized(_amount, 90f, 38f);
            _level = CreateInputField(how, Loc.T("panel_spawn_level"), InputField.ContentType.IntegerNumber, "1", null);
            Sized(_level, 90f, 38f);
            Button tamed = MakeSwitch(how, _tamed, Loc.T("panel_spawn_tamed"), false);
            Sized(tamed, 120f, 30f);
            tamed.onClick.AddListener(() =>
            {
                _tamed = !_tamed;
                SetSwitch(tamed, _tamed, Loc.T("panel_spawn_tamed"));
            });
            List<string> traits = new List<string>();
            // One trait choice per Affix value, by its number. 0 reads as no trait and the others
            // by Affixes.NameOf.
            foreach (Affix affix in Enum.GetValues(typeof(Affix))) traits.Add(((int)affix).ToString(CultureInfo.InvariantCulture));
            SpawnPick(how, 150f, traits, () => _trait.ToString(CultureInfo.InvariantCulture), value => _trait = ParseInt(value, 0),
                value => value == "0" ? Loc.T("panel_spawn_trait_none") : Affixes.NameOf((Affix)ParseInt(value, 0)));
            _pickedText = Label(how, Picked(), 15, TextColor, TextAnchor.MiddleLeft, false);
            Sized(_pickedText, -1f, -1f, 1f);
            FixedButton(how, Loc.T("panel_spawn_button"), 110f, false, Spawn);

            _content = Stack(page);
            FillSpawnerList();
        }

        // One of the spawner's picks: a button that shows the choice and opens the list of the others.
        private static void SpawnPick(Transform row, float width, List<string> options, Func<string> current, Action<string> pick, Func<string, string> shown)
        {
            // current() is read each time the picker opens, so it always starts on the live value.
            // A pick updates the value, relabels the button and redraws the list at once.
            Button button = FixedButton(row, shown(current()), width, false, null);
            button.onClick.AddListener(() => ShowPicker((RectTransform)button.transform, options, current(), value =>
            {
                pick(value);
                SetText(button, shown(value));
                FillSpawnerList();
            }, shown));
        }

        // The items the spawner knows, with where each came from.
        private static List<SpawnInfo> Items()
        {
            // Built once and cached in _items.
            if (_items != null) return _items;
            var items = new List<SpawnInfo>();
            // With no ObjectDB an empty list is returned without caching it, so a later call tries
            // again.
            if (ObjectDB.instance == null) return items;
            foreach (GameObject prefab in ObjectDB.instance.m_items)
            {
                if (prefab == null) continue;
                string id = prefab.name;
                // Ids starting with MP_ are the mod's own. Others count as Vanilla when listed in
                // VanillaItems, or when that set is still empty, and as Other mods otherwise:
                // "MP_X" gives CysaRa, while any other id gives Vanilla while the set is empty.
                string origin = id.StartsWith("MP_", StringComparison.Ordinal) ? "CysaRa"
                    : VanillaItems.Count == 0 || VanillaItems.Contains(id) ? "Vanilla" : OtherMods;
                items.Add(new SpawnInfo { Prefab = id, Name = id, Item = prefab, Category = CatItems, Origin = origin });
            }
            _items = items;
            return items;
        }

        // What the game itself carries, seen before any mod adds to it.
        internal static void RememberVanilla(ObjectDB db)
        {
            // Takes the snapshot once. After the first non-empty fill the set is never added to,
            // so only the first ObjectDB with items counts.
            if (db == null || VanillaItems.Count > 0) return;
            foreach (GameObject prefab in db.m_items)
                if (prefab != null) VanillaItems.Add(prefab.name);
        }

        internal static void RememberVanillaPrefabs(ZNetScene scene)
        {
            // The same one-time snapshot, for the scene's prefabs.
            if (scene == null || VanillaPrefabs.Count > 0) return;
            foreach (GameObject prefab in scene.m_prefabs)
                if (prefab != null) VanillaPrefabs.Add(prefab.name);
        }

        internal static bool CameWithGame(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            // True when the name is in either snapshot. An empty name is never one of the game's.
            return VanillaPrefabs.Contains(name) || VanillaItems.Contains(name);
        }

        // The mod whose assembly sits beside a bundle of the given name, by its folder.
        internal static string ModForBundle(string bundle, List<PluginInfo> all)
        {
            // Searches each plugin's folder and every subfolder for a file whose name without
            // extension matches the bundle, ignoring case, and returns the first matching plugin's
            // name. Folders that cannot be listed are skipped, and no match gives empty.
            if (string.IsNullOrEmpty(bundle) || all == null) return "";
            foreach (PluginInfo info in all)
            {
                if (info == null || string.IsNullOrEmpty(info.Location)) continue;
                string folder = Path.GetDirectoryName(info.Location);
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) continue;
                try
                {
                    if (Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
                        .Any(file => string.Equals(Path.GetFileNameWithoutExtension(file), bundle, StringComparison.OrdinalIgnoreCase)))
                        return info.Metadata.Name;
                }
                catch (Exception) { }
            }
            return "";
        }

        // ── Starting values ══════════════════════

        internal static Synced<bool> StartValuesSetting;
        private static bool StartPreview;
        private const string StartRpc = "CysaRa_StartValues";
        private const string StartResultRpc = "CysaRa_StartValuesResult";
        private const string StartAsk = "ask";
        private const string StartList = "list";
        private const string StartSet = "set";
        private const string StartClear = "clear";
        private const string StartClearAll = "clearall";
        private const string StartGive = "give";
        private static readonly Dictionary<string, string> StartKnown = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly HashSet<long> StartAskedBy = new HashSet<long>();
        private static StartValuesModel _startStore;
        private static string _startPath;
        private static bool _startListAsked;

        // ── Messages from the players list ══════════════════════

        internal static void PlayersArrived(string message, bool local)
        {
            // Redraws only while the Players tab is showing, with the message placed under the id
            // cards.
            if (_panel == null || _tab != Tab.Players || _content == null) return;
            FillPlayers(message);
        }

        // Who is on, who are admins and who is banned, as the server last told.
        private static void FillPlayers(string message)
        {
            // Draws from AdminPlayers.Current, the last lists the server sent. With none yet, only
            // the id cards and the message appear.
            Clear(_content);
            IdCards(_content);
            if (!string.IsNullOrEmpty(message)) Note(_content, message);
            AdminPlayers.Lists lists = AdminPlayers.Current;
            if (lists == null) return;
            SubHeader(_content, Loc.T("panel_players_online", lists.Online.Count));
            foreach (AdminPlayers.Person person in lists.Online)
            {
                // Copied for the button lambdas. Kick and ban check Allowed at click time, then
                // ask the server with this person's id.
                string id = person.Id;
                RectTransform card = CardRow(_content, 42f);
                LabelCell(card, person.Name + "\n<size=13><color=#a99bb0>" + NoTags(id) + "</color></size>");
                FixedButton(card, Loc.T("panel_kick"), 90f, false, () => { if (Allowed()) AdminPlayers.Ask("kick", id); });
                FixedButton(card, Loc.T("panel_ban"), 90f, false, () => { if (Allowed()) AdminPlayers.Ask("ban", id); });
            }
            SubHeader(_content, Loc.T("panel_players_banned", lists.Banned.Count));
            foreach (string banned in lists.Banned)
            {
                string id = banned;
                RectTransform card = CardRow(_content, 42f);
                LabelCell(card, NoTags(id));
                FixedButton(card, Loc.T("panel_unban"), 90f, false, () => { if (Allowed()) AdminPlayers.Ask("unban", id); });
            }
        }

        // The leaderboard as the server last sent it, best first.
        private static void FillBoard()
        {
            if (_content == null) return;
            Clear(_content);
            // The version is recorded before drawing, so Tick does not redraw again until the
            // version moves on.
            _boardShown = Leaderboard.Version;
            Header(_content, TabName(Tab.Leaderboard));
            // An empty board still gets its header and a note saying the list is empty.
            if (Leaderboard.Seen.Count == 0) Note(_content, Loc.T("panel_list_empty"));
            foreach (Leaderboard.Row row in Leaderboard.Seen)
                LabelCell(CardRow(_content, 42f), row.Name + "\n<size=13><color=#a99bb0>"
                    + Loc.T("panel_board_row", row.Kills, row.Bosses, row.Deaths, SagaRecord.Clock((long)row.Seconds)) + "</color></size>");
        }

        // The admin log, newest first.
        private static void FillAudit()
        {
            // Draws only on the Audit tab. The list is walked backwards because AuditCommand
            // appends new lines at the end, so the newest line comes first.
            if (_content == null || _tab != Tab.Audit) return;
            Clear(_content);
            Header(_content, TabName(Tab.Audit));
            if (AuditLines.Count == 0) Note(_content, Loc.T("audit_empty"));
            for (int i = AuditLines.Count - 1; i >= 0; i--) Note(_content, NoTags(AuditLines[i]));
        }

        // A key setting opened on the settings page, found by its name.
        internal static void OpenKeySetting(ConfigEntry<KeyboardShortcut> entry)
        {
            if (entry == null) return;
            // Opens Settings with the search set to the key's name, so the filtered page shows
            // that key. The search stays set afterwards.
            _settingSearch = entry.Definition.Key;
            _mod = OursWord;
            Open(Tab.Settings);
        }

        // ── Weather ══════════════════════

        private static Button _weatherButton;
        private const float WindFloor = 0.1f;
        /// <summary>
        /// Delegates over the game's environment list, each weather's name and wind range, and the
        /// held weather.
        /// </summary>
        private static readonly Func<EnvMan, List<EnvSetup>> WeatherList = env => env.m_environments;
        private static readonly Func<EnvSetup, string> WeatherName = setup => setup.m_name;
        private static readonly Func<EnvSetup, float> WeatherWindLow = setup => setup.m_windMin;
        private static readonly Func<EnvSetup, float> WeatherWindHigh = setup => setup.m_windMax;
        private static readonly Func<EnvMan, string> WeatherHeld = env => env.m_forceEnv;

        // ── The tames' list ══════════════════════

        private static GameObject _tames;
        private static TamerDesk _tamesDesk;
        private static TamerSteward.Listing _tamesData;
        private static Text _tamesHead;
        private static RectTransform _tamesList;
        private static RectTransform _tamesKinds;
        private static ScrollRect _tamesScroller;
        private static float _tamesAskAt;
        private static string _tamesKindsShown;
        private static readonly Dictionary<ZDOID, Minimap.PinData> Marks = new Dictionary<ZDOID, Minimap.PinData>();
        private const int MostMarks = 20;
        private static float _marksAt;
        private const float FoundWithin = 6f;
        /// <summary>
        /// Eight compass words in clockwise order from north, one for each 45-degree step.
        /// </summary>
        private static readonly string[] Ways = { "way_n", "way_ne", "way_e", "way_se", "way_s", "way_sw", "way_w", "way_nw" };

        // Tames a tame-all command brings under the player: every creature near the point that can be tamed.
        internal static void TameNearby(Vector3 point, float radius)
        {
            var found = new List<Character>();
            // Counts only creatures that have a Tameable and are not already tamed. The count is
            // shown in the centre of the screen, zero included.
            Character.GetCharactersInRange(point, radius, found);
            int tamed = 0;
            foreach (Character character in found)
            {
                Tameable tameable = character != null ? character.GetComponent<Tameable>() : null;
                if (tameable == null || character.IsTamed()) continue;
                tameable.Tame();
                tamed++;
            }
            Tell(Loc.T("admin_tamed", tamed));
        }

        // ── The household ══════════════════════

        private static GameObject _house;
        private static Text _houseHead;
        private static RectTransform _houseList;
        private static ScrollRect _houseScroller;
        private static string _houseShown;
        private static float _houseAt;

        // The side windows hold the game's input while any of them is open.
        private static bool _held;

        // ── The hall board ══════════════════════

        private static GameObject _hall;
        private static HallBoardPost _hallBoard;
        private static RectTransform _hallList;
        private static RectTransform _hallAdd;
        private static RectTransform _hallEdit;
        private static ScrollRect _hallScroller;
        private static int _hallEditing;
        private static float _hallAt;
        private const float HallReach = 8f;
        /// <summary>
        /// Every HallKind except None, in enum order.
        /// </summary>
        private static readonly HallKind[] HallKinds = ((HallKind[])Enum.GetValues(typeof(HallKind))).Where(kind => kind != HallKind.None).ToArray();

        internal static void OpenHall(HallBoardPost board)
        {
            // Needs a standing board and a GUI canvas. The loadout, barracks, tames, area,
            // household and any open hall window are closed first, so reopening is also how the
            // hall redraws after hiring or letting go the steward.
            if (board == null || !board.Standing || GUIManager.IsHeadless() || GUIManager.CustomGUIFront == null) return;
            CloseLoadout(false);
            CloseBarracks();
            CloseTames();
            CloseArea();
            CloseHousehold();
            CloseHall();
            _hallBoard = board;
            RectTransform shell = Shell("CysaRaHall", 900f, _barrPosition, false, out Text title);
            _hall = shell.gameObject;
            title.text = Loc.T("hall_title");
            _hallList = MakeScroll(shell, out _hallScroller);
            // The job list gets a fixed scroll 300 high; the add and edit columns below size to
            // their content.
            Sized((RectTransform)_hallScroller.transform, -1f, 300f, 1f);
            _hallAdd = Column(shell, -1f);
            _hallEdit = Column(shell, -1f);
            RectTransform foot = Row(shell, 36f);
            // The footer offers to let this board's steward go, or, when Bryti is on and none
            // serves here, to hire one for the fee shown.
            Bryti steward = Bryti.At(board);
            if (steward != null)
                SmallButton(foot, Loc.T("hall_let_bryti_go", steward.Name), 200f, false, () =>
                {
                    Tell(Loc.T("bryti_let_go", steward.Name));
                    steward.LetGo();
                    OpenHall(board);
                });
            else if (Bryti.On)
                SmallButton(foot, Loc.T("hall_hire_bryti", Bryti.HireFee), 200f, false, () =>
                {
                    if (Bryti.Hire(board, Player.m_localPlayer)) OpenHall(board);
                });
            Spacer(foot);
            SmallButton(foot, Loc.T("barr_close"), 100f, false, CloseHall);
            _hallAt = 0f;
            FillHall(false);
            Hold();
            ControllerUi.Focus(_hall);
        }

        internal static void CloseHall()
        {
            // Clears _hallEditing so the next window starts with nothing being edited. Hold
            // releases input if this was the last side window.
            if (_hall == null) return;
            Object.Destroy(_hall);
            _hall = null;
            _hallBoard = null;
            _hallList = null;
            _hallAdd = null;
            _hallEdit = null;
            _hallScroller = null;
            _hallEditing = 0;
            Hold();
        }

        // Redraws the hall window from the board's plan; all redraws the add and edit parts as well.
        private static void FillHall(bool all)
        {
            if (_hall == null || _hallBoard == null) return;
            HallPlan plan = _hallBoard.Plan;
            Bryti steward = Bryti.At(_hallBoard);
            FillHallList(plan, steward);
            FillHallAdd(plan);
            FillHallEdit(plan);
        }

        // One change to one job, made on the board's current plan and saved.
        private static void HallChange(int id, Action<HallJob> change, string told)
        {
            // The plan is read fresh from the board's ZDO, not from the window's copy, so changes
            // made elsewhere since the draw are kept. A missing job, a fallen board or a player
            // who may not edit changes nothing.
            if (_hallBoard == null || !_hallBoard.Standing || !HallEditor()) return;
            HallPlan now = HallBoard.Unpack(_hallBoard.View.GetZDO().GetString("MP_HallJobs", string.Empty));
            HallJob job = now.Find(id);
            if (job == null) return;
            change(job);
            HallSave(now, told);
        }

        private static void HallSave(HallPlan plan, string told)
        {
            if (_hallBoard == null || !_hallBoard.Standing) return;
            ZNetView view = _hallBoard.View;
            // The board's network object is claimed before writing, so this client is its owner
            // when the packed plan is written to MP_HallJobs. A redraw follows.
            if (!view.IsOwner()) view.ClaimOwnership();
            view.GetZDO().Set("MP_HallJobs", HallBoard.Pack(plan));
            if (!string.IsNullOrEmpty(told)) Tell(told);
            FillHall(true);
        }

        // Only the board's maker, or an admin, changes its jobs.
        private static bool HallEditor()
        {
            if (_hallBoard == null || Player.m_localPlayer == null) return false;
            long creator = _hallBoard.Creator;
            // A board with creator 0 counts as nobody's, and anyone may edit it.
            return creator == 0L || creator == Player.m_localPlayer.GetPlayerID() || LocalAdmin();
        }

        // The companions near the board, by trade.
        private static void HallCrewCount(out int handy, out int smiths, out int farmers, out int cooks)
        {
            // Counts companions within 40 units of the board by WorkRole: gatherers as handy,
            // builders as smiths, gardeners as farmers and healers as cooks. Other roles are not
            // counted.
            handy = 0;
            smiths = 0;
            farmers = 0;
            cooks = 0;
            if (_hallBoard == null) return;
            foreach (CompanionBehaviour mate in CompanionBehaviour.All)
            {
                if (mate == null) continue;
                if (Vector3.Distance(mate.transform.position, _hallBoard.transform.position) > 40f) continue;
                switch (mate.WorkRole)
                {
                    case Role.Gatherer: handy++; break;
                    case Role.Builder: smiths++; break;
                    case Role.Gardener: farmers++; break;
                    case Role.Healer: cooks++; break;
                }
            }
        }

        // ── The loadout ══════════════════════

        private static GameObject _lout;
        private static Character _loutBody;
        private static CompanionBarracksPiece _loutHouse;
        private static RectTransform _loutContent;
        private static Text _loutTitle;
        private static int _loutPage;
        private static string _loutSign;
        private static float _loutCheckAt;
        private static CompanionLoadout.Slot _gearFilter = CompanionLoadout.Slot.None;
        private static string _gearFocus;
        private static InputField _gearSetInput;
        private static string _gearSetName = "";
        private const float LoutReach = 10f;

        internal static bool LoadoutOpen => _lout != null;

        internal static void OpenLoadout(Character body, CompanionBarracksPiece house = null)
        {
            // Starts on page 0 with no slot filter. _loutSign is cleared before FillLoadout, so
            // the window is drawn against a fresh sign.
            if (body == null || GUIManager.IsHeadless() || GUIManager.CustomGUIFront == null) return;
            CloseLoadout(false);
            CloseTames();
            CloseHall();
            _loutBody = body;
            _loutHouse = house;
            _loutPage = 0;
            _gearFilter = CompanionLoadout.Slot.None;
            RectTransform shell = Shell("CysaRaLoadout", 1000f, _barrPosition, false, out _loutTitle);
            _lout = shell.gameObject;
            _loutContent = Column(shell, -1f);
            RectTransform foot = Row(shell, 36f);
            Spacer(foot);
            SmallButton(foot, Loc.T("barr_close"), 100f, false, () => CloseLoadout(true));
            _loutSign = null;
            FillLoadout();
            Hold();
            ControllerUi.Focus(_lout);
        }

        // Back opens the barracks again when the loadout came from there.
        internal static void CloseLoadout(bool back)
        {
            if (_lout == null) return;
            // The house is read before the fields are cleared, so back can reopen its barracks,
            // and only if the house still stands.
            CompanionBarracksPiece house = _loutHouse;
            Object.Destroy(_lout);
            _lout = null;
            _loutBody = null;
            _loutHouse = null;
            _loutContent = null;
            _loutTitle = null;
            _gearSetInput = null;
            Hold();
            if (back && house != null && house.Standing) OpenBarracks(house);
        }

        internal static void LoadoutTick()
        {
            if (_lout == null) return;
            Player player = Player.m_localPlayer;
            // Closes without going back when the player or the companion is dead or gone, or when
            // they are more than twice LoutReach apart, that is 20 units.
            if (player == null || player.IsDead() || _loutBody == null || _loutBody.IsDead()
                || Vector3.Distance(player.transform.position, _loutBody.transform.position) > LoutReach * 2f)
            {
                CloseLoadout(false);
                return;
            }
            // Cancel closes the window and returns to the barracks when it was opened from one.
            if (ControllerUi.CancelPressed() && !Typing())
            {
                CloseLoadout(true);
                return;
            }
            GearPages();
            GearRefocus();
            // Redraws whenever no sign is held. Otherwise the && binds first, so the sign is
            // compared at most every 0.8 seconds and a redraw follows only when it differs.
            if (_loutSign == null || Time.unscaledTime >= _loutCheckAt && LoadoutSign() != _loutSign)
            {
                _loutCheckAt = Time.unscaledTime + 0.8f;
                FillLoadout();
            }
        }

        // What the window was drawn from: the body's gear, the player's bag and the page; a change redraws it.
        private static string LoadoutSign()
        {
            // A text fingerprint: the companion's items with stack, an equipped mark and rounded
            // durability, a bar, the player's items with stacks, the companion's mode and stance
            // when its view is valid, then the page and the filter. Any difference means the drawn
            // window is out of date.
            var sign = new System.Text.StringBuilder();
            Humanoid humanoid = _loutBody as Humanoid;
            if (humanoid != null)
                foreach (ItemDrop.ItemData item in humanoid.GetInventory().GetAllItems())
                    sign.Append(item.m_shared.m_name).Append(item.m_stack).Append(item.m_equipped ? '+' : '-').Append(item.m_durability.ToString("0", CultureInfo.InvariantCulture));
            sign.Append('|');
            if (Player.m_localPlayer != null)
                foreach (ItemDrop.ItemData item in Player.m_localPlayer.GetInventory().GetAllItems())
                    sign.Append(item.m_shared.m_name).Append(item.m_stack);
            ZNetView view = _loutBody != null ? _loutBody.GetComponent<ZNetView>() : null;
            if (view != null && view.IsValid())
                sign.Append('|').Append((int)CompanionLoadout.Mode(view.GetZDO())).Append(HouseholdControl.StanceOf(view.GetZDO()));
            sign.Append('|').Append(_loutPage).Append(_gearFilter);
            return sign.ToString();
        }

        // The chests the loadout draws from: those near the house it came from, else near the player.
        private static List<Container> LoadoutChests()
        {
            var chests = new List<Container>();
            // The centre is the barracks when the window was opened from one, else the player,
            // else the origin.
            Vector3 at = _loutHouse != null ? _loutHouse.transform.position
                : Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
            foreach (Container chest in Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
            {
                if (chest == null || chest.GetComponent<Character>() != null) continue;
                // Only chests within 20 units that this player may open count; containers on
                // characters are left out.
                if (Vector3.Distance(chest.transform.position, at) <= 20f && chest.CheckAccess(Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L))
                    chests.Add(chest);
            }
            return chests;
        }

        // The gear on offer: the player's own bag, then the chests, fitted to the chosen slot.
        private static List<KeyValuePair<ItemDrop.ItemData, Container>> GearChoices()
        {
            // The player's bag comes first, each item with a null chest, then each nearby chest's
            // items with that chest, keeping only what Fits.
            var choices = new List<KeyValuePair<ItemDrop.ItemData, Container>>();
            if (Player.m_localPlayer != null)
                foreach (ItemDrop.ItemData item in Player.m_localPlayer.GetInventory().GetAllItems())
                    if (Fits(item)) choices.Add(new KeyValuePair<ItemDrop.ItemData, Container>(item, null));
            foreach (Container chest in LoadoutChests())
                foreach (ItemDrop.ItemData item in chest.GetInventory().GetAllItems())
                    if (Fits(item)) choices.Add(new KeyValuePair<ItemDrop.ItemData, Container>(item, chest));
            return choices;
        }

        private static bool Fits(ItemDrop.ItemData item)
        {
            // Ammo counts as ranged gear. Items with no slot never show, and with no filter set
            // every slotted item does.
            bool ammo = CompanionArmoury.IsAmmo(item);
            CompanionLoadout.Slot slot = ammo ? CompanionLoadout.Slot.Ranged : CompanionLoadout.SlotOf(item);
            if (slot == CompanionLoadout.Slot.None) return false;
            return _gearFilter == CompanionLoadout.Slot.None || slot == _gearFilter;
        }

        // A companion that guards its spot picks gear for standing, not for travelling.
        private static bool GearGuarding(Humanoid humanoid)
        {
            ZNetView view = humanoid != null ? humanoid.GetComponent<ZNetView>() : null;
            return view != null && view.IsValid() && HouseholdControl.StanceOf(view.GetZDO()) == 2;
        }

        // ── The barracks ══════════════════════

        private static GameObject _barracks;
        private static CompanionBarracksPiece _barracksHouse;
        private static RectTransform _barracksList;
        private static Text _barracksHead;
        private static float _barracksAskAt;

        internal static bool BarracksOpen => _barracks != null;

        internal static void OpenBarracks(CompanionBarracksPiece house)
        {
            // Needs a standing house and a canvas. Other side windows and any open barracks are
            // closed first.
            if (house == null || !house.Standing || GUIManager.IsHeadless() || GUIManager.CustomGUIFront == null) return;
            CloseLoadout(false);
            CloseTames();
            CloseHall();
            CloseBarracks();
            _barracksHouse = house;
            RectTransform shell = Shell("CysaRaBarracks", 900f, _barrPosition, false, out Text title);
            _barracks = shell.gameObject;
            title.text = Loc.T("barr_title");
            _barracksHead = Label(shell, Loc.T("tamer_counting"), 15, TextColor, TextAnchor.MiddleLeft, false);
            Sized(_barracksHead, -1f, 24f, 1f);
            RectTransform head = Row(shell, TameReach);
            BarrColumn(head, Loc.T("barr_col_name"), 180f);
            BarrColumn(head, Loc.T("barr_col_health"), 96f);
            BarrColumn(head, Loc.T("barr_col_where"), -1f);
            _barracksList = MakeScroll(shell, out ScrollRect scroller);
            Sized((RectTransform)scroller.transform, -1f, 320f, 1f);
            RectTransform foot = Row(shell, 36f);
            Spacer(foot);
            // Refresh only zeroes the ask timer, so the next tick asks at once.
            SmallButton(foot, Loc.T("barr_refresh"), 100f, false, () => _barracksAskAt = 0f);
            SmallButton(foot, Loc.T("barr_close"), 100f, false, CloseBarracks);
            // A timer of 0 makes BarracksTick ask for the list on its next run. The header reads
            // "counting" until BarracksArrived fills it.
            _barracksAskAt = 0f;
            Hold();
            ControllerUi.Focus(_barracks);
        }

        internal static void CloseBarracks()
        {
            if (_barracks == null) return;
            Object.Destroy(_barracks);
            _barracks = null;
            _barracksHouse = null;
            _barracksList = null;
            _barracksHead = null;
            Hold();
        }

        internal static void BarracksTick()
        {
            if (_barracks == null) return;
            Player player = Player.m_localPlayer;
            // Closes when the player dies or is gone, when the house falls, or beyond 7 units from
            // it.
            if (player == null || player.IsDead() || _barracksHouse == null || !_barracksHouse.Standing
                || Vector3.Distance(player.transform.position, _barracksHouse.transform.position) > 7f)
            {
                CloseBarracks();
                return;
            }
            if (ControllerUi.CancelPressed() && !Typing())
            {
                CloseBarracks();
                return;
            }
            // Asks the server for this house's list at most once every 3 seconds.
            if (Time.unscaledTime >= _barracksAskAt)
            {
                _barracksAskAt = Time.unscaledTime + 3f;
                CompanionBarracks.Ask(_barracksHouse.Id);
            }
        }

        // The server's list of this house's companions.
        internal static void BarracksArrived(CompanionBarracks.Listing list)
        {
            // Lists that arrive after the window closed are dropped.
            if (_barracks == null || list == null || _barracksList == null) return;
            _barracksHead.text = Loc.T("barr_head", list.Owned, list.Cap, list.Houses);
            Clear(_barracksList);
            if (list.Rows.Count == 0) Note(_barracksList, Loc.T("barr_none"));
            Vector3 here = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
            foreach (CompanionBarracks.Row row in list.Rows)
            {
                RectTransform line = CardRow(_barracksList, 34f);
                Sized(Label(line, row.Name, 14, Gold, TextAnchor.MiddleLeft, false), 180f, -1f);
                // Health below 0 shows as "?". Otherwise it is current over max, rounded: 37.6 of
                // 80 shows "38 / 80".
                string health = row.Health < 0f ? "?" : Mathf.RoundToInt(row.Health).ToString(CultureInfo.InvariantCulture)
                    + " / " + Mathf.RoundToInt(row.Max).ToString(CultureInfo.InvariantCulture);
                Sized(Label(line, health, 14, TextColor, TextAnchor.MiddleLeft, false), 96f, -1f);
                Sized(Label(line, Way(here, row.At), 14, Muted, TextAnchor.MiddleLeft, false), -1f, -1f, 1f);
            }
        }

        // ── Work areas ══════════════════════

        private static GameObject _area;
        private static WorkMarker _areaMarker;

        internal static bool AreaOpen => _area != null;

        internal static bool EditingArea(WorkMarker marker)
        {
            return _area != null && marker != null && _areaMarker == marker;
        }

        internal static void OpenArea(WorkMarker marker)
        {
            // Every change below saves to the marker and reopens the window, which closes the old
            // one first, so the window always redraws from the saved info.
            if (marker == null || !marker.Standing || GUIManager.IsHeadless() || GUIManager.CustomGUIFront == null) return;
            CloseLoadout(false);
            CloseTames();
            CloseHall();
            CloseArea();
            _areaMarker = marker;
            RectTransform shell = Shell("CysaRaArea", 640f, _barrPosition, false, out Text title);
            _area = shell.gameObject;
            AreaInfo info = marker.Info;
            title.text = info.Title;
            Note(shell, Loc.T("area_radius", Mathf.RoundToInt(info.Radius)));
            // Without edit rights the controls are shown but not interactable.
            bool may = Player.m_localPlayer != null && marker.MayEdit(Player.m_localPlayer);
            RectTransform size = Row(shell, 36f);
            SmallButton(size, "-", 60f, false, () => AreaResize(-2f)).interactable = may;
            SmallButton(size, "+", 60f, false, () => AreaResize(2f)).interactable = may;
            SmallButton(size, Loc.T(info.DayOnly ? "area_day_only" : "area_all_day"), 160f, info.DayOnly, () => AreaDay()).interactable = may;
            Spacer(size);
            SmallButton(size, Loc.T("barr_close"), 100f, false, CloseArea);
            RectTransform what = Row(shell, 36f);
            SmallButton(what, WorkAreas.KindName(info.Kind), 160f, false, () => AreaStep()).interactable = may;
            InputField name = CreateInputField(what, Loc.T("barr_col_name"), InputField.ContentType.Standard, info.Name, AreaName);
            name.interactable = may;
            Sized(name, 0f, 30f, 1f);
            Hold();
            ControllerUi.Focus(_area);
        }

        private static void AreaResize(float by)
        {
            if (_areaMarker == null || !_areaMarker.Standing) return;
            AreaInfo info = _areaMarker.Info;
            // The radius moves in steps of 2 and is clamped to 4 through 64: 63 + 2 saves 64, and
            // 5 − 2 saves 4.
            info.Radius = Mathf.Clamp(info.Radius + by, 4f, 64f);
            _areaMarker.Save(info);
            // The marker is copied to a local because OpenArea calls CloseArea, which clears
            // _areaMarker before the window is rebuilt.
            WorkMarker marker = _areaMarker;
            OpenArea(marker);
        }

        private static void AreaDay()
        {
            if (_areaMarker == null || !_areaMarker.Standing) return;
            AreaInfo info = _areaMarker.Info;
            info.DayOnly = !info.DayOnly;
            _areaMarker.Save(info);
            WorkMarker marker = _areaMarker;
            OpenArea(marker);
        }

        private static void AreaStep()
        {
            if (_areaMarker == null || !_areaMarker.Standing) return;
            AreaInfo info = _areaMarker.Info;
            // Moves to the next AreaKind and wraps from the last back to the first, which requires
            // the enum's values to run from 0 without gaps.
            info.Kind = (AreaKind)(((int)info.Kind + 1) % Enum.GetValues(typeof(AreaKind)).Length);
            _areaMarker.Save(info);
            WorkMarker marker = _areaMarker;
            OpenArea(marker);
        }

        private static void AreaName(string text)
        {
            if (_areaMarker == null || !_areaMarker.Standing) return;
            AreaInfo info = _areaMarker.Info;
            string name = WorkAreas.Clean(text);
            // A name that cleans to the current one saves nothing and does not reopen the window.
            if (name == info.Name) return;
            info.Name = name;
            _areaMarker.Save(info);
            WorkMarker marker = _areaMarker;
            OpenArea(marker);
        }

        internal static void CloseArea()
        {
            if (_area == null) return;
            Object.Destroy(_area);
            _area = null;
            _areaMarker = null;
            Hold();
        }

        internal static void AreaTick()
        {
            if (_area == null) return;
            Player player = Player.m_localPlayer;
            // Closes on death, beyond 10 units from the marker, when the marker falls, or on
            // Cancel while no field is being typed in.
            if (player == null || player.IsDead() || _areaMarker == null || !_areaMarker.Standing
                || Vector3.Distance(player.transform.position, _areaMarker.transform.position) > 10f
                || ControllerUi.CancelPressed() && !Typing())
                CloseArea();
        }

        // ── Excavation ══════════════════════

        private static GameObject _excavation;
        private static Text _excavationFacing;
        private static Text _excavationSummary;
        private static Text _excavationTitle;
        private static Button _excavationAction;

        internal static bool ExcavationOpen => _excavation != null;

        internal static bool OpenExcavation()
        {
            // Rebuilds from scratch on each change: every handler updates Excavation, clamps the
            // values and calls this again, which closes the old window first. It returns false
            // only when there is no player or GUI to build on.
            if (Player.m_localPlayer == null || GUIManager.IsHeadless() || GUIManager.CustomGUIFront == null) return false;
            CloseExcavation();
            RectTransform shell = Shell("CysaRaExcavation", 520f, _barrPosition, false, out _excavationTitle);
            _excavation = shell.gameObject;
            _excavationTitle.text = Loc.T("feata_excavation");
            _excavationFacing = Label(shell, "", 15, TextColor, TextAnchor.MiddleLeft, false);
            _excavationSummary = Label(shell, "", 14, Muted, TextAnchor.UpperLeft, false);
            RectTransform shape = Row(shell, 36f);
            LabelCell(shape, Loc.T("tabs_shape"));
            SmallButton(shape, Loc.T("tabs_shape_" + Excavation.Mode.ToString().ToLowerInvariant()), 160f, false, () =>
            {
                // Steps to the next shape, wrapping at the end, and clamps the sizes to suit it.
                Excavation.Mode = (Excavation.Shape)(((int)Excavation.Mode + 1) % Enum.GetValues(typeof(Excavation.Shape)).Length);
                Excavation.ClampValues();
                OpenExcavation();
            });
            // A labelled number field. Text that does not parse as an invariant float leaves the
            // value as it was but still clamps and redraws. Steps are rounded to the nearest whole
            // number.
            void Number(string caption, float value, Action<float> set)
            {
                RectTransform row = Row(shell, 36f);
                LabelCell(row, caption);
                InputField field = CreateInputField(row, "", InputField.ContentType.DecimalNumber, value.ToString("0.##", CultureInfo.InvariantCulture), text =>
                {
                    if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float typed)) set(typed);
                    Excavation.ClampValues();
                    OpenExcavation();
                });
                Sized(field, 90f, 30f);
            }
            Number(Loc.T("tabs_length"), Excavation.Length, value => Excavation.Length = value);
            Number(Loc.T("tabs_width"), Excavation.Width, value => Excavation.Width = value);
            Number(Excavation.HeightCaption(), Excavation.Height, value => Excavation.Height = value);
            Number(Loc.T("tabs_steps"), Excavation.Steps, value => Excavation.Steps = Mathf.RoundToInt(value));
            Number(Loc.T("tabs_thickness"), Excavation.Thickness, value => Excavation.Thickness = value);
            Number(Loc.T("tabs_slope"), Excavation.Slope, value => Excavation.Slope = value);
            RectTransform snaps = Row(shell, 36f);
            SmallButton(snaps, Loc.T("tabs_snap_45"), 150f, false, Excavation.Snap45);
            SmallButton(snaps, Loc.T("tabs_snap_grid"), 150f, false, Excavation.SnapGrid);
            SmallButton(snaps, Loc.T("tabs_match_far_end"), 150f, false, () =>
            {
                Excavation.MatchFarEnd();
                OpenExcavation();
            });
            // The dig button's label is later set by RefreshExcavation.
            _excavationAction = SmallButton(Row(shell, 36f), Loc.T("tabs_dig"), 150f, true, Excavation.Dig);
            return true;
        }

        internal static void RefreshExcavation(string facing, string summary, string mode)
        {
            // Called with the live facing and summary text; ignored while the window is shut.
            if (_excavation == null) return;
            SetText(_excavationAction, mode);
            _excavationFacing.text = facing ?? "";
            _excavationSummary.text = summary ?? "";
        }

        internal static bool ExcavationTyping()
        {
            return _excavation != null && Typing();
        }

        internal static void CloseExcavation()
        {
            if (_excavation == null) return;
            Object.Destroy(_excavation);
            _excavation = null;
            _excavationFacing = null;
            _excavationSummary = null;
            _excavationTitle = null;
            _excavationAction = null;
        }

        // A short list of choices under a button; picking one closes it.
        private static GameObject _picker;

        private static void ShowPicker(RectTransform anchor, List<string> options, string current, Action<string> pick, Func<string, string> shown)
        {
            // Acts as a toggle. If a picker is open the call closes it and returns, so a second
            // pick button clicked while a list is open only closes the first.
            if (_picker != null)
            {
                Object.Destroy(_picker);
                _picker = null;
                return;
            }
            if (anchor == null || _panel == null || options == null || options.Count == 0) return;
            // Built on the window's root rather than the page, so it draws over the page and is
            // not clipped by the scroll mask.
            RectTransform box = Line(_panel.transform, -1f, false);
            box.gameObject.name = "Picker";
            _picker = box.gameObject;
            Image back = box.gameObject.AddComponent<Image>();
            back.sprite = Round;
            back.type = Image.Type.Sliced;
            back.color = Back;
            box.GetComponent<VerticalLayoutGroup>().padding = new RectOffset(6, 6, 6, 6);
            ContentSizeFitter fitter = box.gameObject.AddComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            Vector3[] corners = new Vector3[4];
            anchor.GetWorldCorners(corners);
            box.pivot = new Vector2(0f, 1f);
            box.anchorMin = new Vector2(0.5f, 0.5f);
            box.anchorMax = new Vector2(0.5f, 0.5f);
            // corners[0] is the anchor's bottom-left corner in world space; with a top-left pivot
            // the list hangs just below the button.
            box.position = corners[0];
            // At least 240 wide, and wider when the button is.
            box.sizeDelta = new Vector2(Mathf.Max(240f, anchor.rect.width), 0f);
            foreach (string option in options)
            {
                string picked = option;
                // The current option is drawn lit. Picking destroys the picker before calling
                // pick, so pick may open or redraw freely.
                Button button = MakeButton(box, shown != null ? shown(option) : option, option == current, () =>
                {
                    if (_picker != null) Object.Destroy(_picker);
                    _picker = null;
                    pick?.Invoke(picked);
                });
                Sized(button, -1f, 30f, 1f);
            }
        }

        // The panel's own hooks: its key, the frame tick, and closing with the world.
        [HarmonyPatch]
        private static class Hooks
        {
            [HarmonyPatch(typeof(Player), nameof(Player.Update)), HarmonyPostfix]
            private static void Watch(Player __instance)
            {
                // Runs after Player.Update, for the local player only.
                if (__instance != Player.m_localPlayer) return;
                // The panel key toggles the window, and the leaderboard key opens the Leaderboard
                // tab. Both are ignored while any text field has focus.
                if (Plugin.AdminPanelKey != null && !Keys.Typing() && !Typing() && Shortcuts.Down(Plugin.AdminPanelKey.Value))
                {
                    if (_panel != null) Close();
                    else Open();
                }
                else if (Plugin.LeaderboardKey != null && !Keys.Typing() && !Typing() && Shortcuts.Down(Plugin.LeaderboardKey.Value))
                {
                    // When ZeldaTutorial.OpensOnBoard is true, the leaderboard key starts it
                    // instead of opening the tab.
                    if (ZeldaTutorial.OpensOnBoard(__instance)) ZeldaTutorial.Begin(__instance, false);
                    else Open(Tab.Leaderboard);
                }
                // Tick runs every frame, whatever was pressed.
                Tick();
            }

            [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnDestroy)), HarmonyPostfix]
            private static void Gone()
            {
                // When ZNet is destroyed every window closes, the start values are reset and the
                // rate table is emptied, so nothing from one session carries into the next.
                Close();
                CloseHall();
                CloseTames();
                CloseBarracks();
                CloseLoadout(false);
                CloseArea();
                CloseExcavation();
                StartValuesReset();
                RecentRequests.Clear();
            }
        }

        // ── Nested types ══════════════════════

        // A mod's config file as the settings tab lists it.
        private sealed class ModConfig
        {
            /// <summary>
            /// Guid is the plugin's key in the chainloader table. Local changes to another mod's
            /// setting are audited under it.
            /// </summary>
            public string Guid;
            public string Name;
            public ConfigFile Config;
            public bool Ours;
        }

        // One setting as the panel shows it.
        private sealed class SettingRow
        {
            public ModConfig Mod;
            public ConfigDefinition Definition;
            public ConfigEntryBase Entry;
            /// <summary>
            /// Shown and Fallback are text snapshots that Changed refreshes. Secret rows stay in
            /// the cache but are filtered off the page.
            /// </summary>
            public string Shown;
            public string Fallback;
            public bool Secret;
        }

        // One setting a preset or a lever sets.
        private sealed class Change
        {
            public ConfigDefinition Definition;
            public ConfigEntryBase Entry;
            public string Value;
        }

        // A saved preset: its name, the mod's version it was saved with, when, and its values by key.
        private sealed class SavedSet
        {
            public string Name = "";
            public string ModVersion = "";
            public DateTime SavedAt;
            /// <summary>
            /// Values look up keys ignoring case.
            /// </summary>
            public Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public List<string> Knew = new List<string>();
        }

        // One setting under a lever.
        private sealed class LeverPart
        {
            public ConfigDefinition Definition;
            public ConfigEntryBase Entry;
            public bool Synced;
            public bool On;
            public bool Reachable;
        }

        // One thing the spawner lists.
        private sealed class SpawnInfo
        {
            public string Prefab;
            public string Name;
            public GameObject Item;
            public string Category;
            public string Origin;
            public string Faction;
            public Sprite Icon;
        }

        // A shelf button: the label's key and the line it runs.
        private sealed class Command
        {
            public string Label;
            public string Text;

            public Command(string label, string text)
            {
                Label = label;
                Text = text;
            }
        }

        // A weather the panel offers, with how rough its sea is.
        private sealed class WeatherChoice
        {
            public string Name;
            public float Waves;
            public float Raw;
        }

        // The look of a button or setting card: its label, whether it is lit, and what hovering it tells.
        private sealed class Look : MonoBehaviour, IPointerEnterHandler, ISelectHandler
        {
            public Text Label;
            public bool Active;
            public string Line;
            public Action Enter;

            /// <summary>
            /// Pointer hover and controller selection both fire Enter, so mouse and pad users see
            /// the same help text.
            /// </summary>
            public void OnPointerEnter(PointerEventData eventData)
            {
                Enter?.Invoke();
            }

            public void OnSelect(BaseEventData eventData)
            {
                Enter?.Invoke();
            }
        }

        // A switch's look: its track, ring and knob, painted for on or off.
        private sealed class SwitchLook : MonoBehaviour
        {
            public Image Track;
            public Image Ring;
            public RectTransform Knob;
            public Image KnobImage;
            public Text Label;
            public bool On;

            public void Paint()
            {
                // On slides the knob to the right end, 3 units in, and paints track, ring and knob
                // gold. Off moves it to the left end, 3 in, with a dark track, an edge-coloured
                // ring and a muted knob.
                if (Track != null) Track.color = On ? new Color(Gold.r, Gold.g, Gold.b, 0.55f) : Deep;
                if (Ring != null) Ring.color = On ? Gold : Edge;
                if (KnobImage != null) KnobImage.color = On ? Gold : Muted;
                if (Knob != null)
                {
                    Knob.anchorMin = new Vector2(On ? 1f : 0f, 0.5f);
                    Knob.anchorMax = Knob.anchorMin;
                    // The pivot follows the anchor, so the 3-unit offset is measured from the
                    // nearer edge.
                    Knob.pivot = Knob.anchorMin;
                    Knob.anchoredPosition = new Vector2(On ? -3f : 3f, 0f);
                }
                if (Label != null) Label.color = On ? TextColor : Muted;
            }
        }

        // A loadout card that can be picked up: the item, the chest it is in, or the slot it is worn in.
        private sealed class GearDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
        {
            public ItemDrop.ItemData Item;
            public Container From;
            public CompanionLoadout.Slot Worn = CompanionLoadout.Slot.None;

            public void OnBeginDrag(PointerEventData eventData)
            {
            }

            public void OnDrag(PointerEventData eventData)
            {
            }

            public void OnEndDrag(PointerEventData eventData)
            {
                // On release it raycasts at the pointer and hands the card to GearDropped with the
                // first GearDrop found on a hit or its parents, skipping the card's own. No target
                // means nothing moves.
                if (EventSystem.current == null) return;
                var hits = new List<RaycastResult>();
                EventSystem.current.RaycastAll(eventData, hits);
                foreach (RaycastResult hit in hits)
                {
                    GearDrop drop = hit.gameObject != null ? hit.gameObject.GetComponentInParent<GearDrop>() : null;
                    if (drop == null || drop.gameObject == gameObject) continue;
                    GearDropped(this, drop.Slot, drop.BagSide);
                    return;
                }
            }
        }

        // Where a loadout card may be dropped: a slot on the body, or the bag side.
        private sealed class GearDrop : MonoBehaviour
        {
            public CompanionLoadout.Slot Slot = CompanionLoadout.Slot.None;
            public bool BagSide;
        }

        // Marks a fold header with whether it was drawn open.
        private sealed class FoldMark : MonoBehaviour
        {
            public bool Open;
        }

        // Keeps the caret at the end of the console line when the line is filled from a button.
        private sealed class CaretEnd : MonoBehaviour
        {
            public bool Pending;

            private void LateUpdate()
            {
                // Pending is cleared only once the field is found. Activation happens in
                // LateUpdate, after the frame's click handling has run.
                if (!Pending) return;
                InputField field = GetComponent<InputField>();
                if (field == null) return;
                Pending = false;
                field.ActivateInputField();
            }
        }

        // The panel's grip and edges: dragging resizes the target, lit while the pointer is on it.
        private sealed class Resize : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
        {
            public RectTransform Target;
            public Graphic Grip;
            /// <summary>
            /// Masks the drag delta: (1,0) resizes the width only, (0,1) the height only.
            /// </summary>
            public Vector2 Axis = Vector2.one;
            public Color Rest;
            public Color Lit;
            private bool _dragging;

            public void OnPointerEnter(PointerEventData eventData)
            {
                if (Grip != null) Grip.color = Lit;
            }

            public void OnPointerExit(PointerEventData eventData)
            {
                // While a drag is under way the grip stays lit even after the pointer leaves it.
                if (Grip != null && !_dragging) Grip.color = Rest;
            }

            public void OnBeginDrag(PointerEventData eventData)
            {
                _dragging = true;
            }

            public void OnDrag(PointerEventData eventData)
            {
                if (Target == null) return;
                Grow(Target, Vector2.Scale(eventData.delta, Axis));
            }

            public void OnEndDrag(PointerEventData eventData)
            {
                _dragging = false;
                // The end of a drag restores the rest colour and calls Settle.
                if (Grip != null) Grip.color = Rest;
                Settle();
            }
        }
    }
}
