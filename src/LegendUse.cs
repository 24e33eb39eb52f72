using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// When the item is hovered, a list is added to the description naming each
/// active power and the input that uses it. The strings are built at hover
/// time, so a change to a binding shows on the next look.
/// </summary>
internal static class LegendUse
{
    /// <summary>
    /// How each active power is used, by the power's key. Own marks a power
    /// whose line is built in OwnLines.
    /// </summary>
    private static readonly Dictionary<string, string> Actives = new Dictionary<string, string>(StringComparer.Ordinal) {
        { "wild_hunt", Own }, { "raven_scatter", Secondary }, { "whetting", Secondary },
        { "fridthjofs_answer", FormFull }, { "painted_ward", BlockSecondary },
        { "shield_rush", BlockAttack }, { "hall_of_the_slain", FormFull },
        { "night_leeches", Secondary }, { "red_feast", FormFull }, { "hognis_oath", Secondary },
        { "dains_legacy", FormFull }, { "hanged_mans_words", SecondaryHold },
        { "grave_spike", SecondaryTap },
        { "valfodrs_muster", FormFull }, { "gagged_jaws", SecondaryTap },
        { "lyngvi_mire", SecondaryHold }, { "loose_the_wolf", FormFull },
        { "steinn_lot", SecondaryHold }, { "egg_lot", SecondaryHold }, { "glod_lot", SecondaryHold },
        { "lot_is_cast", FormFull }, { "flat_calm", Secondary }, { "brace_and_crank", SecondaryHold },
        { "cliff_hail", FormFull }, { "soul_chain", Secondary }, { "blood_ritual", FormFull },
        { "raise_the_morgen", CrouchForm }, { "dragons_bite", Secondary },
        { "wyrm_wakes", FormFull }, { "runecut", Secondary }, { "gates_of_death", FormFull },
        { "elivagar_torrent", SecondaryHold }, { "ymir_fall", SecondaryAir },
        { "ginnungagap", FormFull }, { "greenwood", SecondaryHold },
        { "barrow_bough", SecondaryTap }, { "baldrs_bane", FormFull }, { "all_in", CrouchAttack },
        { "bloodstorm", FormFull }, { "overtax", Secondary }, { "wyrm_head", FormFull },
        { "herfjoturr", SecondaryTap }, { "eirs_chain", SecondaryTap },
        { "dulled_edges", SecondaryHold }, { "forsetis_judgment", FormFull },
        { "norns_wheel", Secondary }, { "orlog", FormFull }, { "regins_cut", Secondary },
        { "fafnirs_blood", FormFull }, { "fafnisfall", FormFull }, { "helsjon", Secondary },
        { "jardarhnefi", Secondary }, { "hornblastr", Secondary }, { "logahauss", Secondary },
        { "reidarthruma", BlockAttack }, { "skofnungs_stone", Secondary },
        { "kraki_hoard", FormFull }, { "taproot", Secondary }, { "yggdrasil_rises", FormFull },
        { "wingsweep", SecondaryTap }, { "skyfall", SprintAttack }, { "sky_wyrm", FormFull },
        { "sweep_the_leg", Secondary }, { "spring_cleaning", BlockAttack },
        { "tea_time", FormFull }, { "garmrs_judgment", FormFull }, { "megingjord", BlockAttack },
        { "thjalfis_stride", Secondary }, { "bilskirnir", FormFull }, { "stock_smash", Secondary },
        { "gjallarskot", FormFull }, { "fenrir_breath", FormFull }, { "fire_name", CrouchForm },
        { "bare_the_blade", Secondary }, { "svafrlamis_doom", FormFull },
        { "roads_end", SprintAttack }, { "pole_vault", Secondary }, { "hel_gate_ride", FormFull },
        { "frost_wolves", Secondary }, { "blizzard_volley", DrawHold }, { "ice_lance", DrawFull },
        { "twin_throw", Secondary }, { "twin_cast", SecondaryFull }, { "twin_beam", AttackHold },
        { "shadow_step", Secondary }, { "ravens_flight", BlockHoldFull },
        { "ghost_pass", Secondary }, { "shade_dance", SecondaryFull }, { "chain_hook", Secondary },
        { "gleipnir", SecondaryFull }, { "storm_call", AttackHold },
        { "thunder_wrath", AttackHoldFull }, { "moon_turn", Form },
        { "sleipnir_charge", SprintAttack }, { "hugins_storm", JumpThrow },
        { "glitter_storm", SprintAttack }, { "fourth_wall_poke", JumpThrow },
        { "name_in_lights", Own }, { "admin_regalia", Own }, { "hugin_munin", Own },
        { "tremor", Own }, { "stone_skin", Own }, { "ground_surge", Own }, { "wyrmfall", Own }
    };

