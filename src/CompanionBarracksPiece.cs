using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// A barracks piece: its hover text, its use (which opens its rack or the barracks panel) and the edit
/// message the owner of the piece applies.
/// </summary>
internal sealed class CompanionBarracksPiece : MonoBehaviour, Hoverable, Interactable
{
	private ZNetView? _nview;

	private void Awake()
	{
		_nview = this.GetComponent<ZNetView>();
		if (!(_nview != null) || !_nview.IsValid())
		{
			return;
		}

		// The edit message is bound only when the view is valid at wake; a piece whose view is
		// invalid then never answers it.
		_nview.Register<string, string>("MP_BarracksEdit", RPC_Edit);
	} // method Awake

	private void RPC_Edit(long sender, string op, string payload)
	{
		// An edit is applied only on the owner of the piece and only when it comes from the
		// server, so one copy of the record changes.
		if (!(_nview != null) || !_nview.IsValid() || !_nview.IsOwner() || !ConfigSync.FromServer(sender))
		{
			return;
		}
		CompanionBarracks.Apply(_nview.GetZDO(), op, payload);
	} // method RPC_Edit

	// The barracks standing here, or none.
	internal ZDOID Id => _nview != null && _nview.IsValid() ? _nview.GetZDO().m_uid : ZDOID.None;

	// True while the piece and its view are still valid.
	internal bool Standing => this != null && _nview != null && _nview.IsValid();

	// The player who built it, or 0.
	internal long Creator
	{
		get
		{
			var piece = this.GetComponent<Piece>();
			return piece == null ? 0L : piece.GetCreator();
		}
	} // property Creator

	public string GetHoverName()
	{
		var piece = this.GetComponent<Piece>();
		// With no piece name set, the name falls back to the localized barracks token.
		return CompanionJobs.Local(piece != null && !string.IsNullOrEmpty(piece.m_name) ? piece.m_name : Loc.Token("barr_piece_name"));
	} // method GetHoverName

	public string GetHoverText()
	{
		// While the barracks are off or the view is gone, the hover shows only the name, with no
		// use hint.
		if (!CompanionBarracks.On || _nview == null || !_nview.IsValid())
		{
			return GetHoverName();
		}
		string text = GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] " + Loc.T(CompanionSteward.Is(this) ? "stew_open" : "barr_open");
		if (this.GetComponent<CompanionRack>() != null)
		{
			// With a rack here, use opens the rack and the alternate use opens the barracks.
			string open = ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive() ? "$KEY_AltKeys + $KEY_Use" : "$KEY_AltPlace + $KEY_Use";
			// This replaces the plain line built above, since with a rack the plain use opens the
			// rack instead.
			text = GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] " + Loc.T("barr_rack_open") + "\n[<color=yellow><b>" + open + "</b></color>] " + Loc.T("barr_open");
		}
		string count = CompanionBarracks.HoverCount();
		// The count line is added only when HoverCount returns text.
		if (count.Length > 0)
		{
			text += "\n<color=#C8A24A>" + count + "</color>";
		}
		return CompanionJobs.Local(text);
	} // method GetHoverText

	public bool Interact(Humanoid user, bool hold, bool alt)
	{
		// Holding use does nothing here, so one press opens at most one panel.
		if (hold || !CompanionBarracks.On || _nview == null || !_nview.IsValid())
		{
			return false;
		}
		// Only the local player opens it.
		if ((user as Player) is not Player player || player != Player.m_localPlayer)
		{
			return false;
		}
		// A plain use opens the rack, if there is one; the alternate use opens the barracks.
		var rack = this.GetComponent<CompanionRack>();
		if (rack != null && !alt)
		{
			return rack.Open(user);
		}
		// Inside a ward the player has no access to, the use is taken and nothing opens.
		if (!PrivateArea.CheckAccess(this.transform.position))
		{
			// Returning true marks the use as handled, so nothing else reacts to it.
			return true;
		}
		AdminPanel.OpenBarracks(this);
		return true;
	} // method Interact

	public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

	public float GetHoverOffset() => 0f;
} // class CompanionBarracksPiece

/// <summary>
/// Registers the barracks' routed messages when a game starts.
/// </summary>
[HarmonyPatch]
internal static class CompanionBarracksPatches
{
	[HarmonyPostfix]
	[HarmonyPatch(typeof(Game), "Start")]
	private static void RegisterBarracks()
	{
		// Reset on every game start, so nothing from an earlier session carries over before the
		// messages are bound again.
		CompanionBarracks.Known = false;
		CompanionBarracks.Restart();
		var rpc = ZRoutedRpc.instance;
		// Without a routed message instance there is nothing to bind, and the barracks stay silent
		// this session.
		if (rpc == null)
		{
			return;
		}
		try
		{
			rpc.Register<ZPackage>("CysaRa_BarracksAsk", CompanionBarracks.OnAsk);
			rpc.Register<ZPackage>("CysaRa_BarracksList", CompanionBarracks.OnList);
			rpc.Register<ZPackage>("CysaRa_BarracksOrder", CompanionBarracks.OnOrder);
			rpc.Register<ZPackage>("CysaRa_BarracksGone", CompanionBarracks.OnGone);
			rpc.Register<int, int>("CysaRa_BarracksCount", CompanionBarracks.OnCount);
		}
		catch (Exception e)
		{
			Plugin.Log.LogError("Could not set up the barracks messages, so the barracks will not answer this session. " + e.Message);
		}
	} // method RegisterBarracks
} // class CompanionBarracksPatches
