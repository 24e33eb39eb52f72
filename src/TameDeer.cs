/*
 * Turns a few kinds of wild animals into tameable, breedable animals. It rewrites their prefabs
 * when the scene wakes, when the game starts and whenever synced config changes, and then runs
 * their behaviour itself. Sync first restores prefabs whose kind went off, or every prefab when a
 * required reflected member is missing. It then swaps each enabled prefab: the AnimalAI is copied
 * onto a hidden stash object and replaced by a MonsterAI, Tameable and Procreation tuned from the
 * boar prefab. The UpdateAI prefix finds these animals through the prefab hashes in Ours, with
 * Seen as a per-instance cache, and runs Run in place of the game's MonsterAI logic. A Procreate
 * prefix cancels a due pregnancy when the pen is crowded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The class-level HarmonyPatch lets Harmony pick up the method-level patch attributes declared
    /// below.
    /// </summary>
    [HarmonyPatch]
    internal static class TameDeer
    {
        /// <summary>
        /// Synced toggles for the Deer and Hare kinds; a null toggle reads as off, so both kinds
        /// stay wild until config is bound.
        /// </summary>
        internal static Synced<bool> Enabled; internal static Synced<bool> Hares;

        /// <summary>
        /// Prefab whose MonsterAI, Tameable and Procreation supply the tuning; if it or its AI or
        /// Tameable is missing, Swap leaves the animal wild.
        /// </summary>
        private const string Template = "Boar";
        /// <summary>
        /// Given to each new Tameable as m_tamingTime.
        /// </summary>
        private const float TamingTime = 1800f;
        private const float FedDuration = 600f;
        /// <summary>
        /// Gap, past the target's radius, beyond which a wild but fed animal ignores a player; Calm
        /// uses WildCalmRange instead while the animal is hungry.
        /// </summary>
        private const float FedCalmRange = 8f;
        /// <summary>
        /// Gap beyond which a tamed animal stays calm; also the wild retarget interval when nobody
        /// is near, and the Procreation fallback for update interval and check range.
        /// </summary>
        private const float TameCalmRange = 10f;
        private const float WildCalmRange = 16f;
        /// <summary>
        /// Grow time used by GrowTime when the boar's offspring has no Growup or a non-positive
        /// grow time.
        /// </summary>
        private const float FallbackGrowTime = 3000f;
        /// <summary>
        /// Upper cap on the food search interval; Swap takes the smaller of this and the boar's
        /// interval.
        /// </summary>
        private const float SearchInterval = 3f;

        /// <summary>
        /// KindOf tests these in array order, so the first name that matches wins; Litter scales
        /// pregnancy length, so hares carry for half as long.
        /// </summary>
        private static readonly Kind[] Kinds =
        {
            new Kind { Name = "MP_Horse", On = () => Horses.On, Food = new[] { "Carrot", "Turnip", "Barley", "Raspberry" }, Word = "carrots, turnips, barley and raspberries", Litter = 1f },
            new Kind { Name = "Deer", On = () => Enabled != null && Enabled.Value,
                Food = new[] { "Raspberry", "Blueberries", "Cloudberry", "Mushroom", "Carrot", "Dandelion", "MushroomYellow" }, Word = "berries, mushrooms, carrots and dandelions", Litter = 1f },
            new Kind { Name = "Hare", On = () => Hares != null && Hares.Value, Food = new[] { "Carrot", "Turnip", "Dandelion", "Cloudberry", "MushroomJotunPuffs", "Barley" },
                Word = "carrots, turnips, dandelions, cloudberries, jotun puffs and barley", Litter = 0.5f },
        };

        /// <summary>
        /// Describes one tameable kind: which prefabs it covers, when it is on and what it eats.
        /// </summary>
        private sealed class Kind
        {
            /// <summary>
            /// Matches a prefab named exactly this, or this followed by "_" and any suffix.
            /// </summary>
            internal string Name;
            /// <summary>
            /// Read live on every check, so a config change is seen without re-swapping.
            /// </summary>
            internal Func<bool> On;
            /// <summary>
            /// Item prefab names that Menu resolves to ItemDrops; names it cannot find are dropped.
            /// </summary>
            internal string[] Food;
            /// <summary>
            /// Used only in the log line SwapAll writes.
            /// </summary>
            internal string Word;
            /// <summary>
            /// Multiplier on pregnancy duration in Swap.
            /// </summary>
            internal float Litter;
        }

        /// <summary>
        /// Record of one swapped prefab: the components added to it, so RestoreAll can remove them,
        /// and the stashed AnimalAI copy used to rebuild the original.
        /// </summary>
        private sealed class Swapped
        {
            internal Kind Kind;
            internal GameObject Prefab;
            /// <summary>
            /// AnimalAI on the inactive stash object that holds the prefab's original settings.
            /// </summary>
            internal AnimalAI Stash;
            internal MonsterAI Ai;
            internal Tameable Tame;
            internal Procreation Breed;
            /// <summary>
            /// Original m_timeToSafe, set again explicitly after the field copy when restoring.
            /// </summary>
            internal float TimeToSafe;
        }

        /// <summary>
        /// Swapped prefabs keyed by prefab name with ordinal comparison.
        /// </summary>
        private static readonly Dictionary<string, Swapped> Done = new Dictionary<string, Swapped>(StringComparer.Ordinal);
        /// <summary>
        /// Stable hash codes of swapped prefab names, compared against ZDO prefab hashes in Mine
        /// and Crowded.
        /// </summary>
        private static readonly HashSet<int> Ours = new HashSet<int>();
        /// <summary>
        /// Instance ID to "is ours" cache for Mine; cleared whenever Ours changes, so no instance
        /// keeps a stale answer.
        /// </summary>
        private static readonly Dictionary<int, bool> Seen = new Dictionary<int, bool>();
        private static readonly AccessTools.FieldRef<BaseAI, ZNetView> ViewOf = SafeAccess.FieldRef<BaseAI, ZNetView>("m_nview");

        /// <summary>
        /// Boar offspring grow time, or 3000 when there is no boar Procreation, no offspring, no
        /// Growup or a grow time of zero or less.
        /// </summary>
        private static float GrowTime(Procreation boarBreed)
        {
            var grow = boarBreed != null && boarBreed.m_offspring != null ? boarBreed.m_offspring.GetComponent<Growup>() : null;
            return grow != null && grow.m_growTime > 0f ? grow.m_growTime : FallbackGrowTime;
        }

        /// <summary>
        /// Per-AI state held weakly, so each entry goes away with its MonsterAI.
        /// </summary>
        private static readonly ConditionalWeakTable<MonsterAI, Mind> Minds = new ConditionalWeakTable<MonsterAI, Mind>();

        /// <summary>
        /// Empty list used when the boar has no consume effects, so eating never needs a null
        /// check.
        /// </summary>
        private static readonly EffectList NoEffects = new EffectList();
        /// <summary>
        /// Captured once, on the first swap, from the boar's Humanoid consume effects.
        /// </summary>
        private static EffectList _eatEffects;
        private static GameObject _stash;
        /// <summary>
        /// Keeps Hook from subscribing to ConfigSync.Changed more than once.
        /// </summary>
        private static bool _hooked;

        /// <summary>
        /// BaseAI.UpdateAI bound non-virtually, so Run gets the base update without going through
        /// MonsterAI.UpdateAI and so back into Think.
        /// </summary>
        private static readonly System.Func<BaseAI, float, bool> BaseUpdate
            = NonVirtual<System.Func<BaseAI, float, bool>>(typeof(BaseAI), "UpdateAI", typeof(float));
        private static readonly AccessTools.FieldRef<BaseAI, Character> BodyOf = SafeAccess.FieldRef<BaseAI, Character>("m_character");
        private static readonly AccessTools.FieldRef<BaseAI, Tameable> TameOf = SafeAccess.FieldRef<BaseAI, Tameable>("m_tamable");
        private static readonly AccessTools.FieldRef<BaseAI, ZSyncAnimation> AnimatorOf = SafeAccess.FieldRef<BaseAI, ZSyncAnimation>("m_animator");
        private static readonly AccessTools.FieldRef<MonsterAI, float> SearchTimer = SafeAccess.FieldRef<MonsterAI, float>("m_consumeSearchTimer");
        private static readonly AccessTools.FieldRef<MonsterAI, ItemDrop> FoodTarget = SafeAccess.FieldRef<MonsterAI, ItemDrop>("m_consumeTarget");
        private static readonly Func<BaseAI, Character> FindEnemy = SafeAccess.Call<Func<BaseAI, Character>>(typeof(BaseAI), "FindEnemy", new Type[0]);
        private static readonly Func<BaseAI, float, Vector3, bool> Flee = SafeAccess.Call<Func<BaseAI, float, Vector3, bool>>(typeof(BaseAI), "Flee", new[] { typeof(float), typeof(Vector3) });
        private static readonly AccessTools.FieldRef<BaseAI, Vector3> FleeTo = SafeAccess.FieldRef<BaseAI, Vector3>("m_fleeTarget");
        private static readonly Func<BaseAI, Vector3, bool> PathTo = SafeAccess.Call<Func<BaseAI, Vector3, bool>>(typeof(BaseAI), "HavePath", new[] { typeof(Vector3) });

        /// <summary>
        /// Turn angles in degrees tried by Away, paired with Shorter's full and half lengths; the
        /// straight-away direction is the default and is not in the list.
        /// </summary>
        private static readonly float[] Wider = { 60f, -60f, 90f, -90f, 120f, -120f };
        private static readonly float[] Shorter = { 1f, 0.5f };

        /// <summary>
        /// How often Away found a better flee point (Rerouted) or kept the straight-away point
        /// (Stood).
        /// </summary>
        internal static int Rerouted;
        internal static int Stood;

        private static readonly Action<BaseAI, float> Idle = SafeAccess.Call<Action<BaseAI, float>>(typeof(BaseAI), "IdleMovement", new[] { typeof(float) });
        private static readonly Action<BaseAI, GameObject, float> Follow = SafeAccess.Call<Action<BaseAI, GameObject, float>>(typeof(BaseAI), "Follow", new[] { typeof(GameObject), typeof(float) });
        private static readonly Action<BaseAI, ZDOID> TargetInfo = SafeAccess.Call<Action<BaseAI, ZDOID>>(typeof(BaseAI), "SetTargetInfo", new[] { typeof(ZDOID) });
        private static readonly Action<BaseAI, bool> Alert = SafeAccess.Call<Action<BaseAI, bool>>(typeof(BaseAI), "SetAlerted", new[] { typeof(bool) });
        private static readonly Func<BaseAI, float, Character, bool, bool> AvoidFire = SafeAccess.Call<Func<BaseAI, float, Character, bool, bool>>(typeof(BaseAI), "AvoidFire", new[] { typeof(float), typeof(Character), typeof(bool) });
        private static readonly Func<BaseAI, float, Vector3, float, bool, bool> MoveTo = SafeAccess.Call<Func<BaseAI, float, Vector3, float, bool, bool>>(typeof(BaseAI), "MoveTo", new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) });
        private static readonly Action<BaseAI, Vector3> LookAt = SafeAccess.Call<Action<BaseAI, Vector3>>(typeof(BaseAI), "LookAt", new[] { typeof(Vector3) });
        private static readonly Func<Procreation, bool> Due = SafeAccess.Call<Func<Procreation, bool>>(typeof(Procreation), "IsDue", new Type[0]);
        private static readonly AccessTools.FieldRef<Procreation, ZNetView> BreedView = SafeAccess.FieldRef<Procreation, ZNetView>("m_nview");
        private static readonly Func<MonsterAI, float, ItemDrop> FindFood = SafeAccess.Call<Func<MonsterAI, float, ItemDrop>>(typeof(MonsterAI), "FindClosestConsumableItem", new[] { typeof(float) });
        /// <summary>
        /// Target is the current threat, Danger the seconds spent alerted, Retarget the countdown
        /// to the next enemy search, Far the largest horizontal gap seen so far, and Checked the
        /// last flee point Away already judged.
        /// </summary>
        private sealed class Mind { internal Character Target; internal float Danger, Retarget, Far; internal Vector3 Checked; }
        /// <summary>
        /// Original AnimalAI m_timeToSafe per prefab name, used by SafeTime as the alert timeout.
        /// </summary>
        private static readonly Dictionary<string, float> SafeTimes = new Dictionary<string, float>(StringComparer.Ordinal);

        private static bool AnyOn { get { foreach (var kind in Kinds) if (kind.On()) return true; return false; } }
        /// <summary>
        /// Reflects only the deer toggle, not hares or horses.
        /// </summary>
        internal static bool On { get { return Enabled != null && Enabled.Value; } }

        /// <summary>
        /// Required reflected members; if any is null, Sync restores every prefab and swaps none.
        /// FleeTo, PathTo, AnimatorOf, ViewOf, Due and BreedView are optional and checked where
        /// they are used.
        /// </summary>
        private static bool Ready { get { return BaseUpdate != null && BodyOf != null && TameOf != null && SearchTimer != null && FoodTarget != null && FindEnemy != null && Flee != null && Idle != null && Follow != null && TargetInfo != null && Alert != null && AvoidFire != null && MoveTo != null && LookAt != null && FindFood != null; } }

        /// <summary>
        /// Builds an open-instance delegate with the declaring type prepended as its first
        /// parameter; on a missing method or a binding failure it returns null, which makes Ready
        /// false.
        /// </summary>
        private static T NonVirtual<T>(Type type, string name, params Type[] parameters) where T : Delegate
        {
            try
            {
                var method = AccessTools.Method(type, name, parameters);
                return method != null ? AccessTools.MethodDelegate<T>(method, null, false, parameters.Prepend(type).ToArray()) : null;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Tameable animals could not reach " + type.Name + "." + name + ", so deer and hares stay wild: " + e.Message); return null; }
        }

        /// <summary>
        /// Whether this animal is one of the tameable kinds while its kind is switched off or not
        /// swapped, so it runs as the game made it rather than on this class's thinking.
        /// </summary>
        internal static bool Paused(GameObject animal)
        {
            if (animal == null) return false;
            var kind = KindOf(Utils.GetPrefabName(animal));
            // For example, a Deer whose kind is on but whose prefab hash is not in Ours is paused;
            // a prefab of no tameable kind never is.
            return kind != null && (!kind.On() || !Ours.Contains(Utils.GetPrefabName(animal).GetStableHashCode()));
        }

        internal static bool IsKind(string prefab)
        {
            return KindOf(prefab) != null;
        }

        private static Kind KindOf(string prefab)
        {
            // Null or empty names match no kind; "Hare_x" matches Hare, but "Hares" does not.
            if (string.IsNullOrEmpty(prefab)) return null;
            foreach (var kind in Kinds)
                if (prefab.Equals(kind.Name, StringComparison.Ordinal) || prefab.StartsWith(kind.Name + "_", StringComparison.Ordinal))
                    return kind;
            return null;
        }

        internal static void Hook()
        {
            // Repeated calls from SceneReady are harmless.
            if (_hooked) return;
            _hooked = true;
            ConfigSync.Changed += Sync;
        }

        /// <summary>
        /// Very high priority places this ahead of lower-priority postfixes on ZNetScene.Awake.
        /// </summary>
        [HarmonyPostfix, HarmonyPriority(Priority.VeryHigh), HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static void SceneReady()
        {
            Hook();
            Sync();
        }

        /// <summary>
        /// Sync can run again here without harm: SwapAll skips prefabs already swapped, so only
        /// what changed is touched.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Game), "Start")]
        private static void GameStarted() { Sync(); }

        /// <summary>
        /// Runs only once a ZNetScene exists. It restores before it swaps, so a kind switched off
        /// is undone before the others are applied. Mounts.Apply runs even when setup throws.
        /// </summary>
        internal static void Sync()
        {
            if (ZNetScene.instance == null) return;
            try
            {
                // With Ready true, only kinds now off or prefabs now destroyed are restored; with
                // Ready false, all are.
                if (Done.Count > 0) RestoreAll(!Ready);
                if (AnyOn && Ready) SwapAll(ZNetScene.instance);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Tameable animals could not finish setting up: " + e.Message); }
            Mounts.Apply();
        }

        private static void SwapAll(ZNetScene scene)
        {
            var done = new List<string>();
            foreach (var prefab in scene.m_prefabs)
            {
                var kind = prefab != null ? KindOf(prefab.name) : null;
                if (kind == null || !kind.On()) continue;
                // The same prefab object is skipped. A different object under the same name has
                // its old record dropped and is swapped afresh.
                if (Done.TryGetValue(prefab.name, out var had))
                {
                    if (had.Prefab == prefab) continue;
                    Done.Remove(prefab.name); // a recreated prefab begins again clean
                }
                var swapped = Swap(scene, prefab, kind);
                // Clearing Seen makes instances already judged "not ours" be checked again against
                // the new hash.
                if (swapped != null) { Done[prefab.name] = swapped; Ours.Add(prefab.name.GetStableHashCode()); Seen.Clear(); done.Add(prefab.name + " with " + kind.Word); }
            }
            if (done.Count > 0)
                Plugin.Log.LogInfo("Tameable animals are on: " + string.Join("; ", done) + " can be tamed. Animals already nearby pick it up the next time their area loads.");
        }

        private static Swapped Swap(ZNetScene scene, GameObject prefab, Kind kind)
        {
            // Only inactive prefab assets with a ZNetView qualify; a live instance in the scene is
            // active in the hierarchy.
            if (prefab.activeInHierarchy || prefab.GetComponent<ZNetView>() == null) return null;
            var character = prefab.GetComponent<Character>();
            var wild = prefab.GetComponent<AnimalAI>();
            // Skips humanoids, non-animal AIs and anything already carrying a MonsterAI or
            // Tameable, so a prefab is never swapped twice.
            if (character == null || character is Humanoid || wild == null || prefab.GetComponent<MonsterAI>() != null || prefab.GetComponent<Tameable>() != null) return null;
            var boarPrefab = scene.GetPrefab(Template);
            var board = boarPrefab != null ? boarPrefab.GetComponent<MonsterAI>() : null;
            var boarTame = boarPrefab != null ? boarPrefab.GetComponent<Tameable>() : null;
            var boarBreed = boarPrefab != null ? boarPrefab.GetComponent<Procreation>() : null;
            var menu = Menu(scene, kind.Food);
            if (board == null || boarTame == null || menu.Count == 0)
            {
                Plugin.Log.LogWarning("Tameable animals could not find the boar or the food to copy from, so " + prefab.name + " stays wild.");
                return null;
            }
            if (_eatEffects == null) { var humanoid = boarPrefab.GetComponent<Humanoid>(); _eatEffects = humanoid != null && humanoid.m_consumeItemEffects != null ? humanoid.m_consumeItemEffects : NoEffects; }

            // The original is copied to the stash before it is destroyed; DestroyImmediate with
            // true is needed to remove a component from a prefab asset.
            var stashed = Stash().AddComponent<AnimalAI>();
            Copy(typeof(AnimalAI), wild, stashed);
            var safe = wild.m_timeToSafe;
            UnityEngine.Object.DestroyImmediate(wild, true);

            var ai = prefab.AddComponent<MonsterAI>();
            // Copy stops at BaseAI, so only the shared AI fields carry over and AnimalAI-only
            // fields stay on the stash.
            Copy(typeof(BaseAI), stashed, ai);
            ai.m_alertRange = board.m_alertRange;
            // The new AI flees rather than hunts: it runs when not alerted, never hunts players or
            // attacks player objects, and never circles a target.
            ai.m_fleeIfNotAlerted = true;
            ai.m_fleeIfLowHealth = 0;
            ai.m_fleeIfHurtWhenTargetCantBeReached = true;
            ai.m_enableHuntPlayer = false;
            ai.m_attackPlayerObjects = false;
            ai.m_circleTargetInterval = 0;
            ai.m_sleeping = false;
            ai.m_avoidLand = false;
            ai.m_consumeItems = menu;
            ai.m_consumeRange = board.m_consumeRange;
            ai.m_consumeSearchRange = board.m_consumeSearchRange;
            // For example, a boar interval of 10 gives 3, and a boar interval of 2 stays 2.
            ai.m_consumeSearchInterval = Mathf.Min(board.m_consumeSearchInterval, SearchInterval);

            var tame = prefab.AddComponent<Tameable>();
            tame.m_tamingTime = TamingTime;
            tame.m_fedDuration = FedDuration;
            tame.m_commandable = true;
            tame.m_startsTamed = false;
            tame.m_levelUpOwnerSkill = boarTame.m_levelUpOwnerSkill;
            // Effect lists are copied, so the new animal does not share the boar's effect arrays.
            tame.m_tamedEffect = Effects(boarTame.m_tamedEffect);
            tame.m_sootheEffect = Effects(boarTame.m_sootheEffect);
            tame.m_petEffect = Effects(boarTame.m_petEffect);
            tame.m_levelUpFactor = boarTame.m_levelUpFactor;
            tame.m_tamingSpeedMultiplierRange = boarTame.m_tamingSpeedMultiplierRange;
            tame.m_tamingBoostMultiplier = boarTame.m_tamingBoostMultiplier;
            tame.m_dropSaddleOffset = new Vector3(0, 1.3f, 0);

            var bred = prefab.AddComponent<Procreation>();
            // Offspring is the prefab itself, so births produce the same swapped kind.
            bred.m_offspring = prefab;
            bred.m_updateInterval = boarBreed != null ? boarBreed.m_updateInterval : TameCalmRange;
            bred.m_totalCheckRange = boarBreed != null ? boarBreed.m_totalCheckRange : TameCalmRange;
            // Twice the boar's cap, or 10 without a boar Procreation.
            bred.m_maxCreatures = (boarBreed != null ? boarBreed.m_maxCreatures : 5) * 2;
            bred.m_partnerCheckRange = boarBreed != null ? boarBreed.m_partnerCheckRange : 3f;
            bred.m_pregnancyChance = boarBreed != null ? boarBreed.m_pregnancyChance : 0.33f;
            // For example, with no boar Procreation, (60 + 3000) × 1 gives 3060 for deer and 1530
            // for hares.
            bred.m_pregnancyDuration = Mathf.Round(((boarBreed != null ? boarBreed.m_pregnancyDuration : 60f) + GrowTime(boarBreed)) * kind.Litter);
            bred.m_requiredLovePoints = boarBreed != null ? boarBreed.m_requiredLovePoints : 4;
            bred.m_spawnOffset = 2f;
            if (boarBreed != null) { bred.m_birthEffects = Effects(boarBreed.m_birthEffects); bred.m_loveEffects = Effects(boarBreed.m_loveEffects); }

            SafeTimes[prefab.name] = safe;
            return new Swapped { Kind = kind, Prefab = prefab, Stash = stashed, Ai = ai, Tame = tame, Breed = bred, TimeToSafe = safe };
        }

        /// <summary>
        /// With everything false, records whose kind is still on and whose prefab still exists are
        /// kept. Records are removed only after the loop, because Done cannot change while it is
        /// being enumerated.
        /// </summary>
        private static void RestoreAll(bool everything)
        {
            var restored = 0;
            var gone = new List<string>();
            foreach (var pair in Done)
            {
                var swapped = pair.Value;
                if (!everything && swapped.Kind != null && swapped.Kind.On() && swapped.Prefab != null) continue;
                gone.Add(pair.Key);
                // Removing the hash makes Mine and Crowded ignore this kind at once.
                if (swapped.Prefab != null) { Ours.Remove(swapped.Prefab.name.GetStableHashCode()); Seen.Clear(); }
                try
                {
                    // A destroyed prefab has nothing to undo; its record is still dropped because
                    // it was already added to gone.
                    if (swapped.Prefab == null) continue;
                    if (swapped.Breed != null) UnityEngine.Object.DestroyImmediate(swapped.Breed, true);
                    if (swapped.Tame != null) UnityEngine.Object.DestroyImmediate(swapped.Tame, true);
                    if (swapped.Ai != null) UnityEngine.Object.DestroyImmediate(swapped.Ai, true);
                    // AnimalAI is added back only once no BaseAI remains, so the prefab never
                    // carries two AIs.
                    if (swapped.Prefab.GetComponent<BaseAI>() == null && swapped.Stash != null)
                    {
                        var wild = swapped.Prefab.AddComponent<AnimalAI>();
                        Copy(typeof(AnimalAI), swapped.Stash, wild);
                        wild.m_timeToSafe = swapped.TimeToSafe;
                    }
                    if (swapped.Stash != null) UnityEngine.Object.DestroyImmediate(swapped.Stash);
                    // Counts only prefabs actually rebuilt, not dropped records.
                    restored++;
                }
                catch (Exception e) { Plugin.Log.LogDebug("Tameable animals left " + (swapped.Prefab != null ? swapped.Prefab.name : "an animal") + " as it was: " + e.Message); }
            }
            foreach (var name in gone) Done.Remove(name);
            if (restored > 0)
                Plugin.Log.LogInfo("Tameable animals went back to the wild for " + restored + " kinds, from the next time their area loads. Ones you already tamed keep their name but run wild.");
        }

        /// <summary>
        /// Kept inactive so stashed AnimalAIs never run, and kept across scene loads so restores
        /// still have their originals.
        /// </summary>
        private static GameObject Stash()
        {
            if (_stash == null)
            {
                _stash = new GameObject("MP_DeerStash");
                _stash.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_stash);
            }
            return _stash;
        }

        /// <summary>
        /// Looks each name up in ZNetScene, then in ObjectDB. It keeps the list order, skips
        /// duplicates and items without shared data, and may return an empty list, which stops
        /// Swap.
        /// </summary>
        private static List<ItemDrop> Menu(ZNetScene scene, string[] names)
        {
            var menu = new List<ItemDrop>();
            foreach (var name in names)
            {
                var prefab = scene.GetPrefab(name);
                if (prefab == null && ObjectDB.instance != null) prefab = ObjectDB.instance.GetItemPrefab(name);
                var item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if ((object)item != null && item.m_itemData?.m_shared != null && !menu.Contains(item)) menu.Add(item);
            }
            return menu;
        }

        /// <summary>
        /// Always returns a new list; the array is cloned, so it holds the same elements in a new
        /// array, and it stays empty when the source or its array is null.
        /// </summary>
        private static EffectList Effects(EffectList source)
        {
            var copy = new EffectList();
            if (source?.m_effectPrefabs != null) copy.m_effectPrefabs = (EffectList.EffectData[])source.m_effectPrefabs.Clone();
            return copy;
        }

        /// <summary>
        /// Walks from upTo up through its base types, stopping before MonoBehaviour. It copies
        /// public or [SerializeField] instance fields that are neither readonly nor
        /// [NonSerialized], and logs and skips any field that fails to copy.
        /// </summary>
        private static void Copy(Type upTo, object from, object to)
        {
            for (var type = upTo; type != null && type != typeof(MonoBehaviour) && type != typeof(object); type = type.BaseType)
                foreach (var field in type.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly))
                    if (!field.IsInitOnly && !field.IsNotSerialized && (field.IsPublic || field.GetCustomAttribute<SerializeField>() != null))
                        try { field.SetValue(to, field.GetValue(from)); } catch (Exception e) { Plugin.Log.LogDebug("Tameable animals could not copy " + field.Name + ": " + e.Message); }
        }

        /// <summary>
        /// True only for a non-humanoid character whose ZDO prefab hash is in Ours. A missing or
        /// invalid ZDO returns false without caching, so the next frame tries again.
        /// </summary>
        private static bool Mine(MonsterAI ai, out Character body)
        {
            body = ai != null && BodyOf != null ? BodyOf(ai) : null;
            if (Ours.Count == 0 || body == null || body is Humanoid) return false;
            var id = ai.GetInstanceID();
            if (Seen.TryGetValue(id, out var seen)) return seen;
            var view = ViewOf != null ? ViewOf(ai) : body.GetComponent<ZNetView>();
            var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null) return false;
            var ours = Ours.Contains(zdo.GetPrefab());
            if (Seen.Count >= 4096) Seen.Clear(); // a churn of placements over a very long session, not a steady state
            Seen[id] = ours;
            return ours;
        }

        /// <summary>
        /// Low priority lets other prefixes run first; if one has already cancelled the original,
        /// this one defers. Returning false skips MonsterAI.UpdateAI for our animals, and an
        /// exception yields a false result.
        /// </summary>
        [HarmonyPrefix, HarmonyPriority(Priority.Low), HarmonyPatch(typeof(MonsterAI), "UpdateAI", typeof(float))]
        private static bool Think(MonsterAI __instance, float dt, ref bool __result, bool __runOriginal)
        {
            Character body;
            if (!__runOriginal || !Mine(__instance, out body)) return __runOriginal;
            try { __result = Run(__instance, body, dt); }
            catch (Exception e) { Plugin.Log.LogDebug("A tameable animal lost its train of thought: " + e.Message); __result = false; }
            return false;
        }

        private static bool Run(MonsterAI ai, Character body, float dt)
        {
            // If the base update fails, nothing else runs this frame.
            if (!BaseUpdate(ai, dt)) return false;
            var mind = Minds.GetOrCreateValue(ai);
            var tame = TameOf(ai);
            var tamed = body.IsTamed();
            if (tamed && tame != null && tame.m_saddle != null)
            {
                if (tame.m_saddle.UpdateRiding(dt)) return true;
                // A rider on the saddle keeps the animal still even when UpdateRiding does
                // nothing.
                if (tame.m_saddle.isActiveAndEnabled && tame.m_saddle.HaveValidUser()) { ai.StopMoving(); return true; }
            }
            if (ai.m_afraidOfFire || ai.m_avoidFire) if (AvoidFire(ai, dt, null, ai.m_afraidOfFire)) return true;

            mind.Retarget -= dt;
            // Only wild animals look for enemies: every 2 s when a character is within 32,
            // otherwise every 10 s. With no enemy found, an alerted animal keeps its current
            // target.
            if (!tamed && mind.Retarget <= 0)
            {
                mind.Retarget = Character.IsCharacterInRange(body.transform.position, 32) ? 2f : TameCalmRange;
                var enemy = FindEnemy(ai);
                if (enemy != null) mind.Target = enemy;
                else if (!ai.IsAlerted()) mind.Target = null;
            }
            // Taming, the target's death or the target no longer being an enemy drops the threat;
            // a tamed animal also clears its alert.
            if (mind.Target != null && (tamed || mind.Target.IsDead() || !BaseAI.IsEnemy(body, mind.Target)))
            {
                mind.Target = null; mind.Danger = 0; mind.Far = 0;
                if (tamed && ai.IsAlerted()) Alert(ai, false);
            }

            bool rangeFail = false;
            if (mind.Target != null)
            {
                var sensed = ai.CanSenseTarget(mind.Target);
                TargetInfo(ai, mind.Target.GetZDOID());
                // Calm range is tested only when the animal is tamed or not yet alerted, so an
                // alerted wild animal keeps fleeing at any distance.
                rangeFail = (tamed || !ai.IsAlerted()) && Calm(body, tame, mind.Target, tamed);
                if (sensed && !rangeFail)
                {
                    if (!ai.IsAlerted()) mind.Far = 0;
                    Alert(ai, true);
                    // Danger resets while the target is inside calm range, or for a wild animal
                    // when Gaining records a new farthest gap.
                    if (!Calm(body, tame, mind.Target, tamed) || (!tamed && Gaining(body, mind))) mind.Danger = 0;
                }
            }
            else TargetInfo(ai, ZDOID.None);
            if (tamed && mind.Target == null && ai.IsAlerted()) Alert(ai, false);
            if (ai.IsAlerted())
            {
                // Alert lasts SafeTime seconds without a reset; after that the threat is dropped.
                mind.Danger += dt;
                if (mind.Danger > SafeTime(body)) { mind.Target = null; mind.Far = 0; Alert(ai, false); }
            }

            if (mind.Target != null && !rangeFail)
            {
                Away(ai, body, mind, dt, mind.Target.transform.position);
                mind.Target.OnTargeted(false, false);
                return true;
            }
            // Eating is tried only when not alerted; otherwise a tamed animal with a follow target
            // follows it, and anything else idles.
            if (!ai.IsAlerted() && Eat(ai, body, tame, dt)) return true;
            var follow = ai.GetFollowTarget();
            if (tamed && follow != null) Follow(ai, follow, dt);
            else Idle(ai, dt);
            return true;
        }
        /// <summary>
        /// The gap is measured to the target's edge, past its radius. For example, a player 12 away
        /// with radius 0.5 gives 11.5: a hungry wild animal is not calm (11.5 &lt; 16), but a fed
        /// one is (11.5 &gt; 8). Non-players, or a missing Tameable, are never calm for wild
        /// animals.
        /// </summary>
        private static bool Calm(Character body, Tameable tame, Character target, bool tamed)
        {
            var gap = Vector3.Distance(target.transform.position, body.transform.position) - target.GetRadius();
            if (tamed) return gap > TameCalmRange;
            if (!target.IsPlayer() || tame == null) return false;
            return gap > (tame.IsHungry() ? WildCalmRange : FedCalmRange);
        }

        /// <summary>
        /// True only when the horizontal gap beats the previous farthest by more than 0.25, which
        /// also records the new farthest. For example, with Far at 5, a gap of 5.2 gives false and
        /// 5.3 gives true.
        /// </summary>
        private static bool Gaining(Character body, Mind mind)
        {
            var gap = Utils.DistanceXZ(mind.Target.transform.position, body.transform.position);
            if (gap <= mind.Far + 0.25f) return false;
            mind.Far = gap; return true;
        }

        private static bool Eat(MonsterAI ai, Character body, Tameable tame, float dt)
        {
            if (ai.m_consumeItems == null || ai.m_consumeItems.Count == 0) return false;
            var fed = Ground(ai, body, tame, dt);
            // If nothing on the ground was eaten, a tameable animal tries a chest through
            // TamePantry, sharing the fed flag.
            if (!fed && tame != null) TamePantry.EatFromChest(ai, null, dt, ref fed);
            return fed;
        }

        private static bool Ground(MonsterAI ai, Character body, Tameable tame, float dt)
        {
            // On each search frame the timer resets; a fed tameable returns false on that frame
            // without searching.
            SearchTimer(ai) += dt;
            if (SearchTimer(ai) > ai.m_consumeSearchInterval)
            {
                SearchTimer(ai) = 0;
                if (tame != null && !tame.IsHungry()) return false;
                FoodTarget(ai) = FindFood(ai, ai.m_consumeSearchRange);
            }
            var food = FoodTarget(ai);
            if (food == null) return false;
            var position = food.transform.position;
            // Returning true while walking, turning or failing to take an item keeps the animal
            // busy, and the step is retried next frame.
            if (!MoveTo(ai, dt, position, ai.m_consumeRange, false)) return true;
            LookAt(ai, position);
            // Eats only once facing within 20 degrees of the food.
            if (!ai.IsLookingAt(position, 20f)) return true;
            if (!food.RemoveOne()) return true;
            ai.m_onConsumedItem?.Invoke(food);
            (_eatEffects ?? NoEffects).Create(body.transform.position, Quaternion.identity);
            var animator = AnimatorOf != null ? AnimatorOf(ai) : null;
            if (animator != null) animator.SetTrigger("consume");
            // Clearing the target makes the next search find fresh food.
            FoodTarget(ai) = null;
            return true;
        }

        /// <summary>
        /// Keeps the game's flee point when it already increases the distance from the threat.
        /// Otherwise it tries points at full, then half, of max(5, flee range), turned ±60, ±90 and
        /// ±120 degrees from straight away. Each point must be farther than the best so far, above
        /// water when water is avoided, and reachable by path. For example, 4 from the threat with
        /// length 10: a 60° turn gives 12.5, 90° gives 10.8 and 120° gives 8.7, so 60° wins if it
        /// has a path. Each flee point is judged only once, through Checked.
        /// </summary>
        private static void Away(MonsterAI ai, Character body, Mind mind, float dt, Vector3 from)
        {
            Flee(ai, dt, from);
            if (FleeTo == null || PathTo == null) return;
            var ran = FleeTo(ai);
            if (ran == mind.Checked) return;
            var start = body.transform.position;
            bool homeward = Utils.DistanceXZ(ran, from) > Utils.DistanceXZ(start, from);
            if (homeward) { mind.Checked = ran; return; }
            var away = start - from;
            away.y = 0;
            away = away.sqrMagnitude > 0.01f ? away.normalized : body.transform.forward;
            float length = Mathf.Max(5f, ai.m_fleeRange), sea = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            var target = start + away * length;
            float gap = Utils.DistanceXZ(start, from);
            bool found = false;
            foreach (float shortness in Shorter)
            {
                foreach (float turned in Wider)
                {
                    var step = start + (Quaternion.Euler(0, turned, 0) * away) * (length * shortness);
                    float got = Utils.DistanceXZ(step, from);
                    if (got <= gap) continue;
                    if (ai.m_avoidWater && ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(step) < sea) continue;
                    if (!PathTo(ai, step)) continue;
                    target = step; gap = got; found = true;
                }
            }
            // With no candidate found, the straight-away point is used anyway.
            if (found) ++Rerouted; else ++Stood;
            FleeTo(ai) = target;
            mind.Checked = target;
        }

        /// <summary>
        /// Very high priority runs this before other Procreate prefixes. Only the owner acts, and
        /// only for our prefabs that are pregnant and due. For example, with a limit of 10, five
        /// nearby instances give 10 ≥ 10 and cancel the pregnancy, while four give 8 and let the
        /// birth go ahead.
        /// </summary>
        [HarmonyPrefix, HarmonyPriority(Priority.VeryHigh), HarmonyPatch(typeof(Procreation), "Procreate")]
        private static void Crowded(Procreation __instance)
        {
            if (Ours.Count == 0 || __instance == null || BreedView == null || Due == null || ZNetScene.instance == null) return;
            try
            {
                var view = BreedView(__instance);
                var zdo = view != null && view.IsValid() && view.IsOwner() ? view.GetZDO() : null;
                if (zdo == null || !Ours.Contains(zdo.GetPrefab()) || zdo.GetLong(ZDOVars.s_pregnant, 0L) == 0 || !Due(__instance)) return;
                var prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                int count = prefab != null ? SpawnSystem.GetNrOfInstances(prefab, __instance.transform.position, __instance.m_totalCheckRange, false, false) : 0;
                if (count * 2 >= AnimalLabels.BreedingLimit(__instance)) zdo.Set(ZDOVars.s_pregnant, 0L);
            }
            catch (Exception e) { Plugin.Log.LogDebug("A tameable animal could not count its pen: " + e.Message); }
        }

        /// <summary>
        /// Original time to safe with a floor of 1 s, so a stored 0 gives 1; an unknown prefab
        /// gives 15.
        /// </summary>
        private static float SafeTime(Character body)
        {
            return SafeTimes.TryGetValue(Utils.GetPrefabName(body.gameObject), out var safe) ? Mathf.Max(1f, safe) : 15f;
        }
    }
}
