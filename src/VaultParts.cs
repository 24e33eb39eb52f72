using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content {

    // The one thing that puts a vault gear's extra pieces onto the gear itself.
    //
    // The three ways a gear carries pieces:
    //  - a skinned piece sits under a seat named for the wearer's bone it rides;
    //  - a helm with no attach but an attach_skin carries its pieces in one holder handed to the helm joint;
    //  - anything else rides a holder of its own under the gear's attach.
    // Where a vault bundle has a female shape of a piece, BodyCut shows the one that fits the wearer.
    // A piece with no place on the gear it was given is dropped from the list rather than left over.
    internal static class VaultParts {
        // The name a part rides under on its own piece, so a gear that carries pieces is recognisable on
        // its prefab.
        internal const string Holder = "MP_VaultPart_";
        // The most parts one gear carries.
        internal const int Most = 8;
        // How far a part may sit from where its artist put it.
        internal const float Reach = 1f;
        // The most a part may give off, and how far its light reaches.
        internal const float MostLight = 1.5f;
        internal const float MostRange = 6f;

        // The piece in a part that is the other shape: a female piece sits under this name and swaps in for
        // a human, where a male one is the base.
        internal const string FemaleTail = "_F";

        // Legend json to the parts it carries. Anything that is not a well-formed part with an asset from an
        // mp_vault_ line is left off and said about, rather than put on a gear by guess from the name.
        internal static void Read(Dictionary<string, object> d, Gear gear, string where,
                                  List<string> problems) {
            // A gear read twice starts from no parts, so a re-read never doubles them.
            gear.Bits.Clear();
            List<object> raw = LegendDefinitions.Obj(d, "parts") as List<object>;
            if (raw == null) {
                return;
            }
            foreach (object one in raw) {
                // The cap is checked before a part is read, so the ninth and later entries are all
                // left off with a single message.
                if (gear.Bits.Count >= Most) {
                    problems.Add(where + " carries more than " + Most + " parts, so the rest are left off");
                    return;
                }
                Dictionary<string, object> p = one as Dictionary<string, object>;
                if (p == null) {
                    problems.Add(where + " has a part that is not an object, so it is left off");
                    continue;
                }
                GearBit b = new GearBit {
                    Bundle = LegendDefinitions.Str(p, "bundle", ""),
                    Asset = LegendDefinitions.Str(p, "asset", ""),
                    Bone = LegendDefinitions.Str(p, "bone", ""),
                    At = Clamp(LegendDefinitions.Vec(p, "at", Vector3.zero), Reach),
                    Turn = Clamp(LegendDefinitions.Vec(p, "turn", Vector3.zero), 360f),
                    Size = Mathf.Clamp(LegendDefinitions.Num(p, "size", 1f), 0.05f, 5f)
                };
                // Besides mp_vault_ bundles, only the mod's own legendaries bundle is accepted by
                // its exact name.
                bool vault = VaultPack.IsVaultBundle(b.Bundle) ||
                             b.Bundle == "cysara_legendaries";
                if (b.Asset.Length == 0 || !vault) {
                    problems.Add(where + " part " + b.Asset +
                                 " needs an asset from an mp_vault_ bundle, so it is left off");
                    continue;
                }
                if (gear.Kind.Skinned && b.Bone.Length == 0) {
                    problems.Add(where + " part " + b.Asset +
                                 " needs the bone it sits on, so it is left off");
                    continue;
                }
                // The stray bone is cleared rather than the part dropped, because a piece on the
                // gear itself needs no bone.
                if (!gear.Kind.Skinned && b.Bone.Length > 0) {
                    problems.Add(where + " part " + b.Asset + " rides on the " + gear.Kind.Name +
                                 " itself and takes no bone, so the bone is not used");
                    b.Bone = "";
                }
                gear.Bits.Add(b);
            }
        }

        private static Vector3 Clamp(Vector3 value, float most) {
            return new Vector3(Mathf.Clamp(value.x, -most, most), Mathf.Clamp(value.y, -most, most),
                               Mathf.Clamp(value.z, -most, most));
        }

        // The gear itself, with its parts on it. Returns how many were put on it, so the spawn line can say
        // the gear is whole.
        internal static int Fit(GameObject prefab, Gear gear) {
            // The helmet sweep runs before the null and empty checks, so a helm that now carries
            // no parts still loses the ones from its last hull.
            if (prefab != null && gear != null && gear.Kind.Type == ItemDrop.ItemData.ItemType.Helmet) {
                Unhelm(prefab);
            }
            if (prefab == null || gear == null || gear.Bits.Count == 0) {
                return 0;
            }
            try {
                // A throw here leaves any seats or holders already made in the prefab; only the
                // returned count drops to zero.
                return gear.Kind.Skinned ? OnBones(prefab, gear) : OnPiece(prefab, gear);
            } catch (Exception e) {
                Plugin.Log.LogWarning("Vault gear: " + gear.Id +
                                      " could not put on its parts, so it is worn without them. " + e.Message);
                return 0;
            }
        }

        // Each skinned part sits under a seat named for the bone it rides on the wearer, and the female
        // piece is put in its place for a human. A part the wearer has no bone for is left off.
        private static int OnBones(GameObject prefab, Gear gear) {
            VisEquipment vis = VaultGear.Body();
            int layer = LayerOf(prefab);
            int done = 0;
            foreach (GearBit bit in gear.Bits) {
                // With no body to check against, the bone test is skipped and every part is put
                // on.
                if (vis != null && VaultGear.Find(vis.transform, bit.Bone) == null) {
                    Plugin.Log.LogWarning("Vault gear: " + gear.Id + " leaves off " + bit.Asset +
                                          ": the player has no bone called " + bit.Bone + ".");
                    continue;
                }
                GameObject art = Art(gear, bit);
                if (art == null) {
                    continue;
                }
                // The seat is named attach_ plus the bone, the name that marks where the piece
                // rides on the wearer.
                GameObject seat = new GameObject("attach_" + bit.Bone);
                // The seat starts inactive and carries BoneSeat, so it stays hidden in the prefab
                // until that component is run on a worn copy.
                seat.SetActive(false);
                seat.transform.SetParent(prefab.transform, false);
                seat.transform.localPosition = Vector3.zero;
                seat.transform.localRotation = Quaternion.identity;
                seat.transform.localScale = Vector3.one;
                seat.AddComponent<BoneSeat>();
                GameObject shown = Place(art, seat.transform, bit);
                Cut(shown, seat.transform, bit);
                Layer(seat, layer);
                done++;
            }
            return done;
        }

        // Each part rides its own holder under the gear's attach. A helm with no attach but an attach_skin
        // hands its parts to the helm joint instead.
        private static int OnPiece(GameObject prefab, Gear gear) {
            Transform mount = prefab.transform.Find("attach");
            // Falling through to the helm joint happens only for helmets with no attach that have
            // an attach_skin; any other gear without an attach is worn bare.
            if (mount == null && gear.Kind.Type == ItemDrop.ItemData.ItemType.Helmet &&
                prefab.transform.Find("attach_skin") != null) {
                return OnHelmJoint(prefab, gear);
            }
            if (mount == null) {
                Plugin.Log.LogWarning("Vault gear: " + gear.Id + " is built on " + gear.Base +
                                      ", which has no attach to carry parts, so it is worn without them.");
                return 0;
            }
            int done = 0;
            foreach (GearBit bit in gear.Bits) {
                GameObject art = Art(gear, bit);
                if (art == null) {
                    continue;
                }
                GameObject holder = new GameObject(Holder + bit.Asset);
                holder.transform.SetParent(mount, false);
                holder.transform.localPosition = Vector3.zero;
                holder.transform.localRotation = Quaternion.identity;
                holder.transform.localScale = Vector3.one;
                GameObject shown = Place(art, holder.transform, bit);
                Cut(shown, holder.transform, bit);
                // Holders take the attach's own layer, so the part renders with the gear it rides.
                Layer(holder, mount.gameObject.layer);
                done++;
            }
            return done;
        }

        // All parts of such a helm go into one hidden holder on the prefab, which AllarixUlfhednar takes
        // over; a holder that got no part is thrown away.
        private static int OnHelmJoint(GameObject prefab, Gear gear) {
            // Unhelm finds an old holder by this exact name, so the two must stay the same.
            GameObject holder = new GameObject("MP_UlfhednarHelmParts");
            holder.SetActive(false);
            holder.transform.SetParent(prefab.transform, false);
            holder.transform.localPosition = Vector3.zero;
            holder.transform.localRotation = Quaternion.identity;
            holder.transform.localScale = Vector3.one;
            holder.AddComponent<BoneSeat>();
            int done = 0;
            foreach (GearBit bit in gear.Bits) {
                GameObject art = Art(gear, bit);
                if (art == null) {
                    continue;
                }
                GameObject shown = Place(art, holder.transform, bit);
                Cut(shown, holder.transform, bit);
                done++;
            }
            // An empty holder is destroyed rather than registered, so AllarixUlfhednar is never
            // given a holder with nothing in it.
            if (done == 0) {
                UnityEngine.Object.DestroyImmediate(holder);
                return 0;
            }
            // The layer is set only after the parts are in, so every child the parts brought in is
            // covered.
            Layer(holder, LayerOf(prefab));
            AllarixUlfhednar.HelmParts(prefab, holder);
            return done;
        }

        // A small head has no attach, so its parts once rode a holder of their own; a holder left in the
        // prefab clone is swept here, so switching the gear to another hull leaves no parts of the last one.
        private static void Unhelm(GameObject prefab) {
            // Drop the holder registered for this prefab first.
            AllarixUlfhednar.HelmParts(prefab, null);
            // Children are collected first and destroyed after, because destroying them while
            // enumerating the transform would change the list being walked.
            List<GameObject> old = new List<GameObject>();
            foreach (Transform child in prefab.transform) {
                if (child.name == "MP_UlfhednarHelmParts") {
                    old.Add(child.gameObject);
                }
            }
            foreach (GameObject one in old) {
                UnityEngine.Object.DestroyImmediate(one);
            }
        }

        private static GameObject Art(Gear gear, GearBit bit) {
            GameObject art = SupporterLegendaries.ModelOf(bit.Bundle, bit.Asset);
            if (art == null) {
                Plugin.Log.LogWarning("Vault gear: " + gear.Id + " could not find its part " + bit.Asset +
                                      " in " + bit.Bundle + ", so it is left off.");
            }
            return art;
        }

        // The part itself, where its artist put it. The part's size is drawn on its own scale; colliders,
        // bodies and network pieces do not ship with it.
        private static GameObject Place(GameObject art, Transform under, GearBit bit) {
            // Instantiating with worldPositionStays false makes the "at" and "turn" values local
            // to the holder.
            GameObject made = UnityEngine.Object.Instantiate(art, under, false);
            // The name is set back without Unity's "(Clone)" suffix, so lookups by the artist's
            // name still match.
            made.name = art.name;
            made.transform.localPosition = bit.At;
            made.transform.localRotation = Quaternion.Euler(bit.Turn);
            // The size multiplies the artist's own scale rather than replacing it: an art scale of
            // 2 with size 0.5 gives 1.
            made.transform.localScale = art.transform.localScale * bit.Size;
            made.SetActive(true);
            Quiet(made);
            return made;
        }

        // A part that differs by wearer: the female piece sits next to it and BodyCut lets only one show.
        // A part with no female counterpart shows for both, which is what the shared prefab does.
        private static void Cut(GameObject shown, Transform under, GearBit bit) {
            // Only mp_vault_ bundles are searched for a female piece; the mod's own bundle always
            // shows one shape.
            if (shown == null || !VaultPack.IsVaultBundle(bit.Bundle)) {
                return;
            }
            // The female piece is the same asset name with _F appended, e.g. "Horns" pairs with
            // "Horns_F".
            GameObject female = SupporterLegendaries.ModelOf(bit.Bundle, bit.Asset + FemaleTail);
            if (female == null) {
                return;
            }
            // The female copy takes the same at, turn and size as the male one, so the two sit in
            // the same place.
            GameObject other = Place(female, under, bit);
            // The female copy starts hidden; BodyCut turns it on once it reads the wearer.
            other.SetActive(false);
            // One BodyCut is added per part, so a holder shared by several parts carries several
            // of them.
            BodyCut cut = under.gameObject.AddComponent<BodyCut>();
            cut.Male = shown;
            cut.Female = other;
        }

        // A part keeps no colliders, bodies or network pieces of its own, and its lights are held down and
        // cast no shadows.
        internal static void Quiet(GameObject made) {
            // Inactive children are included, so pieces switched off in the art are stripped too.
            foreach (Collider collider in made.GetComponentsInChildren<Collider>(true)) {
                UnityEngine.Object.DestroyImmediate(collider);
            }
            foreach (Rigidbody body in made.GetComponentsInChildren<Rigidbody>(true)) {
                UnityEngine.Object.DestroyImmediate(body);
            }
            // Network pieces are removed so that a cloned part does not act as a network object of
            // its own.
            foreach (ZSyncTransform sync in made.GetComponentsInChildren<ZSyncTransform>(true)) {
                UnityEngine.Object.DestroyImmediate(sync);
            }
            foreach (ZNetView view in made.GetComponentsInChildren<ZNetView>(true)) {
                UnityEngine.Object.DestroyImmediate(view);
            }
            foreach (Light light in made.GetComponentsInChildren<Light>(true)) {
                // Lights are only ever lowered: a light of 0.8 stays 0.8, while one of 3 drops to
                // 1.5.
                light.intensity = Mathf.Min(light.intensity, MostLight);
                light.range = Mathf.Min(light.range, MostRange);
                light.shadows = LightShadows.None;
                FxCalm.Calm(light);
            }
        }

        // Everything layered where the helmet's own mesh is, so the lights around it see the part as part
        // of it; game parts carry one layer on every renderer, which this holds to.
        private static int LayerOf(GameObject prefab) {
            Transform head = prefab.transform.Find("attach_skin");
            // A prefab with no attach_skin falls back to its own layer.
            return head != null ? head.gameObject.layer : prefab.layer;
        }

        private static void Layer(GameObject made, int layer) {
            // Inactive children are included, so a female copy that is switched off also gets the
            // layer.
            foreach (Transform one in made.GetComponentsInChildren<Transform>(true)) {
                one.gameObject.layer = layer;
            }
        }
    }

    // Shows the copy worn on the body's own shape and holds the other one away, for whichever the wearer
    // is. It reads the model index of the wearer it sits under and only switches when that changes.
    public sealed class BodyCut : MonoBehaviour {
        public GameObject Male;
        public GameObject Female;

        private int _shown = -1;
        private VisEquipment _vis;

        private void LateUpdate() {
            // Until both shapes are set, nothing is switched, so a part without a female copy
            // keeps its male shape showing.
            if (Male == null || Female == null) {
                return;
            }
            if (_vis == null) {
                // The wearer is looked up once and cached; while none is found, the lookup runs
                // again every frame.
                _vis = GetComponentInParent<VisEquipment>();
                if (_vis == null) {
                    return;
                }
            }
            // When the model index field cannot be read, the index is taken as 0, so the male
            // shape shows.
            int index = BodyIndex != null ? BodyIndex(_vis) : 0;
            // Switching happens only when the index changes; -1 as the starting value forces the
            // first pass to switch.
            if (index == _shown) {
                return;
            }
            _shown = index;
            // Only index 1 counts as female; every other index shows the male copy.
            Male.SetActive(index != 1);
            Female.SetActive(index == 1);
        }

        private static readonly HarmonyLib.AccessTools.FieldRef<VisEquipment, int> BodyIndex =
            CysaRa.SafeAccess.FieldRef<VisEquipment, int>("m_modelIndex");
    }
}
