using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Companions chop and mine with the tools they carry. The arithmetic is the
    /// best tool's tier against the target's minimum tier and nothing else: an
    /// axe for trees, logs and stumps, a pickaxe for rocks and deposits. Worn
    /// tools, and when asked worn gear, are mended at a bench in reach.
    /// </summary>
    internal static class CompanionLabour
    {
        internal const float Reach = 3f;
        internal const float SwingSeconds = 1.6f;
        internal const float MendBelow = 0.5f;

        private static readonly Dictionary<int, float> LeftAlone = new Dictionary<int, float>();

        internal static bool Usable(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null)
            {
                return false;
            }

            // Items that do not use durability are always usable, even at 0.
            return !item.m_shared.m_useDurability || item.m_durability > 0f;
        }

        /// <summary>
        /// The best tool of a kind. Tier first — it is the whole arithmetic —
        /// and damage against the same tier.
        /// </summary>
        internal static ItemDrop.ItemData Tool(Container bag, Humanoid body, Skills.SkillType skill)
        {
            ItemDrop.ItemData best = null;
            float bestDamage = 0f;
            // The bag is searched before the body. When two tools are equal, the first one found
            // stays, because the comparison is strict.
            foreach (Inventory inventory in new[] { bag != null ? bag.GetInventory() : null, body != null ? body.GetInventory() : null })
            {
                if (inventory == null)
                {
                    continue;
                }

                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    if (item?.m_shared == null || item.m_shared.m_skillType != skill || !Usable(item))
                    {
                        continue;
                    }

                    HitData.DamageTypes damage = item.GetDamage();
                    float value = skill == Skills.SkillType.Pickaxes ? damage.m_pickaxe : damage.m_chop;
                    // A tool of the right skill with no damage of the matching kind is skipped, so
                    // it can never be chosen as best.
                    if (value <= 0f)
                    {
                        continue;
                    }

                    // Tier wins outright. Damage breaks ties only within one tier, so a weak
                    // higher-tier tool beats a strong lower-tier one.
                    if (best == null || item.m_shared.m_toolTier > best.m_shared.m_toolTier
                        || (item.m_shared.m_toolTier == best.m_shared.m_toolTier && value > bestDamage))
                    {
                        best = item;
                        bestDamage = value;
                    }
                }
            }

            return best;
        }

        internal static bool HasTool(Container bag, Humanoid body)
        {
            return Tool(bag, body, Skills.SkillType.Axes) != null ||
                   Tool(bag, body, Skills.SkillType.Pickaxes) != null;
        }

        /// <summary>A tool of the right kind that is spent. The honest answer is different from none at all.</summary>
        internal static bool HasBrokenTool(Container bag, Humanoid body)
        {
            foreach (Inventory inventory in new[] { bag != null ? bag.GetInventory() : null, body != null ? body.GetInventory() : null })
            {
                if (inventory == null)
                {
                    continue;
                }

                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    // Only spent axes or pickaxes count. A spent item of any other kind does not
                    // make him report a broken tool.
                    if (item?.m_shared != null &&
                        (item.m_shared.m_skillType == Skills.SkillType.Axes || item.m_shared.m_skillType == Skills.SkillType.Pickaxes) &&
                        !Usable(item))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// A worn-down tool is a job done when he can reach a bench that repairs
        /// it. Tools repair at the station that would have made them.
        /// </summary>
        private static bool IsTool(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null)
            {
                return false;
            }

            return item.m_shared.m_skillType == Skills.SkillType.Axes ||
                   item.m_shared.m_skillType == Skills.SkillType.Pickaxes;
        }

        /// <summary>
        /// Tools and, when asked, the gear he wears, once below half their
        /// durability.
        /// </summary>
        private static bool WornDown(ItemDrop.ItemData item, bool gear)
        {
            if (item?.m_shared == null || !item.m_shared.m_useDurability)
            {
                return false;
            }

            // Tools always qualify. Armour and weapons qualify only when gear is asked for.
            if (!IsTool(item) && !(gear && (CompanionGear.IsWearable(item.m_shared.m_itemType) ||
                                            CompanionCombat.IsWeapon(item.m_shared.m_itemType))))
            {
                return false;
            }

            float max = item.GetMaxDurability();
            // Without this check, an item with no maximum durability could never compare below
            // half anyway, and this test makes that plain.
            if (max <= 0f)
            {
                return false;
            }

            // A strict less-than means an item at exactly half durability is not worn yet. For
            // example, with max 200, it is worn at 99.9 but not at 100.
            return item.m_durability < max * MendBelow;
        }

        private static List<ItemDrop.ItemData> WornTools(Container bag, Humanoid body, bool gear = false)
        {
            List<ItemDrop.ItemData> result = new List<ItemDrop.ItemData>();
            foreach (Inventory inventory in new[] { bag != null ? bag.GetInventory() : null, body != null ? body.GetInventory() : null })
            {
                if (inventory == null)
                {
                    continue;
                }

                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    if (WornDown(item, gear))
                    {
                        result.Add(item);
                    }
                }
            }

            return result;
        }

        internal static bool NeedsMending(Container bag, Humanoid body, bool gear = false)
        {
            return WornTools(bag, body, gear).Count > 0;
        }

        private static string MenderName(ItemDrop.ItemData item)
        {
            Recipe recipe = ObjectDB.instance != null ? ObjectDB.instance.GetRecipe(item) : null;
            if (recipe == null)
            {
                return null;
            }

            // A recipe's repair station wins over its crafting station when both are set.
            CraftingStation station = recipe.m_repairStation != null ? recipe.m_repairStation : recipe.m_craftingStation;
            return station == null ? null : station.m_name;
        }

        // Every bench in the world, found once by reflection. The game keeps this
        // private.
        private static readonly AccessTools.FieldRef<List<CraftingStation>> AllStations =
            SafeAccess.StaticFieldRef<List<CraftingStation>>(typeof(CraftingStation), "m_allStations");

        /// <summary>
        /// A bench that would repair something he holds, close enough to walk
        /// to. Benches are matched by the station name each worn item's recipe
        /// asks for.
        /// </summary>
        internal static CraftingStation FindMender(Container bag, Humanoid body, Vector3 around, float range, long ownerId, bool gear = false)
        {
            if (AllStations == null || range <= 0f)
            {
                return null;
            }

            List<CraftingStation> stations = AllStations();
            if (stations == null)
            {
                return null;
            }

            HashSet<string> needed = new HashSet<string>();
            foreach (ItemDrop.ItemData item in WornTools(bag, body, gear))
            {
                string name = MenderName(item);
                if (name != null)
                {
                    needed.Add(name);
                }
            }

            // No worn item has a known repair station, so no bench will do.
            if (needed.Count == 0)
            {
                return null;
            }

            CraftingStation best = null;
            float bestDistance = float.MaxValue;
            foreach (CraftingStation station in stations)
            {
                if (station == null || !needed.Contains(station.m_name))
                {
                    continue;
                }

                Vector3 at = station.transform.position;
                float distance = Vector3.Distance(at, around);
                // Checking distance against bestDistance before the area, access and hazard tests
                // skips those calls for benches that cannot win.
                if (distance > range || distance >= bestDistance || !WorkAreas.Allows(at) ||
                    !CompanionSense.OwnerCanAccess(at, ownerId) || CompanionSense.Hazard(at))
                {
                    continue;
                }

                bestDistance = distance;
                best = station;
            }

            return best;
        }

        /// <summary>
        /// Everything he holds restored, counting only the benches in reach — a
        /// distant smithy is the player's repair, not his. Returns how many came
        /// back. The cost is the fraction set in Plugin.RepairCost; a short
        /// resource leaves the item as it was.
        /// </summary>
        internal static int Mend(Container bag, Humanoid body, Vector3 at, out string shortOf, bool gear = false)
        {
            shortOf = null;
            int done = 0;
            // A missing setting counts as free, and the value is held to 0–1 so repairs never cost
            // more than the full recipe.
            float fraction = Mathf.Clamp01(Plugin.RepairCost?.Value ?? 0f);
            foreach (ItemDrop.ItemData item in WornTools(bag, body, gear))
            {
                string name = MenderName(item);
                // The station must be in the game's build range of the spot he stands at. A bench
                // FindMender chose farther off does not count until he walks to it.
                if (name == null || CraftingStation.HaveBuildStationInRange(name, at) == null)
                {
                    continue;
                }

                if (fraction > 0f)
                {
                    string missing = Pay(bag, item, fraction);
                    if (missing != null)
                    {
                        // Only the first shortfall is reported. Later items still try to pay and
                        // mend.
                        if (shortOf == null)
                        {
                            shortOf = CompanionSense.Plain(item.m_shared.m_name) + " is short of " + missing;
                        }

                        continue;
                    }
                }

                // Durability is set after payment succeeds, so an unpaid item keeps its wear.
                item.m_durability = item.GetMaxDurability();
                Touch(bag, body, item);
                done++;
            }

            return done;
        }

        /// <summary>
        /// The resources back: the requirements summed up to the item's quality,
        /// times the configured fraction, rounded up. Returns the shortfall as
        /// human words, or null once paid.
        /// </summary>
        private static string Pay(Container bag, ItemDrop.ItemData item, float fraction)
        {
            Inventory inventory = bag != null ? bag.GetInventory() : null;
            Recipe recipe = ObjectDB.instance != null ? ObjectDB.instance.GetRecipe(item) : null;
            // With no bag, no recipe, or a recipe that takes any one ingredient, nothing is
            // charged and the mend goes ahead as paid.
            if (inventory == null || recipe == null || recipe.m_resources == null || recipe.m_requireOnlyOneIngredient)
            {
                return null;
            }

            // Quality 0 is treated as level 1, so an item still prices its base recipe.
            int tier = Mathf.Max(1, item.m_quality);
            List<KeyValuePair<string, int>> plan = new List<KeyValuePair<string, int>>();
            string missing = null;
            foreach (Piece.Requirement requirement in recipe.m_resources)
            {
                if (requirement?.m_resItem == null || requirement.m_upgraderResource ||
                    requirement.m_resItem.m_itemData?.m_shared == null)
                {
                    continue;
                }

                int full = 0;
                // The recipe gives what each quality level adds, so the full price of a quality 3
                // item is levels 1 + 2 + 3. For example, amounts of 5, 3 and 3 make 11, and at a
                // fraction of 0.5 that costs 6.
                for (int level = 1; level <= tier; level++)
                {
                    full += requirement.GetAmount(level);
                }

                if (full <= 0)
                {
                    continue;
                }

                // The tiny epsilon keeps float error from rounding an exact product up by one: 10
                // × 0.3 comes out as 3.0000001 and should cost 3, not 4. The cost is at least 1
                // for any requirement that counts.
                int cost = Mathf.Max(1, Mathf.CeilToInt(full * fraction - 0.0001f));
                string name = requirement.m_resItem.m_itemData.m_shared.m_name;
                // Only the carried bag pays. Items on the body are not counted.
                int held = inventory.CountItems(name, -1, true);
                if (held < cost)
                {
                    string part = (cost - held) + " " + CompanionSense.Plain(name);
                    missing = missing == null ? part : missing + ", " + part;
                    continue;
                }

                plan.Add(new KeyValuePair<string, int>(name, cost));
            }

            // Nothing is removed until every requirement is covered, so a short resource leaves
            // the whole inventory untouched and not partly paid.
            if (missing != null)
            {
                return missing;
            }

            foreach (KeyValuePair<string, int> spend in plan)
            {
                inventory.RemoveItem(spend.Key, spend.Value, -1, true);
            }

            return null;
        }

        internal struct Job
        {
            public Component Target;
            public Collider Collider;
            public bool Mine;
        }

        /// <summary>
        /// How close the work is, measured to the nearest point of the collider
        /// where there is one, otherwise to the target itself.
        /// </summary>
        internal static float DistanceTo(Job job, Vector3 from)
        {
            if (job.Collider != null)
            {
                return Vector3.Distance(from, job.Collider.bounds.ClosestPoint(from));
            }

            return job.Target != null ? Vector3.Distance(from, job.Target.transform.position) : float.MaxValue;
        }

        private static bool Takes(HitData.DamageModifier modifier)
        {
            return modifier != HitData.DamageModifier.Immune && modifier != HitData.DamageModifier.Ignore;
        }

        /// <summary>
        /// Anything that is part of a build, a creature, a container or a
        /// pickable is not work for him — or he would be chopping the keep down.
        /// </summary>
        private static bool PartOfBuild(Component c)
        {
            return c.GetComponentInParent<Piece>() != null ||
                   c.GetComponentInParent<Character>() != null ||
                   c.GetComponentInParent<Container>() != null ||
                   c.GetComponentInParent<Pickable>() != null;
        }

        /// <summary>
        /// A tree is the whole-trunk object: TreeBase when the trunk is up,
        /// TreeLog once it has been felled. Stumps are a third thing: a
        /// Destructible that takes chop damage and is typed as a tree or named
        /// as a stub or stump.
        /// </summary>
        private static Component ChopTarget(Collider collider, out int tier, out float extra)
        {
            // A log is checked first, then a tree, then a stump. A collider under more than one of
            // these is treated as the first match.
            TreeLog log = collider.GetComponentInParent<TreeLog>();
            if (log != null)
            {
                tier = log.m_minToolTier;
                extra = 0f;
                return log;
            }

            TreeBase tree = collider.GetComponentInParent<TreeBase>();
            if (tree != null)
            {
                tier = tree.m_minToolTier;
                // A standing tree sorts behind logs and stumps already on the
                // ground.
                extra = 10f;
                return tree;
            }

            Destructible stump = collider.GetComponentInParent<Destructible>();
            // Stumps must take chop damage and not sit under a piece, creature, container or
            // pickable.
            if (stump != null && Takes(stump.m_damages.m_chop) && !PartOfBuild(stump) &&
                (stump.m_destructibleType == DestructibleType.Tree ||
                 stump.gameObject.name.IndexOf("stub", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 stump.gameObject.name.IndexOf("stump", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                tier = stump.m_minToolTier;
                extra = 5f;
                return stump;
            }

            tier = 0;
            extra = 0f;
            return null;
        }

        private static Component MineTarget(Collider collider, out int tier)
        {
            MineRock5 rock5 = collider.GetComponentInParent<MineRock5>();
            if (rock5 != null)
            {
                tier = rock5.m_minToolTier;
                return rock5;
            }

            MineRock rock = collider.GetComponentInParent<MineRock>();
            if (rock != null)
            {
                tier = rock.m_minToolTier;
                return rock;
            }

            Destructible deposit = collider.GetComponentInParent<Destructible>();
            // A deposit must take pickaxe damage but not chop or slash. This keeps trees, stumps
            // and things meant for blades out of mining.
            if (deposit != null && deposit.m_destructibleType != DestructibleType.Tree &&
                Takes(deposit.m_damages.m_pickaxe) &&
                !Takes(deposit.m_damages.m_chop) && !Takes(deposit.m_damages.m_slash) &&
                !PartOfBuild(deposit))
            {
                tier = deposit.m_minToolTier;
                return deposit;
            }

            tier = 0;
            return null;
        }

        internal static string NameOf(Component target)
        {
            if (target == null)
            {
                return Loc.T("compb_something");
            }

            if (target is TreeLog)
            {
                return Loc.T("compb_log");
            }

            if (target is MineRock5 rock5 && !string.IsNullOrEmpty(rock5.m_name))
            {
                return CompanionSense.Plain(rock5.m_name);
            }

            if (target is MineRock rock && !string.IsNullOrEmpty(rock.m_name))
            {
                return CompanionSense.Plain(rock.m_name);
            }

            return CompanionSense.Tidy(target.gameObject.name);
        }

        /// <summary>
        /// What he intends to do, in words.
        /// </summary>
        internal static string Describe(Job job)
        {
            if (job.Target == null)
            {
                return null;
            }

            string name = NameOf(job.Target);
            if (job.Mine)
            {
                int deposit = name.IndexOf(" deposit", StringComparison.Ordinal);
                return deposit > 0 ? Loc.T("compb_task_mine_deposit", name.Substring(0, deposit))
                                   : Loc.T("compb_task_mine", CompanionSense.A(name), name);
            }

            return job.Target is TreeLog ? Loc.T("compb_task_chop_log")
                 : job.Target is Destructible ? Loc.T("compb_task_clear", CompanionSense.A(name), name)
                 : Loc.T("compb_task_chop", CompanionSense.A(name), name);
        }

        /// <summary>
        /// Whether the target drops something on the wanted list.
        /// </summary>
        private static bool Wanted(Component target, HashSet<string> wanted)
        {
            if (wanted == null || wanted.Count == 0)
            {
                return false;
            }

            DropTable drop = target is TreeLog log ? log.m_dropWhenDestroyed
                           : target is TreeBase tree ? tree.m_dropWhenDestroyed
                           : target is MineRock5 rock5 ? rock5.m_dropItems
                           : target is MineRock rock ? rock.m_dropItems
                           : null;
            if (drop?.m_drops == null)
            {
                return false;
            }

            foreach (DropTable.DropData data in drop.m_drops)
            {
                ItemDrop item = data.m_item != null ? data.m_item.GetComponent<ItemDrop>() : null;
                if (item?.m_itemData?.m_shared != null && wanted.Contains(item.m_itemData.m_shared.m_name))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// What the scan allocates per pass, reused every pass. The candidates
        /// only live inside one call, so no caller sees them.
        /// </summary>
        private static readonly List<KeyValuePair<float, Job>> Candidates = new List<KeyValuePair<float, Job>>();
        private static readonly List<Piece> NearPieces = new List<Piece>();

        private static int _mask = -1;
        private static Collider[] Hits = new Collider[256];

        private static int Mask
        {
            get
            {
                if (_mask == -1)
                {
                    // Trees, logs, stumps and deposits are on these layers.
                    _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
                }

                return _mask;
            }
        }

        /// <param name="refusal">
        /// Filled in when he declined somewhere, so the owner can be told.
        /// </param>
        /// <remarks>
        /// One job, chosen by where he is. Candidates are sorted by distance and
        /// preference; up to six that fail the build check are given up on
        /// before the pass ends.
        /// </remarks>
        internal static Job Find(Character self, Humanoid body, Container bag, Vector3 anchor, float range,
            long ownerId, HashSet<string> wanted, Character danger, out string refusal)
        {
            refusal = null;
            LastNearPieces = 0;
            LastCandidates = 0;
            ItemDrop.ItemData axe = Tool(bag, body, Skills.SkillType.Axes);
            ItemDrop.ItemData pickaxe = Tool(bag, body, Skills.SkillType.Pickaxes);
            if (self == null || (axe == null && pickaxe == null) || range <= 0f)
            {
                return default(Job);
            }

            Vector3 from = self.transform.position;
            float refusedDistance = float.MaxValue;
            Candidates.Clear();
            // Mask is never 0 once LayerMask.GetMask finds any of the named layers; the ~0
            // fallback scans every layer if none of them exist.
            int found = Overlap(anchor, range, Mask != 0 ? Mask : ~0);
            // Read after Overlap, because Overlap may have swapped Hits for a larger array.
            Collider[] hits = Hits;
            for (int i = 0; i < found; i++)
            {
                Collider collider = hits[i];
                if (collider == null)
                {
                    continue;
                }

                Component target = null;
                int tier = 0;
                float extra = 0f;
                bool mine = false;
                // Chopping is tried first. A collider that fits both jobs becomes chopping when he
                // has an axe.
                if (axe != null)
                {
                    target = ChopTarget(collider, out tier, out extra);
                }

                if (target == null && pickaxe != null)
                {
                    target = MineTarget(collider, out tier);
                    // With no axe, mine stays false unless a mine target is found.
                    mine = target != null;
                }

                if (target == null)
                {
                    continue;
                }

                // Only networked objects that are still valid.
                ZNetView net = target.GetComponent<ZNetView>();
                if (net == null || !net.IsValid())
                {
                    continue;
                }

                // Where the work is decides who may touch it: inside an area the
                // owner does not hold, it is the landowner's decision.
                if (!WorkAreas.Allows(target.transform.position))
                {
                    continue;
                }

                // Left alone for a while after being given up on.
                int instance = target.GetInstanceID();
                float until;
                // Expired entries are removed as they are met, which keeps the table from holding
                // stale entries for targets in range.
                if (LeftAlone.TryGetValue(instance, out until))
                {
                    if (until > Time.time)
                    {
                        continue;
                    }

                    LeftAlone.Remove(instance);
                }

                Job job = new Job { Target = target, Collider = collider, Mine = mine };
                float distance = DistanceTo(job, from);

                ItemDrop.ItemData tool = mine ? pickaxe : axe;
                // A target above his tier is refused. Only the nearest refusal is kept for the
                // owner's message.
                if (tool.m_shared.m_toolTier < tier || (mine && StonePickaxeLimit.Refuses(pickaxe, target)))
                {
                    if (distance < refusedDistance)
                    {
                        refusedDistance = distance;
                        // A later successful job clears this, so a refusal is reported only when
                        // nothing workable is found.
                        refusal = Loc.T(mine ? "compb_refuse_pickaxe" : "compb_refuse_axe", NameOf(target));
                    }

                    continue;
                }

                // Ground he would not stand on.
                if (CompanionSense.Hazard(target.transform.position))
                {
                    continue;
                }

                // Nothing within reach of a threat.
                if (danger != null && Vector3.Distance(danger.transform.position, target.transform.position) < 10f)
                {
                    continue;
                }

                // A log sorts ahead of a stump, a stump ahead of a standing
                // tree, and wanted stock further ahead still.
                float score = distance + extra;
                if (Wanted(target, wanted))
                {
                    score -= 8f;
                }

                Candidates.Add(new KeyValuePair<float, Job>(score, job));
            }

            // Lowest score first. Equal scores have no set order, because List.Sort is unstable.
            Candidates.Sort((a, b) => a.Key.CompareTo(b.Key));
            LastCandidates = Candidates.Count;

            // Building around a candidate is the one reason for it to fail at
            // this last check, so up to six are asked before the pass gives up.
            int tried = 0;
            foreach (KeyValuePair<float, Job> candidate in Candidates)
            {
                Job job = candidate.Value;
                if (job.Target == null)
                {
                    continue;
                }

                // Given up on earlier in this pass.
                float still;
                // A target given up on earlier in this pass appears only once among the
                // candidates, so this check matters mostly for entries set by callers.
                if (LeftAlone.TryGetValue(job.Target.GetInstanceID(), out still) && still > Time.time)
                {
                    continue;
                }

                if (!SafeToWork(job, ownerId))
                {
                    // A failed target is left alone for 120 s, so the next passes do not ask again
                    // about the same spot.
                    GiveUpOn(job.Target, 120f);
                    LastNearPieces++;
                    // After six failures the pass stops and returns no job, even if later
                    // candidates might pass.
                    if (++tried >= 6)
                    {
                        break;
                    }

                    continue;
                }

                refusal = null;
                return job;
            }

            return default(Job);
        }

        /// <summary>
        /// Whether the owner may work there and no player-placed piece stands
        /// close to the target.
        /// </summary>
        private const float PieceClearance = 4f;

        internal static int LastNearPieces;
        internal static int LastCandidates;

        private static bool SafeToWork(Job job, long ownerId)
        {
            // The collider's centre is used instead of its closest point, so the clearance is
            // measured from the middle of the target.
            Vector3 source = job.Collider != null ? job.Collider.bounds.center : job.Target.transform.position;
            if (!CompanionSense.OwnerCanAccess(source, ownerId))
            {
                return false;
            }

            float radius = PieceClearance;
            Vector3 centre = source;
            if (job.Target is TreeBase)
            {
                // Keyed off the trunk, with the collider's height as the
                // radius, so pieces anywhere along a standing tree are found.
                centre = job.Target.transform.position;
                // A standing tree uses its collider height above the trunk base, clamped to 8–30
                // m, or 10 m without a collider. For example, a 25 m tall tree searches 25 m, and
                // a 4 m one searches 8 m.
                radius = Mathf.Clamp(job.Collider != null ? job.Collider.bounds.max.y - centre.y : 10f, 8f, 30f);
            }

            NearPieces.Clear();
            Piece.GetAllPiecesInRadius(centre, radius, NearPieces);
            foreach (Piece other in NearPieces)
            {
                // Work-area markers are player-placed pieces but do not block the work.
                if (other != null && other.IsPlacedByPlayer() && !WorkAreas.IsMarkerPiece(other))
                {
                    return false;
                }
            }

            return true;
        }

        private static int Overlap(Vector3 at, float range, int mask)
        {
            int found = Physics.OverlapSphereNonAlloc(at, range, Hits, mask);
            // OverlapSphereNonAlloc stops at the buffer length, so a full buffer may mean hits
            // were cut off. The buffer doubles and the query runs again until a call returns fewer
            // hits than it holds, e.g. 256 full becomes 512.
            while (found >= Hits.Length)
            {
                // Hits stays enlarged for later passes, so the next scan in the same crowded place
                // does not grow it again.
                Hits = new Collider[Hits.Length * 2];
                found = Physics.OverlapSphereNonAlloc(at, range, Hits, mask);
            }

            return found;
        }

        // Inventory.Changed is private in the game; found by reflection and
        // skipped where it is missing.
        private static readonly MethodInfo InventoryChanged =
            AccessTools.Method(typeof(Inventory), "Changed");

        /// <returns>
        /// Whether the swing landed; a tool that wore out is handed back through
        /// <paramref name="broken"/> for the caller to deal with.
        /// </returns>
        internal static bool Swing(Character self, Humanoid body, Container bag, Job job, out ItemDrop.ItemData broken)
        {
            broken = null;
            // Only targets that accept damage through IDestructible can be swung at. Anything else
            // reports no swing.
            if (self == null || job.Target == null || !(job.Target is IDestructible destructible))
            {
                return false;
            }

            // The tool is looked up again at swing time, so a tool that wore out or was swapped
            // since Find is not used.
            ItemDrop.ItemData tool = Tool(bag, body, job.Mine ? Skills.SkillType.Pickaxes : Skills.SkillType.Axes);
            if (tool == null)
            {
                return false;
            }

            // Aiming one metre above his feet hits roughly chest height on the collider.
            Vector3 point = job.Collider != null ? job.Collider.bounds.ClosestPoint(self.transform.position + Vector3.up) : job.Target.transform.position + Vector3.up;
            Vector3 dir = point - self.transform.position;
            dir.y = 0f;

            // Turning is skipped when the target is almost straight above or below him, because
            // LookRotation of a near-zero vector would be undefined.
            if (dir.sqrMagnitude > 0.01f)
            {
                self.transform.rotation = Quaternion.LookRotation(dir.normalized);
            }

            ZSyncAnimation zanim = self.GetZAnim();
            if (zanim != null)
            {
                zanim.SetTrigger(VikingBody.IsViking(self)
                    ? CompanionCombat.TriggerFor(tool.m_shared.m_attack)
                    : CompanionCombat.SwingAnimation);
            }

            HitData.DamageTypes damage = tool.GetDamage();
            HitData hit = new HitData();
            // Only one damage type is sent, so an axe never mines and a pickaxe never chops, even
            // if it carries both.
            if (job.Mine)
            {
                hit.m_damage.m_pickaxe = damage.m_pickaxe;
            }
            else
            {
                hit.m_damage.m_chop = damage.m_chop;
            }

            hit.m_toolTier = (short)tool.m_shared.m_toolTier;
            hit.m_itemWorldLevel = (byte)Mathf.Clamp(tool.m_worldLevel, 0, 255);
            hit.m_skill = job.Mine ? Skills.SkillType.Pickaxes : Skills.SkillType.Axes;
            hit.m_point = point;
            hit.m_dir = dir.sqrMagnitude > 0.01f ? dir.normalized : self.transform.forward;
            hit.m_hitCollider = job.Collider;
            destructible.Damage(hit);

            // The tools wear the way a companion's weapons do. No skill is
            // raised.
            if (tool.m_shared.m_useDurability)
            {
                // Wear is clamped at 0. A broken tool is handed back instead of being removed
                // here.
                tool.m_durability = Mathf.Max(0f, tool.m_durability - tool.m_shared.m_useDurabilityDrain * Game.m_durabilityRate);
                Touch(bag, body, tool);
                if (tool.m_durability <= 0f)
                {
                    broken = tool;
                }
            }

            return true;
        }

        private static void Touch(Container bag, Humanoid body, ItemDrop.ItemData item)
        {
            if (InventoryChanged == null)
            {
                return;
            }

            Inventory carried = bag != null ? bag.GetInventory() : null;
            Inventory worn = body != null ? body.GetInventory() : null;
            foreach (Inventory inventory in new[] { carried, worn })
            {
                if (inventory != null && inventory.GetAllItems().Contains(item))
                {
                    // Invoking Changed lets the inventory see the durability change. Any failure
                    // of the private method is swallowed so that a swing or mend still counts.
                    try { InventoryChanged.Invoke(inventory, null); } catch (Exception) { }
                    break;
                }
            }
        }

        internal static void GiveUpOn(Component target, float seconds)
        {
            if (target == null)
            {
                return;
            }

            // Above 512 entries, expired ones are pruned before the new one is added.
            if (LeftAlone.Count > 512)
            {
                CompanionBuild.DropExpired(LeftAlone);
            }

            LeftAlone[target.GetInstanceID()] = Time.time + seconds;
        }
    }
}
