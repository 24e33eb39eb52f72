/*
 * Keeps the creature Ulfarr looking right on top of a Fenring body. Awake names the character,
 * forces the configured body scale and hides every mesh outside the "UlfarrBody" child. Start
 * makes one binding attempt through UlfarrBind.Retarget. On success, that attempt shows the
 * tag-prefixed parts again, keeps animators running off-screen, and adds frost glow and an eye
 * light. Chill scales that glow by a stage from 1 to 3. Update repeats the hiding every 1.5
 * seconds, because hidden renderers can come back.
 */
using System;
using UnityEngine;


namespace CysaRa.Content
{
    // Holds Ulfarr the Unfed's body together: his scale, his borrowed skeleton, his frost
    // and eyes, and the Fenring's own parts kept hidden.
    sealed class UlfarrLife : MonoBehaviour
    {
        void Awake()
        {
            _character = GetComponent<Character>();
            if (_character != null) _character.m_name = Loc.Token("ulfarr_name");

            float asked = Ulfarr.BodyScale;
            // The 0.001 tolerance keeps tiny float differences from triggering a log and a reset.
            if (Mathf.Abs(transform.localScale.x - asked) > 0.001f)
            {
                Plugin.Detail("Ulfarr stood up at " + transform.localScale.x.ToString("0.000") +
                    " but the setting asks for " + asked.ToString("0.000") + ", so it is set here where nothing can undo it.");
                transform.localScale = Vector3.one * asked;
            }
            // At this point _bound is still false, so Tidy also hides Ulfarr's own tag-prefixed
            // parts until binding succeeds.
            Tidy();
        }

        void Start()
        {
            Bind();
        }

        void Bind()
        {
            // _tried makes this a single attempt; after any failure, later calls return at once
            // and leave the rig as it is.
            if (_bound || _tried) return;
            _tried = true;

            var body = transform.Find("UlfarrBody");
            if (body == null)
            {
                Plugin.Log.LogWarning("Ulfarr has no UlfarrBody to rebind, so the Fenring underneath would show. " +
                    "Its own parts are hidden instead and he will look like nothing at all. Nothing else is affected.");
                return;
            }

            string note = "";
            // Retarget reports through note in both outcomes, and each log below uses it.
            try { _bound = UlfarrBind.Retarget(gameObject, body.gameObject, out note); }
            catch (Exception e)
            {
                _bound = false;
                Plugin.Log.LogWarning("Ulfarr could not borrow the Fenring's skeleton because it threw: " +
                    e.GetType().Name + " " + e.Message + ". He keeps his own rig and will look stiff. Nothing else is affected.");
                return;
            }
            if (!_bound)
            {
                Plugin.Log.LogWarning("Ulfarr could not borrow the Fenring's skeleton (" + note +
                    "), so he keeps his own rig and will stand stiff while he moves.");
                return;
            }

            Plugin.Log.LogInfo("Ulfarr wears the Fenring's own skeleton now: " + note);

            // Tag-prefixed parts hidden by Tidy before binding are his own, so they are drawn again.
            foreach (var r in GetComponentsInChildren<Renderer>(true))
                if (r != null && r.forceRenderingOff && (r is MeshRenderer || r is SkinnedMeshRenderer) &&
                    !r.transform.IsChildOf(body) && r.gameObject.name.StartsWith(UlfarrBind.Tag, StringComparison.Ordinal))
                    r.forceRenderingOff = false;

            // He animates with the Fenring's body hidden, so the animators must not be
            // culled while that body is out of view.
            int kept = 0;
            foreach (var an in GetComponentsInChildren<Animator>(true))
            {
                if (an == null || an.cullingMode == AnimatorCullingMode.AlwaysAnimate) continue;
                an.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                kept++;
            }
            Plugin.Detail("Ulfarr told " + kept + " animator(s) to keep animating with the Fenring's own body hidden.");

            Kindle();
            // With _bound now true, Tidy skips the tag-prefixed parts shown above and hides only
            // anything new.
            Tidy();
        }

