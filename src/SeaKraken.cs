using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

// The Kraken, via Jotunn, with its own model.
//
// It is still the Serpent's bones, because a Blender model carries no collider, no network identity, and no
// behaviour, and a creature needs all three to live. Its skin is not the Serpent's: it is the Kraken model,
// textured and posed, which SeaModel builds onto those bones.
namespace CysaRa.Content;

internal static class SeaKraken
{
    internal const string KrakenName = "MP_Kraken";
    internal const string SpawnName = "MP_KrakenSpawn";
    internal const string BiteName = "MP_KrakenSpawn_bite";
    internal const string FxRpc = "MP_KrakenFx";
    internal const string CorpseName = "MP_KrakenCorpse";
    private const string Base = "Serpent";

    internal const float KrakenScale = 1.3f;   // bigger than the Serpent, because it is the Kraken
    internal const float KrakenDrop = 2.5f;
    internal const float SwimDepth = 2f;       // deep enough that the ship he is under does not bob on him
    internal const float SpawnDepth = 0.4f;    // it has to rise to bite, or the player never feels it
    private static bool _made;

    internal const float RiseDepth = 10f;
    internal const float LandClear = 80f;       // nowhere near anything that is land, with the shore in mind
    internal const float SurfaceClear = 40f;    // in clear blue, for the ships
    internal const float StayDepth = 6f;
    internal const float StayClear = 20f;

    internal static void Register()
    {
        // Register can be called more than once; the flag keeps the prefabs from being cloned and
        // added twice under the same names.
        if (_made) return;
        _made = true;
        MakeKraken();
        MakeSpawn();
    }

    internal static void ApplyHealth()
    {
        var prefab = PrefabManager.Instance != null ? PrefabManager.Instance.GetPrefab(KrakenName) : null;
        var c = prefab != null ? prefab.GetComponent<Character>() : null;
        if (c != null) c.m_health = LivingWater.KrakenHp;
    }

    // ---------------------------------------------------------------- build / animate

    private static Material Template(GameObject made)
    {
        foreach (var r in made.GetComponentsInChildren<Renderer>(true))
            if (r != null && !(r is ParticleSystemRenderer) && r.sharedMaterial != null && r.sharedMaterial.HasProperty("_MainTex"))
                return r.sharedMaterial;
        return null;
    }

    // The clone's name, health, faction and behaviour, made over for this creature.
    private static void Strip(GameObject made, string nameKey, float health, bool boss)
    {
        var c = made.GetComponent<Character>();
        if (c != null)
        {
            c.m_name = Loc.Token(nameKey);
            c.m_health = health;
            c.m_boss = boss;
            c.m_faction = Character.Faction.SeaMonsters;
            c.m_deathEffects = new EffectList();
            c.m_canSwim = true;
            c.m_swimDepth = boss ? SwimDepth : SpawnDepth;
            if (boss)
            {
                c.m_staggerDamageFactor = 0f;
                c.m_swimSpeed = 2.4f;
                c.m_bossEvent = "";
                c.m_defeatSetGlobalKey = "defeated_kraken";
                BossScaling.Follow(c, "GoblinKing", 5);
            }
        }
        var ai = made.GetComponent<MonsterAI>();
        if (ai != null)
        {
            ai.m_alertRange = boss ? 90f : 35f;
            ai.m_viewRange = boss ? 110f : 45f;
            ai.m_fleeIfLowHealth = 0f;
            ai.m_fleeIfNotAlerted = false;
            ai.m_fleeIfHurtWhenTargetCantBeReached = false;
            ai.m_avoidWater = false;       // it is a sea monster, like the Serpent
            ai.m_aggravatable = false;
            // A chase distance of zero is set only for the boss; the spawn keep what the Serpent
            // has.
            if (boss) ai.m_maxChaseDistance = 0f;
        }
    }

