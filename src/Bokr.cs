using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Bokr, a boss built on the game's goblin berserker (GoblinBrute). His
/// own grown model is worn over the berserker's frame, and he fights with
/// the berserker's two swings, three-blow rage and taunt, each carrying
/// his own maul and his own damage.
///
/// All of it can be written over without a rebuild: health, damage, size,
/// and who he is weak to and resists.
/// </summary>
internal static class Bokr
{
    // ---- identity ----------------------------------------------------------
    internal const string PrefabName = "MP_Bokr";
    internal const string BodyName = "BokrBody";
    internal const string BundleName = "cysara_bokr.bundle";
    private const string BundleAsset = "MP_Bokr";
    private const string MaulAsset = "MP_BokrMaul";
    private const string BaseCreature = "GoblinBrute";
    private const string SwingSource = "GoblinBrute_Attack";
    private const string RageSource = "GoblinBrute_RageAttack";
    private const string TauntSource = "GoblinBrute_Taunt";
    /// <summary>
    /// This is the rage's share of his blow: 150 damage gives 120.
    /// </summary>
    private const float RageShare = 0.8f;
    /// <summary>
    /// This is the taunt's share: 150 damage gives 75.
    /// </summary>
    private const float TauntShare = 0.5f;
    private const float MaulSize = 0.92f;
    private const float ClearReach = 120f;
    internal const string RagdollName = "MP_Bokr_ragdoll";

    // ---- knobs -------------------------------------------------------------
    internal static Synced<bool> Enabled;
    internal static Synced<float> Health;
    internal static Synced<float> Damage;

    /// <summary>
    /// How tall he is as a multiple of the berserker's frame.
    /// </summary>
    internal static Synced<float> Size;
    internal static Synced<string> WeakTo;
    internal static Synced<string> Resists;
    internal static Synced<float> Arrive;

    private static bool _made;

    private static GameObject _maul;

    // The model drawn on its own by the preview command.
    private static GameObject _shown;

    /// <summary>
    /// This needs Enabled to be bound, and then either the setting itself or Bosses.Everyone being
    /// true.
    /// </summary>
    internal static bool On => Enabled != null && (Enabled.Value || Bosses.Everyone);
    /// <summary>
    /// Out-of-range settings are clamped, and the fallback applies only while the setting is
    /// unbound.
    /// </summary>
    private static float Hp => Health != null ? Mathf.Clamp(Health.Value, 10f, 200000f) : 20000f;
    private static float Hit
    {
        get
        {
            // This is clamped from 1 to 2000, and is 150 when unbound.
            return Damage != null ? Mathf.Clamp(Damage.Value, 1f, 2000f) : 150f;
        }
    }

    private static float Scale
    {
        get
        {
            // The result is always between half and three times the berserker's frame, and 1.4
            // when Size is unbound.
            return Size != null ? Mathf.Clamp(Size.Value, 0.5f, 3f) : 1.4f;
        }
    }
    internal static string Soft
    {
        get
        {
            return WeakTo != null ? WeakTo.Value : "Frost";
        }
    }
    internal static string Hard
    {
        get
        {
            return Resists != null ? Resists.Value : "Pierce";
        }
    }

    /// <summary>
    /// The scale of the body every part of him was modelled for.
    /// </summary>
    internal static float BodyScale => Scale;

    internal static float ArriveFrom
    {
        get
        {
            // This is clamped from 0 to 90, and is 22 when unbound.
            return Arrive != null ? Mathf.Clamp(Arrive.Value, 0f, 90f) : 22f;
        }
    }

    internal static GameObject Model()
    {
        return Bundles.Prefab(BundleName, "MP_Bokr");
    }

    /// <summary>
    /// The maul's own mesh from his bundle, loaded once and kept.
    /// </summary>
    internal static GameObject MaulModel()
    {
        // Unity's null check also reloads the maul if the cached object has been destroyed.
        if (_maul == null) _maul = Bundles.Prefab(BundleName, MaulAsset);
        return _maul;
    }

