/*
 * Three supporter powers for legendary items. Each hub class reads a power's settings from a
 * parameter dictionary into a new power object. That object comes back as untyped state to the
 * hub's Forge and Describe calls, which forward to the power's own Forge and Describe. The Wild
 * Hunt and Raven's Scatter are driven through Tick, which sums Time.deltaTime or checks
 * button-down and button-up, so it is built for one call per frame. The Wild Hunt waits for a full
 * charge bar and a long enough hold, then summons wolves and strikes enemies around the caller.
 * Raven's Scatter fires a fan of projectiles on the secondary button; the Hall Horn counts biting
 * flights through Bit and strikes around the first target on every Nth one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

// -------------------------------------------------------------------------
// Hub classes for three supporter legendaries: each reads its settings,
// adds its line to the forged description and describes its power.
// -------------------------------------------------------------------------

internal sealed class WildHuntClass : JarlHubClass
{
    internal const string Key = "wild_hunt";
    internal override string Name { get { return Key; } }

    /// <summary>
    /// Starts from the WildHunt field defaults and reads each setting from p by key, passing the
    /// current default and the literal bounds to Count, Clamp or Str. The problems list is not
    /// touched here. The returned object becomes the state that Forge and Describe receive.
    /// </summary>
    internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
    {
        WildHunt h = new WildHunt();
        h.Hold   = Clamp(p, "hold",        h.Hold,   0.2f, 5f);
        h.Wolves = Count(p, "wolves",      h.Wolves, 1, 5);
        h.GrownWolves = Count(p, "grown_wolves", h.GrownWolves, 1, 5);
        h.Most       = Count(p, "most",          h.Most,         1, 5);
        h.Life   = Clamp(p, "life",        h.Life,   3f, 120f);
        h.Radius = Clamp(p, "radius",      h.Radius, 1f, 30f);
        h.Share  = Clamp(p, "share",       h.Share,  0f, 3f);
        h.Push    = Clamp(p, "push",        h.Push,    0f, 500f);
        h.Stagger = Clamp(p, "stagger",     h.Stagger, 0f, 20f);
        h.Wolf   = LegendDefinitions.Str(p, "wolf",    h.Wolf);
        h.Rise   = LegendDefinitions.Str(p, "rise",    h.Rise);
        h.Look   = LegendDefinitions.Str(p, "look",    h.Look);
        h.Sound  = LegendDefinitions.Str(p, "sound",   h.Sound);
        h.Hit    = LegendDefinitions.Str(p, "hit",     h.Hit);
        // The fallback passed to Bite here is the fixed Lightning type, whereas the other two hubs
        // pass legend.Element.
        h.Element = LegendDefinitions.Bite(LegendDefinitions.Str(p, "element", "lightning"), HitData.DamageType.Lightning);
        return h;
    }

    internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
    {
        // Any state that is null or not a WildHunt yields an empty description line instead of an
        // exception; the same pattern is used in every Forge and Describe below.
        WildHunt h = state as WildHunt;
        return h == null ? "" : h.Forge(legend);
    }

    internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
    {
        WildHunt h = state as WildHunt;
        return h == null ? "" : h.Describe(item, legend);
    }
}

internal sealed class RavenScatterClass : JarlHubClass
{
    internal const string Key = "raven_scatter";
    internal override string Name { get { return Key; } }

    internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
    {
        RavenScatter r = new RavenScatter();
        r.Bolts    = Count(p, "bolts",    r.Bolts, 1, 15);
        r.Spread   = Clamp(p, "spread",   r.Spread, 0f, 120f);
        r.Range    = Clamp(p, "range",    r.Range, 2f, 60f);
        r.Share    = Clamp(p, "share",    r.Share, 0f, 3f);
        r.Radius   = Clamp(p, "radius",   r.Radius, 0f, 6f);
        r.Push     = Clamp(p, "push",     r.Push, 0f, 500f);
        r.Stamina  = Clamp(p, "stamina",  r.Stamina, 0f, 200f);
        r.Cooldown = Clamp(p, "cooldown", r.Cooldown, 0.2f, 60f);
        // Unlike the Wild Hunt, an unresolved element name falls back to the legend's own element.
        r.Element  = LegendDefinitions.Bite(LegendDefinitions.Str(p, "element", "lightning"), legend.Element);
        r.Feathers = LegendDefinitions.Str(p, "feathers", r.Feathers);
        r.Sound    = LegendDefinitions.Str(p, "sound",    r.Sound);
        r.Hit      = LegendDefinitions.Str(p, "hit",      r.Hit);
        r.Bite     = LegendDefinitions.Str(p, "bite",     r.Bite);
        return r;
    }

    internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
    {
        RavenScatter r = state as RavenScatter;
        return r == null ? "" : r.Forge();
    }

    internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
    {
        RavenScatter r = state as RavenScatter;
        return r == null ? "" : r.Describe(item, legend);
    }
}

internal sealed class HallHornClass : JarlHubClass
{
    internal const string Key = "hall_horn";
    internal override string Name { get { return Key; } }

    internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
    {
        HallHorn h = new HallHorn();
        // Every is the number of distinct biting flights per horn blow, read with bounds 1 to 50.
        h.Every   = Count(p, "every",   h.Every, 1, 50);
        h.Radius  = Clamp(p, "radius",  h.Radius, 1f, 30f);
        h.Share   = Clamp(p, "share",   h.Share, 0f, 3f);
        h.Push    = Clamp(p, "push",    h.Push, 0f, 500f);
        h.Stagger = Clamp(p, "stagger", h.Stagger, 0f, 20f);
        h.Scale   = Clamp(p, "scale",   h.Scale, 0.2f, 10f);
        h.Element = LegendDefinitions.Bite(LegendDefinitions.Str(p, "element", "fire"), legend.Element);
        h.Look    = LegendDefinitions.Str(p, "look",  h.Look);
        h.Sound   = LegendDefinitions.Str(p, "sound", h.Sound);
        h.Hit     = LegendDefinitions.Str(p, "hit",   h.Hit);
        return h;
    }

    internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
    {
        HallHorn h = state as HallHorn;
        return h == null ? "" : h.Forge();
    }

    internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
    {
        HallHorn h = state as HallHorn;
        return h == null ? "" : h.Describe(item, legend);
    }
}

// -------------------------------------------------------------------------
// The Wild Hunt.
// -------------------------------------------------------------------------

internal sealed class WildHunt
{
    /// <summary>
    /// Hold is the seconds the attack or form key must stay down. Wolves and GrownWolves are the
    /// pack size before and after full growth, and Most caps the count and is also handed to
    /// Summon.
    /// </summary>
    internal float  Hold     = 0.8f;
    internal int    Wolves   = 2;
    internal int    GrownWolves = 3;
    internal int    Most     = 3;
    internal float  Life     = 25f;
    internal float  Radius   = 9f;
    internal float  Share    = 0.6f;
    internal float  Push     = 90f;
    internal float  Stagger  = 2f;
    internal string Wolf     = "Wolf_spiritcaller";
    internal string Rise     = "fx_summon_spirit_spawn";
    internal string Look     = "fx_eikthyr_stomp";
    internal string Sound    = "sfx_staffspiritcaller_cast";
    internal string Hit      = "fx_lightningweapon_hit";
    internal HitData.DamageType Element = HitData.DamageType.Lightning;

    /// <summary>
    /// _pressed sums held seconds, _tried latches once a call was attempted for the current press,
    /// and _warned keeps the missing-wolf warning to a single log line.
    /// </summary>
    private float _pressed;
    private bool  _tried;
    private bool  _warned;

    // Does this legend's bar release on the form key rather than a held attack?
    private static bool ByKey(Legend legend)
    {
        return legend != null && legend.Bar != null && legend.Bar.Release == "hold_key";
    }

    internal string Forge(Legend legend)
    {
        // Setting _tried here means a button already held when the item is forged must be released
        // before the hunt can be called.
        _pressed = 0f;
        _tried = true;
        return ByKey(legend)
            ? ", and a full bar with the form key held calls the Wild Hunt"
            : ", and a full bar held on attack calls the Wild Hunt";
    }

    // A full bar and the attack held for Hold seconds call the hunt; the
    // press must be released before it can call again.
    internal void Tick(Player player, ItemDrop.ItemData item, Legend legend)
    {
        if (ByKey(legend))
        {
            Keyed(player, item, legend);
            return;
        }

        bool held = Keys.Button("Attack") || Keys.Button("JoyAttack");

        // While the bar is not full, _tried mirrors the button: a press begun before the bar
        // filled counts as already tried, so the player has to release and press again.
        if (!LegendCharge.Ready)
        {
            _pressed = 0f;
            _tried = held;
            return;
        }
        // Open UI restarts the timer but leaves _tried alone, so a press that was latched stays
        // latched.
        if (Ui.Busy())
        {
            _pressed = 0f;
            return;
        }

        if (!held)
        {
            _pressed = 0f;
            _tried = false;
            return;
        }
        if (_tried) return;

        // With Hold at 0.8 and 60 frames a second, about 48 held frames reach the threshold.
        _pressed += Time.deltaTime;
        if (_pressed < Hold) return;

        // The latch is set before Call, so a failed call also waits for a release; the bar is
        // spent only when Call reports success.
        _tried = true;
        if (Call(player, item))
        {
            LegendCharge.Spend();
            LegendFlourish.Fired(legend);
            LegendHold.Loosed("the Wild Hunt", true);
            player.Message(MessageHud.MessageType.Center,
                Loc.T(LegendCharge.Key(legend, "_wild_hunt", "legend_norsaras_fang_wild_hunt")));
        }
    }

    // The keyed bar: the form key held for Hold seconds while this legend
    // is charging calls the hunt; the bar is only spent if it rose.
    private void Keyed(Player player, ItemDrop.ItemData item, Legend legend)
    {
        // These player conditions are handed to LegendHold.Gate as the free flag.
        bool free = !player.IsDead() && !player.InAttack() && !player.IsSwimming()
            && !player.IsTeleporting() && !player.IsStaggering() && !LegendKit.Busy(player);
        // Another legend charging, or a refusal by Gate, restarts the timer.
        if (LegendCharge.Charging != legend
            || !LegendHold.Gate(player, "the Wild Hunt", free, true))
        {
            _pressed = 0f;
            return;
        }

        _pressed += Time.deltaTime;
        if (_pressed < Hold) return;

        // There is no release latch on this path: after a failed call, keeping the key down tries
        // again every Hold seconds while the gate allows it.
        _pressed = 0f;
        bool rose = Call(player, item);
        LegendHold.Loosed("the Wild Hunt", rose);
        if (rose)
        {
            LegendCharge.Spend();
            player.Message(MessageHud.MessageType.Center,
                Loc.T(LegendCharge.Key(legend, "_wild_hunt", "legend_norsaras_fang_wild_hunt")));
        }
    }

    /// <summary>
    /// Shields roll from StormwingPowers.Might scaled by share and a random Blocking factor, then
    /// round; other items go to OdinsTwinBlades.Roll. Example: might 40, share 0.6 and factor 0.9
    /// give 21.6, which rounds to 22.
    /// </summary>
    private static float Bite(Player player, ItemDrop.ItemData item, float share)
    {
        if (item != null && item.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
        {
            float mood = player != null ? player.GetRandomSkillFactor(Skills.SkillType.Blocking) : 1f;
            return Mathf.Round(StormwingPowers.Might(item) * share * mood);
        }
        return OdinsTwinBlades.Roll(player, item, share);
    }

    /// <summary>
    /// Same shield split as Bite but without the random factor, for the number shown in Describe.
    /// </summary>
    private static float Might(ItemDrop.ItemData item)
    {
        if (item != null && item.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
            return StormwingPowers.Might(item);
        return OdinsTwinBlades.Might(item);
    }

    private int Pack(ItemDrop.ItemData item)
    {
        // Growth at or above 0.999 counts as fully grown and gives GrownWolves.
        return LegendGrowth.Grown(item) >= 0.999f ? GrownWolves : Wolves;
    }

    private bool Call(Player player, ItemDrop.ItemData item)
    {
        // The wolf prefab is looked up in the network scene first, then through Jotunn's
        // PrefabManager. It is only usable if it carries a Character component.
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Wolf) : null;
        if (prefab == null) prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(Wolf);
        if (prefab == null || prefab.GetComponent<Character>() == null)
        {
            if (!_warned)
            {
                _warned = true;
                Plugin.Log.LogWarning("Supporter legendaries: the game has no " + Wolf
                    + " to call for the Wild Hunt, so the bar stays full. Everything else is unaffected.");
            }
            // Returning false here means Tick never spends the bar, so it stays full.
            return false;
        }

        Vector3 feet = player.transform.position;
        // Swimming or a non-finite position ends the call before any effect plays.
        if (player.IsSwimming() || !JarlPowersFormula.Finite(feet)) return false;

        Vector3 ahead = JarlPowers.Flat(player.transform.forward, Vector3.forward);
        // Cross(up, ahead) is the caller's right on the horizontal plane; for ahead equal to +z it
        // is +x.
        Vector3 side = Vector3.Cross(Vector3.up, ahead).normalized;
        // A wolf whose spot is under liquid rises at the caller's feet
        // instead, as long as the caller stands dry.
        bool dry = Floating.GetLiquidLevel(feet, 1f, LiquidType.All) <= feet.y + 0.6f;
        // Example: a grown item with GrownWolves 3 and Most 3 calls 3 wolves; Wolves 5 with Most 3
        // still calls 3.
        int count = Mathf.Min(Pack(item), Most);
        int risen = 0;
        for (int i = 0; i < count; i++)
        {
            // Integer division widens the spots pair by pair: i = 0, 1, 2, 3 give +1.6, -1.6, +3.2
            // and -3.2 to the side, each 0.8 behind the caller.
            float side_offset = (i % 2 == 0 ? 1.6f : -1.6f) * (1 + i / 2);
            Vector3 at = feet + side * side_offset - ahead * 0.8f;
            float height;
            // The spot snaps to solid ground only when that ground is within 6 units of the
            // caller's height; otherwise it keeps the caller's height.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out height, 2)
                && Mathf.Abs(height - feet.y) <= 6f) at.y = height;
            if (Floating.GetLiquidLevel(at, 1f, LiquidType.All) > at.y + 0.6f)
            {
                // If the caller is also under liquid, this wolf is skipped. Otherwise it moves to
                // the caller's feet, so several wolves can share that spot.
                if (!dry) continue;
                at = feet;
            }

            // Only spawns that Summon reports as made count toward risen.
            if (JarlPowersFormula.Summon(prefab, player, at, ahead, Life, Most))
            {
                OdinsTwinBlades.Show(Rise, at);
                risen++;
            }
        }

        // These effects play even when no wolf rose.
        JarlPowers.Show(Look, feet + ahead * 2.5f, ahead);
        LegendFlourish.Boom(feet, Radius * LegendGrowth.Reach(item), new Color(0.45f, 0.68f, 1f));
        OdinsTwinBlades.Show(Sound, feet);

        List<Character> way = new List<Character>(32);
        OdinsTwinBlades.Around(player, player.GetCenterPoint(), Radius * LegendGrowth.Reach(item), way);
        // Damage is rolled once and the same amount strikes every enemy in the radius.
        HitData.DamageTypes striking = JarlPowers.Of(Element, Bite(player, item, Share));
        foreach (Character enemy in way)
        {
            JarlPowers.Strike(player, item, enemy, striking, Push, Stagger);
            OdinsTwinBlades.Show(Hit, enemy.GetCenterPoint());
        }

        Plugin.Detail("Supporter legendaries: the Wild Hunt rose with " + risen
            + " wolf(s) and howled across " + way.Count + ".");
        // The call counts as done, and the bar is spent, if at least one wolf rose or at least one
        // enemy was in range.
        return risen > 0 || way.Count > 0;
    }

    internal string Describe(ItemDrop.ItemData item, Legend legend)
    {
        // Describe's arguments are, in order: bar size (12 without a bar), wolf count, life,
        // scaled radius and unrandomized damage.
        int bar = legend.Bar != null ? legend.Bar.Full : 12;
        return Loc.T(LegendCharge.Key(legend, "_power_wild_hunt", "legend_norsaras_fang_power_wild_hunt"), new object[]
        {
            bar.ToString(CultureInfo.InvariantCulture),
            Mathf.Min(Pack(item), Most).ToString(CultureInfo.InvariantCulture),
            Mathf.RoundToInt(Life).ToString(CultureInfo.InvariantCulture),
            Mathf.RoundToInt(Radius * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture),
            Mathf.RoundToInt(Might(item) * Share).ToString(CultureInfo.InvariantCulture)
        });
    }
}

// -------------------------------------------------------------------------
// Raven's Scatter.
// -------------------------------------------------------------------------

internal sealed class RavenScatter
{
    /// <summary>
    /// Spread is the total fan width in degrees, and Range is the flight distance before growth
    /// reach. Empty Hit and Bite strings mean no on-hit handler is attached.
    /// </summary>
    internal int    Bolts    = 7;
    internal float  Spread   = 40f;
    internal float  Range    = 32f;
    internal float  Share    = 0.3f;
    internal float  Radius   = 1.5f;
    internal float  Push     = 30f;
    internal float  Stamina  = 25f;
    internal float  Cooldown = 2.5f;
    internal HitData.DamageType Element = HitData.DamageType.Lightning;
    internal string Feathers = "vfx_crow_death";
    internal string Sound    = "sfx_crow_death";
    internal string Hit      = "";
    internal string Bite     = "";

    /// <summary>
    /// _readyAt is the Time.time when the next scatter may fire. _waiting and _waitFrom track a
    /// press deferred until release.
    /// </summary>
    private float _readyAt;
    private bool  _warned;
    private bool  _waiting;
    private float _waitFrom;

    internal string Forge()
    {
        // Forging clears any running cooldown.
        _readyAt = 0f;
        return ", and the secondary button shakes " + Bolts.ToString(CultureInfo.InvariantCulture) + " storm bolts loose";
    }

    // While the secondary button may belong to something else (a keyed bar
    // that is full, or a crouched fire name), the scatter waits for the
    // release instead of firing on the press.
    private static bool Waits(Player player, Legend legend)
    {
        if (legend.Bar != null && legend.Bar.Release == "hold_key" && LegendCharge.Ready) return true;
        return player != null && player.IsCrouching() && LegendLibrary.StateOf<FireName>(legend, "fire_name") != null;
    }

    internal void Tick(Player player, ItemDrop.ItemData item, Legend legend)
    {
        bool pressed = Keys.ButtonDown("SecondaryAttack") || Keys.ButtonDown("JoySecondaryAttack");
        // A deferred press records its start and fires nothing this frame.
        if (pressed && Waits(player, legend))
        {
            _waiting = true;
            _waitFrom = Time.time;
            return;
        }
        if (_waiting)
        {
            // Until either secondary button is released, each frame returns here.
            if (!Keys.ButtonUp("SecondaryAttack") && !Keys.ButtonUp("JoySecondaryAttack")) return;
            _waiting = false;
            // Only a short tap fires; a longer hold was meant for the other use.
            if (Time.time - _waitFrom >= 0.3f) return;
        }
        else if (!pressed) return;

        // These checks come before the cooldown and stamina, so a blocked attempt costs nothing.
        if (Ui.Busy()) return;
        if (player.InAttack() || player.GetAttackDrawPercentage() > 0f || player.InDodge()
            || player.IsStaggering() || player.IsSwimming() || player.InPlaceMode())
            return;
        if (Time.time < _readyAt) return;

        // The bolt prefab comes from the legend's quiver. Without one, the scatter logs once and
        // stays inert.
        GameObject made = legend.Quiver != null ? legend.Quiver.Made : null;
        if (made == null)
        {
            if (!_warned)
            {
                _warned = true;
                Plugin.Log.LogWarning("Supporter legendaries: " + legend.Prefab + " has no storm bolt of its own for the Raven Scatter,"
                    + " so the secondary button does nothing. Everything else is unaffected.");
            }
            return;
        }

        // Too little stamina only flashes the bar; the cooldown is not started.
        if (!player.HaveStamina(Stamina))
        {
            if (Hud.instance != null) Hud.instance.StaminaBarEmptyFlash();
            return;
        }

        // Stamina and cooldown are taken before any bolt spawns, so they are spent even if every
        // Shoot returns null.
        player.UseStamina(Stamina);
        _readyAt = Time.time + Cooldown;

        Vector3 hand = OdinsTwinBlades.HandOf(player, true);
        Vector3 aim = player.GetAimDir(hand);
        // A near-zero aim falls back to the body's forward direction.
        if (aim.sqrMagnitude < 0.01f) aim = player.transform.forward;
        aim.Normalize();

        // Each bolt's life is cut so that it flies no farther than the range.
        float speed = Mathf.Max(5f, legend.Quiver.Speed);
        // The speed floor of 5 keeps this division positive. Example: range 32, reach 1 and speed
        // 40 give a life of 0.8 seconds.
        float life = (Range * LegendGrowth.Reach(item)) / speed;

        int bolts = Mathf.Max(1, Bolts);
        int struck = 0;
        for (int i = 0; i < bolts; i++)
        {
            // A fan evenly across the spread.
            float turn = bolts > 1 ? Mathf.Lerp(-Spread * 0.5f, Spread * 0.5f, i / (float)(bolts - 1)) : 0f;
            // Example: 7 bolts over a 40-degree spread turn by -20, -13.3, -6.7, 0, 6.7, 13.3 and
            // 20 degrees. The rotation is about world up, so the aim's pitch is kept.
            Vector3 dir = (Quaternion.AngleAxis(turn, Vector3.up) * aim).normalized;

            // Each bolt rolls its own damage, unlike the single roll used by the Wild Hunt.
            HitData.DamageTypes damage = JarlPowers.Of(Element, OdinsTwinBlades.Roll(player, item, Share));
            // Each bolt starts 0.6 units out from the hand along its own direction; a null result
            // skips the rest of the setup and the count.
            Projectile p = JarlPowers.Shoot(made, player, item, hand + dir * 0.6f, dir, speed, damage, Push, life);
            if (p == null) continue;
            p.m_aoe = Radius;
            if (Hit.Length > 0 || Bite.Length > 0)
            {
                p.m_onHit = (collider, point, water) =>
                {
                    // Hits on water show no impact effects.
                    if (water) return;
                    OdinsTwinBlades.Show(Hit, point);
                    OdinsTwinBlades.Show(Bite, point);
                };
            }
            struck++;
        }

        LegendFx.Show(Feathers, hand, Quaternion.identity, 1f, 10f, FxNear.Camera);
        OdinsTwinBlades.Show(Sound, hand);
        Plugin.Detail("Supporter legendaries: the ravens shook " + struck + " storm bolt(s) loose.");
    }

    internal string Describe(ItemDrop.ItemData item, Legend legend)
    {
        // Describe's arguments are, in order: bolt count, unrandomized damage, scaled range and
        // stamina cost.
        return Loc.T(LegendCharge.Key(legend, "_power_raven_scatter", "legend_brisas_talon_power_raven_scatter"), new object[]
        {
            Bolts.ToString(CultureInfo.InvariantCulture),
            Mathf.RoundToInt(OdinsTwinBlades.Might(item) * Share).ToString(CultureInfo.InvariantCulture),
            Mathf.RoundToInt(Range * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture),
            Mathf.RoundToInt(Stamina).ToString(CultureInfo.InvariantCulture)
        });
    }
}

// -------------------------------------------------------------------------
// The Hall Horn.
// -------------------------------------------------------------------------

internal sealed class HallHorn
{
    internal int    Every   = 3;
    internal float  Radius  = 10f;
    internal float  Share   = 0.55f;
    internal float  Push    = 90f;
    internal float  Stagger = 2f;
    internal float  Scale   = 1.5f;
    internal HitData.DamageType Element = HitData.DamageType.Fire;
    internal string Look    = "fx_fireskeleton_nova";
    internal string Sound   = "sfx_imp_fireball_explode";
    internal string Hit     = "";

    /// <summary>
    /// _bitten counts the flights since the last blow.
    /// </summary>
    private int _bitten;

    // The last flight counted, so that several hits of one flight count once.
    private int _counted = -1;

    internal string Forge()
    {
        // Forging starts the count over and forgets the last flight.
        _bitten = 0;
        _counted = -1;
        return ", and every " + Every.ToString(CultureInfo.InvariantCulture)
            + "th throw that bites sounds the hall horn";
    }

    /// <summary>
    /// Only the last flight number is remembered, so repeat reports of one flight count once in a
    /// row. A flight reported again after a different one counts again. Example: with Every 3, the
    /// flights 10, 10, 11, 12 sound the horn on 12.
    /// </summary>
    internal void Bit(Player player, ItemDrop.ItemData item, Legend legend, Character first, int flight)
    {
        if (flight == _counted || player == null || item == null || first == null) return;
        _counted = flight;

        _bitten++;
        // The Max guard makes an Every of 0 behave like 1.
        if (_bitten < Mathf.Max(1, Every)) return;
        _bitten = 0;

        // The positions are taken now because the blow runs one frame later, when the target may
        // have moved or died.
        Vector3 ground = first.transform.position;
        Vector3 center = first.GetCenterPoint();

        // Blow is an iterator handed to Supporters.Run.
        Supporters.Run(Blow(player, item, legend, ground, center));
    }

    private IEnumerator Blow(Player player, ItemDrop.ItemData item, Legend legend, Vector3 ground, Vector3 center)
    {
        // After waiting one frame, the blow aborts if the player is gone, dead or no longer the
        // local player.
        yield return null;
        if (player == null || player.IsDead() || item == null || player != Player.m_localPlayer) yield break;

        if (ZoneSystem.instance != null)
            ground.y = Mathf.Max(ground.y - 1.5f, ZoneSystem.instance.GetGroundHeight(ground));

        JarlPowersFormula.Show(Look, ground, LegendFx.Big(Scale, Scale * 2f));
        OdinsTwinBlades.Show(Sound, ground);

        List<Character> within = new List<Character>(32);
        // The radius is centered on the first target, not the player, and one damage roll is
        // shared by everyone inside it.
        OdinsTwinBlades.Around(player, center, Radius * LegendGrowth.Reach(item), within);
        HitData.DamageTypes damage = JarlPowers.Of(Element, OdinsTwinBlades.Roll(player, item, Share));
        foreach (Character enemy in within)
        {
            // Each enemy is pushed away from the blow point on the ground.
            Vector3 from = enemy.transform.position - ground;
            JarlPowers.Strike(player, item, enemy, damage, Push, Stagger, from);
            OdinsTwinBlades.Show(Hit, enemy.GetCenterPoint());
        }

        player.Message(MessageHud.MessageType.TopLeft,
            Loc.T(LegendCharge.Key(legend, "_hall_horn", "legend_vellerel_hornbearer_hall_horn")));
        Plugin.Detail("Supporter legendaries: the hall horn sounded over " + within.Count + ".");
    }

    internal string Describe(ItemDrop.ItemData item, Legend legend)
    {
        // Describe's arguments are, in order: flights per blow, scaled radius and unrandomized
        // damage.
        return Loc.T(LegendCharge.Key(legend, "_power_hall_horn", "legend_vellerel_hornbearer_power_hall_horn"), new object[]
        {
            Every.ToString(CultureInfo.InvariantCulture),
            Mathf.RoundToInt(Radius * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture),
            Mathf.RoundToInt(OdinsTwinBlades.Might(item) * Share).ToString(CultureInfo.InvariantCulture)
        });
    }
}
