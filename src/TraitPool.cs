using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content;

// The pool a rare creature's traits are drawn from and the tier each trait stands at (MP-OPEN — "Gets cool at tier 5,
// they pick from a pool too"): each trait's draw weight, which creatures it fits, the tier a creature may carry traits
// up to, and the colour each trait is told by.
internal static class TraitPool
{
    // Above this much health a creature is too large to bring a companion.
    internal const float BigBody = 800f;
    /// <summary>
    /// Indexed by the trait's number, so the order here has to match the Affix values from 0 to 20.
    /// </summary>
    private static readonly int[] Tiers =
    {
        0, 0, 0, 0, 0, 0, 0,       // none, shielded, enraged, reflective, hardy, swift, regenerating — a start-valley creature's own gifts
        1, 1, 1, 1,                 // burning, venomous, vampiric, thorned
        2, 2, 2, 2,                 // frostbound, ironhide, draining, warder
        3, 3, 3, 3,                 // berserk, plaguebearer, summoner, splitting
        4, 4,                       // blinking, mirrored
    };

    /// <summary>
    /// Numbers outside the table, and none, count as tier 0.
    /// </summary>
    internal static int Tier(Affix affix) { int i = (int)affix; return i > 0 && i < Tiers.Length ? Tiers[i] : 0; }

    // The full draw weight. A first rare card's weight is its own setting, clamped to this; any other trait has the full
    // weight while its toggle is on and ZERO while it is off, so it cannot roll.
    internal const int NewWeight = 100;
    private static bool Lit(Synced<bool> toggle) => toggle != null && toggle.Value;
    /// <summary>
    /// A missing weight setting means full weight; a set one is held to 0..100, so a negative
    /// weight reads as 0 (cannot roll).
    /// </summary>
    private static int Weighed(Synced<int> weight) => weight != null ? Mathf.Clamp(weight.Value, 0, NewWeight) : NewWeight;
    internal static bool Allowed(Affix affix) => Weight(affix) > 0;
    internal static int Weight(Affix affix)
    {
        switch (affix)
        {
            // The draw weights of the first rare cards, settable on the card itself (MP spec 36, owner asked).
            case Affix.Shielded: return Weighed(Affixes.ShieldedWeight);
            case Affix.Enraged: return Weighed(Affixes.EnragedWeight);
            case Affix.Reflective: return Weighed(Affixes.ReflectiveWeight);
            case Affix.Hardy: return Weighed(Affixes.HardyWeight);
            case Affix.Swift: return Lit(Swift) ? NewWeight : 0;
            case Affix.Regenerating: return Lit(Regenerating) ? NewWeight : 0;
            case Affix.Burning: return Lit(Burning) ? NewWeight : 0;
            case Affix.Venomous: return Lit(Venomous) ? NewWeight : 0;
            case Affix.Vampiric: return Lit(Vampiric) ? NewWeight : 0;
            case Affix.Thorned: return Lit(Thorned) ? NewWeight : 0;
            case Affix.Frostbound: return Lit(Frostbound) ? NewWeight : 0;
            case Affix.Ironhide: return Lit(Ironhide) ? NewWeight : 0;
            case Affix.Draining: return Lit(Draining) ? NewWeight : 0;
            case Affix.Warder: return Lit(Warder) ? NewWeight : 0;
            case Affix.Berserk: return Lit(Berserk) ? NewWeight : 0;
            case Affix.Plaguebearer: return Lit(Plaguebearer) ? NewWeight : 0;
            case Affix.Summoner: return Lit(Summoner) ? NewWeight : 0;
            case Affix.Splitting: return Lit(Splitting) ? NewWeight : 0;
            case Affix.Blinking: return Lit(Blinking) ? NewWeight : 0;
            case Affix.Mirrored: return Lit(Mirrored) ? NewWeight : 0;
            default: return 0;
        }
    }

