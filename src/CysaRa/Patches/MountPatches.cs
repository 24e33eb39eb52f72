using HarmonyLib;
using CysaRa.Content;
using UnityEngine;

namespace CysaRa.Patches
{
    /// <summary>
    /// Mounts, their saddles, the stamina a ride costs, the jump off one, and
    /// the fight from one.
    /// </summary>
    [HarmonyPatch]
    internal static class MountPatches
    {
        /// <summary>
        /// Grafts the saddle before Tameable.Awake runs.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        [HarmonyPrefix, HarmonyPatch(typeof(Tameable), nameof(Tameable.Awake))]
        private static void SaddleUp(Tameable __instance)
        {
            // Priority Last, so the graft goes in after other prefixes and just before Awake reads
            // the saddle.
            Mounts.Graft(__instance);
        }

        /// <summary>
        /// Tracks the mount and listens for the taming rope once the tameable is awake.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        [HarmonyPostfix, HarmonyPatch(typeof(Tameable), nameof(Tameable.Awake))]
        private static void KnowTheMount(Tameable __instance)
        {
            Mounts.Track(__instance);
            TamingRope.Listen(__instance);
        }

        /// <summary>
        /// Rope, barding and saddle handling, before the original UseItem is asked.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        [HarmonyPrefix, HarmonyPatch(typeof(Tameable), nameof(Tameable.UseItem))]
        private static bool UseOnTame(Tameable __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result, bool __runOriginal)
        {
            // Another prefix already skipped the original, and that answer is kept.
            if (!__runOriginal)
                return false;
            if (TamingRope.IsRope(item))
            {
                __result = TamingRope.Use(__instance, user, item);
                return false;
            }
            // Barding before the saddle logic.
            if (MountBarding.Use(__instance, user, item))
            {
                __result = true;
                return false;
            }
            // Each check here fully handles the item when it returns true, and the original is
            // then skipped. Checks are tried in order, and the first one that answers wins.
            if (Mounts.RefuseSaddle(__instance, user, item) || Mounts.Explain(__instance, user, item) || Mounts.BeforeSaddle(__instance, user, item))
            {
                __result = true;
                return false;
            }
            return true;
        }

        /// <summary>
        /// The barding comes off first, then the saddle carries the mount's tier
        /// back where the game would spawn its own.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Tameable), nameof(Tameable.SpawnSaddle))]
        private static bool DropWithTier(Tameable __instance, Vector3 flyDirection)
        {
            MountBarding.Drop(__instance, flyDirection);
            // Barding drops even when the saddle falls back to the game's own spawn.
            return !Mounts.DropSaddle(__instance, flyDirection);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
        private static void DescribeMount(Tameable __instance, ref string __result)
        {
            if (string.IsNullOrEmpty(__result))
                return;
            // The hover text is asked for often, so a recent answer is reused.
            string done;
            // Keyed on the base text, so a change in the game's own hover gives a new answer
            // rather than the stale one.
            if (MountMemo.Try(__instance, 0L, 0L, __result, out done))
            {
                __result = done;
                return;
            }
            // The base text is kept apart so the memo can match it on a later call.
            string fresh = __result;
            string skill = TamingRope.Describe(__instance);
            string stats = Mounts.Describe(__instance);
            if (skill != null)
                __result = __result + "\n" + skill;
            if (stats != null)
                __result = __result + "\n" + stats;
            // The answer is reused for up to 0.25 seconds.
            MountMemo.Keep(__instance, 0L, 0L, fresh, __result, 0.25f);
        }

        /// <summary>
        /// Refuses the ride when the mounts feature blocks it.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Sadle), nameof(Sadle.Interact))]
        private static bool RideOnlyWhenOn(Sadle __instance, Humanoid character, bool repeat, bool alt, ref bool __result)
        {
            // Only the first press is checked. Holding the key repeats the call and passes
            // straight through.
            if (!repeat && Mounts.Blocked(__instance, character, alt))
            {
                __result = false;
                return false;
            }
            return true;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Sadle), nameof(Sadle.GetHoverText))]
        private static void DescribeSaddle(Sadle __instance, ref string __result)
        {
            // The not-ridden hover wins even when the feature is off or the text is empty.
            string held = Mounts.NotRiddenHover(__instance, __result);
            if (held != null)
            {
                __result = held;
                return;
            }
            if (!Mounts.Enabled || string.IsNullOrEmpty(__result))
                return;
            string line = Mounts.Line(Mounts.Find(__instance));
            if (line != null)
                __result = __result + "\n" + line;
        }

