/*
 * Shows one settings window at a time for a plate or lift piece, held in static fields. OpenPlate
 * or OpenLift picks the target, and Build lays out a wood panel with a caption and one button per
 * row. A row's click sends a slot number and a value to the piece. The window itself changes only
 * when Tick sees the target ZDO's data revision move; it then rebuilds and restores the selected
 * row. Tick also closes the window on cancel, on distance or when the target is lost.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CysaRa.Content;

// The settings window for a plate or a lift. Each row is a button that steps its
// value and sends it to the piece.
internal static class DoorsPanel
{
    private const float Width = 460f;

    /// <summary>
    /// This is the vertical spacing between rows, and it also sets the caption's height and the
    /// panel's height per row.
    /// </summary>
    private const float RowHeight = 44f;

    // The window is rebuilt whenever the piece's data changes, and the selected row
    // is kept across the rebuild.
    private static uint _revision = uint.MaxValue;

    /// <summary>
    /// Non-null exactly while the window exists, and IsOpen and Tick go by it.
    /// </summary>
    private static GameObject _panel;

    /// <summary>
    /// At most one of _plate and _lift is set, and Build shows plate rows whenever _plate is set.
    /// </summary>
    private static PlatePiece _plate;

    private static LiftPiece _lift;

    /// <summary>
    /// Index into Buttons of the row to select after the next Build; Open resets it to the first
    /// row.
    /// </summary>
    private static int _focus;

    private static readonly List<GameObject> Buttons = new List<GameObject>();

    private sealed class Row
    {
        public string Text;

        public Action Click;
    }

    internal static bool IsOpen
    {
        get { return _panel != null; }
    }

    internal static void OpenPlate(PlatePiece plate)
    {
        // Clearing the other target matters because Target and Build check the plate first.
        _lift = null;
        _plate = plate;
        Open();
    }

    internal static void OpenLift(LiftPiece lift)
    {
        _plate = null;
        _lift = lift;
        Open();
    }

    private static ZNetView Target
    {
        get
        {
            ZNetView view = _plate != null ? _plate.View : _lift != null ? _lift.View : null;
            // An invalid view counts as no target, which closes the window on the next Tick or
            // Build.
            return view != null && view.IsValid() ? view : null;
        }
    }

    private static void Open()
    {
        // If a window is already open, Build below reuses it rather than creating a second one.
        if (GUIManager.IsHeadless() || Player.m_localPlayer == null || GUIManager.CustomGUIFront == null || Target == null)
        {
            return;
        }

        _focus = 0;
        Build();
    }

    // Closes the window on cancel or once the player walks away, and rebuilds it
    // when the piece's data changes.
    internal static void Tick()
    {
        if (_panel == null)
        {
            return;
        }

        ZNetView view = Target;
        Player player = Player.m_localPlayer;
        // The window closes once the player is more than 8 units from the piece, measured as full
        // 3D distance.
        if (view == null || player == null || ControllerUi.CancelPressed()
            || Vector3.Distance(player.transform.position, view.transform.position) > 8f)
        {
            Close();
            return;
        }

        // The revision recorded at the last Build is compared, so any change to the ZDO's data
        // redraws the rows with current values.
        if (view.GetZDO().DataRevision != _revision)
        {
            Remember();
            Build();
        }
    }

    // The selection is read from the event system, so the same row is selected
    // again after the rebuild.
    private static void Remember()
    {
        if (EventSystem.current == null)
        {
            return;
        }

        GameObject selected = EventSystem.current.currentSelectedGameObject;
        // IndexOf gives -1 when the selection is not one of these buttons, and then the previous
        // _focus stays.
        int index = Buttons.IndexOf(selected);
        if (index >= 0)
        {
            _focus = index;
        }
    }

    private static void Close()
    {
        if (_panel != null)
        {
            // Input blocking is undone only here and only when a panel existed, matching the
            // single BlockInput(true) made when the panel is first created.
            UnityEngine.Object.Destroy(_panel);
            _panel = null;
            Buttons.Clear();
            GUIManager.BlockInput(false);
        }

        _plate = null;
        _lift = null;
    }

    private static int Next(int value, int count)
    {
        // Steps an index with wraparound, so with three values index 2 goes back to 0; count must
        // be above zero.
        return (value + 1) % count;
    }

    private static void Build()
    {
        ZNetView view = Target;
        if (view == null)
        {
            Close();
            return;
        }

        _revision = view.GetZDO().DataRevision;

        List<Row> rows = _plate != null ? PlateRows(_plate) : LiftRows(_lift);
        rows.Add(new Row { Text = Loc.T("doors_close"), Click = Close });

        // The panel sizes to its rows, so a piece can grow more rows without
        // the buttons running off its bottom edge.
        string title = Loc.T(_plate != null ? "doors_plate_name" : "doors_lift_name");
        GUIManager manager = GUIManager.Instance;
        // A lift has two rows plus the close row, giving 110 + 44 × 3 = 242 units of height.
        float height = 110f + RowHeight * rows.Count;

        if (_panel == null)
        {
            _panel = manager.CreateWoodpanel(
                GUIManager.CustomGUIFront.transform,
                new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f),
                Vector2.zero,
                Width,
                height);

            PanelScale.Attach((RectTransform)_panel.transform, new Vector2(Width, height));
            PanelScale.KeepOnScreen((RectTransform)_panel.transform);
            GUIManager.BlockInput(true);
        }
        else
        {
            // On a rebuild the existing panel is kept, so input stays blocked; only its children
            // are destroyed and its size is updated.
            for (int i = _panel.transform.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.Destroy(_panel.transform.GetChild(i).gameObject);
            }

            ((RectTransform)_panel.transform).sizeDelta = new Vector2(Width, height);
        }

        Buttons.Clear();

        Text caption = manager.CreateText(
            title,
            _panel.transform,
            new Vector2(0.5f, 1f),
            new Vector2(0.5f, 1f),
            new Vector2(0f, -40f),
            manager.NorseBold,
            30,
            manager.ValheimOrange,
            true,
            Color.black,
            420f,
            RowHeight,
            false).GetComponent<Text>();

        if (caption != null)
        {
            caption.alignment = TextAnchor.MiddleCenter;
        }

        for (int i = 0; i < rows.Count; i++)
        {
            Row row = rows[i];
            // Buttons sit 95 units below the top edge and one RowHeight apart, so the third row (i
            // = 2) is at -183.
            GameObject button = manager.CreateButton(
                row.Text,
                _panel.transform,
                new Vector2(0.5f, 1f),
                new Vector2(0.5f, 1f),
                new Vector2(0f, -95f - RowHeight * i),
                400f,
                38f);

            button.name = "mp_doors_" + i;
            Action click = row.Click;
            button.GetComponent<Button>()?.onClick.AddListener(() => click());
            Buttons.Add(button);
        }

        // If the remembered row no longer exists, as when the row count shrinks, the first button
        // is selected instead.
        GameObject selected = _focus >= 0 && _focus < Buttons.Count ? Buttons[_focus]
            : Buttons.Count > 0 ? Buttons[0] : null;

        if (selected != null && EventSystem.current != null)
        {
            EventSystem.current.SetSelectedGameObject(selected);
        }

        ControllerUi.Focus(_panel);
    }

    private static List<Row> PlateRows(PlatePiece plate)
    {
        List<Row> rows = new List<Row>();

        // Each stored setting is an index into the matching value table on PlatePiece, read with a
        // default index and the table's length.
        int radius = plate.Get("MP_plate_r", 1, PlatePiece.Radii.Length);
        int doors = plate.Get("MP_plate_d", 2, PlatePiece.DoorRadii.Length);
        int hold = plate.Get("MP_plate_h", 2, PlatePiece.Holds.Length);
        int delay = plate.Get("MP_plate_w", 0, PlatePiece.Delays.Length);
        int flags = plate.Flags;

        // Slots 0 to 3 take the next table index, wrapping to the first value after the last.
        rows.Add(new Row
        {
            Text = Loc.T("doors_plate_radius", Number(PlatePiece.Radii[radius])),
            Click = () => plate.Send(0, Next(radius, PlatePiece.Radii.Length))
        });

        rows.Add(new Row
        {
            Text = Loc.T("doors_plate_doors", Number(PlatePiece.DoorRadii[doors])),
            Click = () => plate.Send(1, Next(doors, PlatePiece.DoorRadii.Length))
        });

        rows.Add(new Row
        {
            Text = Loc.T("doors_plate_hold", Number(PlatePiece.Holds[hold])),
            Click = () => plate.Send(2, Next(hold, PlatePiece.Holds.Length))
        });

        rows.Add(new Row
        {
            Text = Loc.T("doors_plate_delay", Number(PlatePiece.Delays[delay])),
            Click = () => plate.Send(3, Next(delay, PlatePiece.Delays.Length))
        });

        // The flags share one bit mask sent in slot 4. Each flag row sends the mask as read at
        // build time with its own bit flipped, so with flags 5 the invert row sends 7.
        AddFlag(rows, plate, flags, 1, "doors_plate_toggle");
        AddFlag(rows, plate, flags, 2, "doors_plate_invert");
        AddFlag(rows, plate, flags, 4, "doors_plate_players");
        AddFlag(rows, plate, flags, 8, "doors_plate_companions");
        AddFlag(rows, plate, flags, 16, "doors_plate_tames");

        // The strangers row is offered only to the piece's creator, or to anyone on a
        // piece no one owns.
        Player player = Player.m_localPlayer;
        bool entitled = player != null && plate.Piece != null
            && (plate.Piece.GetCreator() == player.GetPlayerID() || plate.Piece.GetCreator() == 0);
        if (PackDoors.StrangersOn && entitled)
        {
            AddFlag(rows, plate, flags, 32, "doors_plate_strangers");
        }

        return rows;
    }

    private static void AddFlag(List<Row> rows, PlatePiece plate, int flags, int bit, string key)
    {
        rows.Add(new Row
        {
            Text = Loc.T(key, DoorPieces.OnOff((flags & bit) != 0)),
            Click = () => plate.Send(4, flags ^ bit)
        });
    }

    private static List<Row> LiftRows(LiftPiece lift)
    {
        List<Row> rows = new List<Row>();

        // Defaults are index 3 for height and index 2 for speed in the LiftPiece tables, and slots
        // 0 and 1 take the next index.
        int height = lift.Get("MP_lift_h", 3, LiftPiece.Heights.Length);
        int speed = lift.Get("MP_lift_s", 2, LiftPiece.Speeds.Length);

        rows.Add(new Row
        {
            Text = Loc.T("doors_lift_height", Number(LiftPiece.Heights[height])),
            Click = () => lift.Send(0, Next(height, LiftPiece.Heights.Length))
        });

        rows.Add(new Row
        {
            Text = Loc.T("doors_lift_speed", Number(LiftPiece.Speeds[speed])),
            Click = () => lift.Send(1, Next(speed, LiftPiece.Speeds.Length))
        });

        return rows;
    }

    // Values keep at most one decimal, so 3 reads as "3" and 4.5 as "4.5".
    private static string Number(float value)
    {
        // Values within 0.01 of a whole number drop the decimal, so 2.004 reads as "2". The
        // invariant culture keeps a dot as the separator under any system locale.
        return value.ToString(Mathf.Abs(value - Mathf.Round(value)) < 0.01f ? "0" : "0.0", CultureInfo.InvariantCulture);
    }
}
