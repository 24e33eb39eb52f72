using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
// Rots a dropped piece of tame dung away once it has lain on the ground ten minutes.
// Only the network owner of the piece destroys it.
internal sealed class DungRot : MonoBehaviour
{
    private ZNetView _view;
    private float _next;

    private void Awake()
    {
        _view = GetComponent<ZNetView>();
        // The first look is staggered 5 to 15 seconds after the piece appears, so a batch of drops
        // loaded together does not all check on one frame.
        _next = Time.time + Random.Range(5f, 15f);
    }

    private void Update()
    {
        if (Time.time < _next) return;
        // Set before anything else, so a return below still counts as "looked" and
        // they don't all come round on the same second.
        _next = Time.time + 10f;
        if (_view == null || !_view.IsValid() || !_view.IsOwner() || ZNet.instance == null
            || ZNetScene.instance == null) return;
        // The spawn time is read from the synced object, so the ten minutes count game time since
        // the drop and survive the piece being unloaded and loaded again.
        long spawned = _view.GetZDO().GetLong(ZDOVars.s_spawnTime);
        // Zero means no spawn time was ever written; such a piece is left alone rather than rotted
        // at once.
        if (spawned == 0) return;
        // Ticks turn back into a DateTime so the age is network time minus spawn time; at 600
        // seconds of rot a piece dropped at tick T goes on the first look after T plus ten
        // minutes.
        if ((ZNet.instance.GetTime() - new System.DateTime(spawned)).TotalSeconds > TameDung.RotSeconds)
            ZNetScene.instance.Destroy(gameObject);
    }
}

// Tame dung. Fed tames that can breed drop a piece now and then: a prefab cloned from
// guck for everything the game needs to know about being a dropped item, tinted brown
// and with the clone's own lights cut off.
[HarmonyPatch]
internal static class TameDung
{
    internal static Synced<bool> Enabled;
    internal static Synced<bool> Vials;

    internal const string ItemName = "MP_TameDung";
    internal const double RotSeconds = 600d;
    private const double DropEvery = 1200d;
    private const int MostNear = 8;
    private const float NearReach = 15f;

    private static GameObject _prefab;
    private static Recipe _pebbles;
    private static Recipe _vial;
    private static bool _registered;

    /// <summary>
    /// Stable hash so every client reads and writes the same key on an animal's synced object.
    /// </summary>
    private static readonly int DungHash = StringExtensionMethods.GetStableHashCode("MP_DungAt");
    private static readonly AccessTools.FieldRef<System.Collections.Generic.List<ItemDrop>> Drops
        = SafeAccess.StaticFieldRef<System.Collections.Generic.List<ItemDrop>>(typeof(ItemDrop), "s_instances");
    // Keyed by instance: when each AI is next to be looked at.
    private static readonly System.Collections.Generic.Dictionary<int, float> NextLook
        = new System.Collections.Generic.Dictionary<int, float>();

    internal static bool On => Enabled != null && Enabled.Value;

    internal static void Register()
    {
        // Register may be called more than once; the guard keeps the prefab, item and recipes from
        // being added twice.
        if (_registered) return;
        _registered = true;

        _prefab = PrefabManager.Instance.CreateClonedPrefab(ItemName, "Guck");
        var drop = _prefab != null ? _prefab.GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
            Plugin.Log.LogWarning("Could not clone guck for tame dung, so tames leave none.");
            // Cleared so every later check on a null prefab turns dung drops off instead of
            // spawning a broken clone.
            _prefab = null;
        }
        else
        {
            Ideas56.Tint(_prefab, new Color(0.45f, 0.3f, 0.18f));
            // Guck glows, which on a pile of dung reads as a bug rather than on purpose.
            foreach (var light in _prefab.GetComponentsInChildren<Light>(true)) light.enabled = false;
            foreach (var cloud in _prefab.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = cloud.main;
                main.startColor = new Color(0.4f, 0.3f, 0.2f, 0.4f);
            }
            _prefab.AddComponent<DungRot>();

            var shared = drop.m_itemData.m_shared;
            shared.m_maxStackSize = 50;
            shared.m_weight = 0.5f;
            shared.m_teleportable = true;

            ItemManager.Instance.AddItem(new CustomItem(_prefab, false, new ItemConfig
            {
                Name = Loc.Token("i56_dung"),
                Description = Loc.Token("i56_dung_desc"),
            }));

            // Three dung and one stone make one item at a cauldron of level one or higher.
            _pebbles = AddRecipe("PungentPebbles", "piece_cauldron", "MP_TameDung:3,Stone:1", 1);
        }
        // This recipe does not need the dung prefab, so it is added even when the clone failed.
        _vial = AddRecipe("BlobVial", "forge", "Crystal:1,Resin:1", 2);

