using System.Collections.Generic;
using System;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// The things the enchanting table does to the crafter while it works - one effect for a
/// reroll, one for a refusal, and a ladder that grows with the tier for a raise - all taken from
/// the game's own prefabs rather than made here, so a game update moves them with everyone else.
/// </summary>
/// <remarks>
/// Which of those sources the game carries is only known once a world is loaded, so they are
/// looked for then, and every layer that is found goes on the ladder; the missing ones are named
/// in the log.
/// </remarks>
internal static class EnchantEffects
{
    /// <summary>
    /// The prefabs walked, in order of preference, for a looping particle to stand as the
    /// table's drifting runes.
    /// </summary>
    private static readonly string[] AmbientSources =
        ["piece_magetable", "piece_magetable_ext", "eitrrefinery", "guard_stone", "Runestone", "BossStone_Eikthyr", "piece_dvergr_lantern"];

    /// <summary>
    /// One tier layer: an effect list and whether it is spawned on the player or in the world.
    /// </summary>
    private sealed class Layer
    {
        /// <summary>
        /// A Layer always holds an effect that is not null, because AddLayer skips null.
        /// </summary>
        internal EffectList Effect;
        internal bool OnPlayer;
    }

    /// <summary>Boss stones carrying an item stand with a power to wash over the player.</summary>
    private static readonly string[] PowerStones =
        ["BossStone_Eikthyr", "BossStone_TheElder", "BossStone_Bonemass", "BossStone_DragonQueen",
         "BossStone_Yagluth", "BossStone_TheQueen", "BossStone_Fader"];

    /// <summary>Crafting stations with a crafted-item sound, in order of preference.</summary>
    private static readonly string[] Stations =
        ["piece_magetable", "forge", "piece_artisanstation", "piece_workbench", "piece_stonecutter"];

    /// <summary>Player shields, for their blocked-blow thud.</summary>
    private static readonly string[] Shields =
        ["ShieldWood", "ShieldBronzeBuckler", "ShieldBanded", "ShieldIronSquare"];

    /// <summary>What raising to a tier is to play, lowest first.</summary>
    private static readonly List<Layer> Ladder = new();
    /// <summary>
    /// _looked turns true once everything is found or after the twelfth try, whichever comes first.
    /// After that, Look does nothing for the rest of the session.
    /// </summary>
    private static bool _looked;
    private static int _tries;
    private static float _nextLook;
    private static GameObject _ambient;
    private static EffectList _reroll;
    private static EffectList _refuse;
    /// <summary>Every log line already written, so each is said only once.</summary>
    private static readonly HashSet<string> _said = new();

    internal static GameObject Ambient()
    {
        Look();
        return _ambient;
    }

    internal static void Rerolled(Player player, Transform table)
    {
        Look();
        Play(_reroll, false, player, table);
    }

    internal static void Raised(Player player, Transform table, int tier)
    {
        Look();
        // Raising to a tier plays the first tier-many layers together. A tier above the ladder's
        // size plays them all, and a tier of zero or below still plays one. With an empty ladder,
        // n is zero.
        int n = Mathf.Clamp(tier, 1, Ladder.Count);
        for (int i = 0; i < n; i++)
        {
            // The pattern match skips any null entry.
            if (Ladder[i] is { } step) Play(step.Effect, step.OnPlayer, player, table);
        }
    }

    internal static void Refused(Player player, Transform table)
    {
        Look();
        Play(_refuse, false, player, table);
    }

    private const float Lift = 1.1f;

    private static void Play(EffectList effect, bool onPlayer, Player player, Transform table)
    {
        // An effect that was never found is simply silent, so callers need no checks of their own.
        if (effect == null || effect.m_effectPrefabs == null || effect.m_effectPrefabs.Length == 0) return;
        try
        {
            // Create is the game's own in-world spawn; parenting to the player keeps the wash on them.
            if (onPlayer && player != null) effect.Create(player.transform.position, Quaternion.identity, player.transform);
            else if (table != null) effect.Create(table.position + Vector3.up * Lift, table.rotation);
            else if (player != null) effect.Create(player.transform.position, Quaternion.identity, player.transform);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("An enchanting effect could not be played, so it is skipped: " + e.Message);
        }
    }

