using System;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Harmony patches that route hits and blasts onto the kraken's parts.
    [HarmonyPatch]
    internal static class KrakenHits
    {
        /// <summary>
        /// Cached hash of the harpoon status effect; zero until the first harpoon hit is seen, and
        /// a zero hash is never treated as a harpoon.
        /// </summary>
        private static int _harpoon;

        // The harpoon's status hash is looked up once through the
        // object database rather than hardcoded.
        private static bool Harpoon(HitData hit)
        {
            if (hit.m_statusEffectHash == 0 || ObjectDB.instance == null) return false;
            if (hit.m_statusEffectHash == _harpoon) return true;

            // Only a miss on the cache reaches the database lookup; the first hash whose effect is
            // SE_Harpooned replaces the cache.
            if (ObjectDB.instance.GetStatusEffect(hit.m_statusEffectHash) is SE_Harpooned)
            {
                _harpoon = hit.m_statusEffectHash;
                return true;
            }

            return false;
        }

        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        [HarmonyPrefix]
        private static bool Steered(MonsterAI __instance, ref bool __result)
        {
            // The guard costs nothing while no kraken is steered. The
            // steered set produces the answer.
            if (KrakenBrain.Steered.Count == 0) return true;
            // Any other monster, or a kraken no longer in the steered set, runs its own AI
            // unchanged.
            if (__instance == null || !KrakenBrain.Steered.Contains(__instance)) return true;
            var view = __instance.GetComponent<ZNetView>();
            // A view that is valid but owned elsewhere keeps the vanilla update, so only the
            // owning client skips it; a missing or invalid view also skips it.
            if (view != null && view.IsValid() && !view.IsOwner()) return true;
            // Skipping the original with a true result reports the update as handled while the
            // brain does the steering.
            __result = true;
            return false;
        }

        // The kraken's maximum health comes from the shared setting.
        [HarmonyPatch(typeof(Character), "SetupMaxHealth")]
        [HarmonyPrefix]
        private static void SyncedHealth(Character __instance)
        {
            // Overwrites the base health before the original scales it, so every kraken starts
            // from the shared setting whatever its prefab says.
            if (__instance != null && __instance.GetComponent<KrakenBrain>() != null)
                __instance.m_health = LivingWater.KrakenHp;
        }

        // Each blast call is numbered while it runs, so the body can
        // tell one blast from the next.
        [HarmonyPatch(typeof(Projectile), "DoAOE")]
        [HarmonyPrefix]
        private static void BlastBegins()
        {
            // The counter only grows, so two blasts in a row never share a number; Blast is zero
            // whenever no DoAOE call is running.
            _blasts++;
            KrakenBody.Blast = _blasts;
        }

        // The flag falls however the blast call ends.
        [HarmonyPatch(typeof(Projectile), "DoAOE")]
        [HarmonyFinalizer]
        private static Exception BlastEnds(Exception __exception)
        {
            // A finalizer runs even if DoAOE throws, so the number never stays set after the call;
            // the exception is passed back unchanged.
            KrakenBody.Blast = 0;
            return __exception;
        }

        private static int _blasts;

        [HarmonyPatch(typeof(Character), "Damage")]
        [HarmonyPrefix]
        private static bool Aim(Character __instance, HitData hit)
        {
            // Players and entities without a KrakenBody take damage as usual.
            if (__instance == null || hit == null || __instance.IsPlayer()) return true;
            var body = __instance.GetComponent<KrakenBody>();
            if (body == null) return true;

            // A body that is under or has already taken this hit refuses
            // it. A hit on the body's own capsule or solids is moved to
            // the nearest limb collider.
            if (body.Under || body.Again(hit)) return false;

            // Only the kraken's own capsule or one of its solid colliders is redirected; a hit
            // already on a limb keeps its collider.
            var self = __instance.GetComponent<CapsuleCollider>();
            if (hit.m_hitCollider != null
                && (hit.m_hitCollider == self || Array.IndexOf(body.Solid, hit.m_hitCollider) >= 0))
            {
                // Searches within 60 units; when no limb is that close the hit stays on the
                // original collider.
                var nearest = body.Nearest(hit.m_point, 60f);
                if (nearest != null) hit.m_hitCollider = nearest;
            }

            // A harpoon hit asks the brain to pin the struck arm.
            if (Harpoon(hit))
            {
                var brain = __instance.GetComponent<KrakenBrain>();
                // The arm is taken from the collider after redirection, so a body hit pins the
                // nearest limb's arm.
                if (brain != null) brain.AskPin(body.ArmOf(hit.m_hitCollider), hit.m_point);
            }

            // The hit goes through to the original Damage with its possibly changed collider.
            return true;
        }
    }

    internal sealed class KrakenLimb : MonoBehaviour, IDestructible
    {
        private Character _owner;
        private Collider _collider;

        public DestructibleType GetDestructibleType() { return DestructibleType.Character; }

        public void Damage(HitData hit)
        {
            // The limb names itself as the struck collider and hands
            // the hit to its owner.
            if (hit == null) return;
            // Owner and collider are looked up lazily on the first hit and cached after that.
            if (_owner == null) _owner = GetComponentInParent<Character>();
            if (_collider == null) _collider = GetComponent<Collider>();
            if (_owner == null || _owner.IsDead()) return;

            // Marks which limb was struck before the owner's Damage patch sees the hit, so it is
            // not moved to another limb.
            hit.m_hitCollider = _collider;
            if (KrakenBody.ShowBoxes && Player.m_localPlayer != null && hit.GetAttacker() == Player.m_localPlayer)
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft,
                    "Kraken hitbox hit: " + name);
            // Goes through Character.Damage and so through the Aim prefix, which refuses repeats
            // of the same hit.
            _owner.Damage(hit);
        }
    }

    // A hittable box over the ship that passes the weight of each
    // swing on to the brain.
    internal sealed class KrakenWrap : MonoBehaviour, IDestructible
    {
        internal KrakenBrain Brain;
        internal int Index;
        internal Ship Ship;
        private float _shown;

        internal static KrakenWrap Make(KrakenBrain brain, Ship ship, int index, float offset, float deck, float half)
        {
            var host = new GameObject("MP_KrakenWrap" + index);
            host.transform.SetParent(ship.transform, false);
            // The box sits 0.45 above the deck height at the given offset along the ship's forward
            // axis.
            host.transform.localPosition = new Vector3(0f, deck + 0.45f, offset);
            host.transform.localRotation = Quaternion.identity;
            var body = host.AddComponent<Rigidbody>();
            // A kinematic body without gravity lets the collider take hits without being pushed by
            // physics or falling.
            body.isKinematic = true;
            body.useGravity = false;
            var box = host.AddComponent<BoxCollider>();
            // Spans the given half width on both sides plus 0.7 of margin each side; e.g. half 2
            // gives a box 5.4 wide.
            box.size = new Vector3(half * 2f + 1.4f, 1.6f, 1.5f);
            KrakenBody.Quiet(box);
            var wrap = host.AddComponent<KrakenWrap>();
            wrap.Brain = brain;
            wrap.Index = index;
            wrap.Ship = ship;
            return wrap;
        }

        public DestructibleType GetDestructibleType() { return DestructibleType.Character; }

        public void Damage(HitData hit)
        {
            // The answer is the swing weight; a hit that carries none
            // does nothing.
            if (hit == null || Brain == null) return;
            var line = hit.m_damage;
            // Slash, chop and fire count for more than their raw value, pickaxe, poison and spirit
            // for half; e.g. 10 slash plus 4 fire adds up to 23.
            var swing = line.m_damage + line.m_blunt + line.m_pierce
                + line.m_slash * 1.5f + line.m_chop * 1.6f + line.m_pickaxe * 0.5f
                + line.m_fire * 2f + line.m_frost + line.m_lightning + line.m_poison * 0.5f + line.m_spirit * 0.5f;
            if (swing <= 0f) return;

            // The hit sound plays at most once every quarter second.
            if (DamageText.instance != null)
                DamageText.instance.ShowText(HitData.DamageModifier.Normal, hit.m_point, swing);
            // Only the sound is throttled; the damage number shows on every hit.
            if (Time.time - _shown > 0.25f)
            {
                _shown = Time.time;
                LivingWater.Sound("sfx_blob_hit", transform.position, 0.7f);
            }

            Brain.AskCut(Index, swing);
        }
    }

    // The warning line, the charging orb and the jet. All alike: one
    // primitive, painted in a fading colour, and destroyed when its
    // time is up.
    internal sealed class KrakenBeamFx : MonoBehaviour
    {
        private static Material _template;

        private Material _mat;
        private float _start;
        private float _life;
        private Color _colour;
        private Transform _follow;
        private Vector3 _from;
        private Vector3 _to;
        private int _kind;

        private static Material Template()
        {
            if (_template == null)
            {
                var shader = Shader.Find("Sprites/Default");
                // Without the shader no effect is drawn at all, and the lookup is tried again on
                // the next call.
                if (shader == null) return null;
                _template = new Material(shader);
            }

            return _template;
        }

        private static KrakenBeamFx Make(PrimitiveType shape, string name, float seconds, Color colour, int kind)
        {
            var template = Template();
            // Nothing is built when there is no screen to draw on, so callers must accept null.
            if (template == null || BossFx.NoScreen()) return null;

            var go = GameObject.CreatePrimitive(shape);
            go.name = name;
            var col = go.GetComponent<Collider>();
            // The collider is removed so the effect never blocks or catches hits.
            if (col != null) Destroy(col);
            var rend = go.GetComponent<MeshRenderer>();
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;

            var mat = new Material(template);
            // Starts fully transparent; Update fades the alpha in from zero.
            mat.color = new Color(colour.r, colour.g, colour.b, 0f);
            // A queue above the transparent default keeps the effect drawn after ordinary
            // see-through surfaces.
            mat.renderQueue = 3100;
            rend.sharedMaterial = mat;

            var fx = go.AddComponent<KrakenBeamFx>();
            fx._mat = mat;
            fx._start = Time.time;
            fx._life = seconds;
            fx._colour = colour;
            fx._kind = kind;
            return fx;
        }

        // The line the harpooning water will follow, held for the
        // warning's seconds: a flat box over the whole segment at the
        // water's surface.
        internal static void Warn(Vector3 from, Vector3 to, float seconds)
        {
            // Both ends sit at the water height under the start point, so the box lies flat even
            // over uneven water.
            from.y = LivingWater.Water(from) + 0.15f;
            to.y = from.y;
            var fx = Make(PrimitiveType.Cube, "MP_KrakenBeamWarn", seconds, new Color(0.85f, 0.32f, 0.12f, 0.32f), 0);
            if (fx == null) return;
            fx._from = from;
            fx._to = to;
            // Width follows the jet width at half the segment length plus 20.
            fx.Place(KrakenBrain.JetWidth(Vector3.Distance(from, to) * 0.5f + 20f), 0.02f);
        }

        // The source that brightens: an orb at the maw while it gapes.
        internal static void Charge(Transform maw, float seconds)
        {
            var fx = Make(PrimitiveType.Sphere, "MP_KrakenBeamCharge", seconds, new Color(0.55f, 0.85f, 0.95f, 0.35f), 1);
            if (fx == null) return;
            fx._follow = maw;
            fx.transform.position = maw.position;
        }

        // The jet: a pale cylinder from the maw to wherever the brain
        // aims next.
        internal static KrakenBeamFx Jet(Transform maw, float seconds)
        {
            var fx = Make(PrimitiveType.Cylinder, "MP_KrakenBeamJet", seconds, new Color(0.78f, 0.9f, 0.95f, 0.5f), 2);
            if (fx != null) fx._follow = maw;
            return fx;
        }

        // Where the lingering jet should end.
        internal void Aim(Vector3 to) { _to = to; }

        private void Place(float width, float height)
        {
            var delta = _to - _from;
            // The length is kept at least 0.1 so the direction division never divides by zero.
            var len = Mathf.Max(0.1f, delta.magnitude);
            transform.position = (_from + _to) * 0.5f;
            transform.rotation = Quaternion.LookRotation(delta / len);
            transform.localScale = new Vector3(width, height, len);
        }

        private void Update()
        {
            var age = Time.time - _start;
            if (age >= _life)
            {
                Destroy(_mat);
                Destroy(gameObject);
                return;
            }

            // Fades in and out over 0.6 seconds, or 30% of the life if shorter; e.g. a 1 second
            // life ramps over 0.3 seconds each way.
            var rise = Mathf.Clamp01(age / Mathf.Min(0.6f, _life * 0.3f));
            var fall = Mathf.Clamp01((_life - age) / Mathf.Min(0.6f, _life * 0.3f));
            var a = _colour.a * rise * fall;
            // The warning line pulses between 30% and 100% of its faded alpha.
            if (_kind == 0) a *= 0.65f + 0.35f * Mathf.Sin(age * 9f);
            _mat.color = new Color(_colour.r, _colour.g, _colour.b, a);

            if (_kind == 1 && _follow != null)
            {
                // The brightening: the orb swells as the head comes up.
                var u = Mathf.Clamp01(age / _life);
                transform.position = _follow.position;
                transform.localScale = Vector3.one * Mathf.Lerp(0.6f, 3.2f, u);
            }
            else if (_kind == 2 && _follow != null)
            {
                // The lingering jet: from the head to the aim, its width
                // pulsing slightly.
                var from = _follow.position;
                var delta = _to - from;
                var len = Mathf.Max(0.1f, delta.magnitude);
                transform.position = (from + _to) * 0.5f;
                // Cylinders stand along local Y, so Y is turned onto the aim direction.
                transform.rotation = Quaternion.FromToRotation(Vector3.up, delta / len);
                var width = KrakenBrain.JetWidth(len * 0.5f) * 0.8f * (1f + 0.05f * Mathf.Sin(age * 23f));
                // A Unity cylinder is two units tall, so half the length on Y spans the whole
                // distance.
                transform.localScale = new Vector3(width, len * 0.5f, width);
            }
        }
    }
}
