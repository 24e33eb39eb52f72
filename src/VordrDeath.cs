using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class VordrDeath
    {
        internal static bool IsVordr(Character character)
        {
            if (character == null) { return false; }

            ZNetView view = character.GetComponent<ZNetView>();
            // Only instances with a valid network view count; the name test ignores case, so
            // clones such as MP_Vordr(Clone) pass too.
            if (view == null || !view.IsValid()) { return false; }

            return character.gameObject.name.StartsWith("MP_Vordr", System.StringComparison.OrdinalIgnoreCase);
        }

        /// He wears his own body in death too. Where that cannot be done, the
        /// abomination's body on the ragdoll is hidden instead.
        internal static void Dress(Character vordr, Ragdoll ragdoll)
        {
            if (vordr == null || ragdoll == null) { return; }

            // A VordrBody child means this ragdoll was dressed already, so a second call does
            // nothing.
            if (ragdoll.transform.Find("VordrBody") != null) { return; }

            GameObject model = Vordr.Model();

            if (model == null)
            {
                // With nothing of ours to spare, every untagged renderer on the ragdoll is hidden.
                int away = Cover(ragdoll, null);

                Plugin.Log.LogWarning(
                    "Vordr has no model to lay out in death, so his body was hidden instead (" + away + " part(s)). " +
                    "An abomination is never left behind.");

                return;
            }

            GameObject worn = Object.Instantiate(model, ragdoll.transform);
            worn.name = "VordrBody";
            worn.transform.localPosition = Vector3.zero;
            worn.transform.localRotation = Quaternion.identity;
            worn.transform.localScale    = Vector3.one;

            // The ragdoll is built on the enemy's stature. He is not his
            // abomination, so the figure that falls stands at his own size.
            ragdoll.transform.localScale = Vector3.one * Vordr.BodyScale;

            bool bound = VordrBind.Retarget(ragdoll.gameObject, worn, out string how);
            // Hiding runs after binding so the worn body exists and is spared; the count covers
            // only parts newly hidden.
            int left = Cover(ragdoll, worn.transform);

            if (bound)
            {
                Plugin.Log.LogInfo("Vordr keeps his own body in death: " + how + ", and " + left + " of the abomination's own part(s) were hidden.");
            }
            else
            {
                // Cover spared its renderers, so destroying it leaves only tagged parts showing.
                Object.Destroy(worn);

                Plugin.Log.LogWarning(
                    "Vordr could not wear his own body in death (" + how + "), so the abomination's was hidden instead (" + left + " part(s)). " +
                    "An abomination is never left behind.");
            }
        }

        /// Every part of the ragdoll that is not ours goes. Nothing else under
        /// it is touched.
        static int Cover(Ragdoll ragdoll, Transform ours)
        {
            int hidden = 0;

            foreach (Renderer r in ragdoll.GetComponentsInChildren<Renderer>(true))
            {
                // Renderers already hidden are skipped, so the count holds only those hidden by
                // this call.
                if (r == null || r.forceRenderingOff) { continue; }

                if (ours != null && r.transform.IsChildOf(ours)) { continue; }
                if (r.gameObject.name.StartsWith(VordrBind.Tag, System.StringComparison.Ordinal)) { continue; }

                r.forceRenderingOff = true;
                hidden++;
            }

            return hidden;
        }
    }

    internal sealed class VordrLife : MonoBehaviour
    {
        Character _character;
        float     _nextTidy;
        int       _hidden;
        bool      _bound;
        bool      _tried;
        bool      _said;
        bool      _blaze;
        UnityEngine.Light _hearth;

        // Vertices of the ember below this height are the ones the hearth
        // is centred on.
        const float EmberPastTheWaist = 3.4f;

        // Log at `detail` to trace this.
        static readonly int UpdateTiming = Timing.Part("VordrLife.Update, every one of them");

        void Awake()
        {
            _character = GetComponent<Character>();

            if (_character != null)
            {
                _character.m_name = Loc.Token("vordr_name");
            }

            // His scale may not be the one the setting asks for, so it is
            // set here.
            float want = Vordr.BodyScale;

            // Differences under 0.001 are left alone, so a matching scale is not rewritten.
            if (Mathf.Abs(transform.localScale.x - want) > 1e-3f)
            {
                Plugin.Detail(
                    "Vordr stood up at " + transform.localScale.x.ToString("0.000") +
                    " but the setting asks for " + want.ToString("0.000") +
                    ", so it is set here where nothing can undo it.");

                transform.localScale = Vector3.one * want;
            }

            // Before binding, tagged parts outside VordrBody count as not ours and are hidden too;
            // the Tidy after Bind shows them again.
            Tidy();
        }

        void Start()
        {
            Bind();
        }

        void Bind()
        {
            if (_bound || _tried) { return; }
            // Set before any work so a failed attempt is not repeated; Bind does its work at most
            // once per instance.
            _tried = true;

            Transform worn = transform.Find("VordrBody");

            // The body may not exist yet, so it is made here.
            if (worn == null) { worn = Vordr.Dress(gameObject); }

            if (worn == null)
            {
                Plugin.Log.LogWarning("Vordr has no VordrBody to rebind, so the abomination underneath would show. His own parts are hidden instead and he will look like nothing at all. Nothing else is affected.");
                return;
            }

            string how = "";
            try
            {
                _bound = VordrBind.Retarget(gameObject, worn.gameObject, out how);
            }
            catch (System.Exception e)
            {
                _bound = false;
                Plugin.Log.LogWarning("Vordr could not borrow the abomination's skeleton because it threw: " + e.GetType().Name + " " + e.Message + ". He keeps his own rig and will look stiff. Nothing else is affected.");
                return;
            }

            if (!_bound)
            {
                Plugin.Log.LogWarning("Vordr could not borrow the abomination's skeleton (" + how + "), so he keeps his own rig and will stand stiff while he moves.");
                return;
            }

            Plugin.Log.LogInfo("Vordr wears the abomination's own skeleton now: " + how);

            // With the abomination's own body hidden, an animator that culls
            // unseen models could stop animating him. Switching culling off is
            // what keeps him walking while we borrow his rig.
            int animators = 0;

            foreach (Animator anim in GetComponentsInChildren<Animator>(true))
            {
                if (anim == null || anim.cullingMode == AnimatorCullingMode.AlwaysAnimate) { continue; }

                anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                animators++;
            }

            Plugin.Log.LogInfo("Vordr weights: " + VordrBind.Weights(gameObject) + " Told " + animators + " animator(s) to keep animating with the abomination's own body hidden.");

            // Kindle needs the tagged ember, and Tidy now treats tagged parts as his own since
            // _bound is set.
            Kindle();
            Tidy();
        }

        /// Lights his own costume: a hearth low in the ember that follows
        /// him as he walks.
        void Kindle()
        {
            var growth = transform.Find(VordrBind.Tag + "EmberGrowth")?.GetComponent<SkinnedMeshRenderer>();

            if (growth == null || growth.sharedMesh == null || growth.bones == null)
            {
                Plugin.Detail("Vordr has no ember to light.");
                return;
            }

            Vector3[] vs = growth.sharedMesh.vertices;
            Vector3 centre = Vector3.zero;
            int count = 0;

            for (int i = 0; i < vs.Length; i++)
            {
                // Mesh-local height, read against this object's transform below; vertices with y
                // 1, 2 and 5 give a centre at y 1.5.
                if (vs[i].y < EmberPastTheWaist)
                {
                    centre += vs[i];
                    count++;
                }
            }

            // No vertex below the mark leaves no hearth, and Blaze then only raises the flag.
            if (count == 0) { return; }

            // The bone these weights live on.
            Transform spine = null;

            foreach (Transform b in growth.bones)
            {
                if (b != null && b.name == "spine1") { spine = b; break; }
            }

            var hearth = new GameObject(VordrBind.Tag + "Hearth");
            // Childed to the spine bone where there is one, else to him.
            hearth.transform.SetParent(spine != null ? spine : transform, false);
            // World position is set after parenting, so the hearth starts at the centre and then
            // rides its parent.
            hearth.transform.position = transform.TransformPoint(centre / count);

            _hearth = FxCalm.Calm(hearth.AddComponent<Light>());
            _hearth.type      = LightType.Point;
            _hearth.color     = new Color(1f, 0.55f, 0.22f, 1f); // #FF8C38
            // At scale 1.5 the light reaches 15 units.
            _hearth.range     = 10f * transform.localScale.x;   // his scale sets his size
            _hearth.intensity = 1.8f;
            _hearth.shadows   = LightShadows.None;
            Plugin.Detail("Vordr's hearth is lit in his chest.");
            if (_blaze) { Flare(); }
        }

        /// Makes his hearth and ember burn brighter, now or once the hearth
        /// is lit.
        internal void Blaze()
        {
            // Flare multiplies emission each time it runs, so this guard and the one in Kindle
            // keep the ember brightened only once.
            if (_blaze) { return; }
            _blaze = true;
            if (_hearth != null) { Flare(); }
        }

        void Flare()
        {
            if (_hearth != null)
            {
                _hearth.color     = new Color(1f, 0.62f, 0.28f, 1f);     // #FF9E47
                _hearth.range     = 20f * transform.localScale.x;        // seen across the reeds
                _hearth.intensity = 5f;
            }

            // And his ember burns harder in the costume he wears.
            var growth = transform.Find(VordrBind.Tag + "EmberGrowth")?.GetComponent<Renderer>();

            if (growth == null) { return; }

            foreach (Material m in OwnedLooks.On(gameObject).Own(growth))
            {
                if (m == null) { continue; }
                if (m.HasProperty("_EmissionColor"))
                {
                    m.EnableKeyword("_EMISSION");
                    // Multiplies the current value, so a second pass would compound to 12.25
                    // times.
                    m.SetColor("_EmissionColor", m.GetColor("_EmissionColor") * 3.5f);
                }
            }

            Plugin.Detail("Vordr's ember burns bright now.");
        }

        /// Keeps the abomination's own renderers hidden, including whatever it
        /// is holding, and his own shown. Run again and again, since parts can
        /// be put back after Awake.
        void Tidy()
        {
            Transform worn = transform.Find("VordrBody");
            int hidden = 0, restored = 0;

            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) { continue; }

                // VordrBody parts are always his; tagged parts only once the skeleton is borrowed.
                bool ours =
                    (worn != null && r.transform.IsChildOf(worn))
                    || (_bound && r.gameObject.name.StartsWith(VordrBind.Tag, System.StringComparison.Ordinal));

                if (ours)
                {
                    if (r.forceRenderingOff)
                    {
                        r.forceRenderingOff = false;
                        restored++;
                    }
                }
                else if (!r.forceRenderingOff)
                {
                    r.forceRenderingOff = true;
                    hidden++;
                }
            }

            if (hidden > 0 || restored > 0)
            {
                _hidden += hidden;
                Plugin.Detail(
                    "Vordr: hid " + hidden + " more of the abomination's own parts, including whatever it was " +
                    "holding, and brought " + restored + " of his own back out, " + _hidden + " hidden in all.");
            }
        }

        void Update()
        {
            long hold = Timing.Begin();
            try
            {
            if (_character == null) { return; }
            // Tidy runs at most every 1.5 seconds; early returns still pass through finally, so
            // timing is recorded either way.
            if (Time.time < _nextTidy) { return; }
            _nextTidy = Time.time + 1.5f;

            Tidy();

            // The owner line is logged once, and only after binding succeeded.
            if (_said || !_bound) { return; }

            ZNetView view = GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner()) { return; }

            _said = true;
            Plugin.Detail("Vordr of the Reeds is standing here and this machine owns him.");
            }
            finally { Timing.Add(UpdateTiming, hold); }
        }
    }

    [HarmonyPatch]
    internal static class VordrPatches
    {
        /// Dresses his ragdoll in his own body when he dies.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), "OnRagdollCreated")]
        static void VordrKeepsHisBody(Humanoid __instance, Ragdoll ragdoll)
        {
            if (__instance == null || ragdoll == null) { return; }
            if (!VordrDeath.IsVordr(__instance)) { return; }

            // Whoever owns the ragdoll lays him out, so deciding this on
            // another machine would dress the wrong body.
            ZNetView view = ragdoll.GetComponent<ZNetView>();
            // A ragdoll with no valid view is dressed here anyway; only a known non-owner skips
            // it.
            if (view != null && view.IsValid() && !view.IsOwner()) { return; }

            VordrDeath.Dress(__instance, ragdoll);
        }
    }

    /// His bay in the reeds.
    ///
    /// Set down on the ground where it stands, but never lower than just
    /// under the water's surface.
    sealed class VordrPool : MonoBehaviour
    {
        void Awake()
        {
            // Without a zone system the pool stays where it was placed.
            if (ZoneSystem.instance == null) { return; }

            Vector3 p = transform.position;

            // On the ground, or a hand's breadth under the water where the
            // ground lies deeper.
            p.y = Mathf.Max(ZoneSystem.instance.GetGroundHeight(p), ZoneSystem.instance.m_waterLevel - 0.2f);

            transform.position = p;
        }
    }
}
