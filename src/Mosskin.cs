using System;
using System.Collections.Generic;
using System.Reflection;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Mosskin, a boss built on the troll: a cloned troll with its own body, health,
/// weapons, weaknesses and drops, registered as a custom creature.
/// </summary>
internal static class Mosskin
{
    internal const string PrefabName = "MP_Mosskin";
    private const string BundleName = "cysara_mosskin.bundle";
    private const string BundleAsset = "MP_Mosskin";

    // The creature whose components the boss is cloned from.
    private const string BaseCreature = "Troll";

    internal static Synced<bool> Enabled;
    internal static Synced<float> Health;
    internal static Synced<float> Damage;
    internal static Synced<float> Size;
    internal static Synced<float> Arrive;
    internal static Synced<string> WeakTo;
    internal static Synced<string> Resists;

    private static bool _made;

    internal static bool On => Enabled != null && (Enabled.Value || Bosses.Everyone);

    private static float Hp => Health != null ? Mathf.Clamp(Health.Value, 10f, 100000f) : 5000f;
    private static float Hit => Damage != null ? Mathf.Clamp(Damage.Value, 1f, 2000f) : 90f;
    private static float Scale => Size != null ? Mathf.Clamp(Size.Value, 0.2f, 4f) : 1.5f;

    internal static GameObject Model()
    {
        return Bundles.Prefab(BundleName, BundleAsset);
    }

    internal static float BodyScale => Scale;

    internal static string Soft => WeakTo != null ? WeakTo.Value : "Fire";
    internal static string Hard => Resists != null ? Resists.Value : "Pierce";
    internal static float ArriveFrom => Arrive != null ? Mathf.Clamp(Arrive.Value, 0f, 90f) : 24f;

    internal static void Register()
    {
        if (_made || Enabled == null) { return; }

        GameObject model = Model();
        if (model == null)
        {
            Plugin.Log.LogWarning("Mosskin has no model in this build, so the boss is unavailable. "
                                  + "Everything else is unaffected.");
            return;
        }

        GameObject made = PrefabManager.Instance.CreateClonedPrefab(PrefabName, BaseCreature);
        if (made == null)
        {
            Plugin.Log.LogWarning("Could not clone Troll, so Mosskin is unavailable. "
                                  + "Everything else is unaffected.");
            return;
        }

        // The troll's own renderers are hidden and the Mosskin body is placed inside the clone.
        int hid = Hide(made);
        GameObject body = UnityEngine.Object.Instantiate(model, made.transform);
        body.name = "MosskinBody";
        body.transform.localPosition = Vector3.zero;
        body.transform.localRotation = Quaternion.identity;
        body.transform.localScale = Vector3.one;
        made.transform.localScale = Vector3.one * Scale;

        Character character = made.GetComponent<Character>();
        if (character != null)
        {
            character.m_name = Loc.Token("mosskin_name");
            character.m_health = Hp;
            character.m_faction = Character.Faction.Boss;
            character.m_boss = true;
            BossScaling.Follow(character, "Eikthyr", 1);
            BossFooting.Hold(made, "Eikthyr", 50f);
            character.m_crouchSpeed = 1.6f;
            character.m_walkSpeed = 1.9f;
            character.m_runSpeed = 4.4f;
        }
        Tune(made);
        BossWeakness.Apply(made, Soft, Hard, "Mosskin");

        Loot(made);
        BossOrigin.Add(made);
        if (made.GetComponent<MosskinLife>() == null) { made.AddComponent<MosskinLife>(); }
        if (made.GetComponent<MosskinPowers>() == null) { made.AddComponent<MosskinPowers>(); }

        CustomCreature custom = new CustomCreature(made, false,
            new CreatureConfig { Faction = Character.Faction.Boss });
        if (!CreatureManager.Instance.AddCreature(custom))
        {
            Plugin.Log.LogWarning("Mosskin could not be added as a creature. "
                                  + "Everything else is unaffected.");
            return;
        }

        _made = true;
        Plugin.Log.LogInfo("Mosskin is ready: built on Troll, " + hid
                           + " of its own renderers hidden, " + Mathf.RoundToInt(Hp)
                           + " health, " + Mathf.RoundToInt(Hit) + " damage a blow.");
    }

