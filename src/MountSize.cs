/*
 * Scales tamed, saddled mounts by their riding level and keeps their reach, collider, saddle,
 * attacks, stride, footsteps, tame effect and camera distance in step with that size. MountSize
 * records a mount's own values the first time it is fitted, then rewrites them from those values
 * on each fit. It also fills two lookups, Big for grown mounts and Steady for saddled living ones,
 * which the game hooks read to find a mount quickly. MountStepDown puts a dismounting player on
 * the ground beside the mount when they would otherwise be left standing in the air. MoveAside, on
 * a key press, picks the player's own tamed creatures in the path ahead and steers their AI to a
 * clear spot for a few seconds.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class MountSize
    {
        /// <summary>
        /// Read only in For, where its value is clamped to 0.5 to 2; while it is null the factor is
        /// 1.
        /// </summary>
        internal static Synced<float> Multiplier;
        /// <summary>
        /// While null or true, size grows with riding level; when false every mount stays at its
        /// kind's base size.
        /// </summary>
        internal static Synced<bool> Growth;

        private const float Girth = 0.5f;
        /// <summary>
        /// Share of a mount's extra size that is passed on to the camera distance; it is also the
        /// lowest footstep pitch.
        /// </summary>
        private const float ViewShare = 0.75f;
        /// <summary>
        /// How much the camera factor may change per second of unscaled time.
        /// </summary>
        private const float ViewPace = 1.5f;

        /// <summary>
        /// Tolerance below which sizes, ranges and positions count as unchanged, so nothing is
        /// rewritten for float noise.
        /// </summary>
        private const float Same = 0.001f;

        /// <summary>
        /// Name given to the extra hit capsule object that Volume creates under a grown mount.
        /// </summary>
        private const string BodyName = "MP_MountBody";

        /// <summary>
        /// Set by Fresh and cleared by Settle, so each Fresh call allows exactly one settle pass.
        /// </summary>
        private static bool _fresh;

        internal static void Fresh()
        {
            _fresh = true;
        }

        /// <summary>
        /// Does nothing unless Fresh was called since the last pass, and fits only rideables not
        /// yet measured; mounts that are already measured are left to other calls of Fit.
        /// </summary>
        internal static void Settle(List<Rideable> live)
        {
            if (!_fresh) return;
            _fresh = false;
            for (var i = 0; i < live.Count; i++)
            {
                var rideable = live[i];
                if (rideable == null || rideable.Measured) continue;
                Fit(rideable);
            }
        }

        /// <summary>
        /// Drops the mount from both lookups by Id, so the hooks stop finding it.
        /// </summary>
        internal static void Forget(Rideable rideable)
        {
            if (rideable == null) return;
            Big.Remove(rideable.Id);
            Steady.Remove(rideable.Id);
        }

        /// <summary>
        /// Steady holds saddled, living mounts while mounts are enabled, so Level can straighten
        /// their ground tilt even when they are not grown; in any other case the mount is removed.
        /// </summary>
        private static void Keep(Rideable rideable)
        {
            var zdo = rideable.View.GetZDO();
            if (Mounts.Enabled && zdo != null && zdo.GetBool(ZDOVars.s_haveSaddleHash)
                && !rideable.Body.IsDead())
                Steady[rideable.Id] = rideable;
            else
                Steady.Remove(rideable.Id);
        }

        /// <summary>
        /// Example: Size 1.5, Grown 2, level 3, growth on, multiplier 1 gives fraction (3-1)/4 =
        /// 0.5 and a result of 1.75. Level 5 or higher gives fraction 1, and level 1 or lower gives
        /// 0. Kinds with Size at or below 1 always return 1, and Max keeps a Grown below Size from
        /// shrinking the mount.
        /// </summary>
        internal static float For(MountKind kind, int level)
        {
            if (kind == null || kind.Size <= 1f) return 1f;
            var fraction = Growth == null || Growth.Value
                ? Mathf.Clamp01((level - 1) / 4f) : 0f;
            var modifier = Multiplier != null ? Mathf.Clamp(Multiplier.Value, 0.5f, 2f) : 1f;
            return Mathf.Lerp(kind.Size, Mathf.Max(kind.Size, kind.Grown), fraction)
                * modifier;
        }

        /// <summary>
        /// Returns 1, meaning normal size, unless mounts are enabled and the creature is alive,
        /// tamed and saddled.
        /// </summary>
        private static float Wanted(Rideable rideable, float stars)
        {
            if (!Mounts.Enabled || rideable.Body.IsDead() || !rideable.Body.IsTamed()) return 1f;
            var zdo = rideable.View.GetZDO();
            if (zdo == null || !zdo.GetBool(ZDOVars.s_haveSaddleHash)) return 1f;
            // The riding level comes from the float stored on the mount's network data.
            var level = Mounts.Level(zdo.GetFloat("MP_MountRide"));
            var value = For(rideable.Kind, level);
            // The cap divides Tallest by the star scale so the two together stay within Tallest.
            // For example, Tallest 3 with stars 1.5 caps the size at 2, and the floor of 1 means
            // this never shrinks a mount.
            var tallest = Mathf.Max(1f, rideable.Kind.Tallest / Mathf.Max(1f, stars));
            return Mathf.Clamp(value, 1f, tallest);
        }

        /// <summary>
        /// Returns the level-effects child's x scale divided by StarBase, for example 1.2 / 1 =
        /// 1.2. It returns 1 when no such child exists, when StarBase is near zero, when the
        /// effects sit on the root, or when the ratio falls outside 0.1 to 10.
        /// </summary>
        private static float Stars(Rideable rideable)
        {
            // Sought once and kept: the star is in the children of the
            // mount, and this runs on every pass, so the hierarchy is not
            // walked again after the first.
            if (!rideable.StarsSought)
            {
                rideable.StarsSought = true;
                rideable.Stars = rideable.Body.GetComponentInChildren<LevelEffects>(true);
            }
            var effects = rideable.Stars;
            if (effects == null || rideable.StarBase <= 0.01f
                || effects.transform == rideable.Body.transform) return 1f;
            var figure = effects.transform.localScale.x / rideable.StarBase;
            return figure > 0.1f && figure < 10f ? figure : 1f;
        }

        /// <summary>
        /// Order matters. Keep updates Steady, Stars finds the star scale that both Seat and Wanted
        /// need, and the saddle is placed before the size is chosen. The return value is true only
        /// when the mount grew.
        /// </summary>
        internal static bool Fit(Rideable rideable)
        {
            if (rideable?.Body == null || rideable.Saddle == null || rideable.View == null
                || !rideable.View.IsValid()) return false;
            Keep(rideable);
            var stars = Stars(rideable);
            Seat(rideable, stars);
            var want = Wanted(rideable, stars);
            if (rideable.Measured)
            {
                // Built from the range recorded at first measure, never from the current range, so
                // repeated fits do not compound. Example: 2 × 1.5 × 1.2 = 3.6.
                var reach = rideable.UseRange * rideable.Size * Mathf.Max(1f, stars);
                // For grafted kinds the range is at least the seat's distance plus the collider's
                // world radius plus the kind's own range, so a rider can still reach the seat of a
                // wide body.
                if (rideable.Kind.Grafted)
                {
                    var collider = rideable.Body.GetCollider();
                    var radius = collider != null
                        ? collider.radius * Mathf.Abs(collider.transform.lossyScale.x) : 0f;
                    reach = Mathf.Max(reach, SeatReach(rideable.Saddle) + radius
                        + rideable.Kind.UseRange);
                }
                if (Mathf.Abs(rideable.Saddle.m_maxUseRange - reach) > Same)
                    rideable.Saddle.m_maxUseRange = reach;
            }
            // An unmeasured mount always goes on to Shape, which records its original values on
            // that first call.
            if (rideable.Measured && Mathf.Abs(want - rideable.Size) < Same) return false;
            var grew = want > rideable.Size + Same;
            Shape(rideable, want);
            return grew;
        }

        /// <summary>
        /// World distance from the saddle to its attach point, or 0 when either is missing.
        /// </summary>
        internal static float SeatReach(Sadle saddle)
        {
            if (saddle == null || saddle.m_attachPoint == null) return 0f;
            return Vector3.Distance(saddle.transform.position, saddle.m_attachPoint.position);
        }

        /// <summary>
        /// A pinned SaddleLock leaves the saddle alone. The saddle's own position and scale are
        /// recorded once and every later placement is derived from them.
        /// </summary>
        private static void Seat(Rideable rideable, float stars)
        {
            var seat = rideable.Saddle.transform;
            var locking = seat.GetComponent<SaddleLock>();
            if (locking != null && locking.Pinned) return;
            if (!rideable.SaddleKnown)
            {
                rideable.SaddleKnown = true;
                rideable.SaddleHome = seat.localPosition;
                rideable.SaddleSize = seat.localScale;
            }
            // For non-grafted kinds a saddle under the star object is already scaled by that
            // hierarchy, so it is not moved here.
            if (!rideable.Kind.Grafted)
            {
                if (seat.parent == null || (rideable.Stars != null
                    && seat.IsChildOf(rideable.Stars.transform))) return;
            }
            var anchor = rideable.SaddleHome;
            if (rideable.Stars != null && Mathf.Abs(stars - 1f) > Same && seat.parent != null)
                anchor = seat.parent.InverseTransformPoint(rideable.Stars.transform.position);
            // The saddle's offset is scaled about the star object's position. Example: anchor
            // (0,1,0), home (0,2,0) and stars 1.5 give (0,2.5,0).
            var point = anchor + (rideable.SaddleHome - anchor) * stars;
            var scale = rideable.SaddleSize * stars;
            // Written only when something has moved.
            if ((seat.localScale - scale).sqrMagnitude > Same * Same
                || (seat.localPosition - point).sqrMagnitude > Same * Same)
            {
                seat.localScale = scale;
                seat.localPosition = point;
            }
        }

        /// <summary>
        /// The first call records the root scale, swim depth, use range, detach offset and capsule.
        /// If the mount is not growing at that point, Size is set to 1 and nothing else is changed.
        /// </summary>
        private static void Shape(Rideable rideable, float want)
        {
            var body = rideable.Body;
            var forme = body.transform;
            var capsule = body.GetCollider();
            var grow = want > 1.001f;
            if (!rideable.Measured)
            {
                rideable.Measured = true;
                rideable.RootScale = forme.localScale;
                rideable.SwimDepth = body.m_swimDepth;
                rideable.UseRange = rideable.Saddle.m_maxUseRange;
                rideable.Detach = rideable.Saddle.m_detachOffset;
                if (capsule != null)
                {
                    rideable.Radius = capsule.radius;
                    rideable.Height = capsule.height;
                    rideable.Center = capsule.center;
                }
                if (!grow) { rideable.Size = 1f; return; }
            }
            // Every later value is derived from the recorded originals, so shrinking back to 1
            // restores them.
            var size = grow ? want : 1f;

            rideable.Size = size;
            forme.localScale = rideable.RootScale * size;
            // The root scale already multiplies by size, so dividing by size leaves the capsule's
            // world size at the numerator times its original. Non-grafted kinds get a numerator
            // equal to size, giving ratio 1, so the capsule grows with the body. Grafted kinds
            // grow more slowly: with Size 1.5 and size 2, 1 + 0.5 × 0.5 = 1.25, giving ratio
            // 0.625.
            var ratio = (rideable.Kind.Grafted
                ? 1f + Mathf.Max(0f, size - rideable.Kind.Size) * 0.5f
                : size) / size;
            if (capsule != null)
            {
                capsule.radius = rideable.Radius * ratio;
                capsule.height = rideable.Height * ratio;
                capsule.center = rideable.Center * ratio;
            }
            body.m_swimDepth = rideable.SwimDepth * size;
            rideable.Saddle.m_maxUseRange = rideable.UseRange * size;
            // Grafted kinds keep their original detach offset; the others have it divided by size.
            rideable.Saddle.m_detachOffset = rideable.Kind.Grafted
                ? rideable.Detach : rideable.Detach / size;

            // Volume runs after the capsule is resized; Big then tracks exactly the mounts grown
            // above 1.
            Volume(rideable, capsule, grow);
            if (grow) Big[rideable.Id] = rideable;
            else Big.Remove(rideable.Id);
        }

        /// <summary>
        /// Resolved once and cached. The result is -1 when the "hitbox" layer does not exist or
        /// collides with any layer in Solid, since a capsule on it would push against the world.
        /// </summary>
        private static int HitLayer()
        {
            if (layerSought) return layer;
            layerSought = true;
            var hit = LayerMask.NameToLayer("hitbox");
            if (hit >= 0)
            {
                foreach (var name in Solid)
                {
                    var other = LayerMask.NameToLayer(name);
                    if (other >= 0 && !Physics.GetIgnoreLayerCollision(hit, other)) { hit = -1; break; }
                }
            }
            layer = hit;
            if (hit < 0)
                Plugin.Log.LogInfo("Mount size: the hit layer of the game pushes against the world "
                    + "here, so a grown wolf or boar is hit on its walking shape only.");
            return layer;
        }

        private static readonly string[] Solid =
        {
            "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain",
            "character", "character_net", "character_ghost", "character_noenv", "vehicle", "item",
        };
        private static int layer = -1;
        private static bool layerSought;

        /// <summary>
        /// A grown grafted mount gets an extra capsule with the original local dimensions under its
        /// root. The root scale makes that capsule full size for hits while the walking capsule
        /// stays smaller. The object is made once and reused; in every other case it is switched
        /// off.
        /// </summary>
        private static void Volume(Rideable rideable, CapsuleCollider capsule, bool big)
        {
            if (!big || !rideable.Kind.Grafted || capsule == null || HitLayer() < 0)
            {
                if (rideable.Hit != null) rideable.Hit.SetActive(false);
                return;
            }
            if (rideable.Hit == null)
            {
                var hit = new GameObject(BodyName);
                hit.layer = HitLayer();
                hit.transform.SetParent(rideable.Body.transform, false);
                var mass = hit.AddComponent<CapsuleCollider>();
                mass.direction = capsule.direction;
                mass.radius = rideable.Radius;
                mass.height = rideable.Height;
                mass.center = rideable.Center;
                rideable.Hit = hit;
            }
            rideable.Hit.SetActive(true);
        }

        /// <summary>
        /// A mount is found only when its Id equals the instance id of the component's game object
        /// and its size is above 1.001.
        /// </summary>
        private static Rideable Of(Component component)
        {
            if (Big.Count == 0 || component == null) return null;
            if (!Big.TryGetValue(component.gameObject.GetInstanceID(), out var rideable)
                || rideable.Body == null || rideable.Size <= 1.001f) return null;
            return rideable;
        }

        /// <summary>
        /// Multiplies the attack's range, height, offset and ray widths by the mount's size in
        /// place.
        /// </summary>
        internal static void Reach(Attack attack, Humanoid character)
        {
            var rideable = Of(character);
            if (rideable == null || attack == null) return;
            var size = rideable.Size;
            attack.m_attackRange *= size;
            attack.m_attackHeight *= size;
            attack.m_attackOffset *= size;
            attack.m_attackRayWidth *= size;
            attack.m_attackRayWidthCharExtra *= size;
            attack.m_attackHeightChar1 *= size;
            attack.m_attackHeightChar2 *= size;
        }

        /// <summary>
        /// These field accessors can be null, and Stride returns early when either one is.
        /// </summary>
        private static readonly AccessTools.FieldRef<CharacterAnimEvent, Character>
            AnimWho = SafeAccess.FieldRef<CharacterAnimEvent, Character>("m_character");
        private static readonly AccessTools.FieldRef<CharacterAnimEvent, Animator>
            AnimOf = SafeAccess.FieldRef<CharacterAnimEvent, Animator>("m_animator");

        /// <summary>
        /// Runs only on the owning client while the mount moves freely and its animator is at
        /// exactly speed 1, so any other speed change is left alone. Speed becomes 1/size, for
        /// example 0.5 at size 2.
        /// </summary>
        internal static void Stride(CharacterAnimEvent anim)
        {
            if (Big.Count == 0 || anim == null || AnimWho == null || AnimOf == null) return;
            var rideable = Of(AnimWho(anim));
            if (rideable == null || rideable.View == null || !rideable.View.IsValid()
                || !rideable.View.IsOwner()) return;
            var body = rideable.Body;
            if (body.InAttack() || body.InMinorAction() || body.InEmote() || !body.CanMove())
                return;
            var animator = AnimOf(anim);
            if (animator == null || Mathf.Abs(animator.speed - 1f) > Same) return;
            animator.speed = 1f / rideable.Size;
        }

        private static readonly AccessTools.FieldRef<Character, Vector3>
            TiltOf = SafeAccess.FieldRef<Character, Vector3>("m_groundTiltNormal");

        /// <summary>
        /// Rescales the ground tilt normal to unit length for grown or saddled mounts. Near-zero
        /// vectors, and vectors already of unit length, are left unchanged.
        /// </summary>
        internal static void Level(Character character)
        {
            if ((Big.Count == 0 && Steady.Count == 0) || TiltOf == null || character == null) return;
            var rideable = Of(character);
            if (rideable == null && Steady.Count > 0) Steady.TryGetValue(character.gameObject.GetInstanceID(), out rideable);
            if (rideable == null || rideable.Body == null) return;
            ref var tilt = ref TiltOf(character);
            var magnitude = tilt.magnitude;
            if (magnitude > 0.0001f && Mathf.Abs(magnitude - 1f) > Same) tilt /= magnitude;
        }

        /// <summary>
        /// Puts the top point at the capsule's recorded centre plus half its recorded height, both
        /// scaled through the transform. Example: height 2 with a lossy y scale of 1.5 puts it 1.5
        /// above the centre.
        /// </summary>
        internal static void Top(Character character, ref Vector3 top)
        {
            var rideable = Of(character);
            if (rideable == null || rideable.Height <= 0f) return;
            var transform = character.transform;
            top = transform.TransformPoint(rideable.Center)
                + transform.up * (rideable.Height * 0.5f * transform.lossyScale.y);
        }

        internal static void Step(FootStep step, GameObject made)
        {
            var rideable = Of(step);
            if (rideable == null || made == null) return;
            Swell(made, rideable.Size);
        }

        /// <summary>
        /// Particles switch to hierarchy scaling so they follow the enlarged transform. Pitch runs
        /// from 1 at size 1 down to ViewShare at size 3 or more, for example 0.875 at size 2.
        /// </summary>
        private static void Swell(GameObject made, float size)
        {
            made.transform.localScale *= size;
            foreach (var system in made.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = system.main;
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            }
            var pitch = Mathf.Lerp(1f, ViewShare, Mathf.InverseLerp(1f, 3f, size));
            foreach (var sound in made.GetComponentsInChildren<ZSFX>(true))
                sound.SetPitchModifier(pitch);
        }

        /// <summary>
        /// Plays the tame effect at the mount and enlarges each created object when the mount is
        /// grown.
        /// </summary>
        internal static void Cheer(Rideable rideable)
        {
            var bullet = rideable?.Tame?.m_tamedEffect;
            if (bullet == null || rideable.Body == null) return;
            var made = bullet.Create(rideable.Body.transform.position, rideable.Body.transform.rotation,
                null, 1f, -1);
            if (made == null || rideable.Size <= 1.001f) return;
            foreach (var effect in made)
                if (effect != null) Swell(effect, rideable.Size);
        }

        /// <summary>
        /// Empty for mounts that are not grown; otherwise a new line with the size formatted under
        /// the invariant culture, for example 1.75 as "1.75" and 2 as "2.0".
        /// </summary>
        internal static string Describe(Rideable rideable)
        {
            if (rideable == null || rideable.Size <= 1.001f) return "";
            return "\n" + Loc.T("mounts_hover_size", rideable.Size.ToString("0.0#",
                System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The target is 1 + (size - 1) × ViewShare, for example 1.75 at size 2. The factor eases
        /// toward it at ViewPace per second, so 1 to 1.75 takes 0.5 s, and it only advances when
        /// this is called.
        /// </summary>
        internal static float View()
        {
            var wanted = 1f;
            var player = Player.m_localPlayer;
            if (player != null && Big.Count > 0)
            {
                var rideable = Mounts.Riding(player);
                if (rideable != null && rideable.Size > 1.001f)
                    wanted = 1f + (rideable.Size - 1f) * ViewShare;
            }
            open = Mathf.MoveTowards(open, wanted, Time.unscaledDeltaTime * ViewPace);
            return open;
        }

        private static float open = 1f;

        internal static readonly AccessTools.FieldRef<GameCamera, float> Distance
            = SafeAccess.FieldRef<GameCamera, float>("m_distance");

        /// <summary>
        /// Big is keyed by rideable Id and holds grown mounts; Steady holds saddled, living ones.
        /// </summary>
        private static readonly Dictionary<int, Rideable> Big = new Dictionary<int, Rideable>();
        private static readonly Dictionary<int, Rideable> Steady = new Dictionary<int, Rideable>();
    }

    /// <summary>
    /// The prefix captures which mount's saddle the player is leaving before the detach clears it,
    /// and the postfix uses that to set the player down.
    /// </summary>
    [HarmonyPatch]
    internal static class MountStepDown
    {
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "AttachStop")]
        private static void Before(Player __instance, out Character __state)
        {
            // The state stays null unless the player is attached to a saddle, and a null state
            // makes the postfix do nothing.
            __state = null;
            if (__instance == null || !__instance.IsAttached()) return;
            var sadle = __instance.GetDoodadController() as Sadle;
            __state = sadle != null ? sadle.GetComponentInParent<Character>() : null;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "AttachStop")]
        private static void After(Player __instance, Character __state)
        {
            if (__instance == null || __state == null || ZoneSystem.instance == null) return;
            var feet = __instance.transform.position;
            float ground;
            // The player is moved only when the ground under them is found and is at least 1.2
            // below their feet, and the mount itself stands within 1.5 of its own ground.
            if (!ZoneSystem.instance.GetSolidHeight(feet, out ground, 1000) || feet.y - ground < 1.2f)
                return;
            var mount = __state.transform.position;
            float underMount;
            if (!ZoneSystem.instance.GetSolidHeight(mount, out underMount, 1000)
                || mount.y - underMount > 1.5f) return;
            // Horizontal direction from the mount to the player; if the player is right above the
            // mount, its right side is used instead.
            var away = feet - mount;
            away.y = 0;
            if (away.sqrMagnitude < 0.01f) away = __state.transform.right;
            var collider = __state.GetComponent<CapsuleCollider>();
            // Stands the player 1.2 beyond the capsule's world radius, or 2.7 from the mount's
            // centre without a capsule.
            var stand = (collider != null
                    ? collider.radius * Mathf.Abs(__state.transform.lossyScale.x) : 1.5f) + 1.2f;
            var spot = mount + away.normalized * stand;
            float lay;
            if (!ZoneSystem.instance.GetSolidHeight(spot, out lay, 1000)) return;
            // The spot is set 0.1 above the ground. The rigidbody is moved too and its velocity
            // cleared, so physics starts from the new spot at rest.
            spot.y = lay + 0.1f;
            __instance.transform.position = spot;
            var rigidbody = __instance.GetComponent<Rigidbody>();
            if (rigidbody != null)
            {
                rigidbody.position = spot;
                rigidbody.velocity = Vector3.zero;
            }
        }
    }

    [HarmonyPatch]
    internal static class MoveAside
    {
        /// <summary>
        /// Reach is how far ahead to look, PathWidth the half width of that path, and SideStep the
        /// sideways offset tried first. A creature walks for WalkSeconds and its step holds for
        /// HoldSeconds in all.
        /// </summary>
        internal const float Reach = 4f;
        internal const float PathWidth = 1.5f;
        internal const float SideStep = 2.5f;
        internal const float WalkSeconds = 3f;
        internal const float HoldSeconds = 5f;

        internal static ConfigEntry<KeyboardShortcut> Key;

        /// <summary>
        /// Makes the failure warning appear only once.
        /// </summary>
        private static bool _failed;

        /// <summary>
        /// Active steps per AI. Done collects expired keys so they are removed after iterating, not
        /// while enumerating the dictionary.
        /// </summary>
        private static readonly Dictionary<MonsterAI, Step> Steps = new Dictionary<MonsterAI, Step>();
        private static readonly List<MonsterAI> Done = new List<MonsterAI>();

        private sealed class Step
        {
            public Character Body;
            public ZNetView View;
            public Vector3 Spot;
            public float WalkUntil;
            public float Until;
            public float Health;
        }

        /// <summary>
        /// Bound by name to BaseAI.MoveTo; it may be null, and Steer then moves the creature by
        /// direction alone.
        /// </summary>
        private static readonly Func<BaseAI, float, Vector3, float, bool, bool> MoveTo
            = SafeAccess.Call<Func<BaseAI, float, Vector3, float, bool, bool>>(typeof(BaseAI), "MoveTo",
                typeof(float), typeof(Vector3), typeof(float), typeof(bool));

        private static readonly int TickTiming = Timing.Part("Move aside key after Player.Update");

        /// <summary>
        /// -1 marks the mask as not yet built; the getter builds it once.
        /// </summary>
        private static int _wallMask = -1;
        private static int WallMask
        {
            get
            {
                if (_wallMask == -1) _wallMask = LayerMask.GetMask("Default", "static_solid",
                    "Default_small", "piece", "vehicle", "terrain");
                return _wallMask;
            }
        }

        /// <summary>
        /// Runs only for the local player. Any exception is caught and logged once so Player.Update
        /// carries on, and time is recorded even on failure.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "Update")]
        private static void Listen(Player __instance)
        {
            if (__instance != Player.m_localPlayer || Key == null) return;
            var started = Timing.Begin();
            try { Press(__instance); }
            catch (Exception error)
            {
                if (!_failed)
                {
                    _failed = true;
                    Plugin.Log.LogWarning("The move aside key tripped up. The game carries on, "
                        + "and this is only logged once. " + error);
                }
            }
            finally { Timing.Add(TickTiming, started); }
        }

        private static void Press(Player player)
        {
            var key = Key.Value;
            if (key.MainKey == KeyCode.None || player.IsDead() || Ui.Busy()
                || !Shortcuts.Down(key) || KeyActions.Typing()) return;
            // Expired steps are cleared first, so new steps replace old ones.
            Forget();

            // The look direction is flattened to the ground, with the body's forward as fallback;
            // side = up × forward points to the player's right.
            var forward = player.GetLookDir();
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.01f)
            {
                forward = player.transform.forward;
                forward.y = 0f;
            }
            if (forward.sqrMagnitude < 0.01f) return;
            forward.Normalize();
            var side = Vector3.Cross(Vector3.up, forward);
            var from = player.transform.position;

            var seen = 0;
            var moved = 0;
            foreach (var body in Character.GetAllCharacters())
            {
                if (body == null || body.IsPlayer() || body.IsDead() || !body.IsTamed()) continue;
                var offset = body.transform.position - from;
                // A creature counts when it is within 3 in height, from 0.5 behind to Reach ahead,
                // and within PathWidth of the centre line.
                if (Mathf.Abs(offset.y) > 3f) continue;
                var along = Vector3.Dot(offset, forward);
                var across = Vector3.Dot(offset, side);
                if (along < -0.5f || along > Reach || Mathf.Abs(across) > PathWidth) continue;
                var ai = body.GetComponent<MonsterAI>();
                var view = body.GetComponent<ZNetView>();
                if (ai == null || view == null || !view.IsValid() || !Yours(body, view.GetZDO(), player)
                    || Ridden(body)) continue;
                seen++;
                if (Spot(body.transform.position, from, forward, side, along, across, out var spot))
                {
                    // Steer only drives creatures this client owns, so ownership is claimed first.
                    if (!view.IsOwner()) view.ClaimOwnership();
                    Steps[ai] = new Step { Body = body, View = view, Spot = spot,
                        WalkUntil = Time.time + WalkSeconds,
                        Until = Time.time + HoldSeconds, Health = body.GetHealth() };
                    moved++;
                }
            }

            // The message reports either no creature found, no room to move any, or how many
            // moved.
            if (seen == 0)
                player.Message(MessageHud.MessageType.TopLeft, Loc.T("moveaside_none"));
            else if (moved == 0)
                player.Message(MessageHud.MessageType.TopLeft, Loc.T("moveaside_no_room"));
            else
                player.Message(MessageHud.MessageType.TopLeft, Loc.T("moveaside_done", moved));
        }

        /// <summary>
        /// Checked in order: companions defer to CompanionDismiss, stewards are never yours, and a
        /// stored owner id must match. Otherwise a non-empty follow name must equal the player's
        /// name.
        /// </summary>
        internal static bool Yours(Character body, ZDO zdo, Player player)
        {
            if (body == null || zdo == null || player == null) return false;
            if (body.m_group == "CysaRaCompanion") return CompanionDismiss.BelongsTo(zdo, player);
            if (body.m_group == "CysaRaSteward") return false;
            var ownerId = zdo.GetLong("MP_TW_OwnerId", 0L);
            if (ownerId != 0L) return ownerId == player.GetPlayerID();
            var owner = zdo.GetString(ZDOVars.s_follow, "");
            return owner.Length > 0 && owner == player.GetPlayerName();
        }

        private static bool Ridden(Character body)
        {
            var sadle = body.GetComponentInChildren<Sadle>();
            return sadle != null && sadle.HaveValidUser();
        }

        /// <summary>
        /// Tries SideStep on the side the creature already leans toward, then the other side, then
        /// 2 on each side, all at least 1 ahead. The last try is Reach past the creature along the
        /// path. Example: across -0.5 makes the first try the left side. If nothing is clear, spot
        /// is the current position and false is returned.
        /// </summary>
        private static bool Spot(Vector3 at, Vector3 from, Vector3 forward, Vector3 right,
            float along, float side, out Vector3 spot)
        {
            var direction = side >= 0f ? 1f : -1f;
            var ahead = Mathf.Max(along, 1f);
            foreach (float off in new[] { direction * SideStep, -direction * SideStep,
                direction * 2f, -direction * 2f })
            {
                var candidate = from + forward * ahead + right * off;
                candidate.y = at.y;
                if (Clear(at, candidate)) { spot = candidate; return true; }
            }
            var beyond = from + forward * (Mathf.Max(along, 0f) + Reach);
            beyond.y = at.y;
            if (Clear(at, beyond)) { spot = beyond; return true; }
            spot = at;
            return false;
        }

        /// <summary>
        /// Sweeps a 0.3 radius sphere at 0.8 height along the flat path. Moves shorter than 0.1
        /// count as clear; otherwise the destination must also not be a hazard.
        /// </summary>
        private static bool Clear(Vector3 at, Vector3 to)
        {
            var motion = to - at;
            motion.y = 0f;
            var length = motion.magnitude;
            if (length < 0.1f) return true;
            // What is waiting across this spot.
            if (Physics.SphereCast(at + Vector3.up * 0.8f, 0.3f,
                motion / length, out _, length, WallMask)) return false;
            return !CompanionSense.Hazard(to);
        }

        /// <summary>
        /// Removes steps whose AI or body is gone or whose hold time has passed.
        /// </summary>
        private static void Forget()
        {
            Done.Clear();
            foreach (var pair in Steps)
                if (pair.Key == null || pair.Value.Body == null || Time.time > pair.Value.Until)
                    Done.Add(pair.Key);
            foreach (var ai in Done) Steps.Remove(ai);
            Done.Clear();
        }

        /// <summary>
        /// Runs before other prefixes and does nothing if another one already skipped the original.
        /// The step ends and normal AI resumes if the creature dies, loses ownership, runs out of
        /// time, or loses more than 0.5 health.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(MonsterAI), "UpdateAI", new Type[] { typeof(float) })]
        private static bool Steer(MonsterAI __instance, float dt, ref bool __result, bool __runOriginal)
        {
            if (!__runOriginal || Steps.Count == 0 || __instance == null
                || !Steps.TryGetValue(__instance, out var step)) return __runOriginal;
            try
            {
                var body = step.Body;
                var view = step.View;
                if (body == null || body.IsDead() || view == null || !view.IsValid() || !view.IsOwner()
                    || Time.time > step.Until || body.GetHealth() < step.Health - 0.5f)
                {
                    Steps.Remove(__instance);
                    return true;
                }
                // Within the walk window and more than 0.6 away, MoveTo is tried. When MoveTo
                // returns true or is missing, the creature heads straight for the spot until
                // within 0.6 (0.36 squared). After that it stands still until the hold ends.
                if (Time.time < step.WalkUntil
                    && Utils.DistanceXZ(body.transform.position, step.Spot) > 0.6f)
                {
                    if (MoveTo == null || MoveTo(__instance, dt, step.Spot, 0.4f, false))
                    {
                        var toward = step.Spot - body.transform.position;
                        toward.y = 0f;
                        if (toward.sqrMagnitude > 0.36f) __instance.MoveTowards(toward.normalized, false);
                        else __instance.StopMoving();
                    }
                }
                else __instance.StopMoving();
                // Skipping UpdateAI with a false result keeps the normal AI from pulling the
                // creature back during the step.
                __result = false;
                return false;
            }
            catch (Exception error)
            {
                Steps.Remove(__instance);
                Plugin.Log.LogDebug("A creature could not step aside: " + error.Message);
                return true;
            }
        }
    }
}
