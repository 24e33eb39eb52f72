using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Structural support as a number, for every piece that has it: full, or how far the
    // support sits between the game's collapse threshold and its maximum.
    [HarmonyPatch]
    internal static class BuildSupportReadout
    {
        /// <summary>
        /// Same parameter order as the game's method, so the bound delegate matches it; only the
        /// first two limits are read here.
        /// </summary>
        private delegate void MaterialLimits(WearNTear wear, out float maxSupport, out float minSupport, out float horizontalLoss, out float verticalLoss);

        internal static PlayerOption<bool> Shown;

        private static readonly System.Func<WearNTear, float> SupportOf = SafeAccess.Call<System.Func<WearNTear, float>>(typeof(WearNTear), "GetSupport");
        private static readonly MaterialLimits LimitsOf = SafeAccess.Call<MaterialLimits>(typeof(WearNTear), "GetMaterialProperties");

        private static readonly HoverCache Cache = new HoverCache();

        [HarmonyPostfix]
        [HarmonyPriority(Priority.Low)]
        [HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
        private static void Show(Hud __instance, Player player)
        {
            // The accessors may fail to bind, so the readout switches itself off instead of
            // throwing every frame.
            if (Shown == null || !Shown.Value || SupportOf == null || LimitsOf == null) return;
            if (__instance == null || player == null || __instance.m_hoverName == null) return;

            Piece piece = player.GetHoveringPiece();
            if (piece == null) return;

            // UpdateCrosshair runs every frame; refreshing every 0.15 seconds is quick enough.
            if (!Cache.Fresh(piece, null)) Cache.Keep(piece, null, Line(piece), 0.15f);
            if (Cache.Line == null) return;

            HoverName.Add(__instance, Cache);
        }

        private static string Line(Piece piece)
        {
            var wear = piece.GetComponent<WearNTear>();
            // Pieces that take no part in support have no number to show.
            if (wear == null || !wear.m_supports) return null;

            var view = wear.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return null;

            // Works on a copy of the support value, so a collapse in between only shows after the
            // next refresh.
            float support = SupportOf(wear);
            LimitsOf(wear, out float maxSupport, out float minSupport, out _, out _);

            string text;
            if (support >= maxSupport) text = Loc.T("buildsupport_full");
            else
            {
                // How far along the band between collapse and the maximum the support runs.
                // Ninety-nine at the most, so it never reads as if the piece had the maximum.
                float band = maxSupport - minSupport;
                // A zero or negative band reads as 0 rather than dividing by it. With a minimum of
                // 10 and a maximum of 110, support 60 fills half the band and reads 50.
                float fill = band > 0f ? Mathf.Clamp01((support - minSupport) / band) : 0f;
                text = Loc.T("buildsupport_percent", Mathf.Min(99, Mathf.RoundToInt(fill * 100f)));
            }

            // Wrapped in rich-text tags so it sits smaller and muted under the hover name.
            return "<color=#C8C0B0><size=14>" + text + "</size></color>";
        }
    }
}
