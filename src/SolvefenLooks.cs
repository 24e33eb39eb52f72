/*
 * Drives client-side visuals for the Solvefen legend, keeping at most one spirit wyrm per player
 * in a static dictionary. Tick runs at most every half second and prunes destroyed entries. For
 * each player within 50 units, it wakes or dismisses another player's wyrm from their shared
 * MP_JackWyrm value and attaches or updates a DragonBreathGlow on the worn blade. Wyrm clones a
 * template that Shape builds once and caches: a generated dragon look, a bundled model, or
 * spheres. Flash creates short-lived point lights that WyrmFade dims and destroys, and Forget
 * dismisses every wyrm and resets the sweep timer.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Per-client bookkeeping for the Solvefen weapon's looks: one spirit wyrm per nearby player,
    /// breath glows on worn blades, and short light flashes. Nothing here runs on a headless server
    /// except wyrm creation itself.
    /// </summary>
    internal static class SolvefenLooks
    {
        /// <summary>
        /// Destroyed Unity objects compare equal to null, so dead players or wyrms can linger here
        /// until Tick prunes them. Gone is a scratch list, because the dictionary cannot be changed
        /// while it is being enumerated.
        /// </summary>
        private static readonly Dictionary<Player, SolvefenWyrm> Heads = new Dictionary<Player, SolvefenWyrm>();
        private static readonly List<Player> Gone = new List<Player>();

        /// <summary>
        /// Also returns null when the stored wyrm has been destroyed, not only when no entry
        /// exists.
        /// </summary>
        internal static SolvefenWyrm HeadOf(Player owner)
        {
            return owner != null && Heads.TryGetValue(owner, out SolvefenWyrm head) && head != null ? head : null;
        }

        /// <summary>
        /// Finds the nearest living, untamed non-player within reach. The limit starts at reach
        /// squared and shrinks with each closer candidate, and the result is null if none
        /// qualifies. owner must not be null.
        /// </summary>
        internal static Character Prey(Player owner, float reach)
        {
            Character best = null;
            float limit = reach * reach;
            Vector3 at = owner.transform.position;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsPlayer() || c.IsDead() || c.IsTamed()) continue;
                float d = (c.transform.position - at).sqrMagnitude;
                if (d < limit) { limit = d; best = c; }
            }
            return best;
        }

        /// <summary>
        /// A shared value of 1 or more with no live wyrm creates one, and a value below 1 dismisses
        /// an existing wyrm. The size is 0.75 + 0.25 × tone, with tone clamped to 0..1, so a tone
        /// of 0.4 gives 0.85 and a missing glow value gives 1.
        /// </summary>
        internal static void Theirs(Player one)
        {
            float heard = LegendLit.Read(one, "MP_JackWyrm", 0f);
            SolvefenWyrm head = HeadOf(one);
            if (heard >= 1f && head == null)
            {
                float tone = Mathf.Clamp01(LegendLit.Read(one, "MP_LegendGlowR", 1f));
                float size = 0.75f + 0.25f * tone;
                head = Wyrm(one, null, size);
                if (head != null)
                {
                    head.Remote = true;
                    head.Heard = heard;
                    head.gameObject.name = "MP_WyrmSpirit_Remote";
                    Heads[one] = head;
                    // Counts remote wyrms created; nothing here decrements it.
                    RemoteHeads++;
                    Plugin.Detail($"Supporter legendaries: {one.GetPlayerName()}'s wyrm woke, drawn here from their MP_JackWyrm {heard.ToString("0", System.Globalization.CultureInfo.InvariantCulture)}.");
                }
            }
            else if (heard < 1f && head != null)
            {
                head.Leave();
                Heads.Remove(one);
            }
        }

        internal static int RemoteHeads;
        internal static int RemoteLunges;

        /// <summary>
        /// Depth-first search that checks root before its children and returns the first transform
        /// whose name matches.
        /// </summary>
        internal static Transform Find(Transform root, string name)
        {
            if (root == null) return null;
            if (root.name == name) return root;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform hit = Find(root.GetChild(i), name);
                if (hit != null) return hit;
            }
            return null;
        }

        /// <summary>
        /// Setting _swept to 0 makes the next Tick sweep at once, and each live wyrm is told to
        /// Leave before the dictionary is emptied.
        /// </summary>
        internal static void Forget()
        {
            _swept = 0f;
            foreach (KeyValuePair<Player, SolvefenWyrm> gone in Heads)
                if (gone.Value != null) gone.Value.Leave();
            Heads.Clear();
        }

        private const float SweepEvery = 0.5f;
        private const float SweepReach = 50f;
        private static float _swept;

        /// <summary>
        /// Nothing runs headless or while LegendFx.Blind is set, and at most one sweep happens
        /// every 0.5 s of game time.
        /// </summary>
        internal static void Tick(Player me)
        {
            if (me == null || LegendFx.Blind || GUIManager.IsHeadless()) return;
            if (Time.time - _swept < SweepEvery) return;
            _swept = Time.time;
            Vector3 at = me.transform.position;
            Gone.Clear();
            foreach (KeyValuePair<Player, SolvefenWyrm> head in Heads)
                if (head.Key == null || head.Value == null) Gone.Add(head.Key);
            foreach (Player gone in Gone) Heads.Remove(gone);
            Gone.Clear();
            foreach (Player one in Player.GetAllPlayers())
            {
                // Compares squared distances, so the 50-unit reach becomes 2500.
                if (one == null || (one.transform.position - at).sqrMagnitude > SweepReach * SweepReach) continue;
                // The local player's own wyrm is not created or dismissed here.
                if (one != me) Theirs(one);
                GameObject worn = LegendLit.Worn(one, "MP_Legend_Solvefen");
                if (worn == null) continue;
                DragonBreathGlow glow = worn.GetComponent<DragonBreathGlow>();
                // Settings are copied only when the glow component is first added, while Shine is
                // refreshed on every sweep. The local player's weapon is passed only for the local
                // player.
                if (glow == null)
                {
                    glow = worn.AddComponent<DragonBreathGlow>();
                    glow.Owner = one;
                    Dress(glow, one == me ? me.GetCurrentWeapon() : null);
                }
                glow.Shine = Shine(one, me);
            }
        }

        /// <summary>
        /// Copies the ember_heart settings of the Solvefen legend onto the glow. If that legend or
        /// its ember_heart state is missing, the glow keeps its own defaults.
        /// </summary>
        private static void Dress(DragonBreathGlow glow, ItemDrop.ItemData item)
        {
            Legend legend = null;
            foreach (Legend one in SupporterLegendaries.All)
                if (one != null && one.Prefab == "MP_Legend_Solvefen") { legend = one; break; }
            EmberHeart lit = legend != null && legend.Classes.TryGetValue("ember_heart", out object state)
                ? state as EmberHeart : null;
            if (lit == null) return;
            glow.Period = lit.Period;
            glow.Low = lit.Low;
            glow.High = lit.High;
            glow.Eyes = lit.Eyes;
            glow.Lamp = lit.Lamp;
            glow.Reach = lit.Reach;
            glow.Ember = lit.Ember;
            glow.Blood = lit.Blood;
        }

        /// <summary>
        /// For the local player, Shine comes from LegendGlow when the current weapon Grows, and is
        /// 1 otherwise. For other players it is their shared MP_LegendGlowR value, where a negative
        /// reading, including the -1 fallback passed to Read, becomes 0.65.
        /// </summary>
        internal static float Shine(Player one, Player me)
        {
            if (one == me)
                return LegendGlow.Grows(me.GetCurrentWeapon(), out Legend itemLegend, out bool beats, out float countdown)
                    ? LegendGlow.Shine(beats, countdown) : 1f;
            float shared = LegendLit.Read(one, "MP_LegendGlowR", -1f);
            return shared < 0f ? 0.65f : shared;
        }

        /// <summary>
        /// Nothing is created when intensity is 0 or less. The range is at least 1 and the fade
        /// time at least 0.05 s.
        /// </summary>
        internal static void Flash(Vector3 at, Color tone, float intensity, float range, float life)
        {
            if (GUIManager.IsHeadless() || LegendFx.Blind || intensity <= 0f) return;
            GameObject lamp = new GameObject("MP_WyrmFlash") { transform = { position = at } };
            Light light = FxCalm.Calm(lamp.AddComponent<Light>());
            light.type = LightType.Point;
            light.shadows = LightShadows.None;
            light.color = tone;
            light.intensity = intensity;
            light.range = Mathf.Max(1f, range);
            lamp.AddComponent<WyrmFade>().Life = Mathf.Max(0.05f, life);
        }

        internal static void Breath(Vector3 from, Vector3 way, Color tone, float length, float angle, float life = 1f)
        {
            if (GUIManager.IsHeadless() || LegendFx.Blind) return;
            LanternCone.Blow(from, way, tone, length, angle, life);
        }

        private static Material _ghost;

        /// <summary>
        /// Built lazily once and reused; it takes the Solvefen accent colour at 0.8 alpha.
        /// </summary>
        private static Material Ghost()
        {
            if (_ghost == null)
            {
                _ghost = LegendKit.Energy(new Color(Solvefen.Accent.r, Solvefen.Accent.g, Solvefen.Accent.b, 0.8f));
                _ghost.name = "MP_WyrmGhost";
            }
            return _ghost;
        }

        private static GameObject _spirit;

        /// <summary>
        /// Builds the template once and caches it. It is stored inactive so it never runs, and
        /// DontDestroyOnLoad keeps it across scene loads. The generated dragon is tried first, then
        /// the bundled model, then a sphere body with two eye spheres.
        /// </summary>
        private static GameObject Shape()
        {
            if (_spirit != null) return _spirit;
            GameObject shell;
            DragonLookBody dragon = DragonLook.Make("solvefen", Solvefen.Hide, Solvefen.Glow, 0.7f, 2.2f);
            // The bundled model is only loaded when no dragon could be made.
            GameObject model = dragon != null ? null : SupporterLegendaries.ModelOf("cysara_legendaries", "MP_LegendModel_SolvefenWyrm");
            if (dragon != null)
            {
                shell = new GameObject("MP_LegendModel_SolvefenWyrm_Dragon");
                dragon.transform.SetParent(shell.transform, false);
                dragon.transform.localPosition = new Vector3(0f, -0.35f, -0.4f);
                dragon.transform.localRotation = Quaternion.identity;
            }
            else if (model != null)
            {
                shell = UnityEngine.Object.Instantiate(model);
                foreach (Transform root in shell.GetComponentsInChildren<Transform>(true))
                    if (root.name == "sash") root.gameObject.SetActive(false);
                foreach (MeshRenderer mesh in shell.GetComponentsInChildren<MeshRenderer>(true))
                {
                    Material[] mats = mesh.sharedMaterials;
                    for (int i = 0; i < mats.Length; i++)
                    {
                        if (mats[i] == null) continue;
                        // Materials are copied before emission is changed, so the model's shared
                        // materials are not altered.
                        Material copy = new Material(mats[i]);
                        copy.name = "MP_WyrmSkin";
                        if (copy.HasProperty(LegendLit.Emission))
                        {
                            copy.EnableKeyword("_EMISSION");
                            copy.SetColor(LegendLit.Emission, new Color(3.2f, 0.9f, 0.6f, 1f));
                        }
                        mats[i] = copy;
                    }
                    mesh.sharedMaterials = mats;
                    mesh.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                }
            }
            else
            {
                shell = new GameObject("MP_LegendModel_SolvefenWyrm_Stand");
                GameObject body = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                // Colliders are removed from the primitives so the shape has no physical presence.
                UnityEngine.Object.Destroy(body.GetComponent<Collider>());
                body.transform.SetParent(shell.transform, false);
                body.transform.localScale = new Vector3(0.7f, 0.6f, 1.6f);
                body.GetComponent<MeshRenderer>().sharedMaterial = Ghost();
                foreach (float side in new[] { -1f, 1f })
                {
                    GameObject eye = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    UnityEngine.Object.Destroy(eye.GetComponent<Collider>());
                    eye.transform.SetParent(shell.transform, false);
                    eye.transform.localPosition = new Vector3(side * 0.28f, 0.16f, 0.35f);
                    eye.transform.localScale = Vector3.one * 0.14f;
                    eye.GetComponent<MeshRenderer>().sharedMaterial = LegendKit.Energy(Solvefen.EyeRed);
                }
            }
            shell.name = "MP_WyrmSpirit";
            shell.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(shell);
            _spirit = shell;
            return shell;
        }

        internal static SolvefenWyrm Wyrm(Player owner, Legend legend, float size)
        {
            if (owner == null) return null;
            // Spawns 2 units above the owner with the owner's rotation. A clone of the inactive
            // template starts inactive, so it is renamed first and then activated.
            GameObject shell = UnityEngine.Object.Instantiate(Shape(), owner.transform.position + Vector3.up * 2f, owner.transform.rotation);
            shell.name = "MP_WyrmSpirit_Woken";
            shell.SetActive(true);
            // The attached light is skipped on a headless server, while the wyrm itself is still
            // created.
            if (!GUIManager.IsHeadless())
            {
                GameObject lamp = new GameObject("MP_WyrmSpiritLamp");
                lamp.transform.SetParent(shell.transform, false);
                lamp.transform.localPosition = new Vector3(0f, 0.2f, 0.4f);
                Light light = FxCalm.Calm(lamp.AddComponent<Light>());
                light.type = LightType.Point;
                light.shadows = LightShadows.None;
                light.color = Solvefen.Glow;
                light.intensity = LegendFx.Big(1.6f, 2.4f);
                light.range = LegendFx.Big(4f, 5f);
            }
            LegendFx.Dim(shell);
            SolvefenWyrm component = shell.AddComponent<SolvefenWyrm>();
            component.Owner = owner;
            // Size is clamped to 0.3..3 whatever the caller passes.
            component.Size = Mathf.Clamp(size, 0.3f, 3f);
            return component;
        }
    }

    /// <summary>
    /// Fades a light quadratically: intensity = start × (1 − fraction)², then the object is
    /// destroyed once fraction reaches 1. With Life 0.3, at 0.15 s the fraction is 0.5 and the
    /// light is at 25%.
    /// </summary>
    internal sealed class WyrmFade : MonoBehaviour
    {
        internal float Life = 0.3f;
        private float _born;
        private Light _lamp;
        private float _start;

        private void Start()
        {
            _born = Time.time;
            _lamp = GetComponent<Light>();
            // Start runs after Flash has already set the intensity, so the full brightness is
            // captured as the starting point.
            _start = _lamp != null ? _lamp.intensity : 0f;
        }

        private void Update()
        {
            // Life is floored at 0.05 again here, so a value set directly can never cause a
            // division by zero.
            float fraction = (Time.time - _born) / Mathf.Max(0.05f, Life);
            if (fraction >= 1f) { Destroy(gameObject); return; }
            if (_lamp != null) _lamp.intensity = _start * (1f - fraction) * (1f - fraction);
        }
    }
}
