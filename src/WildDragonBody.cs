using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Dresses a wild dragon once it has been seen.
    ///
    /// <para>Unless a sculpt or a legend pack already dresses it, the Moder
    /// underneath is recoloured in its kind's hide and glow, when the kind has
    /// no style of its own.</para>
    ///
    /// <para>A kind with a body of its own can have that body laid over the
    /// Moder's skeleton; its extra wing bones then follow their mirrored Moder
    /// bones, and the wings fold back against the flanks while it is neither
    /// flying, attacking nor dead. That runs in <c>LateUpdate</c>, after the
    /// animator has written its frame.</para>
    /// </summary>
    internal sealed class WildDragonBody : MonoBehaviour
    {
        /// <summary>
        /// The hash is taken the way the game's synced animator hashes names, so it can be compared
        /// with the animator's parameter hashes.
        /// </summary>
        private static readonly int Flying = ZSyncAnimation.GetHash("flying");
        private static readonly int MainTex = Shader.PropertyToID("_MainTex");
        private static readonly int TintId = Shader.PropertyToID("_Color");
        private static readonly int BumpMap = Shader.PropertyToID("_BumpMap");
        private static readonly int EmissionMap = Shader.PropertyToID("_EmissionMap");

        /// <summary>The same for every dragon of one kind, so each builds these once.</summary>
        private static readonly Dictionary<string, Material[][]> Dressed =
            new Dictionary<string, Material[][]>(StringComparer.Ordinal);

        /// <summary>The same for every dragon of one kind, so it is copied once.</summary>
        private static readonly Dictionary<string, Material[]> Painted =
            new Dictionary<string, Material[]>(StringComparer.Ordinal);

        /// <summary>
        /// The key joins the kind's key with the message, so each message is logged once per kind
        /// for the whole session, not once per dragon.
        /// </summary>
        private static readonly HashSet<string> Told = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>How far and how fast the wings fold back, and how the glow and pale hides are toned.</summary>
        internal const float FoldMost = 0.85f;
        internal const float FoldSpeed = 2f;
        internal const float GlowStrength = 0.3f;
        internal const float PaleHide = 0.6f;
        internal const float PaleGlow = 0.45f;
        internal const float PaleShade = 0.8f;

        private WildDragonKind _kind;
        private Humanoid _body;
        private Animator _moves;
        private WildDragonShape _shape;
        private Transform[] _front;
        private Transform[] _hind;
        private Transform[] _fold;
        private bool _hasFlying;
        private float _folded;
        private bool _tried;

        /// <summary>True once it is standing in a body of its own rather than the Moder's.</summary>
        internal bool Bound { get { return _shape != null; } }

        private void Awake()
        {
            // Prefabs that are not a known kind get a null kind, and every later step is skipped
            // for them.
            _kind = WildDragons.KindOf(Utils.GetPrefabName(gameObject));
            _body = GetComponent<Humanoid>();
            if (_body != null && _kind != null)
            {
                // A Moder's own name belongs to the game's language, not to a wyrm.
                _body.m_name = Loc.Token(_kind.NameToken);
            }
        }

        private void Start()
        {
            // Runs in Start rather than Awake, so the other components on the object have already
            // woken when the sculpt and pack checks run.
            Dress();
        }

        /// <summary>
        /// What it is wearing, once there is a frame to put it on. Sculpts and
        /// legend packs win, and the coat is skipped when effects are off or
        /// the kind has a style of its own.
        /// </summary>
        private void Dress()
        {
            if (_tried || _kind == null)
            {
                return;
            }
            // This is set before the sculpt and pack checks, so a dragon already dressed by one of
            // them is never checked again.
            _tried = true;
            if (WildDragonSculpt.Worn(gameObject))
            {
                return;
            }
            if (WildDragonPack.Worn(gameObject))
            {
                return;
            }
            Wear();

            _moves = GetComponentInChildren<Animator>(true);
            if (_moves != null)
            {
                // Keeps bones animating off screen, so the wing mirroring and folding in
                // LateUpdate always start from a fresh pose.
                _moves.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                // Flying is only read when the controller declares it, because reading a parameter
                // an animator lacks only makes Unity log a warning.
                foreach (AnimatorControllerParameter p in _moves.parameters)
                {
                    if (p.nameHash == Flying)
                    {
                        _hasFlying = true;
                    }
                }
            }

            // A kind with a style of its own is coloured elsewhere, so the plain recolour is only
            // for kinds without one.
            if (!LegendFx.Blind && WildDragonLook.StyleOf(_kind.Key) == null)
            {
                Tint();
            }
        }

        /// <summary>
        /// Puts the kind's own body on, when it has one and it can be laid on:
        /// <see cref="WildDragons.Asset"/> finds it, <see cref="WildDragonBind"/>
        /// fits it to the frame already standing there, and the mirrored names
        /// drive its wings. Anything that goes wrong leaves the Moder as it was.
        /// </summary>
        private void Wear()
        {
            GameObject asset = WildDragons.Asset(_kind.BodyAsset);
            if (asset == null)
            {
                return;
            }
            string why;
            WildDragonShape shape = WildDragonBind.Shape(_kind.Key, gameObject, asset, out why);
            if (shape == null)
            {
                Say("its own body could not go on (" + why + "), so it wears Moder's body in its colours");
                return;
            }
            SkinnedMeshRenderer host = WildDragonBind.Host(gameObject);
            Transform[] extras = WildDragonBind.Wear(gameObject, shape, Materials(shape, host));
            if (extras == null)
            {
                Say("Moder's skeleton did not match, so it wears Moder's body in its colours");
                return;
            }
            _shape = shape;
            Limbs(host, extras);
            Say("wears its own body: " + why);
        }

        /// <summary>
        /// One line to the log, once for each kind and message.
        /// </summary>
        private void Say(string what)
        {
            // HashSet.Add returns false for a repeat, which is what keeps each line to one entry.
            if (Told.Add(_kind.Key + what))
            {
                Plugin.Log.LogInfo("The " + _kind.Key + " dragon " + what + ".");
            }
        }

        /// <summary>
        /// The body's own materials made over for the game, one set per part,
        /// with the parts named for their glow lit up, built once per kind and
        /// shared.
        /// </summary>
        private Material[][] Materials(WildDragonShape shape, SkinnedMeshRenderer host)
        {
            Material[][] found;
            // The first dragon of a kind builds the set from its own host material, and every
            // later dragon of that kind reuses it unchanged.
            if (Dressed.TryGetValue(_kind.Key, out found))
            {
                return found;
            }
            Material skin = host != null ? host.sharedMaterial : null;
            Material[][] built = new Material[shape.Materials.Count][];
            for (int i = 0; i < built.Length; i++)
            {
                Material[] parts = shape.Materials[i];
                // A part glows when its name contains "Glow" in any case, for example "WingGlow"
                // or "glow_eyes".
                bool glows = shape.Parts[i].IndexOf("Glow", StringComparison.OrdinalIgnoreCase) >= 0;
                built[i] = new Material[parts.Length];
                for (int j = 0; j < parts.Length; j++)
                {
                    built[i][j] = Game(skin, parts[j], glows);
                }
            }
            Dressed[_kind.Key] = built;
            return built;
        }

        /// <summary>
        /// A copy of Moder's own material carrying the body's texture, normals
        /// and, when it glows, its emission map; every other texture is
        /// cleared. Without a texture of its own the body's material is kept.
        /// </summary>
        private Material Game(Material skin, Material ours, bool glow)
        {
            // Without Moder's material to copy, the body keeps its own material as it is.
            if (skin == null || ours == null)
            {
                return ours;
            }
            Texture sprite = ours.HasProperty(MainTex) ? ours.GetTexture(MainTex) : null;
            if (sprite == null)
            {
                return ours;
            }
            Texture normals = ours.HasProperty(BumpMap) ? ours.GetTexture(BumpMap) : null;
            Texture colours = ours.HasProperty(EmissionMap) ? ours.GetTexture(EmissionMap) : null;
            // A part named for its glow still stays dark when it has no emission map.
            glow = glow && colours != null;

            Material own = new Material(skin);
            own.name = "MP_WildDragon" + _kind.Key + (glow ? "Glow" : "") + "_Game";
            // Every texture slot but these three is emptied, so none of Moder's own maps bleed
            // onto the new body.
            foreach (string prop in own.GetTexturePropertyNames())
            {
                int id = Shader.PropertyToID(prop);
                if (id == MainTex)
                {
                    own.SetTexture(id, sprite);
                }
                else if (id == BumpMap)
                {
                    // With no normal map, the flat default normal texture keeps the surface
                    // unbumped.
                    own.SetTexture(id, normals != null ? normals : Texture2D.normalTexture);
                }
                else if (id == EmissionMap)
                {
                    own.SetTexture(id, glow ? colours : Texture2D.blackTexture);
                }
                else
                {
                    own.SetTexture(id, null);
                }
            }
            if (own.HasProperty(TintId))
            {
                // A nearly white hide is shaded down a little.
                own.SetColor(TintId, _kind.Hide.grayscale > WildDragonBody.PaleHide
                    ? new Color(PaleShade, PaleShade, PaleShade, 1f) : Color.white);
            }
            if (own.HasProperty(LegendLit.Emission))
            {
                if (glow)
                {
                    own.EnableKeyword("_EMISSION");
                    // The strength is 0.3, or 0.3 × 0.45 = 0.135 for a pale hide, before
                    // FxCalm.Glow adjusts it.
                    own.SetColor(LegendLit.Emission, Color.white * FxCalm.Glow(
                        GlowStrength * (_kind.Hide.grayscale > WildDragonBody.PaleHide ? PaleGlow : 1f)));
                }
                else
                {
                    own.SetColor(LegendLit.Emission, Color.black);
                }
            }
            return own;
        }

        /// <summary>Recolours the one scaled mesh: a copy of Moder's own material with this kind's hide, built once per kind and shared.</summary>
        private void Tint()
        {
            SkinnedMeshRenderer host = WildDragonBind.Host(gameObject);
            if (host == null)
            {
                return;
            }
            Material[] shared;
            // A null entry counts as not yet built and is rebuilt.
            if (!Painted.TryGetValue(_kind.Key, out shared) || shared == null)
            {
                Material[] original = host.sharedMaterials;
                shared = new Material[original.Length];
                for (int i = 0; i < original.Length; i++)
                {
                    if (original[i] == null)
                    {
                        // An empty slot stays null, so each slot lines up with the mesh's submesh
                        // at the same index.
                        continue;
                    }
                    shared[i] = new Material(original[i]);
                    shared[i].name = original[i].name + "_" + _kind.Key;
                    if (shared[i].HasProperty(TintId))
                    {
                        shared[i].SetColor(TintId, _kind.Hide);
                    }
                    if (shared[i].HasProperty(LegendLit.Emission))
                    {
                        // Only a material with a glow map of its own is lit, and faintly.
                        shared[i].SetColor(LegendLit.Emission, FxCalm.Mapped(shared[i])
                            ? _kind.Glow * 0.12f : Color.black);
                    }
                }
                Painted[_kind.Key] = shared;
            }
            // The shared materials are set directly, so every dragon of the kind uses the same
            // copies and no per-instance copies are made.
            host.sharedMaterials = shared;
        }

        /// <summary>Pairs each extra wing bone with its mirror across the body's centre line, by name, the way the game names them.</summary>
        private void Limbs(SkinnedMeshRenderer host, Transform[] extras)
        {
            Dictionary<string, Transform> by = new Dictionary<string, Transform>(StringComparer.Ordinal);
            foreach (Transform b in host.bones)
            {
                // When two bones share a name, the first one in the host's bone list is used.
                if (b != null && !by.ContainsKey(b.name))
                {
                    by[b.name] = b;
                }
            }
            List<Transform> front = new List<Transform>();
            List<Transform> hind = new List<Transform>();
            for (int i = 0; i < extras.Length; i++)
            {
                Transform mirror;
                string name = _shape.Mirrors[i];
                if (name != null && by.TryGetValue(name, out mirror))
                {
                    // Front, hind and the shape's arrays share one index, so the element at i in
                    // each belongs to the same bone.
                    front.Add(extras[i]);
                    hind.Add(mirror);
                }
                else
                {
                    // Null pairs keep that indexing aligned and are skipped each frame.
                    front.Add(null);
                    hind.Add(null);
                }
            }
            _front = front.ToArray();
            _hind = hind.ToArray();

            _fold = new Transform[_shape.Folds.Count];
            for (int i = 0; i < _fold.Length; i++)
            {
                by.TryGetValue(_shape.Folds[i], out _fold[i]);
            }
        }

        private void LateUpdate()
        {
            if (_shape == null)
            {
                return;
            }
            for (int i = 0; i < _front.Length; i++)
            {
                if (_front[i] == null || _hind[i] == null)
                {
                    continue;
                }
                // This is the mirror bone's turn away from its rest pose this frame; the extra
                // bone takes the same turn after its own fixed offset.
                Quaternion through = Quaternion.Inverse(_shape.MirrorRest[i]) * _hind[i].localRotation;
                _front[i].localRotation = _shape.ExtraTurn[i] * through;
            }

            if (_fold.Length == 0)
            {
                return;
            }
            // Without a flying parameter, the dragon is treated as grounded, and its wings fold.
            bool flying = _hasFlying && _moves != null && _moves.isActiveAndEnabled && _moves.GetBool(Flying);
            bool busy = _body != null && (_body.InAttack() || _body.IsDead());
            float want = flying || busy ? 0f : WildDragonBody.FoldMost;
            // At 2 per second, going from open to the full 0.85 fold takes 0.425 seconds.
            _folded = Mathf.MoveTowards(_folded, want, WildDragonBody.FoldSpeed * Time.deltaTime);
            // At practically no fold, the animator's pose is left untouched.
            if (_folded <= 0.001f)
            {
                return;
            }
            for (int i = 0; i < _fold.Length; i++)
            {
                if (_fold[i] != null)
                {
                    // The animator rewrites these bones every frame, so the blend starts from a
                    // fresh pose each frame and never builds up.
                    _fold[i].localRotation = Quaternion.Slerp(_fold[i].localRotation, _shape.FoldTurns[i], _folded);
                }
            }
        }
    }
}
