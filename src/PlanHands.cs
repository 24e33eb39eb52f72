using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Caches and helpers for building a plan by hand; all state is per local process and assumes one
/// player is asked about at a time.
/// </summary>
internal static class PlanHands
{
  private static int _mask;
  private static Piece _held;
  private static Player _heldFor;
  private static float _heldUntil;

  /// <summary>
  /// Hover text is rebuilt every frame, so the raycast result is held for 0.1 s per player; a
  /// different player or an expired window runs Aimed again.
  /// </summary>
  internal static Piece AimedHeld(Player player)
  {
    float now = Time.time;
    if (player == _heldFor && now < _heldUntil)
      return _held != null ? _held : null;
    _heldFor = player;
    _heldUntil = now + 0.1f;
    _held = Aimed(player);
    return _held;
  }

  private static readonly RaycastHit[] Hits = new RaycastHit[32];

  private static readonly HoverCache Described = new HoverCache();

  /// <summary>
  /// The description counts inventory and chests, so it is rebuilt at most every half second for
  /// the same piece and player.
  /// </summary>
  internal static string DescribeHeld(Piece piece, Player player)
  {
    if (!Described.Fresh(piece, player))
      Described.Keep(piece, player, Describe(piece, player), 0.5f);
    return Described.Line;
  }

  /// <summary>
  /// Called after a build so the next hover shows the finished piece's state rather than a cached
  /// plan line.
  /// </summary>
  internal static void Forget()
  {
    _heldFor = null;
    _held = null;
    Described.Forget();
  }

  private static string Local(string text)
  {
    return Localization.instance != null ? Localization.instance.Localize(text) : text;
  }

  private static bool FromChests =>
    Plugin.CraftFromNearbyChests != null && Plugin.CraftFromNearbyChests.Value;

  /// <summary>
  /// Counts the inventory plus, when chest crafting is on, chests within range of the plan's
  /// position rather than the player's.
  /// </summary>
  private static int Have(Player player, string name, Vector3 at)
  {
    int count = player.GetInventory()?.CountItems(name) ?? 0;
    if (FromChests)
      count += CraftReserve.Count(at, Plugin.ChestSearchRange.Value, name);
    return count;
  }

  private static bool Free(Player player)
  {
    return (Plugin.FreeBuilding != null && Plugin.FreeBuilding.Value) || player.NoCostCheat();
  }

  // Raycast down the crosshair the way Player.UpdatePlacementGhost does, but with no hover check,
  // so a plan is found while a real piece stands in front of it. Returns null when a piece in the
  // world is nearer than the plan, so ordinary building is untouched.
  internal static Piece Aimed(Player player)
  {
    if (player == null || GameCamera.instance == null || player.IsDead() || player.InPlaceMode())
      return null;

    // The mask is built once; a zero mask marks it as not built yet.
    if (_mask == 0)
      _mask = LayerMask.GetMask("item", "piece", "piece_nonsolid", "Default", "static_solid",
        "Default_small", "terrain", "vehicle");
    Transform cam = GameCamera.instance.transform;
    // Reach is measured from the camera, which sits behind the eye, so the eye-to-camera gap is
    // added; capped at 50 units.
    float range = Mathf.Min(50f,
      Vector3.Distance(player.GetEyePoint(), cam.position) + player.m_maxInteractDistance + 0.01f);
    // Triggers are included because a plan's colliders are turned into triggers; only the first 32
    // hits are seen.
    int n = Physics.RaycastNonAlloc(cam.position, cam.forward, Hits, range, _mask,
      QueryTriggerInteraction.Collide);
    Piece found = null;
    float plan = float.MaxValue;
    float other = float.MaxValue;
    for (int i = 0; i < n; i++)
    {
      RaycastHit hit = Hits[i];
      Collider c = hit.collider;
      // Skips the player's own body so it cannot block the ray.
      if (c == null || (c.attachedRigidbody != null
          && c.attachedRigidbody.gameObject == player.gameObject))
        continue;
      Piece piece = c.GetComponentInParent<Piece>();
      if (piece != null && Plans.IsPlan(piece))
      {
        if (hit.distance < plan)
        {
          plan = hit.distance;
          found = piece;
        }
        continue;
      }
      // Triggers other than plans never count as blocking, so trigger volumes in front of a plan
      // do not hide it.
      if (!c.isTrigger && hit.distance < other)
        other = hit.distance;
    }
    // A tie in distance keeps the plan; any solid hit strictly nearer wins and leaves normal
    // interaction alone.
    if (found == null || plan > other)
      return null;

    // The reach check uses the eye point, so a plan within ray range can still be too far from the
    // eye, as in ordinary interaction.
    if (Vector3.Distance(player.GetEyePoint(), cam.position + cam.forward * plan)
        > player.m_maxInteractDistance)
      return null;
    return found;
  }

