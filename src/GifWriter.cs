/** GifWriter
 * @brief GIF89a writer: header, comment, graphic control and image blocks with LZW-compressed pixels
 */

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

/// <summary>
/// Writes a GIF89a file block by block. OpenForWriting writes the header, the logical screen
/// descriptor and, for animations, the NETSCAPE2.0 looping block; WriteComment and WriteImage
/// append blocks; Close writes the trailer. Palette entries hold red in byte 0, green in byte 1
/// and blue in byte 2, and an image is one palette index per pixel, row by row from the top.
/// </summary>
class GifWriter {
    /// <summary>
    /// Graphic control extension written before an image. Only the delay is kept; the frame has
    /// no transparent colour and its disposal method is 0 (unspecified).
    /// </summary>
    public class GraphicControlExtension {
        private ushort m_delay = 0; // Delay in hundredths of a second

        /**
         * @brief Set how long the frame stays on screen
         * @param ms Delay in milliseconds, rounded to hundredths of a second (100 gives 10) and clamped to 0..65535
         */
        public void SetDelayInMilliseconds(int ms)
        {
            m_delay = (ushort)Math.Max(0L, Math.Min(65535L, ((long)ms + 5) / 10));
        }

        /**
         * @brief Write the block: introducer, label, size 4, packed byte, delay, transparent index, terminator
         * @param w Writer of the GIF file
         */
        internal void Write(BinaryWriter w)
        {
            w.Write(new byte[] { 0x21, 0xF9, 0x04, 0x00 });
            w.Write(m_delay); // Little-endian
            w.Write(new byte[] { 0x00, 0x00 });
        }
    }

    private const int MaxCodes = 4096; // LZW codes are at most 12 bits wide

    private BinaryWriter m_out = null; // Open file, null before OpenForWriting and after Close
    private int m_globalBits = 0; // Global colour table holds 2^m_globalBits entries, 0 if absent

    // LZW bit packer state: codes enter m_bitBuffer from the least significant bit up, and whole
    // bytes move on to m_packed.
    private uint m_bitBuffer;
    private int m_bitCount;
    private MemoryStream m_packed;

