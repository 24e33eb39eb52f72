// Tests of ImportMath: reading other progression mods' saves, combining them into one balanced plan, and the wire and record formats.
using System.Collections.Generic;
using CysaRa.Content;
using Xunit;

namespace CysaRa.Tests
{
    /// <summary>
    /// Each test builds summaries or wire text by hand and checks ImportMath's result against
    /// numbers traced from those inputs, so the expected values below move whenever ImportMath's
    /// ceilings, caps or rounding change.
    /// </summary>
    public class ImportMathTests
    {
        /// <summary>
        /// Builds an MMO text save holding only the three attribute keys and no custom data, so the
        /// path checks below can vary the balance of the attributes alone.
        /// </summary>
        private static ImportMath.Summary Mmo(int strength, int agility, int intellect)
        {
            var texts = new Dictionary<string, string>
            {
                { "EpicMMOSystem_LevelSystem_Strength", strength.ToString() },
                { "EpicMMOSystem_LevelSystem_Agility", agility.ToString() },
                { "EpicMMOSystem_LevelSystem_Intellect", intellect.ToString() },
            };
            return ImportMath.ReadMmo(texts, null);
        }

        [Fact]
        public void ShareIsTheFurtherOfLevelAndSpendAndOnlyProgressCountsAsFound()
        {
            var summary = new ImportMath.Summary { MaxLevel = 200, Level = 100, Full = 315, Spent = 200 };
            // The level ratio is 100 of 200, or 0.5, and the spend ratio 200 of 315, about 0.635;
            // the share is the larger of the two.
            Assert.Equal(0.635f, summary.Share, 3);
            // A level past the ceiling, 150 of 100, stops at a share of 1.
            Assert.Equal(1f, new ImportMath.Summary { MaxLevel = 100, Level = 150 }.Share);
            // With no ceilings set, level and spend give a share of 0.
            Assert.Equal(0f, new ImportMath.Summary { Level = 50, Spent = 5 }.Share);
            Assert.True(summary.Found);

            // Items and recorded keys show that a save exists but not that any progress was made,
            // so Found stays false, while a path by itself does count.
            var evidenceOnly = new ImportMath.Summary { Items = 5 };
            evidenceOnly.Keys.Add("c:pt.x");
            Assert.False(evidenceOnly.Found);
            Assert.True(new ImportMath.Summary { Path = "strength" }.Found);
        }

        [Fact]
        public void APovSaveIsReadForLevelSpendPathBossesAndExtra()
        {
            // Mixes keys the POV reader knows with an unreadable level key, bosses given both as a
            // list and as single flags, and one key it must ignore.
            var custom = new Dictionary<string, string>
            {
                { "pt.level.r", "junk" },
                { "pt.lvl", "120.7" },
                { "pt.nodes.r", "root,axe:2,axe:3,bow:1,Root" },
                { "pt.class.berserker.nodes", "a,b,c" },
                { "pt.opts", "x,y" },
                { "pt.path", "Drengr" },
                { "pt.bosses", "eikthyr, defeated_gdking:3,custom_boss" },
                { "pt.boss.Bonemass", "true" },
                { "pt.boss.eikthyr", "yes" },
                { "pt.boss.moder", "0" },
                { "pt.dng.1", "1" },
                { "pt.dng.2", "1" },
                { "pt.dungeons", "a,b,c" },
                { "pt.mono.stale.x", "1" },
                { "pt.mono.stale.all", "p,q" },
                { "pt.legacy.points", "5" },
                { "unrelated", "99" },
            };
            ImportMath.Summary pov = ImportMath.ReadPov(custom);
            // The pt.level.r key settles the format even though its value cannot be read, and the
            // level comes from pt.lvl instead.
            Assert.Equal("r", pov.Format);
            // 120.7 is cut to 120, not rounded up.
            Assert.Equal(120, pov.Level);
            Assert.Equal(7, pov.Spent);
            // The class name Drengr maps to the strength path.
            Assert.Equal("strength", pov.Path);
            Assert.True(pov.Specialised);
            var bosses = new List<string>(pov.Bosses);
            bosses.Sort(System.StringComparer.Ordinal);
            // Bosses from the list and from the flag keys are merged without duplicates,
            // lowercased and given the defeated_ prefix; moder, flagged with 0, is left out, and
            // so is custom_boss.
            Assert.Equal(new List<string> { "defeated_bonemass", "defeated_eikthyr", "defeated_gdking" }, bosses);
            Assert.Equal(1, pov.Other);
            Assert.Equal(14, pov.Extra);
            // 120 of the 200 level ceiling gives the share of 0.6.
            Assert.Equal(0.6f, pov.Share, 4);
            // Every key except the unrelated one is recorded, and the first is the ordinally
            // smallest name with a c: prefix, not the first one inserted.
            Assert.Equal(custom.Count - 1, pov.Keys.Count);
            Assert.Equal("c:pt.boss.Bonemass", pov.Keys[0]);
        }