  // Runs every frame: Use pressed with nothing hovered builds the plan under the crosshair.
  internal static void Tick()
  {
    Player player = Player.m_localPlayer;
    // A hovered interactable keeps the press, so doors or chests in front of a plan still work.
    if (player == null || player.GetHoverObject() != null
        || (!Keys.ButtonDown("Use") && !Keys.ButtonDown("JoyUse")))
      return;
    if (Ui.Busy())
      return;
    Piece piece = Aimed(player);
    if (piece != null)
      TryBuild(piece, player);
  }

  // The hover line for a plan: what it needs, what is missing, and how to build it.
  internal static string Describe(Piece piece, Player player)
  {
    // A site describes itself through BuildSites.
    SiteBoard site = BuildSites.On ? BuildSites.BoardOf(piece) : null;
    if (site != null)
      return BuildSites.Describe(site, player);

    List<string> needs = new List<string>();
    foreach (Piece.Requirement req in piece.m_resources)
    {
      if (req == null || req.m_resItem == null || req.m_amount <= 0)
        continue;
      string item = req.m_resItem.m_itemData.m_shared.m_name;
      int have = Have(player, item, piece.transform.position);
      string line = Loc.T("feata_plan_need_line", req.m_amount, Local(item));
      // Shortfalls are only shown in red when building is not free.
      if (have < req.m_amount && !Free(player))
        line += "  <color=#E0533A>" + Loc.T("feata_plan_have", have) + "</color>";
      needs.Add(line);
    }

    string line1 = "<color=#8CC4FF>" + Loc.T("feata_plan_title") + "</color>: "
      + Local(piece.m_name);
    if (needs.Count > 0)
      line1 += "\n<size=16>" + Loc.T("feata_plan_needs", string.Join(", ", needs)) + "</size>";

    return line1
      + "\n[<color=yellow><b>" + Local("$KEY_Use") + "</b></color>] "
      + Loc.T("feata_plan_build_yourself") + "\n<size=14><color=#9A9187>"
      + Loc.T("feata_plan_or_leave") + "</color></size>";
  }

