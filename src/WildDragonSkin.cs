using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The dragon's wings and tail ride on the host's own bones, so the game
    /// keeps their pose for them. The dragon's are folded against its body and
    /// opened again to fly, to attack and when it dies.
    ///
    /// Everything is found once, when the dragon wakes: no scan runs while it walks.
    /// </summary>
    internal sealed class WildDragonSkin : MonoBehaviour
    {
        /// <summary>Whose skin this is, stamped on the dragon as it spawns.</summary>
        internal string Key;

        /// <summary>The skin's measurements, lent in when the dragon wakes.</summary>
        private WildDragonShape _shape;

        /// <summary>The renderers the replacement hides, found once.</summary>
        private Renderer[] _others;

        /// <summary>The character whose attack or death opens the folds again.</summary>
        private Character _body;

        /// <summary>The animation the dragon's own model plays, without culling.</summary>
        private Animator _moves;

        /// <summary>The segment behind each wing hinge — its take and its mirror.</summary>
        private Transform[] _front, _hind;

        /// <summary>The bones folded against the body, in the shape's order.</summary>
        private Transform[] _folds;

        /// <summary>Whether the dragon has a flying animation to go by at all.</summary>
        private bool _hasFlying;

        /// <summary>How far the folds are blended in, none while flying, attacking or dead.</summary>
        private float _folded;

        /// <summary>How the shape is wired to this dragon's rig.</summary>
        private void Start()
        {
            // Only a dragon stamped with a skin key as it spawns is wired; without one the
            // component stays inert, because LateUpdate stops on the null shape.
            if (string.IsNullOrEmpty(Key)) return;

            SkinnedMeshRenderer host;
            string fromSkeleton;
            // The shape is looked up by key and may be null, and then nothing else is found or
            // run.
            _shape = WildDragonBind.Shape(Key, gameObject, null, out fromSkeleton);
            if (_shape == null) return;

            _body = GetComponent<Character>();

            // The search includes inactive children, so an animator on a disabled child still
            // counts.
            _moves = GetComponentInChildren<Animator>(true);
            if (_moves != null)
            {
                // Always animating keeps the game's pose current off screen, so the folds are
                // blended onto a fresh pose rather than a stale one.
                _moves.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                // The parameters are scanned once because GetBool on a hash the controller lacks
                // would only give false each frame; a dragon with no flying parameter is never
                // treated as airborne.
                foreach (AnimatorControllerParameter parameter in _moves.parameters)
                    if (parameter.nameHash == Flying) _hasFlying = true;
            }

            host = WildDragonBind.Host(gameObject);
            // Without a skinned host there are no bones to mirror, so the shape is cleared and
            // LateUpdate stops at its first check from then on.
            if (host == null) { _shape = null; return; }

            // Limbs must run before the first LateUpdate, which reads _front, _hind and _folds
            // without checking them for null.
            Limbs(host, WildDragonBind.Extras(gameObject, _shape));

            // Gathered last, so a dragon that stopped early never has its own renderers hidden.
            _others = WildDragonBind.Others(gameObject);
        }

        /// <summary>The renderers this hid, for the drop and its light to do the same.</summary>
        internal Renderer[] Others { get { return _others ?? new Renderer[0]; } }

        /// <summary>Finds the hinge each wing opens at, once, by name.</summary>
        private void Limbs(SkinnedMeshRenderer host, Transform[] extras)
        {
            System.StringComparer ordinal = System.StringComparer.Ordinal;
            System.Collections.Generic.Dictionary<string, Transform> bones =
                new System.Collections.Generic.Dictionary<string, Transform>(ordinal);
            // The first bone of each name wins, so duplicate names in the rig resolve to the
            // earliest one in host.bones.
            foreach (Transform bone in host.bones)
                if (bone != null && !bones.ContainsKey(bone.name))
                    bones[bone.name] = bone;

            // Each wing segment is matched to the bone it mirrors, once, by that
            // bone's name. A segment whose bone cannot be found is skipped, so
            // pair i is segment i and hinge i.
            System.Collections.Generic.List<Transform> front = new System.Collections.Generic.List<Transform>();
            System.Collections.Generic.List<Transform> hind = new System.Collections.Generic.List<Transform>();
            for (int i = 0; i < extras.Length; i++)
            {
                // Mirrors is read at the same index as extras, so it must have at least as many
                // entries as extras.
                string hinge = _shape.Mirrors[i];
                Transform bone;
                if (extras[i] != null && hinge != null && bones.TryGetValue(hinge, out bone))
                {
                    front.Add(extras[i]);
                    hind.Add(bone);
                }
            }
            // Front and hind always have the same length, and pair i in each names one segment and
            // its hinge.
            _front = front.ToArray();
            _hind = hind.ToArray();

            // The joints folded against the body, if the shape lists any. Found
            // once; those the rig does not have stay empty.
            _folds = new Transform[_shape.Folds.Count];
            // A fold whose name the rig lacks stays null and is skipped when folding, so _folds
            // keeps the shape's order and FoldTurns[i] still lines up.
            for (int i = 0; i < _folds.Length; i++)
                bones.TryGetValue(_shape.Folds[i], out _folds[i]);
        }

        /// <summary>
        /// After the game has set its pose, before the frame is drawn — so what
        /// is folded in is what the dragon actually ends up as.
        /// </summary>
        private void LateUpdate()
        {
            if (_shape == null) return;

            // A replacement has a mesh of its own, so the dragon's own body
            // is hidden wherever it reaches — alive, and then dead.
            if (_others != null)
                for (int i = 0; i < _others.Length; i++)
                {
                    Renderer r = _others[i];
                    // Renderers are written only when either flag is not yet set, so that other
                    // code turning them back on is undone each frame without writing every frame.
                    if (r != null && (r.enabled || !r.forceRenderingOff))
                    { r.enabled = false; r.forceRenderingOff = true; }
                }

            // Each wing segment takes its mirrored bone's turn away from that
            // bone's rest, on top of the shape's own turn for it.
            for (int i = 0; i < _front.Length; i++)
            {
                // The segment's index in the shape is found by name, because pairs whose bone was
                // missing have been dropped and pair i may no longer be shape index i.
                int s = _shape.Extras.IndexOf(_front[i].name);
                if (s < 0) continue; // not one of the segments the shape turns
                // The turn is measured from the mirrored bone's rest. For example, a bone at rest
                // gives the identity, so the segment takes exactly ExtraTurn[s].
                Quaternion offset = Quaternion.Inverse(_shape.MirrorRest[s])
                    * _hind[i].localRotation;
                _front[i].localRotation = _shape.ExtraTurn[s] * offset;
            }

            // Without folds the blend and its state checks are skipped entirely.
            if (_folds.Length == 0) return;

            // Folded in only while the dragon is neither flying, attacking nor dead.
            bool flies = _hasFlying && _moves != null && _moves.isActiveAndEnabled
                && _moves.GetBool(Flying);
            // Death counts with attacking, so a dying dragon unfolds its wings and tail.
            bool attacking = _body != null && (_body.InAttack() || _body.IsDead());
            // The target of 0.85 stops short of the full fold pose, so some of the game's own pose
            // always shows through.
            float target = flies || attacking ? 0f : 0.85f;
            // At 2 per second the full 0 to 0.85 blend takes about 0.43 s in either direction.
            _folded = Mathf.MoveTowards(_folded, target, 2f * Time.deltaTime);
            // Below a near-zero weight the game's pose is left as it is, rather than being slerped
            // by a negligible amount.
            if (_folded <= 0.001f) return;

            for (int i = 0; i < _folds.Length; i++)
                if (_folds[i] != null)
                    _folds[i].localRotation = Quaternion.Slerp(
                        _folds[i].localRotation, _shape.FoldTurns[i], _folded);
        }

        /// <summary>The flying parameter, asked for once.</summary>
        private static readonly int Flying = ZSyncAnimation.GetHash("flying");
    }
}
