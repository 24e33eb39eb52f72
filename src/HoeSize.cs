/*
 * Lets the local player resize and reshape hoe and cultivator strokes by holding a shortcut and
 * turning the scroll wheel, and carries the chosen size with each stroke sent over the network. A
 * size factor and a shape code are kept for each of the two tools, in two-slot arrays indexed 0
 * for the hoe and 1 for the cultivator. They are read from a text file in the config folder on
 * first use and rewritten after every change. Each frame Tick reads the wheel while the shortcut
 * is held, Step works out the next factor and Say prints it. When a stroke is placed, Scale must
 * run before Send: Scale rewrites the stroke's radii and square flag and remembers it, then Send
 * packs those values after a marker into RPC_ApplyOperation. On the terrain owner, Receive reads
 * the values back, clamps them against the prefab and runs the operation.
 */
using System;
using System.Globalization;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class HoeSize
    {
        /// <summary>
        /// On() needs this option to exist and be true before any sizing, shaping or network
        /// trailer takes effect.
        /// </summary>
        internal static PlayerOption<bool> Enabled;
        internal static ConfigEntry<KeyboardShortcut> Key;
        internal static ConfigEntry<KeyboardShortcut> ShapeKey;
        /// <summary>
        /// Synced limit in metres, clamped to 0..20 by BiggestMetres; at zero, Cap falls back to
        /// the multiplier alone.
        /// </summary>
        internal static Synced<float> Biggest;

        /// <summary>
        /// Each of these keys is passed to StepAside.IsAside; if either one is set aside, On()
        /// reports the feature as off.
        /// </summary>
        private const string AsideKey = "3 - Building/Hoe radius multiplier";
        internal const string DirtyKey = "3 - Building/Scroll to size the hoe and cultivator";

        /// <summary>
        /// Marker starts a trailer holding four radii; Marker2 adds a flags int and, with the slope
        /// bit, two points; Receive skips one float after DirtyMagic and then reads the real
        /// marker.
        /// </summary>
        private const int Marker = 0x4D504853;
        internal const int Marker2 = 0x4D504854;
        internal const int DirtyMagic = 0x484F4544;

        internal const float MostMetres = 20f;

        /// <summary>
        /// Shape codes stored in Shapes and in the file: 0 keeps the prefab's own m_square, 1
        /// forces round and 2 forces square.
        /// </summary>
        internal const int ShapeGame = 0;
        internal const int ShapeRound = 1;
        internal const int ShapeSquare = 2;
        /// <summary>
        /// Bits of the flags int in the trailer; square or round is sent only when the shape
        /// differs from the prefab, and the slope bit adds two points.
        /// </summary>
        private const int FlagSquare = 1;
        private const int FlagRound = 2;
        private const int FlagSlope = 4;

        /// <summary>
        /// The wheel must add up to this much in one direction before a step is taken, so small
        /// deltas across frames still add up to a step.
        /// </summary>
        private const float Threshold = 0.1f;
        /// <summary>
        /// Smallest radius in metres for a round stroke and smallest half-side for a square one;
        /// Smallest keeps the resulting factor at 1 or below.
        /// </summary>
        private const float SmallestRadius = 0.5f;
        private const float SmallestHalf = 1f;
        private const float MostCostScale = 5f;

        internal const string HoeTable = "_HoePieceTable";
        internal const string CultivatorTable = "_CultivatorPieceTable";

        /// <summary>
        /// _frame and _holding cache the result of Holding so Compute runs at most once per frame.
        /// </summary>
        private static bool _holding;
        /// <summary>
        /// True only while Tick reads the wheel itself, so EatWheel lets that read through.
        /// </summary>
        private static bool _reading;
        /// <summary>
        /// False until the first held frame, which prints the current size once.
        /// </summary>
        private static bool _wasHeld;
        private static int _frame = -1;
        private static float _wheel;
        /// <summary>
        /// Set by Scale and read by Send; _changed means radii or shape were altered, and _shaped
        /// means only the shape differs from the prefab.
        /// </summary>
        private static TerrainOp _stroke;
        private static bool _changed;
        private static bool _shaped;

        /// <summary>
        /// The last piece table seen and its tool index, so ToolOfTable runs only when the table
        /// reference changes.
        /// </summary>
        private static PieceTable _table;
        private static int _tableTool = -1;

        /// <summary>
        /// A factor of -1 means no size was chosen, and Factor then uses TerrainTools.Applied for
        /// that tool.
        /// </summary>
        private static readonly float[] Factors = { -1f, -1f };
        private static readonly int[] Shapes = new int[2];

        private static Piece _markerPiece;
        private static float _markerRadius;

        private static bool _loaded;

        /// <summary>
        /// Revision goes up on every size or shape change; Sent and Taken count the strokes sent
        /// and received with a trailer.
        /// </summary>
        internal static int Revision;
        internal static int Sent;
        internal static int Taken;

        /// <summary>
        /// Reflection handles that may come back null; each one is checked before use.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, GameObject> Ghost = SafeAccess.FieldRef<Player, GameObject>("m_placementGhost");
        private static readonly AccessTools.FieldRef<TerrainComp, ZNetView> View = SafeAccess.FieldRef<TerrainComp, ZNetView>("m_nview");
        private static readonly Action<TerrainComp, Vector3, Vector3, TerrainOp.Settings>
            DoOperation = SafeAccess.Call<Action<TerrainComp, Vector3, Vector3, TerrainOp.Settings>>(typeof(TerrainComp), "DoOperation");
        /// <summary>
        /// MemberwiseClone gives Receive a shallow copy of the prefab settings to edit, so the
        /// prefab's own settings stay untouched.
        /// </summary>
        private static readonly Func<object, object> Copy = SafeAccess.Call<Func<object, object>>(typeof(object), "MemberwiseClone");

        private static string FilePath
        {
            get { return System.IO.Path.Combine(Paths.ConfigPath, "cysara.hoetools.txt"); }
        }

        internal static bool On()
        {
            return Enabled != null && Enabled.Value && !StepAside.IsAside(AsideKey) && !StepAside.IsAside(DirtyKey);
        }

        internal static bool Reading
        {
            get { return _reading; }
        }

        /// <summary>
        /// Both Tick and EatWheel call this in one frame, and the frame count makes them share one
        /// result.
        /// </summary>
        internal static bool Holding()
        {
            int at = Time.frameCount;
            if (at == _frame) return _holding;
            _frame = at;
            _holding = Compute();
            return _holding;
        }

        /// <summary>
        /// Holding counts only in place mode, with no UI or text entry open, while the shortcut is
        /// held, the right hand carries the hoe or cultivator, and the selected piece is a terrain
        /// op or a crop.
        /// </summary>
        private static bool Compute()
        {
            if (!On() || Key == null) return false;
            KeyboardShortcut shortcut = Key.Value;
            if (shortcut.MainKey == KeyCode.None) return false;
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || !player.InPlaceMode()) return false;
            if (Ui.Busy() || Hud.IsPieceSelectionVisible() || KeyActions.Typing() || CraftSearch.Typing) return false;
            if (!Shortcuts.Held(shortcut)) return false;
            if (ToolOf(player) < 0) return false;
            Piece piece = player.GetSelectedPiece();
            // Crops count only when AreaSize allows planting-area sizing, and they are then sized
            // by AreaSize instead of by radius.
            return OpOf(piece) != null || Crop(piece);
        }

        private static bool Crop(Piece piece)
        {
            return piece != null && piece.GetComponent<Plant>() != null && AreaSize.Allowed(AreaSize.Kind.Planting);
        }

        /// <summary>
        /// Shape runs first, so the shape key works whether or not the size shortcut is held.
        /// </summary>
        internal static void Tick()
        {
            Shape();
            if (!Holding())
            {
                // Letting go clears the built-up wheel, so a partial turn does not carry over to
                // the next hold.
                _wheel = 0f;
                _wasHeld = false;
                return;
            }
            Player player = Player.m_localPlayer;
            Piece piece = player.GetSelectedPiece();
            if (Crop(piece))
            {
                _wasHeld = true;
                _reading = true;
                float spun;
                // The finally block clears _reading even if the read throws, so EatWheel would not
                // stay bypassed.
                try { spun = ZInput.GetMouseScrollWheel(); }
                finally { _reading = false; }
                _wheel += spun;
                if (_wheel >= Threshold || _wheel <= -Threshold)
                {
                    // Only the sign is used, so one step is taken however far past the threshold
                    // the wheel went.
                    AreaSize.Grow(player, AreaSize.Kind.Planting, _wheel > 0f ? 1 : -1);
                    _wheel = 0f;
                }
                return;
            }
            if (!_wasHeld)
            {
                _wasHeld = true;
                // Result 0 prints only the current size, with no limit note.
                Say(player, piece, 0);
            }
            _reading = true;
            float turned;
            try { turned = ZInput.GetMouseScrollWheel(); }
            finally { _reading = false; }
            _wheel += turned;
            // For example, turns of 0.06 and then 0.05 add up to 0.11, which is one step up, and
            // the wheel then starts again from zero.
            if (_wheel >= Threshold)
            {
                _wheel = 0f;
                Say(player, piece, Step(player, piece, 1));
            }
            else if (_wheel <= -Threshold)
            {
                _wheel = 0f;
                Say(player, piece, Step(player, piece, -1));
            }
        }

        /// <summary>
        /// Fires once on the frame the shape key goes down, under the same conditions as Compute
        /// except the shortcut hold.
        /// </summary>
        private static void Shape()
        {
            if (ShapeKey == null || ShapeKey.Value.MainKey == KeyCode.None || !On()) return;
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || !player.InPlaceMode()) return;
            if (Ui.Busy() || Hud.IsPieceSelectionVisible() || KeyActions.Typing() || CraftSearch.Typing) return;
            if (!Shortcuts.Down(ShapeKey.Value)) return;
            int tool = ToolOf(player);
            Piece piece = player.GetSelectedPiece();
            TerrainOp op = OpOf(piece);
            if (tool < 0 || op == null) return;
            Turn(tool, op.m_settings);
            string name = Localization.instance != null ? Localization.instance.Localize(piece.m_name) : piece.name;
            player.Message(MessageHud.MessageType.Center, Loc.T(SquareFor(tool, op.m_settings) ? "hoe1125_shape_square" : "hoe1125_shape_round", name));
        }

        /// <summary>
        /// The shape flips against what is now in effect; for example, a square prefab with shape 0
        /// counts as square, so it is stored as ShapeRound.
        /// </summary>
        internal static void Turn(int tool, TerrainOp.Settings settings)
        {
            if (tool < 0 || tool > 1 || settings == null) return;
            Load();
            Shapes[tool] = SquareFor(tool, settings) ? ShapeRound : ShapeSquare;
            ++Revision;
            Save();
        }

        internal static int Tool(Player player)
        {
            return ToolOf(player);
        }

        /// <summary>
        /// Returns 0 for the hoe, 1 for the cultivator and -1 for any other item, using the cached
        /// table when the reference has not changed.
        /// </summary>
        private static int ToolOf(Player player)
        {
            ItemDrop.ItemData right = player != null ? GameAccess.RightItem(player) : null;
            PieceTable table = right?.m_shared?.m_buildPieces;
            if (table == null) return -1;
            if (table != _table) { _table = table; _tableTool = ToolOfTable(table); }
            return _tableTool;
        }

        internal static int ToolOfTable(PieceTable table)
        {
            if (table == null) return -1;
            // The table is matched by reference to the item's prefab table or, failing that, by
            // its name.
            if (table == TableOf("Hoe") || string.Equals(table.name, HoeTable, StringComparison.Ordinal)) return 0;
            if (table == TableOf("Cultivator") || string.Equals(table.name, CultivatorTable, StringComparison.Ordinal)) return 1;
            return -1;
        }

        private static PieceTable TableOf(string item)
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            return drop != null ? drop.m_itemData?.m_shared?.m_buildPieces : null;
        }

        internal static TerrainOp OpOf(Piece piece)
        {
            TerrainOp op = piece != null ? piece.GetComponent<TerrainOp>() : null;
            return op != null && op.m_settings != null ? op : null;
        }

        internal static float BiggestMetres()
        {
            if (Biggest == null) return 0f;
            return Mathf.Clamp(Biggest.Value, 0f, MostMetres);
        }

        /// <summary>
        /// The configured multiplier is held to 1..10, and is 1 when the entry is missing.
        /// </summary>
        private static float Multiplier()
        {
            if (Plugin.HoeRadiusMultiplier == null) return 1f;
            return Mathf.Clamp(Plugin.HoeRadiusMultiplier.Value, 1f, 10f);
        }

        /// <summary>
        /// Gives the largest factor allowed. For example, a multiplier of 2, a limit of 20 m and a
        /// game radius of 2 give max(2, 20/2) = 10.
        /// </summary>
        internal static float Cap(float gameRadius)
        {
            float multiplier = Multiplier();
            float most = BiggestMetres();
            return most <= 0f || gameRadius <= 0.01f ? multiplier : Mathf.Max(multiplier, most / gameRadius);
        }

        /// <summary>
        /// Divides out the scale that TerrainTools has already applied, so the result is the
        /// unscaled radius; for example, a radius of 4 at scale 2 gives 2.
        /// </summary>
        private static float GameRadius(TerrainOp.Settings settings)
        {
            return settings.GetRadius() / Mathf.Max(0.01f, TerrainTools.Applied(settings));
        }

        /// <summary>
        /// With a game radius of 2, a round stroke gets min(1, 0.5/2) = 0.25 and a square one gets
        /// min(1, 1/2) = 0.5.
        /// </summary>
        private static float Smallest(TerrainOp.Settings settings, int tool, float gameRadius)
        {
            return Mathf.Min(SmallestHalf, (SquareFor(tool, settings) ? SmallestHalf : SmallestRadius) / gameRadius);
        }

        /// <summary>
        /// Because Smallest is at most 1 and Cap is at least 1, the clamp range is never inverted.
        /// </summary>
        private static float Factor(int tool, TerrainOp.Settings settings, float gameRadius)
        {
            Load();
            return Mathf.Clamp(Factors[tool] > 0f ? Factors[tool] : TerrainTools.Applied(settings), Smallest(settings, tool, gameRadius), Cap(gameRadius));
        }

        internal static bool SquareFor(int tool, TerrainOp.Settings settings)
        {
            if (settings == null) return false;
            if (tool < 0 || tool > 1 || !On()) return settings.m_square;
            Load();
            int shape = Shapes[tool];
            // A tool with no shape choice, or any call while the feature is off, falls back to the
            // prefab's m_square.
            return shape == ShapeSquare || shape == ShapeGame && settings.m_square;
        }

        internal static float Ratio(Piece piece)
        {
            return Ratio(Player.m_localPlayer, piece);
        }

        /// <summary>
        /// Gives the factor relative to the scale already in the settings. For example, a radius of
        /// 4 at scale 2 gives a game radius of 2; a factor of 3 then gives a ratio of 1.5, and 4 ×
        /// 1.5 = 6 = 2 × 3.
        /// </summary>
        private static float Ratio(Player player, Piece piece)
        {
            if (!On() || player == null) return 1f;
            TerrainOp op = OpOf(piece);
            int tool = ToolOf(player);
            if (op == null || tool < 0) return 1f;
            float game = GameRadius(op.m_settings);
            if (game <= 0.01f) return 1f;
            return Factor(tool, op.m_settings, game) / Mathf.Max(0.01f, TerrainTools.Applied(op.m_settings));
        }

        /// <summary>
        /// Returns false and zeros when the piece or tool does not qualify, or when the scaled
        /// radius comes out at 0.01 or below.
        /// </summary>
        internal static bool Area(Player player, Piece piece, out float radius, out bool square)
        {
            radius = 0f;
            square = false;
            TerrainOp op = OpOf(piece);
            int tool = ToolOf(player);
            if (op == null || tool < 0) return false;
            radius = op.m_settings.GetRadius() * Ratio(player, piece);
            square = SquareFor(tool, op.m_settings);
            return radius > 0.01f;
        }

        /// <summary>
        /// The same factor is used here, but kept to 1..5, so shrinking a stroke never lowers the
        /// cost below the game's.
        /// </summary>
        internal static float CostScale(Player player, Piece piece)
        {
            if (!On() || player == null) return 1f;
            TerrainOp op = OpOf(piece);
            int tool = ToolOf(player);
            if (op == null || tool < 0) return 1f;
            float game = GameRadius(op.m_settings);
            return game <= 0.01f ? 1f : Mathf.Clamp(Factor(tool, op.m_settings, game), 1f, MostCostScale);
        }

        /// <summary>
        /// Each change is saved at once; a failed save only logs, and the value stays in memory.
        /// </summary>
        internal static void SetSize(int tool, float factor)
        {
            if (tool < 0 || tool > 1) return;
            Load();
            Factors[tool] = factor;
            ++Revision;
            Save();
        }

        internal static void SetShape(int tool, int shape)
        {
            if (tool < 0 || tool > 1) return;
            Load();
            Shapes[tool] = Mathf.Clamp(shape, ShapeGame, ShapeSquare);
            ++Revision;
            Save();
        }

        internal static float SizeOf(int tool)
        {
            Load();
            return tool < 0 || tool > 1 ? -1f : Factors[tool];
        }

        internal static int ShapeOf(int tool)
        {
            Load();
            return tool < 0 || tool > 1 ? ShapeGame : Shapes[tool];
        }

        /// <summary>
        /// Clears _loaded so the next read reloads the file, and changes nothing on disk.
        /// </summary>
        internal static void Forget()
        {
            _loaded = false;
            Factors[0] = -1f;
            Factors[1] = -1f;
            Shapes[0] = ShapeGame;
            Shapes[1] = ShapeGame;
            ++Revision;
        }

        /// <summary>
        /// _loaded is set before reading, so a missing or broken file is not retried; each line
        /// looks like "hoe 1.5 2", and lines that do not parse are skipped.
        /// </summary>
        private static void Load()
        {
            if (_loaded) return;
            _loaded = true;
            try
            {
                if (!System.IO.File.Exists(FilePath)) return;
                foreach (string line in System.IO.File.ReadAllLines(FilePath))
                {
                    string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length < 3) continue;
                    int tool = words[0] == "hoe" ? 0 : words[0] == "cultivator" ? 1 : -1;
                    float factor;
                    int shape;
                    if (tool >= 0 && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out factor)
                        && int.TryParse(words[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out shape))
                    {
                        // A factor that is not finite, or is zero or below, is stored as -1 so the
                        // game size is used; factors above 100 are cut to 100.
                        Factors[tool] = float.IsNaN(factor) || float.IsInfinity(factor) || factor <= 0f ? -1f : Mathf.Min(factor, 100f);
                        Shapes[tool] = Mathf.Clamp(shape, ShapeGame, ShapeSquare);
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Detail("The saved hoe and cultivator sizes could not be read, " + "so they start fresh: " + e.Message);
            }
        }

        /// <summary>
        /// Writes both tools every time, with the factor to four decimals and the invariant culture
        /// so Load can parse it.
        /// </summary>
        private static void Save()
        {
            try
            {
                System.IO.File.WriteAllText(FilePath, "hoe " + Factors[0].ToString("0.####", CultureInfo.InvariantCulture)
                    + " " + Shapes[0].ToString(CultureInfo.InvariantCulture)
                    + "\ncultivator " + Factors[1].ToString("0.####", CultureInfo.InvariantCulture)
                    + " " + Shapes[1].ToString(CultureInfo.InvariantCulture) + "\n");
            }
            catch (Exception e)
            {
                Plugin.Detail("The hoe and cultivator sizes could not be saved, so they " + "last until you quit: " + e.Message);
            }
        }

        /// <summary>
        /// Step sizes in metres by current radius: 0.5 below 4, 1 below 10, and 2 from 10 up.
        /// </summary>
        private static float MetreStep(float radius)
        {
            return radius < 4f ? 0.5f : radius < 10f ? 1f : 2f;
        }

        /// <summary>
        /// Returns the direction when the size moved, or ±2 when clamping left it unchanged, which
        /// Say reports as a limit.
        /// </summary>
        private static int Step(Player player, Piece piece, int direction)
        {
            TerrainOp op = OpOf(piece);
            int tool = ToolOf(player);
            if (op == null || tool < 0) return 0;
            TerrainOp.Settings settings = op.m_settings;
            float game = GameRadius(settings);
            if (game <= 0.01f) return 0;
            float before = Factor(tool, settings, game);
            float next;
            if (SquareFor(tool, settings))
            {
                // For a square, counts whole metres of half-side. For example, a game radius of 2
                // and factor 1.5 give ceil(2.999) = 3; one step up gives 4, then (4 - 0.01)/2 =
                // 1.995, and the 0.01 makes Say's ceiling land back on 4.
                int own = Mathf.Max(1, Mathf.CeilToInt(game * before - 0.001f));
                own += direction * (own >= 8 ? 2 : 1);
                next = (own - 0.01f) / game;
            }
            else
            {
                float now = game * before;
                // Going down measures just below the radius, so at exactly 4 m the step is 0.5 and
                // gives 3.5 rather than 3.
                float step = MetreStep(direction > 0 ? now : Mathf.Max(0f, now - 0.01f));
                // Rounds to the nearest half metre; for example, 3 + 0.5 = 3.5 m, which is a
                // factor of 1.75 on a game radius of 2.
                now = Mathf.Round((now + step * direction) * 2f) / 2f;
                next = now / game;
            }
            float least = Smallest(settings, tool, game);
            float most = Cap(game);
            next = Mathf.Clamp(next, least, most);
            SetSize(tool, next);
            return Mathf.Abs(next - before) < 0.001f ? (direction > 0 ? 2 : -2) : direction;
        }

        /// <summary>
        /// A square is shown as its full side, which is twice the rounded-up half-side.
        /// </summary>
        private static void Say(Player player, Piece piece, int result)
        {
            TerrainOp op = OpOf(piece);
            int tool = ToolOf(player);
            if (op == null || tool < 0) return;
            TerrainOp.Settings settings = op.m_settings;
            float game = GameRadius(settings);
            if (game <= 0.01f) return;
            float metres = game * Factor(tool, settings, game);
            string name = Localization.instance != null ? Localization.instance.Localize(piece.m_name) : piece.name;
            string size = SquareFor(tool, settings)
                ? Loc.T("feata_hoesize_square", name, (Mathf.Max(1, Mathf.CeilToInt(metres - 0.001f)) * 2).ToString(CultureInfo.InvariantCulture))
                : Loc.T("feata_hoesize_circle", name, metres.ToString("0.##", CultureInfo.InvariantCulture));
            // At the top limit, shows the metre limit when that is the larger cap, and otherwise
            // the multiplier.
            if (result == 2)
            {
                float most = BiggestMetres();
                size += " " + (most > 0f && most / game > Multiplier()
                    ? Loc.T("hoe1125_most_m", most.ToString("0.##", CultureInfo.InvariantCulture))
                    : Loc.T("feata_hoesize_most", Multiplier().ToString("0.##", CultureInfo.InvariantCulture)));
            }
            else if (result == -2) size += " " + Loc.T("feata_hoesize_least");
            player.Message(MessageHud.MessageType.Center, size);
        }

        /// <summary>
        /// Meant to sit on other wheel reads: while the shortcut is held, any read but Tick's own
        /// comes back as zero.
        /// </summary>
        internal static void EatWheel(ref float result)
        {
            if (!_reading && result != 0f && Holding()) result = 0f;
        }

        /// <summary>
        /// The stroke state is cleared on every call, so a stroke that does not match leaves
        /// nothing for Send.
        /// </summary>
        internal static void Scale(TerrainOp op)
        {
            _stroke = null;
            _changed = false;
            _shaped = false;
            if (TerrainOp.m_forceDisableTerrainOps || op == null || op.m_settings == null) return;
            Player player = Player.m_localPlayer;
            if (player == null || !player.InPlaceMode()) return;
            Piece piece = player.GetSelectedPiece();
            TerrainOp selected = OpOf(piece);
            // Acts only on a separate instance of the selected piece, matched by prefab name, and
            // never on the selected piece's own settings.
            if (selected == null || selected.m_settings == op.m_settings
                || Utils.GetPrefabName(op.gameObject.name) != piece.name) return;
            int tool = ToolOf(player);
            if (tool < 0) return;
            // _stroke is set before the On and reset-ground checks, so Send still takes an undo
            // snapshot for those strokes.
            _stroke = op;
            if (!On() || piece.name == "MP_ResetGround") return;
            TerrainOp.Settings styled = selected.m_settings;
            TerrainOp.Settings settings = op.m_settings;
            float ratio = Ratio(player, piece);
            if (Mathf.Abs(ratio - 1f) >= 0.001f)
            {
                // Radii come from the selected piece's settings times the ratio, so each stroke is
                // scaled from the prefab and never builds on an earlier one.
                settings.m_levelRadius = styled.m_levelRadius * ratio;
                settings.m_raiseRadius = styled.m_raiseRadius * ratio;
                settings.m_smoothRadius = styled.m_smoothRadius * ratio;
                settings.m_paintRadius = styled.m_paintRadius * ratio;
                _changed = true;
            }
            bool square = SquareFor(tool, styled);
            if (square != styled.m_square)
            {
                settings.m_square = square;
                _changed = true;
                _shaped = true;
            }
        }

        /// <summary>
        /// Returns true to let the game send the stroke itself, or false after this method has sent
        /// it with the trailer.
        /// </summary>
        internal static bool Send(TerrainComp comp, TerrainOp op)
        {
            if (op == null || op != _stroke || op.m_settings == null) return true;
            HoeUndo.Snapshot(comp, op);
            bool slope = HoeCraft.Sloped(op.m_settings);
            bool level = !slope && HoeCraft.LockedLevel(op.m_settings);
            // The trailer is sent only when the size or shape changed or a slope or level lock is
            // active, and never for MP_ResetGround.
            if ((!_changed && !slope && !level) || View == null || Utils.GetPrefabName(op.gameObject.name) == "MP_ResetGround") return true;
            ZNetView nview = View.Invoke(comp);
            if (nview == null || !nview.IsValid()) return true;
            TerrainOp.Settings settings = op.m_settings;
            ZPackage pkg = new ZPackage();
            // These fields are written in the same order the game uses, so Receive can read the
            // hash and then the trailer.
            pkg.Write(op.transform.position);
            pkg.Write(settings.m_rotation);
            if (settings.m_rotation) pkg.Write(op.transform.forward);
            settings.Serialize(pkg, op.gameObject);
            Vector3 slopeBegin = HoeCraft.SlopeStart;
            Vector3 slopeEnd = HoeCraft.SlopeEnd;
            if (level)
            {
                Vector3 at = op.transform.position;
                // A level lock is sent as a flat slope, 4 m long in x at the locked height.
                slopeBegin = new Vector3(at.x - 2f, HoeCraft.LockHeight, at.z);
                slopeEnd = new Vector3(at.x + 2f, HoeCraft.LockHeight, at.z);
            }
            Write(pkg, settings, Flags(settings, slope || level, _shaped), slopeBegin, slopeEnd);
            ++Sent;
            nview.InvokeRPC("RPC_ApplyOperation", pkg);
            return false;
        }

        private static int Flags(TerrainOp.Settings settings, bool slope, bool shaped)
        {
            int flags = shaped ? (settings.m_square ? FlagSquare : FlagRound) : 0;
            return slope ? flags | FlagSlope : flags;
        }

        /// <summary>
        /// Receive reads the fields in this same order: marker, four radii, flags, and then two
        /// points only when the slope bit is set.
        /// </summary>
        internal static void Write(ZPackage pkg, TerrainOp.Settings settings, int flags, Vector3 start, Vector3 end)
        {
            pkg.Write(Marker2);
            pkg.Write(settings.m_levelRadius);
            pkg.Write(settings.m_raiseRadius);
            pkg.Write(settings.m_smoothRadius);
            pkg.Write(settings.m_paintRadius);
            pkg.Write(flags);
            if ((flags & FlagSlope) != 0)
            {
                pkg.Write(start);
                pkg.Write(end);
            }
        }

        /// <summary>
        /// Runs only on the owner of the terrain, and rewinds the package to where it started on
        /// every bail-out so the game's handler can read it from the top.
        /// </summary>
        internal static bool Receive(TerrainComp comp, ZPackage pkg)
        {
            if (pkg == null || View == null || DoOperation == null || Copy == null || ObjectDB.instance == null) return true;
            ZNetView nview = View.Invoke(comp);
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return true;
            int start = pkg.GetPos();
            try
            {
                Vector3 point = pkg.ReadVector3();
                Vector3 normal = Vector3.zero;
                if (pkg.ReadBool()) normal = pkg.ReadVector3();
                int hash = pkg.ReadInt();
                // At least 20 bytes must follow for the marker and four floats; after DirtyMagic,
                // 24 bytes allow for the skipped float and the real marker.
                if (pkg.Size() - pkg.GetPos() < 20)
                {
                    pkg.SetPos(start);
                    return true;
                }
                int magic = pkg.ReadInt();
                if (magic == DirtyMagic && pkg.Size() - pkg.GetPos() >= 24)
                {
                    pkg.ReadSingle();
                    magic = pkg.ReadInt();
                }
                if (magic != Marker && magic != Marker2)
                {
                    pkg.SetPos(start);
                    return true;
                }
                float level = pkg.ReadSingle();
                float raise = pkg.ReadSingle();
                float smooth = pkg.ReadSingle();
                float paint = pkg.ReadSingle();
                int flags = 0;
                Vector3 slopeBegin = Vector3.zero;
                Vector3 slopeEnd = Vector3.zero;
                if (magic == Marker2)
                {
                    flags = pkg.ReadInt();
                    if ((flags & FlagSlope) != 0)
                    {
                        slopeBegin = pkg.ReadVector3();
                        slopeEnd = pkg.ReadVector3();
                    }
                }
                TerrainOp prefab;
                TerrainOp.Settings settings;
                if (!ObjectDB.instance.TryGetTerrainOp(hash, out prefab) || prefab == null
                    || prefab.m_settings == null || (settings = Copy(prefab.m_settings) as TerrainOp.Settings) == null)
                {
                    pkg.SetPos(start);
                    return true;
                }
                float scale = Mathf.Max(0.01f, TerrainTools.Applied(prefab.m_settings));
                // The cap is a multiple of the prefab radius. For example, a prefab radius of 4 at
                // scale 2 is a game radius of 2; with a Cap of 10 this gives 5, so a radius may
                // reach about 4 × 5.
                float most = Cap(prefab.m_settings.GetRadius() / scale) / scale;
                settings.m_levelRadius = Fit(level, prefab.m_settings.m_levelRadius, most);
                settings.m_raiseRadius = Fit(raise, prefab.m_settings.m_raiseRadius, most);
                settings.m_smoothRadius = Fit(smooth, prefab.m_settings.m_smoothRadius, most);
                settings.m_paintRadius = Fit(paint, prefab.m_settings.m_paintRadius, most);
                if ((flags & FlagSquare) != 0) settings.m_square = true;
                else if ((flags & FlagRound) != 0) settings.m_square = false;
                bool slope = (flags & FlagSlope) != 0 && HoeCraft.Levels(settings) && HoeCraft.SlopeFits(slopeBegin, slopeEnd);
                // ForcedSquare and the slope are both cleared in finally, so they do not outlast
                // this one operation even if it throws.
                GroundTools.ForcedSquare = (flags & FlagSquare) != 0;
                if (slope) HoeCraft.BeginSlope(slopeBegin, slopeEnd);
                try { ++Taken; DoOperation(comp, point, normal, settings); }
                finally { GroundTools.ForcedSquare = false; HoeCraft.EndSlope(); }
                return false;
            }
            catch (Exception e)
            {
                Plugin.Detail("A sized hoe stroke could not be read, so the game's own size is used: " + e.Message);
                pkg.SetPos(start);
                return true;
            }
        }

        /// <summary>
        /// NaN, infinite values or a prefab radius of zero give the prefab value. For example, 30
        /// asked with a prefab of 4 and most of 5 is clamped to 20.02.
        /// </summary>
        private static float Fit(float wanted, float prefab, float most)
        {
            if (float.IsNaN(wanted) || float.IsInfinity(wanted) || prefab <= 0f) return prefab;
            return Mathf.Clamp(wanted, Mathf.Min(0.1f, prefab), Mathf.Max(prefab, prefab * most * 1.001f));
        }

        /// <summary>
        /// Uses this feature's shape when the local player holds a tool and the feature is on;
        /// otherwise the prefab's square flag counts only when Plugin.SquareGroundTools is enabled.
        /// </summary>
        internal static bool MarkerSquare(TerrainOp op)
        {
            if (op == null || op.m_settings == null) return false;
            Player player = Player.m_localPlayer;
            int tool = player != null ? ToolOf(player) : -1;
            return tool >= 0 && On() ? SquareFor(tool, op.m_settings) : op.m_settings.m_square && Plugin.SquareGroundTools != null && Plugin.SquareGroundTools.Value;
        }

        /// <summary>
        /// Acts only on projectors inside the placement ghost; the base radius comes from the piece
        /// prefab's own projector and is looked up again only when the selected piece changes.
        /// </summary>
        internal static void SizeTheMarker(CircleProjector projector)
        {
            if (projector == null || Ghost == null) return;
            Player player = Player.m_localPlayer;
            GameObject ghost = player != null ? Ghost.Invoke(player) : null;
            if (ghost == null || projector.transform.root != ghost.transform) return;
            Piece piece = player.GetSelectedPiece();
            if (piece == null) return;
            if (piece != _markerPiece)
            {
                _markerPiece = piece;
                CircleProjector source = piece.GetComponentInChildren<CircleProjector>(true);
                _markerRadius = source != null ? source.m_radius : 0f;
            }
            if (_markerRadius > 0f)
            {
                TerrainOp op = OpOf(piece);
                // Ratio divides by Applied and this line multiplies it back, so the marker's
                // radius is the base radius times the chosen factor.
                projector.m_radius = _markerRadius * Ratio(player, piece) * (op != null ? TerrainTools.Applied(op.m_settings) : 1f);
            }
        }
    }
}
