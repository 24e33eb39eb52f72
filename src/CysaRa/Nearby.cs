using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CysaRa
{
    /// <summary>
    /// Spends from chests within reach of the player instead of demanding they be carried.
    /// </summary>
    internal static class Nearby
    {
        // Scan memo. Materials() is asked several times per frame while a
        // window is open, so each sweep of the registry is remembered briefly.
        // Six slots instead of one, so that lookups about different positions
        // in the same frame do not keep evicting each other. Search MPL-NM012.
        private sealed class Slot
        {
            /// <summary>
            /// Reused in place on every sweep, so a list returned earlier changes when this slot is
            /// swept again; callers should not hold it past the memo window.
            /// </summary>
            internal readonly List<Container> List = new List<Container>();
            internal float Until = -1f;
            internal float Used;
            internal Vector3 At;
            /// <summary>
            /// Starts at -1 with Until at -1 so an unused slot never matches a lookup.
            /// </summary>
            internal float Range = -1f;
            // What this scan skipped, restored on every memo hit.
            // Search MPL-NM015 and 018.
            internal int NotBuilt;
            internal int Private;
            internal int Warded;
            internal int InUse;
        }

        /// <summary>
        /// When every slot is fresh and none matches, the least recently used one is swept and
        /// overwritten.
        /// </summary>
        private static readonly Slot[] Slots = { new Slot(), new Slot(), new Slot(), new Slot(), new Slot(), new Slot() };
        private sealed class ByDistance : IComparer<Container>
        {
            internal Vector3 From;
            public int Compare(Container a, Container b)
            {
                float da = (a.transform.position - From).sqrMagnitude;
                float db = (b.transform.position - From).sqrMagnitude;
                // Squared distances keep the ordering without a square root; ties compare equal,
                // so chests at the same distance keep no fixed order.
                return da.CompareTo(db);
            }
        }

        private static readonly ByDistance Sorter = new ByDistance();

        // --- MPL-NM031 ---------------------------------------------------
        // Container.CheckAccess gives the engine's own verdict on whether the
        // local player may open a chest. Resolved once. A missing member
        // degrades to the old behaviour rather than to nothing.
        private static readonly MethodInfo ContainerCheckAccess =
            AccessTools.Method(typeof(Container), "CheckAccess", null, null);
        /// <summary>
        /// Null when CheckAccess cannot be found or bound, and the access check is then skipped
        /// entirely.
        /// </summary>
        private static readonly Func<Container, long, bool> CheckAccessCall = BuildCheckAccess();

        private static Func<Container, long, bool> BuildCheckAccess()
        {
            if (ContainerCheckAccess == null)
            {
                return null;
            }
            try
            {
                // Binds the instance method as an open delegate, so the Container is the first
                // argument. A signature mismatch throws and lands in the catch.
                return (Func<Container, long, bool>)Delegate.CreateDelegate(typeof(Func<Container, long, bool>), ContainerCheckAccess);
            }
            catch (Exception)
            {
                return null;
            }
        }

        // Folded into the Inventory memo's key. Search MPL-NM012.
        internal static int SkipStamp
        {
            // Multiply-and-add hash of the four skip counts, so a change in why chests were
            // skipped also changes the memo key. Two different sets of counts can still collide.
            get { return (((_skipNotBuilt * 397 + _skipPrivate) * 397 + _skipWarded) * 397 + _skipInUse); }
        }

        internal static string LastSkipSummary
        {
            get { return "skipped " + _skipNotBuilt + " not player-built, " + _skipPrivate + " private, " + _skipWarded + " warded, " + _skipInUse + " in use"; }
        }

        private static int _skipNotBuilt;
        private static int _skipPrivate;
        private static int _skipWarded;
        private static int _skipInUse;

        /// <summary>
        /// Containers inside range. First call sweeps the registry; the rest within the
        /// memo window get the same answer. 0.5 s is short enough that a chest emptied by
        /// hand shows up in the window and long enough that a frame does not pay twice.
        /// </summary>
        internal static List<Container> Containers(Vector3 position, float range)
        {
            List<Container> found = AllContainers(position, range);
            // Clip runs on every call, even on a memo hit, so the clipping rules can change
            // without waiting for the memo to expire.
            return !Content.WorkAreas.Clipping ? found : Content.WorkAreas.Clip(found);
        }

        private static List<Container> AllContainers(Vector3 position, float range)
        {
            float now = Time.time;
            Slot stalest = null;
            for (int i = 0; i < Slots.Length; i++)
            {
                Slot slot = Slots[i];
                // A hit needs an unexpired slot, the same range and a position within 2 units (4
                // is the squared distance).
                if (now < slot.Until && Mathf.Approximately(slot.Range, range) &&
                    (position - slot.At).sqrMagnitude <= 4f)
                {
                    slot.Used = now;
                    // The skip counters are statics shared by all slots, so a hit has to restore
                    // this slot's counts. Otherwise SkipStamp and LastSkipSummary would describe
                    // whichever slot was swept last.
                    _skipNotBuilt = slot.NotBuilt; _skipPrivate = slot.Private;
                    _skipWarded = slot.Warded; _skipInUse = slot.InUse;
                    return slot.List;
                }
                // Tracks the least recently used slot during the same loop, so a miss needs no
                // second pass.
                if (stalest == null || slot.Used < stalest.Used)
                {
                    stalest = slot;
                }
            }

            List<Container> list = stalest.List;
            // Stamped before the sweep. The sweep does not call back into this method, so the
            // half-open slot is never seen.
            stalest.Until = now + 0.5f;
            stalest.Used = now;
            stalest.At = position;
            stalest.Range = range;

            list.Clear();
            // Counts only what this sweep skipped, before the snapshot into the slot at the end.
            _skipInUse = _skipWarded = _skipPrivate = _skipNotBuilt = 0;
            float r2 = range * range;
            Player me = Player.m_localPlayer;

            // 0 stands in when there is no local player. That only matters for CheckAccessCall,
            // which is skipped without a player anyway.
            long playerId = me != null ? me.GetPlayerID() : 0L;
            foreach (Container container in ContainerRegistry.Live())
            {
                // Distance is tested first because it is cheaper than the component lookups below.
                if (!container.isActiveAndEnabled || (container.transform.position - position).sqrMagnitude > r2)
                {
                    continue;
                }
                ZNetView view = ViewOf(container);
                // A Character shows up as an Inventory. IsValid covers destroyed networked chests.
                if (view == null || !view.IsValid() || container.GetInventory() == null ||
                    container.GetComponent<Character>() != null || container.GetComponent<TombStone>() != null)
                {
                    continue;
                }
                // A T-Bar is a container you carry, not storage. Search MPL-NM029.
                if (Content.CompanionFeeder.IsFeeder(container))
                {
                    continue;
                }

                // The Piece may sit on the container itself or on a parent.
                // MPL-NM024, MPL-NM013, MPL-NM016.
                Piece piece = container.GetComponent<Piece>();
                if (piece == null)
                {
                    piece = container.GetComponentInParent<Piece>();
                }
                // Pieces placed by the world rather than a player are never drawn from and are
                // counted as not built.
                if (piece == null || !piece.IsPlacedByPlayer())
                {
                    _skipNotBuilt++;
                    continue;
                }

                // In use by somebody else right now. Search MPL-NM023.
                if (Content.SharedChests.InUseAnywhere(container))
                {
                    _skipInUse++;
                    continue;
                }

                // With no local player, neither the access check nor the ward check runs, and
                // every chest that got this far is kept.
                if (me != null)
                {
                    // The engine's own answer first: locked or somebody else's chest. MPL-NM031.
                    if (CheckAccessCall != null && !CheckAccessCall(container, playerId))
                    {
                        _skipPrivate++;
                        continue;
                    }
                    // Inside somebody else's guard stone. Search MPL-NM012.
                    if (container.m_checkGuardStone && !PrivateArea.CheckAccess(container.transform.position, 0f, false, false))
                    {
                        _skipWarded++;
                        continue;
                    }
                }
                list.Add(container);
            }

            // Nearest first. Spend and listing both read this, so the two can
            // never tell the player different stories about which chest they
            // are spending from.
            Sorter.From = position;
            list.Sort(Sorter);

            // Saved after the loop so a later memo hit can replay these exact counts.
            stalest.NotBuilt = _skipNotBuilt; stalest.Private = _skipPrivate;
            stalest.Warded = _skipWarded; stalest.InUse = _skipInUse;
            return list;
        }

        /// <summary>
        /// How many of an item can be seen within reach.
        /// </summary>
        internal static int Count(Vector3 position, float range, string sharedName)
        {
            return Count(position, range, sharedName, -1);
        }

        /// <summary>
        /// Quality-aware count. -1 counts everything, which is what the 3-arg form does.
        /// Search MPL-NM030.
        /// </summary>
        internal static int Count(Vector3 position, float range, string sharedName, int quality)
        {
            return CountIn(Containers(position, range), sharedName, quality);
        }

        // The chests crafting may draw from. Search MPL-NM011.
        internal static List<Container> ForCrafting(Vector3 position, float range)
        {
            // Same chests Count() prices and Take() draws from, narrowed by the
            // player's rules. See CraftPullRules. MPL-NM004, MPL-NM009.
            return Content.CraftPullRules.Filter(Containers(position, range));
        }

        // The chests machines may draw from. Search MPL-NM010.
        internal static List<Container> ForMachines(Vector3 position, float range)
        {
            List<Container> found = Containers(position, range);
            // NM032: a machine never draws from a locked chest. Enforced here
            // rather than at the call sites because ForMachines also feeds
            // counting, and that should not see locked stock either.
            return Content.ChestLock.On
                ? found.FindAll(c => !Content.ChestLock.Locked(c))
                : found;
        }

        internal static int MachineCount(Vector3 position, float range, string sharedName)
        {
            return CountIn(ForMachines(position, range), sharedName, -1);
        }

        internal static int MachineTake(Vector3 position, float range, string sharedName, int wanted)
        {
            return TakeFrom(ForMachines(position, range), sharedName, wanted);
        }

        internal static int CountIn(List<Container> chests, string sharedName, int quality = -1)
        {
            int total = 0;
            foreach (Container container in chests)
            {
                Inventory inventory = container.GetInventory();
                if (inventory != null)
                {
                    // Passes true as the third argument. The quality argument of -1 is the
                    // count-everything case.
                    total += inventory.CountItems(sharedName, quality, true);
                }
            }
            return total;
        }

        // A stack at or above the current world level. Search MPL-NM014.
        internal static bool Spendable(ItemDrop.ItemData item)
        {
            // Stacks from a lower world level never count as spendable. Count, though, does not
            // apply this rule, so Count can report more than Take or Pull can remove.
            return item != null && item.m_worldLevel >= Game.m_worldLevel;
        }

        /// <summary>
        /// Everything carried under this name, irrespective of quality. Search MPL-NM030.
        /// </summary>
        internal static int Stacked(Inventory inventory, string sharedName)
        {
            if (inventory == null)
            {
                return 0;
            }
            int sum = 0;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item != null && item.m_shared != null && item.m_shared.m_name == sharedName)
                {
                    sum += item.m_stack;
                }
            }
            return sum;
        }

        /// <summary>
        /// The network entry for a container. A stash without its own ZNetView falls back
        /// to the container's root object override. Search MPL-NM025.
        /// </summary>
        internal static ZNetView ViewOf(Container container)
        {
            ZNetView view = container.GetComponent<ZNetView>();
            if (view == null && Content.WorkAreas.IsStash(container))
            {
                // A stash can persist through its root override instead of its own view. That
                // override may itself be null.
                view = container.m_rootObjectOverride;
            }
            return view;
        }

        /// <summary>
        /// Take ownership of whatever this chest persists through, so that removing items
        /// from it is actually written back. Search MPL-NM021.
        /// </summary>
        internal static bool OwnForWrite(Container container)
        {
            if (container.IsOwner())
            {
                return true;
            }
            ZNetView view = ViewOf(container);
            if (view == null || !view.IsValid())
            {
                return false;
            }
            // Asks for ownership, then checks IsOwner again, because the claim is not guaranteed
            // to take effect right away.
            view.ClaimOwnership();
            return container.IsOwner();
        }

        /// <summary>
        /// Move up to <paramref name="wanted"/> items from containers within reach into
        /// <paramref name="into"/>. Returns how many were actually moved, which matters because
        /// a full inventory refuses partway through.
        /// <para>
        /// Skips anything with a world level below the current one. Search MPL-NM002.
        /// </para>
        /// </summary>
        internal static int Pull(Vector3 position, float range, string sharedName, int wanted, Inventory into)
        {
            if (into == null || wanted <= 0)
            {
                return 0;
            }
            int moved = 0;
            foreach (Container container in Containers(position, range))
            {
                if (moved >= wanted)
                {
                    break;
                }
                Inventory inventory = container.GetInventory();
                if (inventory == null || !OwnForWrite(container))
                {
                    continue;
                }
                // Iterates over a copy because RemoveItem changes the inventory's item list during
                // the loop.
                foreach (ItemDrop.ItemData item in inventory.GetAllItems().ToList())
                {
                    if (moved >= wanted)
                    {
                        break;
                    }
                    if (item == null || item.m_shared == null || item.m_shared.m_name != sharedName || !Spendable(item))
                    {
                        continue;
                    }
                    // Example: with wanted 10, moved 7 and a stack of 5, this takes 3.
                    int take = Mathf.Min(wanted - moved, item.m_stack);
                    if (take <= 0)
                    {
                        continue;
                    }
                    // Adds a clone first and removes from the chest only after AddItem succeeds.
                    // If the target is full, nothing is lost and the whole pull stops.
                    ItemDrop.ItemData split = item.Clone();
                    split.m_stack = take;
                    if (!into.AddItem(split))
                    {
                        // Break only leaves this chest. The outer loop still visits later chests
                        // until moved reaches wanted.
                        break;
                    }
                    inventory.RemoveItem(item, take);
                    moved += take;
                }
            }
            return moved;
        }

        /// <summary>
        /// Top the player up to <paramref name="need"/> of an item from the chests around them:
        /// what is already on the player counts too, and only the shortfall is pulled.
        /// </summary>
        internal static void TopUp(Player player, string sharedName, int need, float range)
        {
            Inventory into = player.GetInventory();
            if (into == null)
            {
                return;
            }
            // This counts everything the player carries, world level included, so the shortfall
            // pulled may be smaller than the spendable shortfall.
            int have = into.CountItems(sharedName);
            if (have < need)
            {
                // Example: need 20 and have 12 pulls at most 8. What Pull returns is ignored here.
                Pull(player.transform.position, range, sharedName, need - have, into);
            }
        }

        /// <summary>
        /// Remove up to <paramref name="wanted"/> items from chests within reach. Returns how
        /// many came out.
        /// </summary>
        internal static int Take(Vector3 position, float range, string sharedName, int wanted)
        {
            return TakeFrom(Containers(position, range), sharedName, wanted);
        }

        /// <summary>
        /// The chests are used in the order given, which is nearest first for lists from
        /// Containers, so the closest chests are emptied first.
        /// </summary>
        internal static int TakeFrom(List<Container> chests, string sharedName, int wanted)
        {
            if (wanted <= 0)
            {
                return 0;
            }
            int taken = 0;
            foreach (Container container in chests)
            {
                if (taken >= wanted)
                {
                    break;
                }
                // GetInventory, not the .m_inventory field. Search MPL-NM010.
                Inventory inventory = container.GetInventory();
                // Only chests whose ownership can be taken are written to. Search MPL-NM023.
                if (inventory == null || !OwnForWrite(container))
                {
                    continue;
                }
                foreach (ItemDrop.ItemData item in inventory.GetAllItems().ToList())
                {
                    if (taken >= wanted)
                    {
                        break;
                    }
                    if (item == null || item.m_shared == null || item.m_shared.m_name != sharedName || !Spendable(item))
                    {
                        continue;
                    }
                    int remove = Mathf.Min(wanted - taken, item.m_stack);
                    if (remove <= 0)
                    {
                        continue;
                    }
                    // Items are removed outright and not given to anyone. The caller has to use
                    // the returned amount, which may be less than wanted.
                    inventory.RemoveItem(item, remove);
                    taken += remove;
                }
            }
            return taken;
        }
    }
}
