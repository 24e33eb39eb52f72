using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;

namespace CysaRa.Content
{
    /// <summary>
    ///     Yule decorations: six new pieces for the hammer.
    ///
    ///     All of them are cloned from vanilla pieces, so they take hits, weather and can be taken
    ///     apart. What they bring of their own is their model, the light two of them shed, the
    ///     wreath's hanging on walls and the tree's comfort. A piece either shows its own model or,
    ///     if the bundle is missing, stands on its vanilla piece without it (DL-519).
    ///
    ///     Gating (DL-524): they are only in the hammer while Yule decorations is on.
    /// </summary>
    internal static class YulePieces
    {
        internal static Synced<bool> Enabled;

        // The bundle and its pieces.
        internal const string Bundle = "mp_yule.bundle";
        internal const string Category = "Yule";
        internal const string Workbench = "piece_workbench";

        internal const string Log = "MP_YuleLog";
        internal const string Goat = "MP_YuleGoat";
        internal const string Wreath = "MP_YuleWreath";
        internal const string SunDisc = "MP_YuleSunDisc";
        internal const string Lantern = "MP_YuleLantern";
        internal const string Tree = "MP_YuleTree";

        /// <summary>What a placed one is called inside its prefab.</summary>
        internal const string LightName = "YuleLight";

        // How far each light reaches, how bright it is and how high it sits: the lantern has the
        // brazier's 6.0 and 1.1, the log the torch's 3.0 and 0.7.
        internal const float LanternReach = 6f;
        internal const float LanternStrength = 1.1f;
        internal const float LanternHeight = 0.24f;
        internal const float CandleReach = 3f;
        internal const float CandleStrength = 0.7f;
        internal const float CandleHeight = 0.44f;

        // A surface whose normal points up or down more than this is not a wall.
        internal const float WallSlope = 0.35f;
        private static bool _made;

        internal static readonly Color LanternGlow = new Color(1f, 0.68f, 0.38f, 1f);
        internal static readonly Color CandleGlow = new Color(1f, 0.6f, 0.3f, 1f);

        /// <summary>Whether the six decorations are on.</summary>
        internal static bool On
        {
            get { return Enabled != null && Enabled.Value; }
        }

        /// <summary>
        ///     The pieces that are Yule decorations, for this mod's own patches. Vanilla does not know
        ///     them, so what handles a click meant for a decoration has to be told which names those are.
        /// </summary>
        internal static readonly string[] Names = {
            Log, Goat, Wreath, SunDisc, Lantern, Tree
        };

        internal sealed class Spec
        {
            internal string Name;
            internal string Model;
            internal string[] Bases;
            internal string Key;
            internal bool Wall;
            internal bool Comfort;
            internal float Health;
            internal RequirementConfig[] Needs;
        }

        /// <summary>The game's pieces the ones on the floor are shaped from.</summary>
        private static readonly string[] FloorBases =
        {
            "piece_gift1", "piece_gift2", "piece_jackoturnip"
        };

