// Content/TooltipRoom.cs
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CysaRa.Content
{
    /// <summary>
    /// Shrinks a tooltip too tall to read in full, and lets the clicks through
    /// it.
    /// </summary>
    [HarmonyPatch]
    internal static class TooltipRoom
    {
        /// <summary>
        /// The tooltip may fill at most 96% of the screen's height and is never shrunk below 55%. A
        /// box 2000 units tall on a 1080 screen wants 1036.8 / 2000 ≈ 0.52, so 0.55 is used.
        /// </summary>
        private const float Room = 0.96f;
        private const float Smallest = 0.55f;

        private static readonly AccessTools.FieldRef<UITooltip> Current =
            SafeAccess.StaticFieldRef<UITooltip>(typeof(UITooltip), "m_current");
        private static readonly AccessTools.FieldRef<GameObject> Shown =
            SafeAccess.StaticFieldRef<GameObject>(typeof(UITooltip), "m_tooltip");

        private static readonly Vector3[] Corners = new Vector3[4];

        private static GameObject _seeThrough;
        private static int _seenParts;

        /// <summary>
        /// Scales the shown tooltip down until it fits the screen's height,
        /// and pulls it back onto the screen when it was shrunk or is cut off.
        /// </summary>
        /// <param name="__instance">The tooltip being drawn.</param>
        [HarmonyPostfix, HarmonyPatch(typeof(UITooltip), "LateUpdate")]
        private static void Fit(UITooltip __instance)
        {
            // Every tooltip runs LateUpdate, but only the one currently shown is fitted.
            if (Current == null || Shown == null
                || Current.Invoke() != __instance)
            {
                return;
            }
            GameObject tip = Shown.Invoke();
            if (tip == null || !tip.activeSelf || tip.transform.childCount == 0)
            {
                return;
            }
            // This runs before the child check, so a tooltip whose box is not a RectTransform
            // still passes clicks through.
            SeeThrough(tip);
            if (!(tip.transform.GetChild(0) is RectTransform box))
            {
                return;
            }
            Transform scaled = tip.transform;
            // The parent canvas's scale turns the box's own height into screen pixels, so it can
            // be compared with Screen.height.
            float unitScale = scaled.parent != null
                ? scaled.parent.lossyScale.y : 1f;
            float tall = box.rect.height * box.localScale.y * unitScale;
            float have = Screen.height * Room;
            float want = tall > have && tall > 0f
                ? Mathf.Max(Smallest, have / tall) : 1f;
            // The scale is written only when it has really changed, so the transform is not
            // dirtied every frame.
            if (Mathf.Abs(scaled.localScale.y - want) > 0.001f)
            {
                scaled.localScale = new Vector3(want, want, 1f);
            }
            // A shrunk one, or one still cut off, is pulled back onto the
            // screen.
            if (want < 1f || Off(box))
            {
                Utils.ClampUIToScreen(box);
            }
        }

        /// <summary>From the start, so the very first frame a tooltip is shown
        /// it is not still taking clicks where it sits, before Fit's
        /// first pass has seen it.</summary>
        [HarmonyPostfix, HarmonyPatch(typeof(UITooltip), "OnHoverStart")]
        private static void SeeThroughFromTheStart()
        {
            GameObject tip = Shown != null ? Shown.Invoke() : null;
            if (tip != null)
            {
                SeeThrough(tip);
            }
        }

        /// <summary>A tooltip never takes the clicks meant for what is under
        /// it. Done again whenever the tooltip or the number of its parts
        /// changes.</summary>
        private static void SeeThrough(GameObject tip)
        {
            // hierarchyCount changes when parts are added, so a rebuilt tooltip is done again even
            // when it is the same object.
            int parts = tip.transform.hierarchyCount;
            if (_seeThrough == tip && _seenParts == parts)
            {
                return;
            }
            _seeThrough = tip;
            _seenParts = parts;
            CanvasGroup group = tip.GetComponent<CanvasGroup>();
            if (group == null)
            {
                group = tip.AddComponent<CanvasGroup>();
            }
            group.blocksRaycasts = false;
            group.interactable = false;
            // And the parts it is built from: a Graphic (the Image, the Text, or
            // the RawImage) with raycastTarget on still takes the click among
            // them, which the group above does not switch off.
            foreach (Graphic graphic in tip.GetComponentsInChildren<Graphic>(true))
            {
                graphic.raycastTarget = false;
            }
        }

        private static bool Off(RectTransform box)
        {
            box.GetWorldCorners(Corners);
            // Corner 0 is the bottom left and corner 2 the top right, in screen pixels for an
            // overlay canvas.
            return Corners[0].y < 0f || Corners[2].y > Screen.height
                || Corners[0].x < 0f || Corners[2].x > Screen.width;
        }
    }
}
