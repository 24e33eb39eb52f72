using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
namespace CysaRa.Content
{
    /// <summary>
    /// The mistletoe legendary. It handles the shared state of its powers: the
    /// Unsworn Sprig, the Greenwood, the Barrow Bough, the Grafting and Baldr's Bane.
    /// It also marks foes so their sworn resistances loosen or fall. The tinted looks
    /// are built here, and the game hooks that drive the powers live here too.
    /// </summary>
    [HarmonyPatch]
    internal static class Mistilteinn
    {
        internal const string Prefab = "MP_Legend_Mistilteinn";

        internal const string SprigTail = "_Sprig";
        internal const string BaneTail = "_Bane";
        internal const string GroveTail = "_Grove";
        internal const string MarkCall = "MP_Mistilteinn_Mark";
        internal const string GraftKey = "MP_mistilteinn_grafts";

        private const int Unsworn = 1;
        private const int Naked = 2;

        // The rungs a sworn resistance is walked along, strongest first:
        // Immune -> VeryResistant -> Resistant -> Normal, then Weak and VeryWeak.
        // Ignore is never on the ladder and is left alone.
        private static readonly HitData.DamageModifier[] Ladder =
        {
            HitData.DamageModifier.Immune,
            HitData.DamageModifier.VeryResistant,
            HitData.DamageModifier.Resistant,
            HitData.DamageModifier.Normal,
            HitData.DamageModifier.Weak,
            HitData.DamageModifier.VeryWeak,
        };

        private static Attack _secondary;       // the Attack the hold is about to run
        private static Attack _lastLanded;      // the last secondary Attack already grafted onto
        /// <summary>
        /// When this client last broke a foe's oath.
        /// </summary>
        internal static float FlashedAt;
        private static float _keyHeld;
        private static bool _saidReady;         // spoken once per hold, when the point first gathers
        private static float _pressed;          // how long the secondary key has been down
        private static bool _pending;           // an R-press is waiting to see if it is a hold
        private static float _askedAt;          // when the block asked the barrel swing to start
        private static bool _raw;                // read the unworn resistance without the oath laid on it
        private static int _quiet;               // above zero while our own strike runs
        private static float _prunedAt;          // when the oathless marks were last swept

        // Foes whose sworn rungs are loosened one step, by id, until the given time.
        private static readonly System.Collections.Generic.Dictionary<ZDOID, float> Oathless =
            new System.Collections.Generic.Dictionary<ZDOID, float>();

        // Foes whose sworn rungs are stripped to Normal, by id, until the given time.
        private static readonly System.Collections.Generic.Dictionary<ZDOID, float> Bared =
            new System.Collections.Generic.Dictionary<ZDOID, float>();

        // The looks, one per source and tone.
        private static readonly Dictionary<LookKey, GameObject> Looks = new Dictionary<LookKey, GameObject>();
        private static readonly Func<string, Color, GameObject> Build = Tinted;
        // The effect that stands for an oath struck at someone.
        internal static string MarkLook = "fx_vines_hit";
        internal static Color MarkTone = new Color(0.92f, 1f, 0.82f, 1f); // Pearl

        internal static float Taller = 0.012f;

        internal static Color Sap(Legend legend)
        {
            return legend == null ? new Color(0.72f, 1f, 0.46f, 1f) : legend.HaloColour;
        }

        internal static Color Pearl(Legend legend)
        {
            return legend == null || legend.Lit.a <= 0f ? new Color(0.92f, 1f, 0.82f, 1f) : legend.Lit;
        }

        internal static HitData.DamageTypes Thorn(float amount)
        {
            var clear = new HitData.DamageTypes();
            clear.m_pierce = amount;
            return clear;
        }

        internal static Vector3 Head(Player player)
        {
            return player == null ? Vector3.zero : OdinsTwinBlades.HandOf(player, false) + Vector3.up * 0.9f;
        }

        /// <summary>
        /// The thing made for one look, tinted with the legend's sap colour.
        /// </summary>
        /// <param name="legend">
        /// The card behind the call. Null reads the default sap colour.
        /// </param>
        internal static GameObject Tinted(Legend legend, string source)
        {
            return Tinted(source, Sap(legend));
        }

