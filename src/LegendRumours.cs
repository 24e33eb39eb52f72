using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using Splatform;
using Jotunn.Utils;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// A raven knows where each supporter legendary sleeps, and tells the character once, as they travel, in Hugin's own
/// voice: the land and quarter to search, how far off it lies, and the place to look. The character goes and takes it;
/// the world is unchanged.
///
/// The spot is drawn from the places each legendary can drop at, the same way every time for this world.
/// </summary>
[HarmonyPatch]
internal static class LegendRumours
{
	internal static Synced<bool> Enabled;

	/// <summary>Whether the raven draws the search on the map.</summary>
	internal static Synced<bool> OnMap;


	/// <summary>How far round the spot the search reaches.</summary>
	internal const float SearchReach = 700f;

	/// <summary>How much likelier a legendary is to drop inside its own search circle.</summary>
	private const float Favour = 4f;

	private const float MinFromMiddle = 1200f;
	private const float MaxFromMiddle = 9200f;

	/// <summary>How far out the search may reach for the lands at the world's rim.</summary>
	private const float RimFromMiddle = 9800f;

	private const int Tries = 900;

	/// <summary>How long a character has to stand in a land before the raven speaks, so a portal does not trigger it.</summary>
	private const float Settle = 12f;

	/// <summary>How long the raven keeps quiet after telling a rumour.</summary>
	private const float Between = 90f;

	/// <summary>How often, in seconds, the raven looks.</summary>
	private const float Every = 2f;

	/// <summary>
	/// The game's own spawn lists: the lands each kind of creature spawns in, and the most stars it can spawn with.
	/// </summary>
	private static Dictionary<string, Heightmap.Biome> _spawnLands;
	private static Dictionary<string, int> _spawnStars;

	/// <summary>The hardest tier a legendary or a place can rank.</summary>
	internal const int HardestTier = 7;

	private static string _namesIn;
	/// <summary>Who last heard the raven and what they had heard, so each id is written down once.</summary>
	private static Player _heardBy;
	private static string _heardText;
	private static Heightmap.Biome _standingIn;
	private static float _standingSince;
	private static float _next;
	private static float _quiet;
	private static bool _warned;

	private static bool _allDecided;

	/// <summary>The live placements grouped by source, rebuilt at most once a frame.</summary>
	private static Dictionary<string, List<Vector3>> _index;

	/// <summary>The lands each rune stone's label prefix stands for, read once.</summary>
	private static Dictionary<string, Heightmap.Biome> _stones;

	/// <summary>
	/// Whether rumours are switched on, and the supporter loot they point at is too. Off leaves it all as it was,
	/// with nothing told.
	/// </summary>
	internal static bool On
	{
		get { return Enabled != null && Enabled.Value && SupporterLegendaries.Loot; }
	}

	/// <summary>
	/// Whether this end is the one whose work counts, offline or the server, since a client that worked its own
	/// spot out would name one the server does not use.
	/// </summary>
	private static bool Deciding
	{
		get { return ZNet.instance == null || ZNet.instance.IsServer(); }
	}

	/// <summary>
	/// Whether a search is drawn on this character's map. The raven's voice is allowed regardless, since <see cref="OnMap"/>
	/// is its own switch: with it off the tell is told with no mark put on the character's map.
	/// </summary>
	internal static bool Mapped
	{
		get { return On && OnMap != null && OnMap.Value; }
	}

