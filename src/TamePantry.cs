using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary> A tamed, hungry animal that found nothing to eat on the ground walks to a nearby pantry or feeder chest and eats the food it likes from it, staying inside its pen when it has one. </summary>
    [HarmonyPatch]
    internal static class TamePantry
    {
        internal static bool Enabled => Plugin.TamesEatFromChests != null && Plugin.TamesEatFromChests.Value;

        internal static float Range()
        {
            // The range is clamped between 1 and WalkTimeout (20). An unset option counts as 5.
            return Mathf.Clamp(Plugin.TamePantryRange != null ? Plugin.TamePantryRange.Value : 5f, 1f, WalkTimeout);
        }

        private sealed class State
        {
            internal Container Chest;
            internal float GiveUpAt;
            internal Tameable Tame;
            internal bool Looked;
            internal float NextSearch;
            /// <summary>
            /// -1 means the animal is not in reach yet. Any value of zero or more is the time it
            /// first came in reach.
            /// </summary>
            internal float InReachSince = -1f;
        }

        /// <summary>
        /// This table is keyed weakly, so State goes away with its MonsterAI and never keeps a
        /// destroyed animal alive.
        /// </summary>
        private static readonly ConditionalWeakTable<MonsterAI, State> States = new ConditionalWeakTable<MonsterAI, State>();
        private static readonly AccessTools.FieldRef<BaseAI, Tameable> TameableOf = SafeAccess.FieldRef<BaseAI, Tameable>("m_tamable");
        private static readonly AccessTools.FieldRef<BaseAI, ZSyncAnimation> AnimatorOf = SafeAccess.FieldRef<BaseAI, ZSyncAnimation>("m_animator");
        private static readonly AccessTools.FieldRef<MonsterAI, float> SearchTimer = SafeAccess.FieldRef<MonsterAI, float>("m_consumeSearchTimer");
        private static readonly Func<BaseAI, float, Vector3, float, bool, bool> MoveTo = SafeAccess.Call<Func<BaseAI, float, Vector3, float, bool, bool>>(typeof(BaseAI), "MoveTo", typeof(float), typeof(Vector3), typeof(float), typeof(bool));
        private static readonly Func<BaseAI, Vector3, bool> HavePath = SafeAccess.Call<Func<BaseAI, Vector3, bool>>(typeof(BaseAI), "HavePath", typeof(Vector3));
        private static readonly Action<BaseAI, Vector3> LookAt = SafeAccess.Call<Action<BaseAI, Vector3>>(typeof(BaseAI), "LookAt", typeof(Vector3));
        private const float WalkTimeout = 20f;
        private const float ChestReach = 1.6f;
        private const float SpotReach = 0.8f;

        /// <summary> The chest the animal is heading for and how long until it gives up, or "none". </summary>
        internal static string Heading(MonsterAI ai)
        {
            if (ai == null || !States.TryGetValue(ai, out State state) || state.Chest == null) return "none";
            return Utils.GetPrefabName(state.Chest.gameObject) + ", gives up in " + Mathf.Max(0f, state.GiveUpAt - Time.time).ToString("0") + " s";
        }

        private static Tameable TameOf(MonsterAI ai, State state)
        {
            Tameable found = TameableOf != null ? TameableOf(ai) : null;
            if (found != null) return found;
            // GetComponent runs only once per animal, and the result is cached even when it is
            // null.
            if (!state.Looked) { state.Looked = true; state.Tame = ai.GetComponent<Tameable>(); }
            return state.Tame;
        }

        /// <summary> Follows the game's own food search timer when the animal has a food list, otherwise waits an interval of its own. </summary>
        private static bool SearchDue(MonsterAI ai, State state)
        {
            // The game's timer reading exactly 0 means it has just fired. Following it keeps chest
            // searches in step with the ground search.
            if (ai.m_consumeItems != null && ai.m_consumeItems.Count > 0 && SearchTimer != null) return SearchTimer(ai) == 0f;

            if (Time.time < state.NextSearch) return false;
            // The animal waits at least one second between searches, even when the interval is 0
            // or negative.
            state.NextSearch = Time.time + Mathf.Max(1f, ai.m_consumeSearchInterval);
            return true;
        }

        /// <summary> Every food any loaded tame animal near the position will eat. </summary>
        internal static void FoodNear(Vector3 position, float range, HashSet<string> names)
        {
            float limit = range * range;
            foreach (Character body in Character.GetAllCharacters())
            {
                if (body == null || body.IsPlayer() || body.IsDead() || (body.transform.position - position).sqrMagnitude > limit) continue;
                if (body.GetComponent<CompanionBehaviour>() != null) continue;
                MonsterAI ai = body.GetComponent<MonsterAI>();
                Tameable tame = body.GetComponent<Tameable>();
                if (ai == null || tame == null || TameAny.Blocked(tame)) continue;
                List<ItemDrop> list = Menu(ai);
                if (list == null) continue;

                foreach (ItemDrop food in list)
                    if (food != null && food.m_itemData?.m_shared != null) names.Add(food.m_itemData.m_shared.m_name);
            }
        }

        /// <summary> What an animal eats: its own food list, or the fallback for its kind when it has none. Null when nothing is known. </summary>
        private static List<ItemDrop> Menu(MonsterAI ai)
        {
            if (ai.m_consumeItems != null && ai.m_consumeItems.Count > 0) return ai.m_consumeItems;
            return TameAny.FallbackFood(ai.GetComponent<Character>());
        }

        [HarmonyPostfix, HarmonyPatch(typeof(MonsterAI), "UpdateConsumeItem")]
        internal static void EatFromChest(MonsterAI __instance, Humanoid humanoid, float dt, ref bool __result)
        {
            // This does nothing when the game already found ground food (__result true) or when
            // both pantry feeding and pens are off.
            if (__result || (!Enabled && !TamePens.On) || __instance == null || Player.m_localPlayer == null) return;

            State state = States.GetOrCreateValue(__instance);
            Tameable tame = TameOf(__instance, state);
            if (tame == null || TameAny.Blocked(tame)) return;

            Character body = humanoid != null ? humanoid : __instance.GetComponent<Character>();
            if (body == null || body.GetComponent<CompanionBehaviour>() != null) return;
            ZNetView view = body.GetComponent<ZNetView>();
            // Only the owner of the animal acts, so that two clients never eat the same item.
            if (view == null || !view.IsValid() || !view.IsOwner()) return;

            if (!tame.IsHungry()) { state.Chest = null; return; }
            List<ItemDrop> menu = Menu(__instance);
            if (menu == null || menu.Count == 0) { state.Chest = null; return; }

            // Food lying on the ground is left to the game; this only runs when it found none to go for.
            if (state.Chest == null)
            {
                if (!SearchDue(__instance, state)) return;
                state.Chest = Find(__instance, body.transform.position);
                state.InReachSince = -1f;
                if (state.Chest == null) return;
                // The deadline is at least 20 s, or 1.5 s for each metre of distance. For example,
                // a chest 30 m away gives 45 s.
                state.GiveUpAt = Time.time + Mathf.Max(WalkTimeout, Utils.DistanceXZ(state.Chest.transform.position, body.transform.position) * 1.5f);
            }

            Container chest = state.Chest;
            // This is checked again every tick, because the chest can be emptied, opened or go out
            // of range while the animal walks.
            if (chest == null || Time.time > state.GiveUpAt || !Usable(chest) || Food(__instance, chest.GetInventory()) == null) { state.Chest = null; return; }

            Vector3 point = chest.transform.position;
            float reach = __instance.m_consumeRange + ChestReach;
            // Walks to a spot just outside the chest's nearest face rather than to its middle.
            Vector3 spot = Approach(chest, body.transform.position, body.GetRadius());
            // The animal keeps walking only while it is too far from both the chest centre and the
            // standing spot. Being close to either one counts as arrived.
            if (Utils.DistanceXZ(point, body.transform.position) > reach && Utils.DistanceXZ(spot, body.transform.position) > SpotReach)
            {
                if (MoveTo != null) MoveTo(__instance, dt, spot, 0.4f, false);
                state.InReachSince = -1f;
                // Returning true tells the game the animal is busy with food, so its other
                // movement does not override the walk.
                __result = true;
                return;
            }

            // In reach: stop, turn to the chest, and eat once facing it or after two seconds.
            __instance.StopMoving();
            if (LookAt != null) LookAt(__instance, point);
            if (state.InReachSince < 0f) state.InReachSince = Time.time;
            // The two-second limit means an animal that never turns fully toward the chest still
            // eats.
            if (__instance.IsLookingAt(point, 30f, false) || Time.time - state.InReachSince > 2f)
            {
                Eat(__instance, body, chest);
                state.Chest = null;
            }
            __result = true;
        }

        private static Container Find(MonsterAI ai, Vector3 position)
        {
            float range = Range() * RanchingSkill.PantryReach(position);
            bool pen = TameControl.PenOf(ai, out Vector3 closed, out float radius);
            // Inside a pen the search reaches at least the pen's diameter, so a chest anywhere in
            // the pen can be found.
            if (pen) range = Mathf.Max(range, radius * 2f);

            Container found = null;
            // Pantries are searched only while pantry feeding is on. The first usable match is
            // taken, not the nearest one.
            foreach (Container chest in Enabled ? Nearby.ForMachines(position, range) : new List<Container>())
            {
                if (chest == null) continue;
                // Chests more than one metre outside the pen circle are skipped, so the animal
                // stays inside its pen.
                if (pen && Utils.DistanceXZ(chest.transform.position, closed) > radius + 1f) continue;
                if (chest.m_privacy == Container.PrivacySetting.Private) continue;
                if (Food(ai, chest.GetInventory()) == null || !Reachable(ai, chest, position)) continue;
                found = chest;
                break;
            }
            if (found != null) return found;

            // No pantry found: fall back to the nearest feeder chest. A pen's own feeder answers only while pens are on, other feeders only while pantry feeding is on and pens don't keep their feeders separate.
            float limit = Mathf.Max(range, CompanionFeeder.Range());
            float reach = limit * limit;
            foreach (Container feeder in CompanionFeeder.AllFeeders().Concat(CompanionFeeder.TameFeeders()))
            {
                if (feeder == null || !feeder.isActiveAndEnabled || !CompanionFeeder.IsFeeder(feeder)) continue;
                if (pen && Utils.DistanceXZ(feeder.transform.position, closed) > radius + 1f) continue;
                bool penned = TamePens.IsTameFeeder(feeder);
                if (penned && !TamePens.On) continue;
                if (!penned && (!Enabled || TamePens.SeparateOn)) continue;

                float distance = (feeder.transform.position - position).sqrMagnitude;
                if (distance > reach || !Usable(feeder)) continue;
                if (feeder.m_privacy == Container.PrivacySetting.Private) continue;
                if (Food(ai, feeder.GetInventory()) == null || !Reachable(ai, feeder, position)) continue;

                found = feeder;
                // The reach shrinks to each match, so the loop ends on the nearest feeder that
                // qualifies.
                reach = distance;
            }
            return found;
        }

        /// <summary> A chest is reachable when it is already in reach, when there is a path to it, or when there is a path to the spot outside its nearest face. Without path finding every chest counts as reachable. </summary>
        private static bool Reachable(MonsterAI ai, Container chest, Vector3 position)
        {
            // Reachable is also called while HavePath is null; the null check on the next line is
            // what allows every chest then.
            if (Utils.DistanceXZ(chest.transform.position, position) <= ai.m_consumeRange + ChestReach) return true;
            if (HavePath == null || HavePath(ai, chest.transform.position)) return true;
            Character body = ai.GetComponent<Character>();
            return HavePath(ai, Approach(chest, position, body != null ? body.GetRadius() : 0.5f));
        }

        /// <summary> The point on the chest's nearest face to where a walker is, pushed out by the walker's radius so it can stand there. </summary>
        private static Vector3 Approach(Container chest, Vector3 from, float radius)
        {
            Vector3 origin = chest.transform.position;
            Vector3 point = origin;
            float closest = float.MaxValue;
            foreach (Collider collider in chest.GetComponentsInChildren<Collider>())
            {
                if (collider == null || !collider.enabled || collider.isTrigger) continue;
                Vector3 near = collider.ClosestPointOnBounds(from);
                float distance = (near - from).sqrMagnitude;
                if (distance >= closest) continue;
                closest = distance;
                point = near;
            }

            Vector3 outward = from - point;
            outward.y = 0f;
            // When the walker is on or inside the bounds, the direction comes from the chest
            // centre instead. If even that is zero, the point is not pushed out.
            if (outward.sqrMagnitude < 0.0001f) { outward = from - origin; outward.y = 0f; }
            // The push is the walker radius (at least 0.3) plus 0.3. For example, a radius of 0.5
            // gives 0.8 m from the face.
            if (outward.sqrMagnitude > 0.0001f) point += outward.normalized * (Mathf.Max(0.3f, radius) + 0.3f);
            // The height is set to the chest base so that MoveTo aims at floor level.
            point.y = origin.y;
            return point;
        }

        /// <summary> Nothing is taken from a chest that is in use by somebody, not on the network, or inside a ward the player has no access to. </summary>
        private static bool Usable(Container chest)
        {
            if (chest == null || !chest.isActiveAndEnabled || chest.GetInventory() == null || SharedChests.InUseAnywhere(chest)) return false;

            ZNetView view = chest.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return false;

            return !chest.m_checkGuardStone || PrivateArea.CheckAccess(chest.transform.position, 0f, false, false);
        }

        private static ItemDrop.ItemData Food(MonsterAI ai, Inventory inventory)
        {
            if (inventory == null) return null;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                if (item?.m_shared != null && item.m_stack > 0 && Eats(ai, item) != null) return item;
            return null;
        }

        /// <summary> The food the animal lists that this item is, matched by the item's name. </summary>
        private static ItemDrop Eats(MonsterAI ai, ItemDrop.ItemData item)
        {
            List<ItemDrop> menu = Menu(ai);
            if (menu == null) return null;
            foreach (ItemDrop food in menu)
                if (food != null && food.m_itemData?.m_shared != null && food.m_itemData.m_shared.m_name == item.m_shared.m_name) return food;
            return null;
        }

        /// <summary> Eaten from the chest the way the game eats from the ground, with the same effects and animation. </summary>
        private static void Eat(MonsterAI ai, Character body, Container chest)
        {
            // Every check is repeated at the moment of eating, and ownership of the chest is taken
            // first so the removal is written by its owner.
            if (!Usable(chest) || !Nearby.OwnForWrite(chest)) return;

            Inventory inventory = chest.GetInventory();
            ItemDrop.ItemData item = Food(ai, inventory);
            ItemDrop food = item != null ? Eats(ai, item) : null;
            // m_onConsumedItem runs only after exactly one item was really removed. Nothing
            // happens if removal fails.
            if (food == null || !inventory.RemoveItem(item, 1)) return;

            ai.m_onConsumedItem?.Invoke(food);
            if (body is Humanoid eater && eater.m_consumeItemEffects != null)
                eater.m_consumeItemEffects.Create(body.transform.position, Quaternion.identity, null, 1f, -1);

            ZSyncAnimation animator = AnimatorOf != null ? AnimatorOf(ai) : null;
            if (animator != null) animator.SetTrigger("consume");
        }
    }
}
