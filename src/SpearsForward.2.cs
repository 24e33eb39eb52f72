/*
 * Replaces the primary attack of spears that poke with a cloned forward thrust, paces the thrust
 * clip for the local player, and turns the held spear to point ahead. Apply runs after
 * ObjectDB.Awake and CopyOtherDB, and on every ConfigSync.Changed once Init has subscribed it. It
 * undoes the previous swaps, empties Changed and ChangedNames, then calls Turn on each item prefab
 * and each supporter legendary prefab. Original, Fits, Refit and Changes all read Changed, so
 * callers can still reach a spear's own attack while the thrust sits in m_attack. Two animator
 * postfixes set speed from ThrustTime and PhaseSpeed, and the VisEquipment postfix attaches a
 * SpearHold to right-hand spears.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CysaRa.Content
{
    // Spears point where they are aimed: a spear's poke is swapped for a forward thrust with a
    // longer reach at chest height, the thrust clip is paced by phase, and the spear in the right
    // hand is turned to point ahead.
    [HarmonyPatch]
    internal static class SpearsForward
    {
        internal const string SettingName = "Spears thrust forward";

        /// <summary>
        /// Attack animation name that Turn writes onto each cloned thrust.
        /// </summary>
        internal const string Thrust = "sword_secondary";

        /// <summary>
        /// Animation name that marks a spear as a candidate in Fits; SpearHold also compares a
        /// legend's current attack against it.
        /// </summary>
        internal const string Poke = "spear_poke";

        /// <summary>
        /// These four values overwrite range, height, angle and ray width on the clone in Turn.
        /// </summary>
        internal const float Reach = 3.2f;
        internal const float Height = 1f;
        internal const float Angle = 30f;
        internal const float RayWidth = 0.4f;

        // Animator speeds for the windup, the strike and the recovery of the thrust clip.
        internal const float WindUp = 0.3f;
        internal const float Strike = 1.2f;
        internal const float Recover = 0.25f;

        // The Spears skill speeds the thrust up by at most this fraction.
        internal const float SkillLift = 0.1f;

        // Where in the clip (normalized time) the strike and the recovery begin.
        internal const float StrikeFrom = 0.3f;
        /// <summary>
        /// Example: a clip at normalized time 0.4 is past StrikeFrom but not RecoverFrom, so it
        /// runs at Strike speed 1.2.
        /// </summary>
        internal const float RecoverFrom = 0.55f;

        /// <summary>
        /// Clip name that Throwing looks for; while it plays, SpearHold keeps the spear in its
        /// attached pose.
        /// </summary>
        private const string ThrowClip = "throw_spear";

        /// <summary>
        /// Clip name Holds searches for; ThrustTime reports a time only while this clip is current
        /// or is the target of a transition.
        /// </summary>
        private const string ThrustClip = "Sword-Attack-R4";

        /// <summary>
        /// The harpoon pokes, but Fits rejects it by this name.
        /// </summary>
        private const string Harpoon = "$item_spear_chitin";
        private const string Fang = "$item_spear_wolffang";
        /// <summary>
        /// A legend is matched on its Base against FangBase, a plain spear on its name against
        /// Fang; either match selects the longer FangShift in SpearHold.
        /// </summary>
        private const string FangBase = "SpearWolfFang";

        internal static Synced<bool> Enabled;

        /// <summary>
        /// Set by the first Init call, so Apply is added to ConfigSync.Changed only once.
        /// </summary>
        private static bool _hooked;
        /// <summary>
        /// Shared by both catch blocks, so only the first failure, from Apply or from HoldAhead, is
        /// logged.
        /// </summary>
        private static bool _told;

        // The swapped-out originals and their thrusts, by shared data.
        private sealed class Pair
        {
            /// <summary>
            /// Own is the attack Original returned when the spear was turned; Thrust is its
            /// modified clone.
            /// </summary>
            public Attack Own;
            public Attack Thrust;
        }

        /// <summary>
        /// Keyed by the SharedData reference; emptied and rebuilt on every Apply.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, Pair> Changed =
            new Dictionary<ItemDrop.ItemData.SharedData, Pair>();

        /// <summary>
        /// When the field cannot be found this stays null, and both pacing postfixes then do
        /// nothing.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, bool> Secondary =
            SafeAccess.FieldRef<Humanoid, bool>("m_currentAttackIsSecondary");

        internal static bool On
        {
            get { return Enabled != null && Enabled.Value; }
        }

        internal static int Count
        {
            get { return Changed.Count; }
        }

        internal static void Init()
        {
            if (_hooked)
            {
                return;
            }

            _hooked = true;
            ConfigSync.Changed += Apply;
        }

        // The attack this mod thrusts from: the spear's own, never a swapped one.
        internal static Attack Original(ItemDrop.ItemData.SharedData shared)
        {
            if (shared == null)
            {
                return null;
            }

            Pair pair;
            if (Changed.TryGetValue(shared, out pair) && pair != null)
            {
                return pair.Own;
            }

            // Not turned this pass: the legend swing from LegendForms when it returns one,
            // otherwise whatever m_attack holds now.
            return LegendForms.OwnSwing(shared) ?? shared.m_attack;
        }

        // The one test of what this mod thrusts: spears that poke, bar the harpoon, and of the
        // "MP_" prefabs only the supporter legendaries.
        internal static bool Fits(ItemDrop.ItemData.SharedData shared, string prefab)
        {
            // Fits goes through Original, so a spear that has already been turned still fits even
            // though m_attack now carries the thrust animation.
            Attack own = Original(shared);
            return own != null && shared.m_skillType == Skills.SkillType.Spears &&
                   own.m_attackAnimation == Poke && shared.m_name != Harpoon &&
                   (!(prefab ?? "").StartsWith("MP_", StringComparison.Ordinal) ||
                    SupporterLegendaries.Of(shared) != null);
        }

        /// <summary>
        /// The thrust is put back only while m_attack still holds the exact original instance; any
        /// other attack found there is left alone.
        /// </summary>
        internal static void Refit(ItemDrop.ItemData.SharedData shared)
        {
            Pair pair;
            if (On && shared != null && Changed.TryGetValue(shared, out pair) && pair != null &&
                shared.m_attack == pair.Own)
            {
                shared.m_attack = pair.Thrust;
            }
        }

        private static void Turn(ItemDrop.ItemData.SharedData shared, string prefab)
        {
            // The ContainsKey guard means a SharedData reached both from m_items and from a legend
            // is turned only once.
            if (shared == null || Changed.ContainsKey(shared) || !Fits(shared, prefab))
            {
                return;
            }

            Attack original = Original(shared);
            // Only these five fields change on the clone, so the original Attack object stays
            // intact and can be restored.
            Attack thrust = original.Clone();
            thrust.m_attackAnimation = Thrust;
            thrust.m_attackRange = Reach;
            thrust.m_attackHeight = Height;
            thrust.m_attackAngle = Angle;
            thrust.m_attackRayWidth = RayWidth;

            // Names are recorded so that Changes also recognises other SharedData objects carrying
            // the same name.
            if (!string.IsNullOrEmpty(shared.m_name))
            {
                ChangedNames.Add(shared.m_name);
            }

            Changed[shared] = new Pair { Own = original, Thrust = thrust };
            // When Original came from LegendForms and m_attack holds something else, the pair is
            // still recorded, but m_attack is not replaced.
            if (shared.m_attack == original)
            {
                shared.m_attack = thrust;
            }
        }

        // Names of every changed spear, so copies of the same item are recognised too.
        private static readonly HashSet<string> ChangedNames = new HashSet<string>();

        /// <summary>
        /// The pacing postfixes use this on the held weapon, which may be a separate SharedData
        /// with the same name.
        /// </summary>
        internal static bool Changes(ItemDrop.ItemData.SharedData shared)
        {
            return shared != null &&
                   (Changed.ContainsKey(shared) ||
                    (!string.IsNullOrEmpty(shared.m_name) && ChangedNames.Contains(shared.m_name)));
        }

        /// <summary>
        /// Low priority makes this postfix run after postfixes of higher priority on the same
        /// method.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Low)]
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static void AfterAwake()
        {
            Apply();
        }

        [HarmonyPostfix]
        [HarmonyPriority(Priority.Low)]
        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        private static void AfterCopy()
        {
            Apply();
        }

        // Idempotent: restores whatever was changed last pass, then decides again from the items
        // and the setting as they stand. Never throws — the caller is the game's own init.
        internal static void Apply()
        {
            try
            {
                foreach (KeyValuePair<ItemDrop.ItemData.SharedData, Pair> entry in Changed)
                {
                    // A spear is restored only if it still holds this pass's thrust, so an attack
                    // set by something else is not undone.
                    if (entry.Key != null && entry.Value != null && entry.Key.m_attack == entry.Value.Thrust)
                    {
                        entry.Key.m_attack = entry.Value.Own;
                    }
                }

                // Clearing happens before the On check, so when the setting is off every spear
                // ends restored and nothing is recorded.
                Changed.Clear();
                ChangedNames.Clear();

                ObjectDB db = ObjectDB.instance;
                if (!On || db == null || db.m_items == null)
                {
                    return;
                }

                foreach (GameObject prefab in db.m_items)
                {
                    // A null prefab, or one without an ItemDrop, passes null, and Turn returns at
                    // once.
                    Turn(prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null,
                        prefab != null ? prefab.name : null);
                }

                // Legend prefabs that are also in m_items are skipped by Turn's ContainsKey guard.
                foreach (Legend legend in SupporterLegendaries.All)
                {
                    GameObject prefab = legend?.Made;
                    Turn(prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null,
                        prefab != null ? prefab.name : null);
                }

                if (Changed.Count > 0)
                {
                    Plugin.Log.LogInfo(
                        "Spears thrust forward: " + Changed.Count + " spears now point ahead and thrust at chest height.");
                }
            }
            catch (Exception exception)
            {
                if (!_told)
                {
                    _told = true;
                    Plugin.Log.LogWarning(
                        "Spears thrust forward tripped up, so spears stay as the game made them. This is only logged once. " +
                        exception.Message);
                }
            }
        }

        /// <summary>
        /// A single buffer reused by Throwing and ThrustTime; each clears it before filling it.
        /// </summary>
        private static readonly List<AnimatorClipInfo> Clips = new List<AnimatorClipInfo>();

        // Whether the animator is playing the spear throw clip.
        internal static bool Throwing(Animator animator)
        {
            if (animator == null || !animator.isActiveAndEnabled)
            {
                return false;
            }

            Clips.Clear();
            animator.GetCurrentAnimatorClipInfo(0, Clips);
            foreach (AnimatorClipInfo clip in Clips)
            {
                if (clip.clip != null && clip.clip.name == ThrowClip)
                {
                    return true;
                }
            }
            return false;
        }

        private static bool Holds(List<AnimatorClipInfo> clips)
        {
            foreach (AnimatorClipInfo clip in clips)
            {
                if (clip.clip != null && clip.clip.name == ThrustClip)
                {
                    return true;
                }
            }
            return false;
        }

        // How far the thrust clip is through, in normalized time — or -1 when it is not playing.
        // A transition into the thrust already counts.
        internal static float ThrustTime(Animator animator)
        {
            if (animator == null)
            {
                return -1f;
            }

            Clips.Clear();
            // During a transition the next state's time is used, so pacing already starts while
            // blending into the thrust; if the transition leads elsewhere, the current state is
            // checked instead.
            if (animator.IsInTransition(0))
            {
                animator.GetNextAnimatorClipInfo(0, Clips);
                if (Holds(Clips))
                {
                    return animator.GetNextAnimatorStateInfo(0).normalizedTime;
                }
                Clips.Clear();
            }

            animator.GetCurrentAnimatorClipInfo(0, Clips);
            // Normalized time can pass 1, and PhaseSpeed returns Recover for any value from 0.55
            // up.
            return Holds(Clips) ? animator.GetCurrentAnimatorStateInfo(0).normalizedTime : -1f;
        }

        internal static float Lift(Player player)
        {
            // Example: a Spears skill factor of 0.5 gives 1 + 0.5 × 0.1 = 1.05; with no player the
            // result is 1.
            return 1f + (player != null ? Mathf.Clamp01(player.GetSkillFactor(Skills.SkillType.Spears)) : 0f) * SkillLift;
        }

        // The animator speed for the phase of the thrust the clip is in.
        internal static float PhaseSpeed(float time)
        {
            // Example: time 0.1 gives WindUp 0.3, time 0.4 gives Strike 1.2, and time 0.8 gives
            // Recover 0.25.
            if (time >= RecoverFrom)
            {
                return Recover;
            }
            return time >= StrikeFrom ? Strike : WindUp;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(CharacterAnimEvent), "Speed")]
        private static void QuickerThrust(Character ___m_character, Animator ___m_animator, float speedScale)
        {
            // A speedScale of 0.01 or less is skipped because it is the divisor further down.
            if (!On || ___m_animator == null || Changed.Count == 0 || speedScale <= 0.01f)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null || ___m_character != player ||
                Secondary == null || Secondary(player))
            {
                return;
            }

            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            if (weapon == null || !Changes(weapon.m_shared))
            {
                return;
            }

            float time = ThrustTime(___m_animator);
            if (time < 0f)
            {
                return;
            }

            // Example: speed 1.5, speedScale 1.5, phase 1.2 and lift 1.05 give 1.5 × 1.2 × 1.05 /
            // 1.5 = 1.26.
            ___m_animator.speed = ___m_animator.speed * PhaseSpeed(time) * Lift(player) / speedScale;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(CharacterAnimEvent), "CustomFixedUpdate")]
        private static void HoldThrustPace(Character ___m_character, Animator ___m_animator, float ___m_pauseTimer)
        {
            // While m_pauseTimer is above zero, the animator speed is not touched.
            if (!On || ___m_animator == null || Changed.Count == 0 || ___m_pauseTimer > 0f)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null || ___m_character != player ||
                Secondary == null || Secondary(player))
            {
                return;
            }

            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            if (weapon == null || !Changes(weapon.m_shared))
            {
                return;
            }

            float time = ThrustTime(___m_animator);
            if (time < 0f)
            {
                return;
            }

            // Unlike QuickerThrust, this sets the speed outright, ignoring the current speed, on
            // every fixed update the thrust plays.
            ___m_animator.speed = PhaseSpeed(time) * Lift(player);
        }

        // The spear in the right hand: every view of a held weapon is instantiated through
        // VisEquipment.AttachItem, so a SpearHold is added there.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(VisEquipment), "AttachItem")]
        private static void HoldAhead(VisEquipment __instance, int itemHash, Transform joint, bool backAttach, GameObject __result)
        {
            try
            {
                // Only front attachments to the right hand are turned; back attachments and other
                // joints keep the game's pose.
                if (__result == null || backAttach || __instance == null || joint == null ||
                    joint != __instance.m_rightHand || ObjectDB.instance == null)
                {
                    return;
                }

                GameObject prefab = ObjectDB.instance.GetItemPrefab(itemHash);
                ItemDrop.ItemData.SharedData shared = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                if (shared == null || !Fits(shared, prefab.name))
                {
                    return;
                }

                Legend owner = SupporterLegendaries.Of(shared);

                // The model a legend's form names, if the attached item carries one.
                Transform great = null;
                if (owner != null && owner.Form != null && !string.IsNullOrEmpty(owner.Form.Model))
                {
                    // The search includes inactive children, since the model may be hidden at
                    // attach time.
                    foreach (Transform child in __result.GetComponentsInChildren<Transform>(true))
                    {
                        if (child.name == owner.Form.Model)
                        {
                            great = child;
                            break;
                        }
                    }
                }

                // SharedData is passed only for legends, so that SpearHold's Wanted can check that
                // legend's current attack.
                __result.AddComponent<SpearHold>().Setup(owner != null ? owner.Base == FangBase : shared.m_name == Fang,
                    owner != null ? shared : null, great);
            }
            catch (Exception exception)
            {
                if (!_told)
                {
                    _told = true;
                    Plugin.Log.LogWarning(
                        "Spears thrust forward could not turn a spear in the hand, it stays as the game holds it. This is only logged once. " +
                        exception.Message);
                }
            }
        }
    }

    // Where the spear in the right hand points: turned ahead and shifted along its shaft while
    // wanted, back to the pose it was attached with otherwise.
    internal sealed class SpearHold : MonoBehaviour
    {
        /// <summary>
        /// Offsets along the spear's own forward axis after the turn; the fang spear is shifted
        /// further.
        /// </summary>
        private const float Shift = -0.5f;
        private const float FangShift = -0.72f;
        /// <summary>
        /// The pose captured in Setup; Turn always resets to it first, so repeated turns never add
        /// up.
        /// </summary>
        private Vector3 _position;
        private Quaternion _rotation;
        private bool _fang;
        private bool _ahead;
        private Animator _animator;
        private ItemDrop.ItemData.SharedData _legend;
        private Transform _great;

        internal bool Ahead
        {
            get { return _ahead; }
        }

        internal void Setup(bool fang, ItemDrop.ItemData.SharedData legend, Transform great)
        {
            _fang = fang;
            _legend = legend;
            _great = great;
            _position = transform.localPosition;
            _rotation = transform.localRotation;
            // The Animator is looked up in the parents here, and LateUpdate tries again while none
            // is found.
            _animator = GetComponentInParent<Animator>();
            Turn(Wanted());
        }

        private bool Wanted()
        {
            if (!SpearsForward.On || SpearsForward.Throwing(_animator))
            {
                return false;
            }

            // While the legend's named model is active, the spear keeps its attached pose.
            if (_great != null && _great.gameObject.activeSelf)
            {
                return false;
            }

            // A plain spear always points ahead; a legend points ahead only while its current
            // attack is not the poke.
            return _legend == null || _legend.m_attack == null ||
                   _legend.m_attack.m_attackAnimation != SpearsForward.Poke;
        }

        private void LateUpdate()
        {
            if (_animator == null)
            {
                _animator = GetComponentInParent<Animator>();
            }

            bool wanted = Wanted();
            // Turn runs only when the wanted state changes, not on every frame.
            if (wanted != _ahead)
            {
                Turn(wanted);
            }
        }

        private void Turn(bool ahead)
        {
            _ahead = ahead;
            transform.localPosition = _position;
            transform.localRotation = _rotation;
            if (ahead)
            {
                // Rotates in local space, 180 degrees about x and 25 about y, then moves along the
                // new forward axis.
                transform.Rotate(180f, 25f, 0f);
                transform.Translate(Vector3.forward * (_fang ? FangShift : Shift));
            }
        }
    }
}
