using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    // Gives the Red One his own life on top of the Charred's body: his own
    // name and scale, his own body drawn at three levels of detail on the
    // Charred's skeleton, the Charred's own parts kept hidden, and his right
    // arm posed so the spear he carries stands upright while he is not
    // attacking.
    //
    // The Charred's body keeps doing the fighting, which is what keeps every
    // swing, every hit and the boss machinery unchanged.
    internal sealed class RedOneLife : MonoBehaviour
    {
        // How often, in seconds, the Charred's parts are swept out of sight.
        private const float Sweep = 1.5f;

        private Character _character;
        private ZNetView _view;
        private float _nextSweep;

        void Awake()
        {
            _character = GetComponent<Character>();
            _view = GetComponent<ZNetView>();

            // Shown by the localised name token so he reads as "The Red One".
            if (_character != null)
                _character.m_name = Loc.Token("redone_name");

            // Read the setting rather than the literal the prefab was made
            // with, so changing the size changes him at the next hatching.
            float bodyScale = RedOne.BodyScale;
            // The 0.001 tolerance stops tiny float differences from rewriting the scale and
            // logging on every hatching.
            if (Mathf.Abs(transform.localScale.x - bodyScale) > 0.001f)
            {
                Plugin.Detail("The Red One stood up at " + transform.localScale.x.ToString("0.000") +
                    " but the setting asks for " + bodyScale.ToString("0.000") + ", so it is set here where nothing can undo it.");
                transform.localScale = Vector3.one * bodyScale;
            }

            // An early sweep hides the Charred's parts before the first frame. Bind sweeps again
            // once the body has moved.
            Tidy();
        }

        void Start()
        {
            Bind();
            Dress();
        }

        // Any part of his own body whose shader did not come through, is not
        // supported or is a hidden one is drawn in plain colour instead, so
        // he is never left invisible.
        void Dress()
        {
            Transform body = transform.Find("RedOneBody");

            int plain = 0;
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                // Only his own body and his named parts are re-dressed. Renderers belonging to the
                // Charred keep whatever shader they have.
                if ((body == null || !r.transform.IsChildOf(body)) &&
                    !r.gameObject.name.StartsWith("MosskinOn_", System.StringComparison.Ordinal)) continue;
                Material sharedMat = r.sharedMaterial;
                Shader shader = sharedMat == null ? null : sharedMat.shader;

                // A working shader is left as it is.
                if (shader != null && shader.isSupported && !shader.name.StartsWith("Hidden/")) continue;

                Shader plainLook = Shader.Find("Standard");
                if (plainLook == null)
                {
                    Plugin.Log.LogWarning("The Red One's own shader did not come through and the game offers nothing to stand in for it, so he may show up untextured. Everything else is unaffected.");
                    return;
                }
                Material kept = OwnedLooks.On(gameObject).Keep(new Material(plainLook));
                kept.color = Average(r);
                r.sharedMaterial = kept;
                plain++;
            }

            if (plain > 0)
                Plugin.Log.LogWarning("The Red One's worked cloth shader did not survive into this build, so he wears plain colour on " + plain + " part(s) instead. He fights exactly the same and everything else is unaffected.");
        }

        // The plain colour is the average of the mesh's per-vertex colours,
        // so the plain parts end up the shade the rest of him uses instead of
        // a flat guess.
        private static Color Average(Renderer worn)
        {
            SkinnedMeshRenderer skinned = worn as SkinnedMeshRenderer;
            Mesh mesh = skinned != null ? skinned.sharedMesh : null;
            Color[] cols = mesh != null ? mesh.colors : null;
            // A mesh with no vertex colours, or a renderer that is not skinned, falls back to a
            // fixed dark red.
            if (cols == null || cols.Length == 0)
                return new Color(0.34f, 0.10f, 0.11f, 1f);
            float r = 0, g = 0, b = 0;
            for (int i = 0; i < cols.Length; i++) { r += cols[i].r; g += cols[i].g; b += cols[i].b; }
            float n = cols.Length;
            return new Color(r / n, g / n, b / n, 1f);
        }

        bool _bound, _tried;

        // How many of the Charred's own renderers have been hidden in all.
        int _hidden;

        // Moves his own body onto the Charred's skeleton, once.
        void Bind()
        {
            // _tried makes a failed bind final, so Start never retries it and the warning is
            // logged only once.
            if (_bound || _tried) return;
            _tried = true;

            Transform ownBody = transform.Find("RedOneBody");
            if (ownBody == null)
            {
                Plugin.Log.LogWarning("The Red One has no RedOneBody to rebind, so he will stand stiff. Nothing else is affected.");
                return;
            }

            string how = "";
            try
            {
                _bound = RedOneBind.Retarget(gameObject, ownBody.gameObject, out how);
            }
            catch (System.Exception ex)
            {
                _bound = false;
                // Named for what went wrong rather than the whole exception,
                // since the message is the part worth reading.
                Plugin.Log.LogWarning("The Red One could not borrow the Charred's skeleton because it threw: " +
                    ex.GetType().Name + " " + ex.Message + ". He keeps his own rig and will look stiff. Nothing else is affected.");
                return;
            }
            Plugin.Log.LogInfo(_bound
                ? "The Red One wears the Charred's own skeleton now: " + how
                : "The Red One could not borrow the Charred's skeleton (" + how + "), so he keeps his own rig and will look stiff while he moves.");

            // With the Charred's own body hidden, every animator he owns is
            // told to keep animating regardless of what is visible.
            if (_bound)
            {
                int n = 0;
                foreach (Animator a in GetComponentsInChildren<Animator>(true))
                {
                    if (a == null) continue;
                    // Only animators that are not set already are counted, so n reports the
                    // changes actually made.
                    if (a.cullingMode != AnimatorCullingMode.AlwaysAnimate)
                    {
                        a.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                        n++;
                    }
                }
                Plugin.Log.LogInfo("The Red One told " + n + " animator(s) to keep animating with the Charred's own body hidden.");

                Lods();
            }

            // The bind re-dresses the body and may have moved things, so the
            // first sweep waits until after it.
            Tidy();
        }

        internal bool Bound { get { return _bound; } }
        internal LODGroup Levels { get; private set; }

        // The screen height below which each of his detail levels gives way
        // to the next.
        static readonly float[] LodAt = { 0.32f, 0.12f, 0.004f };

        // Gathers his three detail levels under one group of their own.
        void Lods()
        {
            Renderer[] lods = new Renderer[3];
            foreach (SkinnedMeshRenderer skinned in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                string n = skinned.gameObject.name;
                if (!n.StartsWith("MosskinOn_", System.StringComparison.Ordinal)) continue;
                for (int i = 0; i < lods.Length; i++)
                    if (n.EndsWith("_LOD" + i, System.StringComparison.Ordinal)) lods[i] = skinned;
            }
            // All three levels are needed. With any one missing, no group is made and every level
            // stays drawn together.
            if (lods[0] == null || lods[1] == null || lods[2] == null)
            {
                Plugin.Log.LogWarning("The Red One's body came through without all three of its detail levels, so every part he has is drawn at once. He fights the same.");
                return;
            }

            // On his own layer, set before the grouping gets its bounds.
            GameObject g = new GameObject("RedOneLods");
            g.layer = gameObject.layer;
            g.transform.SetParent(transform, false);
            for (int i = 0; i < lods.Length; i++)
            {
                // Reparenting with worldPositionStays false keeps each level's local pose relative
                // to the new group.
                lods[i].transform.SetParent(g.transform, false);
                lods[i].gameObject.layer = gameObject.layer;
            }

            LODGroup group = g.AddComponent<LODGroup>();
            group.SetLODs(new LOD[]
            {
                new LOD(LodAt[0], new[] { lods[0] }),
                new LOD(LodAt[1], new[] { lods[1] }),
                new LOD(LodAt[2], new[] { lods[2] })
            });
            // Bounds are recalculated after the levels and layers are in place, so they cover all
            // three meshes.
            group.RecalculateBounds();
            Levels = group;
            Plugin.Log.LogInfo("The Red One draws his body at three levels of detail: "
                + Tris(lods[0]) + ", " + Tris(lods[1]) + " and " + Tris(lods[2])
                + " triangles, on layer " + LayerMask.LayerToName(gameObject.layer) + " so the sun lights him.");
        }

        // What each of his detail levels is made of, read off the mesh he
        // shares.
        internal static int Tris(Renderer r)
        {
            SkinnedMeshRenderer s = r as SkinnedMeshRenderer;
            Mesh m = s != null ? s.sharedMesh : null;
            if (m == null) return 0;
            int t = 0;
            // Assumes triangle topology: the index count divided by 3 is the triangle count, and
            // any leftover indices are dropped.
            for (int i = 0; i < m.subMeshCount; i++) t += (int)(m.GetIndexCount(i) / 3);
            return t;
        }


        // Where the game hangs what he carries: fields on VisEquipment, read
        // through accessors found by name once rather than every frame.
        static readonly string[] Attachments =
            { "m_rightHand", "m_leftHand", "m_helmet" };
        static HarmonyLib.AccessTools.FieldRef<VisEquipment, Transform>[] _hands = null;

        static void Learn()
        {
            // The accessors are looked up once for all Red Ones, since the field is static. Names
            // that are not found are left out rather than kept as nulls.
            if (_hands != null) return;
            List<HarmonyLib.AccessTools.FieldRef<VisEquipment, Transform>> got = new List<HarmonyLib.AccessTools.FieldRef<VisEquipment, Transform>>();
            for (int i = 0; i < Attachments.Length; i++)
            {
                HarmonyLib.AccessTools.FieldRef<VisEquipment, Transform> f =
                    SafeAccess.FieldRef<VisEquipment, Transform>(Attachments[i]);
                if (f != null) got.Add(f);
            }
            _hands = got.ToArray();
            Plugin.Log.LogInfo("The Red One knows " + _hands.Length + " of " + Attachments.Length +
                " places the game hangs a weapon, and will leave whatever sits on them in plain sight.");
        }

        // Whatever the equipment is showing at his attachment points at the
        // moment.
        private List<Transform> Carrying()
        {
            List<Transform> carrying = new List<Transform>();
            VisEquipment visEq = GetComponent<VisEquipment>();
            if (visEq == null) return carrying;
            Learn();
            for (int i = 0; i < _hands.Length; i++)
            {
                Transform t = _hands[i](visEq);
                if (t != null) carrying.Add(t);
            }
            return carrying;
        }

        // Keeps the Charred's own parts out of sight and his own shown. His
        // spear is left to Held; anything else in his hands that is not his
        // own is hidden.
        void Tidy()
        {
            // Skipped where nothing is drawn, since hiding renderers there gains nothing.
            if (BossFx.NoScreen()) return;

            Transform ownBody = transform.Find("RedOneBody");
            if (ownBody == null) return;

            // At each sweep rather than cached: what he is holding is
            // equipped on him after the body was dressed.
            List<Transform> carrying = Carrying();

            int hid = 0;
            int shown = 0;
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                // The part names are only claimed as his once bound, because before the bind those
                // parts may still be the Charred's.
                bool mine = r.transform.IsChildOf(ownBody) ||
                    (_bound && r.gameObject.name.StartsWith("MosskinOn_", System.StringComparison.Ordinal));

                bool held = false;
                for (int h = 0; h < carrying.Count; h++)
                    if (carrying[h] != null && r.transform.IsChildOf(carrying[h])) { held = true; break; }

                // His spear is shown or hidden by Held, not here.
                if (held && Spearish(r.transform)) continue;
                if (held && !mine)
                {
                    // The check stops a part that is already hidden from being counted again at
                    // every sweep.
                    if (r.enabled || !r.forceRenderingOff)
                    {
                        r.enabled = false;
                        r.forceRenderingOff = true;
                        hid++;
                        // The name set makes each stray part log once even though the sweep
                        // repeats every 1.5 seconds.
                        if (_stray.Add(r.gameObject.name))
                            Plugin.Log.LogInfo("The Red One hid " + r.gameObject.name + " (" + r.GetType().Name + ") from his hand, which is not his spear.");
                    }
                    continue;
                }
                if (mine || held)
                {
                    if (r.forceRenderingOff)
                    {
                        r.forceRenderingOff = false;
                        shown++;
                    }
                    continue;
                }
                // Everything else on him is the Charred's to hide.
                if (!r.forceRenderingOff)
                {
                    r.forceRenderingOff = true;
                    hid++;
                }
            }
            if (hid > 0 || shown > 0)
            {
                _hidden += hid;
                Plugin.Detail("The Red One: hid " + hid + " more of the Charred's own parts and brought " + shown + " back out that he is carrying, " + _hidden + " hidden in all.");
            }
        }

        void Update()
        {
            long mark = Timing.Begin();
            try
            {
                if (Time.time >= _nextSweep)
                {
                    _nextSweep = Time.time + Sweep;
                    Tidy();
                }

                if (_character == null || _view == null || !_view.IsValid()) return;
                // The result of this call is not used.
                _view.IsOwner();
            }
            finally { Timing.Add(UpdateTiming, mark); }
        }

        private static readonly int UpdateTiming = Timing.Part("RedOneLife.Update, every one of them");

        // How fast the holding pose blends in and out, per second.
        private const float HoldBlend = 7f;
        // How far below the grip the spear's own length is taken up.
        private const float GripBelow = 0.97f;
        // How far the spear may slide along his hand, up and down.
        private const float MostSlide = 1.2f;
        private const float LeastSlide = -0.6f;

        private Transform _arm;
        private Transform _fore;
        private Transform _hand;
        private Transform _attach;
        private float _hold;
        private float _nextBones;

        internal float Hold { get { return _hold; } }
        internal float Slide { get; private set; }

        private Transform Bone(string name)
        {
            foreach (Transform t in GetComponentsInChildren<Transform>(false))
                if (t.name == name) return t;
            return null;
        }

        // Finds his right arm's bones, trying again at most every two
        // seconds while any is missing.
        private bool Bones()
        {
            // Attach.r is optional and does not block the pose; the grip falls back to the hand.
            if (_arm != null && _fore != null && _hand != null) return true;
            if (Time.time < _nextBones) return false;
            _nextBones = Time.time + 2f;
            _arm = Bone("RightArm");
            _fore = Bone("RightForeArm");
            _hand = Bone("RightHand");
            _attach = Bone("Attach.r");
            return _arm != null && _fore != null && _hand != null;
        }

        // Turns a bone so the direction to the next one points along want,
        // by weight w.
        private static void Aim(Transform bone, Transform next, Vector3 want, float w)
        {
            Vector3 along = next.position - bone.position;
            // When the two bones sit at the same place there is no direction to turn from, so the
            // bone is left alone.
            if (along.sqrMagnitude < 1e-06f) return;
            Quaternion turn = Quaternion.FromToRotation(along, want);
            bone.rotation = Quaternion.Slerp(Quaternion.identity, turn, w) * bone.rotation;
        }

        // Names of the renderers hidden from his hands, each logged once.
        private readonly HashSet<string> _stray = new HashSet<string>();

        internal int StrayHidden { get { return _stray.Count; } }
        internal string StrayNames { get { return string.Join(", ", _stray); } }

        private readonly List<Transform> _spears = new List<Transform>();
        int _saidSpears = -1;
        internal string SpearParents { get; private set; } = "";

        internal int SpearsInHand { get { return _spears.Count; } }
        internal int SpearsShown { get; private set; }

        private static bool Spearish(Transform t)
        {
            for (Transform p = t; p != null; p = p.parent)
                if (p.name == "MP_RedOneSpear") return true;
            return false;
        }

        private static string Path(Transform t, Transform stop)
        {
            string path = t.name;
            for (Transform p = t.parent; p != null && p != stop; p = p.parent)
                path = p.name + "/" + path;
            return path;
        }

        // The spear models under his right hand: the one standing most
        // nearly along his grip is shown, the rest are hidden.
        private Transform Held()
        {
            _spears.Clear();
            if (_hand == null) return null;
            foreach (Transform t in _hand.GetComponentsInChildren<Transform>(false))
                if (t.name == "MP_RedOneSpear") _spears.Add(t);
            if (_spears.Count == 0) return null;

            Transform grip = _attach != null ? _attach : _hand;
            Transform best = _spears[0];
            float bestDot = float.MinValue;
            foreach (Transform s in _spears)
            {
                // The spear's parent is compared rather than the spear, since the spear's own
                // rotation is rewritten every frame in LateUpdate. On equal dots the first spear
                // found wins.
                float dot = Vector3.Dot((s.parent != null ? s.parent : s).up, grip.up);
                if (dot > bestDot)
                {
                    bestDot = dot;
                    best = s;
                }
            }

            // Only logs when the count changes, so the per-frame call does not flood the log. It
            // starts at -1 so the first pass always logs.
            if (_spears.Count != _saidSpears)
            {
                _saidSpears = _spears.Count;
                List<string> parts = new List<string>();
                foreach (Transform s in _spears)
                    parts.Add(Path(s, transform) + (s == best ? " (shown)" : " (hidden)"));
                SpearParents = string.Join("; ", parts.ToArray());
                Plugin.Log.LogInfo("The Red One has " + _spears.Count + " spear model(s) under his right hand: " + SpearParents);
            }

            int shown = 0;
            foreach (Transform s in _spears)
            {
                bool show = s == best;
                // Uses forceRenderingOff rather than enabled, so Tidy's own toggling of the same
                // flag is the only other thing touching it.
                foreach (Renderer r in s.GetComponentsInChildren<Renderer>(true))
                    r.forceRenderingOff = !show;
                if (show) shown++;
            }
            SpearsShown = shown;
            return best;
        }

        // While he is alive and not attacking, his right arm is bent to hold
        // the spear upright beside him, and the spear slides in his hand so
        // its foot stays near the ground.
        void LateUpdate()
        {
            if (!_bound || _character == null || BossFx.NoScreen() || !Bones()) return;

            bool holding = !_character.IsDead() && !_character.InAttack();
            // Moves toward the target at HoldBlend per second, so a full blend in or out takes
            // about 1/7 of a second.
            _hold = Mathf.MoveTowards(_hold, holding ? 1f : 0f, Time.deltaTime * HoldBlend);
            Transform spear = Held();
            // Once the pose has blended fully out, the spear goes back to its resting local pose.
            // Without this it would stay held upright and slid through the attack animation.
            if (_hold <= 0.001f)
            {
                if (spear != null)
                {
                    spear.localPosition = Vector3.zero;
                    spear.localRotation = Quaternion.identity;
                }
                Slide = 0f;
                return;
            }

            Transform root = transform;
            Vector3 up = root.up;
            Vector3 forward = root.forward;
            Vector3 right = root.right;
            // The arm is aimed down with a little lean out and forward, and the forearm forward
            // and slightly down, so the hand ends up beside him at grip height.
            Aim(_arm, _fore, -up + right * 0.2f + forward * 0.12f, _hold);
            Aim(_fore, _hand, forward - up * 0.45f + right * 0.12f, _hold);
            // The hand is levelled by its attach point when there is one, because that is what the
            // spear hangs from. The slerp by _hold makes the pose fade in and out rather than
            // snap.
            Quaternion level = Quaternion.FromToRotation((_attach != null ? _attach : _hand).up, Vector3.up);
            _hand.rotation = Quaternion.Slerp(Quaternion.identity, level, _hold) * _hand.rotation;

            if (spear != null)
            {
                // Rotation is reset first so the upright turn is worked out from the same starting
                // pose every frame and does not pile up over frames.
                spear.localRotation = Quaternion.identity;
                Quaternion upright = Quaternion.FromToRotation(spear.up, Vector3.up);
                spear.rotation = Quaternion.Slerp(Quaternion.identity, upright, _hold) * spear.rotation;
                // Floored at 0.01 so that a zero-scaled parent cannot make the slide divide by
                // zero.
                float scale = Mathf.Max(0.01f, spear.parent != null ? spear.parent.lossyScale.y : root.lossyScale.y);
                // Worked example: grip 1.50 above his root, parent scale 1 and spear scale 1 gives
                // (1.50 - 0.04) / 1 - 0.97 = 0.49, inside the -0.6 to 1.2 range, so the spear
                // drops 0.49 along world down. The divide by scale keeps the slide in the spear's
                // own units whatever size he is hatched at.
                float slide = (spear.parent.position.y - root.position.y - 0.04f) / scale - GripBelow * spear.localScale.y;
                Slide = Mathf.Clamp(slide, LeastSlide, MostSlide) * _hold;
                // The slide is turned from world down into the parent's space so it still points
                // at the ground however the hand is angled. It is multiplied back up by scale and
                // divided by the parent's scale, and the two cancel when the spear hangs from its
                // parent directly.
                spear.localPosition = spear.parent.InverseTransformDirection(Vector3.down) * Slide * scale / Mathf.Max(0.01f, spear.parent.lossyScale.y);
            }
        }
    }
}
