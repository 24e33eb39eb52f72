/*
 * Shows the local player's unequipped weapons, shields, tools and sheathed items on the
 * character's hips and back, and shows the same for every other player. The owning client runs
 * Choose from the VisEquipment postfix at most every half second, unless the hiding state flips.
 * Choose ranks candidates through CarriedMath.Assign and writes the chosen slots as a packed
 * string into the player's ZDO. Every client, the owner included, reads that string, instantiates
 * models with AttachItem under three anchors built at the skeleton's rest pose, measures them and
 * lets CarriedMath.Layout place them. Items the game has sheathed on the back are moved to their
 * chosen slot and put back from a CarriedMoved mark once no longer chosen. All scratch lists and
 * caches are static and reused by every call, so calls must not overlap.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace CysaRa.Content
{
    /// <summary>
    /// Harmony discovers the two postfixes in this class (on Humanoid.EquipItem and
    /// VisEquipment.UpdateEquipmentVisuals) through this attribute.
    /// </summary>
    [HarmonyPatch]
    internal static class CarriedOnBody
    {
        /// <summary>
        /// True when the last text this client wrote to its own ZDO was non-empty. AfterVisuals
        /// uses it to keep creating the component after the option is switched off, so an empty
        /// string still gets published to clear what others see.
        /// </summary>
        private static bool _published;
        /// <summary>
        /// Player option holding the comma- or semicolon-separated list that OffList parses; when
        /// it is null, Choose treats the list as empty.
        /// </summary>
        internal static PlayerOption<string> LeftOff;
        /// <summary>
        /// Trimmed text that Off was last built from. It starts null, so even a first call with an
        /// empty list builds the set once.
        /// </summary>
        private static string _offFrom;
        /// <summary>
        /// Cap on sample points per mesh. Subdivision stops once Spread passes it, and a mesh whose
        /// spread ends above it gets a null cloud, so it is laid by its box alone.
        /// </summary>
        private const int MostSamples = 60000;

        /// <summary>
        /// Returns the instance the game currently shows in its right or left back slot, which is
        /// the sheathed equipped item, or null when the field could not be resolved.
        /// </summary>
        internal static GameObject HeldBack(VisEquipment vis, bool right)
        {
            AccessTools.FieldRef<VisEquipment, GameObject> f = right ? RightBackItem : LeftBackItem;
            return vis != null && f != null ? f(vis) : null;
        }

        /// <summary>
        /// Time.time of the local player's last successful equip of this item as recorded by Held,
        /// or 0 when it was never recorded or has since been forgotten.
        /// </summary>
        internal static float LastHeldAt(ItemDrop.ItemData item)
        {
            float at;
            return item != null && LastHeld.TryGetValue(item, out at) ? at : 0;
        }

        /// <summary>
        /// Afterwards every pick has Recent and Before equal to 0 until items are equipped and
        /// chosen again.
        /// </summary>
        internal static void ForgetHeld()
        {
            LastHeld.Clear();
            Before.Clear();
        }

        /// <summary>
        /// Parses the off list into lowercase alphanumeric words, e.g. " Bow; Fishing Rod,,"
        /// becomes {"bow", "fishingrod"}. It returns the same shared set every time, rebuilt only
        /// when the trimmed text changes, so a caller must not hold it as a snapshot.
        /// </summary>
        internal static HashSet<string> OffList(string text)
        {
            text = (text ?? "").Trim();
            if (text == _offFrom) return Off;
            _offFrom = text;
            Off.Clear();
            foreach (String chunk in text.Split(OffSplit, StringSplitOptions.RemoveEmptyEntries))
            {
                String word = chunk.Trim();
                // Plain strips the punctuation after the length check, so matching always uses the
                // flattened form.
                if (word.Length > 0) Off.Add(Plain(word));
            }
            return Off;
        }

        /// <summary>
        /// Keeps letters and digits only, lowercased with the invariant culture, e.g. "Fishing-Rod
        /// (2)" becomes "fishingrod2".
        /// </summary>
        private static String Plain(String word)
        {
            StringBuilder sb = new StringBuilder(word.Length);
            foreach (char c in word) if (Char.IsLetterOrDigit(c)) sb.Append(Char.ToLowerInvariant(c));
            return sb.ToString();
        }

        /// <summary>
        /// Gives the word a player can put in the off list to exclude a whole kind; Kind.None maps
        /// to "".
        /// </summary>
        internal static String KindWord(Kind kind)
        {
            switch (kind)
            {
                case Kind.OneHanded: return "onehanded";
                case Kind.TwoHanded: return "twohanded";
                case Kind.Atgeir: return "atgeir";
                case Kind.Bow: return "bow";
                case Kind.Shield: return "shield";
                case Kind.Tool: return "tool";
                default: return "";
            }
        }

        /// <summary>
        /// Returns true when any rule matches, checked in order: kind word, "tool" for anything
        /// Toolish, flattened drop prefab name, pickaxe words, fishing words, flattened whole
        /// display name, then each word of the name. An empty or null list excludes nothing.
        /// </summary>
        internal static Boolean KeptOff(ItemDrop.ItemData item, HashSet<String> off)
        {
            if (item == null || item.m_shared == null || off == null || off.Count == 0) return false;
            if (off.Contains(KindWord(KindOf(item.m_shared)))) return true;
            // Toolish covers pickaxes and fishing items whatever their item type, so "tool" hides
            // those too.
            if (Toolish(item.m_shared) && off.Contains("tool")) return true;
            if (item.m_dropPrefab != null && off.Contains(Plain(item.m_dropPrefab.name))) return true;
            if (item.m_shared.m_skillType == Skills.SkillType.Pickaxes && (off.Contains("pickaxe") || off.Contains("pickaxes"))) return true;
            if (Fishing(item.m_shared) && (off.Contains("fishingrod") || off.Contains("fishingrods") || off.Contains("fishing"))) return true;
            String name = item.m_shared.m_name ?? "";
            // Matching uses the name the player sees when localization is loaded, and the raw name
            // token otherwise.
            if (Localization.instance != null) name = Localization.instance.Localize(name);
            if (off.Contains(Plain(name))) return true;
            // Each word also matches its plural, e.g. the name "Iron sledge" with "sledges" in the
            // list splits to "sledge", and "sledge" plus "s" is found.
            foreach (String part in name.Split(NameSplit, StringSplitOptions.RemoveEmptyEntries))
            {
                String word = Plain(part);
                if (word.Length > 0 && (off.Contains(word) || off.Contains(word + "s"))) return true;
            }
            return false;
        }

        /// <summary>
        /// A set attach override takes precedence over the item's own type, so an item is classed
        /// by where the game attaches it.
        /// </summary>
        private static ItemDrop.ItemData.ItemType TypeOf(ItemDrop.ItemData.SharedData shared)
        {
            return shared.m_attachOverride == ItemDrop.ItemData.ItemType.None ? shared.m_itemType : shared.m_attachOverride;
        }

        /// <summary>
        /// Maps the item type to a coarse Kind; every type not listed, torches included, yields
        /// None, and Choose skips such items from the inventory.
        /// </summary>
        internal static Kind KindOf(ItemDrop.ItemData.SharedData shared)
        {
            if (shared == null) return Kind.None;
            switch (TypeOf(shared))
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon: return Kind.OneHanded;
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft: return Kind.TwoHanded;
                case ItemDrop.ItemData.ItemType.Attach_Atgeir: return Kind.Atgeir;
                case ItemDrop.ItemData.ItemType.Bow: return Kind.Bow;
                case ItemDrop.ItemData.ItemType.Shield: return Kind.Shield;
                case ItemDrop.ItemData.ItemType.Tool: return Kind.Tool;
                default: return Kind.None;
            }
        }

        /// <summary>
        /// True for Tool items, for items trained by the pickaxe skill, and for fishing items.
        /// AddPick prefers the hip for these when they fit there.
        /// </summary>
        private static Boolean Toolish(ItemDrop.ItemData.SharedData shared)
        {
            if (shared == null) return false;
            return KindOf(shared) == Kind.Tool || shared.m_skillType == Skills.SkillType.Pickaxes || Fishing(shared);
        }

        /// <summary>
        /// An item counts as fishing gear by its skill, or when its ammo type names fishing bait in
        /// any letter case.
        /// </summary>
        private static Boolean Fishing(ItemDrop.ItemData.SharedData shared)
        {
            if (shared == null) return false;
            if (shared.m_skillType == Skills.SkillType.Fishing) return true;
            return (shared.m_ammoType ?? "").IndexOf("fishingbait", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns false for items that are never carried. Otherwise it sets how the model lies and
        /// which places allow it. Shields lie flat on the back; bows go on the back with the
        /// default lie; two-handed items and atgeirs go on the back only; one-handed items may go
        /// on hip and back, spears excepted from the hip. Tools allow both, and torches only the
        /// hip.
        /// </summary>
        internal static Boolean Classify(ItemDrop.ItemData.SharedData shared, out CarriedLie lie, out Boolean hip, out Boolean back)
        {
            lie = CarriedLie.HeadUp;
            hip = false;
            back = false;
            if (shared == null) return false;

            // The flag depends only on the sword and knife skills, so a two-handed sword also gets
            // the GripUp lie.
            Boolean oneHand = shared.m_skillType == Skills.SkillType.Swords || shared.m_skillType == Skills.SkillType.Knives;
            // Spear-skill items lie tip up wherever they go; all others that are not blades lie
            // head up.
            CarriedLie oneHandBack = shared.m_skillType == Skills.SkillType.Spears ? CarriedLie.TipUp : CarriedLie.HeadUp;
            switch (TypeOf(shared))
            {
                case ItemDrop.ItemData.ItemType.Shield:
                    lie = CarriedLie.Flat;
                    back = true;
                    return true;
                case ItemDrop.ItemData.ItemType.Bow:
                    back = true;
                    return true;
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    lie = oneHand ? CarriedLie.GripUp : oneHandBack;
                    back = true;
                    return true;
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                    lie = oneHand ? CarriedLie.GripUp : oneHandBack;
                    // Spears are barred from the hip whatever their length.
                    hip = shared.m_skillType != Skills.SkillType.Spears;
                    back = true;
                    return true;
                case ItemDrop.ItemData.ItemType.Tool:
                    hip = true;
                    back = true;
                    return true;
                case ItemDrop.ItemData.ItemType.Torch:
                    hip = true;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// True for items SupporterLegendaries recognises, for prefabs VaultGear owns, and for
        /// prefab names containing "Legend" in any case. LengthOf and Show both pass the negated
        /// result on, so the part that is measured and the part that is attached are chosen by the
        /// same flag.
        /// </summary>
        internal static Boolean RealModel(GameObject prefab)
        {
            if (prefab == null) return false;
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            if (drop != null && drop.m_itemData != null && SupporterLegendaries.Of(drop.m_itemData.m_shared) != null) return true;
            return VaultGear.Owns(prefab.name) || prefab.name.IndexOf("Legend", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Searches direct children only. With backAttach, an "attach_back" child wins at once;
        /// otherwise, or when none exists, the first "attach" child is used. Null when neither
        /// exists, which makes LengthOf return 0.
        /// </summary>
        private static Transform ModelPart(GameObject prefab, Boolean backAttach)
        {
            Transform hand = null;
            for (Int32 i = 0; i < prefab.transform.childCount; i++)
            {
                Transform child = prefab.transform.GetChild(i);
                if (backAttach && child.name == "attach_back") return child;
                if (hand == null && child.name == "attach") hand = child;
            }
            return hand;
        }

        /// <summary>
        /// Longest edge of the scaled bounding box of the item's model part, hidden renderers
        /// included, with a legend's broken-form model skipped. E.g. bounds 0.1 × 1.2 × 0.05 at
        /// unit scale give 1.2. Results, 0 included, are cached per prefab hash.
        /// </summary>
        internal static Single LengthOf(Int32 hash)
        {
            Single cached;
            if (Lengths.TryGetValue(hash, out cached)) return cached;
            Single value = 0;

            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
            if (prefab != null)
            {
                ItemDrop drop = prefab.GetComponent<ItemDrop>();
                Legend legend = drop != null && drop.m_itemData != null ? SupporterLegendaries.Of(drop.m_itemData.m_shared) : null;
                Transform hand = ModelPart(prefab, !RealModel(prefab));
                String skip = legend != null && legend.Form != null ? legend.Form.Model : null;
                Vector3 min, max;
                if (hand != null && Measure(hand, skip, true, out min, out max))
                {
                    // Measure works in the part's own local frame, which divides out its scale, so
                    // the part's local scale is applied again here.
                    Vector3 size = Vector3.Scale(max - min, Abs(hand.localScale));
                    value = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
                }
            }

            // Once the cache holds more than 512 entries it is emptied and refilled on demand.
            if (Lengths.Count > 512) Lengths.Clear();
            Lengths[hash] = value;
            return value;
        }

        private static Vector3 Abs(Vector3 v)
        {
            return new Vector3(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));
        }

        /// <summary>
        /// Axis-aligned bounds in root's local frame, with no extra turn.
        /// </summary>
        internal static Boolean Measure(Transform root, String skip, Boolean includeHidden, out Vector3 min, out Vector3 max)
        {
            return MeasureIn(root, Quaternion.identity, skip, includeHidden, out min, out max);
        }

        /// <summary>
        /// Finds the rotation of root's frame that gives the smallest box. It starts with root's
        /// own axes and tries up to 8 distinct renderer orientations. E.g. a model lying diagonally
        /// inside its root measures much smaller along its own axes. Returns false when nothing
        /// measurable is found.
        /// </summary>
        internal static Boolean Tight(Transform root, out Quaternion turn, out Vector3 min, out Vector3 max)
        {
            turn = Quaternion.identity;
            if (!MeasureIn(root, turn, null, false, out min, out max)) return false;
            Vector3 raw = Abs(root.localScale);
            // With non-uniform scale the unturned box is kept, because Lay scales min and max per
            // axis, which only matches the model in root's own axes.
            if (Mathf.Max(raw.x, Mathf.Max(raw.y, raw.z)) > Mathf.Min(raw.x, Mathf.Min(raw.y, raw.z)) * 1.01f) return true;
            Single box = Volume(max - min);
            Turns.Clear();
            Quaternion local = Quaternion.Inverse(root.rotation);
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(false))
            {
                // Particle renderers are skipped so their orientations are never tried.
                if (r == null || !r.enabled || r is ParticleSystemRenderer) continue;
                Quaternion angle = local * r.transform.rotation;
                // Orientations within 1 degree of root's axes or of one already tried count as
                // seen.
                Boolean seen = Quaternion.Angle(angle, Quaternion.identity) < 1;
                foreach (Quaternion other in Turns) seen |= Quaternion.Angle(angle, other) < 1;
                if (seen || Turns.Count >= 8) continue;
                Turns.Add(angle);
                Vector3 lo, hi;
                // A turn must shrink the box by at least 3 percent, so near ties keep the earlier
                // choice, root's axes first.
                if (MeasureIn(root, angle, null, false, out lo, out hi) && Volume(hi - lo) < box * 0.97f)
                {
                    box = Volume(hi - lo);
                    turn = angle;
                    min = lo;
                    max = hi;
                }
            }
            Turns.Clear();
            return true;
        }

        /// <summary>
        /// Builds a point cloud in mesh space: every vertex plus a grid over each large triangle,
        /// thinned to one point per small cell. Clouds are cached per mesh. The result is null, and
        /// cached as null, for unreadable meshes and for meshes whose spread passes MostSamples.
        /// </summary>
        internal static Vector3[] SamplesOf(Mesh mesh)
        {
            if (mesh == null) return null;
            Vector3[] known;
            if (Samples.TryGetValue(mesh, out known)) return known;

            Vector3[] cloud = null;
            if (mesh.isReadable)
            {
                Vector3[] verts = mesh.vertices;
                Int32[] tris = mesh.triangles;
                Vector3 size = mesh.bounds.size;
                // Triangles are subdivided relative to the mesh size: a mesh 1.28 long gets a step
                // of 0.02.
                Single step = Mathf.Max(size.x, Mathf.Max(size.y, size.z)) / 64;
                Spread.Clear();
                Spread.AddRange(verts);
                // A zero-size mesh has step 0 and keeps only its vertices. The cap is checked
                // before each triangle, so Spread can end up to 153 points past it.
                for (Int32 t = 0; step > 0 && t + 2 < tris.Length && Spread.Count <= MostSamples; t += 3)
                {
                    Vector3 a = verts[tris[t]], b = verts[tris[t + 1]], c = verts[tris[t + 2]];
                    // With step 0.02, a triangle whose longest edge is 0.1 gets 5 slices and
                    // (5+1)(5+2)/2 = 21 points. Slices are capped at 16, which gives 153 points.
                    Int32 slices = Mathf.Min(Mathf.CeilToInt(Mathf.Max((b - a).magnitude, Mathf.Max((c - b).magnitude, (a - c).magnitude)) / step), 16);
                    // Triangles whose longest edge is at most one step are already covered by
                    // their own vertices.
                    if (slices < 2) continue;
                    for (Int32 i = 0; i <= slices; i++)
                        for (Int32 j = 0; i + j <= slices; j++)
                            Spread.Add(a + (b - a) * ((Single)i / slices) + (c - a) * ((Single)j / slices));
                }
                // Past the cap the cloud stays null, so Points fails and the item is laid by its
                // box.
                if (verts.Length > 0 && Spread.Count <= MostSamples)
                {
                    // The thinning cell is a third of the subdivision step, e.g. about 0.0067 for
                    // a mesh 1.28 long.
                    Single pitch = Mathf.Max(size.x, Mathf.Max(size.y, size.z)) / 192;
                    if (pitch > 0)
                    {
                        Taken.Clear();
                        Kept.Clear();
                        foreach (Vector3 p in Spread)
                        {
                            // Each axis index keeps 21 bits. A mesh spans at most about 193 cells
                            // per axis, far fewer than 2^21, so cells within one mesh never share
                            // a key, negative indexes included.
                            Int64 cell = (Mathf.FloorToInt(p.x / pitch) & 0x1FFFFF)
                                | ((Int64)(Mathf.FloorToInt(p.y / pitch) & 0x1FFFFF) << 21)
                                | ((Int64)(Mathf.FloorToInt(p.z / pitch) & 0x1FFFFF) << 42);
                            // The first point seen in a cell is kept. Vertices come first in
                            // Spread, so they win over grid points.
                            if (Taken.Add(cell)) Kept.Add(p);
                        }
                        cloud = Kept.ToArray();
                        Taken.Clear();
                        Kept.Clear();
                    }
                    else cloud = Spread.ToArray();
                }
                Spread.Clear();
            }

            // Once more than 256 meshes are cached the cache is emptied.
            if (Samples.Count > 256) Samples.Clear();
            Samples[mesh] = cloud;
            return cloud;
        }

        /// <summary>
        /// Fills into with the sample points of every active, enabled mesh under root, in the same
        /// turned frame that MeasureIn uses. When any mesh has no cloud, into is emptied and false
        /// is returned, so a caller never gets a partial cloud. True only when at least one mesh
        /// contributed.
        /// </summary>
        internal static Boolean Points(Transform root, Quaternion turn, List<Vector3> into)
        {
            into.Clear();
            // Root's inverse world matrix divides out root's own scale, which Lay puts back.
            Matrix4x4 local = Matrix4x4.Rotate(Quaternion.Inverse(turn)) * root.worldToLocalMatrix;
            Boolean any = false;
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(false))
            {
                if (r == null || !r.enabled) continue;
                Mesh mesh = null;
                SkinnedMeshRenderer skinned = r as SkinnedMeshRenderer;
                if (skinned != null) mesh = skinned.sharedMesh;
                else if (r is MeshRenderer) { MeshFilter f = r.GetComponent<MeshFilter>(); mesh = f != null ? f.sharedMesh : null; }
                if (mesh == null || !Seen(r.transform, root, null)) continue;
                Vector3[] cloud = SamplesOf(mesh);
                if (cloud == null) { into.Clear(); return false; }
                Matrix4x4 space = local * r.transform.localToWorldMatrix;
                foreach (Vector3 p in cloud) into.Add(space.MultiplyPoint3x4(p));
                any = true;
            }
            return any;
        }

        /// <summary>
        /// Each side is floored at 1 mm so flat items still compare by volume, e.g. 0.5 × 0.5 × 0
        /// counts as 0.00025.
        /// </summary>
        private static Single Volume(Vector3 size)
        {
            return Mathf.Max(size.x, 0.001f) * Mathf.Max(size.y, 0.001f) * Mathf.Max(size.z, 0.001f);
        }

        /// <summary>
        /// Boxes the eight corners of each mesh's local bounds after moving them into root's frame
        /// rotated back by turn. The result can be larger than the mesh itself. Skinned meshes use
        /// their shared mesh bounds. Zero vectors and false when no renderer counts.
        /// </summary>
        private static Boolean MeasureIn(Transform root, Quaternion turn, String skip, Boolean includeHidden, out Vector3 min, out Vector3 max)
        {
            min = Vector3.zero;
            max = Vector3.zero;
            Boolean any = false;
            Matrix4x4 local = Matrix4x4.Rotate(Quaternion.Inverse(turn)) * root.worldToLocalMatrix;
            // With includeHidden, renderers are gathered even when root itself is inactive; Seen
            // still drops any that sit under an inactive object below root.
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(includeHidden))
            {
                if (r == null || !r.enabled) continue;
                Mesh mesh = null;
                SkinnedMeshRenderer skinned = r as SkinnedMeshRenderer;
                if (skinned != null) mesh = skinned.sharedMesh;
                else if (r is MeshRenderer) { MeshFilter f = r.GetComponent<MeshFilter>(); mesh = f != null ? f.sharedMesh : null; }
                if (mesh == null || !Seen(r.transform, root, skip)) continue;
                Bounds b = mesh.bounds;
                Matrix4x4 space = local * r.transform.localToWorldMatrix;
                Vector3 c = b.center, e = b.extents;
                Corners[0] = c + new Vector3(+e.x, +e.y, +e.z);
                Corners[1] = c + new Vector3(+e.x, +e.y, -e.z);
                Corners[2] = c + new Vector3(+e.x, -e.y, +e.z);
                Corners[3] = c + new Vector3(+e.x, -e.y, -e.z);
                Corners[4] = c + new Vector3(-e.x, +e.y, +e.z);
                Corners[5] = c + new Vector3(-e.x, +e.y, -e.z);
                Corners[6] = c + new Vector3(-e.x, -e.y, +e.z);
                Corners[7] = c + new Vector3(-e.x, -e.y, -e.z);
                // Corners is a shared buffer, overwritten for every renderer.
                foreach (Vector3 par in Corners)
                {
                    Vector3 p = space.MultiplyPoint3x4(par);
                    if (!any) { min = p; max = p; any = true; }
                    else { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
                }
            }
            return any;
        }

        /// <summary>
        /// Walks from part up to root, root excluded, and rejects the part when any object on the
        /// way is inactive or carries the skip name.
        /// </summary>
        private static Boolean Seen(Transform part, Transform root, String skip)
        {
            Transform t = part;
            while (t != null && t != root)
            {
                if (!t.gameObject.activeSelf || (skip != null && t.name == skip)) return false;
                t = t.parent;
            }
            return true;
        }

        /// <summary>
        /// True means nothing should be shown: no player, dead, swimming, riding, sitting, in a
        /// cutscene or intro, attached to anything except ship controls, or while OdinArrival is
        /// running.
        /// </summary>
        internal static Boolean Hide(Player player)
        {
            if (player == null) return true;
            if (player.IsDead() || player.IsSwimming() || player.IsRiding()) return true;
            // Steering a ship keeps the items shown; every other attachment hides them.
            if (player.IsAttached() && !(player.GetDoodadController() is ShipControlls)) return true;
            if (player.IsSitting() || player.InCutscene() || player.InIntro()) return true;
            return OdinArrival.Running != null;
        }

        /// <summary>
        /// Records the time of each successful equip by the local player; other humanoids and
        /// failed equips are ignored.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        private static void Held(Humanoid __instance, ItemDrop.ItemData item, Boolean __result)
        {
            if (!__result || item == null || __instance == null || __instance != Player.m_localPlayer) return;
            LastHeld[item] = Time.time;
            // Pruning starts only past 48 entries. It then drops every item no longer in the
            // inventory, or all of them when there is no inventory.
            if (LastHeld.Count <= 48) return;
            Inventory inv = Player.m_localPlayer.GetInventory();
            Gone.Clear();
            foreach (ItemDrop.ItemData known in LastHeld.Keys)
                if (inv == null || !inv.ContainsItem(known)) Gone.Add(known);
            foreach (ItemDrop.ItemData known in Gone) LastHeld.Remove(known);
            Gone.Clear();
        }

        /// <summary>
        /// Ranking score: the larger of total damage and base block power, plus quality × 0.01 to
        /// break ties. E.g. damage 40, block 10, quality 3 give 40.03. Any exception scores 0.
        /// </summary>
        private static Single Best(ItemDrop.ItemData item)
        {
            try
            {
                HitData.DamageTypes damage = item.GetDamage();
                return Mathf.Max(damage.GetTotalDamage(), item.GetBaseBlockPower()) + item.m_quality * 0.01f;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// True when the prefab has an "attach_skin" child; such items are never laid on the body.
        /// Results are cached by prefab name and cleared past 512 entries, so the detail log
        /// repeats only after a clear.
        /// </summary>
        internal static Boolean Skinned(GameObject prefab)
        {
            if (prefab == null) return false;
            Boolean known;
            if (SkinnedPrefabs.TryGetValue(prefab.name, out known)) return known;
            Boolean skinned = false;
            for (Int32 i = 0; i < prefab.transform.childCount; i++)
            {
                if (prefab.transform.GetChild(i).name == "attach_skin")
                {
                    skinned = true;
                    break;
                }
            }
            if (SkinnedPrefabs.Count > 512) SkinnedPrefabs.Clear();
            SkinnedPrefabs[prefab.name] = skinned;
            if (skinned)
                Plugin.Detail("Carried weapons: " + prefab.name + " is worn on the hands' own bones, like Skoll and Hati, so it is never laid on the body.");
            return skinned;
        }

        /// <summary>
        /// Adds a candidate for CarriedMath.Assign. Keys -1 and -2 mark the sheathed right and left
        /// items; inventory items get positive keys. Order puts sheathed items first, then
        /// inventory items by grid row and column. Items that cannot be carried, have no measurable
        /// length, or fit nowhere are dropped, sheathed ones excepted.
        /// </summary>
        private static void AddPick(ItemDrop.ItemData item, Int32 key, Boolean held, CarriedBody body, Int32 order)
        {
            Boolean hip, back;
            // Skinned and unclassifiable items are rejected before any measuring; the lie is not
            // needed to pick slots.
            if (item == null || item.m_shared == null || item.m_dropPrefab == null || Skinned(item.m_dropPrefab) || !Classify(item.m_shared, out CarriedLie _, out hip, out back)) return;
            Single length = LengthOf(item.m_dropPrefab.name.GetStableHashCode());
            // A sheathed item is kept even with no measurable length, so it still gets a slot.
            if (length <= 0 && !held) return;
            Boolean tool = Toolish(item.m_shared);
            // Whether the length suits the hip for this body follows CarriedMath's rule.
            Boolean hipFits = hip && CarriedMath.HipFits(body, length);
            // Tools that fit the hip are kept off the back, e.g. a hammer short enough for the hip
            // is offered the hip only.
            Boolean backFits = back && (!tool || !hipFits);
            if (held && !hipFits && !backFits)
            {
                // A sheathed item that fits nowhere is forced onto the hip when the hip is
                // allowed, else onto the back.
                hipFits = hip;
                backFits = !hip;
            }
            if (!hipFits && !backFits) return;
            Single when;
            // Missing entries leave Recent and Before at 0.
            LastHeld.TryGetValue(item, out when);
            Int32 before;
            Before.TryGetValue(item, out before);
            Picks.Add(new CarriedPick
            {
                Key = key,
                Held = held,
                Tool = tool,
                Hip = hipFits,
                Back = backFits,
                Shield = KindOf(item.m_shared) == Kind.Shield,
                Recent = when,
                Best = Best(item),
                Order = order,
                Before = before
            });
            // Lets Choose map a pick's key back to its item after Assign.
            ByKey[key] = item;
        }

        /// <summary>
        /// Returns the text to publish: "" shows nothing (option off, no inventory, no candidates),
        /// "-" hides everything, sheathed items included. Otherwise it returns packed picks joined
        /// by ';' and ordered by slot 4 to 7.
        /// </summary>
        private static String Choose(Player player, VisEquipment vis, CarriedOnBodyShown shown)
        {
            if (!Plugin.CarriedWeaponsOnBody.Value) return "";
            if (Hide(player)) return "-";

            Inventory inv = player.GetInventory();
            if (inv == null) return "";
            // Anchors runs first so the body measurements are current before HipFits reads them.
            Anchors(vis, shown);
            CarriedBody body = shown.Body;

            Picks.Clear();
            ByKey.Clear();
            ItemDrop.ItemData onLeft = HiddenLeft != null ? HiddenLeft((Humanoid)player) : null;
            ItemDrop.ItemData onRight = HiddenRight != null ? HiddenRight((Humanoid)player) : null;
            // The right item is ordered -2 and the left item -1, so both come before any inventory
            // position.
            AddPick(onRight, -1, true, body, -2);
            AddPick(onLeft, -2, true, body, -1);

            HashSet<String> off = OffList(LeftOff != null ? LeftOff.Value : "");
            Int32 key = 1;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                // Items in hand and the sheathed items already added are not offered again.
                if (item == null || item.m_equipped || item == onLeft || item == onRight) continue;
                if (item.m_dropPrefab == null || Kind.None == KindOf(item.m_shared)) continue;
                if (KeptOff(item, off)) continue;
                // Keys count only items that reach AddPick, and AddPick may still reject some, so
                // keys can have gaps.
                AddPick(item, key++, false, body, item.m_gridPos.y * 100 + item.m_gridPos.x);
            }
            // Every AddPick has read last round's slots by now; the set is refilled below with
            // this round's slots.
            Before.Clear();
            if (Picks.Count == 0) return "";

            // Assign sets each pick's Slot; picks left outside 4 to 7 are not published.
            CarriedMath.Assign(Picks);

            Text.Length = 0;
            for (Int32 level = 4; level <= 7; level++)
            {
                foreach (CarriedPick pick in Picks)
                {
                    if (pick.Slot != level) continue;
                    ItemDrop.ItemData item = ByKey[pick.Key];
                    // Remembering the slot lets the next round's Assign see where the item was.
                    Before[item] = level;
                    if (Text.Length > 0) Text.Append(';');
                    // Sheathed items carry only their key, since each client moves its own
                    // instance of them; others carry prefab hash, variant and quality so any
                    // client can build the model.
                    Text.Append(pick.Key < 0
                        ? CarriedMath.Pack(level, pick.Key, 0, 0)
                        : CarriedMath.Pack(level, item.m_dropPrefab.name.GetStableHashCode(), item.m_variant, item.m_quality));
                }
            }
            return Text.ToString();
        }

        /// <summary>
        /// Runs after each visual update of every player's VisEquipment, armor stands excepted. The
        /// owner first republishes its choice, then every client rebuilds or relays out from the
        /// ZDO text and keeps sheathed items in place. Exceptions are logged so the game's own
        /// update goes on.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(VisEquipment), "UpdateEquipmentVisuals")]
        private static void AfterVisuals(VisEquipment __instance)
        {
            // Without the ZDO view or AttachItem accessor the feature does nothing at all.
            if (__instance == null || !__instance.m_isPlayer || __instance.m_isArmorStand || View == null || Attach == null) return;
            try
            {
                ZNetView nview = View(__instance);
                ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
                if (zdo == null) return;
                CarriedOnBodyShown shown = __instance.GetComponent<CarriedOnBodyShown>();

                Player player = Player.m_localPlayer;
                if (player != null && __instance.gameObject == player.gameObject && nview.IsOwner())
                {
                    if (shown == null)
                    {
                        // The component is created only while the option is on, or once more so a
                        // previous non-empty text can be cleared.
                        if (!Plugin.CarriedWeaponsOnBody.Value && !_published) return;
                        shown = __instance.gameObject.AddComponent<CarriedOnBodyShown>();
                    }
                    // With the option off, hiding never counts, and Choose returns "" anyway.
                    Boolean hiding = Plugin.CarriedWeaponsOnBody.Value && Hide(player);
                    if (Time.time >= shown.NextCheck || hiding != shown.WasHiding)
                    {
                        // Rechecks happen at most every 0.5 s, or at once when the hiding state
                        // flips.
                        shown.NextCheck = Time.time + 0.5f;
                        shown.WasHiding = hiding;
                        String text = Choose(player, __instance, shown);
                        // Writes only on change so the ZDO is not marked dirty every check.
                        if (zdo.GetString(ShownKey, "") != text) zdo.Set(ShownKey, text);
                        _published = text.Length > 0;
                    }
                }

                String shown_text = zdo.GetString(ShownKey, "");
                // Other players' objects get a component only once their text is non-empty.
                if (shown == null)
                {
                    if (shown_text.Length == 0) return;
                    shown = __instance.gameObject.AddComponent<CarriedOnBodyShown>();
                }
                // A worn shoulder item widens the gap in Relayout, so its arrival or removal needs
                // a new layout.
                Boolean hasCape = zdo.GetInt(ZDOVars.s_shoulderItem, 0) != 0;
                if (shown_text != shown.Shown)
                {
                    shown.Cape = hasCape;
                    Show(__instance, shown, shown_text);
                }
                else if (hasCape != shown.Cape)
                {
                    shown.Cape = hasCape;
                    Relayout(__instance, shown);
                }

                // Runs every update, because the game can reattach or reactivate the sheathed
                // instances at any time.
                Keep(__instance, shown);
                if (shown.Regroup)
                {
                    shown.Regroup = false;
                    // Refreshes the LOD group once after models were added or removed, when the
                    // method could be resolved.
                    BodyGroup?.Invoke(__instance);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not show the carried weapons on the body: " + ex.Message);
            }
        }

        /// <summary>
        /// Tears down and rebuilds everything shown from the text. Sheathed markers only set
        /// HeldRightSlot and HeldLeftSlot. Other entries are instantiated under their slot's
        /// anchor, and entries with no prefab, a skinned model, no class or no anchor are skipped.
        /// Items, Slots and Lies stay index-aligned.
        /// </summary>
        private static void Show(VisEquipment vis, CarriedOnBodyShown shown, String text)
        {
            shown.Regroup = true;
            shown.Clear();
            shown.Shown = text;
            shown.Hiding = text == "-";

            // Reset before parsing, so a text without sheathed markers sends those items home
            // through Hold.
            shown.HeldRightSlot = 0;
            shown.HeldLeftSlot = 0;
            // Nothing is built with no item database or without a graphics device.
            if (text.Length == 0 || shown.Hiding || ObjectDB.instance == null || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;

            foreach (Int32[] pick in CarriedMath.Unpack(text))
            {
                Int32 slot = pick[0], item = pick[1];
                if (item == -1) { shown.HeldRightSlot = slot; continue; }
                if (item == -2) { shown.HeldLeftSlot = slot; continue; }
                GameObject prefab = ObjectDB.instance.GetItemPrefab(item);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                CarriedLie lie;
                Boolean hip, back;
                if (drop == null || drop.m_itemData == null || Skinned(prefab) || !Classify(drop.m_itemData.m_shared, out lie, out hip, out back)) continue;
                Transform anchor = AnchorFor(vis, shown, slot);
                if (anchor == null) continue;
                // pick[2] and pick[3] are the variant and quality that Choose packed.
                GameObject made = Attach(vis, item, pick[2], anchor, false, !RealModel(prefab), pick[3]);
                if (made == null) continue;
                BaseForm(made, drop.m_itemData.m_shared);
                shown.Items.Add(made);
                shown.Slots.Add(slot);
                shown.Lies.Add(lie);
            }
            // Relayout measures the new models and places them.
            Relayout(vis, shown);
        }

        /// <summary>
        /// For legend items naming both models, every descendant, inactive ones included, whose
        /// name is the intact model is shown and every one named for the broken form is hidden.
        /// </summary>
        private static void BaseForm(GameObject made, ItemDrop.ItemData.SharedData shared)
        {
            Legend l = SupporterLegendaries.Of(shared);
            if (l == null || l.Form == null || string.IsNullOrEmpty(l.Form.Model) || string.IsNullOrEmpty(l.Model)) return;
            foreach (Transform child in made.GetComponentsInChildren<Transform>(true))
            {
                Boolean intact = child.name == l.Model;
                Boolean broken = child.name == l.Form.Model;
                if (intact || broken) child.gameObject.SetActive(intact);
            }
        }

        /// <summary>
        /// Keeps the game's sheathed items hidden, moved or restored to match the shown state. It
        /// returns early when nothing was ever touched and nothing is hidden or moved. Touched is
        /// recomputed, so after one round that sends everything home later calls stop early.
        /// </summary>
        private static void Keep(VisEquipment vis, CarriedOnBodyShown shown)
        {
            Boolean hold = false;
            if (RightBackItem == null || LeftBackItem == null) return;
            if (!shown.Touched && !shown.Hiding && shown.HeldRightSlot == 0 && shown.HeldLeftSlot == 0) return;
            shown.Touched = shown.Hiding || shown.HeldRightSlot != 0 || shown.HeldLeftSlot != 0;
            // Both sides are checked before one Relayout covers them.
            if (Hold(vis, shown, RightBackItem(vis), shown.HeldRightSlot)) hold = true;
            if (Hold(vis, shown, LeftBackItem(vis), shown.HeldLeftSlot)) hold = true;
            if (hold) Relayout(vis, shown);
        }

        /// <summary>
        /// Returns true when the sheathed object needs laying out again. While hiding, it
        /// deactivates the object, marks it Hid and returns false. Slot 0 restores the saved parent
        /// and pose. Otherwise it is true when the object was just reshown, never moved, moved to
        /// another slot, or has drifted from its wanted parent or pose.
        /// </summary>
        private static Boolean Hold(VisEquipment vis, CarriedOnBodyShown shown, GameObject held, Int32 slot)
        {
            if (held == null) return false;
            CarriedMoved mark = held.GetComponent<CarriedMoved>();
            if (shown.Hiding)
            {
                if (held.activeSelf)
                {
                    if (mark == null) mark = Remember(held);
                    mark.Hid = true;
                    held.SetActive(false);
                }
                return false;
            }
            Boolean back = false;
            if (mark != null && mark.Hid) { mark.Hid = false; held.SetActive(true); back = true; }
            if (slot == 0)
            {
                if (mark != null && mark.Moved)
                {
                    mark.Moved = false;
                    Transform t = held.transform;
                    // With no saved parent the object stays where it is, and only the local pose
                    // is restored.
                    if (mark.From != null) t.SetParent(mark.From, false);
                    t.localPosition = mark.Position;
                    t.localRotation = mark.Rotation;
                    t.localScale = mark.Scale;
                }
                return false;
            }
            if (back || mark == null || !mark.Moved || mark.Slot != slot) return true;
            Transform now = held.transform;
            return now.parent != AnchorFor(vis, shown, slot) || now.localPosition != mark.WantPosition || now.localRotation != mark.WantRotation;
        }

        /// <summary>
        /// Saves the object's original parent and local pose in a new CarriedMoved mark, and flags
        /// the owning component so Keep keeps checking.
        /// </summary>
        private static CarriedMoved Remember(GameObject held)
        {
            CarriedOnBodyShown shown = held.GetComponentInParent<CarriedOnBodyShown>();
            if (shown != null) shown.Touched = true;
            CarriedMoved mark = held.AddComponent<CarriedMoved>();
            Transform t = held.transform;
            mark.From = t.parent;
            mark.Position = t.localPosition;
            mark.Rotation = t.localRotation;
            mark.Scale = t.localScale;
            return mark;
        }

        /// <summary>
        /// Moves the sheathed object under its slot's anchor, keeping its world pose so Lay
        /// measures it as it stands. It records the slot and current pose as wanted; Relayout then
        /// overwrites both. Null when there is no object, the slot is 0 or the object is inactive.
        /// </summary>
        private static Transform Ready(VisEquipment vis, CarriedOnBodyShown shown, GameObject held, Int32 slot)
        {
            if (held == null || slot == 0 || !held.activeSelf) return null;
            Transform anchor = AnchorFor(vis, shown, slot);
            if (anchor == null) return null;

            CarriedMoved mark = held.GetComponent<CarriedMoved>();
            if (mark == null) mark = Remember(held);
            if (held.transform.parent != anchor) held.transform.SetParent(anchor, true);
            mark.Moved = true;
            mark.Slot = slot;
            mark.WantPosition = held.transform.localPosition;
            mark.WantRotation = held.transform.localRotation;
            shown.Touched = true;
            return held.transform;
        }

        /// <summary>
        /// How the game's back item with this hash lies, or HeadUp when it cannot be classed.
        /// </summary>
        private static CarriedLie LieOf(Int32 hash)
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            CarriedLie lie;
            Boolean hip, back;
            if (drop != null && drop.m_itemData != null && Classify(drop.m_itemData.m_shared, out lie, out hip, out back))
                return lie;
            return CarriedLie.HeadUp;
        }

        /// <summary>
        /// Measures every shown item and moved sheathed item, lets CarriedMath.Layout place them,
        /// then writes each placement back as a local pose under its anchor. Laid, Placing and
        /// Facing stay index-aligned because Lay adds to all three or to none.
        /// </summary>
        internal static void Relayout(VisEquipment vis, CarriedOnBodyShown shown)
        {
            if (!Anchors(vis, shown)) return;

            Placing.Clear();
            Facing.Clear();
            shown.Laid.Clear();
            // Only TipUp items use this up direction.
            Vector3 up = VanillaUp(vis);
            for (Int32 i = 0; i < shown.Items.Count; i++)
                if (shown.Items[i] != null) Lay(shown, shown.Items[i].transform, shown.Slots[i], shown.Lies[i], up);
            if (RightBackItem != null && RightBackHash != null)
            {
                Transform hand = Ready(vis, shown, RightBackItem(vis), shown.HeldRightSlot);
                if (hand != null) Lay(shown, hand, shown.HeldRightSlot, LieOf(RightBackHash(vis)), up);
            }
            if (LeftBackItem != null && LeftBackHash != null)
            {
                Transform hand = Ready(vis, shown, LeftBackItem(vis), shown.HeldLeftSlot);
                if (hand != null) Lay(shown, hand, shown.HeldLeftSlot, LieOf(LeftBackHash(vis)), up);
            }
            CarriedBody body = shown.Body;
            // The base gap is 0.015, or 0.035 with a shoulder item worn.
            body.Gap = 0.015f + (shown.Cape ? 0.02f : 0);
            CarriedMath.Layout(body, shown.Laid);

            for (Int32 i = 0; i < shown.Laid.Count; i++)
            {
                CarriedItem a = shown.Laid[i];
                Transform t = Placing[i];
                if (!a.Placed) continue;
                // Each anchor sits at its slot's origin at rest with no turn, so subtracting the
                // origin turns the body-space position into the anchor's local position.
                Vector3 origin = Origin(shown, a.Slot);
                t.localPosition = new Vector3(
                    (Single)(a.Position.X - origin.x), (Single)(a.Position.Y - origin.y), (Single)(a.Position.Z - origin.z));
                Quaternion face = Facing[i];
                // The rotation is built from the layout's axes, then the Tight turn is undone,
                // since the box was measured in that turned frame.
                t.localRotation = Quaternion.LookRotation(
                    new Vector3((Single)a.AxisZ.X, (Single)a.AxisZ.Y, (Single)a.AxisZ.Z),
                    new Vector3((Single)a.AxisY.X, (Single)a.AxisY.Y, (Single)a.AxisY.Z)) * Quaternion.Inverse(face);
                // Moved sheathed items get the new pose as wanted, so Hold compares later drift
                // against it.
                CarriedMoved mark = t.GetComponent<CarriedMoved>();
                if (mark != null)
                {
                    mark.WantPosition = t.localPosition;
                    mark.WantRotation = t.localRotation;
                }
            }
        }

        /// <summary>
        /// World up expressed in the back melee attach frame, from its current rotation; zero when
        /// that attach is missing.
        /// </summary>
        internal static Vector3 VanillaUp(VisEquipment vis)
        {
            Transform back = vis != null ? vis.m_backMelee : null;
            return back != null ? Quaternion.Inverse(back.rotation) * Vector3.up : Vector3.zero;
        }

        /// <summary>
        /// Adds one layout entry for t: its tight box scaled by t's local scale, a point cloud only
        /// for back slots, and for TipUp items the up direction in the measuring frame. Adds
        /// nothing when t has nothing measurable.
        /// </summary>
        private static void Lay(CarriedOnBodyShown shown, Transform t, Int32 slot, CarriedLie lie, Vector3 up)
        {
            Quaternion turn;
            Vector3 min, max;
            if (!Tight(t, out turn, out min, out max)) return;
            Vector3 local = Abs(t.localScale);
            min = Vector3.Scale(min, local);
            max = Vector3.Scale(max, local);
            CarriedVec[] cloud = null;
            if (CarriedMath.IsBack(slot) && Points(t, turn, Cloud))
            {
                cloud = new CarriedVec[Cloud.Count];
                for (Int32 i = 0; i < Cloud.Count; i++)
                {
                    Vector3 scaled = Vector3.Scale(Cloud[i], local);
                    cloud[i] = new CarriedVec(scaled.x, scaled.y, scaled.z);
                }
            }
            // Cloud is shared scratch and is emptied for the next call.
            Cloud.Clear();
            Vector3 tip = lie == CarriedLie.TipUp ? Quaternion.Inverse(turn) * up : Vector3.zero;
            shown.Laid.Add(new CarriedItem
            {
                Slot = slot,
                Lie = lie,
                Tip = new CarriedVec(tip.x, tip.y, tip.z),
                Min = new CarriedVec(min.x, min.y, min.z),
                Max = new CarriedVec(max.x, max.y, max.z),
                Points = cloud
            });
            Placing.Add(t);
            Facing.Add(turn);
        }

        /// <summary>
        /// Body-space origin of a slot: 4 is the right hip at +HipX, 5 the mirrored left hip, and
        /// any other slot the back centre at x 0.
        /// </summary>
        internal static Vector3 Origin(CarriedOnBodyShown shown, Int32 slot)
        {
            CarriedBody body = shown.Body;
            switch (slot)
            {
                case 4: return new Vector3(body.HipX, body.HipY, body.HipZ);
                case 5: return new Vector3(-body.HipX, body.HipY, body.HipZ);
                default: return new Vector3(0, body.BackY, body.BackZ);
            }
        }

        /// <summary>
        /// Slots 6 and 7 share the back anchor; CarriedMath.Layout tells them apart by position.
        /// Any other slot has no anchor.
        /// </summary>
        internal static Transform AnchorFor(VisEquipment vis, CarriedOnBodyShown shown, Int32 slot)
        {
            if (!Anchors(vis, shown)) return null;
            switch (slot)
            {
                case 4: return shown.RightHip;
                case 5: return shown.LeftHip;
                case 6: return shown.Back;
                case 7: return shown.Back;
                default: return null;
            }
        }

        /// <summary>
        /// Builds the three anchors once and reuses them while all exist. The back bone is the
        /// parent of the back shield attach, or of the two-handed one when there is no shield; the
        /// hip bone is the parent of the tool attach. Returns false only when those attach points
        /// are missing.
        /// </summary>
        private static Boolean Anchors(VisEquipment vis, CarriedOnBodyShown shown)
        {
            if (shown.Back != null && shown.RightHip != null && shown.LeftHip != null) return true;
            Transform a = vis.m_backShield != null ? vis.m_backShield : vis.m_backTwohandedMelee;
            Transform b = vis.m_backTool;
            if (a == null || b == null || a.parent == null || b.parent == null) return false;
            Transform root = vis.transform;
            SkinnedMeshRenderer skin = vis.m_bodyModel;

            // Positions are taken at the bind pose when the bones are found in the body skin, so
            // they do not depend on the current animation.
            Boolean inBind = true;
            Vector3 back = (Vector3)Rest(root, skin, a, ref inBind).GetColumn(3);
            Vector3 tool = (Vector3)Rest(root, skin, b, ref inBind).GetColumn(3);
            // When bind-pose positions fall outside the expected ranges, the current pose is used
            // instead, without the skin.
            if (!Sane(back, tool))
            {
                inBind = false;
                back = (Vector3)Rest(root, null, a, ref inBind).GetColumn(3);
                tool = (Vector3)Rest(root, null, b, ref inBind).GetColumn(3);
            }
            SkinnedMeshRenderer source = inBind ? skin : null;

            // When even the current pose is out of range, Plain's defaults are kept.
            CarriedBody body = CarriedBody.Plain;
            if (Sane(back, tool))
            {
                body.BackY = back.y;
                // The back origin is set 5 cm further along z than the measured attach point.
                body.BackZ = back.z + 0.05f;
                // The hip offset is kept positive; Origin mirrors it for the left side.
                body.HipX = Mathf.Abs(tool.x);
                body.HipY = tool.y;
                body.HipZ = tool.z;
                shown.BodyKnown = true;
            }
            shown.FromBind = inBind;
            shown.Body = body;

            // Destroy is deferred by Unity; the fields are overwritten at once with new anchors.
            DestroyAnchors(shown);
            shown.Back = Anchor("MP_CarriedBack", root, source, a.parent, Origin(shown, 6));
            shown.RightHip = Anchor("MP_CarriedRightHip", root, source, b.parent, Origin(shown, 4));
            shown.LeftHip = Anchor("MP_CarriedLeftHip", root, source, b.parent, Origin(shown, 5));
            return true;
        }

        /// <summary>
        /// Expected ranges in root space: back height 0.8 to 1.8 and depth -0.45 to 0.1; tool side
        /// offset 0.05 to 0.45, height 0.5 to 1.4, depth within 0.4. E.g. back (0, 1.3, -0.15) and
        /// tool (0.2, 0.95, 0.05) pass.
        /// </summary>
        private static Boolean Sane(Vector3 back, Vector3 tool)
        {
            return back.y > 0.8f && back.y < 1.8f && back.z > -0.45f && back.z < 0.1f
                && Mathf.Abs(tool.x) > 0.05f && Mathf.Abs(tool.x) < 0.45f
                && tool.y > 0.5f && tool.y < 1.4f && Mathf.Abs(tool.z) < 0.4f;
        }

        private static void DestroyAnchors(CarriedOnBodyShown shown)
        {
            foreach (Transform t in new[] { shown.Back, shown.RightHip, shown.LeftHip })
                if (t != null) UnityEngine.Object.Destroy(t.gameObject);
        }

        /// <summary>
        /// Creates a child of parent whose rest pose in root space is exactly origin with no
        /// rotation and unit scale: the inverse of the parent's rest matrix times that translation.
        /// The anchor then follows the bone while keeping the body-space offset.
        /// </summary>
        private static Transform Anchor(String name, Transform root, SkinnedMeshRenderer body, Transform parent, Vector3 origin)
        {
            Boolean inBind = true;
            Matrix4x4 local = Rest(root, body, parent, ref inBind).inverse
                * Matrix4x4.TRS(origin, Quaternion.identity, Vector3.one);
            GameObject go = new GameObject(name);
            Transform t = go.transform;
            t.SetParent(parent, false);
            t.localPosition = local.GetColumn(3);
            t.localRotation = local.rotation;
            // The scale taken from the matrix cancels the bone's own rest scale.
            t.localScale = local.lossyScale;
            return t;
        }

        /// <summary>
        /// Returns t's transform in root space at the bind pose. It walks up from t; at the first
        /// skin bone found it uses that bone's bind pose composed with the local transforms
        /// collected below it. When no bone is found, bind is set false and t's current root-space
        /// matrix is returned.
        /// </summary>
        internal static Matrix4x4 Rest(Transform root, SkinnedMeshRenderer body, Transform t, ref Boolean bind)
        {
            Transform[] bones = body != null && body.sharedMesh != null ? body.bones : null;
            Matrix4x4[] poses = bones != null ? body.sharedMesh.bindposes : null;
            Matrix4x4 below = Matrix4x4.identity;
            for (Transform cur = t; cur != null && cur != root; cur = cur.parent)
            {
                // Bones are used only when the bind poses match them one to one.
                Int32 index = bones != null && poses != null && poses.Length == bones.Length ? Array.IndexOf(bones, cur) : -1;
                if (index >= 0)
                    return root.worldToLocalMatrix * body.transform.localToWorldMatrix * poses[index].inverse * below;
                // Collects local transforms from the bone found down to t, so non-bone attach
                // points keep their offsets.
                below = Matrix4x4.TRS(cur.localPosition, cur.localRotation, cur.localScale) * below;
            }
            bind = false;
            return root.worldToLocalMatrix * t.localToWorldMatrix;
        }

        /// <summary>
        /// ZDO key under which the owner publishes its packed text.
        /// </summary>
        internal static readonly Int32 ShownKey = "MP_CarriedOnBody".GetStableHashCode();

        /// <summary>
        /// Private members resolved through SafeAccess; a null accessor means the member could not
        /// be resolved, and each use checks for that.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, ZNetView> View = SafeAccess.FieldRef<VisEquipment, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenLeft = SafeAccess.FieldRef<Humanoid, ItemDrop.ItemData>("m_hiddenLeftItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenRight = SafeAccess.FieldRef<Humanoid, ItemDrop.ItemData>("m_hiddenRightItem");
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> LeftBackItem = SafeAccess.FieldRef<VisEquipment, GameObject>("m_leftBackItemInstance");
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightBackItem = SafeAccess.FieldRef<VisEquipment, GameObject>("m_rightBackItemInstance");
        private static readonly AccessTools.FieldRef<VisEquipment, Int32> LeftBackHash = SafeAccess.FieldRef<VisEquipment, Int32>("m_currentLeftBackItemHash");
        private static readonly AccessTools.FieldRef<VisEquipment, Int32> RightBackHash = SafeAccess.FieldRef<VisEquipment, Int32>("m_currentRightBackItemHash");
        /// <summary>
        /// Called in Show with the item hash, variant, anchor, false, the negated RealModel flag
        /// and quality.
        /// </summary>
        private static readonly Func<VisEquipment, Int32, Int32, Transform, Boolean, Boolean, Int32, GameObject> Attach =
            SafeAccess.Call<Func<VisEquipment, Int32, Int32, Transform, Boolean, Boolean, Int32, GameObject>>(
                typeof(VisEquipment), "AttachItem", typeof(Int32), typeof(Int32), typeof(Transform), typeof(Boolean), typeof(Boolean), typeof(Int32));
        private static readonly System.Action<VisEquipment> BodyGroup = SafeAccess.Call<System.Action<VisEquipment>>(typeof(VisEquipment), "UpdateLodgroup");

        /// <summary>
        /// Picks and ByKey are rebuilt on every Choose call.
        /// </summary>
        private static readonly List<CarriedPick> Picks = new List<CarriedPick>();
        private static readonly Dictionary<Int32, ItemDrop.ItemData> ByKey = new Dictionary<Int32, ItemDrop.ItemData>();
        /// <summary>
        /// Equip times per item, pruned in Held and cleared by ForgetHeld.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData, Single> LastHeld = new Dictionary<ItemDrop.ItemData, Single>();
        /// <summary>
        /// Slot each item got in the last Choose round, read by AddPick on the next round.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData, Int32> Before = new Dictionary<ItemDrop.ItemData, Int32>();
        private static readonly Dictionary<Int32, Single> Lengths = new Dictionary<Int32, Single>();
        private static readonly List<ItemDrop.ItemData> Gone = new List<ItemDrop.ItemData>();
        private static readonly StringBuilder Text = new StringBuilder();
        /// <summary>
        /// Corner buffer reused by MeasureIn for every renderer.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[8];
        /// <summary>
        /// Ignores case, though Plain already lowercases every entry.
        /// </summary>
        private static readonly HashSet<String> Off = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly Char[] OffSplit = { ',', ';' };
        /// <summary>
        /// Separators used to split display names into words for KeptOff.
        /// </summary>
        private static readonly Char[] NameSplit = { ' ', '-', '\'', '(', ')', ',' };
        private static readonly List<Quaternion> Turns = new List<Quaternion>();
        /// <summary>
        /// Per-mesh sample clouds, with Spread, Taken and Kept as scratch for building them.
        /// </summary>
        private static readonly Dictionary<Mesh, Vector3[]> Samples = new Dictionary<Mesh, Vector3[]>();
        private static readonly List<Vector3> Spread = new List<Vector3>();
        private static readonly HashSet<Int64> Taken = new HashSet<Int64>();
        private static readonly List<Vector3> Kept = new List<Vector3>();
        private static readonly Dictionary<String, Boolean> SkinnedPrefabs = new Dictionary<String, Boolean>(StringComparer.Ordinal);
        /// <summary>
        /// Placing and Facing hold the transform and Tight turn for each entry of Laid, in the same
        /// order.
        /// </summary>
        private static readonly List<Transform> Placing = new List<Transform>();
        private static readonly List<Quaternion> Facing = new List<Quaternion>();
        private static readonly List<Vector3> Cloud = new List<Vector3>();

        /// <summary>
        /// Coarse item groups used for exclusion words and to skip non-carriable items.
        /// </summary>
        internal enum Kind
        {
            None,
            OneHanded,
            TwoHanded,
            Atgeir,
            Bow,
            Shield,
            Tool
        }
    }
}
