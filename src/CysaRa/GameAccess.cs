using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CysaRa
{
    internal static class GameAccess
    {
        internal const int CheatMark = 2;

        // True only when the hit carries an attacker and that attacker is the local player.
        internal static bool ByLocal(HitData hit, Player local)
        {
            return hit != null && local != null && !hit.m_attacker.IsNone()
                && ZNetScene.instance != null && hit.m_attacker == local.GetZDOID();
        }

        // The item in the right hand, read through the game's own accessor.

        private static readonly Func<Humanoid, ItemDrop.ItemData> RightItemOf = SafeAccess.Call<Func<Humanoid, ItemDrop.ItemData>>(
            typeof(Humanoid), "GetRightItem");

        internal static ItemDrop.ItemData RightItem(Humanoid humanoid)
        {
            return RightItemOf == null ? null : RightItemOf(humanoid);
        }

        // True when the game reports its cheat checks bypassed; a build without that property answers false.
        internal static bool CheatChecksBypassed => BypassCheats != null && BypassCheats();

        internal static bool Cheated(ZDO zdo)
        {
            return zdo != null && zdo.GetInt(ZDOVars.s_cheated, 0) == CheatMark;
        }

        internal static void MarkCheated(ZDO zdo, bool cheated)
        {
            if (zdo == null) return;
            if (cheated) zdo.Set(ZDOVars.s_cheated, CheatMark, false);
            else zdo.RemoveInt(ZDOVars.s_cheated);
        }

        private static readonly Func<bool> BypassCheats = FindBypassCheats();

        private static Func<bool> FindBypassCheats()
        {
            try
            {
                var property = typeof(PlayerProfile).GetProperty("s_bypassCheatChecks", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
                var method = property?.GetGetMethod(true);
                if (method == null || method.ReturnType != typeof(bool) || method.GetParameters().Length != 0) return null;
                return (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), method);
            }
            catch (Exception) { return null; }
        }
    }
}
