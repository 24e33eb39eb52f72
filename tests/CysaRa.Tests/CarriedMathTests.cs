// Tests of CarriedMath: which gear goes to which place on the body, how it is laid there, and the text peers read.
using System.Collections.Generic;
using CysaRa.Content;
using Xunit;

namespace CysaRa.Tests
{
    /// <summary>
    /// Each fact builds plain CarriedPick, CarriedBox or CarriedItem values through the helpers
    /// below, hands them to one CarriedMath call, and checks the slots, flags, positions or text
    /// that come back.
    /// </summary>
    public class CarriedMathTests
    {
        /// <summary>
        /// Key is order + 1, so order 0 gets key 1 and picks built with different orders never
        /// share a key.
        /// </summary>
        private static CarriedPick Pick(int order, bool hip, bool back)
        {
            return new CarriedPick { Key = order + 1, Order = order, Hip = hip, Back = back };
        }

        /// <summary>
        /// A unit cube (half 0.5 each way) centred at (x, 0, z) and turned by `turn` radians about
        /// the up axis; for turn 0 the axes are (1,0,0) and (0,0,1), and cos² + sin² = 1 keeps them
        /// unit length and at right angles.
        /// </summary>
        private static CarriedBox Box(float x, float z, float turn)
        {
            float cos = (float)System.Math.Cos(turn);
            float sin = (float)System.Math.Sin(turn);
            return new CarriedBox
            {
                Center = new CarriedVec(x, 0f, z),
                AxisX = new CarriedVec(cos, 0f, -sin),
                AxisY = new CarriedVec(0f, 1f, 0f),
                AxisZ = new CarriedVec(sin, 0f, cos),
                Half = new CarriedVec(0.5f, 0.5f, 0.5f)
            };
        }

        /// <summary>
        /// Bounds are centred on the origin, half of each size either way: x = 0.1 gives Min.X =
        /// -0.05 and Max.X = 0.05.
        /// </summary>
        private static CarriedItem Item(int slot, CarriedLie lie, float x, float y, float z)
        {
            return new CarriedItem
            {
                Slot = slot,
                Lie = lie,
                Min = new CarriedVec(-x / 2f, -y / 2f, -z / 2f),
                Max = new CarriedVec(x / 2f, y / 2f, z / 2f)
            };
        }

        [Fact]
        public void SlotsRunFromTheRightHipToTheSecondBackPlace()
        {
            // HeldRight, 3 and 8 all fail IsSlot, while RightHip through BackTwo pass.
            Assert.False(CarriedMath.IsSlot(CarriedMath.HeldRight));
            Assert.False(CarriedMath.IsSlot(3));
            Assert.True(CarriedMath.IsSlot(CarriedMath.RightHip));
            Assert.True(CarriedMath.IsSlot(CarriedMath.BackTwo));
            Assert.False(CarriedMath.IsSlot(8));
            Assert.True(CarriedMath.IsHip(CarriedMath.LeftHip) && !CarriedMath.IsHip(CarriedMath.BackOne));
            Assert.True(CarriedMath.IsBack(CarriedMath.BackOne) && !CarriedMath.IsBack(CarriedMath.LeftHip));
            Assert.Equal("right hip", CarriedMath.SlotWord(CarriedMath.RightHip));
            Assert.Equal("back two", CarriedMath.SlotWord(CarriedMath.BackTwo));
            // 0 is not a slot, and it reads as "none".
            Assert.Equal("none", CarriedMath.SlotWord(0));
        }

        [Fact]
        public void AHipItemFitsOnlyAboveTheFloorAndUnderTheLongestAllowed()
        {
            CarriedBody plain = CarriedBody.Plain;
            Assert.True(CarriedMath.HipFits(plain, 1.0f));
            Assert.False(CarriedMath.HipFits(plain, 1.1f));
            Assert.False(CarriedMath.HipFits(plain, 0f));
            // The longest hip item grows with HipY: on the plain body the limit lies between 1.0
            // and 1.1, and with HipY 2 it lies between 1.25 and 1.3.
            CarriedBody tall = new CarriedBody { HipY = 2f };
            Assert.True(CarriedMath.HipFits(tall, 1.25f));
            Assert.False(CarriedMath.HipFits(tall, 1.3f));
        }

