using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The Skiff's look, given to a copy of the Karve's parts: the hull
    /// materials tinted wood, the mast made shorter and thinner, two lashed
    /// thwarts and a steering paddle added.
    /// </summary>
    internal static class SkiffLook
    {
        /// <summary>How high the thwarts lay above the waterline: the freeboard.</summary>
        internal const float ThwartY = 0.74f;

        /// <summary>How much shorter the mast is than the Karve's.</summary>
        internal const float MastShorter = 0.78f;

        /// <summary>How much thinner the mast is than the Karve's.</summary>
        internal const float MastThinner = 0.85f;

        /// <summary>
        /// Multiplied into the hull colour, so each channel can only darken or stay: a white base
        /// of 1.0 ends at 0.86, 0.80, 0.68.
        /// </summary>
        internal static readonly Color Wood = new Color(0.86f, 0.80f, 0.68f);

        /// <summary>
        /// Property ids are looked up once; both names are tried because a shader may carry either.
        /// </summary>
        private static readonly int ColourId = Shader.PropertyToID("_Color");
        private static readonly int MainColourId = Shader.PropertyToID("_MainColor");

        internal static void Dress(GameObject prefab)
        {
            // A missing prefab is left alone; any later failure is caught below and logged.
            if (prefab == null) return;
            try
            {
                // The tint comes first so a thrown error after it still leaves the hull materials
                // replaced while the mast or lashing are missing.
                int planks = TintHull(prefab.transform);
                bool pole = ShortenMast(prefab);
                int thwarts = Lash(prefab.transform);
                Plugin.Log.LogInfo("The Skiff got its own look: " + planks
                    + " hull materials lightened, " + (pole ? "a shorter pole mast" : "the karve mast") + ", "
                    + thwarts + " lashed thwarts and a steering paddle.");
            }
            catch (System.Exception e)
            {
                // A Skiff that could not be dressed keeps the Karve's look.
                Plugin.Log.LogWarning("The Skiff kept the karve look, it could not be dressed. " + e.Message);
            }
        }

        /// <summary>
        /// Every renderer named hull gets copies of its materials, tinted wood.
        /// Each material is copied once. The original materials are untouched:
        /// they belong to the Karve.
        /// </summary>
        private static int TintHull(Transform root)
        {
            // Keyed by the Karve's material, so renderers sharing one material share one tinted
            // copy.
            var lighter = new System.Collections.Generic.Dictionary<Material, Material>();
            int plankCount = 0;
            foreach (MeshRenderer mesh in root.GetComponentsInChildren<MeshRenderer>(true))
            {
                // Only renderers named hull in any case are touched, inactive children included.
                if (mesh == null || !string.Equals(mesh.name, "hull", System.StringComparison.OrdinalIgnoreCase)) continue;
                // sharedMaterials hands back an array; editing it does nothing until it is
                // assigned back below.
                Material[] shared = mesh.sharedMaterials;
                for (int i = 0; i < shared.Length; i++)
                {
                    Material orig = shared[i];
                    // Empty slots stay empty.
                    if (orig == null) continue;
                    if (!lighter.TryGetValue(orig, out Material tinted))
                    {
                        tinted = new Material(orig);
                        tinted.name = orig.name + "_skiff";
                        // A material with neither property keeps its colour but still counts as
                        // copied.
                        if (tinted.HasProperty(ColourId)) tinted.SetColor(ColourId, tinted.GetColor(ColourId) * Wood);
                        if (tinted.HasProperty(MainColourId)) tinted.SetColor(MainColourId, tinted.GetColor(MainColourId) * Wood);
                        lighter[orig] = tinted;
                        // Counts distinct materials copied, not renderers or slots.
                        plankCount++;
                    }
                    shared[i] = tinted;
                }
                mesh.sharedMaterials = shared;
            }
            return plankCount;
        }

        /// <summary>
        /// The mast is SCALED: the Karve's own mast object, made shorter and
        /// thinner, so it keeps its placement. Without a ship or a mast
        /// nothing changes.
        /// </summary>
        private static bool ShortenMast(GameObject prefab)
        {
            // Without a Ship component or a mast object the Karve mast stays as it is.
            Ship ship = prefab.GetComponent<Ship>();
            GameObject mast = ship != null ? ship.m_mastObject : null;
            if (mast == null) return false;
            Vector3 s = mast.transform.localScale;
            // Height is Y: 0.78 of the Karve's, while X and Z thin to 0.85 of it.
            mast.transform.localScale = new Vector3(s.x * MastThinner, s.y * MastShorter, s.z * MastThinner);
            return true;
        }

        /// <summary>
        /// The lashing: two thwarts across the hull, each with a post at
        /// either end, and a steering paddle astern.
        /// </summary>
        private static int Lash(Transform root)
        {
            // One parent for everything added, laid under the prefab root without moving its local
            // placement.
            var parent = new GameObject("MP_SkiffLashing").transform;
            parent.SetParent(root, false);

            int cleats = 0;
            // Two thwarts, one aft and one forward of the middle, along the boat's Z axis.
            foreach (float z in new[] { -1.45f, 0.55f })
            {
                // The thwart itself: one beam across the hull.
                if (ShipyardFrame.Lay("beam", parent, new Vector3(-0.9f, ThwartY, z), new Vector3(0.9f, ThwartY, z),
                    Vector3.up, 0.20f, 0.06f) == null) continue;

                // A post at each end of the thwart, standing aslant across it.
                for (int side = -1; side <= 1; side += 2)
                {
                    // Each post runs 0.26 forward and 0.16 up, from just under to just over the
                    // thwart height.
                    ShipyardFrame.Lay("pole", parent,
                        new Vector3(side * 0.80f, ThwartY - 0.09f, z - 0.13f),
                        new Vector3(side * 0.80f, ThwartY + 0.07f, z + 0.13f),
                        Vector3.right, 0.045f, 0.045f);
                }
                // Counted even when a post fails, because only a thwart that laid gets this far.
                cleats++;
            }

            // The steering paddle along the quarter: a long beam aslant,
            // the blade down towards the water.
            ShipyardFrame.Lay("beam", parent,
                new Vector3(0.95f, 0.95f, -3.10f), new Vector3(1.15f, -0.45f, -3.90f),
                Vector3.right, 0.28f, 0.06f);
            // The paddle is not counted; the log names it apart.
            return cleats;
        }
    }
}
