using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The Shipyard's hull behaviour. It reads a ship's fit off its ZDO, applies the
    /// fit's speed, turning, rowing, guard, health, recipe, cargo rows and seats, and
    /// builds the kit on its deck.
    /// </summary>
    internal sealed class ShipyardShip : MonoBehaviour
    {
        internal Ship Ship;
        internal ZNetView View;
        internal Shipyard.Hull Hull;
        internal int[] Choice;
        internal bool Fitted;

        internal float PushFactor = 1f;
        internal float TurnFactor = 1f;
        internal float RowFactor = 1f;
        internal float Guard;

        WearNTear _wear;
        Piece _piece;
        Container _hold;
        Rigidbody _body;
        Piece.Requirement[] _ownRecipe;
        bool _healthSeen;
        float _healthApplied = 1f;
        int _rowsApplied;
        bool _seenOn;
        bool _seenCombat;
        uint _seen = uint.MaxValue;
        float _nextLook;
        GameObject _kit;
        GameObject _plank;
        readonly List<GameObject> _seats = new();

        static readonly AccessTools.FieldRef<Inventory, int> InventoryHeight =
            SafeAccess.FieldRef<Inventory, int>("m_height");

        /// <summary>The deck height in the ship's own frame: the height of the lowest chair.</summary>
        internal float DeckY { get; private set; } = 1f;

        /// <summary>The hull's measured length and beam.</summary>
        internal float HullLength { get; private set; } = 10f;
        internal float HullBeam { get; private set; } = 3f;

        /// <summary>The middle of the hull along its length.</summary>
        internal float HullCentre { get; private set; }

        // Where everything else on the deck sits, measured once at the start: stored
        // crates, barrels and the like. Mounts keep clear of their boxes along the rail.
        readonly List<Bounds> _cargo = new();

        /// <summary>The bow end of the hull and the stern end of it.</summary>
        internal float HullFront { get; private set; } = 5f;
        internal float HullBack { get; private set; } = -5f;

        /// <summary>Tallest point of the hull above the ship's origin.</summary>
        internal float HullTop { get; private set; } = 3f;

        // The colliders the floor and the width are sampled from: the ship's solid,
        // enabled colliders, leaving out our own parts, characters, containers, chairs,
        // ladders and the mast.
        readonly List<Collider> _hullColliders = new();

        internal void Setup(Ship ship)
        {
            Ship = ship;
            View = GetComponent<ZNetView>();
            _wear = GetComponent<WearNTear>();
            _piece = GetComponent<Piece>();
            _body = GetComponent<Rigidbody>();
            _hold = GetComponentInChildren<Container>(true);
            _ownRecipe = _piece != null ? _piece.m_resources : null;
            Hull = Shipyard.HullForPrefab(Utils.GetPrefabName(gameObject));

            View.Register<ZPackage>("MP_Shipyard", (sender, pkg) => OnRpc(sender, pkg));
            View.Register<ZPackage>("MP_ShipyardReply", (sender, pkg) => Shipyard.OnReply(sender, pkg));
            View.Register<ZPackage>(PullRpc, (sender, pkg) => OnPull(pkg));

            // A ship that carries a grown scale is put back to its prefab's size, and
            // the owner saves that so a load gets the same size.
            KeepVanillaSize(transform, View);

            MeasureDeck();
            Arms = gameObject.AddComponent<ShipArmsDeck>();
            Arms.Setup(this);
            gameObject.AddComponent<ShipPlankRig>().Setup(this);
            Refresh(force: true);
        }

        /// <summary>Puts a ship's scale back to its prefab's, and has the owner save it.</summary>
        internal static void KeepVanillaSize(Transform root, ZNetView view)
        {
            if (root == null)
            {
                return;
            }

            GameObject prefab = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(root.gameObject)) : null;
            Vector3 size = prefab != null ? prefab.transform.localScale : Vector3.one;
            if ((root.localScale - size).sqrMagnitude < 0.0001f)
            {
                return;
            }

            root.localScale = size;
            if (view != null && view.IsValid() && view.IsOwner())
            {
                view.GetZDO().Set(ZDOVars.s_scaleHash, size);
            }
        }

        internal const int FlagPlank = 1 << 3;
        internal const int OpPlank = 8;
        internal const int OpPatch = 9;
        internal const string PullRpc = "MP_ShipPull";

        internal ShipArmsDeck Arms;

        // How far inboard a rail mount must sit from the deck edge, and the clearance
        // a cargo crate is given along it.
        internal const float RailInset = 0.6f;
        internal const float CargoClearance = 0.6f;

        MaterialPropertyBlock _cloth;
        MaterialPropertyBlock _paint;

        /// <summary>
        /// Where a mount's handle stands, in the ship's own frame: 0.6 above its foot.
        /// </summary>
        internal Vector3 MountLocal(int slot)
        {
            return MountFoot(slot) + Vector3.up * 0.6f;
        }

        /// <summary>Where a mount's foot stands, in the ship's own frame: on the centre line
        /// or along the rail, inboard by the rail inset, stepped clear of cargo, and on the
        /// hull surface under it.</summary>
        internal Vector3 MountFoot(int slot)
        {
            if (Hull == null || slot < 0 || slot >= Hull.Slots.Length)
            {
                return new Vector3(0f, FloorAt(0f, HullCentre), HullCentre);
            }

            Shipyard.Slot s = Hull.Slots[slot];
            int side = s.Kind == Shipyard.Kind.Side ? s.Side : 0;
            if (side == 0)
            {
                // On the centre line: forward of the middle by about a third of the
                // length, and kept clear of the bow end.
                float x = Mathf.Min(HullCentre + HullLength * 0.36f, HullFront - 1.6f);
                return new Vector3(0f, FloorAt(0f, x), x);
            }

            Shipyard.Part part = Choice != null && slot < Choice.Length
                ? Shipyard.PartOf(Hull, slot, Choice[slot]) : null;
            // A mount of kind 8 sits aft of the middle; any other a little forward of it.
            float fraction = part != null && part.Mount == 8 ? -0.3f : 0.05f;
            float desired = HullCentre + HullLength * fraction;
            float z = desired;
            float x2 = RailX(z);
            foreach (float step in ClearSteps)
            {
                float candidate = Mathf.Clamp(desired + step, HullBack + 2f, HullFront - 2.2f);
                float railX = RailX(candidate);
                if (!InCargo(new Vector3(side * railX, 0f, candidate)))
                {
                    z = candidate;
                    x2 = railX;
                    break;
                }
            }
            return new Vector3(side * x2, FloorAt(side * x2, z), z);
        }

        /// <summary>How far in from the centre line a rail mount stands at this stretch
        /// of the deck.</summary>
        float RailX(float z) => Mathf.Max(0.4f, HalfWidthAt(z) - RailInset);

        /// <summary>Whether a local point in the ship fits over a stored crate.</summary>
        bool InCargo(Vector3 local)
        {
            foreach (Bounds box in _cargo)
            {
                if (local.x > box.min.x - CargoClearance && local.x < box.max.x + CargoClearance &&
                    local.z > box.min.z - CargoClearance && local.z < box.max.z + CargoClearance)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Where the stuff already on the deck sits: the storage and containers,
        /// read from their meshes, with our own parts left out.</summary>
        void MeasureCargo()
        {
            _cargo.Clear();
            // Into the ship's own frame.
            Matrix4x4 toShip = transform.worldToLocalMatrix;
            foreach (Transform child in GetComponentsInChildren<Transform>(true))
            {
                if (child == null || (child.name != "storage" && child.GetComponent<Container>() == null) || Ours(child))
                {
                    continue;
                }
                foreach (MeshFilter mf in child.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (mf == null || mf.sharedMesh == null)
                    {
                        continue;
                    }
                    Bounds mesh = mf.sharedMesh.bounds;
                    Matrix4x4 fromMesh = toShip * mf.transform.localToWorldMatrix;
                    // Measured by reaching to each corner of the mesh, so a turned or
                    // leaning mesh is boxed in the ship's own axes.
                    Bounds box = new(fromMesh.MultiplyPoint3x4(mesh.center), Vector3.zero);
                    for (int i = 0; i < 8; i++)
                    {
                        Vector3 corner = new(
                            (i & 1) == 0 ? mesh.min.x : mesh.max.x,
                            (i & 2) == 0 ? mesh.min.y : mesh.max.y,
                            (i & 4) == 0 ? mesh.min.z : mesh.max.z);
                        box.Encapsulate(fromMesh.MultiplyPoint3x4(corner));
                    }
                    // Only things narrower than the hull and shorter than half its
                    // length count as cargo.
                    if (box.size.x < HullBeam && box.size.z < HullLength * 0.5f)
                    {
                        _cargo.Add(box);
                    }
                }
            }
        }

        void MeasureDeck()
        {
            // The bench height feeds the deck anchors, colliders and seats, so it must
            // be identical on host and clients: take the LOWEST chair.
            var ys = new List<float>();
            foreach (Chair c in GetComponentsInChildren<Chair>(true))
            {
                ys.Add(transform.InverseTransformPoint(c.transform.position).y);
            }
            if (ys.Count > 0)
            {
                ys.Sort();
                DeckY = ys[0];
            }

            if (Hull != null)
            {
                HullLength = Hull.Length;
                HullBeam = Hull.Beam;
            }
            else if (Ship.m_floatCollider != null)
            {
                Vector3 size = Vector3.Scale(
                    Ship.m_floatCollider.size,
                    Ship.m_floatCollider.transform.lossyScale);
                HullLength = Mathf.Max(3f, size.z);
                HullBeam = Mathf.Max(1.5f, size.x);
            }

            if (Ship.m_floatCollider != null)
            {
                HullCentre = transform.InverseTransformPoint(
                    Ship.m_floatCollider.transform.TransformPoint(Ship.m_floatCollider.center)).z;
            }
            HullFront = HullCentre + HullLength * 0.5f;
            HullBack = HullCentre - HullLength * 0.5f;
            // Until the hull box is measured, the top is taken as two above the deck.
            HullTop = DeckY + 2f;
            MeasureHullBox();
            MeasureCargo();

            _hullColliders.Clear();
            foreach (Collider c in GetComponentsInChildren<Collider>(false))
            {
                if (c == null || !c.enabled || c.isTrigger || Ours(c.transform)
                    || c.GetComponentInParent<Character>() != null
                    || c.GetComponentInParent<Container>() != null
                    || c.GetComponentInParent<Chair>() != null
                    || c.GetComponentInParent<Ladder>() != null
                    || Under(c.transform, Ship.m_mastObject)
                    || c.name.IndexOf("mast", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    continue;
                }
                _hullColliders.Add(c);
            }
        }

        /// <summary>
        /// The hull's own box, leaving out the mast, the sail and our parts. It replaces the
        /// length, beam, ends and top only when it is a sane size for a ship.
        /// </summary>
        void MeasureHullBox()
        {
            if (!ShipBook.HullBox(transform, Ship.m_mastObject, Ship.m_sailObject, Ours, out Bounds bounds) ||
                bounds.size.x * bounds.size.z <= 4f)
            {
                return;
            }

            if (bounds.size.z > 3f && bounds.size.x > 1f && bounds.size.z < 60f)
            {
                HullLength = bounds.size.z;
                HullBeam = Mathf.Min(bounds.size.x, bounds.size.z * 0.4f);
                HullFront = bounds.max.z;
                HullBack = bounds.min.z;
                HullTop = bounds.max.y;
            }
        }

        static bool Under(Transform t, GameObject top)
        {
            if (top == null)
            {
                return false;
            }
            while (t != null)
            {
                if (t == top.transform)
                {
                    return true;
                }
                t = t.parent;
            }
            return false;
        }

        bool Ours(Transform t)
        {
            while (t != null && t != transform)
            {
                if (t.name.StartsWith("MP_", StringComparison.Ordinal))
                {
                    return true;
                }
                t = t.parent;
            }
            return false;
        }

        /// <summary>
        /// Where the top of the hull is at one point of the deck, in the ship's own
        /// space, found by dropping straight down from above the hull's top. With no
        /// hull colliders to ask, or no hit near the deck, this is the deck height.
        /// </summary>
        internal float FloorAt(float x, float z)
        {
            float deck = DeckY;
            if (_hullColliders.Count == 0)
            {
                return deck;
            }

            Vector3 start = transform.TransformPoint(new Vector3(x, HullTop + 1f, z));
            Vector3 down = -transform.up;
            float length = (HullTop + 1f) - (deck - 1.5f);
            float floor = float.MinValue;
            foreach (Collider c in _hullColliders)
            {
                if (c == null || !c.enabled)
                {
                    continue;
                }
                if (c.Raycast(new Ray(start, down), out RaycastHit hit, length))
                {
                    float y = transform.InverseTransformPoint(hit.point).y;
                    // Only the part of the hull near the deck: a little above it, and
                    // not far under it.
                    if (y > floor && y < deck + 1.4f && y > deck - 0.8f)
                    {
                        floor = y;
                    }
                }
            }
            return floor > float.MinValue ? floor : deck;
        }

        /// <summary>
        /// How far the deck runs off the centre line at one place along the hull.
        /// </summary>
        internal float HalfWidthAt(float z)
        {
            return HalfWidthAt(z, DeckY + 0.6f);
        }

        internal float HalfWidthAt(float z, float height)
        {
            // The estimate: full beam amidships, shrinking to nothing at the two ends.
            float t = Mathf.Clamp(
                (z - (HullFront + HullBack) * 0.5f) / Mathf.Max(0.5f, (HullFront - HullBack) * 0.5f),
                -1f, 1f);
            float fallback = HullBeam * 0.5f
                * Mathf.Pow(Mathf.Max(0f, 1f - t * t), 0.6f);
            if (_hullColliders.Count == 0)
            {
                return fallback;
            }

            // Inward from each side at the given height: the narrower side wins. No hit
            // on either side means the ray missed the hull, and the estimate stands.
            float narrower = 0f;
            for (int side = -1; side <= 1; side += 2)
            {
                Vector3 start = transform.TransformPoint(
                    new Vector3(side * (HullBeam + 1f), height, z));
                Vector3 dir = transform.TransformDirection(new Vector3(-side, 0f, 0f));
                float best = float.MaxValue;
                foreach (Collider c in _hullColliders)
                {
                    if (c != null && c.enabled &&
                        c.Raycast(new Ray(start, dir), out RaycastHit hit, HullBeam + 1f))
                    {
                        if (hit.distance < best)
                        {
                            best = hit.distance;
                        }
                    }
                }
                if (best == float.MaxValue)
                {
                    return fallback;
                }
                float across = HullBeam + 1f - best;
                narrower = side == -1 ? across : Mathf.Min(narrower, across);
            }

            // A measured width too small to trust falls back to the estimate, and one
            // is never taken past the estimate by more than half a metre.
            return narrower <= 0.5f ? fallback : Mathf.Min(narrower, fallback + 0.5f);
        }

        void Update()
        {
            if (View == null || !View.IsValid() || Time.time < _nextLook)
            {
                return;
            }
            _nextLook = Time.time + 1f;

            try { Refresh(false); WaterWarning(); }
            catch (Exception e)
            {
                _nextLook = Time.time + 30f;
                // Logged once for the whole mod rather than once a second per ship.
                if (!_toldBroke)
                {
                    _toldBroke = true;
                    Plugin.Log.LogWarning(
                        "The Shipyard could not update a ship's fit, so it sails as the game made it for now. "
                        + e.Message);
                }
            }
        }

        static bool _toldBroke;

        internal static bool Built(ZDO zdo) =>
            zdo != null && !string.IsNullOrEmpty(zdo.GetString("MP_sy_fit", ""));

        internal static int FitBits(ZDO zdo)
        {
            if (zdo == null || !Shipyard.ReadFit(zdo.GetString("MP_sy_fit", ""), out Shipyard.Hull hull, out int[] choice,
                out bool _))
            {
                return 0;
            }
            int bits = 0;
            for (int i = 0; i < hull.Slots.Length; i++)
            {
                Shipyard.Part part = Shipyard.PartOf(hull, i, choice[i]);
                if (part.Bit >= 0 && Shipyard.Units(hull, i, choice[i]) > 0)
                {
                    bits |= 1 << part.Bit;
                }
            }
            return bits;
        }

        /// <summary>Whether a part number from 7 to 12 belongs to the Shipyard on a
        /// ship that carries a fit.</summary>
        internal static bool YardPart(ZDO zdo, int part) =>
            part >= 7 && part <= 12 && Built(zdo);

        /// <summary>Whether any of the bow mounts (kinds 4, 5 and 7) is fitted on the
        /// centre line.</summary>
        internal static bool BowTaken(Ship ship) =>
            Mounts(ship, 4, 0) + Mounts(ship, 5, 0) +
            Mounts(ship, 7, 0) > 0;

        /// <summary>
        /// Re-reads the fit off the ZDO and lets the ship answer the kit: speed and
        /// handling, health, the build cost topped up by what was paid, cargo rows
        /// and seats. Does nothing while the ZDO and the switches have not changed,
        /// so it is cheap to run every second.
        /// </summary>
        internal void Refresh(bool force)
        {
            ZDO zdo = View.GetZDO();
            bool on = Shipyard.On;
            bool combat = ShipCombat.On;
            if (!force && zdo.DataRevision == _seen && on == _seenOn && combat == _seenCombat)
            {
                return;
            }
            _seen = zdo.DataRevision;
            _seenOn = on;
            _seenCombat = combat;

            // Not fitted means the game treats this as the original ship everywhere:
            // the yard only acts on a fit that still matches the hull it shipped with.
            Fitted = false;
            Shipyard.Hull fit = null;
            int[] choice = null;
            bool plank = false;
            if (Hull != null && Shipyard.ReadFit(zdo.GetString("MP_sy_fit", ""), out fit, out choice,
                out plank) && fit.ShipPrefab == Hull.ShipPrefab)
            {
                Hull = fit;
                Fitted = true;
            }
            Choice = choice;

            float health = 1f;
            if (Fitted && on)
            {
                Shipyard.Stats stats = Shipyard.Measure(Hull, choice);
                PushFactor = stats.Speed * stats.Speed;
                TurnFactor = stats.Turn;
                RowFactor = 1f + 0.12f * stats.Seats;
                Guard = stats.Guard;
                health = stats.Health;
            }
            else
            {
                PushFactor = 1f;
                TurnFactor = 1f;
                RowFactor = 1f;
                Guard = 0f;
            }

            ApplyHealth(health);
            ApplyRecipe(zdo, plank);
            // Rows and seats are added only while the fit is on.
            if (Fitted && on)
            {
                ApplyRows(choice);
                ApplySeats(Shipyard.Measure(Hull, choice).Seats);
            }
            Dress(Fitted && on, (zdo.GetInt("MP_lsu_flags", 0) & FlagPlank) != 0 && combat);
        }

        void ApplyHealth(float factor)
        {
            if (_wear == null)
            {
                return;
            }

            // The first look scales the live health but leaves the saved value alone.
            bool first = !_healthSeen;
            _healthSeen = true;
            if (Mathf.Approximately(factor, _healthApplied))
            {
                return;
            }

            float delta = factor / _healthApplied;
            _healthApplied = factor;
            _wear.m_health *= delta;

            if (!first && View.IsOwner())
            {
                // The saved health moves with the ceiling, so a kit is never
                // read as damage and the ship is never reset to whole either.
                ZDO zdo = View.GetZDO();
                float current = zdo.GetFloat(ZDOVars.s_health, -1f);
                if (current > 0f)
                {
                    zdo.Set(ZDOVars.s_health, Mathf.Min(current * delta, _wear.m_health));
                }
            }
        }

        void ApplyRecipe(ZDO zdo, bool vanilla)
        {
            if (_piece == null)
            {
                return;
            }

            if (!Fitted || ObjectDB.instance == null)
            {
                _piece.m_resources = _ownRecipe;
                return;
            }

            var needs = new List<Piece.Requirement>();
            // When the fit says so, the recipe holds both the normal hull and what
            // the fit adds.
            if (vanilla && _ownRecipe != null)
            {
                needs.AddRange(_ownRecipe);
            }
            var paid = new Dictionary<string, int>();
            foreach (KeyValuePair<string, int> kept in ShipKit.ReadPaid(zdo.GetString("MP_sy_paid", "")))
            {
                paid.TryGetValue(kept.Key, out int had);
                paid[kept.Key] = had + kept.Value;
            }
            foreach (KeyValuePair<string, int> kept in paid)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(kept.Key);
                ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (item != null)
                {
                    needs.Add(new Piece.Requirement { m_resItem = item, m_amount = kept.Value, m_recover = true });
                }
            }
            _piece.m_resources = needs.ToArray();
        }

        void ApplyRows(int[] choice)
        {
            // A hull whose rows come with the kit gets none without a chest part,
            // unless it has extra rows of its own.
            if (_hold == null || Hull == null || (Hull.KitRows && !HasChest(choice) && Hull.ExtraRows <= 0))
            {
                return;
            }

            int want = Hull.ExtraRows;
            for (int i = 0; i < Hull.Slots.Length; i++)
            {
                Shipyard.Part part = Shipyard.PartOf(Hull, i, choice[i]);
                if (!Hull.KitRows || part.Bit == 10)
                {
                    want += part.Rows;
                }
            }
            if (want <= _rowsApplied)
            {
                return;
            }

            // Added to whatever the prefab saved, and grown rather than swapped: a
            // container asks for its inventory's own height on interaction, so the
            // two have to move together. The hold is capped at twenty rows.
            int grow = want - _rowsApplied;
            _rowsApplied = want;

            _hold.m_height = Mathf.Clamp(_hold.m_height + grow, 1, 20);
            Inventory inventory = _hold.GetInventory();
            if (inventory != null && InventoryHeight != null)
            {
                InventoryHeight(inventory) = _hold.m_height;
            }
        }

        bool HasChest(int[] choice)
        {
            for (int i = 0; i < Hull.Slots.Length; i++)
            {
                if (Shipyard.PartOf(Hull, i, choice[i]).Bit == 10)
                {
                    return true;
                }
            }
            return false;
        }

        void ApplySeats(int seats)
        {
            if (_seats.Count >= seats)
            {
                return;
            }

            // Copies of the prefab's own ship chair, alternating sides and stepping
            // aft in pairs, without their network views.
            Chair original = null;
            foreach (Chair chair in GetComponentsInChildren<Chair>(true))
            {
                if (chair.m_inShip && !_seats.Contains(chair.gameObject))
                {
                    original = chair;
                    break;
                }
            }
            if (original == null)
            {
                return;
            }

            Vector3 seatSpot = transform.InverseTransformPoint(original.transform.position);
            for (int i = _seats.Count; i < seats; i++)
            {
                int side = i % 2 == 0 ? -1 : 1;
                float z = HullCentre + HullLength * (0.18f - 0.12f * (i / 2));
                GameObject clone = Instantiate(original.gameObject, transform, false);
                foreach (ZNetView nv in clone.GetComponentsInChildren<ZNetView>(true))
                {
                    DestroyImmediate(nv);
                }
                clone.name = "MP_ShipyardSeat";
                clone.transform.localPosition =
                    new Vector3(side * HullBeam * 0.28f, seatSpot.y, z);
                clone.transform.localRotation = Quaternion.Euler(0f, side * -90f, 0f);
                _seats.Add(clone);
            }
        }

        /// <summary>
        /// The cloth, the paint, and the kit itself: every part the fit asks for,
        /// with handles on its mounts. The gangplank hangs off the working side
        /// when it is laid.
        /// </summary>
        void Dress(bool fitted, bool plank)
        {
            ShipBook.DressCloth(Ship, ref _cloth);

            ShipyardLooks.PaintHull(this, fitted && Hull != null && Choice != null, ref _paint, ref _painted);

            bool wanted = fitted && Hull != null && Choice != null;
            if (_kit != null && (!wanted || _kit.name != KitName()))
            {
                Destroy(_kit);
                _kit = null;
            }
            if (wanted && _kit == null)
            {
                _kit = new GameObject(KitName());
                _kit.transform.SetParent(transform, false);
                Rigidbody gate = _kit.AddComponent<Rigidbody>();
                gate.isKinematic = true;
                gate.useGravity = false;

                ShipyardFrame.Mounts(_kit.transform, this);

                // The model of the fitted parts, built under the kit.
                ShipyardLooks.Build(_kit.transform, this, _seats);

                AddMountHandles();
                TellMounts();
            }

            if (_plank != null && !plank)
            {
                Destroy(_plank);
                _plank = null;
            }
            if (plank && _plank == null)
            {
                BuildPlank();
            }
        }

        /// <summary>
        /// Logs where the hull was measured and where every mount of the fit stands.
        /// </summary>
        void TellMounts()
        {
            // Wrapped so a logging exception can never abort the Dress that builds the
            // plank and mounts.
            try
            {
                var line = new StringBuilder();
                line.Append("Shipyard mounts on ").Append(Hull.Key)
                    .Append(" (").Append(Utils.GetPrefabName(gameObject)).Append("): hull front ")
                    .Append(F(HullFront)).Append(" back ").Append(F(HullBack)).Append(" centre ")
                    .Append(F(HullCentre)).Append(" length ").Append(F(HullLength)).Append(" beam ")
                    .Append(F(HullBeam)).Append(" deck ").Append(F(DeckY)).Append(" top ")
                    .Append(F(HullTop)).Append(", ship scale ").Append(V(transform.lossyScale))
                    .Append(", parts under ")
                    .Append(_kit.name.Substring(0, Mathf.Min(_kit.name.Length, 20))).Append(" at ")
                    .Append(V(_kit.transform.localPosition)).Append(" scale ")
                    .Append(V(_kit.transform.localScale)).Append(", hull colliders ")
                    .Append(_hullColliders.Count);
                for (int i = 0; i < Hull.Slots.Length; i++)
                {
                    Shipyard.Part part = Shipyard.PartOf(Hull, i, Choice[i]);
                    if (part.Mount != 0)
                    {
                        Vector3 foot = MountFoot(i);
                        line.Append("; ").Append(part.Key).Append(" local ").Append(V(foot))
                            .Append(" world ").Append(V(transform.TransformPoint(foot)));
                    }
                }
                line.Append("; ship at ").Append(V(transform.position)).Append(" facing ")
                    .Append(V(transform.forward));
                Plugin.Log.LogInfo(line.ToString());
            }
            catch (Exception e)
            {
                Plugin.Log.LogInfo("Shipyard could not write the mount line. " + e.Message);
            }
        }

        static string F(float value) => value.ToString("0.00", CultureInfo.InvariantCulture);

        static string V(Vector3 value) => "(" + F(value.x) + ", " + F(value.y) + ", " + F(value.z) + ")";

        string KitName() => "MP_ShipyardKit_" + (Hull != null ? Hull.Key : "") + "_" +
                            (Choice != null ? string.Join(".", Array.ConvertAll(Choice, c => c.ToString())) : "");

        /// <summary>
        /// The mounts' own handles, placed at the same spots the mounts are measured
        /// at, so the kit and its handles never disagree.
        /// </summary>
        void AddMountHandles()
        {
            int layer = LayerMask.NameToLayer("piece_nonsolid");
            for (int i = 0; i < Hull.Slots.Length; i++)
            {
                Shipyard.Slot slot = Hull.Slots[i];
                Shipyard.Part part = Shipyard.PartOf(Hull, i, Choice[i]);
                if (part.Mount == 0)
                {
                    continue;
                }

                int side = slot.Kind == Shipyard.Kind.Side ? slot.Side : 0;
                Vector3 spot = MountLocal(i);

                if (part.Mount != 1 && part.Mount != 7 && part.Mount != 6)
                {
                    var mount = new GameObject("MP_ShipMount") { layer = layer };
                    mount.transform.SetParent(_kit.transform, false);
                    mount.transform.localPosition = spot;
                    mount.AddComponent<BoxCollider>().size = new Vector3(0.9f, 1.2f, 0.9f);
                    ShipMount at = mount.AddComponent<ShipMount>();
                    at.Owner = this;
                    at.Kind = part.Mount;
                    at.Side = side;
                    at.Slot = i;
                }
            }
            IgnoreHull(_kit);
        }

        /// <summary>
        /// Keeps the ship's own solid colliders from colliding with the colliders of
        /// an added part.
        /// </summary>
        void IgnoreHull(GameObject ours)
        {
            var hull = new List<Collider>();
            foreach (Collider c in GetComponentsInChildren<Collider>())
            {
                if (c != null && c.enabled && !c.isTrigger && !c.transform.IsChildOf(ours.transform))
                {
                    hull.Add(c);
                }
            }

            foreach (Collider c in ours.GetComponentsInChildren<Collider>())
            {
                if (c == null || c.isTrigger)
                {
                    continue;
                }

                foreach (Collider other in hull)
                {
                    Physics.IgnoreCollision(c, other, true);
                }
            }
        }

        /// <summary>
        /// The gangplank: a kinematic board laid off the working side, with a box
        /// collider to walk on and a floor model along it.
        /// </summary>
        void BuildPlank()
        {
            int side = PlankSide();
            _plank = new GameObject("MP_Gangplank");
            _plank.layer = LayerMask.NameToLayer("piece");
            _plank.transform.SetParent(transform, false);
            _plank.transform.localPosition =
                new Vector3(side * (HullBeam * 0.5f + 2.2f), DeckY + 0.35f, HullCentre + HullLength * 0.05f);
            Rigidbody body = _plank.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.useGravity = false;

            BoxCollider hit = _plank.AddComponent<BoxCollider>();
            hit.size = new Vector3(5f, 0.12f, 1f);

            ShipyardFrame.Lay("floor", _plank.transform,
                new Vector3(-2.5f, 0f, 0f), new Vector3(2.5f, 0f, 0f), Vector3.forward, 1f, 0.1f);

            IgnoreHull(_plank);
        }

        /// <summary>Which side the plank hangs on: the side of the first side slot fitted
        /// with a mount of kind 3, or side 1 when there is none.</summary>
        internal int PlankSide()
        {
            if (Hull == null || Choice == null)
            {
                return 1;
            }

            for (int i = 0; i < Hull.Slots.Length; i++)
            {
                if (Hull.Slots[i].Kind == Shipyard.Kind.Side &&
                    Shipyard.PartOf(Hull, i, Choice[i]).Mount == 3)
                {
                    return Hull.Slots[i].Side;
                }
            }
            return 1;
        }

        /// <summary>Warns the local player aboard when the hull falls under 30% health,
        /// and again only after it has climbed back over half.</summary>
        void WaterWarning()
        {
            if (!ShipCombat.On || _wear == null)
            {
                return;
            }

            Player local = Player.m_localPlayer;
            if (local == null || !Ship.IsPlayerInBoat(local))
            {
                _toldWater = false;
                return;
            }

            float health = _wear.GetHealthPercentage();
            if (health < 0.3f && !_toldWater)
            {
                _toldWater = true;
                local.Message(
                    MessageHud.MessageType.Center,
                    Loc.T("seafight_taking_water"));
            }
            else if (health > 0.5f)
            {
                _toldWater = false;
            }
        }

        void OnRpc(long sender, ZPackage pkg)
        {
            int op = pkg.ReadInt();
            int arg = pkg.ReadInt();
            pkg.ReadInt();         // unused
            string data = pkg.ReadString();
            string token = pkg.ReadString();
            pkg.ReadLong();

            // A refit request is handed on before the owner check.
            if (op == 7)
            {
                Shipyard.ShipRefit(this, sender, data, token);
                return;
            }

            if (!View.IsOwner() || !ShipCombat.On)
            {
                return;
            }
            ZDO zdo = View.GetZDO();

            if (op == OpPlank)
            {
                int flags = zdo.GetInt("MP_lsu_flags", 0);
                zdo.Set("MP_lsu_flags", arg == 1 ? flags | FlagPlank : flags & ~FlagPlank);
            }
            else if (op == OpPatch && _wear != null)
            {
                float health = zdo.GetFloat(ZDOVars.s_health, _wear.m_health);
                float restored = Mathf.Min(_wear.m_health, health + _wear.m_health * 0.25f);
                zdo.Set(ZDOVars.s_health, restored);
                View.InvokeRPC(ZNetView.Everybody, "RPC_HealthChanged", restored);
                ShipPlanks.MendWeakest(this, 20);
            }
        }

        // Asks the ship to be pulled toward a target object, or toward a point when
        // there is none, for a while; the owner of the ship applies the pull.
        internal static void AskPull(Ship ship, ZDOID target, Vector3 point,
            float seconds, float stop, float strength)
        {
            ZNetView view = ship != null ? ship.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid())
            {
                return;
            }
            var pkg = new ZPackage();
            pkg.Write(target);
            pkg.Write(point);
            pkg.Write(seconds);
            pkg.Write(stop);
            pkg.Write(strength);
            view.InvokeRPC(PullRpc, pkg);
        }

        ZDOID _pullTarget = ZDOID.None;
        float _pullUntil;
        Vector3 _pullPoint;
        float _pullStop;
        float _pullStrength;

        void OnPull(ZPackage pkg)
        {
            _pullTarget = pkg.ReadZDOID();
            _pullPoint = pkg.ReadVector3();
            _pullUntil = Time.time + Mathf.Clamp(pkg.ReadSingle(), 0f, 60f);
            _pullStop = pkg.ReadSingle();
            _pullStrength = Mathf.Clamp(pkg.ReadSingle(), 0f, 3f);
        }

        void FixedUpdate()
        {
            if (Time.time >= _pullUntil || View == null || !View.IsValid() || !View.IsOwner() || _body == null)
            {
                return;
            }

            // A target that is gone ends the pull; one still there is followed.
            Vector3 point = _pullPoint;
            if (!_pullTarget.IsNone() && ZNetScene.instance != null)
            {
                GameObject near = ZNetScene.instance.FindInstance(_pullTarget);
                if (near == null)
                {
                    _pullUntil = 0f;
                    return;
                }
                point = near.transform.position;
            }

            Vector3 to = point - transform.position;
            to.y = 0f;
            float gap = to.magnitude;
            if (gap <= _pullStop || gap < 0.01f)
            {
                // Within the stopping distance the push falls away and the ship's
                // sideways drift is damped.
                Vector3 drifting = _body.linearVelocity;
                _body.linearVelocity = new Vector3(drifting.x * 0.9f, drifting.y, drifting.z * 0.9f);
                return;
            }

            // Full strength until six metres from the stop, then easing to nothing, so
            // the pull does not end in a jerk.
            float ease = Mathf.Clamp01((gap - _pullStop) / 6f);
            float force = ease * _pullStrength * 1.5f;
            _body.AddForce(to / gap * force, ForceMode.Acceleration);
        }

        internal static float Push(Ship ship) =>
            ship != null && ship.TryGetComponent(out ShipyardShip fit) ? fit.PushFactor : 1f;

        internal static float Turn(Ship ship) =>
            ship != null && ship.TryGetComponent(out ShipyardShip fit) ? fit.TurnFactor : 1f;

        internal static float Rowing(Ship ship) =>
            ship != null && ship.TryGetComponent(out ShipyardShip fit) ? fit.RowFactor : 1f;

        /// <summary>How much a ship's fit guards it.</summary>
        internal static float GuardOf(WearNTear wear)
        {
            return wear != null && Shipyard.On && wear.TryGetComponent(out ShipyardShip fit) ? fit.Guard : 0f;
        }

        internal static int Mounts(Ship ship, int mount, int side)
        {
            if (ship == null || !Shipyard.On || !ship.TryGetComponent(out ShipyardShip fit) || !fit.Fitted ||
                fit.Choice == null)
            {
                return 0;
            }

            int count = 0;
            for (int i = 0; i < fit.Hull.Slots.Length; i++)
            {
                Shipyard.Slot slot = fit.Hull.Slots[i];
                int s = slot.Kind == Shipyard.Kind.Side ? slot.Side : 0;
                if (Shipyard.PartOf(fit.Hull, i, fit.Choice[i]).Mount == mount && s == side)
                {
                    count++;
                }
            }
            return count;
        }

        bool _toldWater;

        string _painted = "";

        static readonly float[] ClearSteps = { 0f, 1f, -1f, 2f, -2f, 3f, -3f, 4f, -4f };
    }
}