        [Fact]
        public void HeldItemsSortFirstToolsLastThenRecentBestAndOrder()
        {
            CarriedPick plain = Pick(0, true, false);
            // In each pair below, the pick expected first has the worse Order, 9 against 0. Held,
            // Recent and Best must therefore outrank Order, and Tool must push a pick back even
            // against Order 9.
            Assert.True(CarriedMath.Compare(new CarriedPick { Held = true, Order = 9 }, plain) < 0);
            Assert.True(CarriedMath.Compare(new CarriedPick { Tool = true }, new CarriedPick { Order = 9 }) > 0);
            Assert.True(CarriedMath.Compare(new CarriedPick { Recent = 2f, Order = 9 }, new CarriedPick { Recent = 1f }) < 0);
            Assert.True(CarriedMath.Compare(new CarriedPick { Best = 2f, Order = 9 }, new CarriedPick { Best = 1f }) < 0);
            Assert.True(CarriedMath.Compare(new CarriedPick { Order = 1 }, new CarriedPick { Order = 2 }) < 0);
        }

        [Fact]
        public void HipsFillFirstAndBackOnlyGearWinsTheBack()
        {
            CarriedPick first = Pick(0, true, true);
            CarriedPick second = Pick(1, true, true);
            CarriedPick third = Pick(2, true, true);
            CarriedPick backA = Pick(3, false, true);
            CarriedPick backB = Pick(4, false, true);
            // The list is shuffled so that the result depends on Order, not on list position.
            var picks = new List<CarriedPick> { backB, third, first, backA, second };
            // Every slot starts at 99, so each assert below shows that Assign wrote the value.
            picks.ForEach(p => p.Slot = 99);
            CarriedMath.Assign(picks);

            Assert.Equal(CarriedMath.RightHip, first.Slot);
            Assert.Equal(CarriedMath.LeftHip, second.Slot);
            // The third hip-capable pick could also go on the back, yet it gets 0. The two
            // back-only picks take both back places and it is left with none.
            Assert.Equal(0, third.Slot);
            Assert.Equal(CarriedMath.BackOne, backA.Slot);
            Assert.Equal(CarriedMath.BackTwo, backB.Slot);

            // A held pick goes ahead of the rest for the hips.
            CarriedPick held = Pick(7, true, false);
            held.Held = true;
            CarriedPick a = Pick(0, true, false);
            CarriedPick b = Pick(1, true, false);
            CarriedMath.Assign(new List<CarriedPick> { a, b, held });
            // The held pick has order 7 but still takes the right hip ahead of a (order 0). That
            // pushes b, which would otherwise have had a hip, off to 0.
            Assert.Equal(CarriedMath.RightHip, held.Slot);
            Assert.Equal(0, b.Slot);
        }

        [Fact]
        public void ItemsKeepTheSideTheyHadAndAShieldGoesToItsPlace()
        {
            CarriedPick lone = Pick(0, false, true);
            lone.Before = CarriedMath.BackTwo;
            CarriedMath.Assign(new List<CarriedPick> { lone });
            // A lone back pick that was on BackTwo stays there rather than moving to the first
            // back place.
            Assert.Equal(CarriedMath.BackTwo, lone.Slot);

            CarriedPick shield = Pick(0, false, true);
            shield.Shield = true;
            shield.Before = CarriedMath.BackTwo;
            CarriedMath.Assign(new List<CarriedPick> { shield });
            // A shield goes to BackOne even though it was last on BackTwo, so the shield rule
            // outranks the remembered place.
            Assert.Equal(CarriedMath.BackOne, shield.Slot);

            CarriedPick left = Pick(0, true, false);
            left.Before = CarriedMath.LeftHip;
            CarriedPick right = Pick(1, true, false);
            right.Before = CarriedMath.RightHip;
            CarriedMath.Assign(new List<CarriedPick> { left, right });
            // Left has the lower order, which would win the right hip, but both picks keep the
            // sides they had.
            Assert.Equal(CarriedMath.LeftHip, left.Slot);
            Assert.Equal(CarriedMath.RightHip, right.Slot);

            CarriedPick board = Pick(0, false, true);
            board.Shield = true;
            CarriedPick sword = Pick(1, false, true);
            CarriedMath.Assign(new List<CarriedPick> { board, sword });
            // With no remembered places, the shield takes BackOne and the sword takes the other
            // back place.
            Assert.Equal(CarriedMath.BackOne, board.Slot);
            Assert.Equal(CarriedMath.BackTwo, sword.Slot);
        }

