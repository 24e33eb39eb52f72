using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>The companion's work, one errand at a time. The board only asks for things a
    /// chest would also do, so nothing here invents a result: a light, a fuel, a repair, a make.
    /// Each errand goes where the work must be, walks there, does it, and when the job is wanted
    /// again it gives the work back along with what it made, and goes for the next one.</summary>
    internal static class HallWork
    {
        // A fireplace's own script, which nothing else exposes.
        private static readonly HarmonyLib.AccessTools.FieldRef<Fireplace, ZNetView> FireView =
            SafeAccess.FieldRef<Fireplace, ZNetView>("m_nview");

        /// <summary>Close enough to the mark that the work can be done.</summary>
        internal static bool Arrived(HallErrand errand, Vector3 at)
        {
            Vector3 point = errand.Point;
            // A place that has to be climbed to needs it before it counts.
            float rise = errand.Act == HallAct.Repair && errand.Phase == HallPhase.Deliver ? 6f : 3f;
            // Within the mark's reach on the ground, and less than the rise above or below it: 6
            // for a repair still being delivered, otherwise 3.
            return Utils.DistanceXZ(at, point) <= errand.Reach
                   && Mathf.Abs(at.y - point.y) < rise;
        }

        internal static bool Stalled(HallErrand errand, Vector3 at)
        {
            float nearness = Utils.DistanceXZ(at, errand.Point);
            // Only a gain of more than 0.4 counts as progress, so a helper jittering in place does
            // not keep resetting its clock.
            if (nearness < errand.Closest - 0.4f)
            {
                errand.Closest = nearness;
                errand.ProgressAt = Time.time;
            }
            // Gives up after 18 seconds without getting closer, or 150 seconds on the errand in
            // all, whichever comes first.
            return Time.time - errand.ProgressAt > 18f
                   || Time.time - errand.Started > 150f;
        }

        /// <summary>
        /// When stuck, a helper keeps delivering only if it is already delivering, carries the errand's goods and knows
        /// where they came from; otherwise it gives up and returns, and the target is put aside for 60 seconds.
        /// </summary>
        internal static void Stuck(HallErrand errand, Inventory carry)
        {
            errand.Phase = (carry != null && HallPlanner.Have(carry, errand.Shared) > 0
                && errand.From != null && errand.Phase == HallPhase.Deliver)
                ? HallPhase.Deliver
                : HallPhase.Return;
            errand.ProgressAt = Time.time;
            errand.Started = Time.time;
            errand.Closest = float.MaxValue;
            if (errand.Phase == HallPhase.Return)
            {
                HallPlanner.Skip(errand.Target, 60f);
            }
        }

        internal static void Step(HallErrand errand, Character self, Inventory carry)
        {
            // The thing worked on can go between walking and the work: it burned, was taken,
            // was eaten. What was fetched for it still goes back where it came from.
            if (errand.Board == null || !errand.Board.Standing
                || (errand.Target == null && errand.Phase == HallPhase.Deliver))
            {
                // Anything still carried goes back to the chest it came from; only when nothing is
                // carried, or there is no chest, does the errand simply fail.
                errand.Phase = carry != null && HallPlanner.Have(carry, errand.Shared) > 0
                               && errand.From != null
                    ? HallPhase.Return
                    : HallPhase.Failed;
                if (errand.Phase == HallPhase.Failed)
                {
                    return;
                }
            }
            // The phase before the step, to tell whether the step moved it on.
            HallPhase before = errand.Phase;
            switch (errand.Phase)
            {
                case HallPhase.Fetch:
                    Fetch(errand, carry);
                    break;
                case HallPhase.Deliver:
                    Deliver(errand, self, carry);
                    break;
                case HallPhase.Store:
                    Store(errand, carry);
                    break;
                case HallPhase.Return:
                    Return(errand, carry);
                    break;
            }
            if (errand.Phase != before)
            {
                // A new phase walks somewhere new, so the stall clock starts over and any distance
                // counts as progress again.
                errand.Closest = float.MaxValue;
                errand.ProgressAt = Time.time;
            }
        }

        // ---- the phases ----

        private static void Fetch(HallErrand errand, Inventory carry)
        {
            // A chest open to a player, here or on a shared chest elsewhere, is left alone; the
            // errand stays in Fetch and tries again next step.
            if (errand.From != null && (errand.From.IsInUse() || SharedChests.InUseAnywhere(errand.From)))
            {
                return; // someone is in it; try again in a moment
            }
            int have = HallPlanner.Have(carry, errand.Shared);
            // Only what is still short is taken, so a repeated Fetch after a busy chest does not
            // take the count twice.
            int short_ = errand.Count - have;
            if (short_ > 0 && errand.From != null && carry != null)
            {
                Take(errand.From, carry, errand.Shared, short_);
            }
            // Going on with less than the count is allowed; going on with none is not.
            if (HallPlanner.Have(carry, errand.Shared) <= 0)
            {
                errand.Need = "hall_need_item:" + errand.Item;
                errand.Phase = HallPhase.Failed;
                return;
            }
            errand.Phase = HallPhase.Deliver;
        }

        /// <summary>Moves up to the wanted number of one item out of a chest into the carry.</summary>
        internal static int Take(Container chest, Inventory carry, string shared, int wanted)
        {
            // A chest in use, or one this client cannot own for writing, gives nothing rather than
            // changing stock someone else holds.
            if (chest == null || carry == null || wanted <= 0 || chest.IsInUse() || !Nearby.OwnForWrite(chest))
            {
                return 0;
            }
            Inventory stock = chest.GetInventory();
            if (stock == null)
            {
                return 0;
            }
            int taken = 0;
            // Copied to a list because stacks are removed from the chest while walking it.
            foreach (ItemDrop.ItemData piece in stock.GetAllItems().ToList())
            {
                if (taken >= wanted)
                {
                    break;
                }
                // Equipped items are never taken, even when the name matches.
                if (piece?.m_shared == null || piece.m_shared.m_name != shared || piece.m_equipped)
                {
                    continue;
                }
                int amount = Mathf.Min(wanted - taken, piece.m_stack);
                if (amount <= 0 || !carry.CanAddItem(piece, amount))
                {
                    continue;
                }
                // The carry gets a clone with the moved amount, and the chest loses that amount
                // only after the carry has accepted it, so a failed add loses nothing.
                ItemDrop.ItemData moved = piece.Clone();
                moved.m_stack = amount;
                if (!carry.AddItem(moved))
                {
                    break;
                }
                stock.RemoveItem(piece, amount);
                taken += amount;
            }
            return taken;
        }

        /// <summary>Moves up to the given number of one item (any item when none is named) from
        /// the carry into a chest, as much of each stack as fits.</summary>
        internal static int Put(Inventory carry, string shared, Container chest, int most)
        {
            if (chest == null || carry == null || chest.IsInUse() || !Nearby.OwnForWrite(chest))
            {
                return 0;
            }
            Inventory stock = chest.GetInventory();
            if (stock == null)
            {
                return 0;
            }
            int put = 0;
            foreach (ItemDrop.ItemData piece in carry.GetAllItems().ToList())
            {
                if (put >= most)
                {
                    break;
                }
                // A null name matches every item, which is how everything is put away at once.
                if (piece?.m_shared == null || (shared != null && piece.m_shared.m_name != shared)
                    || piece.m_equipped)
                {
                    continue;
                }
                int amount = Mathf.Min(most - put, piece.m_stack);
                // Steps down one at a time to the largest part of the stack the chest still has
                // room for, for example 20 wanted and room for 7 puts in 7.
                while (amount > 0 && !stock.CanAddItem(piece, amount))
                {
                    amount--;
                }
                if (amount <= 0)
                {
                    continue;
                }
                ItemDrop.ItemData moved = piece.Clone();
                moved.m_stack = amount;
                if (!stock.AddItem(moved))
                {
                    break;
                }
                carry.RemoveItem(piece, amount);
                put += amount;
            }
            return put;
        }

        /// <summary>
        /// Never uses more than is carried: with 3 carried and 5 asked, 3 are removed and 3 is
        /// returned.
        /// </summary>
        private static int Use(Inventory carry, string shared, int most)
        {
            int used = Mathf.Min(HallPlanner.Have(carry, shared), most);
            if (used > 0)
            {
                carry.RemoveItem(shared, used, -1, true);
            }
            return used;
        }

        private static ZNetView ViewOf(Component target)
        {
            // A fireplace keeps its own view in a private field, which is tried before searching
            // the object and its parents.
            if (target is Fireplace fire && FireView != null)
            {
                ZNetView own = FireView(fire);
                if (own != null && own.IsValid())
                {
                    return own;
                }
            }
            ZNetView view = target != null
                ? target.GetComponent<ZNetView>() ?? target.GetComponentInParent<ZNetView>()
                : null;
            // An invalid view counts as none, so Deliver fails rather than writing to a dead
            // object.
            return view != null && view.IsValid() ? view : null;
        }

        private static void Deliver(HallErrand errand, Character self, Inventory carry)
        {
            ZNetView view = ViewOf(errand.Target);
            if (view == null)
            {
                errand.Phase = HallPhase.Failed;
                return;
            }
            CompanionJobs.Swing(self, errand.Target.transform.position, "interact");
            switch (errand.Act)
            {
                case HallAct.Light:
                    LightUp(errand, view, carry);
                    break;
                case HallAct.FuelFire:
                case HallAct.SmelterFuel:
                case HallAct.OvenFuel:
                    AddFuel(errand, view, carry);
                    break;
                case HallAct.PutOut:
                    // The fire itself tips it over and goes out over its own seconds unless told
                    // otherwise, so this is the model's own off state stood in at the same time.
                    view.ClaimOwnership();
                    // Only the owner writes state 2 and the mod's own off flag; without ownership
                    // nothing is credited and the errand finishes without a count.
                    if (view.IsOwner())
                    {
                        view.GetZDO().Set(ZDOVars.s_state, 2, false);
                        view.GetZDO().Set("MP_HallOut", true);
                        Refresh(errand.Target);
                        errand.Credit = 1;
                    }
                    break;
                case HallAct.Ore:
                    AddOre(errand, view, carry);
                    break;
                case HallAct.CookAdd:
                    AddRaw(errand, view, carry);
                    break;
                case HallAct.CookTake:
                    TakeCooked(errand, view, carry);
                    break;
                case HallAct.Repair:
                    Mend(errand, carry);
                    break;
                case HallAct.Haul:
                case HallAct.Feed:
                    // Haul and Feed always target a chest, so the cast holds for those acts.
                    int moved = Put(carry, errand.Shared, (Container)errand.Target, errand.Count);
                    if (moved <= 0)
                    {
                        errand.Need = "hall_need_room";
                    }
                    // Only hauling is credited; feeding reports zero.
                    errand.Credit = errand.Act == HallAct.Haul ? moved : 0;
                    break;
                case HallAct.Collect:
                case HallAct.Tidy:
                    PickUp(errand, carry);
                    break;
            }
            // A failure above leaves the phase and the reason for Finish to report.
            if (errand.Phase != HallPhase.Deliver)
            {
                return; // failed above, leave it there and say why
            }
            // Made items are stored first; then leftover fetched items go back; otherwise the
            // errand is done.
            if (errand.Made.Count > 0 && errand.StoreTo != null)
            {
                errand.Phase = HallPhase.Store;
            }
            else if (errand.From != null && HallPlanner.Have(carry, errand.Shared) > 0)
            {
                errand.Phase = HallPhase.Return;
            }
            else
            {
                errand.Phase = HallPhase.Done;
            }
        }

        private static void Refresh(Component target)
        {
            // Tells the fire it has had its seconds that run out without asking: it lights itself
            // on its own again and keeps lighting other fires near it, so it has to hear about it.
            if (target is Fireplace fire)
            {
                // An immediate run of the fire's own update picks up the changed state and fuel
                // now rather than on its own next tick.
                fire.Invoke("UpdateFireplace", 0f);
            }
        }

        private static void LightUp(HallErrand errand, ZNetView view, Inventory carry)
        {
            view.ClaimOwnership();
            if (!view.IsOwner())
            {
                return; // someone else holds it; come back to it
            }
            Fireplace fire = (Fireplace)errand.Target;
            ZDO zdo = view.GetZDO();
            // The fire only stays lit while there is fuel to run it on, so fuel goes in first.
            if (errand.Count > 0)
            {
                float had = zdo.GetFloat(ZDOVars.s_fuel, 0f);
                // Fuel is capped at the room left: 10 max with 7.4 had gives room for 2.
                int most = Mathf.FloorToInt(fire.m_maxFuel - had);
                int put = Use(carry, errand.Shared, Mathf.Min(most, errand.Count));
                if (put > 0)
                {
                    // Clamped so the stored fuel never goes over the fire's maximum.
                    zdo.Set(ZDOVars.s_fuel, Mathf.Clamp(had + put, 0f, fire.m_maxFuel));
                }
            }
            // Lit only if fuel is now there, whether just added or already in it.
            if (zdo.GetFloat(ZDOVars.s_fuel, 0f) > 0f)
            {
                zdo.Set(ZDOVars.s_state, 1, false);
                zdo.Set("MP_HallOut", false);
                errand.Credit = 1;
            }
            Refresh(fire);
        }

        private static void AddFuel(HallErrand errand, ZNetView view, Inventory carry)
        {
            float had = view.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
            int most = errand.Target switch
            {
                Fireplace fire => Mathf.FloorToInt(fire.m_maxFuel),
                Smelter smelter => smelter.m_maxFuel,
                CookingStation oven => oven.m_maxFuel,
                _ => 0
            };
            // Room is the maximum less what is in, floored: 10 max with 3.5 had gives 6.
            int room = Mathf.FloorToInt(most - had);
            int used = Use(carry, errand.Shared, Mathf.Min(room, errand.Count));
            for (int i = 0; i < used; i++)
            {
                // One call per unit used, each adding one unit of fuel.
                view.InvokeRPC("RPC_AddFuel");
            }
            // Fuel is credited to no job: a furnace counts its ore, a kitchen its meals.
            errand.Credit = 0;
        }

        private static void AddOre(HallErrand errand, ZNetView view, Inventory carry)
        {
            Smelter smelter = (Smelter)errand.Target;
            int queued = view.GetZDO().GetInt(ZDOVars.s_queued, 0);
            // Never negative, so an overfull queue puts nothing in.
            int room = Mathf.Max(0, smelter.m_maxOre - queued);
            int put = Use(carry, errand.Shared, Mathf.Min(room, errand.Count));
            for (int i = 0; i < put; i++)
            {
                view.InvokeRPC("RPC_AddOre", errand.Item, false);
            }
            // Ore is credited only for a furnace errand.
            errand.Credit = errand.Kind == HallKind.Furnace ? put : 0;
        }

        private static void AddRaw(HallErrand errand, ZNetView view, Inventory carry)
        {
            CookingStation oven = (CookingStation)errand.Target;
            ZDO zdo = view.GetZDO();
            int free = 0;
            for (int i = 0; i < oven.m_slots.Length; i++)
            {
                // An empty slot is one whose stored name is empty.
                if (zdo.GetString("slot" + i, "").Length == 0)
                {
                    free++;
                }
            }
            // Never adds more than there are empty slots.
            int put = Use(carry, errand.Shared, Mathf.Min(free, errand.Count));
            for (int i = 0; i < put; i++)
            {
                view.InvokeRPC("RPC_AddItem", errand.Item, false);
            }
            // The oven cooks one bit at a time on its own, but handed over here it is forgotten
            // whenever the whole line has been cooked, so the pull would stop. It is this mod's
            // own counter and gets the same justice as the rest of its bookkeeping.
            if (put > 0)
            {
                StationQueue.Advance(view, oven, put);
            }
        }

        private static void TakeCooked(HallErrand errand, ZNetView view, Inventory carry)
        {
            CookingStation oven = (CookingStation)errand.Target;
            view.ClaimOwnership();
            if (!view.IsOwner() || ObjectDB.instance == null || carry == null)
            {
                return;
            }
            ZDO zdo = view.GetZDO();
            int taken = 0;
            for (int i = 0; i < oven.m_slots.Length; i++)
            {
                string item = zdo.GetString("slot" + i, "");
                int status = zdo.GetInt("slotstatus" + i, 0);
                // Status zero is still cooking; those are left in the oven.
                if (item.Length == 0 || status == 0)
                {
                    continue; // nothing in it, or very nearly so: let the oven finish that one
                }
                ItemDrop.ItemData made = CompanionJobs.Make(ObjectDB.instance.GetItemPrefab(item), 1);
                // Stops at the first item the carry cannot hold, so the slots after it stay as
                // they were.
                if (made == null || !carry.CanAddItem(made, 1) || !carry.AddItem(made))
                {
                    break;
                }
                // The slot's name, time and status are all cleared, and the visual cleared on
                // every client, so nothing shows food that has been taken.
                zdo.Set("slot" + i, "");
                zdo.Set("slot" + i, 0f);
                zdo.Set("slotstatus" + i, 0);
                view.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", i, "");
                if (!errand.Made.Contains(made.m_shared.m_name))
                {
                    errand.Made.Add(made.m_shared.m_name);
                }
                // Only the wanted item at status 1 is credited; other finished items are still
                // taken and stored.
                if (status == 1 && item == errand.Item)
                {
                    taken++;
                }
            }
            errand.Credit = taken;
        }

        private static void Mend(HallErrand errand, Inventory carry)
        {
            WearNTear worn = (WearNTear)errand.Target;
            // Anything already at almost full health counts as done without using an item.
            if (worn.GetHealthPercentage() >= 0.999f)
            {
                return; // someone has mended it in the meantime
            }
            if (HallPlanner.Have(carry, errand.Shared) < 1)
            {
                errand.Need = "hall_need_item:" + errand.Item;
                errand.Phase = HallPhase.Failed;
                return;
            }
            // The item is used only when the repair actually took place.
            if (worn.Repair())
            {
                Use(carry, errand.Shared, 1);
                Piece piece = worn.GetComponent<Piece>();
                if (piece != null)
                {
                    piece.m_placeEffect.Create(worn.transform.position, worn.transform.rotation);
                }
                errand.Credit = 1;
            }
        }

        private static void PickUp(HallErrand errand, Inventory carry)
        {
            // ItemDrop.Pickup would put it in *our* inventory, which here is the monster's.
            if (!(errand.Target is ItemDrop drop) || drop == null || carry == null || drop.m_itemData == null)
            {
                errand.Phase = HallPhase.Failed;
                return;
            }
            ZNetView view = drop.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                errand.Phase = HallPhase.Failed;
                return;
            }
            view.ClaimOwnership();
            if (!view.IsOwner() || !carry.CanAddItem(drop.m_itemData))
            {
                errand.Phase = HallPhase.Failed;
                return;
            }
            // The whole stack is taken as one clone, at its full count.
            ItemDrop.ItemData taken = drop.m_itemData.Clone();
            taken.m_stack = drop.m_itemData.m_stack;
            if (!carry.AddItem(taken))
            {
                errand.Phase = HallPhase.Failed;
                return;
            }
            // Removing it from whoever owns it elsewhere is mutual, so it cannot also be taken
            // there a moment later.
            ZNetScene.instance?.Destroy(drop.gameObject);
            errand.Made.Add(taken.m_shared.m_name);
            // The target is cleared because the drop is gone; Step then sees no target during
            // Deliver.
            errand.Target = null;
        }

        private static void Store(HallErrand errand, Inventory carry)
        {
            // Into the chosen chest first, as much of each made item as fits.
            foreach (string name in errand.Made)
            {
                Put(carry, name, errand.StoreTo, int.MaxValue);
            }
            // The rest of what was made goes into the chests beside it rather than being carried
            // back, which on a long round is a walk there and back for nothing.
            List<Container> chests = HallChests.Of(errand.Board);
            foreach (string name in errand.Made)
            {
                if (HallPlanner.Have(carry, name) <= 0)
                {
                    continue;
                }
                foreach (Container chest in chests)
                {
                    // Only chests of this board within 6 of the chosen one take the overflow;
                    // anything that fits nowhere stays carried.
                    if (chest != errand.StoreTo
                        && Utils.DistanceXZ(chest.transform.position, errand.StoreTo.transform.position) < 6f)
                    {
                        Put(carry, name, chest, int.MaxValue);
                    }
                }
            }
            errand.Phase = HallPhase.Done;
        }

        private static void Return(HallErrand errand, Inventory carry)
        {
            if (errand.From != null)
            {
                // Whatever does not fit stays carried; the errand is done either way.
                Put(carry, errand.Shared, errand.From, int.MaxValue);
            }
            errand.Phase = HallPhase.Done;
        }

        // ---- what reaches people ----

        internal static void Finish(HallErrand errand)
        {
            if (errand == null)
            {
                return;
            }
            // The target is freed first, even when there is no board left to report to.
            HallPlanner.Free(errand.Target);
            if (errand.Board == null || !errand.Board.Standing)
            {
                return; // the board went; nothing to report to, and nothing should be shown off it
            }
            // The happy end credits as made, including what was carried back out, so that the
            // job is not asked for a second time while the stores still hold it.
            if (errand.Phase == HallPhase.Failed)
            {
                // A failure is reported only with a reason, and always for zero.
                if (errand.Need != null)
                {
                    errand.Board.Report(errand.JobId, 0, errand.Need);
                }
                return;
            }
            HallJob job = errand.Board.Plan.Find(errand.JobId);
            // Credit is passed only for a job still on the plan that is counted; otherwise zero.
            bool counted = job != null && job.Counted;
            errand.Board.Report(errand.JobId, counted ? errand.Credit : 0, errand.Need);
        }

        // ---- the old errand, for work that belongs on the floor ----

        internal static void Dump(Inventory carry, HallBoardPost board, Character self)
        {
            if (carry == null || board == null || !board.Standing)
            {
                return;
            }
            List<Container> chests = HallChests.Of(board);
            // The rest of the kit goes back where it came from before the work starts, so the
            // stores say what is really in them while it runs.
            foreach (ItemDrop.ItemData piece in carry.GetAllItems().ToList())
            {
                // Equipped items stay with the helper.
                if (piece?.m_shared == null || piece.m_equipped)
                {
                    continue;
                }
                // Each stack goes to the board chest chosen for it from the helper's position; a
                // stack with no chest stays carried.
                Container into = HallChests.Room(chests, piece, self.transform.position);
                if (into != null)
                {
                    Put(carry, piece.m_shared.m_name, into, int.MaxValue);
                }
            }
        }
    }
}
