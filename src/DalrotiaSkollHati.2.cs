/*
 * Gives worn pieces of a set their combat powers. The small rule classes hold tuned values, and
 * growth moves each value from a base toward a grown one. The static patch class finds the pieces
 * that wake each power on every use and keeps its cooldowns, the kill count, the rime window and
 * the dodge flag in static fields that belong to the local player. Outgoing hits pass through the
 * Character.Damage prefix and incoming ones through the RPC_Damage prefix. Tick must run every
 * frame to catch dodge starts and build the bar, and Killed must be called for each kill; death
 * and logout reset the state.
 */
using System;
using System.Globalization;
using HarmonyLib;
using Jotunn.Managers;
using CysaRa.Api;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
///     A hard enough blow rimes the wearer: for a while every later blow is cut.
/// </summary>
internal sealed class RimePelt
{
    /// <summary>
    /// A blow is hard when its total damage reaches this fraction of the wearer's max health: with
    /// 0.15 and 200 max health, 30 damage or more sets the rime.
    /// </summary>
    internal float Above        = 0.15f;
    /// <summary>
    /// Fraction taken off each later blow; Struck multiplies the hit by 1 − cut, so 0.20 lets 80%
    /// through.
    /// </summary>
    internal float Cut          = 0.20f;
    internal float GrownCut     = 0.40f;
    /// <summary>
    /// Lasts and Cooldown are seconds, added to Time.time in Struck.
    /// </summary>
    internal float Lasts        = 4f;
    internal float GrownLasts   = 6f;
    internal float Cooldown     = 30f;
    internal float GrownCooldown = 15f;

    /// <summary>
    /// Effect and sound asset names, spawned through Look and OdinsTwinBlades.Show.
    /// </summary>
    internal string Look  = "fx_DvergerMage_Ice_hit";
    internal string Sound = "sfx_ice_destroyed";
    internal Color Tint   = new Color(0.78f, 0.9f, 1f, 1f);
    internal float Glow   = 1.6f;

    /// <summary>
    /// Mathf.Lerp clamps growth to 0..1, so growth 0.5 gives a cut of 0.30, and growth outside the
    /// range stays at the base or grown end.
    /// </summary>
    internal float CutOf(float growth) { return Mathf.Lerp(Cut, GrownCut, growth); }
    internal float LastsOf(float growth) { return Mathf.Lerp(Lasts, GrownLasts, growth); }
    internal float CooldownOf(float growth) { return Mathf.Lerp(Cooldown, GrownCooldown, growth); }

    /// <summary>
    /// Percentages are rounded to whole numbers and the duration shows at most one decimal, all in
    /// the invariant culture so the digits look the same in every locale.
    /// </summary>
    internal string Describe(ItemDrop.ItemData item)
    {
        float growth = AllarixUlfhednar.Growth(item);
        return Loc.T("legend_power_dalrotia_skollhati_pelt",
            Mathf.RoundToInt(Above * 100f).ToString(CultureInfo.InvariantCulture),
            Mathf.RoundToInt(CutOf(growth) * 100f).ToString(CultureInfo.InvariantCulture),
            LastsOf(growth).ToString("0.#", CultureInfo.InvariantCulture),
            Mathf.RoundToInt(CooldownOf(growth)).ToString(CultureInfo.InvariantCulture));
    }
}

/// <summary>
///     A power that wakes once enough worn pieces of the same set hold it.
/// </summary>
internal abstract class SkollHatiSetPower
{
    /// <summary>
    /// Set&lt;T&gt; counts only pieces whose Set matches the first waking piece it finds; Pieces is
    /// the minimum count and Pvp scales damage when the target is a player.
    /// </summary>
    internal string Set = "skollhati";
    internal int Pieces = 2;
    internal float Pvp  = 0.5f;
}

/// <summary>
///     Every hit adds a share of its damage, as fire and frost in turn, once enough
///     pieces of the set are worn.
/// </summary>
internal sealed class TwinFangs : SkollHatiSetPower
{
    /// <summary>
    /// Fraction of the hit's damage added on top: a 100-damage hit at 0.05 gains 5 fire or frost.
    /// </summary>
    internal float Share       = 0.05f;
    internal float GrownShare = 0.15f;

