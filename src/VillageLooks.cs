using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Dresses the villages in the look of their clan, and raises, mends and opens the walls around them.
///
/// The dressing is laid over a place once and kept by the look it was put up for. A place whose
/// look has changed is taken down and dressed again. The wall is raised in the clan's own pieces
/// with a gate on the far side, is looked at once a day, and is taken down again around a place
/// that no longer wants one.
/// </summary>
internal static class VillageLooks
{
    /// <summary>Which look a piece of dressing was put up for.</summary>
    internal const string DressKey = "MP_VillageDress";

    /// <summary>Which clan's wall, and which place in it, a piece of wall was put up for.</summary>
    internal const string WallKey = "MP_VillageWall";

    /// <summary>At which level a village is worth a wall of its own.</summary>
    internal const int WallLevel = 3;

    /// <summary>How far from the centre a village's wall stands, unless its tier says otherwise.</summary>
    internal const float WallRadius = 19f;

    /// <summary>The place in the wall the gate is marked with; the posts follow it from two.</summary>
    private const int GateIndex = 1;

    private static readonly string[] HearthWall = { "stake_wall", "wood_wall_log", "wood_wall_half" };
    private static readonly string[] AshenWall = { "stone_wall_4x2", "stone_wall_2x1", "stake_wall" };
    internal static Synced<bool> Walls;
    private static readonly string[] GatePiece = { "wood_gate", "wood_door" };

    /// <summary>The dressing of a hearth village.</summary>
    private static readonly string[] HearthFire = { "piece_brazierfloor01", "piece_groundtorch_wood" };
    private static readonly string[] AshenFire = { "piece_brazierfloor02", "piece_groundtorch_green", "piece_brazierfloor01" };
    internal static readonly string[] Banners =
    {
        "piece_banner01", "piece_banner02", "piece_banner03", "piece_banner04", "piece_banner05",
        "piece_banner06", "piece_banner07", "piece_banner08", "piece_banner09", "piece_banner10",
        "piece_banner11"
    };
    private static readonly string[] AshenBanner = { "goblin_banner", "piece_banner01" };
    private static readonly string[] AshenTotem = { "goblin_totempole", "goblin_pole" };
    private static readonly string[] AshenPost = { "blackmarble_post01", "stone_pillar" };
    private static readonly string[] Pillar = { "stone_pillar" };

    /// <summary>The dressing of the other three.</summary>
    private static readonly string[] WolfBanner = { "piece_banner01", "piece_banner07" };
    private static readonly string[] WolfFire = { "fire_pit", "piece_groundtorch_wood" };
    private static readonly string[] WolfPelt = { "rug_wolf", "rug_fur" };
    private static readonly string[] WolfBone = { "goblin_totempole", "goblin_pole" };
    private static readonly string[] WolfWall = { "stake_wall", "wood_wall_log" };
    private static readonly string[] SeaBanner = { "piece_banner06", "piece_banner02" };
    private static readonly string[] SeaFire = { "piece_brazierfloor01", "piece_groundtorch_wood" };
    private static readonly string[] SeaPost = { "wood_pole_log", "wood_pole" };
    private static readonly string[] SeaWall = { "wood_wall_log", "stake_wall" };
    private static readonly string[] TrollBanner = { "piece_banner05", "goblin_banner" };
    private static readonly string[] TrollFire = { "bonfire", "fire_pit" };
    private static readonly string[] TrollStone = { "stone_pillar" };
    private static readonly string[] TrollHide = { "rug_fur", "rug_deer" };
    private static readonly string[] TrollWall = { "stone_wall_4x2", "stake_wall" };

    /// <summary>The standing stones of an ashen village's centrepiece.</summary>
    private static readonly string[] AshenPillar = { "blackmarble_column_3", "stone_pillar" };

