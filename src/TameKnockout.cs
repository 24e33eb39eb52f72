/*
 * Turns the death of a covered tame into a timed knockout, then keeps the tame down until that
 * time passes. The CheckDeath prefix decides on the owning client whether a tame at zero health
 * goes down. If it does, it writes a wake-up tick into the creature's ZDO under DownHash, and that
 * value is the only state the other patches share. The UpdateAI prefixes hold the body still while
 * that tick lies ahead and call Wake once it has passed, which restores health and may walk the
 * tame home. While the tame is down, damage is refused, enemy checks report false, saddles refuse
 * riders and the hover text shows the time left.
 */
using System;
using BepInEx;
using HarmonyLib;
using CysaRa.Patches;
using UnityEngine;

namespace CysaRa.Content
{
    [HarmonyPatch]
    internal static class TameKnockout
    {
        /// <summary>
        /// ZDO key whose value is the wake-up time in network ticks; 0 means the tame is not down.
        /// </summary>
        internal const string DownKey = "MP_TameDownUntil";
        internal const float MessageReach = 40f;
        /// <summary>
        /// A tame closer than this in the XZ plane to its pasture point is not moved on waking.
        /// </summary>
        internal const float HomeFrom = 8f;

        /// <summary>
        /// The synced settings are null until bound; the properties below then fall back to Off,
        /// the default seconds and no homing.
        /// </summary>
        internal static Synced<string> Mode;
        internal static Synced<float> DownSeconds;
        internal static Synced<bool> WakeHome;

        /// <summary>
        /// One flag shared by every patch in this class, so only the first failure of any of them
        /// is logged.
        /// </summary>
        private static bool _failed;
        /// <summary>
        /// A stable hash lets every client read the same ZDO entry from the key name.
        /// </summary>
        internal static readonly int DownHash = DownKey.GetStableHashCode();
        private static readonly int Sleeping = ZSyncAnimation.GetHash("sleeping");
        /// <summary>
        /// Each field reference may be null if the field is not found, so every use checks it
        /// first.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, ZNetView> ViewOf =
            SafeAccess.FieldRef<Character, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Character, HitData> LastHitOf =
            SafeAccess.FieldRef<Character, HitData>("m_lastHit");
        private static readonly AccessTools.FieldRef<BaseAI, Character> BodyOf =
            SafeAccess.FieldRef<BaseAI, Character>("m_character");
        private static readonly AccessTools.FieldRef<BaseAI, ZNetView> AiViewOf =
            SafeAccess.FieldRef<BaseAI, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<MonsterAI, Character> TargetOf =
            SafeAccess.FieldRef<MonsterAI, Character>("m_targetCreature");

        internal static int ModeNow { get { return Mode == null ? TameKnockoutMath.Off : TameKnockoutMath.ModeOf(Mode.Value); } }
        internal static bool On { get { return ModeNow != TameKnockoutMath.Off; } }
        internal static float Seconds { get { return TameKnockoutMath.Seconds(DownSeconds != null ? DownSeconds.Value : TameKnockoutMath.SecondsDefault); } }
        internal static bool HomeOn { get { return WakeHome != null && WakeHome.Value; } }
        /// <summary>
        /// Network time in ticks, the same unit as TicksPerSecond. Without ZNet it is 0, so any
        /// positive stored deadline counts as still ahead.
        /// </summary>
        internal static long Now { get { return ZNet.instance == null ? 0L : ZNet.instance.GetTime().Ticks; } }

        internal static ZDO ZdoOf(Character body)
        {
            // A missing or invalid view gives null, which the callers treat as not down.
            var view = body == null || ViewOf == null ? null : ViewOf(body);
            return view == null || !view.IsValid() ? null : view.GetZDO();
        }

        /// <summary>
        /// Reports false while the feature is off, even if a deadline is still stored.
        /// </summary>
        internal static bool IsDown(Character body)
        {
            if (!On || body == null || body.IsPlayer()) return false;
            var zdo = ZdoOf(body);
            return zdo != null && TameKnockoutMath.Down(zdo.GetLong(DownHash, 0L), Now);
        }