        [Fact]
        public void PovFormatsAndEmptySaves()
        {
            // pt.store.v52 marks the v52 format and the level is read from pt.level rather than
            // pt.level.r; 250 is past the 200 ceiling, so the share is 1.
            ImportMath.Summary v52 = ImportMath.ReadPov(new Dictionary<string, string> { { "pt.store.v52", "1" }, { "pt.level", "250" }, { "pt.level.r", "3" } });
            Assert.Equal("v52", v52.Format);
            Assert.Equal(250, v52.Level);
            Assert.Equal(1f, v52.Share);
            // With only pt.level present the format is plain.
            Assert.Equal("plain", ImportMath.ReadPov(new Dictionary<string, string> { { "pt.level", "3" } }).Format);
            // A null save and one with no pt. keys are both reported as not found.
            Assert.False(ImportMath.ReadPov(null).Found);
            Assert.False(ImportMath.ReadPov(new Dictionary<string, string> { { "foo", "1" } }).Found);
        }

        [Fact]
        public void AnMmoSaveIsReadFromKeysCarryingItsIdAndLeansOnItsHighestAxes()
        {
            // Only keys holding the EpicMMOSystem_LevelSystem id are read, so unrelated_level is
            // skipped; the custom entry is recorded as a key, which is how the key count reaches
            // 5.
            var texts = new Dictionary<string, string>
            {
                { "EpicMMOSystem_LevelSystem_Level", "40" },
                { "EpicMMOSystem_LevelSystem_Strength", "40" },
                { "EpicMMOSystem_LevelSystem_Agility", "20" },
                { "EpicMMOSystem_LevelSystem_Dexterity", "10" },
                { "unrelated_level", "90" },
            };
            var custom = new Dictionary<string, string> { { "epicmmo_intellect", "-4" } };
            ImportMath.Summary mmo = ImportMath.ReadMmo(texts, custom);
            Assert.Equal("levelsystem", mmo.Format);
            Assert.Equal(40, mmo.Level);
            // The spend is the sum of the attributes, 40 + 20 + 10 = 70; the negative custom
            // intellect adds nothing.
            Assert.Equal(70, mmo.Spent);
            // Agility and dexterity together make 30 against strength's 40, close enough for
            // dexterity to join the path.
            Assert.Equal("strength_dexterity", mmo.Path);
            Assert.Equal(5, mmo.Keys.Count);
            // 40 of the MMO level ceiling of 100 gives 0.4.
            Assert.Equal(0.4f, mmo.Share, 4);

            // A second axis joins only when it is near the top one: 29 against 40 stays out, while
            // 9 against 10 joins on the next two lines; with every attribute at 0 there is no
            // path.
            Assert.Equal("strength", Mmo(40, 29, 0).Path);
            Assert.Equal("dexterity_intellect", Mmo(0, 9, 10).Path);
            Assert.Equal("strength_intellect", Mmo(10, 0, 9).Path);
            Assert.Equal("intellect", Mmo(1, 2, 30).Path);
            Assert.Equal("", Mmo(0, 0, 0).Path);

            // A key lacking the EpicMMOSystem id is not matched, so nothing is found and the
            // format stays empty.
            ImportMath.Summary none = ImportMath.ReadMmo(null, new Dictionary<string, string> { { "LevelSystem_Level", "5" } });
            Assert.False(none.Found);
            Assert.Equal("", none.Format);
        }

