/*
 * Registers a set of coroutine test suites with the test pilot and runs in-game checks against
 * live UI and map state. Each check drives the game through its singletons, often reaching private
 * members through HarmonyLib's Traverse. It then measures screen rectangles or reads pins and
 * messages, and records findings with Put and assertions with Expect on the check object. Several
 * checks change config values, screen resolution, GUI scale or language, and restore them at the
 * end. The pin check writes a small file of pin positions that the relog check reads back in a
 * later session, so the two must run in that order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{

    // Test pilot suites for the layout fixes: the chat handle and panel,
    // the food slot refusal names the right thing, the auto pins keep
    // their icons across a relog, and a secondary map table read cannot
    // strip them again. Registered under "uiaudit".
    internal static class PilotUiAudit
    {
        /// <summary>
        /// Reused by every ScreenRect call to receive the four world corners, so its contents are
        /// only meaningful until the next call.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];
        private const string S = "uiaudit";

        /// <summary>
        /// Each key maps to one suite; "uiaudit" runs everything, and the other three keys run a
        /// single part each.
        /// </summary>
        internal static void Register()
        {
            // Assigning by index replaces any suite already registered under the same key instead
            // of throwing.
            TestPilot.Suites[S] = Suite;
            TestPilot.Suites["uiauditchat"] = ChatOnly;
            TestPilot.Suites["uiauditrelog"] = Relog;
            TestPilot.Suites["uiauditbuild"] = BuildOnly;
        }

        private static IEnumerator Suite(TestPilot t)
        {
            // The chat check runs through ChatOnly so the full suite and the chat-only suite share
            // one definition; the remaining checks run in order, each with its own timeout in
            // seconds.
            yield return ChatOnly(t);
            yield return t.Run(S, "food slot refusals say the true reason", c => Food(c), timeout: 180f);
            yield return t.Run(S, "F9 counts Food slots 3 as on", c => PanelOn(c), timeout: 120f);
            yield return t.Run(S, "build menu shows what nearby chests add", c => Build(c), timeout: 90f);
            yield return t.Run(S, "auto pins keep their item icon", c => Pins(c), timeout: 180f);
        }

        // Only the floating-menu check, for development.
        private static IEnumerator BuildOnly(TestPilot t)
        {
            yield return t.Run(S, "build menu shows what nearby chests add", c => Build(c), timeout: 90f);
        }

        // Only the chat part, for development.
        private static IEnumerator ChatOnly(TestPilot t)
        {
            yield return t.Run(S, "chat handle covers the visible chat", c => Chat(c), timeout: 180f);
        }

        // Only the relog part: run it, restart the game, run it again.
        private static IEnumerator Relog(TestPilot t)
        {
            yield return t.Run(S, "auto pins dressed after a relog", c => PinsAfterRelog(c), timeout: 60f);
        }

        // ---------- shared ----------------------------------------------

        internal static IEnumerator Snap(string name, TestPilot.Check c)
        {
            // Waits for the end of the frame so the capture includes the fully drawn UI. Shots go
            // to a "shots" folder beside the output directory, named with the run tag, so runs
            // under different tags do not overwrite each other.
            yield return new WaitForEndOfFrame();
            string dir = Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..", "shots"));
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, name + "_" + TestPilot.Instance.Tag + ".png");
            // ScreenCapture is looked up by name through reflection; if the type or method cannot
            // be found, no image is written, but the path is still recorded on the check.
            Type cap = Type.GetType("UnityEngine.ScreenCapture, UnityEngine.ScreenCaptureModule");
            cap?.GetMethod("CaptureScreenshot", new Type[] { typeof(string) })
                ?.Invoke(null, new object[] { path });
            c.Put("shot_" + name, path);
            // The one-second real-time pause gives the capture time to land on disk before the
            // caller moves on.
            yield return new WaitForSecondsRealtime(1f);
        }

        private static Rect ScreenRect(RectTransform rect)
        {
            // The camera must come from the root canvas. Overlay canvases need a null camera for
            // WorldToScreenPoint, while camera or world canvases need their world camera.
            Canvas root = rect.GetComponentInParent<Canvas>() is Canvas canvas ? canvas.rootCanvas : null;
            Camera cam = root != null && root.renderMode != RenderMode.ScreenSpaceOverlay ? root.worldCamera : null;
            rect.GetWorldCorners(Corners);
            // Corner 0 is bottom-left and corner 2 is top-right; taking min and max of both keeps
            // the rect positive even when the transform is flipped or rotated.
            Vector2 a = RectTransformUtility.WorldToScreenPoint(cam, Corners[0]);
            Vector2 b = RectTransformUtility.WorldToScreenPoint(cam, Corners[2]);
            return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
        }

        /// <summary>
        /// Formats a rect as "x,y wxh" in whole pixels; a rect at 10.4,20.6 with size 300 by 150.4
        /// prints "10,21 300x150".
        /// </summary>
        private static string R(Rect r) =>
            Mathf.RoundToInt(r.xMin) + "," + Mathf.RoundToInt(r.yMin) + " "
            + Mathf.RoundToInt(r.width) + "x" + Mathf.RoundToInt(r.height);

        // Every transform that could be the chat, with what each one means.
        private static string Dump(Transform at, int depth)
        {
            // Dump(panel, 3) lists the panel and up to three levels of children, each entry closed
            // by " || ", so the whole tree fits in one logged value.
            StringBuilder sb = new StringBuilder();
            Walk(at, depth, "", sb);
            return sb.ToString();
        }

        private static void Walk(Transform at, int depth, string path, StringBuilder sb)
        {
            // The path grows as "/parent/child", so each entry names its full route from the
            // starting transform.
            if (at == null) return;
            string me = path + "/" + at.name;
            RectTransform rt = at as RectTransform;
            Canvas canvas = at.GetComponent<Canvas>();
            Graphic g = at.GetComponent<Graphic>();
            // Inactive objects are still listed, marked " (off)", because a hidden part of the
            // chat is exactly what the dump has to reveal.
            sb.Append(me).Append(at.gameObject.activeInHierarchy ? "" : " (off)");
            if (rt != null)
                sb.Append(" screen ").Append(R(ScreenRect(rt)))
                  .Append(" amin ").Append(rt.anchorMin).Append(" amax ").Append(rt.anchorMax)
                  .Append(" piv ").Append(rt.pivot).Append(" pos ").Append(rt.anchoredPosition)
                  .Append(" size ").Append(rt.sizeDelta).Append(" scale ").Append(rt.localScale.x.ToString("0.##"));
            if (canvas != null)
                sb.Append(" CANVAS ").Append(canvas.renderMode)
                  .Append(canvas.isRootCanvas ? " root" : " nested")
                  .Append(" sf ").Append(canvas.scaleFactor.ToString("0.###"))
                  .Append(" cam ").Append(canvas.worldCamera != null ? canvas.worldCamera.name : "none");
            if (g != null)
                sb.Append(" ").Append(g.GetType().Name).Append(" a ")
                  .Append(g.color.a.ToString("0.##")).Append(g.enabled ? "" : " disabled");
            sb.Append(" || ");
            // Depth counts down per level; at 0 the node itself is written but its children are
            // not visited.
            if (depth <= 0) return;
            foreach (Transform c in at) Walk(c, depth - 1, me, sb);
        }

        // The area of an UI tree that something is actually drawn in.
        private static Rect Visible(RectTransform root, bool panelsOnly)
        {
            // Unions the screen rects of every active, enabled graphic with alpha at least 0.02
            // and size at least 2 by 2 pixels. The first qualifying rect seeds the result, and if
            // none qualify an empty Rect at the origin is returned.
            bool any = false;
            Rect result = new Rect();
            foreach (Graphic g in root.GetComponentsInChildren<Graphic>(false))
            {
                if (!g.enabled || g.color.a < 0.02f) continue;
                if (panelsOnly && !(g is UnityEngine.UI.Image)) continue;
                Rect r = ScreenRect(g.rectTransform);
                if (r.width < 2 || r.height < 2) continue;
                result = any
                    ? Rect.MinMaxRect(Mathf.Min(result.xMin, r.xMin), Mathf.Min(result.yMin, r.yMin),
                                      Mathf.Max(result.xMax, r.xMax), Mathf.Max(result.yMax, r.yMax))
                    : r;
                any = true;
            }
            return result;
        }

        // The largest image in the tree is the panel behind the text.
        private static Rect Biggest(RectTransform root)
        {
            // Only strictly larger areas replace the best, so on a tie the first image found wins;
            // with no visible image an empty Rect is returned.
            Rect best = new Rect();
            float bestArea = 0f;
            foreach (UnityEngine.UI.Image im in root.GetComponentsInChildren<UnityEngine.UI.Image>(false))
            {
                if (!im.enabled || im.color.a < 0.02f) continue;
                Rect r = ScreenRect(im.rectTransform);
                float area = r.width * r.height;
                if (area > bestArea)
                {
                    bestArea = area;
                    best = r;
                }
            }
            return best;
        }

        // The handle is the GameObject named mp_hud_<id>; it is its scene
        // object that has the RectTransform.
        private static RectTransform HandleOf(string id)
        {
            // GameObject.Find only sees active objects, so an inactive handle comes back as null
            // just like a missing one.
            GameObject h = GameObject.Find("mp_hud_" + id);
            return h != null ? h.transform as RectTransform : null;
        }

        /// <summary>
        /// The distance between two rects is taken as the largest gap between matching edges. For
        /// (0,0)-(100,50) against (4,0)-(100,58), the edge gaps are 4, 0, 0 and 8, so the result is
        /// 8.
        /// </summary>
        private static float Off(Rect a, Rect b) =>
            Mathf.Max(Mathf.Max(Mathf.Abs(a.xMin - b.xMin), Mathf.Abs(a.xMax - b.xMax)),
                Mathf.Max(Mathf.Abs(a.yMin - b.yMin), Mathf.Abs(a.yMax - b.yMax)));

        // ---------- the chat handle -------------------------------------

        private static IEnumerator Compare(TestPilot.Check c, string tag, float most)
        {
            // The one-second wait lets layout settle after whatever the caller just changed. The
            // handle is then compared with the largest image in the chat window, which is taken as
            // the visible backing panel, and must sit within most pixels of it on every edge.
            yield return new WaitForSecondsRealtime(1f);
            RectTransform panel = global::Chat.instance.m_chatWindow;
            RectTransform handle = HandleOf("chatframe");
            RectTransform rim = ChatWindow.LayoutRect;
            c.Put(tag + "_screen", Screen.width + "x" + Screen.height);
            c.Put(tag + "_dump", Dump(panel, 3));
            // Without an active handle there is nothing to measure, so the rest of the comparison
            // is skipped after the failed expectation.
            if (!c.Expect(handle != null && handle.gameObject.activeInHierarchy, tag + ": no chat handle in the editor"))
                yield break;
            Rect where = ScreenRect(handle);
            Rect backing = Biggest(panel);
            Rect text = Visible(panel, false);
            c.Put(tag + "_handle", R(where));
            c.Put(tag + "_panel", R(backing));
            c.Put(tag + "_visible", R(text));
            c.Put(tag + "_frame", rim != null ? rim.name + " " + R(ScreenRect(rim)) : "none");
            // Besides the offset itself, the raw dump, the screen size and the layout frame are
            // recorded so a failure can be explained from the log alone.
            c.Put(tag + "_off", Off(where, backing).ToString("0.#"));
            c.Expect(Off(where, backing) <= most,
                tag + ": handle " + R(where) + " is " + Off(where, backing).ToString("0")
                + " px off the visible chat panel " + R(backing));
        }

        private static IEnumerator Chat(TestPilot.Check c)
        {
            // Both settings must be on: the layout editor provides the handle and the better chat
            // window provides the panel being measured.
            PilotKit.Cfg("1 - Quality of Life", "Move HUD pieces", (object)true);
            PilotKit.Cfg("1 - Quality of Life", "Better chat window", (object)true);
            Chat chat = global::Chat.instance;
            if (!c.Expect(chat != null, "no chat")) yield break;
            // Six lines of text give the panel drawn content, so Visible and Biggest have
            // something to measure.
            for (int i = 0; i < 6; i++) chat.AddString("Test pilot line " + (i + 1) + " so the chat has something to show");
            // The private hide timer is zeroed through Traverse and the window is forced active,
            // so the chat panel is shown while it is measured.
            Traverse.Create(chat).Field("m_hideTimer").SetValue(0f);
            chat.m_chatWindow.gameObject.SetActive(true);
            yield return new WaitForSecondsRealtime(1f);
            // The handle is reset before the editor opens, so the first comparisons start from the
            // default layout and not from an earlier run's offset or scale.
            HudLayout.Reset("chatframe");
            HudLayoutEditor.Open();
            yield return new WaitForSecondsRealtime(1.5f);
            c.Put("editor_open", HudLayoutEditor.IsOpen);
            yield return Compare(c, "closed_1600", 6f);
            yield return Snap("chat_f10_closed_1600", c);
            // Open the typing line the same way chat does.
            Component input = Traverse.Create(chat).Field("m_input").GetValue<Component>();
            input.gameObject.SetActive(true);
            Traverse.Create(input).Method("ActivateInputField").GetValue();
            yield return Compare(c, "open_1600", 6f);
            yield return Snap("chat_f10_open_1600", c);
            Traverse.Create(input).Method("DeactivateInputField").GetValue();
            input.gameObject.SetActive(false);
            // Drag it somewhere it was not: to the half of the screen away
            // from where it sits, up and a little smaller.
            Rect before = Biggest(chat.m_chatWindow);
            // The move goes toward the other half of the screen. With a panel centred at x 1400 on
            // a 1600-wide screen, side is -1 and the offset becomes (-220, 120).
            float side = before.center.x > Screen.width * 0.5f ? -1f : 1f;
            HudLayout.SetOffset("chatframe", new Vector2(220f * side, 120f));
            HudLayout.SetScale("chatframe", 1.25f);
            yield return Compare(c, "moved_1600", 6f);
            Rect moved = Biggest(chat.m_chatWindow);
            c.Put("moved_from", R(before));
            c.Put("moved_to", R(moved));
            c.Put("moved_side", side);
            // Multiplying the horizontal shift by side makes the check direction-aware: the panel
            // must move at least 60 px the chosen way, at least 30 px up, and grow more than 10%
            // wider at scale 1.25.
            c.Expect((moved.center.x - before.center.x) * side > 60f
                    && moved.center.y - before.center.y > 30f,
                "moving the handle did not move the visible chat");
            c.Expect(moved.width > before.width * 1.1f, "scaling the handle did not scale the visible chat");
            yield return Snap("chat_f10_moved_1600", c);
            HudLayout.Reset("chatframe");
            // Other sizes of screen, and text, must not take it off again.
            Screen.SetResolution(1280, 720, false);
            yield return new WaitForSecondsRealtime(3f);
            yield return Compare(c, "closed_1280", 6f);
            yield return Snap("chat_f10_closed_1280", c);
            Screen.SetResolution(1920, 1080, false);
            yield return new WaitForSecondsRealtime(3f);
            yield return Compare(c, "closed_1920", 6f);
            yield return Snap("chat_f10_closed_1920", c);
            GuiScaler.SetScale(1.3f);
            yield return new WaitForSecondsRealtime(2f);
            yield return Compare(c, "scaled_1920", 6f);
            yield return Snap("chat_f10_scaled_1920", c);
            // The GUI scale is reloaded and the resolution reset to 1600x900, the size the first
            // comparisons were named after, before the editor is closed and the handle reset.
            GuiScaler.LoadGuiScale();
            Screen.SetResolution(1600, 900, false);
            yield return new WaitForSecondsRealtime(3f);
            HudLayoutEditor.Close(false);
            HudLayout.Reset("chatframe");
        }

        // ---------- the food slot refusal -------------------------------

        // What the message line is showing right now, with its tags gone.
        private static string Center()
        {
            // Returns an empty string when the HUD or its private text field is missing, so
            // callers can always compare the result as text.
            MessageHud hud = MessageHud.instance;
            if (hud == null) return "";
            TMP_Text text = Traverse.Create(hud).Field("m_messageCenterText").GetValue<TMP_Text>();
            return text != null ? PilotKit.Plain(text.text) : "";
        }

        private static void ClearCenter()
        {
            // Blanking the line before a drop means any text read afterwards was written by that
            // drop and not by an earlier message.
            MessageHud hud = MessageHud.instance;
            TMP_Text text = hud != null ? Traverse.Create(hud).Field("m_messageCenterText").GetValue<TMP_Text>() : null;
            if (text != null) text.text = "";
        }

        // The slot settings are changed together, then given time to take
        // hold, so the panel, the refusal and the setting described are
        // all read off one place.
        private static IEnumerator SlotsSet(int food, bool progress, int extra)
        {
            // All three settings are written before one shared three-second wait, so the panel is
            // rebuilt once from the combined values.
            PilotKit.Cfg("9 - Crafting and inventory", "Food slots", food);
            PilotKit.Cfg("9 - Crafting and inventory", "Slots unlock as you progress", progress);
            PilotKit.Cfg("9 - Crafting and inventory", "Extra inventory rows", extra);
            yield return new WaitForSecondsRealtime(3f);
        }

        // Picks a stack off the player's own inventory, drags it across
        // the line that starts a pouch region, and over the slot, then
        // lets go. Returns what the refusal said, or "landed".
        private static string DropOn(TestPilot.Check c, string tag, EquipmentSlots.Cell cell)
        {
            // A negative ReservedFrom means there is no reserved region to drop into, and "no
            // panel" is returned before any item is touched.
            Inventory inv = PilotKit.Me.GetInventory();
            InventoryGui ui = InventoryGui.instance;
            int from = EquipmentSlots.ReservedFrom(inv);
            c.Put(tag + "_base", from);
            c.Put(tag + "_enabled", EquipmentSlots.Enabled(cell));
            c.Put(tag + "_locked", EquipmentSlots.Locked(cell));
            if (from < 0 || ui == null) return "no panel";
            // The meat must come from rows above the reserved region (y below from), so the drag
            // starts in the ordinary bag and not from a slot already in the region; if none is
            // there, five are given.
            ItemDrop.ItemData meat = inv.GetAllItems()
                .FirstOrDefault(i => i.m_shared.m_name == "$item_cookedmeat" && i.m_gridPos.y < from);
            if (meat == null) meat = PilotKit.Give("CookedMeat", 5);
            if (meat == null) return "no meat";
            ClearCenter();
            Traverse ins = Traverse.Create(ui);
            // The drag is set up, the target cell is clicked with the Select modifier, and the
            // drag is cleared with null arguments. This order mirrors a real pick, drop and
            // release, and clearing it stops the held stack from following later steps.
            ins.Method("SetupDragItem", new[] { typeof(ItemDrop.ItemData), typeof(Inventory), typeof(int) })
                .GetValue(meat, inv, meat.m_stack);
            // A cell's row is relative to the region, so with from = 4 and cell.Row = 1 the target
            // is grid row 5 at the cell's X.
            Vector2i cellPos = new Vector2i(cell.X, from + cell.Row);
            ItemDrop.ItemData held = inv.GetItemAt(cellPos.x, cellPos.y);
            ins.Method("OnSelectedItem", new[] { typeof(InventoryGrid), typeof(ItemDrop.ItemData), typeof(Vector2i), typeof(InventoryGrid.Modifier) })
                .GetValue(ui.m_playerGrid, held, cellPos, InventoryGrid.Modifier.Select);
            ins.Method("SetupDragItem", new[] { typeof(ItemDrop.ItemData), typeof(Inventory), typeof(int) }).GetValue(null, null, 1);
            // Landing is judged by reference: the item now at the cell must be the very stack that
            // was dragged.
            bool landed = ReferenceEquals(inv.GetItemAt(cellPos.x, cellPos.y), meat);
            string said = Center();
            c.Put(tag + "_landed", landed);
            c.Put(tag + "_said", said);
            // A stack that landed is moved back to 0,0 and Changed is invoked, so the next drop
            // starts with the slot empty again.
            if (landed) { meat.m_gridPos = new Vector2i(0, 0); Traverse.Create(inv).Method("Changed").GetValue(); }
            return landed ? "landed" : said;
        }

        private static IEnumerator Food(TestPilot.Check c)
        {
            // Slot finding is zero-based, so Find(Food, 2) is the third food slot and Find(Food,
            // 0) the first. The steps run from all on, to progress unlocking, to four extra rows,
            // to two food slots, each with its own refusal wording.
            Player me = PilotKit.Me;
            PilotKit.Cfg("9 - Crafting and inventory", "Equipment and quick slots allowed", true);
            PilotKit.Cfg("9 - Crafting and inventory", "Equipment and quick slots", true);
            yield return SlotsSet(3, false, 0);
            PilotKit.ClearBagBut(i => i.m_equipped);
            PilotKit.Give("CookedMeat", 10);
            InventoryGui.instance.Show(null, 1);
            yield return new WaitForSecondsRealtime(2f);
            // The row is recorded so the log shows which reserved row food 3 was placed in.
            EquipmentSlots.Cell food3 = EquipmentSlots.Find(EquipmentSlots.Kind.Food, 2);
            c.Put("food3_row", food3?.Row);
            DropOn(c, "all_on", food3);
            c.Expect(EquipmentSlots.Enabled(food3), "Food slots 3 with everything on has food 3 closed");
            yield return Snap("slots_food3_open", c);
            // Progress on: food 3 is still closed, and the line must say
            // which boss to kill rather than naming a setting.
            yield return SlotsSet(3, true, 0);
            // Nine more seconds on top of SlotsSet's three give the progress rule time to lock the
            // slot before the drop is tried.
            yield return new WaitForSecondsRealtime(9f);
            DropOn(c, "progress", food3);
            // The boss name is only required when the slot is actually locked; a world where it is
            // already unlocked yields a note instead of a failure.
            if (EquipmentSlots.Locked(food3))
            {
                string why = EquipmentSlots.ClosedWhy(food3);
                c.Put("progress_why", why);
                c.Expect(why.IndexOf("Eikthyr", StringComparison.OrdinalIgnoreCase) >= 0,
                    "locked food 3 does not name Eikthyr: " + why);
            }
            else
                c.Note("food 3 was not locked in this world, so the boss line was not seen");
            // A pouch the world is in the way of must say so, not blame the
            // setting that turns it on.
            yield return SlotsSet(3, false, 4);
            yield return new WaitForSecondsRealtime(2f);
            DropOn(c, "rows", food3);
            string said = EquipmentSlots.ClosedWhy(food3);
            c.Put("rows_why", said);
            // With four extra rows the slot must stay closed, and its reason must name the rows
            // setting and must not say the slots are turned off.
            c.Expect(!EquipmentSlots.Enabled(food3), "food 3 open with 4 extra rows");
            c.Expect(said.IndexOf("turned off", StringComparison.OrdinalIgnoreCase) < 0,
                "food 3 with no room says it is turned off: " + said);
            c.Expect(said.IndexOf("Extra inventory rows", StringComparison.OrdinalIgnoreCase) >= 0,
                "food 3 with no room does not name Extra inventory rows: " + said);
            yield return Snap("slots_food3_rows", c);
            yield return SlotsSet(2, false, 0);
            yield return new WaitForSecondsRealtime(2f);
            // Here the returned refusal text is checked, not ClosedWhy, because the drop itself
            // must both fail and name the Food slots setting.
            string off = DropOn(c, "setting", food3);
            c.Expect(off != "landed", "food 3 took food with Food slots 2");
            c.Expect(off.IndexOf("Food slots", StringComparison.OrdinalIgnoreCase) >= 0,
                "food 3 off by setting does not name Food slots: " + off);
            EquipmentSlots.Cell food1 = EquipmentSlots.Find(EquipmentSlots.Kind.Food, 0);
            yield return SlotsSet(3, false, 0);
            yield return new WaitForSecondsRealtime(2f);
            DropOn(c, "food1", food1);
            c.Expect(EquipmentSlots.Enabled(food1), "food 1 closed with everything on");
            InventoryGui.instance.Hide();
        }

        // ---------- a setting left at 3 is still a 3 --------------------

        private static IEnumerator PanelOn(TestPilot.Check c)
        {
            // OnValue is private, so it is found through AccessTools and called by reflection with
            // a value, a default and two flags. A value equal to its default is read as off,
            // except for the Food slots case with the last flag true.
            MethodInfo on = AccessTools.Method(typeof(AdminPanel), "OnValue");
            if (!c.Expect(on != null, "AdminPanel.OnValue missing")) yield break;
            // The five calls cover default 3 read as on, 0 read as off, a choice at Off, a false
            // switch, and a multiplier left at 1, each expected as shown in the messages below.
            bool food3 = (bool)on.Invoke(null, new object[] { "3", "3", false, true });
            bool zero = (bool)on.Invoke(null, new object[] { "0", "3", false, true });
            bool off = (bool)on.Invoke(null, new object[] { "Off", "Off", false, false });
            bool flag = (bool)on.Invoke(null, new object[] { "false", "false", true, true });
            c.Put("food3", food3);
            c.Put("food0", zero);
            c.Put("choice_off", off);
            bool multiplierDefault = (bool)on.Invoke(null, new object[] { "1", "1", false, false });
            c.Put("multiplier_vanilla", multiplierDefault);
            c.Expect(!multiplierDefault, "a multiplier left at 1 reads as on");
            c.Expect(food3, "Food slots 3 (its default) reads as off");
            c.Expect(!zero, "Food slots 0 reads as on");
            c.Expect(!off, "a choice set to Off reads as on");
            c.Expect(!flag, "a false switch reads as on");
            // The iterator ends at once; it only exists so t.Run can treat this synchronous check
            // like the others.
            yield break;
        }

        // ---------- the floating build menu (crafting from chests) ------

        private static GameObject _chest;

        private static IEnumerator Build(TestPilot.Check c)
        {
            // The chest spawned here is kept in the static _chest field, so the same object can be
            // removed at the end of the check.
            Player p = PilotKit.Me;
            PilotKit.Cfg("8 - Containers", "Craft from nearby chests", true);
            // Only equipped items other than a hammer are kept, so the bag holds no wood and any
            // wood counted must come from the chest; a fresh hammer is given and equipped below.
            PilotKit.ClearBagBut(i => i.m_equipped && i.m_shared.m_name != "$item_hammer");
            _chest = PilotKit.Spawn("piece_chest_wood", PilotKit.Ahead(3f, 1.5f));
            yield return new WaitForSecondsRealtime(1f);
            Container box = _chest != null ? _chest.GetComponent<Container>() : null;
            if (!c.Expect(box != null, "no chest")) yield break;
            Piece chestPiece = box.GetComponent<Piece>();
            // Giving the chest a creator makes it count as placed by the player; the result is
            // recorded as placed_by_player for the log.
            chestPiece?.SetCreator(p.GetPlayerID(), new Splatform.PlatformUserID());
            box.GetInventory().AddItem("Wood", 12, 1, 0, 0L, "");
            // The no-cost flag is saved and forced off so the build menu shows real requirement
            // rows, and the saved value is written back at the end.
            bool free = p.NoCostCheat();
            Traverse.Create(p).Field("m_noPlacementCost").SetValue(false);
            c.Put("placed_by_player", chestPiece?.IsPlacedByPlayer());
            ItemDrop.ItemData hammer = PilotKit.Give("Hammer", 1);
            p.EquipItem(hammer, true);
            yield return new WaitForSecondsRealtime(1f);

            Piece wall = PilotKit.Prefab("woodwall")?.GetComponent<Piece>();
            if (wall != null)
            {
                // The wall is taught through the private AddKnownPiece, and the available list is
                // refreshed before selecting it, so SetSelectedPiece can find it.
                Traverse.Create(p).Method("AddKnownPiece", new[] { typeof(Piece) }).GetValue(wall);
                Traverse.Create(p).Method("UpdateAvailablePiecesList").GetValue();
            }
            c.Put("selected", wall != null && p.SetSelectedPiece(wall));
            yield return new WaitForSecondsRealtime(2f);

            c.Put("bag_wood", p.GetInventory().CountItems("$item_wood"));
            // Chest count, skip summary and wood totals are logged side by side, so a wrong menu
            // line can be traced to the search and not only to the display.
            c.Put("nearby_chests", Nearby.Containers(p.transform.position, Plugin.ChestSearchRange.Value).Count
                + ", " + Nearby.LastSkipSummary);
            c.Put("nearby_wood", Nearby.Count(p.transform.position, Plugin.ChestSearchRange.Value, "$item_wood"));
            c.Put("chest_wood", box.GetInventory().CountItems("$item_wood"));

            // The row it grew, with its own line at the end.
            GameObject[] rows = Traverse.Create(Hud.instance).Field("m_requirementItems").GetValue<GameObject[]>();
            GameObject row = rows != null && rows.Length > 0 ? rows[0] : null;
            if (!c.Expect(row != null && row.activeInHierarchy, "no requirement row in the build menu")) yield break;
            TMP_Text count = row.transform.Find("res_amount")?.GetComponent<TMP_Text>();
            c.Put("amount_text", count != null ? count.text : "none");
            Transform more = row.transform.Find("mp_chest_more");
            TMP_Text extra = more != null ? more.GetComponent<TMP_Text>() : null;
            c.Put("chest_line", extra != null && more.gameObject.activeInHierarchy ? PilotKit.Plain(extra.text) : "none");
            // The chest line must contain the nearby count as digits; if Nearby.Count reports 12,
            // the text must include "12".
            c.Expect(extra != null && more.gameObject.activeInHierarchy
                    && PilotKit.Plain(extra.text).Contains(Nearby.Count(p.transform.position, Plugin.ChestSearchRange.Value, "$item_wood").ToString()),
                "build menu does not show the wood in nearby chests");
            yield return Snap("build_menu_chest", c);

            // With the setting off it goes back to how it was.
            PilotKit.Cfg("8 - Containers", "Craft from nearby chests", false);
            yield return new WaitForSecondsRealtime(1.5f);
            // The same transform found earlier is checked again, so the line counts as gone
            // whether it was deactivated or destroyed.
            bool gone = more == null || !more.gameObject.activeInHierarchy;
            c.Put("chest_line_when_off", gone ? "hidden" : PilotKit.Plain(extra.text));
            c.Expect(gone, "chest line still shows with Craft from nearby chests off");
            yield return Snap("build_menu_chest_off", c);
            // The setting is turned back on so later checks and runs start with chest crafting
            // enabled.
            PilotKit.Cfg("8 - Containers", "Craft from nearby chests", true);

            p.UnequipItem(hammer, true);
            Traverse.Create(p).Field("m_noPlacementCost").SetValue(free);
            PilotKit.Remove(_chest);
        }

        // ---------- the icons on auto pins ------------------------------

        private static Sprite ItemIcon(string prefab)
        {
            // Returns null when the prefab or its ItemDrop is missing, which makes Dressed fail
            // for that pin.
            GameObject g = ObjectDB.instance.GetItemPrefab(prefab);
            ItemDrop d = g != null ? g.GetComponent<ItemDrop>() : null;
            return d != null ? d.m_itemData.GetIcon() : null;
        }

        /// <summary>
        /// m_pins is private to the minimap, so it is read through Traverse; the list returned is
        /// the live one.
        /// </summary>
        private static List<Minimap.PinData> AllPins() =>
            Traverse.Create(Minimap.instance).Field("m_pins").GetValue<List<Minimap.PinData>>();

        /// <summary>
        /// Only horizontal distance counts, so a saved position with y = 0 still matches a pin at
        /// any height; the first pin within 3 units wins.
        /// </summary>
        private static Minimap.PinData PinAt(Vector3 at, float within = 3f) =>
            AllPins().FirstOrDefault(pin => pin != null && Utils.DistanceXZ(pin.m_pos, at) < within);

        private static string PinSays(Minimap.PinData pin)
        {
            // Reports type, name, stored icon, the sprite actually shown and the owner, so a
            // failed Dressed shows which of them is off.
            if (pin == null) return "no pin";
            return pin.m_type + " '" + pin.m_name + "' icon "
                + (pin.m_icon != null ? pin.m_icon.name : "null") + " element "
                + (pin.m_iconElement != null && pin.m_iconElement.sprite != null ? pin.m_iconElement.sprite.name : "none")
                + " owner " + pin.m_ownerID;
        }

        /// <summary>
        /// A pin counts as dressed when its stored icon is the item's sprite and, if it has a UI
        /// element, that element shows the same sprite; a null wanted sprite always fails.
        /// </summary>
        private static bool Dressed(Minimap.PinData pin, Sprite want) =>
            pin != null && want != null && pin.m_icon == want
            && (pin.m_iconElement == null || pin.m_iconElement.sprite == want);

        /// <summary>
        /// Polls every half second until a pin appears near the spot or most seconds pass; it never
        /// fails on its own, so the caller's Dressed check reports a missing pin.
        /// </summary>
        private static IEnumerator WaitPin(Vector3 at, float most)
        {
            for (float waited = 0f; waited < most && PinAt(at) == null; waited += 0.5f)
                yield return new WaitForSecondsRealtime(0.5f);
        }

        /// <summary>
        /// Four pin paths are checked in turn: freshly auto-placed pins, pins after a full map data
        /// reload, a pin removed and re-added as a table read does, and a text-only pin from
        /// another owner. The same is then repeated in Italian.
        /// </summary>
        private static IEnumerator Pins(TestPilot.Check c)
        {
            PilotKit.Cfg("1 - Quality of Life", "Auto map pins", true);
            PilotKit.Cfg("1 - Quality of Life", "Auto pin berry bushes", true);
            PilotKit.Cfg("1 - Quality of Life", "Auto pin mushrooms", true);
            PilotKit.Cfg("1 - Quality of Life", "Auto pin labels", "Name");
            // Three seconds let the pin settings take effect before anything is spawned.
            yield return new WaitForSecondsRealtime(3f);
            Minimap map = Minimap.instance;
            Sprite berry = ItemIcon("Raspberry");
            Sprite shroom = ItemIcon("Mushroom");
            Sprite blue = ItemIcon("Blueberries");
            GameObject bush = PilotKit.Spawn("RaspberryBush", PilotKit.Ahead(5f, -3f));
            GameObject mush = PilotKit.Spawn("Pickable_Mushroom", PilotKit.Ahead(5f, 3f));
            if (!c.Expect(bush != null && mush != null, "could not spawn a bush and a mushroom")) yield break;
            // Positions are captured at once, so later lookups use where the objects were placed
            // even if they change afterwards.
            Vector3 bushAt = bush.transform.position, capAt = mush.transform.position;
            yield return WaitPin(bushAt, 15f);
            yield return WaitPin(capAt, 10f);
            Minimap.PinData bushPin = PinAt(bushAt), capPin = PinAt(capAt);
            c.Put("bush_pin", PinSays(bushPin));
            c.Put("cap_pin", PinSays(capPin));
            c.Expect(Dressed(bushPin, berry), "raspberry pin is not dressed: " + PinSays(bushPin));
            c.Expect(Dressed(capPin, shroom), "mushroom pin is not dressed: " + PinSays(capPin));
            // The large map is opened only for the screenshot and put back to small afterwards.
            map.SetMapMode(Minimap.MapMode.Large);
            yield return new WaitForSecondsRealtime(1.5f);
            yield return Snap("pins_first", c);
            map.SetMapMode(Minimap.MapMode.Small);

            // A table read: the pins are read back in, the way the world's
            // map holds them while you play.
            Reload(map);
            yield return new WaitForSecondsRealtime(5f);
            bushPin = PinAt(bushAt);
            c.Put("after_reload", PinSays(bushPin));
            c.Expect(Dressed(bushPin, berry), "raspberry pin lost its icon after the map data reloaded: " + PinSays(bushPin));
            // What a map table read does afterwards: take out every pin
            // shorter than another one and put the survivors back through
            // AddPin. A pin has to keep its icon through that too.
            if (bushPin != null)
            {
                Minimap.PinData keep = bushPin;
                // The static _applying flag on MapShare is held true only around RemovePin and
                // reset in finally, even if RemovePin throws; the re-add then goes through AddPin
                // with it false.
                Traverse guard = Traverse.Create(typeof(MapShare)).Field("_applying");
                guard.SetValue(true);
                try { map.RemovePin(keep); }
                finally { guard.SetValue(false); }
                // The pin is re-added with only position, type, name and checked state, owner 0,
                // so the icon must be restored from that data alone.
                map.AddPin(keep.m_pos, keep.m_type, keep.m_name, true, keep.m_checked, 0L, default);
            }
            yield return new WaitForSecondsRealtime(5f);
            bushPin = PinAt(bushAt);
            c.Put("after_table_readd", PinSays(bushPin));
            c.Expect(Dressed(bushPin, berry), "raspberry pin put back by a map table read is a plain dot: " + PinSays(bushPin));
            // And one another player placed, which comes in as text only.
            Vector3 shared = bushAt + new Vector3(40f, 0f, 40f);
            // The name is the localized raspberry item name, so the pin carries only text and
            // type, and its icon has to be derived from the name.
            string name = Localization.instance.Localize("$item_raspberries");
            map.AddPin(shared, Minimap.PinType.Icon3, name, true, false, 76561190000000001L, default);
            yield return new WaitForSecondsRealtime(5f);
            Minimap.PinData sharedPin = PinAt(shared);
            c.Put("shared_pin", PinSays(sharedPin));
            c.Expect(Dressed(sharedPin, berry), "a berry pin shared by another player is a plain dot: " + PinSays(sharedPin));

            // In Italian, a pin placed while it is on still has to be found
            // again once the icon has been dressed, and another after a reload.
            PilotLanguage.Use("Italian");
            yield return new WaitForSecondsRealtime(2f);
            GameObject bush2 = PilotKit.Spawn("BlueberryBush", PilotKit.Ahead(6f, 0f));
            // A failed spawn leaves the spot at the origin, where no pin is expected, so the
            // following checks fail with "no pin".
            Vector3 blueAt = bush2 != null ? bush2.transform.position : Vector3.zero;
            yield return WaitPin(blueAt, 15f);
            Minimap.PinData blue2 = PinAt(blueAt);
            c.Put("italian_pin", PinSays(blue2));
            c.Expect(Dressed(blue2, blue), "blueberry pin placed in Italian is not dressed: " + PinSays(blue2));
            Reload(map);
            yield return new WaitForSecondsRealtime(5f);
            Minimap.PinData blue3 = PinAt(blueAt), berry3 = PinAt(bushAt);
            c.Put("italian_reload_blue", PinSays(blue3));
            c.Put("italian_reload_berry", PinSays(berry3));
            // After the reload both the new blueberry pin and the earlier raspberry pin must still
            // be dressed, so one language cannot break the pins made under the other.
            c.Expect(Dressed(blue3, blue) && Dressed(berry3, berry),
                "pins lost icons after a reload in Italian");
            map.SetMapMode(Minimap.MapMode.Large);
            yield return new WaitForSecondsRealtime(1.5f);
            yield return Snap("pins_italian", c);
            map.SetMapMode(Minimap.MapMode.Small);
            PilotLanguage.Restore();

            string saved = Path.Combine(TestPilot.Instance.OutDir, "uiaudit-pins.txt");
            // Each line is "x|z|Prefab", with x and z in round-trip format under the invariant
            // culture so the relog suite parses back the exact values.
            File.WriteAllText(saved, V(bushAt) + "|Raspberry\n" + V(capAt) + "|Mushroom\n" + V(blueAt) + "|Blueberries");
            c.Put("saved_spots", saved);
            // The profile is saved so the pins are on disk for the next session's relog check.
            Game.instance.SavePlayerProfile(false, false);
        }

        // A table read, the way the world's map is given back at a load.
        private static void Reload(Minimap map)
        {
            // Reading the map out with GetMapData and feeding it straight back to SetMapData makes
            // the minimap rebuild its pins from the serialized data.
            byte[] data = Traverse.Create(map).Method("GetMapData").GetValue<byte[]>();
            Traverse.Create(map).Method("SetMapData", new[] { typeof(byte[]) }).GetValue(data);
        }

        /// <summary>
        /// Only x and z are written, since PinAt matches on horizontal distance alone.
        /// </summary>
        private static string V(Vector3 v) =>
            v.x.ToString("R", CultureInfo.InvariantCulture) + "|" + v.z.ToString("R", CultureInfo.InvariantCulture);

        // ---------- did the icons live through a relog? -----------------

        private static IEnumerator PinsAfterRelog(TestPilot.Check c)
        {
            // The pin settings are set on again and six seconds pass, so a fresh session has time
            // to dress loaded pins before they are read.
            PilotKit.Cfg("1 - Quality of Life", "Auto map pins", true);
            PilotKit.Cfg("1 - Quality of Life", "Auto pin berry bushes", true);
            PilotKit.Cfg("1 - Quality of Life", "Auto pin mushrooms", true);
            yield return new WaitForSecondsRealtime(6f);
            string saved = Path.Combine(TestPilot.Instance.OutDir, "uiaudit-pins.txt");
            if (!c.Expect(File.Exists(saved), "no pin list from the first session")) yield break;
            int dressed = 0;
            foreach (string line in File.ReadAllLines(saved))
            {
                string[] parts = line.Split('|');
                // Lines with fewer than three fields are skipped, so a trailing blank line or a
                // malformed entry does not stop the check.
                if (parts.Length < 3) continue;
                Minimap.PinData pin = PinAt(new Vector3(
                    float.Parse(parts[0], CultureInfo.InvariantCulture), 0f,
                    float.Parse(parts[1], CultureInfo.InvariantCulture)));
                c.Put("relog_" + parts[2], PinSays(pin));
                // The third field is both the item prefab for the expected icon and the suffix of
                // the logged key; each pin that passes adds to the dressed count.
                if (c.Expect(Dressed(pin, ItemIcon(parts[2])), parts[2] + " pin is not dressed after a relog: " + PinSays(pin)))
                    dressed++;
            }
            c.Put("dressed", dressed);
            Minimap.instance.SetMapMode(Minimap.MapMode.Large);
            yield return new WaitForSecondsRealtime(1.5f);
            yield return Snap("pins_relog", c);
            Minimap.instance.SetMapMode(Minimap.MapMode.Small);
        }
    }
}
