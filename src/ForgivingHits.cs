/*
 * Helps the local player's melee swings land on non-player characters whose shown position lags
 * behind where the network last put them. Each fixed step, Sample records a short position history
 * for nearby characters owned by another peer. When the local player swings, Reach tests every
 * nearby hostile with an analytic segment-to-capsule check, and for those missed where they are
 * shown it tries a wider capsule, then the network position, then recent history. A rescue is
 * applied by moving or enlarging that character's collider before the game's own hit detection
 * runs, and Settle puts every collider back afterwards, so Changes is empty between swings. Told
 * reports each rescued hit once when the game damages the character.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The class-level attribute lets Harmony find the patch methods below, each of which names its
    /// own target method.
    /// </summary>
    [HarmonyPatch]
    internal static class ForgivingHits
    {
        /// <summary>
        /// Null until it is assigned elsewhere; On treats null as off, so every patch stays inert
        /// until then.
        /// </summary>
        internal static Synced<bool> Enabled;

        // How far back its own hitbox is asked to go, in milliseconds.
        internal static Synced<int> Window;

        // How wide a swing is drawn without asking anywhere but now, metres.
        // Zero is what the game always did.
        internal static Synced<float> Margin;

        /// <summary>
        /// Ring buffer size per character; at the 15 ms minimum spacing, 32 samples reach back at
        /// least 465 ms, beyond the 250 ms window cap.
        /// </summary>
        private const int Slots = 32;
        /// <summary>
        /// Only characters within 30 m of the local player are sampled, compared squared against
        /// 900 to avoid a square root.
        /// </summary>
        private const float SampleRange = 30f;
        /// <summary>
        /// Minimum spacing in seconds between two samples of one character, and between sampling
        /// passes.
        /// </summary>
        private const float SampleStep = 0.015f;

        /// <summary>
        /// Largest rewind offset accepted, in metres; positions more than 3 m from where the
        /// character is shown are ignored, and the same value widens the distance filter in Lean.
        /// </summary>
        private const float FarthestShift = 3f;
        /// <summary>
        /// Degrees between neighbouring swing directions tested.
        /// </summary>
        private const float SweepStep = 4f;

        /// <summary>
        /// Upper bound on Window in milliseconds, whatever value is synced.
        /// </summary>
        private const int MostWindow = 250;

        private static bool On => Enabled != null && Enabled.Value;

        /// <summary>
        /// Runs after each character's fixed update and appends its position to its trail, only for
        /// non-player characters owned by another peer and within range of the local player;
        /// characters this client owns are simulated here and need no history.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "CustomFixedUpdate")]
        private static void Sample(Character __instance)
        {
            if (!On || __instance == null || ViewOf == null)
            {
                return;
            }

            Player me = Player.m_localPlayer;
            if (me == null || __instance == me || __instance.IsPlayer())
            {
                return;
            }

            ZNetView view = ViewOf(__instance);
            if (view == null || !view.IsValid() || view.IsOwner())
            {
                return;
            }

            Vector3 position = __instance.transform.position;
            if ((position - me.transform.position).sqrMagnitude > SampleRange * SampleRange)
            {
                return;
            }

            float now = Time.time;
            // A global throttle: a pass at a new time within 15 ms of the previous one is skipped,
            // all characters updated at the same Time.time are sampled together, and if time went
            // backwards sampling goes on.
            if (now != _sampledStep && now - _sampledStep < SampleStep && now > _sampledStep)
            {
                return;
            }

            // Creates the trail on first sight; the per-trail check below stops one character
            // being sampled twice at the same time, which the global throttle lets through.
            Trail trail = Trails.GetOrCreateValue(__instance);
            if (now - trail.Last < SampleStep)
            {
                return;
            }

            trail.Last = now;
            _sampledStep = now;
            // Next is the slot for the newest write; once Count reaches 32 the oldest sample is
            // overwritten. Example: Next 31 writes slot 31 and wraps to 0.
            trail.Times[trail.Next] = now;
            trail.Spots[trail.Next] = position;
            trail.Next = (trail.Next + 1) % Slots;
            if (trail.Count < Slots)
            {
                trail.Count++;
            }
        }

        /// <summary>
        /// Runs after any other prefixes, just before the game's melee hit detection, so collider
        /// changes are in place when the game sweeps against them; it acts only for the local
        /// player's own attacks.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
        private static void Reach(Attack __instance)
        {
            // Something that threw before a settling method could run may have left the previous arrangement installed. Restore it before giving this swing its own attempt.
            if (Changes.Count > 0) { Restore(); }
            if (!On || __instance == null || CharacterOf == null || WeaponOf == null || ColliderOf == null || ViewOf == null || MeleeDir == null)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null || CharacterOf(__instance) != player)
            {
                return;
            }

            ItemDrop.ItemData weapon = WeaponOf(__instance);
            // Weapons flagged m_tamedOnly are left to the game.
            if (weapon == null || weapon.m_shared == null || weapon.m_shared.m_tamedOnly)
            {
                return;
            }

            // Any exception undoes partial collider changes and leaves the swing unassisted; only
            // the first failure is logged.
            try
            {
                Lean(__instance, player);
            }
            catch (Exception error)
            {
                Restore();
                if (!_toldTrouble)
                {
                    _toldTrouble = true;
                    Plugin.Log.LogWarning("Forgiving hits stumbled and left that swing to the game. " + error);
                }
            }
        }

        /// <summary>
        /// Harmony runs this finalizer after DoMeleeAttack whether or not it threw, so a changed
        /// collider never outlives the swing; returning void leaves any exception as it was.
        /// </summary>
        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
        private static void Settle()
        {
            if (Changes.Count > 0)
            {
                Restore();
            }
        }

        /// <summary>
        /// Runs when the game damages a character; a character matching an applied change gets one
        /// report of how it was rescued, even if the swing hits it several times.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static void Told(Character __instance)
        {
            if (Changes.Count == 0 || __instance == null)
            {
                return;
            }

            foreach (Change change in Changes)
            {
                if (change.Who != __instance || change.Told)
                {
                    continue;
                }

                change.Told = true;
                string who = __instance.m_name ?? __instance.name;
                // Reported marks the network-position rescue, where Back is -1; the other Rewound
                // case came from the trail, and Widened from the margin alone.
                if (change.Rewound && change.Reported)
                {
                    Plugin.Detail(
                        "Forgiving hits saved a hit on " + who + ": the swing missed where it showed, and landed where the game looking after it last placed it, " +
                        change.Shift.ToString("0.00", CultureInfo.InvariantCulture) + " m away. Ping " + change.Ping.ToString(CultureInfo.InvariantCulture) + " ms.");
                }
                else if (change.Rewound)
                {
                    Plugin.Detail(
                        "Forgiving hits saved a hit on " + who + ": the swing missed where it showed, and landed where it was " + change.Back.ToString(CultureInfo.InvariantCulture) + " ms before, " +
                        change.Shift.ToString("0.00", CultureInfo.InvariantCulture) + " m away. Ping " + change.Ping.ToString(CultureInfo.InvariantCulture) + " ms.");
                }
                else if (change.Widened)
                {
                    Plugin.Detail(
                        "Forgiving hits margin saved a hit on " + who + ": the swing only reached it with Forgiving hits margin at " +
                        Margin.Value.ToString("0.00", CultureInfo.InvariantCulture) + " m. Ping " + change.Ping.ToString(CultureInfo.InvariantCulture) + " ms.");
                }
            }
        }

        /// <summary>
        /// Rebuilds the swing the way the game aims it and decides, per nearby hostile, whether to
        /// move or enlarge its collider. The game's direction method is called by reflection with
        /// two out parameters, which are read back from the argument array.
        /// </summary>
        private static void Lean(Attack attack, Player player)
        {
            object[] arguments = new object[2];
            MeleeDir.Invoke(attack, arguments);
            Transform point = arguments[0] as Transform;
            if (point == null || !(arguments[1] is Vector3 direction))
            {
                return;
            }

            Transform stand = player.transform;
            Vector3 local = stand.InverseTransformDirection(direction);
            // The start point follows the game's melee origin: the attack point raised by
            // m_attackHeight and shifted sideways by m_attackOffset along the player's right.
            Vector3 start = point.position + Vector3.up * attack.m_attackHeight + stand.right * attack.m_attackOffset;

            Sweeps.Clear();
            // Example: a 90 degree swing gives half 45 and angles -45, -41 up to 43, 23
            // directions, the last step stopping short of +45. A zero angle gives only the aim; a
            // negative one gives none.
            float half = attack.m_attackAngle / 2f;
            for (float angle = -half; angle <= half; angle += SweepStep)
            {
                Quaternion lean = Quaternion.identity;
                // attack-swing style
                if (attack.m_attackType == Attack.AttackType.Horizontal)
                {
                    lean = Quaternion.Euler(0f, -angle, 0f);
                }
                else if (attack.m_attackType == Attack.AttackType.Vertical)
                {
                    lean = Quaternion.Euler(angle, 0f, 0f);
                }

                // Turning happens in the player's local frame, so horizontal swings yaw about its
                // up axis and vertical ones pitch about its right axis; other attack types repeat
                // the aim unchanged.
                Sweeps.Add(stand.TransformDirection(lean * local));
            }

            // Can't do anything
            if (Sweeps.Count == 0)
            {
                return;
            }

            // Margin is held to 0..1 m. The window is held to 0..250 ms and then to the current
            // ping when known: window 200 with ping 120 gives 120, and with ping 0 it stays 200.
            float margin = Mathf.Clamp(Margin != null ? Margin.Value : 0f, 0f, 1f);
            int ping = Ping();
            int window = Mathf.Clamp(Window != null ? Window.Value : 0, 0, MostWindow);
            if (ping > 0)
            {
                window = Mathf.Min(window, ping);
            }

            bool cuts = !attack.m_multiHit;
            // A generous reach for the distance filter: every length the test can add, plus the
            // largest rewind shift, the margin and 6 m of slack, compared squared against the
            // distance to the collider's centre.
            float far = attack.m_attackRange + attack.m_attackRayWidth + attack.m_attackRayWidthCharExtra
                + Mathf.Abs(attack.m_attackHeightChar1) + Mathf.Abs(attack.m_attackHeightChar2) + FarthestShift + margin + 6f;
            bool hitsShown = false;

            // The second pass below replays the remembered set instead of
            // walking the characters a second time.
            Missed.Clear();
            List<Change> forgiven = new List<Change>();
            // First pass: tests each live, hostile, non-player character at its shown position; a
            // hit there is one the game will find as well.
            foreach (Character other in Character.GetAllCharacters())
            {
                if (other == null || other == player || other.IsPlayer() || other.IsDead())
                {
                    continue;
                }

                CapsuleCollider body = ColliderOf(other);
                ZNetView view = ViewOf(other);
                if (body == null || !body.enabled || view == null || !view.IsValid())
                {
                    continue;
                }

                Vector3 gap = body.bounds.center - start;
                if (gap.sqrMagnitude > far * far || !Hostile(player, other))
                {
                    continue;
                }

                if (Touches(attack, start, direction, body, Vector3.zero, 0f))
                {
                    hitsShown = true;
                }
                else if (!view.IsOwner())
                {
                    Missed.Add(other);
                }
            }

            List<Change> rewound = new List<Change>();
            foreach (Character other in Missed)
            {
                // A swing that is not a multi-hit is only helped where it
                // found nothing at all in what is shown, and is given no more
                // than one rescue.
                if (cuts)
                {
                    if (hitsShown || forgiven.Count > 0) { break; }
                    if (rewound.Count > 0) { break; }
                }

                // These characters already passed the collider checks in the first pass.
                CapsuleCollider body = ColliderOf(other);

                // The widened box is asked for first.
                if (margin > 0f && Touches(attack, start, direction, body, Vector3.zero, margin))
                {
                    forgiven.Add(new Change { Who = other, Body = body, Widened = true, Ping = ping });
                    continue;
                }

                // The rewind test also carries the margin, so a rewound box is widened as well.
                if (Rewind(attack, start, direction, other, body, margin, window, out Vector3 shift, out int back))
                {
                    rewound.Add(new Change { Who = other, Body = body, Rewound = true, Reported = back < 0, Back = back, Shift = shift.magnitude, Ping = ping, Offset = shift });
                }
            }

            Missed.Clear();

            // Colliders change only after both passes, so every test above sees the game's own
            // boxes. Widened ones keep their place; rewound ones move by the offset found.
            foreach (Change change in forgiven)
            {
                Apply(change, Vector3.zero, margin);
            }

            foreach (Change change in rewound)
            {
                Apply(change, change.Offset, margin);
            }
        }

        // Asks whether the swing would have landed on this enemy where its
        // network object last placed it, or where it was within the window.
        private static bool Rewind(Attack attack, Vector3 start, Vector3 aim, Character other, CapsuleCollider capsule, float margin, int window, out Vector3 shift, out int back)
        {
            // back stays -1 for the network-position case; a trail hit sets it to the sample's age
            // in milliseconds.
            shift = Vector3.zero;
            back = -1;
            Vector3 now = other.transform.position;

            ZNetView view = ViewOf(other);
            ZDO zdo = view != null ? view.GetZDO() : null;
            if (zdo != null)
            {
                // Offset from the shown position to the network object's latest position; offsets
                // under 1 cm or over 3 m are not tried.
                Vector3 pose = zdo.GetPosition() - now;
                if (pose.sqrMagnitude > 0.0001f && pose.sqrMagnitude <= FarthestShift * FarthestShift
                    && Touches(attack, start, aim, capsule, pose, margin))
                {
                    shift = pose;
                    back = -1;
                    return true;
                }
            }

            if (window <= 0 || !Trails.TryGetValue(other, out Trail trail))
            {
                return false;
            }

            float now2 = Time.time;
            // The trail is walked newest first and stops at the first sample older than the
            // window. Example: window 120 at time 10.000 gives from 9.880, and a hit on the sample
            // at 9.940 reports back 60.
            float from = now2 - window / 1000f;
            for (int i = 1; i <= trail.Count; i++)
            {
                // Adding Slots before the modulo keeps the index non-negative: Next 0 and i 1 give
                // slot 31.
                int slot = (trail.Next - i + Slots) % Slots;
                float at = trail.Times[slot];
                if (at < from)
                {
                    break;
                }

                // A trail point that is the same place as now decides nothing.
                Vector3 there = trail.Spots[slot] - now;
                if (there.sqrMagnitude < 0.0001f || there.sqrMagnitude > FarthestShift * FarthestShift)
                {
                    continue;
                }

                if (Touches(attack, start, aim, capsule, there, margin))
                {
                    shift = there;
                    back = Mathf.RoundToInt((now2 - at) * 1000f);
                    return true;
                }
            }

            return false;
        }

        // Writes the new box over the collider and remembers the old one for
        // Restore().
        private static void Apply(Change change, Vector3 shift, float margin)
        {
            // The change joins Changes before the collider is touched, so Restore puts it back
            // even if a later step throws.
            CapsuleCollider body = change.Body;
            Transform stand = body.transform;
            change.Center = body.center;
            change.Radius = body.radius;
            change.Height = body.height;
            Changes.Add(change);

            if (shift != Vector3.zero)
            {
                // InverseTransformVector includes the transform's scale, so the world offset
                // becomes a local centre offset. Example: a 1 m world shift on a transform scaled
                // 2 is 0.5 local.
                Vector3 local = stand.InverseTransformVector(shift);
                // The sum serves only as a single NaN or infinity test over all three components.
                float r = local.x + local.y + local.z;
                if (!float.IsNaN(r) && !float.IsInfinity(r))
                {
                    body.center = change.Center + local;
                }
            }
            if (margin > 0f)
            {
                // Margin is in world metres; dividing by the scale turns it into local units.
                // Example: margin 0.3 with across scale 2 adds 0.15 to the local radius, 0.3 m in
                // the world. Height grows by twice the margin so each end gets it; scales of 0.05
                // or less are left alone.
                float across = Across(body);
                float along = Along(body);

                if (across > 0.05f && !float.IsInfinity(across))
                {
                    body.radius = change.Radius + margin / across;
                }
                if (along > 0.05f && !float.IsInfinity(along))
                {
                    body.height = change.Height + 2f * margin / along;
                }
            }
        }

        // Puts every collider back the way the game had it, and clears the
        // record, whatever the check found.
        private static void Restore()
        {
            foreach (Change change in Changes)
            {
                // A collider destroyed since the swing began compares equal to null through
                // Unity's operator and is skipped.
                if (change.Body != null)
                {
                    change.Body.center = change.Center;
                    change.Body.radius = change.Radius;
                    change.Body.height = change.Height;
                }
            }

            Changes.Clear();
        }

        private static bool Hostile(Player player, Character other)
        {
            // The game's own decision, rather than an invented one.
            if (BaseAI.IsEnemy(player, other))
            {
                return true;
            }

            // Characters whose AI reports IsAggravatable count as hostile too, so swings at them
            // are helped.
            BaseAI ai = other.GetBaseAI();
            return ai != null && ai.IsAggravatable();
        }

        private static int Ping()
        {
            if (ZNet.instance == null)
            {
                return 0;
            }

            try
            {
                // Only the third out value, the ping in milliseconds, is used; a failure or a
                // negative value reads as 0, which callers treat as unknown.
                ZNet.instance.GetNetStats(out _, out _, out int ping, out _, out _);
                return Mathf.Max(0, ping);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        // The direction a capsule is a line along, in its own axes: 0, 1 and
        // 2 are x, y and z.
        private static Vector3 Axis(CapsuleCollider capsule)
        {
            switch (capsule.direction)
            {
                case 0:
                    return Vector3.right;
                case 2:
                    return Vector3.forward;
                default:
                    return Vector3.up;
            }
        }

        // The capsule's extent along its own line, once its scale is applied.
        private static float Along(CapsuleCollider capsule)
        {
            // Used with Across to turn collider sizes into world sizes in Touches and margins into
            // local sizes in Apply; any direction other than 0 and 2 is read as y, as in Axis.
            Vector3 scale = capsule.transform.lossyScale;
            switch (capsule.direction)
            {
                case 0: return Mathf.Abs(scale.x);
                case 2: return Mathf.Abs(scale.z);
                default: return Mathf.Abs(scale.y);
            }
        }

        // Its extent across the line: the wider of the two other axes.
        private static float Across(CapsuleCollider capsule)
        {
            Vector3 scale = capsule.transform.lossyScale;
            switch (capsule.direction)
            {
                case 0: return Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z));
                case 2: return Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y));
                default: return Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
            }
        }

        /// <summary>
        /// Stands in for the game's sweep: the capsule, moved by shift and padded by margin, is a
        /// segment with a radius, each swing direction is a segment from start, and a hit is any
        /// gap within the summed radii. Example: height 2, radius 0.5 and scale 1 give half 0.5, an
        /// inner segment 1 m long.
        /// </summary>
        private static bool Touches(Attack attack, Vector3 start, Vector3 aim, CapsuleCollider capsule, Vector3 shift, float margin)
        {
            Transform stand = capsule.transform;
            Vector3 center = stand.TransformPoint(capsule.center) + shift;

            // For swings under 180 degrees, a capsule centre on or behind the plane through start
            // facing the aim never counts as hit.
            if (attack.m_attackAngle < 180f && Vector3.Dot(center - start, aim) <= 0f)
            {
                return false;
            }

            Vector3 axis = stand.TransformDirection(Axis(capsule));
            float radius = capsule.radius * Across(capsule) + margin;
            float half = Mathf.Max(0f, capsule.height * Along(capsule) * 0.5f - capsule.radius * Across(capsule));
            Vector3 top = center + axis * half;
            Vector3 bottom = center - axis * half;

            float ray = attack.m_attackRayWidth;
            float range = attack.m_attackRange;
            // When character extra width or height is set, rays from heights one and two are tried
            // as well, two only where it differs from one.
            bool charges = attack.m_attackRayWidthCharExtra > 0f || attack.m_attackHeightChar1 != 0f;
            float extra = ray + attack.m_attackRayWidthCharExtra;
            Vector3 one = start + Vector3.up * attack.m_attackHeightChar1;
            Vector3 two = start + Vector3.up * attack.m_attackHeightChar2;
            bool apart = attack.m_attackHeightChar2 != attack.m_attackHeightChar1;
            foreach (Vector3 sweep in Sweeps)
            {
                if (ray > 0f)
                {
                    // With a ray width the segment is shortened by that width and the allowed gap
                    // grows by it, so the thick ray still ends near range.
                    if (Gap(start, start + sweep * Mathf.Max(0f, range - ray), bottom, top) <= ray + radius) { return true; }
                    if (!charges) { continue; }
                    float few = Mathf.Max(0f, range - extra);
                    if (Gap(one, one + sweep * few, bottom, top) <= extra + radius) { return true; }
                    if (apart && Gap(two, two + sweep * few, bottom, top) <= extra + radius) { return true; }
                    continue;
                }

                // With no ray width, a thin ray of full range must come within the capsule's
                // radius.
                if (Gap(start, start + sweep * range, bottom, top) <= radius) { return true; }
            }

            return false;
        }

        // The shortest distance between two segments, and zero where they
        // cross.
        internal static float Gap(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2)
        {
            // Finds parameters s and t in 0..1 for the closest points on each segment and returns
            // their distance; a segment whose squared length is at most 1e-6, shorter than 1 mm,
            // is treated as a point.
            Vector3 d1 = q1 - p1;
            Vector3 d2 = q2 - p2;
            Vector3 r = p1 - p2;
            float a = Vector3.Dot(d1, d1);
            float e = Vector3.Dot(d2, d2);
            float f = Vector3.Dot(d2, r);
            if (a <= 1e-06f && e <= 1e-06f)
            {
                return r.magnitude;
            }

            float s, t;
            if (a <= 1e-06f)
            {
                s = 0f;
                t = Mathf.Clamp01(f / e);
            }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e <= 1e-06f)
                {
                    t = 0f;
                    s = Mathf.Clamp01(-c / a);
                }
                else
                {
                    float b = Vector3.Dot(d1, d2);
                    float denom = a * e - b * b;
                    // Parallel segments, where denom is 0, fix s at 0 and take t from it. Example:
                    // (0,0,0)-(1,0,0) against (0,1,0)-(1,1,0) gives s 0, t 0 and distance 1.
                    s = denom != 0f ? Mathf.Clamp01((b * f - c * e) / denom) : 0f;
                    t = (b * s + f) / e;
                    // A t outside its segment is clamped to the nearer end and s is recomputed for
                    // that end point.
                    if (t < 0f)
                    {
                        t = 0f;
                        s = Mathf.Clamp01(-c / a);
                    }
                    else if (t > 1f)
                    {
                        t = 1f;
                        s = Mathf.Clamp01((b - c) / a);
                    }
                }
            }

            return (p1 + d1 * s - (p2 + d2 * t)).magnitude;
        }

        /// <summary>
        /// Reflection accessors for private game members; the patches return early when any of them
        /// is null.
        /// </summary>
        private static readonly AccessTools.FieldRef<Attack, Humanoid> CharacterOf = SafeAccess.FieldRef<Attack, Humanoid>("m_character");
        private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> WeaponOf = SafeAccess.FieldRef<Attack, ItemDrop.ItemData>("m_weapon");
        private static readonly AccessTools.FieldRef<Character, CapsuleCollider> ColliderOf = SafeAccess.FieldRef<Character, CapsuleCollider>("m_collider");
        private static readonly AccessTools.FieldRef<Character, ZNetView> ViewOf = SafeAccess.FieldRef<Character, ZNetView>("m_nview");
        private static readonly MethodInfo MeleeDir = AccessTools.Method(typeof(Attack), "GetMeleeAttackDir");

        // The history is kept off the character, which the mod does not own:
        // when the character goes the history goes with it, and nothing needs
        // clearing at a scene change.
        private static readonly ConditionalWeakTable<Character, Trail> Trails = new ConditionalWeakTable<Character, Trail>();

        // What is waiting to be put back after the swing being asked about.
        private static readonly List<Change> Changes = new List<Change>();

        // The swing's directions, worked out once per swing rather than once
        // per character: they only depend on the weapon and the aim.
        private static readonly List<Vector3> Sweeps = new List<Vector3>();

        // The enemies the first pass missed, collected while it is walking
        // those characters anyway.
        private static readonly List<Character> Missed = new List<Character>();

        /// <summary>
        /// Time of the last sampling pass across all characters; -1 lets the first pass through.
        /// </summary>
        private static float _sampledStep = -1f;

        /// <summary>
        /// Ring buffer of one character's recent positions: Times and Spots share slots, Next is
        /// the slot written next, Count how many are filled, and Last the time of its newest
        /// sample.
        /// </summary>
        private sealed class Trail
        {
            internal int Next;
            internal int Count;
            internal readonly float[] Times = new float[Slots];
            internal readonly Vector3[] Spots = new Vector3[Slots];
            internal float Last = -1f;
        }

        // Everything that was set on one enemy and what it was, so the
        // restore puts back exactly what the game had.
        private sealed class Change
        {
            internal Character Who;
            internal CapsuleCollider Body;
            /// <summary>
            /// Center, Radius and Height hold the values Apply found before changing them.
            /// </summary>
            internal Vector3 Center;
            internal float Radius;
            internal float Height;

            /// <summary>
            /// The world offset applied for a rewind; zero for a margin-only rescue.
            /// </summary>
            internal Vector3 Offset;
            internal bool Rewound;

            /// <summary>
            /// Reported, Back, Shift and Ping only feed the report in Told, and Told stops that
            /// report repeating.
            /// </summary>
            internal bool Reported;
            internal bool Widened;
            internal int Back;
            internal float Shift;
            internal int Ping;
            internal bool Told;
        }

        /// <summary>
        /// Set after the first failure so later failures are not logged again.
        /// </summary>
        private static bool _toldTrouble;
    }
}
