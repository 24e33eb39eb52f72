/*
 * Plays a one-time arrival scene for each character at the spawn stones. Begin checks a marker in
 * the player's custom data and several busy states, spawns a networked body 200 m above the
 * landing spot, and puts a controller on a new host object held in the static Running. Each frame,
 * Update moves a phase machine from Prep through Fly, Land, Talk and Leave to Done, using elapsed
 * time, while FixedUpdate holds the body in place through its Rigidbody. A Harmony postfix on
 * GameCamera.UpdateCamera passes every camera frame to Frame, which blends the game camera toward
 * the shot that Want picks for the phase, scaled by _weight. Leave stamps the marker, and Finish
 * or Stop clears the storm, prompt, body and host.
 */
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    // The first time a hero reaches the spawn stones, Odin comes down from the
    // sky before he gives the star.  He flies down out of a cloud bank, kneels,
    // then talks: who he is, how many things the mod adds to the world, which
    // key opens the panel, what is still asleep, and where the pages are.
    // Afterwards he rises back into the sky.
    [HarmonyPatch]
    internal sealed class OdinArrival : MonoBehaviour
    {
        /// <summary>
        /// Phases run in this order, except that Prep goes straight to Talk when the body is not
        /// flying. Only Finish and Stop set Done.
        /// </summary>
        internal enum Phase { Prep, Fly, Land, Talk, Leave, Done }
        /// <summary>
        /// Key in Player.m_customData. Its presence alone marks the arrival as seen; the stored
        /// value is never read.
        /// </summary>
        internal const string ArrivedKey = "MP_odin_arrived";
        /// <summary>
        /// Durations in seconds: the wait before the flight, the flight itself, and the kneel after
        /// landing.
        /// </summary>
        private const float PrepSeconds = 2.6f, FlySeconds = 5.5f, LandSeconds = 3.4f;
        /// <summary>
        /// LineSeconds auto-advances a talk line. LeaveSeconds is the camera hand-back time after a
        /// skip. WaveSeconds is the pause before rising after a normal goodbye; a skip uses 0.3 s
        /// instead.
        /// </summary>
        private const float LineSeconds = 6f, LeaveSeconds = 0.9f, WaveSeconds = 1.8f;
        // He starts slowly and then goes away faster and faster.
        private const float RiseSeconds = 4f, RiseQuick = 3.5f;
        /// <summary>
        /// Seconds for _weight to climb from 0 to 1 through Mathf.MoveTowards in Update.
        /// </summary>
        private const float BlendIn = 1.2f;
        /// <summary>
        /// Seconds the Use key must stay down to skip. A shorter press, released during Talk,
        /// advances one line instead.
        /// </summary>
        private const float HoldToSkip = 1.0f;
        /// <summary>
        /// Horizontal metres the hero may move from the start spot before the scene ends. Want also
        /// reuses it as the distance the camera backs off during the rise.
        /// </summary>
        private const float WalkAway = 2.5f;
        /// <summary>
        /// Seconds from the start after which Update forces Skip.
        /// </summary>
        private const float MostSeconds = 85f;

        /// <summary>
        /// The single controller in play. Begin refuses to start while it is set, the camera
        /// postfix reads it, and Stop or OnDestroy clear it when it points at their own instance.
        /// </summary>
        internal static OdinArrival Running;
        /// <summary>
        /// Time.time before which Begin refuses to start. Stop sets it to 60 s ahead when a run
        /// ends before Leave.
        /// </summary>
        internal static float RetryAt;

        internal Phase Now = Phase.Prep;
        internal GameObject Body;
        /// <summary>
        /// Index into _lines of the line being shown, or -1 before the first one.
        /// </summary>
        internal int LineAt = -1;
        internal bool Skipped;
        /// <summary>
        /// FlyT and RiseT are 0..1 progress through the flight and the rise. Want reads them to
        /// place the camera.
        /// </summary>
        internal float FlyT, RiseT;
        internal Content.OdinStorm Storm;   // the storm he comes out of and goes back into
        private readonly List<string> _lines = new List<string>(6);
        /// <summary>
        /// One-shot flags: the bolt at 40 % of the flight, the name title after landing, and the
        /// cloud clap at 82 % of the rise.
        /// </summary>
        private bool _beamDone, _titled, _clapped;
        private bool _flying;               // comes from the sky, and his body is removed afterwards
        /// <summary>
        /// _land is the landing spot, _sky and _bend are the start and control points of the flight
        /// curve, and _towards is the flat unit direction from the landing spot to the hero.
        /// </summary>
        private Vector3 _land, _sky, _bend, _towards;
        /// <summary>
        /// _playerAt is the hero's start position, used for the walk-away test. _pin is where
        /// FixedUpdate holds the body. The rise fields are the three points of the departure curve.
        /// </summary>
        private Vector3 _playerAt, _pin, _riseFrom, _riseBend, _riseSky;
        private bool _rising, _pinned;
        /// <summary>
        /// _phaseAt is when the current phase began, _startAt is when the whole scene began, and
        /// _lineAt is when the current line was shown.
        /// </summary>
        private float _phaseAt, _startAt, _lineAt;
        /// <summary>
        /// Time.time when Use went down, or -1 when it is not being held.
        /// </summary>
        private float _holdFrom = -1f;
        /// <summary>
        /// 0..1 share of the camera taken from the game. It climbs from Prep to Talk, Departing
        /// sets it directly, and Frame leaves the camera alone near 0.
        /// </summary>
        private float _weight;

        private bool _openPanel;                        // the wakes he names wait in the Map page
        private Rigidbody _rigid;
        private ZNetView _view;
        private ZSyncAnimation _anim;
        private Character _character;

        // Camera offset from the hero's eyes, picked once from a list of spots.
        private float _camSide = 1.6f, _camLift = 0.6f, _camBack = 3.2f;
        private Vector3 _camPos;
        private Quaternion _camTurn;
        private bool _camReady;

        private GameObject _prompt;
        private Text _promptText;

        /// <summary>
        /// A missing player or missing custom data counts as already arrived, so Begin does nothing
        /// for them.
        /// </summary>
        internal static bool Arrived(Player player)
        {
            return player == null || player.m_customData == null ||
                   player.m_customData.ContainsKey(ArrivedKey);
        }

        // Lets a character see the arrival again.
        internal static void Forget(Player player)
        {
            if (player != null && player.m_customData != null)
            {
                player.m_customData.Remove(ArrivedKey);
            }
        }

        /// <summary>
        /// Every refusal check runs before anything is spawned. A refusal returns false and leaves
        /// Running unset.
        /// </summary>
        internal static bool Begin(Player me, Vector3 centre)
        {
            if (Running != null || me == null || Arrived(me) || Time.time < RetryAt ||
                RingTutorial.Run != null || RingTutorial.Busy(me) || Ui.Busy() || Menu.IsVisible() || OdinPanel.IsOpen)
            {
                return false;
            }

            // An old body may already be standing in the area.
            GameObject old = OdinStones.Present(centre, 40f);
            if (old != null)
            {
                ZNetView oldView = old.GetComponent<ZNetView>();
                if (oldView != null && oldView.IsValid() && !oldView.IsOwner())
                {
                    return false;    // not ours to remove
                }
                Remove(old);
            }

            // Always where the stones are, and always from the sky.
            Vector3 land = OdinStones.Spot(centre);
            // The prefab is looked up by hash in the net scene. Without the scene or the prefab,
            // nothing is spawned and Begin returns false.
            GameObject start = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(OdinStones.PrefabHash) : null;
            if (start == null)
            {
                return false;
            }
            // Spawned 200 m up. Setup pins it at _sky before any Update runs.
            GameObject body = Instantiate(start, land + Vector3.up * 200f, Quaternion.identity);
            ZNetView view = body.GetComponent<ZNetView>();
            if (view != null && view.IsValid())
            {
                // Dress gets the body's ZDO only when the net view is valid.
                OdinStones.Dress(view.GetZDO());
            }

            // The controller lives on its own host object, apart from the body. Stop destroys this
            // host, and Remove handles the body separately.
            GameObject host = new GameObject("MP_OdinArrival");
            OdinArrival run = host.AddComponent<OdinArrival>();
            // Begin always passes flying as true, so the body always starts at the cloud point and
            // is removed at the end.
            run.Setup(me, centre, land, body, true);
            Running = run;
            Plugin.Log.LogInfo("Odin the Red: comes down from the sky at the spawn stones" +
                (old != null ? ", after clearing an old body of his own that was left standing" : "") + ".");
            return true;
        }

        /// <summary>
        /// A body with a valid net view is destroyed through ZNetScene, claiming ownership first if
        /// another peer holds it. Any other body is destroyed locally.
        /// </summary>
        internal static void Remove(GameObject body)
        {
            if (body == null) { return; }
            ZNetView view = body.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && ZNetScene.instance != null)
            {
                if (!view.IsOwner()) { view.ClaimOwnership(); }
                ZNetScene.instance.Destroy(body);
                return;
            }
            Destroy(body);
        }

        private void Setup(Player me, Vector3 centre, Vector3 land, GameObject body, bool flying)
        {
            Body = body;
            _flying = flying;
            _land = land;
            _playerAt = me.transform.position;
            _view = body.GetComponent<ZNetView>();
            _rigid = body.GetComponent<Rigidbody>();
            _anim = body.GetComponent<ZSyncAnimation>();
            _character = body.GetComponent<Character>();

            // Flat direction from the landing spot to the hero. When the hero stands within 0.1 m
            // horizontally (sqrMagnitude 0.01), it falls back to world forward rather than
            // normalising a near-zero vector.
            Vector3 toHero = me.transform.position - land;
            toHero.y = 0f;
            _towards = toHero.sqrMagnitude > 0.01f ? toHero.normalized : Vector3.forward;
            // The sky is kept well to the hero's side, not straight overhead.
            Vector3 across = Vector3.Cross(Vector3.up, _towards);
            // Example: with the hero due north, _towards is (0,0,1) and across is (1,0,0). _sky is
            // then 40 m south of the landing spot, 12 m east and 26 m up, and _bend is 12 m south,
            // 3 m east and 11 m up.
            _sky = land - _towards * 40f + across * 12f + Vector3.up * 26f;
            _bend = land - _towards * 12f + across * 3f + Vector3.up * 11f;

            if (_flying)          // he starts up in the cloud bank
            {
                Pin(_sky);
                Face(_bend - _sky);
            }

            // The lines are built once here, so the feature count and wake states are those at the
            // start.
            Lines(me);

            // Storm may be null, and every later storm call checks for that.
            Storm = OdinStorm.Open(land, _towards);
            if (Storm != null)
            {
                Storm.Sky(true, 1f, 3f);
                Storm.Ravens(me.transform.position + Vector3.up * 6f - _towards * 4f);
            }

            MakePrompt();
            // Until the talk starts, the prompt shows only the hold-to-skip hint, in rich text at
            // size 16.
            SetPrompt("<size=16>" + Loc.T("odin_arrive_skip", RingTutorial.GameKey("Use")) + "</size>");

            Now = Phase.Prep;
            _phaseAt = Time.time;
            _startAt = Time.time;
        }

        /// <summary>
        /// Builds five lines in a fixed order: hello, feature count, panel key, wakes, pages. Next
        /// relies on index 2 being the panel-key line.
        /// </summary>
        private void Lines(Player me)
        {
            _lines.Clear();
            _lines.Add(Loc.T("odin_arrive_hello"));
            _lines.Add(Loc.T("odin_arrive_world", Guide.FeatureCount().ToString(CultureInfo.InvariantCulture)));

            // Falls back to "F9" when the config entry is missing or Pretty returns an empty
            // string.
            string key = Plugin.AdminPanelKey != null ? RingTutorial.Pretty(Plugin.AdminPanelKey.Value) : "";
            if (key.Length == 0) { key = "F9"; }
            // The wording depends on whether the local player can change server settings.
            _lines.Add(Loc.T(AdminPanel.CanChangeServer() ? "odin_arrive_f9_admin" : "odin_arrive_f9_player", key));

            // Up to two wakes that are not awake yet.
            List<string> unsealed = new List<string>(2);
            // Walks Wakes in order and keeps the short names of the first two that are not awake.
            foreach (OdinStones.Wake w in OdinStones.Wakes)
            {
                if (!OdinStones.Awake(w))
                {
                    unsealed.Add(Loc.T("odin_short_" + w.Id));
                    if (unsealed.Count == 2) { break; }
                }
            }
            // The Map page is opened afterwards if any are left.
            _openPanel = unsealed.Count > 0;
            if (unsealed.Count == 2)
            {
                _lines.Add(Loc.T("odin_arrive_wake_two", unsealed[0], unsealed[1]));
            }
            else if (unsealed.Count == 1)
            {
                _lines.Add(Loc.T("odin_arrive_wake_one", unsealed[0]));
            }
            else
            {
                _lines.Add(Loc.T("odin_more_none"));
            }

            _lines.Add(Loc.T("odin_arrive_last", OdinStones.PagesKey()));
        }

        private void Update()
        {
            Player me = Player.m_localPlayer;
            // Any of these ends the scene at once through Stop. Stop also sets the 60 s retry
            // delay if this happens before Leave.
            if (me == null || me.IsDead() || Body == null || !OdinStones.On || RingTutorial.Run != null)
            {
                Stop();
                return;
            }

            // He does not stay forever.
            if (Time.time - _startAt > MostSeconds)
            {
                // Skip returns early in Leave and Done, so a second call, here or just below in
                // the same frame, does nothing.
                Skip();
            }

            // Walking off, a menu, a fight or holding the key end it early.
            if (Now != Phase.Leave && Now != Phase.Done && Wants(me))
            {
                Skip();
            }

            switch (Now)
            {
                case Phase.Prep:
                    // With flying on, Prep leads to Fly. Otherwise Prep goes straight to Talk, and
                    // StartTalk shows the first line.
                    if (Time.time - _phaseAt >= PrepSeconds) { Now = _flying ? Phase.Fly : Phase.Talk; _phaseAt = Time.time; if (!_flying) { StartTalk(); } }
                    break;
                case Phase.Fly:    Flying(); break;
                case Phase.Land:   Landing(me); break;
                case Phase.Talk:   Talking(me); break;
                case Phase.Leave:  Departing(me); break;
            }

            if (Now == Phase.Prep || Now == Phase.Fly || Now == Phase.Land || Now == Phase.Talk)
            {
                // Example: at 60 fps each frame adds about 1/60/1.2 ≈ 0.014, so a blend starting
                // from 0 reaches full weight in 1.2 s.
                _weight = Mathf.MoveTowards(_weight, 1f, Time.deltaTime / BlendIn);
            }
        }

        // He is held through his Rigidbody, since moving the transform alone
        // does not keep a physics body in place.
        private void FixedUpdate()
        {
            if (_pinned && _rigid != null && Body != null)
            {
                _rigid.position = _pin;
                _rigid.linearVelocity = Vector3.zero;
            }
        }

        /// <summary>
        /// Returns true when the scene should be skipped. Update calls it only before Leave. While
        /// the player is typing or chat has focus, any key hold is reset. Otherwise the first frame
        /// with Use down records the time, and true comes back once the key has been held for 1 s.
        /// Releasing sooner during Talk calls Next; for example, a 0.3 s tap advances one line on
        /// the frame of release.
        /// </summary>
        private bool Wants(Player me)
        {
            if (Menu.IsVisible() || Console.IsVisible() || me.IsAttached() || me.InInterior())
            {
                return true;
            }
            // Only horizontal distance counts, so jumping or falling in place does not end the
            // scene.
            Vector3 moved = me.transform.position - _playerAt;
            moved.y = 0f;
            if (moved.magnitude > WalkAway)
            {
                return true;
            }
            // A fight pulls the hero out too, ignored for the first second.
            if (Time.time - _startAt > 1f && RingTutorial.Fighting(me))
            {
                return true;
            }
            if (Keys.Typing() || (Chat.instance != null && Chat.instance.HasFocus()))
            {
                _holdFrom = -1f;
                return false;
            }
            if (Keys.Button("Use"))
            {
                if (_holdFrom < 0f) { _holdFrom = Time.time; }
                else if (Time.time - _holdFrom >= HoldToSkip) { _holdFrom = -1f; return true; }
            }
            else if (_holdFrom >= 0f)
            {
                _holdFrom = -1f;
                if (Now == Phase.Talk) { Next(); }
            }
            return false;
        }

        // ---- The flight --------------------------------------------------

        private void Flying()
        {
            float u = Mathf.Clamp01((Time.time - _phaseAt) / FlySeconds);
            float e = u * u * (3f - 2f * u);
            FlyT = u;

            // The bolt strikes while he is coming down, and the storm clears
            // over the rest of the flight.
            if (!_beamDone && u >= 0.4f && Storm != null)
            {
                _beamDone = true;
                Storm.Strike(_land, false);
                Storm.BeamOpen(_land, true, 0.5f);
            }
            if (Storm != null)
            {
                // The value passed is below zero until u reaches 0.6 and reaches 1 at u = 0.95.
                // For example, u = 0.8 passes about 0.57.
                Storm.Clear((u - 0.6f) / 0.35f);
            }

            Vector3 at = Bezier(e);
            // The heading comes from a point 0.04 further along the eased curve, capped at the
            // end. After 80 % of the flight he faces the hero's direction instead.
            Vector3 tangent = Bezier(Mathf.Min(1f, e + 0.04f)) - at;
            Pin(at);
            if (u < 0.8f) { Face(tangent); } else { Face(_towards); }

            // On arrival he is snapped exactly to _land. The storm strikes again and closes the
            // beam over PrepSeconds, and the kneel is started as a held emote (once is false) for
            // the Land phase.
            if (u >= 1f)
            {
                Pin(_land);
                Face(_towards);
                if (Storm != null)
                {
                    Storm.Strike(_land, true);
                    Storm.BeamClose(PrepSeconds);
                    Storm.Sky(true, 4f, 7f);
                }
                Emote("kneel", false);
                Now = Phase.Land;
                _phaseAt = Time.time;
            }
        }

        /// <summary>
        /// Quadratic Bezier from _sky to _land with _bend as the control point, which pulls the
        /// path without being passed through. t = 0.5 gives 0.25·_sky + 0.5·_bend + 0.25·_land.
        /// </summary>
        private Vector3 Bezier(float t)
        {
            float i = 1f - t;
            return i * i * _sky + 2f * i * t * _bend + t * t * _land;
        }

        /// <summary>
        /// After 3.4 s the pin is released so gravity holds him, the kneel is stopped, he turns to
        /// the hero, and the talk begins.
        /// </summary>
        private void Landing(Player me)
        {
            // His name goes up shortly after he lands, the way a biome's does.
            if (!_titled && Time.time - _phaseAt >= 0.3f)
            {
                _titled = true;
                if (MessageHud.instance != null)
                {
                    MessageHud.instance.ShowBiomeFoundMsg(Loc.T("odin_name"), true);
                }
            }

            if (Time.time - _phaseAt < LandSeconds)
            {
                return;
            }
            Unpin();
            Emote("stop", true);
            Face(me.transform.position - Body.transform.position);
            Now = Phase.Talk;
            _phaseAt = Time.time;
            StartTalk();
        }

        // ---- Talking -----------------------------------------------------

        private void StartTalk()
        {
            MakePrompt();
            LineAt = -1;
            Next();
        }

        private void Talking(Player me)
        {
            // The 6 s timer counts from the last line shown, whether a key press or the timer
            // advanced it, because Next resets _lineAt.
            if (Time.time - _lineAt >= LineSeconds) { Next(); }
            // He turns toward the hero only every 20th frame.
            if (Body != null && Time.frameCount % 20 == 0) { Face(me.transform.position - Body.transform.position); }
        }

        internal void Next()
        {
            // Only works during Talk. Stepping past the last line gives the normal goodbye through
            // Leave(false).
            if (Now != Phase.Talk) { return; }
            LineAt++;
            _lineAt = Time.time;
            if (LineAt >= _lines.Count)
            {
                Leave(false);
                return;
            }
            // Index 2 is the panel-key line, so he points while naming the key.
            if (LineAt == 2) { Emote("point", true); }
            Say(_lines[LineAt]);
            SetPrompt(Loc.T("odin_arrive_next", RingTutorial.GameKey("Use")) + "\n<size=16>" + Loc.T("odin_arrive_skip", RingTutorial.GameKey("Use")) + "</size>");
        }

        internal void Skip()
        {
            if (Now == Phase.Leave || Now == Phase.Done) { return; }
            // Departing and Finish read Skipped: it gives a shorter wave, a faster rise, a quick
            // camera hand-back, and no panel at the end.
            Skipped = true;
            // If it is skipped mid-flight, the storm is taken back here too.
            if (Storm != null) { Storm.End(true); }
            // A skip before Talk snaps him to the landing spot and releases the pin. That leaves
            // gravity on with zero velocity, so the rise starts from the ground.
            if (Body != null && _flying && (Now == Phase.Prep || Now == Phase.Fly || Now == Phase.Land))
            {
                Pin(_land);
                Unpin();
                Emote("stop", true);
                Face(_towards);
            }
            Leave(true);
        }

        /// <summary>
        /// Stamps the marker, clears the prompt and resets the rise state. Departing does all the
        /// movement after this.
        /// </summary>
        private void Leave(bool skipped)
        {
            Player me = Player.m_localPlayer;
            // Stamped the moment he says goodbye, not in Finish(), so a save
            // while he is still in the air does not bring him back.
            if (me != null && me.m_customData != null)
            {
                me.m_customData[ArrivedKey] = "1";
            }
            SetPrompt("");

            // Skipping still tells the hero where to find the pages.
            if (skipped)
            {
                Say(Loc.T("odin_arrive_later", OdinStones.PagesKey()));
            }

            Now = Phase.Leave;
            _phaseAt = Time.time;
            _rising = false;
            RiseT = 0f;
            if (Body != null && me != null)
            {
                Face(me.transform.position - Body.transform.position);
                // Skipping does not wait for a wave.
                if (!skipped) { Emote("wave", true); }
            }
            Plugin.Log.LogInfo("Odin the Red: arrival " + (skipped ? "skipped" : "finished") +
                " after line " + Mathf.Clamp(LineAt + 1, 0, _lines.Count) + " of " + _lines.Count +
                ", so he goes back up into the sky.");
        }

        /// <summary>
        /// Example weights: after a skip, 0.45 s in gives 0.5 and 0.9 s gives 0. Normally, with
        /// wave 1.8 s and rise 4 s, the weight stays at 1 until 4.0 s and falls to 0 at 5.8 s,
        /// exactly when the rise ends.
        /// </summary>
        private void Departing(Player me)
        {
            // He waves once, then rises along a curve away from the hero.
            float secs = Time.time - _phaseAt;
            float waveTime = Skipped ? 0.3f : WaveSeconds;
            float rise = Skipped ? RiseQuick : RiseSeconds;

            // The camera is handed back quickly when skipped, and over the
            // second half of the rise otherwise.
            if (Skipped)
            {
                _weight = Mathf.Clamp01(1f - secs / LeaveSeconds);
            }
            else
            {
                _weight = Mathf.Clamp01(1f - (secs - waveTime - rise * 0.55f) / (rise * 0.45f));
            }
            // If the body disappears during Leave, the scene finishes at once.
            if (Body == null) { Finish(); return; }

            if (secs < waveTime)
            {
                if (Time.frameCount % 20 == 0)
                {
                    Face(me.transform.position - Body.transform.position);
                }
                return;
            }

            // The rise points are taken once, from where he stands when the wave ends. The curve
            // bends 18 m up and ends 75 m up, 3 m further from the hero.
            if (!_rising)
            {
                _rising = true;
                _riseFrom = Body.transform.position;
                // Away from the hero, the way he came in.
                Vector3 across = Vector3.Cross(Vector3.up, _towards);
                _riseBend = _riseFrom - _towards * 1f + across * 0.5f + Vector3.up * 18f;
                _riseSky = _riseFrom - _towards * 3f + Vector3.up * 75f;
                Pin(_riseFrom);
                Emote("stop", true);
                if (Storm != null && !Storm.Ending)
                {
                    Storm.Sky(false, 1f, 3f);
                    Storm.Strike(_riseFrom, false);
                    Storm.BeamOpen(_riseFrom, false, 0.4f);
                    Storm.Clear(0.55f);
                    Storm.Wind(-_towards, 1f, 3f);
                    Storm.Ravens(_riseFrom + Vector3.up * 2f);
                }
                Plugin.Log.LogInfo("Odin the Red: rises from the stones.");
            }

            // r is linear over the rise time, and k = r² sets the position on the curve. At r =
            // 0.5 he has covered only k = 0.25.
            float r = Mathf.Clamp01((secs - waveTime) / rise);
            RiseT = r;
            // Drifts off slowly to start with, then leaves faster and faster.
            float k = r * r;
            Vector3 at = Rise(k);
            Pin(at);
            // For the first 8 % of the rise he keeps his last facing, then turns along the path.
            if (r > 0.08f) { Face(Rise(Mathf.Min(1f, k + 0.04f)) - at); }

            // The cloud closes over where he was.
            if (!_clapped && r >= 0.82f && Storm != null && !Storm.Ending)
            {
                _clapped = true;
                Storm.Clap(at);
            }
            // At the top the storm is ended without force (false), and Finish opens the panel if
            // the scene was not skipped.
            if (r >= 1f)
            {
                if (Storm != null) { Storm.End(false); }
                Plugin.Log.LogInfo("Odin the Red: is gone into the sky, " +
                    Mathf.RoundToInt(at.y - _land.y) + " m above the stones, and his body is removed.");
                Finish();
            }
        }

        /// <summary>
        /// The same quadratic Bezier form as Bezier, over the rise points.
        /// </summary>
        private Vector3 Rise(float t)
        {
            float i = 1f - t;
            return i * i * _riseFrom + 2f * i * t * _riseBend + t * t * _riseSky;
        }

        private void Finish()
        {
            // Done is set first so that Stop does not set the retry delay.
            Now = Phase.Done;
            // Read before Stop(), which forces Now to Done and clears the body. The panel opens
            // only on a normal finish: to the World page if a wake is still asleep, else to the Welcome
            // page.
            bool wakes = !Skipped && _openPanel;
            Stop();
            if (!Skipped)
            {
                // Met and the panel run only after Stop has cleared Running and the host.
                OdinStones.Met(Player.m_localPlayer);
                OdinPanel.Open(wakes ? OdinPanel.Page.World : OdinPanel.Page.Welcome);
            }
        }

        /// <summary>
        /// Can be called in any phase. It force-ends the storm, destroys the prompt, removes the
        /// body if it came from the sky, and destroys the host.
        /// </summary>
        internal void Stop()
        {
            if (Storm != null)
            {
                Storm.End(true);
                Storm = null;
            }
            if (_prompt != null) { Destroy(_prompt); _prompt = null; }
            if (Body != null)
            {
                _pinned = false;
                // Only a body that flew in is removed; any other body is left standing.
                if (_flying) { Remove(Body); }
                Body = null;
            }
            // Not on a normal finish: that would just bring him back at once.
            if (Now != Phase.Done && Now != Phase.Leave) { RetryAt = Time.time + 60f; }
            Now = Phase.Done;
            _weight = 0f;
            if (Running == this) { Running = null; }
            // Destroying the host runs OnDestroy, which then finds the prompt already gone and
            // Running already cleared.
            Destroy(gameObject);
        }

        /// <summary>
        /// Also cleans up the prompt and Running when the host is destroyed without going through
        /// Stop.
        /// </summary>
        private void OnDestroy()
        {
            if (_prompt != null) { Destroy(_prompt); }
            if (Running == this) { Running = null; }
        }

        // ---- Being in control of him -------------------------------------

        private void Pin(Vector3 at)
        {
            _pin = at;
            _pinned = true;
            if (Body == null) { return; }
            Body.transform.position = at;
            if (_rigid != null)
            {
                _rigid.useGravity = false;
                _rigid.position = at;
                _rigid.linearVelocity = Vector3.zero;
            }
        }

        /// <summary>
        /// Turns gravity back on with zero velocity, and FixedUpdate stops holding the body.
        /// </summary>
        private void Unpin()
        {
            _pinned = false;
            if (_rigid != null)
            {
                _rigid.useGravity = true;
                _rigid.linearVelocity = Vector3.zero;
            }
        }

        /// <summary>
        /// The direction is flattened to horizontal. Anything shorter than 0.01 m is ignored and
        /// the current rotation is kept. The transform, the Rigidbody and the look direction are
        /// all set to match.
        /// </summary>
        private void Face(Vector3 way)
        {
            if (Body == null) { return; }
            way.y = 0f;
            if (way.sqrMagnitude < 0.0001f) { return; }
            Quaternion look = Quaternion.LookRotation(way.normalized);
            Body.transform.rotation = look;
            if (_rigid != null) { _rigid.rotation = look; }
            // The look direction is set too, or the character turns back.
            if (_character != null) { _character.SetLookDir(way.normalized, 0f); }
        }

        /// <summary>
        /// Only the owner of the body's net view sends animations. The oneshot bool is set before
        /// the trigger, so kneel holds while stop, point and wave play once.
        /// </summary>
        private void Emote(string name, bool once)
        {
            if (_anim == null || _view == null || !_view.IsValid() || !_view.IsOwner())
            {
                return;
            }
            _anim.SetBool("emote_oneshot", once);
            _anim.SetTrigger("emote_" + name);
        }

        private void Say(string text)
        {
            if (Body == null || Chat.instance == null) { return; }
            // Shows a speech bubble 2.3 m above the body. If it throws, the line is logged at
            // debug level and dropped.
            try { Chat.instance.SetNpcText(Body, Vector3.up * 2.3f, 40f, 7.5f, Loc.T("odin_name"), text, false); }
            catch (System.Exception ex) { Plugin.Log.LogDebug("Odin line not shown: " + ex.Message); }
        }

        // The prompt with the key hints, on Jotunn's front GUI layer.
        private void MakePrompt()
        {
            // Does nothing when the prompt already exists, in headless mode, or without Jotunn's
            // GUI.
            if (_prompt != null || GUIManager.IsHeadless() || GUIManager.Instance == null || GUIManager.CustomGUIFront == null)
            {
                return;
            }
            try
            {
                GUIManager gui = GUIManager.Instance;
                // Anchored at the middle of the screen, 25 % up from the bottom, in a 900 × 110
                // box. If creation throws, _promptText stays null and SetPrompt does nothing.
                Vector2 anchor = new Vector2(0.5f, 0.25f);
                _prompt = gui.CreateText("", GUIManager.CustomGUIFront.transform, anchor, anchor, Vector2.zero,
                    gui.AveriaSerifBold, 22, gui.ValheimOrange, true, Color.black, 900f, 110f, false);
                _prompt.name = "MP_OdinArrivalPrompt";
                _promptText = _prompt.GetComponent<Text>();
                if (_promptText != null)
                {
                    _promptText.alignment = TextAnchor.MiddleCenter;
                    _promptText.supportRichText = true;
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogDebug("Odin prompt not made: " + ex.Message);
            }
        }

        private void SetPrompt(string text)
        {
            // A null text is shown as empty.
            if (_promptText != null) { _promptText.text = text ?? ""; }
        }

        // ---- Camera ------------------------------------------------------

        private static bool _learnedSky;
        private static HarmonyLib.AccessTools.FieldRef<GameCamera, UnityEngine.Camera> _skyRef;
        private bool _camPicked;
        /// <summary>
        /// Clamps t to 0..1, then applies smoothstep. Smooth(0.5) = 0.5 and Smooth(-1) = 0.
        /// </summary>
        private static float Smooth(float t) { t = Mathf.Clamp01(t); return t * t * (3f - 2f * t); }

        /// <summary>
        /// Rows hold side, lift and back offsets. Back runs along _towards, away from the stones.
        /// It tries the 8 rows in order and keeps the first whose lines to _bend and _sky are clear
        /// and which has 0.4 m of space around it. The fallback matches the last row. Example: row
        /// 1 puts the camera 3.2 m beyond the eyes, 1.6 m to the side and 0.6 m up.
        /// </summary>
        private void Pick(Vector3 head, Vector3 side)
        {
            // The first spot with a clear view of his flight path wins.
            float[,] spots =
            {
                { 1.6f,  0.6f, 3.2f }, { -1.6f, 0.6f, 3.2f }, { 2.6f, 2.4f, 3.2f }, { -2.6f, 2.4f, 3.2f },
                { 0.0f,  5.0f, 5f }, { 2f, 7.5f, 6f }, { -2f, 7.5f, 6f }, { 0f, 10f, 8f }
            };
            // These layers count as blocking for both the line checks and the sphere check.
            int blocks = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
            for (int i = 0; i < spots.GetLength(0); i++)
            {
                Vector3 c = head + _towards * spots[i, 2] + side * spots[i, 0] + Vector3.up * spots[i, 1];
                if (!Physics.Linecast(c, _bend, blocks) && !Physics.Linecast(c, _sky, blocks) &&
                    !Physics.CheckSphere(c, 0.4f, blocks))
                {
                    _camSide = spots[i, 0]; _camLift = spots[i, 1]; _camBack = spots[i, 2];
                    Plugin.Log.LogInfo("Odin the Red: the camera watches the sky from spot " + (i + 1) + " with a clear view.");
                    return;
                }
            }
            _camSide = 0f; _camLift = 10f; _camBack = 8f;
            Plugin.Log.LogInfo("Odin the Red: no clear spot for the camera, so it watches from above the player.");
        }

        /// <summary>
        /// Gives the target position and look point for the current phase, and Frame smooths toward
        /// them. The spot is picked once, on the first call, from the hero's eyes 1.7 m above the
        /// feet.
        /// </summary>
        private void Want(out Vector3 pos, out Vector3 look)
        {
            Player me = Player.m_localPlayer;
            Vector3 head = Body != null ? Body.transform.position : _land;
            Vector3 side = Vector3.Cross(Vector3.up, _towards);
            Vector3 eyes = (me != null ? me.transform.position : _playerAt) + Vector3.up * 1.7f;

            if (!_camPicked)
            {
                _camPicked = true;
                Pick(eyes, side);
            }

            // Near the hero, watching the sky he comes out of.
            Vector3 behind = eyes + _towards * _camBack + side * _camSide + Vector3.up * _camLift;

            // In front of the stones, a little to one side, for while he talks.
            Vector3 landWidth = _land + _towards * 4.6f - side * 1.4f + Vector3.up * 1.75f;
            // Further out and higher, for the end of the flight and the landing.
            Vector3 upRide = landWidth + _towards * 3.5f - side * 0.8f + Vector3.up * 0.9f;
            Vector3 heroEye = _land + Vector3.up * 1.55f;

            if (Now == Phase.Fly || Now == Phase.Prep)
            {
                // The camera stays at the hero until FlyT reaches 0.55, then moves to upRide by
                // the end of the flight. For example, FlyT 0.775 gives Smooth(0.5) = 0.5, halfway
                // there.
                float m = Smooth((FlyT - 0.55f) / 0.45f);
                pos = Vector3.Lerp(behind, upRide, m);
                look = Vector3.Lerp(head + Vector3.up * 1.2f, heroEye, m);
            }
            else if (Now == Phase.Leave && _rising)
            {
                // Over the rise the camera moves 2.5 m along _towards and 0.6 m up from landWidth.
                // The look turns from the hero's eye height to the body within the first third of
                // the rise (RiseT × 3).
                pos = landWidth + _towards * (WalkAway * Smooth(RiseT)) + Vector3.up * (0.6f * Smooth(RiseT));
                look = Vector3.Lerp(heroEye, head + Vector3.up * 1.2f, Smooth(RiseT * 3f));
            }
            else if (Now == Phase.Land)
            {
                // Slides from upRide to landWidth over the 3.4 s landing.
                pos = Vector3.Lerp(upRide, landWidth, Smooth((Time.time - _phaseAt) / LandSeconds));
                look = heroEye;
            }
            else
            {
                // A slow pull back while he talks, none once he is leaving.
                float pull = Now == Phase.Leave ? 0f : Mathf.Clamp01((Time.time - _phaseAt) / 30f);
                pos = landWidth - _towards * (0.6f * pull);
                look = heroEye;
            }

            if (ZoneSystem.instance != null)
            {
                float ground = ZoneSystem.instance.GetGroundHeight(pos);
                // Keeps the camera at least 1.2 m above the ground at its position.
                if (pos.y < ground + 1.2f) { pos.y = ground + 1.2f; }
            }
        }

        private void Frame(GameCamera cam)
        {
            // Once the weight has gone to nothing the game camera is left alone.
            if (_weight <= 0.001f)
            {
                _camReady = false;
                return;
            }
            Transform t = cam.transform;
            Want(out Vector3 pos, out Vector3 look);
            Quaternion turn = Quaternion.LookRotation((look - pos).sqrMagnitude > 0.0001f ? look - pos : t.forward);
            if (!_camReady)
            {
                _camReady = true;
                _camPos = t.position;
                _camTurn = t.rotation;
            }

            // The frame time is capped at 0.05 s. At 60 fps the position closes about 1 −
            // e^(−0.05) ≈ 4.9 % of the gap per frame, and a long frame closes at most about 14 %.
            float e = Mathf.Min(Time.deltaTime, 0.05f);
            _camPos = Vector3.Lerp(_camPos, pos, 1f - Mathf.Exp(-e * 3f));
            _camTurn = Quaternion.Slerp(_camTurn, turn, 1f - Mathf.Exp(-e * 4f));

            // The smoothed shot is then mixed with the game's own camera by Smooth(_weight), so
            // weight 0.5 gives an even mix.
            float w = Smooth(_weight);
            t.SetPositionAndRotation(
                Vector3.Lerp(t.position, _camPos, w),
                Quaternion.Slerp(t.rotation, _camTurn, w));

            // The sky camera follows the same rotation.
            if (!_learnedSky)
            {
                _learnedSky = true;
                _skyRef = SafeAccess.FieldRef<GameCamera, Camera>("m_skyCamera");
            }
            // The sky camera is skipped when _skyRef is null.
            Camera sky = _skyRef != null ? _skyRef(cam) : null;
            if (sky != null && sky.transform != t)
            {
                sky.transform.rotation = t.rotation;
            }

        }

        /// <summary>
        /// Runs after GameCamera.UpdateCamera each frame. Any exception in Frame is logged and
        /// stops the run, which hands the camera back to the game.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]   // after every other camera patch
        [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
        private static void Shot(GameCamera __instance)
        {
            if (Running != null && __instance != null)
            {
                try { Running.Frame(__instance); }
                catch (System.Exception ex)
                {
                    Plugin.Log.LogDebug("Odin arrival camera: " + ex.Message);
                    Running.Stop();
                }
            }
        }
    }
}
