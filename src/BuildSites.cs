/*
 * Turns two hammer pieces into construction sites. Each site is a cloned sign post that, once
 * placed, lays out a blueprint sheet of planned pieces beside itself. It then raises those plans
 * one height band at a time as players pool materials at the post. BuildSites registers the posts
 * and switches them with a synced setting. It also holds the shared helpers: where a plan goes,
 * which nearby pieces carry a site's id in their ZDO, the pool's text format and the stage
 * arithmetic. SiteBoard runs on each post: its owner ticks once a second to settle an id, lay the
 * plan, then complete stages. Any player can deliver, and the amounts reach the owner by RPC, so
 * only the owner writes the pool.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    // A drafted hut or wall lot that becomes a real building rather than an item.  Someone
    // stakes a site and every passer-by's hammer has a way to join in.
    internal static class BuildSites
    {
        /// <summary>
        /// ZDO keys. SiteKey holds the site id on every planned piece. PoolKey holds the pooled
        /// materials as text. LaidKey and DoneKey are the post's progress flags, and IdKey is the
        /// post's own site id.
        /// </summary>
        internal const string SiteKey = "MP_Site";
        internal const string PoolKey = "MP_SitePool";
        internal const string LaidKey = "MP_SiteLaid";
        internal const string DoneKey = "MP_SiteDone";
        internal const string IdKey = "MP_SiteId";
        /// <summary>
        /// The single RPC that delivery goes through. Only the owner's handler acts on it.
        /// </summary>
        internal const string GiveRpc = "MP_SiteGive";

        /// <summary>
        /// Stages is the number of equal height bands a build is raised in. Reach is the radius
        /// around the post searched for its pieces, both when counting them and when adopting a
        /// build.
        /// </summary>
        internal const int Stages = 4;
        internal const float Reach = 24f;
        /// <summary>
        /// Clearance between the post and the plan part that lies farthest along the local z axis,
        /// in either direction.
        /// </summary>
        private const float Gap = 1.5f;

        /// <summary>
        /// Both kinds are cloned from this prefab. If it cannot be found, Make leaves that kind
        /// out.
        /// </summary>
        private const string BasePrefab = "sign";

        /// <summary>
        /// Each kind pairs its piece prefab name with the sketch name passed to Village.Sketch and
        /// its localization token. Cost is the price of placing the post itself, not the price of
        /// the build it lays out.
        /// </summary>
        private static readonly Kind[] Kinds =
        {
            new Kind
            {
                Prefab = "MP_SiteHut", Sketch = "hut", Token = "site_hut",
                Cost = new[]
                {
                    new RequirementConfig { Item = "Wood", Amount = 10, Recover = true },
                    new RequirementConfig { Item = "Stone", Amount = 4, Recover = true },
                },
            },
            new Kind
            {
                Prefab = "MP_SiteWall", Sketch = "wall", Token = "site_wall",
                Cost = new[]
                {
                    new RequirementConfig { Item = "Wood", Amount = 6, Recover = true },
                    new RequirementConfig { Item = "Stone", Amount = 8, Recover = true },
                },
            },
        };

        /// <summary>
        /// Assigned outside this class. On reads false while this is still null.
        /// </summary>
        internal static Synced<bool> Enabled;

        /// <summary>
        /// Only kinds whose piece PieceManager accepted are entered here. IsBoard, TokenOf, SheetOf
        /// and ShowPreview therefore treat every other prefab as not a site.
        /// </summary>
        private static readonly Dictionary<string, Kind> ByPrefab =
            new Dictionary<string, Kind>(StringComparer.Ordinal);
        /// <summary>
        /// Sheets caches each kind's sketch by prefab name. A null sketch is never stored, so a
        /// later call tries again.
        /// </summary>
        private static readonly Dictionary<string, Blueprints.Sheet> Sheets =
            new Dictionary<string, Blueprints.Sheet>(StringComparer.Ordinal);
        /// <summary>
        /// Previews keeps one preview object per prefab, built once and reused. Tints is passed to
        /// Blueprints.MakePreview with each build.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Previews =
            new Dictionary<string, GameObject>(StringComparer.Ordinal);
        private static readonly Dictionary<Material, Material> Tints = new Dictionary<Material, Material>();

        /// <summary>
        /// Pieces holds the Piece components that Apply switches on and off. Boards holds the live
        /// SiteBoard instances, kept current by their OnEnable and OnDisable.
        /// </summary>
        private static readonly List<Piece> Pieces = new List<Piece>();
        internal static readonly List<SiteBoard> Boards = new List<SiteBoard>();
        /// <summary>
        /// Scratch list for radius queries. Each user clears it before and after, so no stale
        /// pieces carry over.
        /// </summary>
        private static readonly List<Piece> Near = new List<Piece>();

        /// <summary>
        /// Stops a second Register call from cloning the prefabs again and subscribing Apply twice.
        /// </summary>
        private static bool _registered;
        /// <summary>
        /// The preview that was made active last time, so ShowPreview can hide it when the
        /// selection changes.
        /// </summary>
        private static GameObject _shownPreview;

        internal static bool On
        {
            get { return Enabled != null && Enabled.Value; }
        }

        internal static bool FromChests
        {
            get { return Plugin.CraftFromNearbyChests != null && Plugin.CraftFromNearbyChests.Value; }
        }

        /// <summary>
        /// Builds each kind on its own, so a failure drops only that kind. Apply is then hooked to
        /// config sync and to piece registration, and run once right away so the pieces match the
        /// current setting.
        /// </summary>
        internal static void Register()
        {
            if (_registered)
            {
                return;
            }
            _registered = true;

            foreach (Kind kind in Kinds)
            {
                try
                {
                    Make(kind);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Could not make the " + kind.Prefab + " construction site, so it is left out. " + ex.Message);
                }
            }

            ConfigSync.Changed += Apply;
            PieceManager.OnPiecesRegistered += Apply;
            Apply();
        }

        private static void Make(Kind kind)
        {
            // Nothing is done if a prefab of this name already exists or the base sign cannot be
            // found.
            if (PrefabManager.Instance.GetPrefab(kind.Prefab) != null ||
                PrefabManager.Instance.GetPrefab(BasePrefab) == null)
            {
                return;
            }

            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(kind.Prefab, BasePrefab);
            if (prefab == null)
            {
                return;
            }

            // The clone's Sign component is removed before SiteBoard is added, so the post carries
            // the site behaviour rather than the sign's.
            Sign sign = prefab.GetComponent<Sign>();
            if (sign != null)
            {
                UnityEngine.Object.DestroyImmediate(sign, true);
            }

            // A bigger post, so a hut laid out takes up a visible chunk of the clearing.
            prefab.transform.localScale = prefab.transform.localScale * 1.3f;
            PieceLooks.Board(prefab);
            prefab.AddComponent<SiteBoard>();

            CustomPiece piece = new CustomPiece(prefab, false, new PieceConfig
            {
                Name = Loc.Token(kind.Token),
                Description = Loc.Token(kind.Token + "_desc"),
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Misc,
                CraftingStation = "MP_Carpenter",
                Requirements = kind.Cost,
            });

            // The Piece is recorded for Apply before AddPiece runs. Only a successful add makes
            // the prefab count as a site in ByPrefab.
            if (piece.Piece != null)
            {
                Pieces.Add(piece.Piece);
            }
            if (PieceManager.Instance.AddPiece(piece))
            {
                ByPrefab[kind.Prefab] = kind;
            }
        }

        /// <summary>
        /// Copies the synced setting onto m_enabled of every recorded post piece, then lets
        /// ForgeStations apply its own switches.
        /// </summary>
        internal static void Apply()
        {
            bool on = On;
            foreach (Piece piece in Pieces)
            {
                if (piece != null)
                {
                    piece.m_enabled = on;
                }
            }
            ForgeStations.Apply();
        }

        /// <summary>
        /// Decided by prefab name alone, so a piece counts only if its prefab is in ByPrefab.
        /// </summary>
        internal static bool IsBoard(Piece piece)
        {
            return piece != null && ByPrefab.ContainsKey(piece.gameObject.GetPrefabName());
        }

        internal static string TokenOf(string prefab)
        {
            Kind kind;
            // An unknown prefab falls back to the hut's token.
            return ByPrefab.TryGetValue(prefab, out kind) ? kind.Token : "site_hut";
        }

        internal static Blueprints.Sheet SheetOf(string prefab)
        {
            Kind kind;
            if (!ByPrefab.TryGetValue(prefab, out kind))
            {
                return null;
            }
            Blueprints.Sheet cached;
            if (Sheets.TryGetValue(prefab, out cached) && cached != null)
            {
                return cached;
            }
            cached = Village.Sketch(kind.Sketch);
            if (cached != null)
            {
                Sheets[prefab] = cached;
            }
            return cached;
        }

        // The plan, standing off to the side and square with how the site is faced.  Deterministic,
        // so everyone's preview and everyone's finished plan agree on it.
        internal static void Lay(Vector3 board, Quaternion turn, Blueprints.Sheet sheet,
            out Vector3 origin, out Quaternion rotation)
        {
            // Only the yaw is kept, so a tilted post still lays its plan level. Example: parts at
            // z -3 and 5 give worst 5, which puts the origin 6.5 m ahead of the post along its
            // facing.
            rotation = Quaternion.Euler(0f, turn.eulerAngles.y, 0f);
            float worst = 0f;
            foreach (Blueprints.Part part in sheet.Parts)
            {
                worst = Mathf.Max(worst, Mathf.Abs(part.Position.z));
            }
            origin = board + rotation * new Vector3(0f, 0f, worst + Gap);
        }

        /// <summary>
        /// Stores the site id in the piece's ZDO. A piece without a valid view is left untagged,
        /// with no error.
        /// </summary>
        internal static void Tag(Piece piece, string site)
        {
            ZNetView view = piece != null ? piece.GetComponent<ZNetView>() : null;
            if (view != null && view.IsValid())
            {
                view.GetZDO().Set(SiteKey, site);
            }
        }

        internal static string SiteOf(Piece piece)
        {
            ZNetView view = piece != null ? piece.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid())
            {
                return null;
            }
            // An empty value reads as untagged, so callers only ever see null or a real id.
            string site = view.GetZDO().GetString(SiteKey, "");
            return string.IsNullOrEmpty(site) ? null : site;
        }

        /// <summary>
        /// Searches the live boards for the piece's site id. It returns null when the piece is
        /// untagged or that site's post is not currently loaded.
        /// </summary>
        internal static SiteBoard BoardOf(Piece piece)
        {
            string site = SiteOf(piece);
            if (site == null)
            {
                return null;
            }
            foreach (SiteBoard board in Boards)
            {
                if (board != null && board.Id == site)
                {
                    return board;
                }
            }
            return null;
        }

        // Every piece of a site that is still out here, wherever the builder put it after
        // relocating it.  Looking it up again each time is what keeps a relocated plan claimed as
        // part of its site afterwards.
        internal static List<Piece> PiecesOf(SiteBoard board)
        {
            // A post with no id yet owns nothing. The search is centred on the post, not on the
            // plan, so pieces beyond Reach from the post are not counted.
            List<Piece> result = new List<Piece>();
            string site = board.Id;
            if (site == null)
            {
                return result;
            }
            Near.Clear();
            Piece.GetAllPiecesInRadius(board.transform.position, Reach, Near);
            foreach (Piece piece in Near)
            {
                if (piece != null && SiteOf(piece) == site)
                {
                    result.Add(piece);
                }
            }
            Near.Clear();
            return result;
        }

        // The site of a tagged piece that sits where this board's plan would be and is not
        // another board's site.
        internal static string Adopt(SiteBoard board)
        {
            // Works out where this post's plan would lie and collects the ids already held by
            // other live posts. It then returns the first untagged-by-others piece in reach that
            // sits exactly on a part of that plan. Returns null when the post's kind has no
            // sketch.
            Blueprints.Sheet sheet = SheetOf(board.PrefabName);
            if (sheet == null)
            {
                return null;
            }
            Vector3 origin;
            Quaternion rotation;
            Lay(board.transform.position, board.transform.rotation, sheet, out origin, out rotation);

            HashSet<string> taken = new HashSet<string>(StringComparer.Ordinal);
            foreach (SiteBoard other in Boards)
            {
                if (other != null && other != board && other.Id != null)
                {
                    taken.Add(other.Id);
                }
            }

            string found = null;
            Near.Clear();
            Piece.GetAllPiecesInRadius(board.transform.position, Reach, Near);
            foreach (Piece piece in Near)
            {
                string site = SiteOf(piece);
                if (site != null && !taken.Contains(site) && Fits(sheet, origin, rotation, piece))
                {
                    found = site;
                    break;
                }
            }
            Near.Clear();
            return found;
        }

        /// <summary>
        /// A piece fits when some sheet part has the same prefab and lies within 0.1 m of it,
        /// compared by squared distance against 0.01. Rotation is not compared.
        /// </summary>
        internal static bool Fits(Blueprints.Sheet sheet, Vector3 origin, Quaternion rotation, Piece piece)
        {
            string prefab = piece.gameObject.GetPrefabName();
            Vector3 position = piece.transform.position;
            foreach (Blueprints.Part part in sheet.Parts)
            {
                if (part.Prefab != prefab)
                {
                    continue;
                }
                if ((origin + rotation * part.Position - position).sqrMagnitude < 0.01f)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Parses entries of the form "item:amount" separated by ';'. The last colon splits each
        /// entry, so an item name that contains ':' stays whole. Entries with no item, an
        /// unparsable amount or a non-positive amount are dropped, and repeated items are summed.
        /// Example: "Wood:3;Stone:2;Wood:1" gives Wood 4 and Stone 2. Null or empty input gives an
        /// empty pool.
        /// </summary>
        internal static Dictionary<string, int> ReadPool(string raw)
        {
            Dictionary<string, int> pool = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (string part in (raw ?? "").Split(';'))
            {
                int colon = part.LastIndexOf(':');
                if (colon <= 0)
                {
                    continue;
                }
                int amount;
                if (!int.TryParse(part.Substring(colon + 1), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out amount) || amount <= 0)
                {
                    continue;
                }
                string item = part.Substring(0, colon);
                int existing;
                pool.TryGetValue(item, out existing);
                pool[item] = existing + amount;
            }
            return pool;
        }

        /// <summary>
        /// The inverse of ReadPool, also in invariant culture. Zero and negative entries are left
        /// out, so a spent pool is written as "".
        /// </summary>
        internal static string WritePool(Dictionary<string, int> pool)
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, int> pair in pool)
            {
                if (pair.Value <= 0)
                {
                    continue;
                }
                if (sb.Length > 0)
                {
                    sb.Append(';');
                }
                sb.Append(pair.Key).Append(':').Append(pair.Value.ToString(CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Adds into the dictionary it is given, so calling it for each piece totals a whole stage
        /// or build. Items are keyed by the resource's GameObject name, the same key the pool uses.
        /// </summary>
        internal static void AddNeeds(Piece piece, Dictionary<string, int> needs)
        {
            foreach (Piece.Requirement requirement in piece.m_resources)
            {
                if (requirement?.m_resItem == null || requirement.m_amount <= 0)
                {
                    continue;
                }
                string item = requirement.m_resItem.gameObject.name;
                int existing;
                needs.TryGetValue(item, out existing);
                needs[item] = existing + requirement.m_amount;
            }
        }

        // A station some of the stage's pieces need that no one out here has, so the stage cannot
        // be raised however much is delivered.  Null when there is nothing to say.
        internal static string MissingStation(Piece piece)
        {
            // A station is reported only when the piece needs one and none is in build range of
            // that piece.
            CraftingStation station = piece != null ? piece.m_craftingStation : null;
            if (station == null || CraftingStation.HaveBuildStationInRange(station.m_name, piece.transform.position) != null)
            {
                return null;
            }
            // While the TeleportAll global key is set, no missing station is reported.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.TeleportAll))
            {
                return null;
            }
            return station.m_name;
        }

        // Which raising a plan's height counts towards, given the span of the whole build, in
        // even quarters of that span.
        internal static int StageOf(float y, float low, float high)
        {
            // Example: low 0 and high 8 give span 8. A piece at y 3 falls in floor(3/8*4) = stage
            // 1, and one at y 8 gives 4, clamped to 3. The 0.5 floor on span keeps a flat build
            // from dividing by zero, and puts all its pieces in stage 0.
            float span = Mathf.Max(0.5f, high - low);
            return Mathf.Clamp(Mathf.FloorToInt((y - low) / span * Stages), 0, Stages - 1);
        }

        internal static string Localize(string text)
        {
            // Returns the text untouched when no localization instance exists yet.
            return Localization.instance != null ? Localization.instance.Localize(text) : text;
        }

        internal static string Named(string prefab)
        {
            return Forge.Shown(prefab);
        }

        // The whole finished build, where the site being placed would lay it out.  A preview shown
        // before is hidden once another one, or none, takes its place.
        internal static void ShowPreview(Player player, GameObject ghost)
        {
            // A preview is built only for a selected site prefab while sites are on and the
            // placement ghost is active. If a sheet cannot be had, null is stored, and the preview
            // == null check retries it next time.
            Piece selected = player != null ? player.GetSelectedPiece() : null;
            string prefab = selected != null ? selected.gameObject.GetPrefabName() : null;
            GameObject preview = null;
            Kind kind;
            if (On && ghost != null && ghost.activeSelf && prefab != null &&
                ByPrefab.TryGetValue(prefab, out kind))
            {
                if (!Previews.TryGetValue(prefab, out preview) || preview == null)
                {
                    Blueprints.Sheet sheet = SheetOf(prefab);
                    preview = sheet != null
                        ? Blueprints.MakePreview(sheet, "CysaRa_SitePreview", Tints)
                        : null;
                    Previews[prefab] = preview;
                }
                if (preview != null)
                {
                    Vector3 origin;
                    Quaternion rotation;
                    // Placed from the ghost's pose through the same Lay that TryLay uses, so the
                    // preview sits where the placed post will lay its plan.
                    Lay(ghost.transform.position, ghost.transform.rotation, SheetOf(prefab), out origin, out rotation);
                    preview.transform.SetPositionAndRotation(origin, rotation);
                    if (!preview.activeSelf)
                    {
                        preview.SetActive(true);
                    }
                }
            }

            // If nothing was shown this time, preview is null, so the last shown preview is
            // hidden.
            if (_shownPreview != null && _shownPreview != preview && _shownPreview.activeSelf)
            {
                _shownPreview.SetActive(false);
            }
            _shownPreview = preview;
        }

        /// <summary>
        /// Shows a header, then the laying or finished notice, or else the current stage with each
        /// needed item as pooled/needed. A missing station is shown in red, followed by the use-key
        /// prompt.
        /// </summary>
        internal static string Describe(SiteBoard board, Player player)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<color=#8CC4FF>").Append(Loc.T("site_title")).Append("</color>: ")
              .Append(Localize(Loc.Token(TokenOf(board.PrefabName))));

            if (!board.Laid)
            {
                sb.Append('\n').Append(Loc.T("site_laying"));
                return sb.ToString();
            }
            if (board.Done)
            {
                sb.Append('\n').Append(Loc.T("site_done"));
                return sb.ToString();
            }

            int stage;
            Dictionary<string, int> needs;
            Dictionary<string, int> pool;
            string station;
            board.Outlook(out stage, out needs, out pool, out station);

            sb.Append('\n').Append(Loc.T("site_stage", stage + 1, Stages));

            List<string> parts = new List<string>();
            foreach (KeyValuePair<string, int> pair in needs)
            {
                int have;
                pool.TryGetValue(pair.Key, out have);
                // The shown amount is capped at the need, so a surplus never reads higher.
                // Example: pool Wood 12 and need 8 show "8/8" in green.
                int shown = Mathf.Min(have, pair.Value);
                string entry = shown.ToString(CultureInfo.InvariantCulture) + "/" +
                               pair.Value.ToString(CultureInfo.InvariantCulture) + " " + Named(pair.Key);
                parts.Add(shown >= pair.Value ? "<color=#9fdc6a>" + entry + "</color>" : entry);
            }
            if (parts.Count > 0)
            {
                sb.Append("\n<size=16>").Append(Loc.T("site_needs", string.Join(", ", parts.ToArray()))).Append("</size>");
            }
            if (station != null)
            {
                sb.Append("\n<size=16><color=#E0533A>").Append(Loc.T("site_station", Localize(station))).Append("</color></size>");
            }

            sb.Append("\n[<color=yellow><b>").Append(Localize("$KEY_Use")).Append("</b></color>] ")
              .Append(Loc.T("site_bring"));
            sb.Append("\n<size=14><color=#9A9187>").Append(Loc.T("site_anyone")).Append("</color></size>");
            return sb.ToString();
        }

        internal static bool Deliver(SiteBoard board, Player player)
        {
            // Deliveries are refused before the plan is laid, after the build is done, and where
            // the private-area access check fails.
            if (board == null || player == null || !board.Laid || board.Done)
            {
                return false;
            }
            if (!PrivateArea.CheckAccess(board.transform.position, 0f, true, false))
            {
                return false;
            }

            // What is owed covers the whole build less the pool, not only the current stage. That
            // bounds how much is ever taken from the player.
            Dictionary<string, int> outstanding = board.Outstanding();
            Inventory inventory = player.GetInventory();
            Dictionary<string, int> brought = new Dictionary<string, int>(StringComparer.Ordinal);
            List<string> names = new List<string>();

            foreach (KeyValuePair<string, int> pair in outstanding)
            {
                if (pair.Value <= 0)
                {
                    continue;
                }
                // Owed items are keyed by prefab name. Forge.SharedName gives the name the
                // inventory and chest calls use, and an item it cannot resolve is skipped.
                string item = Forge.SharedName(pair.Key);
                if (item == null)
                {
                    continue;
                }

                int want = pair.Value;
                // The player's own inventory is used first, then nearby chests for the rest when
                // that setting is on. Example: owing Wood 10 with 4 in hand and 3 taken from
                // chests leaves want 3, so gave is 7.
                int fromHand = Mathf.Min(want, inventory?.CountItems(item) ?? 0);
                if (fromHand > 0)
                {
                    inventory.RemoveItem(item, fromHand);
                    want -= fromHand;
                }
                if (want > 0 && FromChests)
                {
                    want -= CraftReserve.Take(board.transform.position, Plugin.ChestSearchRange.Value, item, want);
                }

                int gave = pair.Value - want;
                if (gave > 0)
                {
                    brought[pair.Key] = gave;
                    names.Add(gave.ToString(CultureInfo.InvariantCulture) + " " + Named(pair.Key));
                }
            }

            // When nothing could be taken, the player is told so and false is returned without any
            // RPC.
            if (brought.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("site_nothing_needed"));
                return false;
            }

            // Pooled before the pieces are raised, so however the raising is then decided each
            // peer reads the same balance and the same pieces have enough.
            board.Give(WritePool(brought));
            player.Message(MessageHud.MessageType.TopLeft, Loc.T("site_brought", string.Join(", ", names.ToArray())));
            return true;
        }

        private sealed class Kind
        {
            internal string Prefab;
            internal string Sketch;
            internal string Token;
            internal RequirementConfig[] Cost;
        }
    }

    // The post a site hangs on.  Owns every job that reaches the rest of the pieces, while
    // everyone else's hammer can still put materials in.
    internal sealed class SiteBoard : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// _nextStep throttles Update to one step a second. _laying is set from a successful
        /// StartSite until Finished runs. _id caches the site id once the ZDO holds one.
        /// </summary>
        private ZNetView _view;
        private Piece _piece;
        private float _nextStep;
        private bool _laying;
        private string _id;

        internal string PrefabName
        {
            get { return gameObject.GetPrefabName(); }
        }

        internal bool Valid
        {
            get { return _view != null && _view.IsValid(); }
        }

        internal string Id
        {
            get
            {
                // Re-read from the ZDO until a non-empty id appears. After that, the cached value
                // is returned without reading again.
                if (_id == null && Valid)
                {
                    string site = _view.GetZDO().GetString(BuildSites.IdKey, "");
                    if (!string.IsNullOrEmpty(site))
                    {
                        _id = site;
                    }
                }
                return _id;
            }
        }

        internal bool Laid
        {
            // Both flags read false while the view is invalid.
            get { return Valid && _view.GetZDO().GetBool(BuildSites.LaidKey, false); }
        }

        internal bool Done
        {
            get { return Valid && _view.GetZDO().GetBool(BuildSites.DoneKey, false); }
        }

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            _piece = GetComponent<Piece>();
            // The RPC is registered only when the view has a ZDO.
            if (_view != null && _view.GetZDO() != null)
            {
                _view.Register<string>(BuildSites.GiveRpc, RPC_Give);
            }
        }

        /// <summary>
        /// The Contains check keeps the list free of duplicates when a post is enabled more than
        /// once.
        /// </summary>
        private void OnEnable()
        {
            if (!BuildSites.Boards.Contains(this))
            {
                BuildSites.Boards.Add(this);
            }
        }

        private void OnDisable()
        {
            BuildSites.Boards.Remove(this);
        }

        private void Update()
        {
            if (!Valid || Time.time < _nextStep || !BuildSites.On)
            {
                return;
            }
            // Every peer advances the timer, but only the owner goes on to act, so a site is
            // driven from one place.
            _nextStep = Time.time + 1f;

            if (!_view.IsOwner())
            {
                return;
            }

            // The id comes first, because laying tags each planned piece with it and stepping
            // finds pieces by it.
            if (Id == null && !Done)
            {
                if (!Settle())
                {
                    return;
                }
            }

            if (!Laid)
            {
                TryLay();
                return;
            }
            if (!Done)
            {
                Step();
            }
        }

        // The board that belongs to a build that already exists is the one its plan sits under;
        // chosen only once nothing else could be, because an id once taken is the only thing that
        // stops a second board in the same clearing from claiming the same finished build.
        private bool Settle()
        {
            // An existing build nearby is adopted first. With no match, an already-laid post waits
            // and retries next tick. An unlaid post takes a fresh 32-digit hex Guid as its id.
            string adopted = BuildSites.Adopt(this);
            if (adopted == null)
            {
                if (Laid)
                {
                    return false;
                }
                adopted = Guid.NewGuid().ToString("N");
            }
            _view.GetZDO().Set(BuildSites.IdKey, adopted);
            _id = adopted;
            return true;
        }

        private void TryLay()
        {
            Player player = Player.m_localPlayer;
            // Laying starts only on the client of the player who placed the post, and only when it
            // is also the owner, since Update checked ownership. It waits while a laying job is
            // running or Blueprints reports busy.
            if (_laying || player == null || _piece == null || _piece.GetCreator() != player.GetPlayerID() ||
                Blueprints.Busy)
            {
                return;
            }
            Blueprints.Sheet sheet = BuildSites.SheetOf(PrefabName);
            if (sheet == null)
            {
                return;
            }
            Vector3 origin;
            Quaternion rotation;
            BuildSites.Lay(transform.position, transform.rotation, sheet, out origin, out rotation);

            string site = Id;
            // StartSite gets the post's id and Finished as its callback. _laying stays set until
            // the callback arrives, so a slow job is not started twice.
            if (Blueprints.StartSite(sheet, origin, rotation, site, Finished))
            {
                _laying = true;
                player.Message(MessageHud.MessageType.TopLeft,
                    Loc.T("site_laid", BuildSites.Localize(Loc.Token(BuildSites.TokenOf(PrefabName)))));
            }
        }

        /// <summary>
        /// Ownership is claimed again if it moved during the job, before LaidKey is written.
        /// </summary>
        private void Finished(int placed)
        {
            _laying = false;
            if (Valid)
            {
                if (!_view.IsOwner())
                {
                    _view.ClaimOwnership();
                }
                _view.GetZDO().Set(BuildSites.LaidKey, true);
            }
            Plugin.Log.LogInfo("Laid out a " + PrefabName + " construction site with " + placed + " planned pieces.");
        }

        /// <summary>
        /// Gives the lowest and highest y over the pieces. Callers pass a non-empty list; an empty
        /// one would leave MaxValue and MinValue.
        /// </summary>
        private void Lowest(List<Piece> pieces, out float low, out float high)
        {
            low = float.MaxValue;
            high = float.MinValue;
            foreach (Piece piece in pieces)
            {
                float y = piece.transform.position.y;
                low = Mathf.Min(low, y);
                high = Mathf.Max(high, y);
            }
        }

        // Where the build is, which stage holds its lowest still-unbuilt pieces, what raising that
        // stage needs, and what the pool already holds.
        internal void Outlook(out int stage, out Dictionary<string, int> needs,
            out Dictionary<string, int> pool, out string station)
        {
            // Both extremes are taken over all of the site's pieces, built or not. The bands
            // therefore stay put as plans are completed.
            pool = BuildSites.ReadPool(Valid ? _view.GetZDO().GetString(BuildSites.PoolKey, "") : "");
            needs = new Dictionary<string, int>(StringComparer.Ordinal);
            stage = 0;
            station = null;

            List<Piece> pieces = BuildSites.PiecesOf(this);
            if (pieces.Count == 0)
            {
                return;
            }
            float low;
            float high;
            Lowest(pieces, out low, out high);

            // The stage is the lowest band that still holds a plan. Example: with band 0 built and
            // plans left in bands 1 and 2, the stage is 1. With no plan left, it reads as the last
            // stage and needs stay empty.
            stage = BuildSites.Stages;
            foreach (Piece piece in pieces)
            {
                if (Plans.IsPlan(piece))
                {
                    stage = Mathf.Min(stage, BuildSites.StageOf(piece.transform.position.y, low, high));
                }
            }
            if (stage >= BuildSites.Stages)
            {
                stage = BuildSites.Stages - 1;
                return;
            }

            // Needs total the plans of that band only. Station reports the first missing station
            // found among them.
            foreach (Piece piece in pieces)
            {
                if (!Plans.IsPlan(piece) || BuildSites.StageOf(piece.transform.position.y, low, high) != stage)
                {
                    continue;
                }
                BuildSites.AddNeeds(piece, needs);
                if (station == null)
                {
                    station = BuildSites.MissingStation(piece);
                }
            }
        }

        // What is still owed towards the whole build, i.e. the cost of every unbuilt piece minus
        // what is pooled.
        internal Dictionary<string, int> Outstanding()
        {
            // Example: unbuilt plans need Wood 20 and the pool holds 12, so 8 is owed. An item the
            // pool fully covers is left out entirely.
            Dictionary<string, int> pool = BuildSites.ReadPool(Valid ? _view.GetZDO().GetString(BuildSites.PoolKey, "") : "");
            Dictionary<string, int> needs = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (Piece piece in BuildSites.PiecesOf(this))
            {
                if (Plans.IsPlan(piece))
                {
                    BuildSites.AddNeeds(piece, needs);
                }
            }

            Dictionary<string, int> owed = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, int> pair in needs)
            {
                int have;
                pool.TryGetValue(pair.Key, out have);
                if (pair.Value > have)
                {
                    owed[pair.Key] = pair.Value - have;
                }
            }
            return owed;
        }

        private void Step()
        {
            List<Piece> pieces = BuildSites.PiecesOf(this);
            bool anyLeft = false;
            foreach (Piece piece in pieces)
            {
                if (Plans.IsPlan(piece))
                {
                    anyLeft = true;
                    break;
                }
            }
            // With no plans left, a site that has pieces is marked done.
            if (!anyLeft)
            {
                // An empty list reads as "waiting", so only a site whose pieces are all built
                // counts as finished.
                if (pieces.Count > 0)
                {
                    _view.GetZDO().Set(BuildSites.DoneKey, true);
                    Plugin.Log.LogInfo("A " + PrefabName + " construction site is finished.");
                }
                return;
            }

            int stage;
            Dictionary<string, int> needs;
            Dictionary<string, int> pool;
            string station;
            Outlook(out stage, out needs, out pool, out station);
            // A missing station holds the stage back whatever has been pooled.
            if (station != null)
            {
                return;
            }

            // A stage is raised only when the pool covers every one of its needs. Otherwise
            // nothing is spent.
            foreach (KeyValuePair<string, int> pair in needs)
            {
                int have;
                pool.TryGetValue(pair.Key, out have);
                if (have < pair.Value)
                {
                    return;
                }
            }
            foreach (KeyValuePair<string, int> pair in needs)
            {
                // Every key exists here, because the check above found the pool holding at least
                // each positive need.
                pool[pair.Key] -= pair.Value;
            }
            // The spent pool is written before any piece is completed.
            _view.GetZDO().Set(BuildSites.PoolKey, BuildSites.WritePool(pool));

            float low;
            float high;
            Lowest(pieces, out low, out high);
            int raised = 0;
            // Every plan in the chosen band is completed in this one pass.
            foreach (Piece piece in pieces)
            {
                if (Plans.IsPlan(piece) && BuildSites.StageOf(piece.transform.position.y, low, high) == stage)
                {
                    Plans.Complete(piece);
                    raised++;
                }
            }
            Plugin.Log.LogInfo("A " + PrefabName + " construction site raised stage " + (stage + 1) + " with " + raised + " pieces.");
        }

        /// <summary>
        /// Sends the delivered amounts as pool text. The handler acts only on the owner, who merges
        /// them into the shared pool.
        /// </summary>
        internal void Give(string given)
        {
            if (Valid)
            {
                _view.InvokeRPC(BuildSites.GiveRpc, new object[] { given });
            }
        }

        private void RPC_Give(long sender, string given)
        {
            if (!Valid || !_view.IsOwner())
            {
                return;
            }
            // The owner merges the delivery into the stored pool by item and writes it back. It is
            // the only place outside Step that grows the pool.
            Dictionary<string, int> pool = BuildSites.ReadPool(_view.GetZDO().GetString(BuildSites.PoolKey, ""));
            foreach (KeyValuePair<string, int> pair in BuildSites.ReadPool(given))
            {
                int existing;
                pool.TryGetValue(pair.Key, out existing);
                pool[pair.Key] = existing + pair.Value;
            }
            _view.GetZDO().Set(BuildSites.PoolKey, BuildSites.WritePool(pool));
            // Acted on here rather than waiting out the pause, so bringing the last of what a
            // stage needs finishes on the spot.
            _nextStep = 0f;
        }

        // What is pooled is dropped at the post and the pool cleared, so nothing given towards a
        // building that is no longer standing is quietly kept.
        internal void Refund()
        {
            // Drops each pooled item as stacks no larger than the item's max stack size, one metre
            // above the post. Example: Wood 120 with a max of 50 drops 50, 50 and 20. Items with
            // no prefab are skipped, and the pool is cleared in every case.
            if (!Valid || ObjectDB.instance == null)
            {
                return;
            }
            Dictionary<string, int> pool = BuildSites.ReadPool(_view.GetZDO().GetString(BuildSites.PoolKey, ""));
            foreach (KeyValuePair<string, int> pair in pool)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(pair.Key);
                if (prefab == null)
                {
                    continue;
                }
                int left = pair.Value;
                while (left > 0)
                {
                    ItemDrop drop = UnityEngine.Object.Instantiate(prefab, transform.position + Vector3.up, Quaternion.identity).GetComponent<ItemDrop>();
                    if (drop == null)
                    {
                        break;
                    }
                    drop.SetStack(Mathf.Min(left, drop.m_itemData.m_shared.m_maxStackSize));
                    ItemDrop.OnCreateNew(drop, false);
                    left -= drop.m_itemData.m_stack;
                }
            }
            _view.GetZDO().Set(BuildSites.PoolKey, "");
        }

        public string GetHoverText()
        {
            // While sites are off, the hover text shows only the site's name and the off notice.
            if (!BuildSites.On)
            {
                return BuildSites.Localize(Loc.Token(BuildSites.TokenOf(PrefabName))) + "\n" + Loc.T("site_off");
            }
            Player player = Player.m_localPlayer;
            return player != null ? BuildSites.Describe(this, player) : "";
        }

        public string GetHoverName()
        {
            return BuildSites.Localize(Loc.Token(BuildSites.TokenOf(PrefabName)));
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        /// <summary>
        /// Holding the key does nothing, and only the local player can deliver.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || user == null || user != Player.m_localPlayer || !BuildSites.On)
            {
                return false;
            }
            return BuildSites.Deliver(this, Player.m_localPlayer);
        }

        /// <summary>
        /// Items cannot be used on the post.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }
    }
}
