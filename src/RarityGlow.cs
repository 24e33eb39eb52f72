using HarmonyLib;
using Jotunn.Extensions;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// A marked item starts to glow: a dropped item glows where it lies, and one being carried glows in the hand.
/// </summary>
[HarmonyPatch]
internal static class RarityGlow
{
    internal static bool On =>
        LootRarity.On && Plugin.RarityGlow != null && Plugin.RarityGlow.Value && !GUIManager.IsHeadless();

    private static float _next;
    private const float RefreshEvery = .5f;

    private static float _nextPublish;

    private static GameObject _runes;
    private static bool _looked;
    private static bool _warned;
    private static int _sparks;
    private static int _lamps;

    internal static void Tick()
    {
        RarityEtch.Animate();
        RarityEtch.Pump();

        var player = Player.m_localPlayer;
        if (player != null && Time.time >= _nextPublish)
        {
            // Held looks are published every half second whether or not the glow is on, on their
            // own timer apart from the ground refresh.
            _nextPublish = Time.time + RefreshEvery;
            HeldLooks.Publish(player);
        }

        if (!On || player == null)
        {
            // When switched off or without a player, everything still lit is taken down once; the
            // checks keep this from running every frame when nothing is lit.
            if (Lit.Count > 0 || HeldLooks.Busy || RarityAura.Busy) DarkenAll();
            return;
        }

        // The ground and hand scan runs at most twice a second; the etch animation above still
        // runs every frame.
        if (Time.time < _next) return;
        _next = Time.time + RefreshEvery;

        Ground(player);
        Hands(player);
    }

    internal static string NameOf(int kind)
    {
        if (kind < 0 || kind >= ElementNames.Length) return "plain";
        return ElementNames[kind];
    }

    internal static Color TintOf(int kind)
    {
        if (kind < 0 || kind >= ElementTints.Length) return Color.white;
        return ElementTints[kind];
    }

    /// <summary>
    /// Clamped so any tier outside 0 to 4 takes the nearest end of the table instead of throwing.
    /// </summary>
    internal static float Step(int tier) =>
        Strengths[Mathf.Clamp(tier, 0, Strengths.Length - 1)];

    internal static GameObject Runes()
    {
        Look();
        return _runes;
    }

    // ------------------------------------------------- what is dropped -

    private const int MaxWatched = 512;
    // How many candidates are looked at while choosing, not how many can glow.
    private const int MaxLooks  = 96;
    private static readonly List<ItemDrop> Watched = new List<ItemDrop>();
    private static readonly List<ItemDrop> Near    = new List<ItemDrop>();
    private static readonly List<Shine> Lit = new List<Shine>();

    /// <summary>
    /// Noted when an item drop appears, so that it can be looked at without scanning the scene.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(ItemDrop), "Awake")]
    private static void Noticed(ItemDrop __instance)
    {
        // The list is capped at MaxWatched; once full, later drops are never noted, even after
        // destroyed ones are pruned in Ground.
        if (__instance == null || __instance.m_itemData == null || Watched.Count >= MaxWatched) return;
        if (GUIManager.IsHeadless()) return;
        if (!LootRarity.CanCarry(__instance.m_itemData)) return;
        Watched.Add(__instance);
    }

    private static Vector3 _from;
    private static Comparison<ItemDrop> _byDistance;

