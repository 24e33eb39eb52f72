using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Optional names and colours for containers. The name is saved under its own key on the container and
    /// shown in place of the usual one.
    /// </summary>
    [HarmonyPatch]
    internal static class ChestNames
    {
        internal static Synced<bool> Enabled;
        internal static ConfigEntry<KeyboardShortcut> Key;

        private const string NameKey = "MP_ChestName";

        internal static Synced<bool> Colours;
        internal static ConfigEntry<KeyboardShortcut> ColourKey;

        // Stored on the container itself, since a colour is about the piece, not about a person.
        internal const string ColourZdoKey = "MP_ChestColour";

        internal static readonly string[] Palette =
        {
            "", "#e0604c", "#e8963c", "#e6cf5c", "#86c46e", "#5ea8e6", "#b07ce0", "#a8a8a8",
        };

        private static readonly AccessTools.FieldRef<InventoryGui, Container> Current =
            SafeAccess.FieldRef<InventoryGui, Container>("m_currentContainer");
        // Who may open a container, looked up by its name and parameter types.
        private static readonly Func<Container, long, bool> ChestAllows
            = SafeAccess.Call<Func<Container, long, bool>>(typeof(Container), "CheckAccess", typeof(long));

        private static bool On => Enabled != null && Enabled.Value;
        private static bool ColoursOn => Colours != null && Colours.Value;

        /// <summary>The colour a chest cycles to next. Past the end of the row it goes back to plain.</summary>
        internal static int NextColour(int colour)
        {
            // An out-of-range colour is first pulled back into the palette, so it still lands on a
            // real entry. With eight entries, 7 wraps to 0 and 3 goes to 4.
            return (Mathf.Clamp(colour, 0, Palette.Length - 1) + 1) % Palette.Length;
        }

        /// <summary>Dresses a name in the chest's own colour. Left alone when there is none.</summary>
        internal static string Paint(string name, int colour)
        {
            // Index 0 and anything outside the palette leave the name unpainted, and so does an
            // empty or null name.
            if (string.IsNullOrEmpty(name) || colour <= 0 || colour >= Palette.Length) return name;
            return "<color=" + Palette[colour] + ">" + name + "</color>";
        }

        // The last container looked up and its view, since the same one is asked about every frame.
        private static Container _viewChest;
        private static ZNetView _view;

        /// <summary>The colour a chest is marked with, or none.</summary>
        internal static int ColourOf(Container chest)
        {
            if (!ColoursOn || chest == null) return 0;
            // The view is fetched again only when a different container is asked about, so the
            // same chest looked at frame after frame costs one lookup.
            if (!ReferenceEquals(chest, _viewChest))
            {
                _viewChest = chest;
                _view = chest.GetComponent<ZNetView>();
            }
            if (_view == null || !_view.IsValid()) return 0;
            // A saved value outside the palette reads as the nearest end of it, never as an index
            // that could overrun.
            return Mathf.Clamp(_view.GetZDO().GetInt(ColourZdoKey, 0), 0, Palette.Length - 1);
        }

        internal static string Read(ZNetView view)
        {
            if (!On || view == null || !view.IsValid()) return null;
            string saved = view.GetZDO().GetString(NameKey);
            // A blank or whitespace-only name counts as no name, so clearing the text puts the
            // usual name back.
            return string.IsNullOrWhiteSpace(saved) ? null : saved;
        }

        /// <summary>The chest's own name, or null if it has none worth showing.</summary>
        internal static string NameOf(Container chest)
        {
            if (chest == null) return null;
            if (!ReferenceEquals(chest, _viewChest))
            {
                _viewChest = chest;
                _view = chest.GetComponent<ZNetView>();
            }
            return Read(_view);
        }

        // What a container is called when nobody has renamed it. Localizing that again on every frame it is
        // looked at is not free, so the answer is kept until the language moves or the name does.
        private static string _plainFor;
        private static string _plainLanguage;
        private static string _plain;

        private static string Plain(string name)
        {
            string language = Localization.instance.GetSelectedLanguage();
            // The cached text is reused only while both the name and the selected language are
            // unchanged, compared ordinally.
            if (_plain == null || !String.Equals(name, _plainFor, StringComparison.Ordinal)
                || !String.Equals(language, _plainLanguage, StringComparison.Ordinal))
            {
                _plainFor = name;
                _plainLanguage = language;
                _plain = Localization.instance.Localize(name);
            }
            return _plain;
        }

        private const int Longest = 32;

        private static string Clean(string text)
        {
            // Angle brackets are stripped so a name cannot open or close rich-text tags such as
            // the colour wrapper, and line breaks would split the hover text.
            text = (text ?? "").Replace("<", "").Replace(">", "")
                               .Replace("\n", " ").Replace("\r", " ").Trim();
            // Text longer than 32 characters is cut at 32, the same limit the text box is given.
            return text.Length <= Longest ? text : text.Substring(0, Longest);
        }

        private static void Write(ZNetView view, string text)
        {
            if (!On || view == null || !view.IsValid()) return;
            // The name is only written once this client owns the container's data. If the claim
            // does not take, nothing is saved and no message is shown.
            if (!view.IsOwner()) view.ClaimOwnership();
            if (!view.IsOwner()) return;

            string value = Clean(text);
            view.GetZDO().Set(NameKey, value);

            Player p = Player.m_localPlayer;
            if (p != null)
                p.Message(MessageHud.MessageType.Center,
                    value.Length == 0 ? Loc.T("qol_chest_unnamed")
                                      : Loc.T("qol_chest_named", value));
        }

        internal static bool Matches(Container chest, string shared)
        {
            return StorageRoutes.NamedFor(chest, shared);
        }

        // ---- hovering: rename the name, keep the instructions -------------------------------------

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Container), nameof(Container.GetHoverName))]
        private static void HoverName(Container __instance, ref string __result)
        {
            string mine = NameOf(__instance);
            if (mine != null) __result = mine;
        }

        /// <summary>
        /// Puts the chest's own name in place of the usual one at the start of the hover text, and adds how to
        /// rename it.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
        private static void HoverText(Container __instance, ref string __result)
        {
            string mine = NameOf(__instance);
            if (mine == null || String.IsNullOrEmpty(__result) || Localization.instance == null) return;
            string plain = Plain(__instance.m_name);
            // When the hover text starts with the plain name, only that part is swapped and the
            // lines after it stay. Otherwise the own name goes on a line above.
            if (plain.Length > 0 && __result.StartsWith(plain, StringComparison.Ordinal))
                __result = mine + __result.Substring(plain.Length);
            else
                __result = mine + "\n" + __result;
            if (Key != null && Key.Value.MainKey != KeyCode.None)
                __result = __result + "\n" + RenameHint.For(Key);
        }

        /// <summary>
        /// Paints the name at the start of the hover text in the chest's colour. It runs last, so the colour
        /// lands on top of any other rewrite of that text.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
        private static void PaintHover(Container __instance, ref string __result)
        {
            int colour = ColourOf(__instance);
            if (colour == 0 || String.IsNullOrEmpty(__result) || Localization.instance == null) return;
            // An unnamed chest can still carry a colour, so its plain name is painted instead.
            string name = NameOf(__instance) ?? Plain(__instance.m_name);
            // Nothing is painted unless the text starts with exactly that name, so a rewrite that
            // moved the name elsewhere is left untouched.
            if (name.Length > 0 && __result.StartsWith(name, StringComparison.Ordinal))
                __result = Paint(name, colour) + __result.Substring(name.Length);
        }

        /// <summary>
        /// Paints the title of the open container's panel in its colour, unless it already carries one.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
        private static void PaintTitle(InventoryGui __instance)
        {
            if (!ColoursOn || Current == null || __instance.m_containerName == null) return;
            int colour = ColourOf(Current(__instance));
            string title = __instance.m_containerName.text;
            // A title that already starts with a colour tag is left as it is, so it is never
            // wrapped twice.
            if (colour == 0 || String.IsNullOrEmpty(title) || title.StartsWith("<color=", StringComparison.Ordinal)) return;
            __instance.m_containerName.text = Paint(title, colour);
        }

        private static readonly KeyHint RenameHint = new KeyHint("qol_chest_rename_hint");

        /// <summary>
        /// Rewrites the panel's title to the same name the hover shows, dressed in the colour it has.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
        private static void PanelTitle(InventoryGui __instance)
        {
            if (!On || Current == null || __instance.m_containerName == null) return;
            Container now = Current(__instance);
            string mine = NameOf(now);
            if (mine == null) return;

            string title = Paint(mine, ColourOf(now));
            // The text is only assigned when it differs, since this runs every time the panel
            // updates.
            if (__instance.m_containerName.text != title)
                __instance.m_containerName.text = title;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        private static void ColourKeyPressed(Player __instance)
        {
            if (!ColoursOn || ColourKey == null || __instance != Player.m_localPlayer) return;
            if (ColourKey.Value.MainKey == KeyCode.None || !Shortcuts.Down(ColourKey.Value)) return;
            // A key meant for a text box or an open menu must not also recolour the chest.
            if (Ui.Busy() || TextInput.instance != null && TextInput.IsVisible()) return;

            GameObject hover = __instance.GetHoverObject();
            Container chest = hover != null ? hover.GetComponentInParent<Container>() : null;
            if (chest == null) return;

            ZNetView view = chest.GetComponent<ZNetView>();
            Piece piece = chest.GetComponent<Piece>() ?? chest.GetComponentInParent<Piece>();
            // Only pieces a player built qualify. A creature carrying a container is skipped.
            if (view == null || !view.IsValid() || piece == null || !piece.IsPlacedByPlayer()
                || chest.GetComponent<Character>() != null) return;

            // The same access checks that guard opening the chest guard recolouring it: the
            // container's own rule, and a guard stone when the chest asks for one.
            if (ChestAllows != null && !ChestAllows(chest, __instance.GetPlayerID())
                || chest.m_checkGuardStone && !PrivateArea.CheckAccess(chest.transform.position, 0f, true, false))
            {
                __instance.Message(MessageHud.MessageType.Center, "$msg_cantopen");
                return;
            }
            if (!view.IsOwner()) view.ClaimOwnership();
            if (!view.IsOwner()) return;

            // The stored value is cycled here as it stands, even while colours would read it as 0.
            int next = NextColour(view.GetZDO().GetInt(ColourZdoKey, 0));
            view.GetZDO().Set(ColourZdoKey, next);

            string named = Read(view) ?? Plain(chest.m_name);
            __instance.Message(MessageHud.MessageType.Center, next == 0
                ? Loc.T("bidea_chest_colour_none", named)
                : Loc.T("bidea_chest_colour", Paint(named, next)));
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        private static void RenameKey(Player __instance)
        {
            if (!On || Key == null || __instance != Player.m_localPlayer) return;
            if (Key.Value.MainKey == KeyCode.None || !Shortcuts.Down(Key.Value)) return;
            if (Ui.Busy() || TextInput.instance != null && TextInput.IsVisible()) return;

            GameObject hover = __instance.GetHoverObject();
            Container chest = hover != null ? hover.GetComponentInParent<Container>() : null;
            if (chest == null) return;

            ZNetView view = chest.GetComponent<ZNetView>();
            Piece piece = chest.GetComponent<Piece>() ?? chest.GetComponentInParent<Piece>();
            if (view == null || !view.IsValid() || piece == null || !piece.IsPlacedByPlayer()
                || chest.GetComponent<Character>() != null) return;

            if (ChestAllows != null && !ChestAllows(chest, __instance.GetPlayerID())
                || chest.m_checkGuardStone && !PrivateArea.CheckAccess(chest.transform.position, 0f, true, false))
            {
                __instance.Message(MessageHud.MessageType.Center, "$msg_cantopen");
                return;
            }
            // The rename box needs the game's text input. Without it the key press does nothing
            // more.
            if (TextInput.instance == null) return;

            TextInput.instance.RequestText(
                new Asker { View = view }, Loc.T("qol_chest_rename_topic"), Longest);
        }

        private sealed class Asker : TextReceiver
        {
            public ZNetView View;
            /// <summary>
            /// An unnamed chest starts the box empty.
            /// </summary>
            public string GetText() { return Read(View) ?? ""; }
            public void SetText(string text) { Write(View, text); }
        }
    }
}
