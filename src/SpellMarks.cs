using System;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Marks that act as staff magic rather than as an element swing. When a
/// blow lands with marked gear, the mark can follow it with a burst from a
/// staff: an Ember blow with the fire staff, a Frost one with the shard
/// cast, a Fracture one with the cluster bomb, a Thunder one with the
/// chain, and a Rootbinder one with the root nets.
///
/// The burst is the game's own. The projectile, its flight, its trail and
/// its splash come from whatever the mark's two lines name in this
/// install's data. A mod that rebuilds those shots therefore carries into
/// every spell. Only the damage is the mark's.
///
/// The spell does not answer its own hits, so one spell hits once.
///
/// The Ward mark is the second half. It fires no projectile at a foe. It
/// raises the game's own shield hull around the wearer. When a blow takes a
/// large share of your health, the first Ward mark on a piece you have
/// equipped raises the barrier.
/// </summary>
[HarmonyPatch]
internal static class SpellMarks
{
    /// <summary>
    /// Number of mark kinds, one position for each. Staves, Fallbacks, Names, Elements, Found,
    /// Looked and Stripped are all indexed by kind, so a new kind needs a line in every one of
    /// them.
    /// </summary>
    internal const int Kinds = 6;

    /// <summary>The shield, which gives protection instead of dealing damage.</summary>
    internal const int Ward = 5;

    /// <summary>How far above the target the shot starts.</summary>
    private const float Above = 3f;

    /// <summary>Speed of the shot as it falls onto the target.</summary>
    private const float Fall = 24f;

    /// <summary>Push of the Thunder burst.</summary>
    private const float Knock = 30f;

    /// <summary>
    /// Both the spell burst and the Ward barrier follow this toggle, and both also need LootRarity
    /// to be on.
    /// </summary>
    internal static Synced<bool> Enabled;
    internal static Synced<int> Chance;

    /// <summary>Share of the mark's strength that the burst deals as damage.</summary>
    internal static Synced<float> Bite;
    /// <summary>
    /// Seconds between casts, shared by the burst and the barrier, though each keeps its own timer.
    /// Before the config is bound it reads as 6 seconds.
    /// </summary>
    internal static Synced<float> Rest;
    /// <summary>
    /// Whole percent of maximum health, from 5 to 100. Blow turns it into a share, so 25 gives
    /// 0.25.
    /// </summary>
    internal static Synced<int> Hard;

    /// <summary>
    /// Time.time before which no further burst may cast. It is set only after a cast goes through,
    /// so a failed cast does not start the wait.
    /// </summary>
    private static float _next;
    private static float _nextWard;
    /// <summary>
    /// Casts this session, counting bursts and barriers together, used to space out the log lines.
    /// </summary>
    private static int _cast;
    /// <summary>
    /// Set after the first failed cast, so every later failure stays out of the log.
    /// </summary>
    private static bool _warned;

    /// <summary>The configured chance in whole points.</summary>
    internal static int Luck => Chance != null
        ? Mathf.Clamp(Chance.Value, 0, 100)
        : 0;

    /// <summary>
    /// Clamped to between 5 and 200 percent. With 0.5, a mark strength of 40 gives a burst of 20.
    /// </summary>
    private static float Cut => Bite != null
        ? Mathf.Clamp(Bite.Value, 0.05f, 2f)
        : 0.5f;

    /// <summary>
    /// Clamped to between half a second and a minute.
    /// </summary>
    internal static float Wait => Rest != null ? Mathf.Clamp(Rest.Value, 0.5f, 60f) : 6f;

    /// <summary>
    /// The share of your maximum health that one blow has to take before the
    /// barrier goes up.
    /// </summary>
    internal static float Blow => (Hard != null
        ? Mathf.Clamp(Hard.Value, 5, 100)
        : 25) * 0.01f;

    /// <summary>
    /// Only true when the rarity system is on too, so the spell marks cannot run on their own.
    /// </summary>
    internal static bool On => LootRarity.On && Enabled != null && Enabled.Value;