    private static void Ground(Player player)
    {
        _from = player.transform.position;
        Near.Clear();

        // Walks backwards so RemoveAt does not skip the next entry.
        for (var i = Watched.Count - 1; i >= 0; i--)
        {
            var drop = Watched[i];
            if (drop == null) { Watched.RemoveAt(i); continue; }
            // Keep walking once the look limit is reached so that destroyed drops further down the
            // list are still pruned.
            if (Near.Count >= MaxLooks) continue;
            var tier = LootRarity.TierOf(drop.m_itemData);
            if (tier <= 0) continue;

            // A better tier is looked at from further away: tier 1 reaches 18 + 11 = 29 metres,
            // tier 4 reaches 18 + 44 = 62 metres.
            var reach = NearestReach + (tier * ReachPerTier);
            // Compares squared distances to avoid a square root for every watched drop.
            if ((drop.transform.position - _from).sqrMagnitude > reach * reach) continue;
            Near.Add(drop);
        }

        // Sorted nearest first, so the first "wanted" entries are the ones that glow and the first
        // MoteNearest of them also get motes.
        if (Near.Count > 1) Near.Sort(ByDistance());
        var wanted = Mathf.Min(Near.Count, MaxLit);

        // Stripping runs before lighting so the spark and lamp counters are freed first, letting
        // newly chosen nearer drops take the places of those that left.
        for (var i = Lit.Count - 1; i >= 0; i--)
        {
            var shine = Lit[i];
            // A shine survives only while its drop still exists, is still among the nearest chosen
            // this pass and keeps the tier it was lit at; a changed tier is stripped here and lit
            // afresh below with the right strength and effects.
            if (shine.Drop != null && Chosen(shine.Drop, wanted) && LootRarity.TierOf(shine.Drop.m_itemData) == shine.Tier) continue;
            Strip(shine);
            Lit.RemoveAt(i);
        }

        for (var i = 0; i < wanted; i++)
        {
            var drop = Near[i];
            if (Already(drop)) continue;
            Light(drop);
        }

        for (var i = 0; i < wanted; i++)
        {
            var shine = Find(Near[i]);
            // Supporter drops are skipped here because they are shelled or painted in Light
            // instead of etched.
            if (shine != null && !shine.Supporter) Etch(shine, i < MoteNearest);
        }
    }

    private static Shine Find(ItemDrop drop)
    {
        for (var i = 0; i < Lit.Count; i++)
            if (Lit[i].Drop == drop) return Lit[i];
        return null;
    }

    private static void Etch(Shine shine, bool motes)
    {
        var drop = shine.Drop;
        var built = shine.Etched.Built;
        // Runes go on inside 20 metres and only come off past 23, so a drop at the edge does not
        // flicker on and off as the player moves.
        var reach = built ? RuneLeave : RuneReach;
        var wanted = drop != null && !LowSpec.Lighter && drop.gameObject.activeInHierarchy
                     && (drop.transform.position - _from).sqrMagnitude <= reach * reach;
        if (wanted)
        {
            var view = drop.GetComponent<ZNetView>();
            // A drop whose network view is gone or not yet valid gets no runes, and runes already
            // built come off.
            wanted = view != null && view.IsValid();
        }

        if (wanted && !built)
        {
            RarityEtch.Put(drop.gameObject, drop.m_itemData.m_shared, RarityEtch.MarkOf(drop.m_itemData), shine.Etched, motes, true);
            return;
        }

        if (!wanted && built) RarityEtch.Take(shine.Etched);
    }

    private static bool Already(ItemDrop drop)
    {
        for (var i = 0; i < Lit.Count; i++)
            if (Lit[i].Drop == drop) return true;
        return false;
    }

    private static bool Chosen(ItemDrop drop, int wanted)
    {
        for (var i = 0; i < wanted; i++)
            if (Near[i] == drop) return true;
        return false;
    }

    private static Comparison<ItemDrop> ByDistance()
    {
        if (_byDistance == null)
            _byDistance = (a, b) => (a.transform.position - _from).sqrMagnitude
                .CompareTo((b.transform.position - _from).sqrMagnitude);
        return _byDistance;
    }

    private static void Light(ItemDrop drop)
    {
        var tier = LootRarity.TierOf(drop.m_itemData);
        if (tier <= 0) return;

        var supporter = SupporterLegendaries.Is(drop.m_itemData);
        var shine = new Shine { Drop = drop, Tier = tier, Supporter = supporter };
        var tone = supporter ? LootRarity.Tint(tier) : RarityEtch.Tone(tier);
        var element = ElementOf(drop.m_itemData);
        // Only the real elements, fire and upward, tint sparks and lamps; blunt, slash and pierce
        // fall back to the tier's tone.
        var tint = element >= Fire ? ElementTints[element] : tone;

        if (supporter)
        {
            RarityShell.Wrap(drop.gameObject, tier, null, shine.Shells);
            // Painting the emission is the fallback for when no shell could be wrapped; Painted
            // records it so Strip puts the material back.
            if (shine.Shells.Count == 0)
            {
                Paint(drop.gameObject, tone * Strengths[tier]);
                shine.Painted = true;
            }
        }

        // Sparks and lamps are capped in number; since drops are lit nearest first, the nearest
        // higher tiers claim them first.
        if (tier >= SparkFrom && _sparks < MaxSparks && !LowSpec.Lighter)
        {
            shine.Spark = Sparks(drop, tint, element);
            // Sparking and Lighting record whether this shine counted against the caps, so Strip
            // decrements each counter exactly once.
            shine.Sparking = shine.Spark != null;
            if (shine.Sparking) _sparks++;
        }

        if (tier >= LampFrom && _lamps < MaxLamps && !LowSpec.Lighter)
        {
            shine.Lamp = Lamp(drop, tint, element);
            shine.Lighting = shine.Lamp != null;
            if (shine.Lighting) _lamps++;
        }

        Lit.Add(shine);
    }

