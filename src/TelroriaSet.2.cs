/*
 * Applies the local player's telroria powers from worn legendary pieces. The small rule classes
 * hold each power's tuning and tooltip text, and TelroriaSet finds them by walking the worn list.
 * Piece takes the first opening piece, and Set needs enough opening pieces of one set and averages
 * their growth. Tick drives the timed powers in order: loot effects, a dust cloud on a fresh
 * dodge, then the home mend. Harmony patches scale run speed, record when the player last fought
 * and cut incoming hits, all sharing static cooldown stamps and the dodge and burst flags.
 */
using System;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
using CysaRa.Api;

namespace CysaRa.Content;

// The telroria powers: single-piece powers served from whichever worn piece opens for them, and set powers that need enough worn pieces of one set.

internal sealed class TidyMind
{
    /// <summary>
    /// Radius in metres around the player within which loose drops get an effect.
    /// </summary>
    internal float Reach = 20f;
    /// <summary>
    /// Share of stagger removed from hits taken at growth 0; GrownStagger is the share at full
    /// growth.
    /// </summary>
    internal float Stagger = 0.2f;
    internal float GrownStagger = 0.4f;
    /// <summary>
    /// Seconds between loot passes, floored to one second where it is used.
    /// </summary>
    internal float Every = 3f;

    internal string Look = "vfx_HitSparks";

    /// <summary>
    /// Mathf.Lerp clamps growth to 0..1, so with the defaults a growth of 0.5 gives 0.2 + 0.5 × 0.2
    /// = 0.3.
    /// </summary>
    internal float StaggerOf(float growth)
    {
        return Mathf.Lerp(Stagger, GrownStagger, growth);
    }

    internal string Describe(ItemDrop.ItemData item)
    {
        float growth = TelroriaSet.Growth(item);
        // The stagger share is shown as a whole percent, so 0.3 becomes "30".
        return Loc.T("legend_power_telroria_tidy", Mathf.RoundToInt(Reach).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(StaggerOf(growth) * 100f).ToString(CultureInfo.InvariantCulture));
    }
}

internal sealed class Spotless
{
    /// <summary>
    /// Seconds before the cut can apply again after it has cut a hit, floored to one second in
    /// Taken.
    /// </summary>
    internal float Every = 10f;
    internal float Cut = 0.5f;
    internal float GrownCut = 0.75f;

    internal string Look = "vfx_stonegolem_attack_hit";

    internal float CutOf(float growth)
    {
        // With the defaults, a growth of 1 gives 0.75, so the hit that triggers the cut keeps a
        // quarter of its damage.
        return Mathf.Lerp(Cut, GrownCut, growth);
    }

    internal string Describe(ItemDrop.ItemData item)
    {
        float growth = TelroriaSet.Growth(item);
        return Loc.T("legend_power_telroria_spotless", Mathf.RoundToInt(Every).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(CutOf(growth) * 100f).ToString(CultureInfo.InvariantCulture));
    }
}

internal sealed class SwiftService
{
    /// <summary>
    /// Extra run speed share at growth 0; Stride multiplies the run factor by 1 + this, so 0.08
    /// means ×1.08.
    /// </summary>
    internal float Run = 0.08f;
    internal float GrownRun = 0.15f;
    /// <summary>
    /// Seconds that must pass since the last fight before the run bonus applies. Faster also
    /// enforces its own fixed 8 seconds, so the longer wait wins.
    /// </summary>
    internal float Calm = 8f;

    internal float RunOf(float growth)
    {
        return Mathf.Lerp(Run, GrownRun, growth);
    }

    internal string Describe(ItemDrop.ItemData item)
    {
        float growth = TelroriaSet.Growth(item);
        return Loc.T("legend_power_telroria_swift", Mathf.RoundToInt(RunOf(growth) * 100f).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(Calm).ToString(CultureInfo.InvariantCulture));
    }
}

internal sealed class DustOff
{
    internal float Radius = 3f;
    /// <summary>
    /// Fed to Chill as the frost damage scale: frost becomes slow × 4 but at least 1, so 0.25 gives
    /// 1.
    /// </summary>
    internal float Slow = 0.25f;
    internal float Lasts = 3f;
    /// <summary>
    /// Seconds between clouds, counted from each cloud that actually fires.
    /// </summary>
    internal float Cooldown = 8f;

    internal string Look = "vfx_stonegolem_attack_hit";

