/*
 * Runs the Lantern Ring's power system for the local player and shares what it does with other
 * players. Each frame the Player.Update postfix publishes a packed state word to the player's ZDO,
 * runs registered ticks, then either keeps feeding the held power or casts the power bound to the
 * first pressed slot key, checking unlock, cooldown and charge first. Powers, movement overrides,
 * state-bit providers and effect renderers are registered into static tables by other code; the
 * dive is registered by Shared. Visual effects travel as a small versioned package over one routed
 * RPC and are drawn by the renderer registered for their kind. Lasting effects are torn down
 * together by EndLasting, which also bumps Serial so delegates wrapped by Bound stop firing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>The powers a Lantern Ring casts from its slots, the keys that cast them,
    /// and the state a wearer shares with other players.</summary>
    [HarmonyPatch]
    internal static class LanternPowers
    {
        /// <summary>
        /// Number of power slots per colour, and the size of Keys and of each colour's slot array.
        /// </summary>
        internal const int Slots = 11;

        // The one RPC that carries the powers' effects to every peer.
        internal const string FxCall = "MP_LanternRing_Fx";

        // What the others learn about its wearer: whether the ring is worn, its colour
        // and what the wearer is doing.
        internal const string StateKey = "MP_LR_State";

        // The wearer's latest pose, with a serial that changes on each cast.
        internal const string CastKey = "MP_LR_Cast";

        // Where a held beam ends.
        internal const string BeamKey = "MP_LR_Beam";

        // The ring is worn.
        internal const int WornBit = 1;

        // The wearer is flying.
        internal const int FlyingBit = 2;

        // A ring beam is held out toward a point.
        internal const int BeamBit = 4;

        internal const int OrbBit = 8;

        // The wearer is still climbing after a launch.
        internal const int RisingBit = 16;

        // The wearer is boosting.
        internal const int BoostBit = 32;

        // A power is being charged.
        internal const int ChargeBit = 64;

        // The wearer is diving.
        internal const int DiveBit = 128;

        /// <summary>
        /// Bit 20, just above the four charge bits that ChargeOfState reads from bits 16 to 19.
        /// </summary>
        internal const int AuraBit = 0x100000;

        /// <summary>
        /// Bit 21, next to AuraBit.
        /// </summary>
        internal const int FormBit = 0x200000;

        // Kinds of effect sent through FxCall.
        internal const int FxAwake = 1, FxDiveLand = 2, FxDiveStart = 3;
        /// <summary>
        /// Indexed by colour, from 0 to 6, to pick a landing burst in ShowAwake and ShowDiveLand.
        /// </summary>
        private static readonly string[] Landings = { "fx_gdking_rootspawn", "vfx_ghost_death", "fx_fireskeleton_nova", "fx_DvergerMage_Nova_ring", "fx_fader_meteor_hit", "fx_DvergerMage_Support_start", "fx_DvergerMage_Nova_ring" };
        /// <summary>
        /// Indexed by colour, like Landings, to pick the waking sound in ShowAwake.
        /// </summary>
        private static readonly string[] Wakings = { "sfx_staff_elder_grow", "sfx_ghost_alert", "sfx_bear_idle", "sfx_serpent_alerted", "sfx_dragon_idle", "sfx_stafforbofahri_cast", "sfx_fallenvalkyrie_alert" };

        /// <summary>The eleven power keys, `Keys[i]`, one per slot.</summary>
        internal static readonly ConfigEntry<KeyboardShortcut>[] Keys = new ConfigEntry<KeyboardShortcut>[Slots];

        /// <summary>
        /// Stable hashes of the three key strings, used as ZDO field keys so every peer reads the
        /// same slot.
        /// </summary>
        internal static readonly int StateHash = "MP_LR_State".GetStableHashCode();
        internal static readonly int CastHash = "MP_LR_Cast".GetStableHashCode();
        internal static readonly int BeamHash = "MP_LR_Beam".GetStableHashCode();
        // On behind the feature's own switch as well as the ring's.
        internal static bool On
        { get { return Enabled != null && Enabled.Value && LanternRing.On; } }

        /// <summary>
        /// Synced settings; while null the scale properties fall back to 1 and On reads false.
        /// </summary>
        internal static Synced<bool> Enabled;
        internal static Synced<float> CostScale;
        internal static Synced<float> DamageScale;
        internal static Synced<float> RestScale;

        /// <summary>
        /// Colour to an array of Slots powers; an empty slot is null.
        /// </summary>
        private static readonly Dictionary<int, LanternPower[]> Sets = new Dictionary<int, LanternPower[]>();
        /// <summary>
        /// Power id to the Time.time when it can be cast again; the dive uses the id "dive".
        /// </summary>
        private static readonly Dictionary<string, float> Ready = new Dictionary<string, float>(StringComparer.Ordinal);
        /// <summary>
        /// Movement overrides tried in order by Move; the first that returns true takes the frame.
        /// </summary>
        private static readonly List<Func<Player, Rigidbody, float, bool>> Movers = new List<Func<Player, Rigidbody, float, bool>>();
        /// <summary>
        /// Renderer per effect kind, looked up by Heard.
        /// </summary>
        private static readonly Dictionary<int, Action<int, Vector3, Vector3>> Shown = new Dictionary<int, Action<int, Vector3, Vector3>>();
        /// <summary>
        /// Providers whose results are OR'd into the shared state word.
        /// </summary>
        private static readonly List<Func<Player, int>> Bits = new List<Func<Player, int>>();
        private static readonly List<Action<Player>> Ticks = new List<Action<Player>>();
        /// <summary>
        /// Reads Character's private m_nview field; View returns null if this accessor could not be
        /// built.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, ZNetView> ViewOf = SafeAccess.FieldRef<Character, ZNetView>("m_nview");
        internal static readonly List<Action> Resets = new List<Action>();
        /// <summary>
        /// Network objects spawned by lasting powers, destroyed together in EndLasting.
        /// </summary>
        internal static readonly List<ZNetView> Owned = new List<ZNetView>();
        /// <summary>
        /// Status effects that EndLasting removes from the player.
        /// </summary>
        internal static readonly List<StatusEffect> SelfLasting = new List<StatusEffect>();
        /// <summary>
        /// Both keyed by the stable hash of a power's Id, filled by Add.
        /// </summary>
        internal static readonly Dictionary<int, LanternPower> ById = new Dictionary<int, LanternPower>();
        internal static readonly Dictionary<int, int> SlotById = new Dictionary<int, int>();

        /// <summary>
        /// Wraps at 20 bits in Pose so it fits above the pose byte.
        /// </summary>
        private static int _castSerial;
        /// <summary>
        /// -1 while nothing is held; otherwise the slot whose key must stay down.
        /// </summary>
        private static int _holdingSlot = -1;
        /// <summary>
        /// Starts at -1 so the first Share call compares unequal to a zero state and writes it.
        /// </summary>
        private static int _lastState = -1;
        /// <summary>
        /// Time.time of the last successful lasting cast; -100 means none is running.
        /// </summary>
        internal static float LastingSince = -100f;

        private static LanternPower _holding;
        private static Vector3 _lastBeam;
        private static float _beamSentAt;
        /// <summary>
        /// Set after the first exception in Listen so the warning is logged once.
        /// </summary>
        private static bool _failed;
        /// <summary>
        /// Set by NoHold during a cast to stop the power being kept as held.
        /// </summary>
        private static bool _noHold;

        /// <summary>
        /// Generation counter for lasting effects; EndLasting increments it and Bound compares
        /// against it.
        /// </summary>
        internal static int Serial = 0;

        internal static void Own(ZNetView view)
        {
            // Before adding, drops entries whose object is gone or no longer valid so the list
            // does not grow with dead views.
            if (view == null) return;
            Owned.RemoveAll(delegate(ZNetView one) { return one == null || !one.IsValid(); });
            Owned.Add(view);
        }

        /// <remarks>`serial` must be a local not a static.</remarks>
        internal static Action Bound(Action act)
        {
            // Captures the generation now; after any later EndLasting the returned action does
            // nothing.
            int serial = Serial;
            return delegate
            {
                if (Serial == serial)
                    act();
            };
        }

        internal static void EndLasting(Player player)
        {
            // Bumping the generation first disarms every Bound delegate before the resets run.
            Serial++;
            LastingSince = -100f;
            foreach (Action t in Resets)
            {
                // Each reset runs in its own try so one failing reset does not stop the rest.
                try { t(); } catch (Exception) { }
            }
            foreach (ZNetView view in Owned)
            {
                if (view != null && view.IsValid() && ZNetScene.instance != null)
                {
                    // Ownership is claimed first so the destroy is carried out by this client as
                    // owner.
                    view.ClaimOwnership();
                    ZNetScene.instance.Destroy(view.gameObject);
                }
            }
            Owned.Clear();
            // Status effects are only removed if the player has them, matched by name hash.
            SEMan man = player != null ? player.GetSEMan() : null;
            if (man != null)
                foreach (StatusEffect one in SelfLasting)
                    if (one != null && man.HaveStatusEffect(one.NameHash()))
                        man.RemoveStatusEffect(one.NameHash(), true);
        }

        /// <summary>Puts down what is held and ends what lasts.</summary>
        internal static void Forget(Player player)
        {
            // The held power is released before lasting effects are ended, and Resets then run
            // once more after EndLasting's own pass.
            Drop(player);
            EndLasting(player);
            foreach (Action t in Resets)
            {
                try { t(); } catch (Exception) { }
            }
        }

        /// <summary>
        /// Registers the dive: its two effect renderers, its movement override and its state bit.
        /// Without this call Dive sets a direction but nothing moves the player or draws it.
        /// </summary>
        internal static void Shared()
        {
            AddShow(FxAwake, ShowAwake);
            AddShow(FxDiveLand, ShowDiveLand);
            AddShow(FxDiveStart, ShowDiveStart);
            AddMover(DiveMove);
            AddBits(DiveBits);
        }

        private static int DiveBits(Player player)
        {
            return Diving ? DiveBit : 0;
        }

        private const float DiveSpeed = 34f, DiveRadius = 6f;

        private static float _diveUntil;
        private static Vector3 _diveWay;
        internal static bool Diving { get { return Time.time < _diveUntil; } }

        /// <summary>
        /// Picks the dive direction. If the camera is not pitched below y = -0.35 the direction is
        /// bent downward: a flat look of (0,0,1) gives (0,-1,0.6) normalised, about
        /// (0,-0.857,0.514). The dive ends flight and lasts at most 3 seconds, and this method
        /// always returns true.
        /// </summary>
        internal static bool Dive(Player player)
        {
            Vector3 look = GameCamera.instance != null ? GameCamera.instance.transform.forward : player.GetLookDir();
            if (look.y > -0.35f)
            {
                Vector3 flat = player.GetLookDir();
                flat.y = 0f;
                if (flat.sqrMagnitude < 0.01f) flat = player.transform.forward;
                look = (flat.normalized * 0.6f + Vector3.down).normalized;
            }
            _diveWay = look.normalized;
            _diveUntil = Time.time + 3f;
            LanternRing.EndFlight();
            Pose(player, 4);
            Fx(FxDiveStart, ColourNow(player), player.GetCenterPoint(), _diveWay);
            return true;
        }

        /// <summary>
        /// While diving, holds the body at a constant 34 m/s along the dive direction. It lands
        /// when grounded, swimming, or when a 1.2 m ray from 0.3 m above the feet hits solid ground
        /// ahead. It returns true for the whole dive, including the landing frame, so Move tries no
        /// later mover.
        /// </summary>
        private static bool DiveMove(Player player, Rigidbody body, float dt)
        {
            if (!Diving) return false;
            if (player.IsOnGround() || player.IsSwimming() ||
                Physics.Raycast(player.transform.position + Vector3.up * 0.3f, _diveWay, 1.2f, LanternConstructs.SolidMask, QueryTriggerInteraction.Ignore))
            {
                body.linearVelocity = Vector3.zero;
                // Clearing the timer ends Diving, so the landing runs only once.
                _diveUntil = 0f;
                Landed(player);
                return true;
            }
            body.linearVelocity = _diveWay * DiveSpeed;
            return true;
        }

        /// <summary>
        /// Hits every living foe within 6 m of the landing point with a base of 90 blunt and 30
        /// spirit, scaled in Blow. The hits cannot be blocked or dodged, stagger four times as hard
        /// and are tilted upward: a flat direction (1,0,0) becomes about (0.58,0.81,0). The
        /// effect's size.x carries the radius to ShowDiveLand.
        /// </summary>
        private static void Landed(Player player)
        {
            Vector3 at = player.transform.position;
            HitData.DamageTypes damage = default(HitData.DamageTypes);
            damage.m_blunt = 90f; damage.m_spirit = 30f;
            // DiveNear is a shared scratch list, cleared before and after use.
            DiveNear.Clear();
            Character.GetCharactersInRange(at, DiveRadius, DiveNear);
            for (int i = 0; i < DiveNear.Count; i++)
            {
                Character who = DiveNear[i];
                if (who == null || who.IsDead() || !LegendPowers.Foe(player, who))
                    continue;
                HitData hit = Blow(player, who, at, damage, 100f);
                hit.m_staggerMultiplier = 4f; hit.m_blockable = false; hit.m_dodgeable = false;
                hit.m_dir = (hit.m_dir + Vector3.up * 1.4f).normalized;
                who.Damage(hit);
            }
            DiveNear.Clear();
            Fx(FxDiveLand, ColourNow(player), at, new Vector3(DiveRadius, 1f, 1f));
        }

        private static readonly List<Character> DiveNear = new List<Character>();

        private static void ShowAwake(int colour, Vector3 at, Vector3 unused)
        {
            Color tone = LanternRing.Tone(colour);
            LanternLooks.Burst("fx_DvergerMage_Support_start", at, tone, 1.2f);
            // Colour-specific burst and sound only when LanternRing.Valid accepts the colour;
            // otherwise fixed fallbacks.
            LanternLooks.Burst(LanternRing.Valid(colour) ? Landings[colour] : "fx_DvergerMage_Support_start", at, tone, 0.9f);
            LanternLooks.Sound(LanternRing.Valid(colour) ? Wakings[colour] : "sfx_dverger_heal_start", at);
            LanternLooks.Flash(at + Vector3.up, tone, 12f, 2.5f, 0.6f);
            LanternWave.Ring(at, tone, 4f, 0.6f);
            LanternPillar.Raise(at - Vector3.up, tone);
        }

        private static void ShowDiveStart(int colour, Vector3 at, Vector3 way)
        {
            Color tone = LanternRing.Tone(colour);
            LanternLooks.Burst("fx_frozenking_chain_rush", at, tone, 0.9f);
            LanternLooks.Sound("sfx_frozenking_charge_whoosh", at);
            LanternLooks.Flash(at, tone, 6f, 2f, 0.3f);
        }

        private static void ShowDiveLand(int colour, Vector3 at, Vector3 size)
        {
            Color tone = LanternRing.Tone(colour);
            // Width is the radius sent by Landed, at least 1; with 6 the slam scales to 0.8 + 0.72
            // = 1.52 and the ring reaches 6.9.
            float width = Mathf.Max(1f, size.x);
            LanternLooks.Burst("vfx_troll_groundslam", at, tone, 0.8f + width * 0.12f);
            LanternLooks.Burst("fx_eikthyr_stomp", at, tone, 1.4f);
            if (LanternRing.Valid(colour))
                LanternLooks.Burst(Landings[colour], at, tone, 1.2f);
            LanternLooks.Sound("sfx_frozenking_doubleslam_explosion", at);
            LanternLooks.Impact(at, tone, 1.4f);
            LanternWave.Ring(at + Vector3.up * 0.2f, tone, width * 1.15f, 0.45f);
        }

        internal static float CostTimes {
            // Setting clamped to 0 to 5, or 1 when unset, then multiplied by RingOath.Drain.
            get { return (CostScale != null ? Mathf.Clamp(CostScale.Value, 0f, 5f) : 1f) * RingOath.Drain; }
        }

        internal static float DamageTimes {
            get { return DamageScale != null ? Mathf.Clamp(DamageScale.Value, 0f, 5f) : 1f; }
        }
        internal static float RestTimes {
            // Floored at 0.1, so a 20 s rest never drops below 2 s.
            get { return RestScale != null ? Mathf.Clamp(RestScale.Value, 0.1f, 5f) : 1f; }
        }
        internal static ZNetView View(Character who)
        {
            return who != null && ViewOf != null ? ViewOf(who) : null;
        }

        /// <summary>
        /// Registers a power in a colour's slot and indexes it by Id hash. Out-of-range slots and
        /// null powers are ignored; a second power with the same Id replaces the first in ById and
        /// SlotById.
        /// </summary>
        internal static void Add(int colour, int slot, LanternPower power)
        {
            if (slot < 0 || slot >= Slots || power == null) return;
            LanternPower[] set;
            if (!Sets.TryGetValue(colour, out set)) { set = new LanternPower[Slots]; Sets[colour] = set; }
            set[slot] = power;
            int hash = power.Id.GetStableHashCode();
            ById[hash] = power;
            SlotById[hash] = slot;
        }

        internal static void AddMover(Func<Player, Rigidbody, float, bool> mover)
        {
            // Null and already-registered delegates are skipped, as in AddBits and AddTick.
            if (mover != null && !Movers.Contains(mover)) Movers.Add(mover);
        }

        internal static void AddShow(int kind, Action<int, Vector3, Vector3> show)
        {
            // A later renderer for the same kind replaces the earlier one.
            Shown[kind] = show;
        }

        internal static void AddBits(Func<Player, int> bits)
        {
            if (bits != null && !Bits.Contains(bits)) Bits.Add(bits);
        }

        internal static void AddTick(Action<Player> tick)
        {
            if (tick != null && !Ticks.Contains(tick)) Ticks.Add(tick);
        }

        /// <summary>
        /// Returns false while the feature is off so normal movement applies; otherwise the first
        /// mover that returns true claims the frame.
        /// </summary>
        internal static bool Move(Player player, Rigidbody body, float dt)
        {
            if (!On) return false;
            for (int i = 0; i < Movers.Count; i++)
                if (Movers[i](player, body, dt))
                    return true;
            return false;
        }

        internal static int ColourNow(Player player)
        {
            ItemDrop.ItemData ring = LanternRing.WornRing(player);
            return ring == null ? -1 : LanternRing.ColourOf(ring);
        }

        internal static Color ToneOf(Player player)
        {
            return LanternRing.Tone(ColourNow(player));
        }

        /// <summary>
        /// Colour sits in bits 8 to 15 of the state word; values from 7 up read as no colour, -1.
        /// </summary>
        internal static int ColourOfState(int state)
        {
            int colour = (state >> 8) & 255;
            return colour >= 7 ? -1 : colour;
        }

        // Four bits from bit 16 hold how far a charge is wound, 15 being full.
        internal static float ChargeOfState(int state)
        {
            return ((state >> 16) & 15) / 15f;
        }

        /// <summary>
        /// Reads another player's shared state word, 0 when the view or ZDO is missing.
        /// </summary>
        internal static int StateOf(Player player)
        {
            ZNetView view = View(player);
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            return zdo == null ? 0 : zdo.GetInt(StateHash, 0);
        }

        /// <summary>
        /// Only the owner writes. The value packs the serial above the pose byte: serial 5 and pose
        /// 4 give (5 &lt;&lt; 8) | 4 = 1284, so peers see a change even when the same pose repeats.
        /// </summary>
        internal static void Pose(Player player, int pose)
        {
            ZNetView view = View(player);
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            _castSerial = (_castSerial + 1) & 1048575;
            view.GetZDO().Set(CastHash, (_castSerial << 8) | (pose & 255));
        }

        /// <summary>
        /// Throttled: a new end point is skipped when it comes less than 0.1 s after the last send
        /// and lies within 0.5 m of it. Both must hold to skip.
        /// </summary>
        internal static void Beam(Player player, Vector3 end)
        {
            ZNetView view = View(player);
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            if (Time.time - _beamSentAt < 0.1f && (end - _lastBeam).sqrMagnitude < 0.25f) return;
            _beamSentAt = Time.time;
            _lastBeam = end;
            view.GetZDO().Set(BeamHash, end);
        }

        internal static void Fx(int kind, int colour, Vector3 a, Vector3 b)
        {
            ZPackage pkg = Pack(kind, colour, a, b);
            // Without a routed RPC system the package goes straight to Heard, so the local player
            // still sees the effect.
            if (ZRoutedRpc.instance == null) { Heard(0L, pkg); return; }
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, FxCall, new object[] { pkg });
        }

        /// <summary>
        /// Layout: format version 1, kind, colour, then the two vectors; Heard reads them in this
        /// order.
        /// </summary>
        private static ZPackage Pack(int kind, int colour, Vector3 a, Vector3 b)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(1);
            pkg.Write(kind);
            pkg.Write(colour);
            pkg.Write(a);
            pkg.Write(b);
            return pkg;
        }

        private static void Heard(long sender, ZPackage pkg)
        {
            // Nothing is drawn when BossFx.NoScreen reports true.
            if (pkg == null || BossFx.NoScreen()) return;
            try
            {
                pkg.SetPos(0);
                // Packages of any other format version are ignored.
                if (pkg.ReadInt() != 1) return;
                int kind = pkg.ReadInt(), colour = pkg.ReadInt();
                Vector3 where = pkg.ReadVector3(), size = pkg.ReadVector3();
                Camera camera = Utils.GetMainCamera();
                // Effects more than 120 m from the main camera are skipped.
                if (camera != null && (camera.transform.position - where).sqrMagnitude > 120f * 120f)
                    return;
                Action<int, Vector3, Vector3> show;
                if (Shown.TryGetValue(kind, out show))
                    show(colour, where, size);
            }
            catch (Exception ex)
            {
                // Read or render failures are logged in detail and swallowed so one bad package
                // cannot break the RPC handler.
                Plugin.Detail("A Lantern Ring effect could not be shown: " + ex.Message);
            }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Game), "Start")]
        private static void RegisterRpc()
        {
            if (ZRoutedRpc.instance == null) return;
            try
            {
                // Registered on each Game.Start; failure only costs shared effects for the
                // session.
                ZRoutedRpc.instance.Register<ZPackage>(FxCall, Heard);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Lantern Ring effects could not be shared with " +
                                      "other players this session: " + ex.Message);
            }
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Player), "UseHotbarItem")]
        private static bool KeepTheHotbar(Player __instance)
        {
            // Only the local player wearing a ring, with no UI open, is affected.
            if (__instance != Player.m_localPlayer || !On || Ui.Busy() || LanternRing.WornRing(__instance) == null)
                return true;
            // Returning false skips the game's hotbar use while any power key is held, so shared
            // keys do not also trigger hotbar items.
            for (int i = 0; i < Slots; i++)
                if (Keys[i] != null && Shortcuts.Held(Keys[i].Value))
                    return false;
            return true;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Player), "Update")]
        private static void Listen(Player __instance)
        {
            if (__instance != Player.m_localPlayer)
                return;
            try
            {
                // Runs before the On check so a switched-off ring still publishes its state word.
                Share(__instance);
                if (!On)
                {
                    Drop(__instance);
                    return;
                }
                // Ticks run before the ring and colour checks, so they run even when no ring is
                // worn.
                for (int i = 0; i < Ticks.Count; i++)
                    Ticks[i](__instance);
                ItemDrop.ItemData ring = LanternRing.WornRing(__instance);
                if (ring == null || __instance.IsDead() || __instance.IsTeleporting() ||
                    __instance.InCutscene())
                {
                    Drop(__instance);
                    return;
                }
                LanternPower[] set;
                if (!Sets.TryGetValue(LanternRing.ColourOf(ring), out set))
                {
                    Drop(__instance);
                    return;
                }
                bool typing = Ui.Busy() || KeyActions.Typing();
                if (_holding != null)
                {
                    // A held power is dropped when typing starts, its key is released, or its Hold
                    // returns false. While holding, no other power is cast.
                    if (typing || Keys[_holdingSlot] == null ||
                        !Shortcuts.Held(Keys[_holdingSlot].Value) ||
                        !_holding.Hold(__instance, Time.deltaTime))
                        Drop(__instance);
                    return;
                }
                if (typing) return;
                for (int i = 0; i < Slots; i++)
                {
                    if ((Keys[i] == null || !Shortcuts.Down(Keys[i].Value)))
                        continue;
                    // In flight, slot 1 casts the dive instead of its own power, provided flight
                    // is on and slot 1 is unlocked.
                    if (i == 1 && LanternRing.Flying && LanternRing.FlightOn && LanternGrowth.Opened(__instance, 1))
                    {
                        CastDive(__instance);
                        break;
                    }
                    // Only the first pressed key with a power is cast each frame.
                    if (set[i] == null)
                        continue;
                    Cast(__instance, set[i], i);
                    break;
                }
            }
            catch (Exception ex)
            {
                if (!_failed)
                {
                    _failed = true;
                    Plugin.Log.LogWarning("A Lantern Ring power tripped up. This is only logged once. " + ex);
                }
                // The held power is cleared here without calling its Release.
                _holding = null;
            }
        }

        private static void Drop(Player player)
        {
            // Fields are cleared before Release runs, so a Release that leads back into Drop finds
            // nothing held.
            if (_holding == null) return;
            LanternPower power = _holding;
            _holding = null;
            _holdingSlot = -1;
            if (power.Release != null) power.Release(player);
        }

        /// <summary>
        /// The checks run in order: unlocked, cooldown, then enough charge. A failed power Cast
        /// spends nothing and sets no cooldown. The power may call NoHold during its Cast so it is
        /// not kept as held.
        /// </summary>
        private static void Cast(Player player, LanternPower power, int slot)
        {
            if (!LanternGrowth.Opened(player, slot))
            {
                LanternGrowth.SayLocked(player, power, slot);
                return;
            }
            float until;
            if (Ready.TryGetValue(power.Id, out until) && Time.time < until)
            {
                // Seconds left are rounded up: 2.3 s shows as 3.
                player.Message(MessageHud.MessageType.TopLeft, Loc.T("lantern_ring_construct_wait", new object[] { power.Name,
                               Mathf.CeilToInt(until - Time.time).ToString(CultureInfo.InvariantCulture) }));
                return;
            }
            float cost = power.Cost * CostTimes;
            if (!LanternCharge.Has(player, cost)) { LanternCharge.Flash(); return; }
            _noHold = false;
            // A new lasting power first ends whatever lasting effects are running.
            if (power.Lasting) EndLasting(player);
            bool cast;
            // Heavy is true only for slot 10, and finally resets it even if the cast throws.
            LanternCalm.Heavy = slot == 10;
            try { cast = power.Cast(player); }
            finally { LanternCalm.Heavy = false; }
            if (!cast) return;
            if (power.Lasting) LastingSince = Time.time;
            LanternCharge.Spend(player, cost, false);
            // Cooldown is the power's rest times RestTimes.
            Ready[power.Id] = Time.time + power.Rest * RestTimes;
            LanternTeam.Cast(player, power, slot, cost);
            if (power.Hold != null && !_noHold)
            {
                _holding = power; _holdingSlot = slot;
            }
        }

        private static void CastDive(Player player)
        {
            float until;
            // The dive costs 10 and rests 2 seconds, both scaled like other powers.
            if (Ready.TryGetValue("dive", out until) && Time.time < until) return;
            float cost = 10f * CostTimes;
            if (!LanternCharge.Has(player, cost)) { LanternCharge.Flash(); return; }
            if (!Dive(player)) return;
            LanternCharge.Spend(player, cost, false);
            Ready["dive"] = Time.time + 2f * RestTimes;
        }

        /// <summary>called by a power that does not stay held.</summary>
        internal static void NoHold() { _noHold = true; }

        /// <summary>
        /// Seconds of cooldown left for an id, 0 when none is recorded or it has run out.
        /// </summary>
        internal static float Left(string id)
        {
            float until;
            return Ready.TryGetValue(id, out until) ? Mathf.Max(0f, until - Time.time) : 0f;
        }

        internal static LanternPower[] SetOf(int colour)
        {
            LanternPower[] set;
            return Sets.TryGetValue(colour, out set) ? set : null;
        }

        internal static bool Holding(string id)
        {
            return _holding != null && _holding.Id == id;
        }

        /// <summary>
        /// Only the owner writes. The state word holds flag bits, the colour byte at bits 8 to 15
        /// and whatever registered providers add. It writes when the word changes or the ZDO holds
        /// a different value, so an externally changed ZDO is corrected.
        /// </summary>
        private static void Share(Player player)
        {
            ZNetView view = View(player);
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            int state = 0;
            if (LanternRing.On)
            {
                ItemDrop.ItemData ring = LanternRing.WornRing(player);
                if (ring != null)
                {
                    state |= WornBit;
                    state |= (LanternRing.ColourOf(ring) & 255) << 8;
                }
                if (LanternRing.Flying) state |= FlyingBit;
                if (LanternRing.Rising) state |= RisingBit;
                if (LanternRing.Boosting) state |= BoostBit;
                for (int i = 0; i < Bits.Count; i++)
                    state |= Bits[i](player);
            }
            ZDO zdo = view.GetZDO();
            if (state != _lastState || zdo.GetInt(StateHash, 0) != state)
            {
                _lastState = state;
                zdo.Set(StateHash, state);
            }
        }

        /// <summary>
        /// Builds a hit from a source point, scaled by DamageTimes, growth power and the oath's
        /// might. Direction is horizontal from source to target, falling back to the player's
        /// forward within 0.1 m. Defaults are blockable, dodgeable, ranged and with no skill gain;
        /// callers such as Landed change fields afterward.
        /// </summary>
        internal static HitData Blow(Player player, Character who, Vector3 from, HitData.DamageTypes damage, float push)
        {
            Vector3 way = who.transform.position - from;
            way.y = 0f;
            HitData hit = new HitData();
            hit.m_damage = damage;
            hit.m_damage.Modify(DamageTimes * LanternGrowth.Power(player) * RingOath.Might(player));
            hit.m_pushForce = push;
            hit.m_blockable = true;
            hit.m_dodgeable = true;
            hit.m_ranged = true;
            hit.m_skill = Skills.SkillType.None;
            hit.m_skillRaiseAmount = 0f;
            hit.m_hitType = HitData.HitType.PlayerHit;
            hit.m_point = who.GetCenterPoint();
            hit.m_dir = way.sqrMagnitude < 0.01f ? player.transform.forward : way.normalized;
            hit.SetAttacker(player);
            return hit;
        }
    }
}
