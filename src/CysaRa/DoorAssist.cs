using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using CysaRa.Content;

namespace CysaRa
{
    [HarmonyPatch]
    internal static class DoorAssist
    {
        private static readonly HashSet<Door> Doors = new();
        private static readonly Dictionary<ZDOID, Tracked> Opened = new();
        private static readonly Dictionary<ZDOID, float> Busy = new();
        private static readonly Dictionary<ZDOID, int> LastState = new();
        private static readonly HashSet<ZDOID> Held = new();
        private static readonly List<Door> Scratch = new();
        private static readonly List<ZDOID> Drop = new();
        private static readonly HashSet<ZDOID> Seen = new();
        private static readonly Dictionary<ZDOID, Nudge> Waiting = new();
        private static readonly HashSet<string> Told = new(StringComparer.Ordinal);
        private static readonly HashSet<ZDOID> Moved = new();

        private const float ScanInterval = 0.25f;
        private const float Cooldown = 1.5f;
        private const float PairDistance = 4.5f;
        private const float NudgeDelay = 0.35f;
        private const int NudgeTries = 8;
        private const float PairAngle = 10f;
        // Footprint boxes of shut doors, kept so a door that has swung open is still measured by where it stood shut.
        private static readonly Dictionary<Door, ClosedBox> ClosedBounds = new();
        private struct ClosedBox { internal Bounds Box; internal Vector3 At; internal Quaternion Turn; internal bool Settled; }

