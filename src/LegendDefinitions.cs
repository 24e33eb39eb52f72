/*
 * Turns one parsed JSON legend definition (nested dictionaries, lists, strings, doubles and bools)
 * into a Legend, reporting each refusal or dropped part as a readable line in the caller's
 * problems list instead of throwing. Parse checks identity first (id, then a slot or a listed
 * prefab, then name, lore, supporter and base) and returns null at the first failure. It then
 * reads looks, stats, drops and each power in order, and passes power names it has no case for to
 * LegendLibrary.Attach. Localised text is registered through Loc.AddRuntime while it is read.
 * Last, the whole input is written out with sorted keys by Dump and hashed into Legend.Digest.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class LegendDefinitions
    {
        /// <summary>
        /// One piece of player-facing text in five languages. Words fills it with trimmed values
        /// and counts it as present only when the English text is non-empty. Add passes all five to
        /// Loc.AddRuntime in the order En, Ru, Es, Pt, It.
        /// </summary>
        internal sealed class Said
        {
            internal string En = "";
            internal string Ru = "";
            internal string Es = "";
            internal string Pt = "";
            internal string It = "";
        }

        /// <summary>
        /// Each of these fifteen names has its own case in Power; any other power name falls
        /// through to LegendLibrary.Attach.
        /// </summary>
        internal static readonly string[] Library = new[]
        {
            "bolt_on_swing", "shockwave_secondary", "arrowless_bolts", "beam_every_nth",
            "sky_rain_on_full_bar", "night_crescent", "form_switch", "storm_passive",
            "kill_growth", "glow_and_element", "charge_bar", "cast", "returning_throw",
            "channel_beam", "effect"
        };

        /// <summary>
        /// Extra prefab names that Parse accepts, alongside Fixed, for a legend without a slot.
        /// Lookups are ordinal, so case must match exactly.
        /// </summary>
        internal static readonly HashSet<string> KitPrefabs = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Highest slot number Parse accepts, so slots run from 1 to 100. The same bound caps a
        /// charge bar's full count and a cast's every count.
        /// </summary>
        internal const int Slots = 100;

        internal const float WornEvery = 5f;

        /// <summary>
        /// Prefab names a legend without a slot may use. Array.IndexOf compares strings by ordinal
        /// equality, so "mp_legend_tyrfing" would not match.
        /// </summary>
        internal static readonly string[] Fixed =
        {
            "MP_Legend_UlfrinnsFang", "MP_Legend_SweatysTalon", "MP_Legend_NightgodsEdge",
            "MP_Legend_Hornbearer", "MP_Legend_ZeroTwinAxes", "MP_Legend_Stormwing",
            "MP_Legend_Stormgrinder", "MP_Legend_Stormgrinder_Test", "MP_Legend_OdinsRavens",
            "MP_Legend_OdinsTwinBlades", "MP_Legend_ZeroBow", "MP_Legend_MagicGloves",
            "MP_Legend_Gelgja", "MP_Legend_OdinsSwiftBlades", "MP_Legend_Thrymludr",
            "MP_Legend_Tyrfing", "MP_Legend_Laevateinn", "MP_Legend_Vegtamr", "MP_Legend_Skofnung",
            "MP_Legend_Solvefen", "MP_Legend_Hnikarr", "MP_Legend_Ridill", "MP_Legend_Naegling",
            "MP_Legend_Mistilteinn", "MP_Legend_Draugadrottinn", "MP_Legend_Dainsleif",
            "MP_Legend_Angurvadall", "MP_Legend_Biflindi", "MP_Legend_Thrudhendr", "MP_Legend_Hlautvid",
            "MP_Legend_Naudfjotrar", "MP_Legend_Nornahjol", "MP_Legend_AllarixHrodvitnir",
            "MP_Legend_DraririoValgaldr", "MP_Legend_AnimusSkjoldr", "MP_Legend_PellerelVeinTearer",
            "MP_Legend_WeltetiaWayfinder", "MP_Legend_AllarixUlfhednarHelm",
            "MP_Legend_AllarixUlfhednarChest", "MP_Legend_AllarixUlfhednarLegs",
            "MP_Legend_AllarixUlfhednarCape", "MP_Legend_OdinsGungnir", "MP_Legend_OdinsAlfodrHelm",
            "MP_Legend_OdinsAlfodrChest", "MP_Legend_OdinsAlfodrLegs", "MP_Legend_OdinsAlfodrCape",
            "MP_Legend_DalrotiaSkollHatiHelm", "MP_Legend_DalrotiaSkollHatiChest",
            "MP_Legend_DalrotiaSkollHatiLegs", "MP_Legend_DalrotiaSkollHatiCape",
            "MP_Legend_ZalrerexJardvordrHelm", "MP_Legend_ZalrerexJardvordrChest",
            "MP_Legend_ZalrerexJardvordrLegs", "MP_Legend_ZalrerexJardvordrCape",
            "MP_Legend_ZalrerexJardvordrBuckler", "MP_Legend_AdminRegaliaHelm",
            "MP_Legend_AdminRegaliaChest", "MP_Legend_AdminRegaliaLegs",
            "MP_Legend_AdminRegaliaCape", "MP_Legend_LandeTor",
            "MP_Legend_MelbelioSparkleguardHelm", "MP_Legend_MelbelioSparkleguardChest",
            "MP_Legend_MelbelioSparkleguardLegs", "MP_Legend_MelbelioSparkleguardCape",
            "MP_Legend_MelbelioSassbreaker", "MP_Legend_Dalretor", "MP_Legend_Telroria",
            "MP_Legend_SnugglzMain", "MP_Legend_SnugglzSecond", "MP_Legend_Xiuhcoatl",
            "MP_Legend_ReapersHarvest", "MP_Legend_JacksReckoning", "MP_Legend_LanternOfTheLost"
        };

        /// <summary>
        /// The "00" format pads to at least two digits: slot 7 gives MP_Legend_Slot07, slot 42
        /// gives MP_Legend_Slot42, and slot 100 gives MP_Legend_Slot100. The invariant culture
        /// keeps the digits the same under every machine locale.
        /// </summary>
        internal static string SlotPrefab(int slot)
        {
            return "MP_Legend_Slot" + slot.ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Triggers that Known accepts for any legend, worn or not.
        /// </summary>
        private static readonly string[] Triggers =
        {
            "swing", "secondary", "parry", "block", "full_bar", "every_nth", "hit", "kill"
        };

        /// <summary>
        /// Triggers that Known accepts only when the legend reports Worn or Gear.
        /// </summary>
        internal static readonly string[] WornTriggers = { "hurt", "dodge", "while_worn" };

        // What a power may do when it lands. It shoots a prefab, it lays an
        // effect on the target or on the wearer, it hands over health or
        // stamina, or it hangs a bundle of stats on whoever it lands on.
        internal static readonly string[] Actions = { "cast", "status", "heal", "stamina", "buff" };

        /// <summary>
        /// The only status values an effect may name. Anything else becomes an empty string through
        /// OneOf, and Effect then refuses the entry.
        /// </summary>
        internal static readonly string[] Statuses =
            { "burning", "frost", "poison", "wet", "tared", "immobilized", "smoked" };

        /// <summary>
        /// Powers that Power skips, with a message, when the legend reports Gear. These are twelve
        /// of Library's names; kill_growth, cast and effect are not among them.
        /// </summary>
        internal static readonly string[] HeldOnly =
        {
            "bolt_on_swing", "shockwave_secondary", "arrowless_bolts", "beam_every_nth",
            "sky_rain_on_full_bar", "night_crescent", "form_switch", "storm_passive",
            "glow_and_element", "charge_bar", "returning_throw", "channel_beam"
        };

        /// <summary>
        /// Aim values a cast may use. Cast turns an absent or unknown aim into "aim".
        /// </summary>
        private static readonly string[] Aims = { "aim", "attacker", "self", "target", "sky" };

        // ------------------------------------------------------------------ parse

        internal static Legend Parse(Dictionary<string, object> d, string origin, List<string> problems)
        {
            // A missing id, or one that is not a string, reads as "" and fails ValidId. The who
            // text keeps messages readable even then.
            string id = Str(d, "id", "");
            string who = "legend " + (id.Length > 0 ? id : "without an id");
            if (!ValidId(id))
            {
                problems.Add(who + " has no usable id");
                return null;
            }
            Legend legend = new Legend { Id = id, Origin = origin };

            object rawSlot;
            // A slot decides the prefab itself, so naming a prefab as well is refused rather than
            // letting one of them win.
            if (d.TryGetValue("slot", out rawSlot))
            {
                // Only a number counts, and a fraction is truncated: 3.9 becomes slot 3. A string
                // or bool becomes 0 and fails the range check below.
                int slot = rawSlot is double ? (int)(double)rawSlot : 0;
                if (slot < 1 || slot > Slots || d.ContainsKey("prefab"))
                {
                    problems.Add(who + " needs a slot from 1 to " + Slots + " and no prefab");
                    return null;
                }
                legend.Slot = slot;
                legend.Prefab = SlotPrefab(slot);
            }
            else
            {
                string prefab = Str(d, "prefab", "");
                // Without a slot, the prefab must be in Fixed or KitPrefabs. An absent prefab
                // reads as "" and is refused.
                if (Array.IndexOf(Fixed, prefab) < 0 && !KitPrefabs.Contains(prefab))
                {
                    problems.Add(who + " names neither a slot nor one of the shipped prefabs");
                    return null;
                }
                legend.Prefab = prefab;
            }

            Said title, lore, credit;
            // Words succeeds only with non-empty English text. The || short-circuits, so lore is
            // not read when the name already fails.
            if (!Words(d, "name", out title) || !Words(d, "lore", out lore))
            {
                problems.Add(who + " needs a name and lore in English and Russian");
                return null;
            }
            legend.Supporter = Str(d, "supporter", "");
            legend.Base = Str(d, "base", "");
            if (legend.Supporter.Length == 0 || legend.Base.Length == 0)
            {
                problems.Add(who + " needs a supporter and a base prefab");
                return null;
            }
            // Name and lore go under the legend's own NameKey and DescKey. Credit is optional and
            // gets a key only when its English text is non-empty.
            Add(legend.NameKey, title);
            Add(legend.DescKey, lore);
            legend.NameEnglish = title.En;
            if (Words(d, "credit", out credit))
            {
                legend.CreditKey = "legend_" + id + "_credit";
                Add(legend.CreditKey, credit);
            }
            // An absent element reads as "lightning", and an unknown one also falls back to
            // Lightning. Rarity "legendary" or any unknown rarity gives step 4, and an unknown
            // station gives the forge.
            legend.Element = Bite(Str(d, "element", "lightning"), HitData.DamageType.Lightning);
            legend.Step = Step(Str(d, "rarity", "legendary"));
            legend.RepairAt = Station(Str(d, "repair_at", "forge"));
            legend.Tints = Tints(d);

            // The model block is optional. When it is absent, every Model field keeps whatever
            // value Legend starts with.
            Dictionary<string, object> model = Obj(d, "model") as Dictionary<string, object>;
            if (model != null)
            {
                legend.ModelBundle = Str(model, "bundle", "cysara_legendaries");
                legend.Model = Str(model, "asset", "");
                legend.ModelTurn = Vec(model, "turn", Vector3.zero);
                // Length defaults to 0 and is held between 0 and 4.
                legend.ModelLength = Mathf.Clamp(Num(model, "length", 0f), 0f, 4f);
                // Lift is either three per-channel numbers or one number applied to all channels.
                // Each channel is clamped to 0.25 to 4 either way.
                List<object> rawLift = Obj(model, "lift") as List<object>;
                if (rawLift != null && rawLift.Count >= 3)
                {
                    legend.ModelLift = new Color(Mathf.Clamp(F(rawLift[0]), 0.25f, 4f),
                        Mathf.Clamp(F(rawLift[1]), 0.25f, 4f), Mathf.Clamp(F(rawLift[2]), 0.25f, 4f), 1f);
                }
                else
                {
                    // A single lift of 6 gives (4, 4, 4). An absent lift, or one that is not a
                    // number, gives (1, 1, 1).
                    float level = Mathf.Clamp(Num(model, "lift", 1f), 0.25f, 4f);
                    legend.ModelLift = new Color(level, level, level, 1f);
                }
                legend.ModelMatte = Bool(model, "matte", false);
                legend.ModelBothSides = Bool(model, "both_sides", false);
                // Dark and pale are set only from at least three entries, each clamped to 0 to 1.
                // Extra entries are ignored, and a non-number entry reads as 0.
                List<object> rawDark = Obj(model, "dark") as List<object>;
                if (rawDark != null && rawDark.Count >= 3)
                {
                    legend.ModelDark = new Color(Mathf.Clamp01(F(rawDark[0])), Mathf.Clamp01(F(rawDark[1])),
                        Mathf.Clamp01(F(rawDark[2])), 1f);
                }
                List<object> rawPale = Obj(model, "pale") as List<object>;
                if (rawPale != null && rawPale.Count >= 3)
                {
                    legend.ModelPale = new Color(Mathf.Clamp01(F(rawPale[0])), Mathf.Clamp01(F(rawPale[1])),
                        Mathf.Clamp01(F(rawPale[2])), 1f);
                }
            }
            // The icon block is optional. Its bundle defaults to the same bundle name as the
            // model's.
            Dictionary<string, object> icon = Obj(d, "icon") as Dictionary<string, object>;
            if (icon != null)
            {
                legend.IconBundle = Str(icon, "bundle", "cysara_legendaries");
                legend.Icon = Str(icon, "asset", "");
            }
            // Stats that are absent or not an object go to Tier as null, which gives the base
            // tier.
            legend.Tier = Tier(Obj(d, "stats") as Dictionary<string, object>);
            legend.Worn = Bool(d, "worn", false);
            // A set name is kept only for worn legends; any other legend gets "" even if the file
            // names a set.
            legend.Set = legend.Worn ? Str(d, "set", "") : "";
            // This check comes after the slot was read, so a worn legend with a valid slot is
            // still refused here.
            if (legend.Worn && legend.Slot > 0)
            {
                problems.Add(who + " is worn armour, which ships only with the mod and never in a slot");
                return null;
            }
            legend.Held = Bool(d, "held", false);

            // A held legend gets an empty drop list, and its drops entry is never read.
            legend.Drops = legend.Held ? new LegendDrop[0] : Drops(d);

            // Each power is handled on its own. A malformed or unknown power is reported and
            // skipped, and the rest of the legend still loads.
            List<object> powers = Obj(d, "powers") as List<object>;
            if (powers != null)
            {
                for (int p = 0; p < powers.Count; p++)
                {
                    Dictionary<string, object> power = powers[p] as Dictionary<string, object>;
                    if (power == null)
                    {
                        problems.Add(who + " power " + p + " is not an object");
                        continue;
                    }
                    string name = Str(power, "power", "");
                    // This records how many casts existed before this power, so LegendNames.Note
                    // can tell which casts this power added.
                    int before = legend.Casts.Count;
                    // Power returns false only when no case matches and LegendLibrary.Attach does
                    // not take the name. Powers it refuses for other reasons report their own
                    // message and return true.
                    if (!Power(legend, name, power, p, problems))
                    {
                        problems.Add(who + " power " + p + " (" + name
                            + ") is not in the power library of this build, so it is left out. "
                            + "A new kind of power needs a mod update.");
                        continue;
                    }
                    LegendNames.Note(legend, name, power, p, before);
                }
            }

            // The digest covers the whole input dictionary, including keys this method never
            // reads. Because Dump sorts object keys, reordering keys leaves the hashed text
            // unchanged, but any changed value changes it.
            byte[] raw = Encoding.UTF8.GetBytes(Dump(d));
            legend.Digest = VaultSignature.Sha256Hex(raw);
            return legend;
        }

        // --------------------------------------------------------------- powers

        internal static bool Power(Legend legend, string name, Dictionary<string, object> p,
            int index, List<string> problems)
        {
            // Returning true here stops Parse from adding a second message that calls the power
            // unknown.
            if (legend.Gear && Array.IndexOf(HeldOnly, name) >= 0)
            {
                problems.Add("legend " + legend.Id + " " + name
                    + " is a power for a held weapon, so it is left off vault armour");
                return true;
            }
            switch (name)
            {
                case "bolt_on_swing":
                    // The element reads as "lightning" when absent, so it gives Lightning even
                    // when the legend's own element is fire. Only a present but unknown name such
                    // as "ice" falls back to legend.Element. The same pattern holds for the wave,
                    // quiver and beam below.
                    legend.Bolt = new LegendBolt(Str(p, "source", "staff_lightning_projectile"),
                        Bite(Str(p, "element", "lightning"), legend.Element), Num(p, "share", 0.4f),
                        Num(p, "speed", 40f), Num(p, "range", 22f), Num(p, "radius", 1.5f));
                    List<object> lightning = Obj(p, "tint") as List<object>;
                    if (lightning != null && lightning.Count >= 3)
                    {
                        legend.Bolt.Tint = new Color(Mathf.Clamp01(F(lightning[0])),
                            Mathf.Clamp01(F(lightning[1])), Mathf.Clamp01(F(lightning[2])), 1f);
                    }
                    // Glow falls back to the value the LegendBolt constructor set, and is then
                    // held between 0 and 8.
                    legend.Bolt.Glow = Mathf.Clamp(Num(p, "glow", legend.Bolt.Glow), 0f, 8f);
                    return true;

                case "shockwave_secondary":
                    legend.Wave = new LegendWave(Str(p, "source", "fx_eikthyr_stomp"),
                        Bite(Str(p, "element", "lightning"), legend.Element), Num(p, "share", 0.5f),
                        Num(p, "radius", 6f), Num(p, "stamina", 30f), Strs(p, "looks"), Num(p, "spread", 1f));
                    return true;

                case "arrowless_bolts":
                    legend.Quiver = new LegendQuiver(Str(p, "source", "staff_lightning_projectile"),
                        Bite(Str(p, "element", "lightning"), legend.Element), Num(p, "share", 1f),
                        Num(p, "speed", 62f), Num(p, "drop", 0.06f), Num(p, "radius", 3.6f),
                        Strs(p, "trails"), 0f, 0.1f);
                    // Stain lays on the optional tint, body colour and glow after the
                    // constructor's defaults.
                    Stain(legend.Quiver, p);
                    return true;

                case "beam_every_nth":
                    legend.Beam = new LegendQuiver(Str(p, "source", "projectile_beam"),
                        Bite(Str(p, "element", "lightning"), legend.Element), Num(p, "share", 0.8f),
                        Num(p, "speed", 95f), Num(p, "drop", 0f), Num(p, "radius", 2.8f),
                        Strs(p, "trails"), Num(p, "length", 4.2f), Num(p, "thin", 0.085f));
                    Stain(legend.Beam, p);
                    // With every absent, the beam fires on every fifth count. A value of 1 becomes
                    // 2 and 80 becomes 50.
                    legend.BeamEvery = Mathf.Clamp(Int(p, "every", 5), 2, 50);
                    Said beamReady;
                    if (Words(p, "ready", out beamReady))
                    {
                        // The ready text is registered only when given, under a key built from the
                        // legend id.
                        Add("legend_" + legend.Id + "_beam_ready", beamReady);
                    }
                    return true;

                case "sky_rain_on_full_bar":
                    legend.Rain = new LegendRain(Num(p, "chance", 0.12f), Int(p, "shafts", 5),
                        Num(p, "radius", 6.5f), Num(p, "height", 24f), Num(p, "spread", 0.3f));
                    return true;

                case "night_crescent":
                    legend.Slash = Crescent(p, legend.Element);
                    return true;

                case "form_switch":
                {
                    // The slash object is optional. Without it the form carries a null crescent.
                    Dictionary<string, object> body = Obj(p, "slash") as Dictionary<string, object>;
                    LegendForm form = new LegendForm(Str(p, "model", ""),
                        Str(p, "grip", "THSwordKrom"),
                        Num(p, "bite", 1.55f), Num(p, "reach", 1.35f),
                        body != null ? Crescent(body, legend.Element) : null);
                    form.Cut = Str(p, "cut", "");
                    form.TapSecond = Bool(p, "tap_secondary", false);
                    form.TurnHold = Num(p, "turn_hold", 0.5f);
                    legend.Form = form;
                    return true;
                }

                case "storm_passive":
                    // An unknown resist name falls back to Lightning, and an unknown modifier to
                    // Resistant. The status icon defaults to a fixed prefab name.
                    legend.Passive = new LegendPassive(Num(p, "speed", 0.06f),
                        Bite(Str(p, "resist", "lightning"), HitData.DamageType.Lightning),
                        Modifier(Str(p, "modifier", "resistant")),
                        Str(p, "icon", "MP_LegendIcon_StormEagle"));
                    // The status name and tooltip are each registered only when their English text
                    // is given.
                    Said se;
                    if (Words(p, "name", out se))
                    {
                        Add("legend_" + legend.Id + "_se_name", se);
                    }
                    Said seTip;
                    if (Words(p, "tooltip", out seTip))
                    {
                        Add("legend_" + legend.Id + "_se_tooltip", seTip);
                    }
                    return true;

                case "kill_growth":
                    // Kills is held between 1 and 100000, and floor between 0 and 1.
                    legend.Grow = new LegendGrow
                    {
                        Kills = Mathf.Clamp(Int(p, "kills", 200), 1, 100000),
                        Floor = Mathf.Clamp01(Num(p, "floor", 0.55f)),
                        Block = Bool(p, "block", false)
                    };
                    return true;

                case "glow_and_element":
                    // Plain is the inverse of element_look, so with element_look absent Plain
                    // stays false.
                    legend.Plain = !Bool(p, "element_look", true);
                    legend.Halo = Bool(p, "halo", true);
                    legend.Mist = Bool(p, "mist", false);
                    List<object> haloColour = Obj(p, "halo_colour") as List<object>;
                    if (haloColour != null && haloColour.Count >= 3)
                    {
                        // The halo and lit colours are not clamped, unlike the tint on a bolt.
                        legend.HaloColour = new Color(F(haloColour[0]), F(haloColour[1]), F(haloColour[2]), 1f);
                    }
                    List<object> lit = Obj(p, "lit") as List<object>;
                    if (lit != null && lit.Count >= 3)
                    {
                        legend.Lit = new Color(F(lit[0]), F(lit[1]), F(lit[2]), 1f);
                    }
                    // The default of 2.5 is also the maximum.
                    legend.LitStrength = Mathf.Clamp(Num(p, "lit_strength", 2.5f), 0f, 2.5f);
                    legend.Glow = Mathf.Clamp(Num(p, "glow", 1f), 0.05f, 1f);
                    legend.Puffs = Mathf.Clamp(Num(p, "puffs", 1f), 0.05f, 1f);
                    return true;

                case "returning_throw":
                    // When the legend reports Vaulted, the power is reported and skipped. It still
                    // returns true so Parse does not call it unknown.
                    if (legend.Vaulted)
                    {
                        // This power makes a new network prefab, which a legendary
                        // in a slot cannot, so it is said and left out.
                        problems.Add("legend " + legend.Id
                            + " returning_throw makes a new network prefab, so it works "
                            + "only on a shipped legendary, not in a slot");
                        return true;
                    }
                    // Every numeric field is clamped. For example, fan 10 becomes 7, and a range
                    // of 2 becomes 4.
                    legend.Throw = new ThrowRule
                    {
                        Range = Mathf.Clamp(Num(p, "range", 24f), 4f, 80f),
                        Speed = Mathf.Clamp(Num(p, "speed", 30f), 5f, 120f),
                        BackSpeed = Mathf.Clamp(Num(p, "back_speed", 34f), 5f, 120f),
                        BackShare = Mathf.Clamp(Num(p, "back_share", 0.6f), 0f, 2f),
                        Radius = Mathf.Clamp(Num(p, "radius", 0.45f), 0.05f, 4f),
                        Stamina = Mathf.Clamp(Num(p, "stamina", 0f), 0f, 100f),
                        Fan = Mathf.Clamp(Int(p, "fan", 1), 1, 7),
                        FanAngle = Mathf.Clamp(Num(p, "fan_angle", 12f), 0f, 60f),
                        LookOffset = Vec(p, "look_offset", Vector3.zero),
                        LookTurn = Vec(p, "look_turn", Vector3.zero)
                    };
                    List<object> glow = Obj(p, "glow") as List<object>;
                    // A glow with fewer than three entries becomes Color.clear.
                    legend.Throw.Glow = glow != null && glow.Count >= 3
                        ? new Color(F(glow[0]), F(glow[1]), F(glow[2]), 1f)
                        : Color.clear;
                    // Seek, its range and its share are each read and clamped separately. Seek
                    // strike stays "" when absent.
                    legend.Throw.Seek = Mathf.Clamp(Num(p, "seek", 0f), 0f, 1440f);
                    legend.Throw.SeekRange = Mathf.Clamp(Num(p, "seek_range", 40f), 4f, 80f);
                    legend.Throw.SeekShare = Mathf.Clamp(Num(p, "seek_share", 0f), 0f, 3f);
                    legend.Throw.SeekStrike = Str(p, "seek_strike", "");
                    return true;

                case "channel_beam":
                    if (legend.Vaulted)
                    {
                        // This power makes a new network prefab, which a legendary
                        // in a slot cannot, so it is said and left out.
                        problems.Add("legend " + legend.Id
                            + " channel_beam makes a new network prefab, so it works "
                            + "only on a shipped legendary, not in a slot");
                        return true;
                    }
                    // A fresh BeamRule supplies every fallback, so an absent key keeps that rule's
                    // own default, still passed through the clamp.
                    BeamRule beam = new BeamRule();
                    beam.Item = Str(p, "item", beam.Item);
                    beam.Projectile = Str(p, "projectile", beam.Projectile);
                    beam.Bolts = Mathf.Clamp(Int(p, "bolts", beam.Bolts), 1, 60);
                    beam.Gap = Mathf.Clamp(Num(p, "gap", beam.Gap), 0.02f, 2f);
                    beam.Speed = Mathf.Clamp(Num(p, "speed", beam.Speed), 1f, 200f);
                    beam.Spread = Mathf.Clamp(Num(p, "spread", beam.Spread), 0f, 30f);
                    beam.Share = Mathf.Clamp(Num(p, "share", beam.Share), 0f, 2f);
                    beam.Cooldown = Mathf.Clamp(Num(p, "cooldown", beam.Cooldown), 0f, 600f);
                    beam.Life = Mathf.Clamp(Num(p, "life", beam.Life), 0.1f, 10f);
                    List<object> beamTint = Obj(p, "tint") as List<object>;
                    if (beamTint != null && beamTint.Count >= 3)
                    {
                        beam.Tint = new Color(F(beamTint[0]), F(beamTint[1]), F(beamTint[2]), 1f);
                    }
                    legend.Channel = beam;
                    return true;

                case "charge_bar":
                    LegendBar bar = new LegendBar();
                    // Fill must be hit, block or parry, and anything else reads as hit. Full is
                    // held between 2 and Slots.
                    bar.Fill = OneOf(Str(p, "fill", "hit"), new[] { "hit", "block", "parry" }, "hit");
                    bar.Full = Mathf.Clamp(Int(p, "full", 12), 2, Slots);
                    // Release stays "" when it is absent or not one of the three listed values.
                    bar.Release = OneOf(Str(p, "release", ""), new[] { "hold_draw", "hold_key", "next_block" }, "");
                    bar.Melee = Bool(p, "melee", false);
                    bar.KeyCasts = Bool(p, "key_casts", false);
                    legend.Bar = bar;
                    return true;

                case "cast":
                    // A cast needs a trigger that Known accepts and a non-empty prefab. Otherwise
                    // it is reported and skipped, and still returns true.
                    string trigger = Str(p, "trigger", "");
                    if (!Known(legend, trigger) || Str(p, "prefab", "").Length == 0)
                    {
                        problems.Add("legend " + legend.Id + " cast " + index
                            + " needs a known trigger and a prefab");
                        return true;
                    }
                    LegendCast cast = Cast(legend, p, index, trigger, Num(p, "damage", 0.3f));
                    legend.Casts.Add(cast);
                    return true;

                case "effect":
                    // Effect reports its own problems, so this case always returns true.
                    Effect(legend, p, index, problems);
                    return true;

                default:
                    return LegendLibrary.Attach(legend, name, p, problems);
            }
        }

        /// <summary>
        /// True for any base trigger. Hurt, dodge and while_worn pass only when the legend reports
        /// Worn or Gear; any other name is false.
        /// </summary>
        internal static bool Known(Legend legend, string trigger)
        {
            if (Array.IndexOf(Triggers, trigger) >= 0)
            {
                return true;
            }
            return (legend.Worn || legend.Gear)
                && Array.IndexOf(WornTriggers, trigger) >= 0;
        }

        /// <summary>
        /// Builds the LegendCast shared by cast and effect entries. The caller decides the damage
        /// value, and every other number is read and clamped here.
        /// </summary>
        private static LegendCast Cast(Legend legend, Dictionary<string, object> p, int index,
            string trigger, float damage)
        {
            LegendCast cast = new LegendCast
            {
                Trigger = trigger,
                Prefab = Str(p, "prefab", ""),
                Damage = damage,
                Flat = Num(p, "flat", 0f),
                Element = Str(p, "element", "weapon"),
                Count = Mathf.Clamp(Int(p, "count", 1), 1, 24),
                Spread = Mathf.Clamp(Num(p, "spread", 0f), 0f, 360f),
                Speed = Mathf.Clamp(Num(p, "speed", 30f), 1f, 200f),
                Range = Mathf.Clamp(Num(p, "range", 0f), 0f, 200f),
                Radius = Mathf.Clamp(Num(p, "radius", 0f), 0f, 40f),
                Scale = Mathf.Clamp(Num(p, "scale", 1f), 0.05f, 10f),
                Aim = OneOf(Str(p, "aim", "aim"), Aims, "aim"),
                Every = Mathf.Clamp(Int(p, "every", 1), 1, Slots),
                Chance = Mathf.Clamp01(Num(p, "chance", 1f)),
                Push = Mathf.Clamp(Num(p, "push", 0f), 0f, 1000f),
                Stagger = Mathf.Clamp(Num(p, "stagger", 1f), 0f, 20f),
                Delay = Mathf.Clamp(Num(p, "delay", -1f), -1f, 5f),
                Ahead = Mathf.Clamp(Num(p, "ahead", 1f), 0f, 20f),
                Height = Mathf.Clamp(Num(p, "height", 18f), 0f, 80f),
                Cooldown = Mathf.Clamp(Num(p, "cooldown", 0f), 0f, 600f)
            };
            // A tint with fewer than three entries becomes Color.clear.
            List<object> cast_tint = Obj(p, "tint") as List<object>;
            cast.Tint = cast_tint != null && cast_tint.Count >= 3
                ? new Color(F(cast_tint[0]), F(cast_tint[1]), F(cast_tint[2]), 1f)
                : Color.clear;
            // At most the first four non-empty strings are kept. Non-strings and empty strings are
            // skipped, so ["a", "", 5, "b", "c", "d", "e"] keeps a, b, c and d. An absent looks
            // entry leaves Looks as the LegendCast default.
            List<object> looks = Obj(p, "looks") as List<object>;
            if (looks != null)
            {
                List<string> names = new List<string>();
                foreach (object entry in looks)
                {
                    string look = entry as string;
                    if (look != null && look.Length > 0 && names.Count < 4)
                    {
                        names.Add(look);
                    }
                }
                cast.Looks = names.ToArray();
            }
            // The clamped radius and scale are kept as base values before the grown values are
            // read.
            cast.BaseRadius = cast.Radius;
            cast.BaseScale = cast.Scale;
            // An absent grown key gives -1. A present grown_radius that is not a number falls back
            // to the base radius.
            cast.GrownRadius = p.ContainsKey("grown_radius")
                ? Mathf.Clamp(Num(p, "grown_radius", cast.Radius), 0f, 40f) : -1f;
            cast.GrownScale = p.ContainsKey("grown_scale")
                ? Mathf.Clamp(Num(p, "grown_scale", cast.Scale), 0.05f, 10f) : -1f;
            cast.LookScale = Mathf.Clamp(Num(p, "look_scale", 1f), 0.1f, 4f);
            cast.Shake = Mathf.Clamp(Num(p, "shake", 0f), 0f, 3f);
            cast.Mark = Mathf.Clamp(Num(p, "mark", 0f), 0f, 12f);
            Said said;
            if (Words(p, "text", out said))
            {
                // The text key includes the power index, so two casts on one legend get separate
                // keys.
                cast.TextKey = "legend_" + legend.Id + "_cast" + index.ToString(CultureInfo.InvariantCulture);
                Add(cast.TextKey, said);
            }
            // A while_worn cast with no positive cooldown gets 5 seconds. For example, a cooldown
            // of 0 becomes 5, while 2 stays 2.
            if (trigger == "while_worn" && cast.Cooldown <= 0f)
            {
                cast.Cooldown = 5f;
            }
            return cast;
        }

        private static void Effect(Legend legend, Dictionary<string, object> p, int index, List<string> problems)
        {
            string who = "legend " + legend.Id + " effect " + index.ToString(CultureInfo.InvariantCulture);
            // With no effect key the action is "cast". The on key gives the trigger and has no
            // default.
            string action = Str(p, "effect", "cast");
            string when = Str(p, "on", "");
            if (Array.IndexOf(Actions, action) < 0)
            {
                problems.Add(who + " is a " + action + ", which this build does not know, "
                    + "so it waits for a mod update");
                return;
            }
            if (!Known(legend, when))
            {
                problems.Add(who + " needs a known on, and hurt, dodge and while_worn "
                    + "only on worn armour");
                return;
            }
            // The damage value is share if present, else damage, else 0.3. For example, share 0.5
            // with damage 0.2 gives 0.5, and damage 0.2 alone gives 0.2 with Share 0.
            LegendCast cast = Cast(legend, p, index, when, Num(p, "share", Num(p, "damage", 0.3f)));
            cast.Action = action;
            cast.Amount = Mathf.Clamp(Num(p, "amount", 0f), 0f, 1000f);
            // Share is clamped to 0 to 1 and reads 0 when absent, separately from the damage value
            // passed to Cast.
            cast.Share = Mathf.Clamp01(Num(p, "share", 0f));
            cast.Lasts = Mathf.Clamp(Num(p, "lasts", 10f), 1f, 600f);
            switch (action)
            {
                case "cast":
                    if (cast.Prefab.Length == 0)
                    {
                        problems.Add(who + " casts nothing; it needs a prefab");
                        return;
                    }
                    break;
                case "status":
                    // The status must be one of Statuses; OneOf turns anything else into "".
                    cast.Status = OneOf(Str(p, "status", ""), Statuses, "");
                    if (cast.Status.Length == 0)
                    {
                        problems.Add(who + " needs a status of " + string.Join(", ", Statuses));
                        return;
                    }
                    // A status effect aims at the target unless the file names an aim, overriding
                    // Cast's "aim" default.
                    if (!p.ContainsKey("aim"))
                    {
                        cast.Aim = "target";
                    }
                    break;
                case "heal":
                case "stamina":
                    // Heal and stamina need a positive amount or share, or they are refused.
                    if (cast.Amount <= 0f && cast.Share <= 0f)
                    {
                        problems.Add(who + " gives nothing; it needs an amount or a share");
                        return;
                    }
                    break;
                case "buff":
                    Dictionary<string, object> bonus = Obj(p, "bonus") as Dictionary<string, object>;
                    if (bonus == null)
                    {
                        problems.Add(who + " needs a bonus");
                        return;
                    }
                    // Each buff effect gets its own SE_Stats, named from the legend id and power
                    // index. The bonus object fills its stats through VaultGear.Bonus.
                    SE_Stats buff = ScriptableObject.CreateInstance<SE_Stats>();
                    buff.name = "SE_MP_VaultSet_" + legend.Id + "." + index.ToString(CultureInfo.InvariantCulture);
                    VaultGear.Bonus(buff, bonus);
                    // The buff lasts the clamped lasts value, 10 seconds by default.
                    buff.m_ttl = cast.Lasts;
                    string buffKey = "legend_" + legend.Id + "_cast" + index.ToString(CultureInfo.InvariantCulture);
                    Said named, buffNamed;
                    if (Words(p, "name", out named))
                    {
                        Add(buffKey + "_name", named);
                        // The status name is set to the token from Loc.Token for the registered
                        // key.
                        buff.m_name = Loc.Token(buffKey + "_name");
                    }
                    if (Words(p, "tooltip", out buffNamed))
                    {
                        Add(buffKey + "_tooltip", buffNamed);
                        buff.m_tooltip = Loc.Token(buffKey + "_tooltip");
                    }
                    cast.Buff = buff;
                    break;
            }
            // Only entries that passed their action's checks are added; every refusal above
            // returns first.
            legend.Casts.Add(cast);
        }

        /// <summary>
        /// Tint and body are set only from at least three entries and are not clamped. Glow falls
        /// back to the quiver's current value and is held between 0 and 8.
        /// </summary>
        private static void Stain(LegendQuiver quiver, Dictionary<string, object> p)
        {
            List<object> tint = Obj(p, "tint") as List<object>;
            if (tint != null && tint.Count >= 3)
            {
                quiver.Tint = new Color(F(tint[0]), F(tint[1]), F(tint[2]), 1f);
            }
            List<object> body = Obj(p, "body") as List<object>;
            if (body != null && body.Count >= 3)
            {
                quiver.Body = new Color(F(body[0]), F(body[1]), F(body[2]), 1f);
            }
            quiver.Glow = Mathf.Clamp(Num(p, "glow", quiver.Glow), 0f, 8f);
        }

        private static LegendSlash Crescent(Dictionary<string, object> p, HitData.DamageType element)
        {
            // The spread must be exactly three entries. Otherwise it is 2.2, 2.2, 0.9.
            float[] spread = Floats(p, "spread", new[] { 2.2f, 2.2f, 0.9f });
            // The element reads as "fire" when absent. Only a present but unknown name falls back
            // to the element passed in.
            return new LegendSlash(Str(p, "source", "staff_clusterbombstaff_projectile"),
                Bite(Str(p, "element", "fire"), element), Num(p, "share", 0.22f),
                Num(p, "speed", 40f), Num(p, "radius", 3.4f), Num(p, "life", 1.3f),
                new Vector3(spread[0], spread[1], spread[2]), Strs(p, "trails"), Strs(p, "boom"),
                Bool(p, "fracture", false), Num(p, "arm", 7f), Num(p, "odds", 0.25f));
        }

        // ---------------------------------------------------------- small readers

        private static LegendTier Tier(Dictionary<string, object> s)
        {
            // Without a stats object, the tier is named "its base" with physical -1 and every
            // other number 0.
            if (s == null)
            {
                return new LegendTier("its base", -1f, 0f, 0f, 0f, 0f, 0f);
            }
            // Absent keys give -1 for physical, block force, parry, weight, knockback and armour,
            // and 0 for the rest.
            return new LegendTier(Str(s, "tier", "its own"), Num(s, "physical", -1f), Num(s, "element", 0f),
                    Num(s, "durability", 0f), Num(s, "block", 0f), Num(s, "chop", 0f),
                    Num(s, "stamina", 0f))
            {
                BlockForce = Num(s, "block_force", -1f), Parry = Num(s, "parry_bonus", -1f),
                Weight = Num(s, "weight", -1f),
                Movement = s.ContainsKey("movement") ? Num(s, "movement", 0f) : float.NaN,
                Knockback = Num(s, "knockback", -1f), Armor = Num(s, "armor", -1f),
                Into = Str(s, "element_as", "")
            };
        }

        internal static LegendDrop[] Drops(Dictionary<string, object> d)
        {
            List<LegendDrop> drops = new List<LegendDrop>();
            // When WolfMoon.StepsAside is true for this id, the legend gets no drops whatever the
            // file lists.
            if (WolfMoon.StepsAside(Str(d, "id", ""))) return drops.ToArray();
            List<object> found = Obj(d, "drops") as List<object>;
            if (found != null)
            {
                foreach (object entry in found)
                {
                    Dictionary<string, object> w = entry as Dictionary<string, object>;
                    if (w == null) continue;
                    string source = Str(w, "source", "");
                    // Percent is held between 0 and 25, and stars are rounded then held between 0
                    // and 5: percent 40 becomes 25, and stars 2.6 becomes 3.
                    float percent = Mathf.Clamp(Num(w, "percent", 0f), 0f, 25f);
                    int stars = Mathf.Clamp(Mathf.RoundToInt(Num(w, "stars", 0f)), 0, 5);
                    // Entries with no source or a zero percent are dropped, as are entries that
                    // are not objects.
                    if (source.Length > 0 && percent > 0f)
                    {
                        drops.Add(new LegendDrop(source, Bool(w, "chest", false), percent, stars));
                    }
                }
            }
            return drops.ToArray();
        }

        internal static Color[] Tints(Dictionary<string, object> d)
        {
            List<Color> tints = new List<Color>();
            List<object> rows = Obj(d, "tints") as List<object>;
            if (rows != null)
            {
                foreach (object entry in rows)
                {
                    List<object> r = entry as List<object>;
                    if (r != null && r.Count >= 3)
                    {
                        // Alpha comes from a numeric fourth entry, otherwise it is 1. So [1, 0, 0]
                        // gives opaque red, and [1, 0, 0, 0.5] gives half-transparent red.
                        float a = r.Count > 3 && r[3] is double ? (float)(double)r[3] : 1f;
                        tints.Add(new Color(F(r[0]), F(r[1]), F(r[2]), a));
                    }
                }
            }
            return tints.ToArray();
        }

        internal static HitData.DamageType Bite(string name, HitData.DamageType fallback)
        {
            // Matching ignores case and treats null as "", so "FIRE" gives Fire, and null or an
            // unknown name gives the fallback.
            switch ((name ?? "").ToLowerInvariant())
            {
                case "fire": return HitData.DamageType.Fire;
                case "frost": return HitData.DamageType.Frost;
                case "lightning": return HitData.DamageType.Lightning;
                case "poison": return HitData.DamageType.Poison;
                case "spirit": return HitData.DamageType.Spirit;
                case "blunt": return HitData.DamageType.Blunt;
                case "slash": return HitData.DamageType.Slash;
                case "pierce": return HitData.DamageType.Pierce;
                default: return fallback;
            }
        }

        internal static HitData.DamageModifier Modifier(string name)
        {
            // Matching is case-sensitive. "resistant", "VeryResistant" and any unknown name all
            // give Resistant.
            switch (name)
            {
                case "veryresistant": return HitData.DamageModifier.VeryResistant;
                case "weak": return HitData.DamageModifier.Weak;
                case "veryweak": return HitData.DamageModifier.VeryWeak;
                case "immune": return HitData.DamageModifier.Immune;
                default: return HitData.DamageModifier.Resistant;
            }
        }

        internal static int Step(string rarity)
        {
            // Legendary and any unknown rarity share step 4.
            switch (rarity)
            {
                case "magic": return 1;
                case "rare": return 2;
                case "epic": return 3;
                default: return 4;
            }
        }

        internal static string Station(string name)
        {
            switch (name)
            {
                // "none" gives an empty station name. Any unknown name gives the forge.
                case "none": return "";
                case "workbench": return CraftingStations.Workbench;
                case "blackforge": return CraftingStations.BlackForge;
                case "artisan": return CraftingStations.ArtisanTable;
                case "galdrtable": return CraftingStations.GaldrTable;
                default: return CraftingStations.Forge;
            }
        }

        internal static bool ValidId(string id)
        {
            // An id must be 2 to 32 characters, start with a lowercase letter, and use only
            // lowercase letters, digits and underscores. "ulfrinn_2" passes; "2fang", "a" and
            // "Fang" fail.
            if (string.IsNullOrEmpty(id) || id.Length < 2 || id.Length > 32 || id[0] < 'a' || id[0] > 'z')
                return false;
            foreach (char c in id)
            {
                if (!(c >= 'a' && c <= 'z') && !(c >= '0' && c <= '9') && c != '_') return false;
            }
            return true;
        }

        private static string OneOf(string value, string[] allowed, string fallback)
        {
            // The comparison is exact and ordinal, so "Hit" is not "hit".
            return Array.IndexOf(allowed, value) >= 0 ? value : fallback;
        }

        // ------------------------------------------------------ json walking

        internal static object Obj(Dictionary<string, object> d, string key)
        {
            object value;
            // A null dictionary or an absent key both give null.
            return d != null && d.TryGetValue(key, out value) ? value : null;
        }

        internal static string Str(Dictionary<string, object> d, string key, string fallback)
        {
            // A value that is not a string counts as absent, so "id": 5 gives the fallback.
            string value = Obj(d, key) as string;
            return value != null ? value : fallback;
        }

        internal static List<string> Strings(Dictionary<string, object> d, string key)
        {
            // Same filtering as Strs, returned as a list: non-strings and empty strings are
            // skipped.
            List<string> names = new List<string>();
            List<object> list = Obj(d, key) as List<object>;
            if (list != null)
            {
                foreach (object entry in list)
                {
                    string text = entry as string;
                    if (text != null && text.Length > 0) names.Add(text);
                }
            }
            return names;
        }

        internal static float Num(Dictionary<string, object> d, string key, float fallback)
        {
            object value = Obj(d, key);
            double result;
            // Only a finite number is taken. A string, bool, NaN or infinity gives the fallback.
            return value is double && !double.IsNaN(result = (double)value) && !double.IsInfinity(result)
                ? (float)result
                : fallback;
        }

        internal static int Int(Dictionary<string, object> d, string key, int fallback)
        {
            object value = Obj(d, key);
            double result;
            // Rounds with Math.Round's default to-even rule, so 2.5 gives 2 and 3.5 gives 4. NaN,
            // infinity and values outside the int range give the fallback.
            return value is double && !double.IsNaN(result = (double)value)
                && result > int.MinValue && result < int.MaxValue
                ? (int)Math.Round(result)
                : fallback;
        }

        internal static bool Bool(Dictionary<string, object> d, string key, bool fallback)
        {
            object value = Obj(d, key);
            // Only a real bool counts; the string "true" gives the fallback.
            return value is bool ? (bool)value : fallback;
        }

        private static string[] Strs(Dictionary<string, object> d, string key)
        {
            List<string> names = new List<string>();
            List<object> list = Obj(d, key) as List<object>;
            if (list != null)
            {
                foreach (object entry in list)
                {
                    string text = entry as string;
                    if (text != null && text.Length > 0) names.Add(text);
                }
            }
            return names.ToArray();
        }

        private static float[] Floats(Dictionary<string, object> d, string key, float[] fallback)
        {
            List<object> list = Obj(d, key) as List<object>;
            // The list must have exactly as many entries as the fallback. Non-number entries read
            // as 0.
            if (list == null || list.Count != fallback.Length)
            {
                return fallback;
            }
            float[] values = new float[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                values[i] = F(list[i]);
            }
            return values;
        }

        internal static Vector3 Vec(Dictionary<string, object> d, string key, Vector3 fallback)
        {
            // Three entries are needed: [1, "x", 2] gives (1, 0, 2), while [1, 2] keeps the
            // fallback.
            float[] v = Floats(d, key, new[] { fallback.x, fallback.y, fallback.z });
            return new Vector3(v[0], v[1], v[2]);
        }

        internal static float F(object value)
        {
            // Any non-number, including null, reads as 0.
            return value is double ? (float)(double)value : 0f;
        }

        internal static bool Words(Dictionary<string, object> d, string key, out Said said)
        {
            // Said is never null on return, even when false is returned, so callers may read it
            // either way.
            said = new Said();
            Dictionary<string, object> words = d != null
                ? Obj(d, key) as Dictionary<string, object>
                : null;
            // A missing or non-object entry gives false with all five texts empty.
            if (words == null) return false;
            said.En = Str(words, "en", "").Trim();
            said.Ru = Str(words, "ru", "").Trim();
            said.Es = Str(words, "es", "").Trim();
            said.Pt = Str(words, "pt", "").Trim();
            said.It = Str(words, "it", "").Trim();
            // Only English decides success; other languages may be empty.
            return said.En.Length > 0;
        }

        internal static void Add(string key, Said said)
        {
            // Every language is passed as read, including empty ones.
            Loc.AddRuntime(key, said.En, said.Ru, said.Es, said.Pt, said.It);
        }

        // The parsed form a digest is taken over, with object keys in ordinal
        // order, so the same file always gives the same digest.
        internal static string Dump(object value)
        {
            StringBuilder text = new StringBuilder();
            Write(text, value);
            return text.ToString();
        }

        /// <summary>
        /// Writes a compact JSON-like text. Its only purpose here is to give Dump a stable text to
        /// hash.
        /// </summary>
        private static void Write(StringBuilder text, object value)
        {
            if (value == null)
            {
                text.Append("null");
                return;
            }
            string s = value as string;
            // Only backslash and quote are escaped; other characters are written as they are.
            if (s != null) { text.Append('"').Append(s.Replace("\\", "\\\\").Replace("\"", "\\\"")).Append('"'); return; }
            if (value is bool) { text.Append((bool)value ? "true" : "false"); return; }
            // The "R" format writes a double so that it reads back as the same value, for example
            // 0.1 as "0.1".
            if (value is double) { text.Append(((double)value).ToString("R", CultureInfo.InvariantCulture)); return; }
            List<object> list = value as List<object>;
            if (list != null) { text.Append('['); for (int i = 0; i < list.Count; i++) { if (i > 0) text.Append(','); Write(text, list[i]); } text.Append(']'); return; }
            Dictionary<string, object> dict = value as Dictionary<string, object>;
            if (dict != null)
            {
                List<string> keys = new List<string>(dict.Keys);
                // Sorting keys by ordinal makes the text independent of the order the keys were
                // parsed in: {"b":1,"a":"x"} writes as {"a":"x","b":1}.
                keys.Sort(StringComparer.Ordinal);
                text.Append('{'); for (int i = 0; i < keys.Count; i++) { if (i > 0) text.Append(','); Write(text, keys[i]); text.Append(':'); Write(text, dict[keys[i]]); } text.Append('}'); return;
            }
            // Any other type is written through Convert.ToString with the invariant culture,
            // without quotes.
            text.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
        }
    }
}
