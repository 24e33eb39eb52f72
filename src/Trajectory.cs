using System;
using BepInEx.Configuration;
using UnityEngine;

namespace CysaRa.Content
{
    // The trajectory arc drawn ahead of the projectile: a LineRenderer re-laid
    // each frame from a manual stepping of the projectile's own gravity and drag,
    // with a mark where the shot lands.
    internal static class Trajectory
    {
        private static readonly Color Line = new Color(1f, 0.92f, 0.7f, 0.55f);
        private static readonly Color Land = new Color(1f, 1f, 1f, 0.9f);
        private static readonly Color Prey = new Color(1f, 0.62f, 0.2f, 0.95f);
        /// <summary>
        /// At most 300 steps of 0.02 s, so the arc covers up to 6 seconds of flight.
        /// </summary>
        private const int MostSteps = 300;
        private const float Step = 0.02f;
        private const float Longest = 6f;
        /// <summary>
        /// Skill zero thus draws 90 steps, about 1.8 s of flight.
        /// </summary>
        private const float ShortestShare = 0.3f;  // the arc's share at skill level zero
        /// <summary>
        /// Points holds 300 / 2 + 2 = 152 entries: the start, one every second step and the end.
        /// </summary>
        private const int EveryNth = 2;         // a point every nth step

        internal static Synced<bool> Allowed;
        internal static PlayerOption<bool> Shown;

        private static GameObject _root;
        private static LineRenderer _line;
        private static GameObject _mark;
        private static Material _markLook;
        private static Transform _origin;
        private static string _originJoint;
        private static ItemDrop.ItemData _originFor;
        /// <summary>
        /// Keeps the failure warning to one line per session however often Tick fails.
        /// </summary>
        private static bool _toldTrouble;

        // Decides whether an arc is wanted this frame, locates the projectile to
        // be fired, and either draws the arc or hides it.
        // If anything goes wrong the arc quietly goes away: a visual that stumbles
        // is hidden, it does not crash the game, and is told once in the log.
        internal static void Tick(Player player)
        {
            try
            {
                ItemDrop.ItemData weapon;
                float draw;

                Vector3 from, velocity;
                float gravity, drag;
                if (!Wanted(player, out weapon, out draw)
                    || !Aim(player, weapon, draw, out from, out velocity, out gravity, out drag)) { Hide(); return; }

                // If no shader can be found Build fails, and the next frame tries again.
                if (_root == null && !Build()) return;

                Trace(player, from, velocity, gravity, drag);
            }
            catch (Exception failure)
            {
                Hide();
                if (_toldTrouble) return;
                _toldTrouble = true;
                Plugin.Log.LogWarning("The aim trajectory stumbled and hid itself. " + failure);
            }
        }

        // Shown only while a ranged weapon is ready and aim is being taken: a bow
        // with its own draw, or a crossbow that is loaded.
        private static bool Wanted(Player player, out ItemDrop.ItemData weapon, out float draw)
        {
            weapon = null;
            draw = 0f;
            // While Archery.Stood holds, no arc is drawn whatever the settings say.
            if (Archery.Stood) return false;
            if (Allowed == null || !Allowed.Value || Shown == null || !Shown.Value) return false;
            if (player == null || player.IsDead() || Ui.Busy() || player.InPlaceMode() || player.IsAttached()) return false;

            weapon = player.GetCurrentWeapon();
            if (!BowCraft.Ranged(weapon) || weapon.m_shared.m_attack == null) return false;

            Attack attack = weapon.m_shared.m_attack;
            if (attack.m_bowDraw)
            {
                draw = player.GetAttackDrawPercentage();
                // A draw at or below one step's share counts as none.
                return draw > Step; // no draw, no shot to preview
            }
            if (attack.m_requiresReload)
            {
                // A loaded crossbow always counts as fully drawn.
                draw = 1f;
                return player.IsWeaponLoaded();
            }
            return false;
        }

