using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The Rune Hand tutorial. It shows the player what to do next in a tracker panel and counts a step
    /// off when it sees the player do it.
    ///
    /// It never starts on its own. The player starts it with the runehandtutorial console command, which
    /// can also stop it, skip or go back a step, start it over and give a practice kit. Holding the Use
    /// key skips a step.
    ///
    /// Steps that need something this world has turned off are left out.
    /// </summary>
    [HarmonyPatch]
    internal static class ZeldaTutorial
    {
        // Keys stored in the player's custom data. Which step you are on is stored as the step id, not a
        // number, so adding a step to a tutorial somebody is already on does not skip anybody past what
        // they had not done.
        internal const string AtKey = "mp_zt_at";
        internal const string RunKey = "mp_zt_run";
        internal const string FinKey = "mp_zt_fin";
        internal const string KitKey = "mp_zt_kit";
        internal const string ToldKey = "mp_zt_told";

        /// <summary>
        /// Flags for what was seen during a step, ORed into _seen by Mark and Lifted. Each has its
        /// own bit so several can be set at once, and Enter clears them all.
        /// </summary>
        internal const int Glue = 0b000000010;
        internal const int Power = 0b000000100;
        internal const int Start = 0b000001000;
        internal const int Apart = 0b000010000;
        internal const int Save = 0b000100000;
        internal const int Lift = 0b001000000;
        internal const int LiftBody = 0b010000000;

        /// <summary>
        /// Bits for what the player has already been told, kept under ToldKey as a decimal string.
        /// For example, 0b0101 is stored as "5", meaning the offer and the part line were told.
        /// </summary>
        internal const int ToldOffer = 0b0001;
        internal const int ToldBattery = 0b0010;
        internal const int ToldPart = 0b0100;
        internal const int ToldTip = 0b1000;

        // How long a step runs before the hint is given, and before it is counted as stuck
        internal const float HintAfter = 20f;
        /// <summary>
        /// Seconds on one step before StuckLine replaces Why in the panel and is said once.
        /// </summary>
        internal const float StuckAfter = 60f;
        /// <summary>
        /// Seconds the Use key must be held without a break before a step is skipped.
        /// </summary>
        internal const float SkipHold = 2f;
        /// <summary>
        /// Horizontal metres the driven body must move from where the drive step first saw it.
        /// </summary>
        internal const float DriveMetres = 8f;
        /// <summary>
        /// Seconds the finished panel stays up after the last step.
        /// </summary>
        internal const float FinishShown = 30f;

        // What was seen during the current step. Enter clears it, so a flag left set by an earlier step
        // does not finish the one after it at the same moment.
        private static float _next;
        private static float _nextOffer;
        private static bool _broken;
        private static int _seen;

        /// <summary>
        /// An empty id never matches a real step, so the next Run calls Enter.
        /// </summary>
        private static string _stepId = "";
        private static float _stepAt;
        private static bool _hinted;
        private static bool _stuck;
        /// <summary>
        /// Negative means the skip key is not being held. It becomes the time the hold started.
        /// </summary>
        private static float _skipFrom = -1f;
        /// <summary>
        /// Starting far in the past keeps the finished panel from showing. At Time.time 0, 0 -
        /// (-100) = 100, which is already past FinishShown.
        /// </summary>
        private static float _finishedAt = -100f;

        private static bool _hasStart;
        private static Vector3 _start;
        private static Contraption _startBody;
        private static Contraption _driveBody;
        // The last body seen, kept for a step that is asking about a body the player has just brought
        // to a stop, so losing it for a second does not undo the step
        private static Contraption _lastBody;
        private static bool _sawRunning;
        private static int _startCount;

        // A test drives this instead of holding the key
        internal static bool PilotSkip;

        // How many steps have been counted off, done or skipped, since the game started
        internal static int Completed;

        internal static string LastSaid = "";
        internal static string LastDone = "";

        private static readonly System.Action<Inventory, bool, bool> BagChanged =
            SafeAccess.Call<System.Action<Inventory, bool, bool>>(typeof(Inventory), "Changed", typeof(bool), typeof(bool));

        internal static readonly string[] ChapterIds = new string[] { "hand", "glue", "wheels", "drive", "apart", "save", "ultra", "boat" };

        private static readonly ZeldaStep[] All = new ZeldaStep[]
        {
            new ZeldaStep { Id = "out",     Chapter = "hand" },
            new ZeldaStep { Id = "lift",    Chapter = "hand" },
            new ZeldaStep { Id = "glue",    Chapter = "glue" },
            new ZeldaStep { Id = "wheels",  Chapter = "wheels" },
            new ZeldaStep { Id = "cradle",  Chapter = "wheels" },
            new ZeldaStep { Id = "battery", Chapter = "wheels", Wanted = () => DeviceBattery.On },
            new ZeldaStep { Id = "bellows", Chapter = "drive", Wanted = () => Bellows },
            new ZeldaStep { Id = "start",   Chapter = "drive", Wanted = () => DeviceBattery.On },
            new ZeldaStep { Id = "drive",   Chapter = "drive", Wanted = () => Bellows },
            new ZeldaStep { Id = "apart",   Chapter = "apart" },
            new ZeldaStep { Id = "save",    Chapter = "save" },
            new ZeldaStep { Id = "ghost",   Chapter = "save",  Wanted = () => Autobuild.On },
            new ZeldaStep { Id = "carry",   Chapter = "ultra", Wanted = () => Ultrahand.On },
            new ZeldaStep { Id = "boat",    Chapter = "boat", Wanted = () => Bellows },
        };

        internal static bool Available { get { return Contraptions.On; } }

        // A test can set PilotElder to count the Elder as beaten without a world save
        internal const string ElderKey = "defeated_gdking";
        internal static bool PilotElder;
        internal static bool ElderDead
        {
            get { return PilotElder || BossGates.Beaten(ElderKey); }
        }

        // The Bellows needs the battery, the Rune Fan and the Elder beaten. A world where any of that is
        // off leaves the steps that need it out rather than stranding the player on them.
        internal static bool Bellows
        {
            get { return DeviceBattery.On && RuneFan.On && ElderDead; }
        }

        // ----- Which steps this world counts --------------------------------------------------------

        internal static List<ZeldaStep> Steps()
        {
            // Built again on every call, so a feature switched on or off is reflected straight
            // away. A step with no Wanted is always included.
            List<ZeldaStep> wanted = new List<ZeldaStep>(All.Length);
            foreach (ZeldaStep step in All)
            {
                if (step.Wanted != null && !step.Wanted()) continue;
                wanted.Add(step);
            }
            return wanted;
        }

        internal static List<string> Chapters()
        {
            List<string> chapters = new List<string>(ChapterIds.Length);
            foreach (ZeldaStep step in Steps())
            {
                // Chapters keep the order in which their first step appears.
                if (!chapters.Contains(step.Chapter)) chapters.Add(step.Chapter);
            }
            return chapters;
        }

        internal static string ChapterTitle(string chapter)
        {
            return Loc.T("zx_ch_" + chapter + "_t");
        }

        internal static string Objective(string id)
        {
            return Loc.T("zx_st_" + id);
        }

        // ----- Where the tutorial is up to ----------------------------------------------------------

        private static string Data(Player player, string key)
        {
            if (player == null || player.m_customData == null) return null;
            string value;
            return player.m_customData.TryGetValue(key, out value) ? value : null;
        }

        private static void SetData(Player player, string key, string value)
        {
            if (player?.m_customData == null) return;
            // A null value removes the key rather than storing an empty string.
            if (value == null) player.m_customData.Remove(key);
            else player.m_customData[key] = value;
        }

        private static int Bits(Player player, string key)
        {
            string value = Data(player, key);
            int bits;
            // A missing or non-numeric value reads as 0, meaning nothing has been told.
            return value != null && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out bits) ? bits : 0;
        }

        internal static bool Running(Player player)
        {
            return Data(player, RunKey) == "1";
        }

        internal static bool Finished(Player player)
        {
            return Data(player, FinKey) == "1";
        }

        internal static bool KitGiven(Player player)
        {
            return Data(player, KitKey) == "1";
        }

        // Where in the tutorial the player is, counted from the list of steps they are doing. Zero when
        // they have not started, or when the step they were on is not in this world's list, such as an
        // optional one from later that is off here.
        internal static int Index(Player player)
        {
            List<ZeldaStep> wanted = Steps();
            string at = Data(player, AtKey);
            for (int i = 0; i < wanted.Count; i++)
            {
                if (wanted[i].Id == at) return i;
            }
            // This is also zero when AtKey is missing, so not started and the first step look the
            // same here.
            return 0;
        }

        internal static ZeldaStep Current(Player player)
        {
            List<ZeldaStep> wanted = Steps();
            // Index is already in range whenever the list is non-empty. The clamp only guards the
            // bounds.
            return wanted.Count == 0 ? null : wanted[Mathf.Clamp(Index(player), 0, wanted.Count - 1)];
        }

        // True when `id` is one of this player's steps and they are past it
        internal static bool DoneStep(Player player, string id)
        {
            if (Finished(player)) return true;
            List<ZeldaStep> wanted = Steps();
            int at = Index(player);
            for (int i = 0; i < wanted.Count; i++)
            {
                // With no stored step the player has not started, so no step counts as done, not
                // even the first.
                if (wanted[i].Id == id) return Data(player, AtKey) != null && i < at;
            }
            return false;
        }

        // ----- Telling ------------------------------------------------------------------------------

        private static void Say(Player player, string text, MessageHud.MessageType where = MessageHud.MessageType.TopLeft)
        {
            LastSaid = text ?? "";
            if (player != null && !string.IsNullOrEmpty(text))
            {
                player.Message(where, text, 0, null);
            }
        }

        private static bool TellOnce(Player player, int bit, string text)
        {
            int told = Bits(player, ToldKey);
            // Bits copes with a null player, so reading before the null check is harmless.
            if (player == null || (told & bit) != 0) return false;
            // The bit is stored before the line is said, so each line is said at most once per
            // player.
            SetData(player, ToldKey, (told | bit).ToString(CultureInfo.InvariantCulture));
            Say(player, text);
            return true;
        }

        // ----- Things that happen during a step -----------------------------------------------------
        //
        // Other code only notes the fact here, and the current step's own check decides what it counts
        // for, so none of them can finish a step the player was not on.

        internal static void Mark(int what)
        {
            _seen |= what;
        }

        internal static void Lifted(GameObject go)
        {
            _seen |= Lift;
            if (go != null && go.GetComponent<Contraption>() != null) _seen |= LiftBody;
        }

        // The key that opens the board, as it is set right now, or null when there is none
        internal static string BoardKey()
        {
            return Guide.KeyText(Plugin.LeaderboardKey);
        }

        // The line that says how to start the tutorial, or null when there is nothing to say
        internal static string OpenLine()
        {
            Player player = Player.m_localPlayer;
            if (!Available || player == null || Running(player) || Finished(player)) return null;
            string key = BoardKey();
            return key == null ? Loc.T("zx_tut_nokey") : Loc.T("zx_tut_key", key);
        }

        internal static string Nudge(Player player)
        {
            return OpenLine();
        }

        // True when the player is holding the Rune Hand or is hovering over a contraption or one of its
        // parts
        internal static bool OpensOnBoard(Player player)
        {
            if (!Available || player == null) return false;
            if (RuneHand.Held(player)) return true;
            GameObject hovering = player.GetHoverObject();
            return hovering != null && (hovering.GetComponentInParent<ContraptionPartHover>() != null ||
                                        hovering.GetComponentInParent<Contraption>() != null);
        }

        // Told once, the first time the local player finds a part while the tutorial is not running
        internal static void FirstPart(Player player)
        {
            if (_broken || player == null || player != Player.m_localPlayer) return;
            if (!Available || Running(player) || (Bits(player, ToldKey) & ToldPart) != 0) return;
            string key = BoardKey();
            TellOnce(player, ToldPart, key != null ? Loc.T("zx_tut_first_part", key) : Loc.T("zx_tut_first_part_nokey"));
        }

        // The Rune Hand's tip, told once while the Ultrahand is on and the tutorial is not running
        internal static bool TellHandTip(Player player)
        {
            if (!Available || !Ultrahand.On || Running(player)) return false;
            string key = BoardKey();
            string name = RuneHand.AttackName();
            return TellOnce(player, ToldTip, key != null ? Loc.T("zx_hand_tip", name, key) : Loc.T("zx_hand_tip_nokey", name));
        }

        // ----- The on-screen line -------------------------------------------------------------------

        // The hotbar slot, counted from 1, holding an item the predicate likes, or null when there is none
        internal static string Hotbar(Player player, Func<ItemDrop.ItemData, bool> which)
        {
            Inventory inv = player?.GetInventory();
            if (inv == null) return null;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                if (item == null || item.m_gridPos.y != 0) continue;
                if (!which(item)) continue;
                // Slots are counted from 1. An item at column 0 of the top row gives "1".
                return (item.m_gridPos.x + 1).ToString(CultureInfo.InvariantCulture);
            }
            return null;
        }

        private static bool IsBattery(ItemDrop.ItemData item)
        {
            return DeviceBattery.KindOf(item) != 0;
        }

        // The line that names what to press for a step
        internal static string KeyLine(Player player, string id)
        {
            string rune = RuneHand.AttackName();
            string use = ZeldaHints.GameKey("Use");
            switch (id)
            {
                case "out": { string slot = Hotbar(player, RuneHand.Is); return slot == null ? Loc.T("zx_sk_out_none") : Loc.T("zx_sk_out", slot); }
                case "battery": { string slot = Hotbar(player, IsBattery); return slot == null ? Loc.T("zx_sk_battery_none") : Loc.T("zx_sk_battery", slot); }
                case "bellows":
                {
                    // Names the key that is set, rather than telling them to find one
                    string left = ZeldaHints.KeyOrUnset(Ultrahand.TurnLeftKey);
                    string right = ZeldaHints.KeyOrUnset(Ultrahand.TurnRightKey);
                    string base_ = Loc.T("zx_sk_bellows", rune, left, right);
                    string unset = ZeldaHints.UnsetWhere(Ultrahand.TurnLeftKey) ?? ZeldaHints.UnsetWhere(Ultrahand.TurnRightKey);
                    return unset == null ? base_ : base_ + "\n" + unset;
                }
                case "start": return Loc.T("zx_sk_start", use);    // Use
                case "drive": return Loc.T("zx_sk_drive", use);    // Use
                case "apart": return Loc.T("zx_sk_apart", Ultrahand.On ? RuneHand.BackName() : rune);
                case "save":
                    // With Autobuild off there is nowhere to save the drawing, so it says so
                    if (!Autobuild.On) return Loc.T("zx_sk_save_console");
                    string saveKey = ZeldaHints.Key(Autobuild.Key);
                    return saveKey == null
                        ? Loc.T("zx_sk_save_nokey", Loc.T("ab_save_current")) + "\n" + ZeldaHints.UnsetWhere(Autobuild.Key)
                        : Loc.T("zx_sk_save", saveKey, Loc.T("ab_save_current"));
                case "ghost": return Loc.T("zx_sk_ghost", Loc.T("ab_spawn"));
                case "boat": return Loc.T("zx_sk_boat", rune, use);  // Use
                default: return Loc.T("zx_sk_" + id, rune);
            }
        }

        // What the player is told when they are stuck on a step
        internal static string StuckLine(Player player, string id)
        {
            string rune = RuneHand.AttackName();
            string use = ZeldaHints.GameKey("Use");
            switch (id)
            {
                case "apart": return Loc.T("zx_ss_apart", Ultrahand.On ? RuneHand.BackName() : rune);
                case "start":
                case "drive":
                case "carry": return Loc.T("zx_ss_" + id, use, rune);
                case "boat": return Loc.T("zx_ss_boat", rune, use);
                default: return Loc.T("zx_ss_" + id, rune);
            }
        }

        // Why a step is worth doing
        internal static string Why(string id)
        {
            return Loc.T("zx_sw_" + id);
        }

        internal static string SkipLine()
        {
            return Loc.T("zx_tr_skip", ZeldaHints.GameKey("Use"));
        }

        // ----- Starting and stopping ----------------------------------------------------------------

        internal static void Begin(Player player, bool over)
        {
            if (player == null || !Available) return;
            if (over || Finished(player) || Data(player, AtKey) == null)
            {
                List<ZeldaStep> wanted = Steps();
                SetData(player, AtKey, wanted.Count > 0 ? wanted[0].Id : null);
                SetData(player, FinKey, null);
            }
            SetData(player, RunKey, "1");
            _stepId = "";
            _finishedAt = -100f;
            // Said top left rather than over the middle of the screen
            Say(player, Loc.T(over ? "zx_tut_restart" : "zx_tut_started"));
            if (!KitGiven(player))
            {
                Say(player, Loc.T("zx_tut_kit_offer"));
            }
            if (DeviceBattery.On && RuneFan.On && !ElderDead)
            {
                Say(player, Loc.T("zx_tut_no_bellows"));
            }
            Plugin.Log.LogInfo("Rune Hand tutorial " + (over ? "started over" : "started") + " at " + Data(player, AtKey) + ".");
        }

        internal static void Pause(Player player)
        {
            if (player == null || !Running(player)) return;
            SetData(player, RunKey, null);
            Say(player, Loc.T("zx_tut_stopped"));
            ZeldaTracker.Hide();
        }

        internal static void Reset(Player player)
        {
            SetData(player, AtKey, null);
            SetData(player, RunKey, null);
            SetData(player, FinKey, null);
            _stepId = "";
            _finishedAt = -100f;
            ZeldaTracker.Hide();
        }

        // Skip to the next step, the parts are not cleared away
        internal static void SkipStep(Player player)
        {
            if (!Running(player)) return;
            Say(player, Loc.T("zx_tut_skip_step"));
            Advance(player, true);
        }

        private static void Advance(Player player, bool skipped)
        {
            List<ZeldaStep> wanted = Steps();
            int at = Index(player);
            // An index past the end gives an empty id, which is only used for LastDone and the
            // log.
            string done = at < wanted.Count ? wanted[at].Id : "";
            LastDone = done;
            Completed++;
            Plugin.Log.LogInfo("Rune Hand tutorial step " + done + (skipped ? " skipped." : " done."));
            // On the last step the tutorial ends. RunKey and AtKey are cleared, so Begin starts
            // again from the first step.
            if (at + 1 >= wanted.Count)
            {
                SetData(player, FinKey, "1");
                SetData(player, RunKey, null);
                SetData(player, AtKey, null);
                _finishedAt = Time.time;
                _stepId = "";
                Say(player, Loc.T("zx_tr_done_title"), MessageHud.MessageType.Center);
                Say(player, Loc.T("zx_tr_done_next") + "\n" + Loc.T("zx_tr_done_kit"));
            }
            else
            {
                SetData(player, AtKey, wanted[at + 1].Id);
                // Enter comes before the message so the new step's timers and snapshot start now.
                Enter(player, wanted[at + 1].Id);
                // A skip has already said its own line, so only a completed step announces the
                // next one.
                if (!skipped) Say(player, Loc.T("zx_tut_step_done", Objective(wanted[at + 1].Id)));
            }
        }

        // ----- The checks ---------------------------------------------------------------------------

        private static Contraption Body(Player player)
        {
            return Contraption.For(player);
        }

        // Moves an item to the first free slot of the hotbar row, if it is not on that row already
        private static void ToHotbar(Player player, ItemDrop.ItemData item)
        {
            Inventory inv = player?.GetInventory();
            if (inv == null || item == null || item.m_gridPos.y == 0) return;
            for (int i = 0; i < inv.GetWidth(); i++)
            {
                if (inv.GetItemAt(i, 0) != null) continue;
                item.m_gridPos = new Vector2i(i, 0);
                // If the Changed lookup found nothing, only the grid position moves and the
                // inventory is not told.
                if (BagChanged != null) BagChanged(inv, false, false);
                return;
            }
        }

        // Over water and in the top metre or two of it, so a boat is not counted on ordinary ground a
        // couple of metres above the lake
        private static bool OverWater(Contraption body)
        {
            if (body == null || ZoneSystem.instance == null) return false;
            Vector3 at = body.transform.position;
            float level = ZoneSystem.instance.m_waterLevel;
            // Example with a water level of 30: the ground must be below 29.5 and the body below
            // 32.5.
            return ZoneSystem.instance.GetGroundHeight(at) < level - 0.5f && at.y < level + 2.5f;
        }

        // True when the step holds. `id` is the step the player is on.
        internal static bool Check(Player player, string id)
        {
            Contraption body = Body(player);
            if (body != null)
            {
                // Remembered while the player has it, so losing the body for a frame does not read as
                // "no body"
                _lastBody = body;
            }
            else if (Alive(_lastBody) && (id == "drive" || id == "boat"))
            {
                // Only kept across on the steps that ask about a body being driven
                body = _lastBody;
            }

            switch (id)
            {
                case "out": return RuneHand.Held(player);
                case "lift": return (_seen & Lift) != 0 || (!Ultrahand.On && GrabCarry.Carrying);
                // Counted when glue was seen, when a different body has at least two parts, or
                // when the body from the step's start has grown.
                case "glue": return (_seen & Glue) != 0 || (body != null && body != _startBody && body.Count >= 2) ||
                                    (body != null && body == _startBody && body.Count > _startCount);
                case "wheels": return body != null && body.Of(3) + body.Of(15) + body.Of(14) >= 2;
                case "cradle": return body != null && body.Of(4) > 0;
                case "battery": return (_seen & Power) != 0 || (body != null && body.Of(4) > 0 && body.Power != 0);
                case "bellows": return body != null && body.Of(1) > 0;
                case "start": return (_seen & Start) != 0 || (body != null && body.Running);
                case "drive":
                    // Which body is being driven is decided at the start of the step, and again only
                    // when that one is gone
                    if (!Alive(_driveBody)) { _driveBody = Alive(_startBody) ? _startBody : body; _hasStart = false; }
                    if (!Alive(_driveBody)) return false;
                    if (!_hasStart) { _start = _driveBody.transform.position; _hasStart = true; }
                    _sawRunning |= _driveBody.Running;
                    // Horizontal distance only
                    Vector3 moved = _driveBody.transform.position - _start; moved.y = 0f;
                    return _sawRunning && moved.magnitude >= DriveMetres;
                case "apart": return (_seen & Apart) != 0 || (Alive(_startBody) && _startCount > 1 && _startBody.Count < _startCount);
                case "save": return (_seen & Save) != 0;
                case "ghost": return Autobuild.Placing;
                // LiftBody tells whether what was lifted was a contraption
                case "carry": return (_seen & LiftBody) != 0 ||
                                     (Ultrahand.Holding && Ultrahand.Held != null && Ultrahand.Held.GetComponent<Contraption>() != null);
                // A boat with a fan, over water, once its engine has been seen running
                case "boat":
                    if (body == null || body.Of(1) == 0) return false;
                    _sawRunning |= body.Running;
                    // Once over water with a fan, any sign that the engine ran counts, as does an
                    // empty tank.
                    return OverWater(body) && (body.Running || _sawRunning || (_seen & Start) != 0 || body.Units <= 0f);
                default: return false;
            }
        }

        // ----- Running ------------------------------------------------------------------------------

        // How long the player has been on the current step. A test moves this on so the player does not
        // have to stand through it.
        internal static float StepAge { get { return Time.time - _stepAt; } }

        internal static void PilotAge(float seconds)
        {
            // Moving the start time back makes StepAge, and the hint and stuck timers, advance by
            // the given seconds.
            _stepAt -= seconds;
        }

        internal static bool Hinted { get { return _hinted; } }
        internal static bool Stuck { get { return _stuck; } }

        private static void Run(Player player)
        {
            ZeldaStep step = Current(player);
            if (step == null) { ZeldaTracker.Hide(); return; }

            // Entered again when the stored id differs from the one shown, for example after
            // BackStep or when the list changes, so the step's snapshot and timers are fresh.
            if (step.Id != _stepId || Data(player, AtKey) != step.Id)
            {
                // The stored step is brought in line with the one being shown
                if (Data(player, AtKey) != step.Id) SetData(player, AtKey, step.Id);
                Enter(player, step.Id);
            }

            // The check runs before the hints, so a step done on this tick gives no hint.
            if (Check(player, step.Id))
            {
                Advance(player, false);
                return;
            }

            float took = Time.time - _stepAt;
            // A hint once, and a reminder of how to move on once the player is stuck
            if (!_hinted && took >= HintAfter)
            {
                _hinted = true;
                Say(player, Objective(step.Id) + "\n" + KeyLine(player, step.Id));
            }
            if (!_stuck && took >= StuckAfter)
            {
                _stuck = true;
                Say(player, StuckLine(player, step.Id));
            }

            // Hold the skip key to move on, so a test, and a player genuinely stuck, can get past a step
            // whatever the body is doing
            if (Held(player))
            {
                // The first held tick only records the start. The skip fires after SkipHold
                // seconds. PilotSkip is cleared so one setting skips exactly one step.
                if (_skipFrom < 0f) _skipFrom = Time.time;
                else if (Time.time - _skipFrom >= SkipHold) { _skipFrom = -1f; PilotSkip = false; SkipStep(player); return; }
            }
            else
            {
                _skipFrom = -1f;
            }

            List<ZeldaStep> wanted = Steps();
            int at = Index(player);
            ZeldaTracker.Show(
                Loc.T("zx_tr_title", ChapterTitle(step.Chapter)),
                Loc.T("zx_tr_step", at + 1, wanted.Count, Objective(step.Id)),
                KeyLine(player, step.Id),
                _stuck ? StuckLine(player, step.Id) : Why(step.Id),
                SkipLine());
        }

        private static void Enter(Player player, string id)
        {
            _stepId = id;
            _stepAt = Time.time;
            _hinted = false;
            _stuck = false;
            _seen = 0;
            _hasStart = false;
            _driveBody = null;
            _sawRunning = false;
            _skipFrom = -1f;
            // This snapshot of the current body and its part count is what the glue and apart
            // checks compare against.
            _startBody = Body(player);
            _startCount = _startBody != null ? _startBody.Count : 0;

            // Puts the item the step needs on the hotbar if it is only in the bag
            if (id == "battery" && Hotbar(player, IsBattery) == null)
            {
                // FirstInBag may return an item already on the hotbar or null. ToHotbar ignores
                // both.
                ToHotbar(player, FirstInBag(player, IsBattery));
            }
            if (id == "out" && Hotbar(player, RuneHand.Is) == null)
            {
                ToHotbar(player, FirstInBag(player, RuneHand.Is));
            }
        }

        private static ItemDrop.ItemData FirstInBag(Player player, Func<ItemDrop.ItemData, bool> which)
        {
            Inventory inv = player?.GetInventory();
            if (inv == null) return null;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                if (item != null && which(item)) return item;
            }
            return null;
        }

        private static bool Alive(Contraption body)
        {
            return body != null && body.View != null && body.View.IsValid();
        }

        // Holding the Use key while no panel is open and nothing is being typed. PilotSkip lets a test do
        // the same.
        private static bool Held(Player player)
        {
            if (PilotSkip) return true;
            if (Ui.Busy() || Keys.Typing()) return false;
            if (!Keys.Button("Use")) return false;
            // Not while the player is picking something up or using something in the world, which is
            // exactly what most steps are asking them to do
            return player.GetHoverObject() == null;
        }

        // ----- Being offered it ---------------------------------------------------------------------

        // Offered once, to a player who has not started or finished it and who has a Rune Hand, has
        // beaten Eikthyr or carries a battery. A battery on the hotbar is mentioned once as well.
        private static void Offer(Player player)
        {
            // The offer checks run at most once every 5 seconds.
            if (Time.time < _nextOffer) return;
            _nextOffer = Time.time + 5f;
            if ((Bits(player, ToldKey) & ToldBattery) == 0 && DeviceBattery.On)
            {
                if (Hotbar(player, IsBattery) != null) TellOnce(player, ToldBattery, Loc.T("zx_tut_got_battery"));
            }

            // Offered only to a player with no stored step, so anyone who has started is never
            // offered it again.
            if ((Bits(player, ToldKey) & ToldOffer) != 0 || Finished(player) || Data(player, AtKey) != null) return;
            if (!RuneHand.Ready) return;
            if (!ZeldaHints.HasHand(player) && !BossGates.Beaten("defeated_eikthyr") &&
                !(DeviceBattery.On && FirstInBag(player, IsBattery) != null)) return;

            string key = BoardKey();
            TellOnce(player, ToldOffer, key != null
                ? Loc.T("zx_tut_offer", key)
                : Loc.T("zx_tut_offer_nokey"));
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "Update")]
        private static void Watch(Player __instance)
        {
            if (_broken || __instance == null || __instance != Player.m_localPlayer) return;
            // While skip is being held the check runs every frame, so the two second hold is not
            // stretched by the quarter second the ordinary check runs at
            bool holding = PilotSkip || Keys.Button("Use");
            // Normally runs every 0.25 s. Once a skip hold has begun it runs every frame, so a 2 s
            // hold is not stretched to 2.25 s.
            if (Time.time < _next && !(holding && _skipFrom >= 0f)) return;
            _next = Time.time + 0.25f;

            try
            {
                if (!Available || __instance.IsDead()) { ZeldaTracker.Hide(); return; }

                if (Running(__instance))
                {
                    Run(__instance);
                    return;
                }

                // Shown for a while after the tutorial has ended
                if (Time.time - _finishedAt < FinishShown && Finished(__instance))
                {
                    string more = BoardKey();
                    ZeldaTracker.Show(Loc.T("zx_tr_done_title"), Loc.T("zx_tr_done_next"),
                        Loc.T("zx_tr_done_kit"), more != null ? Loc.T("zx_tr_done_more", more) : "", "");
                    return;
                }

                ZeldaTracker.Hide();
                Offer(__instance);
            }
            catch (Exception e)
            {
                // After any exception the tutorial stays silent for the rest of the session. Watch
                // returns early while _broken is set.
                _broken = true;
                ZeldaTracker.Hide();
                Plugin.Log.LogWarning("The Rune Hand tutorial tripped up and keeps quiet until the game restarts. " + e.Message);
            }
        }

        // ----- The practice kit ---------------------------------------------------------------------
        //
        // Parts set in a line on the ground in front of the player. Given once, and again only when it
        // has been lost.
        internal static readonly List<GameObject> KitMade = new List<GameObject>();

        // True when the kit was given, the tutorial is running, the player has no contraption and no
        // piece of the kit is left within 40 metres
        internal static bool KitLost(Player player)
        {
            if (player == null || !KitGiven(player) || !Running(player)) return false;
            if (Body(player) != null) return false;
            foreach (GameObject kit in KitMade)
            {
                ZNetView view = kit != null ? kit.GetComponent<ZNetView>() : null;
                if (view != null && view.IsValid() && Vector3.Distance(kit.transform.position, player.transform.position) < 40f)
                    return false;
            }
            return true;
        }

        internal static void BackStep(Player player)
        {
            if (!Running(player)) return;
            List<ZeldaStep> wanted = Steps();
            int at = Index(player);
            if (at <= 0 || wanted.Count == 0) return;
            // Index is always below the count, so this is the step before the current one.
            string id = wanted[Mathf.Min(at, wanted.Count) - 1].Id;
            SetData(player, AtKey, id);
            Enter(player, id);
            Say(player, Loc.T("zx_tut_back_step"));
            Plugin.Log.LogInfo("Rune Hand tutorial went back to " + id + ".");
        }

        // Gives the practice kit once, and again only when it has been lost
        internal static string GiveKit(Player player)
        {
            if (player == null || !Available) return ZeldaHints.OffReason() ?? Loc.T("zx_off", "Contraptions");
            bool again = false;
            if (KitGiven(player))
            {
                if (!KitLost(player)) return Loc.T("zx_tut_kit_had");
                again = true;
            }

            List<string> pack = new List<string>
            {
                "wood_floor", "wood_floor", "MP_Part_Hvel", "MP_Part_Hvel", "MP_Part_Vogga",
            };
            if (Bellows && !again) pack.Add("MP_Part_Vindbelgr");
            if (RuneMove.On) pack.Add("MP_Part_Sled");

            Vector3 forward = player.transform.forward; forward.y = 0f;
            // When the player looks almost straight up or down, the flattened forward vector is
            // near zero, so world forward is used instead.
            forward = forward.sqrMagnitude < 0.01f ? Vector3.forward : forward.normalized;
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 0f;
            float here = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(player.transform.position) : player.transform.position.y;

            // A clear run of dry ground a step or two from the player, swinging round if the way the
            // player is facing is already down a cliff or into the water. The pack is a fixed number
            // of metres wide, so its own length has to be cleared first or one end ends up in the
            // water and is lost.
            Vector3 straight = forward;
            List<Vector3> spots = new List<Vector3>(pack.Count);
            // Tries straight ahead, then turns by 90°, 180° and 270°, stopping at the first
            // direction where every spot is dry and level enough.
            for (int turn = 0; turn < 4 && spots.Count < pack.Count; turn++)
            {
                straight = Quaternion.Euler(0f, turn * 90f, 0f) * forward;
                Vector3 across = Vector3.Cross(Vector3.up, straight);
                spots.Clear();
                for (int i = 0; i < pack.Count; i++)
                {
                    // Spots sit 4 m ahead and 2.4 m apart, centred on the player. With five parts
                    // the offsets are -4.8, -2.4, 0, 2.4 and 4.8 m.
                    Vector3 spot = player.transform.position + straight * 4f + across * ((i - (pack.Count - 1) * 0.5f) * 2.4f);
                    float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(spot) : spot.y;
                    // A spot under water, within 0.3 m of the water level, or more than 2.5 m
                    // above or below the player's ground fails the direction. The short list sends
                    // the loop to the next turn.
                    if (ground < water + 0.3f || Mathf.Abs(ground - here) > 2.5f) break;
                    spot.y = ground + 0.05f;
                    spots.Add(spot);
                }
            }
            // All four directions failed, so nothing is placed and nothing is marked as given.
            if (spots.Count < pack.Count) return Loc.T("zx_tut_kit_ground");

            Quaternion face = Quaternion.LookRotation(straight);
            long me = player.GetPlayerID();
            int made = 0;
            KitMade.Clear();
            for (int i = 0; i < pack.Count; i++)
            {
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(pack[i]) : null;
                // A missing prefab is skipped. The index stays tied to spots, so the remaining
                // parts keep their places.
                if (prefab == null) continue;
                GameObject part = UnityEngine.Object.Instantiate(prefab, spots[i], face);
                part.GetComponent<Piece>()?.SetCreator(me, Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
                KitMade.Add(part);
                made++;
            }

            // The Rune Hand goes straight to the hotbar
            if (!ZeldaHints.HasHand(player))
            {
                ToHotbar(player, player.GetInventory().AddItem("MP_RuneHand", 1, 1, 0, 0L, "", false, false));
            }
            // The battery goes on the hotbar too, and only the first time
            if (DeviceBattery.On && !again) ToHotbar(player, DeviceBattery.Give(player, 1, DeviceBatteryMath.Size(1)));

            // Marked as given even if no parts were made, so a second request checks KitLost
            // first.
            SetData(player, KitKey, "1");
            Plugin.Log.LogInfo("Rune Hand tutorial gave the practice kit" + (again ? " again, " : ", ") + made + " parts on the ground.");
            if (again) return Loc.T("zx_tut_kit_again");
            return Loc.T("zx_tut_kit_given") + (DeviceBattery.On && RuneFan.On && !ElderDead ? "\n" + Loc.T("zx_tut_no_bellows") : "");
        }

        // ----- Reminders and the command ------------------------------------------------------------

        // A line the Rune Hand's and the battery's own tooltips add, so somebody who reads the Rune
        // Hand's learns how to start the tutorial
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
        private static void Tooltip(ItemDrop.ItemData item, ref string __result)
        {
            if (__result == null || item == null || !Available) return;
            if (DeviceBattery.On && IsBattery(item))
            {
                __result += "\n\n" + Loc.T("zx_dev_battery");
                return;
            }
            if (!RuneHand.Is(item)) return;
            string key = BoardKey();
            __result += "\n\n" + Loc.T("zx_dev_hand");
            __result += "\n\n" + (key != null ? Loc.T("zx_tut_tooltip", key) : Loc.T("zx_tut_tooltip_nokey"));
        }

        internal static void Command(Terminal.ConsoleEventArgs args)
        {
            Player player = Player.m_localPlayer;
            // Args[0] is the command name itself. The sub-command is the second word, compared in
            // lower case.
            string cmd = args?.Args != null && args.Args.Length > 1 ? args.Args[1].ToLowerInvariant() : "";

            if (!Available) { args?.Context?.AddString(ZeldaHints.OffReason() ?? Loc.T("zx_off", "Contraptions")); return; }
            if (player == null) return;

            switch (cmd)
            {
                case "stop": Pause(player); break;
                case "next": SkipStep(player); break;
                case "back": BackStep(player); break;
                case "reset": Begin(player, true); break;
                case "kit": Say(player, GiveKit(player)); break;
                case "plans":
                    if (Autobuild.On) AutobuildPanel.Open();
                    else args?.Context?.AddString(Loc.T("zx_off", "Autobuild"));
                    break;
                case "page": AdminPanel.OpenRuneHandGuide(); break;
                // A missing or unknown word starts or resumes the tutorial. While it is running,
                // the word does nothing.
                default: if (!Running(player)) Begin(player, false); break;
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        private static void AddCommand()
        {
            try
            {
                // The command exists only after the console has been set up. A failure here is
                // logged and the game goes on.
                new Terminal.ConsoleCommand("runehandtutorial", "CysaRa: starts the Rune Hand tutorial. Add stop, next, back, reset, kit, plans or page",
                    args => Command(args));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("The runehandtutorial command could not be added: " + e.Message);
            }
        }
    }
}