        [Fact]
        public void BrainSkillsAreKnownByTheirStableIdsCappedAndKeptAtTheirHighest()
        {
            // The hash stops at the first NUL character, so "ab" and "ab\0cd" agree, and order
            // matters, so "ab" and "ba" differ.
            Assert.Equal(ImportMath.StableHash("ab"), ImportMath.StableHash("ab\0cd"));
            Assert.NotEqual(ImportMath.StableHash("ab"), ImportMath.StableHash("ba"));
            Assert.Equal(ImportMath.StableHash("Cooking"), ImportMath.StableHash("Cooking"));
            Assert.True(ImportMath.BrainType("Cooking") >= 0);

            // Covers a repeated skill, a value above the cap, two spellings of one skill, a NaN, a
            // negative value and a name with no known id.
            var entries = new List<KeyValuePair<int, float>>
            {
                new KeyValuePair<int, float>(ImportMath.BrainType("Cooking"), 30f),
                new KeyValuePair<int, float>(ImportMath.BrainType("Cooking"), 45f),
                new KeyValuePair<int, float>(ImportMath.BrainType("Pack Horse"), 120f),
                new KeyValuePair<int, float>(ImportMath.BrainType("PackHorse"), 20f),
                new KeyValuePair<int, float>(ImportMath.BrainType("Mining"), float.NaN),
                new KeyValuePair<int, float>(ImportMath.BrainType("Sailing"), -1f),
                new KeyValuePair<int, float>(ImportMath.BrainType("NoSuchSkill"), 50f),
            };
            ImportMath.Summary brain = ImportMath.ReadBrain(entries);
            // Only cooking and packhorse survive; the NaN, negative and unknown entries are
            // dropped.
            Assert.Equal(2, brain.Skills.Count);
            // Of the two cooking values the higher, 45, is kept.
            Assert.Equal(45f, brain.Skills["cooking"]);
            // 120 is capped to 100, which beats the other spelling's 20.
            Assert.Equal(100f, brain.Skills["packhorse"]);
            Assert.Equal(3, brain.Keys.Count);
            // Skills alone are enough for the summary to count as found.
            Assert.True(brain.Found);
            Assert.False(ImportMath.ReadBrain(null).Found);
        }

        [Fact]
        public void CombineTakesTheFurthestShareTheLeadingPathAndTheHighestOfEverything()
        {
            // The POV summary reaches 120 of 200, a share of 0.6, and the MMO one 80 of 100, a
            // share of 0.8.
            var pov = new ImportMath.Summary { Source = ImportMath.Pov, MaxLevel = 200, Level = 120, Path = "strength", Other = 1, Extra = 14 };
            pov.Bosses.Add("defeated_gdking");
            pov.Bosses.Add("defeated_eikthyr");
            var mmo = new ImportMath.Summary { Source = ImportMath.Mmo, MaxLevel = 100, Level = 80, Path = "intellect", Extra = 30 };
            mmo.Bosses.Add("defeated_eikthyr");
            mmo.Skills["cooking"] = 20.9f;
            var brain = new ImportMath.Summary { Source = ImportMath.Brain, MaxLevel = 100 };
            brain.Skills["cooking"] = 45.5f;
            brain.Skills["mining"] = 0.5f;
            brain.Skills["unknownkey"] = 10f;
            // A summary with nothing in it is passed along to check that it changes nothing in the
            // plan.
            var nothing = new ImportMath.Summary { Source = ImportMath.Pov };

            ImportMath.Plan plan = ImportMath.Combine(new List<ImportMath.Summary> { brain, nothing, mmo, pov }, 75);
            // Sources are listed in a fixed order, not the order given, and pov is named once
            // though two POV summaries are passed.
            Assert.Equal("pov,epicmmo,smoothbrain", plan.Sources);
            // The plan takes the furthest share, the MMO's 0.8.
            Assert.Equal(0.8f, plan.Share, 4);
            // 0.8 of the 75 tree levels passed in gives 60.
            Assert.Equal(60, plan.TreeLevel);
            // The path follows the summary with the furthest share, so intellect beats the POV
            // strength path.
            Assert.Equal("intellect", plan.Path);
            Assert.Equal("valdr", plan.Megin);
            // Bosses from all summaries are merged once each and sorted.
            Assert.Equal(new List<string> { "defeated_eikthyr", "defeated_gdking" }, plan.Bosses);
            Assert.Equal(1, plan.Other);
            Assert.Equal(2, plan.Refund);
            // Cooking keeps the higher value, 45.5 cut to 45, under its capitalised name; mining
            // at 0.5 and the unknown key are dropped.
            Assert.Single(plan.Skills);
            Assert.Equal(45, plan.Skills["Cooking"]);
            Assert.False(plan.Empty);

            var tiedPov = new ImportMath.Summary { Source = ImportMath.Pov, MaxLevel = 100, Level = 50, Path = "strength" };
            var tiedMmo = new ImportMath.Summary { Source = ImportMath.Mmo, MaxLevel = 100, Level = 50, Path = "intellect" };
            // On a tie in share the POV path wins, even though the MMO summary comes first in the
            // list.
            Assert.Equal("strength", ImportMath.Combine(new List<ImportMath.Summary> { tiedMmo, tiedPov }, 75).Path);

            var banked = new ImportMath.Summary { Source = ImportMath.Pov, Extra = 1000 };
            // A huge banked Extra is held to RefundCap.
            Assert.Equal(ImportMath.RefundCap, ImportMath.Combine(new List<ImportMath.Summary> { banked }, 75).Refund);
            // A null list gives an empty plan.
            Assert.True(ImportMath.Combine(null, 75).Empty);
        }

