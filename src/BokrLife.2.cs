using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Gives Bokr his own body and finishes putting him together.
    ///
    /// He is built on a berserker's rig; the body underneath is hidden, while his own body,
    /// his own looks and the gear he carries stay shown.
    /// </summary>
    internal sealed class BokrLife : MonoBehaviour
    {
        /// <summary>
        /// Field names read by reflection; any that cannot be found is dropped in Learn rather than
        /// failing the lookup.
        /// </summary>
        private static readonly string[] Attachments = { "m_rightHand", "m_leftHand", "m_helmet", "m_backShield", "m_backMelee", "m_backTwohandedMelee", "m_backBow", "m_backTool", "m_backAtgeir" };
        private static HarmonyLib.AccessTools.FieldRef<VisEquipment, Transform>[] _hands;

        /// <summary>
        /// How often the berserker's own parts are looked at again, since they can be
        /// switched back on.
        /// </summary>
        private const float Sweep = 1.5f;

        /// <summary>
        /// One timing slot shared by every BokrLife, so the figure is the sum across all of them.
        /// </summary>
        private static readonly int UpdateTiming = Timing.Part("BokrLife.Update, every one of them");

        private Character _character;
        private float _nextSweep;
        private int _hidden;
        private bool _bound;
        private bool _tried;

        // The war-paint materials are brightened through their emission colour.
        private int _lit;
        /// <summary>
        /// Highest stage asked for so far; _lit is the stage actually shown, and the gap between
        /// them is applied once the materials exist.
        /// </summary>
        private int _wanted;
        private Light _glow;
        private Color[] _calm;
        private Material[] _mine;

        private void Awake()
        {
            _character = GetComponent<Character>();

            if (_character != null) _character.m_name = Loc.Token("bokr_name");

            // He is held at exactly the size the setting asks for.
            float want = Bokr.BodyScale;
            // Compared with a small tolerance so float noise does not trigger a rescale; a scale
            // of 1.2 against a setting of 1.2004 is left alone.
            if (Mathf.Abs(transform.localScale.x - want) > 0.001f)
            {
                Plugin.Detail($"Bokr stood up at {transform.localScale.x.ToString("0.000")} but the setting asks for {want.ToString("0.000")}, so it is set here where nothing can undo it.");
                transform.localScale = Vector3.one * want;
            }

            // Here _bound is still false, so MosskinOn_ renderers are hidden too; they come back
            // on in the Tidy after binding.
            Tidy();
        }

        /// <summary>
        /// Binds once every Awake has run, so both skeletons exist by then.
        /// </summary>
        private void Start() { Bind(); }

        private void Bind()
        {
            // _tried makes this a single attempt: a failed bind is not retried on later frames.
            if (_bound || _tried) return;
            _tried = true;

            var own = transform.Find("BokrBody");
            if (own == null)
            {
                Plugin.Log.LogWarning("Bokr has no BokrBody to rebind, so the berserker underneath would show. Its own parts are hidden instead and he will look like nothing at all. Nothing else is affected.");
                return;
            }

            string line = "";
            try { _bound = BokrBind.Retarget(gameObject, own.gameObject, out line); }
            catch (Exception e) { _bound = false; Plugin.Log.LogWarning("Bokr could not borrow the berserker's skeleton because it threw: " + e.GetType().Name + " " + e.Message + ". He keeps his own rig and will look stiff. Nothing else is affected."); return; }
            if (!_bound) { Plugin.Log.LogWarning("Bokr could not borrow the berserker's skeleton (" + line + "), so he keeps his own rig and will stand stiff while he moves."); return; }

            // The berserker's own body is hidden now, and Animator.AlwaysAnimate is the one
            // culling mode that keeps going with a renderer off.
            int told = 0;
            // Includes inactive children; animators already set to AlwaysAnimate are skipped and
            // not counted.
            foreach (Animator a in GetComponentsInChildren<Animator>(true))
            {
                if (a == null || a.cullingMode == AnimatorCullingMode.AlwaysAnimate) continue;
                a.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                told++;
            }

            Plugin.Log.LogInfo("Bokr wears the berserker's own skeleton now: " + line + ". Told " + told + " animator(s) to keep animating with the berserker's own body hidden.");

            // Kindle must come after a successful bind, so Blaze can only light materials once the
            // retarget has taken.
            Kindle();

            Tidy();

            // Whatever asked for the fire while the parts did not exist yet.
            if (_wanted > _lit) Blaze(_wanted);
        }

        /// <summary>
        /// Gathers the materials of his own looks that can glow, and sets up his light, unlit.
        /// </summary>
        private void Kindle()
        {
            var own = new List<Material>();
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || !r.gameObject.name.StartsWith("MosskinOn_", StringComparison.Ordinal)) continue;
                foreach (Material m in OwnedLooks.On(gameObject).Own(r))
                    if (m != null && m.HasProperty("_EmissionColor")) own.Add(m);
            }
            _mine = own.ToArray();
            _calm = new Color[_mine.Length];
            for (int i = 0; i < _mine.Length; i++) _calm[i] = _mine[i].GetColor("_EmissionColor");

            var at = Bone("Spine2");
            var go = new GameObject("MosskinOn_Glow");
            go.transform.SetParent(at != null ? at : transform, false);
            // Placed in world space after parenting, so the offset of 2.5 up and 0.9 forward
            // follows his scale and facing at this moment.
            go.transform.position = transform.TransformPoint(new Vector3(0f, 2.5f, 0.9f));
            var light = FxCalm.Calm(go.AddComponent<Light>());
            light.type = LightType.Point;
            light.color = new Color(1f, 0.5f, 0.16f, 1f);
            light.range = 6f * transform.localScale.x;
            light.intensity = 0f;
            light.shadows = LightShadows.None;
            _glow = light;
        }

        /// <summary>The bone by name, outside his own body: both carry the same bone names.</summary>
        private Transform Bone(string name)
        {
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
            {
                // The first match in hierarchy order outside BokrBody is returned; null when the
                // berserker has no such bone.
                if (t != null && t.name == name && !IsOurs(t)) return t;
            }
            return null;
        }

        /// <summary>Whether the transform is one of his own parts rather than the berserker's.</summary>
        private bool IsOurs(Transform one)
        {
            var own = transform.Find("BokrBody");
            return own != null && one.IsChildOf(own);
        }

        /// <summary>
        /// Lights the war-paint up by the amount he has called for. Held back until the
        /// parts have been gathered; the stage asked for is remembered meanwhile.
        /// </summary>
        internal void Blaze(int stage)
        {
            _wanted = Mathf.Max(_wanted, stage);
            // Stages never go down: a call at or below the shown stage changes nothing. Before
            // Kindle, only _wanted is recorded.
            if (_mine == null || stage <= _lit) return;
            _lit = stage;

            // Stages 1 and 2 share one look; at 3 and above the emission is 3.2 times its calm
            // colour, from the stored original, so repeat calls do not compound.
            float factor = stage >= 3 ? 3.2f : 1.7f;
            for (int i = 0; i < _mine.Length; i++)
            {
                if (_mine[i] == null) continue;
                _mine[i].EnableKeyword("_EMISSION");
                _mine[i].SetColor("_EmissionColor", _calm[i] * factor);
            }

            if (_glow != null)
            {
                _glow.intensity = stage >= 3 ? 3.2f : 1.4f;
                // Range scales with his size: at a scale of 1.5, stage 3 reaches 16.5.
                _glow.range = (stage >= 3 ? 11f : 7f) * transform.localScale.x;
            }
            Plugin.Detail("Bokr's pages burn " + (stage >= 3 ? "bright" : "brighter") + " now, at stage " + stage + ".");
        }

        // ---------------------------------------------------------------- carried gear

        /// <summary>
        /// The field refs for the attachment points, fetched once. A field that cannot be
        /// found is skipped.
        /// </summary>
        private static void Learn()
        {
            // _hands is static, so the lookup runs once for all instances; an empty array is kept
            // as well and not retried.
            if (_hands != null) return;

            var list = new List<AccessTools.FieldRef<VisEquipment, Transform>>();
            for (int i = 0; i < Attachments.Length; i++)
            {
                var f = SafeAccess.FieldRef<VisEquipment, Transform>(Attachments[i]);
                if (f != null) list.Add(f);
            }

            _hands = list.ToArray();
        }

        /// <summary>
        /// What he is carrying in his hands, on his head and on his back, so his gear
        /// is not swept up as the berserker's.
        /// </summary>
        private List<Transform> Carrying()
        {
            var list = new List<Transform>();
            var ve = GetComponent<VisEquipment>();
            if (ve == null) return list;
            Learn();
            for (int i = 0; i < _hands.Length; i++)
            {
                Transform t = _hands[i](ve);
                if (t != null) list.Add(t);
            }

            return list;
        }

        /// <summary>
        /// Everything on him switched off except what belongs to him or is his gear. Run
        /// at wake, after binding and again on a timer, since parts can be switched back on.
        /// </summary>
        private void Tidy()
        {
            if (BossFx.NoScreen()) return;

            var own = transform.Find("BokrBody");
            var carried = Carrying();
            int hidden = 0;

            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;

                // His own looks are kept only once bound; before that they are hidden with the
                // berserker's parts.
                bool keep = (own != null && r.transform.IsChildOf(own))
                    || (_bound && r.gameObject.name.StartsWith("MosskinOn_", StringComparison.Ordinal));

                bool gear = false;
                for (int g = 0; g < carried.Count && !keep; g++)
                {
                    // The attachment transform itself is not counted as gear, only what hangs
                    // beneath it.
                    if (carried[g] == null || r.transform == carried[g]) continue;
                    if (r.transform.IsChildOf(carried[g])) { gear = true; break; }
                }

                if (keep || gear)
                {
                    // Kept renderers are switched back on each sweep, so anything that turned them
                    // off is undone within one Sweep interval.
                    if (r.forceRenderingOff) r.forceRenderingOff = false;
                    continue;
                }

                if (!r.forceRenderingOff)
                {
                    r.forceRenderingOff = true;
                    hidden++;
                }
            }

            if (hidden > 0)
            {
                _hidden += hidden;
                Plugin.Detail("Bokr: hid " + hidden + " more of the berserker's own parts, " + _hidden + " in all.");
            }
        }

        private void Update()
        {
            long guard = Timing.Begin();
            try
            {
                // Tidy runs at most once per Sweep seconds; the timing is still recorded on the
                // early return because of the finally.
                if (Time.time < _nextSweep) return;
                _nextSweep = Time.time + Sweep;
                Tidy();
            }
            finally { Timing.Add(UpdateTiming, guard); }
        }
    }
}
