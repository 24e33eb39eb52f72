/*
 * Steers companion creatures in and around fights and through doors by reading and writing private
 * members of the game's MonsterAI, BaseAI and Character through field references and delegates
 * built once when the class loads. A target reaches the AI through Engage, either directly or
 * through Assist, which first checks alert range, whether the current target is nearer, and
 * whether the companion is willing. Notify passes an owner's call to that owner's companions
 * nearby as an RPC. Tick works with a State kept per companion to follow target and weapon
 * changes, raise a shield, hold a bow drawn and log why no swing lands. MindDoors and KeepDoor
 * open a closed door in the way and close it again afterwards. Follow replaces the plain follow
 * walk, keeping its start and stop hysteresis in a shared static set.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class CompanionFight
    {
        /// <summary>
        /// Each accessor below is checked for null before it is used, so the methods that need one
        /// do nothing, or give up, when it is missing.
        /// </summary>
        private static readonly AccessTools.FieldRef<MonsterAI, Character> TargetOf = SafeAccess.FieldRef<MonsterAI, Character>("m_targetCreature");
        private static readonly AccessTools.FieldRef<MonsterAI, StaticTarget> StaticOf = SafeAccess.FieldRef<MonsterAI, StaticTarget>("m_targetStatic");
        private static readonly AccessTools.FieldRef<MonsterAI, UnityEngine.Vector3> LastSeenAt = SafeAccess.FieldRef<MonsterAI, UnityEngine.Vector3>("m_lastKnownTargetPos");
        private static readonly AccessTools.FieldRef<MonsterAI, bool> BeenThere = SafeAccess.FieldRef<MonsterAI, bool>("m_beenAtLastPos");
        /// <summary>
        /// This one is internal because Follow uses it to get from a BaseAI back to the Character
        /// it drives.
        /// </summary>
        internal static readonly AccessTools.FieldRef<BaseAI, Character> CharacterOf = SafeAccess.FieldRef<BaseAI, Character>("m_character");
        private static readonly AccessTools.FieldRef<Character, bool> BlockingOf = SafeAccess.FieldRef<Character, bool>("m_blocking");
        /// <summary>
        /// These delegates call the game's own SetAlerted, MoveTo and LookAt on a BaseAI, matched
        /// by name and parameter types.
        /// </summary>
        private static readonly System.Action<BaseAI, bool> Alert = SafeAccess.Call<System.Action<BaseAI, bool>>(typeof(BaseAI), "SetAlerted", typeof(bool));
        private static readonly System.Func<BaseAI, float, UnityEngine.Vector3, float, bool, bool> MoveTo = SafeAccess.Call<System.Func<BaseAI, float, UnityEngine.Vector3, float, bool, bool>>(typeof(BaseAI), "MoveTo", typeof(float), typeof(UnityEngine.Vector3), typeof(float), typeof(bool));
        private static readonly System.Action<BaseAI, UnityEngine.Vector3> LookTowards = SafeAccess.Call<System.Action<BaseAI, UnityEngine.Vector3>>(typeof(BaseAI), "LookAt", typeof(UnityEngine.Vector3));

        /// <summary>
        /// Instance IDs of the companion AIs that Follow is currently walking toward the leader.
        /// Being in the set switches Follow to the tighter stop distance, so a companion that has
        /// started walking does not stop and start again at a single threshold.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<int> Moving = new System.Collections.Generic.HashSet<int>();

        // One door a time, and for as long as a stride has it, then the post is walked
        // back to. It stands ajar for a moment after the companion has gone through,
        // and only on the same side of it does it count as one already worked once.
        internal sealed class State
        {
            /// <summary>
            /// The fight and door fields are read and written only by Tick, Guard, Aim, MindDoors
            /// and KeepDoor, and the caller keeps one State for each companion between calls.
            /// </summary>
            public Character Target;
            public ItemDrop.ItemData Weapon;
            public float NextNote;
            public float OwnerFightUntil;
            public bool Blocking;
            public string Aiming;
            public Door Door;
            public float DoorOpenedAt;
            public int DoorSide;
            public bool DoorRepathed;
            public UnityEngine.Vector3 LastSpot;
            public float LastMoved;
            public bool DroppedErrand;
        }

        /// <summary>
        /// Keyed by the humanoid's instance ID and holding the Time.time of its last swing. Tick
        /// reads it to tell whether a swing came in the last 3 s.
        /// </summary>
        private static readonly Dictionary<int, float> LastSwingAt = new Dictionary<int, float>();
        /// <summary>
        /// Throttles Notify: the key mixes the target with the reason, and the value is the
        /// Time.time when that call was last passed on.
        /// </summary>
        private static readonly Dictionary<int, float> LastCall = new Dictionary<int, float>();

        internal static bool Logging => Plugin.CompanionCombatLog != null && Plugin.CompanionCombatLog.Value;

        internal static void Log(string text)
        {
            if (Logging)
            {
                Plugin.Log.LogInfo("Companion combat: " + text);
            }
        }

        // A name has to be read through the localisation before it is put in a log, the
        // raw line from the prefab being no more readable than the translation key.
        internal static string Named(string raw)
        {
            // Null and empty names log as an empty string, and the raw key is used when there is
            // no localisation yet.
            if (string.IsNullOrEmpty(raw))
            {
                return "";
            }
            return Localization.instance == null ? raw : Localization.instance.Localize(raw);
        }

        internal static string Named(Character character)
        {
            return character == null ? "" : Named(character.m_name);
        }

        internal static string Named(ItemDrop.ItemData item)
        {
            return item?.m_shared == null ? "" : Named(item.m_shared.m_name);
        }

        internal static bool IsCompanion(Character character)
        {
            // Companionship is decided only by the creature's group string, so any character put
            // in this group counts, whatever its prefab.
            return character != null && character.m_group == "CysaRaCompanion";
        }

        /// <summary>
        /// The companion is walked with the game's own call.
        /// </summary>
        internal static bool Walk(BaseAI ai, float dt, UnityEngine.Vector3 point, float stopAt, bool run = false)
        {
            // Returns false without moving when the AI or the MoveTo delegate is missing;
            // otherwise it returns whatever the game's MoveTo returns.
            return ai != null && MoveTo != null && MoveTo(ai, dt, point, stopAt, run);
        }

        internal static void Face(BaseAI ai, UnityEngine.Vector3 point)
        {
            if (ai != null && LookTowards != null)
            {
                LookTowards(ai, point);
            }
        }

        /// <summary>
        /// Drops the fight and the thing it was about, and the alert with it.
        /// </summary>
        internal static void Drop(MonsterAI ai)
        {
            // Clearing both the creature target and the static target, and not just one of them,
            // leaves the AI with nothing to attack, and it then drops its alert.
            if (ai == null)
            {
                return;
            }
            if (TargetOf != null)
            {
                TargetOf(ai) = null;
            }
            if (StaticOf != null)
            {
                StaticOf(ai) = null;
            }
            Alert?.Invoke(ai, false);
        }

        private static readonly AccessTools.FieldRef<BaseAI, System.Collections.Generic.List<UnityEngine.Vector3>> PathOf = SafeAccess.FieldRef<BaseAI, System.Collections.Generic.List<UnityEngine.Vector3>>("m_path");
        private static readonly AccessTools.FieldRef<BaseAI, UnityEngine.Vector3> PathTarget = SafeAccess.FieldRef<BaseAI, UnityEngine.Vector3>("m_lastFindPathTarget");
        private static readonly AccessTools.FieldRef<BaseAI, float> PathTime = SafeAccess.FieldRef<BaseAI, float>("m_lastFindPathTime");

        internal static bool Engage(Character self, MonsterAI ai, Character target, string why)
        {
            // All four field references are needed, because a half-written target would leave the
            // AI chasing a stale position.
            if (self == null || ai == null || TargetOf == null || StaticOf == null || LastSeenAt == null || BeenThere == null || !Fair(target))
            {
                return false;
            }
            if (!BaseAI.IsEnemy(self, target))
            {
                return false;
            }
            var behaviour = CompanionBehaviour.For(ai);
            if (behaviour != null && !behaviour.WillFight(target))
            {
                return false;
            }
            // Setting the last known position to where the target stands now, and clearing the
            // been-there flag, makes the AI head for the target rather than for an old spot.
            // Clearing the static target keeps a structure from taking priority.
            TargetOf(ai) = target;
            StaticOf(ai) = null;
            LastSeenAt(ai) = target.transform.position;
            BeenThere(ai) = false;
            Alert?.Invoke(ai, true);
            Log(Named(self) + " goes for " + Named(target) + " " + Vector3.Distance(self.transform.position, target.transform.position).ToString("0.0") + " m away: " + why + ".");
            return true;
        }

        internal static bool Fair(Character target)
        {
            // Players, tamed creatures, other companions and the dead are never valid targets,
            // whatever the reason for the call.
            return target != null && !target.IsDead() && !target.IsPlayer() && !target.IsTamed() && !IsCompanion(target);
        }

        // While the game has a target or the owner has just swung, the companion counts as
        // being in the middle of a fight already.
        internal static bool InFight(State state, MonsterAI ai)
        {
            if (ai != null && ai.GetTargetCreature() != null)
            {
                return true;
            }
            return state != null && Time.time < state.OwnerFightUntil;
        }

        /// <summary>
        /// What comes to a companion of someone else's accord, an alert from the companion
        /// answering a call from its owner being an assist. A target already taken is only
        /// given up when the new one is nearer, or when the new one is preferred.
        /// </summary>
        internal static bool Assist(Character self, MonsterAI ai, Character target, string why, bool preferNew = false)
        {
            // Engage repeats the Fair and IsEnemy checks, but they come first here so that none of
            // the logging below runs for targets that would be refused anyway.
            if (self == null || ai == null || !Fair(target) || !BaseAI.IsEnemy(self, target))
            {
                return false;
            }
            var leader = ai.GetFollowTarget();
            // Range is measured from the leader when there is one, so a companion lagging behind
            // still answers for fights near its owner. For example, with an alert range of 20 m, a
            // target 25 m from the leader is let go even when it is 10 m from the companion.
            Vector3 anchor = leader != null ? leader.transform.position : self.transform.position;
            float far = Vector3.Distance(self.transform.position, target.transform.position);
            if (Vector3.Distance(anchor, target.transform.position) > ai.m_alertRange)
            {
                Log(Named(self) + " let " + Named(target) + " go (" + why + "): it is more than " + ai.m_alertRange.ToString("0") + " m out.");
                return false;
            }
            var now = TargetOf != null ? TargetOf(ai) : null;
            // With a current target 4 m away and a new one 9 m away, the current one is kept
            // unless preferNew is set. A dead current target or the same target never blocks the
            // switch.
            if (!preferNew && now != null && now != target && !now.IsDead() &&
                Vector3.Distance(self.transform.position, now.transform.position) < far)
            {
                return false;
            }
            // This check is done here as well as in Engage so that a refusal gets its own log line
            // explaining why.
            var behaviour = CompanionBehaviour.For(ai);
            if (behaviour != null && !behaviour.WillFight(target))
            {
                Log(Named(self) + " left " + Named(target) + " alone (" + why + "): it is keeping out of trouble or holding its post.");
                return false;
            }
            return Engage(self, ai, target, why);
        }

        internal static void Notify(Player owner, Character target, string why)
        {
            if (owner == null || !Fair(target))
            {
                return;
            }
            // The key uses only the length of the reason, so two reasons of equal length against
            // the same target share one throttle slot.
            int key = target.GetInstanceID() * 31 + why.Length;
            // A second call for the same key within one second is dropped, so repeated hits do not
            // flood the network with RPCs.
            if (LastCall.TryGetValue(key, out float till) && Time.time - till < 1f)
            {
                return;
            }
            // The whole table is emptied once it passes 256 entries rather than pruned, which can
            // let one call through early right after a clear.
            if (LastCall.Count > 256)
            {
                LastCall.Clear();
            }
            // The time is stored before the ZDOID check, so a target without a network ID also
            // starts the one-second throttle.
            LastCall[key] = Time.time;
            var id = target.GetZDOID();
            if (id == ZDOID.None)
            {
                return;
            }
            // Scans every loaded character. Only living companions within 50 m of the owner that
            // have a valid net view are considered, and the RPC goes only to those that
            // CompanionDismiss.BelongsTo matches to this owner.
            foreach (var character in Character.GetAllCharacters())
            {
                if (!IsCompanion(character) || character.IsDead())
                {
                    continue;
                }
                if (Vector3.Distance(character.transform.position, owner.transform.position) > 50f)
                {
                    continue;
                }
                var nview = character.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid())
                {
                    continue;
                }
                var zdo = nview.GetZDO();
                if (CompanionDismiss.BelongsTo(zdo, owner))
                {
                    // Sends the target's ZDOID rather than the Character, since the receiving side
                    // has to find the target on its own machine.
                    nview.InvokeRPC(AssistRpc, id, why);
                }
            }
        }

        internal const string AssistRpc = "MP_CompanionAssist";

        internal const string StruckWhy = "you struck it";

        internal static void Swung(Humanoid humanoid)
        {
            // The whole table is emptied when it grows past 512 entries, which can hide one recent
            // swing from the three-second check in Tick.
            if (LastSwingAt.Count > 512)
            {
                LastSwingAt.Clear();
            }
            LastSwingAt[humanoid.GetInstanceID()] = Time.time;
            if (Logging)
            {
                var weapon = humanoid.GetCurrentWeapon();
                string trigger = CompanionCombat.TriggerFor(weapon?.m_shared?.m_attack);
                var anim = humanoid.GetZAnim();
                // The trigger is sent whether or not the animator has it. This check is only there
                // to warn in the log when the body has no such animation.
                bool played = anim != null && anim.HasParameter(trigger, AnimatorControllerParameterType.Trigger);
                Log(Named(humanoid) + " swings " + (weapon != null ? Named(weapon) : "nothing") + ", animation '" + trigger + "' sent" + (played ? "" : ", but its body has no such animation") + ".");
            }
        }

        /// <summary>
        /// Returns at once for a dead companion or a missing argument, leaving State untouched. A
        /// dead target is treated like no target, so the change log and battle voice fire when the
        /// game's target dies.
        /// </summary>
        internal static void Tick(State state, Character self, Humanoid humanoid, MonsterAI ai)
        {
            if (state == null || self == null || humanoid == null || ai == null || self.IsDead())
            {
                return;
            }
            var target = ai.GetTargetCreature();
            if (target != null && target.IsDead())
            {
                target = null;
            }

            if (target != state.Target)
            {
                if (target != null)
                {
                    Log(Named(self) + " has a target: " + Named(target) + " " + Vector3.Distance(self.transform.position, target.transform.position).ToString("0.0") + " m away.");
                    CompanionVoice.Battle(self);
                    // Pushing the next not-swinging note 3 s out gives a fresh target time to be
                    // reached and swung at before a complaint is logged.
                    state.NextNote = Time.time + 3f;
                }
                else if (state.Target != null)
                {
                    Log(Named(self) + " has no target any more.");
                }
                state.Target = target;
            }

            var weapon = humanoid.GetCurrentWeapon();
            // Weapons are compared by reference, so re-equipping the same item does not count as a
            // change.
            if (!ReferenceEquals(weapon, state.Weapon))
            {
                state.Weapon = weapon;
                if (weapon?.m_shared != null && Logging)
                {
                    Log(Named(self) + " picks " + Named(weapon) + " (" + (CompanionCombat.IsRangedWeapon(weapon) ? "ranged" : "melee") + ", reach " + weapon.m_shared.m_aiAttackRange.ToString("0.#") + " m, animation '" + CompanionCombat.TriggerFor(weapon.m_shared.m_attack) + "')" +
                        (target != null ? " against " + Named(target) + " " + Vector3.Distance(self.transform.position, target.transform.position).ToString("0.0") + " m away" : "") + ".");
                }
            }

            // Guard and Aim run on every tick with a target or without one, so the shield comes
            // down and the bow is lowered when the target goes.
            Guard(state, self, humanoid, target);
            Aim(state, humanoid, weapon, target);

            if (target != null && weapon != null && Logging && Time.time >= state.NextNote)
            {
                state.NextNote = Time.time + 3f;
                // The log only fires when there was no swing in the last 3 s, checked at most
                // every 3 s, so a companion that swings regularly stays silent.
                bool swung = LastSwingAt.TryGetValue(humanoid.GetInstanceID(), out float at) && (Time.time - at) <= 3f;
                if (!swung)
                {
                    Log(Named(self) + " is not swinging at " + Named(target) + ": " + WhyNot(self, humanoid, ai, weapon, target) + ".");
                }
            }
        }

        /// <summary>
        /// Each check is tried in turn and the first one that fails is reported, so the order
        /// matters: a bow with no arrows reports ammo even when it is also out of reach. Falls
        /// through to a generic stagger reason when every check passes.
        /// </summary>
        private static string WhyNot(Character self, Humanoid humanoid, MonsterAI ai, ItemDrop.ItemData weapon, Character target)
        {
            var shared = weapon.m_shared;
            // Reach is measured to the target's edge. A target 6 m away with a 0.5 m radius is 5.5
            // m off, and against a 2 m reach it reports out of reach.
            float far = Vector3.Distance(target.transform.position, self.transform.position) - target.GetRadius();
            string trigger = CompanionCombat.TriggerFor(shared.m_attack);
            var anim = self.GetZAnim();

            if (shared.m_attack == null || trigger.Length == 0)
            {
                return Named(shared.m_name) + " has no attack";
            }
            if (anim != null && !anim.HasParameter(trigger, AnimatorControllerParameterType.Trigger))
            {
                return "its body has no '" + trigger + "' animation for " + Named(shared.m_name);
            }
            // A bow with nothing to shoot is a swing that touches nothing.
            if (!string.IsNullOrEmpty(shared.m_ammoType) && humanoid.GetInventory().GetAmmoItem(shared.m_ammoType, null) == null)
            {
                return "nothing to shoot, put " + shared.m_ammoType + " in its bag";
            }
            if (far > shared.m_aiAttackRange)
            {
                return "out of reach, " + far.ToString("0.0") + " m off with a reach of " + shared.m_aiAttackRange.ToString("0.#") + " m";
            }
            if (!ai.CanSeeTarget(target))
            {
                return "it can't see it";
            }
            if (!ai.IsAlerted())
            {
                return "not alerted yet";
            }
            // The interval is measured from the weapon's own last attack time, so a swing made
            // under another holder also counts.
            if (Time.time - weapon.m_lastAttackTime < shared.m_aiAttackInterval)
            {
                return "waiting between swings";
            }
            if (!ai.IsLookingAt(target.transform.position, shared.m_aiAttackMaxAngle, shared.m_aiInvertAngleCheck))
            {
                return "still turning to face it";
            }
            if (self.InAttack())
            {
                return "already mid swing";
            }
            if (!ai.CanUseAttack(weapon))
            {
                return "the weapon can't be used here, swimming maybe";
            }
            return "the game held the swing back, staggered or knocked about";
        }

        private static void Guard(State state, Character self, Humanoid humanoid, Character target)
        {
            var off = humanoid.LeftItem;
            // The shield goes up only when the companion is not attacking itself, the target is
            // mid-attack, and the target's edge is under 5 m away. Otherwise it comes down.
            bool wants = off != null &&
                         off.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield &&
                         target != null &&
                         !self.InAttack() &&
                         target.InAttack() &&
                         Vector3.Distance(target.transform.position, self.transform.position) - target.GetRadius() < 5f;
            if (wants != state.Blocking)
            {
                state.Blocking = wants;
                if (wants)
                {
                    Log(Named(self) + " raises its shield against " + Named(target) + ".");
                }
            }
            // The blocking flag is written straight onto the character every tick in which it
            // differs, not only when the wish changes, so anything else that resets it is
            // overridden on the next tick.
            if (BlockingOf != null && BlockingOf(self) != wants)
            {
                BlockingOf(self) = wants;
            }
        }

        private static void Aim(State state, Humanoid humanoid, ItemDrop.ItemData weapon, Character target)
        {
            // Only a ranged weapon with an attack and a target gives a draw animation name to
            // hold, and an empty name counts as nothing to hold.
            string wanted = target != null && weapon?.m_shared?.m_attack != null && CompanionCombat.IsRangedWeapon(weapon)
                ? weapon.m_shared.m_attack.m_drawAnimationState
                : null;
            if (string.IsNullOrEmpty(wanted))
            {
                wanted = null;
            }
            // Nothing is written to the animator while the wanted state is unchanged, so each bool
            // is toggled once per change.
            if (wanted == state.Aiming)
            {
                return;
            }
            var anim = humanoid.GetZAnim();
            if (anim != null)
            {
                // The old draw bool is cleared before the new one is set, so switching from one
                // bow to another never leaves two draw states raised.
                if (state.Aiming != null && anim.HasParameter(state.Aiming, AnimatorControllerParameterType.Bool))
                {
                    anim.SetBool(state.Aiming, false);
                }
                if (wanted != null && anim.HasParameter(wanted, AnimatorControllerParameterType.Bool))
                {
                    anim.SetBool(wanted, true);
                }
                // Aiming is only recorded when there is an animator, so with no animator the
                // change is tried again on the next tick.
                state.Aiming = wanted;
            }
        }
        #region Doors

        /// <summary>
        /// Opens at most one door at a time. While a door is held, only KeepDoor runs, and the
        /// search for a new door resumes only after KeepDoor lets the held one go.
        /// </summary>
        internal static void MindDoors(State state, Character self, MonsterAI ai, bool errand)
        {
            if (state == null || self == null || ai == null)
            {
                return;
            }
            Vector3 position = self.transform.position;
            // LastMoved is refreshed only once the companion has moved more than 0.5 m from the
            // last recorded spot, so shuffling in place still counts as stalled.
            if (Vector3.Distance(position, state.LastSpot) > 0.5f)
            {
                state.LastSpot = position;
                state.LastMoved = Time.time;
            }
            if (state.Door != null)
            {
                KeepDoor(state, self, ai, position);
                return;
            }

            Vector3 goal;
            // No door is looked for when there is no heading or the goal is already close; see
            // Heading for the distances.
            if (!Heading(self, ai, position, errand, out goal))
            {
                return;
            }

            // A companion that has not moved 0.5 m in 1.5 s is stalled and may also open a door
            // beside it, not only one ahead.
            bool stalled = Time.time - state.LastMoved >= 1.5f;
            Vector3 ahead = Flat(goal - position);
            Vector3 along = ahead;

            var route = PathOf != null ? PathOf(ai) : null;
            if (route != null && route.Count > 0)
            {
                Vector3 next = Flat(route[0] - position);
                // The first path point is used as the direction only when it is more than 0.2 m
                // away, since a point underfoot gives no usable direction.
                if (next.sqrMagnitude > 0.04f)
                {
                    along = next;
                }
            }

            Vector3 velocity = Flat(self.GetVelocity());
            ahead.Normalize();
            along.Normalize();
            // Velocity counts as a direction only above 0.5 m/s, so drifting while standing does
            // not point anywhere.
            bool moving = velocity.sqrMagnitude > 0.25f;
            if (moving)
            {
                velocity.Normalize();
            }

            long owner = CompanionSense.OwnerId(self.GetComponent<ZNetView>());
            Door door = null;
            float nearest = float.MaxValue;
            // The sphere has a 3 m radius and is centred 1 m above the feet. DoorHits holds 32
            // colliders, so only the first 32 found are considered.
            int count = Physics.OverlapSphereNonAlloc(position + Vector3.up, 3f, DoorHits, DoorMask);
            for (int i = 0; i < count; i++)
            {
                var collider = DoorHits[i];
                Door candidate = collider != null ? collider.GetComponentInParent<Door>() : null;
                // Several colliders of one door are found separately, so a door already chosen is
                // skipped. Doors needing a key, doors that cannot be closed, and doors PieceAccess
                // marks hand-only are never opened.
                if (candidate == null || candidate == door || candidate.m_keyItem != null || candidate.m_canNotBeClosed || PieceAccess.HandOnly(candidate))
                {
                    continue;
                }
                Vector3 to = Flat(candidate.transform.position - position);
                float far = to.magnitude;
                if (far >= nearest)
                {
                    continue;
                }
                Vector3 towards = far > 0.01f ? to / far : Vector3.zero;
                // A door counts as in the way when it is within 1.2 m, or within 60 degrees (a dot
                // product above 0.5) of the path, the goal or the motion, or within 2.2 m while
                // stalled.
                bool reaching = far < 1.2f ||
                                Vector3.Dot(towards, along) > 0.5f ||
                                Vector3.Dot(towards, ahead) > 0.5f ||
                                moving && Vector3.Dot(towards, velocity) > 0.5f ||
                                stalled && far < 2.2f;
                if (!reaching)
                {
                    continue;
                }

                var nview = candidate.GetComponent<ZNetView>();
                // Only doors whose stored state is 0 are taken, so an open door is never swung
                // again.
                if (nview == null || !nview.IsValid() || nview.GetZDO().GetInt(ZDOVars.s_state, 0) != 0)
                {
                    continue;
                }
                // Access is checked for the owner, not the companion, so a companion opens only
                // doors its owner could open under the guard stone rules and PieceAccess.
                if (candidate.m_checkGuardStone && !CompanionSense.OwnerCanAccess(candidate.transform.position, owner))
                {
                    continue;
                }
                if (!PieceAccess.MayUse(candidate, owner))
                {
                    continue;
                }
                door = candidate;
                nearest = far;
            }

            if (door == null)
            {
                return;
            }
            // Opens away from whoever is there, the way the door itself swings.
            Vector3 offset = position - door.transform.position;
            // front is true when the companion stands behind the door's forward side, and it is
            // passed to UseDoor so the door swings away from it.
            bool front = Vector3.Dot(door.transform.forward, offset.normalized) < 0f;
            door.GetComponent<ZNetView>().InvokeRPC("UseDoor", front);
            state.Door = door;
            state.DoorOpenedAt = Time.time;
            // The side the companion stood on when opening is kept, so that KeepDoor can tell when
            // it has crossed.
            state.DoorSide = Side(door, position);
            state.DoorRepathed = false;
            state.LastMoved = Time.time;
            // The path is made stale at once, and again in KeepDoor after 1.5 s, since the first
            // search may still see the door closed.
            Repath(ai);
            Log(Named(self) + " opened a door on its way.");
        }
        private static void KeepDoor(State state, Character self, MonsterAI ai, Vector3 position)
        {
            var door = state.Door;
            var nview = door.GetComponent<ZNetView>();
            // A door whose net view is gone is simply forgotten, with nothing closed.
            if (nview == null || !nview.IsValid())
            {
                state.Door = null;
                return;
            }
            float for_ = Time.time - state.DoorOpenedAt;
            if (!state.DoorRepathed && for_ > 1.5f)
            {
                // The path over it is not planned until the door shows as open, so it is
                // planned again once it is.
                state.DoorRepathed = true;
                Repath(ai);
            }

            float far = Utils.DistanceXZ(position, door.transform.position);
            // Through means the companion is on the other side of the door's plane and more than
            // 1.5 m from it on the flat. Standing just past the hinge does not count.
            bool done = Side(door, position) != state.DoorSide && far > 1.5f;
            // The door is let go when the companion is over 6 m from it, after 30 s, or after 8 s
            // if it has not moved for 5 s. A companion stuck on the same side therefore does not
            // hold the door forever.
            bool abandoned = far > 6f || for_ > 30f || (for_ > 8f && Time.time - state.LastMoved > 5f);
            // The door is held at least 1 s in all cases. For example, opened at 10 s and crossed
            // 1.8 m by 12 s, it is closed at 12 s.
            if (for_ < 1f || (!done && !abandoned))
            {
                return;
            }
            // The door is closed only if it still shows open and nobody stands in the doorway. The
            // companion lets the door go either way, so a door left open here is not retried.
            if (nview.GetZDO().GetInt(ZDOVars.s_state, 0) != 0 && !SomeoneInDoorway(door, self))
            {
                nview.InvokeRPC("UseDoor", false);
            }
            state.Door = null;
        }
        private static bool SomeoneInDoorway(Door door, Character self)
        {
            Vector3 at = door.transform.position;
            // Any player within 2.5 m of the door counts, as does any other living character
            // within 1.6 m on the flat and 2.5 m in height.
            if (Player.GetClosestPlayer(at, 2.5f) != null)
            {
                return true;
            }
            foreach (var character in Character.GetAllCharacters())
            {
                if (character == null || character == self || character.IsDead())
                {
                    continue;
                }
                if (Utils.DistanceXZ(character.transform.position, at) < 1.6f &&
                    Mathf.Abs(character.transform.position.y - at.y) < 2.5f)
                {
                    return true;
                }
            }
            return false;
        }
        // The spot a companion is on its way to: the creature in front of it, the errand,
        // the leader, or its post.
        private static bool Heading(Character self, MonsterAI ai, Vector3 position, bool errand, out Vector3 goal)
        {
            // Checked in order, the first that applies wins. Each returns false when already close
            // enough (2.5 m, 2.5 m, 3 m, 4 m), and then no door is looked for.
            goal = position;
            var target = ai.GetTargetCreature();
            if (target != null)
            {
                goal = target.transform.position;
                return Utils.DistanceXZ(position, goal) > 2.5f;
            }
            // An errand path target counts only within 6 s of the last path search. After Repath
            // writes -10 this branch is skipped until that time is written again. When the errand
            // goal is close, the search falls through to the leader.
            if (errand && PathTarget != null && PathTime != null && Time.time - PathTime(ai) < 6f)
            {
                goal = PathTarget(ai);
                if (Utils.DistanceXZ(position, goal) > 2.5f)
                {
                    return true;
                }
            }
            var follow = ai.GetFollowTarget();
            if (follow != null)
            {
                goal = follow.transform.position;
                return Utils.DistanceXZ(position, goal) > 3f;
            }
            var nview = self.GetComponent<ZNetView>();
            var zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            // The patrol point falls back to the current position when it is unset, which is then
            // within 4 m and gives no heading.
            if (zdo != null && zdo.GetBool(ZDOVars.s_patrol, false))
            {
                goal = zdo.GetVec3(ZDOVars.s_patrolPoint, position);
                return Utils.DistanceXZ(position, goal) > 4f;
            }
            return false;
        }
        private static int DoorMask
        {
            get
            {
                // -1 marks the mask as not yet built, so it is built on first use only.
                if (_doorMask == -1)
                {
                    _doorMask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "Default_small");
                }
                return _doorMask;
            }
        }

        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            return v;
        }

        private static int Side(Door door, Vector3 position)
        {
            // A point on the door's plane counts as the front side, 1.
            return Vector3.Dot(door.transform.forward, position - door.transform.position) < 0f ? -1 : 1;
        }

        private static void Repath(MonsterAI ai)
        {
            if (PathTime != null)
            {
                // -10 lies before any game time, so the AI's last path search looks long out of
                // date.
                PathTime(ai) = -10f;
            }
        }
        // Whether the leader is busy at a bench, in its inventory, or sitting.
        private static bool LeaderAtWork(GameObject go)
        {
            var player = go != null ? go.GetComponent<Player>() : null;
            if (player == null)
            {
                return false;
            }
            // The inventory screen and crafting station can only be read for the local player, so
            // a remote leader counts as at work only when sitting.
            if (player == Player.m_localPlayer)
            {
                return InventoryGui.IsVisible() || player.GetCurrentCraftingStation() != null || player.IsSitting();
            }
            return player.IsSitting();
        }

        /// <summary>
        /// Returns true, leaving the walk to the caller, when there is no companion AI, no player
        /// to follow, or no MoveTo delegate. Returns false once it has moved or stopped the
        /// companion itself.
        /// </summary>
        internal static bool Follow(BaseAI ai, GameObject go, float dt)
        {
            Character self = ai != null && CharacterOf != null ? CharacterOf(ai) : null;
            if (self == null || go == null || MoveTo == null || !IsCompanion(self) || go.GetComponent<Player>() == null)
            {
                return true;
            }
            int who = ai.GetInstanceID();
            float removed = Vector3.Distance(go.transform.position, ai.transform.position);
            bool moving = Moving.Contains(who);

            // Stepping aside is tried only within 6 m of the leader, and it takes over the whole
            // update when it moves the companion.
            if (removed < 6f && CompanionRoom.StepAside(ai, self, dt))
            {
                Moving.Remove(who);
                return false;
            }

            // While the leader is at work the companion keeps a berth, drawing back when it
            // is too close and standing still when it is near enough.
            if (LeaderAtWork(go))
            {
                if (removed < 2.4f)
                {
                    Vector3 away = ai.transform.position - go.transform.position;
                    away.y = 0f;
                    // When the companion stands right on the leader there is no away direction, so
                    // it backs off behind the leader instead.
                    if (away.sqrMagnitude < 0.01f)
                    {
                        away = -go.transform.forward;
                    }
                    self.SetWalk(true);
                    // Walks to a spot 3.6 m from the leader, further out than the 2.4 m trigger,
                    // so one back-off leaves room before the next one.
                    MoveTo(ai, dt, go.transform.position + away.normalized * 3.6f, 0.3f, false);
                    return false;
                }
                // Between 2.4 m and 5 m from a leader at work the companion stands still, past 5 m
                // it follows as usual.
                if (removed < 5f)
                {
                    Moving.Remove(who);
                    self.SetWalk(false);
                    ai.StopMoving();
                    return false;
                }
            }

            float keep = CompanionPrefs.Of(self).Follow;
            // Hysteresis on the follow distance: with a Follow preference of 3 m, a standing
            // companion stays until the leader is 2.8 m away, then walks until within 1.6 m. The
            // floors of 1.6 m and 1.2 m hold for small preferences.
            if (removed < (moving ? Mathf.Max(1.2f, keep - 1.4f) : Mathf.Max(1.6f, keep - 0.2f)))
            {
                if (moving)
                {
                    Moving.Remove(who);
                }
                self.SetWalk(false);
                ai.StopMoving();
                return false;
            }

            if (!moving)
            {
                // The set is emptied when it grows past 512 entries, which can make a walking
                // companion stop at the looser distance once.
                if (Moving.Count > 512)
                {
                    Moving.Clear();
                }
                Moving.Add(who);
            }
            var behaviour = CompanionBehaviour.For(ai);
            // With a 3 m preference it runs beyond 8 m or while fleeing, walks within 4.5 m, and
            // moves at the normal pace in between.
            bool run = removed > keep + 5f || (behaviour != null && behaviour.Fleeing);
            self.SetWalk(!run && removed < keep + 1.5f);
            MoveTo(ai, dt, go.transform.position, 0f, run);
            return false;
        }
        /// <summary>
        /// Starts at -1 so DoorMask builds the layer mask on first use.
        /// </summary>
        private static int _doorMask = -1;
        /// <summary>
        /// Reused on every door search, so finding doors needs no new array each time.
        /// </summary>
        private static readonly Collider[] DoorHits = new Collider[32];
        #endregion
    }
}
