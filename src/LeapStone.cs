/*
 * Adds a buildable stone, cloned from a vanilla floor piece, that throws the local player upward
 * to one of three heights when they stand on its top, and throws carts this machine owns as well.
 * Register must run once, after the vanilla prefab exists. The height is stored on the stone's
 * shared object, and using the stone steps it through an RPC that only the owner writes. Standing
 * launches share one static cooldown across all stones. LeapGlide then keeps the fall from
 * building up until the player lands, and a Harmony postfix refuses the piece's requirements until
 * the boss key is set.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>Pure maths for the stone, kept out of Unity so a test can reach it.</summary>
    internal static class LeapStoneMath
    {
        /// <summary>
        /// The three heights the stone can take; Clamp and Next spell out the same values in their
        /// own code.
        /// </summary>
        internal static readonly int[] Heights = { 4, 8, 12 };

        /// <summary>
        /// Horizontal speed, in metres per second, that Push adds along the stone's forward.
        /// </summary>
        internal const float Forward = 2f;
        internal const float Rest = 2f;

        /// <summary>
        /// Snaps any value onto 4, 8 or 12: 4 or less gives 4, 5 to 8 give 8, and 9 or more give
        /// 12, so 6 becomes 8 and 10 becomes 12.
        /// </summary>
        internal static int Clamp(int h) => h <= 4 ? 4 : h >= 12 ? 12 : (h > 8 ? 12 : 8);

        /// <summary>
        /// Cycles 4 to 8 to 12 and back to 4, clamping first so a stray stored value lands on a
        /// step: 10 clamps to 12, then wraps to 4.
        /// </summary>
        internal static int Next(int h)
        {
            switch (Clamp(h))
            {
                case 8: return 12;
                case 4: return 8;
                default: return 4;
            }
        }

        /// <summary>What launches you off a stone of that height: straight up to it.</summary>
        internal static float Speed(float h, float gravity) => Mathf.Sqrt(2f * Mathf.Abs(gravity) * Mathf.Max(0, h));
    }

    /// <summary>
    /// A stone you jump off, and one you can set the height of by using it.
    /// One prefab cloned from a vanilla piece, registered once with Jotunn.
    /// </summary>
    internal static class LeapStones
    {
        /// <summary>
        /// This is the cloned prefab's name and also what IsStone compares placed pieces against.
        /// </summary>
        internal const string PieceName = "MP_RuneLeapStone";
        private const string From = "stone_floor_2x2";
        // The global key that unlocks building the stone.
        internal const string Gate = "defeated_bonemass";
        /// <summary>
        /// On reads false while this is null, so every launch stays off until the setting is bound.
        /// </summary>
        internal static Synced<bool> Enabled;
        /// <summary>
        /// Registered on each stone's view in Awake and invoked by Ask.
        /// </summary>
        internal const string RpcSet = "MP_LeapStoneSet";
        /// <summary>
        /// Shared-object int key for the height; a stone that never had it written reads as 4.
        /// </summary>
        internal static readonly int HeightKey = "MP_ls_h".GetStableHashCode();
        /// <summary>
        /// Set before either lookup below, so a missing vanilla prefab is not retried on a later
        /// call.
        /// </summary>
        private static bool _registered;

        /// <summary>The same switch as every other leap.</summary>
        internal static bool On => Enabled != null && Enabled.Value;

        internal static void Register()
        {
            if (_registered)
            {
                return;
            }
            _registered = true;
            GameObject basis = PrefabManager.Instance.GetPrefab(From);
            if (basis == null)
            {
                Plugin.Log.LogWarning($"Could not find '{From}', so the leap stone is left out.");
                return;
            }
            // The clone takes PieceName, which IsStone later relies on.
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(PieceName, From);
            if (prefab == null)
            {
                return;
            }
            // Every placed copy of the prefab carries the LeapStone behaviour, because it is added
            // to the prefab itself.
            prefab.AddComponent<LeapStone>();
            // A child point light 0.6 m above the pivot gives a faint blue glow and casts no
            // shadows.
            GameObject glow = new GameObject("leap_glow");
            glow.transform.SetParent(prefab.transform, false);
            glow.transform.localPosition = new Vector3(0f, 0.6f, 0f);
            Light light = glow.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(0.45f, 0.75f, 0.9f);
            light.range = 2.5f;
            light.intensity = 0.35f;
            light.shadows = LightShadows.None;
            CustomPiece piece = new CustomPiece(prefab, false, new PieceConfig
            {
                Name = Loc.Token("leapstone_name"),
                Description = Loc.Token("leapstone_desc"),
                PieceTable = PieceTables.Hammer,
                CraftingStation = "piece_stonecutter",
                Requirements = new[]
                {
                    new RequirementConfig { Item = "Stone", Amount = 12, Recover = true },
                    new RequirementConfig { Item = "Iron", Amount = 2, Recover = true },
                    new RequirementConfig { Item = "SurtlingCore", Amount = 1, Recover = true },
                }
            });
            // The category the piece sits under matters for where the menu looks for it.
            Piece vanilla = basis.GetComponent<Piece>();
            // Copying the vanilla piece's category is skipped when either Piece component is
            // missing.
            if (piece.Piece != null && vanilla != null)
            {
                piece.Piece.m_category = vanilla.m_category;
            }
            Features.TrackGated(piece, () => On);
            if (PieceManager.Instance.AddPiece(piece))
            {
                if (piece.Piece != null)
                {
                    // The buildable flag starts from the switch's value at the moment of
                    // registration.
                    piece.Piece.m_enabled = On;
                }
                Plugin.Log.LogInfo("Registered the leap stone.");
            }
        }

        /// <summary>
        /// Matching is by prefab name, so any instance of the clone counts, and a null piece gives
        /// false.
        /// </summary>
        internal static bool IsStone(Piece piece) =>
            piece != null && Utils.GetPrefabName(piece.gameObject) == PieceName;

        internal static bool Unlocked => BossGates.Beaten(Gate);

        /// <summary>When the local player was last launched off a stone.</summary>
        internal static float LastLaunch = -10f;
        /// <summary>
        /// Counts cart launches made on this machine; it only ever goes up.
        /// </summary>
        internal static int CartLaunches;
    }

    /// <summary>The stone itself: launches whatever stands on it and changes height when used.</summary>
    internal sealed class LeapStone : MonoBehaviour, Hoverable, Interactable
    {
        private ZNetView _view;
        private Piece _piece;

        /// <summary>
        /// Only a stone with a valid view registers the RPC and joins All, so one without a valid
        /// view never launches anything.
        /// </summary>
        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            _piece = GetComponent<Piece>();
            if (_view != null && _view.IsValid())
            {
                _view.Register<int>(LeapStones.RpcSet, RPC_Set);
                All.Add(this);
            }
        }

        /// <summary>
        /// Also runs for stones that were never added, which List.Remove simply ignores.
        /// </summary>
        private void OnDestroy() => All.Remove(this);

        /// <summary>
        /// Falls back to 4 when the view is missing or invalid, and clamps whatever integer is
        /// stored.
        /// </summary>
        internal int Height =>
            _view != null && _view.IsValid() ? LeapStoneMath.Clamp(_view.GetZDO().GetInt(LeapStones.HeightKey, 4)) : 4;

        /// <summary>Asked of the owner, so only one machine ever writes it.</summary>
        internal void Ask(int h)
        {
            if (_view != null && _view.IsValid())
            {
                _view.InvokeRPC(LeapStones.RpcSet, LeapStoneMath.Clamp(h));
            }
        }

        /// <summary>
        /// The sender is ignored, and the value is clamped again because a peer can send any
        /// integer.
        /// </summary>
        private void RPC_Set(long sender, int h)
        {
            if (_view.IsOwner())
            {
                _view.GetZDO().Set(LeapStones.HeightKey, LeapStoneMath.Clamp(h));
            }
        }

        public string GetHoverName() => _piece != null ? Localization.instance.Localize(_piece.m_name) : "";

        /// <summary>
        /// Shows the off notice alone while the feature is off, and otherwise shows the height,
        /// plus the use prompt only when the ward check passes without flashing.
        /// </summary>
        public string GetHoverText()
        {
            string text = GetHoverName();
            if (!LeapStones.On)
            {
                return text + "\n" + Loc.T("leapstone_off");
            }
            text += "\n" + Loc.T("leapstone_height", Height);
            if (PrivateArea.CheckAccess(transform.position, 0f, false, false))
            {
                text += "\n" + Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] ")
                    + Loc.T("leapstone_change");
            }
            return text;
        }

        // Using the stone steps it to the next height.
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Refuses held use, the off state, and any user except the local player.
            if (hold || !LeapStones.On || !(user is Player p) || p != Player.m_localPlayer)
            {
                return false;
            }
            // Unlike the hover check, this one flashes the ward when access is denied.
            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false))
            {
                return false;
            }
            // The message shows the new height computed here, because the write happens later on
            // the owner and Height may still read the old value.
            int next = LeapStoneMath.Next(Height);
            Ask(next);
            p.Message(MessageHud.MessageType.Center, Loc.T("leapstone_height", next));
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
        public float GetHoverOffset() => 0f;

        // The bounds of every solid collider that makes the piece.
        private bool _measured;
        /// <summary>
        /// World-space union of the solid colliders; it is kept after the first measure that finds
        /// any collider.
        /// </summary>
        private Bounds _top;

        /// <summary>
        /// Skips triggers and disabled colliders; when none are found it returns false and measures
        /// again on the next call.
        /// </summary>
        private bool Measure()
        {
            if (_measured)
            {
                return true;
            }
            bool any = false;
            foreach (Collider collider in GetComponentsInChildren<Collider>())
            {
                if (collider == null || collider.isTrigger || !collider.enabled)
                {
                    continue;
                }
                if (!any)
                {
                    _top = collider.bounds;
                    any = true;
                }
                else
                {
                    _top.Encapsulate(collider.bounds);
                }
            }
            _measured = any;
            return any;
        }

        /// <summary>
        /// Uses the pivot's height when there is nothing to measure.
        /// </summary>
        internal float TopY => Measure() ? _top.max.y : transform.position.y;

        /// <summary>
        /// Tests a box inset 0.1 m on x and z, with a height band around the top: with a top at 10,
        /// below 0.4 and above 0.5, y must fall between 9.6 and 10.5.
        /// </summary>
        private bool Over(Vector3 at, float below, float above) =>
            at.x > _top.min.x + 0.1f && at.x < _top.max.x - 0.1f
            && at.z > _top.min.z + 0.1f && at.z < _top.max.z - 0.1f
            && at.y > _top.max.y - below && at.y < _top.max.y + above;

        /// <summary>
        /// Last launch time per cart, keyed by instance ID, so this stone throws a given cart at
        /// most once every 2 s.
        /// </summary>
        private readonly Dictionary<int, float> _cartRest = new Dictionary<int, float>();

        /// <summary>
        /// Vagon's static instance list, read by reflection; the step below treats a null accessor
        /// or list as no carts.
        /// </summary>
        private static readonly AccessTools.FieldRef<System.Collections.Generic.List<Vagon>> Carts =
            SafeAccess.StaticFieldRef<System.Collections.Generic.List<Vagon>>(typeof(Vagon), "m_instances");
        internal static readonly List<LeapStone> All = new List<LeapStone>();

        /// <summary>
        /// Speed gives the upward speed needed to rise h: with gravity -9.81 and h 4, that is
        /// √78.48 ≈ 8.86 m/s up, plus 2 m/s forward.
        /// </summary>
        internal Vector3 Push(float h) =>
            Vector3.up * LeapStoneMath.Speed(h, Physics.gravity.y) + transform.forward * LeapStoneMath.Forward;

        private void FixedUpdate()
        {
            // Does nothing while off, without a valid view, or while no solid collider has been
            // found.
            if (!LeapStones.On || _view == null || !_view.IsValid() || !Measure())
            {
                return;
            }
            Player p = Player.m_localPlayer;
            // The 2 s cooldown reads the static LastLaunch, so a launch from any stone blocks all
            // stones; the feet must sit between 0.4 m below and 0.5 m above the top.
            if (p != null && !p.IsDead() && !p.IsAttached() && !p.IsTeleporting() && p.IsOnGround()
                && Time.time - LeapStones.LastLaunch > 2f && Over(p.transform.position, 0.4f, 0.5f))
            {
                Launch(p);
            }
            // A cart belongs to the machine that rolled it, which need not be the one holding us, so
            // every machine checks and only the owner of the cart acts. The whole vehicle goes.

            List<Vagon> wagons = Carts != null ? Carts() : null;
            if (wagons == null)
            {
                return;
            }
            foreach (Vagon w in wagons)
            {
                if (w == null)
                {
                    continue;
                }
                ZNetView nv = w.GetComponent<ZNetView>();
                Rigidbody rb = w.GetComponent<Rigidbody>();
                // Checks the centre of mass with a taller band (0.6 below, 2 above), and only on
                // carts this machine owns.
                if (nv == null || !nv.IsValid() || !nv.IsOwner() || rb == null || !Over(rb.worldCenterOfMass, 0.6f, 2f))
                {
                    continue;
                }
                int id = w.GetInstanceID();
                if (_cartRest.TryGetValue(id, out float last) && Time.time - last < 2f)
                {
                    continue;
                }
                _cartRest[id] = Time.time;
                Vector3 push = Push(Height);
                foreach (Rigidbody part in w.GetComponentsInChildren<Rigidbody>())
                {
                    part.WakeUp();
                    // Each body's vertical speed is replaced rather than added to: a part falling
                    // at -3 m/s receives push.y + 3, so it ends at push.y, while x and z add on
                    // top of its current motion.
                    part.AddForce(new Vector3(push.x, push.y - part.linearVelocity.y, push.z), ForceMode.VelocityChange);
                }
                LeapStones.CartLaunches++;
                Burst();
            }
        }

        /// <summary>The jump itself, and the record that lets the fall be smaller.</summary>
        internal void Launch(Player p)
        {
            // Set before the jump, so the standing check cannot fire again for 2 s.
            LeapStones.LastLaunch = Time.time;
            p.ForceJump(Push(Height), false);
            (p.GetComponent<LeapGlide>() ?? p.gameObject.AddComponent<LeapGlide>()).Begin();
            Burst();
        }

        /// <summary>
        /// A failure inside the effect is swallowed, so it cannot interrupt a launch.
        /// </summary>
        private void Burst()
        {
            try
            {
                LanternLooks.Burst("fx_DvergerMage_Nova_ring",
                    new Vector3(transform.position.x, TopY + 0.05f, transform.position.z),
                    new Color(0.45f, 0.7f, 0.85f, 0.5f), 0.6f);
            }
            catch (System.Exception)
            {
            }
        }
    }

    /// <summary>
    /// Follows a launch off a stone: notes the highest point reached and keeps the fall from
    /// counting until the player is on the ground, in water, attached or dead again.
    /// </summary>
    internal sealed class LeapGlide : MonoBehaviour
    {
        private Player _player;
        private float _since;
        /// <summary>
        /// Highest height reached since the last Begin.
        /// </summary>
        internal float Apex;
        internal bool Hurt;
        /// <summary>
        /// Becomes true when the glide ends by landing, swimming, attaching or death.
        /// </summary>
        internal bool Landed;

        private static readonly AccessTools.FieldRef<Character, float> AirFrom =
            SafeAccess.FieldRef<Character, float>("m_maxAirAltitude");

        /// <summary>
        /// The component is reused across launches: each Begin restarts the timer, resets the apex
        /// to the current height and re-enables updates.
        /// </summary>
        internal void Begin()
        {
            _player = GetComponent<Player>();
            _since = Time.time;
            Apex = _player != null ? _player.transform.position.y : 0f;
            Landed = false;
            enabled = true;
        }

        private void FixedUpdate()
        {
            if (_player == null)
            {
                enabled = false;
                return;
            }
            float y = _player.transform.position.y;
            if (y > Apex)
            {
                Apex = y;
            }
            if (AirFrom != null)
            {
                // Overwriting the peak-air mark with the current height every step keeps the
                // recorded drop near zero while the glide lasts.
                AirFrom(_player) = y;
            }
            // For the first 0.4 s the landing test is skipped, because the player is still on the
            // ground at take-off.
            if (Time.time - _since <= 0.4f)
            {
                return;
            }
            if (_player.IsOnGround() || _player.IsSwimming() || _player.IsAttached() || _player.IsDead())
            {
                Landed = true;
                enabled = false;
            }
        }
    }

    [HarmonyPatch]
    internal static class LeapStonePatches
    {
        /// <summary>
        /// Only ever turns true into false, and only for the stone, until Unlocked holds.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), typeof(Piece), typeof(Player.RequirementMode))]
        private static void Gate(Piece piece, ref bool __result)
        {
            if (__result && LeapStones.IsStone(piece) && !LeapStones.Unlocked)
            {
                __result = false;
            }
        }
    }
}
