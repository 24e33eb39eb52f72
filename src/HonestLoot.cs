/*
 * Empties the drop list of creatures that die without any part played by the players' side. A
 * prefix on Character.OnDeath decides this on the owning peer only and raises a counter when the
 * death earns no loot. While that counter is above zero, the GenerateDropList postfix clears every
 * list it sees. A finalizer on OnDeath lowers the counter again, even when OnDeath throws, so the
 * clearing lasts only for that death call.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // A creature that dies with no credited attacker, no last hit from our side and no
    // player within reach drops nothing.
    [HarmonyPatch]
    internal static class HonestLoot
    {
        internal static Synced<bool> Enabled;

        // Players within this distance count as having taken part; 0 turns that off.
        internal static Synced<float> Reach;

        private static int _empty;
        private static readonly AccessTools.FieldRef<Character, HitData> LastHit =
            SafeAccess.FieldRef<Character, HitData>("m_lastHit");
        private static readonly AccessTools.FieldRef<Character, ZNetView> ViewOf =
            SafeAccess.FieldRef<Character, ZNetView>("m_nview");

        internal static bool On { get { return Enabled != null && Enabled.Value; } }
        internal static bool Clearing { get { return _empty > 0; } }

        // Players, tamed creatures and the mod's own companions are on our side.
        internal static bool OnOurSide(Character attacker)
        {
            if (attacker == null)
                return false;
            if (attacker.IsPlayer() || attacker.IsTamed())
                return true;
            return !string.IsNullOrEmpty(attacker.m_group) && attacker.m_group == "CysaRaCompanion";
        }

        /// <summary>
        /// Returns true, so drops stay, for players, bosses, a missing ZDO, any recorded attacker,
        /// a last hit from our side, or a player within Reach. Example: Reach is 20, there are no
        /// attackers, the last hit came from an untamed wolf and the nearest player is 25 away, so
        /// the result is false and nothing drops.
        /// </summary>
        internal static bool TookPart(Character dead)
        {
            if (dead == null || dead.IsPlayer() || dead.IsBoss())
                return true;
            ZNetView nview = ViewOf != null ? ViewOf(dead) : dead.GetComponent<ZNetView>();
            ZDO zdo = (nview != null && nview.IsValid()) ? nview.GetZDO() : null;
            if (zdo == null)
                return true;
            int attackers = zdo.GetInt(ZDOVars.s_attackers, 0);
            if (attackers > 0)
                return true;
            HitData last = LastHit != null ? LastHit(dead) : null;
            if (last != null && OnOurSide(last.GetAttacker()))
                return true;
            // A missing setting falls back to 20, and a negative one is clamped to 0, which turns
            // the range test off.
            float reach = Reach != null ? Mathf.Max(0f, Reach.Value) : 20f;
            return reach > 0f && Player.IsPlayerInRange(dead.transform.position, reach);
        }

        [HarmonyPatch(typeof(Character), "OnDeath")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void Judge(Character __instance, out bool __state)
        {
            __state = false;
            if (!On || __instance == null || __instance.IsPlayer())
                return;
            ZNetView nview = ViewOf != null ? ViewOf(__instance) : __instance.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid() || !nview.IsOwner())
                return; // not the simulating owner: this is not the call that drops anything.
            if (__instance.GetComponent<CharacterDrop>() == null || TookPart(__instance))
                return;
            // It is a counter rather than a flag, so overlapping OnDeath calls each add and remove
            // only their own share.
            _empty++;
            __state = true;
        }

        [HarmonyPatch(typeof(Character), "OnDeath")]
        [HarmonyFinalizer]
        private static void Done(bool __state)
        {
            if (__state && _empty > 0)
                _empty--;
        }

        [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Nothing(ref List<KeyValuePair<GameObject, int>> __result)
        {
            if (_empty > 0 && __result != null)
                __result.Clear();
        }
    }
}
