/*
 * Builds the per-legend state for a group of legend powers and hands forging, describing and
 * forgetting on to that state. PackClass gives the shared readers: numbers are clamped into fixed
 * ranges, colours are read from RGB lists, and Shipped refuses vaulted legends while noting a
 * problem. FireLetters turns a name into a list of filled polygons on a five-by-nine stroke grid,
 * or sounds it out in runes first. BoneSeat and UlfhednarSeat place an attached object once
 * against the VisEquipment rig above it, and CrestTie removes one whose helmet or parent is gone.
 * UlfhednarWear holds an armour piece's settings and picks its resistance from how far the legend
 * has grown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    internal abstract class PackClass : LegendPowerClass
    {
        /// <summary>
        /// Returns true for any legend that is not vaulted. For a vaulted one it adds a problem
        /// naming the legend and the power and returns false, and the caller's Attach then returns
        /// null instead of a state.
        /// </summary>
        protected static bool Shipped(Legend legend, string name, List<string> problems)
        {
            if (!legend.Vaulted) return true;
            problems.Add("legend " + legend.Id + " " + name + " makes a new prefab of its own, so it works only on a shipped legendary, not in a slot");
            return false;
        }

        /// <summary>
        /// Passes now as the fallback to LegendDefinitions.Num, then clamps whatever comes back
        /// into [low, high], so the default is clamped too. For example, a "lasts" of 45 read by
        /// MarkedPreyClass, whose range is 0.5 to 30, ends up as 30.
        /// </summary>
        protected static float Num(Dictionary<string, object> p, string key, float now, float low, float high)
        {
            return Mathf.Clamp(LegendDefinitions.Num(p, key, now), low, high);
        }

        /// <summary>
        /// The integer form of Num, using Mathf's int clamp. A "most" of 0 for MarkedPrey becomes
        /// 1, and 40 becomes 32.
        /// </summary>
        protected static int Int(Dictionary<string, object> p, string key, int now, int low, int high)
        {
            return Mathf.Clamp(LegendDefinitions.Int(p, key, now), low, high);
        }

        /// <summary>
        /// Only a list of three or more entries counts. The first three become red, green and blue,
        /// each clamped to 0..1, and alpha is always 1, so [1.5, 0.2, -1, 0.4] gives (1, 0.2, 0,
        /// 1). A missing key, a shorter list or any other type returns now unchanged.
        /// </summary>
        protected static Color Tone(Dictionary<string, object> p, string key, Color now)
        {
            if (LegendDefinitions.Obj(p, key) is List<object> rgb && rgb.Count >= 3)
                return new Color(Mathf.Clamp01(LegendDefinitions.F(rgb[0])), Mathf.Clamp01(LegendDefinitions.F(rgb[1])), Mathf.Clamp01(LegendDefinitions.F(rgb[2])), 1f);
            return now;
        }
    }

    internal sealed class MarkedPreyClass : PackClass
    {
        internal const string Key = "marked_prey";
        internal override string Name => Key;

        /// <summary>
        /// Starts from a fresh MarkedPrey so that its own field values are the fallbacks passed to
        /// each reader. None of these options can refuse the power, so problems is never written
        /// here.
        /// </summary>
        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            var state = new MarkedPrey();
            state.Lasts = Num(p, "lasts", state.Lasts, 0.5f, 30f);
            state.Bonus = Num(p, "bonus", state.Bonus, 0f, 2f);
            state.Most = Int(p, "most", state.Most, 1, 32);
            state.Look = LegendDefinitions.Str(p, "look", state.Look);
            state.Sound = LegendDefinitions.Str(p, "sound", state.Sound);
            return state;
        }

        /// <summary>
        /// Ignores the legend and its state and always calls AllarixHrodvitnir.Forget.
        /// </summary>
        internal override void Forget(Legend legend, object state) => AllarixHrodvitnir.Forget();

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            // A state that is not a MarkedPrey, null included, gives an empty string rather than
            // an error.
            return !(state is MarkedPrey mark) ? "" : mark.Forge();
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            return !(state is MarkedPrey mark) ? "" : mark.Describe();
        }
    }

    internal sealed class BloodDrawClass : PackClass
    {
        internal const string Key = "blood_draw";
        internal override string Name => Key;

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            var state = new BloodDraw();
            // Cost may be zero, which is the bottom of its 0 to 50 range.
            state.Cost = Num(p, "cost", state.Cost, 0f, 50f);
            state.Ammo = LegendDefinitions.Str(p, "ammo", state.Ammo);
            return state;
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            return !(state is BloodDraw plain) ? "" : plain.Forge();
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            return !(state is BloodDraw plain) ? "" : plain.Describe();
        }
    }

    internal sealed class FenrirBreathClass : PackClass
    {
        internal const string Key = "fenrir_breath";
        internal override string Name => Key;

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            // This must run before any state is built, since a vaulted legend gets no state at
            // all.
            if (!Shipped(legend, Key, problems)) return null;
            var state = new FenrirBreath();
            state.Hold = Num(p, "hold", state.Hold, 0.2f, 4f);
            state.Lasts = Num(p, "lasts", state.Lasts, 0.5f, 10f);
            state.Range = Num(p, "range", state.Range, 2f, 30f);
            // The lower bound of each grown value is the already clamped base value, so a grown
            // value never falls below its base. With a range of 12 and a grown_range of 8,
            // GrownRange is 12. Range must therefore be read before GrownRange; the same holds for
            // Angle and GrownAngle, and for BlastRadius and GrownBlastRadius.
            state.GrownRange = Num(p, "grown_range", state.GrownRange, state.Range, 40f);
            state.Angle = Num(p, "angle", state.Angle, 5f, 150f);
            state.GrownAngle = Num(p, "grown_angle", state.GrownAngle, state.Angle, 170f);
            state.Every = Num(p, "every", state.Every, 0.1f, 2f);
            state.Share = Num(p, "share", state.Share, 0f, 3f);
            state.Push = Num(p, "push", state.Push, 0f, 300f);
            state.Size = Num(p, "size", state.Size, 0.5f, 5f);
            state.Health = Num(p, "health", state.Health, 50f, 50000f);
            state.Reach = Num(p, "reach", state.Reach, 1f, 8f);
            state.Seek = Num(p, "seek", state.Seek, 2f, 60f);
            state.Scale = Num(p, "look_scale", state.Scale, 0.05f, 3f);
            state.Wolf = LegendDefinitions.Str(p, "wolf", state.Wolf);
            state.Blast = LegendDefinitions.Str(p, "blast", state.Blast);
            state.Jet = LegendDefinitions.Str(p, "jet", state.Jet);
            state.BlastRadius = Num(p, "blast_radius", state.BlastRadius, 0.5f, 20f);
            state.GrownBlastRadius = Num(p, "grown_blast_radius", state.GrownBlastRadius, state.BlastRadius, 30f);
            state.BlastShare = Num(p, "blast_share", state.BlastShare, 0f, 5f);
            state.Rise = LegendDefinitions.Str(p, "rise", state.Rise);
            state.Vanish = LegendDefinitions.Str(p, "vanish", state.Vanish);
            state.Look = LegendDefinitions.Str(p, "look", state.Look);
            state.Howl = LegendDefinitions.Str(p, "howl", state.Howl);
            state.Start = LegendDefinitions.Str(p, "start", state.Start);
            state.End = LegendDefinitions.Str(p, "end", state.End);
            state.Burn = LegendDefinitions.Str(p, "burn", state.Burn);
            // Each colour keeps the FenrirBreath default unless the option is a list of at least
            // three numbers.
            state.Fur = Tone(p, "fur", state.Fur);
            state.Eyes = Tone(p, "eyes", state.Eyes);
            state.Flame = Tone(p, "flame", state.Flame);
            state.Glow = Num(p, "glow", state.Glow, 0f, 8f);
            state.Lamp = Num(p, "lamp", state.Lamp, 0f, 30f);
            // Read from the option "start_share" and clamped to 0.1..1, so it is never zero.
            state.Young = Num(p, "start_share", state.Young, 0.1f, 1f);
            return state;
        }

        /// <summary>
        /// Stops with a null and false argument, whatever state is passed.
        /// </summary>
        internal override void Forget(Legend legend, object state) => AllarixHrodvitnir.Stop(null, false);

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            return !(state is FenrirBreath breath) ? "" : breath.Forge(legend);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            // Unlike the other classes, this one also needs breath.Made to be set; until it is,
            // the description is empty.
            return state is FenrirBreath breath && breath.Made != null ? breath.Describe(item) : "";
        }
    }

    internal sealed class FireNameClass : PackClass
    {
        internal const string Key = "fire_name";
        internal override string Name => Key;

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            // Gear legends are refused here with a problem and no state; only vaulted legends are
            // refused in FenrirBreathClass.
            if (legend.Gear)
            {
                problems.Add("legend " + legend.Id + " fire_name writes the name of the legendary in your hand, so it is left off vault armour");
                return null;
            }
            var state = new FireName();
            state.Text = LegendDefinitions.Str(p, "text", state.Text);
            state.Scale = Num(p, "scale", state.Scale, 0.05f, 1f);
            state.Lasts = Num(p, "lasts", state.Lasts, 1f, 20f);
            state.Cooldown = Num(p, "cooldown", state.Cooldown, 1f, 600f);
            state.Hold = Num(p, "hold", state.Hold, 0.3f, 5f);
            state.Ahead = Num(p, "ahead", state.Ahead, 1f, 20f);
            state.Lift = Num(p, "lift", state.Lift, 0f, 10f);
            state.Look = LegendDefinitions.Str(p, "look", state.Look);
            state.Sound = LegendDefinitions.Str(p, "sound", state.Sound);
            state.Tint = Tone(p, "tint", state.Tint);
            state.Glow = Num(p, "glow", state.Glow, 0f, 8f);
            // Unlike the other options, this falls back to a literal false and not to the FireName
            // default.
            state.Runes = LegendDefinitions.Bool(p, "runes", false);
            // Only the first character the fire cannot write is reported, and then the loop stops.
            // The text itself is kept as written, because Letters and Runes drop such characters
            // when drawing. Spaces and the divider characters count as writable.
            foreach (char c in state.Text)
            {
                if (!FireLetters.Knows(c))
                {
                    problems.Add("legend " + legend.Id + " fire_name has a letter the fire cannot write (" + c + "), so it is left out of the name");
                    break;
                }
            }
            // Only when a "say" entry is present are its words added under the key
            // "legend_<id>_sign_loosed".
            if (LegendDefinitions.Words(p, "say", out LegendDefinitions.Said said))
                LegendDefinitions.Add("legend_" + legend.Id + "_sign_loosed", said);
            return state;
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            return !(state is FireName fire) ? "" : fire.Forge(legend);
        }

        internal override void Forget(Legend legend, object state)
        {
            // Only a FireName state is unsigned; any other state is ignored.
            if (state is FireName fire) AllarixHrodvitnir.Unsign(fire);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            return !(state is FireName name) ? "" : name.Describe();
        }
    }

    // What the fire may write: each letter is a set of stroke lines in a cell five wide and nine high, and a text
    // can also be sounded out in runes with a divider between words.
    internal static class FireLetters
    {
        /// <summary>
        /// Stroke points use columns 0 to 4 and rows 0 to 8. Wide and Tall count those cells, so
        /// the span from the first to the last point is Wide - 1 and Tall - 1.
        /// </summary>
        internal const int Wide = 5;
        internal const int Tall = 9;
        /// <summary>
        /// Stroke is the full width of a drawn line, Advance is the distance between one letter's
        /// origin and the next, and a free end's tip sticks out TipLength times half the stroke
        /// width.
        /// </summary>
        internal const float Stroke = 1.525f;
        internal const float Advance = 6.76f;
        internal const float TipLength = 1.25f;
        internal const char Divider = '᛫';

        /// <summary>
        /// Asks only about drawing. The Sounds table is not consulted, so a letter counts as known
        /// only if it or its base letter has strokes.
        /// </summary>
        internal static bool Knows(char c) { return char.IsWhiteSpace(c) || IsDivider(c) || Drawn(c) != '\0'; }

        // Each letter's strokes: each space-separated line is a run of points, every point two digits, column then row.
        private static readonly Dictionary<char, string> Strokes = new Dictionary<char, string>
        {
            // Latin
            { 'A', "0005284540 0542" },
            { 'B', "000836043200" },
            { 'C', "482806022040" },
            { 'D', "00082846422000" },
            { 'E', "473808003041 0336" },
            { 'F', "00083847 0336" },
            { 'G', "4828060220404424" },
            { 'H', "0008 4048 0543" },
            { 'I', "2028 1838 1030" },
            { 'J', "0848 38321002" },
            { 'K', "0008 0448 0440" },
            { 'L', "08003041" },
            { 'M', "0008264840" },
            { 'N', "0008 4048 0741" },
            { 'O', "28464220020628" },
            { 'P', "00084604" },
            { 'Q', "28464220020628 2240" },
            { 'R', "0008460440" },
            { 'S', "47381807054341301001" },
            { 'T', "2028 062846" },
            { 'U', "0802204248" },
            { 'V', "0804204448" },
            { 'W', "0800224048" },
            { 'X', "08064240 48460200" },
            { 'Y', "0806244648 2420" },
            { 'Z', "084846020040" },
            { 'Þ', "0008 0626442202" },
            { 'Ð', "00082846422000 0424" },
            { 'Æ', "00062848 282040 0444" },
            { 'Ø', "28464220020628 0048" },
            // Digits
            { '0', "28464220020628 1335" },
            { '1', "062820 0040" },
            { '2', "06284645010040" },
            { '3', "07183847453414 344341301001" },
            { '4', "303804 0442" },
            { '5', "4808043443413000" },
            { '6', "48280601103041433404" },
            { '7', "08484610" },
            { '8', "140507183847453414 1403011030414334" },
            { '9', "00204247381807051444" },
            // Runes
            { 'ᚠ', "0008 0628 0347" },
            { 'ᚢ', "0008284640" },
            { 'ᚦ', "0008 062402" },
            { 'ᚱ', "000828462404 2440" },
            { 'ᚴ', "0008 0448" },
            { 'ᚼ', "2028 0642 0246" },
            { 'ᚾ', "2028 0642" },
            { 'ᛁ', "2028" },
            { 'ᛅ', "2028 0246" },
            { 'ᛋ', "08024640" },
            { 'ᛏ', "2028 062846" },
            { 'ᛒ', "000826042200" },
            { 'ᛘ', "2028 0806244648" },
            { 'ᛚ', "000835" },
            { 'ᛦ', "2028 0002244240" },
            { '᛫', "2424" }
        };

        // The runes each Latin letter is sounded as.
        private static readonly Dictionary<char, string> Sounds = new Dictionary<char, string>
        {
            { 'a', "ᛅ" }, { 'á', "ᛅ" }, { 'à', "ᛅ" }, { 'â', "ᛅ" }, { 'ä', "ᛅ" }, { 'ã', "ᛅ" }, { 'å', "ᛅ" },
            { 'ą', "ᛅ" }, { 'æ', "ᛅ" },
            { 'b', "ᛒ" }, { 'p', "ᛒ" },
            { 'k', "ᚴ" }, { 'g', "ᚴ" }, { 'q', "ᚴ" }, { 'x', "ᚴᛋ" },
            { 'd', "ᛏ" }, { 't', "ᛏ" },
            { 'ð', "ᚦ" }, { 'þ', "ᚦ" },
            { 'e', "ᛁ" }, { 'é', "ᛁ" }, { 'è', "ᛁ" }, { 'ê', "ᛁ" }, { 'ë', "ᛁ" }, { 'i', "ᛁ" }, { 'í', "ᛁ" },
            { 'ì', "ᛁ" }, { 'î', "ᛁ" }, { 'ï', "ᛁ" }, { 'j', "ᛁ" },
            { 'f', "ᚠ" }, { 'v', "ᚠ" },
            { 'h', "ᚼ" },
            { 'l', "ᛚ" },
            { 'm', "ᛘ" },
            { 'n', "ᚾ" }, { 'ñ', "ᚾ" },
            { 'o', "ᚢ" }, { 'ó', "ᚢ" }, { 'ò', "ᚢ" }, { 'ô', "ᚢ" }, { 'ö', "ᚢ" }, { 'õ', "ᚢ" }, { 'ø', "ᚢ" },
            { 'ǫ', "ᚢ" }, { 'œ', "ᚢ" }, { 'u', "ᚢ" }, { 'ú', "ᚢ" }, { 'ù', "ᚢ" }, { 'û', "ᚢ" }, { 'ü', "ᚢ" },
            { 'y', "ᚢ" }, { 'ý', "ᚢ" }, { 'w', "ᚢ" },
            { 'r', "ᚱ" },
            { 's', "ᛋ" }, { 'ß', "ᛋ" }
        };

        /// <summary>
        /// The rune divider plus five ASCII and typographic marks all split words. Only the rune
        /// divider itself is drawn; Letters turns the others into spaces.
        /// </summary>
        private static bool IsDivider(char c)
        {
            return c == Divider || c == '-' || c == '_' || c == '.' || c == '•' || c == '·';
        }

        // The drawn letter for this one: its uppercase, or the base letter of an accented one, or '\0' where neither
        // has strokes.
        private static char Drawn(char c)
        {
            // Uppercasing first lets lowercase input use the capital strokes, and ToUpperInvariant
            // leaves runes and digits as they are. A character with no decomposition comes back as
            // itself, so the form[0] != c check sends it to '\0'. For example, 'é' becomes 'É',
            // which has no strokes, and its FormD form starts with 'E', which does.
            c = char.ToUpperInvariant(c);
            if (Strokes.ContainsKey(c)) return c;
            string form = c.ToString().Normalize(System.Text.NormalizationForm.FormD);
            return form.Length > 0 && form[0] != c && Strokes.ContainsKey(form[0]) ? form[0] : '\0';
        }

        // The letters that are actually drawn, in the order they are drawn in. Anything the fire does not write is
        // left out; spaces and dividers other than the rune divider become a single space.
        internal static string Letters(string text)
        {
            // Spaces are never added at the start and never twice in a row, and Trim removes a
            // trailing one; the rune divider is not whitespace, so it survives Trim. For example,
            // "a - b" gives "A B": the hyphen and the second space fall on a space already
            // written.
            if (string.IsNullOrEmpty(text)) return "";
            var made = new System.Text.StringBuilder(text.Length);
            foreach (char c in text)
            {
                if (c == Divider) { made.Append(c); continue; }
                if (char.IsWhiteSpace(c) || IsDivider(c)) { if (made.Length > 0 && made[made.Length - 1] != ' ') made.Append(' '); continue; }
                char drawn = Drawn(c);
                if (drawn != '\0') made.Append(drawn);
            }
            return made.ToString().Trim();
        }

        // The text sounded out in runes, word by word, with the divider between words.
        internal static string Runes(string text)
        {
            // Words run between whitespace or divider characters. The rune divider goes in before
            // every word but the first to give output, and a word that gives no runes leaves
            // nothing behind.
            if (string.IsNullOrEmpty(text)) return "";
            var made = new System.Text.StringBuilder(text.Length);
            int i = 0;
            while (i < text.Length)
            {
                if (char.IsWhiteSpace(text[i]) || IsDivider(text[i])) { i++; continue; }
                int j = i;
                while (j < text.Length && !char.IsWhiteSpace(text[j]) && !IsDivider(text[j])) j++;
                int mark = made.Length;
                if (mark > 0) made.Append(Divider);
                Word(text, i, j, made);
                // A word that gives no runes takes its divider back out.
                if (mark > 0 && made.Length == mark + 1) made.Length = mark;
                i = j;
            }
            return made.ToString();
        }

        private static void Word(string text, int start, int end, System.Text.StringBuilder made)
        {
            // The flag named shouting is true as soon as the word holds a single lowercase letter.
            // It is used only for the capital-R rule further down.
            bool shouting = false;
            for (int k = start; k < end; k++) if (char.IsLower(text[k])) { shouting = true; break; }
            // A rune is written once where the same rune comes twice in a row.
            char last = '\0';
            // Two-letter sounds ("th", "ch", "ph", "ck") step i past their second letter. The
            // de-doubling works on runes and not on letters, so "ei" or "dt" each give one rune. A
            // skipped character does not reset last, while a digit does.
            for (int i = start; i < end; i++)
            {
                char c = text[i];
                char l = char.ToLowerInvariant(c);
                char next = i + 1 < end ? char.ToLowerInvariant(text[i + 1]) : '\0';
                string sounded;
                // Runes from the Unicode runic block are kept only if they have strokes. Other
                // runic characters fall through to the later checks and, having no Sounds entry,
                // are skipped.
                if (c >= '\u16A0' && c <= '\u16F8' && Strokes.ContainsKey(c)) sounded = c.ToString();
                else if (char.IsDigit(c)) { sounded = Strokes.ContainsKey(c) ? c.ToString() : ""; made.Append(sounded); last = '\0'; continue; }
                else if (l == 't' && next == 'h') { sounded = "ᚦ"; i++; }
                else if ((l == 'c' || l == 'p') && next == 'h') { sounded = l == 'c' ? "ᚴ" : "ᚠ"; i++; }
                else if (l == 'c' && next == 'k') { sounded = "ᚴ"; i++; }
                // Soft c before e, i and y is s; all else stays hard.
                else if (l == 'c') { switch (next) { case 'e': case 'i': case 'y': sounded = "ᛋ"; break; default: sounded = "ᚴ"; break; } }
                // Final z is ᛦ; any other z is s.
                else if (l == 'z' && i == end - 1) sounded = "ᛦ";
                else if (l == 'z') sounded = "ᛋ";
                // A capital R past the start of a word that has lowercase letters in it is ᛦ.
                else if (c == 'R' && shouting && i > start) sounded = "ᛦ";
                else if (!Sounds.TryGetValue(l, out sounded)) continue;
                // The one multi-rune sound, x, can lose its first rune if the previous rune is the
                // same. For example, "kx" gives the k rune once, then the s rune.
                foreach (char rune in sounded)
                {
                    if (rune == last) continue;
                    made.Append(rune);
                    last = rune;
                }
            }
        }

        // The width of a name on its strokes, advances plus the last cell.
        internal static float Width(string text)
        {
            // Counts the cells Letters keeps, spaces included, so a space takes a full Advance. "A
            // B" has three cells: 2 × 6.76 + 5 − 1 + 1.525 = 19.045. That matches Shapes with no
            // extra width: the last letter starts at (n − 1) × Advance + Stroke/2, and its stroke
            // edge reaches 4 + Stroke/2 beyond that.
            int n = Letters(text).Length;
            return n > 0 ? (n - 1) * Advance + Wide - 1f + Stroke : 0f;
        }

        /// <summary>
        /// Eight grid units between the bottom and top rows, plus half a stroke on each side:
        /// 9.525.
        /// </summary>
        internal static float Height => Tall - 1f + Stroke;

        /// <summary>
        /// 22.5 degrees, half of an octagon's 45-degree step.
        /// </summary>
        private const float Diagonal = Mathf.PI / 8f;

        // The name as filled shapes: a quad for each stroke segment, a round end at each joint and a tip at each
        // free end.
        internal static List<Vector2[]> Shapes(string text, float extra, int most)
        {
            // The most limit is checked both here and inside Letter, so the list can stop partway
            // through a letter and never grows past most.
            var made = new List<Vector2[]>(160);
            string drawn = Letters(text);
            for (int i = 0; i < drawn.Length && made.Count < most; i++)
            {
                if (!Strokes.TryGetValue(drawn[i], out string lines)) continue;
                // Each letter is shifted by half a stroke so that its outer edge sits at zero.
                // extra widens the stroke by that amount on each side: h is (Stroke + 2·extra)/2,
                // or 0.7625 with no extra. Spaces have no strokes, so they add nothing but still
                // take their Advance.
                Letter(lines, i * Advance + Stroke * 0.5f, Stroke * 0.5f, (Stroke + extra * 2f) * 0.5f, made, most);
            }
            return made;
        }

        /// <summary>
        /// Each space-separated part becomes one run of points. Its characters are read in pairs as
        /// digit column then digit row, offset by ox and oy; a lone trailing character is dropped
        /// by the halving.
        /// </summary>
        private static List<Vector2[]> Lines(string drawn, float ox, float oy)
        {
            var made = new List<Vector2[]>(4);
            foreach (string part in drawn.Split(' '))
            {
                var line = new Vector2[part.Length / 2];
                for (int j = 0; j < line.Length; j++)
                    line[j] = new Vector2(ox + (part[j * 2] - '0'), oy + (part[j * 2 + 1] - '0'));
                made.Add(line);
            }
            return made;
        }

        private static void Letter(string drawn, float ox, float oy, float h, List<Vector2[]> made, int most)
        {
            var lines = Lines(drawn, ox, oy);
            // The segments, and how many strokes end at each point. Points where two or more strokes meet are
            // corners and get a round end so the stroke turns rather than kinks; a free end gets a tip pulled out
            // along its direction.
            var starts = new List<Vector2>(16);
            var ends = new List<Vector2>(16);
            var strokes = new Dictionary<Vector2, int>();
            foreach (var line in lines)
            {
                for (int i = 0; i < line.Length; i++)
                {
                    // Where a line's two ends meet, or where runs share a point, the point
                    // collects counts from each. A line's two ends add 1 each, while an inner
                    // point or a single-point line adds 2, so a count of 2 or more marks a joint
                    // or a dot. Segments of zero length are left out of starts and ends.
                    bool alone = (i == 0 || i == line.Length - 1) && line.Length > 1;
                    strokes.TryGetValue(line[i], out int seen);
                    strokes[line[i]] = seen + (alone ? 1 : 2);
                    if (i > 0 && line[i - 1] != line[i]) { starts.Add(line[i - 1]); ends.Add(line[i]); }
                }
            }
            // All segment quads come before any joints or tips, so when most cuts the list short,
            // the strokes are kept and the end caps go first.
            for (int s = 0; s < starts.Count && made.Count < most; s++)
                made.Add(Quad(starts[s], ends[s], h));
            foreach (var line in lines)
                for (int i = 0; i < line.Length && made.Count < most; i++)
                {
                    Vector2 p = line[i];
                    // A point with a count of 1 is still treated as a joint when it lies inside
                    // another segment, as where one stroke meets the middle of another.
                    bool end = strokes[p] >= 2 || line.Length == 1 || OnAny(p, starts, ends);
                    // The direction at a free end is taken from its neighbour; a zero-length one gets a round end.
                    Vector2 other = i == 0 ? line[Mathf.Min(1, line.Length - 1)] : line[i - 1];
                    made.Add(end || other == p ? Octagon(p, h) : Tip(p, other, h));
                }
        }

        /// <summary>
        /// Projects p onto each segment as a fraction along it, from 0 to 1. Points within 1e-4 of
        /// either end are skipped, since ends are already counted in strokes. Otherwise p counts as
        /// on the segment if its squared distance from the line is under 1e-6.
        /// </summary>
        private static bool OnAny(Vector2 p, List<Vector2> starts, List<Vector2> ends)
        {
            for (int i = 0; i < starts.Count; i++)
            {
                var edge = ends[i] - starts[i];
                float len = edge.sqrMagnitude;
                if (len < 1e-8f) continue;
                float along = Vector2.Dot(p - starts[i], edge) / len;
                if (along <= 1e-4f || along >= 1 - 1e-4f) continue;
                if ((starts[i] + edge * along - p).sqrMagnitude < 1e-6f) return true;
            }
            return false;
        }

        // A segment as a quad of the stroke's width.
        private static Vector2[] Quad(Vector2 a, Vector2 b, float h)
        {
            // side is the unit normal scaled by h, so the quad is 2h wide. Its four corners are
            // listed in order around the rectangle, which lets them be filled as a single polygon.
            var dir = (b - a).normalized;
            var side = new Vector2(-dir.y, dir.x) * h;
            return new[] { a + side, a - side, b - side, b + side };
        }

        // A round end: an octagon around the point.
        private static Vector2[] Octagon(Vector2 p, float h)
        {
            // Dividing by cos(22.5°) puts the octagon's flat sides at distance h from p, the same
            // as the quad's long edges. Starting at 22.5° and stepping 45° lines those flats up
            // with the axes.
            float r = h / Mathf.Cos(Diagonal);
            var made = new Vector2[8];
            for (int i = 0; i < 8; i++)
            {
                float a = Diagonal + i * Mathf.PI / 4f;
                made[i] = p + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r;
            }
            return made;
        }

        private static Vector2[] Tip(Vector2 p, Vector2 inner, float h)
        {
            // A triangle whose base is 2h wide across p and whose apex lies h × TipLength beyond
            // p, away from inner. With no extra width that is about 0.95 units.
            var dir = (p - inner).normalized;
            var side = new Vector2(-dir.y, dir.x) * h;
            return new[] { p + side, p - side, p + dir * (h * TipLength) };
        }
    }

    // Sets itself once on its slot, at the rig's scale, then turns off.
    public sealed class BoneSeat : MonoBehaviour
    {
        /// <summary>
        /// Retries on every LateUpdate until a VisEquipment is found on the parent or above it.
        /// Then it resets its local position and rotation onto the slot. Per axis, it sets the
        /// local scale so that the slot's scale times the local scale equals the rig's: a rig at 1
        /// over a slot at 0.01 gives 100. A slot axis at or below 1e-4 leaves the scale as it was.
        /// Disabling itself at the end means this runs only once.
        /// </summary>
        private void LateUpdate()
        {
            var slot = transform.parent;
            var rig = slot != null ? slot.GetComponentInParent<VisEquipment>() : null;
            if (rig == null) return;
            transform.localPosition = Vector3.zero;
            transform.localRotation = Quaternion.identity;
            var lossy = rig.transform.lossyScale;
            var ours = slot.lossyScale;
            if (ours.x > 1e-4f && ours.y > 1e-4f && ours.z > 1e-4f)
                transform.localScale = new Vector3(lossy.x / ours.x, lossy.y / ours.y, lossy.z / ours.z);
            enabled = false;
        }
    }

    // Goes away once its helmet or its parent is gone.
    public sealed class CrestTie : MonoBehaviour
    {
        public GameObject Helm;

        private void LateUpdate()
        {
            // A destroyed helmet compares equal to null in Unity, so this also catches a helmet
            // that has been removed. The object is deactivated first so it disappears this frame,
            // because Destroy takes effect only at the end of the frame.
            if (Helm != null && transform.parent != null) return;
            gameObject.SetActive(false);
            Destroy(gameObject);
        }
    }

    // Places itself once by its slot, at the rig's scale, then turns off.
    public sealed class UlfhednarSeat : MonoBehaviour
    {
        public float Lift;
        public float Out;
        public float Ahead;
        public float Side;
        // Mirrored on each side.
        public Vector3 Turn;
        public bool Head;

        /// <summary>
        /// Works in world space, unlike BoneSeat. The rig supplies the up, right and forward axes,
        /// so the offsets follow the body and not the slot's own rotation. It waits in the same way
        /// until a VisEquipment is found above it.
        /// </summary>
        private void LateUpdate()
        {
            var slot = transform.parent;
            var rig = slot != null ? slot.GetComponentInParent<VisEquipment>() : null;
            if (rig == null) return;
            var frame = rig.transform;
            var center = slot.position;
            if (!Head)
            {
                // For anything but a head piece, the slot's direct child named after it with
                // "Shoulder" swapped for "Arm" is used as the centre if present; otherwise the
                // slot stays the centre.
                var arm = slot.Find(slot.name.Replace("Shoulder", "Arm"));
                if (arm != null) center = arm.position;
            }
            // Only Side's sign is used for mirroring, but its full value scales Out, so a Side of
            // −1 with an Out of 0.03 places the piece 0.03 toward the rig's left.
            float side = Side < 0f ? -1f : 1f;
            var place = center + frame.up * Lift + frame.right * (Side * Out) + frame.forward * Ahead;
            // Starts from the rig's facing, then applies Turn with its y and z angles negated on
            // the negative side, so a left and a right piece mirror each other.
            var turn = Quaternion.LookRotation(frame.forward, frame.up) * Quaternion.Euler(Turn.x, Turn.y * side, Turn.z * side);
            transform.SetPositionAndRotation(place, turn);
            var lossy = frame.lossyScale;
            var ours = slot.lossyScale;
            if (ours.x > 1e-4f && ours.y > 1e-4f && ours.z > 1e-4f)
                transform.localScale = new Vector3(lossy.x / ours.x, lossy.y / ours.y, lossy.z / ours.z);
            enabled = false;
        }
    }

    /// <summary>
    /// Holds one armour piece's settings, with defaults already in place. Of these, only Piece,
    /// Resists, Resist, Modifier, Young and FullAt are read here.
    /// </summary>
    internal sealed class UlfhednarWear
    {
        internal string Piece = "chest";
        internal bool Resists;
        internal bool Pauldrons;
        internal bool Crest;
        internal Color Dark = new Color(0.06f, 0.05f, 0.06f, 1f);
        internal Color Accent = new Color(0.85f, 0.05f, 0.06f, 1f);
        internal Color Cloth = new Color(0.92f, 0.05f, 0.05f, 1f);
        internal List<string> ClothMaterials = new List<string>();
        internal float Glow = 1.6f;
        internal HitData.DamageType Resist = HitData.DamageType.Frost;
        internal HitData.DamageModifier Modifier = HitData.DamageModifier.Resistant;
        internal HitData.DamageModifier Young = HitData.DamageModifier.SlightlyResistant;
        /// <summary>
        /// Compared with the value from AllarixUlfhednar.Shown; reaching it exactly already counts
        /// as grown.
        /// </summary>
        internal float FullAt = 0.5f;
        internal float Size = 0.22f;
        internal float Lift = 0.06f;
        internal float Out = 0.03f;
        internal Vector3 Turn = Vector3.zero;
        internal float Ahead;
        internal bool Back;
        internal float BackLift;
        internal bool CrestOnBone;
        internal bool SkinParts;
        internal bool NoBaseGlow;
        internal string StandIn = "TrophyWolf";
        internal string Art = "MP_AllarixUlfhednar_";
        internal string Models = "MP_LegendModel_AllarixUlfhednar_";
        internal List<string> PaintedFrom = new List<string>();
        internal string CrestPart = "HelmWolf";
        internal string BackPart = "Back";
        internal float BackAhead = -0.2f;
        internal string Bundle = "";
        internal List<KeyValuePair<string, string>> Parts = new List<KeyValuePair<string, string>>();
        internal float Gloss = -1f;
        internal float Shade = 1f;
        internal float ShadeTop = 0.9f;
        internal bool HideBase;
        internal float HurtGlow;
        internal float HurtLasts = 1.5f;
        internal float HurtRest;
        internal float NightRest;
        internal bool GameShader;
        internal bool TwoSided;
        internal string HoodPart = "";

        /// <summary>
        /// Capitalises the first letter and lowercases the rest, so "CHEST" or "chest" both give
        /// "Chest". An empty Piece also gives "Chest".
        /// </summary>
        internal string Part =>
            Piece.Length > 0
                ? char.ToUpperInvariant(Piece[0]) + Piece.Substring(1).ToLowerInvariant()
                : "Chest";

        // The full resistance once the legend has grown to FullAt, the young one before.
        internal HitData.DamageModifier ModifierOf(ItemDrop.ItemData item, Legend legend)
        {
            // With the defaults, a Shown value of 0.5 or more gives Resistant, and anything lower
            // gives SlightlyResistant.
            return AllarixUlfhednar.Shown(item, legend) >= FullAt ? Modifier : Young;
        }

        // Empty where the piece gives no resistance.
        internal string Describe(ItemDrop.ItemData item, Legend legend)
        {
            if (!Resists) return "";
            string element = AllarixUlfhednar.Element(Resist);
            // The choice is made by comparing with Modifier. If Young equals Modifier, the grown
            // text is shown even before FullAt is reached.
            if (ModifierOf(item, legend) == Modifier)
                return Loc.T(LegendCharge.Key(legend, "_power_hide_grown", "legend_power_allarix_ulfhednar_wolfhide_grown"), element);
            // The young text also gets FullAt as a whole percent, written with invariant digits:
            // the default of 0.5 gives "50".
            return Loc.T(LegendCharge.Key(legend, "_power_hide_young", "legend_power_allarix_ulfhednar_wolfhide_young"), element, Mathf.RoundToInt(FullAt * 100f).ToString(CultureInfo.InvariantCulture));
        }
    }
}
