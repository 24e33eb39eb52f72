using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Extra building pieces made from the game's own pieces at startup: a darkwood version of some wood walls,
    /// floors and stairs, and flametal pillars tilted at 26, 45 and 67 degrees - rather than shipping more asset
    /// bundles. Everything else about a piece - what it is made of, how long it lasts, what it looks like - comes
    /// from the piece it was copied from.
    /// </summary>
    internal static class ExtraPieces
    {
        internal static Synced<bool> Enabled;

        // The tag the game gives its snap points.
        private const string Tag = "snappoint";

        /// <summary>
        /// The game's flametal pillar, which the angled pillars are cloned from.
        /// </summary>
        private const string FlametalBase = "Piece_flametal_beam";

        /// <summary>The colour the darkwood pieces are tinted with. Alpha 1, so the tint keeps each material's own alpha.</summary>
        private static readonly Color DarkTint = new Color(0.42f, 0.33f, 0.27f, 1f);
        /// <summary>
        /// One darkened copy per source material, shared by every piece that uses that source. This
        /// keeps the same material from being copied again for each renderer.
        /// </summary>
        private static readonly Dictionary<Material, Material> Darkened = new Dictionary<Material, Material>();

        internal static bool On { get { return Enabled != null && Enabled.Value; } }

        private static bool _registered;

        /// <summary>
        /// Builds and registers the extra pieces. Called once the game's objects exist, alongside the
        /// rest of this mod's own pieces.
        /// </summary>
        internal static void Register()
        {
            // Pieces are only built once. A second call would try to register the same prefab
            // names again.
            if (_registered) { return; }
            _registered = true;

            var added = 0;
            for (int i = 0; i < Darkwood.GetLength(0); i++)
            {
                // Each piece is built inside its own try, so one failing base piece leaves out
                // only that piece.
                try { added += Dark((string)Darkwood[i, 0], (string)Darkwood[i, 1], (string)Darkwood[i, 2]); }
                catch (System.Exception e) { Plugin.Log.LogWarning("Could not make the " + Darkwood[i, 0] + " piece, so it is left out. " + e.Message); }
            }
            for (int i = 0; i < Angles.GetLength(0); i++)
            {
                // The table is object-typed, so these casts need the exact boxed types: float for
                // the rise and int for the degrees. A 2 written as an int in the rise column would
                // throw here.
                try { added += Angled((string)Angles[i, 0], (float)Angles[i, 1], (string)Angles[i, 2], (int)Angles[i, 3]); }
                catch (System.Exception e) { Plugin.Log.LogWarning("Could not make the " + Angles[i, 0] + " piece, so it is left out. " + e.Message); }
            }
            Plugin.Log.LogInfo("Registered " + added + " darkwood and angled flametal pieces.");
        }

        private static int Dark(string name, string baseName, string key)
        {
            var baseGo = PrefabManager.Instance.GetPrefab(baseName);
            var model = baseGo != null ? baseGo.GetComponent<Piece>() : null;
            if (model == null)
            {
                Plugin.Log.LogWarning("Could not find '" + baseName + "', so the " + name + " piece is left out.");
                return 0;
            }

            // A clone, so every part, the collider, the health and the tooltip come with it. Only the colours change.
            var prefab = PrefabManager.Instance.CreateClonedPrefab(name, baseName);
            if (prefab == null) { return 0; }

            // Every renderer that is not a particle effect, so a new part the game adds is darkened too and not
            // missed because it is called something unexpected.
            foreach (var part in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers are skipped so effects such as sparks or dust keep their own
                // colours.
                if (part is ParticleSystemRenderer) { continue; }
                var shared = part.sharedMaterials;
                var changed = false;
                for (int i = 0; i < shared.Length; i++)
                {
                    var darker = Darken(shared[i]);
                    // Darken returns the same material when it leaves it alone, so the array is
                    // only written back when something really changed.
                    if (darker != shared[i]) { shared[i] = darker; changed = true; }
                }
                if (changed) { part.sharedMaterials = shared; }
            }

            var recipe = Cost(model, 1f);
            // One tar on top of the base piece's cost, given back when the piece is taken down.
            recipe.Add(new RequirementConfig { Item = "Tar", Amount = 1, Recover = true });

            return Finish(prefab, model, key, recipe);
        }

        private static Material Darken(Material source)
        {
            // A material without _Color cannot be tinted and is kept as it is.
            if (source == null || source.shader == null || !source.HasProperty("_Color")) { return source; }
            // Snow shaders keep their own colour, so snow on a darkwood piece stays white.
            if (source.shader.name.Contains("Snow")) { return source; }
            Material made;
            if (Darkened.TryGetValue(source, out made)) { return made; }

            made = new Material(source) { name = source.name + "_MPDark" };
            var colour = made.GetColor("_Color");
            // Each channel is multiplied by the tint while the material's own alpha is kept. For
            // example, a red of 1 becomes 0.42.
            made.SetColor("_Color", new Color(colour.r * DarkTint.r, colour.g * DarkTint.g, colour.b * DarkTint.b, colour.a));
            Darkened[source] = made;
            return made;
        }

        private static int Angled(string name, float rise, string key, int degrees)
        {
            var baseGo = PrefabManager.Instance.GetPrefab(FlametalBase);
            var model = baseGo != null ? baseGo.GetComponent<Piece>() : null;
            if (model == null)
            {
                Plugin.Log.LogWarning("Could not find 'Piece_flametal_beam', so the angled flametal pillars are left out.");
                return 0;
            }

            // A clone of the game's own flametal pillar, tilted to its angle and stretched to its length rather
            // than built from scratch. The parts are rotated as one group, and the wear states are laid out in
            // segments along the slope.
            var prefab = PrefabManager.Instance.CreateClonedPrefab(name, FlametalBase);
            if (prefab == null) { return 0; }

            const float thickness = 2f;
            // The length along the slope. For the 45 degree pillar: a rise of 2 over a run of 2
            // gives sqrt(8) = 2.83 m, and an angle of 45. For the 67 degree one: a rise of 4 gives
            // 4.47 m and an angle of 63.4.
            var reach = Mathf.Sqrt(thickness * thickness + rise * rise);
            var angle = Mathf.Atan2(rise, thickness) * Mathf.Rad2Deg;
            // About one segment per 2 m and never fewer than one. A length of 4.47 rounds to 2
            // segments of 2.24 m each.
            var segments = Mathf.Max(1, Mathf.RoundToInt(reach / 2f));
            var pillar = reach / segments;

            var wear = prefab.GetComponent<WearNTear>();
            var root = prefab.transform;

            var snapPoints = new List<Transform>();
            var parts = new List<Transform>();
            for (int i = 0; i < root.childCount; i++)
            {
                var child = root.GetChild(i);
                // The children are sorted before anything is moved, because reparenting while
                // walking childCount would skip children.
                if (child.CompareTag(Tag)) { snapPoints.Add(child); } else { parts.Add(child); }
            }

            var snow = wear != null && wear.m_snow != null ? wear.m_snow.gameObject : null;

            var angled = new GameObject("tilt");
            angled.layer = prefab.layer;
            angled.transform.SetParent(root, false);
            // Rotating the holder tilts every part together about the root's centre.
            angled.transform.localRotation = Quaternion.Euler(0f, 0f, angle);
            var stretched = new GameObject("stretch");
            stretched.layer = prefab.layer;
            stretched.transform.SetParent(angled.transform, false);
            // Stretches the parts that are not wear states along the slope, from the 2 m run to
            // the full length.
            stretched.transform.localScale = new Vector3(reach / thickness, 1f, 1f);

            var wearStates = wear != null
                ? new[] { wear.m_new, wear.m_worn, wear.m_broken }
                : new GameObject[0];
            var replacement = new GameObject[wearStates.Length];

            foreach (var part in parts)
            {
                if (part == null) { continue; }
                var lower = part.name.ToLowerInvariant();
                // The snow overlay is dropped because it has no tilted or segmented form. The snow
                // fields on WearNTear are cleared to match further down.
                if ((snow != null && part.gameObject == snow) || lower.Contains("snow"))
                {
                    Object.DestroyImmediate(part.gameObject);
                    continue;
                }

                // Wear state objects are not stretched. They are rebuilt as segments, so they are
                // tiled rather than distorted.
                var state = System.Array.IndexOf(wearStates, part.gameObject);
                if (state < 0)
                {
                    part.SetParent(stretched.transform, false);
                    continue;
                }

                replacement[state] = Segments(part.gameObject, angled.transform, segments, pillar, reach);
            }

            if (wear != null)
            {
                // WearNTear is pointed at the new segmented holders, so wear still switches
                // between them. A state that was not found among the root's children keeps its old
                // object.
                wear.m_new = replacement.Length > 0 && replacement[0] != null ? replacement[0] : wear.m_new;
                wear.m_worn = replacement.Length > 1 && replacement[1] != null ? replacement[1] : wear.m_worn;
                wear.m_broken = replacement.Length > 2 && replacement[2] != null ? replacement[2] : wear.m_broken;
                wear.m_snow = null;
                wear.m_snowWorn = null;
                wear.m_snowBroken = null;
            }

            // The straight pillar's snap points would lie in the wrong places once tilted, so they
            // are replaced by both ends and the middle.
            foreach (var point in snapPoints) { Object.DestroyImmediate(point.gameObject); }

            // Half the run across and half the rise up, so the two points sit at the pillar's
            // ends, mirrored through the centre.
            var top = new Vector3(thickness * 0.5f, rise * 0.5f, 0f);
            SnapPoint(prefab, top);
            SnapPoint(prefab, -top);
            SnapPoint(prefab, Vector3.zero);

            var slanted = prefab.GetComponent<Piece>();
            // Lets the tilted pillar be placed overlapping other pieces, which a slanted shape
            // otherwise tends to do.
            if (slanted != null) { slanted.m_allowRotatedOverlap = true; }

            Plugin.Detail("The " + degrees + " degree flametal pillar is " + reach.ToString("0.00") + " m long in " + segments
                + " part(s), rising " + rise.ToString("0.0") + " m over " + thickness.ToString("0.0") + " m, tilted "
                + angle.ToString("0.0") + " degrees, with snap points at both ends and the middle.",
            "D:\\MPSpill\\wt\\integ-1121c\\mod\\CysaRa.Content\\ExtraPieces.cs", 230);

            // Longer pillars take more materials: the requirements are the model's own, scaled by the length.
            return Finish(prefab, model, key, Cost(model, reach / thickness));
        }

        /// <summary>
        /// One length of pillar per segment, laid end to end along the tilted root. Segment one is the prefab's own
        /// mesh, so it keeps the game's own shading and UVs exactly; every other is a copy of it.
        /// </summary>
        private static GameObject Segments(GameObject state, Transform tilt, int segments, float piece, float length)
        {
            var line = new GameObject(state.name);
            line.layer = state.layer;
            line.transform.SetParent(tilt, false);
            var active = state.activeSelf;
            state.transform.SetParent(line.transform, false);
            // Built while it is switched on; switched back to its own state at the end.
            state.SetActive(true);

            // The state's own offset. It is scaled along with the segment width below.
            var at = state.transform.localPosition;

            for (int i = 0; i < segments; i++)
            {
                // A segment's copy is made from the first segment after the first segment has been
                // moved. The copy's position and scale are then set afresh, so they do not build
                // up.
                var half = i == 0 ? state : Object.Instantiate(state, line.transform, false);
                half.name = state.name;
                // Segment centres are spread evenly from -length/2 to +length/2. With 2 segments
                // over 4.47 m they sit at -1.12 and +1.12.
                half.transform.localPosition = new Vector3(
                    at.x * (piece / 2f) + (-length * 0.5f + piece * (i + 0.5f)),
                    at.y,
                    at.z);
                // A base mesh that spans the 2 m run is scaled to one segment's length, so the
                // segments meet end to end.
                half.transform.localScale = new Vector3(piece / 2f, 1f, 1f);
            }

            // Set back to whatever the state was before, so only the current wear state is shown.
            line.SetActive(active);
            return line;
        }

        private static List<RequirementConfig> Cost(Piece model, float times)
        {
            var list = new List<RequirementConfig>();
            foreach (var requirement in model.m_resources)
            {
                if (requirement == null || requirement.m_resItem == null) { continue; }
                list.Add(new RequirementConfig
                {
                    Item = requirement.m_resItem.name, Amount = Mathf.Max(requirement.m_amount, Mathf.RoundToInt(requirement.m_amount * times)), Recover = requirement.m_recover
                });
            }
            return list;
        }

        private static int Finish(GameObject prefab, Piece model, string key, List<RequirementConfig> cost)
        {
            var config = new PieceConfig
            {
                Name = Loc.Token(key), Description = Loc.Token(key + "_desc"), PieceTable = PieceTables.Hammer, Requirements = cost.ToArray()
            };
            if (model.m_craftingStation != null) { config.CraftingStation = Utils.GetPrefabName(model.m_craftingStation.gameObject); }

            // The icon is rendered from the new prefab itself.
            var icon = Draw(prefab);
            if (icon != null) { config.Icon = icon; }

            // false: the clone is already a finished prefab and is not fixed up by the manager.
            var custom = new CustomPiece(prefab, false, config);
            // The game's visible category, copied from the piece it was cloned from; PieceConfig has
            // no category field.
            if (custom.Piece != null) { custom.Piece.m_category = model.m_category; }
            Features.TrackGated(custom, () => On);
            if (!PieceManager.Instance.AddPiece(custom)) { return 0; }
            // The piece stays registered with the feature off, only disabled.
            if (custom.Piece != null) { custom.Piece.m_enabled = On; }
            return 1;
        }

        private static Sprite Draw(GameObject prefab)
        {
            // Headless servers have nothing to render an icon with, so they get none.
            if (GUIManager.IsHeadless()) { return null; }
            try { return RenderManager.Instance.Render(new RenderManager.RenderRequest(prefab) { Rotation = RenderManager.IsometricRotation, Width = 64, Height = 64 }); }
            catch (System.Exception e) { Plugin.Log.LogDebug("Could not draw an icon for " + prefab.name + ": " + e.Message); return null; }
        }

        private static void SnapPoint(GameObject prefab, Vector3 at)
        {
            var point = new GameObject("_snappoint") { tag = Tag, layer = prefab.layer };
            point.transform.SetParent(prefab.transform, false);
            point.transform.localPosition = at;
            // Snap points are kept inactive, as the game's own are.
            point.SetActive(false);
        }

        private static readonly string[,] Darkwood = {
            { "MP_DarkwoodWall", "woodwall", "buildpieces_dark_wall" },
            { "MP_DarkwoodWallHalf", "wood_wall_half", "buildpieces_dark_wall_half" },
            { "MP_DarkwoodWallQuarter", "wood_wall_quarter", "buildpieces_dark_wall_quarter" },
            { "MP_DarkwoodFloor", "wood_floor", "buildpieces_dark_floor" },
            { "MP_DarkwoodFloorSmall", "wood_floor_1x1", "buildpieces_dark_floor_small" },
            { "MP_DarkwoodStair", "wood_stair", "buildpieces_dark_stair" },
        };

        /// <summary>
        /// The angled pillars: the piece's name, how far it rises over its 2 m run, its localisation key and
        /// its angle in degrees.
        /// </summary>
        private static readonly object[,] Angles = {
            { "MP_FlametalPillar26", 1f, "buildpieces_flametal_26", 26 },
            { "MP_FlametalPillar45", 2f, "buildpieces_flametal_45", 45 },
            { "MP_FlametalPillar67", 4f, "buildpieces_flametal_67", 67 },
        };
    }
}
