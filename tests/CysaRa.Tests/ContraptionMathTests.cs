// Tests of ContraptionMath: part kinds, masses and forces, reactions and the contraption save text.
using System.Collections.Generic;
using CysaRa.Content;
using Xunit;

namespace CysaRa.Tests
{
    /// <summary>
    /// Each fact calls ContraptionMath's static members with fixed inputs, sometimes with kind and
    /// part constants from RuneMoveMath and RuneEmitMath, so the facts share no state and can run
    /// in any order.
    /// </summary>
    public class ContraptionMathTests
    {
        [Fact]
        public void PartsAreKnownByTheirPrefabAndUnknownOnesArePlanks()
        {
            // KindOf maps a prefab name to a kind code, so the part constants and the literal
            // names here must stay in step with what KindOf matches.
            Assert.Equal(ContraptionMath.Fan, ContraptionMath.KindOf(ContraptionMath.FanPart));
            Assert.Equal(ContraptionMath.Shock, ContraptionMath.KindOf(ContraptionMath.ShockPart));
            Assert.Equal(ContraptionMath.Light, ContraptionMath.KindOf("MP_Rune_Runaljos"));
            Assert.Equal(RuneMoveMath.Steer, ContraptionMath.KindOf(RuneMoveMath.SteerPart));
            // Flame and steer parts are named in the rune classes but still resolve through
            // ContraptionMath.KindOf, so one lookup serves every part family.
            Assert.Equal(ContraptionMath.Flame, ContraptionMath.KindOf(RuneEmitMath.FlamePart));
            Assert.True(ContraptionMath.Emitter(ContraptionMath.KindOf(RuneEmitMath.BeamPart)));
            // A prefab that matches no known part falls back to Plank instead of failing.
            Assert.Equal(ContraptionMath.Plank, ContraptionMath.KindOf("wood_beam"));
        }

        [Fact]
        public void StructuralKindsAreNoDevicesAndOnlyDrivenKindsNeedPower()
        {
            // Device, Powered and Emitter are separate flags: a bomb is a device that needs no
            // power, and frost is an emitter while water is not.
            Assert.False(ContraptionMath.Device(ContraptionMath.Wheel));
            Assert.False(ContraptionMath.Device(ContraptionMath.Wing));
            Assert.True(ContraptionMath.Device(ContraptionMath.Bomb));
            Assert.True(ContraptionMath.Powered(ContraptionMath.Fan));
            Assert.True(ContraptionMath.Powered(ContraptionMath.Beam));
            Assert.True(ContraptionMath.Powered(RuneMoveMath.Hover));
            Assert.False(ContraptionMath.Powered(ContraptionMath.Bomb));
            Assert.True(ContraptionMath.Emitter(ContraptionMath.Frost));
            Assert.False(ContraptionMath.Emitter(ContraptionMath.Water));
        }

        [Fact]
        public void DensityFollowsTheKindAndStonyPlanksWeighMore()
        {
            // The second argument is the prefab, passed as null for kinds other than plank, where
            // the kind alone sets the density.
            Assert.Equal(0.2f, ContraptionMath.Density(ContraptionMath.Balloon, null));
            Assert.Equal(0.5f, ContraptionMath.Density(RuneMoveMath.Sled, null));
            Assert.Equal(1.2f, ContraptionMath.Density(ContraptionMath.Bomb, null));
            // For planks the prefab decides: a stone piece and a wood-iron piece both give 2.4,
            // while a plain wood floor stays at 0.5.
            Assert.Equal(2.4f, ContraptionMath.Density(ContraptionMath.Plank, "Piece_Stone_Wall"));
            Assert.Equal(2.4f, ContraptionMath.Density(ContraptionMath.Plank, "woodiron_beam"));
            Assert.Equal(0.5f, ContraptionMath.Density(ContraptionMath.Plank, "wood_floor"));
        }

        [Fact]
        public void MassStaysInItsBoundsAndBuoyancyGrowsWithDepthUpToFullySunk()
        {
            // 2 × 0.5 = 1 gives 100, so on that hundredfold scale 50 × 2.4 would be 12000 and 400
            // acts as a ceiling; 5 is the floor that both a tiny size and NaN fall back to.
            Assert.Equal(100f, ContraptionMath.Mass(2f, 0.5f));
            Assert.Equal(400f, ContraptionMath.Mass(50f, 2.4f));
            Assert.Equal(5f, ContraptionMath.Mass(0.01f, 0.5f));
            Assert.Equal(5f, ContraptionMath.Mass(float.NaN, 0.5f));

            // Depth 0.5 gives 98, exactly half of the 196 that depth 3 gives, so the lift grows
            // with depth until the body counts as fully sunk; a negative depth gives none.
            Assert.Equal(98f, ContraptionMath.Buoyancy(0.5f, 1f, 10f, 0.5f, -9.8f), 3);
            Assert.Equal(196f, ContraptionMath.Buoyancy(3f, 1f, 10f, 0.5f, -9.8f), 3);
            Assert.Equal(0f, ContraptionMath.Buoyancy(-1f, 1f, 10f, 0.5f, -9.8f));
        }

