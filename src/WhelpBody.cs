using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Gives a wild-raised dragon whelp its species adult body for its stage, and
    /// its own body again for a forge whelp.
    /// </summary>
    internal sealed class WhelpBody : MonoBehaviour
    {
        /// <summary>The body number when no whelp body of its own is worn: the grown kind's own body.</summary>
        internal const int Off = WhelpBodies.Adult;
        internal int Current;
        internal int Phase;
        internal float Frac;
        /// <summary>How many times the body has been swapped.</summary>
        internal int Swaps;
        internal PackDragonType Type = WhelpBodies.Type;
        internal string BodyName = "";
        internal float Lift;
        internal bool LiftKnown;
        /// <summary>How far the body leant before and after it was put upright.</summary>
        internal float LeanSeen = float.NaN, FaceSeen = float.NaN, LeanNow = float.NaN, FaceNow = float.NaN;
        /// <summary>When to fit the saddle once the body has settled.</summary>
        internal float FitAt = -1f;
        internal bool Regrafted;
        internal string Why = "";

        private ZNetView _view;
        private Humanoid _body;
        private Tameable _tame;
        private string _key;
        private bool _active;
        private float _next, _wanting = -1f, _settleAt = -1f;
        private Vector3 _fitAt = Vector3.zero;
        private Vector4 _fitTurn = Vector4.zero;
        private int _regraftAt = 3;
        private int _settledFrame = int.MaxValue;
        private float _fitFrom = -1f;
        private int _fitCount;
        private Quaternion _face = Quaternion.identity;
        private float _adultFit = 1f;
        internal const float UseRange = 7f;

        /// <summary>How far back the body leans at rest.</summary>
        internal const float RestLean = 12f;
        /// <summary>Pitch of a whelp's head: straight ahead is zero.</summary>
        internal const float RestFace = 10f;
        /// <summary>How far the head may be turned.</summary>
        internal const float MaxFace = 45f;
        internal const float MaxLean = 35f;

        internal bool Active { get { return _active && enabled; } }
        internal string SaddleKey
        {
            // Body 2 is keyed by the adult body's own name, falling back to "kind", so each pooled
            // adult body keeps its own saddle fit; any other body is keyed by its stage name.
            get { return (Current == 2 ? (BodyName.Length > 0 ? BodyName : "kind") : WhelpBodies.NameOf(Current)) + "_" + _key; }
        }
        /// <summary>
        /// Stays false from a swap until the regraft three late updates later stamps the frame,
        /// since _settledFrame is int.MaxValue until then.
        /// </summary>
        internal bool PoseReady { get { return Time.frameCount >= _settledFrame; } }

        // Private fields of Character, looked up once.
        static readonly HarmonyLib.AccessTools.FieldRef<Character, GameObject> VisualOf = SafeAccess.FieldRef<Character, GameObject>("m_visual");
        static readonly HarmonyLib.AccessTools.FieldRef<Character, Animator> AnimatorOf = SafeAccess.FieldRef<Character, Animator>("m_animator");
        static readonly HarmonyLib.AccessTools.FieldRef<Character, CharacterAnimEvent> AnimEventOf = SafeAccess.FieldRef<Character, CharacterAnimEvent>("m_animEvent");
        static readonly HarmonyLib.AccessTools.FieldRef<Character, LODGroup> LodOf = SafeAccess.FieldRef<Character, LODGroup>("m_lodGroup");
        static readonly HarmonyLib.AccessTools.FieldRef<Character, Vector3> LodRefOf = SafeAccess.FieldRef<Character, Vector3>("m_originalLocalRef");
        /// <summary>Is the body on a whelp of this colour.</summary>
        internal static bool Wears(Transform visual, string prefix)
        {
            foreach (SkinnedMeshRenderer r in visual.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (r.sharedMesh != null && r.sharedMesh.name.StartsWith(prefix, StringComparison.Ordinal)) return true;
            return false;
        }
        void Awake()
        {
            _view = GetComponent<ZNetView>();
            _body = GetComponent<Humanoid>();
            _tame = GetComponent<Tameable>();
            string prefab = Utils.GetPrefabName(gameObject);
            // Only a wild-dragon baby prefab gets a key: the part of the name after
            // "MP_WildDragonBaby". Any other prefab gets an empty key.
            _key = WildDragonBabies.IsBaby(prefab) ? prefab.Substring("MP_WildDragonBaby".Length) : "";
            Transform visual = transform.Find("Visual");
            // A direct check of the body the whelp is wearing.
            _active = _view != null && _body != null && visual != null && WildDragonPack.Worn(gameObject) && Wears(visual, "MP_DragonWhelp_") && WhelpBodies.Ready(_key);
            if (!_active)
            {
                Why = "not wearing the whelp body";
                enabled = false;
                return;
            }
            // Put on the body for the stage the whelp was saved at, at once.
            try
            {
                int want = WhelpBodies.BodyOf(_view.GetZDO(), out Phase, out Frac);
                // Swapped without calm, so it snaps straight to the saved body with no grow
                // animation or dust.
                if (want != Current) Swap(want, false);
                Size();
            }
            catch (Exception e) { Why = e.Message; Plugin.Log.LogDebug("Whelp body on load: " + e.Message); }
        }
        void Update()
        {
            if (!_active || _view == null || !_view.IsValid()) return;
            // The stage check runs at most once a second, not every frame.
            if (Time.time < _next) return;
            _next = Time.time + 1f;
            Reach();
            int want = WhelpBodies.BodyOf(_view.GetZDO(), out Phase, out Frac);
            // Once the stage matches again, the wait clock is cleared, so a later change starts a
            // fresh 30 seconds.
            if (want == Current) { _wanting = -1f; return; }
            if (_wanting < 0f) _wanting = Time.time;
            // They grow into it when they aren't doing anything; otherwise the
            // animations would be half one body and half the other for a moment.
            if (Calm() || Time.time - _wanting > 30f) Swap(want, true);
        }
        /// <summary>
        /// Buy the seat a little more reach as the body outgrows it.
        /// </summary>
        void Reach()
        {
            Tameable t = GetComponent<Tameable>();
            Sadle s = t != null ? t.m_saddle : null;
            if (s == null || s.m_attachPoint == null) return;
            float need = MountSize.SeatReach(s) + UseRange;
            // Reach only ever grows the use range and never shrinks it, so a range set larger
            // elsewhere is kept.
            if (s.m_maxUseRange < need) s.m_maxUseRange = need;
        }
        void LateUpdate()
        {
            if (!_active) return;
            Size();
            Upright();
            // Only body 2 wears the saddle, so on every other body it is hidden again each late
            // update.
            if (Current != 2 && _tame != null && _tame.m_saddle != null
                && _tame.m_saddle.gameObject.activeSelf) _tame.m_saddle.gameObject.SetActive(false);
            // A fit waits until the grow animation has finished and the regraft has run.
            if (FitAt >= 0f && Time.time >= FitAt && _settleAt < 0f && _regraftAt <= 0)
            {
                // A body that has not held still long enough for a careful fit gets a
                // rough one after eight seconds, and the careful fit is tried again.
                if (Time.time >= FitAt + 8f && !Sizing() && !WhelpBodies.SaddleFits.ContainsKey(SaddleKey))
                {
                    _fitFrom = -1f;
                    if (WhelpBodies.FitSaddle(_tame, this, true, false, Vector3.zero, Quaternion.identity))
                    {
                        WhelpBodies.SaddlePose rough;
                        if (WhelpBodies.SaddleFits.TryGetValue(SaddleKey, out rough)) rough.Rough = true;
                    }
                    // After a rough fit, the careful fit is tried again 1.5 seconds later.
                    FitAt = Time.time + 1.5f;
                }
                else Fit();
            }
            // The regraft counts down one late update at a time, so it runs on the third late
            // update after a swap, once the new body has been posed.
            if (_regraftAt > 0)
            {
                _regraftAt--;
                if (_regraftAt == 0)
                {
                    _settledFrame = Time.frameCount;
                    Regrafted = Mounts.Regraft(GetComponent<Tameable>()) || Regrafted;
                }
            }
        }
        /// <summary>How far the body has leant from the way it was put on.</summary>
        internal Quaternion BodyLean
        {
            get
            {
                Transform visual = transform.Find("Visual");
                // Taking out _face leaves only the lean added since the swap, not the turn the
                // body was put on with.
                return visual != null ? visual.localRotation * Quaternion.Inverse(_face) : Quaternion.identity;
            }
        }

        bool Sizing()
        {
            WhelpGrowth gr = GetComponent<WhelpGrowth>();
            // The whelp is still sizing while its scale is more than 0.01 away from the size its
            // growth wants.
            return gr != null && gr.Want > 0f && Mathf.Abs(transform.localScale.y - gr.Want) > 0.01f;
        }

        /// <summary>
        /// Work the average out across the run and use that, so one lost measurement
        /// at the end of a run does not write a saddle fit.
        /// </summary>
        void Fit()
        {
            Transform spine = WildDragonPack.Find(transform, "Spine1");
            // Any motion or sizing ends the run, so the next still moment starts a new one.
            if (spine == null || !Calm() || Sizing() || _body.GetVelocity().magnitude > 0.2f)
            {
                _fitFrom = -1f;
                return;
            }
            // The spine is measured without the body's lean.
            Quaternion lean = BodyLean;
            Quaternion rot = Quaternion.Inverse(transform.rotation * lean) * spine.rotation;
            Vector4 q = new Vector4(rot.x, rot.y, rot.z, rot.w);
            // A new run drops a rough fit for this key and clears the running sums. The saddle is
            // also placed once, unsaved, so it sits on the body while the run is measured.
            if (_fitFrom < 0f) { WhelpBodies.SaddlePose rough; if (WhelpBodies.SaddleFits.TryGetValue(SaddleKey, out rough) && rough.Rough) WhelpBodies.SaddleFits.Remove(SaddleKey); _fitFrom = Time.time; _fitCount = 0; _fitAt = Vector3.zero; _fitTurn = Vector4.zero; WhelpBodies.FitSaddle(_tame, this, false, false, Vector3.zero, Quaternion.identity); }
            Vector3 at = Quaternion.Inverse(lean) * transform.InverseTransformPoint(spine.position);
            float el = Time.time - _fitFrom;
            // For the first 2 seconds, readings are only summed.
            if (el < 2f)
            {
                // A quaternion and its negation are one turn, so each reading is
                // kept on the same side of the running one or they cancel.
                if (_fitCount > 0 && Vector4.Dot(q, _fitTurn) < 0f) q = -q;
                _fitAt += at; _fitTurn += q; _fitCount++;
                return;
            }
            // Every later reading must agree with what the run measured. The
            // tolerance rises with the time since the run ended.
            if (_fitCount > 0)
            {
                Vector3 avg = _fitAt / _fitCount;
                // The summed quaternion is normalised into the average turn. This works because
                // every reading was kept on the same side.
                Vector4 nt = _fitTurn.normalized;
                float extra = el - 2f;
                // Example: 1 second after the run, the position may be off by 3% of its length and
                // the turn by 3 degrees.
                if ((at - avg).magnitude / Mathf.Max(0.1f, avg.magnitude) > 0.01f + 0.02f * extra
                    || Quaternion.Angle(rot, new Quaternion(nt.x, nt.y, nt.z, nt.w)) > 1f + 2f * extra)
                    return;
            }
            FitAt = -1f;
            _fitFrom = -1f;
            // Only here is the careful fit saved, and clearing FitAt stops further fitting.
            WhelpBodies.FitSaddle(_tame, this, true, false, Vector3.zero, Quaternion.identity);
        }
        /// <summary>
        /// The angle of a vector against the whelp's own up and forward axes.
        /// </summary>
        static float Lean(Vector3 v, Vector3 up, Vector3 forward)
        {
            // Zero means the vector points straight along up, and a positive value means it tips
            // towards forward.
            return Mathf.Atan2(Vector3.Dot(v, forward), Vector3.Dot(v, up)) * Mathf.Rad2Deg;
        }
        static float Rise(Vector3 v, Vector3 up, Vector3 forward)
        {
            // The reverse of Lean: zero means level along forward, and a positive value means it
            // rises towards up.
            return Mathf.Atan2(Vector3.Dot(v, up), Vector3.Dot(v, forward)) * Mathf.Rad2Deg;
        }

        void Upright()
        {
            // Only body 0 is put upright.
            if (Current != 0) return;
            Transform visual = transform.Find("Visual");
            if (visual == null) return;
            if (!ReferenceEquals(_bonesOf, visual))
            {
                _bonesOf = visual;
                _hip = WildDragonPack.Find(visual, "Root");
                _spine = WildDragonPack.Find(visual, "Spine01");
                _head = WildDragonPack.Find(visual, "Head");
                _jaw = WildDragonPack.Find(visual, "Jaw01") ?? WildDragonPack.Find(visual, "Jaw02");
            }
            if (_hip == null || _spine == null || _head == null || _jaw == null) return;
            Transform t = transform;
            Vector3 up = t.up, forward = t.forward, rgt = t.right;
            // The spine is leant and the head turned about the whelp's right axis
            // until they are where a whelp's are.
            LeanSeen = Lean(_head.position - _hip.position, up, forward);
            // Taken before the spine is turned, so this shows the head as the body posed it.
            FaceSeen = Rise(_jaw.position - _head.position, up, forward);
            // Clamped, so no body is turned further than these limits.
            float lean = Mathf.Clamp(LeanSeen - RestLean, -MaxLean, MaxLean);
            // Turns under half a degree are skipped.
            if (Mathf.Abs(lean) > 0.5f) _spine.rotation = Quaternion.AngleAxis(-lean, rgt) * _spine.rotation;
            // The jaw is measured again here, after the spine turn, because leaning the spine has
            // moved the head.
            float face = Mathf.Clamp(RestFace - Rise(_jaw.position - _head.position, up, forward), -MaxFace, MaxFace);
            if (Mathf.Abs(face) > 0.5f) _head.rotation = Quaternion.AngleAxis(-face, rgt) * _head.rotation;
            // Measured again after both turns, to show how close the pose came.
            LeanNow = Lean(_head.position - _hip.position, up, forward);
            FaceNow = Rise(_jaw.position - _head.position, up, forward);
        }

        /// <summary>Safe to swap the model: not flying, attacking, falling, or in a stagger.</summary>
        bool Calm()
        {
            return !_body.IsDead() && !_body.InAttack() && !_body.IsFlying()
                && _body.IsOnGround() && !_body.IsStaggering();
        }

        /// <summary>Fit the body to the whelp, so the adult one goes from small to big and a forge one tracks its stage.</summary>
        void Size()
        {
            Transform visual = transform.Find("Visual");
            if (visual == null) return;
            float grow = 1f;
            // One body, scaled a touch smaller until the grow animation is
            // done, so a species one doesn't appear full size in a puff.
            if (_settleAt >= 0f)
            {
                float f = Mathf.Clamp01((Time.time - _settleAt) / 1.5f);
                // A smoothstep from 85% up to full size over 1.5 seconds; for example, at 0.75
                // seconds f is 0.5, so the scale is 92.5%.
                grow = Mathf.Lerp(0.85f, 1f, f * f * (3f - 2f * f));
                if (f >= 1f) _settleAt = -1f;
            }
            if (Current == 2)
            {
                // Once settled, the adult body keeps the scale Swap gave it and is not written
                // every frame.
                if (grow < 1f || _settleAt >= 0f) visual.localScale = Vector3.one * _adultFit * grow;
                return;
            }
            // Any other body is fitted to the whelp's own size and stage, the
            // whole body at once.
            float whelp = Mathf.Abs(transform.localScale.y);
            visual.localScale = Vector3.one * WhelpBodies.FitFor(Current, _key, whelp, Frac, Phase) * grow;
        }

        /// <summary>Swap the body now. calm, grow into it out of a puff, else snap.</summary>
        internal bool Swap(int body, bool calm)
        {
            AdultBody picked = null;
            if (body == 2)
            {
                // Picked from the kind's pool by the whelp's own saved data, so every
                // player gets the same one.
                List<AdultBody> pool = WhelpBodies.Pool(_key);
                // PickOf must return an index below pool.Count.
                if (pool.Count > 0) picked = pool[WhelpBodies.PickOf(_view.GetZDO(), pool.Count)];
            }
            GameObject src = body == 2
                ? (picked != null ? picked.Model : WildDragonPack.Model(_key, 4))
                : WhelpBodies.Model(body, _key);
            PackDragonType t = body == 2
                ? (picked != null ? picked.Type : WildDragonPack.TypeOf(_key))
                : WhelpBodies.Type;
            bool moder = picked != null && picked.Moder;
            Transform visual = transform.Find("Visual");
            // With no model to swap to, Current is still set to the wanted body, so Update stops
            // asking for it every second.
            if (src == null || t == null || visual == null)
            {
                Why = "no " + WhelpBodies.NameOf(body) + " body for " + _key;
                Current = body;
                return false;
            }
            // The eye's name is kept so Aliases can find the matching eye on the new body.
            string eye = _body.m_eye != null ? _body.m_eye.name : null;
            GameObject made = Instantiate(src, transform, false);
            made.name = "Visual";
            made.transform.localPosition = Vector3.zero;
            // A moder keeps its own rotation; any other body is turned to face forward.
            made.transform.localRotation = moder ? Quaternion.identity : WildDragonPack.Face(made.transform);
            // Recorded so BodyLean measures from the way the body was put on.
            _face = made.transform.localRotation;
            if (body == 2)
            {
                // A moder is built to its adult size therefore ships at fit 1.
                if (moder) _adultFit = 1f;
                else
                {
                    // Scaled so the body reaches the length its pack asks for.
                    float native = WildDragonPack.NativeLength(src, 4);
                    PackDragonFit spec = WildDragonPack.FitOf(_key, false);
                    float target = spec != null && spec.ModerLength > 1f ? spec.ModerLength : 13f;
                    // Example: a body 6.5 long with a target of 13 gets a fit of 2. A native
                    // length of 0.1 or less is left at 1.
                    _adultFit = native > 0.1f ? target / native : 1f;
                }
                made.transform.localScale = Vector3.one * _adultFit;
                BodyName = picked != null ? picked.Name : "kind";
            }
            // The new body takes the old one's place among the children.
            made.transform.SetSiblingIndex(visual.GetSiblingIndex());
            WildDragonPack.Prepare(made, _key, WildDragonPack.Skin, !moder);
            Vector3 at = visual.position;
            // The old body's saddle pins go with it.
            WhelpBodies.Unpin(GetComponent<Tameable>());
            // Off the parent and out of the search BEFORE Destroy, not after. Unity
            // destroys at the end of the frame, and until then Find("Visual") could
            // still take the old body.
            visual.name = "VisualOld";
            visual.gameObject.SetActive(false);
            visual.SetParent(null, false);
            Destroy(visual.gameObject);
            WildDragonPack.Aliases(made.transform, t, _body, eye);
            Rewire(made);
            Current = body; Type = t; Swaps++;
            PackDragonBody carry = GetComponent<PackDragonBody>();
            // PackDragonBody is pointed at the new model and type.
            if (carry != null) { carry.Worn = src; carry.Rebind(t, body != 2); }
            if (body == 2)
            {
                // A moder has no lift; an unlikely one counts as none.
                float lift = moder ? float.NaN : WhelpBodies.SkinnedLift(transform, made);
                // A lift that is NaN, below zero or above 4 is stored as 0.
                Lift = float.IsNaN(lift) || lift < 0f || lift > 4f ? 0f : lift;
                LiftKnown = true;
            }
            // Held back until the body has settled, a few frames from now.
            _settledFrame = int.MaxValue;
            _regraftAt = 3;
            // Only a calm swap grows in with dust; a snap swap appears at full size at once.
            if (calm) { _settleAt = Time.time; Dust(at); }
            Size();
            Why = "";
            Plugin.Log.LogInfo("A " + _key + " whelp now wears its " + WhelpBodies.NameOf(body) + " body" + (calm ? ", grown into it" : "") + ".");
            return true;
        }

        void Rewire(GameObject made)
        {
            Animator anim = made.GetComponentInChildren<Animator>(true);
            if (anim != null) anim.logWarnings = false;
            // Each private field is written only if it was found. A field that was not found keeps
            // pointing at the old, destroyed body.
            if (VisualOf != null) VisualOf(_body) = made;
            if (AnimatorOf != null && anim != null) AnimatorOf(_body) = anim;
            if (AnimEventOf != null && anim != null) AnimEventOf(_body) = anim.GetComponent<CharacterAnimEvent>();
            LODGroup lod = made.GetComponent<LODGroup>();
            if (LodOf != null) LodOf(_body) = lod;
            // The LOD reference point is taken from the new body's own LOD group.
            if (LodRefOf != null && lod != null) LodRefOf(_body) = lod.localReferencePoint;
            // The head the character looks and aims from.
            if (HeadOf != null && anim != null)
            {
                Transform head = Utils.GetBoneTransform(anim, HumanBodyBones.Head);
                if (head == null) head = WildDragonPack.Find(made.transform, "Head");
                HeadOf(_body) = head;
            }
            // ZSyncAnimation is what plays what Animator.SetTrigger decided, so it
            // is pointed at the new animator too.
            ZSyncAnimation sync = GetComponent<ZSyncAnimation>();
            if (sync != null && SyncAnimatorOf != null && anim != null) SyncAnimatorOf(sync) = anim;
            // And the feet: FootStep works off the animator it was given.
            FootStep step = GetComponent<FootStep>();
            if (step != null && FootAnimatorOf != null && anim != null) FootAnimatorOf(step) = anim;
        }
        static readonly HarmonyLib.AccessTools.FieldRef<Character, Transform> HeadOf = SafeAccess.FieldRef<Character, Transform>("m_head");
        static readonly HarmonyLib.AccessTools.FieldRef<ZSyncAnimation, Animator> SyncAnimatorOf = SafeAccess.FieldRef<ZSyncAnimation, Animator>("m_animator");
        static readonly HarmonyLib.AccessTools.FieldRef<FootStep, Animator> FootAnimatorOf = SafeAccess.FieldRef<FootStep, Animator>("m_animator");
        static void Dust(Vector3 at)
        {
            try
            {
                GameObject fx = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("vfx_corpse_destruction_small") : null;
                // The puff is shown at 60% size, at where the old body stood.
                if (fx != null) { GameObject puff = Instantiate(fx, at, Quaternion.identity); puff.transform.localScale = Vector3.one * 0.6f; }
            }
            catch (Exception e) { Plugin.Log.LogDebug("Whelp dust: " + e.Message); }
        }
        // The bones the lean goes on, found once per body rather than on every
        // late update.
        Transform _bonesOf, _hip, _spine, _head, _jaw;
    }
}
