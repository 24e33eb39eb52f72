using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    // A worn Nornahjol's head. One face is built for every form and hung beside the head's own
    // model. The look reads the worn weapon's form from its view, shows the matching face, and
    // turns that face's wheels.
    internal sealed class NornahjolLook : UnityEngine.MonoBehaviour
    {
        private ZNetView _view;
        private bool _looked;

        // Each form's face, its wheels, and the rotations those wheels rest at, gathered once on
        // waking.
        private readonly GameObject[] _forms = new GameObject[10];
        private readonly List<Transform>[] _wheels = new List<Transform>[10];
        private readonly List<Quaternion>[] _rests = new List<Quaternion>[10];
        private int _shown = -1;

        internal const string WheelName = "NornaWheel";
        internal const string SpokesName = "NornaWheelSpokes";

        // Degrees per second, idle and spinning: three turns a second while spinning.
        private const float Idle = 24f;
        private const float Fast = 1080f;
        private float _speed = Idle;
        private float _turn;
        private float _flash;
        private Light _lamp;

        private static readonly Vector3[] Axles = {
            Vector3.forward, Vector3.forward, Vector3.forward, Vector3.forward, Vector3.forward,
            Vector3.forward, Vector3.forward, Vector3.forward, new Vector3(0.2822f, -0.1881f, 0.9407f),
            Vector3.forward,
        };
        private static string _model = "";

        private void Awake()
        {
            for (int s = 0; s < _forms.Length; s++)
            {
                _wheels[s] = new List<Transform>();
                _rests[s] = new List<Quaternion>();
            }
            foreach (Transform child in transform)
            {
                int which = StateOf(child.name);
                if (which < 0)
                    continue;
                _forms[which] = child.gameObject;
                // Includes inactive children, since every face but one is hidden.
                foreach (Transform t in child.GetComponentsInChildren<Transform>(true))
                {
                    if (t.name == WheelName)
                    {
                        _wheels[which].Add(t);
                        // The rest rotations are kept in the same order as the wheels, so index i
                        // in both lists always refers to the same mount.
                        _rests[which].Add(t.localRotation);
                    }
                }
            }
        }

        private static int StateOf(string name)
        {
            // _model is static and set by Build, so faces are recognised only after Build has run;
            // with no model every child is skipped and only the fallback form is shown.
            if (string.IsNullOrEmpty(_model) || !name.StartsWith(_model, StringComparison.Ordinal))
                return -1;
            // The remainder after the model name must equal a tail exactly; the index of the
            // matching tail is the form number, and it must stay below 10.
            string tail = name.Substring(_model.Length);
            for (int s = 0; s < Nornahjol.Tails.Length; s++)
            {
                if (tail == Nornahjol.Tails[s])
                    return s;
            }
            return -1;
        }

        private ZNetView View()
        {
            // Looked up once, and again every thirty frames while it is missing.
            if (!_looked || (_view == null && Time.frameCount % 30 == 0))
            {
                _looked = true;
                _view = GetComponentInParent<ZNetView>();
            }
            return _view;
        }

        private void LateUpdate()
        {
            ZNetView view = View();
            int state = view == null ? 0 : LegendStates.Seen(view);
            int spin = view == null ? 0 : Nornahjol.SeenSpin(view);
            // Any out-of-range form, or one whose face was never built, falls back to form 0; form
            // 0 must therefore stay valid, since _shown indexes _wheels below.
            if (state < 0 || state >= _forms.Length || _forms[state] == null)
                state = 0;
            if (state != _shown)
                Show(state);

            float target = spin != 0 ? Fast : Idle;
            // Spinning ramps at 2400 degrees per second squared and idling slows at 900, so
            // reaching 1080 from 24 takes about 0.44 s and dropping back takes about 1.2 s.
            _speed = Mathf.MoveTowards(_speed, target, Time.deltaTime * (spin != 0 ? 24f * 100f : 9f * 100f));
            // Kept within 0 to 360 so the angle never grows without bound over a long session.
            _turn = Mathf.Repeat(_turn + _speed * Time.deltaTime, 360f);
            List<Transform> wheels = _wheels[_shown];
            List<Quaternion> rests = _rests[_shown];
            for (int i = 0; i < wheels.Count; i++)
            {
                if (wheels[i] != null)
                    wheels[i].localRotation = rests[i] * Quaternion.Euler(0f, 0f, _turn);
            }
            // The light fades out with the flash and is off between flashes.
            if (_lamp != null)
            {
                bool lit = _flash > Time.time;
                _lamp.enabled = lit;
                if (lit)
                    _lamp.intensity = 7f * (_flash - Time.time) / .5f;
            }
        }

        private void Show(int state)
        {
            int was = _shown;
            _shown = state;
            for (int s = 0; s < _forms.Length; s++)
            {
                if (_forms[s] != null && _forms[s].activeSelf != (s == state))
                    _forms[s].SetActive(s == state);
            }
            // The first Show on waking only sets the face, so equipping gives no flash or sound.
            if (was < 0)
                return;

            // Every change of form after the first shows a flash and sparks at the hub, iron for
            // form 8 and gold for the rest.
            Vector3 at = Hub(out Vector3 hub) ? hub : transform.position;
            // Form 9 and every form but 8 take gold; only form 8 takes iron.
            Color gold = state == 9 ? Nornahjol.Gold : (state == 8 ? NaeglingLook.Iron : Nornahjol.Gold);
            NaeglingLook.Show("fx_GP_Activation", at, .55f, gold);
            NaeglingLook.Show("fx_frozenking_chain_sparks", at, 1f, gold);
            // Form 0 sounds a block, the others a perfect block.
            NaeglingLook.Sound(state == 0 ? "sfx_metal_blocked" : "sfx_perfectblock", at);
            // One lamp, made on first use and reused, lit for half a second at each change.
            if (_lamp == null)
            {
                GameObject host = new GameObject("MP_NornaLamp");
                host.transform.SetParent(transform, false);
                _lamp = FxCalm.Calm(host.AddComponent<Light>());
                _lamp.type = LightType.Point;
                _lamp.color = Nornahjol.Gold;
                _lamp.range = 3.5f;
                _lamp.shadows = LightShadows.None;
            }
            _lamp.transform.position = at;
            _flash = Time.time + .5f;
        }

        // The hub of whichever form is worn -- the turn's visible centre.
        internal bool Hub(out Vector3 at)
        {
            at = transform.position;
            // Before the first Show, _shown is -1, so form 0's wheels are used.
            int s = Mathf.Max(0, _shown);
            List<Transform> wheels = _wheels[s];
            for (int i = 0; i < wheels.Count; i++)
            {
                if (wheels[i] != null)
                {
                    at = wheels[i].position;
                    return true;
                }
            }
            return false;
        }

        // Ten faces hung beside the head's own model, and each face's wheel cut apart on its
        // hub so every form turns its own wheels.
        internal static string Build(GameObject prefab, Legend legend)
        {
            Transform attach = prefab == null ? null : prefab.transform.Find("attach");
            if (attach == null || string.IsNullOrEmpty(legend.Model))
                return ", but it has nowhere to hang its faces";
            _model = legend.Model;
            // The head's own model must already hang on attach; otherwise no faces are built and
            // no look is added.
            if (attach.Find(legend.Model) == null)
            {
                Plugin.Log.LogWarning($"Supporter legendaries: {legend.Prefab} is not wearing {legend.Model}, " +
                    "so the Norns' wheel changes its moves unseen.");
                return ", but its own model is missing, so the forms change unseen";
            }
            int faces = 0;
            int wheels = 0;
            for (int s = 0; s < Nornahjol.Tails.Length; s++)
            {
                string name = legend.Model + Nornahjol.Tails[s];
                Transform look = attach.Find(name);
                if (look == null)
                {
                    GameObject model = SupporterLegendaries.ModelOf(legend.ModelBundle, name);
                    if (model == null)
                    {
                        Plugin.Log.LogWarning($"Supporter legendaries: {legend.Prefab} has no {name} in the bundle, " +
                            "so that face keeps the wheel's own look.");
                        continue;
                    }
                    // Copies are parented to attach and reset to its origin, so every face
                    // overlays the head's own model.
                    GameObject copy = UnityEngine.Object.Instantiate(model, attach, false);
                    copy.name = name;
                    copy.transform.localPosition = Vector3.zero;
                    copy.transform.localRotation = Quaternion.identity;
                    copy.transform.localScale = Vector3.one;
                    foreach (Transform t in copy.GetComponentsInChildren<Transform>(true))
                        t.gameObject.layer = attach.gameObject.layer;
                    if (legend.Halo)
                        Glow(copy, legend);
                    // Faces start hidden; the look shows one at a time.
                    copy.SetActive(false);
                    look = copy.transform;
                    faces++;
                }
                // Spokes also runs on faces already present, and returns true without cutting
                // again once mounts exist, so building twice adds no second set of wheels.
                if (Spokes(look, Axles[s]))
                    wheels++;
            }
            // Only one look per attach, however often Build runs.
            if (attach.GetComponent<NornahjolLook>() == null)
                attach.gameObject.AddComponent<NornahjolLook>();
            return $", {faces} faces hung beside its own and {wheels} wheels set to turn";
        }

        // The halo and emission glow on a copied face, whose materials are its own.
        private static void Glow(GameObject worn, Legend legend)
        {
            var meshed = new List<GameObject>();
            RarityShell.Wrap(worn, legend.Step, legend.HaloColour, meshed);
            // A Lit colour with zero alpha means none, and the halo colour is used instead.
            Color lit = legend.Lit.a > 0 ? legend.Lit : legend.HaloColour;
            foreach (Renderer r in worn.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r is ParticleSystemRenderer)
                    continue;
                // Reading materials gives this renderer its own instances, so the emission change
                // stays off other users of the shared materials.
                Material[] mats = r.materials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null || !mats[i].HasProperty("_EmissionColor"))
                        continue;
                    mats[i].EnableKeyword("_EMISSION");
                    mats[i].globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                    mats[i].SetColor("_EmissionColor", lit * 4f);
                }
                r.materials = mats;
            }
        }

        // One form's wheel, cut apart along its axle: each piece of the mesh gets a mount at its
        // own centre, turned to the axle, and a spokes child holding the piece. The rest of the
        // mesh stays on the model as its core. False if the look has no model or no wheel marks.
        private static bool Spokes(Transform look, Vector3 axle)
        {
            if (look == null)
                return false;
            foreach (Transform t in look.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == WheelName)
                    return true; // this look's wheel already stands
            }
            MeshFilter skin = null;
            foreach (MeshFilter f in look.GetComponentsInChildren<MeshFilter>(true))
            {
                if (f != null && f.sharedMesh != null && f.gameObject.name == "model")
                {
                    skin = f;
                    break;
                }
            }
            if (skin == null)
                return false;
            NaeglingSplit cut = NaeglingMesh.Cut(skin.sharedMesh);
            if (cut == null || cut.Pieces.Count == 0)
            {
                Plugin.Detail($"Supporter legendaries: {look.name} has no wheel marks, so its wheel stands still.");
                return false;
            }
            Transform host = skin.transform;
            MeshRenderer skinRenderer = skin.GetComponent<MeshRenderer>();
            // The cut-out pieces are removed from the model, so the core and the spinning pieces
            // together show the whole wheel once.
            skin.sharedMesh = cut.Core;
            // The skin's own rarity shell takes the core mesh too.
            Transform shell = host.Find("MP_RarityShell");
            MeshFilter shellFilter = shell == null ? null : shell.GetComponent<MeshFilter>();
            if (shellFilter != null)
                shellFilter.sharedMesh = cut.Core;
            foreach (NaeglingMesh.Piece piece in cut.Pieces)
            {
                Vector3 centre = piece.Mesh.bounds.center;
                // The up hint falls back to right when the axle is within about 25 degrees of
                // vertical, where LookRotation with up would be degenerate.
                Quaternion spin = Quaternion.LookRotation(axle.normalized,
                    Mathf.Abs(Vector3.Dot(axle.normalized, Vector3.up)) < .9f ? Vector3.up : Vector3.right);
                GameObject mount = new GameObject(WheelName);
                mount.layer = host.gameObject.layer;
                mount.transform.SetParent(host, false);
                // The mount sits at the piece's own centre plus its bounds centre, so each piece
                // turns about its own hub.
                mount.transform.localPosition = piece.Centre + centre;
                mount.transform.localRotation = spin;
                mount.transform.localScale = Vector3.one;

                GameObject part = new GameObject(SpokesName);
                part.layer = host.gameObject.layer;
                part.transform.SetParent(mount.transform, false);
                // Undoes the mount's turn to the axle, so the piece keeps its place and only the
                // mount's local Z spin shows.
                part.transform.localRotation = Quaternion.Inverse(spin);
                // The piece's mesh is centred on its bounds centre, so shifting back by that
                // centre, expressed in the mount's unturned frame, puts the vertices where they
                // sat on the model while the mount turns about that centre.
                part.transform.localPosition = Quaternion.Inverse(spin) * -centre;
                part.AddComponent<MeshFilter>().sharedMesh = piece.Mesh;
                MeshRenderer rend = part.AddComponent<MeshRenderer>();
                if (skinRenderer != null)
                {
                    rend.sharedMaterials = skinRenderer.sharedMaterials;
                    rend.shadowCastingMode = skinRenderer.shadowCastingMode;
                }
                if (shell != null)
                {
                    // Each piece gets its own copy of the shell, so face and wheel are wrapped alike.
                    GameObject wshell = UnityEngine.Object.Instantiate(shell.gameObject, part.transform, false);
                    wshell.name = "MP_RarityShell";
                    wshell.transform.localPosition = Vector3.zero;
                    wshell.transform.localRotation = Quaternion.identity;
                    wshell.transform.localScale = Vector3.one;
                    MeshFilter f = wshell.GetComponent<MeshFilter>();
                    if (f != null)
                        f.sharedMesh = piece.Mesh;
                }
            }
            return true;
        }
    }
}