        /// <summary>
        /// A tame held on the rope stands still instead of running its AI.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI), typeof(float))]
        private static bool HeldByRope(MonsterAI __instance, ref bool __result)
        {
            if (!TamingRope.Hold(__instance))
                return true;
            // Returning true tells the caller the AI update was handled, so the tame stays where
            // the rope holds it.
            __instance.StopMoving();
            __result = true;
            return false;
        }

        /// <summary>
        /// Jump, dragon breath and saddle fighting for the local rider.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
        private static void MountJumps(Player __instance, ref bool jump, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold, out MountSwing __state)
        {
            // The state must always be set, because the postfix reads On even for remote players.
            __state = default;
            if (__instance != Player.m_localPlayer)
                return;
            if (jump && Mounts.Jump(__instance))
                jump = false;
            // Dragon breath takes both attack keys when it answers them.
            if ((attack || secondaryAttack) && DragonBreath.Rider(__instance, attack, secondaryAttack))
            {
                attack = false;
                attackHold = false;
                secondaryAttack = false;
                secondaryAttackHold = false;
                return;
            }
            // When the saddle fight takes the swing, its state is handed to the postfix and the
            // plain strike is skipped.
            if (MountsFight.Take(__instance, ref attack, ref attackHold, ref secondaryAttack, ref secondaryAttackHold, out __state))
                return;
            // The weapon-free saddle swing, for when nothing else claimed the swing.
            if ((attack || attackHold) && Mounts.Strike(__instance, attack))
            {
                attack = false;
                attackHold = false;
            }
        }

        /// <summary>
        /// After the original: hands the saddle fight the state taken before it.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
        private static void MountFights(Player __instance, MountSwing __state)
        {
            if (__state.On)
                MountsFight.Give(__instance, __state);
        }

