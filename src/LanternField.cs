// The plug-in's own LanternField, written from its users: a ring power's glowing circle laid on the ground.
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// A field of a ring's colour laid on the ground for a while: a flat glowing disc of the given
    /// radius, see-through by alpha, lit from above by a lamp of the given glow, gone after its
    /// time. Only a look on this screen; what the power does is the caller's.
    /// </summary>
    internal static class LanternField
    {
        internal static void Lay(Vector3 at, Color tone, float radius, float glow, float lasts, float alpha)
        {
            if (BossFx.NoScreen() || radius <= 0f || lasts <= 0f) return;
            var field = new GameObject("LanternField");
            field.transform.position = at + Vector3.up * 0.03f;
            LanternLooks.Part(field.transform, LanternLooks.Primitive(PrimitiveType.Cylinder), LanternLooks.Glow(tone, Mathf.Clamp01(alpha)),
                Vector3.zero, Quaternion.identity, new Vector3(radius * 2f, 0.01f, radius * 2f));
            LanternLooks.Lamp(field.transform, Vector3.up * 0.8f, tone, radius * 2f, glow);
            Object.Destroy(field, lasts);
        }
    }
}