        [Fact]
        public void TreeLevelsBossesAndTheBonusTheyGive()
        {
            // Half of 75 is 37.5, which rounds up to 38.
            Assert.Equal(38, ImportMath.TreeLevel(0.5f, 75));
            // A share above 1 gives at most the full 75; a negative tree size or a NaN share gives
            // 0.
            Assert.Equal(75, ImportMath.TreeLevel(2f, 75));
            Assert.Equal(0, ImportMath.TreeLevel(0.5f, -5));
            Assert.Equal(0, ImportMath.TreeLevel(float.NaN, 75));

            var imported = new List<string> { "a", "b", "c" };
            var tree = new List<string> { "a", "b" };
            System.Func<string, bool> worldHas = boss => boss == "a";
            // Of a, b and c only a and b are in the tree, and only a is in the world, so one
            // milestone counts; with no world check both tree bosses count.
            Assert.Equal(1, ImportMath.Milestones(imported, tree, worldHas));
            Assert.Equal(2, ImportMath.Milestones(imported, tree, null));
            // Uncounted are the imported bosses missing from the tree: c alone, or all three when
            // there is no tree list.
            Assert.Equal(1, ImportMath.Uncounted(imported, tree));
            Assert.Equal(3, ImportMath.Uncounted(imported, null));

            var plan = new ImportMath.Plan { Other = 1, Refund = 2 };
            plan.Bosses.AddRange(imported);
            // The same plan gives 11 with 3 as the last argument and 32 with 50; a null plan gives
            // 0.
            Assert.Equal(11, ImportMath.TreeBonus(plan, tree, worldHas, 3));
            Assert.Equal(32, ImportMath.TreeBonus(plan, tree, worldHas, 50));
            Assert.Equal(0, ImportMath.TreeBonus(null, tree, worldHas, 3));
        }

        [Fact]
        public void UndoKeepsWhatPlayAddedSinceTheImport()
        {
            // With 20 and 50 as the first two arguments, 55 gives 25, keeping the 5 gained past
            // 50.
            Assert.Equal(25, ImportMath.UndoLevel(20, 50, 55f));
            // A value below 50, or NaN, leaves 20.
            Assert.Equal(20, ImportMath.UndoLevel(20, 50, 30f));
            Assert.Equal(20, ImportMath.UndoLevel(20, 50, float.NaN));
            // When the second argument, 10, is below the first, 20, a value of 15 still leaves 20.
            Assert.Equal(20, ImportMath.UndoLevel(20, 10, 15f));
            // A gain of 150 past 50 yields only 70, which is 50 more than 20.
            Assert.Equal(70, ImportMath.UndoLevel(20, 50, 200f));
        }