        internal static double LeftOf(Character body)
        {
            var zdo = ZdoOf(body);
            return zdo == null ? 0d : TameKnockoutMath.Left(zdo.GetLong(DownHash, 0L), Now);
        }

        /// <summary>
        /// Sparable already rules out players, untamed creatures, companions, summons and timed
        /// creatures; the mode then decides whether non-pets count.
        /// </summary>
        internal static bool Covered(Character body, ZDO zdo)
        {
            return zdo != null && TameMercy.Sparable(body) && TameKnockoutMath.Covered(ModeNow, TamePets.IsPet(zdo));
        }

        /// <summary>
        /// A hit with no attacker and at least 1e9 total damage. Every patch here lets it through,
        /// and it ends a knockout.
        /// </summary>
        internal static bool AdminBlow(HitData hit)
        {
            return hit != null && hit.GetAttacker() == null && hit.GetTotalDamage() >= TameKnockoutMath.AdminDamage;
        }

        private static void Warn(string what, Exception ex)
        {
            if (_failed) return;
            _failed = true;
            Plugin.Log.LogWarning(what + " tripped up. The game carries on, and this is only logged once. " + ex.Message);
        }

        /// <summary>
        /// Returning true runs the game's own death check; returning false skips it for this frame.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "CheckDeath")]
        private static bool InsteadOfDeath(Character __instance)
        {
            if (__instance == null || __instance.IsPlayer() || !On || !__instance.IsTamed() || __instance.IsDead())
                return true;
            try
            {
                if (__instance.GetHealth() > 0f) return true;
                var view = ViewOf == null ? null : ViewOf(__instance);
                // Only the owner may write the ZDO, so other clients leave the death check to the
                // game.
                if (view == null || !view.IsValid() || !view.IsOwner()) return true;
                var zdo = view.GetZDO();
                long now = Now;
                // A tame that is already down is held at 1 health and cannot die. An admin blow
                // clears the key in Spared before its damage lands, so it reaches LetDie below
                // instead of this branch.
                if (TameKnockoutMath.Down(zdo.GetLong(DownHash, 0L), now))
                {
                    __instance.SetHealth(TameKnockoutMath.Floor);
                    return false;
                }
                if (!Covered(__instance, zdo)) return true;
                HitData hit = LastHitOf == null ? null : LastHitOf(__instance);
                // For example, a non-pet in All mode hit by a butcher weapon dies, while a pet hit
                // by the same blow goes down.
                if (TameKnockoutMath.LetDie(ModeNow, TamePets.IsPet(zdo), TameMercy.ButcherBlow(hit), AdminBlow(hit)))
                    return true;
                GoDown(__instance, zdo, now);
                return false;
            }
            catch (Exception ex)
            {
                Warn("Knocking out a tame", ex);
                return true;
            }
        }

        internal static void GoDown(Character body, ZDO zdo, long now)
        {
            // Health is raised before the deadline is written, so the skipped death check cannot
            // fire again on the same zero health.
            body.SetHealth(TameKnockoutMath.Floor);
            zdo.Set(DownHash, TameKnockoutMath.Until(now, Seconds));
            Settle(body);
            Plugin.Log.LogInfo(body.GetHoverName() + " was knocked out instead of dying and gets up in " + Mathf.RoundToInt(Seconds) + " s.");
            var player = Player.m_localPlayer;
            // The message shows only on the client whose player is within MessageReach, whichever
            // client owns the tame.
            if (player != null && Vector3.Distance(player.transform.position, body.transform.position) <= MessageReach)
                player.Message(MessageHud.MessageType.TopLeft, Loc.T("tamecare_down_msg", body.GetHoverName()));
        }