    private static int Hide(GameObject made)
    {
        int count = 0;
        foreach (SkinnedMeshRenderer skinned in made.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (skinned.gameObject.name.StartsWith("Mosskin", StringComparison.OrdinalIgnoreCase)) { continue; }
            skinned.forceRenderingOff = true;
            skinned.enabled = false;
            count++;
        }
        foreach (MeshRenderer plain in made.GetComponentsInChildren<MeshRenderer>(true))
        {
            if (plain.gameObject.name.StartsWith("Mosskin", StringComparison.OrdinalIgnoreCase)) { continue; }
            plain.enabled = false;
            count++;
        }

        return count;
    }

    // ------------------------------------------------------------------ loot

    private static readonly string[] Drops =
    {
        "Copper", "Tin", "SurtlingCore", "TrophyForestTroll", "Ruby"
    };

    private static readonly int[] DropCounts = { 2, 2, 3, 1, 6 };

    private static void Loot(GameObject made)
    {
        CharacterDrop loot = made.GetComponent<CharacterDrop>();
        if (loot == null) { loot = made.AddComponent<CharacterDrop>(); }

        List<CharacterDrop.Drop> list = new List<CharacterDrop.Drop>();
        for (int i = 0; i < Drops.Length; i++)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(Drops[i]);
            if (prefab == null) { continue; }
            list.Add(new CharacterDrop.Drop
            {
                m_prefab = prefab,
                m_amountMin = DropCounts[i],
                m_amountMax = DropCounts[i],
                m_chance = 1f,
                m_onePerPlayer = false,
                m_levelMultiplier = false
            });
        }
        loot.m_drops = list;
        Plugin.Detail("Mosskin leaves " + list.Count + " kinds of reward where he falls.");
    }

    private static ItemDrop.ItemData.SharedData Apart(ItemDrop.ItemData.SharedData from)
    {
        if (from == null) { return null; }
        try
        {
            ItemDrop.ItemData.SharedData copy = new ItemDrop.ItemData.SharedData();
            foreach (FieldInfo field in typeof(ItemDrop.ItemData.SharedData).GetFields(
                         BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                field.SetValue(copy, field.GetValue(from));
            }
            return copy;
        }
        catch (Exception ex)
        {
            // Leaving it shared is the one thing that is definitely wrong, so
            // say so.
            Plugin.Detail("Mosskin could not copy weapon data: " + ex.Message);
            return null;
        }
    }

    private static void Tune(GameObject made)
    {
        Humanoid humanoid = made.GetComponent<Humanoid>();
        if (humanoid != null)
        {
            // Every weapon asset the prefab points at gets a private copy, so
            // the damage set here is never somebody else's. Cached so a weapon
            // referenced from two slots ends up as one copy in two slots.
            Dictionary<GameObject, GameObject> mine = new Dictionary<GameObject, GameObject>();
            int stillShared = 0;
            humanoid.m_defaultItems = Copies(humanoid.m_defaultItems, mine, ref stillShared);
            humanoid.m_randomWeapon = Copies(humanoid.m_randomWeapon, mine, ref stillShared);
            if (humanoid.m_randomSets != null)
            {
                Humanoid.ItemSet[] sets = new Humanoid.ItemSet[humanoid.m_randomSets.Length];
                for (int i = 0; i < sets.Length; i++)
                {
                    Humanoid.ItemSet set = humanoid.m_randomSets[i];
                    if (set == null) { continue; }
                    sets[i] = new Humanoid.ItemSet
                    {
                        m_name = set.m_name,
                        m_items = Copies(set.m_items, mine, ref stillShared)
                    };
                }
                humanoid.m_randomSets = sets;
            }
            if (stillShared > 0)
            {
                Plugin.Log.LogInfo("Mosskin: " + stillShared + " weapon(s) still shared their data with the "
                                   + "troll after cloning, so a copy was made first. Ordinary trolls keep "
                                   + "their own damage.");
            }
            Plugin.Detail("Mosskin carries " + mine.Count + " weapon(s) of his own, each set to "
                          + Mathf.RoundToInt(Hit) + " damage a blow.");
        }

        // He notices players from farther away, never gives up the chase and never flees.
        MonsterAI ai = made.GetComponent<MonsterAI>();
        if (ai != null)
        {
            ai.m_alertRange = Mathf.Max(ai.m_alertRange, 40f);
            ai.m_viewRange = Mathf.Max(ai.m_viewRange, 50f);
            ai.m_maxChaseDistance = 0f;
            ai.m_attackPlayerObjects = true;
            ai.m_fleeIfHurtWhenTargetCantBeReached = false;
            ai.m_fleeIfLowHealth = 0f;
        }
    }

    /// <summary>
    /// Returns Mosskin's own copy of every asset in <paramref name="was"/>, keeping slots
    /// that were empty empty. Each source asset is copied once and reused through
    /// <paramref name="mine"/>.
    /// </summary>
    private static GameObject[] Copies(GameObject[] was,
                                       Dictionary<GameObject, GameObject> mine, ref int stillShared)
    {
        if (was == null) { return null; }
        GameObject[] made = new GameObject[was.Length];
        for (int i = 0; i < made.Length; i++)
        {
            GameObject source = was[i];
            if (source == null) { continue; }
            if (!mine.TryGetValue(source, out GameObject copy))
            {
                copy = Mine(source, ref stillShared);
                mine[source] = copy;
            }
            made[i] = copy;
        }
        return made;
    }

    /// <summary>
    /// Returns a prefab that is Mosskin's and safe to change: a named clone of
    /// <paramref name="source"/>, registered as an item when it is one, with its item data
    /// split from the source's shared data where the clone still shares it, and its
    /// damage scaled so that a blow comes to the configured amount. When no clone can be
    /// made the source itself is returned.
    /// </summary>
    private static GameObject Mine(GameObject source, ref int stillShared)
    {
        string name = PrefabName + "_" + source.name;
        GameObject made = PrefabManager.Instance.GetPrefab(name);
        if (made == null)
        {
            made = PrefabManager.Instance.CreateClonedPrefab(name, source);
            // Only a weapon is added to the item list.
            if (made != null && made.GetComponent<ItemDrop>() != null
                && !ItemManager.Instance.AddItem(new CustomItem(made, false)))
            {
                Plugin.Log.LogWarning("Mosskin's own " + source.name + " could not be added to the "
                                      + "game's item list, so the game will not find a prefab for it "
                                      + "when he draws it. He still fights with it. Everything else "
                                      + "is unaffected.");
            }
        }
        if (made == null) { return source; }

        ItemDrop drop = made.GetComponent<ItemDrop>();
        if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) { return made; }

        // The clone's item data still points at the prefab it was cloned from, so
        // point it at itself.
        drop.m_itemData.m_dropPrefab = made;

        ItemDrop.ItemData.SharedData own = drop.m_itemData.m_shared;
        ItemDrop asset = source.GetComponent<ItemDrop>();
        if (asset != null && asset.m_itemData != null && asset.m_itemData.m_shared == own)
        {
            ItemDrop.ItemData.SharedData apart = Apart(own);
            if (apart == null)
            {
                Plugin.Log.LogWarning("Mosskin shares " + made.name + " with the troll it was built from "
                                      + "and a copy could not be made, so its damage is left alone "
                                      + "rather than raising every troll in the world.");
                return made;
            }
            drop.m_itemData.m_shared = apart;
            stillShared++;
        }

        // Scaled so the whole blow comes to Hit, measured by its blockable damage
        // when it has any.
        HitData.DamageTypes damages = drop.m_itemData.m_shared.m_damages;
        float total = damages.GetTotalBlockableDamage() > 0f
            ? damages.GetTotalBlockableDamage()
            : damages.GetTotalDamage();
        if (total > 0f)
        {
            damages.Modify(Hit / total);
            drop.m_itemData.m_shared.m_damages = damages;
        }
        return made;
    }

    // ------------------------------------------------------- summoning by hand

    internal static List<string> Summon()
    {
        List<string> lines = new List<string>();
        if (!On)
        {
            lines.Add("Mosskin is off. Turn the Mosskin boss setting on and load a world again.");
            return lines;
        }

        GameObject made = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(PrefabName) : null;
        if (made == null)
        {
            lines.Add("Mosskin is not in this world's prefab list. The log says why it could not be built.");
            return lines;
        }

        Player player = Player.m_localPlayer;
        if (player == null)
        {
            lines.Add("There is nobody here to put him in front of.");
            return lines;
        }

        Vector3 point = player.transform.position + player.transform.forward * 14f;
        if (ZoneSystem.instance != null)
        {
            point.y = Mathf.Max(point.y, ZoneSystem.instance.GetGroundHeight(point)) + 0.5f;
        }
        GameObject born = BossOrigin.Raise(made, point, Quaternion.LookRotation(-player.transform.forward));
        if (born == null)
        {
            lines.Add("He would not spawn.");
            return lines;
        }
        Character character = born.GetComponent<Character>();
        lines.Add("Mosskin stands up " + Mathf.RoundToInt(Vector3.Distance(point, player.transform.position))
                  + " m away with " + (character != null ? Mathf.RoundToInt(character.GetMaxHealth()).ToString() : "unknown")
                  + " health.");
        lines.Add("He hunts, he hits, and he can be killed.");
        return lines;
    }
}