        // The frost is a growth over his own limbs and head, which were rebound to him
        // just now, so it follows how he moves.
        void Kindle()
        {
            var hoar = transform.Find(UlfarrBind.Tag + FrostPart);
            var growth = hoar != null ? hoar.GetComponent<SkinnedMeshRenderer>() : null;
            if (growth == null || growth.bones == null)
            {
                Plugin.Detail("Ulfarr has no frost to light.");
                return;
            }

            Transform head = null;
            foreach (var bone in growth.bones)
                if (bone != null && bone.name == "Head") { head = bone; break; }

            // The materials returned by OwnedLooks are the ones Chill later changes.
            _frost = OwnedLooks.On(gameObject).Own(growth);
            // _glow records each material's starting emission, so every Chill multiplies from that
            // base and never compounds. Materials without _EmissionColor get black.
            _glow = new Color[_frost.Length];
            for (int i = 0; i < _frost.Length; i++)
                _glow[i] = _frost[i] != null && _frost[i].HasProperty("_EmissionColor")
                    ? _frost[i].GetColor("_EmissionColor") : Color.black;

            var go = new GameObject(UlfarrBind.Tag + "Eyes");
            go.transform.SetParent(head != null ? head : transform, false);
            // The position is set in world space after parenting. At scale 2 the light sits 0.6
            // forward and 0.3 up from the head, or from the root if no "Head" bone exists.
            go.transform.position = (head != null ? head.position : transform.position) +
                transform.forward * 0.30f * transform.localScale.x + Vector3.up * 0.15f * transform.localScale.x;
            var eyes = FxCalm.Calm(go.AddComponent<Light>());
            eyes.type = LightType.Point;
            eyes.color = new Color(0.5f, 0.8f, 1f, 1f);
            eyes.range = 4f * transform.localScale.x;
            eyes.intensity = 1.2f;
            eyes.shadows = LightShadows.None;
            _eyes = eyes;
            // Applies any stage passed to Chill before the frost existed; until then Chill only
            // stored it.
            Chill(_cold);
        }

        // Three stages, 1 to 3; the higher the stage, the brighter his eyes and frost.
        internal void Chill(int stage)
        {
            // Out-of-range stages are pulled in, so 0 becomes 1 and 5 becomes 3.
            _cold = Mathf.Clamp(stage, 1, 3);
            if (_eyes != null)
            {
                // At stage 3 and scale 1, the range is 10 and the intensity is 3.8. Stage 1 gives
                // the 4 and 1.2 set in Kindle.
                _eyes.range = (4f + 3f * (_cold - 1)) * transform.localScale.x;
                _eyes.intensity = 1.2f + 1.3f * (_cold - 1);
            }
            if (_frost == null || _glow == null) return;
            // The multiplier is 1, 1.9 or 2.8 for stages 1 to 3.
            float mul = 1f + 0.9f * (_cold - 1);
            for (int i = 0; i < _frost.Length; i++)
            {
                var m = _frost[i];
                if (m == null || !m.HasProperty("_EmissionColor")) continue;
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", _glow[i] * mul);
            }
        }

        // Periodic, as well as at start, because the Fenring's own renderers can come back.
        void Tidy()
        {
            // Nothing is hidden while BossFx.NoScreen returns true.
            if (BossFx.NoScreen()) return;
            var body = transform.Find("UlfarrBody");
            int hid = 0;
            foreach (var r in GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r.forceRenderingOff) continue;
                if (!(r is MeshRenderer || r is SkinnedMeshRenderer)) continue;
                if (body != null && r.transform.IsChildOf(body)) continue;
                // Before binding, these parts are hidden too. A successful Bind shows them
                // again.
                if (_bound && r.gameObject.name.StartsWith(UlfarrBind.Tag, StringComparison.Ordinal)) continue;
                // Meshes under a particle system are left visible.
                if (r.GetComponentInParent<ParticleSystem>() != null) continue;
                r.forceRenderingOff = true;
                hid++;
            }
            if (hid > 0)
            {
                // _hidden keeps a running total across calls, used only for the log.
                _hidden += hid;
                Plugin.Detail("Ulfarr: hid " + hid + " more of the Fenring's own parts, " + _hidden + " in all.");
            }
        }

        private int _cold = 1;

        /// <summary>
        /// The label is registered once for all instances. The finally block below records the time
        /// even on early returns.
        /// </summary>
        static readonly int UpdateTiming = Timing.Part("UlfarrLife.Update, every one of them");

        void Update()
        {
            long t = Timing.Begin();
            try
            {
                // Without a Character, Update does nothing, including the periodic Tidy.
                if (_character == null || Time.time < _nextTidy) return;
                _nextTidy = Time.time + 1.5f;
                Tidy();
                // The ownership message is logged once, and only after a successful bind.
                if (_said || !_bound) return;
                var nview = GetComponent<ZNetView>();
                // Only the instance whose network view is valid and owned locally reports.
                if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
                _said = true;
                Plugin.Detail("Ulfarr the Unfed is standing here and this machine owns him.");
            }
            finally { Timing.Add(UpdateTiming, t); }
        }

        Character _character;
        float _nextTidy;
        int _hidden;
        /// <summary>
        /// _bound means Retarget succeeded, _tried means Bind has run, and _said means the
        /// ownership message has been logged.
        /// </summary>
        bool _bound, _tried, _said;

        Light _eyes;
        Color[] _glow;
        Material[] _frost;
        private const string FrostPart = "FrostGrowth";
    }

}
