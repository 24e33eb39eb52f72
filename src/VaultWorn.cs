using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Armour that casts things. A supporter legendary worn as gear, and the vault set tiers the player
/// has enough pieces on for, cast when the wearer hits, kills, is hurt, dodges, fills a bar, and
/// every so often while worn ("while_worn"). Set tiers also keep their status effects on the wearer.
/// </summary>
[HarmonyPatch]
internal static class VaultWorn
{
    /// <summary>
    /// Supporter legendaries worn as gear, rebuilt by Gather; only valid for the frame and player
    /// in _frame and _by.
    /// </summary>
    private static readonly List<ItemDrop.ItemData> Pieces = new(6);

    /// <summary>
    /// Each set tier the worn piece count reaches, paired with the first worn piece of that set,
    /// which stands as the caster for the tier.
    /// </summary>
    private static readonly List<KeyValuePair<SetTier, ItemDrop.ItemData>> Tiers = new(4);

    /// <summary>
    /// Worn pieces per set id, counted by ordinal comparison so set ids must match exactly in case.
    /// </summary>
    private static readonly Dictionary<string, int> Counted = new(StringComparer.Ordinal);

    private static readonly Dictionary<string, ItemDrop.ItemData> FirstOf = new(StringComparer.Ordinal);

    // The status effects we have put on the wearer, to take off when their tier drops.
    private static readonly HashSet<int> Ours = new();

    /// <summary>
    /// Scratch list for Heal, cleared before and after use so no Player reference is held between
    /// calls.
    /// </summary>
    private static readonly List<Player> Near = new();

    /// <summary>
    /// -1 forces the next Gather to rebuild, since Time.frameCount is never negative.
    /// </summary>
    private static int _frame = -1;

    private static Player _by;
    private static bool _dodging;
    private const float WornEvery = 0.25f;
    private static float _wornAt;
    private const float TierEvery = 0.5f;
    private static float _tiersAt;
    /// <summary>
    /// Upper bound passed to LegendFx.Big for the ground effect shown around the wearer.
    /// </summary>
    private const float WornWide = 1.3f;

    // How often each legendary has cast while worn as armour. Never saved.
    private static readonly Dictionary<string, int> Casts = new(StringComparer.Ordinal);

    /// <summary>How many times this legendary has cast while worn as armour.</summary>
    internal static int CastsOf(string id)
    {
        return id != null && Casts.TryGetValue(id, out int tally) ? tally : 0;
    }

    // Bumped whenever the casts change, so what is worn is read again at once.
    internal static int Version;

    /// <summary>
    /// Call after casts change: the cache is dropped, and every status effect put on by a tier is
    /// taken off and re-added at the next Tick, so a tier whose effect changed does not keep the
    /// old one.
    /// </summary>
    internal static void Changed()
    {
        Version++;
        _frame = -1;
        Player player = Player.m_localPlayer;
        SEMan man = player != null ? player.GetSEMan() : null;
        if (man != null)
        {
            foreach (int hash in Ours)
            {
                if (man.HaveStatusEffect(hash))
                {
                    man.RemoveStatusEffect(hash, true);
                }
            }
        }

        Ours.Clear();
        // Zero lets the next Tick run Bonuses at once rather than waiting up to half a second.
        _tiersAt = 0f;
    }

