/*
 * Runs a per-player tutorial as a time-driven state machine, dispatched from Update through the
 * phases Wait, Arrive, Land, Talk, Salute and Rise. Each transition stamps _phaseAt, and the phase
 * handlers measure their progress from it. While the bearer floats, Pin holds its position and
 * FixedUpdate re-applies that position each physics step. During Talk, Advance walks the step ids
 * that Build collected, and Finish switches to the farewell. Stop tears everything down and
 * reports to RingTutorial.Finished, while OnDestroy cleans up only if RingTutorial.Run still
 * points at this instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    /// <summary>The ring's tutorial: a bearer comes down beside the player, lands, and
    /// walks through what the Ring does one step at a time, showing some of it in front
    /// of the player, with a prompt on screen. Holding the use key skips. When it is
    /// finished or skipped the bearer salutes and rises away. It stops itself if you
    /// leave. Local, one per player.</summary>
    internal sealed class RingTutorialRun : MonoBehaviour
    {
        /// <summary>
        /// Step ids in teaching order, holding at most the eight ids 0 to 7; Build refills it when
        /// the bearer arrives.
        /// </summary>
        internal readonly List<int> Steps = new List<int>(8);

        /// <summary>
        /// The spawned bearer; it is null before Arrive and after Stop, and every later phase
        /// handler stops the run if it has vanished.
        /// </summary>
        internal GameObject Body;
        /// <summary>
        /// Index into Steps of the page being shown; it is -1 until the first Advance and reaches
        /// Steps.Count when the talk ends.
        /// </summary>
        internal int Current = -1;
        /// <summary>
        /// Kept even when no on-screen text exists, for example when headless or when creating the
        /// prompt failed.
        /// </summary>
        internal string PromptText = "";

        private enum Phase { Wait, Arrive, Land, Talk, Salute, Rise }
        private enum Need { Use, Power, Great, Fly }

        private Phase _phase;
        /// <summary>
        /// What the current page accepts as done besides pressing Use.
        /// </summary>
        private Need _need;
        /// <summary>
        /// Time the Use key went down; -1 means it is not held.
        /// </summary>
        private float _holdFrom = -1f;
        /// <summary>
        /// Start time of the current phase; during Wait it holds the next poll time instead.
        /// </summary>
        private float _phaseAt;
        private float _sweepAt;
        private float _dressAt;
        /// <summary>
        /// Pending auto-advance and demo times; -1 means none is scheduled.
        /// </summary>
        private float _autoAt = -1f;
        private float _demoAt = -1f;
        /// <summary>
        /// Ring colour id, -1 until Arrive reads it.
        /// </summary>
        private int _colour = -1;
        private bool _demoGreat;
        /// <summary>
        /// Set by Finish and passed on to RingTutorial.Finished by Stop.
        /// </summary>
        private bool _complete;
        private Color _tone;
        /// <summary>
        /// Landing spot; Saluting overwrites it with the bearer's position so Rising starts from
        /// there.
        /// </summary>
        private Vector3 _ground;
        private Vector3 _pin;
        /// <summary>
        /// While true, FixedUpdate keeps the rigidbody at _pin.
        /// </summary>
        private bool _pinned;
        private Rigidbody _rigid;
        private RingBearerBody _part;
        private ZNetView _view;
        private ZSyncAnimation _anim;

        private GameObject _pillar;
        private Transform _beam;
        private GameObject _prompt;
        private Text _promptText;

        // The bearer starts high over the player and is set down slowly.
        private const float Sky = 22f;
        /// <summary>
        /// Phase lengths in seconds. HoldToSkip also sets the demo delay and the arrival flash
        /// timings.
        /// </summary>
        private const float ArriveSeconds = 3.6f;
        private const float LandSeconds = 1.6f;
        private const float SaluteSeconds = 2.2f;
        private const float RiseSeconds = 2.6f;
        private const float HoldToSkip = 1.2f;

        private void Start()
        {
            _phase = Phase.Wait;
            // Stamping now means the first poll happens as soon as RingTutorial.ReadyAt has
            // passed.
            _phaseAt = Time.time;
        }

        private void Update()
        {
            Player me = Player.m_localPlayer;
            // In any phase, a missing or dead local player, or the ring feature being off, ends
            // the whole run.
            if (me == null || me.IsDead() || !LanternRing.On) { Stop(); return; }

            switch (_phase)
            {
                case Phase.Wait: Waiting(me); break;
                case Phase.Arrive: Arriving(me); break;
                case Phase.Land: Landing(me); break;
                case Phase.Talk: Talking(me); break;
                case Phase.Salute: Saluting(me); break;
                case Phase.Rise: Rising(); break;
            }
        }

        private void FixedUpdate()
        {
            // Re-applied every physics step so that gravity and collisions cannot pull the bearer
            // off the path Update sets.
            if (_pinned && _rigid != null && Body != null)
            {
                _rigid.position = _pin;
                _rigid.linearVelocity = Vector3.zero;
            }
        }

        private void Waiting(Player me)
        {
            if (Time.time < RingTutorial.ReadyAt || Time.time < _phaseAt) return;
            // Set before the Busy check, so a busy player is retried a second later rather than
            // every frame.
            _phaseAt = Time.time + 1f;

            if (RingTutorial.Busy(me)) return;
            Arrive(me);
        }

        private void Arrive(Player me)
        {
            _colour = LanternRing.ColourOf(me);
            _tone = RingTutorial.ToneFor(_colour);

            Camera cam = Utils.GetMainCamera();
            // The forward direction is flattened to the ground plane; when the camera looks almost
            // straight up or down, the flattened vector is too short and world forward is used
            // instead.
            Vector3 fwd = cam != null ? cam.transform.forward : me.transform.forward;
            fwd.y = 0f;
            fwd = fwd.sqrMagnitude < 0.01f ? Vector3.forward : fwd.normalized;
            // Cross(up, fwd) points to the player's right, so the landing spot is 3.5 m ahead and
            // 0.9 m to the right.
            Vector3 side = Vector3.Cross(Vector3.up, fwd);
            Vector3 near = me.transform.position + fwd * 3.5f + side * 0.9f;

            float ground = near.y;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(near, out float h, 1000))
                ground = h;
            // On a cliff or ledge the bearer falls back to 2 m straight ahead at the player's own
            // height; for example, feet at y=10 and solid ground at 14 differ by 4, which is over
            // 2.5.
            if (Mathf.Abs(ground - me.transform.position.y) > 2.5f)
            {
                near = me.transform.position + fwd * 2f;
                ground = me.transform.position.y;
            }
            _ground = new Vector3(near.x, ground, near.z);

            RingTutorial.Centre = me.transform.position;
            // The centre and active flag are set before the steps are built and the body is
            // spawned.
            RingTutorial.Active = true;
            RingTutorial.Sweep(me, RingTutorial.Centre);

            Build();

            GameObject prefab = ZNetScene.instance.GetPrefab(RingTutorial.PrefabHash);
            // Spawned Sky metres above the landing spot and turned back toward the player.
            Body = Instantiate(prefab, _ground + Vector3.up * Sky, Quaternion.LookRotation(-fwd));
            _view = Body.GetComponent<ZNetView>();
            _part = Body.GetComponent<RingBearerBody>();
            _rigid = Body.GetComponent<Rigidbody>();
            _anim = Body.GetComponent<ZSyncAnimation>();

            if (_view != null && _view.IsValid())
                RingTutorial.Dress(_view.GetZDO(), _colour);

            // Pinned at once so the body does not drop before the first FixedUpdate.
            Pin(_ground + Vector3.up * Sky);

            // The descent's light.
            _pillar = new GameObject("MP_RingBearerPillar");
            _pillar.transform.position = _ground + Vector3.up * 20f;
            _beam = LanternLooks.Part(_pillar.transform, LanternLooks.Primitive(PrimitiveType.Cylinder),
                LanternLooks.Glow(_tone, 0.22f), Vector3.zero, Quaternion.identity,
                new Vector3(0.9f, 20f, 0.9f)).transform;
            LanternLooks.Flash(_ground + Vector3.up, _tone, 6f, HoldToSkip, HoldToSkip);

            // Arriving measures its descent from this stamp.
            _phase = Phase.Arrive;
            _phaseAt = Time.time;
            Plugin.Log.LogInfo("Ring tutorial: the Last Bearer comes down with "
                + Steps.Count + " steps.");
        }

        private void Build()
        {
            // Ids 0, 1 and 7 are always present; the others depend on settings. With powers on and
            // flight, team and oath off, the list is 0,1,2,3,7, so five pages.
            Steps.Clear();
            Steps.Add(0);
            Steps.Add(1);
            if (LanternPowers.On)
            {
                Steps.Add(2);
                Steps.Add(3);
            }
            if (LanternRing.FlightOn) Steps.Add(4);
            if ((LanternTeam.Team != null && LanternTeam.Team.Value)
                || (LanternTeam.Support != null && LanternTeam.Support.Value))
                Steps.Add(5);
            if (RingOath.On) Steps.Add(6);
            Steps.Add(7);
        }

        private void Pin(Vector3 at)
        {
            // Writes both the transform and the rigidbody and turns gravity off, so the two cannot
            // disagree.
            _pin = at;
            _pinned = true;
            Body.transform.position = at;
            if (_rigid != null)
            {
                _rigid.useGravity = false;
                _rigid.position = at;
                _rigid.linearVelocity = Vector3.zero;
            }
        }

        private void Unpin()
        {
            // Velocity is zeroed so the body settles under gravity without keeping any descent
            // speed.
            _pinned = false;
            if (_rigid != null)
            {
                _rigid.useGravity = true;
                _rigid.linearVelocity = Vector3.zero;
            }
        }

        /// <summary>Owner only.</summary>
        private void Emote(string name, bool once)
        {
            // Only the owner of the networked view drives the animation; the one-shot flag is set
            // before the trigger fires.
            if (_anim == null || _view == null || !_view.IsValid() || !_view.IsOwner()) return;
            _anim.SetBool("emote_oneshot", once);
            _anim.SetTrigger("emote_" + name);
        }

        private void Arriving(Player me)
        {
            if (Body == null) { Stop(); return; }

            // Ease-out cubic: at t=0.5, s=0.875, so the height is 22*0.125=2.75 m; most of the
            // drop happens early and the last metres slow down.
            float t = Mathf.Clamp01((Time.time - _phaseAt) / ArriveSeconds);
            float s = 1f - (1f - t) * (1f - t) * (1f - t);
            Pin(_ground + Vector3.up * (Sky * (1f - s)));
            Face(me);
            if (t < 1f) return;

            // Snaps exactly onto the ground once the ease reaches 1.
            Pin(_ground);
            Body.transform.localScale = Vector3.one;
            LanternPowers.Fx(1, _colour, _ground + Vector3.up, Vector3.zero);
            LanternLooks.Sparkle(_ground + Vector3.up * 0.2f, _tone, 1.4f);
            // Kneel is not one-shot; Landing ends it with the stop emote.
            Emote("kneel", false);
            _phase = Phase.Land;
            _phaseAt = Time.time;
        }

        private void Landing(Player me)
        {
            if (Body == null) { Stop(); return; }
            // The pillar narrows to nothing over LandSeconds.
            float t = Mathf.Clamp01((Time.time - _phaseAt) / LandSeconds);
            Pillar(1f - t);
            if (t < 1f) return;

            if (_pillar != null) { Destroy(_pillar); _pillar = null; }
            // After landing, physics rather than the pin holds the bearer on the ground.
            Unpin();
            Emote("stop", true);
            Face(me);
            MakePrompt();
            // The phase must be Talk before Advance runs, because Advance ignores other phases;
            // Current -1 makes the first page step index 0.
            _phase = Phase.Talk;
            Current = -1;
            Advance();
        }

        private void Pillar(float left)
        {
            if (_pillar == null) return;
            // Width scales with the time left; halfway through it is 0.45.
            float w = 0.9f * Mathf.Clamp01(left);
            if (_beam != null) _beam.localScale = new Vector3(w, 20f, w);
        }

        private void Talking(Player me)
        {
            if (Body == null) { Stop(); return; }

            // Half-second tick: sweep again, turn toward the player unless flying, and end the run
            // if the player is more than 45 m away.
            if (Time.time >= _sweepAt)
            {
                _sweepAt = Time.time + 0.5f;
                RingTutorial.Sweep(me, RingTutorial.Centre);
                if (!LanternRing.Flying) Face(me);
                if (Vector3.Distance(me.transform.position, Body.transform.position) > 45f)
                {
                    Stop();
                    return;
                }
            }
            // Owner-only, re-applied every two seconds.
            if (Time.time >= _dressAt && _view != null && _view.IsValid() && _view.IsOwner())
            {
                _dressAt = Time.time + 2f;
                RingTutorial.Dress(_view.GetZDO(), _colour);
            }
            // Fires once, HoldToSkip seconds after a power page opens.
            if (_demoAt > 0f && Time.time >= _demoAt)
            {
                _demoAt = -1f;
                Demo(_demoGreat);
            }

            // While an auto-advance is pending, key input is ignored until it fires.
            if (_autoAt > 0f)
            {
                if (Time.time >= _autoAt) { _autoAt = -1f; Advance(); }
                return;
            }
            // Suspended whenever the game is taking the key itself.
            if (Ui.Busy() || global::Console.IsVisible() || Menu.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus()))
            { _holdFrom = -1f; return; }

            // Skip is a hold: a single tap advances a page, so the same key
            // must not end the whole talk.
            if (Keys.Button("Use"))
            {
                // The first frame of a hold records its start; holding for 1.2 s finishes the talk
                // as skipped.
                if (_holdFrom < 0f) _holdFrom = Time.time;
                else if (Time.time - _holdFrom >= HoldToSkip)
                {
                    _holdFrom = -1f;
                    Finish(true);
                    return;
                }
            }
            else if (_holdFrom >= 0f)
            {
                // Releasing before the threshold counts as a tap. It turns the page only when
                // nothing is hovered or the hovered object is the bearer, so using something else
                // does not advance the talk.
                _holdFrom = -1f;
                GameObject hovered = me.GetHoverObject();
                if (hovered == null || hovered.GetComponentInParent<RingBearerBody>() != null)
                { Advance(); return; }
            }

            // Doing what the step asks moves on after a short pause.
            if (Did(me))
            {
                // Did is false for Use pages, so only Power, Great and Fly reach here; Great
                // shares the powers line.
                Say(Loc.T(_need == Need.Fly ? "ringtut_flew" : "ringtut_powers_tried"), Current);
                SetPrompt("");
                // Advance runs 2.5 s later through the _autoAt branch above.
                _autoAt = Time.time + 2.5f;
            }
        }

        /// <summary>Whether the player has already done what the current step asks.</summary>
        private bool Did(Player me)
        {
            switch (_need)
            {
                case Need.Power:
                    // Any of the ten ordinary power keys, indices 0 to 9, counts; index 10 is the
                    // great power.
                    for (int i = 0; i < 10; i++)
                    {
                        ConfigEntry<KeyboardShortcut> key = LanternPowers.Keys[i];
                        if (key != null && Shortcuts.Down(key.Value)) return true;
                    }
                    return false;
                case Need.Great:
                    return LanternPowers.Keys[10] != null
                        && Shortcuts.Down(LanternPowers.Keys[10].Value);
                case Need.Fly:
                    // Already flying counts, so a player in flight passes the page at once.
                    return LanternRing.Flying
                        || (LanternRing.FlightKey != null && Shortcuts.Down(LanternRing.FlightKey.Value));
                default:
                    return false;
            }
        }

        /// <summary>Turns toward whoever is learning it.</summary>
        private void Face(Player me)
        {
            // Turns only in the horizontal plane; closer than 0.1 m there is no usable direction.
            Vector3 to = me.transform.position - Body.transform.position;
            to.y = 0f;
            if (to.sqrMagnitude < 0.01f) return;
            Quaternion turn = Quaternion.LookRotation(to.normalized);
            Body.transform.rotation = turn;
            // The transform, rigidbody and character look direction are all updated so that none
            // of them turns the body back.
            if (_rigid != null) _rigid.rotation = turn;
            Character c = Body.GetComponent<Character>();
            if (c != null) c.SetLookDir(to.normalized, 0f);
        }

        internal void Advance()
        {
            // Ignored outside Talk, so calls during arrival or farewell do nothing.
            if (_phase != Phase.Talk) return;
            _autoAt = -1f;
            Current++;
            // Running past the last page ends the talk normally, not as skipped.
            if (Current >= Steps.Count) { Finish(false); return; }

            int step = Steps[Current];
            bool awake = LanternRing.AwakeRing(Player.m_localPlayer) != null;
            // By default a page only asks for Use, with no demo.
            _need = Need.Use;
            _demoAt = -1f;
            string prompt = Loc.T("ringtut_prompt_use", RingTutorial.GameKey("Use"));

            // The power pages schedule a demo. They ask for the key only when the ring is awake
            // and the key is bound; otherwise Use still turns the page.
            if (step == 2)
            {
                _demoGreat = false;
                _demoAt = Time.time + HoldToSkip;
                string key = LanternPowers.Keys[0] != null ? RingTutorial.Pretty(LanternPowers.Keys[0].Value) : "";
                if (awake && key.Length > 0)
                {
                    _need = Need.Power;
                    prompt = Loc.T("ringtut_prompt_power", key);
                }
            }
            else if (step == 3)
            {
                _demoGreat = true;
                _demoAt = Time.time + HoldToSkip;
                string key = LanternPowers.Keys[10] != null ? RingTutorial.Pretty(LanternPowers.Keys[10].Value) : "";
                if (awake && key.Length > 0)
                {
                    _need = Need.Great;
                    prompt = Loc.T("ringtut_prompt_great", key);
                }
            }
            else if (step == 4 && awake)
            {
                string key = LanternRing.FlightKey != null ? RingTutorial.Pretty(LanternRing.FlightKey.Value) : "";
                _need = Need.Fly;
                prompt = key.Length > 0
                    ? Loc.T("ringtut_prompt_fly", key)
                    : Loc.T("ringtut_prompt_jump", RingTutorial.GameKey("Jump"));
            }

            // Pages asking for an action add a reminder that Use still moves on.
            if (_need != Need.Use)
                prompt += "   <size=19>" + Loc.T("ringtut_prompt_or_next", RingTutorial.GameKey("Use")) + "</size>";

            // The heading counts from one; for step index 2 of five pages, it reads 3 and 5.
            string heading = Loc.T("ringtut_step",
                (Current + 1).ToString(CultureInfo.InvariantCulture),
                Steps.Count.ToString(CultureInfo.InvariantCulture),
                Loc.T(Title(step)));
            Say(Line(step), Current);
            SetPrompt("<size=18><color=#E8D9B0>" + heading + "</color></size>\n" + prompt
                + "\n<size=17>" + Loc.T("ringtut_prompt_skip", RingTutorial.GameKey("Use")) + "</size>");
        }

        private static string Title(int step)
        {
            // Maps step ids to localisation keys; id 7 and any unknown id fall to the last one.
            switch (step)
            {
                case 0: return "ringtut_title_ring";
                case 1: return "ringtut_title_charge";
                case 2: return "ringtut_title_powers";
                case 3: return "ringtut_title_great";
                case 4: return "ringtut_title_flight";
                case 5: return "ringtut_title_team";
                case 6: return "ringtut_title_oath";
                default: return "ringtut_title_more";
            }
        }

        /// <summary>Shows a power's effect without the keypress, for one beat, so the
        /// player sees the thing rather than hears it.</summary>
        private void Demo(bool great)
        {
            if (Body == null) return;
            Transform form = Body.transform;
            Color voice = _tone;
            // Aims 4 m (5 m for the great power) to the bearer's right and 1.5 m forward, then
            // drops the point to solid ground when a height is found.
            Vector3 aim = form.position + (great ? form.right * 5f : form.right * 4f) + form.forward * 1.5f;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(aim, out float ree, 1000))
                aim.y = ree;
            Emote("point", true);
            // The bolt starts about shoulder height and is removed after 0.45 s.
            Vector3 from = form.position + Vector3.up * 1.4f + form.right * 0.3f;
            LineRenderer bolt = LanternLooks.Line(form, voice, great ? 0.12f : 0.06f);
            bolt.SetPosition(0, from);
            bolt.SetPosition(1, aim + Vector3.up * 0.3f);
            Destroy(bolt.gameObject, 0.45f);
            // The great version is thicker, flashes larger and longer, and adds the power effect.
            LanternLooks.Flash(aim + Vector3.up, voice, great ? 7f : 4f, great ? LandSeconds : 1.1f, great ? 0.8f : 0.45f);
            LanternLooks.Sparkle(aim + Vector3.up * 0.2f, voice, great ? 2f : 1f);
            if (great) LanternPowers.Fx(1, _colour, aim + Vector3.up, Vector3.zero);
        }

        private string Line(int step)
        {
            switch (step)
            {
                case 0:
                    // An unrecognised colour gets the sleeping-ring text instead of a named
                    // colour.
                    if (LanternRing.Valid(_colour))
                        return Loc.T("ringtut_ring_colour",
                            "<color=#" + ColorUtility.ToHtmlStringRGB(LanternRing.Tone(_colour)) + ">" + LanternRing.NameOf(_colour) + "</color>",
                            LanternRing.ThemeOf(_colour));
                    return Loc.T("ringtut_ring_asleep");
                case 1:
                    return Loc.T("ringtut_charge", RingTutorial.GameKey("AltPlace"), RingTutorial.GameKey("Use"));
                case 2:
                {
                    string key = LanternPowers.Keys[0] != null ? RingTutorial.Pretty(LanternPowers.Keys[0].Value) : "";
                    if (LanternRing.AwakeRing(Player.m_localPlayer) == null)
                        return Loc.T("ringtut_powers", key);
                    return Loc.T("ringtut_powers_try", key);
                }
                case 3:
                    // Which text is used depends on whether the growth check for index 10 passes
                    // for the local player.
                    return Loc.T(LanternGrowth.Opened(Player.m_localPlayer, 10) ? "ringtut_great" : "ringtut_great_later",
                        LanternPowers.Keys[10] != null ? RingTutorial.Pretty(LanternPowers.Keys[10].Value) : "");
                case 4:
                {
                    string key = LanternRing.FlightKey != null ? RingTutorial.Pretty(LanternRing.FlightKey.Value) : "";
                    if (key.Length <= 0) return Loc.T("ringtut_flight_jump");
                    return Loc.T("ringtut_flight", key);
                }
                case 5:
                {
                    bool attacks = LanternTeam.Team != null && LanternTeam.Team.Value;
                    bool support = LanternTeam.Support != null && LanternTeam.Support.Value;
                    // Support is the fallback text; Build adds this page only when at least one of
                    // the two flags is on.
                    return Loc.T(attacks && support ? "ringtut_team_both" : attacks ? "ringtut_team_attacks" : "ringtut_team_support");
                }
                case 6:
                    return Loc.T("ringtut_oath", RingTutorial.GameKey("AltPlace"));
                default:
                    return Loc.T(SagaBook.On ? "ringtut_more_saga" : "ringtut_more_panel");
            }
        }

        private void Say(string text, int step)
        {
            if (Body == null || Chat.instance == null) return;
            string who = Loc.T("ringtut_name");
            // A step index in range adds "n/total" after the name; Finish passes -1 so the
            // farewell has no counter.
            if (step >= 0 && step < Steps.Count)
                who += "  " + (step + 1).ToString(CultureInfo.InvariantCulture) + "/" + Steps.Count.ToString(CultureInfo.InvariantCulture);
            // A failure to show the chat line is logged at debug level and does not stop the run.
            try
            {
                Chat.instance.SetNpcText(Body, Vector3.up * 2.3f, 32f, 600f, who, text, false);
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Ring tutorial line not shown: " + e.Message);
            }
        }

        /// <summary>The on-screen prompt for the current step.</summary>
        private void MakePrompt()
        {
            // Created only once, and never when headless or when the custom GUI layer is missing.
            if (_prompt != null || GUIManager.IsHeadless() || GUIManager.Instance == null || GUIManager.CustomGUIFront == null) return;
            try
            {
                GUIManager gui = GUIManager.Instance;
                // Horizontally centred and 28% of the way up the screen.
                Vector2 anchor = new Vector2(0.5f, 0.28f);
                _prompt = gui.CreateText("", GUIManager.CustomGUIFront.transform, anchor, anchor, Vector2.zero,
                    gui.AveriaSerifBold, 24, gui.ValheimOrange, true, Color.black, 900f, 130f, false);
                _prompt.name = "MP_RingTutorialPrompt";
                _promptText = _prompt.GetComponent<Text>();
                if (_promptText != null)
                {
                    _promptText.alignment = TextAnchor.MiddleCenter;
                    _promptText.supportRichText = true;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Ring tutorial prompt not made: " + e.Message);
            }
        }

        private void SetPrompt(string text)
        {
            // Null becomes empty, so PromptText is never null.
            PromptText = text ?? "";
            if (_promptText != null) _promptText.text = PromptText;
        }

        internal void Finish(bool skipped)
        {
            // Once the farewell has begun, further calls do nothing.
            if (_phase == Phase.Salute || _phase == Phase.Rise) return;
            Player me = Player.m_localPlayer;

            if (me != null)
            {
                // The player's custom data is marked for both a skip and a normal finish.
                me.m_customData["mp_lr_tutorial"] = "1";
                me.Message(MessageHud.MessageType.TopLeft,
                    Loc.T(skipped ? "ringtut_skipped" : "ringtut_done"), 0, null, false);
            }

            _complete = true;
            SetPrompt("");

            if (Body == null) { Stop(); return; }
            // Finish can come from outside while the body is still descending; pinning it where it
            // is stops the descent there.
            if (_phase == Phase.Arrive || _phase == Phase.Land) Pin(Body.transform.position);

            Say(Loc.T("ringtut_bye"), -1);
            Emote("challenge", true);
            _phase = Phase.Salute;
            _phaseAt = Time.time;
            // The reported count is clamped. A skip on step index 2 reports 3; a normal finish has
            // Current equal to Steps.Count and reports all of them.
            Plugin.Log.LogInfo("Ring tutorial: " + (skipped ? "skipped" : "finished") + " after "
                + Mathf.Clamp(Current + (skipped ? 1 : 0), 0, Steps.Count) + " of " + Steps.Count + " steps.");
        }

        private void Saluting(Player me)
        {
            if (Body == null) { Stop(); return; }
            // Waits out the salute, then pins the body in place and starts the rise from its
            // current spot.
            if (Time.time - _phaseAt < SaluteSeconds) return;
            Pin(Body.transform.position);
            LanternPowers.Fx(1, _colour, Body.transform.position + Vector3.up, Vector3.zero);
            _ground = Body.transform.position;
            _phase = Phase.Rise;
            _phaseAt = Time.time;
        }

        private void Rising()
        {
            if (Body == null) { Stop(); return; }
            // Ease-in: at t=0.5 the height is 22*0.25=5.5 m, so the rise starts slowly and speeds
            // up.
            float t = Mathf.Clamp01((Time.time - _phaseAt) / RiseSeconds);
            Pin(_ground + Vector3.up * (Sky * t * t));
            if (_part != null) _part.Fade(1f - t);
            // Only in the last stretch.
            if (t > 0.6f)
            {
                // At t=0.8 the blend is 0.5, giving a scale of 0.6; at t=1 the scale is 0.2.
                Body.transform.localScale = Vector3.one * Mathf.Lerp(1f, 0.2f, (t - 0.6f) / 0.4f);
            }
            if (t >= 1f) Stop();
        }

        internal void Stop()
        {
            Player me = Player.m_localPlayer;
            if (_pillar != null) { Destroy(_pillar); _pillar = null; }
            if (_prompt != null) { Destroy(_prompt); _prompt = null; }
            if (Body != null)
            {
                // The owner removes the body through the network scene; a non-owner only destroys
                // its local copy.
                if (Chat.instance != null) Chat.instance.ClearNpcText(Body);
                if (_view != null && _view.IsValid() && _view.IsOwner() && ZNetScene.instance != null)
                    ZNetScene.instance.Destroy(Body);
                else
                    Destroy(Body);
                Body = null;
            }
            // The player may be null here; the completed flag comes from Finish.
            RingTutorial.Finished(me, _complete);
            Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // Cleans up only while this instance is still registered as the run, and reports it as
            // not complete.
            if (RingTutorial.Run == this)
            {
                if (_prompt != null) Destroy(_prompt);
                if (_pillar != null) Destroy(_pillar);
                if (Body != null && ZNetScene.instance != null && _view != null
                    && _view.IsValid() && _view.IsOwner())
                    ZNetScene.instance.Destroy(Body);
                RingTutorial.Finished(null, false);
            }
        }
    }
}