        internal static Spec[] Specs()
        {
            Spec floor(string name, string model, string key, float health, params RequirementConfig[] needs)
            {
                return new Spec { Name = name, Model = model, Bases = FloorBases, Key = key, Health = health, Needs = needs };
            }

            return new[]
            {
                floor(Log, "MP_YuleLogModel", "yule_log", 100f,
                    new RequirementConfig { Item = "FineWood", Amount = 2, Recover = true },
                    new RequirementConfig { Item = "Resin", Amount = 3, Recover = true },
                    new RequirementConfig { Item = "Raspberry", Amount = 3, Recover = true }),
                floor(Goat, "MP_YuleGoatModel", "yule_goat", 100f,
                    new RequirementConfig { Item = "Barley", Amount = 10, Recover = true },
                    new RequirementConfig { Item = "Wood", Amount = 2, Recover = true },
                    new RequirementConfig { Item = "Raspberry", Amount = 4, Recover = true }),

                // The wreath is the only one that hangs on a wall (DL-523).
                new Spec { Name = Wreath, Model = "MP_YuleWreathModel", Bases = new[] { "piece_xmascrown", "piece_gift1" },
                           Key = "yule_wreath", Wall = true, Health = 100f,
                           Needs = new[] {
                               new RequirementConfig { Item = "Barley", Amount = 4, Recover = true },
                               new RequirementConfig { Item = "PineCone", Amount = 2, Recover = true },
                               new RequirementConfig { Item = "Iron", Amount = 1, Recover = true },
                               new RequirementConfig { Item = "Raspberry", Amount = 2, Recover = true } } },
                floor(SunDisc, "MP_YuleSunDiscModel", "yule_sundisc", 200f,
                    new RequirementConfig { Item = "FineWood", Amount = 6, Recover = true },
                    new RequirementConfig { Item = "Wood", Amount = 2, Recover = true },
                    new RequirementConfig { Item = "Resin", Amount = 2, Recover = true }),

                floor(Lantern, "MP_YuleLanternModel", "yule_lantern", 200f,
                    new RequirementConfig { Item = "Iron", Amount = 2, Recover = true },
                    new RequirementConfig { Item = "Resin", Amount = 2, Recover = true },
                    new RequirementConfig { Item = "HardAntler", Amount = 1, Recover = true }),

                new Spec { Name = Tree, Model = "MP_YuleTreeModel", Bases = new[] { "piece_xmastree", "piece_gift1" },
                           Key = "yule_tree", Comfort = true, Health = 200f,
                           Needs = new[] {
                               new RequirementConfig { Item = "Wood", Amount = 6, Recover = true },
                               new RequirementConfig { Item = "PineCone", Amount = 2, Recover = true },
                               new RequirementConfig { Item = "Iron", Amount = 1, Recover = true },
                               new RequirementConfig { Item = "Raspberry", Amount = 6, Recover = true } } }
            };
        }

        /// <summary>
        ///     Called when the game starts. Makes the pieces once, names their tab, and keeps them in or
        ///     out of the hammer as the setting changes.
        /// </summary>
        internal static void Register()
        {
            // Register runs once per process; without this guard a second call would clone the six
            // pieces again and subscribe Apply twice to both events.
            if (_made) return;
            _made = true;

            bool bundle = Bundles.Present(Bundle);
            int made = 0;
            foreach (Spec spec in Specs())
            {
                // A spec whose piece could not be made returns false and is only left out of the
                // count; an exception is logged per spec so the loop goes on.
                try { if (Make(spec)) made++; }
                catch (Exception e)
                {
                    // One missing base must not take the other five with it (DL-519).
                    Plugin.Log.LogWarning("Could not make the " + spec.Name + " Yule piece, so it is left out. " + e.Message);
                }
            }

            TabNames();
            // Apply is hooked to both the synced setting and Jotunn's registration, so the hammer
            // follows a host change and a late piece table alike; the direct call covers the state
            // already in place.
            ConfigSync.Changed += Apply;
            PieceManager.OnPiecesRegistered += Apply;
            Apply();

            Plugin.Log.LogInfo(made + " Yule decorations are in the hammer's Yule tab while Yule decorations is on"
                + (bundle ? "." : ", but " + Bundle + " is missing so they have no models."));
        }

