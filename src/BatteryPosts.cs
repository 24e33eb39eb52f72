/*
 * Builds a placeable post with two seats for device batteries and keeps each seat's kind and
 * charge in the post's networked ZDO. BatteryPosts.Register clones a stone pillar into the piece,
 * adds hidden seat models and a light, and ties the piece to the DeviceBattery.On switch. On a
 * client, BatteryPost turns interact and item use into small RPC requests. The ZDO owner applies
 * them in OnAsk and replies to the sender, whose OnAnswer hands items back and shows a message.
 * Other code draws power through BatteryPosts.PowerNear, which walks the shared All list of live
 * posts within reach.
 */
using System.Collections.Generic;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;

namespace CysaRa.Content
{
    internal sealed class BatteryPost : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Operation codes written first into each MP_RuneDeck package; OnAsk and OnAnswer compare
        /// against these same values, so sender and owner must agree on them.
        /// </summary>
        private const int OpSeat = 1;
        private const int OpTake = 3;
        private const int OpFeed = 4;
        private const int OpDraw = 5;

        private ZNetView _view;
        private Piece _piece;
        private WearNTear _wear;
        private Light _glow;
        /// <summary>
        /// Seat models indexed by seat and found by name in Awake; a slot stays null when its child
        /// is missing, and Update then skips it through the null-conditional calls.
        /// </summary>
        private readonly GameObject[] _small = new GameObject[2];
        private readonly GameObject[] _big = new GameObject[2];
        /// <summary>
        /// Last packed seat value the models were set for; -1 marks that nothing has been shown
        /// yet.
        /// </summary>
        private int _shownSeats = -1;
        /// <summary>
        /// Time.time before which Update does nothing, giving a half-second poll.
        /// </summary>
        private float _nextLook;

