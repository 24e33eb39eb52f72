using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Draws a line from the crafting station in use to every chest the nearby-crafting
    /// switch and range say is in reach, so they can be seen at a glance: gold when the
    /// chest holds one of what the selected recipe needs, plain otherwise. Nothing here
    /// changes what the switch reaches.
    /// </summary>
    internal static class ChestTrails
    {
        internal const string SettingKey = "1 - Quality of Life/Show chests used for crafting";
        /// <summary>
        /// Sets the size of the per-trail arrays below; more chests than this in range get no line.
        /// </summary>
        private const int Most = 24;
        private const float DashSpeed = 1.2f;
        private const float RefreshEvery = 0.5f;
        private const float TextureLength = 1f;

        internal static ConfigEntry<bool> Enabled;
        private static readonly List<LineRenderer> Trails = new List<LineRenderer>();
        private static PropertyInfo _recipeOf;
        private static readonly FieldInfo SelectedRecipe = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
        private static readonly Func<InventoryGui, Recipe> SelectedRecipeCall = BuildSelected();
        private static Material _material;
        private static Texture2D _dashes;
        private static GameObject _root;
        private static bool _failed;

        internal static void Tick()
        {
            var player = Player.m_localPlayer;
            // Any off switch, a hidden setting, no player or no station leaves source null, and
            // all trails are hidden.
            Component source = _failed || Enabled == null || !Enabled.Value
                || StepAside.IsAside(SettingKey)
                || player == null || Plugin.CraftFromNearbyChests == null
                || !Plugin.CraftFromNearbyChests.Value ? null : Source(player);
            if (source == null)
            {
                Hide(0);
                return;
            }

            var found = Nearby.ForCrafting(player.transform.position, Plugin.ChestSearchRange.Value);
            Recipe recipe = Selected();
            // From a little above the station, so the lines leave it rather than the player.
            Vector3 from = source.transform.position + Vector3.up * 0.9f;
            int count = Mathf.Min(Most, found.Count);
            float now = Time.time;
            // The dash offset grows with time, so the pattern scrolls by 1.2 texture lengths each
            // second.
            float offset = now * DashSpeed;

            for (int i = 0; i < count; i++)
            {
                var chest = found[i];
                if (chest == null) continue;

                var line = Trail(i);
                // Null means no shader could be found; _failed is set then, so later ticks stop at
                // once.
                if (line == null) return;

                bool useful = IsUseful(i, chest, recipe, now);
                int index = useful ? 1 : 0;
                // Colour and width are set only when the state changes; -1 from a new trail forces
                // the first set.
                if (Shown[i] != index)
                {
                    Shown[i] = index;
                    Color colour = useful ? UsefulColour : PlainColour;
                    line.startColor = colour;
                    // The far end is drawn at half the alpha of the near end.
                    line.endColor = new Color(colour.r, colour.g, colour.b, colour.a * 0.5f);
                    line.widthMultiplier = useful ? 0.07f : 0.04f;
                }

                var to = chest.transform.position + Vector3.up * 0.5f;
                // The lift toward the chest is capped, so a chest far off does not bow
                // the line high above everything in between.
                Vector3 lift = (from + to) * 0.5f + Vector3.up
                    * Mathf.Min(2.5f, Vector3.Distance(from, to) * 0.15f);
                for (int p = 0; p < 12; p++)
                {
                    // Twelve points from 0 to 1 inclusive; two nested lerps trace a quadratic
                    // Bézier curve from the station through the lift toward the chest.
                    float a = p / 11f;
                    Vector3 lower = Vector3.Lerp(from, lift, a);
                    Vector3 upper = Vector3.Lerp(lift, to, a);
                    Points[p] = Vector3.Lerp(lower, upper, a);
                }
                line.SetPositions(Points);

                Material material = line.sharedMaterial;
                if (material != null)
                    material.mainTextureOffset = new Vector2(-offset, 0f);
                if (!line.gameObject.activeSelf) line.gameObject.SetActive(true);
            }

            // Turns off the trails left over from a frame that had more chests in reach.
            Hide(count);
        }

        private static readonly Vector3[] Points = new Vector3[12];
        private static readonly Container[] UsefulChest = new Container[Most];
        private static readonly Recipe[] UsefulRecipe = new Recipe[Most];
        private static readonly float[] UsefulUntil = new float[Most];
        private static readonly bool[] Useful = new bool[Most];
        private static readonly int[] Shown = new int[Most];
        private static readonly Color UsefulColour = new Color(1f, 0.8f, 0.3f, 0.9f);
        private static readonly Color PlainColour = new Color(0.9f, 0.85f, 0.7f, 0.35f);

        /// <summary>
        /// Whether this chest holds any of what the open recipe needs, worked out again
        /// only once in a while for each trail rather than every frame: the recipe does
        /// not change while the panel is open, and a count of a chest's inventory every
        /// frame is work whose answer would barely move.
        /// </summary>
        private static bool IsUseful(int index, Container chest, Recipe recipe, float now)
        {
            if (recipe == null)
            {
                // The cache is reset, so a recipe chosen later is always counted fresh and not
                // taken from an old answer.
                UsefulChest[index] = chest;
                UsefulRecipe[index] = null;
                Useful[index] = false;
                return false;
            }

            // Counted again when the chest at this position, the recipe, or the half-second window
            // changes.
            if (UsefulChest[index] != chest || UsefulRecipe[index] != recipe
                || now >= UsefulUntil[index])
            {
                UsefulChest[index] = chest;
                UsefulRecipe[index] = recipe;
                UsefulUntil[index] = now + RefreshEvery;
                Useful[index] = Holds(chest, recipe);
            }

            return Useful[index];
        }

        /// <summary>
        /// A getter for the panel's selected recipe, built once into a delegate that reads
        /// the Recipe property of the private selected-recipe field in place. Null when it
        /// cannot be built.
        /// </summary>
        private static Func<InventoryGui, Recipe> BuildSelected()
        {
            try
            {
                if (SelectedRecipe == null) return null;
                MethodInfo getter = AccessTools.PropertyGetter(SelectedRecipe.FieldType, "Recipe");
                if (getter == null) return null;

                var method = new DynamicMethod("CysaRaSelectedRecipe", typeof(Recipe),
                    new[] { typeof(InventoryGui) }, typeof(InventoryGui), true);
                var il = method.GetILGenerator();
                il.Emit(OpCodes.Ldarg_0);
                // Ldflda loads the field's address, so the Recipe getter runs on the field in
                // place and no copy of a value type is made.
                il.Emit(OpCodes.Ldflda, SelectedRecipe);
                il.Emit(OpCodes.Call, getter);
                il.Emit(OpCodes.Ret);
                return (Func<InventoryGui, Recipe>)method.CreateDelegate(typeof(Func<InventoryGui, Recipe>));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The crafting station the panel is open on, or else the one the player is
        /// looking at. Null when neither applies.
        /// </summary>
        private static Component Source(Player player)
        {
            if (InventoryGui.IsVisible())
            {
                CraftingStation open = player.GetCurrentCraftingStation();
                if (open != null) return open;
            }

            var hovering = player.GetHoverObject();
            return hovering == null ? null : hovering.GetComponentInParent<CraftingStation>();
        }

        /// <summary>
        /// The recipe the crafting panel has open right now, if the panel is open and
        /// the field can be read.
        /// </summary>
        private static Recipe Selected()
        {
            if (SelectedRecipe == null || InventoryGui.instance == null
                || !InventoryGui.IsVisible()) return null;

            if (SelectedRecipeCall != null)
                return SelectedRecipeCall(InventoryGui.instance);

            // The fallback, for the case the delegate could not be built: reading the
            // Recipe out of the field's value through the property of its own type.
            object selected = SelectedRecipe.GetValue(InventoryGui.instance);
            if (selected == null) return null;
            // The property is looked up once, from the first value's type, and then reused.
            if (_recipeOf == null) _recipeOf = AccessTools.Property(selected.GetType(), "Recipe");
            return _recipeOf?.GetValue(selected) as Recipe;
        }

        /// <summary>
        /// Whether this chest holds any of what the recipe needs.
        /// </summary>
        private static bool Holds(Container chest, Recipe recipe)
        {
            var inventory = chest.GetInventory();
            if (inventory == null || recipe.m_resources == null) return false;

            foreach (var requirement in recipe.m_resources)
            {
                if (requirement?.m_resItem == null) continue;
                // Any one ingredient in the chest is enough; how many are needed is not compared.
                if (inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name, -1, true) > 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// A trail by list position, built the first time that many chests are asked for.
        /// Null once building one has been tried and failed, which only happens with no
        /// shader to draw with.
        /// </summary>
        private static LineRenderer Trail(int index)
        {
            while (Trails.Count <= index) Trails.Add(null);
            if (Trails[index] != null) return Trails[index];

            if (_root == null)
            {
                _root = new GameObject("CysaRaChestTrails");
                // Kept across scene loads, so the cached trails are not destroyed out from under
                // the list.
                UnityEngine.Object.DontDestroyOnLoad(_root);
            }

            Material material = Material();
            if (material == null)
            {
                _failed = true;
                Plugin.Log.LogWarning("Could not find the line shader, so the trails "
                    + "to the chests used for crafting are not drawn.");
                return null;
            }

            var host = new GameObject("trail");
            host.transform.SetParent(_root.transform, false);
            var line = host.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = 12;
            line.textureMode = LineTextureMode.Tile;
            line.numCapVertices = 2;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;

            // One material each: the scroll offsets it, so sharing one would move them all.
            var own = new Material(material);
            own.mainTextureScale = new Vector2(TextureLength, 1f);
            line.sharedMaterial = own;

            host.SetActive(false);
            Trails[index] = line;
            // -1 matches neither state, so the first Tick always sets this trail's colour and
            // width.
            Shown[index] = -1;
            return line;
        }

        private static Material Material()
        {
            if (_material != null) return _material;

            var shader = Shader.Find("Sprites/Default");
            if (shader == null) return null;
            _material = new Material(shader);
            _material.mainTexture = Dashes();
            return _material;
        }

        /// <summary>
        /// A strip of dashes, tiled along the line and scrolled, which is what makes it
        /// read as flowing rather than as being drawn.
        /// </summary>
        private static Texture2D Dashes()
        {
            if (_dashes != null) return _dashes;

            const int Width = 32;
            _dashes = new Texture2D(Width, 4, TextureFormat.RGBA32, false);
            _dashes.wrapMode = TextureWrapMode.Repeat;
            _dashes.filterMode = FilterMode.Bilinear;

            var pixels = new Color32[Width * 4];
            for (int x = 0; x < Width; x++)
            {
                // Fades in and out along a dash, so the line is not a hard stripe.
                float lit = 0.35f + 0.65f * Mathf.Clamp01(Mathf.Sin(x / (float)Width * Mathf.PI));
                for (int y = 0; y < 4; y++)
                    pixels[y * Width + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(lit * 255f));
            }

            _dashes.SetPixels32(pixels);
            // Passing true as the second argument makes the texture unreadable, freeing its CPU
            // copy once it is uploaded.
            _dashes.Apply(false, true);
            return _dashes;
        }

        private static void Hide(int from)
        {
            for (int i = from; i < Trails.Count; i++)
                if (Trails[i] != null && Trails[i].gameObject.activeSelf)
                    Trails[i].gameObject.SetActive(false);
        }
    }
}
