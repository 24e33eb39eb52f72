using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// A boss's domain: while his fight is on, the local player standing inside his ring is shown
    /// his sky in place of the world's, unless a debug environment or a random event already sets one.
    /// </summary>
    internal static class BossDomains
    {
        /// <summary>The zdo flag marking that a boss's fight is on.</summary>
        internal const string Key = "MP_BossDomain";

        /// <summary>The sky used when a boss names none this world has.</summary>
        internal const string Calm = "Misty";

        /// <summary>Plain weather: no replacement, for a boss whose field is the world's own and no other.</summary>
        internal const string WorldSky = "World";

        /// <summary>
        /// Off until the shared setting is bound; Look then calms every domain.
        /// </summary>
        internal static Synced<bool> Enabled;

        /// <summary>
        /// The environment manager the resolved skies belong to; a new one means a new world and a
        /// fresh lookup.
        /// </summary>
        static EnvMan _knownEnv;
        /// <summary>
        /// Only one domain holds the local sky at a time; a later one waits until this one lets go
        /// or is destroyed.
        /// </summary>
        static BossDomain _holder;
        static string _sky;

        /// <summary>A great move's sky, shown over the domain until it runs out.</summary>
        static string _accent;
        /// <summary>
        /// Compared against Time.time, so it stays valid as long as Time.time keeps counting from
        /// the same start.
        /// </summary>
        static float _accentUntil;

        /// <summary>Whether a random event already overrides the environment, so the domain leaves it be.</summary>
        static bool _eventSky;

        internal static bool On => Enabled != null && Enabled.Value;
        internal static bool Holding => _holder != null;
        internal static BossDomain Holder => _holder;
        internal static string Sky => _sky;

        /// <summary>
        /// The accent ends on its own once its time passes; nothing has to clear it.
        /// </summary>
        internal static bool Accenting => _accent != null && Time.time < _accentUntil;

        /// <summary>What is being shown: the accent while it lasts, else the domain's sky, or nothing.</summary>
        internal static string Showing
        {
            get { return _sky == null ? null : (Accenting ? _accent : _sky); }
        }

        internal static bool EventSky => _eventSky;

        /// <summary>The override to apply, or null where there is no boss domain to show.</summary>
        internal static string Want(EnvMan env)
        {
            // A debug environment or a random event's sky is never overridden.
            if (_sky == null || _eventSky || env == null ||
                env.m_debugEnv != null && env.m_debugEnv != "")
                return null;
            return Accenting ? _accent : _sky;
        }

        internal static bool Has(string name)
        {
            var env = EnvMan.instance;
            if (env == null || string.IsNullOrEmpty(name) || env.m_environments == null) return false;
            var all = env.m_environments;
            for (int i = 0; i < all.Count; ++i)
                if (all[i] != null && all[i].m_name == name) return true;
            return false;
        }

        static readonly char[] Or = { '|' };

        /// <summary>The first name in a "|" list this world has, trimmed.</summary>
        static string First(string names)
        {
            if (string.IsNullOrEmpty(names)) return null;
            foreach (var piece in names.Split(Or, StringSplitOptions.RemoveEmptyEntries))
            {
                var name = piece.Trim();
                if (Has(name)) return name;
            }
            return null;
        }

        /// <summary>
        /// Find the sky a boss holds: none for the world's own, else his domain sky, his sky, or the
        /// calm sky, whichever this world has first. Remembered per world.
        /// </summary>
        internal static string SkyOf(BossProfile profile)
        {
            var env = EnvMan.instance;
            if (env == null || profile == null) return null;
            // The cache is keyed by profile id only, so it must be emptied whenever the world
            // changes.
            if (!ReferenceEquals(env, _knownEnv))
            {
                _knownEnv = env;
                Resolved.Clear();
            }
            string sky;
            if (Resolved.TryGetValue(profile.Id, out sky)) return sky;
            // A boss with the world's sky resolves to null, and that null is cached too, so the
            // lookup is not run again.
            sky = profile.DomainEnv == WorldSky
                ? null
                : First(profile.DomainEnv) ?? First(profile.SkyEnv) ?? First(Calm);
            Resolved[profile.Id] = sky;
            Plugin.Detail("Boss domains: " + profile.Id + " holds the " +
                (sky ?? "world's own") + " sky over his fight.");
            return sky;
        }

        internal static void Hold(BossDomain who, string sky)
        {
            if (who == null) return;
            if (!ReferenceEquals(_holder, who))
            {
                // A destroyed holder reads as false here, so a living holder keeps the sky while a
                // destroyed one is replaced.
                if (_holder != null && _holder) return;
                _holder = who;
                _accent = null;
                _accentUntil = 0f;
                Plugin.Detail("Boss domains: you step inside " +
                    (who.Profile != null ? who.Profile.Id : "a boss") + "'s domain.");
            }
            // The sky and the event test are refreshed on every look, even for the same holder.
            _sky = sky;
            var rand = RandEventSystem.instance;
            _eventSky = rand != null && !string.IsNullOrEmpty(rand.GetEnvOverride());
        }

        internal static bool Holds(BossDomain who)
        {
            return _holder != null && ReferenceEquals(_holder, who);
        }

        internal static void Let(BossDomain who, string why)
        {
            if (_holder == null || !ReferenceEquals(_holder, who)) return;
            _holder = null;
            _sky = null;
            _accent = null;
            _accentUntil = 0f;
            _eventSky = false;
            Plugin.Detail("Boss domains: the domain lets go of you, " + why + ", and the sky goes back to the world's own.");
        }

        /// <summary>
        /// A great move's own weather, shown over the domain for a while and then back. Where it is already the one underneath, there is nothing to say.
        /// </summary>
        internal static bool Accent(string env, float length)
        {
            if (_holder == null || _sky == null || string.IsNullOrEmpty(env)) return false;
            // True means the move's sky is dealt with: either it already shows, or this world has
            // no such sky and none is shown.
            if (env == _sky || !Has(env)) return true;
            _accent = env;
            // The accent lasts between 1 and 30 seconds, whatever length was asked for.
            _accentUntil = Time.time + Mathf.Clamp(length, 1f, 30f);
            Plugin.Detail("Boss domains: the great move brings " + env + " over the domain, then it blends back to " + _sky + ".");
            return true;
        }

        internal static void Forget()
        {
            _holder = null;
            _sky = null;
            _accent = null;
            _accentUntil = 0f;
            _eventSky = false;
            _knownEnv = null;
            Resolved.Clear();
        }

        static readonly Dictionary<string, string> Resolved = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Worked out once, so a per-look zdo read does not hash the key string again.
        /// </summary>
        internal static readonly int KeyHash = Key.GetStableHashCode();
    }

    /// <summary>
    /// Applies the boss domain's sky as the environment override, and clears it for a new game.
    /// </summary>
    [HarmonyPatch]
    static class BossDomainSky
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(EnvMan), "GetEnvironmentOverride")]
        static void Hold(EnvMan __instance, ref string __result)
        {
            var sky = BossDomains.Want(__instance);
            // Only replaces the game's answer when a domain applies; otherwise its own override,
            // if any, stands.
            if (sky != null) __result = sky;
        }

        /// <summary>A new game starts with nothing held and nothing known.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Game), "Start")]
        static void Fresh()
        {
            // Clears the holder and the skies cached from an earlier world.
            BossDomains.Forget();
        }
    }

    /// <summary>
    /// Watches one boss's fight: its owner decides when the fight is on, and every client with a
    /// screen shows the domain and the ring while it is.
    /// </summary>
    internal sealed class BossDomain : MonoBehaviour
    {
        internal BossProfile Profile;

        /// <summary>
        /// Looks run four times a second, but the owner only decides once a second.
        /// </summary>
        const float LookEvery = 0.25f;
        const float DecideEvery = 1f;
        /// <summary>
        /// Ten seconds with nobody near or with him calm, at one second per decision, lifts the
        /// fight.
        /// </summary>
        const float Patience = 10f;
        const float Close = 14f;
        /// <summary>
        /// The margin to get in is smaller than the margin to get out, so a player on the ring's
        /// edge does not flicker in and out.
        /// </summary>
        const float Edge = 1.5f;
        const float Leave = 4f;
        /// <summary>
        /// A boss pulled away from his middle still counts a player this close to him as inside.
        /// </summary>
        const float OnTop = 6f;
        const float RingReach = 160f;

        static readonly int LookTiming = Timing.Part("BossDomain.Look, every one of them");

        Character _character;
        ZNetView _view;
        BaseAI _ai;
        float _nextLook, _nextDecide;
        float _empty, _calm;
        bool _inside, _told;
        BossLooks.ArenaLook _ring;

        internal bool Fight
        {
            get
            {
                var zdo = _view != null && _view.IsValid() ? _view.GetZDO() : null;
                return zdo != null && zdo.GetBool(BossDomains.KeyHash, false);
            }
        }

        /// <summary>The middle of his own: where he is asked to be, else where he stands now.</summary>
        internal Vector3 Middle
        {
            get
            {
                var zdo = _view != null && _view.IsValid() ? _view.GetZDO() : null;
                return zdo == null ? transform.position : Center(zdo);
            }
        }

        /// <summary>True while his own ring is shown.</summary>
        internal bool Ringed { get { return _ring != null; } }
        internal BossLooks.ArenaLook RingLook { get { return _ring; } }

        /// <summary>The sizes of his domain, for a scene to lay its ring around.</summary>
        internal float Near { get { return Close * BossDirector.ArenaScale; } }
        internal float Top { get { return OnTop; } }
        internal float Rim { get { return Profile == null ? 0f : Profile.Ring; } }

        void Start()
        {
            _character = GetComponent<Character>();
            _view = GetComponent<ZNetView>();
            _ai = GetComponent<BaseAI>();
            // A random offset spreads the looks of many bosses over the frames instead of all on
            // one.
            _nextLook = Time.time + UnityEngine.Random.Range(0f, LookEvery);
        }

        void OnDestroy()
        {
            BossDomains.Let(this, "as the boss is gone");
            if (_ring != null)
            {
                BossLooks.Drop(_ring, true);
                _ring = null;
            }
        }

        void Update()
        {
            float now = Time.time;
            if (now < _nextLook) return;
            _nextLook = now + LookEvery;
            long t = Timing.Begin();
            try { Look(now); }
            finally { Timing.Add(LookTiming, t); }
        }

        void Look(float now)
        {
            var zdo = _view != null && _view.IsValid() ? _view.GetZDO() : null;
            if (zdo == null || _character == null || Profile == null || !BossDomains.On || !Profile.Live())
            {
                Calm(zdo);
                return;
            }

            Vector3 center = Center(zdo);
            bool dead = _character.IsDead();
            // Death is decided at once rather than waiting for the next decision, so the domain
            // lifts as he falls.
            if (_view.IsOwner() && (dead || now >= _nextDecide))
            {
                _nextDecide = now + DecideEvery;
                Decide(zdo, center, dead);
            }

            // A dead boss is treated as out of fight locally even before the owner clears the
            // flag.
            bool fight = !dead && zdo.GetBool(BossDomains.KeyHash, false);
            // Resetting this lets the entry message show again at the next fight.
            if (!fight) _told = false;
            if (BossFx.NoScreen()) return;
            Show(fight, center);
        }

        Vector3 Center(ZDO zdo)
        {
            var at = transform.position;
            // A patrolling boss is centred on his patrol point, any other on where he spawned,
            // else where he stands.
            return zdo.GetBool(ZDOVars.s_patrol, false)
                ? zdo.GetVec3(ZDOVars.s_patrolPoint, at)
                : zdo.GetVec3(ZDOVars.s_spawnPoint, at);
        }

        bool Roused()
        {
            if (_ai != null && (_ai.IsAlerted() || _ai.HaveTarget())) return true;
            // Any damage at all, even before he notices anyone, counts as roused.
            return _character.GetHealthPercentage() < 0.995f;
        }

        /// <summary>Who is near enough for the field, and whether he is busy with it, decides on the owner alone.</summary>
        void Decide(ZDO zdo, Vector3 center, bool dead)
        {
            bool fight = zdo.GetBool(BossDomains.KeyHash, false);
            if (dead)
            {
                if (fight)
                {
                    zdo.Set(BossDomains.KeyHash, false);
                    Plugin.Detail("Boss domains: " + Profile.Id + " falls, so his domain lifts for everyone.");
                }
                return;
            }
            // A player counts near within the ring plus its edge, or close to the boss wherever he
            // has wandered.
            bool near = Player.IsPlayerInRange(center, Profile.Ring + Edge) ||
                Player.IsPlayerInRange(transform.position, Close * BossDirector.ArenaScale);
            bool roused = Roused();
            if (!fight)
            {
                if (near && roused)
                {
                    zdo.Set(BossDomains.KeyHash, true);
                    _empty = 0f;
                    _calm = 0f;
                    Plugin.Detail("Boss domains: " + Profile.Id + "'s fight starts, so his domain holds for everyone inside his ring.");
                }
                return;
            }
            // Each counter grows by one decision step only while its condition is missing, and
            // starts over once it returns.
            _empty = near ? 0f : _empty + DecideEvery;
            _calm = roused ? 0f : _calm + DecideEvery;
            if (_empty >= Patience || _calm >= Patience)
            {
                zdo.Set(BossDomains.KeyHash, false);
                Plugin.Detail("Boss domains: " + Profile.Id + "'s domain lifts, " +
                    (_empty >= Patience ? "nobody has been inside his ring for a while." : "he has calmed down."));
                _empty = 0f;
                _calm = 0f;
            }
        }

        void Show(bool fight, Vector3 center)
        {
            var hero = Player.m_localPlayer;
            if (hero == null)
            {
                _inside = false;
                BossDomains.Let(this, "as nobody is playing here");
                Ring(false, center);
                return;
            }
            var mine = hero.transform.position;
            float distance = Utils.DistanceXZ(mine, center);
            bool inside = false;
            if (fight && !hero.IsDead() && !hero.InIntro() && !hero.InInterior())
            {
                // The reach grows once the player is inside, which gives the entry and exit
                // margins.
                float reach = Profile.Ring + (_inside ? Leave : Edge);
                inside = distance <= reach ||
                    Utils.DistanceXZ(transform.position, center) > Profile.Ring &&
                    Vector3.Distance(mine, transform.position) <= OnTop;
            }
            _inside = inside;
            if (inside)
            {
                BossDomains.Hold(this, BossDomains.SkyOf(Profile));
                // The message only shows when this domain actually holds, since another one may
                // already have the sky.
                if (!_told && BossDomains.Holds(this))
                {
                    _told = true;
                    hero.Message(MessageHud.MessageType.TopLeft, Loc.T("domain_enter"));
                }
            }
            else BossDomains.Let(this, fight ? "as you stepped out of the ring" : "as the fight is over");
            // The arena scene draws its own ring, so this plain one is only shown when that scene
            // is off, and only in sight.
            Ring(fight && !BossDirector.ArenaOn && distance < Profile.Grown(RingReach), center);
        }

        void Ring(bool want, Vector3 center)
        {
            if (want)
            {
                // Rebuilt when the middle moves more than 2 units or the ring size changes.
                if (_ring == null || (_ring.Center - center).sqrMagnitude > 4f ||
                    Mathf.Abs(_ring.Radius - Profile.Ring) > 0.1f)
                {
                    // Dropped without the last argument set, since it is at once replaced;
                    // elsewhere the ring is dropped with it set.
                    BossLooks.Drop(_ring, false);
                    _ring = BossLooks.Arena(Profile, center);
                }
            }
            else if (_ring != null)
            {
                BossLooks.Drop(_ring, true);
                _ring = null;
            }
        }

        /// <summary>The pack turned off over a living boss, or a boss none of this is wanted on at all.</summary>
        void Calm(ZDO zdo)
        {
            // Only the owner writes the flag; other clients just stop showing the fight.
            if (zdo != null && _view != null && _view.IsOwner() && zdo.GetBool(BossDomains.KeyHash, false))
                zdo.Set(BossDomains.KeyHash, false);
            _inside = false;
            _told = false;
            _empty = 0f;
            _calm = 0f;
            BossDomains.Let(this, "as boss domains are off here");
            if (_ring != null)
            {
                BossLooks.Drop(_ring, true);
                _ring = null;
            }
        }
    }
}
