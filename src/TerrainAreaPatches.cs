// The terrain area: a hoe or cultivator stroke the local player places is worked over the whole area AreaSize picks (width across, length along the way they face), a few spots a frame, each spot paid in stamina and durability like a stroke of its own.
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// StartArea builds one Job after a successful placement by the local player. WorkArea, run
    /// after each Player.Update, spends that Job a few spots a frame until every spot is done or
    /// Stop ends it early.
    /// </summary>
    [HarmonyPatch]
    internal static class TerrainAreaPatches
    {
        /// <summary>
        /// Caps the strokes placed per frame. Skipped spots and the centre don't count toward it,
        /// so Next may move further in one frame.
        /// </summary>
        private const int SpotsPerFrame = 2;

        /// <summary>One area being worked: spots in rows of Length along, Width rows across, centred on Origin.</summary>
        private sealed class Job
        {
            internal Piece Piece;
            internal ItemDrop.ItemData Tool;
            internal Quaternion Turn;
            internal Vector3 Origin;
            internal Vector3 Along;
            internal Vector3 Across;
            internal int Length;
            internal int Width;
            /// <summary>
            /// Total is Width times Length. Next is the next spot index, laid out in rows of
            /// Length. Worked counts placed strokes, including the centre.
            /// </summary>
            internal int Total;
            internal int Next;
            internal int Worked;
            /// <summary>Why the job stopped before the end; null while it has not.</summary>
            internal string Stopped;
            /// <summary>Spots left out, by why.</summary>
            internal readonly Dictionary<string, int> Skipped = new Dictionary<string, int>();
        }

        /// <summary>
        /// Only one job runs at a time: StartArea returns while _job is set, so placements made
        /// during a job start no second one.
        /// </summary>
        private static Job _job;

        /// <summary>Whether a terrain piece's stroke levels the ground: outright, or by smoothing it down.</summary>
        internal static bool Levels(TerrainOp.Settings settings)
        {
            // Smoothing counts as levelling only when the stroke does not also raise.
            return settings != null && (settings.m_level || (settings.m_smooth && !settings.m_raise));
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
        private static void StartArea(Player __instance, Piece piece, bool __result)
        {
            if (!__result || __instance != Player.m_localPlayer || piece == null || _job != null) return;
            TerrainOp op = piece.GetComponent<TerrainOp>();
            if (op == null || !AreaSize.Allowed(AreaSize.Kind.Terrain)) return;
            int width = AreaSize.Width(AreaSize.Kind.Terrain);
            int length = AreaSize.Length(AreaSize.Kind.Terrain);
            // An area of one spot is just the game's own stroke, so no job is needed.
            if (width * length <= 1) return;
            GameObject ghost = __instance.m_placementGhost;
            Vector3 origin = ghost != null ? ghost.transform.position : __instance.transform.position;
            Quaternion turn = ghost != null ? ghost.transform.rotation : Quaternion.identity;
            // One stroke's width apart, so the strokes meet without gaps.
            float step = Mathf.Max(0.5f, op.m_settings.GetRadius() * HoeSize.Ratio(piece) * 2f);
            Vector3 forward = __instance.transform.forward;
            forward.y = 0f;
            // Looking straight up or down flattens the facing to near zero, so world forward is
            // used instead.
            if (forward.sqrMagnitude < 0.001f) forward = Vector3.forward;
            forward.Normalize();
            // Cross(up, forward) points to the player's right.
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            _job = new Job
            {
                Piece = piece,
                Tool = __instance.GetRightItem(),
                Turn = turn,
                Origin = origin,
                Along = forward * step,
                Across = right * step,
                Length = length,
                Width = width,
                Total = width * length,
                // The game placed the centre itself.
                Worked = 1,
            };
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "Update")]
        private static void WorkArea(Player __instance)
        {
            Job job = _job;
            if (job == null || __instance != Player.m_localPlayer) return;
            if (__instance.IsDead() || job.Piece == null)
            {
                Stop(job, "the player or the piece is gone");
                return;
            }
            int midA = AreaSize.Centre(job.Length), midC = AreaSize.Centre(job.Width);
            // This is the index the game already placed, so the loop skips it without counting it.
            int centre = midC * job.Length + midA;
            for (int done = 0; done < SpotsPerFrame && job.Next < job.Total; job.Next++)
            {
                int i = job.Next;
                if (i == centre) continue;
                // i % Length gives the step along and i / Length the row across, both measured
                // from the centre. With midA and midC of 1 and Length 3, i = 5 lands at Origin +
                // Along.
                Vector3 at = job.Origin + job.Along * (i % job.Length - midA) + job.Across * (i / job.Length - midC);
                // Each spot snaps to the ground height; without a ZoneSystem it keeps the origin's
                // height.
                at.y = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(at) : at.y;
                if (Location.IsInsideNoBuildLocation(at))
                {
                    Skip(job, "in a no build place");
                    continue;
                }
                if (!PrivateArea.CheckAccess(at, 0f, false, false))
                {
                    Skip(job, "inside another's ward");
                    continue;
                }
                float stamina = job.Tool != null && job.Tool.m_shared != null ? job.Tool.m_shared.m_attack.m_attackStamina : 0f;
                // Stamina and durability are checked before every spot. Running out stops the
                // whole job, where a blocked spot is only skipped.
                if (stamina > 0f && !__instance.HaveStamina(stamina))
                {
                    Stop(job, "out of stamina");
                    return;
                }
                if (job.Tool != null && job.Tool.m_shared != null && job.Tool.m_shared.m_useDurability && job.Tool.m_durability <= 0f)
                {
                    Stop(job, "the tool is broken");
                    return;
                }
                // Each spot gets a new instance of the placed piece, turned like the ghost.
                Object.Instantiate(job.Piece.gameObject, at, job.Turn);
                if (stamina > 0f) __instance.UseStamina(stamina);
                if (job.Tool != null && job.Tool.m_shared != null && job.Tool.m_shared.m_useDurability)
                    job.Tool.m_durability = Mathf.Max(0f, job.Tool.m_durability - job.Tool.m_shared.m_useDurabilityDrain);
                job.Worked++;
                done++;
            }
            // Finishing the last index clears the job; Stop clears it early.
            if (job.Next >= job.Total) _job = null;
        }

        private static void Skip(Job job, string why)
        {
            // A reason not seen before starts from a count of 0.
            job.Skipped.TryGetValue(why, out int count);
            job.Skipped[why] = count + 1;
        }

        private static void Stop(Job job, string why)
        {
            job.Stopped = why;
            _job = null;
            // The reason shown is the fixed English string passed to Stop.
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, Loc.T("terrainarea_stopped", why));
        }
    }
}