    internal string Describe(ItemDrop.ItemData item)
    {
        return Loc.T("legend_power_telroria_dust", Mathf.RoundToInt(Radius).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(Slow * 100f).ToString(CultureInfo.InvariantCulture), Lasts.ToString("0", CultureInfo.InvariantCulture), Mathf.RoundToInt(Cooldown).ToString(CultureInfo.InvariantCulture));
    }
}

// The powers of the set. Set names the set a power belongs to; Pieces is how many opening pieces the wearer needs.
internal abstract class TelroriaSetPower
{
    /// <summary>
    /// Set names compared ordinally; Set only counts pieces whose Set equals that of the first
    /// opening piece found.
    /// </summary>
    internal string Set = "telroria";
    internal int Pieces = 2;
}

internal sealed class HouseProud : TelroriaSetPower
{
    internal float Cut = 0.1f;
    internal float GrownCut = 0.2f;
    /// <summary>
    /// Share of each equipped item's max durability restored per home mend, at most once a minute.
    /// </summary>
    internal float Mend = 0.01f;
    internal float GrownMend = 0.03f;

    /// <summary>
    /// Share of damage removed from hits taken inside a player base; 0.1 multiplies damage by 0.9.
    /// </summary>
    internal float CutOf(float growth)
    {
        return Mathf.Lerp(Cut, GrownCut, growth);
    }

    internal float MendOf(float growth)
    {
        return Mathf.Lerp(Mend, GrownMend, growth);
    }

    internal string Describe(ItemDrop.ItemData item)
    {
        float growth = TelroriaSet.Growth(item);
        // Passes the count of worn pieces carrying the power, opening or not, next to the pieces
        // needed, then both percentages.
        return Loc.T("legend_power_telroria_house_proud", TelroriaSet.WornOf("house_proud", Set).ToString(CultureInfo.InvariantCulture), Pieces.ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(CutOf(growth) * 100f).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(MendOf(growth) * 100f).ToString(CultureInfo.InvariantCulture));
    }
}

internal sealed class HeadMaid : TelroriaSetPower
{
    internal float Mend = 0.01f;
    internal float GrownMend = 0.02f;

    internal string Look = "vfx_HitSparks";

    internal HeadMaid()
    {
        // Raises the needed count over the base class's 2, so four opening head_maid pieces of one
        // set are required.
        Pieces = 4;
    }

    /// <summary>
    /// Share of max durability restored on each kill reported to Killed, e.g. 0.01 at growth 0.
    /// </summary>
    internal float MendOf(float growth)
    {
        return Mathf.Lerp(Mend, GrownMend, growth);
    }

    internal string Describe(ItemDrop.ItemData item)
    {
        float growth = TelroriaSet.Growth(item);
        return Loc.T("legend_power_telroria_head_maid", TelroriaSet.WornOf("head_maid", Set).ToString(CultureInfo.InvariantCulture), Pieces.ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(MendOf(growth) * 100f).ToString(CultureInfo.InvariantCulture));
    }
}

[HarmonyPatch]
internal static class TelroriaSet
{
    // The colour every look is drenched in.
    internal static readonly Color Linen = new Color(0.92f, 0.92f, 0.92f, 1f);

    // Cooldowns of the spotless cut and the dust cloud.
    private static float _spotlessReady;
    private static float _dustReady;

    /// <summary>
    /// Earliest time the next loot pass may run.
    /// </summary>
    private static float _lootAt;

    // When the home mend may run next, and when the player last fought.
    private static float _mendAt;
    /// <summary>
    /// Starts at −100 so that at the start of a session Time.time minus this already exceeds the
    /// 8-second calm and the run bonus is not held back.
    /// </summary>
    private static float _fightAt = -100f;
    /// <summary>
    /// Whether the previous Dust call saw the player dodging, so only the first tick of a roll
    /// counts as its start.
    /// </summary>
    private static bool _dodging;
    /// <summary>
    /// Set while Chill deals its own damage, so the Fighting prefix ignores that hit and it does
    /// not count as fighting.
    /// </summary>
    private static bool _bursting;

    // Counters for this session.
    internal static int Brushed;
    internal static int Clouds;
    internal static int Mended;

    internal static float Growth(ItemDrop.ItemData item)
    {
        // Growth comes from AllarixUlfhednar.Growth for every power here, both for single pieces
        // and for the set average.
        return AllarixUlfhednar.Growth(item);
    }

    private static T State<T>(Legend legend, string key) where T : class
    {
        // Returns null when there is no legend, no state under the key, or a state of another
        // type, so callers only need a null check.
        if (legend == null || !legend.Classes.TryGetValue(key, out object state))
        {
            return null;
        }
        return state as T;
    }