        /// <summary>
        /// As <see cref="Tinted(Legend,string)"/>, the tint already resolved.
        /// </summary>
        internal static GameObject Tinted(string source, Color tone)
        {
            if (string.IsNullOrEmpty(source)) return null;
            // Sources that LegendFx already knows are used as they are, untinted.
            if (LegendFx.Heard(source)) return PrefabManager.Instance.GetPrefab(source);
            var key = new LookKey(source, tone);
            if (Looks.TryGetValue(key, out var hit)) return hit;

            string tail = ColorUtility.ToHtmlStringRGB(tone);
            // The prefab name carries the hex of the tint, so each tone gets its own clone. A
            // clone already made under that name is reused after the cache is lost.
            string made = Prefab + "_Fx_" + source + "_" + tail;
            var fx = PrefabManager.Instance.GetPrefab(made);
            if (fx == null)
            {
                var kin = PrefabManager.Instance.GetPrefab(source);
                if (kin != null)
                {
                    fx = PrefabManager.Instance.CreateClonedPrefab(made, kin);
                    if (fx != null)
                    {
                        Strip(fx);
                        LegendKit.Paint(fx, tone, 2.4f, 0f);
                    }
                }
            }

            // A null result is cached as well, so a source that cannot be found is not looked up
            // again on every call.
            Looks[key] = fx;
            return fx;
        }

        /// <summary>
        /// Bake the looks this card can show, so the first time one is wanted it
        /// comes from the cache.
        /// </summary>
        internal static void Warm(Legend legend)
        {
            bool ours = false;
            LegendWarm.Looks(
                legend,
                delegate(object state)
                {
                    // Any of the five powers marks the card as ours, and all of them use the sap
                    // tint.
                    if (state is UnswornSprig || state is Greenwood || state is BarrowBough) { ours = true; return Sap(legend); }
                    if (state is Grafting || state is BaldrsBane) { ours = true; return Sap(legend); }
                    return null;
                },
                Build);
            // The oath look is baked only for cards that carry one of these powers.
            if (ours) LegendWarm.One(MarkLook, MarkTone, Build);
        }

        // A look is only a visual: its sync, damage, projectile and network parts are removed.
        private static void Strip(GameObject made)
        {
            foreach (var t in made.GetComponentsInChildren<ZSyncTransform>(true))
                UnityEngine.Object.DestroyImmediate(t);
            foreach (var e in made.GetComponentsInChildren<Aoe>(true))
                UnityEngine.Object.DestroyImmediate(e);
            foreach (var p in made.GetComponentsInChildren<Projectile>(true))
                UnityEngine.Object.DestroyImmediate(p);
            foreach (var z in made.GetComponentsInChildren<ZNetView>(true))
                UnityEngine.Object.DestroyImmediate(z);
        }

        /// <summary>
        /// Raise a look at a spot and play it.
        /// </summary>
        internal static void Show(Legend legend, string look, Vector3 at, float scale)
        {
            var made = Tinted(legend, look);
            if (made != null) LegendFx.Show(made, at, Quaternion.identity, scale, 6f, FxNear.Push);
        }

        /// <summary>
        /// Play a look at the hand.
        /// </summary>
        internal static void Hand(Legend legend, string look, Vector3 at)
        {
            var made = Tinted(legend, look);
            if (made != null) LegendFx.Show(made, at, Quaternion.identity, 1f, 1f, FxNear.Hand);
        }

        private static readonly Dictionary<string, SE_Stats> Groves = new Dictionary<string, SE_Stats>(StringComparer.Ordinal);