        ConfigSync.Changed += Apply;
        ItemManager.OnItemsRegistered += Apply;
        Apply();
    }

    // Skipped when the prefab is missing rather than failing the whole pack.
    private static Recipe AddRecipe(string item, string station, string cost, int amount)
    {
        if (PrefabManager.Instance.GetPrefab(item) == null)
        {
            Plugin.Detail("The game has no " + item + " this session, so its recipe is left out.");
            return null;
        }

        var reqs = new System.Collections.Generic.List<RequirementConfig>();
        foreach (var part in cost.Split(','))
        {
            var kv = part.Split(':');
            // Each part must read "Name:count"; a part without a colon or with a non-number count
            // throws here.
            reqs.Add(new RequirementConfig(kv[0], int.Parse(kv[1]), 0, true));
        }

        var recipe = new CustomRecipe(new RecipeConfig
        {
            Name = "Recipe_MP56_" + item,
            Item = item,
            Amount = amount,
            CraftingStation = station,
            MinStationLevel = 1,
            Requirements = reqs.ToArray(),
        });
        // Null is returned when the manager refuses the recipe, and Apply skips a null recipe.
        return ItemManager.Instance.AddRecipe(recipe) ? recipe.Recipe : null;
    }

    private static void Apply()
    {
        // Recipes stay registered and are switched on and off, so a synced setting change takes
        // effect without re-registering.
        if (_pebbles != null) _pebbles.m_enabled = On;
        if (_vial != null) _vial.m_enabled = Vials != null && Vials.Value;
    }

    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
    [HarmonyPostfix]
    private static void Droppings(MonsterAI __instance)
    {
        if (!On || _prefab == null || __instance == null || ZNet.instance == null) return;
        // This is hot — it runs on every AI on every client — so a given tame is only
        // examined every so often rather than every update.
        int self = __instance.GetInstanceID();
        float next;
        if (NextLook.TryGetValue(self, out next) && Time.time < next) return;
        // Looks are spread 30 to 40 seconds apart per animal so a herd does not check together.
        NextLook[self] = Time.time + 30f + Random.Range(0f, 10f);
        // Instance ids of gone animals are never removed, so the whole table is dropped past 4000
        // entries; each tame is then simply looked at again on its next update.
        if (NextLook.Count > 4000) NextLook.Clear();

        var character = __instance.GetComponent<Character>();
        var tameable = __instance.GetComponent<Tameable>();
        if (character == null || tameable == null || !character.IsTamed()
            || character.m_group == "CysaRaCompanion"
            || character.GetComponent<Procreation>() == null) return;
        // A hungry tame drops nothing.
        if (tameable.IsHungry()) return;
        var view = character.GetComponent<ZNetView>();
        // Only the owning client goes on, so one drop is made per interval rather than one per
        // client.
        if (view == null || !view.IsValid() || !view.IsOwner()) return;

        var zdo = view.GetZDO();
        var now = ZNet.instance.GetTime();
        long last = zdo.GetLong(DungHash);
        if (last == 0)
        {
            // Seeded at a random point inside the interval rather than to "now", so a
            // freshly tamed animal does not walk around dropping before its owner has
            // finished taming the next one.
            zdo.Set(DungHash, now.AddSeconds(-Random.Range(0f, (float)DropEvery)).Ticks);
            return;
        }
        // With a 1200 second interval a tame fed throughout drops about three pieces an hour of
        // network time.
        if ((now - new System.DateTime(last)).TotalSeconds < DropEvery) return;
        // The clock is reset before the crowding check, so a crowded spot skips this drop rather
        // than retrying every look.
        zdo.Set(DungHash, now.Ticks);

        // Placed a little behind the animal and slightly above the ground so the item falls into
        // place.
        var spot = character.transform.position - character.transform.forward * 0.6f + Vector3.up * 0.3f;
        // Capped: a herd far from anywhere would otherwise paint the ground solid.
        if (Crowded(spot)) return;
        Object.Instantiate(_prefab, spot,
            Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
    }

    private static bool Crowded(Vector3 spot)
    {
        var all = Drops != null ? Drops() : null;
        if (all == null) return false;
        int near = 0;
        float limit = NearReach * NearReach;
        foreach (var drop in all)
        {
            if (drop == null) continue;
            if (drop.m_itemData?.m_dropPrefab == null
                || drop.m_itemData.m_dropPrefab.name != ItemName) continue;
            // Distances are compared squared: 15 metres becomes 225, avoiding a square root per
            // item.
            if ((drop.transform.position - spot).sqrMagnitude < limit
                && ++near >= MostNear) return true;
        }
        return false;
    }
}
}
