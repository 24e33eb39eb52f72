/*
 * Draws the green grave-light look of a legendary: looping mist, glowing eyes, drifting wisps,
 * recoloured or dimmed copies of the game's effect prefabs, a skull projectile, and a glow at a
 * player's held item. Share packs an effect kind, a position, two floats and a pipe-joined name
 * list into a routed RPC, and Heard unpacks it into Build on each receiver; with no network Share
 * calls Build directly. Prefab copies are made once under an inactive, persistent shelf object
 * with their network parts removed, then cached in Tinted. Sweep is meant to be called repeatedly:
 * each call advances a batched walk that wakes risen bodies, and every half second it prunes the
 * player caches and sets StaffEyes brightness for players within 50 units.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;

namespace CysaRa.Content
{
    internal static class DraugaLooks
    {
        /// <summary>
        /// Route name passed to InvokeRoutedRPC in Share; Heard is the method that decodes what is
        /// sent under it.
        /// </summary>
        internal const string LookCall = "MP_Draugadrottinn_Look";

        internal static readonly Color Grave = new Color(0.58f, 0.82f, 0.64f, 1f);
        internal static readonly Color ThreadTone = new Color(0.74f, 0.76f, 0.74f, 1f);
        internal static readonly Color BoneTone = new Color(0.86f, 0.84f, 0.74f, 1f);
        internal static readonly Color Dusk = new Color(0.26f, 0.40f, 0.31f, 1f);
        /// <summary>
        /// Shared shrink factor: Dimmed scales particle size, emission rate and light range by it,
        /// Mist uses it for box height, and SkullShot uses it as particle alpha.
        /// </summary>
        private const float DimSize = 0.6f;

        /// <summary>
        /// Counts the dimmed copies Dimmed has built; it only rises on a cache miss, so it equals
        /// the number of distinct dimmed prefab names.
        /// </summary>
        internal static int Dim;

        /// <summary>
        /// Reads the private right-hand item instance of VisEquipment; HeadOf treats a null
        /// accessor the same as an empty hand.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightInstance
            = SafeAccess.FieldRef<VisEquipment, GameObject>("m_rightItemInstance");

        /// <summary>
        /// Cache of prefab copies: plain names hold Fx results (possibly null or the untouched
        /// prefab), keys starting with "dim:" hold Dimmed copies, so both kinds share one map
        /// without clashing.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Tinted
            = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        /// <summary>
        /// Per-player cache of the found DraugEye transform; entries are dropped when the transform
        /// is destroyed or inactive.
        /// </summary>
        private static readonly Dictionary<Player, Transform> Heads =
            new Dictionary<Player, Transform>();
        /// <summary>
        /// Scratch list reused by Sweep, because keys cannot be removed from a dictionary while it
        /// is being enumerated.
        /// </summary>
        private static readonly List<Player> Stale = new List<Player>();
        /// <summary>
        /// Remembers which right-hand instance had no DraugEye, so the deep search is not repeated
        /// until the player holds a different instance.
        /// </summary>
        private static readonly Dictionary<Player, GameObject> NoEye =
            new Dictionary<Player, GameObject>();
        private static GameObject _shelf;
        private static Material _puff;
        /// <summary>
        /// Set on the first Puff call, so the prefab search runs once even when it ends in the
        /// fallback material.
        /// </summary>
        private static bool _puffLooked;
        /// <summary>
        /// Time of the last throttled pass in Sweep.
        /// </summary>
        private static float _swept;
        private static float _webUntil;
        /// <summary>
        /// Start and end of the current web window read by WebNow.
        /// </summary>
        private static float _webFrom;
        // How far one risen body at a time the walk has got: -1 is done.
        private static int _bodyCursor = -1;
        /// <summary>
        /// Time the last full body walk began; -1 means no walk has run yet.
        /// </summary>
        private static float _bodiesFrom = -1f;
        /// <summary>
        /// At most this many character slots are examined per SweepBodies call.
        /// </summary>
        private const int BodiesPerFrame = 24;

        /// <summary>
        /// Strength of the web effect from 1 down to 0: full until the last 1.5 seconds (or the
        /// whole span if shorter), then a linear fade. Example: Web(3) at time 10 gives until 13;
        /// at 11 it is 2/1.5 clamped to 1, at 12 it is 0.67, at 13 and after it is 0.
        /// </summary>
        internal static float WebNow
        {
            get
            {
                if (UnityEngine.Time.time >= _webUntil) return 0f;
                float span = Mathf.Max(0.1f, _webUntil - _webFrom);
                return Mathf.Clamp01((_webUntil - UnityEngine.Time.time) / Mathf.Min(span, 1.5f));
            }
        }

        /// <summary>
        /// Never shortens an active window, since the end only moves later, but it restarts the
        /// start time, so the fade span is measured from the latest call; life under 0.3 is raised
        /// to 0.3.
        /// </summary>
        internal static void Web(float life)
        {
            _webFrom = UnityEngine.Time.time;
            _webUntil = Mathf.Max(_webUntil, UnityEngine.Time.time + Mathf.Max(0.3f, life));
        }

        /// <summary>
        /// Takes the shared material of the first particle renderer found in the listed effect
        /// prefabs, tried in order; if none exists it falls back to an energy material in Grave.
        /// The material is shared, not copied, by every Mist and Wisps emitter.
        /// </summary>
        private static Material Puff()
        {
            if (_puffLooked) return _puff;
            _puffLooked = true;
            foreach (string name in new string[] { "vfx_ghost_spawn", "vfx_swamp_mist", "vfx_mistlands_mist", "fx_goblinking_nova" })
            {
                GameObject from = LegendKit.Prefab(name);
                if (from == null) continue;
                foreach (ParticleSystemRenderer r in from.GetComponentsInChildren<ParticleSystemRenderer>(true))
                {
                    if (r != null && r.sharedMaterial != null)
                    {
                        _puff = r.sharedMaterial;
                        return _puff;
                    }
                }
            }
            _puff = LegendKit.Energy(Grave);
            return _puff;
        }

        internal static Material Thread()
        {
            Material m = LegendKit.Energy(ThreadTone);
            m.name = "MP_DraugaThread";
            return m;
        }

        /// <summary>
        /// Builds a looping, world-space mist emitter on host sized from a bounding size and
        /// height; returns null on a headless server or with no host. Example: size (2,1,3), tall 2
        /// puts it 0.7 up, with start size 3*0.45=1.35 (clamped to 0.25..1.6) and a 1.6x1.2x2.4
        /// box.
        /// </summary>
        internal static ParticleSystem Mist(Transform host, Vector3 size, float tall)
        {
            if (host == null || GUIManager.IsHeadless()) return null;
            GameObject go = new GameObject("MP_DraugaMist");
            go.transform.SetParent(host, false);
            go.transform.localPosition = Vector3.up * Mathf.Max(0.2f, tall * 0.35f);
            ParticleSystem ps = FxCalm.Calm(go.AddComponent<ParticleSystem>());
            // Stopped and cleared before the modules are configured; Play at the end starts
            // emission with the final settings.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.playOnAwake = true;
            main.startLifetime = 2.2f;
            main.startSpeed = 0.18f;
            main.startSize = Mathf.Clamp(Mathf.Max(size.x, size.z) * 0.45f, 0.25f, 1.6f);
            main.startColor = new Color(Grave.r * 0.8f, Grave.g * 0.8f, Grave.b * 0.8f, 0.22f);
            main.gravityModifier = -0.05f;
            // World space lets puffs stay behind when the host moves, so the mist trails.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 60;
            var emission = ps.emission;
            emission.rateOverTime = LegendFx.Many(8, 14);
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(Mathf.Max(0.3f, size.x * 0.8f),
                Mathf.Max(0.3f, tall * DimSize), Mathf.Max(0.3f, size.z * 0.8f));
            var col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient grad = new Gradient();
            // Alpha fades in to 0.35 at 30% of life and back out to 0, so particles never pop in
            // or out.
            grad.SetKeys(
                new GradientColorKey[] {
                    new GradientColorKey(Grave, 0f),
                    new GradientColorKey(ThreadTone, 1f) },
                new GradientAlphaKey[] {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(0.35f, 0.3f),
                    new GradientAlphaKey(0f, 1f) });
            col.color = grad;
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = Puff();
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ps.Play();
            return ps;
        }

        /// <summary>
        /// Hangs a point light and a wisp emitter on the eye transform; the light range grows with
        /// size, for example size 0.5 gives range 1.7.
        /// </summary>
        internal static void Eyes(Transform eye, float size)
        {
            if (eye == null || GUIManager.IsHeadless()) return;
            GameObject go = new GameObject("MP_DraugaEyes");
            go.transform.SetParent(eye, false);
            go.transform.localPosition = Vector3.zero;
            Light l = FxCalm.Calm(go.AddComponent<Light>());
            l.type = LightType.Point;
            l.shadows = LightShadows.None;
            l.color = Grave;
            l.intensity = 1.3f;
            l.range = 1.2f + size;
            ParticleSystem ps = Wisps(go.transform);
            if (ps != null)
            {
                var einit = ps.emission;
                // Raises the wisp rate from the default 4 to 7 for eyes only.
                einit.rateOverTime = 7f;
            }
        }

        /// <summary>
        /// Small sphere emitter of short-lived green motes that rise through negative gravity;
        /// returns null on a headless server or with no host.
        /// </summary>
        internal static ParticleSystem Wisps(Transform host)
        {
            if (host == null || GUIManager.IsHeadless()) return null;
            GameObject go = new GameObject("MP_DraugaWisps");
            go.transform.SetParent(host, false);
            ParticleSystem ps = FxCalm.Calm(go.AddComponent<ParticleSystem>());
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.playOnAwake = true;
            main.startLifetime = 0.9f;
            main.startSpeed = 0.12f;
            main.startSize = 0.05f;
            main.startColor = new Color(Grave.r, Grave.g, Grave.b, 0.8f);
            main.gravityModifier = -0.12f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 40;
            var emission = ps.emission;
            emission.rateOverTime = 4f;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.04f;
            var col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient grad = new Gradient();
            grad.SetKeys(
                new GradientColorKey[] {
                    new GradientColorKey(Grave, 0f),
                    new GradientColorKey(ThreadTone, 1f) },
                new GradientAlphaKey[] {
                    new GradientAlphaKey(0.9f, 0f),
                    new GradientAlphaKey(0f, 1f) });
            col.color = grad;
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = Puff();
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ps.Play();
            return ps;
        }

        /// <summary>
        /// Names must not contain '|', since they are joined and split on it; null names send an
        /// empty string, so receivers draw only the shape for kind.
        /// </summary>
        internal static void Share(DraugaLook kind, Vector3 at, float a, float b,
                                   params string[] names)
        {
            string joined = names == null ? "" : string.Join("|", names);
            // Without the routed RPC or the network there is no one to send to, so the effect is
            // built locally.
            if (ZRoutedRpc.instance == null || ZNet.instance == null)
            { Build(kind, at, a, b, joined); return; }
            ZPackage pkg = new ZPackage();
            pkg.Write((int)kind);
            pkg.Write(at);
            pkg.Write(a);
            pkg.Write(b);
            pkg.Write(joined);
            // Target 0 is the routed RPC broadcast id; the write order here must match the read
            // order in Heard.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, LookCall, new object[] { pkg });
        }

        /// <summary>
        /// Reads the fields in the same order Share wrote them; a malformed package or a failure in
        /// Build is logged instead of thrown into the RPC dispatch.
        /// </summary>
        internal static void Heard(long sender, ZPackage pkg)
        {
            try
            {
                int k = pkg.ReadInt();
                Vector3 at = pkg.ReadVector3();
                float a = pkg.ReadSingle(), b = pkg.ReadSingle();
                string names = pkg.ReadString();
                Build((DraugaLook)k, at, a, b, names);
            }
            catch (Exception ex) { LegendKit.Warn("a grave-light could not be shown", ex); }
        }

        /// <summary>
        /// Draws the shape for kind, then plays each joined name: sounds at the exact point, visual
        /// effects 0.2 above it at a kind-dependent scale. An unknown kind draws no shape but still
        /// plays names at scale 1.
        /// </summary>
        private static void Build(DraugaLook kind, Vector3 at, float a, float b,
                                  string joined)
        {
            if (GUIManager.IsHeadless()) return;
            float size = 1f;
            switch (kind)
            {
                // Pulse keeps at least radius 0.5 and 0.3 for its second value, so a zero packet
                // still shows a ring.
                case DraugaLook.Pulse:  GraveRing.Make(at, Mathf.Max(0.5f, a), Mathf.Max(0.3f, b), true); break;
                case DraugaLook.Circle:
                    GraveRing.Make(at, a, b, false);
                    GraveRing.Make(at, a, 1.1f, true);
                    size = LegendFx.Big(1f, 1.4f); break;
                case DraugaLook.Speak:  GraveRing.Make(LegendKit.Ground(at), a, b, true); break;
                case DraugaLook.Spike:
                    BoneSpike.Make(at, a, b, 1.5f);
                    size = Mathf.Clamp(b, 0.7f, 1.8f); break;
                case DraugaLook.Rise:   GraveRing.Make(at, 1.1f, 0.8f, true); break;
                case DraugaLook.Muster:
                    GraveRing.Make(at, a, b, true);
                    GraveRing.Make(at, a * 0.55f, b * 0.8f, true);
                    Web(3f);
                    size = LegendFx.Big(1.2f, 1.6f); break;
                // Crumble draws no ring; a only sets the scale of the named effects, clamped to
                // 0.5..2.
                case DraugaLook.Crumble: size = Mathf.Clamp(a, 0.5f, 2f); break;
            }
            if (string.IsNullOrEmpty(joined)) return;
            foreach (string n in joined.Split('|'))
            {
                if (string.IsNullOrEmpty(n)) continue;
                if (LegendFx.Heard(n)) { Sound(n, at); continue; }
                Show(n, at + Vector3.up * 0.2f, size);
            }
        }

        internal static void Show(string name, Vector3 at, float scale)
        {
            GameObject p = Fx(name);
            if (p != null) LegendFx.Show(p, at, Quaternion.identity, scale, 6f, FxNear.Push);
        }

        internal static void Hand(string name, Vector3 at)
        {
            GameObject p = Fx(name);
            if (p != null) LegendFx.Show(p, at, Quaternion.identity, 1f, 1f, FxNear.Hand);
        }

        internal static void Sound(string name, Vector3 at)
        {
            if (!string.IsNullOrEmpty(name)) LegendFx.Show(name, at, Quaternion.identity, 1f, 6f, FxNear.Ground);
        }

        /// <summary>
        /// On a miss, a missing prefab or a sound is cached as found (null or the untouched
        /// prefab), so later calls skip the lookup; visual prefabs get a shelved copy painted
        /// Grave.
        /// </summary>
        private static GameObject Fx(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (Tinted.TryGetValue(name, out GameObject quiet)) return quiet;
            GameObject from = LegendKit.Prefab(name);
            if (from == null || LegendFx.Heard(name)) { Tinted[name] = from; return from; }
            GameObject copy = Shelved(from);
            copy.name = "MP_Drauga_" + name;
            LegendKit.Paint(copy, Grave, 1.4f, 0f);
            Tinted[name] = copy;
            return copy;
        }

        /// <summary>
        /// Returns a new list in which every entry whose prefab has particles or lights points to a
        /// dimmed copy with all other settings carried over; other entries are the same EffectData
        /// objects. The input list is left unchanged, and null or empty input is returned as is.
        /// </summary>
        internal static EffectList Quiet(EffectList had)
        {
            if (had == null || had.m_effectPrefabs == null ||
                had.m_effectPrefabs.Length == 0) return had;
            EffectList.EffectData[] list = new EffectList.EffectData[had.m_effectPrefabs.Length];
            for (int i = 0; i < list.Length; i++)
            {
                EffectList.EffectData d = had.m_effectPrefabs[i];
                list[i] = d;
                GameObject s = d == null ? null : Dimmed(d.m_prefab);
                if (s != null)
                    list[i] = new EffectList.EffectData { m_prefab = s,
                        m_enabled = d.m_enabled, m_variant = d.m_variant,
                        m_attach = d.m_attach, m_follow = d.m_follow,
                        m_inheritParentRotation = d.m_inheritParentRotation,
                        m_inheritParentScale = d.m_inheritParentScale,
                        m_multiplyParentVisualScale = d.m_multiplyParentVisualScale,
                        m_randomRotation = d.m_randomRotation,
                        m_scale = d.m_scale, m_childTransform = d.m_childTransform };
            }
            return new EffectList { m_effectPrefabs = list };
        }

        /// <summary>
        /// Returns null when the prefab has neither particles nor lights, which tells Quiet to keep
        /// the original. Copies are keyed by prefab name, so two prefabs with the same name share
        /// one dimmed copy.
        /// </summary>
        private static GameObject Dimmed(GameObject from)
        {
            if (from == null || from.GetComponentInChildren<ParticleSystem>(true) == null
                             && from.GetComponentInChildren<Light>(true) == null) return null;
            string key = "dim:" + from.name;
            if (Tinted.TryGetValue(key, out GameObject quiet)) return quiet;
            GameObject copy = Shelved(from);
            copy.name = "MP_Drauga_Dim_" + from.name;
            Dim++;
            foreach (ParticleSystem p in copy.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = p.main;
                main.startSizeMultiplier *= DimSize;
                var em = p.emission;
                em.rateOverTimeMultiplier *= DimSize;
            }
            LegendKit.Paint(copy, Dusk, 0.45f, 0f);
            // Example: a light of intensity 2 and range 5 becomes intensity 0.7 and range 3,
            // tinted Dusk.
            foreach (Light l in copy.GetComponentsInChildren<Light>(true))
            {
                l.color = Dusk;
                l.intensity *= 0.35f;
                l.range *= DimSize;
            }
            FxCalm.Calm(copy);
            Tinted[key] = copy;
            return copy;
        }

        /// <summary>
        /// Copies a prefab under an inactive, persistent shelf, so copies never run while stored
        /// and survive scene loads.
        /// </summary>
        private static GameObject Shelved(GameObject from)
        {
            if (_shelf == null)
            {
                _shelf = new GameObject("MP_DraugaShelf");
                _shelf.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_shelf);
            }
            GameObject copy;
            bool not = ZNetView.m_forceDisableInit;
            // ZNetView initialisation is forced off only while instantiating, and the old value is
            // restored in finally even if Instantiate throws.
            ZNetView.m_forceDisableInit = true;
            try { copy = UnityEngine.Object.Instantiate(from, _shelf.transform); }
            finally
            {
                ZNetView.m_forceDisableInit = not;
            }
            // Network sync, area-effect and ZNetView components are stripped so the copy is only a
            // visual.
            foreach (ZSyncTransform s in copy.GetComponentsInChildren<ZSyncTransform>(true))
                UnityEngine.Object.DestroyImmediate(s);
            foreach (Aoe ae in copy.GetComponentsInChildren<Aoe>(true))
                UnityEngine.Object.DestroyImmediate(ae);
            foreach (ZNetView v in copy.GetComponentsInChildren<ZNetView>(true))
                UnityEngine.Object.DestroyImmediate(v);
            return copy;
        }

        /// <summary>
        /// Returns the prefab already registered under name; otherwise clones source in Grave,
        /// hides its meshes so only particles remain, and adds a tumbling skull head with a bone
        /// mesh, light, trail and wisps. Returns null if the clone fails.
        /// </summary>
        internal static GameObject SkullShot(string name, string source,
                                             string skull)
        {
            GameObject had = Jotunn.Managers.PrefabManager.Instance.GetPrefab(name);
            if (had != null) return had;
            GameObject kit = LegendKit.Clone(name, source, Grave, 0f, 0f);
            if (kit == null) return null;
            foreach (Renderer body in kit.GetComponentsInChildren<Renderer>(true))
                if (body is MeshRenderer || body is SkinnedMeshRenderer) body.enabled = false;
            foreach (ParticleSystem p in kit.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = p.main;
                main.startColor = new ParticleSystem.MinMaxGradient(
                    new Color(Grave.r, Grave.g, Grave.b, DimSize));
            }
            GameObject head = new GameObject("MP_DraugaSkull");
            head.transform.SetParent(kit.transform, false);
            head.AddComponent<SkullTumble>();
            GameObject cap = LegendKit.Prefab(skull);
            MeshFilter mound = cap == null ? null
                : cap.GetComponentInChildren<MeshFilter>(true);
            MeshRenderer moundMats = mound == null ? null
                : mound.GetComponent<MeshRenderer>();
            if (mound != null && mound.sharedMesh != null && moundMats != null)
            {
                GameObject piece = new GameObject("skull");
                piece.transform.SetParent(head.transform, false);
                // Scales the borrowed mesh so its bounds diagonal becomes 0.42 and recentres it on
                // the head. Example: diagonal 1.4 gives scale 0.3; the 0.05 floor avoids dividing
                // by a degenerate size.
                float full = Mathf.Max(0.05f, mound.sharedMesh.bounds.size.magnitude);
                float paced = 0.42f / full;
                piece.transform.localScale = Vector3.one * paced;
                piece.transform.localPosition = -mound.sharedMesh.bounds.center * paced;
                piece.AddComponent<MeshFilter>().sharedMesh = mound.sharedMesh;
                MeshRenderer tone = piece.AddComponent<MeshRenderer>();
                // Each material is copied before its emission is changed, so the source prefab's
                // materials stay untouched; null slots stay null.
                Material[] sheet = new Material[moundMats.sharedMaterials.Length];
                for (int s2 = 0; s2 < sheet.Length; s2++)
                    if (moundMats.sharedMaterials[s2] != null)
                    {
                        sheet[s2] = new Material(moundMats.sharedMaterials[s2]);
                        sheet[s2].name = "MP_DraugaSkullBone";
                        if (sheet[s2].HasProperty("_EmissionColor"))
                        {
                            sheet[s2].EnableKeyword("_EMISSION");
                            sheet[s2].SetColor("_EmissionColor", Grave * 0.35f);
                        }
                    }
                tone.sharedMaterials = sheet;
            }
            else Plugin.Log.LogWarning("Supporter legendaries: the game has no " + skull +
                                       " to lend the mound skull its bone, so it flies as grave-light alone.");
            Light warm = FxCalm.Calm(head.AddComponent<Light>());
            warm.type = LightType.Point;
            warm.color = Grave;
            warm.range = 3f;
            warm.intensity = 1.6f;
            warm.shadows = LightShadows.None;
            TrailRenderer tail = head.AddComponent<TrailRenderer>();
            tail.time = 0.35f;
            tail.startWidth = 0.22f;
            tail.endWidth = 0f;
            tail.minVertexDistance = 0.1f;
            tail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            tail.sharedMaterial = LegendKit.Energy(Grave);
            tail.startColor = new Color(Grave.r, Grave.g, Grave.b, 0.7f);
            tail.endColor = new Color(ThreadTone.r, ThreadTone.g, ThreadTone.b, 0f);
            Wisps(head.transform);
            return kit;
        }

        /// <summary>
        /// Removes particles and lights under the prefab's "attach" child except those under the
        /// child named by legend.Model, returning how many were removed; returns 0 when the legend
        /// is not shaped or either child is missing.
        /// </summary>
        internal static int Hush(GameObject prefab, Legend legend)
        {
            if (prefab == null || legend == null || !legend.Shaped) return 0;
            Transform attach = prefab.transform.Find("attach");
            Transform keep = attach == null ? null : attach.Find(legend.Model);
            if (attach == null || keep == null) return 0;
            int gone = 0;
            // The component array is a snapshot, so when destroying a parent object also destroys
            // children still listed, those entries read as null and are skipped.
            foreach (ParticleSystem p in attach.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (p == null || p.transform.IsChildOf(keep)) continue;
                // A particle system on attach itself loses only its components, because destroying
                // the attach object would also destroy the kept model.
                if (p.gameObject == attach.gameObject)
                {
                    ParticleSystemRenderer r = p.GetComponent<ParticleSystemRenderer>();
                    UnityEngine.Object.DestroyImmediate(p);
                    if (r != null) UnityEngine.Object.DestroyImmediate(r);
                }
                else UnityEngine.Object.DestroyImmediate(p.gameObject);
                gone++;
            }
            foreach (Light lt in attach.GetComponentsInChildren<Light>(true))
            {
                if (lt == null || lt.transform.IsChildOf(keep)) continue;
                foreach (LightFlicker f in lt.GetComponents<LightFlicker>())
                    UnityEngine.Object.DestroyImmediate(f);
                foreach (LightLod l in lt.GetComponents<LightLod>())
                    UnityEngine.Object.DestroyImmediate(l);
                UnityEngine.Object.DestroyImmediate(lt);
                gone++;
            }
            return gone;
        }

        /// <summary>
        /// Uses the DraugEye position when the held item has one; otherwise a point 0.9 above the
        /// right hand. A null player gives the origin.
        /// </summary>
        internal static Vector3 StaffHead(Player player)
        {
            if (player == null) return Vector3.zero;
            Transform head = HeadOf(player);
            if (head != null) return head.position;
            return OdinsTwinBlades.HandOf(player, false) + Vector3.up * 0.9f;
        }

        /// <summary>
        /// A cached head is reused while it is alive and active; otherwise the right-hand instance
        /// is searched, unless that exact instance is already known to have no DraugEye.
        /// </summary>
        private static Transform HeadOf(Player player)
        {
            if (Heads.TryGetValue(player, out Transform head) && head != null &&
                head.gameObject.activeInHierarchy) return head;
            Heads.Remove(player);
            VisEquipment vis = player.GetVisEquipment();
            GameObject right = vis == null || RightInstance == null
                ? null : RightInstance(vis);
            if (right == null) return null;
            if (NoEye.TryGetValue(player, out GameObject gone) && gone == right) return null;
            Transform found = Find(right.transform, "DraugEye");
            if (found == null) { NoEye[player] = right; return null; }
            NoEye.Remove(player);
            Heads[player] = found;
            return found;
        }

        /// <summary>
        /// Depth-first, parent before children, returning the first transform with that exact name.
        /// </summary>
        private static Transform Find(Transform root, string name)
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
        /// Starts a new walk only when none is running and half a second has passed (or the clock
        /// went backwards), then handles up to 24 slots per call. Example: 60 characters take three
        /// calls (0-23, 24-47, 48-59), after which the cursor returns to -1.
        /// </summary>
        private static void SweepBodies()
        {
            var all = Character.GetAllCharacters();
            if (_bodyCursor < 0)
            {
                if (_bodiesFrom >= 0f && UnityEngine.Time.time - _bodiesFrom < 0.5f &&
                    UnityEngine.Time.time >= _bodiesFrom) return;
                _bodiesFrom = UnityEngine.Time.time;
                _bodyCursor = 0;
            }
            int end = Mathf.Min(all.Count, _bodyCursor + BodiesPerFrame);
            // The count is rechecked on every call, so a list that shrank between calls just ends
            // the walk early.
            for (int i = _bodyCursor; i < end && i < all.Count; i++)
            {
                Character body = all[i];
                // Players and bodies that already have a risen host are skipped, so each body is
                // woken once.
                if (body == null || body.IsPlayer() || RisenHost.Of(body) != null) continue;
                ZNetView drop = Draugadrottinn.ViewOf != null ? Draugadrottinn.ViewOf(body) : null;
                if (drop == null || !drop.IsValid() || drop.GetZDO() == null) continue;
                if (!drop.GetZDO().GetBool(Draugadrottinn.RisenKey)) continue;
                RisenHost.Wake(body, drop);
            }
            // -1 marks the walk as done, which starts the half-second wait.
            _bodyCursor = end >= all.Count ? -1 : end;
        }

        /// <summary>
        /// Runs the body walk on every call; the cache pruning and eye brightness pass are limited
        /// to once per half second. Does nothing on a headless server.
        /// </summary>
        internal static void Sweep(Player me)
        {
            if (GUIManager.IsHeadless()) return;
            SweepBodies();
            if (UnityEngine.Time.time - _swept < 0.5f) return;
            _swept = UnityEngine.Time.time;
            Stale.Clear();
            foreach (KeyValuePair<Player, Transform> pair in Heads)
                if (pair.Key == null) Stale.Add(pair.Key);
            foreach (Player p in Stale) Heads.Remove(p);
            Stale.Clear();
            foreach (KeyValuePair<Player, GameObject> pair in NoEye)
                if (pair.Key == null || pair.Value == null) Stale.Add(pair.Key);
            foreach (Player p in Stale) NoEye.Remove(p);
            Vector3 from = me != null ? me.transform.position : Vector3.zero;
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null) continue;
                // 2500 is 50 squared, so only players within 50 units of me (or of the origin when
                // me is null) are updated.
                if ((player.transform.position - from).sqrMagnitude > 2500f) continue;
                StaffEyes eyes = StaffEyes.On(HeadOf(player));
                if (eyes == null) continue;
                if (player == me)
                {
                    ItemDrop.ItemData weapon = player.GetCurrentWeapon();
                    int standing = Draugadrottinn.Standing();
                    // Own brightness rises with weapon growth, standing and web. Example: growth
                    // 0.5, standing 3, no web gives 0.1+0.36+0.09=0.55; all at full gives 1.3.
                    // Other players get a fixed 0.55.
                    eyes.Want = 0.1f + 0.72f * LegendGrowth.Grown(weapon)
                        + 0.18f * Mathf.Clamp01(standing / 6f) + 0.3f * WebNow;
                }
                else eyes.Want = 0.55f;
            }
        }
    }
}
