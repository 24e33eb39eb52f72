using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Spear thrusting forward. Turned on, every one or two handed spear whose
    /// attack is the spear poke, legendaries included, gets a copy of that attack
    /// that plays the sword thrust with its own reach, height, angle and width,
    /// and is held pointing ahead in the right hand. The thrust's pace is set by
    /// its phase and by the spear skill.
    /// </summary>
    [HarmonyPatch]
    internal static class SpearsForward
    {
        internal const string SettingName = "Spears thrust forward";
        internal const string Thrust = "sword_secondary";
        internal const string Poke = "spear_poke";
        internal const float Reach = 3.2f;
        internal const float Height = 1.0f;
        internal const float Angle = 30f;
        internal const float RayWidth = 0.4f;

        /// <summary>
        /// Animation speeds of the thrust's phases. The wind up lasts until the
        /// clip reaches its own speed, the strike until RecoverFrom.
        /// </summary>
        internal const float WindUp = 0.3f;
        internal const float Strike = 1.2f;
        internal const float Recover = 0.25f;

        /// <summary>How much faster a full spear skill makes the thrust.</summary>
        internal const float SkillLift = 0.1f;

        /// <summary>Points in the clip where the strike and the recovery begin.</summary>
        internal const float StrikeFrom = 0.3f;
        internal const float RecoverFrom = 0.55f;

        internal static Synced<bool> Enabled;

        internal static bool Fits(ItemDrop.ItemData.SharedData shared, string prefab)
        {
            Attack own = Original(shared);
            if (own == null) return false;
            if (!Wielded(shared)) return false;                     // a trophy, a material or decoration
            if (shared.m_skillType != Skills.SkillType.Spears) return false;
            return own.m_attackAnimation == Poke;
        }

        /// <summary>
        /// In the hand as a weapon.
        /// </summary>
        internal static bool Wielded(ItemDrop.ItemData.SharedData shared)
        {
            return shared != null
                && (shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon
                    || shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon);
        }

        /// <summary>
        /// Whether an attack is a thrust made here.
        /// </summary>
        internal static bool Thrusting(Attack attack)
        {
            if (attack == null) return false;
            // Thrusts made by Refit from another poke are found in ShapeOwns. Those made by Turn
            // are found in Changed.
            if (ShapeOwns.ContainsKey(attack)) return true;
            foreach (Pair pair in Changed.Values)
                if (pair != null && ReferenceEquals(pair.Thrust, attack)) return true;
            return false;
        }

        private static Attack Made(Attack own)
        {
            // A clone leaves the spear's own attack untouched, so Apply can put it back.
            Attack thrust = own.Clone();
            thrust.m_attackAnimation = Thrust;
            thrust.m_attackRange = Reach;
            thrust.m_attackHeight = Height;
            thrust.m_attackAngle = Angle;
            thrust.m_attackRayWidth = RayWidth;
            return thrust;
        }

        /// <summary>
        /// Puts a changed spear back on its thrust. When something else has set
        /// another poke attack on it, a thrust is made from that one instead and
        /// remembered, so it is made only once.
        /// </summary>
        internal static void Refit(ItemDrop.ItemData.SharedData shared)
        {
            if (!On || shared == null || shared.m_attack == null) return;
            Pair pair;
            if (!Changed.TryGetValue(shared, out pair) || pair == null) return;

            // If something has restored the spear's own attack, the same thrust made earlier is
            // put back.
            if (ReferenceEquals(shared.m_attack, pair.Own))
            {
                shared.m_attack = pair.Thrust;
                return;
            }

            // Only a poke is replaced, so an attack set by something else that is not a poke is
            // left as it is.
            if (shared.m_attack.m_attackAnimation != Poke) return;
            // The attack is already a thrust made here.
            if (ShapeOwns.ContainsKey(shared.m_attack)) return;
            Attack made;
            // Each foreign poke gets a single thrust, kept by reference, so Thrusting keeps
            // recognising it.
            if (!ShapeThrusts.TryGetValue(shared.m_attack, out made) || made == null)
            {
                made = Made(shared.m_attack);
                ShapeThrusts[shared.m_attack] = made;
                ShapeOwns[made] = shared.m_attack;
            }
            shared.m_attack = made;
        }

        private static void Turn(ItemDrop.ItemData.SharedData shared, string prefab)
        {
            // Each shared object is turned at most once between two Apply runs.
            if (shared == null || Changed.ContainsKey(shared)) return;
            if (!Fits(shared, prefab)) return;

            Attack own = Original(shared);
            Attack thrust = Made(own);
            // Names are kept so another SharedData instance of the same item also counts in
            // Changes.
            if (!string.IsNullOrEmpty(shared.m_name)) ChangedNames.Add(shared.m_name);
            Changed[shared] = new Pair { Own = own, Thrust = thrust };
            // If the current attack is not the own attack, Refit decides what goes on the spear
            // instead.
            if (ReferenceEquals(shared.m_attack, own)) shared.m_attack = thrust;
            else Refit(shared);
        }

        /// <summary>Whether any of this mod's weapon changes touch a shared object.</summary>
        internal static bool Changes(ItemDrop.ItemData.SharedData shared)
        {
            return shared != null
                && (Changed.ContainsKey(shared)
                    || (!string.IsNullOrEmpty(shared.m_name) && ChangedNames.Contains(shared.m_name)));
        }

        /// <summary>
        /// Low priority lets other postfixes add their items first, so those are turned too.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Low)]
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static void AfterAwake() { Apply(); }

        /// <summary>
        /// A database copied from another gets the same change.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Low)]
        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        private static void AfterCopy() { Apply(); }

        /// <summary>
        /// Gives every changed spear its own attack back, then, when the setting
        /// is on, turns every fitting spear in the database and every legendary.
        /// Run again whenever the setting or the database changes.
        /// </summary>
        internal static void Apply()
        {
            try
            {
                // Undoing first means a setting turned off leaves no thrust behind, and rerunning
                // never builds a thrust from a thrust.
                if (Changed.Count > 0)
                {
                    foreach (KeyValuePair<ItemDrop.ItemData.SharedData, Pair> entry in Changed)
                    {
                        if (entry.Key != null && entry.Value != null && ReferenceEquals(entry.Key.m_attack, entry.Value.Thrust))
                            entry.Key.m_attack = entry.Value.Own;
                        else if (entry.Key != null && entry.Key.m_attack != null && ShapeOwns.TryGetValue(entry.Key.m_attack, out Attack shapeOwn))
                            entry.Key.m_attack = shapeOwn;
                    }
                    // Clearing lets Turn record every spear afresh below.
                    Changed.Clear();
                    ChangedNames.Clear();
                }

                ObjectDB db = ObjectDB.instance;
                if (!On || db == null || db.m_items == null) return;
                foreach (GameObject piece in db.m_items)
                {
                    ItemDrop drop = piece != null ? piece.GetComponent<ItemDrop>() : null;
                    Turn(drop?.m_itemData?.m_shared, piece != null ? piece.name : null);
                }

                // A legendary lives in no ObjectDB at all, so each is turned here.
                foreach (Legend legend in SupporterLegendaries.All)
                {
                    GameObject made = legend?.Made;
                    ItemDrop drop = made != null ? made.GetComponent<ItemDrop>() : null;
                    Turn(drop?.m_itemData?.m_shared, made != null ? made.name : null);
                }

                if (Changed.Count > 0)
                    Plugin.Log.LogInfo("Spears thrust forward: " + Changed.Count
                        + " spears now point ahead and thrust at chest height.");
            }
            catch (Exception ex)
            {
                // _told is shared with the hand-hold warning, so only the first failure of either
                // is logged.
                if (!_told)
                {
                    _told = true;
                    Plugin.Log.LogWarning("Spears thrust forward tripped up, so spears stay as the game made them. This is only logged once. "
                        + ex.Message);
                }
            }
        }

        /// <summary>The clip a vanilla spear throw plays.</summary>
        private const string ThrowClip = "throw_spear";
        /// <summary>The clip the thrust plays.</summary>
        private const string ThrustClip = "Sword-Attack-R4";
        /// <summary>The wolf fang spear's name.</summary>
        private const string Fang = "$item_spear_wolffang";
        /// <summary>The base of a legendary built on the wolf fang spear.</summary>
        private const string FangBase = "SpearWolfFang";

        /// <summary>Each changed spear with its own attack and the thrust made from it.</summary>
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, Pair> Changed
            = new Dictionary<ItemDrop.ItemData.SharedData, Pair>();
        private static readonly HashSet<string> ChangedNames = new HashSet<string>();
        /// <summary>A poke attack set by something else, with the thrust made from it.</summary>
        private static readonly Dictionary<Attack, Attack> ShapeThrusts = new Dictionary<Attack, Attack>();
        /// <summary>The other way round, from that thrust to the poke it was made from.</summary>
        private static readonly Dictionary<Attack, Attack> ShapeOwns = new Dictionary<Attack, Attack>();
        private static readonly List<AnimatorClipInfo> Clips = new List<AnimatorClipInfo>();

        private static readonly AccessTools.FieldRef<Humanoid, bool> Secondary
            = SafeAccess.FieldRef<Humanoid, bool>("m_currentAttackIsSecondary");

        private sealed class Pair
        {
            public Attack Own;
            public Attack Thrust;
        }

        /// <summary>Whether the animator is playing a spear throw.</summary>
        internal static bool Throwing(Animator animator)
        {
            if (animator == null || !animator.isActiveAndEnabled) return false;
            Clips.Clear();
            // Only layer 0 is checked.
            animator.GetCurrentAnimatorClipInfo(0, Clips);
            foreach (AnimatorClipInfo info in Clips)
                if (info.clip != null && info.clip.name == ThrowClip) return true;
            return false;
        }

        private static bool Holds(List<AnimatorClipInfo> clips)
        {
            foreach (AnimatorClipInfo info in clips)
                if (info.clip != null && info.clip.name == ThrustClip) return true;
            return false;
        }

        /// <summary>
        /// How far through a thrust the body is, whether it is playing or already
        /// arriving at one, or -1 when it is not holding one.
        /// </summary>
        internal static float ThrustTime(Animator animator)
        {
            if (animator == null) return -1f;

            Clips.Clear();
            // During a transition the incoming state is checked first, so the pace and aim apply
            // as soon as the thrust is entered.
            if (animator.IsInTransition(0))
            {
                animator.GetNextAnimatorClipInfo(0, Clips);
                if (Holds(Clips)) return animator.GetNextAnimatorStateInfo(0).normalizedTime;
                Clips.Clear();
            }
            animator.GetCurrentAnimatorClipInfo(0, Clips);
            return Holds(Clips) ? animator.GetCurrentAnimatorStateInfo(0).normalizedTime : -1f;
        }

        /// <summary>
        /// The speed factor the player's spear skill gives the thrust.
        /// </summary>
        internal static float Lift(Player player)
        {
            float level = player != null ? Mathf.Clamp01(player.GetSkillFactor(Skills.SkillType.Spears)) : 0f;
            // Full spear skill gives 1.1, and none gives 1.0.
            return 1f + SkillLift * level;
        }

        internal static float PhaseSpeed(float time)
        {
            // For example, time 0.6 gives 0.25, time 0.4 gives 1.2, and time 0.1 gives 0.3. Times
            // past 1 stay at the recovery pace.
            if (time >= RecoverFrom) return Recover;
            if (time >= WindUp) return Strike;
            return WindUp;
        }

        /// <summary>
        /// Gives a fitting spear attached to the right hand the forward hold.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(VisEquipment), "AttachItem")]
        private static void HoldAhead(VisEquipment __instance, int itemHash, Transform joint, bool backAttach, GameObject __result)
        {
            try
            {
                // Only a fitting spear attached to the right hand, not on the back, is given the
                // hold.
                if (__result == null || backAttach || __instance == null || joint == null
                    || joint != __instance.m_rightHand || ObjectDB.instance == null) return;

                GameObject prefab = ObjectDB.instance.GetItemPrefab(itemHash);
                ItemDrop.ItemData.SharedData shared = prefab != null
                    ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                if (shared == null || !Fits(shared, prefab.name)) return;

                // A legendary's model is the child its form names, and that one
                // is passed on.
                Legend rider = SupporterLegendaries.Of(shared);
                Transform model = null;
                if (rider != null && rider.Form != null && !string.IsNullOrEmpty(rider.Form.Model))
                    foreach (Transform child in __result.GetComponentsInChildren<Transform>(true))
                        if (child.name == rider.Form.Model) { model = child; break; }

                // A legendary counts as the wolf fang when its base is the wolf fang spear, and a
                // plain spear when its name is.
                __result.AddComponent<SpearHold>().Setup(
                    rider != null ? rider.Base == FangBase : shared.m_name == Fang,
                    rider != null ? shared : null, model);
            }
            catch (Exception ex)
            {
                if (!_told)
                {
                    _told = true;
                    Plugin.Log.LogWarning("Spears thrust forward could not turn a spear in the hand, it stays as the game holds it. This is only logged once. "
                        + ex.Message);
                }
            }
        }

        /// <summary>
        /// Sets the local player's thrust to its phase's pace when the game
        /// changes the animation speed.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(CharacterAnimEvent), "Speed")]
        private static void QuickerThrust(Character ___m_character, Animator ___m_animator, float speedScale)
        {
            // Below 0.01 the speed scale is ignored, which keeps the division below from blowing
            // up.
            if (!On || ___m_animator == null || Changed.Count == 0 || speedScale <= 0.01f) return;
            Player player = Player.m_localPlayer;
            // Secondary attacks keep the game's own pace.
            if (player == null || ___m_character != player || Secondary == null || Secondary(player)) return;

            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            if (weapon == null || !Changes(weapon.m_shared)) return;

            float time = ThrustTime(___m_animator);
            if (time < 0f) return;
            // Dividing by speedScale removes the scale the game applied in this call, leaving the
            // phase pace times the skill lift.
            ___m_animator.speed *= PhaseSpeed(time) * Lift(player) / speedScale;
        }

        /// <summary>
        /// Keeps the local player's thrust at its phase's pace every step while
        /// the animation is not paused.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(CharacterAnimEvent), "CustomFixedUpdate")]
        private static void HoldThrustPace(Character ___m_character, Animator ___m_animator, float ___m_pauseTimer)
        {
            // While the animation is paused, the pause is left alone and not overridden.
            if (!On || ___m_animator == null || Changed.Count == 0 || ___m_pauseTimer > 0f) return;
            Player player = Player.m_localPlayer;
            if (player == null || ___m_character != player || Secondary == null || Secondary(player)) return;

            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            if (weapon == null || !Changes(weapon.m_shared)) return;

            float time = ThrustTime(___m_animator);
            if (time < 0f) return;
            // The speed is set outright rather than multiplied, so repeated steps do not compound.
            ___m_animator.speed = PhaseSpeed(time) * Lift(player);
        }

        private static bool _told;

        internal static bool On { get { return Enabled != null && Enabled.Value; } }

        /// <summary>The weapons whose move was made here, for the summary line.</summary>
        internal static int Count { get { return Changed.Count; } }

        private static bool _hooked;

        /// <summary>
        /// Runs Apply on every setting change, hooked only once.
        /// </summary>
        internal static void Init()
        {
            // Without this guard the handler would be added again on every Init, and Apply would
            // run more than once per change.
            if (_hooked) return;
            _hooked = true;
            ConfigSync.Changed += Apply;
        }

        /// <summary>
        /// The attack a weapon had before it was changed here; for one never
        /// changed, its legend form's own swing or else its current attack.
        /// </summary>
        internal static Attack Original(ItemDrop.ItemData.SharedData shared)
        {
            if (shared == null) return null;
            Pair pair;
            if (Changed.TryGetValue(shared, out pair) && pair != null) return pair.Own;
            // A weapon never changed falls back to its legend form's own swing first, then to its
            // current attack.
            return LegendForms.OwnSwing(shared) ?? shared.m_attack;
        }
    }

    /// <summary>
    /// A spear in the right hand, turned to point ahead and slid along the hand.
    /// While a thrust plays it swings about the hand toward the wielder's facing,
    /// easing in and out. A spear throw hands it back to the game's own pose.
    /// </summary>
    internal sealed class SpearHold : MonoBehaviour
    {
        /// <summary>Seconds for the swing toward the facing to ease in or out.</summary>
        private const float AimIn = 0.08f;
        /// <summary>How far the turned spear slides along the hand, for a plain spear and for the wolf fang.</summary>
        private const float Shift = -0.5f;
        private const float FangShift = -0.72f;

        private Vector3 _position;
        private Quaternion _rotation;
        private Vector3 _aheadPosition;
        private Quaternion _aheadRotation;

        private Animator _animator;
        private Transform _body;
        private ItemDrop.ItemData.SharedData _legend;
        private Transform _great;
        private bool _fang;
        private bool _ahead;
        private float _aim;

        /// <summary>Whether this copy is turned ahead.</summary>
        internal bool Ahead { get { return _ahead; } }

        /// <summary>How far the swing toward the facing has eased in.</summary>
        internal float Aiming { get { return _aim; } }

        /// <summary>Where the ahead pose points in the world, or where the spear points with no parent.</summary>
        internal Vector3 Unaimed
        {
            get
            {
                if (transform.parent == null) return transform.rotation * Vector3.back;
                return transform.parent.rotation * (_aheadRotation * Vector3.back);
            }
        }

        internal void Setup(bool fang, ItemDrop.ItemData.SharedData legend, Transform great)
        {
            _fang = fang;
            _legend = legend;
            _great = great;
            // The attached pose is captured once, so every Turn starts from it and turns never
            // pile up.
            _position = transform.localPosition;
            _rotation = transform.localRotation;
            _animator = GetComponentInParent<Animator>();
            Turn(Wanted());
        }

        private bool Wanted()
        {
            if (!SpearsForward.On) return false;
            // During a spear throw the spear goes back to the game's own pose.
            if (SpearsForward.Throwing(_animator)) return false;
            if (_legend == null) return true;
            // A legendary points ahead only while its attack is a thrust made here.
            if (_great != null && _great.gameObject.activeSelf
                && !SpearsForward.Thrusting(_legend.m_attack)) return false;
            return SpearsForward.Thrusting(_legend.m_attack);
        }

        private void LateUpdate()
        {
            // The animator may not have existed yet when Setup ran.
            if (_animator == null) _animator = GetComponentInParent<Animator>();

            bool wanted = Wanted();
            if (wanted != _ahead) Turn(wanted);
            Point();
        }

        /// <summary>
        /// Puts the copy back to its attached pose and, turned ahead, turns and
        /// slides it and captures the ahead pose exactly where that leaves it.
        /// </summary>
        private void Turn(bool ahead)
        {
            _ahead = ahead;
            _aim = 0f;
            transform.localPosition = _position;
            transform.localRotation = _rotation;
            if (!ahead) return;

            // The spear is turned 180 about x and 25 about y, then slid along its new forward by
            // the shift.
            transform.Rotate(180f, 25f, 0f);
            transform.Translate(Vector3.forward * (_fang ? FangShift : Shift));
            _aheadPosition = transform.localPosition;
            _aheadRotation = transform.localRotation;
        }

        /// <summary>
        /// Eases the swing in while a thrust plays and out when it does not, and
        /// turns the spear toward the wielder's facing by that much.
        /// </summary>
        private void Point()
        {
            if (!_ahead)
            {
                _aim = 0f;
                return;
            }

            float time = SpearsForward.ThrustTime(_animator);
            float wanted = time >= 0f ? 1f : 0f;
            // When idle and fully eased out, the pose is left untouched.
            if (wanted <= 0f && _aim <= 0f) return;

            // Going fully in or out takes 0.08 seconds, for example 0.5 after 0.04 seconds.
            _aim = Mathf.MoveTowards(_aim, wanted, Time.deltaTime / AimIn);
            // The ahead pose is reset each frame so the swing below never accumulates.
            transform.localPosition = _aheadPosition;
            transform.localRotation = _aheadRotation;

            // About the hand rather than about itself, so the grip stays where
            // the hand holds it.
            Transform joint = transform.parent;
            if (_aim <= 0f || joint == null) return;

            if (_body == null)
            {
                Character keeper = GetComponentInParent<Character>();
                _body = keeper != null ? keeper.transform : null;
            }
            if (_body == null) return;
            Vector3 facing = Vector3.ProjectOnPlane(_body.forward, Vector3.up);
            // If the body faces almost straight up or down, there is no level facing to turn
            // toward.
            if (facing.sqrMagnitude < 0.0001f) return;

            Vector3 outward = transform.rotation * Vector3.back;
            Quaternion turn = Quaternion.Slerp(
                Quaternion.identity, Quaternion.FromToRotation(outward, facing.normalized), _aim);
            Vector3 pivot = joint.position;
            // Position and rotation are both turned about the hand joint, so the grip stays in the
            // hand.
            transform.SetPositionAndRotation(
                pivot + turn * (transform.position - pivot), turn * transform.rotation);
        }
    }
}