    // The kinds of input a power can be used with.
    internal const string Secondary = "secondary";
    internal const string SecondaryHold = "secondary_hold";
    internal const string SecondaryAir = "secondary_air";
    internal const string SecondaryFull = "secondary_full";
    internal const string BlockAttack = "block_attack";
    internal const string BlockFull = "block_full";
    internal const string ParryFull = "parry_full";
    internal const string Form = "form";
    internal const string FormFull = "form_full";
    internal const string FormHold = "form_hold";
    internal const string Draw = "draw";
    internal const string DrawFull = "draw_full";
    internal const string AttackHold = "attack_hold";
    internal const string CrouchAir = "crouch_air";
    internal const string Crouch = "crouch";
    internal const string Bar = "bar";
    internal const string SecondaryTap = "secondary_tap";
    internal const string BlockSecondary = "block_secondary";
    internal const string BlockHoldFull = "block_hold_full";
    internal const string CrouchAttack = "crouch_attack";
    internal const string SprintAttack = "sprint_attack";
    internal const string JumpThrow = "jump_throw";
    internal const string CrouchForm = "crouch_form";
    internal const string DrawHold = "draw_hold";
    internal const string AttackHoldFull = "attack_hold_full";

    /// <summary>A line built for the power itself in OwnLines.</summary>
    internal const string Own = "own";

    /// <summary>
    /// The game's own localization tags for the keys it names itself.
    /// </summary>
    private static readonly Dictionary<KeyCode, string> GameNames = new Dictionary<KeyCode, string>
    {
        { KeyCode.LeftAlt, "$button_lalt" },
        { KeyCode.RightAlt, "$button_ralt" },
        { KeyCode.LeftShift, "$button_lshift" },
        { KeyCode.RightShift, "$button_rshift" },
        { KeyCode.LeftControl, "$button_lctrl" },
        { KeyCode.RightControl, "$button_rctrl" },
        { KeyCode.Mouse0, "$button_mouse0" },
        { KeyCode.Mouse1, "$button_mouse1" },
        { KeyCode.Mouse2, "$button_mouse2" },
        { KeyCode.Space, "$button_space" },
        { KeyCode.Return, "$button_return" }
    };

    /// <summary>
    /// Plain English names, for when the game's tags give no usable word.
    /// </summary>
    private static readonly Dictionary<KeyCode, string> PlainNames = new Dictionary<KeyCode, string>
    {
        { KeyCode.LeftAlt, "Left Alt" },
        { KeyCode.RightAlt, "Right Alt" },
        { KeyCode.LeftShift, "Left Shift" },
        { KeyCode.RightShift, "Right Shift" },
        { KeyCode.LeftControl, "Left Ctrl" },
        { KeyCode.RightControl, "Right Ctrl" },
        { KeyCode.Mouse0, "Mouse 1" },
        { KeyCode.Mouse1, "Mouse 2" },
        { KeyCode.Mouse2, "Mouse 3" },
        { KeyCode.Space, "Space" },
        { KeyCode.Return, "Enter" },
        { KeyCode.Minus, "-" },
        { KeyCode.Equals, "=" },
        { KeyCode.Comma, "," },
        { KeyCode.Period, "." }
    };