        /// <summary>
        /// The grove as a status effect, one per legend, registered with the object
        /// database and through ItemManager. Null when it could not be added.
        /// </summary>
        internal static SE_Stats Grove(Legend legend, Greenwood rule)
        {
            // One grove per legend prefab, shared by every call for that legend.
            string id = legend.Prefab + GroveTail;
            bool held = Groves.TryGetValue(id, out var m) && m != null;
            if (!held)
            {
                m = ScriptableObject.CreateInstance<SE_Stats>();
                m.name = id;
            }
            m.m_name = Loc.Token("legend_mistilteinn_grove_name");
            m.m_tooltip = Loc.Token("legend_mistilteinn_grove_tooltip");
            m.m_icon = SupporterLegendaries.SpriteOf(legend.IconBundle, legend.Icon);

            // The grove lasts 2.5 times its pulse interval, with the interval held to 0.25..5
            // seconds: a pulse every 2 seconds gives a 5-second grove.
            m.m_ttl = Mathf.Clamp(rule.Every, 0.25f, 5f) * 2.5f;

            // The multipliers are never below 1, so the grove can never slow regeneration.
            m.m_staminaRegenMultiplier = Mathf.Max(1f, rule.Breath);
            m.m_healthRegenMultiplier = Mathf.Max(1f, rule.Mend);

            // A grove already made only has its text, icon and numbers refreshed; it is registered
            // just once.
            if (held) return m;
            Groves[id] = m;

            if (ObjectDB.instance != null && ObjectDB.instance.m_StatusEffects != null
                && !ObjectDB.instance.m_StatusEffects.Contains(m)) ObjectDB.instance.m_StatusEffects.Add(m);
            if (!ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(m, false)))
            {
                Plugin.Log.LogWarning("Supporter legendaries: " + id + " could not be added, so the greenwood roots foes but gives friends nothing. Everything else is unaffected.");
                return null;
            }
            return m;
        }

        /// <summary>Put a named status on someone through their own SEMan.</summary>
        internal static void Afflict(Character who, string status)
        {
            if (who == null || string.IsNullOrEmpty(status)) return;
            var man = who.GetSEMan();
            if (man == null) return;
            man.AddStatusEffect(StringExtensionMethods.GetStableHashCode(status), true, 0, 0f, (short)-1);
        }

        /// <summary>
        /// One of this card's own strikes, which the damage hooks below ignore.
        /// </summary>
        internal static void Quietly(Player player, ItemDrop.ItemData item, Character who,
            HitData.DamageTypes bite, float push, float stagger)
        {
            // A counter rather than a flag, so nested strikes all stay quiet until the outermost
            // one ends. The finally keeps it balanced when Strike throws.
            _quiet++;
            try { JarlPowers.Strike(player, item, who, bite, push, stagger, Vector3.zero); }
            finally { _quiet--; }
        }

        /// <summary>
        /// Publish how many grafts the player carries. Only the owner writes it.
        /// </summary>
        internal static void Shown(Player player, int count)
        {
            if (player == null) return;
            var net = player.GetComponent<ZNetView>();
            // Only the owner of the player's ZDO writes the count, so other clients only ever read
            // it.
            if (net != null && net.IsValid() && net.IsOwner()) net.GetZDO().Set(GraftKey, count);
        }

        /// <summary>Let the grafting take from a foe the swing struck.</summary>
        internal static void Grafted(Player player, ItemDrop.ItemData item, Legend legend, Character who)
        {
            try { Power<Grafting>(legend, "grafting")?.Took(player, item, legend, who); }
            catch (Exception ex) { LegendKit.Warn("the graft did not take", ex); }
        }

        internal static void Unswear(Character who, float life)
        {
            Mark(who, 1, life);
        }

        internal static void Bare(Character who, float life)
        {
            Mark(who, 2, life);
        }

        // Tell every client, since each reads the resistance of whatever takes its own
        // hits. If the call cannot be sent, mark locally.
        private static void Mark(Character who, int kind, float life)
        {
            if (who == null) return;
            var id = who.GetZDOID();
            if (id.IsNone()) return;
            // FlashedAt is stamped only for the one-step mark, and only on the client that struck.
            if (kind == 1) FlashedAt = Time.time;
            if (ZRoutedRpc.instance != null)
            {
                // Target 0 routes the call to every peer, this client included, so on success the
                // local mark arrives through Heard as well. The direct call below runs only when
                // there is no RPC instance or the send throws.
                try { ZRoutedRpc.instance.InvokeRoutedRPC(0L, MarkCall, id, kind, life); return; }
                catch (Exception ex) { LegendKit.Warn("the oath-breaking did not reach everyone", ex); }
            }
            Heard(0L, id, kind, life);
        }