    internal float ShareOf(float growth) { return Mathf.Lerp(Share, GrownShare, growth); }

    /// <summary>
    /// WornOf counts pieces that hold the class without asking whether they have woken, so the
    /// shown count can be higher than what Set&lt;T&gt; counts.
    /// </summary>
    internal string Describe(ItemDrop.ItemData item)
    {
        float growth = AllarixUlfhednar.Growth(item);
        return Loc.T("legend_power_dalrotia_skollhati_fangs",
            DalrotiaSkollHati.WornOf("twin_fangs", Set).ToString(CultureInfo.InvariantCulture),
            Pieces.ToString(CultureInfo.InvariantCulture),
            Mathf.RoundToInt(ShareOf(growth) * 100f).ToString(CultureInfo.InvariantCulture));
    }
}

/// <summary>
///     Enough kills and a wave of fire, then one of frost, rolls out around the
///     wearer, who is healed a share of their health.
/// </summary>
internal sealed class SkySwallowed : SkollHatiSetPower
{
    /// <summary>
    /// Kills is the count that sets the wave off; growth lowers it toward GrownKills.
    /// </summary>
    internal int Kills       = 15;
    internal int GrownKills  = 8;
    internal float Radius    = 8f;
    internal float GrownRadius = 14f;
    internal float Fire      = 20f;
    internal float GrownFire = 80f;
    internal float Frost     = 20f;
    internal float GrownFrost = 80f;
    internal float Heal      = 0.10f;
    internal float GrownHeal  = 0.20f;
    /// <summary>
    /// Push force of the fire wave; Swallow gives the frost wave half of it.
    /// </summary>
    internal float Push      = 80f;

    internal string Look  = "fx_fireball_staff_explosion";
    internal string Rime  = "fx_DvergerMage_Nova_ring";
    internal string Mend  = "vfx_HealthUpgrade";
    internal string Sound = "sfx_wolf_haul";
    internal Color Tint   = new Color(1f, 0.16f, 0.07f, 1f);
    internal Color Frosted = new Color(0.78f, 0.9f, 1f, 1f);

    /// <summary>
    /// Raises the default piece count to four from the base class's two.
    /// </summary>
    internal SkySwallowed()
    {
        Pieces = 4;
    }

    /// <summary>
    /// Rounded and floored at 1 so the counter always has a reachable target: growth 0.5 gives
    /// Lerp(15, 8) = 11.5, which RoundToInt makes 12.
    /// </summary>
    internal int KillsOf(float growth) { return Mathf.Max(1, Mathf.RoundToInt(Mathf.Lerp(Kills, GrownKills, growth))); }
    internal float RadiusOf(float growth) { return Mathf.Lerp(Radius, GrownRadius, growth); }
    internal float FireOf(float growth) { return Mathf.Lerp(Fire, GrownFire, growth); }
    internal float FrostOf(float growth) { return Mathf.Lerp(Frost, GrownFrost, growth); }
    internal float HealOf(float growth) { return Mathf.Lerp(Heal, GrownHeal, growth); }

    internal string Describe(ItemDrop.ItemData item)
    {
        float growth = AllarixUlfhednar.Growth(item);
        return Loc.T("legend_power_dalrotia_skollhati_sky",
            DalrotiaSkollHati.WornOf("sky_swallowed", Set).ToString(CultureInfo.InvariantCulture),
            Pieces.ToString(CultureInfo.InvariantCulture),
            KillsOf(growth).ToString(CultureInfo.InvariantCulture),
            Mathf.RoundToInt(RadiusOf(growth)).ToString(CultureInfo.InvariantCulture));
    }
}

/// <summary>
///     The wolf heads' powers: hits that add frost and fire, a rim that cuts later
///     blows after a hard one, an ember that burns close attackers, fire on dodging,
///     and a kill count that rolls out fire and frost.
/// </summary>
[HarmonyPatch]
internal static class DalrotiaSkollHati
{
    /// <summary>
    /// Id under which the kill count bar is registered with ApiBars.
    /// </summary>
    private const string SkyBar = "mp_dalrotia_sky";
    /// <summary>
    /// Seconds the frost wave waits after the fire wave.
    /// </summary>
    private const float FrostAfter = 0.55f;

