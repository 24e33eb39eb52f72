using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // The burning station's shopping list. Hover the building, press a key and choose what it makes: a list
    // of things to make in order, each with a how many. Empty lets it take everything, as it always did. The
    // list lives on the station's own save data and the game carries it to every player.

    [HarmonyPatch]
    internal static class StationQueue
    {
        // ---- the settings ----

        internal const char SkipMark = '!';
        internal const string ReachMark = "@reach";
        internal const string AlwaysMark = "@always";

        internal static Synced<bool> Enabled;
        internal static ConfigEntry<KeyboardShortcut> Key;

        internal const string QueueKey = "MP_StationQueue";
        internal const string DoneKey = "MP_StationQueueDone";
        internal const int MaxLines = 8;
        internal const int MaxAmount = 999;
        static readonly HashSet<string> Warned = new HashSet<string>(StringComparer.Ordinal);

        // Whether this station is set to skip one of the things it makes.
        internal static bool Skips(ZNetView view, string prefab)
        {
            if (!StationAutomation.On || string.IsNullOrEmpty(prefab)) return false;
            var plan = Read(view);
            return plan != null && plan.Skip.Contains(prefab);
        }

        internal static bool On { get { return Enabled != null && Enabled.Value && StationAutomation.On; } }
        internal static bool KeySet { get { return Key != null && Key.Value.MainKey != KeyCode.None; } }

        // ---- the plan ----

        internal sealed class Line
        {
            public string Prefab;
            public int Amount;
        }

        internal sealed class Plan
        {
            public readonly List<Line> Lines = new List<Line>();

            // The things this station is set to skip.
            public readonly HashSet<string> Skip = new HashSet<string>(StringComparer.Ordinal);

            // Put a line back at the end of the list once it has run out.
            public bool Repeat;

            // @reach:N.
            public int Reach;

            // @always.
            public bool Always;

            // True when the plan says nothing and there is nothing left to skip: read that the same as no plan at all.
            public bool Bare { get { return Lines.Count == 0 && Skip.Count == 0 && Reach <= 0 && !Always; } }
        }

        internal struct Head
        {
            // True when every line has run out.
            public bool Finished;

            // The line still short, or -1 when every line has run out.
            public int Index;

            // The ingredient to work on: the item, not the prefab the line names.
            public ItemDrop Input;

            // How many of it are wanted.
            public int Amount;

            // How many of it have been put through so far.
            public int Done;

            // How many lines are still waiting behind this one.
            public int After;

            public int Left { get { return Mathf.Max(0, Amount - Done); } }
        }

        // Only a kiln, a cooking station or a fermenter.
        internal static bool Queueable(Component station)
        {
            return station is Smelter || station is CookingStation || station is Fermenter;
        }

        // Everything that takes something in and gives something out: the ore, the meat, the flax.
        internal static List<ItemDrop> Inputs(Component station)
        {
            var list = new List<ItemDrop>();
            var smelter = station as Smelter;
            if (smelter != null && smelter.m_conversion != null)
            {
                foreach (var conv in smelter.m_conversion)
                {
                    // Wood the kiln refuses is left out, so the list does not name something it never takes.
                    if (KilnWood.Refuses(smelter, conv != null ? conv.m_from : null)) continue;
                    Add(list, conv != null ? conv.m_from : null, conv != null ? conv.m_to : null);
                }
                return list;
            }
            var cooking = station as CookingStation;
            if (cooking != null && cooking.m_conversion != null)
            {
                foreach (var conv in cooking.m_conversion) Add(list, conv != null ? conv.m_from : null, conv != null ? conv.m_to : null);
                return list;
            }
            var fermenter = station as Fermenter;
            if (fermenter != null && fermenter.m_conversion != null)
            {
                foreach (var conv in fermenter.m_conversion) Add(list, conv != null ? conv.m_from : null, conv != null ? conv.m_to : null);
            }
            return list;
        }

        static void Add(List<ItemDrop> list, ItemDrop from, ItemDrop to)
        {
            if (from == null || to == null || from.m_itemData?.m_shared == null) return;
            foreach (var x in list) if (x.gameObject.name == from.gameObject.name) return;
            list.Add(from);
        }

        // The ingredient a line stands for on this station, told over the prefab name.
        internal static ItemDrop InputFor(Component station, string prefab)
        {
            foreach (var x in Inputs(station)) if (x.gameObject.name == prefab) return x;
            return null;
        }

        // ---- reading and writing the list ----

        internal static Plan Read(ZNetView view)
        {
            if (view == null || !view.IsValid()) return null;
            return Parse(view.GetZDO().GetString(QueueKey, ""));
        }

        // A list that will not read is treated as if it had never been made. Logged once per text so a broken
        // one does not fill the log with the same lines over and over.
        internal static Plan Parse(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            var parts = text.Split(';');
            // The text must begin with "v1" and a repeat flag of "r0" or "r1". Any other version
            // or flag makes the whole list unreadable, not just partly read.
            if (parts.Length < 2 || parts[0] != "v1" || (parts[1] != "r0" && parts[1] != "r1"))
            {
                Bad(text);
                return null;
            }
            var plan = new Plan { Repeat = parts[1] == "r1" };
            for (int i = 2; i < parts.Length; i++)
            {
                // The last ':' splits name from amount, so a name holding a ':' still parses, but
                // a name that is empty or a token with no ':' at all fails the whole list.
                int colon = parts[i].LastIndexOf(':');
                int amount;
                // Every token needs a positive whole amount, even the skip and always marks, which
                // is why Format writes them with ":1". "ore:0" or "ore:x" discards the entire
                // list.
                if (colon <= 0 || !int.TryParse(parts[i].Substring(colon + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out amount) || amount <= 0)
                {
                    Bad(text);
                    return null;
                }
                string what = parts[i].Substring(0, colon);
                // Reach is capped at 100 here and again in Format, so "@reach:250" reads back as
                // 100.
                if (what == ReachMark) plan.Reach = Mathf.Min(amount, 100);
                else if (what == AlwaysMark) plan.Always = true;
                else if (what.Length > 1 && what[0] == SkipMark) plan.Skip.Add(what.Substring(1));
                else if (plan.Lines.Count < MaxLines) plan.Lines.Add(new Line { Prefab = what, Amount = Mathf.Min(amount, MaxAmount) });
            }
            return plan;
        }

        static void Bad(string text)
        {
            // The set stops growing at 64 texts. After that nothing more is logged, even for new
            // broken lists. The "panel" entry shares this set, so once it is full that error is
            // never logged either.
            if (Warned.Count >= 64) return;
            if (!Warned.Add(text)) return;
            Plugin.Log.LogWarning("A station queue could not be read, so that station takes everything as before: " + text);
        }

        // Written only the way this file reads it back: the amounts are whole numbers, and nothing with a ';'
        // or a ':' in it is written, so a bad prefab is dropped rather than written to read back as a
        // different list.
        internal static string Format(Plan plan)
        {
            if (plan == null) return "";
            var sb = new StringBuilder("v1;").Append(plan.Repeat ? "r1" : "r0");
            foreach (var line in plan.Lines)
            {
                if (line == null || string.IsNullOrEmpty(line.Prefab) || line.Prefab.IndexOf(';') >= 0 || line.Prefab.IndexOf(':') >= 0) continue;
                // Amounts are clamped to 1..999 so a value Parse would reject (zero or negative)
                // is never written.
                sb.Append(';').Append(line.Prefab).Append(':').Append(Mathf.Clamp(line.Amount, 1, MaxAmount).ToString(CultureInfo.InvariantCulture));
            }
            foreach (var prefab in plan.Skip)
            {
                if (string.IsNullOrEmpty(prefab) || prefab.IndexOf(';') >= 0 || prefab.IndexOf(':') >= 0) continue;
                // A skip is written as "!name:1" because Parse requires a positive amount on every
                // token.
                sb.Append(';').Append(SkipMark).Append(prefab).Append(":1");
            }
            if (plan.Reach > 0) sb.Append(';').Append(ReachMark).Append(':').Append(Mathf.Min(plan.Reach, 100).ToString(CultureInfo.InvariantCulture));
            if (plan.Always) sb.Append(';').Append(AlwaysMark).Append(":1");
            return sb.ToString();
        }

        // ---- the cook ----

        // The line being worked on right now, on this station, or none when the list is done or unwanted here.
        internal static bool Find(ZNetView view, Component station, out Head head)
        {
            head = new Head { Index = -1 };
            if (!On || !Queueable(station)) return false;
            var plan = Read(view);
            // A plan with no lines but with skips, reach or always is not a queue to work through,
            // so no head is reported. A bare plan still reports a head, marked Finished.
            if (plan == null || (plan.Lines.Count == 0 && !plan.Bare)) return false;
            for (int i = 0; i < plan.Lines.Count; i++)
            {
                // A line naming something this station does not take is passed over.
                var item = InputFor(station, plan.Lines[i].Prefab);
                if (item == null) continue;
                // Only the first line this station takes becomes the head. The rest only add to
                // After.
                if (head.Index < 0)
                {
                    head.Index = i;
                    head.Input = item;
                    head.Amount = plan.Lines[i].Amount;
                    // The done count belongs to the station, not to a line. It only stays right
                    // because Advance and Edit reset it whenever the head line changes.
                    head.Done = Mathf.Max(0, view.GetZDO().GetInt(DoneKey, 0));
                }
                else head.After++;
            }
            head.Finished = head.Index < 0;
            return true;
        }

        // Finds the head for the station and, on the owner, moves past lines that are already put through.
        internal static bool Steer(ZNetView view, Component station, out Head head)
        {
            if (!Find(view, station, out head)) return false;
            // This bounds the loop to at most 9 extra steps per call. A repeating list whose lines
            // are all already met would otherwise cycle forever, since Advance puts each line back
            // at the end.
            int waits = 9;
            // Only the owner may move past a finished line. On other players the head stays where
            // it is until the owner's write arrives.
            while (!head.Finished && head.Left <= 0 && waits-- > 0 && view.IsOwner())
            {
                // The line is already put through: move on to the next rather than stop on it.
                Advance(view, station, 0);
                Find(view, station, out head);
            }
            return true;
        }

        // Notes that a load of the head's ingredient just went into the station. Only the owner writes, the
        // same as every other station save key.
        internal static void Advance(ZNetView view, Component station, int taken)
        {
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            Head head;
            if (!Find(view, station, out head) || head.Finished) return;
            var zdo = view.GetZDO();
            // Example: with Done 3, Amount 5 and taken 4, done becomes 7, which is not below 5, so
            // the line is finished and the extra 2 are not carried over.
            int done = head.Done + Mathf.Max(0, taken);
            if (done < head.Amount)
            {
                zdo.Set(DoneKey, done);
                return;
            }
            var plan = Read(view);
            // The list is read again because Find keeps only the head, not the whole plan.
            if (plan == null || head.Index >= plan.Lines.Count) return;
            var line = plan.Lines[head.Index];
            plan.Lines.RemoveAt(head.Index);
            // With Repeat set, a finished line goes to the back of the list and its count starts
            // again from zero.
            if (plan.Repeat) plan.Lines.Add(line);
            zdo.Set(QueueKey, Format(plan));
            zdo.Set(DoneKey, 0);
        }

        // Changes this station's list and writes it. The count only drops back to zero when the line being
        // worked on changes, so tidying another line does not make it start that one over.
        internal static bool Edit(ZNetView view, Component station, Func<Plan, Plan> change)
        {
            if (view == null || !view.IsValid()) return false;
            // Ownership is claimed first because only the owner writes station keys. If the claim
            // does not take effect, nothing is changed.
            if (!view.IsOwner()) view.ClaimOwnership();
            if (!view.IsOwner()) return false;
            Head was;
            // The head before the edit is kept so that, after the edit, the count is reset only
            // when the head actually moved.
            Find(view, station, out was);

            // The change is given an empty plan when none is stored. It may return null, which
            // Format writes as an empty text, clearing the list.
            var plan = change(Read(view) ?? new Plan());
            var zdo = view.GetZDO();
            zdo.Set(QueueKey, Format(plan));
            Head now;
            Find(view, station, out now);
            if (plan == null || was.Input != now.Input || was.Index != now.Index) zdo.Set(DoneKey, 0);
            return true;
        }

        // ---- text for the world ----

        internal static string Name(ItemDrop input)
        {
            string name = input?.m_itemData?.m_shared?.m_name ?? "";
            return Localization.instance != null ? Localization.instance.Localize(name) : name;
        }

        internal static string Hover(Component station, ZNetView view)
        {
            if (!Queueable(station) || !Find(view, station, out Head head)) return "";
            if (head.Finished) return "\n" + Loc.T("squeue_hover_done");
            // Done is shown no higher than Amount, even when more went in.
            string line = "\n" + Loc.T("squeue_hover_line", Name(head.Input), Mathf.Min(head.Done, head.Amount), head.Amount);
            if (head.After > 0) line += Loc.T("squeue_hover_then", head.After);
            // A "waiting" note is added only when the station is not paused and no chest holds the
            // head's item, matched on the item's shared name.
            if (!StationPause.Paused(view) && !StationAutomation.ChestsHold(station, head.Input.m_itemData.m_shared.m_name)) line += "\n" + Loc.T("squeue_hover_waiting", Name(head.Input));
            return line;
        }

        // The hover line for the key. Only once the automation is on: the line it adds is about an action
        // that does nothing until then.
        internal static string KeyHint(Component station)
        {
            if (!StationAutomation.On || !KeySet || station == null) return "";
            return "\n" + Loc.T(On && Queueable(station) ? "stchoice_key_hint_queue" : "stchoice_key_hint", Key.Value.ToString());
        }

        // ---- Harmony ----

        [HarmonyPatch(typeof(Player), "Update"), HarmonyPostfix]
        static void QueueKeyPressed(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            try
            {
                StationQueuePanel.Tick();
                if (!StationAutomation.On || !KeySet || !Shortcuts.Down(Key.Value)) return;
                if (StationQueuePanel.IsOpen)
                {
                    StationQueuePanel.Close();
                    return;
                }
                // The key does nothing while another window or text field is open, so typing the
                // key into a sign or chat does not open the panel.
                if (Ui.Busy() || (TextInput.instance != null && TextInput.IsVisible())) return;
                Component station = StationPause.Station(__instance.GetHoverObject());
                if (station == null) return;
                if (!StationPause.Counts(station, out ZNetView view)) { __instance.Message(MessageHud.MessageType.Center, Loc.T("squeue_not_listed")); return; }
                // A station inside a ward the player cannot use shows the game's own private-zone
                // message instead of the panel.
                if (!PrivateArea.CheckAccess(station.transform.position, 0f, true, false)) { __instance.Message(MessageHud.MessageType.Center, "$msg_privatezone"); return; }
                StationQueuePanel.Open(station, view);
            }
            catch (Exception e)
            {
                // Any error closes the panel, so a half-built window is not left open. The error
                // is logged only once, under the "panel" entry in Warned.
                StationQueuePanel.Close();
                if (Warned.Add("panel")) Plugin.Log.LogError("The station queue window tripped up and closed. The game carries on, and this is only logged once. " + e);
            }
        }

        [HarmonyPatch(typeof(Menu), "Update"), HarmonyPrefix]
        static bool EscapeClosesQueue()
        {
            if (!StationQueuePanel.IsOpen) return true;
            if (Keys.ZDown(KeyCode.Escape) || Keys.ButtonDown("JoyButtonB")) StationQueuePanel.Close();
            // While the panel is open the game menu's update is skipped entirely, so Escape only
            // closes the panel and does not also open the pause menu.
            return false;
        }
    }
}