        [Fact]
        public void PartCountsAndSizeAreBounded()
        {
            // 31 is the largest part count that fits and negatives never do; NaN fails the size
            // check; one part is not a whole contraption but two are.
            Assert.True(ContraptionMath.Fits(31));
            Assert.False(ContraptionMath.Fits(32));
            Assert.False(ContraptionMath.Fits(-1));
            Assert.True(ContraptionMath.Within(16f));
            Assert.False(ContraptionMath.Within(float.NaN));
            Assert.False(ContraptionMath.Whole(1));
            Assert.True(ContraptionMath.Whole(2));
        }

        [Fact]
        public void GripDependsOnWheelsDownAndAltitude()
        {
            // One wheel down gives drag and two give wheel grip; at altitude 3 even four wheels
            // give air grip, and a NaN altitude falls back to drag.
            Assert.Equal(ContraptionMath.DragGrip, ContraptionMath.Damping(0f, 1));
            Assert.Equal(ContraptionMath.WheelGrip, ContraptionMath.Damping(0f, 2));
            Assert.Equal(ContraptionMath.AirGrip, ContraptionMath.Damping(3f, 4));
            Assert.Equal(ContraptionMath.DragGrip, ContraptionMath.Damping(float.NaN, 0));
            // CanRise accepts zero but neither a small negative value nor NaN.
            Assert.True(ContraptionMath.CanRise(0f));
            Assert.False(ContraptionMath.CanRise(-0.5f));
            Assert.False(ContraptionMath.CanRise(float.NaN));
        }

        [Fact]
        public void FansPushUpToFourAndWingsOnlyCatchAFastSinkingBody()
        {
            // Six fans at zero give 24, which the title's cap of four explains; no fans give
            // nothing; moving the first argument to 19.5 against 20 cuts the push of four fans to
            // 12.
            Assert.Equal(24f, ContraptionMath.FanPush(0f, 20f, 6));
            Assert.Equal(0f, ContraptionMath.FanPush(0f, 20f, 0));
            Assert.Equal(12f, ContraptionMath.FanPush(19.5f, 20f, 4), 3);

            // A wing needs both enough of the first value and a fast enough sink: 3, or a sink of
            // only -1, gives nothing, while a sink of -5 gives 1.47.
            Assert.Equal(0f, ContraptionMath.WingKick(3f, -5f, -9.8f, 0.1f));
            Assert.Equal(0f, ContraptionMath.WingKick(6f, -1f, -9.8f, 0.1f));
            Assert.Equal(1.47f, ContraptionMath.WingKick(6f, -5f, -9.8f, 0.1f), 3);
            Assert.Equal(0.5f, ContraptionMath.WingKick(6f, -2f, -9.8f, 0.1f), 3);
            // WingPullAhead gives 0.25 for a sink of -1 and nothing once the body rises at +1.
            Assert.Equal(0.25f, ContraptionMath.WingPullAhead(6f, -1f, 0.1f), 3);
            Assert.Equal(0f, ContraptionMath.WingPullAhead(6f, 1f, 0.1f));
        }

        [Fact]
        public void ReactionsDoNotDependOnOrderAndBombsGrowAndQuench()
        {
            // Across these lines the pairs come in mixed order, shock before water but water
            // before bomb, so callers need not sort the two kinds; two fans give NoReaction.
            Assert.Equal(ContraptionMath.WetShock, ContraptionMath.Reaction(ContraptionMath.Shock, ContraptionMath.Water));
            Assert.Equal(ContraptionMath.WetBomb, ContraptionMath.Reaction(ContraptionMath.Water, ContraptionMath.Bomb));
            Assert.Equal(ContraptionMath.BombChain, ContraptionMath.Reaction(ContraptionMath.Bomb, ContraptionMath.Bomb));
            Assert.Equal(ContraptionMath.FireWind, ContraptionMath.Reaction(ContraptionMath.Fan, ContraptionMath.Flame));
            Assert.Equal(ContraptionMath.FrostWater, ContraptionMath.Reaction(ContraptionMath.Water, ContraptionMath.Frost));
            Assert.Equal(ContraptionMath.Steam, ContraptionMath.Reaction(ContraptionMath.Water, ContraptionMath.Flame));
            Assert.Equal(ContraptionMath.NoReaction, ContraptionMath.Reaction(ContraptionMath.Fan, ContraptionMath.Fan));

            // The radius grows from 4 to 6 as the first argument rises from 10 to 40, and a wet
            // bomb's 6 drops to 3.
            Assert.Equal(4f, ContraptionMath.BlastRadius(10f, false));
            Assert.Equal(6f, ContraptionMath.BlastRadius(40f, false));
            Assert.Equal(3f, ContraptionMath.BlastRadius(40f, true));
            // Wetness also switches a shock's reach to its wet radius, while a dry shock deals the
            // plain ShockDamage.
            Assert.Equal(ContraptionMath.ShockWetRadius, ContraptionMath.ShockReach(true));
            Assert.Equal(ContraptionMath.ShockDamage, ContraptionMath.ShockHit(false));
            Assert.Equal(13.6f, ContraptionMath.RunCost(2, 3, 1, 3), 3);
        }