        // Mirrors the projectile the attack is about to spawn, without spawning it:
        // the fire point, the aim, and the speed the ammo gives. The
        // trace starts on the point the shot leaves, so the arc and the arrow are
        // one line, and its pitch is the aim's own.
        private static bool Aim(Player player, ItemDrop.ItemData weapon, float draw, out Vector3 from, out Vector3 velocity, out float gravity, out float drag)
        {
            from = Vector3.zero;
            velocity = Vector3.zero;
            gravity = 0f;
            drag = 0f;

            Attack attack = weapon.m_shared.m_attack;
            ItemDrop.ItemData ammo = null;
            if (!string.IsNullOrEmpty(weapon.m_shared.m_ammoType))
            {
                ammo = AmmoReadout.ResolveAmmo(player, weapon);
                // A weapon that names an ammo type but has none to hand draws no arc.
                if (ammo == null || ammo.m_shared == null) return false;
            }

            GameObject prefab = attack.m_attackProjectile;
            float speed = attack.m_projectileVel;
            float speedMin = attack.m_projectileVelMin;
            AnimationCurve drawCurve = attack.m_drawVelocityCurve;

            // The ammo's own projectile takes over, and its speeds add to the weapon's.
            Attack sheaf = ammo != null ? ammo.m_shared?.m_attack : null;
            if (sheaf != null && sheaf.m_attackProjectile != null)
            {
                prefab = sheaf.m_attackProjectile;
                speed += sheaf.m_projectileVel;
                speedMin += sheaf.m_projectileVelMin;
                drawCurve = sheaf.m_drawVelocityCurve;
            }

            Projectile shape = prefab != null ? prefab.GetComponent<Projectile>() : null;
            if (shape == null) return false;

            if (attack.m_bowDraw)
            {
                // With no curve, or an empty one, the draw share is used directly as power.
                float power = drawCurve != null && drawCurve.length > 0 ? drawCurve.Evaluate(draw) : draw;
                // Example: min 2, speed 60, power 0.5 gives 31.
                speed = Mathf.Lerp(speedMin, speed, power);
            }

            gravity = shape.m_gravity;
            drag = shape.m_drag;

            // Arrows take the configured speed and drop.
            if (ammo != null && ammo.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo)
            {
                // A missing setting counts as 1, leaving speed and drop as they are.
                speed *= ArrowFlight.ArrowSpeed?.Value ?? 1f;
                gravity *= ArrowFlight.ArrowDrop?.Value ?? 1f;
            }

            var q = player.transform;

            // The point the shot leaves from, the limb's joint when the attack
            // names one, the same spot the launch uses.
            Transform joint = Origin(player, weapon, attack);
            // The start is pushed up, forward and sideways in the player's own frame from the
            // joint.
            from = joint.position + q.up * attack.m_attackHeight + q.forward * attack.m_attackRange + q.right * attack.m_attackOffset;
            Vector3 dir = player.GetAimDir(from);
            if (attack.m_useCharacterFacing)
            {
                Vector3 facing = Vector3.forward;
                // Without Y aim the facing stays level, so the shot leaves flat along the body's
                // heading.
                if (attack.m_useCharacterFacingYAim) facing.y = dir.y;
                dir = q.TransformDirection(facing);
            }
            else if (ArrowFlight.FollowCrosshair != null && ArrowFlight.FollowCrosshair.Value)
            {
                dir = ArrowFlight.Toward(player, from, dir);
            }
            if (attack.m_launchAngle != 0f)
            {
                // Crossing up with the aim gives a level side axis, so the angle tilts the shot up
                // or down, not to the side.
                Vector3 sideways = Vector3.Cross(Vector3.up, dir);
                dir = Quaternion.AngleAxis(attack.m_launchAngle, sideways) * dir;
            }

            velocity = dir.normalized * speed;
            // Near-zero speed is treated as no shot.
            return speed > 0.1f;
        }

        // The joint the arrow leaves from, found along the player's model by name.
        // Cached per weapon so the search runs once, not every frame; with no
        // joint named, the player.
        private static Transform Origin(Player player, ItemDrop.ItemData weapon, Attack attack)
        {
            string name = attack.m_attackOriginJoint;
            if (string.IsNullOrEmpty(name)) return player.transform;

            // Searched again whenever the weapon or joint name changes, or the found joint has
            // been destroyed.
            if (_origin == null || _originFor != weapon || _originJoint != name)
            {
                GameObject visual = player.GetVisual();
                _origin = visual != null ? Utils.FindChild(visual.transform, name) : null;
                _originFor = weapon;
                _originJoint = name;
            }
            // A joint not found falls back to the player's own transform.
            return _origin != null ? _origin : player.transform;
        }