        /// <summary>
        /// Runs once when the tame goes down and again on every AI tick while it stays down. It
        /// stops movement, drops a MonsterAI target, plays the sleeping animation and dismounts the
        /// local player if that player is riding it.
        /// </summary>
        private static void Settle(Character body)
        {
            BaseAI ai = body.GetBaseAI();
            if (ai != null) ai.StopMoving();
            if (ai is MonsterAI monsterAi && TargetOf != null && TargetOf(monsterAi) != null) TargetOf(monsterAi) = null;
            ZSyncAnimation anim = body.GetZAnim();
            if (anim != null) anim.SetBool(Sleeping, true);
            var player = Player.m_localPlayer;
            if (player != null && TameWindow.Riding(body)) player.StopDoodadControl();
        }

        internal static void Wake(Character body, ZDO zdo)
        {
            // The key and the animation are cleared even with the feature off, so a tame left down
            // after the mode is switched off still gets up; health and homing apply only while the
            // feature is on.
            zdo.Set(DownHash, 0L);
            ZSyncAnimation anim = body.GetZAnim();
            if (anim != null) anim.SetBool(Sleeping, false);
            if (!On) return;
            // For example, a tame with 200 max health waking at 1 comes back with 50.
            float health = TameKnockoutMath.WakeHealth(body.GetHealth(), body.GetMaxHealth());
            body.SetHealth(health);
            bool walked = HomeOn && GoHome(body, zdo);
            Plugin.Log.LogInfo(body.GetHoverName() + " got back up with " + Mathf.RoundToInt(health) + " health" + (walked ? " in its pasture." : "."));
            var player = Player.m_localPlayer;
            if (player != null && Vector3.Distance(player.transform.position, body.transform.position) <= MessageReach)
                player.Message(MessageHud.MessageType.TopLeft, Loc.T("tamecare_up_msg", body.GetHoverName()));
        }

        /// <summary>
        /// Returns true only when CreatureMover actually moved the body.
        /// </summary>
        internal static bool GoHome(Character body, ZDO zdo)
        {
            if (!WorkAreas.On || body == null || zdo == null || body.IsAttached()) return false;
            Vector3 member = WorkAreas.MemberOf(zdo);
            if (member == Vector3.zero) return false;
            float away = Utils.DistanceXZ(body.transform.position, member);
            if (away <= HomeFrom) return false;
            // A pasture more than 60 m away is skipped while PetPacks reports the pack as held.
            if (away > 60f && PetPacks.PackHeld(zdo)) return false;
            var marker = WorkAreas.Find(member);
            // In a loaded zone, a missing marker means the pasture is gone. If the zone is not
            // loaded the marker cannot be checked, so the move goes ahead.
            if (marker == null && ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(member)) return false;
            if (marker != null && !WorkAreas.ForTames(marker.Info.Kind)) return false;
            // Picks a point 2 m from the pasture point on a random heading and snaps it to ground.
            Vector3 spot = Companion.SafeGround(member + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward * 2f);
            return CreatureMover.Move(body, spot, body.transform.rotation);
        }