        [Fact]
        public void SavedPartsReadBackAndBrokenEntriesAreSkipped()
        {
            // The four entries exercise the encoder's filtering: a good wheel, a prefab containing
            // the ';' field separator, a null entry, and a plank with a NaN coordinate.
            var parts = new List<ContraptionMath.Spec>
            {
                new ContraptionMath.Spec { Prefab = ContraptionMath.WheelPart, X = 1.5f, Y = -2f, Z = 0.125f, QX = 0f, QY = 0.7071068f, QZ = 0f, QW = 0.7071068f },
                new ContraptionMath.Spec { Prefab = "bad;name" },
                null,
                new ContraptionMath.Spec { Prefab = "wood_beam", X = float.NaN },
            };
            string text = ContraptionMath.Encode(parts);
            List<ContraptionMath.Spec> back = ContraptionMath.Decode(text);
            // Only the wheel and the plank come back: the null entry and the name with ';' are
            // dropped, and the plank is kept with its NaN coordinate read back as 0.
            Assert.Equal(2, back.Count);
            Assert.Equal(ContraptionMath.Wheel, back[0].Kind);
            Assert.Equal(1.5f, back[0].X);
            Assert.Equal(-2f, back[0].Y);
            Assert.Equal(0.125f, back[0].Z);
            // 0.7071068 is the quaternion component of a quarter turn about Y; comparing to three
            // places allows for rounding in the text.
            Assert.Equal(0.707f, back[0].QY, 3);
            Assert.Equal("wood_beam", back[1].Prefab);
            Assert.Equal(0f, back[1].X);

            // Entries split on '|', fields on ';' and numbers on ','; the first entry has only two
            // coordinates, the second no prefab and the last a non-numeric X, so only the third is
            // read.
            List<ContraptionMath.Spec> mixed = ContraptionMath.Decode("x;1,2|;1,2,3;0,0,0,1|wood;1,2,3;0,0,0,5|wood;a,2,3;0,0,0,1");
            Assert.Single(mixed);
            // The kept entry was written with rotation 0,0,0,5 yet reads back with QW 1, so the
            // decoder scales the rotation to unit length.
            Assert.Equal(1f, mixed[0].QW);
            Assert.Equal(0f, mixed[0].QZ);
            // A null text decodes to an empty list, not to null.
            Assert.Empty(ContraptionMath.Decode(null));
            Assert.Equal(1, ContraptionMath.Count(back, ContraptionMath.Wheel));
        }

        [Fact]
        public void DecodeReadsNoMoreThanTheCap()
        {
            var many = new List<string>();
            // Five entries beyond PartsCap are joined, and the decoder stops at the cap instead of
            // failing.
            for (int i = 0; i < ContraptionMath.PartsCap + 5; i++) many.Add("wood;0,0,0;0,0,0,1");
            Assert.Equal(ContraptionMath.PartsCap, ContraptionMath.Decode(string.Join("|", many)).Count);
        }

        [Fact]
        public void ExportedJsonIsEscapedAndRecognised()
        {
            var parts = new List<ContraptionMath.Spec> { new ContraptionMath.Spec { Prefab = "wood", X = 1f } };
            // The name carries quotes and a newline and the creator a backslash, which are the
            // characters JSON must escape.
            string json = ContraptionMath.Json("My \"cart\"\nTwo", "a\\b", parts);
            Assert.Contains("\"name\": \"My \\\"cart\\\" Two\"", json);
            Assert.Contains("\"creator\": \"a\\\\b\"", json);
            Assert.Contains("\"pos\": [1, 0, 0]", json);
            Assert.True(ContraptionMath.IsContraption(json));
            // A bare object with a contraption flag is not enough for IsContraption to recognise
            // it.
            Assert.False(ContraptionMath.IsContraption("{\"contraption\":true}"));
        }

        [Fact]
        public void CleanNameKeepsLettersDigitsAndUnderscoresAndRefusesEmptyOrLong()
        {
            // Outer spaces are trimmed, the inner space and '-' both become '_', and '!' is
            // dropped.
            Assert.Equal("My_cart_2", ContraptionMath.CleanName("  My cart-2!  "));
            // A name with nothing usable left gives null, as does one over 40 characters; exactly
            // 40 is kept whole.
            Assert.Null(ContraptionMath.CleanName("!!!"));
            Assert.Null(ContraptionMath.CleanName(new string('a', 41)));
            Assert.Equal(40, ContraptionMath.CleanName(new string('a', 40)).Length);
        }
    }
}
