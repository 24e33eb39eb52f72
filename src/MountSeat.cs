using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    ///     Seating on saddled mounts: the seat height taken from the saddle look measured against the asksvin's own
    ///     saddle, a live seat that follows a grafted mount's back bones, the saddle look carried and tilted with the
    ///     mount's body, and listed parts of a mount hidden while the local player rides it.
    /// </summary>
    [HarmonyPatch]
    internal static class MountSeat
    {
        private const string Model = "Asksvin";
        private const float Fallback = 0.8f;
        private const float SeatPace = 10f;
        /// <summary>
        /// Starts at the fallback, so it is used wherever the asksvin saddle cannot be measured.
        /// </summary>
        private static float _ratio = Fallback;
        private static bool _sought;
        private static Rideable _hiddenOn;

        /// <summary>
        ///     Height to seat a rider at on a mount: the same fraction of the saddle look's height that the asksvin's
        ///     rider sits at on its own saddle, never below the kind's own seat above the anchor.
        /// </summary>
        internal static float Height(MountKind kind, Vector3 anchor)
        {
            float seat = anchor.y + kind.Seat;
            if (kind.Look == null)
            {
                return seat;
            }

            Measure(kind);
            // A look with no height cannot place a seat by fraction, so the kind's fixed seat is
            // used.
            if (kind.LookHigh <= kind.LookLow + 0.01f)
            {
                return seat;
            }

            float under = anchor.y + kind.Base + kind.LookLow * kind.Scale;
            float top = anchor.y + kind.Base + kind.LookHigh * kind.Scale;
            // Unclamped, as the ratio can go up to 1.2 and put the seat above the look's top.
            float high = Mathf.LerpUnclamped(under, top, Ratio());
            // The computed height can raise the rider but never set them below the kind's own
            // seat.
            return Mathf.Max(seat, high);
        }

        /// <summary>
        ///     Where the saddle look lies against the seat: down by the seated fraction of its height (or the kind's
        ///     seat above its base when the look cannot be measured), and a little forward.
        /// </summary>
        internal static Vector3 Under(MountKind kind)
        {
            Measure(kind);
            float drop = kind.LookHigh > kind.LookLow + 0.01f
                ? Mathf.LerpUnclamped(kind.LookLow, kind.LookHigh, Ratio()) * kind.Scale
                : kind.Seat - kind.Base;
            return new Vector3(0f, -drop, 0.09f * kind.Scale);
        }

        private static void Measure(MountKind kind)
        {
            // Fitted is set even when measuring fails, so a look that cannot be measured is tried
            // once and the fixed seat used from then on.
            if (kind.Fitted || kind.Look == null)
            {
                return;
            }

            kind.Fitted = true;
            if (Span(kind.Look.transform, out float low, out float high))
            {
                kind.LookLow = low;
                kind.LookHigh = high;
            }
        }

        /// <summary>
        ///     The fraction of the asksvin saddle's height its attach point sits at, measured once and clamped, or the
        ///     fallback when that saddle cannot be measured.
        /// </summary>
        private static float Ratio()
        {
            if (_sought)
            {
                return _ratio;
            }

            // Set first, so a missing asksvin is looked for once and the fallback kept.
            _sought = true;
            GameObject model = PrefabManager.Instance.GetPrefab(Model);
            Tameable model0 = model ? model.GetComponent<Tameable>() : null;
            Sadle saddle = model0 ? model0.m_saddle : null;
            if (saddle == null || saddle.m_attachPoint == null ||
                !Span(saddle.transform, out float bottom, out float top) || top <= bottom + 0.01f)
            {
                Plugin.Log.LogInfo("Saddle seat: the asksvin saddle could not be measured, " +
                    "so riders sit at " + Fallback.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) +
                    " of the saddle's height.");
                return _ratio;
            }

            float seat = saddle.transform.InverseTransformPoint(saddle.m_attachPoint.position).y;
            // Held to 0.4 to 1.2 so an odd attach point cannot sink a rider into the saddle or
            // lift them well above it; an attach point at 0.9 m on a saddle from 0 to 1 m gives
            // 0.9.
            _ratio = Mathf.Clamp((seat - bottom) / (top - bottom), 0.4f, 1.2f);
            Plugin.Log.LogInfo("Saddle seat: riders sit at " +
                _ratio.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) +
                " of the saddle's height, as on the asksvin.");
            return _ratio;
        }

        /// <summary>The vertical extent of everything the model draws under its own root, in its own space.</summary>
        private static bool Span(Transform root, out float low, out float high)
        {
            bool one = Box(root, out Bounds box);
            low = box.min.y;
            high = box.max.y;
            // The box may hold a single flat mesh, so a zero height counts as no measure.
            return one && high > low;
        }

        /// <summary>
        ///     The box around everything drawn under a root, in that root's space, from each mesh's bounds through
        ///     its renderer's transform. skip, when given, is a branch left out of the box. False when nothing drawn
        ///     was there to measure.
        /// </summary>
        internal static bool Box(Transform root, out Bounds box, Transform skip = null)
        {
            box = default;
            bool found = false;
            Matrix4x4 local = root.worldToLocalMatrix;
            // Includes inactive renderers, so a look that is hidden at the time is still measured.
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (skip != null && renderer.transform.IsChildOf(skip))
                {
                    continue;
                }

                Mesh mesh = null;
                if (renderer is SkinnedMeshRenderer skin)
                {
                    mesh = skin.sharedMesh;
                }
                else if (renderer is MeshRenderer)
                {
                    MeshFilter filter = renderer.GetComponent<MeshFilter>();
                    mesh = filter != null ? filter.sharedMesh : null;
                }

                if (mesh == null)
                {
                    continue;
                }

                // Maps mesh space into the root's space, so the box ignores where the root stands
                // in the world.
                Matrix4x4 drawn = local * renderer.transform.localToWorldMatrix;
                Bounds bounds = mesh.bounds;
                // All eight corners are taken because a rotated renderer can make any of them the
                // extreme one.
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 point = bounds.center + Vector3.Scale(bounds.extents, new Vector3(
                        (corner & 1) == 0 ? -1f : 1f,
                        (corner & 2) == 0 ? -1f : 1f,
                        (corner & 4) == 0 ? -1f : 1f));
                    Vector3 local0 = drawn.MultiplyPoint3x4(point);
                    if (!found)
                    {
                        box = new Bounds(local0, Vector3.zero);
                        found = true;
                    }
                    else
                    {
                        box.Encapsulate(local0);
                    }
                }
            }

            // A box with next to no size counts as nothing found.
            return found && box.size.sqrMagnitude > 1e-4f;
        }

        /// <summary>
        ///     A tuning margin added to a mount's seat height, in metres, read from the player's config every
        ///     frame (so there is no restart step while tuning) and clamped so a mis-set value cannot lift a
        ///     rider far above the mount. Zero leaves the computed seat alone.
        /// </summary>
        private static float Nudge()
        {
            if (Plugin.SaddleSeatHeight == null)
            {
                return 0f;
            }

            float value = Plugin.SaddleSeatHeight.Value;
            // NaN or infinity would pass through the clamp into the player's position, so it
            // counts as zero.
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                return 0f;
            }

            return Mathf.Clamp(value, -0.5f, 0.5f);
        }

        /// <summary>
        ///     Where a grafted mount's rider belongs, in the mount's own body space: the share of the way between the
        ///     two back points, lifted along the back's upward normal by the lift scaled to the creature's size, kept
        ///     on the middle line and held at least the head room behind the head bone.
        /// </summary>
        internal static Vector3 BackSeat(Vector3 low, Vector3 high, Vector3 head,
            float size, float share, float lift, float room)
        {
            Vector3 back = high - low;
            // Only the lengthwise slope of the back counts; a sideways tilt is dropped so the seat
            // stays on the middle line.
            back.x = 0f;
            Vector3 up = back.sqrMagnitude > 1e-4f ? back.normalized : Vector3.up;
            // Turns the back direction a quarter turn in the y-z plane to get its normal, flipped
            // if needed so it points up.
            Vector3 free = new Vector3(0f, up.z, -up.y);
            if (free.y < 0f)
            {
                free = -free;
            }

            Vector3 seat = Vector3.LerpUnclamped(low, high, share) + free * (lift * size);
            seat.x = 0f;

            // A seat that would reach within the head room of the head is pulled back; with room
            // 0.3 and size 2 it stays 0.6 behind the head.
            float mesh = head.z - room * size;
            if (seat.z > mesh)
            {
                seat.z = mesh;
            }

            return seat;
        }

        /// <summary>How big a grafted mount is against the body it was measured on.</summary>
        internal static float SizeOf(float span, float measured)
        {
            // A degenerate or unmeasured span counts as the measured size; otherwise it is held to
            // a quarter to eight times.
            if (span <= 1e-4f || measured <= 1e-4f || float.IsNaN(measured) || float.IsInfinity(measured))
            {
                return 1f;
            }

            return Mathf.Clamp(measured / span, 0.25f, 8f);
        }

        /// <summary>
        ///     Keeps the local rider's seat on a grafted mount's back while its bones animate, easing the seat toward
        ///     where the bones put it each frame. A saddle with its own lock places the rider itself.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "UpdateAttach")]
        private static void Follow(Player __instance)
        {
            // Only the local player's seat is moved here; other riders are placed by their own
            // clients.
            if (__instance != Player.m_localPlayer)
            {
                return;
            }

            Rideable rideable = __instance.IsAttached() && __instance.GetDoodadController() is Sadle
                ? Mounts.Riding(__instance)
                : null;
            // Runs before the lock and live-seat checks, so listed parts are shown again as soon
            // as the player gets off or changes mount.
            Hide(rideable);

            SaddleLock own = rideable != null && rideable.Saddle != null ? rideable.Saddle.GetComponent<SaddleLock>() : null;
            if (own != null && own.Ready)
            {
                own.Apply();
                return;
            }

            if (rideable == null || !rideable.Kind.LiveSeat || rideable.Body == null ||
                rideable.Saddle == null || rideable.Saddle.m_attachPoint == null)
            {
                return;
            }

            if (!Back(rideable, out Vector3 want))
            {
                return;
            }

            // On first follow the seat snaps to the bones, with no easing from a stale point.
            if (!rideable.SeatFollowing)
            {
                rideable.SeatFollowing = true;
                rideable.SeatAt = want;
            }
            else
            {
                // Easing that holds up across frame rates: at 60 fps about 15% of the gap is
                // closed each frame; a negative delta is treated as zero.
                rideable.SeatAt = Vector3.Lerp(rideable.SeatAt, want, 1f - Mathf.Exp(-SeatPace * Mathf.Max(0f, Time.deltaTime)));
            }

            Transform model = rideable.Body.transform;
            Transform attach = rideable.Saddle.m_attachPoint;
            attach.position = model.TransformPoint(rideable.SeatAt);
            // The attach point is placed each frame before the game seats the player from it,
            // which is why this runs as a prefix.
            attach.rotation = model.rotation;
        }

        /// <summary>
        ///     Where the back bones put the rider, in the body's own space, scaled by the creature's size against the
        ///     kind's. False until the bones are found.
        /// </summary>
        private static bool Back(Rideable rideable, out Vector3 want)
        {
            want = Vector3.zero;
            MountKind kind = rideable.Kind;
            Transform model = rideable.Body.transform;
            // Bones are looked up once per mount; if any is missing the live seat stays off for
            // that mount from then on.
            if (!rideable.BonesSought)
            {
                rideable.BonesSought = true;
                rideable.BackLow = Mounts.Find(model, kind.BackBone);
                rideable.BackHigh = Mounts.Find(model, kind.SeatBone);
                rideable.HeadBone = Mounts.Find(model, kind.HeadBone);
            }

            if (rideable.BackLow == null || rideable.BackHigh == null || rideable.HeadBone == null)
            {
                return false;
            }

            Vector3 low = model.InverseTransformPoint(rideable.BackLow.position);
            Vector3 high = model.InverseTransformPoint(rideable.BackHigh.position);
            Vector3 head = model.InverseTransformPoint(rideable.HeadBone.position);
            float size = SizeOf(kind.SpineSpan, (high - low).magnitude);
            want = BackSeat(low, high, head, size,
                kind.BackShare, kind.BackLift, kind.HeadRoom);
            return true;
        }

        /// <summary>
        ///     Moves each live-seat mount's saddle look to its seat every frame: the followed seat for the saddle the
        ///     local player rides, otherwise where the back bones put it. A barding worn over the look moves with it.
        ///     Saddles with their own lock are left to it.
        /// </summary>
        internal static void Carry(List<Rideable> live, Player player)
        {
            Sadle riding = player != null && player.IsAttached() ? player.GetDoodadController() as Sadle : null;
            for (int i = 0; i < live.Count; i++)
            {
                Rideable rideable = live[i];
                if (rideable == null || rideable.Kind == null || !rideable.Kind.LiveSeat ||
                    rideable.Body == null || rideable.Saddle == null ||
                    !rideable.Saddle.gameObject.activeInHierarchy)
                {
                    continue;
                }

                Transform saddle = rideable.Saddle.transform;
                // A saddle with its own lock places its look itself.
                if (saddle.GetComponent<SaddleLock>() != null)
                {
                    continue;
                }

                if (rideable.SaddleLook == null)
                {
                    rideable.SaddleLook = saddle.Find("look");
                    if (rideable.SaddleLook == null)
                    {
                        continue;
                    }
                }

                Vector3 seat;
                // The ridden saddle uses the eased seat so look and rider stay together; other
                // live saddles use the raw bone seat.
                if (rideable.SeatFollowing && riding != null && riding == rideable.Saddle)
                {
                    seat = rideable.SeatAt;
                }
                else if (!Back(rideable, out seat))
                {
                    continue;
                }

                Vector3 place = saddle.InverseTransformPoint(rideable.Body.transform.TransformPoint(seat))
                    + Under(rideable.Kind);
                Vector3 moved = place - rideable.SaddleLook.localPosition;
                // Skips tiny moves so a look at rest is not rewritten each frame.
                if (moved.sqrMagnitude < 1e-8f)
                {
                    continue;
                }

                // The barding moves by the same displacement, so it stays in step with the look.
                rideable.SaddleLook.localPosition = place;
                if (rideable.Barding != null)
                {
                    // Shifted by the change, not set, so the barding keeps its own offset from the
                    // look.
                    rideable.Barding.transform.localPosition += moved;
                }
            }
        }

        /// <summary>
        ///     Turns a grafted mount's saddle to match the ground tilt of the creature's visual, for mounts without a
        ///     live seat whose visual shares the saddle's parent. Saddles with their own lock are left to it.
        /// </summary>
        internal static void Tilt(List<Rideable> live)
        {
            for (int i = 0; i < live.Count; i++)
            {
                Rideable rideable = live[i];
                if (rideable == null || rideable.Kind == null || !rideable.Kind.Grafted || rideable.Kind.LiveSeat ||
                    rideable.Body == null || rideable.Saddle == null ||
                    rideable.Body.m_groundTilt == Character.GroundTiltType.None)
                {
                    continue;
                }

                GameObject visual = rideable.Body.GetVisual();
                Transform saddle = rideable.Saddle.transform;
                // The visual's local rotation can be copied only when the saddle and visual share
                // a parent.
                if (visual == null || visual.transform.parent != saddle.parent ||
                    saddle.GetComponent<SaddleLock>() != null)
                {
                    continue;
                }

                Quaternion pose = visual.transform.localRotation;
                if (Quaternion.Angle(saddle.localRotation, pose) > 0.05f)
                {
                    saddle.localRotation = pose;
                }
            }
        }

        /// <summary>
        ///     Hides a mount's listed parts while the local player rides it, and shows them again once they stop
        ///     riding it. The renderers are found once and kept, and only toggled when the ridden mount changes.
        /// </summary>
        private static void Hide(Rideable rideable)
        {
            // Only a mount with a hide list and a body counts; any other ridden mount leaves
            // nothing hidden.
            Rideable wanted = rideable != null && rideable.Kind.HideWhileRiding != null && rideable.Body != null
                ? rideable : null;
            if (ReferenceEquals(wanted, _hiddenOn))
            {
                return;
            }

            // The last mount's parts come back and its eased seat is reset before the new one is
            // handled, so leaving or switching never leaves parts hidden.
            Show(_hiddenOn, true);
            if (_hiddenOn != null)
            {
                _hiddenOn.SeatFollowing = false;
            }

            _hiddenOn = wanted;
            if (wanted == null)
            {
                return;
            }

            // Parts with no renderer are dropped; the array may be empty, which still stops a new
            // search.
            if (wanted.Hidden == null)
            {
                List<Renderer> found = new List<Renderer>();
                foreach (string link in wanted.Kind.HideWhileRiding)
                {
                    Transform part = Mounts.Find(wanted.Body.transform, link);
                    Renderer drawn = part != null ? part.GetComponent<Renderer>() : null;
                    if (drawn != null)
                    {
                        found.Add(drawn);
                    }
                }

                wanted.Hidden = found.ToArray();
            }

            Show(wanted, false);
        }

        private static void Show(Rideable rideable, bool on)
        {
            if (rideable?.Hidden == null)
            {
                return;
            }

            foreach (Renderer drawn in rideable.Hidden)
            {
                // A renderer destroyed since it was found is skipped.
                if (drawn != null)
                {
                    drawn.enabled = on;
                }
            }
        }

        /// <summary>Raises the local player seated on a saddle by the tuned seat nudge.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "UpdateAttach")]
        private static void Lift(Player __instance)
        {
            // Runs after the game seats the player, so the nudge is added on top of where the
            // saddle put them.
            if (__instance != Player.m_localPlayer || !__instance.IsAttached() ||
                !(__instance.GetDoodadController() is Sadle))
            {
                return;
            }

            float up = Nudge();
            if (Mathf.Abs(up) > 0.001f)
            {
                __instance.transform.position += Vector3.up * up;
            }
        }
    }
}
