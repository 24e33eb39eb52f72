/*
 * Reads tree data shipped as resources in the content assembly and checks that TreeModel parses it
 * cleanly. Bad input must come back as problem strings rather than exceptions. The tests also
 * check how ceiling lists are read and how points are tallied. Embedded serves both the parse and
 * tally tests.
 */
using System.Collections.Generic;
using System.IO;
using CysaRa.Content;
using Xunit;

namespace CysaRa.Tests
{
    public class TreeTests
    {
        private static string Embedded(string name)
        {
            // GetManifestResourceStream returns null for an unknown name, and a using block over
            // null is legal, so the assertion below is what fails the test.
            using (Stream stream = typeof(TreeModel).Assembly.GetManifestResourceStream(name))
            {
                Assert.NotNull(stream);
                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        [Fact]
        public void TheShippedTreeAndItsMapReadWithoutProblems()
        {
            List<string> problems;
            // The tree file must parse with no problems at all and is not a map, while the second
            // file must be one.
            TreeDef tree = TreeModel.Parse(Embedded("CysaRa.Data.tree1121.json"), out problems);
            Assert.Empty(problems);
            Assert.NotEmpty(tree.Nodes);
            Assert.False(tree.IsMap);

            TreeDef map = TreeModel.Parse(Embedded("CysaRa.Data.treepoe.json"), out problems);
            Assert.Empty(problems);
            Assert.True(map.IsMap);
        }

        [Fact]
        public void UnreadableJsonAndUnknownFormatsAreReportedNotThrown()
        {
            List<string> problems;
            // Bad JSON returns null with exactly one problem, and an unknown format number is
            // named in the first problem.
            Assert.Null(TreeModel.Parse("{ not json", out problems));
            Assert.Single(problems);
            Assert.Null(TreeModel.Parse("{\"format\": 9}", out problems));
            Assert.Contains("format 9", problems[0]);
        }

        [Fact]
        public void CeilingsMustReadAndClimbOrTheFallbackStands()
        {
            int[] fallback = { 300 };
            // Commas, semicolons and spaces all separate values, and equal neighbours such as 20,
            // 20 are allowed. Assert.Same checks that the very same fallback array comes back for
            // a falling list, text, a lone 6000 or an empty string.
            Assert.Equal(new[] { 10, 20, 20, 40 }, TreeModel.ParseCeilings("10, 20;20 40", fallback));
            Assert.Same(fallback, TreeModel.ParseCeilings("10, 5", fallback));
            Assert.Same(fallback, TreeModel.ParseCeilings("10, x", fallback));
            Assert.Same(fallback, TreeModel.ParseCeilings("6000", fallback));
            Assert.Same(fallback, TreeModel.ParseCeilings("", fallback));
        }

        [Fact]
        public void DeedsCountWholePointsAndNegativeBossesCountNone()
        {
            List<string> problems;
            TreeDef tree = TreeModel.Parse(Embedded("CysaRa.Data.tree1121.json"), out problems);
            // Deeds 7 at 3 per point give 2 whole points, dropping the remainder of 1. Negative
            // bosses count none, and 0 floors per point yields 0 from 50 floors without throwing.
            var rules = new TreeRules { PerBoss = 10, DeedsPerPoint = 3, FloorsPerPoint = 0, PointCeilings = new[] { 300 } };
            TreeTally tally = TreeModel.Tally(tree, new TreeSources { Deeds = 7, Bosses = -2, Floors = 50 }, rules);
            Assert.Equal(2, tally.FromDeeds);
            Assert.Equal(0, tally.FromBosses);
            Assert.Equal(0, tally.FromFloors);
        }
    }
}
