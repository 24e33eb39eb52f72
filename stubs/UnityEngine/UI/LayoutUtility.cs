// The engine's plain stand-in: UI layout helpers: the preferred size of an element from its layout element, its texts and its layout group's children.
using System.Linq;
using TMPro;

namespace UnityEngine.UI
{
    public static class LayoutUtility
    {
        /// <summary>
        /// Unity asks every layout element component by priority, but this stub reads only the
        /// first enabled LayoutElement, a Text, a TMP_Text and a horizontal or vertical group; a
        /// grid group adds nothing.
        /// </summary>
        public static float GetPreferredHeight(RectTransform rect)
        {
            if (rect == null)
            {
                return 0f;
            }
            float height = 0f;
            LayoutElement element = rect.GetComponents<LayoutElement>().FirstOrDefault(one => one.enabled && !one.ignoreLayout);
            if (element != null && element.minHeight > height)
            {
                height = element.minHeight;
            }
            Text text = rect.GetComponent<Text>();
            if (text != null && text.enabled)
            {
                height = Mathf.Max(height, text.preferredHeight);
            }
            TMP_Text tmpText = rect.GetComponent<TMP_Text>();
            if (tmpText != null && tmpText.enabled)
            {
                height = Mathf.Max(height, tmpText.preferredHeight);
            }
            HorizontalOrVerticalLayoutGroup group = rect.GetComponent<HorizontalOrVerticalLayoutGroup>();
            if (group != null && group.enabled)
            {
                float children = 0f;
                int count = 0;
                foreach (Transform child in rect)
                {
                    if (child is RectTransform childRect && child.gameObject.activeSelf)
                    {
                        float childHeight = GetPreferredHeight(childRect);
                        children = group is VerticalLayoutGroup ? children + childHeight : Mathf.Max(children, childHeight);
                        count++;
                    }
                }
                if (group is VerticalLayoutGroup && count > 1)
                {
                    children += group.spacing * (count - 1);
                }
                height = Mathf.Max(height, children + group.padding.vertical);
            }
            if (element != null && element.preferredHeight >= 0f)
            {
                height = Mathf.Max(height, element.preferredHeight);
            }
            return height;
        }
    }
}
