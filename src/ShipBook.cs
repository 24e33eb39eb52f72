/*
 * Holds fixed tables of hull classes and sail cloths and turns them into wind factors, stat cards
 * and sail looks. ClothOn finds the rig's sail slot and maps the chosen part's key to a Cloth.
 * AngleFactor and StrengthFactor multiply into WindSpeed, which WindPush squares for a fitted
 * ship, caching its last lookup in two static fields shared by every ship. CardFor merges
 * Shipyard.Measure output with the class table into a Card, which CardLines and HelmLine render
 * through Loc. HullBox measures hull meshes in ship space, while ShipTint and DressCloth apply
 * cloth colours.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The ledger of ships: what each hull class is worth on its own, what each sail
    /// changes about it, and the cards the helm and the workbench read from.
    /// </summary>
    internal static class ShipBook
    {
        /// <summary>Below this the sail's calm factor applies in full.</summary>
        internal const float CalmFrom = 0.15f;
        /// <summary>
        /// Between CalmFrom and CalmTo the calm factor fades out along a smoothstep; from CalmTo up
        /// it has no effect, and at 0.275 it counts for half.
        /// </summary>
        internal const float CalmTo = 0.4f;

        /// <summary>From here up the sail's gale factor starts to apply.</summary>
        internal const float GaleFrom = 0.6f;
        /// <summary>
        /// At and above this intensity the gale factor applies in full; Armour also reuses it as
        /// the cap on guard.
        /// </summary>
        internal const float GaleTo = 0.9f;

        /// <summary>
        /// One row of the class table; the shown code reads Key to match hulls, SailUnits as the
        /// sail budget, Crew, and Columns and Rows as the hold size when the hull sets none.
        /// </summary>
        internal sealed class HullClass
        {
            internal string Key;
            internal string BasePrefab;
            internal string Boss;
            internal string BossName;
            internal bool Buildable;
            internal float Length;
            internal int Planks;
            internal int Decks;

            /// <summary>Cloth units one hull can carry.</summary>
            internal float SailUnits;
            internal int Crew;
            internal float Limit;

            /// <summary>Cells in one row of the hold.</summary>
            internal int Columns;

            /// <summary>Rows of the hold before decks add more.</summary>
            internal int Rows;

            internal int DeckPieces;
            internal int Mounts;
            /// <summary>
            /// Speed and Turn stay 1 unless a class sets them; only Knarr does.
            /// </summary>
            internal float Speed = 1f;
            internal float Turn = 1f;
        }

        /// <summary>
        /// One sail fabric; every shaping factor defaults to 1, so a cloth that sets none counts as
        /// not shaping the wind in Shapes.
        /// </summary>
        internal sealed class Cloth
        {
            internal string Key;
            internal float Units;

            /// <summary>Factor with the wind dead behind.</summary>
            internal float Run = 1f;
            /// <summary>
            /// Factor with the wind abeam; AngleFactor blends from it toward Run or Close.
            /// </summary>
            internal float Reach = 1f;

            /// <summary>Factor with the wind dead ahead.</summary>
            internal float Close = 1f;
            /// <summary>
            /// Calm and Gale scale the wind at low and high intensity, blended in by
            /// StrengthFactor.
            /// </summary>
            internal float Calm = 1f;
            internal float Gale = 1f;

            internal float Span = 0.55f;

            internal Color Frame = new Color(0.9f, 0.85f, 0.72f);
            /// <summary>
            /// The tint ShipTint hands out for a ship carrying this cloth.
            /// </summary>
            internal Color Ship = Color.white;
        }

        /// <summary>
        /// A snapshot of one hull with one choice of parts, built by CardFor and read by CardLines
        /// and HelmLine.
        /// </summary>
        internal struct Card
        {
            internal HullClass Class;
            internal Cloth Cloth;
            internal float Weight;
            internal float Limit;
            internal float Load;
            internal float Speed;
            internal float Turn;
            internal int HullPoints;
            internal int Armour;
            internal bool Shields;
            /// <summary>
            /// Hold cells: columns times rows, rows including those added by decks.
            /// </summary>
            internal int Slots;
            /// <summary>
            /// Units of the fitted cloth, 0 when no cloth is fitted.
            /// </summary>
            internal float SailUnits;
            /// <summary>
            /// The class's SailUnits, 0 for a hull with no matching class.
            /// </summary>
            internal float SailBudget;
            /// <summary>
            /// One more than the seats plus mounts measured on the fit.
            /// </summary>
            internal int Places;
            internal int Crew;
        }

        internal static readonly HullClass Skiff = new HullClass
        {
            Key = "skiff", BasePrefab = "MP_Skiff", Boss = "defeated_eikthyr", BossName = "$enemy_eikthyr", Buildable = true,
            Length = 9f, Planks = 8, Decks = 1, SailUnits = 1.7f, Crew = 2, Limit = 40f, Columns = 2, Rows = 1, DeckPieces = 10, Mounts = 1,
        };

        internal static readonly HullClass Karve = new HullClass
        {
            Key = "karve", BasePrefab = "Karve", Boss = "defeated_gdking", BossName = "$enemy_gdking", Buildable = true,
            Length = 9f, Planks = 12, Decks = 2, SailUnits = 1.7f, Crew = 4, Limit = 60f, Columns = 2, Rows = 2, DeckPieces = 25, Mounts = 2,
        };

        internal static readonly HullClass Longship = new HullClass
        {
            Key = "longship", BasePrefab = "VikingShip", Boss = "defeated_bonemass", BossName = "$enemy_bonemass", Buildable = true,
            Length = 17f, Planks = 24, Decks = 4, SailUnits = 2.7f, Crew = 8, Limit = 140f, Columns = 6, Rows = 3, DeckPieces = 50, Mounts = 4,
        };

        /// <summary>
        /// Shares its base prefab with Longship; ClassOf still tells them apart by Key.
        /// </summary>
        internal static readonly HullClass Knarr = new HullClass
        {
            Key = "knarr", BasePrefab = "VikingShip", Boss = "defeated_dragon", BossName = "$enemy_dragon", Buildable = true,
            Length = 17f, Planks = 28, Decks = 3, SailUnits = 2.7f, Crew = 6, Limit = 220f, Columns = 6, Rows = 6,
            Speed = 0.92f, Turn = 0.85f, DeckPieces = 60, Mounts = 2,
        };

        /// <summary>
        /// Buildable is not set here, so it keeps the bool default of false.
        /// </summary>
        internal static readonly HullClass Drakkar = new HullClass
        {
            Key = "drakkar", BasePrefab = "VikingShip_Ashlands", Boss = "defeated_queen", BossName = "$enemy_seekerqueen",
            Length = 24f, Planks = 36, Decks = 6, SailUnits = 4.4f, Crew = 12, Limit = 240f, Columns = 6, Rows = 3, DeckPieces = 80, Mounts = 8,
        };

        /// <summary>
        /// ClassOf searches in this order and returns the first Key match.
        /// </summary>
        internal static readonly HullClass[] Classes =
            { Skiff, Karve, Longship, Knarr, Drakkar };

        /// <summary>
        /// The first four cloths set no shaping factor, so Shapes is false for them and WindPush
        /// leaves their ships at 1.
        /// </summary>
        internal static readonly Cloth[] Cloths =
        {
            new Cloth { Key = "sail_light", Units = 1f, Span = 0.4f },
            new Cloth { Key = "sail_square", Units = 1.7f },
            new Cloth { Key = "sail_tarred", Units = 1.7f, Frame = new Color(0.35f, 0.33f, 0.32f) },
            new Cloth { Key = "sail_war", Units = 2.7f, Span = 0.65f, Frame = new Color(0.72f, 0.32f, 0.26f) },

            new Cloth
            {
                Key = "sail_wool", Units = 1.7f,
                Run = 1.1f, Close = 0.88f, Gale = 1.04f, Span = 0.58f,
                Frame = new Color(0.8f, 0.72f, 0.58f), Ship = new Color(0.9f, 0.84f, 0.72f),
            },

            new Cloth
            {
                Key = "sail_linen", Units = 1.7f,
                Run = 0.98f, Reach = 1.04f, Close = 1.08f, Calm = 1.04f, Gale = 0.85f, Span = 0.5f,
                Frame = new Color(0.96f, 0.94f, 0.88f), Ship = new Color(1f, 0.98f, 0.94f),
            },

            new Cloth
            {
                Key = "sail_storm", Units = 2.7f,
                Close = 0.95f, Calm = 0.88f, Gale = 1.18f, Span = 0.62f,
                Frame = new Color(0.46f, 0.42f, 0.38f), Ship = new Color(0.62f, 0.57f, 0.52f),
            },
        };

        /// <summary>
        /// Static initializers run in text order, so Cloths is already filled when this index is
        /// built.
        /// </summary>
        private static readonly Dictionary<string, Cloth> ByKey = MakeIndex();

        /// <summary>
        /// Last choice array the wind asked about, and the cloth it resolved to, so WindPush
        /// skips the lookup while the same choice keeps asking.
        /// </summary>
        private static int[] _lastChoice;
        /// <summary>
        /// The match is by reference: the same array object reuses the cached cloth even if its
        /// entries have changed since.
        /// </summary>
        private static Cloth _lastCloth;

        private static Dictionary<string, Cloth> MakeIndex()
        {
            Dictionary<string, Cloth> index = new Dictionary<string, Cloth>();
            // The indexer overwrites on a duplicate key instead of throwing as Add would, so the
            // later cloth wins.
            foreach (Cloth cloth in Cloths) index[cloth.Key] = cloth;
            return index;
        }

        internal static Cloth ClothOf(string key)
        {
            // A null key is answered before the lookup, since Dictionary throws on a null key.
            return key != null && ByKey.TryGetValue(key, out Cloth cloth) ? cloth : null;
        }

        internal static bool Shapes(Cloth cloth)
        {
            // True when any of the five factors differs from 1; Approximately absorbs float noise,
            // so sail_wool is true and sail_square is false.
            return cloth != null && (!Mathf.Approximately(cloth.Run, 1f) || !Mathf.Approximately(cloth.Reach, 1f)
                || !Mathf.Approximately(cloth.Close, 1f) || !Mathf.Approximately(cloth.Calm, 1f)
                || !Mathf.Approximately(cloth.Gale, 1f));
        }

        internal static HullClass ClassOf(Shipyard.Hull hull)
        {
            if (hull == null) return null;
            foreach (HullClass book in Classes) if (book.Key == hull.Key) return book;
            return null;
        }

        /// <summary>The sail slot in a hull's rig, or -1 for one that has none.</summary>
        internal static int SailSlot(Shipyard.Hull hull)
        {
            if (hull == null) return -1;
            // The first Sail slot wins if a rig has more than one.
            for (int i = 0; i < hull.Slots.Length; i++) if (hull.Slots[i].Kind == Shipyard.Kind.Sail) return i;
            return -1;
        }

        internal static Cloth ClothOn(Shipyard.Hull hull, int[] choice)
        {
            int slot = SailSlot(hull);
            // A choice array shorter than the rig leaves the sail unchosen instead of reading past
            // its end.
            if (slot < 0 || choice == null || slot >= choice.Length) return null;
            // The chosen part's key doubles as a cloth key; a part whose key is not in Cloths
            // gives null.
            return ClothOf(Shipyard.PartOf(hull, slot, choice[slot]).Key);
        }

        /// <summary>
        /// How much of the wind a sail at this reach gives. <paramref name="along"/> is cosine: 1 dead
        /// behind, 0 abeam, -1 in the eye of it.
        /// </summary>
        internal static float AngleFactor(Cloth cloth, float along)
        {
            if (cloth == null) return 1f;
            // Keeps a dot product nudged past ±1 by rounding inside the blend range.
            along = Mathf.Clamp(along, -1f, 1f);
            // For sail_wool, along 0.5 gives Lerp(1, 1.1, 0.5) = 1.05 and along -0.5 gives Lerp(1,
            // 0.88, 0.5) = 0.94.
            return along >= 0f ? Mathf.Lerp(cloth.Reach, cloth.Run, along) : Mathf.Lerp(cloth.Reach, cloth.Close, -along);
        }

        internal static float StrengthFactor(Cloth cloth, float intensity)
        {
            if (cloth == null) return 1f;
            // Calm weight is 1 up to CalmFrom and 0 from CalmTo up; the gale weight mirrors this
            // between GaleFrom and GaleTo.
            float calm = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(CalmFrom, CalmTo, intensity));
            float gale = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(GaleFrom, GaleTo, intensity));
            // For sail_storm at 0.1 this is 0.88 × 1; at 0.75 the gale weight is 0.5, giving 1 ×
            // 1.09. Between 0.4 and 0.6 both weights are 0, so the result is 1.
            return Mathf.Lerp(1f, cloth.Calm, calm) * Mathf.Lerp(1f, cloth.Gale, gale);
        }

        internal static float WindSpeed(Cloth cloth, float along, float intensity)
        {
            return AngleFactor(cloth, along) * StrengthFactor(cloth, intensity);
        }

        /// <summary>
        /// The factor on the wind's push for a fitted ship's sail, squared; 1 for a ship without
        /// a shaping sail or when the wind or the bow has no horizontal direction.
        /// </summary>
        internal static float WindPush(Ship ship)
        {
            // Any missing piece gives the neutral factor 1, leaving the ship unchanged.
            if (!Shipyard.On || ship == null || EnvMan.instance == null || !ship.TryGetComponent(out ShipyardShip fit) || !fit.Fitted || fit.Choice == null) return 1f;

            Cloth cloth;
            // Skips SailSlot and the dictionary lookup on repeated calls with the same array.
            if (fit.Choice == _lastChoice) cloth = _lastCloth;
            else
            {
                cloth = ClothOn(fit.Hull, fit.Choice);
                _lastChoice = fit.Choice;
                _lastCloth = cloth;
            }
            // A null or non-shaping cloth returns 1 before the wind is even read.
            if (!Shapes(cloth)) return 1f;

            Vector3 wind = Sailing.WindFor(EnvMan.instance, ship);
            // Flattened so that wind with a vertical part does not shrink the cosine.
            wind.y = 0f;

            Vector3 bow = ship.transform.forward;
            bow.y = 0f;

            // Normalizing a near-zero vector yields zero, which would make the angle meaningless.
            if (wind.sqrMagnitude < 0.0001f || bow.sqrMagnitude < 0.0001f) return 1f;

            // Cosine between the wind's direction and the bow: 1 when the wind blows along the
            // bow, as AngleFactor expects for dead behind.
            float along = Vector3.Dot(wind.normalized, bow.normalized);
            float speed = WindSpeed(cloth, along, EnvMan.instance.GetWindIntensity());
            // Squared, so a 1.05 sail factor pushes 1.1025 times as hard.
            return speed * speed;
        }

        /// <summary>
        /// The center and span of a fitted hull, in the ship's own space, with everything that isn't
        /// hull left out of it.
        /// </summary>
        internal static bool HullBox(Transform root, GameObject mast, GameObject sail, Func<Transform, bool> skip, out Bounds box)
        {
            // The out box is the empty default whenever the method returns false.
            box = new Bounds();
            if (root == null) return false;

            // Every mesh's bounds are brought into the root's local space through this matrix.
            Matrix4x4 toShip = root.worldToLocalMatrix;

            // named and namedBox gather all meshes called "hull"; best and bestBox track the
            // widest other mesh as the fallback.
            bool named = false;
            Bounds namedBox = new Bounds();

            float best = 0f;
            Bounds bestBox = new Bounds();

            foreach (MeshFilter mesh in root.GetComponentsInChildren<MeshFilter>(true))
            {
                // The root's own mesh never counts.
                if (mesh == null || mesh.sharedMesh == null || mesh.transform == root) continue;
                if (skip != null && skip(mesh.transform)) continue;

                // Anything attached under the sail or the mast goes too.
                if (Below(mesh.transform, mast) || Below(mesh.transform, sail) || NotHullPart(mesh.transform, root)) continue;

                Bounds local = mesh.sharedMesh.bounds;
                // Maps mesh-local points straight into ship-local space.
                Matrix4x4 relative = toShip * mesh.transform.localToWorldMatrix;

                // Eight corners, so a rotated mesh still lands inside its own box.
                Bounds mine = new Bounds(relative.MultiplyPoint3x4(local.center), Vector3.zero);
                // The three low bits of i pick min or max per axis; i = 5 gives (max.x, min.y,
                // max.z).
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = new Vector3(
                        (i & 1) == 0 ? local.min.x : local.max.x,
                        (i & 2) == 0 ? local.min.y : local.max.y,
                        (i & 4) == 0 ? local.min.z : local.max.z);
                    mine.Encapsulate(relative.MultiplyPoint3x4(corner));
                }

                // Meshes named "hull" make the shell; without any, the widest footprint stands in for it.
                if (string.Equals(mesh.name, "hull", StringComparison.OrdinalIgnoreCase))
                {
                    // The first named mesh seeds the box, since encapsulating into the default
                    // Bounds would drag it out to the origin.
                    if (named) namedBox.Encapsulate(mine); else { namedBox = mine; named = true; }
                    continue;
                }

                // Only x and z count, so height plays no part; on a tie the earlier mesh is kept.
                float footprint = mine.size.x * mine.size.z;
                if (footprint > best)
                {
                    best = footprint;
                    bestBox = mine;
                }
            }

            // Once any named mesh is found, the footprint winner is ignored.
            box = named ? namedBox : bestBox;
            // False when nothing is named and every footprint is zero.
            return named || best > 0f;
        }

        /// <summary>
        /// Walks up from t itself, so the mast or sail object counts as below itself.
        /// </summary>
        private static bool Below(Transform t, GameObject top)
        {
            if (top == null) return false;
            while (t != null) { if (t == top.transform) return true; t = t.parent; }
            return false;
        }

        /// <summary>
        /// Matched as case-insensitive substrings, so "Rope_Front" counts as rope.
        /// </summary>
        private static readonly string[] NotHull =
            { "shadow", "watermask", "waternmask", "effects", "surface", "wake", "splash", "rope" };

        private static bool NotHullPart(Transform t, Transform root)
        {
            // Checks the mesh and each ancestor up to, but not including, root.
            for (; t != null && t != root; t = t.parent)
            {
                string name = t.name;
                foreach (string word in NotHull)
                    if (name.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Property ids are looked up once and reused by every DressCloth call.
        /// </summary>
        private static readonly int ColourId = Shader.PropertyToID("_Color");
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");

        /// <summary>The tint a fitted ship's cloth gives the ship, white for anything else.</summary>
        internal static Color ShipTint(Ship ship)
        {
            // Anything other than a fitted ship with a choice falls back to plain white.
            if (!Shipyard.On || ship == null || !ship.TryGetComponent(out ShipyardShip fit) || !fit.Fitted || fit.Choice == null)
                return Color.white;

            Cloth cloth = ClothOn(fit.Hull, fit.Choice);
            // Cloths that set no Ship colour keep the default white.
            return cloth == null ? Color.white : cloth.Ship;
        }

        /// <summary>
        /// Puts the fabric's tint and texture on the sail's renderers through a property block,
        /// or clears the blocks again when the sail is not dressed. Longships are left alone.
        /// </summary>
        internal static void DressCloth(Ship ship, ref MaterialPropertyBlock block)
        {
            ShipKitRig kit = ship != null ? ship.GetComponent<ShipKitRig>() : null;
            // A rig marked Longship returns before any renderer is touched.
            if (ship == null || (kit != null && kit.Longship)) return;

            bool dressed = ShipyardLooks.Sail(ship, out Texture texture, out Color tint);
            // With nothing to apply and no block yet made, there is nothing to set or clear.
            if (!dressed && block == null) return;

            // Created once and handed back through ref, so the caller reuses it on later calls.
            if (block == null) block = new MaterialPropertyBlock();

            foreach (Renderer renderer in ShipKit.SailRenderers(ship))
            {
                if (renderer == null) continue;

                if (!dressed)
                {
                    // A null block drops any override, returning the renderer to its material's
                    // own values.
                    renderer.SetPropertyBlock(null);
                    continue;
                }

                Material material = renderer.sharedMaterial;
                if (material == null) continue;

                // Cleared per renderer so one material's colour or texture does not carry onto the
                // next.
                block.Clear();
                if (material.HasProperty(ColourId))
                {
                    Color colour = material.GetColor(ColourId);
                    // Multiplies each channel by the tint and keeps alpha; a red of 0.8 with tint
                    // 0.5 becomes 0.4.
                    block.SetColor(ColourId, new Color(colour.r * tint.r, colour.g * tint.g, colour.b * tint.b, colour.a));
                }
                if (texture != null && material.HasProperty(MainTexId)) block.SetTexture(MainTexId, texture);

                renderer.SetPropertyBlock(block);
            }
        }

        internal static Card CardFor(Shipyard.Hull hull, int[] choice)
        {
            // hull must not be null: ClassOf copes with null, but BaseColumns below is read
            // directly.
            Shipyard.Stats stats = Shipyard.Measure(hull, choice);
            HullClass book = ClassOf(hull);
            Cloth cloth = ClothOn(hull, choice);

            Card card = new Card
            {
                Class = book,
                Cloth = cloth,
                Weight = stats.Weight,
                Limit = stats.Limit,
                Load = stats.Load,
                Speed = stats.Speed,
                Turn = stats.Turn,
                HullPoints = stats.HullPoints,
                Shields = stats.Shields,
                SailUnits = cloth != null ? cloth.Units : 0f,
                SailBudget = book != null ? book.SailUnits : 0f,
            };
            card.Armour = Armour(stats.HullPoints, stats.Guard, stats.Shields);

            card.Places = 1 + stats.Seats + stats.Mounts;
            card.Crew = book != null ? book.Crew : 0;

            // The hull's own base columns and rows take precedence over the class table.
            int columns = hull.BaseColumns > 0 ? hull.BaseColumns : (book != null ? book.Columns : 0);
            // A Longship with no hull overrides and stats.Rows of 1 gives 6 × (3 + 1) = 24 slots.
            int rows = (hull.BaseRows > 0 ? hull.BaseRows : (book != null ? book.Rows : 0)) + stats.Rows;
            card.Slots = columns * rows;
            return card;
        }

        /// <summary>
        /// The hull's points as the defence they stand for: divided by what the guard leaves through,
        /// and a little more with shields.
        /// </summary>
        internal static int Armour(int hullPoints, float guard, bool shields)
        {
            // Guard is clamped to 0 through 0.9; with 1000 points, guard 0.5 and shields, the
            // divisor is 0.425 and the armour 2353.
            float divisor = 1f - Mathf.Clamp(guard, 0f, GaleTo);
            if (shields) divisor *= 0.85f;
            // The 0.1 floor caps armour at ten times the points; guard 0.9 with shields would give
            // 0.085 and is raised to 0.1.
            return Mathf.RoundToInt(hullPoints / Mathf.Max(0.1f, divisor));
        }

        /// <summary>Cloth units with one decimal.</summary>
        internal static string Units(float value)
        {
            // Invariant culture keeps the dot in every locale: 1.7 gives "1.7" and 2 gives "2.0".
            return value.ToString("0.0", CultureInfo.InvariantCulture);
        }

        internal static string ClothNote(string key)
        {
            // Only shaping cloths get a note; the localization key is built from the cloth key.
            return Shapes(ClothOf(key)) ? Loc.T("shipbook_wind_" + key) : null;
        }

        internal static List<string> CardLines(Card card)
        {
            List<string> lines = new List<string>();
            lines.Add(Loc.T("shipbook_card_capacity", card.Slots, Mathf.RoundToInt(card.Limit)));
            lines.Add(Loc.T("shipbook_card_armour", card.Armour));

            // Crew is 0 when the hull matches no class, so the crew line is left out.
            if (card.Crew > 0) lines.Add(Loc.T("shipbook_card_crew", card.Places, card.Crew));

            // Needs both a fitted cloth and a class budget, so the line never reads "x of 0.0".
            if (card.Cloth != null && card.SailBudget > 0f)
                lines.Add(Loc.T("shipbook_card_sail", Units(card.SailUnits), Units(card.SailBudget)));

            return lines;
        }

        /// <summary>The boat's card at the helm, name first.</summary>
        internal static string HelmLine(ShipyardShip fit)
        {
            // Null for anything the helm should show no card for.
            if (!Shipyard.On || fit == null || !fit.Fitted || fit.Hull == null || fit.Choice == null) return null;
            Card card = CardFor(fit.Hull, fit.Choice);
            WearNTear ship = fit.GetComponent<WearNTear>();
            // A ship without WearNTear is shown at full integrity.
            int integrity = ship != null ? Mathf.RoundToInt(ship.GetHealthPercentage() * 100f) : 100;
            string name = Loc.T("shipyard_hull_" + fit.Hull.Key);
            // Load is a fraction, printed as a whole percentage.
            string line = Loc.T("shipbook_helm", name, ShipyardPanel.Times(card.Speed), ShipyardPanel.Times(card.Turn), Mathf.RoundToInt(card.Load * 100f), integrity, card.Armour);
            if (card.Cloth != null && Shapes(card.Cloth))
                line += "\n" + Loc.T("shipyard_part_" + card.Cloth.Key) + ": " + ClothNote(card.Cloth.Key);
            // The open hole count rides the same hover line.
            ShipPlankRig hole = fit.GetComponent<ShipPlankRig>();
            // Holes are listed only while ShipPlanks is on and at least one is open.
            if (ShipPlanks.On && hole != null && hole.Holes > 0)
                line += "\n<color=#e88a7a>" + Loc.T("shipbook_helm_holes", hole.Holes) + "</color>";
            return line;
        }
    }
}
