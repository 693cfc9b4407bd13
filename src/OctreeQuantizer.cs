/** OctreeQuantizer
 * @brief Octree quantizer
 */

using System;
using System.Collections.Generic;

/**
 * @class OctreeQuantizer
 * @brief Quantizes an image into a set of at most X colors
 * @var m_root Root of tree
 * @var m_trimmable Tree for identifying trimmable nodes - decreases trim time
 * @var m_leafCount Number of leaf nodes in tree (to trim at)
 * @var m_maxClrs Maximum number of colors (aim for this when trimming)
 */
class OctreeQuantizer {
    /**
     * @class Node
     * @brief Octree node
     * @var PixelCount Number of pixels quantized to this node
     * @var RedSum Sum of all red component values of quantized pixels
     * @var GreenSum Sum of all green component values of quantized pixels
     * @var BlueSum Sum of all blue component values of quantized pixels
     * @var PaletteIndex Index into the palette that this pixel refers to
     * @var nodes Children nodes
     */
    private class Node {
        /// <summary>
        /// Leaf status is tested two ways. Add and ClosestPaletteMatch treat a non-zero PixelCount
        /// as a leaf, and RecurseAdd treats a node without children as one. After Trim a node has
        /// no children and holds its children's totals, so both tests see it as a leaf.
        /// </summary>
        public uint PixelCount;
        public uint RedSum;
        public uint GreenSum;
        public uint BlueSum;
        public int PaletteIndex;
        public Node[] nodes = new Node[8];

        /**
         * @brief Construct a new, blank octree node
         */
        public Node()
        {
            for (int i = 0; i < 8; i++)
            {
                nodes[i] = null;
            }

            BlueSum = GreenSum = RedSum = PixelCount = 0;
            PaletteIndex = -1;
        }

        /**
         * @brief Determine if this node has children
         */
        public bool HasChildren {
            get {
                for (int i = 0;i < 8;i++)
				{
					if (null != nodes[i])
						return true;
				}

				return false;
            }
        }

        /**
         * @brief Merge child nodes into this node, returning the number of nodes merged
         */
        public uint Trim()
        {
            // Counts every non-null child, leaf or not, and the quantizer's Trim uses that count
            // to lower m_leafCount.
            uint leavesMerged = 0;

            for (int i = 0; i < 8; i++)
            {
                if (null == nodes[i])
                {
                    continue;
                }

                PixelCount += nodes[i].PixelCount;
                RedSum += nodes[i].RedSum;
                GreenSum += nodes[i].GreenSum;
                BlueSum += nodes[i].BlueSum;

                nodes[i] = null;
                leavesMerged++;
            }

            return leavesMerged;
        }
    }

    // Data
    private Node m_root;
    /// <summary>
    /// m_trimmable[d] stacks nodes created at tree depth d, with the root at 0. Trim pops from the
    /// deepest non-empty stack, so level-7 nodes, whose children are level-8 leaves, merge first.
    /// </summary>
    private Stack<Node>[] m_trimmable;
    /// <summary>
    /// Counts level-8 nodes created plus nodes turned into leaves by Trim, minus the children
    /// merged away. GeneratePalette sizes the palette array with it.
    /// </summary>
    private uint m_leafCount;
    private uint m_maxClrs;

    /**
     * @brief Construct a new octree quantizer
     * @param maxColors Maximum number of colors in output image
     * @exception Throws an ArgumentException if less than two colors are specified as maximum
     */
    public OctreeQuantizer(uint maxColors)
	{
        if (maxColors < 2)
        {
            throw new ArgumentException("Maximum color count for octree quantizer must be at least two.");
        }

        m_root = new Node();
        
        m_maxClrs = maxColors;
        m_trimmable = new Stack<Node>[8];

        for (int i = 0; i < 8; i++)
        {
            m_trimmable[i] = new Stack<Node>();
        }

        // The root is a trim candidate too, so as a last resort every colour can be folded into
        // it.
        m_trimmable[0].Push(m_root);
        m_leafCount = 0;
	}

	~OctreeQuantizer()
	{
        // A constructor that refused its colour count left no stacks to clear.
        for (int i = 0; null != m_trimmable && i < m_trimmable.Length; i++)
        {
            m_trimmable[i].Clear();
        }
	}

