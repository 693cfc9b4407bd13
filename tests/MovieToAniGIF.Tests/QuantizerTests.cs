using System;
using System.Linq;
using Xunit;

namespace MovieToAniGIF.Tests
{
    public class QuantizerTests
    {
        private static unsafe uint[] Palette(OctreeQuantizer quant, uint[] pixels)
        {
            fixed (uint* p = pixels)
            {
                return quant.GeneratePalette(p, pixels.Length);
            }
        }

        [Fact]
        public void FewColoursComeBackExactly()
        {
            uint[] colours = { 0xFF112233, 0xFFC0FFEE, 0xFF000000 };
            uint[] palette = Palette(new OctreeQuantizer(256), new uint[] { colours[0], colours[1], colours[2], colours[0] });
            Assert.Equal(colours.OrderBy(c => c), palette.OrderBy(c => c));
        }

        [Fact]
        public void MoreColoursThanTheLimitGiveAtMostTheLimit()
        {
            uint[] pixels = Enumerable.Range(0, 1000).Select(i => 0xFF000000 | (uint)(i * 16777)).ToArray();
            Assert.InRange(Palette(new OctreeQuantizer(16), pixels).Length, 2, 16);
        }

        [Fact]
        public void FewerThanTwoColoursAreRefused()
        {
            Assert.Throws<ArgumentException>(() => new OctreeQuantizer(1));
        }

        [Fact]
        public void ALimitBelowEightFoldsEveryColourIntoTheRootAndKeepsItThere()
        {
            // Black, white and red lie under three root children, so a limit of two folds them
            // into the root; green and blue then arrive at the root as well.
            uint[] palette = Palette(new OctreeQuantizer(2), new uint[] { 0xFF000000, 0xFFFFFFFF, 0xFFFF0000, 0xFF00FF00, 0xFF0000FF });
            Assert.Equal(new uint[] { 0xFF666666 }, palette);
        }

        [Fact]
        public void ClosestPaletteMatchGivesTheIndexAndThePaletteMinusPixelErrors()
        {
            // 0x000000 and 0x010101 share a level-7 node, which is merged under a limit of two.
            OctreeQuantizer quant = new OctreeQuantizer(2);
            uint[] palette = Palette(quant, new uint[] { 0xFF000000, 0xFF010101, 0xFFFFFFFF });
            int black = Array.IndexOf(palette, 0xFF000000u);
            int white = Array.IndexOf(palette, 0xFFFFFFFFu);
            short[] errors = new short[4];

            // Through the tree, to the merged node.
            Assert.Equal(black, quant.ClosestPaletteMatch(0xFF010101, palette, 2, errors));
            Assert.Equal(new short[] { -1, -1, -1, 0 }, errors);

            // A colour the tree never saw falls back to the brute-force search.
            Assert.Equal(white, quant.ClosestPaletteMatch(0xFFF0E0D0, palette, 2, errors));
            Assert.Equal(new short[] { 0x2F, 0x1F, 0x0F, 0 }, errors);
        }

        [Fact]
        public void DitherGivesPaletteIndicesAndSpreadsTheError()
        {
            OctreeQuantizer quant = new OctreeQuantizer(256);
            uint[] palette = Palette(quant, new uint[] { 0xFF000000, 0xFFFFFFFF });
            uint[] grey = Enumerable.Repeat(0xFF808080u, 64).ToArray();
            byte[] output = new byte[64];

            Ditherer.DoDither32(grey, 8, 8, palette, output, quant);

            Assert.All(output, index => Assert.InRange(index, 0, palette.Length - 1));
            Assert.Contains((byte)0, output);
            Assert.Contains((byte)1, output);

            // 2x2 of grey 100: rows go top down, so the top row's error reaches the bottom row,
            // which comes out black, black instead of repeating the top row's black, white.
            uint[] grey100 = Enumerable.Repeat(0xFF646464u, 4).ToArray();
            output = new byte[4];
            Ditherer.DoDither32(grey100, 2, 2, palette, output, quant);
            byte black = (byte)Array.IndexOf(palette, 0xFF000000u), white = (byte)Array.IndexOf(palette, 0xFFFFFFFFu);
            Assert.Equal(new[] { black, white, black, black }, output);
        }
    }
}
