using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CysaRa.Content
{
    // The build menu: how many rows it shows and where it sits.
    //
    // Rows grows the grid past the game's six, and the window and its list
    // with it. Movable lets the player drag the window, and each tool keeps
    // its own place. While the step-aside layout is on, the game's six rows
    // and its own place are kept.
    [HarmonyPatch]
    internal static class BuildPanel
    {
        internal static PlayerOption<bool> Movable;
        internal static PlayerOption<int> Rows;

        internal const string AsideKey = "1 - Quality of Life/Movable build panel";

        private const int GameRows = 6;
        private static bool Aside { get { return StepAside.IsAside(AsideKey); } }

        internal static int RowCount()
        {
            // While the step-aside layout is on, or before the option exists, the game's six rows
            // are kept.
            if (Rows == null || Aside) { return GameRows; }
            // Clamped to 6..12, so a setting of 3 gives 6 and 20 gives 12.
            return Mathf.Clamp(Rows.Value, GameRows, 12);
        }

        internal static int LastRow() { return RowCount() - 1; }

        private static readonly System.Reflection.MethodInfo RowsCall =
            AccessTools.Method(typeof(BuildPanel), "RowCount");
        private static readonly System.Reflection.MethodInfo LastRowCall =
            AccessTools.Method(typeof(BuildPanel), "LastRow");

        // Four places carry the same six: the count the list fills, the count
        // the pick works in, and where the wheel moves down and back. The
        // first such count in each is swapped for a call to ours, and one
        // where none is found is a game version this was not written for:
        // that part keeps the game's own layout, and the warning below is the
        // one thing that says so.
        private static IEnumerable<CodeInstruction> Swap(
            IEnumerable<CodeInstruction> instructions,
            System.Reflection.Emit.OpCode code, System.Reflection.MethodInfo call, string where)
        {
            bool done = false;
            foreach (CodeInstruction instruction in instructions)
            {
                // Only the first matching constant is swapped; later ones in the same method are
                // left as the game wrote them.
                if (!done && instruction.opcode == code)
                {
                    done = true;
                    CodeInstruction replacement = new CodeInstruction(OpCodes.Call, call);
                    // Labels and exception blocks move to the call so jumps that targeted the old
                    // constant still land on it.
                    replacement.labels.AddRange(instruction.labels);
                    replacement.blocks.AddRange(instruction.blocks);
                    yield return replacement;
                    continue;
                }
                yield return instruction;
            }
            if (!done)
            {
                Plugin.Log.LogWarning("Build panel rows found no row count in " + where
                    + ", so that part keeps the game's six rows.");
            }
        }

        // The list's count is where the rows are drawn, and the pick's is
        // where a cell is found from: the two places that have to agree.
        [HarmonyTranspiler]
        [HarmonyPatch(typeof(Hud), "UpdatePieceList")]
        private static IEnumerable<CodeInstruction> ListRows(IEnumerable<CodeInstruction> instructions)
        {
            return Swap(instructions, OpCodes.Ldc_I4_6, RowsCall, "Hud.UpdatePieceList");
        }

        [HarmonyTranspiler]
        [HarmonyPatch(typeof(Hud), "GetSelectedGrid")]
        private static IEnumerable<CodeInstruction> PickRows(IEnumerable<CodeInstruction> instructions)
        {
            return Swap(instructions, OpCodes.Ldc_I4_6, RowsCall, "Hud.GetSelectedGrid");
        }

        // The two places that move the pick down and up past an end read the
        // row count and the last row off our layout.
        [HarmonyTranspiler]
        [HarmonyPatch(typeof(PieceTable), "DownPiece")]
        private static IEnumerable<CodeInstruction> DownRows(IEnumerable<CodeInstruction> instructions)
        {
            return Swap(instructions, OpCodes.Ldc_I4_6, RowsCall, "PieceTable.DownPiece");
        }

        [HarmonyTranspiler]
        [HarmonyPatch(typeof(PieceTable), "UpPiece")]
        private static IEnumerable<CodeInstruction> UpRows(IEnumerable<CodeInstruction> instructions)
        {
            // UpPiece wraps to the last row, which the game writes as 5; LastRow gives RowCount()
            // - 1, so 5 for six rows and 9 for ten.
            return Swap(instructions, OpCodes.Ldc_I4_5, LastRowCall, "PieceTable.UpPiece");
        }

        // Each tool keeps its own place for the window, so it can be dragged
        // to wherever it reads best for that tool. A tool never moved keeps
        // the game's place, so nothing shifts for anyone who never touches this.
        private static readonly Dictionary<string, Vector2> Spots = new Dictionary<string, Vector2>(StringComparer.Ordinal);
        private static bool _loaded;

        // What the window was built at, so it is grown from that and not from
        // its own growth, and is put back there on reset.
        private static RectTransform _window;
        private static Vector2 _windowSize;
        private static Vector2 _windowHome;
        private static Vector2 _maskSize;
        private static int _rowsApplied = -1;
        private static string _toolApplied;
        private static GameObject _toolPrefab;
        private static string _toolName;
        private static RectTransform _dragWindow;
        private static PanelDrag _drag;

        private static string FilePath
        {
            get { return Path.Combine(Paths.ConfigPath, "cysara.buildpanel.txt"); }
        }

        private static void Load()
        {
            if (_loaded) { return; }
            _loaded = true;
            try
            {
                if (!File.Exists(FilePath)) { return; }
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    // The last '=' on the line splits the tool's name from
                    // its place.
                    int equals = line.LastIndexOf('=');
                    // A line with no '=' or starting with one has no tool name and is skipped.
                    if (equals <= 0) { continue; }
                    string[] split = line.Substring(equals + 1).Split(new char[] { ',' });
                    float left, up;
                    if (split.Length == 2
                        && float.TryParse(split[0], NumberStyles.Float, CultureInfo.InvariantCulture, out left)
                        && float.TryParse(split[1], NumberStyles.Float, CultureInfo.InvariantCulture, out up))
                    {
                        // A later line for the same tool replaces an earlier one.
                        Spots[line.Substring(0, equals)] = new Vector2(left, up);
                    }
                }
            }
            catch (Exception oops)
            {
                Plugin.Log.LogWarning("Could not read the build panel places: " + oops.Message);
            }
        }

        private static void Save()
        {
            try
            {
                List<string> lines = new List<string>();
                foreach (KeyValuePair<string, Vector2> spot in Spots)
                {
                    // One decimal at most with the invariant culture, so the file reads back the
                    // same in any locale; 12.34 is saved as 12.3.
                    lines.Add(spot.Key + "=" + spot.Value.x.ToString("0.#", CultureInfo.InvariantCulture)
                        + "," + spot.Value.y.ToString("0.#", CultureInfo.InvariantCulture));
                }
                File.WriteAllLines(FilePath, lines.ToArray());
            }
            catch (Exception oops)
            {
                Plugin.Log.LogWarning("Could not save the build panel place: " + oops.Message);
            }
        }

        // The tool in hand, under the name its place is kept under: its
        // prefab's own name. Bare hands, or an item with no prefab, share the
        // one name "tool".
        internal static string Tool()
        {
            Player player = Player.m_localPlayer;
            GameObject prefab = player != null ? GameAccess.RightItem(player)?.m_dropPrefab : null;
            if (prefab != null)
            {
                // The name is cached by prefab so it is not read again every frame while the same
                // item is held.
                if (prefab != _toolPrefab) { _toolPrefab = prefab; _toolName = prefab.name; }
                return _toolName;
            }
            return "tool";
        }

        internal static void Moved(Vector2 offset)
        {
            Load();
            Spots[Tool()] = offset;
            Save();
        }

        internal static void Tick()
        {
            Hud hud = Hud.instance;
            if (hud == null || hud.m_pieceSelectionWindow == null || !hud.m_pieceSelectionWindow.activeInHierarchy) { return; }
            RectTransform rect = hud.m_pieceSelectionWindow.transform as RectTransform;
            if (rect == null) { return; }

            if (_window != rect)
            {
                // A window rebuilt for another layout: what it was built at is
                // what this stretches, and what it returns to on reset.
                _window = rect;
                _windowSize = rect.sizeDelta;
                _windowHome = rect.anchoredPosition;
                _maskSize = hud.m_pieceListMask != null ? hud.m_pieceListMask.sizeDelta : Vector2.zero;
                // Resetting both applied markers makes the code below re-grow and re-place the new
                // window on this same tick.
                _rowsApplied = -1;
                _toolApplied = null;
            }

            int rows = RowCount();
            if (rows != _rowsApplied)
            {
                _rowsApplied = rows;
                // Each row past six adds one icon spacing: with spacing 70 and 9 rows, 3 * 70 =
                // 210 is added to both window and mask height.
                float gained = (rows - GameRows) * hud.m_pieceIconSpacing;
                // Grown from the size the window was built at, so changing rows repeatedly does
                // not stack the growth.
                rect.sizeDelta = _windowSize + new Vector2(0f, gained);
                if (hud.m_pieceListMask != null)
                {
                    hud.m_pieceListMask.sizeDelta = _maskSize + new Vector2(0f, gained);
                }
            }

            bool movable = Movable != null && Movable.Value && !Aside;
            if (_dragWindow != rect) { _dragWindow = rect; _drag = rect.GetComponent<PanelDrag>(); }
            PanelDrag have = _drag;
            if (movable && have == null) { _drag = rect.gameObject.AddComponent<PanelDrag>(); }
            else if (!movable && have != null) { _drag = null; UnityEngine.Object.Destroy(have); rect.anchoredPosition = _windowHome; _toolApplied = null; }
            if (!movable) { return; }

            string tool = Tool();
            // The tool's place is applied only when the tool changes, so a drag in progress is not
            // pulled back every frame.
            if (tool == _toolApplied) { return; }
            _toolApplied = tool;
            Load();
            rect.anchoredPosition = Spots.TryGetValue(tool, out Vector2 spot) ? spot : _windowHome;
            PanelScale.KeepOnScreen(rect);
        }

        internal static void Home()
        {
            if (_window != null) { _window.anchoredPosition = _windowHome; }
            Load();
            // Forgetting the tool's entry makes it use the game's place from now on, and the file
            // is rewritten without it.
            Spots.Remove(Tool());
            Save();
        }
    }

    // Dragging the build window. Where it is let go is kept for the tool in
    // hand.
    internal sealed class PanelDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerClickHandler
    {
        private RectTransform _rect;
        private Canvas _canvas;

        private void Awake()
        {
            _rect = (RectTransform)transform;
            _canvas = GetComponentInParent<Canvas>();
        }

        public void OnBeginDrag(PointerEventData data) { }

        public void OnDrag(PointerEventData data)
        {
            float scale = _canvas != null ? _canvas.scaleFactor : 1f;
            // Pointer deltas are in screen pixels; dividing by the canvas scale turns them into
            // layout units, and the 0.01 floor keeps a zero scale from dividing by zero.
            _rect.anchoredPosition += data.delta / Mathf.Max(0.01f, scale);
        }

        public void OnEndDrag(PointerEventData data)
        {
            // Clamped on screen before the place is saved, so a stored place is always the clamped
            // one.
            PanelScale.KeepOnScreen(_rect);
            BuildPanel.Moved(_rect.anchoredPosition);
        }

        // Middle click puts it back where the game has it.
        public void OnPointerClick(PointerEventData data)
        {
            if (data.button == PointerEventData.InputButton.Middle) { BuildPanel.Home(); }
        }
    }
}