    private static void Strip(Shine shine)
    {
        RarityShell.Unwrap(shine.Shells);
        RarityEtch.Take(shine.Etched);
        if (shine.Painted && shine.Drop != null) Unpaint(shine.Drop.gameObject);
        shine.Painted = false;

        if (shine.Sparking)
        {
            _sparks--;
            shine.Sparking = false;
        }

        if (shine.Lighting)
        {
            _lamps--;
            shine.Lighting = false;
        }

        if (shine.Spark != null) UnityEngine.Object.Destroy(shine.Spark);
        if (shine.Lamp != null) UnityEngine.Object.Destroy(shine.Lamp);
        shine.Spark = null;
        shine.Lamp = null;
    }

    private static void DarkenAll()
    {
        for (var i = Lit.Count - 1; i >= 0; i--) Strip(Lit[i]);
        Lit.Clear();
        // Counters are reset outright after stripping so they cannot drift from what is actually
        // lit.
        _sparks = 0;
        _lamps = 0;
        HeldLooks.ClearAll();
        RarityAura.Clear();
    }

    private static void Hands(Player player)
    {
        var vis = player.GetVisEquipment();
        if (vis == null) return;

        HeldLooks.Mine(player, vis);
        HeldLooks.Theirs(player);
        RarityAura.Worn(player, vis);
    }

    // Inside this many metres an item drop is marked, and no further.
    private const float NearestReach = 18f;
    // And what a better one is worth on the way: a better drop is looked at from further away.
    private const float ReachPerTier = 11f;
    // How many drops glow at once, nearest first.
    private const int MaxLit = 12;

    // How near a drop has to be for its runes to be put on, and how far it goes before they come off.
    private const float RuneReach = 20f;
    private const float RuneLeave = 23f;
    private const int MoteNearest = 4;
    // How many drops carry sparks, and how many give out light - nearest first.
    private const int MaxSparks = 6;
    private const int MaxLamps = 3;
    private const int SparkFrom = 3;   // the first tier that has sparks
    private const int LampFrom = 4;

    private const float Lift = .4f;
    private const float LampRange = 6f;
    private const float LampPower = 1.1f;
    private static float _lampRange = LampRange;
    private static float _lampPower = LampPower;

    // The elements asked for by name.
    private const int Fire = 3, Frost = 4, Lightning = 5, Poison = 6, Spirit = 7;

    /// <summary>
    /// A pulse kind of its own, outside the element indexes, so Beat can be given it without
    /// colliding with an element.
    /// </summary>
    internal const int Breath = 20;

    /// <summary>
    /// Indexed by tier; tier 0 gives no glow at all.
    /// </summary>
    private static readonly float[] Strengths = { 0f, .35f, .6f, .95f, 1.4f };

    /// <summary>
    /// The element an item glows in: its ward first, then its kind, then its spell, and last the damage
    /// type it deals most of. Negative where there is none.
    /// </summary>
    private static int ElementOf(ItemDrop.ItemData item)
    {
        if (item == null || item.m_shared == null) return -1;

        var ward = LootRarity.WardOf(item);
        // The first source that names a real element wins; a value below Fire means none and falls
        // through to the next.
        if (ward >= Fire) return ward;

        var kind = LootRarity.KindOf(item);
        if (kind >= Fire) return kind;

        var cast = LootRarity.SpellElementOf(item);
        if (cast >= Fire) return cast;

        var damage = item.m_shared.m_damages;
        var best = -1;
        var most = 0f;
        // Strict greater-than keeps the earlier element on a tie, and all-zero damage gives -1.
        if (damage.m_fire      > most) { most = damage.m_fire;      best = Fire; }
        if (damage.m_frost     > most) { most = damage.m_frost;     best = Frost; }
        if (damage.m_lightning > most) { most = damage.m_lightning; best = Lightning; }
        if (damage.m_poison    > most) { most = damage.m_poison;    best = Poison; }
        // Spirit is last, so its amount does not need to be kept.
        if (damage.m_spirit    > most) {                            best = Spirit; }
        return best;
    }

    // ----------------------------------- the change of rune on a cast -

