using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// A base servant harnesses a warehouse cart and hauls it.  It leans on Valheim's own cart, so the
    /// hitch joint is the game's.  What this adds is hitching a servant's body to the cart, the loading
    /// and the unloading into nearby chests, and a bed to head for at night.
    /// </summary>
    internal static class CompanionCart
    {
        // Reached by name through reflection: the cart's hitch joint is private, and so is its Detach.
        // Each is null when the name cannot be found, which Works reports.
        private static readonly AccessTools.FieldRef<Vagon, ConfigurableJoint> Joint
            = SafeAccess.FieldRef<Vagon, ConfigurableJoint>("m_attachJoin");
        private static readonly AccessTools.FieldRef<Vagon, GameObject> Attached
            = SafeAccess.FieldRef<Vagon, GameObject>("m_attachedObject");
        private static readonly AccessTools.FieldRef<Vagon, ZNetView> View
            = SafeAccess.FieldRef<Vagon, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<List<Vagon>> Carts
            = SafeAccess.StaticFieldRef<List<Vagon>>(typeof(Vagon), "m_instances");
        private static readonly Action<Vagon> Detach
            = SafeAccess.Call<Action<Vagon>>(typeof(Vagon), "Detach", Type.EmptyTypes);

        /// <summary>
        /// A shared buffer for overlap results, passed by ref so the overlap call can replace it.
        /// Calls must not overlap each other, because each call overwrites it.
        /// </summary>
        private static Collider[] Hits = new Collider[128];

        internal const string CartKey = "MP_JobCart";

        internal static bool On => Plugin.GathererCarts != null && Plugin.GathererCarts.Value
                                   && CompanionJobs.On;

        /// <summary>
        /// The reflective reads are where a Valheim rename shows first, so no servant is hitched to a
        /// joint it cannot read.
        /// </summary>
        internal static bool Works
            => Joint != null && Attached != null && View != null && Detach != null;

        internal static Vagon Instance(ZDOID id)
        {
            // An unset id, or no scene yet, as during loading or shutdown, gives no cart.
            if (id.IsNone() || ZNetScene.instance == null)
            {
                return null;
            }

            GameObject go = ZNetScene.instance.FindInstance(id);
            return go != null ? go.GetComponent<Vagon>() : null;
        }

        /// <summary>
        /// The nearest active cart in the world to a point within range, found through the game's own
        /// instance list; none when that list cannot be read.
        /// </summary>
        internal static Vagon Near(Vector3 at, float range)
        {
            if (Carts != null)
            {
                List<Vagon> carts = Carts();
                if (carts == null)
                {
                    return null;
                }

                Vagon near = null;
                // The search starts at the squared range, so a cart beyond range never qualifies.
                // With a range of 10, a cart at distance 6 (36) is kept and one at 11 (121) is
                // skipped. Using <= lets a cart exactly at the range edge count.
                float bestSq = range * range;
                foreach (Vagon cart in carts)
                {
                    if (cart == null || !cart.isActiveAndEnabled)
                    {
                        continue;
                    }

                    float sq = (cart.transform.position - at).sqrMagnitude;
                    if (sq <= bestSq)
                    {
                        near = cart;
                        bestSq = sq;
                    }
                }

                return near;
            }

            return null;
        }

        internal static ZDOID IdOf(Vagon cart)
        {
            ZDO zdo = CompanionJobs.ZdoOf(cart);
            // A cart with no world data has no id and gives ZDOID.None.
            return zdo != null ? zdo.m_uid : ZDOID.None;
        }

        /// <summary>
        /// Where a body stands to hitch: at the point of the harness, or the cart itself when it has none.
        /// </summary>
        internal static Vector3 Hitch(Vagon cart)
            => cart == null ? Vector3.zero
                : cart.m_attachPoint != null ? cart.m_attachPoint.position : cart.transform.position;

        internal static bool Hitched(Vagon cart, Character body)
        {
            if (cart == null || body == null || Joint == null)
            {
                return false;
            }

            ConfigurableJoint joint = Joint(cart);
            return joint != null && joint.connectedBody != null
                   && joint.connectedBody.gameObject == body.gameObject;
        }

        /// <summary>
        /// Joins a body to a cart by the game's own hitch: lined up on the point of the harness, headed
        /// with the body, which builds the joint between the two rigidbodies.
        /// </summary>
        internal static bool HitchTo(Vagon cart, Character body)
        {
            if (cart == null || body == null || !Works || cart.m_attachPoint == null)
            {
                return false;
            }

            if (Hitched(cart, body))
            {
                return true;
            }

            ZNetView nv = View(cart);
            // A cart already pulled or opened, or lying on its side with its up axis barely above
            // flat, is left alone; a joint built then would fight the player or drag a toppled
            // cart.
            if (nv == null || !nv.IsValid() || cart.InUse()
                || SharedChests.InUseAnywhere(cart.m_container)
                || cart.transform.up.y < 0.1f)
            {
                return false;
            }

            // Only the owner of the cart's network object may change its joint, so ownership is
            // claimed here and the hitch is retried on a later call once the claim has gone
            // through.
            if (!nv.IsOwner())
            {
                nv.ClaimOwnership();
                return false;
            }

            Rigidbody rb = body.GetComponent<Rigidbody>();
            if (rb == null)
            {
                return false;
            }

            // The body's heading is flattened onto the ground before the cart is lined up. When
            // the body faces almost straight up or down, the flat part is too short to normalize,
            // so the cart is left where it stands.
            Vector3 flat = Vector3.ProjectOnPlane(body.transform.forward, Vector3.up);
            if (flat.sqrMagnitude > 0.01f)
            {
                CartHitch.Place(cart, flat.normalized, body.transform.position + cart.m_attachOffset);
            }

            // These are the cart's own settings for the hitch: the joint anchored on its attach point,
            // pulling by a spring towards the body.
            ConfigurableJoint joint = cart.gameObject.AddComponent<ConfigurableJoint>();
            joint.autoConfigureConnectedAnchor = false;
            joint.anchor = cart.m_attachPoint.localPosition;
            joint.connectedAnchor = cart.m_attachOffset;
            joint.breakForce = cart.m_breakForce;
            joint.xMotion = ConfigurableJointMotion.Limited;
            joint.yMotion = ConfigurableJointMotion.Limited;
            joint.zMotion = ConfigurableJointMotion.Limited;
            // A tiny linear limit with a spring and damper keeps the cart close to the body
            // without a rigid lock, so bumps are absorbed rather than snapped.
            joint.linearLimit = new SoftJointLimit { limit = 0.001f };
            joint.linearLimitSpring = new SoftJointLimitSpring
            {
                spring = cart.m_spring,
                damper = cart.m_springDamping
            };
            joint.connectedBody = rb;
            // The joint and the attached object are written back into the cart's own fields, so
            // the game's checks, its Detach and the hitch test above all see this body as the
            // puller.
            Joint(cart) = joint;
            Attached(cart) = body.gameObject;
            // The flag in the shared world data tells other clients that the cart is hitched.
            nv.GetZDO().Set(ZDOVars.s_attachJointHash, true);
            return true;
        }

        internal static void Unhitch(Vagon cart)
        {
            if (cart == null || !Works)
            {
                return;
            }

            ZNetView nv = View(cart);
            // Detach runs only on the owner and only when a joint exists; on any other peer it
            // would change nothing that is shared.
            if (nv != null && nv.IsValid() && nv.IsOwner() && Joint(cart) != null)
            {
                Detach(cart);
            }
        }

        /// <summary>
        /// The cart's warehouse inventory.
        /// </summary>
        internal static Inventory Load(Vagon cart)
            => cart != null && cart.m_container != null ? cart.m_container.GetInventory() : null;

        internal static bool Full(Vagon cart)
        {
            Inventory load = Load(cart);
            // A cart with no inventory is never full, so no inventory does not make a cart look
            // loaded.
            return load != null && !load.HaveEmptySlot();
        }

        internal static bool Empty(Vagon cart)
        {
            Inventory load = Load(cart);
            // A cart with no inventory counts as empty, so it is never waited on to unload.
            return load == null || load.NrOfItems() == 0;
        }

        /// <summary>
        /// The chests a cart may be unloaded into: near it, not in use by anyone, open to whoever is
        /// taking it, and not part of a cart, since emptying a cart into a cart will not do.
        /// </summary>
        internal static List<Container> Stores(Vector3 at, long ownerId)
        {
            List<Container> stores = new List<Container>();
            foreach (Container box in Nearby.Containers(at, CompanionJobs.ChestRange))
            {
                if (box == null || SharedChests.InUseAnywhere(box)
                    || box.GetComponentInParent<Vagon>() != null || !CompanionSense.OwnerCanUse(box, ownerId))
                {
                    continue;
                }

                stores.Add(box);
            }

            return stores;
        }

        /// <summary>
        /// Moves up to a number of items out of a container into chests nearby, sorting into a chest
        /// already holding the item first and otherwise into any chest that takes it.
        /// </summary>
        internal static int Empty(Container from, Vector3 at, long ownerId, int most, bool keepsakes)
        {
            Inventory load = from != null ? from.GetInventory() : null;
            if (load == null || load.NrOfItems() == 0 || SharedChests.InUseAnywhere(from))
            {
                return 0;
            }

            // The items are copied to a list before any move, because depositing takes them out of
            // the same inventory that is being walked.
            List<ItemDrop.ItemData> held = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData item in load.GetAllItems())
            {
                if (item != null && item.m_shared != null && (keepsakes || !CompanionWork.IsKeepsake(item)))
                {
                    held.Add(item);
                }
            }

            if (held.Count == 0)
            {
                return 0;
            }

            List<Container> stores = Stores(at, ownerId);
            // Write ownership of the source is taken only once a destination exists, so a cart
            // with nowhere to unload is never claimed.
            if (stores.Count == 0 || !Nearby.OwnForWrite(from))
            {
                return 0;
            }

            int moved = 0;
            foreach (ItemDrop.ItemData item in held)
            {
                // "most" caps moves per call, not stack sizes; a "most" of zero or less moves
                // nothing.
                if (moved >= most)
                {
                    break;
                }

                bool put = false;
                // Pass 0 only tries chests that already hold an item of the same name, keeping
                // like with like. Pass 1 then accepts any chest, and stops at the first one that
                // takes the item.
                for (int pass = 0; pass < 2 && !put; pass++)
                {
                    foreach (Container box in stores)
                    {
                        Inventory inv = box.GetInventory();
                        // A chest with no inventory is skipped on both passes.
                        if (inv == null || (pass == 0 && inv.CountItems(item.m_shared.m_name, -1, true) == 0))
                        {
                            continue;
                        }

                        if (CompanionWork.Deposit(load, item, box))
                        {
                            put = true;
                            moved++;
                            break;
                        }
                    }
                }
            }

            return moved;
        }

        /// <summary>
        /// The nearest bed to head for at night, or the fallback when there is none near: the spawn point
        /// when the bed declares one, the bed's own position otherwise.
        /// </summary>
        internal static Vector3 BedNear(Vector3 at, Vector3 fallback)
        {
            // The search radius is never below 8, even when the chest range is set smaller.
            int count = CompanionJobs.Overlap(at, Mathf.Max(8f, CompanionJobs.ChestRange), ref Hits);
            Bed nearest = null;
            float bestSq = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                // A bed is looked up from the parent of each hit, since its colliders may sit on
                // child objects. One bed hit by several colliders is just measured more than once.
                Bed bed = Hits[i] != null ? Hits[i].GetComponentInParent<Bed>() : null;
                if (bed == null)
                {
                    continue;
                }

                float sq = (bed.transform.position - at).sqrMagnitude;
                // With a strict less-than, the first bed found wins a tie.
                if (sq < bestSq)
                {
                    nearest = bed;
                    bestSq = sq;
                }
            }

            if (nearest == null)
            {
                return fallback;
            }

            return nearest.m_spawnPoint != null ? nearest.m_spawnPoint.position : nearest.transform.position;
        }

        internal static bool Night() => EnvMan.instance != null && EnvMan.IsNight();
    }
}
