using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// A shipyard set down in the world. It keeps the build plan of the hull laid inside it,
/// draws that hull's frame, lays parts of it for the player, and knows where a finished
/// hull goes into the water.
/// </summary>
internal sealed class ShipyardPiece : MonoBehaviour, Hoverable, Interactable
{
    internal ZNetView View;

    private WearNTear _wear;
    private GameObject _frame;
    private string _shown;
    private float _nextLook, _nextLay;

    /// <summary>Size of the build puff, and the least time between two of them.</summary>
    internal const float LayPuffScale = 0.35f, LayEffectGap = 0.4f;

    internal bool Placed => View != null && View.IsValid();

    private void Awake()
    {
        View = GetComponent<ZNetView>();
        // A yard with no view or ZDO, such as a build-ghost, registers nothing and is never added
        // to the yard list.
        if (View == null || View.GetZDO() == null) return;

        ShipyardShip.KeepVanillaSize(transform, View);

        // RPCs are registered on this yard's view, so requests and replies reach the yard that
        // holds the build.
        View.Register<ZPackage>("MP_Shipyard", (long sender, ZPackage pkg) => Shipyard.OnYardRpc(this, sender, pkg));
        View.Register<ZPackage>("MP_ShipyardReply", (long sender, ZPackage pkg) => Shipyard.OnReply(sender, pkg));

        _wear = GetComponent<WearNTear>();
        if (_wear != null) _wear.m_onDestroyed += OnWrecked;
        Shipyard.Add(this);
    }

    private void OnDestroy() => Shipyard.Remove(this);

    /// <summary>A wrecked yard drops what was paid into it and forgets its build.</summary>
    private void OnWrecked()
    {
        // Only the owner of the ZDO drops the paid materials and clears the build, so the ledger
        // is paid back once and not once per client.
        if (View == null || !View.IsValid() || !View.IsOwner()) return;
        ZDO zdo = View.GetZDO();
        Shipyard.DropLedger(zdo.GetString("MP_sy_paid", ""), transform.position + Vector3.up);
        // Emptying the ledger right after the drop keeps a second destroy call from paying it back
        // again.
        zdo.Set("MP_sy_paid", "");
        zdo.Set("MP_sy_build", "");
    }

    /// <summary>The build laid in this yard, or nothing.</summary>
    internal Shipyard.Plan Plan() => Placed ? Shipyard.ReadPlan(View.GetZDO().GetString("MP_sy_build", "")) : null;

    /// <summary>The stored build of this yard, as text.</summary>
    internal string BuildText => Placed ? View.GetZDO().GetString("MP_sy_build", "") : "";

    /// <summary>
    /// Twice a second, redraws the frame when the stored build has changed.
    /// </summary>
    private void Update()
    {
        // Looking every 0.5 s keeps the ZDO string compare and any rebuild off most frames.
        if (!Placed || Time.time < _nextLook) return;
        _nextLook = Time.time + 0.5f;

        // With the Shipyard off, the yard acts as if no build were stored, so the frame is taken
        // down.
        string describe = Shipyard.On ? BuildText : "";
        if (describe == _shown) return;
        _shown = describe;

        // The frame is redrawn only when the stored text has changed, and on a failure _shown
        // still takes the new text, so a broken plan is not retried until it changes.
        try { Redraw(Shipyard.ReadPlan(describe)); }
        catch (System.Exception err)
        {
            if (!_toldFrame) { _toldFrame = true; Plugin.Log.LogWarning("The Shipyard could not draw a ship frame, so the frame stays hidden. Building it still works. " + err.Message); }
        }
        ShipyardPanel.Changed();
    }

    private void Redraw(Shipyard.Plan plan)
    {
        if (_frame != null) { Destroy(_frame); _frame = null; }
        // A headless server draws no frame.
        if (plan == null || Jotunn.Managers.GUIManager.IsHeadless()) return;

        _frame = new GameObject("MP_ShipFrame");
        _frame.transform.SetParent(transform, false);
        ShipyardFrame.Build(_frame.transform, plan);

        // One hover box over the frame, pointing back at this yard.
        GameObject hover = new GameObject("MP_ShipFrameHover") { layer = LayerMask.NameToLayer("piece_nonsolid") };
        hover.transform.SetParent(_frame.transform, false);
        hover.transform.localPosition = ShipyardFrame.HoverCentre(plan.Hull);
        hover.AddComponent<BoxCollider>().size = ShipyardFrame.HoverSize(plan.Hull);
        hover.AddComponent<ShipyardFrameHover>().Yard = this;
    }

