/*
 * Lets a ship or cart climb while a key is held, paying for the lift out of charge stored on its
 * network object. Any peer asks the owner through one rpc whose packages always carry an op, a
 * number, a text key and a second number. The owner checks the stored rune and charge, keeps a
 * short hold window open, and answers with a text key that the asking peer shows, refunding runes
 * it took if the owner refused. FixedUpdate on the owner turns the hold into upward force or
 * righting spin and writes the drain back in batches. Update re-reads the fitted flag a few times
 * a second and builds the cloth that shows the rune.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// A ship or cart fitted with an air rune: hold the key and the hull climbs until you let go. The
/// drain stops the instant the rune can't lift (asked of the owner over rpc since the key and the
/// fuel live in different places).
/// </summary>
internal sealed class RuneLoft : MonoBehaviour
{
    /// <summary>
    /// Also used as the name of the cloth object that Look builds.
    /// </summary>
    internal const string Rpc = "MP_RuneLoft";
    /// <summary>
    /// The op codes travel as the first int of every package; Send and Answer write the same values
    /// as literals.
    /// </summary>
    private const int OpFit = 0;
    private const int OpLift = 1;
    private const int OpDrop = 2;
    private const int OpAnswer = 3;
    /// <summary>
    /// Height each cloth copy is scaled to, and half of it lifts the whole look clear of the hull
    /// top.
    /// </summary>
    private const float LookHeight = 2.2f;
    internal Ship? Ship;
    internal Vagon? Cart;
    internal ZNetView? View;
    private Rigidbody? _body;
    private Rigidbody[]? _bodies;
    private WearNTear? _wear;
    /// <summary>
    /// Each accepted lift request moves this 0.6 seconds ahead, so the hold ends unless the request
    /// is sent again in time.
    /// </summary>
    private float _liftUntil;
    /// <summary>
    /// Last peer whose lift was accepted; it is the one told when the charge runs out mid-hold.
    /// </summary>
    private long _asker;
    /// <summary>
    /// Charge burned but not yet written to the stored units; Units and CanLift subtract it so
    /// readings stay current between flushes.
    /// </summary>
    private float _owed;
    private float _nextLook;
    private bool _fitted;
    private bool _shown;
    private GameObject? _look;
    /// <summary>
    /// Only carts are listed, since For finds a ship through the player instead; entries are added
    /// in Setup and removed in OnDestroy.
    /// </summary>
    private static readonly List<RuneLoft> Carts = new();
    internal string Why { get; private set; } = "";
    internal float LiftedFor { get; private set; }

    internal bool Fitted => _fitted;
    internal bool Lifting { get; private set; }
    internal bool Righting { get; private set; }
    internal float DotUp => Vector3.Dot(transform.up, Vector3.up);
    internal bool HasLook => _look != null;
    private bool _toldEmpty;
    private bool _aloft;
    /// <summary>
    /// Seconds spent neither lifting nor falling faster than 0.5, fed to StillAloft.
    /// </summary>
    private float _restFor;
    /// <summary>
    /// Runes taken from this peer's inventory and still waiting for the owner's answer; Heard never
    /// refunds more than this.
    /// </summary>
    private int _handedIn;

    internal int Kinds =>
        View != null && View.IsValid() ? View.GetZDO().GetInt("MP_rd_kind") : 0;

    internal int Power =>
        View != null && View.IsValid() ? DeviceBatteryMath.ValidKind(View.GetZDO().GetInt("MP_rd_power")) : 0;

    internal float Units =>
        View != null && View.IsValid() ? View.GetZDO().GetFloat("MP_rd_units") - _owed : 0f;

    /// <summary>
    /// Must run before anything else: it registers the rpc and reads the fitted flag from the
    /// stored kinds. Only a non-null cart joins the static list.
    /// </summary>
    internal void Setup(Ship ship, Vagon cart)
    {
        Ship = ship;
        Cart = cart;
        View = GetComponent<ZNetView>();
        _body = GetComponent<Rigidbody>();
        _wear = GetComponent<WearNTear>();
        if (cart != null)
        {
            _bodies = cart.GetComponentsInChildren<Rigidbody>();
            Carts.Add(this);
        }

        View.Register<ZPackage>(Rpc, OnRpc);
        if (_wear != null)
        {
            _wear.m_onDestroyed += OnWrecked;
        }

        _fitted = RuneAirMath.HasLift(Kinds);
    }

    private void OnDestroy() => Carts.Remove(this);

    /// <summary>
    /// A controlled ship wins over one stood on; if a ship is found but not fitted the result is
    /// null without looking at carts. Among carts an attached one returns at once, otherwise the
    /// nearest within 20 units, with a later cart taking a tie.
    /// </summary>
    internal static RuneLoft? For(Player player)
    {
        if (player == null)
        {
            return null;
        }

        var ship = player.GetControlledShip();
        ship ??= player.GetStandingOnShip();
        if (ship != null)
        {
            var part = ship.GetComponent<RuneLoft>();
            return part != null && part.Fitted ? part : null;
        }

        RuneLoft? nearest = null;
        var nearestSq = 20f * 20f;
        foreach (var part in Carts)
        {
            if (part == null || part.Cart == null || !part.Fitted)
            {
                continue;
            }

            if (part.Cart.IsAttached(player))
            {
                return part;
            }

            var sq = (part.transform.position - player.transform.position).sqrMagnitude;
            if (sq <= nearestSq)
            {
                nearest = part;
                nearestSq = sq;
            }
        }

        return nearest;
    }

    /// <summary>
    /// Uses the same four-field layout as Answer so OnRpc can read every package the same way; this
    /// call goes to the owner of the view.
    /// </summary>
    private void Send(int op, int flag)
    {
        var package = new ZPackage();
        package.Write(op);
        package.Write(flag);
        package.Write("");
        package.Write(0);
        View!.InvokeRPC(Rpc, package);
    }

    /// <summary>Ask the owner to fit an air rune. The rune is taken at once and
    /// handed back, with the reason, if the owner says no.</summary>
    internal bool AskFit(Player player, ItemDrop.ItemData item)
    {
        // False only when there is no valid view, leaving the item untouched; every refusal shown
        // here still returns true.
        if (View == null || !View.IsValid())
        {
            return false;
        }

        if (!RuneAir.LiftOn)
        {
            player.Message(MessageHud.MessageType.Center, Loc.T("rune_loft_off"));
            return true;
        }

        // A local pre-check from the stored kinds; the owner checks again before fitting.
        if (!RuneAirMath.CanFitLift(Kinds))
        {
            player.Message(MessageHud.MessageType.Center, Loc.T("rune_loft_has"));
            return true;
        }

        // The rune is taken before the owner answers; the 1 sent as the number is what comes back
        // as the refund count on refusal.
        player.GetInventory().RemoveItem(item, 1);
        _handedIn++;
        Send(0, 1);
        return true;
    }

    /// <summary>
    /// First marks the initial press; the owner answers refusals only then, so repeats while the
    /// key is held stay silent.
    /// </summary>
    internal void AskLift(bool first)
    {
        if (View != null && View.IsValid())
        {
            Send(1, first ? 1 : 0);
        }
    }

    internal void AskDrop()
    {
        if (View != null && View.IsValid())
        {
            Send(2, 0);
        }
    }

    /// <summary>
    /// Back is how many handed-in runes the receiver should return, and number is passed into the
    /// localized text.
    /// </summary>
    private void Answer(long to, string key, int back, int number = 0)
    {
        var package = new ZPackage();
        package.Write(3);
        package.Write(back);
        package.Write(key);
        package.Write(number);
        View!.InvokeRPC(to, Rpc, package);
    }

    /// <summary>
    /// All four fields are read before branching so every op consumes the package the same way.
    /// Answers are handled on any peer, requests only on the owner.
    /// </summary>
    private void OnRpc(long sender, ZPackage pkg)
    {
        var op = pkg.ReadInt();
        var first = pkg.ReadInt();
        var key = pkg.ReadString();
        var number = pkg.ReadInt();
        if (op == 3)
        {
            Heard(first, key, number);
            return;
        }

        if (!View!.IsOwner())
        {
            return;
        }

        var z = View.GetZDO();
        var kinds = z.GetInt("MP_rd_kind");
        switch (op)
        {
            // Refusals echo the asker's count as back so the rune is returned; success answers
            // with 0.
            case 0:
                if (!RuneAir.LiftOn)
                {
                    Answer(sender, "rune_loft_off", first);
                    break;
                }

                if (!RuneAirMath.CanFitLift(kinds))
                {
                    Answer(sender, "rune_loft_has", first);
                    break;
                }

                z.Set("MP_rd_kind", RuneAirMath.WithLift(kinds));
                _fitted = true;
                Answer(sender, "rune_loft_fitted", 0);
                break;
            case 1:
                if (!RuneAir.LiftOn)
                {
                    if (first == 1)
                    {
                        Answer(sender, "rune_loft_off", 0);
                    }

                    break;
                }

                if (!RuneAirMath.HasLift(kinds))
                {
                    if (first == 1)
                    {
                        Answer(sender, "rune_loft_none", 0);
                    }

                    break;
                }

                var kind = DeviceBatteryMath.ValidKind(z.GetInt("MP_rd_power"));
                // Counts the unflushed drain, so a battery that looks full in storage can still
                // refuse.
                if (!RuneAirMath.CanLift(kind, z.GetFloat("MP_rd_units"), _owed))
                {
                    // Ends any hold already running, not just this request.
                    _liftUntil = 0f;
                    if (first == 1)
                    {
                        Answer(sender, kind == 0 ? "rune_power_none" : "rune_loft_empty", 0);
                    }

                    break;
                }

                // A fresh press allows the out-of-charge notice to be sent again.
                if (first == 1)
                {
                    _toldEmpty = false;
                }

                _asker = sender;
                _liftUntil = Time.time + 0.6f;
                break;
            case 2:
                _liftUntil = 0f;
                break;
        }
    }

    /// <summary>
    /// Example: one rune handed in and the answer is rune_loft_has with back 1, so one rune returns
    /// and the count drops to 0. On rune_loft_fitted the count drops by one and back is 0, so
    /// nothing returns.
    /// </summary>
    private void Heard(int back, string key, int number)
    {
        var player = Player.m_localPlayer;
        if (player == null || string.IsNullOrEmpty(key))
        {
            return;
        }

        if (key == "rune_loft_fitted" && _handedIn > 0)
        {
            _handedIn--;
        }

        var refund = Mathf.Min(back, _handedIn);
        if (refund > 0)
        {
            _handedIn -= refund;
            player.GetInventory().AddItem("MP_Rune_Loftbelgr", refund, 1, 0, 0L, "", false, false);
        }

        player.Message(MessageHud.MessageType.Center, Loc.T(key, number));
    }

    /// <summary>
    /// Owner only. Pending drain is flushed first so the stored charge stays right; then one rune
    /// drops just above the wreck and the stored kinds are rewritten through WithKind.
    /// </summary>
    private void OnWrecked()
    {
        if (View == null || !View.IsValid() || !View.IsOwner())
        {
            return;
        }

        Flush();
        if (!_fitted && !RuneAirMath.HasLift(View.GetZDO().GetInt("MP_rd_kind")))
        {
            return;
        }

        _fitted = false;
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("MP_Rune_Loftbelgr") : null;
        if (prefab != null)
        {
            var drop = Instantiate(prefab, transform.position + Vector3.up * 1.5f + Vector3.left * 0.4f, Quaternion.identity)
                .GetComponent<ItemDrop>();
            if (drop != null)
            {
                drop.SetStack(1);
            }
        }

        var z = View.GetZDO();
        z.Set("MP_rd_kind", RuneDeckMath.WithKind(z.GetInt("MP_rd_kind"), 6, 0));
    }

    /// <summary>
    /// Empty when no rune is fitted or the feature is off; otherwise a line naming the key, or one
    /// saying no key is set.
    /// </summary>
    internal string HoverLines()
    {
        if (!_fitted || !RuneAir.LiftOn)
        {
            return "";
        }

        return RuneDevices.KeySet(RuneAir.LiftKey)
            ? "\n" + Loc.T("rune_loft_key", RuneAir.LiftKey.Value.ToString())
            : "\n" + Loc.T("rune_loft_nokey");
    }

    /// <summary>True when someone is aboard a ship that is not at anchor, or the cart
    /// is in hand, or the local player stands close enough to it.</summary>
    private bool Attended()
    {
        // A ship never falls through to the cart checks; at anchor it counts as unattended even
        // with players aboard.
        if (Ship != null)
        {
            return Ship.HasPlayerOnboard() && !ShipAnchor.Anchored(Ship);
        }

        if (Cart == null)
        {
            return false;
        }

        if (Cart.IsAttached())
        {
            return true;
        }

        var player = Player.m_localPlayer;
        return player != null && Vector3.Distance(player.transform.position, transform.position) <= 20f;
    }

    /// <summary>How high the centre of mass is above whichever is higher, the ground or the water.</summary>
    private float OverGround(Vector3 centre)
    {
        // Without a zone system the height is 0.
        if (ZoneSystem.instance == null)
        {
            return 0f;
        }

        var ground = RuneAirMath.Floor(
            ZoneSystem.instance.GetGroundHeight(centre),
            ZoneSystem.instance.m_waterLevel);
        return centre.y - ground;
    }

    private void Flush()
    {
        // Off the owner there is nowhere to write, so the debt is simply dropped.
        if (_owed <= 0f || View == null || !View.IsValid() || !View.IsOwner())
        {
            _owed = 0f;
            return;
        }

        var z = View.GetZDO();
        RuneAirMath.Drain(z.GetFloat("MP_rd_units"), _owed, out var left);
        z.Set("MP_rd_units", left);
        _owed = 0f;
    }

    private void FixedUpdate()
    {
        if (!_fitted || View == null || !View.IsValid() || _body == null)
        {
            Lifting = false;
            Righting = false;
            Why = "unfitted";
            return;
        }

        // Non-owners clear all hold and drain state; only the owner moves the body or writes
        // charge.
        if (!View.IsOwner())
        {
            _liftUntil = 0f;
            _owed = 0f;
            _aloft = false;
            Lifting = false;
            Righting = false;
            Why = "notowner";
            return;
        }

        if (!RuneAir.LiftOn)
        {
            _liftUntil = 0f;
            _aloft = false;
            Lifting = false;
            Righting = false;
            Why = "off";
            Flush();
            return;
        }

        var dt = Time.fixedDeltaTime;
        var z = View.GetZDO();
        var held = RuneAirMath.Held(Time.time, _liftUntil);
        var attended = Attended();
        var dotUp = DotUp;
        var upright = RuneAirMath.Upstanding(dotUp);
        // Lift needs the hull upright; righting is only for carts that lean, and both need a held
        // key and someone attending.
        var raising = held && attended;
        var lift = raising && upright;
        var right = raising && Cart != null && RuneAirMath.Leaning(dotUp);
        var charged = RuneAirMath.CanLift(
            DeviceBatteryMath.ValidKind(z.GetInt("MP_rd_power")),
            z.GetFloat("MP_rd_units"),
            _owed);
        // Out of charge: stop both, close the hold, save the drain, and tell the last asker once
        // until the next first press.
        if ((lift || right) && !charged)
        {
            lift = false;
            right = false;
            _liftUntil = 0f;
            Flush();
            if (!_toldEmpty && _asker != 0)
            {
                _toldEmpty = true;
                Answer(_asker, "rune_loft_empty", 0);
            }
        }

        Lifting = lift;
        Righting = right;
        Why = RuneAirMath.Why(true, true, true, held, attended, upright, charged);
        if (right)
        {
            Right(dotUp, dt);
        }

        var vy = _body.linearVelocity.y;
        // Example: with dt 0.02, ten steps of not lifting while vy stays above -0.5 make 0.2; any
        // lift or faster fall resets it to 0.
        _restFor = !lift && vy > -0.5f ? _restFor + dt : 0f;
        _aloft = RuneAirMath.StillAloft(lift, _aloft, vy, _restFor);
        // No force when not lifting and either no longer aloft or falling slower than 3; righting
        // still pays for itself.
        if (!lift && (!_aloft || vy >= -3f))
        {
            if (right)
            {
                Burn(dt);
            }
            else if (_owed > 0f)
            {
                Flush();
            }

            return;
        }

        // Target and Kick turn the lift state, height over ground and vertical speed into one
        // upward acceleration.
        var target = RuneAirMath.Target(
            lift,
            _aloft,
            OverGround(_body.worldCenterOfMass),
            vy);
        var kick = RuneAirMath.Kick(vy, target, Physics.gravity.y, dt);

        if (kick != 0f)
        {
            // A cart pushes every body in its children so attached parts rise together; a ship
            // pushes its one body.
            var bodies = _bodies != null && _bodies.Length > 0 ? _bodies : new[] { _body };
            foreach (var b in bodies)
            {
                if (b != null && !b.isKinematic)
                {
                    b.AddForce(Vector3.up * kick, ForceMode.Acceleration);
                    if (lift)
                    {
                        // Bleeds 2 percent of spin each physics step while climbing.
                        b.angularVelocity *= 0.98f;
                    }
                }
            }
        }

        if (lift || right)
        {
            Burn(dt);
        }
        else if (_owed > 0f)
        {
            Flush();
        }
    }

    /// <summary>
    /// Drain collects in _owed and is written only once it reaches 0.5, so the stored value is not
    /// set every step.
    /// </summary>
    private void Burn(float dt)
    {
        LiftedFor += dt;
        _owed = RuneAirMath.Owe(_owed, dt);
        if (_owed >= 0.5f)
        {
            Flush();
        }
    }

    /// <summary>
    /// The axis is where the hull's up turns toward world up; when the two are parallel the cross
    /// product vanishes and forward is used instead. Example: dotUp 0 gives an angle of 90 degrees.
    /// </summary>
    private void Right(float dotUp, float dt)
    {
        var axis = Vector3.Cross(transform.up, Vector3.up);
        if (axis.sqrMagnitude < 1e-6f)
        {
            axis = transform.forward;
        }

        axis.Normalize();
        var angle = Mathf.Acos(Mathf.Clamp(dotUp, -1f, 1f));
        var want = axis * RuneAirMath.RightRate(angle);
        var bodies = _bodies != null && _bodies.Length > 0 ? _bodies : new[] { _body! };
        foreach (var b in bodies)
        {
            if (b == null || b.isKinematic)
            {
                continue;
            }

            var from = b.angularVelocity;
            // Each spin component moves at most 6 per second toward the wanted rate, so 0.12 per
            // step at dt 0.02.
            var step = 6f * dt;
            b.angularVelocity = new Vector3(
                RuneAirMath.Toward(from.x, want.x, step),
                RuneAirMath.Toward(from.y, want.y, step),
                RuneAirMath.Toward(from.z, want.z, step));
        }
    }

    /// <summary>
    /// Every 0.25 seconds the fitted flag is re-read from storage so non-owners follow changes;
    /// headless peers stop before any visuals, and the look is rebuilt only when shown state
    /// changes.
    /// </summary>
    private void Update()
    {
        if (View == null || !View.IsValid() || Time.time < _nextLook)
        {
            return;
        }

        _nextLook = Time.time + 0.25f;
        _fitted = RuneAirMath.HasLift(View.GetZDO().GetInt("MP_rd_kind"));
        if (Jotunn.Managers.GUIManager.IsHeadless())
        {
            return;
        }

        var show = _fitted && RuneAir.LiftOn;
        if (show != _shown)
        {
            _shown = show;
            Look(show);
        }
    }

    /// <summary>
    /// Any old look is destroyed first, so calling with false just removes it. Each of four copies
    /// is turned upright if it lies flat, turned so its width runs along x, then scaled to
    /// LookHeight with width capped at 1.6 and centred on its own bounds.
    /// </summary>
    private void Look(bool show)
    {
        if (_look != null)
        {
            Destroy(_look);
            _look = null;
        }

        if (!show || !RuneAir.Cloth(out var mesh, out var materials, out var cloth, out var scale))
        {
            return;
        }

        var hull = VehicleLooks.Measure(transform);
        _look = new GameObject(Rpc);
        _look.transform.SetParent(transform, false);
        _look.transform.localRotation = Quaternion.identity;
        var width = 0f;
        for (var i = 0; i < 4; i++)
        {
            var side = new GameObject("side");
            side.transform.SetParent(_look.transform, false);
            var child = new GameObject("cloth");
            child.transform.SetParent(side.transform, false);
            child.transform.localRotation = cloth;
            child.transform.localScale = scale;
            child.AddComponent<MeshFilter>().sharedMesh = mesh;
            child.AddComponent<MeshRenderer>().sharedMaterials = materials;
            var b = VehicleLooks.Measure(side.transform);
            if (b.size.y < 0.2f * Mathf.Max(b.size.x, b.size.z))
            {
                child.transform.localRotation = Quaternion.Euler(90f, 0f, 0f) * child.transform.localRotation;
                b = VehicleLooks.Measure(side.transform);
            }
            if (b.size.x < b.size.z)
            {
                child.transform.localRotation = Quaternion.Euler(0f, 90f, 0f) * child.transform.localRotation;
                b = VehicleLooks.Measure(side.transform);
            }

            // Example: bounds 0.5 wide and 1.1 tall give factor 2 and width 1.0; 1.0 wide would
            // make 2.0, so factor becomes 1.6.
            var factor = LookHeight / Mathf.Max(b.size.y, 0.01f);
            if (b.size.x * factor > 1.6f)
            {
                factor = 1.6f / Mathf.Max(b.size.x, 0.01f);
            }

            child.transform.localScale = scale * factor;
            child.transform.localPosition = -b.center * factor;
            width = Mathf.Min(1.6f, Mathf.Max(width, b.size.x * factor));
            side.transform.localRotation = Quaternion.Euler(0f, i * 90f, 0f);
        }

        // Four copies around the hull, each pushed out to the edge.
        for (var i = 0; i < _look.transform.childCount; i++)
        {
            var child = _look.transform.GetChild(i);
            // The push uses half of the widest copy, not the hull size, along each copy's turned
            // forward.
            child.localPosition = child.localRotation * new Vector3(0f, 0f, width * 0.5f);
        }

        // Bounds too small to trust fall back to a top of 1.5; the look sits centred over the
        // hull, above that top.
        var top = hull.size.sqrMagnitude > 0.01f ? hull.max.y : 1.5f;
        _look.transform.localPosition = new Vector3(hull.center.x, top + LookHeight * 0.5f + 0.3f, hull.center.z);
    }
}