        /// <summary>
        /// The highest priority makes this run ahead of other UpdateAI prefixes, so they see the
        /// skip.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        private static bool LieStill(MonsterAI __instance, ref bool __result)
        {
            return Still(__instance, ref __result);
        }

        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(AnimalAI), "UpdateAI")]
        private static bool LieStillAnimal(AnimalAI __instance, ref bool __result)
        {
            return Still(__instance, ref __result);
        }

        /// <summary>
        /// Returning true lets the game's AI run; returning false with __result set reports the
        /// update as handled without running it.
        /// </summary>
        private static bool Still(BaseAI __instance, ref bool __result)
        {
            if (__instance == null || BodyOf == null || AiViewOf == null) return true;
            Character body = BodyOf(__instance);
            if (body == null || !body.IsTamed()) return true;
            ZNetView view = AiViewOf(__instance);
            if (view == null || !view.IsValid() || !view.IsOwner()) return true;
            try
            {
                var zdo = view.GetZDO();
                long until = zdo.GetLong(DownHash, 0L);
                if (until == 0L) return true;
                // A dead body has its stale deadline cleared so it is not woken later.
                if (body.IsDead()) { zdo.Set(DownHash, 0L); return true; }
                long now = Now;
                // With the feature off or the time passed, the tame wakes and its AI resumes on
                // this same tick.
                if (!On || !TameKnockoutMath.Down(until, now)) { Wake(body, zdo); return true; }
                // This pulls in a deadline that lies further ahead than the current setting
                // allows. For example, with 500 s left and the setting lowered to 60 s, the
                // deadline becomes now plus 60 s.
                long held = TameKnockoutMath.Held(until, now, Seconds);
                if (held != until) zdo.Set(DownHash, held);
                Settle(body);
                // Keeps health at 1 or above in case something lowered it while the tame was down.
                if (body.GetHealth() < TameKnockoutMath.Floor) body.SetHealth(TameKnockoutMath.Floor);
                __result = true;
                return false;
            }
            catch (Exception ex)
            {
                Warn("Keeping a knocked out tame down", ex);
                return true;
            }
        }

        /// <summary>
        /// Both damage entry points are blocked, so a hit is refused whether it arrives by RPC or
        /// is applied directly.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static bool NoHitsWhileDown(Character __instance, HitData hit)
        {
            return Spared(__instance, hit);
        }

        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        private static bool NoDamageWhileDown(Character __instance, HitData hit)
        {
            return Spared(__instance, hit);
        }

        /// <summary>
        /// Returns false to drop the hit while the tame is down. An admin blow clears the deadline
        /// (only on the owner, who may write the ZDO) and passes through, so CheckDeath then sees
        /// the tame as up and lets it die.
        /// </summary>
        private static bool Spared(Character body, HitData hit)
        {
            if (!On || body == null || body.IsPlayer() || !body.IsTamed()) return true;
            try
            {
                var zdo = ZdoOf(body);
                if (zdo == null || !TameKnockoutMath.Down(zdo.GetLong(DownHash, 0L), Now)) return true;
                if (AdminBlow(hit))
                {
                    if (zdo.IsOwner()) zdo.Set(DownHash, 0L);
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                Warn("Sparing a knocked out tame", ex);
                return true;
            }
        }

        /// <summary>
        /// Only ever turns true into false: a down tame is neither a foe nor treated as having
        /// foes.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), typeof(Character), typeof(Character))]
        private static void NotWhileDown(Character a, Character b, ref bool __result)
        {
            if (!__result || !On) return;
            if ((a != null && a.IsTamed() && IsDown(a)) || (b != null && b.IsTamed() && IsDown(b))) __result = false;
        }

        /// <summary>
        /// Refuses the saddle and tells only the local player who tried to ride why.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Sadle), nameof(Sadle.Interact))]
        private static bool NoRideWhileDown(Sadle __instance, Humanoid character, ref bool __result)
        {
            if (!On || __instance == null) return true;
            Character body = __instance.GetCharacter();
            if (body == null || !IsDown(body)) return true;
            if (character is Player rider && rider == Player.m_localPlayer)
                rider.Message(MessageHud.MessageType.Center, Loc.T("tamecare_down_no_ride", body.GetHoverName()));
            __result = false;
            return false;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
        private static void DownLine(Tameable __instance, ref string __result)
        {
            // Nothing is appended when the game gave no hover text.
            if (!On || __instance == null || string.IsNullOrEmpty(__result)) return;
            try
            {
                Character body = __instance.GetComponent<Character>();
                if (body == null || !body.IsTamed()) return;
                var zdo = ZdoOf(body);
                if (zdo == null) return;
                // The pet line shows whenever the feature is on, whether or not the tame is down.
                if (TamePets.IsPet(zdo))
                    __result += "\n<color=#C8A24A>" + Loc.T("tamecare_pet_hover") + "</color>";
                long until = zdo.GetLong(DownHash, 0L);
                long now = Now;
                // The countdown rounds up, so 12.3 s left shows as 13.
                if (TameKnockoutMath.Down(until, now))
                    __result += "\n<color=#FF9A6A>" + Loc.T("tamecare_down_hover", FermenterTimerPatches.Spell(Math.Ceiling(TameKnockoutMath.Left(until, now)))) + "</color>";
            }
            catch (Exception ex)
            {
                Warn("The knocked out line on a tame", ex);
            }
        }
    }
}