    internal static void Register()
    {
        // A null Enabled means the settings have not been bound yet.
        if (_made || Enabled == null) return;

        GameObject model = Bundles.Prefab(BundleName, PrefabName);
        if (model == null)
        {
            Plugin.Log.LogWarning("Bokr has no model in this build, so the boss is unavailable. Everything else is unaffected.");
            return;
        }

        // He is built from a copy of the goblin berserker, so the game
        // knows how to spawn him.
        GameObject made = PrefabManager.Instance.CreateClonedPrefab(PrefabName, BaseCreature);
        if (made == null)
        {
            Plugin.Log.LogWarning("Could not clone GoblinBrute, so Bokr is unavailable. Everything else is unaffected.");
            return;
        }

        // The berserker's own renderers are hidden so only his model shows.
        int hidden = Hide(made);

        // It is attached at identity so that his model lines up with the frame it was built for.
        GameObject body = UnityEngine.Object.Instantiate(model, made.transform);
        body.name = BodyName;
        body.transform.localPosition = Vector3.zero;
        body.transform.localRotation = Quaternion.identity;
        body.transform.localScale = Vector3.one;

        // The body was attached at identity, so it takes this size from its parent.
        made.transform.localScale = Vector3.one * Scale;

        var character = made.GetComponent<Character>();
        if (character != null)
        {
            character.m_name = Loc.Token("bokr_name");
            character.m_health = Hp;
            character.m_faction = Character.Faction.Boss;
            character.m_boss = true;
            BossScaling.Follow(character, "GoblinKing", 5);
            BossFooting.Hold(made, "GoblinKing", 100f);
        }

        // A goblin's two swings, the three-blow rage and the taunt, with
        // his own weapon in the hand and his own health.
        Arm(made);
        Reach(made);
        Corpse(character);
        BokrPrize.Register();
        Loot(made);
        BokrPowers.RegisterKin();

        BossOrigin.Add(made);

        if (made.GetComponent<BokrLife>() == null) made.AddComponent<BokrLife>();
        if (made.GetComponent<BokrPowers>() == null) made.AddComponent<BokrPowers>();

        BossWeakness.Apply(made, Soft, Hard, "Bokr");

        var creature = new CustomCreature(made, false, new CreatureConfig
        {
            Faction = Character.Faction.Boss
        });
        if (!CreatureManager.Instance.AddCreature(creature))
        {
            Plugin.Log.LogWarning("Bokr could not be added as a creature. Everything else is unaffected.");
            return;
        }

        // This is only set once every step has succeeded, so an early return lets a later call try
        // again.
        _made = true;
        // When no weapon was armed, Held is empty and the line says the game's own items were
        // kept.
        Plugin.Log.LogInfo("Bokr is ready: built on " + BaseCreature
                           + ", " + hidden + " of its own renderers hidden, "
                           + Mathf.RoundToInt(Hp) + " health, " + Mathf.RoundToInt(Hit)
                           + " damage a blow, standing at " + Scale.ToString("0.00")
                           + " of a Fuling berserker's frame, carrying " + (Held.Count == 0 ? "what the game gave him" : string.Join(", ", Held.ToArray())) + ".");
    }

    /// <summary>
    /// Bokr is a grown mesh clothed in a frame that was built for somebody
    /// else. The frame is kept because it is what gives him his limbs, so
    /// what has to go is only the clothing: the renderers the game built for
    /// the thing it cloned.
    /// </summary>
    private static int Hide(GameObject made)
    {
        int done = 0;
        // Inactive children are included so nothing the berserker shows later can appear.
        // Renderers are switched off rather than removed, so the frame and its bones stay intact.
        foreach (Renderer r in made.GetComponentsInChildren<Renderer>(true))
        {
            if (r == null) continue;
            r.forceRenderingOff = true;
            done++;
        }
        return done;
    }