    /// <summary>
    /// A key in readable words: "9" not "Alpha9", "Num 3" not "Keypad3", and
    /// the game's or a plain name where there is one. Any other key falls back
    /// to its enum name.
    /// </summary>
    internal static string KeyName(KeyCode key)
    {
        // Alpha0..Alpha9 and Keypad0..Keypad9 are each contiguous in KeyCode, so the offset from
        // the first is the digit: Alpha7 - Alpha0 = 7.
        if (key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9)
            return ((int)key - (int)KeyCode.Alpha0).ToString(CultureInfo.InvariantCulture);
        if (key >= KeyCode.Keypad0 && key <= KeyCode.Keypad9)
            return "Num " + ((int)key - (int)KeyCode.Keypad0).ToString(CultureInfo.InvariantCulture);

        // Without a localization instance the game tags cannot be read, so the plain names are
        // used instead.
        if (GameNames.TryGetValue(key, out string tag) && Localization.instance != null)
        {
            string text = Localization.instance.Localize(tag);
            // A tag the game cannot resolve comes back starting with "[" or "$"; such a result is
            // passed over for the plain name.
            if (!string.IsNullOrEmpty(text) && text[0] != '[' && text[0] != '$')
                return text;
        }
        if (PlainNames.TryGetValue(key, out string plain))
            return plain;

        // Other mouse buttons are counted from one, as the names above are.
        string raw = key.ToString();
        // Only names that are "Mouse" and a number are counted up by one: "Mouse3" gives "Mouse
        // 4". "Mouse" alone, or a suffix that does not parse, keeps the enum name.
        if (raw.StartsWith("Mouse", StringComparison.Ordinal) && raw.Length > 5
            && int.TryParse(raw.Substring(5), out int button))
            return "Mouse " + (button + 1).ToString(CultureInfo.InvariantCulture);
        return raw;
    }

    /// <summary>
    /// A shortcut as "Modifier + Key", or "" when no key is set.
    /// </summary>
    internal static string Keys(KeyboardShortcut keys)
    {
        // With no main key the modifiers are ignored too, so a shortcut holding only modifiers
        // reads as unbound.
        if (keys.MainKey == KeyCode.None)
            return "";
        StringBuilder text = new StringBuilder();
        // Modifiers come first in their own order, each followed by " + ", e.g. "Left Shift + Left
        // Ctrl + G".
        foreach (KeyCode modifier in keys.Modifiers)
            text.Append(KeyName(modifier)).Append(" + ");
        text.Append(KeyName(keys.MainKey));
        return text.ToString();
    }

    /// <summary>"" when the entry is missing.</summary>
    internal static string Keys(ConfigEntry<KeyboardShortcut> entry) => entry != null ? Keys(entry.Value) : "";

    /// <summary>
    /// The game's own word for one of its inputs, so the line reads as the rest
    /// of the item does; the input's name when the game has none.
    /// </summary>
    internal static string Game(string button)
    {
        if (Localization.instance == null)
            return button;
        string word = Localization.instance.Localize("$KEY_" + button);
        // Besides bracketed results, a result starting with "MISSING" is treated as unresolved and
        // the raw input name is shown.
        return !string.IsNullOrEmpty(word) && !word.StartsWith("MISSING", StringComparison.Ordinal)
            && word[0] != '[' ? word : button;
    }

    /// <summary>
    /// The name of a power from its description: the first line up to the colon,
    /// without anything in brackets after it.
    /// </summary>
    internal static string Name(string line)
    {
        if (string.IsNullOrEmpty(line))
            return "";
        int place = line.IndexOf('\n');
        string head = place < 0 ? line : line.Substring(0, place);
        int colon = head.IndexOf(':');
        // A colon at index 0 or none at all yields "", which Add takes to mean no line.
        if (colon <= 0)
            return "";
        string name = head.Substring(0, colon).Trim();
        // Only a bracket preceded by a space is cut, and not at the start: "Gram (Sigurd's): ..."
        // gives "Gram".
        int ward = name.IndexOf(" (", StringComparison.Ordinal);
        return ward <= 0 ? name : name.Substring(0, ward).Trim();
    }

