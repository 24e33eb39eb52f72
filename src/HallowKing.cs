using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// The Hallow King, built on the Elder and worn with his own body when the Hallow bundle has it. He is a boss of his
/// own faction, sets no global key, drops his trophy, Hallow Embers and pumpkins, and rises on dry land near the point
/// he was called to.
/// </summary>
internal static class HallowKing
{
    /// <summary>The rings searched for his landing, out from where he was called.</summary>
    internal const float RiseFrom = 20f;
    internal const float RiseMost = 60f;
    internal const float RiseStep = 10f;
    /// <summary>This much above the water is dry, and he never rises into the sea.</summary>
    internal const float DryAbove = 1.50f;
    /// <summary>Water this deep over his feet is too deep.</summary>
    internal const float WadeDeep = 1.0f;
    internal const float SetBackLineEvery = 60f;
    /// <summary>Clear of boats, so nothing flips.</summary>
    internal const float ShipClear = 10f;
    internal const float LeaveReach = 80f;
    internal const float LeaveAfter = 60f;
    /// <summary>How often the heads and the server's watch run.</summary>
    private const float LookEvery = 1f;
    /// <summary>How many Hallow Embers a kill lays at his feet.</summary>
    private const int EmbersEach = 3;
    /// <summary>How many pumpkins he drops.</summary>
    private const int PumpkinsLeast = 3;
    private const int PumpkinsMost = 6;

    /// <summary>The emission sheet, found by name inside the Hallow bundle.</summary>
    internal const string BarkAsset = "MP_HallowKingBark_Emission";
    /// <summary>A text asset in the bundle whose notes carry the measured head fit.</summary>
    internal const string SocketsAsset = "MP_HallowKingSockets";
    /// <summary>Used when the fit cannot be read.</summary>
    internal const float HeadShrinkFallback = 0.4f;

    private static bool _made;
    private static GameObject? _prefab;
    private static GameObject? _body;
    private static GameObject? _scythe;
    private static GameObject? _mace;
    private static GameObject? _fire;
    private static GameObject? _pumpkin;
    private static float _nextLook;
    private static Texture2D? _bark;
    private static float _headShrink = HeadShrinkFallback;

    /// <summary>True when the water stands more than WadeDeep over his feet.</summary>
    internal static bool TooDeep(float feetY, float water) { return feetY < water - WadeDeep; }

    internal static bool Ready => _made && _prefab != null;
    internal static bool Dressed => _body != null;

    /// <summary>The pieces carried out of the Hallow bundle, which is what he is worn and fought with when this build
    /// has them.</summary>
    internal static GameObject? Scythe => _scythe;
    internal static GameObject? Mace => _mace;
    internal static GameObject? Fire => _fire;
    internal static GameObject? Pumpkin => _pumpkin;
    internal static Texture2D? BarkEmission => _bark;
    internal static float HeadShrink => _headShrink;

    private static float Pick(Synced<float>? setting, float fallback, float least, float most)
    {
        // Without the synced setting the fallback is returned unclamped; a set value is kept
        // within the given range.
        return setting == null ? fallback : Mathf.Clamp(setting.Value, least, most);
    }

    internal static float Health => Pick(HallowSettings.KingHealth, 4000f, 10f, 100000f);
    internal static float Damage => Pick(HallowSettings.KingDamage, 70f, 1f, 2000f);
    internal static float Size => Pick(HallowSettings.KingSize, 1f, 0.5f, 3f);
    internal static float Water => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
    internal static string WeakTo => HallowSettings.KingWeakTo != null ? HallowSettings.KingWeakTo.Value : "Fire";
    internal static string Resists => HallowSettings.KingResists != null ? HallowSettings.KingResists.Value : "Pierce";
    internal static bool StagesOn => HallowHunt.On && HallowSettings.KingStages != null && HallowSettings.KingStages.Value;
    internal static bool RootsOn => HallowHunt.On && HallowSettings.KingRoots != null && HallowSettings.KingRoots.Value;
    internal static bool MinionsOn => HallowHunt.On && HallowSettings.KingMinions != null && HallowSettings.KingMinions.Value;
    internal static bool EvernightOn => HallowHunt.On && HallowSettings.Evernight != null && HallowSettings.Evernight.Value;
    internal static int SecondAt => HallowSettings.KingSecondStage != null ? Mathf.Clamp(HallowSettings.KingSecondStage.Value, 5, 95) : 65;
    /// <summary>
    /// The third stage can never come before the second: with a second stage at 40 and a third at
    /// 60, both become 40.
    /// </summary>
    internal static int ThirdAt => Mathf.Min(SecondAt,
        HallowSettings.KingThirdStage == null ? 30 : Mathf.Clamp(HallowSettings.KingThirdStage.Value, 5, 95));
    internal static int MinionLimit => HallowSettings.KingMinionLimit != null ? Mathf.Clamp(HallowSettings.KingMinionLimit.Value, 1, 30) : 6;