    /// <summary>
    /// Bursts the run of particles in the item's element where a cast just happened, then lets it go.
    /// </summary>
    internal static void Flourish(Vector3 at, ItemDrop.ItemData item)
    {
        if (item == null || LowSpec.Lighter || ZNetScene.instance == null) return;

        var element = ElementOf(item);
        if (element < Fire) return;

        Look();

        // An element without particles of its own flares with the common runes instead.
        var runes = Element(element) ?? _runes;
        if (runes == null) return;

        try
        {
            var flare = UnityEngine.Object.Instantiate(runes, at + (Vector3.up * Lift), Quaternion.identity);
            flare.name = "MP_MarkFlourish";
            // Bigger than where a drop lies.
            flare.transform.localScale = Vector3.one * 1.3f;

            foreach (var particle in flare.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = particle.main;
                main.startColor = ElementTints[element];
            }

            flare.SetActive(true);

            // The flare is a free copy, so it is destroyed after four seconds rather than tracked.
            UnityEngine.Object.Destroy(flare, 4f);
        }
        catch (Exception e) { Complain(e); }
    }

    /// <summary>
    /// The game's prefabs an element's particles are taken from, tried in order. The first three
    /// elements have none.
    /// </summary>
    private static readonly string[][] ElementSources =
    {
        new string[0],
        new string[0],
        new string[0],
        new[] { "fire_pit", "piece_groundtorch", "bonfire", "piece_walltorch" },
        new[] { "Drake", "StoneGolem", "piece_dvergr_lantern" },
        new[] { "BossStone_Eikthyr", "guard_stone", "Eikthyr" },
        new[] { "Blob", "BlobElite", "Leech" },
        new[] { "Wraith", "Ghost", "BossStone_Bonemass" },
    };

    /// <summary>
    /// A name for each element, as they are listed in the log.
    /// </summary>
    private static readonly string[] ElementNames = { "blunt", "slash", "pierce", "fire", "frost",
        "lightning", "poison", "spirit" };

    /// <summary>The element's colour.</summary>
    private static readonly Color[] ElementTints =
    {
        new Color(1f, 1f, 1f), new Color(1f, 1f, 1f), new Color(1f, 1f, 1f),
        new Color(1f, .45f, .12f), new Color(.55f, .85f, 1f), new Color(.72f, .82f, 1f),
        new Color(.45f, .95f, .3f), new Color(.95f, .92f, .65f),
    };

    /// <summary>
    /// The particles an element's runes are drawn with, looked up once and kept, and null where the game
    /// has nothing suitable.
    /// </summary>
    private static readonly GameObject[] ElementRunes = new GameObject[8];
    private static readonly bool[] ElementLooked = new bool[8];
    internal static GameObject Element(int ward)
    {
        if (ward < Fire || ward >= ElementSources.Length || ZNetScene.instance == null) return null;
        if (ElementLooked[ward]) return ElementRunes[ward];
        // Marked before the search, so a failure or an empty result is not retried every call and
        // a null stays cached.
        ElementLooked[ward] = true;

        try
        {
            foreach (var name in ElementSources[ward])
            {
                var source = Prefab(name);
                if (source == null) continue;

                foreach (var particle in source.GetComponentsInChildren<ParticleSystem>(true))
                {
                    // Only a looping particle below the root is taken; the root itself would bring
                    // the whole prefab along.
                    if (particle != null && particle.main.loop
                        && particle.gameObject != source
                        && Shown(particle.transform, source.transform)
                        && Bare(particle.gameObject))
                    {
                        ElementRunes[ward] = particle.gameObject;
                        Plugin.Log.LogInfo($"A {ElementNames[ward]} mark takes its particles from the game's own {name} ({particle.gameObject.name}).");
                        return ElementRunes[ward];
                    }
                }
            }

            Plugin.Log.LogInfo($"No vanilla particle was found for a {ElementNames[ward]} mark, so it uses the runes in its own colour instead.");
        }
        catch (Exception e) { Complain(e); }

        return null;
    }

    /// <summary>
    /// Hangs a small point light over a drop, which pulses in the way of its element where it has one.
    /// </summary>
    private static GameObject Lamp(ItemDrop drop, Color tint, int ward)
    {
        Look();

        try
        {
            var lamp = new GameObject("MP_RarityLight");
            lamp.transform.SetParent(drop.transform, false);
            lamp.transform.localPosition = Vector3.up * Lift;

            var light = lamp.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = tint;
            light.range = _lampRange;
            light.intensity = _lampPower;
            light.shadows = LightShadows.None;

            if (ward >= Fire)
            {
                var beat = lamp.AddComponent<Beat>();
                beat.Kind = ward;
                beat.Rest = _lampPower;
            }

            return lamp;
        }
        catch (Exception e) { Complain(e); return null; }
    }