    // The staff the game uses for each kind above, taken from the game's own
    // data. Each line matches the kind at the same position.
    private static readonly string[] Staves =
    {
        "StaffFireball",
        "StaffIceShards",
        "StaffClusterbomb",
        "StaffLightning",
        "StaffGreenRoots",
        "StaffShield"
    };

    /// <summary>
    /// The game's own prefab names, looked up directly in the scene when a staff's projectile
    /// cannot be read. The same position rule applies as for Staves.
    /// </summary>
    private static readonly string[] Fallbacks =
    {
        "staff_fireball_projectile",
        "staff_iceshard_projectile",
        "staff_clusterbombstaff_projectile",
        "staff_lightning_projectile",
        "staff_greenroots_projectile",
        "staff_shield_aoe"
    };

    /// <summary>
    /// Log names, one per kind, also returned by NameOf.
    /// </summary>
    private static readonly string[] Names =
    {
        "spell_ember", "spell_frost", "spell_fracture", "spell_thunder", "spell_root", "spell_ward"
    };

    /// <summary>The element that each mark casts, for the rules that apply to one element only.</summary>
    private static readonly int[] Elements =
    {
        3,
        4,
        3,
        5,
        6,
        -1
    };

    /// <summary>
    /// Any kind outside the range gives an empty name rather than throwing.
    /// </summary>
    internal static string NameOf(int spell) => spell >= 0 && spell < Kinds ? Names[spell] : "";
    internal static int ElementOf(int spell) => spell >= 0 && spell < Kinds ? Elements[spell] : -1;

    /// <summary>Kept per mark, so the source is looked up only once.</summary>
    private static readonly GameObject[] Found = new GameObject[Kinds];
    /// <summary>
    /// Counts lookups per kind. Only the first one logs, so a missing prefab warns a single time
    /// even though later calls look it up again.
    /// </summary>
    private static readonly int[] Looked = new int[Kinds];

    /// <summary>How many times each mark has removed the game's on-hit spawn from its shot.</summary>
    private static readonly int[] Stripped = new int[Kinds];

    /// <summary>
    /// Finds and caches the prefab for a kind. A kind that finds nothing is not cached, so it tries
    /// again on every cast until the game's data is there.
    /// </summary>
    private static GameObject Effect(int spell)
    {
        if (spell < 0 || spell >= Kinds)
        {
            return null;
        }

        if (Found[spell] != null)
        {
            return Found[spell];
        }

        // Before either database exists nothing can be found. Leaving here does not count as a
        // lookup, so the first-time log is still waiting.
        if (ObjectDB.instance == null && ZNetScene.instance == null)
        {
            return null;
        }

        var first = Looked[spell] == 0;
        Looked[spell]++;

        // Take the shot from the game's own staff first, so a mod that
        // rebuilds that shot also changes this mark.
        var found = FromStaff(spell);

        if (found == null && ZNetScene.instance != null)
        {
            found = ZNetScene.instance.GetPrefab(Fallbacks[spell]);

            if (found != null && first)
            {
                Plugin.Log.LogInfo(
                    $"Spell marks: the {Names[spell]} mark could not read {Staves[spell]}, so it uses " +
                    $"the game's own {Fallbacks[spell]} directly.");
            }
        }

        if (found == null)
        {
            if (first)
            {
                Plugin.Log.LogWarning(
                    $"Spell marks: neither {Staves[spell]} nor {Fallbacks[spell]} is in this game, so " +
                    $"the {Names[spell]} mark casts nothing. Every other mark is unaffected.");
            }

            return null;
        }

        if (first)
        {
            Plugin.Log.LogInfo(
                $"Spell marks: the {Names[spell]} mark casts the game's own {found.name}, taken from " +
                $"{Staves[spell]}.");
        }

        Found[spell] = found;
        return found;
    }

