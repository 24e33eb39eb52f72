/*
 * Turns boss-fight events into local spectacle on one scene object, created on demand through
 * Instance. The entry points (Intro, Stage, Strikes, Death, Mark, Music, Fling) play any immediate
 * effects and record timed state: a pending title, a pending slow, a flash, queued falls, forced
 * weather and an item-fling window. Update then advances that state each frame. Falls, flings and
 * weather run on scaled game time; the title, slow, flash and light burst run on unscaled time.
 * Camera framing goes through the static Shot, which steers the view during an entrance and
 * narrows it while time is slowed. OnDestroy undoes the global time scale, weather and card.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    /// Boss fights: the dressing. A title card names the boss for a player near it, time slows
    /// a little over its entrance, its weather blows in and out, its roars get sound and a shake,
    /// and each strike gets a ring where it lands and a body that falls onto that spot.
    ///
    /// Every flourish is gated to the people near the fight.
    internal sealed class BossCinema : MonoBehaviour
    {
        /// <summary>
        /// Registered once per type; Update brackets its whole body with Timing.Begin and
        /// Timing.Add.
        /// </summary>
        static readonly int UpdateTiming = Timing.Part("BossCinema.Update");
        /// <summary>
        /// Capacity of the fixed fall array. Queue drops any fall past this count without a trace.
        /// </summary>
        const int MostFalls = 96;
        /// <summary>
        /// Upper bound on the count at the head of a strike packet. A larger count rejects the
        /// whole packet before any entry is read.
        /// </summary>
        const int MaxStrikes = 48;
        /// <summary>
        /// Unscaled seconds the entrance camera runs. Frame divides elapsed time by it, so t runs
        /// from 0 to 1.
        /// </summary>
        const float ShotLength = 4.2f;
        /// <summary>
        /// The title shows 0.7 s after the intro call and the slow starts at 1.3 s, so the card is
        /// up 0.6 s before the world slows. Death reuses both values as flash peak and flash
        /// length.
        /// </summary>
        const float IntroTitleDelay = 0.7f;
        const float IntroSlowDelay = 1.3f;
        /// <summary>
        /// Time scale while slowed. Frame and Aim also use this value as a fade width.
        /// </summary>
        const float SlowScale = 0.3f;

        /// <summary>
        /// Fall states in order. Step only ever moves a fall forward through them.
        /// </summary>
        const int Before = 0;
        const int Marking = 1;
        const int Holding = 2;

        /// <summary>
        /// Values of BossStrike.Pose. Any other value gets a random rotation in DropBody.
        /// </summary>
        const int Prone = 1;
        const int Speared = 2;

        static BossCinema _instance;
        /// The local cinema, if one exists.
        internal static BossCinema Existing
        {
            // Returns the current cinema without creating one.
            get { return _instance; }
        }
        internal static BossCinema Instance
        {
            get
            {
                // Created lazily, and only once Game.instance exists. Before that, callers get
                // null and must handle it.
                if (_instance == null)
                {
                    if (Game.instance == null)
                    {
                        return null;
                    }
                    // A bare root object. When it is destroyed, OnDestroy clears the static
                    // reference.
                    GameObject host = new GameObject("MP_BossCinema");
                    _instance = host.AddComponent<BossCinema>();
                }
                return _instance;
            }
        }

        void OnDestroy()
        {
            // Restores normal speed at once (fade length 0) whether a slow is running or only
            // pending. Otherwise the world could stay at 0.3 after this object is gone.
            if (_slowing || _slowPending)
            {
                Game.FadeTimeScale(1f, 0f);
            }
            EnvClear();
            KillCard();
            BossLooks.Forget();
            BossStage.Forget();
            // Only the live instance clears the static, so destroying a stray second component
            // does not orphan the real one.
            if (_instance == this)
            {
                _instance = null;
            }
        }

        /// The title card, the flash and the slowing run on unscaled time.
        void Update()
        {
            // The finally block records the frame's cost even on the early no-screen return.
            long withBegun = Timing.Begin();
            try
            {
                // Scaled time, so falls and weather slow down along with the slow-motion.
                float fallNow = Time.time;
                // Runs before the screen check, so owned items are still thrown when there is no
                // screen to draw on.
                FlingTick(fallNow);
                if (BossFx.NoScreen())
                {
                    return;
                }

                float real = Time.unscaledTime;
                // Skip runs before Titles and SlowTick, so a key press this frame cancels a
                // pending title or slow before either one starts.
                Skip(real);
                Titles(real);
                SlowTick(real);
                FlashTick(real);
                BurstTick(real);
                Falls(fallNow);

                // Weather forced by Darken is released once its game-time length has passed.
                if (_env != null && fallNow >= _envUntil)
                {
                    EnvClear();
                }
                BossLooks.Tick(Time.deltaTime, fallNow);
            }
            finally
            {
                Timing.Add(UpdateTiming, withBegun);
            }
        }

        /// Is the local player close enough to a fight for any of this to be their screen's
        /// business? The boss, or the tile it stands on, within a generous circle.
        static bool Near(Vector3 at, float reach)
        {
            Player player = Player.m_localPlayer;
            // With no local player this is false, so every gated effect is skipped.
            return player != null && Vector3.Distance(player.transform.position, at) <= reach;
        }

        static string Upper(string text)
        {
            // Null or empty gives an empty string. Casing uses the invariant culture, so the
            // result does not depend on the player's locale.
            return string.IsNullOrEmpty(text) ? "" : text.ToUpperInvariant();
        }

        /// Shake the camera for a blow — but only one close enough to feel, and scaled to distance
        /// by the game's own falloff. A roar 100 m away should not rattle a base on the other side
        /// of the map.
        static void Shake(Vector3 at, float strength)
        {
            if (GameCamera.instance != null)
            {
                // Passes 45 as the shake's reach to the game camera, which applies its own falloff
                // from the point.
                GameCamera.instance.AddShake(at, 45f, strength, false);
            }
        }

        /// <summary>
        /// Plays each named effect once at the point. A null array is allowed and plays nothing.
        /// </summary>
        static void All(string[] names, Vector3 at)
        {
            if (names == null)
            {
                return;
            }
            for (int i = 0; i < names.Length; i++)
            {
                BossLooks.Once(names[i], at);
            }
        }

        // ---------------------------------------------------------------------------- intro / stage

        bool _shot;
        /// <summary>
        /// Unscaled time the entrance camera began; Frame and Skip measure from it.
        /// </summary>
        float _shotStart;
        BossProfile _shotProfile;
        /// <summary>
        /// The boss's network id, used by Aim to find its live object.
        /// </summary>
        ZDOID _shotBoss;

        /// One boss's entrance: a roar where it is and a title card where its name is. Idempotent
        /// per ZDO, so a creature that leaves and is reloaded, or the cinema rebuilt, does not
        /// shout twice.
        internal void Intro(BossProfile profile, ZDOID boss, Vector3 at)
        {
            // The set add fails for a boss already seen. It is marked before the distance check,
            // so a player who arrives later never gets this entrance.
            if (!BossDirector.Introduced.Add(boss))
            {
                return;
            }
            // Reach comes from the profile's Grown with 60 as the base.
            if (!Near(at, profile.Grown(60f)))
            {
                return;
            }
            float real = Time.unscaledTime;
            // Intro effects play even with cutscenes skipped. Only the shake, camera, title and
            // slow are dropped.
            All(profile.IntroFx, at);
            if (BossDirector.SkipScenes)
            {
                Plugin.Detail("Boss fights: the " + profile.Id + " intro is skipped here, because Skip boss cutscenes is on.");
                return;
            }
            Shake(at, 2.5f);
            _shotProfile = profile;
            _shotBoss = boss;
            _shotAt = at;
            // A null target with _nextFind at 0 makes Aim search for the boss's object on the
            // first framed frame.
            _shotTarget = null;
            _nextFind = 0f;
            _shotStart = real;
            // Starts the entrance camera; Frame runs it for ShotLength seconds unless skipped.
            _shot = true;

            // Passes stinger and intro as true. The intro flag lets Skip remove this card; no
            // other caller sets it.
            Title(Upper(Loc.T(profile.NameKey)), Loc.T(profile.EpithetKey), real + IntroTitleDelay, 4.8f, true, true);
            if (BossDirector.SlowOn)
            {
                // The title lands first, then the world catches up with it.
                SlowAt(real + IntroSlowDelay, 0.9f);
            }
            Plugin.Detail("Boss fights: the " + profile.Id + " intro plays here.");
        }

        internal void Stage(BossProfile profile, ZDOID boss, Vector3 at, int stage)
        {
            // Stage changes use a wider gate than the intro, with 90 as the base reach.
            if (!Near(at, profile.Grown(90f)))
            {
                return;
            }
            All(profile.RoarFx, at);
            All(profile.ShockFx, at);
            Shake(at, 2.5f);
            // Peak 0.45 becomes a 0.18 wash; length is 0.7 s.
            Flash(profile.Flash, 0.45f, IntroTitleDelay);
            // Stage 3 or higher takes the third-stage text, anything lower the second. No epithet
            // is shown, and the card is due at once.
            Title(Upper(Loc.T(stage >= 3 ? profile.StageThreeKey : profile.StageTwoKey)), null, Time.unscaledTime, 3.4f, false, false);
        }

        /// A barrage for everyone in reach: its falls are queued now. A super attack also gets its
        /// ring of effects, and its name is announced only close to the arena.
        internal void Strikes(BossProfile profile, ZDOID boss, Vector3 center, int stage, bool super, ZPackage pkg)
        {
            // The read order must match the writer: a count, then per strike a Vector3, a float
            // delay and an int style.
            int count = pkg.ReadInt();
            if (count <= 0 || count > MaxStrikes || profile.Strikes.Length == 0)
            {
                return;
            }
            // One distance decision covers the whole barrage. The loop still reads every entry so
            // the packet position stays aligned.
            bool here = Near(center, profile.Grown(120f));
            float now = Time.time;
            // A strike farther than this from the centre is ignored. For example, Ring 20 gives 60
            // m.
            float reach = profile.Ring * 2.5f + 10f;
            for (int i = 0; i < count; i++)
            {
                Vector3 point = pkg.ReadVector3();
                // The delay is clamped to 0–8 s. An out-of-range style index falls to the nearest
                // valid one.
                float at = Mathf.Clamp(pkg.ReadSingle(), 0f, 8f);
                int style = Mathf.Clamp(pkg.ReadInt(), 0, profile.Strikes.Length - 1);
                if (!here || Vector3.Distance(point, center) > reach)
                {
                    continue;
                }
                // Uses the default 1.5 s warning, so a strike delayed 2 s marks at now+2 and hits
                // at now+3.5.
                Queue(profile, profile.Strikes[style], point, now + at);
            }
            if (!here || !super)
            {
                return;
            }
            // The channel effect sits on the boss's live body when it is loaded, otherwise on the
            // barrage centre.
            GameObject body = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(boss) : null;
            Vector3 head = body != null ? body.transform.position : center;
            All(profile.ChannelFx, head + Vector3.up * 1.2f);
            bool inWater = false;
            // Eight spots at 45° steps around the centre, each at 0.95 of Ring. The effect names
            // cycle through SuperRingFx, and the loop does nothing if that array is empty.
            for (int i = 0; i < 8 && profile.SuperRingFx.Length > 0; i++)
            {
                float bearing = (float)i * Mathf.PI * 0.25f;
                Vector3 spot = BossLooks.Footing(center + new Vector3(Mathf.Cos(bearing), 0f, Mathf.Sin(bearing)) * profile.Ring * 0.95f, ref inWater);
                BossLooks.Once(profile.SuperRingFx[i % profile.SuperRingFx.Length], spot);
            }
            Flash(profile.Flash, 0.25f, 0.9f);
            Shake(head, 1.5f);
            // A tighter gate than the barrage. Only players within Ring+40 get the sky change and
            // the attack's name.
            if (Near(center, profile.Ring + 40f))
            {
                Darken(profile.SkyEnv, profile.SuperLength);
                Title(Upper(Loc.T(profile.SuperKey)), null, Time.unscaledTime, 3f, false, false);
            }
        }

        internal void Death(BossProfile profile, ZDOID boss, Vector3 at)
        {
            // Music and weather are released for everyone before the distance gate, so a far
            // player is not left with fight music or sky.
            MusicEnd();
            EnvClear();
            if (!Near(at, profile.Grown(100f)))
            {
                return;
            }
            float real = Time.unscaledTime;
            if (BossDirector.SlowOn)
            {
                // The death slow starts immediately and holds 1.4 s.
                SlowAt(real, 1.4f);
            }
            // Peak 0.7 becomes 0.28, then is capped at 0.2; the wash lasts 1.3 s.
            Flash(Color.Lerp(Color.white, profile.Flash, 0.4f), IntroTitleDelay, IntroSlowDelay);
            Burst(at, profile.Flash, 1.8f);
            All(profile.DeathFx, at + Vector3.up * 0.5f);
            Shake(at, 3f);
            // Appears 0.4 s after the kill. It is not an intro title, so Skip never removes it.
            Title(Upper(Loc.T(profile.NameKey)), Loc.T(profile.LastKey), real + 0.4f, 5.5f, false, false);
        }

        // ---------------------------------------------------------------------------- the falls

        struct Fall
        {
            /// <summary>
            /// Start is when the ring appears, Hit is the impact, Warn is the gap between them, and
            /// Done is when the pooled objects go back.
            /// </summary>
            public BossProfile Profile;
            public BossStrike Strike;
            public Vector3 At;
            public float Start;
            public float Hit;
            public float Warn;
            public float Done;
            public int State;
            /// <summary>
            /// Pooled ring and body objects; Step returns them to BossLooks once the fall finishes.
            /// </summary>
            public BossLooks.MarkLook Mark;
            public BossLooks.BodyLook Look;
            public GameObject Body;
            /// <summary>
            /// Land is where the body rests and High is where its drop begins; DropBody sets both.
            /// </summary>
            public Vector3 Land;
            public Vector3 High;
        }

        /// <summary>
        /// A fixed array kept dense. Removal swaps the last entry into the freed slot.
        /// </summary>
        readonly Fall[] _falls = new Fall[MostFalls];
        int _fallCount;

        void Queue(BossProfile profile, BossStrike strike, Vector3 at, float start)
        {
            // Default warning of 1.5 s between ring and impact.
            Queue(profile, strike, at, start, 1.5f);
        }

        void Queue(BossProfile profile, BossStrike strike, Vector3 at, float start, float warn)
        {
            // When full, the new fall is dropped rather than replacing an older one.
            if (_fallCount >= MostFalls)
            {
                return;
            }
            // Fields not set here start at defaults; the body and mark are filled in later by
            // Step.
            _falls[_fallCount] = new Fall
            {
                Profile = profile, Strike = strike, At = at,
                Start = start, Hit = start + warn, Warn = warn, State = Before,
            };
            _fallCount++;
        }

        /// An attack of the creature's own, marked where it lands. The radius is the attack's, not
        /// the profile's: a claw is smaller than a debris strike.
        internal void Mark(BossProfile profile, Vector3 at, float radius, float warn)
        {
            if (profile == null || BossFx.NoScreen() || !Near(at, profile.Grown(120f)))
            {
                return;
            }
            // A zero Shake means the impact of a creature's own attack never shakes the camera.
            BossStrike strike = new BossStrike { Radius = radius, Shake = 0f };
            // Starts now, so the ring shows at once and the impact follows after warn seconds.
            Queue(profile, strike, at, Time.time, warn);
        }

        void Falls(float now)
        {
            // Walks backwards: the entry swapped in from the end has already been stepped, so none
            // is skipped or stepped twice.
            for (int i = _fallCount - 1; i >= 0; i--)
            {
                if (!Step(ref _falls[i], now))
                {
                    _fallCount--;
                    _falls[i] = _falls[_fallCount];
                    // Clears the vacated tail slot so it holds no stale references.
                    _falls[_fallCount] = new Fall();
                }
            }
        }

        /// Advance one fall. Returns false once it is finished and its marks are back in the pool.
        static bool Step(ref Fall f, float now)
        {
            if (f.State == Before)
            {
                // A fall whose start is still ahead waits untouched.
                if (now < f.Start)
                {
                    return true;
                }
                // The mark is taken from the pool only when the fall becomes visible.
                f.Mark = BossLooks.TakeMark(f.At, f.Strike.Radius, f.Profile.Tint);
                f.State = Marking;
            }
            if (f.State == Marking)
            {
                float age = now - f.Start;
                // Seconds the body takes to fall, never below 0.05 so the division below stays
                // finite.
                float raise = Mathf.Max(0.05f, f.Strike.Fall);
                // Pulse progress runs 0–1 over the warning, with warn floored at 0.2 s.
                BossLooks.Pulse(f.Mark, Mathf.Clamp01(age / Mathf.Max(0.2f, f.Warn)), age);
                // The body drops raise seconds before impact, and only once. If the pool gave no
                // body, Look is already set, so there is no retry each frame.
                if (f.Body == null && f.Look == null && f.Strike.Body.Length > 0 && now >= f.Hit - raise)
                {
                    DropBody(ref f);
                }
                if (f.Body != null)
                {
                    // Falls faster as it nears the ground.
                    float through = Mathf.Clamp01((now - (f.Hit - raise)) / raise);
                    f.Body.transform.position = Vector3.Lerp(f.High, f.Land, through * through);
                }
                // The impact frame plays hit effects, snaps the body down and switches the fall to
                // Holding.
                if (now >= f.Hit)
                {
                    All(f.Strike.Hit, f.At + Vector3.up * 0.2f);
                    if (f.Strike.Shake > 0f)
                    {
                        Shake(f.At, f.Strike.Shake);
                    }
                    if (f.Body != null)
                    {
                        f.Body.transform.position = f.Land;
                        // With no stay time, the body goes back to the pool right at impact.
                        if (f.Strike.Stay <= 0f)
                        {
                            BossLooks.PutBody(f.Look, f.Body);
                            f.Body = null;
                        }
                    }
                    f.State = Holding;
                    // Holding lasts at least 0.45 s so the afterglow can finish. Stay 3 keeps the
                    // body 3 s past impact.
                    f.Done = now + Mathf.Max(0.45f, f.Strike.Stay);
                }
                return true;
            }
            // Afterglow: the ring fades out, the body stays for the rest of the time the blow was
            // worth, then both are put back.
            float shine = (f.Hit + 0.45f - now) / 0.45f;
            if (f.Mark != null)
            {
                if (shine <= 0f)
                {
                    BossLooks.PutMark(f.Mark);
                    f.Mark = null;
                }
                else
                {
                    BossLooks.Afterglow(f.Mark, shine);
                }
            }
            if (now < f.Done)
            {
                return true;
            }
            // Final release of whatever is still held, before the fall is removed.
            if (f.Mark != null)
            {
                BossLooks.PutMark(f.Mark);
                f.Mark = null;
            }
            if (f.Body != null)
            {
                BossLooks.PutBody(f.Look, f.Body);
                f.Body = null;
            }
            return false;
        }

        static void DropBody(ref Fall f)
        {
            // The profile's tint is passed only for strikes marked Tinted.
            f.Look = BossLooks.Body(f.Strike.Body, f.Strike.Tinted ? f.Profile : null);
            GameObject body = BossLooks.TakeBody(f.Look);
            // An empty pool leaves the fall with no body; Step still plays its impact.
            if (body == null)
            {
                return;
            }
            // A random yaw, so repeated bodies do not land facing the same way.
            float spin = UnityEngine.Random.Range(0f, 360f);
            Quaternion pose;
            float rest;
            switch (f.Strike.Pose)
            {
                case Prone:
                    // Prone lays the body's long axis flat and rests it 0.35 m up.
                    pose = Quaternion.Euler(0f, spin, 0f) * Quaternion.FromToRotation(f.Look.Long, Vector3.right);
                    rest = 0.35f;
                    break;
                case Speared:
                    // Speared points the long axis down. With Half 2 and scale 1, the middle sits
                    // 1.1 m up, so about 0.9 m of the lower half is sunk below the spot.
                    pose = Quaternion.Euler(0f, spin, 0f) * Quaternion.FromToRotation(f.Look.Long, Vector3.down);
                    rest = f.Look.Half * f.Strike.BodyScale * 0.55f;
                    break;
                default:
                    pose = UnityEngine.Random.rotation;
                    rest = 0.2f;
                    break;
            }
            float scale = f.Strike.BodyScale;
            body.transform.localScale = Vector3.one * scale;
            // Subtracting the rotated, scaled Middle puts the body's middle, not its pivot, over
            // the strike point.
            f.Land = f.At - pose * (f.Look.Middle * scale) + Vector3.up * rest;
            Vector2 drift = UnityEngine.Random.insideUnitCircle * f.Strike.Drift;
            // The drop starts 26 m above its rest, shifted sideways by up to Drift metres so it
            // comes in at a slant.
            f.High = f.Land + Vector3.up * 26f + new Vector3(drift.x, 0f, drift.y);
            body.transform.SetPositionAndRotation(f.High, pose);
            f.Body = body;
        }

        // ------------------------------------------------------------- the title card and the slow

        GameObject _card;
        Animator _cardAnim;
        float _cardUntil;
        /// <summary>
        /// One pending-title slot: a newer Title call replaces any title not yet shown.
        /// </summary>
        bool _titlePending;
        float _titleAt;
        string _titleText;
        string _titleSub;
        float _titleLife;
        bool _titleStinger;
        bool _titleIntro;
        /// <summary>
        /// A pending slow waits for _slowFrom; a running one ends at _slowUntil.
        /// </summary>
        bool _slowPending;
        float _slowFrom;
        float _slowHold;
        bool _slowing;
        float _slowUntil;

        void Title(string text, string sub, float at, float life, bool stinger, bool intro)
        {
            // With scenes skipped, the call leaves any already-pending title as it is.
            if (BossDirector.SkipScenes)
            {
                // With the scenes skipped, no title is queued.
                return;
            }
            _titlePending = true;
            _titleAt = at;
            _titleText = text;
            _titleSub = sub;
            _titleLife = life;
            _titleStinger = stinger;
            _titleIntro = intro;
        }

        void Titles(float real)
        {
            // Shows the pending title once its unscaled time arrives.
            if (_titlePending && real >= _titleAt)
            {
                _titlePending = false;
                MakeCard(_titleText, _titleSub, _titleLife, _titleStinger);
            }
            if (_card == null)
            {
                return;
            }
            // The card goes when its time is up or when its animation says it is done.
            bool gone = real >= _cardUntil;
            // A running animator tagged "done" on layer 0 removes the card before its time is up.
            if (!gone && _cardAnim != null && _cardAnim.isActiveAndEnabled)
            {
                gone = _cardAnim.GetCurrentAnimatorStateInfo(0).IsTag("done");
            }
            if (gone)
            {
                KillCard();
            }
        }

        /// The game's own biome-discovered card, remade as a boss name. The epithet is a copy of
        /// the card's own title text, placed beneath it. Without that card, a centre message is
        /// shown instead.
        void MakeCard(string text, string sub, float life, bool stinger)
        {
            // Only one card exists at a time; a new one removes the old.
            KillCard();
            MessageHud hud = MessageHud.instance;
            if (hud == null || string.IsNullOrEmpty(text))
            {
                return;
            }
            if (hud.m_biomeFoundPrefab == null)
            {
                // The fallback puts the epithet on a second line of the centre message. No _card
                // is made, so Titles has nothing to time.
                hud.ShowMessage(MessageHud.MessageType.Center, string.IsNullOrEmpty(sub) ? text : text + "\n" + sub);
                return;
            }
            _card = UnityEngine.Object.Instantiate(hud.m_biomeFoundPrefab, hud.transform);
            _card.name = "MP_BossTitle";
            // Prefers a child named "Title"; failing that, takes the first text component,
            // inactive ones included.
            TMP_Text title = FindText(_card.transform, "Title") ?? _card.GetComponentInChildren<TMP_Text>(true);
            if (title != null)
            {
                title.text = text;
                if (!string.IsNullOrEmpty(sub))
                {
                    // The epithet line is a copy of the title, so it keeps the card's font and
                    // styling.
                    GameObject second = UnityEngine.Object.Instantiate(title.gameObject, title.transform.parent);
                    second.name = "MP_BossTitleLine";
                    TMP_Text line = second.GetComponent<TMP_Text>();
                    if (line != null)
                    {
                        line.enableAutoSizing = false;
                        // For example, a 60-point title gives a 25.2-point epithet; the size never
                        // drops below 18.
                        line.fontSize = Mathf.Max(18f, title.fontSize * 0.42f);
                        line.text = sub;
                        // Placed 1.05 title heights below the title.
                        line.rectTransform.anchoredPosition = title.rectTransform.anchoredPosition + new Vector2(0f, -title.fontSize * 1.05f);
                    }
                }
            }
            _cardAnim = _card.GetComponentInChildren<Animator>();
            // Life is counted on unscaled time, so slow-motion does not stretch the card.
            _cardUntil = Time.unscaledTime + life;
            if (stinger && hud.m_biomeFoundStinger != null)
            {
                // The stinger instance is not tracked here; its lifetime is left to the prefab.
                UnityEngine.Object.Instantiate(hud.m_biomeFoundStinger);
            }
        }

        /// <summary>
        /// Depth-first search. A node with the right name but no text component does not stop the
        /// search of its children.
        /// </summary>
        static TMP_Text FindText(Transform root, string name)
        {
            if (root == null)
            {
                return null;
            }
            if (root.name == name)
            {
                TMP_Text found = root.GetComponent<TMP_Text>();
                if (found != null)
                {
                    return found;
                }
            }
            for (int i = 0; i < root.childCount; i++)
            {
                TMP_Text inside = FindText(root.GetChild(i), name);
                if (inside != null)
                {
                    return inside;
                }
            }
            return null;
        }

        void KillCard()
        {
            if (_card != null)
            {
                UnityEngine.Object.Destroy(_card);
            }
            _card = null;
            _cardAnim = null;
        }

        /// A key or a click puts the entrance away, its title and its slowing with it.
        void Skip(float real)
        {
            // Ignores input in the shot's first 0.4 s and while the player is typing.
            if (!_shot || real < _shotStart + 0.4f || !Input.anyKeyDown || Keys.Typing())
            {
                return;
            }
            _shot = false;
            // Only the entrance's own card is removed; a stage or death title stays up.
            if (_titleIntro)
            {
                _titlePending = false;
                KillCard();
            }
            _slowPending = false;
            if (_slowing)
            {
                // Ending the slow now lets the next SlowTick fade time back to 1 over 0.35 s.
                _slowUntil = real;
            }
            // Also ends the lens narrowing in Frame.
            _fovUntil = real;
        }

        void SlowAt(float at, float hold)
        {
            // One slot: a later call replaces a slow that has not yet started.
            _slowPending = true;
            _slowFrom = at;
            _slowHold = hold;
        }

        void SlowTick(float real)
        {
            if (_slowPending && real >= _slowFrom)
            {
                _slowPending = false;
                _slowing = true;
                // The slow and the lens window share the same start and hold, so the view narrows
                // only while time is slowed.
                _slowUntil = real + _slowHold;
                _fovStart = real;
                _fovUntil = real + _slowHold;
                // Fades down to 0.3 over 0.12 s of fade time.
                Game.FadeTimeScale(SlowScale, 0.12f);
            }
            if (_slowing && real >= _slowUntil)
            {
                _slowing = false;
                // Fades back to full speed over 0.35 s.
                Game.FadeTimeScale(1f, 0.35f);
            }
        }

        // ------------------------------------------------------------------------ the flash / burst

        float _fovStart;
        float _fovUntil;
        /// <summary>
        /// Overlay canvas and image for the screen wash, built on the first flash and reused after.
        /// </summary>
        Canvas _flashCanvas;
        Image _flash;
        bool _flashing;
        Color _flashColor;
        float _flashStart;
        float _flashLength;
        float _flashPeak;
        /// <summary>
        /// One point light for bursts, built on the first burst and reused.
        /// </summary>
        Light _burst;
        bool _bursting;
        float _burstStart;
        float _burstLength;

        /// A whole-screen wash for the moment the fight changes character — a colour, a peak, a
        /// length. It lands on an overlay canvas of its own, and it is allocated once: a flash is
        /// not a reason to make an object.
        void Flash(Color color, float peak, float length)
        {
            if (BossDirector.SkipScenes)
            {
                return;
            }
            if (_flash == null)
            {
                GameObject host = new GameObject("MP_BossFlash");
                host.transform.SetParent(transform, false);
                _flashCanvas = host.AddComponent<Canvas>();
                _flashCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // A very high sorting order puts the wash over other overlay canvases with lower
                // orders.
                _flashCanvas.sortingOrder = 30000;
                GameObject face = new GameObject("MP_BossFlashFace", typeof(RectTransform));
                face.transform.SetParent(host.transform, false);
                RectTransform rect = face.GetComponent<RectTransform>();
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = Vector2.zero;
                rect.offsetMax = Vector2.zero;
                _flash = face.AddComponent<Image>();
                // The wash takes no raycasts, so it never blocks clicks on the UI beneath.
                _flash.raycastTarget = false;
                _flash.enabled = false;
            }
            _flashColor = color;
            // For example, peak 0.45 gives 0.18 and 0.25 gives 0.1. Any peak of 0.5 or more caps
            // at 0.2.
            _flashPeak = Mathf.Min(Mathf.Clamp01(peak) * 0.4f, 0.2f);
            _flashStart = Time.unscaledTime;
            // A floor of 0.1 keeps FlashTick's division finite.
            _flashLength = Mathf.Max(0.1f, length);
            _flashing = true;
            _flash.enabled = true;
            _flash.color = new Color(color.r, color.g, color.b, _flashPeak);
        }

        void FlashTick(float real)
        {
            if (!_flashing || _flash == null)
            {
                return;
            }
            float t = (real - _flashStart) / _flashLength;
            if (t >= 1f)
            {
                _flashing = false;
                _flash.enabled = false;
                return;
            }
            float fade = 1f - t;
            // A quadratic fade: at half the length, a quarter of the peak alpha is left.
            _flash.color = new Color(_flashColor.r, _flashColor.g, _flashColor.b, _flashPeak * fade * fade);
        }

        /// A point of light at a fight's moment, fading out over its length.
        void Burst(Vector3 at, Color color, float length)
        {
            if (_burst == null)
            {
                GameObject host = new GameObject("MP_BossBurst");
                host.transform.SetParent(transform, false);
                _burst = FxCalm.Calm(host.AddComponent<Light>());
                _burst.type = LightType.Point;
                _burst.shadows = LightShadows.None;
                // No shadows and a 45 m range; the burst is re-aimed and reused for each call.
                _burst.range = 45f;
            }
            // The light sits 3 m above the point.
            _burst.transform.position = at + Vector3.up * 3f;
            _burst.color = color;
            _burst.intensity = 6f;
            _burst.enabled = true;
            _bursting = true;
            _burstStart = Time.unscaledTime;
            _burstLength = Mathf.Max(0.1f, length);
        }

        void BurstTick(float real)
        {
            if (!_bursting || _burst == null)
            {
                return;
            }
            float t = (real - _burstStart) / _burstLength;
            if (t >= 1f)
            {
                _bursting = false;
                _burst.enabled = false;
                return;
            }
            // Same quadratic fade: 6 at the start, 1.5 at the halfway point.
            _burst.intensity = 6f * (1f - t) * (1f - t);
        }

        // ------------------------------------------------------------------------ the sky and ears

        string _env;
        float _envUntil;
        /// <summary>
        /// Instance ids of items already thrown in the current fling window, so none is thrown
        /// twice.
        /// </summary>
        readonly HashSet<int> _flung = new HashSet<int>();
        /// <summary>
        /// Reusable buffer for the overlap scan. More than 64 colliders in one scan are not seen.
        /// </summary>
        readonly Collider[] _grab = new Collider[64];
        int _itemMask;
        string _musicName = "";
        BossStage _musicOwner;
        bool _musicOn;
        /// <summary>
        /// Game time before which the same track is not triggered again.
        /// </summary>
        float _nextMusic;
        Vector3 _flingAt;
        float _flingUntil;
        float _nextFling;

        void Darken(string env, float length)
        {
            // Nothing is forced when the name is empty, when BossDomains.Accent returns true, or
            // when BossDomains does not know the environment.
            if (string.IsNullOrEmpty(env) || EnvMan.instance == null
                || BossDomains.Accent(env, length)
                || !BossDomains.Has(env))
            {
                return;
            }
            EnvMan.instance.SetForceEnvironment(env);
            _env = env;
            // Measured in game time, so a slow stretches the weather too.
            _envUntil = Time.time + length;
        }

        void EnvClear()
        {
            if (_env == null)
            {
                return;
            }
            if (EnvMan.instance != null)
            {
                EnvSetup current = EnvMan.instance.GetCurrentEnvironment();
                // Un-forces the weather only if ours is still current, leaving alone an
                // environment that has since replaced it.
                if (current != null && current.m_name == _env)
                {
                    EnvMan.instance.SetForceEnvironment("");
                }
            }
            _env = null;
        }

        internal void Music(BossStage who, string name)
        {
            if (MusicMan.instance == null || string.IsNullOrEmpty(name))
            {
                return;
            }
            // Ownership moves to the latest caller even when the retrigger itself is throttled.
            _musicOwner = who;
            // The same track is retriggered at most once every 4 s of game time.
            if (_musicOn && _musicName == name && Time.time < _nextMusic)
            {
                return;
            }
            MusicMan.instance.TriggerMusic(name);
            if (!_musicOn || _musicName != name)
            {
                Plugin.Detail("Boss fights: the game's own " + name + " plays for this fight.");
            }
            _musicName = name;
            _musicOn = true;
            _nextMusic = Time.time + 4f;
        }

        internal void MusicLeave(BossStage who)
        {
            // Only the stage that last claimed the music can stop it.
            if (_musicOn && _musicOwner == who)
            {
                MusicEnd();
            }
        }

        void MusicEnd()
        {
            // Reset is the game's way out — its own music manager decides what the land sounds
            // like once a special is let go.
            if (_musicOn && MusicMan.instance != null)
            {
                MusicMan.instance.Reset();
            }
            _musicOn = false;
            _musicOwner = null;
            _musicName = "";
        }

        internal void Fling(Vector3 at)
        {
            _flingAt = at;
            // Opens a 16 s window; the first scan runs on the next frame.
            _flingUntil = Time.time + 16f;
            _nextFling = 0f;
            _flung.Clear();
        }
        // ------------------------------------------------------------- the thrown and the eye

        internal static void Shot(GameCamera cam)
        {
            // Entry point for the camera code; it does nothing until a cinema exists.
            if (_instance != null && cam != null)
            {
                _instance.Frame(cam);
            }
        }

        void FlingTick(float now)
        {
            // A zero end time means no window is open.
            if (_flingUntil <= 0f)
            {
                return;
            }
            if (now >= _flingUntil)
            {
                _flingUntil = 0f;
                _flung.Clear();
                return;
            }
            if (now < _nextFling)
            {
                return;
            }
            // Scans every 0.2 s of game time within 9 m of the fling point.
            _nextFling = now + 0.2f;
            if (_itemMask == 0)
            {
                _itemMask = LayerMask.GetMask("item");
            }
            int count = Physics.OverlapSphereNonAlloc(_flingAt, 9f, _grab, _itemMask);
            for (int g = 0; g < count; g++)
            {
                Collider c = _grab[g];
                // Clears the buffer slot so it holds no collider between scans.
                _grab[g] = null;
                ItemDrop drop = c == null ? null : c.GetComponentInParent<ItemDrop>();
                if (drop == null || _flung.Contains(drop.GetInstanceID()))
                {
                    continue;
                }
                ZNetView netView = drop.GetComponent<ZNetView>();
                Rigidbody rigid = drop.GetComponent<Rigidbody>();
                // Only items this client owns are thrown, so each item's velocity is set by one
                // client.
                if (netView == null || !netView.IsValid() || !netView.IsOwner() || rigid == null)
                {
                    continue;
                }
                _flung.Add(drop.GetInstanceID());
                Vector3 away = drop.transform.position - _flingAt;
                away.y = 0f;
                // An item within 0.2 m of the centre gets a random flat direction.
                if (away.sqrMagnitude < 0.04f)
                {
                    Vector2 sky = UnityEngine.Random.insideUnitCircle.normalized;
                    away = new Vector3(sky.x, 0f, sky.y);
                }
                away.Normalize();
                // Outward at 4–7 m/s and upward at 6–9 m/s.
                rigid.linearVelocity = away * UnityEngine.Random.Range(4f, 7f) + Vector3.up * UnityEngine.Random.Range(6f, 9f);
            }
        }

        float _nextFind;
        GameCamera _cameraOwner;
        Camera _camera;
        Camera _sky;
        static AccessTools.FieldRef<GameCamera, Camera> _skyRef;
        /// <summary>
        /// The sky-camera field is looked up once per process; a failed lookup leaves the sky
        /// camera unset.
        /// </summary>
        static bool _learnedSky;

        static float Smooth(float t)
        {
            t = Mathf.Clamp01(t);
            // Smoothstep on the clamped input: 0.5 gives 0.5, 0.25 gives about 0.16.
            return t * t * (3f - 2f * t);
        }

        /// Called through <see cref="Shot"/>. Frames the entrance while it runs, and while time is
        /// slowed narrows the lens a little — the part that makes a slowed hit look like something
        /// and not like lag.
        void Frame(GameCamera cam)
        {
            float real = Time.unscaledTime;
            bool slow = real < _fovUntil;
            if (!_shot && !slow)
            {
                return;
            }
            // Re-resolves the camera components only when the game camera changes or the cached
            // one is gone.
            if (_cameraOwner != cam || _camera == null)
            {
                _cameraOwner = cam;
                _camera = cam.GetComponent<Camera>();
                if (!_learnedSky)
                {
                    _learnedSky = true;
                    _skyRef = SafeAccess.FieldRef<GameCamera, Camera>("m_skyCamera");
                }
                _sky = _skyRef != null ? _skyRef(cam) : null;
            }
            Player player = Player.m_localPlayer;
            // The entrance ends if the player is missing or dead, or if there is no profile.
            if (_shot && (player == null || player.IsDead() || _shotProfile == null))
            {
                _shot = false;
            }
            if (_shot)
            {
                float t = (real - _shotStart) / ShotLength;
                if (t >= 1f)
                {
                    _shot = false;
                }
                else
                {
                    Aim(cam.transform, t, real);
                }
            }
            if (slow && _camera != null)
            {
                // Eases in over 0.2 s and out over the last 0.3 s, narrowing the view by up to
                // 12%. A 65° view bottoms out at 57.2°; the sky camera matches it.
                float t = Smooth((real - _fovStart) / 0.2f) * Smooth((_fovUntil - real) / SlowScale);
                float fov = _camera.fieldOfView * (1f - 0.12f * t);
                _camera.fieldOfView = fov;
                if (_sky != null)
                {
                    _sky.fieldOfView = fov;
                }
            }
        }

        Vector3 _shotAt;
        Transform _shotTarget;

        void Aim(Transform ct, float t, float real)
        {
            // Looks for the boss's live object at most every 0.5 s until it is found.
            if (_shotTarget == null && real >= _nextFind && ZNetScene.instance != null)
            {
                _nextFind = real + 0.5f;
                GameObject found = ZNetScene.instance.FindInstance(_shotBoss);
                if (found != null)
                {
                    _shotTarget = found.transform;
                }
            }
            // Aims at the live boss if found, else at the recorded spot, raised by the profile's
            // look height.
            Vector3 looked = (_shotTarget != null ? _shotTarget.position : _shotAt) + Vector3.up * _shotProfile.LookHeight;
            // Eases in over the first 0.3 of the shot (1.26 s), holds, then eases out over the
            // last 0.25 (1.05 s).
            float blend = t < SlowScale ? Smooth(t / SlowScale) : (t > 0.75f ? Smooth((1f - t) / 0.25f) : 1f);
            Vector3 position = ct.position;
            Quaternion rotation = ct.rotation;
            Vector3 outward = position - looked;
            outward.y = 0f;
            // When the camera is right above the look point, falls back to the camera's backward
            // direction, then to world back.
            if (outward.sqrMagnitude < 0.01f)
            {
                outward = -ct.forward;
                outward.y = 0f;
            }
            if (outward.sqrMagnitude < 0.0001f)
            {
                outward = Vector3.back;
            }
            outward.Normalize();
            float distance = _shotProfile.ShotDistance;
            // Sits ShotDistance out and a fifth of that up: distance 10 gives 10 m out and 2 m up.
            Vector3 target = looked + outward * distance + Vector3.up * (distance * 0.2f);
            if (ZoneSystem.instance != null)
            {
                float height = ZoneSystem.instance.GetGroundHeight(target);
                // Keeps the camera at least 1.5 m above the ground.
                if (target.y < height + 1.5f)
                {
                    target.y = height + 1.5f;
                }
            }
            Vector3 at = Vector3.Lerp(position, target, blend);
            Vector3 toward = looked - at;
            Quaternion aim = toward.sqrMagnitude > 0.01f ? Quaternion.LookRotation(toward) : rotation;
            // Position and rotation blend by the same amount, so the view returns exactly to the
            // game's camera as blend falls to 0.
            ct.SetPositionAndRotation(at, Quaternion.Slerp(rotation, aim, blend));
        }
    }
}
