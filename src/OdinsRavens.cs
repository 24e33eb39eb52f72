using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // The shadow step: a legendary's secondary attack moves the wielder to the
    // first spot she can stand on along her line of sight, or behind a foe in
    // it, cutting every foe along the way. A step can leave a mark to step back
    // to, and for a short while after landing, a blow against a foe that has
    // not noticed her strikes harder.
    [HarmonyPatch]
    internal static class OdinsRavens
    {
        // Radius of the sweep that looks for a foe along the line of sight, metres.
        private const float Reach = 0.35f;

        // When the next step is ready (cooldown).
        private static float _readyAt;

        // After a step, further attacks are absorbed until this time.
        private static float _settledAt;

        // The spot stepped from, held for a return step until this time runs out.
        private static float _markUntil;

        /// <summary>
        /// The origin of the last forward step; Room is checked again against it on return, since
        /// the ground may have changed.
        /// </summary>
        private static Vector3 _markAt;

        // The backstab window after landing, and the weapon it belongs to.
        private static float _openUntil;

        /// <summary>
        /// Only a blow with this same item uses the window, so swapping weapons loses the backstab
        /// bonus.
        /// </summary>
        private static ItemDrop.ItemData _openWith;

        /// <summary>
        /// Set to the landing height so the fall is measured from where she arrives, not from where
        /// she left. This matters when the step drops her from a height.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, float> AirFrom =
            SafeAccess.FieldRef<Character, float>("m_maxAirAltitude");

        /// <summary>
        /// These references are null when the field is not found, and every write checks for that
        /// first.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, Quaternion> LookYaw =
            SafeAccess.FieldRef<Player, Quaternion>("m_lookYaw");

        private static readonly AccessTools.FieldRef<Character, Vector3> LookDir =
            SafeAccess.FieldRef<Character, Vector3>("m_lookDir");

        // What a step cannot pass through or land inside: world, terrain,
        // pieces and vehicles.
        private static int _solid = -1;

        internal static int Solid
        {
            get
            {
                // The mask is resolved on first use and then cached, with -1 meaning not yet
                // resolved.
                if (_solid == -1)
                {
                    _solid = LayerMask.GetMask(
                        "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
                }

                return _solid;
            }
        }

        // Total of a weapon's damage types.
        internal static float Might(ItemDrop.ItemData item)
        {
            // A missing item or shared data counts as no might at all rather than throwing.
            if (item == null || item.m_shared == null)
            {
                return 0f;
            }

            HitData.DamageTypes d = item.GetDamage();
            return d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost
                 + d.m_lightning + d.m_poison + d.m_spirit;
        }

        // The step power of the local player's held weapon, with the weapon and
        // its legend - null when there is none.
        private static RavenStep StepOf(Humanoid who, out ItemDrop.ItemData held, out Legend legend)
        {
            held = null;
            legend = null;

            // Only the local player steps, because the cooldown, mark and window are static, one
            // set per game client.
            if (who == null || who != Player.m_localPlayer)
            {
                return null;
            }

            held = who.GetCurrentWeapon();
            if (held == null)
            {
                return null;
            }

            legend = SupporterLegendaries.Of(held);
            // This is null when the held weapon has no legend or its legend lacks the power, and
            // the attack then goes through as normal.
            return LegendLibrary.StateOf<RavenStep>(legend, "shadow_step");
        }

        // Clears the cooldown, the mark and the backstab window.
        internal static void Forget()
        {
            _readyAt = 0f;
            _settledAt = 0f;
            _markUntil = 0f;
            _openUntil = 0f;
            _openWith = null;
        }

        private static bool Busy(Player player)
        {
            // Any of these states lets the ordinary attack run instead of a step.
            if (player.IsDead() || player.InIntro() || player.IsTeleporting()
                || player.IsAttached() || player.InDodge() || player.IsStaggering())
            {
                return true;
            }

            if (Ui.Busy() || GameCamera.InFreeFly())
            {
                return true;
            }

            return false;
        }

        // The horizontal direction of a vector, forward when it has none.
        internal static Vector3 Flat(Vector3 way)
        {
            way.y = 0f;
            // For a vector that points nearly straight up or down, forward is returned so the
            // result is never zero. For example (0, 5, 0.001) gives forward.
            return way.sqrMagnitude < 0.0001f ? Vector3.forward : way.normalized;
        }

        // A spot to stand on at the wanted point: loaded ground within the
        // step's rise and drop, above water unless the step allows it, with
        // room for the body and a clear line from where she looks.
        internal static bool Room(
            RavenStep step, Vector3 from, Vector3 want, out Vector3 at)
        {
            at = want;
            ZoneSystem zones = ZoneSystem.instance;
            // An unloaded zone has no ground to test, so the spot is refused.
            if (zones == null || !zones.IsZoneLoaded(want))
            {
                return false;
            }

            float ground;
            // If no solid surface is found, the plain terrain height is used instead.
            if (!zones.GetSolidHeight(want, out ground, 2))
            {
                ground = zones.GetGroundHeight(want);
            }

            // The -9000 check rejects the sentinel for no ground. For example, with Rise 2 and
            // Drop 10, a spot wanted at y 20 fits ground between 10 and 22.
            if (ground < -9000f || want.y - ground > step.Drop
                || ground - want.y > step.Rise || (!step.OverWater && ground < zones.m_waterLevel + 0.4f))
            {
                return false;
            }

            at = new Vector3(want.x, ground, want.z);

            // Room for the body from the feet up.
            Vector3 feet = at + Vector3.up * (step.Clear + 0.05f);
            // The capsule is at least a sliver tall, and a high Rise makes it reach from the feet
            // up to Rise minus Clear.
            Vector3 head = at + Vector3.up * Mathf.Max(step.Clear + 0.06f, step.Rise - step.Clear);
            if (Physics.CheckCapsule(
                    feet, head, step.Clear, Solid, QueryTriggerInteraction.Ignore))
            {
                return false;
            }

            // Nothing solid between where she looks from and where she lands.
            return !Physics.Linecast(from, at + Vector3.up * (step.Rise * 0.5f), Solid, QueryTriggerInteraction.Ignore);
        }

        private static bool Where(
            Player player, ItemDrop.ItemData item, RavenStep step,
            bool full, out Vector3 at, out Character foe)
        {
            // This holds the player's own position when the search fails.
            at = player.transform.position;
            foe = null;

            Transform look = player.m_eye != null ? player.m_eye : player.transform;
            Vector3 from = look.position;
            Vector3 track = look.forward;
            // A degenerate eye direction falls back to the body's facing.
            if (track.sqrMagnitude < 0.0001f)
            {
                track = player.transform.forward;
            }

            track.Normalize();

            // A full charge bar multiplies the range. For example, range 10 with FullRange 1.5
            // gives 15 m.
            float reach = step.RangeOf(item) * (full ? step.FullRange : 1f);

            // A foe in the line of sight: land behind him.
            if (step.Behind > 0f && Physics.SphereCast(
                from, Reach, track, out RaycastHit ahead, reach, ZeroTwinAxes.Mask, QueryTriggerInteraction.Collide))
            {
                // A hit on a trigger or a non-character collider gives no foe, and the search goes
                // on to the open-ground path.
                Character who = ahead.collider != null ? ahead.collider.GetComponentInParent<Character>() : null;
                if (who != null && !who.IsDead() && LegendPowers.Foe(player, who))
                {
                    // The landing spot is Behind metres behind the foe's facing, lifted by half
                    // the Rise so Room can find ground up or down.
                    Vector3 back = who.transform.position - Flat(who.transform.forward) * step.Behind;
                    back.y = who.transform.position.y + step.Rise * 0.5f;
                    if (Room(step, from, back, out at))
                    {
                        foe = who;
                        return true;
                    }
                }
            }

            // Else the farthest room along the way, stepping back from where
            // the sight is blocked.
            float far = reach;
            if (Physics.SphereCast(
                    from, step.Clear, track, out RaycastHit stop, reach, Solid, QueryTriggerInteraction.Ignore))
            {
                // Backing off by the radius keeps her out of the wall. If the wall is closer than
                // Clear, far goes negative and the loop does not run.
                far = stop.distance - step.Clear;
            }

            // The search walks back from the farthest point in steps of Gap and takes the first
            // spot that fits. Gap is at least 0.25, so the loop always ends.
            for (float paces = far; paces >= step.Gap; paces -= step.Gap)
            {
                if (Room(step, from, from + track * paces, out at))
                {
                    return true;
                }
            }

            return false;
        }

        // Damage of the step's element, falling back to the legend's own.
        internal static HitData.DamageTypes Bite(string element, Legend legend, float amount)
        {
            HitData.DamageTypes d = new HitData.DamageTypes();
            // An element that is unknown or empty resolves to the legend's own element, and any
            // type not listed here deals spirit damage.
            switch (LegendDefinitions.Bite(element, legend.Element))
            {
                case HitData.DamageType.Fire:
                    d.m_fire = amount;
                    break;
                case HitData.DamageType.Frost:
                    d.m_frost = amount;
                    break;
                case HitData.DamageType.Lightning:
                    d.m_lightning = amount;
                    break;
                case HitData.DamageType.Poison:
                    d.m_poison = amount;
                    break;
                case HitData.DamageType.Blunt:
                    d.m_blunt = amount;
                    break;
                case HitData.DamageType.Slash:
                    d.m_slash = amount;
                    break;
                case HitData.DamageType.Pierce:
                    d.m_pierce = amount;
                    break;
                default:
                    d.m_spirit = amount;
                    break;
            }

            return d;
        }

        internal static void Land(
            Player player, Vector3 at, Quaternion turn, Character foe = null)
        {
            // The player is moved before Face, so the look rotation is computed from the landing
            // spot.
            CreatureMover.Move(player, at, turn);
            Face(player, at, foe);

            if (AirFrom != null)
            {
                AirFrom(player) = at.y;
            }
        }

        private static int Cleave(
            Player player, ItemDrop.ItemData item, Legend legend, RavenStep step,
            Vector3 from, Vector3 to, float share, float radius)
        {
            // A roll of zero cuts nothing and returns early, so no hits are sent.
            float amount = ZeroTwinAxes.Roll(player, item, share);
            if (amount <= 0f)
            {
                return 0;
            }

            HitData.DamageTypes damage = Bite(step.Element, legend, amount);

            // Each step starts with an empty set. The set is shared and static, as Near is.
            Touched.Clear();
            int count = 0;

            // A capsule along the whole way: every foe in it is cut once.
            Vector3 head = from + Vector3.up * 0.45f;
            // The capsule runs from knee height at the start to chest height at the end, so it
            // also slopes with the step.
            Vector3 heart = to + Vector3.up * 1.35f;
            // At most 128 colliders are counted, and any beyond that are not seen.
            int found = Physics.OverlapCapsuleNonAlloc(
                head, heart, radius, Near, ZeroTwinAxes.Mask, QueryTriggerInteraction.Collide);

            for (int i = 0; i < found; i++)
            {
                Collider hit = Near[i];
                Character who = hit != null ? hit.GetComponentInParent<Character>() : null;
                // Touched.Add fails for a second collider of the same character, so no foe is hit
                // twice.
                if (who == null || who.IsDead() || !Touched.Add(who) || !LegendPowers.Foe(player, who))
                {
                    continue;
                }

                Vector3 center = who.GetCenterPoint();
                Vector3 push = center - from;
                push.y = 0f;
                // A foe standing at the start point is pushed along her facing instead of by a
                // zero vector.
                if (push.sqrMagnitude < 0.01f)
                {
                    push = player.transform.forward;
                }

                // A player hit with the weapon's skill, so blocks, armor and
                // resistances all answer it.
                HitData hit2 = new HitData();
                hit2.m_damage = damage;
                hit2.m_pushForce = step.Push;
                hit2.m_blockable = true;
                hit2.m_dodgeable = true;
                hit2.m_skill = item.m_shared.m_skillType;
                hit2.m_hitType = HitData.HitType.PlayerHit;
                hit2.m_point = center;
                hit2.m_dir = (push.normalized + Vector3.up * 0.3f).normalized;
                hit2.m_hitCollider = hit;
                hit2.SetAttacker(player);
                who.Damage(hit2);

                count++;
            }

            Touched.Clear();

            return count;
        }

        private static readonly Collider[] Near = new Collider[128];

        private static readonly HashSet<Character> Touched = new HashSet<Character>();

        private static void Show(GameObject made, Vector3 at)
        {
            LegendFx.Show(made, at, Quaternion.identity, 1f, 0f, FxNear.Push);
        }

        // Turns her to face the foe she landed behind.
        private static void Face(Player player, Vector3 at, Character foe)
        {
            if (foe == null)
            {
                return;
            }

            Vector3 way = Flat(foe.GetCenterPoint() - at);
            if (LookYaw != null)
            {
                LookYaw(player) = Quaternion.LookRotation(way, Vector3.up);
            }

            if (LookDir != null)
            {
                LookDir(player) = way;
            }
        }

        private static void Leap(
            Player player, ItemDrop.ItemData item, Legend legend, RavenStep step,
            Vector3 at, Character foe, bool coming)
        {
            Vector3 left = player.transform.position;
            // A full bar never boosts a return step, and a FullCut of 1 is not worth spending the
            // charge on.
            bool charged = !coming && LegendCharge.Ready && step.FullCut > 1f;
            float share = step.Cut * (charged ? step.FullCut : 1f);
            float radius = step.CutRadius * LegendGrowth.Reach(item);
            // The cut runs before the move, so the capsule spans from where she left to where she
            // lands.
            int cut = Cleave(player, item, legend, step, left, at, share, radius);

            Quaternion turn = foe != null
                ? Quaternion.LookRotation(Flat(foe.GetCenterPoint() - at), Vector3.up)
                : player.transform.rotation;

            Land(player, at, turn, foe);

            Show(step.SoundMade, left);
            Show(step.LeaveMade, left);
            Show(step.ArriveMade, at);
            OdinsRavenPair.Stepped(player, item, legend, step, at);

            player.UseStamina(step.StaminaOf(item));
            player.RaiseSkill(item.m_shared.m_skillType);

            _settledAt = Time.time + step.Settle;
            // A charged step doubles the backstab window.
            _openUntil = Time.time + step.Window * (charged ? 2f : 1f);
            _openWith = item;

            if (coming)
            {
                // A return uses up the mark and leaves the cooldown as it was, so a return never
                // restarts the cooldown.
                _markUntil = 0f;
                player.Message(
                    MessageHud.MessageType.TopLeft,
                    Loc.T("legend_odins_ravens_returned"), 0, null);
            }
            else
            {
                _readyAt = Time.time + step.CooldownOf(item);

                float stay = step.RecallOf(item);
                if (stay > 0f)
                {
                    _markAt = left;
                    _markUntil = Time.time + stay;
                    Show(step.MarkMade, left);
                    player.Message(
                        MessageHud.MessageType.TopLeft,
                        Loc.T("legend_odins_ravens_marked"), 0, null);
                }
            }

            // The charge is spent only after a step that has landed.
            if (charged)
            {
                LegendCharge.Spend();
                LegendFlourish.Fired(legend);
                LegendHold.Loosed(legend.Prefab, true);
            }

            Plugin.Detail(
                "Supporter legendaries: " + legend.Prefab + " stepped "
                + Vector3.Distance(left, at).ToString("0.0") + " m"
                + (coming ? " home" : "") + (charged ? " on a full bar" : "")
                + ", cutting " + cut + ".");
        }

        // The secondary attack of a weapon with the step power steps instead
        // of attacking; while a mark stands, it steps back to the mark.
        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        [HarmonyPrefix]
        private static bool Step(Humanoid __instance, bool secondaryAttack, ref bool __result)
        {
            if (!secondaryAttack)
            {
                // A primary attack is never touched.
                return true;
            }

            ItemDrop.ItemData held;
            Legend legend;
            RavenStep step = StepOf(__instance, out held, out legend);
            if (step == null)
            {
                return true;
            }

            Player player = __instance as Player;
            if (player == null || Busy(player))
            {
                return true;
            }

            // While settling or in flight, the attack is swallowed with no message, which stops
            // repeated input from firing at once.
            if (Time.time < _settledAt || RavensFlight.Flying)
            {
                __result = false;
                return false;
            }

            try
            {
                // A standing mark takes the place of a forward step and skips the cooldown. It
                // needs Recall above zero.
                bool recall = step.Recall > 0f && Time.time < _markUntil;

                if (!recall && Time.time < _readyAt)
                {
                    player.Message(
                        MessageHud.MessageType.Center,
                        Loc.T("legend_odins_ravens_cooling", Mathf.CeilToInt(_readyAt - Time.time)),
                        0, null);
                    __result = false;
                    return false;
                }

                if (!player.HaveStamina(step.StaminaOf(held)))
                {
                    player.Message(
                        MessageHud.MessageType.Center,
                        Loc.T("legend_odins_ravens_tired"), 0, null);
                    __result = false;
                    return false;
                }

                Vector3 at;
                Character foe = null;
                bool where = recall
                    ? Room(
                        step,
                        player.m_eye != null
                            ? player.m_eye.position
                            : player.transform.position,
                        _markAt,
                        out at)
                    : Where(player, held, step, LegendCharge.Ready, out at, out foe);

                if (!where)
                {
                    // A return that fails drops the mark, so the next press steps forward.
                    if (recall)
                    {
                        _markUntil = 0f;
                    }

                    player.Message(
                        MessageHud.MessageType.Center,
                        Loc.T("legend_odins_ravens_no_room"), 0, null);
                    __result = false;
                    return false;
                }

                Leap(player, held, legend, step, at, foe, recall);
            }
            catch (Exception slip)
            {
                Plugin.Log.LogWarning(
                    "Supporter legendaries: the raven step stumbled and stayed where it was. " + slip.Message);
            }

            __result = false;
            return false;
        }

        // The backstab: for a short while after landing, the first melee blow
        // with the same weapon at a foe that has not noticed the wielder
        // strikes harder - by the step's own backstab factor, or the weapon's.
        [HarmonyPatch(typeof(Character), "Damage")]
        [HarmonyPrefix]
        private static void Behind(Character __instance, HitData hit)
        {
            // Ranged hits, hits on players and hits after the window closes are ignored.
            if (__instance == null || hit == null || hit.m_ranged || __instance.IsPlayer() || Time.time >= _openUntil)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null || !GameAccess.ByLocal(hit, player))
            {
                return;
            }

            ItemDrop.ItemData item = player.GetCurrentWeapon();
            if (item == null || item != _openWith || item.m_shared == null)
            {
                return;
            }

            RavenStep step = LegendLibrary.StateOf<RavenStep>(
                SupporterLegendaries.Of(item), "shadow_step");
            if (step == null || !LegendPowers.Foe(player, __instance))
            {
                return;
            }

            BaseAI ai = __instance.GetBaseAI();
            // A foe with no AI counts as unaware.
            if (ai != null && ai.IsAlerted())
            {
                return;
            }

            // The window closes on the first qualifying hit, even if no bonus ends up being
            // applied.
            _openUntil = 0f;

            // The step's own factor overrides the weapon's. For example, Back 0 with a weapon
            // bonus of 3 gives triple damage.
            float extra = step.Back > 0f
                ? step.Back
                : Mathf.Max(1f, item.m_shared.m_backstabBonus);
            if (extra <= 1f)
            {
                return;
            }

            hit.m_damage.Modify(extra);
            player.Message(
                MessageHud.MessageType.TopLeft,
                Loc.T("legend_odins_ravens_behind", Mathf.RoundToInt(hit.GetTotalDamage())),
                0, null);
        }

        // On spawning, the cooldown, mark and backstab window are cleared.
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        [HarmonyPostfix]
        private static void Woke()
        {
            Forget();
        }
    }
}
