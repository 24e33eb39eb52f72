/*
 * Gives Bokr's living body his name, his configured scale and his own looks, and keeps them in
 * place for the whole fight. Awake sets the name and scale and runs a first Tidy. Start calls Bind
 * once, which retargets the BokrBody model onto the skeleton, keeps animators running, gathers his
 * glowing materials and adds a light through Kindle, then tidies again. Update repeats Tidy every
 * Sweep seconds so parts that appear later are hidden too. Blaze can be called at any time: a
 * stage asked for before Kindle is stored in _wanted and applied once Bind finishes.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Takes Bokr's looks on, and keeps them as his fight burns.
    ///
    /// The body he is caught in is the berserker unit's own. His own model is
    /// bound to the berserker's skeleton, the berserker's parts are hidden and
    /// kept hidden, and his glowing parts brighten with each stage of the fight.
    /// </summary>
    internal sealed class BokrLife : MonoBehaviour
    {
        // The VisEquipment fields that hold what he carries; a field this
        // release lacks is skipped.
        private static readonly string[] Attachments =
        {
            "m_rightHand", "m_leftHand", "m_helmet", "m_backShield", "m_backMelee",
            "m_backTwohandedMelee", "m_backBow", "m_backTool", "m_backAtgeir"
        };

        /// <summary>
        /// Shared by every instance and filled once by Learn, holding only the field accessors that
        /// resolved.
        /// </summary>
        private static AccessTools.FieldRef<VisEquipment, Transform>[] _hands;

        /// <summary>
        /// Seconds between Tidy passes in Update.
        /// </summary>
        private const float Sweep = 1.5f;

        private Character _character;
        private float _nextSweep;
        private int _hidden;
        private bool _bound;
        private bool _tried;
        /// <summary>
        /// _lit is the highest stage already applied; _wanted is the highest stage asked for, even
        /// before there were materials to light.
        /// </summary>
        private int _lit;
        private int _wanted;
        private Light _glow;
        /// <summary>
        /// _calm[i] is _mine[i]'s emission colour as it was at Kindle, so each stage scales the
        /// starting colour instead of compounding on the last one.
        /// </summary>
        private Color[] _calm;
        private Material[] _mine;

        private void Awake()
        {
            _character = GetComponent<Character>();
            if (_character != null) _character.m_name = Loc.Token("bokr_name");
            float want = Bokr.BodyScale;
            // Only the x axis is compared, with a 0.001 tolerance, and all three axes are then set
            // to the same value.
            if (Mathf.Abs(transform.localScale.x - want) > 0.001f)
            {
                Plugin.Detail("Bokr stood up at " + transform.localScale.x.ToString("0.000") + " but the setting asks for " + want.ToString("0.000") + ", so it is set here where nothing can undo it.");
                transform.localScale = Vector3.one * want;
            }
            Tidy();
        }

        private void Start()
        {
            Bind();
        }

        private void Bind()
        {
            // _tried is set before anything can fail, so a failed bind is never retried and Bind
            // runs at most once per component.
            if (_bound || _tried) return;
            _tried = true;

            Transform body = transform.Find("BokrBody");
            if (body == null)
            {
                Plugin.Log.LogWarning("Bokr has no BokrBody to rebind, so the berserker underneath would show. Its own parts are hidden instead and he will look like nothing at all. Nothing else is affected.");
                return;
            }

            string how;
            try
            {
                _bound = BokrBind.Retarget(gameObject, body.gameObject, out how);
            }
            catch (System.Exception e)
            {
                _bound = false;
                Plugin.Log.LogWarning("Bokr could not borrow the berserker's skeleton because it threw: " + e.GetType().Name + " " + e.Message + ". He keeps his own rig and will look stiff. Nothing else is affected.");
                return;
            }

            if (!_bound)
            {
                Plugin.Log.LogWarning("Bokr could not borrow the berserker's skeleton (" + how + "), so he keeps his own rig and will stand stiff while he moves.");
                return;
            }

            // With the berserker's renderers hidden an animator could be culled,
            // so every one keeps animating.
            int told = 0;
            foreach (Animator animator in GetComponentsInChildren<Animator>(true))
            {
                if (animator == null) continue;
                if (animator.cullingMode == AnimatorCullingMode.AlwaysAnimate) continue;
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                told++;
            }
            Plugin.Log.LogInfo("Bokr wears the berserker's own skeleton now: " + how + ". Told " + told + " animator(s) to keep animating with the berserker's own body hidden.");

            Kindle();
            Tidy();
            // A Blaze(3) that came before Kindle left _wanted at 3 and _lit at 0 because _mine was
            // still null, so it is applied here.
            if (_wanted > _lit) Blaze(_wanted);
        }

        private void Kindle()
        {
            var mine = new List<Material>();
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null) continue;
                if (!renderer.gameObject.name.StartsWith("MosskinOn_", System.StringComparison.Ordinal)) continue;
                foreach (Material material in OwnedLooks.On(gameObject).Own(renderer))
                {
                    if (material == null) continue;
                    // Only materials with an _EmissionColor property can be brightened by Blaze.
                    if (!material.HasProperty("_EmissionColor")) continue;
                    mine.Add(material);
                }
            }
            _mine = mine.ToArray();
            _calm = new Color[_mine.Length];
            for (int i = 0; i < _mine.Length; i++) _calm[i] = _mine[i].GetColor("_EmissionColor");

            Transform chest = Bone("Spine2");
            GameObject bulb = new GameObject("MosskinOn_Glow");
            // Parented without keeping its world position, then placed 2.5 up and 0.9 forward in
            // Bokr's own space, so the offset grows with his scale.
            bulb.transform.SetParent(chest != null ? chest : transform, false);
            bulb.transform.position = transform.TransformPoint(new Vector3(0f, 2.5f, 0.9f));
            Light light = FxCalm.Calm(bulb.AddComponent<Light>());
            light.type = LightType.Point;
            light.color = new Color(1f, 0.50f, 0.16f);
            // The range follows his scale: at a scale of 1.5 it is 9.
            light.range = 6f * transform.localScale.x;
            light.intensity = 0f;
            light.shadows = LightShadows.None;
            _glow = light;
        }

        /// <summary>
        /// Returns the first transform with exactly this name that is not inside BokrBody, so the
        /// chest is found on the skeleton he moves with, not on his model's copy. Returns null if
        /// there is none.
        /// </summary>
        private Transform Bone(string name)
        {
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
            {
                if (t == null || t.name != name || IsOurs(t)) continue;
                return t;
            }
            return null;
        }

        private bool IsOurs(Transform one)
        {
            Transform berserker = transform.Find("BokrBody");
            return berserker != null && one.IsChildOf(berserker);
        }

        /// <summary>
        /// Stages only go up: a stage at or below _lit changes nothing, so the glow never dims.
        /// </summary>
        internal void Blaze(int stage)
        {
            _wanted = Mathf.Max(_wanted, stage);
            if (_mine == null || stage <= _lit) return;
            _lit = stage;
            // Stages 1 and 2 multiply emission by 1.7 and give the light 1.4 intensity over 7
            // times his scale; stage 3 and above give 3.2, 3.2 and 11 times his scale.
            float power = stage >= 3 ? 3.2f : 1.7f;
            for (int i = 0; i < _mine.Length; i++)
            {
                if (_mine[i] == null) continue;
                _mine[i].EnableKeyword("_EMISSION");
                _mine[i].SetColor("_EmissionColor", _calm[i] * power);
            }
            if (_glow != null)
            {
                _glow.intensity = stage >= 3 ? 3.2f : 1.4f;
                _glow.range = (stage >= 3 ? 11f : 7f) * transform.localScale.x;
            }
            Plugin.Detail("Bokr's pages burn " + (stage >= 3 ? "bright" : "brighter") + " now, at stage " + stage + ".");
        }

        private static void Learn()
        {
            // The accessors are looked up on the first call and reused afterwards.
            if (_hands != null) return;
            var found = new List<AccessTools.FieldRef<VisEquipment, Transform>>();
            for (int i = 0; i < Attachments.Length; i++)
            {
                AccessTools.FieldRef<VisEquipment, Transform> one = SafeAccess.FieldRef<VisEquipment, Transform>(Attachments[i]);
                if (one != null) found.Add(one);
            }
            _hands = found.ToArray();
        }

        private List<Transform> Carrying()
        {
            var carried = new List<Transform>();
            VisEquipment visual = GetComponent<VisEquipment>();
            if (visual == null) return carried;
            Learn();
            for (int i = 0; i < _hands.Length; i++)
            {
                Transform attachment = _hands[i](visual);
                if (attachment != null) carried.Add(attachment);
            }
            return carried;
        }

        private void Tidy()
        {
            // While BossFx.NoScreen() is true, no renderer is shown or hidden.
            if (BossFx.NoScreen()) return;
            Transform berserker = transform.Find("BokrBody");
            var equipped = Carrying();

            int just = 0;
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null) continue;
                // Kept are his own model's renderers, his MosskinOn_ parts once bound, and
                // anything held below an equipment attachment.
                bool keep = (berserker != null && renderer.transform.IsChildOf(berserker))
                    || (_bound && renderer.gameObject.name.StartsWith("MosskinOn_", System.StringComparison.Ordinal));
                if (!keep)
                {
                    for (int i = 0; i < equipped.Count; i++)
                    {
                        // The attachment transform itself is skipped, so only what hangs beneath
                        // it is kept.
                        if (equipped[i] == null || renderer.transform == equipped[i]) continue;
                        if (renderer.transform.IsChildOf(equipped[i])) { keep = true; break; }
                    }
                }
                if (keep)
                {
                    // This turns back on renderers that were hidden earlier. In Awake _bound is
                    // still false, so MosskinOn_ parts outside BokrBody are hidden then and shown
                    // again by the first Tidy after binding.
                    if (renderer.forceRenderingOff) renderer.forceRenderingOff = false;
                    continue;
                }
                // Renderers that are already off are not counted, so _hidden counts only what
                // these sweeps turned off.
                if (renderer.forceRenderingOff) continue;
                renderer.forceRenderingOff = true;
                just++;
            }
            if (just > 0)
            {
                _hidden += just;
                Plugin.Detail("Bokr: hid " + just + " more of the berserker's own parts, " + _hidden + " in all.");
            }
        }

        private static readonly int UpdateTiming = Timing.Part("BokrLife.Update, every one of them");

        private void Update()
        {
            long started = Timing.Begin();
            try
            {
                // The sweep runs once every Sweep seconds rather than every
                // frame.
                if (Time.time < _nextSweep) return;
                _nextSweep = Time.time + Sweep;
                Tidy();
            }
            finally
            {
                // Recorded in finally, so frames that return early before a sweep are timed too.
                Timing.Add(UpdateTiming, started);
            }
        }
    }
}
