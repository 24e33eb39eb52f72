/*
 * Fakes a still mouse pointer over the worn helmet's equipment-panel slot and then over a spare
 * helmet's bag slot, and counts how many frames the tooltip stays shown. Suite runs Check at three
 * GUI scales. Check sets up the inventory, equips a helmet, opens the inventory, finds both slots
 * and hands each to Watch. Watch aims the pointer at a slot's centre, turns off the input module,
 * and sends enter and exit events itself each frame through Move. Harmony prefixes installed by
 * Hook feed it the faked position and log every tooltip hide and hover start into the shared Seen
 * list, all gated by _fake.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CysaRa.Content;

// Holds a faked pointer still over the worn helmet's equipment slot, and over a bag slot,
// and checks that the tooltip stays up the whole time.
internal static class PilotSlotTips
{
    /// <summary>
    /// Key under which Register stores the suite, also passed as the first argument of every Run.
    /// </summary>
    private const string S = "slottips";
    /// <summary>
    /// Set once by Hook; non-null means the patches are in place, so later Check runs don't patch
    /// again.
    /// </summary>
    private static Harmony _harmony;
    /// <summary>
    /// While true, Pointer replaces the game's pointer position and Hiding and Starting log; Watch
    /// sets and clears it, and Suite clears it again at the end.
    /// </summary>
    private static bool _fake;
    /// <summary>
    /// Position the faked pointer reports; it is widened to a Vector3 with z of 0 when returned.
    /// </summary>
    private static Vector2 _at;
    /// <summary>
    /// Shared log written by Hiding, Starting and Watch; Watch clears it before each watch and
    /// reports at most its first 40 entries.
    /// </summary>
    private static readonly List<string> Seen = new();
    /// <summary>
    /// Reads UITooltip's private static m_current; Watch counts a frame as shown only when this is
    /// the watched element's own tooltip.
    /// </summary>
    private static readonly AccessTools.FieldRef<UITooltip> Current =
        AccessTools.StaticFieldRefAccess<UITooltip>(AccessTools.Field(typeof(UITooltip), "m_current"));
    /// <summary>
    /// Reads the private static m_tooltip object; its activeSelf tells whether a tooltip is on
    /// screen.
    /// </summary>
    private static readonly AccessTools.FieldRef<GameObject> Shown =
        AccessTools.StaticFieldRefAccess<GameObject>(AccessTools.Field(typeof(UITooltip), "m_tooltip"));
    /// <summary>
    /// Reads the private static m_hovered object, logged only when the shown state changes.
    /// </summary>
    private static readonly AccessTools.FieldRef<GameObject> HoveredGo =
        AccessTools.StaticFieldRefAccess<GameObject>(AccessTools.Field(typeof(UITooltip), "m_hovered"));

    /// <summary>
    /// Stores by key, so calling Register again replaces the entry.
    /// </summary>
    internal static void Register() => TestPilot.Suites[S] = Suite;

    /// <summary>
    /// Each run uses 4 extra inventory rows and 3 rows past 9, with 120f passed as the last
    /// argument.
    /// </summary>
    private static IEnumerator Suite(TestPilot t)
    {
        // The same check at more than one gui scale.
        yield return t.Run(S, "equipment slot tooltip stays up, big bag, gui scale 1",
            c => Check(c, 1f, 4, 3), 120f);
        yield return t.Run(S, "equipment slot tooltip stays up, big bag, gui scale 1.5",
            c => Check(c, 1.5f, 4, 3), 120f);
        yield return t.Run(S, "equipment slot tooltip stays up, big bag, gui scale 2",
            c => Check(c, 2f, 4, 3), 120f);
        // Restores scale 1, ends faking and zeroes both row settings; the two equipment-slot
        // settings Check turns on stay on.
        GuiScaler.SetScale(1f);
        _fake = false;
        PilotKit.Cfg("9 - Crafting and inventory", "Extra inventory rows", 0);
        PilotKit.Cfg("9 - Crafting and inventory", "Bag rows past 9", 0);
    }

    private static void Hook()
    {
        // Guards against patching the same methods twice across the three scale runs.
        if (_harmony != null) return;
        _harmony = new Harmony("cysara.pilot.slottips");
        _harmony.Patch(AccessTools.Method(typeof(ZInput), "Internal_GetPointerPosition"),
            prefix: new HarmonyMethod(typeof(PilotSlotTips), nameof(Pointer)));
        _harmony.Patch(AccessTools.Method(typeof(UITooltip), "HideTooltip"),
            prefix: new HarmonyMethod(typeof(PilotSlotTips), nameof(Hiding)));
        _harmony.Patch(AccessTools.Method(typeof(UITooltip), nameof(UITooltip.OnHoverStart)),
            prefix: new HarmonyMethod(typeof(PilotSlotTips), nameof(Starting)));
    }

    /// <summary>
    /// Prefix: returning false skips the original, so the caller gets _at; returning true leaves
    /// the real pointer untouched.
    /// </summary>
    private static bool Pointer(ref Vector3 __result)
    {
        if (!_fake) return true;
        __result = _at;
        return false;
    }

    private static string Stack()
    {
        // StackTrace(2) skips this method and the prefix that called it; up to ten frames are
        // taken before this class's frames are dropped, so fewer may remain, joined nearest caller
        // first with " < ".
        System.Diagnostics.StackFrame[] f = new System.Diagnostics.StackTrace(2).GetFrames() ?? new System.Diagnostics.StackFrame[0];
        return string.Join(" < ", f.Take(10).Select(x => x.GetMethod()).Where(m => m != null && m.DeclaringType != typeof(PilotSlotTips)).Select(m => m.DeclaringType?.Name + "." + m.Name));
    }

    // Every hide while the pointer is faked, with who asked for it.
    private static void Hiding()
    {
        // activeSelf records whether the hide met a tooltip that was actually visible.
        if (_fake && Shown() != null)
            Seen.Add("f" + Time.frameCount + " hide active=" + Shown().activeSelf + " from " + Stack());
    }

    // Every hover start while the pointer is faked, with what was hovered and who started it.
    private static void Starting(UITooltip __instance, GameObject go)
    {
        // text= records only whether the tooltip's m_text is non-empty.
        if (_fake)
            Seen.Add("f" + Time.frameCount + " start on " + Path(__instance.transform) + " hovered=" + (go != null ? go.name : "null") + " text=" + (__instance.m_text != "") + " from " + Stack());
    }

    /// <summary>
    /// Walks up to the root and reverses, so Icon under Slot under Canvas gives "Canvas/Slot/Icon".
    /// </summary>
    private static string Path(Transform t)
    {
        List<string> parts = new();
        for (; t != null; t = t.parent) parts.Add(t.name);
        parts.Reverse();
        return string.Join("/", parts);
    }

    // How the slot sits in the panel, and which objects on it can be hit.
    private static string Tree(Transform t, int depth)
    {
        // Two spaces per depth; "(off)" marks an object inactive on its own.
        string line = new string(' ', depth * 2) + t.name + (t.gameObject.activeSelf ? "" : " (off)");
        foreach (Component c in t.GetComponents<Component>())
        {
            // Graphics show whether they take raycasts and are enabled, CanvasGroups whether they
            // block raycasts and their alpha; Transform and RectTransform are left out, other
            // components are named.
            if (c is Graphic gr) line += " [" + c.GetType().Name + " ray=" + gr.raycastTarget + " on=" + gr.enabled + "]";
            else if (c is CanvasGroup cg) line += " [CanvasGroup blocks=" + cg.blocksRaycasts + " alpha=" + cg.alpha + "]";
            else if (c is not Transform && c != null) line += " [" + c.GetType().Name + "]";
        }
        if (t is RectTransform rt) line += " size=" + rt.rect.size;
        line += "\n";
        // Recurses into every child, inactive ones included.
        for (int i = 0; i < t.childCount; i++) line += Tree(t.GetChild(i), depth + 1);
        return line;
    }

    // What the cursor is over right now.
    private static GameObject TopHit(Vector2 at)
    {
        // EventSystem.RaycastAll sorts its results, so the first hit is the topmost.
        List<RaycastResult> hits = new();
        EventSystem.current.RaycastAll(new PointerEventData(EventSystem.current) { position = at }, hits);
        return hits.Count > 0 ? hits[0].gameObject : null;
    }

    // Move the hover from one object to the next, so whatever it leaves gets told it
    // left and whatever it lands on gets told it arrived.
    private static void Move(ref GameObject entered, GameObject next)
    {
        // No events when the top object has not changed.
        if (entered == next) return;
        PointerEventData pe = new(EventSystem.current) { position = _at };
        if (entered != null)
            for (Transform t = entered.transform; t != null; t = t.parent)
            {
                // Exits climb from the old object and stop at the first ancestor that also holds
                // the new one. Going from Canvas/Slot/Icon to Canvas/Slot/Label exits Icon only;
                // Slot stays entered.
                if (next != null && next.transform.IsChildOf(t)) break;
                ExecuteEvents.Execute(t.gameObject, pe, ExecuteEvents.pointerExitHandler);
            }
        // Keeps the old target, since entered is overwritten before the enter walk needs it.
        GameObject left = entered;
        entered = next;
        pe.pointerEnter = next;
        if (next != null)
            for (Transform t = next.transform; t != null; t = t.parent)
            {
                // Mirror of the exit walk: in the example above only Label gets an enter.
                if (left != null && left.transform.IsChildOf(t)) break;
                ExecuteEvents.Execute(t.gameObject, pe, ExecuteEvents.pointerEnterHandler);
            }
    }

    // Where the slot is, in world units, and how the layout decided to draw it.
    private static string Spot(InventoryElement el)
    {
        RectTransform panel = EquipmentPanel.LayoutRect;
        // "none" when the panel has no layout rect yet.
        if (panel == null) return "none";
        Vector3[] corners = new Vector3[4];
        el.GetElementRectTransform().GetWorldCorners(corners);
        // Watch compares these strings frame to frame, so any change in position, scale to three
        // decimals, the private _columns or _withPortrait, or the slot's corners counts as a move.
        return "panel " + panel.anchoredPosition + " s" + panel.localScale.x.ToString("0.000") + " cols "
            + Traverse.Create(typeof(EquipmentPanel)).Field("_columns").GetValue() + " portrait "
            + Traverse.Create(typeof(EquipmentPanel)).Field("_withPortrait").GetValue()
            + " slot " + corners[0] + "-" + corners[2];
    }

    // Holds the pointer on the element for a while and records every frame the tooltip is up.
    private static IEnumerator Watch(TestPilot.Check c, string tag, InventoryElement element, float seconds)
    {
        RectTransform rect = element.GetElementRectTransform();
        Vector3[] corners = new Vector3[4];
        rect.GetWorldCorners(corners);
        // Midpoint of corner 0 and corner 2, the bottom-left and top-right corners.
        _at = (corners[0] + corners[2]) * 0.5f;
        // Nothing else can move the cursor now, and a hover touches both at once otherwise.
        BaseInputModule module = EventSystem.current.currentInputModule;
        if (module != null) module.enabled = false;
        _fake = true;
        Seen.Clear();
        // Clear first, or whatever is still being shown skews what comes next.
        UITooltip.HideTooltip();
        GameObject entered = null;
        // One frame lets the hide take effect before the first hover is sent.
        yield return null;
        UITooltip tip = element.m_tooltip;
        // The first Move sends enter events from nothing to whatever is on top at the slot centre.
        Move(ref entered, TopHit(_at));
        c.Put(tag + "_enter", entered != null ? Path(entered.transform) : "nothing");
        int shownFrames = 0;
        int flips = 0;
        bool was = false;
        string lastTop = "";
        List<string> tops = new();
        List<string> spots = new();
        string lastSpot = "";
        // Real time, so a changed game time scale does not stretch or shrink the watch.
        float until = Time.realtimeSinceStartup + seconds;
        while (Time.realtimeSinceStartup < until)
        {
            yield return null;
            Move(ref entered, TopHit(_at));
            GameObject shown = Shown();
            // Another element's tooltip being visible does not count.
            bool up = shown != null && shown.activeSelf && Current() == tip;
            if (up) shownFrames++;
            // The first appearance is itself a change, so a tooltip that comes up and stays gives
            // exactly one flip.
            if (up != was)
            {
                flips++;
                Seen.Add("f" + Time.frameCount + " shown=" + up + " current=" + (Current() != null ? Current().name : "null") + " hovered=" + (HoveredGo() != null ? HoveredGo().name : "null"));
                if (up && shown != null) c.Put(tag + "_tip_parent", Path(shown.transform.parent));
            }
            was = up;
            string spot = Spot(element);
            // Spots and tops record only changes: the first value plus one entry per change.
            if (spot != lastSpot) { spots.Add("f" + Time.frameCount + " " + spot); lastSpot = spot; }
            string top = entered != null ? Path(entered.transform) : "nothing";
            if (top != lastTop) { tops.Add("f" + Time.frameCount + " " + top); lastTop = top; }
        }
        _fake = false;
        // Moving to null sends exits up the whole chain before the input module takes over again.
        Move(ref entered, null);
        if (module != null) module.enabled = true;
        c.Put(tag + "_shown_frames", shownFrames);
        c.Put(tag + "_flips", flips);
        // Every change, in order.
        c.Put(tag + "_events", string.Join("\n", Seen.Take(40)));
        c.Put(tag + "_tops", string.Join("\n", tops.Take(40)));
        c.Put(tag + "_spots", string.Join("\n", spots.Take(40)));
        UITooltip.HideTooltip();
        // Passes only if shown more than 20 frames and never hidden again: 170 frames with 1
        // change passes, 170 frames with 3 changes fails.
        c.Expect(shownFrames > 20 && flips == 1, tag + " tooltip blinked: shown " + shownFrames + " frames, " + flips + " changes");
        // An unchanged panel leaves exactly one entry in spots.
        c.Expect(spots.Count <= 1, tag + " panel moved or changed shape " + spots.Count + " times under a still cursor");
    }

    /// <summary>
    /// extra and past feed the two inventory row settings.
    /// </summary>
    private static IEnumerator Check(TestPilot.Check c, float scale, int extra, int past)
    {
        Player p = PilotKit.Me;
        AdminPanel.Close();
        Hook();
        GuiScaler.SetScale(scale);
        PilotKit.Cfg("9 - Crafting and inventory", "Equipment and quick slots allowed", true);
        PilotKit.Cfg("9 - Crafting and inventory", "Equipment and quick slots", true);
        PilotKit.Cfg("9 - Crafting and inventory", "Extra inventory rows", extra);
        PilotKit.Cfg("9 - Crafting and inventory", "Bag rows past 9", past);
        yield return new WaitForSecondsRealtime(2f);
        // The predicate matches no item, so nothing is kept.
        PilotKit.ClearBagBut(_ => false);
        ItemDrop.ItemData helmet = PilotKit.Give("HelmetBronze", 1, 1);
        ItemDrop.ItemData spare = PilotKit.Give("HelmetLeather", 1, 1);
        // Expect returns its condition, so the run stops here when either give failed.
        if (!c.Expect(helmet != null && spare != null, "no helmets")) yield break;
        p.EquipItem(helmet);
        yield return new WaitForSecondsRealtime(2f);
        InventoryGui.instance.Show(null);
        // Once open, the panel sets its own place and the size just set takes a moment to land
        // on it; settle there before reading anything off it.
        yield return new WaitForSecondsRealtime(4f);
        InventoryElement[] els = Traverse.Create(typeof(EquipmentPanel)).Field("Elements").GetValue<InventoryElement[]>();
        int[] order = Traverse.Create(typeof(EquipmentPanel)).Field("Order").GetValue<int[]>();
        InventoryElement slot = null;
        // Element i is matched with equipment cell order[i]; the last active element holding the
        // worn helmet wins.
        for (int i = 0; i < order.Length; i++)
            if (els[i] != null && els[i].gameObject.activeInHierarchy && EquipmentSlots.ItemIn(EquipmentSlots.Cells[order[i]]) == helmet)
                slot = els[i];
        c.Put("helmet_in_slots", EquipmentSlots.InSlots(p.GetInventory(), helmet));
        if (!c.Expect(slot != null, "the worn helmet is not in an equipment panel slot"))
        {
            InventoryGui.instance.Hide();
            yield break;
        }
        c.Put("slot_tree", Tree(slot.transform, 0));
        c.Put("bag_size", p.GetInventory().GetWidth() + "x" + p.GetInventory().GetHeight());
        c.Put("screen", Screen.width + "x" + Screen.height);
        c.Put("panel_crowded", Traverse.Create(typeof(EquipmentPanel)).Field("_crowded").GetValue<bool>());
        c.Put("slot_canvas", Path(slot.GetComponentInParent<Canvas>().transform));
        // The spare helmet in the bag, for comparison.
        InventoryElement bag = null;
        foreach (InventoryElement e in Traverse.Create(InventoryGui.instance.m_playerGrid).Field("m_elements").GetValue<List<InventoryElement>>())
            if (e != null && e.Position == spare.m_gridPos) bag = e;
        c.Put("bag_tree", bag != null ? Tree(bag.transform, 0) : "none");
        yield return Watch(c, "panel", slot, 3f);
        bool onScreen = false;
        if (bag != null)
        {
            Vector3[] rim = new Vector3[4];
            bag.GetElementRectTransform().GetWorldCorners(rim);
            Vector3 spot = (rim[0] + rim[2]) * 0.5f;
            // The centre must lie strictly inside the screen rectangle, compared in the same units
            // as Screen.width and Screen.height.
            onScreen = spot.x > 0 && spot.y > 0 && spot.x < Screen.width && spot.y < Screen.height;
        }
        c.Put("bag_on_screen", onScreen);
        if (onScreen) yield return Watch(c, "bag", bag, 3f);
        // Closes the inventory and waits a second before the next scale run.
        InventoryGui.instance.Hide();
        yield return new WaitForSecondsRealtime(1f);
    }
}
