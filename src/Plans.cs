/*
 * Marks a piece as a plan by setting a boolean in its ZDO, then turns the local copy into a ghost
 * and records every change it makes, so that finishing the plan can undo exactly those changes.
 * Ghost records live only on this client and are keyed by Unity instance ID. Tick polls once a
 * second for plans whose marker was cleared on another client and restores them, and it also
 * removes queued ships and carts once this client owns them. Mark must write the marker before
 * calling Apply, and Complete clears the marker before calling Restore. HasAll and Take pay for a
 * plan from a container and from machine chests in range.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content;

// A piece is a plan by a boolean in its ZDO. A plan is drawn with a tinted copy of its materials,
// its solid colliders become triggers, it needs no support, and its scripts other than the
// piece's own core are switched off until it is built. Building it clears the marker and puts
// everything back.
internal static class Plans
{
  internal const string Key = "MP_Plan";

  /// <summary>
  /// Records what Apply changed on one piece, so Restore reverts only those changes.
  /// </summary>
  private sealed class Ghost
  {
    public bool HadSupports;
    public bool HadNoSupportWear;
    public bool HasWear;
    public WearNTear Wear;
    public Piece Piece;
    public bool TookPickable;

    /// <summary>
    /// Each renderer is paired with its original shared-material array, which Restore assigns back
    /// whole.
    /// </summary>
    public List<System.ValueTuple<Renderer, Material[]>> Looks = new List<(Renderer, Material[])>();

    /// <summary>
    /// Holds only the colliders Apply switched, so colliders that were already triggers are never
    /// made solid by Restore.
    /// </summary>
    public List<Collider> MadeTrigger = new List<Collider>();

    /// <summary>
    /// Holds only behaviours that were enabled when Apply ran.
    /// </summary>
    public List<Behaviour> Disabled = new List<Behaviour>();

    /// <summary>
    /// Holds the copies made with new Material. Unmake destroys them; nothing else in this class
    /// frees them.
    /// </summary>
    public List<Material> Made = new List<Material>();
  }

  /// <summary>
  /// Alpha is 0.6. Emission uses Tint * 0.35, which gives (0.1925, 0.2625, 0.35, 0.21).
  /// </summary>
  private static readonly Color Tint = new Color(0.55f, 0.75f, 1f, 0.6f);

  private static readonly Dictionary<int, Ghost> Ghosts = new Dictionary<int, Ghost>();

  /// <summary>
  /// Finished, Dead and Stranded below are reused as scratch or queue lists instead of being
  /// allocated on each pass.
  /// </summary>
  private static readonly List<Piece> Finished = new List<Piece>();

  private static readonly List<int> Dead = new List<int>();

  private static readonly List<Piece> Stranded = new List<Piece>();

  /// <summary>
  /// Flipped by Toggle and forced off whenever plans are disabled in the config.
  /// </summary>
  internal static bool Active;

  private static float _checkAt;

  // Once a second, ghosts whose marker was cleared elsewhere are turned back into real pieces.
  internal static void Tick()
  {
    // Stranded pieces are handled before the config checks, so removals go on even when the config
    // entries are null.
    if (Stranded.Count > 0)
      ClearStranded();
    if (Plugin.PlanModeKey == null || Plugin.BuilderPlansEnabled == null)
      return;
    if (Ghosts.Count > 0 && Time.time >= _checkAt)
    {
      _checkAt = Time.time + 1f;
      RestoreFinished();
    }
    // Turning the feature off ends plan mode, but existing ghosts remain and are still polled
    // above.
    if (!Plugin.BuilderPlansEnabled.Value)
    {
      Active = false;
      return;
    }
    if (Player.m_localPlayer == null)
      return;
    // The key is ignored while chat or the console takes typing.
    if (Chat.instance != null && Chat.instance.HasFocus())
      return;
    if (Console.IsVisible())
      return;
    if (Shortcuts.Down(Plugin.PlanModeKey.Value))
      Toggle();
  }

  internal static bool AnyLoaded => Ghosts.Count > 0;

  internal static bool Allowed =>
    Plugin.BuilderPlansEnabled != null && Plugin.BuilderPlansEnabled.Value;

  internal static void Toggle()
  {
    Player player = Player.m_localPlayer;
    if (player == null)
      return;
    if (!Allowed)
      return;
    Active = !Active;
    player.Message(MessageHud.MessageType.Center,
      Active ? Loc.T("feata_plans_on") : Loc.T("feata_plans_off"));
  }

  // Collects first and acts afterwards, since restoring changes the dictionary being walked.
  private static void RestoreFinished()
  {
    Finished.Clear();
    Dead.Clear();
    foreach (KeyValuePair<int, Ghost> entry in Ghosts)
    {
      Piece piece = entry.Value.Piece;
      // A destroyed piece compares equal to null. Its ghost is dropped, but its material copies
      // are still freed.
      if (piece == null)
      {
        Dead.Add(entry.Key);
        continue;
      }
      ZDO zdo = ZdoOf(piece);
      // When the view is invalid the ZDO is null, and the piece is left as a ghost until a later
      // pass.
      if (zdo != null && !zdo.GetBool(Key))
        Finished.Add(piece);
    }
    foreach (int id in Dead)
    {
      if (Ghosts.TryGetValue(id, out Ghost ghost))
      {
        Ghosts.Remove(id);
        Unmake(ghost);
      }
    }
    foreach (Piece piece in Finished)
      Restore(piece);
  }

  // Destroys the tinted material copies a ghost made.
  private static void Unmake(Ghost ghost)
  {
    foreach (Material mat in ghost.Made)
      if (mat != null)
        UnityEngine.Object.Destroy(mat);
    ghost.Made.Clear();
  }

  private static ZDO ZdoOf(Piece piece)
  {
    ZNetView view = piece != null ? piece.GetComponent<ZNetView>() : null;
    return (view != null && view.IsValid()) ? view.GetZDO() : null;
  }

  internal static bool IsPlan(Piece piece)
  {
    // Returns false for a null piece, a piece with no network view, or a view that is not valid.
    return ZdoOf(piece)?.GetBool(Key) ?? false;
  }

  internal static bool IsPlan(Component c)
  {
    if (c == null)
      return false;
    // Checks the component's own object first and then its parents.
    Piece piece = c.GetComponent<Piece>() ?? c.GetComponentInParent<Piece>();
    return piece != null && IsPlan(piece);
  }

  internal static void Mark(Piece piece)
  {
    ZDO zdo = ZdoOf(piece);
    if (zdo == null)
      return;
    zdo.Set(Key, true);
    Apply(piece);
  }

  internal static void Apply(Piece piece)
  {
    if (piece == null)
      return;
    int id = piece.GetInstanceID();
    // A second Apply on the same instance does nothing, so the originals saved by the first call
    // are never overwritten with tinted copies.
    if (Ghosts.ContainsKey(id))
      return;

    var ghost = new Ghost { Piece = piece };

    // Every material gets a tinted copy; the originals are kept so Restore can put them back.
    foreach (Renderer renderer in piece.GetComponentsInChildren<Renderer>(true))
    {
      // Particle renderers keep their own materials.
      if (renderer == null || renderer is ParticleSystemRenderer)
        continue;
      Material[] original = renderer.sharedMaterials;
      Material[] plan = new Material[original.Length];
      for (int i = 0; i < original.Length; i++)
      {
        // Null slots stay null in the new array, and no copy is recorded for them.
        if (original[i] == null)
          continue;
        Material copy = new Material(original[i]);
        // Shaders without these properties keep their own colour, so those parts are only copied
        // and not tinted.
        if (copy.HasProperty("_Color"))
          copy.SetColor("_Color", Tint);
        if (copy.HasProperty("_EmissionColor"))
          copy.SetColor("_EmissionColor", Tint * 0.35f);
        plan[i] = copy;
        ghost.Made.Add(copy);
      }
      renderer.sharedMaterials = plan;
      ghost.Looks.Add((renderer, original));
    }

    foreach (Collider collider in piece.GetComponentsInChildren<Collider>(true))
    {
      // A non-convex mesh collider cannot be a trigger, so it stays as it is.
      if (collider == null || collider.isTrigger
          || (collider is MeshCollider && !((MeshCollider)collider).convex))
        continue;
      collider.isTrigger = true;
      ghost.MadeTrigger.Add(collider);
    }

    var wear = piece.GetComponent<WearNTear>();
    if (wear != null)
    {
      ghost.HasWear = true;
      ghost.Wear = wear;
      ghost.HadSupports = wear.m_supports;
      ghost.HadNoSupportWear = wear.m_noSupportWear;
      // Both flags are saved before being cleared, and Restore writes the saved values back.
      wear.m_supports = false;
      wear.m_noSupportWear = false;
    }

    // Every script but the piece, its wear, its network view and its transform sync is switched
    // off while the piece is a plan.
    foreach (MonoBehaviour behaviour in piece.GetComponentsInChildren<MonoBehaviour>(true))
    {
      // Behaviours that were already disabled are skipped, so Restore never switches on something
      // that was off before.
      if (behaviour == null || behaviour is Piece || behaviour is WearNTear
          || behaviour is ZNetView || behaviour is ZSyncTransform || !behaviour.enabled)
        continue;
      behaviour.enabled = false;
      ghost.Disabled.Add(behaviour);
    }

    // A pickable is removed outright; the piece is rebuilt when the plan is finished.
    foreach (Pickable pickable in piece.GetComponentsInChildren<Pickable>(true))
    {
      // A Pickable is also a MonoBehaviour and was added to Disabled above. It is taken off that
      // list because it is destroyed, and TookPickable later makes Restore rebuild the piece.
      ghost.Disabled.Remove(pickable);
      UnityEngine.Object.Destroy(pickable);
      ghost.TookPickable = true;
    }

    Ghosts[id] = ghost;
  }

  private static void Restore(Piece piece)
  {
    int id = piece.GetInstanceID();
    if (!Ghosts.TryGetValue(id, out Ghost ghost))
      return;
    // The entry is removed first, so a repeated Restore returns early.
    Ghosts.Remove(id);

    foreach ((Renderer renderer, Material[] original) in ghost.Looks)
      if (renderer != null)
        renderer.sharedMaterials = original;
    Unmake(ghost);

    foreach (Collider collider in ghost.MadeTrigger)
      if (collider != null)
        collider.isTrigger = false;

    // WearNTear is looked up again rather than read from ghost.Wear.
    var wear = piece.GetComponent<WearNTear>();
    if (ghost.HasWear && wear != null)
    {
      wear.m_supports = ghost.HadSupports;
      wear.m_noSupportWear = ghost.HadNoSupportWear;
    }

    foreach (Behaviour behaviour in ghost.Disabled)
      if (behaviour != null)
        behaviour.enabled = true;

    if (ghost.TookPickable)
      Respawn(piece);
  }

  private static void Respawn(Piece piece)
  {
    PieceRespawn.Rebuild(piece.GetComponent<ZNetView>());
  }

  /// <summary>
  /// Overrides m_supports on every live ghost. Restore later writes back the value saved by Apply,
  /// whatever this set.
  /// </summary>
  internal static void LetPlansHoldPlans(bool hold)
  {
    foreach (Ghost ghost in Ghosts.Values)
      if (ghost.HasWear && ghost.Wear != null)
        ghost.Wear.m_supports = hold;
  }

  public static void Complete(Piece piece)
  {
    ZDO zdo = ZdoOf(piece);
    if (zdo == null)
      return;
    ZNetView view = piece.GetComponent<ZNetView>();
    // Ownership is claimed before the marker is written.
    if (view != null && view.IsValid() && !view.IsOwner())
      view.ClaimOwnership();
    zdo.Set(Key, false);
    // The local copy is restored at once. Other clients see the cleared marker through
    // RestoreFinished within about a second.
    Restore(piece);
    piece.m_placeEffect.Create(piece.transform.position, piece.transform.rotation);
  }

  internal static bool Moves(Piece piece)
  {
    return piece != null
      && (piece.GetComponent<Ship>() != null || piece.GetComponent<Vagon>() != null);
  }

  // Freezes the piece's bodies and queues it to be taken away once this client owns it.
  internal static void Strand(Piece piece)
  {
    if (piece == null || Stranded.Contains(piece))
      return;
    // Only bodies that are not kinematic are stopped and frozen.
    foreach (Rigidbody body in piece.GetComponentsInChildren<Rigidbody>())
      if (body != null && !body.isKinematic)
      {
        body.linearVelocity = Vector3.zero;
        body.angularVelocity = Vector3.zero;
        body.isKinematic = true;
      }
    Stranded.Add(piece);
  }

  private static void ClearStranded()
  {
    // Iterates backwards so RemoveAt does not skip entries.
    for (int i = Stranded.Count - 1; i >= 0; i--)
    {
      Piece piece = Stranded[i];
      ZNetView view = piece != null ? piece.GetComponent<ZNetView>() : null;
      if (view == null || !view.IsValid())
      {
        Stranded.RemoveAt(i);
        continue;
      }
      // A piece owned by another client stays queued until ownership arrives or its view goes
      // invalid.
      if (!view.IsOwner() || ZNetScene.instance == null)
        continue;
      Stranded.RemoveAt(i);
      Plugin.Log.LogInfo("Took away a " + Utils.GetPrefabName(piece.gameObject) +
        " at " + piece.transform.position.ToString("F0") + " that was placed as a plan. A ship" +
        " or cart cannot be a plan: it sank through the ground and kept coming back, and as a" +
        " plan it cost nothing.");
      ZNetScene.instance.Destroy(piece.gameObject);
    }
  }

  /// <summary>
  /// Drops the ghost record and frees its materials without reverting the renderers, colliders or
  /// scripts.
  /// </summary>
  internal static void Forget(Piece piece)
  {
    if (piece != null && Ghosts.TryGetValue(piece.GetInstanceID(), out Ghost ghost))
    {
      Ghosts.Remove(piece.GetInstanceID());
      Unmake(ghost);
    }
  }

  /// <summary>
  /// For requirements of 5 and 2 of two items this gives "5 &lt;item&gt;, 2 &lt;item&gt;" with
  /// localized names, and it skips empty or zero requirements.
  /// </summary>
  internal static string Needs(Piece piece)
  {
    var parts = new System.Collections.Generic.List<string>();
    foreach (Piece.Requirement req in piece.m_resources)
    {
      if (req == null || req.m_resItem == null || req.m_amount <= 0)
        continue;
      string item = req.m_resItem.m_itemData.m_shared.m_name;
      parts.Add(req.m_amount + " " + (Localization.instance != null
        ? Localization.instance.Localize(item) : item));
    }
    return string.Join(", ", parts);
  }

  // Whether the bag and the machine chests in range hold everything the plan needs.
  internal static bool HasAll(Piece piece, Container bag, float chestRange, out string missing)
  {
    missing = null;
    Inventory inv = bag != null ? bag.GetInventory() : null;
    foreach (Piece.Requirement req in piece.m_resources)
    {
      if (req == null || req.m_resItem == null || req.m_amount <= 0)
        continue;
      string item = req.m_resItem.m_itemData.m_shared.m_name;
      // For example, a need of 10 against 4 in the bag and 3 in machine chests sets missing to "3
      // <item>" and returns at this first shortfall.
      int have = (inv?.CountItems(item) ?? 0)
        + Nearby.MachineCount(piece.transform.position, chestRange, item);
      if (have < req.m_amount)
      {
        missing = (req.m_amount - have) + " " + (Localization.instance != null
          ? Localization.instance.Localize(item) : item);
        return false;
      }
    }
    return true;
  }

  // Takes from the bag first and then the machine chests in range, and removes nothing unless
  // every requirement can be covered.
  internal static bool Take(Piece piece, Container bag, float chestRange)
  {
    // Checks everything first, so nothing is removed when any requirement falls short.
    if (!HasAll(piece, bag, chestRange, out string missing))
      return false;
    Inventory inv = bag != null ? bag.GetInventory() : null;
    foreach (Piece.Requirement req in piece.m_resources)
    {
      if (req == null || req.m_resItem == null || req.m_amount <= 0)
        continue;
      string item = req.m_resItem.m_itemData.m_shared.m_name;
      int left = req.m_amount;
      if (inv != null)
      {
        int mine = Mathf.Min(left, inv.CountItems(item));
        if (mine > 0)
        {
          inv.RemoveItem(item, mine);
          left -= mine;
        }
      }
      if (left > 0)
        left -= Nearby.MachineTake(piece.transform.position, chestRange, item, left);
      // A shortfall here is only logged. The method still returns true, and the caller goes on to
      // build.
      if (left > 0)
        Plugin.Log.LogWarning("A plan came up " + left + " " + item +
          " short while being built; the chest emptied under the builder.");
    }
    return true;
  }
}
