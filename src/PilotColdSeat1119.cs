/*
 * Checks that the Cold High Seat location levels sloped ground, so its seat rests on the ground
 * rather than inside it or above it. It searches around the player for ground that climbs along
 * the seat's offset, then spawns a copy of the location prefab there, turned to face up the slope.
 * After the terrain has had time to change, it compares the ground height at the seat and the seat
 * renderer's bounds against fixed margins. The copy is destroyed at the end, and the ground height
 * left afterwards is only recorded, not checked.
 */
using System;
using System.Collections;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The Cold High Seat levels its ground: placed on a slope, the seat must sit on the ground,
    /// neither inside it nor floating above it.
    /// </summary>
    internal static class PilotColdSeat1119
    {
        const string S = "coldseat1119";

        internal static void Register()
        {
            TestPilot.Suites[S] = Suite;
        }

        /// <summary>
        /// Used both at each candidate spot and at the point 9.6 ahead of it, where the seat
        /// stands.
        /// </summary>
        static float Ground(Vector3 at) => ZoneSystem.instance.GetGroundHeight(at);

        static IEnumerator Suite(TestPilot t)
        {
            yield return t.Run(S, "the Cold High Seat levels its ground, so the seat sits on a slope instead of inside it", Slope, 90f);
        }

        static IEnumerator Slope(TestPilot.Check c)
        {
            var location = Jotunn.Managers.ZoneManager.Instance.GetCustomLocation("MP_HraevengrAltar");
            var prefab = location?.Prefab;
            if (!c.Expect(prefab != null, "no Cold High Seat location")) yield break;

            // The leveller the Cold High Seat carries.
            TerrainModifier leveller = null;
            foreach (var modifier in prefab.GetComponentsInChildren<TerrainModifier>(true))
                if (modifier.gameObject.name == "MP_HighSeatGround") leveller = modifier;
            c.Put("leveller", leveller != null ? $"level {leveller.m_level}, radius {leveller.m_levelRadius}" : "none");
            // A missing or non-levelling modifier is recorded as a failure, but the test goes on.
            c.Expect(leveller != null && leveller.m_level, "the location has no leveller");

            // Find ground with a real slope under the seat's footprint, in rings around the player.
            var spot = PilotKit.Me.transform.position;
            Vector3 best = Vector3.zero;
            var bestRotation = Quaternion.identity;
            float bestRise = 0f;
            // The rings run from 30 to 150 in steps of 10, with 16 points 22.5 degrees apart on
            // each ring and 8 headings 45 degrees apart at each point. The search stops after the
            // first ring whose best rise reaches 2, though a rise of 1 is enough to go on.
            for (int ring = 30; ring <= 150 && bestRise < 2f; ring += 10)
            {
                for (int step = 0; step < 16; step++)
                {
                    float angle = step * Mathf.PI / 8f;
                    var at = spot + new Vector3(Mathf.Cos(angle) * ring, 0f, Mathf.Sin(angle) * ring);
                    float grounded = Ground(at);
                    at.y = grounded;
                    if (at.y < 31f) continue;
                    // The seat at a few orientations: how far up its footprint the ground climbs.
                    for (int q = 0; q < 8; q++)
                    {
                        var rotation = Quaternion.Euler(0f, q * 45f, 0f);
                        // For example, ground at 40 under the spot and 42.5 at 9.6 ahead gives a
                        // rise of 2.5, which becomes the best if it beats the earlier rises.
                        float rise = Ground(at + rotation * new Vector3(0f, 0f, 9.6f)) - at.y;
                        if (rise > bestRise) { bestRise = rise; best = at; bestRotation = rotation; }
                    }
                }
            }
            c.Put("slope_rise_at_seat", bestRise.ToString("0.00"));
            // Unlike the leveller check, finding no slope ends the test.
            if (!c.Expect(bestRise >= 1f, "found no slope near the test spot")) yield break;
            var seatSpot = best + bestRotation * new Vector3(0f, 0f, 9.6f);
            float groundBefore = Ground(seatSpot);

            var copy = UnityEngine.Object.Instantiate(prefab, best, bestRotation);
            copy.SetActive(true);
            // The wait gives the leveller time to reshape the terrain before heights are read
            // again.
            yield return new WaitForSeconds(3f);

            var seatPart = copy.transform.Find("HighSeat");
            var seatRenderer = seatPart != null ? seatPart.GetComponent<Renderer>() : null;
            float groundAfter = Ground(seatSpot);
            c.Put("ground_at_seat_before", (groundBefore - best.y).ToString("0.00"));
            c.Put("ground_at_seat_after", (groundAfter - best.y).ToString("0.00"));
            if (seatRenderer != null)
            {
                var bounds = seatRenderer.bounds;
                c.Put("seat_top_above_ground", (bounds.max.y - groundAfter).ToString("0.00"));
                c.Put("seat_bottom_vs_ground", (bounds.min.y - groundAfter).ToString("0.00"));
                // With ground at 40 and bounds from 39.8 to 41, the top is 1 above the ground and
                // the bottom is 0.2 below it, so both checks pass.
                c.Expect(bounds.max.y - groundAfter > 0.4f, "the seat is still in the ground");
                c.Expect(bounds.min.y - groundAfter < 0.4f, "the seat floats above the ground");
            }
            // The ground under the seat must end up close to the floor the location stands on.
            c.Expect(groundAfter - best.y < 0.5f, "the ground under the seat was not levelled");

            UnityEngine.Object.Destroy(copy);
            // The wait lets the terrain settle after removal before its height is recorded.
            yield return new WaitForSeconds(2f);
            c.Put("ground_at_seat_after_removing", (Ground(seatSpot) - best.y).ToString("0.00"));
        }
    }
}
