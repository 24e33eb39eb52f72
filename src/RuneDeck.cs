using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// A ship or cart fitted with one rune device: a rocket that bursts the vehicle forward, or a fan
    /// that blows while a seated battery still carries units.
    /// <para>
    /// The vehicle's owner runs the simulation and writes the replicated state. Every request travels
    /// over one RPC verb and is answered over a second one, whether it is granted or refused.
    /// </para>
    /// </summary>
    internal sealed class RuneDeck : MonoBehaviour
    {
        internal const string KindKey = "MP_rd_kind";
        internal const string PowerKey = "MP_rd_power";
        internal const string UnitsKey = "MP_rd_units";
        internal const string BurstKey = "MP_rd_burst";

        /// <summary>One verb per deck. Each carries an op byte, so a request is always answered,
        /// never dropped.</summary>
        internal const string Rpc = "MP_RuneDeck";
        internal const string RpcNo = "MP_RuneDeckNo";
        private const int OpFit = 0;
        private const int OpSeat = 1;
        private const int OpBurst = 2;
        private const int OpFitFan = 3;
        private const int OpFan = 4;

        internal Ship Ship;
        internal Vagon Cart;

        /// <summary>Every cart deck that is currently alive on this client.</summary>
        private static readonly List<RuneDeck> Carts = new List<RuneDeck>();
        private static readonly RaycastHit[] Probe = new RaycastHit[8];
        internal ZNetView View;
        private Rigidbody _body;
        private WearNTear _wear;
        private WaterVolume _water;

        // The rocket burst. Owner-side; mirrored into the view.
        private float _burst;
        private bool _owned;
        private float _nextWrite;
        private float _restUntil;
        private float _nextLook;
        private float _nextPuff;

        // The local look of the rune that is fitted.
        private GameObject _nozzle;
        private Light _glow;
        private Transform _mouth;
        private int _shownKind = -1;
        private bool _burning;
        private Rigidbody[] _bodies;

        /// <summary>The side of the cart the attach point is on: 1 in front, -1 behind.</summary>
        private float _frontSign = 1f;

        /// <summary>The fan time not yet paid for in units, accumulated in the owner's FixedUpdate.</summary>
        private float _fanOwed;

        /// <summary>True while the fan is running on this client.</summary>
        private bool _blowing;
        private Transform _pump;

        /// <summary>The fan shape's resting scale, kept so the breathing swells around it and a fan
        /// that stops is put back to it.</summary>
        private Vector3 _pumpSize = Vector3.one;
        private Transform _spin;

        /// <summary>
        /// The revolution in progress, 0 resting to 1 running. The axle eases up at every start and
        /// winds down after a stop; only the visible axle paces itself.
        /// </summary>
        private float _spinEase;
        private float _spinAngle;

        /// <summary>Degrees the fan's axle has turned on this client. No gameplay effect, no saved value.</summary>
        internal float FanSpun;

        internal float PushedFor { get; private set; }

        internal float BlownFor { get; private set; }

        internal float GustFor { get; private set; }
        internal int GustMask => View != null && View.IsValid() ? View.GetZDO().GetInt("MP_rd_gust", 0) : 0;
        internal ParticleSystem GustWind => _gust.Wind;
        internal Vector3 GustFrom => _mouth != null ? _mouth.position : Mouth();
        /// <summary>
        /// The gust blows opposite to the push, away from the vehicle's back.
        /// </summary>
        internal Vector3 GustWay => RuneEmit.Aim(-(Cart != null ? Push() : transform.forward));
        private bool _pushed;
        private readonly RuneGustState _gust = new RuneGustState();

        internal bool HasRocket => RuneDeckMath.KindAt(Kinds, 0) == 1;
        internal bool HasFan => RuneDeckMath.KindAt(Kinds, 0) == 2;
        internal bool FanOn => View != null && View.IsValid() && View.GetZDO().GetBool("MP_rd_on", false);
        internal bool Blowing => _blowing;
        internal bool Burning => _burning;

        /// <summary>Which rune this deck carries.</summary>
        internal int Kinds => View != null && View.IsValid() ? View.GetZDO().GetInt(KindKey, 0) : 0;

        /// <summary>The unit in this deck's one seat, 0 while the seat is empty.</summary>
        internal int Power
        {
            get
            {
                if (View == null || !View.IsValid()) return 0;
                // A stored kind that is not valid reads as an empty seat.
                return DeviceBatteryMath.ValidKind(View.GetZDO().GetInt(PowerKey, 0));
            }
        }

        internal float Units
        {
            get
            {
                if (View == null || !View.IsValid()) return 0;
                return View.GetZDO().GetFloat(UnitsKey, 0);
            }
        }

        /// <summary>The cart's hook into this deck.</summary>
        internal void SetupCart(Vagon cart)
        {
            Cart = cart;
            _bodies = cart.GetComponentsInChildren<Rigidbody>();
            if (cart.m_attachPoint != null)
            {
                // The attach point decides which end is the front: a point at local z >= 0 means
                // the cart is pulled along its own forward axis, otherwise reversed.
                _frontSign = transform.InverseTransformPoint(cart.m_attachPoint.position).z >= 0f ? 1f : -1f;
            }
            Carts.Add(this);
            Setup(null);
        }

        /// <summary>A destroyed cart must leave the registry.</summary>
        private void OnDestroy() => Carts.Remove(this);

        /// <summary>The cart that would push for this player: attached to one of ours, or the nearest
        /// one standing within reach.</summary>
        internal static RuneDeck CartFor(Player player, int kind = 1)
        {
            if (player == null) return null;
            RuneDeck best = null;
            // Reach is 20 m, compared squared (400) to save a root. An attached cart wins at once,
            // before any distance.
            float bestSq = 400f;
            foreach (RuneDeck candidate in Carts)
            {
                if (candidate == null || candidate.Cart == null) continue;
                if (RuneDeckMath.KindAt(candidate.Kinds, 0) != kind) continue;
                if (candidate.Cart.IsAttached(player)) return candidate;
                float sq = (candidate.transform.position - player.transform.position).sqrMagnitude;
                if (sq > bestSq) continue;
                best = candidate;
                bestSq = sq;
            }
            return best;
        }

        /// <summary>
        /// The direction this cart's rune pushes: straight ahead of the pulling body.
        /// </summary>
        internal Vector3 Push() => transform.forward * _frontSign;

        internal void Setup(Ship ship)
        {
            Ship = ship;
            View = GetComponent<ZNetView>();
            _body = GetComponent<Rigidbody>();
            _wear = GetComponent<WearNTear>();

            View.Register<ZPackage>(Rpc, OnAsk);
            View.Register<ZPackage>(RpcNo, OnAnswer);

            // A vehicle's ruin drops the fitted rune and the seated unit.
            if (_wear != null) _wear.m_onDestroyed += OnWrecked;
        }

        /// <summary>One verb for every request: <paramref name="op"/> is the request, <paramref name="count"/>
        /// its number, and <paramref name="units"/> the units a battery is carrying.</summary>
        private void Send(int op, int count, float units = 0f)
        {
            ZPackage package = new ZPackage();
            package.Write(op);
            package.Write(count);
            package.Write(units);
            View.InvokeRPC(Rpc, package);
        }

        /// <summary>True if the request was handled, whether the fitting is granted or refused.</summary>
        internal bool AskFit(Player player, ItemDrop.ItemData item)
        {
            if (View == null || !View.IsValid()) return false;

            if (!RuneDeckMath.CanFit(Kinds, 0, 1))
            {
                player.Message(MessageHud.MessageType.Center, Loc.T(Cart != null ? "rune_cart_has" : "rune_ship_has"));
                return true;
            }
            // The item leaves the inventory before the request is answered. A refusal hands it
            // back in OnAnswer, so nothing is lost or doubled.
            player.GetInventory().RemoveItem(item, 1);
            Send(OpFit, 1);
            return true;
        }

        /// <summary>Asks to fit the fan on this deck.</summary>
        internal bool AskFitFan(Player player, ItemDrop.ItemData item)
        {
            if (View == null || !View.IsValid()) return false;
            if (!RuneFan.On)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("rune_fan_off_server"));
                return true;
            }
            if (!RuneDeckMath.CanFit(Kinds, 0, 2))
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("rune_fan_has"));
                return true;
            }
            player.GetInventory().RemoveItem(item, 1);
            Send(OpFitFan, 1);
            return true;
        }

        /// <summary>Asks to switch the fan on or off: starting it demands a running unit; stopping is
        /// always obeyed.</summary>
        internal void AskFan(Player player)
        {
            if (View == null || !View.IsValid()) return;
            if (!HasFan)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("rune_fan_none"));
                return;
            }
            Send(OpFan, 0);
        }

        /// <summary>
        /// Asks to put a unit in the seat; a unit already seated is handed back by the answer.
        /// </summary>
        internal bool AskSeat(Player player, ItemDrop.ItemData item)
        {
            int kind = DeviceBattery.KindOf(item);
            if (View == null || !View.IsValid() || kind == 0) return false;
            if (!DeviceBattery.On)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("rune_power_off"));
                return true;
            }

            // The charge is read before the item is removed, since it travels in the request and
            // the item itself does not.
            float carried = DeviceBattery.Units(item);
            player.GetInventory().RemoveItem(item, 1);
            Send(OpSeat, kind, carried);
            return true;
        }

        /// <summary>Asks to spend units and fire the burst. Answered either way.</summary>
        internal void AskBurst(Player player)
        {
            if (View == null || !View.IsValid()) return;
            if (!HasRocket)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T(Cart != null ? "rune_cart_none" : "rune_ship_none"));
                return;
            }
            Send(OpBurst, 0);
        }

        /// <summary>
        /// The owner's handling of a request. Every outcome is answered to the asker; a refused item is
        /// handed back with the answer.
        /// </summary>
        private void OnAsk(long sender, ZPackage package)
        {
            // Only the owner writes the view, so every other client ignores the request; the
            // owner's answer is the one reply the asker gets.
            if (!View.IsOwner()) return;

            int op = package.ReadInt();
            int count = package.ReadInt();
            float units = package.ReadSingle();

            // The arm handles its own requests.
            RuneArm arm = GetComponent<RuneArm>();
            // The arm's ops go over this same verb, so it is checked before the deck's own
            // handling and before the devices switch.
            if (arm != null && RuneArmsMath.Owns(op))
            {
                arm.Ask(sender, op, count, units);
                return;
            }

            ZDO zdo = View.GetZDO();
            int kinds = zdo.GetInt(KindKey, 0);

            if (!RuneDevices.On)
            {
                // With devices switched off, the fitted rune (at most one) or the seated unit is
                // refused and handed back. A seat request carries its unit kind in count, the fit
                // requests a count of 1.
                int refused = op == OpSeat ? DeviceBatteryMath.ValidKind(count) : Mathf.Clamp(count, 0, 1);
                // Only a refused unit carries charge back, clamped to its own size so a bad value
                // cannot make a fuller unit.
                float left = op == OpSeat && refused != 0 ? DeviceBatteryMath.Clamp(units, DeviceBatteryMath.Size(refused)) : 0f;
                No(sender, "rune_ship_off", op, refused, 0, left);
                return;
            }

            if (op == OpFit)
            {
                if (!RuneDeckMath.CanFit(kinds, 0, 1)) { No(sender, "rune_ship_has", op, Mathf.Clamp(count, 0, 1)); return; }
                zdo.Set(KindKey, RuneDeckMath.WithKind(kinds, 0, 1));
                No(sender, "rune_ship_fitted", op, 0);
                return;
            }

            if (op == OpFitFan)
            {
                if (!RuneFan.On) { No(sender, "rune_fan_off_server", op, Mathf.Clamp(count, 0, 1)); return; }
                if (!RuneDeckMath.CanFit(kinds, 0, 2)) { No(sender, "rune_fan_has", op, Mathf.Clamp(count, 0, 1)); return; }
                zdo.Set(KindKey, RuneDeckMath.WithKind(kinds, 0, 2));
                zdo.Set("MP_rd_on", false);    // a fitted fan starts switched off: the user starts it
                No(sender, "rune_fan_fitted", op, 0);
                return;
            }

            if (op == OpFan)
            {
                if (RuneDeckMath.KindAt(kinds, 0) != 2) { No(sender, "rune_fan_none", op, 0); return; }

                // Stopping is always obeyed.
                if (zdo.GetBool("MP_rd_on", false))
                {
                    zdo.Set("MP_rd_on", false);
                    _fanOwed = 0f;  // a later run never inherits an owed slice
                    No(sender, "rune_fan_stopped", op, 0);
                    return;
                }

                // Starting is where the server's switch, the power switch and a dry seat answer no.
                if (!RuneFan.On) { No(sender, DeviceBattery.On ? "rune_fan_off_server" : "rune_power_off", op, 0); return; }
                int off = DeviceBatteryMath.ValidKind(zdo.GetInt(PowerKey, 0));
                if (off == 0) { No(sender, "rune_power_none", op, 0); return; }
                float carried = DeviceBatteryMath.Clamp(zdo.GetFloat(UnitsKey, 0f), DeviceBatteryMath.Size(off));
                if (!RuneW1Math.FanRuns(true, off, carried)) { No(sender, "rune_fan_empty", op, 0); return; }

                zdo.Set("MP_rd_on", true);
                _fanOwed = 0f;
                No(sender, "rune_fan_started", op, 0, DeviceBatteryMath.Shown(carried));
                return;
            }

            if (op == OpSeat)
            {
                int newKind = DeviceBatteryMath.ValidKind(count);
                // An unknown kind is dropped without an answer; the item is already gone from the
                // asker's inventory.
                if (newKind == 0) return;

                // What the unit carries, clamped to the unit's own size.
                float fresh = DeviceBatteryMath.Clamp(units, DeviceBatteryMath.Size(newKind));

                if (!DeviceBattery.On)
                {
                    No(sender, "rune_power_off", op, newKind, 0, fresh);
                    return;
                }

                int old = DeviceBatteryMath.ValidKind(zdo.GetInt(PowerKey, 0));
                // The old unit's charge is read before the new one overwrites it, so the
                // swapped-out unit goes back with what it carried.
                float carried = DeviceBatteryMath.Clamp(zdo.GetFloat(UnitsKey, 0f), DeviceBatteryMath.Size(old));

                zdo.Set(PowerKey, newKind);
                zdo.Set(UnitsKey, fresh);
                // The old kind travels as the handed-back item, its units in the last field, and
                // the new unit's shown charge as the message number. With an empty seat, old is 0
                // and nothing is returned.
                No(sender, old != 0 ? "rune_power_swapped" : "rune_power_seated", op, old, DeviceBatteryMath.Shown(fresh), carried);
                return;
            }

            if (op == OpBurst)
            {
                if (RuneDeckMath.KindAt(kinds, 0) != 1) { No(sender, "rune_ship_none", op, 0); return; }
                // Refused while a burst is still running or during the rest after it. The rest is
                // burst length plus 4 s, so with 3 s of burst another fire waits 7 s from the last
                // one.
                if (_burst > 0f || Time.time < _restUntil) { No(sender, "rune_ship_rest", op, 0); return; }

                if (!DeviceBattery.On) { No(sender, "rune_power_off", op, 0); return; }
                if (DeviceBatteryMath.ValidKind(zdo.GetInt(PowerKey, 0)) == 0) { No(sender, "rune_power_none", op, 0); return; }
                float carried;
                // A burst costs 20 units. The charge is only written back when Spend grants it.
                if (!DeviceBatteryMath.Spend(zdo.GetFloat(UnitsKey, 0f), 20f, out carried)) { No(sender, "rune_power_empty", op, 0); return; }

                zdo.Set(UnitsKey, carried);
                _burst = 3f;
                _owned = true;
                // The rest covers the 3 s burst and then 4 s more.
                _restUntil = Time.time + 3f + 4f;
                zdo.Set(BurstKey, _burst);
                // The first mirror write came just above, so the next periodic one is half a
                // second away.
                _nextWrite = Time.time + 0.5f;
                RuneDevices.Fx(2, Mouth(), transform.rotation);
                No(sender, "rune_ship_burst", op, 0, DeviceBatteryMath.Shown(carried));
            }
        }

        private void No(long sender, string key, int op, int back, int number = 0, float units = 0f)
        {
            ZPackage package = new ZPackage();
            package.Write(key);
            package.Write(op);
            package.Write(back);
            package.Write(number);
            package.Write(units);
            View.InvokeRPC(sender, RpcNo, package);
        }

        /// <summary>
        /// The answer, spoken on the client that asked: an item handed back goes into the asker's
        /// inventory here, and the answer's message is shown with its number.
        /// </summary>
        private void OnAnswer(long sender, ZPackage package)
        {
            string key = package.ReadString();
            int op = package.ReadInt();
            int back = package.ReadInt();
            int number = package.ReadInt();
            float carried = package.ReadSingle();

            if (RuneArmsMath.Owns(op))
            {
                RuneArms.Answer(this, key, op, back, number, carried);
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null) return;

            // Only refusals carry back > 0; a granted fit answers with 0, so nothing is added.
            if (back > 0 && op == OpFit) player.GetInventory().AddItem("MP_Rune_Eldflaug", 1, 1, 0, 0L, "", false, false);
            else if (back > 0 && op == OpFitFan) player.GetInventory().AddItem("MP_Rune_Vindbelgr", 1, 1, 0, 0L, "", false, false);
            else if (back > 0 && op == OpSeat)
            {
                int kind = DeviceBatteryMath.ValidKind(back);
                // The returned charge is clamped again on the receiving side, to the returned
                // kind's size.
                if (kind != 0) DeviceBattery.Give(player, kind, DeviceBatteryMath.Clamp(carried, DeviceBatteryMath.Size(kind)));
            }

            player.Message(MessageHud.MessageType.Center, Loc.T(key, number));
        }

        /// <summary>The vehicle's ruin: the owner drops the fitted rune and the seated unit, and clears
        /// the deck.</summary>
        private void OnWrecked()
        {
            // Only the owner drops the items and clears the view, so each vehicle's loss yields
            // one set of drops and not one per client.
            if (View == null || !View.IsValid() || !View.IsOwner()) return;

            ZDO zdo = View.GetZDO();
            Vector3 at = transform.position + Vector3.up * 1.5f;
            if (RuneDeckMath.KindAt(zdo.GetInt(KindKey, 0), 0) == 1) Drop("MP_Rune_Eldflaug", 1, at);
            else if (RuneDeckMath.KindAt(zdo.GetInt(KindKey, 0), 0) == 2) Drop("MP_Rune_Vindbelgr", 1, at);

            int power = DeviceBatteryMath.ValidKind(zdo.GetInt(PowerKey, 0));
            // Offset sideways so the unit does not spawn inside the rune drop.
            if (power != 0) DeviceBattery.Drop(power, zdo.GetFloat(UnitsKey, 0f), at + Vector3.right * 0.4f);

            // Cleared after dropping so a second destroy event cannot drop the same items twice.
            zdo.Set(KindKey, 0);
            zdo.Set(PowerKey, 0);
            zdo.Set(UnitsKey, 0f);
            zdo.Set("MP_rd_on", false);
        }

        private static void Drop(string prefab, int count, Vector3 at)
        {
            GameObject source = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            if (source == null || count <= 0) return;

            ItemDrop drop = Instantiate(source, at, Quaternion.identity).GetComponent<ItemDrop>();
            // The stack is capped at the prefab's max stack size.
            if (drop != null) drop.SetStack(Mathf.Min(count, drop.m_itemData.m_shared.m_maxStackSize));
        }

        /// <summary>The deck's lines in the hover text: what a fitted vehicle has and what it needs.</summary>
        internal string HoverLines()
        {
            string lines = PowerLine();
            if (HasFan) return lines + FanLines();
            if (!HasRocket)
            {
                string fit = "\n" + Loc.T(Cart != null ? "rune_cart_fit_hint" : "rune_ship_fit_hint");
                if (RuneFan.On) fit += "\n" + Loc.T("rune_fan_fit_hint");
                return fit + lines;
            }

            if (RuneDevices.KeySet(RuneDevices.BurstKey)) lines += "\n" + Loc.T("rune_ship_key", RuneDevices.BurstKey.Value.ToString());
            else lines += "\n" + Loc.T("rune_ship_nokey");
            return lines;
        }

        private string FanLines()
        {
            if (!RuneFan.On) return "\n" + Loc.T("rune_fan_off_server");
            string mode = "\n" + Loc.T(FanOn ? "rune_fan_running" : "rune_fan_idle");
            if (RuneGust.On)
            {
                mode += "\n" + Loc.T("rune_gust_hover");
                int place = GustMask;
                if (FanOn && RuneGustMath.Carries(place)) mode += "\n" + Loc.T("rune_gust_carry", RuneGust.Words(place));
            }
            if (RuneFan.KeySet) return mode + "\n" + Loc.T("rune_fan_key", RuneFan.Key.Value.ToString());
            return mode + "\n" + Loc.T("rune_fan_nokey");
        }

        private string PowerLine()
        {
            if (!DeviceBattery.On) return (HasRocket || HasFan) ? "\n" + Loc.T("rune_power_off") : "";
            int power = Power;
            if (power == 0) return "\n" + Loc.T("rune_power_hint");
            return "\n" + Loc.T("rune_power_have", DeviceBatteryMath.Shown(Units), DeviceBatteryMath.Shown(DeviceBatteryMath.Size(power)));
        }

        private Vector3 Mouth()
        {
            if (_mouth != null) return _mouth.position;
            return transform.position - (Cart != null ? Push() : transform.forward) * 3f + Vector3.up;
        }

        /// <summary>
        /// Where a cart's nozzle goes: centred over the cart's own body, just past its rear end and
        /// high enough to clear the wheels.
        /// </summary>
        private Vector3 CartSternLocal()
        {
            Bounds wood = VehicleLooks.Measure(transform);
            // A cart with no measurable body gets a fixed spot 1.5 m behind, on the side opposite
            // the front.
            if (wood.size.sqrMagnitude < 0.01f) return new Vector3(0f, 0.8f, -_frontSign * 1.5f);

            // Rear is the bounds end opposite the front sign, pushed 0.3 m further out.
            float rear = _frontSign > 0f ? wood.min.z - 0.3f : wood.max.z + 0.3f;
            return new Vector3(wood.center.x, wood.min.y + 0.9f, rear);
        }

        /// <summary>
        /// Whether every wheel has found ground: one downward ray per wheel from its centre, ignoring
        /// the cart's own colliders.
        /// </summary>
        private bool WheelsDown()
        {
            int each = 0;
            int grounded = 0;
            // A cart without a wheel list counts zero wheels; the verdict for that case is left to
            // RuneDeckMath.WheelsDown.
            Rigidbody[] wheels = Cart.m_wheels ?? new Rigidbody[0];
            foreach (Rigidbody wheel in wheels)
            {
                if (wheel == null) continue;
                each++;
                Collider shape = wheel.GetComponentInChildren<Collider>();
                // The ray reaches the wheel's half height plus 0.3 m, or 0.8 m when the wheel has
                // no collider.
                float reach = (shape != null ? shape.bounds.extents.y : 0.5f) + 0.3f;
                int n = Physics.RaycastNonAlloc(wheel.worldCenterOfMass, Vector3.down, Probe, reach,
                    -1, QueryTriggerInteraction.Ignore);
                for (int k = 0; k < n; k++)
                {
                    // Hits on the cart's own parts are skipped; the first foreign hit counts the
                    // wheel once and stops.
                    if (Probe[k].collider.transform.IsChildOf(transform)) continue;
                    grounded++;
                    break;
                }
            }
            return RuneDeckMath.WheelsDown(grounded, each);
        }

        /// <summary>
        /// Whether a cart is tended: attached, or the local player stands within reach of it.
        /// </summary>
        private bool Attended()
        {
            if (Cart.IsAttached()) return true;

            Player local = Player.m_localPlayer;
            return local != null && RuneDeckMath.NearEnough(Vector3.Distance(local.transform.position, transform.position));
        }

        /// <summary>
        /// Whether this tick pushes the cart on this client: devices on, tended, upright, not pinned,
        /// and every wheel down.
        /// </summary>
        private bool CartReady()
        {
            // Upright means tilted less than 60 degrees, so the dot of up with world up is at
            // least 0.5.
            return RuneDevices.On && Attended() && Vector3.Dot(transform.up, Vector3.up) >= 0.5f
                && !RuneStakes.Pinned(gameObject) && WheelsDown();
        }

        /// <summary>
        /// The rune's force on a cart: along the ground's slope in the push direction, lifted as
        /// RuneDeckMath.CartRise decides, applied to every body of the cart alike.
        /// </summary>
        private void PushCart(float force)
        {
            _pushed = false;
            // The cart's speed is taken from the main body, while the force goes to all of them.
            float allowed = RuneDeckMath.Allowed(_body.linearVelocity.magnitude, RuneDeckMath.CartTop(RuneDevices.Cap), force);
            if (allowed <= 0f) return;

            Vector3 facing = Push();
            Vector3 flat = new Vector3(facing.x, 0f, facing.z);
            // A push that points straight up or down has no ground direction, so nothing is
            // applied.
            if (flat.sqrMagnitude < 0.0001f) return;
            flat.Normalize();

            Vector3 com = _body.worldCenterOfMass;
            Vector3 ground = com;
            Vector3 normal = Vector3.up;
            if (ZoneSystem.instance != null)
            {
                ZoneSystem.instance.GetGroundData(ref ground, out normal, out _, out _, out _);
            }
            Vector3 lateral = Vector3.ProjectOnPlane(flat, normal);
            float pitchTilt = lateral.sqrMagnitude > 0.0001f ? lateral.normalized.y : 0f;
            float lift = RuneDeckMath.CartRise(pitchTilt, com.y - ground.y, Cart.IsAttached());
            // The lift sets the upward share and the rest goes to the flat direction, so the
            // result stays unit length. With lift 0.6, the flat share is sqrt(1 - 0.36) = 0.8.
            Vector3 direction = flat * Mathf.Sqrt(Mathf.Max(0f, 1f - lift * lift)) + Vector3.up * lift;
            foreach (Rigidbody body in (_bodies != null && _bodies.Length > 0 ? _bodies : new[] { _body }))
            {
                // Acceleration mode ignores mass, so every body gets the same speed change and the
                // cart's parts stay together.
                if (body != null) body.AddForce(direction * allowed, ForceMode.Acceleration);
            }
            _pushed = true;
        }

        /// <summary>
        /// Where the nozzle sits on the hull: astern, centred between the sides, and raised to the top
        /// of the float collider. A cart gets its own position.
        /// </summary>
        private Vector3 SternLocal()
        {
            if (Cart != null) return CartSternLocal();

            BoxCollider foot = Ship != null ? Ship.m_floatCollider : null;
            if (foot == null) return new Vector3(0f, 1f, -3f);

            // foot.center minus (0, -h/2, d/2) gives the top back edge of the float box: half the
            // height up, half the depth back.
            Vector3 rear = foot.transform.TransformPoint(foot.center - new Vector3(0f, -foot.size.y * 0.5f, foot.size.z * 0.5f));
            Vector3 local = transform.InverseTransformPoint(rear);
            local.x = 0f;
            local.z += 0.7f;
            // The nozzle sits at least 0.4 m up, plus 0.2 m.
            local.y = Mathf.Max(local.y, 0.4f) + 0.2f;
            return local;
        }

        private void FixedUpdate()
        {
            if (View == null || !View.IsValid() || _body == null) return;

            if (!View.IsOwner())
            {
                _owned = false;
                return;
            }

            ZDO zdo = View.GetZDO();
            // Ownership just arrived (or this is the first owned tick): the burst time is resumed
            // from the mirrored value, and the fan debt starts fresh so it is not charged twice.
            if (!_owned)
            {
                // A new owner picks up the burst where the view left it.
                _owned = true;
                _burst = zdo.GetFloat(BurstKey, 0f);
                _fanOwed = 0f;
            }
            float dt = Time.fixedDeltaTime;

            if (RuneDeckMath.KindAt(zdo.GetInt(KindKey, 0), 0) == 2) Blow(zdo, dt);
            // The fan runs above this on its own; everything below is the rocket burst.
            if (_burst <= 0f) return;

            _burst -= dt;
            if (_burst <= 0f)
            {
                _burst = 0f;
                // The zero is written at once, so other clients stop the flame without waiting for
                // the half-second mirror.
                zdo.Set(BurstKey, 0f);
            }
            else if (Time.time >= _nextWrite)
            {
                // The remaining burst is mirrored at most twice a second, to spare network writes;
                // other clients only need it for the flame.
                _nextWrite = Time.time + 0.5f;
                zdo.Set(BurstKey, _burst);
            }

            if (Cart != null)
            {
                if (HasRocket && CartReady())
                {
                    PushCart(18f * RuneDevices.Strength);
                    // Time is counted only when PushCart actually applied force, which a speed cap
                    // or a vertical facing can prevent.
                    if (_pushed) PushedFor += dt;
                }
                return;
            }

            if (!RuneDevices.On || !HasRocket || Ship == null || !Ship.HasPlayerOnboard() || ShipAnchor.Anchored(Ship)
                || RuneStakes.Pinned(gameObject)) return;

            // A capsized ship is not pushed.
            if (Vector3.Dot(transform.up, Vector3.up) < 0.5f) return;

            Vector3 com = _body.worldCenterOfMass;
            // A centre of mass more than 1.5 m above the water means the ship is out of it, so it
            // is not pushed.
            if (com.y - Floating.GetWaterLevel(com, ref _water) > 1.5f) return;

            float allowed = RuneDeckMath.Allowed(Ship.GetSpeed(), RuneDevices.Cap, 6f * RuneDevices.Strength);
            if (allowed <= 0f) return;

            PushedFor += dt;
            _body.AddForce(transform.forward * allowed, ForceMode.Acceleration);
        }

        /// <summary>
        /// Whether a ship is to be blown by the fan: devices on, a player aboard, not anchored, tied or
        /// pinned, upright and afloat.
        /// </summary>
        private bool ShipReady()
        {
            if (!RuneDevices.On || Ship == null || !Ship.HasPlayerOnboard() || ShipAnchor.Anchored(Ship)
                || MooringPost.Tied(Ship) || RuneStakes.Pinned(gameObject)) return false;
            if (Vector3.Dot(transform.up, Vector3.up) < 0.5f) return false;

            Vector3 com = _body.worldCenterOfMass;
            return com.y - Floating.GetWaterLevel(com, ref _water) <= 1.5f;
        }

        /// <summary>
        /// The fan, run once per physics step on the owner: it spends the seated units while it works,
        /// stirs the gust and pushes the vehicle.
        /// </summary>
        private void Blow(ZDO zdo, float dt)
        {
            // A switched-off fan drops any owed time, so turning it on later never inherits a
            // debt.
            if (!zdo.GetBool("MP_rd_on", false))
            {
                _fanOwed = 0f;
                _gust.Rest(zdo);
                return;
            }
            // With the server switch off, the fan stays marked on but neither spends nor blows.
            if (!RuneFan.On) return;

            // A unit that reads dead switches the fan off.
            int off = DeviceBatteryMath.ValidKind(zdo.GetInt(PowerKey, 0));
            float carried = DeviceBatteryMath.Clamp(zdo.GetFloat(UnitsKey, 0f), DeviceBatteryMath.Size(off));
            if (!RuneW1Math.FanRuns(true, off, carried)) { Dry(zdo); return; }
            bool mooring = Cart != null ? CartReady() : ShipReady();
            bool springing = RuneGust.On && RuneGust.Watched(transform.position);

            // Units are only spent while the fan actually pushes or feeds a watched gust.
            if (!mooring && !springing) return;
            // A watched gust uses its own cost rate, set by the gust's mask.
            _fanOwed = springing ? RuneGustMath.Owed(_fanOwed, dt, _gust.Mask) : RuneW1Math.FanOwed(_fanOwed, dt);
            if (RuneW1Math.FanDue(_fanOwed))
            {
                carried = RuneW1Math.Drain(carried, _fanOwed);
                _fanOwed = 0f;
                // Spending is batched in slices, so the view is written once per due slice and not
                // on every physics step.
                zdo.Set(UnitsKey, carried); // the replicated value only moves when spent
                if (carried <= 0f) { Dry(zdo); return; }
            }

            if (springing)
            {
                GustFor += dt;
                _gust.Step(zdo, GustFrom, GustWay, transform);
            }

            if (!mooring) return;

            BlownFor += dt;
            if (Cart != null)
            {
                PushCart(9f);
                return;
            }
            // The fan pushes a ship at 3, half the rocket's base 6, and is not scaled by device
            // strength.
            float allowed = RuneDeckMath.Allowed(Ship.GetSpeed(), RuneDevices.Cap, 3f);
            if (allowed > 0f) _body.AddForce(transform.forward * allowed, ForceMode.Acceleration);
        }

        /// <summary>A fan whose unit has run dry: off, and a nearby player told.</summary>
        private void Dry(ZDO zdo)
        {
            zdo.Set("MP_rd_on", false);
            _fanOwed = 0f;

            Player local = Player.m_localPlayer;
            // Only a local player within 20 m is told that the unit ran dry.
            if (local != null && Vector3.Distance(local.transform.position, transform.position) <= 20f)
            {
                local.Message(MessageHud.MessageType.Center, Loc.T("rune_fan_empty"));
            }
        }

        /// <summary>
        /// The device's look on every client: the fitted shape, the turning axle, the breathing fan,
        /// the glow and the puffs of a burning rocket.
        /// </summary>
        private void Update()
        {
            if (GUIManager.IsHeadless() || View == null || !View.IsValid()) return;

            // The axle keeps turning after a stop until the ease falls to 0. It takes 0.4 s to
            // spin up and 0.8 s to wind down.
            if (_spin != null && (_blowing || _spinEase > 0f))
            {
                float dt = Time.deltaTime;
                _spinEase = _blowing
                    ? Mathf.Min(1f, _spinEase + dt / 0.4f)
                    : Mathf.Max(0f, _spinEase - dt / 0.8f);
                // At full ease the axle turns 540 degrees a second, which is 1.5 turns.
                float advance = _spinEase * 540f * dt;
                FanSpun += advance;
                // The shown angle wraps at 360 to keep it small, while FanSpun keeps the whole
                // total.
                _spinAngle = Mathf.Repeat(_spinAngle + advance, 360f);
                _spin.localRotation = Quaternion.AngleAxis(_spinAngle, Vector3.forward);
            }

            if (_blowing && _pump != null)
            {
                _pump.localScale = Vector3.Scale(_pumpSize,
                    new Vector3(1f, 1f + 0.08f * Mathf.Sin(Time.time * Mathf.PI * 1.2f), 1f));
            }

            // Between checks of the view, which run every 0.25 s, only the flame puffs are kept
            // going, one each 0.8 s.
            if (Time.time < _nextLook)
            {
                if (_burning && _mouth != null && Time.time >= _nextPuff)
                {
                    _nextPuff = Time.time + 0.8f;
                    RuneDevices.Spawn("fx_DvergerMage_Fire_hit", _mouth.position,
                        Quaternion.LookRotation(Cart != null ? -Push() : -transform.forward), View.IsOwner(), 0.3f);
                }
                return;
            }
            _nextLook = Time.time + 0.25f;

            ZDO zdo = View.GetZDO();
            // With devices off, the look drops to nothing while the view still keeps the kind.
            int kind = RuneDevices.On ? RuneDeckMath.KindAt(zdo.GetInt(KindKey, 0), 0) : 0;
            if (kind != _shownKind)
            {
                _shownKind = kind;
                Look(kind);
            }

            // Lit for the rune that is actually going.
            bool burning = kind == 1 && zdo.GetFloat(BurstKey, 0f) > 0f;
            // A running fan whose units are already 0 is shown idle, even before the owner
            // switches it off.
            bool blowing = kind == 2 && RuneFan.On && zdo.GetBool("MP_rd_on", false) && zdo.GetFloat(UnitsKey, 0f) > 0f;
            if (burning != _burning || blowing != _blowing)
            {
                _burning = burning;
                _blowing = blowing;
                if (_glow != null) _glow.enabled = burning || blowing;
                // A fan that stops is put back to its resting scale, so it does not freeze
                // mid-swell.
                if (!blowing) { if (_pump != null) _pump.localScale = _pumpSize; }
            }
            if (_glow != null && burning)
            {
                // The flame glow flickers between 0.7 and 1.1 in intensity.
                _glow.intensity = 1.1f * (0.85f + 0.15f * Mathf.Sin(Time.time * Mathf.PI * 0.8f));
            }
            else if (_glow != null && blowing)
            {
                _glow.intensity = RuneW1Math.LightIntensity(0.8f);
            }

            // The gust's look follows the place it reaches, and the glow takes its colour.
            bool springs = blowing && RuneGust.On;
            int place = springs ? zdo.GetInt("MP_rd_gust", 0) : 0;
            _gust.Show(_mouth, springs, place);
            if (_glow != null && blowing) _glow.color = RuneGust.Glow(place);
        }

        /// <summary>Builds the local look for the fitted rune, replacing any earlier one.</summary>
        private void Look(int kind)
        {
            if (_nozzle != null)
            {
                Destroy(_nozzle);
                _nozzle = null;
                _glow = null;
                _mouth = null;
                _pump = null;
            }
            // A new look starts unlit, so the next check turns the glow on if the rune is going.
            _burning = false;
            _blowing = false;

            if (kind == 2)
            {
                LookFan();
                return;
            }
            if (kind != 1) return;

            GameObject barrel = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("dvergrprops_barrel") : null;
            _nozzle = new GameObject("MP_RuneStern");
            _nozzle.transform.SetParent(transform, false);
            _nozzle.transform.localPosition = SternLocal();
            // A cart pulled from behind turns the nozzle 180 degrees, so it faces away from the
            // push.
            _nozzle.transform.localRotation = _frontSign > 0f ? Quaternion.identity : Quaternion.Euler(0f, 180f, 0f);
            if (ContraptionLooks.Zonai(_nozzle.transform, "Eldflaug", 0.9f, true) == null)
            {
                Barrel(barrel, "dvergrprops_barrel for the Eldflaug look, so it is left out. Said once per ship.", 0.9f);
            }

            GameObject mouth = new GameObject("mouth");
            mouth.transform.SetParent(_nozzle.transform, false);
            mouth.transform.localPosition = new Vector3(0f, 0f, -0.6f);
            _mouth = mouth.transform;
            _glow = mouth.AddComponent<Light>();
            _glow.type = LightType.Point;
            _glow.color = new Color(1f, 0.62f, 0.3f);
            _glow.intensity = 1.1f;
            _glow.range = 5f;
            _glow.shadows = LightShadows.None;
            _glow.enabled = false;
        }

        /// <summary>Copies a game prefab's look under the nozzle, scaled to <paramref name="size"/> and
        /// centred on it; warns when it cannot.</summary>
        private Transform Barrel(GameObject source, string warning, float size)
        {
            GameObject shape = new GameObject("shape");
            shape.transform.SetParent(_nozzle.transform, false);
            shape.transform.localRotation = Quaternion.identity;
            if (source == null || VehicleLooks.CopyLooks(source, shape.transform, 3f, null) == 0)
            {
                Plugin.Log.LogWarning("Rune devices could not copy " + warning);
                return shape.transform;
            }

            Bounds copied = VehicleLooks.Measure(shape.transform);
            float largest = Mathf.Max(copied.size.x, Mathf.Max(copied.size.y, copied.size.z));
            // The largest side is scaled to the given size. A shape below 0.01 is left unscaled so
            // a near-zero size cannot blow it up.
            shape.transform.localScale = Vector3.one * (largest > 0.01f ? size / largest : 1f);
            Bounds whole = VehicleLooks.Measure(_nozzle.transform);
            // The copy is centred on the nozzle by measuring the whole nozzle after scaling.
            shape.transform.localPosition = -whole.center;
            return shape.transform;
        }

        /// <summary>The fan's look: a turning shape when one is available, otherwise a copied forge part.</summary>
        private void LookFan()
        {
            GameObject forge = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("forge_ext1") : null;
            _nozzle = new GameObject("MP_RuneStern");
            _nozzle.transform.SetParent(transform, false);
            _nozzle.transform.localPosition = SternLocal();
            _nozzle.transform.localRotation = _frontSign > 0f ? Quaternion.identity : Quaternion.Euler(0f, 180f, 0f);

            GameObject spin = new GameObject("spin");
            spin.transform.SetParent(_nozzle.transform, false);
            Transform shape = ContraptionLooks.Zonai(spin.transform, "Vindbelgr", 1f, true);
            // The axle turns only when the turning shape exists; the forge copy fallback has no
            // spin.
            _spin = shape != null ? spin.transform : null;
            _spinEase = 0f;
            _pump = shape != null ? shape : Barrel(forge, "forge_ext1 for the Vindbelgr look, so it is left out. Said once per host.", 1f);
            // Read after the shape is built, so the breathing swells around the shape's own scale.
            _pumpSize = _pump.localScale;

            GameObject mouth = new GameObject("mouth");
            mouth.transform.SetParent(_nozzle.transform, false);
            mouth.transform.localPosition = new Vector3(0f, 0f, -0.6f);
            _mouth = mouth.transform;
            _glow = mouth.AddComponent<Light>();
            _glow.type = LightType.Point;
            _glow.color = new Color(1f, 0.62f, 0.3f);
            _glow.intensity = RuneW1Math.LightIntensity(0.8f);
            _glow.range = 4f;
            _glow.shadows = LightShadows.None;
            _glow.enabled = false;
        }
    }
}
