/*
 * Fits Ulfarr's own model onto a creature's borrowed skeleton and keeps that creature's own
 * renderers hidden, both while he lives and after death in his ragdoll. UlfarrBind passes its
 * table of joint name pairs to GravejarlBind.Retarget. UlfarrLife sits on the living creature:
 * Awake sets the body scale and hides parts, Start binds once, and on success the frost eye light
 * is lit and hiding is repeated every 1.5 seconds in Update. UlfarrDeath reads rest rotations from
 * the MP_Ulfarr prefab once, poses the ragdoll's joints into them while the model is instantiated
 * and retargeted, then restores them and hides what is left. Renderers whose object names start
 * with the shared prefix are his tagged parts, hidden before binding and drawn again after it.
 */
using System;
using UnityEngine;

namespace CysaRa.Content
{
    // Ulfarr's own model is bound onto the creature's borrowed skeleton by
    // joint names.
    internal static class UlfarrBind
    {
        /// <summary>
        /// Object names starting with this mark his tagged parts: Cover skips them, Tidy skips them
        /// once bound, Bind turns them back on, and Kindle finds the frost under this prefix plus
        /// FrostGrowth.
        /// </summary>
        private const string Prefix = "MosskinOn_";

        internal static string Tag
        {
            get
            {
                return Prefix;
            }
        }

        /// <summary>
        /// Hands the shared Joints table to GravejarlBind.Retarget and passes back its success flag
        /// and its reason text in why; both callers wrap this call in a try block and treat an
        /// exception as failure.
        /// </summary>
        internal static bool Retarget(UnityEngine.GameObject creature, UnityEngine.GameObject ours, out string why)
        {
            return GravejarlBind.Retarget(creature, ours, Joints, out why);
        }

        // Joint name pairs used for the retarget.
        internal static readonly string[,] Joints =
        {
            {"Hips", "Hips"},
            {"Spine", "Spine"},
            {"Spine1", "Spine1"},
            {"Spine2", "Spine2"},
            {"Neck", "Neck"},
            {"Head", "Head"},
            {"Jaw", "Jaw"},
            {"RightShoulder", "RightShoulder"},
            {"RightArm", "RightArm"},
            {"RightForeArm", "RightForeArm"},
            {"RightHand", "RightHand"},
            {"RightHandThumb1", "RightHandThumb1"},
            {"RightHandThumb2", "RightHandThumb2"},
            {"RightHandThumb3", "RightHandThumb3"},
            {"RightHandIndex1", "RightHandIndex1"},
            {"RightHandIndex2", "RightHandIndex2"},
            {"RightHandIndex3", "RightHandIndex3"},
            {"RightHandMiddle1", "RightHandMiddle1"},
            {"RightHandMiddle2", "RightHandMiddle2"},
            {"RightHandMiddle3", "RightHandMiddle3"},
            {"RightHandRing1", "RightHandRing1"},
            {"RightHandRing2", "RightHandRing2"},
            {"RightHandRing3", "RightHandRing3"},
            {"RightHandPinky1", "RightHandPinky1"},
            {"RightHandPinky2", "RightHandPinky2"},
            {"RightHandPinky3", "RightHandPinky3"},
            {"LeftShoulder", "LeftShoulder"},
            {"LeftArm", "LeftArm"},
            {"LeftForeArm", "LeftForeArm"},
            {"LeftHand", "LeftHand"},
            {"LeftHandThumb1", "LeftHandThumb1"},
            {"LeftHandThumb2", "LeftHandThumb2"},
            {"LeftHandThumb3", "LeftHandThumb3"},
            {"LeftHandIndex1", "LeftHandIndex1"},
            {"LeftHandIndex2", "LeftHandIndex2"},
            {"LeftHandIndex3", "LeftHandIndex3"},
            {"LeftHandMiddle1", "LeftHandMiddle1"},
            {"LeftHandMiddle2", "LeftHandMiddle2"},
            {"LeftHandMiddle3", "LeftHandMiddle3"},
            {"LeftHandRing1", "LeftHandRing1"},
            {"LeftHandRing2", "LeftHandRing2"},
            {"LeftHandRing3", "LeftHandRing3"},
            {"LeftHandPinky1", "LeftHandPinky1"},
            {"LeftHandPinky2", "LeftHandPinky2"},
            {"LeftHandPinky3", "LeftHandPinky3"},
            {"RightUpLeg", "RightUpLeg"},
            {"Rightmidleg", "Rightmidleg"},
            {"RightLowLeg", "RightLowLeg"},
            {"RightFoot", "RightFoot"},
            {"RightToeBase", "RightToeBase"},
            {"Tail1", "Tail1"},
            {"Tail2", "Tail2"},
            {"Tail3", "Tail3"},
            {"Tail4", "Tail4"},
            {"LeftUpLeg", "LeftUpLeg"},
            {"Leftmidleg", "Leftmidleg"},
            {"LeftLowLeg", "LeftLowLeg"},
            {"LeftFoot", "LeftFoot"},
            {"LeftToeBase", "LeftToeBase"},
        };
    }

