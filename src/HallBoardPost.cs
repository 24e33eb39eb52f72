using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // The Hall's board: a piece that holds the plan of work for the people under it.
    // The player edits the plan; the workers report what they have done and what
    // they still need back to it.
    //
    // The plan rides on the board as one string (ZDO "MP_HallJobs") - one store,
    // not several keys to keep in step.
    internal sealed class HallBoardPost : MonoBehaviour, Hoverable, Interactable
    {
        private ZNetView _nview;
        private Piece _piece;
        private HallPlan _plan = new HallPlan();
        /// <summary>
        /// Compared by reference and content with the stored string so the plan is only unpacked
        /// again when the stored text changed.
        /// </summary>
        private string _packed;                       // the string _plan was built from
        private float _areaRadius = 20f;
        private float _areaUntil;
        private Vector3 _areaAt;
        private WorkMarker _marker;
        private float _flushAt;

        internal bool Standing => this != null && _nview != null && _nview.IsValid();
        internal ZNetView View => _nview;
        /// <summary>
        /// 0 means no creator; callers treat that as open to anyone.
        /// </summary>
        internal long Creator => _piece != null ? _piece.GetCreator() : 0L;

        // Reporting runs through a short queue - one claim of the board for everything
        // the people under it have done since the last, not one per item
        private readonly Dictionary<int, string> _pendingNeeds = new Dictionary<int, string>();
        /// <summary>
        /// Done counts per job id are summed; needs keep only the latest text per job.
        /// </summary>
        private readonly Dictionary<int, int> _pendingDone = new Dictionary<int, int>();

        // The Work Areas marker this board sits in, or null
        internal WorkMarker Marker
        {
            get
            {
                // Area refreshes the marker when its two-second window has run out or the marker
                // has fallen.
                Area(out _, out _);
                return _marker;
            }
        }

        internal HallPlan Plan
        {
            get
            {
                // A board not standing keeps serving the last plan it read.
                if (!Standing)
                    return _plan;
                string data = _nview.GetZDO().GetString("MP_HallJobs");
                if (!string.Equals(data, _packed, StringComparison.Ordinal))
                {
                    _packed = data;
                    _plan = HallBoard.Unpack(data);
                }
                return _plan;
            }
        }

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _piece = GetComponent<Piece>();
            HallBoard.All.Add(this);
        }

        private void OnDestroy() => HallBoard.All.Remove(this);

        // Nothing to watch but the clock while reports queue up
        private void Update()
        {
            // An empty queue never flushes, however late the clock is.
            if ((_pendingNeeds.Count > 0 || _pendingDone.Count > 0) && Time.time >= _flushAt)
                Flush();
        }

        // The area this board's people work in - recomputed only so often, since it is
        // asked for at every seat and walk a work pass makes
        internal void Area(out Vector3 at, out float radius)
        {
            // A fallen marker forces a recompute at once rather than waiting out the two seconds.
            if (Time.time >= _areaUntil || (_marker != null && !_marker.Standing))
            {
                _areaUntil = Time.time + 2f;
                _marker = null;
                _areaAt = transform.position;
                _areaRadius = Plan.Radius;

                if (WorkAreas.On)
                {
                    float smallest = float.MaxValue;
                    foreach (WorkMarker marker in WorkAreas.All)
                    {
                        if (marker == null || !marker.Standing)
                            continue;
                        AreaInfo info = marker.Info;
                        // The board must stand inside the marker's radius; among those, the
                        // smallest marker wins, and one of equal radius does not replace an
                        // earlier pick.
                        if (Utils.DistanceXZ(marker.transform.position, transform.position) > info.Radius || info.Radius >= smallest)
                            continue;
                        smallest = info.Radius;
                        _marker = marker;
                    }
                    if (_marker != null)
                    {
                        _areaAt = _marker.transform.position;
                        _areaRadius = _marker.Info.Radius;
                    }
                }
            }

            at = _areaAt;
            radius = _areaRadius;
        }

        // The board has just been changed, so the next look at its area is true
        internal void ForgetArea() => _areaUntil = 0f;

        internal bool MayEdit(Player player)
        {
            if (player == null || !Standing)
                return false;
            long owner = Creator;
            // A board with no creator can be edited by anyone.
            return owner == 0 || owner == player.GetPlayerID() || AdminPanel.LocalAdmin();
        }

        // Editing is its own window, so the board hears a whole plan back from it
        internal void Save(HallPlan plan)
        {
            if (!Standing || plan == null)
                return;
            // Ownership is claimed first so this client's write to the ZDO is the one that stands.
            _nview.ClaimOwnership();
            string packed = HallBoard.Pack(plan);
            _nview.GetZDO().Set("MP_HallJobs", packed);
            // Clearing the cache makes the next Plan read reparse the new text.
            _packed = null;
            _areaUntil = 0f;                          // the radius may have changed
        }

        // What one of the people under this board has reported, back up to it.
        // Reports are queued and written together a moment later.
        internal void Report(int jobId, int done, string need)
        {
            // Ids of 0 or below are not real jobs.
            if (!Standing || jobId <= 0)
                return;

            if (done > 0)
            {
                _pendingDone.TryGetValue(jobId, out int had);
                _pendingDone[jobId] = had + done;
                // The plan read until the flush counts it too, so the next errand planned for a counted job sees it.
                HallJob counted = Plan.Find(jobId);
                if (counted != null)
                    counted.Done += done;
                // _flushAt only moves earlier here, so a stream of done reports still flushes
                // within a second of the first; it starts at 0, so the first report flushes at
                // once.
                _flushAt = Mathf.Min(_flushAt, Time.time + 1f);
            }

            if (need != null)
            {
                HallJob found = Plan.Find(jobId);
                string so_far = found != null ? found.Need : "";
                // A need equal to what is queued or already on the job is not queued again.
                if ((_pendingNeeds.TryGetValue(jobId, out string pending) ? pending : so_far) != need)
                {
                    _pendingNeeds[jobId] = need;
                    // A need report only sets a time if none is pending, so it never delays done
                    // reports already waiting.
                    if (_flushAt < Time.time)
                        _flushAt = Time.time + 2f;
                }
            }
        }

        private void Flush()
        {
            // Set before anything else so at most one flush runs every three seconds, even if this
            // one writes nothing.
            _flushAt = Time.time + 3f;
            if (!Standing)
            {
                _pendingNeeds.Clear();
                _pendingDone.Clear();
                return;
            }

            // Read fresh from the ZDO, not the cached plan, so edits written by others since are
            // kept.
            HallPlan plan = HallBoard.Unpack(_nview.GetZDO().GetString("MP_HallJobs"));
            bool changed = false;
            foreach (KeyValuePair<int, int> add in _pendingDone)
            {
                HallJob job = plan.Find(add.Key);
                // Jobs removed from the plan since the report lose their counts.
                if (job == null || add.Value <= 0)
                    continue;
                job.Done += add.Value;
                changed = true;
            }
            foreach (KeyValuePair<int, string> set in _pendingNeeds)
            {
                HallJob job = plan.Find(set.Key);
                // Compared after cleaning, so a need that only differs in what Clean strips causes
                // no write.
                string need = HallBoard.Clean(set.Value);
                if (job == null || job.Need == need)
                    continue;
                job.Need = need;
                changed = true;
            }
            _pendingDone.Clear();
            _pendingNeeds.Clear();
            if (!changed)
                return;
            // Only written when something changed, to avoid needless ownership grabs.
            if (!_nview.IsOwner())
                _nview.ClaimOwnership();
            _nview.GetZDO().Set("MP_HallJobs", HallBoard.Pack(plan));
            _packed = null;
        }

        // ---- Hoverable ------------------------------------------------------

        public string GetHoverName() => Loc.T("hall_piece_name");

        public string GetHoverText()
        {
            if (!Standing)
                return "";
            StringBuilder text = new StringBuilder(Loc.T("hall_piece_name"));
            if (!HallBoard.On)
            {
                text.Append('\n').Append(Loc.T("hall_off"));
                return text.ToString();
            }

            HallPlan plan = Plan;
            int open = 0;
            string first = null;
            foreach (HallJob job in plan.Jobs)
            {
                // Only enabled, unfinished jobs that still name a need count as open; the first
                // such job is shown.
                if (!job.On || job.Finished || job.Need.Length == 0)
                    continue;
                open++;
                if (first == null)
                    first = HallBoard.KindName(job.Kind) + ": " + HallBoard.NeedText(job.Need);
            }

            Area(out _, out float radius);
            // Area is called first so _marker is current for the hover line.
            text.Append('\n').Append(_marker != null
                ? Loc.T("hall_hover_marker", _marker.Info.Title, Mathf.RoundToInt(radius))
                : Loc.T("hall_hover_around", Mathf.RoundToInt(radius)));
            text.Append('\n').Append(Loc.T("hall_hover_jobs", plan.Jobs.Count));
            if (first != null)
                text.Append("\n<color=orange>").Append(first).Append("</color>");
            Bryti bryti = Bryti.At(this);
            if (bryti != null)
                text.Append('\n').Append(Loc.T("hall_hover_bryti", bryti.Name));

            Player player = Player.m_localPlayer;
            // Falls back to a plain key label when localisation is not yet loaded.
            string key = Localization.instance != null
                ? Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] ")
                : "[E] ";
            text.Append('\n').Append(key).Append(Loc.T(MayEdit(player) ? "hall_hover_open" : "hall_hover_read"));
            return text.ToString();
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only a tap by the local player counts; holding the key does nothing.
            if (hold || !(user is Player player) || player != Player.m_localPlayer || !Standing)
                return false;
            if (!HallBoard.On)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("hall_off"));
                return true;
            }
            AdminPanel.OpenHall(this);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        public float GetHoverOffset() => 0f;
    }

    // ---- hosting ------------------------------------------------------------
    //
    // Two things only the local player's game looks after: the open Hall window,
    // and the map pins of boards with open work.
    [HarmonyPatch]
    internal static class HallBoardPatches
    {
        private static bool _failed;
        private static float _nextPins;
        private static readonly Dictionary<ZDOID, Minimap.PinData> Pins = new Dictionary<ZDOID, Minimap.PinData>();
        private static readonly Dictionary<ZDOID, string> PinText = new Dictionary<ZDOID, string>();

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "Update")]
        private static void Watch(Player __instance)
        {
            // Patched on every Player, so other players' updates are ignored.
            if (__instance != Player.m_localPlayer)
                return;
            try
            {
                AdminPanel.HallTick();
                if (Time.time >= _nextPins)
                {
                    // Pins are reviewed every three seconds, not every frame.
                    _nextPins = Time.time + 3f;
                    UpdatePins(__instance);
                }
            }
            catch (Exception ex)
            {
                // Any exception closes the Hall window each time, but is logged only once per
                // session.
                if (!_failed)
                {
                    _failed = true;
                    Plugin.Log.LogError("The Hall Board window or its map pins tripped up and closed. The game carries on, and this is only logged once. " + ex);
                }
                AdminPanel.CloseHall();
            }
        }

        // A pin on every board of yours that has open work - and none at all while the
        // Hall is switched off, so a board you have finished with goes quiet by itself
        private static void UpdatePins(Player player)
        {
            Minimap map = Minimap.instance;
            if (map == null)
                return;
            long who = player.GetPlayerID();
            HashSet<ZDOID> seen = new HashSet<ZDOID>();

            foreach (HallBoardPost board in HallBoard.All)
            {
                if (board == null || !board.Standing)
                    continue;
                ZDOID uid = board.View.GetZDO().m_uid;
                seen.Add(uid);

                string line = null;
                // Boards made by someone else, or with the Hall off, give no line, so their pins
                // are removed below.
                if (HallBoard.On && board.Creator == who)
                {
                    foreach (HallJob job in board.Plan.Jobs)
                    {
                        if (!job.On || job.Finished || job.Need.Length == 0)
                            continue;
                        line = Loc.T("hall_pin", HallBoard.KindName(job.Kind), HallBoard.NeedText(job.Need));
                        break;
                    }
                }

                Pins.TryGetValue(uid, out Minimap.PinData pin);
                if (line == null)
                {
                    if (pin != null)
                        map.RemovePin(pin);
                    Pins.Remove(uid);
                    PinText.Remove(uid);
                }
                else if (pin == null || !PinText.TryGetValue(uid, out string had) || had != line)
                {
                    if (pin != null)
                        map.RemovePin(pin);
                    Pins[uid] = map.AddPin(board.transform.position, Minimap.PinType.Icon3, line, false, false, 0L);
                    PinText[uid] = line;
                }
            }

            DropGonePins(map, seen);
            // With the Hall off, every pin goes, including those of boards not loaded now.
            if (!HallBoard.On && Pins.Count > 0)
            {
                foreach (Minimap.PinData pin in Pins.Values)
                {
                    if (pin != null)
                        map.RemovePin(pin);
                }
                Pins.Clear();
                PinText.Clear();
            }
        }

        private static void DropGonePins(Minimap map, HashSet<ZDOID> seen)
        {
            if (Pins.Count == 0)
                return;
            List<ZDOID> gone = null;
            foreach (KeyValuePair<ZDOID, Minimap.PinData> pin in Pins)
            {
                // A board not loaded nearby keeps its pin while its ZDO still exists; only pins of
                // boards gone from the world are dropped.
                if (seen.Contains(pin.Key) || (ZDOMan.instance != null && ZDOMan.instance.GetZDO(pin.Key) != null))
                    continue;
                (gone ?? (gone = new List<ZDOID>())).Add(pin.Key);
            }
            if (gone == null)
                return;
            foreach (ZDOID uid in gone)
            {
                if (Pins.TryGetValue(uid, out Minimap.PinData pin) && pin != null)
                    map.RemovePin(pin);
                Pins.Remove(uid);
                PinText.Remove(uid);
            }
        }

        // A Hall fire that cannot be switched off by hand is relit when a player uses
        // it, and no longer counts as put out by the Hall.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.Interact))]
        private static void RelightOnUse(Fireplace __instance, bool hold)
        {
            // Fires a player can turn off are left to the game's own handling.
            if (hold || __instance == null || __instance.m_canTurnOff || !HallLights.Ours(__instance))
                return;
            ZNetView nview = __instance.GetComponent<ZNetView>();
            // A state of 1 counts as lit, and a missing state reads as 1, so only fires the Hall
            // put out are relit.
            if (nview == null || !nview.IsValid() || nview.GetZDO().GetInt(ZDOVars.s_state, 1) == 1)
                return;
            nview.ClaimOwnership();
            nview.GetZDO().Set(ZDOVars.s_state, 1);
            // Clearing the flag keeps the Hall from treating this fire as one it put out.
            nview.GetZDO().Set("MP_HallOut", false);
        }
    }
}