    /// <summary>The different things a village can be built round, taken by the village.</summary>
    internal static readonly string[] Centrepieces = { "well", "stones", "shrine", "statue" };
    private static readonly string[] Curb = { "stone_wall_1x1", "stone_wall_2x1" };
    private static readonly string[] Floor = { "stone_floor_2x2", "wood_floor" };
    private static readonly string[] Torch = { "piece_groundtorch_wood" };
    private static readonly HashSet<string> Missing = new(StringComparer.Ordinal);

    /// <summary>
    /// How wide each piece of wall is along itself, measured once from the snap points of the
    /// pieces themselves and remembered.
    /// </summary>
    private static readonly Dictionary<string, float> Widths = new(StringComparer.Ordinal);

    /// <summary>Whether a village in her watch is being dressed, as far as anything is asked about it.</summary>
    internal static bool DressOn => Village.On && (VillageLife.GrowthOn || Oaths.On || SettlementSiege.AssaultsOn || VillageTiers.On || Realms.On);

    /// <summary>Whether a village of her watch is raising its own wall.</summary>
    internal static bool WallsOn => Walls is { Value: true } && Village.On && (VillageLife.GrowthOn || SettlementSiege.AssaultsOn);

    /// <summary>
    /// Clears what is remembered about the pieces, when the world is put down.
    ///
    /// The measurements are built from the loaded prefabs, which is why the building of them is
    /// left to the first wall.
    /// </summary>
    internal static void Reset() => Widths.Clear();

    /// <summary>The kind of look the village rolled, fixed by the place itself.</summary>
    internal static uint SeedOf(VillageLife.Place place) =>
        VillageLore.Seed(Mathf.RoundToInt(place.Centre.x), Mathf.RoundToInt(place.Centre.z));

    /// <summary>Which look a place is wearing: the clan, the kind of look and the type.</summary>
    internal static int Signature(VillageLife.Place place) =>
        VillageLife.ClanOf(place) * 1000 + (int)(SeedOf(place) % 997u) + (VillageTiers.On ? 100000 : 0) + Realms.Mark(place);

    /// <summary>Whether a place is one she is raising the wall around.</summary>
    internal static bool WallsWanted(VillageLife.Place place)
    {
        if (!WallsOn || place == null || VillageTiers.OwnWalls(place))
        {
            // A clan of two is walled at any level, and so is a capital; any other village is
            // walled from level three.
            return false; // a village whose tier raises its own wall is left to it
        }

        return VillageLife.ClanOf(place) == 2 // an ashen place is a hold at once
               || FactionWar.IsCapital(place) // a capital is walled whatever it has grown to
               || VillageLife.LevelOf(place) >= WallLevel;
    }

    /// <summary>Whether the place has to be looked at again, because it has been redressed or not at all.</summary>
    internal static bool Stale(VillageLife.Place place)
    {
        if (place == null)
        {
            return false;
        }

        // With the dressing off, a place is stale until its signature is back to nought; with it
        // on, until it matches the signature. Either way it is stale until its wall has been
        // looked at today.
        return (DressOn ? place.DressSig != Signature(place) : place.DressSig != 0)
               || place.WallDay != VillageLife.Today();
    }

    /// <summary>Which banner the place hangs at one of its two, so that the two of them are not the same one.</summary>
    internal static string BannerFor(VillageLife.Place place, int which)
    {
        if (Realms.BannerOf(place, which, out string banner))
        {
            return banner;
        }

        // The seed is what decides them, never the order: one of them is whichever of the
        // faction's it would have been on its own, and the other is a different one of those
        // whenever it can be, so that two of a faction are not two of the same cloth.
        uint seed = SeedOf(place);
        int a = VillageLore.Pick(seed, 41, Banners.Length);
        // b is a to which one to Length-1 steps are added, so b never equals a while there are at
        // least two banners. With eleven banners, a = 4 and a pick of 9 give b = (4 + 1 + 9) % 11
        // = 3.
        int b = (a + 1 + VillageLore.Pick(seed, 42, Banners.Length - 1)) % Banners.Length;
        return Banners[which % 2 == 0 ? a : b];
    }