        /// <summary>
        ///     Fills the name of the tab for the languages that have one, so the tab does not keep its
        ///     English name there (DL-531, DL-530).
        /// </summary>
        private static void TabNames()
        {
            try
            {
                CustomLocalization localization = LocalizationManager.Instance.GetLocalization();
                string token = "jotunn_cat_yule";
                foreach (string language in Loc.LanguageNames)
                {
                    string lang = language;
                    string own = Loc.Has(lang, "yule_tab") ? Loc.FindIn(lang, "yule_tab") : null;
                    if (!string.IsNullOrEmpty(own)) localization.AddTranslation(ref lang, ref token, own);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("The Yule tab keeps its English name: " + e.Message);
            }
        }

        /// <summary>
        ///     Puts each of them in the hammer's tab while they are on and out of it otherwise and for
        ///     anyone the host has hidden them from. The piece itself stays registered in the second
        ///     case, because the world has to be able to keep what is already built (DL-489).
        /// </summary>
        internal static void Apply()
        {
            bool on = On;
            // Stays default when the decorations are off or the tab could not be made, so the
            // pieces fall back to the first category and are disabled anyway.
            Piece.PieceCategory tab = default(Piece.PieceCategory);
            try
            {
                tab = on ? PieceManager.Instance.AddPieceCategory(Category) : default(Piece.PieceCategory);
            }
            catch (Exception e) { Plugin.Log.LogDebug("The Yule tab could not be made: " + e.Message); }

            foreach (Piece piece in Pieces)
            {
                if (piece == null) continue;
                // The category is written even while off, so switching on later always moves them
                // back into the Yule tab.
                piece.m_category = tab;
                // Only m_enabled is toggled, never the registration, so pieces already built in a
                // world still load when the setting is off.
                piece.m_enabled = on && !PieceChoice.Out(piece);
            }
        }

        internal static bool IsYule(string prefab)
        {
            return Array.IndexOf(Names, prefab) >= 0;
        }

        /// <summary>
        ///     The first of the bases that the installed game has. More than one, because a holiday
        ///     model may be gone or kept across versions, and the floor ones are the fallback.
        /// </summary>
        private static string Base(string[] bases)
        {
            foreach (string name in bases)
            {
                // Returns the first base the game knows, in array order, so the holiday model wins
                // over the floor fallbacks listed after it.
                if (PrefabManager.Instance.GetPrefab(name) != null) return name;
            }
            return null;
        }

        // The pieces that were made, so the hammer can be told about them being switched on and off.
        private static readonly List<Piece> Pieces = new List<Piece>();

        private static bool Make(Spec spec)
        {
            // If none of a spec's own bases exist, the shared floor bases are tried before giving
            // up.
            string source = Base(spec.Bases) ?? Base(FloorBases);
            if (source == null)
            {
                Plugin.Log.LogWarning("The game has no piece to shape " + spec.Name + " from, so it is left out.");
                return false;
            }

            // A model from the bundle when there is one. Without it the piece stands on the vanilla
            // one-piece, so it builds, is taken apart and repairs like everything else, and only lacks
            // its own look (DL-519).
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(spec.Name, source);
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null)
            {
                Plugin.Log.LogWarning(spec.Name + " could not be shaped from " + source + ", so it is left out.");
                return false;
            }

            // Strip runs before Dress, so only the vanilla look is removed and the bundle model
            // added next is left whole.
            GameObject own = Bundles.Prefab(Bundle, spec.Model);
            if (own != null) Strip(prefab);
            // Without the bundle model the clone keeps its vanilla look, colliders and WearNTear, so it
            // still builds and breaks but shows nothing of its own.
            if (own != null) Dress(prefab, own);
            // Tune runs after Dress, so the light Shine adds is not removed by Strip and sits
            // beside the model.
            Tune(spec, prefab, piece);

            CustomPiece custom = new CustomPiece(prefab, false, new PieceConfig
            {
                Name = Loc.Token(spec.Key + "_name"),
                Description = Loc.Token(spec.Key + "_desc"),
                PieceTable = PieceTables.Hammer,
                Category = Category,
                CraftingStation = Workbench,
                Icon = Draw(prefab),
                Requirements = spec.Needs
            });
            // Registered as gated on On, so the piece follows the same switch Apply reads.
            Features.TrackGated(custom, () => On);
            if (!PieceManager.Instance.AddPiece(custom))
            {
                Plugin.Log.LogWarning(spec.Name + " could not be added to the hammer, so it is left out.");
                return false;
            }
            if (custom.Piece != null)
            {
                // Starts disabled so nothing shows in the hammer before the first Apply has looked
                // at the setting.
                custom.Piece.m_enabled = false;
                Pieces.Add(custom.Piece);
            }

            Plugin.Log.LogInfo(spec.Name + " is shaped from " + source
                + (own != null ? " and wears " + spec.Model + "." : " without its model."));
            return true;
        }