    /**
     * @brief Add a color to the octree quantizer
     * @param color Color must be in 24-bit ARGB format (0xFF######)
     */
    private void Add(uint color)
	{
        // Bits 16-23 are read as red, 8-15 as green and 0-7 as blue, one bit of each from the top
        // down per level. The walk stops early at a node that already holds pixels, either a
        // level-8 leaf or a trimmed node, the root included.
        int depth = 0;
        uint w_red = (color & 0xFF0000) >> 16;
        uint w_green = (color & 0xFF00) >> 8;
        uint w_blue = (color & 0xFF);
		Node n = m_root;
		
		while (depth < 8 && 0 == n.PixelCount)
		{
			// What node does the current pixel fall into, at this depth?
			uint ipos = ((w_red & 0x80) >> 7);
			// The red bit becomes index bit 0, green bit 1 and blue bit 2. Red 0x80, green 0x00
			// and blue 0xFF select child 5 at the first level.
			ipos |= ((w_green & 0x80) >> 6);
			ipos |= ((w_blue & 0x80) >> 5);

			// Allocate the node now if necessary
			if (null == n.nodes[ipos])
			{
				n.nodes[ipos] = new Node();

                // Keep track of trimmable nodes to dramatically speed up Trim
                // Leaf nodes at depth 8 are determined while Trimming by determining a non-leaf node
                if (depth < 7)
                {
                    // The new child lies at depth+1. Children at levels 1 to 7 become trim
                    // candidates, while a level-8 child is counted as a new leaf.
                    m_trimmable[depth + 1].Push(n.nodes[ipos]);
                }
                else
                {
                    m_leafCount++;
                }
			}

            // Move to child node
            n = n.nodes[ipos];

            // If this node is a leaf, we're done
			if (0 != n.PixelCount)
				break;

            // Account for the next level of depth
			w_red = w_red << 1;
			w_green = w_green << 1;
			w_blue = w_blue << 1;
			depth++;
		}

        // Add to the appropriate node now that we've determined the correct node
        n.PixelCount++;
		// The sums use the unshifted channels, so RecurseAdd's averages come out as ordinary byte
		// values.
		n.RedSum += (color & 0xFF0000) >> 16;
		n.GreenSum += (color & 0xFF00) >> 8;
		n.BlueSum += (color & 0xFF);
	}

    /**
     * @brief If the quantizer doesn't hit a leaf, find the closest matching color in the palette
     * @brief Not likely called; this is a failsafe for closest-match searching
     * @param clr Color of pixel
     * @param Palette Array of colors forming entire palette for the current frame
     * @param MaxSearchCount How much of the palette to search in the best match routine
     * @param Perrors Errors array; to be filled with the quantization errors
     */
    private static uint Closest(uint clr, uint[] Palette, uint MaxSearchCount, short[] Perrors)
	{
        // No sum of three squared byte differences reaches this value (the most is 3 × 65025), so
        // the first entry always becomes the starting best.
        const uint MAX_DELTA = 0xFFFFFF;
		uint i, ipalCurrentBest, PalCur, delta;

        ipalCurrentBest = 0;
        delta = MAX_DELTA;

        for (i = 0; i < MaxSearchCount; i++)
        {
            // Access current palette color
            PalCur = Palette[i];
            // Only bytes 0 to 2 are compared, and byte 3 affects only the reported error.
            uint ar = (PalCur & 0xFF);
            uint ag = (PalCur & 0xFF00) >> 8;
            uint ab = (PalCur & 0xFF0000) >> 16;

            // Access clr in its components
            uint cr = (clr & 0xFF);
            // The unsigned differences wrap when the palette byte is smaller, but the wrapped
            // square equals the true square modulo 2^32, and that is at most 65025, so each term
            // is exact.
            uint cg = (clr & 0xFF00) >> 8;
            uint cb = (clr & 0xFF0000) >> 16;

            // Compute delta
            uint io = ((ar - cr) * (ar - cr)) + ((ag - cg) * (ag - cg)) + ((ab - cb) * (ab - cb));

            // Exact match?
            if (io == 0)
            {
                Perrors[0] = (short)(0);
                Perrors[1] = (short)(0);
                Perrors[2] = (short)(0);
                Perrors[3] = (short)(0);
                return i;
            }

            // This is the lowest delta we've get so far?
            if (io < delta)
            {
                ipalCurrentBest = i;
                delta = io;
            }
        }

        PalCur = Palette[ipalCurrentBest];
        
        // Errors are palette minus pixel per byte position: palette byte 0 of 100 against pixel
        // byte 0 of 90 gives Perrors[0] = 10.
        Perrors[0] = (short)((byte)(PalCur) - (byte)(clr));
        Perrors[1] = (short)(((PalCur & 0xFF00) >> 8) - ((clr & 0xFF00) >> 8));
        Perrors[2] = (short)(((PalCur & 0xFF0000) >> 16) - ((clr & 0xFF0000) >> 16));
        Perrors[3] = (short)(((PalCur & 0xFF000000) >> 24) - ((clr & 0xFF000000) >> 24));

        return ipalCurrentBest;
	}

