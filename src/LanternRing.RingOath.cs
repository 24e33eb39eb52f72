using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    // =====================================================================
    // The ring oath.
    //
    // Four lines, spoken at a hearth in your own voice, microphone only.
    //
    // Speech has no fixed level, so the voice is measured against the room before a line is judged.
    // A line that comes out silent, too short or as noise is asked for again, until the tries run
    // out and the oath breaks. Once all four pass, the bond lowers what a ring drains and raises its
    // power by how loud the oath was on average, and the hearth is retuned to your colour.
    //
    // The mechanics live in <see cref="OathMath"/>; this file only listens, times, shows and
    // applies.
    // =====================================================================
    [HarmonyPatch]
    internal static class RingOath
    {
        internal const string StatusName = "MP_LanternRing_Oathbound";
        internal const string DayKey = "mp_lr_oath_day";

        // The five synced values, written by whoever hosts.
        internal static Synced<bool> Enabled;
        internal static Synced<float> Minutes;
        internal static Synced<float> DrainCut;
        internal static Synced<float> PowerUp;
        internal static Synced<float> ShoutBonus;
        internal static PlayerOption<float> Sensitivity;

        // The bond the oath signs you into.
        internal static StatusEffect Oathbound;

        // Stands in for the microphone when set: given the time into the line (or -1 between lines)
        // and the line's expected length, it returns a level in dB.
        internal static Func<float, float, float> Fake;

        internal static bool On { get { return Enabled != null && Enabled.Value && LanternRing.On; } }

        internal static bool Running { get { return _step >= 0; } }
        internal static int Step { get { return _step; } }

        /// <summary>
        /// Each setting is clamped to its range, and the default applies until the synced value
        /// exists.
        /// </summary>
        internal static float MinutesNow { get { return Minutes == null ? 10f : Mathf.Clamp(Minutes.Value, 1f, 30f); } }
        internal static float DrainCutNow { get { return DrainCut == null ? 30f : Mathf.Clamp(DrainCut.Value, 0f, 50f); } }
        internal static float PowerUpNow { get { return PowerUp == null ? 10f : Mathf.Clamp(PowerUp.Value, 0f, 25f); } }
        internal static float ShoutNow { get { return ShoutBonus == null ? 1f : Mathf.Clamp01(ShoutBonus.Value); } }

        // Exactly what the oath heard, so the settings panel can show the room rather than guess at
        // it.
        internal static bool Calibrating { get { return _calibrating; } }
        internal static float LevelNow { get { return _level; } }
        internal static float RoomFloor = -70f;
        internal static float LineClock { get { return Line.Clock; } }
        internal static float ThresholdUsed = -45f;
        internal static OathMath.Hint HintNow { get { return _shownHint; } }

        // What the sensitivity setting works out to, before the room has been measured.
        internal static float ThresholdNow
        {
            get { return OathMath.Threshold(Sensitivity != null ? Sensitivity.Value : -45f); }
        }

        // ===== The latches the rest of the mod asks =====

        // What the bond charges to keep a ring lit: less than usual.
        internal static float Drain
        {
            // Without the bond nothing changes, which is a factor of 1. With the default 30% cut
            // the factor is 0.7.
            get { return !Bound(Player.m_localPlayer) ? 1f : 1f - DrainCutNow / 100f; }
        }

        // How loud the oath was, averaged over its four lines, set when the oath completes.
        internal static float ShoutShare;

        internal static float Might(Player player)
        {
            if (!Bound(player)) return 1f;
            // For example, a 10% power-up with a boost of 1 gives a factor of 1.1. A boost of 0
            // leaves the power unchanged.
            return 1f + PowerUpNow / 100f * OathMath.Boost(ShoutShare, ShoutNow);
        }

        internal static bool Bound(Player player)
        {
            // Only the local player can be bound, since ShoutShare is a single static value that
            // belongs to the local player.
            if (Oathbound == null || player == null || player != Player.m_localPlayer || !On) return false;
            var seman = player.GetSEMan();
            return seman != null && seman.HaveStatusEffect(Oathbound.NameHash());
        }

        internal static int Today()
        {
            if (EnvMan.instance == null || ZNet.instance == null) return 0;
            return EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds());
        }

        internal static bool SwornToday(Player player)
        {
            string stored;
            if (player == null || player.m_customData == null ||
                !player.m_customData.TryGetValue(DayKey, out stored)) return false;
            int day;
            // Returns instead of throwing when the local save has been edited by hand.
            return int.TryParse(stored, NumberStyles.Integer, CultureInfo.InvariantCulture, out day) && day == Today();
        }

        // ===== The words =====

        // The key last shown to the player.
        internal static string LastSaid;

        private static void Say(Player player, string key, params object[] args)
        {
            LastSaid = key;
            if (player != null) player.Message(MessageHud.MessageType.Center, Loc.T(key, args));
        }

        // ===== The speaking and what it answered with =====

        // Counted so the oath can be broken rather than waited out: a line that will not come right
        // after this many tries simply ends, and the bond does not form.
        internal static OathMath.Verdict LastVerdict;
        internal const int MostTries = 3;
        private static int _tries;
        internal static int Fails;  // how often a line has not passed
        internal static int Passed; // how often one has
        internal static int Sworn;  // how often the oath has been completed

        // The gap between one line and the next, and between a refused line and the next chance to
        // say it, each give room for the bell to settle before the voice is judged again.
        const float ListenPause = 0.7f;
        const float RetryPause = 2.5f;
        const float NoFramesFor = 3f; // seconds of silence before there is no microphone left to listen
        const float Reach = 8f;       // how far from the hearth the oath holds
        static int _colour;
        static float _pauseUntil; // hold off judging until then, so the settle lands before the next line
        static RuneHearthLook _hearth;
        static float _framesAt;
        static float _fakeClock, _fakeLine;
        static bool _failed;

        // The panel the player can see the oath running on rather than guess at: where they are, what
        // to say next, and whether the microphone is hearing them at all.
        static GameObject _panel;
        static Text _title, _said, _where; static Color _tone = Color.white;
        static RectTransform _bar; static Image _barImage; static float _shownShare = -1f;
        static float _level = -95f; static OathMath.Hint _shownHint = OathMath.Hint.None;

        static int _step = -1;

        static readonly OathMath.Line Line = new OathMath.Line();
        static readonly string[] Hints = new string[4];

        static readonly OathMath.Room Room = new OathMath.Room();
        static bool _calibrating;

        // The four lines for the worn ring's colour, in the chosen language, looked up as the oath begins.
        static readonly string[] Lines = new string[4];

        static float _meterAt;
        static bool _shownLoud;
        static RectTransform _meter;
        static Image _meterImage;
        static RectTransform _mark;
        static Text _hint;

        static readonly List<ItemDrop.ItemData> Held = new List<ItemDrop.ItemData>();

        // ===== Starting, driving and finishing =====

        internal static bool Begin(RuneHearthLook hearth)
        {
            var me = Player.m_localPlayer;
            if (me == null || hearth == null || Running || !On) return false;

            int colour = LanternRing.ColourOf(me);
            if (LanternRing.WornRing(me) == null || !LanternRing.Valid(colour))
            {
                Say(me, "ring_oath_need_ring");
                return false;
            }
            if (SwornToday(me))
            {
                Say(me, "ring_oath_today");
                return false;
            }
            if (Fake == null && !ProximityVoice.OathReady())
            {
                Say(me, "ring_oath_need_mic");
                return false;
            }

            _hearth = hearth;
            _colour = colour;
            // The line keys are built from the lower-cased colour name plus a 1-based line number.
            string name = LanternRing.Names[colour].ToLowerInvariant();
            for (int i = 0; i < 4; i++)
                Lines[i] = Loc.T("ring_oath_" + name + "_" + (i + 1).ToString(CultureInfo.InvariantCulture));

            Fails = 0;
            Passed = 0;
            _tries = 0;
            LastSaid = null;
            LastVerdict = OathMath.Verdict.Listening;
            // The microphone timeout counts from the start, so a run that never gets a frame ends
            // after NoFramesFor seconds.
            _framesAt = Time.time;

            Hints[0] = "";
            Hints[1] = Loc.T("ring_oath_louder");
            Hints[2] = Loc.T("ring_oath_keep");
            Hints[3] = Loc.T("ring_oath_good");

            Room.Clear();
            _calibrating = true;
            _shoutSum = 0f;
            _level = -95f;
            RoomFloor = -70f;
            // Until Settle runs, the gate is the uncalibrated sensitivity value.
            ThresholdUsed = ThresholdNow;

            // The hearth takes the ring's colour as soon as the oath starts, before any line
            // passes.
            hearth.Retone(colour);
            Show();
            // The first pause doubles as the window in which the room is measured.
            StartLine(0, Time.time + ListenPause);
            return true;
        }

        private static void StartLine(int step, float from)
        {
            _step = step;
            _pauseUntil = from;
            _fakeClock = 0f;
            _fakeLine = 0f;
            Line.Begin(OathMath.Expected(Lines[step]), ThresholdUsed);
            // -1 can never equal a real share, so the bar is redrawn on the next frame.
            _shownShare = -1f;
            // Zero lets the meter refresh at once instead of waiting up to a tenth of a second.
            _meterAt = 0f;
            PlaceMark();
            if (_said != null) _said.text = Lines[step];
            if (_where != null)
                _where.text = Loc.T("ring_oath_step",
                    (step + 1).ToString(CultureInfo.InvariantCulture),
                    4.ToString(CultureInfo.InvariantCulture));
        }

        // The room is measured through the pause before the first line, and the gate set against it
        // once that pause is over.
        private static void Settle()
        {
            _calibrating = false;
            RoomFloor = Room.Floor;
            // With no samples taken in the pause, the gate stays at the sensitivity setting rather
            // than being set against an empty room.
            ThresholdUsed = Room.Count > 0 ? OathMath.Calibrate(ThresholdNow, RoomFloor) : ThresholdNow;
            // The current line starts over with the calibrated gate, so it is never judged against
            // the uncalibrated one.
            Line.Begin(Line.ExpectedSeconds, ThresholdUsed);
            PlaceMark();
        }

        // Rises at once with the voice and falls back slowly, so the meter does not flicker.
        private static void Hear(float db)
        {
            // This takes the louder of the new frame and the old level less 1.5 dB, so the level
            // falls 1.5 dB per frame at most. For example, at -40 a frame of -80 shows -41.5, and
            // a NaN frame counts as -95.
            _level = Mathf.Max(float.IsNaN(db) ? -95f : db, _level - 1.5f);
        }

        // One frame of the microphone's level.
        internal static void Heard(float db)
        {
            // With a fake voice set, real microphone frames are ignored, so the two sources never
            // feed the same line.
            if (_step < 0 || Fake != null) return;
            _framesAt = Time.time;
            Hear(db);
            // Inside a pause nothing is judged. Frames only feed the room, and only before the
            // first line.
            if (Time.time < _pauseUntil)
            {
                if (_calibrating) Room.Add(db);
                return;
            }
            if (_calibrating) Settle();
            Judge(Line.Feed(db, 0.02f));
        }

        private static void Judge(OathMath.Verdict verdict)
        {
            if (verdict == OathMath.Verdict.Listening || _step < 0) return;
            LastVerdict = verdict;
            var me = Player.m_localPlayer;

            if (verdict == OathMath.Verdict.Passed)
            {
                Passed++;
                _tries = 0;
                // Each line's loudness above the gate adds to the sum that Done averages into
                // ShoutShare.
                _shoutSum += OathMath.Shout(Line.Above);
                // The fourth pass, at step 3, finishes the oath instead of starting a fifth line.
                if (_step + 1 >= 4)
                {
                    Done(me);
                    return;
                }
                StartLine(_step + 1, Time.time + ListenPause);
                return;
            }

            Fails++;
            _tries++;
            // The count resets on every pass, so the oath breaks after three failures of the same
            // line in a row, not three in total.
            if (_tries >= MostTries)
            {
                Say(me, "ring_oath_broken");
                Stop();
                return;
            }

            string key;
            switch (verdict)
            {
                case OathMath.Verdict.Noise: key = "ring_oath_noise"; break;
                case OathMath.Verdict.Silent: key = "ring_oath_silent"; break;
                default: key = "ring_oath_short"; break;
            }
            Say(me, key);
            // The same line starts over after the longer retry pause. Calibration is already over
            // by then, so this pause measures nothing.
            StartLine(_step, Time.time + RetryPause);
        }

        private static void FeedFake()
        {
            // Stepped at the fixed frame length, whatever the screen runs at.
            _fakeClock += Time.deltaTime;
            int runaway = 0;
            // At most 64 steps of 0.02 s, which is 1.28 s, are caught up in one update. After a
            // long stall the leftover time carries forward instead of judging a burst all at once.
            while (_fakeClock >= 0.02f && _step >= 0 && runaway++ < 64)
            {
                _fakeClock -= 0.02f;
                if (Time.time < _pauseUntil)
                {
                    float quiet = Fake(-1f, Line.ExpectedSeconds);
                    Hear(quiet);
                    // Recorded too, or the room this turn settles against is silent and the dial stops
                    // moving.
                    if (_calibrating) Room.Add(quiet);
                    continue;
                }
                if (_calibrating) Settle();
                float db = Fake(_fakeLine, Line.ExpectedSeconds);
                Hear(db);
                _fakeLine += 0.02f;
                Judge(Line.Feed(db, 0.02f));
                // The fake can be cleared mid-loop, for example by the pass that completes the
                // oath, and it must not be called again once it is gone.
                if (Fake == null) return; // the pass completed and cleared it
            }
        }

        static void Done(Player me)
        {
            // Taken before Stop, because Stop clears _hearth and the surge further down still
            // needs it.
            var hearth = _hearth;
            // The division is always by four, the number of lines, and the clamp keeps the share
            // in 0..1. For example, four passes each worth 0.5 sum to 2, giving a share of 0.5.
            ShoutShare = Mathf.Clamp01(_shoutSum / 4f);
            Stop();
            if (me == null) return;
            // The ring that holds the most is filled up.
            var inventory = me.GetInventory();
            Held.Clear();
            if (inventory != null)
                foreach (var item in inventory.GetAllItems())
                    if (LanternRing.IsRing(item)) Held.Add(item);
            ItemDrop.ItemData brightest = null;
            foreach (var ring in Held)
                if (brightest == null || LanternCharge.FullOf(ring) > LanternCharge.FullOf(brightest)) brightest = ring;
            if (brightest != null) LanternCharge.Fill(brightest, LanternCharge.FullOf(brightest));
            Held.Clear();
            // At once, not at the next chance: a log-out soon after would otherwise lose the fill.
            LanternCharge.Save();

            if (me.m_customData == null) me.m_customData = new Dictionary<string, string>();
            // Written in the invariant culture so SwornToday's invariant parse reads it back.
            me.m_customData[DayKey] = Today().ToString(CultureInfo.InvariantCulture);

            var seman = me.GetSEMan();
            if (Oathbound != null && seman != null)
            {
                var bond = seman.AddStatusEffect(Oathbound.NameHash(), true);
                // The bond lasts the configured minutes in seconds. For example, 10 minutes gives
                // 600 s.
                if (bond != null) bond.m_ttl = MinutesNow * 60f;
            }

            Sworn++;
            Say(me, "ring_oath_done", Mathf.RoundToInt(MinutesNow).ToString(CultureInfo.InvariantCulture));

            // The hearth surges for everyone nearby at the moment the oath is sworn.
            if (hearth != null)
            {
                var view = hearth.GetComponent<ZNetView>();
                // The RPC is sent only through a valid network view, so a hearth without one still
                // completes the oath, just without the surge.
                if (view != null && view.IsValid()) view.InvokeRPC(ZNetView.Everybody,
                    "MP_RuneHearth_Surge", me.GetZDOID(), 2.5f);
            }
        }

        // ===== The loop =====

        // Driven from the local player's update.
        [HarmonyPostfix, HarmonyPatch(typeof(Player), "Update")]
        static void Tick(Player __instance)
        {
            // Harmony calls this for every player, but only the local player drives the oath.
            if (_step < 0 || __instance != Player.m_localPlayer) return;
            try
            {
                // Every failure stops the run rather than being thrown up at Harmony, which would
                // report an error every frame.
                if (!On || __instance.IsDead()) { Stop(); return; }

                // Walked clear of it ends the oath unsigned rather than charging on half a bargain.
                if (_hearth == null ||
                    Vector3.Distance(__instance.transform.position, _hearth.transform.position) > Reach)
                {
                    Say(__instance, "ring_oath_left");
                    Stop(); return;
                }

                // A fake voice, when set, stands in for the microphone.
                if (Fake != null) FeedFake();
                else
                {
                    ProximityVoice.Monitor();

                    // No frames from the microphone for a few seconds means there is nothing left to
                    // listen to.
                    if (Time.time - _framesAt > NoFramesFor)
                    {
                        Say(__instance, "ring_oath_need_mic");
                        Stop(); return;
                    }
                }

                Draw();
            }
            catch (Exception ex)
            {
                // The warning is logged once per session, but every failure still stops the run.
                if (!_failed)
                {
                    _failed = true;
                    Plugin.Log.LogWarning("The ring oath tripped up and stopped. This is only logged once. " + ex.Message);
                }
                Stop();
            }
        }

        // Refreshes the panel's bar and meter, only written when they changed.
        private static void Draw()
        {
            if (_bar == null || _step < 0) return;

            float share = Line.Share;
            // Small changes are skipped so the layout is not rewritten every frame.
            if (Mathf.Abs(share - _shownShare) > 0.005f)
            {
                _shownShare = share;
                _bar.anchorMax = new Vector2(share, 1f);
            }

            // Ten times a second is plenty for the meter.
            if (_meter == null || Time.time < _meterAt) return;
            _meterAt = Time.time + 0.1f;
            _meter.anchorMax = new Vector2(OathMath.Meter(_level), 1f);
            bool loud = _level >= ThresholdUsed;
            if (loud != _shownLoud)
            {
                // Takes the ring's tone once the voice clears the gate.
                _shownLoud = loud;
                _meterImage.color = loud ? new Color(_tone.r, _tone.g, _tone.b, 0.95f)
                                         : new Color(0.75f, 0.72f, 0.65f, 0.8f);
            }

            // No advice is given while a pause runs, since the voice is not being judged then.
            var advice = Time.time < _pauseUntil ? OathMath.Hint.None
                : OathMath.Advice(_level, ThresholdUsed, Line.Share);
            if (advice != _shownHint)
            {
                _shownHint = advice;
                // The hint's value indexes the four strings set in Begin, and a null string shows
                // as blank.
                if (_hint != null) _hint.text = Hints[(int)advice] ?? "";
            }
        }

        private static void PlaceMark()
        {
            if (_mark == null) return;
            float x = OathMath.Meter(ThresholdUsed);
            _mark.anchorMin = new Vector2(x, 0f);
            _mark.anchorMax = new Vector2(x, 1f);
            _mark.anchoredPosition = Vector2.zero;
        }

        // ===== Teardown =====

        internal static void Stop()
        {
            // A step of -1 makes Running false and turns Heard, Judge and Tick into no-ops.
            _step = -1;
            _calibrating = false;
            _hearth = null;
            Hide();
        }

        static float _shoutSum;

        private static UnityEngine.RectTransform Strip(string name, UnityEngine.RectTransform parent, UnityEngine.Color color)
        {
            var go = new UnityEngine.GameObject(name, new[] { typeof(UnityEngine.RectTransform) });
            var rect = (UnityEngine.RectTransform)go.transform;
            rect.SetParent(parent, false);
            var image = go.AddComponent<UnityEngine.UI.Image>();
            image.color = color;
            image.raycastTarget = false;
            return rect;
        }

        private static void Show()
        {
            // Any earlier panel is removed first, so at most one panel exists.
            Hide();
            var gui = GUIManager.Instance;
            if (gui == null || GUIManager.IsHeadless() || Hud.instance == null ||
                Hud.instance.m_rootObject == null) return; // headless, or no hud to hang it on

            var tone = LanternRing.Tone(_colour);
            _tone = tone;
            _panel = new GameObject("CysaRaRingOath", new[] { typeof(RectTransform) });
            var rect = (RectTransform)_panel.transform;
            rect.SetParent(Hud.instance.m_rootObject.transform, false);
            rect.anchorMin = new Vector2(0.5f, 1f);
            rect.anchorMax = new Vector2(0.5f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.sizeDelta = new Vector2(760f, 190f);
            rect.anchoredPosition = new Vector2(0f, -110f);

            var background = _panel.AddComponent<UnityEngine.UI.Image>();
            background.color = new Color(0f, 0f, 0f, 0.55f);
            background.raycastTarget = false;

            _title = Label(gui, Loc.T("ring_oath_title") + "   " + LanternRing.NameOf(_colour),
                rect, -18f, 18, Color.Lerp(tone, UnityEngine.Color.white, 0.3f), 30f);
            _said = Label(gui, "", rect, -62f, 26, gui.ValheimBeige, 44f);
            _where = Label(gui, "", rect, -104f, 15, gui.ValheimBeige, 24f);

            // The meter and the gate, laid as children so the pair are aligned by construction rather
            // than by two numbers that have to agree.
            var meter = Strip("Meter", rect, new Color(1f, 1f, 1f, 0.12f));
            meter.anchorMin = new Vector2(0.5f, 1f);
            meter.anchorMax = new Vector2(0.5f, 1f);
            meter.pivot = new Vector2(0.5f, 0.5f);
            meter.sizeDelta = new Vector2(300f, 8f);
            meter.anchoredPosition = new Vector2(0f, -130f);

            _meter = Strip("Level", meter, new Color(0.75f, 0.72f, 0.65f, 0.8f));
            _meter.anchorMin = Vector2.zero;
            _meter.anchorMax = new Vector2(0f, 1f);
            _meter.offsetMin = Vector2.zero;
            _meter.offsetMax = Vector2.zero;
            _meterImage = _meter.GetComponent<Image>();

            _mark = Strip("Mark", meter, new Color(gui.ValheimBeige.r, gui.ValheimBeige.g, gui.ValheimBeige.b, 1f));
            _mark.pivot = new Vector2(0.5f, 0.5f);
            _mark.sizeDelta = new Vector2(2f, 8f);
            _shownLoud = false;
            _shownHint = OathMath.Hint.None;
            _meterAt = 0f;
            PlaceMark();

            _hint = Label(gui, "", rect, -144f, 14, gui.ValheimBeige, 20f);

            // The fill rides the bar it runs along: a child stretched across it, so no number needs
            // to agree with another.
            var bar = Strip("Bar", rect, new Color(1f, 1f, 1f, 0.15f));
            bar.anchorMin = new Vector2(0.5f, 0f);
            bar.anchorMax = new Vector2(0.5f, 0f);
            bar.sizeDelta = new Vector2(420f, 8f);
            // Just above the panel's floor.
            bar.anchoredPosition = new Vector2(0f, 14f);

            var fill = Strip("Fill", bar, new Color(tone.r, tone.g, tone.b, 0.95f));
            _bar = fill;
            fill.anchorMin = Vector2.zero;
            fill.anchorMax = new Vector2(0f, 1f);
            fill.offsetMin = Vector2.zero;
            fill.offsetMax = Vector2.zero;
            _barImage = fill.GetComponent<Image>();
        }

        private static Text Label(GUIManager gui, string text, RectTransform parent, float y, int size, Color color, float tall)
        {
            var go = gui.CreateText(text, parent, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, y), gui.AveriaSerifBold, size, color, true, Color.black, 740f, tall, false);
            var text_ = go != null ? go.GetComponent<Text>() : null;
            if (text_ != null)
            {
                // Centred against its own box, so the line sits at the middle of the panel rather than
                // at its left.
                text_.alignment = TextAnchor.MiddleCenter;
                text_.raycastTarget = false;
                text_.horizontalOverflow = HorizontalWrapMode.Wrap;
            }
            return text_;
        }

        private static void Hide()
        {
            if (_panel != null) UnityEngine.Object.Destroy(_panel);
            _panel = null;
            _title = _said = _where = null;
            _bar = null;
            _barImage = null;
            _meter = _mark = null;
            _meterImage = null;
            _hint = null;
            _shownHint = OathMath.Hint.None;
        }
    }
}