    private static void Look()
    {
        // The whole ladder is looked for at once, once a world exists, and again every five
        // seconds until all of it is there - at most twelve times.
        if (_looked || ZNetScene.instance == null) return;
        if (Time.time < _nextLook) return;
        // Setting the next look before anything can throw means a failing look also waits five
        // seconds before trying again.
        _nextLook = Time.time + 5f;
        _tries++;
        // After the twelfth try this is the last search, even if something is still missing.
        _looked = _tries >= 12;
        // The ladder is rebuilt from scratch on each try, so layers found earlier are not added
        // twice.
        Ladder.Clear();
        try
        {
            _ambient = FindAmbient();
            // A reroll plays the crafting station's finishing sparkle, or the level up chime when
            // no station has one.
            EffectList done = FindCraftDone();
            EffectList level = FindLevelUp();
            EffectList power = FindStonePower(false);
            EffectList wash = FindStonePower(true);
            // With neither effect found, a reroll makes no sound or sparkle.
            _reroll = done ?? level;
            _refuse = FindRefusal();
            // Lowest tier first; the wash over the player crowns the ladder.
            AddLayer(done, false);
            AddLayer(level, false);
            AddLayer(power, false);
            AddLayer(wash, true);
            if (Ladder.Count == 0) Said("No vanilla effect was found for the enchanting table, so enchanting stays quiet.");

            // Once the looking is over, the log names what the game does not carry.
            var missing = new List<string>();
            if (_ambient == null) missing.Add("drifting runes");
            if (done == null)     missing.Add("finishing sparkle");
            if (level == null)    missing.Add("level up chime");
            if (power == null)    missing.Add("guardian power burst");
            if (wash == null)     missing.Add("guardian power wash");
            // A full find stops the search early, before the twelve tries run out.
            if (missing.Count == 0) _looked = true;
            // The list of missing layers is written only once the search is over, so earlier tries
            // that miss some layers do not fill the log.
            if (missing.Count > 0 && _looked)
                Said("The enchanting table found no vanilla source for: " + string.Join(", ", missing.ToArray()) +
                     ". Those layers are skipped, so raising a tier has " + Ladder.Count + " of 4 layers and the steps feel less different than they should.");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("The enchanting effects could not be gathered, so enchanting stays quiet: " + e.Message);
        }
    }

    private static void AddLayer(EffectList effect, bool onPlayer)
    {
        if (effect != null) Ladder.Add(new Layer { Effect = effect, OnPlayer = onPlayer });
    }

    private static GameObject Prefab(string name)
    {
        return ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
    }

    /// <summary>
    /// The enabled entries of a list that have a prefab without a network view; null when none
    /// is left.
    /// </summary>
    private static EffectList Keep(EffectList source) => Keep(source, false);

    /// <summary>
    /// The loose pass keeps networked prefabs too. It is tried only when the strict pass finds
    /// nothing, and the log says so when it is what was taken.
    /// </summary>
    private static EffectList Keep(EffectList source, bool loose)
    {
        if (source == null || source.m_effectPrefabs == null) return null;
        List<EffectList.EffectData> usable = new();
        foreach (var entry in source.m_effectPrefabs)
        {
            if (entry == null || !entry.m_enabled || entry.m_prefab == null) continue;
            // A prefab with a network view would spawn a networked object for everyone, so the
            // strict pass leaves it out.
            if (loose || entry.m_prefab.GetComponent<ZNetView>() == null) usable.Add(entry);
        }
        // The kept entries go into a new list, so the game's own list is left unchanged.
        return usable.Count > 0 ? new EffectList { m_effectPrefabs = usable.ToArray() } : null;
    }

