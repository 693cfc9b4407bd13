/** Ditherer
 * @brief Image dithering using modification of Floyd-Steinberg method
 */

using System;

/// <summary>
/// Error-diffusion ditherer. Each pixel of a 32-bit buffer becomes a palette index chosen by the
/// OctreeQuantizer. The byte-wise difference between the chosen entry and the pixel is pushed
/// onto neighbours that are not yet matched, so the source buffer is changed in place.
/// </summary>
class Ditherer {
    /**
     * @brief Dither a row of a 32-bit (8-bit per channel) image using a specified palette
     * @param bits32 Pointer to 32-bit image buffer
     * @param w Image width
     * @param h Image height
     * @param RowNum Row number to dither
     * @param pal Palette to use
     * @param maxPaletteSearchCount Maximum number of palette entries to search when finding match
     * @param bits8 Buffer to accept 8-bit image data
     * @param quant Palette quantizer (holds palette)
     */
    static unsafe void DitherRow32(uint* bits32, int w, int h, int RowNum, uint[] pal, uint maxPaletteSearchCount, byte[] bits8, OctreeQuantizer quant)
    {
        // CurrentLeft walks the row from its first pixel and CurrentRight marks its last. Each
        // branch matches that last pixel after its loop, because it has no right neighbour.
        uint* CurrentLeft = &bits32[RowNum * w]; // Pixel on the far left
        uint* CurrentRight = &bits32[((RowNum + 1) * w) - 1]; // Pixel on the far right
        int PalIndex = RowNum * w;
        // Every ClosestPaletteMatch call fills this with palette-minus-pixel per byte position,
        // and the ErrorizePixel calls that follow read it for the same pixel.
        short[] Perrors = new short[4];

        // The last row has no row below to take error, so only the right-neighbour share is spread
        // there.
        if (RowNum == h - 1)
        {
            while (CurrentLeft < CurrentRight)
            {
                //Determine the nearest palette entry to the current pixel
                bits8[PalIndex] = quant.ClosestPaletteMatch(*CurrentLeft, pal, maxPaletteSearchCount, Perrors);
                //Distribute the error to the right neighbor (7/16)
                ErrorizePixel(CurrentLeft + 1, Perrors, 7);
                CurrentLeft++;
                PalIndex++;
            }
            //Determine closest palette match for pixel on right edge of the image.
            bits8[PalIndex] = quant.ClosestPaletteMatch(*CurrentLeft, pal, maxPaletteSearchCount, Perrors);
        }
        else
        {
            // Starts directly under the first pixel, which has no under-left neighbour, so the
            // left edge spreads only 7, 5 and 1 sixteenths.
            uint* CurrentUnder = &bits32[(RowNum + 1) * w];

            //Determine closest palette match for pixel on left edge of image.
            bits8[PalIndex] = quant.ClosestPaletteMatch(*CurrentLeft, pal, maxPaletteSearchCount, Perrors);
            //Distribute to the right neighbor
            ErrorizePixel(CurrentLeft + 1, Perrors, 7);
            //Distribute to the pixel under the current pixel
            ErrorizePixel(CurrentUnder, Perrors, 5);
            //Distribute to the diagonal under-right neighbor
            ErrorizePixel(CurrentUnder + 1, Perrors, 1);
            // CurrentUnder is not advanced here, so from now on it sits under-left of CurrentLeft,
            // and offsets 0, 1 and 2 reach under-left, under and under-right.
            CurrentLeft++;
            PalIndex++;

            while (CurrentLeft < CurrentRight)
            {
                //Determine the closest palette match for the current pixel.
                bits8[PalIndex] = quant.ClosestPaletteMatch(*CurrentLeft, pal, maxPaletteSearchCount, Perrors);
                //Distribute to the right neighbor
                ErrorizePixel(CurrentLeft + 1, Perrors, 7);
                //Distribute to the under-left neighbor
                ErrorizePixel(CurrentUnder, Perrors, 3);
                //Distribute to the pixel under the current pixel
                ErrorizePixel(CurrentUnder + 1, Perrors, 5);
                //Distribute to the diagonal neighbor under and to the right of the current pixel
                ErrorizePixel(CurrentUnder + 2, Perrors, 1);
                CurrentLeft++;
                PalIndex++;
                CurrentUnder++;
            }

            //Determine the closest palette match for the right-most pixel in the row.
            bits8[PalIndex] = quant.ClosestPaletteMatch(*CurrentLeft, pal, maxPaletteSearchCount, Perrors);
            //Distribute to the under-left neighbor
            ErrorizePixel(CurrentUnder, Perrors, 3);
            //Distribute to the pixel under this one
            ErrorizePixel(CurrentUnder + 1, Perrors, 5);
        }
    }

    /**
     * @brief Dither an image using a specified color palette
     * @param oldPixels 32-bit image buffer
     * @param w Image width
     * @param h Image height
     * @param palette Color palette
     * @param newbits 8-bit image buffer to accept dither output
     * @param quant Octree quantizer holding palette
     */
    public static unsafe void DoDither32(uint[] oldPixels, int w, int h, uint[] palette, byte[] newbits, OctreeQuantizer quant)
    {
        // Pins the managed array so the pointer overload can walk it while the garbage collector
        // cannot move it.
        fixed (uint* oldbits = oldPixels)
        {
            DoDither32(oldbits, w, h, palette, newbits, quant);
        }
    }

    public static unsafe void DoDither32(uint* oldbits, int w, int h, uint[] palette, byte[] newbits, OctreeQuantizer quant)
    {
        // Rows are dithered from the first one down to the last, so the error each row pushes
        // down reaches pixels not yet matched, and each call lets the fallback search cover the
        // whole palette.
        for (int i = 0;i < h;i++) {
            DitherRow32(oldbits, w, h, i, palette, (uint)palette.Length, newbits, quant);
        }
    }

    /**
     * @brief Share error with adjacent pixel
     * @param pxl Pixel to adjust
     * @param errors RGBA errors to distribute
     * @param factor Dithering distribution factor
     */
    private static unsafe void ErrorizePixel(uint* pxl, short[] errors, int factor)
    {
        // Bytes are taken by position: byte 0 into a, byte 1 into r, byte 2 into g and byte 3 into
        // b, matching errors[0..3].
        int a, r, g, b;

        a = (byte)(*pxl);
        r = (int)(((*pxl) & 0xFF00) >> 8);
        g = (int)(((*pxl) & 0xFF0000) >> 16);
        b = (int)(((*pxl) & 0xFF000000) >> 24);

        // Subtracting factor/16 of palette-minus-pixel pushes the neighbour the opposite way.
        // Division truncates toward zero: error -20 with factor 7 gives -140/16 = -8, so the byte
        // rises by 8.
        a -= factor * errors[0] / 16;
        r -= factor * errors[1] / 16;
        g -= factor * errors[2] / 16;
        b -= factor * errors[3] / 16;

        // Each byte is clamped to 0..255 before repacking, so 250 plus 8 becomes 255 and nothing
        // carries into the next byte.
        if (a > 255)
            a = 255;
        else if (a < 0)
            a = 0;

        if (r > 255)
            r = 255;
        else if (r < 0)
            r = 0;

        if (g > 255)
            g = 255;
        else if (g < 0)
            g = 0;

        if (b > 255)
            b = 255;
        else if (b < 0)
            b = 0;

        *pxl = (uint)(a | (r << 8) | (g << 16) | (b << 24));
    }
}
