using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// How a fitted ship looks: the sail product on its mast, the tint of its planking and
    /// reinforcement, its extra side rails and bands, its deck cargo, benches and rail shields,
    /// and the line that describes the fit.
    /// </summary>
    internal static class ShipyardLooks
    {
        // ---- sails ---------------------------------------------------------

        /// <summary>
        /// A sail product: the pattern its canvas is laid in and the colour it is dyed.
        /// </summary>
        internal sealed class SailLook
        {
            internal string Key;
            internal string Pattern; // null → plain canvas
            internal Color Tint = Color.white;
        }

        internal static readonly SailLook[] Sails = new SailLook[]
        {
            new SailLook { Key = "sail_light",   Pattern = "plain",   Tint = new Color(0.93f, 0.88f, 0.76f) },
            new SailLook { Key = "sail_square",  Pattern = null,      Tint = Color.white },
            new SailLook { Key = "sail_tarred",  Pattern = "plain",   Tint = new Color(0.20f, 0.19f, 0.18f) },
            new SailLook { Key = "sail_war",     Pattern = "drakkar", Tint = Color.white },
            new SailLook { Key = "sail_wool",    Pattern = "plain",   Tint = new Color(0.60f, 0.48f, 0.36f) },
            new SailLook { Key = "sail_linen",   Pattern = "plain",   Tint = new Color(0.96f, 0.95f, 0.91f) },
            new SailLook { Key = "sail_storm",   Pattern = "karve",   Tint = new Color(0.58f, 0.62f, 0.70f) }
        };

        internal static SailLook SailOf(string key)
        {
            foreach (var s in Sails) if (s.Key == key) return s;
            return null;
        }

        // ---- a fitted ship, read off its ZDOs ------------------------------

        /// <summary>
        /// The hull and slot choices recorded on a fitted ship, or <c>false</c> if the ship
        /// carries no fit for its own prefab.
        /// </summary>
        internal static bool FitOf(ZNetView view, out Shipyard.Hull hull, out int[] choice)
        {
            hull = null;
            choice = null;
            if (!Shipyard.On || view == null || !view.IsValid()) return false;
            ZDO zdo = view.GetZDO();
            bool legacy;
            // The flag this returns is not used here; a string that fails to read counts as no
            // fit.
            if (zdo == null || !Shipyard.ReadFit(zdo.GetString("MP_sy_fit"), out hull, out choice, out legacy)) return false;
            // A fit only counts when it was recorded for this very prefab, so a fit read off a
            // different kind of ship is ignored.
            return hull != null && choice != null && hull.ShipPrefab == Utils.GetPrefabName(view.gameObject);
        }

        /// <summary>The part of a recorded choice that fills a kind of slot, or <c>null</c>.</summary>
        internal static Shipyard.Part PartIn(Shipyard.Hull hull, int[] choice, Shipyard.Kind kind)
        {
            // The walk stops at whichever array ends first, so a choice shorter than the hull's
            // slots leaves the later slots unfilled instead of overrunning.
            for (int i = 0; i < hull.Slots.Length && i < choice.Length; i++)
                if (hull.Slots[i].Kind == kind) return Shipyard.PartOf(hull, i, choice[i]);
            return null;
        }

        /// <summary>The number of cargo slots a fit fills.</summary>
        internal static int CargoCount(Shipyard.Hull hull, int[] choice)
        {
            int crates = 0;
            for (int i = 0; i < hull.Slots.Length && i < choice.Length; i++)
                if (hull.Slots[i].Kind == Shipyard.Kind.Cargo && Shipyard.Units(hull, i, choice[i]) > 0) crates++;
            return crates;
        }

        /// <summary>The sail product a fit recorded.</summary>
        internal static SailLook SailOn(Shipyard.Hull hull, int[] choice)
        {
            Shipyard.Part sail = PartIn(hull, choice, Shipyard.Kind.Sail);
            return sail == null ? null : SailOf(sail.Key);
        }

        /// <summary>
        /// What a sail product dresses a ship's sail in: its canvas pattern and its dyed
        /// colour. <c>false</c> means plain white canvas.
        /// </summary>
        internal static bool Sail(Ship ship, out Texture pattern, out Color tint)
        {
            pattern = null;
            tint = Color.white;
            if (ship == null || !FitOf(ship.GetComponent<ZNetView>(), out Shipyard.Hull hull, out int[] choice)) return false;
            SailLook look = SailOn(hull, choice);
            if (look == null) return false;
            tint = look.Tint;
            // A pattern name that cannot be found still leaves the tint applied, which gives dyed
            // plain canvas.
            pattern = string.IsNullOrEmpty(look.Pattern) ? null : ShipKit.PatternNamed(look.Pattern);
            // A sail with neither a pattern that can be found nor any dye reports false, just like
            // having no sail product.
            return pattern != null || tint != Color.white;
        }

        /// <summary>
        /// The extra dressing a fitted ship carries: rail shields, a tent, and up to two stores.
        /// </summary>
        internal struct Extras
        {
            internal bool Shields;
            internal bool Tent;
            internal int Store;
        }

        internal static Extras ExtrasFor(Ship ship)
        {
            Extras extras = default;
            if (ship == null || !FitOf(ship.GetComponent<ZNetView>(), out Shipyard.Hull hull, out int[] choice)) return extras;
            Shipyard.Part rails = PartIn(hull, choice, Shipyard.Kind.Rails);
            // Shields show only for the rails part whose bit is 4.
            extras.Shields = rails != null && rails.Bit == 4;
            int crates = CargoCount(hull, choice);
            // Three or more cargo slots still give only two stores.
            extras.Store = Mathf.Clamp(crates, 0, 2);
            // A Knarr always carries its tent and both stores.
            if (hull == Shipyard.Knarr) { extras.Tent = true; extras.Store = 2; }
            return extras;
        }

        // ---- painting the fitted look onto the vessel's own renderers -------

        internal static Color HullTint(Shipyard.Hull hull, int[] choice)
        {
            Shipyard.Part planks = PartIn(hull, choice, Shipyard.Kind.Planks);
            Shipyard.Part reinforce = PartIn(hull, choice, Shipyard.Kind.Reinforce);
            Color tint = Color.white;
            if (planks != null)
            {
                if (planks.Key == "plank_wood") tint = PineWood;
                else if (planks.Key == "plank_bark") tint = BarkWood;
            }
            // The reinforcement multiplies into the plank tint, so iron on bark planks gives
            // 0.50×0.86, 0.45×0.86 and 0.42×0.90.
            if (reinforce != null && reinforce.Key == "reinforce_iron") tint *= IronBand;
            else if (reinforce != null && reinforce.Key == "reinforce_kraken") tint *= KrakenBand;
            return tint;
        }

        /// <summary>
        /// Its red is above one, so pine pushes the timber's red past its base colour instead of
        /// only darkening it.
        /// </summary>
        internal static readonly Color PineWood = new Color(1.12f, 1f, 0.80f);
        internal static readonly Color BarkWood = new Color(0.50f, 0.45f, 0.42f);
        internal static readonly Color IronBand = new Color(0.86f, 0.86f, 0.90f);
        internal static readonly Color KrakenBand = new Color(0.96f, 0.84f, 0.88f);
        private static readonly int ColourId = Shader.PropertyToID("_Color");
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");

        /// <summary>
        /// Tints every colour-mapped renderer of the ship with the fit's hull tint, leaving sails,
        /// effects and the mod's own dressing alone; a plain tint clears the property blocks.
        /// </summary>
        internal static void PaintHull(ShipyardShip fit, bool fitted, ref MaterialPropertyBlock block, ref string shown)
        {
            // An unfitted ship, or one with no hull or choice, gets white, which lets a fit that
            // has been taken away clear its earlier tint.
            Color tint = fitted && fit.Hull != null && fit.Choice != null ? HullTint(fit.Hull, fit.Choice) : Color.white;
            // The tint's text is what gets remembered, so calling this again with an unchanged
            // tint returns before walking any renderers.
            string key = tint.ToString();
            if (key == shown) return;
            shown = key;
            // Anything else is multiplied into each renderer's own _Color, so only pure white
            // counts as untinted and lets the property blocks be dropped.
            bool plain = tint == Color.white;
            if (block == null) block = new MaterialPropertyBlock();
            // Sail renderers are matched by reference, so sails get skipped here even when no part
            // of their name contains "sail".
            var sails = new HashSet<Renderer>(ShipKit.SailRenderers(fit.Ship));
            foreach (Renderer renderer in fit.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null || sails.Contains(renderer)
                    || renderer is ParticleSystemRenderer || renderer is LineRenderer || renderer is TrailRenderer) continue;
                // This is checked on every ancestor up to the ship's root, so a renderer anywhere
                // beneath the mod's dressing, a mask, water or a sail is left alone.
                if (Skip(renderer.transform, fit.transform)) continue;

                Material material = renderer.sharedMaterial;
                // Only materials with both a colour and a main texture are tinted, so untextured
                // parts keep their look.
                if (material == null || !material.HasProperty(ColourId) || !material.HasProperty(MainTexId)) continue;
                if (plain)
                    renderer.SetPropertyBlock(null);
                else
                {
                    Color original = material.GetColor(ColourId);
                    // One block is reused for every renderer, so it is cleared before each write
                    // and no colour carries over from the renderer before.
                    block.Clear();
                    // The tint scales the material's own colour channel by channel and keeps its
                    // alpha: with a tint red of 0.5, an original red of 0.8 becomes 0.4.
                    block.SetColor(ColourId, new Color(original.r * tint.r, original.g * tint.g, original.b * tint.b, original.a));
                    renderer.SetPropertyBlock(block);
                }
            }
        }

        /// <summary>
        /// Whether a renderer sits under the mod's own dressing, a mask, water or sail part below the root.
        /// </summary>
        private static bool Skip(Transform t, Transform root)
        {
            for (; t != null && t != root; t = t.parent)
            {
                string n = t.name;
                if (n.StartsWith("MP_", System.StringComparison.Ordinal) || n == "Customize"
                    || n.IndexOf("mask", System.StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("water", System.StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("sail", System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        // ---- building the bands, railings, deck cargo and dressing ----------

        /// <summary>
        /// Builds the fit's dressing under the kit: the Knarr's high sides, reinforcement bands,
        /// deck cargo, and a bench under each seat.
        /// </summary>
        internal static void Build(Transform kit, ShipyardShip fit, IList<GameObject> seats)
        {
            Shipyard.Hull hull = fit.Hull;
            int[] choice = fit.Choice;
            Color wood = HullTint(hull, choice);

            // the Knarr's high sides first
            if (hull == Shipyard.Knarr) HighSides(kit, fit, wood);

            Shipyard.Part reinforce = PartIn(hull, choice, Shipyard.Kind.Reinforce);
            if (reinforce != null && reinforce.Key == "reinforce_iron") Bands(kit, fit, ShipyardFrame.Iron, 0.14f, iron: true);
            else if (reinforce != null && reinforce.Key == "reinforce_kraken") Bands(kit, fit, ShipyardFrame.Kraken, 0.34f, iron: false);

            // Only the hull whose prefab is VikingShip gets the single chest; every other hull
            // lays out its cargo along the waist.
            if (hull.ShipPrefab != "VikingShip") DeckCargo(kit, fit);
            else ChestOnDeck(kit, fit);

            // a bench on the floor under each seat
            foreach (GameObject bench in seats)
            {
                if (bench == null) continue;
                Vector3 local = fit.transform.InverseTransformPoint(bench.transform.position);
                ShipyardFrame.Put("bench", kit,
                    new Vector3(local.x, fit.FloorAt(local.x, local.z), local.z),
                    Quaternion.Euler(0f, 90f, 0f), new Vector3(1.10f, 0.50f, 0.45f));
            }
        }

        /// <summary>The Knarr's higher sides: two rails on poles above the flanks.</summary>
        private static void HighSides(Transform kit, ShipyardShip fit, Color wood)
        {
            // The rails leave 18% of the length bare at the stern and 22% at the bow, where the
            // hull closes in.
            float stern = fit.HullBack + fit.HullLength * 0.18f;
            float bow = fit.HullFront - fit.HullLength * 0.22f;
            // the Knarr's higher sides paint like the rest of her timber
            Color pale = wood * new Color(0.92f, 0.88f, 0.82f);
            for (int side = -1; side <= 1; side += 2)
            {
                for (int tier = 0; tier < 2; tier++)
                {
                    Vector3 previous = Vector3.zero;
                    bool have = false;
                    // The 0.01 slack keeps floating-point drift from dropping the last step that
                    // lands right on the bow.
                    for (float z = stern; z <= bow + 0.01f; z += 1.2f)
                    {
                        float floor = fit.FloorAt(0f, z);
                        // poles and rail follow the hull's own belly, which tightens toward the ends
                        float flank = fit.HalfWidthAt(z, floor + 0.6f) + 0.06f;
                        // Each tier sits 0.30 higher: the lower rail is at 0.95 above the floor
                        // and the upper at 1.25.
                        Vector3 top = new Vector3(side * flank, floor + 0.95f + 0.30f * tier, z);
                        // A beam is laid only between two posts next to each other, so the first
                        // point of every run just starts the line.
                        if (have) ShipyardFrame.Tint(ShipyardFrame.Lay("beam", kit, previous, top, Vector3.up, 0.30f, 0.07f), pale);
                        previous = top;
                        have = true;
                    }
                }
                // Poles stand every 2.4, which is every second rail point, and reach from 0.6 to
                // 1.45 above the floor, just past the top rail.
                for (float z = stern; z <= bow + 0.01f; z += 2.4f)
                {
                    float floor = fit.FloorAt(0f, z);
                    float flank = fit.HalfWidthAt(z, floor + 0.6f) + 0.02f;
                    ShipyardFrame.Tint(ShipyardFrame.Lay("pole", kit,
                        new Vector3(side * flank, floor + 0.6f, z),
                        new Vector3(side * flank, floor + 1.45f, z), Vector3.forward, 0.12f, 0.12f), pale * 0.85f);
                }
            }
        }

        /// <summary>
        /// A band along each flank; iron reinforcement adds upright straps across it.
        /// </summary>
        internal static void Bands(Transform kit, ShipyardShip fit, Color colour, float width, bool iron)
        {
            float stern = fit.HullBack + fit.HullLength * 0.14f;
            float bow = fit.HullFront - fit.HullLength * 0.16f;
            for (int side = -1; side <= 1; side += 2)
            {
                Vector3 previous = Vector3.zero;
                bool have = false;
                for (float z = stern; z <= bow + 0.01f; z += 1.0f)
                {
                    float floor = fit.FloorAt(0f, z) + 0.25f;
                    Vector3 flank = new Vector3(side * (fit.HalfWidthAt(z, floor) + 0.04f), floor, z);
                    if (have) ShipyardFrame.Tint(ShipyardFrame.Lay("beam", kit, previous, flank, Vector3.up, width, 0.05f), colour);
                    previous = flank;
                    have = true;
                }
                if (iron)
                {
                    // Straps start 0.8 in and sit 1.6 apart, so each one falls halfway between
                    // band points, and each runs from below the band to above it.
                    for (float z = stern + 0.8f; z < bow; z += 1.6f)
                    {
                        float floor = fit.FloorAt(0f, z);
                        Vector3 port = new Vector3(side * (fit.HalfWidthAt(z, floor - 0.10f) + 0.04f), floor - 0.10f, z);
                        Vector3 star = new Vector3(side * (fit.HalfWidthAt(z, floor + 0.60f) + 0.04f), floor + 0.60f, z);
                        ShipyardFrame.Tint(ShipyardFrame.Lay("beam", kit, port, star, Vector3.right * side, 0.10f, 0.05f), colour);
                    }
                }
            }
        }

        /// <summary>
        /// Cargo along the waist, alternating sides: a chest for stores, a barrel otherwise.
        /// </summary>
        private static void DeckCargo(Transform kit, ShipyardShip fit)
        {
            Shipyard.Hull hull = fit.Hull;
            int pairs = 0;
            for (int i = 0; i < hull.Slots.Length; i++)
            {
                // This indexes the choice by the hull's slot count, so the choice must hold an
                // entry for every slot.
                if (hull.Slots[i].Kind != Shipyard.Kind.Cargo || Shipyard.Units(hull, i, fit.Choice[i]) <= 0) continue;
                Shipyard.Part cargo = Shipyard.PartOf(hull, i, fit.Choice[i]);
                // Even counts go to one side and odd counts to the other; each pair moves a tenth
                // of the hull length further aft, starting at 0.14.
                int side = pairs % 2 == 0 ? -1 : 1;
                float z = fit.HullCentre - fit.HullLength * (0.14f + 0.10f * (pairs / 2));
                // The 0.30 floor keeps a piece off the centreline where the hull is narrow.
                float x = side * Mathf.Max(0.30f, fit.HalfWidthAt(z) - 0.5f);
                // Stores show as a chest either because the bit is 10 or because the part is the
                // shared stores part.
                bool crate = cargo.Bit == 10 || cargo == Shipyard.CargoStores;
                ShipyardFrame.Put(crate ? "chest" : "barrel", kit, new Vector3(x, fit.FloorAt(x, z), z), Quaternion.Euler(0f, side * 90f, 0f),
                    crate ? new Vector3(0.80f, 0.60f, 0.55f) : new Vector3(0.60f, 0.75f, 0.60f));
                pairs++;
            }
        }

        /// <summary>
        /// A single stores chest on deck, forward of centre and off to one side.
        /// </summary>
        private static void ChestOnDeck(Transform kit, ShipyardShip fit)
        {
            Shipyard.Hull hull = fit.Hull;
            for (int i = 0; i < hull.Slots.Length; i++)
                if (hull.Slots[i].Kind == Shipyard.Kind.Cargo && Shipyard.PartOf(hull, i, fit.Choice[i]).Bit == 10)
                {
                    float z = fit.HullCentre + fit.HullLength * 0.12f;
                    float x = Mathf.Max(0.4f, fit.HalfWidthAt(z) - 0.6f);
                    ShipyardFrame.Put("chest", kit, new Vector3(x, fit.FloorAt(x, z), z), Quaternion.Euler(0f, 90f, 0f),
                        new Vector3(0.8f, 0.6f, 0.55f));
                    break;
                }
        }

        /// <summary>
        /// Shields: a given scheme if there is one, otherwise the default paint, or plain when unpainted.
        /// </summary>
        internal static readonly Color[] ShieldPaint = new Color[] { new Color(0.78f, 0.30f, 0.24f), new Color(0.95f, 0.90f, 0.80f),
            new Color(0.30f, 0.40f, 0.62f), new Color(0.90f, 0.74f, 0.36f) };

        internal static void PaintShields(List<GameObject> shields, bool paint, Color[] scheme = null)
        {
            for (int i = 0; i < shields.Count; i++)
            {
                GameObject shield = shields[i];
                if (shield == null) continue;
                // A scheme shorter than the row of shields repeats, so shield i takes colour i mod
                // its length.
                if (scheme != null && scheme.Length > 0) ShipyardFrame.Tint(shield, scheme[i % scheme.Length]);
                else if (paint) ShipyardFrame.Tint(shield, ShieldPaint[i % ShieldPaint.Length]);
                else foreach (Renderer r in shield.GetComponentsInChildren<Renderer>(true))
                    if (r != null) r.SetPropertyBlock(null);
            }
        }

        // ---- the line describing a fit --------------------------------------

        internal static string Describe(Shipyard.Hull hull, int[] choice)
        {
            var pieces = new List<string> { Loc.T("shiplooks_hull_" + hull.Key) };
            Shipyard.Part planks = PartIn(hull, choice, Shipyard.Kind.Planks);
            if (planks != null) pieces.Add(Loc.T("shiplooks_" + planks.Key));
            Shipyard.Part reinforce = PartIn(hull, choice, Shipyard.Kind.Reinforce);
            // The describing line leaves out parts that add nothing visible: no reinforcement,
            // bare rails, and cargo on a Knarr, which always carries stores.
            if (reinforce != null && reinforce.Key != "reinforce_none") pieces.Add(Loc.T("shiplooks_" + reinforce.Key));
            Shipyard.Part sail = PartIn(hull, choice, Shipyard.Kind.Sail);
            if (sail != null) pieces.Add(Loc.T("shiplooks_" + sail.Key));
            Shipyard.Part rails = PartIn(hull, choice, Shipyard.Kind.Rails);
            if (rails != null && rails.Key != "rails_bare") pieces.Add(Loc.T("shiplooks_" + rails.Key));
            // Cargo adds one word however many slots are filled.
            if (hull != Shipyard.Knarr && CargoCount(hull, choice) > 0) pieces.Add(Loc.T("shiplooks_cargo"));

            var hail = new StringBuilder();
            for (int i = 0; i < pieces.Count; i++)
            {
                if (i > 0) hail.Append(", ");
                hail.Append(pieces[i]);
            }
            // The pieces are joined with commas and handed to the line's format as one argument.
            return Loc.T("shiplooks_line", hail.ToString());
        }
    }
}
