/*
 * Builds the underwater decoration and chest pieces for the hammer and switches them on or off
 * with a synced world setting. Models come from UnderwaterKit when it replaces a name, then from
 * the ruins bundle for its own pieces, then from the main bundle. Each Make method creates a
 * prefab, fits the model with Wear (a copy that then goes through Lights and Dress), adds culling
 * and behaviour components, and registers it through AddPiece. AddPiece stores every Piece in
 * Pieces disabled, so Apply has to run after registration, and again whenever Enabled changes,
 * before anything can be built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    internal static partial class Underwater
    {
        // ---- The world switch -------------------------------------------

        internal static Synced<bool> Enabled;

        /// <summary>
        /// False until Enabled has been assigned, so callers that run earlier see the pieces as
        /// off.
        /// </summary>
        internal static bool On => Enabled != null && Enabled.Value;

        internal static bool HaveModels => bundle;

        internal static bool HaveRuins => ruins;
        internal static GameObject FishTemplate => fish;

        private static GameObject fish;
        private static bool registered;
        private static bool bundle;
        private static bool ruins;

        /// <summary>
        /// Hands out Made itself, so callers see names added after they read it.
        /// </summary>
        internal static IList<string> Registered => Made;

        /// <summary>
        /// Solid short names first, then the chest, then the soft ones, in that fixed order.
        /// </summary>
        internal static IEnumerable<string> Shorts()
        {
            foreach (string s in Solid) yield return s;
            yield return ChestShort;
            foreach (string s in Soft) yield return s;
        }

        internal static string PrefabOf(string shortName) => Prefix + shortName;

        /// <summary>
        /// With the switch on, each recorded piece is enabled and m_canRockJade is cleared; with it
        /// off both are reversed, matching the defaults AddPiece sets. Entries that are now null
        /// are skipped.
        /// </summary>
        internal static void Apply()
        {
            bool on = On;
            foreach (Piece piece in Pieces)
            {
                if (piece == null)
                {
                    continue;
                }
                piece.m_enabled = on;
                piece.m_canRockJade = !on;
            }
        }

        internal static GameObject Model(string shortName)
        {
            // UnderwaterKit takes priority over both bundles for every name it replaces.
            if (UnderwaterKit.Replaces(shortName))
            {
                return UnderwaterKit.Model(shortName);
            }
            // The ruins kit first, for the pieces it carries.
            if (ruins && Array.IndexOf<string>(RuinsShorts, shortName) >= 0)
            {
                GameObject have = Bundles.Prefab(RuinsBundleName, ModelPrefix + shortName);
                if (have != null)
                {
                    return have;
                }
            }
            // A null here means no model, and both Make methods then decline to build the piece.
            return bundle ? Bundles.Prefab(BundleName, ModelPrefix + shortName) : null;
        }

        // Which icon a piece wears. A piece keeps its own the moment one is
        // put in the bundle for it; until then it wears the stand-in's.
        internal static string IconNameFor(string shortName, Func<string, bool> holds)
        {
            string standIn;
            // The holds check only runs when IconStandIns has an entry, because of the
            // short-circuit. If it maps "A" to "B" and the bundle lacks IconPrefix+"A", the result
            // is IconPrefix+"B"; otherwise it is IconPrefix+"A".
            return IconStandIns.TryGetValue(shortName, out standIn) && !holds(IconPrefix + shortName) ? IconPrefix + standIn : IconPrefix + shortName;
        }

        internal static Sprite Icon(string shortName)
        {
            // Bundles.Holds on the same bundle is the existence test, so the name chosen is always
            // looked up where it was checked.
            return bundle ? Bundles.Sprite(BundleName, IconNameFor(shortName, name => Bundles.Holds(BundleName, name))) : null;
        }

        /// <summary>
        /// A shared fish visual that is not a piece; fish stays null when the fish model is
        /// missing.
        /// </summary>
        private static void MakeFishTemplate()
        {
            GameObject model = Model(FishModel);
            if (model == null)
            {
                return;
            }
            // Passing false asks Jotunn for a prefab without a ZNetView.
            fish = PrefabManager.Instance.CreateEmptyPrefab("MPUW_FishTemplate", false);
            PaintedWard.Strip(fish);
            GameObject shown = UnityEngine.Object.Instantiate(model, fish.transform, false);
            shown.name = "fish";
            // Its colliders go, so copies of the template never collide.
            foreach (Collider c in shown.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(c);
            }
            Dress(shown);
            UnderwaterCull.Quiet(fish, true);
        }

        /// <summary>
        /// Returns null without side effects when the prefab already exists, so repeated calls
        /// don't duplicate it, when a non-fish piece has no model, or when creation fails.
        /// </summary>
        private static GameObject MakeDecor(string shortName, bool solid)
        {
            string prefab = PrefabOf(shortName);
            if (PrefabManager.Instance.GetPrefab(prefab) != null)
            {
                return null;
            }
            // This local shadows the static fish template; the fish piece gets no model, only an
            // UnderwaterFishSchool component.
            bool fish = shortName == FishShort;
            GameObject model = fish ? null : Model(shortName);
            if (!fish && model == null)
            {
                return null;
            }
            GameObject made = PrefabManager.Instance.CreateEmptyPrefab(prefab, true);
            if (made == null)
            {
                return null;
            }
            PaintedWard.Strip(made);

            // Soft decoration goes on piece_nonsolid; if that layer is missing it falls back to
            // piece, and Max turns a still-missing layer (-1) into layer 0.
            int layer = LayerMask.NameToLayer(solid ? "piece" : "piece_nonsolid");
            if (layer < 0)
            {
                layer = LayerMask.NameToLayer("piece");
            }
            made.layer = Mathf.Max(0, layer);
            // Never null here, because the prefab was created with a ZNetView.
            ZNetView view = made.GetComponent<ZNetView>();
            view.m_persistent = true;
            view.m_type = ZDO.ObjectType.Default;

            if (model != null)
            {
                Wear(made, model, made.layer);
            }
            if (fish)
            {
                made.AddComponent<UnderwaterFishSchool>();
            }
            if (shortName == "Kelp" || shortName == "Canopy" || shortName == "KelpTall" || shortName == "KelpBroad")
            {
                made.AddComponent<UnderwaterSway>();
            }
            if (shortName == "Rays")
            {
                made.AddComponent<UnderwaterRayPulse>();
            }

            // Merge runs once the model copy is in place and before Quiet and Apply; its result is
            // kept per short name in Merged. Soft pieces get 45 from Apply, others 70.
            Merged[shortName] = UnderwaterCull.Merge(made);
            UnderwaterCull.Quiet(made, true);
            UnderwaterCull.Apply(made, UnderwaterCull.Soft(shortName) ? 45f : 70f);

            if (shortName == "Hall")
            {
                UnderwaterSight.AddBeacon(made);
            }
            if (shortName == "RuneStone")
            {
                made.AddComponent<UnderwaterLorePlate>();
            }

            // A small glow disc over each coral, tinted to the coral's colour.
            if (shortName.StartsWith("Coral", StringComparison.Ordinal))
            {
                var glow = new GameObject("MPUW_CoralGlow");
                glow.transform.SetParent(made.transform, false);
                glow.transform.localPosition = new Vector3(0f, 0.7f, 0f);
                UnderwaterHalo halo = glow.AddComponent<UnderwaterHalo>();
                // Pink and blue corals get their own tint, any other Coral name gets teal, all at
                // alpha 0.16.
                halo.Colour = shortName == "CoralPink"
                    ? new Color(1f, 0.5f, 0.75f, 0.16f)
                    : (shortName == "CoralBlue"
                        ? new Color(0.45f, 0.65f, 1f, 0.16f)
                        : new Color(0.35f, 0.95f, 0.85f, 0.16f));
                halo.Size = 1.6f;
            }

            // A decoration the builder can swing the hammer over.
            if (!HasSolidCollider(made))
            {
                Pick(made);
            }

            made.AddComponent<UnderwaterMark>();

            made.AddComponent<UnderwaterDry>();

            // The fish piece borrows the fish model's icon.
            AddPiece(made, shortName, fish ? FishModel : shortName);
            return made;
        }

        /// <summary>
        /// Gives up if the model is missing, the chest prefab already exists or ChestBase is not
        /// registered.
        /// </summary>
        private static void MakeChest()
        {
            string prefab = Prefix + ChestShort;
            GameObject model = Model(ChestShort);
            if (model == null || PrefabManager.Instance.GetPrefab(prefab) != null || PrefabManager.Instance.GetPrefab(ChestBase) == null)
            {
                return;
            }
            // A clone rather than an empty prefab, so the chest keeps its
            // container from the base.
            GameObject made = PrefabManager.Instance.CreateClonedPrefab(prefab, ChestBase);
            if (made == null)
            {
                return;
            }
            Vetr.HideBase(made);
            // Only solid colliders are removed from the base; trigger colliders stay, and the
            // model's colliders arrive through Wear.
            foreach (Collider c in made.GetComponentsInChildren<Collider>(true))
            {
                if (c != null && !c.isTrigger)
                {
                    UnityEngine.Object.DestroyImmediate(c);
                }
            }
            Wear(made, model, made.layer);
            UnderwaterCull.Quiet(made, false);
            UnderwaterCull.Apply(made, 70f);
            // The pick box is only added when the model brought no enabled solid collider.
            if (!HasSolidCollider(made))
            {
                Pick(made);
            }
            // Clears both flags on every WearNTear in the clone.
            foreach (WearNTear proof in made.GetComponentsInChildren<WearNTear>(true))
            {
                proof.m_noRoofWear = false;
                proof.m_noSupportWear = false;
            }
            Container container = made.GetComponent<Container>();
            if (container != null)
            {
                container.m_name = Loc.Token("uw_piece_chest");
            }
            ZNetView view = made.GetComponent<ZNetView>();
            if (view != null)
            {
                view.m_persistent = true;
            }
            made.AddComponent<UnderwaterMark>();
            made.AddComponent<UnderwaterDry>();
            AddPiece(made, ChestShort, ChestShort);
        }

        /// <summary>
        /// The model copy is reset to the piece's origin, unrotated and at unit scale, whatever
        /// transform the bundle prefab carries.
        /// </summary>
        private static void Wear(GameObject made, GameObject model, int layer)
        {
            GameObject shown = UnityEngine.Object.Instantiate(model, made.transform, false);
            shown.name = "model";
            shown.transform.localPosition = Vector3.zero;
            shown.transform.localRotation = Quaternion.identity;
            shown.transform.localScale = Vector3.one;

            // Animators are removed from the copy.
            foreach (Animator animator in shown.GetComponentsInChildren<Animator>(true))
            {
                UnityEngine.Object.DestroyImmediate(animator);
            }
            // Every child is moved to the piece's layer, so the model and its colliders share one
            // layer.
            foreach (Transform t in shown.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.layer = layer;
            }

            foreach (Collider collider in shown.GetComponentsInChildren<Collider>(true))
            {
                var mesh = collider as MeshCollider;
                // Non-convex mesh colliders are made convex only when their mesh is readable;
                // unreadable ones are left as they are.
                if (mesh != null && !mesh.convex && mesh.sharedMesh != null && mesh.sharedMesh.isReadable)
                {
                    mesh.convex = true;
                }
            }

            Lights(shown);
            Dress(shown);
        }

        /// <summary>
        /// Disabled and trigger colliders don't count, so a model with only those still gets a pick
        /// box.
        /// </summary>
        private static bool HasSolidCollider(GameObject made)
        {
            foreach (Collider c in made.GetComponentsInChildren<Collider>(true))
            {
                if (c != null && !c.isTrigger && c.enabled)
                {
                    return true;
                }
            }
            return false;
        }

        private static void Pick(GameObject made)
        {
            // A 0.4 cube centred 0.2 above the origin, so it spans from the ground up to 0.4, on
            // the piece's layer.
            var pick = new GameObject(PickName);
            pick.layer = made.layer;
            pick.transform.SetParent(made.transform, false);
            var box = pick.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, 0.2f, 0f);
            box.size = new Vector3(0.4f, 0.4f, 0.4f);
        }

        /// <summary>
        /// Adds a Piece first if the prefab has none. "Kelp" gives the tokens "uw_piece_kelp" and
        /// "uw_piece_kelp_desc"; the empty requirement list makes the piece free, and the icon
        /// stays unset when none is found.
        /// </summary>
        private static void AddPiece(GameObject made, string shortName, string iconShort)
        {
            if (made.GetComponent<Piece>() == null)
            {
                made.AddComponent<Piece>();
            }
            string token = "uw_piece_" + shortName.ToLowerInvariant();
            var config = new PieceConfig
            {
                Name = Loc.Token(token),
                Description = Loc.Token(token + "_desc"),
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Misc,
                Requirements = new RequirementConfig[0]
            };
            Sprite icon = Icon(iconShort);
            if (icon != null)
            {
                config.Icon = icon;
            }
            var piece = new CustomPiece(made, false, config);
            // Every piece starts disabled with m_canRockJade set, the same state Apply gives when
            // the switch is off.
            if (piece.Piece != null)
            {
                piece.Piece.m_enabled = false;
                piece.Piece.m_canRockJade = true;
                piece.Piece.m_groundPiece = false;
                piece.Piece.m_noInWater = false;
                piece.Piece.m_craftingStation = null;
                Pieces.Add(piece.Piece);
            }
            // Pieces receives the Piece either way, but Made only gets the name when PieceManager
            // accepts the piece.
            if (PieceManager.Instance.AddPiece(piece))
            {
                Made.Add(made.name);
            }
        }

        /// <summary>
        /// The merchant goes through the same path, with "Merchant" as both token base and icon
        /// name.
        /// </summary>
        internal static void AddMerchantPiece(GameObject made)
        {
            AddPiece(made, "Merchant", "Merchant");
        }

        // ---- Lights and dressing -----------------------------------------

        // Each LIGHT_ child becomes a small unshadowed Unity light with a
        // glow disc of its colour.
        internal static void Lights(GameObject shown)
        {
            // Marks that already have a Light are skipped, so running this twice on the same model
            // adds nothing.
            foreach (Transform mark in shown.GetComponentsInChildren<Transform>(true))
            {
                if (!mark.name.StartsWith(LightMark, StringComparison.Ordinal) || mark.GetComponent<Light>() != null)
                {
                    continue;
                }
                LightSpec spec = ParseLight(mark.name);
                var light = mark.gameObject.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = spec.Colour;
                light.range = spec.Range;
                light.intensity = spec.Intensity;
                light.shadows = LightShadows.None;
                light.renderMode = LightRenderMode.Auto;

                var halo = mark.gameObject.AddComponent<UnderwaterHalo>();
                halo.Colour = new Color(spec.Colour.r, spec.Colour.g, spec.Colour.b, 0.2f);
                // Halo size is range × 0.35 kept within 0.8–2.4: range 4 gives 1.4, range 12 gives
                // 4.2 clamped to 2.4, and range 1 gives 0.35 raised to 0.8.
                halo.Size = Mathf.Clamp(spec.Range * 0.35f, 0.8f, 2.4f);
            }
        }

        /// <summary>
        /// The name is split on underscores: part two picks the colour and part three the range.
        /// For "X_pink_8" that is pink, range 8 and intensity 0.8; "X_gold" keeps range 4 and gets
        /// 1.1.
        /// </summary>
        internal static LightSpec ParseLight(string name)
        {
            var spec = new LightSpec { Colour = Tone("teal"), Range = 4f, Intensity = 1f };
            string[] parts = (name ?? "").Split('_');
            if (parts.Length >= 2)
            {
                spec.Colour = Tone(parts[1]);
            }
            float range;
            // Parsed with the invariant culture so "2.5" reads the same in every locale; a
            // non-number keeps 4, and anything outside 1–12 is clamped, so "20" becomes 12.
            if (parts.Length >= 3 && float.TryParse(parts[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out range))
            {
                spec.Range = Mathf.Clamp(range, 1f, 12f);
            }
            // Wider lights are dimmer: 0.8 above range 6, otherwise 1.1.
            spec.Intensity = spec.Range > 6f ? 0.8f : 1.1f;
            return spec;
        }

        internal struct LightSpec
        {
            internal Color Colour;
            internal float Range;
            internal float Intensity;
        }

        /// <summary>
        /// Matching ignores case; null or any unknown word gives teal, the same colour ParseLight
        /// starts from.
        /// </summary>
        internal static Color Tone(string colour)
        {
            switch ((colour ?? "").ToLowerInvariant())
            {
                case "green": return new Color(0.62f, 1f, 0.5f, 1f);
                case "pink": return new Color(1f, 0.55f, 0.8f, 1f);
                case "blue": return new Color(0.45f, 0.7f, 1f, 1f);
                case "gold": return new Color(1f, 0.8f, 0.45f, 1f);
                default: return new Color(0.35f, 0.95f, 0.85f, 1f);
            }
        }

        // ---- Shaders ------------------------------------------------------

        // Each renderer whose shader is missing or unsupported gets a plain
        // copy of the same colour and texture in the standard one.
        //
        // A renderer whose shader this game does have is left as is.
        internal static void Dress(GameObject shown)
        {
            // Standard is looked up lazily, at most once per call, and only when some material
            // needs replacing.
            Shader standard = null;
            foreach (Renderer rend in shown.GetComponentsInChildren<Renderer>(true))
            {
                if (rend == null || rend is ParticleSystemRenderer)
                {
                    continue;
                }
                Material[] mats = rend.sharedMaterials;
                bool replaced = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material mat = mats[i];
                    Shader shader = mat == null ? null : mat.shader;
                    // A material is kept when its shader exists, is supported and is not under
                    // "Hidden/"; null materials and others are replaced.
                    if (shader != null && shader.isSupported && !shader.name.StartsWith("Hidden/", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    if (standard == null)
                    {
                        standard = Shader.Find("Standard");
                    }
                    if (standard == null)
                    {
                        // When Standard cannot be found the method returns at once, leaving
                        // renderers already handled as changed and not reaching
                        // UnderwaterLook.Apply.
                        return;
                    }
                    var fixedUp = new Material(standard);
                    // A null slot becomes a plain Standard material with no texture or colour
                    // copied.
                    if (mat != null)
                    {
                        if (mat.HasProperty("_MainTex"))
                        {
                            fixedUp.mainTexture = mat.mainTexture;
                        }
                        if (mat.HasProperty("_Color"))
                        {
                            fixedUp.color = mat.color;
                        }
                    }
                    mats[i] = fixedUp;
                    replaced = true;
                }
                // The array from sharedMaterials is a copy, so changes only take effect once it is
                // assigned back.
                if (replaced)
                {
                    rend.sharedMaterials = mats;
                }
            }

            // Runs over the whole model after the shader repairs, including renderers that were
            // left unchanged.
            UnderwaterLook.Apply(shown);
        }
    }
}