    // Ulfarr's body laid into his ragdoll: his own model fitted onto the
    // ragdoll's joints, and the Fenring's own parts hidden.
    internal static class UlfarrDeath
    {
        /// <summary>
        /// Name of the armature transform whose localScale.x is read on both the prefab and the
        /// ragdoll, so their ratio can correct the corpse's scale in Dress.
        /// </summary>
        private const string Frame = "Armature";
        // Rest rotations of the model's joints, read once off his prefab.
        // Null until learned.
        private static System.Collections.Generic.Dictionary<string, UnityEngine.Quaternion> _rest;
        // The names whose rest pose is worth keeping, anywhere under the root.
        private static System.Collections.Generic.HashSet<string> _joints;
        // The prefab armature's scale. Zero until learned.
        private static float _living;

        /// <summary>
        /// Fills the caches on the first call only. Once _rest exists, later calls return at once,
        /// even if the prefab could not be found and the dictionary stayed empty, in which case no
        /// joint is posed and _living stays zero.
        /// </summary>
        private static void Learn()
        {
            if (_rest != null)
            {
                return;
            }

            _rest = new System.Collections.Generic.Dictionary<string, UnityEngine.Quaternion>(System.StringComparer.Ordinal);
            // The wanted names are "Root" plus every entry of the second column of
            // UlfarrBind.Joints, matched case-sensitively.
            _joints = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal) { "Root" };
            for (var i = 0; i < UlfarrBind.Joints.GetLength(0); i++)
            {
                _joints.Add(UlfarrBind.Joints[i, 1]);
            }

            // With no ZNetScene instance or no prefab, nothing is learned and Dress later poses no
            // joints and uses a scale ratio of 1.
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("MP_Ulfarr") : null;
            if (prefab == null)
            {
                return;
            }

            // His own body's transforms are skipped.
            var ours = prefab.transform.Find("UlfarrBody");
            // The true argument includes inactive transforms, so joints under disabled objects
            // still count.
            foreach (var t in prefab.GetComponentsInChildren<Transform>(true))
            {
                if (t == null)
                {
                    continue;
                }

                if (ours != null && t.IsChildOf(ours))
                {
                    continue;
                }

                // The first Armature found with a positive x scale sets _living; one with zero or
                // negative scale leaves it open for a later one.
                if (t.name == Frame && _living <= 0f)
                {
                    _living = t.localScale.x;
                }
                // If several transforms share a name, the first one met in hierarchy order keeps
                // its rotation.
                if (!_joints.Contains(t.name) || _rest.ContainsKey(t.name))
                {
                    continue;
                }

                _rest[t.name] = t.localRotation;
            }
        }