	/// <summary>
	/// Starting again leaves the raven with no spots written down and nothing told, so the next world is worked out
	/// afresh instead of being given the last one's.
	/// </summary>
	[HarmonyPrefix]
	[HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
	internal static void Reset()
	{
		Homes.Clear(); Told.Clear(); Pinned.Clear(); Areas.Clear(); NameCache.Clear(); TierCache.Clear(); _namesIn = null; HeardNow.Clear(); _heardBy = null; _heardText = null;
		_standingIn = Heightmap.Biome.None; _standingSince = 0f; _next = 0f; _quiet = 0f;
		_spawnLands = null; _spawnStars = null; _allDecided = false; _index = null; _indexFrame = -1;
	}

	/// <summary>Whether the raven has worked out every placed legendary's spot, not just the ones it has needed yet.</summary>
	internal static bool AllDecided { get { return _allDecided; } }

	/// <summary>
	/// Works out every legendary's home once the world's locations exist, so the raven need not do it one by one in
	/// play. Only done where <see cref="Deciding"/> holds; what fails here is worked out in play as before.
	/// </summary>
	internal static void DecideAll()
	{
		// Only the deciding end works homes out. A client that worked them out for itself could
		// name spots the server does not use.
		if (_allDecided || !SupporterLegendaries.Loot || ZNet.instance == null || !Deciding || WorldGenerator.instance == null) return;
		ZoneSystem zones = ZoneSystem.instance;
		if (zones == null || !zones.LocationsGenerated || zones.m_locationInstances == null || zones.m_locationInstances.Count == 0) return;

		// Set before the work starts, so a throw partway through is not retried every tick; the
		// legendaries left over are worked out by Home in play.
		_allDecided = true;
		long started = Stopwatch.GetTimestamp();
		int count = 0;
		try
		{
			foreach (Legend legend in SupporterLegendaries.All)
			{
				if (legend == null || string.IsNullOrEmpty(legend.Id) || Decided(legend)) continue;
				Home(legend);
				if (Decided(legend)) count++;
			}
		}
		catch (Exception e)
		{
			Plugin.Log.LogWarning("Legendary rumours: not every legendary got its home as the world loaded, so the rest are worked out in play like before. " + e.Message);
		}
		if (count > 0) LegendCaches.HomesDecided();

		Plugin.Detail("Legendary rumours: " + count.ToString() + " legendary homes worked out as the world loaded, in " + Math.Round((Stopwatch.GetTimestamp() - started) * 1000d / Stopwatch.Frequency).ToString(CultureInfo.InvariantCulture) + " ms.");
	}

	/// <summary>Whether the legendary's home has been worked out, even if it has none in this world.</summary>
	internal static bool Decided(Legend legend)
	{
		return legend != null && !string.IsNullOrEmpty(legend.Id) && Homes.ContainsKey(legend.Id);
	}

	/// <summary>Takes a home worked out elsewhere.</summary>
	internal static void Take(string id, LegendHome home)
	{
		if (string.IsNullOrEmpty(id)) return;
		Homes[id] = home;
	}

	internal static void Forget()
	{
		Homes.Clear();
	}

	/// <summary>The legendary's home, worked out on first asking where this end decides; null if it has none or cannot be worked out yet.</summary>
	internal static LegendHome Home(Legend legend)
	{
		if (legend == null || string.IsNullOrEmpty(legend.Id)) return null;
		LegendHome known;
		if (Homes.TryGetValue(legend.Id, out known)) return known;

		WorldGenerator world = WorldGenerator.instance;
		// Online, homes wait until locations are placed, because bound sources need them.
		// Returning null without storing lets the next call try again.
		if (world == null || !Deciding
			|| ZNet.instance != null && (ZoneSystem.instance == null || ZoneSystem.instance.m_locationInstances == null || ZoneSystem.instance.m_locationInstances.Count == 0))
			return null;

		LegendHome home = Dig(world, legend);
		// Null is stored too, so a legendary with no home is decided once and never drawn again.
		Homes[legend.Id] = home;
		if (home == null)
			Plugin.Detail("Legendary rumours: " + legend.Prefab + " has no home in this world, so no rumour is told about it.");
		else
			Plugin.Log.LogInfo("Legendary rumours: " + legend.Prefab + " sleeps in " + home.Source + " within " + Mathf.RoundToInt(home.Reach).ToString() + " m of " + home.At.ToString("F0") + ", drawn from world seed " + world.GetSeed().ToString(CultureInfo.InvariantCulture) + ".");
		return home;
	}

	/// <summary>Draws the legendary's source and spot from the world's seed and its own id.</summary>
	private static LegendHome Dig(WorldGenerator land, Legend legend)
	{
		// The same world seed and id always give the same Random sequence, so every run on this
		// world draws the same source and spot, as long as the drop lists and the order of draws
		// are unchanged.
		System.Random rng = new System.Random(Mix(land.GetSeed(), legend.Id));
		LegendDrop chosen = Pick(legend, rng);
		Heightmap.Biome biome;
		if (chosen == null || !Lands.TryGetValue(chosen.Source, out biome)) return null;

		float scale = WorldShape.LayoutScale;
		float min = WorldShapeMath.Scaled(MinFromMiddle, scale);
		// Ashlands and Deep North lie at the rim, so their search reaches out to RimFromMiddle
		// instead of MaxFromMiddle.
		float max = WorldShapeMath.Scaled((biome & (Heightmap.Biome.AshLands | Heightmap.Biome.DeepNorth)) != 0 ? RimFromMiddle : MaxFromMiddle, scale);

		List<Vector3> places = RealPlaces(chosen, biome);
		if (places != null && places.Count > 0)
		{
			// Picks a real place of the source by the seeded roll, then up to 60 times tries a
			// point within 60% of the search reach of it (420 m at a reach of 700) that is dry
			// land of the biome; if none is found the place itself is kept, so the circle always
			// covers the place.
			Vector3 place = places[rng.Next(places.Count)];
			Vector3 spot = place;
			// The number of draws taken from rng here fixes every later draw, so changing the try
			// count or the order of draws moves every home in an existing world.
			for (int i = 0; i < 60; i++)
			{
				double angle = rng.NextDouble() * Math.PI * 2d;
				float off = (float)rng.NextDouble() * SearchReach * 0.6f;
				Vector3 tried = new Vector3(place.x + (float)Math.Cos(angle) * off, 0f, place.z + (float)Math.Sin(angle) * off);
				if (Ground(land, tried, biome))
				{
					spot = tried;
					break;
				}
			}
			// Homes are compared on the XZ plane only; y is cleared so a ground height never leaks
			// into distances or the shown position.
			spot.y = 0f;
			return Made(legend, chosen, spot, biome, scale);
		}
		if (places != null)
			Plugin.Log.LogInfo("Legendary rumours: " + legend.Prefab + " would sleep with " + chosen.Source + ", but this world has none of its places, so a stretch of its land is drawn instead.");

		// Fallback for sources with no bound places, or whose world has none: a random ring point
		// between the scaled min and max distance from the middle, kept only on dry land of the
		// source's biome. After Tries misses the legendary has no home.
		for (int i = 0; i < Tries; i++)
		{
			double angle = rng.NextDouble() * Math.PI * 2d;
			float reach = min + (float)rng.NextDouble() * (max - min);
			Vector3 at = new Vector3((float)Math.Cos(angle) * reach, 0f, (float)Math.Sin(angle) * reach);
			if (Ground(land, at, biome)) return Made(legend, chosen, at, biome, scale);
		}
		return null;
	}

	private static LegendHome Made(Legend legend, LegendDrop chosen, Vector3 at, Heightmap.Biome biome, float scale)
	{
		return new LegendHome
		{
			Id = legend.Id,
			Prefab = legend.Prefab,
			At = at,
			Reach = SearchReach,
			Source = chosen.Source,
			Chest = chosen.Chest,
			Land = biome,
			Quarter = QuarterOf(at),
			Band = BandOf(new Vector2(at.x, at.z).magnitude / Mathf.Max(0.01f, scale)),
			Stars = NeedStars(chosen)
		};
	}

	/// <summary>Whether the spot is dry land of the given biome.</summary>
	private static bool Ground(WorldGenerator land, Vector3 at, Heightmap.Biome biome)
	{
		if ((land.GetBiome(at) & biome) == 0) return false;
		float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
		// Needs at least 1 m of ground above the water level, so shore points that would be under
		// water are turned down. A water level of 30 is used when there is no zone system.
		return land.GetHeight(at.x, at.z) > water + 1f;
	}

	/// <summary>
	/// The world's own places of the chosen source, or null where the source is not bound to places (or is a creature
	/// that spawns freely in the land anyway).
	/// </summary>
	private static List<Vector3> RealPlaces(LegendDrop chosen, Heightmap.Biome biome)
	{
		string[] names;
		if (!Bound.TryGetValue(chosen.Source, out names)) return null;
		// A creature that spawns freely in the land is not tied to its camps or caves, so the
		// whole land is drawn instead.
		if (!chosen.Chest && (SpawnLand(chosen.Source) & biome) != 0) return null;
		ZoneSystem zones = ZoneSystem.instance;
		// An empty list, not null, tells Dig that the source is bound to places but this world has
		// none, which Dig logs before falling back.
		if (zones == null || zones.m_locationInstances == null) return new List<Vector3>();
		// The list is copied so the caller can never change the shared index.
		return new List<Vector3>(Indexed(zones)[chosen.Source]);
	}

	private static Dictionary<string, List<Vector3>> Indexed(ZoneSystem zones)
	{
		// The index is rebuilt at most once a frame, since DecideAll calls this once per legendary
		// while the location list stays the same.
		if (_index != null && _indexFrame == Time.frameCount) return _index;

		Dictionary<string, List<Vector3>> index = new Dictionary<string, List<Vector3>>(StringComparer.Ordinal);
		foreach (KeyValuePair<string, string[]> bound in Bound) index[bound.Key] = new List<Vector3>();
		foreach (ZoneSystem.LocationInstance location in zones.m_locationInstances.Values)
		{
			string name = AdminTools.LocationNameOf(location) ?? "";
			foreach (KeyValuePair<string, string[]> bound in Bound)
			{
				foreach (string prefix in bound.Value)
				{
					// A location can count toward several sources, but only once per source,
					// because of the break.
					if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
					{
						index[bound.Key].Add(location.m_position);
						break;
					}
				}
			}
		}
		foreach (List<Vector3> list in index.Values)
			list.Sort((a, b) => a.x != b.x ? a.x.CompareTo(b.x) : a.z.CompareTo(b.z));

		_index = index;
		_indexFrame = Time.frameCount;
		return index;
	}

	/// <summary>The lands a creature spawns in by the game's own lists, or none.</summary>
	internal static Heightmap.Biome SpawnLand(string source)
	{
		Spawns();
		Heightmap.Biome land;
		if (source == null || _spawnLands == null || !_spawnLands.TryGetValue(source, out land)) return Heightmap.Biome.None;
		return land;
	}

	/// <summary>The stars a creature source has to carry, no more than it can spawn with.</summary>
	internal static int NeedStars(LegendDrop drop)
	{
		if (drop == null || drop.Chest || drop.Stars <= 0) return 0;
		// At most one star is asked for, whatever the drop says.
		int wanted = Mathf.Min(drop.Stars, 1);
		Spawns();
		// With no spawn lists read yet, the written need (capped at 1) stands; once they are read,
		// a source missing from them needs none.
		if (_spawnStars == null || _spawnStars.Count == 0) return wanted;
		int most;
		if (!_spawnStars.TryGetValue(drop.Source, out most)) return 0;
		return Mathf.Min(wanted, most);
	}

	private static void Spawns()
	{
		// Cached on the first success only. A failure or missing spawner leaves it null, so it is
		// tried again on the next call.
		if (_spawnLands != null) return;
		GameObject zoneCtrl = ZoneSystem.instance != null ? ZoneSystem.instance.m_zoneCtrlPrefab : null;
		SpawnSystem spawner = zoneCtrl != null ? zoneCtrl.GetComponent<SpawnSystem>() : null;
		if (spawner == null || spawner.m_spawnLists == null) return;

		Dictionary<string, Heightmap.Biome> lands = new Dictionary<string, Heightmap.Biome>(StringComparer.Ordinal);
		Dictionary<string, int> stars = new Dictionary<string, int>(StringComparer.Ordinal);
		try
		{
			foreach (SpawnSystemList list in spawner.m_spawnLists)
			{
				if (list == null || list.m_spawners == null) continue;
				foreach (SpawnSystem.SpawnData data in list.m_spawners)
				{
					if (data == null || data.m_prefab == null || !data.m_enabled) continue;
					string name = data.m_prefab.name;
					Heightmap.Biome had;
					lands[name] = (lands.TryGetValue(name, out had) ? had : Heightmap.Biome.None) | data.m_biome;
					int most;
					// A spawner's max level of n means at most n-1 stars, so level 3 gives 2
					// stars.
					stars[name] = Mathf.Max(stars.TryGetValue(name, out most) ? most : 0, Mathf.Max(0, data.m_maxLevel - 1));
				}
			}
		}
		catch (Exception e)
		{
			Plugin.Log.LogWarning("Legendary rumours: the game's spawn lists could not be read, so star needs stay as written. " + e.Message);
			// Returns without keeping the partial maps, so the next call reads the lists again.
			return;
		}
		_spawnLands = lands;
		_spawnStars = stars;
	}

	/// <summary>Picks one of the legendary's drops by weight, of those that have a known place and are allowed for its tier.</summary>
	private static LegendDrop Pick(Legend legend, System.Random rng)
	{
		List<LegendDrop> drops = new List<LegendDrop>();
		float total = 0f;
		foreach (LegendDrop drop in legend.Drops ?? new LegendDrop[0])
		{
			// Bosses are left out because their drop is never moved, and a source with no place
			// key could not be named in the rumour.
			if (drop == null || drop.Percent <= 0f || string.IsNullOrEmpty(drop.Source) || !Places.ContainsKey(drop.Source) || Fixed(drop.Source) || !Allowed(legend, drop)) continue;
			drops.Add(drop);
			total += drop.Percent;
		}
		if (drops.Count == 0) return null;

		// Weighted roll over the kept drops: with weights 10, 30 and 60 (total 100), a roll of 35
		// passes 10, then goes to -5 on the second drop, so the second is picked.
		float roll = (float)rng.NextDouble() * total;
		foreach (LegendDrop drop in drops)
		{
			roll -= drop.Percent;
			if (roll <= 0f) return drop;
		}
		// Float rounding can leave roll a hair above zero after the last subtraction; the last
		// drop is then taken rather than none.
		return drops[drops.Count - 1];
	}

	/// <summary>Mixes the world seed with the legendary's id into a stable seed.</summary>
	private static int Mix(int seed, string id)
	{
		unchecked
		{
			// An FNV-1a style hash, seeded with the world seed in place of the usual offset basis,
			// then folded over each char of the id. It runs unchecked so the multiply wraps
			// instead of throwing; masking with int.MaxValue keeps the seed non-negative for
			// System.Random.
			uint hash = 2166136261u ^ (uint)seed;
			foreach (char c in id) hash = (hash ^ c) * 16777619u;
			// The result is in 0 to int.MaxValue, so System.Random never gets a negative seed.
			return (int)hash & int.MaxValue;
		}
	}

	private static int QuarterOf(Vector3 at)
	{
		// Atan2(x, z) measures clockwise from +z, so +z is north and +x is east: a point at (100,
		// 0, 100) gives 45 degrees, which is quarter 1, northeast.
		float angle = Mathf.Atan2(at.x, at.z) * Mathf.Rad2Deg;
		if (angle < 0f) angle += 360f;
		// The % 8 folds 360 degrees, which rounds to 8, back to north.
		return Mathf.RoundToInt(angle / 45f) % 8;
	}

	private static int BandOf(float reach)
	{
		// The bands are measured at layout scale 1: below 3500 m is inner, below 7000 m is middle,
		// beyond that is outer.
		if (reach < 3500f) return 0;
		if (reach < 7000f) return 1;
		return 2;
	}

	internal static string Where(LegendHome home)
	{
		return Loc.T("rumour_where",
			Loc.T("rumour_land_" + home.Land.ToString().ToLowerInvariant()),
			Loc.T("rumour_quarter_" + Quarters[home.Quarter]),
			Loc.T("rumour_band_" + Bands[home.Band]));
	}

	/// <summary>Where the home is, told from where the character stands.</summary>
	internal static string WhereFrom(LegendHome home, Vector3 from)
	{
		Vector3 way = home.At - from;
		way.y = 0f;
		float distance = way.magnitude;
		// Under 2 km the distance is rounded to 100 m, at least 100; further out it is rounded to
		// whole km, so 1449 m reads 1400 m and 2600 m reads 3 km.
		string far = distance < 2000f
			? Loc.T("rumour_dist_m", (Mathf.Max(1, Mathf.RoundToInt(distance / 100f)) * 100).ToString(CultureInfo.InvariantCulture))
			: Loc.T("rumour_dist_km", Mathf.RoundToInt(distance / 1000f).ToString(CultureInfo.InvariantCulture));
		string land = Loc.T("rumour_land_" + home.Land.ToString().ToLowerInvariant());
		string quarter = Loc.T("rumour_quarter_" + Quarters[home.Quarter]);
		// Standing inside the search reach, the rumour says "here" instead of giving a distance
		// and direction.
		if (distance <= home.Reach) return Loc.T("rumour_where_here", land, quarter);
		return Loc.T("rumour_where_from", land, quarter, far, Loc.T("rumour_dir_" + Quarters[QuarterOf(way)]));
	}

	internal static string Place(LegendHome home)
	{
		if (LegendCaches.On) return Loc.T("rumour_place_cache");
		string key;
		string place = Places.TryGetValue(home.Source, out key) ? Loc.T("rumour_place_" + key) : home.Source;
		if (home.Stars >= 2) return Loc.T("rumour_place_star2", place);
		if (home.Stars == 1) return Loc.T("rumour_place_star1", place);
		return place;
	}

	/// <summary>Whether the raven may tell of the legendary yet: the first tier always, the rest once the first boss is down.</summary>
	internal static bool Open(Legend legend)
	{
		if (TierOf(legend) <= 1) return true;
		return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GateKeyOf(legend));
	}

