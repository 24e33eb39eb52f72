using System;
using UnityEngine;

namespace CysaRa.Content
{
    // Thogn's body: the casting and standing animations run because we wear the mage's own
    // skeleton, and the donor's own parts are hidden.
    internal sealed class ThognLife : MonoBehaviour
    {
        private const string GlowPart = "GlowGrowth";

        private Character _character;
        private float _nextTidy;
        private int _hidden;

        private bool _bound;
        private bool _tried;
        private bool _said;

        // Dimmed for a boss rather than switched off, since a staff that has gone dark reads
        // as broken.
        private bool _hush;
        private Light _lamp;

        private void Awake()
        {
            _character = GetComponent<Character>();
            if (_character != null)
            {
                _character.m_name = Loc.Token("thogn_name");
            }

            // Before anything hangs off him, so everything attached later lands at the right size.
            float scale = Thogn.BodyScale;
            if (Mathf.Abs(transform.localScale.x - scale) > 0.001f)
            {
                Plugin.Detail("Thogn stood up at " + transform.localScale.x.ToString("0.000") + " but the setting asks for " + scale.ToString("0.000") + ", so it is set here where nothing can undo it.");
                transform.localScale = Vector3.one * scale;
            }

            // The prefab begins with the donor's own parts showing, so the first frames would
            // otherwise show them.
            Tidy();
        }

        private void Start()
        {
            Bind();
        }

        // The mage's own bind, with our body on the same skeleton.
        private void Bind()
        {
            if (_bound || _tried)
            {
                return;
            }
            _tried = true;

            Transform body = transform.Find("ThognBody");
            if (body == null)
            {
                Plugin.Log.LogWarning("Thogn has no ThognBody to rebind, so the Dverger mage underneath would show. His own parts are hidden instead and he will look like nothing at all. Nothing else is affected.");
                return;
            }

            // Inside a try because it is borrowed code and this is the only place a throw would
            // say who.
            string why = "";
            try
            {
                _bound = ThognBind.Retarget(gameObject, body.gameObject, out why);
            }
            catch (Exception e)
            {
                _bound = false;
                Plugin.Log.LogWarning("Thogn could not borrow the Dverger mage's skeleton because it threw: " + e.GetType().Name + " " + e.Message + ". He keeps his own rig and will look stiff. Nothing else is affected.");
                return;
            }
            if (!_bound)
            {
                Plugin.Log.LogWarning("Thogn could not borrow the Dverger mage's skeleton (" + why + "), so he keeps his own rig and will stand stiff while he moves.");
                return;
            }

            Plugin.Log.LogInfo("Thogn wears the Dverger mage's own skeleton now: " + why);

            // An animator set to cull animates only while a renderer of its own is visible, and
            // with the donor's body hidden it would stop.
            int animators = 0;
            foreach (Animator animator in GetComponentsInChildren<Animator>(true))
            {
                if (animator != null && animator.cullingMode != AnimatorCullingMode.AlwaysAnimate)
                {
                    animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                    animators++;
                }
            }
            Plugin.Detail("Thogn told " + animators + " animator(s) to keep animating with the Dverger mage's own body hidden.");

            Lamp();
            Tidy();
        }