    private static void MakeKraken()
    {
        var model = SeaModel.Load("kraken");
        if (model == null)
        {
            Plugin.Log.LogWarning("The Kraken model is missing from this build, so the Kraken is unavailable. Everything else is unaffected.");
            return;
        }
        var made = PrefabManager.Instance.CreateClonedPrefab(KrakenName, Base);
        if (made == null) { Plugin.Log.LogWarning("Could not clone the Serpent, so the Kraken is unavailable."); return; }

        // The template material is taken before Hide runs on the clone, because Hide may change
        // the very renderers it is read from.
        var source = Template(made);
        LivingWater.Hide(made);
        Strip(made, "lw_kraken_name", LivingWater.KrakenHp, true);
        var h = made.GetComponent<Humanoid>();
        if (h != null) { h.m_defaultItems = new GameObject[0]; h.m_randomWeapon = new GameObject[0]; h.m_randomSets = new Humanoid.ItemSet[0]; }

        // The colliders are made to his shape at the scale he is drawn at.
        var scale = Mathf.Max(0.01f, made.transform.localScale.x);
        var col = made.GetComponent<CapsuleCollider>();
        if (col != null)
        {
            col.direction = 1;
            // The collider sits on the clone and is scaled with it, so sizes are divided by the
            // clone's scale to come out in world units: at a scale of 2, a radius of 4 draws as 8.
            col.radius = 8f / scale;
            // The capsule's height reuses StayClear, so changing that constant also resizes the
            // body.
            col.height = StayClear / scale;
            col.center = new Vector3(0f, 2f / scale, 3f / scale);
        }
        var rigid = made.GetComponent<Rigidbody>();
        if (rigid != null) rigid.mass = Mathf.Max(rigid.mass, 4000f); // kraken is heavy
        var skin = SeaModel.Paint(source, "kraken_skin.jpg", Color.white, Color.black);
        var belly = SeaModel.Paint(source, "kraken_skin.jpg", Color.white, Color.black);   // his belly is not his back
        var eye = SeaModel.Paint(source, "kraken_eye.png", Color.white, new Color(1f, 0.55f, 0.15f) * 0.9f);
        var glow = SeaModel.Paint(source, "kraken_dark.png", Color.white, Color.black);
        var clasp = SeaModel.Paint(source, "kraken_sucker.png", Color.white, Color.black);
        var mats = new[] { skin, belly, eye, glow, clasp };

        var rig = model.Build(made.transform, mats, KrakenScale, new Vector3(0f, 4.5f / scale, 0f));
        // The rig is a child of the scaled clone, so it is given the inverse scale to draw at
        // KrakenScale in world terms and not at the clone's scale as well.
        rig.transform.localScale = Vector3.one / scale;
        rig.WaterY = -2.5f;
        rig.Sink = 28f;

        if (made.GetComponent<SeaHide>() == null) made.AddComponent<SeaHide>();

        // When he is put down, he leaves his corpse behind.
        var ch = made.GetComponent<Character>();

        var corpse = MakeCorpse(model, mats);
        if (ch != null && corpse != null)
        {
            // This replaces the empty death effects set in Strip, so the only death effect is the
            // corpse; if the corpse could not be made, death shows no effect at all.
            ch.m_deathEffects = new EffectList
            {
                m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = corpse, m_enabled = true, m_variant = -1 } }
            };
        }
        if (made.GetComponent<KrakenArena>() == null) made.AddComponent<KrakenArena>();
        if (made.GetComponent<KrakenBrain>() == null) made.AddComponent<KrakenBrain>();
        BossWeakness.Apply(made, "Lightning", "Frost", "Kraken");

        KrakenBody.Fit(made, rig, KrakenScale);

        LivingWater.Drops(made, new List<KeyValuePair<string, int>>
        {
            new("MP_KrakenPlate", 6), new("MP_KrakenSinew", 4), new("MP_KrakenInk", 8),
            new("Chitin", 30), new("SerpentScale", 12)
        }, "MP_KrakenTrophy");

        var creature = new CustomCreature(made, false, new CreatureConfig { Faction = Character.Faction.SeaMonsters });
        if (!CreatureManager.Instance.AddCreature(creature))
            Plugin.Log.LogWarning("The Kraken could not be added as a creature. Everything else is unaffected.");
        else
            Plugin.Log.LogInfo("The Kraken is ready: built on the Serpent, " + Mathf.RoundToInt(LivingWater.KrakenHp) + " health, its own Blender model at " + KrakenScale.ToString() + " scale.");
    }

    // What he leaves behind when he is put down: his model on an empty prefab, with no colliders and no meshes
    // of its own.
    private static GameObject MakeCorpse(SeaModel model, Material[] mats)
    {
        var go = PrefabManager.Instance.CreateEmptyPrefab(CorpseName, true);
        if (go == null) return null;
        // The empty prefab may carry a default collider and mesh; they are removed so only the
        // built model is seen and nothing blocks ships or players.
        foreach (var x in go.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(x);
        foreach (var r in go.GetComponentsInChildren<MeshRenderer>(true)) UnityEngine.Object.DestroyImmediate(r);
        foreach (var f in go.GetComponentsInChildren<MeshFilter>(true)) UnityEngine.Object.DestroyImmediate(f);
        var z = go.GetComponent<ZNetView>();
        if (z != null) z.m_persistent = false;   // it is going anyway, so it is not saved
        // The corpse prefab is unscaled, so its offset is 4.5 in world units and not divided by a
        // scale as on the living Kraken.
        var rig = model.Build(go.transform, mats, KrakenScale, new Vector3(0f, 4.5f, 0f));
        rig.WaterY = -2.5f; rig.Sink = 28f;
        go.AddComponent<KrakenCorpse>();
        PrefabManager.Instance.AddPrefab(new CustomPrefab(go, false));
        return go;
    }

    private static void MakeSpawn()
    {
        var model = SeaModel.Load("octopus");
        if (model == null) { Plugin.Log.LogWarning("The octopus spawn model is missing from this build, so the spawn are unavailable."); return; }
        var made = PrefabManager.Instance.CreateClonedPrefab(SpawnName, Base);
        if (made == null) return;

        var source = Template(made);
        LivingWater.Hide(made);
        Strip(made, "lw_spawn_name", 200f, false);
        // The spawn is the Serpent shrunk to 0.18; the scale read below is the result, and its
        // floor is smaller than the Kraken's because it is meant to be small.
        made.transform.localScale = made.transform.localScale * 0.18f;
        var scale = Mathf.Max(0.001f, made.transform.localScale.x);

        Bite(made);

        var skin = SeaModel.Paint(source, "octopus_skin_orange.jpg", Color.white, Color.black);
        var eye = SeaModel.Paint(source, "octopus_eye.png", Color.white, new Color(1f, 0.75f, 0.2f) * 0.7f);
        var dark = SeaModel.Paint(source, "octopus_dark.png", Color.white, Color.black);
        var suck = SeaModel.Paint(source, "octopus_sucker.png", Color.white, Color.black);
        // The skin is given twice because the model has two material slots for it; both hold the
        // Orange reference, which SpawnLook later swaps.
        var mats = new[] { skin, skin, eye, dark, suck };

        var rig = model.Build(made.transform, mats, 1f, new Vector3(0f, 0.65f / scale, 0f));
        rig.transform.localScale = Vector3.one / scale;
        rig.WaterY = -0.25f; rig.OutFrac = 0.35f; rig.HeightFrac = 0.22f; rig.CoilFrac = 0.09f;
        rig.Sink = 2f;

        if (made.GetComponent<SeaHide>() == null) made.AddComponent<SeaHide>();

        // orange skin by default, purple for half of them
        var look = made.GetComponent<SpawnLook>() ?? made.AddComponent<SpawnLook>();
        look.Orange = skin;
        look.Purple = SeaModel.Paint(source, "octopus_skin_purple.jpg", Color.white, Color.black);
        LivingWater.Drops(made, new List<KeyValuePair<string, int>> { new("MP_KrakenInk", 2), new("Chitin", 2) }, null);

        var creature = new CustomCreature(made, false, new CreatureConfig { Faction = Character.Faction.SeaMonsters });
        CreatureManager.Instance.AddCreature(creature);
    }

    // The spawn's mouth is the mouth it has: the bite its cloned base already carries, as an item it swings.
    private static void Bite(GameObject made)
    {
        var h = made.GetComponent<Humanoid>();
        if (h == null || h.m_defaultItems == null) return;
        GameObject source = null;
        foreach (var it in h.m_defaultItems)
        {
            var di = it != null ? it.GetComponent<ItemDrop>() : null;
            // The first default item that deals damage is taken as the bite; if the base has none,
            // the spawn keeps the items it already had.
            if (di != null && di.m_itemData.m_shared.m_damages.GetTotalDamage() > 0f) { source = it; break; }
        }
        if (source == null) return;

        var bite = PrefabManager.Instance.CreateClonedPrefab(BiteName, source);
        var di2 = bite != null ? bite.GetComponent<ItemDrop>() : null;
        if (di2 == null) return;
        // The shared item data is split off when it can be, so the new damage and interval do not
        // change the base creature's own bite, which shares the same data.
        var sd = Thogn.Apart(di2.m_itemData.m_shared) ?? di2.m_itemData.m_shared;
        di2.m_itemData.m_shared = sd;
        // The drop prefab points at the clone, so the item comes back as the bite and not as the
        // item it was cloned from.
        di2.m_itemData.m_dropPrefab = bite;
        sd.m_damages = new HitData.DamageTypes { m_pierce = 12f, m_blunt = 6f };
        // The attack interval reuses KrakenDrop, so 2.5 seconds pass between bites; changing that
        // constant changes this too.
        sd.m_aiAttackInterval = KrakenDrop;                                         // his wind-up is much longer
        ItemManager.Instance.AddItem(new CustomItem(bite, false));
        h.m_defaultItems = new[] { bite };
        h.m_randomWeapon = new GameObject[0];
        h.m_randomSets = new Humanoid.ItemSet[0];
    }

    // ---------------------------------------------------------------- summoning it

    // What stands in the way of a second summoning: a living Kraken anywhere near.
    internal static Character Alive(Vector3 near, float within)
    {
        foreach (var c in Character.GetAllCharacters())
            if (c != null && !c.IsDead() && LivingWater.Is(c, KrakenName) && Vector3.Distance(c.transform.position, near) <= within)
                return c;
        return null;
    }

    internal static bool Summon(Vector3 at, Vector3 facing) { return SummonAt(at, facing) != null; }

    internal static GameObject SummonAt(Vector3 at, Vector3 facing)
    {
        // Only one Kraken lives within 1500 units of the spot; a second call there returns null.
        if (!LivingWater.On || Alive(at, 1500f) != null) return null;
        // where the point asked for has no room, look for one in widening rings around it
        var spot = at;
        if (!Room(spot))
        {
            var found = false;
            // Up to 24 tries, each at a random bearing, with the radius going 30, 38 and so on up
            // to 214; if none has room, nothing is summoned.
            for (var ring = 0; ring < 24 && !found; ring++)
            {
                var flat = UnityEngine.Random.insideUnitCircle.normalized * (30f + ring * 8f);
                var p = at + new Vector3(flat.x, 0f, flat.y);
                if (Room(p)) { spot = p; found = true; }
            }
            if (!found) return null;
        }
        // The height is set after the search, so whichever spot is found sits 2 below its own
        // water surface.
        spot.y = LivingWater.Water(spot) - 2f;     // a little below, so it rises to put the head up
        var to = facing - spot; to.y = 0f;
        // The facing is flattened to the horizontal; when the target is almost on the spot,
        // forward is used, since LookRotation cannot use a zero vector.
        return LivingWater.Spawn(KrakenName, spot, Quaternion.LookRotation(to.sqrMagnitude > 0.01f ? to : Vector3.forward));
    }

    // Clear of ships, deep enough for it to rise, and clear of land.
    internal static bool Room(Vector3 at)
    {
        return KrakenBrain.ClearOfShips(at, 33f) && LivingWater.OpenSea(at, RiseDepth, LandClear, true);
    }

    internal static int Spawns(Vector3 at, int tier, int count)
    {
        int n = 0;
        for (var i = 0; i < count; i++)
        {
            // RiseDepth is reused here as the scatter radius, so spawns land up to 10 units from
            // the centre.
            var d = UnityEngine.Random.insideUnitCircle * RiseDepth;
            var p = at + new Vector3(d.x, 0f, d.y);
            p.y = LivingWater.Water(p) - 0.3f;    // breathing at the surface, the way the game puts them up
            var go = LivingWater.Spawn(SpawnName, p, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            var ch = go != null ? go.GetComponent<Character>() : null;
            // The level is kept from 1 to 3 whatever tier is passed; only spawns that came up as
            // characters are counted.
            if (ch != null) { ch.SetLevel(Mathf.Clamp(tier, 1, 3)); n++; }
        }
        return n;
    }
}

// The purple skin, for half the spawn: the two textures share a UV layout, so the switch is the material and
// nothing else. The choice comes from the network id, so every client picks the same colour.
internal sealed class SpawnLook : UnityEngine.MonoBehaviour
{
    public UnityEngine.Material Orange;
    public UnityEngine.Material Purple;
    private void Start()
    {
        var z = GetComponent<ZNetView>();
        if (z == null || !z.IsValid() || Purple == null) return;
        // Only odd ZDO ids turn purple; the id is the same on every client, so each spawn shows
        // one colour everywhere and about half get the second skin.
        if ((z.GetZDO().m_uid.ID & 1u) == 0u) return;
        foreach (var r in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            if (r.sharedMaterial == Orange) r.sharedMaterial = Purple;
    }
}