    /// The first worn piece that carries this power and opens for the role.
    private static ItemDrop.ItemData Piece<T>(Player player, string key, int role, out T rule) where T : class
    {
        rule = null;
        if (player == null)
        {
            return null;
        }
        // The worn list order decides which piece wins when several carry the same power.
        foreach (ItemDrop.ItemData worn in LegendGrowth.WornCached(player))
        {
            T found = State<T>(SupporterLegendaries.Of(worn), key);
            if (found != null && LegendWaking.Opens(worn, role))
            {
                rule = found;
                return worn;
            }
        }
        return null;
    }

    /// Whether enough worn, opening pieces of one set carry this power; the first such piece names the set, and growth is the pieces' average.
    private static bool Set<T>(Player player, string key, int role, out T rule, out float growth) where T : TelroriaSetPower
    {
        rule = null;
        growth = 0f;
        if (player == null)
        {
            return false;
        }
        int count = 0;
        float total = 0f;
        foreach (ItemDrop.ItemData worn in LegendGrowth.WornCached(player))
        {
            T coming = State<T>(SupporterLegendaries.Of(worn), key);
            if (coming == null)
            {
                continue;
            }
            // Before any piece has opened, rule is null and this check is skipped, so the set is
            // named by the first piece that both carries the power and opens.
            if (rule != null && !string.Equals(coming.Set, rule.Set, System.StringComparison.Ordinal))
            {
                continue;
            }
            if (!LegendWaking.Opens(worn, role))
            {
                continue;
            }
            // Only the first opening piece becomes the rule, so its Pieces decides how many are
            // needed.
            rule ??= coming;
            count++;
            total += Growth(worn);
        }
        // With no opening piece, or too few, nothing is returned. HeadMaid needs four pieces, so
        // three opening head_maid pieces fail here.
        if (rule == null || count < rule.Pieces)
        {
            return false;
        }
        // Averages growth over the counted pieces: two pieces at 0.2 and 0.6 give 0.4.
        growth = total / count;
        return true;
    }

    /// How many worn pieces carry this power for the given set, opening or not.