        /// <summary>
        /// Components, seat models and light are cached before the validity check, so Update can
        /// still run on an invalid view; the RPC handlers, the wreck hook and the All entry are
        /// only set up for a valid view.
        /// </summary>
        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            _piece = GetComponent<Piece>();
            _wear = GetComponent<WearNTear>();
            Transform glow = transform.Find("post_glow");
            _glow = glow != null ? glow.GetComponent<Light>() : null;
            for (int i = 0; i < 2; i++)
            {
                _small[i] = transform.Find("seat" + i + "_small")?.gameObject;
                _big[i] = transform.Find("seat" + i + "_big")?.gameObject;
            }
            if (_view == null || !_view.IsValid())
            {
                return;
            }
            // MP_RuneDeck carries requests to the owner and MP_RuneDeckNo carries answers back;
            // they use the package layouts written by Send and No.
            _view.Register<ZPackage>("MP_RuneDeck", OnAsk);
            _view.Register<ZPackage>("MP_RuneDeckNo", OnAnswer);
            if (_wear != null)
            {
                // Lets the owner spill the seated batteries when the post is wrecked.
                _wear.m_onDestroyed += OnWrecked;
            }
            // Only posts with a valid view at Awake join All, so PowerNear only walks those.
            All.Add(this);
        }

        private void OnDestroy()
        {
            // Removing a post that never joined All is harmless; List.Remove just returns false.
            All.Remove(this);
        }

        /// <summary>
        /// Packed kinds of both seats as read from the ZDO, 0 without a valid view;
        /// DeviceBatteryMath.SeatKind unpacks one seat from it.
        /// </summary>
        internal int Seats
        {
            get { return _view != null && _view.IsValid() ? _view.GetZDO().GetInt("MP_bp_seats", 0) : 0; }
        }

        internal int KindAt(int seat)
        {
            return DeviceBatteryMath.SeatKind(Seats, seat);
        }

        /// <summary>
        /// Stored charge of one seat, clamped to the capacity of the kind now seated there; seat 0
        /// reads FirstKey and any other index reads SecondKey.
        /// </summary>
        internal float UnitsAt(int seat)
        {
            if (_view == null || !_view.IsValid())
            {
                return 0f;
            }
            float full = DeviceBatteryMath.Size(KindAt(seat));
            return DeviceBatteryMath.Clamp(
                _view.GetZDO().GetFloat(seat == 0 ? BatteryPosts.FirstKey : BatteryPosts.SecondKey, 0f), full);
        }

        internal float Total
        {
            get { return UnitsAt(0) + UnitsAt(1); }
        }

        /// <summary>
        /// True when the two seats together have more than 0.001 units of spare capacity; with both
        /// seats full the spare is 0, so UseItem refuses a core with rune_post_charged.
        /// </summary>
        private bool Room()
        {
            return DeviceBatteryMath.Size(KindAt(0)) - UnitsAt(0)
                + DeviceBatteryMath.Size(KindAt(1)) - UnitsAt(1) > 0.001f;
        }

        /// <summary>
        /// Package layout is op, count, units in that order, matching the reads at the top of
        /// OnAsk; InvokeRPC without a target peer routes the call to the ZDO owner.
        /// </summary>
        private void Send(int op, int count, float units = 0f)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(op);
            pkg.Write(count);
            pkg.Write(units);
            _view.InvokeRPC("MP_RuneDeck", new object[] { pkg });
        }

        /// <summary>
        /// DeviceBatteryMath.Draw works out the new seat levels from the current ones, and false
        /// means it refused. The owner writes them at once; any other peer sends OpDraw so the
        /// owner recomputes from its own values, and this method then returns true as soon as the
        /// request is sent.
        /// </summary>
        internal bool Draw(float units)
        {
            float first, second;
            if (_view == null || !_view.IsValid()
                || !DeviceBatteryMath.Draw(UnitsAt(0), UnitsAt(1), units, out first, out second))
            {
                return false;
            }
            if (_view.IsOwner())
            {
                Write(first, second);
            }
            else
            {
                Send(OpDraw, 0, units);
            }
            return true;
        }

        /// <summary>
        /// Sets both seat levels in one call; callers pass the unchanged level for any seat they
        /// did not touch.
        /// </summary>
        private void Write(float first, float second)
        {
            ZDO zdo = _view.GetZDO();
            zdo.Set(BatteryPosts.FirstKey, first);
            zdo.Set(BatteryPosts.SecondKey, second);
        }

        public string GetHoverName()
        {
            return _piece != null ? Localization.instance.Localize(_piece.m_name) : "";
        }

        /// <summary>
        /// Lists each seat's kind and charge, then adds the take prompt only when some seat is
        /// filled and the action hint only when the PrivateArea check passes; with power off only
        /// the name and a notice are shown.
        /// </summary>
        public string GetHoverText()
        {
            string text = GetHoverName();
            if (!DeviceBattery.On)
            {
                return text + "\n" + Loc.T("rune_power_off");
            }
            bool any = false;
            for (int i = 0; i < 2; i++)
            {
                int kind = KindAt(i);
                any |= kind != 0;
                text += "\n" + Loc.T("rune_post_seat", i + 1,
                    kind == 0 ? Loc.T("rune_post_empty") : DeviceBattery.Line(kind, UnitsAt(i)));
            }
            // Without access, the hover ends after the seat lines.
            if (!PrivateArea.CheckAccess(transform.position, 0f, false, false))
            {
                return text;
            }
            if (any)
            {
                text += "\n" + Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] ") + Loc.T("rune_post_take");
            }
            return text + "\n" + Loc.T("rune_post_hint");
        }

        /// <summary>
        /// Use without an item takes out the fuller battery. Held and non-local uses are refused,
        /// and the local FullestSeat check only spares a round trip, since the owner picks the seat
        /// again in OnAsk.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || !(user is Player player) || player != Player.m_localPlayer || _view == null || !_view.IsValid())
            {
                return false;
            }
            if (!DeviceBattery.On)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("rune_power_off"));
                return true;
            }
            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false))
            {
                return false;
            }
            if (DeviceBatteryMath.FullestSeat(Seats, UnitsAt(0), UnitsAt(1)) < 0)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("rune_post_none"));
                return true;
            }
            Send(OpTake, 0);
            return true;
        }

        /// <summary>
        /// Accepts a battery item to seat or a SurtlingCore to charge the seats. The item leaves
        /// the inventory before the request is sent; when the owner refuses, its answer carries
        /// enough for OnAnswer to give it back.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            Player player = user as Player;
            if (player == null || player != Player.m_localPlayer || _view == null || !_view.IsValid())
            {
                return false;
            }
            int kind = DeviceBattery.KindOf(item);
            bool surtling = RuneDevices.Is(item, "SurtlingCore");
            if (kind == 0 && !surtling)
            {
                return false;
            }
            if (!DeviceBattery.On)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("rune_power_off"));
                return true;
            }
            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false))
            {
                return true;
            }
            if (kind != 0)
            {
                // Local free-seat check; the owner checks again and refunds the battery if it
                // finds no free seat.
                if (DeviceBatteryMath.FreeSeat(Seats) < 0)
                {
                    player.Message(MessageHud.MessageType.Center, Loc.T("rune_post_full"));
                    return true;
                }
                // Charge is read before the item is removed, so the seated battery keeps the
                // item's stored units.
                float units = DeviceBattery.Units(item);
                player.GetInventory().RemoveItem(item, 1);
                Send(OpSeat, kind, units);
                return true;
            }
            // A core needs at least one seated battery and some spare capacity, both checked
            // before the core is taken.
            if (Seats == 0)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("rune_post_none"));
                return true;
            }
            if (!Room())
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("rune_post_charged"));
                return true;
            }
            player.GetInventory().RemoveItem(item, 1);
            Send(OpFeed, 1);
            return true;
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        /// <summary>
        /// Every peer receiving the RPC runs this, but only the owner acts. It re-reads the seat
        /// kinds and levels from the ZDO, clamped to each seat's size, instead of relying on the
        /// sender's view. Most paths answer through No; OpDraw, an invalid kind and an unknown op
        /// get no answer.
        /// </summary>
        private void OnAsk(long sender, ZPackage pkg)
        {
            if (!_view.IsOwner())
            {
                return;
            }
            int op = pkg.ReadInt();
            int count = pkg.ReadInt();
            float units = pkg.ReadSingle();
            ZDO zdo = _view.GetZDO();
            int seats = zdo.GetInt("MP_bp_seats", 0);
            float full0 = DeviceBatteryMath.Size(DeviceBatteryMath.SeatKind(seats, 0));
            float full1 = DeviceBatteryMath.Size(DeviceBatteryMath.SeatKind(seats, 1));
            float units0 = DeviceBatteryMath.Clamp(zdo.GetFloat(BatteryPosts.FirstKey, 0f), full0);
            float units1 = DeviceBatteryMath.Clamp(zdo.GetFloat(BatteryPosts.SecondKey, 0f), full1);
            // A refused draw is dropped without reply; the requester's Draw has already returned
            // true.
            if (op == OpDraw)
            {
                float first, second;
                if (DeviceBattery.On && DeviceBatteryMath.Draw(units0, units1, units, out first, out second))
                {
                    Write(first, second);
                }
                return;
            }
            if (op == OpSeat)
            {
                // For OpSeat, count carries the battery kind; ValidKind yielding 0 ends the
                // request.
                int kind = DeviceBatteryMath.ValidKind(count);
                if (kind == 0)
                {
                    return;
                }
                // The sender's units are clamped to the capacity of the new kind.
                units = DeviceBatteryMath.Clamp(units, DeviceBatteryMath.Size(kind));
                int free = DeviceBatteryMath.FreeSeat(seats);
                if (!DeviceBattery.On || free < 0)
                {
                    // back is the kind and units the clamped charge, so OnAnswer gives the same
                    // battery back.
                    No(sender, DeviceBattery.On ? "rune_post_full" : "rune_power_off", op, kind, 0, units);
                    return;
                }
                // The new kind goes into the free seat and the other seat keeps its kind; with
                // free = 1 and seat 0 holding kind 2, the packed pair is (2, kind).
                int first = free == 0 ? kind : DeviceBatteryMath.SeatKind(seats, 0);
                int second = free == 1 ? kind : DeviceBatteryMath.SeatKind(seats, 1);
                zdo.Set("MP_bp_seats", DeviceBatteryMath.PackSeats(first, second));
                Write(free == 0 ? units : units0, free == 1 ? units : units1);
                // back 0 means nothing is returned; the message number comes from
                // DeviceBatteryMath.Shown of the seated charge.
                No(sender, "rune_post_seated", op, 0, DeviceBatteryMath.Shown(units));
                return;
            }
            if (op == OpTake)
            {
                // FullestSeat names the seat to empty, or a negative value when none qualifies.
                int pick = DeviceBatteryMath.FullestSeat(seats, units0, units1);
                if (pick < 0)
                {
                    No(sender, "rune_post_none", op, 0);
                    return;
                }
                int kind = DeviceBatteryMath.SeatKind(seats, pick);
                float units2 = pick == 0 ? units0 : units1;
                // The taken seat's kind and level drop to 0 while the other seat is left as it
                // was.
                int first2 = pick == 0 ? 0 : DeviceBatteryMath.SeatKind(seats, 0);
                int second2 = pick == 1 ? 0 : DeviceBatteryMath.SeatKind(seats, 1);
                zdo.Set("MP_bp_seats", DeviceBatteryMath.PackSeats(first2, second2));
                Write(pick == 0 ? 0f : units0, pick == 1 ? 0f : units1);
                // back carries the kind and units the charge, so OnAnswer rebuilds the battery in
                // the sender's inventory.
                No(sender, "rune_post_taken", op, kind, DeviceBatteryMath.Shown(units2), units2);
                return;
            }
            if (op == OpFeed)
            {
                if (!DeviceBattery.On)
                {
                    No(sender, "rune_power_off", op, count);
                    return;
                }
                float poured, first, second;
                // Pour computes the new levels from both seats and their sizes; a result of 0 or
                // less is treated as nothing poured, and the core is returned.
                poured = DeviceBatteryMath.Pour(units0, full0, units1, full1, 60f,
                    out first, out second);
                if (poured <= 0f)
                {
                    No(sender, seats == 0 ? "rune_post_none" : "rune_post_charged", op, count);
                    return;
                }
                Write(first, second);
                // count - 1 cores go back, floored at 0; with the single core UseItem sends, none
                // is returned on success.
                No(sender, "rune_post_fed", op, System.Math.Max(0, count - 1), DeviceBatteryMath.Shown(poured));
            }
        }

        /// <summary>
        /// Answers only the requesting peer. Layout is key, op, back, number, units, read in the
        /// same order by OnAnswer; a back above 0 tells the sender to receive items.
        /// </summary>
        private void No(long sender, string key, int op, int back, int number = 0, float units = 0f)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(key);
            pkg.Write(op);
            pkg.Write(back);
            pkg.Write(number);
            pkg.Write(units);
            _view.InvokeRPC(sender, "MP_RuneDeckNo", new object[] { pkg });
        }

        /// <summary>
        /// Runs on the requester: for seat and take answers it gives a battery of kind back
        /// carrying units, for feed answers back SurtlingCores, then shows the text for key with
        /// number filled in.
        /// </summary>
        private void OnAnswer(long sender, ZPackage pkg)
        {
            string key = pkg.ReadString();
            int op = pkg.ReadInt();
            int back = pkg.ReadInt();
            int number = pkg.ReadInt();
            float units = pkg.ReadSingle();
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            if (back > 0 && (op == OpSeat || op == OpTake))
            {
                DeviceBattery.Give(player, back, units);
            }
            else if (back > 0 && op == OpFeed)
            {
                player.GetInventory().AddItem("SurtlingCore", back, 1, 0, 0L, "", false, false);
            }
            player.Message(MessageHud.MessageType.Center, Loc.T(key, number));
        }

        private void OnWrecked()
        {
            // Only the owner acts, so the batteries are dropped by a single peer.
            if (_view == null || !_view.IsValid() || !_view.IsOwner())
            {
                return;
            }
            ZDO zdo = _view.GetZDO();
            int seats = zdo.GetInt("MP_bp_seats", 0);
            Vector3 where = transform.position + Vector3.up;
            // Each filled seat drops its battery 1 m above the post and 0.4 m to the left or right
            // by seat; UnitsAt is read here, before the ZDO is cleared below, so this order must
            // stay.
            for (int i = 0; i < 2; i++)
            {
                int kind = DeviceBatteryMath.SeatKind(seats, i);
                if (kind != 0)
                {
                    DeviceBattery.Drop(kind, UnitsAt(i), where + Vector3.right * (i == 0 ? -0.4f : 0.4f));
                }
            }
            zdo.Set("MP_bp_seats", 0);
            Write(0f, 0f);
        }

        /// <summary>
        /// Polls twice a second. With power off it treats the post as empty, hiding seat models and
        /// light. Seat models change only when the packed value differs from the one last shown,
        /// and while any charge is stored the light pulses between intensity 0.7 and 0.9.
        /// </summary>
        private void Update()
        {
            if (Time.time < _nextLook || _view == null || !_view.IsValid())
            {
                return;
            }
            _nextLook = Time.time + 0.5f;
            int seats = DeviceBattery.On ? Seats : 0;
            if (seats != _shownSeats)
            {
                _shownSeats = seats;
                for (int i = 0; i < 2; i++)
                {
                    int kind = DeviceBatteryMath.SeatKind(seats, i);
                    // Kind 1 shows the small model and kind 2 the big one; any other kind shows
                    // neither.
                    _small[i]?.SetActive(kind == 1);
                    _big[i]?.SetActive(kind == 2);
                }
            }
            if (_glow != null)
            {
                bool on = seats != 0 && Total > 0.001f;
                if (_glow.enabled != on)
                {
                    _glow.enabled = on;
                }
                if (on)
                {
                    _glow.intensity = Mathf.Min(1.1f, 0.8f + 0.1f * Mathf.Sin(Time.time * 0.7f));
                }
            }
        }

        /// <summary>
        /// Live posts, in Awake order; PowerNear searches it and Awake and OnDestroy keep it
        /// current.
        /// </summary>
        internal static readonly List<BatteryPost> All = new List<BatteryPost>();
    }

    /// <summary>
    /// Registers the post piece and offers the lookups other code uses to recognise posts and draw
    /// power.
    /// </summary>
    internal static class BatteryPosts
    {
        internal const string PieceName = "MP_BatteryPost";
        /// <summary>
        /// ZDO keys for the packed seat kinds and the two seat levels.
        /// </summary>
        internal const string SeatsKey = "MP_bp_seats";
        internal const string FirstKey = "MP_bp_units0";
        internal const string SecondKey = "MP_bp_units1";

        /// <summary>
        /// Vanilla prefab cloned for the post, and the item whose look fills the seats and which is
        /// also a recipe ingredient.
        /// </summary>
        private const string From = "stone_pillar";
        private const string SeatLook = "SurtlingCore";
        internal const float PostHeight = 1.4f;
        /// <summary>
        /// Set before any check, so a failed registration is never tried again.
        /// </summary>
        private static bool _registered;

        internal static void Register()
        {
            if (_registered)
            {
                return;
            }
            _registered = true;
            if (PrefabManager.Instance.GetPrefab(From) == null)
            {
                Plugin.Log.LogWarning("Could not find '" + From + "', so the battery post is left out.");
                return;
            }
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(PieceName, From);
            if (prefab == null)
            {
                return;
            }

            prefab.AddComponent<BatteryPost>();
            ContraptionLooks.Replace(prefab, "BatteryPost", PostHeight);
            // The replaced look's bounds set the seat height: the top of the bounds, or 2 when
            // their size is under about 0.1 (squared length 0.01).
            Bounds bounds = VehicleLooks.Measure(prefab.transform);
            float head = bounds.size.sqrMagnitude > 0.01f ? bounds.max.y : 2f;

            GameObject source = PrefabManager.Instance.GetPrefab(SeatLook);
            // Each seat gets a small and a big model at x -0.22 or 0.22 on top, named the way
            // Awake looks them up.
            for (int seat = 0; seat < 2; seat++)
            {
                float side = seat == 0 ? -0.22f : 0.22f;
                Seat(prefab.transform, source, "seat" + seat + "_small", new Vector3(side, head, 0f), 0.22f);
                Seat(prefab.transform, source, "seat" + seat + "_big", new Vector3(side, head, 0f), 0.30f);
            }

            // The light sits 0.35 above the top and starts disabled; Update turns it on while
            // charge is stored.
            GameObject glow = new GameObject("post_glow");
            glow.transform.SetParent(prefab.transform, false);
            glow.transform.localPosition = new Vector3(0f, head + 0.35f, 0f);
            Light light = glow.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.6f, 0.3f);
            light.range = 4f;
            light.intensity = 0.8f;
            light.shadows = LightShadows.None;
            light.enabled = false;

            // Built with the hammer near a workbench; all three ingredients are marked to be
            // recovered on deconstruction.
            PieceConfig config = new PieceConfig();
            config.Name = Loc.Token("rune_post_name");
            config.Description = Loc.Token("rune_post_desc");
            config.PieceTable = PieceTables.Hammer;
            config.Category = PieceCategories.Misc;
            config.CraftingStation = CraftingStations.Workbench;
            config.Requirements = new[]
            {
                new RequirementConfig { Item = "Stone", Amount = 10, Recover = true },
                new RequirementConfig { Item = "Copper", Amount = 2, Recover = true },
                new RequirementConfig { Item = SeatLook, Amount = 1, Recover = true }
            };
            CustomPiece piece = new CustomPiece(prefab, fixReference: false, config);
            // Availability follows DeviceBattery.On, both through Features.TrackGated and through
            // the initial m_enabled.
            Features.TrackGated(piece, () => DeviceBattery.On);
            if (PieceManager.Instance.AddPiece(piece))
            {
                if (piece.Piece != null)
                {
                    piece.Piece.m_enabled = DeviceBattery.On;
                }
                Plugin.Log.LogInfo("Registered the battery post.");
            }
        }

        /// <summary>
        /// Builds one seat holder. If ContraptionLooks.Zonai returns a model, that is used;
        /// otherwise the SurtlingCore look is copied into a child named shape and fitted into a
        /// cube of the given size, with a warning when nothing could be copied. The holder is left
        /// inactive on every path.
        /// </summary>
        private static void Seat(Transform parent, GameObject core, string name, Vector3 at, float size)
        {
            GameObject holder = new GameObject(name);
            holder.transform.SetParent(parent, false);
            holder.transform.localPosition = at;
            if (ContraptionLooks.Zonai(holder.transform, "DeviceBattery", size, false) != null)
            {
                holder.SetActive(false);
                return;
            }
            GameObject piece = new GameObject("shape");
            piece.transform.SetParent(holder.transform, false);
            if (core == null || VehicleLooks.CopyLooks(core, piece.transform, 3f, null) == 0)
            {
                Plugin.Log.LogWarning("The battery post could not copy the " + SeatLook
                    + " look, so its seats show no battery.");
            }
            else
            {
                VehicleLooks.Fit(piece.transform, new Vector3(size, size, size));
            }
            holder.SetActive(false);
        }

        /// <summary>
        /// Matches by prefab name, so every instance of the registered prefab counts.
        /// </summary>
        internal static bool IsPost(Piece piece)
        {
            return piece != null && Utils.GetPrefabName(piece.gameObject) == PieceName;
        }

        /// <summary>
        /// Asks posts within 8 m, in All order, for the units and stops at the first whose Draw
        /// succeeds; power off or a negative request gives false. Reach is squared, 64, to compare
        /// with sqrMagnitude.
        /// </summary>
        internal static bool PowerNear(Vector3 at, float units)
        {
            if (!DeviceBattery.On || units < 0f)
            {
                return false;
            }
            const float Reach = 8f * 8f;
            foreach (BatteryPost post in BatteryPost.All)
            {
                if (post == null || (post.transform.position - at).sqrMagnitude > Reach)
                {
                    continue;
                }
                if (post.Draw(units))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