    /// <summary>
    /// A weapon's shared data is shared with the goblin it was taken from,
    /// so a copy has to be made before it is changed.
    /// </summary>
    private static ItemDrop.ItemData.SharedData Apart(ItemDrop.ItemData.SharedData from)
    {
        // This is a field-by-field copy through reflection. Reference fields such as the attack
        // still point at the original afterwards, which is why Mine clones the attack before
        // changing it. On any failure it returns null, and the caller then leaves the item
        // untouched.
        if (from == null) return null;
        try
        {
            var copy = new ItemDrop.ItemData.SharedData();
            foreach (FieldInfo field in typeof(ItemDrop.ItemData.SharedData).GetFields(
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (field == null || field.IsStatic || field.IsLiteral) continue;
                field.SetValue(copy, field.GetValue(from));
            }
            return copy;
        }
        catch (Exception ex)
        {
            Plugin.Detail("Bokr could not copy weapon data: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// The game's own weapon item by name, or failing that, the one of that
    /// name among the berserker's default items.
    /// </summary>
    private static GameObject Find(string source)
    {
        // The game's own prefab of that name is preferred. Only then is the berserker's item list
        // searched for an exact name match.
        GameObject direct = PrefabManager.Instance.GetPrefab(source);
        if (direct != null) return direct;

        GameObject brute = PrefabManager.Instance.GetPrefab(BaseCreature);
        var npc = brute != null ? brute.GetComponent<Humanoid>() : null;
        if (npc == null || npc.m_defaultItems == null) return null;

        foreach (GameObject item in npc.m_defaultItems)
        {
            if (item != null && item.name == source) return item;
        }
        return null;
    }

    /// <summary>
    /// The maul, put on the game's own weapon item and sized for him.
    /// </summary>
    private static void Wield(GameObject copy)
    {
        GameObject maul = MaulModel();
        MeshFilter mesh = maul != null ? maul.GetComponent<MeshFilter>() : null;
        MeshRenderer ren = maul != null ? maul.GetComponent<MeshRenderer>() : null;
        if (copy == null || mesh == null || ren == null) return;

        // With the default scale of 1.4, take is 0.92 × 1.4 ≈ 1.29. That puts the trail's base at
        // about 2.58 and its tip at about 3.74 along the maul.
        float take = MaulSize * Scale;
        int done = 0;
        // Every mesh part of the item gets the maul's mesh and materials, reset to sit at the
        // hand's origin.
        foreach (MeshFilter filter in copy.GetComponentsInChildren<MeshFilter>(true))
        {
            MeshRenderer r = filter != null ? filter.GetComponent<MeshRenderer>() : null;
            if (r == null) continue;

            filter.sharedMesh = mesh.sharedMesh;
            r.sharedMaterials = ren.sharedMaterials;

            filter.transform.localPosition = Vector3.zero;
            filter.transform.localRotation = Quaternion.identity;
            filter.transform.localScale = Vector3.one * take;
            done++;
        }

        // The swing trail's two ends are moved along the grown maul.
        Transform trail = copy.transform.Find("attach/equiped/trail");
        Transform baseTip = trail != null ? trail.Find("base") : null;
        Transform endTip = trail != null ? trail.Find("tip") : null;
        if (baseTip != null) baseTip.localPosition = new Vector3(0f, 0f, 2f * take);
        if (endTip != null) endTip.localPosition = new Vector3(0f, 0f, 2.9f * take);

        Plugin.Detail("Bokr's " + copy.name + " wears his own maul now, on " + done + " part(s) at " + take.ToString("0.00") + " of its built size.");
    }

    /// <summary>
    /// One of the berserker's own weapon items under Bokr's prefab name,
    /// carrying his share of a blow and his reach rather than the
    /// berserker's.
    /// </summary>
    private static GameObject Mine(string source, float share)
    {
        GameObject item = Find(source);
        if (item == null)
        {
            Plugin.Log.LogWarning("Bokr looked for the game's own " + source + " to fight with and it is not in this world, so he goes without that one. Everything else is unaffected.");
            return null;
        }

        // For example, the swing becomes "MP_Bokr_GoblinBrute_Attack".
        string owned = PrefabName + "_" + item.name;
        // If the copy is already registered, it is reused rather than cloned a second time under
        // the same name.
        GameObject copy = PrefabManager.Instance.GetPrefab(owned);
        if (copy == null)
        {
            copy = PrefabManager.Instance.CreateClonedPrefab(owned, item);
            if (copy != null)
            {
                Wield(copy);
                // In the game's own item list, so the game can find the
                // prefab when he draws it.
                if (!ItemManager.Instance.AddItem(new CustomItem(copy, false)))
                    Plugin.Log.LogWarning("Bokr's own " + item.name + " could not be added to the game's item list, so the game will not find a prefab for it when he draws it and it may not show in his hand. He still fights with it. Everything else is unaffected.");
            }
        }
        // If cloning fails, the game's own item is handed back unchanged. Nothing below ever runs
        // on it.
        if (copy == null) return item;

        var drop = copy.GetComponent<ItemDrop>();
        if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) return copy;
        // Anything dropped from this item respawns as his copy, not the berserker's item.
        drop.m_itemData.m_dropPrefab = copy;

        ItemDrop source_drop = item.GetComponent<ItemDrop>();
        // The clone's ItemDrop holds the very same shared data as the berserker's item, so any
        // change made here would reach every berserker. A private copy is only made when that
        // reference is identical.
        if (source_drop != null && source_drop.m_itemData != null && source_drop.m_itemData.m_shared == drop.m_itemData.m_shared)
        {
            ItemDrop.ItemData.SharedData apart = Apart(drop.m_itemData.m_shared);
            if (apart == null)
            {
                Plugin.Log.LogWarning("Bokr shares " + item.name + " with the berserker he was built from and a copy could not be made, so it is left alone rather than arming every berserker in the world.");
                return copy;
            }
            drop.m_itemData.m_shared = apart;
        }

        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;

        // The blockable damage is scaled so the item deals its share of his blow.
        HitData.DamageTypes damages = shared.m_damages;
        float blockable = damages.GetTotalBlockableDamage();
        // This rescales so the total blockable damage becomes Hit × share, whatever it was before.
        // For example, with Hit 150, share 0.8 and a blockable total of 60, the factor is 2 and
        // the total becomes 120. Because the result is normalised, running it again on an already
        // registered copy gives the same total. With nothing blockable there is nothing to scale,
        // and the damage is left as it was.
        if (blockable > 0f && share > 0f) damages.Modify(Hit * share / blockable);
        // The change is made on a local copy, so it is written back.
        shared.m_damages = damages;

        float scale = Scale;
        if (shared.m_attack != null)
        {
            Attack attack = shared.m_attack.Clone();
            attack.m_attackRange *= scale;
            attack.m_attackHeight *= scale;
            attack.m_attackRayWidth *= scale;
            shared.m_attack = attack;
        }
        // Only ranges between 0 and 15 are grown. For example, 3 at scale 1.4 becomes 4.2.
        if (shared.m_aiAttackRange > 0f && shared.m_aiAttackRange < 15f) shared.m_aiAttackRange *= scale;

        shared.m_name = Loc.Token("bokr_maul");
        return copy;
    }

    private static void Arm(GameObject made)
    {
        // This is cleared so the ready line lists only this arming.
        Held.Clear();

        var npc = made.GetComponent<Humanoid>();
        if (npc == null)
        {
            Plugin.Log.LogWarning("Bokr has no Humanoid to hand a weapon to, so he fights with whatever the berserker was given. Everything else is unaffected.");
            return;
        }

        var weapons = new List<GameObject>();
        GameObject swing = Mine(SwingSource, 1f);
        if (swing != null) { weapons.Add(swing); Held.Add("his tally maul on the berserker's two swings"); }
        GameObject rage = Mine(RageSource, RageShare);
        if (rage != null) { weapons.Add(rage); Held.Add("the three blow rage"); }
        GameObject taunt = Mine(TauntSource, TauntShare);
        if (taunt != null) { weapons.Add(taunt); Held.Add("the taunt"); }

        // With nothing found, the berserker's own items are left in place.
        if (weapons.Count == 0) return;

        npc.m_defaultItems = weapons.ToArray();
        // The random gear lists are emptied so only the items above are carried.
        npc.m_randomWeapon = new GameObject[0];
        npc.m_randomArmor = new GameObject[0];
        npc.m_randomShield = new GameObject[0];
        npc.m_randomSets = new Humanoid.ItemSet[0];
    }

    /// <summary>
    /// Wider alert and view ranges, no chase limit, and no fleeing.
    /// </summary>
    private static void Reach(GameObject made)
    {
        var ai = made.GetComponent<MonsterAI>();
        if (ai == null) return;

        // Max keeps any range that was already larger.
        ai.m_alertRange = Mathf.Max(ai.m_alertRange, 40f);
        ai.m_viewRange = Mathf.Max(ai.m_viewRange, 50f);
        ai.m_maxChaseDistance = 0f;
        ai.m_attackPlayerObjects = true;
        ai.m_fleeIfHurtWhenTargetCantBeReached = false;
        ai.m_fleeIfLowHealth = 0f;
        ai.m_avoidWater = false;
    }

    /// <summary>
    /// The berserker's ragdoll among the death effects is swapped for a
    /// registered clone of it that carries Bokr's own death component.
    /// </summary>
    private static void Corpse(Character character)
    {
        EffectList death = character != null ? character.m_deathEffects : null;
        // This also covers a missing Character, since death is then null.
        if (death == null || death.m_effectPrefabs == null) return;

        // Every entry keeps its index, and anything that is not a ragdoll passes through
        // unchanged.
        var effects = new EffectList.EffectData[death.m_effectPrefabs.Length];
        int done = 0;
        for (int i = 0; i < effects.Length; i++)
        {
            EffectList.EffectData effect = death.m_effectPrefabs[i];
            effects[i] = effect;
            if (effect == null || effect.m_prefab == null) continue;
            if (effect.m_prefab.GetComponent<Ragdoll>() == null) continue;

            // A single clone is registered by name and reused for every ragdoll entry.
            GameObject mine = PrefabManager.Instance.GetPrefab(RagdollName);
            if (mine == null)
            {
                mine = PrefabManager.Instance.CreateClonedPrefab(RagdollName, effect.m_prefab);
                if (mine == null) continue;
                mine.AddComponent<BokrDeath>();
                PrefabManager.Instance.AddPrefab(new CustomPrefab(mine, false));
            }

            effects[i] = new EffectList.EffectData
            {
                m_prefab = mine,
                m_enabled = effect.m_enabled,
                m_variant = effect.m_variant,
                m_attach = effect.m_attach,
                m_follow = effect.m_follow,
                m_inheritParentRotation = effect.m_inheritParentRotation,
                m_inheritParentScale = effect.m_inheritParentScale,
                m_multiplyParentVisualScale = effect.m_multiplyParentVisualScale,
                m_randomRotation = effect.m_randomRotation,
                m_scale = effect.m_scale,
                m_childTransform = effect.m_childTransform
            };
            done++;
        }

        // The new list carries only the effect entries. Any other setting on the old list goes
        // back to its default.
        character.m_deathEffects = new EffectList { m_effectPrefabs = effects };

        if (done == 0)
            Plugin.Log.LogWarning("Bokr found no body among the berserker's death effects to make his own, so a berserker's body is left where he falls. Everything else is unaffected.");
    }

    /// <summary>
    /// His drops: the game's own materials, then a ledger page and his
    /// trophy, once for each player.
    /// </summary>
    private static void Loot(GameObject made)
    {
        var drops = made.GetComponent<CharacterDrop>();
        if (drops == null) drops = made.AddComponent<CharacterDrop>();

        var list = new List<CharacterDrop.Drop>();

        // A prefab the game does not have is left off the list rather than
        // left to spoil the whole list.
        var held = new List<string>(Drops);
        var counts = new List<int>(DropCounts);
        var once = new List<bool>();
        // Every game material is marked as not once-per-player.
        foreach (bool b in new bool[Drops.Length]) once.Add(b);
        held.Add("MP_LedgerPage");
        counts.Add(1);
        once.Add(true);
        held.Add("MP_BokrTrophy");
        counts.Add(1);
        once.Add(true);

        for (int i = 0; i < held.Count; i++)
        {
            GameObject one = PrefabManager.Instance.GetPrefab(held[i]);
            if (one == null)
            {
                Plugin.Log.LogWarning("Bokr was to leave " + held[i] + " where he falls and the game has none, so that one is left out. Everything else is unaffected.");
                continue;
            }

            list.Add(new CharacterDrop.Drop
            {
                m_prefab = one,
                m_amountMin = counts[i],
                m_amountMax = counts[i],
                m_chance = 1f,
                m_onePerPlayer = once[i],

                // A boss does not grow his loot with the level.
                m_levelMultiplier = false
            });
        }

        // This replaces any drops the berserker had.
        drops.m_drops = list;
        Plugin.Detail("Bokr leaves " + list.Count + " kinds of reward where he falls.");
    }

    /// <summary>
    /// Raises Bokr in front of the local player, or, when the boss is off,
    /// draws his model alone.
    /// </summary>
    internal static List<string> Summon()
    {
        var said = new List<string>();
        if (!On)
        {
            return Show(said);
        }

        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(PrefabName) : null;
        if (prefab == null)
        {
            said.Add(Loc.T("bokr_cmd_missing"));
            return said;
        }

        var player = Player.m_localPlayer;
        if (player == null)
        {
            said.Add(Loc.T("bokr_cmd_nobody"));
            return said;
        }

        Vector3 at = player.transform.position + player.transform.forward * 12f;
        // The spawn point is lifted to the ground if it lies below it, then half a unit higher.
        // The distance reported afterwards therefore includes that height.
        if (ZoneSystem.instance != null) at.y = Mathf.Max(at.y, ZoneSystem.instance.GetGroundHeight(at)) + 0.5f;

        // He is turned to face the player.
        GameObject made = BossOrigin.Raise(prefab, at, Quaternion.LookRotation(-player.transform.forward));
        if (made == null)
        {
            said.Add(Loc.T("bokr_cmd_norise"));
            return said;
        }

        var character = made.GetComponent<Character>();
        said.Add(Loc.T("bokr_cmd_stands", Mathf.RoundToInt(Vector3.Distance(at, player.transform.position)),
                       character != null ? Mathf.RoundToInt(character.GetMaxHealth()) : 0));
        return said;
    }

    /// <summary>
    /// A scene copy of his model in front of the local player, with a count
    /// of its faces.
    /// </summary>
    private static List<string> Show(List<string> said)
    {
        GameObject model = Model();
        if (model == null)
        {
            said.Add(Loc.T("bokr_cmd_nobundle"));
            return said;
        }

        var player = Player.m_localPlayer;
        if (player == null)
        {
            said.Add(Loc.T("bokr_cmd_nobody"));
            return said;
        }

        // The old preview is removed first, so only one is ever drawn.
        if (_shown != null) { UnityEngine.Object.Destroy(_shown); _shown = null; }

        Vector3 at = player.transform.position + player.transform.forward * 8f;
        _shown = UnityEngine.Object.Instantiate(model, at, Quaternion.LookRotation(-player.transform.forward));
        if (_shown == null)
        {
            said.Add(Loc.T("bokr_cmd_norise"));
            return said;
        }
        _shown.transform.localScale = Vector3.one * Scale;

        int faces = 0;
        foreach (SkinnedMeshRenderer smr in _shown.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            // Only skinned meshes are counted, at three indices per face.
            if (smr.sharedMesh != null) faces += smr.sharedMesh.triangles.Length / 3;
        }
        said.Add(Loc.T("bokr_cmd_model", faces));
        return said;
    }

    /// <summary>
    /// Every Bokr that is this mod's own within reach of the local player,
    /// and the drawn model if there is one.
    /// </summary>
    internal static List<string> Clear()
    {
        var said = new List<string>();
        int cleared = 0;

        // What was drawn is nothing the world keeps, so it always goes.
        if (_shown != null) { UnityEngine.Object.Destroy(_shown); _shown = null; cleared++; }

        var player = Player.m_localPlayer;
        if (player != null && ZNetScene.instance != null)
        {
            // The list is copied before iterating, because destroying characters changes the
            // game's own list.
            foreach (Character c in new List<Character>(Character.GetAllCharacters()))
            {
                if (c == null) continue;
                if (!BokrPowers.IsOurs(c)) continue;
                // The reach is measured in three dimensions from the local player.
                if (Vector3.Distance(c.transform.position, player.transform.position) > ClearReach) continue;

                var net = c.GetComponent<ZNetView>();
                if (net == null || !net.IsValid()) continue;

                // Ownership is claimed first so this client is the one allowed to remove the
                // networked object.
                net.ClaimOwnership();
                ZNetScene.instance.Destroy(c.gameObject);
                cleared++;
            }
        }

        said.Add(cleared == 0 ? Loc.T("bokr_cmd_none") : Loc.T("bokr_cmd_cleared", cleared, Mathf.RoundToInt(ClearReach)));
        return said;
    }

    /// <summary>
    /// What he was armed with, for the line logged when he is ready.
    /// </summary>
    private static readonly List<string> Held = new List<string>();

    /// <summary>
    /// The game's own materials he leaves where he falls, and how many of each.
    /// </summary>
    private static readonly string[] Drops = { "BlackMetal", "Needle", "Tar", "LinenThread", "GoblinTotem", "TrophyGoblinBrute" };
    /// <summary>
    /// This must stay the same length as Drops, one count for each name.
    /// </summary>
    private static readonly int[] DropCounts = { 4, 14, 4, 4, 2, 1 };
}
