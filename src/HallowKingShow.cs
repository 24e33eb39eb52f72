using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace CysaRa.Content
{
    /// <summary>
    /// The Hallow King's stage: his boss profile, a boss event of his own
    /// (copied from the Elder's for its music), the sky that event forces,
    /// and the banner that names him to players near him.
    /// </summary>
    internal static class HallowKingShow
    {
        /// <summary>
        /// The Elder's event is looked up by this name and cloned; if it is absent, a bare event is
        /// built and gets only the fallback music below.
        /// </summary>
        internal const string ElderEvent = "boss_gdking";
        internal const string ElderMusic = "boss_bonemass";
        internal const string ElderSky = "GDKing";
        /// <summary>
        /// In metres, measured in 3D from the local player to any living King in
        /// HallowKingLife.Living.
        /// </summary>
        internal const float BannerReach = 80f;

        /// <summary>Pumpkin orange for the banner text.</summary>
        private static readonly Color BannerColour = new Color(1f, 0.6f, 0.2f, 1f);
        // The banner's height at the top of the screen, and its height beneath
        // the Compass bar while that bar is lit.
        internal const float BannerTop = -34f;
        /// <summary>
        /// Both are anchored y offsets from the top of the HUD root, so the more negative value
        /// sits lower on screen.
        /// </summary>
        internal const float BannerUnderBar = -190f;
        /// <summary>
        /// Fade times in seconds from fully hidden to fully shown and back. Fading out is half as
        /// fast as fading in.
        /// </summary>
        private const float FadeIn = 1f;
        private const float FadeOut = 2f;
        /// <summary>
        /// Seconds between checks that the event is still in the list and its sky is right, so the
        /// list is not scanned every frame.
        /// </summary>
        private const float EventLook = 3f;

        private static RandomEvent _event;
        /// <summary>
        /// A Time.time deadline. It starts at zero, so the first Tick always runs the check.
        /// </summary>
        private static float _nextEvent;
        private static GameObject _banner;
        private static Text _bannerText;
        /// <summary>
        /// Banner opacity from 0 to 1. It is kept across frames so a fade can resume where it left
        /// off.
        /// </summary>
        private static float _shown;
        /// <summary>The sky the Elder's own event forces, remembered when the
        /// Hallow King's event is built from it.</summary>
        private static string _elderSky = "";

        /// <summary>
        /// A new profile on each call. Live, SecondAt and ThirdAt are lambdas, so they read the
        /// hunt state and thresholds when they are called, not when the profile is built.
        /// </summary>
        internal static BossProfile Profile()
        {
            return new BossProfile
            {
                Id = "hallowking", Prefab = "MP_HallowKing", Live = () => HallowHunt.On,
                PhaseKey = "MP_HallowKingPhase", SecondAt = () => HallowKing.SecondAt, ThirdAt = () => HallowKing.ThirdAt,
                NameKey = "hallow_king_name", EpithetKey = "director_hallowking_epithet",
                StageTwoKey = "director_hallowking_stage_two", StageThreeKey = "director_hallowking_stage_three",
                SuperKey = "director_hallowking_super", LastKey = "director_hallowking_last",
                Music = ElderMusic, Tint = new Color(0.45f, 0.7f, 1f, 1f), Flash = new Color(0.7f, 0.85f, 1f, 1f),

                Arena = 30f, ArenaFx = new[] { "fx_gdking_rootspawn" },
                IntroFx = new[] { "fx_gdking_rootspawn", "sfx_gdking_scream" },

                LookHeight = 9.5f, ShotDistance = 18f, RoarTrigger = "scream",
                RoarFx = new[] { "sfx_gdking_scream", "fx_gdking_rootspawn" },
                ShockFx = new[] { "vfx_troll_groundslam", "fx_gdking_rootspawn" },
                ShockRadius = 10f, ShockPush = 100f,
                Strikes = new[]
                {
                    new BossStrike { Body = "MP_HallowKing_Pumpkin", BodyScale = 1f, Pose = 0, Fall = 0.55f, Drift = 8f,
                        Hit = new[] { "vfx_FireAddFuel", "vfx_ghost_death", "sfx_FireAddFuel" }, Radius = 3f, Fire = 0.6f, Spirit = 0.4f, Push = 40f, Shake = 0.8f },
                    new BossStrike { Body = "", Fall = 0.2f,
                        Hit = new[] { "vfx_ghost_death", "fx_summon_spirit_spawn" }, Radius = 3f, Spirit = 1f, Push = 20f, Shake = 0.4f }
                },
                Waves = 4, WaveGap = 1.1f, Scatter = 5,
                StageVolley = new[] { 0, 0, 0, 4 }, VolleyStrike = 0, SuperHit = 45f,
                ChannelTrigger = "scream",
                ChannelFx = new[] { "fx_gdking_rootspawn", "sfx_gdking_scream" },
                AmbientFrom = "vfx_ghost_death|vfx_FireAddFuel",
                AmbientA = new Color(0.45f, 0.7f, 1f, 1f), AmbientB = new Color(1f, 0.55f, 0.18f, 1f),
                AmbientStage = 2, AmbientRadius = 3.5f, AmbientHeight = 9f,
                SkyEnv = "", DomainEnv = "World", SuperRingFx = new[] { "vfx_ghost_death" },
                DeathFx = new[] { "vfx_ghost_death", "fx_gdking_rootspawn" }
            };
        }

        /// <summary>
        /// Writes the Hallow King's event into the event list once: copied from
        /// the Elder's own, for the music and the rings, so he stands under an
        /// event that is his and the Elder's own directions are not the ones
        /// being changed.
        /// </summary>
        internal static void AddEvent(RandEventSystem system)
        {
            // Returns without doing anything when there is no system or list. Tick tries again
            // every EventLook seconds.
            if (system == null || system.m_events == null) return;
            // An event with this name already in the list is adopted rather than added again, so
            // repeated calls never add a duplicate.
            foreach (RandomEvent ours in system.m_events)
            {
                if (ours != null && ours.m_name == "mp_hallow_king")
                {
                    _event = ours;
                    Sky();
                    return;
                }
            }
            RandomEvent elders = null;
            foreach (RandomEvent theirs in system.m_events)
            {
                if (theirs != null && theirs.m_name == ElderEvent)
                {
                    elders = theirs;
                    break;
                }
            }
            // A clone, so changes to the name, spawns, messages and sky apply only to the copy and
            // the Elder's event is left unchanged.
            RandomEvent ev = elders != null ? elders.Clone() : new RandomEvent();
            ev.m_name = "mp_hallow_king";
            ev.m_enabled = true;
            // Not random, so the event only runs when it is started directly. The empty spawn list
            // and messages keep the Elder's spawns and text out of it.
            ev.m_random = false;
            ev.m_spawn = new List<SpawnSystem.SpawnData>();
            ev.m_startMessage = "";
            ev.m_endMessage = "";
            // The cloned music is kept if it has any; a bare event falls back to the same track.
            if (string.IsNullOrEmpty(ev.m_forceMusic)) ev.m_forceMusic = ElderMusic;
            // The Elder's forced sky is remembered before this event's own sky is reconciled, with
            // ElderSky as the fallback.
            _elderSky = elders != null && !string.IsNullOrEmpty(elders.m_forceEnvironment) ? elders.m_forceEnvironment : ElderSky;
            _event = ev;
            Sky();
            // The sky is set before the event joins the list, so it never appears in the list with
            // the Elder's cloned sky.
            system.m_events.Add(ev);
            Plugin.Detail("The Hallow King's boss event is in the event list, built on " + (elders != null ? ElderEvent : "nothing, as the Elder's event is missing") + ".");
        }

        /// <summary>
        /// The sky the Hallow King's event forces: this world's own night sky
        /// when the Night Usurp is on and that sky is registered; otherwise
        /// none.
        /// </summary>
        internal static string SkyFor(bool evernight, bool evernightThere, string elder)
        {
            // A sky is forced only when both hold: the Night Usurp is on and the MP_Evernight
            // environment is registered. Otherwise the result is the empty string.
            return evernight && evernightThere ? "MP_Evernight" : "";
        }

        private static bool EvernightThere()
        {
            // Without an EnvMan, no environment is known, so no night sky is forced.
            EnvMan env = EnvMan.instance;
            if (env == null || env.m_environments == null) return false;
            foreach (EnvSetup setup in env.m_environments)
                if (setup != null && setup.m_name == "MP_Evernight") return true;
            return false;
        }

        /// <summary>The sky the event forces, reconciled with the trinket: the
        /// night sky of this world while the Night Usurp is on, none
        /// otherwise.</summary>
        private static void Sky()
        {
            if (_event == null) return;
            string want = SkyFor(HallowKing.EvernightOn, EvernightThere(), string.IsNullOrEmpty(_elderSky) ? ElderSky : _elderSky);
            // Written only when it differs, so the event is not touched on checks where nothing
            // changed.
            if (_event.m_forceEnvironment != want) _event.m_forceEnvironment = want;
        }

        /// <summary>
        /// The event and the banner, held up while he is: the event restored
        /// to the list and its sky reconciled every few seconds; and the
        /// banner fades in while a player is within range of him and fades out
        /// when not.
        /// </summary>
        internal static void Tick()
        {
            // Any exception in the event or banner work is logged and swallowed, so one bad frame
            // does not stop later ticks.
            try
            {
                if (Time.time >= _nextEvent)
                {
                    _nextEvent = Time.time + EventLook;
                    RandEventSystem system = RandEventSystem.instance;
                    // Reinserts the event if the list was rebuilt or the event was removed. _event
                    // is cleared first so AddEvent searches by name before building a new copy.
                    if (system != null && (_event == null || system.m_events == null || !system.m_events.Contains(_event)))
                    {
                        _event = null;
                        AddEvent(system);
                    }
                    Sky();
                }
                Banner();
            }
            catch (System.Exception err)
            {
                Plugin.Detail("The Hallow King's banner or sky tripped: " + err.Message);
            }
        }

        internal static bool Near(Vector3 at, float within)
        {
            // Only Kings in this list count, so a King that is not in it never shows the banner.
            List<Character> living = HallowKingLife.Living;
            for (int i = 0; i < living.Count; i++)
            {
                Character king = living[i];
                if (king != null && !king.IsDead() && Vector3.Distance(king.transform.position, at) <= within) return true;
            }
            return false;
        }

        internal static float Fade(float shown, bool want, float dt)
        {
            // At 60 fps (dt ≈ 0.0167), fading in adds about 0.0167 a frame and takes 1 s. Fading
            // out subtracts about 0.0083 and takes 2 s.
            float step = want ? dt / FadeIn : -dt / FadeOut;
            // The clamp keeps the opacity in 0..1 however long a fade runs.
            return Mathf.Clamp01(shown + step);
        }

        private static void Banner()
        {
            // Nothing is drawn or created while BossFx.NoScreen() holds.
            if (BossFx.NoScreen()) return;
            Player player = Player.m_localPlayer;
            bool want = HallowHunt.On && player != null && !player.IsDead() && Near(player.transform.position, BannerReach);
            // Once fully faded out and no longer wanted, the banner is hidden and the rest is
            // skipped. This includes creating it, so no banner is built until a King is first
            // near.
            if (!want && _shown <= 0f)
            {
                if (_banner != null && _banner.activeSelf) _banner.SetActive(false);
                return;
            }
            // If creation fails, it is tried again on the next frame.
            if (_banner == null && !MakeBanner()) return;
            _shown = Fade(_shown, want, Time.deltaTime);
            if (_banner.transform is RectTransform banner)
            {
                // Beneath the Compass bar when the bar is lit, at the top
                // otherwise.
                RectTransform bar = Compass.LayoutRect;
                float y = bar != null && bar.gameObject.activeInHierarchy ? BannerUnderBar : BannerTop;
                // The 0.5 tolerance avoids rewriting the anchored position on every frame.
                if (Mathf.Abs(banner.anchoredPosition.y - y) > 0.5f) banner.anchoredPosition = new Vector2(0f, y);
            }
            if (!_banner.activeSelf) _banner.SetActive(true);
            Color colour = BannerColour;
            colour.a = _shown;
            _bannerText.color = colour;
            // The outline fades at 90% of the text's opacity, so at full show its alpha is 0.9.
            Outline back = _banner.GetComponent<Outline>();
            if (back != null)
            {
                Color edge = back.effectColor;
                edge.a = _shown * 0.9f;
                back.effectColor = edge;
            }
        }

        private static bool MakeBanner()
        {
            GUIManager gui = GUIManager.Instance;
            // Both the HUD root and GUIManager are needed as the parent and the factory. Until
            // they exist, creation fails and is retried.
            if (gui == null || Hud.instance == null || Hud.instance.m_rootObject == null) return false;
            Vector2 top = new Vector2(0.5f, 1f);
            _banner = gui.CreateText(Loc.T("hallow_hunt_banner"), Hud.instance.m_rootObject.transform, top, top, new Vector2(0f, BannerTop),
                gui.NorseBold, 34, BannerColour, true, new Color(0.08f, 0.03f, 0.01f, 0.9f), 900f, 48f, false);
            if (_banner == null) return false;
            _banner.name = "MP_HallowKingBanner";
            _bannerText = _banner.GetComponent<Text>();
            // Without a Text component the banner cannot fade, so the object is destroyed instead
            // of being kept half-built.
            if (_bannerText == null)
            {
                Object.Destroy(_banner);
                _banner = null;
                return false;
            }
            _bannerText.alignment = TextAnchor.MiddleCenter;
            // The banner must not catch mouse clicks meant for the HUD beneath it.
            _bannerText.raycastTarget = false;
            _bannerText.horizontalOverflow = HorizontalWrapMode.Overflow;
            // A new banner starts invisible and fades in from zero.
            _shown = 0f;
            return true;
        }
    }
}