    private static void Picked(string what, string from) { Said("The enchanting table takes " + what + " from the game's own " + from + "."); }

    /// <summary>
    /// Lines are kept for the whole session, so a line repeated on later looks is written only
    /// once.
    /// </summary>
    private static void Said(string line) { if (_said.Add(line)) Plugin.Log.LogInfo(line); }

    private static EffectList FindCraftDone() =>
        FindCraftDone(false) ?? FindCraftDone(true);

    /// <summary>
    /// The completion fanfare of a crafting station - the game's own spark-and-sound when an
    /// item is made, which is exactly what a successful enchant should answer with.
    /// </summary>
    private static EffectList FindCraftDone(bool loose)
    {
        foreach (string name in Stations)
        {
            GameObject prefab = Prefab(name);
            CraftingStation station = prefab != null ? prefab.GetComponent<CraftingStation>() : null;
            if (station == null) continue;
            EffectList kept = Keep(station.m_craftItemDoneEffects, loose);
            if (kept != null) { Picked("its finishing sparkle", name + (loose ? ", the same networked effect the game plays itself" : string.Empty)); return kept; }
            if (!loose) Why(name, "finishing sparkle", station.m_craftItemDoneEffects);
        }
        // The inventory window may not be up when the world loads, so this fallback can appear on
        // a later try.
        if (InventoryGui.instance == null)
        {
            if (!loose) Said("The enchanting table wanted the inventory window for its finishing sparkle and the window is not up yet.");
            return null;
        }
        EffectList fromWindow = Keep(InventoryGui.instance.m_craftItemDoneEffects, loose);
        if (fromWindow != null) { Picked("its finishing sparkle", "InventoryGui" + (loose ? ", the same networked effect the game plays itself" : string.Empty)); return fromWindow; }
        if (!loose) Why("InventoryGui", "finishing sparkle", InventoryGui.instance.m_craftItemDoneEffects);
        return null;
    }

    private static EffectList FindLevelUp()
    {
        GameObject prefab = Prefab("Player");
        Player player = prefab != null ? prefab.GetComponent<Player>() : null;
        // The level up chime has only the strict pass, so a networked chime is never taken.
        EffectList level = player != null ? Keep(player.m_skillLevelupEffects) : null;
        if (level != null) Picked("its level up chime", "Player");
        return level;
    }

    /// <summary>
    /// The guardian power effect of the first boss stone whose item stand carries one - the
    /// burst in the world, or the wash over the player.
    /// </summary>
    private static EffectList FindStonePower(bool onPlayer) =>
        FindStonePower(onPlayer, false) ?? FindStonePower(onPlayer, true);

    private static EffectList FindStonePower(bool onPlayer, bool loose)
    {
        foreach (string name in StoneNames())
        {
            GameObject prefab = Prefab(name);
            // A missing stone is named only on the strict pass, so the loose pass does not log it
            // a second time.
            if (prefab == null) { if (!loose) Said("The enchanting table looked for " + name + " and this game has no such prefab."); continue; }
            ItemStand stand = prefab.GetComponentInChildren<ItemStand>(true);
            if (stand == null) { if (!loose) Said("The enchanting table looked at " + name + " and it carries no item stand to take a guardian power from."); continue; }
            EffectList source = onPlayer ? stand.m_activatePowerEffectsPlayer : stand.m_activatePowerEffects;
            EffectList kept = Keep(source, loose);
            if (kept != null) { Picked(onPlayer ? "its guardian power wash over the player" : "its guardian power burst", name + (loose ? ", the same networked effect the game plays itself" : string.Empty)); return kept; }
            if (!loose) Why(name, onPlayer ? "guardian power wash" : "guardian power burst", source);
        }
        return null;
    }