	internal static string GateKeyOf(Legend legend)
	{
		// Every tier above the first is gated on the first boss alone, not on its own tier's boss.
		return TierOf(legend) > 1 ? BossKeys[0] : "";
	}

	internal static string GateOf(Legend legend)
	{
		string boss = BossNames[0];
		return Localization.instance == null ? boss : Localization.instance.Localize(boss);
	}

	private static string Body(Legend legend, LegendHome home, Vector3 from)
	{
		string text = Rumour(legend, home, from);
		if (!Mapped) return text;
		return text + "\n\n" + Loc.T(LegendCaches.On ? "rumour_map_hint_cache" : "rumour_map_hint");
	}

	internal static string Rumour(Legend legend, LegendHome home, Vector3 from)
	{
		string key = "rumour_hugin_body_" + legend.Id;
		// A legendary's own body text is used only where English has the key, so a missing
		// translation still falls back to the generic body.
		if (!Loc.Has("English", key)) key = "rumour_hugin_body";
		string text = Loc.T(key, SupporterLegendaries.NameOf(legend), WhereFrom(home, from), Place(home));
		if (LegendCaches.On)
			text = text + "\n\n" + Loc.T("rumour_cache_hint", LegendCaches.Days.ToString(CultureInfo.InvariantCulture));
		return text;
	}