    /// <summary>
    /// The banner the place actually hangs, given the one a piece asks for: its clan's banner, or
    /// for a hearth village one of its own two.
    /// </summary>
    internal static string Swap(VillageLife.Place place, string prefab, int index)
    {
        // Only banner pieces are swapped, and only while the dressing is on.
        if (place == null || !DressOn || !prefab.StartsWith("piece_banner", StringComparison.Ordinal))
        {
            return prefab;
        }

        return VillageLife.ClanOf(place) switch
        {
            2 => First(AshenBanner) ?? prefab,
            3 => First(WolfBanner) ?? prefab,
            4 => First(SeaBanner) ?? prefab,
            5 => First(TrollBanner) ?? prefab,
            _ => BannerFor(place, index)
        };
    }

    /// <summary>The first of a list of prefabs that actually exist, or nothing.</summary>
    private static string First(string[] prefabs)
    {
        // Before the scene is loaded nothing counts as found, and nothing is warned of.
        if (ZNetScene.instance == null)
        {
            return null;
        }

        foreach (string prefab in prefabs)
        {
            if (ZNetScene.instance.GetPrefab(prefab) != null)
            {
                return prefab;
            }
        }

        string wanted = string.Join("/", prefabs);
        // Each missing list is warned of once, however many villages ask for it.
        if (Missing.Add(wanted))
        {
            Plugin.Log.LogWarning("The village looks have none of " + wanted + ", so that part is left out.");
        }

        return null;
    }

    private struct Prop
    {
        public string[] Prefabs;
        public float X, Z, Yaw;
        public Prop(float x, float z, float yaw, params string[] prefabs)
        {
            Prefabs = prefabs;
            X = x;
            Z = z;
            Yaw = yaw;
        }
    }

    // ----- dressing -----------------------------------------------------------------

    internal static void Apply(VillageLife.Place place, UnityEngine.Vector3 origin, float yaw,
        List<ZDO> dressed, List<ZDO> walled)
    {
        if (place == null)
        {
            return;
        }

        // An error with one place is logged and the place is left for next time, rather than
        // stopping the pass over the other villages.
        try
        {
            Dress(place, origin, yaw, dressed);
            Wall(place, origin, yaw, walled);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("The village at " + Mathf.RoundToInt(place.Centre.x) + ", "
                + Mathf.RoundToInt(place.Centre.z) + " could not be dressed or walled this time: " + e.Message);
        }
    }

    private static void Remove(List<ZDO> zdos)
    {
        if (ZDOMan.instance == null)
        {
            return;
        }

        foreach (ZDO zdo in zdos)
        {
            if (zdo != null && zdo.IsValid())
            {
                // A ZDO is claimed before it is destroyed, so that the destruction is done as its
                // owner.
                zdo.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(zdo);
            }
        }
    }