    /// <summary>
    /// What the player is wearing, gathered once per frame: the supporter pieces that cast as gear,
    /// and the vault set tiers that are in weight, each with the first worn piece of its set.
    /// </summary>
    private static void Gather(Player player)
    {
        // The cache is keyed on both frame and player, so a call for another player in the same
        // frame still rebuilds.
        if (_frame == Time.frameCount && _by == player)
        {
            return;
        }

        _frame = Time.frameCount;
        _by = player;
        Pieces.Clear();
        Tiers.Clear();
        Counted.Clear();
        FirstOf.Clear();
        Inventory inv = player != null ? player.GetInventory() : null;
        if (inv == null)
        {
            return;
        }

        foreach (ItemDrop.ItemData item in inv.GetEquippedItems())
        {
            if (item == null || item.m_shared == null)
            {
                continue;
            }

            // A piece can be both a supporter legendary and a vault gear piece; it is then counted
            // in both lists.
            Legend legend = SupporterLegendaries.Of(item);
            if (legend != null && (legend.Gear || legend.Worn))
            {
                Pieces.Add(item);
            }

            Gear gear = VaultGear.GearOf(item);
            if (gear != null && gear.Set.Length > 0)
            {
                Counted.TryGetValue(gear.Set, out int alreadyWorn);
                Counted[gear.Set] = alreadyWorn + 1;
                // The first equipped piece of a set is kept as that set's caster, so which piece
                // that is follows the equipped-items order.
                if (!FirstOf.ContainsKey(gear.Set))
                {
                    FirstOf[gear.Set] = item;
                }
            }
        }

        foreach (KeyValuePair<string, int> worn in Counted)
        {
            GearSet set = VaultGear.SetOf(worn.Key);
            if (set == null)
            {
                continue;
            }

            // Every tier at or below the worn count is added, not just the highest: wearing 4 of a
            // set with tiers at 2 and 4 gives both.
            foreach (SetTier tier in set.Tiers)
            {
                if (worn.Value >= tier.Pieces)
                {
                    // FirstOf always holds this key, because Counted and FirstOf are filled
                    // together.
                    Tiers.Add(new KeyValuePair<SetTier, ItemDrop.ItemData>(tier, FirstOf[worn.Key]));
                }
            }
        }
    }

    /// <summary>How many of a set's pieces the player is wearing.</summary>
    internal static int WornOf(Player player, string set)
    {
        Gather(player);
        return set != null && Counted.TryGetValue(set, out int worn) ? worn : 0;
    }

    /// <summary>Is anything worn that may cast.</summary>
    internal static bool Any(Player player)
    {
        if (player == null)
        {
            return false;
        }

        Gather(player);
        return Pieces.Count > 0 || Tiers.Count > 0;
    }

    /// <summary>Does anything worn cast on this trigger.</summary>
    internal static bool Has(Player player, string trigger)
    {
        if (player == null)
        {
            return false;
        }

        Gather(player);
        foreach (ItemDrop.ItemData piece in Pieces)
        {
            Legend legend = SupporterLegendaries.Of(piece);
            if (Answers(legend, trigger) && LegendCasts.Has(legend, trigger))
            {
                return true;
            }
        }

        foreach (KeyValuePair<SetTier, ItemDrop.ItemData> tier in Tiers)
        {
            if (LegendCasts.Has(tier.Key.Legend, trigger))
            {
                return true;
            }
        }

        return false;
    }

    private static bool Answers(Legend legend, string trigger)
    {
        if (legend == null || (!legend.Gear && !legend.Worn))
        {
            return false;
        }

        // A gear piece that is not marked worn answers only the triggers that belong to armour.
        return legend.Worn || trigger == "hurt" || trigger == "dodge" || trigger == "while_worn";
    }

    /// <summary>
    /// Only the local living player casts. skip leaves out one piece, letting a caller fire the
    /// trigger for everything else that is worn.
    /// </summary>
    internal static void Fire(Player player, string trigger, Character target, Vector3 point, ItemDrop.ItemData skip = null)
    {
        if (player == null || player != Player.m_localPlayer || player.IsDead())
        {
            return;
        }

        Gather(player);
        if (Pieces.Count == 0 && Tiers.Count == 0)
        {
            return;
        }

        // Copied first, because a cast may call Gather again in a later frame or for another
        // player and clear the shared lists mid-loop.
        ItemDrop.ItemData[] pieces = Pieces.ToArray();
        KeyValuePair<SetTier, ItemDrop.ItemData>[] tiers = Tiers.ToArray();
        // LegendFx.Wearing is set per cast so effects know which item cast them, and is always
        // restored in the finally, even if a cast throws.
        ItemDrop.ItemData worn = LegendFx.Wearing;
        try
        {
            foreach (ItemDrop.ItemData piece in pieces)
            {
                if (piece == skip)
                {
                    continue;
                }

                Legend legend = SupporterLegendaries.Of(piece);
                if (Answers(legend, trigger) && LegendCasts.Has(legend, trigger))
                {
                    LegendFx.Wearing = piece;
                    Ripen(legend, piece);
                    LegendCasts.Fire(player, piece, legend, trigger, target, point);
                }
            }

            foreach (KeyValuePair<SetTier, ItemDrop.ItemData> tier in tiers)
            {
                if (tier.Key.Legend == null || !LegendCasts.Has(tier.Key.Legend, trigger))
                {
                    continue;
                }

                LegendFx.Wearing = tier.Value;
                // Radius and scale are grown on the shared cast definition just before each cast,
                // so the values last set are what the next reader sees.
                Ripen(tier.Key.Legend, tier.Value);
                LegendCasts.Fire(player, tier.Value, tier.Key.Legend, trigger, target, point);
            }

            if (trigger == "full_bar")
            {
                DalretorSet.FullBar(player);
                WolfMoon.FullBar(player, skip);
            }
        }
        finally
        {
            LegendFx.Wearing = worn;
        }
    }

