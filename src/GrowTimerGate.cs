using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// How skilled a player must be before a plant's growth timer will show.
    /// 0 = everyone; otherwise the farming skill needed.
    /// </summary>
    internal static class GrowTimerGate
    {
        // The gate is a single synced value rather than a straight config read,
        // so a clamp announces itself to everything that reads it.
        internal static Synced<int> Level;

        internal static bool Allowed()
        {
            // A missing synced value reads as 0, so the timer shows to everyone until the setting
            // arrives.
            var level = Level != null ? Level.Value : 0;
            if (level <= 0) return true;
            var p = Player.m_localPlayer;
            // With no local player (menus, loading) the timer stays hidden whenever a level is
            // set.
            return p != null && p.GetSkillLevel(Skills.SkillType.Farming) >= level;
        }
    }
}
