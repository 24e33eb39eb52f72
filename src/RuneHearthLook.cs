/*
 * Dresses a player-built hearth with lights, particles, orbiting glyph quads, a floor quad and a
 * borrowed looping sound, then animates them each frame and keeps their colour in step with an int
 * stored on the hearth's ZDO under RuneHearth.ToneHash. Interact starts a charging session on the
 * local client that fills carried rings and then the ring battery while the player stays within 6
 * m. Start and stop are broadcast through one RPC so every client draws the beam. Each frame
 * Update runs a one-time placement check, then Tone, then Charge, then Animate, so the animation
 * always reads the colour set that same frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    // The rune hearth's look, its hover text, and the charging of the rings its builder carries.
    internal sealed class RuneHearthLook : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Registry of live hearths: an instance joins in Awake only when it has a ZDO, and leaves
        /// in OnDestroy.
        /// </summary>
        internal static readonly List<RuneHearthLook> All = new List<RuneHearthLook>();
        /// <summary>
        /// Player id of the piece's builder, or 0 when there is no Piece component.
        /// </summary>
        internal long Creator { get { return _piece != null ? _piece.GetCreator() : 0; } }
        private ZNetView _view; private Piece _piece;
        /// <summary>
        /// _runes and _runeKinds are parallel lists filled together in Dress, and the index links a
        /// renderer to its property bits. _toneCheckAt is the next time the builder's client
        /// compares its ring colour with the stored one.
        /// </summary>
        private Transform _core, _ringOrbit; private readonly List<Transform> _glyphs = new List<Transform>(); private readonly List<MeshRenderer> _runes = new List<MeshRenderer>(); private readonly List<int> _runeKinds = new List<int>(); private float _toneCheckAt;
        /// <summary>
        /// _colour is the last colour index painted. Dress resets it to int.MinValue so the next
        /// Tone call sees a change and repaints the freshly built objects.
        /// </summary>
        private int _colour = -1; private Color _tone = LanternLooks.Green;
        private Transform _beamFrom;
        /// <summary>
        /// Local position of the core when dressed; the bob in Animate moves it around this point.
        /// </summary>
        private Vector3 _coreRest;
        private Light _lamp, _low;
        private ParticleSystem _swirl, _embers, _surgeSparks;
        private Transform _orbit, _orbitHigh;
        private MaterialPropertyBlock _block;
        private Transform _floor;
        private AudioSource _hum;
        private LineRenderer _surge;
        /// <summary>
        /// Target and end time of the beam, both set by the Surge RPC on every client, so remote
        /// players see it too.
        /// </summary>
        private Player _surgeTo;
        private float _surgeUntil;
        /// <summary>
        /// Local-only session state, set by Interact, read by Charge and cleared by Stop. _rate is
        /// charge units per second.
        /// </summary>
        private bool _charging;
        private float _chargeUntil;
        private float _rate;
        /// <summary>
        /// One-time placement check, run 1.5 s after Awake (_bornAt).
        /// </summary>
        private bool _checked;
        private float _bornAt;
        private bool _dressed;
        /// <summary>
        /// Prefab names tried in order by Hum; the first one with a looping clip wins.
        /// </summary>
        private static readonly string[] Hums = { "portal_wood", "guard_stone", "piece_magetable", "eitrrefinery", "fire_pit", "piece_brazierfloor01" };
        /// <summary>
        /// Scratch list reused by every Rings call, so each call overwrites the previous result.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> Held = new List<ItemDrop.ItemData>();
        private const string SurgeRpc = "MP_RuneHearth_Surge";
        // Far enough that a hearth glowing in the dark across a dale gets its light and its spark back at once.
        private const float SeenFar = 70f;
        /// <summary>
        /// Cached shader property ids, so no string lookup is done per frame.
        /// </summary>
        private static readonly int TintId = Shader.PropertyToID("_TintColor");
        private static readonly int GlowId = Shader.PropertyToID("_EmissionColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");

        // Works out once which colour properties a rune's material has, so the animation can tint it
        // without asking the material every frame.
        private static int Kind(Material mat)
        {
            // Returns a bit set: 1 means the material has _TintColor. 2 means _EmissionColor
            // without _TintColor. 4 means _Color, and is set only when bit 2 is not. A material
            // with _TintColor and _Color gives 5; one with _EmissionColor and _Color but no tint
            // gives 2. A result of 0 makes Animate skip the rune.
            if (mat == null)
                return 0;
            var kind = 0;
            var glow = mat.HasProperty(TintId);
            if (glow)
                kind |= 1;
            if (mat.HasProperty(GlowId) && !glow)
                kind |= 2;
            else if (mat.HasProperty(ColorId))
                kind |= 4;
            return kind;
        }

        // Near enough to be seen. A host with no camera counts as seen.
        private bool Seen()
        {
            // The squared distances are compared to avoid a square root, so 70 m becomes a 4900
            // threshold.
            var cam = Utils.GetMainCamera();
            return cam == null || (cam.transform.position - transform.position).sqrMagnitude
                < RuneHearthLook.SeenFar * RuneHearthLook.SeenFar;
        }

        // Feeding a bound ring: a line to the hand, the core turning over, the runes racing.
        private void Animate()
        {
            var t = Time.time;
            // Acts as a 0/1 switch: every "charging *" term below is either added in full or left
            // out.
            var charging = t < _surgeUntil ? 1f : 0f;
            // A hearth too far off to be seen is not animated, and any line it still draws is cut.
            if (charging <= 0f && !Seen()) { Beam(false); return; }
            // A 0..1 wave with a period of about 3 s that drives the lamps' slow breathing.
            var breathe = 0.5f + 0.5f * Mathf.Sin(t * 2.1f);

            if (_core != null)
            {
                // Bobs ±0.07 around the rest position. While feeding, the spin rises from 35 to
                // 255 deg/s and the scale pulses up to 1.18.
                _core.localPosition = _coreRest + Vector3.up * (Mathf.Sin(t * 1.3f) * 0.07f);
                _core.Rotate(0f, (35f + charging * 220f) * Time.deltaTime, 0f, Space.Self);
                var beat = 1f + charging * 0.18f * (0.5f + 0.5f * Mathf.Sin(t * 14f));
                _core.localScale = Vector3.one * beat;
            }
            if (_ringOrbit != null)
                _ringOrbit.Rotate(0f, (18f + charging * 90f) * Time.deltaTime, 0f, Space.Self);

            if (_lamp != null)
            {
                _lamp.intensity = 1.7f + breathe * 0.9f + charging * 0.8f + Mathf.PerlinNoise(t * 3f, 0.3f) * 0.3f;
                var want = 10f + charging * 1.5f;
                // The range is written only when it changes, which spares a light property set on
                // most frames.
                if (_lamp.range != want) _lamp.range = want;
            }
            if (_low != null)
                _low.intensity = 0.6f + breathe * 0.4f;

            if (_orbit != null)
            {
                _orbit.localRotation = Quaternion.Euler(0f, t * (28f + charging * 120f), 0f);
                _orbit.localPosition = new Vector3(_orbit.localPosition.x, 1.72f + Mathf.Sin(t * 0.9f) * 0.08f, _orbit.localPosition.z);
            }
            if (_orbitHigh != null)
                _orbitHigh.localRotation = Quaternion.Euler(0f, -t * (16f + charging * 60f), 0f);
            for (int i = 0; i < _glyphs.Count; i++)
            {
                var g = _glyphs[i];
                if (g == null)
                    continue;
                var pulse = 0.85f + 0.25f * Mathf.Sin(t * 2.6f + i * 1.1f);
                // The first six glyphs are the low ring and the rest the high ring, matching the
                // 0.30 and 0.38 sizes they got in Dress.
                var baseSize = i < 6 ? 0.30f : 0.38f;
                g.localScale = Vector3.one * (baseSize * pulse * (1f + charging * 0.25f));
            }
            if (_floor != null)
                _floor.localRotation = Quaternion.Euler(90f, t * 8f, 0f);

            // The runes come alight in turn round the hearth, brighter while it feeds.
            if (_runes.Count > 0)
            {
                // A bright spot moves along the runes in list order, 0.5 apart, wrapping over a
                // period of Count*0.5. With 4 runes at lit = 1.0, rune 2 sits at distance 0 (beat
                // 1) and rune 0 at 1.0 (beat 1 - 1/1.2 ≈ 0.17).
                var lit = t * (1.4f + charging * 5f);
                for (int i = 0; i < _runes.Count; i++)
                {
                    var rune = _runes[i];
                    var kind = i < _runeKinds.Count ? _runeKinds[i] : 0;
                    if (rune == null || kind == 0)
                        continue;
                    var beat = Mathf.Clamp01(1f - Mathf.Abs(Mathf.Repeat(lit - i * 0.5f, _runes.Count * 0.5f)) / 1.2f);
                    // While feeding, the Max with 0.9 keeps every rune at least Lerp(0.35, 1, 0.9)
                    // ≈ 0.94 bright.
                    var bright = Mathf.Lerp(0.35f, 1f, Mathf.Max(beat, charging * 0.9f));
                    // The renderer's current block is read first, so values set elsewhere on it
                    // are kept.
                    rune.GetPropertyBlock(_block);
                    var shown = _tone * bright;
                    shown.a = bright;
                    if ((kind & 1) != 0)
                        _block.SetColor(TintId, shown);
                    if ((kind & 2) != 0)
                        _block.SetColor(GlowId, _tone * (bright * 2.2f));
                    else if ((kind & 4) != 0)
                        _block.SetColor(ColorId, shown);
                    rune.SetPropertyBlock(_block);
                }
            }

            LanternLooks.Rate(_swirl, 22f + charging * 10f);
            LanternLooks.Rate(_surgeSparks, charging * 14f);
            if (_hum != null)
            {
                // The pitch glides at one unit per second instead of jumping when feeding starts
                // or stops.
                _hum.pitch = Mathf.MoveTowards(_hum.pitch, 0.62f + charging * 0.35f, Time.deltaTime);
                _hum.volume = 0.30f + charging * 0.25f;
            }

            Beam(charging > 0f);
        }

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            _piece = GetComponent<Piece>();
            _bornAt = Time.time;
            // Without a ZDO, the hearth joins neither the registry nor the RPC, and the null
            // checks in Start and Update keep it idle.
            if (_view == null || _view.GetZDO() == null)
                return;
            All.Add(this);
            _view.Register<ZDOID, float>(SurgeRpc, Surge);
        }

        private void OnDestroy()
        {
            All.Remove(this);
        }

        private void Start()
        {
            if (_view == null || !_view.IsValid())
                return;
            // If Dress throws partway, _dressed is already true, so it is not retried. Animate
            // then works with whatever was built, and its null checks skip the rest.
            try { Dress(); }
            catch (Exception ex) { Plugin.Detail("The rune hearth glow could not be lit: " + ex.Message); }
        }

        private void Dress()
        {
            // When BossFx.NoScreen() is true, nothing is built and _dressed stays false, so
            // Animate never runs on that instance.
            if (_dressed || BossFx.NoScreen())
                return;
            _dressed = true;
            _block = new MaterialPropertyBlock();
            // Children are collected before the rune_orbit objects below are created, so those
            // "rune"-named quads never enter _runes. Traversal order sets the chase order of the
            // runes.
            var anchors = GetComponentsInChildren<Transform>(true);
            foreach (var t in anchors)
            {
                if (t.name == "MP_RuneHearth_Core" && _core == null)
                    _core = t;
                else if (t.name == "MP_RuneHearth_BeamAnchor" && _beamFrom == null)
                    _beamFrom = t;
                else if (t.name.StartsWith("rune", StringComparison.OrdinalIgnoreCase)
                    || t.name.IndexOf("_Runes", StringComparison.Ordinal) >= 0
                    || t.name.EndsWith("_RuneOrbit", StringComparison.Ordinal)
                    || t.name.EndsWith("_Lights", StringComparison.Ordinal))
                {
                    var renderer = t.GetComponent<MeshRenderer>();
                    if (renderer != null)
                    {
                        _runes.Add(renderer);
                        _runeKinds.Add(RuneHearthLook.Kind(renderer.sharedMaterial));
                    }

                    if (t.name.EndsWith("_RuneOrbit", StringComparison.Ordinal) && _ringOrbit == null)
                        _ringOrbit = t;
                }
            }
            // The centre for the lights and orbits, in hearth-local space. It is the core's
            // position when the core exists, otherwise 1.72 m up.
            var at = _core != null ? transform.InverseTransformPoint(_core.position) : Vector3.up * 1.72f;
            if (_core != null)
                _coreRest = _core.localPosition;
            var hue = LanternLooks.Green;

            _lamp = LanternLooks.Lamp(transform, at, hue, 11f, 2.2f, false);
            _lamp.shadows = LightShadows.Soft;
            _low = LanternLooks.Lamp(transform, Vector3.up * 0.9f, hue, 5f, 0.8f, false);

            _swirl = LanternLooks.Puffs(transform, at, hue, 2.2f, 0.09f, 0.15f, 0.06f, 0.32f, 160, 22f);
            LanternLooks.Swirl(_swirl, 2.2f, 0.45f);
            _embers = LanternLooks.Puffs(transform, Vector3.up * 0.9f, hue, 2.8f, 0.05f, 0.25f, 0.12f, 1.10f, 120, 9f);
            _surgeSparks = LanternLooks.Puffs(transform, at, hue, 0.6f, 0.05f, 0.8f, 0f, 0.12f, 30, 0f);

            _orbit = new GameObject("rune_orbit").transform;
            _orbit.SetParent(transform, false);
            _orbit.localPosition = at;
            // Six low glyphs at 60° steps, 0.95 m out, each facing away from the centre; they take
            // glyph indices 0 to 5.
            for (int i = 0; i < 6; i++)
            {
                var a = i * 60f * Mathf.Deg2Rad;
                var pos = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * 0.95f;
                var quad = LanternLooks.Quad(_orbit, LanternLooks.Lit(LanternLooks.Glyph(i), hue, 0.9f), pos,
                    Quaternion.LookRotation(new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a))), 0.30f);
                _glyphs.Add(quad.transform);
            }
            _orbitHigh = new GameObject("rune_orbit_high").transform;
            _orbitHigh.SetParent(transform, false);
            _orbitHigh.localPosition = at + Vector3.up * 1.55f;
            // Four high glyphs at 45°, 135°, 225° and 315°, 1.35 m out and 1.55 m above the
            // centre; they take glyph indices 6 to 9, which Tone relies on when it rebuilds their
            // materials.
            for (int i = 0; i < 4; i++)
            {
                var a = (i * 90f + 45f) * Mathf.Deg2Rad;
                var pos = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * 1.35f;
                var quad = LanternLooks.Quad(_orbitHigh, LanternLooks.Lit(LanternLooks.Glyph(6 + i), hue, 0.75f), pos,
                    Quaternion.LookRotation(new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a))), 0.38f);
                _glyphs.Add(quad.transform);
            }

            // A flat quad 3.4 m wide, laid horizontal by the 90° X turn, that Animate slowly spins
            // about its normal.
            var floor = LanternLooks.Quad(transform, LanternLooks.Lit(LanternLooks.Soft(), hue, 0.55f), Vector3.up * 0.32f,
                Quaternion.Euler(90f, 0f, 0f), 3.4f);
            floor.name = "rune_floor";
            _floor = floor.transform;

            Hum();
            // Forces the next Tone to repaint, even when _colour already matches the stored value.
            _colour = int.MinValue;
        }

        // Borrows the looping sound of the first known piece that has one.
        private void Hum()
        {
            // Only the clip and mixer group are copied onto a new source on this object. If no
            // prefab has a looping clip, _hum stays null and Animate leaves the sound alone.
            foreach (var name in RuneHearthLook.Hums)
            {
                var src = LegendKit.Prefab(name);
                if (src == null)
                    continue;
                foreach (var audio in src.GetComponentsInChildren<AudioSource>(true))
                {
                    if (audio == null || audio.clip == null || !audio.loop)
                        continue;
                    _hum = gameObject.AddComponent<AudioSource>();
                    _hum.clip = audio.clip;
                    _hum.outputAudioMixerGroup = audio.outputAudioMixerGroup;
                    _hum.loop = true;
                    // Full 3D sound with linear falloff, silent beyond 14 m.
                    _hum.spatialBlend = 1f;
                    _hum.rolloffMode = AudioRolloffMode.Linear;
                    _hum.minDistance = 1.5f;
                    _hum.maxDistance = 14f;
                    _hum.volume = 0.35f;
                    _hum.pitch = 0.62f;
                    _hum.playOnAwake = false;
                    _hum.Play();
                    return;
                }
            }
        }

        private void Update()
        {
            if (_view == null || !_view.IsValid())
                return;
            // Once, shortly after the piece appears: the server takes note of it, and the builder's own
            // client reports a fresh placement.
            if (!_checked && Time.time - _bornAt > 1.5f)
            {
                _checked = true;
                // The builder's report only fires within 3 s of Awake. Since the check runs on the
                // first frame after 1.5 s, that leaves a 1.5 s window.
                if (ZNet.instance != null && ZNet.instance.IsServer())
                    RuneHearth.ServerSaw(_view);
                else if (_view.IsOwner() && Player.m_localPlayer != null && Creator == Player.m_localPlayer.GetPlayerID()
                    && Time.time - _bornAt < 3f)
                    RuneHearth.Placed(_view);
                // Either call may have removed the piece.
                if (!_view.IsValid())
                    return;
            }

            Tone();
            Charge();
            if (_dressed)
                Animate();
        }

        // Repaints a hearth for whatever the bound ring now says.
        private void Tone()
        {
            // -1 is returned when no colour has been stored yet.
            var want = _view.GetZDO().GetInt(RuneHearth.ToneHash, -1);

            // The builder's client keeps the stored colour in step with the colour of the rings it carries,
            // checking every two seconds.
            var kin = Player.m_localPlayer;
            if (kin != null && Creator == kin.GetPlayerID() && Time.time >= _toneCheckAt)
            {
                _toneCheckAt = Time.time + 2f;
                var held = LanternRing.ColourOf(kin);
                // The stored colour is updated through Retone and used at once, without waiting
                // for the ZDO round trip.
                if (LanternRing.Valid(held) && held != want)
                {
                    Retone(held);
                    want = held;
                }
            }

            if (want == _colour)
                return;
            _colour = want;
            // _tone is updated even when undressed, because Beam and the Surge flash read it.
            _tone = LanternRing.Tone(want);
            if (!_dressed)
                return;

            if (_lamp != null)
                _lamp.color = LanternLooks.Warm(_tone);
            if (_low != null)
                _low.color = LanternLooks.Warm(_tone);
            LanternLooks.Retint(_swirl, _tone);
            LanternLooks.Retint(_embers, _tone);
            LanternLooks.Retint(_surgeSparks, _tone);
            if (_floor != null)
            {
                var renderer = _floor.GetComponent<MeshRenderer>();
                if (renderer != null)
                    renderer.sharedMaterial = LanternLooks.Lit(LanternLooks.Soft(), LanternLooks.Warm(_tone), 0.55f);
            }
            for (int i = 0; i < _glyphs.Count; i++)
            {
                var quad = _glyphs[i] != null ? _glyphs[i].GetComponent<MeshRenderer>() : null;
                if (quad != null)
                    quad.sharedMaterial = LanternLooks.Lit(LanternLooks.Glyph(i), _tone, i < 6 ? 0.9f : 0.75f);
            }
            if (_core != null)
            {
                foreach (var r in _core.GetComponentsInChildren<Renderer>(true))
                {
                    if (r.sharedMaterial == null)
                        continue;
                    r.GetPropertyBlock(_block);
                    // An emissive core part without tint glows at three times the tone, with its
                    // base colour 60% of the way from white. Other parts with _Color take the tone
                    // but keep their material's own alpha.
                    if (r.sharedMaterial.HasProperty("_EmissionColor") && !r.sharedMaterial.HasProperty("_TintColor"))
                    {
                        _block.SetColor("_EmissionColor", _tone * 3f);
                        _block.SetColor("_Color", Color.Lerp(Color.white, _tone, 0.6f));
                    }
                    else if (r.sharedMaterial.HasProperty("_Color"))
                    {
                        _block.SetColor("_Color", new Color(_tone.r, _tone.g, _tone.b, r.sharedMaterial.GetColor("_Color").a));
                    }
                    r.SetPropertyBlock(_block);
                }
            }
        }

        // Stores a new colour on the hearth, taking ownership to write it.
        internal void Retone(int colour)
        {
            // Invalid colours are ignored, and nothing is written when the value is unchanged, so
            // ownership is not taken needlessly.
            if (_view == null || !_view.IsValid() || !LanternRing.Valid(colour))
                return;
            if (_view.GetZDO().GetInt(RuneHearth.ToneHash, -1) != colour)
            {
                // Ownership is claimed before the write, so that this client is the owner of the
                // ZDO it writes.
                _view.ClaimOwnership();
                _view.GetZDO().Set(RuneHearth.ToneHash, colour, false);
            }
        }

        // ---------------------------------------------------------------------------------- the feeding

        // A line, drawn from the hearth to the hand of the player it is feeding.
        private void Beam(bool on)
        {
            // The line is destroyed when feeding ends or its target is gone or dead, so a stale
            // beam never lingers.
            if (!on || _surgeTo == null || _surgeTo.IsDead())
            {
                if (_surge != null)
                {
                    Destroy(_surge.gameObject);
                    _surge = null;
                }
                return;
            }
            if (_surge == null)
            {
                _surge = LanternLooks.Line(transform, _tone, 0.04f);
                _surge.positionCount = 16;
                _surge.gameObject.name = "rune_surge";
            }
            // The start point falls back from the beam anchor to the core, then to 1.72 m above
            // the base.
            var from = _beamFrom != null ? _beamFrom.position
                : _core != null ? _core.position : transform.position + Vector3.up * 1.72f;
            var hand = LanternBody.RightHand(_surgeTo);
            var to = hand != null ? hand.position : _surgeTo.GetCenterPoint();
            for (int i = 0; i < 16; i++)
            {
                var f = i / 15f;
                var point = Vector3.Lerp(from, to, f);
                // The arc lift is sin(f·π)·0.35: 0 at both ends and about 0.35 m near the middle
                // points (i = 7 or 8). The jitter uses the same envelope, so the ends stay pinned
                // to hearth and hand.
                point += Vector3.up * Mathf.Sin(f * Mathf.PI) * 0.35f;
                point += new Vector3(Mathf.Sin(Time.time * 23f + i), Mathf.Cos(Time.time * 19f + i * 1.3f), 0f) * 0.06f * Mathf.Sin(f * Mathf.PI);
                _surge.SetPosition(i, point);
            }
            // The width wavers between 0.023 and 0.047 and tapers to 60% at the hand.
            var width = 0.035f + 0.012f * Mathf.Sin(Time.time * 20f);
            _surge.startWidth = width;
            _surge.endWidth = width * 0.6f;
        }

        // Everyone hears when a feeding starts or stops, and who it is for.
        private void Surge(long sender, ZDOID who, float seconds)
        {
            // Runs on every client and ignores the sender. A seconds value of 0 is the stop
            // signal: _surgeUntil becomes now, so Animate sees no feeding from the next frame.
            if (ZNetScene.instance == null)
                return;
            var found = ZNetScene.instance.FindInstance(who);
            _surgeTo = found != null ? found.GetComponent<Player>() : null;
            // The clamp caps a beam at 60 s; negative values count as a stop.
            _surgeUntil = Time.time + Mathf.Clamp(seconds, 0f, 60f);
            if (seconds > 0f)
            {
                var at = _core != null ? _core.position : transform.position + Vector3.up * 1.72f;
                LanternLooks.Sound("sfx_dverger_heal_start", at, false);
                LanternLooks.Flash(at, _tone, 5f, 1.2f, 0.5f);
                return;
            }
            LanternLooks.Sound("sfx_dverger_heal_finish", transform.position + Vector3.up * 1.7f, false);
        }

        // Fills the worn ring (or the first one carried) while the player stays near, then the battery.
        private void Charge()
        {
            // Only the client that started the session runs this, because Interact accepts only
            // the local player.
            if (!_charging)
                return;
            var player = Player.m_localPlayer;
            // Leaving 6 m, dying, or the feature being switched off ends the session without the
            // "done" message.
            if (player == null || player.IsDead() || Vector3.Distance(player.transform.position, transform.position) > 6f || !LanternRing.On)
            {
                Stop(false);
                return;
            }
            var amount = _rate * Time.deltaTime;
            var wanting = false;
            var rings = Rings(player);
            // The worn ring is preferred, and the first carried ring is the fallback. Once that
            // ring is within 0.01 of full, the same amount goes to the battery instead.
            var ring = LanternRing.WornRing(player) ?? (rings.Count > 0 ? rings[0] : null);
            if (ring != null)
            {
                if (LanternCharge.Of(ring) < LanternCharge.FullOf(ring) - 0.01f)
                    LanternCharge.Fill(ring, amount);
                else
                    RingBattery.Feed(player, amount);
            }
            // Any carried ring below full keeps the session going, even though only one ring is
            // filled.
            foreach (var r in rings)
            {
                if (LanternCharge.Of(r) < LanternCharge.FullOf(r) - 0.01f)
                    wanting = true;
            }
            if (RingBattery.Missing(player) > 0.01f)
                wanting = true;
            // The session also stops one second after the time Interact estimated, and this counts
            // as done.
            if (!wanting || Time.time > _chargeUntil + 1f)
                Stop(true);
        }

        private void Stop(bool done)
        {
            _charging = false;
            // Charges are saved whenever a session ends, and everyone is told to drop the beam.
            LanternCharge.Save();
            if (_view != null && _view.IsValid() && Player.m_localPlayer != null)
                _view.InvokeRPC(ZNetView.Everybody, SurgeRpc, Player.m_localPlayer.GetZDOID(), 0f);
            if (done && Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, Loc.T("rune_hearth_done"));
        }

        private static List<ItemDrop.ItemData> Rings(Player player)
        {
            // Returns the shared Held list; a player with no inventory gets it empty.
            var rings = Held;
            rings.Clear();
            var inventory = player.GetInventory();
            if (inventory == null)
                return rings;
            foreach (var item in inventory.GetAllItems())
            {
                if (LanternRing.IsRing(item))
                    rings.Add(item);
            }
            return rings;
        }

        public string GetHoverText()
        {
            var name = Loc.T("rune_hearth_name");
            var player = Player.m_localPlayer;
            // The checks run in the same order as in Interact, so the hover line matches the
            // message a use would give.
            if (player == null || _piece == null)
                return name;
            if (!LanternRing.On)
                return name + "\n" + Loc.T("rune_hearth_cold");
            if (!RuneHearth.Mine(_piece, player))
                return name + "\n" + Loc.T("rune_hearth_not_yours");
            var rings = Rings(player);
            if (rings.Count == 0)
                return name + "\n" + Loc.T("rune_hearth_need_ring");
            float lowest, most;
            // The percentage shown is the weakest ring's share, not the worn ring's.
            Weakest(rings, out lowest, out most);
            var battery = RingBattery.HearthLine(player);
            var extra = battery != null ? "\n" + battery : "";
            if (_charging)
                return name + "\n" + Loc.T("rune_hearth_filling", RuneHearth.Percent(lowest, most)) + extra;
            // Offers use to feed, and alt plus use to pick a new colour, naming the player's
            // current ring colour.
            return name + "\n" + Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] ")
                + Loc.T("rune_hearth_use", RuneHearth.Percent(lowest, most)) + extra
                + "\n" + Localization.instance.Localize("[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] ")
                + Loc.T("rune_hearth_turn", LanternRing.NameOf(LanternRing.ColourOf(player)));
        }

        // The ring with the smallest share of its charge.
        private static void Weakest(List<ItemDrop.ItemData> rings, out float lowest, out float most)
        {
            // Needs at least one ring, since it reads rings[0]. Rings are compared by share, and
            // ties keep the earlier one: 30/50 (0.6) loses to 50/100 (0.5), so the second is
            // picked.
            lowest = LanternCharge.Of(rings[0]);
            most = LanternCharge.FullOf(rings[0]);
            for (int i = 1; i < rings.Count; i++)
            {
                var charge = LanternCharge.Of(rings[i]);
                var full = LanternCharge.FullOf(rings[i]);
                if (charge / full < lowest / most)
                {
                    lowest = charge;
                    most = full;
                }
            }
        }

        public string GetHoverName()
        {
            return Loc.T("rune_hearth_name");
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            var player = user as Player;
            // Hold-repeat and other players are refused, so only a fresh press by the local player
            // starts anything.
            if (hold || player == null || player != Player.m_localPlayer || _view == null || !_view.IsValid())
                return false;
            if (!LanternRing.On)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("rune_hearth_cold"));
                return false;
            }
            if (!RuneHearth.Mine(_piece, player))
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("rune_hearth_not_yours"));
                return false;
            }
            var rings = Rings(player);
            if (rings.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("rune_hearth_need_ring"));
                return false;
            }
            // Alt opens the colour picker even during a session, which keeps running.
            if (alt)
            {
                LanternQuiz.Picker(this);
                return true;
            }
            // Pressing again during a session stops it without the "done" message.
            if (_charging)
            {
                Stop(false);
                return true;
            }
            float lowest, most;
            Weakest(rings, out lowest, out most);
            var missing = RingBattery.Missing(player);
            if (lowest >= most - 0.01f && missing <= 0.01f)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("rune_hearth_full"));
                return false;
            }
            // The estimate is FillTime for a full ring's gap plus the battery gap measured in
            // ring-sized units. For example, lowest 40, most 100 and missing 30 give FillTime·(0.6
            // + 0.3) = 0.9·FillTime, with a floor of 0.8 s.
            var seconds = RuneHearth.FillTime * (Mathf.Clamp01((most - lowest) / most) + missing / Mathf.Max(1f, most));
            seconds = Mathf.Max(0.8f, seconds);
            // The rate fills a whole ring of this size in FillTime seconds, whatever its current
            // level.
            _rate = most / RuneHearth.FillTime;
            _charging = true;
            _chargeUntil = Time.time + seconds;
            // The hearth takes the player's ring colour before the beam is broadcast, so the beam
            // and flash start in that colour.
            Retone(LanternRing.ColourOf(player));
            _view.InvokeRPC(ZNetView.Everybody, SurgeRpc, player.GetZDOID(), seconds);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            // No item can be used on the hearth.
            return false;
        }
    }
}
