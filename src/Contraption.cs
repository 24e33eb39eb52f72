/*
 * Runs a built construction as one networked rigid body. Rebuild decodes the part list stored on
 * her ZDO into child holders, each with colliders, mass, glows and lamps, and sums their masses
 * into the body's mass and centre of mass. Players act through Interact, UseItem and the Ask
 * methods. These send a request RPC that only her owner's OnAsk acts on; it writes battery, charge
 * and running state to the ZDO and answers the asker. On the owner, FixedUpdate rebuilds when the
 * stored revision moves, applies per-part buoyancy, damping, running, lift and gliding, and
 * charges costs in batches, while Update and Show poll the revision on every peer.
 */
namespace CysaRa.Content
{
    // One built construction, made of free parts that run on her own engine. She is an
    // owner-synced ZDO and is ticked on her host. `MP_ct_parts` lists each piece, and the
    // pieces join into one rigid body.
    //
    // `Floating.GetWaterLevel` is only the level. The buoyancy is her own, per part, below.
    internal sealed class Contraption : UnityEngine.MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Found in Awake. Every ZDO read below first checks that it is non-null and valid, so a
        /// stale view reads as zeros and false instead of throwing.
        /// </summary>
        internal ZNetView View;

        /// <summary>
        /// The body the whole build moves as. Only the owner's FixedUpdate pushes it, and Rebuild
        /// sets its mass, centre of mass and angular damping.
        /// </summary>
        private UnityEngine.Rigidbody _body;
        /// <summary>
        /// Cached water volume passed by ref to Floating.GetWaterLevel and shared by every part
        /// probed in Float.
        /// </summary>
        private WaterVolume _water;
        /// <summary>
        /// Time before which Update skips its revision check, so the ZDO is polled four times a
        /// second rather than every frame.
        /// </summary>
        private float _nextLook;
        /// <summary>
        /// Whether the last FixedUpdate ran as owner. When it turns from false to true both bills
        /// are cleared, so costs left from an earlier spell of ownership are dropped instead of
        /// drained.
        /// </summary>
        private bool _owned;
        /// <summary>
        /// Running cost in units gathered since the last Flush. Run, Emit and Owe add to it, and
        /// Flush takes it out of the stored units together with the lift bill.
        /// </summary>
        private float _owed;
        /// <summary>
        /// Time until which a lift request holds. Op 11 sets it 0.6 seconds ahead, so lifting lasts
        /// only while requests keep arriving, and a refused lift zeroes it.
        /// </summary>
        private float _liftUntil;
        /// <summary>
        /// Lift cost gathered since the last Flush. It is kept apart from _owed but charged
        /// together with it.
        /// </summary>
        private float _liftOwed;
        /// <summary>
        /// Whether RuneAirMath still counts her as airborne after lifting stops. Lift feeds the old
        /// value back in each step.
        /// </summary>
        private bool _aloft;
        private float _restFor; // for how long she has not climbed, while not lifting
        /// <summary>
        /// Earliest time the next water spray may fire, so sprays come at most every half second.
        /// </summary>
        private float _nextSpray;
        /// <summary>
        /// Time of the last shock, handed to ContraptionMath.ShockDue to pace Zap.
        /// </summary>
        private float _lastShock;
        /// <summary>
        /// Set at the start of Detonate, so a second call in the meantime, from a chained blast or
        /// a slam, returns at once. It is cleared only when the remaining parts rebuild as one
        /// build.
        /// </summary>
        private bool _blown;
        /// <summary>
        /// Time from which a collision may set her off. Rebuild moves it 1.5 seconds ahead with
        /// each build.
        /// </summary>
        private float _armedAt;
        /// <summary>
        /// One ContraptionPart per decoded spec, in spec order and parented to her transform.
        /// Rebuild destroys and recreates all of them.
        /// </summary>
        private readonly System.Collections.Generic.List<ContraptionPart> _holders =
            new System.Collections.Generic.List<ContraptionPart>();
        /// <summary>
        /// Objects returned by Autobuild.Solidify for the parts whose shapes it collected. Rebuild
        /// destroys them before building again.
        /// </summary>
        private readonly System.Collections.Generic.List<UnityEngine.GameObject> _merged =
            new System.Collections.Generic.List<UnityEngine.GameObject>();
        /// <summary>
        /// Every construction on this peer that found a ZDO in Awake. Awake adds her, OnDestroy
        /// removes her, and For and Detonate scan the list.
        /// </summary>
        internal static readonly System.Collections.Generic.List<Contraption> All =
            new System.Collections.Generic.List<Contraption>();

        // Reused by every ground probe, so the ray casts allocate nothing.
        private static readonly UnityEngine.RaycastHit[] Probe = new UnityEngine.RaycastHit[8];

        // Reused each shock.
        private static readonly System.Collections.Generic.List<Character> Near =
            new System.Collections.Generic.List<Character>();

        /// <summary>
        /// Shared by every construction and handed to RuneWater.Spray on each spray. Nothing in
        /// this class clears it.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<int> Doused = new System.Collections.Generic.HashSet<int>();
        /// <summary>
        /// Counters for the host's sanity reads: bursts emitted, seconds run, seconds lifted, two
        /// per striking shock part, bombs blasted and sprays fired. Nothing here resets them.
        /// </summary>
        internal int Emits { get; private set; }
        internal float RanFor { get; private set; }
        internal float LiftedFor { get; private set; }
        internal float ShockedFor { get; private set; }
        internal int Blasts { get; private set; }
        internal int Sprays { get; private set; }
        /// <summary>
        /// Made once, on first use by Slippery, and shared by every wheel and runner collider.
        /// </summary>
        private static UnityEngine.PhysicsMaterial _slippery;

        // Bumped whenever the list changes. Every machine watches it and rebuilds from the
        // new list.
        internal int Rev
        {
            get
            {
                // Read from the ZDO on each call, so it can run ahead of _shownRev until this peer
                // rebuilds.
                return View != null && View.IsValid() ? View.GetZDO().GetInt("MP_ct_rev", 0) : 0;
            }
        }

        // What is built, decoded once per build.
        private int _shownRev = -1;
        /// <summary>
        /// Replaced as a whole by Rebuild and not edited in place. Parts returns this same list, so
        /// a caller that holds on to it across a rebuild keeps the old specs.
        /// </summary>
        private System.Collections.Generic.List<ContraptionMath.Spec> _parts =
            new System.Collections.Generic.List<ContraptionMath.Spec>();
        internal System.Collections.Generic.List<ContraptionMath.Spec> Parts
        {
            get
            {
                return _parts;
            }
        }

        internal int Count
        {
            get
            {
                return _parts.Count;
            }
        }

        // What is in her now, and her state.
        internal int Power
        {
            get
            {
                // Passed through DeviceBatteryMath.ValidKind, as every read of the kind in this
                // class is, so 0 here means the same as in OnAsk: no battery seated.
                return View != null && View.IsValid() ? DeviceBatteryMath.ValidKind(View.GetZDO().GetInt("MP_rd_power", 0)) : 0;
            }
        }

