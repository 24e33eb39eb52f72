/*
 * Runs on a spawned Thogn to present his own body instead of the creature underneath. Awake names
 * him, forces the configured scale and hides stray renderers; Start moves ThognBody onto the
 * creature's skeleton once, then adds a hand light and hides again. Update repeats the hiding
 * every 1.5 seconds so parts that appear later are caught too. Hush switches the light and staff
 * tip to their paler look, whether it comes before or after the light exists.
 */
using System;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace CysaRa.Content
{
    internal sealed class ThognLife : MonoBehaviour
    {
        private void Awake()
        {
            _character = GetComponent<Character>();
            if (_character != null) _character.m_name = Loc.Token("thogn_name");

            float Stands = Thogn.BodyScale;
            // Only a mismatch larger than 0.001 is corrected, and the whole scale is set uniformly
            // to the setting.
            if (Mathf.Abs(transform.localScale.x - Stands) > 0.001f)
            {
                Plugin.Detail("Thogn stood up at " + transform.localScale.x.ToString("0.000") + " but the setting asks for " + Stands.ToString("0.000") + ", so it is set here where nothing can undo it.");
                transform.localScale = Vector3.one * Stands;
            }

            Tidy();
        }

        private void Start()
        {
            Bind();
        }

        private void Bind()
        {
            // _tried makes the binding a single attempt, so a failure is not retried on later
            // calls.
            if (_bound || _tried)
                return;
            _tried = true;

            var own = transform.Find("ThognBody");
            if (own == null)
            {
                Plugin.Log.LogWarning("Thogn has no ThognBody to rebind, so the Dverger mage underneath would show. " +
                                      "His own parts are hidden instead and he will look like nothing at all. Nothing else is affected.");
                return;
            }

            string why = "";
            try
            {
                _bound = ThognBind.Retarget(gameObject, own.gameObject, out why);
            }
            catch (Exception e)
            {
                _bound = false;
                Plugin.Log.LogWarning("Thogn could not borrow the Dverger mage's skeleton because it threw: " + e.GetType().Name +
                                      " " + e.Message + ". He keeps his own rig and will look stiff. Nothing else is affected.");
                return;
            }
            if (!_bound)
            {
                Plugin.Log.LogWarning("Thogn could not borrow the Dverger mage's skeleton (" + why + "), so he keeps his own " +
                                      "rig and will stand stiff while he moves.");
                return;
            }

            Plugin.Log.LogInfo("Thogn wears the Dverger mage's own skeleton now: " + why);

            // With the creature's own renderers hidden, animators that cull by visibility could
            // stop moving the skeleton our body now follows, so each is set to always animate.
            var animators = GetComponentsInChildren<Animator>(true);
            int Held = 0;
            foreach (var animator in animators)
            {
                if (animator != null && animator.cullingMode != AnimatorCullingMode.AlwaysAnimate)
                {
                    animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                    Held++;
                }
            }
            Plugin.Detail("Thogn told " + Held + " animator(s) to keep animating with the Dverger mage's own body hidden.");

            Lamp();
            Tidy();
        }

        // A point light at the right hand, placed at the average of the staff mesh's
        // vertices that are weighted to that bone.
        private void Lamp()
        {
            // transform.Find only looks at direct children, so the staff must sit right under the
            // creature as MosskinOn_GlowGrowth.
            var light = transform.Find(ThognBind.Tag + GlowPart);
            var glow = light != null ? light.GetComponent<SkinnedMeshRenderer>() : null;
            if (glow == null || glow.sharedMesh == null || glow.bones == null)
            {
                Plugin.Detail("Thogn has no staff light to kindle.");
                return;
            }

            Transform hand = null;
            int Weighted = -1;
            Vector3 FingerTips = Vector3.zero;
            int Moved = 0;
            int Bones = glow.bones.Length;

            for (int i = 0; i < Bones; i++)
            {
                if (glow.bones[i] != null && glow.bones[i].name == "r.hand")
                {
                    hand = glow.bones[i];
                    Weighted = i;
                    break;
                }
            }
            if (hand == null)
            {
                return;
            }

            var All = glow.sharedMesh.vertices;
            var Weights = glow.sharedMesh.boneWeights;
            // Averages the staff vertices whose strongest weight is on r.hand; the average is in
            // mesh space and is mapped to the world through this creature's transform.
            for (int i = 0; i < All.Length && i < Weights.Length; i++)
            {
                if (Weights[i].boneIndex0 == Weighted)
                {
                    FingerTips += All[i];
                    Moved++;
                }
            }
            if (Moved == 0)
            {
                return;
            }

            var kindled = new GameObject(ThognBind.Tag + "Lamp");
            // Parented to the hand bone so the light follows the hand as it animates.
            kindled.transform.SetParent(hand, false);
            kindled.transform.position = transform.TransformPoint(FingerTips / Moved);

            var lamp = FxCalm.Calm(kindled.AddComponent<Light>());
            lamp.type = LightType.Point;
            lamp.color = Rune;
            // Range scales with body size, e.g. a scale of 1.5 gives 10.5 m.
            lamp.range = 7 * transform.localScale.x;
            lamp.intensity = 1.6f;
            lamp.shadows = LightShadows.None;
            _lamp = lamp;

            // If the hush came before the lamp was made, the pale look is applied now.
            if (_hush)
                Pale();
        }

        // ---- The hush ----------------------------------------------------------

        private static readonly Color Rune = new Color(0.45f, 0.8f, 1f, 1f);

        private static readonly Color Hushed = new Color(0.92f, 0.95f, 1f, 1f);

        internal void Hush()
        {
            // The hush applies once; later calls change nothing.
            if (_hush)
                return;

            _hush = true;
            Pale();
        }

        // A paler, wider, brighter lamp, and a glowing staff tip.
        private void Pale()
        {
            // Range grows to 11 times the body scale, e.g. 16.5 m at scale 1.5.
            if (_lamp != null)
            {
                _lamp.color = Hushed;
                _lamp.range = 11f * transform.localScale.x;
                _lamp.intensity = 2.4f;
            }

            var Tips = transform.Find(ThognBind.Tag + GlowPart);
            var TipGlows = Tips != null ? Tips.GetComponent<Renderer>() : null;
            if (TipGlows == null)
                return;

            // Emission is enabled only on materials that have an _EmissionColor property; values
            // above 1 make the tip glow brighter than white.
            foreach (var look in OwnedLooks.On(gameObject).Own(TipGlows))
            {
                if (look == null || !look.HasProperty("_EmissionColor"))
                    continue;
                look.EnableKeyword("_EMISSION");
                look.SetColor("_EmissionColor", new Color(2.6f, 2.8f, 3.2f, 1));
            }
        }

        private void Update()
        {
            // The finally block records the time spent even when the method returns early.
            long W = Timing.Begin();
            try
            {
                if (_character == null || Time.time < _nextTidy)
                    return;
                _nextTidy = Time.time + 1.5f;
                Tidy();

                // Ownership is logged only once, after binding succeeded, and only on the machine
                // that owns the network object.
                if (_said || !_bound)
                    return;

                var view = GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || !view.IsOwner())
                    return;
                _said = true;
                Plugin.Detail("Thogn the Unanswering is standing here and this machine owns him.");
            }
            finally
            {
                Timing.Add(UpdateTiming, W);
            }
        }

        // ---- The tidying -------------------------------------------------------
        //
        // Any renderer that is not part of the rebound body, not one of ours by
        // name, and not on a ward is the Dverger mage showing through, and is hidden.
        private void Tidy()
        {
            // Nothing is hidden when BossFx.NoScreen() is true.
            if (BossFx.NoScreen()) return;

            var own = transform.Find("ThognBody");
            int Hidden = 0;
            // Only renderers still drawn are checked and counted, so repeated calls report just
            // the newly hidden ones and _hidden keeps the running total.
            foreach (var renderer in GetComponentsInChildren<Renderer>(true))
                if (renderer != null && !renderer.forceRenderingOff)
                    if (own == null || !renderer.transform.IsChildOf(own))
                        if (!renderer.gameObject.name.StartsWith(ThognBind.Tag, StringComparison.Ordinal) &&
                            renderer.GetComponentInParent<ThognWard>() == null)
                        {
                            renderer.forceRenderingOff = true;
                            Hidden++;
                        }

            if (Hidden > 0)
            {
                _hidden += Hidden;
                Plugin.Detail("Thogn: hid " + Hidden + " more of the Dverger mage's own parts, " + _hidden + " in all.");
            }
        }

        private const string GlowPart = "GlowGrowth";

        private Character _character;
        private float _nextTidy;
        private int _hidden;
        private bool _bound;
        private bool _tried;
        private bool _said;
        /// <summary>
        /// Stays null until Lamp finds the staff and the hand bone, and Pale skips the light while
        /// it is null.
        /// </summary>
        private Light _lamp;

        // Set once Thogn's hush has happened
        private bool _hush;

        private static readonly int UpdateTiming =
            Timing.Part("ThognLife.Update, every one of them");
    }
}