        // A point light carried on his right hand, placed at the centre of the glow mesh's
        // vertices weighted to that hand.
        private void Lamp()
        {
            Transform glowBone = transform.Find(ThognBind.Tag + GlowPart);
            SkinnedMeshRenderer glowing = glowBone != null ? glowBone.GetComponent<SkinnedMeshRenderer>() : null;
            if (glowing == null || glowing.sharedMesh == null || glowing.bones == null)
            {
                Plugin.Detail("Thogn has no staff light to kindle.");
                return;
            }

            Transform hand = null;
            int handIndex = -1;
            for (int i = 0; i < glowing.bones.Length; i++)
            {
                if (glowing.bones[i] != null && glowing.bones[i].name == "r.hand")
                {
                    hand = glowing.bones[i];
                    handIndex = i;
                    break;
                }
            }
            if (hand == null)
            {
                return;
            }

            Vector3[] vertices = glowing.sharedMesh.vertices;
            BoneWeight[] weights = glowing.sharedMesh.boneWeights;
            Vector3 centre = Vector3.zero;
            int counted = 0;
            for (int i = 0; i < vertices.Length && i < weights.Length; i++)
            {
                if (weights[i].boneIndex0 == handIndex)
                {
                    centre += vertices[i];
                    counted++;
                }
            }
            if (counted == 0)
            {
                return;
            }

            var anchor = new GameObject(ThognBind.Tag + "Lamp");
            anchor.transform.SetParent(hand, false);
            anchor.transform.position = transform.TransformPoint(centre / counted);

            Light lamp = FxCalm.Calm(anchor.AddComponent<Light>());
            lamp.type = LightType.Point;
            lamp.color = Rune;
            lamp.range = 7f * transform.localScale.x;
            lamp.intensity = 1.6f;
            lamp.shadows = LightShadows.None;
            _lamp = lamp;

            // Hush may have arrived before the lamp was lit.
            if (_hush)
            {
                Pale();
            }
        }

        internal void Hush()
        {
            if (_hush)
            {
                return;
            }
            _hush = true;
            Pale();
        }

        private void Pale()
        {
            if (_lamp != null)
            {
                _lamp.color = Hushed;
                _lamp.range = 11f * transform.localScale.x;
                _lamp.intensity = 2.4f;
            }

            // OwnedLooks gives us a copy of the material, so no other glow of the game is touched.
            Transform glowBone = transform.Find(ThognBind.Tag + GlowPart);
            Renderer glowing = glowBone != null ? glowBone.GetComponent<Renderer>() : null;
            if (glowing == null)
            {
                return;
            }
            foreach (Material material in OwnedLooks.On(gameObject).Own(glowing))
            {
                if (material == null || !material.HasProperty("_EmissionColor"))
                {
                    continue;
                }
                material.EnableKeyword("_EMISSION");
                material.SetColor("_EmissionColor", new Color(2.6f, 2.8f, 3.2f, 1f));
            }
        }

        private static readonly Color Rune = new Color(0.45f, 0.80f, 1f, 1f);
        private static readonly Color Hushed = new Color(0.92f, 0.95f, 1f, 1f);

        // Hides every renderer that is not ours, not one of our tagged parts and not under a ward.
        private void Tidy()
        {
            if (BossFx.NoScreen())
            {
                return;
            }
            Transform ours = transform.Find("ThognBody");
            int hid = 0;
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null || renderer.forceRenderingOff)
                {
                    continue;
                }
                if (ours != null && renderer.transform.IsChildOf(ours))
                {
                    continue;
                }
                if (renderer.gameObject.name.StartsWith(ThognBind.Tag, StringComparison.Ordinal))
                {
                    continue;
                }

                // Anything under a ward is left showing.
                if (renderer.GetComponentInParent<ThognWard>() != null)
                {
                    continue;
                }

                renderer.forceRenderingOff = true;
                hid++;
            }

            if (hid > 0)
            {
                _hidden += hid;
                Plugin.Detail("Thogn: hid " + hid + " more of the Dverger mage's own parts, " + _hidden + " in all.");
            }
        }

        // Timed because every tidy walks his whole hierarchy for as long as he is up.
        private static readonly int UpdateTiming = Timing.Part("ThognLife.Update, every one of them");

        private void Update()
        {
            long t0 = Timing.Begin();
            try
            {
                if (_character == null || Time.time < _nextTidy)
                {
                    return;
                }
                _nextTidy = Time.time + 1.5f;
                Tidy();

                if (_said || !_bound)
                {
                    return;
                }
                var sync = GetComponent<ZNetView>();
                if (sync == null || !sync.IsValid() || !sync.IsOwner())
                {
                    return;
                }
                _said = true;
                Plugin.Detail("Thogn the Unanswering is standing here and this machine owns him.");
            }
            finally
            {
                Timing.Add(UpdateTiming, t0);
            }
        }
    }

    // Marks parts that Tidy leaves showing.
    internal sealed class ThognWard : MonoBehaviour
    {
    }
}