    /// <summary>
    /// The projectile that a staff fires when it is used. This is the game's
    /// own shot.
    /// </summary>
    private static GameObject FromStaff(int spell)
    {
        if (ObjectDB.instance == null)
        {
            return null;
        }

        var staff = ObjectDB.instance.GetItemPrefab(Staves[spell]);

        if (staff == null)
        {
            return null;
        }

        var drop = staff.GetComponent<ItemDrop>();

        if (drop == null || drop.m_itemData?.m_shared?.m_attack == null)
        {
            return null;
        }

        return drop.m_itemData.m_shared.m_attack.m_attackProjectile;
    }

    /// <summary>
    /// Whether a piece caused this blow. The piece's mark has to be one of
    /// the casting marks, and the blow has to use that piece's own skill.
    /// </summary>
    private static bool Fits(ItemDrop.ItemData item, HitData hit)
    {
        if (item?.m_shared == null || hit == null || hit.m_skill == Skills.SkillType.None)
        {
            return false;
        }

        if (item.m_shared.m_skillType != hit.m_skill)
        {
            return false;
        }

        // Only the casting kinds from 0 to 4 count. A Ward piece never fires a burst.
        return LootRarity.SpellOn(item, out var spell, out _) && spell >= 0 && spell < Ward;
    }

    /// <summary>
    /// The piece that caused this blow. The weapon in hand is checked first,
    /// then everything else that is equipped.
    /// </summary>
    private static ItemDrop.ItemData WeaponOf(Player player, HitData hit)
    {
        // The weapon in hand is checked first, so it wins over other equipped pieces that use the
        // same skill.
        var current = player.GetCurrentWeapon();

        if (Fits(current, hit))
        {
            return current;
        }

        var inventory = player.GetInventory();

        if (inventory == null)
        {
            return null;
        }

        foreach (var item in inventory.GetEquippedItems())
        {
            if (Fits(item, hit))
            {
                return item;
            }
        }

        return null;
    }

    /// <summary>
    /// The first equipped piece that carries a Ward mark. It can be any kind
    /// of piece in any slot.
    /// </summary>
    private static ItemDrop.ItemData WardPiece(Player player)
    {
        var inventory = player.GetInventory();

        if (inventory == null)
        {
            return null;
        }

        foreach (var item in inventory.GetEquippedItems())
        {
            if (LootRarity.SpellOn(item, out var spell, out _) && spell == Ward)
            {
                return item;
            }
        }

        return null;
    }

    /// <summary>
    /// Turns off the owner raytest on the shot. A shot that does not pass
    /// its hit data on also loses what it spawns on hit, because that
    /// carries damage of its own.
    /// </summary>
    private static void Tame(Projectile shot, int spell)
    {
        if (shot == null)
        {
            return;
        }

        // With the owner raytest off, the shot falling from above the target does not first test
        // against the player who cast it.
        shot.m_doOwnerRaytest = false;

        // When the shot passes its hit data on, its spawns carry the mark's scaled damage, so they
        // are kept. Blast splits the damage among them.
        if (shot.m_projectilesInheritHitData)
        {
            return;
        }

        // What the shot spawns on hit deals its own damage, which the mark
        // cannot scale. The spawn is removed so that all the damage comes
        // from the mark.
        if (shot.m_spawnOnHit != null)
        {
            if (Stripped[spell] == 0)
            {
                Plugin.Log.LogInfo(
                    $"Spell marks: the {Names[spell]} mark leaves out what {shot.name} spawns on hit, " +
                    "because that carries damage of its own that the mark cannot scale. The projectile " +
                    "and its burst are the game's own, the damage is the mark's.");
            }

            Stripped[spell]++;
            shot.m_spawnOnHit = null;
        }

        // The random spawns are emptied in place on the clone. The count is not raised for them,
        // and they are not logged.
        if (shot.m_randomSpawnOnHit != null && shot.m_randomSpawnOnHit.Count > 0)
        {
            shot.m_randomSpawnOnHit.Clear();
        }
    }

