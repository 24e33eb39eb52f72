/*
 * Lets players give orders to tamed creatures and keeps those creatures within a pasture area or a
 * stance. Send raises an RPC that Listen registers on every eligible Tameable. OnOrder accepts it
 * only on the view's owner, checks who sent it, and passes it to Apply, which writes follow,
 * patrol, pasture and stance values into the ZDO and calls Forget. Each AI's cached pasture lookup
 * lives in Pens. The IdleMovement prefix reads that cache through Look and Hold to set the wander
 * range and walk a stray back. The UpdateTarget postfix drops any target that the stance refuses.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Commands a tame, and holds it to its pasture.
    /// Every order is carried to the creature's owner rather than applied here, because the owner alone may change a character's AI.
    /// </summary>
    [HarmonyPatch]
    internal static class TameControl
    {
        // the tame's order, carried to its owner
        internal const string OrderRpc = "MP_TameOrder";

        /// <summary>
        /// These values travel as the int argument of the order RPC, so the sending and receiving
        /// sides must use the same numbers.
        /// </summary>
        internal const int OrderFollow = 1;
        internal const int OrderStay = 2;
        internal const int OrderRelease = 6;
        internal const int OrderArea = 20;
        internal const int OrderGuard = 21;
        internal const int OrderStance = 22;
        internal const int OrderHold = 24;
        /// <summary>"far", said to an area recall: a creature far from the pasture is moved there.</summary>
        internal const string FarArg = "far";

        /// <summary>
        /// One flag is shared by all three catch sites, so only the first failure of any kind is
        /// logged.
        /// </summary>
        private static bool _failed;

        /// <summary>
        /// Passes only living, tamed, non-player characters that have a Tameable and are not in the
        /// companion group.
        /// </summary>
        internal static bool IsTame(Character body)
        {
            return body != null && !body.IsPlayer() && !body.IsDead() && body.IsTamed() && body.m_group != "CysaRaCompanion"
                && body.GetComponent<Tameable>() != null;
        }

        internal static ZDO ZdoOf(Character body)
        {
            ZNetView view = body != null ? body.GetComponent<ZNetView>() : null;
            return view != null && view.IsValid() ? view.GetZDO() : null;
        }

        /// <summary>
        /// An unclaimed creature (owner id 0) counts as belonging to anyone, whereas Owned requires
        /// an exact id match.
        /// </summary>
        internal static bool Yours(ZDO zdo, Player player)
        {
            if (zdo == null || player == null) return false;
            long owner = zdo.GetLong("MP_TW_OwnerId", 0L);
            return owner == 0L || owner == player.GetPlayerID();
        }

        internal static bool Owned(ZDO zdo, Player player)
        {
            return zdo != null && player != null && zdo.GetLong("MP_TW_OwnerId", 0L) == player.GetPlayerID();
        }

        /// <summary>
        /// A null argument becomes an empty string, so the handler registered with a string
        /// parameter always receives a string.
        /// </summary>
        internal static void Send(Character body, int order, Vector3 at, string arg)
        {
            ZNetView view = body != null ? body.GetComponent<ZNetView>() : null;
            if (view != null && view.IsValid()) view.InvokeRPC(OrderRpc, order, at, arg ?? string.Empty);
        }

        /// <summary>
        /// Finds the player whose own view's ZDO is owned by the sending peer, by scanning every
        /// player. Returns null when none matches.
        /// </summary>
        private static Player SenderPlayer(long sender)
        {
            foreach (Player player in Player.GetAllPlayers())
            {
                ZNetView view = player != null ? player.GetComponent<ZNetView>() : null;
                if (view != null && view.IsValid() && view.GetZDO().GetOwner() == sender) return player;
            }
            return null;
        }

        /// <summary>
        /// Runs after each Tameable wakes up, so every eligible creature answers the order RPC on
        /// whichever client currently owns it.
        /// </summary>
        [HarmonyPatch(typeof(Tameable), "Awake")]
        [HarmonyPostfix]
        private static void Listen(Tameable __instance)
        {
            ZNetView view = __instance != null ? __instance.GetComponent<ZNetView>() : null;
            Character body = __instance != null ? __instance.GetComponent<Character>() : null;
            if (view == null || !view.IsValid() || body == null || body.m_group == "CysaRaCompanion") return;

            Tameable tame = __instance;
            // The lambda keeps hold of this Tameable so that each registration acts on its own
            // creature.
            view.Register<int, Vector3, string>(OrderRpc, (sender, order, at, arg) =>
            {
                try { OnOrder(tame, sender, order, at, arg); }
                catch (Exception e)
                {
                    if (!_failed) { _failed = true; Plugin.Log.LogWarning("A tame order tripped up and was skipped. This is only logged once. " + e.Message); }
                }
            });
        }

        /// <summary>
        /// Only the owning client acts, because any other peer's changes to the AI would not stick.
        /// </summary>
        private static void OnOrder(Tameable tame, long sender, int order, Vector3 at, string arg)
        {
            ZNetView view = tame != null ? tame.GetComponent<ZNetView>() : null;
            Character body = tame != null ? tame.GetComponent<Character>() : null;
            MonsterAI ai = tame != null ? tame.GetComponent<MonsterAI>() : null;
            if (view == null || !view.IsValid() || !view.IsOwner() || body == null || ai == null || !IsTame(body)) return;

            ZDO zdo = view.GetZDO();

            // When ConfigSync.FromServer accepts the sender, a pasture order is applied without
            // any player check and with a null player. This works because the OrderArea branch of
            // Apply never reads player.
            if (ConfigSync.FromServer(sender) && order == OrderArea)
            {
                Apply(tame, body, ai, zdo, null, order, at, arg);
                return;
            }

            Player player = SenderPlayer(sender);
            if (player == null || !Yours(zdo, player))
            {
                Plugin.Log.LogInfo(body.GetHoverName() + " was given an order by someone it does not belong to, so it carries on.");
                return;
            }
            // Every order except a pasture order also needs the tame option switched on.
            if (order != OrderArea && !HouseholdControl.TamesOn) return;
            Apply(tame, body, ai, zdo, player, order, at, arg);
        }

        private static void Apply(Tameable tame, Character body, MonsterAI ai, ZDO zdo, Player player, int order, Vector3 at, string arg)
        {
            switch (order)
            {
                case OrderArea:
                    if (!WorkAreas.On) return;
                    // one pasture, never two: drop a follow target
                    ai.SetFollowTarget(null);
                    zdo.Set(ZDOVars.s_follow, string.Empty);
                    // A zero position means "leave the pasture". The creature is given a patrol
                    // point through the game's own SetPatrolPoint instead of a position from here.
                    if (at == Vector3.zero)
                    {
                        zdo.Set("MP_AreaAt", Vector3.zero);
                        ai.SetPatrolPoint();
                        Plugin.Log.LogInfo(body.GetHoverName() + " left its pasture and stays where it is.");
                    }
                    else
                    {
                        zdo.Set("MP_AreaAt", at);
                        zdo.Set(ZDOVars.s_patrolPoint, at);
                        zdo.Set(ZDOVars.s_patrol, true);
                        Plugin.Log.LogInfo(body.GetHoverName() + " now keeps to the pasture at " + at.ToString("F0") + ".");
                    }
                    // "far": a creature more than sixty metres from the pasture is moved to safe ground beside its centre
                    if (arg == FarArg && at != Vector3.zero && Utils.DistanceXZ(body.transform.position, at) > 60f
                        && !PetPacks.PackHeld(zdo))
                    {
                        // Picks a spot 2 m from the pasture centre on a random bearing and lets
                        // SafeGround adjust it. This spreads out several creatures that are
                        // recalled together.
                        Vector3 stand = Companion.SafeGround(at + UnityEngine.Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f)
                            * Vector3.forward * 2f);
                        CreatureMover.Move(body, stand, body.transform.rotation);
                    }
                    // Clears the cached pen, so the next idle tick looks the pasture up again
                    // instead of waiting up to two seconds.
                    Forget(ai);
                    break;

                case OrderFollow:
                    zdo.Set("MP_AreaAt", Vector3.zero);
                    SetHold(zdo, false);
                    ai.ResetPatrolPoint();   // forget a patrol point a pasture may have left behind
                    // The player is never null here, because the only path with a null player
                    // returns after OrderArea.
                    ai.SetFollowTarget(player.gameObject);
                    zdo.Set(ZDOVars.s_follow, player.GetPlayerName());

                    // after that order the claim follows the owner, but only in a setting that took the claim in the first place
                    if (TamerSteward.On) TamerSteward.MakeOwner(zdo, player);
                    Forget(ai);
                    break;

                case OrderStay: case OrderRelease:
                    zdo.Set("MP_AreaAt", Vector3.zero);
                    // Stay always drops the follow target and pins a patrol point. Release does so
                    // only when the creature is already following nobody. Both orders clear the
                    // pasture.
                    if (order == OrderStay || ai.GetFollowTarget() == null)
                    {
                        ai.SetFollowTarget(null);
                        zdo.Set(ZDOVars.s_follow, string.Empty);
                        ai.SetPatrolPoint();
                    }
                    Forget(ai);
                    break;

                case OrderGuard:
                    // guard the given point, or where it stands
                    zdo.Set("MP_AreaAt", Vector3.zero);
                    ai.SetFollowTarget(null);
                    zdo.Set(ZDOVars.s_follow, string.Empty);
                    // A zero position means "guard where you stand now".
                    Vector3 keep = at == Vector3.zero ? body.transform.position : at;
                    zdo.Set(ZDOVars.s_patrolPoint, keep);
                    zdo.Set(ZDOVars.s_patrol, true);
                    SetHold(zdo, true);
                    Forget(ai);
                    Plugin.Log.LogInfo(body.GetHoverName() + " guards " + keep.ToString("F0") + ".");
                    break;

                case OrderStance:
                    // A non-numeric argument leaves the stance unchanged.
                    if (!int.TryParse(arg, out int wanted)) break;
                    // MP_Stance packs the hold flag in bit 4 and the stance value in the low bits.
                    // For example, a stored 5 (held, stance 1) given "2" keeps 4 and becomes 6. A
                    // wanted value of 9 is clamped to 2.
                    int was = zdo.GetInt("MP_Stance", 0) & 4;
                    zdo.Set("MP_Stance", was | Mathf.Clamp(wanted, 0, 2));
                    // clear a foe the new stance refuses
                    if (TargetOf != null && TargetOf(ai) != null && !Allows(ai, body, TargetOf(ai))) TargetOf(ai) = null;
                    break;

                case OrderHold:
                    // Only the exact argument "1" turns hold on; any other value turns it off.
                    bool toHold = arg == "1";
                    SetHold(zdo, toHold);
                    // a held animal waits where it stands: slip the pen it had, as the guarding order does
                    if (toHold)
                    {
                        zdo.Set("MP_AreaAt", Vector3.zero);
                        ai.SetFollowTarget(null);
                        zdo.Set(ZDOVars.s_follow, string.Empty);
                        ai.SetPatrolPoint();
                    }
                    Forget(ai);
                    break;
            }
        }

        private static void SetHold(ZDO zdo, bool hold)
        {
            // Touches only bit 4 and writes only when the value changes, which avoids a needless
            // ZDO update.
            int before = zdo.GetInt("MP_Stance", 0);
            int now = hold ? before | 4 : before & ~4;
            if (now != before) zdo.Set("MP_Stance", now);
        }

        // who the creature may attack at all, by its stance and by whom the target is after
        internal static bool Allows(MonsterAI ai, Character body, Character target)
        {
            // Stance 0 or no target allows anything. Stance 2 allows only a target that is after
            // the creature itself and closer than 3 m. Any other stance allows a target that is
            // after the creature, after the player it follows, or after its owner.
            ZDO zdo = ZdoOf(body);
            int stance = HouseholdControl.StanceOf(zdo);
            if (stance == 0 || target == null) return true;

            if (stance == 2) return CompanionSense.IsAfter(target, body, null, false) && Vector3.Distance(target.transform.position, body.transform.position) < 3f;

            if (CompanionSense.IsAfter(target, body, null)) return true;

            GameObject follow = ai.GetFollowTarget();
            Player driver = follow != null ? follow.GetComponent<Player>() : null;
            if (driver != null && CompanionSense.IsAfter(target, body, driver)) return true;

            // a foe after the tame's owner counts too, even when somebody else is leading it
            long tameOwner = zdo != null ? zdo.GetLong("MP_TW_OwnerId", 0L) : 0L;
            Player owner = tameOwner != 0L ? Player.GetPlayer(tameOwner) : null;
            return owner != null && owner != driver && CompanionSense.IsAfter(target, body, owner);
        }

        /// <summary>
        /// After the game picks a target, this drops any target the stance refuses. It covers tamed
        /// creatures and the companion group.
        /// </summary>
        [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
        [HarmonyPostfix]
        private static void KeepStance(MonsterAI __instance)
        {
            if (TargetOf == null || BodyOf == null || !HouseholdControl.TamesOn) return;
            Character target = TargetOf(__instance);
            if (target == null) return;
            Character body = BodyOf(__instance);
            if (body == null || (!body.IsTamed() && body.m_group != "CysaRaCompanion")) return;
            try { if (!Allows(__instance, body, target)) TargetOf(__instance) = null; }
            catch (Exception e)
            {
                if (!_failed) { _failed = true; Plugin.Log.LogWarning("Keeping a tame to its stance tripped up. The game carries on, and this is only logged once. " + e.Message); }
            }
        }
        /// <summary>
        /// The field reference can be null, so every use checks it first.
        /// </summary>
        private static readonly AccessTools.FieldRef<MonsterAI, Character> TargetOf = SafeAccess.FieldRef<MonsterAI, Character>("m_targetCreature");

        /// <summary>
        /// Setting NextLook to 0 makes Look run again on the next call, because Time.time is then
        /// past it.
        /// </summary>
        private static void Forget(BaseAI ai)
        {
            if (ai != null && Pens.TryGetValue(ai, out Pen pen)) { pen.NextLook = 0; pen.Has = false; }
        }

        /// <summary>The pasture a tame answers to, as last looked up.</summary>
        internal static bool PenOf(BaseAI ai, out Vector3 at, out float radius)
        {
            at = Vector3.zero;
            radius = 0;
            if (!WorkAreas.On || ai == null || !Pens.TryGetValue(ai, out Pen pen) || !pen.Has) return false;
            at = pen.At;
            radius = pen.Radius;
            return true;
        }

        private static Pen Look(BaseAI ai, Character body, ZNetView view)
        {
            // Lookups are throttled to one every two seconds per AI. Between lookups, the previous
            // result is returned unchanged.
            Pen pen = Pens.GetOrCreateValue(ai);
            if (Time.time < pen.NextLook) return pen;
            pen.NextLook = Time.time + 2f;

            ZDO zdo = view.GetZDO();
            Vector3 at = WorkAreas.MemberOf(zdo);
            // A zero position from WorkAreas.MemberOf means the creature belongs to no pasture.
            if (at == Vector3.zero) { pen.Has = false; return pen; }

            WorkMarker found = WorkAreas.Find(at);
            if (found != null && WorkAreas.ForTames(found.Info.Kind))
            {
                pen.Has = true;
                pen.At = at;
                pen.Radius = found.Info.Radius;
                pen.Misses = 0;

                // keep the patrol point on the pasture while the creature follows nobody
                if (view.IsOwner())
                {
                    MonsterAI monster = ai as MonsterAI;
                    if (monster == null || monster.GetFollowTarget() == null)
                    {
                        // Writes only when patrol is off or the point has drifted more than 1 m
                        // from the pasture. This keeps the ZDO from being rewritten on every
                        // lookup.
                        if (!zdo.GetBool(ZDOVars.s_patrol, false) || Vector3.Distance(zdo.GetVec3(ZDOVars.s_patrolPoint, Vector3.zero), at) > 1f)
                        {
                            zdo.Set(ZDOVars.s_patrolPoint, at);
                            zdo.Set(ZDOVars.s_patrol, true);
                        }
                    }
                }
                return pen;
            }

            // the pasture is gone or is something else: count a miss only where it could be seen, and forget it after three
            if (found != null || (ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(at) && Vector3.Distance(body.transform.position, at) < 60f)) pen.Misses++;
            // Only the owner clears the pasture and resets the count, so on other peers the count
            // keeps rising while Has stays false.
            if (pen.Misses >= 3 && view.IsOwner())
            {
                zdo.Set("MP_AreaAt", Vector3.zero);
                pen.Misses = 0;
                Plugin.Log.LogInfo(body.GetHoverName() + " lost its pasture marker and roams as before.");
            }
            pen.Has = false;
            return pen;
        }

        /// <summary>
        /// Range starts at -1, meaning "original wander range not yet captured". Radius defaults to
        /// 12 until a marker supplies one.
        /// </summary>
        private sealed class Pen
        {
            internal float Range = -1f, Radius = 12f, NextLook;
            internal bool Has;
            internal Vector3 At;
            internal int Misses;
        }

        /// <summary>
        /// The table keys each Pen to its AI object without keeping that object alive.
        /// </summary>
        private static readonly ConditionalWeakTable<BaseAI, Pen> Pens = new ConditionalWeakTable<BaseAI, Pen>();
        private static readonly AccessTools.FieldRef<BaseAI, Character> BodyOf = SafeAccess.FieldRef<BaseAI, Character>("m_character");
        private static readonly AccessTools.FieldRef<BaseAI, ZNetView> ViewOf = SafeAccess.FieldRef<BaseAI, ZNetView>("m_nview");
        private static readonly Func<BaseAI, float, Vector3, float, bool, bool> MoveTo =
            SafeAccess.Call<Func<BaseAI, float, Vector3, float, bool, bool>>(typeof(BaseAI), "MoveTo",
                typeof(float), typeof(Vector3), typeof(float), typeof(bool));

        /// <summary>
        /// Harmony skips the game's IdleMovement when this returns false, which happens exactly
        /// when Hold has taken over the movement.
        /// </summary>
        [HarmonyPatch(typeof(BaseAI), "IdleMovement")]
        [HarmonyPrefix]
        private static bool KeepToPen(BaseAI __instance, float dt)
        {
            try { return !Hold(__instance, dt); }
            catch (Exception e)
            {
                // any trouble here steps aside to the game's own movement
                if (!_failed) { _failed = true; Plugin.Log.LogWarning("Keeping a tame in its pasture tripped up. The game carries on, and this is only logged once. " + e.Message); }
                return true;
            }
        }

        /// <summary>
        /// Returns true only when it issued a move back toward the pasture, and false whenever the
        /// game's own idle wandering should run.
        /// </summary>
        private static bool Hold(BaseAI ai, float dt)
        {
            if (ai == null || BodyOf == null || ViewOf == null) return false;
            Character body = BodyOf(ai);
            ZNetView view = ViewOf(ai);
            if (body == null || view == null || !view.IsValid() || !IsTame(body)) return false;

            Pen pen = Pens.GetOrCreateValue(ai);
            // Captures the creature's own wander range the first time, before any leash changes
            // it, so Restore can hand it back.
            if (pen.Range < 0) pen.Range = ai.m_randomMoveRange;

            // with both options off, the creature gets its own wander range back
            if (!WorkAreas.On && !HouseholdControl.TamesOn) { Restore(ai, pen); return false; }

            // a pasture the player put down. Read first, so its radius sets the leash
            if (WorkAreas.On) Look(ai, body, view);
            else pen.Has = false;

            float wanted = RangeFor(ai, pen, view.GetZDO());
            if (!Mathf.Approximately(ai.m_randomMoveRange, wanted)) ai.m_randomMoveRange = wanted;

            if (!pen.Has || MoveTo == null) return false;

            float distance = Utils.DistanceXZ(body.transform.position, pen.At);
            // The extra metre of slack stops a creature on the edge from being pulled back and
            // forth.
            if (distance <= pen.Radius + 1f) return false;

            // walk it back in, running when it is well outside
            MoveTo(ai, dt, pen.At, Mathf.Max(1f, pen.Radius * 0.3f), distance > pen.Radius + 10f);
            return true;
        }

        private static float RangeFor(BaseAI ai, Pen pen, ZDO zdo)
        {
            // A pasture's wander range is 60% of its radius, kept between 2 and 16 m. For example,
            // a radius of 12 gives 7.2, a radius of 30 gives 16, and a radius of 2 gives 2.
            if (pen.Has) return Mathf.Clamp(pen.Radius * 0.6f, 2f, 16f);
            // A held creature wanders at most 1.5 m, or less if its own range was smaller.
            if (HouseholdControl.TamesOn && HouseholdControl.Holding(zdo)) return Mathf.Min(pen.Range, 1.5f);
            return pen.Range;
        }

        // hands back the wander range the creature had before any leash
        private static void Restore(BaseAI ai, Pen pen)
        {
            // A Range below zero means nothing was captured yet, so there is nothing to restore.
            if (pen.Range >= 0 && !Mathf.Approximately(ai.m_randomMoveRange, pen.Range)) ai.m_randomMoveRange = pen.Range;
            pen.Has = false;
        }

        [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
        [HarmonyPostfix]
        private static void PenLine(Tameable __instance, ref string __result)
        {
            if (!WorkAreas.On || __instance == null) return;
            Character body = __instance.GetComponent<Character>();
            if (!IsTame(body)) return;
            string line = WorkAreas.HoverLine(ZdoOf(body));
            // The line is added only when WorkAreas.HoverLine returns text, so creatures without a
            // pasture keep their usual hover text.
            if (line.Length > 0) __result += "\n" + ("<color=#C8A24A>" + line + "</color>");
        }
    }
}