    private static void Look()
    {
        // The lookup happens once, and only after the scene exists; before that it is simply tried
        // again on the next call.
        if (_looked || ZNetScene.instance == null) return;
        _looked = true;

        try
        {
            _runes = FindRunes();
            FindLamp();

            if (_runes == null)
                Plugin.Log.LogInfo("No looping vanilla particle was found for marked gear, so a marked drop glows without sparks. Nothing else is affected.");
        }
        catch (Exception e) { Complain(e); }
    }

    private static GameObject Prefab(string name) =>
        ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;

    /// <summary>The prefabs the sparks of marked gear are taken from, tried in order.</summary>
    private static readonly string[] RuneSources =
    {
        "guard_stone", "piece_magetable", "eitrrefinery", "Runestone", "BossStone_Eikthyr", "piece_dvergr_lantern",
    };

    /// <summary>The first looping particle in a source prefab that is shown and has nothing about it
    /// that could touch anyone. It returns the particle's own object.</summary>
    private static GameObject FindRunes()
    {
        foreach (var name in RuneSources)
        {
            var source = Prefab(name);
            if (source == null) continue;

            foreach (var particle in source.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Must be switched on at the source and everywhere between it and the source.
                if (particle != null && particle.main.loop && particle.gameObject != source
                    && Shown(particle.transform, source.transform) && Bare(particle.gameObject))
                {
                    Plugin.Log.LogInfo($"Marked gear takes its sparks from the game's own {name} ({particle.gameObject.name}).");
                    return particle.gameObject;
                }
            }
        }

        return null;
    }

    /// <summary>The prefabs whose light the lamp's range and strength are taken from, tried in order.</summary>
    private static readonly string[] LampSources =
    {
        "piece_dvergr_lantern", "guard_stone", "piece_groundtorch", "fire_pit", "piece_magetable",
    };

    /// <summary>Takes the range and strength of the first point light among the lamp sources.</summary>
    private static void FindLamp()
    {
        foreach (var name in LampSources)
        {
            var source = Prefab(name);
            if (source == null) continue;

            foreach (var light in source.GetComponentsInChildren<Light>(true))
            {
                if (light != null && light.type == LightType.Point && light.range > 0f)
                {
                    // The borrowed light is clamped to 2 to 12 metres and 0.2 to 2 intensity, so
                    // an odd source cannot make the lamp vanish or flood the area.
                    _lampRange = Mathf.Clamp(light.range, 2f, 12f);
                    _lampPower = Mathf.Clamp(light.intensity, .2f, 2f);
                    Plugin.Log.LogInfo($"Marked gear takes its light from the game's own {name}.");
                    return;
                }
            }
        }
    }

    /// <summary>True when nothing between a part and its source has been switched off or projects a circle.</summary>
    private static bool Shown(Transform part, Transform root)
    {
        // Stops at the root, so the root's own active state is not checked.
        for (var at = part; at != null && at != root; at = at.parent)
            if (!at.gameObject.activeSelf || at.GetComponent<CircleProjector>() != null) return false;
        return true;
    }

    /// <summary>True when a candidate draws nothing but billboard particles and carries no collider,
    /// network view or timed destruction.</summary>
    private static bool Bare(GameObject candidate)
    {
        foreach (var renderer in candidate.GetComponentsInChildren<Renderer>(true))
        {
            var particles = renderer as ParticleSystemRenderer;
            // Any renderer that is not a billboard particle rules the candidate out, since copying
            // it would draw unrelated meshes.
            if (particles == null || particles.renderMode != ParticleSystemRenderMode.Billboard) return false;
        }

        // No collider, network view or timed destruction, so a copy cannot touch anyone, join the
        // network or remove itself.
        return candidate.GetComponentInChildren<Collider>(true) == null
               && candidate.GetComponentInChildren<ZNetView>(true) == null
               && candidate.GetComponentInChildren<TimedDestruction>(true) == null;
    }

    private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");

    /// <summary>
    /// Sets the emission colour of an object's materials, or puts it back.
    /// </summary>