        // Registered at Game.Start.
        private static void Heard(long sender, ZDOID id, int kind, float life)
        {
            if (id.IsNone()) return;
            // The life is clamped to 0.1..30 seconds, whatever the sender asked for.
            float until = Time.time + Mathf.Clamp(life, 0.1f, 30f);
            var marks = kind == 2 ? Bared : Oathless;
            // A mark is fresh when the foe has no entry or its old entry has already run out. A
            // live mark is never shortened: with 12 seconds left and a new 5-second mark, the 12
            // seconds stay.
            bool fresh = !marks.TryGetValue(id, out float prior) || prior < Time.time;
            marks[id] = Mathf.Max(until, fresh ? 0f : prior);

            // Only a fresh oath mark shows a look on the struck.
            if (kind != 1 || !fresh || ZNetScene.instance == null || LegendFx.Blind) return;
            var go = ZNetScene.instance.FindInstance(id);
            var who = go != null ? go.GetComponent<Character>() : null;
            var clone = Tinted(MarkLook, MarkTone);
            if (who != null && clone != null)
                LegendFx.Show(clone, who.GetCenterPoint(), Quaternion.identity, 0.8f, 2f, FxNear.Push);
        }

        private static bool Live(Dictionary<ZDOID, float> marks, ZDOID id)
        {
            return marks.TryGetValue(id, out float until) && Time.time <= until;
        }

        // Drop expired marks, so a foe that is never hit again does not keep its entry.
        private static void Tidy(Dictionary<ZDOID, float> marks)
        {
            if (marks.Count == 0) return;
            List<ZDOID> stale = null;
            foreach (var kv in marks)
            {
                if (Time.time <= kv.Value) continue;
                (stale ?? (stale = new List<ZDOID>())).Add(kv.Key);
            }
            if (stale == null) return;
            foreach (var id in stale) marks.Remove(id);
        }

        private static int Rung(HitData.DamageModifier mod)
        {
            for (int i = 0; i < Ladder.Length; i++)
            {
                if (Ladder[i] == mod) return i;
            }
            // Rung 3 counts as "not sworn", so every caller leaves such a modifier unchanged.
            // Ignore is not on the ladder and also lands here, but the callers test for it first.
            return 3; // Normal, and anything off the ladder is left alone
        }

        /// <summary>
        /// One rung looser for a sworn resistance: Immune and VeryResistant become
        /// Resistant, Resistant becomes Normal. Normal and weaker, and Ignore, stay.
        /// </summary>
        internal static HitData.DamageModifier Loosen(HitData.DamageModifier mod)
        {
            if (mod == HitData.DamageModifier.Ignore) return mod;
            int at = Rung(mod);
            if (at >= 3) return mod; // only above Normal
            // Immune (rung 0) jumps to Resistant (rung 2), the same as VeryResistant (1 -> 2), and
            // Resistant (2) goes to Normal (3). The Min caps the result at Normal, so a loosening
            // never makes a foe weak.
            return Ladder[Mathf.Min(3, at == 0 ? 2 : at + 1)];
        }

        /// <summary>
        /// Every sworn rung taken off: anything above Normal becomes Normal, and
        /// Ignore is left as it is.
        /// </summary>
        internal static HitData.DamageModifier Strip(HitData.DamageModifier mod)
        {
            if (mod == HitData.DamageModifier.Ignore) return mod;
            return Rung(mod) < 3 ? HitData.DamageModifier.Normal : mod;
        }

        /// <summary>
        /// How many of the eight kinds a foe is sworn against, read without the marks.
        /// </summary>
        internal static int Oaths(Character who)
        {
            if (who == null) return 0;
            // The finally clears _raw even if the read throws, so the marks cannot stay switched
            // off.
            _raw = true;
            HitData.DamageModifiers mods;
            try { mods = who.GetDamageModifiers(); }
            finally { _raw = false; }
            return Oaths(mods);
        }

        internal static int Oaths(HitData.DamageModifiers mods)
        {
            var list = new[] { mods.m_blunt, mods.m_slash, mods.m_pierce,
                               mods.m_fire, mods.m_frost, mods.m_lightning, mods.m_poison, mods.m_spirit };
            int n = 0;
            foreach (var m in list)
            {
                // A kind counts as sworn only when it is above Normal, that is Immune,
                // VeryResistant or Resistant.
                if (m != HitData.DamageModifier.Ignore && Rung(m) < 3) n++;
            }
            return n;
        }