        /// <summary>
        ///     Takes away what the vanilla piece brought with it: its level of detail, lights,
        ///     particles, renderers and snap points.
        /// </summary>
        private static void Strip(GameObject made)
        {
            foreach (LODGroup lod in made.GetComponentsInChildren<LODGroup>(true)) UnityEngine.Object.DestroyImmediate(lod);
            foreach (Light light in made.GetComponentsInChildren<Light>(true))
            {
                // The flicker and level-of-detail scripts on a light go first, so none is left
                // holding a destroyed light.
                foreach (LightFlicker flicker in light.GetComponents<LightFlicker>()) UnityEngine.Object.DestroyImmediate(flicker);
                foreach (LightLod lightLod in light.GetComponents<LightLod>()) UnityEngine.Object.DestroyImmediate(lightLod);
                UnityEngine.Object.DestroyImmediate(light);
            }
            // Flicker and level-of-detail scripts can also sit on objects with no light of their
            // own.
            foreach (LightFlicker flicker in made.GetComponentsInChildren<LightFlicker>(true)) UnityEngine.Object.DestroyImmediate(flicker);
            foreach (LightLod lightLod in made.GetComponentsInChildren<LightLod>(true)) UnityEngine.Object.DestroyImmediate(lightLod);
            // Particle systems go with their own objects.
            foreach (ParticleSystem system in made.GetComponentsInChildren<ParticleSystem>(true))
            {
                // The whole object goes, since a particle system's renderer lives on the same
                // object.
                if (system != null) UnityEngine.Object.DestroyImmediate(system.gameObject);
            }
            // Each renderer goes together with its mesh filter.
            foreach (MeshRenderer mesh in made.GetComponentsInChildren<MeshRenderer>(true))
            {
                // The filter is fetched before the renderer is destroyed, while the component is
                // still there to ask.
                MeshFilter filter = mesh.GetComponent<MeshFilter>();
                UnityEngine.Object.DestroyImmediate(mesh);
                if (filter != null) UnityEngine.Object.DestroyImmediate(filter);
            }
            foreach (SkinnedMeshRenderer skinned in made.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                UnityEngine.Object.DestroyImmediate(skinned);
            }
            foreach (Transform child in made.GetComponentsInChildren<Transform>(true))
            {
                // The root is skipped: destroying it would destroy the prefab itself.
                if (child != null && child != made.transform && child.CompareTag("snappoint")) UnityEngine.Object.DestroyImmediate(child.gameObject);
            }
        }

        /// <summary>
        ///     Wears the model: it sits on the piece's own transform on the piece's layer, so it is
        ///     taken away with it. The piece's own scale would scale the model too, so the model's
        ///     local scale divides it back, separately for each axis.
        /// </summary>
        private static void Dress(GameObject made, GameObject own)
        {
            GameObject model = UnityEngine.Object.Instantiate(own, made.transform);
            model.name = own.name;
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity;
            Vector3 scale = made.transform.localScale;
            // Example: a base scaled 0.5, 0.5, 2 gives the model 2, 2, 0.5, so it shows at its own
            // size; the 0.001 floor keeps a zero axis from dividing by zero.
            model.transform.localScale = new Vector3(
                1f / Mathf.Max(0.001f, scale.x),
                1f / Mathf.Max(0.001f, scale.y),
                1f / Mathf.Max(0.001f, scale.z));
            // Every child takes the piece's layer, so the game's placement and hit rays treat the
            // model like the piece.
            foreach (Transform child in model.GetComponentsInChildren<Transform>(true)) child.gameObject.layer = made.layer;

            // Only when the model brings solid colliders of its own are the vanilla piece's solid
            // ones taken away; triggers stay.
            bool solid = false;
            foreach (Collider item in model.GetComponentsInChildren<Collider>(true)) solid |= !item.isTrigger;
            // With no solid collider in the model the vanilla ones stay, so the piece can still be
            // hit and stood against.
            if (!solid) return;
            foreach (Collider collider in made.GetComponentsInChildren<Collider>(true))
            {
                // Colliders inside the model are kept; only the vanilla solid ones are removed.
                if (!collider.isTrigger && !collider.transform.IsChildOf(model.transform)) UnityEngine.Object.DestroyImmediate(collider);
            }
        }

        private static void Tune(Spec spec, GameObject made, Piece piece)
        {
            // None of them is bound to the ground, water, a ceiling or a biome; the wreath goes on
            // walls only, the others on level surfaces.
            piece.m_groundPiece = false;
            piece.m_groundOnly = false;
            piece.m_cultivatedGroundOnly = false;
            piece.m_waterPiece = false;
            piece.m_noInWater = false;
            piece.m_inCeilingOnly = false;
            // A wall piece is refused on floors, and a floor piece on tilted surfaces.
            piece.m_notOnFloor = spec.Wall;
            piece.m_notOnTiltingSurface = !spec.Wall;
            piece.m_canBeRemoved = true;
            piece.m_onlyInBiome = Heightmap.Biome.None;
            // Only the tree keeps the comfort its base brings; the rest are set to none.
            if (!spec.Comfort) piece.m_comfort = 0;

            WearNTear health = made.GetComponent<WearNTear>();
            if (health != null)
            {
                health.m_health = spec.Health;
                // The lantern counts as iron and the rest as wood for how damage wears them.
                health.m_materialType = spec.Name == Lantern
                    ? WearNTear.MaterialType.Iron
                    : WearNTear.MaterialType.Wood;
                health.m_noRoofWear = true;
                health.m_supports = false;    // Nothing rests on a decoration
            }

            if (spec.Name == Lantern) Shine(made, new Vector3(0f, LanternHeight, 0f), LanternGlow, LanternReach, LanternStrength);
            else if (spec.Name == Log) Shine(made, new Vector3(0f, CandleHeight, 0f), CandleGlow, CandleReach, CandleStrength);
        }