    /// <summary>
    /// Each Ready field holds the Time.time at which its power may fire again; 0 means ready at
    /// once.
    /// </summary>
    private static float _gazeReady;
    private static float _emberReady;
    private static float _tracksReady;
    private static float _peltReady;
    /// <summary>
    /// End time and cut of the active rime, both set in Struck and cleared by Calm.
    /// </summary>
    private static float _peltUntil;
    private static float _peltCut;
    /// <summary>
    /// The dodge state from the last frame, so Tick reacts only when a dodge begins.
    /// </summary>
    private static bool _dodging;
    private static int _sky;
    /// <summary>
    /// True while this class deals its own damage, so Bitten skips those hits and adds no fangs or
    /// gaze on top of them.
    /// </summary>
    private static bool _bursting;
    private static bool _barMade;
    /// <summary>
    /// Which element the twin fangs add next; it flips after each hit that gets the share.
    /// </summary>
    private static bool _fire = true;
    /// <summary>
    /// Counts every Swallow run and is never reset here.
    /// </summary>
    internal static int Swallows;

    /// <summary>The growth a head has earned.</summary>
    private static float Growth(ItemDrop.ItemData item)
    {
        return AllarixUlfhednar.Growth(item);
    }

    /// <summary>
    /// Null when the legend is null, has no class under the key, or holds a state of another type.
    /// </summary>
    private static T State<T>(Legend legend, string key) where T : class
    {
        return legend != null && legend.Classes.TryGetValue(key, out object state) ? state as T : null;
    }

    /// <summary>The worn piece holding a class the wearer has earned to use.</summary>
    private static ItemDrop.ItemData Piece<T>(Player player, string key, int role, out T rule) where T : class
    {
        rule = null;
        if (player == null)
        {
            return null;
        }

        foreach (ItemDrop.ItemData item in LegendGrowth.WornCached(player))
        {
            if (State<T>(SupporterLegendaries.Of(item), key) is T found && LegendWaking.Opens(item, role))
            {
                rule = found;
                return item;
            }
        }

        return null;
    }

    /// <summary>
    ///     The pieces of a set the wearer has earned to use, once enough to count,
    ///     with the growth they share.
    /// </summary>
    private static bool Set<T>(Player player, string key, int role, out T rule, out float growth)
        where T : SkollHatiSetPower
    {
        rule = null;
        growth = 0f;
        if (player == null)
        {
            return false;
        }

        int pieces = 0;
        float total = 0f;
        foreach (ItemDrop.ItemData item in LegendGrowth.WornCached(player))
        {
            if (State<T>(SupporterLegendaries.Of(item), key) is not { } found)
            {
                continue;
            }

            if (rule != null && !string.Equals(found.Set, rule.Set, StringComparison.Ordinal))
            {
                continue;
            }

            if (!LegendWaking.Opens(item, role))
            {
                continue;
            }

            rule ??= found;
            pieces++;
            total += Growth(item);
        }

        if (rule == null || pieces < rule.Pieces)
        {
            return false;
        }

        growth = total / pieces;
        return true;
    }