/// <summary>
/// The way he is asked for: a <c>Mossheart</c>, crafted from ancient seeds and other
/// materials, offered at the Moss Ring altar. The offering only works while the boss is
/// switched on and Eikthyr has fallen; the server decides and raises him. A Heart offered
/// while nothing is allowed is kept.
/// </summary>
internal static class MosskinAltar
{
    private const string Unlock = "defeated_eikthyr";
    internal const string HeartName = "MP_Mossheart";
    internal const string SummonRpc = "CysaRa_MosskinSummon";
    private const string HeartBase = "AncientSeed";
    private const string Altar = "MP_Altar_Mosskin";
    private const string Rising = "fx_gdking_rootspawn";
    private const float AskEvery = 10f;

    private static Recipe _recipe;
    private static bool _made;
    private static float _nextAsk;
    private static System.Action<BaseAI, Vector3> _sendTo;
    private static bool _lookedForSendTo;

    internal static void Register()
    {
        if (_made) { return; }
        if (PrefabManager.Instance.GetPrefab(HeartBase) == null)
        {
            Plugin.Log.LogWarning("The game has no AncientSeed to shape a Mossheart from, so Mosskin can "
                                  + "only be raised from the console.");
            return;
        }

        CustomItem item = new CustomItem(
            HeartName, HeartBase,
            new ItemConfig
            {
                Name = Loc.Token("mosskin_heart_name"),
                Description = Loc.Token("mosskin_heart_desc"),
                CraftingStation = "piece_workbench",
                MinStationLevel = 4,
                Amount = 1,
                Requirements = new[]
                {
                    new RequirementConfig { Item = HeartBase, Amount = 5 },
                    new RequirementConfig { Item = "SurtlingCore", Amount = 10 },
                    new RequirementConfig { Item = "GreydwarfEye", Amount = 60 },
                    new RequirementConfig { Item = "Resin", Amount = 80 }
                }
            });
        if (!ItemManager.Instance.AddItem(item))
        {
            Plugin.Log.LogWarning("The Mossheart could not be added to the game, so Mosskin can only be "
                                  + "raised from the console.");
            return;
        }
        _made = true;
        _recipe = item.Recipe != null ? item.Recipe.Recipe : null;
        ConfigSync.Changed += Apply;
        ItemManager.OnItemsRegistered += Apply;
        Apply();

        Plugin.Log.LogInfo("The Mossheart is ready: crafted at a level four workbench from five ancient seeds, "
                           + "ten surtling cores, sixty greydwarf eyes and eighty resin, then offered at the Moss "
                           + "Ring, a circle of mossy stones in the meadows, to raise Mosskin.");
    }

