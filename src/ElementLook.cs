/*
 * Builds particle auras for element-infused weapons out of the game's own prefabs and attaches
 * them to the object a character holds. Template assembles one inactive template per element kind
 * on first use and caches it. It tries named child pieces of listed item prefabs first, then the
 * top-level particle systems of listed weapons, then status-effect start prefabs, and last
 * RarityGlow.Element, keeping the stripped copies under a hidden shelf that survives scene loads.
 * Raise clones that template onto the held weapon: skinned attachments get it on hand bones or on
 * each legend part's own bone, and other meshes get a box measured over their renderers and
 * trimmed to a span set by weapon type. Fit rescales each cloned system to that box and rate, Hush
 * and Rein remove smoke and shorten lifetimes, and Lamp adds a pulsing point light. Hands, Parts,
 * Subs, Scripts and Rest are shared static scratch lists that each user clears, so these methods
 * expect one caller at a time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class ElementLook
    {
        /// <summary>
        /// Element kinds index every per-kind table below. Slots 0 to 2 are null, and Template
        /// returns null for any kind below Fire or at or above 8. Kind 4 has no named constant here
        /// but has an entry in each table.
        /// </summary>
        private const int Fire = 3;
        private const int Lightning = 5;
        private const int Poison = 6;
        private const int Spirit = 7;
        /// <summary>
        /// Per-system particle limits for a local or a remote wielder. Fit only lowers a system's
        /// own maxParticles to the cap and never raises it.
        /// </summary>
        private const int LocalCap = 48;
        private const int RemoteCap = 24;
        /// <summary>
        /// Per-axis clamp for the box Region returns, in the held object's units. Sides also skips
        /// any part whose largest measured span in metres is under Thinnest.
        /// </summary>
        private const float Thinnest = 0.04f;
        private const float Widest = 3.0f;

        /// <summary>
        /// SkinWidth and SkinLength size the emitter box for hand auras and for Region's fallback.
        /// SkinLength is also the length handed to the first hand's light, and SourceLength is the
        /// span that counts as full size in Sides' rate.
        /// </summary>
        private const float SkinWidth = 0.3f;
        private const float SkinLength = 0.45f;
        private const float SourceLength = 0.9f;
        private const string LightName = "MP_ElementLight";
        private const string ClothName = "sash";
        private const float HugSpeed = 0.22f;
        private const float HugLife = 0.55f;
        private const float HugScatter = 0.12f;
        private const float HugStretch = 1.4f;

        /// <summary>
        /// Indexed by element kind. Each recipe is an item prefab name followed by the names of
        /// child objects to copy out of it. Recipes are tried in order, and the first one that
        /// yields any particle system becomes the template.
        /// </summary>
        private static readonly string[][][] Recipes = new string[][][]
        {
            null,
            null,
            null,
            new string[][]
            {
                new string[] { "SwordDyrnwyn", "Burny vfx" },
                new string[] { "SwordGold_FrostFire", "Burny vfx" },
                new string[] { "SwordIronFire", "effects" }
            },
            new string[][]
            {
                new string[] { "SwordMistwalker", "Mistwalker" },
                new string[] { "MaceSilver", "effects" }
            },
            new string[][]
            {
                new string[] { "SwordNiedhoggLightning", "Lightning", "Clouds" },
                new string[] { "AxeBerzerkrLightning", "Lightning", "Clouds" }
            },
            new string[][]
            {
                new string[] { "AxeJotunBane", "poison drip", "Glow" }
            },
            new string[][]
            {
                new string[] { "StaffSkeleton", "equiped" },
                new string[] { "StaffSpiritCaller", "equiped" }
            }
        };

        /// <summary>
        /// Per-kind emission multiplier. For example, a kind-6 aura emits 2.6 times as many
        /// particles as a kind-3 aura at the same tier.
        /// </summary>
        private static readonly float[] Emphasis = new float[] { 1f, 1f, 1f, 1f, 1.1f, 1.85f, 2.6f, 1.2f };

        /// <summary>
        /// Names of status effects whose start effects are the third template source. BackupNames
        /// is tried only when the first name finds nothing, and only kind 4 has a backup.
        /// </summary>
        private static readonly string[] StatusNames = new string[] { null, null, null, "Burning", "Frost", "Lightning", "Poison", "Spirit" };
        private static readonly string[] BackupNames = new string[] { null, null, null, null, "Cold", null, null, null };
        /// <summary>
        /// Item prefabs whose top-level particle systems are the second template source, tried in
        /// order per kind.
        /// </summary>
        private static readonly string[][] WeaponNames = new string[][]
        {
            null,
            null,
            null,
            new string[] { "SwordDyrnwyn", "SwordIronFire", "StaffFireball" },
            new string[] { "SwordMistwalker", "MaceSilver", "StaffFrostOrbs" },
            new string[] { "SwordNiedhoggLightning", "AxeBerzerkrLightning", "StaffLightning" },
            new string[] { "AxeJotunBane", "BowDraugrFang", "StaffGreenRoots" },
            new string[] { "StaffSkeleton", "StaffSpiritCaller" }
        };
        /// <summary>
        /// Per-kind template cache. Looked marks kinds already searched, so a search that found
        /// nothing is not repeated and Templates stays null for that kind.
        /// </summary>
        private static readonly GameObject[] Templates = new GameObject[8];
        private static readonly bool[] Looked = new bool[8];
        /// <summary>
        /// Reusable scratch lists that avoid allocations. Each one is cleared by the method that
        /// fills it, so none keeps meaning between calls.
        /// </summary>
        private static readonly List<Renderer> Parts = new List<Renderer>(16);
        private static readonly List<Transform> Hands = new List<Transform>(2);
        private static readonly List<ParticleSystem> Subs = new List<ParticleSystem>(4);
        private static readonly List<MonoBehaviour> Scripts = new List<MonoBehaviour>(8);
        private static readonly List<Component> Rest = new List<Component>(16);
        /// <summary>
        /// Lowercase words that mark a particle system as smoke. Hush matches them as substrings of
        /// the lowercased object name plus material name, so any name that merely contains one of
        /// them also counts.
        /// </summary>
        private static readonly string[] Smokes = new string[]
        {
            "smoke", "smokey", "soot", "ash", "cloud", "dust", "scorch", "decal", "shadow"
        };

        /// <summary>
        /// Root of the stored templates, created on first use by Shelf.
        /// </summary>
        private static Transform _shelf;
        /// <summary>
        /// Set by the first Complain, after which later failures are silent for the rest of the
        /// session.
        /// </summary>
        private static bool _warned;

        /// <summary>
        /// Clones the template for kind onto held and adds each activated clone to into, so the
        /// caller owns and later removes them. loud is clamped to 0.4–2.5, near and remote thin out
        /// emission, and remote also uses the lower particle cap. Any exception clears Hands and is
        /// reported once through Complain.
        /// </summary>
        internal static void Raise(GameObject held, ItemDrop.ItemData.SharedData shared, int kind, int tier, bool near, bool remote, List<GameObject> into, float loud = 1f)
        {
            if (held == null || into == null)
            {
                return;
            }
            // Null means no source could be found for this kind, or the game databases are not
            // loaded yet. In that case the weapon gets no aura.
            GameObject template = Template(kind);
            if (template == null)
            {
                return;
            }
            try
            {
                // Worked example: tier 2, kind 5, near, local, loud 1 gives (0.75 + 0.30) × 1.85 ×
                // 0.55 ≈ 1.07. This value multiplies each template system's own emission rates.
                float rate = (0.75f + 0.15f * tier) * Emphasis[kind] * (near ? 0.55f : 1f) * (remote ? 0.7f : 1f) * Mathf.Clamp(loud, 0.4f, 2.5f);
                int cap = remote ? RemoteCap : LocalCap;
                // Only the Spirit kind is recoloured. Every other kind keeps the colours of the
                // prefab it was copied from.
                Color? tint = kind == Spirit ? (Color?)RarityGlow.TintOf(kind) : null;
                // World x scale of the held object, floored so the later divisions cannot hit
                // zero.
                float mesh = Mathf.Max(0.0001f, Mathf.Abs(held.transform.lossyScale.x));
                Legend legend = SupporterLegendaries.Of(shared);
                // String concatenation runs left to right, so the Skinned call inside this message
                // fills Hands before Hands.Count is read. The test just below calls Skinned again,
                // which rebuilds the same list.
                Plugin.Log.LogInfo(
                    "An infused weapon is about to be dressed: object " + held.name + ", skinned " + Skinned(held) + ", hands " + Hands.Count
                    + ", legend " + (legend == null ? "none" : legend.Id) + ", parts " + (legend == null ? 0 : legend.ElementParts.Count)
                    + ", skins " + held.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length + ".");
                // Skinned leaves the found RightHand and LeftHand bones in Hands. Every exit from
                // this branch clears the list.
                if (Skinned(held))
                {
                    // Sides returns true only when it attached at least one aura. If it returns
                    // false, the weapon falls back to one plain aura per hand bone.
                    if (legend != null && legend.ElementParts.Count > 0 && Sides(held, legend, tier, loud, near, remote, cap, into))
                    {
                        Hands.Clear();
                        return;
                    }
                    Vector3 skinBox = new Vector3(SkinWidth, SkinWidth, SkinLength);
                    for (int i = 0; i < Hands.Count; i++)
                    {
                        Transform hand = Hands[i];
                        // The aura is parented to the hand bone. A local scale of mesh divided by
                        // the hand's scale makes its world scale match the held object's. For
                        // example, held scale 1 and hand scale 0.01 give lay 100 and a world scale
                        // of 0.01 × 100 = 1.
                        float lay = mesh / Mathf.Max(0.0001f, Mathf.Abs(hand.lossyScale.x));
                        GameObject aura = Make(template, hand, Vector3.zero, Quaternion.identity, lay, skinBox, 0.8f, rate * 0.6f, cap, tint, kind == Lightning);
                        if (aura != null)
                        {
                            // Only the first hand found gets a light, so a weapon bound to both
                            // hands still carries one lamp.
                            if (i == 0)
                            {
                                Lamp(aura, kind, tier, SkinLength, near, remote);
                            }
                            aura.SetActive(true);
                            into.Add(aura);
                        }
                    }
                    Hands.Clear();
                    return;
                }
                Vector3 seat;
                Quaternion turn;
                Vector3 box;
                float length;
                // If no renderer qualifies, the aura sits at the held object's origin in a
                // SkinWidth cube treated as 0.6 long.
                if (!Region(held, shared, out seat, out turn, out box, out length))
                {
                    seat = Vector3.zero;
                    turn = Quaternion.identity;
                    box = Vector3.one * SkinWidth;
                    length = 0.6f;
                }
                // Particle size follows the measured length. A length of 0.6 gives 0.46, which is
                // raised to 0.65, and a length of 2.6 gives 2.0, which is capped at 1.4.
                float size = Mathf.Clamp(length / 1.3f, 0.65f, 1.4f);
                float widest = Mathf.Max(box.x, Mathf.Max(box.y, box.z));
                // Wider boxes emit more. A widest side of 0.3 gives 0.33, which is raised to 0.5 ×
                // rate, and 2.0 gives 2.2, which is capped at 1.8 × rate.
                float emit = rate * Mathf.Clamp(widest / 0.9f, 0.5f, 1.8f);
                GameObject made = Make(template, held.transform, seat, turn, 1f, box, size, emit, cap, tint, kind == Lightning);
                if (made != null)
                {
                    // Smoke is removed on this path as well, and the legend's extra words are used
                    // only when the weapon has a legend.
                    Hush(made, legend == null ? null : legend.Hush);
                    Lamp(made, kind, tier, length, near, remote);
                    made.SetActive(true);
                    into.Add(made);
                }
            }
            catch (Exception ex)
            {
                // An exception can leave hand bones in the shared list, so the list is cleared
                // here before reporting.
                Hands.Clear();
                Complain(ex);
            }
        }

        /// <summary>
        /// Puts one aura on each skinned part of held that the legend names, each on that part's
        /// own bone, and returns whether any aura was made. Parts that are unnamed, of a bad kind,
        /// bone-less, templateless or thinner than Thinnest are logged and skipped, not treated as
        /// failures.
        /// </summary>
        private static bool Sides(GameObject held, Legend legend, int tier, float loud, bool near, bool remote, int cap, List<GameObject> into)
        {
            int made = 0;
            float mesh = Mathf.Max(0.0001f, Mathf.Abs(held.transform.lossyScale.x));
            SkinnedMeshRenderer[] skins = held.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            for (int s = 0; s < skins.Length; s++)
            {
                SkinnedMeshRenderer skin = skins[s];
                if (skin == null || skin.sharedMesh == null)
                {
                    continue;
                }
                // Parts are matched by exact object name, and the first legend entry with that
                // name wins.
                LegendElementPart part = null;
                for (int p = 0; p < legend.ElementParts.Count; p++)
                {
                    if (skin.gameObject.name == legend.ElementParts[p].Part)
                    {
                        part = legend.ElementParts[p];
                        break;
                    }
                }
                if (part == null || part.Kind < Fire || part.Kind >= Templates.Length)
                {
                    Plugin.Log.LogInfo(
                        "An infused weapon skips the part " + skin.gameObject.name + ", which it was not told about.");
                    continue;
                }
                Transform[] bones = skin.bones;
                Plugin.Log.LogInfo(
                    "An infused weapon reads the part " + skin.gameObject.name + " on a rig of " + (bones == null ? 0 : bones.Length) + " bone(s),"
                    + " bone 10 is " + (bones != null && bones.Length > 10 && bones[10] != null ? bones[10].name : "nothing")
                    + " and bone 29 is " + (bones != null && bones.Length > 29 && bones[29] != null ? bones[29].name : "nothing")
                    + ", mesh " + (skin.sharedMesh == null ? "none" : skin.sharedMesh.name) + ".");
                GameObject template = Template(part.Kind);
                // The bone carrying most of the part's vertex weight is preferred. Only when none
                // is found does the code look up a hand by name, with ImbueFlip swapping which
                // hand the part asks for.
                Transform grip = Borne(skin);
                if (grip == null)
                {
                    grip = Grip(skin, legend.ImbueFlip ? !part.Left : part.Left);
                }
                Transform hand = grip;
                if (template == null || hand == null)
                {
                    Plugin.Log.LogInfo(
                        "An infused weapon found no " + (part.Left ? "LeftHand" : "RightHand") + " or no look for " + part.Part + ".");
                    continue;
                }
                // With ImbueBlade above zero and a readable, bound mesh, the box is cut along the
                // blade at that fraction. Otherwise Head places it from the mesh bounds. Either
                // way the box's centre is used as a position in the bone's local space.
                Bounds box = legend.ImbueBlade > 0f && Blade(skin, hand, legend.ImbueBlade, out Bounds edge) ? edge : Head(skin.sharedMesh.bounds, legend.ImbueHead);
                // The box is in bone units, so multiplying by the bone's world scale gives its
                // size in metres for the thickness test and the rate.
                float grew = Mathf.Max(0.0001f, Mathf.Abs(hand.lossyScale.x));
                Vector3 span = box.size * grew;
                float across = Mathf.Max(span.x, Mathf.Max(span.y, span.z));
                // For example, a part whose largest span is 0.03 m is skipped and gets no aura.
                if (across < Thinnest)
                {
                    Plugin.Log.LogInfo("An infused weapon measured " + skin.gameObject.name + " at only " + across.ToString("F4") + " m across a grip of " + grew.ToString("F3") + ", too small to dress.");
                    continue;
                }
                float size = Mathf.Clamp(across / 1.3f, 0.3f, 1.2f);
                float lay = mesh / grew;
                // The last factor scales emission by part size. A 0.45 m part gives 0.5, and a 1.5
                // m part gives 1.67, which is capped at HugStretch, 1.4. legend.Imbue multiplies
                // the whole rate.
                float rate = (0.75f + 0.15f * tier) * Emphasis[part.Kind] * legend.Imbue * Mathf.Clamp(loud, 0.4f, 2.5f) * (near ? 0.55f : 1f) * (remote ? 0.7f : 1f) * Mathf.Clamp(across / SourceLength, 0.35f, HugStretch);
                Color? tint = part.Kind == Spirit ? (Color?)RarityGlow.TintOf(part.Kind) : null;
                GameObject aura = Make(template, hand, box.center, Quaternion.identity, lay, span, size, rate, cap, tint, part.Kind == Lightning);
                if (aura == null)
                {
                    continue;
                }
                int sooted = Hush(aura, legend.Hush);
                int reined = Rein(aura, legend.ImbueLife, legend.ImbueLocal);
                Lamp(aura, part.Kind, tier, across, near, remote);
                aura.SetActive(true);
                into.Add(aura);
                made++;
                Plugin.Log.LogInfo(
                    "An infused weapon puts its " + RarityGlow.NameOf(part.Kind) + " look on " + part.Part + ", held by " + hand.name
                    + ", seated at " + box.center.ToString("F3") + " in a box of " + span.ToString("F3") + ", " + sooted
                    + " smoke piece(s) taken off, " + reined + " piece(s) reined in, standing at " + aura.transform.position.ToString("F2")
                    + " with the hand at " + hand.position.ToString("F2") + ".");
            }
            // A legend weapon whose parts were all skipped returns false, and Raise then falls
            // back to plain hand auras.
            return made > 0;
        }

        /// <summary>
        /// Shortens lifetimes to at most life and, when local is set, switches systems to local
        /// simulation. Returns how many systems changed. With life at or below zero and local off,
        /// it does nothing and returns 0.
        /// </summary>
        private static int Rein(GameObject aura, float life, bool local)
        {
            if (life <= 0f && !local)
            {
                return 0;
            }
            int touched = 0;
            ParticleSystem[] systems = aura.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < systems.Length; i++)
            {
                ParticleSystem system = systems[i];
                if (system == null)
                {
                    continue;
                }
                ParticleSystem.MainModule main = system.main;
                bool changed = false;
                if (local && main.simulationSpace != ParticleSystemSimulationSpace.Local)
                {
                    main.simulationSpace = ParticleSystemSimulationSpace.Local;
                    changed = true;
                }
                // Only systems whose longest start lifetime exceeds life are changed. Example:
                // life 0.4 and a range of 0.3–1.2 become 0.3–0.4, while a 0.2–0.35 range is left
                // as it is.
                if (life > 0f && main.startLifetime.constantMax > life)
                {
                    main.startLifetime = new ParticleSystem.MinMaxCurve(Mathf.Min(life, Mathf.Max(0.05f, main.startLifetime.constantMin)), life);
                    changed = true;
                }
                if (changed)
                {
                    touched++;
                }
            }
            return touched;
        }

        /// <summary>
        /// Measures the part's vertices in the space of bone, through that bone's bind pose, and
        /// returns a box slice placed the fraction at along the longest axis. The slice runs from
        /// the end nearer the bone's origin. Returns false without touching seat when the mesh is
        /// unreadable, the bone is not in the part's rig, or there are no vertices.
        /// </summary>
        private static bool Blade(SkinnedMeshRenderer skin, Transform bone, float at, out Bounds seat)
        {
            seat = default;
            Mesh mesh = skin.sharedMesh;
            Transform[] bones = skin.bones;
            if (mesh == null || !mesh.isReadable || bones == null || bone == null)
            {
                return false;
            }
            // Bind poses line up index for index with skin.bones, so the bone's position in the
            // rig selects its matrix.
            int index = Array.IndexOf(bones, bone);
            Matrix4x4[] poses = mesh.bindposes;
            if (index < 0 || poses == null || index >= poses.Length)
            {
                return false;
            }
            Vector3[] verts = mesh.vertices;
            if (verts == null || verts.Length == 0)
            {
                return false;
            }
            // A bind pose maps mesh space into that bone's space. The resulting box is therefore
            // in the same local space as an aura parented to the bone.
            Matrix4x4 pose = poses[index];
            Vector3 low = pose.MultiplyPoint3x4(verts[0]);
            Vector3 high = low;
            for (int i = 1; i < verts.Length; i++)
            {
                Vector3 point = pose.MultiplyPoint3x4(verts[i]);
                low = Vector3.Min(low, point);
                high = Vector3.Max(high, point);
            }
            Vector3 extent = high - low;
            // The longest axis is chosen, and ties favour x, then y.
            int axis = extent.x >= extent.y && extent.x >= extent.z ? 0 : extent.y >= extent.z ? 1 : 2;
            // The end whose coordinate is closer to zero, the bone's own origin, is taken as the
            // foot the fraction is measured from.
            bool foot = Mathf.Abs(low[axis]) <= Mathf.Abs(high[axis]);
            float start = foot ? low[axis] : high[axis];
            float end = foot ? high[axis] : low[axis];
            float along = Mathf.Clamp01(at);
            Vector3 center = (low + high) * 0.5f;
            center[axis] = Mathf.Lerp(start, end, along);
            Vector3 size = extent;
            // Example: a run from 0.1 to 1.1 with at = 0.75 centres the slice at 0.85 with length
            // 1.0 × 0.5 = 0.5. At 0.95 the factor 0.1 is raised to 0.2, and at or below 0.5 the
            // slice keeps the full length.
            size[axis] = extent[axis] * Mathf.Clamp(2f * (1f - along), 0.2f, 1f);
            seat = new Bounds(center, size);
            return true;
        }

        /// <summary>
        /// Places a box along the longest axis of the mesh bounds, measured from the mesh origin
        /// instead of from the bounds' centre. It goes toward the side where the mesh mostly lies
        /// and is shortened as bias grows.
        /// </summary>
        private static Bounds Head(Bounds box, float bias)
        {
            Vector3 size = box.size;
            int axis = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
            Vector3 center = Vector3.zero;
            float side = box.center[axis];
            // Example: length 1.2 on that axis, bounds centre +0.3, bias 0.6. The box centres at
            // +0.36 with length 1.2 × 0.7 = 0.84, and with bias 0 it sits at the origin at full
            // length.
            center[axis] = (side < 0f ? -1f : 1f) * size[axis] * 0.5f * Mathf.Clamp01(bias);
            Vector3 span = size;
            span[axis] = size[axis] * Mathf.Clamp(1f - bias * 0.5f, 0.3f, 1f);
            return new Bounds(center, span);
        }

        /// <summary>
        /// Removes smoke from a cloned aura and returns how many pieces it removed. Components
        /// whose type name contains Smoke are destroyed, and particle systems whose names or
        /// materials match Smokes or the caller's extra words are stopped and hidden.
        /// </summary>
        private static int Hush(GameObject aura, List<string> also)
        {
            int removed = 0;
            // Inactive children are included. Object.Destroy takes effect at the end of the frame,
            // so the destroyed components still exist during the rest of this call.
            Component[] parts = aura.GetComponentsInChildren<Component>(true);
            for (int i = 0; i < parts.Length; i++)
            {
                Component part = parts[i];
                if (part == null || part is Transform)
                {
                    continue;
                }
                string name = part.GetType().Name;
                if (name.IndexOf("Smoke", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    Plugin.Log.LogInfo("An infused weapon takes the " + name + " off " + part.gameObject.name + ", so the look makes no smoke of its own.");
                    UnityEngine.Object.Destroy(part);
                    removed++;
                }
            }
            ParticleSystem[] systems = aura.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < systems.Length; i++)
            {
                ParticleSystem system = systems[i];
                if (system == null)
                {
                    continue;
                }
                ParticleSystemRenderer renderer = system.GetComponent<ParticleSystemRenderer>();
                // A system without a renderer or material is judged by its object name alone.
                string look = renderer != null && renderer.sharedMaterial != null ? renderer.sharedMaterial.name.ToLowerInvariant() : "";
                string tell = system.gameObject.name.ToLowerInvariant() + " " + look;
                Plugin.Log.LogInfo("An infused weapon carries the piece " + system.gameObject.name + " drawn on " + (look.Length == 0 ? "nothing" : look) + ".");
                bool smoke = false;
                for (int w = 0; w < Smokes.Length; w++)
                {
                    if (tell.IndexOf(Smokes[w], StringComparison.Ordinal) >= 0)
                    {
                        smoke = true;
                        break;
                    }
                }
                if (!smoke && also != null)
                {
                    for (int w = 0; w < also.Count; w++)
                    {
                        string word = also[w];
                        // Extra words are lowercased before matching, and null or empty words are
                        // ignored.
                        if (!string.IsNullOrEmpty(word) && tell.IndexOf(word.ToLowerInvariant(), StringComparison.Ordinal) >= 0)
                        {
                            smoke = true;
                            break;
                        }
                    }
                }
                if (smoke)
                {
                    // StopEmittingAndClear also removes particles already alive, and the
                    // deactivated object stays in the clone.
                    system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    system.gameObject.SetActive(false);
                    removed++;
                }
            }
            return removed;
        }

        /// <summary>
        /// Picks the bone with the most vertices whose strongest weight goes to it, and returns
        /// null when the mesh is unreadable, unweighted or has no usable winner. Exceptions are
        /// reported through Complain and also return null.
        /// </summary>
        private static Transform Borne(SkinnedMeshRenderer skin)
        {
            Transform[] bones = skin.bones;
            if (bones == null || bones.Length == 0 || skin.sharedMesh == null || !skin.sharedMesh.isReadable)
            {
                return null;
            }
            try
            {
                BoneWeight[] weights = skin.sharedMesh.boneWeights;
                if (weights == null || weights.Length == 0)
                {
                    return null;
                }
                int[] votes = new int[bones.Length];
                // At most about 256 weights are sampled. For example, 10000 weights give a step of
                // 39 and 257 samples.
                int step = Mathf.Max(1, weights.Length / 256);
                for (int i = 0; i < weights.Length; i += step)
                {
                    int index = weights[i].boneIndex0;
                    if (index >= 0 && index < votes.Length && weights[i].weight0 > 0f)
                    {
                        votes[index]++;
                    }
                }
                // The comparison is strict, so a tie goes to the earlier bone index.
                int winner = -1;
                for (int i = 0; i < votes.Length; i++)
                {
                    if (winner < 0 || votes[i] > votes[winner])
                    {
                        winner = i;
                    }
                }
                if (winner < 0 || votes[winner] == 0 || bones[winner] == null)
                {
                    return null;
                }
                Plugin.Log.LogInfo("An infused weapon finds " + skin.gameObject.name + " hanging from bone " + winner + ", which the rig calls " + bones[winner].name + ", so its look goes there.");
                return bones[winner];
            }
            catch (Exception ex)
            {
                Complain(ex);
                return null;
            }
        }

        /// <summary>
        /// Finds the first bone in the part's rig named exactly LeftHand or RightHand, or returns
        /// null.
        /// </summary>
        private static Transform Grip(SkinnedMeshRenderer skin, bool left)
        {
            Transform[] bones = skin.bones;
            if (bones == null)
            {
                return null;
            }
            string want = left ? "LeftHand" : "RightHand";
            for (int i = 0; i < bones.Length; i++)
            {
                Transform bone = bones[i];
                if (bone != null && bone.name == want)
                {
                    return bone;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the cached template for kind, searching for one only once the game's item
        /// database and scene are loaded. Templates are kept inactive under the shelf, and callers
        /// only instantiate from them.
        /// </summary>
        internal static GameObject Template(int kind)
        {
            if (kind < Fire || kind >= Templates.Length)
            {
                return null;
            }
            if (Looked[kind])
            {
                return Templates[kind];
            }
            // This returns without setting Looked, so a call made before the databases exist is
            // retried later.
            if (ObjectDB.instance == null || ZNetScene.instance == null)
            {
                return null;
            }
            // Looked is set before the search, so a kind whose search finds nothing or throws is
            // not searched again this session.
            Looked[kind] = true;
            try
            {
                string[][] recipes = Recipes[kind];
                for (int i = 0; i < recipes.Length; i++)
                {
                    GameObject found = FromRecipe(recipes[i]);
                    if (found != null)
                    {
                        Templates[kind] = found;
                        Plugin.Log.LogInfo("An infused weapon takes its " + RarityGlow.NameOf(kind) + " look from the game's own " + found.name + ", fitted to the head or blade of whatever weapon carries it.");
                        return found;
                    }
                }
                string[] names = WeaponNames[kind];
                GameObject built = FromWeapons(names);
                if (built == null)
                {
                    // The status-effect prefab is returned as the asset itself, so it is copied
                    // onto the shelf and stripped before use.
                    built = Copy(FromStatus(StatusNames[kind]) ?? FromStatus(BackupNames[kind]));
                }
                if (built == null)
                {
                    built = Copy(RarityGlow.Element(kind));
                }
                if (built != null)
                {
                    Templates[kind] = built;
                    Plugin.Log.LogInfo("An infused weapon takes its " + RarityGlow.NameOf(kind) + " look from the game's own " + built.name + ".");
                    return built;
                }
                Plugin.Log.LogInfo("Nothing in this game was found for a " + RarityGlow.NameOf(kind) + " look, so an infused weapon carries only the glow of its step. Nothing else is affected.");
            }
            catch (Exception ex)
            {
                Complain(ex);
            }
            return null;
        }

        /// <summary>
        /// Instantiates template under parent in local coordinates, places it at seat and turn with
        /// uniform scale fit, and rescales its particle systems through Fit. The clone keeps the
        /// template's inactive state until the caller activates it.
        /// </summary>
        private static GameObject Make(GameObject template, Transform parent, Vector3 seat, Quaternion turn, float fit, Vector3 box, float size, float rate, int cap, Color? tint, bool hug = false)
        {
            GameObject aura = UnityEngine.Object.Instantiate(template, parent, false);
            aura.name = "MP_ElementAura";
            aura.transform.localPosition = seat;
            aura.transform.localRotation = turn;
            aura.transform.localScale = Vector3.one * fit;
            Fit(aura, box, size, rate, cap, tint, hug);
            return aura;
        }

        /// <summary>
        /// Rescales every particle system in made. Start size uses size, speed and lifetime use the
        /// hug factors or size, emission uses rate, maxParticles is capped, and every non-sub
        /// system emits from a box of size box centred on the aura's origin. hug keeps particles
        /// close by slowing them, shortening their lives and limiting stretch and scatter.
        /// </summary>
        internal static void Fit(GameObject made, Vector3 box, float size, float rate, int cap, Color? tint, bool hug = false)
        {
            ParticleSystem[] systems = made.GetComponentsInChildren<ParticleSystem>(true);
            // Sub-emitter systems are collected first so their emission and shape are left alone,
            // since those systems are driven by their parents.
            Subs.Clear();
            foreach (ParticleSystem system in systems)
            {
                ParticleSystem.SubEmittersModule subs = system.subEmitters;
                if (subs.enabled)
                {
                    for (int i = 0; i < subs.subEmittersCount; i++)
                    {
                        ParticleSystem sub = subs.GetSubEmitterSystem(i);
                        if (sub != null)
                        {
                            Subs.Add(sub);
                        }
                    }
                }
            }
            if (hug)
            {
                ParticleSystemRenderer[] renderers = made.GetComponentsInChildren<ParticleSystemRenderer>(true);
                for (int i = 0; i < renderers.Length; i++)
                {
                    ParticleSystemRenderer renderer = renderers[i];
                    if (renderer.renderMode == ParticleSystemRenderMode.Stretch)
                    {
                        // Stretched particles are held to at most 1.4 times their length and
                        // velocity stretch.
                        renderer.lengthScale = Mathf.Min(renderer.lengthScale, 1.4f);
                        renderer.velocityScale = Mathf.Min(renderer.velocityScale, 1.4f);
                    }
                }
            }
            foreach (ParticleSystem system in systems)
            {
                ParticleSystem.MainModule main = system.main;
                // Local scaling mode makes particle sizes follow the aura's own scale, which Make
                // and Raise set from the weapon and bone scales.
                main.scalingMode = ParticleSystemScalingMode.Local;
                main.maxParticles = Mathf.Min(main.maxParticles, cap);
                main.playOnAwake = true;
                if (main.startSize3D)
                {
                    main.startSizeX = Scaled(main.startSizeX, size);
                    main.startSizeY = Scaled(main.startSizeY, size);
                    main.startSizeZ = Scaled(main.startSizeZ, size);
                }
                else
                {
                    main.startSize = Scaled(main.startSize, size);
                }
                if (hug)
                {
                    main.startSpeed = Scaled(main.startSpeed, 0.22f);
                    // In hug mode speed falls to 22% and lifetime to 55% of the template's values,
                    // instead of speed following size.
                    main.startLifetime = Scaled(main.startLifetime, 0.55f);
                }
                else
                {
                    main.startSpeed = Scaled(main.startSpeed, size);
                }
                if (tint.HasValue)
                {
                    main.startColor = new ParticleSystem.MinMaxGradient(tint.Value);
                }
                if (Subs.Contains(system))
                {
                    continue;
                }
                ParticleSystem.EmissionModule emission = system.emission;
                emission.rateOverTime = Scaled(emission.rateOverTime, rate);
                emission.rateOverDistance = Scaled(emission.rateOverDistance, rate);
                ParticleSystem.ShapeModule shape = system.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Box;
                shape.position = Vector3.zero;
                shape.rotation = Vector3.zero;
                shape.scale = box;
                // Hugging auras cap random direction at 0.12, while others raise it to at least
                // 0.5 so particles spread.
                shape.randomDirectionAmount = hug ? Mathf.Min(shape.randomDirectionAmount, 0.12f) : Mathf.Max(shape.randomDirectionAmount, 0.5f);
                // Child systems are recentred on the aura so every emitter box shares one origin
                // and orientation.
                if (system.gameObject != made)
                {
                    system.transform.localPosition = Vector3.zero;
                    system.transform.localRotation = Quaternion.identity;
                    system.transform.localScale = Vector3.one;
                }
            }
            Subs.Clear();
        }

        /// <summary>
        /// Reports whether held is an attach_skin object whose first active skinned renderer has
        /// hand bones, leaving each distinct RightHand or LeftHand bone in Hands. Hands is cleared
        /// first, so it is empty on every false return.
        /// </summary>
        private static bool Skinned(GameObject held)
        {
            Hands.Clear();
            if (!held.name.StartsWith("attach_skin", StringComparison.Ordinal))
            {
                return false;
            }
            // Without the includeInactive flag only active renderers are found, and only the first
            // one's rig is searched.
            SkinnedMeshRenderer skin = held.GetComponentInChildren<SkinnedMeshRenderer>();
            Transform[] bones = skin != null ? skin.bones : null;
            if (bones == null)
            {
                return false;
            }
            for (int i = 0; i < bones.Length; i++)
            {
                Transform bone = bones[i];
                if (bone != null && (bone.name == "RightHand" || bone.name == "LeftHand") && !Hands.Contains(bone))
                {
                    Hands.Add(bone);
                }
            }
            return Hands.Count > 0;
        }

        /// <summary>
        /// Measures held's visible renderers in the space of its largest one, then returns an
        /// emitter box covering the part of the longest axis that Span selects. seat and turn are
        /// in held's local space, and box and length are in held's units. Returns false, with
        /// defaults set, when no renderer qualifies.
        /// </summary>
        private static bool Region(GameObject held, ItemDrop.ItemData.SharedData shared, out Vector3 seat, out Quaternion turn, out Vector3 box, out float length)
        {
            seat = Vector3.zero;
            turn = Quaternion.identity;
            box = Vector3.one * SkinWidth;
            length = 0.6f;
            Parts.Clear();
            // Only active renderers are gathered. Rejected entries are set to null in place so the
            // second pass skips them.
            held.GetComponentsInChildren<Renderer>(false, Parts);
            Renderer widest = null;
            float widestSize = -1f;
            int counted = 0;
            int left = 0;
            for (int i = 0; i < Parts.Count; i++)
            {
                Renderer part = Parts[i];
                if (part != null && part.gameObject.name == ClothName)
                {
                    Parts[i] = null;
                    left++;
                    continue;
                }
                if (!RarityShell.Candidate(part))
                {
                    Parts[i] = null;
                    continue;
                }
                counted++;
                // The largest renderer is chosen by the squared diagonal of its world bounds, and
                // its transform becomes the measuring frame.
                float size = part.bounds.size.sqrMagnitude;
                if (size > widestSize)
                {
                    widestSize = size;
                    widest = part;
                }
            }
            if (widest == null)
            {
                Parts.Clear();
                return false;
            }
            Transform frame = widest.transform;
            bool any = false;
            Vector3 low = Vector3.zero;
            Vector3 high = Vector3.zero;
            for (int i = 0; i < Parts.Count; i++)
            {
                Renderer part = Parts[i];
                if (part == null)
                {
                    continue;
                }
                Bounds bounds = MeshBounds(part);
                for (int corner = 0; corner < 8; corner++)
                {
                    // Each kept part's mesh-local bounds contribute all eight corners, moved
                    // through world space into the frame's local space.
                    Vector3 point = bounds.center + Vector3.Scale(bounds.extents, new Vector3((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f));
                    Vector3 seen = frame.InverseTransformPoint(part.transform.TransformPoint(point));
                    if (!any)
                    {
                        low = seen;
                        high = seen;
                        any = true;
                    }
                    else
                    {
                        low = Vector3.Min(low, seen);
                        high = Vector3.Max(high, seen);
                    }
                }
            }
            Parts.Clear();
            if (!any)
            {
                return false;
            }
            // The frame's per-axis world scale turns frame units into metres for picking the
            // longest axis.
            Vector3 scale = new Vector3(frame.TransformVector(Vector3.right).magnitude, frame.TransformVector(Vector3.up).magnitude, frame.TransformVector(Vector3.forward).magnitude);
            Vector3 size2 = high - low;
            Vector3 metres = Vector3.Scale(size2, scale);
            int axis = metres.x >= metres.y && metres.x >= metres.z ? 0 : metres.y >= metres.z ? 1 : 2;
            Vector3 hand = frame.InverseTransformPoint(held.transform.position);
            float foot = low[axis];
            float tip = high[axis];
            // The held object's origin stands in for the hand, and the end of the axis nearer to
            // it becomes the foot.
            if (Mathf.Abs(foot - hand[axis]) > Mathf.Abs(tip - hand[axis]))
            {
                float swap = foot;
                foot = tip;
                tip = swap;
            }
            Span(shared, out float from, out float to);
            float start = Mathf.Lerp(foot, tip, from);
            // Example with frame scale 1: a sword from foot 0 to tip 1.2 with Span starting at 0.3
            // gives a run from 0.36 to 1.2, centred at 0.78 and 0.84 long.
            float end = Mathf.Lerp(foot, tip, to);
            Vector3 center = (low + high) * 0.5f;
            center[axis] = (start + end) * 0.5f;
            size2[axis] = Mathf.Abs(end - start);
            float mesh = Mathf.Max(0.0001f, Mathf.Abs(held.transform.lossyScale.x));
            Transform root = held.transform;
            seat = root.InverseTransformPoint(frame.TransformPoint(center));
            // The seat is moved into held's local space and clamped to ±3 on each axis.
            seat = new Vector3(Mathf.Clamp(seat.x, -3f, 3f), Mathf.Clamp(seat.y, -3f, 3f), Mathf.Clamp(seat.z, -3f, 3f));
            turn = Quaternion.Inverse(root.rotation) * frame.rotation;
            box = Vector3.Scale(size2, scale) / mesh;
            box = new Vector3(Mathf.Clamp(box.x, Thinnest, Widest), Mathf.Clamp(box.y, Thinnest, Widest), Mathf.Clamp(box.z, Thinnest, Widest));
            // length is the whole measured axis and not the trimmed run, clamped to 0.2–3.0. Raise
            // uses it for particle size and the light's range.
            length = Mathf.Clamp(metres[axis] / mesh, 0.2f, 3.0f);
            Plugin.Log.LogInfo("An infused weapon measures " + held.name + " on its widest part " + widest.gameObject.name + ", with " + counted + " part(s) counted and " + left + " cloth part(s) left out, from " + low.ToString("F3") + " to " + high.ToString("F3") + " in that part's own space, the hand at " + hand.ToString("F3") + " along axis " + axis + ", the far end at " + tip.ToString("F3") + ", so its look sits at " + seat.ToString("F3") + " in a box of " + box.ToString("F3") + " over " + length.ToString("F3") + " m.");
            return true;
        }

        /// <summary>
        /// Returns local mesh bounds for skinned or mesh-filter renderers. Any other renderer is
        /// treated as a 0.1 cube at its origin.
        /// </summary>
        private static Bounds MeshBounds(Renderer part)
        {
            SkinnedMeshRenderer skin = part as SkinnedMeshRenderer;
            if (skin != null && skin.sharedMesh != null)
            {
                return skin.sharedMesh.bounds;
            }
            MeshFilter filter = part.GetComponent<MeshFilter>();
            return filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.one * 0.1f);
        }

        /// <summary>
        /// Gives the fraction of the weapon, from the hand end to the far end, that the aura
        /// covers: by default the outer half. Bows and shields use the whole length, and listed
        /// skills start at their own fraction, so a skill not listed keeps 0.5.
        /// </summary>
        private static void Span(ItemDrop.ItemData.SharedData shared, out float from, out float to)
        {
            from = 0.5f;
            to = 1f;
            if (shared == null)
            {
                return;
            }
            if (shared.m_itemType == ItemDrop.ItemData.ItemType.Bow || shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
            {
                from = 0f;
                return;
            }
            switch (shared.m_skillType)
            {
                case Skills.SkillType.Swords:
                case Skills.SkillType.Knives:
                    // Swords and knives start at 0.3, the value of SkinWidth.
                    from = SkinWidth;
                    break;
                case Skills.SkillType.Clubs:
                case Skills.SkillType.Axes:
                    from = 0.66f;
                    break;
                case Skills.SkillType.Spears:
                    from = 0.68f;
                    break;
                case Skills.SkillType.Polearms:
                case Skills.SkillType.Pickaxes:
                    from = 0.7f;
                    break;
                case Skills.SkillType.ElementalMagic:
                case Skills.SkillType.BloodMagic:
                    from = 0.72f;
                    break;
                case Skills.SkillType.Blocking:
                case Skills.SkillType.Bows:
                case Skills.SkillType.Unarmed:
                case Skills.SkillType.Crossbows:
                    from = 0f;
                    break;
            }
        }

        /// <summary>
        /// Adds a point light under made, coloured by kind and pulsed by a RarityGlow.Beat that is
        /// given the base intensity as Rest. There is no light when LowSpec.Lighter is set, or for
        /// a remote wielder below tier 3.
        /// </summary>
        private static void Lamp(GameObject made, int kind, int tier, float length, bool near, bool remote)
        {
            if (LowSpec.Lighter || remote && tier < 3)
            {
                return;
            }
            GameObject lamp = new GameObject(LightName);
            lamp.transform.SetParent(made.transform, false);
            lamp.transform.localPosition = Vector3.zero;
            Light light = lamp.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = RarityGlow.TintOf(kind);
            // Example: length 1 gives range 1.9, length 0.2 gives 1.02, which is raised to 1.2,
            // and anything above about 2.45 is capped at 3.5.
            light.range = Mathf.Clamp(length * 1.1f + 0.8f, 1.2f, 3.5f);
            // Example: tier 4, kind Poison, near, local gives 0.63 × 1.35 × 0.6 ≈ 0.51.
            light.intensity = (0.35f + 0.07f * tier) * (kind == Poison ? 1.35f : 1f) * (near ? 0.6f : 1f) * (remote ? 0.8f : 1f);
            light.shadows = LightShadows.None;
            RarityGlow.Beat beat = lamp.AddComponent<RarityGlow.Beat>();
            beat.Kind = kind;
            beat.Rest = light.intensity;
        }

        /// <summary>
        /// Multiplies a particle curve by share while keeping its mode. Constants are multiplied
        /// directly, and curve modes only change their multiplier, so their shape over time is
        /// unchanged.
        /// </summary>
        private static ParticleSystem.MinMaxCurve Scaled(ParticleSystem.MinMaxCurve curve, float share)
        {
            switch (curve.mode)
            {
                case ParticleSystemCurveMode.Constant:
                    return new ParticleSystem.MinMaxCurve(curve.constant * share);
                case ParticleSystemCurveMode.TwoConstants:
                    return new ParticleSystem.MinMaxCurve(curve.constantMin * share, curve.constantMax * share);
                case ParticleSystemCurveMode.Curve:
                    return new ParticleSystem.MinMaxCurve(curve.curveMultiplier * share, curve.curve);
                // Any mode not listed above, which leaves the two-curve mode, keeps both curves
                // and scales their shared multiplier.
                default:
                    return new ParticleSystem.MinMaxCurve(curve.curveMultiplier * share, curve.curveMin, curve.curveMax);
            }
        }

        /// <summary>
        /// Returns the hidden root for stored templates, creating it when it does not exist or was
        /// destroyed.
        /// </summary>
        private static Transform Shelf()
        {
            if (_shelf == null)
            {
                GameObject shelf = new GameObject("MP_AuraShelf");
                // The root is inactive, so nothing beneath it renders or simulates, and
                // DontDestroyOnLoad keeps the cached templates across scene changes.
                shelf.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(shelf);
                _shelf = shelf.transform;
            }
            return _shelf;
        }

        /// <summary>
        /// Makes an empty, inactive holder named name under the shelf for one template.
        /// </summary>
        private static GameObject Box(string name)
        {
            GameObject box = new GameObject(name);
            box.transform.SetParent(Shelf(), false);
            box.SetActive(false);
            return box;
        }

        /// <summary>
        /// Copies the named child pieces of one item prefab into a new holder and returns it.
        /// Returns null when the prefab is missing or no named piece carries a particle system.
        /// </summary>
        private static GameObject FromRecipe(string[] recipe)
        {
            if (recipe == null || recipe.Length < 2)
            {
                return null;
            }
            GameObject source = ObjectDB.instance.GetItemPrefab(recipe[0]);
            if (source == null)
            {
                return null;
            }
            GameObject box = null;
            for (int i = 1; i < recipe.Length; i++)
            {
                Transform piece = Find(source.transform, recipe[i]);
                if (piece == null || piece.GetComponentInChildren<ParticleSystem>(true) == null)
                {
                    continue;
                }
                if (box == null)
                {
                    box = Box(recipe[0]);
                }
                Take(piece.gameObject, box.transform);
            }
            // Stripping can remove everything but particles, so the holder is checked again, and
            // one left without particles is destroyed and not returned.
            if (box != null && box.GetComponentInChildren<ParticleSystem>(true) == null)
            {
                UnityEngine.Object.Destroy(box);
                return null;
            }
            return box;
        }

        /// <summary>
        /// Depth-first search for the first descendant named name. Subtrees named UpgraderGlow are
        /// skipped whole, so nothing inside them can be found.
        /// </summary>
        private static Transform Find(Transform from, string name)
        {
            for (int i = 0; i < from.childCount; i++)
            {
                Transform child = from.GetChild(i);
                if (child.name == "UpgraderGlow")
                {
                    continue;
                }
                if (child.name == name)
                {
                    return child;
                }
                Transform hit = Find(child, name);
                if (hit != null)
                {
                    return hit;
                }
            }
            return null;
        }

        /// <summary>
        /// Puts a stripped copy of source under box at the holder's origin. The copy is set active,
        /// but it stays dormant while its holder and the shelf are inactive.
        /// </summary>
        private static void Take(GameObject source, Transform box)
        {
            GameObject copy = UnityEngine.Object.Instantiate(source, box);
            // Instantiate renames the copy with a clone suffix, and the source name is restored
            // here.
            copy.name = source.name;
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = Quaternion.identity;
            copy.transform.localScale = Vector3.one;
            Strip(copy);
            copy.SetActive(true);
        }

        /// <summary>
        /// Stores a stripped copy of a whole prefab as a template, or returns null when the result
        /// has no particle system.
        /// </summary>
        private static GameObject Copy(GameObject source)
        {
            if (source == null)
            {
                return null;
            }
            GameObject box = Box(source.name);
            Take(source, box.transform);
            if (box.GetComponentInChildren<ParticleSystem>(true) == null)
            {
                UnityEngine.Object.Destroy(box);
                return null;
            }
            return box;
        }

        /// <summary>
        /// Copies the top-level particle systems of the first listed weapon that has any, and
        /// returns that holder. Each copied system brings its own child systems with it.
        /// </summary>
        private static GameObject FromWeapons(string[] names)
        {
            if (names == null)
            {
                return null;
            }
            for (int n = 0; n < names.Length; n++)
            {
                GameObject weapon = ObjectDB.instance.GetItemPrefab(names[n]);
                if (weapon == null)
                {
                    continue;
                }
                GameObject box = null;
                ParticleSystem[] systems = weapon.GetComponentsInChildren<ParticleSystem>(true);
                for (int i = 0; i < systems.Length; i++)
                {
                    ParticleSystem system = systems[i];
                    // Systems on the weapon root, inside an UpgraderGlow branch, or nested under
                    // another system are skipped. The nested ones arrive with their parent's copy.
                    if (system == null || system.gameObject == weapon || Under(system.transform, "UpgraderGlow", weapon.transform) || HasSystemAbove(system.transform, weapon.transform))
                    {
                        continue;
                    }
                    if (box == null)
                    {
                        box = Box(names[n]);
                    }
                    Take(system.gameObject, box.transform);
                }
                if (box != null)
                {
                    return box;
                }
            }
            return null;
        }

        /// <summary>
        /// Walks from what upward, what included, stopping before stop, and reports whether any of
        /// those objects is named name.
        /// </summary>
        private static bool Under(Transform what, string name, Transform stop)
        {
            for (Transform at = what; at != null && at != stop; at = at.parent)
            {
                if (at.name == name)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Like Under but starts at the parent, so a system on what itself does not count.
        /// </summary>
        private static bool HasSystemAbove(Transform what, Transform stop)
        {
            for (Transform at = what.parent; at != null && at != stop; at = at.parent)
            {
                if (at.GetComponent<ParticleSystem>() != null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Removes every component from copy except transforms, particle systems, particle
        /// renderers and force fields.
        /// </summary>
        private static void Strip(GameObject copy)
        {
            Scripts.Clear();
            copy.GetComponentsInChildren<MonoBehaviour>(true, Scripts);
            for (int i = Scripts.Count - 1; i >= 0; i--)
            {
                if (Scripts[i] != null)
                {
                    // Immediate destruction matters because Template can return the holder and
                    // Raise can clone it in the same frame, and a deferred Destroy would let
                    // scripts be cloned along with it. Unity will not destroy a component another
                    // component requires, and removing scripts in a first pass clears those
                    // requirements before the second pass.
                    UnityEngine.Object.DestroyImmediate(Scripts[i]);
                }
            }
            Scripts.Clear();
            Rest.Clear();
            copy.GetComponentsInChildren<Component>(true, Rest);
            for (int i = Rest.Count - 1; i >= 0; i--)
            {
                Component part = Rest[i];
                if (part == null || part is Transform || part is ParticleSystem || part is ParticleSystemRenderer || part is ParticleSystemForceField)
                {
                    continue;
                }
                UnityEngine.Object.DestroyImmediate(part);
            }
            Rest.Clear();
        }

        /// <summary>
        /// Returns the first enabled start-effect prefab with a particle system on the status
        /// effect named name, matched without regard to case. Returns null for an empty name or no
        /// match.
        /// </summary>
        private static GameObject FromStatus(string name)
        {
            if (string.IsNullOrEmpty(name) || ObjectDB.instance.m_StatusEffects == null)
            {
                return null;
            }
            foreach (StatusEffect item in ObjectDB.instance.m_StatusEffects)
            {
                if (item == null || !string.Equals(item.name, name, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                EffectList effects = item.m_startEffects;
                if (effects == null || effects.m_effectPrefabs == null)
                {
                    continue;
                }
                foreach (EffectList.EffectData data in effects.m_effectPrefabs)
                {
                    if (data != null && data.m_enabled && data.m_prefab != null && data.m_prefab.GetComponentInChildren<ParticleSystem>(true) != null)
                    {
                        return data.m_prefab;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Logs the first failure of the session as a warning and drops every later one. The log
        /// call is skipped if the logger does not exist yet.
        /// </summary>
        private static void Complain(Exception ex)
        {
            if (_warned)
            {
                return;
            }
            _warned = true;
            Plugin.Log?.LogWarning(
                "The element on an infused weapon could not be put on, so it keeps only the glow of its step: " + ex.Message + ". The marks still work and nothing else in the mod is affected.");
        }
    }
}
