/*
 * Handles a legendary weapon's five need-fetter powers for the local player. A Player.SetControls
 * prefix takes over the secondary button: a tap queues a throw or a mend, and a long hold fires
 * Dulled Edges. A queued request goes out on the trigger of the secondary attack recorded by
 * Begun, or from Tick's timeout if that swing never comes. Bound, seal and weak-point marks are
 * sent by routed RPC and kept as expiry times keyed by network id, which the StartAttack and
 * Damage patches read. All of this static state is shared across the patches and reset in Woke;
 * Listen has to register the RPC handlers at game start for marks to be heard.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Harmony finds every patch method below through this class-level attribute together with each
    /// method's own attributes.
    /// </summary>
    [HarmonyPatch]
    internal static class Naudfjotrar
    {
        internal const string BindTail = "_Bind";
        /// <summary>
        /// These are the routed RPC names: Listen registers handlers under them and Tether and Send
        /// invoke them, so the strings have to match on every peer.
        /// </summary>
        internal const string ChainCall = "MP_Naudfjotrar_Chain";
        internal const string MarkCall = "MP_Naudfjotrar_Mark";

        /// <summary>
        /// These are the mark kinds carried by the mark RPC, and Heard ignores any other value. The
        /// chain RPC's kind uses its own numbers, and there Drawn treats 4 specially.
        /// </summary>
        internal const int Bound = 1;
        internal const int Seal = 2;
        internal const int WeakPoint = 3;

        /// <summary>
        /// These are the values held in _asked, where zero means nothing is queued.
        /// </summary>
        private const int Throw = 1;
        private const int Mend = 2;

        /// <summary>
        /// These resolve private game fields, and the patches check each one for null before
        /// calling it.
        /// </summary>
        private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackOwner =
            SafeAccess.FieldRef<Attack, Humanoid>("m_character");
        private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackWeapon =
            SafeAccess.FieldRef<Attack, ItemDrop.ItemData>("m_weapon");
        private static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack =
            SafeAccess.FieldRef<Humanoid, Attack>("m_currentAttack");
        // Character has no public handle to its network view, but the pin has to
        // be added by the body's owner, so the view is read here.
        private static readonly AccessTools.FieldRef<Character, ZNetView> ViewOf =
            SafeAccess.FieldRef<Character, ZNetView>("m_nview");
        /// <summary>
        /// Each store maps a body's network id to the Time.time at which its mark ends. Live treats
        /// the mark as active until then, and Tidy drops expired entries.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> Tied = new Dictionary<ZDOID, float>();
        private static readonly Dictionary<ZDOID, float> Seals = new Dictionary<ZDOID, float>();
        private static readonly Dictionary<ZDOID, float> Weaks = new Dictionary<ZDOID, float>();
        /// <summary>
        /// Copies of the pin status effect are cached by rounded length, so holds of 2.04 and 1.96
        /// both key to 2.0 and share one instance.
        /// </summary>
        private static readonly Dictionary<float, StatusEffect> Pins = new Dictionary<float, StatusEffect>();

        // The damage kinds a body is checked for weakness against, with their words.
        private static readonly HitData.DamageType[] Kinds = new HitData.DamageType[]
        {
            HitData.DamageType.Blunt, HitData.DamageType.Slash, HitData.DamageType.Pierce,
            HitData.DamageType.Fire, HitData.DamageType.Frost, HitData.DamageType.Lightning,
            HitData.DamageType.Poison, HitData.DamageType.Spirit
        };
        /// <summary>
        /// This array runs parallel to Kinds, since Weaknesses uses one index for both, so the two
        /// must keep the same order and length.
        /// </summary>
        private static readonly string[] KindWords = new string[]
        {
            "$inventory_blunt", "$inventory_slash", "$inventory_pierce", "$inventory_fire",
            "$inventory_frost", "$inventory_lightning", "$inventory_poison", "$inventory_spirit"
        };

        /// <summary>
        /// _secondary is the secondary attack the local player last started with a fetter
        /// legendary, and Trigger and Landed compare against it by reference.
        /// </summary>
        private static Attack _secondary;
        /// <summary>
        /// _armed is the cheap clone that Arm installed; Tapped uses it to tell whether the
        /// weapon's secondary can carry a queued fetter.
        /// </summary>
        private static Attack _armed;
        /// <summary>
        /// _lastLanded is the last attack that reported a hit to Volva's weight, which keeps a
        /// single swing from reporting twice.
        /// </summary>
        private static Attack _lastLanded;
        /// <summary>
        /// _pressed holds the seconds the secondary button has been held during the current press.
        /// </summary>
        private static float _pressed;
        /// <summary>
        /// _pending is true from the first pressed frame until a hold fires Dulled Edges or the
        /// release is judged as a tap.
        /// </summary>
        private static bool _pending;
        private static int _asked;              // the throw or the mend that is waiting
        private static Character _askedFor;     // who the waiting mend is for
        /// <summary>
        /// _askedAt is the Time.time at which a fetter was queued behind the lash. Zero means there
        /// is no timed wait, which both Watch and Trigger test.
        /// </summary>
        private static float _askedAt;
        /// <summary>
        /// _keyHeld is the charge time built toward Forseti's judgment; it resets whenever the gate
        /// or the release ends the hold.
        /// </summary>
        private static float _keyHeld;
        /// <summary>
        /// _saidReady is set once the halfway line has been spoken for the current hold, so the
        /// line is said only once.
        /// </summary>
        private static bool _saidReady;

        // The need-fetters' own strikes are marked while they run, so the landing
        // patch below skips them.
        private static int _quiet;

        /// <summary>
        /// These tunables are read below. PinName is hashed to find the status effect in ObjectDB,
        /// and Dull and Crit are clamped where they are used, to 0–0.8 and 0–3.
        /// </summary>
        internal static string PinName = "Immobilized";
        internal static int AnchorCount = 6;
        internal static float Dull = 0.35f;
        internal static float Crit = 1f;
        internal static string GiveLook = "fx_frozenking_chain_ground_impact_1";
        internal static string GiveSound = "sfx_backstab";

        /// <summary>
        /// This is the Time.time of the last Tidy pass.
        /// </summary>
        private static float _prunedAt;

        // The lash is its own damage: mostly blunt, with a fifth of it spirit.
        internal static HitData.DamageTypes Lash(float amount)
        {
            // Each part is rounded on its own, so 10 gives blunt 8 and spirit 2, while 7 gives
            // blunt 6 (from 5.6) and spirit 1 (from 1.4).
            return new HitData.DamageTypes
            {
                m_blunt = Mathf.Round(amount * 0.8f),
                m_spirit = Mathf.Round(amount * 0.2f)
            };
        }

        // The hand's throw is the secondary attack itself, weakened: it is the attack
        // that is drawn, so it is the one that has to be swapped out.
        internal static void Arm(ItemDrop.ItemData.SharedData shared)
        {
            // It is cleared first so that a weapon without a usable secondary leaves no old clone
            // for Tapped to match.
            _armed = null;
            if (shared == null || shared.m_secondaryAttack == null ||
                string.IsNullOrEmpty(shared.m_secondaryAttack.m_attackAnimation))
            {
                return;
            }
            // Clone gives a separate Attack, so the field edits below touch only the new object,
            // which then replaces the shared secondary.
            Attack a = shared.m_secondaryAttack.Clone();
            a.m_attackStamina = 0f;
            a.m_attackEitr = 0f;
            a.m_attackHealth = 0f;
            a.m_attackHealthPercentage = 0f;
            // It costs nothing and carries only part of the weapon's damage.
            a.m_damageMultiplier = 0.35f;
            // With no spawn and no projectile the swing fires nothing of its own, and the fetter
            // goes out through Perform instead.
            a.m_spawnOnTrigger = null;
            a.m_attackProjectile = null;
            // Tapped matches this by reference, so once another Arm call or a different shared
            // data replaces the secondary, the fetter is performed at once.
            shared.m_secondaryAttack = a;
            _armed = a;
        }

        // A strike of the need-fetters' own, marked so the landing patch ignores it.
        internal static void Quietly(Player player, ItemDrop.ItemData item, Character who,
            HitData.DamageTypes bite, float push, float stagger, Vector3 away = default(Vector3))
        {
            // This is a counter rather than a flag, so nested strikes stay quiet until the
            // outermost one ends, and finally restores it even if Strike throws.
            _quiet++;
            try
            {
                JarlPowers.Strike(player, item, who, bite, push, stagger, away);
            }
            finally
            {
                _quiet--;
            }
        }

        // Route the chain event through ZRoutedRpc to everyone; the local Drawn call
        // is the fallback when there is no routing.
        internal static void Tether(Player from, Character to, int kind, float life)
        {
            if (from == null || to == null)
            {
                return;
            }
            ZDOID fromId = from.GetZDOID();
            ZDOID toId = to.GetZDOID();
            // A body without a network id cannot be found by the receivers, so in that case the
            // chain is drawn only here.
            if (ZRoutedRpc.instance != null && !fromId.IsNone() && !toId.IsNone())
            {
                try
                {
                    // When the send succeeds nothing is drawn directly; the sender's own copy
                    // arrives back through HeardChain.
                    ZRoutedRpc.instance.InvokeRoutedRPC(0L, ChainCall,
                        fromId, toId, kind, life);
                }
                catch (Exception ex)
                {
                    LegendKit.Warn("the chain was not seen by everyone", ex);
                    Drawn(from, to, kind, life);
                }
            }
            else
            {
                Drawn(from, to, kind, life);
            }
        }

        // A chain drawn on another screen, between the two bodies. Cosmetic only.
        private static void HeardChain(long sender, ZDOID from, ZDOID to, int kind, float life)
        {
            // Nothing is drawn when LegendFx.Blind is set or when either body is not loaded on
            // this peer.
            if (ZNetScene.instance == null || from.IsNone() || to.IsNone() || LegendFx.Blind)
            {
                return;
            }
            GameObject fromObj = ZNetScene.instance.FindInstance(from);
            GameObject toObj = ZNetScene.instance.FindInstance(to);
            Character fromChar = fromObj != null ? fromObj.GetComponent<Character>() : null;
            Character toChar = toObj != null ? toObj.GetComponent<Character>() : null;
            if (fromChar == null || toChar == null)
            {
                return;
            }
            Drawn(fromChar, toChar, kind, life);
        }

        private static void Drawn(Character from, Character to, int kind, float life)
        {
            try
            {
                // Life is clamped to 0.2–30 seconds, so a 0 or a 100 from the wire draws for 0.2
                // or 30.
                NaudLooks.Draw(from, to, to.GetCenterPoint(), kind,
                    Mathf.Clamp(life, 0.2f, 30f));
                // Kind 4 also plants anchors, passing Min(4, AnchorCount) and AnchorCount to
                // LegendFx.Many; with the default of 6 that is Many(4, 6).
                if (kind == 4)
                {
                    NaudLooks.Anchors(to,
                        LegendFx.Many(Mathf.Min(4, AnchorCount), AnchorCount),
                        Mathf.Clamp(life, 0.2f, 30f));
                }
            }
            catch (Exception ex)
            {
                LegendKit.Warn("the chain would not be drawn", ex);
            }
        }

        // A fetter has to bite on every screen. The mark is sent as a routed RPC to
        // everyone, including the sender, so owners and guests share the same state.
        internal static void Send(Character who, int kind, float life)
        {
            if (who == null)
            {
                return;
            }
            // A body with no network id cannot be named in the RPC, so it is not marked at all,
            // not even locally.
            ZDOID id = who.GetZDOID();
            if (id.IsNone())
            {
                return;
            }
            if (ZRoutedRpc.instance != null)
            {
                try
                {
                    ZRoutedRpc.instance.InvokeRoutedRPC(0L, MarkCall, id, kind, life);
                }
                catch (Exception ex)
                {
                    LegendKit.Warn("the fetter did not reach everyone", ex);
                    // Heard does not read its sender argument, so the local call passes 0L.
                    Heard(0L, id, kind, life);
                }
            }
            else
            {
                Heard(0L, id, kind, life); // local single-player or pre-listen path.
            }
        }

        private static void Heard(long sender, ZDOID id, int kind, float life)
        {
            if (id.IsNone())
            {
                return;
            }
            // This picks the store by kind, and an unknown kind returns before any state changes.
            Dictionary<ZDOID, float> marks = kind == WeakPoint ? Weaks :
                kind == Seal ? Seals : kind == Bound ? Tied : null;
            if (marks == null)
            {
                return;
            }
            // A life of zero or less is the removal message, which Weigh sends to spend a weak
            // point on every peer.
            if (life <= 0f)
            {
                marks.Remove(id);
                return;
            }
            // For example, at Time.time 100 a life of 50 stores 130 because life is capped at 30,
            // and a life of 0.05 stores 100.1.
            marks[id] = Time.time + Mathf.Clamp(life, 0.1f, 30f);
            GameObject obj = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            Character body = obj != null ? obj.GetComponent<Character>() : null;
            // The mark is kept even when the body is not loaded here, so Sealed and Weak still
            // answer for it; only the pin and the visuals need the body.
            if (body == null)
            {
                return;
            }
            try
            {
                // Binding is applied whatever LegendFx.Blind says; only the Seal and WeakPoint
                // visuals are skipped under it.
                if (kind == Bound)
                {
                    Pinned(body, life);
                }
                else if (!LegendFx.Blind)
                {
                    if (kind == Seal)
                    {
                        NaudSealRing.Close(body, id, life, NaudLooks.SealTone);
                    }
                    else
                    {
                        NaudPlumb.Hang(body, id, life, NaudLooks.WeakTone);
                    }
                }
            }
            catch (Exception ex)
            {
                LegendKit.Warn("the fetter would not show", ex);
            }
        }

        // The catch, as a status effect that is removed when it runs out.
        private static void Pinned(Character who, float hold)
        {
            // A dead body, a non-positive hold, a missing ObjectDB or SEMan, or an empty PinName
            // all end without a pin.
            if (who == null || who.IsDead() || hold <= 0f || ObjectDB.instance == null ||
                who.GetSEMan() == null || string.IsNullOrEmpty(PinName))
            {
                return;
            }
            // Only the body's owner adds the pin, so it is added once.
            ZNetView view = ViewOf != null ? ViewOf(who) : null;
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return;
            }
            // The hold is clamped and then rounded to tenths, so 3.26 gives 3.3 and 45 gives 30;
            // the result is both the cache key and the TTL.
            float length = Mathf.Round(Mathf.Clamp(hold, 0.1f, 30f) * 10f) / 10f;
            StatusEffect instance;
            if (!Pins.TryGetValue(length, out instance) || instance == null)
            {
                StatusEffect data = ObjectDB.instance.GetStatusEffect(
                    StringExtensionMethods.GetStableHashCode(PinName));
                if (data == null)
                {
                    return;
                }
                // One instance per length, so the pin is never rewritten under a
                // catch that is still running.
                instance = UnityEngine.Object.Instantiate(data);
                // This keeps the asset's name on the copy, since Unity's Instantiate would
                // otherwise append a clone suffix.
                instance.name = data.name;
                instance.m_ttl = length;
                Pins[length] = instance;
            }
            who.GetSEMan().AddStatusEffect(instance, true, 0, 0f);
        }

        private static bool Live(Dictionary<ZDOID, float> marks, ZDOID id)
        {
            float until;
            // The empty-store check is a quick exit. A mark is still live at exactly its stored
            // time because the comparison is <=.
            return marks.Count > 0 && marks.TryGetValue(id, out until) && Time.time <= until;
        }

        internal static bool Sealed(ZDOID id) { return Live(Seals, id); }
        internal static bool Weak(ZDOID id) { return Live(Weaks, id); }

        private static void Tidy(Dictionary<ZDOID, float> marks)
        {
            if (marks.Count == 0)
            {
                return;
            }
            // Expired keys are gathered first because removing from a Dictionary while enumerating
            // it throws, and the list is created only when something has expired.
            List<ZDOID> stale = null;
            foreach (KeyValuePair<ZDOID, float> pair in marks)
            {
                if (Time.time > pair.Value)
                {
                    (stale == null ? stale = new List<ZDOID>() : stale).Add(pair.Key);
                }
            }
            if (stale != null)
            {
                foreach (ZDOID id in stale)
                {
                    marks.Remove(id);
                }
            }
        }

        // The kinds a body is weak to, by the modifiers it declares: a weakness is an
        // innate fact about the creature (a dragon to fire, a pack to slash), so it is
        // read from the body as it stands rather than remembered by a list somewhere.
        internal static string Weaknesses(Character who)
        {
            if (who == null)
            {
                return "";
            }
            HitData.DamageModifiers mods = who.GetDamageModifiers(null);
            List<string> found = new List<string>(4);
            for (int i = 0; i < Kinds.Length; i++)
            {
                HitData.DamageModifier m = mods.GetModifier(Kinds[i]);
                // Only Weak and VeryWeak count, so resistances and immunities are left out. A body
                // weak to fire and frost yields two words joined by a comma, and a body with no
                // weakness yields an empty string.
                if (m == HitData.DamageModifier.Weak || m == HitData.DamageModifier.VeryWeak)
                {
                    // Without a Localization instance the raw $ token is returned unchanged.
                    found.Add(Localization.instance != null
                        ? Localization.instance.Localize(KindWords[i]) : KindWords[i]);
                }
            }
            return string.Join(", ", found.ToArray());
        }

        /// <summary>
        /// This returns null when the legendary does not carry the power under that key, and
        /// callers use that null as the test for having the power.
        /// </summary>
        private static T Power<T>(Legend legend, string name) where T : class
        {
            return LegendLibrary.StateOf<T>(legend, name);
        }

        // Whether the local player holds a legendary that carries any of the five
        // need-fetters. The fetters themselves judge their own part.
        private static bool Mine(Humanoid who, out ItemDrop.ItemData held, out Legend legend)
        {
            // The outputs are cleared first so that every false return leaves them null.
            held = null;
            legend = null;
            // Only the local player passes, so remote players' attacks never reach the fetter
            // logic here.
            if (who == null || who != Player.m_localPlayer)
            {
                return false;
            }
            held = who.GetCurrentWeapon();
            legend = held != null ? SupporterLegendaries.Of(held) : null;
            if (legend == null)
            {
                return false;
            }
            return Power<Herfjoturr>(legend, HerfjoturrClass.Key) != null
                || Power<EirsChain>(legend, EirsChainClass.Key) != null
                || Power<DulledEdges>(legend, "dulled_edges") != null
                || Power<VolvasWeight>(legend, "volvas_weight") != null
                || Power<ForsetisJudgment>(legend, "forsetis_judgment") != null;
        }

        // Prunes expired marks, then watches the waiting fetter and the held charge.
        internal static void Tick()
        {
            // Pruning runs at most once every five seconds. Expired marks already read as dead
            // through Live, so this pass only keeps the stores from growing.
            if (Time.time - _prunedAt > 5f)
            {
                _prunedAt = Time.time;
                Tidy(Tied);
                Tidy(Seals);
                Tidy(Weaks);
            }
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            ItemDrop.ItemData held; Legend legend;
            // Holding something else clears the judgment charge and the timed wait, so none of it
            // carries over to the next fetter weapon.
            if (!Mine(player, out held, out legend))
            {
                _keyHeld = 0f;
                _saidReady = false;
                _askedAt = 0f;
                return;
            }
            try
            {
                // Watch runs before Charge each frame, and an exception from either is logged so
                // the frame can move on.
                Watch(player, held, legend);
                Charge(player, held, legend);
            }
            catch (Exception ex)
            {
                LegendKit.Warn("the need-fetters lost their hold", ex);
            }
        }

        // The waiting mend or throw is meant to go out with the lash's trigger. If the
        // lash never swung, after a short wait the fetter is done regardless, so the
        // chain cannot sit waiting for the next swing.
        private static void Watch(Player player, ItemDrop.ItemData held, Legend legend)
        {
            // With no timed wait this returns at once; otherwise it waits 0.9 s, so a fetter
            // queued at 10.0 may go out at 10.9.
            if (_askedAt <= 0f || Time.time - _askedAt < 0.9f)
            {
                return;
            }
            // A swing still under way may yet reach its trigger, so the timeout holds off until
            // the swing ends.
            if (player.InAttack())
            {
                return;
            }
            Plugin.Detail("Supporter legendaries: the need-fetters' lash never swung, so the chain goes out on its own.");
            Perform(player, held, legend);
        }

        // Whatever was waiting, whether the lash brought it or the hand did, so a wait
        // cannot wait a second time.
        private static void Perform(Player player, ItemDrop.ItemData held, Legend legend)
        {
            // The request is copied and cleared before acting, so even if Link or Throw throws,
            // nothing is left queued to fire again.
            int asked = _asked;
            Character friend = _askedFor;
            _asked = 0;
            _askedFor = null;
            _askedAt = 0f;
            // An _asked of zero matches neither branch and does nothing.
            if (asked == Mend)
            {
                EirsChain mend = Power<EirsChain>(legend, EirsChainClass.Key);
                if (mend != null)
                {
                    mend.Link(player, held, legend, friend);
                }
            }
            else if (asked == Throw)
            {
                Herfjoturr bind = Power<Herfjoturr>(legend, HerfjoturrClass.Key);
                if (bind != null)
                {
                    bind.Throw(player, held, legend);
                }
            }
        }

        // Judgment is a held discharge: the hold is real from the first moment, the
        // spoken line marks the second half, the hum carries it, and release either
        // spends the charge or only reports without spending.
        private static void Charge(Player player, ItemDrop.ItemData held, Legend legend)
        {
            ForsetisJudgment judgment = Power<ForsetisJudgment>(legend, "forsetis_judgment");
            if (judgment == null)
            {
                _keyHeld = 0f;
                return;
            }
            // The hold only counts while the player is free to act; the gate also receives
            // judgment.Ready.
            bool ready = !player.IsDead() && !player.InAttack()
                && !player.IsSwimming() && !player.IsTeleporting()
                && !player.IsStaggering() && !LegendKit.Busy(player);
            // LegendHold.Gate decides whether the key counts as held this frame, and any false
            // answer resets both the charge and the halfway line.
            if (!LegendHold.Gate(player, "Naudfjotrar", ready, judgment.Ready, null))
            {
                _keyHeld = 0f;
                _saidReady = false;
                return;
            }
            // The charge grows with frame time, and a Hold below 0.2 is treated as 0.2. With a
            // Hold of 2, the line is spoken at 1 s and the judgment is loosed at 2 s.
            _keyHeld += Time.deltaTime;
            judgment.Hum(player, _keyHeld);
            float hold = Mathf.Max(0.2f, judgment.Hold);
            if (!_saidReady && _keyHeld >= hold * 0.5f)
            {
                _saidReady = true;
                LegendKit.Say(player, "legend_naudfjotrar_judge_rising");
            }
            if (_keyHeld < hold)
            {
                return;
            }
            // The charge is reset before Loose so the next hold starts from zero whatever Loose
            // returns.
            _keyHeld = 0f;
            _saidReady = false;
            bool loosed = judgment.Loose(player, held, legend);
            LegendHold.Loosed("Naudfjotrar", loosed);
            // The shared charge is spent only when the judgment actually went out.
            if (loosed)
            {
                LegendCharge.Spend();
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Game), "Start")]
        private static void Listen()
        {
            // Without routing there is nothing to register, and Send and Tether then take their
            // local paths.
            if (ZRoutedRpc.instance == null)
            {
                return;
            }
            try
            {
                // The type parameters must match the arguments sent: (ZDOID, int, float) by Send
                // and (ZDOID, ZDOID, int, float) by Tether.
                ZRoutedRpc.instance.Register<ZDOID, int, float>(MarkCall, Heard);
                ZRoutedRpc.instance.Register<ZDOID, ZDOID, int, float>(ChainCall, HeardChain);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Supporter legendaries: the need-fetters could not listen for their chains: " + ex.Message);
            }
        }

        // The secondary button is taken over: a tap asks for the throw or the mend,
        // and a hold runs on into Dulled Edges.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "SetControls")]
        private static void Reading(Player __instance, ref bool secondaryAttack,
            ref bool secondaryAttackHold)
        {
            ItemDrop.ItemData held; Legend legend;
            // This runs before the game acts on the controls. Both secondary flags are consumed
            // below, so the base secondary attack happens only when Tapped sets the flag again.
            if (__instance == null || __instance != Player.m_localPlayer || !Mine(__instance, out held, out legend))
            {
                return;
            }
            Herfjoturr bind = Power<Herfjoturr>(legend, HerfjoturrClass.Key);
            EirsChain mend = Power<EirsChain>(legend, EirsChainClass.Key);
            DulledEdges edges = Power<DulledEdges>(legend, "dulled_edges");
            if (bind == null && mend == null && edges == null)
            {
                return;
            }
            bool pressed = secondaryAttack || secondaryAttackHold;
            secondaryAttack = false;
            secondaryAttackHold = false;
            // While the player cannot act, a press is dropped entirely rather than saved for
            // later.
            if (__instance.IsDead() || __instance.InAttack() || __instance.InDodge() ||
                __instance.IsStaggering() || __instance.IsAttached() || __instance.IsSwimming() ||
                __instance.IsTeleporting() || LegendKit.Busy(__instance))
            {
                _pressed = 0f;
                _pending = false;
                return;
            }
            try
            {
                if (pressed)
                {
                    // A press becomes pending only from zero held time, so a press that has
                    // already fired Dulled Edges does not become pending again until the button is
                    // released.
                    if (!_pending && _pressed <= 0f)
                    {
                        _pending = true;
                    }
                    _pressed += Time.deltaTime;
                    // With a Hold of 0.5 at 60 frames a second, the burst fires on about the
                    // thirtieth held frame, and the release that follows is not a tap.
                    if (_pending && edges != null && _pressed >= edges.Hold)
                    {
                        _pending = false;
                        edges.Burst(__instance, held, legend);
                    }
                    return;
                }
                // A release after a short press is judged here, and Tapped may set secondaryAttack
                // back to true in this same frame so the game starts the armed lash.
                if (_pending)
                {
                    _pending = false;
                    Tapped(__instance, held, legend, bind, mend, ref secondaryAttack);
                }
                // The held time is reset on every unpressed frame.
                _pressed = 0f;
            }
            catch (Exception ex)
            {
                _pending = false;
                _pressed = 0f;
                LegendKit.Warn("the need-fetters would not answer the hand", ex);
            }
        }

        // Which of the two this tap is: the mend if a friend is found, the throw
        // otherwise. A fetter that is resting says so before it is attempted.
        private static void Tapped(Player player, ItemDrop.ItemData held, Legend legend,
            Herfjoturr bind, EirsChain mend, ref bool secondaryAttack)
        {
            // The friend search comes first, so finding a friend always means a mend attempt, even
            // when a throw would be ready.
            Character friend = mend != null ? mend.Friend(player, held) : null;
            int asked;
            if (friend != null)
            {
                // A resting fetter speaks its wait rounded up, so 2.1 s reads as 3, and nothing is
                // queued.
                if (!mend.Ready)
                {
                    LegendKit.Say(player, "legend_naudfjotrar_mend_rest", Mathf.CeilToInt(mend.Wait));
                    return;
                }
                asked = Mend;
            }
            else
            {
                if (bind == null)
                {
                    return;
                }
                if (!bind.Ready)
                {
                    LegendKit.Say(player, "legend_naudfjotrar_bind_rest", Mathf.CeilToInt(bind.Wait));
                    return;
                }
                asked = Throw;
            }
            _asked = asked;
            _askedFor = friend;
            // Only the armed clone can carry the request to its trigger; if the weapon's secondary
            // is something else or missing, the fetter goes out at once.
            if (_armed != null && held.m_shared.m_secondaryAttack == _armed && held.HaveSecondaryAttack())
            {
                // This sets the flag this prefix cleared, so the game starts the secondary swing
                // this frame, while _askedAt starts Watch's timeout.
                secondaryAttack = true;
                _askedAt = Time.time;
                return;
            }
            Perform(player, held, legend);
        }

        // The lash that is drawn is recorded, so its trigger can be recognised.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), "StartAttack", new Type[] { typeof(Character), typeof(bool) })]
        private static void Begun(Humanoid __instance, bool secondaryAttack, bool __result)
        {
            ItemDrop.ItemData held; Legend legend;
            // Only a successful secondary start by a local fetter legendary is recorded, and
            // CurrentAttack then holds the attack just begun.
            if (!__result || CurrentAttack == null || !secondaryAttack ||
                !Mine(__instance, out held, out legend))
            {
                return;
            }
            _secondary = CurrentAttack(__instance);
        }

        // A sealed creature cannot begin an attack with its special weapon.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), "StartAttack", new Type[] { typeof(Character), typeof(bool) })]
        private static bool Muzzled(Humanoid __instance, ref bool __result)
        {
            // Players are never muzzled, and an empty seal store exits before any lookup.
            if (Seals.Count == 0 || __instance == null || __instance.IsPlayer())
            {
                return true;
            }
            try
            {
                ZDOID id = __instance.GetZDOID();
                if (id.IsNone() || !Live(Seals, id))
                {
                    return true;
                }
                ItemDrop.ItemData now = __instance.GetCurrentWeapon();
                if (now == null || !Special(__instance, now))
                {
                    return true;
                }
                // Returning false skips the original StartAttack and leaves __result false, so the
                // caller sees a failed start.
                __result = false;
                return false;
            }
            catch (Exception ex)
            {
                LegendKit.Warn("the seal slipped", ex);
                return true;
            }
        }

        // With more than one weapon in the kit, any weapon with a longer attack
        // interval than the quickest one counts as special.
        private static bool Special(Humanoid who, ItemDrop.ItemData now)
        {
            // For example, a kit with attack intervals of 2 and 6 treats the weapon at 6 as
            // special, while a single weapon, or two with the same interval, is never special.
            Inventory bag = who.GetInventory();
            if (bag == null)
            {
                return false;
            }
            float first = float.MaxValue;
            int found = 0;
            foreach (ItemDrop.ItemData it in bag.GetAllItems())
            {
                if (it == null || it.m_shared == null || !it.IsWeapon())
                {
                    continue;
                }
                found++;
                first = Mathf.Min(first, it.m_shared.m_aiAttackInterval);
            }
            // The 0.01 margin keeps intervals that differ only slightly from counting as longer.
            return found > 1 && now.m_shared.m_aiAttackInterval > first + 0.01f;
        }

        // The recorded lash's trigger sends out the waiting fetter.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
        private static void Trigger(Attack __instance)
        {
            // Only the recorded secondary attack is considered, and other swings' triggers pass
            // through untouched.
            if (__instance == null || AttackOwner == null || AttackWeapon == null || __instance != _secondary)
            {
                return;
            }
            Humanoid who = AttackOwner(__instance);
            ItemDrop.ItemData held; Legend legend;
            // The attack has to belong to the local player and still use the held weapon, so
            // switching weapons mid-swing sends nothing.
            if (who == null || who != Player.m_localPlayer || !Mine(who, out held, out legend) ||
                AttackWeapon(__instance) != held)
            {
                return;
            }
            // When there is no timed wait, either nothing was queued for this swing or Watch has
            // already sent it.
            if (_askedAt <= 0f)
            {
                return;
            }
            try
            {
                Perform(who as Player, held, legend);
            }
            catch (Exception ex)
            {
                LegendKit.Warn("the chain would not leave the hand", ex);
            }
        }

        // A sealed attacker's blows are dulled, and a weak-pointed body takes extra
        // damage from the local player's strike, which spends the mark.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "Damage")]
        private static void Weigh(Character __instance, HitData hit)
        {
            if (__instance == null || hit == null)
            {
                return;
            }
            try
            {
                // Seal dulling applies to any victim, players included. With a Dull of 0.35 the
                // hit is scaled by 0.65, and a Dull above 0.8 acts as 0.8.
                if (Seals.Count > 0 && !__instance.IsDead())
                {
                    Character attacker = hit.GetAttacker();
                    if (attacker != null && !attacker.IsPlayer() && Live(Seals, attacker.GetZDOID()))
                    {
                        hit.ApplyModifier(1f - Mathf.Clamp(Dull, 0f, 0.8f));
                    }
                }
                // The weak-point part needs a living non-player victim hit by the local player, so
                // each peer boosts only its own player's strikes.
                if (Weaks.Count == 0 || __instance.IsPlayer() || __instance.IsDead())
                {
                    return;
                }
                Player player = Player.m_localPlayer;
                if (player == null || !GameAccess.ByLocal(hit, player))
                {
                    return;
                }
                ZDOID id = __instance.GetZDOID();
                if (id.IsNone() || !Live(Weaks, id))
                {
                    return;
                }
                // A Crit of 1 doubles the hit, and the factor ranges from 1 to 4.
                hit.ApplyModifier(1f + Mathf.Clamp(Crit, 0f, 3f));
                // The mark is spent on the strike that finds it.
                Weaks.Remove(id);
                // The local entry is already gone, and the zero-life mark tells every other peer
                // to drop it too.
                Send(__instance, WeakPoint, 0f);
                Vector3 at = __instance.GetCenterPoint();
                NaudLooks.Show(GiveLook, at, 0.9f, NaudLooks.WeakTone);
                NaudLooks.Show(GiveSound, at, 1f, NaudLooks.WeakTone);
                LegendKit.Say(player, "legend_naudfjotrar_crit");
            }
            catch (Exception ex)
            {
                LegendKit.Warn("the plumb lost the seam", ex);
            }
        }

        // A melee strike of the local player's own lands: Volva's weight hears of it,
        // once per attack, and never for the lash or the fetters' own strikes.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "Damage")]
        private static void Landed(Character __instance, HitData hit)
        {
            // Strikes made through Quietly are skipped, and ranged hits and player victims never
            // count.
            if (_quiet > 0 || __instance == null || hit == null || hit.m_ranged || __instance.IsPlayer())
            {
                return;
            }
            Player player = Player.m_localPlayer;
            if (player == null || !GameAccess.ByLocal(hit, player))
            {
                return;
            }
            ItemDrop.ItemData held; Legend legend;
            if (!Mine(player, out held, out legend))
            {
                return;
            }
            try
            {
                Attack now = CurrentAttack != null ? CurrentAttack(player) : null;
                // This skips when no attack is running, when the attack is the recorded lash, or
                // when it has already reported a hit, so a sweep that hits three bodies reports
                // only the first.
                if (now == null || now == _secondary || now == _lastLanded)
                {
                    return;
                }
                _lastLanded = now;
                VolvasWeight weight = Power<VolvasWeight>(legend, "volvas_weight");
                if (weight != null)
                {
                    weight.Landed(player, held, __instance);
                }
            }
            catch (Exception ex)
            {
                LegendKit.Warn("the plumb would not swing", ex);
            }
        }

        // Whatever a death left in the air is cleared, so the next body starts fresh,
        // and every legendary's Volva's weight forgets what it held.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static void Woke()
        {
            // All input, request and charge state is reset, together with every mark, so nothing
            // queued or marked before the spawn carries over.
            _secondary = null;
            _lastLanded = null;
            _pressed = 0f;
            _pending = false;
            _asked = 0;
            _askedFor = null;
            _askedAt = 0f;
            _keyHeld = 0f;
            _saidReady = false;
            Tied.Clear();
            Seals.Clear();
            Weaks.Clear();
            // Volva's weight is forgotten on every legendary in SupporterLegendaries.All, not only
            // on the one being held.
            foreach (Legend legend in SupporterLegendaries.All)
            {
                VolvasWeight weight = Power<VolvasWeight>(legend, "volvas_weight");
                if (weight != null)
                {
                    weight.Forget();
                }
            }
        }
    }

    // Each special is one class, sharing the clamping and the judgement of a slot,
    // so a number has one reader whatever the arm is read from.
    internal abstract class NeedFetterClass : LegendPowerClass
    {
        // A power that makes a network prefab of its own refuses to run in a slot,
        // visibly.
        protected static bool Shipped(Legend legend, string name, List<string> problems)
        {
            // A slot of zero or below passes; a positive slot adds a message naming the legend and
            // the power, then refuses.
            if (legend.Slot <= 0)
            {
                return true;
            }
            problems.Add("legend " + legend.Id + " " + name +
                " makes a new network prefab, so it works only on a shipped legendary, not in a slot");
            return false;
        }

        protected static float Num(Dictionary<string, object> p, string key, float now,
            float low, float high)
        {
            // The current value is passed to LegendDefinitions.Num and the result is then clamped,
            // so a stored share of 5 ends at 3.
            return Mathf.Clamp(LegendDefinitions.Num(p, key, now), low, high);
        }

        protected static int Int(Dictionary<string, object> p, string key, int now,
            int low, int high)
        {
            return Mathf.Clamp(LegendDefinitions.Int(p, key, now), low, high);
        }

        protected static string Str(Dictionary<string, object> p, string key, string now)
        {
            // Strings are passed through without any clamping.
            return LegendDefinitions.Str(p, key, now);
        }
    }

    /// <summary>
    /// This builds a Herfjoturr from a definition. In a slot, Shipped records a problem and Attach
    /// returns null; otherwise each number keeps its default unless given and is clamped, so a
    /// range of 100 becomes 60.
    /// </summary>
    internal sealed class HerfjoturrClass : NeedFetterClass
    {
        internal const string Key = "herfjoturr";

        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            if (!Shipped(legend, Key, problems))
            {
                return null;
            }
            Herfjoturr owner = new Herfjoturr();
            owner.Share = Num(p, "share", owner.Share, 0.05f, 3f);
            owner.Speed = Num(p, "speed", owner.Speed, 10f, 120f);
            owner.Range = Num(p, "range", owner.Range, 4f, 60f);
            owner.Hold = Num(p, "hold", owner.Hold, 0.2f, 10f);
            owner.BossHold = Num(p, "boss_hold", owner.BossHold, 0.1f, 4f);
            owner.Stagger = Num(p, "stagger", owner.Stagger, 0f, 20f);
            owner.Stamina = Num(p, "stamina", owner.Stamina, 0f, 100f);
            owner.Cooldown = Num(p, "cooldown", owner.Cooldown, 0.3f, 60f);
            owner.Pin = Str(p, "pin", owner.Pin);
            owner.Source = Str(p, "source", owner.Source);
            owner.Cast = Str(p, "cast", owner.Cast);
            owner.Fly = Str(p, "fly", owner.Fly);
            owner.Bite = Str(p, "bite", owner.Bite);
            owner.Sound = Str(p, "sound", owner.Sound);
            return owner;
        }

        /// <summary>
        /// This expects the object Attach returned, and any other state yields an empty string.
        /// </summary>
        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared,
            Legend legend, object state)
        {
            Herfjoturr owner = state as Herfjoturr;
            if (owner == null)
            {
                return "";
            }
            return owner.Forge(shared, legend);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            Herfjoturr owner = state as Herfjoturr;
            // Nothing is described until Made is set, so a throw that has not been forged shows no
            // text.
            if (owner == null || owner.Made == null)
            {
                return "";
            }
            return owner.Describe(item);
        }
    }

    /// <summary>
    /// Unlike the throw, the mend is allowed in a slot because Attach never calls Shipped. Heal is
    /// clamped to 0–0.2 and Cooldown to 1–120 seconds.
    /// </summary>
    internal sealed class EirsChainClass : NeedFetterClass
    {
        internal const string Key = "eirs_chain";

        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            EirsChain owner = new EirsChain();
            owner.Range = Num(p, "range", owner.Range, 3f, 50f);
            owner.Lasts = Num(p, "lasts", owner.Lasts, 1f, 30f);
            owner.Every = Num(p, "every", owner.Every, 0.25f, 5f);
            owner.Heal = Num(p, "heal", owner.Heal, 0f, 0.2f);
            owner.Flat = Num(p, "flat", owner.Flat, 0f, 50f);
            owner.Stamina = Num(p, "stamina", owner.Stamina, 0f, 100f);
            owner.Cooldown = Num(p, "cooldown", owner.Cooldown, 1f, 120f);
            owner.Mend = Str(p, "mend", owner.Mend);
            owner.Bloom = Str(p, "bloom", owner.Bloom);
            owner.Sound = Str(p, "sound", owner.Sound);
            return owner;
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared,
            Legend legend, object state)
        {
            EirsChain owner = state as EirsChain;
            if (owner == null)
            {
                return "";
            }
            // The prefab, shared data and legend are not passed on, since EirsChain.Forge is
            // called without arguments.
            return owner.Forge();
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            EirsChain owner = state as EirsChain;
            return owner == null ? "" : owner.Describe(item);
        }
    }
}