        [Fact]
        public void BoxesOverlapOnlyWhenNoAxisSeparatesThem()
        {
            CarriedBox a = Box(0f, 0f, 0f);
            Assert.True(CarriedMath.Overlap(a, Box(0.9f, 0f, 0f)));
            Assert.False(CarriedMath.Overlap(a, Box(1.5f, 0f, 0f)));
            // At exactly 1.0 apart the faces only touch, and that does not count as overlap.
            Assert.False(CarriedMath.Overlap(a, Box(1.0f, 0f, 0f)));
            // Turned 45 degrees, its square reaches over the first box's corner, yet they do not touch.
            Assert.False(CarriedMath.Overlap(a, Box(1.1f, 1.1f, (float)System.Math.PI / 4f)));
            // Along the diagonal, a's corner reaches 0.707 and the turned box's face reaches 0.5,
            // a total of 1.207. The centres here are 0.8·√2 ≈ 1.131 apart, so they overlap; at 1.1
            // the centres are ≈ 1.556 apart, which leaves a gap of ≈ 0.349.
            Assert.True(CarriedMath.Overlap(a, Box(0.8f, 0.8f, (float)System.Math.PI / 4f)));
        }

        [Fact]
        public void LayoutStacksTheBackOutwardAndHangsHipsAtTheirSide()
        {
            CarriedBody body = CarriedBody.Plain;
            CarriedItem inner = Item(CarriedMath.BackOne, CarriedLie.TipUp, 0.1f, 0.9f, 0.04f);
            CarriedItem outer = Item(CarriedMath.BackTwo, CarriedLie.TipUp, 0.12f, 1.0f, 0.05f);
            CarriedItem right = Item(CarriedMath.RightHip, CarriedLie.TipDown, 0.08f, 0.6f, 0.03f);
            CarriedItem left = Item(CarriedMath.LeftHip, CarriedLie.TipDown, 0.08f, 0.6f, 0.03f);
            // Slot 0 is no place, so this item is left unplaced.
            CarriedItem stray = Item(0, CarriedLie.TipUp, 0.1f, 0.5f, 0.1f);
            // An item with zero size is not placed even though its slot is valid.
            CarriedItem flat = Item(CarriedMath.RightHip, CarriedLie.TipUp, 0f, 0f, 0f);
            var items = new List<CarriedItem> { inner, outer, right, left, stray, flat };
            CarriedMath.Layout(body, items);

            Assert.True(inner.Placed && outer.Placed && right.Placed && left.Placed);
            Assert.False(stray.Placed);
            Assert.False(flat.Placed);
            // For a TipUp item, Thick comes out as its z depth, 0.04.
            Assert.Equal(0.04f, inner.Thick, 4);
            // The back lies toward -z: the inner item sits behind the surface, the outer one beyond it, apart.
            Assert.True(inner.Box.Center.Z < body.BackZ);
            Assert.True(outer.Box.Center.Z < inner.Box.Center.Z);
            Assert.False(CarriedMath.Overlap(inner.Box, outer.Box));
            Assert.True(right.Box.Center.X > body.HipX);
            Assert.True(left.Box.Center.X < -body.HipX);
            // The right hip item's top along the up axis sits at HipY + HipTop, to three places.
            Assert.Equal(body.HipY + CarriedMath.HipTop, right.Box.High(new CarriedVec(0f, 1f, 0f)), 3);
            Assert.False(CarriedMath.Overlap(right.Box, inner.Box));
            Assert.False(CarriedMath.Overlap(left.Box, outer.Box));
        }

