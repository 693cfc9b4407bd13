/*
 * Writes single-image GIFs with GifWriter to a temporary file and checks them, either by decoding
 * with System.Drawing or by reading the raw bytes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

namespace MovieToAniGIF.Tests
{
    public class GifWriterTests : IDisposable
    {
        /// <summary>
        /// A new name for each instance; xUnit builds one instance per test, and Dispose deletes
        /// the file afterwards.
        /// </summary>
        private readonly string m_file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".gif");

        public void Dispose()
        {
            File.Delete(m_file);
        }

        private void WriteOneImage(byte[] pixels, int w, int h, uint[] palette)
        {
            GifWriter gif = new GifWriter();
            Assert.True(gif.OpenForWriting(m_file, w, h, null, false, true, true));
            gif.WriteImage(pixels, w, h, palette, 0, 0, false, null);
            gif.Close();
        }

        [Fact]
        public void LzwCodesStayRightAcrossACodeTableReset()
        {
            // Random indices over 256 colours fill the 4096-code table several times.
            Random random = new Random(1);
            byte[] pixels = new byte[120 * 100];
            random.NextBytes(pixels);
            // Every one of the 256 entries differs, since green is 255 - i; the bytes run red,
            // green, blue from the low end, matching how the check below rebuilds each decoded
            // pixel.
            uint[] palette = Enumerable.Range(0, 256).Select(i => (uint)(i | (255 - i) << 8 | (i * 7 & 255) << 16)).ToArray();

            WriteOneImage(pixels, 120, 100, palette);

            using (Bitmap bm = new Bitmap(m_file))
            {
                for (int i = 0; i < pixels.Length; i++)
                {
                    Color c = bm.GetPixel(i % 120, i / 120);
                    Assert.Equal(palette[pixels[i]], (uint)(c.R | c.G << 8 | c.B << 16));
                }
            }
        }

        [Fact]
        public void LocalPaletteIsPaddedWithBlackToAPowerOfTwo()
        {
            WriteOneImage(new byte[] { 0, 1, 2, 1 }, 2, 2, new uint[] { 0x332211, 0x665544, 0x998877 });

            byte[] file = File.ReadAllBytes(m_file);
            // Header, screen descriptor and looping block take 32 bytes; the image descriptor's
            // packed byte follows at 41: a local table of 2^(1+1) entries.
            Assert.Equal(0x2C, file[32]);
            // 0x81 is the local-table flag 0x80 plus a size field of 1; three colours need four
            // slots, so one black entry follows them, and each colour is written low byte first.
            Assert.Equal(0x81, file[41]);
            Assert.Equal(new byte[] { 0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0x77, 0x88, 0x99, 0, 0, 0 }, file.Skip(42).Take(12));
        }

        [Fact]
        public void OpenForWritingReportsAFileThatCannotBeCreated()
        {
            // The folder is a fresh GUID that does not exist, so the file cannot be created and
            // OpenForWriting must return false.
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "x.gif");
            Assert.False(new GifWriter().OpenForWriting(file, 2, 2, null, false, true, true));
        }
    }
}