	/// <summary>
	/// Looks every <see cref="Every"/> seconds whether the character has settled in a land where a legendary sleeps,
	/// and if so has Hugin tell of it once. At most one home is worked out per look.
	/// </summary>
	internal static void Tick()
	{
		// Runs every frame until every home is decided, so homes come in as soon as locations
		// exist, even between looks.
		if (!_allDecided) DecideAll();
		if (Time.time < _next) return;
		_next = Time.time + Every;
		LegendCaches.Tick();
		if (!On) return;

		Player player = Player.m_localPlayer;
		// A client that does not decide waits until the caches say the homes are known, since it
		// cannot work out its own.
		if (player == null || Tutorial.instance == null || WorldGenerator.instance == null || !Deciding && !LegendCaches.Known) return;

		Refresh();
		Heightmap.Biome land = player.GetCurrentBiome();
		// Any change of land restarts the settle timer, so passing through a portal or along a
		// border does not make the raven speak.
		if (land != _standingIn)
		{
			_standingIn = land;
			_standingSince = Time.time;
			return;
		}
		if (Time.time < _standingSince + Settle || Time.time < _quiet) return;

		bool workedOne = false;
		SyncNames();
		foreach (Legend legend in SupporterLegendaries.All)
		{
			if (legend == null || string.IsNullOrEmpty(legend.Id)) continue;
			if (!Homes.ContainsKey(legend.Id))
			{
				// Working out a home can be slow, so at most one is worked out per look. A second
				// undecided one sets _next to now, so the next frame carries on.
				if (!Deciding) continue;
				if (workedOne)
				{
					_next = Time.time;
					return;
				}
				workedOne = true;
			}

			LegendHome home = Home(legend);
			if (home == null)
			{
				// A legendary with no home is marked told, so the next look does not ask again.
				if (Decided(legend)) Told.Add(legend.Id);
				continue;
			}
			if (home.Land != land || !Open(legend)) continue;

			LegendNames names = NamesOf(legend);
			try
			{
				if (!Pinned.Contains(legend.Id) && Mark(home, names.Plain, names.Cache)) Pinned.Add(legend.Id);
				HeardOnce(player, legend.Id);
				// Told.Add fails on a repeat, and the tutorial flag stops it for this character
				// across sessions. The pin and the journal note are still kept up either way.
				if (!Told.Add(legend.Id) || player.HaveSeenTutorial("mp_rumour_" + legend.Id)) continue;
				if (BossHugin.Show(player, "mp_rumour_" + legend.Id, Body(legend, home, player.transform.position), Loc.T("rumour_hugin_label", names.Name), Loc.T("rumour_hugin_topic", names.Name)))
					Plugin.Log.LogInfo("Legendary rumours: Hugin told this character where " + legend.Prefab + " sleeps.");
				// Quiet is set even when Show returns false, so a failed show does not retry at
				// once.
				_quiet = Time.time + Between;
				return;
			}
			catch (Exception e)
			{
				// Warned once per process, so a repeating failure does not flood the log.
				if (!_warned)
				{
					_warned = true;
					Plugin.Log.LogWarning("Legendary rumours: the raven could not bring a rumour, so nothing is said. Everything else carries on. " + e.Message);
				}
			}
		}
	}

	private static bool Mark(LegendHome home, string name)
	{
		return Mark(home, Loc.T("rumour_pin", name), Loc.T("rumour_pin_cache", name));
	}

	/// <summary>Puts the legendary's pin and search circle on the map, or the circle alone where the pin is already saved.</summary>
	private static bool Mark(LegendHome home, string plain, string cached)
	{
		Minimap map = Minimap.instance;
		if (!Mapped || map == null) return false;
		string name = LegendCaches.On ? cached : plain;
		// A saved pin from an earlier session needs only its circle, since circles are not saved
		// and must be put back each session.
		if (Saved(map, plain, cached) != null)
		{
			Circle(map, home);
			return true;
		}

		Vector3 middle;
		float reach;
		Search(home, out middle, out reach);
		Minimap.PinData pin = map.AddPin(middle, Minimap.PinType.Boss, name, true, false, 0L, default(PlatformUserID));
		if (pin == null) return false;
		pin.m_doubleSize = true;
		Circle(map, home);
		Plugin.Log.LogInfo("Legendary rumours: a search circle " + Mathf.RoundToInt(reach * 2f).ToString() + " m across was put on this character's map around " + middle.ToString("F0") + ".");
		return true;
	}

	/// <summary>Drops the cached names when the menu language has changed.</summary>
	private static void SyncNames()
	{
		string language = Loc.Current();
		if (string.Equals(language, _namesIn, StringComparison.Ordinal)) return;
		NameCache.Clear();
		_namesIn = language;
	}

	private static LegendNames NamesOf(Legend legend)
	{
		LegendNames names;
		if (NameCache.TryGetValue(legend.Id, out names)) return names;
		string name = SupporterLegendaries.NameOf(legend) ?? "";
		names = new LegendNames
		{
			Name = name,
			Plain = Loc.T("rumour_pin", name),
			Cache = Loc.T("rumour_pin_cache", name)
		};
		// A name not yet localised is not kept, so it is read again once it is.
		if (name.Length > 0 && name[0] != '$' && name[0] != '[') NameCache[legend.Id] = names;
		return names;
	}

	/// <summary>Writes down, once, that the character has heard of the legendary.</summary>
	private static void HeardOnce(Player player, string id)
	{
		string had;
		string heard = player.m_customData.TryGetValue("MP_rumours_heard", out had) ? had : "";
		// The cache is reset when the character changes or when the stored text is no longer the
		// same string instance, meaning something else wrote to it.
		if ((object)player != (object)_heardBy || (object)heard != (object)_heardText)
		{
			_heardBy = player;
			_heardText = heard;
			HeardNow.Clear();
		}
		if (!HeardNow.Add(id)) return;
		RumourJournal.Heard(player, id);
		string now;
		// The text is re-read after writing, so the reference check above matches this module's
		// own write next time.
		_heardText = player.m_customData.TryGetValue("MP_rumours_heard", out now) ? now : "";
	}