        [Fact]
        public void TheOuterBackItemSettlesInWhereTheInnerOnesPointsLeaveRoom()
        {
            // The inner item's hull is 0.1 deep, but its mesh lies only in the 0.02 on the body's side.
            var points = new List<CarriedVec>();
            // This is a 21 × 81 grid over x ±0.1 and y ±0.4, laid at z -0.05 and -0.03. The inner
            // hull spans z -0.05 to 0.05, so the points fill only its -z end, 0.02 deep.
            for (int i = -10; i <= 10; i++)
            {
                for (int j = -40; j <= 40; j++)
                {
                    points.Add(new CarriedVec(i * 0.01f, j * 0.01f, -0.05f));
                    points.Add(new CarriedVec(i * 0.01f, j * 0.01f, -0.03f));
                }
            }
            CarriedItem inner = Item(CarriedMath.BackOne, CarriedLie.TipUp, 0.2f, 0.8f, 0.1f);
            CarriedItem outer = Item(CarriedMath.BackTwo, CarriedLie.TipUp, 0.3f, 0.8f, 0.04f);
            // With no points yet, this first layout places the outer item against the inner item's
            // hull alone.
            CarriedMath.Layout(CarriedBody.Plain, new List<CarriedItem> { inner, outer });
            float hullOnly = outer.Box.Center.Z;

            inner.Points = points.ToArray();
            CarriedMath.Layout(CarriedBody.Plain, new List<CarriedItem> { inner, outer });
            // The hull is 0.1 deep and the points only 0.02, so the outer item settles 0.1 - 0.02
            // = 0.08 further toward +z, that is, toward the body.
            Assert.Equal(hullOnly + 0.08f, outer.Box.Center.Z, 3);
        }

        [Fact]
        public void PackedTextReadsBackAndBadRunsAreDropped()
        {
            // Pack joins the four numbers with commas, keeping the minus sign.
            Assert.Equal("6,-123,1,3", CarriedMath.Pack(6, -123, 1, 3));
            // Runs are separated by ';', and each one reads back to its four numbers in order.
            List<int[]> read = CarriedMath.Unpack(CarriedMath.Pack(6, -123, 1, 3) + ";" + CarriedMath.Pack(4, 55, 0, 1));
            Assert.Equal(2, read.Count);
            Assert.Equal(new[] { 6, -123, 1, 3 }, read[0]);
            Assert.Equal(new[] { 4, 55, 0, 1 }, read[1]);

            // Hidden reads back as no runs, and null does too.
            Assert.Empty(CarriedMath.Unpack(CarriedMath.Hidden));
            Assert.Empty(CarriedMath.Unpack(null));
            // Every run in this string is dropped. They range from one whose first field is not a
            // number to one with only three numbers.
            Assert.Empty(CarriedMath.Unpack("x,1,0,1;4,0,0,1;9,1,0,1;4,1,0"));
            // Two runs that name place 4 yield a single run.
            Assert.Single(CarriedMath.Unpack("4,1,0,1;4,2,0,1"));

            // Old back numbers 1 to 3 fill the first back place, then the second; a third has nowhere to go.
            List<int[]> old = CarriedMath.Unpack("1,10,0,1;2,11,0,1;3,12,0,1");
            // The third old run has no place left, so it is dropped.
            Assert.Equal(2, old.Count);
            Assert.Equal(CarriedMath.BackOne, old[0][0]);
            Assert.Equal(CarriedMath.BackTwo, old[1][0]);
        }

        [Fact]
        public void CellsFloorAndTheirKeysKeepXAndYApart()
        {
            // Bin floors instead of truncating: -0.01 goes to -1, not 0.
            Assert.Equal(0, CarriedMath.Bin(0.01f));
            Assert.Equal(-1, CarriedMath.Bin(-0.01f));
            Assert.Equal(2, CarriedMath.Bin(0.05f));
            Assert.Equal(1L, CarriedMath.Key(1, -1) >> 32);
            // If y were sign-extended into the key, -1 would fill the high half and this shift
            // would give -1. It gives 0, so y stays out of the high 32 bits, which hold x alone.
            Assert.Equal(0L, CarriedMath.Key(0, -1) >> 32);
            Assert.Equal(-1L, CarriedMath.Key(-1, -1) >> 32);
            // Swapping x and y gives a different key, so (0, -1) and (-1, 0) never collide.
            Assert.NotEqual(CarriedMath.Key(0, -1), CarriedMath.Key(-1, 0));
        }
    }
}