    /// <summary>
    /// The phrase for what the player does, on the inputs and the form key that
    /// are actually bound.
    /// </summary>
    internal static string How(string kind, Legend legend)
    {
        // Bar takes its phrase from the bar the weapon carries.
        if (kind == Bar)
            kind = FromBar(legend);
        // A bar with no way to release it ends up here and yields "", which Add skips.
        if (kind == null)
            return "";
        // The form key is read on every call, so a rebinding shows at the next hover; form kinds
        // show the unbound text when it is empty.
        string form = Keys(LegendForms.TurnKey);
        switch (kind)
        {
            case Secondary:
                return Loc.T("legend_use_secondary", Game("SecondaryAttack"));
            case SecondaryHold:
                return Loc.T("legend_use_secondary_hold", Game("SecondaryAttack"));
            case SecondaryAir:
                return Loc.T("legend_use_secondary_air", Game("SecondaryAttack"));
            case SecondaryFull:
                return Loc.T("legend_use_secondary_full", Game("SecondaryAttack"));
            case BlockAttack:
                return Loc.T("legend_use_block_attack", Game("Block"), Game("Attack"));
            case BlockFull:
                return Loc.T("legend_use_block_full", Game("Block"));
            case ParryFull:
                return Loc.T("legend_use_parry_full", Game("Block"));
            case Form:
                return form.Length == 0 ? Loc.T("legend_use_unbound") : Loc.T("legend_use_key", form);
            case FormHold:
                return form.Length == 0 ? Loc.T("legend_use_unbound") : Loc.T("legend_use_key_hold", form);
            case FormFull:
                return form.Length == 0 ? Loc.T("legend_use_unbound") : Loc.T("legend_use_key_full", form);
            case Draw:
                return Loc.T("legend_use_draw", Game("Attack"));
            case DrawFull:
                return Loc.T("legend_use_draw_full", Game("Attack"));
            case AttackHold:
                return Loc.T("legend_use_attack_hold", Game("Attack"));
            case CrouchAir:
                return Loc.T("legend_use_crouch_air", Game("Crouch"));
            case Crouch:
                return Loc.T("legend_use_crouch", Game("Crouch"));
            case SecondaryTap:
                return Loc.T("legend_use_secondary_tap", Game("SecondaryAttack"));
            case BlockSecondary:
                return Loc.T("legend_use_block_secondary", Game("Block"), Game("SecondaryAttack"));
            case BlockHoldFull:
                return Loc.T("legend_use_block_hold_full", Game("Block"));
            case CrouchAttack:
                return Loc.T("legend_use_crouch_attack", Game("Crouch"), Game("Attack"));
            case SprintAttack:
                return Loc.T("legend_use_sprint_attack", Game("Run"), Game("Attack"));
            case JumpThrow:
                return Loc.T("legend_use_jump_throw", Game("Jump"), Game("SecondaryAttack"));
            case CrouchForm:
                return form.Length == 0 ? Loc.T("legend_use_unbound") : Loc.T("legend_use_crouch_key", Game("Crouch"), form);
            case DrawHold:
                return Loc.T("legend_use_draw_hold", Game("Attack"));
            case AttackHoldFull:
                return Loc.T("legend_use_attack_hold_full", Game("Attack"));
        }
        // A kind with no case here, including Own, gives "" and therefore no line.
        return "";
    }

    /// <summary>
    /// The kind of input that releases the weapon's bar: from how the bar is
    /// released, or else from what the weapon carries. Null when there is none.
    /// </summary>
    private static string FromBar(Legend legend)
    {
        LegendBar bar = legend != null ? legend.Bar : null;
        if (bar == null)
            return null;
        // An explicit release rule takes precedence over what the weapon carries.
        switch (bar.Release)
        {
            case "hold_key":
                return FormFull;
            case "next_block":
                return BlockFull;
            case "hold_draw":
                return DrawFull;
        }
        // Without a release rule, form outranks throw, and throw outranks rain.
        if (legend.Form != null)
            return FormFull;
        if (legend.Throw != null)
            return SecondaryFull;
        return legend.Rain != null ? DrawFull : null;
    }

    /// <summary>Everything after the first line break: the line's own description.</summary>
    private static string Second(string line)
    {
        if (string.IsNullOrEmpty(line))
            return "";
        int place = line.IndexOf('\n');
        // A single-line text has no second part and gives "", which Add drops.
        return place < 0 ? "" : line.Substring(place + 1);
    }

