/*
 * Wraps the game's placement update for the local player alone, calling DragBuild.Before ahead of
 * it and DragBuild.After once it returns, hides the ghost while dragging, hands each piece given a
 * creator to DragBuild while it is capturing, and clears drag state on network shutdown.
 */
using HarmonyLib;

namespace CysaRa.Content;

[HarmonyPatch]
internal static class DragBuildPatches
{
	/// <summary>
	/// High priority puts this prefix ahead of most other prefixes on the same method.
	/// </summary>
	[HarmonyPrefix]
	[HarmonyPriority(Priority.High)]
	[HarmonyPatch(typeof(Player), "UpdatePlacement")]
	private static void BeforePlacement(Player __instance, bool takeInput)
	{
		if (__instance != null && __instance == Player.m_localPlayer) DragBuild.Before(__instance, takeInput);
	}

	[HarmonyPostfix]
	[HarmonyPatch(typeof(Player), "UpdatePlacement")]
	private static void AfterPlacement(Player __instance)
	{
		if (__instance != null && __instance == Player.m_localPlayer) DragBuild.After(__instance);
	}

	// Right after Valheim has done its own ghost update, only while dragging.
	[HarmonyPostfix]
	[HarmonyPriority(Priority.Last)]
	[HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
	private static void HideTheGhostWhileDragging(Player __instance)
	{
		if (__instance != null && __instance == Player.m_localPlayer && DragBuild.Dragging) DragBuild.HideGhost(__instance);
	}

	[HarmonyPostfix]
	[HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
	private static void CatchTheDraggedPiece(Piece __instance)
	{
		// Every piece given a creator passes through here, so only pieces set while DragBuild is
		// capturing are handed over.
		if (DragBuild.Capturing) DragBuild.Caught(__instance);
	}

	[HarmonyPrefix]
	[HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
	private static void ForgetOnShutdown() => DragBuild.Forget();
}
