using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Everything the bow's secondary fire does, in one place: a press of the
    /// secondary attack button fires the held bow's <c>secondary</c> and
    /// <c>block</c> casts.
    /// </summary>
    internal static class BowSecondary
    {
        // Stamina spent on each answered press.
        internal const float Stamina = 25f;
        // Where the last answered press was aimed.
        internal static Vector3 LastMark;
        /// <summary>
        /// The cone around the aim, in degrees, in which a target under the
        /// crosshair is looked for.
        /// </summary>
        private const float MarkCone = 14f;

        /// <summary>
        /// True when this bow answers the key at all, before any state is
        /// looked at: it is no gear, quiver or scatter bow and has a secondary
        /// or block cast.
        /// </summary>
        internal static bool Answers(Legend legend)
        {
            if (legend == null || legend.Gear) return false;
            if (legend.Quiver != null || legend.Classes.ContainsKey("raven_scatter")) return false;
            return LegendCasts.Has(legend, "block") || LegendCasts.Has(legend, "secondary");
        }

        /// <summary>
        /// True when one of the bow's secondary casts has cooled.
        /// </summary>
        private static bool Ready(Legend legend)
        {
            float now = Time.time;
            foreach (var cast in legend.Casts)
            {
                if (cast.Trigger != "block" && cast.Trigger != "secondary") continue;
                if (now >= cast.ReadyAt) return true;
            }
            return false;
        }

        /// <summary>
        /// Answers the secondary attack button, on keyboard or controller.
        /// </summary>
        internal static void Tick()
        {
            if (!Keys.ButtonDown("SecondaryAttack") && !Keys.ButtonDown("JoySecondaryAttack")) return;
            Press(Player.m_localPlayer);
        }

        /// <summary>
        /// The whole answer to one press: the held bow, every refusal, the
        /// ready check, the stamina paid and the casts fired. Returns the
        /// reason for the log.
        /// </summary>
        internal static string Press(Player player)
        {
            if (player == null || player != Player.m_localPlayer || player.IsDead()) return "no player";
            var weapon = player.GetCurrentWeapon();
            if (weapon == null || !LegendEnergy.IsBow(weapon.m_shared)) return "no bow";

            var legend = SupporterLegendaries.Of(weapon);
            if (!Answers(legend)) return "this bow has no secondary cast";
            // A crouching player is turned away here, and that includes a crouch faked by BowCraft
            // while drawing.
            if (Ui.Busy() || player.IsCrouching() || player.InAttack() || player.GetAttackDrawPercentage() > 0f
                || player.InDodge() || player.IsStaggering() || player.IsSwimming() || player.InPlaceMode()) return "busy";
            if (!LegendWaking.Opens(weapon, 2)) return "asleep";
            if (!Ready(legend)) return "resting";
            if (!player.HaveStamina(Stamina))
            {
                if (Hud.instance != null) Hud.instance.StaminaBarEmptyFlash();
                return "no stamina";
            }
            // Payment first: the stamina is spent whether or not the aimed
            // thing sits in the cone.
            player.UseStamina(Stamina);

            var mark = Mark(player, legend);
            LastMark = mark;
            LegendCasts.LastBlockBy = "secondary press";
            if (CysaRa.Api.MidgardApi.Active)
                CysaRa.Api.PowerApi.RaiseTriggered(player, weapon, "secondary", null, mark);
            LegendCasts.Fire(player, weapon, legend, "secondary", null, mark);
            // The block casts answer the very same press.
            LegendCasts.Fire(player, weapon, legend, "block", null, mark);
            return "loosed";
        }

        /// <summary>
        /// Seconds until the first of the secondary casts is ready, for the
        /// word under the icon.
        /// </summary>
        internal static float RestLeft(Legend legend)
        {
            float left = float.MaxValue;
            foreach (var cast in legend.Casts)
            {
                if (cast.Trigger != "block" && cast.Trigger != "secondary") continue;
                // A negative value means that cast is already ready; the result is floored at
                // zero.
                left = Mathf.Min(left, cast.ReadyAt - Time.time);
            }
            // A bow with no secondary or block casts reports zero.
            return left == float.MaxValue ? 0f : Mathf.Max(0f, left);
        }

        /// <summary>
        /// The creature under the crosshair, within the longest secondary
        /// cast's own range. Zero when there is none: an empty shot is valid.
        /// </summary>
        private static Vector3 Mark(Player player, Legend legend)
        {
            float longest = 0f;
            foreach (var cast in legend.Casts)
            {
                if (cast.Trigger != "block" && cast.Trigger != "secondary") continue;
                longest = Mathf.Max(longest, cast.Range);
            }
            // Casts with no range of their own fall back to a 30 m search.
            if (longest <= 0f) longest = 30f;
            var target = LegendCasts.UnderCrosshair(player, longest, MarkCone);
            return target != null ? target.GetCenterPoint() : Vector3.zero;
        }
    }
}