    private static void OwnLines(List<string> lines, HashSet<string> named, ItemDrop.ItemData item, Legend legend, string key, object state, LegendPowerClass power)
    {
        string text = LegendNames.Relabel(legend, key, power.Describe(item, legend, state));
        switch (key)
        {
            // hold_key: held and spent on the form key.
            case "wild_hunt":
                // Wild hunt is spent on the form key only when its bar is released by holding that
                // key; otherwise it is read as a full attack hold.
                Add(lines, named, text, How(legend.Bar != null && legend.Bar.Release == "hold_key" ? FormFull : AttackHoldFull, legend));
                break;

            // The name is taken from the description's second line.
            case "tremor":
                // The power's own first line does not carry the name used here, so the second line
                // is passed to Add.
                Add(lines, named, Second(text), How(CrouchAir, legend));
                break;
            case "stone_skin":
                Add(lines, named, Second(text), How(Crouch, legend));
                break;

            case "ground_surge":
            case "wyrmfall":
                string key0 = Keys(LegendForms.TurnKey);
                // These two use their own "heart" template on the form key rather than a How kind.
                Add(lines, named, text, key0.Length == 0 ? Loc.T("legend_use_unbound") : Loc.T("legend_use_key_heart", key0));
                break;

            // Read from the binding rather than a constant.
            case "hugin_munin":
                Add(lines, named, text, Bound(OdinsAlfodr.RavensKey, "legend_use_key"));
                break;

            // Each named weapon has its own binding.
            case "name_in_lights":
                GungnirName name = state as GungnirName;
                // Without its state object there is no way to tell which binding applies, so no
                // line is added.
                if (name == null) break;
                BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> window =
                    name.Key == "tordafen" ? OdinsGungnirName.TordafenKey
                    : name.Key == "lanteno" ? OdinsGungnirName.LantenoKey
                    : OdinsGungnirName.NameKey;
                Add(lines, named, text, Bound(window, "legend_use_key_hold"));
                break;

            // Only the crown names its uses.
            case "admin_regalia":
                // The other regalia pieces add nothing; the crown writes its lines straight into
                // the shared list and name set.
                if (state is AdminRegaliaPiece piece && piece.Piece == "crown")
                    AdminRegalia.Uses(lines, named);
                break;
        }
    }

    /// <summary>The line for a binding the weapon asks the player to press, under the configured key.</summary>
    internal static string Bound(ConfigEntry<KeyboardShortcut> entry, string template)
    {
        string key = Keys(entry);
        return key.Length == 0 ? Loc.T("legend_use_unbound") : Loc.T(template, key);
    }

    /// <summary>
    /// Says what each legendary power lets the player do and on what input,
    /// one line per input. Built fresh on every tooltip rebuild.
    /// </summary>
    internal static string Block(ItemDrop.ItemData item, Legend legend)
    {
        if (item == null || item.m_shared == null || legend == null)
            return "";
        List<string> lines = new List<string>();
        HashSet<string> named = new HashSet<string>(StringComparer.Ordinal);
        try
        {
            // Library powers go in before the class powers and the shield, so with a duplicate
            // name the library's input is the one shown.
            Library(lines, named, legend);
            foreach (KeyValuePair<string, object> each in legend.Classes)
            {
                // Classes with no state, or with no entry in Actives, are passive and get no line.
                if (each.Value == null || !Actives.TryGetValue(each.Key, out string how))
                    continue;
                if (!LegendLibrary.Classes.TryGetValue(each.Key, out LegendPowerClass power))
                    continue;
                if (how == Own)
                    OwnLines(lines, named, item, legend, each.Key, each.Value, power);
                else
                    Add(lines, named, LegendNames.Relabel(legend, each.Key, power.Describe(item, legend, each.Value)), How(how, legend));
            }
            Shield(lines, named, item, legend);
        }
        catch (Exception ex)
        {
            // Any failure only logs; whatever lines were made before it still go through the merge
            // and print.
            Plugin.Detail("Supporter legendaries: the how to use lines could not be made: " + ex.Message);
        }
        // Merging happens after every source is added, so powers on one input are joined wherever
        // they came from.
        return string.Join("\n", Merged(lines).ToArray());
    }

    /// <summary>
    /// One line to an input even when several powers use it: their names are
    /// joined ("A, B and C: how") at the place of the first, and lines on
    /// different inputs still print apart.
    /// </summary>
    internal static List<string> Merged(List<string> lines)
    {
        List<string> names = new List<string>();
        Dictionary<string, List<string>> keys = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        List<string> flat = new List<string>();
        foreach (string line in lines)
        {
            int colon = line.IndexOf(": ", StringComparison.Ordinal);
            // A line with no ": ", or one that starts with it, is kept as is and never merged.
            if (colon <= 0)
            {
                flat.Add(line);
                continue;
            }
            // The "how" half (after the first ": ") is the merge key, so two powers on the same
            // input collapse; a name containing ": " would split early and key on the wrong text.
            string name = line.Substring(colon + 2);
            if (!keys.TryGetValue(name, out List<string> usages))
            {
                usages = new List<string>();
                keys[name] = usages;
                names.Add(name);
                // A null placeholder holds the place of the first line for this input; the loop
                // below fills it, so the merged line prints where the first of its powers did.
                flat.Add(null);
            }
            usages.Add(line.Substring(0, colon));
        }
        int place = 0;
        for (int i = 0; i < flat.Count; i++)
        {
            if (flat[i] != null)
                continue;
            // Placeholders were added in the same order as names, so the n-th null slot always
            // belongs to the n-th name.
            string name = names[place++];
            List<string> usages = keys[name];
            // The last name is kept apart so the template can join it with "and": ["A","B","C"]
            // gives "A, B" and "C", read as "A, B and C".
            string usage = usages[usages.Count - 1];
            if (usages.Count > 1)
                usage = Loc.T("legend_use_and", string.Join(", ", usages.GetRange(0, usages.Count - 1).ToArray()), usage);
            flat[i] = usage + ": " + name;
        }
        return flat;
    }

