/*
 * Lets a player bind a following companion to a placed work piece and then runs that job on every
 * patrol tick. The binding is stored on the companion's ZDO as a kind and a spot, so Read can
 * recover it on any peer. TryBindOrRelease turns a press on a piece into a bind, a cook mode
 * change or a release, and HoverLines previews that same choice. Work sets PantryOwner and calls
 * WorkFor, which refreshes the anchor, runs upkeep for the job kind, acts on or abandons the
 * current step and asks the chooser for the next one, while Steer moves the body to match. Log
 * tallies, the current need and the chest helpers feed the hover text and the Household board.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Static, so every field below is shared by all companions and all pieces on this peer.
    /// </summary>
    internal static class CompanionJobs
    {
        /// <summary>
        /// ZDO int holding the bound JobKind. Read accepts only 1 to 5, and anything else,
        /// including the default 0, reads as no job.
        /// </summary>
        internal const string JobKey = "MP_Job";
        /// <summary>
        /// ZDO vector holding the bound spot, which is the piece position from SpotOf. Read treats
        /// a zero vector as unbound even when a valid kind is stored.
        /// </summary>
        internal const string AtKey = "MP_JobAt";
        /// <summary>
        /// One newline-separated string whose lines have the form day|key|count|item. Flush appends
        /// to it and keeps at most LogLines lines, and LogText reads it back.
        /// </summary>
        internal const string LogKey = "MP_JobLog";
        /// <summary>
        /// Holds the latest need as key|item. SaveNeed writes it, but only when the value changed.
        /// </summary>
        internal const string NeedKey = "MP_JobNeed";
        /// <summary>
        /// Cook order mode. ModeOf and NextMode clamp the stored int into ModeKitchen..ModeOrder,
        /// so a stray value cannot escape the three modes.
        /// </summary>
        internal const string ModeKey = "MP_JobMode";
        /// <summary>
        /// NextMode cycles these values in the order 0, 1, 2 and then back to 0.
        /// </summary>
        internal const int ModeKitchen = 0;
        internal const int ModeOnly = 1;
        internal const int ModeOrder = 2;

        internal const string BindRpc = "MP_CompanionJob";

        /// <summary>
        /// Prefab names of the two cloned pieces made by Register; GardenSign and HouseholdBoard
        /// components are attached to them.
        /// </summary>
        internal const string SignPrefab = "MP_GardenSign";
        internal const string BoardPrefab = "MP_HouseholdBoard";
        /// <summary>
        /// The vanilla prefab that both pieces are cloned from; its Sign component is removed
        /// afterwards.
        /// </summary>
        private const string BaseSign = "sign";

        /// <summary>
        /// Tends counts a companion whose bound spot lies within this radius; the compare uses
        /// squared lengths, so 8 m becomes 64.
        /// </summary>
        internal const float KitchenRadius = 8f;
        /// <summary>
        /// FollowingYou only picks a follower strictly nearer than this. ChestRange also falls back
        /// to it when its config entry is missing.
        /// </summary>
        internal const float BindReach = 20f;
        /// <summary>
        /// Tolerance for "the same spot". A piece matches a stored spot only when its position lies
        /// within 0.3 m of it, and SamePlace and NextMode use the same threshold.
        /// </summary>
        internal const float AnchorSnap = 0.3f;
        /// <summary>
        /// The overlap sphere only gathers candidate colliders. The AnchorSnap test on the piece
        /// position decides the match, so this radius can be wider than 0.3 m.
        /// </summary>
        private const float AnchorSearch = 3f;
        /// <summary>
        /// Flush drops the oldest lines once the log holds more than this many.
        /// </summary>
        private const int LogLines = 6;

        /// <summary>
        /// Pieces that PieceManager accepted, kept so that ApplyPieces can toggle them.
        /// </summary>
        private static readonly List<Piece> JobPieces = new List<Piece>();
        /// <summary>
        /// Zero means the mask has not been built yet.
        /// </summary>
        private static int _pieceMask;
        /// <summary>
        /// Shared overlap buffer for FindAnchor. Overlap may swap in a larger array, which is why
        /// the field is not readonly.
        /// </summary>
        private static Collider[] Hits = new Collider[256];

        // Who owns the companion working at the moment. Work sets it around the tick.
        internal static long PantryOwner;
        /// <summary>
        /// Cache for PantryChests. The list object itself is reused, cleared and refilled on each
        /// refresh.
        /// </summary>
        private static readonly List<Container> OwnerChests = new List<Container>();
        private static float _ownerChestsUntil;
        private static Vector3 _ownerChestsAt;
        /// <summary>
        /// Starts at -1, so the owner check fails on first use.
        /// </summary>
        private static long _ownerChestsFor = -1L;

        /// <summary>
        /// Both config entries must exist and be true; a missing entry counts as off.
        /// </summary>
        internal static bool On => Plugin.CompanionJobs != null && Plugin.CompanionJobs.Value &&
                                   Plugin.CompanionsEnabled != null && Plugin.CompanionsEnabled.Value;
        internal static int PieceMask
        {
            get
            {
                // The mask is computed on the first read and cached from then on.
                if (_pieceMask == 0) _pieceMask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "Default_small", "static_solid");
                return _pieceMask;
            }
        }
        /// <summary>
        /// Falls back to BindReach when the config entry is missing.
        /// </summary>
        internal static float ChestRange => Plugin.ChestSearchRange == null ? BindReach : Plugin.ChestSearchRange.Value;

        /// <summary>
        /// Builds both job pieces and the patrol torch, then sets their enabled flags. Any
        /// exception is logged as a warning, and the rest of this class keeps working without the
        /// pieces.
        /// </summary>
        internal static void Register()
        {
            try
            {
                RegisterPiece(SignPrefab, "jobs_sign_name", "jobs_sign_desc", PieceCategories.Misc, 1f, 4, false);
                RegisterPiece(BoardPrefab, "jobs_board_name", "jobs_board_desc", PieceCategories.Furniture, 1.5f, 8, true);
                CompanionPatrol.Register();
                // Runs after the pieces are added, so each one starts with the enabled flag that
                // matches the current config.
                ApplyPieces();
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("Could not make the Garden sign and the Household board, so companion jobs have no garden anchor or board. " + ex.Message);
            }
        }

        /// <summary>
        /// Clones the vanilla sign, gives it a scale and either a GardenSign or a HouseholdBoard,
        /// and registers it on the hammer table next to the workbench, where it costs `wood` Wood
        /// that is returned on removal. For example, the board is 1.5 times larger than the sign
        /// and costs 8 Wood.
        /// </summary>
        private static void RegisterPiece(string name, string title, string description, string category,
            float scale, int wood, bool isBoard)
        {
            // The base prefab is checked first, so a missing prefab only logs a warning and skips
            // this piece.
            if (PrefabManager.Instance.GetPrefab(BaseSign) == null)
            {
                Plugin.Log.LogWarning("Could not find '" + BaseSign + "', so the " + Loc.En(title) + " will be unavailable.");
                return;
            }
            GameObject clone = PrefabManager.Instance.CreateClonedPrefab(name, BaseSign);
            if (clone == null || clone.GetComponent<Piece>() == null)
            {
                Plugin.Log.LogWarning("Could not clone '" + BaseSign + "', so the " + Loc.En(title) + " will be unavailable.");
                return;
            }
            Sign sign = clone.GetComponent<Sign>();
            // The clone keeps the sign's model and loses its Sign component, so only the component
            // added below remains as the piece's behaviour.
            if (sign != null) Object.DestroyImmediate(sign);
            // Approximately leaves the garden sign's scale of 1 untouched.
            if (!Mathf.Approximately(scale, 1f)) clone.transform.localScale = Vector3.one * scale;
            if (isBoard) clone.AddComponent<HouseholdBoard>();
            else clone.AddComponent<GardenSign>();

            CustomPiece piece = new CustomPiece(clone, false, new PieceConfig
            {
                Name = Loc.Token(title),
                Description = Loc.Token(description),
                PieceTable = PieceTables.Hammer,
                Category = category,
                CraftingStation = CraftingStations.Workbench,
                Requirements = new[] { new RequirementConfig { Item = "Wood", Amount = wood, Recover = true } }
            });
            // Only a piece that was accepted and that resolved a Piece is tracked for enabling.
            if (PieceManager.Instance.AddPiece(piece) && piece.Piece != null)
            {
                JobPieces.Add(piece.Piece);
                Plugin.Log.LogInfo("Registered the " + Loc.En(title) + ".");
            }
        }

        /// <summary>
        /// Copies On into m_enabled on every registered job piece. The torch follows
        /// CompanionPatrol.On instead.
        /// </summary>
        internal static void ApplyPieces()
        {
            bool on = On;
            foreach (Piece piece in JobPieces)
            {
                if (piece != null) piece.m_enabled = on;
            }
            if (CompanionPatrol.TorchPiece != null) CompanionPatrol.TorchPiece.m_enabled = CompanionPatrol.On;
        }

        // Someone to tend the kitchen right now, a cook or, where allowed, an alchemist.
        internal static bool CookTends(Vector3 pos)
        {
            // The alchemist is only checked when its job kind is turned on.
            return Tends(JobKind.Cook, pos) || (KindOn(JobKind.Alchemist) && Tends(JobKind.Alchemist, pos));
        }

        /// <summary>
        /// Returns the bound kind and sets `at` to the bound spot. For example, kind 3 with spot
        /// (10,0,5) returns (JobKind)3. Kind 3 with a zero spot returns None with `at` still zero,
        /// and kind 7 returns None without reading the spot.
        /// </summary>
        internal static JobKind Read(ZDO zdo, out Vector3 at)
        {
            at = Vector3.zero;
            if (zdo == null) return JobKind.None;
            int kind = zdo.GetInt(JobKey, 0);
            if (kind < 1 || kind > 5) return JobKind.None;
            at = zdo.GetVec3(AtKey, Vector3.zero);
            return at == Vector3.zero ? JobKind.None : (JobKind)kind;
        }

        /// <summary>
        /// Picks the job that a looked-at object offers, searching parents in a fixed order: garden
        /// sign, torch, cart, cooking station, fermenter, cauldron, brewery. The first component
        /// found decides the result, so the order sets which kind wins on a piece that carries
        /// several of them.
        /// </summary>
        internal static JobKind KindOf(GameObject go, out Component anchor)
        {
            anchor = null;
            if (go == null) return JobKind.None;
            GardenSign sign = go.GetComponentInParent<GardenSign>();
            if (sign != null)
            {
                anchor = sign;
                return JobKind.Gardener;
            }
            GuardWaypoint torch = go.GetComponentInParent<GuardWaypoint>();
            if (torch != null)
            {
                anchor = torch;
                return JobKind.Guard;
            }
            Vagon vagon = go.GetComponentInParent<Vagon>();
            if (vagon != null)
            {
                // With the carter job off, a cart returns None here instead of falling through to
                // the later checks.
                if (!KindOn(JobKind.Carter)) return JobKind.None;
                anchor = vagon;
                return JobKind.Carter;
            }
            CookingStation hearth = go.GetComponentInParent<CookingStation>();
            if (hearth != null)
            {
                anchor = hearth;
                return JobKind.Cook;
            }
            Fermenter mead = go.GetComponentInParent<Fermenter>();
            if (mead != null)
            {
                anchor = mead;
                // A fermenter belongs to the alchemist when that job is on, and to the cook
                // otherwise.
                return KindOn(JobKind.Alchemist) ? JobKind.Alchemist : JobKind.Cook;
            }
            CraftingStation station = go.GetComponentInParent<CraftingStation>();
            if (IsCauldron(station))
            {
                anchor = station;
                return JobKind.Cook;
            }
            // With the alchemist job off, a brewery offers no job at all.
            if (IsBrewery(station) && KindOn(JobKind.Alchemist))
            {
                anchor = station;
                return JobKind.Alchemist;
            }
            return JobKind.None;
        }

        // Does this work suit this kind of companion, and which one?
        internal static Component Fits(JobKind kind, GameObject go)
        {
            if (go == null) return null;
            switch (kind)
            {
                case JobKind.Gardener:
                    return go.GetComponentInParent<GardenSign>();
                case JobKind.Guard:
                    return go.GetComponentInParent<GuardWaypoint>();
                case JobKind.Carter:
                    return go.GetComponentInParent<Vagon>();
                case JobKind.Cook:
                {
                    CookingStation hearth = go.GetComponentInParent<CookingStation>();
                    if (hearth != null) return hearth;
                    Fermenter mead = go.GetComponentInParent<Fermenter>();
                    if (mead != null) return mead;
                    CraftingStation station = go.GetComponentInParent<CraftingStation>();
                    return IsCauldron(station) ? station : null;
                }
                case JobKind.Alchemist:
                {
                    Fermenter mead = go.GetComponentInParent<Fermenter>();
                    if (mead != null) return mead;
                    CraftingStation station = go.GetComponentInParent<CraftingStation>();
                    return IsBrewery(station) ? station : null;
                }
                default:
                    return null;
            }
        }

        internal static bool IsCauldron(CraftingStation station)
        {
            // Matched by the localisation token, so any station named $piece_cauldron counts as a
            // cauldron.
            return station != null && station.m_name == "$piece_cauldron";
        }

        // Vanilla MeadCauldron and our own herb table.
        internal static bool IsBrewery(CraftingStation station)
        {
            if (station == null) return false;
            // GetPrefabName gives the prefab name of the placed instance, so every placed copy
            // matches these names.
            string name = Utils.GetPrefabName(station.gameObject);
            return name == "piece_MeadCauldron" || name == "MP_HerbTable";
        }

        /// <summary>
        /// True when any living companion bound as this kind has its spot within KitchenRadius of
        /// pos.
        /// </summary>
        internal static bool Tends(JobKind kind, Vector3 pos)
        {
            foreach (CompanionBehaviour other in CompanionBehaviour.All)
            {
                if (other == null || other.Body == null || other.Body.IsDead()) continue;
                Vector3 at;
                if (Read(other.Zdo, out at) != kind) continue;
                if ((at - pos).sqrMagnitude <= KitchenRadius * KitchenRadius) return true;
            }
            return false;
        }

        /// <summary>
        /// Uses the Piece root position, so a hit on any child collider yields the same spot. A
        /// zero result for a null anchor matches the value that Read treats as unbound.
        /// </summary>
        internal static Vector3 SpotOf(Component anchor)
        {
            if (anchor == null) return Vector3.zero;
            Piece piece = anchor.GetComponentInParent<Piece>();
            return piece != null ? piece.transform.position : anchor.transform.position;
        }

        /// <summary>
        /// A job anchor must be a piece that a player placed, that Plans.IsPlan does not report,
        /// and that has a valid network view.
        /// </summary>
        internal static bool Placed(Component anchor)
        {
            if (anchor == null) return false;
            Piece piece = anchor.GetComponentInParent<Piece>();
            if (piece == null || !piece.IsPlacedByPlayer() || Plans.IsPlan(piece)) return false;
            ZNetView view = piece.GetComponent<ZNetView>();
            return view != null && view.IsValid();
        }

        /// <summary>
        /// Returns the hit count and grows the buffer as needed. OverlapSphereNonAlloc fills at
        /// most buffer.Length slots, so a full buffer may have missed hits. For example, 256 hits
        /// doubles the buffer to 512 and casts again. Growth stops at 65536, where the count can
        /// equal the buffer length.
        /// </summary>
        internal static int Overlap(Vector3 at, float radius, ref Collider[] buffer)
        {
            int count = Physics.OverlapSphereNonAlloc(at, radius, buffer, PieceMask, QueryTriggerInteraction.Collide);
            while (count >= buffer.Length && buffer.Length < 65536)
            {
                buffer = new Collider[buffer.Length * 2];
                count = Physics.OverlapSphereNonAlloc(at, radius, buffer, PieceMask, QueryTriggerInteraction.Collide);
            }
            return count;
        }

        /// <summary>
        /// Returns the first placed piece fitting `kind` whose position lies within AnchorSnap of
        /// `at`, or null. This is how a stored spot is turned back into a live component.
        /// </summary>
        internal static Component FindAnchor(JobKind kind, Vector3 at)
        {
            int count = Overlap(at, AnchorSearch, ref Hits);
            for (int i = 0; i < count; i++)
            {
                Collider hit = Hits[i];
                if (hit == null) continue;
                Component anchor = Fits(kind, hit.gameObject);
                if (anchor == null) continue;
                if (Vector3.Distance(SpotOf(anchor), at) >= AnchorSnap) continue;
                if (Placed(anchor)) return anchor;
            }
            return null;
        }

        /// <summary>
        /// Localises the piece's m_name when the component has a Piece, and uses the GameObject
        /// name otherwise. A null anchor gives the generic compb_something text.
        /// </summary>
        internal static string AnchorName(Component anchor)
        {
            if (anchor == null) return Loc.T("compb_something");
            Piece piece = anchor.GetComponentInParent<Piece>();
            string name = piece != null ? piece.m_name : anchor.gameObject.name;
            return Localization.instance != null ? Localization.instance.Localize(name) : name;
        }

        // The piece is found again every few seconds, so pulling one down or starting
        // a new one beside it does not lose the job.
        internal static bool RefreshAnchor(JobState job)
        {
            // Between looks the cached anchor stands, and the result reports whether there is one.
            if (Time.time < job.NextAnchorLook) return job.Anchor != null;
            // At most one scan every five seconds per job.
            job.NextAnchorLook = Time.time + 5f;
            // The cart moves, so go by its ZDO id rather than by a spot.
            Component found = job.Kind == JobKind.Carter ? CompanionCart.Instance(job.Cart) : FindAnchor(job.Kind, job.At);
            if (found != null)
            {
                job.Anchor = found;
                job.AnchorMisses = 0;
                return true;
            }
            job.Anchor = null;
            // Misses only count while the zone around the spot is loaded, so leaving the area does
            // not make a job look abandoned.
            if (ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(job.At)) job.AnchorMisses++;
            return false;
        }

        /// <summary>
        /// Three counted misses in a row, taken on looks at least five seconds apart, mark the
        /// anchor as gone. Any successful look resets the count.
        /// </summary>
        internal static bool AnchorGone(JobState job)
        {
            return job.Anchor == null && job.AnchorMisses >= 3;
        }

        internal static bool Owns(CompanionBehaviour companion, Player player)
        {
            ZDO zdo = companion == null ? null : companion.Zdo;
            // Either side null means not owned.
            return zdo != null && player != null && CompanionDismiss.BelongsTo(zdo, player);
        }

        /// <summary>
        /// Returns the nearest living companion that the player owns, whose follow target equals
        /// the player's name and that stands strictly within 20 m. With equal distances, the first
        /// one in CompanionBehaviour.All wins, because the compare is strict.
        /// </summary>
        internal static CompanionBehaviour FollowingYou(Player player)
        {
            if (player == null) return null;
            CompanionBehaviour best = null;
            float bestDistance = BindReach;
            string name = player.GetPlayerName();
            foreach (CompanionBehaviour other in CompanionBehaviour.All)
            {
                if (other == null || other.Body == null || other.Body.IsDead()) continue;
                if (!Owns(other, player)) continue;
                ZDO zdo = other.Zdo;
                if (zdo == null || zdo.GetString(ZDOVars.s_follow, string.Empty) != name) continue;
                float distance = Vector3.Distance(other.transform.position, player.transform.position);
                if (distance < bestDistance)
                {
                    best = other;
                    bestDistance = distance;
                }
            }
            return best;
        }

        /// <summary>
        /// Passing a null anchor means no carter can match, since SamePlace needs the cart to
        /// compare.
        /// </summary>
        internal static List<CompanionBehaviour> WorkingAt(JobKind kind, Vector3 at)
        {
            return WorkingAt(kind, at, null);
        }

        /// <summary>
        /// Collects every companion with a body whose stored kind equals `kind` and whose binding
        /// matches this place, as SamePlace defines it.
        /// </summary>
        internal static List<CompanionBehaviour> WorkingAt(JobKind kind, Vector3 at, Component anchor)
        {
            List<CompanionBehaviour> found = new List<CompanionBehaviour>();
            foreach (CompanionBehaviour other in CompanionBehaviour.All)
            {
                // The body check keeps a recalled companion out, the job behind it
                // would still be answering here.
                if (other == null || other.Body == null) continue;
                Vector3 bound;
                if (Read(other.Zdo, out bound) != kind) continue;
                if (!SamePlace(kind, other.Zdo, bound, at, anchor)) continue;
                found.Add(other);
            }
            return found;
        }

        // A cart owns a stretch of road, not a spot, so match it by which one.
        internal static bool SamePlace(JobKind kind, ZDO zdo, Vector3 spot, Vector3 at, Component anchor)
        {
            if (kind == JobKind.Carter)
            {
                ZDO cart = anchor != null ? ZdoOf(anchor) : null;
                return cart != null && zdo != null && zdo.GetZDOID("MP_JobCart") == cart.m_uid;
            }
            return Vector3.Distance(spot, at) < AnchorSnap;
        }

        /// <summary>
        /// Horizontal distance only, so a sign on a terrace above or below still counts within 18
        /// m. The Placed check runs last, after the cheap distance test.
        /// </summary>
        internal static bool InGarden(Vector3 pos)
        {
            const float GardenRadius = 18f;
            foreach (GardenSign sign in GardenSign.All)
            {
                if (sign != null && Utils.DistanceXZ(sign.transform.position, pos) <= GardenRadius && Placed(sign)) return true;
            }
            return false;
        }

        /// <summary>
        /// Kinds that are bound to a fixed spot; the guard and the carter are not among them.
        /// </summary>
        internal static bool PlaceJob(JobKind kind)
        {
            return kind == JobKind.Gardener || kind == JobKind.Cook || kind == JobKind.Alchemist;
        }

        /// <summary>
        /// Key suffix for the bind, took and hover texts; None gives an empty string.
        /// </summary>
        internal static string Word(JobKind kind)
        {
            switch (kind)
            {
                case JobKind.Gardener: return "garden";
                case JobKind.Cook: return "cook";
                case JobKind.Alchemist: return "alchemist";
                case JobKind.Guard: return "guard";
                case JobKind.Carter: return "carter";
                default: return "";
            }
        }

        internal static string Title(JobKind kind)
        {
            // The same suffix except for the gardener, so for example jobs_here_gardener sits
            // beside jobs_bind_garden.
            return kind == JobKind.Gardener ? "gardener" : Word(kind);
        }

        /// <summary>
        /// Every kind also requires On. The gardener and the cook need nothing more, while the
        /// other kinds add their own switches.
        /// </summary>
        internal static bool KindOn(JobKind kind)
        {
            if (!On) return false;
            switch (kind)
            {
                case JobKind.Gardener:
                    return true;
                case JobKind.Cook:
                    return true;
                case JobKind.Alchemist:
                    return Plugin.AlchemistJob != null && Plugin.AlchemistJob.Value;
                case JobKind.Guard:
                    return CompanionPatrol.On;
                case JobKind.Carter:
                    return CompanionCart.On && CompanionCart.Works;
                default:
                    return false;
            }
        }

        internal static int ModeOf(ZDO zdo)
        {
            // Without cook orders, or for any companion that is not a cook, the mode is always
            // kitchen.
            if (zdo == null || Plugin.CookOrders == null || !Plugin.CookOrders.Value) return ModeKitchen;
            Vector3 at;
            if (Read(zdo, out at) != JobKind.Cook) return ModeKitchen;
            return Mathf.Clamp(zdo.GetInt(ModeKey, ModeKitchen), ModeKitchen, ModeOrder);
        }

        // Kitchen, then him alone, then him plus whatever someone sends his way.
        internal static int NextMode(ZDO zdo, JobKind kind, Vector3 at)
        {
            if (zdo == null || kind != JobKind.Cook || Plugin.CookOrders == null || !Plugin.CookOrders.Value)
            {
                return ModeKitchen;
            }
            Vector3 bound;
            if (Read(zdo, out bound) != JobKind.Cook || Vector3.Distance(bound, at) >= AnchorSnap) return ModeKitchen;
            return (Mathf.Clamp(zdo.GetInt(ModeKey, ModeKitchen), ModeKitchen, ModeOrder) + 1) % (ModeOrder + 1);
        }

        /// <summary>
        /// Any value other than only or order reads as kitchen.
        /// </summary>
        internal static string ModeLine(int mode)
        {
            switch (mode)
            {
                case ModeOnly: return Loc.T("jobs_mode_only");
                case ModeOrder: return Loc.T("jobs_mode_order");
                default: return Loc.T("jobs_mode_kitchen");
            }
        }

        internal static string Keys()
        {
            // The trailing space separates the key hint from the action text appended after it.
            return Loc.T("jobs_keys") + " ";
        }

        /// <summary>
        /// Builds the extra hover text for a piece. It shows the torch line, then each worker with
        /// its owner, cook mode and need. After that comes either what the player's follower would
        /// do here, or the release line for a worker the player owns. Returns an empty string when
        /// the job is off, the inputs are missing or the piece is not placed.
        /// </summary>
        internal static string HoverLines(JobKind kind, Component anchor, Player player)
        {
            if (!KindOn(kind) || anchor == null || player == null || !Placed(anchor)) return "";
            Vector3 spot = SpotOf(anchor);
            StringBuilder sb = new StringBuilder();

            GuardWaypoint torch = anchor as GuardWaypoint;
            if (torch != null) sb.Append("\n<color=#C8A24A>").Append(CompanionPatrol.HoverLine(torch)).Append("</color>");

            List<CompanionBehaviour> workers = WorkingAt(kind, spot, anchor);
            foreach (CompanionBehaviour worker in workers)
            {
                string owner = CompanionDismiss.OwnerOf(worker.Zdo);
                bool mine = Owns(worker, player);
                string line = Loc.T("jobs_here_" + Title(kind), worker.Body.m_name) +
                              (mine || string.IsNullOrEmpty(owner) ? "" : " " + Loc.T("jobs_owned_by", owner));
                sb.Append("\n<color=#C8A24A>").Append(line).Append("</color>");
                if (kind == JobKind.Cook && Plugin.CookOrders != null && Plugin.CookOrders.Value)
                    sb.Append("\n<color=#C8A24A>").Append(ModeLine(ModeOf(worker.Zdo))).Append("</color>");
                string need = NeedText(worker.Zdo);
                if (need.Length > 0) sb.Append("\n<color=#E8A060>").Append(need).Append("</color>");
            }

            CompanionBehaviour follower = FollowingYou(player);
            if (follower != null)
            {
                int mode = NextMode(follower.Zdo, kind, spot);
                // A mode other than kitchen means the follower is already the cook here, so a
                // press would change its mode. A follower cycling back to kitchen sees the normal
                // bind line instead.
                string line = mode != ModeKitchen
                    ? Loc.T("jobs_mode_change", follower.Body.m_name, ModeLine(mode))
                    : Loc.T("jobs_bind_" + Word(kind), follower.Body.m_name);
                // The hint below tells the player that their own worker here is released by
                // pressing when no one follows them.
                sb.Append("\n").Append(Keys()).Append(line);
                foreach (CompanionBehaviour worker in workers)
                {
                    if (Owns(worker, player))
                    {
                        sb.Append("\n<color=#A0A0A0>").Append(Loc.T("jobs_release_alone", worker.Body.m_name)).Append("</color>");
                        break;
                    }
                }
            }
            else
            {
                bool released = false;
                foreach (CompanionBehaviour worker in workers)
                {
                    if (Owns(worker, player))
                    {
                        sb.Append("\n").Append(Keys()).Append(Loc.T("jobs_release", worker.Body.m_name));
                        released = true;
                        break;
                    }
                }
                // With nobody to release, a press on a torch renumbers the route, so that option
                // is offered instead.
                if (!released && kind == JobKind.Guard)
                    sb.Append("\n").Append(Keys()).Append(Loc.T("jobs_torch_renumber"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Handles a press on a piece and returns true when the press was used. A follower within
        /// reach is bound, or has its cook mode changed. With no follower, the player's own worker
        /// here is released, and failing that a torch is renumbered. False means the press was not
        /// about a job piece.
        /// </summary>
        internal static bool TryBindOrRelease(Player player, GameObject go)
        {
            if (!On || player == null || go == null) return false;
            Component anchor;
            JobKind kind = KindOf(go, out anchor);
            if (kind == JobKind.None || !KindOn(kind) || anchor == null || !Placed(anchor)) return false;
            Vector3 spot = SpotOf(anchor);

            CompanionBehaviour follower = FollowingYou(player);
            if (follower != null)
            {
                // Without access to the spot, the press is swallowed and nothing changes.
                if (!PrivateArea.CheckAccess(spot, 0f, true, false)) return true;
                string resist = Refuse(kind, follower);
                if (resist != null)
                {
                    player.Message(MessageHud.MessageType.Center, resist, 0, null);
                    return true;
                }
                // Taken before AskForJob, so the message describes the change that this press
                // makes.
                int mode = NextMode(follower.Zdo, kind, spot);
                follower.AskForJob(player, kind, spot);
                player.Message(MessageHud.MessageType.Center, mode != ModeKitchen
                    ? follower.Body.m_name + ": " + ModeLine(mode)
                    : Loc.T("jobs_took_" + Word(kind), follower.Body.m_name), 0, null);
                return true;
            }

            foreach (CompanionBehaviour worker in WorkingAt(kind, spot, anchor))
            {
                if (Owns(worker, player))
                {
                    // Asking for None at the zero spot clears the binding.
                    worker.AskForJob(player, JobKind.None, Vector3.zero);
                    player.Message(MessageHud.MessageType.Center, Loc.T("jobs_released", worker.Body.m_name), 0, null);
                    return true;
                }
            }
            return NothingToRelease(kind, anchor, player);
        }

        // What keeps the wrong one off the job, held as the words the companion would
        // say, and null where there is nothing against it.
        internal static string Refuse(JobKind kind, CompanionBehaviour companion)
        {
            if (companion == null) return null;
            Role role = CompanionRole.Read(companion.View);
            if (kind == JobKind.Guard && role != Role.Warrior) return Loc.T("jobs_guard_warrior_only", companion.Body.m_name);
            if (kind == JobKind.Carter && role != Role.Gatherer) return Loc.T("jobs_cart_gatherer_only", companion.Body.m_name);
            return null;
        }

        // A press with nobody to release, for the jobs where it still means something.
        internal static bool NothingToRelease(JobKind kind, Component anchor, Player player)
        {
            // Only guards act here: a press on a torch with nothing to release renumbers its route
            // and reports the result.
            return kind == JobKind.Guard && anchor is GuardWaypoint torch && CompanionPatrol.Renumber(torch, player);
        }

        // ---- The log ----
        //
        // Counts are tallied and written out every so often, and anything about the
        // job itself goes out at once. The Household board reads the lines.

        internal static void Note(JobState job, string key, string item, int count = 1)
        {
            if (job == null || count <= 0) return;
            string slot = key + "|" + item;
            int held;
            job.Tally.TryGetValue(slot, out held);
            job.Tally[slot] = held + count;
        }

        /// <summary>
        /// Turns the tally into log lines on the ZDO, at most every 45 s unless `now` is set. With
        /// an empty tally it returns before touching the timer, so the first note after a quiet
        /// spell can be written on the next tick.
        /// </summary>
        internal static void Flush(JobState job, ZDO zdo, bool now)
        {
            if (job == null || zdo == null || job.Tally.Count == 0) return;
            if (!now && Time.time < job.NextFlush) return;
            job.NextFlush = Time.time + 45f;

            // The existing lines are kept, and new lines are appended after them.
            List<string> lines = new List<string>(zdo.GetString(LogKey, string.Empty).Split(new[] { '\n' }, System.StringSplitOptions.RemoveEmptyEntries));
            int day = Day();
            foreach (KeyValuePair<string, int> slot in job.Tally)
            {
                // The split happens at the first bar, so the key must not contain one while the
                // item may.
                int bar = slot.Key.IndexOf('|');
                string key = bar >= 0 ? slot.Key.Substring(0, bar) : slot.Key;
                string item = bar >= 0 ? slot.Key.Substring(bar + 1) : "";
                // Each slot becomes one line. For example, day 12 with a count of 5 gives
                // 12|key|5|item.
                lines.Add(day.ToString(CultureInfo.InvariantCulture) + '|' + key + '|' +
                          slot.Value.ToString(CultureInfo.InvariantCulture) + '|' + item);
            }
            job.Tally.Clear();
            while (lines.Count > LogLines) lines.RemoveAt(0);
            zdo.Set(LogKey, string.Join("\n", lines.ToArray()));
        }

        /// <summary>
        /// Writes a single job event straight to the log, including any counts still waiting.
        /// </summary>
        internal static void Event(JobState job, ZDO zdo, string key)
        {
            Note(job, key, "", 1);
            Flush(job, zdo, true);
        }

        private static int Day()
        {
            // Day 0 stands in while the environment or network manager is missing.
            if (EnvMan.instance == null || ZNet.instance == null) return 0;
            return EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds());
        }

        // A name in the reader's own language; the log stores the token.
        internal static string Local(string token)
        {
            if (string.IsNullOrEmpty(token)) return "";
            return Localization.instance != null ? Localization.instance.Localize(token) : token;
        }

        /// <summary>
        /// Returns the log as readable lines with the newest first. Entries with fewer than four
        /// parts, or whose key does not start with jobs_log_, are skipped.
        /// </summary>
        internal static List<string> LogText(ZDO zdo)
        {
            List<string> lines = new List<string>();
            if (zdo == null) return lines;
            string[] saved = zdo.GetString(LogKey, string.Empty).Split(new[] { '\n' }, System.StringSplitOptions.RemoveEmptyEntries);
            foreach (string entry in saved)
            {
                string[] part = entry.Split('|');
                if (part.Length < 4 || !part[1].StartsWith("jobs_log_", System.StringComparison.Ordinal)) continue;
                lines.Add(Loc.T("jobs_board_day", part[0], Loc.T(part[1], part[2], Local(part[3]))));
            }
            lines.Reverse();
            return lines;
        }

        // ---- What is asking for work, where the reader looks at it ----
        //
        // Saved only when it changes, so the ZDO is not written every tick.

        internal static void SetNeed(JobState job, string key, string item)
        {
            // A null key clears the need to an empty string.
            job.Need = key == null ? "" : key + '|' + item;
        }

        internal static void SaveNeed(JobState job, ZDO zdo)
        {
            // Comparing with SavedNeed keeps an unchanged need from being written to the ZDO
            // again.
            if (zdo == null || job.Need == job.SavedNeed) return;
            job.SavedNeed = job.Need;
            zdo.Set(NeedKey, job.Need);
        }

        internal static string NeedText(ZDO zdo)
        {
            // A need is only shown while the companion has a job, and only for keys starting with
            // jobs_need_.
            if (zdo == null || Read(zdo, out _) == JobKind.None) return "";
            string saved = zdo.GetString(NeedKey, string.Empty);
            if (saved.Length == 0) return "";
            int bar = saved.IndexOf('|');
            string key = bar >= 0 ? saved.Substring(0, bar) : saved;
            string item = bar >= 0 ? saved.Substring(bar + 1) : "";
            return key.StartsWith("jobs_need_", System.StringComparison.Ordinal) ? Loc.T(key, Local(item)) : "";
        }

        internal static string JobTitle(JobKind kind)
        {
            return kind == JobKind.None ? "" : Loc.T("jobs_title_" + Title(kind));
        }

        /// <summary>
        /// One hover line naming the companion's job and its distance in whole metres from `from`,
        /// followed by the need when there is one. It stays empty when the job is unbound or its
        /// kind is off.
        /// </summary>
        internal static string HoverLine(ZDO zdo, Vector3 from)
        {
            if (zdo == null) return "";
            Vector3 at;
            JobKind kind = Read(zdo, out at);
            if (kind == JobKind.None || !KindOn(kind)) return "";
            int metres = Mathf.RoundToInt(Vector3.Distance(from, at));
            string line = Loc.T("jobs_hover_job", JobTitle(kind), metres);
            string need = NeedText(zdo);
            return need.Length > 0 ? line + "\n<color=#E8A060>" + need + "</color>" : line;
        }

        // What he is doing on the board's page for him, or null to leave the page as
        // it was for a companion with no work at all.
        internal static string Describe(JobState job)
        {
            // A null return leaves the board page untouched for a companion with no job.
            if (job == null || !job.Bound) return null;
            string name = Local(job.TargetName);
            switch (job.Step)
            {
                case JobStep.Harvest: return Loc.T("jobs_task_harvest", name);
                case JobStep.Plant: return Loc.T("jobs_task_plant", name);
                case JobStep.Store: return Loc.T("jobs_task_store");
                case JobStep.Collect: return Loc.T("jobs_task_collect", name);
                case JobStep.Tap: return Loc.T("jobs_task_tap", name);
                case JobStep.Fuel: return Loc.T("jobs_task_fuel", name);
                case JobStep.Brew: return Loc.T(job.Kind == JobKind.Alchemist ? "jobs_task_brew_alchemist" : "jobs_task_brew", name);
                case JobStep.Load: return Loc.T("jobs_task_load", name);
                case JobStep.Fill: return Loc.T("jobs_task_fill", name);
            }
            // An anchor that has missed at least one look reads as lost, even before AnchorGone
            // would report it.
            if (job.Anchor == null && job.AnchorMisses > 0) return Loc.T("jobs_task_lost");
            // When no step is active, the gardener and the alchemist get their own idle lines and
            // every other kind gets the kitchen one.
            string idle = job.Kind == JobKind.Gardener
                ? "jobs_task_garden_idle"
                : job.Kind == JobKind.Alchemist ? "jobs_task_alchemist_idle" : "jobs_task_kitchen_idle";
            return Loc.T(idle);
        }

        /// <summary>
        /// Working distance for each step. Steer aims for 60% of it, which is 1.32 m for harvesting
        /// and planting and 1.68 m otherwise, so arrival falls inside the range.
        /// </summary>
        internal static float Reach(JobStep step)
        {
            switch (step)
            {
                case JobStep.Harvest:
                case JobStep.Plant:
                    return 2.2f;
                default:
                    return 2.8f;
            }
        }

        // Runs the job for one patrol tick.
        internal static void Work(JobState job, Character self, Humanoid body, Container bag, ZNetView nview)
        {
            // Any missing piece, or an unbound job, skips the whole tick.
            if (job == null || !job.Bound || self == null || bag == null || nview == null || !nview.IsValid()) return;
            // PantryChests filters by this owner. The finally block resets it to 0 even if the
            // tick throws, so the next companion never sees a stale owner.
            PantryOwner = CompanionSense.OwnerId(nview);
            try { WorkFor(job, self, body, bag, nview); }
            finally { PantryOwner = 0L; }
        }

        private static void WorkFor(JobState job, Character self, Humanoid body, Container bag, ZNetView nview)
        {
            ZDO zdo = nview.GetZDO();
            // The mode is read from the ZDO on every tick, so a change made by another peer takes
            // effect at once.
            job.Mode = ModeOf(zdo);

            // The spot stays. The anchor is looked for again now and then, so pulling
            // the sign down, or putting a new one beside it, does not take the job.
            RefreshAnchor(job);
            // With no anchor, the current step is dropped and the need is cleared and saved, so
            // the hover text stops asking for anything.
            if (job.Anchor == null)
            {
                job.EndStep();
                SetNeed(job, null, null);
                SaveNeed(job, zdo);
                return;
            }

            // A carter is hitched to his cart by day once he stands at its harness, and lets it go at night.
            if (job.Kind == JobKind.Carter)
            {
                Vagon cart = (Vagon)job.Anchor;
                if (CompanionCart.Night())
                {
                    if (CompanionCart.Hitched(cart, self)) CompanionCart.Unhitch(cart);
                }
                else if (Utils.DistanceXZ(self.transform.position, CompanionCart.Hitch(cart)) <= 3f)
                {
                    CompanionCart.HitchTo(cart, self);
                }
                // A full cart he pulls is taken to one of its chests and unloaded there.
                List<Container> stores = job.Step == JobStep.None && CompanionCart.Hitched(cart, self) && CompanionCart.Full(cart)
                    ? CompanionCart.Stores(cart.transform.position, CompanionSense.OwnerId(nview)) : null;
                if (stores != null && stores.Count > 0) job.Begin(JobStep.Store, stores[0], "");
            }

            // On patrol a guard walks its route from the nearest stop, and watches at each for its seconds before the next.
            if (job.Kind == JobKind.Guard)
            {
                List<Vector3> route = CompanionPatrol.Route(job.At);
                // A stop missing from the route, as on the first tick or after the route changes,
                // restarts at the nearest stop. Arriving within 3 m starts the watch. When the
                // watch ends, the index wraps, so stop 3 of a 4-stop route leads to stop 0.
                int stop = route.IndexOf(job.Stop);
                if (stop < 0)
                {
                    job.Stop = route.Count > 0 ? route[CompanionPatrol.Nearest(route, self.transform.position)] : Vector3.zero;
                    job.RestUntil = 0f;
                }
                else if (job.RestUntil <= 0f && Utils.DistanceXZ(self.transform.position, job.Stop) <= 3f)
                {
                    job.RestUntil = Time.time + CompanionPatrol.WatchSeconds;
                }
                else if (job.RestUntil > 0f && Time.time >= job.RestUntil)
                {
                    job.Stop = route[(stop + 1) % route.Count];
                    job.RestUntil = 0f;
                }
            }

            if (job.Kind == JobKind.Gardener)
            {
                // The gardener picks up loose produce within 4 m on every tick, between its other
                // steps.
                CompanionWork.TryGather(self, bag, 4f, CompanionFarm.IsProduce);
            }

            // Handles the step in progress: it acts once the companion is within reach and drops
            // the step when the target is gone. A step that stops getting closer for 8 s, or takes
            // more than 40 s in all, is abandoned and its target rested for 90 s.
            if (job.Step != JobStep.None)
            {
                if (job.Target == null)
                {
                    job.EndStep();
                }
                else
                {
                    float distance = CompanionBuild.DistanceTo(job.Target, self.transform.position);
                    if (distance <= Reach(job.Step))
                    {
                        Act(job, self, body, bag, nview);
                        job.EndStep();
                    }
                    else
                    {
                        // Progress only counts in gains of more than 0.5 m. From a closest
                        // distance of 10 m, reaching 9.4 m counts, while 9.6 m does not.
                        if (distance < job.Closest - 0.5f)
                        {
                            job.Closest = distance;
                            job.ProgressAt = Time.time;
                        }
                        if (Time.time - job.ProgressAt > 8f || Time.time - job.StepStarted > 40f)
                        {
                            job.Rest(job.Target, 90f);
                            job.EndStep();
                        }
                    }
                }
                // Still on the way to a step: only the log is written.
                if (job.Step != JobStep.None)
                {
                    Flush(job, zdo, false);
                    return;
                }
            }

            // Only the gardener, cook and alchemist choose steps here. The carter's only step is
            // the store trip set above.
            if (Time.time >= job.RestUntil)
            {
                if (job.Kind == JobKind.Gardener) CompanionGarden.Choose(job, self, body, bag, CompanionSense.OwnerId(nview));
                else if (job.Kind == JobKind.Cook) CompanionCook.Choose(job, self, bag, CompanionSense.OwnerId(nview));
                else if (job.Kind == JobKind.Alchemist) CompanionAlchemy.Choose(job, self, bag, CompanionSense.OwnerId(nview));

                // A target already within reach is worked at once.
                if (job.Step != JobStep.None && job.Target != null && CompanionBuild.DistanceTo(job.Target, self.transform.position) <= Reach(job.Step))
                {
                    Act(job, self, body, bag, nview);
                    job.EndStep();
                }
            }
            SaveNeed(job, zdo);
            Flush(job, zdo, false);
        }

        /// <summary>
        /// Performs the current step through the handler for the job kind. For the carter this
        /// means emptying the cart's container near the companion with no count limit.
        /// </summary>
        private static void Act(JobState job, Character self, Humanoid body, Container bag, ZNetView nview)
        {
            long owner = CompanionSense.OwnerId(nview);
            if (job.Kind == JobKind.Gardener) CompanionGarden.Act(job, self, body, bag, owner);
            else if (job.Kind == JobKind.Cook || job.Kind == JobKind.Alchemist) CompanionCook.Act(job, self, bag, owner);
            else if (job.Kind == JobKind.Carter) CompanionCart.Empty(((Vagon)job.Anchor).m_container, self.transform.position, owner, int.MaxValue, true);
        }

        // One steering step for a companion on a job. True while he is on it, so the
        // ordinary walking is left alone.
        internal static bool Steer(JobState job, MonsterAI ai, Character self, float dt)
        {
            if (job == null || !job.Bound || ai == null || self == null) return false;
            // During a step the companion walks toward the target and stops at 60% of the reach.
            if (job.Step != JobStep.None && job.Target != null)
            {
                CompanionFight.Walk(ai, dt, job.Target.transform.position, Reach(job.Step) * 0.6f);
                return true;
            }

            // A moment between steps: stand near the spot rather than drifting off. A carter's spot
            // is his cart's harness by day and the nearest bed at night.
            Vector3 spot = job.Post;
            if (job.Kind == JobKind.Carter && job.Anchor is Vagon cart)
            {
                spot = CompanionCart.Night() ? CompanionCart.BedNear(job.At, job.At) : CompanionCart.Hitch(cart);
            }
            // Beyond 3 m the companion walks back, with the extra flag set past 12 m. Inside 3 m
            // it stops and faces the spot.
            float d = Utils.DistanceXZ(self.transform.position, spot);
            if (d > 3f)
            {
                CompanionFight.Walk(ai, dt, spot, 2f, d > 12f);
            }
            else
            {
                ai.StopMoving();
                CompanionFight.Face(ai, spot);
            }
            return true;
        }

        // The owner's chests nearby, kept for half a second so the jobs do not scan
        // the area on every call.
        internal static List<Container> PantryChests(Vector3 at)
        {
            if (Time.time >= _ownerChestsUntil || _ownerChestsFor != PantryOwner ||
                (at - _ownerChestsAt).sqrMagnitude >= 1f)
            {
                _ownerChestsUntil = Time.time + 0.5f;
                _ownerChestsAt = at;
                _ownerChestsFor = PantryOwner;
                OwnerChests.Clear();
                foreach (Container chest in Nearby.Containers(at, ChestRange))
                {
                    if (chest != null && CompanionSense.OwnerCanUse(chest, PantryOwner)) OwnerChests.Add(chest);
                }
            }
            return OwnerChests;
        }

        /// <summary>
        /// The whole cache is returned unless the call is food-only and food barrels only is set.
        /// In that case FindAll builds a new list of the allowed chests.
        /// </summary>
        private static List<Container> Source(Vector3 at, string sharedName, bool foodOnly)
        {
            List<Container> all = PantryChests(at);
            if (!foodOnly || !CompanionOptions.FoodBarrelsOnly) return all;
            return all.FindAll(chest => CompanionOptions.FoodSource(chest, sharedName));
        }

        /// <summary>
        /// Counts what the bag holds plus what the owner's chests near `at` hold; an empty name
        /// gives 0.
        /// </summary>
        internal static int PantryCount(Container bag, Vector3 at, string sharedName, bool foodOnly = false)
        {
            if (string.IsNullOrEmpty(sharedName)) return 0;
            Inventory home = bag != null ? bag.GetInventory() : null;
            int held = home == null ? 0 : home.CountItems(sharedName);
            return held + Nearby.CountIn(Source(at, sharedName, foodOnly), sharedName);
        }

        internal static int ChestCount(Vector3 at, string sharedName, bool foodOnly = false)
        {
            return string.IsNullOrEmpty(sharedName) ? 0 : Nearby.CountIn(Source(at, sharedName, foodOnly), sharedName);
        }

        /// <summary>
        /// Takes up to `wanted` items from the chests and the bag, bag first when bagFirst is set,
        /// and returns the number taken. For example, wanted 5 and bagFirst false: the chests give
        /// 3, and the bag holding 4 gives the other 2, for 5 in total.
        /// </summary>
        internal static int PantryTake(Container bag, Vector3 at, string sharedName, int wanted, bool bagFirst, bool foodOnly = false)
        {
            if (wanted <= 0 || string.IsNullOrEmpty(sharedName)) return 0;
            Inventory home = bag != null ? bag.GetInventory() : null;
            int taken = 0;
            if (!bagFirst) taken += Nearby.TakeFrom(Source(at, sharedName, foodOnly), sharedName, wanted);
            if (taken < wanted && home != null)
            {
                int fromBag = Mathf.Min(wanted - taken, home.CountItems(sharedName));
                if (fromBag > 0)
                {
                    home.RemoveItem(sharedName, fromBag);
                    taken += fromBag;
                }
            }
            if (taken < wanted && bagFirst) taken += Nearby.TakeFrom(Source(at, sharedName, foodOnly), sharedName, wanted - taken);
            return taken;
        }

        /// <summary>
        /// Builds one stack ready to add to an inventory, capped at the item's maximum stack size
        /// (at least 1). For example, asking for 80 of an item that stacks to 50 gives 50, so Store
        /// and RoomFor handle at most one stack.
        /// </summary>
        internal static ItemDrop.ItemData Make(GameObject prefab, int stack)
        {
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null || stack <= 0) return null;
            ItemDrop.ItemData clone = drop.m_itemData.Clone();
            clone.m_dropPrefab = prefab;
            clone.m_stack = Mathf.Min(stack, Mathf.Max(1, clone.m_shared.m_maxStackSize));
            clone.m_worldLevel = (byte)Game.m_worldLevel;
            return clone;
        }

        /// <summary>
        /// Unlike PantryChests, this list is not cached, and it leaves out chests that are
        /// currently in use.
        /// </summary>
        internal static List<Container> Chests(Vector3 at, long ownerId)
        {
            List<Container> found = new List<Container>();
            foreach (Container chest in Nearby.Containers(at, ChestRange))
            {
                if (chest != null && !chest.IsInUse() && CompanionSense.OwnerCanUse(chest, ownerId)) found.Add(chest);
            }
            return found;
        }

        /// <summary>
        /// Puts the items in the owner's nearby chests and returns whether it succeeded. The first
        /// pass only tries chests that already hold the same item, so stacks stay together; the
        /// second pass tries any chest. The bag is the last resort, and false means nothing took
        /// it.
        /// </summary>
        internal static bool Store(GameObject prefab, int count, Vector3 at, Container bag, long ownerId)
        {
            ItemDrop.ItemData proto = Make(prefab, count);
            if (proto == null) return false;
            List<Container> chests = Chests(at, ownerId);
            for (int pass = 0; pass < 2; pass++)
            {
                foreach (Container chest in chests)
                {
                    Inventory inv = chest.GetInventory();
                    if (inv == null) continue;
                    if (pass == 0 && inv.CountItems(proto.m_shared.m_name) == 0) continue;
                    if (inv.CanAddItem(proto) && Nearby.OwnForWrite(chest) && inv.AddItem(proto)) return true;
                }
            }
            Inventory home = bag != null ? bag.GetInventory() : null;
            return home != null && home.CanAddItem(proto) && home.AddItem(proto);
        }

        /// <summary>
        /// True when at least one item of this prefab would fit in a nearby owner's chest or in the
        /// bag.
        /// </summary>
        internal static bool RoomFor(GameObject prefab, Vector3 at, Container bag, long ownerId)
        {
            ItemDrop.ItemData proto = Make(prefab, 1);
            if (proto == null) return false;
            foreach (Container chest in Chests(at, ownerId))
            {
                Inventory inv = chest.GetInventory();
                if (inv != null && inv.CanAddItem(proto)) return true;
            }
            Inventory home = bag != null ? bag.GetInventory() : null;
            return home != null && home.CanAddItem(proto);
        }

        internal static void Claim(Component c)
        {
            // The network view may sit on the component itself or on a parent.
            ZNetView view = c != null ? c.GetComponent<ZNetView>() : null;
            if (view == null) view = c != null ? c.GetComponentInParent<ZNetView>() : null;
            // Ownership is only claimed when this peer does not hold it already.
            if (view != null && view.IsValid() && !view.IsOwner()) view.ClaimOwnership();
        }

        internal static ZDO ZdoOf(Component c)
        {
            ZNetView view = c != null ? c.GetComponent<ZNetView>() : null;
            if (view == null) view = c != null ? c.GetComponentInParent<ZNetView>() : null;
            return view != null && view.IsValid() ? view.GetZDO() : null;
        }

        /// <summary>
        /// Turns the companion flat toward `at`, then fires the animation trigger. The turn is
        /// skipped within 0.1 m (a squared distance of 0.01), where the direction would be
        /// unreliable. The trigger only fires when the animator has a trigger parameter by that
        /// name.
        /// </summary>
        internal static void Swing(Character self, Vector3 at, string trigger)
        {
            if (self == null) return;
            Vector3 toward = at - self.transform.position;
            toward.y = 0f;
            if (toward.sqrMagnitude > 0.01f) self.transform.rotation = Quaternion.LookRotation(toward.normalized);
            ZSyncAnimation anim = self.GetZAnim();
            if (anim != null && trigger != null && anim.HasParameter(trigger, AnimatorControllerParameterType.Trigger)) anim.SetTrigger(trigger);
        }

        /// <summary>
        /// Builds the board text for every companion within 80 m. Each block lists the name and
        /// role, the owner when it is not the reader, the job and its piece or gone with the
        /// distance, paused when the companion follows someone, the current task, the need, level
        /// and appetite, and up to three of the newest log lines. With nobody nearby it shows the
        /// empty text.
        /// </summary>
        internal static string BoardText(Vector3 at, Player reader)
        {
            StringBuilder sb = new StringBuilder();
            int listed = 0;
            foreach (CompanionBehaviour other in CompanionBehaviour.All)
            {
                if (other == null || other.Body == null || other.Zdo == null) continue;
                if (Vector3.Distance(other.transform.position, at) > 80f) continue;

                ZDO zdo = other.Zdo;
                if (listed > 0) sb.Append("\n\n");
                listed++;
                string owner = CompanionDismiss.OwnerOf(zdo);
                bool yours = reader != null && CompanionDismiss.BelongsTo(zdo, reader);
                sb.Append("<b>").Append(other.Body.m_name).Append("</b>, ").Append(Loc.T("compb_role_" + CompanionRole.Read(other.View)));
                if (!yours && !string.IsNullOrEmpty(owner)) sb.Append(", ").Append(Loc.T("jobs_owned_by", owner));

                Vector3 spot;
                JobKind kind = Read(zdo, out spot);
                string follow = zdo.GetString(ZDOVars.s_follow, string.Empty);
                if (kind == JobKind.None)
                    sb.Append("\n").Append(Loc.T("jobs_board_no_job"));
                else
                {
                    // A carter's piece is looked up by the cart's ZDOID, and every other kind by
                    // FindAnchor at the stored spot.
                    Component anchor = kind == JobKind.Carter
                        ? (Component)CompanionCart.Instance(zdo.GetZDOID("MP_JobCart"))
                        : FindAnchor(kind, spot);
                    sb.Append("\n").Append(Loc.T("jobs_board_job", JobTitle(kind),
                        anchor != null ? AnchorName(anchor) : Loc.T("jobs_board_gone"),
                        Mathf.RoundToInt(Vector3.Distance(at, spot))));
                    if (follow.Length > 0) sb.Append(' ').Append(Loc.T("jobs_board_paused", follow));
                }

                string task = zdo.GetString("MP_Task", string.Empty);
                // The plain Following task is left out, since the paused note already covers it.
                if (task.Length > 0 && task != "Following") sb.Append("\n").Append(Loc.T("jobs_board_doing", task));
                string need = NeedText(zdo);
                if (need.Length > 0) sb.Append("\n<color=#E8A060>").Append(Loc.T("jobs_board_needs", need)).Append("</color>");
                string level = CompanionLevels.HoverLine(zdo);
                if (level.Length > 0) sb.Append("\n").Append(level);
                string appetite = CompanionFeeder.HoverLine(zdo, other.transform.position);
                if (appetite.Length > 0) sb.Append("\n").Append(appetite);

                List<string> log = LogText(zdo);
                for (int i = 0; i < log.Count && i < 3; i++) sb.Append("\n<size=85%>").Append(log[i]).Append("</size>");
            }
            return listed == 0 ? Loc.T("jobs_board_empty") : sb.ToString();
        }
    }
}