    /// <summary>
    /// Grow the casts with the item: a cast that has a grown radius or scale is set between its base
    /// and grown value by how far the item has grown. Called just before the cast is made.
    /// </summary>
    internal static void Ripen(Legend legend, ItemDrop.ItemData item)
    {
        // Growth is used as a Lerp factor; Mathf.Lerp clamps it to 0..1, so 0.5 between radius 4
        // and grown 8 gives 6.
        if (legend == null)
        {
            return;
        }

        float grown = AllarixUlfhednar.Growth(item);
        foreach (LegendCast cast in legend.Casts)
        {
            // A negative grown value means the cast does not grow; zero is still a valid target.
            if (cast.GrownRadius >= 0f)
            {
                cast.Radius = Mathf.Lerp(cast.BaseRadius, cast.GrownRadius, grown);
            }

            if (cast.GrownScale >= 0f)
            {
                cast.Scale = Mathf.Lerp(cast.BaseScale, cast.GrownScale, grown);
            }
        }
    }

    /// <summary>Is this item cast from as armour — a supporter piece worn as gear, or a vault gear piece.</summary>
    internal static bool Armour(ItemDrop.ItemData item, Legend legend)
    {
        return item != null && legend != null && (legend.Gear || legend.Worn || VaultGear.GearOf(item) != null);
    }

    // ------------------------------------------------------------ what the worn armour does

    /// <summary>One of mine landed: what is worn hears the hit, and the kill once the victim falls.</summary>
    internal static void Struck(Player player, Character victim)
    {
        if (player == null || victim == null || !Any(player))
        {
            return;
        }

        Vector3 point = victim.GetCenterPoint();
        Fire(player, "hit", victim, point);
        // Checked now so no death callback is registered when nothing worn answers "kill".
        if (!Has(player, "kill"))
        {
            return;
        }

        // The kill fires where the victim fell, at the height the hit landed.
        float rise = point.y - victim.transform.position.y;
        // Player.m_localPlayer is read again when the kill lands, since the player may have left
        // or changed by then.
        LegendSlain.When(victim, "vault_worn", (who, feet) => Fire(Player.m_localPlayer, "kill", who, feet + Vector3.up * rise));
    }

    /// <summary>Per-frame upkeep: a dodge as it starts, "while_worn" now and then, and the set's status effects.</summary>
    internal static void Tick()
    {
        Player player = Player.m_localPlayer;
        // Clearing the dodge flag here means a dodge already under way when play resumes still
        // fires as a new dodge.
        if (player == null || player.IsDead() || player.InIntro())
        {
            _dodging = false;
            return;
        }

        try
        {
            Gather(player);

            bool dodging = player.InDodge();
            // Fires only on the frame a dodge starts, not for each frame it lasts.
            if (dodging && !_dodging)
            {
                Fire(player, "dodge", null, player.transform.position);
            }

            _dodging = dodging;

            // _wornAt starts at 0, so the first tick after loading fires at once.
            if (Time.time >= _wornAt) // every quarter second, not every frame
            {
                _wornAt = Time.time + WornEvery;
                // The timer moves on even with nothing worn, so putting a piece on does not fire
                // on that same frame.
                if (Pieces.Count > 0 || Tiers.Count > 0)
                {
                    Fire(player, "while_worn", null, player.transform.position);
                }
            }

            if (Time.time >= _tiersAt)
            {
                _tiersAt = Time.time + TierEvery;
                Bonuses(player);
            }
        }
        catch (Exception error)
        {
            LegendKit.Warn("vault armour stumbled", error);
        }
    }

