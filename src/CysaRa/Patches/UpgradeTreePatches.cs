using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using CysaRa.Content;
using UnityEngine;

namespace CysaRa.Patches
{
    // The upgrade tree and the Great Tree: their ticks, their panel key and the bonuses they
    // give the local player.
    [HarmonyPatch]
    internal static class UpgradeTreePatches
    {
        // Only while the tree is on and there is a local player.
        private static bool Live => UpgradeTree.On && Player.m_localPlayer != null;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Game), nameof(Game.Start))]
        private static void RegisterTreeRpcs()
        {
            // Registered on every game start, since the routed RPC instance belongs to the
            // session.
            UpgradeTree.RegisterRpcs();
            GreatTree.RegisterRpcs();
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Update))]
        private static void TreeTick()
        {
            // The finally block records the time even when a tick throws.
            long timingStarted = Timing.Begin();
            try
            {
                try
                {
                    UpgradeTree.Tick();
                    UpgradeTreePanel.Tick();
                    // Inside the upgrade tree's guard, so a key error is reported as an upgrade
                    // tree failure.
                    Keys();
                }
                catch (System.Exception exception)
                {
                    UpgradeTree.TickFailed(exception);
                }

                // A separate guard, so a fault in the upgrade tree never stops the Great Tree from
                // ticking.
                try
                {
                    GreatTree.Tick();
                    GreatTreePanel.Tick();
                }
                catch (System.Exception exception)
                {
                    GreatTree.TickFailed(exception);
                }
            }
            finally
            {
                Timing.Add(TreeTickTiming, timingStarted);
            }
        }

        private static readonly int TreeTickTiming = Timing.Part("The upgrade tree after ZNet.Update");

        // One key for both panels: it closes whichever is open, and otherwise opens the upgrade tree.
        private static void Keys()
        {
            // No key bound, or the key is set to None, means the panels never open from the
            // keyboard.
            if (Plugin.UpgradeTreeKey == null || Plugin.UpgradeTreeKey.Value.MainKey == KeyCode.None) return;

            // Typing into chat, the console or a text field must not toggle a panel.
            if (Player.m_localPlayer == null || Chat.instance != null && Chat.instance.HasFocus() || Console.IsVisible() || TextInput.IsVisible())
                return;

            if (!Shortcuts.Down(Plugin.UpgradeTreeKey.Value)) return;

            // The Great Tree panel is checked first, so one press only ever closes one panel.
            if (GreatTreePanel.IsOpen) { GreatTreePanel.Close(); return; }
            if (UpgradeTreePanel.IsOpen) { UpgradeTreePanel.Close(); return; }
            UpgradeTreePanel.Open();
        }

        // Leaving the session must not leave one character's pick standing for the next one, and must
        // not leave a window open over the menu.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        private static void ForgetTree()
        {
            // Runs as a prefix, so the state is cleared before the network shuts down.
            UpgradeTree.Reset();
            GreatTreePanel.Close();
            GreatTree.Reset();
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
        private static void TreeBossFell(Character __instance)
        {
            try
            {
                GreatTree.BossFell(__instance);
            }
            catch (System.Exception exception)
            {
                GreatTree.TickFailed(exception);
            }
        }

        // Health, stamina and Eitr from the tree, added to what food gives.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
        private static void TreeVitals(Player __instance, ref float hp, ref float stamina, ref float eitr)
        {
            if (!Live || __instance != Player.m_localPlayer) return;

            UpgradeTree.Bonus gain = UpgradeTree.Gain;
            // Health and stamina never drop below 1 and Eitr never below 0, even with a negative
            // bonus.
            hp = Mathf.Max(1f, hp + gain.Health);
            stamina = Mathf.Max(1f, stamina + gain.Stamina);
            eitr = Mathf.Max(0f, eitr + gain.Eitr);
        }

        // Regeneration is ticked off the status effect's owner, which is the player.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyHealthRegen))]
        private static void TreeHealthRegen(SEMan __instance, ref float regenMultiplier)
        {
            if (Mine(__instance)) regenMultiplier *= 1f + UpgradeTree.Gain.HealthRegen;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyEitrRegen))]
        private static void TreeEitrRegen(SEMan __instance, ref float eitrMultiplier)
        {
            if (Mine(__instance)) eitrMultiplier *= 1f + UpgradeTree.Gain.EitrRegen;
        }

        // SEMan reaches its owner through the private m_character, resolved once.
        private static readonly AccessTools.FieldRef<SEMan, Character> SemanOwner =
            SafeAccess.FieldRef<SEMan, Character>("m_character");

        private static bool Mine(SEMan seman)
        {
            // False when the private field could not be resolved, so the regen bonuses simply do
            // not apply.
            if (!Live || seman == null || SemanOwner == null) return false;

            Character owner = SemanOwner(seman);
            return owner != null && owner == Player.m_localPlayer;
        }

        // Added onto what the player can already carry.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.GetMaxCarryWeight))]
        private static void TreeCarryWeight(Player __instance, ref float __result)
        {
            if (Live && __instance == Player.m_localPlayer) __result += UpgradeTree.Gain.Carry;
        }

        // Applied where stamina is spent.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), nameof(Player.UseStamina))]
        private static void TreeStaminaCost(Player __instance, ref float v)
        {
            if (!Live || __instance != Player.m_localPlayer) return;

            // The multiplier stays between 0.5 and 1.5, so a bonus can at most halve the cost or
            // raise it by half.
            v *= Mathf.Clamp(1f - UpgradeTree.Gain.StaminaCost, 0.5f, 1.5f);
        }

        // The stamina check is scaled the same way as the cost, so a lowered cost is also judged
        // affordable. HaveStamina is looked up on Player first and then on Character.
        [HarmonyPatch]
        private static class TreeStaminaCheckPatch
        {
            private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                System.Reflection.MethodBase method =
                    AccessTools.Method(typeof(Player), nameof(Player.HaveStamina), new[] { typeof(float) })
                    ?? AccessTools.Method(typeof(Character), nameof(Player.HaveStamina), new[] { typeof(float) });

                if (method == null)
                {
                    Plugin.Log.LogWarning("Could not find HaveStamina, so a low Stamina cost multiplier will still be refused by the game. The rest of CysaRa is set up.");
                    yield break;
                }

                yield return method;
            }

            private static void Prefix(Character __instance, ref float __0)
            {
                // Zero or negative amounts are left as they are, and the same clamp as the cost
                // keeps the check matching what is spent.
                if (!UpgradeTreePatches.Live || __0 <= 0f || __instance != Player.m_localPlayer) return;

                __0 *= Mathf.Clamp(1f - UpgradeTree.Gain.StaminaCost, 0.5f, 1.5f);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.GetRunSpeedFactor))]
        private static void TreeRunSpeed(Player __instance, ref float __result)
        {
            if (!Live || __instance != Player.m_localPlayer) return;

            __result *= 1f + UpgradeTree.Gain.RunSpeed;
        }

        // Applied before the game adds the gain.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Skills), nameof(Skills.RaiseSkill))]
        private static void TreeSkillGain(ref float factor)
        {
            // This applies to every Skills instance while the tree is live, with no check that it
            // belongs to the local player.
            if (Live) factor *= 1f + UpgradeTree.Gain.SkillGain;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(SE_Rested), nameof(SE_Rested.CalculateComfortLevel), new[] { typeof(bool), typeof(Vector3) })]
        private static void TreeComfort(ref int __result)
        {
            // The bonus can raise comfort freely, but a negative bonus never takes it below 1, or
            // below the game's value when that is already under 1.
            if (Live) __result = Mathf.Max(Mathf.Min(__result, 1), __result + UpgradeTree.Gain.Comfort);
        }

        // Hits the local player deals to anything that is not a player.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static void TreeDamageDealt(Character __instance, HitData hit)
        {
            // Other players are never hit harder, so the bonus only counts against creatures.
            if (!Live || __instance == null || hit == null || __instance.IsPlayer()) return;

            if (hit.GetAttacker() != Player.m_localPlayer) return;

            float amount = UpgradeTree.Gain.DamageDealt;
            // With the Great Tree active, the skill used adds its own share and the total is bounded.
            if (GreatTree.Active) amount = Mathf.Clamp(amount + GreatTree.SkillGain(hit.m_skill), GreatTree.HitFloor, GreatTree.HitCap);

            // The final multiplier never goes below 0.1, and a near-zero amount skips the modifier
            // altogether.
            if (Mathf.Abs(amount) > 0.0001f) hit.ApplyModifier(Mathf.Max(0.1f, 1f + amount));
        }

        // Hits the local player takes from anything but another player.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        private static void TreeDamageTaken(Character __instance, HitData hit)
        {
            if (!Live || __instance == null || hit == null || __instance != Player.m_localPlayer) return;

            Character attacker = hit.GetAttacker();
            // Hits from players keep their full damage; hits with no attacker, such as
            // environmental ones, are still reduced.
            if (attacker != null && attacker.IsPlayer()) return;

            float amount = UpgradeTree.Gain.DamageTaken;
            if (Mathf.Abs(amount) <= 0.0001f) return;

            // Clamped so the taken damage can at most halve or grow by half.
            hit.ApplyModifier(Mathf.Clamp(1f - amount, 0.5f, 1.5f));
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
        private static void TreeCreatureLoot(ref System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<GameObject, int>> __result)
        {
            float extra = Live ? UpgradeTree.Gain.CreatureLoot : 0f;
            if (__result == null || __result.Count == 0 || extra <= 0.0001f) return;

            System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<GameObject, int>> scaled = new(__result.Count);
            foreach (System.Collections.Generic.KeyValuePair<GameObject, int> roll in __result)
            {
                int count = Scale(roll.Value, 1f + extra);
                // Drops that scale to zero are left out rather than listed with a count of 0.
                if (count > 0) scaled.Add(new System.Collections.Generic.KeyValuePair<GameObject, int>(roll.Key, count));
            }

            __result = scaled;
        }

        // A fractional drop keeps the advertised average instead of only ever rounding down.
        private static int Scale(int amount, float multiplier)
        {
            // A negative multiplier counts as 0, so nothing drops.
            float total = amount * Mathf.Max(0f, multiplier);
            int fixedPart = Mathf.FloorToInt(total);
            // Example: 3 items at ×1.5 gives 4.5, so 4 always drop and a fifth drops half the
            // time.
            if (UnityEngine.Random.value < total - fixedPart) fixedPart++;

            // Capped at 1000 per drop entry.
            return Mathf.Min(1000, fixedPart);
        }
    }
}