    private static bool _toldFrame;

    /// <summary>
    /// Where a finished hull is set in the water, and which way it faces — along the yard.
    /// </summary>
    internal void Berth(Shipyard.Hull hull, out Vector3 position, out Quaternion rotation)
    {
        position = transform.TransformPoint(ShipyardFrame.BerthLocal(hull));
        // The hull sits at the water level, or at 30 when there is no ZoneSystem.
        position.y = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
        Vector3 fwd = transform.forward; fwd.y = 0f;
        // When the yard faces almost straight up or down, its flattened forward is near zero, so
        // world forward is used.
        rotation = Quaternion.LookRotation(fwd.sqrMagnitude > 0.001f ? fwd.normalized : Vector3.forward, Vector3.up);
    }

    /// <summary>
    /// Why a finished hull cannot be launched from this yard, as a text key, or null when it can.
    /// </summary>
    internal string LaunchProblem(Shipyard.Hull hull)
    {
        Vector3 at; Quaternion rot;
        Berth(hull, out at, out rot);

        if (ZoneSystem.instance != null)
        {
            float water = ZoneSystem.instance.m_waterLevel;

            // The end of the slip must not sit too high above the water.
            if (transform.TransformPoint(new Vector3(0f, ShipyardFrame.Floor, ShipyardPiece.SlipAboveWater + Shipyard.SlipLength)).y - water > SlipAboveWater)
                return "shipyard_slip_high";

            if (water - ZoneSystem.instance.GetGroundHeight(at) < hull.Draft)
                return "shipyard_no_water";
            // A second depth check behind the berth: LayEffectGap (0.4) serves as the fraction.
            // For a 10 m hull with 1 m draft, this tests 4 m back and needs 0.4 m of water.
            Vector3 stem = at - rot * Vector3.forward * (hull.Length * LayEffectGap);
            if (water - ZoneSystem.instance.GetGroundHeight(stem) < hull.Draft * LayEffectGap)
                return "shipyard_no_water";
        }

        if (Docked() != null) return "shipyard_berth_taken";
        return null;
    }

    /// <summary>The finished hull already in the berth, or nothing.</summary>
    internal Ship Docked()
    {
        if (!Placed) return null;
        // The search runs along the yard's local z, from just behind the yard to past the end of
        // the slip plus the longest hull and a 4 m margin.
        float from = -1.5f;
        float until = ShipyardPiece.SlipAboveWater + Shipyard.SlipLength + Shipyard.LongestHull + 4f;
        float nearTo = ShipyardPiece.SlipAboveWater + Shipyard.SlipLength + Shipyard.LongestHull * 0.5f + ShipyardPiece.SlipAboveWater;

        Ship best = null;
        float score = float.MaxValue;
        foreach (IMonoUpdater updater in Ship.Instances)
        {
            Ship ship = updater as Ship;
            if (ship == null || Shipyard.HullForPrefab(Utils.GetPrefabName(ship.gameObject)) == null) continue;
            Vector3 local = transform.InverseTransformPoint(ship.transform.position);
            if (local.z < from || local.z > until || Mathf.Abs(local.x) > 6f) continue;
            // Sideways offset weighs four times as much as distance along the slip. Among hulls in
            // the box, the one nearest to nearTo wins.
            float weight = Mathf.Abs(local.x) + Mathf.Abs(local.z - nearTo) * 0.25f;
            if (weight < score) { best = ship; score = weight; }
        }
        return best;
    }