  // Turns the plan into the finished piece, paying from the inventory first and then from nearby
  // chests. Nothing is taken unless every requirement is covered.
  internal static bool TryBuild(Piece piece, Player player)
  {
    if (piece == null || player == null || !Plans.IsPlan(piece))
      return false;
    // A plan that belongs to a build site is delivered through the site.
    SiteBoard site = BuildSites.On ? BuildSites.BoardOf(piece) : null;
    if (site != null)
    {
      Forget();
      return BuildSites.Deliver(site, player);
    }
    Vector3 at = piece.transform.position;
    // The station is only required when the world does not have the no-workbench global key; a
    // missing zone system counts as the key being absent.
    if (piece.m_craftingStation != null
        && !CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, at)
        && (ZoneSystem.instance == null
          || !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench)))
    {
      player.Message(MessageHud.MessageType.Center, Loc.T("feata_plan_need_station",
        Local(piece.m_craftingStation.m_name)));
      return false;
    }
    // The same ward check the ordinary placement ghost runs.
    if (!PrivateArea.CheckAccess(at, 0f, true, false))
      return false;
    var zdo = piece.GetComponent<ZNetView>();
    if (zdo == null || !zdo.IsValid())
      return false;
    // The plan marker lives in the ZDO, so ownership is claimed before it is changed.
    if (!zdo.IsOwner())
      zdo.ClaimOwnership();
    // Checked again after claiming ownership, since the marker may have been cleared meanwhile.
    if (!Plans.IsPlan(piece))
      return false;

    if (!Free(player))
    {
      // First pass only counts, so a missing item stops the build before anything is removed.
      foreach (Piece.Requirement req in piece.m_resources)
      {
        if (req == null || req.m_resItem == null || req.m_amount <= 0)
          continue;
        string item = req.m_resItem.m_itemData.m_shared.m_name;
        int have = Have(player, item, at);
        if (have < req.m_amount)
        {
          player.Message(MessageHud.MessageType.Center,
            Loc.T("feata_plan_not_enough", Local(item), have, req.m_amount));
          return false;
        }
      }

      Inventory inv = player.GetInventory();
      foreach (Piece.Requirement req in piece.m_resources)
      {
        if (req == null || req.m_resItem == null || req.m_amount <= 0)
          continue;
        string item = req.m_resItem.m_itemData.m_shared.m_name;
        int left = req.m_amount;

        if (inv != null)
        {
          // Inventory is drained first, up to what it holds; e.g. need 10, carry 4, so 4 come from
          // the bag and 6 from chests.
          int mine = Mathf.Min(left, inv.CountItems(item));
          if (mine > 0)
          {
            inv.RemoveItem(item, mine);
            left -= mine;
          }
        }

        if (left > 0 && FromChests)
          left -= CraftReserve.Take(at, Plugin.ChestSearchRange.Value, item, left);
      }
    }

    // Completes even if chests returned less than asked; the count pass above is the only guard.
    Plans.Complete(piece);
    Forget();
    player.Message(MessageHud.MessageType.TopLeft,
      Loc.T("feata_plan_built", Local(piece.m_name)));
    return true;
  }
}

[HarmonyPatch]
internal static class PlanHandsPatches
{
  // Shows the plan's line in the crosshair hover text while one is aimed at.
  [HarmonyPostfix]
  [HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
  private static void PlanHoverText(Hud __instance, Player player)
  {
    if (!Plans.AnyLoaded || __instance == null || player == null || __instance.m_hoverName == null)
      return;
    Piece piece = PlanHands.AimedHeld(player);
    if (piece != null)
      __instance.m_hoverName.text = PlanHands.DescribeHeld(piece, player);
  }

  // Aim at a plan, press Use, build it. Prefixed so the game's own interaction never sees a click
  // that is meant for the plan.
  [HarmonyPrefix]
  [HarmonyPatch(typeof(Player), "Interact", new System.Type[] { typeof(GameObject), typeof(bool), typeof(bool) })]
  private static bool BuildPlanByHand(Player __instance, GameObject go, bool hold)
  {
    // Hold-interact and other players' calls go through untouched.
    if (hold || __instance != Player.m_localPlayer)
      return true;
    Piece piece = PlanHands.Aimed(__instance);
    // Falls back to the object the game itself resolved, in case the crosshair raycast missed the
    // plan.
    if (piece == null && go != null)
    {
      Piece hit = go.GetComponentInParent<Piece>();
      if (hit != null && Plans.IsPlan(hit))
        piece = hit;
    }
    if (piece == null)
      return true;
    PlanHands.TryBuild(piece, __instance);
    // Returning false stops the game's own Interact for this press, even when TryBuild fails.
    return false;
  }
}
