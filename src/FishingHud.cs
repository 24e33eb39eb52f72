using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    // The reel-in screen: the meter, the catch zone, the fish's shadow and which way it is
    // turning, with one message at a time underneath.
    // Its own rect tree under the game's UI root, built once, shown and hidden.
    internal static class FishingHud
    {
        // Inherited parchment and gold, with a hot colour for the zone once the line is
        // pulled past it.
        private static readonly Color Dim = new Color32(12, 8, 16, 235);
        private static readonly Color ZoneColour = new Color32(217, 164, 65, 150);
        private static readonly Color ZoneHot = new Color32(184, 50, 58, 170);
        private static readonly Color Shade = new Color(0.05f, 0.04f, 0.06f, 0.95f);

        // The needle inside the zone.
        private static readonly Color Good = new Color32(132, 196, 120, 255);

        // The warning colour running from the zone's top up to the breaking point.
        private static readonly Color Warm = new Color32(232, 150, 60, 255);

        // Below the slack edge the needle goes cool.
        private static readonly Color Loose = new Color32(150, 170, 196, 255);

        const float Width = 540f;
        const float Height = 132f;
        const float Track = 480f;

        static Image _needleImage;

        static GameObject _root;
        static RectTransform _card;
        static Text _name;
        static Text _line;
        static Text _hint;
        static RectTransform _zone;
        static Image _zoneImage;
        static RectTransform _needle;
        static Image _trackImage;
        static RectTransform _stamina;
        static Image _staminaImage;
        static RectTransform _fish;
        static Image _fishImage;
        static Image _fishRing;
        static Text _arrow;
        static Text _jump;
        static RectTransform _bite;
        static Image _biteRing;
        static Text _biteMark;
        static RectTransform _trophy;
        static float _trophyUntil;
        static float _shownAt;

        // How far across the track the shadow actually is, eased rather than jumped there,
        // so "which way, and how fast" has to be read rather than seen one instant too late.
        static float _fishX;

        static bool Headless
        {
            // The HUD needs the custom GUI root and a GUI manager, and draws nothing on a headless
            // instance.
            get { return GUIManager.IsHeadless() || GUIManager.CustomGUIBack == null || GUIManager.Instance == null; }
        }

        static void Build()
        {
            // The tree is built only once. Reset is the only way to rebuild it.
            if (_root != null || Headless)
                return;

            RectTransform parent = GUIManager.CustomGUIBack.transform as RectTransform;
            RectTransform root = ArmourPaintPanel.NewRect("CysaRaFishing", parent);
            ArmourPaintPanel.Stretch(root, 0f, 0f, 0f, 0f);
            _root = root.gameObject;

            // The reel sits at the bottom of the screen -- low enough that the water it is
            // pulling the fish out of is still what you are looking at.
            _card = ArmourPaintPanel.NewRect("Card", root);
            _card.anchorMin = new Vector2(0.5f, 0f);
            _card.anchorMax = new Vector2(0.5f, 0f);
            _card.pivot = new Vector2(0.5f, 0f);
            _card.sizeDelta = new Vector2(Width, Height);
            _card.anchoredPosition = new Vector2(0f, 150f);
            // None of the HUD takes raycasts, so it never catches clicks meant for the game.
            ArmourPaintPanel.Fill(_card.gameObject, ArmourPaintPanel.Round, Dim).raycastTarget = false;

            RectTransform glowRt = ArmourPaintPanel.NewRect("Glow", _card);
            ArmourPaintPanel.Stretch(glowRt, 0f, 0f, 0f, 0f);
            Image glow = glowRt.gameObject.AddComponent<Image>();
            glow.sprite = ArmourPaintPanel.Glow;
            glow.color = ArmourPaintPanel.Top;
            glow.raycastTarget = false;

            RectTransform border = ArmourPaintPanel.NewRect("Border", _card);
            ArmourPaintPanel.Stretch(border, 0f, 0f, 0f, 0f);
            ArmourPaintPanel.Fill(border.gameObject, ArmourPaintPanel.RingSprite, ArmourPaintPanel.Edge).raycastTarget = false;

            // Two lines: the name on the left, the line's length on the right.
            _name = ArmourPaintPanel.Label(_card, "", 20, ArmourPaintPanel.Gold, TextAnchor.MiddleLeft, true);
            _name.horizontalOverflow = HorizontalWrapMode.Overflow;
            ArmourPaintPanel.Place(_name.rectTransform, 18f, 6f, 360f, 28f);

            _line = ArmourPaintPanel.Label(_card, "", 16, ArmourPaintPanel.TextColor, TextAnchor.MiddleRight, false);
            ArmourPaintPanel.Place(_line.rectTransform, 362f, 6f, 160f, 28f);

            RectTransform hairline = ArmourPaintPanel.NewRect("Hairline", _card);
            ArmourPaintPanel.Place(hairline, 10f, 36f, Width - 20f, 2f);
            Image hairImage = hairline.gameObject.AddComponent<Image>();
            hairImage.sprite = ArmourPaintPanel.Hairline;
            hairImage.raycastTarget = false;

            const float trackX = 30f;

            // The reel: a neutral track, the pale zone in it, the needle on it.
            RectTransform trackRt = ArmourPaintPanel.NewRect("Track", _card);
            ArmourPaintPanel.Place(trackRt, trackX, 70f, Track, 22f);
            _trackImage = ArmourPaintPanel.Fill(trackRt.gameObject, ArmourPaintPanel.Round, ArmourPaintPanel.Dark);
            _trackImage.raycastTarget = false;

            _zone = ArmourPaintPanel.NewRect("Zone", trackRt);
            _zoneImage = ArmourPaintPanel.Fill(_zone.gameObject, ArmourPaintPanel.Round, ZoneColour);
            _zoneImage.raycastTarget = false;

            _needle = ArmourPaintPanel.NewRect("Needle", trackRt);
            _needleImage = ArmourPaintPanel.Fill(_needle.gameObject, ArmourPaintPanel.Pill, ArmourPaintPanel.TextColor);
            _needleImage.raycastTarget = false;

            RectTransform edgeRt = ArmourPaintPanel.NewRect("Edge", trackRt);
            ArmourPaintPanel.Stretch(edgeRt, 0f, 0f, 0f, 0f);
            ArmourPaintPanel.Fill(edgeRt.gameObject, ArmourPaintPanel.RingSprite, ArmourPaintPanel.Edge).raycastTarget = false;

            // The fish's stamina, under the reel.
            RectTransform sbRt = ArmourPaintPanel.NewRect("StaminaBack", _card);
            ArmourPaintPanel.Place(sbRt, trackX, 98f, Track, 6f);
            ArmourPaintPanel.Fill(sbRt.gameObject, ArmourPaintPanel.Pill, ArmourPaintPanel.Dark).raycastTarget = false;

            _stamina = ArmourPaintPanel.NewRect("Stamina", sbRt);
            _staminaImage = ArmourPaintPanel.Fill(_stamina.gameObject, ArmourPaintPanel.Pill, ArmourPaintPanel.Purple);
            _staminaImage.raycastTarget = false;

            // The fish, as what it is: its own item icon, where there is one.
            _fish = ArmourPaintPanel.NewRect("Fish", _card);
            _fish.sizeDelta = new Vector2(30f, 30f);
            _fish.anchorMin = new Vector2(0f, 1f);
            _fish.anchorMax = new Vector2(0f, 1f);
            _fish.pivot = new Vector2(0.5f, 0.5f);
            _fishImage = _fish.gameObject.AddComponent<Image>();
            _fishImage.preserveAspect = true;
            _fishImage.raycastTarget = false;

            // The jump's window, as a ring around the fish. Off until there is a window.
            RectTransform ringRt = ArmourPaintPanel.NewRect("Ring", _fish);
            // The jump ring sits 6 px outside the fish icon on every side.
            ArmourPaintPanel.Stretch(ringRt, -6f, -6f, -6f, -6f);
            _fishRing = ArmourPaintPanel.Fill(ringRt.gameObject, ArmourPaintPanel.RingSprite, ArmourPaintPanel.Gold);
            _fishRing.raycastTarget = false;

            _arrow = ArmourPaintPanel.Label(_fish, "", 20, ArmourPaintPanel.GoldLit, TextAnchor.MiddleCenter, true);
            _arrow.horizontalOverflow = HorizontalWrapMode.Overflow;
            ArmourPaintPanel.Place(_arrow.rectTransform, 30f, 0f, 30f, 30f);

            // The current message, given the width of the card rather than the zone.
            _jump = ArmourPaintPanel.Label(_card, "", 15, ArmourPaintPanel.GoldLit, TextAnchor.MiddleCenter, false);
            _jump.horizontalOverflow = HorizontalWrapMode.Overflow;
            // The message and the hint share one rect. The hint is only filled when the message is
            // empty, so the two never draw over each other.
            ArmourPaintPanel.Place(_jump.rectTransform, 0f, 104f, Width, 24f);

            _hint = ArmourPaintPanel.Label(_card, "", 13, ArmourPaintPanel.Muted, TextAnchor.MiddleCenter, false);
            _hint.horizontalOverflow = HorizontalWrapMode.Overflow;
            ArmourPaintPanel.Place(_hint.rectTransform, 0f, 104f, Width, 24f);

            // The bell, centred low on the screen.
            _bite = ArmourPaintPanel.NewRect("Bite", root);
            _bite.anchorMin = new Vector2(0.5f, 0.5f);
            _bite.anchorMax = new Vector2(0.5f, 0.5f);
            _bite.sizeDelta = new Vector2(64f, 64f);
            _bite.anchoredPosition = new Vector2(0f, -120f);
            ArmourPaintPanel.Fill(_bite.gameObject, ArmourPaintPanel.Round, Dim).raycastTarget = false;

            RectTransform ringRect = ArmourPaintPanel.NewRect("Ring", _bite);
            ArmourPaintPanel.Stretch(ringRect, 0f, 0f, 0f, 0f);
            _biteRing = ArmourPaintPanel.Fill(ringRect.gameObject, ArmourPaintPanel.RingSprite, ArmourPaintPanel.Gold);
            _biteRing.raycastTarget = false;

            _biteMark = ArmourPaintPanel.Label(_bite, "!", 34, ArmourPaintPanel.GoldLit, TextAnchor.MiddleCenter, true);
            ArmourPaintPanel.Stretch(_biteMark.rectTransform, 0f, 0f, 0f, 0f);
            // The bell starts hidden and only WaitFrame turns it on.
            _bite.gameObject.SetActive(false);

            // The card starts hidden so that Show can tell its first frame from the rest.
            _card.gameObject.SetActive(false);
        }

        // ---------------- the fight ----------------

        internal static void Show()
        {
            FishFightState run = FishingFight.Current;
            if (run == null || Headless)
                return;

            Build();
            if (_root == null)
                return;

            // The fight timer and the shadow's start are only reset when the card goes from hidden
            // to shown. Later frames keep easing from where the shadow was, and the hint's six
            // seconds count from the start of the fight.
            if (!_card.gameObject.activeSelf)
            {
                _card.gameObject.SetActive(true);
                _shownAt = Time.time;
                _fishX = 0.55f;
            }

            // A fight in progress replaces the bite bell.
            _bite.gameObject.SetActive(false);

            // The catch zone, centred on the track; the tension is judged by the same edges
            // the zone is drawn from, so what the player is looking at is what decides the fight.
            float zoneTop = 0.55f + run.Zone;
            float zoneBottom = 0.55f - run.Zone;
            _zone.anchorMin = new Vector2(zoneBottom, 0f);
            _zone.anchorMax = new Vector2(zoneTop, 1f);
            _zone.offsetMin = Vector2.zero;
            _zone.offsetMax = Vector2.zero;

            // Both edges are inclusive, so a needle sitting exactly on an edge counts as in the
            // zone.
            bool inZone = run.Tension >= zoneBottom && run.Tension <= zoneTop;
            // Without a tune, tension under 0.15 counts as slack.
            float slackEdge = run.Tune != null ? run.Tune.SlackUnder : 0.15f;

            // The zone warms towards gold with the flow while the needle is in it, and heats
            // towards red once the tension passes its top.
            Color zoneCalm = Color.Lerp(ZoneColour,
                new Color(ArmourPaintPanel.GoldLit.r, ArmourPaintPanel.GoldLit.g, ArmourPaintPanel.GoldLit.b, 0.75f),
                inZone ? 0.5f * run.Flow : 0f);
            _zoneImage.color = run.Tension > zoneTop
                ? Color.Lerp(ZoneColour, ZoneHot, Mathf.Clamp01((run.Tension - zoneTop) / 0.25f))
                : zoneCalm;

            // The needle: red at the break, warm past the zone, green in it, cool when slack.
            if (_needleImage != null)
            {
                Color tip;
                // The break check comes first because a tension of 1 or more is also above the
                // zone's top.
                if (run.Tension >= 1f) tip = ArmourPaintPanel.Red;
                else if (run.Tension > zoneTop)
                {
                    // Progress past the zone is measured over whatever room is left up to 1. The
                    // 0.05 floor keeps the divisor from collapsing when the zone's top reaches the
                    // break. For example, top 0.70 and tension 0.85 gives 0.15 / 0.30 = 0.5,
                    // halfway from warm to red.
                    float past = (run.Tension - zoneTop) / Mathf.Max(0.05f, 1f - zoneTop);
                    tip = Color.Lerp(Warm, ArmourPaintPanel.Red, Mathf.Clamp01(past));
                }
                else if (inZone)
                    tip = Color.Lerp(Good, Color.white, 0.35f * run.Flow);
                else if (run.Tension < slackEdge) tip = Loose;
                else tip = ArmourPaintPanel.TextColor;
                _needleImage.color = tip;
            }

            // The needle and the track share one scale and one pill-cap, so where "straight
            // on the rod" sits is read off the same line the catch zone is read off.
            float pos = Mathf.Clamp01(run.Tension);

            // The needle shivers for as long as the line is at the breaking point.
            float shiver = run.Tension >= 1f ? Mathf.Sin(Time.time * 50f) * 2f : 0f;

            _needle.anchorMin = new Vector2(pos, 0f);
            _needle.anchorMax = new Vector2(pos, 1f);
            _needle.pivot = new Vector2(0.5f, 0.5f);
            _needle.sizeDelta = new Vector2(6f, 8f);
            _needle.anchoredPosition = new Vector2(shiver, 0f);

            // The track lightens while the tension is under the slack edge.
            _trackImage.color = run.Tension < slackEdge
                ? Color.Lerp(ArmourPaintPanel.Dark, ArmourPaintPanel.Card, 0.6f)
                : ArmourPaintPanel.Dark;

            _stamina.anchorMin = Vector2.zero;
            // Stamina is clamped so an out-of-range value cannot push the bar past either end of
            // its back.
            _stamina.anchorMax = new Vector2(Mathf.Clamp01(run.Stamina), 1f);
            _stamina.offsetMin = Vector2.zero;
            _stamina.offsetMax = Vector2.zero;

            // A tired fish's bar pulses gold; otherwise it runs from purple to gold as it drains.
            float wheel = 0.5f + 0.5f * Mathf.Sin(Time.time * 6f);
            _staminaImage.color = run.Tired
                ? Color.Lerp(ArmourPaintPanel.Gold, ArmourPaintPanel.GoldLit, wheel)
                : Color.Lerp(ArmourPaintPanel.Gold, ArmourPaintPanel.Purple, run.Stamina);

            // What kind it is, once the fight has revealed it.
            string kind = run.Revealed ? run.Catch.Name : Loc.T("fish_unknown");

            // Stars read as `*` characters after the name.
            if (run.Revealed && run.Catch.Special == FishSpecial.None
                && run.Catch.Stars > 1)
                kind += "  " + new string('*', run.Catch.Stars - 1);

            // A fight in several phases gets a count badge.
            if (run.Revealed && run.Phases != null && run.Phases.Length > 1)
                kind += "  " + Loc.T("fish_phase_mark", run.Phase + 1, run.Phases.Length);

            _name.text = kind;
            _name.color = run.Revealed && run.Catch.Kind != null
                          && run.Catch.Kind.Rarity == FishRarity.Legendary
                          && run.Catch.Special == FishSpecial.None
                ? ArmourPaintPanel.GoldLit
                : ArmourPaintPanel.Gold;
            // Invariant culture keeps the decimal point a dot whatever the system locale.
            _line.text = Loc.T("fish_line", run.Line.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture));

            // The fish: its shadow eases across the track towards where the run has taken
            // it, and its icon is the fish's own; before the reveal it is only a shadow.
            float targetX = 0.55f + (run.Running && run.Side != 0 ? run.Side * 0.32f : 0f);
            // The shadow moves at most 0.9 of the track per second, so a full swing from 0.23 to
            // 0.87 (0.64) takes about 0.7 s.
            _fishX = Mathf.MoveTowards(_fishX, targetX, Time.deltaTime * 0.9f);
            float fishPadding = 30f;

            // Its own little rise and fall while the jump's window is closing.
            float leap = run.JumpPhase == 2
                ? Mathf.Sin((0.8f - run.JumpLeft) / 0.8f * Mathf.PI) * 16f
                : 0f;
            // This maps the 0..1 position onto the 480-px track, offset by the same 30 px the
            // track starts at. The fish is hung 54 px below the card's top edge, with the leap
            // added upward.
            _fish.anchoredPosition = new Vector2(fishPadding + _fishX * Track, -54f + leap);

            Sprite icon = Icon(run.Catch);
            _fishImage.sprite = icon;
            _fishImage.enabled = icon != null;
            _fishImage.color = run.Revealed ? Color.white : Shade;

            // The ring around the fish: while the jump is coming it closes in on the fish in
            // gold; while the window is open it sits on the fish, red if the player is reeling.
            if (run.JumpPhase == 1)
            {
                _fishRing.enabled = true;
                // The ring closes from 1.6× at JumpLeft = 0.45 to 1× at 0. If JumpLeft starts
                // above 0.45, grown is negative and the ring starts larger.
                float grown = 1f - run.JumpLeft / 0.45f;
                _fishRing.rectTransform.localScale = Vector3.one * (1.6f - 0.6f * grown);
                _fishRing.color = ArmourPaintPanel.Gold;
            }
            else if (run.JumpPhase == 2)
            {
                _fishRing.enabled = true;
                _fishRing.rectTransform.localScale = Vector3.one;
                _fishRing.color = run.Reeling ? ArmourPaintPanel.Red : ArmourPaintPanel.GoldLit;
            }
            else
                _fishRing.enabled = false;

            // A run with no side points straight down. No run shows no arrow.
            _arrow.text = !run.Running ? "" : run.Side < 0 ? "<" : run.Side > 0 ? ">" : "v";
            // The arrow sits 30 px to the side the fish is heading. A downward run uses the
            // right-hand spot.
            _arrow.rectTransform.anchoredPosition = new Vector2(run.Side < 0 ? -30f : 30f, 0f);

            // One message at a time, the most urgent first.
            string message = "";
            // The order here is the priority: jump, then run, then break, then slack, then tired.
            // The first match wins.
            if (run.JumpPhase > 0) message = Loc.T("fish_jump");
            else if (run.Running && run.Side != 0) message = Loc.T(run.Side < 0 ? "fish_run_left" : "fish_run_right");
            else if (run.Running) message = Loc.T("fish_run_down");
            else if (run.Tension >= 1f) message = Loc.T("fish_easy");
            else if (run.Tension < slackEdge && run.Slack > 0.6f) message = Loc.T("fish_slack");
            else if (run.Tired) message = Loc.T("fish_tired");

            _jump.text = message;

            // A tired fish's message pulses while nothing else is happening.
            Color pale = ArmourPaintPanel.GoldLit;
            // The pulse runs the alpha from 0.55 to 1.0, and only when the tired message is the
            // one showing.
            Color urgent = message.Length > 0 && run.Tired && run.JumpPhase == 0
                           && !run.Running ? new Color(pale.r, pale.g, pale.b, 0.55f + 0.45f * wheel) : pale;
            _jump.color = urgent;

            // The hint reads out the real control, because clicking is not the only way to
            // drive this reel.
            string hint = "";
            if (message.Length == 0)
            {
                // The control hint shows only during the first six seconds of the card and only
                // while no message is up. After that the situational hints take its place.
                if (Time.time - _shownAt < 6f)
                {
                    bool tap = Fishing.TapToReel != null && Fishing.TapToReel.Value;
                    hint = Loc.T(tap ? "fish_hint_tap" : "fish_hint");
                }
                else if (run.Revealed && run.Line < 8f
                         && run.Catch.Special == FishSpecial.None
                         && run.Catch.Kind != null && run.Catch.Kind.Bait
                         && run.Catch.Kind.Rarity < FishRarity.Rare)
                    hint = Loc.T("fish_live_hint");
                else if (run.Place != null && run.Place.Shoal)
                    hint = Loc.T("fish_shoal_hint");
            }

            _hint.text = hint;
        }

        // The fish's own icon, looked up once per catch and held -- the resource lookup is
        // not something to do every frame a fish is on the hook, and the whole fight only
        // ever has the one catch in it.
        static FishCatch _iconCatch;
        static Sprite _iconFor;

        static Sprite Icon(FishCatch made)
        {
            // This is a reference comparison, so a new FishCatch object always triggers a new
            // lookup, even for the same kind of fish.
            if (made == _iconCatch)
                return _iconFor;

            _iconCatch = made;
            _iconFor = null;
            string prefab = made.Special != FishSpecial.None
                ? FishingItems.SpecialPrefab(made.Special)
                : made.Kind?.Prefab;
            GameObject item = ObjectDB.instance != null && !string.IsNullOrEmpty(prefab)
                ? ObjectDB.instance.GetItemPrefab(prefab)
                : null;
            ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
            // Only the first icon of the item is used. An item without icons leaves the fish
            // blank.
            if (drop != null && drop.m_itemData.m_shared.m_icons != null && drop.m_itemData.m_shared.m_icons.Length > 0)
                _iconFor = drop.m_itemData.m_shared.m_icons[0];
            return _iconFor;
        }

        // ---------------- the bite and the result ----------------

        // One frame of the wait before the fight: the bell shows for as long as the bite
        // window lasts, its ring shrinking and reddening as the time runs out.
        internal static void WaitFrame()
        {
            if (_root == null)
            {
                // Once the bite window has passed there is nothing to show, so a tree that does
                // not exist yet is not built for it.
                if (Time.time - FishingFight.BiteAt > FishingFight.BiteWindow)
                    return;
                Build();
                if (_root == null)
                    return;
            }

            if (_card.gameObject.activeSelf)
                _card.gameObject.SetActive(false);

            float age = Time.time - FishingFight.BiteAt;
            // Time before BiteAt, or past the window, hides the bell.
            bool live = age >= 0f && age < FishingFight.BiteWindow;
            if (_bite.gameObject.activeSelf != live)
                _bite.gameObject.SetActive(live);

            if (live)
            {
                float runOut = 1f - age / FishingFight.BiteWindow;
                // With runOut going from 1 to 0, the ring shrinks from 1.6× to 0.7× and goes from
                // gold to red.
                _biteRing.rectTransform.localScale = Vector3.one * (0.7f + 0.9f * runOut);
                _biteRing.color = Color.Lerp(ArmourPaintPanel.Red, ArmourPaintPanel.GoldLit, runOut);
            }

            // The trophy keeps ageing while waiting for the next bite.
            TrophyFrame();
        }

        internal static void Hide()
        {
            if (_root == null)
                return;
            if (_card.gameObject.activeSelf)
                _card.gameObject.SetActive(false);
            if (_bite.gameObject.activeSelf)
                _bite.gameObject.SetActive(false);
            // The trophy outlives the fight and the bite, and keeps fading here after both are
            // hidden.
            TrophyFrame();
        }

        // The catch card ages and fades out on its own: a quick fade in, a hold, and a fade
        // out before it is destroyed.
        static void TrophyFrame()
        {
            if (_trophy == null)
                return;

            float left = _trophyUntil - Time.time;
            if (left <= 0f)
            {
                // The trophy is destroyed when its time is up.
                Object.Destroy(_trophy.gameObject);
                _trophy = null;
                return;
            }

            CanvasGroup canvas = _trophy.GetComponent<CanvasGroup>();
            if (canvas != null)
                canvas.alpha = Mathf.Clamp01(left / 0.8f) * Mathf.Clamp01((6.5f - left) / 0.4f);
        }

        internal static void Trophy(FishCatch made, bool record, bool perfect)
        {
            if (Headless || made == null || made.Kind == null)
                return;

            Build();
            if (_root == null)
                return;

            // Only one trophy exists at a time. A new catch replaces the card outright.
            if (_trophy != null)
                Object.Destroy(_trophy.gameObject);

            // The catch gets a plate, a hairline rule and its icon, near the top of the screen.
            _trophy = ArmourPaintPanel.NewRect("Trophy", _root.transform);
            _trophy.anchorMin = new Vector2(0.5f, 1f);
            _trophy.anchorMax = new Vector2(0.5f, 1f);
            _trophy.pivot = new Vector2(0.5f, 1f);
            _trophy.sizeDelta = new Vector2(440f, 200f);
            _trophy.anchoredPosition = new Vector2(0f, -150f);

            CanvasGroup canvas = _trophy.gameObject.AddComponent<CanvasGroup>();
            // The card starts invisible and TrophyFrame brings it in.
            canvas.alpha = 0f;

            ArmourPaintPanel.Fill(_trophy.gameObject, ArmourPaintPanel.Round, Dim).raycastTarget = false;

            RectTransform glowRt = ArmourPaintPanel.NewRect("Glow", _trophy);
            ArmourPaintPanel.Stretch(glowRt, 0f, 0f, 0f, 0f);
            Image glow = glowRt.gameObject.AddComponent<Image>();
            glow.sprite = ArmourPaintPanel.Glow;
            glow.color = ArmourPaintPanel.Top;
            glow.raycastTarget = false;

            RectTransform border = ArmourPaintPanel.NewRect("Border", _trophy);
            ArmourPaintPanel.Stretch(border, 0f, 0f, 0f, 0f);
            ArmourPaintPanel.Fill(border.gameObject, ArmourPaintPanel.RingSprite, ArmourPaintPanel.Edge).raycastTarget = false;

            // Rarity outranks a record for the heading. A record only names the card for common
            // catches.
            string label = Loc.T(made.Kind.Rarity == FishRarity.Legendary ? "fish_trophy_legendary"
                : made.Kind.Rarity == FishRarity.Rare ? "fish_trophy_rare"
                : record ? "fish_trophy_record" : "fish_trophy_new");
            Text head = ArmourPaintPanel.Label(_trophy, label, 15, ArmourPaintPanel.Muted, TextAnchor.MiddleCenter, false);
            ArmourPaintPanel.Place(head.rectTransform, 0f, 10f, 440f, 22f);

            Text name = ArmourPaintPanel.Label(_trophy, made.Name, 28, ArmourPaintPanel.Gold, TextAnchor.MiddleCenter, true);
            name.horizontalOverflow = HorizontalWrapMode.Overflow;
            ArmourPaintPanel.Place(name.rectTransform, 0f, 32f, 440f, 36f);

            RectTransform hairline = ArmourPaintPanel.NewRect("Hairline", _trophy);
            ArmourPaintPanel.Place(hairline, 40f, 72f, 360f, 2f);
            Image hairImage = hairline.gameObject.AddComponent<Image>();
            hairImage.sprite = ArmourPaintPanel.Hairline;
            hairImage.raycastTarget = false;

            RectTransform iconRt = ArmourPaintPanel.NewRect("Icon", _trophy);
            ArmourPaintPanel.Place(iconRt, 184f, 80f, 72f, 72f);
            Image icon = iconRt.gameObject.AddComponent<Image>();
            icon.preserveAspect = true;
            icon.raycastTarget = false;

            // Clearing the cache forces a fresh lookup for the trophy even when the same catch was
            // on the hook, and leaves the cache holding this catch afterwards.
            _iconCatch = null;
            icon.sprite = Icon(made);
            icon.enabled = icon.sprite != null;

            string weight = FishingFight.Weight(made) + (made.Stars > 1 ? "  " + new string('*', made.Stars - 1) : "");
            Text sized = ArmourPaintPanel.Label(_trophy, weight, 18, ArmourPaintPanel.TextColor, TextAnchor.MiddleCenter, false);
            ArmourPaintPanel.Place(sized.rectTransform, 0f, 152f, 440f, 22f);

            // The two marks a fish can carry past being caught, side by side if both are there.
            string stamp = "";
            if (record) stamp = Loc.T("fish_stamp_record");
            // Both stamps share one line, joined by spaces, when a catch is both a record and
            // perfect.
            if (perfect) stamp = stamp + (stamp.Length > 0 ? "    " : "") + Loc.T("fish_stamp_perfect");

            Text stamped = ArmourPaintPanel.Label(_trophy, stamp, 15, ArmourPaintPanel.GoldLit, TextAnchor.MiddleCenter, true);
            ArmourPaintPanel.Place(stamped.rectTransform, 0f, 174f, 440f, 22f);

            // The 6.5 s here must match the 6.5 in TrophyFrame's fade-in term.
            _trophyUntil = Time.time + 6.5f;
        }

        internal static void Reset()
        {
            // The trophy and bell are children of the root, so destroying the root takes them too.
            // The references are cleared so that Build makes a new tree.
            if (_root != null)
                Object.Destroy(_root);
            _root = null;
            _trophy = null;
            _iconCatch = null;
        }
    }
}