    private static void Dress(VillageLife.Place place, UnityEngine.Vector3 origin, float yaw,
        List<ZDO> dressed)
    {
        int wanted = DressOn ? Signature(place) : 0;

        // A place whose pieces are all of the look it wants is left as it is, and one whose look
        // has changed is taken down first.
        bool wellDressed = dressed.Count > 0;
        foreach (ZDO zdo in dressed)
        {
            // A single piece of another look is enough to take the whole dressing down and put it
            // up again.
            if (zdo.GetInt(DressKey, 0) != wanted)
            {
                wellDressed = false;
                break;
            }
        }

        // With the dressing off, whatever is up comes down, and the nought signature marks the
        // place as settled.
        if (wanted == 0)
        {
            if (dressed.Count > 0)
            {
                Remove(dressed);
            }

            place.DressSig = 0;
            return;
        }

        if (wellDressed)
        {
            place.DressSig = wanted;
            return;
        }

        // The old dressing comes down before the new one is put up, so that the two looks never
        // stand together.
        Remove(dressed);

        int clan = VillageLife.ClanOf(place);
        bool ashen = clan == 2;
        uint seed = SeedOf(place);
        var props = new List<Prop>();
        if (FactionBook.IsNew(clan))
        {
            NewLook(props, clan);
        }
        else if (ashen)
        {
            props.Add(new Prop(-3.4f, -10.5f, 0f, AshenBanner));
            props.Add(new Prop(3.4f, -10.5f, 0f, AshenBanner));   // just in front of the gap, on either hand
            props.Add(new Prop(-7.5f, -9f, 0f, AshenFire));
            props.Add(new Prop(7.5f, -9f, 0f, AshenFire));
            props.Add(new Prop(0f, 13f, 180f, AshenTotem));
            props.Add(new Prop(-5f, 11.5f, 0f, AshenPost));
            props.Add(new Prop(5f, 11.5f, 0f, AshenPost));
        }
        else
        {
            props.Add(new Prop(-3.4f, -10.5f, 0f, BannerFor(place, 0))); // a different banner on each side, or not much of a sign
            props.Add(new Prop(3.4f, -10.5f, 0f, BannerFor(place, 1)));
            props.Add(new Prop(-7.5f, -9f, 0f, HearthFire));
            props.Add(new Prop(7.5f, -9f, 0f, HearthFire));

            // Torches to the angles of the square the village was laid out around, so that the
            // place reads as laid out rather than as a heap, with how many of them and which
            // picked by the seed.
            var corners = new Vector2[]
            {
                new(0f, 13f), new(-13f, 6f), new(13f, 4f),
                new(-5f, 12f)
            };
            // Two to four torches, started at a corner the seed picks and going round the four, so
            // no corner is lit twice.
            int lit = 2 + VillageLore.Pick(seed, 43, 3);
            int first = VillageLore.Pick(seed, 44, corners.Length);
            for (int i = 0; i < lit && i < corners.Length; i++)
            {
                Vector2 spot = corners[(first + i) % corners.Length];
                props.Add(new Prop(spot.x, spot.y, 0f, Torch));
            }
        }

        // And what the place is built around, which is the difference between a place that is a
        // precinct around something and one that is only a heap of what it is made of.
        int heart = VillageLore.Pick(seed, 45, Centrepieces.Length);
        // The centrepiece stands twelve and a half metres to one side, chosen by the seed, and
        // twelve towards the front.
        float away = VillageLore.Pick(seed, 46, 2) == 0 ? -12.5f : 12.5f;
        Centrepiece(props, heart, away, -12f, ashen);
        Quaternion turn = Quaternion.Euler(0f, yaw, 0f);

        int placed = 0;
        foreach (Prop prop in props)
        {
            string prefab = First(prop.Prefabs);
            if (prefab == null)
            {
                continue;
            }

            // Each piece is turned with the village and set on the ground, and it is marked with
            // the signature that decides later whether it is kept.
            if (VillageLife.Place3(prefab, VillageLife.OnGround(origin + turn * new Vector3(prop.X, 0f, prop.Z)),
                    Quaternion.Euler(0f, yaw + prop.Yaw, 0f), zdo => zdo.Set(DressKey, wanted)))
            {
                placed++;
            }
        }

        // The tier's dressing is counted in with the rest and bears the same signature.
        placed += VillageTiers.Dress(place, origin, yaw, wanted);

        place.DressSig = wanted;
        Plugin.Log.LogInfo("Dressed the village at " + Mathf.RoundToInt(place.Centre.x)
            + ", " + Mathf.RoundToInt(place.Centre.z) + " in the look of the "
            + FactionBook.Key(clan) + " with a " + Centrepieces[heart] + " at its heart: "
            + placed + " piece(s).");
    }