    /// <summary>
    ///     How many of the local player's worn pieces hold the class for the set.
    /// </summary>
    internal static int WornOf(string key, string set)
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return 0;
        }

        int pieces = 0;
        foreach (ItemDrop.ItemData item in LegendGrowth.WornCached(player))
        {
            Legend legend = SupporterLegendaries.Of(item);
            if (State<SkollHatiSetPower>(legend, key) is { } found
                && string.Equals(found.Set, set, StringComparison.Ordinal))
            {
                pieces++;
            }
        }

        return pieces;
    }

    /// <summary>
    /// Players go through PowerApi.CanHit and all other characters through LegendPowers.Foe.
    /// </summary>
    private static bool Foe(Player player, Character who)
    {
        return who.IsPlayer()
            ? PowerApi.CanHit(player, who, true)
            : LegendPowers.Foe(player, who);
    }

    /// <summary>
    /// The tint and glow are applied only when the effect was actually made.
    /// </summary>
    private static void Look(string look, Vector3 at, float scale, Color tint, float glow, FxNear near)
    {
        GameObject made = LegendFx.Steady(look, at, Quaternion.identity, scale, 2f, near);
        if (made != null)
        {
            LegendKit.Drench(made, tint, glow);
        }
    }

    /// <summary>The kill count and the rime let go.</summary>
    internal static void Calm()
    {
        _sky = 0;
        _peltUntil = 0f;
        _peltCut = 0f;
        _dodging = false;
    }

    /// <summary>Once a frame, while the wearer is here.</summary>
    internal static void Tick()
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.IsDead())
        {
            _dodging = false;
            return;
        }

        bool dodging = player.InDodge();
        if (dodging && !_dodging)
        {
            try
            {
                Tracks(player);
            }
            catch (Exception ex)
            {
                LegendKit.Warn("the ember tracks went cold", ex);
            }
        }

        _dodging = dodging;
        Bar();
    }

    /// <summary>
    /// The cooldown is stored before the burst, so a failing burst still spends it. The effect
    /// scale is radius / 4 clamped to 0.7..1.6: radius 4 gives 1, radius 8 gives 1.6.
    /// </summary>
    private static void Tracks(Player player)
    {
        ItemDrop.ItemData piece = Piece(player, "ember_tracks", 1, out EmberTracks rule);
        if (piece == null || Time.time < _tracksReady)
        {
            return;
        }

        float growth = Growth(piece);
        _tracksReady = Time.time + rule.CooldownOf(growth);
        float radius = rule.RadiusOf(growth);
        Look(rule.Look, player.transform.position, Mathf.Clamp(radius / 4f, 0.7f, 1.6f),
            rule.Tint, rule.Glow, FxNear.Ground);
        OdinsTwinBlades.Show(rule.Sound, player.GetCenterPoint());
        Burst(player, radius, rule.FireOf(growth), 0f, 0f, rule.Pvp);
    }

    /// <summary>Fire and frost on every foe within the radius of the wearer.</summary>
    private static void Burst(Player player, float radius, float fire, float frost, float push, float pvpShare)
    {
        Vector3 at = player.transform.position;
        _bursting = true;
        try
        {
            foreach (Character other in Character.GetAllCharacters())
            {
                if (other == null || other == player || other.IsDead()
                    || Vector3.Distance(other.transform.position, at) > radius
                    || !Foe(player, other))
                {
                    continue;
                }

                bool player_ = other.IsPlayer();
                float share = player_ ? pvpShare : 1f;
                Vector3 away = other.transform.position - at;
                away.y = 0f;

                HitData hit = new HitData();
                hit.m_damage.m_fire = fire * share;
                hit.m_damage.m_frost = frost * share;
                hit.m_pushForce = push * share;
                hit.m_staggerMultiplier = player_ || other.IsBoss() || push <= 0f ? 1f : 100f;
                hit.m_blockable = false;
                hit.m_dodgeable = false;
                hit.m_hitType = HitData.HitType.PlayerHit;
                hit.m_point = other.GetCenterPoint();
                hit.m_dir = away.sqrMagnitude < 0.01f ? player.transform.forward : away.normalized;
                hit.SetAttacker(player);
                other.Damage(hit);
            }
        }
        finally
        {
            _bursting = false;
        }
    }

    /// <summary>A kill counts toward the swallowed sky; enough of them set it off.</summary>
    internal static void Killed(Player player, Character victim)
    {
        if (player == null || victim == null
            || !Set(player, "sky_swallowed", 3, out SkySwallowed rule, out float growth))
        {
            return;
        }

        _sky++;
        if (_sky < rule.KillsOf(growth))
        {
            return;
        }

        _sky = 0;
        Swallow(player, rule, growth);
    }

    /// <summary>
    /// The size is radius / 10 clamped to 0.8..1.6: radius 8 gives 0.8 and 14 gives 1.4. Both waves
    /// start at the same centre, and frost follows after FrostAfter seconds with half the push. The
    /// heal is max health × HealOf rounded: 250 × 0.15 = 37.5 becomes 38, and nothing is healed or
    /// shown if it rounds to 0.
    /// </summary>
    private static void Swallow(Player player, SkySwallowed rule, float growth)
    {
        try
        {
            float radius = rule.RadiusOf(growth);
            float size = Mathf.Clamp(radius / 10f, 0.8f, 1.6f);
            Vector3 at = player.transform.position;
            Swallows++;

            KitRings.Roll(player, new KitWave
            {
                Name = "sky_swallowed_fire", Centre = at, Radius = radius,
                Look = rule.Look, Tint = rule.Tint, Glow = 1.6f, Size = size,
                Bite = LegendKit.Bite(HitData.DamageType.Fire, rule.FireOf(growth)),
                Push = rule.Push, Pvp = rule.Pvp
            });
            KitRings.Roll(player, new KitWave
            {
                Name = "sky_swallowed_frost", Centre = at, Radius = radius,
                Look = rule.Rime, Tint = rule.Frosted, Glow = 1.4f, Size = size,
                Bite = LegendKit.Bite(HitData.DamageType.Frost, rule.FrostOf(growth)),
                Push = rule.Push * 0.5f, Pvp = rule.Pvp, Delay = FrostAfter
            });

            OdinsTwinBlades.Show(rule.Sound, player.GetCenterPoint());
            float mended = Mathf.Round(player.GetMaxHealth() * rule.HealOf(growth));
            if (mended > 0f)
            {
                player.Heal(mended, true);
                OdinsTwinBlades.Show(rule.Mend, player.transform.position);
            }

            LegendKit.Shout(player, "legend_dalrotia_skollhati_sky_full");
        }
        catch (Exception ex)
        {
            LegendKit.Warn("the twin wolves missed the sky", ex);
        }
    }

    /// <summary>Adds the kill count bar, once.</summary>
    private static void Bar()
    {
        if (_barMade || GUIManager.IsHeadless())
        {
            return;
        }

        _barMade = true;
        ApiBars.Add(new BarSpec
        {
            Id = SkyBar,
            LabelToken = Loc.Token("legend_dalrotia_skollhati_sky_bar"),
            Fill = new Color(0.78f, 0.05f, 0.07f, 1f),
            Visible = () => Set(Player.m_localPlayer, "sky_swallowed", 3, out SkySwallowed _, out _),
            Value = () => _sky,
            Max = () =>
            {
                Set(Player.m_localPlayer, "sky_swallowed", 3, out SkySwallowed rule, out float growth);
                return rule?.KillsOf(growth) ?? 1f;
            },
            Word = () =>
            {
                Set(Player.m_localPlayer, "sky_swallowed", 3, out SkySwallowed rule, out float growth);
                return Loc.T("legend_dalrotia_skollhati_sky_word",
                    _sky.ToString(CultureInfo.InvariantCulture),
                    (rule?.KillsOf(growth) ?? 1).ToString(CultureInfo.InvariantCulture));
            }
        });
    }

    /// <summary>A hit by the wearer takes on the fangs' share and Hati's frost.</summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    private static void Bitten(Character __instance, HitData hit)
    {
        Player player = Player.m_localPlayer;
        if (__instance == null || hit == null || player == null || __instance == player
            || _bursting || !GameAccess.ByLocal(hit, player))
        {
            return;
        }

        try
        {
            // The share is taken from the damage before anything is added: 100 damage at share
            // 0.10 against a player with Pvp 0.5 adds 5.
            float hurt = hit.m_damage.GetTotalDamage();
            if (hurt <= 0f || __instance.IsDead())
            {
                return;
            }

            bool player_ = __instance.IsPlayer();
            if (Set(player, "twin_fangs", 2, out TwinFangs share, out float growth))
            {
                float gets = hurt * share.ShareOf(growth) * (player_ ? share.Pvp : 1f);
                if (_fire)
                {
                    hit.m_damage.m_fire += gets;
                }
                else
                {
                    hit.m_damage.m_frost += gets;
                }

                _fire = !_fire;
            }

            // The gaze adds a flat amount of frost, checks Foe where the fangs do not, and has its
            // own cooldown.
            if (Piece(player, "hati_gaze", 1, out HatiGaze gaze) is { } piece
                && Time.time >= _gazeReady && Foe(player, __instance))
            {
                float g = Growth(piece);
                _gazeReady = Time.time + gaze.EveryOf(g);
                hit.m_damage.m_frost += gaze.FrostOf(g) * (player_ ? gaze.Pvp : 1f);
                Look(gaze.Look, __instance.GetCenterPoint(), 0.9f, gaze.Tint, gaze.Glow, FxNear.Push);
                OdinsTwinBlades.Show(gaze.Sound, __instance.GetCenterPoint());
            }
        }
        catch (Exception ex)
        {
            LegendKit.Warn("the twin fangs slipped", ex);
        }
    }

    /// <summary>
    ///     A blow lands on the wearer: the rime cuts it, a hard one sets the rime,
    ///     and a close attacker is burned back.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    private static void Struck(Character __instance, HitData hit)
    {
        Player player = Player.m_localPlayer;
        if (__instance == null || hit == null || player == null || __instance != player || player.IsDead())
        {
            return;
        }

        Character attacker = hit.GetAttacker();
        if (attacker == player)
        {
            return;
        }

        float thrown = hit.GetTotalDamage();
        if (thrown <= 0f)
        {
            return;
        }

        try
        {
            // An already active rime cuts this blow first: cut 0.3 turns 50 damage into 35.
            if (Time.time < _peltUntil && _peltCut > 0f)
            {
                hit.ApplyModifier(Mathf.Clamp01(1f - _peltCut));
            }

            // The hard-blow test uses the damage from before the cut, and the blow that sets a new
            // rime is not cut by it.
            if (Piece(player, "rime_pelt", 1, out RimePelt pelt) is { } piece
                && Time.time >= _peltReady && thrown >= player.GetMaxHealth() * pelt.Above)
            {
                float g = Growth(piece);
                _peltReady = Time.time + pelt.CooldownOf(g);
                _peltUntil = Time.time + pelt.LastsOf(g);
                _peltCut = pelt.CutOf(g);
                Look(pelt.Look, player.GetCenterPoint(), 1f, pelt.Tint, pelt.Glow, FxNear.Push);
                OdinsTwinBlades.Show(pelt.Sound, player.GetCenterPoint());
                LegendKit.Say(player, "legend_dalrotia_skollhati_pelt_rimed");
            }

            // The ember answers only a living attacker, only a melee blow, and only once its
            // cooldown has passed.
            if (attacker == null || hit.m_ranged || attacker.IsDead() || Time.time < _emberReady)
            {
                return;
            }

            if (Piece(player, "skolls_ember", 1, out SkollsEmber ember) is not { } given
                || Vector3.Distance(attacker.transform.position, player.transform.position) > ember.Reach
                || !Foe(player, attacker))
            {
                return;
            }

            float growth = Growth(given);
            _emberReady = Time.time + ember.RestOf(growth);
            bool player_ = attacker.IsPlayer();
            HitData blaze = new HitData();
            blaze.m_damage.m_fire = ember.FireOf(growth) * (player_ ? ember.Pvp : 1f);
            blaze.m_blockable = false;
            blaze.m_dodgeable = false;
            blaze.m_hitType = HitData.HitType.PlayerHit;
            blaze.m_point = attacker.GetCenterPoint();
            blaze.m_dir = (attacker.transform.position - player.transform.position).normalized;
            blaze.SetAttacker(player);
            // _bursting stops Bitten from adding fangs or gaze to the ember's own hit.
            _bursting = true;
            try
            {
                attacker.Damage(blaze);
            }
            finally
            {
                _bursting = false;
            }

            Look(ember.Look, attacker.GetCenterPoint(), 0.9f, ember.Tint, ember.Glow, FxNear.Push);
            OdinsTwinBlades.Show(ember.Sound, player.GetCenterPoint());
        }
        catch (Exception ex)
        {
            LegendKit.Warn("Skoll's ember went out", ex);
        }
    }

    /// <summary>On death, the kill count and the rime never outlive the wearer.</summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), "OnDeath", new Type[0])]
    private static void Fallen(Player __instance)
    {
        if (__instance != null && __instance == Player.m_localPlayer)
        {
            Calm();
        }
    }

    /// <summary>Logout and the next character: counts reset.</summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Player), "OnDestroy")]
    private static void Leaving(Player __instance)
    {
        if (__instance != null && __instance == Player.m_localPlayer)
        {
            Calm();
            _gazeReady = 0f;
            _emberReady = 0f;
            _tracksReady = 0f;
            _peltReady = 0f;
        }
    }
}