    /// <summary>
    /// The set's status effects: one per tier in weight that defines one, removed as soon as the tier drops.
    /// </summary>
    private static void Bonuses(Player player)
    {
        SEMan man = player.GetSEMan();
        if (man == null)
        {
            return;
        }

        // Built fresh each run so an effect stays only while some tier in weight still names it.
        HashSet<int> wanted = new();
        foreach (KeyValuePair<SetTier, ItemDrop.ItemData> tier in Tiers)
        {
            SE_Stats effect = tier.Key.Made;
            if (effect == null)
            {
                continue;
            }

            int hash = effect.NameHash();
            wanted.Add(hash);
            // An effect already on the wearer is left as it is rather than being added again.
            if (!man.HaveStatusEffect(hash))
            {
                man.AddStatusEffect(effect);
            }

            // Added to Ours even if the effect was already on from elsewhere, so dropping the tier
            // later also removes it.
            Ours.Add(hash);
        }

        // Gathered first, because Ours cannot be changed while it is being walked.
        List<int> stale = new();
        foreach (int hash in Ours)
        {
            if (!wanted.Contains(hash))
            {
                stale.Add(hash);
            }
        }

        foreach (int hash in stale)
        {
            Ours.Remove(hash);
            if (man.HaveStatusEffect(hash))
            {
                man.RemoveStatusEffect(hash, true);
            }
        }
    }

    // --------------------------------------------------------- what a worn cast does

    internal static void Act(Player player, ItemDrop.ItemData item, Legend legend, LegendCast cast, Character target, Vector3 point)
    {
        if (player == null || cast == null)
        {
            return;
        }

        try
        {
            // Growth share scales each amount; with share 0 stamina and heal give nothing and show
            // nothing.
            float grown = LegendGrowth.Share(legend, LegendGrowth.Fed(item));
            switch (cast.Action)
            {
                case "status":
                    Status(player, item, legend, cast, target, point, grown);
                    break;

                case "heal":
                    Heal(player, cast, grown);
                    break;

                case "stamina":
                    // Flat amount plus a share of max stamina: amount 10, share 0.1, max 100,
                    // growth 1 gives 20.
                    float gift = (cast.Amount + (cast.Share * player.GetMaxStamina())) * grown;
                    if (gift > 0f)
                    {
                        player.AddStamina(gift);
                        Mine(cast, player);
                    }

                    break;

                case "buff":
                    if (cast.Buff != null)
                    {
                        player.GetSEMan().AddStatusEffect(cast.Buff, true);
                        Mine(cast, player);
                    }

                    break;
            }
        }
        catch (Exception error)
        {
            // cast is known non-null here because of the check at the top.
            Plugin.Detail("Vault armour: " + (legend != null ? legend.Id : "a piece") + " could not " + cast.Action + ": " + error.Message);
        }
    }

    private static void Look(LegendCast cast, Vector3 at)
    {
        Show(cast, at, cast.Scale, FxNear.Push);
    }

    // Shown on the ground around the wearer.
    private static void Mine(LegendCast cast, Player player)
    {
        // Raised 0.1 above the feet so the ground effect does not sink into the terrain.
        Show(cast, player.transform.position + (Vector3.up * 0.1f), cast.Scale * LegendFx.Big(1f, WornWide), FxNear.Ground);
    }

    private static void Show(LegendCast cast, Vector3 at, float scale, FxNear near)
    {
        // Casts with no prefab, or one LegendCasts.Looks refuses, apply with no effect shown.
        if (string.IsNullOrEmpty(cast.Prefab) || !LegendCasts.Looks(cast.Prefab))
        {
            return;
        }

        GameObject what = LegendFx.Show(cast.Prefab, at, Quaternion.identity, scale, 4f, near);
        if (what != null && cast.Tint.a > 0f)
        {
            LegendKit.Drench(what, cast.Tint, 1.6f);
        }
    }

    /// <summary>Who a worn cast's status is for — never the wearer's own.</summary>
    private static bool Foe(Player player, Character who)
    {
        // The wearer and the dead are never picked, so a radius status cannot come back onto the
        // wearer.
        if (who == null || who == player || who.IsDead())
        {
            return false;
        }

        if (!who.IsPlayer())
        {
            return LegendPowers.Foe(player, who);
        }

        // Other players are hit only when PowerApi.CanHit allows it.
        return CysaRa.Api.PowerApi.CanHit(player, who, true);
    }