    /// <summary>
    /// Offers the Mossheart recipe only while the boss is on. Called at registration,
    /// when the settings change and when the items are registered.
    /// </summary>
    internal static void Apply()
    {
        if (_recipe != null) { _recipe.m_enabled = Mosskin.On; }
    }

    private static bool IsAltar(RuneStone stone)
    {
        return stone != null && stone.m_label == Altar;
    }

    private static bool IsHeart(ItemDrop.ItemData item)
    {
        return item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == HeartName;
    }

    /// <summary>
    /// The first Heart in the player's bag.
    /// </summary>
    private static ItemDrop.ItemData FindHeart(Player player)
    {
        Inventory bag = player != null ? player.GetInventory() : null;
        List<ItemDrop.ItemData> all = bag != null ? bag.GetAllItems() : null;
        if (all == null) { return null; }
        foreach (ItemDrop.ItemData candidate in all)
        {
            if (IsHeart(candidate)) { return candidate; }
        }
        return null;
    }

    /// <summary>
    /// Handles a Mossheart offered at the Moss Ring. Returns false when this is not
    /// Mosskin's business, so the stone behaves as it otherwise would.
    ///
    /// While he is not allowed (the boss setting is off or Eikthyr has not fallen), or
    /// while the last offering is too recent, the Heart is kept and the player is told.
    /// Otherwise one Heart is taken and the server is asked to raise him; with no server
    /// to ask, the Heart is given back.
    /// </summary>
    internal static bool Offer(Player player, RuneStone stone, ItemDrop.ItemData item)
    {
        if (player == null || !IsAltar(stone)) { return false; }

        // With an explicit item, only a Heart opens the altar; without one, the
        // first Heart in the bag is used.
        ItemDrop.ItemData heart = item != null ? (IsHeart(item) ? item : null) : FindHeart(player);
        if (heart == null) { return false; }
        if (!Mosskin.On && item == null) { return false; }

        if (Mosskin.On && !BossTales.Fallen(Unlock))
        {
            player.Message(MessageHud.MessageType.Center, Loc.T("mosskin_altar_unfallen"));
            return true;
        }
        if (!Mosskin.On)
        {
            player.Message(MessageHud.MessageType.Center, Loc.T("mosskin_altar_off"));
            Plugin.Log.LogInfo("Mosskin: a Mossheart was offered at the Moss Ring but the "
                               + "Mosskin boss setting reads off here" + (ConfigSync.RemoteSession
                               ? ", which in multiplayer is the server's cysara.cfg" : "")
                               + ", so it was kept.");
            return true;
        }

        if (Time.time < _nextAsk)
        {
            player.Message(MessageHud.MessageType.Center, Loc.T("mosskin_altar_wait"));
            return true;
        }

        Inventory inventory = player.GetInventory();
        if (inventory == null || !inventory.RemoveOneItem(heart)) { return true; }
        _nextAsk = Time.time + AskEvery;

        Vector3 point = stone.transform.parent != null ? stone.transform.parent.position
                                                       : stone.transform.position;
        ZPackage package = new ZPackage();
        package.Write(point);
        if (ZNet.instance != null && ZNet.instance.IsServer())
        {
            package.SetPos(0);
            OnSummon(ZNet.GetUID(), package);
        }
        else
        {
            ZNetPeer server = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
            if (server == null || ZRoutedRpc.instance == null)
            {
                // Nothing to receive it, so give it back rather than spend it on
                // a message that cannot arrive.
                inventory.AddItem(heart.m_dropPrefab, 1);
                player.Message(MessageHud.MessageType.Center, Loc.T("mosskin_altar_noserver"));
                return true;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, SummonRpc, package);
        }
        player.Message(MessageHud.MessageType.Center, Loc.T("mosskin_altar_taken"));
        Plugin.Log.LogInfo("Mosskin: a Mossheart was taken at the Moss Ring and Mosskin is asked for at "
                           + point.ToString("F0") + ".");
        return true;
    }