    // The cards' own toggles. OFF means the trait cannot roll.
    internal static Synced<bool> Swift, Regenerating, Burning, Venomous, Vampiric, Thorned, Frostbound, Ironhide,
                                    Draining, Warder, Berserk, Plaguebearer;
    // The kin and the reach traits: companions that arrive and creatures that move are _kinds of enemy_, each behind
    // its own toggle.
    internal static Synced<bool> Summoner, Splitting, Blinking, Mirrored;

    // A creature too large to bring a companion (MP spec 31 DECISION): fifty splitting giants are a server's worst
    // night (MP spec 36).
    internal static bool Fits(Affix affix, Character who)
    {
        // With no creature to judge by, every trait fits.
        if (who == null) return true;
        // Companion traits only: a creature over 800 health cannot take summoner, splitting or
        // mirrored.
        if (Kin(affix) && who.m_health > BigBody) return false;
        // A flying creature does not blink.
        if (affix == Affix.Blinking && who.m_flying) return false;
        return true;
    }

    internal static bool Kin(Affix affix) => affix == Affix.Summoner || affix == Affix.Splitting || affix == Affix.Mirrored;
    internal static bool AnyKin(int mask) => Affixes.Has(mask, Affix.Summoner) || Affixes.Has(mask, Affix.Splitting) || Affixes.Has(mask, Affix.Mirrored);

    // The tier a creature may carry traits up to. While traits follow the bosses it is the lower of what the world has
    // beaten and what the creature's land allows; otherwise there is no limit.
    internal static int TierFor(Character who)
    {
        // With the setting missing or off there is no cap, so Min below is never reached.
        if (Affixes.FollowBosses == null || !Affixes.FollowBosses.Value) return int.MaxValue;
        return Mathf.Min(BossGates.WorldBeaten(), LandTier(who));
    }

    // What the land by itself would allow, as a rung of the ladder: tier IS difficulty, so where a creature belongs is
    // its difficulty. Wherever the creature's prefab name is known its own tier is read (the longest matching name wins)
    // and kept by prefab; only a name we do not have falls back to the biome it stands in.
    internal static int LandTier(Character who)
    {
        if (who == null) return 0;
        ZNetView view = who.GetComponent<ZNetView>();
        // Prefab 0 means no valid network view; nothing is cached in that case, so the name is
        // matched again on each call.
        int prefab = view != null && view.IsValid() ? view.GetZDO().GetPrefab() : 0;
        if (prefab != 0 && LandOf.TryGetValue(prefab, out int cached)) return cached;
        string key = Utils.GetPrefabName(who.gameObject);
        int land = -1;
        int matched = 0;
        // Prefix match, and the longest prefix wins, so "BlobTar" (4) beats "Blob" (2) and
        // "Unbjorn" is matched by its own entry only.
        for (int i = 0; i < Lands.Length; i++)
            if (key.StartsWith(Lands[i].Key, System.StringComparison.Ordinal) && Lands[i].Key.Length > matched)
            {
                matched = Lands[i].Key.Length;
                land = Lands[i].Value;
            }
        // No name match: the biome answers instead, and is not cached, because it depends on where
        // the creature stands.
        if (land < 0) return BiomeTier(who.transform.position);
        if (prefab != 0) LandOf[prefab] = land;
        return land;
    }

    private static readonly System.Collections.Generic.KeyValuePair<string, int>[] Lands =
    {
        new("Boar", 0), new("Neck", 0), new("Greyling", 0), new("Deer", 0),
        new("Greydwarf", 1), new("Skeleton", 1), new("Ghost", 1), new("Troll", 1), new("Bjorn", 1),
        new("Draugr", 2), new("Blob", 2), new("Leech", 2), new("Surtling", 2), new("Wraith", 2), new("Abomination", 2),
        new("Wolf", 3), new("Hatchling", 3), new("Fenring", 3), new("Ulv", 3), new("StoneGolem", 3), new("Bat", 3), new("Serpent", 3),
        new("Goblin", 4), new("Lox", 4), new("Deathsquito", 4), new("BlobTar", 4), new("Unbjorn", 4),
        new("Seeker", 4), new("Gjall", 4), new("Tick", 4), new("Dverger", 4), new("Hare", 4), new("Charred", 4),
        new("Morgen", 4), new("Asksvin", 4), new("Volture", 4), new("FallenValkyrie", 4), new("BonemawSerpent", 4),
    };
    private static readonly Dictionary<int, int> LandOf = new();