        // --------------------------------------------------------

        private static T Power<T>(Legend legend, string name) where T : class
        {
            return LegendLibrary.StateOf<T>(legend, name);
        }

        /// <summary>
        /// This card in our own hand, by its state rather than its id.
        /// </summary>
        private static bool Mine(Humanoid who, out ItemDrop.ItemData held, out Legend legend)
        {
            held = null;
            legend = null;
            // Only the local player's drawn weapon counts. Any one of the five power states is
            // enough.
            if (who == null || who != Player.m_localPlayer) return false;
            held = who.GetCurrentWeapon();
            legend = held != null ? SupporterLegendaries.Of(held) : null;
            if (legend == null) return false;
            return Power<UnswornSprig>(legend, "unsworn_sprig") != null
                || Power<Greenwood>(legend, "greenwood") != null
                || Power<BarrowBough>(legend, "barrow_bough") != null
                || Power<Grafting>(legend, "grafting") != null
                || Power<BaldrsBane>(legend, "baldrs_bane") != null;
        }

        // --------------------------------------------------------
        // while it is wielded

        /// <summary>
        /// Sweep expired marks, and while this card is drawn drive the grafting,
        /// the bough's fallback swing and the bane's charge.
        /// </summary>
        internal static void Tick()
        {
            // Expired marks are swept at most every 5 seconds. Until then Live checks the time
            // itself, so a stale entry never acts.
            if (Time.time - _prunedAt > 5f)
            {
                _prunedAt = Time.time;
                Tidy(Oathless);
                Tidy(Bared);
            }

            var player = Player.m_localPlayer;
            if (player == null) return;

            // Putting the card away drops any charge in progress.
            if (!Mine(player, out var held, out var legend))
            {
                _keyHeld = 0f;
                _saidReady = false;
                return;
            }

            try
            {
                Power<Grafting>(legend, "grafting")?.Tick(player);
                Watch(player, held, legend);
                Charge(player, held, legend);
            }
            catch (Exception ex)
            {
                LegendKit.Warn("the mistletoe lost its hold", ex);
            }
        }

        /// <summary>
        /// When the bough asked for a secondary swing and none started in time,
        /// it strikes on its own.
        /// </summary>
        private static void Watch(Player player, ItemDrop.ItemData held, Legend legend)
        {
            // The bough's fallback waits 0.9 seconds after asking for the secondary swing. Begun
            // clears _askedAt when a real secondary starts, so this only fires when none did. Zero
            // means nothing is waiting.
            if (_askedAt <= 0f || Time.time - _askedAt < 0.9f) return;
            _askedAt = 0f;
            var bough = Power<BarrowBough>(legend, "barrow_bough");
            if (bough != null && bough.Ready && !player.InAttack())
            {
                Plugin.Detail("Supporter legendaries: the barrow bough found no swing to borrow, so it strikes on its own.");
                bough.Swing(player, held, legend);
            }
        }

        private static void Charge(Player player, ItemDrop.ItemData held, Legend legend)
        {
            var bane = Power<BaldrsBane>(legend, "baldrs_bane");
            if (bane == null || bane.Made == null)
            {
                _keyHeld = 0f;
                return;
            }

            bool idle = !player.IsDead() && !player.InAttack() && !player.IsSwimming()
                        && !player.IsTeleporting() && !player.IsStaggering() && !LegendKit.Busy(player);

            // Whenever the gate refuses, the charge is lost rather than paused.
            if (!LegendHold.Gate(player, "Mistilteinn", idle, bane.Ready, null))
            {
                _keyHeld = 0f;
                _saidReady = false;
                return;
            }

            _keyHeld += Time.deltaTime;

            bane.Hum(player, legend, _keyHeld);

            // The hold is never shorter than 0.2 seconds. The line is spoken once, at half the
            // hold: with a hold of 1.5 seconds it comes at 0.75.
            float need = Mathf.Max(0.2f, bane.Hold);

            if (!_saidReady && _keyHeld >= need * 0.5f)
            {
                _saidReady = true;
                LegendKit.Say(player, "legend_mistilteinn_bane_rising");
            }

            if (_keyHeld < need) return;

            // The hold is reset before loosing, so a failed loose needs a full new hold. The
            // charge is spent only when the strike actually went off.
            _keyHeld = 0f;
            _saidReady = false;
            bool loosed = bane.Loose(player, held, legend);
            LegendHold.Loosed("Mistilteinn", loosed);
            if (loosed) LegendCharge.Spend();
        }

