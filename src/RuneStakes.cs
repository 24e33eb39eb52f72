using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    // The Stikill stake, a hitching post. A raft, karve or skiff, or a cart, that comes
    // within reach of one is held to where it was left instead of drifting off.
    //
    // Each stake looks for vessels near it on its own clock and remembers them for a
    // short while. On the physics step, the owner of each remembered vessel drags it back
    // toward where it was left and steadies its turn.
    //
    // The hold is a rope rather than a grip: a vessel carried well past the slip distance
    // is taken as left where it now is rather than snapped back.
    [HarmonyPatch]
    internal static class RuneStakes
    {
        internal static Synced<bool> Enabled;

        // The stake is cloned from the base game's wooden pole, or its log variant.
        private const string From = "wood_pole";
        private const string Spare = "wood_pole_log";

        internal const float StakeHeight = 1.3f;

        private const string Gate = "defeated_gdking";

        private static Piece _piece;
        private static bool _registered;
        private static bool _failed;

        internal static bool On { get { return RuneDevices.On && Enabled != null && Enabled.Value; } }

        // --- catalogue ----------------------------------------------------------

        internal static void Register()
        {
            // Set before any check, so a failed registration is never tried again.
            if (_registered) return;
            _registered = true;

            string from = PrefabManager.Instance.GetPrefab(From) != null ? From : Spare;
            if (PrefabManager.Instance.GetPrefab(from) == null)
            {
                Plugin.Log.LogWarning("Could not find 'wood_pole', so the Stikill stake is left out.");
                return;
            }

            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab("MP_Rune_Stikill", from);
            if (prefab == null || prefab.GetComponent<Piece>() == null) return;

            // Reskinned as the stake, at the stake's height.
            ContraptionLooks.Replace(prefab, "Stikill", StakeHeight);

            Piece piece = prefab.GetComponent<Piece>();
            piece.m_allowedInDungeons = false;
            piece.m_canBeRemoved = true;
            prefab.AddComponent<RuneStake>();

            CustomPiece cp = new CustomPiece(prefab, false, new PieceConfig
            {
                Name = Loc.Token("rune_stake_name"),
                Description = Loc.Token("rune_stake_desc"),
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Misc,
                CraftingStation = CraftingStations.Workbench,
                Requirements = new RequirementConfig[]
                {
                    new RequirementConfig { Item = "FineWood", Amount = 4, Recover = true },
                    new RequirementConfig { Item = "Bronze", Amount = 1, Recover = true },
                    new RequirementConfig { Item = "LeatherScraps", Amount = 2, Recover = true },
                },
            });

            // Tracked under the gate first, so the piece follows the gate as it later changes.
            Features.TrackGated(cp, Open);
            if (PieceManager.Instance.AddPiece(cp))
            {
                _piece = cp.Piece;
                Apply();
                Plugin.Log.LogInfo("Registered the Stikill stake.");
            }
        }

        private static bool Open() { return On && BossGates.Beaten(Gate); }

        internal static void Apply()
        {
            // The stake can only be built while the feature is on and the gate is beaten.
            if (_piece != null) _piece.m_enabled = Open();
        }

        // Whether a vessel is currently held by a stake.
        internal static bool Pinned(GameObject host)
        {
            Pin pin;
            // Any remembered vessel counts while it is fresh, whether or not this client owns and
            // moves it.
            return On && host != null && Pins.TryGetValue(host.GetInstanceID(), out pin)
                && RuneW1Math.Remembered(pin.Seen, Time.time);
        }

        // How many vessels are remembered.
        internal static int Count { get { return Pins.Count; } }

        // The game's list of every cart.
        private static readonly AccessTools.FieldRef<List<Vagon>> Carts =
            SafeAccess.StaticFieldRef<List<Vagon>>(typeof(Vagon), "m_instances");

        internal static readonly List<RuneStake> All = new List<RuneStake>();

        private static readonly Dictionary<int, Pin> Pins = new Dictionary<int, Pin>();
        private static readonly List<int> Gone = new List<int>();
        private static float _lastStep = -1f;

        private sealed class Pin
        {
            public GameObject Host;          // what is held, and what HoverText lands on
            public ZNetView View;            // where ownership is asked
            public Rigidbody Body;           // what is dragged, the hull or the chassis
            public Rigidbody[] Parts;        // the wheels to hush, only a cart has any
            public Ship Ship;                // non-null only for a ship hull
            public Vagon Cart;               // non-null only for a cart
            public Vector3 At;               // where it was left, kept while still
            public float Yaw;                // its heading when left, kept with it
            public bool Set;                 // whether At and Yaw have been read yet

            // When a stake last saw it within reach.
            public float Seen;
        }

        internal static float CartGap(Vagon cart, Vector3 at)
        {
            bool any = false;
            // If no collider qualifies, the area stays a point at the cart's origin.
            Bounds area = new Bounds(cart.transform.position, Vector3.zero);
            foreach (Collider c in cart.GetComponentsInChildren<Collider>())
            {
                if (c == null || c.isTrigger || !c.enabled) continue;
                if (!any) { area = c.bounds; any = true; }
                else area.Encapsulate(c.bounds);
            }
            Vector3 offset = area.ClosestPoint(at) - at;
            // Only the level distance counts, so height differences do not keep a cart out of
            // reach.
            offset.y = 0f;
            return offset.magnitude;
        }

        // Remembers every small ship or cart within reach of a stake standing at this
        // point. Run from each stake's own clock.
        internal static void Scan(Vector3 at)
        {
            if (!On) return;
            float now = Time.time;

            foreach (Ship ship in MooringPost.Ships())
            {
                if (ship == null) continue;
                if (!RuneW1Math.PinsShip(Utils.GetPrefabName(ship.gameObject))) continue;
                if (!RuneW1Math.InReach(MooringPost.Gap(ship, at))) continue;
                Mark(ship.gameObject, ship, null, now);
            }

            List<Vagon> carts = Carts != null ? Carts() : null;
            if (carts == null) return;
            foreach (Vagon cart in carts)
            {
                if (cart == null) continue;

                // A coarse cut first, so a cart on the far side of the world is not
                // paid for a bounds measurement it was never going to use.
                if ((cart.transform.position - at).sqrMagnitude > 20f * 20f) continue;
                if (!RuneW1Math.InReach(CartGap(cart, at))) continue;
                Mark(cart.gameObject, null, cart, now);
            }
        }

        // Remembers a vessel, or refreshes when it was last seen. One without a valid
        // view or a body is skipped.
        private static void Mark(GameObject host, Ship ship, Vagon cart, float now)
        {
            int id = host.GetInstanceID();
            Pin pin;
            // A known vessel only has its time refreshed; a stale entry whose host was destroyed
            // is built again.
            if (Pins.TryGetValue(id, out pin) && pin.Host != null) { pin.Seen = now; return; }

            ZNetView view = host.GetComponent<ZNetView>();
            Rigidbody body = ship != null ? ShipAnchor.Body(ship) : host.GetComponent<Rigidbody>();
            if (view == null || !view.IsValid() || body == null) return;

            Pins[id] = new Pin
            {
                Host = host,
                View = view,
                Body = body,
                Parts = cart != null ? host.GetComponentsInChildren<Rigidbody>() : null,
                Ship = ship,
                Cart = cart,
                Seen = now,
            };
        }

        // Holds every vessel still being remembered, once per physics step, and forgets
        // those gone or no longer seen.
        internal static void Step()
        {
            // Every stake calls this from its own FixedUpdate; only the first in a
            // physics step does the work.
            if (Time.fixedTime == _lastStep) return;
            _lastStep = Time.fixedTime;

            // Switching off forgets every held vessel at once, so turning it back on starts with a
            // fresh set point.
            if (!On) { if (Pins.Count > 0) Pins.Clear(); return; }

            try
            {
                float now = Time.time;
                // Removals are gathered and applied after the loop, since a dictionary cannot
                // change while it is being walked.
                Gone.Clear();
                foreach (KeyValuePair<int, Pin> pair in Pins)
                {
                    Pin pin = pair.Value;
                    if (pin.Host == null || pin.View == null || !pin.View.IsValid() || pin.Body == null
                        || !RuneW1Math.Remembered(pin.Seen, now)) { Gone.Add(pair.Key); continue; }
                    Hold(pin);
                }
                foreach (int id in Gone) Pins.Remove(id);
            }
            catch (Exception e)
            {
                // Only the first failure is logged, so an error repeating every physics step does
                // not flood the log.
                if (!_failed)
                {
                    _failed = true;
                    Plugin.Log.LogError("The Stikill stake tripped up. The game carries on, and this is only logged once. " + e);
                }
            }
        }

        // A ship's sail is stopped first so it does not pull against the hold. A cart
        // keeps no heading, so its spin and its wheels' are only hushed.
        private static void Hold(Pin pin)
        {
            if (pin.Ship != null) ShipAnchor.StopSail(pin.Ship);

            // Only the owner moves the body; elsewhere the set point is forgotten. A cart
            // still attached is left to whatever pulls it.
            if (!pin.View.IsOwner() || (pin.Cart != null && pin.Cart.IsAttached()))
            {
                // Clearing Set means a new owner, or a cart once unhitched, takes its own current
                // spot as where it was left.
                pin.Set = false;
                return;
            }

            Transform at = pin.Host.transform;
            Vector3 now = at.position;
            // The first held step takes the current place and heading as the ones to hold to.
            if (!pin.Set) { pin.Set = true; pin.At = now; pin.Yaw = at.eulerAngles.y; }

            Vector3 gap = pin.At - now;
            gap.y = 0f;

            // A vessel carried well past the slip distance is taken as left where it now
            // is, rather than snapped back.
            if (RuneW1Math.Slipped(gap.x, gap.z)) { pin.At = now; pin.Yaw = at.eulerAngles.y; gap = Vector3.zero; }

            ShipAnchor.Drag(pin.Body, gap, RuneW1Math.StakePull, RuneW1Math.StakeMostPull, RuneW1Math.StakeGrip);

            Vector3 spin = pin.Body.angularVelocity;
            if (pin.Ship != null)
            {
                float error = MooringMath.Turn(at.eulerAngles.y, pin.Yaw);
                // A ship's turn is eased back toward the heading it was left at, while a cart's
                // spin is only damped.
                spin.y = MooringMath.Ease(spin.y, MooringMath.Spin(error, 1f, 0.4f), 0.6f);
                pin.Body.angularVelocity = spin;
            }
            else
            {
                spin.y = RuneW1Math.Hush(spin.y);
                pin.Body.angularVelocity = spin;
                if (pin.Parts == null) return;
                foreach (Rigidbody part in pin.Parts)
                    if (part != null && part != pin.Body) part.angularVelocity *= 1f - RuneW1Math.StakeGrip;
            }
        }

        // --- piece behaviour ------------------------------------------------------

        private static string Line(GameObject host)
        {
            return Pinned(host) ? "\n" + Loc.T("rune_stake_holding") : "";
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ShipControlls), "GetHoverText")]
        private static void HoverShip(ShipControlls __instance, ref string __result)
        {
            if (!On || __instance == null || __instance.m_ship == null || string.IsNullOrEmpty(__result)) return;
            __result += Line(__instance.m_ship.gameObject);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Vagon), "GetHoverText")]
        private static void HoverCart(Vagon __instance, ref string __result)
        {
            if (!On || __instance == null || string.IsNullOrEmpty(__result)) return;
            __result += Line(__instance.gameObject);
        }
    }

    // --- the stake piece --------------------------------------------------------

    // The stake piece. It looks for vessels near it on its own clock and drives the
    // shared hold on the physics step.
    internal sealed class RuneStake : MonoBehaviour, Hoverable
    {
        private const float ScanEvery = 0.5f;

        private ZNetView _view;
        private Piece _piece;
        private float _next;

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            _piece = GetComponent<Piece>();
            // A random first delay spreads stakes placed together so they do not all scan on the
            // same frame.
            _next = Time.time + UnityEngine.Random.Range(0f, ScanEvery);
            RuneStakes.All.Add(this);
        }

        private void OnDestroy() { RuneStakes.All.Remove(this); }

        /// <summary>
        /// The check on this covers a destroyed component still reached through a stale reference.
        /// </summary>
        internal bool Standing { get { return this != null && _view != null && _view.IsValid(); } }

        // A stake notices a vessel pulling near on its own clock.
        private void Update()
        {
            if (Time.time < _next || !Standing) return;
            _next = Time.time + ScanEvery;
            RuneStakes.Scan(transform.position);
        }

        // Held on the physics step the vessel's own forces settle at, not on Update.
        private void FixedUpdate()
        {
            // Only stakes that are standing drive the shared step, so one stake standing is enough
            // to hold every remembered vessel.
            if (Standing) RuneStakes.Step();
        }

        public string GetHoverName()
        {
            return _piece != null ? Localization.instance.Localize(_piece.m_name) : Loc.T("rune_stake_name");
        }

        public string GetHoverText()
        {
            string name = GetHoverName();
            if (!RuneStakes.On) return name + "\n" + Loc.T("rune_stake_off_server");
            return name + "\n" + Loc.T("rune_stake_hint", Mathf.RoundToInt(RuneW1Math.StakeReach));
        }

        public float GetHoverOffset() { return 0f; }
    }
}
