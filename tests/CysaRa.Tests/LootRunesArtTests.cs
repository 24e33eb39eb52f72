// Tests of LootRunesArt: a Rune word's icon is a stone slab with only its strokes carved in the glow colour.
using CysaRa.Content;
using UnityEngine;
using Xunit;

namespace CysaRa.Tests
{
    public class LootRunesArtTests
    {
        [Fact]
        public void OnlyTheStrokeIsCarvedAndTheRestOfTheSlabStaysStone()
        {
            // One upright stroke down the middle of a red word's icon.
            Sprite icon = LootRunesArt.Draw("test", new[] { new[] { 0.5f, 0.2f, 0.5f, 0.8f } }, Color.red, 1);
            Color carved = icon.texture.GetPixel(64, 64);
            Color stone = icon.texture.GetPixel(38, 64);

            Assert.True(carved.r > 0.8f, "the stroke is not carved: " + carved);
            Assert.True(stone.r < 0.6f, "the slab away from the stroke took the glow colour: " + stone);
        }
    }
}
