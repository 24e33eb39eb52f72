/*
 * Gives a Character its display name and body scale, then in Start makes one attempt to retarget
 * it onto its child HraevengrBody. Only when that succeeds does it dress him: flame emission and
 * an eye light, two wings hung from Spine2, two particle rings and a cold light. Stage and Rage
 * scale those lights, emission and particle rings, while Spread and Droop open timed windows that
 * Flap eases the wings toward every frame. Update also re-runs Tidy on a timer, which hides
 * leftover renderers of the original rig, and stops the rings emitting once he is dead.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace CysaRa.Content
{
    // What keeps the Hraevengr on his feet once the Kindling has put him there: the borrowed
    // skeleton, the wings, the glow and the cold.
    internal sealed class HraevengrLife : MonoBehaviour
    {
        // Where the wings sit: out behind the shoulder blades. Spine2 is the bone they hang from.
        internal const string WingLeftAsset = "MP_HraevengrWingL";
        /// <summary>
        /// Both anchors are in the boss's own local space and only differ in the sign of x. Place
        /// turns them into world points with TransformPoint, so they grow with his scale.
        /// </summary>
        internal const string WingRightAsset = "MP_HraevengrWingR";
        internal const string WingBone = "Spine2";
        internal static readonly Vector3 WingAnchorLeft = new Vector3(-0.20f, 2.03f, -0.36f);
        internal static readonly Vector3 WingAnchorRight = new Vector3(0.20f, 2.03f, -0.36f);

        // The hand bones whose children count as held.
        private static readonly string[] Hands = { "RightHand", "LeftHand" };

        /// <summary>
        /// Appended to HraevengrBind.Tag to give the name of the direct child that holds the flame
        /// mesh.
        /// </summary>
        const string GlowPart = "GlowGrowth";
        // Folded down his back, and spread straight out sideways for a while before folding again.
        const float FoldedTurn = 68f;
        /// <summary>
        /// Degrees of turn about the wing's local up, added on top of its rest rotation. Flap moves
        /// _fold between 68 and 4.
        /// </summary>
        const float SpreadTurn = 4f;
        // While he falls the wings hang instead: swung back and tilted down.
        const float DroopTurn = 84f;
        /// <summary>
        /// DroopTurn replaces the fold angle while drooping, and DroopTilt is a turn about local
        /// forward, with opposite signs on the two sides.
        /// </summary>
        const float DroopTilt = 22f;

        Character _character;
        /// <summary>
        /// Time.time at which Update next runs Tidy.
        /// </summary>
        float _nextTidy;
        /// <summary>
        /// Time of Awake, used to run Tidy more often while he is young.
        /// </summary>
        float _born;
        /// <summary>
        /// Running total of renderers Tidy has switched off, for the log and Report.
        /// </summary>
        int _hidden;
        bool _bound;
        /// <summary>
        /// Set on the first Bind call whatever the outcome, so a failed bind is never retried.
        /// </summary>
        bool _tried;
        /// <summary>
        /// Makes the ownership line log only once.
        /// </summary>
        bool _said;
        /// <summary>
        /// Always kept between 1 and 3 by Stage. Every scaling formula uses (stage - 1), so stage 1
        /// means unscaled.
        /// </summary>
        int _stage = 1;
        Light _eyes;
        Light _cold;
        /// <summary>
        /// Emission colours captured once in Kindle. Brighten always multiplies these, so repeated
        /// calls do not compound.
        /// </summary>
        Color[] _glow;
        Material[] _lit;
        Transform _wingL;
        Transform _wingR;
        /// <summary>
        /// Wing rotations right after placement. Every fold and beat is composed on top of these.
        /// </summary>
        Quaternion _restL;
        Quaternion _restR;
        /// <summary>
        /// Starts at the folded angle, so the first Flap leaves the wings folded.
        /// </summary>
        float _fold = FoldedTurn;
        /// <summary>
        /// _spreadUntil and _droopUntil are Time.time deadlines; 0 means off.
        /// </summary>
        float _spreadUntil;
        float _droopUntil;
        bool _rage;
        /// <summary>
        /// Random phase offset from 0 to 10 s, so several of him do not beat or spread in step.
        /// </summary>
        float _seed;
        GameObject _motes;
        GameObject _shade;
        /// <summary>
        /// Hand bones, resolved lazily on the first Held call and then cached.
        /// </summary>
        Transform[] _hands;

        internal bool Bound => _bound;
        internal bool Winged => _wingL != null && _wingR != null;
        internal float Fold => _fold;
        internal int Shown => _stage;

        private void Awake()
        {
            _character = GetComponent<Character>();
            // Replaces the character's name with the localised token before anything else reads
            // it.
            if (_character != null) _character.m_name = Loc.Token("hraevengr_name");

            // The body's size, put back the moment it is there.
            float s = Hraevengr.BodyScale;
            // Only the x axis is compared. A difference of more than 0.001 resets all three axes
            // to the uniform BodyScale.
            if (Mathf.Abs(transform.localScale.x - s) > 0.001f) transform.localScale = Vector3.one * s;
            _seed = UnityEngine.Random.Range(0f, 10f);
            _born = Time.time;
            // A first Tidy pass, so leftover parts are hidden before the first rendered frame.
            Tidy();
        }

        private void Start()
        {
            Bind();
        }

        private void OnDestroy()
        {
            if (_motes != null) Destroy(_motes);
            if (_shade != null) Destroy(_shade);
        }

        private void Bind()
        {
            if (_bound || _tried) return;
            // Set before any work, so even an early return below counts as the one attempt.
            _tried = true;

            Transform donor = transform.Find("HraevengrBody");
            if (donor == null)
            {
                Plugin.Log.LogWarning("Hraevengr has no HraevengrBody to rebind, so his own parts are hidden and he will look like nothing at all. Nothing else is affected.");
                return;
            }
            string why = "";
            // Retarget reports through its return value and the out reason. A throw is caught
            // below and treated as unbound.
            try { _bound = HraevengrBind.Retarget(gameObject, donor.gameObject, out why); }
            catch (Exception e)
            {
                _bound = false;
                Plugin.Log.LogWarning("Hraevengr could not borrow the Charred's skeleton because it threw: " + e.GetType().Name + " " + e.Message + ". He keeps his own rig and will look stiff. Nothing else is affected.");
                return;
            }
            if (!_bound)
            {
                Plugin.Log.LogWarning("Hraevengr could not borrow the Charred's skeleton (" + why + "), so he keeps his own rig and will stand stiff while he moves.");
                return;
            }
            Plugin.Log.LogInfo("Hraevengr wears the Charred's own skeleton now: " + why);
            // AlwaysAnimate keeps every animator, inactive ones included, updating while off
            // screen. With culling on, the bones the wings hang from could freeze.
            foreach (Animator an in GetComponentsInChildren<Animator>(true))
            {
                if (an != null && an.cullingMode != AnimatorCullingMode.AlwaysAnimate)
                    an.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            }

            // Kindle, Wings and Aura all run only after a successful bind. The closing Tidy runs
            // with _bound now true, so Mine spares everything tagged that was just added.
            Kindle();
            Wings();
            Aura();
            Tidy();
        }

        /// <summary>
        /// Searches root and all its descendants, inactive ones included, and returns the first
        /// whose name matches and that is not inside skip. Returns null if none is found. Callers
        /// pass the donor body as skip, so only the boss's own rig is matched.
        /// </summary>
        internal static Transform Bone(Transform root, string name, Transform skip)
        {
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                if (t != null && t.name == name && (skip == null || !t.IsChildOf(skip))) return t;
            return null;
        }

        // Own the flame's materials first, so brightening them does not brighten every other
        // thing that shares them.
        private void Kindle()
        {
            // Only a direct child named Tag + GlowPart is found. Without it the flame is left
            // alone but the eyes are still made.
            Transform glow = transform.Find(HraevengrBind.Tag + GlowPart);
            SkinnedMeshRenderer flame = glow == null ? null : glow.GetComponent<SkinnedMeshRenderer>();
            Transform head = Bone(transform, "Head", transform.Find("HraevengrBody"));

            if (flame != null)
            {
                // _glow gets one entry per owned material, black where a material is null or has
                // no _EmissionColor.
                _lit = OwnedLooks.On(gameObject).Own(flame);
                _glow = new Color[_lit.Length];
                for (int i = 0; i < _lit.Length; i++)
                    _glow[i] = _lit[i] != null && _lit[i].HasProperty("_EmissionColor") ? _lit[i].GetColor("_EmissionColor") : Color.black;
            }

            // Returning here skips the eye light, but the materials above are already captured, so
            // Brighten still scales the flame.
            if (BossFx.NoScreen()) return;

            float s = transform.localScale.x;
            var eyes = new GameObject(HraevengrBind.Tag + "Eyes");
            eyes.transform.SetParent(head != null ? head : transform, false);
            // Without a Head bone the eyes sit 2.4 units times scale above his root. At scale 1.5
            // that is 3.6 up, and both cases then move 0.375 forward.
            eyes.transform.position = (head != null ? head.position : transform.position + Vector3.up * 2.4f * s) + transform.forward * 0.25f * s;
            _eyes = FxCalm.Calm(eyes.AddComponent<Light>());
            _eyes.type = LightType.Point;
            _eyes.color = new Color(0.45f, 0.65f, 1f, 1f);
            _eyes.range = 3f * s;
            _eyes.intensity = 1.1f;
            _eyes.shadows = LightShadows.None;
            // Applies the current stage to the new light and the flame at once.
            Brighten(_stage);
        }

        private void Wings()
        {
            Transform back = Bone(transform, WingBone, transform.Find("HraevengrBody"));
            GameObject l = Hraevengr.Asset(WingLeftAsset);
            GameObject r = Hraevengr.Asset(WingRightAsset);
            // If any piece is missing both wing fields stay null, so Winged is false and Flap does
            // nothing.
            if (back == null || l == null || r == null)
            {
                // A boss without his wings is still a fight worth seeing, so this is a warning and not a refusal.
                Plugin.Log.LogWarning("Hraevengr's wings could not be put on (" + (back == null ? "no Spine2 bone" : "no wing in the bundle") + "), so he fights without them. Nothing else is affected.");
                return;
            }
            _wingL = Place(l, back, WingAnchorLeft, "WingL");
            _wingR = Place(r, back, WingAnchorRight, "WingR");
            // Captured after placement, so Flap's angles are relative to the placed pose.
            _restL = _wingL.localRotation;
            _restR = _wingR.localRotation;
            // With dt of 0, MoveTowards leaves _fold at 68, so the wings get the folded pose
            // immediately.
            Flap(0f);
            Plugin.Detail("Hraevengr's wings are on his back, hung from " + back.name + ".", "D:\\MPSpill\\wt\\integ-1121c\\mod\\CysaRa.Content\\HraevengrLife.cs", 222);
        }

        // Parented to the bone once and then left alone, on his layer and without colliders.
        private Transform Place(GameObject prefab, Transform bone, Vector3 anchor, string name)
        {
            // The copy starts unparented, so the scale set here is its world scale. Reparenting
            // with worldPositionStays then keeps that world pose under the bone.
            GameObject w = Instantiate(prefab);
            w.name = HraevengrBind.Tag + name;
            Transform t = transform;
            w.transform.position = t.TransformPoint(anchor);
            w.transform.rotation = t.rotation;
            w.transform.localScale = t.lossyScale;
            w.transform.SetParent(bone, true);
            int layer = gameObject.layer;
            // Every child goes onto his layer. Destroy on the colliders takes effect at the end of
            // the frame.
            foreach (Transform x in w.GetComponentsInChildren<Transform>(true)) x.gameObject.layer = layer;
            foreach (Collider c in w.GetComponentsInChildren<Collider>(true)) Destroy(c);
            return w.transform;
        }

        /// <summary>
        /// Does the same placement as Place but bakes a fold into the rotation, positive on the
        /// right and negative on the left. It unparents first so the world values are set directly,
        /// and it returns without change if any transform is null.
        /// </summary>
        internal static void Hang(Transform root, Transform bone, Transform wing, Vector3 anchor, float fold, bool right)
        {
            if (root == null || bone == null || wing == null) return;
            wing.SetParent(null, true);
            wing.position = root.TransformPoint(anchor);
            wing.rotation = root.rotation * Quaternion.AngleAxis(right ? fold : -fold, Vector3.up);
            wing.localScale = root.lossyScale;
            wing.SetParent(bone, true);
        }

        /// <summary>
        /// Spread and Droop cancel each other, and each only extends its own deadline. Spread(3) at
        /// t=10 sets 13, and a later Spread(1) at t=11 leaves it at 13.
        /// </summary>
        internal void Spread(float seconds) { _spreadUntil = Mathf.Max(_spreadUntil, Time.time + seconds); _droopUntil = 0f; }
        internal void Droop(float seconds) { _spreadUntil = 0f; _droopUntil = Mathf.Max(_droopUntil, Time.time + seconds); }
        internal bool Drooping => Time.time < _droopUntil;
        internal bool Raging => _rage;
        /// <summary>
        /// Re-runs Stage so the rage multipliers on the cold light and the flame apply at once.
        /// </summary>
        internal void Rage() { _rage = true; Stage(_stage); }

        private void Flap(float dt)
        {
            if (_wingL == null || _wingR == null) return;
            // Droop takes priority over any spread. At 120 degrees per second, folded to drooped
            // (68 to 84) takes about 0.13 s.
            if (Time.time < _droopUntil)
            {
                _fold = Mathf.MoveTowards(_fold, DroopTurn, dt * 120f);
                _wingL.localRotation = _restL * Quaternion.AngleAxis(-_fold, Vector3.up) * Quaternion.AngleAxis(DroopTilt, Vector3.forward);
                _wingR.localRotation = _restR * Quaternion.AngleAxis(_fold, Vector3.up) * Quaternion.AngleAxis(-DroopTilt, Vector3.forward);
                return;
            }
            // Folded down his back unless spread on request, or now and then at the last stage.
            bool spread = Time.time < _spreadUntil || (_character != null && !_character.IsDead() && _stage >= 3 && Mathf.Repeat(Time.time + _seed, 14f) < 2.5f);
            float target = spread ? SpreadTurn : FoldedTurn;
            // Opens at 160 degrees per second and closes at 70. The 64 degrees between the two
            // poses take 0.4 s to open and about 0.9 s to fold.
            _fold = Mathf.MoveTowards(_fold, target, dt * (spread ? 160f : 70f));
            // Flapping is 10 degrees at 5.5 rad/s when spread and a 3 degree sway at 1.6 rad/s
            // when folded. The two sides get opposite signs so they mirror.
            float beat = spread ? 10f * Mathf.Sin((Time.time + _seed) * 5.5f) : 3f * Mathf.Sin((Time.time + _seed) * 1.6f);
            _wingL.localRotation = _restL * Quaternion.AngleAxis(-_fold, Vector3.up) * Quaternion.AngleAxis(-beat, Vector3.forward);
            _wingR.localRotation = _restR * Quaternion.AngleAxis(_fold, Vector3.up) * Quaternion.AngleAxis(beat, Vector3.forward);
        }

        // An effect that is missing or whose prefab has no particles leaves the boss standing
        // rather than breaking him.
        private void Aura()
        {
            // With NoScreen neither ring nor cold light is made. Stage null-checks all three.
            if (BossFx.NoScreen()) return;
            // Effect names are tried in order. The shade ring is darker, lower, wider and orbits
            // at half the speed.
            _motes = Swirl("vfx_Freezing|vfx_Frost", new Color(0.55f, 0.75f, 1f, 0.90f), new Color(0.90f, 0.95f, 1f, 0.70f), 2.2f, 1.8f, 0.04f, 0.12f, 16f, 0.9f);
            _shade = Swirl("vfx_Freezing|vfx_Frost", new Color(0.03f, 0.04f, 0.09f, 0.85f), new Color(0.12f, 0.16f, 0.35f, 0.70f), 2.6f, 0.6f, 0.05f, 0.14f, 14f, 0.45f);

            float s = transform.localScale.x;
            var c = new GameObject(HraevengrBind.Tag + "Cold");
            c.transform.SetParent(transform, false);
            c.transform.localPosition = Vector3.up * 1.6f;
            _cold = FxCalm.Calm(c.AddComponent<Light>());
            _cold.type = LightType.Point;
            _cold.color = new Color(0.30f, 0.45f, 1f, 1f);
            _cold.range = 6f * s;
            _cold.intensity = 0.7f;
            _cold.shadows = LightShadows.None;
            // Stage overwrites each ring's rate and radius, so the shade's 14 per second becomes
            // 10 at stage 1.
            Stage(_stage);
        }

        /// <summary>
        /// Borrows only the material and the flipbook grid from the first named effect that has a
        /// particle system. It returns null when no template with a material is found, which the
        /// callers accept.
        /// </summary>
        private GameObject Swirl(string from, Color a, Color b, float radius, float height, float small, float big, float rate, float orbit)
        {
            ParticleSystem template = null;
            foreach (string one in from.Split('|'))
            {
                GameObject src = BossFx.Find(one);
                template = src == null ? null : src.GetComponentInChildren<ParticleSystem>(true);
                if (template != null) break;
            }
            var templateRenderer = template == null ? null : template.GetComponent<ParticleSystemRenderer>();
            if (templateRenderer == null || templateRenderer.sharedMaterial == null) return null;

            var go = new GameObject(HraevengrBind.Tag + "Aura");
            go.transform.SetParent(transform, false);
            go.transform.localPosition = Vector3.up * height;

            var ps = FxCalm.Calm(go.AddComponent<ParticleSystem>());
            // A new ParticleSystem starts playing by default, and Unity rejects a duration change
            // while it plays, so it is stopped and cleared first.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.loop = true;
            main.duration = 5f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(2.2f, 3.6f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.25f);
            main.startSize = new ParticleSystem.MinMaxCurve(small, big);
            main.startColor = new ParticleSystem.MinMaxGradient(a, b);
            main.maxParticles = 90;
            // Local simulation and hierarchy scaling keep the ring moving with him and sized with
            // his body scale.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            main.gravityModifier = 0f;

            var emission = ps.emission;
            emission.enabled = true;
            emission.rateOverTime = rate;

            // A ring around him rather than a point at him.
            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = radius;
            // The circle shape lies in its XY plane, so a 90 degree turn about x lays the ring
            // flat around him.
            shape.rotation = new Vector3(90f, 0f, 0f);

            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.Local;
            vel.x = new ParticleSystem.MinMaxCurve(0f);
            // Particles drift up 0.3, orbit about local up and creep slightly inward.
            vel.y = new ParticleSystem.MinMaxCurve(0.3f);
            vel.z = new ParticleSystem.MinMaxCurve(0f);
            vel.orbitalX = new ParticleSystem.MinMaxCurve(0f);
            vel.orbitalY = new ParticleSystem.MinMaxCurve(orbit);
            vel.orbitalZ = new ParticleSystem.MinMaxCurve(0f);
            vel.radial = new ParticleSystem.MinMaxCurve(-0.05f);

            var col = ps.colorOverLifetime;
            col.enabled = true;
            var g = new Gradient();
            // Alpha fades in over the first 20 percent of a particle's life and out over the last
            // 30 percent. The colour keys are white, so the start colours show through.
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(1f, 0.7f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(g);

            // A random frame of the donor's flipbook, held still.
            var sheet = template.textureSheetAnimation;
            // Only a grid flipbook is copied. A frame rate of 0 with a random start frame from 0
            // to 0.999 holds each particle on one random tile.
            if (sheet.enabled && sheet.mode == ParticleSystemAnimationMode.Grid)
            {
                var t = ps.textureSheetAnimation;
                t.enabled = true;
                t.mode = ParticleSystemAnimationMode.Grid;
                t.numTilesX = sheet.numTilesX;
                t.numTilesY = sheet.numTilesY;
                t.animation = sheet.animation;
                t.frameOverTime = new ParticleSystem.MinMaxCurve(0f);
                t.startFrame = new ParticleSystem.MinMaxCurve(0f, 0.999f);
            }

            var pr = go.GetComponent<ParticleSystemRenderer>();
            pr.sharedMaterial = templateRenderer.sharedMaterial;
            pr.renderMode = ParticleSystemRenderMode.Billboard;
            pr.shadowCastingMode = ShadowCastingMode.Off;
            pr.receiveShadows = false;
            // Caps each particle at 2 percent of the screen, so close-up billboards stay small.
            pr.maxParticleSize = 0.02f;
            ps.Play(true);
            return go;
        }

        /// <summary>
        /// At stage 3 the cold light reaches 12 times scale at intensity 1.7, or 2.38 in rage.
        /// Motes emit 35.2 per second in a ring of radius 3.3, and the shade emits 22 per second at
        /// radius 3.9.
        /// </summary>
        internal void Stage(int stage)
        {
            _stage = Mathf.Clamp(stage, 1, 3);
            Brighten(_stage);
            float s = transform.localScale.x;
            if (_cold != null)
            {
                _cold.range = (6f + 3f * (_stage - 1)) * s;
                _cold.intensity = (0.7f + 0.5f * (_stage - 1)) * (_rage ? 1.4f : 1f);
            }
            foreach (GameObject g in new[] { _motes, _shade })
            {
                if (g == null) continue;
                var ps = g.GetComponent<ParticleSystem>();
                if (ps == null) continue;
                var em = ps.emission;
                em.rateOverTime = (g == _motes ? 16f : 10f) * (1f + 0.6f * (_stage - 1));
                var sh = ps.shape;
                sh.radius = (g == _motes ? 2.2f : 2.6f) * (1f + 0.25f * (_stage - 1));
            }
        }

        private void Brighten(int stage)
        {
            // Across stages 1 to 3 the eye range is 3, 4.5 and 6 times scale, and the intensity is
            // 1.1, 2.0 and 2.9.
            if (_eyes != null) { _eyes.range = (3f + 1.5f * (stage - 1)) * transform.localScale.x; _eyes.intensity = 1.1f + 0.9f * (stage - 1); }
            if (_lit == null || _glow == null) return;
            // The factor is 1, 1.8 or 2.6 by stage, and half as much again in rage, so stage 3 in
            // rage gives 3.9 times the captured colour.
            float k = (1f + 0.8f * (stage - 1)) * (_rage ? 1.5f : 1f);
            for (int i = 0; i < _lit.Length; i++)
            {
                if (_lit[i] == null || !_lit[i].HasProperty("_EmissionColor")) continue;
                // The keyword is switched on as well, so a material whose emission was off still
                // glows.
                _lit[i].EnableKeyword("_EMISSION");
                _lit[i].SetColor("_EmissionColor", _glow[i] * k);
            }
        }

        // Hides the Charred's own renderers, leaving the borrowed body and what was added to him.
        private void Tidy()
        {
            // Nothing is hidden when there is no screen.
            if (BossFx.NoScreen()) return;

            Transform donor = transform.Find("HraevengrBody");
            int hid = 0;
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            {
                // Renderers already off are skipped, so hid counts only new ones.
                if (r == null || r.forceRenderingOff) continue;
                // Meshes always count; particles and anything under a particle system only
                // when held in a hand.
                bool inHand = Held(r.transform, donor);
                // Other renderer kinds, such as trails or lines, are never hidden.
                bool resident = r is MeshRenderer || r is SkinnedMeshRenderer
                    || (r is ParticleSystemRenderer && inHand);
                if (!resident) continue;
                if (donor != null && r.transform.IsChildOf(donor)) continue;
                if (Mine(r.transform)) continue;
                // A mesh inside a particle system is spared unless it is held.
                if (r.GetComponentInParent<ParticleSystem>() != null && !inHand) continue;
                r.forceRenderingOff = true;
                hid++;
            }

            if (hid > 0)
            {
                _hidden += hid;
                Plugin.Detail("Hraevengr: hid " + hid + " more of the Charred's own parts, " + _hidden + " in all.", "D:\\MPSpill\\wt\\integ-1121c\\mod\\CysaRa.Content\\HraevengrLife.cs", 499);
            }
        }

        // Everything under either hand counts as held. This is a list of bones and not of names.
        private bool Held(Transform t, Transform ours)
        {
            if (_hands == null)
            {
                _hands = new Transform[Hands.Length];
                for (int i = 0; i < Hands.Length; i++) _hands[i] = Bone(transform, Hands[i], ours);
            }
            // IsChildOf is also true for the hand itself. Hands that were not found are ignored.
            foreach (Transform hand in _hands) if (hand != null && t.IsChildOf(hand)) return true;
            return false;
        }

        private bool Mine(Transform t)
        {
            // Walks up from t and stops before the boss root, so the root's own name is never
            // checked. The tag match counts only once bound.
            for (Transform p = t; p != null && p != transform; p = p.parent)
                if (p.name.StartsWith(HraevengrBind.Tag, StringComparison.Ordinal) && _bound) return true;
            return false;
        }

        private void Update()
        {
            // The return statements inside still reach finally, so every call is timed.
            long __mpTime = Timing.Begin();
            try
            {
                if (_character == null) return;
                Flap(Time.deltaTime);

                if (Time.time < _nextTidy) return;
                // More often in the first ten seconds.
                _nextTidy = Time.time + (Time.time - _born < 10f ? 0.5f : 1.5f);
                Tidy();

                if (_character.IsDead())
                {
                    // StopEmitting without clearing lets the particles already out fade on their
                    // own.
                    foreach (GameObject g in new[] { _motes, _shade }) if (g != null) { var p = g.GetComponent<ParticleSystem>(); if (p != null && p.isEmitting) p.Stop(true, ParticleSystemStopBehavior.StopEmitting); }
                    return;
                }
                if (_said || !_bound) return;

                // Only on the machine that owns him.
                var znv = GetComponent<ZNetView>();
                // Without a valid ZNetView that this machine owns, the line is not logged and
                // _said stays false, so the check repeats on later tidy passes.
                if (znv == null || !znv.IsValid() || !znv.IsOwner()) return;
                _said = true;
                Plugin.Detail("Hraevengr the Hallsold is standing here and this machine owns him.", "D:\\MPSpill\\wt\\integ-1121c\\mod\\CysaRa.Content\\HraevengrLife.cs", 582);
            }
            finally { Timing.Add(UpdateTiming, __mpTime); }
        }

        /// <summary>
        /// A static field, so the timing part is registered once and shared by every instance.
        /// </summary>
        private static readonly int UpdateTiming = Timing.Part("HraevengrLife.Update, every one of them");

        internal List<string> Report()
        {
            var lines = new List<string>();
            // A single summary line. The fold angle is rounded to whole degrees.
            lines.Add("bound " + _bound + ", wings " + Winged + ", fold " + _fold.ToString("0") + ", stage " + _stage + ", hidden " + _hidden);
            return lines;
        }
    }
}