	private static Minimap.PinData Saved(Minimap map, string plain, string cache)
	{
		List<Minimap.PinData> pins = Pins != null ? Pins(map) : null;
		if (pins == null) return null;
		foreach (Minimap.PinData pin in pins)
		{
			if (pin == null || !pin.m_save) continue;
			if (pin.m_name == plain || pin.m_name == cache) return pin;
		}
		return null;
	}

	/// <summary>The search's middle and reach, as the caches have narrowed it, or the home's own.</summary>
	internal static void Search(LegendHome home, out Vector3 middle, out float reach)
	{
		if (LegendCaches.Search(home.Id, home.At, home.Reach, out middle, out reach)) return;
		middle = home.At;
		reach = home.Reach;
	}

	private static void Circle(Minimap map, LegendHome home)
	{
		Vector3 middle;
		float reach;
		Search(home, out middle, out reach);
		Circle(map, home, middle, reach);
	}

	private static void Circle(Minimap map, LegendHome home, Vector3 middle, float reach)
	{
		Minimap.PinData area;
		if (Areas.TryGetValue(home.Id, out area) && area != null)
		{
			List<Minimap.PinData> pins = Pins != null ? Pins(map) : null;
			// With the pin list unreadable, the kept circle is taken as still shown and moved
			// rather than added again.
			if (pins == null || pins.Contains(area))
			{
				area.m_pos = middle;
				area.m_worldSize = reach * 2f;
				return;
			}
		}
		Minimap.PinData circle = map.AddPin(middle, Minimap.PinType.EventArea, "", false, false, 0L, default(PlatformUserID));
		if (circle == null) return;
		circle.m_worldSize = reach * 2f;
		Areas[home.Id] = circle;
	}

	/// <summary>Keeps each saved pin's name and place in step with its search, and drops circles whose pin is gone.</summary>
	private static void Refresh()
	{
		Minimap map = Minimap.instance;
		if (!Mapped || map == null || Pins == null) return;

		Dictionary<string, KeyValuePair<int, Minimap.PinData>> saved = null;
		SyncNames();
		bool cached = LegendCaches.On;
		foreach (Legend legend in SupporterLegendaries.All)
		{
			LegendHome home;
			if (legend == null || string.IsNullOrEmpty(legend.Id) || !Homes.TryGetValue(legend.Id, out home) || home == null) continue;

			LegendNames names = NamesOf(legend);
			if (saved == null) saved = SavedByName(map);
			Minimap.PinData pin = SavedFrom(saved, names.Plain, names.Cache);
			if (pin != null)
			{
				string name = cached ? names.Cache : names.Plain;
				Vector3 middle;
				float reach;
				Search(home, out middle, out reach);
				// A pin is rewritten only when it has drifted: wrong size or area, wrong name for
				// the cache mode, or more than 1 m off the search middle.
				if (!pin.m_doubleSize || pin.m_worldSize > 0f || pin.m_name != name || Utils.DistanceXZ(pin.m_pos, middle) > 1f)
				{
					// A renamed pin makes the by-name map stale, so it is rebuilt for the next
					// legendary.
					if (pin.m_name != name) saved = null;
					pin.m_doubleSize = true;
					pin.m_worldSize = 0f;
					pin.m_name = name;
					pin.m_pos = middle;
					Minimap.PinData area;
					if (Areas.TryGetValue(legend.Id, out area) && area != null) area.m_pos = middle;
					if (pin.m_uiElement != null)
					{
						// The UI element is destroyed so the minimap rebuilds it with the new name
						// and size.
						UnityEngine.Object.Destroy(pin.m_uiElement.gameObject);
						pin.m_uiElement = null;
					}
				}
				Circle(map, home, middle, reach);
			}
			else
			{
				Minimap.PinData area;
				if (Areas.TryGetValue(legend.Id, out area))
				{
					// With no saved pin any more, the circle is dropped too, so no search stays on
					// the map without its pin.
					if (area != null) map.RemovePin(area);
					Areas.Remove(legend.Id);
				}
			}
		}
	}

	/// <summary>The saved pins by name, each with its place in the list, the first one of a name kept.</summary>
	private static Dictionary<string, KeyValuePair<int, Minimap.PinData>> SavedByName(Minimap map)
	{
		Dictionary<string, KeyValuePair<int, Minimap.PinData>> byName = new Dictionary<string, KeyValuePair<int, Minimap.PinData>>(StringComparer.Ordinal);
		List<Minimap.PinData> pins = Pins != null ? Pins(map) : null;
		if (pins == null) return byName;
		for (int i = 0; i < pins.Count; i++)
		{
			Minimap.PinData pin = pins[i];
			if (pin != null && pin.m_save && pin.m_name != null && !byName.ContainsKey(pin.m_name))
				byName[pin.m_name] = new KeyValuePair<int, Minimap.PinData>(i, pin);
		}
		return byName;
	}

	/// <summary>The earlier of the two saved pins by either name.</summary>
	private static Minimap.PinData SavedFrom(Dictionary<string, KeyValuePair<int, Minimap.PinData>> saved, string plainName, string cacheName)
	{
		KeyValuePair<int, Minimap.PinData> plain = default(KeyValuePair<int, Minimap.PinData>);
		KeyValuePair<int, Minimap.PinData> cache = default(KeyValuePair<int, Minimap.PinData>);
		bool hasPlain = plainName != null && saved.TryGetValue(plainName, out plain);
		bool hasCache = cacheName != null && saved.TryGetValue(cacheName, out cache);
		// With pins by both names, the earlier one in the list wins, so the same pin is kept each
		// time.
		if (hasPlain && hasCache) return plain.Key > cache.Key ? cache.Value : plain.Value;
		if (hasPlain) return plain.Value;
		if (hasCache) return cache.Value;
		return null;
	}

	internal static string PinName(Legend legend)
	{
		return Loc.T("rumour_pin", SupporterLegendaries.NameOf(legend));
	}

	internal static Minimap.PinData PinOf(Minimap map, Legend legend)
	{
		List<Minimap.PinData> pins = map != null && legend != null && Pins != null ? Pins(map) : null;
		if (pins == null) return null;
		string name = SupporterLegendaries.NameOf(legend);
		string plain = Loc.T("rumour_pin", name);
		// The cache name is looked for only where English has that key, otherwise it would come
		// back as a raw key.
		string cache = Loc.Has("English", "rumour_pin_cache") ? Loc.T("rumour_pin_cache", name) : null;
		foreach (Minimap.PinData pin in pins)
		{
			if (pin == null || !pin.m_save) continue;
			if (pin.m_name == plain || cache != null && pin.m_name == cache) return pin;
		}
		return null;
	}

	/// <summary>The home already worked out, without working one out.</summary>
	internal static LegendHome KnownHome(Legend legend)
	{
		LegendHome home;
		if (legend == null || string.IsNullOrEmpty(legend.Id) || !Homes.TryGetValue(legend.Id, out home)) return null;
		return home;
	}

