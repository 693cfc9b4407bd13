/*
 * Halves a 32-bit pixel buffer in both directions by averaging every 2×2 block byte by byte.
 */
namespace MovieToAniGIF
{
    internal static class ImageResize
    {
        private static uint Avg4(uint a, uint b, uint c, uint d)
        {
            // Each byte position is summed separately, at most 1020, and divided with truncation:
            // 10, 11, 12 and 13 give 46/4 = 11.
            uint ar = (uint)((byte)(a) + (byte)(b) + (byte)(c) + (byte)(d));
            uint ag = (uint)((byte)(a >> 8) + (byte)(b >> 8) + (byte)(c >> 8) + (byte)(d >> 8));
            uint ab = (uint)((byte)(a >> 16) + (byte)(b >> 16) + (byte)(c >> 16) + (byte)(d >> 16));
            uint aa = (uint)((byte)(a >> 24) + (byte)(b >> 24) + (byte)(c >> 24) + (byte)(d >> 24));

            return ((ar / 4) | ((ag / 4) << 8) | ((ab / 4) << 16) | ((aa / 4) << 24));
        }

        public static unsafe uint[] Resize50Percent(uint* src, int w, int h, out int outW, out int outH)
        {
             outW = w / 2; outH = h / 2;

            uint[] output = new uint[outW * outH];

            if (null == output)
                return null;

            // Input narrower or shorter than two pixels yields null.
            if (outW <= 0 || outH <= 0)
                return null;

            // Stopping at h-1 and w-1 drops an odd last row or column, so w = 5 gives two output
            // columns.
            for (int irow = 0; irow < h - 1; irow += 2)
            {
                uint* row1 = &src[irow * w];
                uint* row2 = &src[(irow + 1) * w];

                for (int icol = 0; icol < w - 1; icol += 2)
                {
                    output[((irow / 2) * outW) + (icol / 2)] =
                        Avg4(*row1, *(row1 + 1), *row2, *(row2 + 1));

                    row1 += 2;
                    row2 += 2;
                }
            }

            return output;
        }
    }
}
