using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// When the server turns it on, a companion regenerates only while it is near a bed and not alerted.
///
/// <para>Away from a bed the game's regeneration is skipped and the companion's hit time is stamped,
/// at most every two seconds; once it is back by a bed the hit time is stamped one more time.</para>
///
/// <para>A bed is a piece with a Bed component on it, in its children or in its parents, a piece with a
/// stone work marker, or a small barracks.</para>
/// </summary>
[HarmonyPatch]
internal static class CompanionBedRest
{
	// Holds "Companions rest in beds", as the server sets it.
	internal static Synced<bool>? NeedsBed;

	// Until the setting is known, nothing stands down.
	internal static bool On => NeedsBed != null && NeedsBed.Value;

	/// <summary>
	/// Shared buffer for the radius search; cleared before and after each use so no piece is held
	/// between calls.
	/// </summary>
	private static readonly List<Piece> Found = new(32);

	// How far from a bed counts as by it.
	private const float Reach = 5f;
	// The share of its maximum health a rest gives back.
	private const float RestShare = 0.02f;
	// Whether the first rest has been logged.
	private static bool _told;
	// How long an answer about whether a companion is by a bed is trusted.
	private static readonly Dictionary<int, KeyValuePair<float, bool>> Seen = new();
	private const float Recheck = 4f;

	// Companions whose hit time was stamped while away from a bed.
	private static readonly HashSet<int> Away = new();
	/// <summary>
	/// DateTime ticks are 100 ns, so 20,000,000 ticks make two seconds.
	/// </summary>
	private const long StampTicks = 20_000_000L; // two seconds

	private static readonly AccessTools.FieldRef<BaseAI, Character> Body =
		SafeAccess.FieldRef<BaseAI, Character>("m_character");
	private static readonly AccessTools.FieldRef<BaseAI, ZNetView> AiView =
		SafeAccess.FieldRef<BaseAI, ZNetView>("m_nview");

	// A Bed component on the piece, below it or above it, a stone work marker, or a small barracks.
	private static bool IsBed(Piece piece)
	{
		if (piece.GetComponentInChildren<Bed>() != null)
		{
			return true;
		}
		if (piece.GetComponentInParent<Bed>() != null)
		{
			return true;
		}
		var marker = piece.GetComponent<WorkMarker>();
		if (marker != null && marker.Stone)
		{
			return true;
		}
		var view = piece.GetComponent<ZNetView>();
		// A piece counts as the small barracks when its prefab hash matches SmallHash.
		return view != null && view.IsValid() && view.GetZDO().GetPrefab() == CompanionBarracks.SmallHash;
	}

	// True if the companion is not alerted and stands within reach of a bed.
	internal static bool Resting(Character character)
	{
		if (character == null)
		{
			return false;
		}
		var ai = character.GetBaseAI();
		if (ai != null && ai.IsAlerted())
		{
			return false;
		}
		Found.Clear();
		Piece.GetAllPiecesInRadius(character.transform.position, Reach, Found);
		bool resting = false;
		foreach (var piece in Found)
		{
			// The distance is checked again, so only a piece whose own position lies within Reach
			// counts.
			if (piece != null && IsBed(piece) &&
				Vector3.Distance(piece.transform.position, character.transform.position) <= Reach)
			{
				resting = true;
				break;
			}
		}
		Found.Clear();
		return resting;
	} // method Resting

	// Gives a resting companion its share of health, and logs the first rest once.
	internal static void Rest(Character character)
	{
		// At RestShare 0.02, a companion with 500 maximum health gets 10 back per rest.
		character.Heal(character.GetMaxHealth() * RestShare, false);
		if (!_told)
		{
			_told = true;
			Plugin.Log.LogInfo("A companion rests by a bed and gets its health back there, as Companions rest in beds asks.");
		}
	} // method Rest

	// Whether one is by a bed, asked of the registry at most once per Recheck.
	private static bool RestingNow(Character character)
	{
		int id = character.GetInstanceID();
		// A cached answer younger than Recheck is reused, so the radius search runs at most once
		// every four seconds per companion.
		if (Seen.TryGetValue(id, out var seen) && Time.time - seen.Key < Recheck)
		{
			return seen.Value;
		}
		// Past 256 entries the whole cache is dropped rather than trimmed; every companion is then
		// looked up afresh.
		if (Seen.Count > 256)
		{
			Seen.Clear();
		}
		bool resting = Resting(character);
		Seen[id] = new KeyValuePair<float, bool>(Time.time, resting);
		return resting;
	} // method RestingNow

	[HarmonyPrefix]
	[HarmonyPatch(typeof(BaseAI), "UpdateRegeneration")]
	private static bool OnlyByBed(BaseAI __instance)
	{
		// With the rule off or the field unreadable, the game's own regeneration runs unchanged.
		if (!On || __instance == null || Body == null)
		{
			return true;
		}
		try
		{
			var character = Body(__instance);
			if (character == null || !CompanionFight.IsCompanion(character))
			{
				return true;
			}
			// When the AI's view field can't be read, the view is taken from the character
			// instead.
			var view = AiView != null ? AiView(__instance) : character.GetComponent<ZNetView>();
			if (RestingNow(character))
			{
				// Back by a bed: the hit time is stamped once more.
				if (Away.Remove(character.GetInstanceID()) && view != null && view.IsValid() && view.IsOwner() && ZNet.instance != null)
				{
					// Only a companion recorded in Away gets this stamp, so it happens once on
					// return, not every tick by a bed.
					view.GetZDO().Set(ZDOVars.s_worldTimeHash, ZNet.instance.GetTime().Ticks);
				}
				return true;
			}
			if (view != null && view.IsValid() && view.IsOwner() && ZNet.instance != null)
			{
				// The hit time is stamped only when it is unset, older than StampTicks or in the future.
				var zdo = view.GetZDO();
				long now = ZNet.instance.GetTime().Ticks;
				long stamped = zdo.GetLong(ZDOVars.s_worldTimeHash, 0L);
				// A stamp ahead of now, such as after a clock jump back, is replaced too, so now -
				// stamped never stays negative.
				if (stamped == 0L || now - stamped >= StampTicks || now < stamped)
				{
					zdo.Set(ZDOVars.s_worldTimeHash, now);
				}
				// Past 256 companions the set is emptied, so some returning companions may miss
				// their last stamp.
				if (Away.Count > 256)
				{
					Away.Clear();
				}
				Away.Add(character.GetInstanceID());
			}
			// Away from a bed the game's regeneration is skipped, even for a non-owner that stamps
			// nothing.
			return false;
		}
		catch (Exception e)
		{
			Plugin.Detail("Companions rest in beds could not check a companion: " + e.Message);
			// On any error the game's regeneration runs, so a failed check never stops healing.
			return true;
		}
	} // method OnlyByBed
} // class CompanionBedRest
