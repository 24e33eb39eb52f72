/*
 * Counts the distinct biomes the player has fought in during the current Game instance, up to
 * nine, and turns that count into a damage multiplier and a walking line of lightning strikes.
 * Fought adds the biome the player stands in; Count, and through it Bonus, Swung and Describe,
 * read the set. Both Fought and Count call Trip first, so a new Game instance empties the set
 * before it is read or added to. Swung fires only on every Chain-th link of a swing chain and
 * hands the strikes to a coroutine that places one per counted biome.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>The secondary that makes exploring count: every biome fought in
/// this trip, up to nine, is a step. Every few swings of a chain it walks a
/// line of lightning strikes out in front of you, one further along per
/// world.</summary>
internal sealed class NineWorlds
{
    /// <summary>
    /// Hard cap on counted biomes, enforced both when adding and when reading Count.
    /// </summary>
    internal const int Worlds = 9;

    internal int Chain = 3;
    internal float Per = 0.04f, Step = 1.6f, Share = 0.22f, Radius = 1.8f;
    internal float Push = 25f, Stagger = 1.5f, Gap = 0.07f;
    internal string Look = "fx_lightningstaffprojectile_hit";
    internal string Sound = "sfx_staff_lightning_fire";
    internal string Walked = "vfx_lightningstaff_fire";

    /// <summary>
    /// A set, so fighting in the same biome again adds nothing.
    /// </summary>
    private readonly HashSet<Heightmap.Biome> _walked = new();
    /// <summary>
    /// The Game instance the set belongs to; Forge nulls it so the next Trip call treats the game
    /// as new.
    /// </summary>
    private Game _trip;

    internal string Forge(Legend legend)
    {
        _walked.Clear();
        _trip = null;
        return ", and every world fought in this trip, up to nine, adds a step to the end of the chain and to every blow";
    }

    private void Trip()
    {
        // A reference comparison, so any new Game.instance clears the biomes walked before it.
        if (_trip != Game.instance)
        {
            _trip = Game.instance;
            _walked.Clear();
        }
    }

    internal int Count
    {
        get { Trip(); return Mathf.Min(Worlds, _walked.Count); }
    }

    /// <summary>
    /// With Per 0.04 and five biomes this gives 1.2; Per is clamped to 0.2, so the most it can
    /// reach is 2.8.
    /// </summary>
    internal float Bonus => 1f + Mathf.Clamp(Per, 0f, 0.2f) * Count;

    /// <summary>Fed from the fight, because biome is where the player stands.</summary>
    internal void Fought(Player player)
    {
        if (player == null) return;
        Trip();
        Heightmap.Biome world = player.GetCurrentBiome();
        // A None biome, a full set or a biome already counted returns before the effect and shout,
        // so each biome is announced once per trip.
        if (world == Heightmap.Biome.None || _walked.Count >= Worlds || !_walked.Add(world)) return;
        VegtamrLooks.Tone(
            LegendFx.Show(Walked, player.GetCenterPoint(), Quaternion.identity, 1f, 2f, FxNear.Hand),
            VegtamrLooks.Storm);
        LegendKit.Shout(player, "legend_vegtamr_world", Vegtamr.BiomeName(world), _walked.Count);
    }

    internal void Swung(Player player, ItemDrop.ItemData item, Legend legend, int chain)
    {
        int many = Count;
        // With Chain 3, chain values 2, 5 and 8 start the walk and every other value returns.
        if (player == null || item == null || many <= 0 || Chain <= 0 || (chain + 1) % Chain != 0) return;
        Supporters.Run(Steps(player, item, many));
    }

    /// <summary>One strike at a time, a short gap apart, each a step further
    /// out; nobody is struck twice by the same walk.</summary>
    private IEnumerator Steps(Player player, ItemDrop.ItemData item, int many)
    {
        // Start point and flat direction are taken once, so the line stays where the swing began
        // even if the player turns or moves.
        Vector3 start = player.transform.position;
        Vector3 way = OdinsRavens.Flat(player.transform.forward);
        float reach = LegendGrowth.Reach(item);

        Vegtamr.Show(Sound, start);
        HashSet<Character> struck = new();
        List<Character> hit = new(8);
        for (int n = 0; n < many; n++)
        {
            // The wait comes before each strike, the first one included.
            yield return new WaitForSeconds(Mathf.Clamp(Gap, 0.02f, 0.5f));
            if (player == null || player.IsDead()) yield break;
            // With Step 1.6 and reach 1, strikes land 1.4, 3.0 and 4.6 m ahead.
            Vector3 at = start + way * (1.4f + n * Mathf.Clamp(Step, 0.5f, 4f) * reach);
            at.y = VegtamrLooks.Floor(at, start.y);
            VegtamrLooks.Tone(
                LegendFx.Show(Look, at + Vector3.up * 0.2f, Quaternion.identity,
                    LegendFx.Big(0.6f, 0.9f), 2f, FxNear.Ground),
                VegtamrLooks.Storm);
            VegtamrRing.Burst(at, 0.2f, Radius * reach, 0.25f,
                n % 2 == 0 ? VegtamrLooks.Storm : VegtamrLooks.HelGrey, 0.07f, 0.2f);
            OdinsTwinBlades.Around(player, at + Vector3.up * 0.8f, Radius * reach, hit);
            foreach (Character who in hit)
            {
                // The struck set spans the whole walk, so overlapping circles hit each creature
                // once.
                if (!struck.Add(who)) continue;
                float taken = LegendKit.Roll(player, item, Share);
                JarlPowers.Strike(player, item, who, Vegtamr.Road(taken), Push, Stagger, way);
            }
        }
    }

    internal string Describe(ItemDrop.ItemData item)
    {
        // With Per 0.04 and five biomes the shown bonus is 20 percent.
        int many = Count;
        return Loc.T("legend_power_vegtamr_worlds",
            many.ToString(CultureInfo.InvariantCulture),
            Mathf.RoundToInt(Mathf.Clamp(Per, 0f, 0.2f) * many * 100f)
                .ToString(CultureInfo.InvariantCulture),
            many.ToString(CultureInfo.InvariantCulture));
    }
}
