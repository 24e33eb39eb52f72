/*
 * Keeps one Auðúlfr character's body, name, light and shared state in step with its configured
 * look. Awake names and scales him and adds him to a static list of live instances. Start marks
 * the networked object as groomed, tries once to put his own model on the player rig, and adds a
 * point light. Update repeats the scaling, grooming and hiding of rig parts every 1.5 seconds, and
 * LateUpdate scales held items as they appear. Only the machine that owns the object writes the
 * groomed flag.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
namespace CysaRa.Content
{
    internal sealed class AudulfrLife : MonoBehaviour
    {
        /// <summary>
        /// Networked flag, set once grooming succeeds, so every machine skips grooming the same
        /// object again.
        /// </summary>
        internal const string GroomedKey = "MP_AudulfrGroomed";

        private const float TidyEvery = 1.5f;

        private Character _character;
        private ZNetView _view;
        private float _nextTidy;
        private bool _tried;
        private bool _bound;
        private bool _said;
        private Light _lamp;
        private VisEquipment _vis;
        private GameObject _right;
        private GameObject _left;

        /// <summary>
        /// Each instance adds itself in Awake and removes itself in OnDestroy, so the list holds
        /// only live components.
        /// </summary>
        internal static readonly System.Collections.Generic.List<AudulfrLife> Living = new();

        /// <summary>
        /// LateUpdate tests these for null before calling them, so if one is null the matching
        /// hand's items are simply not rescaled.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, UnityEngine.GameObject> RightShown =
            SafeAccess.FieldRef<VisEquipment, UnityEngine.GameObject>("m_rightItemInstance");

        private static readonly AccessTools.FieldRef<VisEquipment, UnityEngine.GameObject> LeftShown =
            SafeAccess.FieldRef<VisEquipment, UnityEngine.GameObject>("m_leftItemInstance");

        internal bool Bound => _bound;

        internal bool Groomed
        {
            get
            {
                // A missing or invalid view reads as not groomed instead of throwing.
                ZDO zdo = _view != null && _view.IsValid() ? _view.GetZDO() : null;
                return zdo != null && zdo.GetBool(GroomedKey, false);
            }
        }

        #region lifecycle
        private void Awake()
        {
            _character = GetComponent<Character>();
            _view = GetComponent<ZNetView>();
            _vis = GetComponent<VisEquipment>();

            if(_character != null)
                _character.m_name = Loc.Token("audulfr_name");

            Size();
            Living.Add(this);
        }

        private void LateUpdate()
        {
            if(_vis == null) return;

            // The returned instance is kept so the next frame can tell whether the held item
            // changed.
            _right = Held(RightShown != null ? RightShown(_vis) : null, _right);
            _left = Held(LeftShown != null ? LeftShown(_vis) : null, _left);
        }

        private UnityEngine.GameObject Held(UnityEngine.GameObject shown, UnityEngine.GameObject had)
        {
            // Each new held instance that does not already inherit the body scale is scaled once,
            // when it first appears, so it matches the body scale. Comparing with the last instance
            // stops it being scaled again every frame.
            if(shown == null) return shown;
            if(shown == had) return shown;

            // A child already inherits the body scale and would be scaled twice. Example: at body
            // scale 1.3, a detached sword at scale 1 becomes 1.3.
            if(!shown.transform.IsChildOf(transform))
                shown.transform.localScale *= transform.localScale.x;
            return shown;
        }

        private void OnDestroy()
        {
            Living.Remove(this);
        }

        private void Start()
        {
            Groom();
            Bind();
            Glow();
        }

        private void Groom()
        {
            // Only the owner writes to the object's data.
            if(_view == null || !_view.IsValid() || !_view.IsOwner()) return;

            ZDO zdo = _view.GetZDO();
            if(zdo == null || zdo.GetBool(GroomedKey, false)) return;

            // The flag is set only when grooming reports success, so a failed try is repeated on
            // the next Update tick.
            if(AudulfrLook.Groom(zdo)) zdo.Set(GroomedKey, true);
        }

        private void Bind()
        {
            // Bind is called only from Start, so if the look is not Ready then, no later attempt
            // is made.
            if(_tried || !AudulfrLook.Ready) return;
            _tried = true;

            _bound = AudulfrLook.Wear(gameObject, out string why);

            if(_bound)
            {
                int awake = 0;
                foreach(UnityEngine.Animator animator in GetComponentsInChildren<UnityEngine.Animator>(true))
                {
                    // Animators are switched to keep animating when off-screen; the count covers
                    // only the ones this step changed.
                    if(animator == null || animator.cullingMode == UnityEngine.AnimatorCullingMode.AlwaysAnimate) continue;
                    animator.cullingMode = UnityEngine.AnimatorCullingMode.AlwaysAnimate;
                    awake++;
                }

                Plugin.Log.LogInfo("Auðúlfr wears his own body on the player rig now: " + why +
                    ", " + awake + " animator(s) kept awake.");
                Tidy();
            }
            else
                Plugin.Log.LogWarning("Auðúlfr has a model in his bundle but could not wear it (" + why +
                    "), so he keeps his tinted stand-in look. Nothing else is affected.");
        }

        private void Glow()
        {
            // Skipped when there is no screen, and never adds a second lamp.
            if(BossFx.NoScreen() || _lamp != null) return;

            GameObject host = new GameObject("AudulfrOn_Lamp");
            host.transform.SetParent(transform, false);
            host.transform.localPosition = new Vector3(0f, 1.6f, 0.4f);

            Light lamp = FxCalm.Calm(host.AddComponent<Light>());
            lamp.type = LightType.Point;
            lamp.color = AudulfrLook.Lamp;
            // Example: scale 1.3 gives range 5.2, and any scale up to 1 gives 4.
            lamp.range = 4f * Mathf.Max(1f, transform.localScale.x);
            lamp.intensity = 0.7f;
            lamp.shadows = LightShadows.None;
            _lamp = lamp;
        }

        internal void Brighten(int stage)
        {
            if(_lamp == null) return;
            // Stage 3 or higher gives 1.1, stage 2 gives 0.9, and anything lower returns to the
            // starting 0.7.
            _lamp.intensity = stage >= 3 ? 1.1f : stage >= 2 ? 0.9f : 0.7f;
        }

        private void Tidy()
        {
            if(!_bound || BossFx.NoScreen()) return;

            // Repeating this each tick hides rig parts that show up after binding; only new hides
            // are counted.
            int hidden = AudulfrLook.Hide(gameObject);
            if(hidden > 0)
                Plugin.Detail("Auðúlfr: hid " + hidden + " more of the player body's own parts under his own model.");
        }

        private void Update()
        {
            long begin = Timing.Begin();
            try
            {
                // Returning here still runs the finally block, so skipped frames are timed too.
                if(_character == null || Time.time < _nextTidy) return;
                _nextTidy = Time.time + TidyEvery;

                Size();
                Groom();
                Tidy();

                // The ownership message is logged at most once per instance.
                if(_said || _view == null || !_view.IsValid() || !_view.IsOwner()) return;
                _said = true;
                Plugin.Detail("Auðúlfr the Gold-Road King is standing here and this machine owns him.");
            }
            finally { Timing.Add(UpdateTiming, begin); }
        }

        private static readonly int UpdateTiming = Timing.Part("AudulfrLife.Update, every one of them");

        private void Size()
        {
            float scale = Audulfr.BodyScale;
            // The 0.001 tolerance avoids rewriting the scale on every tick. Only x is compared,
            // and any change sets a uniform scale.
            if(Mathf.Abs(transform.localScale.x - scale) > 0.001f)
                transform.localScale = Vector3.one * scale;
        }
        #endregion
    }
}
