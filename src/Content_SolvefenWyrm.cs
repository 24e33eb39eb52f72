/*
 * Gives a legendary sword three linked powers. The first is a fire-breath cone that a swing sets
 * off against a crowd or a boss, and it heals the wielder from the damage it dealt. The second is
 * a wyrm spirit, woken by a held key or by Release, that bites or spits at the nearest foe until
 * its time runs out. A static hub uses Harmony hooks to remember a secondary attack started with
 * the sword and to send each local swing trigger to the bite, scales, breath or gnaw powers, and
 * it scales the local player's hits by an ember-heart share. Its Tick runs the per-foe bleed table
 * and the key hold, and a spawn hook clears all static state and calls Forget on every legend's
 * powers. Timed work runs as coroutines handed to Supporters.Run, and cooldowns are kept as
 * Time.time deadlines.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{

// The dragon sword's breath: swung into a crowd or at a boss, it breathes a
// cone of fire and heals the wielder from what it drank.
internal sealed class NidhoggsBreath
{
    /// <summary>
    /// Fewest foes in the cone that lets a swing set off a breath; Swung treats anything below 1 as
    /// 1, and a boss in the cone sets it off regardless.
    /// </summary>
    internal int Crowd = 2;
    /// <summary>
    /// Base radius in metres, always multiplied by LegendGrowth.Reach(item) where used, so the
    /// grown blade reaches farther.
    /// </summary>
    internal float Range = 9f;
    /// <summary>
    /// Half-width of the cone in degrees; Ahead clamps it to 5..89 before taking the cosine, and
    /// the visual is given twice this as the full width.
    /// </summary>
    internal float Angle = 35f;
    /// <summary>
    /// Damage pulses per breath, clamped to 1..20 in Run.
    /// </summary>
    internal int Licks = 6;
    /// <summary>
    /// Seconds between pulses, clamped to 0.05..1 for the wait; the visual's duration uses the
    /// unclamped value times the clamped pulse count.
    /// </summary>
    internal float Every = 0.22f;
    internal float Share = 0.2f;
    /// <summary>
    /// Fraction of each pulse's damage banked for healing; MostDrink caps the total heal as a
    /// fraction of max health. Example: 6 pulses on 2 foes at 20 each bank 6*2*20*0.1 = 24, but at
    /// 100 max health the cap is 15, so 15 is healed.
    /// </summary>
    internal float Drink = 0.1f;
    internal float MostDrink = 0.15f;
    /// <summary>
    /// Cooldown at no growth and at full growth; Rest blends between them.
    /// </summary>
    internal float Cooldown = 12f;
    internal float GrownCooldown = 8f;
    internal float Push = 12f;
    internal string Look = "fx_fader_firebreath";
    internal string Hit = "vfx_FireballHit";
    internal string Start = "sfx_fader_firebreath_in";
    internal string End = "sfx_fader_firebreath_out";
    internal string Mend = "vfx_BloodHit";
    /// <summary>
    /// Time.time at which the next breath is allowed; 0 means ready at once.
    /// </summary>
    private float _readyAt;
    /// <summary>
    /// Set by Breathe and cleared in Run's finally block, so a breath that ends early from the
    /// player dying still frees the power; Forget also clears it.
    /// </summary>
    private bool _running;
    internal bool Running { get { return _running; } }

    /// <summary>
    /// Resets cooldown and running state and returns a sentence fragment for the forged
    /// description; the range is rounded, so 9.4 reads as "9 m".
    /// </summary>
    internal string Forge(Legend legend)
    {
        _readyAt = 0f;
        _running = false;
        return ", and swung into " + Crowd.ToString(CultureInfo.InvariantCulture)
            + " foes it breathes a " + Mathf.RoundToInt(Range).ToString(CultureInfo.InvariantCulture)
            + " m cone of fire that drinks their blood";
    }

    internal void Forget() { _readyAt = 0f; _running = false; }
    /// <summary>
    /// Mathf.Lerp clamps growth to 0..1, so with 12 and 8 seconds, half growth gives a 10 s rest.
    /// </summary>
    internal float Rest(ItemDrop.ItemData item) { return Mathf.Lerp(Cooldown, GrownCooldown, LegendGrowth.Grown(item)); }

    // The foes a breath would wash over right now: those in the cone, and
    // any standing right at him, out to the grown reach.
    internal void Ahead(Player player, ItemDrop.ItemData item,
        List<Character> into)
    {
        // The list is cleared first because Run reuses one list across every pulse.
        into.Clear();
        float reach = Range * LegendGrowth.Reach(item);
        Vector3 at = player.transform.position;
        Vector3 fore = OdinsRavens.Flat(player.transform.forward);
        // Candidates come from a sphere around a point 0.8 m above the feet, and the cone test
        // below then filters them.
        List<Character> near = new List<Character>(24);
        OdinsTwinBlades.Around(player, at + Vector3.up * 0.8f, reach, near);
        // A foe is in the cone when the dot of the unit directions is at least the cosine of the
        // half-angle. With 35 degrees the cosine is about 0.82, so a foe 40 degrees off (about
        // 0.77) is left out.
        float cone = Mathf.Cos(Mathf.Clamp(Angle, 5f, 89f) * Mathf.Deg2Rad);
        foreach (Character who in near)
        {
            Vector3 d = who.transform.position - at;
            // The offset is flattened so height difference does not push a foe out of the cone.
            d.y = 0f;
            // Anyone closer than 1.2 m counts whatever the direction, so foes at his side or
            // behind are also caught; the short-circuit also keeps a near-zero offset from
            // reaching normalize.
            if (d.magnitude < 1.2f || Vector3.Dot(d.normalized, fore) >= cone)
            {
                into.Add(who);
            }
        }
    }

    // A swing of the sword may set off a breath: a boss ahead, or a crowd
    // of `Crowd` or more in the cone. Not while one is running or the
    // breath is resting.
    internal bool Swung(Player player, ItemDrop.ItemData item,
        Legend legend)
    {
        // No trigger while a breath is running or before the cooldown deadline.
        if (player == null || item == null || player.IsDead()
            || _running || Time.time < _readyAt)
        {
            return false;
        }
        List<Character> ahead = new List<Character>(16);
        Ahead(player, item, ahead);
        // One boss in the cone is enough; otherwise the count must reach Crowd. With Crowd 2, a
        // single ordinary foe returns false.
        bool any = false;
        foreach (Character w in ahead)
        {
            if (w.IsBoss()) { any = true; break; }
        }
        if (!any && ahead.Count < Mathf.Max(1, Crowd))
        {
            return false;
        }
        return Breathe(player, item, legend);
    }

    // Starts a breath unless one is already running; the rest begins now.
    internal bool Breathe(Player player, ItemDrop.ItemData item,
        Legend legend)
    {
        if (player == null || item == null || player.IsDead() || _running)
        {
            return false;
        }
        // The rest starts when the breath starts, not when it ends, and is never under 1 s.
        _readyAt = Time.time + Mathf.Max(1f, Rest(item));
        _running = true;
        LegendKit.Shout(player, "legend_solvefen_breath");
        // The coroutine does the damage over time; this method returns at once.
        Supporters.Run(Run(player, item));
        return true;
    }

    private System.Collections.IEnumerator Run(Player player,
        ItemDrop.ItemData item)
    {
        // The reach here only sizes the visual; Ahead works out its own reach on every pulse.
        float reach = Range * LegendGrowth.Reach(item);
        float drunk = 0f;
        // The heal cap is fixed from max health at the start of the breath; MostDrink is clamped
        // to 0..1.
        float most = player != null
            ? player.GetMaxHealth() * Mathf.Clamp01(MostDrink) : 0f;
        int licks = Mathf.Clamp(Licks, 1, 20);
        try
        {
            Vector3 at0 = Solvefen.Middle(player);
            Vector3 fore0 = OdinsRavens.Flat(player.transform.forward);
            Solvefen.Show(Start, at0);
            LegendFx.Show(Look, at0 + fore0 * 0.6f,
                Quaternion.LookRotation(fore0), LegendFx.Big(0.8f, 1.1f),
                3f, FxNear.Push);
            // The visual lasts Every times the pulse count, so it roughly spans the damage pulses.
            SolvefenLooks.Breath(at0 + fore0 * 0.5f, fore0,
                Solvefen.Glow, reach, Angle * 2f, Every * licks);
            List<Character> ahead = new List<Character>(16);
            for (int i = 0; i < licks; i++)
            {
                // If the wielder dies mid-breath, the coroutine stops with no closing sound or
                // heal, and the finally block still clears the running flag.
                if (player == null || player.IsDead())
                {
                    yield break;
                }
                // Targets are chosen again on every pulse, so foes that walk in or out are counted
                // per pulse and one foe can be struck on every pulse.
                Ahead(player, item, ahead);
                foreach (Character who in ahead)
                {
                    // The damage is rolled separately for each foe on each pulse.
                    float amount = LegendKit.Roll(player, item, Share);
                    JarlPowers.Strike(player, item, who,
                        LegendKit.Bite(HitData.DamageType.Fire, amount),
                        Push, 0.3f,
                        who.transform.position - player.transform.position);
                    // The hit effect plays only on pulses 0, 2, 4 and so on, to thin out the
                    // effects.
                    if (i % 2 == 0)
                    {
                        Solvefen.Show(Hit, who.GetCenterPoint(), 0.6f);
                    }
                    // Banked drink grows by what was rolled, whatever the strike actually did; a
                    // negative Drink banks nothing.
                    drunk += amount * Mathf.Max(0f, Drink);
                }
                yield return new WaitForSeconds(Mathf.Clamp(Every, 0.05f, 1f));
            }
            if (player != null && !player.IsDead())
            {
                Solvefen.Show(End, Solvefen.Middle(player));
                // The heal is the smaller of banked drink and the cap, and totals of 0.5 or less
                // are skipped with no effect.
                float heal = Mathf.Min(drunk, most);
                if (heal > 0.5f)
                {
                    player.Heal(heal, true);
                    Solvefen.Show(Mend, player.GetCenterPoint(), 0.6f);
                }
            }
        }
        finally
        {
            _running = false;
        }
    }

    /// <summary>
    /// Fills the localised text with the crowd size, the grown reach in metres, the per-pulse
    /// damage estimate, the drink percent and the rest in seconds, all as invariant-culture
    /// integers.
    /// </summary>
    internal string Describe(ItemDrop.ItemData item)
    {
        return Loc.T("legend_power_solvefen_breath",
            Mathf.Max(1, Crowd).ToString(CultureInfo.InvariantCulture),
            Mathf.RoundToInt(Range * LegendGrowth.Reach(item))
                .ToString(CultureInfo.InvariantCulture),
            Mathf.RoundToInt(LegendKit.Might(item) * Share)
                .ToString(CultureInfo.InvariantCulture),
            Mathf.RoundToInt(Drink * 100f).ToString(CultureInfo.InvariantCulture),
            Mathf.RoundToInt(Rest(item)).ToString(CultureInfo.InvariantCulture));
    }
}

// Wyrms sworn by Dragon sword: the sword wakes a spirit of Solvefen.
internal sealed class WyrmWakes
{
    /// <summary>
    /// Seconds the key must be held; Open never uses less than 0.2.
    /// </summary>
    internal float Hold = 1f;
    /// <summary>
    /// Wyrm lifetime at no growth and at full growth; Loose clamps the blended value to 2..60 s.
    /// </summary>
    internal float Lasts = 12f;
    internal float GrownLasts = 18f;
    /// <summary>
    /// Seconds between the wyrm's acts, clamped to 0.2..5 in Fight.
    /// </summary>
    internal float Every = 0.9f;
    /// <summary>
    /// Base prey search radius, multiplied by the grown reach.
    /// </summary>
    internal float Reach = 14f;
    /// <summary>
    /// Share is the damage fraction per bite; Fire is the part of that damage dealt as fire, with
    /// the rest as slash, through Solvefen.Bite.
    /// </summary>
    internal float Share = 0.7f;
    internal float Fire = 0.5f;
    /// <summary>
    /// Every Nth act with prey is a spit instead of a bite; with 3, acts 3, 6, 9 spit, and 0 or
    /// less never spits.
    /// </summary>
    internal int SpitEvery = 3;
    internal float SpitShare = 0.5f;
    /// <summary>
    /// Push and Stagger are passed to the bite strikes; a spit uses Push with a fixed stagger of 1.
    /// </summary>
    internal float Push = 30f;
    internal float Stagger = 1.5f;
    internal float Cooldown = 60f;
    internal float GrownCooldown = 45f;
    /// <summary>
    /// Stamina needed and spent to wake the wyrm.
    /// </summary>
    internal float Stamina = 20f;
    /// <summary>
    /// Base size of the woken wyrm, scaled further by the item's growth in Loose.
    /// </summary>
    internal float Size = 1f;
    internal string Rise = "vfx_BloodDeath";
    internal string Roar = "sfx_dragon_alerted";
    internal string Bitten = "fx_bloodweapon_hit";
    internal string Chomp = "sfx_fader_bite_snarl";
    internal string Vanish = "vfx_Smoked";
    /// <summary>
    /// _readyAt is the cooldown deadline and _until the end of the current wyrm's life, both in
    /// Time.time.
    /// </summary>
    private float _readyAt;
    private float _until;
    // The badge on his wyrm. One figure, set down before each publish.
    private float _told = -1f;
    private float _toldAt = -10f;

    /// <summary>
    /// Publishes the wyrm badge figure under Solvefen.WyrmKey: 1 plus the bites while the wyrm
    /// runs, and 0 when it is gone.
    /// </summary>
    private void Tell(Player player, float value)
    {
        // The figure is only ever for the local player.
        if (player == null || player != Player.m_localPlayer) { return; }
        _toldAt = -10f;
        LegendLit.Publish(player, Solvefen.WyrmKey, value, ref _told,
            ref _toldAt);
    }
    /// <summary>
    /// Time of the last warming effect, used to show it at most every 0.4 s.
    /// </summary>
    private float _hummed;
    /// <summary>
    /// The current wyrm. A Fight coroutine keeps its own copy and stops once this no longer
    /// matches, so a replaced wyrm's coroutine ends without touching the new one.
    /// </summary>
    private SolvefenWyrm _spirit;
    private int _bites;
    internal int Bites
    {
        get { return _bites; }
        // Each change republishes the badge. Running needs a spirit, so the reset in Loose, made
        // before the spirit exists, publishes 0; Loose then publishes 1 itself.
        private set { _bites = value; Tell(Player.m_localPlayer, Running ? 1f + _bites : 0f); }
    }
    /// <summary>
    /// Running needs both time left and a live spirit reference.
    /// </summary>
    internal bool Running { get { return Time.time < _until && _spirit != null; } }
    internal bool Ready { get { return Time.time >= _readyAt; } }

    /// <summary>
    /// Resets both deadlines and returns a sentence fragment for the forged description, using the
    /// ungrown lifetime.
    /// </summary>
    internal string Forge(Legend legend)
    {
        _readyAt = 0f;
        _until = 0f;
        return ", and on a full bar held it wakes the wyrm in the blade to fight beside "
            + "you for " + Mathf.RoundToInt(Lasts).ToString(CultureInfo.InvariantCulture)
            + " s";
    }

    /// <summary>
    /// Ends the wyrm at once. The running Fight coroutine sees the cleared reference and exits
    /// without the "gone" message.
    /// </summary>
    internal void Forget()
    {
        _until = 0f;
        if (_spirit != null) { _spirit.Leave(); }
        _spirit = null;
        // The wyrm is gone, so the badge goes off too.
        if (_told > 0f) { Tell(Player.m_localPlayer, 0f); }
    }

    /// <summary>
    /// Clears the cooldown so the wyrm can be woken again at once.
    /// </summary>
    internal void Rested() { _readyAt = 0f; }
    internal float Life(ItemDrop.ItemData item)
    {
        return Mathf.Lerp(Lasts, GrownLasts, LegendGrowth.Grown(item));
    }
    internal float Rest(ItemDrop.ItemData item)
    {
        return Mathf.Lerp(Cooldown, GrownCooldown, LegendGrowth.Grown(item));
    }

    // The blade warming while what wakes is held, so the wait reads.
    internal void Hum(Player player, float held)
    {
        if (player == null || held < 0.2f || Time.time - _hummed < 0.4f)
        {
            return;
        }
        _hummed = Time.time;
        Solvefen.Hand("vfx_FlameBall_launch", Solvefen.Middle(player));
    }

    /// <summary>
    /// Refuses while on cooldown or while a wyrm is out. Stamina is checked and spent before
    /// anything else changes, so a tired wielder keeps his cooldown.
    /// </summary>
    internal bool Loose(Player player, ItemDrop.ItemData item, Legend legend)
    {
        if (player == null || item == null || player.IsDead()
            || !Ready || Running)
        {
            return false;
        }
        if (!player.HaveStamina(Stamina))
        {
            LegendKit.Say(player, "legend_solvefen_wyrm_tired");
            return false;
        }
        player.UseStamina(Stamina);
        // Clears any earlier wyrm before the new one is set up.
        Forget();
        // Example: 12 s at no growth and 18 s at full, at half growth gives 15 s; the result is
        // kept within 2..60.
        float len = Mathf.Clamp(Life(item), 2f, 60f);
        // The cooldown starts at waking and is never under 5 s.
        _readyAt = Time.time + Mathf.Max(5f, Rest(item));
        _until = Time.time + len;
        Bites = 0;
        _spirit = SolvefenLooks.Wyrm(player, legend,
            Size * LegendWaking.Loud(item, LegendGrowth.Loud(
            SupporterLegendaries.Of(item), LegendGrowth.Fed(item))));
        Tell(player, 1f);
        Solvefen.Show(Rise, Solvefen.Middle(player)
            + Vector3.up * 0.8f, LegendFx.Big(0.9f, 1.3f));
        Solvefen.Show(Roar, player.transform.position);
        LegendKit.Shout(player, "legend_solvefen_wyrm",
            Mathf.RoundToInt(len));
        Supporters.Run(Fight(player, item, legend));
        return true;
    }

    /// <summary>
    /// Each turn waits Every seconds, finds the nearest foe in reach and either bites it or, on
    /// every SpitEvery-th turn, spits at it. It ends when time runs out, the wielder dies or a
    /// newer wyrm takes over.
    /// </summary>
    private System.Collections.IEnumerator Fight(Player player,
        ItemDrop.ItemData item, Legend legend)
    {
        // Counts only turns that found prey, so empty turns do not move the spit rhythm.
        int acts = 0;
        SolvefenWyrm spirit = _spirit;
        while (Time.time < _until && spirit != null && spirit == _spirit)
        {
            // The wait comes first, so the first act comes Every seconds after waking.
            yield return new WaitForSeconds(Mathf.Clamp(Every, 0.2f, 5f));
            if (player == null || player.IsDead() || spirit == null)
            {
                break;
            }
            Character prey = LegendKit.Nearest(player,
                player.transform.position + Vector3.up * 0.8f,
                Reach * LegendGrowth.Reach(item), null);
            if (prey == null)
            {
                continue;
            }
            // Spitting replaces biting on that turn, and the bite path is skipped.
            acts++;
            if (SpitEvery > 0 && acts % SpitEvery == 0)
            {
                Spit(player, item, legend, spirit, prey);
                continue;
            }
            // The lunge plays first and damage lands 0.16 s later; the prey may die or vanish in
            // that gap, which is checked before striking.
            spirit.Lunge(prey.GetCenterPoint());
            yield return new WaitForSeconds(0.16f);
            if (prey == null || prey.IsDead() || player == null)
            {
                continue;
            }
            float amount = LegendKit.Roll(player, item, Share);
            JarlPowers.Strike(player, item, prey,
                Solvefen.Bite(amount, Fire), Push, Stagger,
                prey.transform.position - player.transform.position);
            Solvefen.Show(Bitten, prey.GetCenterPoint());
            Solvefen.Show(Chomp, prey.GetCenterPoint());
            // Each landed bite raises the badge figure.
            Bites++;
        }
        // The wyrm this coroutine owns is always dismissed, even if a newer one has replaced it.
        if (spirit != null)
        {
            Solvefen.Show(Vanish, spirit.transform.position, 0.8f);
            spirit.Leave();
        }
        // Shared state is cleared and the badge turned off only if this is still the current wyrm;
        // a newer wyrm is left alone.
        if (spirit == _spirit)
        {
            _spirit = null;
            _until = 0f;
            Tell(player, 0f);
            if (player != null && !player.IsDead())
            {
                LegendKit.Say(player, "legend_solvefen_wyrm_gone");
            }
        }
    }

    // Every few acts the wyrm spits instead of biting: a scale shot from its
    // mouth that burns where it lands if the blade sets scales, otherwise a
    // plain fire hit on the prey.
    private void Spit(Player player, ItemDrop.ItemData item, Legend legend,
        SolvefenWyrm spirit, Character prey)
    {
        EmberScales scales = Solvefen.ScalesOf(legend);
        Vector3 from = spirit.Mouth;
        Vector3 toward = prey.GetCenterPoint() - from;
        spirit.Look(prey.GetCenterPoint());
        // Without a scale projectile to shoot, the spit is an instant fire hit that still counts
        // as a bite.
        if (scales == null || scales.Made == null)
        {
            float amount = LegendKit.Roll(player, item, SpitShare);
            JarlPowers.Strike(player, item, prey,
                LegendKit.Bite(HitData.DamageType.Fire, amount), Push,
                1f, toward);
            Solvefen.Show("vfx_FireballHit", prey.GetCenterPoint());
            Bites++;
            return;
        }
        // The shot flies at 30 m/s and lives for its travel time plus 1 s; prey 15 m away gives
        // 1.5 s.
        float whole = LegendKit.Roll(player, item, SpitShare);
        Projectile shot = LegendKit.Shoot(scales.Made, player, item, from,
            toward, 30f, LegendKit.Bite(HitData.DamageType.Fire, whole),
            Push, toward.magnitude / 30f + 1f);
        // If no projectile was made, only the launch sound plays and no bite is counted.
        if (shot == null)
        {
            Solvefen.Show("sfx_imp_fireball_launch", from);
            return;
        }
        // The shot is drawn 1.6 times the size of the scale template.
        shot.transform.localScale = scales.Made.transform.localScale * 1.6f;
        Player owner = player;
        // Where the shot lands, the scales burn using the character it struck, credited to the
        // wielder.
        shot.m_onHit = (collider, point, water) =>
        {
            scales.Burn(owner, item, LegendKit.Struck(collider), point);
        };
        Bites++;
        Solvefen.Show("sfx_imp_fireball_launch", from);
    }

    /// <summary>
    /// Fills the localised text with the grown lifetime, the per-bite damage estimate and the rest,
    /// all as rounded invariant-culture integers.
    /// </summary>
    internal string Describe(ItemDrop.ItemData item)
    {
        return Loc.T("legend_power_solvefen_wyrm",
            Mathf.RoundToInt(Life(item)).ToString(CultureInfo.InvariantCulture),
            Mathf.RoundToInt(LegendKit.Might(item) * Share)
                .ToString(CultureInfo.InvariantCulture),
            Mathf.RoundToInt(Rest(item)).ToString(CultureInfo.InvariantCulture));
    }
}

// The dragon sword: its hooks on the swing and the hit, the bleeds it
// leaves, and the held key that wakes its wyrm.
[HarmonyPatch]
internal static class Solvefen
{
    internal const string Prefab = "MP_Legend_Solvefen";
    internal static readonly Color Glow = new Color(1f, 0.231f, 0.122f);
    internal static readonly Color Accent = new Color(0.702f, 0.149f, 0.118f);
    internal static readonly Color Hide = new Color(0.26f, 0.09f, 0.08f);
    internal static readonly Color EyeRed = new Color(1f, 0.05f, 0.03f);
    internal const string WyrmModel = "MP_LegendModel_SolvefenWyrm";
    internal const string ScaleTail = "_Scale";
    /// <summary>
    /// Reflection handles to private game fields; each is checked for null before use, so a missing
    /// field switches off only the hook that needs it.
    /// </summary>
    private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackOwner =
        SafeAccess.FieldRef<Attack, Humanoid>("m_character");
    private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackWeapon =
        SafeAccess.FieldRef<Attack, ItemDrop.ItemData>("m_weapon");
    private static readonly AccessTools.FieldRef<Attack, int> ChainLevel =
        SafeAccess.FieldRef<Attack, int>("m_currentAttackCainLevel");
    private static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack =
        SafeAccess.FieldRef<Humanoid, Attack>("m_currentAttack");
    /// <summary>
    /// The secondary attack the local player started with this sword; Trigger uses it once and
    /// clears it.
    /// </summary>
    private static Attack _secondary;
    /// <summary>
    /// Counters bumped by the hooks below and reset by Recount.
    /// </summary>
    internal static int ScalesLoosed;

    // The badge key for the wyrm of the dragon sword.
    internal const string WyrmKey = "MP_JackWyrm";
    internal static int ScaleHits;
    internal static int GnawsLoosed;
    internal static int BitesLoosed;
    internal static int BreathsLoosed;
    internal static int MeleeLanded;
    internal static int ChainTriggers;

    // A bleed on a foe: until when, how much each second, and the next tick.
    private sealed class Wound
    {
        internal float Until;
        internal float Each;
        internal float Next;
    }
    private static readonly Dictionary<Character, Wound> Wounds =
        new Dictionary<Character, Wound>();
    /// <summary>
    /// Scratch list of foes to drop, filled during the loop and removed afterwards, because the
    /// dictionary cannot change while it is being enumerated.
    /// </summary>
    private static readonly List<Character> Healed = new List<Character>();
    internal static int Bleeding { get { return Wounds.Count; } }
    /// <summary>
    /// Seconds the wake key has been held during the current hold.
    /// </summary>
    private static float _keyHeld;
    // Said once per hold, halfway to waking the wyrm.
    private static bool _saidReady;

    internal static void Recount()
    {
        ScalesLoosed = 0;
        ScaleHits = 0;
        GnawsLoosed = 0;
        BitesLoosed = 0;
        BreathsLoosed = 0;
        MeleeLanded = 0;
        ChainTriggers = 0;
    }

    /// <summary>
    /// Splits the amount between slash and fire by the fire fraction, clamped to 0..1; 40 with 0.25
    /// fire gives 30 slash and 10 fire.
    /// </summary>
    internal static HitData.DamageTypes Bite(float amount, float fire)
    {
        float f = Mathf.Clamp01(fire);
        return new HitData.DamageTypes
        {
            m_slash = amount * (1f - f),
            m_fire = amount * f
        };
    }

    /// <summary>
    /// A point a little above the player's centre, or the origin when there is no player.
    /// </summary>
    internal static Vector3 Middle(Player player)
    {
        return player != null
            ? player.GetCenterPoint() + Vector3.up * 0.25f
            : Vector3.zero;
    }

    internal static void Show(string look, Vector3 at) { Show(look, at, 1f); }
    /// <summary>
    /// A null or empty effect name is skipped, so effects can be switched off by clearing their
    /// names.
    /// </summary>
    internal static void Show(string look, Vector3 at, float scale)
    {
        if (string.IsNullOrEmpty(look)) { return; }
        LegendFx.Show(look, at, Quaternion.identity, scale, 6f, FxNear.Push);
    }

    // A short look shown at the hand.
    internal static void Hand(string look, Vector3 at)
    {
        if (string.IsNullOrEmpty(look)) { return; }
        LegendFx.Show(look, at, Quaternion.identity, 1f, 1f, FxNear.Hand);
    }

    // One wound per foe; a new one keeps the longer and the stronger of the
    // two.
    internal static void Bleed(Character who, float until, float each)
    {
        if (who == null || who.IsDead() || each <= 0f)
        {
            return;
        }
        Wound wound;
        if (Wounds.TryGetValue(who, out wound))
        {
            wound.Until = Mathf.Max(wound.Until, until);
            wound.Each = Mathf.Max(wound.Each, each);
        }
        else
        {
            Wounds[who] = new Wound
            {
                Until = until,
                Each = each,
                Next = Time.time + 1f
            };
        }
    }

    /// <summary>
    /// Runs after StartAttack and only when a secondary attack actually started, so the Attack it
    /// records is the one Trigger will match.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Humanoid), "StartAttack",
        new Type[] { typeof(Character), typeof(bool) })]
    private static void Begun(Humanoid __instance, bool secondaryAttack, bool __result)
    {
        if (!__result || !secondaryAttack || CurrentAttack == null)
        {
            return;
        }
        ItemDrop.ItemData held;
        Legend legend;
        if (!Mine(__instance, out held, out legend))
        {
            return;
        }
        _secondary = CurrentAttack(__instance);
    }

    /// <summary>
    /// Runs before the game handles the attack trigger. A secondary attack fires only the bite.
    /// Projectile attacks fire nothing more. Every other swing may loose scales and the breath, and
    /// only the last chain level also tries the gnaw.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
    private static void Trigger(Attack __instance)
    {
        if (__instance == null || AttackOwner == null || AttackWeapon == null)
        {
            return;
        }
        Humanoid who = AttackOwner(__instance);
        ItemDrop.ItemData held;
        Legend legend;
        // Only the local player swinging the very weapon that Mine found counts.
        if (who == null || who != Player.m_localPlayer
            || !Mine(who, out held, out legend)
            || AttackWeapon(__instance) != held)
        {
            return;
        }
        Player player = who as Player;
        try
        {
            if (__instance == _secondary)
            {
                _secondary = null;
                DragonsBite bite = Power<DragonsBite>(legend, "dragons_bite");
                if (bite != null)
                {
                    BitesLoosed++;
                    bite.Bite(player, held, legend);
                }
                return;
            }
            if (__instance.m_attackType == Attack.AttackType.Projectile)
            {
                return;
            }
            EmberScales scales = Power<EmberScales>(legend, "ember_scales");
            if (scales != null && scales.Loose(player, held, legend) > 0)
            {
                ScalesLoosed++;
            }
            NidhoggsBreath breath = Power<NidhoggsBreath>(legend, "nidhoggs_breath");
            if (breath != null && breath.Swung(player, held, legend))
            {
                BreathsLoosed++;
            }
            // With 3 chain levels the gnaw needs level 2. With 0 or 1 levels the threshold is 0,
            // so every swing qualifies; if the level handle is missing, the level reads as 0.
            int chain = ChainLevel != null ? ChainLevel(__instance) : 0;
            if (chain < Mathf.Max(1, __instance.m_attackChainLevels) - 1)
            {
                return;
            }
            ChainTriggers++;
            RootGnaw gnaw = Power<RootGnaw>(legend, "root_gnaw");
            if (gnaw != null && gnaw.Gnaw(player, held, legend))
            {
                GnawsLoosed++;
            }
        }
        catch (Exception error)
        {
            LegendKit.Warn("the dragon sword would not swing", error);
        }
    }

    internal static T Power<T>(Legend legend, string name) where T : class
    {
        return LegendLibrary.StateOf<T>(legend, name);
    }

    internal static EmberScales ScalesOf(Legend legend)
    {
        return Power<EmberScales>(legend, "ember_scales");
    }

    /// <summary>
    /// True only for the local player holding a legend that carries at least one of the three sword
    /// classes; on false, both outputs may still hold what was looked up.
    /// </summary>
    internal static bool Mine(Humanoid who, out ItemDrop.ItemData held, out Legend legend)
    {
        held = null;
        legend = null;
        if (who == null || who != Player.m_localPlayer)
        {
            return false;
        }
        held = who.GetCurrentWeapon();
        legend = held != null ? SupporterLegendaries.Of(held) : null;
        return legend != null && legend.Classes != null
            && (legend.Classes.ContainsKey("ember_heart")
                || legend.Classes.ContainsKey("wyrm_wakes")
                || legend.Classes.ContainsKey("nidhoggs_breath"));
    }

    // Each frame: the wyrm's looks, the bleeds, and, while the dragon sword
    // is in hand, the held key that wakes its wyrm.
    internal static void Tick()
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }
        try
        {
            SolvefenLooks.Tick(player);
            TickWounds(player);
            ItemDrop.ItemData held;
            Legend legend;
            // Putting the sword away resets the hold and the halfway message.
            if (!Mine(player, out held, out legend))
            {
                _keyHeld = 0f;
                _saidReady = false;
                return;
            }
            WyrmWakes wyrm = Power<WyrmWakes>(legend, "wyrm_wakes");
            Open(player, held, legend, wyrm);
        }
        catch (Exception error)
        {
            LegendKit.Warn("the wyrm in the blade stirred wrong", error);
        }
    }

    /// <summary>
    /// Ticks each wound once a second as slash damage with no push. Wounds on dead or missing foes,
    /// or past their end, are dropped.
    /// </summary>
    private static void TickWounds(Player player)
    {
        if (Wounds.Count == 0)
        {
            return;
        }
        ItemDrop.ItemData current = player.GetCurrentWeapon();
        Healed.Clear();
        foreach (KeyValuePair<Character, Wound> pair in Wounds)
        {
            Character who = pair.Key;
            Wound wound = pair.Value;
            if (who == null || who.IsDead() || Time.time > wound.Until)
            {
                Healed.Add(who);
                continue;
            }
            if (Time.time < wound.Next)
            {
                continue;
            }
            wound.Next = Time.time + 1f;
            // With no weapon in hand or a dead wielder, the tick is spent without damage, so
            // missed ticks are not saved up.
            if (current == null || player.IsDead())
            {
                continue; // he has put the blade away
            }
            JarlPowers.Strike(player, current, who,
                LegendKit.Bite(HitData.DamageType.Slash, wound.Each), 0f, 0f,
                Vector3.zero);
            Solvefen.Show("vfx_BloodHit", who.GetCenterPoint(), 0.5f);
        }
        foreach (Character gone in Healed)
        {
            Wounds.Remove(gone);
        }
        Healed.Clear();
    }

    /// <summary>
    /// Adds frame time while the hold gate allows it and wakes the wyrm once the hold reaches the
    /// needed time. With Hold 1, the rising message comes at 0.5 s and the wake at 1 s.
    /// </summary>
    private static void Open(Player player, ItemDrop.ItemData held,
        Legend legend, WyrmWakes wyrm)
    {
        if (wyrm == null)
        {
            _keyHeld = 0f;
            return;
        }
        // The key counts only while he is free to act and the wyrm is ready
        // and not already out.
        bool able = !player.IsDead() && !player.InAttack() && !player.IsSwimming()
            && !player.IsTeleporting() && !player.IsStaggering() && !LegendKit.Busy(player);
        // Whenever the gate refuses, the hold starts over from zero.
        if (!LegendHold.Gate(player, "Solvefen", able,
            wyrm.Ready && !wyrm.Running, null))
        {
            _keyHeld = 0f;
            _saidReady = false;
            return;
        }
        _keyHeld += Time.deltaTime;
        wyrm.Hum(player, _keyHeld);
        float need = Mathf.Max(0.2f, wyrm.Hold);
        // Said the once, halfway through the hold, so the hand knows the
        // wyrm is rising.
        if (!_saidReady && _keyHeld >= need * 0.5f)
        {
            _saidReady = true;
            LegendKit.Say(player, "legend_solvefen_wyrm_rising");
        }
        if (_keyHeld < need)
        {
            return;
        }
        // The hold resets whether or not the wake succeeds.
        _keyHeld = 0f;
        _saidReady = false;
        // The charge is spent only when the wyrm wakes.
        bool loosed = wyrm.Loose(player, held, legend);
        LegendHold.Loosed("Solvefen", loosed);
        if (loosed) { LegendCharge.Spend(); }
    }

    // The charge button pressed: wakes the wyrm if the dragon sword is in
    // hand and it can, spending the charge.
    internal static bool Release(Player player)
    {
        ItemDrop.ItemData held;
        Legend legend;
        if (!Mine(player, out held, out legend))
        {
            return false;
        }
        WyrmWakes wyrm = Power<WyrmWakes>(legend, "wyrm_wakes");
        if (wyrm != null && wyrm.Loose(player, held, legend))
        {
            LegendCharge.Spend();
            return true;
        }
        return false;
    }

    /// <summary>
    /// On spawn, clears the recorded attack, the hold, every bleed and the looks, and makes every
    /// legend's sword powers forget their timers and wyrms.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    private static void Woke()
    {
        _secondary = null;
        _keyHeld = 0f;
        _saidReady = false;
        Wounds.Clear();
        SolvefenLooks.Forget();
        foreach (Legend legend in SupporterLegendaries.All)
        {
            Power<DragonsBite>(legend, "dragons_bite")?.Forget();
            Power<RootGnaw>(legend, "root_gnaw")?.Forget();
            Power<NidhoggsBreath>(legend, "nidhoggs_breath")?.Forget();
            Power<WyrmWakes>(legend, "wyrm_wakes")?.Forget();
        }
    }

    /// <summary>
    /// Runs before damage is applied, for hits by the local player on living non-player characters
    /// while the sword is in hand; melee hits are counted here.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Character), "Damage")]
    private static void Weigh(Character __instance, HitData hit)
    {
        if (__instance == null || hit == null || __instance.IsPlayer()
            || __instance.IsDead())
        {
            return;
        }
        Player local = Player.m_localPlayer;
        if (local == null || !GameAccess.ByLocal(hit, local))
        {
            return;
        }
        ItemDrop.ItemData held;
        Legend legend;
        if (!Mine(local, out held, out legend))
        {
            return;
        }
        if (!hit.m_ranged)
        {
            MeleeLanded++;
        }
        EmberHeart heart = Power<EmberHeart>(legend, "ember_heart");
        if (heart != null)
        {
            // Damage is scaled by 1 plus the ember-heart share, and a negative share counts as 0;
            // a share of 0.25 gives 1.25 times the damage.
            hit.ApplyModifier(1f + Mathf.Max(0f, heart.Share(held)));
        }
    }
}
}