        internal float Units
        {
            get
            {
                // The raw stored charge. OnAsk and FixedUpdate clamp it to the battery's size
                // before use, but this property does not.
                return View != null && View.IsValid() ? View.GetZDO().GetFloat("MP_rd_units", 0f) : 0f;
            }
        }

        internal bool Running
        {
            get
            {
                return View != null && View.IsValid() && View.GetZDO().GetBool("MP_rd_on", false);
            }
        }

        /// <summary>
        /// Set only by the owner's physics step. A peer that is not her owner clears it each step.
        /// </summary>
        internal bool Lifting { get; private set; }

        internal long Creator
        {
            get
            {
                return View != null && View.IsValid() ? View.GetZDO().GetLong("MP_ct_creator", 0L) : 0L;
            }
        }

        // For the host's sanity reads.
        internal int WheelsDownNow
        {
            get
            {
                // Each read casts fresh rays and rewrites every wheel's Grounded flag, so reading
                // it changes the parts.
                return WheelsDown();
            }
        }
        internal int SledsDownNow
        {
            get
            {
                return Down(true);
            }
        }

        internal System.Collections.Generic.List<ContraptionPart> Holders
        {
            get
            {
                return _holders;
            }
        }

        // For the host's sanity reads, which need a number and not a log line.
        internal float OverGroundNow
        {
            get
            {
                // Her centre of mass above the floor that OverGround works out; 0 when there is no
                // body.
                return _body != null ? OverGround(_body.worldCenterOfMass) : 0f;
            }
        }

        // Adds one machine's bill to hers. NaN and negative amounts are ignored.
        internal void Owe(float units)
        {
            if (!float.IsNaN(units) && units > 0f)
            {
                _owed += units;
            }
        }

        // How many of one kind are in her.
        internal int Of(int kind)
        {
            // Counts over the decoded specs, not the live holders, so it matches the last Rebuild.
            return ContraptionMath.Count(_parts, kind);
        }

        /// <summary>
        /// Runs once on spawn: it hooks both RPC handlers and builds at once, so the parts exist
        /// before the first Update.
        /// </summary>
        private void Awake()
        {
            View = GetComponent<ZNetView>();
            _body = GetComponent<UnityEngine.Rigidbody>();

            // Without a ZDO there is nothing to read, and a missing one means a stray
            // object — building on it would throw every frame.
            if (View == null || View.GetZDO() == null)
            {
                // Disabling her stops her per-frame updates, and because she is never added to
                // All, For and chained blasts never find her.
                enabled = false;
                return;
            }
            // Every peer registers both handlers, since any peer may send or be answered; each
            // handler decides for itself whether to act.
            View.Register<ZPackage>("MP_Contraption", OnAsk);
            View.Register<ZPackage>("MP_ContraptionNo", OnAnswer);
            All.Add(this);
            Rebuild();
        }

        private void OnDestroy()
        {
            All.Remove(this);
        }

        // --- the latches ---

        internal static Contraption For(Player player)
        {
            // Picks the nearest valid construction within 20 m by comparing squared distances,
            // starting from 400. Because of `<=`, a tie goes to the one later in All. Returns null
            // for a null player or when none is that close.
            if (player == null)
            {
                return null;
            }
            Contraption near = null;
            float best = 20f * 20f;
            foreach (Contraption c in All)
            {
                if (c == null || c.View == null || !c.View.IsValid())
                {
                    continue;
                }
                float d = (c.transform.position - player.transform.position).sqrMagnitude;
                if (d <= best)
                {
                    near = c;
                    best = d;
                }
            }
            return near;
        }

        // --- network ---

        private void Send(int op, int number, float units = 0f)
        {
            // Packs an op code, one integer and a unit amount into the request RPC, in that order,
            // for the owner's OnAsk to act on. Op 10 toggles running, 11 asks for lift with 1
            // marking a first press, 12 seats a battery of kind `number` holding `units`, and 13
            // detonates.
            if (View == null || !View.IsValid())
            {
                return;
            }
            ZPackage pkg = new ZPackage();
            pkg.Write(op);
            pkg.Write(number);
            pkg.Write(units);
            View.InvokeRPC("MP_Contraption", new object[] { pkg });
        }

        internal void AskRun()
        {
            Send(10, 0);
        }

        internal void AskLift(bool first)
        {
            // Sent again and again while lift is held; each request extends the hold by 0.6 s on
            // the owner. Only a first press (1) gets a refusal message, so a held key is not
            // answered on every resend.
            Send(11, first ? 1 : 0);
        }

        internal void AskBlast()
        {
            Send(13, 0);
        }

        // --- seating ---