        // Put Ulfarr into the corpse standing in his place. The ragdoll's
        // joints are put into his rest pose while his model is fitted and
        // restored afterwards, since ragdolls may be reused.
        internal static void Dress(Character ulfarr, Ragdoll ragdoll)
        {
            if (ulfarr == null || ragdoll == null)
            {
                return;
            }

            // Already dressed.
            if (ragdoll.transform.Find("UlfarrBody") != null)
            {
                return;
            }

            // Without a model there is nothing to fit, so every mesh renderer of the ragdoll apart
            // from the tagged ones is switched off.
            var model = Ulfarr.Model();
            if (model == null)
            {
                var left = Cover(ragdoll, null);
                Plugin.Log.LogWarning(
                    "Ulfarr has no model to lay out in death, so his body was hidden instead (" + left +
                    " part(s)). A Fenring is never left behind.");
                return;
            }

            // Must run before _rest is read below. Learn always creates the dictionary before any
            // return, so the lookup never sees null.
            Learn();

            // Parallel lists: moved[i] is a ragdoll joint and kept[i] its rotation before posing,
            // so each can be put back after the retarget.
            var moved = new System.Collections.Generic.List<UnityEngine.Transform>();
            var kept = new System.Collections.Generic.List<UnityEngine.Quaternion>();
            var learned = 0f;
            foreach (var t in ragdoll.GetComponentsInChildren<Transform>(true))
            {
                if (t == null)
                {
                    continue;
                }

                // The ragdoll's own Armature scale, using the same first-positive rule as _living.
                if (t.name == Frame && learned <= 0f)
                {
                    learned = t.localScale.x;
                }

                // Each joint with a learned rest rotation is stood up in that pose, so the model
                // is fitted against the pose it was built for.
                if (_rest.TryGetValue(t.name, out var rest))
                {
                    moved.Add(t);
                    kept.Add(t.localRotation);
                    t.localRotation = rest;
                }
            }
            // The ratio of the living armature's scale to the corpse's.
            var ratio = _living > 0f && learned > 0f ? _living / learned : 1f;
            // For example, with _living 0.01 and a corpse armature of 0.02 the ratio is 0.5, and a
            // BodyScale of 1.2 gives the ragdoll a uniform scale of 0.6; if either scale is
            // unknown the ratio stays 1.
            ragdoll.transform.localScale = Vector3.one * Ulfarr.BodyScale * ratio;
            // Placed at the ragdoll's origin with identity rotation and unit scale, and named
            // UlfarrBody so the already-dressed check returns early on a second call.
            var ours = UnityEngine.Object.Instantiate(model, ragdoll.transform);
            ours.name = "UlfarrBody";
            ours.transform.localPosition = Vector3.zero;
            ours.transform.localRotation = Quaternion.identity;
            ours.transform.localScale = Vector3.one;
            var how = "";
            var ok = false;
            // Retarget runs while the joints are still in the rest pose; an exception is reduced
            // to its type and message, and ok stays false.
            try
            {
                ok = UlfarrBind.Retarget(ragdoll.gameObject, ours, out how);
            }
            catch (Exception ex)
            {
                how = ex.GetType().Name + " " + ex.Message;
            }

            // Restores the original rotations whether the retarget succeeded, failed or threw;
            // entries that now compare equal to null are skipped.
            for (var i = 0; i < moved.Count; i++)
            {
                if (moved[i] != null)
                {
                    moved[i].localRotation = kept[i];
                }
            }

            // Hides the ragdoll's remaining mesh parts in both outcomes, skipping the new body and
            // the tagged parts.
            var left2 = Cover(ragdoll, ours.transform);
            if (ok)
            {
                Plugin.Log.LogInfo(
                    "Ulfarr keeps his own body in death: " + how + ", fitted on " + moved.Count +
                    " joint(s) stood up the way he stands alive and then let fall, at " + ratio.ToString("0.00") +
                    " of the Fenring's own corpse, and " + left2 + " of the Fenring's own part(s) were hidden.");
                return;
            }

            // Unity's Destroy takes effect at the end of the frame; the creature's parts were
            // already hidden above, so this ragdoll draws nothing except any tagged parts.
            UnityEngine.Object.Destroy(ours);
            Plugin.Log.LogWarning(
                "Ulfarr could not wear his own body in death (" + how + "), so the Fenring's was hidden instead (" +
                left2 + " part(s)). A Fenring is never left behind.");
        }

