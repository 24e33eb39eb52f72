using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    ///     What the cheats say about themselves, at every place the player looks for a name.
    ///
    ///     What each part is for, and what it is still waiting for (the boss the player has not
    ///     beaten, the module that is not switched on), is said where the part is looked at, in the
    ///     words of the language they play in, with the key the game's own key settings show for it.
    ///
    ///     Nothing here is kept: every line is read when somebody is looking, so beating a boss or
    ///     flipping a switch is acted on by the next look.
    /// </summary>
    internal static class ZeldaHints
    {
        // The part kinds these hints talk about.
        private const int Fan = 1;
        private const int Balloon = 2;
        private const int Wheel = 3;
        private const int Cradle = 4;
        private const int Wing = 5;
        private const int Bomb = 6;
        private const int Steered = 10;
        private const int Sled = 14;
        private const int DriveWheel = 15;
        private const int Spring = 28;
        private const int Stake = 29;

        /// <summary>
        ///     Why the cheats are off, or null when grab and glue, the rune devices and contraptions
        ///     are all on.
        /// </summary>
        internal static string OffReason()
        {
            // Checked in this order, so only the first module that is off is named.
            if (!Glue.On) return Loc.T("zx_off", "Grab and glue");
            if (!RuneDevices.On) return Loc.T("zx_off", "Dvergr rune devices");
            if (!Contraptions.On) return Loc.T("zx_off", "Contraptions");
            return null;
        }

        // A keyboard key in the language's own words — the game's own "$KEY_" tokens, so a French
        // player reads their own key names and never a literal "J".
        internal static string GameKey(string button)
        {
            string key = Localization.instance != null ? Localization.instance.Localize("$KEY_" + button) : null;
            // Falls back to the raw button name when there is no localization or the token comes
            // back untranslated, starting with "$".
            return string.IsNullOrEmpty(key) || key.StartsWith("$", System.StringComparison.Ordinal) ? button : key;
        }

        /// <summary>The key a shortcut is pressed with, in the language's own words, as the game's
        ///  own key settings show it; null when the shortcut is empty.</summary>
        internal static string Key(ConfigEntry<KeyboardShortcut> entry)
        {
            return Guide.KeyText(entry);
        }

        /// <summary>The same, with the word for an unset shortcut where the shortcut has none
        ///  (DL-544).</summary>
        internal static string KeyOrUnset(ConfigEntry<KeyboardShortcut> entry)
        {
            return Key(entry) ?? Loc.T("zx_key_unset");
        }

        /// <summary>Where an unset shortcut is set, in the language's own words (DL-544); null when
        ///  the shortcut has a key.</summary>
        internal static string UnsetWhere(ConfigEntry<KeyboardShortcut> entry)
        {
            // Null both for a missing entry and for a shortcut that has a key.
            return entry == null || Key(entry) != null ? null
                : Loc.T("zx_key_unset_where", entry.Definition.Key, entry.Definition.Section);
        }

        /// <summary>Every shortcut that is empty, for Guide's own checklist of them (DL-544).</summary>
        internal static List<ConfigEntry<KeyboardShortcut>> UnsetKeys()
        {
            List<ConfigEntry<KeyboardShortcut>> keys = new List<ConfigEntry<KeyboardShortcut>>();
            // The turn keys and the autobuild key are only listed while their module is on; the
            // leaderboard key always is.
            if (Ultrahand.On) { keys.Add(Ultrahand.TurnLeftKey); keys.Add(Ultrahand.TurnRightKey); }
            if (Autobuild.On) keys.Add(Autobuild.Key);
            keys.Add(Plugin.LeaderboardKey);
            // Nulls and shortcuts that have a key are removed, so only empty ones remain.
            keys.RemoveAll(entry => entry == null || Key(entry) != null);
            return keys;
        }

        /// <summary>What a device does once it has been built; null for the ones there is nothing
        ///  more to say about.</summary>
        internal static string DeviceLine(int kind)
        {
            switch (kind)
            {
                case Fan: return Loc.T("zx_dev_fan");
                case Balloon: return Loc.T("zx_dev_balloon");
                // A wheel and a drive wheel say the same thing, and speak of driving only while
                // RuneFeel is on.
                case Wheel: case DriveWheel: return Loc.T(RuneFeel.On ? "zx_dev_wheel_drive" : "zx_dev_wheel");
                case Spring: return Loc.T("zx_dev_spring");
                case Stake: return Loc.T("zx_dev_stake");
                case Sled: return Loc.T("zx_dev_sled");
                case Cradle: return Loc.T("zx_dev_cradle");
                case Bomb: return Loc.T("zx_dev_bomb");
                default: return null;
            }
        }

        /// <summary>The hammer's own name for the Misc tab, as the game shows it, read from the
        ///  game's own data so any of the game's own translations names it the same; "Misc" when the
        ///  data is not there yet.</summary>
        internal static string MiscTab()
        {
            try
            {
                PieceTable table = ObjectDB.instance?.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;
                if (table != null && table.m_categories != null && table.m_categoryLabels != null)
                {
                    // Labels are matched to categories by position, so the index is checked
                    // against the label count.
                    int at = table.m_categories.IndexOf(Piece.PieceCategory.Misc);
                    if (at >= 0 && at < table.m_categoryLabels.Count && Localization.instance != null)
                    {
                        string name = Localization.instance.Localize(table.m_categoryLabels[at]);
                        // An untranslated token starting with "$" is not shown; the English "Misc"
                        // is returned instead.
                        if (!string.IsNullOrEmpty(name) && !name.StartsWith("$", System.StringComparison.Ordinal)) return name;
                    }
                }
            }
            catch (System.Exception) { }
            return "Misc";
        }

        // Whether a part rolls or slides along the ground.
        private static bool Rolls(int kind)
        {
            return RuneMoveMath.Rolls(kind) || kind == Sled;
        }

        /// <summary>
        ///     Whether the body's own devices can do anything at all on their own: the ones that move it
        ///     by their own energy, plus wheels once the mod that gives them their own motion is
        ///     running. The parts' hovers and the body's own line both ask this, so they say the same.
        /// </summary>
        internal static bool Pushes(Contraption body)
        {
            // Wheels count as pushing only while RuneFeel is on.
            int wheels = RuneFeel.On ? body.Of(Wheel) + body.Of(DriveWheel) : 0;
            return body.Of(Fan) + body.Of(20) + body.Of(13) + body.Of(22) + wheels > 0;
        }

        /// <summary>What one placed part is for, with the body's own reasons for it not doing anything
        ///  right now.</summary>
        internal static string PartText(int kind, string name, Player player)
        {
            StringBuilder text = new StringBuilder(name);
            string off = OffReason();
            // When a whole module is off, only the name and that reason are shown and nothing
            // else.
            if (off != null) return text.Append('\n').Append(off).ToString();
            // At most one of these three sub-module reasons is added, the first that applies.
            if (RuneMoveMath.IsMove(kind) && !RuneMove.On) text.Append('\n').Append(Loc.T("zx_off", "Rune motion stones"));
            else if (RuneFeelMath.Mine(kind) && !RuneFeel.PartsOn) text.Append('\n').Append(Loc.T("zx_off", "Rune springs and stakes"));
            else if (ContraptionMath.Powered(kind) && !DeviceBattery.On) text.Append('\n').Append(Loc.T("zx_off", "Device batteries"));
            string device = DeviceLine(kind);
            if (device != null) text.Append('\n').Append(device);
            if (HasHand(player))
            {
                string attack = RuneHand.AttackName();
                text.Append('\n').Append(Ultrahand.On ? Loc.T("zx_part_glue_hand", attack) : Loc.T("zx_part_glue_grab", attack));
            }
            else text.Append('\n').Append(BossGates.Beaten("defeated_eikthyr") ? Loc.T("zx_part_no_hand") : Loc.T("zx_part_no_hand_boss"));
            // The cradle has its own line; otherwise a rolling part says it rolls and a powered one
            // that it needs power.
            if (kind == Cradle) text.Append('\n').Append(Loc.T("zx_part_cradle")); else if (Rolls(kind)) text.Append('\n').Append(Loc.T("zx_part_roll"));
            else if (ContraptionMath.Powered(kind)) text.Append('\n').Append(Loc.T("zx_part_needs_power"));
            string tip = ZeldaTutorial.OpenLine();
            if (tip != null) text.Append('\n').Append(tip);
            return text.ToString();
        }

        internal static bool HasHand(Player player)
        {
            Inventory inventory = player?.GetInventory();
            if (inventory == null) return false;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems()) if (RuneHand.Is(item)) return true;
            return false;
        }

        /// <summary>The body hover's own notes, one per line, each saying what to do about it; empty
        ///  for a body there is nothing to say about. The cradle note is only said until Bonemass is
        ///  beaten.</summary>
        internal static string BodyLines(Contraption body)
        {
            StringBuilder text = new StringBuilder();
            // Only said while the body has no cradle and Bonemass is not beaten.
            if (body.Of(Cradle) == 0 && !BossGates.Beaten("defeated_bonemass")) text.Append('\n').Append(Loc.T("zx_body_cradle_later"));
            int movers = body.Of(Wheel) + body.Of(DriveWheel) + body.Of(Sled);
            if (movers > 0 && !Pushes(body)) text.Append('\n').Append(Loc.T("zx_body_no_push"));
            // Example: two wheels, none touching and 1.2 above ground gives the wheels-up note; at
            // 1.5 or higher it is not said.
            if (movers >= 2 && body.WheelsDownNow + body.SledsDownNow == 0 && body.OverGroundNow < 1.5f) text.Append('\n').Append(Loc.T("zx_body_wheels_up"));
            if (body.Of(Steered) > 0 && RuneMove.On) text.Append('\n').Append(Loc.T("zx_body_steer", GameKey("Left"), GameKey("Right")));
            if (body.Of(Balloon) > 0 && RuneAir.LiftOn)
            {
                string key = Key(RuneAir.LiftKey);
                text.Append('\n').Append(key != null ? Loc.T("zx_body_lift_key", key) : Loc.T("zx_body_lift_nokey"));
            }
            if (body.Of(Wing) > 0) text.Append('\n').Append(Loc.T("zx_body_wings"));
            if (RuneFeel.On) text.Append('\n').Append(Loc.T("zx_body_hit"));
            ContraptionFeel feel = body.GetComponent<ContraptionFeel>();
            if (feel != null && feel.Staked) text.Append('\n').Append(Loc.T("zx_body_staked"));
            if (Autobuild.On) { string key = Key(Autobuild.Key); text.Append('\n').Append(key != null ? Loc.T("zx_body_autobuild_key", key) : Loc.T("zx_body_autobuild_nokey")); }
            return text.ToString();
        }
    }

    /// <summary>
    ///     What each cheat part says about itself when somebody looks at it: its name, what it is
    ///     for and what it is waiting for.
    /// </summary>
    internal sealed class ContraptionPartHover : MonoBehaviour, Hoverable
    {
        private int _kind = -1;
        private string _name;
        private string _text = "";
        private float _until;

        private void Awake()
        {
            _kind = ContraptionMath.KindOf(Utils.GetPrefabName(gameObject));
            Piece piece = GetComponent<Piece>();
            _name = piece != null ? piece.m_name : "";
        }

        public string GetHoverName()
        {
            return Localization.instance == null ? _name : Localization.instance.Localize(_name);
        }

        /// <summary>Built when somebody is looking, and kept for half a second so a steady look does
        ///  not build it again every frame.</summary>
        public string GetHoverText()
        {
            // Example: a look at time 10.0 builds the text; looks until 10.5 reuse it, so a boss
            // beaten meanwhile shows up within half a second.
            if (Time.time < _until) return _text;
            _until = Time.time + 0.5f;
            Player player = Player.m_localPlayer;
            // Lets the tutorial know a part has been looked at.
            ZeldaTutorial.FirstPart(player);
            _text = ZeldaHints.PartText(_kind, GetHoverName(), player);
            return _text;
        }

        public float GetHoverOffset()
        {
            return 0f;
        }
    }

    /// <summary>
    ///     One thing worth knowing about the cheats, shown once to a player who has not been told it.
    /// </summary>
    internal sealed class ZeldaStep
    {
        public string Id;
        public string Chapter;
        public System.Func<bool> Wanted;
    }
}
