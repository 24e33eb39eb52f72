/*
 * Saves built pieces from a marked box or a circle around the player to a JSON file, and puts
 * saved blueprints back down in the world as real pieces or as plans. Saving runs from the
 * console: the pieces are collected (InBox or InRadius), recorded relative to their footprint
 * (Capture, Tidy) and written by ToJson. Placing loads a .blueprint or .vbuild file (Load), builds
 * a tinted preview that follows the aim each Tick, and on Confirm starts a Job. StepJob then feeds
 * its parts through the game's PlacePiece over several frames. All state is static and shared, and
 * only one Job exists at a time, whether it came from the player or from StartSite.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace CysaRa.Content
{
    // Blueprints are groups of built pieces saved to a file that can be shared, and put down again
    // elsewhere, either as finished pieces or as plans. They are put down a few pieces per frame
    // through the game's own placement.
    //
    // Usage: mark the two corners of the area with the select key (the message says how many pieces
    // are in it), then type "blueprint save <name>", or "blueprint save <name> <metres>" for a circle
    // around you. "blueprint place <name>" shows a preview to aim, turn and put down.
    // "blueprint place <name> plan" or "blueprint place <name> real" overrides the default for one
    // placement. "blueprint list", "blueprint cancel" and "blueprint clear" do what they say.
    internal static class Blueprints
    {
        /// <summary>
        /// Enabled gates every use through Allowed, and MaxPieces feeds Limit, which caps both
        /// saving and placing.
        /// </summary>
        internal static Synced<bool> Enabled;
        internal static Synced<int> MaxPieces;

        /// <summary>
        /// Both keys are read through Down, which treats an unbound key (MainKey None) as never
        /// pressed.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> SelectKey;
        internal static ConfigEntry<KeyboardShortcut> PlaceKey;

        private const float BoxHeight = 30f;     // how high above the higher corner the area reaches
        private const float MaxRadius = 64f;     // how far out a circular blueprint can be saved from
        private const int PerFrame = 20;         // pieces put down per frame while placing, so a big
                                                 // blueprint does not hang the client for a second

        private static Dictionary<string, Piece> _buildable;   // every piece a tool can build,
        /// <summary>
        /// Starts at -1 so the first Buildable call always builds the table, since an item count is
        /// never negative.
        /// </summary>
        private static int _buildableItems = -1;               // found again when the items change
        /// <summary>
        /// Zero means the mask has not been built yet; Aim fills it on first use.
        /// </summary>
        private static int _aimMask;

        // The area being marked out by hand.
        private static Vector3? _markA;
        /// <summary>
        /// _markA set with _markB null means only the first corner is marked; both set means the
        /// area is complete and ready to save.
        /// </summary>
        private static Vector3? _markB;
        /// <summary>
        /// The outline object and its renderer are created on first draw by DrawBox and then only
        /// shown or hidden, never destroyed.
        /// </summary>
        private static GameObject _lines;
        private static LineRenderer _line;
        private static Material _lineMaterial;

        // Whether a blueprint has been chosen and its preview is being aimed.
        internal static bool Placing
        {
            get { return _placing != null; }
        }

        /// <summary>
        /// The loaded blueprint being aimed. Confirm keeps it set, so the same preview can be put
        /// down again once the job ends.
        /// </summary>
        private static Sheet _placing;
        private static bool _asPlans;
        /// <summary>
        /// Preview turn in degrees (0 to 360) and height offset in metres (-10 to 10), both changed
        /// by the scroll wheel in PlacementInput.
        /// </summary>
        private static float _yaw;
        private static float _lift;
        private static GameObject _preview;
        private static readonly Color Tint = new Color(0.55f, 0.75f, 1f, 0.6f);
        /// <summary>
        /// Cache of tinted material copies for the placing preview, keyed by the source material;
        /// StopPlacing destroys every copy and empties it.
        /// </summary>
        private static readonly Dictionary<Material, Material> Tinted = new Dictionary<Material, Material>();
        private static readonly Color Blue = new Color(0.55f, 0.75f, 1f, 0.9f);  // the marked area
        /// <summary>
        /// Reused by WhyNot for its overlap search and cleared before and after each use, so it
        /// never holds pieces between calls.
        /// </summary>
        private static readonly List<Piece> Near = new List<Piece>();

        /// <summary>
        /// The one placement in progress, or null. Begin, Confirm and StartSite all refuse to start
        /// another while it is set.
        /// </summary>
        private static Job _job;
        private static string _last;                  // the last blueprint saved or placed, for the place key
        // Set while a blueprint piece is being placed, so the piece that gets placed can be handed
        // back through Spawned.
        internal static bool Spawning;
        /// <summary>
        /// Read and cleared by StepJob straight after each PlacePiece call; null afterwards means
        /// the piece did not come into being.
        /// </summary>
        internal static Piece Spawned;

        // Where blueprints are kept. Present directly under BepInEx/config, so it is easy to find
        // and to send to someone.
        internal static string Folder
        {
            get { return Path.Combine(Paths.ConfigPath, "cysara-blueprints"); }
        }

        // Anyone may save and use blueprints unless the admin has switched it off.
        internal static bool Allowed
        {
            // Null Enabled counts as off, so nothing works before the setting exists.
            get { return Enabled != null && Enabled.Value; }
        }

        internal static void Register()
        {
            try
            {
                // Registers the "blueprint" command, whose Run forwards every argument list to the
                // static Run below.
                CommandManager.Instance.AddConsoleCommand(new Command());
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not add the blueprint console command, so blueprints can " +
                                      "only be placed with the place key this session: " + ex.Message);
            }
        }

        // Called every frame for the local player: carries on with a placement in progress, keeps the
        // preview and the marked area up to date and handles the two keys.
        internal static void Tick(Player player)
        {
            if (!Allowed)
            {
                // When blueprints are switched off, a site job still runs to its end, so a site
                // build that has begun is completed rather than left half built.
                if (_job != null && _job.Site != null)
                {
                    StepJob(player);
                    return;
                }
                // A player placement, preview or marked area is dropped at once when switched off;
                // a running non-site job is discarded without a report.
                if (_placing != null || _markA != null || _job != null)
                {
                    _job = null;
                    _markA = null;
                    _markB = null;
                    StopPlacing();
                    HideBox();
                }
                return;
            }

            // The job advances first, so pieces keep going down even while the player is aiming a
            // new preview or marking an area.
            StepJob(player);
            // The preview is dropped if it has been destroyed, the player died, or the hammer was
            // put away, since it can only be aimed in place mode.
            if (_placing != null && (_preview == null || player.IsDead() || !player.InPlaceMode()))
            {
                StopPlacing();
                player.Message(MessageHud.MessageType.TopLeft, Loc.T("blueprints_cancelled"));
            }
            if (_placing != null)
            {
                MovePreview(player);
            }
            // Drawn every frame so the outline's loose corner follows the aim until the second
            // corner is set.
            DrawBox(player);

            bool select = Down(SelectKey);
            bool place = Down(PlaceKey);
            // Keys do nothing while a menu, console, chat or the build menu has focus, so typing a
            // name in chat cannot mark corners.
            if ((!select && !place) || Blocked())
            {
                return;
            }
            // Both keys can act in the same frame; select is handled first.
            if (select)
            {
                Mark(player);
            }
            // The place key toggles: it cancels an active preview, otherwise reopens the last
            // blueprint saved or placed, with the mode chosen by default.
            if (place)
            {
                if (_placing != null)
                {
                    StopPlacing();
                    player.Message(MessageHud.MessageType.TopLeft, Loc.T("blueprints_cancelled"));
                    return;
                }
                if (_last != null)
                {
                    Begin(player, _last, null);
                    return;
                }
                player.Message(MessageHud.MessageType.TopLeft, Loc.T("blueprints_none_yet"));
            }
        }

        // While a blueprint is being placed: the scroll wheel turns it (or raises and lowers it with
        // the alternative place button held), attack puts it down and remove cancels it.
        internal static void PlacementInput(Player player)
        {
            // Scrolling and clicking belong to the build menu while it is open.
            if (Hud.IsPieceSelectionVisible())
            {
                return;
            }

            float scroll = ZInput.GetMouseScrollWheel();
            if (Mathf.Abs(scroll) > 0.01f)
            {
                // Holding the alternative place button turns scrolling into lift: each notch moves
                // 0.25 m, clamped to 10 m either way.
                if (Keys.Button("AltPlace"))
                {
                    _lift = Mathf.Clamp(_lift + Mathf.Sign(scroll) * 0.25f, -10f, 10f);
                }
                else
                {
                    // Repeat wraps the turn: at 350 degrees a 22.5 degree step gives 372.5, stored
                    // as 12.5.
                    _yaw = Mathf.Repeat(_yaw + Mathf.Sign(scroll) * Step(), 360f);
                }
            }

            // Attack ends the handling for this frame, so a confirm and a cancel cannot both
            // happen at once.
            if (Keys.ButtonDown("Attack"))
            {
                Confirm(player);
                return;
            }
            if (Keys.ButtonDown("Remove"))
            {
                StopPlacing();
                player.Message(MessageHud.MessageType.TopLeft, Loc.T("blueprints_cancelled"));
            }
        }

        // How far one scroll turns the preview: the free rotation step when that is on, otherwise
        // the usual 22.5 degrees.
        private static float Step()
        {
            if (Plugin.FreeRotationEnabled != null && Plugin.FreeRotationEnabled.Value && Plugin.RotationStep != null)
            {
                // The configured step is kept between 1 and 90 degrees, so a setting of 0 still
                // turns by 1 degree and 180 by 90.
                return Mathf.Clamp(Plugin.RotationStep.Value, 1f, 90f);
            }
            return 22.5f;
        }

        // The keys are ignored while a menu, the console, the chat or the piece selection is open.
        private static bool Blocked()
        {
            return Ui.Busy() || Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus()) ||
                   Hud.IsPieceSelectionVisible();
        }

        private static bool Down(ConfigEntry<KeyboardShortcut> entry)
        {
            // Null entries and unbound keys count as not pressed.
            return entry != null && entry.Value.MainKey != KeyCode.None && Shortcuts.Down(entry.Value);
        }

        // A line in the console and a message on screen, so it is seen whether the console is open
        // or not.
        private static void Say(string text)
        {
            if (Console.instance != null)
            {
                // Printed to the console and shown on screen as well.
                Console.instance.Print(text);
            }

            Player player = Player.m_localPlayer;
            if (player != null)
            {
                player.Message(MessageHud.MessageType.TopLeft, text);
            }
        }

        // ------------------------------------------------------------------------------------------
        // Console.

        // The single place the command comes in. An unrecognised word gets the usage line.
        private static void Run(string[] args)
        {
            // Every subcommand, list included, is refused while blueprints are switched off.
            if (!Allowed)
            {
                Say(Loc.T("blueprints_off"));
                return;
            }

            // Only the first word is lowered; the name and the radius or mode are passed on as
            // typed. No arguments at all gives the usage text.
            string word = args != null && args.Length > 0 ? args[0].ToLowerInvariant() : "";
            Player player = Player.m_localPlayer;

            // Listing only reads files, so it runs before the player check and works with no world
            // loaded.
            if (word == "list")
            {
                List();
                return;
            }
            if (word != "save" && word != "place" && word != "cancel" && word != "clear")
            {
                Say(Loc.T("blueprints_usage"));
                return;
            }

            if (player == null)
            {
                Say(Loc.T("blueprints_no_world"));
                return;
            }

            // "clear" reaches the default branch, because every other word has already been
            // handled or rejected above.
            switch (word)
            {
                case "save":
                    if (args.Length < 2)
                    {
                        Say(Loc.T("blueprints_usage"));
                        return;
                    }
                    // A third word is taken as a radius; any further words are ignored.
                    Save(player, args[1], args.Length > 2 ? args[2] : null);
                    break;
                case "place":
                    if (args.Length < 2)
                    {
                        Say(Loc.T("blueprints_usage"));
                        return;
                    }
                    Begin(player, args[1], args.Length > 2 ? args[2] : null);
                    break;
                case "cancel":
                    StopPlacing();
                    Say(Loc.T("blueprints_cancelled"));
                    break;
                default:
                    _markA = null;
                    _markB = null;
                    HideBox();
                    Say(Loc.T("blueprints_cleared"));
                    break;
            }
        }

        // ------------------------------------------------------------------------------------------
        // Marking the area.

        // Where the player is pointing, up to 100 metres away: the main camera's ray against the
        // usual building and ground layers.
        private static bool Aim(Player player, out Vector3 point)
        {
            point = Vector3.zero;
            // The ray starts at the game camera rather than at the player, so in third person it
            // goes from behind the character along the view.
            if (player == null || GameCamera.instance == null)
            {
                return false;
            }

            if (_aimMask == 0)
            {
                _aimMask = LayerMask.GetMask("Default", "static_solid", "Default_small",
                    "piece", "piece_nonsolid", "terrain", "vehicle");
            }

            Transform cam = GameCamera.instance.transform;
            RaycastHit hit;
            // A miss within 100 m leaves point at zero and returns false, and callers then ignore
            // the point.
            if (!Physics.Raycast(cam.position, cam.forward, out hit, 100f, _aimMask))
            {
                return false;
            }

            point = hit.point;
            return true;
        }

        private static void Mark(Player player)
        {
            Vector3 point;
            if (!Aim(player, out point))
            {
                player.Message(MessageHud.MessageType.TopLeft, Loc.T("blueprints_aim"));
                return;
            }

            // Presses cycle: the first sets corner A, the second sets B and reports the piece
            // count, and a third starts over with a new A.
            if (_markA == null || _markB != null)
            {
                _markA = point;
                _markB = null;
                player.Message(MessageHud.MessageType.TopLeft, Loc.T("blueprints_mark_first"));
            }
            else
            {
                _markB = point;
                // The count uses the same filter as saving, so the number shown is what a box save
                // would record.
                int count = InBox(_markA.Value, _markB.Value).Count;
                player.Message(MessageHud.MessageType.TopLeft,
                    Loc.T("blueprints_mark_second", count));
            }
        }

        // The pieces inside the marked area: everything between the two corners, from a metre below
        // the lower of them up to BoxHeight above the higher of them.
        private static List<Piece> InBox(Vector3 a, Vector3 b)
        {
            // Example: corners (0,5,0) and (10,7,4) give min (-0.25,4,-0.25) and max
            // (10.25,37,4.25); the 0.25 m margin keeps pieces sitting exactly on the edge.
            Vector3 min = new Vector3(Mathf.Min(a.x, b.x) - 0.25f,
                                      Mathf.Min(a.y, b.y) - 1f,
                                      Mathf.Min(a.z, b.z) - 0.25f);
            Vector3 max = new Vector3(Mathf.Max(a.x, b.x) + 0.25f,
                                      Mathf.Max(a.y, b.y) + BoxHeight,
                                      Mathf.Max(a.z, b.z) + 0.25f);

            List<Piece> found = new List<Piece>();
            // The search radius reaches from the box's middle to its corners plus a metre; the
            // exact box test below then throws out anything beyond the box.
            Piece.GetAllPiecesInRadius((min + max) * 0.5f, Vector3.Distance(min, max) * 0.5f + 1f, found);

            List<Piece> inside = new List<Piece>();
            foreach (Piece piece in found)
            {
                if (piece == null)
                {
                    continue;
                }
                Vector3 p = piece.transform.position;
                if (p.x < min.x || p.x > max.x || p.y < min.y || p.y > max.y || p.z < min.z || p.z > max.z)
                {
                    continue;
                }
                string prefab;
                // Only pieces that some tool can rebuild are counted or saved; the prefab name
                // found here is not needed.
                if (Saveable(piece, out prefab))
                {
                    inside.Add(piece);
                }
            }
            return inside;
        }

        private static List<Piece> InRadius(Vector3 centre, float radius)
        {
            List<Piece> found = new List<Piece>();
            // Unlike InBox there is no height limit, so everything the game's radius search
            // returns is kept if it can be rebuilt.
            Piece.GetAllPiecesInRadius(centre, radius, found);

            List<Piece> kept = new List<Piece>();
            foreach (Piece piece in found)
            {
                string prefab;
                if (Saveable(piece, out prefab))
                {
                    kept.Add(piece);
                }
            }
            return kept;
        }

        // Things that have no place in a blueprint - the repair and remove tools, plants, terrain
        // changes, ships and carts.
        private static bool Unwanted(Piece piece)
        {
            // Plants, ships and carts are checked on the piece's own object, terrain changers on
            // its children too.
            return piece == null || piece.m_repairPiece || piece.m_removePiece ||
                   piece.GetComponent<Plant>() != null ||
                   piece.GetComponentInChildren<TerrainModifier>() != null ||
                   piece.GetComponentInChildren<TerrainOp>() != null ||
                   piece.GetComponent<Ship>() != null || piece.GetComponent<Vagon>() != null;
        }

        // A piece that no tool can build cannot be recreated and is left out of the blueprint.
        private static bool Saveable(Piece piece, out string prefab)
        {
            prefab = null;
            if (piece == null)
            {
                return false;
            }
            ZNetView netView = piece.GetComponent<ZNetView>();
            // A piece without a valid network view is not a live, saved world object, so it is
            // left out.
            if (netView == null || !netView.IsValid() || Unwanted(piece))
            {
                return false;
            }
            prefab = Utils.GetPrefabName(piece.gameObject);
            // The prefab name is kept for the caller even when false is returned, as long as the
            // piece got this far.
            return Buildable(prefab) != null;
        }

        // The piece to place for a prefab name - found through the tools' piece tables, so it is the
        // same one the build menu uses and carries every requirement.
        private static Piece Buildable(string prefab)
        {
            if (ObjectDB.instance == null || string.IsNullOrEmpty(prefab))
            {
                return null;
            }
            // The table is rebuilt whenever the number of items changes, so tools and pieces added
            // after the first call are still found.
            if (_buildable == null || _buildableItems != ObjectDB.instance.m_items.Count)
            {
                _buildable = new Dictionary<string, Piece>(StringComparer.Ordinal);
                _buildableItems = ObjectDB.instance.m_items.Count;
                foreach (GameObject item in ObjectDB.instance.m_items)
                {
                    ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                    // Only items carrying a piece table (the build tools) contribute; every other
                    // item is skipped.
                    PieceTable table = drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null
                        ? drop.m_itemData.m_shared.m_buildPieces
                        : null;
                    if (table == null)
                    {
                        continue;
                    }
                    foreach (GameObject pieceObject in table.m_pieces)
                    {
                        Piece piece = pieceObject != null ? pieceObject.GetComponent<Piece>() : null;
                        if (piece != null && !Unwanted(piece))
                        {
                            // Keyed by the prefab object's name. When two tools list the same
                            // name, the later one in the item list wins.
                            _buildable[pieceObject.name] = piece;
                        }
                    }
                }
            }
            Piece found;
            // The found != null check also catches pieces whose objects have since been destroyed,
            // which Unity compares equal to null.
            return _buildable.TryGetValue(prefab, out found) && found != null ? found : null;
        }

        private static string CleanName(string raw)
        {
            StringBuilder sb = new StringBuilder();
            string text = (raw ?? "").Trim();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // Only letters, digits, "-" and "_" survive, so "My House!" becomes "MyHouse";
                // this keeps the name usable as a file name.
                if (char.IsLetterOrDigit(c) || c == '-' || c == '_')
                {
                    sb.Append(c);
                }
            }
            string name = sb.ToString();
            if (name.Length > 48)
            {
                name = name.Substring(0, 48);
            }
            // A name with nothing left, such as "!!!", gives null and the caller reports a bad
            // name.
            return name.Length > 0 ? name : null;
        }

        private static void Save(Player player, string rawName, string radiusText)
        {
            string name = CleanName(rawName);
            if (name == null)
            {
                Say(Loc.T("blueprints_bad_name"));
                return;
            }

            List<Piece> pieces;
            if (radiusText != null)
            {
                float radius;
                // Parsed with the invariant culture, so "12.5" is accepted but "12,5" is not;
                // anything outside 1 to 64 metres is refused.
                if (!float.TryParse(radiusText, NumberStyles.Float, CultureInfo.InvariantCulture, out radius) ||
                    radius < 1f || radius > MaxRadius)
                {
                    Say(Loc.T("blueprints_bad_radius", (int)MaxRadius));
                    return;
                }
                // A radius save is centred on the player, not on the aim, and does not need or
                // touch the marked corners.
                pieces = InRadius(player.transform.position, radius);
            }
            else
            {
                if (_markA == null || _markB == null)
                {
                    Say(Loc.T("blueprints_save_how"));
                    return;
                }
                pieces = InBox(_markA.Value, _markB.Value);
            }

            if (pieces.Count == 0)
            {
                Say(Loc.T("blueprints_nothing"));
                return;
            }

            // Over the limit nothing is saved; the list is not cut down to fit.
            int limit = Limit();
            if (pieces.Count > limit)
            {
                Say(Loc.T("blueprints_too_many", pieces.Count, limit));
                return;
            }

            Sheet sheet = Capture(pieces, name, player);
            string path = Path.Combine(Folder, name + ".blueprint");
            try
            {
                // Creates the folder on first save. WriteAllText replaces a blueprint of the same
                // name without asking.
                Directory.CreateDirectory(Folder);
                // Written without a byte order mark.
                File.WriteAllText(path, ToJson(sheet), new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                Say(Loc.T("blueprints_save_failed", name, ex.Message));
                return;
            }

            // The marks are cleared only after a successful write, so a failed save can be retried
            // with the same area.
            _last = name;
            _markA = null;
            _markB = null;
            HideBox();
            Say(Loc.T("blueprints_saved", name, sheet.Parts.Count, path));
            Plugin.Log.LogInfo("Saved blueprint " + name + " with " + sheet.Parts.Count +
                               " pieces to " + path + ".");
        }

        private static int Limit()
        {
            // Without the setting the limit is 500; a configured value is held between 1 and 5000.
            return MaxPieces != null ? Mathf.Clamp(MaxPieces.Value, 1, 5000) : 500;
        }

        // The pieces recorded relative to the middle of their footprint at the height of the lowest
        // one, turned back by the way the player faces, snapped to 90 degrees.
        private static Sheet Capture(List<Piece> pieces, string name, Player player)
        {
            // Snapped to the nearest quarter turn: facing 130 degrees gives 130/90 = 1.44, rounded
            // to 1, so 90 degrees is unwound.
            float yaw = Mathf.Round(player.transform.rotation.eulerAngles.y / 90f) * 90f;
            Quaternion unwind = Quaternion.Inverse(Quaternion.Euler(0f, yaw, 0f));

            Vector3 low = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            Vector3 high = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            foreach (Piece piece in pieces)
            {
                Vector3 p = piece.transform.position;
                low = Vector3.Min(low, p);
                high = Vector3.Max(high, p);
            }
            // Example: pieces at x 2 to 8, lowest at y 10, give a centre of x 5, y 10, so the
            // blueprint's floor sits at height zero.
            Vector3 centre = new Vector3((low.x + high.x) * 0.5f, low.y, (low.z + high.z) * 0.5f);

            Sheet sheet = new Sheet { Name = name, Creator = player.GetPlayerName() };
            foreach (Piece piece in pieces)
            {
                string prefab;
                // Saveable is asked again because it also yields the prefab name to record.
                if (!Saveable(piece, out prefab))
                {
                    continue;
                }
                Part part = new Part
                {
                    Prefab = prefab,
                    Position = unwind * (piece.transform.position - centre),
                    Rotation = unwind * piece.transform.rotation
                };
                // Sign text is read from the sign's network data so it can be written back by
                // StepJob; an empty text is not stored.
                if (piece.GetComponent<Sign>() != null)
                {
                    ZNetView netView = piece.GetComponent<ZNetView>();
                    string text = netView != null && netView.IsValid() ? netView.GetZDO().GetString(ZDOVars.s_text, "") : null;
                    part.Text = string.IsNullOrEmpty(text) ? null : text;
                }
                sheet.Parts.Add(part);
            }

            // Tidy centres again on the recorded positions, which now lie in the unwound frame,
            // and sorts the parts by height.
            Tidy(sheet);
            return sheet;
        }

        // Centred on the middle of the footprint with the lowest piece at zero, and sorted so that
        // low pieces go down first and anything built on them finds them already there.
        private static void Tidy(Sheet sheet)
        {
            // An empty sheet is left alone; the min and max start values would otherwise become
            // its centre.
            if (sheet.Parts.Count == 0)
            {
                return;
            }

            Vector3 low = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            Vector3 high = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            foreach (Part part in sheet.Parts)
            {
                low = Vector3.Min(low, part.Position);
                high = Vector3.Max(high, part.Position);
            }
            Vector3 centre = new Vector3((low.x + high.x) * 0.5f, low.y, (low.z + high.z) * 0.5f);
            foreach (Part part in sheet.Parts)
            {
                // Example: positions with x from -3 to 5 and lowest y 1 shift by (1, 1, z middle),
                // giving x from -4 to 4 and lowest y 0.
                part.Position = part.Position - centre;
            }

            // Sorted by height alone; parts at the same height may end up in any order.
            sheet.Parts.Sort(delegate(Part a, Part b) { return a.Position.y.CompareTo(b.Position.y); });
        }

        // ------------------------------------------------------------------------------------------
        // The file.
        //
        // Written as JSON so the blueprints can be shared and looked at, and read back with the small
        // reader below instead of an extra library.

        private static string Number(float value)
        {
            // Rounded to four places; anything closer to zero than that is written as 0.
            double rounded = Math.Round(value, 4);
            // Rounding a tiny negative value leaves negative zero; this replaces it with plain
            // zero.
            if (Math.Abs(rounded) < 0.00005)
            {
                rounded = 0;
            }
            // The pattern drops trailing zeros: 1.5 is written "1.5" and 2 is written "2".
            return rounded.ToString("0.####", CultureInfo.InvariantCulture);
        }

        private static string Quote(string text)
        {
            StringBuilder sb = new StringBuilder("\"");
            string s = text ?? "";
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 32)
                        {
                            sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            sb.Append(c);
                        }
                        break;
                }
            }
            return sb.Append('"').ToString();
        }

        internal static string ToJson(Sheet sheet)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{\n");
            // FromJson reads only name, creator and pieces; the format and version fields are
            // written but not checked on loading.
            sb.Append("  \"format\": \"cysara-blueprint\",\n");
            sb.Append("  \"version\": 1,\n");
            sb.Append("  \"name\": ").Append(Quote(sheet.Name)).Append(",\n");
            sb.Append("  \"creator\": ").Append(Quote(sheet.Creator)).Append(",\n");
            sb.Append("  \"pieces\": [");
            for (int i = 0; i < sheet.Parts.Count; i++)
            {
                Part part = sheet.Parts[i];
                // The comma goes before every piece except the first, so the list has no trailing
                // comma.
                sb.Append(i == 0 ? "\n" : ",\n");
                sb.Append("    { \"prefab\": ").Append(Quote(part.Prefab));
                sb.Append(", \"pos\": [").Append(Number(part.Position.x)).Append(", ")
                  .Append(Number(part.Position.y)).Append(", ").Append(Number(part.Position.z)).Append(']');
                // The quaternion is written in x, y, z, w order, the order FromJson hands to
                // Rotation.
                sb.Append(", \"rot\": [").Append(Number(part.Rotation.x)).Append(", ")
                  .Append(Number(part.Rotation.y)).Append(", ").Append(Number(part.Rotation.z)).Append(", ")
                  .Append(Number(part.Rotation.w)).Append(']');
                if (!string.IsNullOrEmpty(part.Text))
                {
                    sb.Append(", \"text\": ").Append(Quote(part.Text));
                }
                sb.Append(" }");
            }
            sb.Append("\n  ]\n}\n");
            return sb.ToString();
        }

        private static float F(object value)
        {
            // The reader returns every JSON number as a double, so a string, null or boolean in a
            // position or rotation becomes 0.
            return value is double ? (float)(double)value : 0f;
        }

        // Normalised on the way in, because a corrupt quaternion would put a piece out of line with
        // the rest of the blueprint rather than failing outright.
        private static Quaternion Rotation(float x, float y, float z, float w)
        {
            Quaternion q = new Quaternion(x, y, z, w);
            float length = Mathf.Sqrt(x * x + y * y + z * z + w * w);
            // Example: (0,0,0,2) has length 2 and becomes (0,0,0,1); all zeros or a NaN gives the
            // identity, so the piece stands unturned.
            return length < 0.0001f || float.IsNaN(length)
                ? Quaternion.identity
                : new Quaternion(q.x / length, q.y / length, q.z / length, q.w / length);
        }

        internal static Sheet FromJson(string text, string fallbackName)
        {
            // The reader compares object keys without regard to case, so "Pieces" and "NAME" are
            // found too. Only the first value in the text is read.
            Dictionary<string, object> root = new Reader(text).Value() as Dictionary<string, object>;
            if (root == null)
            {
                // Load catches this and reports it as a load failure for the named blueprint.
                throw new FormatException("it isn't a blueprint");
            }

            Sheet sheet = new Sheet
            {
                Name = root.ContainsKey("name") && root["name"] is string && ((string)root["name"]).Length > 0
                    ? (string)root["name"] : fallbackName,
                Creator = root.ContainsKey("creator") ? root["creator"] as string : ""
            };
            if (sheet.Creator == null)
            {
                sheet.Creator = "";
            }

            object pieces;
            if (!root.TryGetValue("pieces", out pieces) || !(pieces is List<object>))
            {
                // A file without a pieces array loads as an empty sheet, which Begin reports as
                // empty.
                return sheet;
            }

            foreach (object entry in (List<object>)pieces)
            {
                Dictionary<string, object> piece = entry as Dictionary<string, object>;
                object prefab;
                if (piece == null || !piece.TryGetValue("prefab", out prefab) || !(prefab is string) ||
                    ((string)prefab).Length == 0)
                {
                    // An entry without a non-empty prefab string is dropped; the rest of the list
                    // still loads.
                    continue;
                }

                Part part = new Part { Prefab = (string)prefab };
                object pos;
                // A missing or short position leaves the piece at the origin; a missing rotation
                // leaves the Part default, the identity.
                if (piece.TryGetValue("pos", out pos) && pos is List<object> && ((List<object>)pos).Count >= 3)
                {
                    List<object> p = (List<object>)pos;
                    part.Position = new Vector3(F(p[0]), F(p[1]), F(p[2]));
                }
                object rot;
                if (piece.TryGetValue("rot", out rot) && rot is List<object> && ((List<object>)rot).Count >= 4)
                {
                    List<object> r = (List<object>)rot;
                    part.Rotation = Rotation(F(r[0]), F(r[1]), F(r[2]), F(r[3]));
                }
                object text2;
                if (piece.TryGetValue("text", out text2) && text2 is string && ((string)text2).Length > 0)
                {
                    part.Text = (string)text2;
                }
                sheet.Parts.Add(part);
            }
            return sheet;
        }

        private static bool Floats(string[] fields, int start, int count, out float[] values)
        {
            values = new float[count];
            for (int i = 0; i < count; i++)
            {
                // Fails as soon as a field is missing or not a number; the values already filled
                // are then ignored by the caller.
                if (start + i >= fields.Length ||
                    !float.TryParse(fields[start + i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture,
                        out values[i]))
                {
                    return false;
                }
            }
            return true;
        }

        // The .vbuild text format: "#Name:" and "#Creator:" header lines, then one line per piece,
        // separated by ";", with the name first, three position numbers from the third field, four
        // rotation numbers after them and an optional text in the tenth field. Rows in the snap point
        // and terrain sections are skipped.
        internal static Sheet FromText(string text, string fallbackName)
        {
            Sheet sheet = new Sheet { Name = fallbackName, Creator = "" };
            string section = "";
            // Trim removes the carriage return of Windows line ends, and the byte order mark is
            // stripped from the first line.
            foreach (string raw in (text ?? "").Split('\n'))
            {
                string line = raw.Trim().TrimStart('\uFEFF');
                if (line.Length == 0)
                {
                    continue;
                }

                if (line.StartsWith("#", StringComparison.Ordinal))
                {
                    // The length test skips a bare "#Name:" line, leaving the file name in place.
                    if (line.StartsWith("#Name:", StringComparison.OrdinalIgnoreCase) && line.Length > 6)
                    {
                        sheet.Name = line.Substring(6).Trim();
                    }
                    else if (line.StartsWith("#Creator:", StringComparison.OrdinalIgnoreCase))
                    {
                        sheet.Creator = line.Substring(9).Trim();
                    }
                    // Every header line, name and creator included, becomes the current section,
                    // so snap point and terrain rows are skipped only until the next header.
                    section = line.ToLowerInvariant();
                    continue;
                }
                if (section.StartsWith("#snappoints", StringComparison.Ordinal) ||
                    section.StartsWith("#terrain", StringComparison.Ordinal))
                {
                    continue;
                }

                string[] fields = line.Split(new[] { ';' });
                // Semicolon rows need at least nine fields. Example: "wood_wall;;1;0;2;0;0;0;1"
                // gives position (1,0,2) and the identity rotation; field 1 is not used.
                if (fields.Length >= 9)
                {
                    float[] pos;
                    float[] rot;
                    if (!Floats(fields, 2, 3, out pos) || !Floats(fields, 5, 4, out rot))
                    {
                        // A semicolon row with a bad number is dropped outright and not tried
                        // again as a space-separated row.
                        continue;
                    }
                    // Quotes around the text field are removed, and a text that is empty after
                    // that is not kept.
                    string note = fields.Length > 9 && fields[9].Trim().Trim('"').Length > 0
                        ? fields[9].Trim().Trim('"') : null;
                    sheet.Parts.Add(new Part
                    {
                        Prefab = fields[0].Trim(),
                        Position = new Vector3(pos[0], pos[1], pos[2]),
                        Rotation = Rotation(rot[0], rot[1], rot[2], rot[3]),
                        Text = note
                    });
                    continue;
                }

                // Space separated: name rotation(4) position(3)
                fields = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length >= 8)
                {
                    float[] rot;
                    float[] pos;
                    if (!Floats(fields, 1, 4, out rot) || !Floats(fields, 5, 3, out pos))
                    {
                        continue;
                    }
                    sheet.Parts.Add(new Part
                    {
                        Prefab = fields[0],
                        Position = new Vector3(pos[0], pos[1], pos[2]),
                        Rotation = Rotation(rot[0], rot[1], rot[2], rot[3])
                    });
                }
            }
            return sheet;
        }

        // ".blueprint" (this mod's) and ".vbuild" files both load, whichever the name asks for.
        private static string FileOf(string name)
        {
            // A missing folder means no blueprints rather than an error.
            if (!Directory.Exists(Folder))
            {
                return null;
            }
            // All .blueprint files are searched before any .vbuild file, so when both exist under
            // one name the .blueprint one is loaded.
            foreach (string extension in new[] { ".blueprint", ".vbuild" })
            {
                foreach (string path in Directory.GetFiles(Folder, "*" + extension))
                {
                    // Names match without regard to case: "House" finds house.blueprint.
                    if (string.Equals(Path.GetFileNameWithoutExtension(path), name, StringComparison.OrdinalIgnoreCase))
                    {
                        return path;
                    }
                }
            }
            return null;
        }

        private static Sheet Load(string name, out string problem)
        {
            problem = null;
            string path = FileOf(name);
            if (path == null)
            {
                problem = Loc.T("blueprints_not_found", name);
                return null;
            }
            try
            {
                string text = File.ReadAllText(path);
                // The format is chosen by content, not by extension: text whose first non-blank
                // character is "{" is read as JSON, anything else as .vbuild text.
                Sheet sheet = text.TrimStart('\uFEFF', ' ', '\t', '\r', '\n').StartsWith("{", StringComparison.Ordinal)
                    ? FromJson(text, name)
                    : FromText(text, name);
                // Both formats are centred and sorted the same way, so a .vbuild file built around
                // another origin still sits on the aim point.
                Tidy(sheet);
                return sheet;
            }
            catch (Exception ex)
            {
                // Read and parse errors become a message for the caller; null is returned and
                // nothing is thrown.
                problem = Loc.T("blueprints_load_failed", name, ex.Message);
                return null;
            }
        }

        private static void List()
        {
            List<string> names = new List<string>();
            try
            {
                if (Directory.Exists(Folder))
                {
                    // Extensions are compared without regard to case here, unlike the search
                    // pattern FileOf uses.
                    foreach (string path in Directory.GetFiles(Folder))
                    {
                        string extension = Path.GetExtension(path);
                        if (string.Equals(extension, ".blueprint", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(extension, ".vbuild", StringComparison.OrdinalIgnoreCase))
                        {
                            names.Add(Path.GetFileNameWithoutExtension(path));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not look through the blueprints folder: " + ex.Message);
            }

            if (names.Count == 0)
            {
                Say(Loc.T("blueprints_list_empty", Folder));
                return;
            }

            names.Sort(StringComparer.OrdinalIgnoreCase);
            List<string> entries = new List<string>();
            foreach (string name in names)
            {
                string problem;
                // Every blueprint is fully loaded to count its pieces; one that fails to load is
                // listed with 0.
                Sheet sheet = Load(name, out problem);
                entries.Add(Loc.T("blueprints_list_entry", name, sheet != null ? sheet.Parts.Count : 0));
            }
            Say(Loc.T("blueprints_list", string.Join(", ", entries.ToArray())));
        }

        // ------------------------------------------------------------------------------------------
        // Placing.

        // mode is optional: "plan" or "real" chooses for this one placement; left off, it is plans
        // while plans are active or the player may not place real pieces, and real otherwise.
        private static void Begin(Player player, string rawName, string mode)
        {
            // The name is only trimmed, not cleaned as on saving, since FileOf matches it against
            // existing file names.
            string name = (rawName ?? "").Trim().Length > 0 ? rawName.Trim() : null;
            if (name == null)
            {
                Say(Loc.T("blueprints_bad_name"));
                return;
            }
            if (_job != null)
            {
                Say(Loc.T("blueprints_busy"));
                return;
            }
            // The preview needs place mode, and Tick drops it as soon as place mode ends.
            if (!player.InPlaceMode())
            {
                Say(Loc.T("blueprints_need_hammer"));
                return;
            }

            // null means decide by rank; an explicit word overrides it either way.
            bool? choice = null;
            string asked = (mode ?? "").Trim().ToLowerInvariant();
            // "plan" and "plans" both choose plans; any other word than these and "real" gives the
            // usage text.
            if (asked == "plan" || asked == "plans")
            {
                choice = true;
            }
            else if (asked == "real")
            {
                choice = false;
            }
            else if (asked.Length > 0)
            {
                Say(Loc.T("blueprints_usage"));
                return;
            }

            string problem;
            Sheet sheet = Load(name, out problem);
            if (sheet == null)
            {
                Say(problem);
                return;
            }
            if (sheet.Parts.Count == 0)
            {
                Say(Loc.T("blueprints_empty", name));
                return;
            }
            if (sheet.Parts.Count > Limit())
            {
                Say(Loc.T("blueprints_too_many", sheet.Parts.Count, Limit()));
                return;
            }

            bool as_plans;
            // Asking for real pieces without the right to place them is refused outright rather
            // than quietly turned into plans.
            if (choice.HasValue && !choice.Value && !MayPlaceReal(player))
            {
                Say(Loc.T("blueprints_real_not_allowed"));
                return;
            }
            // With no word given: plans whenever plans are active or real pieces are not allowed,
            // real otherwise.
            as_plans = choice ?? (Plans.Active || !MayPlaceReal(player));
            if (as_plans && !Plans.Allowed)
            {
                Say(Loc.T("blueprints_plans_off"));
                return;
            }

            // Clears any earlier preview and its tinted materials before building the new one.
            StopPlacing();
            if (!BuildPreview(sheet))
            {
                // Destroys the empty preview object that BuildPreview left behind.
                StopPlacing();
                Say(Loc.T("blueprints_empty", name));   // nothing in it can be built at all
                return;
            }

            _placing = sheet;
            _asPlans = as_plans;
            _last = name;
            // Snapped the way Capture snaps, so a blueprint saved facing north and placed facing
            // north comes out as it was built.
            _yaw = Mathf.Round(player.transform.rotation.eulerAngles.y / 90f) * 90f;
            _lift = 0f;
            Say(Loc.T(as_plans ? "blueprints_placing_plans" : "blueprints_placing_real", name, sheet.Parts.Count));
        }

        // Whether this player may put blueprints down as finished pieces rather than plans: with
        // free building on, as an admin, or with no-cost building.
        internal static bool MayPlaceReal(Player player)
        {
            // Any one of the three is enough.
            return (Plugin.FreeBuilding != null && Plugin.FreeBuilding.Value) || AdminPanel.LocalAdmin() ||
                   (player != null && player.NoCostCheat());
        }

        // One placement at a time. Each piece goes through Player.PlacePiece, PerFrame pieces a
        // frame, so a big blueprint is put down over several frames.
        private sealed class Job
        {
            /// <summary>
            /// Origin and Rotation map each part's blueprint position into the world; Index is the
            /// next part to try and Placed counts those that went down.
            /// </summary>
            public Sheet Sheet;
            public Vector3 Origin;
            public Quaternion Rotation;
            public bool AsPlans;
            /// <summary>
            /// Admin lets disabled pieces through WhyNot and skips the crafting station check.
            /// </summary>
            public bool Admin;

            // Whether pieces whose recipe the player does not know may be put down too.
            public bool AnyPiece;

            public int Index;
            public int Placed;
            public string Site;                                // set when built for a site - every piece
                                                               // is tagged with it (see BuildSites) and
                                                               // Done fires instead of the player report
            public Action<int> Done;
            /// <summary>
            /// Counts per skip reason, such as "ward" or "recipe"; Report turns each key into a
            /// message.
            /// </summary>
            public Dictionary<string, int> Skipped = new Dictionary<string, int>(StringComparer.Ordinal);
        }

        // Puts the aimed preview down: starts a placement at its position and rotation.
        private static void Confirm(Player player)
        {
            // The preview is inactive while the aim misses, so a click at the sky does nothing.
            if (_placing == null || _preview == null || !_preview.activeSelf)
            {
                player.Message(MessageHud.MessageType.TopLeft, Loc.T("blueprints_aim"));
                return;
            }
            if (_job != null)
            {
                player.Message(MessageHud.MessageType.TopLeft, Loc.T("blueprints_busy"));
                return;
            }
            // Checked again here because plans or the player's rights can change while the preview
            // is being aimed.
            if (_asPlans ? !Plans.Allowed : !MayPlaceReal(player))
            {
                StopPlacing();
                player.Message(MessageHud.MessageType.TopLeft,
                    Loc.T(_asPlans ? "blueprints_plans_off" : "blueprints_real_not_allowed"));
                return;
            }
            // The limit is checked again, since it can have been lowered after Begin.
            if (_placing.Parts.Count > Limit())
            {
                int count = _placing.Parts.Count;
                StopPlacing();
                player.Message(MessageHud.MessageType.TopLeft, Loc.T("blueprints_too_many", count, Limit()));
                return;
            }

            bool admin = AdminPanel.LocalAdmin() || player.NoCostCheat();
            // Origin and Rotation are taken from the preview as shown, so lift and turn carry
            // over. No pieces go down here; StepJob does that from the next Tick on.
            _job = new Job
            {
                Sheet = _placing,
                Origin = _preview.transform.position,
                Rotation = _preview.transform.rotation,
                AsPlans = _asPlans,
                Admin = admin,
                AnyPiece = admin || (Plugin.FreeBuilding != null && Plugin.FreeBuilding.Value) ||
                           (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.AllPiecesUnlocked))
            };
        }

        // Puts down the next pieces of the placement in progress, counting what could not go down
        // and why, and reports when it is finished.
        private static void StepJob(Player player)
        {
            Job job = _job;
            if (job == null)
            {
                return;
            }

            int done = 0;
            // At most PerFrame parts per call: 45 parts go down as 20, 20 and 5 over three frames.
            while (job.Index < job.Sheet.Parts.Count && done < PerFrame)
            {
                // Index moves on before the attempt, so each part is tried once and a skipped part
                // is never retried.
                Part part = job.Sheet.Parts[job.Index++];
                done++;
                // The part's offset is turned by the job rotation and added to the origin; the
                // part's own rotation is turned by the same amount.
                Vector3 position = job.Origin + job.Rotation * part.Position;
                Quaternion rotation = job.Rotation * part.Rotation;

                Piece piece;
                string reason = WhyNot(player, job, part, position, out piece);
                if (reason == null)
                {
                    Spawned = null;
                    Spawning = true;
                    try
                    {
                        player.PlacePiece(piece, position, rotation, false, false);
                    }
                    finally
                    {
                        // The flag is cleared in finally, so it cannot stay set if PlacePiece
                        // throws.
                        Spawning = false;
                    }
                    Piece placed = Spawned;
                    Spawned = null;

                    if (placed == null)
                    {
                        reason = "failed";
                    }
                    else
                    {
                        job.Placed++;
                        if (job.AsPlans)
                        {
                            // Plans.Mark and the site tag are applied to the spawned piece
                            // straight after placement, before the next part.
                            Plans.Mark(placed);
                        }
                        if (job.Site != null)
                        {
                            BuildSites.Tag(placed, job.Site);
                        }
                        if (part.Text != null)
                        {
                            Sign sign = placed.GetComponent<Sign>();
                            if (sign != null)
                            {
                                // Stored sign text is set again, since a newly placed sign starts
                                // without it.
                                sign.SetText(part.Text);
                            }
                        }
                    }
                }

                if (reason != null)
                {
                    int count;
                    // TryGetValue leaves count at 0 for a new reason, so the first skip stores 1.
                    job.Skipped.TryGetValue(reason, out count);
                    job.Skipped[reason] = count + 1;
                }
            }

            // Finished only once every part has been tried; a partly done job carries on next
            // frame.
            if (job.Index >= job.Sheet.Parts.Count)
            {
                _job = null;
                if (job.Site != null)
                {
                    if (job.Done != null)
                    {
                        // Site jobs get the count of placed pieces through the callback and no
                        // message or log line.
                        job.Done(job.Placed);
                    }
                    return;
                }
                Report(player, job);
            }
        }

        // Why a piece cannot go down here, or null if it can.
        private static string WhyNot(Player player, Job job, Part part, Vector3 position, out Piece piece)
        {
            piece = Buildable(part.Prefab);
            // Pieces switched off in the game are allowed only to admins.
            if (piece == null || (!piece.m_enabled && !job.Admin))
            {
                return "unknown";
            }
            // Recipe knowledge is checked unless the job lets any piece through.
            if (!job.AnyPiece && !player.IsRecipeKnown(piece.m_name))
            {
                return "recipe";
            }
            if (ZoneSystem.instance == null)
            {
                return "failed";
            }
            // The checks run in a fixed order and the first failure gives the reason, so a piece
            // both warded and out of biome counts as "ward".
            if (!PrivateArea.CheckAccess(position, 0f, false, false))
            {
                return "ward";
            }
            if (Location.IsInsideNoBuildLocation(position))
            {
                return "nobuild";
            }
            if (piece.m_onlyInBiome != Heightmap.Biome.None &&
                (Heightmap.FindBiome(position) & piece.m_onlyInBiome) == Heightmap.Biome.None)
            {
                return "biome";
            }
            // Positions above 3000 metres count as inside a dungeon here.
            if (!piece.m_allowedInDungeons && position.y > 3000f)
            {
                return "dungeon";
            }
            // Only real pieces need a crafting station in range, and not for admins or when the
            // world's no-workbench key is set.
            if (!job.AsPlans && !job.Admin && piece.m_craftingStation != null &&
                CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, position) == null &&
                !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench))
            {
                return "station";
            }

            Near.Clear();
            // A piece of the same prefab within 5 cm counts as already built, so putting a
            // blueprint down twice in the same place does not double it.
            Piece.GetAllPiecesInRadius(position, 0.05f, Near);
            foreach (Piece other in Near)
            {
                if (other != null && Utils.GetPrefabName(other.gameObject) == part.Prefab)
                {
                    Near.Clear();
                    return "built";
                }
            }
            Near.Clear();
            return null;
        }

        private static void Report(Player player, Job job)
        {
            List<string> reasons = new List<string>();
            foreach (KeyValuePair<string, int> skipped in job.Skipped)
            {
                // Each reason becomes the message key "blueprints_skip_" plus the reason, for
                // example "blueprints_skip_ward".
                reasons.Add(Loc.T("blueprints_skip_" + skipped.Key, skipped.Value));
            }

            string text = Loc.T(job.AsPlans ? "blueprints_done_plans" : "blueprints_done_real",
                job.Placed, job.Sheet.Parts.Count);
            if (reasons.Count > 0)
            {
                text = text + " " + string.Join(" ", reasons.ToArray());
            }
            player.Message(MessageHud.MessageType.TopLeft, text);

            List<string> counts = new List<string>();
            foreach (KeyValuePair<string, int> skipped in job.Skipped)
            {
                counts.Add(skipped.Key + " " + skipped.Value);
            }
            // Example log line: "Blueprint house as plans: put down 40 of 45, skipped ward 3,
            // recipe 2."
            Plugin.Log.LogInfo("Blueprint " + job.Sheet.Name + (job.AsPlans ? " as plans" : " as pieces") +
                               ": put down " + job.Placed + " of " + job.Sheet.Parts.Count +
                               (counts.Count > 0 ? ", skipped " + string.Join(", ", counts.ToArray()) : "") + ".");
        }

        // Whether a placement is in progress.
        internal static bool Busy
        {
            get { return _job != null; }
        }

        // Build a blueprint for a site, with its pieces tagged with that site, and say how many went
        // down when they are all done. Only one placement can be in progress at a time.
        internal static bool StartSite(Sheet sheet, Vector3 origin, Quaternion rotation, string site, Action<int> done)
        {
            // Returns false without starting when a placement is running, so the caller must try
            // again later.
            if (_job != null || sheet == null || sheet.Parts.Count == 0 || string.IsNullOrEmpty(site))
            {
                return false;
            }
            // Site builds are always plans and allow any piece; Admin is false, so disabled pieces
            // are still refused.
            _job = new Job { Sheet = sheet, Origin = origin, Rotation = rotation, AsPlans = true, Admin = false,
                AnyPiece = true, Site = site, Done = done };
            return true;
        }

        // A blueprint as a thing to look at: an inactive object holding the looks of every piece in
        // it that can be built, tinted blue, or null if none can.
        internal static GameObject MakePreview(Sheet sheet, string name, Dictionary<Material, Material> cache)
        {
            GameObject preview = new GameObject(name);
            // Made inactive at once so it is not seen until the caller places and shows it.
            preview.SetActive(false);

            int parts = 0;
            foreach (Part part in sheet.Parts)
            {
                Piece piece = Buildable(part.Prefab);
                if (piece == null)
                {
                    continue;
                }
                GameObject holder = new GameObject(part.Prefab);
                holder.transform.SetParent(preview.transform, false);
                holder.transform.localPosition = part.Position;
                holder.transform.localRotation = part.Rotation;
                // The caller's cache holds the tinted materials, so the caller owns and must
                // destroy them; the Tinted cache is not used here.
                CopyLooks(piece.gameObject, holder.transform, cache, Tint);
                parts++;
            }

            if (parts == 0)
            {
                // A blueprint with nothing buildable gives no preview at all rather than an empty
                // object.
                UnityEngine.Object.Destroy(preview);
                return null;
            }
            return preview;
        }

        // The preview aimed while placing; false if nothing in the blueprint can be built.
        private static bool BuildPreview(Sheet sheet)
        {
            // Starts hidden; MovePreview shows it once the aim hits something.
            _preview = new GameObject("CysaRa_BlueprintPreview");
            _preview.SetActive(false);

            int parts = 0;
            foreach (Part part in sheet.Parts)
            {
                Piece piece = Buildable(part.Prefab);
                if (piece == null)
                {
                    continue;
                }

                GameObject holder = new GameObject(part.Prefab);
                holder.transform.SetParent(_preview.transform, false);
                holder.transform.localPosition = part.Position;
                holder.transform.localRotation = part.Rotation;
                CopyLooks(piece.gameObject, holder.transform, Tinted, Tint);
                parts++;
            }
            // Unbuildable parts are left out of the preview but stay in the sheet, where StepJob
            // counts them as "unknown".
            return parts > 0;
        }

        // The looks of a prefab with a colour over it, for other previews.
        internal static void CopyTinted(GameObject prefab, Transform holder, Dictionary<Material, Material> cache, Color tint)
        {
            CopyLooks(prefab, holder, cache, tint);
        }

        // The looks of a prefab, without what it is made of: its mesh renderers copied under the
        // holder with tinted copies of their materials.
        private static void CopyLooks(GameObject prefab, Transform holder, Dictionary<Material, Material> cache, Color tint)
        {
            // With a LOD group only the full detail model is copied, so the models of several LODs
            // are not stacked on top of each other.
            HashSet<Renderer> nearOnly = null;
            LODGroup lod = prefab.GetComponentInChildren<LODGroup>();
            if (lod != null)
            {
                LOD[] lods = lod.GetLODs();
                nearOnly = new HashSet<Renderer>();
                // Renderers of LOD 1 and beyond that also appear in LOD 0 are kept, since they are
                // part of the full detail model.
                for (int i = 1; i < lods.Length; i++)
                {
                    foreach (Renderer renderer in lods[i].renderers)
                    {
                        if (renderer != null && Array.IndexOf(lods[0].renderers, renderer) < 0)
                        {
                            nearOnly.Add(renderer);
                        }
                    }
                }
            }

            // Every renderer is placed where it is in the piece - position, rotation and scale
            // relative to the root - so parts with their own scale keep it.
            Transform root = prefab.transform;
            Vector3 rootScale = root.lossyScale;
            // Only mesh renderers with a mesh filter and a mesh are copied; other renderers give
            // no shape in the preview.
            foreach (MeshRenderer renderer in prefab.GetComponentsInChildren<MeshRenderer>())
            {
                if (nearOnly != null && nearOnly.Contains(renderer))
                {
                    continue;                       // belongs to a LOD other than the one shown
                }
                // Renderers that are switched off in the prefab stay out of the preview too.
                if (!renderer.enabled || renderer.forceRenderingOff)
                {
                    continue;
                }
                MeshFilter mesh = renderer.GetComponent<MeshFilter>();
                if (mesh == null || mesh.sharedMesh == null)
                {
                    continue;
                }

                GameObject part = new GameObject("look");
                part.transform.SetParent(holder, false);
                // Position and rotation are taken relative to the prefab root, so the copy sits
                // under the holder the way the part sits under the piece.
                part.transform.localPosition = root.InverseTransformPoint(renderer.transform.position);
                part.transform.localRotation = Quaternion.Inverse(root.rotation) * renderer.transform.rotation;
                Vector3 ours = renderer.transform.lossyScale;
                // The root's own scale is divided out: root scale 2 with a renderer scale of
                // (2,4,2) gives a local scale of (1,2,1).
                part.transform.localScale = new Vector3(Divide(ours.x, rootScale.x), Divide(ours.y, rootScale.y),
                    Divide(ours.z, rootScale.z));

                part.AddComponent<MeshFilter>().sharedMesh = mesh.sharedMesh;
                MeshRenderer copy = part.AddComponent<MeshRenderer>();
                Material[] materials = renderer.sharedMaterials;
                Material[] tinted = new Material[materials.Length];
                for (int i = 0; i < materials.Length; i++)
                {
                    tinted[i] = TintOf(materials[i], cache, tint);
                }
                copy.sharedMaterials = tinted;
                // Shadows are off for the preview copies.
                copy.shadowCastingMode = ShadowCastingMode.Off;
                copy.receiveShadows = false;
            }
        }

        private static float Divide(float a, float b)
        {
            // A zero root scale would divide by zero, so the value is kept as it is.
            return Mathf.Abs(b) < 0.0001f ? a : a / b;
        }

        // A copy of the material with the colour over it, kept in the cache so each material is
        // copied once.
        private static Material TintOf(Material material, Dictionary<Material, Material> cache, Color tint)
        {
            if (material == null)
            {
                return null;
            }
            Material blue;
            // A cached copy that has since been destroyed compares equal to null and is made
            // again.
            if (cache.TryGetValue(material, out blue) && blue != null)
            {
                return blue;
            }
            blue = new Material(material);
            if (blue.HasProperty("_Color"))
            {
                // Emission gets 35% of the tint, so emissive materials glow faintly blue instead
                // of in their own colour.
                blue.SetColor("_Color", tint);
            }
            if (blue.HasProperty("_EmissionColor"))
            {
                blue.SetColor("_EmissionColor", tint * 0.35f);
            }
            cache[material] = blue;
            return blue;
        }

        private static void MovePreview(Player player)
        {
            Vector3 point;
            if (!Aim(player, out point))
            {
                // When the aim misses, the preview is hidden rather than left at its last spot.
                if (_preview.activeSelf)
                {
                    _preview.SetActive(false);
                }
                return;
            }
            // Only the yaw is applied, so the blueprint always stands upright.
            _preview.transform.SetPositionAndRotation(point + Vector3.up * _lift, Quaternion.Euler(0f, _yaw, 0f));
            if (!_preview.activeSelf)
            {
                _preview.SetActive(true);
            }
        }

        /// <summary>
        /// Also used when nothing is being placed, as Begin does before building a new preview.
        /// </summary>
        private static void StopPlacing()
        {
            _placing = null;
            if (_preview != null)
            {
                UnityEngine.Object.Destroy(_preview);
            }
            _preview = null;
            // The tinted copies were made with new Material, so they are destroyed here along with
            // the preview.
            foreach (Material material in Tinted.Values)
            {
                if (material != null)
                {
                    UnityEngine.Object.Destroy(material);
                }
            }
            Tinted.Clear();
        }

        // ------------------------------------------------------------------------------------------
        // Marks.

        private static void DrawBox(Player player)
        {
            if (_markA == null)
            {
                HideBox();
                return;
            }
            Vector3 a = _markA.Value;
            // Before the second corner is set, the loose corner follows the aim; if the aim misses
            // it sits on corner A and the outline collapses to a point.
            Vector3 b = _markB != null ? _markB.Value : a;
            if (_markB == null)
            {
                Vector3 point;
                if (Aim(player, out point))
                {
                    b = point;
                }
            }

            if (_lines == null || _line == null)
            {
                if (_lineMaterial == null)
                {
                    // If the shader is missing, no outline is drawn at all and the next frame
                    // tries again.
                    Shader shader = Shader.Find("Sprites/Default");
                    if (shader == null)
                    {
                        return;
                    }
                    _lineMaterial = new Material(shader);
                }

                _lines = new GameObject("CysaRa_BlueprintArea");
                _line = _lines.AddComponent<LineRenderer>();
                _line.material = _lineMaterial;
                _line.startWidth = 0.08f;
                _line.endWidth = 0.08f;
                _line.useWorldSpace = true;
                _line.loop = true;
                _line.startColor = Blue;
                _line.endColor = Blue;
                _line.shadowCastingMode = ShadowCastingMode.Off;
                _line.receiveShadows = false;
                _line.positionCount = 4;
            }

            // The rectangle is drawn 5 cm above the lower corner, so it shows the floor of the
            // area but not its height.
            float y = Mathf.Min(a.y, b.y) + 0.05f;
            // The corners go around in order and the loop closes the fourth side.
            _line.SetPosition(0, new Vector3(a.x, y, a.z));
            _line.SetPosition(1, new Vector3(b.x, y, a.z));
            _line.SetPosition(2, new Vector3(b.x, y, b.z));
            _line.SetPosition(3, new Vector3(a.x, y, b.z));

            if (!_lines.activeSelf)
            {
                _lines.SetActive(true);
            }
        }

        private static void HideBox()
        {
            if (_lines != null && _lines.activeSelf)
            {
                _lines.SetActive(false);
            }
        }

        // One piece of a blueprint, relative to the blueprint's origin.
        internal sealed class Part
        {
            public string Prefab;
            public Vector3 Position;
            public string Text;
            /// <summary>
            /// Defaults to the identity, so a part read without a rotation stands unturned.
            /// </summary>
            public Quaternion Rotation = Quaternion.identity;
        }

        // A whole blueprint.
        internal sealed class Sheet
        {
            public string Name;
            public string Creator;
            /// <summary>
            /// After Tidy, parts run from lowest to highest, the order StepJob places them in.
            /// </summary>
            public List<Part> Parts = new List<Part>();
        }

        // The console command. The first word is compared in lower case.
        private sealed class Command : ConsoleCommand
        {
            public override string Name
            {
                get { return "blueprint"; }
            }

            public override string Help
            {
                get { return Loc.T("blueprints_help"); }
            }

            public override void Run(string[] args)
            {
                // Hands the arguments to the outer class's Run, which the nested class's own Run
                // would otherwise hide.
                Blueprints.Run(args);
            }
        }

        // The handful of JSON shapes blueprints are made of: objects, arrays, strings, numbers and
        // the words true/false/null.
        private sealed class Reader
        {
            private readonly string _s;
            /// <summary>
            /// The read position in _s; each method leaves it just past what it read.
            /// </summary>
            private int _i;

            public Reader(string s)
            {
                _s = s ?? "";
            }

            /// <summary>
            /// Reads one value at the cursor. Anything that is not an object, array, string or one
            /// of the three words is read as a number.
            /// </summary>
            public object Value()
            {
                Skip();
                if (_i >= _s.Length)
                {
                    throw new FormatException("the file ends too early");
                }
                char c = _s[_i];
                if (c == '{')
                {
                    return Obj();
                }
                if (c == '[')
                {
                    return Arr();
                }
                if (c == '"')
                {
                    return Str();
                }
                if (Word("true"))
                {
                    return true;
                }
                if (Word("false"))
                {
                    return false;
                }
                if (Word("null"))
                {
                    return null;
                }
                return Num();
            }

            private void Skip()
            {
                // The byte order mark counts as whitespace, so a file saved with one still parses.
                while (_i < _s.Length && (char.IsWhiteSpace(_s[_i]) || _s[_i] == '\uFEFF'))
                {
                    _i++;
                }
            }

            private bool Word(string word)
            {
                if (string.CompareOrdinal(_s, _i, word, 0, word.Length) == 0)
                {
                    _i += word.Length;
                    return true;
                }
                return false;
            }

            private void Expect(char c)
            {
                Skip();
                if (_i >= _s.Length || _s[_i] != c)
                {
                    throw new FormatException("expected " + c + " at character " + _i);
                }
                _i++;
            }

            private Dictionary<string, object> Obj()
            {
                // Keys compare without regard to case, and a repeated key keeps its last value.
                Dictionary<string, object> map = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                Expect('{');
                Skip();
                if (_i < _s.Length && _s[_i] == '}')
                {
                    _i++;
                    return map;
                }
                while (true)
                {
                    Skip();
                    // After a comma the next thing must be a quoted key, so a trailing comma such
                    // as {"a":1,} throws.
                    string key = Str();
                    Expect(':');
                    map[key] = Value();
                    Skip();
                    if (_i < _s.Length && _s[_i] == ',')
                    {
                        _i++;
                        continue;
                    }
                    break;
                }
                Expect('}');
                return map;
            }

            private List<object> Arr()
            {
                List<object> list = new List<object>();
                Expect('[');
                Skip();
                if (_i < _s.Length && _s[_i] == ']')
                {
                    _i++;
                    return list;
                }
                while (true)
                {
                    // A trailing comma in an array reaches Num at "]" and throws.
                    list.Add(Value());
                    Skip();
                    if (_i < _s.Length && _s[_i] == ',')
                    {
                        _i++;
                        continue;
                    }
                    break;
                }
                Expect(']');
                return list;
            }

            private string Str()
            {
                Expect('"');
                StringBuilder sb = new StringBuilder();
                while (_i < _s.Length)
                {
                    char c = _s[_i++];
                    if (c == '"')
                    {
                        return sb.ToString();
                    }
                    // A backslash as the last character is kept as a plain backslash.
                    if (c != '\\' || _i >= _s.Length)
                    {
                        sb.Append(c);
                        continue;
                    }
                    char e = _s[_i++];
                    switch (e)
                    {
                        case 'n': sb.Append('\n'); break;
                        case 't': sb.Append('\t'); break;
                        case 'r': sb.Append('\r'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'u':
                            if (_i + 4 <= _s.Length)
                            {
                                sb.Append((char)Convert.ToInt32(_s.Substring(_i, 4), 16));
                                _i += 4;
                            }
                            break;
                        default:
                            sb.Append(e);
                            break;
                    }
                }
                throw new FormatException("a piece of text never ends");
            }

            private double Num()
            {
                int start = _i;
                // Collects every character that can appear in a number, then lets double.Parse
                // judge the whole, so "1-2" is collected but fails to parse.
                while (_i < _s.Length && "+-0123456789.eE".IndexOf(_s[_i]) >= 0)
                {
                    _i++;
                }
                if (_i == start)
                {
                    // Nothing numeric at the cursor, such as an unquoted word, stops the read with
                    // the character and its position.
                    throw new FormatException("unexpected " + _s[_i] + " at character " + _i);
                }
                return double.Parse(_s.Substring(start, _i - start), NumberStyles.Float, CultureInfo.InvariantCulture);
            }
        }
    }
}
