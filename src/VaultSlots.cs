using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content {

    // The hundred things a supporter legendary slot is made of. Every slot is a clone of a thing the
    // game has, filled with its own saved design once the game is up; until a slot is filled it carries
    // what an unknown legendary looks like.
    internal static class VaultSlots {
        // The things a slot can be a copy of: the first one the game has.
        private static readonly string[] Placeholders = { "Thunderstone", "Ruby", "Amber" };

        /// <summary>
        /// Index 0 is never used; slots run 1 to 100 so the slot number is the index.
        /// </summary>
        private static readonly GameObject[] Prefabs = new GameObject[101];
        private static readonly Legend[] Current = new Legend[101];
        private static readonly List<Legend> Holding = new List<Legend>();

        private static GameObject _placeholder;

        // How many of the hundred slots were made, so the log can say whether the vault is usable.
        internal static int Registered {
            get {
                int count = 0;
                for (int slot = 1; slot <= 100; slot++) {
                    if (Prefabs[slot] != null) {
                        count++;
                    }
                }
                return count;
            }
        }

        // Slot prefab names are a stable prefix, so every client fetches the same GUIDs.
        internal static int Register() {
            _placeholder = Placeholder();
            if (_placeholder == null) {
                Plugin.Log.LogWarning(
                    "Supporter legendaries: none of " + string.Join(", ", Placeholders) +
                    " is in the game, so the vault slots cannot be made. Legendaries from the vault will not " +
                    "load; everything else is unaffected.");
                return 0;
            }
            int made = 0;
            for (int slot = 1; slot <= 100; slot++) {
                string name = LegendDefinitions.SlotPrefab(slot);
                GameObject kept = PrefabManager.Instance.GetPrefab(name);
                // A slot found already made is counted but not reset to unknown, and its repair
                // station is not set again.
                if (kept != null) {
                    // A clone left from an earlier run is kept as it is rather than made again.
                    Prefabs[slot] = kept;
                    made++;
                    continue;
                }
                GameObject clone = PrefabManager.Instance.CreateClonedPrefab(name, _placeholder);
                if (clone == null) {
                    Plugin.Log.LogWarning("Supporter legendaries: the vault slot " + name + " could not be made.");
                    continue;
                }
                ItemDrop drop = clone.GetComponent<ItemDrop>();
                ItemDrop source = _placeholder.GetComponent<ItemDrop>();
                if (drop == null || source == null) {
                    continue;
                }
                // The clone gets its own SharedData when it still shares the placeholder's, so
                // changing a slot's name or icon never touches the placeholder.
                if (ReferenceEquals(drop.m_itemData.m_shared, source.m_itemData.m_shared)) {
                    drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData();
                    SupporterLegendaries.Refill(drop.m_itemData.m_shared, source.m_itemData.m_shared);
                }
                // fresh: true skips the reshaping, since a new clone already has the placeholder's
                // shape.
                Unknown(clone, fresh: true);
                if (!ItemManager.Instance.AddItem(new CustomItem(clone, false))) {
                    Plugin.Log.LogWarning("Supporter legendaries: the vault slot " + name +
                                          " could not be added to the game's item list.");
                    continue;
                }
                // The unknown thing is repaired at the forge, like any other.
                SupporterLegendaries.Mend(new Legend { Prefab = name, RepairAt = CraftingStations.Forge });
                Prefabs[slot] = clone;
                made++;
            }
            return made;
        }

        private static GameObject Placeholder() {
            foreach (string name in Placeholders) {
                GameObject prefab = PrefabManager.Instance.GetPrefab(name);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null) {
                    return prefab;
                }
            }
            return null;
        }

        // What an empty or undecodable slot looks like: the unknown legendary's name, description and
        // slot icon.
        private static void Unknown(GameObject prefab, bool fresh) {
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            ItemDrop thunder = _placeholder != null ? _placeholder.GetComponent<ItemDrop>() : null;
            if (drop == null || thunder == null) {
                return;
            }
            // A used slot takes back the placeholder's body and data first, so nothing from the
            // last legendary is left before it is marked unknown.
            if (!fresh) {
                // A slot that held a working piece takes the placeholder's shape and data back before it
                // shows as unknown.
                Rebody(prefab, _placeholder);
                SupporterLegendaries.Refill(drop.m_itemData.m_shared, thunder.m_itemData.m_shared);
            }
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            // When the slot icon is missing, the icons already on the item are kept.
            Sprite[] icons = Art.Icons("MP_LegendSlot");
            if (icons != null) {
                shared.m_icons = icons;
            }
            LegendPowers.Forget(shared);
            shared.m_name = Loc.Token("legend_unknown_name");
            shared.m_description = Loc.Token("legend_unknown_desc");
            // Stack and quality of 1 and value 0 hold for every unknown slot.
            shared.m_maxStackSize = 1;
            shared.m_maxQuality = 1;
            shared.m_value = 0;
            // Carried like anything else until there is something to show.
            shared.m_teleportable = true;
            shared.m_equipStatusEffect = null;
            // Drops of this item spawn the slot prefab itself and not the placeholder.
            drop.m_itemData.m_dropPrefab = prefab;
        }

        // A prefab takes the shape of another: its children, colliders, LOD group and mesh go, and the other
        // one's mesh, colliders and children are copied onto it.
        internal static bool Rebody(GameObject prefab, GameObject from) {
            if (prefab == null || from == null) {
                return false;
            }
            try {
                // Children are gathered first and destroyed after, because the transform cannot be
                // changed while it is being walked.
                List<Transform> old = new List<Transform>();
                foreach (Transform child in prefab.transform) {
                    old.Add(child);
                }
                foreach (Transform child in old) {
                    UnityEngine.Object.DestroyImmediate(child.gameObject);
                }
                foreach (Collider collider in prefab.GetComponents<Collider>()) {
                    UnityEngine.Object.DestroyImmediate(collider);
                }
                LODGroup lod = prefab.GetComponent<LODGroup>();
                if (lod != null) {
                    UnityEngine.Object.DestroyImmediate(lod);
                }
                MeshRenderer oldRenderer = prefab.GetComponent<MeshRenderer>();
                if (oldRenderer != null) {
                    UnityEngine.Object.DestroyImmediate(oldRenderer);
                }
                MeshFilter oldFilter = prefab.GetComponent<MeshFilter>();
                if (oldFilter != null) {
                    UnityEngine.Object.DestroyImmediate(oldFilter);
                }
                MeshFilter filter = from.GetComponent<MeshFilter>();
                MeshRenderer renderer = from.GetComponent<MeshRenderer>();
                // A mesh is added only when the source has both a filter and a renderer.
                if (filter != null && renderer != null) {
                    prefab.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                    prefab.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
                }
                foreach (Collider collider in from.GetComponents<Collider>()) {
                    Copy(collider, prefab);
                }
                foreach (Transform child in from.transform) {
                    GameObject stem = UnityEngine.Object.Instantiate(child.gameObject, prefab.transform, false);
                    stem.name = child.name;
                    stem.transform.localPosition = child.localPosition;
                    stem.transform.localRotation = child.localRotation;
                    stem.transform.localScale = child.localScale;
                }
                return true;
            } catch (Exception e) {
                Plugin.Log.LogWarning("Supporter legendaries: " + prefab.name +
                                      " could not take the shape of " + from.name + ": " + e.Message);
                return false;
            }
        }

        private static void Copy(Collider shape, GameObject onto) {
            Collider made = null;
            // Only box, sphere, capsule and mesh colliders are copied; any other kind is skipped.
            switch (shape) {
                case BoxCollider box:
                    BoxCollider newBox = onto.AddComponent<BoxCollider>();
                    newBox.center = box.center;
                    newBox.size = box.size;
                    made = newBox;
                    break;
                case SphereCollider sphere:
                    SphereCollider newSphere = onto.AddComponent<SphereCollider>();
                    newSphere.center = sphere.center;
                    newSphere.radius = sphere.radius;
                    made = newSphere;
                    break;
                case CapsuleCollider capsule:
                    CapsuleCollider newCapsule = onto.AddComponent<CapsuleCollider>();
                    newCapsule.center = capsule.center;
                    newCapsule.radius = capsule.radius;
                    newCapsule.height = capsule.height;
                    newCapsule.direction = capsule.direction;
                    made = newCapsule;
                    break;
                case MeshCollider mesh:
                    MeshCollider newMesh = onto.AddComponent<MeshCollider>();
                    newMesh.sharedMesh = mesh.sharedMesh;
                    newMesh.convex = mesh.convex;
                    made = newMesh;
                    break;
            }
            if (made != null) {
                made.isTrigger = shape.isTrigger;
                made.sharedMaterial = shape.sharedMaterial;
                made.enabled = shape.enabled;
            }
        }

        // The slots whose legendary is not the one its design says, so the restart line can name them.
        internal static void Changing(Dictionary<int, Legend> slotted, HashSet<string> changing) {
            for (int slot = 1; slot <= 100; slot++) {
                if (Prefabs[slot] == null) {
                    continue;
                }
                // A slot missing from the map, or a null map, counts as empty.
                Legend wanted = slotted != null && slotted.TryGetValue(slot, out Legend saved) ? saved : null;
                Legend shown = Current[slot];
                if (wanted == null && shown == null) {
                    continue;
                }
                // Slots are compared by Digest, so only a changed design, a newly filled slot or a
                // newly emptied one is named.
                if (wanted == null || shown == null || !string.Equals(wanted.Digest, shown.Digest, StringComparison.Ordinal)) {
                    changing.Add(Prefabs[slot].name);
                }
            }
        }

        internal static int Apply(Dictionary<int, Legend> slotted) {
            int changed = 0;
            for (int slot = 1; slot <= 100; slot++) {
                GameObject prefab = Prefabs[slot];
                if (prefab == null) {
                    continue;
                }
                Legend wanted = slotted != null && slotted.TryGetValue(slot, out Legend saved) ? saved : null;
                Legend shown = Current[slot];
                if (wanted == null) {
                    if (shown != null) {
                        LegendForms.Forget(shown);
                        LegendLibrary.Forget(shown);
                        Unknown(prefab, fresh: false);
                        Current[slot] = null;
                        changed++;
                        Plugin.Log.LogInfo("Supporter legendaries: vault slot " + slot +
                                           " is empty again, so " + prefab.name + " shows as an unknown legendary.");
                    }
                    continue;
                }
                // A matching Digest leaves the slot as it is; Forget clears the digests so that
                // the next Apply builds every slot again.
                if (shown != null && string.Equals(wanted.Digest, shown.Digest, StringComparison.Ordinal)) {
                    continue;
                }
                if (shown != null) {
                    // The slot is taken again, so every thing that knew the old legendary forgets it
                    // before the new one is forged.
                    LegendForms.Forget(shown);
                    LegendLibrary.Forget(shown);
                }
                string made = SupporterLegendaries.Forge(prefab, wanted, false);
                if (made == null) {
                    // A design that fails to forge leaves the slot unknown and empty, and is still
                    // counted as a change.
                    Unknown(prefab, fresh: false);
                    Current[slot] = null;
                    changed++;
                } else {
                    Current[slot] = wanted;
                    changed++;
                    Plugin.Log.LogInfo(made);
                }
            }
            return changed;
        }

        // The game is gone, so whatever the next scene makes is made again and is new.
        internal static void Forget() {
            for (int slot = 1; slot <= 100; slot++) {
                if (Current[slot] != null) {
                    // The legendary stays in place but its digest is blanked, so its comparison in
                    // Apply no longer matches.
                    Current[slot].Digest = "";
                }
            }
        }

        // Every legendary in every filled slot, in slot order.
        internal static List<Legend> Filled() {
            // The same list is handed out on every call and refilled each time, so a caller that
            // holds on to it sees it change.
            Holding.Clear();
            for (int slot = 1; slot <= 100; slot++) {
                if (Current[slot] != null) {
                    Holding.Add(Current[slot]);
                }
            }
            return Holding;
        }
    }
}
