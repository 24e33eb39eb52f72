/*
 * Turns a skinned mesh into a Unity Cloth whose per-point swing comes from the first component of
 * the mesh's UV1 channel. Drape reads the mesh vertices and UV1, keys each vertex by its rounded
 * position, adds a Cloth with fixed settings, then gives each cloth point the value found under
 * its own key, or the value of the nearest mesh vertex when no key matches. Exceptions are logged
 * as warnings rather than thrown.
 */
using UnityEngine;

namespace CysaRa.Content
{
    /// Draping the waterweed from its own map.
    ///
    /// The first component of UV1 carries how far each point travels when it
    /// swings, which is why the roots do not budge. That is an authored fact
    /// in the file and this work only reads it.
    ///
    /// The coefficients are copied over by position, and a point whose
    /// position matches nothing takes the swing of the nearest point instead.
    internal static class VordrCloth
    {
        static bool _said;

        /// <summary>
        /// Each coordinate is rounded to steps of 1/200, so positions that round to the same step
        /// share a key. For example, x = 0.0123 becomes round(2.46) = 2. The three products are
        /// XORed together, so distinct positions can still share a key and then share a value.
        /// </summary>
        static long Key(Vector3 p)
        {
            long x = Mathf.RoundToInt(p.x * 200f);
            long y = Mathf.RoundToInt(p.y * 200f);
            long z = Mathf.RoundToInt(p.z * 200f);

            return (x * 73856093L) ^ (y * 19349663L) ^ (z * 83492791L);
        }

        internal static void Drape(GameObject holder)
        {
            // Skipping any holder that already has a Cloth makes repeated calls do nothing.
            if (holder == null || holder.GetComponent<Cloth>() != null) { return; }

            try
            {
                SkinnedMeshRenderer smr = holder.GetComponent<SkinnedMeshRenderer>();
                Mesh mesh = smr != null ? smr.sharedMesh : null;
                if (mesh == null) { return; }

                Vector3[] shared = mesh.vertices;
                var loose2 = new System.Collections.Generic.List<Vector2>();
                mesh.GetUVs(1, loose2);

                // UV1 needs exactly one entry per vertex. Otherwise no Cloth is added.
                if (loose2.Count != shared.Length)
                {
                    Plugin.Log.LogWarning("Vordr's waterweed carries no swing map, so it hangs stiff. Nothing else is affected.");
                    return;
                }

                var byPosition = new System.Collections.Generic.Dictionary<long, float>();

                for (int i = 0; i < shared.Length; i++)
                {
                    long key = Key(shared[i]);

                    // Split vertices at one position keep the largest value, so a seam with 0 and
                    // 0.3 swings by 0.3.
                    if (!byPosition.TryGetValue(key, out float best) || loose2[i].x > best)
                    {
                        byPosition[key] = loose2[i].x;
                    }
                }

                var c = holder.AddComponent<Cloth>();
                c.stretchingStiffness = 0.90f;
                c.bendingStiffness    = 0.2f;
                c.damping             = 0.3f;
                c.friction            = 0.5f;
                c.useGravity          = true;
                c.worldVelocityScale  = 0.5f;
                c.worldAccelerationScale = 0.6f;

                // Cloth points are matched to the table by position, not by index.
                Vector3[] ws          = c.vertices;
                ClothSkinningCoefficient[] co = c.coefficients;
                int moved = 0, guessed = 0;

                for (int i = 0; i < co.Length && i < ws.Length; i++)
                {
                    if (!byPosition.TryGetValue(Key(ws[i]), out float share))
                    {
                        share = Nearest(ws[i], shared, loose2);
                        guessed++;
                    }

                    // Negative values are clamped to 0, which holds that point in place.
                    co[i].maxDistance              = Mathf.Max(0f, share);
                    co[i].collisionSphereDistance  = 0f;

                    // This threshold only feeds the count in the log.
                    if (share > 0.02f) { moved++; }
                }

                // The edited array is assigned back to the Cloth.
                c.coefficients = co;

                // _said is static, so only the first successful drape is logged.
                if (!_said)
                {
                    _said = true;

                    Plugin.Log.LogInfo(
                        "Vordr's waterweed hangs as cloth: " + moved + " of " + co.Length +
                        " points swing, the rest are held where they grow" +
                        (guessed > 0 ? ", " + guessed + " matched by nearest point" : "") + ".");
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Vordr's waterweed could not be made to hang, so it stays stiff. Nothing else is affected. " + e.Message);
            }
        }

        /// <summary>
        /// Linear scan where ties keep the earlier vertex. If the array is empty, it returns 0.
        /// </summary>
        static float Nearest(Vector3 p, Vector3[] at, System.Collections.Generic.List<Vector2> loose)
        {
            float best = float.MaxValue, share = 0f;

            for (int i = 0; i < at.Length; i++)
            {
                float d = (at[i] - p).sqrMagnitude;

                if (d < best) { best = d; share = loose[i].x; }
            }

            return share;
        }
    }
}
