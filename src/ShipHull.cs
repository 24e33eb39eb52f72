using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// A ship's hull: its full health, how much of it is left, and what it
    /// looks like as it wears.
    ///
    /// Everything is read off the ZNetView and the WearNTear the game keeps in
    /// step across the network, so one client's boat looks the same to all.
    /// </summary>
    internal static class ShipHull
    {
        /// <summary>
        /// Toughness multiplier, read through Tough.
        /// </summary>
        internal static Synced<float> Toughness;
        internal static PlayerOption<bool> Shown;

        /// <summary>
        /// Toughness read as how many times over the ship's own hull holds the
        /// force. 1 is the hull's own reading, from 0.25 up to 4.
        /// </summary>
        internal static float Tough
        {
            get { return Toughness == null ? 1f : Mathf.Clamp(Toughness.Value, 0.25f, 4f); }
        }

        /// <summary>
        /// Hull value that ramming counts against.
        /// </summary>
        internal const float RamHull = 25f;

        /// <summary>The smallest Size reads.</summary>
        internal const float RaiderBolt = 0.3f;

        // -------------------------------------------------------- reading --

        internal static bool LooksOn
        {
            get { return Shown != null && Shown.Value; }
        }

        private static readonly Dictionary<string, float> Bases =
            new Dictionary<string, float>(StringComparer.Ordinal);

        /// <summary>
        /// The ship's full hull health. Read off the prefab rather than the live
        /// Ship, so a battered hull still measures its full size.
        /// </summary>
        internal static float BaseHealth(Ship ship)
        {
            WearNTear live = ship == null ? null : ship.GetComponent<WearNTear>();
            // A ship without a WearNTear reads as a full 1,000-health hull.
            if (live == null) return 1000f;

            string name = Utils.GetPrefabName(ship.gameObject);
            float cached;
            // Cached by prefab name, so every copy of a ship type shares the first reading.
            if (Bases.TryGetValue(name, out cached)) return cached;

            GameObject prefab = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(name);
            WearNTear source = prefab == null ? null : prefab.GetComponent<WearNTear>();
            // When the prefab can't be found, the live component's m_health is used instead.
            float health = source != null && source.m_health > 0f ? source.m_health : live.m_health;
            Bases[name] = health;
            return health;
        }

        /// <summary>
        /// A boat's full hull against 1,000, raised to the power 0.8 and held
        /// between RaiderBolt and 1.
        /// </summary>
        internal static float Size(Ship ship)
        {
            // A 500-health hull gives 0.5^0.8, about 0.57; anything under about 222 is held at
            // 0.3, and anything over 1,000 at 1.
            return Mathf.Clamp(Mathf.Pow(Mathf.Max(1f, BaseHealth(ship)) / 1000f, 0.8f), RaiderBolt, 1f);
        }

        /// <summary>The ship's hull as a share of its full, 0 to 1.</summary>
        /// <returns>0 to 1; read 1 when there is nothing to read it from.</returns>
        internal static float Share(Ship ship)
        {
            WearNTear wear = ship == null ? null : ship.GetComponent<WearNTear>();
            ZNetView view = ship == null ? null : ship.GetComponent<ZNetView>();
            if (wear == null || view == null || !view.IsValid() || wear.m_health <= 0f) return 1f;
            // Until the ZDO holds a health, the full health is read, which gives 1.
            return Mathf.Clamp01(view.GetZDO().GetFloat(ZDOVars.s_health, wear.m_health) / wear.m_health);
        }

        /// <summary>
        /// The hull planks holed in the Shipyard's plank map.
        /// </summary>
        /// <returns>The count, or -1 where the Shipyard holds none to count.</returns>
        internal static int Holes(Ship ship)
        {
            ShipyardShip yard;
            if (!ShipPlanks.On || ship == null || !ship.TryGetComponent(out yard)) return -1;
            return ShipPlanks.CountHoled(yard, false);
        }

        internal static string Name(Ship ship)
        {
            Piece piece = ship == null ? null : ship.GetComponent<Piece>();
            string name = piece == null ? "" : piece.m_name;
            // A ship with no piece name gets a localized stock name.
            if (string.IsNullOrEmpty(name)) return Loc.T("shiphull_ship");
            return Localization.instance == null ? name : Localization.instance.Localize(name);
        }

        /// <summary>Red through gold to green.</summary>
        internal static Color Colour(float share)
        {
            Color red = new Color(0.86f, 0.22f, 0.16f, 1f);
            Color gold = new Color(0.95f, 0.78f, 0.26f, 1f);
            Color green = new Color(0.36f, 0.8f, 0.32f, 1f);
            // 0.25 falls halfway from red to gold; 0.75 falls halfway from gold to green.
            return share < 0.5f ? Color.Lerp(red, gold, share * 2f) : Color.Lerp(gold, green, (share - 0.5f) * 2f);
        }
    }

    /// <summary>
    /// Marks worn into a hull as the hull goes, riding on the ship: scorch
    /// streaks and splinters laid on the planking where rays find it, worn and
    /// broken boards swapped in where the ship has them, and foam from the
    /// lowest marks when she is nearly gone.
    /// </summary>
    internal sealed class ShipHullLooks : MonoBehaviour
    {
        private Ship _ship;
        private int _level;

        // The child holding all of it, taken down with the ship.
        private GameObject _marks;
        private float _next;
        private float _nextLeak;
        private List<Spot> _spots;
        private readonly List<Variant> _variants = new List<Variant>();
        private bool _variantsRead;

        internal void Setup(Ship ship)
        {
            _ship = ship;
            // Starting 1 to 2 seconds in, at random, so ships loaded together don't all tick in
            // the same frame.
            _next = Time.time + 1f + UnityEngine.Random.value;
        }

        private static bool _failed;

        private void Update()
        {
            if (_ship == null || Time.time < _next) return;
            // Checked twice a second, not every frame.
            _next = Time.time + 0.5f;
            try { Tick(); }
            catch (Exception exception)
            {
                // One ship's hull must not cost every ship its looks.
                // Clear what was built, stand down, and say so once.
                Clear();
                // Disabled only on this ship; the others keep ticking. Its next tick clears the
                // marks again, because Clear runs before Update is shut off.
                enabled = false;
                if (!_failed)
                {
                    _failed = true;
                    Plugin.Log.LogWarning("Ship damage looks tripped up on one ship and stopped there. " + exception);
                }
            }
        }

        private void Tick()
        {
            ZNetView view = _ship.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return;

            float share = ShipHull.Share(_ship);
            // Turning the option off drops the wanted level to 0, which clears the marks and puts
            // back the new boards.
            int want = ShipHull.LooksOn ? Level(share) : 0;

            if (want != _level)
            {
                _level = want;
                Build();
            }

            // Foam only at level 3 and only when the camera is within 90 m, so unseen ships spawn
            // no effects.
            if (_level >= 3 && Time.time >= _nextLeak && _spots != null && _spots.Count > 0 && Near())
            {
                // Out of the lowest marks, just off the hull.
                _nextLeak = Time.time + UnityEngine.Random.Range(1.8f, 3.2f);
                // Picks from the first three spots, which FindSpots keeps as the lowest.
                Spot spot = _spots[UnityEngine.Random.Range(0, Mathf.Min(3, _spots.Count))];
                SeaFx.Foam(transform.TransformPoint(spot.Point) + transform.TransformDirection(spot.Normal) * 0.4f,
                    UnityEngine.Random.Range(0.6f, 1.1f), 1.6f);
            }
        }

        private bool Near()
        {
            Camera cam = Utils.GetMainCamera();
            return cam != null && Vector3.Distance(cam.transform.position, transform.position) < 90f;
        }

        internal static int Level(float share)
        {
            // Cuts at 0.75, 0.5 and 0.25 of the hull.
            if (share >= 0.75f) return 0;
            if (share >= 0.5f) return 1;
            if (share >= 0.25f) return 2;
            return 3;
        }

        // ------------------------------------------------------- building --

        private void Clear()
        {
            if (_marks != null)
            {
                Destroy(_marks);
                _marks = null;
            }
        }

        private sealed class Spot
        {
            internal Vector3 Point;
            internal Vector3 Normal;
            internal Vector3 Along;
        }

        /// <summary>
        /// Rebuilds the marks. It only runs when the worn level itself changes,
        /// a handful of times in a ship's life.
        /// </summary>
        private void Build()
        {
            Clear();

            // Worn and broken boards, where the ship has them.
            Swap(_level);

            // Level 0 stops after Clear and the board swap, so no marks are left.
            if (_level <= 0) return;
            // Spots are found once per ship and reused for every level after that.
            if (_spots == null) _spots = FindSpots();
            if (_spots.Count == 0) return;

            _marks = new GameObject("MP_ShipHullMarks");
            _marks.layer = gameObject.layer;
            _marks.transform.SetParent(transform, false);

            // Kinematic and gravityless, so the marks do not move on their own.
            Rigidbody body = _marks.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.useGravity = false;

            int scars = _level == 1 ? 3 : _level == 2 ? 6 : 9;
            int cracks = _level == 1 ? 0 : _level == 2 ? 2 : 4;
            // Seeded from the ship's ZDO id, so every client draws the same marks on the same
            // ship.
            System.Random random = new System.Random(Seed());

            for (int i = 0; i < scars; i++)
            {
                Spot spot = _spots[i % _spots.Count];
                float length = 0.5f + (float)random.NextDouble() * 0.7f;
                float width = 0.22f + (float)random.NextDouble() * 0.25f;
                Patch(spot, length, width, 0.02f, 0.025f, 0f, Scorch);
                if (_level >= 2)
                {
                     // A thin, darker streak across it.
                     Patch(spot, length * 1.4f, 0.05f, 0.02f, 0.03f, 12f, Scorch * 0.6f);
                }
            }

            for (int i = 0; i < cracks; i++)
            {
                // Starts past the scar spots and skips every other spot; the modulo wraps round on
                // a ship with few spots.
                Spot spot = _spots[(scars + i * 2) % _spots.Count];
                // Tilted either way off the grain.
                float angle = (i % 2 == 0 ? 1f : -1f) * (18f + (float)random.NextDouble() * 18f);
                Patch(spot, 0.8f + (float)random.NextDouble() * 0.5f, 0.14f, 0.05f, 0.07f, angle, Splinter);
            }
        }

        /// <summary>
        /// A slab laid over the planking, set a little off it so the two do not
        /// flicker where they meet, and turned about its own normal from the
        /// running direction of the plank it lands on.
        /// </summary>
        private void Patch(Spot spot, float length, float width, float thick, float lift, float tilt, Color tint)
        {
            Vector3 along = Quaternion.AngleAxis(tilt, spot.Normal) * spot.Along;
            // The slab's width runs across the plank, at a right angle to both the length and the
            // normal.
            Vector3 width2 = Vector3.Cross(along, spot.Normal);
            Vector3 at = spot.Point + spot.Normal * lift;

            GameObject part = ShipyardFrame.Lay("beam", _marks.transform, at - along * (length * 0.5f), at + along * (length * 0.5f), width2, width, thick);
            if (part != null) ShipyardFrame.Tint(part, tint);
        }

        private static readonly Color Scorch = new Color(0.13f, 0.11f, 0.1f);
        private static readonly Color Splinter = new Color(0.85f, 0.74f, 0.6f);

        private int Seed()
        {
            ZNetView view = GetComponent<ZNetView>();
            // The ZDO id is the same on every client; the instance id is used only while the view
            // is invalid, and then the result holds for this client only.
            return view != null && view.IsValid() ? view.GetZDO().m_uid.GetHashCode() : GetInstanceID();
        }

        // --------------------------------------------------- where to mark --

        /// <summary>
        /// Spots on the ship's sides just above the waterline, found by ray:
        /// out from each side towards the centreline, stopping at the first
        /// solid part of this ship it meets. Triggers are skipped.
        ///
        /// The bounds come off the colliders' own world bounds, so a scaled or
        /// repositioned ship does not make the rays miss the side.
        /// </summary>
        private List<Spot> FindSpots()
        {
            List<Spot> spots = new List<Spot>();
            Collider[] colliders = GetComponentsInChildren<Collider>();

            // Local extents from the actual hull geometry this ship runs on.
            bool found = false;
            Bounds box = new Bounds(Vector3.zero, Vector3.zero);
            foreach (Collider collider in colliders)
            {
                if (collider == null || collider.isTrigger || !collider.enabled) continue;
                Bounds source = collider.bounds;
                // Only the two corners of the world box are carried over, so with a rotated ship
                // the local box is just an estimate.
                Vector3 a = transform.InverseTransformPoint(source.min);
                Vector3 b = transform.InverseTransformPoint(source.max);
                Bounds local = new Bounds((a + b) * 0.5f, Vector3.zero);
                local.Encapsulate(a);
                local.Encapsulate(b);
                if (!found) { box = local; found = true; }
                else box.Encapsulate(local);
            }
            if (!found) return spots;

            // The waterline in the ship's own space, and how far out to either
            // side the rays start.
            float waterline = transform.InverseTransformPoint(new Vector3(transform.position.x, LivingWater.Water(transform.position), transform.position.z)).y;
            // The rays start 2 m past the widest side, so they begin outside the hull.
            float range = Mathf.Max(Mathf.Abs(box.min.x), Mathf.Abs(box.max.x)) + 2f;
            System.Random random = new System.Random(Seed() * 7 + 3);

            // Up to 40 tries for at most 14 spots; misses and deck hits simply use up tries.
            for (int i = 0; i < 40 && spots.Count < 14; i++)
            {
                // Only the middle 64% of the length is used, keeping clear of bow and stern.
                float z = Mathf.Lerp(box.min.z, box.max.z, 0.18f + (float)random.NextDouble() * 0.64f);
                float height = waterline + 0.2f + (float)random.NextDouble() * 0.9f;
                // Sides take turns, so the spots are split about evenly between port and
                // starboard.
                float side = i % 2 == 0 ? 1f : -1f;
                Vector3 from = transform.TransformPoint(new Vector3(side * range, height, z));
                Vector3 to = transform.TransformPoint(new Vector3(0f, height, z));

                RaycastHit hit;
                if (!Hit(from, to, out hit)) continue;
                Vector3 normal = transform.InverseTransformDirection(hit.normal).normalized;
                if (Mathf.Abs(normal.x) < 0.35f) continue; // the deck, not the sides
                Vector3 along = Vector3.Cross(Vector3.up, normal).normalized;
                // Drops a normal that points nearly straight up, where the cross product gives
                // almost nothing.
                if (along.sqrMagnitude < 0.01f) continue;
                spots.Add(new Spot { Point = transform.InverseTransformPoint(hit.point), Normal = normal, Along = along });
            }

            // Lowest first.
            spots.Sort(delegate(Spot a, Spot b) { return a.Point.y.CompareTo(b.Point.y); });
            if (spots.Count > 3)
            {
                // Keep the lowest three for the holes, then shuffle the rest.
                List<Spot> lower = new List<Spot>(spots.GetRange(0, 3));
                List<Spot> rest = spots.GetRange(3, spots.Count - 3);
                for (int i = rest.Count - 1; i > 0; i--)
                {
                    int j = random.Next(i + 1);
                    Spot tmp = rest[i]; rest[i] = rest[j]; rest[j] = tmp;
                }
                lower.AddRange(rest);
                spots = lower;
            }
            return spots;
        }

        private bool Hit(Vector3 from, Vector3 to, out RaycastHit best)
        {
            best = default(RaycastHit);
            Vector3 delta = to - from;
            float distance = delta.magnitude;
            if (distance < 0.01f) return false;

            bool any = false;
            foreach (RaycastHit h in Physics.RaycastAll(from, delta / distance, distance, ~0, QueryTriggerInteraction.Ignore))
            {
                // Hits from other objects, the water or other ships are ignored; only this ship's
                // own colliders count.
                if (h.collider == null || !((Component)h.collider).transform.IsChildOf(transform)) continue;
                if (((Component)h.collider).GetComponentInParent<Ship>() != _ship) continue;
                // RaycastAll gives hits in no set order, so the nearest one is picked by hand.
                if (!any || h.distance < best.distance) { best = h; any = true; }
            }
            return any;
        }

        // -------------------------------------------------------- variants --

        /// <summary>
        /// Shows each board set's new, worn or broken child for the worn level,
        /// falling back to whichever the ship has.
        /// </summary>
        private void Swap(int level)
        {
            if (!_variantsRead)
            {
                _variantsRead = true;
                ReadVariants();
            }

            foreach (Variant variant in _variants)
            {
                GameObject show = level <= 0 ? variant.New
                    : level >= 3 ? (variant.Broken ?? variant.Worn)
                    : (variant.Worn ?? variant.Broken);
                if (show == null) show = variant.New;

                Set(variant.New, show == variant.New);
                Set(variant.Worn, show == variant.Worn);
                Set(variant.Broken, show == variant.Broken);
            }
        }

        private static void Set(GameObject part, bool on)
        {
            if (part != null && part.activeSelf != on) part.SetActive(on);
        }

        private void ReadVariants()
        {
            WearNTear wear = GetComponent<WearNTear>();
            bool declared = wear != null && (wear.m_new != null || wear.m_worn != null || wear.m_broken != null);
            // A ship that declares its own new, worn or broken parts on WearNTear is left to the
            // game, and no boards are swapped here.
            if (declared) return;

            foreach (Transform child in GetComponentsInChildren<Transform>(true))
            {
                string name = child.name.ToLowerInvariant();
                string level;
                // "new" pairs with "worn" and "broken"; "hull_new" pairs with "hull_worn" and
                // "hull_broken".
                if (name == "new") level = "";
                else if (name.EndsWith("_new", StringComparison.Ordinal)) level = name.Substring(0, name.Length - 3);
                else continue;

                Transform holder = child.parent;
                // Only a set whose new board is showing and whose other boards are all hidden is
                // taken, so sets that are already switched are not touched.
                if (holder == null || !child.gameObject.activeSelf) continue;

                GameObject worn = Sibling(holder, level + "worn");
                GameObject broken = Sibling(holder, level + "broken");
                if (worn == null && broken == null) continue;
                if (worn != null && worn.activeSelf) continue;
                if (broken != null && broken.activeSelf) continue;

                _variants.Add(new Variant { New = child.gameObject, Worn = worn, Broken = broken });
            }
        }

        private sealed class Variant
        {
            internal GameObject New;
            internal GameObject Worn;
            internal GameObject Broken;
        }

        private static GameObject Sibling(Transform parent, string name)
        {
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform sibling = parent.GetChild(i);
                // Matched ignoring case, since the name looked for comes from the lowered "new"
                // child.
                if (string.Equals(sibling.name, name, StringComparison.OrdinalIgnoreCase)) return sibling.gameObject;
            }
            return null;
        }

        private void OnDestroy()
        {
            Clear();
        }
    }
}