    /// <summary>A new faction's look, which has to be much more than a different kind of the other.</summary>
    private static void NewLook(List<Prop> props, int clan)
    {
        switch (clan)
        {
            case 3: // the wolf clan: banners, fires, bones and pelts
                props.Add(new Prop(-3.4f, -10.5f, 0f, WolfBanner));
                props.Add(new Prop(3.4f, -10.5f, 0f, WolfBanner));
                props.Add(new Prop(-7.5f, -9f, 0f, WolfFire));
                props.Add(new Prop(7.5f, -9f, 0f, WolfFire));
                props.Add(new Prop(0f, 13f, 180f, WolfBone));
                props.Add(new Prop(-13f, 6f, 0f, WolfBone));
                props.Add(new Prop(-5f, 11.5f, 20f, WolfPelt));
                props.Add(new Prop(5f, 11.5f, -20f, WolfPelt));
                props.Add(new Prop(13f, 4f, 90f, WolfPelt));
                break;
            case 4: // the sea clan, with a row of posts
                props.Add(new Prop(-3.4f, -10.5f, 0f, SeaBanner));
                props.Add(new Prop(3.4f, -10.5f, 0f, SeaBanner));
                props.Add(new Prop(-7.5f, -9f, 0f, SeaFire));
                props.Add(new Prop(7.5f, -9f, 0f, SeaFire));
                props.Add(new Prop(-5f, 12f, 0f, SeaPost));
                props.Add(new Prop(-3f, 12.5f, 0f, SeaPost));
                props.Add(new Prop(5f, 12f, 0f, SeaPost));
                props.Add(new Prop(13f, 4f, 0f, SeaFire));
                break;
            default: // the trolls, whose place is stone and hides and a great fire
                props.Add(new Prop(-3.4f, -10.5f, 0f, TrollBanner));
                props.Add(new Prop(3.4f, -10.5f, 0f, TrollBanner));
                props.Add(new Prop(-7.5f, -9f, 0f, TrollFire));
                props.Add(new Prop(0f, 13f, 0f, TrollStone));
                props.Add(new Prop(-13f, 6f, 30f, TrollStone));
                props.Add(new Prop(13f, 4f, -30f, TrollStone));
                props.Add(new Prop(-5f, 11.5f, 0f, TrollHide));
                props.Add(new Prop(5f, 11.5f, 0f, TrollHide));
                break;
        }
    }

    /// <summary>The wall a village of a given clan is raised in.</summary>
    private static string[] WallOf(int clan)
    {
        switch (clan)
        {
            case 2: return AshenWall;
            case 3: return WolfWall;
            case 4: return SeaWall;
            case 5: return TrollWall;
            default: return HearthWall;
        }
    }

    /// <summary>The centrepiece of a village, which is what the place is gathered about.</summary>
    private static void Centrepiece(List<Prop> props, int kind, float x, float z, bool ashen)
    {
        switch (kind)
        {
            case 0: // a well curb, with a light beside it
                props.Add(new Prop(x, z + 0.75f, 0f, Curb));
                props.Add(new Prop(x, z - 0.75f, 0f, Curb));
                props.Add(new Prop(x + 0.75f, z, 90f, Curb));
                props.Add(new Prop(x - 0.75f, z, 90f, Curb));
                props.Add(new Prop(x + 1.8f, z + 1.8f, 0f, ashen ? AshenFire : Torch));
                break;
            case 1: // a ring of stones, five of them
                for (int i = 0; i < 5; i++)
                {
                    float a = i * 72f * Mathf.Deg2Rad;
                    props.Add(new Prop(x + Mathf.Sin(a) * 2.6f, z + Mathf.Cos(a) * 2.6f, i * 72f,
                        ashen ? AshenPillar : Pillar));
                }

                break;
            case 2: // a hearth-fire in a little paved stead
                props.Add(new Prop(x, z, 0f, Floor));
                props.Add(new Prop(x - 1.2f, z + 0.6f, 0f, ashen ? AshenFire : HearthFire));
                props.Add(new Prop(x + 1.2f, z + 0.6f, 0f, ashen ? AshenFire : HearthFire));
                props.Add(new Prop(x, z + 1.4f, 180f, ashen ? AshenTotem : Pillar));
                break;
            default: // a single standing stone with a light to each side of it
                props.Add(new Prop(x, z, 0f, ashen ? AshenPillar : Pillar));
                props.Add(new Prop(x - 1.6f, z, 0f, ashen ? AshenFire : Torch));
                props.Add(new Prop(x + 1.6f, z, 0f, ashen ? AshenFire : Torch));
                break;
        }
    }

