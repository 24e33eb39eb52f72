/*
 * Builds a wooden panel over one companion where the local player can change its body, hair,
 * beard, skin and hair colour, start a rename or jump to its loadouts. Open tears down any earlier
 * panel and keeps the chosen character in _target, and every row label and change reads that
 * field. Each change claims the companion's ZDO, writes the value there, shows it at once through
 * VisEquipment and then passes the companion to VikingBody.Remember. A Harmony postfix on
 * Player.Update calls Tick for the local player, which closes the panel and lifts the input block
 * once the player dies, walks more than 8 units away or presses cancel. Renaming goes through the
 * game's TextInput box, and the text is cleaned before it is stored.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Managers;

namespace CysaRa.Content
{
    /// <summary>The beard, the hair, and what your viking is called.</summary>
    internal static class CompanionStyler
    {
        /// <summary>
        /// Eight presets, lightest first; the skin row shows where the stored colour sits among
        /// them, from 1 to 8.
        /// </summary>
        private static readonly Vector3[] SkinTones =
        {
            new Vector3(1.00f, 0.94f, 0.88f), new Vector3(0.94f, 0.85f, 0.76f),
            new Vector3(0.87f, 0.74f, 0.62f), new Vector3(0.78f, 0.63f, 0.50f),
            new Vector3(0.67f, 0.51f, 0.39f), new Vector3(0.55f, 0.41f, 0.30f),
            new Vector3(0.43f, 0.31f, 0.23f), new Vector3(0.32f, 0.23f, 0.17f)
        };

        /// <summary>
        /// Matched to HairColourNames by index, so both arrays must keep the same order and length.
        /// </summary>
        private static readonly Vector3[] HairColours =
        {
            new Vector3(0.90f, 0.78f, 0.50f), new Vector3(0.62f, 0.32f, 0.16f),
            new Vector3(0.36f, 0.25f, 0.15f), new Vector3(0.14f, 0.11f, 0.10f),
            new Vector3(0.72f, 0.70f, 0.66f), new Vector3(0.50f, 0.38f, 0.24f),
            new Vector3(0.72f, 0.16f, 0.08f), new Vector3(0.95f, 0.95f, 0.90f)
        };

        /// <summary>
        /// Each name becomes part of a text key with spaces turned into underscores, so "light
        /// brown" is looked up as "compa_hair_light_brown".
        /// </summary>
        private static readonly string[] HairColourNames =
        {
            "blond", "ginger", "brown", "black", "grey", "light brown", "red", "white"
        };

        /// <summary>
        /// Filled on first use by Hair() and kept for the rest of the session.
        /// </summary>
        private static List<string> _hair;
        private static List<string> _beards;
        /// <summary>
        /// A non-null panel is the only sign that the styler is open, for IsOpen and for Tick.
        /// </summary>
        private static GameObject _panel;
        /// <summary>
        /// Every row and button reads this field rather than taking the companion as an argument.
        /// </summary>
        private static Character _target;

        /// <summary>Whether the styler is showing.</summary>
        internal static bool IsOpen
        {
            get { return _panel != null; }
        }

        /// <summary>True when this is one of our companions, and yours.</summary>
        internal static bool IsYours(Tameable tameable, Player player)
        {
            if (tameable == null || player == null)
            {
                return false;
            }
            Character character = tameable.GetComponent<Character>();
            ZNetView view = tameable.GetComponent<ZNetView>();
            // The group string marks our companions; any other Character, or one without a valid
            // network view, counts as not yours.
            if (character == null || character.m_group != "CysaRaCompanion" || view == null
                || !view.IsValid())
            {
                return false;
            }
            return CompanionDismiss.BelongsTo(view.GetZDO(), player);
        }

        /// <summary>True when the companion has the viking's body.</summary>
        internal static bool IsViking(Character character)
        {
            return VikingBody.IsViking(character); }

        /// <summary>Writes down who this companion is; see VikingBody.</summary>
        private static void Keep()
        {
            VikingBody.Remember(Player.m_localPlayer, _target);
        }

        /// <summary>Open the styler on one of our companions.</summary>
        internal static void Open(Character character)
        {
            // Headless machines, and a game with no front GUI layer, get no panel at all.
            if (character == null || GUIManager.IsHeadless() || GUIManager.CustomGUIFront == null)
            {
                return;
            }
            // Only one panel at a time: an open one is destroyed, with its input block lifted,
            // before the new target is taken.
            Close();
            _target = character;
            Build();
        }

        /// <summary>Close the styler.</summary>
        internal static void Close()
        {
            if (_panel != null)
            {
                UnityEngine.Object.Destroy(_panel);
                _panel = null;
                // Pairs with BlockInput(true) in Build, and only runs when a panel existed, so
                // input is never unblocked twice.
                GUIManager.BlockInput(false);
            }
        }

        /// <summary>
        /// Close it when you have walked off, died or pressed cancel, so the mouse is not left pointing at a
        /// thing that is not there.
        /// </summary>
        internal static void Tick()
        {
            if (_panel == null)
            {
                return;
            }
            Player player = Player.m_localPlayer;
            // 8 units is the walk-away distance; the check runs each frame while the panel is up.
            if (player == null || player.IsDead() || _target == null
                || Vector3.Distance(player.transform.position, _target.transform.position) > 8f
                || ControllerUi.CancelPressed())
            {
                Close();
            }
        }

        /// <summary>
        /// Panel height is 280 for a companion without the viking body and 580 for one with it,
        /// plus 60 when the body-swap row is on, so a viking with body swap gets 640.
        /// </summary>
        private static void Build()
        {
            GUIManager gui = GUIManager.Instance;
            Vector2 center = new Vector2(0.5f, 0.5f);
            Vector2 top = new Vector2(0.5f, 1f);
            Vector2 bottom = new Vector2(0.5f, 0f);
            // Up and out to the right.
            Vector2 over = new Vector2(0.79f, 0.5f);
            bool samePerson = IsViking(_target);
            bool bodySwap = CompanionBodySwap.On;
            float bodyRow = bodySwap ? 60f : 0f;
            _panel = gui.CreateWoodpanel(GUIManager.CustomGUIFront.transform, over, over,
                Vector2.zero, 540f, (samePerson ? 580f : 280f) + bodyRow, false);
            // The same size as the panel is passed again here, so the two height sums have to be
            // kept in step.
            PanelScale.Attach((RectTransform)_panel.transform, new Vector2(540f, (samePerson ? 580f : 280f) + bodyRow), 0.3f, null);
            PanelScale.KeepOnScreen((RectTransform)_panel.transform);
            // Undone in Close, so every path that shuts the panel gives the mouse back.
            GUIManager.BlockInput(true);
            ControllerUi.Focus(_panel);

            // The name is read once; renaming closes the panel, so the title never has to follow a
            // new name.
            GameObject title = gui.CreateText(_target.GetHoverName(), _panel.transform, top, top,
                new Vector2(0f, -48f), gui.NorseBold, 32, gui.ValheimOrange, true, Color.black,
                500f, 46f, false);
            Centre(title);

            // Both buttons close the styler before they do their own work.
            AddButton(gui, Loc.T("compa_rename"), top, new Vector2(-118f, -112f), 220f, BeginRename);
            AddButton(gui, Loc.T("lout_open"), top, new Vector2(118f, -112f), 220f, OpenLoadout);

            if (bodySwap)
            {
                // The body is read once when the panel is built, and the row steps on from that
                // value in the chosen direction.
                string current = CompanionRole.BodyOf(_target);
                AddRow(gui, -180f,
                    () => Loc.T("i56_body_row", CompanionBodySwap.Word(current)),
                    d => { var t = _target; var to = CompanionBodySwap.Next(current, d); Close(); CompanionBodySwap.Swap(t, to); });
            }

            // Only the viking body has hair, beard and colours to set; any other body gets one
            // centred sentence, chosen by whether CompanionRole calls it Fuling.
            if (samePerson)
            {
                // Below the body row, so the two sit together and in their own place.
                float at = -180f - bodyRow;
                // Either arrow flips between 0 and 1, whatever the direction.
                AddRow(gui, at,
                    () => Loc.T("compa_body", Loc.T(Model() == 1 ? "compa_woman" : "compa_man")),
                    d => SetModel(Model() == 1 ? 0 : 1));

                // Rows fall 60 below one another: with the body-swap row on they sit at -240,
                // -300, -360, -420 and -480 from the top; without it they start at -180.
                at -= 60f;
                AddRow(gui, at,
                    () => Loc.T("compa_hair", Describe(Hair(), Int(ZDOVars.s_hairItem))),
                    d => Cycle(Hair(), ZDOVars.s_hairItem, d, (v, h) => v.SetHairItem(h)));

                at -= 60f;
                AddRow(gui, at,
                    () => Loc.T("compa_beard", Describe(Beards(), Int(ZDOVars.s_beardItem))),
                    d => Cycle(Beards(), ZDOVars.s_beardItem, d, (v, h) => v.SetBeardItem(h)));

                at -= 60f;
                AddRow(gui, at,
                    () => Loc.T("compa_skin", Nearest(SkinTones, ZDOVars.s_skinColor) + 1, SkinTones.Length),
                    d => Step(SkinTones, ZDOVars.s_skinColor, d, (v, c) => v.SetSkinColor(c)));

                at -= 60f;
                AddRow(gui, at,
                    () => Loc.T("compa_hair_colour",
                        Loc.T("compa_hair_" + HairColourNames[Nearest(HairColours, ZDOVars.s_hairColor)]
                            .Replace(' ', '_'))),
                    d => Step(HairColours, ZDOVars.s_hairColor, d, (v, c) => v.SetHairColor(c)));
            }
            else
            {
                // Below the body row, like the same-person case, so the two sentences do not sit on top of each other.
                Centre(gui.CreateText(Loc.T(CompanionRole.BodyOf(_target) == "Fuling" ? "i56_fuling_face" : "compa_dverger_face"),
                    _panel.transform, center, center, new Vector2(0f, -20f - bodyRow * 0.5f), gui.AveriaSerif,
                    16, gui.ValheimBeige, true, Color.black, 480f, 50f, false));
            }

            // Close sits 44 above the bottom edge, whatever height the panel has.
            AddButton(gui, Loc.T("compa_close"), bottom, new Vector2(0f, 44f), 180f, Close);
        }

        private static void AddButton(GUIManager gui, string text, Vector2 anchor, Vector2 position,
            float width, Action onClick)
        {
            GameObject go = gui.CreateButton(text, _panel.transform, anchor, anchor, position, width, 42f);
            // No listener is added when the button or its Button component is missing, and the
            // button then does nothing.
            Button button = go == null ? null : go.GetComponent<Button>();
            if (button != null)
            {
                button.onClick.AddListener(() => onClick());
            }
        }

        /// <summary>
        /// The label is evaluated once to build the text, and again after every change; the change
        /// gets -1 for the left arrow and +1 for the right.
        /// </summary>
        private static void AddRow(GUIManager gui, float y, Func<string> label, Action<int> change)
        {
            Vector2 top = new Vector2(0.5f, 1f);
            GameObject text = gui.CreateText(label(), _panel.transform, top, top,
                new Vector2(0f, y), gui.AveriaSerif, 20, gui.ValheimBeige, true, Color.black,
                300f, 40f, false);
            Centre(text);
            Text words = text == null ? null : text.GetComponent<Text>();

            // The two buttons sit outside the word rather than over it.
            AddButton(gui, "<", top, new Vector2(-205f, y), 60f, () =>
            {
                // The change runs first, so the label that is read back shows the new value.
                change(-1);
                if (words != null)
                {
                    words.text = label();
                }
            });
            AddButton(gui, ">", top, new Vector2(205f, y), 60f, () =>
            {
                change(1);
                if (words != null)
                {
                    words.text = label();
                }
            });
        }

        private static void Centre(GameObject text)
        {
            Text words = text == null ? null : text.GetComponent<Text>();
            if (words != null)
            {
                words.alignment = TextAnchor.MiddleCenter;
                words.horizontalOverflow = HorizontalWrapMode.Wrap;
            }
        }

        // --- the companion's own row ---------------------------------------------------------------

        private static ZDO Zdo()
        {
            // Reading needs no ownership, so this never claims the companion.
            ZNetView view = _target != null ? _target.GetComponent<ZNetView>() : null;
            return view == null || !view.IsValid() ? null : view.GetZDO();
        }

        /// <summary>
        /// Used before every write: only the owner of a ZDO may change it, so ownership is claimed
        /// here first.
        /// </summary>
        private static ZDO OwnedZdo()
        {
            ZNetView view = _target != null ? _target.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid())
            {
                return null;
            }
            if (!view.IsOwner())
            {
                view.ClaimOwnership();
            }
            return view.GetZDO();
        }

        private static VisEquipment Vis()
        {
            return _target == null ? null : _target.GetComponent<VisEquipment>();
        }

        private static int Int(int key)
        {
            ZDO zdo = Zdo();
            // A missing ZDO or key reads as 0, which the hair and beard rows show as none and the
            // body row shows as the man.
            return zdo == null ? 0 : zdo.GetInt(key, 0);
        }

        /// <summary>The model index: 0 is the man, 1 the woman.</summary>
        private static int Model()
        {
            return Int(ZDOVars.s_modelIndex);
        }

        private static void SetModel(int model)
        {
            ZDO zdo = OwnedZdo();
            if (zdo == null)
            {
                return;
            }
            zdo.Set(ZDOVars.s_modelIndex, model, false);
            // The VisEquipment is updated straight away so the change shows without waiting on the
            // ZDO.
            Vis()?.SetModel(model);
            Keep();
        }

        // --- hair and beard ------------------------------------------------------------------------
        //
        // Sorted the same way on every machine: the list is built from the ObjectDB items' own names.

        private static List<string> Hair()
        {
            return _hair ?? (_hair = Customizations("Hair"));
        }

        private static List<string> Beards()
        {
            return _beards ?? (_beards = Customizations("Beard"));
        }

        /// <summary>Every item of ItemDrop.ItemType.Customization whose name starts with this; nothing is vendored.</summary>
        private static List<string> Customizations(string prefix)
        {
            // An empty list comes back when ObjectDB is not ready, and Cycle then does nothing.
            var found = new List<string>();
            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_items == null)
            {
                return found;
            }
            foreach (GameObject item in db.m_items)
            {
                // The name must start with the prefix, compared ordinally, and the item must also
                // be of the Customization type.
                if (item == null || !item.name.StartsWith(prefix, StringComparison.Ordinal))
                {
                    continue;
                }
                ItemDrop drop = item.GetComponent<ItemDrop>();
                if (drop != null
                    && drop.m_itemData?.m_shared != null
                    && drop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Customization)
                {
                    found.Add(item.name);
                }
            }
            found.Sort(StringComparer.Ordinal);
            return found;
        }

        private static int IndexOf(List<string> options, int hash)
        {
            // Stored values are the stable hash of the style's item name, so each name is hashed
            // and compared; -1 means no match, which includes the 0 stored for none.
            for (int i = 0; i < options.Count; i++)
            {
                if (options[i].GetStableHashCode() == hash)
                {
                    return i;
                }
            }
            return -1;
        }

        private static string Describe(List<string> options, int hash)
        {
            int found = IndexOf(options, hash);
            // The style's position counts from 1, so the third of ten styles reads as 3 of 10.
            return found < 0 ? Loc.T("compa_none") : Loc.T("compa_of", found + 1, options.Count);
        }

        private static void Cycle(List<string> options, int key, int direction, Action<VisEquipment, int> show)
        {
            ZDO zdo = OwnedZdo();
            if (zdo == null || options.Count == 0)
            {
                return;
            }

            // One stop more than there are styles: the extra one takes the style off entirely.
            int stops = options.Count + 1;
            // With 5 styles there are 6 stops: 0 is none and 1 to 5 are the styles. From the last
            // style (index 4) going right gives (4+1+1+6)%6 = 0, none; from none (index -1) going
            // left gives (-1+1-1+6)%6 = 5, the last style. Adding stops keeps the sum from going
            // negative.
            int at = (IndexOf(options, zdo.GetInt(key, 0)) + 1 + direction + stops) % stops;
            // None is written as hash 0.
            int hash = at == 0 ? 0 : options[at - 1].GetStableHashCode();

            zdo.Set(key, hash, false);
            VisEquipment vis = Vis();
            if (vis != null)
            {
                show(vis, hash);
            }
            Keep();
        }

        // --- skin and hair colour ------------------------------------------------------------------

        private static int Nearest(Vector3[] options, int key)
        {
            ZDO zdo = Zdo();
            // A missing ZDO or key counts as the first preset.
            Vector3 current = zdo == null ? options[0] : zdo.GetVec3(key, options[0]);
            int found = 0;
            float distance = float.MaxValue;
            for (int i = 0; i < options.Length; i++)
            {
                float d = Vector3.Distance(options[i], current);
                // The strict less-than keeps the lower index on a tie, and a colour set anywhere
                // else snaps to its nearest preset.
                if (d < distance)
                {
                    distance = d;
                    found = i;
                }
            }
            return found;
        }

        private static void Step(Vector3[] options, int key, int direction, Action<VisEquipment, Vector3> show)
        {
            ZDO zdo = OwnedZdo();
            if (zdo == null)
            {
                return;
            }

            // Steps wrap at both ends: from index 7 going right gives (7+1+8)%8 = 0.
            int at = (Nearest(options, key) + direction + options.Length) % options.Length;
            // The exact preset is written, so the next Nearest lands on it with distance 0.
            zdo.Set(key, options[at]);
            VisEquipment vis = Vis();
            if (vis != null)
            {
                show(vis, options[at]);
            }
            Keep();
        }

        /// <summary>The loadouts panel, from the styler.</summary>
        private static void OpenLoadout()
        {
            // The target is copied before Close so the loadout panel still gets the companion.
            Character chosen = _target;
            Close();
            if (chosen != null)
            {
                AdminPanel.OpenLoadout(chosen);
            }
        }

        // --- name ----------------------------------------------------------------------------------
        //
        // Through the game's own free-text box.

        private sealed class NameReceiver : TextReceiver
        {
            /// <summary>
            /// Set by BeginRename just before the text box is asked for; the one shared receiver
            /// follows whichever rename started last.
            /// </summary>
            public Character Target;

            public string GetText()
            {
                // What the text box starts from: the companion's current name, or empty when there
                // is no target.
                return Target == null ? "" : Target.m_name;
            }

            public void SetText(string text)
            {
                Rename(Target, text);
            }
        }

        private static readonly NameReceiver Receiver = new NameReceiver();

        private static void BeginRename()
        {
            Character chosen = _target;
            Close();
            if (chosen == null || TextInput.instance == null)
            {
                return;
            }
            Receiver.Target = chosen;
            // 24 matches the cap in CleanName.
            TextInput.instance.RequestText(Receiver, Loc.T("compa_name_prompt"), 24);
        }

        /// <summary>What is safe to put on somebody's board: the rich-text tags stripped, the length the board allows, and the filter.</summary>
        internal static string CleanName(string text)
        {
            // Anything between angle brackets is removed, shortest match first, and bars and line
            // breaks become spaces, so "<b>Astrid</b>|x" comes out as "Astrid x".
            string clean = System.Text.RegularExpressions.Regex
                .Replace(text ?? "", "<.*?>", "")
                .Replace("|", " ")
                .Replace("\n", " ")
                .Replace("\r", " ")
                .Trim();
            if (clean.Length > 24)
            {
                // Trimmed again so a cut that ends on a space leaves none at the end.
                clean = clean.Substring(0, 24).Trim();
            }
            if (clean.Length == 0)
            {
                // An empty result skips the filter; Rename then keeps the old name.
                return clean;
            }
            // The filter runs when the setting is missing as well as when it is on.
            if (Plugin.CompanionNameFilter == null || Plugin.CompanionNameFilter.Value)
            {
                try
                {
                    string censored;
                    if (CensorShittyWords.Filter(clean, out censored) && censored != null)
                    {
                        clean = censored;
                    }
                }
                catch (Exception ex)
                {
                    // When the filter throws, the name is kept as cleaned above, with only a debug
                    // line logged.
                    Plugin.Log.LogDebug("The name filter could not look at a companion name: " + ex.Message);
                }
            }
            return clean;
        }

        /// <summary>
        /// Write the name down: the ZDO everything else reads, and the character's own m_name so it reads
        /// at once. It claims the companion first, because the owner of the ZDO is the machine allowed to
        /// change it.
        /// </summary>
        private static void Rename(Character target, string text)
        {
            if (target == null)
            {
                return;
            }
            string clean = CleanName(text);
            // Blank input, or input that was only tags, leaves the old name and shows no message.
            if (clean.Length == 0)
            {
                return;
            }
            ZNetView net = target.GetComponent<ZNetView>();
            if (net == null || !net.IsValid())
            {
                return;
            }
            if (!net.IsOwner())
            {
                net.ClaimOwnership();
            }
            net.GetZDO().Set("MP_CompanionName", clean);
            target.m_name = clean;
            // Remembered the moment it happens, so coming back does not mean doing it again.
            VikingBody.Remember(Player.m_localPlayer, target);
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft,
                Loc.T("compa_renamed", clean));
        }
    }

    /// <summary>
    /// Close the styler the moment you are no longer anywhere near it, so the mouse is not left pointing
    /// at nothing.
    /// </summary>
    [HarmonyPatch]
    internal static class CompanionStylerPatches
    {
        /// <summary>
        /// Only the first exception is logged; every later one is caught and nothing more is
        /// written.
        /// </summary>
        private static bool _failed;
        private static readonly int CloseWhenAwayTiming = Timing.Part("The companion styler after Player.Update");

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "Update")]
        private static void CloseWhenAway(Player __instance)
        {
            // Timed around the whole call, and added in finally, so the cost counts even when the
            // call throws.
            long timing = Timing.Begin();
            try
            {
                // The postfix runs for every Player that updates; only the local one drives the
                // styler.
                if (__instance == Player.m_localPlayer)
                {
                    CompanionStyler.Tick();
                }
            }
            catch (Exception ex)
            {
                if (!_failed)
                {
                    _failed = true;
                    Plugin.Log.LogError("The companion styler tripped up. The game carries on, and this is only logged once. " + ex);
                }
            }
            finally
            {
                Timing.Add(CloseWhenAwayTiming, timing);
            }
        }
    }
}
