using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The Red One's body, skeleton and spear.
    ///
    /// He wears the Charred's own body with his own parts inside it. Every renderer that is not
    /// his own, his ravens or what he carries is switched off, and every so often that is done
    /// again. Once bound, his right arm is posed so that his spear stands upright in his hand.
    /// </summary>
    internal sealed class RedOneLife : MonoBehaviour
    {
        private const float Sweep = 1.5f;
        private const float HoldBlend = 7f;
        private const float GripBelow = 0.97f;
        private const float MostSlide = 1.2f;
        private const float LeastSlide = -0.6f;

        /// <summary>
        /// The screen-height share below which each level gives way to the next: full detail down
        /// to 0.32, then 0.12, and culled under 0.004.
        /// </summary>
        private static readonly float[] LodAt = new[] { 0.32f, 0.12f, 0.004f };
        private static readonly int UpdateTiming = Timing.Part("RedOneLife.Update, every one of them");

        private Character _character;
        private ZNetView _view;
        private float _nextSweep;
        private bool _bound;
        private bool _tried;
        private int _hidden;

        private void Awake()
        {
            _character = GetComponent<Character>();
            _view = GetComponent<ZNetView>();
            if (_character != null)
            {
                _character.m_name = Loc.Token("redone_name");
            }

            // Whatever scale the instance came up at, the setting wins.
            float body = RedOne.BodyScale;
            // The check allows 0.001 of difference, so a scale that is already correct is left
            // untouched and not logged.
            if (Mathf.Abs(transform.localScale.x - body) > 0.001f)
            {
                Plugin.Detail("The Red One stood up at " + transform.localScale.x.ToString("0.000")
                              + " but the setting asks for " + body.ToString("0.000")
                              + ", so it is set here where nothing can undo it.");
                transform.localScale = Vector3.one * body;
            }
            Tidy();
        }

        private void Start()
        {
            Bind();
            Dress();
        }

        /// <summary>
        /// Any part of his own body, or any of his worn pieces, whose shader is missing, not
        /// supported here or hidden, is given a plain Standard material in its average colour.
        /// </summary>
        private void Dress()
        {
            var own = transform.Find("RedOneBody");
            int worked = 0;
            foreach (var worn in GetComponentsInChildren<Renderer>(true))
            {
                if (worn == null) continue;
                // Parts under his own body and parts named with the MosskinOn_ prefix are treated
                // as his. Nothing else is ever re-dressed.
                bool his = own != null && worn.transform.IsChildOf(own)
                    ? true
                    : worn.gameObject.name.StartsWith("MosskinOn_", System.StringComparison.Ordinal);
                if (!his) continue;

                var material = worn.sharedMaterial;
                var shader = material == null ? null : material.shader;
                // A part is re-dressed only when its shader is absent, unsupported or under
                // Hidden/.
                if (shader != null && shader.isSupported && !shader.name.StartsWith("Hidden/")) continue;

                var standard = Shader.Find("Standard");
                if (standard == null)
                {
                    Plugin.Log.LogWarning("The Red One's own shader did not come through and the game offers nothing to stand in for it,"
                                          + " so he may show up untextured. Everything else is unaffected.");
                    // Without Standard there is nothing to swap to, so the rest of the parts are
                    // left untouched.
                    return;
                }
                var plain = OwnedLooks.On(gameObject).Keep(new Material(standard));
                plain.color = Average(worn);
                worn.sharedMaterial = plain;
                worked++;
            }
            if (worked > 0)
            {
                Plugin.Log.LogWarning("The Red One's worked cloth shader did not survive into this build, so he wears plain colour on "
                                      + worked + " part(s) instead. He fights exactly the same and everything else is unaffected.");
            }
        }

        /// <summary>
        /// One tone for a worn part, straight out of its own vertex colours.
        /// </summary>
        private static Color Average(Renderer worn)
        {
            var skinned = worn as SkinnedMeshRenderer;
            var mesh = skinned != null ? skinned.sharedMesh : null;
            var colours = mesh != null ? mesh.colors : null;
            // Without vertex colours a fixed dark red is used.
            if (colours == null || colours.Length == 0) return new Color(0.34f, 0.1f, 0.11f, 1f);
            float r = 0f, g = 0f, b = 0f;
            for (int i = 0; i < colours.Length; i++)
            {
                r += colours[i].r; g += colours[i].g; b += colours[i].b;
            }
            float n = colours.Length;
            return new Color(r / n, g / n, b / n, 1f);
        }

        /// <summary>
        /// Retargets his body onto the Charred's own skeleton, once.
        /// </summary>
        private void Bind()
        {
            // Binding is tried once only. A failure is not retried, so the warning is logged a
            // single time.
            if (_bound || _tried) return;
            _tried = true;

            var charred = transform.Find("RedOneBody");
            if (charred == null)
            {
                Plugin.Log.LogWarning("The Red One has no RedOneBody to rebind, so he will stand stiff. Nothing else is affected.");
                return;
            }

            // Must not throw, or the screen he is being added to never finishes building.
            string why = "";
            // Retarget reports why it did or did not bind, and that reason is logged either way.
            try { _bound = RedOneBind.Retarget(gameObject, charred.gameObject, out why); }
            catch (System.Exception failure)
            {
                _bound = false;
                Plugin.Log.LogWarning("The Red One could not borrow the Charred's skeleton because it threw: " + failure.GetType().Name + " " + failure.Message
                                      + ". He keeps his own rig and will look stiff. Nothing else is affected.");
                return;
            }
            Plugin.Log.LogInfo(_bound
                ? "The Red One wears the Charred's own skeleton now: " + why
                : "The Red One could not borrow the Charred's skeleton (" + why + "), so he keeps his own rig and will look stiff while he moves.");

            if (_bound)
            {
                // With the Charred's own body hidden, the animators must keep running regardless.
                int kept = 0;
                foreach (var animator in GetComponentsInChildren<Animator>(true))
                {
                    if (animator == null) continue;
                    if (animator.cullingMode == AnimatorCullingMode.AlwaysAnimate) continue;
                    // Culling is switched off because the hidden body would otherwise let the
                    // animators stop, and the posed bones would freeze.
                    animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                    kept++;
                }
                Plugin.Log.LogInfo("The Red One told " + kept + " animator(s) to keep animating with the Charred's own body hidden.");

                Lods();
                Plugin.Log.LogInfo("The Red One's skirt: " + RedOneCloth.Hang(gameObject) + ".");
            }
            // Tidying again after binding brings his worn pieces into view, because they only
            // count as his once he is bound.
            Tidy();
        }

        internal bool Bound { get { return _bound; } }

        /// <summary>
        /// The three detail levels he tells the game to draw, a body each. Null until they are
        /// built.
        /// </summary>
        internal LODGroup Levels { get; private set; }

        /// <summary>
        /// Triangles drawn by a skinned renderer's mesh, or 0 for anything else.
        /// </summary>
        internal static int Tris(Renderer r)
        {
            var skinned = r as SkinnedMeshRenderer;
            var mesh = skinned != null ? skinned.sharedMesh : null;
            if (mesh == null) return 0;
            int triangles = 0;
            // Index counts are unsigned, so each one is divided into triangles before it is cast
            // down.
            for (int i = 0; i < mesh.subMeshCount; i++) triangles += (int)(mesh.GetIndexCount(i) / 3);
            return triangles;
        }

        /// <summary>
        /// Gathers his three body levels and his worn pieces under one LODGroup, every piece
        /// drawn at every level.
        /// </summary>
        private void Lods()
        {
            var standing = new Renderer[LodAt.Length];
            var pieces = new List<Renderer>();
            foreach (var shape in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                string mine = shape.gameObject.name;
                if (!mine.StartsWith("MosskinOn_", System.StringComparison.Ordinal)) continue;
                bool levelled = false;
                for (int i = 0; i < LodAt.Length; i++)
                {
                    if (!mine.EndsWith("_LOD" + i, System.StringComparison.Ordinal)) continue;
                    standing[i] = shape;
                    levelled = true;
                }
                if (!levelled) pieces.Add(shape);
            }
            // All three levels must be present, or the whole LODGroup is skipped and every
            // renderer stays drawn.
            if (standing[0] == null || standing[1] == null || standing[2] == null)
            {
                Plugin.Log.LogWarning("The Red One's body came through without all three of its detail levels, so every part he has is drawn at once. He fights the same.");
                return;
            }

            var pasts = new GameObject("RedOneLods");
            pasts.layer = gameObject.layer;
            pasts.transform.SetParent(transform, false);
            for (int i = 0; i < standing.Length; i++)
            {
                standing[i].transform.SetParent(pasts.transform, false);
                standing[i].gameObject.layer = gameObject.layer;
            }
            int worn = 0;
            foreach (var piece in pieces)
            {
                piece.transform.SetParent(pasts.transform, false);
                piece.gameObject.layer = gameObject.layer;
                worn += Tris(piece);
            }
            var at = new LOD[LodAt.Length];
            for (int i = 0; i < LodAt.Length; i++)
            {
                // Every level draws that level's body plus every worn piece, so worn pieces never
                // drop out with distance.
                var draw = new Renderer[1 + pieces.Count];
                draw[0] = standing[i];
                pieces.CopyTo(draw, 1);
                at[i] = new LOD(LodAt[i], draw);
            }
            var group = pasts.AddComponent<LODGroup>();
            group.SetLODs(at);
            group.RecalculateBounds();
            Levels = group;
            Plugin.Log.LogInfo("The Red One draws his body at three levels of detail: "
                               + Tris(standing[0]) + ", " + Tris(standing[1]) + " and " + Tris(standing[2])
                               + " triangles, with " + pieces.Count + " worn part(s) of " + worn
                               + " triangles at every level, on layer " + LayerMask.LayerToName(gameObject.layer)
                               + " so the sun lights him.");
        }

        /// <summary>
        /// Where the game hangs equipment on this rig, read from VisEquipment's own fields once.
        /// </summary>
        private static readonly string[] Attachments = new[] { "m_rightHand", "m_leftHand", "m_helmet" };
        private static AccessTools.FieldRef<VisEquipment, Transform>[] _hands;

        private static void Learn()
        {
            // The field lookups are static and are learnt once for every instance. Fields that
            // cannot be found are simply left out.
            if (_hands != null) return;
            var list = new List<AccessTools.FieldRef<VisEquipment, Transform>>();
            for (int i = 0; i < Attachments.Length; i++)
            {
                var one = SafeAccess.FieldRef<VisEquipment, Transform>(Attachments[i]);
                if (one != null) list.Add(one);
            }
            _hands = list.ToArray();
            Plugin.Log.LogInfo("The Red One knows " + _hands.Length + " of " + Attachments.Length
                               + " places the game hangs a weapon, and will leave whatever sits on them in plain sight.");
        }

        private List<Transform> Carrying()
        {
            var bone = new List<Transform>();
            var site = GetComponent<VisEquipment>();
            if (site == null) return bone;
            Learn();
            for (int i = 0; i < _hands.Length; i++)
            {
                var one = _hands[i](site);
                if (one != null) bone.Add(one);
            }
            return bone;
        }

        /// <summary>
        /// Shows his own body, his ravens and what he carries, and hides everything else. Held
        /// items other than his spear are switched off entirely.
        /// </summary>
        private void Tidy()
        {
            // Without a screen nothing is drawn, so hiding and showing renderers is skipped.
            if (BossFx.NoScreen()) return;
            var own = transform.Find("RedOneBody");
            if (own == null) return;

            var carrying = Carrying();
            int hid = 0;
            int shown = 0;
            foreach (var part in GetComponentsInChildren<Renderer>(true))
            {
                if (part == null) continue;
                bool his = part.transform.IsChildOf(own) || Raven(part.transform)
                           || (_bound && part.gameObject.name.StartsWith("MosskinOn_", System.StringComparison.Ordinal));
                bool held = false;
                for (int i = 0; i < carrying.Count; i++)
                {
                    if (carrying[i] != null && part.transform.IsChildOf(carrying[i]))
                    {
                        held = true;
                        break;
                    }
                }
                // His spear is always left as it is here, because Held decides which spear model
                // is shown.
                if (held && Spearish(part.transform)) continue;

                if (held && !his)
                {
                    // A held item that is not his is both disabled and forced off. Checking both
                    // means it is hidden again if either has been switched back on.
                    if (part.enabled || !part.forceRenderingOff)
                    {
                        part.enabled = false;
                        part.forceRenderingOff = true;
                        hid++;
                        // Each stray name is logged once, although the sweep runs again every 1.5
                        // seconds.
                        if (_stray.Add(part.gameObject.name))
                        {
                            Plugin.Log.LogInfo("The Red One hid " + part.gameObject.name + " (" + part.GetType().Name + ") from his hand, which is not his spear.");
                        }
                    }
                }
                else if (his || held)
                {
                    if (part.forceRenderingOff)
                    {
                        part.forceRenderingOff = false;
                        shown++;
                    }
                }
                else if (!part.forceRenderingOff)
                {
                    part.forceRenderingOff = true;
                    hid++;
                }
            }
            if (hid > 0 || shown > 0)
            {
                _hidden += hid;
                Plugin.Detail("The Red One: hid " + hid + " more of the Charred's own parts and brought " + shown
                              + " back out that he is carrying, " + _hidden + " hidden in all.");
            }
        }

        private void Update()
        {
            long started = Timing.Begin();
            try
            {
                if (Time.time >= _nextSweep)
                {
                    _nextSweep = Time.time + Sweep;
                    Tidy();
                }
            }
            finally
            {
                Timing.Add(UpdateTiming, started);
            }
        }

        private Transform _arm;
        private Transform _fore;
        private Transform _hand;
        private Transform _attach;
        private float _hold;
        private float _nextBones;

        /// <summary>How far his arm is posed to hold the spear, 0 not at all to 1 fully.</summary>
        internal float Hold { get { return _hold; } }

        /// <summary>How far the spear shaft was slid into his palm, for the log.</summary>
        internal float Slide { get; private set; }

        private Transform Bone(string name)
        {
            foreach (var t in GetComponentsInChildren<Transform>(false))
            {
                if (t.name == name) return t;
            }
            return null;
        }

        private bool Bones()
        {
            if (_arm != null && _fore != null && _hand != null) return true;
            // When the bones are missing, the search is tried again at most every two seconds,
            // because each search walks the whole hierarchy.
            if (Time.time < _nextBones) return false;
            _nextBones = Time.time + 2f;
            _arm = Bone("RightArm");
            _fore = Bone("RightForeArm");
            _hand = Bone("RightHand");
            _attach = Bone("Attach.r");
            return _arm != null && _fore != null && _hand != null;
        }

        /// <summary>
        /// Turns a bone by the given share of the way from pointing at the next bone to pointing
        /// along the wanted line, on top of where the bone already is.
        /// </summary>
        private static void Aim(Transform bone, Transform next, Vector3 want, float w)
        {
            Vector3 have = next.position - bone.position;
            // A next bone sitting on top of this one gives no direction to turn from, so it is
            // left as it is.
            if (have.sqrMagnitude < 1e-6f) return;
            Quaternion turn = Quaternion.FromToRotation(have, want);
            // The turn is applied in world space on top of the bone's current rotation, so this
            // runs after the animator has posed the bone this frame. A weight of 0 leaves it as it
            // was and 1 points it fully along the wanted line.
            bone.rotation = Quaternion.Slerp(Quaternion.identity, turn, w) * bone.rotation;
        }

        /// <summary>Everything hidden from his hand so far, by name.</summary>
        internal int StrayHidden { get { return _stray.Count; } }
        internal string StrayNames { get { return string.Join(", ", _stray); } }

        private readonly HashSet<string> _stray = new HashSet<string>();

        /// <summary>How many spear models he is carrying and how many of them are shown.</summary>
        internal int SpearsInHand { get { return _spears.Count; } }
        internal int SpearsShown { get; private set; }

        private readonly List<Transform> _spears = new List<Transform>();

        /// <summary>Where each spear model under his hand sits, reported when the count changes.</summary>
        internal string SpearParents { get; private set; } = "";
        private int _saidSpears = -1;

        private static bool Raven(Transform t)
        {
            for (Transform at = t; at != null; at = at.parent)
            {
                if (at.name == "RedOneRavens") return true;
            }
            return false;
        }

        private static bool Spearish(Transform t)
        {
            for (Transform at = t; at != null; at = at.parent)
            {
                if (at.name == "MP_RedOneSpear") return true;
            }
            return false;
        }

        private static string Path(Transform t, Transform stop)
        {
            string name = t.name;
            for (Transform up = t.parent; up != null && up != stop; up = up.parent) name = up.name + "/" + name;
            return name;
        }

        /// <summary>
        /// Of all spear models under his right hand, the one whose holder lies most along the
        /// socket's up is shown and the rest are hidden.
        /// </summary>
        private Transform Held()
        {
            _spears.Clear();
            if (_hand != null)
            {
                foreach (var t in _hand.GetComponentsInChildren<Transform>(false))
                {
                    if (t.name == "MP_RedOneSpear") _spears.Add(t);
                }
            }
            if (_spears.Count == 0) return null;

            var hold = _attach != null ? _attach : _hand;
            Transform keep = _spears[0];
            float near = float.MinValue;
            foreach (var s in _spears)
            {
                // The spear's parent is compared rather than the spear itself, because the spear's
                // own rotation is rewritten every frame and would not show where it was hung.
                var fit = s.parent != null ? s.parent : s;
                float along = Vector3.Dot(fit.up, hold.up);
                // On a tie the first spear found wins, so which one is kept stays the same from
                // frame to frame.
                if (along <= near) continue;
                near = along;
                keep = s;
            }

            // The list is only logged when the count changes, so the log is not written every
            // frame.
            if (_spears.Count != _saidSpears)
            {
                _saidSpears = _spears.Count;
                var spelled = new List<string>();
                foreach (var s in _spears) spelled.Add(Path(s, transform) + (s == keep ? " (shown)" : " (hidden)"));
                SpearParents = string.Join("; ", spelled.ToArray());
                Plugin.Log.LogInfo("The Red One has " + _spears.Count + " spear model(s) under his right hand: " + SpearParents);
            }

            int shown = 0;
            foreach (var s in _spears)
            {
                bool kept = (s == keep);
                // Only forceRenderingOff is set here, so the spear's renderers stay enabled and
                // one can be shown again on a later frame.
                foreach (var part in s.GetComponentsInChildren<Renderer>(true)) part.forceRenderingOff = !kept;
                if (kept) shown++;
            }
            SpearsShown = shown;
            return keep;
        }

        /// <summary>
        /// While he is alive and not attacking, his right arm is turned down and forward, the
        /// wrist is levelled, and the spear is stood upright and slid through the palm.
        /// </summary>
        private void LateUpdate()
        {
            // Posing needs the borrowed skeleton, because the bone names looked up below are the
            // Charred's own.
            if (!_bound || _character == null || BossFx.NoScreen() || !Bones()) return;

            bool holding = !_character.IsDead() && !_character.InAttack();
            // The hold eases toward 1 or 0 at seven units a second, so posing in or out takes
            // about a seventh of a second rather than snapping.
            _hold = Mathf.MoveTowards(_hold, holding ? 1f : 0f, Time.deltaTime * HoldBlend);
            var spear = Held();
            // Once the hold has fully blended out, the spear goes back to its rest place in the
            // holder and the arm is left to the animator alone.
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

            var body = transform;
            Vector3 up = body.up;
            Vector3 forward = body.forward;
            Vector3 right = body.right;
            Aim(_arm, _fore, -up + right * 0.2f + forward * 0.12f, _hold);
            Aim(_fore, _hand, forward - up * 0.45f + right * 0.12f, _hold);

            var socket = _attach != null ? _attach : _hand;
            // The wrist is turned so that the socket's up points straight up, which the spear's
            // upright turn below relies on.
            Quaternion level = Quaternion.FromToRotation(socket.up, Vector3.up);
            _hand.rotation = Quaternion.Slerp(Quaternion.identity, level, _hold) * _hand.rotation;

            if (spear != null)
            {
                // The spear's local rotation is reset every frame before it is turned upright, so
                // the upright turn never stacks on the turn applied last frame.
                spear.localRotation = Quaternion.identity;
                Quaternion upright = Quaternion.FromToRotation(spear.up, Vector3.up);
                spear.rotation = Quaternion.Slerp(Quaternion.identity, upright, _hold) * spear.rotation;
                float scale = Mathf.Max(0.01f, spear.parent != null ? spear.parent.lossyScale.y : body.lossyScale.y);
                // The grip height is the holder's rise above his feet, less 0.04, in the holder's
                // scale, less 0.97 of the spear's own height. E.g. a holder 1.5 above the feet at
                // scale 1 with a spear of local height 1 gives 1.46 - 0.97 = 0.49.
                float depth = (spear.parent.position.y - body.position.y - 0.04f) / scale - GripBelow * spear.localScale.y;
                // The slide is clamped to between -0.6 and 1.2 holder units and then scaled by the
                // hold weight, so it eases in and out with the arm pose.
                Slide = Mathf.Clamp(depth, LeastSlide, MostSlide) * _hold;
                // The slide is turned into the holder's own down direction and divided back out of
                // the holder's vertical scale, so the shaft moves the same distance whatever scale
                // the hand carries.
                spear.localPosition = spear.parent.InverseTransformDirection(Vector3.down) * Slide * scale
                                      / Mathf.Max(0.01f, spear.parent.lossyScale.y);
            }
        }
    }
}