        private sealed class Tracked { public Door Door; public float LastNear; }
        private sealed class Nudge { public Door Door; public bool Forward; public int Was; public int Left; public float At; }
        private static bool _toldStubborn;
        private static Door _lastPartner;
        private static ZDOID _lastPartnerId;
        private static float _nextScan;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Door), "Awake")]
        private static void Register(Door __instance)
        {
            if (__instance != null) Doors.Add(__instance);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Door), nameof(Door.Open))]
        private static void OpenTogether(Door __instance, Vector3 userDir)
        {
            try
            {
                if (Plugin.DoubleDoors == null || !Plugin.DoubleDoors.Value || __instance == null) return;
                var mine = NView(__instance);
                if (mine == null) return;

                // UseDoor on either leaf goes through Door.Interact/Open, so every way a leaf gets opened reaches this point with the leaf that was used.
                int mineState = mine.GetZDO().GetInt(ZDOVars.s_state);
                MarkBusy(mine.GetZDO().m_uid);

                var partner = FindPartner(__instance);
                if (partner == null) return;
                var theirs = NView(partner);
                var theirId = theirs.GetZDO().m_uid;
                if (IsBusy(theirId)) return;
                int theirState = theirs.GetZDO().GetInt(ZDOVars.s_state);

                // One door swinging while the other stands is an intent driven open or shut, not something the game to either leaf would have done to both.
                if ((mineState == 0) != (theirState == 0)) return;

                // A lockable door keeps its own rules when it is the one being shut from this side: locking it on purpose is for whoever is inside.
                if (theirState != 0 && (partner.m_keyItem != null || partner.m_canNotBeClosed)) return;

                // The game's own checks, evaluated before the other leaf moves, so the pair never drifts half shut because one of them would have been refused.
                if (partner.m_checkGuardStone && !PrivateArea.CheckAccess(partner.transform.position, 0f, false, false)) return;
                if (!PieceAccess.LocalMayUse(partner)) return;
                if (theirState == 0 && partner.m_keyItem != null) return;

                MarkBusy(theirId);
                // Vanilla chooses the leaf's turn from the dot product with its forward, so a leaf that faces away from the user gets the match of the one being used, through RPC_UseDoor's forward flip.
                bool forward = Vector3.Dot(partner.transform.forward, userDir) < 0f;
                theirs.InvokeRPC("UseDoor", forward);

                _lastPartner = partner;
                _lastPartnerId = theirId;

                // The other leaf is checked again shortly and nudged again if it did not follow.
                Waiting[theirId] = new Nudge { Door = partner, Forward = forward, Was = theirState, Left = 8, At = Time.time + NudgeDelay };
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Double doors skipped a door. " + e.Message);
            }
        }

        internal static void Tick()
        {
            if (Time.time < _nextScan) return;
            _nextScan = Time.time + ScanInterval;
            bool open = Plugin.AutoDoorOpen is { Value: true };
            bool close = Plugin.AutoDoorClose is { Value: true };
            var local = Player.m_localPlayer;
            bool pair = Plugin.DoubleDoors is { Value: true };
            if (!open && !close)
            {
                if (Opened.Count > 0 || LastState.Count > 0 || Held.Count > 0) { Opened.Clear(); LastState.Clear(); Held.Clear(); }
                if (pair) FollowUp();
                else Waiting.Clear();
                return;
            }
            if (local == null || local.IsDead() || ZNet.instance == null) return;
            float range = Mathf.Clamp(Plugin.AutoDoorRange?.Value ?? 2.5f, 1f, 5f);
            PruneBusy();
            FollowUp();
            if (open) ScanForOpen(local, range);
            if (close) ScanForClose(local, range);
            else if (Opened.Count > 0) Opened.Clear();
        }

        private static void ScanForOpen(Player player, float range)
        {
            var position = player.transform.position;
            var facing = player.transform.forward; facing.y = 0f; facing.Normalize();
            var velocity = player.GetVelocity(); velocity.y = 0f;
            Scratch.Clear();
            Scratch.AddRange(Doors);
            var seen = Seen; seen.Clear();
            foreach (var door in Scratch)
            {
                if (door == null) { Doors.Remove(door); continue; }
                var nview = NView(door);
                if (nview == null) continue;
                if (Utils.DistanceXZ(door.transform.position, position) > range + DoorAssistWidthPad + FarDoor) continue;
                var offset = Center(door) - position;
                if (Mathf.Abs(offset.y - 1.0f) > 2f) continue;   // different storey
                offset.y = 0f;
                float dist = offset.magnitude;
                if (dist > range + DoorAssistWidthPad) continue;

                var id = nview.GetZDO().m_uid;
                int state = nview.GetZDO().GetInt(ZDOVars.s_state);
                seen.Add(id);

                // A door that was seen open and is now shut was shut by someone, so the walk leaves it alone until the player steps out of reach.
                if (LastState.TryGetValue(id, out int was) && was != 0 && state == 0) Held.Add(id);
                LastState[id] = state;

                if (dist > range) { Held.Remove(id); continue; }
                if (state != 0) continue;
                if (Held.Contains(id)) continue;
                if (IsBusy(id)) continue;
                if (dist < 0.01f) continue;

                var towards = offset / dist;
                // Only doors ahead: on, or close to, the way the player is actually going.
                if (Vector3.Dot(facing, towards) < 0.5f) continue;
                // Facing a door you are not walking into is just the camera pointing that way.
                if (Vector3.Dot(velocity, towards) < 0.5f) continue;

                if (door.m_consumeKey) continue;   // opening one of these uses up its key
                if (door.m_keyItem != null && !player.GetInventory().HaveItem(door.m_keyItem.m_itemData.m_shared.m_name)) continue;
                if (door.m_checkGuardStone && !PrivateArea.CheckAccess(door.transform.position, 0f, false, false)) continue;
                if (!PieceAccess.LocalMayUse(door)) continue;
                if (PieceAccess.HandOnly(door)) continue;

                MarkBusy(id);
                _lastPartner = null;
                // Interact opens it the same way pressing E would, so the game's own checks are the ones that run, and a door that is refused stays closed.
                if (door.Interact(player, false, false) && nview.IsValid())
                {
                    Opened[id] = new Tracked { Door = door, LastNear = Time.time };
                    if (_lastPartner == null && (Plugin.DoubleDoors == null || !Plugin.DoubleDoors.Value)) OpenPartnerToo(player, door);
                    // The other leaf is either the one found here, or the one the Open prefix already found and moved by the time Interact returned, which is where most pairs are walked open.
                    if (_lastPartner != null && !Opened.ContainsKey(_lastPartnerId)) Opened[_lastPartnerId] = new Tracked { Door = _lastPartner, LastNear = Time.time };
                    Tell("opened " + Utils.GetPrefabName(door.gameObject) + (_lastPartner != null),
                        "Doors open as you walk up opened " + Utils.GetPrefabName(door.gameObject) +
                        (_lastPartner != null ? " and the leaf beside it as one pair." : " on its own, with no second leaf found beside it."));
                }
                else
                {
                    // The game refused, most often because the leaf is still swinging, so it is tried again on the next scan.
                    Busy[id] = Time.time + ScanInterval;
                    Tell("stuck " + Utils.GetPrefabName(door.gameObject),
                        "Doors open as you walk up tried " + Utils.GetPrefabName(door.gameObject) + " but the game would not open it yet, most likely because it was still swinging, so it tries again in a moment.");
                }
            }
            // Doors not seen in this scan are forgotten, along with any hold on them.
            Drop.Clear();
            foreach (var id in LastState.Keys)
                if (!seen.Contains(id)) Drop.Add(id);
            foreach (var id in Drop) { LastState.Remove(id); Held.Remove(id); }
        }

        private static void ScanForClose(Player player, float range)
        {
            if (Opened.Count == 0) return;
            float hold = Mathf.Clamp(Plugin.AutoDoorCloseDelay?.Value ?? 3f, 1f, 30f);
            var players = Player.GetAllPlayers();
            Drop.Clear();
            foreach (var kv in Opened)
            {
                var door = kv.Value.Door;
                var nview = door == null ? null : NView(door);
                if (nview == null || nview.GetZDO().m_uid != kv.Key) { Drop.Add(kv.Key); continue; }
                if (nview.GetZDO().GetInt(ZDOVars.s_state) == 0) { if (!IsBusy(kv.Key)) Drop.Add(kv.Key); continue; }

                var center = Center(door);
                float keepRange = Mathf.Max(range, Width(door) + 0.5f);
                bool someone = false;
                foreach (var other in players)
                {
                    if (other == null) continue;
                    var delta = other.transform.position - center;
                    if (Mathf.Abs(delta.y + 1f) > 2.5f) continue;
                    delta.y = 0f;
                    if (delta.magnitude <= keepRange) { someone = true; break; }
                }
                if (someone)
                {
                    kv.Value.LastNear = Time.time;
                    continue;
                }
                if (Time.time - kv.Value.LastNear < hold) continue;
                if (IsBusy(kv.Key)) continue;
                // A door with a key, or one that cannot be closed, is left as it stands.
                if (door.m_keyItem != null || door.m_canNotBeClosed) { Drop.Add(kv.Key); continue; }
                if (door.m_checkGuardStone && !PrivateArea.CheckAccess(door.transform.position, 0f, false, false))
                { Drop.Add(kv.Key); continue; }

                if (door.Interact(player, false, false)) { MarkBusy(kv.Key); Drop.Add(kv.Key); }
            }
            foreach (var id in Drop) Opened.Remove(id);
        }

        internal static int SetDoors(Vector3 from, float radius, bool open, Func<Door, bool> allowed)
        {
            PruneBusy();
            Moved.Clear();
            Scratch.Clear();
            Scratch.AddRange(Doors);
            bool pair = Plugin.DoubleDoors is { Value: true };
            int swung = 0;
            foreach (var door in Scratch)
            {
                if (door == null) { Doors.Remove(door); continue; }
                var nview = NView(door);
                if (nview == null) continue;
                var point = Center(door);
                if (Mathf.Abs(point.y - 1f - from.y) > 3f) continue;
                if (Utils.DistanceXZ(point, from) > radius) continue;
                if (Swing(door, nview, from, open, allowed)) swung++;
                if (pair)
                {
                    var other = FindPartner(door);
                    var theirs = other == null ? null : NView(other);
                    if (theirs != null && Swing(other, theirs, from, open, allowed)) swung++;
                }
            }
            return swung;
        }

        private static bool Swing(Door door, ZNetView nview, Vector3 from, bool open, Func<Door, bool> allowed)
        {
            var id = nview.GetZDO().m_uid;
            if (Moved.Contains(id) || IsBusy(id)) return false;
            Moved.Add(id);
            if (door.m_keyItem != null || door.m_consumeKey || door.m_canNotBeClosed) return false;   // skipped rather than refused, so the count reflects what moved
            if ((nview.GetZDO().GetInt(ZDOVars.s_state) != 0) == open) return false;
            if (allowed != null && !allowed(door)) return false;
            if (open && PieceAccess.HandOnly(door)) return false;
            var towards = from - door.transform.position; towards.y = 0f;
            bool forward = Vector3.Dot(door.transform.forward, towards) < 0f;
            MarkBusy(id);
            Opened.Remove(id);
            Waiting.Remove(id);
            nview.InvokeRPC("UseDoor", forward);
            return true;
        }

        private static void OpenPartnerToo(Player player, Door door)
        {
            var other = FindPartner(door);
            var nview = other == null ? null : NView(other);
            if (nview == null) return;
            var id = nview.GetZDO().m_uid;
            if (nview.GetZDO().GetInt(ZDOVars.s_state) != 0 || IsBusy(id)) return;
            if (other.m_consumeKey) return;
            if (other.m_keyItem != null && !player.GetInventory().HaveItem(other.m_keyItem.m_itemData.m_shared.m_name)) return;
            if (other.m_checkGuardStone && !PrivateArea.CheckAccess(((Component)other).transform.position, 0f, false, false)) return;
            if (!PieceAccess.LocalMayUse(other)) return;
            if (PieceAccess.HandOnly(other)) return;
            MarkBusy(id);
            if (other.Interact(player, false, false)) { _lastPartner = other; _lastPartnerId = id; }
            else Busy[id] = Time.time + ScanInterval;
        }

        private static void Tell(string key, string text)
        {
            if (Told.Count >= MaxN || !Told.Add(key)) return;
            Plugin.Detail(text);
        }

        private static void FollowUp()
        {
            if (Waiting.Count == 0) return;
            Drop.Clear();
            foreach (var kv in Waiting)
            {
                var wait = kv.Value;
                if (Time.time < wait.At) continue;
                var nview = wait.Door == null ? null : NView(wait.Door);
                if (nview == null || nview.GetZDO().m_uid != kv.Key) { Drop.Add(kv.Key); continue; }
                if ((nview.GetZDO().GetInt(ZDOVars.s_state) == 0) != (wait.Was == 0)) { Drop.Add(kv.Key); continue; }   // it followed, or someone shut it while it waited
                --wait.Left;
                int tries = wait.Left;
                if (tries <= 0)
                {
                    Drop.Add(kv.Key);
                    if (!_toldStubborn) { _toldStubborn = true; Plugin.Log.LogInfo("Double doors: one leaf would not follow the other, so it was left as it stood."); }
                    continue;
                }
                wait.At = Time.time + NudgeDelay;
                MarkBusy(kv.Key);
                nview.InvokeRPC("UseDoor", wait.Forward);
            }
            foreach (var id in Drop) Waiting.Remove(id);
        }

        // The other leaf of a pair shares the prefab name, sits at the same height within reach of this door's width, faces the same or the opposite way within ten degrees, and stands beside it rather than in front or behind.
        private static Door FindPartner(Door door)
        {
            string name = Utils.GetPrefabName(door.gameObject);
            var point = door.transform.position;
            var facing = door.transform.forward; facing.y = 0f;
            if (facing.sqrMagnitude < 0.01f) return null;
            facing.Normalize();
            float tilt = Mathf.Cos(PairAngle * Mathf.Deg2Rad);
            float reach = Mathf.Min(Mathf.Max(Width(door), 0.5f) * 1.35f + 0.35f, PairDistance);
            Door found = null; float foundAway = float.MaxValue;
            string nearReason = null; float nearMetres = float.MaxValue;
            foreach (var other in Doors)
            {
                if (other == null || other == door) continue;
                if (NView(other) == null) continue;
                var delta = other.transform.position - point;
                float rise = delta.y; delta.y = 0f;
                float d = delta.magnitude;
                if (d > 5.5f || d < 0.2f) continue;
                if (Utils.GetPrefabName(other.gameObject) != name) continue;
                string why = null;
                var theirFacing = other.transform.forward; theirFacing.y = 0f;
                float cos = theirFacing.sqrMagnitude < 0.01f ? 0f : Vector3.Dot(facing, theirFacing.normalized);
                if (Mathf.Abs(rise) > 0.3f) why = "it sits " + rise.ToString("0.00") + " m higher or lower";
                else if (d > reach) why = "it is " + d.ToString("0.00") + " m away and the reach for this door is " + reach.ToString("0.00") + " m";
                else if (cos > -tilt && cos < tilt) why = "it faces " + (Mathf.Acos(Mathf.Clamp(Mathf.Abs(cos), 0f, 1f)) * Mathf.Rad2Deg).ToString("0") + " degrees off";
                else if (Mathf.Abs(Vector3.Dot(delta / d, facing)) > Mathf.Sin(PairAngle * Mathf.Deg2Rad) + 0.1f)
                    why = "it is set in front of or behind this one rather than beside it";
                if (why != null)
                {
                    if (d < nearMetres) { nearReason = why; nearMetres = d; }
                    continue;
                }
                // The nearest match is taken.
                if (d < foundAway) { found = other; foundAway = d; }
            }
            if (found == null && nearReason != null)
                Tell("nopair " + name, "Double doors: " + name + " has a matching door nearby that was not taken as its other leaf, because " + nearReason + ".");
            return found;
        }

        private const float DoorAssistWidthPad = 3f;   // a leaf can be walked up to from anywhere its footprint reaches, not from its hinge
        private const float FarDoor = DoorAssistFarReach;   // past the widest set open footprint, so nothing a door could be seen through is lost

        private static ZNetView NView(Door door)
        {
            var nview = door.GetComponent<ZNetView>();
            return nview == null || !nview.IsValid() ? null : nview;
        }

        // The centre of the shut door's footprint, so a leaf that has swung open is measured where it stood when closed.
        private static Vector3 Center(Door door)
        {
            if (TryBounds(door, out var box))
            {
                var point = box.center;
                point.y = door.transform.position.y + 1f;
                return point;
            }
            return door.transform.position + Vector3.up;
        }

        private static float Width(Door door)
        {
            return TryBounds(door, out var box) ? Mathf.Max(box.size.x, box.size.z) : 2f;
        }

        private static bool TryBounds(Door door, out Bounds bounds)
        {
            var nview = NView(door);
            bool closed = nview != null && nview.GetZDO().GetInt(ZDOVars.s_state) == 0;
            // A kept box is used while the door is open, or while a shut door has settled and not moved since it was measured.
            if (ClosedBounds.TryGetValue(door, out var kept))
            {
                var at = door.transform;
                if (!closed || (kept.Settled && at.position == kept.At && at.rotation == kept.Turn)) { bounds = kept.Box; return true; }
            }
            bounds = default;
            bool any = false;
            foreach (var collider in door.GetComponentsInChildren<Collider>())
            {
                if (collider == null || collider.isTrigger || !collider.enabled) continue;
                if (!any) { bounds = collider.bounds; any = true; }
                else bounds.Encapsulate(collider.bounds);
            }
            if (!any) return false;
            // A shut door's box is kept, and counts as settled once two readings in a row agree.
            if (closed)
            {
                if (ClosedBounds.Count > MaxNBounds) ClosedBounds.Clear();
                var moved = door.transform;
                var now = moved.position;
                var angle = moved.rotation;
                bool settled = ClosedBounds.TryGetValue(door, out var reading) && reading.Box == bounds && reading.At == now && reading.Turn == angle;
                ClosedBounds[door] = new ClosedBox { Box = bounds, At = now, Turn = angle, Settled = settled };
            }
            return true;
        }

        private static void MarkBusy(ZDOID id) => Busy[id] = Time.time + Cooldown;
        private static bool IsBusy(ZDOID id) => Busy.TryGetValue(id, out float until) && Time.time < until;
        private static void PruneBusy()
        {
            if (Busy.Count < MaxN) return;
            Drop.Clear();
            foreach (var kv in Busy) if (Time.time >= kv.Value) Drop.Add(kv.Key);
            foreach (var id in Drop) Busy.Remove(id);
        }

        private const int MaxN = 64;
        private const int MaxNBounds = 512;
        private const float DoorAssistFarReach = 16f;
    }
}