    /// <summary>
    /// States what a source list held that the strict filter kept none of, so the log says why
    /// a layer is missing.
    /// </summary>
    private static void Why(string name, string what, EffectList source)
    {
        if (source == null || source.m_effectPrefabs == null || source.m_effectPrefabs.Length == 0)
        { Said("The enchanting table looked at " + name + " for its " + what + " and the list is empty."); return; }
        int networked = 0, off = 0, empty = 0;
        foreach (var entry in source.m_effectPrefabs)
        {
            if (entry == null || entry.m_prefab == null) empty++;
            else if (!entry.m_enabled) off++;
            else if (entry.m_prefab.GetComponent<ZNetView>() != null) networked++;
        }
        Said("The enchanting table looked at " + name + " for its " + what + " and passed over all " +
             source.m_effectPrefabs.Length + " of its effects: " + networked + " are networked objects, " + off +
             " are switched off, " + empty + " are empty.");
    }

    /// <summary>
    /// Every boss stone the prefab list carries: the built-in seven by name first, then any
    /// other prefab whose name starts with BossStone.
    /// </summary>
    private static List<string> StoneNames()
    {
        // The built-in stones come first and in order, so the first stone in the list that carries
        // an effect wins. Any other stones are checked after them, in prefab order, with no
        // duplicates.
        var names = new List<string>(PowerStones);
        if (ZNetScene.instance == null || ZNetScene.instance.m_prefabs == null) return names;
        foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
        {
            if (prefab == null) continue;
            string n = prefab.name;
            // The name check ignores case, but the test against names already in the list does
            // not.
            if (n.StartsWith("BossStone", StringComparison.OrdinalIgnoreCase) && !names.Contains(n)) names.Add(n);
        }
        return names;
    }

    /// <summary>
    /// The gate refused: the first crafting station's failed craft sound, and otherwise the first
    /// shield's blocked blow, played at the altar rather than over the crafter.
    /// </summary>
    private static EffectList FindRefusal()
    {
        foreach (string name in Stations)
        {
            GameObject prefab = Prefab(name);
            CraftingStation station = prefab != null ? prefab.GetComponent<CraftingStation>() : null;
            EffectList kept = station != null ? Keep(station.m_craftItemDoneFailEffects) : null;
            if (kept != null) { Picked("its refused craft sound", name); return kept; }
        }
        foreach (string name in Shields)
        {
            GameObject prefab = Prefab(name);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            ItemDrop.ItemData.SharedData data = drop != null && drop.m_itemData != null ? drop.m_itemData.m_shared : null;
            EffectList kept = data != null ? Keep(data.m_blockEffect) : null;
            if (kept != null) { Picked("its blocked blow thud for a refusal", name); return kept; }
        }
        return null;
    }

    /// <summary>
    /// The first looping particle child, made of particles alone, among the ambient sources.
    /// </summary>
    private static GameObject FindAmbient()
    {
        foreach (string name in AmbientSources)
        {
            GameObject prefab = Prefab(name);
            if (prefab == null) continue;
            foreach (ParticleSystem ps in prefab.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (ps == null || !ps.main.loop) continue;
                GameObject go = ps.gameObject;
                // The root of the prefab is skipped, since that object is the station itself.
                if (go == prefab) continue;
                if (Bare(go)) { Picked("its drifting runes", name + " (" + go.name + ")"); return go; }
            }
        }
        Plugin.Log.LogInfo("No looping vanilla particle was found for the enchanting table, so it stands without ambient runes.");
        return null;
    }

    private static bool Bare(GameObject candidate)
    {
        foreach (Renderer r in candidate.GetComponentsInChildren<Renderer>(true))
        {
            // Any mesh or sprite renderer in the candidate rules it out, because the runes must
            // hold particles alone.
            if (r is not ParticleSystemRenderer) return false;
        }
        // A candidate with a collider, a network view or a self-destruct timer is rejected.
        return candidate.GetComponentInChildren<Collider>(true) == null
               && candidate.GetComponentInChildren<ZNetView>(true) == null
               && candidate.GetComponentInChildren<TimedDestruction>(true) == null;
    }
}