        // Prefix and finalizer rather than one postfix, because a throw would skip
        // the postfix.
        [HarmonyPrefix, HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        private static void SaddleSwingStart(Humanoid __instance)
        {
            // Pairs with the finalizer below. A finalizer runs even if StartAttack throws, so
            // Started always closes what Starting opened.
            if (MountsFight.Riding)
                MountsFight.Starting(__instance);
        }

        [HarmonyFinalizer, HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        private static void SaddleSwingEnd()
        {
            MountsFight.Started();
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.CanMove))]
        private static void SaddleSeat(Player __instance, ref bool __result)
        {
            // Only a refused move while riding is reconsidered. A yes is never turned into a no.
            if (!__result && MountsFight.Riding)
                MountsFight.Seated(__instance, ref __result);
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Player), nameof(Player.UpdateAttackBowDraw))]
        private static void SaddleDraw(Player __instance, out bool __state)
        {
            __state = MountsFight.Riding && MountsFight.Draw(__instance);
        }

        // The finalizer rather than the postfix, so it runs even when the original throws.
        [HarmonyFinalizer, HarmonyPatch(typeof(Player), nameof(Player.UpdateAttackBowDraw))]
        private static void SaddleDrawn(Player __instance, bool __state)
        {
            MountsFight.Drawn(__instance, __state);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.UpdateDoodadControls))]
        private static void SaddleFace(Player __instance)
        {
            if (MountsFight.Riding)
                MountsFight.Face(__instance);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.GetMaxCarryWeight))]
        private static void MountCarries(Player __instance, ref float __result)
        {
            // Only the local player gets the bonus, so other players' carry weight keeps the
            // game's own value.
            if (__instance == Player.m_localPlayer)
                __result += Mounts.CarryBonus(__instance);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.Update))]
        private static void MountTick(Player __instance)
        {
            if (__instance != Player.m_localPlayer)
                return;
            // The two ticks are guarded apart, so a failure in one does not stop the other.
            // Failures log only at debug level, since this runs every frame.
            try { Mounts.Tick(); }
            catch (System.Exception ex) { Plugin.Log.LogDebug("Mounts tick: " + ex.Message); }
            try { TameSkills.Tick(); }
            catch (System.Exception ex) { Plugin.Log.LogDebug("Tame skills tick: " + ex.Message); }
        }

        /// <summary>
        /// Lets a cart attach to a mount. The hook asks vanilla first and only ever
        /// adds a yes.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Vagon), nameof(Vagon.CanAttach))]
        private static void MountHoldsCart(Vagon __instance, GameObject go, ref bool __result)
        {
            CartHitch.MountCanHold(__instance, go, ref __result);
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
        private static void BigReach(Attack __instance, Humanoid character)
        {
            MountSize.Reach(__instance, character);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(FootStep), nameof(FootStep.SetEffectCreator))]
        private static void BigSteps(FootStep __instance, GameObject go)
        {
            MountSize.Step(__instance, go);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(CharacterAnimEvent), "CustomFixedUpdate")]
        private static void BigStride(CharacterAnimEvent __instance)
        {
            MountSize.Stride(__instance);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Character), "UpdateGroundTilt")]
        private static void BigTilt(Character __instance)
        {
            MountSize.Level(__instance);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Character), nameof(Character.GetTopPoint))]
        private static void BigTop(Character __instance, ref Vector3 __result)
        {
            MountSize.Top(__instance, ref __result);
        }

        // The camera's distance limit, wound back.
        private struct View
        {
            public float Open;
            public float Max;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateCamera))]
        private static void BigView(GameCamera __instance, out View __state)
        {
            __state = default;
            if (__instance == null || MountSize.Distance == null)
                return;
            float open = MountSize.View();
            // A factor of 1.001 or less is treated as no change, and free-fly is left alone. In
            // both cases Open stays 0, so the postfix restores nothing.
            if (open <= 1.001f || GameCamera.InFreeFly())
                return;
            __state.Open = open;
            __state.Max = __instance.m_maxDistance;
            // m_maxDistance is only a clamp, so the current distance is raised as well.
            __instance.m_maxDistance = __state.Max * open;
            // The current distance scales with the limit. For example, a limit of 6 with open 2
            // becomes 12 and a distance of 4 becomes 8, then the postfix undoes both.
            ref float d = ref MountSize.Distance(__instance);
            d *= open;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateCamera))]
        private static void BigViewBack(GameCamera __instance, View __state)
        {
            if (__state.Open > 1.001f && __instance != null)
            {
                // Restored after each update, so the scaled limit never builds up from one frame
                // to the next.
                __instance.m_maxDistance = __state.Max;
                ref float d = ref MountSize.Distance(__instance);
                d /= __state.Open;
            }
        }

        /// <summary>
        /// The vanilla regen for each saddle, kept so scaling never compounds from one call to the
        /// next.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<Sadle, Vector2> Regen
            = new System.Collections.Generic.Dictionary<Sadle, Vector2>();
        private static readonly HoverMemo MountMemo = new HoverMemo();

        // Scales the stamina a ride uses.
        [HarmonyPrefix, HarmonyPatch(typeof(Sadle), nameof(Sadle.UseStamina))]
        private static void RideDrain(ref float v)
        {
            if (Mounts.StaminaDrain != null)
                v *= Mathf.Clamp(Mounts.StaminaDrain.Value, 0f, 2f);
        }

        /// <summary>
        /// Scales the saddle's stamina regen before the original runs, reading the
        /// setting fresh every call and working from the captured vanilla values.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Sadle), nameof(Sadle.UpdateStamina))]
        private static void RideRegen(Sadle __instance)
        {
            if (__instance == null)
                return;
            Vector2 saved;
            if (!Regen.TryGetValue(__instance, out saved))
            {
                // The vanilla values, captured once.
                if (Regen.Count > 64)
                    foreach (Sadle dead in new System.Collections.Generic.List<Sadle>(Regen.Keys))
                        if (dead == null)
                            Regen.Remove(dead);
                saved = new Vector2(__instance.m_staminaRegen, __instance.m_staminaRegenHungry);
                Regen[__instance] = saved;
            }
            // The fed factor is held between 1 and 5, so it never slows regen. For example, a
            // saved 2 with fed 3 and a skill factor of 1 gives 6.
            float fed = Mounts.FedRegen != null ? Mathf.Clamp(Mounts.FedRegen.Value, 1f, 5f) : 1f;
            __instance.m_staminaRegen = saved.x * fed * TameSkills.RegenFactor(__instance);
            // The hungry regen is always set back to the captured vanilla value.
            __instance.m_staminaRegenHungry = saved.y;
        }
    }
}
