/*
 * Runs the talk with villagers and the village lore stone. A Talker component on each villager
 * opens a single static panel when the local player uses it. Open builds the panel, sends the
 * server a plain ask (verb 0) and draws the root page from local knowledge. OnAnswer later stores
 * the server's Reply and draws the page again. The pages all read the shared statics (_speaker,
 * _role, _page, _tale, _reply), and the buttons lead through Go back into Render. Tick has to be
 * called each frame so the talk closes on distance, death or cancel. Answers use verbs 1 to take
 * work, 2 to hand it in and 3 to drop it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace CysaRa.Content
{
    /// <summary>
    /// Asking a villager about their home, and what it is they want.
    ///
    /// What it must always say is what the village needs now: bringing it what it
    /// asks for is the way it grows. The growth itself is VillageLife's, and the
    /// server's: this reads that figure and turns it into a sentence.
    /// </summary>
    internal static class VillageTalk
    {
        internal static Synced<bool> Enabled;
        internal static Synced<bool> RumourPins;
        /// <summary>
        /// False until Enabled has been assigned and also false whenever Village.On is false, so
        /// every entry point below goes quiet if either the talk setting or villages as a whole are
        /// off.
        /// </summary>
        internal static bool On { get { return Enabled != null && Enabled.Value && Village.On; } }

        /// <summary>
        /// The panel object is the only marker of an open talk: Build sets it and Close nulls it.
        /// </summary>
        internal static bool IsOpen { get { return _panel != null; } }

        /// <summary>
        /// Closes any open talk, forgets which villagers were shaped and drops the last server
        /// answer, so nothing from the previous world shows in the next one.
        /// </summary>
        internal static void Reset()
        {
            Close();
            Shaped.Clear();
            _reply = null;
            // The chronicle holds settlements this save does not have any more.
            VillageLore.Reset();
        }

        /// <summary>Stand the villager up to be talked to.</summary>
        internal static void Attach(GameObject villager)
        {
            // Guarded on an existing Talker, so calling this again for the same villager adds
            // nothing.
            if (villager != null && villager.GetComponent<Talker>() == null)
            {
                villager.AddComponent<Talker>();
            }
        }

        // --- the elders' runestone --------------------------------------------

        /// <summary>
        /// Build the lore stone standing in the middle of the village, copied from
        /// the meadows runestone, with its own rune part replaced by ours.
        /// </summary>
        internal static bool LoreStone(GameObject parent, Vector3 localPosition, float yaw)
        {
            // Looks the location up through Jotunn's ZoneManager by name, and gets null when that
            // location is not registered.
            ZoneSystem.ZoneLocation location = Jotunn.Managers.ZoneManager.Instance.GetZoneLocation("Runestone_Meadows");
            if (location == null)
            {
                Plugin.Log.LogWarning("There is no meadows runestone to copy, so villages carry no lore stone.");
                return false;
            }

            try
            {
                // The location's prefab is loaded before Asset is read, since Asset is read
                // straight after and checked for null.
                location.m_prefab.Load();
                GameObject stone = location.m_prefab.Asset;
                // The search includes inactive children, so a rune part that is disabled in the
                // prefab is still found.
                RuneStone model = stone != null ? stone.GetComponentInChildren<RuneStone>(true) : null;
                if (model == null)
                {
                    Plugin.Log.LogWarning("The meadows runestone has no rune part to copy, so villages carry no lore stone.");
                    return false;
                }

                // Only the rune child is copied, not the whole location, and it is parented to the
                // village object so localPosition and yaw are relative to the village.
                GameObject made = Object.Instantiate(model.gameObject, parent.transform);
                made.name = "MP_VillageLoreStone";
                made.transform.localPosition = localPosition;
                made.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);

                // The copy's own RuneStone is removed with DestroyImmediate rather than Destroy,
                // so it is already gone when Stone is added and the two never share the object.
                RuneStone kept = made.GetComponent<RuneStone>();
                if (kept != null)
                {
                    Object.DestroyImmediate(kept);
                }
                made.AddComponent<Stone>();
                return true;
            }
            catch (Exception e)
            {
                // Any failure while loading or copying is logged and reported as false, so the
                // caller carries on with a village that has no stone.
                Plugin.Log.LogWarning("Could not copy the runestone for the village lore stone: " + e.Message);
                return false;
            }
        }

        /// <summary>What one has done that no other villager asked for.</summary>
        internal static void Shape(Character character, ZDO zdo)
        {
            // Each villager ZDO is shaped once: an id already in Shaped returns here.
            if (!On || character == null || zdo == null || Shaped.Contains(zdo.m_uid))
            {
                return;
            }

            // Cleared when too many pile up: a set that only grows is a slow leak.
            if (Shaped.Count > 512)
            {
                // The check runs before Add, so the set holds at most 513 ids. After a clear,
                // villagers met again are shaped a second time, which only sets the same scale
                // again.
                Shaped.Clear();
            }
            Shaped.Add(zdo.m_uid);

            // The children are made small.
            if (VillageLore.RoleOf(zdo.m_uid) == 4)
            {
                // Role 4 is scaled uniformly to ChildSize, so 0.72 of the normal size on every
                // axis.
                character.transform.localScale = Vector3.one * ChildSize;
            }
        }

        /// <summary>Children are kept beardless.</summary>
        internal static void Beardless(ZDO zdo)
        {
            // Writes only when the ZDO still carries a beard, so a villager who is already
            // beardless costs no write.
            if (On && zdo != null
                && VillageLore.RoleOf(zdo.m_uid) == 4
                && zdo.GetInt(ZDOVars.s_beardItem, 0) != 0)
            {
                // Zero is used here as "no beard item", the same value the read above takes as its
                // default.
                zdo.Set(ZDOVars.s_beardItem, 0);
            }
        }

        /// <summary>
        /// What a pointed-at villager should say about itself: its name and role,
        /// and the prompt to talk, added after what the hover already had.
        /// </summary>
        internal static string Hover(Character character, string had)
        {
            // Hover text from anything other than a living character passes through unchanged.
            if (!On || character == null || character.IsDead())
            {
                return had;
            }

            ZNetView view = character.GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            // Only the villager prefab gets the extra lines; other characters using this hover
            // keep their own text.
            if (zdo == null || zdo.GetPrefab() != Village.VillagerHash)
            {
                return had;
            }

            // The same villager with the same input gives the same text for a short while.
            float now = Time.time;
            // Cache for half a second keyed on the ZDO and the incoming text. With hover asked
            // every frame at 60 frames a second, the string is built about once in 30 frames.
            if (zdo == _hoverZdo && now < _hoverUntil && string.Equals(had, _hoverIn))
            {
                return _hoverOut;
            }

            // Name and role title, then the use prompt. $KEY_Use is a token that Localize turns
            // into the bound key.
            string mine = Loc.T("vfolk_hover", Village.NameFor(zdo), VillageLore.RoleTitle(VillageLore.RoleOf(zdo.m_uid)))
                + "\n[<color=yellow><b>$KEY_Use</b></color>] " + Loc.T("vfolk_hover_talk");
            // With no incoming text only the villager's lines are shown, otherwise they go on a
            // new line after it.
            string text = Localize(string.IsNullOrEmpty(had) ? mine : had + "\n" + mine);
            _hoverZdo = zdo;
            _hoverIn = had;
            _hoverOut = text;
            _hoverUntil = now + 0.5f;
            return text;
        }

        private static string Localize(string text)
        {
            // Before the game's Localization exists, the raw text is returned with its tokens
            // still in it.
            return Localization.instance == null ? text : Localization.instance.Localize(text);
        }

        // --- the talk --------------------------------------------------------

        /// <summary>
        /// Open the talk with one villager, and ask the server how the village is
        /// going and what work it has.
        /// </summary>
        internal static void Open(Character speaker)
        {
            // A headless server or a missing Jotunn GUI root gets no talk at all.
            if (speaker == null || GUIManager.IsHeadless() || GUIManager.CustomGUIFront == null)
            {
                return;
            }

            ZNetView view = speaker.GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null)
            {
                return;
            }

            // Any earlier talk is closed first, so its panel and buttons are gone before the new
            // speaker's state is set and Build makes a fresh panel.
            Close();
            _speaker = speaker;
            _speakerId = zdo.m_uid;
            _role = VillageLore.RoleOf(zdo.m_uid);
            _name = Village.NameFor(zdo);
            _page = PageRoot;
            // Which tale to tell this villager.
            _tale = VillageLore.Pick(zdo.m_uid.ID, 7u, 7);
            // Cleared so the last villager's answer is not shown. Until the server answers,
            // KnownHere falls back to the local record near the speaker.
            _reply = null;

            // Build has to run first, since Render returns at once while _panel is null. Render
            // then draws with what is known locally, and OnAnswer draws again once the server
            // replies.
            Build();
            Ask(0, 0);
            Render();
        }

        internal static void Close()
        {
            if (_panel == null)
            {
                return;
            }

            // Destroying the panel also takes its child buttons with it. The list is cleared so
            // Choices does not try to destroy stale references later.
            Object.Destroy(_panel);
            _panel = null;
            _title = null;
            _subtitle = null;
            _body = null;
            Buttons.Clear();
            _speaker = null;
            // Gives back the input that Build took with BlockInput(true).
            GUIManager.BlockInput(false);
        }

        /// <summary>
        /// Has to be called every frame while a talk may be open. It is the only place that closes
        /// the talk when the player dies, the feature goes off, the speaker dies, or the player
        /// moves more than Reach (7 m) away, for example at 8 m.
        /// </summary>
        internal static void Tick()
        {
            if (_panel == null)
            {
                return;
            }

            Player me = Player.m_localPlayer;
            if (me == null || me.IsDead() || !On
                || _speaker == null || _speaker.IsDead()
                || Vector3.Distance(me.transform.position, _speaker.transform.position) > Reach
                || ControllerUi.CancelPressed())
            {
                Close();
                return;
            }

            // While the talk stays open, the panel is handed to ControllerUi each frame for
            // gamepad driving.
            ControllerUi.Drive(_panel);
        }

        // --- building --------------------------------------------------------

        private static void Build()
        {
            GUIManager gui = GUIManager.Instance;
            Vector2 mid = new Vector2(0.5f, 0.5f);
            Vector2 top = new Vector2(0.5f, 1f);
            // The panel is 620 by 640. The text below is placed from its top centre: title at -44,
            // subtitle at -82, and the body box (320 tall, centred at -258) spans -98 to -418.
            Vector2 size = new Vector2(620f, 640f);

            _panel = gui.CreateWoodpanel(GUIManager.CustomGUIFront.transform,
                mid, mid, Vector2.zero, size.x, size.y, false);
            PanelScale.Attach((RectTransform)_panel.transform, size, 0.3f, null);
            PanelScale.KeepOnScreen((RectTransform)_panel.transform, null);
            // Taken here and given back only in Close, so every path that ends a talk goes through
            // Close.
            GUIManager.BlockInput(true);

            // Three lines and the buttons.
            _title = Label(gui.CreateText("", _panel.transform, top, top, new Vector2(0f, -44f),
                gui.NorseBold, 28, gui.ValheimOrange, true, Color.black, 570f, 44f, false), TextAnchor.MiddleCenter);
            _subtitle = Label(gui.CreateText("", _panel.transform, top, top, new Vector2(0f, -82f),
                gui.AveriaSerif, 17, gui.ValheimBeige, true, Color.black, 570f, 28f, false), TextAnchor.MiddleCenter);
            _body = Label(gui.CreateText("", _panel.transform, top, top, new Vector2(0f, -258f),
                gui.AveriaSerif, 17, gui.ValheimBeige, true, Color.black, 550f, 320f, false), TextAnchor.UpperLeft);
            if (_body != null)
            {
                // Long pages first shrink from 17 down to 11 points to fit the box, and only then
                // are cut off at the bottom.
                _body.verticalOverflow = VerticalWrapMode.Truncate;
                _body.resizeTextForBestFit = true;
                _body.resizeTextMinSize = 11;
                _body.resizeTextMaxSize = 17;
            }
            ControllerUi.Focus(_panel);
        }

        /// <summary>
        /// Returns null when the made object has no Text, which is why every use of the labels
        /// checks for null.
        /// </summary>
        private static Text Label(GameObject made, TextAnchor anchor)
        {
            Text text = made != null ? made.GetComponent<Text>() : null;
            if (text != null)
            {
                text.alignment = anchor;
                text.horizontalOverflow = HorizontalWrapMode.Wrap;
            }
            return text;
        }

        /// <summary>
        /// Replaces the buttons each time a page is shown: the old ones are destroyed before any
        /// new ones are made.
        /// </summary>
        private static void Choices(params KeyValuePair<string, Action>[] choices)
        {
            foreach (GameObject button in Buttons)
            {
                if (button != null)
                {
                    Object.Destroy(button);
                }
            }
            Buttons.Clear();

            // With no panel there is nothing to parent buttons to, so only the clearing is done.
            if (_panel == null)
            {
                return;
            }

            GUIManager gui = GUIManager.Instance;
            Vector2 low = new Vector2(0.5f, 0f);
            int n = choices.Length;
            for (int i = 0; i < n; i++)
            {
                // Copied into a local on each pass, so each click handler keeps its own action and
                // not the loop's last one.
                Action act = choices[i].Value;
                // Laid out from the bottom with the first choice highest. With 3 choices, i=0 sits
                // at 40+2*44=128, i=1 at 84 and i=2 at 40 above the panel's bottom edge.
                GameObject button = gui.CreateButton(choices[i].Key, _panel.transform,
                    low, low, new Vector2(0f, 40f + (n - 1 - i) * 44f), 380f, 38f);
                Button made = button != null ? button.GetComponent<Button>() : null;
                if (made == null)
                {
                    continue;
                }

                made.onClick.AddListener(() =>
                {
                    // An answer that throws is logged and the talk is closed, instead of the
                    // exception leaving the click handler.
                    try
                    {
                        act();
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning("A village talk answer tripped up: " + e.Message);
                        Close();
                    }
                });
                Buttons.Add(button);
            }

            // The first answer has the focus, so a gamepad has somewhere to be.
            if (Buttons.Count > 0)
            {
                // The first answer added gets the focus, which is also the topmost button.
                ControllerUi.Focus(_panel, Buttons[0]);
            }
        }

        private static KeyValuePair<string, Action> Choice(string key, Action act)
        {
            // The label is localized when the page is drawn, so a button keeps the language it was
            // drawn in until the next Render.
            return new KeyValuePair<string, Action>(Loc.T(key), act);
        }

        /// <summary>
        /// Sets the page and draws it at once from the current _reply. News and work also send a
        /// fresh ask, and its answer draws the page again through OnAnswer.
        /// </summary>
        private static void Go(int page)
        {
            _page = page;
            if (page == PageNews || page == PageWork)
            {
                // News and work are asked for fresh.
                Ask(0, 0);
            }
            Render();
        }

        // --- rendering -------------------------------------------------------

        private static string Role
        {
            // Clamped so any stored role maps to a key. The key is spliced into text keys such as
            // "vfolk_<role>_about".
            get { return VillageLore.RoleKeys[Mathf.Clamp(_role, 0, VillageLore.RoleKeys.Length - 1)]; }
        }

        /// <summary>Which roles tell the village's tale.</summary>
        private static bool Teller
        {
            // Roles 0 and 5 are offered the tale, and with it the Red Eye question.
            get { return _role == 0 || _role == 5; }
        }

        /// <summary>
        /// Draws the title, the subtitle and the current page's body and buttons. It runs on open,
        /// on every page change and on every server answer.
        /// </summary>
        private static void Render()
        {
            if (_panel == null)
            {
                return;
            }

            if (_title != null)
            {
                _title.text = Loc.T("vfolk_title", _name, VillageLore.RoleTitle(_role));
            }

            VillageLife.Known known = KnownHere();
            if (_subtitle != null)
            {
                // Clan 2 takes the "ashen" subtitle. The subtitle stays blank until a settlement
                // is known.
                _subtitle.text = known != null
                    ? Loc.T(known.Clan == 2 ? "vfolk_subtitle_ashen" : "vfolk_subtitle",
                        VillageLore.Shown(known.Centre, known.Start), Oaths.Name(known.Clan))
                    : "";
            }

            switch (_page)
            {
                case PageAbout:
                    Show(AboutText(known),
                        Choice("vfolk_back", () => Go(PageRoot)),
                        Choice("vfolk_farewell", Farewell));
                    break;

                case PageNews:
                    Show(NewsText(known),
                        Choice("vfolk_back", () => Go(PageRoot)),
                        Choice("vfolk_farewell", Farewell));
                    break;

                case PageWork:
                    WorkPage();
                    break;

                case PageTale:
                    // The telling: one tale per villager, and another may be asked for.
                    Show(
                        Loc.T("vfolk_" + Role + "_tale")
                            + "\n\n<b>" + Loc.T("vlore_tale_title_" + _tale.ToString(CultureInfo.InvariantCulture)) + "</b>\n"
                            + Loc.T("vlore_tale_" + _tale.ToString(CultureInfo.InvariantCulture)),
                        Choice("vfolk_another_tale", () => { _tale = (_tale + 1) % 7; Render(); }),
                        Choice("vfolk_back", () => Go(PageRoot)));
                    break;

                case PageRedEye:
                    // Clan 0 is passed when no settlement is known yet.
                    Show(RedEyeSaga.FolkLine(known != null ? known.Clan : 0),
                        Choice("vfolk_back", () => Go(PageRoot)),
                        Choice("vfolk_farewell", Farewell));
                    break;

                default:
                {
                    // The root page always offers about, news and work in this order, with
                    // farewell added last.
                    var choices = new List<KeyValuePair<string, Action>>
                    {
                        Choice("vfolk_ask_about", () => Go(PageAbout)),
                        Choice("vfolk_ask_news", () => Go(PageNews)),
                        Choice("vfolk_ask_work", () => Go(PageWork))
                    };
                    if (Teller)
                    {
                        choices.Add(Choice("vfolk_ask_tale", () => Go(PageTale)));
                        // The Red Eye question is asked only for tellers, and only when
                        // RedEyeSaga.Any holds for the local player.
                        if (RedEyeSaga.Any(Player.m_localPlayer))
                        {
                            choices.Add(Choice("redeye_folk_ask", () => Go(PageRedEye)));
                        }
                    }
                    // Only a clan's elder, and only where diplomacy is in use.
                    if (_role == 0 && Diplomacy.On && known != null && Diplomacy.Talks(known.Clan))
                    {
                        // The clan is copied into a local, so the button opens the clan known when
                        // the page was drawn. The talk closes before the diplomacy panel opens.
                        int clan = known.Clan;
                        choices.Add(Choice("diplo_talk_elder", () => { Close(); DiplomacyPanel.Open(clan); }));
                    }
                    // The oath is sworn at the village, to the clan that holds it; one already
                    // sworn is renounced the same way. The server answers either.
                    if (Oaths.On && known != null)
                    {
                        // Oaths.Ask is passed true to swear and false to renounce, chosen from
                        // OathNow, which prefers the server's last word.
                        bool sworn = OathNow != Oaths.None;
                        choices.Add(Choice(sworn ? "vfolk_oath_renounce" : "vfolk_oath_swear", () => { Close(); Oaths.Ask(!sworn); }));
                    }
                    choices.Add(Choice("vfolk_farewell", Farewell));
                    Show(Greeting(known), choices.ToArray());
                    break;
                }
            }
        }

        /// <summary>
        /// The body is localized so tokens in it resolve, and then the page's buttons replace the
        /// old ones.
        /// </summary>
        private static void Show(string text, params KeyValuePair<string, Action>[] choices)
        {
            if (_body != null)
            {
                _body.text = Localize(text);
            }
            Choices(choices);
        }

        // --- what each page says ---------------------------------------------

        /// <summary>The settlement this villager answers for, from what has been asked.</summary>
        private static VillageLife.Known KnownHere()
        {
            // Prefers the server's answer and builds a new Known from it. Without an answer it
            // looks for a heard settlement within 40 m of the speaker, and it returns null when
            // neither is there.
            if (_reply != null)
            {
                return new VillageLife.Known { Centre = _reply.Centre, Start = _reply.Start, Clan = _reply.Clan, Level = _reply.Level };
            }

            return _speaker != null ? VillageLife.KnownNear(_speaker.transform.position, 40f) : null;
        }

        /// <summary>The standing the village answers this player with: its last word, or this machine's.</summary>
        private static int Standing
        {
            // The server's reputation, already clamped to -100..100 in OnAnswer. Before any
            // answer, this machine's own standing is used.
            get { return _reply != null ? _reply.Reputation : VillageTrade.LocalStanding; }
        }

        private static int OathNow
        {
            // The server's oath from its last answer, otherwise the local player's own oath.
            get { return _reply != null ? _reply.Oath : Oaths.Of(Player.m_localPlayer); }
        }

        private static string Greeting(VillageLife.Known known)
        {
            Player me = Player.m_localPlayer;
            string player = me != null ? me.GetPlayerName() : "";
            if (known == null)
            {
                // With no settlement known, a plain greeting is built from the role and the
                // generic village name.
                return Loc.T("vfolk_" + Role + "_plain", player, Loc.T("village_name"));
            }

            string village = VillageLore.Shown(known.Centre, known.Start);
            var text = new StringBuilder();
            int tier = Village.StandingTier(Standing);
            bool bargains = Village.StandingPrices != null && Village.StandingPrices.Value;

            // An ashen village (clan 2) greets only by role, with no mood, faction or size line.
            if (known.Clan == 2)
            {
                text.Append(Loc.T("vfolk_" + Role + "_ashen", player, village));
            }
            else
            {
                // The greeting is picked by the village's mood; standing speaks only
                // while standing prices are on.
                text.Append(Loc.T(
                    "vfolk_" + Role + "_" + Village.Mood(bargains ? tier : 2),
                    player, village));
                // A faction the player has not been told of yet adds its greeting line.
                if (FactionBook.IsNew(known.Clan))
                {
                    text.Append("\n\n").Append(Loc.T("vfolk_greet_" + FactionBook.Key(known.Clan), village));
                }
                // The size the village is now.
                if (VillageLife.GrowthOn)
                {
                    // The size line uses level clamped to 0..5, so the key is one of vfolk_level_0
                    // to vfolk_level_5.
                    text.Append("\n\n").Append(Loc.T(
                        "vfolk_level_" + Mathf.Clamp(known.Level, 0, 5).ToString(CultureInfo.InvariantCulture), village));
                }
            }

            if (Oaths.On)
            {
                int oath = OathNow;
                // No oath names the village's own clan. An oath to this village's clan reads as
                // kin, and any other oath reads as foe and names the clan sworn to.
                string line = oath == 0
                    ? Loc.T("vfolk_oath_none", Oaths.Name(known.Clan))
                    : oath == known.Clan
                        ? Loc.T("vfolk_oath_kin", Oaths.Name(oath))
                        : Loc.T("vfolk_oath_foe", Oaths.Name(oath));
                text.Append("\n\n").Append(line);
            }

            if (bargains)
            {
                // Shows the standing as both a word for its tier and the number itself.
                text.Append("\n\n").Append(Loc.T("vfolk_standing", Village.StandingWord(tier), Standing));
            }
            return text.ToString();
        }

        private static string AboutText(VillageLife.Known known)
        {
            if (known == null)
            {
                // While nothing is known, a fresh ask is requested and a waiting line is shown
                // after the role's text.
                VillageLife.AskSoon();
                return Loc.T("vfolk_" + Role + "_about") + "\n\n" + Loc.T("vfolk_waiting");
            }

            var text = new StringBuilder(Loc.T("vfolk_" + Role + "_about"));

            // The settlement's own history, the same words the runestone shows.
            text.Append("\n\n").Append(VillageLore.History(known.Centre, known.Start));

            // What sits where the village was seeded, read from the biome.
            int onHand = VillageBiomes.On ? VillageBiomes.KindAt(known.Centre) : -1;
            if (onHand >= 0)
            {
                text.Append("\n\n").Append(Loc.T("vbiome_about_" + onHand.ToString(CultureInfo.InvariantCulture)));
            }

            // A faction the player has not been told of yet says what it is, and the
            // capital's own elder says it is the seat.
            VillageLife.Known here = VillageLife.KnownNear(known.Centre, 5f);
            if (FactionBook.IsNew(known.Clan))
            {
                text.Append("\n\n").Append(Loc.T("vlore_faction_" + FactionBook.Key(known.Clan)));
            }
            if (here != null && here.Capital)
            {
                text.Append("\n\n").Append(Loc.T("vfolk_about_seat",
                    VillageLore.Shown(known.Centre, known.Start), FactionBook.Name(known.Clan)));
            }

            text.Append("\n\n");
            // The need line, in order: ashen, growth switched off, top level 5, or else the
            // level's own need with the days left.
            if (known.Clan == 2)
            {
                text.Append(Loc.T("vfolk_need_ashen"));
            }
            else if (!VillageLife.GrowthOn)
            {
                text.Append(Loc.T("vfolk_need_still"));
            }
            else if (known.Level >= 5)
            {
                text.Append(Loc.T("vfolk_need_top"));
            }
            else
            {
                // How long the village needs to grow, from the server's last answer
                // when it gave one.
                float days = _reply != null && _reply.Days >= 0f ? _reply.Days : VillageLife.DaysToGrow(known);
                // Levels 0 to 4 each have a need key. Level is already below 5 in this branch, so
                // the clamp only guards the bottom.
                text.Append(Loc.T("vfolk_need_" + Mathf.Clamp(known.Level, 0, 4).ToString(CultureInfo.InvariantCulture)));
                // Formatted to at most one decimal in the invariant culture: 3.0 shows as "3" and
                // 2.46 as "2.5".
                text.Append(' ')
                    .Append(Loc.T("vfolk_need_days", days.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)));
            }
            return text.ToString();
        }

        private static string NewsText(VillageLife.Known known)
        {
            var text = new StringBuilder(Loc.T("vfolk_" + Role + "_news"));
            // News needs the server's list of spots, so without an answer only the waiting line is
            // shown.
            if (_reply == null || known == null)
            {
                return text.Append("\n\n").Append(Loc.T("vfolk_waiting")).ToString();
            }

            // What is near, and which way from the village it is, one of each kind.
            Vector3 here = known.Centre;
            int rumours = 0;
            bool boss = false;
            bool ours = false;
            bool place = false;
            // Spots the player has already explored are skipped. At most one boss (kind 1), one
            // "ours" (kind 2) and one place (kind 0 or 3) are told, and of two unexplored bosses
            // only the first is used. Each told spot is pinned and counted.
            foreach (VillageErrands.Spot spot in _reply.Spots)
            {
                if (IsExplored(spot.At))
                {
                    continue;
                }

                string line = null;
                if (spot.Kind == 1 && !boss)
                {
                    boss = true;
                    line = Loc.T("vfolk_news_boss", Loc.T("vfolk_boss_" + spot.Arg),
                        VillageLore.Direction(here, spot.At), VillageLore.Distance(here, spot.At));
                }
                else if (spot.Kind == 2 && !ours)
                {
                    ours = true;
                    line = Loc.T("vfolk_news_ours_" + spot.Arg,
                        VillageLore.Direction(here, spot.At), VillageLore.Distance(here, spot.At));
                }
                else if ((spot.Kind == 0 || spot.Kind == 3) && !place)
                {
                    place = true;
                    line = Loc.T("vfolk_news_place", Loc.T("vfolk_place_" + spot.Arg),
                        VillageLore.Direction(here, spot.At), VillageLore.Distance(here, spot.At));
                }

                if (line != null)
                {
                    text.Append("\n\n").Append(line);
                    Pin(spot, here);
                    rumours++;
                }
            }

            // The nearest other settlement heard of, and which way it lies.
            VillageLife.Known nearest = null;
            float nearestDistance = float.MaxValue;
            // The nearest heard settlement other than this one. Anything within 5 m is taken for
            // the village itself and passed over.
            foreach (VillageLife.Known other in VillageLife.HeardAll)
            {
                float distance = Utils.DistanceXZ(other.Centre, here);
                if (distance > 5f && distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearest = other;
                }
            }
            if (nearest != null)
            {
                // A sunk site is reported as sunk before its clan is looked at, so a sunk ashen
                // village reads as sunk.
                text.Append("\n\n").Append(Loc.T(
                    VillageSite.Sunk(nearest.Centre)
                        ? "vfolk_news_village_sunk"
                        : nearest.Clan == 2 ? "vfolk_news_village_ashen" : "vfolk_news_village",
                    VillageLore.Shown(nearest.Centre, nearest.Start),
                    VillageLore.Direction(here, nearest.Centre), VillageLore.Distance(here, nearest.Centre)));
                rumours++;
            }

            // The war line comes from the heard record at this centre, and an empty line adds
            // nothing.
            string war = FactionWar.NewsLine(VillageLife.KnownNear(here, 5f));
            if (!string.IsNullOrEmpty(war))
            {
                text.Append("\n\n").Append(war);
                rumours++;
            }

            if (_reply.RaidThreat)
            {
                text.Append("\n\n").Append(Loc.T("vfolk_news_raid"));
                rumours++;
            }
            // Nothing was told, for example when every spot is explored and no other settlement
            // has been heard of.
            if (rumours == 0)
            {
                text.Append("\n\n").Append(Loc.T("vfolk_news_nothing"));
            }
            return text.ToString();
        }

        /// <summary>
        /// Bound once to Minimap.IsExplored(Vector3) through SafeAccess. When it cannot be bound
        /// the delegate is null, IsExplored answers false, and every spot counts as unexplored.
        /// </summary>
        private static readonly Func<Minimap, Vector3, bool> Explored =
            SafeAccess.Call<Func<Minimap, Vector3, bool>>(typeof(Minimap), "IsExplored", new[] { typeof(Vector3) });

        /// <summary>
        /// Field access to the minimap's pin list, used only to look for a pin that is already
        /// there.
        /// </summary>
        private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> MapPins =
            SafeAccess.FieldRef<Minimap, List<Minimap.PinData>>("m_pins");

        private static bool IsExplored(Vector3 at)
        {
            Minimap map = Minimap.instance;
            if (map == null || Explored == null)
            {
                return false;
            }
            try
            {
                return Explored(map, at);
            }
            catch (Exception)
            {
                // A failing call is treated as unexplored, so the rumour is told rather than
                // hidden.
                return false;
            }
        }

        /// <summary>The name a player would give what is there.</summary>
        private static string Thing(VillageErrands.Spot spot)
        {
            // Each kind names its thing from its own key family, and anything other than 1 or 2 is
            // read as a place.
            switch (spot.Kind)
            {
                case 1:
                    return Loc.T("vfolk_boss_" + spot.Arg);
                case 2:
                    return Loc.T("vfolk_ours_" + spot.Arg);
                default:
                    return Loc.T("vfolk_place_" + spot.Arg);
            }
        }

        /// <summary>
        /// What to put on the map for a rumour the player has been told: placed
        /// roughly where the thing is, not exactly, and only once.
        /// </summary>
        private static void Pin(VillageErrands.Spot spot, Vector3 from)
        {
            Minimap map = Minimap.instance;
            // Pins are added only while the RumourPins setting is on.
            if (RumourPins == null || !RumourPins.Value || map == null || spot == null)
            {
                return;
            }

            string name = Loc.T("vfolk_pin", Thing(spot));
            // Placed where the village says the thing roughly is, not where the server
            // knows it.
            uint seed = VillageLore.Seed(Mathf.RoundToInt(spot.At.x), Mathf.RoundToInt(spot.At.z));
            float bearing = VillageLore.Pick(seed, 31, 360);
            float dist = 20 + VillageLore.Pick(seed, 32, 40);
            Vector3 shown = spot.At + Quaternion.Euler(0f, bearing, 0f) * new Vector3(0f, 0f, dist);

            // A rumour told twice is not two pins.
            var pins = MapPins != null ? MapPins(map) : null;
            // A pin with the same name within 150 m of the shown point counts as this rumour
            // already pinned, so telling it again adds nothing.
            if (pins != null)
            {
                foreach (var pin in pins)
                {
                    if (pin != null && pin.m_name == name
                        && Utils.DistanceXZ(pin.m_pos, shown) < 150f)
                    {
                        return;
                    }
                }
            }

            // Added as a saved pin that is not checked. The world size of 160 and double size draw
            // it as a wide marker rather than an exact point.
            Minimap.PinData made = map.AddPin(shown, Minimap.PinType.Icon3, name, true, false);
            if (made != null)
            {
                made.m_worldSize = 160f;
                made.m_doubleSize = true;
            }
        }

        private static void WorkPage()
        {
            var text = new StringBuilder(Loc.T("vfolk_" + Role + "_work"));
            KeyValuePair<string, Action> back = Choice("vfolk_back", () => Go(PageRoot));

            // The work page is drawn only from the server's answer. Until one arrives, it shows a
            // waiting line and Back.
            if (_reply == null)
            {
                Show(text.Append("\n\n").Append(Loc.T("vfolk_waiting")).ToString(), back);
                return;
            }

            Vector3 here = _reply.Centre;
            if (_reply.Active != null)
            {
                VillageErrands.Errand active = _reply.Active;
                // The player's active errand belongs to another settlement, so here it can only be
                // dropped (verb 3).
                if (!_reply.ActiveHere)
                {
                    // The work belongs to another settlement.
                    text.Append("\n\n").Append(Loc.T("vfolk_work_elsewhere"));
                    Show(text.ToString(),
                        Choice("vfolk_work_drop", () => Ask(3, 0)),
                        back);
                    return;
                }

                text.Append("\n\n").Append(Describe(active, here));
                bool ready;
                // A kind 0 errand is ready when the inventory holds enough of its item, counted
                // now. For other kinds the server's Done count is compared with Need, and kind 2
                // uses the defend wording.
                if (active.Kind == 0)
                {
                    int held = Held(active.Target);
                    ready = held >= active.Need;
                    text.Append("\n").Append(Loc.T("vfolk_work_have", held, active.Need));
                }
                else
                {
                    ready = active.Done >= active.Need;
                    text.Append("\n").Append(Loc.T(
                        active.Kind == 2
                            ? (ready ? "vfolk_work_defended" : "vfolk_work_waiting_raid")
                            : "vfolk_work_progress",
                        active.Done, active.Need));
                }

                var choices = new List<KeyValuePair<string, Action>>();
                if (ready)
                {
                    // Hand-in is offered only when ready. HandIn checks again for item errands.
                    choices.Add(Choice("vfolk_work_hand_in", HandIn));
                }
                choices.Add(Choice("vfolk_work_drop", () => Ask(3, 0)));
                choices.Add(back);
                Show(text.ToString(), choices.ToArray());
                return;
            }

            // With no active errand: already done today, nothing on offer, or the offer with its
            // coin reward and a Take button that sends verb 1.
            if (_reply.DoneToday)
            {
                Show(text.Append("\n\n").Append(Loc.T("vfolk_work_done_today")).ToString(), back);
            }
            else if (_reply.Offer == null)
            {
                Show(text.Append("\n\n").Append(Loc.T("vfolk_work_none")).ToString(), back);
            }
            else
            {
                text.Append("\n\n").Append(Describe(_reply.Offer, here));
                text.Append("\n\n").Append(Loc.T("vfolk_work_reward", _reply.OfferCoins));
                Show(text.ToString(),
                    Choice("vfolk_work_take", () => Ask(1, 0)),
                    back);
            }
        }

        /// <summary>
        /// Kind 0 is a bring errand. Kind 1 is a camp, or nearby clearing when the target is
        /// "near". Any other kind is a defence.
        /// </summary>
        private static string Describe(VillageErrands.Errand errand, Vector3 here)
        {
            switch (errand.Kind)
            {
                case 0:
                    return Loc.T("vfolk_errand_bring", errand.Need, ItemName(errand.Target));
                case 1:
                    if (errand.Target == "near")
                    {
                        return Loc.T("vfolk_errand_near", errand.Need);
                    }
                    // The camp is pointed at, and marked on the map.
                    Pin(new VillageErrands.Spot { Kind = 3, Arg = errand.Target, At = errand.At }, here);
                    return Loc.T("vfolk_errand_camp", errand.Need, Loc.T("vfolk_place_" + errand.Target),
                        VillageLore.Direction(here, errand.At), VillageLore.Distance(here, errand.At));
                default:
                    return Loc.T("vfolk_errand_defend");
            }
        }

        // --- items -------------------------------------------------------------

        private static ItemDrop DropOf(string prefab)
        {
            // Null when ObjectDB is not ready, the name is empty, or the prefab has no ItemDrop.
            GameObject asset = ObjectDB.instance != null && !string.IsNullOrEmpty(prefab)
                ? ObjectDB.instance.GetItemPrefab(prefab)
                : null;
            return asset != null ? asset.GetComponent<ItemDrop>() : null;
        }

        private static string ItemName(string prefab)
        {
            ItemDrop drop = DropOf(prefab);
            if (drop == null || drop.m_itemData?.m_shared == null)
            {
                // Without a known item the prefab name itself is shown.
                return prefab;
            }
            return Localize(drop.m_itemData.m_shared.m_name);
        }

        private static int Held(string prefab)
        {
            Player me = Player.m_localPlayer;
            ItemDrop drop = DropOf(prefab);
            if (me == null || drop == null || drop.m_itemData?.m_shared == null)
            {
                return 0;
            }
            // Counted by the item's shared display name rather than by prefab, the same name used
            // when the goods are removed in OnAnswer.
            return me.GetInventory().CountItems(drop.m_itemData.m_shared.m_name, -1, true);
        }

        /// <summary>
        /// Sends the hand-in (verb 2). Item errands are checked here first, and their target and
        /// count are remembered so OnAnswer takes the goods only once the server confirms.
        /// </summary>
        private static void HandIn()
        {
            VillageErrands.Errand active = _reply?.Active;
            if (active == null)
            {
                return;
            }

            int held = 0;
            _handing = "";
            _handingNeed = 0;
            if (active.Kind == 0)
            {
                held = Held(active.Target);
                if (held < active.Need)
                {
                    // Shown here as well, so the player is not left waiting for the
                    // server's say-so to learn this.
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center, Loc.T("vfolk_code_5"), 0, null);
                    return;
                }
                _handing = active.Target;
                _handingNeed = active.Need;
            }

            // Non-item errands send a held count of 0.
            Ask(2, held);
        }

        private static void Farewell()
        {
            // Speaker and role are copied before Close, since Close nulls _speaker.
            Character speaker = _speaker;
            string role = Role;
            Close();
            Chat chat = Chat.instance;
            if (speaker != null && chat != null)
            {
                // The goodbye is shown as NPC text 1.9 m above the villager, culled beyond 20 m
                // and gone after 4 seconds.
                chat.SetNpcText(speaker.gameObject, Vector3.up * 1.9f, 20f, 4f, "",
                    Loc.T("vfolk_" + role + "_bye"), false);
            }
        }

        // --- the server's word -----------------------------------------------

        private static void Ask(int verb, int held)
        {
            if (ZNet.instance == null)
            {
                return;
            }

            // The request is format version 1, then the verb, then the held count. OnAnswer drops
            // any answer whose first int is not 1.
            var package = new ZPackage();
            package.Write(1);
            package.Write(verb);
            package.Write(held);

            if (ZNet.instance.IsServer())
            {
                // When this machine is the server, the ask goes straight to the handler. It gets a
                // new package from the bytes so reading starts at the beginning and not where
                // writing ended.
                VillageErrands.OnAsk(ZNet.GetUID(), new ZPackage(package.GetArray()));
                return;
            }

            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server != null && ZRoutedRpc.instance != null)
            {
                // A client sends the request to the server peer through a routed RPC. Without a
                // server peer the ask is dropped and the page stays as it is.
                ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, "CysaRa_VillageTalkAsk", package);
            }
        }

        internal static void OnAnswer(long sender, ZPackage package)
        {
            // Only packages sent by the server are read.
            if (package == null || !ConfigSync.FromServer(sender))
            {
                return;
            }

            int verb;
            int code;
            Reply reply = null;
            try
            {
                if (package.ReadInt() != 1)
                {
                    return;
                }
                verb = package.ReadInt();
                code = package.ReadInt();
                package.ReadInt();
                // The flag says whether a settlement block follows. Without it the answer still
                // gives its message but _reply is left as it was.
                if (package.ReadBool())
                {
                    reply = new Reply
                    {
                        Centre = package.ReadVector3(),
                        Start = package.ReadBool(),
                        Reputation = Mathf.Clamp(package.ReadInt(), -100, 100),
                        Oath = package.ReadInt(),
                        Clan = package.ReadInt(),
                        Level = Mathf.Clamp(package.ReadInt(), 0, 5),
                        Days = package.ReadSingle(),
                        RaidThreat = package.ReadBool()
                    };
                    if (package.ReadBool())
                    {
                        reply.Active = VillageErrands.Read(package);
                        reply.ActiveHere = package.ReadBool();
                    }
                    reply.DoneToday = package.ReadBool();
                    if (package.ReadBool())
                    {
                        reply.Offer = VillageErrands.Read(package);
                        reply.OfferCoins = Mathf.Clamp(package.ReadInt(), 0, 100000);
                    }
                    // At most 32 spots are read, whatever count the package gives.
                    int count = Mathf.Clamp(package.ReadInt(), 0, 32);
                    for (int i = 0; i < count; i++)
                    {
                        reply.Spots.Add(new VillageErrands.Spot
                        {
                            Kind = package.ReadInt(),
                            Arg = package.ReadString() ?? "",
                            At = package.ReadVector3()
                        });
                    }
                }
            }
            catch (Exception)
            {
                // Any read failure drops the whole answer, so a half-read reply never replaces
                // _reply.
                return;
            }

            Player me = Player.m_localPlayer;

            // The hand-in was confirmed: the goods are taken now.
            if (verb == 2 && code == 0 && me != null && !string.IsNullOrEmpty(_handing))
            {
                ItemDrop drop = DropOf(_handing);
                if (drop?.m_itemData?.m_shared != null)
                {
                    me.GetInventory().RemoveItem(drop.m_itemData.m_shared.m_name, _handingNeed, -1, true);
                }
            }

            // Every other verb ends the pending hand-in and shows a message: code 0 gives
            // "vfolk_done_<verb>", such as vfolk_done_3 for a drop, and any other code gives
            // "vfolk_code_<code>".
            if (verb != 0) // A plain hello is not feedback.
            {
                _handing = "";
                _handingNeed = 0;
                if (me != null)
                {
                    me.Message(MessageHud.MessageType.Center,
                        Loc.T(code == 0
                            ? "vfolk_done_" + verb.ToString(CultureInfo.InvariantCulture)
                            : "vfolk_code_" + code.ToString(CultureInfo.InvariantCulture)));
                }
            }

            if (reply != null)
            {
                _reply = reply;
            }
            // An answer that arrives after the talk has closed still updates _reply, but draws
            // nothing.
            if (_panel != null)
            {
                Render();
            }
        }

        // --- the speaker's component -----------------------------------------

        internal sealed class Talker : MonoBehaviour, Interactable
        {
            /// <summary>
            /// Only the local player's plain press opens a talk. A held press, another player, or
            /// the feature being off is declined.
            /// </summary>
            public bool Interact(Humanoid user, bool hold, bool alt)
            {
                Player player = user as Player;
                if (hold || player == null || player != Player.m_localPlayer || !On)
                {
                    return false;
                }

                Character speaker = GetComponent<Character>();
                if (speaker == null || speaker.IsDead())
                {
                    return false;
                }

                Open(speaker);
                return true;
            }

            public bool UseItem(Humanoid user, ItemDrop.ItemData item)
            {
                return false;
            }
        }

        /// <summary>
        /// The village's lore runestone, read against the settlement it stands in.
        /// </summary>
        internal sealed class Stone : MonoBehaviour, Hoverable, Interactable
        {
            /// <summary>
            /// Time of the next check. Update looks at On only every 3 seconds.
            /// </summary>
            private float _next;
            /// <summary>
            /// Starts as shown, so a stone built while the feature is off is hidden at its first
            /// check.
            /// </summary>
            private bool _shown = true;

            /// <summary>
            /// Hide the stone while the feature is off, and show it again without a
            /// restart.
            /// </summary>
            private void Update()
            {
                if (Time.time < _next)
                {
                    return;
                }
                // Renderers and colliders of every child, inactive ones too, follow On. The stone
                // is never destroyed, so it comes back when the setting is turned on again.
                _next = Time.time + 3f;

                bool want = On;
                if (want == _shown)
                {
                    return;
                }
                _shown = want;
                foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
                {
                    r.enabled = want;
                }
                foreach (Collider c in GetComponentsInChildren<Collider>(true))
                {
                    c.enabled = want;
                }
            }

            public string GetHoverName()
            {
                // With the feature off, both hover lines are empty.
                return On ? Loc.T("vfolk_stone_name") : "";
            }

            public float GetHoverOffset()
            {
                return 0f;
            }

            public string GetHoverText()
            {
                return On
                    ? VillageTalk.Localize(Loc.T("vfolk_stone_name")
                        + "\n[<color=yellow><b>$KEY_Use</b></color>] " + Loc.T("vfolk_stone_read"))
                    : "";
            }

            public bool Interact(Humanoid user, bool hold, bool alt)
            {
                Player player = user as Player;
                if (hold || !On || player == null || player != Player.m_localPlayer || TextViewer.instance == null)
                {
                    return false;
                }

                // The settlement this stone stands in, from what has been asked.
                VillageLife.Known known = VillageLife.KnownNear(transform.position, 40f);
                if (known == null)
                {
                    // Ask again so the next time has something to say.
                    VillageLife.AskSoon();
                    player.Message(MessageHud.MessageType.Center, Loc.T("vfolk_stone_worn"));
                    return false;
                }

                // The tale shown comes from the settlement's chronicle, not from a villager's
                // _tale.
                var chronicle = VillageLore.Of(known.Centre);
                string tale = VillageLore.History(known.Centre, known.Start)
                    + "\n\n" + Loc.T("vlore_tale_title_" + chronicle.Tale.ToString(CultureInfo.InvariantCulture)) + "\n"
                    + Loc.T("vlore_tale_" + chronicle.Tale.ToString(CultureInfo.InvariantCulture));
                // Shown in the game's rune style, titled with the settlement's shown name.
                TextViewer.instance.ShowText(TextViewer.Style.Rune,
                    VillageLore.Shown(known.Centre, known.Start), tale, true);
                return true;
            }

            public bool UseItem(Humanoid user, ItemDrop.ItemData item)
            {
                return false;
            }
        }

        // --- the work's shape -------------------------------------------------

        /// <summary>The child's size.</summary>
        private const float ChildSize = 0.72f;

        /// <summary>
        /// Page ids held in _page. Any value not listed falls to the root page in Render.
        /// </summary>
        private const int PageRoot = 0;
        private const int PageAbout = 1;
        private const int PageNews = 2;
        private const int PageWork = 3;
        private const int PageTale = 4;
        private const int PageRedEye = 5;

        /// <summary>How near a villager must be to be talked to.</summary>
        private const float Reach = 7f;

        private static GameObject _panel;
        private static Text _title;
        private static Text _subtitle;
        private static Text _body;
        /// <summary>
        /// Buttons of the current page only. Choices destroys and clears them before making new
        /// ones.
        /// </summary>
        private static readonly List<GameObject> Buttons = new List<GameObject>();
        /// <summary>
        /// ZDO ids already shaped, cleared when it grows past 512 and on Reset.
        /// </summary>
        private static readonly HashSet<ZDOID> Shaped = new HashSet<ZDOID>();

        // --- the hover's last answer ------------------------------------------

        private static ZDO _hoverZdo;
        /// <summary>
        /// The input, output and expiry of the last hover text, checked together with _hoverZdo.
        /// </summary>
        private static string _hoverIn;
        private static string _hoverOut;
        private static float _hoverUntil;

        // --- the talk as it stands --------------------------------------------

        private static Character _speaker;
        /// <summary>
        /// Set in Open. Unlike _speaker, Close does not clear it.
        /// </summary>
        private static ZDOID _speakerId;
        private static int _role;
        private static int _page;
        private static int _tale;
        private static Reply _reply;
        /// <summary>
        /// Empty until Open sets it from the villager's ZDO.
        /// </summary>
        private static string _name = "";
        /// <summary>
        /// Item prefab and count of a pending hand-in. OnAnswer uses them and then resets them on
        /// any verb other than 0.
        /// </summary>
        private static string _handing = "";
        private static int _handingNeed;

        /// <summary>What the server said, kept until the next word.</summary>
        private sealed class Reply
        {
            public Vector3 Centre;
            public bool Start;
            public int Reputation;
            public int Oath;
            public int Clan;
            public int Level;
            /// <summary>
            /// -1 marks that no days figure was given, and AboutText then falls back to the local
            /// estimate.
            /// </summary>
            public float Days = -1f;
            public bool RaidThreat;
            public VillageErrands.Errand Active;
            public bool ActiveHere;
            public bool DoneToday;
            public VillageErrands.Errand Offer;
            public int OfferCoins;
            /// <summary>
            /// The rumour spots the news page walks, at most 32 as read in OnAnswer.
            /// </summary>
            public readonly List<VillageErrands.Spot> Spots = new List<VillageErrands.Spot>();
        }
    }
}