    public string GetHoverText()
    {
        string head = Loc.T("shipyard_title");
        if (!Shipyard.On) return head + "\n" + Loc.T("shipyard_off");
        if (!PrivateArea.CheckAccess(transform.position, 0f, false, false)) return Shipyard.Localize(head + "\n$piece_noaccess");

        Shipyard.Plan plan = Plan();
        if (plan != null)
        {
            head += "\n" + Loc.T("shipyard_hover_progress", Loc.T("shipyard_hull_" + plan.Hull.Key), Mathf.RoundToInt(Shipyard.Progress(plan) * 100f));
        }
        head += "\n[<color=yellow><b>$KEY_Use</b></color>] " + Loc.T("shipyard_open");
        return Shipyard.Localize(head);
    }

    public float GetHoverOffset() => 0f;

    public string GetHoverName() => Loc.T("shipyard_title");

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        Player player = user as Player;
        // A hold does nothing on the yard itself, and only the local player opens the window.
        if (hold || player == null || player != Player.m_localPlayer || !Placed) return false;
        if (!Shipyard.On) { player.Message(MessageHud.MessageType.Center, Loc.T("shipyard_off")); return false; }
        if (!PrivateArea.CheckAccess(transform.position, 0f, true)) return false;
        ShipyardPanel.Open(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    // --- laying parts of the hull ----------------------------------------------------

    /// <summary>How far the slip sits above the water, in metres.</summary>
    internal const float SlipAboveWater = 1.5f;

    private static float _lastLayEffect = -10f;

    /// <summary>One small puff of "being built", taken from the wooden beam's place effect,
    /// at most once every <see cref="LayEffectGap"/> seconds. Its sounds are kept, and of the
    /// rest only one effect that is not a light.</summary>
    internal static void PlayLay(Vector3 position)
    {
        try
        {
            // The gap is shared by every yard, since _lastLayEffect is static.
            if (Time.time - _lastLayEffect < LayEffectGap) return;
            _lastLayEffect = Time.time;

            if (_layEffect == null)
            {
                GameObject marker = Jotunn.Managers.PrefabManager.Instance.GetPrefab("wood_beam");
                Piece template = marker != null ? marker.GetComponent<Piece>() : null;
                _layEffect = CalmCopy(template != null ? template.m_placeEffect : null);
            }
            _layEffect.Create(position, Quaternion.identity, null, LayPuffScale);
        }
        catch (System.Exception) { _layEffect = new EffectList(); }   // nothing to play, and nothing to complain about
    }

    private static EffectList _layEffect;

    private static EffectList CalmCopy(EffectList source)
    {
        EffectList calm = new EffectList();
        if (source == null || source.m_effectPrefabs == null) return calm;

        // Keep every sound, and at most one other effect, which must not be a light.
        System.Collections.Generic.List<EffectList.EffectData> kept = new System.Collections.Generic.List<EffectList.EffectData>();
        bool seenFlash = false;
        foreach (EffectList.EffectData effect in source.m_effectPrefabs)
        {
            if (effect == null || effect.m_prefab == null || !effect.m_enabled) continue;
            bool sound = effect.m_prefab.GetComponentInChildren<ZSFX>(true) != null || effect.m_prefab.GetComponentInChildren<AudioSource>(true) != null;
            bool flash = effect.m_prefab.GetComponentInChildren<Light>(true) != null;
            // A sound is always kept. After the first non-sound effect is kept, every other
            // non-sound is dropped, and any light is dropped.
            if (!sound && (flash || seenFlash)) continue;

            // Only non-sound effects take the scale, so LayPuffScale shrinks the visual puff and
            // leaves sounds unscaled.
            kept.Add(new EffectList.EffectData { m_prefab = effect.m_prefab, m_enabled = true, m_variant = effect.m_variant, m_randomRotation = effect.m_randomRotation, m_scale = !sound });
            seenFlash |= !sound;
        }
        calm.m_effectPrefabs = kept.ToArray();
        return calm;
    }

    /// <summary>
    /// Lays one unit of the next part of the build, or says why nothing is left to lay
    /// unless <paramref name="quiet"/>.
    /// </summary>
    internal bool LayNext(Player player, bool quiet)
    {
        Shipyard.Plan plan = Plan();
        if (plan == null || player == null) return false;

        int slot = Shipyard.NextSlot(plan);
        if (slot < 0)
        {
            if (!quiet) player.Message(MessageHud.MessageType.Center, Loc.T(Shipyard.Complete(plan) ? "shipyard_ready" : "shipyard_not_done"));
            return false;
        }

        return Lay(player, plan, slot, 1, quiet);
    }

    /// <summary>
    /// Pays for up to <paramref name="count"/> units of one slot and sends them to the yard.
    /// </summary>
    internal bool Lay(Player player, Shipyard.Plan plan, int slot, int count, bool quiet)
    {
        // The caller must pass a slot in range for plan.Choice and plan.Done, as NextSlot gives.
        Shipyard.Part part = Shipyard.PartOf(plan.Hull, slot, plan.Choice[slot]);
        string blocked = Shipyard.Locked(player, part);
        if (blocked != null)
        {
            if (!quiet) player.Message(MessageHud.MessageType.Center, blocked);
            return false;
        }

        // Never more than the slot still needs.
        int remaining = Shipyard.Units(plan.Hull, slot, plan.Choice[slot]) - plan.Done[slot];
        // For example, a slot of 8 units with 6 done lets at most 2 through, whatever is asked.
        count = Mathf.Min(count, remaining);

        if (count <= 0) return false;

        string pulled;
        if (!Shipyard.Pay(player, plan.Hull, part, count, out pulled)) return false;

        // Paid items are sent with the request, in pulled, so the yard can record them in its
        // ledger.
        Shipyard.Send(View, 3, slot, count, "", pulled);
        if (ShipKit.SailingLevel(player) >= 0) player.RaiseSkill(MidgardSkills.Sailing, 0.5f * count);
        PlayLay(transform.TransformPoint(ShipyardFrame.HoverCentre(plan.Hull)));   // the puff is at the hull, not under the hand
        return true;
    }

    /// <summary>
    /// Lays slot after slot for as long as the player may and can pay, then says how much
    /// went in, or why nothing did.
    /// </summary>
    internal void LayAll(Player player)
    {
        Shipyard.Plan plan = Plan();
        if (plan == null || player == null) return;

        int count = 0;
        // At most 64 rounds, so a slot that never fills cannot loop forever.
        for (int guard = 0; guard++ < 64; )
        {
            int slot = Shipyard.NextSlot(plan);
            if (slot < 0) break;

            Shipyard.Part part = Shipyard.PartOf(plan.Hull, slot, plan.Choice[slot]);
            if (Shipyard.Locked(player, part) != null) break;

            int remaining = Shipyard.Units(plan.Hull, slot, plan.Choice[slot]) - plan.Done[slot];
            int laid = Shipyard.Affordable(player, plan.Hull, part, remaining);
            if (laid <= 0 || !Lay(player, plan, slot, laid, quiet: true)) break;
            // Done is bumped on this local copy only, so NextSlot moves on before the yard's reply
            // updates the ZDO.
            plan.Done[slot] += laid;
            count += laid;
            // Stopping here keeps the loop from moving to a later slot while this one is still
            // unfinished.
            if (laid < remaining) break;   // out of materials
        }

        // When nothing was laid, the message gives either the lock reason or the cost of one unit.
        if (count == 0)
        {
            int slot = Shipyard.NextSlot(plan);
            if (slot >= 0)
            {
                Shipyard.Part part = Shipyard.PartOf(plan.Hull, slot, plan.Choice[slot]);
                string blocked = Shipyard.Locked(player, part);
                player.Message(MessageHud.MessageType.Center, blocked ?? Loc.T("shipyard_short", Shipyard.CostLine(player, plan.Hull, part, 1)));
            }
            return;
        }
        player.Message(MessageHud.MessageType.Center, Loc.T("shipyard_laid", count));
    }

    /// <summary>
    /// A held Use lays quietly, at most once every <see cref="LayEffectGap"/> seconds.
    /// </summary>
    internal bool HoldLay(Player player)
    {
        if (Time.time < _nextLay) return false;
        _nextLay = Time.time + LayEffectGap;

        return LayNext(player, quiet: true);
    }
}