    /// <summary>
    /// bite is the mark's strength. The damage is bite times Cut, divided among the spawns when the
    /// shot passes its hit data to more than one.
    /// </summary>
    private static HitData Blast(Character attacker, int spell, float bite, Projectile shot)
    {
        var cut = bite * Cut;

        // A projectile that passes its hit data on to several spawns would
        // otherwise give each spawn the full damage of the blow.
        if (shot != null && shot.m_projectilesInheritHitData && shot.m_spawnOnHit != null
            && shot.m_spawnCount > 1)
        {
            // For example, a damage of 30 with 3 inheriting spawns gives 10 to each, so the total
            // is still 30.
            cut /= shot.m_spawnCount;
        }

        var hit = new HitData();
        switch (spell)
        {
            case 1:
                hit.m_damage.m_frost = cut;
                break;
            case 3:
                hit.m_damage.m_lightning = cut;
                hit.m_pushForce = Knock;
                break;
            case 4:
                hit.m_damage.m_poison = cut;
                break;
            // Kinds 0 and 2 burn. Any kind not listed here also falls back to fire.
            default:
                hit.m_damage.m_fire = cut;
                break;
        }

        // With no skill set, Fits rejects this hit, so the burst never triggers another burst.
        hit.m_skill = Skills.SkillType.None;

        // The burst raises no skill, so repeated casts do not train the
        // wearer's skills for free.
        hit.m_skillRaiseAmount = 0f;
        hit.m_blockable = true;
        hit.m_dodgeable = true;
        // The shot's own status effect goes along with the hit, so a rebuilt shot keeps its
        // effect.
        hit.m_statusEffectHash = shot != null && !string.IsNullOrEmpty(shot.m_statusEffect)
            ? shot.m_statusEffect.GetStableHashCode()
            : 0;
        hit.SetAttacker(attacker);
        hit.m_hitType = attacker is Player ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
        return hit;
    }

    /// <summary>
    /// Drops the burst onto a character from above. The burst lands as a hit
    /// of its own and uses no skill, so it never counts as a marked blow
    /// itself.
    /// </summary>
    private static bool Cast(Player player, Character target, int spell, float bite)
    {
        var prefab = Effect(spell);

        if (prefab == null || target == null)
        {
            return false;
        }

        // Declared outside the try, so a clone that throws during setup can still be destroyed.
        GameObject clone = null;
        try
        {
            var direction = Vector3.down;
            var origin = target.GetCenterPoint() + Vector3.up * Above;

            // The shot points straight down, toward the target.
            clone = UnityEngine.Object.Instantiate(prefab, origin, Quaternion.LookRotation(direction, Vector3.forward));

            var projectile = clone != null ? clone.GetComponent<IProjectile>() : null;

            if (projectile == null)
            {
                if (clone != null)
                {
                    UnityEngine.Object.Destroy(clone);
                }

                return false;
            }

            var shot = clone.GetComponent<Projectile>();
            Tame(shot, spell);
            // The shot is tamed before Setup, so the changes apply before it starts to fly. A
            // lifetime of -1 leaves the lifetime to the prefab.
            projectile.Setup(player, direction * Fall, -1f, Blast(player, spell, bite, shot), null, null);
            Told(spell);
            return true;
        }
        catch (Exception ex)
        {
            if (clone != null)
            {
                UnityEngine.Object.Destroy(clone);
            }

            Complain(ex);
            return false;
        }
    }

    /// <summary>
    /// Raises the game's own shield hull at the player, set up with the
    /// player as its owner.
    /// </summary>
    private static bool Barrier(Player player)
    {
        // The barrier has no fallback damage path. When the shield prefab is missing, no barrier
        // is raised.
        var prefab = Effect(Ward);

        if (prefab == null)
        {
            return false;
        }

        GameObject clone = null;
        try
        {
            clone = UnityEngine.Object.Instantiate(prefab, player.transform.position,
                Quaternion.identity);

            var projectile = clone != null ? clone.GetComponent<IProjectile>() : null;

            if (projectile == null)
            {
                if (clone != null)
                {
                    UnityEngine.Object.Destroy(clone);
                }

                return false;
            }

            // No hit data and no velocity are passed. The hull only stands where it spawns, with
            // the player as owner.
            projectile.Setup(player, Vector3.zero, -1f, null, null, null);
            Told(Ward);
            return true;
        }
        catch (Exception ex)
        {
            if (clone != null)
            {
                UnityEngine.Object.Destroy(clone);
            }

            Complain(ex);
            return false;
        }
    }