        internal bool AskSeat(Player player, ItemDrop.ItemData item)
        {
            // Returns true whenever the item is a battery kind, even when the request is refused
            // here. Returns false when it is not a battery or the view is gone.
            int power = DeviceBattery.KindOf(item);
            if (power == 0 || View == null || !View.IsValid())
            {
                return false;
            }
            if (!DeviceBattery.On)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("rune_power_off"), 0, (UnityEngine.Sprite)null);
                return true;
            }
            if (Of(4) == 0)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("ct_no_cradle"), 0, (UnityEngine.Sprite)null);
                return true;
            }
            float units = DeviceBattery.Units(item);
            // The battery leaves the inventory before the owner replies. Whatever comes back, a
            // refused battery or the one it replaced, arrives as `back` and `units` in OnAnswer.
            player.GetInventory().RemoveItem(item, 1);
            Send(12, power, units);
            return true;
        }

        // --- master only ---

        private void OnAsk(long sender, ZPackage pkg)
        {
            // Only her host acts on a request.
            if (!View.IsOwner())
            {
                return;
            }
            // These reads must match the order Send writes in: int, int, then float.
            int op = pkg.ReadInt();
            int a = pkg.ReadInt();
            float units = pkg.ReadSingle();
            ZDO zdo = View.GetZDO();

            // Checked before any op, so while constructions are off every request, a stop
            // included, gets this same refusal.
            if (!Contraptions.On)
            {
                No(sender, "ct_off", 0, 0f, 0);
                return;
            }
            if (op == 12)
            {
                // A refusal passes fit and units back, so the asker is handed the battery again
                // whenever fit is a real kind.
                int fit = DeviceBatteryMath.ValidKind(a);
                if (fit == 0 || !DeviceBattery.On)
                {
                    No(sender, "rune_power_off", fit, units);
                    return;
                }
                // The incoming charge is clamped against the new kind's size and the old charge
                // against the old kind's, so each battery's charge is held to its own kind.
                units = DeviceBatteryMath.Clamp(units, DeviceBatteryMath.Size(fit));
                int old = DeviceBatteryMath.ValidKind(zdo.GetInt("MP_rd_power", 0));
                float unitsWas = DeviceBatteryMath.Clamp(
                    zdo.GetFloat("MP_rd_units", 0f), DeviceBatteryMath.Size(old));
                zdo.Set("MP_rd_power", fit);
                zdo.Set("MP_rd_units", units);
                // The reply hands back the old battery, or nothing when old is 0, and shows the
                // new charge.
                No(
                    sender,
                    old == 0 ? "rune_power_seated" : "rune_power_swapped",
                    old,
                    unitsWas,
                    DeviceBatteryMath.Shown(units));
            }
            else if (op == 10)
            {
                // Op 10 is a toggle. A running build stops with no further checks, and the unpaid
                // running bill in _owed is dropped rather than charged.
                if (zdo.GetBool("MP_rd_on", false))
                {
                    zdo.Set("MP_rd_on", false);
                    _owed = 0f;
                    No(sender, "ct_stopped", 0, 0f);
                    return;
                }
                // Starting needs a seated battery, enough charge for RuneW1Math.FanRuns and, with
                // Autobuild on, room under its cap on running builds. Each failure answers with
                // its own key and stops there.
                int fit = DeviceBatteryMath.ValidKind(zdo.GetInt("MP_rd_power", 0));
                float have = DeviceBatteryMath.Clamp(
                    zdo.GetFloat("MP_rd_units", 0f), DeviceBatteryMath.Size(fit));
                if (fit == 0)
                {
                    No(sender, "rune_power_none", 0, 0f);
                    return;
                }
                if (!RuneW1Math.FanRuns(true, fit, have))
                {
                    No(sender, "rune_power_empty", 0, 0f);
                    return;
                }
                if (Autobuild.On && !AutobuildMath.MayRun(Autobuild.RunningFor(this), Autobuild.RunCapSetting))
                {
                    No(sender, "ab_too_many", 0, 0f, AutobuildMath.RunCap(Autobuild.RunCapSetting));
                    return;
                }
                zdo.Set("MP_rd_on", true);
                // Zeroed so the new run starts its bill from nothing.
                _owed = 0f;
                No(sender, "ct_started", 0, 0f, DeviceBatteryMath.Shown(have));
            }
            else if (op == 11)
            {
                // Op 11 only extends the lift hold; the forces come from Lift in FixedUpdate. With
                // no kind-2 part, or with too little charge, only a first press is told why.
                if (Of(2) == 0)
                {
                    if (a == 1)
                    {
                        No(sender, "rune_loft_none", 0, 0f);
                    }
                    return;
                }
                int fit = DeviceBatteryMath.ValidKind(zdo.GetInt("MP_rd_power", 0));
                // CanLift is given the unpaid lift bill, so charge already spent on lifting but
                // not yet flushed counts against what is left.
                if (!RuneAirMath.CanLift(fit, zdo.GetFloat("MP_rd_units", 0f), _liftOwed))
                {
                    _liftUntil = 0f;
                    if (a == 1)
                    {
                        No(sender, fit == 0 ? "rune_power_none" : "rune_loft_empty", 0, 0f);
                    }
                    return;
                }
                _liftUntil = UnityEngine.Time.time + 0.6f;
            }
            else if (op == 13)
            {
                // Detonate repeats its own owner and bomb checks.
                Detonate();
            }
        }

        // Answers the asking peer; `key` carries what happened.
        private void No(long sender, string key, int back, float units, int number = 0)
        {
            // Carries every reply to the one peer that asked, whether the request worked or not. A
            // `back` above 0 tells the receiver to return a battery of that kind holding `units`,
            // and `number` fills in the message.
            ZPackage pkg = new ZPackage();
            pkg.Write(key);
            pkg.Write(back);
            pkg.Write(units);
            pkg.Write(number);
            View.InvokeRPC(sender, "MP_ContraptionNo", new object[] { pkg });
        }

        // +1 level, -1 on her back.
        internal float Tilt
        {
            get
            {
                // The dot product of her up with world up, so it is 0 when she lies on her side.
                // Lift rises only while ContraptionMath.CanRise accepts it.
                return UnityEngine.Vector3.Dot(transform.up, UnityEngine.Vector3.up);
            }
        }

        /// <summary>
        /// The key of the last reply this peer received. It is set before the local player check,
        /// so it updates even with no player.
        /// </summary>
        internal static string LastAnswer = "";

        private void OnAnswer(long sender, ZPackage pkg)
        {
            // These reads must match the order No writes in: string, int, float, then int.
            string key = pkg.ReadString();
            LastAnswer = key;
            int back = pkg.ReadInt();
            float units = pkg.ReadSingle();
            int number = pkg.ReadInt();
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            // The battery is given back here because AskSeat took it from this peer's inventory.
            if (back > 0)
            {
                DeviceBattery.Give(player, back, units);
            }
            player.Message(MessageHud.MessageType.Center, Loc.T(key, number), 0, (UnityEngine.Sprite)null);
            // A battery seated or swapped, or a start, also marks a tutorial step.
            if (key == "rune_power_seated" || key == "rune_power_swapped")
            {
                ZeldaTutorial.Mark(4);
            }
            else if (key == "ct_started")
            {
                ZeldaTutorial.Mark(8);
            }
        }

        // --- rebuild ---

        // Reads `MP_ct_parts` and lays the parts back out, on every client from the one save.
        internal void Rebuild()
        {
            // Runs on every peer that sees a new revision, so every client lays the parts out from
            // the same stored list.
            if (View == null || !View.IsValid())
            {
                return;
            }
            ZDO zdo = View.GetZDO();
            // Recorded first, so Update and FixedUpdate stop asking for this revision even if the
            // build below turns out partial.
            _shownRev = zdo.GetInt("MP_ct_rev", 0);
            // A fresh build settles before a slam can set her off.
            _armedAt = UnityEngine.Time.time + 1.5f;
            // Old holders and merged objects are destroyed before the new ones are made. Destroy
            // takes effect at the end of the frame, so both lists are cleared by hand rather than
            // left to empty themselves.
            foreach (ContraptionPart old in _holders)
            {
                if (old != null)
                {
                    UnityEngine.Object.Destroy(old.gameObject);
                }
            }
            _holders.Clear();
            foreach (UnityEngine.GameObject leaf in _merged)
            {
                if (leaf != null)
                {
                    UnityEngine.Object.Destroy(leaf);
                }
            }
            _merged.Clear();
            // mine and mineOf exist only while Autobuild is on. They collect boxes and their part
            // indices for Autobuild.Solidify after the loop.
            System.Collections.Generic.List<AutobuildMath.Box> mine = Autobuild.On
                ? new System.Collections.Generic.List<AutobuildMath.Box>()
                : null;
            System.Collections.Generic.List<int> mineOf = mine != null ? new System.Collections.Generic.List<int>() : null;
            _parts = ContraptionMath.Decode(zdo.GetString("MP_ct_parts", ""));
            // built sums the part masses and built1 sums the mass-weighted local centres, so the
            // centre of mass after the loop is built1 / built.
            float built = 0f;
            UnityEngine.Vector3 built1 = UnityEngine.Vector3.zero;
            for (int i = 0; i < _parts.Count; i++)
            {
                ContraptionMath.Spec spec = _parts[i];

                // A prefab gone from this build strands only its own part.
                UnityEngine.GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(spec.Prefab) : null;
                // Each holder takes the spec's local position and rotation under her transform and
                // is named by its index. The quaternion is used as stored, in x, y, z, w order.
                UnityEngine.GameObject holder = new UnityEngine.GameObject("part" + i);
                holder.transform.SetParent(transform, false);
                holder.transform.localPosition = new UnityEngine.Vector3(spec.X, spec.Y, spec.Z);
                holder.transform.localRotation = new UnityEngine.Quaternion(spec.QX, spec.QY, spec.QZ, spec.QW);

                // On the piece layer, like built pieces. Copied collider children take this layer
                // too.
                holder.layer = UnityEngine.LayerMask.NameToLayer("piece");
                ContraptionPart part = holder.AddComponent<ContraptionPart>();
                part.Index = i;
                part.Kind = spec.Kind;

                // Without a prefab the holder stays bare, but it still gets a collider and a mass
                // from the fallback bound.
                if (prefab != null)
                {
                    ContraptionLooks.Dress(spec.Kind, prefab, holder.transform, true);
                    RuneAnimate.Rig(part);
                }
                // Measures the dressed holder. A bound whose squared size is under 0.0001, as when
                // nothing was dressed, becomes a 0.5 m cube at the centre.
                UnityEngine.Bounds it = VehicleLooks.Measure(holder.transform);
                if (it.size.sqrMagnitude < 0.0001f)
                {
                    it = new UnityEngine.Bounds(UnityEngine.Vector3.zero, UnityEngine.Vector3.one * 0.5f);
                }

                // The first matching case wins. Kind-0 parts that Autobuild collects get no
                // collider, since the merged shape covers them. Rolling kinds get a frictionless
                // sphere. Kind-0 parts with usable prefab colliders get copies of them, and
                // everything else gets a box.
                if (mine != null && prefab != null && spec.Kind == 0
                    && Autobuild.Collect(prefab, holder.transform, i, mine, mineOf))
                {
                    part.Merged = true;
                }
                else if (RuneMoveMath.Rolls(spec.Kind))
                {
                    UnityEngine.SphereCollider whl = holder.AddComponent<UnityEngine.SphereCollider>();
                    // The radius is worked from the bound's largest half-extent; a 1.2 x 1.0 x 0.4
                    // bound hands 0.6 to WheelRadius.
                    whl.radius = RuneMoveMath.WheelRadius(
                        spec.Kind,
                        UnityEngine.Mathf.Max(it.extents.x, UnityEngine.Mathf.Max(it.extents.y, it.extents.z)));
                    whl.center = it.center;
                    whl.material = Slippery();
                }
                else if (prefab == null || spec.Kind != 0 || !CopyColliders(prefab, holder.transform))
                {
                    // No prefab, or nothing copied: a box over the whole bound.
                    UnityEngine.BoxCollider box = holder.AddComponent<UnityEngine.BoxCollider>();
                    box.center = it.center;
                    // Each side is at least 0.2 m, so a flat bound still collides; a 2 x 0 x 1
                    // bound becomes 2 x 0.2 x 1.
                    box.size = new UnityEngine.Vector3(
                        UnityEngine.Mathf.Max(0.2f, it.size.x),
                        UnityEngine.Mathf.Max(0.2f, it.size.y),
                        UnityEngine.Mathf.Max(0.2f, it.size.z));
                    if (spec.Kind == 14)
                    {
                        // A runner slides.
                        box.material = Slippery();
                    }
                }
                // Mass comes from the bound's volume and the kind's density. Height, at least 0.2
                // m, is the part's height that Float uses to judge how deep it sits.
                part.Density = ContraptionMath.Density(spec.Kind, spec.Prefab);
                part.Mass = ContraptionMath.Mass(it.size.x * it.size.y * it.size.z, part.Density);
                part.Height = UnityEngine.Mathf.Max(0.2f, it.size.y);

                if (spec.Kind == 9)
                {
                    // The glow sits 0.3 m below the top of the bound. Show switches it on and off.
                    part.Glow = ContraptionLooks.Glow(holder.transform, it.max.y - 0.3f);
                }

                if (ContraptionMath.Emitter(spec.Kind))
                {
                    // Emit switches this lamp on and Show switches it off. Kind 26 also gets a
                    // line, which Show hides.
                    part.Lamp = RuneEmit.Glow(holder.transform, spec.Kind);
                    if (spec.Kind == 26)
                    {
                        part.Line = RuneEmit.Line(holder.transform);
                    }
                }
                built += part.Mass;
                // The bound centre goes to world space through the holder, then back into her
                // local space, so the sum is in the same frame as _body.centerOfMass.
                built1 += transform.InverseTransformPoint(
                    holder.transform.TransformPoint(it.center)) * part.Mass;
                _holders.Add(part);
            }
            if (mine != null)
            {
                _merged.AddRange(Autobuild.Solidify(transform, mine, mineOf));

                // A large merged build has its mass scaled down, never up.
                float capped = AutobuildMath.MassScale(built);
                // Every part's mass and both sums are scaled by the same factor, which lowers the
                // total but keeps the centre of mass in place. A factor of 0.5 turns 400 into 200
                // while built1 / built stays the same.
                if (capped < 1f)
                {
                    foreach (ContraptionPart stiff in _holders)
                    {
                        stiff.Mass *= capped;
                    }
                    built1 *= capped;
                    built *= capped;
                }
            }

            // Without angular damping, once she spins she spins for good.
            if (_body != null)
            {
                // At least 5, so an empty or very light build still has a usable body. With built
                // at 0 the centre of mass falls back to her origin.
                _body.mass = UnityEngine.Mathf.Max(5f, built);
                _body.centerOfMass = built > 0f ? built1 / built : UnityEngine.Vector3.zero;
                _body.angularDamping = 1f;
            }
            // Run at once, so glows follow the new holders without waiting for the next poll.
            Show();
        }

        // Frictionless, for wheels and runners.
        private static UnityEngine.PhysicsMaterial Slippery()
        {
            if (_slippery == null)
            {
                // With Minimum combine, the zero friction wins against any surface it touches.
                _slippery = new UnityEngine.PhysicsMaterial("MP_ct_wheel")
                {
                    dynamicFriction = 0f,
                    staticFriction = 0f,
                    frictionCombine = UnityEngine.PhysicsMaterialCombine.Minimum
                };
            }
            return _slippery;
        }

        // The prefab's own colliders, rebuilt under the holder in the prefab's local space.
        // Returns false when nothing usable came across, and the bound box is used instead.
        private static bool CopyColliders(UnityEngine.GameObject prefab, UnityEngine.Transform holder)
        {
            int copied = 0;
            UnityEngine.Transform proto = prefab.transform;
            // Passing false skips inactive children. Disabled colliders, triggers and colliders on
            // the non-solid layer are skipped below.
            UnityEngine.Collider[] list = prefab.GetComponentsInChildren<UnityEngine.Collider>(false);
            foreach (UnityEngine.Collider s in list)
            {
                if (s == null || !s.enabled || s.isTrigger
                    || s.gameObject.layer == UnityEngine.LayerMask.NameToLayer("piece_nonsolid"))
                {
                    continue;
                }

                // Layer follows the holder, not the source collider's own layer. A fresh
                // child has no Rigidbody, so Unity walks up to ours.
                UnityEngine.GameObject twin = new UnityEngine.GameObject("shape");
                twin.layer = holder.gameObject.layer;
                twin.transform.SetParent(holder, false);

                // Prefab-local, not reparented.
                twin.transform.localPosition = proto.InverseTransformPoint(s.transform.position);
                // Position and rotation are taken relative to the prefab root, so the twin sits
                // where the shape sits on the prefab. lossyScale carries the scale gathered from
                // all its parents.
                twin.transform.localRotation = UnityEngine.Quaternion.Inverse(proto.rotation) * s.transform.rotation;
                twin.transform.localScale = s.transform.lossyScale;
                // Only box, sphere and capsule colliders, and mesh colliders that have a mesh, are
                // copied, each with its own centre and size. For any other collider the empty twin
                // is destroyed and not counted.
                if (s is UnityEngine.BoxCollider bx)
                {
                    UnityEngine.BoxCollider made = twin.AddComponent<UnityEngine.BoxCollider>();
                    made.center = bx.center;
                    made.size = bx.size;
                    copied++;
                }
                else if (s is UnityEngine.SphereCollider sp)
                {
                    UnityEngine.SphereCollider made = twin.AddComponent<UnityEngine.SphereCollider>();
                    made.center = sp.center;
                    made.radius = sp.radius;
                    copied++;
                }
                else if (s is UnityEngine.CapsuleCollider cp)
                {
                    UnityEngine.CapsuleCollider made = twin.AddComponent<UnityEngine.CapsuleCollider>();
                    made.center = cp.center;
                    made.radius = cp.radius;
                    made.height = cp.height;
                    made.direction = cp.direction;
                    copied++;
                }
                else if (s is UnityEngine.MeshCollider mesh && mesh.sharedMesh != null)
                {
                    UnityEngine.MeshCollider made = twin.AddComponent<UnityEngine.MeshCollider>();
                    made.sharedMesh = mesh.sharedMesh;
                    // Convex, because a non-kinematic Rigidbody cannot use a concave mesh
                    // collider.
                    made.convex = true;
                    copied++;
                }
                else
                {
                    UnityEngine.Object.Destroy(twin);
                }
            }
            return copied > 0;
        }

        private float OverGround(UnityEngine.Vector3 centre)
        {
            // Subtracts the floor that RuneAirMath.Floor picks from the terrain height under the
            // point and the world water level. Returns 0 when there is no ZoneSystem.
            return ZoneSystem.instance != null
                ? centre.y - RuneAirMath.Floor(ZoneSystem.instance.GetGroundHeight(centre), ZoneSystem.instance.m_waterLevel)
                : 0f;
        }

        private int WheelsDown()
        {
            return Down(false);
        }
        private int Down(bool sleds)
        {
            // Counts the wheels (false) or runners (true) that have something under them, and sets
            // each one's Grounded. The ray starts at the collider's bound centre and reaches its
            // half height plus 0.3 m, so a wheel with half height 0.4 probes 0.7 m. Without a
            // collider it starts at the holder and reaches 0.8 m.
            int n = 0;
            foreach (ContraptionPart part in _holders)
            {
                if (part == null)
                {
                    continue;
                }
                // Runners for sleds, rolling parts for wheels.
                if (sleds ? part.Kind != 14 : !RuneMoveMath.Rolls(part.Kind))
                {
                    continue;
                }
                UnityEngine.Collider body = part.GetComponent<UnityEngine.Collider>();
                float rise = (body != null ? body.bounds.extents.y : 0.5f) + 0.3f;
                // Takes up to eight hits into the shared buffer, on all layers and ignoring
                // triggers. The hits come unsorted, so the loop accepts any hit that is not one of
                // her own children.
                int hits = UnityEngine.Physics.RaycastNonAlloc(
                    body != null ? body.bounds.center : part.transform.position,
                    UnityEngine.Vector3.down, Probe, rise, -1,
                    UnityEngine.QueryTriggerInteraction.Ignore);
                part.Grounded = false;
                for (int k = 0; k < hits; k++)
                {
                    // Anything but her own parts.
                    if (Probe[k].collider != null && !Probe[k].collider.transform.IsChildOf(transform))
                    {
                        n++;
                        part.Grounded = true;
                        break;
                    }
                }
            }
            return n;
        }

        // Each part floats at its own size, against the water level at its own position.
        private void Float(float dt)
        {
            float gravity = UnityEngine.Physics.gravity.y;
            foreach (ContraptionPart part in _holders)
            {
                if (part == null)
                {
                    continue;
                }
                UnityEngine.Vector3 at = part.transform.position;
                float water = Floating.GetWaterLevel(at, ref _water);
                // How deep the part's bottom sits below the water. With water at 10 and a 1 m tall
                // part centred at 10.2, the bottom is at 9.7 and below is 0.3.
                float below = water - (at.y - part.Height * 0.5f);
                float force = ContraptionMath.Buoyancy(below, part.Height, part.Mass, part.Density, gravity);
                if (force <= 0f)
                {
                    continue;
                }
                // Both forces act at the part's position, so an unevenly sunk build is turned as
                // well as lifted. The second force opposes that point's velocity at 5 × mass × dt
                // and acts only while the part has positive buoyancy.
                _body.AddForceAtPosition(UnityEngine.Vector3.up * force, at, UnityEngine.ForceMode.Force);
                _body.AddForceAtPosition(
                    -_body.GetPointVelocity(at) * part.Mass * 0.5f * dt * 10f,
                    at,
                    UnityEngine.ForceMode.Force);
            }
        }

        // Charges what was requested since the last write.
        private void Flush(ZDO zdo)
        {
            // One drain covers both bills, so lift and running costs reach the ZDO in one write.
            // RuneW1Math.Drain works out the new value.
            float due = _owed + _liftOwed;
            if (due <= 0f)
            {
                return;
            }
            float have = RuneW1Math.Drain(zdo.GetFloat("MP_rd_units", 0f), due);
            zdo.Set("MP_rd_units", have);
            _owed = 0f;
            _liftOwed = 0f;
        }

        private void FixedUpdate()
        {
            if (View == null || !View.IsValid() || _body == null)
            {
                return;
            }
            // Only her owner simulates. A peer that loses ownership drops its lift flag and
            // forgets it owned her, so the bills are reset if ownership comes back.
            if (!View.IsOwner())
            {
                _owned = false;
                Lifting = false;
                return;
            }
            ZDO zdo = View.GetZDO();
            if (!_owned)
            {
                _owned = true;
                _owed = 0f;
                _liftOwed = 0f;
            }

            // Rebuilt here, on her host, where the body's mass and centre of mass live.
            if (zdo.GetInt("MP_ct_rev", 0) != _shownRev)
            {
                Rebuild();
            }
            float dt = UnityEngine.Time.fixedDeltaTime;
            // Buoyancy and damping apply even with constructions switched off; only the powered
            // steps below stop.
            Float(dt);

            // ContraptionMath picks a damping from her height and her grounded wheels, and
            // RuneMoveMath adjusts it by her grounded runners. Both probes also refresh each
            // part's Grounded flag.
            _body.linearDamping = RuneMoveMath.Damping(
                ContraptionMath.Damping(OverGround(_body.worldCenterOfMass), WheelsDown()), Down(true));
            if (!Contraptions.On)
            {
                Lifting = false;
                return;
            }
            int power = DeviceBatteryMath.ValidKind(zdo.GetInt("MP_rd_power", 0));
            // Read once per step. Run and Lift subtract the unpaid bills themselves to see what is
            // really left.
            float units = DeviceBatteryMath.Clamp(
                zdo.GetFloat("MP_rd_units", 0f), DeviceBatteryMath.Size(power));
            Run(zdo, power, units, dt);
            Lift(zdo, power, units, dt);
            Glide(dt);
            RuneMove.Step(this, _body, dt);
            // The ZDO is written only once at least 0.5 units are owed, so the stored charge does
            // not change on every physics step. A stop or a failed lift flushes at once.
            if (_owed + _liftOwed >= 0.5f)
            {
                Flush(zdo);
            }
        }

        /// <summary>
        /// Acts only while the stored running flag is on. It adds the cost first, then applies fan
        /// push, water sprays, shocks and emitters.
        /// </summary>
        private void Run(ZDO zdo, int power, float units, float dt)
        {
            if (!zdo.GetBool("MP_rd_on", false))
            {
                return;
            }
            int fans = Of(1);
            int jewels = Of(9);
            int lakes = Of(7);
            int shocks = Of(8);
            // The check uses charge minus both unpaid bills, so what she already owes counts
            // against the battery. Stopping flushes at once.
            if (!RuneW1Math.FanRuns(true, power, units - _owed - _liftOwed) || !DeviceBattery.On)
            {
                zdo.Set("MP_rd_on", false);
                Flush(zdo);
                return;
            }
            // The cost per second comes from the counts of kinds 1, 9, 7 and 8, scaled by the step
            // length.
            _owed += ContraptionMath.RunCost(fans, jewels, lakes, shocks) * dt;
            RanFor += dt;
            if (fans > 0 && RuneFan.On)
            {
                UnityEngine.Vector3 direction = UnityEngine.Vector3.zero;
                // Fan facings are summed, so opposed fans cancel. If the sum is left with a
                // squared length of 0.0001 or less, no push is applied.
                foreach (ContraptionPart part in _holders)
                {
                    if (part != null && part.Kind == 1)
                    {
                        direction += part.transform.forward;
                    }
                }
                if (direction.sqrMagnitude > 0.0001f)
                {
                    direction.Normalize();
                    // FanPush works from her current speed, RuneDevices.Cap and the fan count.
                    // With RuneFeel on the push is applied at each kind-1 part, otherwise as one
                    // acceleration along the summed heading.
                    float push = ContraptionMath.FanPush(_body.linearVelocity.magnitude, RuneDevices.Cap, fans);
                    if (push > 0f && RuneFeel.On)
                    {
                        // Pushed at each fan rather than at her centre.
                        RuneFeel.PushAt(_body, _holders, 1, push);
                    }
                    else if (push > 0f)
                    {
                        _body.AddForce(direction * push, UnityEngine.ForceMode.Acceleration);
                    }
                }
            }
            if (lakes > 0 && RuneArms.WaterOn && UnityEngine.Time.time >= _nextSpray)
            {
                // Each kind-7 part sprays from 0.4 m above itself, along RuneWater.Stream of its
                // facing, and counts one spray, at most every 0.5 seconds.
                _nextSpray = UnityEngine.Time.time + 0.5f;
                foreach (ContraptionPart part in _holders)
                {
                    if (part != null && part.Kind == 7)
                    {
                        UnityEngine.Vector3 at = part.transform.position + UnityEngine.Vector3.up * 0.4f;
                        UnityEngine.Vector3 dir = RuneWater.Stream(part.transform.forward);
                        RuneWater.Spray(at, dir, Doused);
                        RuneWater.Splash(at, dir, true);
                        Sprays++;
                    }
                }
            }
            if (shocks > 0 && ContraptionMath.ShockDue(UnityEngine.Time.time, _lastShock))
            {
                // Stamped before Zap, so a shock counts as fired even when nothing is in range.
                _lastShock = UnityEngine.Time.time;
                Zap(lakes > 0);
            }
            Emit(fans, lakes, dt);
        }

        // --- emitters ---

        private bool _lit;
        private bool _emitShown;
        private float _nextEmit;

        private void Emit(int fans, int waters, float dt)
        {
            // Kinds 23 to 26 are the emitters. Their cost builds up every step while she runs, but
            // bursts fire only when due, then at most every 0.5 seconds. Fans mark a burst as
            // blown and kind-7 parts as wet, and Quenched weighs the kind-23 count against the
            // kind-7 count.
            int emitA = Of(23);
            int emitB = Of(24);
            int emitC = Of(25);
            int tethers = Of(26);
            if (emitA + emitB + emitC + tethers == 0 || !RuneEmit.On)
            {
                return;
            }
            _owed += RuneEmitMath.RunCost(emitA, emitB, emitC, tethers) * dt;
            if (!RuneEmitMath.Due(UnityEngine.Time.time, _nextEmit))
            {
                return;
            }
            _nextEmit = UnityEngine.Time.time + 0.5f;
            bool blown = fans > 0 && RuneFan.On;
            bool wet = waters > 0 && RuneArms.WaterOn;
            bool quenched = wet && RuneEmitMath.Quenched(emitA, waters);
            foreach (ContraptionPart part in _holders)
            {
                if (part == null || !ContraptionMath.Emitter(part.Kind))
                {
                    continue;
                }
                Emits += RuneEmit.Burst(
                    part.Kind,
                    part.transform.position + UnityEngine.Vector3.up * 0.4f,
                    part.transform.forward,
                    blown,
                    wet,
                    quenched,
                    transform,
                    part.Line);
                if (part.Lamp != null)
                {
                    // Lamps go on here and off in Show, which also clears _emitShown.
                    part.Lamp.enabled = true;
                }
            }
            _emitShown = true;
        }

        // --- shocks ---

        private void Zap(bool mist)
        {
            // Each kind-8 part strikes on its own, so two shock parts can both hit the same
            // target.
            foreach (ContraptionPart part in _holders)
            {
                if (part == null || part.Kind != 8)
                {
                    continue;
                }
                UnityEngine.Vector3 at = part.transform.position;
                Near.Clear();
                // Gathers characters within 6 m, then keeps foes within ShockReach, which depends
                // on wetness. With mist from water parts every target counts as wet; otherwise a
                // target's own wet status decides.
                Character.GetCharactersInRange(at, 6f, Near);
                bool struck = false;
                foreach (Character target in Near)
                {
                    if (target == null || target.IsDead() || !LegendPowers.Foe(null, target))
                    {
                        continue;
                    }
                    bool wet = mist
                        || (target.GetSEMan() != null && target.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet));
                    if (UnityEngine.Vector3.Distance(target.GetCenterPoint(), at) > ContraptionMath.ShockReach(wet))
                    {
                        continue;
                    }
                    HitData hit = new HitData();
                    // Lightning damage sized by ShockHit and aimed from the part to the target's
                    // centre.
                    hit.m_damage.m_lightning = ContraptionMath.ShockHit(wet);
                    hit.m_point = target.GetCenterPoint();
                    hit.m_dir = (target.GetCenterPoint() - at).normalized;
                    hit.m_hitType = HitData.HitType.PlayerHit;
                    hit.SetAttacker(Player.m_localPlayer);
                    target.Damage(hit);
                    RuneDevices.Spawn("fx_chainlightning_hit", target.GetCenterPoint(), UnityEngine.Quaternion.identity, true, 0.6f);
                    struck = true;
                }
                Near.Clear();
                // ShockedFor grows by 2 for each striking part on each shock, not with elapsed
                // time.
                if (struck)
                {
                    RuneDevices.Spawn("sfx_staff_lightning_fire", at, UnityEngine.Quaternion.identity, true, 1f);
                    ShockedFor += 2f;
                }
            }
        }

        // --- flight ---

        private void Lift(ZDO zdo, int power, float units, float dt)
        {
            // Lifting needs a live hold from op 11, at least one kind-2 part, lift switched on and
            // a tilt CanRise accepts; she does not need to be running.
            bool lifting = RuneAirMath.Held(UnityEngine.Time.time, _liftUntil) && Of(2) > 0 && RuneAir.LiftOn
                && ContraptionMath.CanRise(Tilt);
            // Counts both unpaid bills. When she cannot afford it, the hold is cancelled and the
            // bills are written at once.
            if (lifting && !RuneAirMath.CanLift(power, units, _liftOwed + _owed))
            {
                lifting = false;
                _liftUntil = 0f;
                Flush(zdo);
            }
            Lifting = lifting;
            float climb = _body.linearVelocity.y;
            // Counts the time she spends not lifting and not sinking faster than 0.5 m/s. Lifting
            // or a faster fall resets it to 0, and StillAloft uses it to decide when she has
            // settled.
            _restFor = !lifting && climb > -0.5f ? _restFor + dt : 0f;
            _aloft = RuneAirMath.StillAloft(lifting, _aloft, climb, _restFor);
            // Returns when she is not lifting, unless she is still aloft and falling faster than 3
            // m/s, in which case Target and Kick brake the fall.
            if (!lifting && (!_aloft || climb >= -3f))
            {
                return;
            }
            float target = RuneAirMath.Target(lifting, _aloft, OverGround(_body.worldCenterOfMass), climb);
            float kick = RuneAirMath.Kick(climb, target, UnityEngine.Physics.gravity.y, dt);
            if (kick != 0f)
            {
                // VelocityChange ignores mass, so the kick changes her vertical speed directly
                // whatever her size.
                _body.AddForce(UnityEngine.Vector3.up * kick, UnityEngine.ForceMode.VelocityChange);
                if (lifting)
                {
                    _body.angularVelocity *= 0.98f;
                }
            }
            if (lifting)
            {
                // Rights her while she lifts.
                _body.AddTorque(
                    UnityEngine.Vector3.Cross(transform.up, UnityEngine.Vector3.up) * 1.5f,
                    UnityEngine.ForceMode.Acceleration);
                LiftedFor += dt;
                // Each kind-2 part beyond the first adds 0.5 units a second on top of
                // RuneAirMath.Owe; with three such parts and dt at 0.02 that is 0.02 more per
                // step.
                _liftOwed = RuneAirMath.Owe(_liftOwed, dt) + 0.5f * dt * (Of(2) - 1);
            }
        }

        // Wings carry her forward and hold her up once she is off the ground and not lifting.
        private void Glide(float dt)
        {
            // No gliding without kind-5 parts, while lifting, or less than 2 m above the floor.
            if (Of(5) == 0 || Lifting || OverGround(_body.worldCenterOfMass) < 2f)
            {
                return;
            }
            UnityEngine.Vector3 heading = UnityEngine.Vector3.zero;
            foreach (ContraptionPart part in _holders)
            {
                if (part != null && part.Kind == 5)
                {
                    heading += part.transform.forward;
                }
            }
            // Only the level part of the summed heading counts. Wings facing straight up or down
            // leave it empty, and nothing happens.
            heading.y = 0f;
            if (heading.sqrMagnitude < 0.0001f)
            {
                return;
            }
            heading.Normalize();
            UnityEngine.Vector3 velocity = _body.linearVelocity;
            // ahead is her speed along the heading. WingKick and WingPullAhead turn it and her
            // vertical speed into speed changes, and each is applied only when positive.
            float ahead = UnityEngine.Vector3.Dot(velocity, heading);
            float up = ContraptionMath.WingKick(ahead, velocity.y, UnityEngine.Physics.gravity.y, dt);
            float pull = ContraptionMath.WingPullAhead(ahead, velocity.y, dt);
            if (up > 0f)
            {
                _body.AddForce(UnityEngine.Vector3.up * up, UnityEngine.ForceMode.VelocityChange);
            }
            if (pull > 0f)
            {
                _body.AddForce(heading * pull, UnityEngine.ForceMode.VelocityChange);
            }
            if (up > 0f || pull > 0f)
            {
                // Spin is cut by 3% on each step the wings act.
                _body.angularVelocity *= 0.97f;
            }
        }

        private void OnCollisionEnter(UnityEngine.Collision hit)
        {
            // Only the owner reacts, and only with kind-6 parts aboard. The hit must come after
            // the arming time Rebuild sets and pass ContraptionMath.Slammed's test on relative
            // speed.
            if (View == null || !View.IsValid() || !View.IsOwner() || !Contraptions.On || Of(6) == 0)
            {
                return;
            }
            if (ContraptionMath.Armed(UnityEngine.Time.time, _armedAt)
                && ContraptionMath.Slammed(hit.relativeVelocity.magnitude))
            {
                Detonate();
            }
        }

        // One path, shared by the key and by the slam, and run only by her host.
        internal void Detonate()
        {
            // _blown comes first, so a chain of blasts that circles back to her is ignored.
            if (_blown || View == null || !View.IsValid() || !View.IsOwner() || !RuneAir.BombOn
                || Of(6) == 0)
            {
                return;
            }
            _blown = true;
            ZDO zdo = View.GetZDO();
            // The blast counts as wet only while she runs with kind-7 parts and water switched on.
            // BlastRadius uses the stored charge and wetness, and every bomb gets the same radius.
            bool wet = zdo.GetBool("MP_rd_on", false)
                && Of(7) > 0 && RuneArms.WaterOn;
            float radius = ContraptionMath.BlastRadius(
                zdo.GetFloat("MP_rd_units", 0f), wet);
            UnityEngine.GameObject boom = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab("MP_Rune_Eldkoll_blast") : null;
            System.Collections.Generic.List<UnityEngine.Vector3> bombs = new System.Collections.Generic.List<UnityEngine.Vector3>();
            // Positions are gathered first, because the Rebuild below destroys the holders.
            foreach (ContraptionPart part in _holders)
            {
                if (part != null && part.Kind == 6)
                {
                    bombs.Add(part.transform.position);
                }
            }

            foreach (UnityEngine.Vector3 at in bombs)
            {
                if (boom != null)
                {
                    // Each bomb spawns its own area effect with the shared radius. Without the
                    // prefab only the sounds and effects play.
                    Aoe aoe = UnityEngine.Object.Instantiate<UnityEngine.GameObject>(
                        boom, at, UnityEngine.Quaternion.identity).GetComponent<Aoe>();
                    if (aoe != null)
                    {
                        aoe.m_radius = radius;
                        aoe.Setup(Player.m_localPlayer, UnityEngine.Vector3.zero, -1f, null, null, null);
                    }
                }
                RuneDevices.Spawn(
                    wet ? "sfx_footstep_water" : "fx_fireball_staff_explosion",
                    at, UnityEngine.Quaternion.identity, true, wet ? 0.8f : 0.6f);
                RuneDevices.Spawn("sfx_imp_fireball_explode", at, UnityEngine.Quaternion.identity, true, 1f);
                Blasts++;
            }

            // Another construction standing in the blast is set off by it.
            foreach (Contraption other in All)
            {
                // A chained build is asked through AskBlast, a request RPC its own owner acts on,
                // so its Detonate runs on its host. One bomb in reach is enough.
                if (other == null || other == this || other.Of(6) == 0)
                {
                    continue;
                }
                foreach (UnityEngine.Vector3 at in bombs)
                {
                    if (ContraptionMath.Chains(
                        UnityEngine.Vector3.Distance(other.transform.position, at), radius))
                    {
                        other.AskBlast();
                        break;
                    }
                }
            }

            // What is left stays one build if it is whole enough, else it scatters.
            var rest = new System.Collections.Generic.List<ContraptionMath.Spec>();
            // Bombs are dropped from the stored list. When ContraptionMath.Whole accepts the count
            // left, the list and a new revision are written and she rebuilds at once, while other
            // peers rebuild when their poll sees the revision. Otherwise Contraptions.Scatter
            // takes the rest.
            foreach (ContraptionMath.Spec part in _parts)
            {
                if (part.Kind != 6)
                {
                    rest.Add(part);
                }
            }
            if (ContraptionMath.Whole(rest.Count))
            {
                zdo.Set("MP_ct_parts", ContraptionMath.Encode(rest));
                zdo.Set("MP_ct_rev", zdo.GetInt("MP_ct_rev", 0) + 1);
                _blown = false;
                Rebuild();
            }
            else
            {
                Contraptions.Scatter(this, rest);
            }
        }

        private void Update()
        {
            // Polls every 0.25 s on every peer, owner or not, so watchers rebuild and refresh
            // lights without an RPC.
            if (View == null || !View.IsValid() || UnityEngine.Time.time < _nextLook)
            {
                return;
            }
            _nextLook = UnityEngine.Time.time + 0.25f;
            if (View.GetZDO().GetInt("MP_ct_rev", 0) != _shownRev)
            {
                Rebuild();
            }
            Show();
        }

        private void LateUpdate()
        {
            if (_holders.Count > 0)
            {
                // Animation runs after physics and movement each frame, against the main camera.
                RuneAnimate.Step(this, _holders, Utils.GetMainCamera());
            }
        }

        private void Show()
        {
            // A headless server skips all visuals.
            if (Jotunn.Managers.GUIManager.IsHeadless() || View == null || !View.IsValid())
            {
                return;
            }

            // Emitters off first, whenever she is no longer running.
            ZDO zdo = View.GetZDO();
            if (_emitShown)
            {
                // Emitter lamps and lines go off once anything stops them: constructions or
                // emitters switched off, stopped, out of charge, or no longer the owner, since
                // only the owner runs Emit.
                if (!Contraptions.On || !RuneEmit.On || !zdo.GetBool("MP_rd_on", false)
                    || zdo.GetFloat("MP_rd_units", 0f) <= 0f || !View.IsOwner())
                {
                    _emitShown = false;
                    foreach (ContraptionPart part in _holders)
                    {
                        if (part != null && part.Lamp != null)
                        {
                            part.Lamp.enabled = false;
                        }
                        RuneEmit.Hide(part != null ? part.Line : null);
                    }
                }
            }
            bool effective = Contraptions.On && RuneLights.On
                && zdo.GetBool("MP_rd_on", false) && zdo.GetFloat("MP_rd_units", 0f) > 0f;
            // Glows are touched only when the wanted state differs from _lit, so repeated polls
            // change nothing.
            if (effective == _lit)
            {
                return;
            }
            _lit = effective;
            foreach (ContraptionPart part in _holders)
            {
                if (part != null && part.Glow != null)
                {
                    part.Glow.enabled = effective;
                }
            }
        }

        // --- interaction ---

        public string GetHoverName()
        {
            return Loc.T("ct_name");
        }

        public string GetHoverText()
        {
            // The text runs name, part count, then the first missing thing (cradle, then battery)
            // or the charge against its size, then running state and the use key.
            string s = GetHoverName() + "\n" + Loc.T("ct_parts", Count);
            if (!Contraptions.On)
            {
                // When OffReason gives null, the generic off text is shown.
                return s + "\n" + (ZeldaHints.OffReason() ?? Loc.T("ct_off"));
            }
            int power = Power;

            // Say what is missing.
            if (Of(4) == 0)
            {
                s += "\n" + Loc.T("ct_no_cradle");
            }
            else if (power == 0)
            {
                s += "\n" + Loc.T("zx_body_battery_how");
            }
            else
            {
                s += "\n" + Loc.T("rune_power_have",
                    DeviceBatteryMath.Shown(Units), DeviceBatteryMath.Shown(DeviceBatteryMath.Size(power)));
            }
            s += "\n" + Loc.T(Running ? "ct_running" : "ct_idle");
            return s + "\n" + Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] ")
                + Loc.T(Running ? "ct_stop" : "ct_start") + ZeldaHints.BodyLines(this);
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held presses, non-players and players other than the local one are passed over.
            if (hold || !(user is Player player) || player != Player.m_localPlayer)
            {
                return false;
            }
            if (!Contraptions.On)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("ct_off"), 0, (UnityEngine.Sprite)null);
                return true;
            }

            // Alt asks to be entered. When that is refused it falls through to running her.
            if (alt && ConstructHead.Open(this, player))
            {
                return true;
            }
            // A plain press, or an entry that failed, toggles running through op 10.
            AskRun();
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            if (!(user is Player player) || player != Player.m_localPlayer || !Contraptions.On)
            {
                return false;
            }
            // Returns AskSeat's answer, which is false for an item that is not a battery.
            return AskSeat(player, item);
        }
    }
}
