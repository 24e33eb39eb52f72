using System.Collections.Generic;
using CysaRa.Api;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// A registered mark placed in the world, carrying who cast it and how its hits are dealt.
/// </summary>
internal sealed class ApiMark : MonoBehaviour
{
    /// <summary>The marks alive in the world right now (each Awake and OnDestroy bumps it).</summary>
    internal static int Live;
    internal Character Caster;
    internal bool HitPlayers;
    internal Skills.SkillType Skill;
    internal int Status;
    /// <summary>
    /// Live counts Awake and OnDestroy only, so it follows every live instance, whatever made it.
    /// </summary>
    private void Awake() { Live++; }
    private void OnDestroy() { Live--; }
    internal float Stagger = 1f;
}

/// <summary>
/// The API's default effect prefabs per cast kind and element, with a plain fallback for
/// elements without one of their own.
/// </summary>
internal static class ApiShapes
{
    private const string PlainShot = "bow_projectile_carapace";
    private const string PlainLook = "vfx_troll_groundslam";

    /// <summary>The default prefab for a cast kind and element, falling back to the plain one,
    /// or empty when neither is usable.</summary>
    internal static string Default(CastKind kind, HitData.DamageType element)
    {
        var shot = kind == CastKind.Shot;
        var plain = kind == CastKind.Shot ? PlainShot : PlainLook;
        // An element with no entry of its own uses the plain prefab for its kind.
        if (!(shot ? Shots : Looks).TryGetValue(element, out var brand))
        {
            brand = plain;
        }
        // Before the scene exists nothing can be checked, so the choice stands.
        if (ZNetScene.instance == null || LegendCasts.Usable(brand))
        {
            return brand;
        }
        // If the element's prefab is not usable, the plain one is tried, then empty.
        return LegendCasts.Usable(plain) ? plain : "";
    }

    // A known prefab: in the game's scene or registered with the prefab manager.
    internal static bool Known(string prefab)
    {
        if (string.IsNullOrEmpty(prefab))
        {
            return false;
        }
        // The game's scene is checked first; the prefab manager covers prefabs added by mods.
        if (ZNetScene.instance != null && ZNetScene.instance.GetPrefab(prefab) != null)
        {
            return true;
        }
        return Jotunn.Managers.PrefabManager.Instance != null && Jotunn.Managers.PrefabManager.Instance.GetPrefab(prefab) != null;
    }

    /// <summary>
    /// Disables and removes every Aoe in a spawned effect's tree, so only the mod's own
    /// damage applies.
    /// </summary>
    internal static void Strip(GameObject made)
    {
        if (made == null)
        {
            return;
        }
        foreach (var aoe in made.GetComponentsInChildren<Aoe>(true))
        {
            if (aoe != null)
            {
                // Disabled first, because Destroy takes effect only at the end of the frame and
                // the Aoe could still hit until then.
                aoe.enabled = false;
                GameObject.Destroy(aoe);
            }
        }
    }

    private static readonly Dictionary<HitData.DamageType, string> Shots = new()
    {
        { HitData.DamageType.Fire, "bow_projectile_fire" },
        { HitData.DamageType.Frost, "bow_projectile_frost" },
        { HitData.DamageType.Poison, "bow_projectile_poison" },
    };

    private static readonly Dictionary<HitData.DamageType, string> Looks = new()
    {
        { HitData.DamageType.Fire, "fx_fireball_staff_explosion" },
        { HitData.DamageType.Frost, "fx_fenring_icenova" },
        { HitData.DamageType.Blunt, "fx_eikthyr_stomp" },
        { HitData.DamageType.Poison, "vfx_BombBlob_explode_poison" },
        { HitData.DamageType.Spirit, "fx_summon_spirit_spawn" },
    };
}