    /// <summary>Logs the first cast and then every 25th, not every cast.</summary>
    private static void Told(int spell)
    {
        _cast++;

        // For example, casts 1, 25, 50 and 75 are logged.
        if (_cast == 1 || _cast % 25 == 0)
        {
            Plugin.Log.LogInfo($"Spell marks: {_cast} cast so far this session, the last one {NameOf(spell)}.");
        }
    }

    private static void Complain(Exception ex)
    {
        if (_warned)
        {
            return;
        }

        _warned = true;
        Plugin.Log?.LogWarning(
            $"A spell mark could not cast its effect, so marked gear hits as it always did: {ex.Message}. " +
            "Nothing else in the mod is affected.");
    }

    /// <summary>
    /// This runs after Character.Damage on the attacker's side. Only the attacking player's own
    /// game casts, so each peer does not add a cast of its own.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    private static void AMarkedBlowCasts(Character __instance, HitData hit)
    {
        if (!On || __instance == null || hit == null)
        {
            return;
        }

        var view = __instance.GetComponent<ZNetView>();

        if (view == null || !view.IsValid() || __instance.IsDead())
        {
            return;
        }

        // Blows against yourself and blows struck by another client's player are ignored.
        if (hit.GetAttacker() is not Player player || player == __instance ||
            !player.IsOwner() || player.IsDead())
        {
            return;
        }

        // The cheap checks come first, so the cooldown check runs before the equipped pieces are
        // searched.
        if (hit.GetTotalDamage() <= 0f || Time.time < _next)
        {
            return;
        }

        var luck = Luck;

        if (luck <= 0)
        {
            return;
        }

        var weapon = WeaponOf(player, hit);

        if (weapon == null || !LootRarity.SpellOn(weapon, out var spell, out var lent) || spell < 0 || spell >= Ward)
        {
            return;
        }

        // Range(0, 100) gives 0 to 99, so a chance of 100 always casts and 0 never does.
        if (UnityEngine.Random.Range(0, 100) >= luck)
        {
            return;
        }

        if (Cast(player, __instance, spell, lent))
        {
            // The cooldown is global. One cast holds back bursts from every marked piece.
            _next = Time.time + Wait;
        }
    }

    /// <summary>
    /// Reacts to a blow the local player took by raising the barrier from
    /// the Ward mark they have equipped. It does not depend on what hit them
    /// or on the player's weapon.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    private static void AHardBlowRaisesTheBarrier(Character __instance, HitData hit)
    {
        if (!On || __instance == null || hit == null)
        {
            return;
        }

        var view = __instance.GetComponent<ZNetView>();

        // Only the owner of the character, which is the player's own game, reacts. Other peers
        // that see this damage do nothing.
        if (view == null || !view.IsValid() || !view.IsOwner())
        {
            return;
        }

        if (__instance is not Player player || player != Player.m_localPlayer || player.IsDead())
        {
            return;
        }

        // The barrier's timer is separate from the burst's, but uses the same Wait length.
        if (Time.time < _nextWard)
        {
            return;
        }

        // The check uses the whole blow before armor. With 200 maximum health and a 25 percent
        // setting, a blow of 50 or more raises the barrier.
        var across = player.GetMaxHealth();

        if (across <= 0f || hit.GetTotalDamage() < across * Blow)
        {
            return;
        }

        if (WardPiece(player) == null)
        {
            return;
        }

        if (Barrier(player))
        {
            _nextWard = Time.time + Wait;
        }
    }
}
