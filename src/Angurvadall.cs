/*
 * Hooks the sword's powers into the game and reads their settings. Tick updates a glow component
 * on every player wearing the sword prefab and, for a local player holding an awakened legend,
 * ticks the awakening and counts the held key toward the answer. Harmony patches mark secondary
 * attacks at StartAttack so their trigger chops instead of loosing a spark, feed melee hits into
 * the stream in the Damage prefix, and hand a flag to the Damage postfix that handles kills and
 * war weather. GetDamage gains awakened fire, OnSpawned clears the shared static state, and the
 * power classes clamp each definition value into its power's state.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace CysaRa.Content;

// Angurvadall, the Sword of Anguish. Its powers hang off the weapon held by the local
// player. The awakening lights its runes. A spark is loosed on each swing. A stream of
// connected blows grows hotter. War weather breaks when a blow lands. Holding the key
// loosens the answer.
[HarmonyPatch]
internal static class Angurvadall
{
    internal const string Prefab = "MP_Legend_Angurvadall";
    internal const string SparkTail = "_Spark";
    /// <summary>
    /// Appended to the legend's prefab name to name the answer's cloned bolt.
    /// </summary>
    internal const string AnswerTail = "_Answer";
    /// <summary>
    /// Hashed into AwakeHash, the value Glow reads from each player whose own level is not computed
    /// on this client.
    /// </summary>
    internal const string AwakeKey = "MP_angurvadall_awake";
    /// <summary>
    /// The local player's secondary attack, set in Begun and cleared when its trigger fires; while
    /// it is set, Weigh does not feed its hits to the stream.
    /// </summary>
    private static Attack _secondary;
    /// <summary>
    /// Seconds the answer key has been held; set back to zero whenever the gate, the held weapon or
    /// a loose ends the hold.
    /// </summary>
    private static float _keyHeld;
    /// <summary>
    /// Keeps the halfway message to once per hold.
    /// </summary>
    private static bool _saidReady;
    /// <summary>
    /// Cached on first find and kept for the run; Woke does not clear it.
    /// </summary>
    private static Legend _own;
    /// <summary>
    /// Maps each worn sword object to its glow so GetComponent is not called every frame.
    /// </summary>
    private static readonly Dictionary<GameObject, AngurvadallGlow> Glows = new();
    private static readonly int PrefabHash = Prefab.GetStableHashCode();
    private static readonly int AwakeHash = AwakeKey.GetStableHashCode();
    /// <summary>
    /// The patches check these for null and return early, so a missing binding turns them off
    /// instead of throwing.
    /// </summary>
    private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackOwner =
        SafeAccess.FieldRef<Attack, Humanoid>("m_character");
    private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackWeapon =
        SafeAccess.FieldRef<Attack, ItemDrop.ItemData>("m_weapon");
    private static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack =
        SafeAccess.FieldRef<Humanoid, Attack>("m_currentAttack");

    // How much of an amount shows as flame rather than cut. The rest stays slash,
    // so the damage total is untouched.
    internal static HitData.DamageTypes Cut(float amount, float fire)
    {
        HitData.DamageTypes part = default;
        // Example: amount 37 and fire 0.6 give flame Round(22.2) = 22 and slash 15; fire is
        // clamped to 0..1 and slash takes the remainder, so the sum is always the amount.
        float flame = Mathf.Round(amount * Mathf.Clamp01(fire));
        part.m_fire = flame;
        part.m_slash = amount - flame;
        return part;
    }

    /// <summary>
    /// Lifts the point 0.2 above the centre; a null player gives the world origin.
    /// </summary>
    internal static Vector3 Middle(Player player) => player != null
        ? player.GetCenterPoint() + Vector3.up * 0.2f
        : Vector3.zero;

    // Shows one of the game's own effects by name, at a spot and a scale.
    internal static void Show(string look, Vector3 at)
    {
        Show(look, at, 1f);
    }

    internal static void Show(string look, Vector3 at, float scale)
    {
        if (string.IsNullOrEmpty(look))
        {
            return;
        }
        LegendFx.Show(look, at, Quaternion.identity, scale, 6f, FxNear.Push);
    }

    // The same, but carried with the hand. Fire raised with the sword goes where the
    // sword goes.
    internal static void Hand(string look, Vector3 at)
    {
        if (string.IsNullOrEmpty(look))
        {
            return;
        }
        LegendFx.Show(look, at, Quaternion.identity, 1f, 1f, FxNear.Hand);
    }

    /// <summary>
    /// Every power lookup here goes through this by its definition key; callers treat null as the
    /// power being absent.
    /// </summary>
    private static T Power<T>(Legend legend, string name) where T : class
        => LegendLibrary.StateOf<T>(legend, name);

    internal static Awakening AwakeOf(Legend legend) => Power<Awakening>(legend, "awakening");

    /// <summary>
    /// Returns the first legend with an awakening; only a found legend is cached, so while none
    /// exists the search repeats on every call.
    /// </summary>
    private static Legend Own()
    {
        if (_own != null)
        {
            return _own;
        }
        foreach (Legend candidate in SupporterLegendaries.All)
        {
            if (candidate != null && AwakeOf(candidate) != null)
            {
                _own = candidate;
                break;
            }
        }
        return _own;
    }

    private static bool Mine(Humanoid who, out ItemDrop.ItemData held, out Legend legend)
    {
        held = null;
        legend = null;
        // Anyone but the local player fails at once, so remote swings and hits never touch this
        // client's state.
        if (who == null || who != Player.m_localPlayer)
        {
            return false;
        }
        held = who.GetCurrentWeapon();
        legend = held != null ? SupporterLegendaries.Of(held) : null;
        // Held and legend may be filled even when this returns false, but callers only use them
        // after true.
        return legend != null && AwakeOf(legend) != null;
    }

    // Lights every sword by what it has done. For the sword held here, it also keeps the
    // awakening's count and works the answer out of the held key.
    internal static void Tick()
    {
        Player local = Player.m_localPlayer;
        if (local == null)
        {
            return;
        }

        // Glow sits in its own try so a failure there still lets the awakening and the answer
        // below run.
        try
        {
            Glow(local);
        }
        catch (Exception failure)
        {
            LegendKit.Warn("the runes of anguish would not show", failure);
        }

        // Dropping the hold here stops a half-held key from carrying over to the next time the
        // sword is drawn.
        if (!Mine(local, out ItemDrop.ItemData weapon, out Legend legend))
        {
            _keyHeld = 0f;
            _saidReady = false;
            return;
        }

        try
        {
            // The awakening ticks before Answer, so a loose this frame reads the freshly updated
            // lit count and level.
            AwakeOf(legend)?.Tick(local, weapon);
            Answer(local, weapon, legend);
        }
        catch (Exception failure)
        {
            LegendKit.Warn("the runes of anguish lost their count", failure);
        }
    }

    // Every equipped sword gets its own glow. The one held here is measured from this
    // client's own count, so it lights up in the same frame.
    private static void RememberGlow(GameObject worn, AngurvadallGlow glow)
    {
        // Entries are never removed one by one, so the whole cache is emptied at 64; dropped glows
        // are found again through GetComponent on the next pass.
        if (Glows.Count >= 64)
        {
            Glows.Clear();
        }
        Glows[worn] = glow;
    }

    private static void Glow(Player local)
    {
        List<Player> everyone = Player.GetAllPlayers();
        bool resolved = false;
        Awakening awake = null;
        for (int index = 0; index < everyone.Count; index++)
        {
            Player player = everyone[index];
            GameObject worn = LegendLit.Worn(player, PrefabHash);
            if (worn == null)
            {
                continue;
            }
            // A cache miss, or a cached glow Unity reports as null because it was destroyed, first
            // looks for a component already on the object before one is added.
            if (!Glows.TryGetValue(worn, out AngurvadallGlow glow) || glow == null)
            {
                glow = worn.GetComponent<AngurvadallGlow>();
                if (glow != null)
                {
                    RememberGlow(worn, glow);
                }
            }
            // The owning legend's awakening is resolved once per pass, and only when at least one
            // worn sword is found.
            if (!resolved)
            {
                resolved = true;
                Legend own = Own();
                awake = own != null ? AwakeOf(own) : null;
            }
            if (glow == null)
            {
                glow = worn.AddComponent<AngurvadallGlow>();
                RememberGlow(worn, glow);
                // A new glow takes its ramp and lift from the awakening; without one it keeps its
                // own defaults.
                if (awake != null)
                {
                    glow.Ramp = awake.Ramp;
                    glow.LiftBy = awake.Lift;
                }
            }
            glow.Local = player == local;
            // Only the local player's held sword uses the live level; every other case, including
            // a local sword that is worn but not held, reads the synced value, defaulting to 0.
            if (glow.Local && Mine(local, out ItemDrop.ItemData held, out Legend kind) && awake != null)
            {
                glow.Target = awake.Level(held);
            }
            else
            {
                glow.Target = LegendLit.Read(player, AwakeHash, 0f);
            }
        }
    }

    // The held answer. While the key is held and the player is free, the blade gathers.
    // Halfway through, it says it is rising. When the hold is full, the answer is loosed.
    private static void Answer(Player player, ItemDrop.ItemData held, Legend legend)
    {
        FridthjofsAnswer answer = Power<FridthjofsAnswer>(legend, "fridthjofs_answer");
        if (answer == null)
        {
            _keyHeld = 0f;
            return;
        }
        // Dead, attacking, swimming, teleporting, staggering or otherwise busy players cannot
        // gather; Gate also gets the cooldown through answer.Ready.
        bool free = !player.IsDead() && !player.InAttack() && !player.IsSwimming()
                    && !player.IsTeleporting() && !player.IsStaggering() && !LegendKit.Busy(player);
        if (!LegendHold.Gate(player, "Angurvadall", free, answer.Ready, null))
        {
            _keyHeld = 0f;
            _saidReady = false;
            return;
        }
        _keyHeld += Time.deltaTime;
        answer.Hum(player, _keyHeld);
        // The hold is floored at 0.2 s. With Hold 1.2 the rising message comes at 0.6 s and the
        // answer is loosed at 1.2 s.
        float hold = Mathf.Max(0.2f, answer.Hold);
        if (!_saidReady && _keyHeld >= hold * 0.5f)
        {
            _saidReady = true;
            LegendKit.Say(player, "legend_angurvadall_answer_rising");
        }
        if (_keyHeld < hold)
        {
            return;
        }
        // The counters reset before Loose, so a loose refused for stamina or cooldown starts a
        // fresh hold rather than firing again next frame.
        _keyHeld = 0f;
        _saidReady = false;
        bool loosed = answer.Loose(player, held, legend, AwakeOf(legend));
        LegendHold.Loosed("Angurvadall", loosed);
        if (loosed)
        {
            // The charge is spent only when the answer actually went out.
            LegendCharge.Spend();
        }
    }

    // A secondary attack is remembered, so its trigger chops instead of sparking. A primary
    // swing counts toward the stream of anguish.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Humanoid), "StartAttack", new[] { typeof(Character), typeof(bool) })]
    private static void Begun(Humanoid __instance, bool secondaryAttack, bool __result)
    {
        // Only attacks the game actually started count, and only for the local player's awakened
        // sword.
        if (!__result || CurrentAttack == null
            || !Mine(__instance, out _, out Legend legend))
        {
            return;
        }
        if (secondaryAttack)
        {
            // Stores the attack object itself so Trigger and Weigh can recognise this swing by
            // reference.
            _secondary = CurrentAttack(__instance);
            return;
        }
        // A primary swing lets the stream break the chain if the gap since the last swing exceeded
        // its window, never less than 0.3 s.
        Power<AnguishStream>(legend, "anguish_stream")?.Swung();
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
    private static void Trigger(Attack __instance)
    {
        if (__instance == null || AttackOwner == null || AttackWeapon == null)
        {
            return;
        }
        Humanoid owner = AttackOwner(__instance);
        // The attack's weapon must be the one held now, so a trigger from an attack begun with
        // another weapon does nothing.
        if (owner == null || owner != Player.m_localPlayer
            || !Mine(owner, out ItemDrop.ItemData held, out Legend legend)
            || AttackWeapon(__instance) != held)
        {
            return;
        }
        Player player = owner as Player;
        try
        {
            Awakening awake = AwakeOf(legend);
            // The secondary trigger is consumed here: it chops through Whetting and returns before
            // any spark is loosed.
            if (__instance == _secondary)
            {
                _secondary = null;
                Power<Whetting>(legend, "whetting")?.Chop(player, held, awake);
                return;
            }
            if (awake != null)
            {
                // The spark gets the lit rune count and a colour from the ramp at the current
                // level.
                Power<RuneSpark>(legend, "rune_spark")?.Loose(
                    player, held, legend, awake.Lit(held), AngurvadallLooks.Tone(awake.Ramp, awake.Level(held)));
            }
        }
        catch (Exception failure)
        {
            LegendKit.Warn("the runes of anguish would not swing", failure);
        }
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Character), "Damage")]
    private static void Weigh(Character __instance, HitData hit, out bool __state)
    {
        // The flag tells the postfix whether this hit came from the local player's awakened sword.
        __state = false;
        // Players, dead characters and targets already at zero health are left out.
        if (__instance == null || hit == null || __instance.IsPlayer() || __instance.IsDead())
        {
            return;
        }
        Player local = Player.m_localPlayer;
        if (local == null || !GameAccess.ByLocal(hit, local) || __instance.GetHealth() <= 0f
            || !Mine(local, out ItemDrop.ItemData weapon, out Legend legend))
        {
            return;
        }
        // The flag is set before the ranged check, so the postfix still handles kills for ranged
        // hits while the stream below sees melee only.
        __state = true;
        if (hit.m_ranged)
        {
            return;
        }
        try
        {
            Attack attack = CurrentAttack != null ? CurrentAttack(local) : null;
            // Hits from the remembered secondary attack are not fed into the stream.
            if (attack != null && attack == _secondary)
            {
                return;
            }
            // This runs in the prefix so the stream's extra fire is written into the hit before
            // Damage applies it; at step 3 with Step 0.1, a 50-point cut gains 15 fire.
            Power<AnguishStream>(legend, "anguish_stream")?.Feed(attack, hit, __instance);
        }
        catch (Exception failure)
        {
            LegendKit.Warn("the stream of anguish ran dry", failure);
        }
    }

    // The landed blow is read here, after the damage has been taken. Work is skipped for a
    // blow that did not come from this sword.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Character), "Damage")]
    private static void Landed(Character __instance, HitData hit, bool __state)
    {
        if (!__state || __instance == null || hit == null)
        {
            return;
        }
        Player local = Player.m_localPlayer;
        // Mine is checked again because the flag carries no weapon or legend.
        if (!Mine(local, out ItemDrop.ItemData held, out Legend legend))
        {
            return;
        }
        try
        {
            Awakening awake = AwakeOf(legend);
            if (awake != null)
            {
                // Each landed hit hands awake.Killed to LegendSlain.When for this target under the
                // sword's key.
                LegendSlain.When(__instance, "angurvadall", (_, _) => awake.Killed());
            }
            // War weather breaks only on melee hits.
            if (hit.m_ranged)
            {
                return;
            }
            // Without an awakening the legend's halo colour stands in for the ramp.
            Color tone = awake != null
                ? AngurvadallLooks.Tone(awake.Ramp, awake.Level(held))
                : legend.HaloColour;
            Power<WarWeather>(legend, "war_weather")?.Landed(local, held, legend, tone);
        }
        catch (Exception failure)
        {
            LegendKit.Warn("the war weather would not break", failure);
        }
    }

    // The awakened fire is added to the item's dealt damage. It grows with the tier's
    // element, the item's growth share and the sword's current level.
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDamage", typeof(int), typeof(float))]
    private static void Kindled(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result)
    {
        // Priority Last puts this after other GetDamage postfixes, so the fire is added to their
        // finished result.
        if (__instance == null || __instance.m_shared == null)
        {
            return;
        }
        Legend legend = SupporterLegendaries.Of(__instance.m_shared);
        Awakening awake = legend != null ? AwakeOf(legend) : null;
        // A tier with no element adds no fire.
        if (awake == null || legend.Tier.Element <= 0f)
        {
            return;
        }
        float share = LegendGrowth.Share(legend, LegendGrowth.Fed(__instance));
        // Example: element 10, share 0.5 and level 0.8 round to 4 extra fire.
        __result.m_fire += Mathf.Round(legend.Tier.Element * share * awake.Level(__instance));
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    private static void Woke()
    {
        // Every awakening and stream is reset on spawn; the cached legend and the glow cache are
        // kept.
        _secondary = null;
        _keyHeld = 0f;
        _saidReady = false;
        foreach (Legend candidate in SupporterLegendaries.All)
        {
            AwakeOf(candidate)?.Forget();
            Power<AnguishStream>(candidate, "anguish_stream")?.Forget();
        }
    }
}

internal abstract class AnguishClass : LegendPowerClass
{
    // A power that makes its own network prefab works only on a shipped legendary, not in a slot.
    protected static bool Shipped(Legend legend, string name, List<string> problems)
    {
        // A slot of zero or less counts as shipped.
        if (legend.Slot <= 0)
        {
            return true;
        }
        // The refusal is written to problems so definition loading can report it.
        problems.Add("legend " + legend.Id + " " + name
                     + " makes a new network prefab, so it works only on a shipped legendary, not in a slot");
        return false;
    }

    /// <summary>
    /// Every read number is clamped to the given range, so an out-of-range setting is pulled to the
    /// nearest bound rather than rejected.
    /// </summary>
    protected static float Num(Dictionary<string, object> p, string key, float now, float low, float high)
        => Mathf.Clamp(LegendDefinitions.Num(p, key, now), low, high);

    protected static int Int(Dictionary<string, object> p, string key, int now, int low, int high)
        => Mathf.Clamp(LegendDefinitions.Int(p, key, now), low, high);

    // A colour is three numbers. Anything shorter keeps the existing colour.
    protected static Color Tone(Dictionary<string, object> p, string key, Color fallback)
    {
        // Only the first three entries are read, and alpha is always 1.
        if (LegendDefinitions.Obj(p, key) is not List<object> raw || raw.Count < 3)
        {
            return fallback;
        }
        return new Color(LegendDefinitions.F(raw[0]), LegendDefinitions.F(raw[1]), LegendDefinitions.F(raw[2]), 1f);
    }

    // How many runes this sword has lit on this client.
    protected static int LitOf(ItemDrop.ItemData item, Legend legend)
    {
        Awakening awake = Angurvadall.AwakeOf(legend);
        // Without an awakening, no runes count as lit.
        return awake != null ? awake.Lit(item) : 0;
    }
}

internal sealed class AwakeningClass : AnguishClass
{
    internal const string Key = "awakening";
    internal override string Name => Key;

    internal override object Attach(
        Legend legend, Dictionary<string, object> p, List<string> problems)
    {
        Awakening awake = new();
        // Runes is clamped to 1..8.
        awake.Runes = Int(p, "runes", awake.Runes, 1, 8);
        awake.Kill = Num(p, "kill", awake.Kill, 0f, 1f);
        awake.Idle = Num(p, "idle", awake.Idle, 1f, 600f);
        awake.Cool = Num(p, "cool", awake.Cool, 0f, 1f);
        awake.Rekindle = Num(p, "rekindle", awake.Rekindle, 1f, 300f);
        awake.Lift = Num(p, "lift", awake.Lift, 0f, 0.1f);
        awake.Halo = Tone(p, "halo", awake.Halo);

        awake.Ramp[0] = Tone(p, "cold", awake.Ramp[0]);
        awake.Ramp[1] = Tone(p, "warm", awake.Ramp[1]);
        awake.Ramp[2] = Tone(p, "hot", awake.Ramp[2]);
        awake.Ramp[3] = Tone(p, "white", awake.Ramp[3]);

        // The halo is replaced with one model entry in the awakening's colour.
        legend.HaloParts.Clear();
        legend.HaloParts.Add(new KeyValuePair<string, Color>("model", awake.Halo));
        return awake;
    }

    internal override void Forget(Legend legend, object state)
    {
        (state as Awakening)?.Forget();
    }

    internal override string Forge(
        GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
    {
        // A state of any other type forges and describes as empty text.
        return state is Awakening awake ? awake.Forge(prefab, legend) : "";
    }

    internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
    {
        return state is Awakening awake ? awake.Describe(item, legend) : "";
    }
}

internal sealed class RuneSparkClass : AnguishClass
{
    internal const string Key = "rune_spark";
    internal override string Name => Key;

    internal override object Attach(
        Legend legend, Dictionary<string, object> p, List<string> problems)
    {
        // The spark makes its own network prefab, so it has to be on a shipped legendary.
        if (!Shipped(legend, Key, problems))
        {
            // Returning null leaves the spark unattached on a slotted legend.
            return null;
        }
        RuneSpark spark = new();
        spark.Share = Num(p, "share", spark.Share, 0f, 2f);
        spark.Speed = Num(p, "speed", spark.Speed, 5f, 120f);
        spark.Range = Num(p, "range", spark.Range, 3f, 60f);
        spark.Cooldown = Num(p, "cooldown", spark.Cooldown, 0f, 10f);
        spark.Blast = Num(p, "blast", spark.Blast, 0f, 8f);
        spark.Spread = Num(p, "spread", spark.Spread, 0f, 120f);
        spark.Scale = Num(p, "scale", spark.Scale, 0.05f, 2f);
        spark.Fire = Num(p, "fire", spark.Fire, 0f, 1f);
        spark.Push = Num(p, "push", spark.Push, 0f, 400f);
        spark.Source = LegendDefinitions.Str(p, "source", spark.Source);
        spark.Cast = LegendDefinitions.Str(p, "cast", spark.Cast);
        spark.Hit = LegendDefinitions.Str(p, "hit", spark.Hit);
        spark.Sound = LegendDefinitions.Str(p, "sound", spark.Sound);
        return spark;
    }

    internal override string Forge(
        GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
    {
        return state is RuneSpark spark ? spark.Forge(legend) : "";
    }

    internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
    {
        // The description stays empty until spark.Made is set.
        return state is RuneSpark spark && spark.Made != null
            ? spark.Describe(item, legend, LitOf(item, legend))
            : "";
    }
}

internal sealed class WarWeatherClass : AnguishClass
{
    internal const string Key = "war_weather";
    internal override string Name => Key;

    internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
    {
        WarWeather weather = new();
        weather.Scan = Num(p, "scan", weather.Scan, 2f, 40f);
        weather.Share = Num(p, "share", weather.Share, 0f, 4f);
        weather.Per = Num(p, "per", weather.Per, 0f, 1f);
        // The war weather count is clamped to 1..40; the other numbers below keep their own
        // ranges.
        weather.Most = Int(p, "most", weather.Most, 1, 40);
        weather.Floor = Num(p, "floor", weather.Floor, 1f, 30f);
        weather.Grow = Num(p, "grow", weather.Grow, 0f, 5f);
        weather.Burn = Num(p, "burn", weather.Burn, 0f, 20f);
        weather.BurnPer = Num(p, "burn_per", weather.BurnPer, 0f, 3f);
        weather.Every = Num(p, "every", weather.Every, 0.25f, 3f);
        weather.Tick = Num(p, "tick", weather.Tick, 0f, 1f);
        weather.Push = Num(p, "push", weather.Push, 0f, 600f);
        weather.Stagger = Num(p, "stagger", weather.Stagger, 0f, 20f);
        weather.Cooldown = Num(p, "cooldown", weather.Cooldown, 1f, 120f);
        weather.Look = LegendDefinitions.Str(p, "look", weather.Look);
        weather.Ring = LegendDefinitions.Str(p, "ring", weather.Ring);
        weather.Sound = LegendDefinitions.Str(p, "sound", weather.Sound);
        weather.Hit = LegendDefinitions.Str(p, "hit", weather.Hit);
        weather.Flame = LegendDefinitions.Str(p, "flame", weather.Flame);
        return weather;
    }

    internal override string Forge(
        GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
    {
        return state is WarWeather weather ? weather.Forge(legend) : "";
    }

    internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
    {
        return state is WarWeather weather ? weather.Describe(item) : "";
    }
}
