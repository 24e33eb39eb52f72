using System.Collections.Generic;
using UnityEngine;
using Jotunn.Utils;
using System;

namespace CysaRa.Content
{
    /// <summary>
    /// What a companion does with the crops and sapling plans near the spot where it was put to
    /// work. It picks ripe field crops and replants them. It tills ground where a plan needs it,
    /// sows plans, and carries its produce to a chest nearby.
    ///
    /// A crop and a plan are told apart through Plans before anything is done with them.
    /// </summary>
    internal static class CompanionGarden
    {
        /// <summary>
        /// How far around the companion the nearby passes reach, and how many they handle at once.
        /// </summary>
        private const float BatchReach = 3f;
        /// <summary>
        /// Each nearby pass handles at most this many crops or plans, so one action stays short.
        /// </summary>
        private const int BatchMost = 8;
        private static int _mask;

        /// <summary>What counts as IN the garden, from config. Read where it is used, so changing it applies.</summary>
        internal static float Radius { get { return CompanionOptions.GardenReach; } }

        /// <summary>The layers the scans look through.</summary>
        private static int Mask
        {
            get
            {
                // Zero doubles as "not looked up yet", so the layer lookup happens on first use
                // and is then cached.
                if (_mask == 0) _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "item");
                return _mask;
            }
        }

        // Scratch buffer for the Colliders a sphere finds, grown as needed.
        private static Collider[] Hits = new Collider[2048];

        // The buffer and result lists of the nearby passes. They are kept apart from the scan's,
        // because they run while the scan's results are still in use.
        private static readonly Collider[] Close = new Collider[512];
        /// <summary>
        /// These are filled by Around and are kept apart from Ripe and Planned, because the nearby
        /// passes run while Choose's scan results may still be referenced.
        /// </summary>
        private static readonly List<Pickable> CloseRipe = new List<Pickable>();
        private static readonly List<Piece> ClosePlans = new List<Piece>();

        private static readonly List<Pickable> Ripe = new List<Pickable>();

        // Plans found by the last scan.
        private static readonly List<Piece> Planned = new List<Piece>();

        // Cached by the name of the tool's piece table.
        private static readonly Dictionary<string, TerrainOp> Tillers = new Dictionary<string, TerrainOp>();

        // Tested once per collider, so a set rather than a list.
        private static readonly HashSet<int> Seen = new HashSet<int>();

        /// <summary>
        /// Fills Ripe and Planned from everything within Radius of the job's place. A Pickable and
        /// a Piece are each counted once, however many colliders they have.
        /// </summary>
        private static void Scan(Vector3 at)
        {
            Ripe.Clear();
            Planned.Clear();
            // MapSaplings runs before the filters below, since IsFieldCrop and the replant checks
            // depend on the crop-to-sapling map.
            CompanionFarm.MapSaplings();

            // Everything in reach, in one physics query. The buffer grows if a yard is denser
            // than it.
            int n = Physics.OverlapSphereNonAlloc(at, Radius, Hits, Mask, QueryTriggerInteraction.Collide);
            // A full buffer may mean the query was cut short, so the buffer is doubled and the
            // query repeated: 2048, 4096, and so on, stopping at 65536.
            while (n >= Hits.Length && Hits.Length < 65536) { Hits = new Collider[Hits.Length * 2]; n = Physics.OverlapSphereNonAlloc(at, Radius, Hits, Mask, QueryTriggerInteraction.Collide); }

            HashSet<int> seen = Seen;
            seen.Clear();
            for (int i = 0; i < n; i++)
            {
                Collider col = Hits[i];
                if (col == null) continue;
                // A collider with a Pickable parent is treated only as a crop and is never also
                // considered as a plan.
                Pickable p = col.GetComponentInParent<Pickable>();
                if (p != null)
                {
                    // The id is added before the ripeness checks, so a second collider of the same
                    // crop is skipped even when the first one was rejected.
                    if (!seen.Add(p.GetInstanceID())) continue;
                    if (!CompanionFarm.IsFieldCrop(p) || p.GetPicked() || !p.CanBePicked()) continue;
                    if (Plans.IsPlan(p)) continue;
                    Ripe.Add(p);
                    continue;
                }
                Piece pc = col.GetComponentInParent<Piece>();
                if (pc == null || !seen.Add(pc.GetInstanceID())) continue;
                // Only pieces that grow into plants can be plans to sow; other building pieces are
                // ignored.
                if (pc.GetComponent<Plant>() == null) continue;
                if (!Plans.IsPlan(pc)) continue;  // A plant already in the ground, not one to sow.
                Planned.Add(pc);
            }
        }

