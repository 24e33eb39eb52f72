/*
 * Runs the boss arena on the object that also holds the kraken's ZNetView, Character and
 * KrakenBrain. The arena centre is shared through the ZDO, and the radius shrinks with the brain's
 * stage. Everything else is local presentation for the viewing player. Start fixes the centre.
 * Update, throttled to four passes a second, reads the stage and restyles on a change, then drives
 * the ring, map pin, music, forced storm, leaving warning and, for the owner in the last stage,
 * the pull on ships. OnDestroy undoes what this instance set up.
 */
using System;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Die Brandung um die Zarin. Ein kaum sichtbarer Fjordring markiert die Zone, der Himmel ballt
    /// sich zum Sturm, die Musik kommt und die Stufenstimme meldet sich - verlassen will niemand.
    /// </summary>
    internal sealed class KrakenArena : MonoBehaviour
    {
        /// <summary>
        /// ZDO key for the arena centre; a stored all-zero vector counts as not set yet, both in
        /// Start and in the polling in Update.
        /// </summary>
        internal const string CentreKey = "MP_lw_arena";
        /// <summary>
        /// Arena radius for stages 0, 1 and 2, shrinking from 90 to 66 as the fight advances.
        /// </summary>
        internal static readonly float[] Radius = { 90f, 80f, 66f };
        private const float MusicReach = 70f;
        private const string StormEnv = "ThunderStorm";

        private ZNetView _view;
        private KrakenBrain _brain;
        private Character _me;
        private Vector3 _centre;
        private bool _haveCentre;
        private float _next;
        private float _music;
        private bool _playing;
        private bool _storm;
        private float _warned;
        private float _pull;
        private Minimap.PinData _pin;
        private GameObject _ring;
        private Material _ringMat;
        private bool _wasIn;
        /// <summary>
        /// Minus one means no stage has been seen yet, so the first Update pass restyles without
        /// showing a banner.
        /// </summary>
        private int _stage = -1;

        internal Vector3 Centre => _haveCentre ? _centre : transform.position;

        /// <summary>
        /// Before the first Update, _stage is -1 and Max maps it to stage 0 (radius 90); stage 1
        /// gives 80, and any stage above 2 stays at 66.
        /// </summary>
        internal float Size => Radius[Mathf.Clamp(Mathf.Max(0, _stage), 0, 2)];

        internal static KrakenArena Of(Component one) => one != null ? one.GetComponent<KrakenArena>() : null;

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            _brain = GetComponent<KrakenBrain>();
            _me = GetComponent<Character>();
        }

        private void Start()
        {
            if (_view == null || !_view.IsValid())
            {
                return;
            }
            ZDO z = _view.GetZDO();
            // Only the owner seeds the centre from its own position at water height; other clients
            // keep no centre until the ZDO carries one, which Update then picks up.
            Vector3 at = z.GetVec3(CentreKey, Vector3.zero);
            if (at == Vector3.zero && _view.IsOwner())
            {
                at = transform.position;
                at.y = LivingWater.Water(at);
                z.Set(CentreKey, at);
            }
            if (at != Vector3.zero)
            {
                _centre = at;
                _haveCentre = true;
            }
        }

        /// <summary>
        /// Moves the arena locally at once, snapped to water height; only the owner also writes it
        /// to the ZDO.
        /// </summary>
        internal void Place(Vector3 at)
        {
            at.y = LivingWater.Water(at);
            _centre = at;
            _haveCentre = true;
            if (_view != null && _view.IsValid() && _view.IsOwner())
            {
                _view.GetZDO().Set(CentreKey, at);
            }
        }

        /// <summary>
        /// Horizontal test against a fraction of the current radius; for example, stage 2 with
        /// share 0.5 accepts points within 33 units of the centre, whatever their height.
        /// </summary>
        internal bool Inside(Vector3 at, float share)
        {
            Vector3 c = Centre;
            at.y = 0f;
            c.y = 0f;
            return Vector3.Distance(at, c) <= Size * share;
        }

        private void Update()
        {
            if (Time.time < _next || _view == null || !_view.IsValid())
            {
                return;
            }
            // Everything below runs at most every quarter second.
            _next = Time.time + 0.25f;
            if (!_haveCentre)
            {
                Vector3 at = _view.GetZDO().GetVec3(CentreKey, Vector3.zero);
                if (at != Vector3.zero)
                {
                    _centre = at;
                    _haveCentre = true;
                }
            }
            int stage = _brain != null ? _brain.Stage : 0;
            // The arena counts as live only while the kraken is not dead and the brain, if
            // present, is not leaving; every effect below is switched off otherwise.
            bool alive = _me != null && !_me.IsDead() && (_brain == null || !_brain.Leaving);
            if (stage != _stage)
            {
                bool first = _stage < 0;
                _stage = stage;
                Restyle();
                if (!first)
                {
                    Banner(stage);
                }
            }
            Player me = Player.m_localPlayer;
            // With no local player the distance is float.MaxValue, which keeps every
            // distance-gated effect off.
            float away = me != null ? Flat(me.transform.position, Centre) : float.MaxValue;
            // The ring shows from up to 260 units past the edge, while music and storm need the
            // player within 70 units of the edge.
            Ring(alive && away < Size + 260f);
            Pin(alive);
            Music(alive && away < Size + MusicReach);
            // The forced storm starts only from stage 1.
            Storm(alive && _stage >= 1 && away < Size + MusicReach);
            Warn(alive, me, away);
            if (alive && _stage >= 2 && _view.IsOwner())
            {
                Whirl();
            }
        }

        private static float Flat(Vector3 a, Vector3 b)
        {
            a.y = 0f;
            b.y = 0f;
            return Vector3.Distance(a, b);
        }

        /// <summary>
        /// Pushes the current stage into the display name, pin size and ring scale; for example,
        /// stage 1 gives a ring 160 across and a pin of 144.
        /// </summary>
        private void Restyle()
        {
            if (_me != null)
            {
                _me.m_name = Loc.Token(_stage >= 2 ? "lw_kraken_name_s3" : _stage == 1 ? "lw_kraken_name_s2" : "lw_kraken_name");
            }
            if (_pin != null)
            {
                _pin.m_worldSize = Size * 2f * 0.9f;
            }
            if (_ring != null)
            {
                _ring.transform.localScale = new Vector3(Size * 2f, 1f, Size * 2f);
            }
        }

        /// <summary>Bannermeldung zur Stufe, nur für Spieler in Hörweite der Arena.</summary>
        internal void Banner(int stage)
        {
            Player me = Player.m_localPlayer;
            if (me == null || MessageHud.instance == null || Flat(me.transform.position, Centre) > Size + MusicReach)
            {
                return;
            }
            string key = stage >= 2 ? "lw_kraken_banner_s3" : stage == 1 ? "lw_kraken_banner_s2" : "lw_kraken_banner";
            MessageHud.instance.ShowBiomeFoundMsg(Loc.T(key), true);
        }

        /// <summary>
        /// The ring is created lazily the first time it is wanted and is hidden, not destroyed,
        /// when it is not wanted or BossFx.NoScreen returns true.
        /// </summary>
        private void Ring(bool want)
        {
            if (!want || BossFx.NoScreen())
            {
                if (_ring != null && _ring.activeSelf)
                {
                    _ring.SetActive(false);
                }
                return;
            }
            if (_ring == null)
            {
                _ring = SeaFx.Lasting("MP_KrakenArena", 0.18f);
                if (_ring == null)
                {
                    return;
                }
                Renderer r = _ring.GetComponent<Renderer>();
                _ringMat = r != null ? r.sharedMaterial : null;
                Restyle();
            }
            if (!_ring.activeSelf)
            {
                _ring.SetActive(true);
            }
            Vector3 at = Centre;
            // Lifted slightly above the water surface at the centre.
            at.y = LivingWater.Water(at) + 0.15f;
            _ring.transform.position = at;
            if (_ringMat != null)
            {
                // Alpha pulses between 85% and 100% of a base of 0.2, or 0.3 in the last stage;
                // for example, stage 2 ranges from 0.255 to 0.3.
                float a = (_stage >= 2 ? 0.3f : 0.2f) * (0.85f + 0.15f * Mathf.Sin(Time.time * 0.8f));
                Color c = _stage >= 2 ? new Color(0.5f, 0.75f, 0.85f, a) : new Color(0.75f, 0.85f, 0.9f, a);
                _ringMat.color = c;
            }
        }

        private void Pin(bool want)
        {
            if (Minimap.instance == null)
            {
                return;
            }
            if (!want)
            {
                if (_pin != null)
                {
                    Minimap.instance.RemovePin(_pin);
                    _pin = null;
                }
                return;
            }
            if (_pin == null)
            {
                _pin = Minimap.instance.AddPin(Centre, Minimap.PinType.EventArea, "", false, false);
                _pin.m_worldSize = Size * 2f * 0.9f;
            }
            // Repositioned every pass so that a later Place also moves the pin.
            _pin.m_pos = Centre;
        }

        private void Music(bool want)
        {
            if (MusicMan.instance == null)
            {
                return;
            }
            if (!want)
            {
                if (_playing)
                {
                    _playing = false;
                    MusicMan.instance.Reset();
                }
                return;
            }
            if (Time.time < _music)
            {
                return;
            }
            // Music is re-triggered every 4 seconds while wanted; _playing makes sure MusicMan is
            // reset only if this arena started it.
            _music = Time.time + 4f;
            MusicMan.instance.TriggerMusic(_stage >= 2 ? "boss_queen" : "boss_moder");
            _playing = true;
        }

        /// <summary>
        /// Acts only when the wish changes, so the forced environment is set or released once per
        /// transition rather than on every pass.
        /// </summary>
        private void Storm(bool want)
        {
            if (EnvMan.instance == null || want == _storm)
            {
                return;
            }
            _storm = want;
            EnvMan.instance.SetForceEnvironment(want ? StormEnv : "");
        }

        private void Warn(bool alive, Player me, float away)
        {
            if (!alive || me == null)
            {
                _wasIn = false;
                return;
            }
            if (away <= Size)
            {
                _wasIn = true;
                return;
            }
            // Warns only a player who was inside while the arena was live and is now outside but
            // within 120 units past the edge, at most every 6 seconds; at stage 0 that band runs
            // from 90 to 210.
            if (!_wasIn || away > Size + 120f || Time.time < _warned)
            {
                return;
            }
            _warned = Time.time + 6f;
            me.Message(MessageHud.MessageType.Center, Loc.T("lw_arena_leaving"));
        }

        /// <summary>
        /// Owner-only, at most once per second: each ship KrakenBrain.Ships finds in the arena gets
        /// a pull request towards the centre.
        /// </summary>
        private void Whirl()
        {
            if (Time.time < _pull)
            {
                return;
            }
            _pull = Time.time + 1f;
            foreach (Ship s in KrakenBrain.Ships(Centre, Size))
            {
                // Ships already within 25 units of the centre are left alone.
                if (s == null || Flat(s.transform.position, Centre) < 25f)
                {
                    continue;
                }
                ShipyardShip.AskPull(s, ZDOID.None, Centre, 1.1f, 25f, 0.9f);
            }
        }

        /// <summary>
        /// Releases the pin and the ring, and resets music and forced weather only if this instance
        /// started them.
        /// </summary>
        private void OnDestroy()
        {
            if (_pin != null && Minimap.instance != null)
            {
                Minimap.instance.RemovePin(_pin);
            }
            _pin = null;
            if (_playing && MusicMan.instance != null)
            {
                MusicMan.instance.Reset();
            }
            if (_storm && EnvMan.instance != null)
            {
                EnvMan.instance.SetForceEnvironment("");
            }
            if (_ring != null)
            {
                UnityEngine.Object.Destroy(_ring);
            }
            if (_ringMat != null)
            {
                UnityEngine.Object.Destroy(_ringMat);
            }
        }
    }
}