    // The same ladder by where the creature stands, taken as its prefab goes unread (MP spec 36's own order).
    internal static int BiomeTier(Vector3 at)
    {
        // With no world generator, the creature is treated as standing in Meadows, tier 0.
        switch (WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(at) : Heightmap.Biome.Meadows)
        {
            case Heightmap.Biome.Meadows: return 0;
            case Heightmap.Biome.BlackForest: return 1;
            case Heightmap.Biome.Swamp: return 2;
            case Heightmap.Biome.Mountain:
            case Heightmap.Biome.Ocean: return 3;
            // Every biome not listed, and any biome flag not matched exactly, falls to the top
            // tier.
            default: return 4;
        }
    }

    // One colour per trait (IDEAS/1, "color the rare enemy particles, one trait/color"). Vivid but with enough drift toward
    // white that the warm floor glow under them never swallows the hue.
    internal static readonly Color[] Tones =
    {
        new(1f, 1f, 1f, 1f),             // none
        new(0.62f, 0.78f, 0.95f, 1f),    // shielded — pale steel blue
        new(0.95f, 0.42f, 0.22f, 1f),    // enraged — angry orange-red (not the boss's rage red)
        new(0.88f, 0.9f, 0.96f, 1f),     // reflective — silver
        new(0.58f, 0.74f, 0.36f, 1f),    // hardy — olive
        new(0.96f, 0.9f, 0.55f, 1f),     // swift — yellow
        new(0.45f, 0.9f, 0.5f, 1f),      // regenerating — green (IDEAS/1: "leaning green")
        new(1f, 0.55f, 0.18f, 1f),       // burning — orange flame
        new(0.55f, 0.85f, 0.25f, 1f),    // venomous — acid green
        new(0.78f, 0.12f, 0.16f, 1f),    // vampiric — crimson
        new(0.6f, 0.5f, 0.28f, 1f),      // thorned — thorn brown
        new(0.6f, 0.9f, 1f, 1f),         // frostbound — ice
        new(0.66f, 0.68f, 0.72f, 1f),    // ironhide — plate grey
        new(0.72f, 0.62f, 0.95f, 1f),    // draining — violet
        new(0.36f, 0.6f, 1f, 1f),        // warder — blue
        new(0.9f, 0.18f, 0.12f, 1f),     // berserk — red
        new(0.48f, 0.78f, 0.2f, 1f),     // plaguebearer — sickly green
        new(0.68f, 0.38f, 0.92f, 1f),    // summoner — orchid
        new(0.3f, 0.8f, 0.75f, 1f),      // splitting — teal
        new(0.4f, 0.42f, 0.95f, 1f),     // blinking — indigo
        new(0.85f, 0.82f, 1f, 1f),       // mirrored — pale
    };
    /// <summary>
    /// Out of range, and none, get white.
    /// </summary>
    internal static Color Tone(Affix affix) { int i = (int)affix; return i > 0 && i < Tones.Length ? Tones[i] : Tones[0]; }

    // The same colours as strings, built once: the meanings read on every refresh of a watched bar.
    private static readonly string[] Hexes = new string[21];
    /// <summary>
    /// Filled lazily, one slot at a time; numbers outside the range are clamped to 0..20 so they
    /// never index past the array.
    /// </summary>
    internal static string Hex(Affix affix) { int i = Mathf.Clamp((int)affix, 0, 20); return Hexes[i] ?? (Hexes[i] = ColorUtility.ToHtmlStringRGB(Tones[i])); }

    // The lowest bit the creature carries, for the colour of the light at a distance (the bar's words name every one).
    internal static Affix First(int mask)
    {
        // Only bits 1..20 count; a mask with none of them gives None, which Tone makes white.
        for (int i = 1; i < 21; i++) if ((mask & (1 << i)) != 0) return (Affix)i;
        return Affix.None;
    }
}