        /// <summary>
        /// Switches off mesh and skinned mesh renderers under the ragdoll and returns how many were
        /// newly hidden. Ones already off, ones under ours and tagged ones are skipped. Unlike Tidy
        /// there is no particle-system check.
        /// </summary>
        private static int Cover(Ragdoll ragdoll, Transform ours)
        {
            var n = 0;
            foreach (var r in ragdoll.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r.forceRenderingOff)
                {
                    continue;
                }
                if (!(r is MeshRenderer || r is SkinnedMeshRenderer))
                {
                    continue;
                }
                if (ours != null && r.transform.IsChildOf(ours))
                {
                    continue;
                }
                if (r.gameObject.name.StartsWith(UlfarrBind.Tag, StringComparison.Ordinal))
                {
                    continue;
                }

                r.forceRenderingOff = true;
                n++;
            }
            return n;
        }
    }

    /// <summary>
    /// Runs on the living Ulfarr. Bind may run only once, and Tidy's treatment of tagged parts
    /// depends on its _bound result.
    /// </summary>
    internal sealed class UlfarrLife : MonoBehaviour
    {
        private const string FrostPart = "FrostGrowth";
        private Character _character;
        /// <summary>
        /// Time at which Update may next run Tidy; zero lets the first Update do it at once.
        /// </summary>
        private float _nextTidy;
        /// <summary>
        /// Running total of renderers hidden by Tidy, used only in the detail log.
        /// </summary>
        private int _hidden;
        private bool _bound;
        private bool _tried;
        private bool _said;
        private Light _eyes;
        /// <summary>
        /// Base emission colour for each entry of _frost, by the same index, so Chill always scales
        /// from the original and repeated calls do not compound.
        /// </summary>
        private Color[] _glow;
        private Material[] _frost;
        /// <summary>
        /// Stage 1 by default; Chill may be called before Kindle, and the stage it stores is
        /// applied when Kindle runs.
        /// </summary>
        private int _cold = 1;

        /// <summary>
        /// Update adds its elapsed time under this key in its finally block.
        /// </summary>
        private static readonly int UpdateTiming = Timing.Part("UlfarrLife.Update, every one of them");

        private void Awake()
        {
            // If there is no Character, the name is not set and Update returns early on every
            // frame.
            _character = GetComponent<Character>();
            if (_character != null)
            {
                _character.m_name = Loc.Token("ulfarr_name");
            }

            var wanted = Ulfarr.BodyScale;
            // Only the x scale is compared, with a 0.001 tolerance; for example, 1.0 against a
            // setting of 1.25 resets the scale to a uniform 1.25.
            if (Mathf.Abs(transform.localScale.x - wanted) > 0.001f)
            {
                Plugin.Detail("Ulfarr stood up at " + transform.localScale.x.ToString("0.000") +
                    " but the setting asks for " + wanted.ToString("0.000") +
                    ", so it is set here where nothing can undo it.");
                transform.localScale = UnityEngine.Vector3.one * wanted;
            }

            // At this point _bound is false, so tagged parts are hidden along with the creature's
            // own.
            Tidy();
        }

        private void Start()
        {
            Bind();
        }

        private void Bind()
        {
            // _tried is set before any outcome, so a failed or throwing bind is never retried.
            if (_bound || _tried)
            {
                return;
            }
            _tried = true;

            var ours = transform.Find("UlfarrBody");
            // Without UlfarrBody, _bound stays false, and every later Tidy keeps hiding tagged
            // parts as well.
            if (ours == null)
            {
                Plugin.Log.LogWarning(
                    "Ulfarr has no UlfarrBody to rebind, so the Fenring underneath would show. " +
                    "Its own parts are hidden instead and he will look like nothing at all. " +
                    "Nothing else is affected.");
            }
            else
            {
                var how = "";
                try
                {
                    _bound = UlfarrBind.Retarget(gameObject, ours.gameObject, out how);
                }
                catch (Exception ex)
                {
                    _bound = false;
                    Plugin.Log.LogWarning(
                        "Ulfarr could not borrow the Fenring's skeleton because it threw: " + ex.GetType().Name +
                        " " + ex.Message + ". He keeps his own rig and will look stiff. Nothing else is affected.");
                    return;
                }

                if (!_bound)
                {
                    Plugin.Log.LogWarning(
                        "Ulfarr could not borrow the Fenring's skeleton (" + how +
                        "), so he keeps his own rig and will stand stiff while he moves.");
                }
                else
                {
                    Plugin.Log.LogInfo("Ulfarr wears the Fenring's own skeleton now: " + how);

                    // His tagged parts, hidden by Tidy before binding, are drawn again.
                    foreach (var r in GetComponentsInChildren<Renderer>(true))
                    {
                        // The same tests as Tidy but reversed for tagged parts, so only parts that
                        // Tidy hid before binding are turned back on; ones under UlfarrBody are
                        // left as they are.
                        if (r != null && r.forceRenderingOff && (r is MeshRenderer || r is SkinnedMeshRenderer) &&
                            !r.transform.IsChildOf(ours) && r.gameObject.name.StartsWith(UlfarrBind.Tag, StringComparison.Ordinal))
                        {
                            r.forceRenderingOff = false;
                        }
                    }

                    // Animators keep animating while the Fenring's own
                    // renderers are hidden.
                    var kept = 0;
                    // The true argument includes inactive animators; ones already set to
                    // AlwaysAnimate are not counted.
                    foreach (var anim in GetComponentsInChildren<Animator>(true))
                    {
                        if (anim == null || anim.cullingMode == AnimatorCullingMode.AlwaysAnimate)
                        {
                            continue;
                        }

                        anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                        kept++;
                    }
                    Plugin.Detail("Ulfarr told " + kept +
                        " animator(s) to keep animating with the Fenring's own body hidden.");
                    // Kindle runs only after a successful bind; the Tidy after it now leaves
                    // tagged parts drawn.
                    Kindle();
                    Tidy();
                }
            }
        }

        private void Kindle()
        {
            // Transform.Find with a plain name searches direct children only.
            var our = transform.Find(UlfarrBind.Tag + FrostPart);
            var glow = our != null ? our.GetComponent<SkinnedMeshRenderer>() : null;
            // With no frost renderer or bones there is no light and _frost stays null, so Chill
            // only records the stage.
            if (glow == null || glow.bones == null)
            {
                Plugin.Detail("Ulfarr has no frost to light.");
                return;
            }

            // The head joint is found by name.
            Transform head = null;
            // The first bone named exactly Head is used; if none exists, the light hangs from the
            // root.
            foreach (var bone in glow.bones)
            {
                if (bone != null && bone.name == "Head")
                {
                    head = bone;
                    break;
                }
            }

            // The frost materials are owned, and their emission colours kept
            // as the base for each cold stage.
            _frost = OwnedLooks.On(gameObject).Own(glow);
            // Materials without _EmissionColor get black here and are skipped by Chill.
            _glow = new Color[_frost.Length];
            for (var i = 0; i < _frost.Length; i++)
            {
                _glow[i] = _frost[i] != null && _frost[i].HasProperty("_EmissionColor")
                    ? _frost[i].GetColor("_EmissionColor")
                    : Color.black;
            }

            var eyes = new GameObject(UlfarrBind.Tag + "Eyes");
            // Parented without keeping world position, then moved in world space, so the offset
            // follows the head from then on; at scale 1.2 it sits 0.36 ahead and 0.18 above.
            eyes.transform.SetParent(head != null ? head : transform, false);
            // A little ahead of and above the head joint.
            eyes.transform.position = (head != null ? head.position : transform.position)
                + transform.forward * 0.3f * transform.localScale.x
                + Vector3.up * 0.15f * transform.localScale.x;
            var light = FxCalm.Calm(eyes.AddComponent<Light>());
            light.type = LightType.Point;
            light.color = new Color(0.5f, 0.8f, 1.0f, 1.0f);
            // Range scales with the body; at scale 1.2 stage 1 gives 4.8. Chill below sets range
            // and intensity again.
            light.range = 4f * transform.localScale.x;
            light.intensity = 1.2f;
            light.shadows = LightShadows.None;
            _eyes = light;

            // Applies whatever stage was set before the light existed.
            Chill(_cold);
        }

        // Cold stages 1..3: the eye light and the frost's emission grow with
        // the stage; the colour stays.
        internal void Chill(int stage)
        {
            // Out-of-range stages are clamped: 0 becomes 1 and 5 becomes 3.
            _cold = Mathf.Clamp(stage, 1, 3);

            if (_eyes != null)
            {
                // Stage 1 gives range 4 and intensity 1.2, stage 3 gives range 10 and intensity
                // 3.8, with range times the body scale.
                _eyes.range = (4f + 3f * (_cold - 1)) * transform.localScale.x;
                _eyes.intensity = 1.2f + 1.3f * (_cold - 1);
            }

            if (_frost == null || _glow == null)
            {
                return;
            }

            // The base emission is multiplied by 1.0, 1.9 or 2.8 for stages 1 to 3.
            var boost = 1.0f + 0.9f * (_cold - 1);
            for (var i = 0; i < _frost.Length; i++)
            {
                if (_frost[i] == null || !_frost[i].HasProperty("_EmissionColor"))
                {
                    continue;
                }

                // Unity's Standard shader leaves emission off unless this keyword is enabled.
                _frost[i].EnableKeyword("_EMISSION");
                _frost[i].SetColor("_EmissionColor", _glow[i] * boost);
            }
        }

        // Hides the Fenring's own parts by switching their rendering off,
        // leaving his own body, his tagged parts once bound, and particles.
        private void Tidy()
        {
            // When BossFx.NoScreen() is true, nothing is hidden and _hidden is not changed.
            if (BossFx.NoScreen())
            {
                return;
            }
            var ours = transform.Find("UlfarrBody");
            var left = 0;
            foreach (var r in GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r.forceRenderingOff)
                {
                    continue;
                }
                if (!(r is MeshRenderer || r is SkinnedMeshRenderer))
                {
                    continue;
                }
                if (ours != null && r.transform.IsChildOf(ours))
                {
                    continue;
                }
                // Before a successful bind, tagged parts are hidden too; Bind turns them back on.
                if (_bound && r.gameObject.name.StartsWith(UlfarrBind.Tag, StringComparison.Ordinal))
                {
                    continue;
                }

                // Mesh renderers under a ParticleSystem are left drawn.
                if (r.GetComponentInParent<ParticleSystem>() != null)
                {
                    continue;
                }

                r.forceRenderingOff = true;
                left++;
            }

            if (left > 0)
            {
                _hidden += left;
                Plugin.Detail("Ulfarr: hid " + left + " more of the Fenring's own parts, " + _hidden + " in all.");
            }
        }

        private void Update()
        {
            // The finally block records the time even on the early returns below.
            long _tm = Timing.Begin();
            try
            {
            // Throttles the work to one pass every 1.5 seconds; a pass at time 10 sets the next
            // one for 11.5.
            if (_character == null || Time.time < _nextTidy)
            {
                return;
            }
            _nextTidy = Time.time + 1.5f;

            // Re-asserted because the game may turn renderers back on.
            Tidy();

            // Said once, by the owner.
            if (_said || !_bound)
            {
                return;
            }

            // Until this machine owns a valid view, _said stays false and the check repeats on
            // each pass, so the message appears once, when ownership is first seen here.
            var net = GetComponent<ZNetView>();
            if (net == null || !net.IsValid() || !net.IsOwner())
            {
                return;
            }

            _said = true;
            Plugin.Detail("Ulfarr the Unfed is standing here and this machine owns him.");
            }
            finally
            {
                Timing.Add(UpdateTiming, _tm);
            }
        }
    }
}