        /// <summary>The text shown on the work sign: what is planned, what is ripe, and what is missing.</summary>
        internal static string Summary(Vector3 at)
        {
            Scan(at);
            // The count of gardeners is taken at the same place as the scan, so the sign speaks
            // only of its own garden.
            int on = CompanionJobs.WorkingAt(JobKind.Gardener, at).Count;
            string out_ = Loc.T("jobs_sign_status", Planned.Count, Ripe.Count);
            if (on == 0) out_ += "\n" + Loc.T("jobs_sign_nobody");
            if (!Plans.Allowed) out_ += "\n" + Loc.T("jobs_sign_no_plans");
            return out_;
        }

        /// <summary>A tool in the bag that can place the sapling, found by what it builds rather than by its name.</summary>
        internal static ItemDrop.ItemData Tool(Container bag, string saplingName)
        {
            Inventory inv = bag == null ? null : bag.GetInventory();
            // With no bag, no inventory or no sapling name, no tool is reported, which callers
            // read as "missing".
            if (inv == null || string.IsNullOrEmpty(saplingName)) return null;
            // A worn-out tool is returned only when no usable one is carried, so the caller can
            // tell "worn out" from "missing".
            ItemDrop.ItemData broken = null;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                PieceTable table = item != null && item.m_shared != null ? item.m_shared.m_buildPieces : null;
                if (table == null || table.m_pieces == null || !Plants(table, saplingName)) continue;
                // A tool without durability always counts as usable.
                if (!item.m_shared.m_useDurability || item.m_durability > 0f) return item;
                // Only the last worn-out match is kept, and it is used only when no usable tool
                // turns up.
                broken = item;
            }
            return broken;
        }

        /// <summary>
        /// Names are compared exactly with the piece prefab's name; an instantiated clone's name
        /// would not match.
        /// </summary>
        private static bool Plants(PieceTable table, string saplingName)
        {
            GameObject[] pcs = table.m_pieces.ToArray();
            for (int i = 0; i < pcs.Length; i++)
            {
                GameObject gameObject = pcs[i];
                if (gameObject != null && gameObject.name == saplingName) return true;
            }
            return false;
        }

        /// <summary>Whether the tool is there and not worn out.</summary>
        private static bool Usable(ItemDrop.ItemData tool) { return tool != null && (!tool.m_shared.m_useDurability || tool.m_durability > 0f); }

        /// <summary>
        /// Wears the tool down by one use, at least 0.5, scaled by the game's durability rate. The
        /// companion says so when the tool is worn out.
        /// </summary>
        private static void Wear(Character self, ItemDrop.ItemData tool)
        {
            if (tool == null || !tool.m_shared.m_useDurability) return;
            // The drain is never less than 0.5; with a game durability rate of 1 and a tool drain
            // of 0.2, one use costs 0.5.
            float drain = Mathf.Max(tool.m_shared.m_useDurabilityDrain, 0.5f);
            // Durability is clamped at zero, so a worn-out tool never goes negative.
            tool.m_durability = Mathf.Max(0f, tool.m_durability - drain * Game.m_durabilityRate);
            if (tool.m_durability <= 0f) CompanionVoice.Remark(self, Loc.T("jobs_say_tool_worn"));
        }

        /// <summary>
        /// The tool's tilling piece, found by what its terrain operation does rather than by its name.
        /// </summary>
        private static TerrainOp Tiller(ItemDrop.ItemData tool)
        {
            PieceTable table = tool != null && tool.m_shared != null ? tool.m_shared.m_buildPieces : null;
            if (table == null || table.m_pieces == null) return null;
            // Tools that share one piece table share one cache entry; a table with no tilling
            // piece is cached as null and not searched again.
            string key = table.name;
            TerrainOp cached;
            if (Tillers.TryGetValue(key, out cached)) return cached;
            TerrainOp found = null;
            GameObject[] options = table.m_pieces.ToArray();
            for (int i = 0; i < options.Length; i++)
            {
                TerrainOp op = options[i] != null ? options[i].GetComponent<TerrainOp>() : null;
                if (op == null || op.m_settings == null) continue;
                // Cultivates without raising the ground.
                if (op.m_settings.m_paintType == TerrainModifier.PaintType.Cultivate && !op.m_settings.m_raise) { found = op; break; }
            }
            Tillers[key] = found;
            return found;
        }

        /// <summary>
        /// Whether the plan needs cultivated ground that is not cultivated yet. A seed bed under
        /// the spot counts as ready, and the heightmap is asked otherwise.
        /// </summary>
        private static bool NeedsTilling(Piece piece, Plant plant, Vector3 spot)
        {
            // Only a plan that asks for cultivated ground, on the piece or on its Plant, is
            // checked further.
            if (!piece.m_cultivatedGroundOnly && (plant == null || !plant.m_needCultivatedGround)) return false;
            float depth; Transform bed;
            if (SeedBed.Under(spot, out depth, out bed)) return false;
            Heightmap hmap = Heightmap.FindHeightmap(spot);
            // With no heightmap under the spot, no tilling is asked for.
            return hmap != null && !hmap.IsCultivated(spot);
        }

        /// <summary>
        /// Whether a crop may be picked. A crop that grows back by itself always may. A crop that
        /// goes away when picked may be picked only when it can be replanted: a usable tool is
        /// carried, and there is seed, the crop is its own seed, or plans are allowed. When it may
        /// not, what is missing is handed back.
        /// </summary>
        private static bool Replantable(Pickable pickable, Container bag, Vector3 at, out string needKey, out string needItem)
        {
            needKey = null; needItem = "";
            // A crop with a respawn time grows back in place, so nothing has to be replanted and
            // no tool or seed is needed.
            if (pickable.m_respawnTimeMinutes > 0f) return true;
            GameObject sapling; string seed; int amountPer;
            // A crop with no known sapling cannot be replanted, and picking it is not held back.
            if (!CompanionFarm.SaplingFor(CompanionFarm.PrefabOf(pickable.gameObject), out sapling, out seed, out amountPer)) return true;
            ItemDrop.ItemData tool = Tool(bag, sapling.name);
            if (!Usable(tool))
            {
                // The key tells the player whether the tool is missing or only worn out.
                needKey = tool == null ? "jobs_need_tool" : "jobs_need_tool_worn";
                return false;
            }
            // Enough seed means at least amountPer on hand. A seed crop, where the picked item is
            // itself the seed, or permission to leave a plan, also allows picking.
            if (CompanionFarm.Seeds(bag, at, seed) >= amountPer || CompanionFarm.SeedCrop(pickable) || Plans.Allowed) return true;
            needKey = "jobs_need_seed"; needItem = seed;
            return false;
        }

        /// <summary>
        /// What to do next, decided fresh each time rather than carried in a plan. The choice is
        /// written to the job rather than returned.
        /// </summary>
        internal static void Choose(JobState job, Character self, Humanoid body, Container bag, long ownerId)
        {
            Vector3 at = job.At;
            Inventory stock = bag.GetInventory();
            // Without an inventory nothing is chosen, and the job's step and need are left as they
            // were.
            if (stock == null) return;
            Scan(at);

            // What is lacking, as a text key and the item it names.
            string needKey = null, needItem = null;

            int produce = 0;
            foreach (ItemDrop.ItemData carried in stock.GetAllItems())
            {
                if (carried == null || carried.m_equipped) continue;
                // Counted per stack, not per item: three stacks of any size count as 3.
                if (CompanionFarm.IsProduce(carried)) ++produce;
            }

            bool full = !stock.HaveEmptySlot();
            Vector3 here = self.transform.position;

            Pickable crop = null;
            float best = float.MaxValue;
            foreach (Pickable p in Ripe)
            {
                // Skipped holds things that were told to wait; only crops the owner is allowed to
                // reach are taken.
                if (p == null || job.Skipped(p) || !CompanionSense.OwnerCanAccess(p.transform.position, ownerId)) continue;
                // A crop that could not be replanted is left where it is.
                string gk, gi;
                if (!Replantable(p, bag, at, out gk, out gi))
                {
                    // The first thing found missing is the one named.
                    if (needKey == null) { needKey = gk; needItem = gi; }
                    continue;
                }
                float d = (p.transform.position - here).sqrMagnitude;
                // Squared distance is enough to find the nearest one.
                if (d < best) { crop = p; best = d; }
            }
            // Produce goes to a chest when the bag is full, holds four or more stacks of it, or
            // there is nothing to pick.
            if (produce > 0 && (full || produce >= 4 || crop == null))
            {
                Container box = RoomyChest(bag, at, ownerId);
                // Storing clears any named need, since the companion has something to do.
                if (box != null) { job.Begin(JobStep.Store, box, ""); CompanionJobs.SetNeed(job, null, null); return; }
                // With a full bag and no chest there is nothing else to do, so the need is named
                // and picking and planting are not tried.
                if (full) { CompanionJobs.SetNeed(job, "jobs_need_room", ""); return; }
            }

            Piece plan = null;
            best = float.MaxValue;
            foreach (Piece p in Planned)
            {
                if (p == null || job.Skipped(p) || !CompanionSense.OwnerCanAccess(p.transform.position, ownerId)) continue;
                string seedName = CompanionFarm.PrefabOf(p.gameObject);
                ItemDrop.ItemData planTool = Tool(bag, seedName);
                if (!Usable(planTool))
                {
                    if (needKey == null) { needKey = planTool == null ? "jobs_need_tool" : "jobs_need_tool_worn"; needItem = ""; }
                    continue;
                }
                string shortOf;
                if (!Affordable(p, bag, at, out shortOf))
                {
                    if (needKey == null) { needKey = "jobs_need_seed"; needItem = shortOf; }
                    continue;
                }
                float d = (p.transform.position - here).sqrMagnitude;
                if (d < best) { plan = p; best = d; }
            }

            // Sowing a plan comes before picking, since a pick may itself leave a new plan behind.
            if (plan != null) { job.Begin(JobStep.Plant, plan, SeedOf(plan)); CompanionJobs.SetNeed(job, null, null); return; }
            // Nothing is picked into a full bag.
            if (crop != null && !full) { job.Begin(JobStep.Harvest, crop, CropName(crop)); CompanionJobs.SetNeed(job, null, null); return; }

            // Produce with nowhere to go: either there is no chest, or no chest has room.
            if (needKey == null && produce > 0 && RoomyChest(bag, at, ownerId) == null) { needKey = CompanionJobs.Chests(at, ownerId).Count == 0 ? "jobs_need_chest" : "jobs_need_room"; needItem = ""; }
            // Said only when the missing tool is new, not on every check against the same cause.
            if (needKey == "jobs_need_tool" && !job.Need.StartsWith("jobs_need_tool|")) CompanionVoice.Remark(self, Loc.T("jobs_say_need_tool"));
            // A null key clears the need.
            CompanionJobs.SetNeed(job, needKey, needItem);
            // Nothing to do right now: look again in a few seconds.
            job.RestUntil = Time.time + 3f;
        }

        /// <summary>The crop's name, taken from the item it drops, or its hover name.</summary>
        private static string CropName(Pickable crop)
        {
            ItemDrop drop = crop.m_itemPrefab != null ? crop.m_itemPrefab.GetComponent<ItemDrop>() : null;
            // Any missing link in the drop's chain falls back to the hover name.
            return drop?.m_itemData?.m_shared?.m_name ?? crop.GetHoverName();
        }

        /// <summary>
        /// The name of the plan's first resource, or the plan's own name.
        /// </summary>
        private static string SeedOf(Piece plan)
        {
            Piece.Requirement cost = plan.m_resources != null && plan.m_resources.Length > 0 ? plan.m_resources[0] : null;
            // Only the first resource is named, even when the plan costs more.
            return cost?.m_resItem?.m_itemData?.m_shared?.m_name ?? plan.m_name;
        }

        /// <summary>Whether there is seed for everything the plan needs. If not, the missing name is handed back.</summary>
        private static bool Affordable(Piece plan, Container bag, Vector3 at, out string missing)
        {
            missing = "";
            // A plan with no resources costs nothing.
            if (plan.m_resources == null) return true;
            foreach (Piece.Requirement req in plan.m_resources)
            {
                // Empty entries and zero or negative amounts cost nothing and are passed over.
                if (req?.m_resItem == null || req.m_amount <= 0) continue;
                string seed = req.m_resItem.m_itemData.m_shared.m_name;
                // The first resource that is short stops the check, and only that one is named.
                if (CompanionFarm.Seeds(bag, at, seed) < req.m_amount) { missing = seed; return false; }
            }
            return true;
        }

        /// <summary>
        /// Pays every resource the plan costs.
        /// </summary>
        private static bool Pay(Piece plan, Container bag, Vector3 at)
        {
            if (plan.m_resources == null) return true;
            foreach (Piece.Requirement req in plan.m_resources)
            {
                if (req?.m_resItem == null || req.m_amount <= 0) continue;
                // Seed is taken through PaySeeds from the bag and from around the job's place, the
                // same sources Seeds counts.
                CompanionFarm.PaySeeds(bag, at, req.m_resItem.m_itemData.m_shared.m_name, req.m_amount);
            }
            return true;
        }

        /// <summary>
        /// The chest the carried produce should go to. First comes a chest labelled for one of the
        /// items. Otherwise it is the chest with the most room for them, where a stack already
        /// there counts more.
        /// </summary>
        private static Container RoomyChest(Container bag, Vector3 at, long ownerId)
        {
            Inventory stock = bag.GetInventory();
            List<ItemDrop.ItemData> produce = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData item in stock.GetAllItems())
            {
                if (item == null || item.m_equipped) continue;
                if (CompanionFarm.IsProduce(item)) produce.Add(item);
            }
            // With no produce carried there is no chest to find.
            if (produce.Count == 0) return null;
            List<Container> chests = CompanionJobs.Chests(at, ownerId);
            // A chest labelled for what is carried comes first.
            foreach (ItemDrop.ItemData item in produce)
            {
                Container labelled = StorageRoutes.HomeFor(item, chests);
                // The first carried item with a labelled home decides, even if other items would
                // go elsewhere.
                if (labelled != null) return labelled;
            }
            Container best = null;
            int bestWeight = -1;
            foreach (Container c in chests)
            {
                Inventory inv = c.GetInventory();
                if (inv == null) continue;
                // A labelled chest is used only if it already holds some of the produce.
                if (StorageRoutes.Labelled(c) && !HoldsAny(inv, produce)) continue;
                int weight = 0;
                foreach (ItemDrop.ItemData item in produce)
                {
                    if (!inv.CanAddItem(item)) continue;
                    // A kind already in the chest scores 3 and a new one 1, so a chest that can
                    // take two matching kinds (6) beats one that can take three new kinds (3).
                    weight += inv.CountItems(item.m_shared.m_name) > 0 ? 3 : 1;
                }
                // A chest that can take none of the produce scores 0 and is never chosen; on a tie
                // the first chest found is kept.
                if (weight > bestWeight && weight > 0) { best = c; bestWeight = weight; }
            }
            return best;
        }

        /// <summary>Whether the chest already holds any of the kinds in the load.</summary>
        private static bool HoldsAny(Inventory stock, List<ItemDrop.ItemData> produce)
        {
            foreach (ItemDrop.ItemData item in produce)
            {
                if (stock.CountItems(item.m_shared.m_name) > 0) return true;
            }
            return false;
        }

        /// <summary>Whether an item should go into this chest. That is so if the chest already holds it and it fits. Otherwise it is so if this chest is the item's labelled home, or if no chest is labelled for it and this one is unlabelled.</summary>
        private static bool BelongsIn(ItemDrop.ItemData item, Container chest, List<Container> chests)
        {
            Inventory inv = chest.GetInventory();
            if (inv != null && inv.ContainsItemByName(item.m_shared.m_name) && StorageRoutes.Fits(chest, item)) return true;
            // The list passed in is changed: the chest is added so HomeFor can return it.
            if (!chests.Contains(chest)) chests.Add(chest);
            Container home = StorageRoutes.HomeFor(item, chests);
            // A labelled home elsewhere means this chest is not the item's place.
            if (home != null) return home == chest;
            return !StorageRoutes.Labelled(chest);
        }

        internal static void Act(JobState job, Character self, Humanoid body, Container bag, long ownerId)
        {
            switch (job.Step)
            {
                case JobStep.Harvest:
                    // The chosen crop is picked first; the nearby pass then picks around where the
                    // companion now stands.
                    Harvest(job, self, body, bag, (Pickable)job.Target, ownerId);
                    HarvestNear(job, self, body, bag, ownerId);
                    break;
                case JobStep.Plant:
                    // Plans nearby are sown only once this one has been.
                    if (Plant(job, self, bag, (Piece)job.Target, ownerId)) PlantNear(job, self, bag, ownerId);
                    break;
                case JobStep.Store:
                    Container box = (Container)job.Target;
                    List<Container> chests = CompanionJobs.Chests(job.At, ownerId);
                    int sent = CompanionWork.StockWhere(bag, box, ownerId, (ItemDrop.ItemData item) => CompanionFarm.IsProduce(item) && CompanionGarden.BelongsIn(item, box, chests));
                    // When nothing moved, this chest is set aside for 60 seconds so it is not
                    // tried again at once.
                    if (sent == 0) { job.Rest(box, 60f); break; }
                    CompanionJobs.Swing(self, box.transform.position, "interact");
                    CompanionJobs.Note(job, "jobs_log_stored", "", sent);
                    break;
            }
        }

        /// <summary>Picks one crop and replants it if it does not grow back by itself.</summary>
        private static void Harvest(
            JobState job,
            Character self,
            Humanoid body,
            Container bag,
            Pickable crop,
            long ownerId)
        {
            // A crop picked or no longer ripe since it was chosen is quietly dropped.
            if (crop == null || body == null || crop.GetPicked() || !crop.CanBePicked()) return;
            ZNetView zn = crop.GetComponent<ZNetView>();
            // Without a valid network view the crop cannot be claimed or changed.
            if (zn == null || !zn.IsValid()) return;

            string prefab = CompanionFarm.PrefabOf(crop.gameObject);
            Vector3 pos = crop.transform.position;
            Quaternion rot = crop.transform.rotation;
            // respawning is true when the crop does not grow back by itself, and so must be
            // replanted.
            bool respawning = crop.m_respawnTimeMinutes <= 0f;
            string name = CropName(crop);

            // Taken from the crop before it is picked, since picking may remove it.
            zn.ClaimOwnership();
            CompanionJobs.Swing(self, pos, "interact");
            // A failed interaction that left the crop unpicked makes it wait 30 seconds before it
            // is tried again.
            if (!crop.Interact(body, false, false) && !crop.GetPicked()) { job.Rest(crop, 30f); return; }
            CompanionLevels.Earn(self, 2f);
            CompanionJobs.Note(job, "jobs_log_picked", name);

            // The replant uses the spot and facing saved before the pick.
            if (respawning) Replant(job, self, bag, prefab, pos, rot, ownerId);
        }

        /// <summary>
        /// Gathers the ripe crops and plans close to a spot into CloseRipe and ClosePlans.
        /// The callers copy the lists before working through them.
        /// </summary>
        private static void Around(Vector3 pos)
        {
            CloseRipe.Clear();
            ClosePlans.Clear();
            // The Close buffer is not grown, so a pass sees at most 512 colliders.
            int n = Physics.OverlapSphereNonAlloc(pos, BatchReach, Close, Mask, QueryTriggerInteraction.Collide);
            HashSet<int> seen = Seen;
            seen.Clear();
            for (int i = 0; i < n; i++)
            {
                Collider col = Close[i];
                if (col == null) continue;
                Pickable p = col.GetComponentInParent<Pickable>();
                if (p != null)
                {
                    if (!seen.Add(p.GetInstanceID())) continue;
                    if (!CompanionFarm.IsFieldCrop(p) || p.GetPicked() || !p.CanBePicked()) continue;
                    if (Plans.IsPlan(p)) continue;
                    CloseRipe.Add(p);
                    continue;
                }
                Piece pc = col.GetComponentInParent<Piece>();
                if (pc == null || !seen.Add(pc.GetInstanceID())) continue;
                if (pc.GetComponent<Plant>() == null || !Plans.IsPlan(pc)) continue;
                ClosePlans.Add(pc);
            }
        }

        /// <summary>Whether a spot is within the garden's reach of the job's place.</summary>
        private static bool InGarden(JobState job, Vector3 spot) { return (spot - job.At).sqrMagnitude <= Radius * Radius; }

        private static void HarvestNear(
            JobState job,
            Character self,
            Humanoid body,
            Container bag,
            long ownerId)
        {
            // Centred on the companion and not on the job's place, so each crop is also checked
            // against the garden's reach.
            Around(self.transform.position);
            // Harvest can replant, which runs scans of its own, so the results are copied first.
            List<Pickable> todo = new List<Pickable>(CloseRipe);
            int picked = 0;
            foreach (Pickable p in todo)
            {
                if (picked >= BatchMost) break;
                // A full bag ends the pass.
                Inventory stock = bag.GetInventory();
                if (stock == null) break;
                if (!stock.HaveEmptySlot()) break;
                // A full bag ends the pass at once.
                if (p == null || job.Skipped(p) || !InGarden(job, p.transform.position)) continue;
                if (!CompanionSense.OwnerCanAccess(p.transform.position, ownerId)) continue;
                // A crop that could not be replanted is skipped.
                string world; string grown;
                // Crops that cannot be replanted are passed over quietly here; only Choose names
                // what is missing.
                if (!Replantable(p, bag, job.At, out world, out grown)) continue;
                Harvest(job, self, body, bag, p, ownerId);
                picked++;
            }
        }

        private static void PlantNear(
            JobState job,
            Character self,
            Container bag,
            long ownerId)
        {
            Around(self.transform.position);
            List<Piece> todo = new List<Piece>(ClosePlans);
            int sown = 0;
            foreach (Piece p in todo)
            {
                if (sown >= BatchMost) break;
                // An earlier Plant in this pass may already have completed this plan.
                if (p == null || job.Skipped(p) || !Plans.IsPlan(p)) continue;
                if (!InGarden(job, p.transform.position)) continue;
                if (!CompanionSense.OwnerCanAccess(p.transform.position, ownerId)) continue;
                // What Plant would stop at is checked first.
                if (NeedsTilling(p, p.GetComponent<Plant>(), p.transform.position)) continue;
                string short_;
                if (!Affordable(p, bag, job.At, out short_)) continue;
                if (Plant(job, self, bag, p, ownerId)) sown++;
            }
        }

        /// <summary>
        /// Places the sapling of what was just picked on the same spot. If there is seed in stock
        /// or dropped nearby, the sapling is paid for and the tool is worn. If not, and plans are
        /// allowed, the sapling is marked as a plan. The new piece gets the owner as its creator
        /// unless it has one already.
        /// </summary>
        private static void Replant(JobState job, Character self, Container bag, string grown, Vector3 spot, Quaternion facing, long ownerId)
        {
            GameObject sapling; string seed; int amountPer;
            // Only crops with a known sapling are replanted.
            if (!CompanionFarm.SaplingFor(grown, out sapling, out seed, out amountPer)) return;
            ItemDrop.ItemData tool = Tool(bag, sapling.name);
            // A worn-out tool is the same refusal as a missing one.
            if (!Usable(tool)) return;
            bool paid = CompanionFarm.Seeds(bag, job.At, seed) >= amountPer;
            // Seed dropped on the spot is used only when the bag and nearby stock fall short.
            bool gift = !paid && CysaRa.Content.Harvest.TakeDropped(spot, seed, amountPer);

            // With no seed, only a plan can be left, and only where plans are allowed.
            if (!paid && !gift && !Plans.Allowed) return;

            GameObject planted = UnityEngine.Object.Instantiate(sapling, spot, facing);
            // The sapling is placed before any seed is paid.
            if (planted == null) return;
            Piece planting = planted.GetComponent<Piece>();

            // The piece belongs to the player the companion works for.
            ZDO pieceZdo = CompanionJobs.ZdoOf(planting);
            // An existing creator is kept, and an owner id of 0 is never written.
            if (pieceZdo != null && ownerId != 0L && pieceZdo.GetLong(ZDOVars.s_creator) == 0L) pieceZdo.Set(ZDOVars.s_creator, ownerId);

            if (paid || gift)
            {
                // Dropped seed is taken by TakeDropped itself, so only seed from stock is paid
                // here.
                if (paid) CompanionFarm.PaySeeds(bag, job.At, seed, amountPer);
                Wear(self, tool);
                CompanionJobs.Note(job, "jobs_log_planted", seed);
            }
            else if (planting != null) { Plans.Mark(planting); CompanionJobs.Note(job, "jobs_log_marked", seed); }
        }

        /// <summary>
        /// Finishes one plan. Where the sapling needs it, the ground is tilled first. Then the
        /// plan is paid for and completed.
        ///
        /// Without a usable tool nothing is done and false is returned.
        /// </summary>
        private static bool Plant(JobState job, Character self, Container bag, Piece plan, long ownerId)
        {
            // Anything no longer a plan, for example one already completed, is refused.
            if (plan == null || !Plans.IsPlan(plan)) return false;
            string seedName = CompanionFarm.PrefabOf(plan.gameObject);

            ItemDrop.ItemData tool = Tool(bag, seedName);
            if (!Usable(tool)) return false;

            Plant plant = plan.GetComponent<Plant>();
            Vector3 spot = plan.transform.position;

            string short_;
            bool tiled = NeedsTilling(plan, plant, spot);
            if (tiled)
            {
                TerrainOp tiller = Tiller(tool);
                // The tool cannot till, so only this plan waits and the need is named.
                if (tiller == null)
                {
                    // Only this plan waits 120 seconds; other plans can still be chosen.
                    job.Rest(plan, 120f);
                    CompanionJobs.SetNeed(job, "jobs_need_tilled", "");
                    return false;
                }
                // Tills the ground. The sapling waits for a later visit that finds the ground tilled.
                UnityEngine.Object.Instantiate(tiller.gameObject, spot, Quaternion.identity);
                Wear(self, tool);
                CompanionJobs.Swing(self, spot, "swing_hoe");
                // The plan waits 2 seconds, then the next visit finds the ground tilled and sows.
                job.Rest(plan, 2f);
                return false;
            }
            // Seed may have run out since the plan was chosen, so it is checked again before
            // paying.
            if (!Affordable(plan, bag, job.At, out short_)) { job.Rest(plan, 30f); return false; }

            // The label is read before Complete, which may change the piece.
            string seedLabel = SeedOf(plan);
            Pay(plan, bag, job.At);
            Plans.Complete(plan);
            ZDO zdo = CompanionJobs.ZdoOf(plan);

            // The plant time is set to the network's current time, so growth counts from this
            // moment.
            if (zdo != null && ZNet.instance != null) zdo.Set(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks);

            Wear(self, tool);
            CompanionJobs.Swing(self, spot, "interact");
            CompanionLevels.Earn(self, 2f);
            CompanionJobs.Note(job, "jobs_log_planted", seedLabel);
            return true;
        }
    }
}