    internal static void Init() { }

    internal static void Register()
    {
        // Once a build has succeeded, later calls do nothing; a failed build leaves _made false,
        // so a later call tries again.
        if (_made) return;

        _body = Bundles.Prefab("mp_hallow.bundle", "MP_HallowKing");
        _scythe = Bundles.Prefab("mp_hallow.bundle", "MP_HallowKingScythe");
        _mace = Bundles.Prefab("mp_hallow.bundle", "MP_HallowKingMace");
        _fire = Bundles.Prefab("mp_hallow.bundle", "MP_HallowKingFire");
        _pumpkin = Bundles.Prefab("mp_hallow.bundle", "MP_HallowKingPumpkin");
        Extras();

        // The clone is made before the checks below, so the warnings about the Character or the
        // creature manager can leave a clone that is never used.
        GameObject? made = PrefabManager.Instance.CreateClonedPrefab("MP_HallowKing", "gd_king");
        if (made == null)
        {
            Plugin.Log.LogWarning("Could not clone gd_king, so the Hallow King is unavailable. Everything else is unaffected.");
            return;
        }

        Character? character = made.GetComponent<Character>();
        if (character == null)
        {
            Plugin.Log.LogWarning("gd_king has no Character to build on, so the Hallow King is unavailable. Everything else is unaffected.");
            return;
        }

        character.m_name = Loc.Token("hallow_king_name");
        character.m_health = Health;
        character.m_faction = Character.Faction.Boss;
        character.m_boss = true;
        // An empty key means killing him sets no world progress key, unlike the Elder he is built
        // on.
        character.m_defeatSetGlobalKey = "";
        character.m_bossEvent = "mp_hallow_king";
        character.m_group = "MP_HallowKing";
        // He cannot swim; this goes with the dry-land landing and with avoiding water in Reach.
        character.m_canSwim = false;

        BossScaling.Follow(character, "gd_king", 2);

        BossFooting.Hold(made, "gd_king", 100f);

        if (_body != null)
        {
            // The body is placed as a child of the clone, reset to the parent's origin with unit
            // scale, so the overall Size below scales the body along with the rest.
            GameObject dressed = UnityEngine.Object.Instantiate(_body, made.transform);
            dressed.name = "HallowKingBody";
            dressed.transform.localPosition = Vector3.zero;
            dressed.transform.localRotation = Quaternion.identity;
            dressed.transform.localScale = Vector3.one;
        }
        else
        {
            Plugin.Log.LogWarning("The Hallow King has no model in this build, so he wears the Elder's own body with blue fire on his head. He fights the same.");
        }

        int attacks = HallowKingPowers.Arm(made);
        Loot(made);
        Death(character);
        Reach(made);
        BossOrigin.Add(made);

        if (made.GetComponent<HallowKingLife>() == null) made.AddComponent<HallowKingLife>();
        if (made.GetComponent<HallowKingPowers>() == null) made.AddComponent<HallowKingPowers>();

        BossWeakness.Apply(made, WeakTo, Resists, "Hallow King");

        // Scaled after the body and powers are attached so that everything under the root grows by
        // the same factor; 1 is the Elder's height, and the range is 0.5 to 3.
        made.transform.localScale = Vector3.one * Size;

        // If the creature manager turns him down, _prefab stays null and Ready stays false.
        CustomCreature creature = new CustomCreature(made, false, new CreatureConfig { Faction = Character.Faction.Boss });
        if (!CreatureManager.Instance.AddCreature(creature))
        {
            Plugin.Log.LogWarning("The Hallow King could not be added as a creature. Everything else is unaffected.");
            return;
        }

        _prefab = made;
        _made = true;
        Plugin.Log.LogInfo(
            "The Hallow King is ready: built on gd_king, " +
            Mathf.RoundToInt(Health) + " health, " + Mathf.RoundToInt(Damage) + " damage a sweep, " + attacks +
            " attacks, " + (Dressed ? "his own body" : "the Elder's body") + ", standing at " + Size.ToString("0.00") + " of the Elder's height.");
    }

