// Looking at a built beehive shows how far it pollinates: a ring on the ground at the beehive pollination range.
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    [HarmonyPatch]
    internal static class BeehiveRange
    {
        private const string RingName = "CysaRa_BeehiveRange";
        private const int Points = 64;

        private static GameObject _ring;
        private static LineRenderer _line;
        private static Beehive _shownFor;
        private static float _shownRange = -1f;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Hud), "Update")]
        private static void EachFrame()
        {
            Tick();
        }

        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            Beehive hive = null;
            if (player != null && Plugin.ShowBeehivePollinationRange != null && Plugin.ShowBeehivePollinationRange.Value)
            {
                GameObject hovered = player.GetHoverObject();
                hive = hovered != null ? hovered.GetComponentInParent<Beehive>() : null;
                Piece piece = hive != null ? hive.GetComponent<Piece>() : null;
                // Only a hive that stands built; the build ghost is no hive yet.
                if (piece == null || !piece.IsPlacedByPlayer())
                {
                    hive = null;
                }
            }
            if (hive == null)
            {
                Hide();
                return;
            }
            // The same range the crops are boosted within.
            float range = Mathf.Clamp(Plugin.BeehivePollinationRange?.Value ?? 10f, 1f, 30f);
            if (_ring != null && _ring.activeSelf && hive == _shownFor && Mathf.Approximately(range, _shownRange))
            {
                return;
            }
            Draw(hive, range);
        }

        private static void Draw(Beehive hive, float range)
        {
            if (_ring == null)
            {
                _ring = new GameObject(RingName);
                _line = _ring.AddComponent<LineRenderer>();
                _line.useWorldSpace = true;
                _line.loop = true;
                _line.widthMultiplier = 0.08f;
                _line.startColor = new Color(1f, 0.85f, 0.3f, 0.9f);
                _line.endColor = _line.startColor;
            }
            if (!_ring.activeSelf)
            {
                _ring.SetActive(true);
            }
            _shownFor = hive;
            _shownRange = range;
            Vector3 centre = hive.transform.position;
            _line.positionCount = Points;
            for (int i = 0; i < Points; i++)
            {
                float angle = i * Mathf.PI * 2f / Points;
                Vector3 at = centre + new Vector3(Mathf.Cos(angle) * range, 0f, Mathf.Sin(angle) * range);
                // The ring follows the ground, a little above it.
                at.y = (ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(at) : centre.y) + 0.1f;
                _line.SetPosition(i, at);
            }
        }

        // Put away, not destroyed: the ring comes back for the next hive, and a hidden ring is found by no name search.
        private static void Hide()
        {
            if (_ring != null && _ring.activeSelf)
            {
                _ring.SetActive(false);
            }
            _shownFor = null;
            _shownRange = -1f;
        }
    }
}
