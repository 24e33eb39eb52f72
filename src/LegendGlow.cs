// The glow of growing legendaries: their effects are smaller and paler while young, and they brighten while held.
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// A legendary that grows (Legend.Grow) shows how far it is: its effects come smaller and
    /// less rich (Scales), and it shines up from a dim glow over the first seconds it is held in hand
    /// (Grows/Shine). The local bearer's shine is shared with the others through the player's ZDO
    /// ("MP_LegendGlowR", read by LegendLit.Read); a legendary that does not grow shines fully.
    /// </summary>
    internal static class LegendGlow
    {
        private const string ShareKey = "MP_LegendGlowR";
        // Seconds in hand to the full shine.
        private const float WarmSeconds = 4f;
        private const float Dim = 0.4f;
        private const float ShareEvery = 0.5f;

        private static ItemDrop.ItemData _held;
        private static float _heldSince;
        private static float _shareAt;
        private static float _shared = -1f;

        /// <summary>The sizes of a growing legendary's effects: size and richness below 1 while young.</summary>
        internal static bool Scales(ItemDrop.ItemData item, out float size, out float rich)
        {
            size = 1f;
            rich = 1f;
            if (!Growing(item, out _, out float grown)) return false;
            size = Mathf.Lerp(0.7f, 1f, grown);
            rich = Mathf.Lerp(0.6f, 1f, grown);
            return true;
        }

        /// <summary>
        /// Whether the item is a growing legendary (a weapon); holding: the local player holds it in hand,
        /// held: how far it has warmed up since it was drawn (0 to 1).
        /// </summary>
        internal static bool Grows(ItemDrop.ItemData item, out Legend legend, out bool holding, out float held)
        {
            holding = false;
            held = 0f;
            if (!Growing(item, out legend, out _)) return false;
            Player me = Player.m_localPlayer;
            holding = me != null && (me.GetCurrentWeapon() == item || me.LeftItem == item) && !me.IsDead();
            if (holding && ReferenceEquals(item, _held))
                held = Mathf.Clamp01((Time.time - _heldSince) / WarmSeconds);
            return true;
        }

        /// <summary>The brightness: dim when not in hand, up to full as it warms in hand.</summary>
        internal static float Shine(bool holding, float held)
        {
            return holding ? Mathf.Lerp(Dim, 1f, Mathf.Clamp01(held)) : Dim;
        }

        /// <summary>The tooltip line of a growing weapon: how far its glow has grown; empty otherwise.</summary>
        internal static string Line(ItemDrop.ItemData item)
        {
            if (!Growing(item, out _, out float grown)) return "";
            return Loc.T("legend_glow_line", Mathf.RoundToInt(grown * 100f).ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>Follows what the local player holds and shares its shine.</summary>
        internal static void Tick()
        {
            Player me = Player.m_localPlayer;
            if (me == null) return;
            ItemDrop.ItemData hand = me.GetCurrentWeapon();
            if (!ReferenceEquals(hand, _held))
            {
                _held = hand;
                _heldSince = Time.time;
            }
            if (Time.time < _shareAt) return;
            _shareAt = Time.time + ShareEvery;
            float shine = Grows(hand, out _, out bool holding, out float held) ? Shine(holding, held) : 1f;
            if (Mathf.Abs(shine - _shared) < 0.05f) return;
            ZNetView view = me.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            view.GetZDO().Set(ShareKey, shine);
            _shared = shine;
        }

        private static bool Growing(ItemDrop.ItemData item, out Legend legend, out float grown)
        {
            grown = 1f;
            legend = item != null ? SupporterLegendaries.Of(item) : null;
            if (legend == null || legend.Grow == null || legend.Worn) return false;
            grown = Mathf.Clamp01(LegendGrowth.Grown(item));
            return true;
        }
    }
}
