/*
 * Hooks a shield's legendary powers into the game with Harmony patches and reads their settings
 * from configuration. Tick runs each frame: it updates every standing ward, then drives the held
 * shield's looks and the hall's held-key charge. The BlockAttack prefix saves each blow in a
 * Guard, and the postfix reacts to it once the game reports the block. SetControls claims the
 * attack and secondary presses while blocking, and RPC_Damage scales incoming hits. The static
 * _keyHeld and _saidReady fields are shared by Tick, Open and Woke, and the power classes at the
 * end clamp each configured number and pass forging and describing on to the power objects.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The class attribute lets each method below name its own target; all state is static, so
    /// there is a single key timer for the local player.
    /// </summary>
    [HarmonyPatch]
    internal static class Biflindi
    {
        internal const string Prefab = "MP_Legend_Biflindi";
        internal const string SparkTail = "_Spark";
        internal const string WardTail = "_Ward";
        internal const string HallTail = "_Hall";

        /// <summary>
        /// Seconds the hall key has been held in the current press. It returns to zero when the
        /// gate closes, when the shield isn't ours, after the hall fires and on spawn.
        /// </summary>
        private static float _keyHeld;
        /// <summary>
        /// Set once the halfway message has been said, so it is said only once per hold.
        /// </summary>
        private static bool _saidReady;
        /// <summary>
        /// May be null if the private field isn't found; Steer checks for null before reading it.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, bool> Blocking = SafeAccess.FieldRef<Humanoid, bool>("m_blocking");
        /// <summary>
        /// Written only through Grounded, which does nothing when this ref is null.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, float> AirFrom = SafeAccess.FieldRef<Character, float>("m_maxAirAltitude");

        /// One blow's record taken inside Humanoid.BlockAttack, carried to its Postfix.
        private struct Guard { internal bool Ours; internal int Kind; internal bool Negated; internal float Before; internal ItemDrop.ItemData Shield; internal Legend Legend; }

        /// <summary>
        /// Gives the base block power at the item's own quality, or 0 for a null item or missing
        /// shared data.
        /// </summary>
        internal static float Might(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) { return 0f; }
            return item.GetBaseBlockPower(item.m_quality);
        }
        /// <summary>
        /// Gives a point 0.35 in front of the left hand along the flattened facing, e.g. hand at
        /// (0,1,0) facing +z gives (0,1,0.35). Without a left hand it starts 0.2 above the centre
        /// point, and a null player gives Vector3.zero.
        /// </summary>
        internal static Vector3 Boss(Player player)
        {
            if (player == null) { return Vector3.zero; }
            VisEquipment look = player.GetVisEquipment();
            Vector3 left = look != null && look.m_leftHand != null ? look.m_leftHand.position : player.GetCenterPoint() + Vector3.up * 0.2f;
            return left + OdinsRavens.Flat(player.transform.forward) * 0.35f;
        }
        /// Rewrites a player's grounded marker.
        internal static void Grounded(Player player, float y) { if (player != null && AirFrom != null) { AirFrom(player) = y; } }
        /// <summary>
        /// Same call as Hand except for the 6 and FxNear.Push it passes; an empty effect name shows
        /// nothing.
        /// </summary>
        internal static void Show(string look, Vector3 at, float scale = 1f)
        {
            if (string.IsNullOrEmpty(look)) { return; }
            LegendFx.Show(look, at, Quaternion.identity, scale, 6f, FxNear.Push);
        }
        internal static void Hand(string look, Vector3 at)
        {
            if (string.IsNullOrEmpty(look)) { return; }
            LegendFx.Show(look, at, Quaternion.identity, 1f, 1f, FxNear.Hand);
        }
        /// One of the pushes, or null.
        private static T Power<T>(Legend legend, string name) where T : class { return LegendLibrary.StateOf<T>(legend, name); }
        /// Does the item in question carry any of this piece's powers.
        private static bool Ours(Legend legend)
        {
            // True when the drawing carries at least one of the five powers. A null drawing is
            // never ours.
            return legend != null && (Power<SparksOffTheBoss>(legend, "sparks_off_the_boss") != null
                || Power<PaintedWard>(legend, "painted_ward") != null
                || Power<ShieldRush>(legend, "shield_rush") != null
                || Power<WatchRotation>(legend, "watch_rotation") != null
                || Power<HallOfTheSlain>(legend, "hall_of_the_slain") != null);
        }
        /// The wearer's shield, and its drawing, or false when neither is this one.
        private static bool Mine(Humanoid who, out ItemDrop.ItemData held, out Legend legend)
        {
            // Both outputs are nulled first, so on early exits callers see nulls. When the shield
            // is held but isn't ours, they can still hold values while the result is false.
            held = null;
            legend = null;
            // Only the local player counts, so remote players' blocks, controls and damage are
            // ignored here.
            if (who == null || who != Player.m_localPlayer) { return false; }
            held = LegendCasts.Shield(who);
            legend = held != null ? SupporterLegendaries.Of(held) : null;
            return Ours(legend);
        }
        /// The first Ward standing.
        private static PaintedWard Planted()
        {
            // Searches every supporter legendary, not only the held one, so a ward raised from
            // another shield is still found.
            foreach (Legend legend in SupporterLegendaries.All)
            {
                PaintedWard ward = Power<PaintedWard>(legend, "painted_ward");
                if (ward != null && ward.Standing) { return ward; }
            }
            return null;
        }
        /// The per-frame look and the hall's key.
        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            if (player == null) { return; }
            // Any exception is logged and swallowed, so one bad frame stops only that frame's
            // looks; the next frame tries again.
            try
            {
                // Wards update before the held-shield check, so a standing ward keeps working
                // after its shield is put away.
                foreach (Legend other in SupporterLegendaries.All)
                {
                    Power<PaintedWard>(other, "painted_ward")?.Tick(player);
                }
                // Any switch away from this shield clears the hold, so a new press starts from
                // zero.
                if (!Mine(player, out ItemDrop.ItemData held, out Legend legend))
                {
                    _keyHeld = 0f;
                    _saidReady = false;
                    return;
                }
                WatchRotation wheel = Power<WatchRotation>(legend, "watch_rotation");
                wheel?.Tick();
                // The lit colour wins whenever its alpha is above zero; otherwise the halo colour
                // is drawn.
                Color drawn = legend.Lit.a > 0f ? legend.Lit : legend.HaloColour;
                // Without a watch rotation, the lit count and glow go to BiflindiLooks.Show as
                // zero.
                BiflindiLooks.Show(player, drawn, LegendGrowth.Grown(held), wheel != null ? wheel.Lit : 0, wheel != null ? wheel.Glow : 0f);
                Open(player, held, legend, Power<HallOfTheSlain>(legend, "hall_of_the_slain"));
            }
            catch (Exception exception) { LegendKit.Warn("the painted board lost its colours", exception); }
        }
        /// The hall's held key, read each frame.
        private static void Open(Player player, ItemDrop.ItemData held, Legend legend, HallOfTheSlain hall)
        {
            // A shield without the hall never builds up a hold.
            if (hall == null) { _keyHeld = 0f; return; }
            // The hold can only build while the player is free: alive, not attacking, swimming,
            // teleporting, staggering or otherwise busy.
            bool pouring = !player.IsDead() && !player.InAttack() && !player.IsSwimming()
                && !player.IsTeleporting() && !player.IsStaggering() && !LegendKit.Busy(player);
            // Gate gets the free state and the hall's readiness, which is ready and not already
            // running. A refusal clears both the timer and the message flag.
            if (!LegendHold.Gate(player, "Biflindi", pouring, hall.Ready && !hall.Running, null)) { _keyHeld = 0f; _saidReady = false; return; }
            _keyHeld += Time.deltaTime;
            hall.Hum(player, _keyHeld);
            // Floors the hold at 0.2 s. With Hold 1.5 the message comes at 0.75 s and the hall
            // fires at 1.5 s.
            float needed = Mathf.Max(0.2f, hall.Hold);
            if (!_saidReady && _keyHeld >= needed * 0.5f) { _saidReady = true; LegendKit.Say(player, "legend_biflindi_hall_rising"); }
            if (_keyHeld < needed) { return; }
            // The timer resets before Loose, so a failed loose also needs a full new hold.
            _keyHeld = 0f;
            _saidReady = false;
            bool loosed = hall.Loose(player, held, legend);
            LegendHold.Loosed("Biflindi", loosed);
            // The charge is spent only when the hall actually went off.
            if (loosed) { LegendCharge.Spend(); }
        }

        /// Holds the guard and remembers the blow for the Postfix.
        [HarmonyPatch(typeof(Humanoid), "BlockAttack", new[] { typeof(HitData), typeof(Character) }),
         HarmonyPrefix]
        private static void Brace(Humanoid __instance, HitData hit, out Guard __state)
        {
            // A default state leaves Ours false, so the postfix does nothing for any blow skipped
            // here.
            __state = default;
            if (hit == null || !Mine(__instance, out ItemDrop.ItemData shield, out Legend legend)) { return; }
            // A hit travelling the same way the wearer faces gives a positive dot and is skipped.
            // Facing +z, a blow from the front along -z gives -1 and is handled.
            if (Vector3.Dot(hit.m_dir, __instance.transform.forward) > 0f) { return; }
            try
            {
                __state.Ours = true;
                __state.Shield = shield;
                __state.Legend = legend;
                // Kind and the wheel's Brace run before the game's own block logic; Negated
                // carries its answer to the postfix.
                __state.Kind = WatchRotation.Kind(hit);
                WatchRotation wheel = Power<WatchRotation>(legend, "watch_rotation");
                __state.Negated = wheel != null && wheel.Brace(hit, __state.Kind);
                // Blockable damage before blocking, so the postfix can measure how much the block
                // removed.
                __state.Before = hit.GetTotalBlockableDamage();
            }
            catch (Exception exception) { LegendKit.Warn("the painted board could not brace", exception); }
        }
        [HarmonyPatch(typeof(Humanoid), "BlockAttack", new[] { typeof(HitData), typeof(Character) }),
         HarmonyPostfix]
        private static void Answer(Humanoid __instance, HitData hit, Character attacker, bool __result, Guard __state)
        {
            // Only blows saved as ours, and only when the game reports the block held.
            if (!__state.Ours || !__result || hit == null) { return; }
            Player player = __instance as Player;
            if (player == null || player.IsDead()) { return; }
            try
            {
                // Damage the block removed, never below zero: Before 80 and 30 after gives took =
                // 50.
                float took = Mathf.Max(0f, __state.Before - hit.GetTotalBlockableDamage());
                // The wheel always gets its answer. Sparks fly only when the wheel did not negate
                // the blow.
                Power<WatchRotation>(__state.Legend, "watch_rotation")?.Answer(player, __state.Kind, __state.Negated);
                if (!__state.Negated)
                {
                    Power<SparksOffTheBoss>(__state.Legend, "sparks_off_the_boss")?.Loose(player, __state.Shield, __state.Legend, attacker, took);
                }
            }
            catch (Exception exception) { LegendKit.Warn("the painted board could not answer", exception); }
        }

        /// While blocking, the attack press starts the rush and the secondary press raises or lifts the ward.
        [HarmonyPatch(typeof(Player), "SetControls"), HarmonyPrefix]
        private static void Steer(Player __instance, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold, bool blockHold)
        {
            if (__instance == null || __instance != Player.m_localPlayer) { return; }
            // Acts when block is held this frame, or when the private blocking field says so. If
            // that field couldn't be found, only blockHold counts.
            if (!blockHold && (Blocking == null || !Blocking(__instance))) { return; }
            try
            {
                // A board standing on the ground asks nothing about shields: the secondary press
                // lifts it back.
                PaintedWard planted = Planted();
                // A standing ward takes precedence. The return skips the rush and ward raising,
                // and the attack press passes through untouched.
                if (planted != null)
                {
                    if (secondaryAttack)
                    {
                        // Clearing both flags uses up the press, so the game performs no secondary
                        // attack.
                        secondaryAttack = false;
                        secondaryAttackHold = false;
                        planted.Lift(__instance, true);
                    }
                    return;
                }
                if (!Mine(__instance, out ItemDrop.ItemData shield, out Legend legend)) { return; }
                ShieldRush rush = Power<ShieldRush>(legend, "shield_rush");
                if (rush != null)
                {
                    // While blocking with a rush shield, the attack press is always cleared,
                    // pressed or not, so it never becomes a normal swing. Go runs only on an
                    // actual press.
                    bool go = attack;
                    attack = false;
                    attackHold = false;
                    if (go) { rush.Go(__instance, shield, legend); }
                }
                PaintedWard ward = Power<PaintedWard>(legend, "painted_ward");
                if (ward != null)
                {
                    // The secondary press is handled the same way: always cleared, and Toggle only
                    // runs on a press.
                    bool raise = secondaryAttack;
                    secondaryAttack = false;
                    secondaryAttackHold = false;
                    if (raise) { ward.Toggle(__instance, shield, legend); }
                }
            }
            catch (Exception exception) { LegendKit.Warn("the painted board would not move", exception); }
        }

        /// The rush's guard on the wearer's own damage and the hall's cut for those inside it.
        [HarmonyPatch(typeof(Character), "RPC_Damage"), HarmonyPrefix]
        private static void Sheltered(Character __instance, HitData hit)
        {
            if (__instance == null || hit == null || __instance.IsDead()) { return; }
            try
            {
                // During a rush the wearer's own hit is scaled by Guard, clamped to 0..1. With
                // Guard 0.4, 40% of the damage remains.
                if (__instance == Player.m_localPlayer && Mine(__instance as Humanoid, out ItemDrop.ItemData shield, out Legend legend))
                {
                    ShieldRush rush = Power<ShieldRush>(legend, "shield_rush");
                    if (rush != null && rush.Rushing) { hit.ApplyModifier(Mathf.Clamp01(rush.Guard)); }
                }
                // Hall cuts apply only to players and tamed creatures, and only while some hall is
                // live.
                if (BiflindiHall.Live.Count == 0 || (!__instance.IsPlayer() && !__instance.IsTamed())) { return; }
                ZNetView view = __instance.GetComponent<ZNetView>();
                // Only the owner of the character's network view applies the cut, so a hit is
                // scaled in one place.
                if (view == null || !view.IsValid() || !view.IsOwner()) { return; }
                Character attacker = hit.GetAttacker();
                // Hits without an attacker, and self-inflicted hits, get no cut.
                if (attacker == null || attacker == __instance) { return; }
                foreach (BiflindiHall hall in BiflindiHall.Live)
                {
                    if (hall == null || !hall.Standing) { continue; }
                    // The target must be inside the hall, tested with 0, while the attacker must
                    // be outside it, tested with 0.5; an attacker inside gets no cut.
                    if (!hall.Holds(__instance.transform.position, 0f)) { continue; }
                    if (hall.Holds(attacker.transform.position, 0.5f)) { continue; }
                    // A Cut of 0.3 leaves 70% of the hit. The break means halls never stack: only
                    // the first qualifying hall cuts.
                    hit.ApplyModifier(Mathf.Clamp01(1f - hall.Cut));
                    break;
                }
            }
            catch (Exception exception) { LegendKit.Warn("the hall could not hold", exception); }
        }

        /// Nothing of a wearer's own planted board survives getting back up.
        [HarmonyPatch(typeof(Player), "OnSpawned"), HarmonyPostfix]
        private static void Woke()
        {
            // Takes no instance, so it resets shared state whenever the patched spawn runs.
            _keyHeld = 0f;
            _saidReady = false;
            BiflindiLooks.Forget();
            // Clears the powers of every supporter legendary, not only the held one.
            foreach (Legend legend in SupporterLegendaries.All)
            {
                Power<PaintedWard>(legend, "painted_ward")?.Forget();
                Power<ShieldRush>(legend, "shield_rush")?.Forget();
                Power<WatchRotation>(legend, "watch_rotation")?.Forget();
                Power<HallOfTheSlain>(legend, "hall_of_the_slain")?.Forget();
            }
        }
    }

    /// Base for this piece's powers.
    internal abstract class PaintedBoardClass : LegendPowerClass
    {
        /// A new network prefab is only fit for a shipped legendary; in a slot it is ignored (false).
        protected static bool Shipped(Legend legend, string name, List<string> problems)
        {
            // A slot of zero or below counts as shipped. Any positive slot records a problem and
            // returns false, and Attach then returns null.
            if (legend.Slot <= 0) { return true; }
            problems.Add("legend " + legend.Id + " " + name + " makes a new network prefab, so it works only on a shipped legendary, not in a slot");
            return false;
        }
        /// <summary>
        /// Reads the key with the current value as default, then clamps. A configured 5 for a 0..3
        /// range becomes 3, and an absent key still has its default clamped.
        /// </summary>
        protected static float Num(Dictionary<string, object> p, string key, float now, float low, float high)
        {
            return Mathf.Clamp(LegendDefinitions.Num(p, key, now), low, high);
        }
        /// <summary>
        /// Integer version of Num, with the same default and clamping.
        /// </summary>
        protected static int Int(Dictionary<string, object> p, string key, int now, int low, int high)
        {
            return Mathf.Clamp(LegendDefinitions.Int(p, key, now), low, high);
        }
    }

    internal sealed class SparksOffTheBossClass : PaintedBoardClass
    {
        internal const string Key = "sparks_off_the_boss";
        internal override string Name { get { return Key; } }

        /// <summary>
        /// Returns null when not shipped. Each default comes from a new power's own field values,
        /// and every number is kept inside its range.
        /// </summary>
        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            if (!Shipped(legend, Key, problems)) { return null; }
            SparksOffTheBoss sparks = new SparksOffTheBoss();
            sparks.Share = Num(p, "share", sparks.Share, 0f, 3f);
            sparks.Base = Num(p, "base", sparks.Base, 0f, 2f);
            sparks.Most = Num(p, "most", sparks.Most, 0.1f, 6f);
            sparks.Least = Num(p, "least", sparks.Least, 0f, 200f);
            sparks.Speed = Num(p, "speed", sparks.Speed, 5f, 120f);
            sparks.Range = Num(p, "range", sparks.Range, 4f, 80f);
            sparks.Turn = Num(p, "turn", sparks.Turn, 0f, 30f);
            sparks.Scale = Num(p, "scale", sparks.Scale, 0.2f, 3f);
            sparks.Grow = Num(p, "grow", sparks.Grow, 0f, 3f);
            sparks.Cooldown = Num(p, "cooldown", sparks.Cooldown, 0f, 5f);
            sparks.Push = Num(p, "push", sparks.Push, 0f, 400f);
            sparks.Source = LegendDefinitions.Str(p, "source", sparks.Source);
            sparks.Cast = LegendDefinitions.Str(p, "cast", sparks.Cast);
            sparks.Hit = LegendDefinitions.Str(p, "hit", sparks.Hit);
            sparks.Sound = LegendDefinitions.Str(p, "sound", sparks.Sound);
            return sparks;
        }
        /// <summary>
        /// A null or wrong-typed state, e.g. from a refused Attach, forges nothing and returns an
        /// empty string.
        /// </summary>
        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            SparksOffTheBoss sparks = state as SparksOffTheBoss;
            return sparks == null ? "" : sparks.Forge(legend, prefab);
        }
        /// <summary>
        /// Stays empty while Made is null.
        /// </summary>
        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            SparksOffTheBoss sparks = state as SparksOffTheBoss;
            return sparks == null || sparks.Made == null ? "" : sparks.Describe(item);
        }
    }

    internal sealed class PaintedWardClass : PaintedBoardClass
    {
        internal const string Key = "painted_ward";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            // Returns null when not shipped, the same as sparks and the hall.
            if (!Shipped(legend, Key, problems)) { return null; }
            PaintedWard ward = new PaintedWard();
            ward.Lasts = Num(p, "lasts", ward.Lasts, 2f, 60f);
            ward.Cooldown = Num(p, "cooldown", ward.Cooldown, 1f, 180f);
            ward.Width = Num(p, "width", ward.Width, 1f, 8f);
            ward.Height = Num(p, "height", ward.Height, 1f, 5f);
            ward.Depth = Num(p, "depth", ward.Depth, 0.1f, 1.5f);
            ward.Scale = Num(p, "scale", ward.Scale, 0.5f, 3f);
            ward.Side = Num(p, "side", ward.Side, 0f, 3f);
            ward.Sink = Num(p, "sink", ward.Sink, 0f, 1f);
            ward.Share = Num(p, "share", ward.Share, 0f, 3f);
            ward.Every = Num(p, "every", ward.Every, 0.1f, 5f);
            ward.Reach = Num(p, "reach", ward.Reach, 0.5f, 8f);
            ward.Round = Num(p, "round", ward.Round, 0f, 4f);
            ward.Push = Num(p, "push", ward.Push, 0f, 400f);
            ward.Stamina = Num(p, "stamina", ward.Stamina, 0f, 100f);
            ward.Recall = Num(p, "recall", ward.Recall, 5f, 200f);
            ward.Plant = LegendDefinitions.Str(p, "plant", ward.Plant);
            ward.Sound = LegendDefinitions.Str(p, "sound", ward.Sound);
            ward.Burn = LegendDefinitions.Str(p, "burn", ward.Burn);
            ward.Pull = LegendDefinitions.Str(p, "pull", ward.Pull);
            return ward;
        }
        /// <summary>
        /// Passes a reset on to the ward. A null or wrong-typed state is ignored.
        /// </summary>
        internal override void Forget(Legend legend, object state)
        {
            (state as PaintedWard)?.Forget();
        }
        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            PaintedWard ward = state as PaintedWard;
            return ward == null ? "" : ward.Forge(legend, prefab);
        }
        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            PaintedWard ward = state as PaintedWard;
            // Like sparks, it describes nothing until Made is set.
            return ward == null || ward.Made == null ? "" : ward.Describe(item);
        }
    }

    internal sealed class ShieldRushClass : PaintedBoardClass
    {
        internal const string Key = "shield_rush";
        internal override string Name { get { return Key; } }

        /// <summary>
        /// With no Shipped check, the rush works in a slot as well.
        /// </summary>
        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            ShieldRush rush = new ShieldRush();
            rush.Distance = Num(p, "distance", rush.Distance, 1f, 20f);
            rush.Time = Num(p, "time", rush.Time, 0.1f, 2f);
            rush.Lane = Num(p, "lane", rush.Lane, 0.5f, 5f);
            rush.Share = Num(p, "share", rush.Share, 0f, 3f);
            rush.Crush = Num(p, "crush", rush.Crush, 0f, 8f);
            rush.Carry = Num(p, "carry", rush.Carry, 0f, 4f);
            // Clamped to 0..1 here and clamped again in Sheltered, where it becomes the damage
            // multiplier during a rush.
            rush.Guard = Num(p, "guard", rush.Guard, 0f, 1f);
            rush.Push = Num(p, "push", rush.Push, 0f, 400f);
            rush.Stagger = Num(p, "stagger", rush.Stagger, 0f, 20f);
            rush.Stamina = Num(p, "stamina", rush.Stamina, 0f, 100f);
            rush.Cooldown = Num(p, "cooldown", rush.Cooldown, 0f, 60f);
            rush.Start = LegendDefinitions.Str(p, "start", rush.Start);
            rush.Sound = LegendDefinitions.Str(p, "sound", rush.Sound);
            rush.Hit = LegendDefinitions.Str(p, "hit", rush.Hit);
            rush.Smash = LegendDefinitions.Str(p, "smash", rush.Smash);
            rush.Crack = LegendDefinitions.Str(p, "crack", rush.Crack);
            return rush;
        }
        internal override void Forget(Legend legend, object state)
        {
            (state as ShieldRush)?.Forget();
        }
        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            ShieldRush rush = state as ShieldRush;
            // Forges with the drawing alone; no prefab is passed on.
            return rush == null ? "" : rush.Forge(legend);
        }
        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            ShieldRush rush = state as ShieldRush;
            // Unlike sparks, ward and hall, it describes without checking Made.
            return rush == null ? "" : rush.Describe(item);
        }
    }

    internal sealed class WatchRotationClass : PaintedBoardClass
    {
        internal const string Key = "watch_rotation";
        internal override string Name { get { return Key; } }

        /// <summary>
        /// With no Shipped check, the watch rotation also works in a slot.
        /// </summary>
        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            WatchRotation wheel = new WatchRotation();
            // Capped at 0.9.
            wheel.Cut = Num(p, "cut", wheel.Cut, 0f, 0.9f);
            wheel.Calm = Num(p, "calm", wheel.Calm, 5f, 600f);
            wheel.Glow = Num(p, "glow", wheel.Glow, 0f, 20f);
            wheel.Look = LegendDefinitions.Str(p, "look", wheel.Look);
            wheel.Sound = LegendDefinitions.Str(p, "sound", wheel.Sound);
            wheel.Full = LegendDefinitions.Str(p, "full", wheel.Full);
            wheel.Void = LegendDefinitions.Str(p, "void", wheel.Void);
            return wheel;
        }
        internal override void Forget(Legend legend, object state)
        {
            (state as WatchRotation)?.Forget();
        }
        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            WatchRotation wheel = state as WatchRotation;
            return wheel == null ? "" : wheel.Forge(legend);
        }
        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            WatchRotation wheel = state as WatchRotation;
            return wheel == null ? "" : wheel.Describe(item);
        }
    }

    internal sealed class HallOfTheSlainClass : PaintedBoardClass
    {
        internal const string Key = "hall_of_the_slain";
        internal override string Name { get { return Key; } }

        /// <summary>
        /// Returns null when not shipped, so a slotted shield never gets the hall and Open keeps
        /// its timer at zero.
        /// </summary>
        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            if (!Shipped(legend, Key, problems)) { return null; }
            HallOfTheSlain hall = new HallOfTheSlain();
            // The range starts at 0.2, the same floor Open applies to the hold time.
            hall.Hold = Num(p, "hold", hall.Hold, 0.2f, 4f);
            hall.Radius = Num(p, "radius", hall.Radius, 2f, 20f);
            hall.Lasts = Num(p, "lasts", hall.Lasts, 1f, 30f);
            // Capped at 0.95, so a hit inside the hall keeps at least 5% of its damage.
            hall.Cut = Num(p, "cut", hall.Cut, 0f, 0.95f);
            hall.Share = Num(p, "share", hall.Share, 0f, 4f);
            hall.Push = Num(p, "push", hall.Push, 0f, 400f);
            hall.Every = Num(p, "every", hall.Every, 0.05f, 2f);
            hall.Rest = Num(p, "rest", hall.Rest, 0.1f, 5f);
            hall.Stamina = Num(p, "stamina", hall.Stamina, 0f, 100f);
            hall.Cooldown = Num(p, "cooldown", hall.Cooldown, 1f, 300f);
            // A whole-number count kept between 4 and 60.
            hall.Boards = Int(p, "boards", hall.Boards, 4, 60);
            hall.Charge = LegendDefinitions.Str(p, "charge", hall.Charge);
            hall.Raise = LegendDefinitions.Str(p, "raise", hall.Raise);
            hall.Sound = LegendDefinitions.Str(p, "sound", hall.Sound);
            hall.Burn = LegendDefinitions.Str(p, "burn", hall.Burn);
            hall.Fall = LegendDefinitions.Str(p, "fall", hall.Fall);
            return hall;
        }
        internal override void Forget(Legend legend, object state)
        {
            (state as HallOfTheSlain)?.Forget();
        }
        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            HallOfTheSlain hall = state as HallOfTheSlain;
            return hall == null ? "" : hall.Forge(legend, prefab);
        }
        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            HallOfTheSlain hall = state as HallOfTheSlain;
            // Describes nothing while Made is null.
            return hall == null || hall.Made == null ? "" : hall.Describe(item);
        }
    }
}