    /**
     * @brief Find the data for the closest match to clr in the palette and send back quantization errors
     * @brief Palette *must* have been generated through GeneratePalette()
     * @param clr Color of the pixel to match against palette (0xFF######)
     * @param Palette Palette to search (presumably generated through GeneratePalette())
     * @param MaxSearchCount Maximum number of palette entries to search (needed for larger palettes)
     * @param Perrors Quantizer error array - filled with the quantization error
     */
    public byte ClosestPaletteMatch(uint clr, uint[] Palette, uint MaxSearchCount, short[] Perrors)
	{
        // Bit masks for bit-level reads on the pixel
        byte[] bitMasks = { 0x80, 0x40, 0x20, 0x10, 0x08, 0x04, 0x02, 0x01 };
        // Byte 0 goes into index bit 2, byte 1 into bit 1 and byte 2 into bit 0. That is the same
        // placement Add uses, so this walk follows the path Add built for the colour.
        byte imR = (byte)clr, imG = (byte)(clr >> 8), imB = (byte)(clr >> 16);

		// Move to the node that corresponds to our color at bit-level
        Node n = m_root;
        int i;
        for (i = 0; i < 8; i++)
        {
            int shftFactor = 7 - i;
            int Pos = (((imR & bitMasks[i]) >> shftFactor) << 2) |
                (((imG & bitMasks[i]) >> shftFactor) << 1) |
                ((imB & bitMasks[i]) >> shftFactor);

            n = n.nodes[Pos];

            // No direct octree match? Do brute-force best-match search
            if (null == n)
            {
                // A missing child means the colour, which dithering may have changed, never
                // reached this branch while the palette was built. Every entry up to
                // MaxSearchCount is scanned instead.
                return (byte)Closest(clr, Palette, MaxSearchCount, Perrors);
            }

            // Leaf node? We've got our answer
            if (0 != n.PixelCount)
			{
                // Populate error fields
                uint PalCur = Palette[n.PaletteIndex];
                // Uses the same palette-minus-pixel errors as Closest. The cast to byte is exact
                // only while the palette has at most 256 entries.
                Perrors[0] = (short)((byte)(PalCur) - (byte)(clr));
                Perrors[1] = (short)(((PalCur & 0xFF00) >> 8) - ((clr & 0xFF00) >> 8));
                Perrors[2] = (short)(((PalCur & 0xFF0000) >> 16) - ((clr & 0xFF0000) >> 16));
                Perrors[3] = (short)(((PalCur & 0xFF000000) >> 24) - ((clr & 0xFF000000) >> 24));

                return (byte)n.PaletteIndex;
			}
        }

        // Reached only if eight levels pass without a node holding pixels, and Perrors then keeps
        // the previous pixel's values.
        return 0;
    }

    /**
     * @brief Generate the palette for an image and return it
     * @param img Image buffer (unsafe)
     * @param pixelCount Number of pixels in the image buffer
     */
    public unsafe uint[] GeneratePalette(uint* img, int pixelCount)
	{
		// Add every pixel of the image to the tree
		int pos = 0;
		while (pos < pixelCount)
		{
			// Add the current pixel to the octree quantizer
			Add(img[pos]);
            // Trimming after every single Add keeps m_leafCount at or below m_maxClrs throughout,
            // so the palette length never exceeds the limit.
            Trim();
			pos++;
		}

        // Fill the palette now
        uint[] output = new uint[m_leafCount];

		int index = 0;
        // Root children are visited in index order, depth first, so palette order follows the
        // tree's layout. A root that trimming folded every colour into is the only leaf.
        if (0 != m_root.PixelCount)
        {
            RecurseAdd(m_root, output, ref index);
        }

        foreach (Node w in m_root.nodes)
        {
            RecurseAdd(w, output, ref index);
        }

        // Throws when fewer entries were written than m_leafCount counted, rather than returning
        // unfilled zero entries.
        if (index < output.Length)
        {
            throw new Exception("OctreeQuantizer: Not all palette entries were filled");
        }

        return output;
	}

    /**
     * @brief Recursively ADD nodes to the palette
     * @param n Node to visit this step
     * @param palette Palette to accept 24-bit RGB quantized colors
     * @param index Current index of palette (zero-based index for next color to write)
     */
    private void RecurseAdd(Node n, uint[] palette, ref int index)
    {
        if (null == n)
        {
            return;
        }

        // Node with children - keep going down
        if (n.HasChildren)
        {
            foreach (Node m in n.nodes)
            {
                RecurseAdd(m, palette, ref index);
            }
        }
        else // Leaf - add this node to the palette
        {
            // A leaf's colour is the truncated mean of its pixels, so RedSum 300 over 4 pixels
            // gives 75. Byte 3 is forced to 0xFF, and bytes 0 to 2 keep the input's layout.
            uint r = n.RedSum / n.PixelCount;
            uint g = n.GreenSum / n.PixelCount;
            uint b = n.BlueSum / n.PixelCount;

            palette[index] = 0xFF000000 | (r << 16) | (g << 8) | b;
            n.PaletteIndex = index++;
        }
    }

    /**
     * @brief Trim the quantizer tree (merge leaf nodes) until the color limit is met
     */
    private void Trim()
    {
        // Each pass merges one node's children into it. The count drops by the children merged and
        // rises by one for the node itself, so 257 leaves with a popped node of three children
        // become 255 under a limit of 256.
        while (m_leafCount > m_maxClrs)
        {
            // Move to the next level we can trim from
            int depth = 7;

            while (m_trimmable[depth].Count == 0)
            {
                depth--;
            }

            // Take one entry off of the trimmable stack and run a compression on it
            Node n = m_trimmable[depth].Pop();
            m_leafCount -= n.Trim();
            m_leafCount++;
        }
    }
}
