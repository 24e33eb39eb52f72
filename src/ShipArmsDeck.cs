/*
 * Runs a ship's deck gear: tow lines from mount slots to other objects, short-lived fire patches
 * on the deck, and a horn with a shared cooldown. Line and fire state live as delimited text in
 * the ship's ZDO under LinesKey and FireKey. The ship owner applies commands that arrive by RPC,
 * edits its in-memory collections and writes the text back, while every peer re-parses the text
 * when it changes and draws ropes and flames from it. FixedUpdate on the owner simulates line
 * tension, pulls and snaps; Update handles fire expiry, burn damage and a stamina effect;
 * LateUpdate draws ropes. Setup must run first, because Live stays false until it sets the view
 * and fit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class ShipArmsDeck : MonoBehaviour
    {
        /// <summary>
        /// Every peer must use the same RPC names and ZDO keys, since they are the only link
        /// between copies of this component.
        /// </summary>
        internal const string LineRpc = "MP_ShipArmsLine";
        internal const string SnapRpc = "MP_ShipArmsSnap";
        internal const string FireRpc = "MP_ShipArmsFire";
        internal const string HornRpc = "MP_ShipArmsHorn";
        internal const string LinesKey = "MP_sa_lines";
        internal const string FireKey = "MP_sa_fire";
        internal const string HornKey = "MP_sa_horn";

        /// <summary>
        /// Op codes travel as the first int of the LineRpc package, and mode values are stored in
        /// Line.Mode and serialized as they stand.
        /// </summary>
        internal const int OpAttach = 1;
        internal const int OpMode = 2;
        internal const int OpCut = 3;
        internal const int ModeHold = 0;
        internal const int ModeReel = 1;

        /// <summary>
        /// Each patch burns for 14 seconds from its last ignition, with at most 6 at once. A burn
        /// tick deals 3 fire to the hull and 4 to characters within 1.4 m.
        /// </summary>
        private const float PatchSeconds = 14f;
        private const int PatchMost = 6;
        private const float PatchHull = 3f;
        private const float PatchBurn = 4f;
        private const float PatchReach = 1.4f;

        private ShipyardShip _fit;
        private ZNetView _view;
        private Rigidbody _body;
        /// <summary>
        /// _nextBurn limits Burn to once per second, and _nextWrite limits reel-length writes to
        /// one every 0.5 s.
        /// </summary>
        private float _nextBurn;
        private float _nextWrite;

        /// <summary>
        /// Registers the four RPC handlers on the fit's view. Until this runs, _view and _fit are
        /// null, so Live is false and the Unity callbacks do nothing.
        /// </summary>
        internal void Setup(ShipyardShip fit)
        {
            _fit = fit;
            _view = fit.View;
            _body = GetComponent<Rigidbody>();
            _view.Register<ZPackage>(LineRpc, OnLine);
            _view.Register<int, bool>(SnapRpc, OnSnap);
            _view.Register<Vector3>(FireRpc, OnFire);
            _view.Register<int>(HornRpc, OnHorn);
        }

        private bool Live
        {
            get { return _view != null && _view.IsValid() && _fit != null; }
        }

        /// <summary>
        /// HasLine and ModeOf re-read the ZDO text first, so a non-owner answers from the latest
        /// shared state. ModeOf returns ModeHold for a slot without a line.
        /// </summary>
        internal bool HasLine(int slot)
        {
            Read();
            return _lines.ContainsKey(slot);
        }

        internal int ModeOf(int slot)
        {
            Read();
            Line line;
            return _lines.TryGetValue(slot, out line) ? line.Mode : ModeHold;
        }

        // Sends one attach, mode or cut through RPC to the ship owner.
        internal void Ask(int op, int slot, ZDOID target, Vector3 offset, float length, int mode)
        {
            if (!Live)
            {
                return;
            }
            ZPackage pkg = new ZPackage();
            pkg.Write(op);
            pkg.Write(slot);
            pkg.Write(target);
            pkg.Write(offset);
            pkg.Write(length);
            pkg.Write(mode);
            _view.InvokeRPC(LineRpc, pkg);
        }

        // Deck line command. Only the ship owner applies it.
        private void OnLine(long sender, ZPackage pkg)
        {
            // The whole package is read before any check, in the order Ask writes it: op, slot,
            // target, offset, length, mode.
            int op = pkg.ReadInt();
            int slot = pkg.ReadInt();
            ZDOID target = pkg.ReadZDOID();
            Vector3 offset = pkg.ReadVector3();
            float length = pkg.ReadSingle();
            int mode = pkg.ReadInt();
            // Non-owners ignore the command, as does the owner while ShipArms.Firing is false, and
            // no reply goes back to the asker.
            if (!Live || !_view.IsOwner() || !ShipArms.Firing)
            {
                return;
            }
            // Re-reading first makes the edit start from the current ZDO text rather than from a
            // stale dictionary.
            Read();
            // Attaching to an occupied slot retargets the existing line and resets its mode to
            // hold and its strain to zero. The offset is capped at 12 m and the length is clamped
            // to 5–40, so a request of 60 becomes 40 and one of 2 becomes 5.
            if (op == OpAttach && !target.IsNone())
            {
                Line line;
                _lines.TryGetValue(slot, out line);
                if (line == null)
                {
                    line = new Line {Slot = slot};
                    _lines[slot] = line;
                }
                line.Target = target;
                line.Offset = Vector3.ClampMagnitude(offset, 12f);
                line.Length = Mathf.Clamp(length, 5f, 40f);
                line.Mode = ModeHold;
                line.Strain = 0f;
            }
            else if (op == OpMode && _lines.TryGetValue(slot, out Line current))
            {
                // Any mode value other than ModeReel becomes ModeHold. Switching to hold sets the
                // length to the current end-to-end distance, so the line keeps whatever length
                // reeling reached. If the target isn't loaded, the length is left unchanged.
                current.Mode = mode == ModeReel ? ModeReel : ModeHold;
                Vector3 a, b; GameObject goal;
                if (current.Mode == ModeHold && Ends(current, out a, out b, out goal))
                {
                    current.Length = Mathf.Clamp(Vector3.Distance(a, b), 5f, 40f);
                }
            }
            else if (op == OpCut)
            {
                // Cutting a slot that has no line changes nothing, but the text is still
                // rewritten.
                Drop(slot);
            }
            // Write runs for every command the owner accepts, including unknown op values.
            Write();
        }

        /// <summary>
        /// Also destroys the rope renderer's object, so no visual outlives its entry. Does nothing
        /// for a slot that has no line.
        /// </summary>
        private void Drop(int slot)
        {
            Line line;
            if (_lines.TryGetValue(slot, out line))
            {
                if (line.Rope != null)
                {
                    Destroy(line.Rope.gameObject);
                }
                _lines.Remove(slot);
            }
        }

        private void Write()
        {
            // Each line becomes eight comma fields (slot, target user ID, target ID, offset x, y,
            // z, length, mode), and lines are joined by ';', for example "2,77,5,0.5,1,-2,12.5,0".
            // Caching the text in _linesText makes the owner's next Read return early.
            StringBuilder sb = new StringBuilder();
            foreach (Line line in _lines.Values)
            {
                if (sb.Length > 0)
                {
                    sb.Append(';');
                }
                sb.Append(line.Slot.ToString(CultureInfo.InvariantCulture)).Append(',');
                sb.Append(line.Target.UserID.ToString(CultureInfo.InvariantCulture)).Append(',');
                sb.Append(line.Target.ID.ToString(CultureInfo.InvariantCulture)).Append(',');
                sb.Append(F(line.Offset.x)).Append(',').Append(F(line.Offset.y)).Append(',').Append(F(line.Offset.z)).Append(',');
                sb.Append(F(line.Length)).Append(',');
                sb.Append(line.Mode.ToString(CultureInfo.InvariantCulture));
            }
            _linesText = sb.ToString();
            _view.GetZDO().Set(LinesKey, _linesText);
            _nextWrite = Time.time + 0.5f;
        }

        private static string F(float value)
        {
            // Keeps at most two decimals in invariant culture, so 3 becomes "3" and 1.5 stays
            // "1.5", whatever the machine's locale.
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        private static float P(string text)
        {
            // A field that fails to parse yields 0 rather than rejecting the entry.
            float value;
            float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
            return value;
        }

        private void Read()
        {
            // Returns at once when the ZDO text equals the last text seen, so calling this every
            // frame is cheap.
            if (!Live)
            {
                return;
            }
            string text = _view.GetZDO().GetString(LinesKey, "");
            if (text == _linesText)
            {
                return;
            }
            _linesText = text;
            HashSet<int> seen = new HashSet<int>();
            // Entries with fewer than eight fields, or an unparsable slot or target ID, are
            // skipped. Existing Line objects are updated in place, so Rope, Strain and NextTug
            // survive a re-read.
            foreach (string entry in text.Split(new[] {';'}, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] part = entry.Split(',');
                int slot;
                long account;
                uint uid;
                if (part.Length < 8 || !int.TryParse(part[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out slot) ||
                    !long.TryParse(part[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out account) ||
                    !uint.TryParse(part[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out uid))
                {
                    continue;
                }
                Line line;
                _lines.TryGetValue(slot, out line);
                if (line == null)
                {
                    line = new Line {Slot = slot};
                    _lines[slot] = line;
                }
                line.Target = new ZDOID(account, uid);
                line.Offset = new Vector3(P(part[3]), P(part[4]), P(part[5]));
                // The length isn't clamped here; the value is taken as the owner wrote it.
                line.Length = P(part[6]);
                // If the mode field fails to parse, TryParse leaves Mode at 0, which is ModeHold.
                int.TryParse(part[7], NumberStyles.Integer, CultureInfo.InvariantCulture, out line.Mode);
                seen.Add(slot);
            }
            // Slots missing from the new text are gathered first and dropped afterwards, because
            // removing keys while enumerating the dictionary would throw.
            List<int> stale = new List<int>();
            foreach (int slot in _lines.Keys)
            {
                if (!seen.Contains(slot))
                {
                    stale.Add(slot);
                }
            }
            foreach (int slot in stale)
            {
                Drop(slot);
            }
        }

        private bool Ends(Line line, out Vector3 from, out Vector3 to, out GameObject target)
        {
            // The near end is the slot's mount point raised 0.35 m. The far end is Offset in the
            // target's local space. The method returns false with to equal to from when the target
            // instance isn't present in this client's scene.
            from = transform.TransformPoint(_fit.MountLocal(line.Slot)) + Vector3.up * 0.35f;
            to = from;
            target = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(line.Target) : null;
            if (target == null)
            {
                return false;
            }
            to = target.transform.TransformPoint(line.Offset);
            return true;
        }

        private void FixedUpdate()
        {
            // Only the owner simulates. An exception is handed to Broke and swallowed, so the next
            // physics step runs again.
            if (!Live || !_view.IsOwner() || _lines.Count == 0)
            {
                return;
            }
            try
            {
                Simulate(Time.fixedDeltaTime);
            }
            catch (Exception ex)
            {
                Broke(ex);
            }
        }

        private void Simulate(float dt)
        {
            Read();
            // With Firing off, the owner drops every line and writes empty text, so each peer's
            // next Read removes its ropes too.
            if (!ShipArms.Firing)
            {
                foreach (int slot in new List<int>(_lines.Keys))
                {
                    Drop(slot);
                }
                Write();
                return;
            }
            // Lines to release are collected here and dropped after the loop, because Drop removes
            // entries from _lines.
            List<int> snapped = null;
            List<int> tooFar = null;
            bool reeled = false;
            foreach (Line line in _lines.Values)
            {
                Vector3 from, to;
                GameObject target;
                if (!Ends(line, out from, out to, out target))
                {
                    (snapped = snapped ?? new List<int>()).Add(line.Slot);
                    continue;
                }
                Character creature = target.GetComponent<Character>();
                Ship ship = target.GetComponent<Ship>();
                // A dead creature, or an object that is neither a Character nor a Ship, releases
                // the line; && binds tighter than || here.
                if (creature != null && creature.IsDead() || creature == null && ship == null)
                {
                    (snapped = snapped ?? new List<int>()).Add(line.Slot);
                    continue;
                }
                float gap = Vector3.Distance(from, to);
                // An end-to-end gap over 44 m breaks the line at once, and it is announced with
                // the flag true.
                if (gap > 44f)
                {
                    (tooFar = tooFar ?? new List<int>()).Add(line.Slot);
                    continue;
                }
                if (line.Mode == ModeReel && line.Length > 5f)
                {
                    // Reeling shortens the line by 3 m per second down to 5 m; a 0.02 s step takes
                    // off 0.06 m.
                    line.Length = Mathf.Max(5f, line.Length - 3f * dt);
                    reeled = true;
                }
                // Strain grows only while stretch exceeds 5 m, at (stretch−5)/3 per second, and
                // otherwise decays by 1 per second. With a 20 m gap and a 10 m length, stretch is
                // 10 and strain rises about 1.67 per second, passing 2.5 after 1.5 s.
                float stretch = gap - line.Length;
                if (stretch > 5f)
                {
                    line.Strain += dt * (stretch - 5f) / 3f;
                }
                else
                {
                    line.Strain = Mathf.Max(0f, line.Strain - dt);
                }
                if (line.Strain > 2.5f)
                {
                    (tooFar = tooFar ?? new List<int>()).Add(line.Slot);
                    continue;
                }
                // A slack or exactly taut line exerts no pull.
                if (stretch <= 0f)
                {
                    continue;
                }
                // The pull is horizontal only, and it is skipped when the ends are less than 0.1 m
                // apart horizontally.
                Vector3 dir = to - from;
                dir.y = 0f;
                if (dir.sqrMagnitude < 0.01f)
                {
                    continue;
                }
                dir.Normalize();
                bool heavy = ship != null || Heavy(creature);
                // Weight is 0.5 for a ship, 1 for a heavy creature and 0.35 otherwise, and it
                // scales this ship's acceleration of min(stretch×0.6, 3). For example, stretch 4
                // on a light creature gives 2.4×0.35 = 0.84.
                float weight = ship != null ? 0.5f : heavy ? 1f : 0.35f;
                if (_body != null)
                {
                    _body.AddForce(dir * Mathf.Min(stretch * 0.6f, 3f) * weight, ForceMode.Acceleration);
                }
                // Tugs go out at most four times per second per line. Heavy creatures get none and
                // only drag this ship.
                if (Time.time >= line.NextTug)
                {
                    line.NextTug = Time.time + 0.25f;
                    if (ship != null)
                    {
                        // Computed from this hull's beam as (beam+3)/2+2.5, so a beam of 4 gives
                        // 6.
                        float mine = (_fit.HullBeam + 3f) * 0.5f + 2.5f;
                        ShipyardShip.AskPull(ship, _view.GetZDO().m_uid, transform.position, 0.6f, mine, 1.1f);
                    }
                    else if (!heavy && ZRoutedRpc.instance != null)
                    {
                        ZNetView view = target.GetComponent<ZNetView>();
                        if (view != null && view.IsValid())
                        {
                            // The force is clamp(stretch×0.5, 0.4, 2.2), reduced by 40% for the
                            // SeaMonsters faction. The RPC goes to the peer that owns the target's
                            // ZDO.
                            float force = Mathf.Clamp(stretch * 0.5f, 0.4f, 2.2f) * (creature.m_faction == Character.Faction.SeaMonsters ? 0.6f : 1f);
                            ZRoutedRpc.instance.InvokeRoutedRPC(view.GetZDO().GetOwner(), "MP_ShipArmsTug", line.Target, from, force);
                        }
                    }
                }
            }
            // Each released slot is broadcast to everybody through SnapRpc, with false for
            // released lines and true for broken ones.
            if (snapped != null)
            {
                foreach (int slot in snapped)
                {
                    Drop(slot);
                    _view.InvokeRPC(ZNetView.Everybody, SnapRpc, slot, false);
                }
            }
            if (tooFar != null)
            {
                foreach (int slot in tooFar)
                {
                    Drop(slot);
                    _view.InvokeRPC(ZNetView.Everybody, SnapRpc, slot, true);
                }
            }
            // Any release forces a write. Reeling writes at most every 0.5 s, so the length isn't
            // written every physics step. Strain and NextTug are never written.
            if ((snapped != null || tooFar != null || reeled && Time.time >= _nextWrite))
            {
                Write();
            }
        }

        /// <summary>
        /// Null counts as heavy. So do bosses, creatures matched by LivingWater.Is with
        /// "MP_Kraken", and creatures whose rigidbody mass is at least 250.
        /// </summary>
        private static bool Heavy(Character creature)
        {
            if (creature == null)
            {
                return true;
            }
            if (creature.IsBoss() || LivingWater.Is(creature, "MP_Kraken"))
            {
                return true;
            }
            Rigidbody body = creature.GetComponent<Rigidbody>();
            return body != null && body.mass >= 250f;
        }

        private void OnSnap(long sender, int slot, bool snapped)
        {
            // Runs on every peer, and only players counted aboard get feedback. A break plays a
            // sound at the mount and shows the snapped text; a release only shows the loose text.
            Read();
            Player me = Player.m_localPlayer;
            if (me == null || !Aboard(me))
            {
                return;
            }
            if (snapped)
            {
                LivingWater.Sound("sfx_bow_fire", transform.TransformPoint(_fit.MountLocal(slot)), 0.6f);
            }
            me.Message(MessageHud.MessageType.Center, Loc.T(snapped ? "shiparms_snapped" : "shiparms_loose"));
        }

        private bool Aboard(Player player)
        {
            // Counts standing on the ship, being in the boat, or being within 0.6 hull lengths of
            // the ship's origin; a 20 m hull gives 12 m.
            return _fit.Ship != null && (player.GetStandingOnShip() == _fit.Ship || _fit.Ship.IsPlayerInBoat(player) ||
                Vector3.Distance(player.transform.position, transform.position) < _fit.HullLength * 0.6f);
        }

        private void LateUpdate()
        {
            // Every peer re-reads the text and redraws each rope every frame, so the ropes follow
            // both moving ends.
            if (!Live)
            {
                return;
            }
            try
            {
                Read();
                foreach (Line line in _lines.Values)
                {
                    Draw(line);
                }
            }
            catch (Exception ex)
            {
                Broke(ex);
            }
        }

        private void Draw(Line line)
        {
            // The rope is created lazily as a child of the ship. One static material is shared by
            // all decks; if the shader isn't found, the material stays null and the lookup is
            // retried for the next new rope.
            if (line.Rope == null)
            {
                GameObject holder = new GameObject("MP_HarpoonLine");
                holder.transform.SetParent(transform, false);
                line.Rope = holder.AddComponent<LineRenderer>();
                if (_ropeMaterial == null)
                {
                    Shader shader = Shader.Find("Sprites/Default");
                    _ropeMaterial = shader != null ? new Material(shader) : null;
                }
                line.Rope.sharedMaterial = _ropeMaterial;
                line.Rope.startWidth = 0.045f;
                line.Rope.endWidth = 0.035f;
                line.Rope.startColor = new Color(0.36f, 0.29f, 0.20f, 1f);
                line.Rope.endColor = new Color(0.30f, 0.24f, 0.17f, 1f);
                line.Rope.positionCount = 12;
                line.Rope.useWorldSpace = true;
                line.Rope.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            Vector3 from, to;
            GameObject target;
            if (!Ends(line, out from, out to, out target))
            {
                // The rope is hidden rather than destroyed while its target is unloaded, so it
                // reappears once the target loads.
                line.Rope.enabled = false;
                return;
            }
            line.Rope.enabled = true;
            float gap = Vector3.Distance(from, to);
            // Sag is 0.2 of the slack, capped at 1.2, plus 0.6% of the gap, shaped by the parabola
            // 4t(1−t). With a 10 m gap and a 15 m line, sag is 1.06, and the lowest of the 12
            // points hangs about 1.05 m down.
            float sag = Mathf.Min(1.2f, Mathf.Max(0f, line.Length - gap) * 0.2f) + 0.006f * gap;
            for (int i = 0; i < 12; i++)
            {
                float t = i / 11f;
                line.Rope.SetPosition(i, Vector3.Lerp(from, to, t) + Vector3.down * sag * 4f * t * (1f - t));
            }
        }

        internal void Ignite(Vector3 local)
        {
            // Only the owner's handler acts on the position, which is given in ship-local space.
            if (Live)
            {
                _view.InvokeRPC(FireRpc, local);
            }
        }

        private static double Now
        {
            // Network time is used when available, so Until values compare alike across peers;
            // otherwise local Time.time is used.
            get { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time; }
        }

        private void OnFire(long sender, Vector3 local)
        {
            // Owner only. Because Hide always returns true, the RemoveAll predicate reduces to
            // expiry, and the flames of expired patches are destroyed as they go.
            if (!Live || !_view.IsOwner() || !ShipArms.On)
            {
                return;
            }
            ReadFire();
            double now = Now;
            _patches.RemoveAll(delegate(Patch p)
            {
                return p.Until <= now && Hide(p);
            });
            foreach (Patch patch in _patches)
            {
                // A new ignition within 1.2 m of a live patch only restarts that patch's 14 s
                // timer.
                if (Vector3.Distance(patch.Local, local) < 1.2f)
                {
                    patch.Until = now + PatchSeconds;
                    WriteFire();
                    return;
                }
            }
            // Patches stay in insertion order, and refreshing doesn't move them, so eviction
            // removes the earliest added until there is room for one more.
            while (_patches.Count >= PatchMost)
            {
                Hide(_patches[0]);
                _patches.RemoveAt(0);
            }
            _patches.Add(new Patch {Local = local, Until = now + PatchSeconds});
            WriteFire();
        }

        /// <summary>
        /// Destroys the flame visual and returns true so it can serve inside RemoveAll.
        /// </summary>
        private static bool Hide(Patch patch)
        {
            if (patch.Look != null)
            {
                Destroy(patch.Look);
                patch.Look = null;
            }
            return true;
        }

        private void WriteFire()
        {
            // Each patch becomes "x,y,z,until", with until kept to one decimal, and patches are
            // joined by ';'. ShowPatches then gives the owner flames for new patches.
            StringBuilder sb = new StringBuilder();
            foreach (Patch patch in _patches)
            {
                if (sb.Length > 0)
                {
                    sb.Append(';');
                }
                sb.Append(F(patch.Local.x)).Append(',').Append(F(patch.Local.y)).Append(',').Append(F(patch.Local.z)).Append(',');
                sb.Append(patch.Until.ToString("0.#", CultureInfo.InvariantCulture));
            }
            _fireText = sb.ToString();
            _view.GetZDO().Set(FireKey, _fireText);
            ShowPatches();
        }

        private void ReadFire()
        {
            // Callers check Live first. Any change in the text rebuilds every patch, so all flames
            // are destroyed and recreated. Entries with fewer than four fields or an unparsable
            // time are skipped.
            string text = _view.GetZDO().GetString(FireKey, "");
            if (text == _fireText)
            {
                return;
            }
            _fireText = text;
            foreach (Patch patch in _patches)
            {
                Hide(patch);
            }
            _patches.Clear();
            foreach (string entry in text.Split(new[] {';'}, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] v = entry.Split(',');
                double until;
                if (v.Length >= 4 && double.TryParse(v[3], NumberStyles.Float, CultureInfo.InvariantCulture, out until))
                {
                    _patches.Add(new Patch {Local = new Vector3(P(v[0]), P(v[1]), P(v[2])), Until = until});
                }
            }
            ShowPatches();
        }

        private void ShowPatches()
        {
            // Only unexpired patches without a visual get one. Expired patches stay dark until
            // Burn or the owner prunes them.
            double now = Now;
            foreach (Patch patch in _patches)
            {
                if (patch.Until > now && patch.Look == null)
                {
                    patch.Look = Flame(transform, patch.Local);
                }
            }
        }

        private static GameObject Flame(Transform parent, Vector3 local)
        {
            // The torch prefab is looked up once per session, even if the lookup fails. The
            // low-detail enabled object is preferred, and a plain point light is used if nothing
            // is found.
            if (!_flameLooked)
            {
                _flameLooked = true;
                GameObject torch = LivingWater.Prefab("piece_groundtorch_wood");
                Fireplace fire = torch != null ? torch.GetComponent<Fireplace>() : null;
                _flame = fire != null ? (fire.m_enabledObjectLow ?? fire.m_enabledObject) : null;
            }
            GameObject piece;
            if (_flame != null)
            {
                piece = Instantiate(_flame, parent, false);
                // In the copy, smoke children are disabled, colliders are removed and lights are
                // dimmed by 40% without shadows.
                foreach (Transform child in piece.GetComponentsInChildren<Transform>(true))
                {
                    if (child != piece.transform && child.name.IndexOf("smoke", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        child.gameObject.SetActive(false);
                    }
                }
                foreach (Collider c in piece.GetComponentsInChildren<Collider>(true))
                {
                    Destroy(c);
                }
                foreach (Light light in piece.GetComponentsInChildren<Light>(true))
                {
                    light.intensity *= 0.6f;
                    light.shadows = LightShadows.None;
                }
            }
            else
            {
                piece = new GameObject("MP_DeckFire");
                piece.transform.SetParent(parent, false);
                Light light = piece.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = new Color(1f, 0.55f, 0.25f);
                light.intensity = 0.9f;
                light.range = 3f;
            }
            piece.name = "MP_DeckFire";
            piece.transform.localPosition = local;
            piece.transform.localRotation = Quaternion.identity;
            piece.transform.localScale = Vector3.one * 0.8f;
            piece.SetActive(true);
            return piece;
        }

        private void Update()
        {
            if (!Live)
            {
                return;
            }
            try
            {
                // Every peer syncs fire each frame, applies the stamina effect and burns once per
                // second.
                ReadFire();
                Dragon();
                if (Time.time >= _nextBurn)
                {
                    _nextBurn = Time.time + 1f;
                    Burn();
                }
            }
            catch (Exception ex)
            {
                Broke(ex);
            }
        }

        private void Burn()
        {
            if (_patches.Count == 0)
            {
                return;
            }
            double now = Now;
            bool expiredLocal = false;
            // Every peer hides expired flames, but only the owner removes them and rewrites the
            // text, which peers pick up through ReadFire.
            foreach (Patch patch in _patches)
            {
                if (patch.Until <= now)
                {
                    expiredLocal = true;
                    Hide(patch);
                }
            }
            if (expiredLocal && _view.IsOwner())
            {
                _patches.RemoveAll(p => p.Until <= now);
                WriteFire();
            }
            if (!ShipArms.On)
            {
                return;
            }
            Player me = Player.m_localPlayer;
            WearNTear wear = _view.IsOwner() ? GetComponent<WearNTear>() : null;
            foreach (Patch patch in _patches)
            {
                if (patch.Until <= now)
                {
                    continue;
                }
                Vector3 at = transform.TransformPoint(patch.Local);
                // Each peer damages only its own local player, and the owner damages the hull and
                // non-player characters. Hits come once per second per patch, so overlapping
                // patches stack.
                if (me != null && !me.IsDead() && Vector3.Distance(me.transform.position, at) < PatchReach)
                {
                    me.Damage(BurnHit(at));
                }
                if (_view.IsOwner())
                {
                    if (wear != null)
                    {
                        HitData hit = BurnHit(at);
                        // The hull hit replaces the 4 fire from BurnHit with 3.
                        hit.m_damage.m_fire = PatchHull;
                        wear.Damage(hit);
                    }
                    foreach (Character enemy in Character.GetAllCharacters())
                    {
                        if (enemy != null && !enemy.IsPlayer() && !enemy.IsDead() && Vector3.Distance(enemy.transform.position, at) < PatchReach)
                        {
                            enemy.Damage(BurnHit(at));
                        }
                    }
                }
            }
        }

        private static HitData BurnHit(Vector3 at)
        {
            HitData hit = new HitData {m_point = at, m_dir = Vector3.up};
            hit.m_damage.m_fire = PatchBurn;
            hit.m_hitType = HitData.HitType.Burning;
            return hit;
        }

        private float _nextDragonLook;
        private bool _dragon;

        /// <summary>
        /// Mounts is polled once per second. While the result is positive, the ship moves at 1 m/s
        /// or more in either direction and the local player is aboard, stamina regains 1.5 per
        /// second.
        /// </summary>
        private void Dragon()
        {
            if (!ShipArms.On || _fit.Ship == null)
            {
                return;
            }
            if (Time.time >= _nextDragonLook)
            {
                _nextDragonLook = Time.time + 1f;
                _dragon = ShipyardShip.Mounts(_fit.Ship, 7, 0) > 0;
            }
            Player me = Player.m_localPlayer;
            if (!_dragon || me == null || me.IsDead() || Mathf.Abs(_fit.Ship.GetSpeed()) < 1f ||
                (me.GetStandingOnShip() != _fit.Ship && !_fit.Ship.IsPlayerInBoat(me)))
            {
                return;
            }
            if (me.GetStamina() < me.GetMaxStamina())
            {
                me.AddStamina(1.5f * Time.deltaTime);
            }
        }

        /// <summary>
        /// HornKey stores the network-time ticks of the last blow. The method returns what remains
        /// of a 180 s cooldown, so a blow 50 s ago leaves 130, and it returns 0 if the horn was
        /// never blown.
        /// </summary>
        internal float HornWait()
        {
            if (!Live)
            {
                return 0f;
            }
            long when = _view.GetZDO().GetLong(HornKey, 0L);
            if (when <= 0L || ZNet.instance == null)
            {
                return 0f;
            }
            double open = (ZNet.instance.GetTime() - new DateTime(when)).TotalSeconds;
            return Mathf.Max(0f, 180f - (float)open);
        }

        internal bool Blow(Player player, int slot)
        {
            if (!Live)
            {
                return false;
            }
            // While cooling, the method shows the wait rounded up and refuses; otherwise it
            // broadcasts to everybody, this client included.
            float wait = HornWait();
            if (wait > 0f)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("shiparms_horn_wait", Mathf.CeilToInt(wait)));
                return false;
            }
            _view.InvokeRPC(ZNetView.Everybody, HornRpc, slot);
            return true;
        }

        private void OnHorn(long sender, int slot)
        {
            if (!Live || !ShipArms.On)
            {
                return;
            }
            // Only the owner stamps the cooldown start, in ticks, which HornWait reads back.
            if (_view.IsOwner() && ZNet.instance != null)
            {
                _view.GetZDO().Set(HornKey, ZNet.instance.GetTime().Ticks);
            }
            Vector3 at = transform.TransformPoint(_fit.MountLocal(slot)) + Vector3.up;
            Player me = Player.m_localPlayer;
            // Players within 120 m hear the horn, with a second sound used if the first prefab is
            // absent. Only players counted aboard get the effect, the message and crew calling.
            if (me == null || Vector3.Distance(me.transform.position, at) > 120f)
            {
                return;
            }
            LivingWater.Sound(LivingWater.Prefab("sfx_gjall_idle_blowout") != null ? "sfx_gjall_idle_blowout" : "sfx_dragon_alerted", at, 0.75f);
            if (!Aboard(me))
            {
                return;
            }
            ShipArms.Horn(me);
            me.Message(MessageHud.MessageType.Center, Loc.T("shiparms_horn_heard"));
            CallCrew(me);
        }

        private void CallCrew(Player me)
        {
            // Acts only on live companions whose view this client owns and that follow this
            // player.
            if (Plugin.CompanionsEnabled == null || !Plugin.CompanionsEnabled.Value || _fit.Ship == null)
            {
                return;
            }
            int called = 0;
            foreach (CompanionBehaviour member in CompanionBehaviour.All)
            {
                Character npc = member != null ? member.Body : null;
                if (npc == null || npc.IsDead())
                {
                    continue;
                }
                ZNetView view = npc.GetComponent<ZNetView>();
                MonsterAI ai = npc.GetComponent<MonsterAI>();
                if (view == null || !view.IsValid() || !view.IsOwner() || ai == null || ai.GetFollowTarget() != me.gameObject)
                {
                    continue;
                }
                // Companions off this ship but within 40 m of it are placed on deck, alternating
                // sides, with each pair 8% of the hull length further back. Call 0 goes to side −1
                // at centre+0.12L, call 1 to +1 at the same spot, and call 2 to −1 at
                // centre+0.04L.
                if (npc.GetStandingOnShip() != _fit.Ship && Vector3.Distance(npc.transform.position, base.transform.position) < 40f)
                {
                    int side = called % 2 == 0 ? -1 : 1;
                    Vector3 at = transform.TransformPoint(new Vector3(side * _fit.HullBeam * 0.18f, _fit.DeckY + 0.4f, _fit.HullCentre + _fit.HullLength * (0.12f - 0.08f * (called / 2))));
                    npc.transform.position = at;
                    Rigidbody body = npc.GetComponent<Rigidbody>();
                    if (body != null)
                    {
                        body.position = at;
                        // Matching the ship's velocity keeps a moved companion from being left
                        // behind.
                        body.linearVelocity = _body != null ? _body.linearVelocity : Vector3.zero;
                    }
                    called++;
                }
                // Every qualifying companion gets the status effect, including ones already aboard
                // or too far away to move.
                npc.GetSEMan().AddStatusEffect("MP_SE_WarHorn".GetStableHashCode(), true);
            }
            if (called > 0)
            {
                me.Message(MessageHud.MessageType.TopLeft, Loc.T("shiparms_crew_called", called));
            }
        }

        private static void Broke(Exception ex)
        {
            // The flag is static, so only the first exception from any deck is logged; later ones
            // are swallowed.
            if (!_broke)
            {
                _broke = true;
                Plugin.Log.LogWarning("Viking ship weapons tripped up on a ship once, it keeps going. " + ex.Message);
            }
        }

        private void OnDestroy()
        {
            foreach (Line line in _lines.Values)
            {
                if (line.Rope != null)
                {
                    Destroy(line.Rope.gameObject);
                }
            }
            foreach (Patch patch in _patches)
            {
                Hide(patch);
            }
        }

        /// <summary>
        /// Slot, Target, Offset, Length and Mode are shared through the ZDO text. Strain, NextTug
        /// and Rope exist only on this client.
        /// </summary>
        private sealed class Line
        {
            internal int Slot;
            internal ZDOID Target;
            internal Vector3 Offset;
            internal float Length;
            internal int Mode;
            internal float Strain;
            internal float NextTug;
            internal LineRenderer Rope;
        }

        /// <summary>
        /// Local is in ship space, Until is in network-time seconds, and Look is this client's
        /// flame object.
        /// </summary>
        private sealed class Patch
        {
            internal Vector3 Local;
            internal double Until;
            internal GameObject Look;
        }

        /// <summary>
        /// Shared by every deck instance, so the material and flame lookup happen once.
        /// </summary>
        private static Material _ropeMaterial;
        private static GameObject _flame;
        private static bool _flameLooked;
        private static bool _broke;

        /// <summary>
        /// Keyed by slot, so each slot holds at most one line. The two strings hold the text last
        /// read or written and let Read and ReadFire skip unchanged data.
        /// </summary>
        private readonly Dictionary<int, Line> _lines = new Dictionary<int, Line>();
        private readonly List<Patch> _patches = new List<Patch>();
        private string _linesText = "";
        private string _fireText = "";
    }
}
