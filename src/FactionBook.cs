using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
	/// <summary>
	/// The rival oaths, written down in one place. The two the game already had are
	/// always active; the newer ones only when they are switched on.
	/// </summary>
	internal static class FactionBook
	{
		internal const int None = 0;
		internal const int Hearthguard = 1;
		internal const int Ashen = 2;
		internal const int Ulfhednar = 3;
		internal const int Saekonungar = 4;
		internal const int Jotnar = 5;
		internal const int Count = 6;

		internal const int Hostile = 0;
		internal const int Neutral = 1;
		internal const int Allied = 2;

		internal const string GroupPrefix = "CysaRa";

		internal static readonly string[] NameKeys = { "oath_nobody", "faction_hearthguard", "faction_ashen_host",
			"faction_ulfhednar", "faction_saekonungar", "faction_jotnar" };

		internal static readonly string[] FighterKeys = { "", "faction_hearthguard", "faction_ashen_host",
			"faction_ulfhednar_fighter", "faction_saekonungar_fighter", "faction_jotnar_fighter" };

		internal static readonly string[] Groups = { "", "CysaRaHearthguard", "CysaRaAshenHost",
			"CysaRaUlfhednar", "CysaRaSaekonungar", "CysaRaJotnar" };

		/// <summary>How much each side weighs.</summary>
		internal static readonly int[] Weight = { 1, 1, 1, 1, 1, 3 };

		/// <summary>The ones the game's own fighters are simply hostile to.</summary>
		internal static readonly bool[] Strangers = { true, true, false, false, true, false };

		/// <summary>The ones new enough that an upgrade should include them.</summary>
		internal static readonly bool[] Growing = { false, true, false, true, true, true };

		internal static Synced<bool> More;

		internal static bool MoreOn => More != null && More.Value && Factions.On;

		internal static bool Valid(int id) => FactionWarMath.Valid(id);

		/// <summary>The quieter ones, offered later.</summary>
		internal static bool IsNew(int id) => id > Ashen && id < Count;

		internal static bool Active(int id)
		{
			if (id == Hearthguard || id == Ashen)
			{
				return true;
			}
			// Hearthguard and Ashen are always active. Ids 3 to 5 also need both the More switch
			// and Factions.On to be set.
			return IsNew(id) && MoreOn;
		}

		internal static int Relation(int a, int b) => FactionWarMath.Relation(a, b);

		internal static bool AtWar(int a, int b) => FactionWarMath.AtWar(a, b);

		internal static bool FriendTo(int faction, int oath) => FactionWarMath.Friends(oath, faction);

		/// <summary>
		/// Whether a fighter of <paramref name="clan"/> turns on this character's oath.
		/// </summary>
		internal static bool Refuses(int clan, int oath)
		{
			if (!Valid(clan))
			{
				return false;
			}
			// A character with no valid oath is refused exactly when the clan is not marked in
			// Strangers.
			if (!Valid(oath))
			{
				return !Strangers[clan];
			}
			// A clan never refuses its own oath, whatever Relation reports for that pair.
			return oath != clan && Relation(oath, clan) == Hostile;
		}

		internal static bool Grows(int id) => id >= 0 && id < Count && Growing[id];

		internal static string Key(int id)
		{
			if (id < 0 || id >= Count)
			{
				return "";
			}
			return FactionWarMath.Keys[id];
		}

		/// <summary>
		/// Ids out of range fall back to the name of None, not to an empty string.
		/// </summary>
		internal static string Name(int id) => Loc.T(id >= 0 && id < Count ? NameKeys[id] : NameKeys[None]);

		internal static string FighterName(int id)
		{
			if (!Valid(id))
			{
				return "";
			}
			return Loc.T(FighterKeys[id]);
		}

		/// <summary>The faction a follower's group names, or none.</summary>
		internal static int OfGroup(string group)
		{
			// This check rejects anything without the prefix before the table is scanned, and a
			// group that is only the prefix matches nothing. Index 0 has an empty group, so the
			// loop starts at 1.
			if (group == null || group.Length <= GroupPrefix.Length ||
			    !group.StartsWith(GroupPrefix, StringComparison.Ordinal))
			{
				return None;
			}
			for (int id = 1; id < Count; id++)
			{
				if (string.Equals(group, Groups[id], StringComparison.Ordinal))
				{
					return id;
				}
			}
			return None;
		}

		internal static int Parse(string text)
		{
			if (string.IsNullOrEmpty(text))
			{
				return None;
			}
			string word = text.Trim().ToLowerInvariant();
			// An exact key or the plain number matches first. Only if neither matches is an alias
			// tried. An empty key never matches, because the loop skips 0.
			for (int candidate = 1; candidate < Count; candidate++)
			{
				if (word == FactionWarMath.Keys[candidate] || word == candidate.ToString(CultureInfo.InvariantCulture))
				{
					return candidate;
				}
			}
			switch (word)
			{
				case "wolves":
				case "wolf":
				case "ulf":
					return Ulfhednar;
				case "sea":
				case "raiders":
				case "vikings":
					return Saekonungar;
				case "trolls":
				case "troll":
				case "jotun":
					return Jotnar;
				case "undead":
				case "dead":
				case "ashenhost":
					return Ashen;
				case "hearth":
				case "guard":
					return Hearthguard;
				default:
					return None;
			}
		}

		/// <summary>The troops a lord of a people actually has with him, by how high he stands.</summary>
		internal static readonly string[] UlfhednarBodies = { "Wolf", "Wolf", "Wolf|Ulv", "Ulv|Fenring", "Fenring", "Fenring|Fenring_Cultist" };
		internal static readonly string[] SaekonungarBodies = { "MP_Viking|Draugr", "MP_Viking|Draugr", "MP_Viking|Draugr", "MP_Viking|Draugr",
			"MP_Viking|Draugr_Elite", "MP_Viking|Draugr_Elite" };
		internal static readonly string[] JotnarBodies = { "Greydwarf_Elite", "Greydwarf_Elite|Troll", "Troll", "Troll", "Troll|Abomination", "Abomination|Troll" };

		/// <summary>What one faction's lords raise, by the tier that person has earned.</summary>
		internal static string Body(int id, int tier)
		{
			string[] ranks;
			switch (id)
			{
				case Ulfhednar: ranks = UlfhednarBodies; break;
				case Saekonungar: ranks = SaekonungarBodies; break;
				case Jotnar: ranks = JotnarBodies; break;
				default: return "";
			}
			tier = Mathf.Clamp(tier, 0, ranks.Length - 1);
			// Not every champion calls the same company around them.
			if (tier > 0 && UnityEngine.Random.value < 0.3f)
			{
				tier -= 1;
			}
			// The random start of 0 or 1 picks which half of an "A|B" pair is tried first, and
			// First falls back to the other half.
			return First(ranks[tier], UnityEngine.Random.Range(0, 2));
		}

		/// <summary>The champion each clan answers the one above itself with, by "A|B".</summary>
		internal static readonly string[] Champions = { "", "MP_Viking|Dverger", "Draugr_Elite|Draugr", "Fenring_Cultist|Fenring",
			"MP_Viking|Draugr_Elite", "Abomination|Troll" };

		internal static string Champion(int id) => Valid(id) ? First(Champions[id], 0) : "";

		/// <summary>
		/// Whichever creature of an either-or is this world's, walking the list from a start.
		/// </summary>
		internal static string First(string options, int start)
		{
			string[] names = options.Split('|');
			for (int i = 0; i < names.Length; i++)
			{
				// The modulo wraps the walk around, so every option is tried exactly once,
				// beginning at start.
				string candidate = names[(start + i) % names.Length];
				if (ZNetScene.instance != null && ZNetScene.instance.GetPrefab(candidate) != null)
				{
					return candidate;
				}
			}
			// If no option is a known prefab, or there is no scene, the first name is returned
			// anyway.
			return names[0];
		}
	}

	/// <summary>
	/// The conflicts the server reports, drawn as pins on the map and marks on the compass.
	/// </summary>
	internal static class FactionMarkers
	{
		internal const string RequestRpc = "CysaRa_FactionMarkers";
		internal const string ResultRpc = "CysaRa_FactionMarkersResult";

		private const float Refresh = 3f;
		private const float Quiet = 9f;

		private sealed class Marker
		{
			public int Id;
			public Vector3 Position;
			public int Tier;
			public float Ends;
			public Minimap.PinData Pin;
		}

		private static readonly Dictionary<int, Marker> Markers = new Dictionary<int, Marker>();
		private static readonly Dictionary<long, float> Asked = new Dictionary<long, float>();

		private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> PinsOf =
			SafeAccess.FieldRef<Minimap, List<Minimap.PinData>>("m_pins");

		private static readonly HashSet<string> Warned = new HashSet<string>();

		private static readonly List<int> Gone = new List<int>();
		private static float _next;

		internal static int FamePoints { get; private set; }

		// The Hearthguard's view of this person, kept apart from the fame points.
		internal static int HearthguardReputation { get; private set; }

		internal static void Heard(int reputation) => HearthguardReputation = Mathf.Clamp(reputation, -100, 100);

		internal static bool Active => Markers.Count > 0;

		internal static void Tick()
		{
			if (ZNet.instance == null || Player.m_localPlayer == null || Time.time < _next)
			{
				return;
			}
			// Refresh is every 3 seconds while markers exist and every 9 seconds otherwise. The
			// next time is set before the work starts, so an exception does not cause a retry
			// every frame.
			_next = Time.time + (Markers.Count > 0 ? Refresh : Quiet);
			Factions.Dress();
			Ask();
			Prune();
		}

		internal static void OnRequest(long sender, ZPackage package)
		{
			if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null || sender == 0L)
			{
				return;
			}
			// A sender is answered at most once every 1.5 seconds, and anything faster is dropped
			// without a reply.
			if (Asked.TryGetValue(sender, out float last) && Time.time - last < 1.5f)
			{
				return;
			}
			// The time is stamped before the reply is built. If writing the reply throws, the
			// sender is still held off for 1.5 seconds.
			Asked[sender] = Time.time;
			ZPackage package2 = new ZPackage();
			Factions.WriteMarkers(package2);
			string key = Fame.KeyOf(sender);
			package2.Write(Fame.Points(key));
			package2.Write(Fame.Reputation(key));
			package2.Write(Factions.On);
			ZRoutedRpc.instance.InvokeRoutedRPC(sender, ResultRpc, package2);
		}

		internal static void OnResult(long sender, ZPackage package)
		{
			if (package == null || ZNet.instance == null)
			{
				return;
			}
			// Only an answer from the server itself is taken.
			if (ZNet.instance.IsServer())
			{
				if (sender != ZNet.GetUID())
				{
					return;
				}
			}
			else
			{
				ZNetPeer server = ZNet.instance.GetServerPeer();
				if (server == null || server.m_uid != sender)
				{
					return;
				}
			}
			// The set of ids is gathered before anything is removed. If the read throws, the catch
			// returns first, so a half-read answer takes no markers down.
			HashSet<int> seen = new HashSet<int>();
			try
			{
				// The count is clamped to 20, so a count beyond that leaves the later entries
				// unread. In that case the fame and reputation ints are read from the wrong place.
				int count = Mathf.Clamp(package.ReadInt(), 0, 20);
				for (int i = 0; i < count; i++)
				{
					int id = package.ReadInt();
					Vector3 position = package.ReadVector3();
					int tier = package.ReadInt();
					float remains = package.ReadSingle();
					seen.Add(id);
					if (!Markers.TryGetValue(id, out Marker marker))
					{
						marker = new Marker { Id = id };
						Markers[id] = marker;
					}
					marker.Position = position;
					marker.Tier = tier;
					marker.Ends = Time.time + Mathf.Max(0f, remains);
					Show(marker);
				}
				FamePoints = Mathf.Max(0, package.ReadInt());
				HearthguardReputation = Mathf.Clamp(package.ReadInt(), -100, 100);
				// Offered after that, so an older answer simply stopped earlier.
				if (package.GetPos() < package.Size())
				{
					Factions.HeardFromServer(package.ReadBool());
				}
			}
			catch (Exception ex)
			{
				Warn("read", "A conflict marker answer from the server could not be read or drawn, so the map kept what it had: " +
				     ex.GetType().Name + ": " + ex.Message);
				return;
			}
			// Markers the server no longer reports are taken down.
			List<int> drop = new List<int>();
			// Ids are copied into drop first, because Remove changes Markers and the dictionary
			// cannot be changed while it is being enumerated.
			foreach (int id in Markers.Keys)
			{
				if (!seen.Contains(id))
				{
					drop.Add(id);
				}
			}
			foreach (int id in drop)
			{
				Remove(id);
			}
		}

		private static void Ask()
		{
			if (ZNet.instance.IsServer())
			{
				ZPackage package = new ZPackage();
				Factions.WriteMarkers(package);
				package.Write(Fame.Points(Player.m_localPlayer));
				package.Write(Fame.Reputation(Player.m_localPlayer));
				package.Write(Factions.On);
				package.SetPos(0);
				OnResult(ZNet.GetUID(), package);
				return;
			}
			ZNetPeer peer = ZNet.instance.GetServerPeer();
			if (peer != null && ZRoutedRpc.instance != null)
			{
				ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, RequestRpc, new ZPackage());
			}
		}

		/// <summary>One line of help per thing that goes wrong, not one per pass over the set:
		/// this is checked again and again for as long as the thing remains outstanding.</summary>
		private static void Warn(string what, string text)
		{
			if (Warned.Add(what))
			{
				Plugin.Log.LogInfo(text);
			}
		}

		/// <summary>A pin or a compass mark given a position that is not a place at all puts a
		/// figure out on the map that nobody can walk to, so a position that came out of nothing
		/// is simply not drawn.</summary>
		private static bool Usable(Vector3 position) =>
			!float.IsNaN(position.x) && !float.IsNaN(position.y) && !float.IsNaN(position.z) &&
			!float.IsInfinity(position.x) && !float.IsInfinity(position.y) && !float.IsInfinity(position.z);

		/// <summary>
		/// Whether a pin is still held by the world map or by the carried map.
		/// </summary>
		private static bool OnMap(Minimap map, Minimap.PinData pin)
		{
			List<Minimap.PinData> pins = PinsOf != null ? PinsOf(map) : null;
			if (pins == null)
			{
				// The pin list could not be reached, so the pin is taken as held.
				return true;
			}
			// A pin counts as present if either the world map's list or the carried map holds it.
			return pins.Contains(pin) || CarriedMap.Holds(pin);
		}

		private static void Show(Marker marker)
		{
			if (marker == null)
			{
				Warn("marker", "A conflict marker was empty when the map pins were drawn, so it was skipped.");
				return;
			}
			if (!Usable(marker.Position))
			{
				Warn("position", "The conflict " + marker.Id + " came with no usable position, so it was left off the map and the compass.");
				return;
			}
			Minimap map = Minimap.instance;
			if (map != null)
			{
				// A pin the map no longer holds is dropped, so a fresh one is made below.
				if (marker.Pin != null && !OnMap(map, marker.Pin))
				{
					Warn("stale", "The map pin for the conflict at " +
					     Mathf.RoundToInt(marker.Position.x) + ", " + Mathf.RoundToInt(marker.Position.z) +
					     " was no longer on the map, most likely from an earlier session or a closed map, so a fresh pin was made.");
					marker.Pin = null;
				}
				if (marker.Pin != null)
				{
					marker.Pin.m_pos = marker.Position;
				}
				else
				{
					marker.Pin = map.AddPin(marker.Position, Minimap.PinType.Icon3, Loc.T("factions_marker") ?? "", false, false, 0L, default);
					if (marker.Pin != null)
					{
						marker.Pin.m_doubleSize = true;
						Plugin.Log.LogInfo("A conflict is marked on your map at " +
						    Mathf.RoundToInt(marker.Position.x) + ", " + Mathf.RoundToInt(marker.Position.z) + ".");
					}
					else
					{
						Plugin.Log.LogWarning("The game would not take a map pin for the conflict at " +
						    Mathf.RoundToInt(marker.Position.x) + ", " + Mathf.RoundToInt(marker.Position.z) +
						    ", so it shows on the compass only.");
					}
				}
			}
			// When there is no pin, the compass mark gets a null icon but still shows the
			// position.
			Compass.SetMarker("faction-" + marker.Id, marker.Position, marker.Pin != null ? marker.Pin.m_icon : null,
				new Color(1f, 0.65f, 0.15f, 1f), true);
		}

		private static void Prune()
		{
			// The shared Gone list is reused, so a prune makes no new list. Remove must not call
			// Prune, because that would clear the list while it is being walked.
			List<int> overdue = Gone;
			overdue.Clear();
			foreach (KeyValuePair<int, Marker> entry in Markers)
			{
				if (entry.Value == null || entry.Value.Ends <= Time.time)
				{
					overdue.Add(entry.Key);
				}
			}
			foreach (int id in overdue)
			{
				Remove(id);
			}
		}

		private static void Remove(int id)
		{
			if (!Markers.TryGetValue(id, out Marker marker))
			{
				return;
			}
			if (marker != null && marker.Pin != null)
			{
				// The pin has to come out of both the carried map and the world map.
				CarriedMap.Forget(marker.Pin);
				if (Minimap.instance != null)
				{
					Minimap.instance.RemovePin(marker.Pin);
				}
			}
			Markers.Remove(id);
			Compass.RemoveMarker("faction-" + id);
		}
	}

	/// <summary>
	/// What a conflict's fighters are raised to, reduced to the arithmetic that decides it.
	/// </summary>
	internal static class FactionPowerMath
	{
		/// <summary>The range every scale factor for a side is held inside.</summary>
		internal const float Least = 0.25f;
		internal const float Most = 4f;

		/// <summary>How far into the world each creature belongs.</summary>
		private static readonly Dictionary<string, int> Lands = new Dictionary<string, int>(StringComparer.Ordinal)
		{
			{ "Skeleton", 1 }, { "Draugr", 2 }, { "Draugr_Elite", 2 },
			{ "Wolf", 3 }, { "Fenring", 3 }, { "Fenring_Cultist", 3 }, { "Ulv", 5 },
			{ "Greydwarf_Elite", 1 }, { "Troll", 1 }, { "Abomination", 2 },
		};

		/// <summary>How far into the world a creature belongs, or 0 when it is not listed.</summary>
		internal static int LandOf(string prefab) =>
			prefab != null && Lands.TryGetValue(prefab, out int land) ? land : 0;

		/// <summary>How deep into the world a player has got.</summary>
		internal static int Reach(int bossesBeaten) => Math.Max(0, bossesBeaten) + 1;

		/// <summary>Whether a rank is within reach: every option of an either-or rank has to
		/// be, so no roll can produce one that is not.</summary>
		internal static bool Within(string options, int reach)
		{
			if (string.IsNullOrEmpty(options))
			{
				return true;
			}
			string[] names = options.Split('|');
			foreach (string name in names)
			{
				// Unlisted names have land 0, so they always pass. A reach of at least 1 admits
				// every land-1 creature.
				if (LandOf(name) > reach)
				{
					return false;
				}
			}
			return true;
		}

		internal static string AshenOptions(int tier)
		{
			if (tier <= 0)
			{
				return "Skeleton";
			}
			if (tier == 1)
			{
				return "Skeleton|Draugr";
			}
			if (tier == 2)
			{
				return "Draugr|Skeleton";
			}
			return "Draugr_Elite|Draugr";
		}

		internal static float StarChance(int tier, float strength)
		{
			if (tier <= 0 || strength <= 0f)
			{
				return 0f;
			}
			// Tier 1 gives a share of 0.1, and each further tier adds 0.15, so tier 3 gives 0.4.
			// Strength then multiplies the share, and the result is clamped to the range 0 to 1.
			float share = 0.1f + 0.15f * (tier - 1);
			return Math.Max(0f, Math.Min(1f, share * strength));
		}

		internal static float ExpectedHealth(float chance, int most) => Expected(chance, most, true);
		internal static float ExpectedDamage(float chance, int most) => Expected(chance, most, false);

		private static float Expected(float chance, int most, bool health)
		{
			float sum = 0f;
			float remaining = 1f;
			for (int star = 1; star <= most; star++)
			{
				// This is a geometric chain in which each further star is reached with the chance.
				// The top star takes all the remaining mass, so the shares always sum to 1.
				// Example: chance 0.5 with most 3 gives 0.5, 0.25 and 0.25.
				float share = star < most ? remaining * (1f - chance) : remaining;
				// Health grows by one per star, and damage by a half per star. With the shares
				// above, health comes to 0.5·1 + 0.25·2 + 0.25·3 = 1.75, and damage comes to 0.5·1
				// + 0.25·1.5 + 0.25·2 = 1.375.
				sum += share * (health ? star : 1f + 0.5f * (star - 1));
				remaining *= chance;
			}
			return sum;
		}

		/// <summary>Clamped to the one range both sides are ever held inside.</summary>
		internal static float Clamp(float value)
		{
			// NaN, infinity, zero and negative values all fall back to 1, which is no change,
			// rather than to a bound.
			if (float.IsNaN(value) || float.IsInfinity(value) || value <= 0f)
			{
				return 1f;
			}
			return Math.Max(Least, Math.Min(Most, value));
		}

		/// <summary>
		/// Brings two sides towards each other: each side's health and damage are scaled
		/// towards the geometric mean of both, within <see cref="Least"/> and <see cref="Most"/>.
		/// </summary>
		internal static void Even(float countA, float healthA, float damageA, float countB, float healthB, float damageB,
		    out float hpA, out float dmgA, out float hpB, out float dmgB)
		{
			// A side with zero count, health or damage leaves its factors at 1 instead of dividing
			// by zero.
			hpA = hpB = dmgA = dmgB = 1f;
			float powerA = countA * healthA;
			float powerB = countB * healthB;
			float strikesA = countA * damageA;
			float strikesB = countB * damageB;
			if (powerA > 0f && powerB > 0f)
			{
				// Scaling each side by meet / own power brings both to the same product. Example:
				// powerA 2 and powerB 8 meet at 4, so hpA is 2 and hpB is 0.5, and each side ends
				// at 4.
				float meet = (float)Math.Sqrt(powerA * powerB);
				// Clamp keeps the factor within 0.25 to 4. A gap wider than 16 to 1 is therefore
				// only partly closed, and the two sides stay unequal.
				hpA = Clamp(meet / powerA);
				hpB = Clamp(meet / powerB);
			}
			if (strikesA > 0f && strikesB > 0f)
			{
				float meet = (float)Math.Sqrt(strikesA * strikesB);
				dmgA = Clamp(meet / strikesA);
				dmgB = Clamp(meet / strikesB);
			}
		}

		/// <summary>How much of a blow lands, given what it hits.</summary>
		internal static float HitFactor(float attackerDamage, float victimHealth)
		{
			if (attackerDamage <= 0f || victimHealth <= 0f)
			{
				return 1f;
			}
			return attackerDamage / victimHealth;
		}

		/// <summary>How heavily a side fights, by what it has before it is healed or struck.</summary>
		internal static float Strength(float health, float damage)
		{
			return Math.Max(0f, health) * Math.Max(0f, damage);
		}
	}
}
