/*
 * Runs the Skofnung sword's powers for the local player. A held key spills damaging coins whose
 * pickups speed up the attack animation, and a shade-tracking state decides whether hits may carry
 * lightning. Harmony patches on attack start, attack trigger and damage hand events to the
 * legend's other power objects. The patches share static state: the hoard's haste, the current sun
 * state, wound expiries, and the secondary and breaking attack markers. The marker set in the
 * trigger prefix is only resolved by a hit weighed before the matching postfix. Player.OnSpawned
 * clears all of it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace CysaRa.Content
{
    // Skofnung's cloth. The burial sword carries the things that go with it:
    // gold that bites whatever walks over it, a shade that comes out for the
    // foe, the same sword as lightning in the cave where the sun cannot find
    // it, one witch-note that says the charge is near, a witch-tale that says
    // her mound answered, and the stone she keeps in the sword.

    // ------------------------------------------------------------------
    // Barrow-gold
    // ------------------------------------------------------------------

    // Hold Skofnung's charge key and the mound spills gold over a wide ring,
    // and it lies there until something steps on it and is bitten. Each piece
    // taken makes the sword swing a little faster, up to a cap, for a while
    // after the window closes.
    internal sealed class KrakiHoard
    {
        /// <summary>
        /// Time before which Loose refuses. Forge sets it to zero so a freshly forged hoard is
        /// ready at once, and Forget leaves it alone so a cooldown outlives a cleanup.
        /// </summary>
        private float _readyAt;
        /// <summary>
        /// End of the current gold window; Running compares the clock against it.
        /// </summary>
        private float _until;
        /// <summary>
        /// End of the attack speed bonus, normally the window end plus Linger.
        /// </summary>
        private float _hasteUntil;
        /// <summary>
        /// Time of the last charge note; Hum waits 0.35 s between notes.
        /// </summary>
        private float _hummed;
        /// <summary>
        /// Pieces taken since the last Forget. Hasted multiplies this by Haste.
        /// </summary>
        private int _taken;

        internal bool Running { get { return Time.time < _until; } }
        internal bool Ready { get { return Time.time >= _readyAt; } }

        // How much quicker the sword comes round now: per piece taken, up to the
        // cap, and only while the window is open or the afterglow is.
        internal float Hasted
        {
            // With Haste 0.04 and MostHaste 0.4, seven pieces give 0.28 and twelve give 0.48,
            // capped to 0.4. Negative settings count as zero, and once _hasteUntil has passed the
            // result is 0 whatever was taken.
            get { return Time.time < _hasteUntil ? Mathf.Min(Mathf.Max(0f, MostHaste), _taken * Mathf.Max(0f, Haste)) : 0f; }
        }

        /// <summary>
        /// Resets every timer and the count, then builds the description clause from Coins and the
        /// rounded base Radius. The invariant culture keeps the digits the same in every locale.
        /// </summary>
        internal string Forge(Legend legend)
        {
            _readyAt = 0f;
            _until = 0f;
            _hasteUntil = 0f;
            _taken = 0;
            return ", and held it opens the mound and spills " + Coins.ToString(CultureInfo.InvariantCulture) + " coins over "
                + Mathf.RoundToInt(Radius).ToString(CultureInfo.InvariantCulture) + " m that bite whatever steps on them";
        }

        /// <summary>
        /// Destroys every coin still on the ground and ends both the window and the haste. It does
        /// not touch _readyAt, so the cooldown keeps running.
        /// </summary>
        internal void Forget()
        {
            foreach (Gold g in _gold)
            {
                if (g != null && g.Body != null) { UnityEngine.Object.Destroy(g.Body); }
            }
            _gold.Clear();
            _until = 0f;
            _hasteUntil = 0f;
            _taken = 0;
        }

        // While the key is held, the charge note sounds at the hand every so often.
        internal void Hum(Player player, float held)
        {
            // No note until the key has been held 0.2 s, and then at most one every 0.35 s.
            if (player == null || held < 0.2f || Time.time - _hummed < 0.35f) { return; }
            _hummed = Time.time;
            Skofnung.Hand(Charge, Skofnung.Middle(player));
        }

        internal bool Loose(Player player, ItemDrop.ItemData item, Legend legend)
        {
            // Refuses while cooling down or while a window is still open, so only one spill exists
            // at a time.
            if (player == null || item == null || player.IsDead() || !Ready || Running) { return false; }
            if (!player.HaveStamina(Stamina))
            {
                LegendKit.Say(player, "legend_skofnung_hoard_tired");
                return false;
            }
            player.UseStamina(Stamina);
            // Clears leftover coins and zeroes _taken so the new haste starts from nothing. The
            // cooldown is then at least 1 s, the window is clamped to 1–40 s, and the haste
            // outlasts the window by Linger.
            Forget();
            _readyAt = Time.time + Mathf.Max(1f, Cooldown);
            _until = Time.time + Mathf.Clamp(Lasts, 1f, 40f);
            _hasteUntil = _until + Mathf.Max(0f, Linger);
            LegendKit.Shout(player, "legend_skofnung_hoard");
            Supporters.Run(Spill(player, item, legend));
            return true;
        }

        private IEnumerator Spill(Player player, ItemDrop.ItemData item, Legend legend)
        {
            // The centre is taken once, so the coins stay where the spill began even if the player
            // walks away.
            Vector3 middle = player.transform.position;
            float wide = Radius * LegendGrowth.Reach(item);

            Skofnung.Show(Scatter, middle + Vector3.up * 0.8f, LegendFx.Big(1.2f, 1.6f));
            Skofnung.Show(Sound, middle);

            // The count comes from LegendFx.Many between Coins and a third more (18 and 24 by
            // default), and is held to 1–40. Describe repeats the same formula.
            int many = Mathf.Clamp(LegendFx.Many(Coins, Coins + Coins / 3), 1, 40);
            for (int i = 0; i < many; i++)
            {
                float a = UnityEngine.Random.Range(0f, 360f);
                // Square-rooting the random value spreads the coins evenly over the ring's area
                // rather than bunching them at the centre, between 1.6 m and the grown radius.
                float d = Mathf.Lerp(1.6f, wide, Mathf.Sqrt(UnityEngine.Random.value));
                Vector3 where = LegendKit.Ground(middle + Quaternion.Euler(0f, a, 0f) * Vector3.forward * d);
                GameObject coin = SkofnungLooks.Coin(where, GoldTone, 1.7f);
                // A coin that could not be made adds no entry and no target.
                if (coin == null) { continue; }
                // Every sixth coin (indices 0, 6, 12…) gets a glint and a dimmed look.
                if (i % 6 == 0)
                {
                    SkofnungLooks.Glint(coin, GoldTone);
                    LegendFx.Dim(coin);
                }
                _gold.Add(new Gold { Body = coin, At = where });
                // Yields a frame after every fourth coin so the spill is built over several
                // frames.
                if (i % 4 == 0) { yield return null; }
            }

            // Every tenth of a second, any piece with a foe on it is taken.
            List<Character> near = new List<Character>(4);
            // Stops when the window closes or every piece has been taken.
            while (Running && _gold.Count > 0)
            {
                yield return new WaitForSeconds(0.1f);
                // If the owner is gone or dead, Forget removes the coins and the routine ends
                // without the sinking effect below.
                if (player == null || player.IsDead()) { Forget(); yield break; }
                // Walks backwards so RemoveAt does not skip the next entry.
                for (int i = _gold.Count - 1; i >= 0; i--)
                {
                    Gold g = _gold[i];
                    if (g == null || g.Body == null) { _gold.RemoveAt(i); continue; }
                    // The same list is reused for every coin. The check is a Touch-radius sphere
                    // half a metre above where the coin lies.
                    OdinsTwinBlades.Around(player, g.At + Vector3.up * 0.5f, Touch, near);
                    if (near.Count == 0) { continue; }
                    // Only the first character found is struck, and the piece is spent on it.
                    Taken(player, item, legend, near[0], g.At);
                    UnityEngine.Object.Destroy(g.Body);
                    _gold.RemoveAt(i);
                }
            }

            // What isn't taken in the window is still there when it ends: the
            // mound is closing and the gold sinks back with the take effect.
            foreach (Gold g in _gold)
            {
                if (g == null || g.Body == null) { continue; }
                Skofnung.Show(Take, g.At, 0.5f);
                UnityEngine.Object.Destroy(g.Body);
            }
            _gold.Clear();
            // Zeroing _until ends Running even when every piece was taken early. After the
            // cooldown a new spill may start, while the haste keeps its own end time.
            _until = 0f;

            if (player != null && !player.IsDead())
            {
                // Reports the bonus as a whole percent, e.g. 0.28 shows as 28.
                LegendKit.Say(player, "legend_skofnung_hoard_done", Mathf.RoundToInt(Hasted * 100f));
            }
        }

        private void Taken(Player player, ItemDrop.ItemData item, Legend legend, Character who, Vector3 at)
        {
            // The strike's size comes from LegendKit.Roll scaled by Share.
            float a = LegendKit.Roll(player, item, Share);
            // Bite turns the amount into slash, plus lightning while dark. The push points from
            // the coin to the foe.
            JarlPowers.Strike(player, item, who, Skofnung.Bite(a), 30f, 1.5f, who.transform.position - at);
            Skofnung.Show(Take, at + Vector3.up * 0.2f);
            Skofnung.Show(Pick, at);
            _taken++;
            // Keeps the haste running at least Linger past the window end.
            _hasteUntil = Mathf.Max(_hasteUntil, _until + Mathf.Max(0f, Linger));
            // In the dark a taken piece also arcs to one more foe.
            if (!Skofnung.Dark) { return; }
            HashSet<Character> saw = new HashSet<Character> { who };
            // The set holds the first victim so it cannot be picked again; the search covers 6 m
            // around it.
            Character second = LegendKit.Nearest(player, who.GetCenterPoint(), 6f, saw);
            if (second == null) { return; }
            // The arc deals half the amount as pure lightning.
            JarlPowers.Strike(player, item, second,
                LegendKit.Bite(HitData.DamageType.Lightning, a * 0.5f), 10f, 1f,
                second.transform.position - who.transform.position);
            LegendChain.Link(who, who.GetCenterPoint(), second, second.GetCenterPoint(), 0.35f, GoldTone, 0.05f);
            Skofnung.Show(Spark, second.GetCenterPoint());
        }

        /// <summary>
        /// Fills the text with the coin count, the grown radius in whole metres, and the per-piece
        /// haste as a percent (0.04 shows as 4).
        /// </summary>
        internal string Describe(ItemDrop.ItemData item)
        {
            return Loc.T("legend_power_skofnung_hoard", new object[]
            {
                Mathf.Clamp(LegendFx.Many(Coins, Coins + Coins / 3), 1, 40).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Radius * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Haste * 100f).ToString(CultureInfo.InvariantCulture),
            });
        }

        /// <summary>
        /// Seconds the key must be held; Skofnung.Open floors it at 0.2.
        /// </summary>
        internal float Hold = 1.2f;
        internal int Coins = 18;
        internal float Radius = 16f;
        internal float Lasts = 12f;
        internal float Share = 1f;
        /// <summary>
        /// Radius in metres around each coin in which a foe takes it.
        /// </summary>
        internal float Touch = 1.3f;
        internal float Haste = 0.04f;
        internal float MostHaste = 0.4f;
        /// <summary>
        /// Seconds the haste lasts after the window closes.
        /// </summary>
        internal float Linger = 8f;
        internal float Stamina = 25f;
        internal float Cooldown = 30f;
        internal string Charge = "fx_GP_Activation";
        internal string Scatter = "vfx_coin_pile_destroyed";
        internal string Take = "vfx_coin_stack_destroyed";
        internal string Sound = "sfx_coins_pile_placed";
        internal string Pick = "sfx_coins_destroyed";
        internal string Spark = "fx_chainlightning_hit";

        internal static readonly Color GoldTone = new Color(1f, 0.76f, 0.3f, 1f);

        /// <summary>
        /// A spawned coin and the ground point it sits on. The point is still used for effects and
        /// hits while the object is being destroyed.
        /// </summary>
        private sealed class Gold
        {
            internal GameObject Body;
            internal Vector3 At;
        }

        /// <summary>
        /// Shared by the Spill routine and Forget, so a Forget mid-window empties the list the
        /// routine is polling.
        /// </summary>
        private readonly List<Gold> _gold = new List<Gold>(24);
    }

    // The sword's lightning wakes only where the sun cannot reach the hilt.
    // When that changes, after a short settle, the sword says so with its own
    // look and sound.
    internal sealed class SunOnTheHilt
    {
        /// <summary>
        /// While false, the next Tick adopts the current shade state silently instead of announcing
        /// a change.
        /// </summary>
        private bool _known;
        private bool _dark;
        /// <summary>
        /// The state Tick is waiting to commit, and the time it may be committed.
        /// </summary>
        private bool _want;
        private float _flipAt;

        internal bool Dark { get { return _dark; } }

        /// <summary>
        /// Clears the known state so the first Tick after forging adopts the surroundings without a
        /// message.
        /// </summary>
        internal string Forge(Legend legend)
        {
            _known = false;
            _dark = false;
            return ", and its lightning wakes only where the sun cannot reach the hilt";
        }

        /// <summary>
        /// Only clears _known; _dark keeps its old value until the next Tick re-reads the
        /// surroundings.
        /// </summary>
        internal void Forget() { _known = false; }

        // Where the lightning answers the sword: at night, and by day
        //  - inside an interior,
        //  - under shelter,
        //  - in the rain,
        //  - inside the Mistlands,
        //  - in a cave or crypt environment.
        internal bool Shaded(Player player)
        {
            // Without a player or an environment manager the hilt counts as in the sun.
            if (player == null || EnvMan.instance == null) { return false; }
            // Night always counts, whatever the toggles say.
            if (!EnvMan.IsDaylight()) { return true; }
            if (Cave && player.InInterior()) { return true; }
            if (Roof && player.InShelter()) { return true; }
            if (Rain && EnvMan.IsWet()) { return true; }
            if (Fog && player.GetCurrentBiome() == Heightmap.Biome.Mistlands) { return true; }

            // The Cave toggle also covers environments whose name contains "Cave" or "Crypt", in
            // any case.
            if (Cave)
            {
                EnvSetup now = EnvMan.instance.GetCurrentEnvironment();
                // A missing environment or name becomes empty and matches neither word.
                string name = now != null && now.m_name != null ? now.m_name : "";
                if (name.IndexOf("Cave", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("Crypt", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Debounces the shade state. With Settle 1.5, going dark at 10 s sets the wanted state and
        /// a flip time of 11.5 s, and the flip is announced only if it is still dark then. Stepping
        /// back into the light at 11 s makes the wanted state equal the current one and cancels it.
        /// Each new change restarts the wait.
        /// </summary>
        internal void Tick(Player player)
        {
            bool dark = Shaded(player);
            if (!_known) { _known = true; _dark = dark; _want = dark; return; }
            if (dark != _want) { _want = dark; _flipAt = Time.time + Mathf.Max(0f, Settle); }
            if (_dark == _want || Time.time < _flipAt) { return; }
            _dark = _want;
            LegendKit.Say(player, _dark ? "legend_skofnung_dusk" : "legend_skofnung_dawn");
            Skofnung.Show(_dark ? Dusk : Dawn, Skofnung.Middle(player), 0.8f);
            Skofnung.Show(_dark ? DuskSound : DawnSound, Skofnung.Middle(player));
        }

        /// <summary>
        /// Shows the current state and Spark as a percent (0.35 shows as 35).
        /// </summary>
        internal string Describe(ItemDrop.ItemData item)
        {
            return Loc.T("legend_power_skofnung_sun", new object[]
            {
                Loc.T(_dark ? "legend_skofnung_state_dark" : "legend_skofnung_state_day"),
                Mathf.RoundToInt(Spark * 100f).ToString(CultureInfo.InvariantCulture),
            });
        }

        internal string Dusk = "vfx_ghost_spawn";
        internal string Dawn = "vfx_Smoked";
        internal string DuskSound = "sfx_wraith_alerted";
        internal string DawnSound = "sfx_ghost_death";
        internal bool Roof = true;
        internal bool Rain = true;
        internal bool Fog = true;
        internal bool Cave = true;
        internal float Settle = 1.5f;
        /// <summary>
        /// Fraction of the slash that Skofnung.Bite adds as lightning while dark. Glow scales the
        /// rune brightness set in Skofnung.Tick.
        /// </summary>
        internal float Spark = 0.35f;
        internal float Glow = 1f;
    }

    [HarmonyPatch]
    internal static class Skofnung
    {
        internal const string Prefab = "MP_Legend_Skofnung";
        internal const string ShadeTail = "_Shade";

        /// <summary>
        /// References to the game's private fields. Each use tests the reference for null first, so
        /// a missing field switches that feature off instead of throwing.
        /// </summary>
        private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackOwner = SafeAccess.FieldRef<Attack, Humanoid>("m_character");
        private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackWeapon = SafeAccess.FieldRef<Attack, ItemDrop.ItemData>("m_weapon");
        private static readonly AccessTools.FieldRef<Attack, int> ChainLevel = SafeAccess.FieldRef<Attack, int>("m_currentAttackCainLevel");
        private static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack = SafeAccess.FieldRef<Humanoid, Attack>("m_currentAttack");
        private static readonly AccessTools.FieldRef<CharacterAnimEvent, Animator> AnimOf = SafeAccess.FieldRef<CharacterAnimEvent, Animator>("m_animator");
        private static readonly AccessTools.FieldRef<CharacterAnimEvent, Character> AnimWho = SafeAccess.FieldRef<CharacterAnimEvent, Character>("m_character");
        private static readonly AccessTools.FieldRef<CharacterAnimEvent, float> AnimPause = SafeAccess.FieldRef<CharacterAnimEvent, float>("m_pauseTimer");

        /// <summary>
        /// Refreshed by each Tick from the held legend, and null whenever the sword is not in hand,
        /// which makes Dark false.
        /// </summary>
        private static SunOnTheHilt _sun;
        /// <summary>
        /// The secondary attack started through StartAttack; its trigger is skipped once and then
        /// cleared.
        /// </summary>
        private static Attack _secondary;
        /// <summary>
        /// The last attack that reported a landed hit, so one swing striking several foes reports
        /// once.
        /// </summary>
        private static Attack _lastLanded;
        /// <summary>
        /// An attack that may break guard, and whether one of its hits was weighed as unblockable
        /// before the trigger postfix.
        /// </summary>
        private static Attack _breaking;
        private static bool _broke;
        /// <summary>
        /// Seconds the hoard key has been held in a row.
        /// </summary>
        private static float _keyHeld;
        private static bool _saidReady;
        /// <summary>
        /// Copied from the hoard's Hasted on each Tick and read by the animation postfix.
        /// </summary>
        private static float _haste;
        private static float _prunedAt;

        /// <summary>
        /// Wounded characters mapped to the time their mark expires. Weigh reads the marks and Tick
        /// prunes them every 5 s.
        /// </summary>
        private static readonly Dictionary<Character, float> Wounds = new Dictionary<Character, float>();

        internal static bool Dark { get { return _sun != null && _sun.Dark; } }

        /// <summary>
        /// With amount 40 and Spark 0.35 in the dark this gives 40 slash and 14 lightning; in
        /// daylight it gives 40 slash only.
        /// </summary>
        internal static HitData.DamageTypes Bite(float amount)
        {
            HitData.DamageTypes a = new HitData.DamageTypes();
            a.m_slash = amount;
            if (Dark) { a.m_lightning = amount * Mathf.Max(0f, _sun.Spark); }
            return a;
        }

        internal static Vector3 Middle(Player player)
        {
            return player != null ? player.GetCenterPoint() + Vector3.up * 0.2f : Vector3.zero;
        }

        internal static void Show(string look, Vector3 at) { Show(look, at, 1f); }

        internal static void Show(string look, Vector3 at, float scale)
        {
            if (string.IsNullOrEmpty(look)) { return; }
            LegendFx.Show(look, at, Quaternion.identity, scale, 6f, FxNear.Push);
        }

        internal static void Hand(string look, Vector3 at)
        {
            if (string.IsNullOrEmpty(look)) { return; }
            LegendFx.Show(look, at, Quaternion.identity, 1f, 1f, FxNear.Hand);
        }

        // The stone marked him, and only him: another swing may cash it in.
        internal static void Wound(Character who, float until)
        {
            // A newer mark replaces the older expiry instead of adding to it.
            if (who != null) { Wounds[who] = until; }
        }

        private static T Power<T>(Legend legend, string name) where T : class
        {
            return LegendLibrary.StateOf<T>(legend, name);
        }

        /// <summary>
        /// True only for the local player wielding a legendary that carries at least one of the six
        /// mound powers. The weapon and legend are set even when it returns false.
        /// </summary>
        private static bool Mine(Humanoid who, out ItemDrop.ItemData held, out Legend legend)
        {
            held = null;
            legend = null;
            if (who == null || !ReferenceEquals(who, Player.m_localPlayer)) { return false; }
            held = who.GetCurrentWeapon();
            legend = held != null ? SupporterLegendaries.Of(held) : null;
            if (legend == null) { return false; }
            return Power<BerserkrShade>(legend, "berserkr_shade") != null
                || Power<MoundWake>(legend, "mound_wake") != null
                || Power<SkofnungsStone>(legend, "skofnungs_stone") != null
                || Power<TwelveNames>(legend, "twelve_names") != null
                || Power<KrakiHoard>(legend, "kraki_hoard") != null
                || Power<SunOnTheHilt>(legend, "sun_on_the_hilt") != null;
        }

        // -------- the cloth's tick --------
        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            if (player == null) { return; }
            ItemDrop.ItemData held;
            Legend legend;
            // Putting the sword away drops key progress, the sun state and the haste, so the
            // animation patch stops speeding attacks.
            if (!Mine(player, out held, out legend)) { _keyHeld = 0f; _saidReady = false; _sun = null; _haste = 0f; return; }
            try
            {
                _sun = Power<SunOnTheHilt>(legend, "sun_on_the_hilt");
                if (_sun != null) { _sun.Tick(player); }
                TwelveNames names = Power<TwelveNames>(legend, "twelve_names");
                if (names != null) { names.Tick(player, held); }
                KrakiHoard hoard = Power<KrakiHoard>(legend, "kraki_hoard");
                _haste = hoard != null ? hoard.Hasted : 0f;
                if (_sun != null)
                {
                    // Rune strength grows with the share of names counted and with the sword's
                    // growth. With Glow 1, six of twelve names and growth 0: 0.4 + 0.175 = 0.575.
                    // Without the names power the share counts as full.
                    float dark = names != null ? (float)TwelveNames.Count(held) / Mathf.Max(1, names.Most) : 1f;
                    float on = _sun.Dark
                        ? _sun.Glow * (0.4f + 0.35f * Mathf.Clamp01(dark) + 0.25f * LegendGrowth.Grown(held))
                        : 0f;
                    // A transparent Lit colour falls back to the halo colour.
                    Color rune = legend.Lit.a > 0f ? legend.Lit : legend.HaloColour;
                    SkofnungLooks.Runes(player, rune, on);
                }
                if (Time.time - _prunedAt > 5f)
                {
                    _prunedAt = Time.time;
                    // Entries are collected first because a dictionary cannot be changed while it
                    // is being enumerated.
                    List<Character> gone = new List<Character>();
                    foreach (KeyValuePair<Character, float> w in Wounds) { if (w.Key == null || w.Key.IsDead() || Time.time > w.Value) { gone.Add(w.Key); } }
                    foreach (Character c in gone) { Wounds.Remove(c); }
                }
                Open(player, held, legend, hoard);
            }
            catch (Exception e) { LegendKit.Warn("the mound sword lost the light", e); }
        }

        private static void Open(Player player, ItemDrop.ItemData held, Legend legend, KrakiHoard hoard)
        {
            // Without the hoard power there is no key to charge.
            if (hoard == null) { _keyHeld = 0f; return; }
            bool free = !player.IsDead() && !player.InAttack() && !player.IsSwimming()
                && !player.IsTeleporting() && !player.IsStaggering() && !LegendKit.Busy(player);
            // When the gate refuses (busy, not ready, window open), progress and the half-way
            // message reset.
            if (!LegendHold.Gate(player, "Skofnung", free, hoard.Ready && !hoard.Running, null)) { _keyHeld = 0f; _saidReady = false; return; }
            _keyHeld += Time.deltaTime;
            hoard.Hum(player, _keyHeld);
            // The rising message plays once at half the hold time: with Hold 1.2 it plays at 0.6
            // s.
            float need = Mathf.Max(0.2f, hoard.Hold);
            if (!_saidReady && _keyHeld >= need * 0.5f) { _saidReady = true; LegendKit.Say(player, "legend_skofnung_hoard_rising"); }
            if (_keyHeld < need) { return; }
            // Progress resets before Loose, so a refused loose needs a full hold again.
            _keyHeld = 0f;
            _saidReady = false;
            bool done = hoard.Loose(player, held, legend);
            LegendHold.Loosed("Skofnung", done);
            // The shared charge is spent only when the spill actually happened.
            if (done) { LegendCharge.Spend(); }
        }

        // -------- the attack listeners: one prefix, one per named thing --------
        [HarmonyPostfix, HarmonyPatch(typeof(Humanoid), "StartAttack", new Type[] { typeof(Character), typeof(bool) })]
        private static void Begun(Humanoid __instance, bool secondaryAttack, bool __result)
        {
            ItemDrop.ItemData held;
            Legend legend;
            // Only successful secondary attacks by the local wielder are handled.
            if (!__result || !secondaryAttack || CurrentAttack == null || !Mine(__instance, out held, out legend)) { return; }
            // Remembered so Trigger ignores this attack's own trigger.
            _secondary = CurrentAttack(__instance);
            try
            {
                SkofnungsStone stone = Power<SkofnungsStone>(legend, "skofnungs_stone");
                if (stone != null) { stone.Raise(__instance as Player, held, legend); }
            }
            catch (Exception e) { LegendKit.Warn("the stone would not rise", e); }
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
        private static void Trigger(Attack __instance)
        {
            if (__instance == null || AttackOwner == null || AttackWeapon == null) { return; }
            Humanoid who = AttackOwner(__instance);
            ItemDrop.ItemData held;
            Legend legend;
            if (who == null || !ReferenceEquals(who, Player.m_localPlayer) || !Mine(who, out held, out legend)) { return; }
            // The attack must come from the weapon in hand, not from one that was swapped away.
            if (!ReferenceEquals(AttackWeapon(__instance), held)) { return; }
            Player player = who as Player;
            try
            {
                // The secondary attack's trigger is consumed here, so wake, shade and names all
                // skip it.
                if (ReferenceEquals(__instance, _secondary)) { _secondary = null; return; }
                MoundWake wake = Power<MoundWake>(legend, "mound_wake");
                if (wake != null) { wake.Swung(player, held, legend); }
                // Projectile attacks still wake the mound but skip the shade and the names.
                if (__instance.m_attackType == Attack.AttackType.Projectile) { return; }
                BerserkrShade shade = Power<BerserkrShade>(legend, "berserkr_shade");
                if (shade != null) { shade.Loose(player, held, legend); }
                TwelveNames names = Power<TwelveNames>(legend, "twelve_names");
                if (names != null) { names.Swung(player, held, legend); }
                int level = ChainLevel != null ? ChainLevel(__instance) : 0;
                // Breaking needs the names called and the last chain step: with 3 chain levels the
                // level must be at least 2, and with 0 or 1 any level counts.
                if (names != null && names.Called(held) && level >= Mathf.Max(1, __instance.m_attackChainLevels) - 1)
                {
                    _breaking = __instance;
                    _broke = false;
                }
            }
            catch (Exception e) { LegendKit.Warn("the mound sword would not swing", e); }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
        private static void Triggered(Attack __instance)
        {
            if (__instance == null || !ReferenceEquals(__instance, _breaking)) { return; }
            bool spent = _broke;
            _breaking = null;
            _broke = false;
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData held;
            Legend legend;
            // The twelfth name is spent only if a hit of the breaking attack was actually weighed.
            if (!spent || !Mine(player, out held, out legend)) { return; }
            try
            {
                TwelveNames names = Power<TwelveNames>(legend, "twelve_names");
                if (names != null) { names.Spent(player, held); }
            }
            catch (Exception e) { LegendKit.Warn("the twelfth name went uncalled", e); }
        }

        // -------- the swing lands: remember who it was for this late, note a
        //          name, honour the breaking's stagger --------
        [HarmonyPrefix, HarmonyPatch(typeof(Character), "Damage")]
        private static void Weigh(Character __instance, HitData hit, out bool __state)
        {
            // __state tells Landed whether the target still had health before this hit; false
            // skips Landed.
            __state = false;
            if (__instance == null || hit == null || __instance.IsPlayer() || __instance.IsDead()) { return; }
            Player player = Player.m_localPlayer;
            // Only hits dealt by the local player to other, living characters are adjusted.
            if (player == null || !GameAccess.ByLocal(hit, player)) { return; }
            Legend legend;
            ItemDrop.ItemData held;
            if (!Mine(player, out held, out legend)) { return; }
            // Outside the dark every hit the wielder deals loses its lightning, including
            // lightning that came from elsewhere.
            if (!Dark) { hit.m_damage.m_lightning = 0f; }
            SkofnungsStone stone = Power<SkofnungsStone>(legend, "skofnungs_stone");
            float until;
            // A live wound mark scales the whole hit, e.g. Wound 0.25 gives 1.25 times the damage.
            if (stone != null && stone.Wound > 0f && Wounds.TryGetValue(__instance, out until) && Time.time <= until)
            {
                hit.ApplyModifier(1f + stone.Wound);
            }
            // Melee hits of the breaking attack cannot be blocked and mark the break as used.
            if (_breaking != null && !hit.m_ranged && CurrentAttack != null && ReferenceEquals(CurrentAttack((Humanoid)player), _breaking))
            {
                hit.m_blockable = false;
                _broke = true;
            }
            __state = __instance.GetHealth() > 0f;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Character), "Damage")]
        private static void Landed(Character __instance, HitData hit, bool __state)
        {
            if (!__state || __instance == null || hit == null || hit.m_ranged) { return; }
            Player player = Player.m_localPlayer;
            Legend legend;
            ItemDrop.ItemData held;
            if (!Mine(player, out held, out legend)) { return; }
            try
            {
                Attack attack = CurrentAttack != null ? CurrentAttack((Humanoid)player) : null;
                // Survivors of the breaking attack are staggered along the hit direction.
                if (_breaking != null && ReferenceEquals(attack, _breaking) && !__instance.IsDead())
                {
                    __instance.Stagger(hit.m_dir);
                }
                // Names are counted once per attack, however many targets it hits.
                if (attack != null && ReferenceEquals(attack, _lastLanded)) { return; }
                _lastLanded = attack;
                TwelveNames names = Power<TwelveNames>(legend, "twelve_names");
                if (names != null) { names.Landed(player, held); }
            }
            catch (Exception e) { LegendKit.Warn("the mound sword lost a name", e); }
        }

        // -------- the stone answers a swing before it lands --------
        [HarmonyPrefix, HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static bool Stone(Character __instance, HitData hit)
        {
            // Returning false skips the game's damage handling for this hit; self-inflicted hits
            // always pass.
            if (__instance == null || hit == null || !ReferenceEquals(__instance, Player.m_localPlayer)) { return true; }
            if (hit.m_hitType == HitData.HitType.Self) { return true; }
            Player player = __instance as Player;
            Legend legend;
            ItemDrop.ItemData held;
            if (player == null || player.IsDead() || !Mine(player, out held, out legend)) { return true; }
            SkofnungsStone stone = Power<SkofnungsStone>(legend, "skofnungs_stone");
            // The stone only answers while it is guarding.
            if (stone == null || !stone.Guarding) { return true; }
            Character who = hit.GetAttacker();
            // The attacker must be a foe other than the player.
            if (who == null || ReferenceEquals(who, player) || !LegendPowers.Foe(player, who)) { return true; }
            // If the answer throws, the hit goes through as normal.
            try { stone.Void(player, held, legend, who); }
            catch (Exception e) { LegendKit.Warn("the stone could not answer", e); return true; }
            return false;
        }

        // -------- the hasted saga: the sword's own animation, a little
        //          faster while the gold is down --------
        [HarmonyPostfix, HarmonyPatch(typeof(CharacterAnimEvent), "CustomFixedUpdate")]
        private static void Hasted(CharacterAnimEvent __instance)
        {
            // While the hoard's haste is positive, the local player's attack animation runs at
            // least 1 + haste. With haste 0.28 that is 1.28. A higher speed is never lowered, and
            // paused or near-stopped animators are left alone.
            if (_haste <= 0f || __instance == null || AnimOf == null || AnimWho == null) { return; }
            Character who = AnimWho(__instance);
            if (who == null || !ReferenceEquals(who, Player.m_localPlayer) || !who.InAttack()) { return; }
            if (AnimPause != null && AnimPause(__instance) > 0f) { return; }
            Animator animator = AnimOf(__instance);
            if (animator == null || animator.speed < 0.01f) { return; }
            float faster = 1f + _haste;
            if (animator.speed < faster) { animator.speed = faster; }
        }

        // -------- a fresh character drops every kept state --------
        [HarmonyPostfix, HarmonyPatch(typeof(Player), "OnSpawned")]
        private static void Woke()
        {
            _secondary = null;
            _lastLanded = null;
            _breaking = null;
            _broke = false;
            _keyHeld = 0f;
            _saidReady = false;
            _haste = 0f;
            _sun = null;
            Wounds.Clear();
            SkofnungLooks.Forget();
            foreach (Legend legend in SupporterLegendaries.All)
            {
                SunOnTheHilt sun = Power<SunOnTheHilt>(legend, "sun_on_the_hilt");
                if (sun != null) { sun.Forget(); }
                SkofnungsStone stone = Power<SkofnungsStone>(legend, "skofnungs_stone");
                if (stone != null) { stone.Forget(); }
                TwelveNames names = Power<TwelveNames>(legend, "twelve_names");
                if (names != null) { names.Forget(); }
                KrakiHoard hoard = Power<KrakiHoard>(legend, "kraki_hoard");
                if (hoard != null) { hoard.Forget(); }
                MoundWake wake = Power<MoundWake>(legend, "mound_wake");
                if (wake != null) { wake.Forget(); }
            }
        }
    }
}
