using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Odin laying his second bolt: a round mark set flat on the ground where it strikes, with a ring of runes about
    /// it, which fades out near the end of its time and then goes.
    /// </summary>
    internal sealed class OdinScorch : MonoBehaviour
    {
        // How long the mark stays where the bolt landed before it goes.
        const float Stay = 28f;

        // Set when it is made rather than in Awake, so the age counts from the strike.
        float _born;

        /// <summary>
        /// Every material made for the mark is kept here so Update can fade it and OnDestroy can
        /// free it; they are created with new Material, so nothing else frees them.
        /// </summary>
        readonly List<Material> _mats = new List<Material>();

        /// <summary>Set this where Odin strikes.</summary>
        internal static void Lay(Vector3 at)
        {
            // Nothing to draw where there is no screen, and no ground to find where there is no zone.
            if (BossFx.NoScreen() || ZoneSystem.instance == null)
            {
                return;
            }
            OdinScorch go = new GameObject("MP_OdinScorch") { transform = { position = at } }.AddComponent<OdinScorch>();
            go._born = Time.time;

            Mesh quad = LanternLooks.Primitive(PrimitiveType.Quad);

            // The burn itself, a dark colour kept opaque.
            Material ashes = new Material(LanternLooks.Lit(LanternLooks.Soft(), new Color(0.04f, 0.03f, 0.02f, 1f), 0.9f));
            go._mats.Add(ashes);
            go.Flat(quad, ashes, at, 9f);

            // The runes around it, laid flat with the mark.
            Color glow = new Color(1f, 0.45f, 0.15f, 1f);
            // Twelve runes at 30 degrees apart close the full circle, each 3.3 out from the centre
            // and turned to face along its own angle.
            for (int i = 0; i < 12; i++)
            {
                float a = i * 30f * Mathf.Deg2Rad;
                Vector3 spot = at + new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * 3.3f;
                Material lit = new Material(LanternLooks.Lit(LanternLooks.Glyph(i), glow, 0.75f));
                go._mats.Add(lit);
                go.Flat(quad, lit, spot, 0.9f, a * Mathf.Rad2Deg);
            }
        }

        void Flat(Mesh quad, Material mat, Vector3 spot, float size, float turn = 0f)
        {
            // On the ground where it can be found, with a small lift so the surface does not cut through it.
            if (ZoneSystem.instance.GetSolidHeight(spot, out float h))
            {
                // Where no solid height is found, the spot keeps the height it was given.
                spot.y = h + 0.05f;
            }
            GameObject part = LanternLooks.Part(transform, quad, mat, Vector3.zero, Quaternion.Euler(90f, turn, 0f), Vector3.one * size);
            // Placed after the part is built.
            part.transform.position = spot;
        }

        void Update()
        {
            float age = Time.time - _born;
            // Holds for most of the time and fades over the last eight seconds.
            float left = Mathf.Clamp01((Stay - age) / 8f);
            foreach (Material m in _mats)
            {
                if (m.HasProperty("_TintColor"))
                {
                    Color tint = m.GetColor("_TintColor");
                    // Min keeps an alpha already lower than the fade, so a tint never grows
                    // brighter; tint alpha is capped at half.
                    tint.a = Mathf.Min(tint.a, 0.5f * left);
                    m.SetColor("_TintColor", tint);
                }
                else if (m.HasProperty("_Color"))
                {
                    Color colour = m.GetColor("_Color");
                    colour.a = Mathf.Min(colour.a, left);
                    m.SetColor("_Color", colour);
                }
            }
            // The fade reaches zero at the same moment, so the mark is already invisible when it
            // goes.
            if (age >= Stay)
            {
                Destroy(gameObject);
            }
        }

        void OnDestroy()
        {
            foreach (Material m in _mats)
            {
                // Materials may already be gone when the scene unloads, so each is checked before
                // it is destroyed.
                if (m != null)
                {
                    Destroy(m);
                }
            }
        }
    }
}