    /// <summary>
    /// The library's active powers, from what the legend itself carries.
    /// </summary>
    private static void Library(List<string> lines, HashSet<string> named, Legend legend)
    {
        if (legend.Form != null)
            Add(lines, named, LegendNames.Relabel(legend, "form_switch", Loc.T(LegendCharge.Key(legend, "_power_form", "legend_power_form"))), How(legend.Form.TapSecond ? FormHold : Form, legend));

        if (legend.Wave != null && legend.Wave.Made != null)
            Add(lines, named, LegendNames.Relabel(legend, "shockwave_secondary", Loc.T(LegendCharge.Key(legend, "_power_wave", "legend_power_wave"), 0, "", 0)),
                How(legend.Form != null ? Bar : Secondary, legend));
        ThrowRule rule = legend.Throw;
        if (rule != null && rule.Made != null)
        {
            Add(lines, named, LegendNames.Relabel(legend, "returning_throw", Loc.T(LegendCharge.Key(legend, "_power_throw", "legend_power_throw"), 0, 0, 0)), How(Secondary, legend));
            // The fan, the seeking and the channel each get a line of their own.
            if (rule.Fan > 1)
                Add(lines, named, Loc.T(LegendCharge.Key(legend, "_power_volley", "legend_power_volley"), 0), How(SecondaryFull, legend));
            if (rule.Seek > 0f)
                Add(lines, named, Loc.T(LegendCharge.Key(legend, "_power_seek", "legend_power_seek"), 0, 0), How(SecondaryFull, legend));
            BeamRule channel = legend.Channel;
            if (channel != null && channel.Made != null)
                Add(lines, named, LegendNames.Relabel(legend, "channel_beam", Loc.T(LegendCharge.Key(legend, "_power_beam", "legend_power_beam"), 0, 0, 0, 0)),
                    Loc.T("legend_use_attack_hold_catch", Game("Attack")));
        }
        // Casts triggered by the secondary attack or a full bar.
        foreach (LegendCast cast in legend.Casts)
        {
            if (string.IsNullOrEmpty(cast.TextKey))
                continue;
            // Only secondary and full-bar triggers have an input phrase; casts on any other
            // trigger are skipped.
            string trigger = cast.Trigger == Secondary ? Secondary : cast.Trigger == "full_bar" ? Bar : null;
            if (trigger != null)
                Add(lines, named, LegendNames.Relabel(cast, Loc.T(cast.TextKey, 0, 0, 0, 0)), How(trigger, legend));
        }
    }

    private static void Shield(List<string> lines, HashSet<string> named, ItemDrop.ItemData item, Legend legend)
    {
        LegendShield shield = legend.Shield;
        if (shield == null)
            return;
        if (shield.Beam != null && shield.Beam.Made != null)
            Add(lines, named, LegendNames.Relabel(legend, "eye_beam", shield.Beam.Describe(item, legend)), How(ParryFull, legend));
        if (shield.Clap != null && shield.Clap.Made != null)
            Add(lines, named, LegendNames.Relabel(legend, "thunderclap", shield.Clap.Describe(item, legend)), How(BlockFull, legend));
        if (shield.Wing != null)
            Add(lines, named, LegendNames.Relabel(legend, "wing_beat", shield.Wing.Describe(item, legend)), How(BlockAttack, legend));
    }

    internal static void Add(List<string> lines, HashSet<string> named, string line, string how)
    {
        string name = Name(line);
        // A line whose name cannot be read, or a power with no phrase for its input (an unknown
        // kind, or a bar with nothing to release it), adds nothing.
        if (name.Length == 0 || string.IsNullOrEmpty(how))
            return;
        // The first line with a name is the one kept.
        if (!named.Add(name))
            return;
        lines.Add(name + ": " + how);
    }
}