        // With the hunting skill active, the arc lengthens with the skill level.
        private static void Trace(Player player, Vector3 from, Vector3 velocity, float gravity, float drag)
        {
            float share = 1f;
            if (HuntingSkill.Active) share = Mathf.Lerp(ShortestShare, 1f, HuntingSkill.Level(player));
            // Never under 10 steps, whatever HuntingSkill.Level returns.
            int most = Mathf.Clamp(Mathf.RoundToInt(MostSteps * share), 10, MostSteps);

            int mask = ArrowFlight.Mask;
            Vector3 pos = from;
            Vector3 vel = velocity;
            int count = 0;
            Points[count++] = pos;

            bool hit = false;
            Vector3 landing = pos;
            Character beast = null;

            for (int i = 0; i < most; i++)
            {
                vel += Vector3.down * (gravity * Step);
                // Despite the name this is the squared speed, so drag grows with speed squared.
                float speed = vel.sqrMagnitude;
                vel += speed * drag * Step * -vel.normalized;

                Vector3 next = pos + vel * Step;
                Vector3 away = next - pos;
                float span = away.magnitude;
                RaycastHit strike;
                // A step too short to cast along cannot hit anything and is skipped.
                if (span > 0.0001f && Blocked(player, pos, away / span, span, mask, out strike))
                {
                    hit = true;
                    landing = strike.point;
                    GameObject struck = Projectile.FindHitObject(strike.collider);
                    beast = struck != null ? struck.GetComponent<Character>() : null;
                    break;
                }

                pos = next;
                // The check keeps one slot free for the end point written after the loop.
                if (i % EveryNth == 0 && count < Points.Length - 1) Points[count++] = pos;
            }

            // The line always ends on the landing point, or on the last stepped point when nothing
            // was hit.
            Points[count++] = hit ? landing : pos;

            _line.positionCount = count;
            _line.SetPositions(Points);
            if (!_root.activeSelf) _root.SetActive(true);

            if (!hit)
            {
                _mark.SetActive(false);
                return;
            }
            _mark.SetActive(true);
            _mark.transform.position = landing;
            // The mark shows the Prey colour only when the struck object carries a Character that
            // HuntingSkill counts as prey.
            _markLook.color = beast != null && HuntingSkill.IsPrey(beast) ? Prey : Land;
        }

        // The nearest hit along the step, passing over the player's own colliders.
        private static bool Blocked(Player player, Vector3 from, Vector3 dir, float far, int mask, out RaycastHit best)
        {
            best = default(RaycastHit);
            // Only the first 16 hits fit in Hits; hits in a single step beyond that are not seen.
            int n = Physics.RaycastNonAlloc(from, dir, Hits, far, mask, QueryTriggerInteraction.Ignore);
            float nearest = float.MaxValue;
            bool found = false;

            for (int i = 0; i < n; i++)
            {
                RaycastHit hit = Hits[i];
                // NonAlloc results come in no set order, so the nearest is found by hand.
                if (hit.collider == null || hit.distance >= nearest) continue;
                if (ArrowFlight.Own(player, hit.collider)) continue;
                nearest = hit.distance;
                best = hit;
                found = true;
            }
            return found;
        }

        private static Material Look(Color color)
        {
            // Tried in turn so a material is still made if a shader is not found.
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color")
                            ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended");
            if (shader == null) return null;
            return new Material(shader) { color = color };
        }

        private static bool Build()
        {
            Material line = Look(Line);
            _markLook = Look(Land);
            if (line == null || _markLook == null) return false;

            _root = new GameObject("MP_AimTrajectory");
            _line = _root.AddComponent<LineRenderer>();
            _line.sharedMaterial = line;
            _line.useWorldSpace = true;
            _line.startWidth = 0.035f;
            _line.endWidth = 0.02f;
            _line.startColor = Line;
            _line.endColor = Line;
            _line.numCapVertices = 2;
            _line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _line.receiveShadows = false;

            _mark = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            _mark.name = "Landing";
            Collider collider = _mark.GetComponent<Collider>();
            // The mark keeps no collider, so the arc's own raycasts never strike it.
            if (collider != null) UnityEngine.Object.Destroy(collider);
            _mark.transform.SetParent(_root.transform, false);
            _mark.transform.localScale = Vector3.one * 0.22f;
            Renderer dot = _mark.GetComponent<Renderer>();
            dot.sharedMaterial = _markLook;
            dot.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            dot.receiveShadows = false;

            // Starts hidden; Trace shows it once there is a line to draw.
            _root.SetActive(false);
            return true;
        }

        private static void Hide()
        {
            if (_root != null && _root.activeSelf) _root.SetActive(false);
        }

        private static readonly Vector3[] Points = new Vector3[MostSteps / EveryNth + 2];
        private static readonly RaycastHit[] Hits = new RaycastHit[16];
    }
}