    internal static int WornOf(string key, string set)
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return 0;
        }
        int found = 0;
        foreach (ItemDrop.ItemData worn in LegendGrowth.WornCached(player))
        {
            // Reads the state as the TelroriaSetPower base type, so any power derived from it is
            // counted under the key.
            TelroriaSetPower rule = State<TelroriaSetPower>(SupporterLegendaries.Of(worn), key);
            if (rule != null && string.Equals(rule.Set, set, StringComparison.Ordinal))
            {
                found++;
            }
        }
        return found;
    }

    private static bool Foe(Player player, Character who)
    {
        // Non-players are judged by LegendPowers.Foe, while other players must pass
        // PowerApi.CanHit.
        if (!who.IsPlayer())
        {
            return LegendPowers.Foe(player, who);
        }
        return PowerApi.CanHit(player, who, true);
    }

    private static void Look(string look, Vector3 at, float scale, FxNear near)
    {
        GameObject fx = LegendFx.Steady(look, at, Quaternion.identity, scale, 2f, near);
        if (fx != null)
        {
            // Effects only get the Linen tint when LegendFx.Steady returned an object.
            LegendKit.Drench(fx, Linen, 0.4f);
        }
    }

    // Whether the player stands inside a player base.
    private static bool Home(Player player)
    {
        return player != null && EffectArea.IsPointInsideArea(player.transform.position, EffectArea.Type.PlayerBase) != null;
    }

    // Forgets the dodge in progress, so the next roll counts as a new one.
    internal static void Calm()
    {
        _dodging = false;
    }

    /// The player's own clock: loot marked, a dodge's dust cloud, the home mend.

    internal static void Tick()
    {
        Player player = Player.m_localPlayer;
        // A missing or dead player clears the dodge flag, so the roll that was under way does not
        // keep the next one from counting as new.
        if (player == null || player.IsDead())
        {
            Calm();
            return;
        }
        // An exception in any step skips the remaining steps for this call and is only logged.
        try
        {
            Loot(player);
            Dust(player);
            Mend(player);
        }
        catch (Exception ex)
        {
            LegendKit.Warn("the battle dress came untied", ex);
        }
    }

    private static void Loot(Player player)
    {
        // Skipped entirely while LegendFx.Blind is set; the next pass time is not moved then.
        if (Time.time < _lootAt || LegendFx.Blind)
        {
            return;
        }
        // Set before the piece lookup, so a player without an opening tidy_mind piece is searched
        // at most once every 3 seconds.
        _lootAt = Time.time + 3f;
        TidyMind rule;
        if (Piece(player, TidyMindClass.Key, 1, out rule) == null)
        {
            return;
        }
        _lootAt = Time.time + Mathf.Max(1f, rule.Every);
        Vector3 at = player.transform.position;
        int gathered = 0;
        foreach (ItemDrop drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
        {
            // Drops with a parent transform are skipped; only free-standing drops are considered.
            if (drop == null || drop.transform.parent != null)
            {
                continue;
            }
            // Compares squared distances, so a reach of 20 means drops more than 400 in squared
            // distance are skipped.
            if ((drop.transform.position - at).sqrMagnitude > rule.Reach * rule.Reach)
            {
                continue;
            }
            Look(rule.Look, drop.transform.position + Vector3.up * 0.3f, 0.3f, FxNear.Push);
            // At most twelve effects per pass, however many drops lie around.
            if (++gathered >= 12)
            {
                break;
            }
        }
    }

    private static void Dust(Player player)
    {
        bool rolled = player.InDodge();
        // True only on the tick where a dodge starts; the flag is updated before any early return
        // so the edge is never missed.
        bool began = rolled && !_dodging;
        _dodging = rolled;
        if (!began)
        {
            return;
        }
        HeadMaid maid;
        // Four opening head_maid pieces of one set show a spark on every dodge start, with no
        // cooldown and before the dust cooldown check.
        if (Set(player, "head_maid", 3, out maid, out _))
        {
            Look(maid.Look, player.transform.position + Vector3.up * 0.8f, 0.4f, FxNear.Push);
        }
        if (Time.time < _dustReady)
        {
            return;
        }
        DustOff rule;
        if (Piece(player, "dust_off", 1, out rule) == null)
        {
            return;
        }
        // The cooldown starts only when a dust_off piece opens, so a failed lookup leaves the next
        // dodge free to try again.
        _dustReady = Time.time + rule.Cooldown;
        Clouds++;
        Vector3 at = player.transform.position;
        Look(rule.Look, LegendKit.Ground(at), 0.6f, FxNear.Ground);
        // Chills every foe within the radius.
        foreach (Character who in Character.GetAllCharacters())
        {
            if (who == null || who == player || who.IsDead() || Vector3.Distance(who.transform.position, at) > rule.Radius || !Foe(player, who))
            {
                continue;
            }
            Chill(player, who, rule.Slow);
        }
    }

    private static void Chill(Player player, Character who, float slow)
    {
        // Saves and restores the flag, so a nested call leaves the outer value as it was.
        bool was = _bursting;
        _bursting = true;
        try
        {
            HitData hit = new HitData();
            // Frost damage of slow × 4, at least 1: the default 0.25 gives 1, and 0.5 would give
            // 2.
            hit.m_damage.m_frost = Mathf.Max(1f, slow * 4f);
            hit.m_pushForce = 0f;
            // The hit cannot be blocked or dodged and has no push, so it always lands on the foe's
            // centre.
            hit.m_blockable = false;
            hit.m_dodgeable = false;
            hit.m_hitType = HitData.HitType.PlayerHit;
            hit.m_point = who.GetCenterPoint();
            hit.m_dir = (who.transform.position - player.transform.position).normalized;
            hit.SetAttacker(player);
            who.Damage(hit);
        }
        finally
        {
            _bursting = was;
        }
    }

    private static void Mend(Player player)
    {
        if (Time.time < _mendAt)
        {
            return;
        }
        // Set before the home and set checks, so the mend is checked only once a minute even when
        // the player is away from home.
        _mendAt = Time.time + 60f;
        HouseProud home;
        float growth;
        if (!Home(player) || !Set(player, "house_proud", 2, out home, out growth))
        {
            return;
        }
        // Uses the growth averaged over the counted house_proud pieces.
        Polish(player, home.MendOf(growth));
    }

    private static void Polish(Player player, float share)
    {
        // A zero or negative share does nothing and is not counted in Mended.
        if (share <= 0f)
        {
            return;
        }
        foreach (ItemDrop.ItemData item in player.GetInventory().GetEquippedItems())
        {
            if (item != null && item.m_shared.m_useDurability)
            {
                float max = item.GetMaxDurability();
                // Adds a share of the item's max and caps at the max: max 200 with share 0.03 adds
                // 6, and 198 becomes 200, not 204.
                item.m_durability = Mathf.Min(max, item.m_durability + max * share);
            }
        }
        // Counts one mend per pass that reaches this point, however many items had durability.
        Mended++;
    }

    internal static float Faster(Player player)
    {
        // Within 8 seconds of the last fight no bonus is given, whatever Calm says, and the piece
        // lookup is skipped.
        if (player == null || Time.time - _fightAt < 8f)
        {
            return 0f;
        }
        SwiftService swift;
        ItemDrop.ItemData piece = Piece(player, "swift_service", 1, out swift);
        if (piece == null || Time.time - _fightAt < swift.Calm)
        {
            return 0f;
        }
        // The bonus uses the growth of the opening piece Piece returned, not a set average.
        return swift.RunOf(Growth(piece));
    }

    // Mends the equipped gear when a foe falls while the head maid set is worn.
    internal static void Killed(Player player, Character victim)
    {
        HeadMaid maid;
        float growth;
        // Four opening head_maid pieces of one set are needed; with fewer nothing is mended.
        if (player == null || victim == null || !Set(player, "head_maid", 3, out maid, out growth))
        {
            return;
        }
        Polish(player, maid.MendOf(growth));
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), "GetRunSpeedFactor", new Type[] { })]
    private static void Stride(Player __instance, ref float __result)
    {
        // Only the local player's run factor is changed; other players keep the value the game
        // computed.
        if (__instance == null || __instance != Player.m_localPlayer)
        {
            return;
        }
        try
        {
            float share = Faster(__instance);
            if (share > 0f)
            {
                // A share of 0.15 turns a run factor of 1 into 1.15.
                __result *= 1f + share;
            }
        }
        catch (Exception ex)
        {
            LegendKit.Warn("swift service tripped", ex);
        }
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Character), "Damage")]
    private static void Fighting(Character __instance, HitData hit)
    {
        Player player = Player.m_localPlayer;
        // Records a fight only for hits the local player deals to someone else that
        // GameAccess.ByLocal accepts, and ignores the chill hits Chill sends while _bursting is
        // set.
        if (__instance == null || hit == null || player == null || __instance == player || _bursting || !GameAccess.ByLocal(hit, player))
        {
            return;
        }
        _fightAt = Time.time;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    private static void Taken(Character __instance, HitData hit)
    {
        Player player = Player.m_localPlayer;
        // Only hits landing on the living local player are changed.
        if (__instance == null || hit == null || player == null || __instance != player || player.IsDead())
        {
            return;
        }
        try
        {
            // Any hit with an attacker counts as fighting and holds back the swift service bonus.
            if (hit.GetAttacker() != null)
            {
                _fightAt = Time.time;
            }
            ItemDrop.ItemData worn;
            TidyMind tidy;
            worn = Piece(player, TidyMindClass.Key, 1, out tidy);
            if (worn != null)
            {
                // The stagger cut applies even to hits without damage, since it runs before the
                // zero-damage return; a share of 0.3 keeps 70% of the stagger.
                hit.m_staggerMultiplier *= 1f - Mathf.Clamp01(tidy.StaggerOf(Growth(worn)));
            }
            if (hit.m_damage.GetTotalDamage() <= 0f)
            {
                return;
            }
            HouseProud home;
            float grown;
            if (Home(player) && Set(player, "house_proud", 2, out home, out grown))
            {
                hit.ApplyModifier(1f - Mathf.Clamp01(home.CutOf(grown)));
            }
            if (Time.time >= _spotlessReady)
            {
                ItemDrop.ItemData piece = Piece(player, "spotless", 1, out Spotless rule);
                if (piece != null)
                {
                    _spotlessReady = Time.time + Mathf.Max(1f, rule.Every);
                    hit.ApplyModifier(1f - Mathf.Clamp01(rule.CutOf(Growth(piece))));
                    Brushed++;
                    Look(rule.Look, player.GetCenterPoint(), 0.4f, FxNear.Push);
                }
            }
        }
        catch (Exception ex)
        {
            LegendKit.Warn("the apron caught a stain", ex);
        }
    }

    // A death forgets the dodge in progress.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), "OnDeath", new Type[] { })]
    private static void Fallen(Player __instance)
    {
        if (__instance != null && __instance == Player.m_localPlayer)
        {
            Calm();
        }
    }

    // When the local player object goes, every clock is reset.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Player), "OnDestroy")]
    private static void Leaving(Player __instance)
    {
        if (__instance != null && __instance == Player.m_localPlayer)
        {
            Calm();
            _spotlessReady = 0f;
            _dustReady = 0f;
            _mendAt = 0f;
            // Back to −100 so the next local player gets the run bonus without waiting out a fake
            // fight.
            _fightAt = -100f;
        }
    }
}