	/// <summary>Whether the legendary is known to have no home in this world.</summary>
	internal static bool Homeless(Legend legend)
	{
		LegendHome home;
		return legend != null && !string.IsNullOrEmpty(legend.Id) && Homes.TryGetValue(legend.Id, out home) && home == null;
	}

	/// <summary>Marks the legendary's search again and opens the map on it.</summary>
	internal static bool ShowAgain(Legend legend)
	{
		LegendHome home = Home(legend);
		Minimap map = Minimap.instance;
		if (home == null || map == null || !Mapped || !Mark(home, SupporterLegendaries.NameOf(legend))) return false;
		Pinned.Add(legend.Id);
		Vector3 middle;
		float reach;
		Search(home, out middle, out reach);
		map.ShowPointOnMap(middle);
		return true;
	}

	/// <summary>What kind of place the home is: cache, creature, cave, dungeon or chest.</summary>
	internal static string FromKind(LegendHome home)
	{
		// With caches on, every home reads as a cache, whatever its source.
		if (Loc.Has("English", "rumour_place_cache") && Place(home) == Loc.T("rumour_place_cache")) return "cache";
		string source = home.Source ?? "";
		string key;
		string place = Places.TryGetValue(source, out key) ? key : "";
		string kind = KindOf(source);
		if (kind == "cache" || place.IndexOf("cache", StringComparison.OrdinalIgnoreCase) >= 0 || source.IndexOf("cache", StringComparison.OrdinalIgnoreCase) >= 0) return "cache";
		if (!home.Chest) return "creature";
		if (place == "cave" || source.IndexOf("cave", StringComparison.OrdinalIgnoreCase) >= 0) return "cave";
		if (kind == "dungeon") return "dungeon";
		return "chest";
	}

	/// <summary>How much likelier the drop is at this spot: favoured inside the search, lowered outside where that is set.</summary>
	internal static float Pull(Legend legend, LegendDrop drop, Vector3 at)
	{
		if (legend == null || drop == null || Fixed(drop.Source)) return 1f;
		float outside = LegendFinds.Outside;
		bool lowered = outside < 1f;
		// With lowering off and rumours off, every spot weighs the same; with lowering on, drops
		// are still lowered outside the search even when rumours are off.
		if (!lowered && !On) return 1f;
		LegendHome home = Home(legend);
		if (home == null) return 1f;
		// Inside the search, the drop is Favour times likelier, so 4 times at the set value.
		if (Utils.DistanceXZ(home.At, at) <= home.Reach) return Favour;
		return lowered ? outside : 1f;
	}

	internal static bool Inside(Legend legend, Vector3 at)
	{
		LegendHome home = Home(legend);
		return home != null && Utils.DistanceXZ(home.At, at) <= home.Reach;
	}

	internal static float InsideFavour
	{
		get { return Favour; }
	}

	internal static bool Known(string source)
	{
		return !string.IsNullOrEmpty(source) && Lands.ContainsKey(source) && Kinds.ContainsKey(source);
	}

	internal static string KindOf(string source)
	{
		string kind;
		if (source == null || !Kinds.TryGetValue(source, out kind)) return "";
		return kind;
	}

	internal static Heightmap.Biome LandOf(string source)
	{
		Heightmap.Biome land;
		if (source == null || !Lands.TryGetValue(source, out land)) return Heightmap.Biome.None;
		return land;
	}

	/// <summary>Whether the source is a boss, whose drop is not moved.</summary>
	internal static bool Fixed(string source)
	{
		string kind = KindOf(source);
		return kind == "boss" || kind == "mini_boss";
	}

	internal static int LandTier(Heightmap.Biome land)
	{
		switch (land)
		{
			case Heightmap.Biome.Meadows:
				return 1;
			case Heightmap.Biome.BlackForest:
				return 2;
			case Heightmap.Biome.Swamp:
			case Heightmap.Biome.Ocean:
				return 3;
			case Heightmap.Biome.Mountain:
				return 4;
			case Heightmap.Biome.Plains:
				return 5;
			case Heightmap.Biome.Mistlands:
				return 6;
			case Heightmap.Biome.AshLands:
			case Heightmap.Biome.DeepNorth:
				return HardestTier;
			default:
				return 0;
		}
	}

	internal static int TierOf(Legend legend)
	{
		string name = legend != null && legend.Tier != null ? legend.Tier.Name : null;
		if (string.IsNullOrEmpty(name)) return 0;
		int tier;
		if (TierCache.TryGetValue(name, out tier)) return tier;
		tier = TierOfName(name);
		TierCache[name] = tier;
		return tier;
	}

	private static int TierOfName(string text)
	{
		string lower = text.ToLowerInvariant();
		// "deep north" is checked first because it has no entry in TierWords. The loop runs from
		// the hardest word down, so a name holding two land words takes the harder one.
		if (lower.Contains("deep north")) return HardestTier;
		for (int i = TierWords.Length - 1; i >= 0; i--)
			if (lower.Contains(TierWords[i])) return i + 1;
		return 0;
	}

	/// <summary>How hard a source is: its land's tier, plus its kind, plus its stars for a creature.</summary>
	internal static int Difficulty(string source, int stars)
	{
		int land = LandTier(LandOf(source));
		if (land == 0) return 0;
		int bonus;
		if (!KindBonus.TryGetValue(KindOf(source), out bonus)) bonus = 0;
		bool creature = !source.StartsWith("TreasureChest_", StringComparison.Ordinal);
		// Chests never add stars. A Plains elite with 1 star is 5 + 1 + 1 = 7, which is also the
		// cap at HardestTier.
		return Mathf.Min(land + bonus + (creature ? Mathf.Max(0, stars) : 0), HardestTier);
	}

	internal static bool Hard(LegendDrop drop)
	{
		if (drop == null) return false;
		string kind = KindOf(drop.Source);
		return kind == "elite" || kind == "dungeon" || kind == "mini_boss" || kind == "boss" || !drop.Chest && drop.Stars > 0;
	}

	/// <summary>The global key of the boss that opens the legendary's tier, or empty.</summary>
	internal static string TierKey(Legend legend)
	{
		int tier = TierOf(legend);
		if (tier < 2) return "";
		// BossKeys[0] is the first boss, which opens tier 2, so tier t looks up index t-2; tier 7
		// takes the sixth key. The last key is never used here.
		return BossKeys[Mathf.Min(tier, HardestTier) - 2];
	}

	internal static string TierBoss(Legend legend)
	{
		int tier = TierOf(legend);
		string boss = tier < 2 ? "" : BossNames[Mathf.Min(tier, HardestTier) - 2];
		if (Localization.instance == null || boss.Length <= 0) return boss;
		return Localization.instance.Localize(boss);
	}