        // A point light without shadows, with the game's own light level of detail.
        private static void Shine(GameObject made, Vector3 at, Color color, float reach, float strength)
        {
            GameObject glow = new GameObject(LightName);
            glow.transform.SetParent(made.transform, false);
            glow.transform.localPosition = at;
            Light light = glow.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = color;
            light.range = reach;
            light.intensity = strength;
            light.shadows = LightShadows.None;
            light.renderMode = LightRenderMode.Auto;
            LightLod lod = glow.AddComponent<LightLod>();
            lod.m_lightLod = true;
            // Beyond 40 units the game's light level of detail may turn the light off.
            lod.m_lightDistance = 40f;
            lod.m_shadowLod = false;
        }

        /// <summary>
        ///     Jotunn cannot draw an icon on a headless server (DL-520), so there is none there.
        /// </summary>
        private static Sprite Draw(GameObject prefab)
        {
            // Null leaves the piece without an icon instead of failing on a server with no
            // renderer.
            if (GUIManager.IsHeadless()) return null;
            try { return RenderManager.Instance.Render(new RenderManager.RenderRequest(prefab) { Rotation = RenderManager.IsometricRotation, Width = 64, Height = 64 }); }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Could not draw an icon for " + prefab.name + ": " + e.Message);
                return null;
            }
        }

        /// <summary>
        ///     Where a wreath points: on the wall it is placed on, facing out of it. Says nothing when
        ///     the surface is not a wall (DL-523): anything tilted more than <see cref="WallSlope" />
        ///     from upright is not one.
        /// </summary>
        internal static bool Hang(Vector3 point, Vector3 normal, out Vector3 at, out Quaternion turn)
        {
            at = point;
            turn = Quaternion.identity;
            // Example: a normal of (0, 0.3, 0.95) passes, one of (0, 0.5, 0.87) is too steep and
            // is not a wall.
            if (Mathf.Abs(normal.y) > WallSlope) return false;
            Vector3 flat = new Vector3(normal.x, 0f, normal.z);
            // A normal with almost no sideways part gives no direction to face, so no turn is
            // made.
            if (flat.sqrMagnitude < 0.000001f) return false;
            turn = Quaternion.LookRotation(flat.normalized, Vector3.up);
            return true;
        }

        private static readonly AccessTools.FieldRef<Player, GameObject> Ghost =
            SafeAccess.FieldRef<Player, GameObject>("m_placementGhost");

        // The placement ray, for the surface normal the game does not keep. PieceRayTest is an
        // internal: if it goes, the wreath simply stands where the ghost is put.
        private static readonly MethodInfo RayTest =
            AccessTools.Method(typeof(Player), "PieceRayTest");

        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        private static class WallHang
        {
            private static void Postfix(Player __instance)
            {
                // Only the local player's ghost is moved, and nothing at all if either internal
                // could not be found.
                if (RayTest == null || Ghost == null || __instance != Player.m_localPlayer) return;
                GameObject ghost = Ghost(__instance);
                if (ghost == null || !ghost.activeSelf || Utils.GetPrefabName(ghost) != Wreath) return;

                // Out arguments come back in this array: the point at index 0 and the surface
                // normal at index 1; the last value is passed as false.
                object[] args = { null, null, null, null, null, false };
                bool ray;
                try { ray = (bool)RayTest.Invoke(__instance, args); }
                catch (Exception) { return; }
                Vector3 at;
                Quaternion turn;
                // The ghost moves only on a ray hit that is a wall; otherwise it keeps the game's
                // position.
                if (ray && Hang((Vector3)args[0], (Vector3)args[1], out at, out turn)) ghost.transform.SetPositionAndRotation(at, turn);
            }
        }
    }
}