    /// <summary>
    /// How wide a piece of wall is along its own length, as far as its snap points say.
    ///
    /// The width is the widest span between two snap points at the lowest height, and anything
    /// that reads as less than half a metre across keeps a width of two, so that the circle
    /// comes out whole. The snap points are handed back whether the width was remembered or not.
    /// </summary>
    private static float Width(string prefab, out List<Vector3> marks)
    {
        var template = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
        marks = Village.Snaps(template);
        // The snap points are fetched before the remembered width is looked up, because the caller
        // needs them to place each piece.
        if (Widths.TryGetValue(prefab, out float remembered))
        {
            return remembered;
        }

        float ground = float.MaxValue;
        foreach (Vector3 mark in marks)
        {
            ground = Mathf.Min(ground, mark.y);
        }


        float across = 0f;
        for (int i = 0; i < marks.Count; i++)
        {
            for (int j = i + 1; j < marks.Count; j++)
            {
                // Only marks within five centimetres of the lowest one count, so the width is read
                // along the foot of the piece and not up its side.
                if (Mathf.Abs(marks[i].y - ground) > 0.05f || Mathf.Abs(marks[j].y - ground) > 0.05f)
                {
                    continue;
                }

                across = Mathf.Max(across, new Vector2(marks[j].x - marks[i].x, marks[j].z - marks[i].z).magnitude);
            }
        }

        // A piece whose ground marks fall together is taken as two across.
        if (across < 0.5f)
        {
            across = 2f;
        }

        Widths[prefab] = across;
        return across;
    }

    /// <summary>How many pieces it takes to go round at the wall's own radius.</summary>
    internal static int Segments(float width) => Segments(width, WallRadius);

    /// <summary>The same count, about the radius the wall actually stands at, once it has grown.</summary>
    internal static int Segments(float width, float radius) =>
        Mathf.Max(8, Mathf.CeilToInt(2f * Mathf.PI * radius / Mathf.Max(0.5f, width)));

    /// <summary>
    /// Whether a position about the settlement's centre is the walk through the wall, by the same
    /// count and the same radius the wall is put up by, so that the gate can never stand on a post
    /// and the posts can never be put where the gap belongs.
    /// </summary>
    internal static bool InGate(int index, int count, float wallWidth, float gateWidth) =>
        InGate(index, count, wallWidth, gateWidth, WallRadius);

    /// <summary>The same gap, about a radius other than the one standing at the gate.</summary>
    internal static bool InGate(int index, int count, float wallWidth, float gateWidth, float radius)
    {
        float step = 360f / count;
        float at = index * step;
        // The gap takes half the gate and half a wall piece either side of due south-facing 180
        // degrees, less a quarter metre so neighbouring pieces may just touch it, turned from
        // metres of arc into degrees (57.2957795 per radian). A 2 m gate and 2 m wall at radius 19
        // give (1 + 1 - 0.25) / 19 * 57.3, about 5.3 degrees each way.
        float reach = Mathf.Max(0.05f, gateWidth * 0.5f + wallWidth * 0.5f - 0.25f) / radius * 57.2957795f;
        return Mathf.Abs(Mathf.DeltaAngle(at, 180f)) < reach;
    }

    // ----- walls ---------------------------------------------------------------------