    internal static void Paint(GameObject what, Color glow)
    {
        if (what == null || MaterialMan.instance == null) return;
        try { MaterialMan.instance.SetValue(what, EmissionId, glow, false); }
        catch (Exception e) { Complain(e); }
    }

    internal static void Unpaint(GameObject what)
    {
        if (what == null || MaterialMan.instance == null) return;
        try { MaterialMan.instance.ResetValue(what, EmissionId); }
        catch (Exception e) { Complain(e); }
    }
    /// <param name="ward">The item's element, where it has one: its own particles are used then, and the
    /// common runes otherwise.</param>
    private static GameObject Sparks(ItemDrop drop, Color tint, int ward)
    {
        Look();
        var runes = Element(ward) ?? _runes;
        if (runes == null) return null;

        try
        {
            // Parented to the drop so it follows it and goes away with it; Strip also destroys it
            // explicitly.
            var run = UnityEngine.Object.Instantiate(runes, drop.transform);
            run.name = "MP_RaritySparks";
            run.transform.localPosition = Vector3.up * Lift;
            run.transform.localRotation = Quaternion.identity;
            run.transform.localScale = Vector3.one * .5f;

            foreach (var particle in run.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = particle.main;
                main.startColor = new ParticleSystem.MinMaxGradient(tint);
            }

            // Switched on explicitly because the source particle may sit under an inactive parent
            // in its prefab.
            run.SetActive(true);
            return run;
        }
        catch (Exception e) { Complain(e); return null; }
    }

    private static void Complain(Exception ex)
    {
        // Only the first failure is logged, so a repeating fault does not flood the log.
        if (_warned) return;
        _warned = true;
        Plugin.Log?.LogWarning($"The glow on marked gear could not be put on, so marked gear looks plain: {ex.Message}. The marks still work and nothing else in the mod is affected.");
    }

    private sealed class Shine
    {
        internal ItemDrop Drop;
        internal int Tier;
        internal GameObject Spark;
        internal GameObject Lamp;
        internal bool Sparking;
        internal bool Lighting;
        internal bool Painted;
        internal bool Supporter;
        internal readonly List<GameObject> Shells = new List<GameObject>(2);
        internal readonly RarityEtch.Etched Etched = new RarityEtch.Etched();
    }

    /// <summary>
    /// Makes a drop's light pulse in the way of its element.
    /// </summary>
    internal sealed class Beat : MonoBehaviour
    {
        internal int Kind;
        internal float Rest;
        private Light _lamp;
        private float _seed;

        private static readonly int UpdateTiming = Timing.Part("Beat.Update, every one of them");

        private void Awake()
        {
            _lamp = GetComponent<Light>();
            // A random phase per lamp keeps neighbouring lamps from pulsing in step.
            _seed = UnityEngine.Random.Range(0f, 100f);
        }

        private void Update()
        {
            var started = Timing.Begin();
            try
            {
                if (_lamp == null) return;

                var t = Time.time + _seed;
                switch (Kind)
                {
                    case Fire:
                        // Fire flickers between 0.78 and 1.2 times its resting intensity.
                        _lamp.intensity = Rest * (.78f + Mathf.PerlinNoise(t * 7f, 0f) * .42f);
                        return;
                    case Lightning:
                        // Lightning rests dim at 0.35 and flashes to 1.9 times when the noise tops
                        // 0.74.
                        _lamp.intensity = Mathf.PerlinNoise(t * 11f, 0f) > .74f ? Rest * 1.9f : Rest * .35f;
                        return;
                    case Frost:
                        _lamp.intensity = Rest * (.9f + Mathf.Sin(t * 1.2f) * .1f);
                        return;
                    case Poison:
                        // Poison throbs between 0.75 and 1.2 times its resting intensity.
                        _lamp.intensity = Rest * (.75f + Mathf.Abs(Mathf.Sin(t * 1.8f)) * .45f);
                        return;
                    case Spirit:
                        // Spirit swells between 0.6 and 1.2 times its resting intensity.
                        _lamp.intensity = Rest * (.6f + Mathf.Abs(Mathf.Sin(t * .9f)) * .6f);
                        return;
                    case Breath:
                        _lamp.intensity = Rest * (.74f + Mathf.Sin(t * .8f) * .26f);
                        return;
                    default:
                        _lamp.intensity = Rest;
                        return;
                }
            }
            finally
            {
                // The timing is added in finally so it is still recorded when a case returns
                // early.
                Timing.Add(UpdateTiming, started);
            }
        }
    }
}