        [Fact]
        public void SummariesTravelOverTheWireWithCeilingsTakenFromTheSource()
        {
            // Values are set past the MMO limits so the decoded summary shows which ones the wire
            // keeps and which the source overrides.
            var summary = new ImportMath.Summary
            {
                Source = ImportMath.Mmo, Format = "levelsystem", Level = 150, MaxLevel = 999, Spent = 70, Full = 5,
                Path = "strength_dexterity", Specialised = true, Other = 2, Extra = 30, Items = 4,
            };
            summary.Bosses.Add("defeated_eikthyr");
            summary.Skills["cooking"] = 45.7f;
            summary.Skills["vitality"] = 0.4f;
            ImportMath.Summary back = ImportMath.Decode(ImportMath.Encode(summary));
            Assert.Equal(ImportMath.Mmo, back.Source);
            Assert.Equal("levelsystem", back.Format);
            // The ceiling comes from the MMO source, 100, not from the 999 sent, and the level of
            // 150 is held to it.
            Assert.Equal(100, back.MaxLevel);
            Assert.Equal(100, back.Level);
            // Full is not kept for an MMO summary, so it reads back as 0.
            Assert.Equal(0, back.Full);
            Assert.Equal(70, back.Spent);
            Assert.Equal("strength_dexterity", back.Path);
            Assert.True(back.Specialised);
            Assert.Equal(new List<string> { "defeated_eikthyr" }, back.Bosses);
            Assert.Equal(2, back.Other);
            Assert.Equal(30, back.Extra);
            Assert.Equal(4, back.Items);
            // Cooking's 45.7 is cut to 45, and vitality at 0.4 is not kept.
            Assert.Single(back.Skills);
            Assert.Equal(45f, back.Skills["cooking"]);

            // An unknown path is cleared, a level of 500 is held to the POV ceiling of 200, Full
            // becomes the POV value of 315, and the unknown boss is dropped.
            ImportMath.Summary pov = ImportMath.Decode("src=pov;path=nonsense;lvl=500;boss=defeated_eikthyr,defeated_custom");
            Assert.Equal("", pov.Path);
            Assert.Equal(200, pov.Level);
            Assert.Equal(315, pov.Full);
            Assert.Equal(new List<string> { "defeated_eikthyr" }, pov.Bosses);

            // The smoothbrain source carries only skills: level, spend, path and specialisation
            // are ignored, and so is the unknown skill foo.
            ImportMath.Summary brain = ImportMath.Decode("src=smoothbrain;lvl=50;sp=20;path=strength;spec=1;sk=mining:30,foo:5");
            Assert.Equal(0, brain.Level);
            Assert.Equal(0, brain.Spent);
            Assert.Equal("", brain.Path);
            Assert.False(brain.Specialised);
            Assert.Equal(30f, brain.Skills["mining"]);
            Assert.Single(brain.Skills);
        }

        [Fact]
        public void MalformedWireTextIsRefusedWhole()
        {
            // Each line breaks one rule, and any broken rule makes Decode return null rather than
            // a partial summary: no text, an unknown source, a repeated key, a non-number, an
            // overlong key, a pair without '=', and text longer than MaxWire.
            Assert.Null(ImportMath.Decode(null));
            Assert.Null(ImportMath.Decode(""));
            Assert.Null(ImportMath.Decode("src=othermod"));
            Assert.Null(ImportMath.Decode("src=pov;src=pov"));
            Assert.Null(ImportMath.Decode("src=pov;lvl=5 5"));
            Assert.Null(ImportMath.Decode("averylongkey=1;src=pov"));
            Assert.Null(ImportMath.Decode("src=pov;novalue"));
            Assert.Null(ImportMath.Decode("src=pov;boss=" + new string('a', ImportMath.MaxWire)));
            // Encoding null gives an empty string, not null.
            Assert.Equal("", ImportMath.Encode(null));
        }