    /// <summary>The bark emission and the head fit, pulled out of the Hallow bundle.</summary>
    private static void Extras()
    {
        // The bark glow and head fit only matter for his own body, so without the body they are
        // never loaded and the fallback shrink stays.
        if (_body == null) return;
        AssetBundle? bundle = Bundles.Open("mp_hallow.bundle");
        if (bundle == null) return;
        try
        {
            _bark = bundle.LoadAsset<Texture2D>(BarkAsset);
            TextAsset? marks = bundle.LoadAsset<TextAsset>(SocketsAsset);
            _headShrink = Shrink(marks != null ? marks.text : null);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("The Hallow King's bark glow or head fit could not be read from the bundle, so he uses plain values: " + ex.Message);
        }
    }

    /// <summary>The Elder's head bone scale, read out of the socket notes in the bundle.</summary>
    internal static float Shrink(string? notes)
    {
        if (string.IsNullOrEmpty(notes)) return HeadShrinkFallback;
        // The number is captured loosely, with signs and exponents allowed, and then parsed with
        // the invariant culture, so a comma-decimal locale still reads "0.4" correctly.
        Match hit = Regex.Match(notes, "\"elder_head_bone_scale\"\\s*:\\s*([0-9.eE+-]+)");
        if (!hit.Success || !float.TryParse(hit.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
            return HeadShrinkFallback;
        // The fit is kept between 0.05 and 1; a bad, missing or unparsable value gives 0.4.
        return Mathf.Clamp(value, 0.05f, 1f);
    }

    private static GameObject? Item(string name)
    {
        // The ObjectDB is asked first, and the prefab manager covers times when the ObjectDB is
        // not loaded yet or lacks the item.
        GameObject? prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        return prefab != null ? prefab : PrefabManager.Instance.GetPrefab(name);
    }

    /// <summary>
    /// What he leaves behind: his own trophy, three Hallow Embers given one per player, and three to six pumpkins.
    /// </summary>
    private static void Loot(GameObject made)
    {
        CharacterDrop? drop = made.GetComponent<CharacterDrop>();
        if (drop == null) drop = made.AddComponent<CharacterDrop>();

        List<CharacterDrop.Drop> drops = new List<CharacterDrop.Drop>();

        GameObject? trophy = Item("MP_TrophyHallowKing");
        GameObject? ember = Item("MP_HallowEmber");
        GameObject? pumpkin = Item("MP_HallowPumpkin");

        if (trophy != null)
        {
            drops.Add(new CharacterDrop.Drop
            {
                m_prefab = trophy,
                m_amountMin = 1, m_amountMax = 1, m_chance = 1f,
                m_levelMultiplier = false, m_dontScale = true
            });
        }
        else { Plugin.Log.LogWarning("The Hallow King has no MP_TrophyHallowKing to drop in this build, so his trophy is left out."); }

        if (ember != null)
        {
            // Three separate drop entries of one each, rather than one entry of three, so each
            // ember is handed out one per player.
            for (int i = 0; i < EmbersEach; i++)
            {
                drops.Add(new CharacterDrop.Drop
                {
                    m_prefab = ember,
                    m_amountMin = 1, m_amountMax = 1, m_chance = 1f,
                    m_onePerPlayer = true, m_levelMultiplier = false, m_dontScale = true
                });
            }
        }
        else { Plugin.Log.LogWarning("The Hallow King has no MP_HallowEmber to drop in this build, so his embers are left out."); }

        if (pumpkin != null)
        {
            drops.Add(new CharacterDrop.Drop
            {
                m_prefab = pumpkin,
                m_amountMin = PumpkinsLeast, m_amountMax = PumpkinsMost + 1, m_chance = 1f,
                m_levelMultiplier = false
            });
        }
        else { Plugin.Log.LogWarning("The Hallow King has no MP_HallowPumpkin to drop in this build, so his pumpkins are left out."); }

        drop.m_drops = drops;
    }

    /// <summary>The Elder's death scream, his roots and a ghost's fade.</summary>
    private static readonly string[] DeathFx = { "sfx_gdking_death", "fx_gdking_rootspawn", "vfx_ghost_death" };

    private static void Death(Character character)
    {
        List<EffectList.EffectData> effects = new List<EffectList.EffectData>();
        foreach (string name in DeathFx)
        {
            GameObject? prefab = PrefabManager.Instance.GetPrefab(name);
            // Death effects missing in this game are left out, so the list can end up shorter or
            // empty.
            if (prefab == null) continue;
            effects.Add(new EffectList.EffectData { m_prefab = prefab, m_enabled = true, m_variant = -1 });
        }
        character.m_deathEffects = new EffectList { m_effectPrefabs = effects.ToArray() };
    }

    private static void Reach(GameObject made)
    {
        MonsterAI? ai = made.GetComponent<MonsterAI>();
        if (ai == null) return;

        ai.m_avoidWater = true;
        // Max keeps the Elder's own ranges when they are already wider.
        ai.m_alertRange = Mathf.Max(ai.m_alertRange, 40f);
        ai.m_viewRange = Mathf.Max(ai.m_viewRange, 50f);
        // Zero here stands for no chase limit in the game's MonsterAI, so he is not given a leash.
        ai.m_maxChaseDistance = 0f;
        ai.m_attackPlayerObjects = true;
        ai.m_fleeIfHurtWhenTargetCantBeReached = false;
        // With zero he never flees on low health, and he does not flee when he cannot reach his
        // target either.
        ai.m_fleeIfLowHealth = 0f;
        ai.m_enableHuntPlayer = true;
    }

    /// <summary>Every frame the show and the sweep; once a second the heads and, on the server, the watch.</summary>
    internal static void Tick()
    {
        HallowKingShow.Tick();
        HallowKingPowers.SweepStep();

        // Runs the slower half at most once per LookEvery seconds; the next time is set from now,
        // not added to the old time, so a long frame does not cause a burst of catch-up runs.
        if (Time.time < _nextLook) return;
        _nextLook = Time.time + LookEvery;

        HallowKingHeads.Dress();

        // The watch runs only on the server; clients still dress the heads every second.
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        try
        {
            HallowKingPowers.Server();
        }
        catch (Exception ex)
        {
            // The exception is caught so that one bad second does not stop the per-frame show and
            // sweep, and the watch tries again a second later.
            Plugin.Log.LogWarning("The Hallow King's server watch tripped this second and tries again in a moment: " + ex.Message);
        }
    }

    internal static bool Is(Character? character)
    {
        return character != null && Utils.GetPrefabName(character.gameObject) == "MP_HallowKing";
    }

    /// <summary>
    /// Brings him up on dry land a little way off the point he was called to, turned toward it, at his full life, and
    /// the server's watch takes him from there.
    /// </summary>
    internal static bool Raise(Vector3 point, int from)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZNetScene.instance == null) return false;

        GameObject? prefab = ZNetScene.instance.GetPrefab("MP_HallowKing");
        if (prefab == null)
        {
            Plugin.Log.LogWarning("The Hallow King was called at " + point.ToString("F0") + " but he is not in this world's prefab list, so nothing rose.");
            return false;
        }

        Character? character = prefab.GetComponent<Character>();
        // The health is written onto the shared prefab before he is made, so a changed KingHealth
        // setting takes hold at the next rising without rebuilding him.
        if (character != null) character.m_health = Health;

        if (!Landing(point, out Vector3 spot))
        {
            Plugin.Log.LogWarning("The Hallow King was called at " + point.ToString("F0") +
                " but there is no solid ground within " + Mathf.RoundToInt(RiseMost) + " m of it, so nothing rose.");
            return false;
        }

        Vector3 toward = point - spot;
        toward.y = 0f;
        // A called point within 0.1 m of the spot gives no usable direction, and LookRotation of a
        // zero vector is undefined, so he faces the world's forward instead.
        Quaternion facing = toward.sqrMagnitude > 0.01f ? Quaternion.LookRotation(toward.normalized) : Quaternion.identity;

        HallowKingPowers.Puff(BossFx.Pick(HallowKingPowers.Rising), spot);
        GameObject? made = BossOrigin.Raise(prefab, spot, facing);
        if (made == null)
        {
            Plugin.Log.LogWarning("The Hallow King was called at " + point.ToString("F0") + " but the game would not make him, so nothing rose.");
            return false;
        }

        ZNetView view = made.GetComponent<ZNetView>();
        ZDO? zdo = view != null && view.IsValid() ? view.GetZDO() : null;
        if (zdo != null)
        {
            zdo.Set("MP_HallowKingFrom", from);
            // Where he was called, so a night that runs out walks him back there before he leaves.
            zdo.Set("MP_HallowKingHome", point);
            zdo.Set("MP_HallowKingHeads", 1);
            zdo.Set("MP_HallowKingPhase", 1);
            HallowKingPowers.Track(zdo.m_uid);
        }

        GravejarlAltar.Walk(made, point, "The Hallow King");
        BossTales.Tell("hallow_king_rise");

        // Only a shrine calling (from 1) is reported to HallowKingWhere; a hunt, an admin or the
        // night is not.
        if (from == 1 && zdo != null)
            HallowKingWhere.Risen(zdo.m_uid, spot, 4);

        Plugin.Log.LogInfo("The Hallow King rises at " + spot.ToString("F0") + ", " + Mathf.RoundToInt(Utils.DistanceXZ(spot, point)) +
            " m from where he was called, called by " + From(from) + ".");
        return true;
    }

