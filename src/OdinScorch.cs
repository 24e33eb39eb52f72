/*
 * Stamps a temporary scorch on the ground: a dark 9-unit card at the point, ringed by twelve
 * glowing rune cards, each dropped onto the solid ground beneath it. The spawned object owns the
 * materials it creates, fades them over its final eight seconds, and destroys itself and them
 * after 28 seconds.
 */
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The Stormwake: the ground is scorched with a mark and twelve storm runes,
    /// and they fade out on their own after a moment.
    /// </summary>
    internal sealed class OdinScorch : MonoBehaviour
    {
        private readonly System.Collections.Generic.List<Material> _mats = new System.Collections.Generic.List<Material>();
        private const float Stay = 28f;
        private float _born;

        internal static void Lay(Vector3 at)
        {
            // Nothing is laid when BossFx.NoScreen() is true or no ZoneSystem exists, since Flat
            // needs it for ground height.
            if (BossFx.NoScreen() || ZoneSystem.instance == null) return;
            OdinScorch scorch = new GameObject("MP_OdinScorch") { transform = { position = at } }.AddComponent<OdinScorch>();
            scorch._born = Time.time;

            Mesh quad = LanternLooks.Primitive(PrimitiveType.Quad);
            Material mark = new Material(LanternLooks.Lit(LanternLooks.Soft(), new Color(0.04f, 0.03f, 0.02f, 1f), 0.9f));
            scorch._mats.Add(mark);
            scorch.Flat(quad, mark, at, 9f);

            Color burn = new Color(1f, 0.45f, 0.15f, 1f);
            for (int i = 0; i < 12; i++)
            {
                // Runes sit every 30 degrees on a 3.3 radius, each card turned to its own bearing.
                float angle = i * 30f * Mathf.Deg2Rad;
                Vector3 spot = at + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * 3.3f;
                Material rune = new Material(LanternLooks.Lit(LanternLooks.Glyph(i), burn, 0.75f));
                scorch._mats.Add(rune);
                scorch.Flat(quad, rune, spot, 0.9f, angle * Mathf.Rad2Deg);
            }
        }

        /// <summary>Lay one card flat on the ground, flush with whatever is under it.</summary>
        private void Flat(Mesh quad, Material mat, Vector3 spot, float size, float turn = 0f)
        {
            // The card sits 0.05 above the solid height found there; if none is found the given
            // height is kept.
            if (ZoneSystem.instance.GetSolidHeight(spot, out float y)) spot.y = y + 0.05f;
            GameObject part = LanternLooks.Part(transform, quad, mat, Vector3.zero, Quaternion.Euler(90f, turn, 0f), Vector3.one * size);
            part.transform.position = spot;
        }

        /// <summary>Hold, then melt away over the last eight seconds.</summary>
        private void Update()
        {
            float age = Time.time - _born;
            // gone stays 1 until age 20, then falls linearly: 0.5 at age 24 and 0 at 28.
            float gone = Mathf.Clamp01((Stay - age) / 8f);
            foreach (Material m in _mats)
            {
                // Min lets alpha only ever fall; _TintColor alpha is capped at half the fade
                // value.
                if (m.HasProperty("_TintColor")) { Color c = m.GetColor("_TintColor"); c.a = Mathf.Min(c.a, 0.5f * gone); m.SetColor("_TintColor", c); }
                else if (m.HasProperty("_Color")) { Color c = m.GetColor("_Color"); c.a = Mathf.Min(c.a, gone); m.SetColor("_Color", c); }
            }
            if (age >= Stay) Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // The materials made in Lay are destroyed together with the object.
            foreach (Material m in _mats) if (m != null) Destroy(m);
        }
    }
}