    private static void Status(Player player, ItemDrop.ItemData item, Legend legend, LegendCast cast, Character target, Vector3 point, float grown)
    {
        string name = StatusName(cast.Status);
        if (cast.Aim == "self")
        {
            // Burning and poison are never put on the wearer.
            if (cast.Status != "burning" && cast.Status != "poison")
            {
                player.GetSEMan().AddStatusEffect(name.GetStableHashCode(), true);
                Mine(cast, player);
            }

            return;
        }

        // Centre order: the target, else the given point unless it is Vector3.zero, else the
        // wearer.
        Vector3 at = target != null ? target.GetCenterPoint() : point != Vector3.zero ? point : player.GetCenterPoint();
        List<Character> hit = new();
        if (cast.Radius > 0f)
        {
            // The radius grows only for legends with a Grow entry; otherwise it is used as set.
            float reach = cast.Radius * (legend != null && legend.Grow != null ? LegendGrowth.Reach(legend, LegendGrowth.Fed(item)) : 1f);
            foreach (Character who in Character.GetAllCharacters())
            {
                if (Foe(player, who) && Vector3.Distance(who.GetCenterPoint(), at) <= reach)
                {
                    hit.Add(who);
                }
            }
        }
        else if (Foe(player, target))
        {
            hit.Add(target);
        }

        // Burning, poison and frost do damage scaled by growth; other statuses only apply their
        // effect.
        float amount = cast.Amount * grown;
        foreach (Character who in hit)
        {
            HitData blow = new();
            switch (cast.Status)
            {
                case "burning":
                    blow.m_damage.m_fire = amount;
                    break;

                case "poison":
                    blow.m_damage.m_poison = amount;
                    break;

                case "frost":
                    blow.m_damage.m_frost = amount;
                    blow.m_statusEffectHash = name.GetStableHashCode();
                    break;

                // Unknown status names fall through to "Smoked" in StatusName.
                default:
                    blow.m_statusEffectHash = name.GetStableHashCode();
                    break;
            }

            blow.m_point = who.GetCenterPoint();
            blow.m_dir = (who.GetCenterPoint() - player.GetCenterPoint()).normalized;
            blow.m_hitType = HitData.HitType.PlayerHit;
            blow.m_skill = Skills.SkillType.None;
            // Not dodgeable or blockable, so the status always reaches its target.
            blow.m_dodgeable = false;
            blow.m_blockable = false;
            blow.SetAttacker(player);
            who.Damage(blow);
            Look(cast, blow.m_point);
        }
    }

    internal static string StatusName(string status)
    {
        switch (status)
        {
            case "burning": return "Burning";
            case "frost": return "Frost";
            case "poison": return "Poison";
            case "wet": return "Wet";
            case "tared": return "Tared";
            case "immobilized": return "Immobilized";
            // Any name not listed, null included, maps to "Smoked".
            default: return "Smoked";
        }
    }

    private static void Heal(Player player, LegendCast cast, float grown)
    {
        float gift = (cast.Amount + (cast.Share * player.GetMaxHealth())) * grown;
        if (gift > 0f)
        {
            player.Heal(gift);
            Mine(cast, player);
        }

        // With no radius, only the wearer is healed.
        if (cast.Radius <= 0f)
        {
            return;
        }

        Near.Clear();
        Player.GetPlayersInRange(player.transform.position, cast.Radius, Near);
        foreach (Player friend in Near)
        {
            if (friend != null && friend != player && !friend.IsDead())
            {
                // Each friend's heal uses their own max health, not the wearer's.
                float mend = (cast.Amount + (cast.Share * friend.GetMaxHealth())) * grown;
                if (mend > 0f)
                {
                    friend.Heal(mend);
                    Look(cast, friend.GetCenterPoint());
                }
            }
        }

        Near.Clear();
    }

    // ------------------------------------------------------------------------------ the engine's own knocks

