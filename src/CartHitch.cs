/*
 * Lets the local player hitch or release a cart with a key, in two halves: a key-press half (Tick,
 * and FromTheSaddle when riding a mount that pulls) picks the nearest visible cart and records it
 * as pending, and a per-cart half (BeforeUpdate) finishes the job on a later frame once this
 * machine owns the cart. Pending state lives in static fields: _pending for a hitch to the player,
 * _mountPending and _mountTeam for a hitch to a mount, both sharing the three-second deadline in
 * _pendingUntil. Teams keeps the carts hitched to mounts; KeepTeams prunes it and MountCanHold
 * reports whether a team still holds. Place turns and moves a cart so its attach point lands on an
 * anchor.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Hitching a cart by key: stand in reach, press the key, and the nearest cart in
    // sight is attached and set straight behind you. While riding a mount that pulls,
    // the same key hitches the nearest cart to the mount or releases it.
    internal static class CartHitch
    {
        /// <summary>
        /// Accessors into the cart's private members. Each one is tested for null before use, or
        /// its path is only reached after such a test, so a missing member turns the matching
        /// feature off instead of throwing.
        /// </summary>
        private static readonly AccessTools.FieldRef<Vagon, Humanoid> Requester = SafeAccess.FieldRef<Vagon, Humanoid>("m_useRequester");
        private static readonly AccessTools.FieldRef<Vagon, ZNetView> View = SafeAccess.FieldRef<Vagon, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<List<Vagon>> Carts = SafeAccess.StaticFieldRef<List<Vagon>>(typeof(Vagon), "m_instances");
        private static readonly System.Action<Vagon, GameObject> AttachTo = SafeAccess.Call<System.Action<Vagon, GameObject>>(typeof(Vagon), "AttachTo", new[] { typeof(GameObject) });
        private static readonly System.Action<Vagon> Detach = SafeAccess.Call<System.Action<Vagon>>(typeof(Vagon), "Detach", System.Type.EmptyTypes);
        /// <summary>
        /// Layer mask for the line-of-sight test, built on the first search; zero means not built
        /// yet.
        /// </summary>
        private static int _blockMask;
        private static Vagon _pending;
        /// <summary>
        /// One deadline shared by the player hitch and the mount hitch.
        /// </summary>
        private static float _pendingUntil;
        /// <summary>
        /// Starts at -1 so no frame counts as claimed before Tick has acted.
        /// </summary>
        private static int _claimedFrame = -1;

        // A cart hitched to a mount, keyed by the cart, with the offset it had before.
        private sealed class Team
        {
            internal Character Mount;
            internal ZNetView MountView;
            internal Vector3 Hitch;
            internal Vector3 Offset;
        }
        /// <summary>
        /// Keyed by cart, so a cart belongs to at most one team; entries stay until KeepTeams drops
        /// them.
        /// </summary>
        private static readonly Dictionary<Vagon, Team> Teams = new Dictionary<Vagon, Team>();

        /// <summary>
        /// Answers whether this frame's key press belongs to the hitch: true if Tick has already
        /// acted this frame, or if the key is down and Tick would act (saddle path available, or a
        /// cart in range and sight). It does not check in-use or tipped carts, and neither does
        /// Tick before claiming, so the two agree.
        /// </summary>
        internal static bool Claims()
        {
            if (_claimedFrame == Time.frameCount)
            {
                return true;
            }
            if (Plugin.CartHitchEnabled == null || !Plugin.CartHitchEnabled.Value || Plugin.CartHitchKey == null)
            {
                return false;
            }
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || Ui.Busy() || GameCamera.InFreeFly() || !Shortcuts.Down(Plugin.CartHitchKey.Value))
            {
                return false;
            }
            Rideable saddle = Mounts.Enabled ? Mounts.Riding(player) : null;
            if (saddle != null && saddle.Kind.Pulls && Mounts.CartMod == null && AttachTo != null && Detach != null)
            {
                return true;
            }
            // The range is clamped to 2–10 m, so a configured 15 becomes 10 and 1 becomes 2.
            return Nearest(player, Mathf.Clamp(Plugin.CartHitchRange.Value, 2f, 10f)) != null;
        }

        internal static void Tick()
        {
            if (Plugin.CartHitchEnabled == null || !Plugin.CartHitchEnabled.Value)
            {
                return;
            }
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || Ui.Busy() || GameCamera.InFreeFly() || !Shortcuts.Down(Plugin.CartHitchKey.Value))
            {
                return;
            }
            float range = Mathf.Clamp(Plugin.CartHitchRange.Value, 2f, 10f);
            // The saddle path is tried first and returns true even when it only shows a refusal,
            // so while riding a mount that pulls the player hitch below is never reached.
            if (FromTheSaddle(player, range))
            {
                _claimedFrame = Time.frameCount;
                return;
            }
            Vagon cart = Nearest(player, range);
            if (cart == null)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("feata_cart_none", Mathf.RoundToInt(range)));
                return;
            }
            // Claimed before the in-use and tipped checks, so those refusals still use up the key
            // press.
            _claimedFrame = Time.frameCount;
            if (cart.IsAttached(player))
            {
                // Already hitched. Same key releases it.
                _pending = null;
                cart.Interact(player, false, false);
                return;
            }
            if (cart.InUse())
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("feata_cart_in_use", cart.m_name));
                return;
            }
            // An up vector with y under 0.1 means the cart is tilted by more than about 84
            // degrees, on its side or upside down.
            if (cart.transform.up.y < 0.1f)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("feata_cart_tipped"));
                return;
            }
            // Recorded before Interact so that BeforeUpdate can snap the cart into place once
            // ownership and the requester line up, within three seconds.
            _pending = cart;
            _pendingUntil = Time.time + 3f;
            cart.Interact(player, false, false);
        }

        // Hitching to or releasing from a ridden mount that pulls.
        private static bool FromTheSaddle(Player player, float range)
        {
            Rideable saddle = Mounts.Enabled ? Mounts.Riding(player) : null;
            if (saddle == null || !saddle.Kind.Pulls || Mounts.CartMod != null || AttachTo == null || Detach == null)
            {
                return false;
            }
            Character mount = saddle.Body;

            // A cart already on this mount is released.
            foreach (KeyValuePair<Vagon, Team> entry in Teams)
            {
                if (entry.Key != null && entry.Value.Mount == mount && entry.Key.IsAttached(mount))
                {
                    ZNetView view = View != null ? View(entry.Key) : null;
                    if (view != null && view.IsValid() && view.IsOwner())
                    {
                        Detach(entry.Key);
                    }
                    player.Message(MessageHud.MessageType.Center, Loc.T("mounts_cart_off", mount.GetHoverName()));
                    return true;
                }
            }

            // Searched from the mount, with one metre of slack: a range of 4 looks out to 5 m, a
            // squared limit of 25.
            Vagon free = Nearest(mount.transform.position, range + 1f);
            if (free == null)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("feata_cart_none", Mathf.RoundToInt(range)));
                return true;
            }
            if (free.InUse())
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("feata_cart_in_use", free.m_name));
                return true;
            }
            if (free.transform.up.y < 0.1f)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("feata_cart_tipped"));
                return true;
            }

            // Clearing the player hitch keeps both pending kinds from acting on the same press;
            // the cart's current attach offset is saved so it can be restored later.
            _pending = null;
            _mountPending = free;
            _mountTeam = new Team { Mount = mount, MountView = saddle.View, Hitch = saddle.Kind.Hitch, Offset = free.m_attachOffset };
            _pendingUntil = Time.time + 3f;

            // The hitch is made by the cart's owner, so ownership is requested first.
            ZNetView cart = View != null ? View(free) : null;
            if (cart != null && cart.IsValid() && !cart.IsOwner())
            {
                cart.InvokeRPC("RPC_RequestOwn");
            }
            player.Message(MessageHud.MessageType.Center, Loc.T("mounts_cart_on", mount.GetHoverName()));
            return true;
        }

        // Whether a mount in a team can hold its cart: upright and the hitch point within
        // the detach distance of the cart's attach point.
        internal static void MountCanHold(Vagon cart, GameObject go, ref bool result)
        {
            // Leaves result untouched unless the cart is in a team and go is that team's mount, so
            // any other cart and object keeps whatever value it came in with.
            if (cart == null || go == null || !Teams.TryGetValue(cart, out Team team) || team.Mount == null || team.Mount.gameObject != go)
            {
                return;
            }
            // The hitch is turned into world space on the mount and must lie within the cart's
            // detach distance plus one metre of its attach point.
            result = cart.transform.up.y >= 0.1f && cart.m_attachPoint != null
                && Vector3.Distance(go.transform.TransformPoint(team.Hitch), cart.m_attachPoint.position) < cart.m_detachDistance + 1f;
        }

        // Drops a team whose mount is gone, dead, no longer owned here, or no longer holds
        // the cart, and restores the cart's own attach offset.
        private static void KeepTeams(Vagon cart)
        {
            if (!Teams.TryGetValue(cart, out Team team))
            {
                return;
            }
            ZNetView view = View != null ? View(cart) : null;
            // A team counts as held only while its mount exists, lives and the cart reports itself
            // attached to it.
            bool held = team.Mount != null && !team.Mount.IsDead() && cart.IsAttached(team.Mount);
            if (held)
            {
                // Even a held team is broken when the mount is not owned here or the mount feature
                // is off; only the cart's owner detaches, but the entry is dropped either way.
                if (team.MountView == null || !team.MountView.IsValid() || !team.MountView.IsOwner() || !Mounts.Enabled)
                {
                    if (view != null && view.IsValid() && view.IsOwner() && Detach != null)
                    {
                        Detach(cart);
                    }
                    held = false;
                }
            }
            if (!held)
            {
                // Puts back the offset saved at hitch time, since HitchToMount replaced it with
                // the mount's hitch point.
                cart.m_attachOffset = team.Offset;
                Teams.Remove(cart);
            }
        }

        private static Vagon _mountPending;
        private static Team _mountTeam;

        // The mount half of the hitch, run once the cart is owned here.
        private static void HitchToMount(Vagon cart)
        {
            if (_mountPending == null)
            {
                return;
            }
            // Expiry is checked before the cart match, so the update of any cart clears a stale
            // request.
            if (Time.time > _pendingUntil || _mountTeam?.Mount == null)
            {
                _mountPending = null;
                _mountTeam = null;
                return;
            }
            if (cart != _mountPending)
            {
                return;
            }
            ZNetView view = View != null ? View(cart) : null;
            // Without ownership the request simply waits, up to the deadline.
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return;
            }
            Team team = _mountTeam;
            // Cleared before the attach checks, so a cart already attached or lacking an attach
            // point uses up the request instead of retrying.
            _mountPending = null;
            _mountTeam = null;
            if (cart.IsAttached() || cart.m_attachPoint == null)
            {
                return;
            }

            Teams[cart] = team;
            // The attach offset holds the mount's hitch point while the team lasts; the cart is
            // set in place before AttachTo runs.
            cart.m_attachOffset = team.Hitch;
            Place(cart, team.Mount.transform, team.Mount.transform.TransformPoint(team.Hitch));
            AttachTo(cart, team.Mount.gameObject);
        }

        // The nearest cart within range that has a clear line of sight.
        private static Vagon Nearest(Player player, float range)
        {
            return Nearest(player.transform.position, range);
        }

        private static Vagon Nearest(Vector3 position, float range)
        {
            Vagon best = null;
            // The best squared distance starts at the range limit and shrinks with each accepted
            // cart, so the costly sight test only runs on carts nearer than the current best. With
            // range 3 the limit is 9; a cart at 2 m sets it to 4, and one at 2.5 m (6.25) is
            // skipped without a raycast. A cart at exactly the same distance replaces the earlier
            // one.
            float bestDistSq = range * range;
            // The eye is 1.4 m above the given position, roughly head height.
            Vector3 eye = position + Vector3.up * 1.4f;
            if (_blockMask == 0)
            {
                _blockMask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");
            }
            List<Vagon> carts = Carts != null ? Carts() : null;
            if (carts == null)
            {
                return null;
            }
            for (int i = 0; i < carts.Count; i++)
            {
                Vagon cart = carts[i];
                if (cart == null || !cart.gameObject.activeInHierarchy)
                {
                    continue;
                }
                float distSq = (cart.transform.position - position).sqrMagnitude;
                if (distSq > bestDistSq || !InSight(eye, cart))
                {
                    continue;
                }
                bestDistSq = distSq;
                best = cart;
            }
            return best;
        }

        private static bool InSight(Vector3 eye, Vagon cart)
        {
            // Aims 0.6 m above the cart's pivot; a hit on a collider belonging to this same cart
            // still counts as in sight.
            Vector3 target = cart.transform.position + Vector3.up * 0.6f;
            RaycastHit hit;
            if (!Physics.Linecast(eye, target, out hit, _blockMask))
            {
                return true;
            }
            return hit.collider != null && hit.collider.GetComponentInParent<Vagon>() == cart;
        }

        /// <summary>
        /// Runs for each cart in turn: team upkeep first, then the mount hitch, then the player
        /// hitch.
        /// </summary>
        internal static void BeforeUpdate(Vagon cart)
        {
            if (Teams.Count > 0)
            {
                KeepTeams(cart);
            }
            HitchToMount(cart);
            if (_pending == null)
            {
                return;
            }
            if (Time.time > _pendingUntil)
            {
                _pending = null;
                return;
            }
            if (cart != _pending)
            {
                return;
            }
            ZNetView view = View != null ? View(cart) : null;
            Humanoid requester = Requester != null ? Requester(cart) : null;
            // The snap waits until this machine owns the cart and the cart's recorded requester is
            // the local player.
            if (view == null || !view.IsValid() || !view.IsOwner() || requester == null || requester != Player.m_localPlayer)
            {
                return;
            }
            // Cleared before the attach test, so each request gets one try; an already attached
            // cart is left where it is.
            _pending = null;
            if (!cart.IsAttached() && cart.m_attachPoint != null)
            {
                Snap(cart, requester);
            }
        }

        // Sets the cart straight behind the one hitching it, facing their level heading.
        private static void Snap(Vagon cart, Humanoid who)
        {
            Vector3 ahead = Vector3.ProjectOnPlane(who.transform.forward, Vector3.up);
            if (ahead.sqrMagnitude < 0.01f)
            {
                // Facing straight down or up. There is no horizontal direction to follow.
                return;
            }
            ahead.Normalize();
            // The attach offset is added in world axes, not turned by the player's heading.
            Place(cart, ahead, who.transform.position + cart.m_attachOffset);
        }

        private static void Place(Vagon cart, Transform leader, Vector3 anchor)
        {
            Vector3 ahead = Vector3.ProjectOnPlane(leader.forward, Vector3.up);
            if (ahead.sqrMagnitude < 0.01f)
            {
                // The same guard Snap keeps.
                return;
            }
            Place(cart, ahead.normalized, anchor);
        }

        internal static void Place(Vagon cart, Vector3 forward, Vector3 anchor)
        {
            // The attach point's offset in the cart's own space; only its horizontal part sets the
            // heading.
            Vector3 offset = Quaternion.Inverse(cart.transform.rotation) * (cart.m_attachPoint.position - cart.transform.position);
            Vector3 flat = new Vector3(offset.x, 0f, offset.z);
            // An attach point straight above or below the pivot has no heading to line up.
            if (flat.sqrMagnitude < 0.0001f)
            {
                return;
            }
            // Turns the cart so its attach point faces along forward. With forward +Z and the
            // attach point at local (0,0,2), yaw is 0 and the cart sits 2 m behind the anchor;
            // with the attach point at (0,0,-2), yaw is -180 and the cart turns round. Pitch and
            // roll are set to zero.
            float yaw = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg - Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg;
            Quaternion rotation = Quaternion.Euler(0f, yaw, 0f);
            Vector3 pos = anchor - rotation * offset;
            if (ZoneSystem.instance != null)
            {
                float ground = ZoneSystem.instance.GetGroundHeight(pos);
                // Lifted 0.1 m above the ground only when the computed position would sink below
                // it.
                if (pos.y < ground)
                {
                    pos.y = ground + 0.1f;
                }
            }
            cart.transform.SetPositionAndRotation(pos, rotation);
            // Old velocities are cleared so physics does not carry the cart on from its previous
            // motion, and SyncTransforms makes colliders see the new pose straight away.
            Rigidbody[] bodies = cart.GetComponentsInChildren<Rigidbody>();
            for (int i = 0; i < bodies.Length; i++)
            {
                bodies[i].linearVelocity = Vector3.zero;
                bodies[i].angularVelocity = Vector3.zero;
            }
            Physics.SyncTransforms();
        }
    }
}
