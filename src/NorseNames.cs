/*
 * Adds the meaning of the mod's Norse names, in brackets, to localized strings and map pin labels
 * while a synced setting is on, and builds manual pages that list those meanings. At type load the
 * Words table is indexed into two key maps: keys whose whole text is a name, and keys whose longer
 * text contains one. Gloss and its helper Always decide, key by key, where the meaning goes.
 * Harmony postfixes on language setup, the main menu, the local player's spawn and pin label
 * setting make the strings be reread or the pins rewritten, so the change reaches the screen. Pins
 * are matched by their text against per-language tables that hold each plain text and its glossed
 * form, so a toggle can rewrite them either way. Init must run once to subscribe to changes; after
 * that, Refresh acts only when the setting's value differs from the last one applied.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>Norse names with meaning.
    /// 
    /// The mod's Norse names stay in the game's own strings, and the meaning is
    /// written beside them in brackets, in the current language's wording. The
    /// host's setting turns it on or off; map pins that carry such a name are
    /// rewritten to match.</summary>
    [HarmonyPatch]
    internal static class NorseNames
    {
        /// <summary>
        /// One Norse name. Id is combined with the prefixes norse_g_, norse_m_ and norse_s_ to look
        /// up its gloss, plain meaning and sign. Norse is the spelling shown in the manual. A word
        /// appears in the manual only if its Group is one of Groups. Lodge words are hidden from
        /// the manual when the lodge strings are absent.
        /// </summary>
        internal sealed class Word
        {
            internal readonly string Id;
            internal readonly string Norse;
            internal readonly string Group;
            internal readonly bool Lodge;
            /// <summary>
            /// Keys[0] also supplies the on-screen text shown in the word's manual row. An empty
            /// array leaves the word out of Whole, so it is only listed in the manual.
            /// </summary>
            internal readonly string[] Keys;
            /// <summary>
            /// Each key here maps to this word in Within. The name is found inside that key's text
            /// by searching for the current text of Keys[0]. A word with Inside entries therefore
            /// needs at least one entry in Keys.
            /// </summary>
            internal readonly string[] Inside;

            internal Word(string id, string norse, string group, bool lodge,
                          string[] keys, string[] inside)
            {
                Id = id;
                Norse = norse;
                Group = group;
                Lodge = lodge;
                Keys = keys;
                Inside = inside;
            }
        }

        /// <summary>
        /// Sets the order of the manual's group pages in GuideCards.
        /// </summary>
        internal static readonly string[] Groups = { "bosses", "places", "things", "megin" };

        /// <summary>Every Norse word the mod explains, its group, whether it belongs
        /// to the lodge, the keys whose whole text is the name, and the keys that
        /// carry the name inside a longer text.</summary>
        internal static readonly Word[] Words =
        {
            // The bosses.
            new Word("vordr", "Vörðr", "bosses", false,
                new[] { "vordr_name", "vordr_hugin_label" },
                new[] { "vordr_altar_hover" }),
            new Word("gravejarl", "Gravejarl", "bosses", false,
                new[] { "gravejarl_name", "gravejarl_hugin_label" },
                new[] { "gravejarl_altar_hover" }),
            new Word("ulfarr", "Úlfarr", "bosses", false,
                new[] { "ulfarr_name", "ulfarr_hugin_label" },
                new[] { "ulfarr_altar_hover" }),
            new Word("bokr", "Bókr", "bosses", false,
                new[] { "bokr_name", "bokr_hugin_label" },
                new[] { "bokr_altar_hover" }),
            new Word("thogn", "Þögn", "bosses", false,
                new[] { "thogn_name", "thogn_hugin_label" },
                new[] { "thogn_altar_hover" }),
            new Word("hraevengr", "Hrævængr", "bosses", false,
                new[] { "hraevengr_name", "hraevengr_hugin_label" },
                new[] { "hraevengr_altar_hover" }),

            new Word("ydalir", "Ýdalir", "places", true, new[] { "lodgew_hall_name" }, new string[0]),
            new Word("himinbjorg", "Himinbjörg", "places", true, new[] { "lodgea_hall_name" }, new string[0]),
            new Word("hringvordr", "Hringvörðr", "places", true,
                new[] { "lodgew_master_name", "lodgeq_elder_hringvordr" }, new string[0]),
            new Word("vardrun", "Varðrún", "places", true, new[] { "lodgea_keeper_name" }, new string[0]),

            new Word("saltvik", "Saltvik", "places", false, new string[0], new string[0]),
            new Word("arinheim", "Arinheim", "places", false, new string[0], new string[0]),
            new Word("nastrond", "Nastrond", "places", false, new string[0], new string[0]),

            new Word("ulfheim", "Ulfheim", "places", false, new string[0], new string[0]),
            new Word("brimvik", "Brimvik", "places", false, new string[0], new string[0]),
            new Word("utgard", "Utgard", "places", false, new string[0], new string[0]),

            // The offices, and the things named for them.
            new Word("jarl", "Jarl", "things", false, new[] { "jarlsbench" }, new string[0]),
            new Word("hirdstjori", "Hirðstjóri", "things", false,
                new[] { "stew_name", "stew_title" }, new string[0]),
            new Word("vetrnaetr", "Vetrnætr", "things", false,
                new[] { "vetr_guide_title", "vetr_mask_name", "vetr_trophy_name" }, new string[0]),
            new Word("disir", "Dísir", "things", false,
                new[] { "vetr_disirshrine_name", "vetr_disirshrine_kit" }, new string[0]),

            // The lodge's things.
            new Word("eidbaugr", "Eiðbaugr", "things", true, new[] { "lodgew_item_ring" }, new string[0]),
            new Word("hlautteinn", "Hlautteinn", "things", true, new[] { "lodgew_item_twig" }, new string[0]),
            new Word("maldagi", "Máldagi", "things", true, new string[0], new string[0]),
            new Word("virding", "Virðing", "things", true, new string[0], new string[0]),
            new Word("drott", "Drótt", "things", true, new string[0], new string[0]),
            new Word("heit", "Heit", "things", true, new string[0], new string[0]),

            // The lodge's own names — tiers, ranks, affinities, stances, mastery
            // ranks and paths.
            new Word("megin", "Megin", "megin", true, new[] { "lodgew_megin", "lodgew_megin_skill" }, new string[0]),
            new Word("neisti", "Neisti", "megin", true, new[] { "lodge_tier_1" }, new string[0]),
            new Word("glod", "Glóð", "megin", true, new[] { "lodge_tier_2" }, new string[0]),
            new Word("logi", "Logi", "megin", true, new[] { "lodge_tier_3" }, new string[0]),
            new Word("bal", "Bál", "megin", true, new[] { "lodge_tier_4" }, new string[0]),
            new Word("asmegin", "Ásmegin", "megin", true, new[] { "lodge_tier_5" }, new string[0]),
            new Word("gestr", "Gestr", "megin", true, new[] { "lodgew_rank_0" }, new string[0]),
            new Word("sveinn", "Sveinn", "megin", true, new[] { "lodgew_rank_1" }, new string[0]),
            new Word("veidimadr", "Veiðimaðr", "megin", true, new[] { "lodgew_rank_2" }, new string[0]),
            new Word("drengr", "Drengr", "megin", true, new[] { "lodgew_rank_3" }, new string[0]),
            new Word("meistari", "Meistari", "megin", true, new[] { "lodgew_rank_4", "lodge_build_family_all" }, new string[0]),
            new Word("styrkr", "Styrkr", "megin", true, new[] { "lodgew_aff_styrkr" }, new string[0]),
            new Word("hamr", "Hamr", "megin", true, new[] { "lodgew_aff_hamr" }, new string[0]),
            new Word("skot", "Skot", "megin", true, new[] { "lodgew_aff_skot" }, new string[0]),
            new Word("smid", "Smíð", "megin", true, new[] { "lodgew_aff_smid" }, new string[0]),
            new Word("stjorn", "Stjórn", "megin", true, new[] { "lodgew_aff_stjorn" }, new string[0]),
            new Word("odr", "Óðr", "megin", true, new[] { "lodgew_aff_odr" }, new string[0]),
            new Word("hlif", "Hlíf", "megin", true, new[] { "lodge_stance_hlif_name" }, new string[0]),
            new Word("modr", "Móðr", "megin", true, new[] { "lodge_stance_modr_name" }, new string[0]),
            new Word("hljod", "Hljóð", "megin", true, new[] { "lodge_stance_hljod_name" }, new string[0]),
            new Word("sjon", "Sjón", "megin", true, new[] { "lodge_stance_sjon_name" }, new string[0]),
            new Word("skjaldborg", "Skjaldborg", "megin", true, new[] { "lodge_stance_skjaldborg_name" }, new string[0]),
            new Word("ofrefli", "Ofrefli", "megin", true, new[] { "lodge_stance_ofrefli_name" }, new string[0]),
            new Word("numinn", "Numinn", "megin", true, new[] { "lodge_mastery_rank_1" }, new string[0]),
            new Word("tamr", "Tamr", "megin", true, new[] { "lodge_mastery_rank_2" }, new string[0]),
            new Word("hagr", "Hagr", "megin", true, new[] { "lodge_mastery_rank_3" }, new string[0]),
            new Word("snjallr", "Snjallr", "megin", true, new[] { "lodge_mastery_rank_4" }, new string[0]),
            new Word("fullnumi", "Fullnumi", "megin", true, new[] { "lodge_mastery_rank_5" }, new string[0]),
            new Word("berserkr", "Berserkr", "megin", true, new[] { "lodge_path_berserkr_name" }, new string[0]),
            new Word("bogsveigir", "Bogsveigir", "megin", true, new[] { "lodge_path_bogsveigir_name" }, new string[0]),
            new Word("ulfhedinn", "Úlfheðinn", "megin", true, new[] { "lodge_path_ulfhedinn_name" }, new string[0]),
            new Word("hagsmidr", "Hagsmiðr", "megin", true, new[] { "lodge_path_hagsmidr_name" }, new string[0]),
            new Word("valdr", "Valdr", "megin", true, new[] { "lodge_path_valdr_name" }, new string[0]),

            // The lodge's perks.
            new Word("hnefi", "Hnefi", "megin", true, new[] { "lodge_perk_hnefi_name" }, new string[0]),
            new Word("bragd", "Bragð", "megin", true, new[] { "lodge_perk_bragd_name" }, new string[0]),
            new Word("afl", "Afl", "megin", true, new[] { "lodge_perk_afl_name" }, new string[0]),
            new Word("grimmd", "Grimmd", "megin", true, new[] { "lodge_perk_grimmd_name" }, new string[0]),
            new Word("berserksgangr", "Berserksgangr", "megin", true, new[] { "lodge_perk_berserksgangr_name" }, new string[0]),
            new Word("fjadrir", "Fjaðrir", "megin", true, new[] { "lodge_perk_fjadrir_name" }, new string[0]),
            new Word("strengr", "Strengr", "megin", true, new[] { "lodge_perk_strengr_name" }, new string[0]),
            new Word("oddr", "Oddr", "megin", true, new[] { "lodge_perk_oddr_name" }, new string[0]),
            new Word("mid", "Mið", "megin", true, new[] { "lodge_perk_mid_name" }, new string[0]),
            new Word("ybogi", "Ýbogi", "megin", true, new[] { "lodge_perk_ybogi_name" }, new string[0]),
            new Word("spor", "Spor", "megin", true, new[] { "lodge_perk_spor_name" }, new string[0]),
            new Word("tonn", "Tönn", "megin", true, new[] { "lodge_perk_tonn_name" }, new string[0]),
            new Word("thefr", "Þefr", "megin", true, new[] { "lodge_perk_thefr_name" }, new string[0]),
            new Word("myrkr", "Myrkr", "megin", true, new[] { "lodge_perk_myrkr_name" }, new string[0]),
            new Word("hamrammr", "Hamrammr", "megin", true, new[] { "lodge_perk_hamrammr_name" }, new string[0]),
            new Word("hamarr", "Hamarr", "megin", true, new[] { "lodge_perk_hamarr_name" }, new string[0]),
            new Word("stedji", "Steðji", "megin", true, new[] { "lodge_perk_stedji_name" }, new string[0]),
            new Word("smidja", "Smiðja", "megin", true, new[] { "lodge_perk_smidja_name" }, new string[0]),
            new Word("rond", "Rönd", "megin", true, new[] { "lodge_perk_rond_name" }, new string[0]),
            new Word("listasmid", "Listasmíð", "megin", true, new[] { "lodge_perk_listasmid_name" }, new string[0]),

            // Further perks, the combos and a shape.
            new Word("taumr", "Taumr", "megin", true, new[] { "lodge_perk_taumr_name" }, new string[0]),
            new Word("hlekkr", "Hlekkr", "megin", true, new[] { "lodge_perk_hlekkr_name" }, new string[0]),
            new Word("hald", "Hald", "megin", true, new[] { "lodge_perk_hald_name" }, new string[0]),
            new Word("aegishjalmr", "Ægishjálmr", "megin", true, new[] { "lodge_perk_aegishjalmr_name" }, new string[0]),
            new Word("vald", "Vald", "megin", true, new[] { "lodge_perk_vald_name" }, new string[0]),
            new Word("gufa", "Gufa", "megin", true, new[] { "lodge_combo_gufa_name" }, new string[0]),
            new Word("eimr", "Eimr", "megin", true, new[] { "lodge_combo_eimr_name" }, new string[0]),
            new Word("hagl", "Hagl", "megin", true, new[] { "lodge_combo_hagl_name" }, new string[0]),
            new Word("atganga", "Atganga", "megin", true, new[] { "lodge_combo_atganga_name" }, new string[0]),
            new Word("herda", "Herða", "megin", true, new[] { "lodge_combo_herda_name" }, new string[0]),
            new Word("tak", "Tak", "megin", true, new[] { "lodge_combo_tak_name" }, new string[0]),
            new Word("andi", "Andi", "megin", true, new[] { "lodge_combo_andi_name" }, new string[0]),
            new Word("hendr", "Hendr Starkaðar", "megin", true, new[] { "lodge_shape_hendr_name" }, new string[0]),

            // The lodge's own examination — its title, its trials, and the
            // titles earned along the way.
            new Word("raunir", "Raunir", "megin", true, new[] { "lodgeq_exam_title" }, new string[0]),
            new Word("tholraun", "Þolraun", "megin", true, new[] { "lodgeq_raun_thol" }, new string[0]),
            new Word("veidiraun", "Veiðiraun", "megin", true, new[] { "lodgeq_raun_veidi" }, new string[0]),
            new Word("vitraun", "Vitraun", "megin", true, new[] { "lodgeq_raun_vit" }, new string[0]),
            new Word("merkjaraun", "Merkjaraun", "megin", true, new[] { "lodgeq_raun_merki" }, new string[0]),
            new Word("domraun", "Dómraun", "megin", true, new[] { "lodgeq_raun_dom" }, new string[0]),
            new Word("hugraun", "Hugraun", "megin", true, new[] { "lodgeq_raun_hug" }, new string[0]),
            new Word("holmganga", "Hólmganga", "megin", true, new[] { "lodgeq_raun_holm" }, new string[0]),
            new Word("dyrbani", "Dýrbani", "megin", true, new[] { "lodgeq_idn_dyrbani" }, new string[0]),
            new Word("haugbrjotr", "Haugbrjótr", "megin", true, new[] { "lodgeq_idn_haugbrjotr" }, new string[0]),
            new Word("vargbani", "Vargbani", "megin", true, new[] { "lodgeq_idn_vargbani" }, new string[0]),
            new Word("vegvisir", "Vegvísir", "megin", true, new[] { "lodgeq_idn_vegvisir" }, new string[0]),

            new Word("thulr", "Þulr", "megin", true, new[] { "lodgeq_idn_thulr" }, new string[0]),
            new Word("jarnvidr", "Járnviðr", "megin", true, new[] { "lodgeq_tab_ordeal" }, new string[0]),
            new Word("jarnvidja", "Járnviðja", "megin", true, new[] { "lodgeq_name_mother" }, new string[0]),
            new Word("hringbrjotr", "Hringbrjótr", "megin", true, new[] { "lodgeq_name_ring" }, new string[0]),
            new Word("sonargoltr", "Sónargöltr", "megin", true, new[] { "lodgeq_name_sonargoltr" }, new string[0]),

            // Names that appear both on their own and in a job's text.
            new Word("beinvordr", "Beinvörðr", "megin", true,
                new[] { "lodgeq_name_beinvordr", "lodgeq_job_k_bone_5" }, new string[0]),
            new Word("snaevargr", "Snævargr", "megin", true,
                new[] { "lodgeq_name_snaevargr", "lodgeq_job_k_skadi_4" }, new string[0]),
            new Word("myrkvaldr", "Myrkvaldr", "megin", true,
                new[] { "lodgeq_name_myrkvaldr", "lodgeq_job_k_winters_2" }, new string[0]),
            new Word("svanfjodr", "Svanfjöðr", "megin", true,
                new[] { "lodgeq_name_svanfjodr", "lodgeq_job_k_winters_5" }, new string[0]),
        };

        // Keys whose whole text is the name, and keys that carry the name inside
        // a longer text.
        private static readonly Dictionary<string, Word> Whole =
            new Dictionary<string, Word>(StringComparer.Ordinal);
        /// <summary>
        /// Holds the keys from every word's Inside array. The name is searched for inside their
        /// text rather than taken as the whole text.
        /// </summary>
        private static readonly Dictionary<string, Word> Within =
            new Dictionary<string, Word>(StringComparer.Ordinal);

        // Pin texts mapped to their glossed form and back, built per language.
        private static readonly Dictionary<string, string> PinGlossed =
            new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Maps glossed text back to plain text. It is used while the setting is off, so pins
        /// already written with a meaning lose it again.
        /// </summary>
        private static readonly Dictionary<string, string> PinPlain =
            new Dictionary<string, string>(StringComparer.Ordinal);

        // The map's pin list, read directly.
        private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> MapPins =
            SafeAccess.FieldRef<Minimap, List<Minimap.PinData>>("m_pins");

        /// <summary>
        /// The language the pin tables were last built for. Null forces BuildPins to rebuild on its
        /// next call, and AfterLanguage relies on this.
        /// </summary>
        private static string _pinsFor;
        /// <summary>
        /// The setting value last applied. It starts false, so Init's first Refresh rereads strings
        /// only when the setting is on.
        /// </summary>
        private static bool _on;
        /// <summary>
        /// Set by the first Init call, so the event handlers are attached only once.
        /// </summary>
        private static bool _hooked;

        internal static bool On { get { return _on; } }

        /// <summary>
        /// Returns the live key collection of Whole only. Keys in Within are not included, unlike
        /// EveryGlossedKey.
        /// </summary>
        internal static ICollection<string> GlossedKeys { get { return Whole.Keys; } }

        // Every key written to, whole or within, so that each is reread together.
        private static readonly List<string> AllKeys = new List<string>();

        /// <summary>
        /// Fills the combined list on demand. It is rebuilt whenever its size no longer equals the
        /// two maps' sizes together, which includes the first call when it is still empty. Whole
        /// and Within are written only in the static constructor, so after that first fill the list
        /// is reused.
        /// </summary>
        private static ICollection<string> EveryGlossedKey()
        {
            if (AllKeys.Count != Whole.Count + Within.Count)
            {
                AllKeys.Clear();
                AllKeys.AddRange(Whole.Keys);
                AllKeys.AddRange(Within.Keys);
            }
            return AllKeys;
        }

        /// <summary>
        /// Indexes every word's keys into the two maps. A key listed by two words ends up with the
        /// later word, because the indexer overwrites.
        /// </summary>
        static NorseNames()
        {
            for (int index = 0; index < Words.Length; ++index)
            {
                Word word = Words[index];
                foreach (string key in word.Keys) Whole[key] = word;
                foreach (string key in word.Inside) Within[key] = word;
            }
        }

        /// <summary>
        /// Only the first call subscribes, so calling Init again adds no second handler to either
        /// event.
        /// </summary>
        internal static void Init()
        {
            if (_hooked) return;
            _hooked = true;

            // The host's settings turn the change on or off for the whole
            // server.
            ConfigSync.Changed += Refresh;
            // When the setting object is absent, only the sync event is subscribed, and Refresh
            // then treats the setting as off.
            if (Plugin.NorseMeanings != null)
                Plugin.NorseMeanings.Entry.SettingChanged += delegate { Refresh(); };

            // Applies the current value at once. With the setting on, this makes the first Push,
            // since _on starts false.
            Refresh();
        }

        /// <summary>Rechecks the setting and rereads the strings if it has changed.</summary>
        internal static void Refresh()
        {
            bool on = Plugin.NorseMeanings != null && Plugin.NorseMeanings.Value;
            // An unchanged value means nothing to reread, so repeated sync events carrying the
            // same value do no work.
            if (on == _on) return;
            _on = on;
            // _on is updated before Push so that ForPin, which Repin calls inside Push, picks the
            // table for the new value.
            Push();
        }

        /// <summary>Rereads the glossed strings and the map pins in the current
        /// language. A failure is only logged.</summary>
        private static void Push()
        {
            try
            {
                // Keys from both maps are reread together for the current language. Repin follows,
                // so labels already on the map match the new strings.
                Loc.Relive(Localization.instance, Loc.Current(), EveryGlossedKey());
                Repin();
            }
            catch (Exception e)
            {
                if (Plugin.Log != null)
                    Plugin.Log.LogWarning("Could not change how Norse names are shown: " + e.Message);
            }
        }

        /// <summary>
        /// Returns the text unchanged while the setting is off; otherwise Always decides how to add
        /// the meaning.
        /// </summary>
        internal static string Gloss(string language, string key, string value)
        {
            if (!_on) return value;
            return Always(language, key, value);
        }

        /// <summary>Adds the meaning to a key's text whatever the setting says.</summary>
        private static string Always(string language, string key, string value)
        {
            // A null key or value is passed back as it is, without any lookup.
            if (value == null || key == null) return value;

            // The whole string is the name: the meaning after it.
            Word word;
            // A whole-name key puts the meaning at value.Length. For example, a 5-character name
            // gets its meaning inserted at index 5, after the last character.
            if (Whole.TryGetValue(key, out word))
                return After(language, value, value.Length, word, true);

            // The name inside a longer text: found by its own key's text, and the
            // meaning put right after it.
            if (Within.TryGetValue(key, out word))
            {
                // The name's text in this language is read from the word's first whole key, so a
                // translation that respells the name is still found. For example, a 5-character
                // name starting at index 10 of the longer text gets the meaning inserted at index
                // 15. If the name's text is empty or not found, the value comes back unchanged.
                string swapped = Loc.FindIn(language, word.Keys[0]);
                int at = string.IsNullOrEmpty(swapped) ? -1 : value.IndexOf(swapped, StringComparison.Ordinal);
                if (at >= 0) return After(language, value, at + swapped.Length, word, false);
            }
            return value;
        }

        /// <summary>Inserts the word's meaning in brackets at the given place — its
        /// gloss for a whole name, else its plain meaning. Left out where the text
        /// already holds either, or the language has no meaning for it.</summary>
        private static string After(string language, string value, int at, Word word, bool whole)
        {
            // A whole name prefers the norse_g_ gloss and falls back to the plain norse_m_
            // meaning. A name inside longer text always gets the plain meaning. Both texts are
            // checked with Holds, so a string that already carries either one, including one
            // glossed earlier, is left as it is. For example, a name with no gloss and plain
            // meaning M becomes the name followed by " (M)".
            string english = Loc.FindIn(language, "norse_g_" + word.Id);
            string plain = Loc.FindIn(language, "norse_m_" + word.Id);
            string meaning = whole ? english : null;
            if (meaning == null) meaning = plain;
            if (string.IsNullOrEmpty(meaning) || Holds(value, english) || Holds(value, plain))
                return value;
            return value.Insert(at, " (" + meaning + ")");
        }

        /// <summary>Whether a Megin word's own text in this language already holds its meaning, so
        /// the option adds nothing to it.</summary>
        internal static bool MeginGlosses(string language, string key)
        {
            Word word;
            // Returns false for a null key, a key not in Whole, or a word outside the megin group.
            // Otherwise it returns true only when the key's text is non-empty and contains the
            // gloss or the plain meaning, ignoring case.
            if (key == null || !Whole.TryGetValue(key, out word) || word.Group != "megin") return false;
            string value = Loc.FindIn(language, key);
            return !string.IsNullOrEmpty(value)
                && (Holds(value, Loc.FindIn(language, "norse_g_" + word.Id)) || Holds(value, Loc.FindIn(language, "norse_m_" + word.Id)));
        }

        private static bool Holds(string value, string meaning)
        {
            // An empty or null meaning never counts as held, so it cannot block a gloss. Matching
            // is ordinal and ignores case.
            return !string.IsNullOrEmpty(meaning) && value.IndexOf(meaning, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>A village's name with its meaning after it, unless the setting
        /// is off, no meaning is known, or the name already holds it.</summary>
        internal static string Village(string name)
        {
            // Unlike Gloss, this reads the setting itself and always works in the current
            // language.
            if (!_on || string.IsNullOrEmpty(name)) return name;

            string meaning = VillageMeaning(Loc.Current(), name);
            // A name that already contains its meaning, ignoring case, is not glossed a second
            // time.
            if (string.IsNullOrEmpty(meaning) || name.IndexOf(meaning, StringComparison.OrdinalIgnoreCase) >= 0)
                return name;

            return name + " (" + meaning + ")";
        }

        /// <summary>The meaning of a village's name in a language: the home village,
        /// a faction seat, or a name built from a known start and end joined by
        /// the language's pattern. Null where a part has no wording.</summary>
        internal static string VillageMeaning(string language, string name)
        {
            // The checks run in order: the home village's name in this language, then the faction
            // seats, then a name built from a start and an end. The first kind that matches
            // returns its meaning.
            if (string.IsNullOrEmpty(name)) return null;

            if (name == Loc.FindIn(language, "village_name"))
                return Loc.FindIn(language, "norse_m_saltvik");

            foreach (string seat in FactionWarMath.Seats)
            {
                // A seat is matched exactly. Its name in lowercase forms the norse_m_ key for its
                // meaning.
                if (seat.Length > 0 && seat == name)
                    return Loc.FindIn(language, "norse_m_" + seat.ToLowerInvariant());
            }

            foreach (string first in VillageLore.NameStarts)
            {
                // The first start that is a prefix of the name, and leaves a remainder listed in
                // NameEnds, decides the result. Starts whose remainder is not a known end are
                // passed over. For example, a name made of start S and end E looks up norse_vs_
                // followed by S in lowercase, and norse_ve_ followed by E unchanged.
                if (!name.StartsWith(first, StringComparison.Ordinal)) continue;
                string last = name.Substring(first.Length);
                if (Array.IndexOf(VillageLore.NameEnds, last) < 0) continue;

                string start = Loc.FindIn(language, "norse_vs_" + first.ToLowerInvariant());
                string end = Loc.FindIn(language, "norse_ve_" + last);
                string join = Loc.FindIn(language, "norse_village");
                // Once a start and end have matched, missing wording for any of the three parts
                // returns null, and no other start is tried.
                if (start == null || end == null || join == null) return null;

                // The language's pattern takes the start's wording at {0} and the end's at {1}, so
                // each pattern sets the order of the two parts.
                return join.Replace("{0}", start).Replace("{1}", end);
            }

            return null;
        }

        /// <summary>What a pin says with its own meaning after it, or unchanged.</summary>
        internal static string ForPin(string text)
        {
            // BuildPins runs first so both tables belong to the current language. While the
            // setting is on, a plain pin text is swapped for its glossed form; while it is off, a
            // glossed text goes back to plain. Text found in neither table is returned untouched.
            if (string.IsNullOrEmpty(text)) return text;
            BuildPins();
            string written;
            if (_on)
            {
                if (!PinGlossed.TryGetValue(text, out written)) return text;
                return written;
            }
            if (!PinPlain.TryGetValue(text, out written)) return text;
            return written;
        }

        private static void BuildPins()
        {
            // The tables are rebuilt only when the current language differs from the one they were
            // built for, or after _pinsFor has been cleared.
            string language = Loc.Current();
            if (_pinsFor == language) return;

            _pinsFor = language;
            PinGlossed.Clear();
            PinPlain.Clear();

            // Every whole-name key's text, with and without its meaning.
            foreach (KeyValuePair<string, Word> swap in Whole)
            {
                // Always is used instead of Gloss, so both tables are filled whatever the setting
                // says, and a later toggle can map in either direction. Keys with no text, or
                // whose text gains no meaning, are skipped.
                string text = Loc.FindIn(language, swap.Key);
                if (string.IsNullOrEmpty(text)) continue;
                string glossed = Always(language, swap.Key, text);
                if (glossed == text) continue;
                PinGlossed[text] = glossed;
                PinPlain[glossed] = text;
            }
        }

        private static void Repin()
        {
            // Reaches the pin list through the field reference. Nothing happens if there is no
            // map, the reference could not be made, or the list is null.
            Minimap map = Minimap.instance;
            List<Minimap.PinData> pins = map != null && MapPins != null ? MapPins(map) : null;
            if (pins == null) return;

            foreach (Minimap.PinData pin in pins)
            {
                // Pins without a name label are skipped, and a label is written only when ForPin
                // returns a different text.
                TMP_Text text = pin?.m_NamePinData?.PinNameText;
                if (text == null) continue;
                string wrote = ForPin(text.text);
                if (wrote != text.text) text.text = wrote;
            }
        }

        [HarmonyPatch(typeof(Localization), "SetupLanguage"), HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void AfterLanguage(Localization __instance, string language)
        {
            // Runs last, so the meanings go onto the language as finally set up.
            try
            {
                // Any language setup clears the pin tables and the kin names, whether or not the
                // setting is on, so neither keeps another language's texts.
                _pinsFor = null;
                TraitKin.ForgetNames();
                // Strings are reread only while the setting is on. The pin tables, already cleared
                // above, are rebuilt by the next ForPin call.
                if (_on) Loc.Relive(__instance, language, EveryGlossedKey());
            }
            catch (Exception e)
            {
                if (Plugin.Log != null)
                    Plugin.Log.LogWarning("Could not show Norse meanings in " + language + ": " + e.Message);
            }
        }

        // The main menu refills its labels here, so the strings are reread after it.
        [HarmonyPatch(typeof(FejdStartup), "SetupGui"), HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void AfterMenu()
        {
            // Push runs only while the setting is on, so menu labels refilled from plain strings
            // get their meanings back.
            if (_on) Push();
        }

        // Rereads the strings once the local player has spawned.
        [HarmonyPatch(typeof(Player), "OnSpawned"), HarmonyPostfix]
        private static void AfterSpawn(Player __instance)
        {
            // Only the local player's spawn triggers a reread; other players spawning do not.
            if (_on && __instance == Player.m_localPlayer) Push();
        }

        // Each time a pin's name text is set, it is passed through ForPin; a text
        // that is already right is left alone.
        [HarmonyPatch(typeof(Minimap.PinNameData), "SetTextAndGameObject"), HarmonyPostfix]
        private static void PinText(Minimap.PinNameData __instance)
        {
            // This wraps each label in the same way as Repin, but is driven by the game setting
            // the label rather than by a change of setting. Failures here are logged at debug
            // level, not as warnings.
            try
            {
                TMP_Text text = __instance?.PinNameText;
                if (text == null) return;
                string wrote = ForPin(text.text);
                if (wrote != text.text) text.text = wrote;
            }
            catch (Exception e)
            {
                if (Plugin.Log != null) Plugin.Log.LogDebug("Could not show a Norse meaning on a map pin: " + e.Message);
            }
        }

        // ---- The manual --------------------------------------------------------

        /// <summary>Pages for the manual: what the setting does, how the letters
        /// read, one page per group of words (lodge words only where the lodge's
        /// strings exist), and how a village's name is built.</summary>
        internal static List<KeyValuePair<string, string>> GuideCards()
        {
            // Each card is a title paired with its body text. Title and body text come from Loc.T
            // in the current language, while names in rows are read with FindIn for the same
            // language.
            var cards = new List<KeyValuePair<string, string>>();
            string language = Loc.Current();

            // The intro body differs depending on whether the setting is currently on or off.
            cards.Add(new KeyValuePair<string, string>(Loc.T("norse_intro_title"),
                Loc.T(_on ? "norse_intro_on" : "norse_intro_off")));
            cards.Add(new KeyValuePair<string, string>(Loc.T("norse_letters_title"), Loc.T("norse_letters_body")));

            // Whether the lodge exists is judged by the English table holding the lodge hall's
            // name key, not by the current language.
            bool lodged = Loc.Has("English", "lodgew_hall_name");
            foreach (string group in Groups)
            {
                var rows = new StringBuilder();
                foreach (Word word in Words)
                {
                    if (word.Group != group) continue;
                    if (word.Lodge && !lodged) continue;

                    string plain = Loc.T("norse_m_" + word.Id);
                    string sign = Loc.T("norse_s_" + word.Id);
                    // The row also shows the text players see when the word has a whole key and
                    // that text differs from the Norse spelling. Otherwise, including for words
                    // with no keys, the shorter row format is used.
                    string english = word.Keys.Length > 0 ? Loc.FindIn(language, word.Keys[0]) : null;
                    rows.Append(english != null && english != word.Norse
                        ? Loc.T("norse_row_seen", word.Norse, sign, plain, english)
                        : Loc.T("norse_row", word.Norse, sign, plain)).Append('\n');
                }
                // A group with no rows gets no page. For example, the megin group disappears when
                // the lodge strings are absent, since every megin word is a lodge word.
                if (rows.Length > 0) cards.Add(new KeyValuePair<string, string>(
                    Loc.T("norse_group_" + group), rows.ToString()));
            }

            // Start parts are lowercased both for display and for their norse_vs_ key, matching
            // the lookup in VillageMeaning. End parts are used as they are, just as norse_ve_ keys
            // are formed there.
            var before = new List<string>();
            foreach (string part in VillageLore.NameStarts)
                before.Add(Loc.T("norse_part", part.ToLowerInvariant(), Loc.T("norse_vs_" + part.ToLowerInvariant())));
            var after = new List<string>();
            foreach (string part in VillageLore.NameEnds)
                after.Add(Loc.T("norse_part", part, Loc.T("norse_ve_" + part)));
            cards.Add(new KeyValuePair<string, string>(Loc.T("norse_villages_title"),
                Loc.T("norse_villages_body") + "\n" + Loc.T("norse_villages_first", string.Join(", ", before.ToArray())) +
                "\n" + Loc.T("norse_villages_last", string.Join(", ", after.ToArray()))));

            // The order of the cards is fixed: intro, letters, then one page per non-empty group
            // in Groups order, then villages.
            return cards;
        }
    }
}
