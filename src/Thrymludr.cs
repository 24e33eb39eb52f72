/*
 * Runs the powers of a reloading legendary crossbow for the local player, and the Harmony patches
 * that drive them. Tick adds up Time.deltaTime, so it expects a call every frame. It reads the
 * player's action queue to find the running reload. The frost flare vents once per reload after a
 * set fraction of it. Holding the form key long enough looses the great bolt and spends the
 * charge. A SetControls prefix turns secondary attack on an unloaded crossbow into the butt
 * stroke, which hands reload time back by moving that same queued action forward. A Setup postfix
 * passes the held weapon's shots to the slug power. An OnHit prefix and postfix pair raises Quiet
 * while a marked shot is hitting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Part way through every reload the crossbow vents a frost burst around the wielder.
/// </summary>
[PublicAPI]
internal sealed class LanternFlare
{
    /// <summary>
    /// Time before which Vent does nothing. Forge and Forget set it to 0, so the first vent after
    /// either one is never held back.
    /// </summary>
    float _readyAt;

    internal string Forge()
    {
        // The description fragment shows the base radius rounded, not the reach-scaled one, so 9.5
        // shows as 10.
        _readyAt = 0f;
        return ", and the spent crystal vents " +
               Mathf.RoundToInt(Radius).ToString(CultureInfo.InvariantCulture) + " m wide part way through every wind";
    }
    internal void Forget() { _readyAt = 0f; }

    /// <summary>
    /// Called by Thrymludr.Wind once per reload. Null arguments or a running cooldown return early,
    /// with no effect and no cooldown taken.
    /// </summary>
    internal void Vent(Player player, ItemDrop.ItemData item)
    {
        if (player == null || item == null || Time.time < _readyAt) return;
        // The cooldown is set before any effect or damage, so a second call inside the next
        // Cooldown seconds is ignored.
        _readyAt = Time.time + Cooldown;

        Vector3 at = player.transform.position;
        // The radius grows with item reach; with Reach 1.2 it is 9.5 × 1.2 = 11.4 m.
        float   r  = Radius * LegendGrowth.Reach(item);
        // The visual is scaled by r over the base radius, with the base floored at 1 to avoid
        // dividing by a tiny or zero value; at Reach 1.2 the burst looks 1.2 times larger.
        LegendFx.Show(Look, at, Quaternion.identity, LegendFx.Big(0.8f, 1.3f) * (r / Mathf.Max(1f, Radius)), 0f, FxNear.Ground);
        OdinsTwinBlades.Show(Sound, at);

        // One damage bundle of the configured element, rolled once and shared by every body
        // caught.
        HitData.DamageTypes dmg = JarlPowers.Of(Element, LegendKit.Roll(player, item, Share));
        var hit = new List<Character>(24);
        OdinsTwinBlades.Around(player, at, r, hit);
        foreach (Character c in hit)
        {
            Vector3 away = c.transform.position - at;
            // Flattening the offset keeps the push horizontal, whatever the height difference.
            away.y = 0;
            JarlPowers.Strike(player, item, c, dmg, Push, Stagger, away);
            OdinsTwinBlades.Show(Hit, c.GetCenterPoint());
        }
        LegendKit.Say(player, "legend_pipe_flare");
        Plugin.Detail($"Supporter legendaries: the lantern flare blew {hit.Count} off the winding.");
    }

    /// <summary>
    /// Unlike Forge, this shows the radius after reach growth, plus the rounded damage share of the
    /// item's might.
    /// </summary>
    internal string Describe(ItemDrop.ItemData item) =>
        Loc.T("legend_power_pipe_flare",
              Mathf.RoundToInt(Radius * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture),
              Mathf.RoundToInt(LegendKit.Might(item) * Share).ToString(CultureInfo.InvariantCulture));

    internal float Share = 0.4f;
    internal float Radius = 9.5f;
    internal float Push = 140f;
    internal float Stagger = 3f;
    /// <summary>
    /// Fraction of the reload at which Thrymludr.Wind triggers Vent; it is clamped to 0..1 there.
    /// </summary>
    internal float At = 0.45f;
    internal float Cooldown = 1.5f;
    internal string Look = "fx_shield_start_frost";
    internal string Sound = "sfx_frozenking_doubleslam_explosion";
    internal string Hit = "vfx_ice_hit";
    internal HitData.DamageType Element = HitData.DamageType.Frost;
}

/// <summary>
/// RMB with the crossbow not loaded butts it forward: a stamina swing that throws the bodies
/// it reaches in a cone ahead and hands a little of the running reload back, capped so a
/// crowd does not refund the whole load.
/// </summary>
[PublicAPI]
internal sealed class StockSmash
{
    /// <summary>
    /// _paid counts bodies already refunded for the current reload. Wound and Forget reset it, and
    /// Strike raises it, capped at Most.
    /// </summary>
    float _readyAt;
    int   _paid;

    /// <summary>
    /// Resets both the cooldown and the refund count, then returns the description fragment with
    /// the refund shown as, for example, 0.45.
    /// </summary>
    internal string Forge()
    {
        _readyAt = 0f;
        _paid    = 0;
        return ", a brass butt stroke that buys back " +
               Refund.ToString("0.0#", CultureInfo.InvariantCulture) +
               " s of the wind for every body it folds";
    }
    internal void Forget() { _readyAt = 0f; _paid = 0; }

    /// <summary>A new charge was set down, so the refund starts over.</summary>
    internal void Wound() { _paid = 0; }

    /// <summary>
    /// One stroke. The reload refund only applies when a reload is actually running.
    /// </summary>
    internal void Strike(Player player, ItemDrop.ItemData item, Player.MinorActionData wind)
    {
        if (player == null || item == null) return;
        // The cooldown is checked before stamina, so a stroke on cooldown costs nothing and gives
        // no message.
        if (Time.time < _readyAt)
        {
            return;
        }
        if (!player.HaveStamina(Stamina))
        {
            LegendKit.Say(player, "legend_pipe_stock_tired");
            return;
        }
        // Stamina and cooldown are taken before anything is found, so a stroke that hits nothing
        // still costs them.
        player.UseStamina(Stamina);
        _readyAt = Time.time + Cooldown;

        Vector3 at  = player.transform.position;
        // Aim direction flattened to the ground plane, with the player's forward passed as the
        // fallback.
        Vector3 dir = JarlPowers.Flat(player.GetAimDir(player.GetCenterPoint()), player.transform.forward);
        OdinsTwinBlades.Show(Swing, at);

        float r = Range * LegendGrowth.Reach(item);
        // Half the cone, since Vector3.Angle measures from the centre line: 110° gives 55° either
        // side.
        float arc = Angle * 0.5f;
        HitData.DamageTypes dmg = new()
        {
            m_blunt = LegendKit.Roll(player, item, Share)
        };
        var hit = new List<Character>(16);
        // The search sphere is centred 0.4 r ahead, so with r 3.4 it sits 1.36 m forward and
        // reaches about 4.8 m ahead and about 2 m behind; the angle test trims it to the cone.
        OdinsTwinBlades.Around(player, at + dir * r * 0.4f, r, hit);
        int struck = 0;
        foreach (Character c in hit)
        {
            Vector3 to = c.transform.position - at;
            to.y = 0;
            // Bodies within 1 m horizontally are struck whatever their bearing; farther ones must
            // be inside the cone.
            if (to.sqrMagnitude > 1f && Vector3.Angle(dir, to) > arc) continue;
            JarlPowers.Strike(player, item, c, dmg, Push, Stagger, dir);
            LegendFx.Show(Look, c.GetCenterPoint(), Quaternion.identity, LegendFx.Big(0.7f, 1f), 0f, FxNear.Push);
            OdinsTwinBlades.Show(Sound, c.GetCenterPoint());
            struck++;
        }
        if (struck == 0) return;

        // The refund is for bodies folded, capped per reload.
        int owed = Mathf.Min(struck, Mathf.Max(0, Most - _paid));
        // With no reload running (wind null) the stroke still does damage, but _paid is left
        // unchanged.
        if (owed <= 0 || wind == null || Refund <= 0f) return;
        _paid += owed;
        // Each owed body moves the reload forward by Refund, kept 0.05 s short of the end so the
        // refund alone never completes the reload. For example, duration 3, time 2.5, owed 2: 2.5
        // + 0.9 = 3.4, cut to 2.95.
        wind.m_time = Mathf.Min(wind.m_duration - 0.05f, wind.m_time + Refund * owed);
        LegendKit.Say(player, "legend_pipe_stock_paid", owed);
    }

    internal string Describe(ItemDrop.ItemData item) =>
        Loc.T("legend_power_pipe_stock",
              Mathf.RoundToInt(LegendKit.Might(item) * Share).ToString(CultureInfo.InvariantCulture),
              Refund.ToString("0.0#", CultureInfo.InvariantCulture),
              Most.ToString(CultureInfo.InvariantCulture));

    internal float Share = 0.85f;
    internal float Range = 3.4f;
    internal float Angle = 110f;
    internal float Push = 120f;
    internal float Stagger = 4f;
    internal float Stamina = 14f;
    internal float Cooldown = 0.7f;
    internal float Refund = 0.45f;
    internal int Most = 4;
    internal string Swing = "sfx_goblinbrute_clubswing";
    internal string Sound = "sfx_stonegolem_attack_hit";
    internal string Look = "vfx_clubhit";
}

/// <summary>
/// Several slugs biting inside a time window arm the barrel; the next shot then looses a
/// fan of shards along its track.
/// </summary>
[PublicAPI]
internal sealed class Haglskot
{
    /// <summary>
    /// Shard prefab cloned in Forge; while it is null, Scatter does nothing.
    /// </summary>
    [NotNull] internal GameObject Made;

    /// <summary>
    /// _struck counts bites in the current run, _until is when the run lapses, and _armed means the
    /// next shot scatters.
    /// </summary>
    int   _struck;
    float _until;
    bool  _armed;

    internal bool Armed => _armed;

    internal string Forge(Legend legend)
    {
        _struck = 0; _until = 0f; _armed = false;
        // The clone's name ends with the same suffix as Thrymludr.HailTail.
        Made = LegendKit.Clone(legend.Prefab + "_Hail", Source, legend.HaloColour, 2.6f, 0f);
        if (Made == null) return "";
        var p = Made.GetComponent<Projectile>();
        // Shards fly straight, do no area damage, hit along a narrow ray and pass over water.
        p.m_gravity        = 0f;
        p.m_aoe            = 0f;
        p.m_rayRadius      = 0.2f;
        p.m_canHitWater    = false;
        // The marker lets Thrymludr.Biting raise Quiet while these shards hit. The presence check
        // avoids adding it twice.
        if (Made.GetComponent<ThrymludrQuiet>() == null) Made.AddComponent<ThrymludrQuiet>();
        return ", and " + Hits.ToString(CultureInfo.InvariantCulture) +
               " slugs that all bite run the barrel hot for a load of hail shot";
    }
    internal void Forget() { _struck = 0; _until = 0f; _armed = false; }

    /// <summary>
    /// A slug bit. The charge only warms when several bite inside
    /// <see cref="Window"/>; otherwise the count starts over.
    /// </summary>
    internal void Landed(Player player, ItemDrop.ItemData item)
    {
        // While armed, bites are not counted, so the count cannot run ahead of the pending
        // scatter.
        if (_armed || player == null || item == null) return;
        // Each bite extends the run by Window from now, so the limit applies between bites. With
        // Window 9, bites at 0, 8 and 16 s still count as three: the lapse time moves to 9, then
        // 17.
        if (Time.time > _until) _struck = 0;
        _struck++;
        _until = Time.time + Window;
        // At least two bites are needed even if Hits is set lower.
        if (_struck < Mathf.Max(2, Hits)) return;
        _struck = 0;
        _armed  = true;
        LegendKit.Say(player, "legend_pipe_hail_hot");
    }

    /// <summary>
    /// Looses the armed fan of shards from <paramref name="from"/> along <paramref name="dir"/>.
    /// </summary>
    internal void Scatter(Player player, ItemDrop.ItemData item, Vector3 from, Vector3 dir)
    {
        if (!_armed || Made == null || player == null || item == null) return;
        // Disarmed before firing, so one arming yields one scatter.
        _armed  = false;
        _struck = 0;
        HitData.DamageTypes dmg = JarlPowers.Of(Element, LegendKit.Roll(player, item, Share));

        // A spread across the track, a little off-centre each.
        Vector3 right = Vector3.Cross(Vector3.up, dir);
        for (int n = Mathf.Max(1, Shards), i = 0; i < n; i++)
        {
            // an even arrowhead either side of centre, however many shards are asked for
            float t     = n == 1 ? 0.5f : (float)i / (n - 1);
            float yaw   = Mathf.Lerp(-Cone, Cone, t) + UnityEngine.Random.Range(-2.5f, 2.5f);
            float pitch = UnityEngine.Random.Range(-4f, 4f);
            // Yaw turns about world up and pitch about the cross axis, each with a few degrees of
            // random jitter.
            Vector3 shot = Quaternion.AngleAxis(yaw, Vector3.up) * Quaternion.AngleAxis(pitch, right) * dir;
            // Every shard carries the same rolled damage, and Life is its lifetime.
            LegendKit.Shoot(Made, player, item, from, shot, Speed, dmg, Push, Life);
        }
        LegendFx.Show(Look, from, Quaternion.LookRotation(dir), LegendFx.Big(0.8f, 1.2f), 0f, FxNear.Push);
        OdinsTwinBlades.Show(Sound, from);
        LegendKit.Shout(player, "legend_pipe_hail_loosed");
    }

    internal string Describe(ItemDrop.ItemData item) =>
        Loc.T("legend_power_pipe_hail",
              Hits.ToString(CultureInfo.InvariantCulture),
              Shards.ToString(CultureInfo.InvariantCulture),
              Mathf.RoundToInt(LegendKit.Might(item) * Share).ToString(CultureInfo.InvariantCulture),
              Mathf.RoundToInt(Window).ToString(CultureInfo.InvariantCulture));

    internal int Hits = 3;
    internal float Window = 9f;
    internal int Shards = 9;
    internal float Share = 0.28f;
    internal float Cone = 22f;
    internal float Speed = 70f;
    internal float Life = 0.8f;
    internal float Push = 30f;
    internal string Source = "projectile_splitner_lightning";
    internal string Look = "vfx_bow_fire";
    internal string Sound = "sfx_staffthunderblood_cast";
    internal HitData.DamageType Element = HitData.DamageType.Frost;
}

/// <summary>
/// Hold the form key with the crossbow loaded and it looses a great piercing bolt, followed
/// by a row of lightning strikes walking along its line.
/// </summary>
[PublicAPI]
internal sealed class Gjallarskot
{
    /// <summary>
    /// Sky is the lightning prefab for the strikes along the line. If it is null, Answer stops at
    /// once, but the bolt still flies.
    /// </summary>
    [NotNull] internal GameObject Made;
    [CanBeNull] internal GameObject Sky;

    float _readyAt;
    /// <summary>
    /// Time of the last charge hum, used to space hums at least 0.5 s apart.
    /// </summary>
    float _lastHum;

    internal bool Ready => Time.time >= _readyAt;

    internal string Forge(Legend legend)
    {
        _readyAt = 0f;
        _lastHum = 0f;
        Made = LegendKit.Clone(legend.Prefab + "_Gjall", Source, legend.HaloColour, 4.5f, 8f);
        if (Made == null) return "";
        var p = Made.GetComponent<Projectile>();
        p.m_gravity             = 0f;
        p.m_drag                = 0f;
        p.m_aoe                 = 0f;
        p.m_rayRadius           = 0.5f;
        // The bolt stops only on terrain and does not linger after hits, so it carries on past
        // bodies. Loose tracks which ones it has already marked.
        p.m_onlyStopOnTerrain   = true;
        p.m_stayAfterHitStatic  = false;
        p.m_stayAfterHitDynamic = false;
        p.m_canHitWater         = false;
        // The visual size is enlarged uniformly by Scale.
        Made.transform.localScale = Vector3.one * Scale;

        Sky = LegendKit.Clone(legend.Prefab + "_GjallBolt", Bolt, legend.HaloColour, 3f, 4f);
        // Marked like the shards, so its hits also raise Quiet.
        if (Sky != null && Sky.GetComponent<ThrymludrQuiet>() == null) Sky.AddComponent<ThrymludrQuiet>();
        return ", and a full bar held on the form key seats the great crystal for the Gjallarskot";
    }

    internal void Forget() { _readyAt = 0f; _lastHum = 0f; }

    /// <summary>The charge rises in the crystal while the key is held.</summary>
    internal void Hum(Player player, float held)
    {
        // No hum in the first 0.05 s of holding, or within 0.5 s of the previous hum.
        if (player == null || string.IsNullOrEmpty(Charge) || held <= 0.05f || Time.time - _lastHum < 0.5f) return;
        _lastHum = Time.time;
        OdinsTwinBlades.Hand(Charge, player.GetCenterPoint() + player.transform.forward * 0.8f);
    }

    /// <summary>
    /// Looses the bolt along the player's view. Returns false when it cannot fire, without
    /// taking the stamina or the charge.
    /// </summary>
    internal bool Loose(Player player, ItemDrop.ItemData item)
    {
        // This and the stamina check below come before stamina use and the cooldown.
        if (Made == null || player == null || item == null || !Ready) return false;
        if (!player.HaveStamina(Stamina))
        {
            LegendKit.Say(player, "legend_pipe_gjall_tired");
            return false;
        }
        player.UseStamina(Stamina);
        _readyAt = Time.time + Cooldown;

        // Falls back to the body transform when the player has no eye transform.
        Transform eye = player.m_eye != null ? player.m_eye : player.transform;
        Vector3 dir = eye.forward;
        // Spawned 0.9 m ahead of the eye along the view.
        Vector3 from = eye.position + dir * 0.9f;
        // Damage is the weapon's own damage scaled by Share times a random skill factor, not
        // LegendKit.Roll as the other powers use.
        HitData.DamageTypes dmg = item.GetDamage();
        dmg.Modify(Share * player.GetRandomSkillFactor(item.m_shared.m_skillType));
        float r = Range * LegendGrowth.Reach(item);

        // Lifetime is reach over speed, so the bolt stops near the reach: 140 / 130 ≈ 1.08 s at
        // Reach 1.
        Projectile p = LegendKit.Shoot(Made, player, item, from, dir, Speed, dmg, Push, r / Speed);
        if (p == null) return false;

        // each foe the bolt passes through is marked once per flight
        var through = new HashSet<Character>();
        // The closure captures this flight's set, so each shot starts with an empty record of
        // bodies passed.
        p.m_onHit = (met, point, water) => Rang(player, item, met, point, through);

        LegendFx.Show(Launch, from, Quaternion.LookRotation(dir), LegendFx.Big(0.9f, 1.4f), 0f, FxNear.Push);
        OdinsTwinBlades.Show(Sound, from);
        // The strike sequence is passed as an enumerator to Supporters.Run and plays after Loose
        // returns.
        Supporters.Run(Answer(player, item, from, dir, r));
        // Clears the crossbow's loaded state, so the great bolt uses up the loaded shot.
        player.ResetLoadedWeapon();
        LegendKit.Shout(player, "legend_pipe_gjall_loosed");
        Plugin.Detail($"Supporter legendaries: the Gjallarskot rang out to {Mathf.RoundToInt(r)} m.");
        return true;
    }

    /// <summary>
    /// A foe met along the line gets the landing effect, once per flight.
    /// </summary>
    void Rang(Player player, ItemDrop.ItemData item, Collider met, Vector3 point,
              HashSet<Character> through)
    {
        if (player == null || item == null) return;
        Character c = LegendKit.Struck(met);
        // Struck bodies that are not foes are ignored. HashSet.Add returns false for a body
        // already marked, so each foe gets the effect once.
        if (c == null || !LegendPowers.Foe(player, c) || !through.Add(c)) return;
        LegendFx.Show(Land, c.GetCenterPoint(), Quaternion.identity, LegendFx.Big(0.35f, 0.5f), 2.5f, FxNear.Push);
    }

    /// <summary>Lightning strikes walking along the bolt's line, one after another.</summary>
    IEnumerator Answer(Player player, ItemDrop.ItemData item, Vector3 from, Vector3 dir, float reach)
    {
        int many = Mathf.Max(0, Bolts);
        if (Sky == null || many == 0) yield break;
        // Spacing by many + 1 keeps strikes inside the line's ends: reach 140 with six strikes
        // lands them at 20, 40 … 120 m.
        float step = reach / (many + 1);
        HitData.DamageTypes bite = new() { m_lightning = LegendKit.Roll(player, item, BoltShare) };
        for (int i = 1; i <= many; i++)
        {
            // The wait comes before each strike, at least 0.02 s.
            yield return new WaitForSeconds(Mathf.Max(0.02f, Gap));
            // Each step rechecks the player, so a death or removal mid-sequence stops the
            // remaining strikes.
            if (player == null || player.IsDead() || item == null) yield break;
            Vector3 point = LegendKit.Ground(from + dir * (step * i));
            LegendKit.SkyBolt(Sky, player, item, point, bite, 60f, Height);
        }
    }

    internal string Describe(ItemDrop.ItemData item, Legend legend)
    {
        // Shows 12 when the legend has no bar to read the full count from.
        int full = legend != null && legend.Bar != null ? legend.Bar.Full : 12;
        return Loc.T("legend_power_pipe_gjall",
            full.ToString(CultureInfo.InvariantCulture),
            Mathf.RoundToInt(LegendKit.Might(item) * Share).ToString(CultureInfo.InvariantCulture),
            Mathf.RoundToInt(Range * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture),
            Bolts.ToString(CultureInfo.InvariantCulture),
            Mathf.RoundToInt(Cooldown).ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Seconds the form key must be held; Thrymludr.Great uses at least 0.2 s.
    /// </summary>
    internal float Hold = 1.3f;
    internal float Share = 3.2f;
    internal float Range = 140f;
    internal float Speed = 130f;
    internal float Scale = 2.6f;
    internal float Push = 220f;
    internal int Bolts = 6;
    internal float BoltShare = 0.5f;
    internal float Gap = 0.09f;
    internal float Height = 22f;
    internal float Stamina = 35f;
    internal float Cooldown = 22f;
    internal string Source = "DvergerArbalest_projectile";
    internal string Bolt = "staff_lightning_projectile";
    internal string Charge = "fx_charred_firestaff_chargeup";
    internal string Launch = "fx_dynamite_explosion";
    internal string Sound = "sfx_bombdynamite_explosion";
    internal string Land = "fx_frozenking_chain_ground_impact_1";
    internal HitData.DamageType Element = HitData.DamageType.Frost;
}

/// <summary>Patches shared by the pipe's wielder, its shaft and the shots it looses.</summary>
[HarmonyPatch]
[PublicAPI]
internal static class Thrymludr
{
    /// <summary>
    /// Name suffixes that match the clones made by Haglskot and Gjallarskot.
    /// </summary>
    internal const string SlugTail  = "_Slug";
    internal const string HailTail  = "_Hail";
    internal const string GjallTail = "_Gjall";
    internal const string SkyTail   = "_GjallBolt";

    /// <summary>
    /// Accessor for the player's private action queue. Winding checks it for null before use.
    /// </summary>
    static readonly AccessTools.FieldRef<Player, List<Player.MinorActionData>> Queue =
        SafeAccess.FieldRef<Player, List<Player.MinorActionData>>("m_actionQueue");

    /// <summary>
    /// Set by Biting before a projectile hit and cleared by Bitten after it.
    /// </summary>
    static bool _quiet;
    internal static bool Quiet => _quiet;

    static T Power<T>(Legend legend, string name) where T : class =>
        LegendLibrary.StateOf<T>(legend, name);

    /// <summary>Destroys an object made here, through the network scene when it is networked.</summary>
    internal static void Unmake([CanBeNull] GameObject made)
    {
        if (made == null) return;
        var nv = made.GetComponent<ZNetView>();
        // A valid networked object is destroyed through the network scene; any other object goes
        // through plain Unity destroy.
        if (nv != null && nv.IsValid() && ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(made);
            return;
        }
        UnityEngine.Object.Destroy(made);
    }

    /// <summary>True on the local player's drawn thunder pipe this mod forged.</summary>
    static bool Mine([CanBeNull] Player player, out ItemDrop.ItemData held, out Legend legend)
    {
        held = null;
        legend = null;
        // Only the local player counts; any other player returns false with both outputs null.
        if (player == null || player != Player.m_localPlayer) return false;
        held = player.GetCurrentWeapon();
        legend = held != null ? SupporterLegendaries.Of(held) : null;
        // Only weapons whose attack needs a reload qualify.
        if (legend == null || held.m_shared == null || held.m_shared.m_attack == null ||
            !held.m_shared.m_attack.m_requiresReload) return false;
        // True if the legend carries any one of the five pipe powers.
        return Power<ThunderSlug>(legend, "thunder_slug") != null ||
               Power<LanternFlare>(legend, "lantern_flare") != null ||
               Power<StockSmash>(legend, "stock_smash") != null ||
               Power<Haglskot>(legend, "haglskot") != null ||
               Power<Gjallarskot>(legend, "gjallarskot") != null;
    }

    /// <summary>The crossbow's reload action, or null while nothing is winding.</summary>
    static Player.MinorActionData Winding(Player player)
    {
        if (Queue == null || player == null) return null;
        List<Player.MinorActionData> queue = Queue(player);
        if (queue == null) return null;
        // Returns the first reload action with a positive duration. The positive duration also
        // keeps the division in Wind safe.
        for (int i = 0; i < queue.Count; i++)
        {
            Player.MinorActionData a = queue[i];
            if (a != null && a.m_type == Player.MinorActionData.ActionType.Reload && a.m_duration > 0f) return a;
        }
        return null;
    }

    // ------------------------------------------------------------------
    // the drive: the lantern flare is met in the crossbow's reload window, the ram in its keys
    // ------------------------------------------------------------------

    static Player.MinorActionData _wind;
    static bool _flared;
    static float _keyHeld;
    static bool _saidReady;

    internal static void Tick()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        // When the pipe is not in hand, all drive state is cleared, so switching back starts
        // fresh.
        if (!Mine(player, out ItemDrop.ItemData held, out Legend legend))
        {
            Rest();
            return;
        }
        // An exception is logged here rather than passed out of Tick.
        try
        {
            Wind(player, held, legend);
            Great(player, held, legend);
        }
        catch (Exception ex)
        {
            LegendKit.Warn("the thunder pipe lost its place", ex);
        }
    }

    static void Rest()
    {
        _wind = null;
        _flared = false;
        _keyHeld = 0f;
        _saidReady = false;
    }

    /// <summary>
    /// The crossbow is reloading: once the reload passes the flare's point, the flare vents.
    /// A new reload re-arms it.
    /// </summary>
    static void Wind(Player player, ItemDrop.ItemData held, Legend legend)
    {
        Player.MinorActionData wind = Winding(player);
        if (wind == null)
        {
            _wind = null;
            _flared = false;
            return;
        }
        // A different action object means a new reload, so the flare re-arms.
        if (!ReferenceEquals(wind, _wind))
        {
            _wind = wind;
            _flared = false;
            // a fresh charge means the butt-stroke's refund starts over for it
            Power<StockSmash>(legend, "stock_smash")?.Wound();
        }
        LanternFlare lantern = Power<LanternFlare>(legend, "lantern_flare");
        if (lantern == null || _flared) return;
        // With a 2 s reload and At 0.45, the flare vents once m_time reaches 0.9 s. A butt-stroke
        // refund that moves m_time forward can also carry it past that point.
        if (wind.m_time / wind.m_duration < Mathf.Clamp01(lantern.At)) return;
        _flared = true;
        lantern.Vent(player, held);
    }

    /// <summary>
    /// Hold the form key with the crossbow loaded and the great bolt comes loose. The charge
    /// is only spent when the bolt is away.
    /// </summary>
    static void Great(Player player, ItemDrop.ItemData held, Legend legend)
    {
        Gjallarskot great = Power<Gjallarskot>(legend, "gjallarskot");
        if (great == null || great.Made == null)
        {
            _keyHeld = 0f;
            return;
        }
        bool ready = player.IsWeaponLoaded() && !player.InAttack() && !player.IsDead() &&
                     !player.IsSwimming() && !player.IsTeleporting() && !player.IsStaggering() &&
                     !LegendKit.Busy(player);
        // If the gate refuses, the hold and the seating line both start over.
        if (!LegendHold.Gate(player, "Thrymludr", ready, great.Ready, "the crossbow is not loaded"))
        {
            _keyHeld = 0f;
            _saidReady = false;
            return;
        }
        _keyHeld += Time.deltaTime;
        great.Hum(player, _keyHeld);
        // With Hold 1.3, the seating line plays at 0.65 s and the bolt fires at 1.3 s.
        float need = Mathf.Max(0.2f, great.Hold);
        if (!_saidReady && _keyHeld >= need * 0.5f)
        {
            _saidReady = true;
            LegendKit.Say(player, "legend_pipe_gjall_seating");
        }
        if (_keyHeld < need) return;
        // Reset before Loose, so a failed attempt needs a full new hold.
        _keyHeld = 0f;
        _saidReady = false;
        bool loosed = great.Loose(player, held);
        LegendHold.Loosed("Thrymludr", loosed);
        // The charge is spent only when Loose reports that the bolt is away.
        if (loosed) LegendCharge.Spend();
    }

    /// <summary>RMB with the crossbow not loaded is the butt-stroke.</summary>
    [HarmonyPrefix, HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    [UsedImplicitly]
    static void Butt(Player __instance, bool secondaryAttack)
    {
        // As a prefix this runs before SetControls, on the local player's secondary-attack input
        // only.
        if (!secondaryAttack || __instance == null || __instance != Player.m_localPlayer) return;
        if (!Mine(__instance, out ItemDrop.ItemData held, out Legend legend)) return;
        StockSmash stock = Power<StockSmash>(legend, "stock_smash");
        // The stroke needs the stroke power, an unloaded crossbow and a free, living player on
        // foot.
        if (stock == null || __instance.IsWeaponLoaded() ||
            __instance.IsDead() || __instance.InAttack() || __instance.InDodge() ||
            __instance.IsStaggering() || __instance.IsAttached() || __instance.IsSwimming() ||
            __instance.IsTeleporting()) return;
        try
        {
            // The running reload, or null, is passed in so the stroke can refund time into it.
            stock.Strike(__instance, held, Winding(__instance));
        }
        catch (Exception ex)
        {
            LegendKit.Warn("the butt stroke went wide", ex);
        }
    }

    /// <summary>
    /// A shot from the local player's thunder pipe has just been set up; the thunder slug
    /// takes it from here. Postfix: it needs the velocity Setup just resolved.
    /// </summary>
    [HarmonyPostfix, HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
    [UsedImplicitly]
    static void Fired(Projectile __instance, Character owner,
                      Vector3 velocity, [CanBeNull] ItemDrop.ItemData item)
    {
        // Only the local player's shots that LegendEnergy recognises go further.
        if (__instance == null || item == null || owner == null ||
            owner != Player.m_localPlayer || !LegendEnergy.IsEnergy(__instance)) return;
        // The shot must come from the item the player is holding right now, matched by reference.
        if (!(owner is Player player) || !Mine(player, out ItemDrop.ItemData held, out Legend legend) ||
            !ReferenceEquals(held, item)) return;
        try
        {
            ThunderSlug slug = Power<ThunderSlug>(legend, "thunder_slug");
            // The hail power is passed along too; it may be null when the legend does not have it.
            slug?.Loose(player, item, __instance, velocity, Power<Haglskot>(legend, "haglskot"));
        }
        catch (Exception ex)
        {
            LegendKit.Warn("the thunder pipe misfired", ex);
        }
    }

    // ------------------------------------------------------------------
    // while one of this file's shards or bolts is hitting, Quiet is true
    // ------------------------------------------------------------------

    [HarmonyPrefix, HarmonyPatch(typeof(Projectile), "OnHit")]
    [UsedImplicitly]
    static void Biting(Projectile __instance)
    {
        // True only while the hitting projectile carries the marker added in Haglskot.Forge or
        // Gjallarskot.Forge.
        _quiet = __instance != null &&
            __instance.GetComponent<ThrymludrQuiet>() != null;
    }

    [HarmonyPostfix, HarmonyPatch(typeof(Projectile), "OnHit")]
    [UsedImplicitly]
    static void Bitten()
    {
        _quiet = false;
    }
}

/// <summary>
/// The wield - Thrymludr (thunder pipe).
/// </summary>
[PublicAPI]
internal abstract class PipeClass : LegendPowerClass
{
    /// <summary>
    /// A power that makes a new network prefab works only on a shipped legendary, not in a slot.
    /// </summary>
    static protected bool Shipped(Legend legend, string name, List<string> problems)
    {
        // A slot of 0 or less is treated as a shipped legendary and accepted; otherwise a problem
        // is recorded and the power is refused.
        if (legend.Slot <= 0) return true;
        problems.Add($"legend {legend.Id} {name} makes a new network prefab, " +
                     "so it works only on a shipped legendary, not in a slot");
        return false;
    }

    /// <summary>
    /// Reads a configured number, falling back to the current value, then clamps it to the given
    /// range.
    /// </summary>
    static protected float Num(Dictionary<string, object> p, string key, float now, float low, float high) =>
        Mathf.Clamp(LegendDefinitions.Num(p, key, now), low, high);

    /// <summary>
    /// The same for integers: for example, a configured pierce of 20 becomes 12.
    /// </summary>
    static protected int Int(Dictionary<string, object> p, string key, int now, int low, int high) =>
        Mathf.Clamp(LegendDefinitions.Int(p, key, now), low, high);
}

/// <summary>
/// The wield - Thrymludr (thunder pipe).
/// </summary>
[PublicAPI]
internal sealed class ThunderSlugClass : PipeClass
{
    internal const string Key = "thunder_slug";

    internal override string Name => Key;

    /// <summary>
    /// Returns null, with a problem recorded, on a slotted legend. Otherwise it builds the slug
    /// state from the defaults plus clamped overrides.
    /// </summary>
    internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
    {
        // a new network prefab - shipped legendaries only, never a slot pool
        if (!Shipped(legend, Key, problems)) return null;

        var state = new ThunderSlug();
        state.Share    = Num(p, "share", state.Share, 0f, 6f);
        state.Speed    = Num(p, "speed", state.Speed, 20f, 250f);
        state.Pierce   = Int(p, "pierce", state.Pierce, 1, 12);
        state.Push     = Num(p, "push", state.Push, 0f, 500f);
        state.Recoil   = Num(p, "recoil", state.Recoil, 0f, 60f);
        state.Scale    = Num(p, "scale", state.Scale, 0.5f, 5f);
        state.Range    = Num(p, "range", state.Range, 10f, 200f);
        // String settings are taken as given, with no range check.
        state.Source   = LegendDefinitions.Str(p, "source", state.Source);
        state.Flash    = LegendDefinitions.Str(p, "flash", state.Flash);
        state.Report   = LegendDefinitions.Str(p, "report", state.Report);
        state.Hit      = LegendDefinitions.Str(p, "hit", state.Hit);
        return state;
    }

    internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared,
                                   Legend legend, object state)
    {
        // Returns an empty fragment when the state is not a slug.
        return state is ThunderSlug here ? here.Forge(legend) : "";
    }

    internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
    {
        // Empty when the state is not a slug or its prefab was not made, so a failed forge adds no
        // description.
        return state is ThunderSlug here && here.Made != null ? here.Describe(item) : "";
    }
}
