/*
 * Keeps a catalogue of hulls, each a fixed row of slots whose parts carry cost, weight and stat
 * multipliers, and runs the flow that turns a yard's stored plan into a launched ship. A plan
 * lives as text on the yard's ZDO under BuildKey. A client sends an op code by RPC, the yard's
 * owner applies it in ApplyYard, rewrites the plan, and adds the builder's reported payment to a
 * ledger under PaidKey. The reply either refuses, which hands the materials back, or shows a
 * message. Launching spawns the ship prefab at the yard's berth and copies the fit, the ledger and
 * the part bitfield onto the ship's ZDO; refitting a finished ship follows the same
 * request-and-reply pattern. Designs are kept in each character's custom data and can be shared as
 * base64 codes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// A shipwright's yard and the ships you design at it. It lays a hull down in stages, part by
    /// part, then launches it. The ship is still made of the game's own Ship, so steering, sails,
    /// wind and anchoring are all vanilla.
    ///
    /// With the yard off nothing here runs.
    /// </summary>
    internal static class Shipyard
    {
        /// <summary>
        /// The cloned piece prefab and the yard's request RPC use the same string. RpcReply is the
        /// channel that carries answers back to the peer that asked.
        /// </summary>
        internal const string PrefabName = "MP_Shipyard";
        internal const string Rpc = "MP_Shipyard";
        internal const string RpcReply = "MP_ShipyardReply";

        /// <summary>
        /// ZDO and custom-data keys. BuildKey holds the plan text on the yard. PaidKey holds the
        /// ledger, first on the yard and then on the ship launched from it. FitKey holds the fit on
        /// a ship. DesignsKey is a key in the player's custom data, not on a ZDO.
        /// </summary>
        internal const string BuildKey = "MP_sy_build";
        internal const string PaidKey = "MP_sy_paid";
        internal const string FitKey = "MP_sy_fit";
        internal const string DesignsKey = "MP_sy_designs";

        /// <summary>
        /// Op codes travel as the first int of a Send package and are matched in ApplyYard. Any op
        /// that ApplyYard does not match falls through to a refusal, which returns the materials.
        /// </summary>
        internal const int OpHull = 1;
        internal const int OpChoose = 2;
        internal const int OpLay = 3;
        internal const int OpScrap = 4;
        internal const int OpLaunch = 5;
        internal const int OpDesign = 6;
        internal const int OpRefit = 7;

        /// <summary>
        /// OnReply hands the echoed payment back only for ReplyRefused. ReplySay only shows its
        /// message key.
        /// </summary>
        internal const int ReplyRefused = 1;
        internal const int ReplySay = 2;

        /// <summary>
        /// These equal the literal Bit values on the parts: ReinforceIron 7, ReinforceKraken 8,
        /// SailTarred 9, CargoChest 10, BowBallista 11, and BowRam and BowDragon 12. WriteBits
        /// clears all of them, along with bits 0 and 4, before setting the ones the current fit
        /// uses.
        /// </summary>
        internal const int BitIronPlating = 7;
        internal const int BitKrakenPlating = 8;
        internal const int BitTarredSail = 9;
        internal const int BitSeaChest = 10;
        internal const int BitBallista = 11;
        internal const int BitRam = 12;

        /// <summary>
        /// These match the literal Mount values on the parts. Measure counts every nonzero mount
        /// except 6, the rail wall, as one weapon mount.
        /// </summary>
        internal const int MountRam = 1;
        internal const int MountBallista = 2;
        internal const int MountHook = 3;
        internal const int MountHarpoon = 4;
        internal const int MountSling = 5;
        internal const int MountWall = 6;
        internal const int MountDragon = 7;
        internal const int MountHorn = 8;

        internal const float SlipStart = 1.5f;

        // -------------------------------------------------------------------------
        //  Decisions
        // -------------------------------------------------------------------------
        internal static Synced<bool> Enabled;
        /// <summary>
        /// Scale clamps this value to 0..3. Any value at or below 0 makes every part free.
        /// </summary>
        internal static Synced<float> CostScale;
        /// <summary>
        /// When no delegate is assigned, Sea reads false.
        /// </summary>
        internal static Func<bool> LivingWaterOn;

        /// <summary>
        /// Reads false until Enabled has been assigned, so nothing runs before configuration is
        /// bound.
        /// </summary>
        internal static bool On { get { return Enabled != null && Enabled.Value; } }
        internal static bool Sea { get { return LivingWaterOn != null && LivingWaterOn(); } }

        // -------------------------------------------------------------------------
        //  What a ship is made of, and what each part does
        // -------------------------------------------------------------------------
        //
        // Numbers only. The game's own Ship is what does the sailing; a part changes how heavy the
        // ship is, how fast and how well she turns, and how much she can take.
        //
        // `Bit` is where a part writes itself into the ship's fitting bitfield so the kit can read
        // it. `Mount` names the weapon mount the part carries.

        internal sealed class Part
        {
            internal string Key;
            internal int Units = -1;        // -1 uses the slot's count
            /// <summary>
            /// Measure multiplies this by the part's unit count and, when PerPlank is set, by the
            /// hull's plank count as well.
            /// </summary>
            internal float Weight;
            internal bool PerPlank;         // weight counts once per plank
            internal bool Half;             // priced with the hull's cost factor
            /// <summary>
            /// Measure keeps the largest Guard found on any used part. The values are not added
            /// together.
            /// </summary>
            internal float Guard;
            /// <summary>
            /// Each point adds one storage row in Measure. RefitProblem refuses any refit that
            /// lowers a cargo slot's Rows.
            /// </summary>
            internal int Rows;
            /// <summary>
            /// The sailing level Locked requires. A value of 0 means no level is required.
            /// </summary>
            internal int Level;
            /// <summary>
            /// A nonzero value is counted as a weapon mount by Measure, except 6.
            /// </summary>
            internal int Mount;
            /// <summary>
            /// Locked refuses a part with Kit set while ShipKit is off.
            /// </summary>
            internal bool Kit;
            /// <summary>
            /// If ObjectDB has no prefab for this item, Locked refuses the part with the sea
            /// message.
            /// </summary>
            internal string Item;
            /// <summary>
            /// Locked refuses a part with Arms set while ShipArms is off. VanillaFit never infers
            /// an Arms part from the bitfield.
            /// </summary>
            internal bool Arms;
            internal string Boss;           // a boss key the world has to have beaten
            internal string BossName;
            /// <summary>
            /// Item and amount pairs for one unit. The placeholders "$nails" and "$metal" are
            /// resolved per hull by ItemFor.
            /// </summary>
            internal ShipKit.Need[] Cost = new ShipKit.Need[0];

            /// <summary>
            /// Measure multiplies Health across every used part. Of Speed and Turn, it reads only
            /// the Sail slot's Speed and Turn and the Rudder slot's Turn; the same values on other
            /// parts have no effect.
            /// </summary>
            internal float Health = 1f;
            internal float Speed = 1f;
            internal float Turn = 1f;
            /// <summary>
            /// -1 leaves the bitfield alone. A value of 0 or more sets that bit when the part is
            /// used.
            /// </summary>
            internal int Bit = -1;
        }

        /// <summary>
        /// Measure, RefitProblem and VanillaFit branch on Planks, Cargo, Benches, Sail, Rudder and
        /// Side. Units always come from the slot and part, never from the kind.
        /// </summary>
        internal enum Kind
        {
            Planks,
            Reinforce,
            Deck,
            Mast,
            Sail,
            Rudder,
            Rails,
            Cargo,
            Benches,
            Bow,
            Side
        }

        internal sealed class Slot
        {
            internal Kind Kind;
            internal string Key;
            /// <summary>
            /// Used for a part whose Units is -1. A part with its own Units of 0 or more overrides
            /// this count.
            /// </summary>
            internal int Units = 1;
            /// <summary>
            /// A plan stores an index into this array. PartOf, Units and ReadPlan clamp that index
            /// into range.
            /// </summary>
            internal Part[] Options;
            /// <summary>
            /// The index Defaults gives this slot in a new plan.
            /// </summary>
            internal int Default;
            internal int Needs = -1;     // a slot that has to be finished first
            internal int Side;           // -1 port, 1 starboard, 0 either
        }

        internal sealed class Hull
        {
            /// <summary>
            /// Written into plan, fit and design text and looked up by HullById. HullById returns
            /// the first match, so each hull needs its own Id to be reachable.
            /// </summary>
            internal int Id;
            internal string Key;
            /// <summary>
            /// Longship and Knarr share "VikingShip", so HullForPrefab alone always yields Longship
            /// for that prefab. HullFor prefers the hull the text names.
            /// </summary>
            internal string ShipPrefab;
            /// <summary>
            /// The weight ceiling. Launch and refit are refused above it, and Load is Weight
            /// divided by this.
            /// </summary>
            internal float Limit;
            /// <summary>
            /// The global key that must be set before Locked lets this hull be chosen. BossName is
            /// localized into the lock message.
            /// </summary>
            internal string Boss;
            internal string BossName;
            internal int Level;
            /// <summary>
            /// These replace "$nails" and "$metal" in part costs on this hull.
            /// </summary>
            internal string Nails;
            internal string Metal;
            /// <summary>
            /// Applies only to parts marked Half, so for example the Karve's 0.5 halves those
            /// parts' costs.
            /// </summary>
            internal float CostFactor = 1f;
            internal float Speed = 1f;
            internal float Turn = 1f;
            internal float Draft;
            internal float Depth;
            internal float MastHeight;
            internal int Ribs;
            internal Slot[] Slots;
            /// <summary>
            /// Starting sizes. MeasureHull overwrites them when the measured box passes its checks.
            /// </summary>
            internal float Length;
            internal float Beam;
            /// <summary>
            /// Read from the prefab's WearNTear. Measure falls back to 1000 while this is still 0.
            /// </summary>
            internal float BaseHealth;
            /// <summary>
            /// The ship container's height and width, as read by MeasureHull.
            /// </summary>
            internal int BaseRows;
            internal int BaseColumns;
            /// <summary>
            /// Added to Stats.Rows regardless of which parts are chosen.
            /// </summary>
            internal int ExtraRows;
            /// <summary>
            /// WriteBits writes storage rows from cargo holds only on hulls with this set.
            /// </summary>
            internal bool KitRows;

            /// <summary>
            /// Every hull lists its planking as slot 0. Strakes is a quarter of the plank count, at
            /// least 1: 24 planks give 6 and 8 give 2.
            /// </summary>
            internal int Planks { get { return Slots[0].Units; } }
            internal int Strakes { get { return Mathf.Max(1, Slots[0].Units / 4); } }
        }

        internal sealed class Plan
        {
            internal Hull Hull;
            /// <summary>
            /// Choice holds one option index per slot and Done holds the units laid per slot. Both
            /// match the length of Hull.Slots.
            /// </summary>
            internal int[] Choice;
            internal int[] Done;
        }

        // --- parts ---------------------------------------------------------------

        private static readonly Part PlankWood = new Part
        {
            Key = "plank_wood", Weight = 2f,
            Cost = N("Wood", 4, "Resin", 2, "$nails", 2),
            Health = 0.8f
        };
        /// <summary>
        /// Leaves Health at 1, so it neither weakens nor strengthens the hull.
        /// </summary>
        private static readonly Part PlankFine = new Part
        {
            Key = "plank_fine", Weight = 2f,
            Cost = N("FineWood", 3, "$nails", 2)
        };
        private static readonly Part PlankBark = new Part
        {
            Key = "plank_bark", Weight = 2.5f,
            Cost = N("ElderBark", 3, "$nails", 2), Health = 1.2f
        };

        /// <summary>
        /// Zero units mean SlotDone is true at once, and Measure and WriteBits skip the slot, so
        /// choosing None costs nothing and adds nothing.
        /// </summary>
        private static readonly Part ReinforceNone = new Part { Key = "reinforce_none", Units = 0 };
        /// <summary>
        /// PerPlank and Half together: on the Longship, with 24 planks and factor 1, this adds
        /// 0.5*24 = 12 weight and costs 20 Iron and 10 IronNails. On the Karve, factor 0.5, it
        /// costs 10 Iron and 5 IronNails and adds 0.5*12 = 6 weight.
        /// </summary>
        private static readonly Part ReinforceIron = new Part
        {
            Key = "reinforce_iron", Weight = 0.5f, PerPlank = true, Half = true,
            Cost = N("Iron", 20, "IronNails", 10), Health = 1.5f, Guard = 0.2f,
            Bit = 7, Level = 30
        };
        private static readonly Part ReinforceKraken = new Part
        {
            Key = "reinforce_kraken", Weight = 0.3f, PerPlank = true, Half = true,
            Cost = N("MP_KrakenPlate", 6, "Chitin", 10), Health = 2f, Guard = 0.35f,
            Bit = 8, Level = 50, Item = "MP_KrakenPlate"
        };

        private static readonly Part DeckPlain = new Part
        {
            Key = "deck_plain", Weight = 3f,
            Cost = N("Wood", 4, "Resin", 2)
        };
        private static readonly Part DeckFine = new Part
        {
            Key = "deck_fine", Weight = 2.5f,
            Cost = N("FineWood", 3)
        };

        private static readonly Part MastFixed = new Part
        {
            Key = "mast_fixed", Weight = 5f,
            Cost = N("FineWood", 6)
        };
        /// <summary>
        /// Bit 0. When no fitted part sets it, WriteBits also clears the low bit of "MP_lsu_flags".
        /// </summary>
        private static readonly Part MastHinged = new Part
        {
            Key = "mast_hinged", Weight = 6f,
            Cost = N("FineWood", 10, "IronNails", 10),
            Bit = 0, Kit = true, Level = 15
        };

        /// <summary>
        /// Alone it gives 0.94 speed and 1.15 turn, before load, rudder and hull multipliers.
        /// </summary>
        private static readonly Part SailLight = new Part
        {
            Key = "sail_light", Weight = 3f,
            Cost = N("DeerHide", 6, "Resin", 2),
            Speed = 0.94f, Turn = 1.15f
        };
        private static readonly Part SailSquare = new Part
        {
            Key = "sail_square", Weight = 5f,
            Cost = N("DeerHide", 10, "Resin", 4)
        };
        private static readonly Part SailTarred = new Part
        {
            Key = "sail_tarred", Weight = 5f,
            Cost = N("MP_KrakenInk", 8, "DeerHide", 10, "Resin", 4),
            Speed = 1.12f, Bit = 9, Level = 20, Item = "MP_KrakenInk"
        };
        private static readonly Part SailWar = new Part
        {
            Key = "sail_war", Weight = 8f,
            Cost = N("LinenThread", 10, "DeerHide", 10),
            Speed = 1.06f, Turn = 0.92f
        };
        /// <summary>
        /// Boss is set, so Locked refuses this sail until that global key exists, unless the player
        /// has the no-cost cheat.
        /// </summary>
        internal static readonly Part SailWool = new Part
        {
            Key = "sail_wool", Weight = 6f,
            Cost = N("WolfPelt", 4, "DeerHide", 6, "Resin", 4),
            Turn = 0.98f, Boss = "defeated_bonemass", BossName = "$enemy_bonemass"
        };
        internal static readonly Part SailLinen = new Part
        {
            Key = "sail_linen", Weight = 3f,
            Cost = N("LinenThread", 12, "DeerHide", 4),
            Speed = 1.02f, Turn = 1.08f, Boss = "defeated_dragon", BossName = "$enemy_dragon"
        };
        internal static readonly Part SailStorm = new Part
        {
            Key = "sail_storm", Weight = 9f,
            Cost = N("LoxPelt", 4, "LinenThread", 10, "Iron", 4),
            Speed = 0.97f, Turn = 0.96f, Boss = "defeated_goblinking", BossName = "$enemy_goblinking"
        };

        private static readonly Part RudderOar = new Part
        {
            Key = "rudder_oar", Weight = 2f,
            Cost = N("FineWood", 4)
        };
        private static readonly Part MastPole = new Part
        {
            Key = "mast_pole", Weight = 3f,
            Cost = N("Wood", 6, "$nails", 2)
        };
        private static readonly Part RudderPaddle = new Part
        {
            Key = "rudder_paddle", Weight = 1.5f,
            Cost = N("Wood", 4)
        };
        private static readonly Part PlankLashed = new Part
        {
            Key = "plank_lashed", Weight = 2f,
            Cost = N("Wood", 3, "Resin", 1, "$nails", 1),
            Health = 0.8f
        };
        private static readonly Part RudderWide = new Part
        {
            Key = "rudder_wide", Weight = 4f,
            Cost = N("FineWood", 6, "$metal", 2), Turn = 1.12f
        };

        private static readonly Part RailsBare = new Part { Key = "rails_bare", Units = 0 };
        private static readonly Part RailsShields = new Part
        {
            Key = "rails_shields", Weight = 6f,
            Cost = N("Iron", 10, "FineWood", 10),
            Bit = 4, Kit = true, Level = 30
        };

        private static readonly Part CargoEmpty = new Part { Key = "cargo_empty", Units = 0 };
        /// <summary>
        /// Rows 1 adds a storage row. WriteBits counts each hold toward the "MP_lsu_store" rows on
        /// KitRows hulls.
        /// </summary>
        private static readonly Part CargoHold = new Part
        {
            Key = "cargo_hold", Weight = 3f, Half = true,
            Cost = N("FineWood", 10, "$nails", 10),
            Rows = 1, Level = 20
        };
        /// <summary>
        /// HasStores looks for this exact part on a fitted ship.
        /// </summary>
        internal static readonly Part CargoStores = new Part
        {
            Key = "cargo_stores", Weight = 4f, Half = true,
            Cost = N("FineWood", 8, "Resin", 6, "$nails", 4),
            Level = 10
        };
        private static readonly Part CargoChest = new Part
        {
            Key = "cargo_chest", Weight = 5f, Half = true,
            Cost = N("FineWood", 20, "Chitin", 6, "MP_Pearl", 2),
            Rows = 1, Bit = 10, Level = 45, Item = "MP_Pearl"
        };

        private static readonly Part BenchesNone = new Part { Key = "benches_0", Units = 0 };
        /// <summary>
        /// Units 2 overrides the slot's count, so this part adds 2*2 = 4 weight and 2 seats, and
        /// laying both units costs 8 Wood.
        /// </summary>
        private static readonly Part BenchesTwo = new Part
        {
            Key = "benches_2", Units = 2, Weight = 2f,
            Cost = N("Wood", 4)
        };
        private static readonly Part BenchesFour = new Part
        {
            Key = "benches_4", Units = 4, Weight = 2f,
            Cost = N("Wood", 4)
        };

        private static readonly Part BowNone = new Part { Key = "bow_none", Units = 0 };
        /// <summary>
        /// BowDragon also sets bit 12, so either part sets the same flag.
        /// </summary>
        private static readonly Part BowRam = new Part
        {
            Key = "bow_ram", Weight = 8f, Half = true,
            Cost = N("Iron", 20, "RoundLog", 10),
            Bit = 12, Mount = 1
        };
        private static readonly Part BowBallista = new Part
        {
            Key = "bow_ballista", Weight = 6f, Half = true,
            Cost = N("Iron", 10, "FineWood", 10, "DeerHide", 4),
            Bit = 11, Mount = 2
        };
        private static readonly Part SideNone = new Part { Key = "side_none", Units = 0 };
        private static readonly Part SideBallista = new Part
        {
            Key = "side_ballista", Weight = 6f, Half = true,
            Cost = N("Iron", 10, "FineWood", 10, "DeerHide", 4),
            Mount = 2
        };
        private static readonly Part SideHook = new Part
        {
            Key = "side_hook", Weight = 2f, Half = true,
            Cost = N("Iron", 6, "Chain", 2),
            Mount = 3
        };
        private static readonly Part BowHarpoon = new Part
        {
            Key = "bow_harpoon", Weight = 5f, Half = true,
            Cost = N("Iron", 12, "FineWood", 8, "Chain", 2, "LeatherScraps", 6),
            Mount = 4, Arms = true
        };
        private static readonly Part SideHarpoon = new Part
        {
            Key = "side_harpoon", Weight = 5f, Half = true,
            Cost = N("Iron", 12, "FineWood", 8, "Chain", 2, "LeatherScraps", 6),
            Mount = 4, Arms = true
        };
        private static readonly Part BowSling = new Part
        {
            Key = "bow_sling", Weight = 6f, Half = true,
            Cost = N("FineWood", 14, "Iron", 6, "LinenThread", 8, "Tar", 6),
            Mount = 5, Arms = true
        };
        private static readonly Part SideSling = new Part
        {
            Key = "side_sling", Weight = 6f, Half = true,
            Cost = N("FineWood", 14, "Iron", 6, "LinenThread", 8, "Tar", 6),
            Mount = 5, Arms = true
        };
        private static readonly Part BowDragon = new Part
        {
            Key = "bow_dragon", Weight = 9f, Half = true,
            Cost = N("Iron", 20, "RoundLog", 10, "FineWood", 10, "TrophyDragonQueen", 1),
            Bit = 12, Mount = 7, Arms = true
        };
        private static readonly Part SideHorn = new Part
        {
            Key = "side_horn", Weight = 2f, Half = true,
            Cost = N("FineWood", 8, "Bronze", 4, "LeatherScraps", 6),
            Mount = 8, Arms = true
        };
        /// <summary>
        /// Mount 6 is not counted in Stats.Mounts, but Arms still gates it.
        /// </summary>
        private static readonly Part RailsWall = new Part
        {
            Key = "rails_wall", Weight = 10f,
            Cost = N("FineWood", 20, "Iron", 10, "Resin", 10),
            Mount = 6, Arms = true
        };

        // --- hulls ---------------------------------------------------------------

        internal static readonly Hull Skiff = new Hull
        {
            Id = 3, Key = "skiff", ShipPrefab = "MP_Skiff",
            Limit = 40f, Boss = "defeated_eikthyr", BossName = "$enemy_eikthyr", Level = 0,
            Nails = "LeatherScraps", Metal = "Flint",
            Draft = 0.8f, Depth = 1.1f, MastHeight = 6f, Ribs = 4,
            Length = 9f, Beam = 3f,
            CostFactor = 0.5f,
            Slots = new[]
            {
                new Slot
                {
                    // Slot indices in Needs refer to positions in this array. Reinforce and deck
                    // wait on the planks at 0, and everything after waits on the deck at 2. Locked
                    // refuses this hull while Vehicles is off.
                    Kind = Kind.Planks, Key = "planks", Units = 8,
                    Options = new[] { PlankLashed }
                },
                new Slot
                {
                    Kind = Kind.Reinforce, Key = "reinforce",
                    Options = new[] { ReinforceNone }, Needs = 0
                },
                new Slot
                {
                    Kind = Kind.Deck, Key = "deck", Units = 1,
                    Options = new[] { DeckPlain }, Needs = 0
                },
                new Slot
                {
                    Kind = Kind.Mast, Key = "mast",
                    Options = new[] { MastPole }, Needs = 2
                },
                new Slot
                {
                    Kind = Kind.Sail, Key = "sail",
                    Options = new[] { SailLight, SailSquare, SailWool, SailLinen }, Needs = 2
                },
                new Slot
                {
                    Kind = Kind.Rudder, Key = "rudder",
                    Options = new[] { RudderPaddle, RudderOar }, Needs = 2
                },
                new Slot
                {
                    Kind = Kind.Benches, Key = "benches",
                    Options = new[] { BenchesNone, BenchesTwo }, Needs = 2
                },
                new Slot
                {
                    Kind = Kind.Bow, Key = "bow",
                    Options = new[] { BowNone, BowHarpoon }, Needs = 2
                }
            }
        };

        /// <summary>
        /// CostFactor 0.5 halves every Half part's cost on this hull.
        /// </summary>
        internal static readonly Hull Karve = new Hull
        {
            Id = 1, Key = "karve", ShipPrefab = "Karve",
            Limit = 60f, Boss = "defeated_gdking", BossName = "$enemy_gdking", Level = 0,
            Nails = "BronzeNails", Metal = "Bronze",
            Draft = 0.9f, Depth = 1.2f, MastHeight = 7f, Ribs = 5, Length = 9f, Beam = 3f,
            CostFactor = 0.5f,
            Slots = new[]
            {
                new Slot
                {
                    // Default 1 starts a new plan with PlankFine, which is 12 planks of weight 2,
                    // or 24 weight.
                    Kind = Kind.Planks, Key = "planks", Units = 12,
                    Options = new[] { PlankWood, PlankFine }, Default = 1
                },
                new Slot
                {
                    Kind = Kind.Reinforce, Key = "reinforce",
                    Options = new[] { ReinforceNone, ReinforceIron, ReinforceKraken }, Needs = 0
                },
                new Slot
                {
                    Kind = Kind.Deck, Key = "deck", Units = 2,
                    Options = new[] { DeckPlain, DeckFine }, Needs = 0
                },
                new Slot
                {
                    Kind = Kind.Mast, Key = "mast",
                    Options = new[] { MastFixed }, Needs = 2
                },
                new Slot
                {
                    Kind = Kind.Sail, Key = "sail",
                    Options = new[] { SailLight, SailSquare, SailTarred, SailWool, SailLinen },
                    Needs = 2, Default = 1
                },
                new Slot
                {
                    Kind = Kind.Rudder, Key = "rudder",
                    Options = new[] { RudderOar, RudderWide }, Needs = 2
                },
                new Slot
                {
                    Kind = Kind.Cargo, Key = "cargo",
                    Options = new[] { CargoEmpty, CargoHold, CargoStores }, Needs = 2
                },
                new Slot
                {
                    Kind = Kind.Benches, Key = "benches",
                    Options = new[] { BenchesNone, BenchesTwo }, Needs = 2
                },
                new Slot
                {
                    Kind = Kind.Bow, Key = "bow",
                    Options = new[] { BowNone, BowRam, BowBallista, BowHarpoon, BowSling, BowDragon },
                    Needs = 2
                }
            }
        };

        /// <summary>
        /// KitRows lets cargo holds raise the kit storage rows. The port and starboard slots are
        /// the only Side slots, and VanillaFit leaves both at their defaults.
        /// </summary>
        internal static readonly Hull Longship = new Hull
        {
            Id = 2, Key = "longship", ShipPrefab = "VikingShip",
            Limit = 140f, Boss = "defeated_bonemass", BossName = "$enemy_bonemass", Level = 20,
            Nails = "IronNails", Metal = "Iron",
            Draft = 1.3f, Depth = 1.6f, MastHeight = 10f, Ribs = 9,
            Length = 17f, Beam = 4.5f, KitRows = true,
            Slots = new[]
            {
                new Slot
                {
                    // With PlankBark, 24 planks come to 2.5*24 = 60 weight and multiply health by
                    // 1.2.
                    Kind = Kind.Planks, Key = "planks", Units = 24,
                    Options = new[] { PlankWood, PlankFine, PlankBark }, Default = 1
                },
                new Slot
                {
                    Kind = Kind.Reinforce, Key = "reinforce",
                    Options = new[] { ReinforceNone, ReinforceIron, ReinforceKraken }, Needs = 0
                },
                new Slot
                {
                    Kind = Kind.Deck, Key = "deck", Units = 4,
                    Options = new[] { DeckPlain, DeckFine }, Needs = 0
                },
                new Slot
                {
                    Kind = Kind.Mast, Key = "mast",
                    Options = new[] { MastFixed, MastHinged }, Needs = 2
                },
                new Slot
                {
                    Kind = Kind.Sail, Key = "sail",
                    Options = new[] { SailLight, SailSquare, SailTarred, SailWar, SailWool, SailLinen, SailStorm },
                    Needs = 2, Default = 1
                },
                new Slot
                {
                    Kind = Kind.Rudder, Key = "rudder",
                    Options = new[] { RudderOar, RudderWide }, Needs = 2
                },
                new Slot
                {
                    Kind = Kind.Rails, Key = "rails",
                    Options = new[] { RailsBare, RailsShields, RailsWall }, Needs = 2
                },
                new Slot
                {
                    Kind = Kind.Cargo, Key = "cargo1",
                    Options = new[] { CargoEmpty, CargoHold, CargoChest, CargoStores }, Needs = 2
                },
                new Slot
                {
                    Kind = Kind.Cargo, Key = "cargo2",
                    Options = new[] { CargoEmpty, CargoHold, CargoChest, CargoStores }, Needs = 2
                },
                new Slot
                {
                    Kind = Kind.Cargo, Key = "cargo3",
                    Options = new[] { CargoEmpty, CargoHold, CargoChest, CargoStores }, Needs = 2
                },
                new Slot
                {
                    Kind = Kind.Benches, Key = "benches",
                    Options = new[] { BenchesNone, BenchesTwo, BenchesFour }, Needs = 2
                },
                new Slot
                {
                    Kind = Kind.Bow, Key = "bow",
                    Options = new[] { BowNone, BowRam, BowBallista, BowHarpoon, BowSling, BowDragon },
                    Needs = 2
                },
                new Slot
                {
                    Kind = Kind.Side, Key = "port", Side = -1,
                    Options = new[] { SideNone, SideBallista, SideHook, SideHarpoon, SideSling, SideHorn },
                    Needs = 2
                },
                new Slot
                {
                    Kind = Kind.Side, Key = "starboard", Side = 1,
                    Options = new[] { SideNone, SideBallista, SideHook, SideHarpoon, SideSling, SideHorn },
                    Needs = 2
                }
            }
        };

        /// <summary>
        /// Shares the "VikingShip" prefab with Longship, so a Knarr is known only by the hull id in
        /// its fit text. Speed 0.92 and Turn 0.85 scale every stat Measure gives.
        /// </summary>
        internal static readonly Hull Knarr = new Hull
        {
            Id = 4, Key = "knarr", ShipPrefab = "VikingShip",
            Limit = 220f, Boss = "defeated_dragon", BossName = "$enemy_dragon", Level = 30,
            Nails = "IronNails", Metal = "Iron",
            Draft = 1.4f, Depth = 1.7f, MastHeight = 10f, Ribs = 9,
            Length = 17f, Beam = 4.5f,
            Speed = 0.92f, Turn = 0.85f, ExtraRows = 3,
            Slots = new[]
            {
                new Slot
                {
                    // 28 planks, so PerPlank reinforcement weighs 28 times its per-plank weight
                    // here.
                    Kind = Kind.Planks, Key = "planks", Units = 28,
                    Options = new[] { PlankWood, PlankFine, PlankBark }, Default = 1
                },
                new Slot
                {
                    Kind = Kind.Reinforce, Key = "reinforce",
                    Options = new[] { ReinforceNone, ReinforceIron, ReinforceKraken }, Needs = 0
                },
                new Slot
                {
                    Kind = Kind.Deck, Key = "deck", Units = 3,
                    Options = new[] { DeckPlain, DeckFine }, Needs = 0
                },
                new Slot
                {
                    Kind = Kind.Mast, Key = "mast",
                    Options = new[] { MastFixed, MastHinged }, Needs = 2
                },
                new Slot
                {
                    Kind = Kind.Sail, Key = "sail",
                    Options = new[] { SailLight, SailSquare, SailTarred, SailWar, SailWool, SailLinen, SailStorm },
                    Needs = 2, Default = 1
                },
                new Slot
                {
                    Kind = Kind.Rudder, Key = "rudder",
                    Options = new[] { RudderOar, RudderWide }, Needs = 2
                },
                new Slot
                {
                    Kind = Kind.Rails, Key = "rails",
                    Options = new[] { RailsBare, RailsShields }, Needs = 2
                },
                new Slot
                {
                    Kind = Kind.Cargo, Key = "cargo1",
                    Options = new[] { CargoEmpty, CargoHold, CargoChest, CargoStores }, Needs = 2
                },
                new Slot
                {
                    Kind = Kind.Cargo, Key = "cargo2",
                    Options = new[] { CargoEmpty, CargoHold, CargoChest, CargoStores }, Needs = 2
                },
                new Slot
                {
                    Kind = Kind.Cargo, Key = "cargo3",
                    Options = new[] { CargoEmpty, CargoHold, CargoChest, CargoStores }, Needs = 2
                },
                new Slot
                {
                    Kind = Kind.Benches, Key = "benches",
                    Options = new[] { BenchesNone, BenchesTwo, BenchesFour }, Needs = 2
                },
                new Slot
                {
                    Kind = Kind.Bow, Key = "bow",
                    Options = new[] { BowNone, BowRam, BowBallista, BowHarpoon }, Needs = 2
                }
            }
        };

        /// <summary>
        /// HullById and HullForPrefab search in this order, and Register measures every entry.
        /// </summary>
        internal static readonly Hull[] Hulls = { Skiff, Karve, Longship, Knarr };

        /// <summary>
        /// Reads alternating name and amount: N("Wood", 4, "Resin", 2) gives two Needs. A trailing
        /// unpaired value is dropped, and values of the wrong type throw at the cast.
        /// </summary>
        private static ShipKit.Need[] N(params object[] pairs)
        {
            List<ShipKit.Need> list = new List<ShipKit.Need>();
            for (int i = 0; i + 1 < pairs.Length; i += 2)
            {
                list.Add(new ShipKit.Need((string)pairs[i], (int)pairs[i + 1]));
            }
            return list.ToArray();
        }

        /// <summary>
        /// Returns null for an id no hull has. ReadPlan then returns null as well.
        /// </summary>
        internal static Hull HullById(int id)
        {
            for (int i = 0; i < Hulls.Length; i++)
            {
                if (Hulls[i].Id == id) return Hulls[i];
            }
            return null;
        }

        /// <summary>
        /// When the fitted hull already uses this prefab it wins; this is how a Knarr stays a Knarr
        /// on the shared VikingShip prefab.
        /// </summary>
        internal static Hull HullFor(string prefab, Hull fitted)
        {
            if (fitted != null && fitted.ShipPrefab == prefab) return fitted;
            return HullForPrefab(prefab);
        }

        internal static Hull HullForPrefab(string prefab)
        {
            for (int i = 0; i < Hulls.Length; i++)
            {
                if (Hulls[i].ShipPrefab == prefab) return Hulls[i];
            }
            return null;
        }

        // -------------------------------------------------------------------------
        //  Pieces and the yards
        // -------------------------------------------------------------------------
        private static readonly List<Piece> Pieces = new List<Piece>();
        /// <summary>
        /// Add ignores null and repeats, so each yard is listed once.
        /// </summary>
        private static readonly List<ShipyardPiece> Yards = new List<ShipyardPiece>();
        /// <summary>
        /// Set before any work, so a second call, or a call after a failed one, does nothing.
        /// </summary>
        private static bool _registered;

        /// <summary>
        /// The value Register writes here is the longest hull's length plus 3 m: 17 m gives 20.
        /// </summary>
        internal static float SlipLength = 20f;
        internal static float LongestHull = 17f;

        internal static void Add(ShipyardPiece yard)
        {
            if (yard != null && !Yards.Contains(yard)) Yards.Add(yard);
        }

        internal static void Remove(ShipyardPiece yard)
        {
            Yards.Remove(yard);
        }

        /// <summary>
        /// Measures first, so the slipway is sized from measured lengths. It then clones a log pole
        /// into the yard piece, registers it on the hammer, and subscribes Apply so the piece
        /// follows the config.
        /// </summary>
        internal static void Register()
        {
            if (_registered) return;
            _registered = true;

            try
            {
                // Must run before the loop below, because MeasureHull can change Length.
                for (int i = 0; i < Hulls.Length; i++) MeasureHull(Hulls[i]);

                float longest = 0f;
                for (int i = 0; i < Hulls.Length; i++) longest = Mathf.Max(longest, Hulls[i].Length);
                SlipLength = longest + 3f;
                LongestHull = longest;

                // Falls back to "wood_pole2" when "wood_pole_log_4" is missing.
                GameObject prefab = PrefabManager.Instance.GetPrefab("wood_pole_log_4") != null
                    ? PrefabManager.Instance.CreateClonedPrefab(PrefabName, "wood_pole_log_4")
                    : null;
                if (prefab == null && PrefabManager.Instance.GetPrefab("wood_pole2") != null)
                {
                    prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, "wood_pole2");
                }
                // The clone must carry a Piece for the build menu to show it. Otherwise
                // registration stops here, without hooking Apply.
                if (prefab == null || prefab.GetComponent<Piece>() == null)
                {
                    Plugin.Log.LogWarning("The Shipyard could not be built from the game's log pole, so it stays out of the build menu this session. Nothing else in CysaRa is affected.");
                    return;
                }
                // The slipway frame is laid along the log, long enough for the longest hull.
                ShipyardFrame.Slipway(prefab.transform, SlipLength);
                // Attaching this component to the prefab means every yard built from it gets
                // ShipyardPiece.
                prefab.AddComponent<ShipyardPiece>();

                PieceConfig pc = new PieceConfig();
                pc.Name = Loc.Token("shipyard_piece_name");
                pc.Description = Loc.Token("shipyard_piece_desc");
                pc.PieceTable = PieceTables.Hammer;
                pc.Category = PieceCategories.Misc;
                pc.CraftingStation = CraftingStations.Workbench;
                pc.Requirements = new[]
                {
                    new RequirementConfig { Item = "Wood", Amount = 30, Recover = true },
                    new RequirementConfig { Item = "RoundLog", Amount = 8, Recover = true },
                    new RequirementConfig { Item = "Resin", Amount = 6, Recover = true }
                };

                // Only a piece the manager accepted is kept for Apply to toggle.
                CustomPiece piece = new CustomPiece(prefab, false, pc);
                if (PieceManager.Instance.AddPiece(piece) && piece.Piece != null)
                {
                    Pieces.Add(piece.Piece);
                    Plugin.Log.LogInfo("Registered the Shipyard. Karve hull " +
                        Karve.Length.ToString("0.0", CultureInfo.InvariantCulture) + " by " +
                        Karve.Beam.ToString("0.0", CultureInfo.InvariantCulture) + " m, longship hull " +
                        Longship.Length.ToString("0.0", CultureInfo.InvariantCulture) + " by " +
                        Longship.Beam.ToString("0.0", CultureInfo.InvariantCulture) + " m.");
                }

                // Apply runs on config changes, after pieces register, and once now, so the
                // piece's enabled state always matches On.
                ConfigSync.Changed += Apply;
                PieceManager.OnPiecesRegistered += Apply;
                Apply();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not make the Shipyard, so it is unavailable this session. " + e.Message);
            }
        }

        /// <summary>
        /// Shows or hides the yard in the build menu and closes an open panel when the yard is
        /// switched off.
        /// </summary>
        internal static void Apply()
        {
            for (int i = 0; i < Pieces.Count; i++)
            {
                if (Pieces[i] != null) Pieces[i].m_enabled = On;
            }
            if (!On && ShipyardPanel.IsOpen) ShipyardPanel.Close();
        }

        // Reads the ship's health, the size of her hold, and how long and wide her hull is.
        private static void MeasureHull(Hull hull)
        {
            // A hull whose prefab or Ship is missing keeps its written sizes and has BaseHealth 0.
            GameObject prefab = PrefabManager.Instance.GetPrefab(hull.ShipPrefab);
            Ship ship = prefab != null ? prefab.GetComponent<Ship>() : null;
            if (ship == null) return;

            WearNTear wnt = prefab.GetComponent<WearNTear>();
            if (wnt != null) hull.BaseHealth = wnt.m_health;

            // Searches inactive children too, since the ship's container may be disabled on the
            // prefab.
            Container container = prefab.GetComponentInChildren<Container>(true);
            if (container != null)
            {
                hull.BaseRows = container.m_height;
                hull.BaseColumns = container.m_width;
            }

            Bounds bounds;
            // Boxes the hull without the mast, the sail, or any transform whose name starts with
            // "MP_". Area is width times length, or 0 when no box is found.
            float area = ShipBook.HullBox(prefab.transform, ship.m_mastObject, ship.m_sailObject,
                t => t.name.StartsWith("MP_", StringComparison.Ordinal), out bounds)
                ? bounds.size.x * bounds.size.z
                : 0f;
            Plugin.Log.LogInfo("Shipyard measured the " + hull.Key + " hull on " + hull.ShipPrefab + ": " +
                bounds.size.z.ToString("0.0", CultureInfo.InvariantCulture) + " long, " +
                bounds.size.x.ToString("0.0", CultureInfo.InvariantCulture) + " wide, front " +
                bounds.max.z.ToString("0.0", CultureInfo.InvariantCulture) + ", back " +
                bounds.min.z.ToString("0.0", CultureInfo.InvariantCulture) + ", top " +
                bounds.max.y.ToString("0.0", CultureInfo.InvariantCulture) + ".");

            // A box that is too small or too long means the search caught something that is not
            // hull, so the hull keeps the length it was given.
            if (area > 4f && bounds.size.z > 3f && bounds.size.x > 1f && bounds.size.z < 60f)
            {
                hull.Length = bounds.size.z;
                // The beam is capped at 40% of the length: a 17 m box measured 8 m wide gives a
                // beam of min(8, 6.8) = 6.8.
                hull.Beam = Mathf.Min(bounds.size.x, bounds.size.z * 0.4f);
            }
        }

        /// <summary>
        /// True when t is top's own transform or lies anywhere beneath it. A null top gives false.
        /// </summary>
        private static bool Under(Transform t, GameObject top)
        {
            if (top == null) return false;
            while (t != null)
            {
                if (t == top.transform) return true;
                t = t.parent;
            }
            return false;
        }

        // -------------------------------------------------------------------------
        //  Reading a plan and working out what the ship comes to
        // -------------------------------------------------------------------------
        internal static int Units(Hull hull, int slot, int choice)
        {
            // Out-of-range choices are clamped rather than thrown on: a choice of 9 on a
            // two-option slot reads option 1.
            Slot s = hull.Slots[slot];
            Part part = s.Options[Mathf.Clamp(choice, 0, s.Options.Length - 1)];
            // For example, BenchesTwo gives 2, BenchesNone gives 0, and PlankWood on the Karve
            // falls through to the slot's 12.
            return part.Units >= 0 ? part.Units : s.Units;
        }

        internal static Part PartOf(Hull hull, int slot, int choice)
        {
            Slot s = hull.Slots[slot];
            return s.Options[Mathf.Clamp(choice, 0, s.Options.Length - 1)];
        }

        /// <summary>
        /// Returns a new array on each call, so callers can change it freely.
        /// </summary>
        internal static int[] Defaults(Hull hull)
        {
            int[] choice = new int[hull.Slots.Length];
            for (int i = 0; i < choice.Length; i++) choice[i] = hull.Slots[i].Default;
            return choice;
        }

        /// <summary>
        /// Produces "1|id|choices|done", for example "1|3|0,0,0,0,0,0,0,0|8,0,0,0,0,0,0,0" for a
        /// Skiff with its planks laid. The leading "1" is the format tag ReadPlan requires.
        /// </summary>
        internal static string WritePlan(Plan plan)
        {
            if (plan == null || plan.Hull == null) return "";
            return "1|" + plan.Hull.Id.ToString(CultureInfo.InvariantCulture) + "|" +
                Join(plan.Choice) + "|" + Join(plan.Done);
        }

        internal static Plan ReadPlan(string text)
        {
            // Empty text means no plan, which is how a yard with nothing laid down reads.
            if (string.IsNullOrEmpty(text)) return null;
            string[] bits = text.Split('|');
            int id;
            // At least three fields are required, so a design string, which has no done list,
            // reads with every Done at zero.
            if (bits.Length < 3 || bits[0] != "1" ||
                !int.TryParse(bits[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
            {
                return null;
            }
            Hull hull = HullById(id);
            if (hull == null) return null;

            // Starts from the defaults, so a short or partly unreadable choice list keeps default
            // options in the slots it does not cover.
            Plan plan = new Plan { Hull = hull, Choice = Defaults(hull), Done = new int[hull.Slots.Length] };
            ReadInts(bits[2], plan.Choice);
            if (bits.Length > 3) ReadInts(bits[3], plan.Done);
            for (int i = 0; i < hull.Slots.Length; i++)
            {
                // Clamps both arrays: a choice past the last option reads as the last option, and
                // Done cannot exceed the chosen part's units.
                plan.Choice[i] = Mathf.Clamp(plan.Choice[i], 0, hull.Slots[i].Options.Length - 1);
                plan.Done[i] = Mathf.Clamp(plan.Done[i], 0, Units(hull, i, plan.Choice[i]));
            }
            return plan;
        }

        /// <summary>
        /// The fourth field is "v" or "y" rather than a done list. ReadPlan cannot parse it as a
        /// number, so Done stays zero.
        /// </summary>
        internal static string WriteFit(Hull hull, int[] choice, bool vanilla)
        {
            return "1|" + hull.Id.ToString(CultureInfo.InvariantCulture) + "|" + Join(choice) +
                "|" + (vanilla ? "v" : "y");
        }

        internal static bool ReadFit(string text, out Hull hull, out int[] choice, out bool vanilla)
        {
            hull = null;
            choice = null;
            vanilla = false;
            Plan plan = ReadPlan(text);
            if (plan == null) return false;
            hull = plan.Hull;
            choice = plan.Choice;
            string[] bits = text.Split('|');
            // Only an exact "v" counts as vanilla. Any other fourth field, or none, reads as
            // false.
            vanilla = bits.Length > 3 && bits[3] == "v";
            return true;
        }

        /// <summary>
        /// Three fields only, with no done list, so a shared design never carries build progress.
        /// </summary>
        internal static string WriteDesign(Hull hull, int[] choice)
        {
            return "1|" + hull.Id.ToString(CultureInfo.InvariantCulture) + "|" + Join(choice);
        }

        /// <summary>
        /// Comma-separated, with invariant digits so every culture reads it back the same way. An
        /// empty array gives "".
        /// </summary>
        private static string Join(int[] values)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < values.Length; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(values[i].ToString(CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Entries that do not parse leave the existing value in place. Entries beyond the array's
        /// length are ignored.
        /// </summary>
        private static void ReadInts(string text, int[] into)
        {
            string[] bits = text.Split(',');
            for (int i = 0; i < bits.Length && i < into.Length; i++)
            {
                int v;
                if (int.TryParse(bits[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out v))
                    into[i] = v;
            }
        }

        /// <summary>
        /// True as soon as any unit has been laid. OpHull and OpDesign refuse to replace a plan
        /// that is already started.
        /// </summary>
        internal static bool AnyDone(Plan plan)
        {
            if (plan == null) return false;
            for (int i = 0; i < plan.Done.Length; i++) if (plan.Done[i] > 0) return true;
            return false;
        }

        /// <summary>
        /// A part with zero units counts as done from the start.
        /// </summary>
        internal static bool SlotDone(Plan plan, int slot)
        {
            return plan.Done[slot] >= Units(plan.Hull, slot, plan.Choice[slot]);
        }

        /// <summary>
        /// Follows the Needs chain recursively. For the Karve's mast (Needs 2), the deck at 2 must
        /// be finished, then the planks at 0, whose Needs is -1, end the chain. A Needs chain has
        /// to end at -1, since the recursion has no other stop.
        /// </summary>
        internal static bool Ready(Plan plan, int slot)
        {
            int after = plan.Hull.Slots[slot].Needs;
            if (after < 0) return true;
            return SlotDone(plan, after) && Ready(plan, after);
        }

        internal static bool Complete(Plan plan)
        {
            if (plan == null) return false;
            for (int i = 0; i < plan.Hull.Slots.Length; i++) if (!SlotDone(plan, i)) return false;
            return true;
        }

        /// <summary>
        /// Counts units over all slots. Skiff defaults come to 8+0+1+1+1+1+0+0 = 12, so with the
        /// planks done Progress is 8/12, about 0.67. A plan with no units at all reads as 1.
        /// </summary>
        internal static float Progress(Plan plan)
        {
            if (plan == null) return 0f;
            int total = 0;
            int done = 0;
            for (int i = 0; i < plan.Hull.Slots.Length; i++)
            {
                total += Units(plan.Hull, i, plan.Choice[i]);
                done += plan.Done[i];
            }
            return total > 0 ? Mathf.Clamp01((float)done / total) : 1f;
        }

        /// <summary>
        /// The lowest-index slot that is unfinished and whose prerequisites are done, or -1 when
        /// nothing can be worked on.
        /// </summary>
        internal static int NextSlot(Plan plan)
        {
            if (plan == null) return -1;
            for (int i = 0; i < plan.Hull.Slots.Length; i++)
            {
                if (!SlotDone(plan, i) && Ready(plan, i)) return i;
            }
            return -1;
        }

        /// <summary>
        /// Reads only a fitted ship's choices, and walks no further than the shorter of slots and
        /// choices.
        /// </summary>
        internal static bool HasStores(ShipyardShip fit)
        {
            if (fit == null || !fit.Fitted || fit.Hull == null || fit.Choice == null) return false;
            for (int i = 0; i < fit.Hull.Slots.Length && i < fit.Choice.Length; i++)
            {
                if (PartOf(fit.Hull, i, fit.Choice[i]) == CargoStores) return true;
            }
            return false;
        }

        /// <summary>
        /// Across all slots there may be at most 2 holds, 1 chest and 1 stores. A fourth cargo part
        /// of any kind trips one of these limits.
        /// </summary>
        internal static string CargoProblem(Hull hull, int[] choice)
        {
            int holds = 0;
            int chests = 0;
            int stores = 0;
            for (int i = 0; i < hull.Slots.Length; i++)
            {
                Part part = PartOf(hull, i, choice[i]);
                if (part == CargoHold) holds++;
                else if (part == CargoChest) chests++;
                else if (part == CargoStores) stores++;
            }
            if (holds > 2 || chests > 1 || stores > 1)
            {
                return Loc.T("shipyard_cargo_max");
            }
            return null;
        }

        internal struct Stats
        {
            internal float Weight;
            internal float Limit;
            internal float Load;
            internal float Speed;
            internal float Turn;
            internal float Health;
            internal float Guard;
            internal int HullPoints;
            internal int Rows;
            internal int Seats;
            internal bool Shields;
            internal int Mounts;
        }

        internal static Stats Measure(Hull hull, int[] choice)
        {
            // Sail speed and turn, rudder heading and health each start at 1. A hull without a
            // matching slot therefore keeps a factor of 1.
            Stats stats = new Stats();
            stats.Limit = hull.Limit;
            float speed = 1f;
            float turn = 1f;
            float heading = 1f;
            float health = 1f;
            for (int i = 0; i < hull.Slots.Length; i++)
            {
                Slot slot = hull.Slots[i];
                Part part = PartOf(hull, i, choice[i]);
                int units = Units(hull, i, choice[i]);
                // Zero-unit parts are skipped, so a None part adds no weight, health factor, rows,
                // bits or mount.
                if (units <= 0) continue;

                // Weight times units, times the plank count for PerPlank parts: Karve fine planks
                // give 2*12 = 24.
                stats.Weight += part.Weight * units * (part.PerPlank ? hull.Planks : 1);
                health *= part.Health;
                stats.Guard = Mathf.Max(stats.Guard, part.Guard);
                stats.Rows += part.Rows;
                if (slot.Kind == Kind.Benches) stats.Seats += units;
                if (slot.Kind == Kind.Sail)
                {
                    // The last Sail slot met sets both values. The loop does not multiply them.
                    speed = part.Speed;
                    turn = part.Turn;
                }
                if (slot.Kind == Kind.Rudder) heading = part.Turn;
                if (part == RailsShields) stats.Shields = true;
                if (part.Mount != 0 && part.Mount != 6) stats.Mounts++;
            }
            // Karve defaults weigh 24 planks + 6 deck + 5 mast + 5 sail + 2 rudder = 42, so Load
            // is 42/60 = 0.7.
            stats.Load = hull.Limit > 0f ? stats.Weight / hull.Limit : 0f;
            // For that Karve: WeightSpeed(0.7) = 1.06-0.24*0.2 = 1.012, times sail 1 and hull 1.
            stats.Speed = WeightSpeed(stats.Load) * speed * hull.Speed;
            // Turn multiplies the load factor, the sail's Turn, the rudder's Turn and the hull's
            // Turn. For the Karve that is 1.008*1*1*1.
            stats.Turn = WeightTurn(stats.Load) * turn * heading * hull.Turn;
            stats.Rows += hull.ExtraRows;
            stats.Health = health;
            // With BaseHealth 1000 and bark planks (1.2) plus iron (1.5), this gives 1800.
            stats.HullPoints = Mathf.RoundToInt((hull.BaseHealth > 0f ? hull.BaseHealth : 1000f) * health);
            return stats;
        }

        /// <summary>
        /// Flat at 1.06 up to half load, then falling 0.24 per unit of load: load 1.0 gives 0.94,
        /// and the floor of 0.8 is reached near load 1.58.
        /// </summary>
        internal static float WeightSpeed(float load)
        {
            return Mathf.Clamp(1.06f - 0.24f * Mathf.Max(0f, load - 0.5f), 0.8f, 1.06f);
        }

        /// <summary>
        /// Flat at 1.04 up to half load, then falling 0.16 per unit: load 1.0 gives 0.96, and the
        /// floor of 0.85 is reached near load 1.69.
        /// </summary>
        internal static float WeightTurn(float load)
        {
            return Mathf.Clamp(1.04f - 0.16f * Mathf.Max(0f, load - 0.5f), 0.85f, 1.04f);
        }

        // -------------------------------------------------------------------------
        //  Paying, and what is sold
        // -------------------------------------------------------------------------
        private static float Scale()
        {
            // Unset reads as 1. Otherwise the value is held to 0..3.
            return CostScale != null ? Mathf.Clamp(CostScale.Value, 0f, 3f) : 1f;
        }

        internal static bool Free { get { return Scale() <= 0f; } }

        /// <summary>
        /// On the Skiff, "$nails" becomes LeatherScraps and "$metal" becomes Flint. Other names
        /// pass through unchanged.
        /// </summary>
        private static string ItemFor(Hull hull, string item)
        {
            if (item == "$nails") return hull.Nails;
            if (item == "$metal") return hull.Metal;
            return item;
        }

        /// <summary>
        /// Returns prefab names with totals. Each per-unit amount is scaled and rounded first, with
        /// a minimum of 1, and then multiplied by count. At scale 0.1, Wood 4 rounds to 0 and is
        /// raised to 1, so 3 units cost 3 Wood.
        /// </summary>
        internal static List<KeyValuePair<string, int>> CostOf(Hull hull, Part part, int count)
        {
            List<KeyValuePair<string, int>> cost = new List<KeyValuePair<string, int>>();
            float scale = Scale();
            // Free or zero-count work returns an empty list, which Pay and Within treat as nothing
            // owed.
            if (scale <= 0f || count <= 0) return cost;
            float factor = part.Half ? hull.CostFactor : 1f;
            for (int i = 0; i < part.Cost.Length; i++)
            {
                int each = Mathf.Max(1, Mathf.RoundToInt(part.Cost[i].Amount * factor * scale));
                cost.Add(new KeyValuePair<string, int>(ItemFor(hull, part.Cost[i].Item), each * count));
            }
            return cost;
        }

        internal static ItemDrop.ItemData.SharedData Shared(string item)
        {
            // Null when ObjectDB is not ready or the name has no item prefab.
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            return drop != null && drop.m_itemData != null ? drop.m_itemData.m_shared : null;
        }

        internal static string Localize(string text)
        {
            return Localization.instance != null ? Localization.instance.Localize(text) : text;
        }

        /// <summary>
        /// How many units, up to most, the inventory covers. With Wood 4 per unit and 10 Wood held,
        /// the result is 10/4 = 2. Any unknown item makes it 0.
        /// </summary>
        internal static int Affordable(Player player, Hull hull, Part part, int most)
        {
            if (player == null || most <= 0) return 0;
            // Free building or the no-cost cheat allows the full amount without counting.
            if (Free || player.NoCostCheat()) return most;
            int allowed = most;
            foreach (KeyValuePair<string, int> need in CostOf(hull, part, 1))
            {
                ItemDrop.ItemData.SharedData shared = Shared(need.Key);
                if (shared == null) return 0;
                int each = Mathf.Max(1, need.Value);
                allowed = Mathf.Min(allowed, player.GetInventory().CountItems(shared.m_name, -1, true) / each);
            }
            return Mathf.Max(0, allowed);
        }

        /// <summary>
        /// Each entry reads "item held/needed", green when covered and red when short. Held counts
        /// are capped at 9999 for display, and unknown items show their raw name in red.
        /// </summary>
        internal static string CostLine(Player player, Hull hull, Part part, int count)
        {
            if (Free) return Loc.T("shipyard_free");
            List<string> bits = new List<string>();
            foreach (KeyValuePair<string, int> need in CostOf(hull, part, count))
            {
                ItemDrop.ItemData.SharedData shared = Shared(need.Key);
                if (shared == null)
                {
                    bits.Add("<color=#e88a7a>" + need.Key + " " + need.Value + "</color>");
                    continue;
                }
                int have = player != null ? player.GetInventory().CountItems(shared.m_name, -1, true) : 0;
                string colour = have >= need.Value ? "#9fd28a" : "#e88a7a";
                bits.Add("<color=" + colour + ">" + Localize(shared.m_name) + " " +
                    Mathf.Min(have, 9999) + "/" + need.Value + "</color>");
            }
            return string.Join(", ", bits.ToArray());
        }

        /// <summary>
        /// Checks every item before removing any, so a shortfall takes nothing. The player must not
        /// be null. On success, paid is the ledger "Item:count;Item:count" keyed by prefab name,
        /// which Within and GiveBack read back.
        /// </summary>
        internal static bool Pay(Player player, Hull hull, Part part, int count, out string paid)
        {
            paid = "";
            // Free, empty or cheated work succeeds with an empty ledger, so a refusal later has
            // nothing to return.
            if (Free || count <= 0 || player.NoCostCheat()) return true;
            List<KeyValuePair<string, int>> cost = CostOf(hull, part, count);
            List<string> missing = new List<string>();
            foreach (KeyValuePair<string, int> need in cost)
            {
                ItemDrop.ItemData.SharedData shared = Shared(need.Key);
                int have = shared != null ? player.GetInventory().CountItems(shared.m_name, -1, true) : 0;
                // Each missing entry shows how many more are needed: needing 10 while holding 4
                // shows 6.
                if (have < need.Value) missing.Add((shared != null ? Localize(shared.m_name) : need.Key) + " " + (need.Value - have));
            }
            if (missing.Count > 0)
            {
                ShipyardPanel.Say(Loc.T("shipyard_short", string.Join(", ", missing.ToArray())));
                return false;
            }
            StringBuilder record = new StringBuilder();
            foreach (KeyValuePair<string, int> need in cost)
            {
                ItemDrop.ItemData.SharedData shared = Shared(need.Key);
                player.GetInventory().RemoveItem(shared.m_name, need.Value, -1, true);
                if (record.Length > 0) record.Append(';');
                record.Append(need.Key).Append(':').Append(need.Value.ToString(CultureInfo.InvariantCulture));
            }
            paid = record.ToString();
            return true;
        }

        /// <summary>
        /// Returns a ledger to the player one stack at a time. Stacks that do not fit are dropped 1
        /// m above the player. Each item stops after 200 stacks.
        /// </summary>
        internal static void GiveBack(Player player, string paid)
        {
            if (player == null || string.IsNullOrEmpty(paid) || ObjectDB.instance == null) return;
            foreach (KeyValuePair<string, int> have in ShipKit.ReadPaid(paid))
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(have.Key);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null) continue;
                int left = have.Value;
                int safety = 0;
                while (left > 0 && safety++ < 200)
                {
                    // Gives at most one stack's worth at a time, and at least 1 even when the
                    // stack size reads 0.
                    int give = Mathf.Min(left, Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize));
                    if (!player.GetInventory().AddItem(prefab, give))
                    {
                        ItemDrop.ItemData spare = drop.m_itemData.Clone();
                        spare.m_stack = give;
                        ItemDrop.DropItem(spare, give, player.transform.position + Vector3.up,
                            Quaternion.identity);
                    }
                    left -= give;
                }
            }
        }

        /// <summary>
        /// Returns the first reason a part is unavailable, or null. The checks run in order:
        /// missing sea items, kit, arms, boss, then sailing level. A negative sailing level skips
        /// the level check, and the no-cost cheat passes the boss check.
        /// </summary>
        internal static string Locked(Player player, Part part)
        {
            if (!string.IsNullOrEmpty(part.Item) && Shared(part.Item) == null)
            {
                return Loc.T("shipyard_lock_sea");
            }
            foreach (ShipKit.Need need in part.Cost)
            {
                // Placeholder names starting with "$" are skipped, since they are resolved per
                // hull.
                if (!need.Item.StartsWith("$", StringComparison.Ordinal) && Shared(need.Item) == null)
                {
                    return Loc.T("shipyard_lock_sea");
                }
            }
            if (part.Kit && !ShipKit.On) return Loc.T("shipyard_lock_kit");
            if (part.Arms && !ShipArms.On) return Loc.T("shipyard_lock_arms");
            if (!string.IsNullOrEmpty(part.Boss) && ZoneSystem.instance != null && !ZoneSystem.instance.GetGlobalKey(part.Boss))
            {
                if (player == null || !player.NoCostCheat()) return Loc.T("shipyard_lock_boss", Localize(part.BossName));
            }
            int level = ShipKit.SailingLevel(player);
            if (part.Level > 0 && level >= 0 && level < part.Level)
            {
                return Loc.T("shipyard_lock_level", part.Level, level);
            }
            return null;
        }

        /// <summary>
        /// Checks boss, sailing level, the Skiff's need for Vehicles, and finally whether the ship
        /// prefab exists in the scene, returning the first that fails.
        /// </summary>
        internal static string Locked(Player player, Hull hull)
        {
            if (!string.IsNullOrEmpty(hull.Boss) && ZoneSystem.instance != null && !ZoneSystem.instance.GetGlobalKey(hull.Boss))
            {
                if (player == null || !player.NoCostCheat()) return Loc.T("shipyard_lock_boss", Localize(hull.BossName));
            }
            int level = ShipKit.SailingLevel(player);
            if (hull.Level > 0 && level >= 0 && level < hull.Level)
            {
                return Loc.T("shipyard_lock_level", hull.Level, level);
            }
            if (hull == Skiff && !Vehicles.On) return Loc.T("shipyard_lock_vehicles");
            if (ZNetScene.instance != null && ZNetScene.instance.GetPrefab(hull.ShipPrefab) == null)
            {
                return Loc.T("shipyard_lock_missing");
            }
            return null;
        }

        // -------------------------------------------------------------------------
        //  The calls the panel and the ramp make
        // -------------------------------------------------------------------------
        internal static void Send(ZNetView view, int op, int a, int b, string text, string paid)
        {
            if (view == null || !view.IsValid()) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(op);
            pkg.Write(a);
            pkg.Write(b);
            pkg.Write(text ?? "");
            pkg.Write(paid ?? "");
            Player me = Player.m_localPlayer;
            pkg.Write(me != null ? me.GetPlayerID() : 0L);
            view.InvokeRPC(Rpc, pkg);
        }

        /// <summary>
        /// Addressed to the requesting peer only. It carries the kind, a message key and, on
        /// refusal, the ledger to hand back.
        /// </summary>
        private static void Reply(ZNetView view, long sender, int kind, string say, string paid)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(kind);
            pkg.Write(say ?? "");
            pkg.Write(paid ?? "");
            view.InvokeRPC(sender, RpcReply, pkg);
        }

        /// <summary>
        /// On refusal the echoed ledger goes back to the local player's inventory. The message key
        /// is localized and the panel is told to redraw either way.
        /// </summary>
        internal static void OnReply(long sender, ZPackage pkg)
        {
            Player me = Player.m_localPlayer;
            if (pkg == null || me == null) return;
            int kind = pkg.ReadInt();
            string say = pkg.ReadString();
            string paid = pkg.ReadString();
            if (kind == ReplyRefused) GiveBack(me, paid);
            if (!string.IsNullOrEmpty(say)) ShipyardPanel.Say(Loc.T(say));
            ShipyardPanel.Changed();
        }

        /// <summary>
        /// Reads the package in Send's order. Only the owner of the yard's view, with the yard on,
        /// applies the op. Every other outcome, including a thrown exception, replies with a
        /// refusal that returns the echoed payment.
        /// </summary>
        internal static void OnYardRpc(ShipyardPiece yard, long sender, ZPackage pkg)
        {
            if (yard == null || yard.View == null || !yard.View.IsValid() || pkg == null) return;
            int op = pkg.ReadInt();
            int a = pkg.ReadInt();
            int b = pkg.ReadInt();
            string text = pkg.ReadString();
            string paid = pkg.ReadString();
            long playerId = pkg.ReadLong();

            string say = null;
            bool done = false;
            try
            {
                done = yard.View.IsOwner() && On && ApplyYard(yard, op, a, b, text, paid, playerId, out say);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("The Shipyard could not do what was asked and gave the materials back. " + e.Message);
                done = false;
            }
            if (!done)
            {
                // The refusal message is ApplyYard's own key if it set one, otherwise
                // "shipyard_refused", or "shipyard_off" when the yard is disabled.
                Reply(yard.View, sender, ReplyRefused, say ?? (On ? "shipyard_refused" : "shipyard_off"), paid);
            }
            else if (!string.IsNullOrEmpty(say))
            {
                Reply(yard.View, sender, ReplySay, say, "");
            }
        }

        /// <summary>
        /// Each op reads the plan from the yard's ZDO and writes it back only when the op succeeds.
        /// A false result means the caller refunds the echoed payment, so no op may keep a payment
        /// it refuses.
        /// </summary>
        private static bool ApplyYard(ShipyardPiece yard, int op, int a, int b, string text, string paid, long playerId, out string say)
        {
            say = null;
            ZDO zdo = yard.View.GetZDO();
            // Null when the yard holds no plan or holds unreadable text.
            Plan plan = ReadPlan(zdo.GetString(BuildKey, ""));

            // a is a hull id. Only an unstarted plan can be swapped, and the new plan starts from
            // defaults with nothing laid.
            if (op == OpHull)
            {
                Hull hull = HullById(a);
                if (hull == null) return false;
                if (AnyDone(plan))
                {
                    say = "shipyard_busy";
                    return false;
                }
                zdo.Set(BuildKey, WritePlan(new Plan { Hull = hull, Choice = Defaults(hull), Done = new int[hull.Slots.Length] }));
                return true;
            }

            // text is a design or plan string. Any done list it carries is reset, so a design
            // never arrives part-built.
            if (op == OpDesign)
            {
                if (AnyDone(plan))
                {
                    say = "shipyard_busy";
                    return false;
                }
                Plan named = ReadPlan(text);
                if (named == null) return false;
                named.Done = new int[named.Hull.Slots.Length];
                zdo.Set(BuildKey, WritePlan(named));
                return true;
            }

            // a is the slot and b the option. The choice is frozen once a unit is laid in that
            // slot. A choice that breaks the cargo limits is undone before the plan is saved.
            if (op == OpChoose)
            {
                if (plan == null || a < 0 || a >= plan.Hull.Slots.Length) return false;
                if (b < 0 || b >= plan.Hull.Slots[a].Options.Length) return false;
                if (plan.Done[a] > 0) return false;
                int before = plan.Choice[a];
                plan.Choice[a] = b;
                if (CargoProblem(plan.Hull, plan.Choice) != null)
                {
                    plan.Choice[a] = before;
                    say = "shipyard_cargo_max";
                    return false;
                }
                zdo.Set(BuildKey, WritePlan(plan));
                return true;
            }

            // a is the slot and b the number of units. With 12 Karve planks and 10 laid, b = 3 is
            // refused and b = 2 succeeds.
            if (op == OpLay)
            {
                if (plan == null || a < 0 || a >= plan.Hull.Slots.Length || b <= 0) return false;
                if (!Ready(plan, a)) return false;
                int most = Units(plan.Hull, a, plan.Choice[a]);
                if (plan.Done[a] + b > most) return false;
                plan.Done[a] += b;
                zdo.Set(BuildKey, WritePlan(plan));
                // Only the part of the reported payment that the b units actually cost goes into
                // the yard's ledger.
                AddPaid(zdo, Within(paid, CostOf(plan.Hull, PartOf(plan.Hull, a, plan.Choice[a]), b)));
                return true;
            }

            if (op == OpScrap)
            {
                // The whole ledger comes out in crates 2 m in front of the yard and 1 m up, and
                // then the plan and the ledger are cleared.
                DropLedger(zdo.GetString(PaidKey, ""), yard.transform.position + yard.transform.forward * 2f + Vector3.up);
                zdo.Set(BuildKey, "");
                zdo.Set(PaidKey, "");
                say = "shipyard_scrapped";
                return true;
            }

            if (op == OpLaunch)
            {
                // Checks run in order: every slot finished, weight within the limit, a free berth,
                // then the spawn. The plan and ledger are cleared only after the ship exists.
                if (!Complete(plan))
                {
                    say = "shipyard_not_done";
                    return false;
                }
                Stats stats = Measure(plan.Hull, plan.Choice);
                if (stats.Weight > plan.Hull.Limit + 0.01f)
                {
                    say = "shipyard_too_heavy";
                    return false;
                }
                // Returns a message key when the berth cannot take this hull, or null.
                string busy = yard.LaunchProblem(plan.Hull);
                if (busy != null)
                {
                    say = busy;
                    return false;
                }
                if (!Spawn(yard, plan, zdo.GetString(PaidKey, ""), playerId))
                {
                    say = "shipyard_refused";
                    return false;
                }
                zdo.Set(BuildKey, "");
                zdo.Set(PaidKey, "");
                say = "shipyard_launched";
                return true;
            }

            return false;
        }

        // Keeps only as much of what the builder says was paid as the work actually costs.
        private static string Within(string paid, List<KeyValuePair<string, int>> cost)
        {
            // Builds the amount still owed per item, then takes from each paid entry no more than
            // is left. Cost Wood 8 with a paid string of "Wood:10;Stone:5" keeps "Wood:8".
            if (string.IsNullOrEmpty(paid)) return "";
            Dictionary<string, int> left = new Dictionary<string, int>();
            foreach (KeyValuePair<string, int> need in cost)
            {
                int sum;
                left.TryGetValue(need.Key, out sum);
                left[need.Key] = sum + need.Value;
            }
            StringBuilder record = new StringBuilder();
            foreach (KeyValuePair<string, int> have in ShipKit.ReadPaid(paid))
            {
                int room;
                if (have.Key == null || !left.TryGetValue(have.Key, out room) || room <= 0) continue;
                int take = Mathf.Min(room, have.Value);
                if (take <= 0) continue;
                left[have.Key] = room - take;
                if (record.Length > 0) record.Append(';');
                record.Append(have.Key).Append(':').Append(take.ToString(CultureInfo.InvariantCulture));
            }
            return record.ToString();
        }

        /// <summary>
        /// Appends to any ledger already there, so each laying adds its share.
        /// </summary>
        private static void AddPaid(ZDO zdo, string paid)
        {
            if (string.IsNullOrEmpty(paid)) return;
            string old = zdo.GetString(PaidKey, "");
            zdo.Set(PaidKey, string.IsNullOrEmpty(old) ? paid : old + ";" + paid);
        }

        private static bool Spawn(ShipyardPiece yard, Plan plan, string paid, long playerId)
        {
            // A missing ship prefab fails the launch, and the yard keeps its plan.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(plan.Hull.ShipPrefab) : null;
            if (prefab == null) return false;

            Vector3 position;
            Quaternion rotation;
            // The yard decides where and how the hull sits, per hull.
            yard.Berth(plan.Hull, out position, out rotation);

            GameObject ship = UnityEngine.Object.Instantiate(prefab, position, rotation);
            ZNetView view = ship != null ? ship.GetComponent<ZNetView>() : null;
            ZDO zdo = view != null ? view.GetZDO() : null;
            if (zdo == null) return false;

            // Marked "y" rather than vanilla. The yard's ledger moves to the ship, and WriteBits
            // gets no earlier fit.
            zdo.Set(FitKey, WriteFit(plan.Hull, plan.Choice, false));
            zdo.Set(PaidKey, paid ?? "");
            WriteBits(zdo, plan.Hull, plan.Choice, null);

            Piece piece = ship.GetComponent<Piece>();
            // The requester becomes the ship's creator. Without an id, the prefab's creator is
            // left as it is.
            if (piece != null && playerId != 0L) piece.SetCreator(playerId, Splatform.PlatformUserID.None);
            ShipyardShip fit = ship.GetComponent<ShipyardShip>();
            if (fit != null) fit.Refresh(true);
            Plugin.Log.LogInfo("The Shipyard launched a " + plan.Hull.ShipPrefab + " with fit " +
                zdo.GetString(FitKey, "") + ".");
            return true;
        }

        // -------------------------------------------------------------------------
        //  What the rest of the mod reads off the ship
        // -------------------------------------------------------------------------
        internal static void WriteBits(ZDO zdo, Hull hull, int[] choice, int[] before)
        {
            // Starts from the ship's existing bitfield, so flags outside the mask below survive a
            // refit.
            int bits = zdo.GetInt("MP_lsu", 0);
            // The mask covers every bit a part can set (0, 4 and 7 to 12). Bit 5 is left out, so
            // once set it stays set.
            const int MineBits = (1 << 0) | (1 << 4) | (1 << 7) | (1 << 8) | (1 << 9) |
                (1 << 10) | (1 << 11) | (1 << 12);
            bits &= ~MineBits;
            int holds = 0;
            for (int i = 0; i < hull.Slots.Length; i++)
            {
                Part part = PartOf(hull, i, choice[i]);
                // Zero-unit choices set no bit and count no hold.
                if (Units(hull, i, choice[i]) <= 0) continue;
                if (part.Bit >= 0) bits |= 1 << part.Bit;
                if (part == CargoHold) holds++;
            }
            if (hull.KitRows && holds > 0)
            {
                // Only ever raised, never taken down: the ship keeps the storage rows it already had.
                int rows = Mathf.Max(zdo.GetInt("MP_lsu_store", 0), Mathf.Min(holds, 2));
                zdo.Set("MP_lsu_store", rows);
                bits |= 1 << 5;
            }
            if ((bits & 1) == 0)
            {
                // Without the hinged mast, the first kit flag is cleared so it does not linger from
                // an earlier fit.
                int flags = zdo.GetInt("MP_lsu_flags", 0);
                if ((flags & 1) != 0) zdo.Set("MP_lsu_flags", flags & ~1);
            }
            zdo.Set("MP_lsu", bits);
        }

        /// <summary>
        /// Builds a choice array for a ship with no yard fit by reading its bitfield. Any option
        /// whose bit is set is chosen, with later options overriding earlier ones in the same slot.
        /// Arms parts and Side slots are skipped.
        /// </summary>
        internal static int[] VanillaFit(Hull hull, ZDO zdo)
        {
            int[] choice = Defaults(hull);
            int bits = zdo != null ? zdo.GetInt("MP_lsu", 0) : 0;
            // The stored row count, held to 0..2, fills that many cargo slots, in slot order, with
            // a hold wherever the slot is still on option 0.
            int store = zdo != null ? Mathf.Clamp(zdo.GetInt("MP_lsu_store", 0), 0, 2) : 0;
            for (int i = 0; i < hull.Slots.Length; i++)
            {
                Part[] options = hull.Slots[i].Options;
                for (int j = 0; j < options.Length; j++)
                {
                    if (options[j].Bit >= 0 && !options[j].Arms && ShipKit.Has(bits, options[j].Bit) &&
                        hull.Slots[i].Kind != Kind.Side)
                    {
                        choice[i] = j;
                    }
                }
                if (hull.Slots[i].Kind == Kind.Cargo && store > 0)
                {
                    int j = Array.IndexOf(options, CargoHold);
                    if (j >= 0 && choice[i] == 0)
                    {
                        choice[i] = j;
                        store--;
                    }
                }
            }
            return choice;
        }

        // Planking cannot be changed on a finished ship, and a cargo slot cannot lose rows it already
        // has. Everything else can be refitted at the yard, within the weight limit.
        internal static string RefitProblem(Hull hull, int[] before, int[] after)
        {
            // The cargo limits apply first, so an over-full hold reports that before any other
            // problem.
            string cargo = CargoProblem(hull, after);
            if (cargo != null) return cargo;
            for (int i = 0; i < hull.Slots.Length; i++)
            {
                if (hull.Slots[i].Kind == Kind.Planks && after[i] != before[i])
                {
                    return Loc.T("shipyard_refit_planks");
                }
                if (hull.Slots[i].Kind == Kind.Cargo &&
                    PartOf(hull, i, before[i]).Rows > PartOf(hull, i, after[i]).Rows)
                {
                    return Loc.T("shipyard_refit_cargo");
                }
            }
            if (Measure(hull, after).Weight > hull.Limit + 0.01f)
            {
                return Loc.T("shipyard_too_heavy");
            }
            return null;
        }

        // The slots a refit changes, with how many units each new part takes.
        internal static List<KeyValuePair<int, int>> RefitWork(Hull hull, int[] before, int[] after)
        {
            List<KeyValuePair<int, int>> work = new List<KeyValuePair<int, int>>();
            for (int i = 0; i < hull.Slots.Length; i++)
            {
                // Unchanged slots cost nothing. Changed slots cost the full new part, and a change
                // to a zero-unit part costs nothing.
                if (after[i] == before[i]) continue;
                int units = Units(hull, i, after[i]);
                if (units > 0) work.Add(new KeyValuePair<int, int>(i, units));
            }
            return work;
        }

        // -------------------------------------------------------------------------
        //  Refitting a finished ship (server, owner)
        // -------------------------------------------------------------------------
        internal static void ShipRefit(ShipyardShip ship, long sender, string text, string paid)
        {
            // Runs on the ship's owner, as OnYardRpc does for a yard. It refunds on any refusal or
            // exception and confirms with "shipyard_refitted" otherwise.
            if (ship == null || ship.View == null || !ship.View.IsValid()) return;
            string say = null;
            bool done = false;
            try
            {
                done = ship.View.IsOwner() && On && ApplyRefit(ship, text, paid, out say);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("The Shipyard could not refit a ship and gave the materials back. " + e.Message);
                done = false;
            }
            if (!done)
            {
                Reply(ship.View, sender, ReplyRefused, say ?? "shipyard_refused", paid);
            }
            else
            {
                Reply(ship.View, sender, ReplySay, "shipyard_refitted", "");
            }
        }

        private static bool ApplyRefit(ShipyardShip ship, string text, string paid, out string say)
        {
            say = null;
            ZDO zdo = ship.View.GetZDO();
            Plan plan = ReadPlan(text);
            // The hull is taken from the ship's prefab, using the plan's hull when that hull
            // shares the prefab. A Longship plan is therefore refused on a ship already fitted as
            // a Knarr.
            Hull hull = HullFor(Utils.GetPrefabName(ship.gameObject), plan != null ? plan.Hull : null);
            if (ship.Hull != null && ship.Fitted && hull != ship.Hull) return false;
            if (hull == null || plan == null || plan.Hull != hull) return false;
            int[] before;
            bool vanilla;
            Hull fitted;
            // A ship with no fit, or with a fit for another hull, is treated as vanilla, and its
            // current parts are read from the bitfield.
            if (!ReadFit(zdo.GetString(FitKey, ""), out fitted, out before, out vanilla) || fitted != hull)
            {
                before = VanillaFit(hull, zdo);
                vanilla = true;
            }
            if (RefitProblem(hull, before, plan.Choice) != null)
            {
                say = "shipyard_refused";
                return false;
            }

            // The total sums the full cost of each changed slot. Within uses it to cap what the
            // ship's ledger keeps.
            List<KeyValuePair<string, int>> cost = new List<KeyValuePair<string, int>>();
            foreach (KeyValuePair<int, int> work in RefitWork(hull, before, plan.Choice))
            {
                cost.AddRange(CostOf(hull, PartOf(hull, work.Key, plan.Choice[work.Key]), work.Value));
            }

            // The fit is stored first. The vanilla mark carries over, and WriteBits then brings
            // the flags in line with the new parts.
            zdo.Set(FitKey, WriteFit(hull, plan.Choice, vanilla));
            AddPaid(zdo, Within(paid, cost));
            WriteBits(zdo, hull, plan.Choice, before);
            ship.Refresh(true);
            return true;
        }

        // -------------------------------------------------------------------------
        //  What comes out when the yard is scrapped
        // -------------------------------------------------------------------------
        internal static void DropLedger(string paid, Vector3 position)
        {
            // Places each item's stacks into CargoCrate containers at position, opening a new
            // crate whenever the current one is full. Without a crate prefab or a container,
            // stacks drop loose. Each item stops after 200 stacks.
            if (string.IsNullOrEmpty(paid) || ZNetScene.instance == null || ObjectDB.instance == null) return;
            GameObject crate = ZNetScene.instance.GetPrefab("CargoCrate");
            Inventory shell = null;
            foreach (KeyValuePair<string, int> have in ShipKit.ReadPaid(paid))
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(have.Key);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null) continue;
                int left = have.Value;
                int safety = 0;
                while (left > 0 && safety++ < 200)
                {
                    int give = Mathf.Min(left, Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize));
                    if (shell == null || !shell.CanAddItem(prefab, give)) shell = NewCrate(crate, position);
                    if (shell == null)
                    {
                        ItemDrop.ItemData spare = drop.m_itemData.Clone();
                        spare.m_stack = give;
                        ItemDrop.DropItem(spare, give, position, Quaternion.identity);
                    }
                    else
                    {
                        shell.AddItem(prefab, give);
                    }
                    left -= give;
                }
            }
        }

        /// <summary>
        /// Each crate is jittered within 0.4 m, so crates made in one scrap do not land on the same
        /// spot.
        /// </summary>
        private static Inventory NewCrate(GameObject prefab, Vector3 position)
        {
            if (prefab == null) return null;
            GameObject made = UnityEngine.Object.Instantiate(prefab, position + UnityEngine.Random.insideUnitSphere * 0.4f,
                Quaternion.identity);
            Container box = made != null ? made.GetComponent<Container>() : null;
            return box != null ? box.GetInventory() : null;
        }

        // -------------------------------------------------------------------------
        //  Designs kept to a character
        // -------------------------------------------------------------------------
        internal const int MaxDesigns = 8;

        /// <summary>
        /// Name is what the player sees. Plan is a design string that ReadPlan accepts.
        /// </summary>
        internal sealed class Design
        {
            internal string Name;
            internal string Plan;
        }

        /// <summary>
        /// Each stored line is "name\tplan". Lines with no tab, an empty name, or a plan ReadPlan
        /// rejects are dropped without notice.
        /// </summary>
        internal static List<Design> Designs(Player player)
        {
            List<Design> list = new List<Design>();
            string text;
            if (player == null || player.m_customData == null ||
                !player.m_customData.TryGetValue(DesignsKey, out text) || string.IsNullOrEmpty(text))
            {
                return list;
            }
            string[] lines = text.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                int cut = lines[i].IndexOf('\t');
                if (cut <= 0) continue;
                string plan = lines[i].Substring(cut + 1);
                if (ReadPlan(plan) != null)
                {
                    list.Add(new Design { Name = lines[i].Substring(0, cut), Plan = plan });
                }
            }
            return list;
        }

        /// <summary>
        /// Keeps only the first MaxDesigns entries. An empty list removes the key, so no empty
        /// value is left in the character's data.
        /// </summary>
        internal static void SaveDesigns(Player player, List<Design> designs)
        {
            if (player == null || player.m_customData == null) return;
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < designs.Count && i < MaxDesigns; i++)
            {
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(designs[i].Name).Append('\t').Append(designs[i].Plan);
            }
            if (sb.Length == 0) player.m_customData.Remove(DesignsKey);
            else player.m_customData[DesignsKey] = sb.ToString();
        }

        /// <summary>
        /// Strips the characters the storage and code formats split on (tab, newline, carriage
        /// return, '|'), and the angle brackets of rich-text tags, then trims and cuts the result
        /// to 24 characters.
        /// </summary>
        internal static string CleanName(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            StringBuilder sb = new StringBuilder();
            string trimmed = text.Trim();
            for (int i = 0; i < trimmed.Length; i++)
            {
                char c = trimmed[i];
                if (c == '\t' || c == '\n' || c == '\r' || c == '|' || c == '<' || c == '>') continue;
                sb.Append(c);
            }
            string clean = sb.ToString().Trim();
            return clean.Length > 24 ? clean.Substring(0, 24) : clean;
        }

        // One design as text a player can share, and the reading of it back.
        internal const string CodePrefix = "MPS1:";

        /// <summary>
        /// Only a readable plan gives a code. The name is cleaned so its tab cannot be mistaken for
        /// the separator.
        /// </summary>
        internal static string DesignCode(Design design)
        {
            if (design == null || ReadPlan(design.Plan) == null) return null;
            return CodePrefix + Convert.ToBase64String(
                System.Text.Encoding.UTF8.GetBytes(CleanName(design.Name) + "\t" + design.Plan));
        }

        /// <summary>
        /// The prefix may appear anywhere, and only base64 characters after it are kept, so "look:
        /// MPS1:abc= thanks" reads "abc=". Codes over 400 characters or with bad base64 are
        /// rejected, and the plan is rewritten as a design with no done list.
        /// </summary>
        internal static Design ReadCode(string code)
        {
            if (string.IsNullOrEmpty(code)) return null;
            code = code.Trim();
            int at = code.IndexOf(CodePrefix, StringComparison.Ordinal);
            if (at < 0) return null;
            string rest = code.Substring(at + CodePrefix.Length);
            int stop = 0;
            while (stop < rest.Length && (char.IsLetterOrDigit(rest[stop]) || rest[stop] == '+' ||
                   rest[stop] == '/' || rest[stop] == '='))
            {
                stop++;
            }
            rest = rest.Substring(0, stop);
            if (rest.Length == 0 || rest.Length > 400) return null;
            string decoded;
            try
            {
                decoded = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(rest));
            }
            catch (FormatException)
            {
                return null;
            }
            int cut = decoded.IndexOf('\t');
            if (cut <= 0) return null;
            string name = CleanName(decoded.Substring(0, cut));
            Plan plan = ReadPlan(decoded.Substring(cut + 1));
            if (name.Length == 0 || plan == null) return null;
            return new Design { Name = name, Plan = WriteDesign(plan.Hull, plan.Choice) };
        }
    }
}
