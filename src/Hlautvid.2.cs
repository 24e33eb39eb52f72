using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Patches the player's control input and attack start so the secondary button becomes a lot
    /// tap or charge, and counts landed hits for the reading. All state is static and belongs to
    /// the local player only.
    /// </summary>
    [HarmonyPatch]
    internal static class Hlautvid
    {
        internal const string Prefab = "MP_Legend_Hlautvid";
        internal const string EmberTail = "_Ember";

        /// <summary>
        /// A press shorter than this turns to the next lot on release; a longer one starts charging
        /// from this point, so the charge clock begins TapFor seconds after the press.
        /// </summary>
        private const float TapFor = 0.25f; // how long the button must stay down before it stops being a turn of the lots
        private const float Linger = 3f;    // a full stone waits this long for the player, then gives up and goes

        /// <summary>
        /// Index of the selected lot, 0 to 2. Cast moves it to the first lot present when the
        /// current slot is empty.
        /// </summary>
        private static int _lot;
        /// <summary>
        /// Written by Controls each time the input is read and read by Cast in Tick, so the charge
        /// sees whether the secondary button is down right now.
        /// </summary>
        private static bool _want;
        private static bool _charging;
        private static float _since;
        private static float _start;
        private static float _t;
        private static float _fullAt;
        private static int _stage;
        /// <summary>
        /// The lot the current charge began on. Cast compares it by reference to the selected lot
        /// and cancels the charge if they differ.
        /// </summary>
        private static HlautLot _live;

        private static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack = SafeAccess.FieldRef<Humanoid, Attack>("m_currentAttack");

        private static T Power<T>(Legend legend, string name) where T : class
        {
            return LegendLibrary.StateOf<T>(legend, name);
        }

        /// <summary>True while the worn weapon is a legendary that carries a lot.</summary>
        private static bool Mine(Humanoid who, out ItemDrop.ItemData held, out Legend legend)
        {
            held = null;
            legend = null;
            // Only the local player drives lots; any other humanoid is never treated as holding
            // one.
            if (who == null || who != Player.m_localPlayer)
            {
                return false;
            }
            held = who.GetCurrentWeapon();
            legend = held != null ? SupporterLegendaries.Of(held) : null;
            if (legend == null || legend.Classes.Count == 0)
            {
                return false;
            }
            // Any one of the five powers is enough, so a legend carrying only the reading or the
            // heavier cast still takes over the secondary button.
            return Power<SteinnLot>(legend, SteinnLotClass.Key) != null
                || Power<EggLot>(legend, EggLotClass.Key) != null
                || Power<GlodLot>(legend, GlodLotClass.Key) != null
                || Power<HlautReading>(legend, HlautReadingClass.Key) != null
                || Power<LotIsCast>(legend, "lot_is_cast") != null;
        }

        /// <summary>The three crafts as this legend carries them, in the order they are turned.</summary>
        private static readonly HlautLot[] Kept = new HlautLot[3];

        /// <summary>
        /// Fills and returns the one shared array instead of allocating each frame. Slot order 0,
        /// 1, 2 matches Words and the default tones, and empty slots are null.
        /// </summary>
        private static HlautLot[] Lots(Legend legend)
        {
            Kept[0] = Power<SteinnLot>(legend, SteinnLotClass.Key);
            Kept[1] = Power<EggLot>(legend, EggLotClass.Key);
            Kept[2] = Power<GlodLot>(legend, GlodLotClass.Key);
            return Kept;
        }

        private static readonly string[] Words = new[] { "steinn", "egg", "glod" };

        /// <summary>
        /// Starts from fixed tones for steinn, egg and glod and replaces each with the lot's own
        /// tone when that lot is present. A new array is returned on every call.
        /// </summary>
        private static Color[] Tones(HlautLot[] lots)
        {
            Color[] tones = { new Color(0.95f, 0.78f, 0.42f, 1f), new Color(0.55f, 0.82f, 1f, 1f), new Color(1f, 0.38f, 0.08f, 1f) };
            for (int i = 0; i < 3; i++)
            {
                if (lots[i] != null)
                {
                    tones[i] = lots[i].Tone;
                }
            }
            return tones;
        }

        // ---- shared geometry ----
        internal static Vector3 Fist(Player player, bool left)
        {
            return OdinsTwinBlades.HandOf(player, left);
        }

        internal static Vector3 Aim(Player player, Vector3 from)
        {
            Vector3 dir = player.GetAimDir(from);
            // A near-zero aim, for example when the target is the origin itself, falls back to the
            // body's facing so normalizing never gives a zero vector.
            if (dir.sqrMagnitude < 0.01f)
            {
                dir = player.transform.forward;
            }
            return dir.normalized;
        }

        /// <summary>Where the player is aiming, flattened toward the horizon, with the player's own forward as fallback;
        /// the one shared definition of "forward" for every lot that names it.</summary>
        internal static Vector3 Ahead(Player player)
        {
            Vector3 direction = Aim(player, player.GetCenterPoint());
            direction.y = 0f;
            // Aiming straight up or down leaves almost nothing after flattening, so the flattened
            // body forward is used instead.
            if (direction.sqrMagnitude < 0.01f)
            {
                direction = player.transform.forward;
                direction.y = 0f;
            }
            return direction.normalized;
        }

        /// <summary>How far a point is pushed when the player is aiming at a wall: pulled back to 0.15 m short of the
        /// first solid hit, never closer than 0.6 m, or left unchanged on a clear line.</summary>
        internal static Vector3 Clear(Player player, Vector3 from, Vector3 aim, float ahead)
        {
            Vector3 baseV = player.GetCenterPoint();
            Vector3 da = from + aim * ahead, ray = da - baseV;
            float rl = ray.magnitude;
            // The ray starts at the body centre, not at from, so a point that has passed through a
            // wall is pulled back to the body's side. Lengths of 0.05 m or less skip the test.
            // Example: a wall 2 m away gives 1.85 m; a wall 0.5 m away gives 0.6 m.
            if (rl > 0.05f && Physics.Raycast(baseV, ray / rl, out var wall, rl, OdinsRavens.Solid, QueryTriggerInteraction.Ignore))
            {
                return baseV + ray / rl * Mathf.Max(0.6f, wall.distance - 0.15f);
            }
            return da;
        }

        /// <summary>Plays a lot's own effect and sound through the shared FX layer, 6 s at most; empty look is silent.</summary>
        internal static void Show(string look, Vector3 at, float scale)
        {
            if (!string.IsNullOrEmpty(look))
            {
                LegendFx.Show(look, at, Quaternion.identity, scale, 6f, FxNear.Push);
            }
        }

        /// <summary>As Show, but sealed to the ground it is cast on, so a frost ring or a rock ring stays put.</summary>
        internal static void Ground(string look, Vector3 at, float scale)
        {
            if (!string.IsNullOrEmpty(look))
            {
                LegendFx.Show(look, at, Quaternion.identity, scale, 6f, FxNear.Ground);
            }
        }

        /// <summary>The shared capsule sweep: each foe is struck once per call.
        /// Returns how many were struck, foes only, never the player.</summary>
        internal static int Sweep(Player player, ItemDrop.ItemData item, Vector3 from, Vector3 dir, float length, float width,
            HitData.DamageTypes bite, float push, float stagger, string look)
        {
            // Swept and Hits are shared static buffers, so this method is not reentrant. Clearing
            // at both ends keeps no character referenced between calls.
            Swept.Clear();
            // At most 128 colliders are read; anything beyond that in a crowded capsule is not
            // struck. Triggers are included in the overlap.
            int n = Physics.OverlapCapsuleNonAlloc(from, from + dir * length, width, Hits, OdinsTwinBlades.Mask, QueryTriggerInteraction.Collide);
            int hit = 0;
            for (int i = 0; i < n; i++)
            {
                Character who = Hits[i] != null ? Hits[i].GetComponentInParent<Character>() : null;
                // One character can own several colliders. The Swept set makes sure each is struck
                // only once, and the dead and non-foes are skipped.
                if (who == null || who.IsDead() || !Swept.Add(who) || !LegendPowers.Foe(player, who))
                {
                    continue;
                }
                JarlPowers.Strike(player, item, who, bite, push, stagger, dir);
                Show(look, who.GetCenterPoint(), 1f);
                hit++;
            }
            Swept.Clear();
            return hit;
        }

        /// <summary>The shared wide sweep: from a point, every foe inside `arc` degrees of `ahead` within `reach` metres;
        /// foes nearly on top of the point are always caught, since no angle says anything useful there.</summary>
        internal static int Arc(Player player, ItemDrop.ItemData item, Vector3 centre, Vector3 ahead, float reach, float arc,
            HitData.DamageTypes bite, float push, float stagger, string look)
        {
            OdinsTwinBlades.Around(player, centre, reach, Near);
            // Half the arc is compared against the dot product. Example: arc 90 gives cos 45°,
            // about 0.707.
            float cos = Mathf.Cos(arc * 0.5f * Mathf.Deg2Rad);
            int hit = 0;
            foreach (Character who in Near)
            {
                Vector3 to = who.GetCenterPoint() - centre;
                to.y = 0f;
                // 0.36 is 0.6 m squared, so anything within 0.6 m horizontally is hit whatever its
                // direction.
                if (to.sqrMagnitude > 0.36f && Vector3.Dot(to.normalized, ahead) < cos)
                {
                    continue;
                }
                // The push direction is the flattened offset and is not normalized; foes at the
                // centre get a near-zero direction.
                JarlPowers.Strike(player, item, who, bite, push, stagger, to);
                Show(look, who.GetCenterPoint(), 1f);
                hit++;
            }
            return hit;
        }

        /// <summary>Plays the held weapon's own attack animation, so a loosed lot is seen as a swing.</summary>
        internal static void Swing(Player player, ItemDrop.ItemData item)
        {
            ZSyncAnimation anim = player.GetZAnim();
            string trigger = item != null && item.m_shared != null && item.m_shared.m_attack != null ? item.m_shared.m_attack.m_attackAnimation : null;
            if (anim == null || string.IsNullOrEmpty(trigger))
            {
                return;
            }
            // Tries the first combo step's trigger (the name followed by "0") before the bare
            // name, and fires only the first one the animator defines.
            foreach (string name in new[] { trigger + "0", trigger })
            {
                if (anim.HasParameter(name, AnimatorControllerParameterType.Trigger))
                {
                    anim.SetTrigger(name);
                    return;
                }
            }
        }

        private static bool Steady(Player player)
        {
            // The condition for starting a charge. Dodging blocks a start but, unlike the checks
            // in Cast, does not cancel a charge already running.
            return !player.InAttack() && !player.IsStaggering() && !player.InDodge() && !player.IsSwimming() && !player.IsAttached() && !player.IsTeleporting() && !LegendKit.Busy(player);
        }

        /// <summary>Once a frame, while a lot is worn: reads the heavier cast, the charge and the panel.</summary>
        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            // Leaving the lot weapon, dying or the intro drops every charge and the panel.
            // Clearing _was lets the hint check run again on the next equip.
            if (player.IsDead() || player.InIntro() || !Mine(player, out var held, out var legend))
            {
                Drop();
                _was = false;
                return;
            }
            try
            {
                HlautLot[] lots = Lots(legend);
                if (!_was)
                {
                    _was = true;
                    if (!_hinted)
                    {
                        _hinted = true;
                        LegendKit.Say(player, "legend_hlautvid_hint");
                    }
                }
                HlautReading reading = Power<HlautReading>(legend, HlautReadingClass.Key);
                Special(player, held, legend, lots, Power<LotIsCast>(legend, "lot_is_cast"));
                // While the heavier cast is gathering, the tap charge is not advanced and cannot
                // start.
                if (!_gathering)
                {
                    Cast(player, held, legend, lots, reading);
                }
                Paint(lots, reading);
            }
            catch (Exception e)
            {
                // A failure is logged and the frame is skipped, so one broken lot cannot stop the
                // game loop.
                LegendKit.Warn("the lot-hand lost its reading", e);
            }
        }

        private static int _saidLot = -1;
        private static int _saidPresent;
        private static bool _saidFated;
        private static Color _saidTone;
        private static string _saidLanguage;
        private static string _said;

        private static void Paint(HlautLot[] lots, HlautReading reading)
        {
            HlautLot live = _lot >= 0 && _lot < lots.Length ? lots[_lot] : null;
            if (live == null)
            {
                HlautvidLooks.Panel(false, "", 0f, 0f, Color.white);
                return;
            }
            int present = 0;
            // A bitmask of which lots are present, used only to tell whether the cached panel line
            // is stale. The cap of 30 keeps the shift inside an int.
            for (int i = 0; i < lots.Length && i < 30; i++)
            {
                if (lots[i] != null)
                {
                    present |= 1 << i;
                }
            }
            bool fated = reading != null && reading.Fated;
            string lang = Loc.Current();
            string line = _said;
            // The rich-text line is rebuilt only when the selection, the set of lots, the fated
            // state, the tone or the language changes. Otherwise the cached string is reused each
            // frame.
            if (line == null || _saidLot != _lot || _saidPresent != present || _saidFated != fated || !_saidTone.Equals(live.Tone) || !string.Equals(_saidLanguage, lang, StringComparison.Ordinal))
            {
                line = "";
                for (int i = 0; i < lots.Length; i++)
                {
                    if (lots[i] == null)
                    {
                        continue;
                    }
                    string word = Loc.T("legend_hlautvid_lot_" + Words[i]);
                    line += (line.Length > 0 ? "   " : "") + (i == _lot ? "<color=#" + HlautvidLooks.Hex(lots[i].Tone) + ">[" + word + "]</color>" : word);
                }
                if (fated)
                {
                    line += "   <color=#FFE08A>" + Loc.T("legend_hlautvid_fated_short") + "</color>";
                }
                _said = line;
                _saidLot = _lot;
                _saidPresent = present;
                _saidFated = fated;
                _saidTone = live.Tone;
                _saidLanguage = lang;
            }
            float charge = _charging ? _t : 0f;
            // A fated reading shows the primed bar as full. With no reading the bar shows 0.
            float primed = reading != null ? reading.Fated ? 1f : reading.Primed : 0f;
            HlautvidLooks.Panel(true, line, charge, primed, live.Tone);
        }

        // ---- the cast itself ----

        private static float _keyHeld;
        private static bool _gathering;
        private static bool _saidRising;
        private static bool _hinted;
        private static bool _was;

        private static void Special(Player player, ItemDrop.ItemData held, Legend legend, HlautLot[] lots, LotIsCast cast)
        {
            if (cast == null)
            {
                _gathering = false;
                return; // a lot with no heavier way to loose is cast only by letting go of the tap
            }
            // A tap charge in progress blocks the heavier cast from starting, and the reverse
            // holds through the _gathering checks.
            bool ready = !_charging && !player.InAttack() && !player.IsSwimming() && !player.IsTeleporting() && !player.IsStaggering() && !LegendKit.Busy(player);
            if (!LegendHold.Gate(player, "Hlautvid", ready, cast.Ready, null))
            {
                if (_gathering)
                {
                    cast.Quench(); // a hold that started before something made it no-longer-legal must quench its burning shaft
                }
                _gathering = false;
                _keyHeld = 0f;
                _saidRising = false;
                return;
            }
            _gathering = true;
            _keyHeld += Time.deltaTime;
            // The hold time is floored at 0.2 s so that a zero setting cannot loose on the first
            // frame.
            float hold = Mathf.Max(0.2f, cast.Hold);
            cast.Gather(player, Tones(lots), Mathf.Clamp01(_keyHeld / hold));
            player.FaceLookDirection();
            if (!_saidRising && _keyHeld >= hold * 0.5f)
            {
                _saidRising = true;
                LegendKit.Say(player, "legend_hlautvid_cast_rising");
            }
            if (_keyHeld < hold)
            {
                return;
            }
            // The counters are reset before Loose, so a throw inside Loose cannot leave the hold
            // half-finished.
            _keyHeld = 0f;
            _saidRising = false;
            _gathering = false;
            // The third slot is passed as glod, or null when the legend does not carry it.
            bool cost = cast.Loose(player, held, legend, Tones(lots), lots[2] as GlodLot);
            LegendHold.Loosed("Hlautvid", cost);
            if (cost)
            {
                LegendCharge.Spend();
            }
        }

        private static void Cast(Player player, ItemDrop.ItemData held, Legend legend, HlautLot[] lots, HlautReading reading)
        {
            // If the selected slot is empty, move to the first lot present. If none is present,
            // lot stays null below and nothing happens.
            if (lots[_lot] == null)
            {
                for (int i = 0; i < lots.Length; i++)
                {
                    if (lots[i] != null)
                    {
                        _lot = i;
                        break;
                    }
                }
            }
            HlautLot lot = lots[_lot];
            if (lot == null)
            {
                return;
            }
            bool tapped = _want;
            if (!_charging)
            {
                if (!tapped || !Steady(player))
                {
                    return;
                }
                _charging = true;
                _since = Time.time;
                _live = lot;
                _stage = 0;
                _fullAt = -1f;
                // A fated reading starts the charge full and a primed one starts it part-way.
                // Example: Primed 0.4 gives a charge that begins at 0.4.
                _start = reading == null ? 0f : reading.Fated ? 1f : reading.Primed; // an absent reading gives no seed
                _t = _start;
                return;
            }
            if (!ReferenceEquals(_live, lot))
            {
                Cancel(); // the lot changed under the charge, so this press is not this charge any more
                return;
            }
            float elapsed = Time.time - _since;
            if (player.IsStaggering() || player.IsSwimming() || player.IsTeleporting() || player.IsAttached() || LegendKit.Busy(player))
            {
                Cancel();
                return;
            }
            if (tapped)
            {
                if (elapsed < TapFor)
                {
                    return;
                }
                if (!_live.Shown)
                {
                    _live.Begin(player);
                    Show("sfx_StaffLightning_charge", player.GetCenterPoint(), 1f);
                }
                // Example: Charge 2 s with start 0 reaches 0.5 one second after TapFor. Charge is
                // floored at 0.1 s.
                float t = Mathf.Clamp01(_start + (elapsed - TapFor) / Mathf.Max(0.1f, _live.Charge));
                float per = _live.Drain * Time.deltaTime;
                if (per > 0f)
                {
                    // Running out of stamina during the hold releases at the charge already
                    // reached rather than cancelling.
                    if (!player.HaveStamina(per))
                    {
                        Release(player, held, legend, reading);
                        return;
                    }
                    player.UseStamina(per);
                }
                _t = t;
                player.FaceLookDirection();
                // Thresholds at 0.33, 0.66 and 0.999. Stage only rises within one charge, so each
                // cue plays once.
                int stage = t >= 0.999f ? 3 : t >= 0.66f ? 2 : t >= 0.33f ? 1 : 0;
                if (stage > _stage)
                {
                    _stage = stage;
                    Stage(player, _live, stage);
                }
                _live.Hold(player, t);
                // 0.999 rather than 1 absorbs float error in the clamp.
                if (t >= 0.999f)
                {
                    if (_fullAt < 0f)
                    {
                        _fullAt = Time.time; // the moment the stone is full is recorded once, not restarted by each held frame
                    }
                    else if (Time.time - _fullAt > Linger)
                    {
                        Release(player, held, legend, reading); // a held stone is a cast that costs its charge, never a hang
                    }
                }
                return;
            }
            // The button came up before TapFor, so the charge is cancelled and the press only
            // turns the lot.
            if (elapsed < TapFor)
            {
                Cancel();
                Turn(player, lots); // a quick tap only turned the lots; nothing was loosed
                return;
            }
            Release(player, held, legend, reading);
        }

        private static void Stage(Player player, HlautLot lot, int stage)
        {
            Vector3 hand = Fist(player, lot.Index == 2);
            if (stage >= 3)
            {
                LegendFx.Show("vfx_perfectblock", hand, Quaternion.identity, 0.9f, 1f, FxNear.Hand);
                Show("sfx_perfectblock", hand, 1f);
            }
            else
            {
                LegendFx.Show("vfx_HitSparks", hand, Quaternion.identity, 0.6f + 0.2f * stage, 1f, FxNear.Hand);
                Show("sfx_StaffLightning_charge", hand, 1f);
            }
        }

        private static void Release(Player player, ItemDrop.ItemData held, Legend legend, HlautReading reading)
        {
            HlautLot lot = _live;
            float t = _t;
            // The charge state is cleared before any early return, so a failed release never
            // leaves the charge hanging.
            _charging = false;
            _live = null;
            if (lot == null)
            {
                return;
            }
            lot.End();
            // Example: Stamina 20 costs 7 at t = 0 and 20 at t = 1. If stamina is short, the lot's
            // effect has already ended and the charge is lost with no cost.
            float spend = lot.Stamina * (0.35f + 0.65f * t); // a thrown flint is light, a held stone spends in full
            if (!player.HaveStamina(spend))
            {
                if (Hud.instance != null)
                {
                    Hud.instance.StaminaBarEmptyFlash();
                }
                LegendKit.Say(player, "legend_hlautvid_tired");
                return;
            }
            player.UseStamina(spend);
            // A fated reading multiplies the cast by 1 + Gain. Example: Gain 0.5 gives 1.5.
            float gain = reading != null && reading.Fated ? 1f + reading.Gain : 1f;
            Swing(player, held);
            lot.Loose(player, held, legend, t, gain);
            reading?.Cast(player, lot.Index, t);
        }

        private static void Cancel()
        {
            if (_live != null)
            {
                _live.End();
            }
            _live = null;
            _charging = false;
            _t = 0f;
        }

        /// <summary>Turns to the next lot the legend carries.</summary>
        private static void Turn(Player player, HlautLot[] lots)
        {
            // k runs up to the length, so with only one lot present the search wraps back to the
            // current one.
            for (int k = 1; k <= lots.Length; k++)
            {
                int next = (_lot + k) % lots.Length;
                if (lots[next] != null)
                {
                    _lot = next;
                    break;
                }
            }
            if (lots[_lot] == null)
            {
                return;
            }
            LegendKit.Shout(player, "legend_hlautvid_turn", Loc.T("legend_hlautvid_lot_" + Words[_lot]));
            LegendFx.Show("vfx_HitSparks", Fist(player, _lot == 2), Quaternion.identity, 0.7f, 1f, FxNear.Hand);
            Show("sfx_gui_repairitem_workbench", player.GetCenterPoint(), 1f);
        }

        /// <summary>The panel leaves with the hand; a shaft still burning in either fist is quenched, never left alight behind.</summary>
        internal static void Drop()
        {
            Cancel();
            // The cast being gathered is unknown once the weapon is gone, so every legend's
            // heavier cast is quenched.
            if (_gathering && Player.m_localPlayer != null)
            {
                foreach (Legend legend in SupporterLegendaries.All)
                {
                    Power<LotIsCast>(legend, "lot_is_cast")?.Quench();
                }
            }
            _gathering = false;
            _keyHeld = 0f;
            _saidRising = false;
            _want = false;
            HlautvidLooks.Panel(false, "", 0f, 0f, Color.white);
        }

        // ---- the input seam: the special button is read as a TAP here, before the game reads it ----

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
        private static void Controls(Player __instance, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold)
        {
            if (__instance == null || __instance != Player.m_localPlayer)
            {
                return;
            }
            if (!Mine(__instance, out _, out _))
            {
                _want = false;
                return;
            }
            // Both secondary inputs are taken from the game every time the weapon carries a lot,
            // so the vanilla secondary attack never fires with it.
            _want = secondaryAttack || secondaryAttackHold;
            secondaryAttack = false;
            secondaryAttackHold = false;
            if (_charging || _gathering)
            {
                attack = false;
                attackHold = false; // a charge holds back the plain attack too
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack), typeof(Character), typeof(bool))]
        private static bool Hush(Humanoid __instance, ref bool __result)
        {
            // Attack starts pass through unless the local player is charging or gathering with a
            // lot weapon.
            if (!(__instance is Player player) || player != Player.m_localPlayer || (!_charging && !_gathering) || !Mine(player, out _, out _))
            {
                return true;
            }
            __result = false;
            return false; // no swing starts while a lot is charging
        }

        // ---- priming: the reading is told of a hit the player actually landed, never one taken ----

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static void Weigh(Character __instance, HitData hit, out bool __state)
        {
            __state = false;
            if (__instance == null || hit == null || __instance.IsPlayer() || __instance.IsDead())
            {
                return;
            }
            // Only non-ranged hits made by the local player, on a living non-player, mark this
            // damage for the postfix.
            if (hit.m_ranged) // ranged hits do not prime the reading
            {
                return;
            }
            Player player = Player.m_localPlayer;
            __state = player != null && GameAccess.ByLocal(hit, player);
        }

        private static Attack _lastLanded;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static void Landed(Character __instance, bool __state)
        {
            if (!__state || __instance == null)
            {
                return;
            }
            Player player = Player.m_localPlayer;
            if (!Mine(player, out _, out var legend) || !LegendPowers.Foe(player, __instance))
            {
                return;
            }
            HlautReading reading = Power<HlautReading>(legend, HlautReadingClass.Key);
            if (reading == null)
            {
                return;
            }
            Attack attack = CurrentAttack != null ? CurrentAttack(player) : null;
            // Several targets struck by one attack prime the reading only once. A null attack is
            // never skipped.
            if (attack != null && attack == _lastLanded)
            {
                return;
            }
            _lastLanded = attack;
            try
            {
                reading.Punched(player);
            }
            catch (Exception e)
            {
                LegendKit.Warn("the lot-hand could not prime", e);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        private static void Woke()
        {
            // All static charge state outlives death, so it is reset on every spawn.
            Drop();
            _lastLanded = null;
            _was = false;
            // A new spawn forgets every hit the reading had counted.
            foreach (Legend legend in SupporterLegendaries.All)
            {
                Power<HlautReading>(legend, HlautReadingClass.Key)?.Forget();
            }
        }

        /// <summary>The shared sweep's single out-list, sized once.</summary>
        private static readonly Collider[] Hits = new Collider[128];

        /// <summary>The shared sweep's struck-set, kept and cleared per call.</summary>
        private static readonly HashSet<Character> Swept = new HashSet<Character>();

        /// <summary>The shared wide sweep's out-list, kept and cleared per call.</summary>
        private static readonly List<Character> Near = new List<Character>(32);
    }
}