        [Fact]
        public void RecordsReadBackAndForeignOnesAreRefused()
        {
            // The record sets every plan field and one change, so the round trip below checks each
            // of them.
            var record = new ImportMath.Record { At = 1700000000000L, Cleared = true, State = ImportMath.Done };
            record.Plan.Sources = "pov,epicmmo";
            record.Plan.Share = 0.6354f;
            record.Plan.TreeLevel = 48;
            record.Plan.Bosses.Add("defeated_eikthyr");
            record.Plan.Other = 2;
            record.Plan.Refund = 3;
            record.Plan.Path = "dexterity";
            record.Plan.Megin = "bogsveigir";
            record.Plan.Specialised = true;
            record.Plan.Skills["Cooking"] = 45;
            record.Plan.Skills["cysara.mining"] = 0;
            record.Changes.Add(new ImportMath.Change { Target = "Cooking", Before = 10, After = 45 });

            ImportMath.Record back = ImportMath.DecodeRecord(ImportMath.EncodeRecord(record));
            Assert.Equal(ImportMath.Done, back.State);
            Assert.Equal(1700000000000L, back.At);
            // ResetAt was never set and reads back as 0.
            Assert.Equal(0L, back.ResetAt);
            Assert.True(back.Cleared);
            Assert.Equal("pov,epicmmo", back.Plan.Sources);
            // The share comes back as 0.635, not 0.6354, so a record keeps less precision than the
            // plan.
            Assert.Equal(0.635f, back.Plan.Share, 4);
            Assert.Equal(48, back.Plan.TreeLevel);
            Assert.Equal(new List<string> { "defeated_eikthyr" }, back.Plan.Bosses);
            Assert.Equal(3, back.Plan.Refund);
            Assert.Equal("dexterity", back.Plan.Path);
            Assert.Equal("bogsveigir", back.Plan.Megin);
            Assert.True(back.Plan.Specialised);
            Assert.Equal(45, back.Plan.Skills["Cooking"]);
            // A skill at 0 is still kept in a record.
            Assert.Equal(0, back.Plan.Skills["cysara.mining"]);
            Assert.Single(back.Changes);
            Assert.Equal(10, back.Changes[0].Before);
            Assert.Equal(45, back.Changes[0].After);

            // Another version, an unknown state or no version at all each make the whole record
            // unreadable.
            Assert.Null(ImportMath.DecodeRecord("v=2;state=done"));
            Assert.Null(ImportMath.DecodeRecord("v=1;state=weird"));
            Assert.Null(ImportMath.DecodeRecord("state=done"));
            // Inside a readable record, bad parts are dropped one by one: the repeated and unknown
            // sources, the unknown path and megin, and all three change entries, each malformed or
            // naming an unknown target.
            ImportMath.Record odd = ImportMath.DecodeRecord("v=1;state=undone;src=pov,other,pov;path=flying;megin=nobody;ch=Cooking:5,Cooking>5:1,Unknown:1>2");
            Assert.Equal("pov", odd.Plan.Sources);
            Assert.Equal("", odd.Plan.Path);
            Assert.Equal("", odd.Plan.Megin);
            Assert.Empty(odd.Changes);
        }

        [Fact]
        public void CopiedPlansStandApartFromTheOriginal()
        {
            var plan = new ImportMath.Plan { Sources = "pov", TreeLevel = 10, Path = "strength" };
            plan.Bosses.Add("defeated_eikthyr");
            plan.Skills["Cooking"] = 5;
            // The copy must not share its bosses list or skill table with the plan, so later
            // changes to the plan leave the copy as it was.
            ImportMath.Plan copy = ImportMath.Copy(plan);
            plan.Bosses.Add("defeated_gdking");
            plan.Skills["Cooking"] = 50;
            Assert.Single(copy.Bosses);
            Assert.Equal(5, copy.Skills["Cooking"]);
            Assert.Equal(10, copy.TreeLevel);
            // Copying null gives an empty plan rather than null.
            Assert.True(ImportMath.Copy(null).Empty);
        }

        [Fact]
        public void PackedRowsKeepAnyTextAndUnreadableRowsAreSkipped()
        {
            // The first row holds the separators ':', ';' and '=' and a non-ASCII letter; the
            // second has an empty key and the third a null value.
            var rows = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("a:b;c", "ü=1;2"),
                new KeyValuePair<string, string>("", "dropped"),
                new KeyValuePair<string, string>("k", null),
            };
            string packed = ImportMath.Pack(rows);
            // Two unreadable rows are put in front; they are skipped, and the rows after them
            // still read.
            List<KeyValuePair<string, string>> back = ImportMath.Unpack("bad!!:??;:abc;" + packed);
            // The empty-key row is gone, and the null value comes back as an empty string.
            Assert.Equal(2, back.Count);
            Assert.Equal("a:b;c", back[0].Key);
            Assert.Equal("ü=1;2", back[0].Value);
            Assert.Equal("k", back[1].Key);
            Assert.Equal("", back[1].Value);
            Assert.Empty(ImportMath.Unpack(null));

            // Entries splits on commas, trims each piece, drops empty ones and keeps only the
            // first of each repeat.
            Assert.Equal(new List<string> { "a", "b", "c" }, ImportMath.Entries("a, b,,a , c"));
        }
    }
}