    /// <summary>What the wearer is struck by — an enemy's or a player's hit that did real damage.</summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    private static void Hurt(Character __instance, HitData hit)
    {
        Player player = Player.m_localPlayer;
        if (__instance == null || hit == null || player == null || __instance != player || player.IsDead())
        {
            return;
        }

        try
        {
            // Only enemy and player hits count; other hit types, such as falls or the environment,
            // never fire "hurt".
            if (hit.m_hitType != HitData.HitType.EnemyHit && hit.m_hitType != HitData.HitType.PlayerHit)
            {
                return;
            }

            Character attacker = hit.GetAttacker();
            // Self-inflicted and zero-damage hits are ignored, so blocked or fully resisted blows
            // do not fire.
            if (attacker == null || attacker == player || hit.GetTotalDamage() <= 0f || !Any(player))
            {
                return;
            }

            Fire(player, "hurt", attacker, attacker.GetCenterPoint());
        }
        catch (Exception error)
        {
            LegendKit.Warn("vault armour could not answer a blow", error);
        }
    }

    // ------------------------------------------------------------------------- what the tooltip writes

    /// <summary>
    /// A piece of a vault set lists every tier of its set, lit when the piece is equipped and enough
    /// of the set is worn.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
        new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    private static void SetLines(ItemDrop.ItemData item, bool appending, ref string __result)
    {
        // Set lines are added only to the whole tooltip, not to the part being appended.
        if (appending || item == null)
        {
            return;
        }

        Gear gear = VaultGear.GearOf(item);
        GearSet set = gear != null ? VaultGear.SetOf(gear.Set) : null;
        if (set == null || set.Tiers.Count == 0)
        {
            return;
        }

        // The count is for the local player, so tooltips of pieces not worn by them still show
        // against what they wear.
        int worn = WornOf(Player.m_localPlayer, set.Id);
        System.Text.StringBuilder lines = new(__result ?? "");
        foreach (SetTier tier in set.Tiers)
        {
            string did = tier.TipKey != null ? Loc.T(tier.TipKey) : "";
            lines.Append("\n<color=");
            // A tier is lit only when it is in weight and this piece is one of those equipped.
            lines.Append(worn >= tier.Pieces && item.m_equipped ? Lit : Asleep);
            lines.Append('>');
            lines.Append(Loc.T("vault_set_tier_line", Loc.T(tier.NameKey), tier.Pieces.ToString(System.Globalization.CultureInfo.InvariantCulture), did));
            lines.Append("</color>");
        }

        __result = lines.ToString();
    }

    private const string Lit = "#ffc966";
    private const string Asleep = "#8a8f99";

    /// <summary>Forgets the local player's state when the player leaves.</summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Player), "OnDestroy")]
    private static void Leaving(Player __instance)
    {
        // Other players' OnDestroy must not clear the local state.
        if (__instance != null && __instance == Player.m_localPlayer)
        {
            Ours.Clear();
            _dodging = false;
            // Forces the next Gather to rebuild, as the cached _by is being destroyed.
            _frame = -1;
        }
    }

    /// <summary>
    /// Around every cast: a piece cast from as armour is marked as the one being worn for the cast,
    /// and its tally goes up; the previous wearing is put back afterwards, even on an exception.
    /// </summary>
    [HarmonyPatch]
    private static class WornCast
    {
        private static MethodBase Target()
        {
            return AccessTools.Method(typeof(LegendCasts), "Cast", new[]
            {
                typeof(Player), typeof(ItemDrop.ItemData), typeof(Legend), typeof(LegendCast), typeof(Character), typeof(Vector3),
            });
        }

        /// <summary>
        /// The patch is skipped when LegendCasts.Cast with this signature is not found, rather than
        /// failing to apply.
        /// </summary>
        private static bool Prepare()
        {
            return Target() != null;
        }

        private static MethodBase TargetMethod()
        {
            return Target();
        }

        /// <summary>
        /// __1 and __2 are the item and legend arguments. __state keeps the previous wearing for
        /// the finalizer.
        /// </summary>
        private static void Prefix(ItemDrop.ItemData __1, Legend __2, out ItemDrop.ItemData __state)
        {
            __state = LegendFx.Wearing;
            if (Armour(__1, __2))
            {
                LegendFx.Wearing = __1;
                // A null id is tallied under the empty string.
                Casts[__2.Id ?? ""] = CastsOf(__2.Id ?? "") + 1;
            }
        }

        private static Exception Finalizer(Exception __exception, ItemDrop.ItemData __state)
        {
            LegendFx.Wearing = __state;
            // The exception is passed on unchanged; only the wearing is put back.
            return __exception;
        }
    }
}
