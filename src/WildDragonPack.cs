/*
 * Swaps the "Visual" child of each wild dragon prefab and its baby prefab for a body from the pack
 * bundle, scaled to the length of the body it replaces. The old visual, eye and death effects are
 * moved aside so they can be restored. Follow compares the wanted state with the last state it
 * applied and calls Dress or Undress on every prefab only when that state changes. Before clears
 * that state when the sculpt setting flips, so the next Follow dresses again. Dress also repaints
 * materials, adds missing anchor bones, measures the back for the saddle and records a fit entry
 * for diagnostics.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    /// Dresses the wild dragons and their babies in the pack bundle's bodies, fitted to the
    /// native dragon's length, and keeps the old visual aside so it can be put back.
    internal static class WildDragonPack
    {
        /// <summary>
        /// Asset names are built from this prefix, the kind key and a stage index, and painted
        /// materials are named with it too.
        /// </summary>
        internal const string BundleName = "mp_packdragons.bundle";
        internal const string Prefix = "MP_PackDragon_";
        /// <summary>
        /// Bone names looked up by Find: the head steers Face and eye aliases, the seat bone
        /// anchors the back measurement and gets an alias when the body lacks it.
        /// </summary>
        internal const string HeadBone = "Head";
        internal const string SeatBone = "Spine1";
        /// <summary>
        /// Full adult length in metres; NativeLength multiplies it by a stage's fraction from
        /// Stages.
        /// </summary>
        internal const float AdultLength = 26f;
        /// <summary>
        /// Length used whenever ModerLength cannot trust the host mesh bounds.
        /// </summary>
        internal const float ModerFallback = 13f;
        /// <summary>
        /// Stage index used for adult bodies; it is the last index of Stages.
        /// </summary>
        internal const int Grown = 4;

        /// <summary>
        /// Null counts as off in On.
        /// </summary>
        internal static Synced<bool> Enabled;
        /// <summary>
        /// Created lazily by Stash; use the property, not this field.
        /// </summary>
        private static GameObject _stash;
        /// <summary>
        /// The most recent host material Dress has seen, used as the paint base when a prefab has
        /// no host renderer of its own.
        /// </summary>
        internal static Material Skin;

        /// <summary>
        /// Texture copies in Ice and Calm are square and at most this many pixels on a side.
        /// </summary>
        internal const int CalmSize = 1024;
        /// <summary>
        /// Knee, slope and grey amount for Calm, on the 0 to 255 channel scale; a worked pixel is
        /// traced inside Calm.
        /// </summary>
        internal const int CalmKnee = 95;
        internal const float CalmSlope = 0.27f;
        internal const float CalmGrey = 0.3f;

        internal static bool On { get { return Enabled != null && Enabled.Value; } }

        internal static bool HasBundle { get { return Bundles.Present(BundleName); } }

        /// <summary>
        /// Babies share the adult type, so a "Baby" prefix is stripped first: "BabyFrost" looks up
        /// "Frost". Unknown keys, null and empty return null.
        /// </summary>
        internal static PackDragonType TypeOf(string key)
        {
            if (string.IsNullOrEmpty(key)) { return null; }
            if (key.StartsWith("Baby", StringComparison.Ordinal)) { key = key.Substring(4); }
            PackDragonType type;
            Types.TryGetValue(key, out type);
            return type;
        }

        /// <summary>
        /// The stage is clamped to the range of Stages, so AssetOf("Forest", 4) and
        /// AssetOf("Forest", 9) both give "MP_PackDragon_Forest_4", and -1 gives "_0".
        /// </summary>
        internal static string AssetOf(string key, int stage)
        {
            return Prefix + key + "_" + Mathf.Clamp(stage, 0, Stages.Length - 1).ToString();
        }

        /// <summary>
        /// Returns null rather than failing when the bundle is absent or lacks the asset.
        /// </summary>
        internal static GameObject Model(string key, int stage)
        {
            string asset = AssetOf(key, stage);
            if (!HasBundle || !Bundles.Holds(BundleName, asset)) { return null; }
            return Bundles.Prefab(BundleName, asset);
        }

        /// <summary>
        /// PackDragonBody is the marker Dress adds as its last step, so a half-finished Dress does
        /// not count as worn.
        /// </summary>
        internal static bool Worn(GameObject creature)
        {
            return creature != null && creature.GetComponent<PackDragonBody>() != null;
        }

        /// <summary>
        /// Uses the same "Baby" prefixed key as Dress; null until Dress has been attempted for that
        /// creature.
        /// </summary>
        internal static PackDragonFit FitOf(string key, bool baby)
        {
            PackDragonFit fit;
            Fits.TryGetValue((baby ? "Baby" : "") + key, out fit);
            return fit;
        }

        /// <summary>
        /// Turns the model's stage fraction into a length in the model's unscaled units. For stage
        /// 4 and a model with localScale.x of 2, this gives 0.9 * 26 / 2 = 11.7. A near-zero scale
        /// returns 0, which Dress rejects as "no size".
        /// </summary>
        internal static float NativeLength(GameObject model, int stage)
        {
            float scale = model != null ? Mathf.Abs(model.transform.localScale.x) : 0f;
            if (scale < 0.0001f) { return 0f; }
            return Stages[Mathf.Clamp(stage, 0, Stages.Length - 1)] * AdultLength / scale;
        }

        /// <summary>
        /// Inactive holder for the visuals taken off the prefabs, so they neither render nor run;
        /// DontDestroyOnLoad keeps them alive across scene loads.
        /// </summary>
        private static GameObject Stash
        {
            get
            {
                if (_stash == null)
                {
                    _stash = new GameObject("MP_PackDragonKept");
                    _stash.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(_stash);
                }
                return _stash;
            }
        }

        /// A change of the sculpt setting takes the pack bodies off, so the next Follow dresses afresh.
        internal static void Before()
        {
            // _sculptSeen starts at -1, so the first call only records the setting. Undressing
            // happens only while pack bodies are on (_followed is 1); resetting _followed to -1
            // makes the next Follow differ from it and run All again.
            int sculpt = WildDragonSculpt.On ? 1 : 0;
            if (_sculptSeen >= 0 && sculpt != _sculptSeen && _followed == 1)
            {
                All(false);
                _followed = -1;
            }
            _sculptSeen = sculpt;
        }

        internal static void Follow()
        {
            if (ZNetScene.instance == null) { return; }
            // 0 means the pack bodies should be off, 1 means on; they come off when the setting is
            // off, LegendFx.Blind is set or the bundle is missing.
            int state = !On || LegendFx.Blind || !HasBundle ? 0 : 1;
            // Acts only on a change of state, so repeated calls cost nothing after the first.
            if (_followed == state) { return; }
            _followed = state;
            All(state == 1);
        }

        /// <summary>
        /// Visits the adult and baby prefab of every kind; kinds whose prefab the scene does not
        /// know are skipped.
        /// </summary>
        private static void All(bool dress)
        {
            if (ZNetScene.instance == null) { return; }
            foreach (WildDragonKind kind in WildDragons.Kinds)
            {
                foreach (bool baby in new bool[] { false, true })
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(baby ? WildDragonBabies.PrefabOf(kind) : kind.Prefab);
                    if (prefab == null) { continue; }
                    if (dress) { Dress(prefab, kind.Key, baby); }
                    else { Undress(prefab, kind.Key, baby); }
                }
            }
        }

        /// <summary>
        /// Searches the whole hierarchy including inactive objects and the root itself, returning
        /// the first match in the order GetComponentsInChildren yields.
        /// </summary>
        internal static Transform Find(Transform root, string name)
        {
            if (root == null || string.IsNullOrEmpty(name)) { return null; }
            foreach (Transform child in root.GetComponentsInChildren<Transform>(true))
            {
                if (child.name == name) { return child; }
            }
            return null;
        }

        /// <summary>
        /// Returns false without change for null input, an already dressed prefab or while
        /// LegendFx.Blind is set. The fit entry is stored before any work so every failure leaves
        /// its reason in Fits.
        /// </summary>
        internal static bool Dress(GameObject prefab, string key, bool baby)
        {
            if (prefab == null || string.IsNullOrEmpty(key) || Worn(prefab) || LegendFx.Blind) { return false; }
            string fitKey = (baby ? "Baby" : "") + key;
            // Adults wear the Grown stage asset, babies stage 0.
            int stage = baby ? 0 : Grown;
            PackDragonType type = TypeOf(key);
            // A baby whose whelp body is ready takes the whelp type, asset, model, length and
            // scale instead of the pack ones.
            bool whelp = baby && WhelpBodies.Ready(key);
            if (whelp) { type = WhelpBodies.Type; }
            PackDragonFit fit = new PackDragonFit
            {
                Key = fitKey,
                Asset = whelp ? WhelpBodies.AssetOf(0, key) : AssetOf(key, stage),
                Type = type != null ? type.Name : "",
                Stage = stage
            };
            Fits[fitKey] = fit;
            GameObject made = null;
            try
            {
                GameObject model = whelp ? WhelpBodies.Model(0, key) : Model(key, stage);
                // A missing type fails here too, since type.Name and the type's bone names are
                // needed further on.
                if (model == null || type == null)
                {
                    fit.Why = "no " + fit.Asset + " in " + BundleName;
                    return false;
                }
                Animator animator = model.GetComponentInChildren<Animator>(true);
                SkinnedMeshRenderer[] skins = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                if (animator == null || animator.runtimeAnimatorController == null || skins.Length == 0)
                {
                    fit.Why = fit.Asset + " has no animator, controller or skinned body";
                    return false;
                }
                Transform visual = prefab.transform.Find("Visual");
                Humanoid body = prefab.GetComponent<Humanoid>();
                if (visual == null || body == null)
                {
                    fit.Why = "the creature has no Visual or Humanoid";
                    return false;
                }
                // A sculpted body is taken off first so the prefab ends up with only one
                // replacement visual.
                if (WildDragonSculpt.Worn(prefab)) { WildDragonSculpt.Undress(prefab, key, baby); }
                SkinnedMeshRenderer host = WildDragonLook.Host(prefab);
                if (host != null && host.sharedMaterial != null) { Skin = host.sharedMaterial; }
                float ownLength = whelp ? WhelpBodies.ModelLength(model) : NativeLength(model, stage);
                // Length of the body being replaced, which the new one is scaled to match.
                float moderLength = ModerLength(prefab, host);
                if (ownLength < 0.1f)
                {
                    fit.Why = fit.Asset + " has no size";
                    return false;
                }
                // Made under the prefab with local placement, then reset to the origin and turned
                // head forward by Face.
                made = UnityEngine.Object.Instantiate(model, prefab.transform, false);
                // Named "Visual" so lookups of that child, including the one in Undress, find the
                // new body; the old one is moved out below, so only one child of that name
                // remains.
                made.name = "Visual";
                made.transform.localPosition = Vector3.zero;
                made.transform.localRotation = Face(made.transform);
                // For pack bodies the scale makes the new length equal the old: a Moder length of
                // 13 against an own length of 11.7 gives a fit of about 1.11.
                fit.Fit = whelp ? WhelpBodies.FitFor(0, key, 0.15f, 0f, 0) : moderLength / ownLength;
                made.transform.localScale = Vector3.one * fit.Fit;
                // Takes the old visual's place among the prefab's children.
                made.transform.SetSiblingIndex(visual.GetSiblingIndex());
                Kept kept = new Kept
                {
                    Visual = visual.gameObject,
                    Eye = body.m_eye,
                    Death = body.m_deathEffects?.m_effectPrefabs
                };
                // The old visual is moved into the stash, not destroyed; the Stashed entry is what
                // Undress and KeptVisual treat as "dressed".
                visual.SetParent(Stash.transform, false);
                Stashed[prefab] = kept;
                int bones = Prepare(made, key, host != null ? host.sharedMaterial : Skin, true);
                fit.Skins = skins.Length;
                fit.Bones = bones;
                fit.ModerLength = moderLength;
                // Stored after scaling, so for pack bodies it matches moderLength.
                fit.OwnLength = ownLength * fit.Fit;
                fit.Aliases = Aliases(made.transform, type, body, kept);
                // Whelp bodies are not measured for a saddle.
                if (!whelp) { MeasureBack(prefab, made); }
                DumpLooks(prefab);
                // The old ragdoll no longer matches the new body, so it leaves the death effects.
                if (body.m_deathEffects != null && kept.Death != null)
                {
                    // Keeps entries that are null, have no prefab or carry no Ragdoll; kept.Death
                    // still holds the full original array for Undress.
                    List<EffectList.EffectData> effects = new List<EffectList.EffectData>();
                    foreach (EffectList.EffectData effect in kept.Death)
                    {
                        if (effect == null || effect.m_prefab == null || effect.m_prefab.GetComponent<Ragdoll>() == null)
                        {
                            effects.Add(effect);
                        }
                    }
                    body.m_deathEffects.m_effectPrefabs = effects.ToArray();
                }
                PackDragonBody worn = prefab.AddComponent<PackDragonBody>();
                worn.Key = key;
                worn.Baby = baby;
                fit.Why = "";
                Say(fitKey, "wears the " + type.Name + " body from " + fit.Asset + ": " + fit.Skins.ToString() + " skinned renderer, " +
                    fit.Bones.ToString() + " bones, " + F(fit.OwnLength) + " m long at size 1 against Moder's " + F(moderLength) + " m, " +
                    fit.Aliases.ToString() + " anchor bones added");
                return true;
            }
            catch (Exception e)
            {
                fit.Why = e.Message;
                Say(fitKey, "keeps its old body after a slip (" + e.Message + ")");
                // If the old visual was already stashed, Undress moves it back and removes the new
                // body; otherwise only the new copy exists and is destroyed here.
                if (Stashed.ContainsKey(prefab)) { Undress(prefab, key, baby); }
                else if (made != null) { UnityEngine.Object.DestroyImmediate(made); }
                return false;
            }
        }

        /// <summary>
        /// Null when the prefab is not dressed.
        /// </summary>
        internal static GameObject KeptVisual(GameObject prefab)
        {
            Kept kept;
            if (prefab == null || !Stashed.TryGetValue(prefab, out kept)) { return null; }
            return kept.Visual;
        }

        /// <summary>
        /// AlwaysAnimate keeps the body animating when off screen, and root motion is off so clips
        /// do not move the object themselves. Returns the largest bone count of any skinned
        /// renderer, or 0 when there are none.
        /// </summary>
        internal static int Prepare(GameObject made, string key, Material skin, bool paint = true)
        {
            Animator animator = made.GetComponentInChildren<Animator>(true);
            if (animator != null)
            {
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                animator.applyRootMotion = false;
                // Added only when absent, so preparing the same body twice does not stack
                // components.
                if (animator.GetComponent<CharacterAnimEvent>() == null)
                {
                    animator.gameObject.AddComponent<CharacterAnimEvent>();
                }
            }
            int bones = 0;
            foreach (SkinnedMeshRenderer renderer in made.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (paint)
                {
                    Material[] materials = renderer.sharedMaterials;
                    for (int i = 0; i < materials.Length; i++)
                    {
                        // Each material slot gets a painted copy from the cache; null slots stay
                        // null.
                        materials[i] = Paint(key, skin, materials[i]);
                    }
                    renderer.sharedMaterials = materials;
                }
                // Keeps renderer bounds following the animated pose, so the body is not culled by
                // stale bounds.
                renderer.updateWhenOffscreen = true;
                bones = Mathf.Max(bones, renderer.bones != null ? renderer.bones.Length : 0);
            }
            return bones;
        }

        /// <summary>
        /// Gives outside code access to MeasureBack, which records the result in BackLift.
        /// </summary>
        internal static void MeasureBackOf(GameObject creature, GameObject made)
        {
            MeasureBack(creature, made);
        }

        /// <summary>
        /// Logs each renderer's materials and each light for diagnosis only; any error is logged
        /// and ignored.
        /// </summary>
        private static void DumpLooks(GameObject prefab)
        {
            try
            {
                foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
                {
                    foreach (Material material in renderer.sharedMaterials)
                    {
                        if (material == null) { continue; }
                        string emission = material.HasProperty(LegendLit.Emission) ? material.GetColor(LegendLit.Emission).ToString("F2") : "-";
                        string map = material.HasProperty(EmissionMap) && material.GetTexture(EmissionMap) != null ? material.GetTexture(EmissionMap).name : "none";
                        Plugin.Log.LogDebug("Dragon looks: " + prefab.name + " / " + renderer.name + " (" + renderer.GetType().Name +
                            (renderer.enabled ? "" : ", off") + ") " + material.name + " shader " + material.shader.name + " emission " + emission +
                            (material.IsKeywordEnabled("_EMISSION") ? " on" : " off") + " map " + map);
                    }
                }
                foreach (Light light in prefab.GetComponentsInChildren<Light>(true))
                {
                    Plugin.Log.LogDebug("Dragon looks: " + prefab.name + " light " + light.name + " " + light.intensity.ToString() + " range " + light.range.ToString());
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Dragon looks: " + e.Message);
            }
        }

        /// <summary>
        /// A NaN result means nothing could be measured and leaves BackLift unchanged.
        /// </summary>
        private static void MeasureBack(GameObject prefab, GameObject made)
        {
            float lift = MeasureLift(prefab, made);
            if (float.IsNaN(lift)) { return; }
            string name = Utils.GetPrefabName(prefab);
            // Keyed by prefab name, so a later measurement of the same prefab replaces the earlier
            // one.
            BackLift[name] = lift;
            Plugin.Log.LogInfo("Pack dragons: " + name + " has its back " + lift.ToString("0.00") + " above its seat bone, so the saddle sits there.");
        }

        /// How far the top of the back stands above the seat bone, from the spine's vertices near it.
        internal static float MeasureLift(GameObject prefab, GameObject made)
        {
            try
            {
                Transform seat = Find(made.transform, SeatBone);
                SkinnedMeshRenderer skin = made.GetComponentInChildren<SkinnedMeshRenderer>(true);
                if (seat == null || skin == null || skin.sharedMesh == null || !skin.sharedMesh.isReadable) { return float.NaN; }
                // Maps mesh-local vertices into the prefab's local space; the vertices are the
                // mesh's bind pose, not the animated pose.
                Matrix4x4 toPrefab = prefab.transform.worldToLocalMatrix * skin.transform.localToWorldMatrix;
                Vector3 seatPoint = prefab.transform.InverseTransformPoint(seat.position);
                Vector3[] vertices = skin.sharedMesh.vertices;
                BoneWeight[] weights = skin.sharedMesh.boneWeights;
                Transform[] bones = skin.bones;
                List<Vector3> spine = new List<Vector3>();
                // Marks bones whose lower-case name contains spine, back, chest, pelvis or hip.
                bool[] backBones = new bool[bones != null ? bones.Length : 0];
                for (int i = 0; i < backBones.Length; i++)
                {
                    string name = bones[i] != null ? bones[i].name.ToLowerInvariant() : "";
                    backBones[i] = name.Contains("spine") || name.Contains("back") || name.Contains("chest") || name.Contains("pelvis") || name.Contains("hip");
                }
                for (int i = 0; i < vertices.Length; i++)
                {
                    // A vertex counts as spine when its first bone weight index points at a marked
                    // bone.
                    int bone = weights != null && i < weights.Length ? weights[i].boneIndex0 : -1;
                    if (bone >= 0 && bone < backBones.Length && backBones[bone]) { spine.Add(vertices[i]); }
                }
                // With 50 or fewer spine vertices the measurement falls back to the whole mesh.
                Vector3[] points = spine.Count > 50 ? spine.ToArray() : vertices;
                Plugin.Log.LogInfo("Pack dragons: measuring the back on " + points.Length.ToString() + " of " + vertices.Length.ToString() + " vertices (spine only).");
                float halfWidth = 0f;
                foreach (Vector3 vertex in points)
                {
                    Vector3 point = toPrefab.MultiplyPoint3x4(vertex);
                    halfWidth = Mathf.Max(halfWidth, Mathf.Abs(point.x));
                }
                // Vertices within this distance of the seat in both x and z are sampled; it is at
                // least 0.25 and grows with the body's half width, so a half width of 3 gives
                // 0.36.
                float reach = Mathf.Max(0.25f, halfWidth * 0.12f);
                List<float> heights = new List<float>();
                foreach (Vector3 vertex in points)
                {
                    Vector3 point = toPrefab.MultiplyPoint3x4(vertex);
                    if (Mathf.Abs(point.x - seatPoint.x) < reach && Mathf.Abs(point.z - seatPoint.z) < reach)
                    {
                        heights.Add(point.y);
                    }
                }
                heights.Sort();
                // Takes the 75th percentile height rather than the maximum: with 20 samples, index
                // 15 of the sorted list.
                float top = heights.Count > 0 ? heights[Mathf.Clamp((int)(heights.Count * 0.75f), 0, heights.Count - 1)] : float.MinValue;
                // No sampled vertex near the seat yields NaN.
                return top > float.MinValue ? top - seatPoint.y : float.NaN;
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Pack dragons: could not measure the back: " + e.Message);
                return float.NaN;
            }
        }

        /// <summary>
        /// Returns true only when a stashed visual was put back. With nothing stashed it only
        /// strips a stray marker and returns false.
        /// </summary>
        internal static bool Undress(GameObject prefab, string key, bool baby)
        {
            if (prefab == null) { return false; }
            PackDragonBody worn = prefab.GetComponent<PackDragonBody>();
            Kept kept;
            if (!Stashed.TryGetValue(prefab, out kept))
            {
                if (worn != null) { UnityEngine.Object.DestroyImmediate(worn); }
                return false;
            }
            try
            {
                Transform visual = prefab.transform.Find("Visual");
                // Remembers where the current Visual sits so the restored one takes the same
                // place; without a Visual it goes last.
                int index = visual != null ? visual.GetSiblingIndex() : prefab.transform.childCount;
                // Any Visual other than the kept one is the pack body and is destroyed.
                if (visual != null && visual.gameObject != kept.Visual)
                {
                    UnityEngine.Object.DestroyImmediate(visual.gameObject);
                }
                if (kept.Visual != null)
                {
                    kept.Visual.transform.SetParent(prefab.transform, false);
                    // Clamped because destroying the pack body can leave fewer children than the
                    // remembered index.
                    kept.Visual.transform.SetSiblingIndex(Mathf.Min(index, prefab.transform.childCount - 1));
                }
                Humanoid body = prefab.GetComponent<Humanoid>();
                if (body != null)
                {
                    // Restores the original eye and the full death effects array, including the
                    // ragdoll Dress removed.
                    body.m_eye = kept.Eye;
                    if (body.m_deathEffects != null && kept.Death != null)
                    {
                        body.m_deathEffects.m_effectPrefabs = kept.Death;
                    }
                }
                if (worn != null) { UnityEngine.Object.DestroyImmediate(worn); }
                Stashed.Remove(prefab);
                // With sculpting on, the creature goes straight into its sculpted body instead of
                // staying in the original visual.
                bool sculpted = WildDragonSculpt.On && WildDragonSculpt.Dress(prefab, key, baby);
                Say((baby ? "Baby" : "") + key, "takes its pack body off again" + (sculpted ? " and wears its sculpted body" : ""));
                return true;
            }
            catch (Exception e)
            {
                Say((baby ? "Baby" : "") + key, "could not take its pack body off (" + e.Message + ")");
                return false;
            }
        }

        /// Turns the model in quarter turns so its head points forward.
        internal static Quaternion Face(Transform made)
        {
            // Without a head bone, or with the head straight above or below the root, no turn is
            // applied.
            Transform head = Find(made, HeadBone);
            if (head == null) { return Quaternion.identity; }
            Vector3 local = made.InverseTransformPoint(head.position);
            if (local.x * local.x + local.z * local.z < 0.0001f) { return Quaternion.identity; }
            // Atan2 of x over z is the head's yaw from the forward axis, rounded to a quarter
            // turn. A head at (1, 0, 0.2) gives about 78.7 degrees, rounded to 90, and the model
            // is turned by -90 to face forward.
            float angle = Mathf.Round(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg / 90f) * 90f;
            return Quaternion.Euler(0f, -angle, 0f);
        }

        /// <summary>
        /// Takes the larger of the host mesh's z and y extents, scaled by the host's world z scale
        /// and divided by the prefab's own x scale. Bounds of z 10 and y 6 with a host scale of 2
        /// on a prefab of scale 1.5 give 13.3. Results outside 4 to 40, including NaN, fall back to
        /// ModerFallback.
        /// </summary>
        internal static float ModerLength(GameObject prefab, SkinnedMeshRenderer host)
        {
            if (host == null || host.sharedMesh == null || prefab == null) { return ModerFallback; }
            float scale = Mathf.Max(0.0001f, Mathf.Abs(prefab.transform.localScale.x));
            Bounds bounds = host.sharedMesh.bounds;
            float length = Mathf.Max(bounds.size.z, bounds.size.y) * Mathf.Abs(host.transform.lossyScale.z) / scale;
            if (!(length > 4f) || !(length < 40f)) { return ModerFallback; }
            return length;
        }

        /// <summary>
        /// Only an eye that lived inside the old visual needs re-homing; an eye elsewhere on the
        /// prefab stays valid, so no name is passed.
        /// </summary>
        private static int Aliases(Transform made, PackDragonType type, Humanoid body, Kept kept)
        {
            string eyeName = kept.Eye != null && kept.Visual != null && kept.Eye.IsChildOf(kept.Visual.transform) ? kept.Eye.name : null;
            return Aliases(made, type, body, eyeName);
        }

        /// Adds the bones the creature's attacks and eye look up by name but the new body lacks.
        internal static int Aliases(Transform made, PackDragonType type, Humanoid body, string eyeName)
        {
            // Needs a non-null type for its bone names. The count includes the eye even when a
            // bone of that name already existed.
            int added = 0;
            Transform head = Find(made, HeadBone);
            // Attack joints are hung on the type's mouth bone, or the head when the body has no
            // such bone.
            Transform mouth = Find(made, type.Mouth) ?? head;
            if (Find(made, SeatBone) == null)
            {
                Transform back = Find(made, type.Back);
                if (back != null && Alias(back, SeatBone) != null) { added++; }
            }
            if (mouth != null && body.m_defaultItems != null)
            {
                foreach (GameObject item in body.m_defaultItems)
                {
                    ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                    if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) { continue; }
                    // The primary and secondary attack of each default item are checked, and a
                    // joint gets an alias only when the new body has no bone of that name.
                    foreach (Attack attack in new Attack[] { drop.m_itemData.m_shared.m_attack, drop.m_itemData.m_shared.m_secondaryAttack })
                    {
                        string joint = attack != null ? attack.m_attackOriginJoint : null;
                        if (!string.IsNullOrEmpty(joint) && Find(made, joint) == null && Alias(mouth, joint) != null) { added++; }
                    }
                }
            }
            if (!string.IsNullOrEmpty(eyeName) && head != null)
            {
                Transform eye = Find(made, eyeName) ?? Alias(head, eyeName);
                body.m_eye = eye;
                added++;
            }
            return added;
        }

        /// <summary>
        /// An empty child at zero offset and rotation, so it follows the bone it hangs under.
        /// </summary>
        private static Transform Alias(Transform under, string name)
        {
            GameObject alias = new GameObject(name);
            alias.transform.SetParent(under, false);
            alias.transform.localPosition = Vector3.zero;
            alias.transform.localRotation = Quaternion.identity;
            return alias.transform;
        }

        /// <summary>
        /// Cached by kind key and source material name, so every renderer and prefab of one kind
        /// shares one painted material per source; a destroyed cached material is rebuilt.
        /// </summary>
        private static Material Paint(string key, Material skin, Material ours)
        {
            if (ours == null) { return null; }
            string cacheKey = key + "|" + ours.name;
            Material painted;
            if (Painted.TryGetValue(cacheKey, out painted) && painted != null) { return painted; }
            Material made = Game(key, skin, ours);
            Painted[cacheKey] = made;
            return made;
        }

        /// Recolours a dark skin between two ice tones by its brightness.
        internal static Texture Ice(Texture dark)
        {
            // Only textures whose name ends in "HP" are recoloured; others pass through unchanged.
            if (dark == null || !dark.name.EndsWith("HP", StringComparison.Ordinal)) { return dark; }
            Texture cached;
            if (Iced.TryGetValue(dark, out cached) && cached != null) { return cached; }
            Texture result = dark;
            try
            {
                int size = Mathf.Min(CalmSize, Mathf.Max(dark.width, dark.height));
                // Blit rescales the source into a square sRGB target of at most CalmSize, which is
                // then read back into a readable copy; the previous active target is restored
                // before release.
                RenderTexture temporary = RenderTexture.GetTemporary(size, size, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                RenderTexture previous = RenderTexture.active;
                Graphics.Blit(dark, temporary);
                RenderTexture.active = temporary;
                Texture2D copy = new Texture2D(size, size, TextureFormat.RGBA32, true, false);
                copy.ReadPixels(new Rect(0f, 0f, size, size), 0, 0, false);
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(temporary);
                Color32[] pixels = copy.GetPixels32();
                for (int i = 0; i < pixels.Length; i++)
                {
                    Color32 pixel = pixels[i];
                    // Luminance is boosted by 1.9 and clamped, so a grey of 100 gives 100 / 255 *
                    // 1.9, about 0.75, of the way from IceDark to IceLight; alpha is kept.
                    float light = Mathf.Clamp01((0.299f * pixel.r + 0.587f * pixel.g + 0.114f * pixel.b) / 255f * 1.9f);
                    Color tone = Color.Lerp(IceDark, IceLight, light);
                    pixels[i] = new Color32((byte)(tone.r * 255f), (byte)(tone.g * 255f), (byte)(tone.b * 255f), pixel.a);
                }
                copy.SetPixels32(pixels);
                // Builds mipmaps from the edited pixels; the second Apply after copying the
                // sampling settings releases the CPU copy.
                copy.Apply(true, false);
                copy.name = dark.name + "_Ice";
                copy.wrapMode = dark.wrapMode;
                copy.filterMode = dark.filterMode;
                copy.anisoLevel = dark.anisoLevel;
                copy.Apply(false, true);
                result = copy;
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Pack dragons: could not frost " + dark.name + ": " + e.Message);
            }
            // The original is cached when the copy fails, so a failing texture is not retried.
            Iced[dark] = result;
            return result;
        }

        /// Compresses the bright end of a skin and greys it a little, so pale parts do not burn white.
        internal static Texture Calm(Texture bright)
        {
            // Only textures whose name ends in "HP" are toned; others pass through unchanged.
            if (bright == null || !bright.name.EndsWith("HP", StringComparison.Ordinal)) { return bright; }
            Texture cached;
            if (Calmed.TryGetValue(bright, out cached) && cached != null) { return cached; }
            Texture result = bright;
            try
            {
                int size = Mathf.Min(CalmSize, Mathf.Max(bright.width, bright.height));
                RenderTexture temporary = RenderTexture.GetTemporary(size, size, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                RenderTexture previous = RenderTexture.active;
                Graphics.Blit(bright, temporary);
                RenderTexture.active = temporary;
                Texture2D copy = new Texture2D(size, size, TextureFormat.RGBA32, true, false);
                copy.ReadPixels(new Rect(0f, 0f, size, size), 0, 0, false);
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(temporary);
                Color32[] pixels = copy.GetPixels32();
                for (int i = 0; i < pixels.Length; i++)
                {
                    Color32 pixel = pixels[i];
                    // Pixels whose brightest channel is at or below the knee are untouched.
                    int peak = Mathf.Max(pixel.r, Mathf.Max(pixel.g, pixel.b));
                    if (peak <= CalmKnee) { continue; }
                    float over = (peak - CalmKnee) / 160f;
                    // Above the knee, the brightest channel keeps only CalmSlope of its excess,
                    // and the whole pixel is scaled by the same factor to keep its hue. The pixel
                    // is then pulled towards grey by up to CalmGrey, more the brighter it was. For
                    // (200, 150, 100): factor (95 + 105 * 0.27) / 200 is about 0.617, toGrey is
                    // 0.3 * 105 / 160, about 0.197, giving about (117, 92, 68).
                    float factor = (CalmKnee + (peak - CalmKnee) * CalmSlope) / peak;
                    float r = pixel.r * factor;
                    float g = pixel.g * factor;
                    float b = pixel.b * factor;
                    float grey = (r + g + b) / 3f;
                    float toGrey = CalmGrey * over;
                    pixels[i] = new Color32((byte)(r + (grey - r) * toGrey), (byte)(g + (grey - g) * toGrey), (byte)(b + (grey - b) * toGrey), pixel.a);
                }
                copy.SetPixels32(pixels);
                copy.Apply(true, false);
                copy.name = bright.name + "_Calm";
                copy.wrapMode = bright.wrapMode;
                copy.filterMode = bright.filterMode;
                copy.anisoLevel = bright.anisoLevel;
                copy.Apply(false, true);
                result = copy;
                Plugin.Log.LogInfo("Pack dragons: the " + bright.name + " skin is toned down so pale wings and spikes do not burn white in the sun.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Pack dragons: could not tone down " + bright.name + ": " + e.Message);
            }
            // The original is cached when the copy fails, so a failing texture is not retried.
            Calmed[bright] = result;
            return result;
        }

        /// A copy of the game's own creature material carrying the bundle's textures.
        private static Material Game(string key, Material skin, Material ours)
        {
            // Materials whose name ends in "_Frost" have their main texture iced; all others are
            // calmed.
            Texture main = ours.HasProperty(MainTex)
                ? (ours.name.EndsWith("_Frost", StringComparison.Ordinal) ? Ice(ours.GetTexture(MainTex)) : Calm(ours.GetTexture(MainTex)))
                : null;
            // Without a base material or a main texture the bundle material is used as it is.
            if (skin == null || main == null) { return ours; }
            Texture bump = ours.HasProperty(BumpMap) ? ours.GetTexture(BumpMap) : null;
            Texture glow = ours.HasProperty(EmissionMap) ? Calm(ours.GetTexture(EmissionMap)) : null;
            bool glows = glow != null && ours.IsKeywordEnabled("_EMISSION");
            Material made = new Material(skin);
            made.name = Prefix + key + "_Game";
            // Every texture slot of the copy is cleared except the main map, the normal map and
            // the emission map. A missing normal map becomes the flat default, and the emission
            // map turns black unless the source glows.
            foreach (string property in made.GetTexturePropertyNames())
            {
                int id = Shader.PropertyToID(property);
                if (id == MainTex) { made.SetTexture(id, main); }
                else if (id == BumpMap) { made.SetTexture(id, bump != null ? bump : Texture2D.normalTexture); }
                else if (id == EmissionMap) { made.SetTexture(id, glows ? glow : Texture2D.blackTexture); }
                else if (id == MetalMap) { made.SetTexture(id, (Texture)null); }
                else { made.SetTexture(id, (Texture)null); }
            }
            if (made.HasProperty(TintId))
            {
                Color tint = ours.HasProperty(TintId) ? ours.GetColor(TintId) : Color.white;
                Color extra;
                // Tints are keyed by the source material name and multiply its own colour.
                if (Tints.TryGetValue(ours.name, out extra)) { tint *= extra; }
                made.SetColor(TintId, tint);
            }
            if (made.HasProperty(Metallic)) { made.SetFloat(Metallic, 0f); }
            // Metallic is zeroed and gloss capped at 0.15, keeping the source value when it is
            // lower.
            if (made.HasProperty(Gloss))
            {
                made.SetFloat(Gloss, Mathf.Min(0.15f, ours.HasProperty(Gloss) ? ours.GetFloat(Gloss) : 0.15f));
            }
            if (made.HasProperty(LegendLit.Emission))
            {
                if (glows)
                {
                    made.EnableKeyword("_EMISSION");
                    Color emission = ours.GetColor(LegendLit.Emission);
                    // Bright emission is scaled down so its strongest channel is 0.35: (0.7, 0.2,
                    // 0) becomes (0.35, 0.1, 0).
                    float peak = Mathf.Max(emission.r, Mathf.Max(emission.g, emission.b));
                    made.SetColor(LegendLit.Emission, peak > 0.35f ? emission * (0.35f / peak) : emission);
                }
                else
                {
                    made.SetColor(LegendLit.Emission, Color.black);
                }
            }
            return made;
        }

        /// <summary>
        /// Invariant culture keeps a point as the decimal mark in the log whatever the machine
        /// locale.
        /// </summary>
        private static string F(float v)
        {
            return v.ToString("0.0", CultureInfo.InvariantCulture);
        }

        private static void Say(string key, string what)
        {
            // Each key and message pair is logged once per session, so repeated dress and undress
            // cycles stay quiet.
            if (Told.Add(key + what))
            {
                Plugin.Log.LogInfo("The " + key + " dragon " + what + ".");
            }
        }

        /// <summary>
        /// Fraction of AdultLength for each growth stage, indexed by the clamped stage.
        /// </summary>
        internal static readonly float[] Stages = new float[] { 0.15f, 0.3f, 0.5f, 0.7f, 0.9f };

        /// <summary>
        /// Keyed by adult kind; Forest and Plains use the Usurper body and bone names, the other
        /// kinds the TerrorBringer ones.
        /// </summary>
        private static readonly Dictionary<string, PackDragonType> Types = new Dictionary<string, PackDragonType>(StringComparer.Ordinal)
        {
            { "Forest", new PackDragonType("Usurper", "Spine01", "Jaw02", "Neck01", "Spine02") },
            { "Swamp", new PackDragonType("TerrorBringer", "Spine1", "Jaw3", "Neck1", "Tail1") },
            { "Frost", new PackDragonType("TerrorBringer", "Spine1", "Jaw3", "Neck1", "Tail1") },
            { "Plains", new PackDragonType("Usurper", "Spine01", "Jaw02", "Neck01", "Spine02") },
            { "Dusk", new PackDragonType("TerrorBringer", "Spine1", "Jaw3", "Neck1", "Tail1") },
            { "Ash", new PackDragonType("TerrorBringer", "Spine1", "Jaw3", "Neck1", "Tail1") }
        };

        /// <summary>
        /// Keyed by prefab; an entry exists exactly while that prefab wears a pack body from Dress.
        /// </summary>
        private static readonly Dictionary<GameObject, Kept> Stashed = new Dictionary<GameObject, Kept>();
        private static readonly Dictionary<string, Material> Painted = new Dictionary<string, Material>(StringComparer.Ordinal);
        /// <summary>
        /// Latest Dress result per creature, with Why empty on success and the reason otherwise.
        /// </summary>
        internal static readonly Dictionary<string, PackDragonFit> Fits = new Dictionary<string, PackDragonFit>(StringComparer.Ordinal);
        private static readonly HashSet<string> Told = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Extra tint keyed by source material name, multiplied into the colour in Game.
        /// </summary>
        internal static readonly Dictionary<string, Color> Tints = new Dictionary<string, Color>(StringComparer.Ordinal)
        {
            { "MP_DragonJuvenile_Frost", new Color(0.78f, 0.84f, 0.93f, 1f) }
        };

        private static readonly int MainTex = Shader.PropertyToID("_MainTex");
        private static readonly int TintId = Shader.PropertyToID("_Color");
        private static readonly int BumpMap = Shader.PropertyToID("_BumpMap");
        private static readonly int EmissionMap = Shader.PropertyToID("_EmissionMap");
        private static readonly int MetalMap = Shader.PropertyToID("_MetallicGlossMap");
        private static readonly int Metallic = Shader.PropertyToID("_Metallic");
        private static readonly int Gloss = Shader.PropertyToID("_Glossiness");

        /// <summary>
        /// -1 until the first Follow or after Before resets it, then 0 for undressed and 1 for
        /// dressed.
        /// </summary>
        private static int _followed = -1;
        /// <summary>
        /// -1 until the first Before call records the sculpt setting.
        /// </summary>
        private static int _sculptSeen = -1;

        /// <summary>
        /// Back height above the seat bone, keyed by prefab name, filled by MeasureBack.
        /// </summary>
        internal static readonly Dictionary<string, float> BackLift = new Dictionary<string, float>(StringComparer.Ordinal);
        /// <summary>
        /// Texture caches keyed by the source texture; a failed conversion maps a texture to
        /// itself.
        /// </summary>
        private static readonly Dictionary<Texture, Texture> Calmed = new Dictionary<Texture, Texture>();
        private static readonly Dictionary<Texture, Texture> Iced = new Dictionary<Texture, Texture>();
        /// <summary>
        /// Ends of the ice ramp in Ice: darkest pixels take IceDark, those above the clamp point
        /// take IceLight.
        /// </summary>
        private static readonly Color IceDark = new Color(0.32f, 0.38f, 0.48f, 1f);
        private static readonly Color IceLight = new Color(0.68f, 0.75f, 0.85f, 1f);

        /// What the creature wore before, kept so Undress can put it back.
        private sealed class Kept
        {
            internal GameObject Visual;
            internal Transform Eye;
            /// <summary>
            /// The original death effects array, needed because Dress assigns a new filtered array
            /// to the creature.
            /// </summary>
            internal EffectList.EffectData[] Death;
        }
    }
}
