/*
 * Chooses and carries out a companion's kitchen work around a point. Choose scans colliders within
 * 8 units and sorts the cooking stations, barrels and cauldrons it finds into shared static lists.
 * It then fills a Pick with the first job found: collecting and tapping come before fueling,
 * brewing, loading and filling. Choose passes that pick to JobState.Begin, and Act later performs
 * the step stored on the job by reading and writing the station's ZDO or calling its RPCs. The
 * lists, the collider buffer and the _ordered flag are shared static state, so Scan must run
 * before any pick method reads them, and Hold, Phase and Restore must bracket each phased pass.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The companion's kitchen job.
    ///
    /// <para>He FUELS a cooking fire when it runs low, COLLECTS whatever is cooked or burnt,
    /// and LOADS raw food into a free slot once the station has heat. Barrels are TAPPED when
    /// fermented and FILLED when empty and under a roof; a barrel the alchemist tends is left
    /// to him. Everything comes from and goes back to the chests around him.</para>
    /// <para>Then BREWING, in cauldrons: he brews only dishes his owner knows. The owner's
    /// list is packed as recipe names and kept on the companion's own ZDO, so it is still
    /// read while the owner is away. A dish is brewed until the chests hold the stock
    /// target.</para>
    /// </summary>
    internal static class CompanionCook
    {
        /// <summary>The rest after one brew.</summary>
        private const float BrewSeconds = 4f;
        /// <summary>
        /// The ObjectDB that CauldronRecipes was built from. When ObjectDB.instance is a different
        /// object, RecipesFor clears the cache before using it.
        /// </summary>
        private static ObjectDB _recipesOf;
        /// <summary>
        /// ZDO key on the companion's own object that holds the packed list of known dishes.
        /// </summary>
        private const string DishesKey = "MP_CookDishes";
        /// <summary>
        /// True only while Choose runs its phased pass for mode 2. While it is set, Enough falls
        /// back to the stock target for any kind that has no cap of its own.
        /// </summary>
        private static bool _ordered;
        internal const string DishesRpc = "MP_CookDishes";

        /// <summary>
        /// Collider buffer passed by ref to CompanionJobs.Overlap. Scan reads only the first count
        /// entries that Overlap reports.
        /// </summary>
        private static UnityEngine.Collider[] Hits = new UnityEngine.Collider[256];
        /// <summary>
        /// The results of the latest Scan, later narrowed by OnlyThis or Phase. Every pick method
        /// iterates these lists, not a fresh scan.
        /// </summary>
        private static readonly List<CookingStation> Stations = new List<CookingStation>();
        private static readonly List<Fermenter> Barrels = new List<Fermenter>();
        private static readonly List<CraftingStation> Cauldrons = new List<CraftingStation>();

        /// <summary>The game's own cooking-fire test. Null when the method ever leaves the game.</summary>
        private static readonly Func<CookingStation, bool> FireLit = SafeAccess.Call<Func<CookingStation, bool>>(
            typeof(CookingStation), "IsFireLit");

        /// <summary>The game's own barrel-roof test (Fermenter.m_hasRoof is private).</summary>
        private static readonly AccessTools.FieldRef<Fermenter, bool> HasRoof
            = SafeAccess.FieldRef<Fermenter, bool>("m_hasRoof");

        /// <summary>The game's own exposure verdict (Fermenter.m_exposed).</summary>
        private static readonly AccessTools.FieldRef<Fermenter, bool> Exposed
            = SafeAccess.FieldRef<Fermenter, bool>("m_exposed");

        /// <summary>The game's own fire test for a crafting station (CraftingStation.m_haveFire is private).</summary>
        private static readonly AccessTools.FieldRef<CraftingStation, bool> HaveFire
            = SafeAccess.FieldRef<CraftingStation, bool>("m_haveFire");

        /// <summary>
        /// Cauldron recipes keyed by station m_name, so all cauldrons with the same name share one
        /// list.
        /// </summary>
        private static readonly Dictionary<string, List<Recipe>> CauldronRecipes = new Dictionary<string, List<Recipe>>();

        /// <summary>
        /// Reused scratch set of instance IDs, so a station hit through several of its colliders is
        /// added only once.
        /// </summary>
        private static readonly HashSet<int> Seen = new HashSet<int>();

        /// <summary>
        /// Reused set that Known clears and returns. Its contents change on the next call, so
        /// callers must not keep it.
        /// </summary>
        private static readonly HashSet<string> KnownDishes = new HashSet<string>();

        /// <summary>
        /// Copies of the full scan made by Hold. Phase rebuilds each phase's narrowed lists from
        /// these copies.
        /// </summary>
        private static readonly List<CookingStation> HeldStations = new List<CookingStation>();
        private static readonly List<Fermenter> HeldBarrels = new List<Fermenter>();
        private static readonly List<CraftingStation> HeldCauldrons = new List<CraftingStation>();

        /// <summary>One job pass over the kitchen.</summary>
        internal sealed class Pick
        {
            /// <summary>What he would reach for next (<see cref="JobStep.None"/> when none).</summary>
            internal JobStep Step;
            /// <summary>
            /// The station or barrel the chosen step acts on.
            /// </summary>
            internal UnityEngine.Component Best;
            /// <summary>
            /// Display name of the item or station the step concerns. Take replaces null with an
            /// empty string.
            /// </summary>
            internal string What = "";
            /// <summary>The first blocker the pass ran into. Empty when he found work, or there was never any.</summary>
            internal string Need;
            /// <summary>
            /// The item or station named in the need message, such as a fuel name or a station
            /// name.
            /// </summary>
            internal string NeedItem;
            /// <summary>
            /// Flags accumulated across every pass that shares this Pick. Choose and Regular use
            /// them to pick the final idle message. AnyRaw means some cooking station had loadable
            /// raw food. Stocked means some raw food was skipped because its result met the target.
            /// Queued means a station's queue had finished. DishesStocked means a cauldron dish was
            /// skipped at the target.
            /// </summary>
            internal bool AnyRaw;
            internal bool Stocked;
            internal bool Queued;
            internal bool DishesStocked;
            /// <summary>
            /// A step without a target component does not count as found.
            /// </summary>
            internal bool Found => Step != JobStep.None && Best != null;

            internal void Want(string need, string item)
            {
                // Only the first blocker is kept. Note that the "jobs_need_room" paths assign Need
                // directly and so overwrite whatever is there.
                if (Need == null)
                {
                    Need = need;
                    NeedItem = item;
                }
            }

            /// <summary>
            /// Overwrites any earlier pick. Urgent relies on this to end up holding the nearest
            /// finished station.
            /// </summary>
            internal void Take(JobStep step, UnityEngine.Component best, string what)
            {
                Step = step;
                Best = best;
                What = what ?? "";
            }
        }

        /// <summary>The recipes a cauldron kind can brew, cached per ObjectDB.</summary>
        private static List<Recipe> RecipesFor(CraftingStation cauldron)
        {
            // Compares references, so a reloaded ObjectDB drops all cached lists.
            if (_recipesOf != ObjectDB.instance)
            {
                _recipesOf = ObjectDB.instance;
                CauldronRecipes.Clear();
            }

            if (CauldronRecipes.TryGetValue(cauldron.m_name, out List<Recipe> cached))
                return cached;

            List<Recipe> recipes = new List<Recipe>();
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            {
                // Keeps only recipes made at a station with the same name. It also drops recipes
                // marked m_requireOnlyOneIngredient and recipes without resources, so every kept
                // recipe has a fixed list of ingredients for Dish to check.
                if (recipe != null && recipe.m_item != null && recipe.m_craftingStation != null &&
                    recipe.m_craftingStation.m_name == cauldron.m_name &&
                    !recipe.m_requireOnlyOneIngredient &&
                    recipe.m_resources != null && recipe.m_resources.Length != 0)
                    recipes.Add(recipe);
            }

            // An empty list is cached as well, so a cauldron kind with no recipes is not searched
            // again.
            CauldronRecipes[cauldron.m_name] = recipes;
            return recipes;
        }

        /// <summary>
        /// Rebuilds Stations, Barrels and Cauldrons from every cook-job object within 8 units of
        /// the given point that the owner can access.
        /// </summary>
        private static void Scan(Vector3 at, long ownerId)
        {
            Stations.Clear();
            Barrels.Clear();
            Cauldrons.Clear();
            int count = CompanionJobs.Overlap(at, 8f, ref Hits);
            HashSet<int> seen = Seen;
            seen.Clear();
            for (int i = 0; i < count; i++)
            {
                var hit = Hits[i];
                if (hit == null) continue;
                Component cook = CompanionJobs.Fits(JobKind.Cook, hit.gameObject);
                // Fits returns the component that makes the hit a cook target, or null. Seen.Add
                // fails for a component that was already counted.
                if (cook == null || !seen.Add(cook.GetInstanceID())) continue;
                if (!CompanionJobs.Placed(cook)) continue;
                Vector3 spot = cook.transform.position;
                // Objects the owner cannot access are ignored.
                if (!CompanionSense.OwnerCanAccess(spot, ownerId)) continue;
                // a barrel the alchemist tends is his, not the cook's
                if (cook is Fermenter && CompanionJobs.KindOn(JobKind.Alchemist) &&
                    CompanionJobs.Tends(JobKind.Alchemist, spot))
                    continue;

                // The three kinds are separate component types, so each object goes into exactly
                // one list.
                if (cook is CookingStation station)
                    Stations.Add(station);
                else if (cook is Fermenter barrel)
                    Barrels.Add(barrel);
                else if (cook is CraftingStation cauldron)
                    Cauldrons.Add(cauldron);
            }
        }

        /// <summary>
        /// Counts a station as heated when it uses fuel and has more than zero, or when it requires
        /// fire and the game's fire test says lit. If that test could not be bound, a fire-only
        /// station counts as unheated.
        /// </summary>
        private static bool Heated(CookingStation station, ZDO zdo)
        {
            if (station.m_useFuel && zdo.GetFloat(ZDOVars.s_fuel, 0f) > 0f) return true;
            return station.m_requireFire && FireLit != null && FireLit(station);
        }

        private static bool HasDone(CookingStation station, ZDO zdo)
        {
            // A slot is done when it holds an item and its status is anything but NotDone, which
            // covers both cooked and burnt.
            for (int slot = 0; slot < station.m_slots.Length; slot++)
            {
                if (zdo.GetString("slot" + slot, "") != "" &&
                    zdo.GetInt("slotstatus" + slot, 0) != (int)CookingStation.Status.NotDone)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Counts slots whose item string is empty.
        /// </summary>
        private static int FreeSlots(CookingStation station, ZDO zdo)
        {
            int free = 0;
            for (int slot = 0; slot < station.m_slots.Length; slot++)
                if (zdo.GetString("slot" + slot, "") == "") free++;
            return free;
        }

        /// <summary>How much of an item he may use: the chests' count minus what the
        /// station rules keep back.</summary>
        private static int Spare(Vector3 at, string name, bool food = true)
            => CompanionJobs.ChestCount(at, name, food) - StationRules.Keep(name, 0);

        /// <summary>Is the player's cooking target something other than the default?</summary>
        private static bool CookTargetSet()
            => Plugin.CookStockTarget != null
             && Plugin.CookStockTarget.Value != (int)Plugin.CookStockTarget.Entry.DefaultValue;

        /// <summary>Does the pantry already hold enough of what this would make? The kind's
        /// own cap counts first; without one, the stock target applies only under an order
        /// or, for cooking, a target the player changed.</summary>
        private static bool Enough(Vector3 at, ItemDrop made, string kind)
        {
            // A missing item name makes the result false, so the work is not blocked as stocked.
            string name = made?.m_itemData?.m_shared?.m_name;
            // A cap of zero or less means this kind has none of its own.
            int most = StationRules.MostFor(kind);
            // Worked example: with no cap, under an order and with no configured target, most
            // becomes 10. Whether the chest count has reached it is left to
            // StationRuleMath.Reached.
            if (most <= 0 && (_ordered || (kind == "cookingstation" && CookTargetSet())))
                most = Plugin.CookStockTarget != null ? Plugin.CookStockTarget.Value : 10;
            return name != null && StationRuleMath.Reached(CompanionJobs.ChestCount(at, name, false), most);
        }

        private static CookingStation.ItemConversion Raw(CookingStation station, Container bag, Vector3 at, out bool enough)
            => Raw(station, bag, at, out enough, out _);

        /// <summary>The raw food he would load next: one the pantry spares and the shelf still
        /// lacks, and the queue's head when the station has a queue. <paramref name="enough"/>
        /// tells that some food was skipped as stocked, <paramref name="queueDone"/> that the
        /// queue has finished.</summary>
        private static CookingStation.ItemConversion Raw(CookingStation station, Container bag, Vector3 at, out bool enough, out bool queueDone)
        {
            // Both out flags are set up front, so every return path leaves them defined.
            enough = false;
            queueDone = false;
            if (station.m_conversion == null) return null;
            // Steer reports whether the station has a queue and returns its head. A finished queue
            // stops loading for this station altogether.
            bool queued = StationQueue.Steer(station.GetComponent<ZNetView>(), station, out StationQueue.Head head);
            if (queued && head.Finished)
            {
                queueDone = true;
                return null;
            }

            foreach (CookingStation.ItemConversion conv in station.m_conversion)
            {
                string wanted = conv?.m_from?.m_itemData?.m_shared?.m_name;
                if (wanted == null) continue;
                // With a queue, only the conversion whose input prefab name matches the head's is
                // considered.
                if (queued && conv.m_from.gameObject.name != head.Input.gameObject.name) continue;
                // Skips inputs the station rules leave alone, and inputs with nothing spare in the
                // chests.
                if (StationRules.Leaves(station, null, conv.m_from) || Spare(at, wanted) <= 0) continue;
                // A stocked conversion only raises the flag. The loop goes on, so the first
                // conversion in m_conversion order whose result is not stocked is returned.
                if (Enough(at, conv.m_to, "cookingstation"))
                    enough = true;
                else
                    return conv;
            }

            return null;
        }

        /// <summary>Whether the barrel's brew has fermented, and which conversion it was.</summary>
        private static bool Ready(Fermenter barrel, ZDO zdo, out Fermenter.ItemConversion swap)
        {
            swap = null;
            // The content is the stable hash of the input prefab's name, and the start is stored
            // as DateTime ticks. Either one being zero means the barrel is empty.
            int content = zdo.GetInt(ZDOVars.s_content, 0);
            long start = zdo.GetLong(ZDOVars.s_startTime, 0L);
            if (content == 0 || start == 0L || ZNet.instance == null) return false;
            // Readiness needs strictly more elapsed server seconds than m_fermentationDuration.
            if ((ZNet.instance.GetTime() - new DateTime(start)).TotalSeconds <= barrel.m_fermentationDuration)
                return false;

            foreach (Fermenter.ItemConversion conv in barrel.m_conversion)
            {
                // Finds which conversion was poured by hashing each input prefab name the same way
                // the content was stored.
                if (conv?.m_from != null && conv.m_from.gameObject.name.GetStableHashCode() == content)
                {
                    swap = conv;
                    return true;
                }
            }
            return false;
        }

        /// <summary>The mead base he would pour into an empty barrel next.</summary>
        private static Fermenter.ItemConversion MeadBase(Fermenter barrel, Vector3 at)
        {
            // Works like Raw, but without the station-rule check and without reporting a stocked
            // state. It returns the first conversion that has spare input and whose output is not
            // yet enough.
            if (barrel.m_conversion == null) return null;
            bool queued = StationQueue.Steer(barrel.GetComponent<ZNetView>(), barrel, out StationQueue.Head head);
            if (queued && head.Finished) return null;

            foreach (Fermenter.ItemConversion conv in barrel.m_conversion)
            {
                string wanted = conv?.m_from?.m_itemData?.m_shared?.m_name;
                if (wanted == null) continue;
                if (queued && conv.m_from.gameObject.name != head.Input.gameObject.name) continue;
                if (Spare(at, wanted) > 0 && !Enough(at, conv.m_to, "fermenter")) return conv;
            }

            return null;
        }

        private static bool Covered(Fermenter barrel)
        {
            // If either private field could not be bound, the barrel is treated as covered so that
            // filling is not blocked.
            if (HasRoof == null || Exposed == null) return true;
            return HasRoof(barrel) && !Exposed(barrel);
        }

        /// <summary>The owner, when he is the local player.</summary>
        private static Player Knower(long ownerId)
        {
            // An ownerId of 0 or a different local player yields null, and the saved list is then
            // used unchanged.
            Player local = Player.m_localPlayer;
            if (local == null || ownerId == 0L || local.GetPlayerID() != ownerId) return null;
            return local;
        }

        /// <summary>The cauldron dishes a player knows, packed as sorted names.</summary>
        internal static string Pack(Player knower)
        {
            // Takes names from recipes made at "$piece_cauldron" or at a brewery station, as long
            // as the player knows them. The added set drops repeated names.
            if (knower == null || ObjectDB.instance?.m_recipes == null) return null;
            List<string> names = new List<string>();
            HashSet<string> added = new HashSet<string>();
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            {
                string name = recipe?.m_item?.m_itemData?.m_shared?.m_name;
                if (name == null || recipe.m_craftingStation == null) continue;
                if (recipe.m_craftingStation.m_name != "$piece_cauldron" &&
                    !CompanionJobs.IsBrewery(recipe.m_craftingStation))
                    continue;
                if (knower.IsRecipeKnown(name) && added.Add(name))
                    names.Add(name);
            }

            // An ordinal sort makes the same set of dishes always pack to the same string, so Save
            // does not rewrite an unchanged value.
            names.Sort(StringComparer.Ordinal);
            return string.Join("|", names.ToArray());
        }

        internal static string Saved(ZDO zdo)
        {
            // A missing ZDO yields the empty list rather than null.
            if (zdo == null) return string.Empty;
            return zdo.GetString(DishesKey, string.Empty);
        }

        internal static void Save(ZNetView view, string packed)
        {
            // Only the ZDO's owner writes, and only when the value differs from what is stored.
            if (packed == null || view == null || !view.IsValid() || !view.IsOwner()) return;
            ZDO zdo = view.GetZDO();
            if (zdo != null && zdo.GetString(DishesKey, string.Empty) != packed)
                zdo.Set(DishesKey, packed);
        }

        /// <summary>The dishes he may brew: the saved list, refreshed from the owner when he is here.</summary>
        private static HashSet<string> Known(Character self, long ownerId)
        {
            // The saved list comes first. When the owner is the local player, a freshly packed
            // list replaces it and is also saved.
            KnownDishes.Clear();
            ZNetView view = self != null ? self.GetComponent<ZNetView>() : null;
            string packed = Saved(view != null && view.IsValid() ? view.GetZDO() : null);
            Player knower = Knower(ownerId);
            if (knower != null)
            {
                string fresh = Pack(knower);
                if (fresh != null)
                {
                    Save(view, fresh);
                    packed = fresh;
                }
            }

            // Splitting on '|' and dropping empty pieces means an empty saved string yields no
            // dishes.
            if (packed.Length > 0)
            {
                foreach (string dish in packed.Split('|'))
                    if (dish.Length > 0) KnownDishes.Add(dish);
            }

            return KnownDishes;
        }

        private static Recipe Dish(CraftingStation cauldron, Container bag, Vector3 at, HashSet<string> known, int turn)
            => Dish(cauldron, bag, at, known, turn, out _);

        /// <summary>A known dish this cauldron can brew from the pantry and that is below the
        /// stock target, taking turns among them. <paramref name="atTarget"/> tells that some
        /// dish was skipped as stocked.</summary>
        private static Recipe Dish(CraftingStation cauldron, Container bag, Vector3 at, HashSet<string> known, int turn, out bool atTarget)
        {
            atTarget = false;
            if (ObjectDB.instance?.m_recipes == null || known == null || known.Count == 0) return null;
            // The cauldron's current level, used to exclude recipes whose m_minStationLevel is
            // higher.
            int level = cauldron.GetLevel(true);
            // This measures each dish against the configured stock target, or 10 when it is not
            // set, and does not use StationRules.MostFor.
            int target = Plugin.CookStockTarget != null ? Plugin.CookStockTarget.Value : 10;
            List<Recipe> candidates = new List<Recipe>();
            foreach (Recipe recipe in RecipesFor(cauldron))
            {
                if (recipe == null || !recipe.m_enabled || recipe.m_minStationLevel > level) continue;
                string name = recipe.m_item.m_itemData.m_shared.m_name;
                if (!known.Contains(name)) continue;
                // A dish whose chest count already meets the target is skipped and reported
                // through atTarget.
                if (CompanionJobs.ChestCount(at, name, false) >= target)
                {
                    atTarget = true;
                    continue;
                }

                bool stocked = true;
                // Every requirement with a positive amount must be covered by Spare. One shortfall
                // rejects the dish.
                foreach (Piece.Requirement req in recipe.m_resources)
                {
                    if (req?.m_resItem != null && req.m_amount > 0 &&
                        Spare(at, req.m_resItem.m_itemData.m_shared.m_name) < req.m_amount)
                    {
                        stocked = false;
                        break;
                    }
                }

                if (stocked) candidates.Add(recipe);
            }

            if (candidates.Count == 0) return null;
            // Rotates among the dishes that qualify. For example, with 3 candidates and turn 7,
            // index 1 is chosen.
            return candidates[turn % candidates.Count];
        }

        /// <summary>
        /// Narrows all three lists to the single anchored object, and empties the lists it does not
        /// belong to.
        /// </summary>
        private static void OnlyThis(Component anchor)
        {
            Stations.RemoveAll(s => s != anchor);
            Barrels.RemoveAll(b => b != anchor);
            Cauldrons.RemoveAll(c => c != anchor);
        }

        /// <summary>
        /// Copies the full scan so each phase can be cut down from it.
        /// </summary>
        private static void Hold()
        {
            HeldStations.Clear(); HeldStations.AddRange(Stations);
            HeldBarrels.Clear(); HeldBarrels.AddRange(Barrels);
            HeldCauldrons.Clear(); HeldCauldrons.AddRange(Cauldrons);
        }

        private static void Restore()
        {
            Stations.Clear(); Stations.AddRange(HeldStations);
            Barrels.Clear(); Barrels.AddRange(HeldBarrels);
            Cauldrons.Clear(); Cauldrons.AddRange(HeldCauldrons);
        }

        /// <summary>One station kind per phase: 0 fireless cooking stations, 1 cauldrons,
        /// 2 fueled cooking stations, 3 barrels.</summary>
        private static void Phase(int phase)
        {
            // Restore comes first, so each phase starts from the full scan rather than from the
            // previous phase's cut.
            Restore();
            if (phase == 0)
                Stations.RemoveAll(s => s.m_useFuel);
            else if (phase == 2)
                Stations.RemoveAll(s => !s.m_useFuel);
            else
                Stations.Clear();
            if (phase != 1) Cauldrons.Clear();
            if (phase != 3) Barrels.Clear();
        }

        /// <summary>
        /// Runs one decision: scan, find urgent work, then ordinary work, and finally either begin
        /// the step or record a need and rest.
        /// </summary>
        internal static void Choose(JobState job, Character self, Container bag, long ownerId)
        {
            Vector3 at = job.At;
            Scan(at, ownerId);
            if (job.Mode == 1 && job.Anchor != null)
                OnlyThis(job.Anchor);

            // With no kitchen objects nearby, the need is cleared and the job rests 3 seconds.
            if (Stations.Count + Barrels.Count + Cauldrons.Count == 0)
            {
                CompanionJobs.SetNeed(job, null, null);
                job.RestUntil = Time.time + 3f;
                return;
            }

            // With no chests, no work can take or store anything, so a chest is requested and the
            // job rests 5 seconds.
            if (CompanionJobs.Chests(at, ownerId).Count == 0)
            {
                CompanionJobs.SetNeed(job, "jobs_need_chest", "");
                job.RestUntil = Time.time + 5f;
                return;
            }

            Pick pick = new Pick();
            // Collecting finished food and tapping ready barrels always run before any ordinary
            // work.
            Urgent(job, self, bag, at, ownerId, pick);
            if (!pick.Found)
            {
                // Mode 2 tries the kinds one phase at a time: fireless stations, cauldrons, fueled
                // stations, then barrels. It stops at the first phase that finds work. The finally
                // block resets _ordered and the lists even if a phase throws.
                if (job.Mode == 2)
                {
                    Hold();
                    _ordered = true;
                    try
                    {
                        for (int phase = 0; phase < 4 && !pick.Found; phase++)
                        {
                            Phase(phase);
                            // The owner's id also serves as the id of the player whose known
                            // dishes are used.
                            Regular(job, self, bag, at, ownerId, ownerId, pick);
                        }
                    }
                    finally
                    {
                        _ordered = false;
                        Restore();
                    }
                }
                else
                {
                    // In other modes, a single pass covers all kinds together.
                    Regular(job, self, bag, at, ownerId, ownerId, pick);
                }
            }

            if (pick.Found)
            {
                job.Begin(pick.Step, pick.Best, pick.What);
                // Collecting and tapping clear the need. Other steps still report the first
                // blocker the pass met while they work.
                if (pick.Step == JobStep.Collect || pick.Step == JobStep.Tap)
                {
                    CompanionJobs.SetNeed(job, null, null);
                    return;
                }

                CompanionJobs.SetNeed(job, pick.Need, pick.NeedItem);
                return;
            }

            // When cauldrons exist and the pass met no blocker, no raw food, no stocked food and
            // no finished queue, an idle reason is reported.
            if (pick.Need == null && Cauldrons.Count > 0 && !pick.AnyRaw && !pick.Stocked && !pick.Queued)
                pick.Want(pick.DishesStocked ? "jobs_need_enough" : NothingToCook(), "");
            CompanionJobs.SetNeed(job, pick.Need, pick.NeedItem);
            // Idle passes rest 3 seconds before the next try.
            job.RestUntil = Time.time + 3f;
        }

        /// <summary>Work that cannot wait: the nearest finished cooking station, else a ready barrel.</summary>
        private static void Urgent(JobState job, Character self, Container bag, Vector3 at, long ownerId, Pick pick)
        {
            // Squared distances from the companion are compared, so the nearest station with a
            // finished slot wins.
            Vector3 from = self.transform.position;
            float best = float.MaxValue;
            foreach (CookingStation station in Stations)
            {
                ZDO zdo = CompanionJobs.ZdoOf(station);
                if (zdo == null || job.Skipped(station) || !HasDone(station, zdo)) continue;
                float distance = (station.transform.position - from).sqrMagnitude;
                if (distance < best)
                {
                    pick.Take(JobStep.Collect, station, station.m_name);
                    best = distance;
                }
            }

            // Barrels are checked only if no station has finished food.
            if (pick.Found) return;
            TapReady(job, bag, at, ownerId, Barrels, pick);
        }

        /// <summary>
        /// Picks the first ready barrel whose output fits in storage. A full store records a room
        /// need and moves on to the next barrel.
        /// </summary>
        internal static void TapReady(JobState job, Container bag, Vector3 at, long ownerId, List<Fermenter> barrels, Pick pick)
        {
            foreach (Fermenter barrel in barrels)
            {
                ZDO zdo = CompanionJobs.ZdoOf(barrel);
                if (zdo == null || job.Skipped(barrel) || !Ready(barrel, zdo, out Fermenter.ItemConversion swap)) continue;
                if (!CompanionJobs.RoomFor(swap.m_to.gameObject, at, bag, ownerId))
                {
                    pick.Need = "jobs_need_room";
                    pick.NeedItem = "";
                }
                else
                {
                    pick.Take(JobStep.Tap, barrel, swap.m_to.m_itemData.m_shared.m_name);
                    return;
                }
            }
        }

        /// <summary>Ordinary work: fuel a low fire that has food waiting, brew, load raw food, fill a barrel.</summary>
        private static void Regular(JobState job, Character self, Container bag, Vector3 at, long ownerId, long knowerId, Pick pick)
        {
            // Fuels a fueled station whose level is at or below half its maximum and that has raw
            // food to load. For example, with a maximum of 10, a level of 5 qualifies and 5.1 does
            // not.
            foreach (CookingStation station in Stations)
            {
                ZDO zdo = CompanionJobs.ZdoOf(station);
                if (zdo == null || job.Skipped(station) || !station.m_useFuel || station.m_fuelItem == null) continue;
                if (zdo.GetFloat(ZDOVars.s_fuel, 0f) > station.m_maxFuel * 0.5f) continue;
                if (Raw(station, bag, at, out _) == null) continue;
                string fuel = station.m_fuelItem.m_itemData.m_shared.m_name;
                // Missing fuel is recorded as a need, and the loop tries the next station.
                if (Spare(at, fuel, false) <= 0)
                {
                    pick.Need = "jobs_need_fuel";
                    pick.NeedItem = fuel;
                }
                else
                {
                    pick.Take(JobStep.Fuel, station, station.m_name);
                    return;
                }
            }

            // Brewing is tried before loading raw food.
            BrewAny(job, self, bag, at, ownerId, knowerId, Cauldrons, pick);
            if (pick.Found) return;

            // anyRaw belongs to this pass only, while pick.AnyRaw accumulates across the phases of
            // an ordered pass.
            bool anyRaw = false;
            foreach (CookingStation station in Stations)
            {
                ZDO zdo = CompanionJobs.ZdoOf(station);
                if (zdo == null || job.Skipped(station)) continue;
                CookingStation.ItemConversion raw = Raw(station, bag, at, out bool stocked, out bool queued);
                pick.Stocked |= stocked;
                pick.Queued |= queued;
                if (raw == null) continue;
                anyRaw = true;
                pick.AnyRaw = true;
                // A full station is skipped without recording any blocker.
                if (FreeSlots(station, zdo) == 0) continue;
                if (!Heated(station, zdo))
                {
                    pick.Want("jobs_need_fire", station.m_name);
                }
                else if (!CompanionJobs.RoomFor(raw.m_to.gameObject, at, bag, ownerId))
                {
                    pick.Need = "jobs_need_room";
                    pick.NeedItem = "";
                }
                else
                {
                    pick.Take(JobStep.Load, station, raw.m_from.m_itemData.m_shared.m_name);
                    return;
                }
            }

            // When no station had loadable food, the reason given is stocked, queue finished, or
            // nothing to cook, in that order.
            if (!anyRaw && Stations.Count > 0)
                pick.Want(pick.Stocked || pick.DishesStocked ? "jobs_need_enough"
                        : pick.Queued ? "jobs_need_queue_done" : NothingToCook(), "");
            // Barrels come last, and only when nothing above was taken.
            FillAny(job, at, Barrels, pick);
        }

        internal static void BrewAny(JobState job, Character self, Container bag, Vector3 at, long ownerId, long knowerId, List<CraftingStation> stations, Pick pick)
        {
            // The dish list is read once per call, before the cauldrons are checked.
            HashSet<string> known = Known(self, knowerId);
            foreach (CraftingStation cauldron in stations)
            {
                if (job.Skipped(cauldron)) continue;
                // A fire-requiring cauldron without fire records a need and is skipped. If the
                // field could not be bound, the cauldron counts as lit.
                if (cauldron.m_craftRequireFire && HaveFire != null && !HaveFire(cauldron))
                {
                    pick.Want("jobs_need_fire", cauldron.m_name);
                    continue;
                }

                Recipe dish = Dish(cauldron, bag, at, known, job.Turn, out bool atTarget);
                pick.DishesStocked |= atTarget;
                if (dish == null)
                {
                    // An owner need is recorded only when no dishes are known at all. A cauldron
                    // that simply has nothing brewable records nothing.
                    if (known.Count == 0) pick.Want("jobs_need_owner", "");
                }
                else if (!CompanionJobs.RoomFor(dish.m_item.gameObject, at, bag, ownerId))
                {
                    pick.Need = "jobs_need_room";
                    pick.NeedItem = "";
                }
                else
                {
                    pick.Take(JobStep.Brew, cauldron, dish.m_item.m_itemData.m_shared.m_name);
                    return;
                }
            }
        }

        internal static void FillAny(JobState job, Vector3 at, List<Fermenter> barrels, Pick pick)
        {
            foreach (Fermenter barrel in barrels)
            {
                ZDO zdo = CompanionJobs.ZdoOf(barrel);
                // Only barrels with no content are filled.
                if (zdo == null || job.Skipped(barrel) || zdo.GetInt(ZDOVars.s_content, 0) != 0) continue;
                Fermenter.ItemConversion mead = MeadBase(barrel, at);
                if (mead == null) continue;
                // An exposed or roofless barrel records a roof need and the loop tries the next
                // one.
                if (!Covered(barrel))
                {
                    pick.Want("jobs_need_roof", barrel.m_name);
                }
                else
                {
                    pick.Take(JobStep.Fill, barrel, mead.m_from.m_itemData.m_shared.m_name);
                    return;
                }
            }
        }

        private static string NothingToCook()
        {
            // The message depends on whether cauldrons are present and on the FoodBarrelsOnly
            // option, giving four possible keys.
            if (Cauldrons.Count > 0)
                return CompanionOptions.FoodBarrelsOnly ? "jobs_need_dish_barrel" : "jobs_need_dish";
            return CompanionOptions.FoodBarrelsOnly ? "jobs_need_food_barrel" : "jobs_need_food";
        }

        /// <summary>
        /// Performs the step chosen earlier on job.Target. It claims the target and plays the
        /// interact swing before acting.
        /// </summary>
        internal static void Act(JobState job, Character self, Container bag, long ownerId)
        {
            Vector3 at = job.At;
            Component target = job.Target;
            if (target == null) return;
            CompanionJobs.Claim(target);
            CompanionJobs.Swing(self, target.transform.position, "interact");
            switch (job.Step)
            {
                case JobStep.Collect:
                    Collect(job, self, (CookingStation)target, bag, at, ownerId); break;
                case JobStep.Tap:
                    Tap(job, self, (Fermenter)target, bag, at, ownerId); break;
                case JobStep.Fuel:
                    Fuel(job, (CookingStation)target, bag, at); break;
                case JobStep.Brew:
                    Brew(job, self, (CraftingStation)target, bag, at, ownerId); break;
                case JobStep.Load:
                    Load(job, (CookingStation)target, bag, at); break;
                case JobStep.Fill:
                    Fill(job, (Fermenter)target, bag, at); break;
            }
        }

        /// <summary>Takes every cooked or burnt item off the station into the chests. No room
        /// = stop and say so.</summary>
        private static void Collect(JobState job, Character self, CookingStation station,
            Container bag, Vector3 at, long ownerId)
        {
            ZNetView view = station.GetComponent<ZNetView>();
            ZDO zdo = CompanionJobs.ZdoOf(station);
            // Without the view, the ZDO or the ObjectDB there is nothing to do, and the job does
            // not rest.
            if (view == null || zdo == null || ObjectDB.instance == null) return;
            int took = 0;
            for (int slot = 0; slot < station.m_slots.Length; slot++)
            {
                string cooked = zdo.GetString("slot" + slot, "");
                int status = zdo.GetInt("slotstatus" + slot, 0);
                // Only done slots are taken. Unknown prefab names are skipped.
                if (cooked == "" || status == (int)CookingStation.Status.NotDone) continue;
                GameObject item = ObjectDB.instance.GetItemPrefab(cooked);
                if (item == null) continue;
                // On the first item that does not fit, the need is recorded and collection stops.
                // Slots already emptied stay empty.
                if (!CompanionJobs.Store(item, 1, at, bag, ownerId))
                {
                    CompanionJobs.SetNeed(job, "jobs_need_room", "");
                    break;
                }

                // Resets the slot's item string, the float stored under the same key, and its
                // status, then clears the slot's visual on every client.
                zdo.Set("slot" + slot, "");
                zdo.Set("slot" + slot, 0f);
                zdo.Set("slotstatus" + slot, (int)CookingStation.Status.NotDone);
                view.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", slot, "");
                string note = status == (int)CookingStation.Status.Burnt ? "jobs_log_burnt" : "jobs_log_cooked";
                CompanionJobs.Note(job, note, item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name ?? cooked, 1);
                took++;
            }

            // If nothing was collected, the job rests 20 seconds at this station.
            if (took == 0)
            {
                job.Rest(station, 20f);
                return;
            }

            // Experience is capped at 4. For example, 6 items collected still earn 4.
            CompanionLevels.Earn(self, Mathf.Min(4f, took));
        }

        /// <summary>Empties a fermented barrel into the chests; what does not fit is dropped
        /// beside the barrel.</summary>
        private static void Tap(JobState job, Character self, Fermenter barrel, Container bag, Vector3 at, long ownerId)
        {
            ZDO zdo = CompanionJobs.ZdoOf(barrel);
            // Readiness is checked again because the barrel may have changed since Choose picked
            // it.
            if (zdo == null || !Ready(barrel, zdo, out Fermenter.ItemConversion swap)) return;

            // The barrel's content, start time and queued flag are reset before any output is
            // made.
            zdo.Set(ZDOVars.s_content, 0);
            zdo.Set(ZDOVars.s_startTime, 0L);
            zdo.Set(ZDOVars.s_cheatedQueued, false);
            GameObject output = swap.m_to.gameObject;
            // At least one drink is produced, even when m_producedItems is zero.
            int drinks = Mathf.Max(1, swap.m_producedItems);
            for (int i = 0; i < drinks; i++)
                if (!CompanionJobs.Store(output, 1, at, bag, ownerId))
                    ItemDrop.OnCreateNew(UnityEngine.Object.Instantiate(output,
                        barrel.transform.position + Vector3.up, Quaternion.identity), false);
            CompanionJobs.Note(job, "jobs_log_tapped", swap.m_to.m_itemData.m_shared.m_name, drinks);
            CompanionLevels.Earn(self, 2f);
        }

        /// <summary>Adds fuel from the pantry up to what the fire lacks, through the same
        /// AddFuel RPC the player's click uses. Nothing to add = rest at the fire.</summary>
        private static void Fuel(JobState job, CookingStation station, Container bag, Vector3 at)
        {
            ZNetView view = station.GetComponent<ZNetView>();
            ZDO zdo = CompanionJobs.ZdoOf(station);
            if (view == null || zdo == null || station.m_fuelItem == null) return;
            string wanted = station.m_fuelItem.m_itemData.m_shared.m_name;
            // Worked example: a maximum of 10 and a level of 4.5 leave 5.5 lacking, which floors
            // to 5. With only 3 spare, the budget is 3.
            float lacking = station.m_maxFuel - zdo.GetFloat(ZDOVars.s_fuel, 0f);
            int budget = Mathf.Min(Mathf.FloorToInt(lacking), Spare(at, wanted, false));
            int added = 0;
            // One unit is taken per RPC_AddFuel call, and the loop stops early when a take fails.
            while (added < budget && CompanionJobs.PantryTake(bag, at, wanted, 1, false, false) == 1)
            {
                view.InvokeRPC("RPC_AddFuel");
                added++;
            }

            // If nothing was added, the job rests 30 seconds at the fire.
            if (added == 0) job.Rest(station, 30f);
        }

        /// <summary>Puts raw food from the pantry into every free slot, advancing the station's
        /// queue with each one.</summary>
        private static void Load(JobState job, CookingStation station, Container bag, Vector3 at)
        {
            ZNetView view = station.GetComponent<ZNetView>();
            ZDO zdo = CompanionJobs.ZdoOf(station);
            if (view == null || zdo == null) return;
            // Free slots are counted once. Raw is evaluated again for each slot because chest
            // counts and the queue head change after every load.
            int free = FreeSlots(station, zdo);
            int loaded = 0;
            for (int i = 0; i < free; i++)
            {
                CookingStation.ItemConversion raw = Raw(station, bag, at, out _);
                if (raw == null ||
                    CompanionJobs.PantryTake(bag, at, raw.m_from.m_itemData.m_shared.m_name, 1, false, true) != 1)
                    break;
                // The cooking station takes the input prefab's name, and the queue advances by one
                // for each item loaded.
                view.InvokeRPC("RPC_AddItem", raw.m_from.gameObject.name, false);
                StationQueue.Advance(view, station, 1);
                loaded++;
            }

            // If nothing was loaded, the job rests 20 seconds at the station.
            if (loaded == 0) job.Rest(station, 20f);
        }

        /// <summary>Pours one mead base from the pantry into an empty barrel.</summary>
        private static void Fill(JobState job, Fermenter barrel, Container bag, Vector3 at)
        {
            ZNetView view = barrel.GetComponent<ZNetView>();
            ZDO zdo = CompanionJobs.ZdoOf(barrel);
            // A barrel that was filled since the choice is left alone without resting.
            if (view == null || zdo == null || zdo.GetInt(ZDOVars.s_content, 0) != 0) return;
            Fermenter.ItemConversion mead = MeadBase(barrel, at);
            if (mead == null ||
                CompanionJobs.PantryTake(bag, at, mead.m_from.m_itemData.m_shared.m_name, 1, false, true) != 1)
            {
                job.Rest(barrel, 30f);
                return;
            }

            // The barrel RPC is given the stable hash of the input prefab's name, which is the
            // same value Ready compares against the stored content.
            view.InvokeRPC("RPC_AddItem", mead.m_from.gameObject.name.GetStableHashCode(), false);
            StationQueue.Advance(view, barrel, 1);
            CompanionJobs.Note(job, "jobs_log_filled", mead.m_from.m_itemData.m_shared.m_name, 1);
        }

        /// <summary>Brews one known dish at a cauldron: takes its ingredients from the pantry
        /// and stores the result, dropping what does not fit beside the cauldron.</summary>
        private static void Brew(JobState job, Character self, CraftingStation cauldron, Container bag, Vector3 at, long ownerId)
        {
            // The dish is chosen again with the current turn, and the turn advances even when no
            // dish qualifies, so the next attempt rotates.
            Recipe dish = Dish(cauldron, bag, at, Known(self, ownerId), job.Turn);
            job.Turn++;
            if (dish == null)
            {
                job.Rest(cauldron, 20f);
                return;
            }

            // Takes each requirement's amount from the pantry, skipping requirements with no item
            // or no positive amount.
            foreach (Piece.Requirement req in dish.m_resources)
            {
                if (req?.m_resItem != null && req.m_amount > 0)
                    CompanionJobs.PantryTake(bag, at, req.m_resItem.m_itemData.m_shared.m_name, req.m_amount, false, true);
            }

            GameObject made = dish.m_item.gameObject;
            // At least one item is made. Anything that cannot be stored is spawned one unit above
            // the cauldron.
            int count = Mathf.Max(1, dish.m_amount);
            for (int i = 0; i < count; i++)
                if (!CompanionJobs.Store(made, 1, at, bag, ownerId))
                    ItemDrop.OnCreateNew(UnityEngine.Object.Instantiate(made,
                        cauldron.transform.position + Vector3.up, Quaternion.identity), false);

            // Plays the cauldron's craft-done effect at its position.
            cauldron.m_craftItemDoneEffects.Create(cauldron.transform.position, Quaternion.identity, null, 1f, -1, default(ZDOID));
            CompanionLevels.Earn(self, 3f);
            CompanionJobs.Note(job, "jobs_log_brewed", dish.m_item.m_itemData.m_shared.m_name, count);
            // After brewing, the job rests for BrewSeconds.
            job.RestUntil = Time.time + BrewSeconds;
        }
    }
}