    /// <summary>
    /// Brings him up at the night's chosen spot, turned toward the player he walks to, and stamps him as a night rising.
    /// </summary>
    internal static ZDOID RaiseNight(Vector3 spot, Vector3 toward)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZNetScene.instance == null) return ZDOID.None;

        GameObject? prefab = ZNetScene.instance.GetPrefab("MP_HallowKing");
        if (prefab == null)
        {
            Plugin.Log.LogWarning("Hallow night: the Hallow King is not in this world's prefab list, so nothing rose.");
            return ZDOID.None;
        }

        Character? character = prefab.GetComponent<Character>();
        // Same as in Raise: the prefab's health is refreshed from the setting before each night
        // rising.
        if (character != null) character.m_health = Health;

        Vector3 away = toward - spot;
        away.y = 0f;
        // Same guard as in Raise; only the flat direction counts, so he never tilts toward a
        // higher or lower target.
        Quaternion facing = away.sqrMagnitude > 0.01f ? Quaternion.LookRotation(away.normalized) : Quaternion.identity;

        HallowKingPowers.Puff(BossFx.Pick(HallowKingPowers.Rising), spot);
        GameObject? made = BossOrigin.Raise(prefab, spot, facing);
        if (made == null)
        {
            Plugin.Log.LogWarning("Hallow night: the game would not make the Hallow King at " + spot.ToString("F0") + ", so nothing rose.");
            return ZDOID.None;
        }

        ZNetView view = made.GetComponent<ZNetView>();
        ZDO? zdo = view != null && view.IsValid() ? view.GetZDO() : null;
        // Unlike Raise, a night rising without a ZDO counts as failed and returns None, although
        // the creature has already been made.
        if (zdo == null) return ZDOID.None;

        zdo.Set("MP_HallowKingFrom", 4);
        // The night stores the player's position as his home, not the spot he rose at.
        zdo.Set("MP_HallowKingHome", toward);
        zdo.Set("MP_HallowKingHeads", 1);
        zdo.Set("MP_HallowKingPhase", 1);
        HallowKingPowers.Track(zdo.m_uid);

        GravejarlAltar.Walk(made, toward, "The Hallow King");
        BossTales.Tell("hallow_night_king");
        Plugin.Log.LogInfo("Hallow night: the Hallow King rises at " + spot.ToString("F0") + ", " +
            Mathf.RoundToInt(Utils.DistanceXZ(spot, toward)) + " m from the player he walks to.");
        return zdo.m_uid;
    }

    private static string From(int from)
    {
        return from == 1 ? "a shrine"
            : from == 2 ? "the end of a hunt"
            : from == 3 ? "an admin"
            : from == 4 ? "the Hallow night"
            : "something unknown";
    }

    /// <summary>True where the ground at that spot is under the sea.</summary>
    internal static bool Afloat(Vector3 point) { return ServerFar.Ground(point) < Water + 0.3f; }

    /// <summary>Dry land, off the open ocean and with no ship on it.</summary>
    internal static bool Dry(Vector3 at)
    {
        // Dry means at least 1.5 m above the water, a stricter test than Afloat's 0.3 m.
        if (ServerFar.Ground(at) < Water + DryAbove) return false;
        if (Heightmap.FindBiome(at) == Heightmap.Biome.Ocean) return false;
        return !Boat(at);
    }

    internal static bool Boat(Vector3 at)
    {
        try
        {
            // The sphere is lifted 2 m so that it reaches hulls that sit above the ground line;
            // any ship within ShipClear metres rules the point out.
            foreach (Collider hit in Physics.OverlapSphere(at + Vector3.up * 2f, ShipClear))
            {
                if (hit != null && hit.GetComponentInParent<Ship>() != null) return true;
            }
        }
        catch (Exception) { }
        return false;
    }

    /// <summary>
    /// Nearest dry land in rings of twelve points, ten metres apart, out from the called point. Black Forest ground is
    /// taken at once; otherwise the first dry point found. False when the rings find no dry ground at all.
    /// </summary>
    internal static bool Landing(Vector3 point, out Vector3 spot)
    {
        // A random starting bearing, so repeated calls at one point do not always land him on the
        // same side.
        float bow = UnityEngine.Random.Range(0f, 360f);
        bool open = false;
        Vector3 anyDry = point;

        // Rings run 20, 30, 40, 50, 60 m, five rings of twelve points, 60 tries at most; the 0.01
        // slack keeps the 60 m ring from being lost to float drift when the step is added up.
        for (float radius = RiseFrom; radius <= RiseMost + 0.01f; radius += RiseStep)
        {
            for (int i = 0; i < 12; i++)
            {
                float angle = (bow + i * 30f) * Mathf.Deg2Rad;
                Vector3 to = point + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * radius;
                if (!Dry(to)) continue;
                // Half a metre above the sampled ground, so he is not placed into the terrain.
                to.y = ServerFar.Ground(to) + 0.5f;

                if (Heightmap.FindBiome(to) == Heightmap.Biome.BlackForest)
                { spot = to; return true; }
                // Only the first dry point is kept as the fallback; later dry points in outer
                // rings never replace it, so the nearest ring wins when no Black Forest is found.
                if (!open) { open = true; anyDry = to; }
            }
        }

        // When nothing dry was found, spot is left at the called point itself, but the false
        // return tells the caller not to use it.
        spot = anyDry;
        return open;
    }

    /// <summary>True while a living Hallow King stands within that distance.</summary>
    internal static bool Standing(Vector3 near, float within)
    {
        List<Character> mine = HallowKingLife.Living;
        for (int i = 0; i < mine.Count; i++)
        {
            Character? character = mine[i];
            // Entries that are null or dead are still in the list and are skipped; when no local
            // one is in range, the server also checks the ones it tracks far away.
            if (character == null || character.IsDead()) continue;
            if (Utils.DistanceXZ(character.transform.position, near) <= within) return true;
        }

        return ZNet.instance != null && ZNet.instance.IsServer() && ServerFar.Standing("MP_HallowKing", near, within);
    }

    internal static void Command(string[] args, Action<string> print)
    {
        HallowKingSummon.Command(args, print);
    }
}