    /// <summary>
    /// Raises the clan's wall around a place that wants one, with its gate on the far side, and
    /// takes it down around one that does not.
    ///
    /// Pieces of another clan's wall are taken down, only the missing pieces of the right one are
    /// put up, and what still stands of it is mended. A wall that stands is looked at once a day.
    /// Nothing is done while the place is under assault.
    /// </summary>
    private static void Wall(VillageLife.Place place, UnityEngine.Vector3 origin, float yaw, List<ZDO> walled)
    {
        int today = VillageLife.Today();
        // Nothing is built, taken down or marked while the place is under assault, so it is looked
        // at again as soon as the fighting ends.
        if (SettlementSiege.Busy(place))
        {
            return;
        }

        bool wanted = WallsWanted(place);
        int clan = VillageLife.ClanOf(place);
        if (!wanted)
        {
            if (walled.Count > 0)
            {
                Remove(walled);
                Plugin.Log.LogInfo("Took the wall down around the village at " + Mathf.RoundToInt(place.Centre.x)
                    + ", " + Mathf.RoundToInt(place.Centre.z) + ".");
            }

            // A place with no wall to raise is marked as looked at, so that it is not stale every
            // pass.
            place.WallDay = today;
            return;
        }

        var foreign = new List<ZDO>();
        var standing = new HashSet<int>();
        foreach (ZDO zdo in walled)
        {
            int role = zdo.GetInt(WallKey, 0);
            // A wall mark is clan times ten thousand plus the place in the wall, so a piece whose
            // clan part differs is another clan's wall and comes down.
            if (role / 10000 != clan)
            {
                foreign.Add(zdo);
            }
            else
            {
                // Only the place in the wall is kept, to skip the pieces that still stand when the
                // missing ones are put up.
                standing.Add(role % 10000);
            }
        }

        if (foreign.Count > 0)
        {
            Remove(foreign);
        }

        bool fresh = standing.Count == 0;
        // A wall with nothing of the clan's standing is raised at once. One that stands is looked
        // at no more than once a day.
        if (!fresh && place.WallDay == today)
        {
            return;
        }

        string wallPrefab = First(WallOf(clan));
        string gatePrefab = First(GatePiece);
        // With no wall piece loaded the day is still marked, so the place is not tried again until
        // tomorrow.
        if (wallPrefab == null)
        {
            place.WallDay = today;
            return;
        }

        float wallWidth = Width(wallPrefab, out List<Vector3> wallMarks);
        List<Vector3> gateMarks = null;
        // Without a gate piece the gap is still left, as wide as one wall piece.
        float gateWidth = gatePrefab != null ? Width(gatePrefab, out gateMarks) : wallWidth;
        float radius = VillageTiers.WallRadius(place);
        int count = Segments(wallWidth, radius);
        Quaternion turn = Quaternion.Euler(0f, yaw, 0f);

        int put = 0;
        for (int i = 0; i < count; i++)
        {
            // Wall pieces are marked from two upward, i + 2, so that they can never share the
            // gate's mark of one or the nought an unmarked piece reads as.
            if (InGate(i, count, wallWidth, gateWidth, radius) || standing.Contains(i + 2))
            {
                continue;
            }

            float angle = i * 360f / count;
            if (Piece(wallPrefab, wallMarks, origin, turn, yaw, angle, clan * 10000 + i + 2, radius))
            {
                put++;
            }
        }

        if (gatePrefab != null && !standing.Contains(GateIndex)
                               && Piece(gatePrefab, gateMarks, origin, turn, yaw, 180f, clan * 10000 + GateIndex, radius))
        {
            put++;
        }

        // Pieces taken down as foreign are passed along so that they are not mended.
        int mended = Mend(walled, foreign);
        place.WallDay = today;
        if (put > 0 || mended > 0)
        {
            Plugin.Log.LogInfo((fresh ? "Raised" : "Rebuilt") + " the " + FactionBook.Key(clan) + " " + wallPrefab
                + " wall around the village at " + Mathf.RoundToInt(place.Centre.x) + ", "
                + Mathf.RoundToInt(place.Centre.z) + ": " + put + " piece(s) put up, " + mended + " mended.");
        }
    }

