/*
 * Turns a cloned stone floor into a launch pad that throws the local player, and any cart this
 * client owns, straight up to one of three heights. The chosen height lives on the piece's ZDO:
 * interacting asks for the next step by RPC, and only the owner writes it. Each physics step a
 * stone checks whether the player or a cart stands on its measured top face and sets their
 * velocity. A player launch also starts a LeapGlide, which pins the character's highest air
 * altitude to its current one until it lands. LeapStones registers the piece once, and a Harmony
 * postfix withholds its requirements until the boss gate is beaten.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    // The heights a stone sends you.
    internal static class LeapStoneMath
    {
        /// <summary>
        /// Horizontal speed added along the stone's facing on every throw.
        /// </summary>
        internal const float Forward = 2f;
        internal const float Rest = 2f;
        /// <summary>
        /// Must stay in ascending order: Clamp reads indices 0 to 2 as lowest, middle and highest.
        /// </summary>
        internal static readonly int[] Heights = { 4, 8, 12 };

        /// <summary>
        /// Snaps any value to an allowed height, rounding up between steps: 5 gives 8, 9 gives 12,
        /// 8 stays 8, and anything below 4 or above 12 lands on the nearest end.
        /// </summary>
        internal static int Clamp(int h)
        {
            if (h <= Heights[0]) return Heights[0];
            if (h >= Heights[2]) return Heights[2];
            return h > Heights[1] ? Heights[2] : Heights[1];
        }

        /// <summary>
        /// Cycles 4, 8, 12 and back to 4. Clamp runs first, so an out-of-range stored value still
        /// falls on a step. The case labels repeat the Heights values and must change with them.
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

        /// <summary>
        /// The launch speed that just reaches height h against gravity, from v = sqrt(2|g|h). With
        /// g = -9.81 and h = 4 it is sqrt(78.48), about 8.86 m/s. A negative height gives 0.
        /// </summary>
        internal static float Speed(float h, float gravity) =>
            Mathf.Sqrt(2f * Mathf.Abs(gravity) * Mathf.Max(0f, h));
    }

    // A piece stone that throws whatever steps onto it, a cart included.
    internal sealed class LeapStone : MonoBehaviour, Hoverable, Interactable
    {
        // Every live stone.
        internal static readonly List<LeapStone> All = new List<LeapStone>();

        // The cart's instance list.
        private static readonly HarmonyLib.AccessTools.FieldRef<List<Vagon>>
            Carts = SafeAccess.StaticFieldRef<List<Vagon>>(
                typeof(Vagon), "m_instances");

        private ZNetView _view;
        private Piece _piece;
        /// <summary>
        /// Union of the solid colliders' world bounds; meaningful only once _measured is true.
        /// </summary>
        private Bounds _top;
        private bool _measured;

        // When each cart was last thrown, so a wagon is thrown once on the stone.
        private readonly Dictionary<int, float> _cartRest =
            new Dictionary<int, float>();

        /// <summary>
        /// A stone without a valid network view neither handles the height RPC nor joins All.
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
        /// Runs for every stone, listed or not; removing an absent entry changes nothing.
        /// </summary>
        private void OnDestroy() { All.Remove(this); }

        // The altitude it sends to.
        internal int Height => _view != null && _view.IsValid()
            ? LeapStoneMath.Clamp(_view.GetZDO().GetInt(LeapStones.HeightKey,
                LeapStoneMath.Heights[0]))
            : LeapStoneMath.Heights[0];

        /// <summary>
        /// Clamps before sending. The value only reaches the ZDO through RPC_Set on the owner, so
        /// Height reads the old value until that write arrives.
        /// </summary>
        internal void Ask(int h)
        {
            if (_view != null && _view.IsValid())
                _view.InvokeRPC(LeapStones.RpcSet, LeapStoneMath.Clamp(h));
        }

        // Settles the height onto its ZDO, on the owner only.
        private void RPC_Set(long sender, int h)
        {
            // Clamps again on receipt, because any peer can send any integer.
            if (_view.IsOwner())
                _view.GetZDO().Set(LeapStones.HeightKey,
                    LeapStoneMath.Clamp(h), false);
        }

        public string GetHoverName() =>
            _piece != null ? Localization.instance.Localize(_piece.m_name)
                : string.Empty;

        /// <summary>
        /// A disabled feature shows only the name and an off note. The use hint needs ward access,
        /// checked here without flashing the ward.
        /// </summary>
        public string GetHoverText()
        {
            string text = GetHoverName();
            if (!LeapStones.On) return text + "\n" + Loc.T("leapstone_off");
            text += "\n" + Loc.T("leapstone_height", Height);
            if (PrivateArea.CheckAccess(transform.position, 0f, false, false))
                text += "\n" + Localization.instance.Localize(
                    "[<color=yellow><b>$KEY_Use</b></color>] ")
                    + Loc.T("leapstone_change");
            return text;
        }

        // Use steps the height on, where the player has access.
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Acts on a press, not a hold, and only for the local player.
            if (hold || !LeapStones.On) return false;
            if (!(user is Player player) || player != Player.m_localPlayer)
                return false;
            // Unlike the hover check, this one flashes the ward when access is refused.
            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false))
                return false;
            // The message shows the requested step at once, even though the ZDO may not hold it
            // yet.
            int step = LeapStoneMath.Next(Height);
            Ask(step);
            player.Message(MessageHud.MessageType.Center,
                Loc.T("leapstone_height", step), 0, null);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
        public float GetHoverOffset() => 0f;

        // The collider extent once: a static piece's bounds do not move.
        private bool Measure()
        {
            // A result is cached only once a collider was found, so a stone whose colliders are
            // not ready yet measures again on the next call.
            if (_measured) return true;
            Collider[] colliders = GetComponentsInChildren<Collider>();
            bool found = false;
            foreach (Collider collision in colliders)
            {
                // Trigger and disabled colliders are left out, so only the surface that can be
                // stood on counts.
                if (collision == null || collision.isTrigger || !collision.enabled)
                    continue;
                if (!found) { _top = collision.bounds; found = true; }
                else _top.Encapsulate(collision.bounds);
            }
            _measured = found;
            return found;
        }

        /// <summary>
        /// Falls back to the stone's pivot height when no solid collider exists.
        /// </summary>
        internal float TopY => Measure() ? _top.max.y : transform.position.y;

        // Whether a point stands on the top face: inside the footprint,
        // a little above or below the top.
        private bool Over(Vector3 at, float below, float above) =>
            at.x > _top.min.x + 0.1f && at.x < _top.max.x - 0.1f
            && at.z > _top.min.z + 0.1f && at.z < _top.max.z - 0.1f
            && at.y > _top.max.y - below && at.y < _top.max.y + above;

        // The throw: straight up to the chosen height, a little forward.
        internal Vector3 Push(float height) =>
            Vector3.up * LeapStoneMath.Speed(height, Physics.gravity.y)
            + transform.forward * LeapStoneMath.Forward;

        // Whoever stepped on gets thrown: the player, then each cart on it.
        private void FixedUpdate()
        {
            // Runs on every client for every stone. The player branch only ever touches the local
            // player, and carts are handled by the client that owns them.
            if (!LeapStones.On || _view == null || !_view.IsValid()
                || !Measure()) return;
            Player player = Player.m_localPlayer;
            // LastLaunch is shared by all stones, so the 2-second rest holds across stones. The
            // grounded test stops a player still rising from being thrown again. The window is 0.4
            // below to 0.5 above the top face.
            if (player != null && !player.IsDead() && !player.IsAttached()
                && !player.IsTeleporting()
                && player.IsOnGround() && Time.time - LeapStones.LastLaunch > 2f
                && Over(player.transform.position, 0.4f, 0.5f))
                Launch(player);
            // When the cart list could not be reached, carts are skipped and only the player is
            // thrown.
            List<Vagon> carts = Carts != null ? Carts() : null;
            if (carts == null) return;
            foreach (Vagon cart in carts)
            {
                if (cart == null) continue;
                ZNetView view = cart.GetComponent<ZNetView>();
                Rigidbody body = cart.GetComponent<Rigidbody>();
                // A cart counts by its centre of mass, which may sit well above the face, hence
                // the wider window up to 2 above.
                if (view == null || !view.IsValid() || !view.IsOwner() || body == null
                    || !Over(body.worldCenterOfMass, 0.6f, 2f)) continue;
                // The rest is kept per stone and per cart instance, 2 seconds like the player's.
                int id = cart.GetInstanceID();
                if (_cartRest.TryGetValue(id, out float rested)
                    && Time.time - rested < 2f) continue;
                _cartRest[id] = Time.time;
                // Every body of the cart gets the throw, its own fall cancelled.
                Vector3 push = Push(Height);
                foreach (Rigidbody part in cart.GetComponentsInChildren<Rigidbody>())
                {
                    part.WakeUp();
                    // Sets each body's vertical speed to the push instead of adding to it. A part
                    // falling at -3 with push.y 8.86 gets +11.86 and leaves at 8.86. The
                    // horizontal part adds to the current motion.
                    part.AddForce(new Vector3(push.x, push.y - part.linearVelocity.y,
                        push.z), ForceMode.VelocityChange);
                }
                LeapStones.CartLaunches++;
                Burst();
            }
        }

        /// <summary>
        /// LastLaunch is set first, so the cooldown starts even if the calls after it fail.
        /// </summary>
        internal void Launch(Player player)
        {
            LeapStones.LastLaunch = Time.time;
            player.ForceJump(Push(Height), false);
            (player.GetComponent<LeapGlide>()
                ?? player.gameObject.AddComponent<LeapGlide>()).Begin();
            Burst();
        }

        /// <summary>
        /// Plays the ring at the centre of the top face, just above it.
        /// </summary>
        private void Burst()
        {
            try
            {
                LanternLooks.Burst("fx_DvergerMage_Nova_ring", new Vector3(
                    transform.position.x, TopY + 0.05f, transform.position.z),
                    new Color(0.45f, 0.70f, 0.85f, 0.5f), 0.6f, false);
            }
            catch (Exception)
            {
                // A cosmetic burst only.
            }
        }
    }

    // Follows the launch to its landing, holding the highest altitude at the
    // current one so the drop cannot read as a fall, until the character is
    // down.
    internal sealed class LeapGlide : MonoBehaviour
    {
        /// <summary>
        /// Null when the field cannot be reached; the glide then only tracks Apex and landing.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, float> AirFrom =
            SafeAccess.FieldRef<Character, float>("m_maxAirAltitude");

        private Player _player;
        private float _since;

        // The highest altitude the leap reached.
        internal float Apex;

        internal bool Hurt;
        internal bool Landed;

        /// <summary>
        /// Must be called after the component is attached. Setting enabled re-arms a component that
        /// switched itself off at the previous landing.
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
            if (_player == null) { enabled = false; return; }
            float height = _player.transform.position.y;
            if (height > Apex) Apex = height;
            // Pinning every step means any later fall is measured from the current height, not
            // from the apex.
            if (AirFrom != null) AirFrom(_player) = height;
            // The 0.4-second grace keeps a player who is still grounded at take-off from counting
            // as landed.
            if (Time.time - _since > 0.4f && (_player.IsOnGround()
                || _player.IsSwimming() || _player.IsAttached() || _player.IsDead()))
            {
                Landed = true;
                enabled = false;
            }
        }
    }

    // The leap stone piece, buildable once Bonemass is down.
    internal static class LeapStones
    {
        internal const string PieceName = "MP_RuneLeapStone";
        internal const string RpcSet = "MP_LeapStoneSet";
        internal const string Gate = "defeated_bonemass";
        /// <summary>
        /// The vanilla prefab that is cloned; its Piece also supplies the hammer category.
        /// </summary>
        private const string From = "stone_floor_2x2";
        // The height the stone sends to, on its ZDO.
        internal static readonly int HeightKey =
            StringExtensionMethods.GetStableHashCode("MP_ls_h");

        /// <summary>
        /// Synced setting; On treats a missing value as off.
        /// </summary>
        internal static Synced<bool> Enabled;

        // Registers the piece only once.
        private static bool _registered;

        // When the local player was last thrown by any stone.
        internal static float LastLaunch = -10f;

        /// <summary>
        /// Cart throws counted across all stones this session.
        /// </summary>
        internal static int CartLaunches;

        internal static bool On => Enabled != null && Enabled.Value;

        // Clones the stone floor into the leap stone and adds it to the hammer.
        internal static void Register()
        {
            if (_registered) return;
            // Set before the lookups, so a failed registration is not tried again.
            _registered = true;
            GameObject source = PrefabManager.Instance.GetPrefab(From);
            if (source == null)
            {
                Plugin.Log.LogWarning("Could not find 'stone_floor_2x2', so the "
                    + "leap stone is left out.");
                return;
            }
            GameObject stone = PrefabManager.Instance.CreateClonedPrefab(
                PieceName, From);
            if (stone == null) return;
            stone.AddComponent<LeapStone>();
            // A faint light just over the floor.
            GameObject glow = new GameObject("leap_glow");
            glow.transform.SetParent(stone.transform, false);
            glow.transform.localPosition = new Vector3(0f, 0.6f, 0f);
            Light light = glow.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(0.45f, 0.75f, 0.9f);
            light.range = 2.5f;
            light.intensity = 0.35f;
            light.shadows = LightShadows.None;
            PieceConfig config = new PieceConfig
            {
                Name = Loc.Token("leapstone_name"),
                Description = Loc.Token("leapstone_desc"),
                PieceTable = PieceTables.Hammer,
                CraftingStation = "piece_stonecutter",
                Requirements = new[]
                {
                    new RequirementConfig { Item = "Stone", Amount = 12,
                        Recover = true },
                    new RequirementConfig { Item = "Iron", Amount = 2,
                        Recover = true },
                    new RequirementConfig { Item = "SurtlingCore", Amount = 1,
                        Recover = true }
                }
            };
            CustomPiece piece = new CustomPiece(stone, false, config);
            Piece floor = source.GetComponent<Piece>();
            // Files the stone under the same hammer category as the floor it was cloned from.
            if (piece.Piece != null && floor != null)
                piece.Piece.m_category = floor.m_category;
            // Hands the piece to the gate tracker with On as its condition.
            Features.TrackGated(piece, () => On);
            if (PieceManager.Instance.AddPiece(piece))
            {
                // The enabled state is taken from On at registration.
                if (piece.Piece != null) piece.Piece.m_enabled = On;
                Plugin.Log.LogInfo("Registered the leap stone.");
            }
        }

        /// <summary>
        /// Compares the instance's prefab name with the clone's name.
        /// </summary>
        internal static bool IsStone(Piece piece) => piece != null
            && Utils.GetPrefabName(piece.gameObject) == PieceName;

        internal static bool Unlocked => BossGates.Beaten(Gate);
    }
}

namespace CysaRa.Content
{
    /// <summary>
    /// Lets the piece show in the hammer but refuses placement until Bonemass is beaten. The
    /// postfix only ever turns a true result false.
    /// </summary>
    [HarmonyPatch]
    internal static class LeapStonePatches
    {
        // The gate: the stone's requirements are not met until it is unlocked.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "HaveRequirements", new[] {
            typeof(Piece), typeof(Player.RequirementMode) })]
        private static void Gate(Piece piece, ref bool __result)
        {
            if (__result && LeapStones.IsStone(piece) && !LeapStones.Unlocked)
                __result = false;
        }
    }
}
