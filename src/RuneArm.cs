using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Arms fitted to a ship: water spouts, cannons and emitters, one per slot (prow, port,
/// starboard). Which slots a ship can carry depends on its hull size. The ship's owner checks
/// every request, spends the stored power and keeps the fitted kinds in the ship's ZDO.
/// </summary>
internal sealed class RuneArm : MonoBehaviour
{
    internal Ship Ship;
    internal ZNetView View;
    internal int Sprays { get; private set; }
    internal int Bursts { get; private set; }

    /// <summary>
    /// True while the synced end time in MP_rd_emit is still ahead of network time, so every peer
    /// sees the same burst window without an RPC per tick.
    /// </summary>
    internal bool Emitting =>
        View != null && View.IsValid() && ZNet.instance != null &&
        RuneEmitMath.Emitting(ZNet.instance.GetTime().Ticks, View.GetZDO().GetLong("MP_rd_emit", 0L));

    /// <summary>
    /// The fitted kinds of every slot, packed into one ZDO int by RuneDeckMath; 0 when the view is
    /// gone, which reads as nothing fitted.
    /// </summary>
    internal int Kinds => View != null && View.IsValid() ? View.GetZDO().GetInt("MP_rd_kind", 0) : 0;

    // The hull size class of this ship, from its prefab name.
    internal int Hull => RuneArmsMath.HullFor(Utils.GetPrefabName(gameObject));

    internal bool Spraying =>
        View != null && View.IsValid() && ZNet.instance != null &&
        RuneArmsMath.Spraying(ZNet.instance.GetTime().Ticks, View.GetZDO().GetLong("MP_rd_spray", 0L));

    /// <summary>
    /// Cooldowns live only on the owner's instance and use local Time.time, so they reset if
    /// ownership moves to another peer.
    /// </summary>
    private readonly float[] _rest = new float[8]; // when each slot may fire again
    private Rigidbody _body;
    private WearNTear _wear;
    GameObject[] _looks = new GameObject[8];
    Light[] _glows = new Light[8];
    LineRenderer[] _lines = new LineRenderer[8];
    readonly HashSet<int> _doused = new HashSet<int>();
    /// <summary>
    /// Starts at -1 so the first look pass always differs from any packed value, including 0, and
    /// builds the looks.
    /// </summary>
    int _shownKinds = -1;
    float _nextLook;
    float _nextTick;
    float _nextSplash;
    float _nextEmit;
    bool _sprayShown;
    bool _emitShown;

    internal void Setup(Ship ship)
    {
        Ship = ship;
        View = GetComponent<ZNetView>();
        _body = GetComponent<Rigidbody>();
        _wear = GetComponent<WearNTear>();
        // Wrecking the ship hands the fitted arms back before the other handlers run.
        if (_wear != null) _wear.m_onDestroyed = (System.Action)OnWrecked + _wear.m_onDestroyed;
    }

    // Which slots the ship's own furniture stands in: 2 the bow, 4 the port side, 8 starboard.
    internal int Blocked()
    {
        int packed = 0;
        if (Ship == null) return packed;
        if (ShipyardShip.BowTaken(Ship)) packed |= 2;
        // Any mounted piece on either side at any of the eight levels blocks that whole beam slot.
        for (int level = 1; level <= 8; level++)
        {
            if (ShipyardShip.Mounts(Ship, level, -1) > 0) packed |= 4;
            if (ShipyardShip.Mounts(Ship, level, 1) > 0) packed |= 8;
        }
        return packed;
    }

    void Send(int op, int count)
    {
        ZPackage package = new ZPackage();
        package.Write(op);
        package.Write(count);
        package.Write(0f);
        View.InvokeRPC("MP_RuneDeck", package);
    }

    // Fit an arm: the side looked at if it is free, else any free side. Returns whether the
    // click meant us.
    internal bool AskFit(Player player, ItemDrop.ItemData item, int kind)
    {
        if (View == null || !View.IsValid()) return false;
        if (!RuneArms.FeatureOn(kind))
        {
            player.Message(MessageHud.MessageType.Center, Loc.T("rune_arm_off"));
            return true;
        }
        Vector3 under = transform.InverseTransformDirection(RuneArms.Look(player));
        // The look is turned into the ship's frame so Wanted can compare its across and along
        // parts regardless of heading.
        return AskFitAt(player, item, kind, RuneArmsMath.Wanted(under.x, under.z));
    }

    internal bool AskFitAt(Player player, ItemDrop.ItemData item, int kind, int wanted)
    {
        if (View == null || !View.IsValid() || item == null) return false;
        // Prefer the side aimed at, then the other slots in a fixed order.
        int slot = RuneArmsMath.Pick(Kinds, Hull, kind, wanted, Blocked());
        if (slot < 0)
        {
            player.Message(MessageHud.MessageType.Center, Loc.T("rune_arm_no_room"));
            return true;
        }
        // The item is taken before the owner agrees; a refusal sends the packed request back in No
        // so the caller can act on it.
        player.GetInventory().RemoveItem(item, 1);
        // Slot and kind share one int: slot 3 with kind 7 packs to (3 << 4) | 7 = 55.
        Send(RuneArmsMath.OpFit, RuneArmsMath.Pack(slot, kind));
        return true;
    }

    internal void AskSpray(Player player)
    {
        if (View == null || !View.IsValid()) return;
        if (RuneArmsMath.Count(Kinds, RuneArmsMath.Vatnsmunnr) == 0)
        {
            player.Message(MessageHud.MessageType.Center, Loc.T("rune_water_none"));
            return;
        }
        Send(RuneArmsMath.OpSpray, 0);
    }

    // Emit is whole-ship, like water: no slot is sent.
    internal void AskEmit(Player player)
    {
        if (View == null || !View.IsValid()) return;
        if (RuneEmitMath.Count(Kinds) == 0)
        {
            player.Message(MessageHud.MessageType.Center, Loc.T("rune_emit_none"));
            return;
        }
        Send(19, 0);
    }

    // Which cannon answers depends on where the player is looking, so the client picks the slot:
    // the cannon whose heading is closest to the look, within the cone.
    internal void AskShoot(Player player, float lookYaw)
    {
        if (View == null || !View.IsValid()) return;
        int packed = Kinds;
        if (RuneArmsMath.Count(packed, RuneArmsMath.Skotbelgr) == 0)
        {
            player.Message(MessageHud.MessageType.Center, Loc.T("rune_cannon_none"));
            return;
        }
        float shipYaw = transform.eulerAngles.y;
        int slot = RuneArmsMath.Aimed(packed, RuneArmsMath.Skotbelgr, shipYaw, lookYaw, RuneArmsMath.CannonCone);
        if (slot < 0)
        {
            player.Message(MessageHud.MessageType.Center, Loc.T("rune_cannon_aim"));
            return;
        }
        Send(RuneArmsMath.OpShoot, slot);
    }

    // Only the owner the RPC lands on acts here.
    internal void Ask(long sender, int op, int count, float units)
    {
        // Every peer receives the RPC; only the owner checks, spends and writes, so the ZDO has a
        // single writer.
        if (!View.IsOwner()) return;
        ZDO zdo = View.GetZDO();
        int packed = zdo.GetInt("MP_rd_kind", 0);
        // For a fit refusal the packed request goes back in `back`; other ops send 0.
        if (!RuneDevices.On) { No(sender, "rune_ship_off", op, op == RuneArmsMath.OpFit ? count : 0); return; }
        if (op == RuneArmsMath.OpFit)
        {
            int slot = RuneArmsMath.SlotOf(count);
            int kindId = RuneArmsMath.KindOf(count);
            if (!RuneArms.FeatureOn(kindId)) { No(sender, "rune_arm_off", op, count); return; }
            // Checked again on the owner, since the client's Pick ran on its own view of Kinds and
            // Blocked.
            if (!RuneArmsMath.CanFit(packed, Hull, slot, kindId, Blocked())) { No(sender, "rune_arm_no_room", op, count); return; }
            zdo.Set("MP_rd_kind", RuneDeckMath.WithKind(packed, slot, kindId));
            // The fitted slot rides in `number`; `back` is 0 to mark success.
            No(sender, RuneEmitMath.IsArm(kindId) ? "rune_emit_fitted" : kindId == RuneArmsMath.Vatnsmunnr ? "rune_water_fitted" : "rune_cannon_fitted", op, 0, slot);
        }
        else if (op == RuneArmsMath.OpSpray)
        {
            int mouths = RuneArmsMath.Count(packed, RuneArmsMath.Vatnsmunnr);
            if (!RuneArms.WaterOn) { No(sender, "rune_arm_off", op, 0); return; }
            if (mouths == 0) { No(sender, "rune_water_none", op, 0); return; }
            // A second spray is refused until the synced end time passes, so power is not spent
            // twice for one shower.
            if (Spraying) { No(sender, "rune_water_busy", op, 0); return; }
            if (DeviceBatteryMath.ValidKind(zdo.GetInt("MP_rd_power", 0)) == 0)
            { No(sender, "rune_power_none", op, 0); return; }
            // Power is checked only for a valid battery kind first; Spend then fails rather than
            // going below empty, and the ZDO keeps the old units.
            if (!DeviceBatteryMath.Spend(zdo.GetFloat("MP_rd_units", 0f),
                RuneArmsMath.SprayCost(mouths), out float left)) { No(sender, "rune_arm_empty", op, 0); return; }
            zdo.Set("MP_rd_units", left);
            zdo.Set("MP_rd_spray", RuneArmsMath.SprayEnd(ZNet.instance.GetTime().Ticks));
            _doused.Clear(); // a fresh shower starts with nobody doused
            // Zero makes the first tick run on the next Update instead of waiting out the old
            // interval.
            _nextTick = 0f;
            Sprays++;
            No(sender, "rune_water_spray", op, 0, DeviceBatteryMath.Shown(left));
        }
        else if (op == 19)
        {
            int kinds = RuneEmitMath.Count(packed);
            if (!RuneEmit.On) { No(sender, "rune_arm_off", op, 0); return; }
            if (kinds == 0) { No(sender, "rune_emit_none", op, 0); return; }
            if (Emitting) { No(sender, "rune_emit_busy", op, 0); return; }
            if (DeviceBatteryMath.ValidKind(zdo.GetInt("MP_rd_power", 0)) == 0)
            { No(sender, "rune_power_none", op, 0); return; }
            if (!DeviceBatteryMath.Spend(zdo.GetFloat("MP_rd_units", 0f), RuneEmitMath.BurstCost(packed), out float left)) { No(sender, "rune_arm_empty", op, 0); return; }
            zdo.Set("MP_rd_units", left);
            zdo.Set("MP_rd_emit", RuneEmitMath.EmitEnd(ZNet.instance.GetTime().Ticks));
            // Zero lets the first burst go out on the next Emit call.
            _nextEmit = 0f;
            Bursts++;
            No(sender, "rune_emit_fire", op, 0, DeviceBatteryMath.Shown(left));
        }
        else if (op == RuneArmsMath.OpShoot)
        {
            int slot = count;
            if (!RuneArms.CannonOn) { No(sender, "rune_arm_off", op, 0); return; }
            if (slot < 0 || slot >= 8 || RuneDeckMath.KindAt(packed, slot) != RuneArmsMath.Skotbelgr)
            { No(sender, "rune_cannon_none", op, 0); return; }
            // Only the owner tracks rest, so two players cannot fire the same cannon faster than
            // ShotRest between them.
            if (!RuneArmsMath.Rested(Time.time, _rest[slot])) { No(sender, "rune_cannon_rest", op, 0); return; }
            if (DeviceBatteryMath.ValidKind(zdo.GetInt("MP_rd_power", 0)) == 0)
            { No(sender, "rune_power_none", op, 0); return; }
            if (!DeviceBatteryMath.Spend(zdo.GetFloat("MP_rd_units", 0f), RuneArmsMath.ShotCost, out float left)) { No(sender, "rune_arm_empty", op, 0); return; }
            zdo.Set("MP_rd_units", left);
            _rest[slot] = Time.time + RuneArmsMath.ShotRest;
            // The empty key marks success; `back` is slot + 1 so slot 0 can still be told from a
            // refusal's 0.
            No(sender, "", op, slot + 1, DeviceBatteryMath.Shown(left)); // the client fires the shot once the owner agrees
        }
    }

    private void No(long sender, string key, int op, int back, int number = 0)
    {
        ZPackage package = new ZPackage();
        package.Write(key);
        package.Write(op);
        package.Write(back);
        package.Write(number);
        package.Write(0f);
        View.InvokeRPC(sender, "MP_RuneDeckNo", package);
    }

    // A slot in the ship's moving frame, placed at the near face of its float collider.
    internal Vector3 SlotLocal(int slot)
    {
        BoxCollider col = Ship != null ? Ship.m_floatCollider : null;
        // Without a float collider, fixed spots stand in: 1.4 m out each side or 3 m ahead, 1 m
        // up.
        if (col == null) return slot == 2 ? new Vector3(-1.4f, 1f, 0f) : slot == 3 ? new Vector3(1.4f, 1f, 0f) : new Vector3(0f, 1f, 3f);
        Vector3 face = slot == 2 ? new Vector3(-col.size.x * 0.5f, col.size.y * 0.5f, 0f)
             : slot == 3 ? new Vector3(col.size.x * 0.5f, col.size.y * 0.5f, 0f)
             // The prow: the collider's bow face.
             : new Vector3(0f, col.size.y * 0.5f, col.size.z * 0.5f);
        Vector3 at = transform.InverseTransformPoint(col.transform.TransformPoint(col.center + face));
        // Slots 2 and 3 are port and starboard; anything else is placed at the prow.
        if (slot == 2) at.x += 0.3f;      // pulled in from the port face
        else if (slot == 3) at.x -= 0.3f; // pulled in from the starboard face
        else { at.x = 0f; at.z -= 0.9f; }   // centred and pulled back from the bow
        // Kept at least 0.4 up before the lift, so a low or flat collider never sinks the look
        // into the hull.
        at.y = Mathf.Max(at.y, 0.4f) + 0.3f;
        return at;
    }

    // Which way a slot's nozzle points, flat, turning with the ship.
    // The beams point across the hull, the prow dead ahead.
    internal Vector3 SlotForward(int slot)
    {
        Vector3 face = transform.rotation * Quaternion.Euler(0f, RuneArmsMath.Facing(slot), 0f) * Vector3.forward;
        face.y = 0f;
        // A slot pointing straight up after flattening would have no direction, so the ship's
        // forward is used.
        return face.sqrMagnitude > 0.0001f ? face.normalized : transform.forward;
    }

    // Where a shot leaves: out past the slot, a little raised.
    internal Vector3 Muzzle(int slot) => transform.TransformPoint(SlotLocal(slot))
        + SlotForward(slot) * 2.2f + Vector3.up * 0.3f;

    // Where a stream leaves the engine: just off the slot, along its heading.
    internal Vector3 Mouth(int slot) => transform.TransformPoint(SlotLocal(slot)) + SlotForward(slot) * 0.6f;

    // A rock shot out along the slot's heading, with the ship's own drift added.
    internal void Shoot(Player player, int slot)
    {
        if (player == null || slot < 0 || slot >= 8) return;
        GameObject prefab = RuneArms.RockPrefab();
        if (prefab == null) return;
        // Out along the slot, lifted a little.
        Vector3 aim = (SlotForward(slot) + Vector3.up * RuneArmsMath.ShotLift).normalized;
        Vector3 at = Muzzle(slot);
        GameObject go = Object.Instantiate(prefab, at, Quaternion.LookRotation(aim));
        go.AddComponent<RuneShot>();
        HitData hit = new HitData();
        hit.m_damage.m_blunt = RuneArmsMath.ShotBlunt;
        hit.m_pushForce = RuneArmsMath.ShotPush;
        hit.m_staggerMultiplier = RuneArmsMath.ShotStagger;
        hit.m_blockable = true;
        hit.m_dodgeable = true;
        hit.m_skill = Skills.SkillType.None;
        hit.m_itemWorldLevel = (byte)Game.m_worldLevel;
        hit.m_hitType = HitData.HitType.Turret;
        // The hull's velocity is added so a shot from a moving ship keeps up with it rather than
        // falling behind.
        Vector3 drift = _body != null ? _body.linearVelocity : Vector3.zero;
        go.GetComponent<IProjectile>()?.Setup(player, aim * RuneArmsMath.ShotSpeed + drift, 10f, hit, null, null);
        RuneArms.Shots++;
        RuneDevices.Spawn("sfx_bomb_throw", at, Quaternion.LookRotation(aim));
    }

    // Extra hover lines naming the key for each fitted arm kind.
    internal string HoverLines()
    {
        int packed = Kinds;
        string extra = "";
        if (RuneArms.WaterOn && RuneArmsMath.Count(packed, RuneArmsMath.Vatnsmunnr) > 0)
            extra += "\n" + (RuneDevices.KeySet(RuneArms.SprayKey) ? Loc.T("rune_water_key", RuneArms.SprayKey.Value.ToString()) : Loc.T("rune_water_nokey"));
        if (RuneArms.CannonOn && RuneArmsMath.Count(packed, RuneArmsMath.Skotbelgr) > 0)
            extra += "\n" + (RuneDevices.KeySet(RuneArms.ShootKey) ? Loc.T("rune_cannon_key", RuneArms.ShootKey.Value.ToString()) : Loc.T("rune_cannon_nokey"));
        if (RuneEmit.On && RuneEmitMath.Count(packed) > 0)
            extra += "\n" + (RuneDevices.KeySet(RuneArms.SprayKey) ? Loc.T("rune_emit_key", RuneArms.SprayKey.Value.ToString()) : Loc.T("rune_emit_nokey"));
        return extra;
    }

    private void OnWrecked()
    {
        if (View == null || !View.IsValid() || !View.IsOwner()) return;
        ZDO zdo = View.GetZDO();
        int packed = zdo.GetInt("MP_rd_kind", 0);
        Vector3 at = transform.position + Vector3.up * 1.5f;
        bool changed = false;
        // Every arm slot drops the item it was fitted from and is cleared.
        foreach (int slot in RuneArmsMath.ArmSlots)
        {
            int kind = RuneDeckMath.KindAt(packed, slot);
            if (!RuneArmsMath.IsArm(kind)) continue;
            // Items are spread 0.4 m per slot number along world forward so they do not stack in
            // one spot.
            Drop(RuneArms.ItemFor(kind), at + Vector3.forward * (0.4f * slot));
            packed = RuneDeckMath.WithKind(packed, slot, 0);
            changed = true;
        }
        if (changed) zdo.Set("MP_rd_kind", packed);
    }

    // A single loose item at the given spot.
    private static void Drop(string prefab, Vector3 at)
    {
        GameObject source = prefab != null && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        if (source == null) return;
        ItemDrop drop = Object.Instantiate(source, at, Quaternion.identity).GetComponent<ItemDrop>();
        if (drop != null) drop.SetStack(1);
    }

    void Update()
    {
        // Skips work when the feature is off, nothing is shown and no spray glow is left on to
        // turn off.
        if (View == null || !View.IsValid() || (!RuneDevices.On && _shownKinds == 0 && !_sprayShown)) return;
        bool spraying = RuneArms.WaterOn && Spraying;
        // Damage ticks run on the owner's own client only; a dedicated server never sprays, so a
        // ship owned by the server deals none.
        if (spraying && View.IsOwner() && Time.time >= _nextTick && !ZNet.instance.IsDedicated())
        {
            // The owner's client carries this tick: it aims each engine by its own slot.
            _nextTick = Time.time + RuneArmsMath.SprayTick;
            int kinds = Kinds;
            foreach (int slot in RuneArmsMath.ArmSlots)
                if (RuneDeckMath.KindAt(kinds, slot) == RuneArmsMath.Vatnsmunnr)
                    RuneWater.Spray(Mouth(slot), RuneWater.Stream(SlotForward(slot)), _doused);
        }
        if (!spraying && _doused.Count > 0) _doused.Clear(); // the next shower starts fresh
        if (GUIManager.IsHeadless()) return;        // no splash, light or look without graphics
        if (spraying && Time.time >= _nextSplash)
        {
            _nextSplash = Time.time + 0.35f;
            int kinds = Kinds;
            foreach (int slot in RuneArmsMath.ArmSlots)
                if (RuneDeckMath.KindAt(kinds, slot) == RuneArmsMath.Vatnsmunnr)
                    RuneWater.Splash(Mouth(slot), RuneWater.Stream(SlotForward(slot)), View.IsOwner());
        }
        if (spraying != _sprayShown)
        {
            _sprayShown = spraying;
            foreach (Light light in _glows) if (light != null) light.enabled = spraying;
        }
        Emit();
        if (Time.time < _nextLook) return;
        _nextLook = Time.time + 0.25f;
        int packed = 0;
        int fitted = Kinds;
        foreach (int slot in RuneArmsMath.ArmSlots)
        {
            int k = RuneDeckMath.KindAt(fitted, slot);
            if (RuneArmsMath.IsArm(k) && RuneArms.FeatureOn(k)) packed = RuneDeckMath.WithKind(packed, slot, k);
        }
        // Looks are rebuilt only when the set of shown kinds changes, checked at most every 0.25
        // s.
        if (packed == _shownKinds) return;
        _shownKinds = packed;
        foreach (int slot in RuneArmsMath.ArmSlots) LookAt(slot, RuneDeckMath.KindAt(packed, slot));
        // Cleared because new glows are created switched on, so the next frame resets them to the
        // spray state.
        _sprayShown = false;
    }

    void Emit()
    {
        // Counting fitted emitters too keeps a burst from showing after the last emitter is
        // removed mid-window.
        bool burst = RuneEmit.On && Emitting && RuneEmitMath.Count(Kinds) > 0;
        if (burst && View.IsOwner() && RuneEmitMath.Due(Time.time, _nextEmit)
            && !ZNet.instance.IsDedicated())
        {
            _nextEmit = Time.time + 0.5f;
            int fitted = Kinds;
            // Passed on when the water arms are spraying at the same time.
            bool moss = RuneArms.WaterOn && Spraying && RuneArmsMath.Count(fitted, RuneArmsMath.Vatnsmunnr) > 0;
            foreach (int slot in RuneArmsMath.ArmSlots)
            {
                int elementKind = RuneDeckMath.KindAt(fitted, slot);
                if (RuneEmitMath.IsArm(elementKind))
                    RuneEmit.Burst(RuneEmitMath.Element(elementKind),
                        Mouth(slot) + Vector3.up * 0.3f, SlotForward(slot), false, moss, false, transform, _lines[slot]);
            }
        }
        if (burst == _emitShown) return;
        _emitShown = burst;
        foreach (int slot in RuneArmsMath.ArmSlots)
        {
            // Only emitter glows follow the burst; spout glows are left to the spray state.
            if (_glows[slot] != null && RuneEmitMath.IsArm(RuneDeckMath.KindAt(Kinds, slot))) _glows[slot].enabled = burst;
            if (!burst) RuneEmit.Hide(_lines[slot]);
        }
    }

    private void LookAt(int slot, int kind)
    {
        // A slot's old look and its glow and line are cleared together so no reference outlives
        // the destroyed object.
        if (_looks[slot] != null) { Destroy(_looks[slot]); _looks[slot] = null; _glows[slot] = null; _lines[slot] = null; }
        if (!RuneArmsMath.IsArm(kind)) return;
        GameObject look = new GameObject("MP_RuneArm" + slot);
        look.transform.SetParent(transform, false);
        look.transform.localPosition = SlotLocal(slot);
        look.transform.localRotation = Quaternion.Euler(0f, RuneArmsMath.Facing(slot), 0f);
        _looks[slot] = look;
        if (RuneEmitMath.IsArm(kind))
        {
            // An emitter is dressed in its element, gets a glow, and element 26 also a line.
            int element = RuneEmitMath.Element(kind);
            RuneEmit.Dress(look.transform, element, 0.7f);
            _glows[slot] = RuneEmit.Glow(look.transform, element);
            if (element == 26)
            {
                _lines[slot] = RuneEmit.Line(look.transform);
            }
            return;
        }
        RuneWater.Spout(look.transform, kind == RuneArmsMath.Skotbelgr ? 1.1f : 0.7f,
            "Rune devices could not copy dvergrprops_barrel for a device look on a ship, so it is left out. Said once per ship.",
            kind == RuneArmsMath.Skotbelgr ? "Skotbelgr" : "Vatnsmunnr");
        if (kind == RuneArmsMath.Vatnsmunnr) _glows[slot] = RuneWater.Glow(look.transform, new Vector3(0f, 0f, 0.5f));
    }
}

// The pure half. Kinds 6 and 7 are Vatnsmunnr and Skotbelgr; ops 16..18 are fit, spray and shoot.
internal static class RuneArmsMath
{
    internal const int Vatnsmunnr = 6;
    internal const int Skotbelgr = 7;
    internal const int OpFit = 16;
    internal const int OpSpray = 17;
    internal const int OpShoot = 18;
    // Raft / Karve / longship.
    internal const int HullRaft = 1;
    internal const int HullSmall = 2;
    internal const int HullBig = 3;

    // The spray.
    internal const float SprayRate = 2f;
    internal const float SpraySeconds = 4f;
    internal const float SprayRange = 10f;
    internal const float SprayRadius = 1.6f;
    internal const float SprayTick = 0.5f;
    internal const float SprayPush = 25f;
    internal const float SprayFall = 0.3f;

    // The cannon.
    internal const float ShotCost = 8f;
    internal const float ShotRest = 2f;
    internal const float ShotSpeed = 45f;
    internal const float ShotLift = 0.09f;
    internal const float ShotBlunt = 45f;
    internal const float ShotPush = 40f;
    internal const float ShotStagger = 1f;
    // How far off the aimed heading a cannon may sit and still be the one that fires: 30 degrees.
    internal const float CannonCone = 30f;
    internal const float MuzzleOut = 2.2f;
    internal const long TicksPerSecond = 10000000L;

    /// <summary>
    /// Search order for Pick, Aimed and Count: prow, then starboard, then port. Slot 0 is never
    /// part of it.
    /// </summary>
    internal static readonly int[] ArmSlots = { 1, 3, 2 };

    internal static bool IsArm(int kind) => kind == Vatnsmunnr || kind == Skotbelgr || RuneEmitMath.IsArm(kind);
    internal static bool Owns(int op) => op == OpFit || op == OpSpray
        || op == OpShoot || op == 19;

    // What the ship can carry, by what it is. Unknown prefabs count as the biggest.
    internal static int HullFor(string prefab)
    {
        // Null or empty counts as big, so an unknown ship never loses slots.
        if (string.IsNullOrEmpty(prefab)) return HullBig;
        if (prefab == "Raft") return HullRaft;
        if (prefab == "Karve" || prefab == "MP_Skiff") return HullSmall;
        return HullBig;
    }

    // The prow takes a small hull or bigger; the two beams need the big hull.
    internal static bool Fits(int hull, int slot, int kind)
    {
        if (!IsArm(kind)) return false;
        if (slot == 1) return hull >= HullSmall;
        return (slot == 2 || slot == 3) && hull >= HullBig;
    }

    // The slots a fit may land on, with every slot the ship's own furniture stands in left out.
    internal static bool CanFit(int packed, int hull, int slot, int kind, int blocked)
    {
        // Slot bits match Blocked: bit 1 << 1 = 2 is the prow, 1 << 2 = 4 port, 1 << 3 = 8
        // starboard.
        if (slot < 0 || slot >= 8 || (blocked & (1 << slot)) != 0) return false;
        return Fits(hull, slot, kind) && RuneDeckMath.KindAt(packed, slot) == 0;
    }

    // Which slot a fit lands on: the side the player aimed at if it is free, else any free slot in
    // a fixed order, else -1.
    internal static int Pick(int packed, int hull, int kind, int wanted, int blocked)
    {
        if (CanFit(packed, hull, wanted, kind, blocked)) return wanted;
        foreach (int slot in ArmSlots) if (CanFit(packed, hull, slot, kind, blocked)) return slot;
        return -1;
    }

    // The side a look meant, in the ship's own frame: across wins over along, else the prow.
    internal static int Wanted(float localX, float localZ)
    {
        // Ties go to the prow: a look exactly diagonal, |x| = |z|, picks slot 1.
        if (System.Math.Abs(localX) > System.Math.Abs(localZ)) return localX > 0f ? 3 : 2;
        return 1;
    }

    // Local yaw, in degrees, of the way a slot points: across on either side, astern for slot 0,
    // dead ahead otherwise.
    internal static float Facing(int slot) =>
        slot == 3 ? 90f : slot == 2 ? -90f : slot == 0 ? 180f : 0f;

    // How far round one angle is from another, wrapped to the short way: -180 .. 180, signed so the
    // caller can take the amount or leave the side.
    internal static float Turn(float from, float to)
    {
        // C# % keeps the sign of the left side, so the result starts in -360..360 and one
        // correction brings it to -180..180. Example: Turn(350, 10) = -340, then +360 = 20.
        float step = (to - from) % 360f;
        if (step > 180f) step -= 360f;
        else if (step < -180f) step += 360f;
        return step;
    }

    // Whether a heading is within the cone of the look.
    internal static bool InCone(float facing, float look, float cone) => System.Math.Abs(Turn(facing, look)) <= cone;

    // Which slot fires for a player looking round at `lookYaw` (world, degrees): the arm of
    // `kind` whose own heading is closest to it, within the cone, else -1.
    internal static int Aimed(int packed, int kind, float shipYaw, float lookYaw, float cone)
    {
        int best = -1;
        // Just over the cone so a cannon exactly on the edge can still win; on a tie the earlier
        // slot in ArmSlots is kept.
        float closest = cone + 0.001f;
        foreach (int slot in ArmSlots)
        {
            if (RuneDeckMath.KindAt(packed, slot) != kind) continue;
            float off = System.Math.Abs(Turn(shipYaw + Facing(slot), lookYaw));
            if (off <= cone && off < closest) { best = slot; closest = off; }
        }
        return best;
    }

    internal static int Count(int packed, int kind)
    {
        int count = 0;
        foreach (int slot in ArmSlots) if (RuneDeckMath.KindAt(packed, slot) == kind) count++;
        return count;
    }

    /// <summary>
    /// Only four bits each, so slot and kind above 15 wrap; SlotOf and KindOf undo it exactly for
    /// 0..15.
    /// </summary>
    internal static int Pack(int slot, int kind) => ((slot & 15) << 4) | (kind & 15);
    internal static int SlotOf(int packed) => (packed >> 4) & 15;
    internal static int KindOf(int packed) => packed & 15;

    // Per mouth, so two mouths cost twice.
    internal static float SprayCost(int mouths) => mouths <= 0 ? 0f : 8f * mouths;

    /// <summary>
    /// Network time is in 100 ns ticks, so 4 s adds 40,000,000.
    /// </summary>
    internal static long SprayEnd(long now) => now + (long)(SpraySeconds * TicksPerSecond);
    internal static bool Spraying(long now, long end) => end > now;

    internal static bool Rested(float now, float until) => now >= until;

    // How many shots a tank holds, for the Info line.
    internal static int Shots(float units)
    {
        if (float.IsNaN(units) || units <= 0f) return 0;
        // The small bias keeps float error from losing a shot: 16 units gives 2 shots even if
        // stored as 15.99999.
        return (int)System.Math.Floor((units + 0.0001f) / ShotCost);
    }

    // How wide the stream is where it reaches `along` metres out, or 0 beyond the end of it.
    internal static float Reach(float along)
    {
        if (along <= 0f || along > SprayRange) return 0f;
        // The stream widens from 40% of its radius at the nozzle to full at the end: 0.64 m near
        // 0, 1.6 m at 10 m, 1.12 m at 5 m.
        return SprayRadius * (0.4f + 0.6f * along / SprayRange);
    }

    // Whether a point (px, py, pz), relative to the nozzle, lies in the stream along (dx, dy, dz);
    // below the axis the stream sags with distance.
    internal static bool InStream(float dx, float dy, float dz, float px, float py, float pz)
    {
        float dl = (float)System.Math.Sqrt(dx * dx + dy * dy + dz * dz);
        if (dl < 1e-4f) return false;
        dx /= dl; dy /= dl; dz /= dl;
        float along = px * dx + py * dy + pz * dz;
        float r = Reach(along);
        if (r <= 0f) return false;
        float cx = px - dx * along, cy = py - dy * along, cz = pz - dz * along;
        // Below the axis the offset is lifted by 0.3 m per metre out, capped at the axis, so a
        // point 1 m under the axis at 5 m out counts as on it.
        if (cy < 0f) cy = System.Math.Min(0f, cy + along * SprayFall);
        return cx * cx + cy * cy + cz * cz <= r * r;
    }
}