        // --------------------------------------------------------

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Game), "Start")]
        private static void Listen()
        {
            if (ZRoutedRpc.instance == null) return;
            // Registration happens once per game start. If it fails, marks from other clients are
            // never heard.
            try { ZRoutedRpc.instance.Register<ZDOID, int, float>(MarkCall, Heard); }
            catch (Exception ex) { Plugin.Log.LogDebug("Supporter legendaries: the mistletoe could not listen for broken oaths: " + ex.Message); }
        }

        /// <summary>
        /// Take over the secondary key: a hold plants the greenwood, a tap starts
        /// the barrow bough.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "SetControls")]
        private static void Reading(Player __instance, ref bool secondaryAttack, ref bool secondaryAttackHold)
        {
            var player = __instance;
            if (player == null || player != Player.m_localPlayer) return;
            if (!Mine(player, out var held, out var legend)) return;

            var grove = Power<Greenwood>(legend, "greenwood");
            var bough = Power<BarrowBough>(legend, "barrow_bough");
            if (grove == null && bough == null) return;

            bool wanted = secondaryAttack || secondaryAttackHold;
            // The game's own secondary input is always swallowed here. It only comes back below,
            // as a single-frame press when the bough borrows the weapon's secondary.
            secondaryAttack = false;
            secondaryAttackHold = false;

            if (player.IsDead() || player.InAttack() || player.InDodge() || player.IsStaggering()
                || player.IsAttached() || player.IsSwimming() || player.IsTeleporting() || LegendKit.Busy(player))
            {
                _pressed = 0f;
                _pending = false;
                return;
            }

            try
            {
                if (wanted)
                {
                    // A press starts pending on its first frame. Holding it to grove.Hold plants
                    // the grove and cancels the pending press, so letting go afterwards does
                    // nothing. Letting go earlier counts as a tap for the bough.
                    if (!_pending && _pressed <= 0f) _pending = true;

                    _pressed += Time.deltaTime;

                    if (_pending && grove != null && _pressed >= grove.Hold)
                    {
                        _pending = false;
                        grove.Plant(player, held, legend);
                    }
                    return;
                }

                // Without a grove a hold never plants, so releasing a long press still works the
                // bough.
                if (_pending)
                {
                    _pending = false;
                    if (bough != null)
                    {
                        if (!bough.Ready)
                        {
                            LegendKit.Say(player, "legend_mistilteinn_bough_rest", Mathf.CeilToInt(bough.Wait));
                        }
                        else if (bough.Armed && held.HaveSecondaryAttack())
                        {
                            secondaryAttack = true;
                            _askedAt = Time.time;
                        }
                        else
                        {
                            bough.Swing(player, held, legend);
                        }
                    }
                }
                _pressed = 0f;
            }
            catch (Exception ex)
            {
                _pending = false;
                _pressed = 0f;
                LegendKit.Warn("the barrow bough stayed wood", ex);
            }
        }

        /// <summary>
        /// Note which Attack the secondary is about to run, so the matching OnAttackTrigger
        /// is recognised.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), "StartAttack", new[] { typeof(Character), typeof(bool) })]
        private static void Begun(Humanoid __instance, bool secondaryAttack, bool __result)
        {
            if (!__result || CurrentAttack == null) return;
            if (!Mine(__instance, out _, out var legend)) return;
            if (!secondaryAttack) return;

            _askedAt = 0f;
            _secondary = CurrentAttack(__instance);

            Power<BarrowBough>(legend, "barrow_bough")?.Begun();
        }

        /// <summary>
        /// The secondary swing's trigger belongs to the bough; a projectile attack
        /// with this weapon looses the sprig.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
        private static void Trigger(Attack __instance)
        {
            if (__instance == null || AttackOwner == null || AttackWeapon == null) return;
            var owner = AttackOwner(__instance);
            // Only the local player's attacks are handled; the other clients run their own copy of
            // this hook.
            if (owner == null || owner != Player.m_localPlayer) return;
            if (!Mine(owner, out var held, out var legend)) return;
            // An attack made with some other item must not cast this card's powers.
            if (AttackWeapon(__instance) != held) return;

            try
            {
                if (__instance == _secondary)
                {
                    Power<BarrowBough>(legend, "barrow_bough")?.Swung(owner as Player, legend);
                    return;
                }

                if (__instance.m_attackType == Attack.AttackType.Projectile)
                {
                    Power<UnswornSprig>(legend, "unsworn_sprig")?.Loosed(owner as Player, legend);
                }
            }
            catch (Exception ex)
            {
                LegendKit.Warn("the mistletoe would not cast", ex);
            }
        }

        /// <summary>Hand the sprig's first hit to the sprig power.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Projectile), "Setup")]
        private static void Flying(Projectile __instance, Character owner, ItemDrop.ItemData item)
        {
            if (__instance == null || owner == null || item == null) return;
            if (owner != Player.m_localPlayer) return;

            var legend = SupporterLegendaries.Of(item);
            var sprig = legend != null ? Power<UnswornSprig>(legend, "unsworn_sprig") : null;
            if (sprig == null || !sprig.Ours(__instance)) return;

            var owned = owner as Player;
            bool spent = false;
            // This replaces any m_onHit the projectile already had. The spent flag hands only the
            // first contact to the sprig.
            __instance.m_onHit = delegate(Collider met, Vector3 point, bool water)
            {
                if (spent) return;
                spent = true;
                try { sprig.Landed(owned, item, legend, met, point, water); }
                catch (Exception ex) { LegendKit.Warn("the sprig fell short", ex); }
            };
        }

        /// <summary>
        /// Before a local hit lands: add the grafts' harm and note what the hit is worth.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "Damage")]
        private static void Weigh(Character __instance, HitData hit, out float __state)
        {
            __state = -1f;
            if (__instance == null || hit == null || __instance.IsPlayer() || __instance.IsDead()) return;

            var local = Player.m_localPlayer;
            if (local == null || !GameAccess.ByLocal(hit, local)) return;

            if (!Mine(local, out _, out var legend)) return;

            var graft = Power<Grafting>(legend, "grafting");
            // The grafts' harm is added before the game applies resistances, so the loosened or
            // stripped rungs also act on it.
            if (graft != null && graft.Count > 0) hit.ApplyModifier(graft.Harm);

            // -1 in __state tells the postfix to do nothing. The value is capped at the foe's
            // remaining health, so overkill is not counted: a 120-damage hit on a foe with 40
            // health records 40.
            __state = Mathf.Min(hit.GetTotalDamage(), Mathf.Max(0f, __instance.GetHealth()));
        }

        /// <summary>
        /// After a secondary swing's hit lands: the bough drinks from it, and the first
        /// foe of each swing is offered to the grafting.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "Damage")]
        private static void Landed(Character __instance, HitData hit, float __state)
        {
            // Hits from Quietly are skipped so this card's own follow-up strikes cannot feed the
            // bough or the grafting again. Ranged hits are skipped too.
            if (__state < 0f || _quiet > 0 || __instance == null || hit == null || hit.m_ranged) return;

            var player = Player.m_localPlayer;
            if (!Mine(player, out var held, out var legend)) return;

            try
            {
                var was = CurrentAttack != null ? CurrentAttack(player) : null;
                // Only hits made while the Attack recorded in Begun is still current count.
                if (was == null || was != _secondary) return;   // an ordinary swing drinks nothing

                Power<BarrowBough>(legend, "barrow_bough")?.Drink(player, legend, __instance, __state);

                // Once per swing, against the first foe.
                if (was == _lastLanded) return;
                _lastLanded = was;

                Grafted(player, held, legend, __instance);
            }
            catch (Exception ex)
            {
                LegendKit.Warn("the barrow bough lost its bite", ex);
            }
        }

        /// <summary>
        /// The oath, read at the door: a foe marked <c>Bared</c> has every sworn rung
        /// walked to Normal; a foe marked <c>Oathless</c> has every sworn rung loosened
        /// one step. Players are never affected.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "GetDamageModifiers", new[] { typeof(WeakSpot) })]
        private static void Oath(Character __instance, ref HitData.DamageModifiers __result)
        {
            // _raw is set by Oaths(Character) so it reads the foe's own resistances with no mark
            // applied. The count check skips all work while nobody is marked.
            if (_raw || (Oathless.Count == 0 && Bared.Count == 0) || __instance == null || __instance.IsPlayer()) return;
            try
            {
                var target = __instance.GetZDOID();
                if (target.IsNone()) return;

                // Bared wins over Oathless: a foe carrying both marks is stripped, not merely
                // loosened.
                if (Live(Bared, target))
                {
                    __result.m_blunt = Strip(__result.m_blunt);
                    __result.m_slash = Strip(__result.m_slash);
                    __result.m_pierce = Strip(__result.m_pierce);
                    __result.m_fire = Strip(__result.m_fire);
                    __result.m_frost = Strip(__result.m_frost);
                    __result.m_lightning = Strip(__result.m_lightning);
                    __result.m_poison = Strip(__result.m_poison);
                    __result.m_spirit = Strip(__result.m_spirit);
                    return;
                }

                if (!Live(Oathless, target)) return;

                __result.m_blunt = Loosen(__result.m_blunt);
                __result.m_slash = Loosen(__result.m_slash);
                __result.m_pierce = Loosen(__result.m_pierce);
                __result.m_fire = Loosen(__result.m_fire);
                __result.m_frost = Loosen(__result.m_frost);
                __result.m_lightning = Loosen(__result.m_lightning);
                __result.m_poison = Loosen(__result.m_poison);
                __result.m_spirit = Loosen(__result.m_spirit);
            }
            catch (Exception ex)
            {
                LegendKit.Warn("the oaths held", ex);
            }
        }

        // --------------------------------------------------------
        // how one shows

        /// <summary>
        /// Dress the model of a grafting legend once it is attached.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(VisEquipment), "AttachItem")]
        private static void Worn(GameObject __result)
        {
            if (__result == null) return;
            try
            {
                foreach (var legend in SupporterLegendaries.All)
                {
                    if (string.IsNullOrEmpty(legend.Model)) continue;
                    if (Power<Grafting>(legend, "grafting") == null) continue;

                    var wooden = Find(__result.transform, legend.Model);
                    if (wooden != null)
                    {
                        MistilShoots.Dress(wooden);
                        // Only the first grafting legend whose model is found is dressed.
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                LegendKit.Warn("the grafts would not take hold of the staff", ex);
            }
        }

        private static Transform Find(Transform under, string name)
        {
            // Depth-first; the first transform with the name wins.
            if (under.name == name) return under;
            for (int i = 0; i < under.childCount; i++)
            {
                var hit = Find(under.GetChild(i), name);
                if (hit != null) return hit;
            }
            return null;
        }

        /// <summary>
        /// Drop the per-life state.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static void Woke()
        {
            _secondary = null;
            _lastLanded = null;
            _keyHeld = 0f;
            _saidReady = false;
            _pressed = 0f;
            _pending = false;
            _askedAt = 0f;
            // Marks are cleared on every spawn, so a respawned player starts with no foe marked on
            // this client.
            Oathless.Clear();
            Bared.Clear();
            foreach (var legend in SupporterLegendaries.All)
            {
                Power<Grafting>(legend, "grafting")?.Forget();
            }
            // Other clients see zero grafts once this player respawns.
            Shown(Player.m_localPlayer, 0);
        }

        /// <summary>Accessors for the private fields of Attack and Humanoid.</summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<Attack, Humanoid> AttackOwner =
            SafeAccess.FieldRef<Attack, Humanoid>("m_character");
        private static readonly HarmonyLib.AccessTools.FieldRef<Humanoid, Attack> CurrentAttack =
            SafeAccess.FieldRef<Humanoid, Attack>("m_currentAttack");
        private static readonly HarmonyLib.AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackWeapon =
            SafeAccess.FieldRef<Attack, ItemDrop.ItemData>("m_weapon");
    }
}