    /// <summary>
    /// Puts up one piece of wall at an angle about the centre, turned to face along the circle and
    /// shifted so that its snap edge sits on the circle. The gate is put up open.
    /// </summary>
    private static bool Piece(string prefab, List<Vector3> marks, Vector3 origin, Quaternion turn, float yaw,
        float angle, int mark, float radius)
    {
        Vector3 offset = Quaternion.Euler(0f, angle, 0f) * new Vector3(0f, 0f, radius);
        Vector3 spot = VillageLife.OnGround(origin + turn * offset);
        // The piece is turned so that the line its snap points lie along runs around the circle.
        Quaternion facing = Quaternion.Euler(0f, yaw + angle - Village.Bearing(marks), 0f);
        Vector3 edge = marks != null && marks.Count > 0 ? Village.Edge(marks, true) : Vector3.zero;
        // The piece is shifted back by its snap edge so that its end, and not its pivot, sits on
        // the circle.
        return VillageLife.Place3(prefab, spot - facing * edge, facing, zdo =>
        {
            zdo.Set(WallKey, mark);
            // The gate is put up open, state one.
            if (mark % 10000 == GateIndex)
            {
                zdo.Set(ZDOVars.s_state, 1, false);
            }
        });
    }

    /// <summary>Heals every standing piece of wall that has been hurt by half its health, up to whole.</summary>
    private static int Mend(List<ZDO> walled, List<ZDO> gone)
    {
        if (ZNetScene.instance == null)
        {
            return 0;
        }

        int mended = 0;
        foreach (ZDO zdo in walled)
        {
            if (zdo == null || !zdo.IsValid() || gone.Contains(zdo))
            {
                continue;
            }

            GameObject template = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            WearNTear wear = template != null ? template.GetComponent<WearNTear>() : null;
            if (wear == null)
            {
                continue;
            }

            float health = zdo.GetFloat(ZDOVars.s_health, wear.m_health);
            // Within half a point of full counts as whole, so that rounding does not mend it every
            // day.
            if (health >= wear.m_health - 0.5f)
            {
                continue;
            }

            zdo.SetOwner(ZDOMan.GetSessionID());
            // Half the piece's full health is added per mend, capped at full. A piece at 100 of
            // 400 comes back to 300.
            zdo.Set(ZDOVars.s_health, Mathf.Min(wear.m_health, health + wear.m_health * 0.5f));
            mended++;
        }

        return mended;
    }

    /// <summary>Opens or shuts the gate of a place, its tier's as well as her own.</summary>
    internal static void Gate(VillageLife.Place place, bool open)
    {
        if (place == null || ZDOMan.instance == null)
        {
            return;
        }

        // Every place is brought up to date first, so that the gate is found where it now stands.
        VillageLife.PlaceAll();
        VillageTiers.Gate(place, open);
        if (!WallsOn)
        {
            return;
        }

        float radius = VillageTiers.WallRadius(place);
        var found = new List<ZDO>();
        // The search covers the zone of the centre and the ring of zones about it.
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(place.Centre), new SimulationDistance(1, 0, false), found, null);
        foreach (ZDO zdo in found)
        {
            // Only gate marks of this place are taken: a positive mark ending in one, within four
            // metres beyond the wall's radius.
            if (zdo == null || zdo.GetInt(WallKey, 0) % 10000 != GateIndex || zdo.GetInt(WallKey, 0) <= 0
                || Utils.DistanceXZ(zdo.GetPosition(), place.Centre) >= radius + 4f)
            {
                continue;
            }

            zdo.SetOwner(ZDOMan.GetSessionID());
            // The gate is claimed first, so that the change of state is made as its owner.
            zdo.Set(ZDOVars.s_state, open ? 1 : 0, false);
            Plugin.Log.LogInfo("The gate of the village at " + Mathf.RoundToInt(place.Centre.x) + ", "
                + Mathf.RoundToInt(place.Centre.z) + " is " + (open ? "open again." : "shut for the assault."));
        }
    }
}