	internal static bool TierBeaten(Legend legend)
	{
		string key = TierKey(legend);
		return key.Length == 0 || ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key);
	}

	internal static bool Earned(Legend legend, LegendDrop drop)
	{
		// A drop from a land at or above the legendary's tier is always earned; a lower-land drop
		// needs the tier's boss down.
		if (drop == null || !Known(drop.Source) || LandTier(LandOf(drop.Source)) >= TierOf(legend)) return true;
		return TierBeaten(legend);
	}

	/// <summary>Whether the drop is hard enough for the legendary's tier.</summary>
	internal static bool Allowed(Legend legend, LegendDrop drop)
	{
		int tier = TierOf(legend);
		if (tier == 0 || drop == null || !Known(drop.Source)) return true;
		// From tier 3 up, meadows and black forest sources are ruled out, whatever their
		// difficulty.
		if (tier >= 3 && LandTier(LandOf(drop.Source)) < 3) return false;
		return Difficulty(drop.Source, drop.Stars) >= tier;
	}

	private static Dictionary<string, Heightmap.Biome> StonePrefixes()
	{
		if (_stones != null) return _stones;
		_stones = new Dictionary<string, Heightmap.Biome>(StringComparer.Ordinal);
		foreach (Saga.Stone stone in Saga.Stones)
		{
			if (stone == null || string.IsNullOrEmpty(stone.Prefab)) continue;
			_stones["MP_Saga_" + stone.Prefab + "_"] = stone.Biome;
		}
		return _stones;
	}

	/// <summary>Whether a stone of one land tells of a home in another: its own land, and the mountain stone for lands with no stone.</summary>
	private static bool Carries(Heightmap.Biome stone, Heightmap.Biome home)
	{
		// The mountain stone also speaks for lands that have no stone of their own.
		if (home == stone) return true;
		if (stone != Heightmap.Biome.Mountain) return false;
		foreach (Saga.Stone other in Saga.Stones)
			if (other != null && other.Biome == home) return false;
		return true;
	}

	/// <summary>The line a rune stone adds about the nearest open legendary of its land, or empty.</summary>
	internal static string StoneLine(Vector3 at, string label)
	{
		if (!On || string.IsNullOrEmpty(label)) return "";
		Heightmap.Biome land = Heightmap.Biome.None;
		foreach (KeyValuePair<string, Heightmap.Biome> prefix in StonePrefixes())
		{
			if (label.StartsWith(prefix.Key, StringComparison.Ordinal))
			{
				land = prefix.Value;
				break;
			}
		}
		if (land == Heightmap.Biome.None) return "";

		Legend legend = Nearest(at, land);
		if (legend == null) return "";
		LegendHome home = Home(legend);
		if (home == null) return "";
		// Hearing at a stone is passed on to the caches with the stone's position, before the line
		// is built.
		LegendCaches.Hint(Player.m_localPlayer, legend.Id, at);
		return Loc.T("rumour_stone_line", SupporterLegendaries.NameOf(legend), WhereFrom(home, at), Place(home));
	}

	private static Legend Nearest(Vector3 at, Heightmap.Biome stoneLand)
	{
		Legend nearest = null;
		float best = float.MaxValue;
		foreach (Legend legend in SupporterLegendaries.All)
		{
			LegendHome home = Home(legend);
			// Home may work homes out here, so a stone can decide new homes on the deciding end.
			if (home == null || !Carries(stoneLand, home.Land) || !Open(legend)) continue;
			float distance = Utils.DistanceXZ(home.At, at);
			if (distance < best)
			{
				best = distance;
				nearest = legend;
			}
		}
		return nearest;
	}

	private static readonly string[] Quarters = { "north", "northeast", "east", "southeast", "south", "southwest", "west", "northwest" };
	private static readonly string[] Bands = { "inner", "middle", "outer" };

	/// <summary>Each source's place key, for the name of the place to look.</summary>
	private static readonly Dictionary<string, string> Places = new Dictionary<string, string>(StringComparer.Ordinal)
	{
		{ "TreasureChest_mountains", "tower" },
		{ "TreasureChest_mountaincave", "cave" },
		{ "Fenring", "fenring" },
		{ "Fenring_Cultist", "cultist" },
		{ "TreasureChest_sunkencrypt", "crypt" },
		{ "Wraith", "wraith" },
		{ "Draugr_Elite", "draugr" },
		{ "GoblinBrute", "berserker" },
		{ "TreasureChest_dvergr_loose_stone", "dig" },
		{ "TreasureChest_dvergrtown", "hall" },
		{ "TreasureChest_dvergrtower", "watchtower" },
		{ "DvergerMage", "mage" },
		{ "DvergerMageFire", "mage" },
		{ "SeekerBrute", "seeker" },
		{ "TreasureChest_charredfortress", "fortress" },
		{ "TreasureChest_ashland_stone", "ashstone" },
		{ "Morgen", "morgen" },
		{ "Charred_Melee", "charred" },
		{ "Charred_Archer", "archer" },
		{ "Charred_Twitcher", "twitcher" },
		{ "Charred_Mage", "warlock" },
		{ "FallenValkyrie", "valkyrie" },
		{ "BonemawSerpent", "bonemaw" },
		{ "TreasureChest_deepnorth_village", "village" },
		{ "GoblinShaman", "shaman" },
		{ "TreasureChest_heath", "heath" },
		{ "SeekerQueen", "queen" },
		{ "DvergerMageIce", "mage" },
		{ "DvergerMageSupport", "mage" },
		{ "Charred_Melee_Dyrnwyn", "lord" },
		{ "Fader", "fader" },
		{ "MP_RedOne", "redone" },
		{ "MP_Ulfarr", "ulfarr" },
		{ "MP_Hraevengr", "hraevengr" },
		{ "TreasureChest_morkhalla", "morkhalla" },
		{ "DvergerDeepNorth", "dvergr_north" },
		{ "GoblinDeepNorth", "fuling_north" }
	};

	/// <summary>Each source's land.</summary>
	private static readonly Dictionary<string, Heightmap.Biome> Lands = new Dictionary<string, Heightmap.Biome>(StringComparer.Ordinal)
	{
		{ "TreasureChest_mountains", Heightmap.Biome.Mountain },
		{ "TreasureChest_mountaincave", Heightmap.Biome.Mountain },
		{ "Fenring", Heightmap.Biome.Mountain },
		{ "Fenring_Cultist", Heightmap.Biome.Mountain },
		{ "TreasureChest_sunkencrypt", Heightmap.Biome.Swamp },
		{ "Wraith", Heightmap.Biome.Swamp },
		{ "Draugr_Elite", Heightmap.Biome.Swamp },
		{ "GoblinBrute", Heightmap.Biome.Plains },
		{ "TreasureChest_dvergr_loose_stone", Heightmap.Biome.Mistlands },
		{ "TreasureChest_dvergrtown", Heightmap.Biome.Mistlands },
		{ "TreasureChest_dvergrtower", Heightmap.Biome.Mistlands },
		{ "DvergerMage", Heightmap.Biome.Mistlands },
		{ "DvergerMageFire", Heightmap.Biome.Mistlands },
		{ "SeekerBrute", Heightmap.Biome.Mistlands },
		{ "TreasureChest_charredfortress", Heightmap.Biome.AshLands },
		{ "TreasureChest_ashland_stone", Heightmap.Biome.AshLands },
		{ "Morgen", Heightmap.Biome.AshLands },
		{ "Charred_Melee", Heightmap.Biome.AshLands },
		{ "Charred_Archer", Heightmap.Biome.AshLands },
		{ "Charred_Twitcher", Heightmap.Biome.AshLands },
		{ "Charred_Mage", Heightmap.Biome.AshLands },
		{ "FallenValkyrie", Heightmap.Biome.AshLands },
		{ "BonemawSerpent", Heightmap.Biome.AshLands },
		{ "TreasureChest_deepnorth_village", Heightmap.Biome.DeepNorth },
		{ "GoblinShaman", Heightmap.Biome.Plains },
		{ "TreasureChest_heath", Heightmap.Biome.Plains },
		{ "SeekerQueen", Heightmap.Biome.Mistlands },
		{ "DvergerMageIce", Heightmap.Biome.Mistlands },
		{ "DvergerMageSupport", Heightmap.Biome.Mistlands },
		{ "Charred_Melee_Dyrnwyn", Heightmap.Biome.AshLands },
		{ "Fader", Heightmap.Biome.AshLands },
		{ "MP_RedOne", Heightmap.Biome.AshLands },
		{ "MP_Ulfarr", Heightmap.Biome.Mountain },
		{ "MP_Hraevengr", Heightmap.Biome.Mountain },
		{ "TreasureChest_morkhalla", Heightmap.Biome.DeepNorth },
		{ "DvergerDeepNorth", Heightmap.Biome.DeepNorth },
		{ "GoblinDeepNorth", Heightmap.Biome.DeepNorth }
	};

	/// <summary>Each source's kind, for its difficulty.</summary>
	private static readonly Dictionary<string, string> Kinds = new Dictionary<string, string>(StringComparer.Ordinal)
	{
		{ "TreasureChest_mountains", "ruin" },
		{ "TreasureChest_mountaincave", "dungeon" },
		{ "Fenring", "elite" },
		{ "Fenring_Cultist", "elite" },
		{ "TreasureChest_sunkencrypt", "dungeon" },
		{ "Wraith", "elite" },
		{ "Draugr_Elite", "elite" },
		{ "GoblinBrute", "elite" },
		{ "TreasureChest_dvergr_loose_stone", "ruin" },
		{ "TreasureChest_dvergrtown", "dungeon" },
		{ "TreasureChest_dvergrtower", "dungeon" },
		{ "DvergerMage", "elite" },
		{ "DvergerMageFire", "elite" },
		{ "SeekerBrute", "elite" },
		{ "TreasureChest_charredfortress", "dungeon" },
		{ "TreasureChest_ashland_stone", "ruin" },
		{ "Morgen", "elite" },
		{ "Charred_Melee", "creature" },
		{ "Charred_Archer", "creature" },
		{ "Charred_Twitcher", "creature" },
		{ "Charred_Mage", "elite" },
		{ "FallenValkyrie", "elite" },
		{ "BonemawSerpent", "elite" },
		{ "TreasureChest_deepnorth_village", "ruin" },
		{ "GoblinShaman", "elite" },
		{ "TreasureChest_heath", "ruin" },
		{ "SeekerQueen", "boss" },
		{ "DvergerMageIce", "elite" },
		{ "DvergerMageSupport", "elite" },
		{ "Charred_Melee_Dyrnwyn", "mini_boss" },
		{ "Fader", "boss" },
		{ "MP_RedOne", "boss" },
		{ "MP_Ulfarr", "boss" },
		{ "MP_Hraevengr", "boss" },
		{ "TreasureChest_morkhalla", "dungeon" },
		{ "DvergerDeepNorth", "elite" },
		{ "GoblinDeepNorth", "creature" }
	};

	private static readonly string[] Dvergr = { "Mistlands_DvergrTownEntrance", "Mistlands_GuardTower", "Mistlands_Harbour", "Mistlands_Excavation", "Mistlands_DvergrBossEntrance" };

	/// <summary>The world locations each source is found at, by name prefix.</summary>
	private static readonly Dictionary<string, string[]> Bound = new Dictionary<string, string[]>(StringComparer.Ordinal)
	{
		{ "TreasureChest_mountaincave", new[] { "MountainCave" } },
		{ "Fenring_Cultist", new[] { "MountainCave" } },
		{ "TreasureChest_sunkencrypt", new[] { "SunkenCrypt" } },
		{ "TreasureChest_dvergrtown", new[] { "Mistlands_DvergrTownEntrance" } },
		{ "TreasureChest_dvergrtower", new[] { "Mistlands_GuardTower" } },
		{ "TreasureChest_charredfortress", new[] { "CharredFortress" } },
		{ "TreasureChest_morkhalla", new[] { "MorkHalla" } },
		{ "GoblinBrute", new[] { "GoblinCamp" } },
		{ "GoblinShaman", new[] { "GoblinCamp" } },
		{ "DvergerMage", Dvergr },
		{ "DvergerMageFire", Dvergr },
		{ "DvergerMageIce", Dvergr },
		{ "DvergerMageSupport", Dvergr },
		{ "Morgen", new[] { "MorgenHole" } },
		{ "Charred_Mage", new[] { "CharredFortress" } }
	};

	private static readonly Dictionary<string, int> KindBonus = new Dictionary<string, int>(StringComparer.Ordinal)
	{
		{ "creature", 0 },
		{ "ruin", 0 },
		{ "elite", 1 },
		{ "dungeon", 1 },
		{ "mini_boss", 2 },
		{ "boss", 3 }
	};

	private static readonly string[] TierWords = { "meadows", "black forest", "swamp", "mountain", "plains", "mistlands", "ashlands" };
	private static readonly string[] BossKeys = { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader" };
	private static readonly string[] BossNames = { "$enemy_eikthyr", "$enemy_gdking", "$enemy_bonemass", "$enemy_dragon", "$enemy_goblinking", "$enemy_seekerqueen", "$enemy_fader" };

	private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> Pins = SafeAccess.FieldRef<Minimap, List<Minimap.PinData>>("m_pins");

	/// <summary>
	/// Where each supporter legendary sleeps, decided once for the whole world, and kept. The decision depends only on
	/// the world's own seed and this legendary's own id, so it gives the same answer every time. Null in a value means
	/// its ground carries none in this world, and that legendary is simply not told of.
	/// </summary>
	private static readonly Dictionary<string, LegendHome> Homes = new Dictionary<string, LegendHome>(StringComparer.Ordinal);

	/// <summary>Legendaries whose rumour a character has been given, so the same news is not told twice.</summary>
	private static readonly HashSet<string> Told = new HashSet<string>(StringComparer.Ordinal);

	/// <summary>Legendaries already pinned for this character, this process.</summary>
	private static readonly HashSet<string> Pinned = new HashSet<string>(StringComparer.Ordinal);

	/// <summary>The search's circle for each legendary, kept so moving it does not put a second one on the map.</summary>
	private static readonly Dictionary<string, Minimap.PinData> Areas = new Dictionary<string, Minimap.PinData>(StringComparer.Ordinal);

	/// <summary>Each legendary's name and saved-pin names in the current menu language.</summary>
	private static readonly Dictionary<string, LegendNames> NameCache = new Dictionary<string, LegendNames>(StringComparer.Ordinal);

	/// <summary>A tier's rank per tier name, read once, since it is found by substring search.</summary>
	private static readonly Dictionary<string, int> TierCache = new Dictionary<string, int>(StringComparer.Ordinal);

	/// <summary>The ids heard this process, so asking of one not yet written down does not write it twice.</summary>
	private static readonly HashSet<string> HeardNow = new HashSet<string>(StringComparer.Ordinal);

	/// <summary>The frame the index was built in.</summary>
	private static int _indexFrame = -1;

	private sealed class LegendNames
	{
		internal string Name;
		internal string Plain;
		internal string Cache;
	}
}
