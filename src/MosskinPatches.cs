/*
 * Harmony hooks that pass the game's own calls on to the Mosskin classes. After Game.Start the
 * summon message is registered. RuneStone use and interact by the local player are offered to
 * MosskinAltar, and the stone's own method is skipped when the offer is taken. The hover text
 * gains the altar's line. Ragdolls are handed to MosskinDeath. Attack starts go to MosskinLife and
 * MosskinPowers, and attack triggers go to MosskinPowers. A root hold added to the local player is
 * shortened while a living Mosskin is near.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Where the game's own calls reach Mosskin: his summons and the Moss Ring,
    // his body when he falls, his swings as they start and land, and the
    // length of his roots' hold.
    [HarmonyPatch]
    internal static class MosskinPatches
    {
        /// <summary>
        /// How close, by straight-line distance, a living creature with MosskinPowers must be for
        /// Near to count it.
        /// </summary>
        const float RootReach = 40f;

        /// <summary>
        /// Private fields read through SafeAccess; when a reference comes back null, the hooks that
        /// use it skip that part.
        /// </summary>
        static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack = SafeAccess.FieldRef<Humanoid, Attack>("m_currentAttack");
        static readonly AccessTools.FieldRef<SEMan, Character> SemanOwner = SafeAccess.FieldRef<SEMan, Character>("m_character");

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Game), nameof(Game.Start))]
        static void RegisterSummon()
        {
            // With no routed RPC yet, nothing is registered here.
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null)
            {
                return;
            }

            try
            {
                rpc.Register<ZPackage>(MosskinAltar.SummonRpc, MosskinAltar.OnSummon);
            }
            catch (Exception e)
            {
                // A failed registration is logged, and the other hooks still run.
                Plugin.Log.LogError("Could not set up the " + MosskinAltar.SummonRpc + " message, so Mosskin will not "
                                    + "answer the Moss Ring this session. The rest of CysaRa is set up. " + e.Message);
            }
        }

        // A Mossheart used on the Moss Ring is offered; when the offer is taken,
        // the stone's own UseItem is skipped.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(RuneStone), nameof(RuneStone.UseItem))]
        static bool LayTheHeartInTheRing(RuneStone __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            Player player = user as Player;
            // Only the local player's own use is considered; anyone else gets the stone's normal
            // UseItem.
            if (player == null || player != Player.m_localPlayer)
            {
                return true;
            }

            if (MosskinAltar.Offer(player, __instance, item))
            {
                // Returning false skips the original method, and __result true reports the use as
                // handled.
                __result = true;
                return false;
            }

            return true;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(RuneStone), nameof(RuneStone.Interact))]
        static bool LayTheHeartWithTheUseKey(RuneStone __instance, Humanoid character, bool hold, bool alt, ref bool __result)
        {
            // Hold and alternate presses go straight to the stone's own Interact.
            if (hold || alt)
            {
                return true;
            }

            Player player = character as Player;
            if (player == null || player != Player.m_localPlayer)
            {
                return true;
            }

            // With no item, the first Mossheart in the bag is offered.
            if (MosskinAltar.Offer(player, __instance, null))
            {
                __result = true;
                return false;
            }

            return true;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(RuneStone), nameof(RuneStone.GetHoverText))]
        static void TellAboutTheHeart(RuneStone __instance, ref string __result)
        {
            // When the stone shows no text, nothing is added.
            if (string.IsNullOrEmpty(__result))
            {
                return;
            }

            string line = MosskinAltar.HoverLine(__instance);
            // An empty line from HoverLine means there is nothing to add.
            if (line.Length > 0)
            {
                __result += "\n" + line;
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), "OnRagdollCreated")]
        static void MosskinKeepsItsBody(Humanoid __instance, Ragdoll ragdoll)
        {
            if (__instance == null || ragdoll == null || !MosskinDeath.IsMosskin(__instance))
            {
                return;
            }

            // Only the ragdoll's owner dresses it.
            ZNetView view = ragdoll.GetComponent<ZNetView>();
            // Only a valid view owned elsewhere is skipped; a ragdoll with no view or an invalid
            // view is still dressed.
            if (view != null && view.IsValid() && !view.IsOwner())
            {
                return;
            }

            MosskinDeath.Dress(__instance, ragdoll);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        static void SwingWhenHeSwings(Humanoid __instance, bool __result)
        {
            // Only an attack that actually started counts.
            if (!__result || __instance == null)
            {
                return;
            }

            MosskinLife life = __instance.GetComponent<MosskinLife>();
            if (life != null)
            {
                life.Swing();
            }

            MosskinPowers powers = __instance.GetComponent<MosskinPowers>();
            if (powers != null && CurrentAttack != null)
            {
                // Read after StartAttack, so this is the attack just begun.
                powers.Swung(CurrentAttack(__instance));
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), "OnAttackTrigger")]
        static void SlamLands(Humanoid __instance)
        {
            // Players are left out. Among other creatures, only those carrying MosskinPowers
            // react.
            if (__instance == null || CurrentAttack == null || __instance.IsPlayer())
            {
                return;
            }

            MosskinPowers powers = __instance.GetComponent<MosskinPowers>();
            if (powers != null)
            {
                powers.Landed(CurrentAttack(__instance));
            }
        }

        // The local player's hold is cut to his own length, but only while
        // Mosskin is near: anything else that holds a player keeps its own.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(SEMan), "Internal_AddStatusEffect")]
        static void ShortRoot(SEMan __instance, int nameHash)
        {
            // As a postfix, this runs after the effect has been added. Only the root hold is
            // looked at, and only while Mosskin is on.
            if (__instance == null || nameHash != MosskinPowers.RootHash || SemanOwner == null || !Mosskin.On)
            {
                return;
            }

            Character owner = SemanOwner(__instance);
            if (owner == null || owner != Player.m_localPlayer || !Near(owner.transform.position))
            {
                return;
            }

            StatusEffect effect = __instance.GetStatusEffect(nameHash);
            // Only shortens: a ttl of 5 becomes RootFor (2), while a ttl of 1.5 stays as it is.
            if (effect != null && effect.m_ttl > MosskinPowers.RootFor)
            {
                effect.m_ttl = MosskinPowers.RootFor;
            }
        }

        static bool Near(Vector3 at)
        {
            // Walks every character on each call and returns true at the first living one with
            // MosskinPowers inside RootReach.
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null || character.IsDead() || character.GetComponent<MosskinPowers>() == null)
                {
                    continue;
                }

                if (Vector3.Distance(character.transform.position, at) <= RootReach)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