    /// <summary>
    /// Server side: raises him for an offering. Unless he is asked to arrive right
    /// beside the altar, he is raised on a circle around it at the configured distance,
    /// facing it, and then sent walking to it.
    /// </summary>
    internal static void OnSummon(long sender, ZPackage package)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || package == null) { return; }

        // The altar's position, as the client sent it.
        Vector3 point = package.ReadVector3();

        if (!Mosskin.On)
        {
            Plugin.Log.LogInfo("Mosskin: an altar asked for him but the Mosskin boss setting is off on this server, "
                               + "so nothing rose.");
            return;
        }
        if (!BossProgress.On && !BossTales.Fallen(Unlock))
        {
            Plugin.Log.LogWarning("Mosskin: the Moss Ring asked for him from " + sender + " but " + Unlock
                                  + " is not set in this world, so nothing rose.");
            return;
        }

        GameObject made = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Mosskin.PrefabName) : null;
        if (made == null)
        {
            Plugin.Log.LogWarning("Mosskin: an altar asked for him but he is not in this world's prefab list, so nothing "
                                  + "rose. The log from startup says why.");
            return;
        }

        float clear = Mosskin.ArriveFrom;
        Vector3 spot;
        Quaternion turn;
        if (clear <= 0.5f)
        {
            // Asked to be right beside the stone.
            spot = point + new Vector3(UnityEngine.Random.Range(-4f, 4f), 0f, UnityEngine.Random.Range(-4f, 4f));
            turn = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
        }
        else
        {
            // Somewhere on a circle round the altar at the configured distance.
            float bearing = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            Vector3 from = new Vector3(Mathf.Cos(bearing), 0f, Mathf.Sin(bearing));
            spot = point + from * clear;
            // He faces the altar as he comes up.
            turn = Quaternion.LookRotation(Flat(point - spot));
        }
        spot.y = Mathf.Max(spot.y, ServerFar.Ground(spot));

        // The rising effect is shown to everyone before he appears.
        BossFx.Everyone(Rising, spot);

        GameObject born = BossOrigin.Raise(made, spot, turn);
        BossTales.Tell("mosskin_rise");
        if (born != null && clear > 0.5f) { Walk(born, point); }
        Plugin.Log.LogInfo("Mosskin rises " + Mathf.RoundToInt(clear) + " m from the Moss Ring at "
                           + spot.ToString("F0") + (born != null
                               ? (clear > 0.5f ? " and walks in." : ".")
                               : ", but the game would not make him."));
    }

    private static Vector3 Flat(Vector3 v)
    {
        v.y = 0f;
        return v.sqrMagnitude < 0.0001f ? Vector3.forward : v.normalized;
    }

    /// <summary>
    /// Wakes him to hunt and sends him towards the altar through
    /// <c>BaseAI.SetPatrolPoint</c>, looked up once by reflection.
    /// </summary>
    private static void Walk(GameObject born, Vector3 to)
    {
        MonsterAI ai = born.GetComponent<MonsterAI>();
        if (ai == null) { return; }
        ai.SetHuntPlayer(true);

        if (!_lookedForSendTo)
        {
            _lookedForSendTo = true;
            _sendTo = SafeAccess.Call<System.Action<BaseAI, Vector3>>(
                typeof(BaseAI), "SetPatrolPoint", typeof(Vector3));
            if (_sendTo == null)
            {
                Plugin.Log.LogInfo("Mosskin rises away from the altar, but this build of Valheim has no way to send him "
                                   + "to a point, so he waits where he lands until somebody comes near.");
            }
        }
        if (_sendTo == null) { return; }

        try
        {
            _sendTo(ai, to);
        }
        catch (System.Exception ex)
        {
            Plugin.Detail("Mosskin was raised away from the altar but could not be pointed at it: " + ex.Message);
        }
    }

    /// <summary>
    /// The hover text for the altar: empty unless the boss is on and this is his altar,
    /// otherwise whether Eikthyr has fallen yet decides which line is shown.
    /// </summary>
    internal static string HoverLine(RuneStone stone)
    {
        if (!Mosskin.On || !IsAltar(stone)) { return ""; }
        return BossTales.Fallen(Unlock)
            ? Loc.T("mosskin_altar_hover")
            : Loc.T("mosskin_altar_unfallen_hover");
    }
}