    /**
     * @brief Create the file and write the header, the logical screen descriptor and the looping block
     * @param fileName File to create (replaced if it exists)
     * @param width Logical screen width
     * @param height Logical screen height
     * @param globalPalette Global colour table (at most 256 entries), or null for none
     * @param sortedPalette Set the global colour table's sort flag
     * @param animated Write the NETSCAPE2.0 application extension
     * @param loopForever Loop count 0 (forever) when true, else 1
     * @return False when the file cannot be created or written; nothing is thrown then
     */
    public bool OpenForWriting(string fileName, int width, int height, uint[] globalPalette, bool sortedPalette, bool animated, bool loopForever)
    {
        m_globalBits = null == globalPalette ? 0 : TableBits(globalPalette.Length);

        try
        {
            // The file stream itself is left unbuffered and the buffering done above it, so a
            // failed write leaves nothing for the file stream's finalizer to retry.
            Stream file = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.Read, 1);
            m_out = new BinaryWriter(new BufferedStream(file, 65536));
            m_out.Write(Encoding.ASCII.GetBytes("GIF89a"));
            m_out.Write((ushort)width);
            m_out.Write((ushort)height);

            // Colour resolution 8 bits per primary; table flag, sort flag and size only with a table
            int packed = 0x70;
            if (0 != m_globalBits)
            {
                packed |= 0x80 | (sortedPalette ? 0x08 : 0) | (m_globalBits - 1);
            }
            m_out.Write((byte)packed);
            m_out.Write(new byte[] { 0x00, 0x00 }); // Background colour index, no aspect ratio

            if (0 != m_globalBits)
            {
                WriteColourTable(globalPalette, m_globalBits);
            }

            if (animated)
            {
                m_out.Write(new byte[] { 0x21, 0xFF, 0x0B });
                m_out.Write(Encoding.ASCII.GetBytes("NETSCAPE2.0"));
                m_out.Write(new byte[] { 0x03, 0x01 });
                m_out.Write((ushort)(loopForever ? 0 : 1));
                m_out.Write((byte)0x00);
            }

            // Push the header out now, so a file that opens but cannot be written fails here
            m_out.Flush();
            return true;
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            if (null != m_out)
            {
                try { m_out.Close(); } catch (IOException) { }
                m_out = null;
            }

            return false;
        }
    }

    /**
     * @brief Write a comment extension
     * @param text Comment, stored as ASCII (other characters become '?')
     */
    public void WriteComment(string text)
    {
        byte[] data = Encoding.ASCII.GetBytes(text ?? "");
        m_out.Write(new byte[] { 0x21, 0xFE });
        WriteSubBlocks(data, data.Length);
    }

    /**
     * @brief Write one image: graphic control extension, image descriptor, local colour table and LZW data
     * @param pixels Palette indices, width * height of them, row by row
     * @param width Image width
     * @param height Image height
     * @param localPalette Local colour table (1 to 256 entries, padded with black to a power of two), or null to use the global one
     * @param left Image position on the logical screen
     * @param top Image position on the logical screen
     * @param interlaced Store the rows in GIF's four-pass interlaced order
     * @param gce Graphic control extension to write first, or null for none
     */
    public void WriteImage(byte[] pixels, int width, int height, uint[] localPalette, int left, int top, bool interlaced, GraphicControlExtension gce)
    {
        int localBits = null == localPalette ? 0 : TableBits(localPalette.Length);

        if (null != gce)
        {
            gce.Write(m_out);
        }

        m_out.Write((byte)0x2C);
        m_out.Write((ushort)left);
        m_out.Write((ushort)top);
        m_out.Write((ushort)width);
        m_out.Write((ushort)height);
        int packed = interlaced ? 0x40 : 0;
        if (0 != localBits)
        {
            packed |= 0x80 | (localBits - 1);
        }
        m_out.Write((byte)packed);

        if (0 != localBits)
        {
            WriteColourTable(localPalette, localBits);
        }

        // Interlaced rows go out in four passes: every 8th row from 0, every 8th from 4, every
        // 4th from 2, then every 2nd from 1.
        if (interlaced)
        {
            int[] firstRow = { 0, 4, 2, 1 };
            int[] rowStep = { 8, 8, 4, 2 };
            byte[] reordered = new byte[width * height];
            int pos = 0;

            for (int pass = 0; pass < 4; pass++)
            {
                for (int y = firstRow[pass]; y < height; y += rowStep[pass])
                {
                    Array.Copy(pixels, y * width, reordered, pos, width);
                    pos += width;
                }
            }

            pixels = reordered;
        }

        // The code size follows the colour table in use, 8 bits if there is none at all
        int tableBits = 0 != localBits ? localBits : (0 != m_globalBits ? m_globalBits : 8);
        WriteLzw(pixels, width * height, Math.Max(2, tableBits));
    }

    /**
     * @brief Write the trailer and close the file
     */
    public void Close()
    {
        if (null == m_out)
        {
            return;
        }

        try
        {
            m_out.Write((byte)0x3B);
        }
        finally
        {
            m_out.Close();
            m_out = null;
        }
    }

    /**
     * @brief Number of bits of the smallest colour table (2 to 256 entries) holding count colours
     * @param count Number of palette entries
     */
    private static int TableBits(int count)
    {
        int bits = 1;
        while ((1 << bits) < count)
        {
            bits++;
        }

        return bits;
    }

    /**
     * @brief Write a colour table of 2^bits entries as red, green, blue bytes, black past the palette's end
     * @param palette Entries with red in byte 0, green in byte 1 and blue in byte 2
     * @param bits Table size exponent
     */
    private void WriteColourTable(uint[] palette, int bits)
    {
        for (int i = 0; i < (1 << bits); i++)
        {
            uint c = i < palette.Length ? palette[i] : 0;
            m_out.Write(new byte[] { (byte)c, (byte)(c >> 8), (byte)(c >> 16) });
        }
    }

    /**
     * @brief Write data as sub-blocks of at most 255 bytes, each preceded by its length, then the block terminator
     * @param data Bytes to write
     * @param length Number of bytes of data to write
     */
    private void WriteSubBlocks(byte[] data, int length)
    {
        for (int offset = 0; offset < length; offset += 255)
        {
            int size = Math.Min(255, length - offset);
            m_out.Write((byte)size);
            m_out.Write(data, offset, size);
        }

        m_out.Write((byte)0x00);
    }

    /**
     * @brief LZW-compress palette indices and write the minimum code size and the data sub-blocks
     * @param pixels Palette indices, each below 2^minCodeSize
     * @param count Number of indices to compress
     * @param minCodeSize Minimum code size (2 to 8); codes start one bit wider
     */
    private void WriteLzw(byte[] pixels, int count, int minCodeSize)
    {
        int clearCode = 1 << minCodeSize;
        int endCode = clearCode + 1;
        int nextCode = clearCode + 2;
        int codeSize = minCodeSize + 1;
        // Maps a string already in the table plus one more index, (prefix code << 8) | index, to
        // the code of the longer string.
        Dictionary<int, int> table = new Dictionary<int, int>();

        m_packed = new MemoryStream();
        m_bitBuffer = 0;
        m_bitCount = 0;
        PutCode(clearCode, codeSize);

        if (count > 0)
        {
            int prefix = pixels[0];

            for (int i = 1; i < count; i++)
            {
                int key = (prefix << 8) | pixels[i];
                int code;

                if (table.TryGetValue(key, out code))
                {
                    prefix = code;
                    continue;
                }

                PutCode(prefix, codeSize);
                prefix = pixels[i];

                // Widen the codes once a code needing one more bit has been assigned
                table[key] = nextCode;
                if (nextCode == (1 << codeSize))
                {
                    codeSize++;
                }
                nextCode++;

                // Code 4095 assigned: the table is full, so clear it and start again
                if (MaxCodes == nextCode)
                {
                    PutCode(clearCode, codeSize);
                    table.Clear();
                    nextCode = clearCode + 2;
                    codeSize = minCodeSize + 1;
                }
            }

            PutCode(prefix, codeSize);

            // The decoder adds a table entry on reading that last code, and may widen its codes
            // before reading the end code, so widen here in step.
            if (nextCode == (1 << codeSize))
            {
                codeSize++;
            }
        }

        PutCode(endCode, codeSize);
        if (m_bitCount > 0)
        {
            m_packed.WriteByte((byte)m_bitBuffer);
        }

        m_out.Write((byte)minCodeSize);
        WriteSubBlocks(m_packed.GetBuffer(), (int)m_packed.Length);
        m_packed = null;
    }

    /**
     * @brief Append one code to the packed LZW data, least significant bit first
     * @param code Code value
     * @param size Code width in bits
     */
    private void PutCode(int code, int size)
    {
        m_bitBuffer |= (uint)code << m_bitCount;
        m_bitCount += size;

        while (m_bitCount >= 8)
        {
            m_packed.WriteByte((byte)m_bitBuffer);
            m_bitBuffer >>= 8;
            m_bitCount -= 8;
        }
    }
}
